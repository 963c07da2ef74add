/*
 * Data contract that GetAppConfigFromXml fills through DataContractSerializer, so each DataMember
 * name must match an element in the service's XML. It holds two polling values, a version, a URL,
 * a hash and a crash-upload flag.
 */
using System.Runtime.Serialization;

namespace Torritix.Evrovex.WebApps.Fulfillment.Client
{
    [DataContract]
    public class AppConfig
    {
        [DataMember]
        public int FastPollingFrequencyMin { get; set; }

        [DataMember]
        public int SlowPollingFrequencyMin { get; set; }

        [DataMember]
        public string AppVersion { get; set; }

        [DataMember]
        public string AppUrl { get; set; }

        [DataMember]
        public string AppHash { get; set; }

        [DataMember]
        public bool UploadCrash { get; set; }
    }
}
