using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using log4net;

namespace Torritix.Core
{
    /// <summary>
    /// Runs programs for the user at the desktop on behalf of the service. Logged-in users are
    /// the names the host's `who` lists, programs start with Process.Start in the service's own
    /// session, and a process's identity is built from the owner uid in /proc (Mono's
    /// WindowsIdentity takes a uid as its token).
    /// </summary>
    public static class ImpersonationHelper
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Distinct names of the users logged in to the machine; empty when none is.
        /// </summary>
        public static List<string> GetLoggedInUsers()
        {
            var psi = new ProcessStartInfo("who") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(psi))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Split('\n').Select(l => l.Split(' ')[0]).Where(u => u.Length > 0).Distinct().ToList();
            }
        }

        public static void LaunchAppOnActiveDesktop(string exe)
        {
            Log.InfoFormat("Launching '{0}' on the active desktop.", exe);
            using (Process.Start(exe)) { }
        }

        public static void LaunchAppOnActiveDesktopAndWait(ProcessStartInfo psi, out int exitCode)
        {
            Log.InfoFormat("Launching '{0} {1}' on the active desktop and waiting.", psi.FileName, psi.Arguments);
            using (var process = Process.Start(psi))
            {
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
        }

        /// <summary>
        /// Runs an installer that needs the user's desktop and waits; succeeded when it exits with
        /// 0 or 3010 (reboot required), as for silent installs.
        /// </summary>
        public static bool InstallInteractively(ProcessStartInfo psi, out int exitCode)
        {
            LaunchAppOnActiveDesktopAndWait(psi, out exitCode);
            return exitCode == 0 || exitCode == 3010;
        }

        /// <summary>
        /// Identity of the user who owns the process, or null when it cannot be read.
        /// </summary>
        public static WindowsIdentity GetIdentityOfProcess(int pid)
        {
            try
            {
                var uidLine = File.ReadAllLines(string.Format("/proc/{0}/status", pid)).First(l => l.StartsWith("Uid:"));
                return new WindowsIdentity((IntPtr)int.Parse(uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]));
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Error getting the identity of process {0}.", pid), e);
                return null;
            }
        }
    }
}
