namespace Torritix.QUATAVIO.ClientServices.Contracts
{
    using System.IO;
    using System.ServiceModel;//WCF Service attributes
    using System.ServiceModel.Web;
    using System.Runtime.Serialization;//Attributes required for WCF serialization

    /// <summary>
    /// WCF Service for client support: regional configuration and whether there is work.
    /// </summary>
    [ServiceContract(Namespace = "http://www.torritix.com/ClientServices")]
    public interface IClientSupport
    {
        /// <summary>Gets the configuration XML stored under a key.</summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "RegionalConfig")]
        string GetRegionalConfig(string key);

        /// <summary>Tells the client what work waits for it.</summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "HasWork")]
        WorkPendingEnum GetHasWork(string deviceID);
    }

    /// <summary>WCF Service that takes the client's log uploads.</summary>
    [ServiceContract(Namespace = "http://www.torritix.com/ClientServices")]
    public interface ILoggingService
    {
        /// <summary>Stores an uploaded log.</summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SendLog")]
        void SendLog(Stream log);
    }

    /// <summary>What the client should do on this poll.</summary>
    [DataContract(Namespace = "http://www.torritix.com/ClientServices")]
    public enum WorkPendingEnum
    {
        [EnumMember] DoNotCheckServer,
        [EnumMember] AddEntitlement,
        [EnumMember] DoDeltaDownload,
        [EnumMember] ForceFullDownloadAndInstall
    }
}
