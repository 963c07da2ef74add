/*
 * Handles each kind of download event through its own overload: added downloads, updates,
 * completion, temporary and final errors, and global pause or resume.
 */
namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public interface IDownloadEventHandler
    {
        void HandleEvent(EventAddDigitalDownload evt);
        void HandleEvent(EventCompleted evt);
        void HandleEvent(EventUpdated evt);
        void HandleEvent(EventTemporaryError evt);
        void HandleEvent(EventError evt);
        void HandleEvent(EventPauseAll evt);
        void HandleEvent(EventResumeAll evt);
    }
}
