namespace Torritix.QUATAVIO.Entitlement.Contracts
{
    using System.Collections.Generic;//for List
    using System.ServiceModel;//WCF Service attributes
    using System.ServiceModel.Web;
    using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
    using Torritix.QUATAVIO.Entitlement.Contracts.Models;

    /// <summary>
    /// WCF Service for the Digital Entitlement Engine: the device's entitlements and their download
    /// status. The device id goes in the body; other parameters go in the query string.
    /// </summary>
    [ServiceContract(Namespace = "http://www.torritix.com/DEE")]
    public interface IDEEExternalServices
    {
        /// <summary>Gets the entitlements of a device.</summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Entitlements")]
        List<EntitlementDTO> GetEntitlements(string deviceID);

        /// <summary>Stores the download status of one entitlement of the device.</summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "DownloadStatus?entitlementID={entitlementID}&status={status}")]
        bool UpdateDownloadStatus(string deviceID, int entitlementID, EnumDownloadStatus status);

        /// <summary>Asks for (another) download of one entitlement of the device.</summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "RequestDownload?entitlementID={entitlementID}")]
        EnumRequestStatus RequestDownload(string deviceID, int entitlementID);
    }
}
