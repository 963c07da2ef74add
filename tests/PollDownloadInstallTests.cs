/*
 * Tests the fulfillment service's poll, download and install work at two levels. The first class
 * shares one Chain fixture: it resets machine and service state through the reflection helper
 * Fresh, starts the Controller once, and waits until all six sample entitlements end Completed or
 * Failed. Each of its facts then reads what that one run left behind: request log lines, persisted
 * State, package folders, registry keys and server statuses. The second class checks single rules
 * directly. Several of its facts call Fresh before and after, because they share the process-wide
 * State, DownloadManager and Controller singletons with the chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics;
using BackgroundCopyManager;
using Microsoft.Win32;
using Torritix.ClientFulfillmentService;
using Torritix.ClientFulfillmentService.DownloadManagerImpl;
using Torritix.ClientFulfillmentService.DTOExtensions;
using Torritix.Core;
using Torritix.Core.DawsClient;
using Event = Torritix.ClientFulfillmentService.DownloadManagerImpl.Event;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using Torritix.NamedPipe;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;
using Xunit;
using static Torritix.Tests.ServiceStartTests;

namespace Torritix.Tests
{
    /// <summary>
    /// The service's main work on the stand-in's sample entitlements (stubs/CloudServer/data): one start of the
    /// Controller polls, downloads through the BITS stand-in and installs; each test checks one job's outcome.
    /// </summary>
    public class PollDownloadInstallTests : IClassFixture<PollDownloadInstallTests.Chain>
    {
        /// <summary>
        /// The data folder comes only from TORRITIX_CLOUD_DATA; when it is unset this is null, and
        /// every Path.Combine that uses it throws ArgumentNullException.
        /// </summary>
        internal static readonly string Data = Environment.GetEnvironmentVariable("TORRITIX_CLOUD_DATA");
        /// <summary>
        /// Installers are expected to append one line each to this log; Fresh deletes it, so the
        /// install test sees only the current run's lines.
        /// </summary>
        internal static readonly string Installs = Path.Combine(Path.GetTempPath(), "torritix-installs.log");
        /// <summary>
        /// Looks up the State type by full name in the Controller's assembly and reads its static
        /// Default on every access. A renamed type makes Assembly.GetType return null, and the next
        /// call then throws NullReferenceException.
        /// </summary>
        internal static object State { get { return typeof(Controller).Assembly.GetType("Torritix.ClientFulfillmentService.State").GetProperty("Default").GetValue(null); } }
        /// <summary>
        /// Reads a public instance property by name from the current State and returns it boxed;
        /// callers cast it to the type they expect.
        /// </summary>
        internal static object StateOf(string name) { return State.GetType().GetProperty(name).GetValue(State); }
        internal static EntitlementListWrapper Entitlements { get { return (EntitlementListWrapper)StateOf("Entitlements"); } }
        /// <summary>
        /// Unwraps the PackagesMap so tests can enumerate packages by value or count them.
        /// </summary>
        private static Dictionary<Guid, Package> Packages { get { return ((PackagesMap)StateOf("Packages")).Map; } }

        /// <summary>
        /// Callers slice this by a line count taken earlier, which relies on the log only growing
        /// during a test.
        /// </summary>
        internal static string[] Requests() { return Lines(Path.Combine(Data, "requests.log")); }

        internal static EnumDownloadStatus ServerStatus(int id)
        {
            // Opens a new server connection and reads all entitlements. Single throws if the ID is
            // absent or appears twice, so a missing entitlement fails the test rather than
            // yielding a default status.
            return FulfillmentServiceUtils.CreateConnection().GetEntitlements().Single(e => e.ID == id).DownloadStatus;
        }

        /// <summary>A fresh machine and service process: no state, downloads, sample registry keys or handlers of an earlier start.</summary>
        internal static void Fresh(string downloadChoice)
        {
            SeedFinishedMachine();
            // Removes what the sample installers write; passing false means an absent tree is not
            // an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Torritix Samples", false);
            // Chain passes the integer text of UserDownloadChoice.Now, while the rule tests pass
            // "0".
            using (var key = Registry.LocalMachine.CreateSubKey(TestRegistry.SettingsKey))
                key.SetValue(k.ConfigKey.UserAgreedToStartDownloading, downloadChoice);
            // The downloads folder is removed whole, so packages of an earlier run cannot be found
            // again as preloaded content.
            if (Directory.Exists(k.File.DownloadedEntitlementsPath))
                Directory.Delete(k.File.DownloadedEntitlementsPath, true);
            // File.Delete does nothing when the file does not exist.
            File.Delete(k.File.DisabledEntitlementsFile);
            File.Delete(Installs);
            // Swaps each of the four State containers for an empty instance, picking the property
            // by its exact type. Single throws if State has no property of that type or more than
            // one.
            foreach (object empty in new object[] { new EntitlementListWrapper(), new PackagesMap { Map = new SerializableDictionary<Guid, Package>() }, new DownloadListWrapper(), new PendingUpdateCallsWrapper() })
                State.GetType().GetProperties().Single(p => p.PropertyType == empty.GetType()).SetValue(State, empty);
            // With MinValue here, the Poll test's check that LastPollingTime falls in the last
            // five minutes can only pass if the chain's own poll set it.
            State.GetType().GetProperty("LastPollingTime").SetValue(State, DateTime.MinValue);
            // SlowPollingMode is set back to false on every reset.
            State.GetType().GetProperty("SlowPollingMode").SetValue(State, false);
            // For the DownloadManager and InstallationManager singletons, every non-public
            // instance field of delegate type is nulled. This drops handlers attached by an
            // earlier Controller start, which would otherwise stay attached across Initialize
            // calls.
            foreach (object manager in new object[] { DownloadManager.Instance, typeof(Controller).Assembly.GetType("Torritix.ClientFulfillmentService.InstallationManager").GetProperty("Instance").GetValue(null) })
                foreach (var handlers in manager.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                    handlers.SetValue(manager, null);
            ((Queue<Event>)Field(DownloadManager.Instance, "_pendingEvents")).Clear();
            // Puts the private transfer count back to zero, as a new process would start.
            typeof(DownloadManager).GetField("_activeTransfers", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(DownloadManager.Instance, 0);
            // Runs last, so the Controller is reset after the state it reads has been cleared.
            Restarted();
        }

        /// <summary>The Controller as a new process has it: no queued actions, initialization not complete.</summary>
        private static void Restarted()
        {
            ((LinkedList<Action>)Field(Controller.Instance, "_actions")).Clear();
            // The restart test waits for this flag to turn true again after a new Initialize.
            typeof(Controller).GetField("_initComplete", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Controller.Instance, false);
        }

        /// <summary>
        /// xUnit builds this fixture once, before the class's first fact, and disposes it after the
        /// last. Every fact therefore inspects the same single run.
        /// </summary>
        public sealed class Chain : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the sample file text and the
            /// request count are captured before Fresh and the poll. Dispose writes this text back,
            /// undoing whatever the run writes to the file.
            /// </summary>
            private readonly string _sample = File.ReadAllText(Path.Combine(Data, "entitlements.xml"));
            /// <summary>
            /// ChainRequests skips this many log lines to see only the chain's requests.
            /// </summary>
            public readonly int RequestsBefore = Requests().Length;
            /// <summary>
            /// UTC lower bound for the DawsEvents checks in the install test.
            /// </summary>
            public readonly DateTime Started = DateTime.UtcNow;

            public Chain()
            {
                // The Now choice lets the service start downloading as soon as it has polled.
                Fresh(((int)UserDownloadChoice.Now).ToString());
                // Initialize must report success; the work the facts inspect happens after this
                // call returns, which is why the next line waits.
                Assert.True(Controller.Instance.Initialize(k.WinSvcName, 60, 15));
                // The count of six matches the sample IDs 1 to 6 used throughout. Waiting for
                // every entitlement to reach Completed or Failed means no fact starts while a job
                // is still running.
                Until(() => Entitlements != null && Entitlements.GetEntitlementsCount() == 6 && Entitlements.GetEntitlementWrappers()
                    .All(e => e.State == EntitlementUiState.Completed || e.State == EntitlementUiState.Failed), "every package installed or failed");
            }

            public void Dispose()
            {
                // The Controller is stopped first, before the sample file is restored and state is
                // reset.
                Controller.Instance.Dispose();
                File.WriteAllText(Path.Combine(Data, "entitlements.xml"), _sample);
                // Leaves the machine with download choice "0" for whatever runs next.
                Fresh("0");
            }
        }

        private readonly Chain _chain;

        public PollDownloadInstallTests(Chain chain)
        {
            _chain = chain;
        }

        /// <summary>
        /// With 40 lines before the chain and 55 now, this returns the last 15.
        /// </summary>
        private string[] ChainRequests() { return Requests().Skip(_chain.RequestsBefore).ToArray(); }

        private static int IndexOf(string[] lines, string what)
        {
            // Returns the first line containing the text, or -1 when none does.
            return Array.FindIndex(lines, line => line.Contains(what));
        }

        [Fact]
        public void Poll_brings_the_entitlements_and_their_downloads_into_state()
        {
            var requests = ChainRequests();
            // The three indices are compared as one ordered chain in the next assertion.
            int hasWork = IndexOf(requests, "/HasWork"), entitlements = IndexOf(requests, "/Entitlements"), pending = IndexOf(requests, "/PendingDownloads");
            // A missing request fails the check: if Entitlements is -1, then hasWork < -1 is
            // false; if PendingDownloads is -1, then entitlements < -1 is false.
            Assert.True(hasWork >= 0 && hasWork < entitlements && entitlements < pending, "HasWork, then Entitlements, then PendingDownloads");

            // IDs are sorted before comparing, so the order in which downloads were queued does
            // not matter.
            Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, ((DownloadListWrapper)StateOf("Downloads")).GetPackageIDs().OrderBy(id => id));
            var tool = Entitlements.FindEntitlementWrapperById(1);
            Assert.Equal(VisibilityState.Visible, tool.Visible);
            // URL and byte count come from the sample data for entitlement 1.
            Assert.Equal("https://cloud.services.example/files/SampleTool.sh", tool.DownloadUrl);
            Assert.Equal(418UL, tool.TotalPackageBytes);
            // Compares against local time minus five minutes, matching how the stored value is
            // read here.
            Assert.True((DateTime)StateOf("LastPollingTime") > DateTime.Now.AddMinutes(-5));
        }

        [Fact]
        public void Downloads_land_in_the_downloads_folder_with_their_info_xml()
        {
            // Six packages exist, one per download, including the damaged ID 6 that later fails
            // its hash check.
            Assert.Equal(6, Packages.Count);
            foreach (var package in Packages.Values)
            {
                Assert.True(File.Exists(package.FullPath), package.FullPath);
                // Reads info.xml back from the package folder; the next two checks confirm that
                // the file on disk agrees with the package in memory.
                var info = Package.FromInfoFile(package.Path);
                Assert.Equal(package.PackageID, info.PackageID);
                Assert.Equal(package.FileName, info.FileName);
                // Each package, the damaged one included, must have been reported to the server as
                // Downloaded.
                Assert.Contains(ChainRequests(), line => line.Contains("entitlementID=" + package.PackageID + "&status=Downloaded"));
            }
            var license = Packages.Values.Single(p => p.PackageID == 4);
            // GetFullPath normalizes the package path before comparing it with the license
            // category folder under the downloads root.
            Assert.Equal(Path.Combine(k.File.DownloadedEntitlementsPath, "RedemptionCode", "Sample License", "SampleLicense.txt"), Path.GetFullPath(license.FullPath));
            // Exact content including the trailing newline.
            Assert.Equal("TRX-4815-1623-4200\n", File.ReadAllText(license.FullPath));
            // Wallpapers go under RedemptionCodes.
            Assert.Contains("RedemptionCodes", Packages.Values.Single(p => p.PackageID == 2).Path);
            // Matches the request log's own format, with a space before the query string.
            Assert.Contains(ChainRequests(), line => line.Contains("GET /files/SampleZip.zip ?AuthGUID=5d6c9a3e"));
        }

        [Fact]
        public void Installers_run_and_the_server_ends_at_Installed_or_InstalledWithError()
        {
            // Sorting ordinally makes the check independent of which installer ran first; only
            // three packages write a line.
            Assert.Equal(new[] { "SampleScript installed by SampleScript.sh", "SampleTool installed by SampleTool.sh", "SampleZip installed from Sample Zip" },
                File.ReadAllLines(Installs).OrderBy(line => line, StringComparer.Ordinal));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torritix Samples\SampleTool"));
            Assert.Equal("2.0", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torritix Samples\SampleZip").GetValue("Version"));
            // IDs 1, 3, 4 and 5 end at Installed on the server.
            foreach (int id in new[] { 1, 3, 4, 5 })
                Assert.Equal(EnumDownloadStatus.Installed, ServerStatus(id));
            // The damaged download fails its hash check; a wallpaper has no installer here.
            Assert.Equal(EnumDownloadStatus.InstalledWithError, ServerStatus(6));
            Assert.Equal(EnumDownloadStatus.InstalledWithError, ServerStatus(2));
            Assert.Equal(EntitlementUiState.Failed, Entitlements.FindEntitlementWrapperById(6).State);
            // The zip's unpacked files are cleaned up; what the script skipped is marked installed explicitly.
            var zip = Packages.Values.Single(p => p.PackageID == 3);
            // After installing, only the archive, info.xml and install.bat remain in the zip's
            // folder.
            Assert.Equal(new[] { "SampleZip.zip", "info.xml", "install.bat" }, Directory.GetFiles(zip.Path).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            // Package 5's info file must carry the explicit installed mark.
            Assert.True(Package.FromInfoFile(Packages.Values.Single(p => p.PackageID == 5).Path).ExplicitlyMarkedAsInstalled);
            // All six IDs are on the DNR list, the failed ones included.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Entitlements.GetDnrList().OrderBy(id => id));
            // Reporting may lag behind installation, so each event type is waited for until at
            // least one is counted since the chain started.
            foreach (var et in new[] { EventType.DeliveryStarted, EventType.DownloadStarted, EventType.DownloadFinished, EventType.InstallStarted, EventType.InstallFinished, EventType.InstallFailed })
                Until(() => DawsEvents(et, _chain.Started) > 0, et + " reported");
        }

        [Fact]
        public void A_restart_keeps_what_the_service_knew_and_does_not_poll_again()
        {
            // Stops the chain's Controller and rereads the persisted State, as a new process would
            // load it.
            Controller.Instance.Dispose();
            State.GetType().GetMethod("Reload").Invoke(State, null);

            Assert.Equal(6, Entitlements.GetEntitlementsCount());
            Assert.Equal(EntitlementUiState.Completed, Entitlements.FindEntitlementWrapperById(3).State);
            Assert.Equal(EnumDownloadStatus.Installed, Entitlements.FindEntitlementById(3).DownloadStatus);
            Assert.Equal(6, Packages.Count);
            // Package 1 counts as installed through the registry key its installer wrote.
            Assert.True(Packages.Values.Single(p => p.PackageID == 1).InstalledAccordingToRegistry);
            // The request count before the restart; any later line would mean a new poll.
            int before = Requests().Length;
            Restarted();
            Assert.True(Controller.Instance.Initialize(k.WinSvcName, 60, 15));
            // Waiting for initialization to complete gives the restarted service the chance to
            // poll; the recent LastPollingTime should keep it from doing so.
            Until(() => (bool)Field(Controller.Instance, "_initComplete"), "the restarted service waits for its next poll");
            Assert.Empty(Requests().Skip(before));
        }
    }

    /// <summary>The rules the poll, download and install jobs rest on.</summary>
    public class PollDownloadInstallRulesTests
    {
        /// <summary>
        /// A valid binary download. The hash test treats this hash and size of 418 as matching the
        /// sample SampleTool.sh file.
        /// </summary>
        private static DigitalDownload Download(long id = 1)
        {
            return new DigitalDownload { DigitalDownloadID = id, PackageID = id, TorritixDescription = "Tool", Hash = "62725ebf20a826364c36fafbabdb2c43", Size = 418,
                                         DownloadLocations = new List<string> { "https://cloud.services.example/files/SampleTool.sh" }, Category = DownloadCategory.BinaryDownload };
        }

        [Theory]
        [InlineData("valid", true)]
        [InlineData("no download id", false)]
        [InlineData("no package id", false)]
        [InlineData("no hash", false)]
        [InlineData("no locations", false)]
        [InlineData("empty locations", false)]
        [InlineData("no entitlement", false)]
        [InlineData("driver without install instructions", false)]
        public void Downloads_are_validated_before_they_are_queued(string fault, bool valid)
        {
            var dd = Download();
            var entitlements = new EntitlementListWrapper();
            // For "no entitlement", PackageID 9 leaves no entitlement matching the download's
            // package 1.
            entitlements.Initialize(new List<EntitlementDTO> { new EntitlementDTO { ID = 1, PackageID = fault == "no entitlement" ? 9 : 1, Name = "Tool", Type = "Software", DownloadStatus = EnumDownloadStatus.pending } });
            if (fault == "no download id") dd.DigitalDownloadID = 0;
            if (fault == "no package id") dd.PackageID = -1;
            if (fault == "no hash") dd.Hash = "";
            if (fault == "no locations") dd.DownloadLocations = null;
            // A list holding only an empty string is as invalid as no list at all.
            if (fault == "empty locations") dd.DownloadLocations = new List<string> { "" };
            // The same download passes as a binary download but fails as a firmware driver when it
            // has no install instructions.
            if (fault == "driver without install instructions") dd.Category = DownloadCategory.FIRMWARE_DRIVER;

            Assert.Equal(valid, dd.Validate(entitlements));
            // A valid download comes out of Validate with InstallInstructions set.
            if (valid) Assert.NotNull(dd.InstallInstructions);
        }

        [Theory]
        [InlineData(1, 1, "Software", "Tool", true)]
        [InlineData(1, 1, "LICENSEKEY", "License", true)]
        [InlineData(0, 1, "Software", "Tool", false)]
        [InlineData(1, 0, "Software", "Tool", false)]
        [InlineData(1, 1, "Driver", "Tool", false)]
        [InlineData(1, 1, "Wallpaper", null, false)]
        public void Entitlements_are_validated_and_their_optional_strings_filled(int id, long packageId, string type, string name, bool valid)
        {
            // One default attribute is included so the test can check that its null Value is
            // filled in.
            var dto = new EntitlementDTO { ID = id, PackageID = packageId, Type = type, Name = name, Attributes = new List<AttributeDTO> { new AttributeDTO() } };

            Assert.Equal(valid, EntitlementDTOValidator.Validate(dto));
            // On success, the null optional strings are replaced with empty strings.
            if (valid) Assert.True(dto.Owner == "" && dto.OwnerType == "" && dto.Key == "" && dto.Attributes[0].Value == "");
        }

        [Theory]
        [InlineData("62725ebf20a826364c36fafbabdb2c43", 418, true)]
        [InlineData("62725EBF20A826364C36FAFBABDB2C43", 0, true)]
        [InlineData("0e689a01b0e2c8da8def12e1a2ea7000", 418, false)]
        [InlineData("62725ebf20a826364c36fafbabdb2c43", 417, false)]
        [InlineData("62725ebf20a826364c36fafbabdb2c4", 418, false)]
        public void A_downloaded_file_must_match_the_servers_hash_and_size(string hash, long size, bool valid)
        {
            string folder = Path.Combine(Path.GetTempPath(), "torritix-hash-test");
            Directory.CreateDirectory(folder);
            // Overwrite is true so repeated runs do not fail on the existing copy.
            File.Copy(Path.Combine(PollDownloadInstallTests.Data, "files", "SampleTool.sh"), Path.Combine(folder, "SampleTool.sh"), true);
            var dd = Download();
            dd.Hash = hash;
            dd.Size = size;

            Assert.Equal(valid, new Package(dd, folder + "\\SampleTool.sh", true).IsBinarySignatureValid());
        }

        [Theory]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_QUEUED, GenericDownloadState.Queued, EntitlementUiState.Pending)]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_CONNECTING, GenericDownloadState.Connecting, EntitlementUiState.Pending)]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING, GenericDownloadState.Transferring, EntitlementUiState.Downloading)]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_SUSPENDED, GenericDownloadState.Stopped, EntitlementUiState.Paused)]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_ERROR, GenericDownloadState.Error, EntitlementUiState.Error)]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR, GenericDownloadState.TemporaryError, EntitlementUiState.TemporaryError)]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED, GenericDownloadState.Acknowledged, EntitlementUiState.Acknowledged)]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED, GenericDownloadState.Transferred, null)]
        [InlineData(BG_JOB_STATE.BG_JOB_STATE_CANCELLED, GenericDownloadState.Cancelled, null)]
        public void BITS_job_states_map_to_download_and_tray_states(BG_JOB_STATE bits, GenericDownloadState generic, EntitlementUiState? ui)
        {
            Assert.Equal(generic, MsBitsWrapper.GetGenericState(bits));
            if (ui.HasValue)
                Assert.Equal(ui.Value, DownloadManager.ConvertDownloadStatusToUiStatus(generic));
            else
                Assert.Throws<ArgumentException>(() => DownloadManager.ConvertDownloadStatusToUiStatus(generic));
        }

        [Fact]
        public void A_preloaded_package_whose_hash_does_not_match_the_servers_is_deleted_and_downloaded_again()
        {
            // Packages is then replaced by an empty map, so the preloaded folder is known only
            // through its info file.
            PollDownloadInstallTests.Fresh("0");
            var dd = Download();
            dd.InstallInstructions = new List<DDInstallInstruction>();
            string folder = Path.Combine(k.File.DownloadedEntitlementsPath, "BinaryDownload", "Tool");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(PollDownloadInstallTests.Data, "files", "SampleTool.sh"), Path.Combine(folder, "SampleTool.sh"));
            new Package(dd, folder + "\\SampleTool.sh", true).CreateInfoFile();
            PollDownloadInstallTests.State.GetType().GetProperty("Packages").SetValue(PollDownloadInstallTests.State, new PackagesMap());
            // Changing the hash after the info file is written makes the stored package disagree
            // with what the server sends.
            dd.Hash = "0e689a01b0e2c8da8def12e1a2ea7000";
            var args = new object[] { new List<DigitalDownload> { dd } };

            // Any comes from ServiceStartTests. The args array passes the list, and the facts then
            // read args[0]: the folder must be gone and the download kept for downloading again.
            typeof(Controller).GetMethod("FilterExistingContent", Any).Invoke(Controller.Instance, args);

            Assert.False(Directory.Exists(folder));
            Assert.Equal(new[] { dd }, (List<DigitalDownload>)args[0]);
            PollDownloadInstallTests.Fresh("0");
        }

        [Fact]
        public void A_transferred_download_whose_file_cannot_take_its_name_is_reported_failed_not_completed()
        {
            PollDownloadInstallTests.Fresh("0");
            var bits = new MsBitsWrapper();
            // Passing the DownloadManager as callbacks makes this job's events land in its
            // _pendingEvents queue.
            bits.Initialize((IDownloadTransportCallbacks)DownloadManager.Instance);
            string destination = Path.Combine(Path.GetTempPath(), "torritix-complete-test", "SampleTool.sh");
            var job = bits.CreateJob(Download(), destination);
            // The local name is taken by a folder, so the finished file cannot be moved there.
            Directory.CreateDirectory(destination);
            // The queue is read under its own lock, since the transport adds events from another
            // thread.
            var events = (Queue<Event>)Field(DownloadManager.Instance, "_pendingEvents");
            try
            {
                job.Resume();
                // Waits until the job ends in either an error or a completion, whichever the
                // transport reports.
                Until(() => { lock (events) return events.OfType<EventFromNetworkTransport>().Any(e => e.DownloadObject == job && (e is EventError || e is EventCompleted)); }, "transfer ended");

                // Progress events may come any number of times, so EventUpdated is ignored.
                // Exactly one EventError and no EventCompleted must remain.
                lock (events) Assert.Equal(new[] { typeof(EventError) }, events.OfType<EventFromNetworkTransport>().Where(e => e.DownloadObject == job && !(e is EventUpdated)).Select(e => e.GetType()));
                // The failed move leaves the job Cancelled.
                Assert.Equal(GenericDownloadState.Cancelled, job.State);
            }
            finally
            {
                // Deleting the parent folder also removes the directory that blocked the move.
                Directory.Delete(Path.GetDirectoryName(destination), true);
                PollDownloadInstallTests.Fresh("0");
            }
        }

        [Fact]
        public void A_download_state_written_as_xml_is_read_back()
        {
            var serializer = new XmlSerializer(typeof(EntitlementState));
            var xml = new StringWriter();
            // Transferring with 100 of 418 bytes.
            serializer.Serialize(xml, new EntitlementState(GenericDownloadState.Transferring, 100, 418));

            var state = (EntitlementState)serializer.Deserialize(new StringReader(xml.ToString()));

            // Transferring reads back as Downloading, as in the BITS mapping test.
            Assert.Equal(EntitlementUiState.Downloading, state.State);
            Assert.Equal(100UL, state.BytesTransferred);
            Assert.Equal(418UL, state.BytesTotal);
        }

        [Fact]
        public void A_silent_installer_writing_more_than_a_pipe_holds_is_waited_for_to_its_end()
        {
            var manager = (IInstallationManager)typeof(Controller).Assembly.GetType("Torritix.ClientFulfillmentService.InstallationManager").GetProperty("Instance").GetValue(null);
            bool installed = false;
            int exitCode;
            // The child writes 300000 bytes to stdout and then to stderr, more than a typical pipe
            // buffer holds. Unless both streams are drained, the child blocks and the run never
            // returns.
            var run = new Thread(() => installed = manager.RunAppFromService(new ProcessStartInfo("/bin/sh", "-c \"head -c 300000 /dev/zero; head -c 300000 /dev/zero >&2\""), true, out exitCode)) { IsBackground = true };

            run.Start();

            // A background thread with a 30-second Join keeps a hung run from stalling the whole
            // test process.
            Assert.True(run.Join(30000), "installer run returned");
            Assert.True(installed);
        }

        [Fact]
        public void A_package_is_installed_when_any_one_of_its_registry_alternatives_is_there()
        {
            var dd = Download();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TorritixAlternatives"))
                key.SetValue("Set", "1");
            try
            {
                // Alternatives are separated by ';'. The first row names an absent key, then the
                // existing key; the second row names the missing value, then the Set value; the
                // third row names nothing that exists.
                foreach (var alternatives in new[] {
                    Tuple.Create(@"HKEY_LOCAL_MACHINE\SOFTWARE\TorritixAbsent\;HKEY_LOCAL_MACHINE\SOFTWARE\TorritixAlternatives\", true),
                    Tuple.Create(@"HKEY_LOCAL_MACHINE\SOFTWARE\TorritixAlternatives\Missing;HKEY_LOCAL_MACHINE\SOFTWARE\TorritixAlternatives\Set", true),
                    Tuple.Create(@"HKEY_LOCAL_MACHINE\SOFTWARE\TorritixAbsent\;HKEY_LOCAL_MACHINE\SOFTWARE\TorritixAlternatives\Missing", false) })
                {
                    dd.InstallInstructions = new List<DDInstallInstruction> { new DDInstallInstruction { InstructionType = InstructType.RegistryKeyExists, InstructionValue = alternatives.Item1 } };
                    // The file path is used only to build the package; the result depends on the
                    // registry alone.
                    Assert.True(alternatives.Item2 == new Package(dd, Path.GetTempPath() + "\\SampleTool.sh", true).InstalledAccordingToRegistry, alternatives.Item1);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\TorritixAlternatives", false);
            }
        }

        [Fact]
        public void An_entitlement_list_never_loaded_or_read_from_a_damaged_file_counts_nothing_as_installed()
        {
            var stored = new EntitlementListWrapper();
            stored.Initialize(new List<EntitlementDTO> { new EntitlementDTO { ID = 1, PackageID = 1, Name = "Tool", Type = "Software", DownloadStatus = EnumDownloadStatus.pending } });
            var serializer = new XmlSerializer(typeof(EntitlementListWrapper));
            var xml = new StringWriter();
            serializer.Serialize(xml, stored);
            // Renaming the MapUiWrapper element makes the deserializer skip it, so the list comes
            // back uninitialized.
            var damaged = (EntitlementListWrapper)serializer.Deserialize(new StringReader(xml.ToString().Replace("MapUiWrapper>", "Other>")));

            Assert.False(damaged.Initialized);
            foreach (var list in new[] { new EntitlementListWrapper(), damaged })
                Assert.False(list.AllInstalled || list.AllVisibleInstalledIncludingWithError || list.AllInstalledIncludingWithError);
        }

        [Fact]
        public void An_icon_is_downloaded_once_and_then_served_from_the_cache()
        {
            string url = "https://cloud.services.example/files/SampleTool.sh";

            string cached = IconsCache.GetCachedUrl(url);

            // The cache answers with a local file URL.
            Assert.StartsWith("file:///", cached);
            // A second call returns the same cached URL.
            Assert.Equal(cached, IconsCache.GetCachedUrl(url));
        }

        [Fact]
        public void A_pending_download_on_the_DNR_list_is_marked_installed_without_downloading()
        {
            PollDownloadInstallTests.Fresh("0");
            var entitlements = new EntitlementListWrapper();
            entitlements.Initialize(new List<EntitlementDTO> { new EntitlementDTO { ID = 1, PackageID = 1, Name = "Tool", Type = "Software", Key = "", DownloadStatus = EnumDownloadStatus.pending } });
            // Installs this list in State so the Controller works on it.
            PollDownloadInstallTests.State.GetType().GetProperty("Entitlements").SetValue(PollDownloadInstallTests.State, entitlements);
            entitlements.AddEntitlementToDnrList(1);
            entitlements.AddEntitlementToDnrList(1);
            // Adding ID 1 twice stores it once in the registry value.
            Assert.Equal("1", TestRegistry.Read("DONT_REINSTALL_ENTITLEMENTS"));

            // Invoke comes from ServiceStartTests and calls the Controller's non-public method
            // with the pending list.
            Invoke(Controller.Instance, typeof(Controller), "ProcessPendingDownloads", new List<DigitalDownload> { Download() });

            Assert.Equal(EntitlementUiState.Completed, entitlements.FindEntitlementWrapperById(1).State);
            Assert.Equal(EnumDownloadStatus.Installed, entitlements.FindEntitlementById(1).DownloadStatus);
            // No queued events means no download was started.
            Assert.Equal(0, DownloadManager.Instance.PendingEventsCount);
            entitlements.RemoveEntitlementFromDnrList(1);
            // Removing the single ID leaves the DNR list empty.
            Assert.Empty(entitlements.GetDnrList());
            PollDownloadInstallTests.Fresh("0");
        }

        [Fact]
        public void A_download_refused_with_403_is_requested_again_and_installed()
        {
            string data = Path.Combine(PollDownloadInstallTests.Data, "entitlements.xml"), sample = File.ReadAllText(data);
            PollDownloadInstallTests.Fresh(((int)UserDownloadChoice.Now).ToString());
            DateTime sent = DateTime.UtcNow;
            try
            {
                // With startThread false, the test drives the processing steps itself instead of
                // the Controller's thread.
                Assert.True(Controller.Instance.Initialize(k.WinSvcName, 60, 15, startThread: false));
                var connection = FulfillmentServiceUtils.CreateConnection();
                // Entitlements are processed first, so the download that follows has an
                // entitlement to match.
                Invoke(Controller.Instance, typeof(Controller), "ProcessEntitlements", connection.GetEntitlements());
                var zip = connection.GetPendingDownloads().Single(d => d.PackageID == 3);
                // Only the auth token in the first location is changed, so the server refuses that
                // request.
                zip.DownloadLocations[0] = zip.DownloadLocations[0].Replace("5d6c9a3e", "00000000");
                int before = PollDownloadInstallTests.Requests().Length;

                DownloadManager.Instance.Download(zip);
                // The server must reach Installed for the zip after the refused request.
                Until(() => PollDownloadInstallTests.ServerStatus(3) == EnumDownloadStatus.Installed, "re-requested download installed");
                Until(() => DawsEvents(EventType.DeliveryStarted, sent) > 0 && DawsEvents(EventType.InstallFinished, sent) > 0, "entitlements and installation reported");

                var requests = PollDownloadInstallTests.Requests().Skip(before).ToList();
                int stale = requests.FindIndex(line => line.Contains("GET /files/SampleZip.zip ?AuthGUID=00000000")),
                    again = requests.FindIndex(line => line.Contains("/RequestDownload ?entitlementID=3")),
                    fresh = requests.FindIndex(line => line.Contains("GET /files/SampleZip.zip ?AuthGUID=5d6c9a3e"));
                // The refused GET must come first, then the RequestDownload for entitlement 3,
                // then the GET with the fresh token. On failure, the message lists all requests.
                Assert.True(stale >= 0 && stale < again && again < fresh, string.Join("\n", requests));
            }
            finally
            {
                // The finally block stops the Controller, restores the sample file and resets
                // state even when an assertion fails.
                Controller.Instance.Dispose();
                File.WriteAllText(data, sample);
                PollDownloadInstallTests.Fresh("0");
            }
        }
    }
}
