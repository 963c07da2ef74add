/*
 * Implements IFulfillmentConnection by forwarding each call to one of four WCF channels, which are
 * set through properties after construction. Where a service contract takes a device ID, the ID
 * given to the constructor is added. Each call opens an OperationContextScope on its channel for
 * the length of the call. GetAppConfig fetches a regional config string through the client channel
 * and parses it with FulfillmentServiceUtils.GetAppConfigFromXml.
 */
using System.Collections.Generic;
using System.IO;
using Torritix.QUATAVIO.Entitlement.Contracts;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;
using log4net;
using System.ServiceModel;
using Torritix.QUATAVIO.ClientServices.Contracts;
using Torritix.Core;

namespace Torritix.Evrovex.WebApps.Fulfillment.Client
{
    public class TorritixItServicesConnection : IFulfillmentConnection
    {

        private static readonly ILog Log = Torritix.Core.Logging.GetWinServiceLogger();

        /// <summary>
        /// All four channels must be set before use, and each must also be an IContextChannel for
        /// the scope cast; a null channel makes the call fail.
        /// </summary>
        public IDEEExternalServices EntitlementChannel { get; set; }
        public IDFEExternal FulfillmentChannel { get; set; }
        public IClientSupport ClientChannel { get; set; }
        public ILoggingService LoggingChannel { get; set; }

        /// <summary>
        /// Sent with every entitlement and pending-download request; GetHasWork sends an empty
        /// string instead.
        /// </summary>
        private readonly string _deviceID;

        public TorritixItServicesConnection(string deviceID)
        {
            _deviceID = deviceID;
        }

        #region DEE Methods

        public List<EntitlementDTO> GetEntitlements()
        {
            // The scope makes this channel's context current during the call and restores the
            // previous one when disposed, so it closes before the caller uses the returned list.
            using (new OperationContextScope((IContextChannel)(EntitlementChannel)))
            {
                return EntitlementChannel.GetEntitlements(_deviceID);
            }
        }

        public bool UpdateDownloadStatus(int entitlementID, EnumDownloadStatus status)
        {
            using (new OperationContextScope((IContextChannel)(EntitlementChannel)))
            {
            return EntitlementChannel.UpdateDownloadStatus(_deviceID, entitlementID, status);
        }
        }

        public EnumRequestStatus RequestDownload(int entitlementID)
        {
            using (new OperationContextScope((IContextChannel)(EntitlementChannel)))
            {
                return EntitlementChannel.RequestDownload(_deviceID, entitlementID);
            }
        }
        #endregion

        #region DFE Methods

        public List<DigitalDownload> GetPendingDownloads()
        {
            using (new OperationContextScope((IContextChannel)(FulfillmentChannel)))
            {
                return FulfillmentChannel.GetPendingDownloads(_deviceID);
            }
        }

        #endregion

        #region Logging Service Methods

        public void SendLog(Stream log)
        {

            using (new OperationContextScope((IContextChannel)(LoggingChannel)))
            { 
                LoggingChannel.SendLog(log);
            }

        }
        #endregion

        #region Configuration Service Methods

        /// <summary>
        /// get the App Config from the DATA services
        /// </summary>
        /// <returns></returns>
        public AppConfig GetAppConfig()
        {
            // Returns null when the service replies with null or an empty string.
            return FulfillmentServiceUtils.GetAppConfigFromXml(GetAppConfigString());
        }

        private string GetAppConfigString()
        {
            
            using (new OperationContextScope((IContextChannel)(ClientChannel)))
            {
                // The config is always requested under the fixed key '_upgradePath2'.
                Log.InfoFormat("Getting configuration for '{0}'.", "_upgradePath2");
                string str = ClientChannel.GetRegionalConfig("_upgradePath2");
                // The raw reply is logged at debug level before parsing.
                Log.DebugFormat("\n{0}\n", str);
                return str;
            }
        }

        #endregion

        #region IClientSupport Methos

        public WorkPendingEnum GetHasWork()
        {
            using (new OperationContextScope((IContextChannel)(ClientChannel)))
            {
                
                return ClientChannel.GetHasWork(string.Empty);
            }
        }

        #endregion

    }
}
