/*
 * Runs the Digital Delivery client as a Windows service. OnStart only schedules a one-shot timer,
 * and InitializeService then runs the startup sequence on a pool thread. That sequence logs
 * environment details and lets PreInitCheck stop the service or wait out OOBE. It then obtains and
 * validates an AppConfig through ProcessAppConfig and RetrieveAppConfig, which may download,
 * hash-check and launch an MSI upgrade and stop the service. Next it checks EULA acceptance and
 * finally starts Controller with the polling frequencies, which start at defaults and may be
 * replaced from the registry or the AppConfig. OnStop, OnShutdown and power events hand off to
 * Controller and the persisted State settings.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel.Security;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl;
using Torritix.Evrovex.Core;
using Torritix.Evrovex.Core.Localization;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using Microsoft.Win32;
using log4net; 

namespace Torritix.Evrovex.ClientFulfillmentService
{
    /// <summary>
    /// ServiceBase.Stop runs OnStop, so Stop calls made from the initialization thread also set
    /// _ServiceIsStopping and run PreStopOperations.
    /// </summary>
    public class ClientFulfillmentService : ServiceBase
    {
        /// <summary>
        /// Default Values set to 300 and 11520
        /// </summary>
        private int FastPollingFrequencyMin = 300;
        /// <summary>
        /// Passed to Controller.Initialize as the slow frequency and replaced by ProcessAppConfig
        /// the same way as the fast one.
        /// </summary>
        private int SlowPollingFrequencyMin =   11520; 
       

        /// <summary>
        /// One static logger shared by the instance and the static helpers such as
        /// UserHasAcceptedEula and PreStopOperations.
        /// </summary>
        private readonly static ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Set only by OnStop. InitializeService reads it after ProcessAppConfig, so a Stop raised
        /// during the AppConfig step, such as when an upgrade is launched, ends initialization
        /// before Controller starts.
        /// </summary>
        private bool _ServiceIsStopping;
        /// <summary>
        /// Assigned by InitializeService as CommonApplicationData plus \Torritix\Digital Delivery.
        /// </summary>
        private static string settingsPath = "";

        /// <summary>
        /// One-shot timer that moves initialization off the service control thread. The
        /// PreInitCheck, stopping and Controller branches of InitializeService dispose it and clear
        /// the field.
        /// </summary>
        private Timer _initializeTimer;

        /// <summary>
        /// Disposed in Dispose when set; it stays null in this class.
        /// </summary>
        private IContainer components = null;

        public ClientFulfillmentService()
        {
            // The service accepts power events, shutdown and stop, but not pause/continue or
            // session-change notifications.
            this.CanHandlePowerEvent = true;
            this.CanPauseAndContinue = false;
            this.CanHandleSessionChangeEvent = false;
            this.CanShutdown = true;
            this.CanStop = true;

            // InitializeComponent, called next, assigns ServiceName again, so the value passed to
            // Controller.Initialize is the one set there.
            this.ServiceName = string.Format("Torritix {0} Windows Service", "Digital Delivery");
            InitializeComponent();
  
        }
        
        /// <summary>
        /// Runs the service logic in the current process without the service control manager.
        /// OnStart schedules initialization, then the thread joins itself, which blocks it
        /// indefinitely.
        /// </summary>
        public void FakeBlockingRun()
        {
            OnStart(null);
            Thread.CurrentThread.Join();
            OnStop();
        }

        /// <summary>
        /// Returns quickly so the start request completes; args is ignored and all real work
        /// happens in InitializeService on the timer callback.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Diagnostic logging only; any failure of the version, OS or service tag lookups is
            // swallowed so it cannot fail startup.
            try
            {
                Log.InfoFormat("Service Started; Client Version: {0}; OS: {1}; Service Tag: {2}", Assembly.GetExecutingAssembly().GetName().Version, Win32Helper.OS, ServiceTagWrapper.GetServiceTag());
            }
            catch 
            { }
            // Due time is 0 with a debugger attached and 500 ms otherwise; a period of
            // Timeout.Infinite makes the timer fire exactly once.
            if (Debugger.IsAttached)
                _initializeTimer = new Timer(InitializeService, null, 0, Timeout.Infinite);
            else
                _initializeTimer = new Timer(InitializeService, null, 500, Timeout.Infinite);
            
        }

        /// <summary>
        /// Timer callback; stateInfo is unused. The order matters: PreInitCheck can stop the
        /// service before any network work, and ProcessAppConfig can block until an AppConfig
        /// arrives and may start an upgrade. Only after the EULA check does Controller start, using
        /// the polling values ProcessAppConfig set.
        /// </summary>
        private void InitializeService(Object stateInfo)
        {
            Logging.WriteEventLogEntry(Strings.EventLogEntryWindowsServiceStarted, EventLogEntryType.Information);
            Log.Info("Service Initializing.");

            // Resets the flag that RetrieveAppConfig sets to 1 just before launching msiexec, so
            // it stays 1 only between an upgrade launch and the next initialization.
            RegistryHelper.SaveSetting("IsUpgrading", "0");

            bool isCommercialEULAPageEnabled =  RegistryHelper.KeyExists(Registry.LocalMachine, @"SOFTWARE\Torritix\Update");

            // Commercial systems skip the network-state lookup.
            if (SystemIsCommercial())
                Log.Info("Commercial system:  Not checking network status");
            else
                Log.InfoFormat("Network status: {0}", NetworkUtils.GetInternetStateDescription());
            Log.DebugFormat("Thread.CurrentThread.CurrentUICulture: {0}", Thread.CurrentThread.CurrentUICulture);
            Log.DebugFormat("System.Globalization.CultureInfo.InstalledUICulture: {0}", System.Globalization.CultureInfo.InstalledUICulture);
            
            // Setup path for ConfigurationManager user config 
            settingsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Torritix\Digital Delivery";

            // This call could stop the service.
            if (!PreInitCheck()) 
            {
                Log.Debug("Disposing initialization timer because PreInitCheck is stopping the service.");
                _initializeTimer.Dispose();
                _initializeTimer = null; 
                return;                 
            }

            // May block for a long time, because it retries every 1 to 16 minutes until an
            // AppConfig is retrieved. The exception is a commercial system that has already
            // processed an AppConfig once.
            ProcessAppConfig();

            // True here when ProcessAppConfig launched an upgrade and called Stop, or when a stop
            // request arrived meanwhile.
            if (_ServiceIsStopping)
            {
                Log.Info("Not continuing with initialization because service is stopping.");
                _initializeTimer.Dispose();
                _initializeTimer = null;
                return;
            }

            Log.Info("Checking EULA status.");
            // Returns false on refusal, postponement or helper failure, in which case Controller
            // is never started.
            if (!UserHasAcceptedEula())
            {
                Log.Info("No EULA Agreement; Stopping service.");

                Stop();
            }
            else
            {
                try
                {
                    // The slow frequency is passed before the fast one.
                    if (Controller.Instance.Initialize(ServiceName, SlowPollingFrequencyMin, FastPollingFrequencyMin, null, null, true))
                        Log.Info("Receiver Started");
                    else
                        Log.Error("Receiver Failed to Start.");
                }
                catch (Exception ex)
                {
                    // Controller startup exceptions are logged and not rethrown, so the timer is
                    // still disposed and the process keeps running.
                    Log.Fatal("InitializeService", ex);
                }
                Log.Debug("Disposing initialization timer.");
                _initializeTimer.Dispose();
                _initializeTimer = null;
            }
        }

        /// <summary>
        /// Returns false only after calling Stop, which happens in audit mode or when the stored
        /// download choice is No. During OOBE it does not fail; it blocks the initialization thread
        /// until OOBE ends.
        /// </summary>
        private bool PreInitCheck()
        {
            // Check for audit mode.
            if(RegistryHelper.SystemIsInAuditMode())
            {
                Log.Info("System is in audit mode; Stopping service.");
                Stop();
                return false; 
            }

            // Check for OOBE.  If OOBE is in progress service startup should stop and retry later.
            if (RegistryHelper.SystemOobeIsInProgress())
            {
                Log.Info("System OOBE is in progress; Waiting until OOBE has completed before initializing service.");  
                // Counts waited seconds in steps of 5 and logs progress when the count is a
                // multiple of 30, that is every sixth poll (30 s, 60 s, ...).
                int countSecs = 0;      

                while (RegistryHelper.SystemOobeIsInProgress())
                { 
                    Thread.Sleep(5000);
                    countSecs += 5;
                    if (countSecs %30 == 0)
                        Log.Info("System OOBE still in progress...");
                }
                Log.Info("System OOBE is no longer in progress.  Continuing with service startup.");  
            }

            // Check if the user has decided not to download entitlements.
            string agreedToDownloadEntitlements = RegistryHelper.GetSetting("UserAgreedToStartDownloading", "0");
            // The stored string defaults to "0" when absent, and values that match no
            // UserDownloadChoice map to Unknown. Only No stops the service; Yes, Unknown and any
            // other choice fall through to true.
            UserDownloadChoice udc = EnumHelper.FromValue<UserDownloadChoice, int>(int.Parse(agreedToDownloadEntitlements), UserDownloadChoice.Unknown);
            switch (udc)
            {
                case UserDownloadChoice.No:
                    Log.Info("User doesn't want to download entitlements; Stopping service.");
                    Stop();
                    return false;
                case UserDownloadChoice.Yes:
                    break;
            }

            return true;
        }

        private void ProcessAppConfig()
        {
            // If this system is a commercial platform, only get AppConfig once.  
            // Commercial systems always run on expected LAN connection and don't expect to 
            // do any application upgrading, so don't waste time or processing power to make 
            // a webservice call.
            bool checkAppConfig = true;
            if (SystemIsCommercial())
            {
                if (RegistryHelper.GetSetting("AppConfigProcessed", "0") == "1")
                {
                    Log.InfoFormat("Not checking AppConfig becuase this is a commercial platform and app config has already been processed once.");
                    checkAppConfig = false;
                    // Use the polling frequencies saved when app config was processed.
                    this.FastPollingFrequencyMin = RegistryHelper.GetSetting("FastPollingFrequencyMin", this.FastPollingFrequencyMin);
                    this.SlowPollingFrequencyMin = RegistryHelper.GetSetting("SlowPollingFrequencyMin", this.SlowPollingFrequencyMin);
                }
                else
                {
                    Log.InfoFormat("Checking AppConfig ONE TIME on commercial platform.");
                }
            }

            // Stays null when the web check is skipped, so the fields keep their registry or
            // default values.
            AppConfig appConfig = null;
            if (checkAppConfig)
            {
                // Wait sequence while connected: 1, 2, 4 and 8 minutes, then 16 minutes for every
                // later retry, since doubling stops once the value reaches 16 (1 << 4). Without an
                // internet connection the wait does not grow.
                int numMinutesToWait = 1;
                // There is no retry limit: initialization stays in this loop while the web service
                // is unreachable or returns an invalid AppConfig.
                while ((appConfig = RetrieveAppConfig()) == null)
                {
                    Log.ErrorFormat("AppConfig not processed; Will retry in {0} minutes.", numMinutesToWait);
                    Thread.Sleep(numMinutesToWait * 60 * 1000);

                    // Exponential backoff in case the network is up but the web service is not.
                    if (numMinutesToWait < 1 << 4 && NetworkUtils.IsConnectedToTheInternet())
                        numMinutesToWait *= 2;
                }

                // Mark that AppConfig has been processed so that this loop doesn't run forever on  commercial platforms.
                RegistryHelper.SaveSetting("AppConfigProcessed", "1");

                // Persisted so a commercial system can reuse these values on later starts without
                // calling the web service.
                RegistryHelper.SaveSetting("FastPollingFrequencyMin", appConfig.FastPollingFrequencyMin.ToString());
                RegistryHelper.SaveSetting("SlowPollingFrequencyMin", appConfig.SlowPollingFrequencyMin.ToString());
            }

            if (appConfig != null)
            {
                this.FastPollingFrequencyMin = appConfig.FastPollingFrequencyMin;
                this.SlowPollingFrequencyMin = appConfig.SlowPollingFrequencyMin;
            }
        }

        /// <summary>
        /// Returns null, making ProcessAppConfig retry, for no response, missing fields, negative
        /// frequencies, a failed download, a hash mismatch or any exception. When an upgrade is
        /// skipped or launched it still returns the AppConfig, so its polling values are applied.
        /// </summary>
        private AppConfig RetrieveAppConfig()
        {
            AppConfig appConfig = null;

            try
            {
                // A null AppConfig from the connection counts as a failure.
                if ((appConfig = FulfillmentServiceUtils.CreateConnection().GetAppConfig()) == null)
                {
                    Log.Fatal("Unable to create connection in GetAppConfig");
                    return null; // App is unusable without this.
                }

                Log.Info("Validating AppConfig");

                if (String.IsNullOrEmpty(appConfig.AppHash))
                {
                    Log.Fatal("AppConfig.AppHash is null or empty");
                    return null;// App is unusable without this.
                }

                if (String.IsNullOrEmpty(appConfig.AppVersion))
                {
                    Log.Fatal("AppConfig.AppVersion is null or empty");
                    return null;
                }

                if (String.IsNullOrEmpty(appConfig.AppUrl))
                {
                    Log.Fatal("AppConfig.AppUrl is null or empty");
                    return null;// App is unusable without this.
                }

                // Only negative values are rejected; zero passes.
                if (appConfig.SlowPollingFrequencyMin < 0)
                {
                    Log.Fatal("AppConfig.SlowPollingFrequencyMin is zero or a negative number");
                    return null;
                }

                if (appConfig.FastPollingFrequencyMin < 0)
                {
                    Log.Fatal("AppConfig.FastPollingFrequencyMin is zero or a negative number");
                    return null;
                }

                Log.Info("AppConfig is valid.");

                // Parse assembly version for availiable, check against running version
                // Convert assembly version string to Version
                var availableVersion = new Version(appConfig.AppVersion);
                // A malformed AppVersion has already thrown in the Version constructor above; the
                // outer catch turns that into a null result and a retry.
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

                Log.InfoFormat("Available Version: {0}; Current Version: {1}", availableVersion, currentVersion);
                // The two comparisons are complementary: an equal or older available version only
                // logs, and a strictly greater one takes the upgrade path.
                if (availableVersion <= currentVersion)
                    // No upgrade necessary:  Version is the same or newer than that available.
                    Log.InfoFormat("This version is up to date.");

                if (availableVersion > currentVersion)
                {
                    // Upgrade is available!  Download and install.
                    Log.InfoFormat("An upgrade is available.");
                    // These values come from the persisted State, so the attempt count and time
                    // carry over across service restarts.
                    int numUpgradesCompleted = State.Default.NumUpgradesCompleted;
                    double daysSinceLastUpgradeAttempt = DateTime.Now.Subtract(State.Default.LastUpgradeTime).TotalDays;
                    String lastUpgradeAttempt = State.Default.LastUpgradeTime == DateTime.MinValue ? "Never" : State.Default.LastUpgradeTime.ToShortDateString();
                    Log.InfoFormat("Last Upgrade Attempt: {0}", lastUpgradeAttempt);
                    Log.InfoFormat("Number of Upgrades Attempted: {0}", numUpgradesCompleted);

                    // Throttle: after 10 recorded attempts, more attempts happen at most once per
                    // 7 days. Example: with 10 attempts and the last one 3.2 days ago, it returns
                    // the AppConfig without upgrading; at 7.5 days it continues and the count
                    // becomes 11.
                    if (numUpgradesCompleted >= 10)
                    {  
                        Log.WarnFormat("\tUpgrade Case: Maximum number of automatic upgrade attempts reached ({0}).  Last attempt was {1} days ago.", 10, daysSinceLastUpgradeAttempt.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                        if (daysSinceLastUpgradeAttempt <= 7)
                        {
                            Log.WarnFormat("\tUpgrade Case: Skipping upgrade; will retry after a full week has passed.");
                            Log.WarnFormat("\tTo Upgrade this application manually, download and install the following file: \n\t{0}", appConfig.AppUrl);
                            return appConfig;
                        }
                        else
                            Log.InfoFormat("\tUpgrade Case: Continuing with upgrade since more than a week has passed since the last attempt."); 
                    }

                    // Recorded before the download, so failed downloads and hash mismatches also
                    // count as attempts.
                    State.Default.LastUpgradeTime = DateTime.Now;
                    State.Default.NumUpgradesCompleted = State.Default.NumUpgradesCompleted +1;
                    State.Default.Save();

                    // mark that we are starting an upgrade
                    RegistryHelper.SaveSetting("IsUpgrading", "1");
                    // Example: for an AppUrl ending in /Client.msi the file goes to
                    // DownloadedEntitlementsPath\Client\Client.msi; that per-file folder is
                    // created below if missing.
                    String tempUpgradeLoc =  k.File.DownloadedEntitlementsPath+"\\" + Path.GetFileNameWithoutExtension(appConfig.AppUrl) + "\\" + Path.GetFileName(appConfig.AppUrl);

                    #region Download the file and verify the hash
                    WebClient client = null;
                    try
                    {
                        // An existing file is reused without downloading it again, but it still
                        // goes through the hash check below.
                        if (File.Exists(tempUpgradeLoc))
                        {
                            Log.InfoFormat("Upgrade file already exists: {0}", tempUpgradeLoc);
                        }
                        else
                        {
                            if (!Directory.Exists(Path.GetDirectoryName(tempUpgradeLoc)))
                                Directory.CreateDirectory(Path.GetDirectoryName(tempUpgradeLoc));

                            client = new WebClient();
                            Uri proxyAddress;
                            // A proxy lookup failure is logged, and the download proceeds without
                            // an explicit proxy.
                            if (NetworkUtils.IsProxyEnabled())
                            {
                                try
                                {
                                    if ((proxyAddress = NetworkUtils.GetProxyHTTPAddress()) != null)
                                    {
                                        WebProxy myProxy = new WebProxy(proxyAddress);
                                        client.Proxy = myProxy;
                                        Log.InfoFormat("Using proxy server: {0}", proxyAddress);
    }
                                }
                                catch (Exception ex)
                                { 
                                    Log.ErrorFormat("Not using proxy due to error: {0}", ex.Message);
                                }
                            }

                            string userAgentString = string.Format("TorritixDigitalDelivery/{0}", currentVersion);
                            client.Headers.Add("user-agent", userAgentString);

                            Log.InfoFormat("Downloading upgrade.");
                            // DownloadFile blocks until done and throws on failure, which the
                            // catch below turns into a null result.
                            client.DownloadFile(appConfig.AppUrl, tempUpgradeLoc);
                            Log.InfoFormat("Download Complete.");
                            // Disposed here on success and in the catch on failure.
                            client.Dispose();
                        }
                    }
                    catch (Exception e)//couldn't download the file -don't upgrade
                    {
                        Log.ErrorFormat("Error downloading upgrade: {0}", e.Message);
                        if (client != null) client.Dispose();
                        return null;
                    }

                    // On a mismatch the file is deleted, so the next retry downloads it again
                    // instead of reusing the same copy.
                    String computedHash = EncryptionUtils.ComputeHashString(tempUpgradeLoc);
                    if (!EncryptionUtils.CompareHashes(appConfig.AppHash, computedHash))
                    {
                        Log.Fatal("Invalid hash for client upgrade.  Deleting downloaded file.");
                        File.Delete(tempUpgradeLoc);
                        return null; //probably means the file didn't download properly -don't upgrade
                    }
                    #endregion

                    #region Package Install
                    // Produces: /log "<CirrusAppDataPath>\<msi name>_install_log.txt" ALLUSERS=1
                    // IS_COMMERCIAL=0 or 1 /qn /norestart /i "<downloaded msi>". This is a silent
                    // install with no reboot and a log file.
                    String installArgs = @"/log """+
                                        Path.Combine(k.File.CirrusAppDataPath, string.Format("{0}_install_log.txt", Path.GetFileName(appConfig.AppUrl))) +
                                        @""" ALLUSERS=1 IS_COMMERCIAL=" + (SystemIsCommercial() ? 1 : 0) +
                                        @" /qn /norestart" +
                                        @" /i """ + tempUpgradeLoc + @"""";
                    Log.InfoFormat("Starting upgrade: {0} {1}", "msiexec.exe", installArgs);
                    var proc = new ProcessStartInfo("msiexec.exe", installArgs);
                    proc.RedirectStandardOutput = false;
                    proc.UseShellExecute = false;
                    // msiexec is not awaited. The service stops itself right after starting it,
                    // and Stop runs OnStop, which sets _ServiceIsStopping so InitializeService
                    // ends once ProcessAppConfig returns.
                    Process.Start(proc);
                    Log.Info("Stopping service for upgrade.");
                    Stop();
                    #endregion
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error getting/processing App Config: {0}\n{1}", e.Message, e.StackTrace);
                return null;
            }

            return appConfig;
        }

        /// <summary>
        /// On non-commercial systems it returns true at once when both SupportSoftware values
        /// (service tag and updates) equal "true" in any case. Otherwise a stored UserAgreedToEula
        /// of "1" or "0" decides. With no such stored answer, the EULA helper is launched on the
        /// active desktop, and its exit code decides and may be persisted.
        /// </summary>
        private static Boolean UserHasAcceptedEula()
        {
            string regPageFileLoc = k.File.RegPageUserChoicesFile32;
            Boolean retVal = false;
            Object val = null;
            Object val2 = null;

            if (!SystemIsCommercial()) // commercial platforms won't display service tag eula page
            {
                try
                {
                    try
                    {
                        RegistryKey wow6432key = null;
                        // If the Wow6432Node key exists, the 64-bit response file path replaces
                        // the 32-bit default; a failure to open the key keeps the default.
                        if ((wow6432key = Registry.LocalMachine.OpenSubKey("software\\Wow6432Node")) != null)
                        {
                            regPageFileLoc = k.File.RegPageUserChoicesFile64;
                            wow6432key.Close();
                        }
                    }
                    catch
                    { }

                    if (File.Exists(regPageFileLoc))
                    {
                        // checkbox2 holds the service tag answer and checkbox1 the updates answer;
                        // each read yields null when the value is missing, empty or unreadable.
                        val = GetServiceTagEulaValFromRegPage(regPageFileLoc);
                        val2 = GetUpdatesEulaValFromRegPage(regPageFileLoc);
                    }
                    else
                    {
                        Log.Info("File: " + regPageFileLoc + " doesn't exist");
                    }
                }
                catch (Exception ex)
                {
                    Log.Info("checking for the Win8 Registration page response file values had the following exception: " + ex.Message);
                }

                // The registry values are read only when neither file value was found; if just one
                // was found, the other stays null.
                if (val == null && val2 == null) // just in case the response file doesn't exist (on some platforms it doesn't)
                {
                    val = RegistryHelper.GetValue(@"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware", "ServiceTag");
                    val2 = RegistryHelper.GetValue(@"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware", "Updates");
                }

                if (val == null)
                {
                    Log.Debug("The Service Tag EULA registry value does not exist.");
                }
                else
                {
                    // The comparison uses ToLower, so "True" and "TRUE" also count as accepted.
                    if (((string)val).ToLower() != "true")
                    {
                        Log.Debug("The user has NOT accepted the Service Tag EULA.");
                    }
                    else if (((string)val).ToLower() == "true")
                    {
                        Log.Debug("The user has accepted the Service Tag EULA.");
                        retVal = true;
                    }
                }

                if (val2 == null)
                {
                    Log.Debug("The Updates EULA registry value does not exist.");
                }
                else
                {
                    if (((string)val2).ToLower() != "true")
                    {
                        Log.Debug("The user has NOT accepted the Updates EULA.");
                    }
                    else if (((string)val2).ToLower() == "true")
                    {
                        Log.Debug("The user has accepted the Updates EULA.");
                        // Returns early only when both values are accepted; any other combination
                        // falls through to the Digital Delivery EULA check.
                        if (retVal == true)
                        {
                            Log.Debug("The user has accepted both of the Torritix SupportSoftware EULAs; Continuing to launch.");
                            return true;
                        }
                    }
                }
            }

            // A stored value other than "0" or "1" is ignored, and the helper is launched as if
            // nothing were stored.
            if (RegistryHelper.SettingExists("UserAgreedToEula"))
            {
                Log.Debug("Checking the Torritix Digital Delivery Specific EULA.");
                string hasAgreedToDDDEulaStr = RegistryHelper.GetSetting("UserAgreedToEula", null);
                switch (hasAgreedToDDDEulaStr)
                {
                    case "0":
                        Log.Info("The user has previously EXPLICITLY refused to accept the Torritix Digital Delivery Specific EULA.");
                        return false;
                    case "1":
                        Log.Debug("The user has already accepted the Torritix Digital Delivery Specific EULA.");
                        return true;
                }
            }

            // The helper executable is looked up next to the entry assembly.
            var executingAssembly = Assembly.GetEntryAssembly();
            string directory = Path.GetDirectoryName(executingAssembly.Location);
            if (directory == null)
                return false;

            // If the helper file is missing, the method returns false without prompting.
            string eulaHelper = Path.Combine(directory, k.File.EulaExe);
            Log.DebugFormat("EULA Executable: {0}", eulaHelper);

            if (!File.Exists(eulaHelper))
            {
                Log.FatalFormat("EULA Executable '{0}' does not exist", eulaHelper);
                return false;
            }

            var psi = new ProcessStartInfo(eulaHelper, k.File.EulaCommandLineSwitch) { WorkingDirectory = directory };
            
            int exitCode;
            // Blocks until the helper exits; exitCode carries its result.
            ImpersonationHelper.LaunchAppOnActiveDesktopAndWait(psi, out exitCode);

            // Launching EULA process from stream and impersonating a user has issues with the 
            // GUI not being shown if the service is stopped and started again very quickly.
            // This happens a lot with DEBUG builds since they can be easily stopped and started
            // from the IDE.  To work around this issue, the EulaHelper 
            // executable is run directly when a debugger is attached.
            if (exitCode == 0 && Debugger.IsAttached)
            {
                // Runs the helper again directly only when the first launch returned 0 under a
                // debugger; its exit code then replaces the first.
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                }
            }
            // Only 1 is persisted as accepted and 2 as declined. Code 3 and unexpected codes leave
            // the stored answer unchanged, so the next check launches the helper again.
            switch (exitCode)
            {
                case 1: // user agreed to EULA
                    Log.Info("EULA Executable returned 1; The user agreed to the DDD EULA.");
                    RegistryHelper.SaveSetting("UserAgreedToEula","1");
                    return true;

                case 2:  // user declined EULA
                    Log.Info("EULA Executable returned 2; The user did not agree to the DDD EULA.");
                    RegistryHelper.SaveSetting("UserAgreedToEula", "0");
                    Log.Info("User explicitly declined DDD EULA; Cleaning up any pre-loaded content (if delay has passed).");
                    // Returns false whether or not the cleanup succeeds.
                    if (!FileUtils.DeleteAllPreloadedContent())
                        Log.Error("Error cleaning up pre-loaded content.");
                    return false;
                
                case 3:  // user postponed EULA until next launch
                    Log.Info("EULA Executable returned 3; The user wants to be reminded later.");
                    return false;

                default: // something bad or unexpected happened launching helper
                    Log.ErrorFormat("EULA Executable returned unexpected exit code: {0}", exitCode);
                    return false;
            }
        }

        /// <summary>
        /// Returns the text of oobe/oemdata/checkbox2/value. It returns null when the node is
        /// missing or empty, or when the XML fails to load or parse.
        /// </summary>
        private static Object GetServiceTagEulaValFromRegPage(string regPageFile)
        {
            try
            {
                var doc = new XmlDocument();
                // With a null resolver, Load does not fetch external DTDs or entities referenced
                // by the file.
                doc.XmlResolver = null;
                doc.Load(regPageFile);

                var valNode = doc.SelectSingleNode("oobe/oemdata/checkbox2/value");
                if (valNode != null && !String.IsNullOrEmpty(valNode.InnerText))
                    return valNode.InnerText;
            }
            catch (Exception ex)
            {
                Log.Debug("GetServiceTagEulaValFromRegPage had the following error: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Same as GetServiceTagEulaValFromRegPage but reads checkbox1.
        /// </summary>
        private static Object GetUpdatesEulaValFromRegPage(string regPageFile)
        {
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(regPageFile);

                var valNode = doc.SelectSingleNode("oobe/oemdata/checkbox1/value");
                if (valNode != null && !String.IsNullOrEmpty(valNode.InnerText))
                    return valNode.InnerText;
            }
            catch (Exception ex)
            {
                Log.Debug("GetUpdatesEulaValFromRegPage had the following error: " + ex.Message);
            }

            return null;
        }
        
        /// <summary>
        /// True only when the IsCommercial setting is exactly "1"; absent or any other value means
        /// non-commercial.
        /// </summary>
        private static bool SystemIsCommercial()
        {
            return (RegistryHelper.GetSetting("IsCommercial", "0") == "1");
        }

        /// <summary>
        /// Also runs when the service calls Stop on itself; the flag lets an InitializeService in
        /// progress end early.
        /// </summary>
        protected override void OnStop()
        {
            _ServiceIsStopping = true;

            Log.Info("ClientFulfillmentService: Stop event received");
            PreStopOperations();
        }

        /// <summary>
        /// Shared by stop and shutdown. A Controller failure is logged, so the stopped event-log
        /// entry is still written.
        /// </summary>
        private static void PreStopOperations()
        {
            try
            {
                Controller.Instance.ShutDownApp();
            }
            catch (Exception ex)
            {
                Log.Error("   Error invoking callback to shut down controller.", ex);
            }
            Log.Debug("   Service Stopped");
            Logging.WriteEventLogEntry(Strings.EventLogEntryWindowsServiceStopped, EventLogEntryType.Information);
        }

        protected override void OnShutdown()
        {
            Log.Info("ClientFulfillmentService: Shutdown event received");
            PreStopOperations();
        }

        /// <summary>
        /// Suspend-type events save State; resume events relaunch the tray app on a pool thread
        /// once a user is logged in. The base result is returned in every case.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.InfoFormat("ClientFulfillmentService: Power event '{0}' received", powerStatus);

            switch (powerStatus)
            {
                case PowerBroadcastStatus.QuerySuspend:
                case PowerBroadcastStatus.Suspend:
                case PowerBroadcastStatus.BatteryLow:
                    // State changes are written to disk while State singleton instance is live 
                    // (as values are assigned).  If the instance is still live when the system 
                    // hibernates, we don't want the containing folder locked when resumed.
                    State.Default.Save();
                    break;

                // On resume, check if tray app is currently running. Launch tray app if it is not currently running
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                    // The wait for a user runs off the service control thread, which must return.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            WaitForUserLogin();
                            Log.Info("Launching tray app if necessary.");
                            Controller._trayAppLaunched = false; // was closed during suspend and can't get the exiting event?
                            Controller.LaunchTrayAppIfNecessary();
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error waiting for a user after resume.", e);
                        }
                    });
                    break;
            }
            return base.OnPowerEvent(powerStatus);
        }


        /// <summary>
        /// Waits till a user is logged in, blocks the calling thread
        /// </summary>
        private void WaitForUserLogin()
        {
            // There is no timeout: it polls every 2 seconds and returns only once GetLoggedInUsers
            // reports at least one user.
            while (ImpersonationHelper.GetLoggedInUsers().Count < 1)
            {
                Thread.Sleep(2000);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "TorritixDigitalDelivery";
        }
    }
}
