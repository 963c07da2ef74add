/*
 * Drives the UiWcfSession operations the tray calls, with a session built by reflection and a
 * recorder in place of the tray's callbacks. The class fixture Service runs once for all tests. It
 * adds the Stalled entitlement to entitlements.xml, clears the session's static handlers, resets
 * the saved state and starts Controller. It then waits until the first poll has brought the
 * entitlement and a DeliveryStarted event has reached DAWS; its Dispose stops the controller and
 * restores the file. Each test gets its own session, which that test's Dispose ends. Until,
 * StateOf, Field, Invoke, Entitlements, Data, DawsEvents and Any come in through the static
 * imports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.Win32;
using Torritix.ClientFulfillmentService;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using Torritix.ClientFulfillmentService.DownloadManagerImpl;
using Torritix.Core;
using Torritix.NamedPipe;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Xunit;
using static Torritix.Tests.PollDownloadInstallTests;
using static Torritix.Tests.ServiceStartTests;

namespace Torritix.Tests
{
    /// <summary>
    /// The tray app's operations (UiWcfSession), called as a connected session calls them once
    /// Controller.Initialize has wired them, against the cloud stand-in. Mono has no named-pipe
    /// client channel, so each test's session is made in-process as the pipe host makes one for a
    /// connecting tray, its callback channel a recorder of what the service sends back.
    /// </summary>
    public class PipeOperationsTests : IClassFixture<PipeOperationsTests.Service>, IDisposable
    {
        /// <summary>An entitlement added to the stand-in's data whose download host refuses connections: its BITS job stays live.</summary>
        private const int Stalled = 90;
        /// <summary>
        /// Fetched by full name from Controller's assembly; Assembly.GetType returns null if no
        /// type has that name, and every reflection call below would then throw.
        /// </summary>
        private static readonly Type SessionType = typeof(Controller).Assembly.GetType("Torritix.ClientFulfillmentService.UiWcfSession");

        public sealed class Service : IDisposable
        {
            /// <summary>
            /// Its original text is kept in _sample so that Dispose can put the data folder's file
            /// back.
            /// </summary>
            private readonly string _entitlements = Path.Combine(Data, "entitlements.xml");
            private readonly string _sample;

            public Service()
            {
                _sample = File.ReadAllText(_entitlements);
                // The record goes in just before the closing root tag, so Stalled becomes the last
                // entitlement; its RegistryKeyExists instruction names the key that the
                // installed-check test creates and deletes.
                File.WriteAllText(_entitlements, _sample.Replace("</ArrayOfCombinedEntitlementDownload>", string.Format(
                    @"<CombinedEntitlementDownload><EntitlementDTO><ID>{0}</ID><PackageID>{0}</PackageID><Name>Stalled</Name><Description>Never arrives</Description>
                      <Type>Software</Type><Status>Assigned</Status><DownloadStatus>pending</DownloadStatus></EntitlementDTO>
                      <DownloadDTO><DigitalDownloadID>{0}</DigitalDownloadID><PackageID>{0}</PackageID><TorritixDescription>Stalled</TorritixDescription>
                      <Hash>c4ceb931ea05d756a69afdf14f732576</Hash><Size>161</Size><DownloadLocations><string>https://cloud.services.example:1/files/Stalled.sh</string></DownloadLocations>
                      <InstallInstructions><DDInstallInstruction><InstructionType>Filename</InstructionType><InstructionValue>Stalled.sh</InstructionValue></DDInstallInstruction>
                      <DDInstallInstruction><InstructionType>RegistryKeyExists</InstructionType><InstructionValue>HKEY_LOCAL_MACHINE\SOFTWARE\TorritixPipeTest\</InstructionValue></DDInstallInstruction></InstallInstructions>
                      <Category>BinaryDownload</Category></DownloadDTO></CombinedEntitlementDownload></ArrayOfCombinedEntitlementDownload>", Stalled)));
                // A fresh service process: no handlers wired by an earlier start in this test process.
                foreach (FieldInfo f in SessionType.GetFields(BindingFlags.Public | BindingFlags.Static))
                    f.SetValue(null, null);
                // The state file and the managers outlive earlier starts: begin as a service that never polled.
                PollDownloadInstallTests.Fresh("0");
                // Taken before Initialize so that only DAWS events sent from now on are counted.
                DateTime sent = DateTime.UtcNow;
                // Initialize must return true; the waits below then watch its first poll.
                Assert.True(Controller.Instance.Initialize(k.WinSvcName, 60, 15));
                // No test starts until the controller holds the entitlements, Stalled among them.
                Until(() => Entitlements != null && Entitlements.FindEntitlementWrapperById(Stalled) != null, "first poll brought the entitlements");
                Until(() => DawsEvents(Core.DawsClient.EventType.DeliveryStarted, sent) > 0, "first entitlements reported");
            }

            public void Dispose()
            {
                // The controller stops first, then the entitlement file gets its original text
                // back for other test classes.
                Controller.Instance.Dispose();
                File.WriteAllText(_entitlements, _sample);
            }
        }

        /// <summary>The tray's side of the session: records each callback by name.</summary>
        private sealed class Tray : IClientFulfillmentPipeServiceCallbacks
        {
            /// <summary>
            /// Guarded by a lock because callbacks can come from the service's threads while the
            /// test calls Got.
            /// </summary>
            private readonly List<string> _calls = new List<string>();
            public bool Got(string call) { lock (_calls) return _calls.Contains(call); }
            private void Add(string call) { lock (_calls) _calls.Add(call); }
            /// <summary>
            /// Only the tip text is recorded, since that is what the tests match.
            /// </summary>
            public void ShowBalloonTip(int timeout, string tipTitle, string tipText, BalloonTipIcon tipIcon) { Add("ShowBalloonTip " + tipText); }
            public void SetWallpaper(string filename) { Add("SetWallpaper " + filename); }
            public void ShutDownApp() { Add("ShutDownApp"); }
            public void SetEntitlementList(List<EntitlementUiWrapper> list) { Add("SetEntitlementList " + string.Join(",", list.Select(e => e.ID))); }
            /// <summary>
            /// done and total are not recorded; the tests match only the id and the state.
            /// </summary>
            public void UpdateEntitlementUiState(int id, EntitlementUiState state, ulong done, ulong total) { Add("UpdateEntitlementUiState " + id + " " + state); }
            public void SetAppState(AppState state) { Add("SetAppState " + state); }
        }

        /// <summary>A tray whose callback channel has failed: each callback throws.</summary>
        private sealed class BrokenTray : IClientFulfillmentPipeServiceCallbacks
        {
            /// <summary>
            /// Every callback of this tray throws, and the test that uses it expects the session to
            /// be dropped from Clients while the other trays are still served.
            /// </summary>
            public void ShowBalloonTip(int timeout, string tipTitle, string tipText, BalloonTipIcon tipIcon) { throw new CommunicationException(); }
            public void SetWallpaper(string filename) { throw new CommunicationException(); }
            public void ShutDownApp() { throw new CommunicationException(); }
            public void SetEntitlementList(List<EntitlementUiWrapper> list) { throw new CommunicationException(); }
            public void UpdateEntitlementUiState(int id, EntitlementUiState state, ulong done, ulong total) { throw new CommunicationException(); }
            public void SetAppState(AppState state) { throw new CommunicationException(); }
        }

        /// <summary>
        /// One recorder per test, since xUnit builds a new instance for each test.
        /// </summary>
        private readonly Tray _tray = new Tray();
        private readonly IClientFulfillmentPipeService _pipe;

        /// <summary>What UiWcfSession's constructor does for a connecting tray, with the tray's callback channel given.</summary>
        public PipeOperationsTests()
        {
            // GetUninitializedObject skips UiWcfSession's constructor, so the callback channel is
            // set and the session is registered in Clients by hand.
            _pipe = (IClientFulfillmentPipeService)FormatterServices.GetUninitializedObject(SessionType);
            SessionType.GetField("_callbackChannel", Any).SetValue(_pipe, _tray);
            // Clients is changed only while holding ClientsSync, the same lock taken when the
            // failing-tray test inserts its sessions.
            lock (SessionType.GetField("ClientsSync", Any).GetValue(null))
                ((IList)SessionType.GetField("Clients", Any).GetValue(null)).Add(_pipe);
        }

        /// <summary>Each test's session ends with it.</summary>
        public void Dispose()
        {
            ((IDisposable)_pipe).Dispose();
        }

        /// <summary>
        /// The log keeps every earlier call, so tests compare the count before and after an
        /// operation instead of looking for a single line.
        /// </summary>
        private static int Requests(string what)
        {
            return PollDownloadInstallTests.Requests().Count(line => line.Contains(what));
        }

        private static IDownloadObject Download(int packageId)
        {
            // The working list of the saved download state; FirstOrDefault gives null once the
            // download has been cancelled, as the disable test shows.
            var downloads = (DownloadListWrapper)StateOf("Downloads");
            return downloads.WorkingList.FirstOrDefault(item => item.PId == packageId);
        }

        private static EntitlementUiState UiState(int id)
        {
            // Throws NullReferenceException for an id that the entitlements do not hold.
            return Entitlements.FindEntitlementWrapperById(id).State;
        }

        [Fact]
        public void Settings_are_stored_and_read_back_except_the_download_choice()
        {
            // The value is stored as text and GetAppSetting returns it unchanged.
            _pipe.SetAppSetting(k.ConfigKey.FastPollingFrequencyMin, "7");
            Assert.Equal("7", _pipe.GetAppSetting(k.ConfigKey.FastPollingFrequencyMin, "15"));
            Assert.Equal("7", TestRegistry.Read(k.ConfigKey.FastPollingFrequencyMin));
            // An unknown setting gives back the default that was passed in.
            Assert.Equal("none", _pipe.GetAppSetting("NoSuchSetting", "none"));

            // The download choice has its own operation; as a plain setting it is not stored.
            object choice = TestRegistry.Read(k.ConfigKey.UserAgreedToStartDownloading);
            _pipe.SetAppSetting(k.ConfigKey.UserAgreedToStartDownloading, "9");
            Assert.Equal(choice, TestRegistry.Read(k.ConfigKey.UserAgreedToStartDownloading));

            _pipe.SetAppSetting(k.ConfigKey.MaxSimultaneousDownloads, "3");
            // MaxSimultaneousDownloads also reaches DownloadManager at once; the test then sets it
            // back to 1 for the tests that follow.
            Assert.Equal(3, (int)Field(DownloadManager.Instance, "_maxSimultaneousDownloads"));
            _pipe.SetAppSetting(k.ConfigKey.MaxSimultaneousDownloads, "1");
        }

        [Fact]
        public void UploadLogs_sends_the_zipped_log_folder_to_the_stand_ins_log_store()
        {
            string logs = Path.Combine(Data, "logs");
            int before = Directory.Exists(logs) ? Directory.GetFiles(logs).Length : 0;
            // One second earlier, to leave slack for the precision of the stored upload time.
            DateTime started = DateTime.Now.AddSeconds(-1);

            _pipe.UploadLogs();

            Assert.Equal(before + 1, Directory.GetFiles(logs).Length);
            // Mono's client sends the MemoryStream serialized, its buffer in Base64: a zip starts with "PK\x03\x04".
            Assert.Contains("UEsDB", File.ReadAllText(Directory.GetFiles(logs).OrderBy(f => f).Last()));
            Assert.True((DateTime)StateOf("LastLogUploadTime") >= started);
        }

        [Fact]
        public void Initialize_sends_the_tray_the_entitlement_list_and_the_app_state()
        {
            // The reply comes through callbacks, so the test waits on the recorder rather than on
            // a return value.
            _pipe.Initialize(Process.GetCurrentProcess().Id, "key");

            // The recorded list must hold the visible entitlements' IDs in the order
            // GetVisibleEntitlementWrappers gives them, joined by commas as Tray records them.
            Until(() => _tray.Got("SetEntitlementList " + string.Join(",", Entitlements.GetVisibleEntitlementWrappers().Select(e => e.ID))), "entitlement list sent");
            // Any AppState counts, since the state the service is in depends on the downloads at
            // that moment.
            Until(() => Enum.GetNames(typeof(AppState)).Any(s => _tray.Got("SetAppState " + s)), "app state sent");
            Assert.True(Controller._trayAppLaunched);
            // ForceInstall on a path that does not exist returns false.
            Assert.False(_pipe.ForceInstall("/tmp/none", null));
        }

        [Fact]
        public void PollEntitlementService_makes_the_working_thread_ask_for_work()
        {
            int before = Requests("/HasWork");

            _pipe.PollEntitlementService();

            // The poll runs on the working thread, not inside the call, so the test waits for a
            // new HasWork request to appear.
            Until(() => Requests("/HasWork") > before, "manual poll reached the stand-in");
        }

        [Fact]
        public void Pause_and_Resume_act_on_the_entitlements_download_and_on_all()
        {
            // Null means Stalled has no download in the working list.
            if (Download(Stalled) == null)
            {
                // An earlier test of this class cancelled it: have the stand-in hand it out again and enable it.
                FulfillmentServiceUtils.CreateConnection().RequestDownload(Stalled);
                // Marked Disabled so that the EnableEntitlements call below counts as enabling it.
                Entitlements.FindEntitlementWrapperById(Stalled).State = EntitlementUiState.Disabled;
            }
            _pipe.EnableEntitlements(new[] { new KeyValuePair<int, bool>(Stalled, true) });
            // Now lets downloads start; without it the stalled download would not begin retrying.
            _pipe.SetUserDownloadChoice(UserDownloadChoice.Now);
            // TemporaryError is the state the download holds while its host refuses connections,
            // so it stays in the list for pause and resume.
            Until(() => Download(Stalled) != null && Download(Stalled).State == GenericDownloadState.TemporaryError, "download of the stalled entitlement retrying");

            // Pause and Resume take the entitlement id, and the state changes on another thread,
            // hence the waits.
            _pipe.Pause(Stalled);
            Until(() => Download(Stalled).State == GenericDownloadState.Stopped, "paused");

            _pipe.Resume(Stalled);
            Until(() => Download(Stalled).State == GenericDownloadState.TemporaryError, "resumed");

            // PauseAllOperations stops every download, Stalled among them; ResumeAllOperations
            // brings it back to retrying.
            _pipe.PauseAllOperations();
            Until(() => Download(Stalled).State == GenericDownloadState.Stopped, "all paused");
            _pipe.ResumeAllOperations();
            Until(() => Download(Stalled).State == GenericDownloadState.TemporaryError, "all resumed");
        }

        [Fact]
        public void EnableEntitlements_cancels_a_disabled_download_and_queues_an_enabled_one()
        {
            // An installed entitlement is not disabled; an unknown one is skipped.
            Entitlements.FindEntitlementWrapperById(Stalled).State = EntitlementUiState.Completed;
            // 4711 is an id that no entitlement has: the call must not throw on it, and Completed
            // stays as it was.
            _pipe.EnableEntitlements(new[] { new KeyValuePair<int, bool>(Stalled, false), new KeyValuePair<int, bool>(4711, false) });
            Assert.Equal(EntitlementUiState.Completed, UiState(Stalled));

            // Pending, unlike Completed, is a state that can be disabled.
            Entitlements.FindEntitlementWrapperById(Stalled).State = EntitlementUiState.Pending;
            _pipe.EnableEntitlements(new[] { new KeyValuePair<int, bool>(Stalled, false) });
            Assert.Equal(EntitlementUiState.Disabled, UiState(Stalled));
            // Disabling cancels the download, so it leaves the working list and its id is written
            // to the disabled-entitlements file.
            Assert.Null(Download(Stalled));
            Assert.Contains("<ID>" + Stalled + "</ID>", File.ReadAllText(k.File.DisabledEntitlementsFile));
            Until(() => _tray.Got("UpdateEntitlementUiState " + Stalled + " Disabled"), "tray told Disabled");

            // Re-enabling asks the server for pending downloads again, counted against this
            // number.
            int before = Requests("/PendingDownloads");
            _pipe.EnableEntitlements(new[] { new KeyValuePair<int, bool>(Stalled, true) });

            // Queued is set by the call itself, while the tray hears of it later on a callback.
            Assert.Equal(EntitlementUiState.Queued, UiState(Stalled));
            Assert.True(Requests("/PendingDownloads") > before);
            Until(() => _tray.Got("UpdateEntitlementUiState " + Stalled + " Queued"), "tray told Queued");
        }

        [Fact]
        public void ReInstall_of_a_package_not_on_disk_takes_it_off_the_DNR_list_and_requeues_it()
        {
            // Stalled goes onto the DNR list first, so that its absence afterwards shows ReInstall
            // took it off.
            Entitlements.AddEntitlementToDnrList(Stalled);
            int before = Requests("/PendingDownloads");

            _pipe.ReInstall(Stalled, false);

            Assert.DoesNotContain(Stalled, Entitlements.GetDnrList());
            Assert.True(Requests("/PendingDownloads") > before);
        }

        [Fact]
        public void IsEntitlementInstalled_follows_the_packages_registry_key()
        {
            // The only install instruction is the registry key check, and the key is absent until
            // the test creates it.
            var dd = new DigitalDownload { DigitalDownloadID = Stalled, PackageID = Stalled, TorritixDescription = "Stalled", InstallInstructions = new List<DDInstallInstruction>
                { new DDInstallInstruction { InstructionType = InstructType.RegistryKeyExists, InstructionValue = @"HKEY_LOCAL_MACHINE\SOFTWARE\TorritixPipeTest\" } } };
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PipeTestPackage")).FullName;
            // Found by its exact parameter types; the package lands in the saved Packages map,
            // which the finally block takes it out of again.
            var package = (Package)typeof(Controller).GetMethod("CreatePackageObject", Any, null, new[] { typeof(DigitalDownload), typeof(string), typeof(bool) }, null)
                .Invoke(Controller.Instance, new object[] { dd, Path.Combine(folder, "Stalled.sh"), true });
            try
            {
                // Without the key the package counts as not installed.
                Assert.False(_pipe.IsEntitlementInstalled(Stalled));
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TorritixPipeTest").Close();
                Assert.True(_pipe.IsEntitlementInstalled(Stalled));
                // An entitlement the service does not know counts as installed.
                Assert.True(_pipe.IsEntitlementInstalled(4711));
            }
            finally
            {
                ((PackagesMap)StateOf("Packages")).Map.Remove(package.BigID);
                Directory.Delete(folder, true);
                // Passing false means no exception if the key is already gone.
                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\TorritixPipeTest", false);
            }
        }

        [Fact]
        public void SetUserDownloadChoice_stores_Now_schedules_Later_and_stops_the_service_on_DontRemindMe()
        {
            // Later must empty the DNR list, so Stalled is put on it first.
            Entitlements.AddEntitlementToDnrList(Stalled);
            _pipe.SetUserDownloadChoice(UserDownloadChoice.Undefined);
            _pipe.SetUserDownloadChoice(UserDownloadChoice.Later);
            // Later creates _timer24Hours as well as emptying the DNR list.
            Assert.NotNull(Field(Controller.Instance, "_timer24Hours"));
            Assert.Empty(Entitlements.GetDnrList());

            _pipe.SetUserDownloadChoice(UserDownloadChoice.Now);
            // Now stores 1 under UserAgreedToStartDownloading and sets UserDlChoice.
            Assert.Equal("1", TestRegistry.Read(k.ConfigKey.UserAgreedToStartDownloading));
            Assert.Equal(UserDownloadChoice.Now, Controller.Instance.UserDlChoice);
            // The ping timer is cleared after it fires, so null shows the managers have been
            // pinged.
            Until(() => Field(Controller.Instance, "_PingManagersTimer") == null, "download and installation managers pinged");

            // Mono has no service control manager: the stop the handler asks for fails there.
            Assert.ThrowsAny<NotImplementedException>(() => _pipe.SetUserDownloadChoice(UserDownloadChoice.DontRemindMe));
            // Before the stop fails, DontRemindMe has already stored -1, turned on slow polling
            // and made the polling interval 60.
            Assert.Equal("-1", TestRegistry.Read(k.ConfigKey.UserAgreedToStartDownloading));
            Assert.True((bool)StateOf("SlowPollingMode"));
            // The property getter is called through reflection by its accessor name.
            Assert.Equal(60, (int)Invoke(Controller.Instance, typeof(Controller), "get_PollingIntervalMin"));

            _pipe.SetUserDownloadChoice(UserDownloadChoice.Undefined);
            // Resets both the choice and slow polling so the tests that follow poll at the normal
            // rate.
            State.GetType().GetProperty("SlowPollingMode").SetValue(State, false);
        }

        [Fact]
        public void A_tray_whose_callback_fails_is_dropped_and_the_other_trays_still_get_each_callback()
        {
            // The list shared by all sessions, the same one the constructor added _pipe to.
            var clients = (IList)SessionType.GetField("Clients", Any).GetValue(null);
            foreach (var call in new[] {
                Tuple.Create("ShowBalloonTip", new object[] { "Title", "tip", BalloonTipIcon.Info }, "ShowBalloonTip tip"),
                Tuple.Create("SetWallpaper", new object[] { "/tmp/wallpaper.bmp" }, "SetWallpaper /tmp/wallpaper.bmp"),
                Tuple.Create("ShutDownApp", new object[0], "ShutDownApp"),
                Tuple.Create("SetEntitlementList", new object[] { new List<EntitlementUiWrapper>() }, "SetEntitlementList "),
                Tuple.Create("UpdateEntitlementStatus", new object[] { 4711, EntitlementUiState.Downloading, 1UL, 2UL }, "UpdateEntitlementUiState 4711 Downloading"),
                Tuple.Create("SetAppState", new object[] { AppState.NothingToDo }, "SetAppState NothingToDo") })
            {
                // A failing session built like _pipe and put first, so each broadcast meets it
                // before the working tray.
                object broken = FormatterServices.GetUninitializedObject(SessionType);
                SessionType.GetField("_callbackChannel", Any).SetValue(broken, new BrokenTray());
                lock (SessionType.GetField("ClientsSync", Any).GetValue(null))
                    clients.Insert(0, broken);

                // The broadcast methods are static and are invoked with a null target;
                // UpdateEntitlementStatus reaches the tray as UpdateEntitlementUiState.
                SessionType.GetMethod(call.Item1).Invoke(null, call.Item2);

                Assert.True(_tray.Got(call.Item3), call.Item1);
                // The failed session is removed from Clients, which is why each round inserts a
                // new one.
                Assert.DoesNotContain(broken, clients.Cast<object>());
            }
        }

        [Fact]
        public void ArchiveAndResetSettings_needs_the_service_name()
        {
            DateTime sent = DateTime.UtcNow;
            // Kept so the finally block can restore it for the tests that follow and for the
            // fixture's Dispose.
            object name = Field(Controller.Instance, "WindowsServiceName");
            typeof(Controller).GetField("WindowsServiceName", Any).SetValue(Controller.Instance, null);
            try
            {
                // The reset is reported to DAWS (ClientReset); without the name the handler stops there, the process lives on.
                _pipe.ArchiveAndResetSettings();
                // Only the DAWS event is checked: a PackageResetUserSettings event sent after the
                // start time.
                Until(() => DawsEvents(Core.DawsClient.EventType.PackageResetUserSettings, sent) > 0, "reset event reached DAWS");
            }
            finally
            {
                typeof(Controller).GetField("WindowsServiceName", Any).SetValue(Controller.Instance, name);
            }
        }
    }
}
