/*
 * Runs one worker thread that owns the download bookkeeping. Public calls and transport callbacks
 * only enqueue Event objects under a lock on _pendingEvents and signal _threadPing; the thread
 * then drains the queue and dispatches each event to its HandleEvent overload through Accept.
 * Initialize must run first: it stops any earlier thread, loads the concurrency limit, recovers
 * existing transfer jobs, queues a resume if any jobs are listed, and starts the thread.
 * _activeTransfers counts started jobs against _maxSimultaneousDownloads and is changed only by
 * code running on the worker thread.
 */
using Torritix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.NamedPipe;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.ClientFulfillmentService.DTOExtensions;
using static Torritix.Core.k;
using log4net;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public partial class DownloadManager : IDisposable, IDownloadEventHandler, IDownloadManager
    {
        //<---  this is how DownloadManager is instatiated
        public static IDownloadManager Instance { get { return Inner.Instance; } }
        /// <summary>
        /// The nested class delays construction until Instance is first read. The constructor does
        /// nothing, so Initialize has to be called separately.
        /// </summary>
        private DownloadManager() { }
        private class Inner { internal static readonly DownloadManager Instance = new DownloadManager(); }

        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// The list lives on the shared State object, so State.Default.Save persists it.
        /// </summary>
        private static DownloadListWrapper Downloads { get { return State.Default.Downloads; } set { State.Default.Downloads = value; } }
        /// <summary>
        /// Several Set calls made before the thread waits collapse into a single wake-up. That is
        /// enough, because each wake-up drains the whole queue.
        /// </summary>
        private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);
        private readonly Queue<Event> _pendingEvents = new Queue<Event>();   // Queue of objects that are all Events
        /// <summary>
        /// Only the worker thread touches this queue, so it needs no lock.
        /// </summary>
        private readonly Queue<Event> _requeueEvents = new Queue<Event>();   // Queue of objects that are all Events
        private Thread _thread;
        private bool _threadIsRunning;
        private int _activeTransfers;
        private int _maxSimultaneousDownloads;
        private MsBitsWrapper _msBitsManager;

        public event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;
        public event EventHandler<OnDownloadStartedEventArgs> DownloadStarted;

        /// <summary>
        /// Main Work thread loop.
        /// </summary>
        private void WorkingThread()
        {
            _threadIsRunning = true;

            // Recovered jobs that are already Acknowledged are queued as completion events before
            // the loop starts, so they finish on this thread.
            foreach (var item in Downloads.WorkingList)
            {
                if (GenericDownloadState.Acknowledged == item.State)
                    OnDownloadAcknowledged(item);
            }

            while (_threadIsRunning)
            {
                _threadPing.WaitOne();

                // While the user's choice is anything other than Continue, wake-ups are used up
                // without draining, and queued events wait for a later ping.
                if (Controller.Instance.UserDlChoice != UserDownloadChoice.Continue)
                {
                    continue;
                }

                while (true)
                {
                    Event iEvent;
                    lock (_pendingEvents)
                    {
                        if (_pendingEvents.Count > 0)
                        {
                            iEvent = _pendingEvents.Dequeue();
                            // A null entry is skipped; continue goes straight back to dequeue the
                            // next event.
                            if (iEvent == null)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            break;  // break out of pending message while loop
                        }
                    }

                    // Handlers run outside the lock, so they can enqueue events (for example
                    // ResumeAll) that are processed in this same drain.
                    try
                    {
                        iEvent.Accept(this);
                    }
                    catch (Exception e)
                    {
                        Log.Fatal("Exception in WorkingThread", e);
                    }
                }

                // Deferred events go back only after the queue is empty, so a handler that
                // requeues its event does not spin on it within a single pass.
                while (_requeueEvents.Count > 0)
                {
                    lock (_pendingEvents)
                    {
                        _pendingEvents.Enqueue(_requeueEvents.Dequeue());
                    }
                }

                // State is saved after every wake-up that was processed, even when no event
                // changed anything.
                State.Default.Save();
            }//while (_threadIsRunning)
        }

        private void ResumeIfPossible(IDownloadObject item)
        {
            ResumeDownload(item, true);
        }

        private void ResumeDownload(IDownloadObject item, bool checkLimit)
        {
            // Only Pending jobs start. With checkLimit, a limit of 2 and 2 active transfers, the
            // job stays Pending until a completion, error or cancel frees a slot.
            if (item.State != GenericDownloadState.Pending) return;

            if (checkLimit && _activeTransfers >= _maxSimultaneousDownloads)
            {
                return;
            }

            // The counter goes up before Resume, and each terminal handler decrements it once.
            _activeTransfers++;
            item.Resume();
            // Only visible jobs raise DownloadStarted.
            if (item.Visible) InvokeOnDownloadStarted(item);
        }

        private void InvokeOnDownloadStarted(IDownloadObject obj)
        {
            // Copying the delegate first means an unsubscribe on another thread cannot null it
            // between the check and the call.
            var handler = DownloadStarted;
            if (handler != null) handler(this, new OnDownloadStartedEventArgs(obj));
        }

        private void InvokeOnDownloadCompleted(IDownloadObject obj)
        {
            var handler = DownloadCompleted;
            if (handler != null) handler(this, new OnDownloadCompletedEventArgs(obj));
        }
        public int PendingEventsCount
        {
            get
            {
                lock (_pendingEvents)
                {
                    return _pendingEvents.Count();
                }
            }
        }

        public int WorkingDownloadsCount
        {
            get
            {
                lock (Downloads)
                {
                    // WorkingList returns a copy, so this count is a snapshot.
                    return Downloads.WorkingList.Count();
                }
            }
        }

        public int MaxSimultaneousDownloads
        {
            set
            {
                if (value == _maxSimultaneousDownloads) return;
                // When the limit is raised, waiting jobs are started through the queue once the new
                // value is stored. A value of zero or less is stored as 1.
                bool raised = value > _maxSimultaneousDownloads;
                // Example: raising the limit from 1 to 3 queues a non-forced resume. Lowering it
                // from 3 to 1 stops nothing; new jobs just wait until the active count falls below
                // 1.
                _maxSimultaneousDownloads = (value > 0) ? value : 1;
                if (raised) ResumeAll(false);
            }
        }

        public void Initialize()
        {
            // Dispose stops any thread left from an earlier call, so calling Initialize twice does
            // not leave two workers running.
            Dispose();

            if (Downloads == null) Downloads = new DownloadListWrapper();
            // A missing setting defaults to "1". The value is assigned directly, so the setter's
            // clamp and resume do not apply, and a non-numeric value makes short.Parse throw.
            _maxSimultaneousDownloads = short.Parse(Controller.Instance.GetAppSetting(ConfigKey.MaxSimultaneousDownloads, "1"));

            // Recovery runs only once per process, because _msBitsManager is kept across Dispose.
            if (_msBitsManager == null)
            {
                _msBitsManager = new MsBitsWrapper();
                var listRestoreItems = _msBitsManager.Initialize(this);
                Downloads.AddRecoveredItems(listRestoreItems);
            }

            if (Downloads.WorkingList.Count > 0) ResumeAll(false);

            _thread = new Thread(WorkingThread);
            _thread.Start();
        }

        public bool Initialized
        {
            // True from Initialize until Dispose clears the thread.
            get { return (_thread != null); }
        }

        public void Dispose()
        {
            Log.Debug("DownloadManager.Dispose()");
            if (_thread != null)
            {
                _threadIsRunning = false;
                PingWorkingThread();
                // Waits up to ten seconds for the loop to notice the flag, then aborts the thread.
                if (!_thread.Join(TimeSpan.FromSeconds(10)) )
                    _thread.Abort();
                _thread = null;
            }
        }

        /// <summary>
        /// Only queues the request. Validation and job creation happen later on the worker thread.
        /// </summary>
        public void Download(DigitalDownload dd)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventAddDigitalDownload(dd));
            }
            PingWorkingThread();
        }

        public void PauseAll()
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventPauseAll());
            }
            PingWorkingThread();
        }

        public void ResumeAll(bool forceStopped)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventResumeAll(forceStopped));
            }
            PingWorkingThread();
        }

        public void PingWorkingThread()
        {
            _threadPing.Set();
        }

        /// <summary>
        /// Iterates over a copy, so removing inside the loop is allowed. Every job with this DId is
        /// dropped from the live map, but its saved record stays.
        /// </summary>
        public static void RemoveDownloadFromMap(long downloadId)
        {
            foreach (var item in Downloads.WorkingList)
            {
                if (downloadId == item.DId)
                    Downloads.Remove(item);
            }
        }

        /// <summary>
        /// Each matching job gets a cancel event queued; the actual deletion and removal happen
        /// when the worker handles that event.
        /// </summary>
        public void CancelDownload(long packageId)
        {
            foreach (var item in Downloads.WorkingList)
            {
                if (item.PId == packageId)
                    OnDownloadCancelled(item);
            }
        }

        /// <summary>
        /// Several transfer states map to one UI state: Queued, Connecting and Pending all show as
        /// Pending. Transferred and Cancelled throw, and unknown values throw after being logged as
        /// fatal.
        /// </summary>
        public static EntitlementUiState ConvertDownloadStatusToUiStatus(GenericDownloadState jobState)
        {
            switch (jobState)
            {
                case GenericDownloadState.Queued:
                case GenericDownloadState.Connecting:
                case GenericDownloadState.Pending:
                    return EntitlementUiState.Pending;
                case GenericDownloadState.Transferring:
                    return EntitlementUiState.Downloading;
                case GenericDownloadState.Stopped:
                    return EntitlementUiState.Paused;
                case GenericDownloadState.Error:
                    return EntitlementUiState.Error;
                case GenericDownloadState.TemporaryError:
                    return EntitlementUiState.TemporaryError;
                case GenericDownloadState.Acknowledged:
                    return EntitlementUiState.Acknowledged;
                case GenericDownloadState.Transferred:
                case GenericDownloadState.Cancelled:
                    throw new ArgumentException("We should not invoke callbacks for these states");
                default:
                    Log.FatalFormat("Unknown Job state in MsBitsWrapper.ConvertDownloadStatusToUiStatus: {0}", jobState);
                    throw new ArgumentException(string.Format("GenericDownloadState.{0} is unknown state!", jobState));
            }
        }
    }
}
