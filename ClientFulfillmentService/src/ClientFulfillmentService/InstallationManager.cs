/*
 * Installs downloaded packages one at a time on a background worker thread. Install puts a job on
 * a shared queue and signals an auto-reset event. The worker wakes, takes jobs off the queue under
 * a lock, and raises started and completed events around each InstallSoftware call.
 * InstallSoftware checks the file and its hash, may run a VBScript that changes what happens after
 * the install, fills placeholders in the installer command, writes a batch file, unpacks zip
 * archives and runs the installer. It then checks the registry to confirm the install. Initialize
 * starts the worker, Dispose stops it, and one shared instance is reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;
using Torritix.Core;
using Torritix.ClientFulfillmentService.DTOExtensions;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using log4net;
using Microsoft.Win32;
using MSScriptControl;

namespace Torritix.ClientFulfillmentService
{
    /// <summary>
    /// Built only through the nested holder below, so every caller of Instance gets the same queue,
    /// worker and events.
    /// </summary>
    internal class InstallationManager : IDisposable, IInstallationManager
    {
         private static readonly ILog Log = Logging.GetWinServiceLogger();

        #region Attributes

        /// <summary>
        /// The worker started by Initialize; null means no worker, which is how Dispose knows
        /// whether there is anything to stop.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Loop flag for the worker; it is only re-read after the worker wakes, so clearing it must
        /// be paired with a signal on the event.
        /// </summary>
        private bool _threadIsRunning;
        /// <summary>
        /// Shared by callers and the worker; every access locks on this queue object.
        /// </summary>
        private readonly Queue<InstallJob> _pendingPackages = new Queue<InstallJob>();
        /// <summary>
        /// One Set wakes one wait, and several Sets before the worker waits collapse into a single
        /// wake, which is enough because each wake drains the whole queue.
        /// </summary>
        private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);
        private WindowsIdentity _clientIdentity;
        /// <summary>
        /// The job the worker has just taken; it goes back to null only after a successful install,
        /// and Dispose reads it to name an interrupted package.
        /// </summary>
        private InstallJob _packageInstalling;

        /// <summary>
        /// Pairs a package with the caller's choice of interactive or silent install.
        /// </summary>
        private class InstallJob
        {
            public InstallJob(Package package, bool interactive, bool skipValidation)
            {
                Package = package;
                IsInteractive = interactive;
                SkipValidation = skipValidation;
            }
            public bool IsInteractive { get; set; }
            public bool SkipValidation { get; set; }
            public Package Package { get; private set; }
        }
        #endregion Attributes

        #region Events
        public event EventHandler<OnInstallEventArgs> InstallStarted;
        public event EventHandler<OnInstallEventArgs> InstallCompleted;
        public event EventHandler<OnInstallEventArgs> InstallInterrupted;
        /// <summary>
        /// True from InvokeInstallStarted until the completed or interrupted event; Dispose uses it
        /// to decide whether a job was cut off.
        /// </summary>
        private bool _installationInProgress;

        #endregion Events

        /// <summary>
        /// Calls Dispose first, so a second call stops the running worker before a new one starts,
        /// leaving at most one worker.
        /// </summary>
        public void Initialize()
        {
            Dispose();

            _thread = new Thread(WorkingThread);
            _thread.Start();
        }

        /// <summary>
        /// Returns at once; the job runs later on the worker, and only while the user's download
        /// choice is Download.
        /// </summary>
        public void Install(Package obj, bool interactive, bool skipValidation)
        {
            var item = new InstallJob(obj, interactive, skipValidation);
            lock(_pendingPackages)
                _pendingPackages.Enqueue(item);
            
            PingWorkingThread();
        }
        /// <summary>
        /// Jobs left queued while the user has not opted in wait here until the next signal,
        /// whatever its source.
        /// </summary>
        public void PingWorkingThread()
        {
            _threadPing.Set();
        }

        #region IDisposable Members
        /// <summary>
        /// Stops the worker by clearing the flag and signalling. It waits up to 10 seconds for the
        /// job in progress, then aborts the thread.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("InstallationManager.Dispose()");

            if (_thread != null)
            {
                _threadIsRunning = false;
                _threadPing.Set();

                // Join returns false when the thread is still alive after the timeout.
                if (!_thread.Join(TimeSpan.FromSeconds(10.0)))
                {
                    _thread.Abort();
                }

                _thread = null;

                // If we killing this thread, then any install job that was in progress
                // will never finish, so it should be re-downloaded when the service is restarted.
                if (_installationInProgress)
                {
                    // _packageInstalling is set before InvokeInstallStarted raises the flag, so it
                    // is non-null whenever this branch runs.
                    InvokeInstallInterrupted(_packageInstalling.Package);
                    Log.InfoFormat("Installation Interrupted by service shutdown for '{0}'", 
                        _packageInstalling.Package.DigitalDownload.TorritixDescription);
                }
            }
        }
        #endregion IDisposable Members

        #region IInstallationManager Members
        /// <summary>
        /// Write-only; the identity is stored for later use and cannot be read back through this
        /// interface.
        /// </summary>
        public WindowsIdentity ClientIdentity
        {
            set
            {
                _clientIdentity = value;
            }
        }
        /// <summary>
        /// Starts the process directly, without the shell, so output can be redirected. When
        /// waitForExit is false, the exit code is reported as 0 and the result is true without
        /// waiting.
        /// </summary>
        public bool RunAppFromService(ProcessStartInfo startInfo, bool waitForExit, out int exitCode)
        {
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process process = Process.Start(startInfo))
            {
                if (waitForExit)
                {
                    // The redirected output is drained, so an installer that writes more than the
                    // pipe holds does not block.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    // Traced: exit code 3010 gives true and 1 gives false; InstallSoftware checks
                    // 3010 separately to set the pending-reboot flag.
                    exitCode = process.ExitCode;
                }
                else
                    exitCode = 0;

                //	If the install returns 3010 then a reboot is required to complete installation. Not an error.
                return exitCode == 0 | exitCode == 3010;
            }
        }
        #endregion IInstallationManager Members

        #region Dispatching Events

        /// <summary>
        /// The handler is copied to a local before the null check, so a handler removed between the
        /// check and the call cannot cause a null call; the flag is set only after handlers return.
        /// </summary>
        private void InvokeInstallStarted(Package package)
        {
            var evt = InstallStarted;
            if (evt != null)
                evt(this, new OnInstallEventArgs(package, false));

            _installationInProgress = true;
        }

        /// <summary>
        /// Clears the in-progress flag after handlers run, so Dispose no longer treats this package
        /// as interrupted.
        /// </summary>
        private void InvokeInstallCompleted(Package package, bool isInstalled, int exitCode)
        {
            var evt = InstallCompleted;
            if (evt != null)
                evt(this, new OnInstallEventArgs(package, isInstalled, exitCode));

            _installationInProgress = false;
        }

        private void InvokeInstallInterrupted(Package package)
        {
            var evt = InstallInterrupted;
            if (evt != null)
                evt(this, new OnInstallEventArgs(package, false));

            _installationInProgress = false;
        }
        #endregion

        /// <summary>
        /// Returns true only if the file exists, the hash passes, any custom script runs without
        /// error and the installer succeeds. A binary download also needs the registry to confirm
        /// the install, unless confirmation is skipped. exitCode stays -1 when no installer ran and
        /// is -3 when zip extraction failed. Redemption codes succeed without running anything.
        /// </summary>
        private bool InstallSoftware( Package obj, ref bool retry, bool isInteractive, out int exitCode)
        {
            exitCode = -1;
            var fullPath = obj.FullPath;
            var dd = obj.DigitalDownload;

            Log.InfoFormat("Attempting to install '{0}'", dd.TorritixDescription);

            bool installSucceeded = false;
            // A missing file or a bad hash ends the attempt before any script or installer runs,
            // with exitCode still -1.
            if(!File.Exists(fullPath))
            {
                Log.Fatal("Can't install entitlement, file is missing (" + fullPath + ")");
                return false;
            }
            else if (!obj.IsBinarySignatureValid())
            {
                Log.FatalFormat(
                    "Hash of DID:{0}-PID:{1} ({2}) doesn't match the one given by the server",
                    dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
                return false;
            }

            // These defaults are handed to the script host, and the script may change them before
            // the installer runs.
            bool remove = true;         // whether to remove all extracted (unzipped) files
            bool deleteFile = false;    // whether to delete the downloaded file
            bool skipRegKeyConfirm = false; // whether to not worry about confirming that the reg key exists after the install
            var postScript = dd.GetInstructionValue(InstructType.CustomScript);
            if (!string.IsNullOrEmpty(postScript))
            {
                Log.InfoFormat("Executing custom script for DID:{0}-PID:{1} ({2})", dd.DigitalDownloadID, dd.PackageID,
                    dd.TorritixDescription);
                // Create a ScriptControl
                ScriptControlClass sc = new ScriptControlClass
                                            {
                                                AllowUI = false,
                                                Language = "VBScript",
                                                Timeout = 60000,
                                                UseSafeSubset = false
                                            };


                // Compiling or running the script sits inside this try, so any script error aborts
                // the install with false before the installer is touched.
                try
                {

                    // Wraps the script body in a Sub so it can be called by name; a one-line
                    // script "CirrusHost.ForceReboot = True" becomes the whole body of Proc.
                    string procString = string.Format("Sub Proc()\n{0}\nEnd Sub", postScript);

                    // The host object starts with the current defaults; the script changes its
                    // properties, and the checks below copy the results back into the locals.
                    CirrusScriptObject cirrusScript = new CirrusScriptObject(obj)
                                                          {
                                                              ForceReboot = false,
                                                              DeleteDownloadedFile = deleteFile,
                                                              CleanUpExtractedFiles = remove,
                                                              SkipRegKeyConfirmation = skipRegKeyConfirm
                                                          };

                    sc.AddCode(procString);                                                                       //Add the script we're writing to the script container
                    sc.AddObject("CirrusHost", cirrusScript, false);                   //Expose the host object to the script
                    object[] paramList = new object[0];
                    // Runs Proc with no arguments; the control's 60000 ms Timeout limits how long
                    // the script can run.
                    sc.Run("Proc", ref paramList);

                    if (cirrusScript.ForceReboot)
                    {
                        Log.InfoFormat("Custom Script: Package {0} requests reboot.", dd.PackageID);
                        // A reboot request from the script sets the controller-wide pending-reboot
                        // flag, the same as exit code 3010 does later.
                        Controller.Instance.PendingRebootIsSet = true;
                    }

                    if (cirrusScript.DeleteDownloadedFile)
                    {
                        Log.InfoFormat("Custom Script: Package {0} requests deletion of downloaded file.", dd.PackageID);
                        deleteFile = true;
                    }

                    if (!cirrusScript.CleanUpExtractedFiles)
                    {
                        Log.InfoFormat("Custom Script: Package {0} requests that extracted files NOT be cleaned up.", dd.PackageID);
                        remove = false;
                    }

                    if (cirrusScript.SkipRegKeyConfirmation)
                    {
                        Log.InfoFormat("Custom Script: Package {0} will skip registry key confirmation.", dd.PackageID);
                        skipRegKeyConfirm = true;
                    }

                    Log.InfoFormat("Post-Install Behavior:\n\tRequest Reboot: {0};\n\tDelete Downloaded File: {1};\n\tClean Up Extracted Files: {2}; \n\tSkip Registry Key Confirmation: {3}",
                        cirrusScript.ForceReboot, cirrusScript.DeleteDownloadedFile, cirrusScript.CleanUpExtractedFiles, cirrusScript.SkipRegKeyConfirmation );
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("Error executing custom script for Download ID:{0}-PID:{1} ({2}); Aborting installation.",
                        dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription), e);
                    return false;
                }

            }

            //
            // run install application
            //
            switch (dd.Category)
            {
                // Nothing to run for a redemption code; marking it installed also writes info.xml,
                // so later registry checks report it as installed.
                case DownloadCategory.RedemptionCode:
                    Log.InfoFormat("DID:{0}-PID:{1} is a Redemption Code, no installation required.",
                        dd.DigitalDownloadID, dd.PackageID);
                    obj.MarkExplicitlyAsInstalled();
                    installSucceeded = true;
                    break;
                case DownloadCategory.BinaryDownload:

                    var entitlement = Controller.Instance.GetEntitlement (dd);

                    var destFolder = obj.Path;
                    var destFile = obj.FileName;

                    var installCommand = dd.GetInstructionValue(InstructType.Installer);
                    var silentInstallCommandArg = dd.GetInstructionValue(InstructType.SilentInstall);
                    var interactiveInstallCommandArg = dd.GetInstructionValue(InstructType.InteractiveInstall);

                    // The installer path and both argument strings get the same placeholder
                    // substitution and are read back by index right below.
                    var ss = new[] { installCommand, silentInstallCommandArg, interactiveInstallCommandArg };
                    for (byte i = 0; i < ss.Length; i++)
                    {
                        const string destinationFolderPlaceholder = "{$DestinationFolder}";
                        const string destinationFilePlaceholder = "{$DestinationFile}";
                        const string serialReplace = "{$SerialKey}";

                        // Each placeholder is replaced only when present; the licence key is
                        // fetched only when {$SerialKey} actually appears.
                        if (ss[i].IndexOf(destinationFolderPlaceholder, StringComparison.Ordinal) != -1)
                            ss[i] = ss[i].Replace(destinationFolderPlaceholder, destFolder);

                        if (ss[i].IndexOf(destinationFilePlaceholder, StringComparison.Ordinal) != -1)
                            ss[i] = ss[i].Replace(destinationFilePlaceholder, destFile);

                        if (ss[i].IndexOf(serialReplace, StringComparison.Ordinal) != -1)
                            ss[i] = ss[i].Replace(serialReplace, Controller.Instance.GetEntitlementLicenceKey(dd));
                    }

                    var installCommandExe = ss[0];
                    var silentInstallCommandArgs = ss[1];
                    var interactiveInstallCommandArgs = ss[2];

                    var cmdStr = string.Empty;
                    // The batch file sits in the package folder next to the download; it is what
                    // the interactive path runs.
                    var installFullPath = destFolder + "\\" + Torritix.Core.k.File.ManualInstallBatchFileName;

                    if (dd.Category == DownloadCategory.BinaryDownload)
                    {
                        // Overwrites the batch file in ASCII with one command line. A path with
                        // spaces is quoted: installer "my setup.exe" with interactive args "/qb"
                        // is written as "my setup.exe" in quotes followed by /qb.
                        using (StreamWriter sw = new StreamWriter(installFullPath, false, System.Text.Encoding.ASCII))
                        {
                            cmdStr = installCommandExe.Contains(" ") ? "\"" + installCommandExe + "\"" : installCommandExe;

                            if (!string.IsNullOrEmpty(interactiveInstallCommandArgs))
                                cmdStr = cmdStr + " " + interactiveInstallCommandArgs;

                            sw.WriteLine(cmdStr);
                        }
                    }

                    // Archives are unpacked into the package folder only when the download path
                    // starts, case-insensitively, with the entitlements path; otherwise the error
                    // is logged and the install goes on without unpacking.
                    if (destFile.EndsWith(".zip"))
                    {
                        //Check if the file lives inside the intended directory
                        if (fullPath.ToLower().StartsWith(Torritix.Core.k.File.DownloadedEntitlementsPath.ToLower()))
                        {
                            Log.InfoFormat( "Unpacking {0}...", destFile);
                            try
                            {
                                FileUtils.ExtractArchive(fullPath, destFolder);
                            }
                            catch (Exception e)
                            {
                                Log.Error("There was an error extracting the zip file.", e);
                                exitCode = -3; //	Could not extract zip file
                                return false;
                            }
                            Log.InfoFormat("   {0} has been unpacked", destFile);
                        }
                        else
                            Log.ErrorFormat("NOT unpacking '{0}' because it doesn't fall under entitlements path.", destFile);
                    }

                    Log.DebugFormat("silentInstallCommandArg: {0}", silentInstallCommandArgs);
                    Log.DebugFormat("interactiveInstallCommandArg: {0}", interactiveInstallCommandArgs);

                    ProcessStartInfo install;
                    
                    // The interactive mode is used when the caller asked for it, or when the
                    // silent args are blank and interactive args exist. With silent "" and
                    // interactive "/qb", the batch file runs even though the caller passed false.
                    if (isInteractive ||
                         ((string.IsNullOrEmpty(silentInstallCommandArgs.Trim()) && !string.IsNullOrEmpty(interactiveInstallCommandArgs))) )
                    {
                        // Updated so the later logging and the choice of launcher follow the mode
                        // actually picked.
                        isInteractive = true;
                        install = new ProcessStartInfo
                                      {
                                          FileName = installFullPath,
                                          WorkingDirectory = destFolder
                                      };
                        Log.Info("Installer will be run in INTERACTIVE mode.");
                    }
                    else
                    {
                        // The silent path runs the installer exe directly with the silent
                        // arguments and does not use the batch file.
                        install = new ProcessStartInfo
                        {
                            FileName = installCommandExe,
                            Arguments = silentInstallCommandArgs ?? "",
                            WorkingDirectory = destFolder
                        };
                        Log.Info("Installer will be run in silent mode.");
                    }

                    // With no file to run, installSucceeded stays false and the install counts as
                    // failed.
                    if(!string.IsNullOrEmpty(install.FileName))
                    {
                        Log.Info("Starting installation...");
                        Log.InfoFormat("\n\tFile: {0}\n\tArgs: {1}\n\tFldr: {2}", install.FileName, install.Arguments, install.WorkingDirectory);
                        if(isInteractive)
                            Log.InfoFormat("installation batch file contents: {0}", cmdStr);
                        // An exception while launching is logged and not rethrown, so the method
                        // goes on with installSucceeded as it was last set.
                        try
                        {
                            if (isInteractive)
                                installSucceeded = ImpersonationHelper.InstallInteractively(install, out exitCode);
                            else
                                installSucceeded = RunAppFromService(install, true, out exitCode);

                            // Exit code 3010 has already counted as success; here it only sets the
                            // pending-reboot flag.
                            if (exitCode == 3010)
                            {
                                Log.InfoFormat("Package {0} Requires Reboot.", dd.PackageID);
                                Controller.Instance.PendingRebootIsSet = true;
                            }
                            
                            if (!installSucceeded)
                                Log.ErrorFormat("Installation has failed with error code {0}.", exitCode);

                            Log.InfoFormat("Executable completed successfully with error code {0}.", exitCode);
                        }
                        catch (Exception e)
                        {
                            Log.ErrorFormat("Installation failed {0} {1}", e.Message, e.StackTrace);
                        }
                    }
                    else
                        Log.ErrorFormat("InstallCommandExe is empty for DID:{0}-PID:{1}", dd.DigitalDownloadID, dd.PackageID);

                    // Cleanup, file deletion and explicit marking happen only after a successful
                    // install.
                    if (installSucceeded)
                    {
                        // Deletes every subfolder and every file in the package folder except
                        // info.xml, the download and the batch file; errors are logged and
                        // swallowed, so a cleanup failure does not fail the install.
                        if (destFile.EndsWith(".zip") && remove)
                        {
                            try
                            {
                                Log.InfoFormat("Deleting extracted contents from {0}.", destFolder);

                                DirectoryInfo examineDirectory = new DirectoryInfo(destFolder);
                                foreach (DirectoryInfo subDirectory in examineDirectory.GetDirectories())
                                {
                                    Log.InfoFormat("Deleting directory '{0}'.", subDirectory);
                                    subDirectory.Delete(true);
                                }
                                foreach (FileInfo subFile in examineDirectory.GetFiles())
                                {
                                    if(subFile.Name == "info.xml" || subFile.Name == destFile || subFile.Name == Torritix.Core.k.File.ManualInstallBatchFileName)
                                    {
                                        Log.InfoFormat( "NOT deleting {0}.", subFile);
                                        continue;
                                    }

                                    Log.InfoFormat("Deleting {0}.", subFile);
                                    subFile.Delete();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error", e);
                            }
                        }

                        // This delete is outside any try in this method, so an exception here goes
                        // up to the worker's catch.
                        if (deleteFile)
                        {
                            Log.InfoFormat( "Deleting downloaded file, {0}.", obj.FullPath);
                            File.Delete(obj.FullPath);
                        }

                        // Marking sets ExplicitlyMarkedAsInstalled, so
                        // InstalledAccordingToRegistry returns true for this package from now on.
                        if (skipRegKeyConfirm)
                            obj.MarkExplicitlyAsInstalled();
                    }

                    break;
            }

            // A binary package that has no RegistryKeyExists instruction and is not marked
            // installed fails this check, so it is reported as not installed even when the
            // installer succeeded.
            if (dd.Category == DownloadCategory.BinaryDownload && installSucceeded && !obj.InstalledAccordingToRegistry)
            {
                try
                {
                    // Logs each expected registry instruction to help diagnose the failure; any
                    // error while reading them is ignored.
                    foreach (var ddinstallInstruction in obj.DigitalDownload.InstallInstructions)
                        if (ddinstallInstruction.InstructionType == InstructType.RegistryKeyExists)
                            Log.WarnFormat("Could not find registry value '{0}'.", ddinstallInstruction.InstructionValue);
                }
                catch(Exception)//Don't feel that the registry string should break the world. Proceed without error.
                {}

                if (!skipRegKeyConfirm )
                {
                    installSucceeded = false;	//Set switch so that installation attempts again later
                    Log.ErrorFormat("DID:{0}-PID:{1} was installed successfully but Windows registry key was not found.  Installation failed.", dd.DigitalDownloadID, dd.PackageID);
                }
            }

            return installSucceeded;
        }

        /// <summary>
        /// Runs until _threadIsRunning is cleared. On each wake where the user has opted in, it
        /// takes jobs one at a time and holds the lock only while dequeuing, so Install can add
        /// jobs during a long install. Jobs marked for retry are collected and put back only after
        /// the pass, so they are not retried in the same pass.
        /// </summary>
        private void WorkingThread()
        {
            _threadIsRunning = true;
            var failedInstalls = new Queue<InstallJob>();

            while (_threadIsRunning)
            {
                // Blocks until Install, PingWorkingThread or Dispose signals the event.
                _threadPing.WaitOne();

                // Only install when the user has opted in to downloads.
                if (Controller.Instance.UserDlChoice != UserDownloadChoice.Download)
                    continue;

                // The retry list is per pass; jobs from the previous pass are already back in the
                // main queue.
                failedInstalls.Clear();

                while (true)
                {
                    lock (_pendingPackages)
                    {
                        if (_pendingPackages.Count > 0)
                        {
                            Log.DebugFormat("{0} downloaded entitlements are pending for installation", _pendingPackages.Count);
                            _packageInstalling = _pendingPackages.Dequeue();
                        }
                        else
                            break;
                    }

                    if (_packageInstalling != null)
                    {
                        var retry = false;
                        try
                        {
                            var exitCode = -1;
                            // Started is raised before the install and Completed after it, so
                            // _installationInProgress covers exactly the InstallSoftware call.
                            InvokeInstallStarted(_packageInstalling.Package);
                            var installed = InstallSoftware(_packageInstalling.Package, ref retry, _packageInstalling.IsInteractive, out exitCode);
                            InvokeInstallCompleted(_packageInstalling.Package, installed, exitCode);

                            // A failed job stays referenced here and is re-queued in finally only
                            // when retry is true.
                            if (installed) _packageInstalling = null;

                        }
                        catch (Exception e)
                        {
                            // An exception from InstallSoftware or from an event handler is
                            // logged, InvokeInstallCompleted is skipped, and the loop moves on to
                            // the next job.
                            Log.Fatal("Exception", e);
                        }
                        finally
                        {
                            if (_packageInstalling != null && retry)
                            {
                                Log.DebugFormat("Couldn't install '{0}'. We will retry to install it later.", _packageInstalling.Package.FullPath);
                                failedInstalls.Enqueue(_packageInstalling);
                            }
                        }
                    }
                }

                // Re-queued jobs wait for the next signal; they are not retried right away.
                if (failedInstalls.Count > 0)
                {
                    lock (_pendingPackages)
                    {
                        foreach (var job in failedInstalls)
                            _pendingPackages.Enqueue(job);
                    }
                }
            }
        }

        #region Singleton Pattern
        /// <summary>
        /// Private, so the only instance is the one built by Inner.
        /// </summary>
        private InstallationManager()
        {}

        public static IInstallationManager Instance
        {
            get
            {
                return Inner.Instance;
            }
        }

        /// <summary>
        /// The explicit static constructor stops the runtime from marking Inner as beforefieldinit,
        /// so the instance is built the first time Instance is read, and type initialisation makes
        /// that creation thread-safe.
        /// </summary>
        private class Inner
        {
            static Inner() {}
            internal static readonly InstallationManager Instance = new InstallationManager() ;
        }
        #endregion Singleton Pattern
    }
}
