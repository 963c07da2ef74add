/*
 * Turns each transfer-layer callback into an Event queued under the _pendingEvents lock, then
 * wakes the worker thread, so callers never run the handlers themselves. Any thread can call these
 * methods; the handling happens in queue order on the worker thread.
 */
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.ClientFulfillmentService.DTOExtensions;
using Torritix.Core;
using Torritix.NamedPipe;
using log4net;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public partial class DownloadManager : IDownloadTransportCallbacks
    {
        public void OnDownloadTemporaryError(IDownloadObject item)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventTemporaryError(item));
            }
            PingWorkingThread();
        }

        /// <summary>
        /// Also called by the worker thread at startup for recovered jobs that are already
        /// Acknowledged. Despite the name, it queues a completion event.
        /// </summary>
        public void OnDownloadAcknowledged(IDownloadObject item)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventCompleted(item));
            }
            PingWorkingThread();
        }

        public void OnDownloadFailed(IDownloadObject item, string message)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventError(item, message));
            }
            PingWorkingThread();
        }

        public void OnDownloadUpdated(IDownloadObject item)
        {
            lock (_pendingEvents)
            {
                // The state snapshot is taken here, while the lock is held, not when the event is
                // handled.
                _pendingEvents.Enqueue(new EventUpdated(item));
            }
            PingWorkingThread();
        }

        public void OnDownloadCancelled(IDownloadObject item)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventCancelled(item));
            }
            PingWorkingThread();
        }
    }
}
