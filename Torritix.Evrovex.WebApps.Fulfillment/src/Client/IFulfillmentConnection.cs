/*
 * Abstraction over the remote entitlement, fulfillment, logging and client-support services. No
 * method takes a device ID, because the implementation supplies it. SetFakeFulfillmentConnection
 * can substitute any implementation.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Torritix.QUATAVIO.Entitlement.Contracts;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;
using Torritix.QUATAVIO.ClientServices.Contracts;

namespace Torritix.Evrovex.WebApps.Fulfillment.Client
{
    public interface IFulfillmentConnection
    {
        List<EntitlementDTO> GetEntitlements();
        EnumRequestStatus RequestDownload(int entitlementID);
        bool UpdateDownloadStatus(int entitlementID, EnumDownloadStatus status);

        List<DigitalDownload> GetPendingDownloads();

        void SendLog(Stream log);

        AppConfig GetAppConfig();
        WorkPendingEnum GetHasWork();
    }
}
