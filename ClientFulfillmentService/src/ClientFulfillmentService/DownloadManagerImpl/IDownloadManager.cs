/*
 * Declares the download manager contract, the error and state enums that download objects report
 * in, and an event handler interface with one HandleEvent overload for each event type. A manager
 * is set up with Initialize, gets work through Download, pauses or resumes everything in bulk, and
 * raises events when a download starts or completes.
 */
namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public interface IDownloadManager
    {
        int PendingEventsCount { get; }
        int WorkingDownloadsCount { get; }

        int MaxSimultaneousDownloads { set; }

        bool Initialized { get; }

        event System.EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;

        event System.EventHandler<OnDownloadStartedEventArgs> DownloadStarted;

        void Initialize();

        void Dispose();

        void Download(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd);

        void PauseAll();

        void ResumeAll(bool forceStopped);

        void PingWorkingThread();

        void CancelDownload(long packageId);
    }

    public enum DownloadErrorType
    {
        None = 0,
        Http403,
        RetryTimeout,
        Unknown
    }

    /// <summary>
    /// MsBitsWrapper.GetGenericState maps BITS job states onto this enum. Unknown and Pending have
    /// no BITS counterpart and are set by the service's own code.
    /// </summary>
    public enum GenericDownloadState
    {
        Unknown = 0,
        Queued,
        Connecting,
        Transferring,
        Stopped,
        Pending,
        Error,
        TemporaryError,
        Transferred,
        Acknowledged,
        Cancelled
    }

    public interface IDownloadEventHandler
    {
        void HandleEvent(EventAddDigitalDownload evt);
        void HandleEvent(EventCompleted evt);
        void HandleEvent(EventUpdated evt);
        void HandleEvent(EventTemporaryError evt);
        void HandleEvent(EventError evt);
        void HandleEvent(EventPauseAll evt);
        void HandleEvent(EventResumeAll evt);
        void HandleEvent(EventCancelled evt);
    }
}
