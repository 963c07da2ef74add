/*
 * Turns download requests and transport callbacks into event objects and processes them in order
 * on one worker thread. Each event reaches the matching HandleEvent overload through Event.Accept.
 * Public commands and callbacks only enqueue under a lock on _pendingEvents and signal the thread.
 * The handlers create BITS jobs and keep _activeTransfers within the simultaneous download limit.
 * They report status through Controller and queue a ResumeAll whenever a slot frees. The job list
 * lives in State.Default.Downloads and is saved after each batch. The single instance comes from
 * Instance, and Initialize must run before events are handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Torritix.Evrovex.ClientFulfillmentService.DTOExtensions;
using Torritix.Evrovex.Core;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using log4net;
using Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl;
using Torritix.Evrovex.NamedPipe;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
	public class DownloadManager : IDisposable, IDownloadEventHandler, IDownloadManager, IDownloadTransportCallbacks
	{
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// As an AutoResetEvent, it releases one wait and then resets. Several pings before the
        /// thread waits collapse into one wake-up, which is enough because each wake-up drains the
        /// whole queue.
        /// </summary>
        private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);
        private Thread _thread;
        private bool _threadIsRunning;
        /// <summary>
        /// Filled from any thread under a lock on itself and dequeued only by WorkingThread.
        /// </summary>
        private readonly Queue<Event> _pendingEvents = new Queue<Event>();
        /// <summary>
        /// Holds add requests whose entitlement is not enabled yet. It is used without a lock and
        /// moved back into _pendingEvents at the end of each drain.
        /// </summary>
        private readonly Queue<Event> _requeueEvents = new Queue<Event>();

        /// <summary>
        /// Number of jobs started by ResumeDownload and not yet released by completion, error or
        /// pause. It is compared with _maxSimultaneousDownloads before more jobs are started.
        /// </summary>
        private int _activeTransfers;
        private int _maxSimultaneousDownloads;

        private MsBitsWrapper _msBitsManager;

        /// <summary>
        /// Shared with the persisted state, so this list is what State.Default.Save writes.
        /// </summary>
        private static DownloadListWrapper Downloads
        {
            get { return State.Default.Downloads; }
            set { State.Default.Downloads = value; }
        }

        private void WorkingThread()
        {
            _threadIsRunning = true;
            // Before the first wait, completion events are queued again for jobs already
            // Acknowledged. The completion handler then raises DownloadCompleted for them and
            // frees their slot.
            var jobs = Downloads.WorkingList;
            foreach (var itm in jobs)
            {
                if (GenericDownloadState.Acknowledged == itm.State)
                    OnDownloadAcknowledged(itm); //re-process the acknowledge request
            }

            while (_threadIsRunning) //the thread runs forever (or until service is stopped)
            {
                _threadPing.WaitOne(); // We are waiting for someone to call for processes to run - calls PingWorkingThread(), which sets _threadPing (AutoResetEvent) to allow anything that was waiting on it to continue.

                // Until the user has accepted downloads, wake-ups are ignored and the queue is
                // left as it is for a later ping.
                if (Controller.Instance.UserDlChoice != UserDownloadChoice.Accepted) continue;

                Event e;
                // The lock is held only while dequeuing, so handlers can queue follow-up events
                // such as ResumeAll or OnDownloadFailed, and those are handled in this same drain.
                while (true)
                {
                    lock (_pendingEvents)
                    {
                        if (_pendingEvents.Count > 0)
                        {
                            e = _pendingEvents.Dequeue();
                            if (null == e)
                                continue;
                        }
                        else
                        {
                            break;
                        }
                    }

                    try
                    {
                        // An exception from a handler is logged, and the drain goes on with the
                        // next event.
                        e.Accept(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal("Exception in WorkingThread", ex);
                    }
                }

                // Deferred add requests go back only after the drain ends. Requeued inside it, a
                // disabled entitlement would be retried endlessly in one pass. They are retried on
                // the next wake-up.
                while (_requeueEvents.Count > 0)
                {
                    lock (_pendingEvents)
                    {
                        _pendingEvents.Enqueue(_requeueEvents.Dequeue());
                    }
                }

                //Whenever download state changes, log it to file
                State.Default.Save();
            }
        }

        private void ResumeIfPossible(IDownloadObject item)
        {
            ResumeDownload(item, true);
        }

        /// <summary>
        /// Both paths are normalized first, so .. segments are resolved, and the comparison ignores
        /// case. The trailing separator makes only whole folder names match: with folder
        /// C:\dl\game, C:\dl\game\a.exe passes but C:\dl\games\a.exe fails.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            var fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullFolder += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        // 1) even if the method name specifies only Resume - it also starts download"
        // 2) checkLimit is true only in ResumeIfPossible call
        private void ResumeDownload(IDownloadObject item, bool checkLimit)
        {
            // Only Pending jobs start. The slot is counted before Resume, so with a limit of 2 and
            // two active transfers a third Pending job waits when checkLimit is true.
            if (item.State != GenericDownloadState.Pending)
                return;

            if (checkLimit)
            {
                if (_activeTransfers >= _maxSimultaneousDownloads)
                    return;
            }

            _activeTransfers++;
            item.Resume();

            if (item.Visible)
            {
                Log.InfoFormat("Attempting to download DID:{0}-PID:{1}, {2}", item.LinkedDD.DigitalDownloadID, item.LinkedDD.PackageID, item.LinkedDD.TorritixDescription);
                Log.InfoFormat("...from {0}", item.Url);
            }
        }

        /// <summary>
        /// The delegate is copied first, so an unsubscribe between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        private void InvokeOnDownloadCompleted(IDownloadObject obj)
        {
            EventHandler<OnDownloadCompletedEventArgs> handler = DownloadCompleted;
            if (handler != null)
                handler(this, new OnDownloadCompletedEventArgs(obj));
        }

        public int PendingEventsCount
        {
            get { lock (_pendingEvents) { return _pendingEvents.Count; } }
        }

        public event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;

        public int MaxSimultaneousDownloads
        {
            set { 
                if (value != _maxSimultaneousDownloads) 
                {
                    // Raising the limit queues a resume so the extra slots get used. The new value
                    // is stored before that resume is queued. Zero or negative values are
                    // clamped to 1.
                    var raised = value > _maxSimultaneousDownloads;
                    _maxSimultaneousDownloads = (value > 0) ? value : 1;
                    
                    if (raised)
                        ResumeAll(false);
                } 
            }
        }

		public void Initialize()
		{
            // Stops a worker left by an earlier Initialize, so calling it again does not start a
            // second thread on the same queue.
            Dispose();

            if (Downloads == null) 
                Downloads = new DownloadListWrapper();

            // Parsed as a short, so a value that is not a whole number in short range makes
            // Initialize throw.
            _maxSimultaneousDownloads = short.Parse(Controller.Instance.GetAppSetting("MaxSimultaneousDownloads", "1"));

            // The BITS wrapper is created only once; its recovered jobs are attached to the
            // persisted list before any resume is queued.
            if (_msBitsManager == null)
            {
                _msBitsManager = new MsBitsWrapper();
                var recoveredList = _msBitsManager.Initialize(this);
                Downloads.AddRecoveredItems(recoveredList);
            }

            // This ping leaves the event set, so the new thread's first WaitOne returns at once
            // and handles the queued resume.
            if (Downloads.WorkingList.Count > 0)
                ResumeAll(false);

            _thread = new Thread(WorkingThread);
            _thread.Start();
        }

        public bool Initialized
        {
            get { return null != _thread; }
        }

        public void Dispose() // IDisposable
        {
            Log.Debug("DownloadManager.Dispose()");
            if (null == _thread)
                return;

            // Clearing the flag and pinging lets the worker leave WaitOne, finish the current
            // drain and save, then exit. If it is still running after 10 seconds it is aborted.
            _threadIsRunning = false;

            // Trigger thread before joining: to ensure any wait call inside will
            // return, and thus thread shortly after completely exits.
            PingWorkingThread();

            if (!_thread.Join(TimeSpan.FromSeconds(10)))
                _thread.Abort();

            _thread = null;
        }

        /// <summary>
        /// Only queues the request; validation and job creation happen in the
        /// EventAddDigitalDownload handler on the worker thread.
        /// </summary>
        public void Download(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventAddDigitalDownload(dd));

            PingWorkingThread();
        }

        public void PauseAll()
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventPauseAll());

            PingWorkingThread();
        }

        public void ResumeAll(bool forceStopped)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventResumeAll(forceStopped));

            PingWorkingThread();
        }

        public void PingWorkingThread()
        {
            _threadPing.Set();
        }

        /// <summary>
        /// Removes download object which downloadId came from CANCEL message.
        /// </summary>
        public static void RemoveDownloadFromMap(long downloadId)
        {
            // WorkingList is a copy, so removal inside the loop is allowed; every live job with
            // this download ID is removed.
            foreach (var download in Downloads.WorkingList)
            {
                if (downloadId == download.DId)
                    Downloads.Remove(download);
            }
        }

		/// <summary>
		/// Private, so the only instance is the one built by Inner.
		/// </summary>
		private DownloadManager(){}
		public static IDownloadManager Instance
		{
            get { return Inner.Instance; }
		}

        /// <summary>
        /// Transport callbacks queue events just as the public commands do, so handler logic runs
        /// on the worker thread, not on the caller's.
        /// </summary>
        public void OnDownloadTemporaryError(IDownloadObject item)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventTemporaryError(item));
        
            PingWorkingThread();
        }

		public void OnDownloadAcknowledged(IDownloadObject item)
		{
		    lock (_pendingEvents)
		        _pendingEvents.Enqueue(new EventCompleted(item));

            PingWorkingThread();
		}

		public void OnDownloadFailed(IDownloadObject item, string message)
		{
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventError(item, message));

            PingWorkingThread();
		}

		public void OnDownloadUpdated(IDownloadObject item)
		{
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventUpdated(item));

            PingWorkingThread();
		}
        /// <summary>
        /// Transferred and Cancelled are rejected with ArgumentException. A value outside the
        /// listed cases is logged and rejected too.
        /// </summary>
        public static EntitlementUiState ConvertDownloadStatusToUiStatus(GenericDownloadState jobState)
        {
            switch (jobState)
            {
                case GenericDownloadState.Queued:
                case GenericDownloadState.Connecting:
                case GenericDownloadState.Pending:
                    return EntitlementUiState.Downloading;

                case GenericDownloadState.Transferring:
                    // A job still transferring is in progress, so it maps to Downloading.
                    return EntitlementUiState.Downloading;

                case GenericDownloadState.Stopped:
                    return EntitlementUiState.Paused;

                case GenericDownloadState.Error:
                    return EntitlementUiState.Error;

                case GenericDownloadState.TemporaryError:
                    return EntitlementUiState.RetryTimeout;

                case GenericDownloadState.Acknowledged:
                    return EntitlementUiState.Installed;

                case GenericDownloadState.Transferred:
                case GenericDownloadState.Cancelled:
                    throw new ArgumentException("We should not invoke callbacks for these states");

                default:
                    Log.FatalFormat("Unknown Job state in MsBitsWrapper.ConvertDownloadStatusToUiStatus: {0}", jobState);
                    throw new ArgumentException(string.Format("GenericDownloadState.{0} is unknown state!", jobState));
            }
        }


		#region Process Events from Network Transport (implements IDownloadEventHandler)

		void IDownloadEventHandler.HandleEvent(EventAddDigitalDownload evt)
		{
		    var dd = evt.DigitalDownload;

		    // Disabled entitlements are parked and retried after the current drain rather than
		    // dropped.
		    if (!Controller.Instance.IsEntitlementEnabled(dd))
		    {
		        _requeueEvents.Enqueue(evt);
		        return;
		    }

		    Log.InfoFormat("Adding DID:{0}-PID:{1}, {2} to Download Manager.", dd.DigitalDownloadID,
		                   dd.PackageID, dd.TorritixDescription);
		    Log.DebugFormat("    IDownloadEventHandler->EventAddDigitalDownload(DID:{0}-PID:{1})", dd.DigitalDownloadID,
		                    dd.PackageID);

		    if (null == dd.DownloadLocations)
		    {
		        Log.Error("DigitalDownload.DownloadLocations is null");
		        return;
		    }

		    if (0 == dd.DownloadLocations.Count)
		    {
		        Log.FatalFormat("Payload.DownloadLocations has count of 0 for DigitalDownload object with ID = '{0}'",
		                        dd.DigitalDownloadID);
		        return;
		    }

		    // A live job with the same big ID means this is a repeated request, and it is dropped.
		    if (!Downloads.CanAdd(dd))
		    {
		        Log.DebugFormat("Attempt to readd active download DID:{0}-PID:{1}", dd.DigitalDownloadID, dd.PackageID);
		        return;
		    }

		    Log.DebugFormat("Creating new job for {0}:{1}", dd.DigitalDownloadID, dd.PackageID);

		    string destinationFilename = dd.GetInstructionValue(InstructType.FileName);

		    if (destinationFilename.Length == 0)
		    {
		        //Instructions often don't contain FileName; let's guess it from URL
		        var uri = new Uri(dd.DownloadLocations[0]);
		        destinationFilename = uri.LocalPath.Substring(uri.LocalPath.LastIndexOf('/') + 1);
		        Log.DebugFormat("Guessed filename is '{0}'", destinationFilename);

		        if (destinationFilename.IndexOf('.') == -1) //anyway, we don't have any filename/extension - let's make one!
		        {
		            destinationFilename = Guid.NewGuid().ToString();
		            Log.FatalFormat("Cannot guess filename of DigitalDownload object with ID = {0} !!! Installation will fail!'", dd.DigitalDownloadID);
		        }
		    }
		    else
		        Log.DebugFormat("Given filename is '{0}'", destinationFilename);

		    var targetDir = FileUtils.CleanDirNameForInvalidChars(dd.TorritixDescription);
		    Log.DebugFormat("Directory safe entitlement name is '{0}'", targetDir);

		    var downLocName = dd.Category.ToString();
		    // The comparison ignores case, so any casing of wallpaper is stored under
		    // RedemptionCodes.
		    if (downLocName.ToLower() == "wallpaper")
		        downLocName = "RedemptionCodes";

		    var finalDir = Path.Combine(k.File.DownloadedEntitlementsPath, downLocName + "\\" + targetDir + "\\");
		    Log.DebugFormat("Final download folder is '{0}'", finalDir);
		    string fileName;
		    IDownloadObject item;

		    try
		    {
		        fileName = Path.Combine(finalDir, destinationFilename);
		        // Rejects names that escape the folder, such as ..\x.exe, before any folder is
		        // deleted or created.
		        if (!IsInsideFolder(fileName, finalDir))
		        {
		            Log.ErrorFormat("Destination file '{0}' of DigitalDownload object with ID = {1} is outside of download folder '{2}'; Item not added.", destinationFilename, dd.DigitalDownloadID, finalDir);
		            return;
		        }

		        if (Directory.Exists(finalDir) && !Downloads.WorkingList.Any(d => d.DestinationPath != null && IsInsideFolder(d.DestinationPath, finalDir)))
		        {
		            Log.Debug("Final download folder already exists. Deleting...");
		            // Clears any leftovers from an earlier attempt, so the job starts in an empty
		            // folder. A folder that still holds the file of another listed download (same
		            // category and description, other package) is kept.
		            Directory.Delete(finalDir, true);
		        }
		        Log.Debug("Creating final download folder...");
		        Directory.CreateDirectory(finalDir);

		        Log.DebugFormat("Full path to destination file '{0}'", fileName);

		        // Removes a file left at the target path before the new job writes there.
		        if (File.Exists(fileName))
		            File.Delete(fileName);

		        item = _msBitsManager.CreateJob(dd, fileName);

		        Log.InfoFormat("New MS BITS job created for DID:{0}-PID:{1}, {2} ({3})", dd.DigitalDownloadID,
		                       dd.PackageID, dd.TorritixDescription, fileName);

		        // Tell client, the entitlement is in Downloading progress.
		        Controller.Instance.UpdateEntitlementStatusOnServer(dd, EnumDownloadStatus.Downloading);
		        // The job is listed before ResumeIfPossible. If the limit stops it here, it stays
		        // listed for a later ResumeAll to start.
		        Downloads.Add(item);
		        ResumeIfPossible(item);
		    }
		    catch (Exception ex)
		    {
		        // Any failure is logged, and the request is dropped, not requeued.
		        Log.Error("Exception", ex);
		    }
		}

		void IDownloadEventHandler.HandleEvent(EventCompleted evt)
		{
			// Take the DigitalDownload off the Hashtable of DigitalDownloads
			// Firstly should check whether entitlement still has itemcount as 0, then remove from Hashtable
            var item = evt.DownloadObject;
            // An event without a job or linked model is ignored.
            if (item == null || null == item.LinkedDD)
                return;

            Log.DebugFormat("   IDownloadEventHandler->EventCompleted(DID:{0}-PID:{1})", item.DId, item.PId);

            if (GenericDownloadState.Acknowledged == item.State)
            {
                InvokeOnDownloadCompleted(item);

                // Marks any other queued EventCompleted for this job as ignored. A second
                // acknowledge then does not raise DownloadCompleted again or free another slot.
                lock (_pendingEvents)
                {
                    //NOTE: EventCompleted domain include only 'Acknowledge' 
                    var doubleEvents = _pendingEvents.OfType<EventCompleted>().Where(tmp => tmp.DownloadObject == item);
                    foreach (var doubleEvt in doubleEvents)
                        doubleEvt.Ignored = true; //this events have to be ignored!
                }

                if (_activeTransfers > 0)
                    _activeTransfers--;
                else
                    Log.Fatal("Can't decrement _activeTransfers because it is 0 !!!"); //It shouldn't be here! Never!

                // Queues a resume to fill the freed slot.
                ResumeAll(false);
            }
            else
            {
                string msg = string.Format("Job (DID {0}) is not in Acknowledged state!", item.DId);
                Log.Fatal(msg);
                // A completion in any other state becomes an error event, handled later in this
                // drain or the next.
                OnDownloadFailed(item, msg);
            }
		}

		void IDownloadEventHandler.HandleEvent(EventUpdated evt)
		{
		    var item = evt.DownloadObject;

            if (item.Visible)
            {
                var state = evt.State;
                Controller.Instance.UpdateUiEntitlementStatus(item.LinkedDD, state.State, state.BytesTransferred, state.BytesTotal);
            }
		}

		void IDownloadEventHandler.HandleEvent(EventTemporaryError evt)
		{
		    var item = evt.DownloadObject;
            Log.DebugFormat("   IDownloadEventHandler->EventTemporaryError(DID:{0}-PID:{1})", item.DId, item.PId);

            // The slot stays counted; the UI only shows a retry wait with zero byte counts.
            if (item.Visible)
                Controller.Instance.UpdateUiEntitlementStatus(item.LinkedDD, EntitlementUiState.RetryTimeout, 0, 0);
		}

		void IDownloadEventHandler.HandleEvent(EventError evt)
		{
		    var item = evt.DownloadObject;

            if (null != item && null != item.LinkedDD)
            {
                Log.Error(string.Format("Can't download: '{0}'. Reason: {1}", item.Url, evt.Reason));

                Log.DebugFormat("   IDownloadEventHandler->EventError(DID:{0}-PID:{1})", item.DId, item.PId);
                Log.DebugFormat("   Deleting download object..");
                // The job is deleted and its slot released whatever the error type.
                item.Delete();

                if (_activeTransfers > 0)
                    _activeTransfers--;
                else // It shouldn't be here - never
                    Log.Fatal("   Can't decrement _activeTransfers because it is 0 !!!");

                // A retry timeout or HTTP 403 takes the job off the list and requests the
                // entitlement again. Other errors keep the job listed and show Error.
                if (item.ErrorType == DownloadErrorType.RetryTimeout || item.ErrorType == DownloadErrorType.Http403)
                {
                    Log.InfoFormat("   RerequestEntitlement(DID:{0}-PID:{1})", item.DId, item.PId);

                    Downloads.Remove(item);

                    //Re-request the entitlement because the file failed to download
                    Controller.Instance.ReRequestDownload(item.DId, item.PId);
                }
                else
                {
                    if (item.Visible)
                    {
                        Controller.Instance.UpdateUiEntitlementStatus(item.LinkedDD, EntitlementUiState.Error, 0, 0);
                    }
                }

                ResumeAll(false);
            }
		}

		void IDownloadEventHandler.HandleEvent(EventPauseAll evt)
		{
            Log.Debug("   IDownloadEventHandler->EventPauseAll()");
            var jobs = Downloads.WorkingList;

            foreach (var item in jobs)
            {
                // The queued, connecting, transferring and temporary-error states release a slot.
                // Pending jobs are stopped without changing the count, and jobs in other states
                // are left alone.
                switch (item.State)
                {
                    case GenericDownloadState.Queued:
                    case GenericDownloadState.Connecting:
                    case GenericDownloadState.Transferring:
                    case GenericDownloadState.TemporaryError:
                        _activeTransfers--;
                        item.Stop();
                        break; //we have to call Stop - not just decrement _transfers counter
 
                    case GenericDownloadState.Pending:
                        item.Stop();
                        break;
                }
            }
		}

		void IDownloadEventHandler.HandleEvent(EventResumeAll evt)
		{
            Log.DebugFormat("   IDownloadEventHandler->EventResumeAll(force:{0})", evt.ForceStopped);

            // Does nothing while every slot is in use. ResumeIfPossible rechecks the limit for
            // each job, so with a limit of 3 and one active transfer at most two Pending jobs
            // start.
            if (_activeTransfers < _maxSimultaneousDownloads)
            {
                var jobs = Downloads.WorkingList;
                foreach (var item in jobs)
                {
                    // Stopped jobs are not Pending and are skipped unless ForceStopped has Pause
                    // called on them first.
                    if (evt.ForceStopped && item.State == GenericDownloadState.Stopped)
                        item.Pause();

                    ResumeIfPossible(item);
                }
            }
		}
		#endregion // Events Properties

        /// <summary>
        /// The static constructor runs once, on first use of Inner.Instance, and the runtime makes
        /// that thread-safe. The manager is therefore created lazily by DownloadManager.Instance.
        /// </summary>
        private class Inner
        {
            internal static readonly DownloadManager Instance;

            static Inner()
            {
                Instance = new DownloadManager();
            }
        }
	}
}
