/*
 * Bridges the service and the Windows BITS queue. DownloadObjectBits wraps one BITS job, encodes
 * the download and package ids in the job's display name, and keeps the previous and last generic
 * state under its lock. MsBitsWrapper creates jobs, reloads the recognised ones from the queue in
 * Initialize, and keeps them in a Guid-keyed map behind a reader-writer lock. It also registers
 * itself as each job's notification callback. Each of the three BITS callbacks looks its job up,
 * locks the job's state, returns early if the job is Ignored, and forwards the outcome to
 * IDownloadTransportCallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BackgroundCopyManager;
using Torritix.Core;
using log4net;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public class DownloadObjectBits : DownloadObjectBase
    {
        /// <summary>
        /// The four literals and the separator both build the display name and parse it back, so
        /// EncodedName and InitFromExistingJob must agree on them.
        /// </summary>
        protected const string TorritixLiteral = "Torritix";
        protected const string DownloadLiteral = "Download";
        protected const string PackageLiteral = "Package";
        protected const string SignLiteral = "Sign";

        protected const char Separator = '.';

        private Guid _guid;
        private IBackgroundCopyJob _job;

        /// <summary>
        /// Set at the first transient error of a spell and cleared once the job is transferring
        /// again. JobModification fails the download when the errors go on for more than two
        /// minutes past this time.
        /// </summary>
        public DateTime? FirstTransientErrorTime { get; set; }
        
        /// <summary>
        /// Once true, every BITS callback for this job returns at once. It is set after
        /// acknowledgement and when the job is removed from the wrapper's map.
        /// </summary>
        public bool Ignored { get; set; }

        public DownloadObjectBits() { }
        public DownloadObjectBits(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd) : base(dd) { }

        public Guid Guid { get { return _guid; } }
        public void SetGuid(GUID guid)
        {
            // LookupJob converts a COM GUID with the same casts, so map keys written here and keys
            // looked up there match.
            _guid = new Guid((int)guid.Data1, (short)guid.Data2, (short)guid.Data3, guid.Data4);
        }

        public IBackgroundCopyJob JobInterface { get { return _job; } set { _job = value; } }

        public object StateSync { get { return _stateLock; } }

        public override EntitlementState GetFullState()
        {
            _BG_JOB_PROGRESS progress;
            // JobInterface must already be set, or this throws a NullReferenceException.
            JobInterface.GetProgress(out progress);

            return new EntitlementState(State, progress.BytesTransferred, progress.BytesTotal);
        }

        /// <summary>
        /// Layout is Torritix.Download.{downloadId}.Package.{packageId}.Sign.{salted MD5 of url};
        /// for ids 12 and 34 that gives parts 0..6 as "Torritix", "Download", "12", "Package",
        /// "34", "Sign" and the hash. InitFromExistingJob depends on this exact order.
        /// </summary>
        public string EncodedName
        {
            get
            {
                var str = string.Format("{0}.{1}.{2}.{3}.{4}.{5}.{6}",
                                             TorritixLiteral, DownloadLiteral, _downloadId,
                                             PackageLiteral, _packageId,
                                             SignLiteral, EncryptionUtils.MD5WithSalt(_url));

                // Shortcut
                if (!Separator.Equals('.'))
                {
                    str = str.Replace('.', Separator);
                }

                return str;
            }
        }

        /// <summary>
        /// Rebuilds an object from a job found in the BITS queue. It returns true only when the
        /// display name splits into at least seven parts, with the literals in slots 0, 1, 3 and 5,
        /// slots 2 and 4 parsing as longs, and some file's remote url verifying against the hash in
        /// slot 6. For example, a name made by EncodedName for ids 12 and 34 gives _downloadId 12
        /// and _packageId 34. On a false result, the fields already written stay written.
        /// </summary>
        public bool InitFromExistingJob(IBackgroundCopyJob job)
        {
            _job = job;

            GUID guid;
            _job.GetId(out guid);
            SetGuid(guid);

            var displayName = "";
            _job.GetDisplayName(out displayName);

            var parts = displayName.Split(Separator);
            if ((parts.Length >= 7) &&
                (parts[0].Equals(TorritixLiteral)) &&
                (parts[1].Equals(DownloadLiteral)) &&
                (parts[3].Equals(PackageLiteral)) &&
                (parts[5].Equals(SignLiteral)))
            {
                if (long.TryParse(parts[2], out _downloadId) && long.TryParse(parts[4], out _packageId))
                {
                    IEnumBackgroundCopyFiles enumFiles;
                    job.EnumFiles(out enumFiles);
                    var files = new MsBitsFiles(enumFiles);

                    // DestinationPath and _url are overwritten for each file that is tried, so on
                    // success they hold the values of the file whose url matched the signature.
                    foreach (var file in files)
                    {
                        var destinationPath = "";
                        file.GetLocalName(out destinationPath);
                        DestinationPath = destinationPath;

                        file.GetRemoteName(out _url);

                        if (EncryptionUtils.VerifyMD5WithSalt(_url, parts[6]))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only a real change moves the old last state into _prevState, and setting the same state
        /// again keeps the earlier previous state. For example, Pending, then Transferring, then
        /// Transferring again leaves previous as Pending and last as Transferring.
        /// </summary>
        public void UpdateState(GenericDownloadState newState)
        {
            lock (_stateLock)
            {
                if (newState != _lastState)
                {
                    _prevState = _lastState;
                    _lastState = newState;
                }
            }
        }

        public GenericDownloadState PreviousState
        {
            get
            {
                lock (_stateLock)
                {
                    return _prevState;
                }
            }

        }

        public override GenericDownloadState State
        {
            get
            {
                lock (_stateLock)
                {
                    return _lastState;
                }
            }
        }

        public override NetworkProvider NetworkProvider { get { return NetworkProvider.MsBits; } }

        public override void Resume()
        {
            // Unlike Pause and Stop, no state is recorded here; the cached state changes only when
            // a later JobModification callback reports the new BITS state.
            if (_job != null)
                _job.Resume();
        }

        /// <summary>
        /// Pause and Stop both suspend the BITS job and differ only in the state kept: Pending
        /// here, Stopped in Stop. JobModification does not overwrite the state of a suspended job,
        /// so this difference survives the notification.
        /// </summary>
        public override void Pause()
        {
            if (_job != null)
            {
                _job.Suspend();

            	UpdateState(GenericDownloadState.Pending);
            }
        }

        public override void Stop()
        {
            if (_job != null)
            {
                _job.Suspend();

                UpdateState(GenericDownloadState.Stopped);
            }
        }

        public override void Delete()
        {
            // A job already cancelled (its completion failed) is not cancelled twice.
            if (_job != null && State != GenericDownloadState.Cancelled)
            {
                _job.Cancel();

                UpdateState(GenericDownloadState.Cancelled);
            }
        }
    }

    public class MsBitsWrapper : IBackgroundCopyCallback, IDisposable
    {
        /// <summary>
        /// Only jobs in this map get their callbacks handled, because LookupJob returns null for
        /// any other id.
        /// </summary>
        private readonly Dictionary<Guid, DownloadObjectBits> _downloadsByGuid = new Dictionary<Guid, DownloadObjectBits>();

        /// <summary>
        /// Recursion is allowed, so a thread that already holds the lock can enter it again.
        /// </summary>
        private readonly ReaderWriterLockSlim _downloadsMapSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        
        private IDownloadTransportCallbacks _callbackHandler;

        private IBackgroundCopyManager _manager;

        // Logger
        private static readonly ILog Log = Torritix.Core.Logging.GetWinServiceLogger();

        // Conversion of states
        public static GenericDownloadState GetGenericState(BG_JOB_STATE state)
        {
            // Maps each BITS state one-to-one, with SUSPENDED becoming Stopped. Any value outside
            // the nine listed throws ArgumentOutOfRangeException.
            switch (state)
            {
                case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                    return GenericDownloadState.Queued;
                case BG_JOB_STATE.BG_JOB_STATE_CONNECTING:
                    return GenericDownloadState.Connecting;
                case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                    return GenericDownloadState.Transferring;
                case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                    return GenericDownloadState.Stopped;
                case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                    return GenericDownloadState.Error;
                case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
                    return GenericDownloadState.TemporaryError;
                case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                    return GenericDownloadState.Transferred;
                case BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED:
                    return GenericDownloadState.Acknowledged;
                case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                    return GenericDownloadState.Cancelled;
            }
            throw new ArgumentOutOfRangeException("state");
        }

        /// <summary>
        /// Must run before CreateJob and before any callback arrives. It stores the callback
        /// target, creates the BITS manager and reloads recognised jobs, then returns them as the
        /// starting download list. COM failures are logged as fatal and rethrown.
        /// </summary>
        public List<IDownloadObject> Initialize(IDownloadTransportCallbacks callbacks)
        {
            try
            {
                _callbackHandler = callbacks;
                _manager = new BackgroundCopyManager3_0Class();

                LoadExistingJobs();
                return _downloadsByGuid.Values.Cast<IDownloadObject>().ToList();
            }
            catch (COMException co)
            {
                Log.Fatal("Exception", co);
                throw;
            }
        }

        public IDownloadObject CreateJob(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd, string destination)
        {
            Log.InfoFormat("Creating MS BITS job for DID:{0}-PID:{1}, {2}", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
            var obj = new DownloadObjectBits(dd);
            GUID jobId;
            IBackgroundCopyJob pJob;
            // The encoded display name is what lets LoadExistingJobs recognise this job after a
            // restart.
            _manager.CreateJob(obj.EncodedName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out jobId, out pJob);
            if (pJob != null)
            {
                // Only the first download location is used; an empty list throws here, and the
                // job that can never start is cancelled.
                try
                {
                    var url = dd.DownloadLocations[0];
                    pJob.AddFile(url, destination);
                }
                catch
                {
                    pJob.Cancel();
                    throw;
                }

                obj.JobInterface = pJob;
                obj.SetGuid(jobId);
                obj.DestinationPath = destination;

                // The job is not resumed here, and a new BITS job starts suspended, so nothing
                // transfers until Resume is called. The object starts as Pending.
                obj.UpdateState(GenericDownloadState.Pending);
                // The object goes into the map before SetDefaultSettings registers the callback,
                // so every notification for this job finds it through LookupJob.
                _downloadsMapSync.EnterWriteLock();
                _downloadsByGuid.Add(obj.Guid, obj);
                _downloadsMapSync.ExitWriteLock();

                SetDefaultSettings(pJob);
                return obj;
            }

            Log.ErrorFormat("Failed to create BITS Job for DID:{0}-PID:{1}, {2}", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
            return null;
        }

        /// <summary>
        /// Converts the job's id the same way SetGuid does and reads the map under the read lock.
        /// It returns null for a null job or an unknown id, and every callback then does nothing.
        /// </summary>
        private DownloadObjectBits LookupJob(IBackgroundCopyJob pJob)
        {
            if (pJob != null)
            {
                GUID guid;
                pJob.GetId(out guid);
                var id = new Guid((int)guid.Data1, (short)guid.Data2, (short)guid.Data3, guid.Data4);
                try
                {
                    _downloadsMapSync.EnterReadLock();
                    if (_downloadsByGuid.ContainsKey(id))
                        return _downloadsByGuid[id];
                }
                finally
                {
                    _downloadsMapSync.ExitReadLock();
                }
            }

            return null;
        }

        private void SetDefaultSettings(IBackgroundCopyJob job)
        {
            job.SetNotifyInterface(this);
            // Only transferred, error and modification notifications are requested, one for each
            // callback method of this class.
            job.SetNotifyFlags((uint)(MsBitsNotifyFlags.BgNotifyJobTransferred | MsBitsNotifyFlags.BgNotifyJobError | MsBitsNotifyFlags.BgNotifyJobModification));

            job.SetMinimumRetryDelay(10); // 10 seconds
            job.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);

            // Proxy errors are logged and swallowed, so the job keeps its default proxy usage
            // instead of failing.
            if (NetworkUtils.IsProxyEnabled())
            {
                try
                {
                    var proxy = NetworkUtils.GetBitsFormatedProxyServer();
                    if (proxy != "")
                    {
                        var proxyBypass = ""; // For future use

                        // Specify the proxy and proxy bypass list.
                        job.SetProxySettings(BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE,
                                             proxy,
                                             proxyBypass);
                        Log.InfoFormat("BITS using proxy: {0}", proxy);
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Not using proxy due to error: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Rebuilds the map from the BITS queue and skips any job whose display name does not
        /// decode. Active, suspended and transiently failed jobs are suspended and marked Pending,
        /// so nothing runs until the service resumes them. Transferred jobs are kept for
        /// completion; failed jobs are cancelled and cancelled jobs dropped, and neither enters the
        /// map.
        /// </summary>
        private void LoadExistingJobs()
        {
            Log.Debug("Looking for existing jobs in MS BITS queue");

            _downloadsByGuid.Clear();
            IEnumBackgroundCopyJobs enumJobs;
            _manager.EnumJobs(0, out enumJobs);
            var jobs = new MsBitsJobs(enumJobs);

            foreach (var job in jobs)
            {
                var obj = new DownloadObjectBits();
                if (obj.InitFromExistingJob(job))
                {
                    BG_JOB_STATE state;
                    obj.JobInterface.GetState(out state);

                    Log.InfoFormat("Found job DID:{0}-PID:{1} in state {2}", obj.DId, obj.PId, state);

                    // ACKNOWLEDGED is not among the cases, so such a job falls through and is
                    // added with its state still Unknown.
                    switch (state)
                    {
                        case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                        case BG_JOB_STATE.BG_JOB_STATE_CONNECTING:
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                        case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
                            obj.Pause();
                            obj.UpdateState(GenericDownloadState.Pending);
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                            // interesting situation -- bits claims the download 'completed' but the callback was somehow missed
                            obj.UpdateState(GenericDownloadState.Transferred);
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                            // bad job, so kill it.
                            job.Cancel();
                            continue;
                        case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                            continue;
                    }

                    _downloadsMapSync.EnterWriteLock();
                    _downloadsByGuid.Add(obj.Guid, obj);
                    _downloadsMapSync.ExitWriteLock();

                    // BackgroundCopyManager locks the jobs thanks to job.EnumFiles(out enumFiles)
                    // So JobModification callback cannot be called before the object is correctly registered in _downloadsByGuid
                    // so it's safe to call 'SetDefaultSettings'
                    SetDefaultSettings(job);
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Builds a one-line trace of a job: the caller's label, the display name, the BITS state,
        /// bytes transferred and total, and the managed thread id.
        /// </summary>
        private static string DebugShowJobState(IBackgroundCopyJob pJob, string type)
        {
            var name = "";
            pJob.GetDisplayName(out name);

            BG_JOB_STATE state;
            pJob.GetState(out state);
            _BG_JOB_PROGRESS progress;
            pJob.GetProgress(out progress);
            return string.Format("{4}: {0} - {1} ({2}:{3} (th #{5}))", name, state, progress.BytesTransferred, progress.BytesTotal,
                                 type, Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// BITS completion callback. Complete() moves the files to their final names; if that fails
        /// the job is cancelled and the download reported failed; else Acknowledged is reported, and
        /// Ignored is set so no later callback reports it again.
        /// </summary>
        public void JobTransferred(IBackgroundCopyJob pJob)
        {
            var obj = LookupJob(pJob);
            if (obj != null)
            {
                lock (obj.StateSync)
                {
                    if (obj.Ignored)
                        return;

                    BG_JOB_STATE state;
                    pJob.GetState(out state);

                    // The state is read again under the lock. Complete is called only if the job
                    // is still TRANSFERRED, yet acknowledgement is reported in either case.
                    if (BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED == state)
                    {
                        try
                        {
                            pJob.Complete();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error completing job; attempting to cancel job.", ex);
                            try
                            {
                                // Delete cancels the job and records Cancelled, so it is not
                                // cancelled twice. Removal from the map sets Ignored, and any
                                // failure in this cleanup is swallowed so the failure report still
                                // goes out.
                                obj.Delete();
                                RemoveJobFromMap(obj);
                            }
                            catch (Exception) { }
                            // The file never reached its local name: the download failed.
                            _callbackHandler.OnDownloadFailed(obj, ex.Message);
                            return;
                        }
                    }

                    // Ignored is set before the callback, so any notification BITS sends after
                    // completion is dropped.
                    obj.Ignored = true;
                    obj.UpdateState(GenericDownloadState.Acknowledged); // bits just considers this a state. We convert to a Callback to be more explicit about it (for now).
                    _callbackHandler.OnDownloadAcknowledged(obj);
                }
            }
        }
        /// <summary>
        /// Marks the object Error and always reports a failure that removes it from the map. Only
        /// an HTTP 403 code gets its own error type; any other code, or a null error object, is
        /// reported as Unknown with an empty description in the null case.
        /// </summary>
        public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError)
        {
            var obj = LookupJob(pJob);
            if (obj != null)
            {
                lock (obj.StateSync)
                {
                    if (obj.Ignored)
                        return;

                    obj.UpdateState(GenericDownloadState.Error);

                    var errorType = DownloadErrorType.Unknown;
                    var err = string.Empty;

                    if (pError != null)
                    {
                        string contextDescription;
                        string errorDescription;
                        BG_ERROR_CONTEXT context;
                        int errorCode;

                        pError.GetErrorContextDescription(0, out contextDescription);
                        pError.GetErrorDescription(0, out errorDescription);
                        pError.GetError(out context, out errorCode);

                        // trim trailing whitespace from MS message
                        contextDescription = contextDescription.Trim();
                        errorDescription = errorDescription.Trim();
                        // Example: a code equal to BgEHttpError403 formats as 0x80190194 here and
                        // as 2149122452 through the uint cast below.
                        var strErrorCode = string.Format("0x{0:X}", errorCode);

                        err = string.Format("{0} ({1}) {2} (Error Code {3} [{4}])", context, contextDescription, errorDescription, (uint)errorCode, strErrorCode);
                        Log.ErrorFormat("Download Error: {0}", err);

                        // BITS returns the code as int, so the uint constant is cast unchecked;
                        // values with the top bit set are negative as int.
                        if (errorCode == unchecked((int)BgHresult.BgEHttpError403)) // HTTP Error 403
                        {
                            errorType = DownloadErrorType.Http403;
                            Log.ErrorFormat("Download of '{0}' failed with HTTP 403; Client will re-request download.", obj.LinkedDD.TorritixDescription);
                        }
                        else
                        {
                            Log.Fatal("The MS BITS job will be deleted, and the client will not recover from this error.");
                        }
                    }

                    ReportAndRemoveFailedJob(obj, errorType, err);
                }
            }
        }
        /// <summary>
        /// Handles every other change to a job. In TRANSIENT_ERROR it first tries to recover: it
        /// recreates missing temporary-file folders, and it counts a network disconnection as
        /// recovered. Failing that, the first error time is recorded and one temporary error is
        /// reported, and an error still present more than two minutes later fails the download with
        /// RetryTimeout. In any other state, the state is copied into the object and reported as an
        /// update.
        /// </summary>
        public void JobModification(IBackgroundCopyJob pJob, uint dwReserved)
        {
            var obj = LookupJob(pJob);
            if (obj != null)
            {
                lock (obj.StateSync)
                {
                    if (obj.Ignored)
                        return;

                    BG_JOB_STATE state;
                    pJob.GetState(out state);
                    if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
                    {
                        IBackgroundCopyError pError;
                        int errorCode;
                        BG_ERROR_CONTEXT context;
                        string contextDescription, errorDescription;
                        var success = false;

                        pJob.GetError(out pError);
                        pError.GetError(out context, out errorCode);
                        pError.GetErrorContextDescription(0, out contextDescription);
                        pError.GetErrorDescription(0, out errorDescription);

                        // If media changed, need to recreate directory (if it got removed during the eject).
                        if (errorCode == unchecked((int)0x80070003) && context == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE)
                        {
                            IEnumBackgroundCopyFiles files;
                            pJob.EnumFiles(out files);
                            var items = new MsBitsFiles(files);

                            foreach (var item in items.OfType<IBackgroundCopyFile3>())
                            {
                                string filePathFull; string path;

                                item.GetTemporaryName(out filePathFull);

                                if (!File.Exists(filePathFull))
                                {
                                    path = "";
                                    try
                                    {
                                        // The folder is everything before the last backslash. A
                                        // name without one makes Substring throw, which is logged
                                        // and leaves success unchanged for that file.
                                        path = filePathFull.Substring(0, filePathFull.LastIndexOf('\\'));
                                        FileUtils.CreateSecureDirectory(path);
                                        success = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(string.Format("Can't recreate folder for DID:{0}-PID:{1} at {2}", obj.DId, obj.PId, path), ex);
                                    }
                                }
                            }
                        }
                        else if (errorCode == unchecked((int)BgHresult.BgENetworkDisconnected))
                            success = true;

                        // Only report an error if we did not find a problem with the current folder
                        if (!success)
                        {
                            // Timing example: a first transient error at 10:00 records the time
                            // and reports once, and repeats at 10:01 and 10:02 report nothing. The
                            // first repeat after 10:02 fails the job. The recovered folder and
                            // network cases skip this block, so they never start the clock.
                            var firstError = obj.FirstTransientErrorTime;
                            if (!firstError.HasValue)
                            {
                                obj.FirstTransientErrorTime = DateTime.Now;
                                Log.ErrorFormat("Transient error 0x{0:x} has occured for download DID:{1}-PID:{2} (err: {3}. {4})",
                                                errorCode, obj.DId, obj.PId, contextDescription.TrimEnd(), errorDescription.TrimEnd());

                                _callbackHandler.OnDownloadTemporaryError(obj);
                            }
                            else if (DateTime.Now.Subtract(firstError.Value).TotalMinutes > 2)
                            {
                                Log.ErrorFormat("Download DID:{0}-PID:{1} didn't recover from 0x{2:x} within {3} mins.",
                                                obj.DId, obj.PId, errorCode, 2);
                                ReportAndRemoveFailedJob(obj, DownloadErrorType.RetryTimeout, "Item has exceeded timeout for transient errors");
                            }
                        }

                        // The cached state becomes TemporaryError in every transient-error case,
                        // recovered or not, even right after the failure report.
                        if (obj.State != GenericDownloadState.TemporaryError)
                            obj.UpdateState(GenericDownloadState.TemporaryError);
                    }
                    else
                    {
                        if (state != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED) // Bits state was not resumed by the user: we keep its Service state
                            obj.UpdateState(GetGenericState(state));

                        // Only a return to transferring resets the two-minute clock; QUEUED or
                        // CONNECTING keep the first error time.
                        if (obj.FirstTransientErrorTime != null && obj.State == GenericDownloadState.Transferring)
                            obj.FirstTransientErrorTime = null;

                        // Inform the Service of modifications to an MsBits download, so it can update its schedule of events, and the corresponding items status
                        // Exception : When the new state reported is "transferred", we know that the download is finished
                        // In this case BITS also sends the event "JobTransferred" that triggers the OnDownloadCompleted event
                        if (obj.State != GenericDownloadState.Transferred && obj.State != GenericDownloadState.Cancelled)
                            _callbackHandler.OnDownloadUpdated(obj);
                    }
                }
            }
        }

        /// <summary>
        /// Removal comes first, so the object is already Ignored when the failure handler runs, and
        /// the error type is set before the handler can read it.
        /// </summary>
        private void ReportAndRemoveFailedJob(DownloadObjectBits obj, DownloadErrorType errorType, string errorDescription)
        {
            RemoveJobFromMap(obj);
            obj.ErrorType = errorType;
            _callbackHandler.OnDownloadFailed(obj, errorDescription);
        }

        /// <summary>
        /// Ignored is set only when the object was still in the map, so a second removal changes
        /// nothing.
        /// </summary>
        private void RemoveJobFromMap(DownloadObjectBits obj)
        {
            try
            {
                _downloadsMapSync.EnterWriteLock();

                if (_downloadsByGuid.ContainsKey(obj.Guid))
                {
                    _downloadsByGuid.Remove(obj.Guid);
                    obj.Ignored = true;
                }
            }
            finally
            {
                _downloadsMapSync.ExitWriteLock();
            }
        }
    }
}
