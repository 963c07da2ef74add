using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Torritix.ClientFulfillmentService;
using Torritix.Core;
using Xunit;
using static Torritix.Tests.ServiceStartTests;

namespace Torritix.Tests
{
    /// <summary>
    /// The service's self-update from the regional app config, its DAWS heartbeat and one-time ping, and
    /// its stop, against the cloud stand-in (TORRITIX_CLOUD_DATA) and the msiexec stand-in (stubs/Msiexec).
    /// </summary>
    public class SelfUpdateAndLifecycleTests
    {
        /// <summary>
        /// Private members of the service are looked up by name on this type through Invoke.
        /// </summary>
        private static readonly Type Service = typeof(ClientFulfillmentService.ClientFulfillmentService);
        /// <summary>
        /// State is reached by name from the service's assembly, and Default is its shared
        /// instance, so every test here reads and writes the same object.
        /// </summary>
        private static readonly Type StateType = typeof(Controller).Assembly.GetType("Torritix.ClientFulfillmentService.State");
        private static readonly object State = StateType.GetProperty("Default").GetValue(null);
        /// <summary>
        /// Must be set before the type loads, because Config below is built from it in the static
        /// initializer.
        /// </summary>
        private static readonly string Data = Environment.GetEnvironmentVariable("TORRITIX_CLOUD_DATA");
        /// <summary>
        /// The file can hold lines from earlier runs, so tests count its lines before acting and
        /// look only at lines added after that.
        /// </summary>
        private static readonly string MsiexecLog = Path.Combine(Path.GetTempPath(), "Torritix-msiexec.log");
        /// <summary>
        /// Prepare deletes this file, so File.Exists afterwards shows whether this run downloaded
        /// the MSI and kept it.
        /// </summary>
        private static readonly string Upgrade = k.File.DownloadedEntitlementsPath + "\\TorritixDigitalDelivery-3.5.0.0\\TorritixDigitalDelivery-3.5.0.0.msi";
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Sample is read once when the type loads, which lets Restore put the served config back
        /// after a test copies a variant over it.
        /// </summary>
        private static readonly string Config = Path.Combine(Data, "config", "_upgradePath2.xml");
        private static readonly string Sample = File.ReadAllText(Config);

