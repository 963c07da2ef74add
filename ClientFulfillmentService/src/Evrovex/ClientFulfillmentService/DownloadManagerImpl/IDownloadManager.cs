/*
 * Contract for a download manager that is initialized, given digital downloads to fetch, paused or
 * resumed as a whole, and disposed. It reports finished downloads through DownloadCompleted and
 * exposes a pending event count and a settable concurrency limit.
 */
using System;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public interface IDownloadManager
    {
        int PendingEventsCount { get; }
        int MaxSimultaneousDownloads { set; }

        /// <summary>
        /// Becomes true once IDownloadManager is initialized
        /// </summary>
        bool Initialized { get; }

        event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;

        void Initialize();
        void Dispose();
        void Download(DigitalDownload dd);
        void PauseAll();
        void ResumeAll(bool forceStopped);

        void PingWorkingThread();
    }
}
