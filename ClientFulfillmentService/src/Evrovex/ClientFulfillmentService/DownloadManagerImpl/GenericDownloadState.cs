/*
 * Lifecycle states a download can report, from queued and transferring through errors to
 * transferred, acknowledged or cancelled.
 */
namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public enum GenericDownloadState
    {
        Unknown = 0,
        Queued = 1,
        Connecting = 2,
        Transferring = 3,
        Stopped = 4,
        Pending = 5,
        Error = 6,
        TemporaryError = 7,
        Transferred = 8,
        Acknowledged = 9,
        Cancelled = 10
    }
}
