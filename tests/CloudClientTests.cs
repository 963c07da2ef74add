/*
 * Exercises the fulfillment connection from FulfillmentServiceUtils.CreateConnection against a
 * running server that writes each request it gets as a line of requests.log in the
 * TORRITIX_CLOUD_DATA folder. Most tests check both the data a call returns and the request the
 * server logged for it. xUnit builds a new instance for every test, so the constructor's
 * TestRegistry.Clear runs before each one. That keeps the test-server setting turned on by one
 * test from moving later tests to the /SIT paths. The tests share the server's stored data, so
 * entitlement 2's status set in one call is read back through the following calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Channels;
using System.Text;
using Torritix.Core;
using Torritix.Entitlement.Service;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using Torritix.QUATAVIO.ClientServices.Contracts;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;
using Xunit;

namespace Torritix.Tests
{
    /// <summary>
    /// The cloud client against the running stand-in server: build.sh starts it on a copy of
    /// stubs/CloudServer/data and exports that folder as TORRITIX_CLOUD_DATA.
    /// </summary>
    public class CloudClientTests
    {
        /// <summary>
        /// Null when the variable is unset; Path.Combine then throws ArgumentNullException in every
        /// test that reads the server's files.
        /// </summary>
        private static readonly string Data = Environment.GetEnvironmentVariable("TORRITIX_CLOUD_DATA");

        public CloudClientTests()
        {
            TestRegistry.Clear();
        }

        /// <summary>
        /// The request just made is the newest line only while no other client talks to the server
        /// at the same time; Last throws InvalidOperationException on an empty log.
        /// </summary>
        private static string LastRequest()
        {
            return File.ReadAllLines(Path.Combine(Data, "requests.log")).Last();
        }

        [Fact]
        public void EntitlementsAndPendingDownloadsComeFromTheServerWithDeviceHeaders()
        {
            var connection = FulfillmentServiceUtils.CreateConnection();

            var entitlements = connection.GetEntitlements();
            // e.ID == 1 is tested first, so Single runs only for entitlement 1 and requires
            // exactly one attribute there; a second attribute would throw instead of failing the
            // match.
            Assert.Contains(entitlements, e => e.ID == 1 && e.Name == "Sample Tool" && e.Status == EnumEntitlementStatus.Assigned && e.Attributes.Single().Value == "Torritix");
            Assert.Contains(entitlements, e => e.ID == 2 && e.Type == "Wallpaper");
            var request = LastRequest();
            Assert.Contains("POST /DEEServices/DEE.svc/Entitlements", request);
            // The trailing space marks where the STP value ends in the logged request, so a value
            // that only starts with the service tag would not pass.
            Assert.Contains("STP=" + ServiceTagWrapper.GetServiceTagPlus() + " ", request);
            Assert.Contains("Version=" + typeof(StpPasser).Assembly.GetName().Version, request);

            // Single throws if package 1 is missing from the pending list or appears twice.
            var download = connection.GetPendingDownloads().Single(d => d.PackageID == 1);
            Assert.Equal("https://cloud.services.example/files/SampleTool.sh", download.DownloadLocations.Single());
            Assert.Equal("/bin/sh", download.InstallInstructions.Single(i => i.InstructionType == InstructType.Installer).InstructionValue);
            Assert.Equal(DownloadCategory.BinaryDownload, download.Category);
        }

        [Fact]
        public void RequestDownloadMakesItPendingAndStatusUpdatesAreStored()
        {
            var connection = FulfillmentServiceUtils.CreateConnection();

            // Marking 2 Installed first takes it out of pending downloads whatever an earlier run
            // left, so the RequestDownload below is what brings it back.
            Assert.True(connection.UpdateDownloadStatus(2, EnumDownloadStatus.Installed));
            Assert.DoesNotContain(connection.GetPendingDownloads(), d => d.PackageID == 2);
            Assert.Equal(EnumRequestStatus.Success, connection.RequestDownload(2));
            Assert.Contains(connection.GetPendingDownloads(), d => d.PackageID == 2);
            // The whole log is searched rather than LastRequest, because the GetPendingDownloads
            // call above was logged after RequestDownload.
            Assert.Contains("/DEEServices/DEE.svc/RequestDownload ?entitlementID=2", File.ReadAllText(Path.Combine(Data, "requests.log")));

            // InstalledWithError also counts as finished: it is stored on the entitlement and
            // keeps the package out of pending downloads.
            Assert.True(connection.UpdateDownloadStatus(2, EnumDownloadStatus.InstalledWithError));
            Assert.Equal(EnumDownloadStatus.InstalledWithError, connection.GetEntitlements().Single(e => e.ID == 2).DownloadStatus);
            Assert.DoesNotContain(connection.GetPendingDownloads(), d => d.PackageID == 2);
        }

        [Fact]
        public void AReplyOtherThan200Raises()
        {
            // Mono's channel raises on an HTTP error status (404: unknown entitlement) before the
            // inspector sees it; StpPasser raises on any other status it is handed.
            Assert.ThrowsAny<Exception>(() => FulfillmentServiceUtils.CreateConnection().RequestDownload(999));

            // A bare message with no action, so only the HTTP response property added next decides
            // what AfterReceiveReply does.
            var reply = Message.CreateMessage(MessageVersion.None, "");
            reply.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.Accepted };
            // Accepted is a success status other than OK, yet it still raises, and the message
            // names the enum member rather than the number.
            var ex = Assert.Throws<Exception>(() => new StpPasser().AfterReceiveReply(ref reply, null));
            Assert.Equal("The service returned unexpected Status Code 'Accepted'.", ex.Message);
            reply.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.OK };
            // The same reply with OK must pass; the test fails if this call throws.
            new StpPasser().AfterReceiveReply(ref reply, null);
        }

        [Fact]
        public void AppConfigIsParsedFromTheRegionalConfig()
        {
            var config = FulfillmentServiceUtils.CreateConnection().GetAppConfig();

            Assert.Equal("1.0.0.0", config.AppVersion);
            Assert.Equal(5, config.FastPollingFrequencyMin);
            Assert.Equal(60, config.SlowPollingFrequencyMin);
            Assert.False(config.UploadCrash);
            // An empty XML string yields null instead of throwing, so callers must handle a
            // missing config.
            Assert.Null(FulfillmentServiceUtils.GetAppConfigFromXml(string.Empty));
        }

        [Fact]
        public void HasWorkAnswersAndTheTestServerSettingSwitchesToTheSitPrefix()
        {
            Assert.Equal(WorkPendingEnum.DoDeltaDownload, FulfillmentServiceUtils.CreateConnection().GetHasWork());
            Assert.Contains("POST /ClientServices/Client.svc/HasWork", LastRequest());

            // With this setting at 1, the connection built next uses the /SIT prefix.
            RegistryHelper.SaveSetting(k.ConfigKey.Debug_UseTestServerServices, 1);
            Assert.Equal(WorkPendingEnum.DoDeltaDownload, FulfillmentServiceUtils.CreateConnection().GetHasWork());
            Assert.Contains("POST /SIT/ClientServices/Client.svc/HasWork", LastRequest());
        }

        [Fact]
        public void SendLogStoresTheUploadOnTheServer()
        {
            var logs = Path.Combine(Data, "logs");
            // Counting before the upload lets the check below hold whatever earlier runs left; the
            // folder may not exist until the first upload.
            int before = Directory.Exists(logs) ? Directory.GetFiles(logs).Length : 0;

            var payload = Encoding.ASCII.GetBytes("log line one");
            FulfillmentServiceUtils.CreateConnection().SendLog(new MemoryStream(payload));

            // Taking the last file by name assumes the server names its stored uploads so that
            // they sort in upload order.
            var stored = Directory.GetFiles(logs).OrderBy(f => f).Last();
            Assert.Equal(before + 1, Directory.GetFiles(logs).Length);
            Assert.Contains("POST /ClientServices/Client.svc/Logging/SendLog", File.ReadAllText(Path.Combine(Data, "requests.log")));
            // Mono's client sends the MemoryStream serialized, its buffer in Base64.
            Assert.Contains(Convert.ToBase64String(payload), File.ReadAllText(stored));
        }

        [Fact]
        public void SetIdLinksBothRecordsAndResetsTheStatuses()
        {
            // The download record starts without a description, so SetId fills it from the
            // entitlement.
            var pair = new CombinedEntitlementDownload
            {
                EntitlementDTO = new EntitlementDTO { Description = "from entitlement", Status = EnumEntitlementStatus.Assigned, DownloadStatus = EnumDownloadStatus.Installed },
                DownloadDTO = new DigitalDownload()
            };
            // One call sets the ID and the PackageID of both records, copies the description and
            // resets both entitlement statuses to Unknown.
            pair.SetId(7);
            Assert.Equal(7, pair.EntitlementDTO.ID);
            Assert.Equal(7, pair.EntitlementDTO.PackageID);
            Assert.Equal(7, pair.DownloadDTO.DigitalDownloadID);
            Assert.Equal(7, pair.DownloadDTO.PackageID);
            Assert.Equal("from entitlement", pair.DownloadDTO.TorritixDescription);
            Assert.Equal(EnumEntitlementStatus.Unknown, pair.EntitlementDTO.Status);
            Assert.Equal(EnumDownloadStatus.Unknown, pair.EntitlementDTO.DownloadStatus);

            pair.DownloadDTO.TorritixDescription = "kept";
            // A second SetId leaves a description the download already has, so only an unset one
            // is filled.
            pair.SetId(8);
            Assert.Equal("kept", pair.DownloadDTO.TorritixDescription);
        }
    }
}
