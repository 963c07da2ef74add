/*
 * RunInstaller(true) lets installation tools find this installer; the constructor adds the service
 * installers set up in InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace Torritix.ClientFulfillmentService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
