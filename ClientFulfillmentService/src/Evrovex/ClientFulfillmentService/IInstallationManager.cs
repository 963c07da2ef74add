/*
 * Contract for installing packages for a client identity. It raises events when an install starts,
 * completes or is interrupted, checks a license proof, and launches a process from the service,
 * optionally waiting for its exit code.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace Torritix.Evrovex.ClientFulfillmentService
{
    public interface IInstallationManager
    {
        WindowsIdentity ClientIdentity { set; }

        void Initialize();

        void Install(Package obj, bool interactive, bool skipValidation);

        event EventHandler<OnInstallEventArgs> InstallStarted;
        event EventHandler<OnInstallEventArgs> InstallCompleted;
        event EventHandler<OnInstallEventArgs> InstallInterrupted;

        void PingWorkingThread();
        void Dispose();
        bool ProofOfLicenseIsValid(string proof);

        bool RunAppFromService(ProcessStartInfo startInfo, bool waitForExit, out int exitCode);
    }
}
