/*
 * Builds an event that records a download object's full entitlement state once, at construction,
 * and hands the object to the base event.
 */
using Torritix.Evrovex.ClientFulfillmentService.NetworkTransport;
using Torritix.Evrovex.ContentDownloadManager;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public class EventUpdated : EventFromNetworkTransport
    {
        public EntitlementState State { get; private set; }

        public EventUpdated(IDownloadObject dob) : base(dob)
        {
            State = dob.GetFullState();
        }
    }
}
