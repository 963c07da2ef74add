// Stand-in for the cloud services' logic (see Program.cs): entitlements and downloads live in
// <data>/entitlements.xml (XmlSerializer list of CombinedEntitlementDownload), regional configs in
// <data>/config/<key>.xml, an optional fixed has-work answer in <data>/haswork.txt, package files in
// <data>/files; uploads go to <data>/logs, every request to <data>/requests.log, DAWS events to
// <data>/daws.log.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using Torritix.Core;
using Torritix.Entitlement.Service;
using Torritix.QUATAVIO.ClientServices.Contracts;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;

namespace Torritix.Stubs.CloudServer
{
    /// <summary>Package files named in the download locations (https://host/files/name).</summary>
    [ServiceContract]
    public interface IFileStore
    {
        [OperationContract]
        [WebGet(UriTemplate = "{name}")]
        Stream GetFile(string name);
    }

    /// <summary>The DAWS analytics receiver: GET LogEvent?et=..&amp;hmac=...</summary>
    [ServiceContract]
    public interface IDawsEvents
    {
        [OperationContract]
        [WebGet(UriTemplate = "LogEvent")]
        void LogEvent();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class CloudService : IDEEExternalServices, IDFEExternal, IClientSupport, ILoggingService, IFileStore, IDawsEvents, IDispatchMessageInspector
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<CombinedEntitlementDownload>));
        private readonly object _lock = new object();
        public string DataFolder { get; private set; }

        public CloudService(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
        }

        private string DataFile(string name) { return Path.Combine(DataFolder, name); }

        /// <summary>Entries added without ids (ID 0) get the next free one, linking both records.</summary>
        private List<CombinedEntitlementDownload> Load()
        {
            List<CombinedEntitlementDownload> items;
            using (var f = File.OpenRead(DataFile("entitlements.xml")))
                items = (List<CombinedEntitlementDownload>)Serializer.Deserialize(f);
            foreach (var item in items.Where(i => i.EntitlementDTO.ID == 0))
                item.SetId(items.Max(i => i.EntitlementDTO.ID) + 1);
            return items;
        }

        private void Save(List<CombinedEntitlementDownload> items)
        {
            using (var f = File.Create(DataFile("entitlements.xml")))
                Serializer.Serialize(f, items);
        }

        private void Append(string file, string line)
        {
            lock (_lock) File.AppendAllText(DataFile(file), DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        }

        public List<EntitlementDTO> GetEntitlements(string deviceID)
        {
            lock (_lock) return Load().Select(i => i.EntitlementDTO).ToList();
        }

        public bool UpdateDownloadStatus(string deviceID, int entitlementID, EnumDownloadStatus status)
        {
            lock (_lock)
            {
                var items = Load();
                var item = items.FirstOrDefault(i => i.EntitlementDTO.ID == entitlementID);
                if (item == null) return false;
                item.EntitlementDTO.DownloadStatus = status;
                Save(items);
                return true;
            }
        }

        /// <summary>Marks the download pending, so the next GetPendingDownloads hands it out.</summary>
        public EnumRequestStatus RequestDownload(string deviceID, int entitlementID)
        {
            if (!UpdateDownloadStatus(deviceID, entitlementID, EnumDownloadStatus.pending))
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            return EnumRequestStatus.Success;
        }

        public List<DigitalDownload> GetPendingDownloads(string ExternalID)
        {
            lock (_lock) return Load().Where(i => i.EntitlementDTO.DownloadStatus == EnumDownloadStatus.pending).Select(i => i.DownloadDTO).ToList();
        }

        /// <summary>The stored config XML, or an empty string when there is none for the key.</summary>
        public string GetRegionalConfig(string key)
        {
            string file = Path.Combine(DataFolder, "config", key + ".xml");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        /// <summary>haswork.txt when present; otherwise pending downloads mean a delta download.</summary>
        public WorkPendingEnum GetHasWork(string deviceID)
        {
            if (File.Exists(DataFile("haswork.txt")))
                return (WorkPendingEnum)Enum.Parse(typeof(WorkPendingEnum), File.ReadAllText(DataFile("haswork.txt")).Trim());
            return GetPendingDownloads(deviceID).Count > 0 ? WorkPendingEnum.DoDeltaDownload : WorkPendingEnum.DoNotCheckServer;
        }

        public void SendLog(Stream log)
        {
            Directory.CreateDirectory(DataFile("logs"));
            string file = Path.Combine(DataFile("logs"), "log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".bin");
            using (var f = File.Create(file)) log.CopyTo(f);
        }

        public Stream GetFile(string name)
        {
            string file = Path.Combine(DataFolder, "files", Path.GetFileName(name));
            // A CDN link carries the AuthGUID the services handed out with the download: one they do not list (any more) is refused.
            string auth = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["AuthGUID"];
            bool issued;
            lock (_lock) issued = auth == null || Load().Any(i => i.DownloadDTO.DownloadLocations.Any(l => l.EndsWith("AuthGUID=" + auth)));
            if (!issued)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                return null;
            }
            if (!File.Exists(file))
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                return null;
            }
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/octet-stream";
            return File.OpenRead(file);
        }

        /// <summary>
        /// Checks the hmac the sender computed: Base64(HMACSHA256(k.DawsSecretKey, "key=value|..."
        /// over the other parameters sorted by key)). A match is logged; a mismatch answers 403.
        /// </summary>
        public void LogEvent()
        {
            // Form decoding ('+' is a space), as the sender encodes.
            NameValueCollection q = HttpUtility.ParseQueryString(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Query);
            string signed = string.Join("|", q.AllKeys.Where(key => key.ToLower() != "hmac").OrderBy(key => key).Select(key => key + "=" + q[key]));
            string hmac;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(k.DawsSecretKey)))
                hmac = Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(signed)));
            if (hmac != q["hmac"])
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            else
                Append("daws.log", signed);
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            var http = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
            Uri uri = request.Headers.To;
            Append("requests.log", string.Format("{0} {1} {2} STP={3} Version={4}", http.Method, uri.AbsolutePath, uri.Query,
                http.Headers["X-Torritix-STP"], http.Headers["X-Torritix-CirrusClientVersion"]));
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }
}
