using System.Windows;
using Torritix.Core.Localization;

namespace Eula
{
    public partial class Consent : Window
    {
        public Consent()
        {
            InitializeComponent();
            // Both texts follow the current UI culture through Strings.
            Title = Strings.ApplicationName;
            ConsentText.Text = Strings.Consent;
        }
    }
}
