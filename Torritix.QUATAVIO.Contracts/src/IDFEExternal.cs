namespace Torritix.QUATAVIO.DigitalFulfillment.Contracts
{
    using System.Collections.Generic;//for List
    using System.ServiceModel;//WCF Service attributes
    using System.ServiceModel.Web;

    /// <summary>
    /// WCF Service for Digital Fulfillment External Delivery; the same operation as IDFEExternal2.
    /// </summary>
    [ServiceContract(Namespace = "http://www.torritix.com/DFE")]
    public interface IDFEExternal
    {
        /// <summary>Gets the pending downloads.</summary>
        /// <param name="ExternalID">The external ID.</param>
        /// <returns>The list of pending downloads.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "PendingDownloads")]
        List<DigitalDownload> GetPendingDownloads(string ExternalID);
    }
}
