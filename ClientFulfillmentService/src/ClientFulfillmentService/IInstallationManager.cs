/*
 * Declares the installer contract: three install lifecycle events, a write-only client identity,
 * setup and teardown, package installs with interactive and validation switches, and running a
 * process from the service with an optional wait that returns the exit code.
 */
namespace Torritix.ClientFulfillmentService
{
    using System;
    using System.Diagnostics;
    using System.Security.Principal;

    public interface IInstallationManager
    {
        event EventHandler<OnInstallEventArgs> InstallStarted;
        event EventHandler<OnInstallEventArgs> InstallCompleted;
        event EventHandler<OnInstallEventArgs> InstallInterrupted;

        WindowsIdentity ClientIdentity { set; }

        void Initialize();
        void Install(Package obj, bool interactive, bool skipValidation);
        void PingWorkingThread();
        void Dispose();
        bool RunAppFromService(ProcessStartInfo startInfo, bool waitForExit, out int exitCode);
    }
}