        /// <summary>
        /// Runs before any test in this class, so each OnStart or RetrieveAppConfig call already
        /// finds the stub first on PATH.
        /// </summary>
        static SelfUpdateAndLifecycleTests()
        {
            // The service starts "msiexec.exe" without the shell: Mono finds the stand-in on PATH.
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SelfUpdateAndLifecycleTests).Assembly.Location), "..", "..", ".."));
            // Uses ':' as the separator, the Unix PATH form, and puts the stub folder ahead of the
            // inherited entries.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "Msiexec") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>A finished, installed machine whose cloud answers with the given sample app config (else its usual one); no upgrade tried yet. Returns the UTC time it is ready.</summary>
        private static DateTime Prepare(string config = null, bool installed = true)
        {
            // Clears the settings key first, so flags left by earlier tests, such as IsUpgrading,
            // do not carry over.
            SeedFinishedMachine();
            // With installed set, the product's uninstall entry carries the app's display name,
            // which ClientUninstalled looks for.
            if (installed)
                using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + @"\TorritixDigitalDelivery"))
                    key.SetValue("DisplayName", k.AppDisplayName);
            else // Mono shares one handle between both registry views: with an Uninstall key left, the second view's read fails.
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
            // A name such as "_upgradePath2-newer" is copied from the config folder over the
            // served file with overwrite on, so a caller that passes a name must call Restore.
            if (config != null)
                File.Copy(Path.Combine(Data, "config", config + ".xml"), Config, true);
            // Zero attempts and no last attempt time mean the throttle after ten attempts does not
            // apply; the throttle test sets its own values after Prepare returns.
            StateType.GetProperty("NumUpgradesCompleted").SetValue(State, 0);
            StateType.GetProperty("LastUpgradeTime").SetValue(State, DateTime.MinValue);
            File.Delete(Upgrade);
            // Callers pass this moment to DawsEvents, so events sent before the test began are not
            // counted.
            return DateTime.UtcNow;
        }

        /// <summary>The upgrade's download start is reported on a thread of its own: waits for it.</summary>
        private static void UntilDownloadStartSent(DateTime sinceUtc)
        {
            // Until waits up to about 60 seconds, which is needed because the send runs on a
            // separate thread.
            Until(() => DawsEvents(Core.DawsClient.EventType.DownloadStart, sinceUtc) > 0, "download start reported");
        }

        private static void Restore()
        {
            File.WriteAllText(Config, Sample);
        }

        /// <summary>
        /// Full path: start, download, hash check, msiexec launch, and the service stopping itself.
        /// </summary>
        [Fact]
        public void A_newer_version_is_downloaded_checked_and_installed_and_the_service_stops()
        {
            DateTime sent = Prepare("_upgradePath2-newer");
            // Without this flag the start would wait out the one-time launch delay before
            // initializing.
            using (var key = Registry.LocalMachine.CreateSubKey(TestRegistry.SettingsKey))
                key.SetValue("SkipOneTimeServiceLaunchDelay", "1");
            int installs = Lines(MsiexecLog).Length;
            var service = new ClientFulfillmentService.ClientFulfillmentService();
            try
            {
                // OnStart is protected on ServiceBase, so it is looked up there and passed a null
                // argument array as mono-service would.
                Invoke(service, typeof(ServiceBase), "OnStart", new object[] { null });
                // The initialization timer field is null again once initialization has finished,
                // and that is the point from which results are checked.
                Until(() => Field(service, "_initializeTimer") == null, "initialization ended");
            }
            finally
            {
                Restore();
            }

            // After handing off to the installer, the service has asked to stop and Controller has
            // already closed its host.
            Assert.True((bool)Field(service, "_stopEventReceived"));
            Assert.Null(Field(Controller.Instance, "_host"));
            Assert.Contains(Lines(Path.Combine(Data, "requests.log")), l => l.Contains(" GET /files/TorritixDigitalDelivery-3.5.0.0.msi "));
            Assert.True(File.Exists(Upgrade));
            Assert.Equal("1", TestRegistry.Read("IsUpgrading"));
            // One attempt is counted, going from the 0 Prepare set to 1.
            Assert.Equal(1, StateType.GetProperty("NumUpgradesCompleted").GetValue(State));
            Until(() => Lines(MsiexecLog).Length > installs, "msiexec started");
            // Skip then Single requires exactly one new msiexec line, with the install log under
            // the app data path and a quiet, no-restart install of the downloaded MSI.
            Assert.Equal("/log \"" + k.File.CirrusAppDataPath + "/TorritixDigitalDelivery-3.5.0.0.msi_install_log.txt\" ALLUSERS=1 IS_COMMERCIAL=0 /qn /norestart /i \"" + Upgrade + "\"",
                Lines(MsiexecLog).Skip(installs).Single());
            UntilDownloadStartSent(sent);
        }

        /// <summary>
        /// The MSI is still downloaded, but after the failed check the file is gone, no msiexec
        /// line is added, and the service keeps running.
        /// </summary>
        [Fact]
        public void An_upgrade_whose_hash_does_not_match_is_deleted_and_not_installed()
        {
            DateTime sent = Prepare("_upgradePath2-badhash");
            int installs = Lines(MsiexecLog).Length;
            var service = new ClientFulfillmentService.ClientFulfillmentService();
            try
            {
                // Called directly rather than through OnStart, so no timer or Controller start is
                // involved, and a null result marks the failed upgrade.
                Assert.Null(Invoke(service, Service, "RetrieveAppConfig"));
            }
            finally
            {
                Restore();
            }

            Assert.Contains(Lines(Path.Combine(Data, "requests.log")), l => l.Contains(" GET /files/TorritixDigitalDelivery-3.5.0.0.msi "));
            Assert.False(File.Exists(Upgrade));
            Assert.Equal(installs, Lines(MsiexecLog).Length);
            Assert.False((bool)Field(service, "_stopEventReceived"));
            UntilDownloadStartSent(sent);
        }

        /// <summary>
        /// With 10 attempts recorded, a last attempt 2 days ago blocks the upgrade and leaves the
        /// count at 10, while one 8 days ago lets it run and raises the count to 11.
        /// </summary>
        [Theory]
        [InlineData(2, false)]
        [InlineData(8, true)]
        public void After_ten_upgrade_attempts_the_next_waits_a_week(int daysSinceLastAttempt, bool upgrades)
        {
            DateTime sent = Prepare("_upgradePath2-newer");
            StateType.GetProperty("NumUpgradesCompleted").SetValue(State, 10);
            StateType.GetProperty("LastUpgradeTime").SetValue(State, DateTime.Now.AddDays(-daysSinceLastAttempt));
            var service = new ClientFulfillmentService.ClientFulfillmentService();
            try
            {
                // Unlike the bad-hash case, the call returns a config whether or not the upgrade
                // runs.
                Assert.NotNull(Invoke(service, Service, "RetrieveAppConfig"));
            }
            finally
            {
                Restore();
            }

            Assert.Equal(upgrades ? 11 : 10, StateType.GetProperty("NumUpgradesCompleted").GetValue(State));
            Assert.Equal(upgrades, File.Exists(Upgrade));
            Assert.Equal(upgrades, (bool)Field(service, "_stopEventReceived"));
            if (upgrades)
                UntilDownloadStartSent(sent);
        }

        /// <summary>
        /// Two full start and stop cycles share one start time, so the counts below cover both
        /// starts and show that the second start sends neither event again.
        /// </summary>
        [Fact]
        public void Two_starts_send_one_heartbeat_and_one_ping_and_each_stop_saves_state_and_shuts_the_Controller_down()
        {
            DateTime sent = Prepare();
            // Without MONO_IOMAP the code's backslash path to the state file names one folder in /usr: make it for the save.
            string stateFile = UserlessSettingsProvider.GetConfigFilePath(StateType.Name);
            // Records whether this test created the folder, so the finally block removes only a
            // folder it made.
            bool made = !Directory.Exists(Path.GetDirectoryName(stateFile));
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
            try
            {
                for (int start = 0; start < 2; start++)
                {
                    // Set again before each start, because a start removes the flag, as
                    // ServiceStartTests checks.
                    using (var key = Registry.LocalMachine.CreateSubKey(TestRegistry.SettingsKey))
                        key.SetValue("SkipOneTimeServiceLaunchDelay", "1");
                    var service = new ClientFulfillmentService.ClientFulfillmentService();
                    Invoke(service, typeof(ServiceBase), "OnStart", new object[] { null });
                    Until(() => Field(service, "_initializeTimer") == null, "initialization ended");
                    UntilStartEventsSent(sent);
                    // Taken a second early, so a save made within the same second still passes the
                    // write-time check below.
                    DateTime stopping = DateTime.Now.AddSeconds(-1);

                    Invoke(service, Service, "OnStop");
                    // OnStop must leave Controller with no worker thread and no host before the
                    // next start creates them again.
                    Assert.Null(Field(Controller.Instance, "_thread"));
                    Assert.Null(Field(Controller.Instance, "_host"));
                    Assert.True(File.GetLastWriteTime(stateFile) >= stopping, "state saved");
                }
                Assert.Equal(1, DawsEvents(Core.DawsClient.EventType.Ping, sent));
                Assert.Equal(1, DawsEvents(Core.DawsClient.EventType.OneTimePing, sent));
                // The one-time ping is recorded under a name keyed by the service assembly's
                // version.
                Assert.Equal("1", TestRegistry.Read("LoggedOneTimePing_" + Service.Assembly.GetName().Version));
            }
            finally
            {
                if (made)
                    Directory.Delete(Path.GetDirectoryName(stateFile), true);
            }
        }

        [Fact]
        public void A_state_value_set_to_null_is_saved_and_read_back_as_null()
        {
            // Null is set on the shared State instance, then saved and reloaded through
            // reflection, so the round trip goes through the state file.
            StateType.GetProperty("LocalIcons").SetValue(State, null);

            StateType.GetMethod("Save").Invoke(State, null);
            StateType.GetMethod("Reload").Invoke(State, null);

            Assert.Null(StateType.GetProperty("LocalIcons").GetValue(State));
            // Puts State back in the never-polled form that other tests begin from.
            PollDownloadInstallTests.Fresh("0");
        }

        [Fact]
        public void A_resume_from_suspend_returns_to_the_service_control_manager_while_nobody_is_logged_in()
        {
            var service = new ClientFulfillmentService.ClientFulfillmentService();
            // Runs on a background thread, so a handler that never returns cannot keep the test
            // process alive.
            var resume = new Thread(() => Invoke(service, Service, "OnPowerEvent", PowerBroadcastStatus.ResumeSuspend)) { IsBackground = true };

            resume.Start();

            // Fails if the power event is still being handled after 10 seconds.
            Assert.True(resume.Join(10000), "power event handled");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_stop_reports_an_uninstall_only_when_the_products_uninstall_entry_is_gone(bool installed)
        {
            DateTime sent = Prepare(installed: installed);

            // ClientUninstalled is static, so it is invoked with no target, and it reports true
            // only when the entry Prepare removed is absent.
            Assert.Equal(!installed, (bool)Invoke(null, Service, "ClientUninstalled", k.AppDisplayName));
            if (!installed)
            {
                // A service that was never started is enough, because OnStop alone reports the
                // uninstall event.
                Invoke(new ClientFulfillmentService.ClientFulfillmentService(), Service, "OnStop");
                Until(() => DawsEvents(Core.DawsClient.EventType.ServiceStoppingWithUninstall, sent) > 0, "uninstall reported");
            }
        }
    }
}
