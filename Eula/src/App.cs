using System.Windows;

namespace Eula
{
    // A plain Application (no App.xaml) so that Program.Main stays the entry point.
    public class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new EulaWindow().Show();
        }
    }
}
