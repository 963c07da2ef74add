/*
 * Gives handlers of the install events the package, whether it ended up installed, and the
 * installer exit code; the two-argument constructor leaves ExitCode at 0.
 */
using System;

namespace Torritix.ClientFulfillmentService
{
    public class OnInstallEventArgs : EventArgs
    {
        public OnInstallEventArgs(Package package, bool isInstalled, int exitCode)
        {
            Package = package;
            Installed = isInstalled;
            ExitCode = exitCode;
        }
        public OnInstallEventArgs(Package package, bool isInstalled) 
        {
            Package = package;
            Installed = isInstalled;
        }

        public Package Package { get; set; }
        public bool Installed { get; set; }
        public int ExitCode { get; set; }

    }
}
