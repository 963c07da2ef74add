/*
 * Runs a Windows service whose start handler returns at once and hands the real start-up to a
 * one-shot timer callback. That callback waits out audit mode, OOBE and a first-run delay. It then
 * fetches a remote app configuration, which can download, hash-check and launch an MSI upgrade and
 * then stop the service. After that it sends a heartbeat, asks for EULA consent, fires a
 * background one-time ping, and finally starts the shared Controller with the polling frequencies
 * chosen along the way. Instance fields carry state between these steps: OnStop sets
 * _stopEventReceived so the waits and the start-up path can bail out, and ProcessAppConfig sets
 * the intervals that feed Controller.Initialize. Stop and shutdown share PreStopOperations, and a
 * resume relaunches the tray app once a user is logged in.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Security.Principal;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.Globalization;
using Microsoft.Win32;

using log4net;
using log4net.Config;

using Torritix.Core;
using Torritix.Core.Localization;
using Torritix.Evrovex.WebApps.Fulfillment.Client;

namespace Torritix.ClientFulfillmentService
{
    /// <summary>
    /// ServiceBase calls OnStart, OnStop, OnShutdown and OnPowerEvent on the service control
    /// thread, so OnStart only reads settings and schedules work, and the slow steps run later on a
    /// thread-pool thread.
    /// </summary>
    public class ClientFulfillmentService : ServiceBase
    {
        #region Variables
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Set only by OnStop and read on the initialization thread, by InitializeService and by
        /// the PreInitCheck wait loops, so they can abandon start-up once a stop has been
        /// requested.
        /// </summary>
        private bool _stopEventReceived;

        /// <summary>
        /// Static, and assigned in InitializeService to the common application data folder plus a
        /// fixed subfolder; it holds the empty string until that callback has run.
        /// </summary>
        private static string settingsPath = "";

        /// <summary>
        /// Polling intervals in minutes handed to Controller.Initialize. The defaults, 300 min (5
        /// hours) and 11520 min (8 days), stay in effect when ProcessAppConfig neither receives a
        /// valid config nor reads cached values.
        /// </summary>
        private int FastPollingFrequencyMin = 300;
        private int SlowPollingFrequencyMin = 11520;

        /// <summary>
        /// One-shot timer created in OnStart that runs InitializeService on a thread-pool thread;
        /// InitializeService disposes it and sets it to null when it leaves after PreInitCheck,
        /// after a stop, or at the end of a normal start.
        /// </summary>
        private Timer _initializeTimer;
        /// <summary>
        /// Tick count for the post-OOBE wait: PreInitCheck resets it to 0 before creating that
        /// timer, and CheckStatus increments it on every tick after testing it.
        /// </summary>
        int counter = 0;

        //Object used for thread-locking when checking if a "one-time ping" is being done.
        private static readonly object _lockOneTimePing = new object();

        /// <summary>
        /// Designer container; Dispose(bool) disposes it only when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Constructors
        /// <summary>
        /// Sets the service capabilities before ServiceBase registers them: power and shutdown
        /// notifications are wanted, while pause/continue and session-change notifications are not.
        /// </summary>
        public ClientFulfillmentService()
        {
            CanHandlePowerEvent = true;
            CanPauseAndContinue = false;
            CanHandleSessionChangeEvent = false;
            CanShutdown = true;
            CanStop = true;
            // The formatted name set here is replaced by the fixed name InitializeComponent
            // assigns on the next line, and that later value is the one Controller.Initialize
            // receives.
            ServiceName = String.Format("Torritix {0} Windows Service", Torritix.Core.k.AppName);
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Runs the service inside an ordinary process: OnStart schedules initialization, then the
        /// current thread joins itself, which blocks it indefinitely, so the OnStop line after it
        /// is not reached while the process runs normally.
        /// </summary>
        public void FakeBlockingRun()
        {
            // Passing null is fine because OnStart never reads its arguments.
            OnStart(null);
            System.Threading.Thread.CurrentThread.Join();
            OnStop();
        }

        #region Handle Service Start Events
        /// <summary>
        /// Returns quickly, as the service control manager expects, by moving all real start-up
        /// into InitializeService on a timer; the only work done here is logging and reading the
        /// skip-delay request.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // The diagnostic lines read hardware identifiers and registry settings; the empty
            // catch keeps any failure while gathering them from preventing the service from
            // starting.
            try
            {
                Log.InfoFormat("Service Started; Client Version: {0}; OS: {1}; Service Tag: {2}; BIOS SystemId: {3}; Thread UI: {4}; Installed UI: {5}",
                    Assembly.GetExecutingAssembly().GetName().Version, 
                    Win32Helper.OS, 
                    Evrovex.WebApps.Fulfillment.Client.ServiceTagWrapper.GetServiceTag(),
                    MiscUtils.GetPlatformId(),
                    System.Threading.Thread.CurrentThread.CurrentUICulture,
                    System.Globalization.CultureInfo.InstalledUICulture);

                Log.InfoFormat("Debug Logging: {0} / Test Server Services: {1} / Test Server DAWS: {2} / FSUIF: {3}",
                    RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_EnableDebugLogging, 0),
                    RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_UseTestServerServices, 0),
                    RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_UseTestServerDaws, 0),
                    RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0));
            }
            catch { }

            // WinSvcAdmin asks to skip the wait for the one launch it starts; the request is used up here.
            bool skipDelay = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.SkipOneTimeServiceLaunchDelay, "0") == "1";
            if (skipDelay)
                RegistryHelper.DeleteSetting(Torritix.Core.k.ConfigKey.SkipOneTimeServiceLaunchDelay);

            // Due time 0 runs InitializeService at once under a debugger or on a skip request, and
            // otherwise it waits ServiceStartDelayMs. A period of Timeout.Infinite makes the timer
            // fire exactly once.
            if (Debugger.IsAttached || skipDelay)
                _initializeTimer = new Timer(InitializeService, null, 0, Timeout.Infinite);
            else
                _initializeTimer = new Timer(InitializeService, null, Torritix.Core.k.ServiceStartDelayMs, Timeout.Infinite);
        }

        /// <summary>
        /// Initializes the Windows Service when it starts.
        /// </summary>
        private void InitializeService(object stateInfo)
        {
            // Steps run in a fixed order: cleanup and resetting the upgrade flag come first, then
            // the blocking waits in PreInitCheck, then AppConfig (which may start an upgrade and
            // stop the service), the heartbeat, the EULA gate, and only then the Controller.
            Logging.WriteEventLogEntry(Strings.EventLogEntryWindowsServiceStarted, EventLogEntryType.Information);

            FileUtils.DoFileSystemCleanup();

            Log.Info("Service Initializing.");

            //Clear isUpgrading flag setting from registry.
            //This setting will be set by a background process if we suddenly
            //start to upgrade this application.  In the case of an upgrade,
            //this flag will be set so that the tray app will know to exit
            //before the upgrade starts (because it might be stuck on a
            //modal prompt for something (EULA)), and will also know not to restart
            //until the upgrade is complete.
            RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.IsUpgrading, "0");

            // Commercial systems skip the internet-state query; apart from the log line nothing
            // else depends on this branch.
            if (SystemIsCommercial())
                Log.Info("Commercial system:  Not checking network status");
            else
                Log.InfoFormat("Network status: {0}", NetworkUtils.GetInternetStateDescription());

            settingsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + "\\Torritix\\Digital Delivery";

            // PreInitCheck can block for minutes while audit mode or OOBE lasts. When it returns
            // false it has already called Stop, so all that is left here is releasing the timer.
            bool shouldContinue = PreInitCheck();
            if (!shouldContinue)
            {
                Log.Debug("Disposing initialization timer because PreInitCheck is stopping the service.");
                _initializeTimer.Dispose();
                _initializeTimer = null;
                return;
            }

            // Sets the polling frequencies and may launch an upgrade installer and call Stop. Stop
            // runs OnStop, which sets _stopEventReceived, and the check below then abandons
            // start-up before the Controller starts.
            ProcessAppConfig();

            if (_stopEventReceived)
            {
                Log.Info("Not continuing with initialization because service is stopping.");
                _initializeTimer.Dispose();
                _initializeTimer = null;
                return;
            }

            // Seeding LastPingDate a year back makes the first run count as overdue, so the
            // heartbeat is sent at once.
            if (!RegistryHelper.SettingExists(Torritix.Core.k.ConfigKey.LastPingDate))
                RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.LastPingDate, DateTime.Now.Subtract(TimeSpan.FromDays(365)));

            var lastPingDate = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.LastPingDate, DateTime.Now.Subtract(TimeSpan.FromDays(365)));
            // TimeSpan.Days keeps only whole days, so 14 days 23 hours gives 14, which fails the >
            // 14 test; a heartbeat goes out only once 15 full days have passed.
            var daysSinceLastPing = DateTime.Now.Subtract(lastPingDate).Days;
            Log.DebugFormat("Last ping was {0}, {1} days ago.", lastPingDate, daysSinceLastPing);
            if (daysSinceLastPing > 14)
            {
                Log.Debug("logging heartbeat now.");
                var dawsEvent = new Torritix.Core.DawsClient.Event { EventType = Torritix.Core.DawsClient.EventType.Ping };
                
                Torritix.Core.MiscUtils.LogEventToDaws(dawsEvent, true);
                // Saving the current time restarts the count, so the next heartbeat is due after
                // another 15 full days.
                RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.LastPingDate, DateTime.Now);
            }
            

            Log.Info("Checking EULA status.");
            // UserHasAcceptedEula can show the EULA program on the user's desktop and wait for it.
            // Any result other than acceptance stops the service here, before the one-time ping or
            // the Controller run.
            if (!UserHasAcceptedEula())
            {
                Log.Info("No EULA Agreement; Stopping service.");
                Stop();
                return;
            }

            try
            {
                // Send install tracking data in background (doing inside the TrackInstall won't preserve the values in the events table)
                BackgroundWorker bw = new BackgroundWorker
                {
                    WorkerReportsProgress = true,
                };
                // LogOneTimePing runs on a worker thread so its send-and-wait does not hold up
                // Controller start-up. Its own try/catch and lock keep failures and duplicate
                // sends away from this path.
                bw.DoWork += (object e, DoWorkEventArgs i) => LogOneTimePing();
                bw.RunWorkerAsync();
            } catch { } // any exceptions with tracking shouldn't break the install.

            try
            {
                // Initialize receives the service name and the slow and fast intervals in minutes,
                // as left by ProcessAppConfig; a true result means the receiver started. An
                // exception is logged as fatal, and the method still goes on to release the timer.
                if (Controller.Instance.Initialize(ServiceName, SlowPollingFrequencyMin, FastPollingFrequencyMin, null, null, true))
                {
                    Log.Info("Receiver Started");
                }
                else
                {
                    Log.Error("Receiver Failed to Start.");
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("InitializeService", ex);
            }

            Log.Debug("Disposing initialization timer.");
            // The timer was one-shot, so disposing it cancels nothing pending; nulling the field
            // drops the reference.
            _initializeTimer.Dispose();
            _initializeTimer = null;
            return;
        }

        /// <summary>
        /// If system is in audit mode, the service will still start, but nothing will happen 
        /// until out of audit mode
        /// OR user logs in.
        /// </summary>
        private bool PreInitCheck()
        {
            // Polls every 10 seconds, and iter % 6 == 0 writes a progress line every sixth poll,
            // about once a minute. A stop request during the wait calls Stop and returns false.
            // Once audit mode ends, the method sleeps a further 60 seconds before going on.
            if (RegistryHelper.SystemIsInAuditMode())
            {
                Log.Info("System is in audit mode; Waiting until system is out of audit mode before initializing service.");
                
                int iter = 0;
                while (RegistryHelper.SystemIsInAuditMode())
                {
                    iter++;
                    Thread.Sleep(10000);
                    if (iter % 6 == 0) Log.Info("System still in audit mode...");

                    if (_stopEventReceived)
                    {
                        Log.Info("Stop event received while waiting for system to exit audit mode.");
                        Stop();
                        return false;
                    }
                }

                Log.Info("System is no longer in audit mode.  Waiting 60 seconds...");
                System.Threading.Thread.Sleep(60000);
                Log.Info("Continuing with service startup.");
            }

            // Uses the same pattern for OOBE: 10-second sleeps, a log line about once a minute, a
            // stop check after each sleep, and a 60-second pause once OOBE ends.
            if (RegistryHelper.SystemOobeIsInProgress())
            {
                Log.Info("System OOBE is in progress; Waiting until OOBE has completed before initializing service.");
                
                int iter = 0;
                while (RegistryHelper.SystemOobeIsInProgress())
                {
                    iter++;
                    Thread.Sleep(10000);
                    if (iter % 6 == 0) Log.Info("System OOBE still in progress...");

                    if (_stopEventReceived)
                    {
                        Log.Info("Stop event received while waiting for system to complete OOBE.");
                        Stop();
                        return false;
                    }
                }

                Log.Info("System OOBE is no longer in progress.  Waiting 1 minute...");
                System.Threading.Thread.Sleep(60000);
                Log.Info("Continuing with service startup.");
            }

            // The event is signalled by CheckStatus on the timer thread and awaited here on the
            // initialization thread.
            var autoResetEvent = new AutoResetEvent(false);
            // Okay, check if we've already done the wait.
            if (!RegistryHelper.SettingExists(Torritix.Core.k.ConfigKey.OobeDate))
            {
                Log.Info("Waiting 10 minutes to start after OOBE...");
                counter = 0;
                // The first tick comes at 10 s, then every 5 s. CheckStatus signals when the tray
                // process is running or counter exceeds 60. With no tray process, the 62nd tick
                // (counter 61) signals, about 10 + 61 × 5 = 315 seconds after the timer starts.
                Timer OOBETimer = new Timer(CheckStatus, autoResetEvent, 10000, 5000);
                // OobeDate is written before waiting, so this wait happens at most once per
                // machine, even if the service is stopped in the middle of it.
                RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.OobeDate, DateTime.UtcNow);
                // WaitOne has no timeout, so this thread stays here until CheckStatus signals;
                // only then is the timer disposed.
                autoResetEvent.WaitOne();
                OOBETimer.Dispose();
            }

            //Increment RunCount
            int currRunCount = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.RunCount, Torritix.Core.k.ConfigDefault.RunCount);
            // Pre-increment stores the new count, so a stored 4 becomes 5. The count rises on each
            // start that gets past the waits above.
            RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.RunCount, ++currRunCount);

            //Check to see if the user explicitly told us to NOT download entitlelements!
            //if so, we should end the service now.
            var configVal = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.UserAgreedToStartDownloading, "0");
            // EnumHelper.FromValue maps the stored number to UserDownloadChoice, with NotYet as
            // the fallback. Only WillNeverStartDelivering stops the service; every other choice
            // lets start-up continue.
            var userChoiceResult = EnumHelper.FromValue(int.Parse(configVal), UserDownloadChoice.NotYet);
            if (userChoiceResult == UserDownloadChoice.WillNeverStartDelivering)
            {
                Log.Info("User doesn't want to download entitlements; Stopping service.");
                Stop();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Timer callback for the post-OOBE wait; stateInfo is the AutoResetEvent supplied when
        /// PreInitCheck created the timer. The tray process is found by name, and once either
        /// condition holds, every later tick sets the event again until the timer is disposed.
        /// </summary>
        private void CheckStatus(object stateInfo)
        {
            Process[] p = Process.GetProcessesByName("DeliveryTray");
            if ((p.Length != 0) || (counter > 60))
            {
                AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
                autoEvent.Set();
            }
            counter++;
        }

        /// <summary>
        /// Decides where the polling intervals come from. A commercial system whose
        /// AppConfigProcessed is "1" takes the intervals saved by an earlier run and skips the
        /// server; any other system asks the server on every start. A valid config overwrites both
        /// intervals and records them; a null result keeps whatever the fields held, normally the
        /// 300/11520 defaults.
        /// </summary>
        private void ProcessAppConfig()
        {
            bool shouldCheckAppConfig = true;
            if (SystemIsCommercial())
            {
                if (RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.AppConfigProcessed, "0") == "1")
                {
                    Log.InfoFormat("Not checking AppConfig becuase this is a commercial platform and app config has already been processed once.");
                    shouldCheckAppConfig = false;
                    // The polling frequencies saved when app config was processed.
                    this.FastPollingFrequencyMin = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.FastPollingFrequencyMin, this.FastPollingFrequencyMin);
                    this.SlowPollingFrequencyMin = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.SlowPollingFrequencyMin, this.SlowPollingFrequencyMin);
                }
                else
                {
                    Log.InfoFormat("Checking AppConfig ONE TIME on commercial platform.");
                }
            }

            if (shouldCheckAppConfig)
            {
                AppConfig appConfig = null;
                // RetrieveAppConfig also returns the config after it has launched an upgrade, so
                // the intervals and the processed flag are stored in that case too.
                if ((appConfig = RetrieveAppConfig()) != null)
                {
                    this.FastPollingFrequencyMin = appConfig.FastPollingFrequencyMin;
                    this.SlowPollingFrequencyMin = appConfig.SlowPollingFrequencyMin;

                    //Set this setting so we know that we don't have to fetch the appconfig again if on commercial SKU and already processed once.
                    RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.AppConfigProcessed, "1");
                    RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.FastPollingFrequencyMin, appConfig.FastPollingFrequencyMin.ToString());
                    RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.SlowPollingFrequencyMin, appConfig.SlowPollingFrequencyMin.ToString());
                }
                else
                    Log.ErrorFormat("AppConfig not processed");
            } //shouldCheckAppConfig            
        }

        /// <summary>
        /// Synchronous operation.
        /// </summary>
        private AppConfig RetrieveAppConfig()
        {
            // Fetches the config, validates it and compares versions. When a newer version exists
            // it runs the whole self-update: loop guard, download, hash check, msiexec launch and
            // Stop. It returns null for a missing or invalid field, a download failure, a hash
            // mismatch or any exception, and otherwise returns the config.
            AppConfig appConfig = null;
            // One tracking code is generated per call and put on the download-start,
            // download-complete and install-start events of the same upgrade attempt.
            string guid = Guid.NewGuid().ToString();
            try
            {
                // A null result from GetAppConfig is treated as a failed connection and ends the
                // method with null.
                if ((appConfig = FulfillmentServiceUtils.CreateConnection().GetAppConfig()) == null)
                {
                    Log.Fatal("Unable to create connection in GetAppConfig");
                    return null;
                }

                Log.Info("Validating AppConfig");
                if (String.IsNullOrEmpty(appConfig.AppHash))
                {
                    Log.Fatal("AppConfig.AppHash is null or empty");
                    return null;
                }
                if (String.IsNullOrEmpty(appConfig.AppVersion))
                {
                    Log.Fatal("AppConfig.AppVersion is null or empty");
                    return null;
                }

                if (String.IsNullOrEmpty(appConfig.AppUrl))
                {
                    Log.Fatal("AppConfig.AppUrl is null or empty");
                    return null;
                }

                // Only negative intervals are rejected here; a value of zero passes validation.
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

                // new Version throws on a malformed string such as "abc"; the outer catch then
                // logs the error and the method returns null.
                Version availVersion = new Version(appConfig.AppVersion);

                // check if app should be upgraded
                Version currVersion = Assembly.GetExecutingAssembly().GetName().Version;

                Log.InfoFormat("Available Version: {0}; Current Version: {1}", availVersion, currVersion);

                // An equal or older available version only logs and falls through to return the
                // config unchanged, without any upgrade work.
                if (availVersion <= currVersion)
                    Log.InfoFormat("This version is up to date.");

                if (availVersion > currVersion)
                {
                    Log.InfoFormat("An upgrade is available.");

                    // Check to make sure we don't get stuck in a loop.
                    var numUpgrades = State.Default.NumUpgradesCompleted;
                    // TotalDays keeps the fraction, so 3 days 12 hours gives 3.5. If no upgrade
                    // was ever recorded, LastUpgradeTime is DateTime.MinValue and the gap is
                    // thousands of years.
                    var daysSinceLastUpgrade = DateTime.Now.Subtract(State.Default.LastUpgradeTime).TotalDays;
                    var lastTry = State.Default.LastUpgradeTime == DateTime.MinValue ? "Never" : State.Default.LastUpgradeTime.ToShortDateString();

                    Log.InfoFormat("Last Upgrade Attempt: {0}", lastTry);
                    Log.InfoFormat("Number of Upgrades Attempted: {0}", numUpgrades);

                    // Loop guard: after 10 recorded attempts, an upgrade is tried only when more
                    // than 7 days have passed since the last one. For example, 10 attempts and 3.5
                    // days returns the config without upgrading, while 10 attempts and 8 days
                    // proceeds and the count becomes 11.
                    if (numUpgrades >= 10)
                    {
                        Log.WarnFormat("\tUpgrade Case: Maximum number of automatic upgrade attempts reached ({0}).  Last attempt was {1} days ago.", 
                            10,
                            daysSinceLastUpgrade.ToString("F1", CultureInfo.InvariantCulture));

                        if (daysSinceLastUpgrade <= 7.0)
                        {
                            Log.WarnFormat("\tUpgrade Case: Skipping upgrade; will retry after a full week has passed.");
                            Log.WarnFormat("\tTo Upgrade this application manually, download and install the following file: \n\t{0}", appConfig.AppUrl);
                            return appConfig;
                        }
                        else
                            Log.InfoFormat("\tUpgrade Case: Continuing with upgrade since more than a week has passed since the last attempt.");
                    }

                    // The attempt is recorded and saved before anything is downloaded, so a failed
                    // download or install still counts toward the limit of 10. IsUpgrading, set
                    // next, stays "1" if a later step fails, until InitializeService resets it on
                    // the next start.
                    State.Default.LastUpgradeTime = DateTime.Now;
                    State.Default.NumUpgradesCompleted = State.Default.NumUpgradesCompleted + 1;
                    State.Default.Save();

                    //Set this so services know we are upgrading.
                    RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.IsUpgrading, "1");

                    //save locally
                    var downloadPath = Torritix.Core.k.File.DownloadedEntitlementsPath
                        + "\\" + Path.GetFileNameWithoutExtension(appConfig.AppUrl)
                        + "\\" + Path.GetFileName(appConfig.AppUrl);

                    // Tracks the client so the catch below can dispose it when the download
                    // throws; it stays null when an existing file is reused.
                    CirrusWebClient webClient = null;
                    try
                    {
                        // The target is a subfolder named after the file, so a URL ending in
                        // /Setup.msi gives DownloadedEntitlementsPath\Setup\Setup.msi (Path treats
                        // '/' as a separator on Windows). An existing file there is reused without
                        // downloading but still goes through the hash check below.
                        if (File.Exists(downloadPath))
                        {
                            Log.InfoFormat("Upgrade file already exists: {0}", downloadPath);
                        }
                        else
                        {
                            if (!Directory.Exists(Path.GetDirectoryName(downloadPath)))
                                FileUtils.CreateSecureDirectory(Path.GetDirectoryName(downloadPath));
                            webClient = new CirrusWebClient();


                            #region Add proxy details if necessary.

                            // A proxy is applied only when NetworkUtils reports one enabled and an
                            // HTTP address is found. Any error while building it is logged, and
                            // the download goes ahead without a proxy.
                            if (NetworkUtils.IsProxyEnabled())
                            {
                                try
                                {
                                    Uri httpProxyAddress;
                                    if ((httpProxyAddress = NetworkUtils.GetProxyHTTPAddress()) != null)
                                    {
                                        var proxy = new WebProxy(httpProxyAddress);

                                        webClient.Proxy = proxy;
                                        Log.InfoFormat("Using proxy server: {0}", httpProxyAddress);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.ErrorFormat("Not using proxy due to error: {0}", e.Message);
                                }
                            }
                            
                            #endregion proxy

                            // The user-agent is a fixed product token, a slash and the running
                            // assembly version, the same version compared above.
                            var userAgent = String.Format("TorritixDigitalDelivery/{0}", currVersion);
                            webClient.Headers.Add("user-agent", userAgent);

                            Log.InfoFormat("Downloading upgrade.");

                            var startedEvent = new Torritix.Core.DawsClient.Event 
                            { 
                                EventType = Torritix.Core.DawsClient.EventType.DownloadStart, 
                                Url = appConfig.AppUrl,
                                Filename = downloadPath,
                                FileVersion = appConfig.AppVersion,
                                EventTrackingCode = guid,
                            };
                            Torritix.Core.MiscUtils.LogEventToDaws(startedEvent, true);

                            // DownloadFile blocks until the whole file is written. An exception
                            // here is caught below, which disposes the client and returns null, so
                            // no install is attempted.
                            webClient.DownloadFile(appConfig.AppUrl, downloadPath);
                            
                            Log.InfoFormat("Download Complete.");

                            var completedEvent = new Torritix.Core.DawsClient.Event
                            {
                                EventType = Torritix.Core.DawsClient.EventType.DownloadComplete,
                                Url = appConfig.AppUrl,
                                Filename = downloadPath,
                                FileSize = FileUtils.SafeNullableFileSize(downloadPath),
                                FileVersion = appConfig.AppVersion,
                                EventTrackingCode = guid,
                            };
                            // The completion event uses the waiting variant, so the method does
                            // not continue to the hash check until the send returns.
                            Torritix.Core.MiscUtils.LogEventToDawsAndWait(completedEvent, true);

                            webClient.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("Error downloading upgrade: {0}", e.Message);
                        if (webClient != null) webClient.Dispose();
                        return null;
                    }

                    // The file's computed hash is compared with AppHash from the config. On a
                    // mismatch the file is deleted, so the next run downloads it again instead of
                    // reusing it.
                    var downloadedHash = EncryptionUtils.ComputeHashString(downloadPath);

                    //verify that appconfig hash == downloaded hash.
                    if (!EncryptionUtils.CompareHashes(appConfig.AppHash, downloadedHash))
                    {
                        Log.Fatal("Invalid hash for client upgrade.  Deleting downloaded file.");
                        File.Delete(downloadPath);
                        return null;
                    }

                    //msiexec.exe /log <logfile> /qn /norestart /i <location of package>
                    var commandLine = "/log \"" + Path.Combine(Torritix.Core.k.File.CirrusAppDataPath, string.Format("{0}_install_log.txt", Path.GetFileName(appConfig.AppUrl))) + "\" ALLUSERS=1 IS_COMMERCIAL=" + (SystemIsCommercial() ? "1" : "0") + " /qn /norestart /i \"" + downloadPath + "\"";

                    //msiexec.exe /log <logfile> /qn /norestart /i <location of package>
                    if (RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0) == 1)
                    {
                        Log.Warn("Forcing self-update installer failure!");
                        commandLine =
                            "/log \"" + Path.Combine(Torritix.Core.k.File.CirrusAppDataPath, string.Format("{0}_install_log.txt", Path.GetFileName(appConfig.AppUrl))) + 
                            "\" WIXFAILWHENDEFERRED=1 ALLUSERS=1 IS_COMMERCIAL=" + (SystemIsCommercial() ? "1" : "0") + " /qn /norestart /i \"" + 
                            downloadPath + "\"";
                    }

                    // For Setup.msi on a non-commercial system the arguments are: /log
                    // "CirrusAppDataPath\Setup.msi_install_log.txt" ALLUSERS=1 IS_COMMERCIAL=0 /qn
                    // /norestart /i "…\Setup\Setup.msi". The debug setting only adds
                    // WIXFAILWHENDEFERRED=1 after the log path.
                    Log.InfoFormat("Starting upgrade: {0} {1}", "msiexec.exe", commandLine);

                    // Do this in a semi-synchronous manner to make sure it gets there

                    Torritix.Core.MiscUtils.LogEventToDawsAndWait(new Torritix.Core.DawsClient.Event 
                    { 
                        EventType = Torritix.Core.DawsClient.EventType.InstallStart, 
                        Url = appConfig.AppUrl,
                        Filename = downloadPath,
                        FileSize = FileUtils.SafeNullableFileSize(downloadPath),
                        FileVersion = appConfig.AppVersion,
                        EventTrackingCode = guid,
                    }, true);

                    // With UseShellExecute false, msiexec is started directly. The service neither
                    // waits for it nor reads its exit code; the install-start event has already
                    // been sent by this point.
                    ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", commandLine)
                    {
                        RedirectStandardOutput = false,
                        UseShellExecute = false,
                    };

                    Process.Start(psi);

                    Log.Info("Stopping service for upgrade.");
                    // Stop runs OnStop and PreStopOperations. Control then returns the config to
                    // ProcessAppConfig, and InitializeService sees _stopEventReceived and ends
                    // start-up.
                    Stop();
                }
            }
            catch (Exception e)
            {
                // Any exception during fetching, validating, version parsing or the install launch
                // lands here and yields null, so ProcessAppConfig keeps the current intervals.
                Log.ErrorFormat("Error getting/processing App Config: {0}\n{1}", e.Message, e.StackTrace);
                return null;
            }
            return appConfig;
        }
        #endregion

        #region EULA Checking

        /// <summary>
        /// Checks registry to see if EULA was accepted.  Launches EULA app if not.
        /// </summary>
        public static bool UserHasAcceptedEula()
        {
            // Returns true at once on any OS whose version string is not W7 or W8. On those two, a
            // non-commercial system first accepts consent given on the setup registration page.
            // Otherwise the stored UserAgreedToEula value decides, and the EULA program is
            // launched only when that value is missing or is neither "0" nor "1".
            var regPageUserChoicesFile = Torritix.Core.k.File.RegPageUserChoicesFile32;

            #region false eula assumption

            /* 
             * If the user has accepted BOTH EULAs for Support Software's registration page, this is proof enough
             * that the user has seen and accepted the EULA for the Delivery Service.
            */
            bool hasAcceptedBothSupportEulas = false;

            #endregion false eula assumption

            #region variables

            object supportEulaServiceTagVal = null;
            object supportEulaUpdatesVal = null;
            #endregion

            var curOSWithoutArch = MiscUtils.GetTorritixOsVersionWithoutArch();

            if ((curOSWithoutArch == "W7") || (curOSWithoutArch == "W8"))
            {
                #region check oobe registration page response flie for registration page eula values

                /*
                    We want to check the registration page response file since we want to stop the service before
                    the eulas from Support Software have already been accepted and thus negate the need for the DDD 
                    eula to auto-prompt.  Later if the user does accept the DDD 'personalized' eula, the Support 
                    Assist eulas will auto-prompt.  Currently the code checks the regisrationpageresponse.xml file on 
                    64 bit machines first and then falls back to 32 bit.
                */
                if (!SystemIsCommercial())
                {
                    try
                    {
                        try
                        {
                            RegistryKey key = null;
                            // A Wow6432Node key under HKLM means 64-bit Windows, where the 64-bit
                            // response file path is used; if the key cannot be opened, the 32-bit
                            // path stays.
                            if ((key = Registry.LocalMachine.OpenSubKey("software\\Wow6432Node")) != null)
                            {
                                regPageUserChoicesFile = Torritix.Core.k.File.RegPageUserChoicesFile64;
                                key.Close();
                            }
                        }
                        catch { }
                        if (File.Exists(regPageUserChoicesFile))
                        {
                            // Each helper returns the checkbox text or null, so a file without
                            // those values leads to the registry fallback below.
                            supportEulaServiceTagVal = GetServiceTagEulaValFromRegPage(regPageUserChoicesFile);
                            supportEulaUpdatesVal = GetUpdatesEulaValFromRegPage(regPageUserChoicesFile);
                        }
                        else
                        {
                            Log.Info("File: " + regPageUserChoicesFile + " doesn't exist");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Info("checking for the Win8 Registration page response file values had the following exception: " + e.Message);
                    }
                    // The registry values are read only when neither page value was found. If just
                    // one was found, the other stays null and counts as not accepted.
                    if (supportEulaServiceTagVal == null && supportEulaUpdatesVal == null)
                    {
                        supportEulaServiceTagVal = RegistryHelper.GetValue(Torritix.Core.k.ConfigKey.SupportSoftwareRegKey, "ServiceTag");
                        supportEulaUpdatesVal = RegistryHelper.GetValue(Torritix.Core.k.ConfigKey.SupportSoftwareRegKey, "Updates");
                    }
                    //look at Torritix SupportSoftware EULA (Service Tag) value to make sure it was accepted.
                    if (supportEulaServiceTagVal == null)
                    {
                        Log.Debug("The Service Tag EULA registry value does not exist.");
                    }
                    else if (((string)supportEulaServiceTagVal).ToLower() != "true")
                    {
                        Log.Debug("The user has NOT accepted the Service Tag EULA.");
                    }
                    else if (((string)supportEulaServiceTagVal).ToLower() == "true")
                    {
                        // The comparison ignores case, so "True" and "TRUE" also count.
                        // hasAcceptedBothSupportEulas records only this first half, and true is
                        // returned only when the Updates value also matches.
                        Log.Debug("The user has accepted the Service Tag EULA.");
                        hasAcceptedBothSupportEulas = true;
                    }
                    //look at Torritix SupportSoftware EULA (Updates) value to make sure it was accepted.
                    if (supportEulaUpdatesVal == null)
                    {
                        Log.Debug("The Updates EULA registry value does not exist.");
                    }
                    else if (((string)supportEulaUpdatesVal).ToLower() != "true")
                    {
                        Log.Debug("The user has NOT accepted the Updates EULA.");
                    }
                    else if (((string)supportEulaUpdatesVal).ToLower() == "true")
                    {
                        Log.Debug("The user has accepted the Updates EULA.");
                        if (hasAcceptedBothSupportEulas)
                        {
                            Log.Debug("The user has accepted both of the Torritix SupportSoftware EULAs; Continuing to launch.");
                            return true;
                        }
                    }
                } // do not check if commercial SKU, registration page does not exist on commercial distributions

                #endregion

                #region check our own registry eula value

                // A stored "1" accepts and a stored "0" refuses without showing anything; any
                // other stored text falls through to launching the program.
                if (RegistryHelper.SettingExists(Torritix.Core.k.ConfigKey.UserAgreedToEula))
                {
                    Log.Debug("Checking the Torritix Digital Delivery Specific EULA.");
                    switch (RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.UserAgreedToEula, (string)null))
                    {
                        case "0":
                            Log.Info("The user has previously EXPLICITLY refused to accept the Torritix Digital Delivery Specific EULA.");
                            return false;
                        case "1":
                            Log.Debug("The user has already accepted the Torritix Digital Delivery Specific EULA.");
                            return true;
                    }
                }

                #endregion

                // The EULA program is looked up in the entry assembly's folder; a missing folder
                // or a missing program returns false, which stops the service.
                var assembly = Assembly.GetEntryAssembly();
                var directoryPath = Path.GetDirectoryName(assembly.Location);

                if (directoryPath == null) return false;

                var eulaPath = Path.Combine(directoryPath, Torritix.Core.k.File.EulaExe);

                Log.DebugFormat("EULA Executable: {0}", eulaPath);

                if (!File.Exists(eulaPath))
                {
                    Log.FatalFormat("EULA Executable '{0}' does not exist", eulaPath);
                    return false;
                }

                var psi = new ProcessStartInfo(eulaPath, Torritix.Core.k.File.EulaCommandLineSwitch) { WorkingDirectory = directoryPath };

                int exitCode;
                // Launches the program on the active desktop, waits for it to exit, and reports
                // its exit code through exitCode.
                ImpersonationHelper.LaunchAppOnActiveDesktopAndWait(psi, out exitCode);

                // Under a debugger, an exit code of 0 triggers a second, direct launch in the
                // current session, and that launch's code replaces the first.
                if (exitCode == 0 && Debugger.IsAttached)
                {
                    using (var process = Process.Start(psi))
                    {
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }
                }

                // Exit code 1 stores acceptance, and 2 stores refusal and deletes preloaded
                // content. Code 3 (remind later) stores nothing, so the program is shown again on
                // the next start. Any other code also stores nothing and returns false.
                switch (exitCode)
                {
                    case 1:
                        Log.Info("EULA Executable returned 1; The user agreed to the DDD EULA.");
                        RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.UserAgreedToEula, "1");
                        return true;
                    case 2:
                        Log.Info("EULA Executable returned 2; The user did not agree to the DDD EULA.");
                        RegistryHelper.SaveSetting(Torritix.Core.k.ConfigKey.UserAgreedToEula, "0");

                        Log.Info("User explicitly declined DDD EULA; Cleaning up any pre-loaded content (if delay has passed).");
                        if (!Torritix.Core.FileUtils.DeleteAllPreloadedContent())
                            Log.Error("Error cleaning up pre-loaded content.");

                        return false;
                    case 3:
                        Log.Info("EULA Executable returned 3; The user wants to be reminded later.");
                        return false;
                    default:
                        Log.ErrorFormat("EULA Executable returned unexpected exit code: {0}", exitCode);
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the oobe/oemdata/checkbox2/value node and returns its text. It returns null when
        /// the file cannot be loaded or parsed, when the node is missing, or when its text is
        /// empty.
        /// </summary>
        private static object GetServiceTagEulaValFromRegPage(string regPageFile)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(regPageFile);
                var svcTagEulaVal = doc.SelectSingleNode("oobe/oemdata/checkbox2/value");
                if (svcTagEulaVal != null && !String.IsNullOrEmpty(svcTagEulaVal.InnerText))
                    return svcTagEulaVal.InnerText;
            }
            catch (Exception e)
            {
                Log.Debug("GetServiceTagEulaValFromRegPage had the following error: " + e.Message);
            }
            
            return null;
        }

        /// <summary>
        /// Same as the service-tag reader but for checkbox1, the value UserHasAcceptedEula treats
        /// as the Updates consent.
        /// </summary>
        private static object GetUpdatesEulaValFromRegPage(string regPageFile)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(regPageFile);
                var upDatesEulaVal = doc.SelectSingleNode("oobe/oemdata/checkbox1/value");
                if (upDatesEulaVal != null && !String.IsNullOrEmpty(upDatesEulaVal.InnerText))
                    return upDatesEulaVal.InnerText;
            }
            catch (Exception e)
            {
                Log.Debug("GetUpdatesEulaValFromRegPage had the following error: " + e.Message);
            }

            return null;
        }
        #endregion

        #region Handle Service Stop/Shutdown/Power Events
        /// <summary>
        /// Only the exact string "1" counts as commercial; a missing value reads as "0", and any
        /// other text is treated as non-commercial.
        /// </summary>
        private static bool SystemIsCommercial()
        {
            return RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.IsCommercial, "0") == "1";
        }


        /// <summary>
        /// Handles the stop event.  Shuts down the service.
        /// </summary>
        protected override void OnStop()
        {
            // Setting the flag first lets the initialization thread, which may be sleeping in a
            // PreInitCheck loop, see the stop at its next check.
            _stopEventReceived = true;

            Log.Info("ClientFulfillmentService: Stop event received");

            PreStopOperations();
        }

        /// <summary>
        /// Shared by stop and shutdown: reports an uninstall when the app's uninstall entry is
        /// gone, then shuts the Controller down (errors are only logged), and finally writes the
        /// stopped entry to the event log.
        /// </summary>
        private static void PreStopOperations()
        {
            Log.Info("   Service Stopping");

            if (ClientUninstalled(Torritix.Core.k.AppDisplayName))
            {
                Log.Info("   ****** Application uninstalled.");
                Torritix.Core.MiscUtils.LogEventToDaws(new Torritix.Core.DawsClient.Event { EventType = Torritix.Core.DawsClient.EventType.ServiceStoppingWithUninstall }, true);
            }

            try
            {
                Controller.Instance.ShutDownApp();
            }
            catch (Exception e)
            {
                Log.Error("   Error invoking callback to shut down controller.", e);
            }

            Log.Debug("   Service Stopped");
            Logging.WriteEventLogEntry(Strings.EventLogEntryWindowsServiceStopped, EventLogEntryType.Information);
        }

        /// <summary>
        /// Searches the 32-bit view and then the 64-bit view of the uninstall key for a subkey
        /// whose DisplayName, or _DisplayName when that is missing, equals displayName ignoring
        /// case. A match returns false (still installed). No match in any opened view returns true,
        /// including when neither view could be opened. An exception returns false.
        /// </summary>
        private static bool ClientUninstalled(string displayName)
        {
            try
            {
                RegistryKey uninstallKey = null;
                RegistryKey uninstall32Key = null,  uninstall64Key = null;

                try
                {
                    uninstall32Key = RegistryViewHelper.GetKeyFromKeyName(
                        "HKEY_LOCAL_MACHINE\\" + Torritix.Core.k.ConfigKey.UninstallRegKey,
                        RegistryViewHelper.RegistryView.Registry32,
                        false);
                }
                catch { }

                try
                {
                    uninstall64Key = RegistryViewHelper.GetKeyFromKeyName(
                        "HKEY_LOCAL_MACHINE\\" + Torritix.Core.k.ConfigKey.UninstallRegKey, 
                        RegistryViewHelper.RegistryView.Registry64,
                        false);
                }
                catch { }

                for (int i = 0; i < 2; i++)
                {
                    uninstallKey = null;

                    // i = 0 uses the 32-bit view and i = 1 the 64-bit view; a view that failed to
                    // open is skipped with continue.
                    if (i == 0)
                    {
                        if (uninstall32Key != null)
                        {
                            uninstallKey = uninstall32Key;
                            Log.DebugFormat("Looking in registry (x64) for '{0}'. ", displayName);
                        }
                    }
                    else
                    {
                        if (uninstall64Key != null)
                        {
                            uninstallKey = uninstall64Key;
                            Log.DebugFormat("Looking in registry (x86) for '{0}'.", displayName);
                        }
                    }

                    if (uninstallKey == null)
                        continue;

                    foreach (string keyName in uninstallKey.GetSubKeyNames())
                    {
                        RegistryKey subKey;
                        string dispName = null;

                        subKey = uninstallKey.OpenSubKey(keyName);

                        try
                        {
                            // The cast throws for a non-string value; the catch logs it and moves
                            // on to the next subkey.
                            dispName = (string)subKey.GetValue("DisplayName");
                            if (dispName == null)
                                dispName = (string)subKey.GetValue("_DisplayName");
                        }
                        catch (Exception ex)
                        {
                            Log.ErrorFormat("Unable to get display name from uninstall registry key. {0}", ex.Message);
                            continue;
                        }

                        if (dispName != null)
                        {
                            // ToUpper on both sides makes the match case-insensitive, so a stored
                            // name in lower case still matches.
                            if (dispName.ToUpper().Equals(displayName.ToUpper()))
                            {
                                Log.DebugFormat("Found installed application '{0}'", displayName);
                                subKey.Close();
                                uninstallKey.Close();
                                if (uninstall64Key != null && uninstall64Key != uninstallKey) uninstall64Key.Close();
                                return false;
                            }
                        }

                        subKey.Close();
                    }

                    uninstallKey.Close();
                }

                Log.DebugFormat("Application '{0}' not found on system.", displayName);
                return true;
            }
            catch (Exception ex)
            {
                Log.DebugFormat("Exception trying to get uninstall status: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the same pre-stop steps as OnStop.
        /// </summary>
        protected override void OnShutdown()
        {
            Log.Info("ClientFulfillmentService: Shutdown event received");

            PreStopOperations();
        }

        /// <summary>
        /// Handles the power events.  Shuts down if necessary.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.InfoFormat("ClientFulfillmentService: Power event '{0}' received", powerStatus);

            // Suspend-type events save State, and resume events relaunch the tray app once a user
            // is logged in; all other events only log. Every case returns the base result.
            switch (powerStatus)
            {
                case PowerBroadcastStatus.QuerySuspend:
                case PowerBroadcastStatus.Suspend:
                case PowerBroadcastStatus.BatteryLow:
                    State.Default.Save();   // Save our state if they're working on something
                    break;

                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                    // Lock workstation bug fix.  This is super hacky, but for some reason this doesn't get reliable messages
                    // The wait for a user runs off the service control thread, which must return.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            // Blocks this pool thread, polling every 2 seconds, until someone is
                            // logged in, so the control thread is free to return.
                            WaitForUserLogin();

                            Log.Info("Launching tray app if necessary.");
                            Controller._trayAppLaunched = false;
                            Controller.LaunchTrayAppIfNecessary();
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error waiting for a user after resume.", e);
                        }
                    });
                    break;

                default:
                    break;
            }

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Polls GetLoggedInUsers every 2 seconds with no limit and returns as soon as the count is
        /// at least 1.
        /// </summary>
        private void WaitForUserLogin()
        {
            while (ImpersonationHelper.GetLoggedInUsers().Count < 1)
            {
                Thread.Sleep(2000);
            }
        }
        #endregion

        #region sending install tracking

        /// <summary>
        /// Sends a ping to the DAWS server to track the number of unique installations.
        /// Only sends the event once per machine per product version.
        /// Do NOT perform this event within the install process! It doesn't preserve the
        /// event Component and Description / version fields.
        /// </summary>
        private static void LogOneTimePing()
        {
            // The registry flag is keyed by the running assembly version, so each new version
            // sends its own ping. The flag is written only when LogEventToDawsAndWait reports
            // success, so a failed send is retried on a later start.
            try
            {
                //Using locking to prevent the two different threads used in calling this method from
                //both decided to track the one time ping (there will likely only ever be one thread calling this anyway...
                //but this is a reminder to never remove this locking scheme!!!).
                //If one time pings were being logged more than once, it would throw off data gathering/reporting numbers!!!
                lock (_lockOneTimePing)
                {
                    //Ex: version = 3.4.2014.0
                    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    //Ex: loggedOneTimePingKeyValue = LoggedOneTimePing_3.4.2014.0
                    string loggedOneTimePingKeyValue = Torritix.Core.k.ConfigKey.LoggedOneTimePing + "_" + version;
                    //Ex: KEY = HKLM\SOFTWARE\(Wow6432Node\)Torritix\Digital Delivery\Client\Entitlements\LoggedOneTimePing_3.4.2014.0 VAL = 1
                    var loggedSetting = RegistryHelper.GetSetting(loggedOneTimePingKeyValue, 0);
                    //If a one time ping has not yet been logged...
                    if (loggedSetting == 0)
                    {
                        //Debug setting values (useful for troubleshooting daws event failures).
                        var debugLog = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_EnableDebugLogging, 0);
                        var debugUseTestServerServices = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_UseTestServerServices, 0);
                        var debugUseTestServerDaws = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_UseTestServerDaws, 0);
                        var debugFSInstallerFailure = RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0);


                        //create the instance of the event/webservice, set the install date for the event.
                        var dawsEvent = new Torritix.Core.DawsClient.Event();
                        //Event type OneTimePing (=19)
                        dawsEvent.EventType = Torritix.Core.DawsClient.EventType.OneTimePing;
                        //Populate AdditionalData 1 with the release schema version (will tell us which major/minor release version we are coming from when newer versions are remotely pushed).
                        //Right now the schema version will be the value of AppInstallType too (so we know if its regular or commercial).
                        //AdditionalData1 example message: "InstallType: 0"
                        dawsEvent.AdditionalData1 = string.Format("InstallType: {0}; IsCommercial: {1}",
                            Torritix.Core.RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.AppInstallType, 0),
                            Torritix.Core.RegistryHelper.GetSetting(Torritix.Core.k.ConfigKey.IsCommercial, 0));
                        //AdditionalData 2, only track registry debug/test values if one or more is not the default of '0'.
                        if (debugLog == 1 || debugUseTestServerServices == 1 || debugUseTestServerDaws == 1 || debugFSInstallerFailure == 1)
                            dawsEvent.AdditionalData2 =
                              string.Format("Debug_EnableDebugLogging: {0}; Debug_UseTestServerServices: {1}; Debug_UseTestServerDaws: {2}; Debug_ForceSelfUpdateInstallerFailure: {3}",
                                debugLog, debugUseTestServerServices, debugUseTestServerDaws, debugFSInstallerFailure);
                        //Synchronously send the ping (so we know that it reaches the server).
                        bool eventWasSent = Torritix.Core.MiscUtils.LogEventToDawsAndWait(dawsEvent, true);

                        //if the ping was successfully sent, set the key so we can know that this version of the app has been logged for this machine.
                        if (eventWasSent)
                            Torritix.Core.RegistryHelper.SaveSetting(loggedOneTimePingKeyValue, 1);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged as warnings; the version flag stays unset, so the ping is
                // attempted again on the next start.
                Log.Warn("Error logging one time ping.", e);
            }
        }
        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Designer dispose pattern: the container is disposed only on a managed dispose, then
        /// ServiceBase does its own cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the fixed ServiceName, replacing the one the constructor formatted just before the
        /// call.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "TorritixDigitalDelivery";
        }

        #endregion
    }
}
