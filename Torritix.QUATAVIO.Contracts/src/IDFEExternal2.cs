namespace Torritix.QUATAVIO.DigitalFulfillment.Contracts
{
    using System;
    using System.Collections.Generic;//for List
    using System.ServiceModel;//WCF Service attributes
    using System.ServiceModel.Web;
    using System.Runtime.Serialization;//Attributes required for WCF serialization

    /// <summary>
    /// WCF Service for Digital Fulfillment External Delivery to Server System
    /// </summary>
    [ServiceContract(Namespace = "http://www.torritix.com/DFE")]
    public interface IDFEExternal2
    {
        /// <summary>Gets the pending downloads.</summary>
        /// <param name="ExternalID">The external ID.</param>
        /// <returns>The list of pending downloads.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "PendingDownloads")]
        List<DigitalDownload> GetPendingDownloads(string ExternalID);
    }
}
