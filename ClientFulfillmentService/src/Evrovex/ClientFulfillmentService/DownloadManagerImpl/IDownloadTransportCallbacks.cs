/*
 * Callbacks that a download transport raises about an item: a temporary error, an acknowledgment,
 * a failure with a message, or an update.
 */
namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public interface IDownloadTransportCallbacks
    {
        void OnDownloadTemporaryError(IDownloadObject item);
        void OnDownloadAcknowledged(IDownloadObject item);
        void OnDownloadFailed(IDownloadObject item, string message);
        void OnDownloadUpdated(IDownloadObject item);
    }
}
