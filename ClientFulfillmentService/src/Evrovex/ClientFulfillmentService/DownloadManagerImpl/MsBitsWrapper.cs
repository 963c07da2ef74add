/*
 * Drives downloads through the Windows BITS COM interfaces. DownloadObjectBits wraps one BITS job
 * and encodes its ids and a salted URL hash in the job's display name, so that jobs which outlive
 * a restart can be recognised and rebuilt. MsBitsWrapper keeps a GUID-keyed map of wrappers under
 * a reader-writer lock, creates jobs and registers itself as each job's notification callback.
 * Transferred, error and modification notifications are looked up in the map, serialized per job
 * on the wrapper's state lock and passed to the IDownloadTransportCallbacks handler. Initialize
 * must run before CreateJob because it creates the BITS manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BackgroundCopyManager;
using log4net;
using Torritix.Evrovex.Core;
 
namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
	public class DownloadObjectBits : DownloadObjectBase
	{
		protected const string TorritixLiteral = "Torritix";
		protected const string DownloadLiteral = "Download";
		protected const string PackageLiteral = "Package";
		protected const string SignLiteral = "Sign";
		protected const char Separator = '.';
 
        /// <summary>
        /// Time of the first unrecovered transient error in the current run of errors.
        /// JobModification starts the two-minute failure timeout from this value and clears it once
        /// the job is transferring again.
        /// </summary>
        private DateTime? _firstTransientErrorTime;
		private Guid _guid;
		private IBackgroundCopyJob _job;
        /// <summary>
        /// Set once a job has been acknowledged or removed from the map; every notification handler
        /// returns early when it sees this flag.
        /// </summary>
        private bool _ignored;
 
	    public DateTime? FirstTransientErrorTime
	    {
            get { return _firstTransientErrorTime; }
            set { _firstTransientErrorTime = value; }
	    }
 
	    public bool Ignored
        {
            get { return _ignored; }
            set { _ignored = value; }
	    }
 
        public DownloadObjectBits()
        {
        }
 
        public DownloadObjectBits(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd)
            : base(dd)
        {
        }
 
		public Guid Guid
		{
			get{ return _guid; }
		}
 
		public void SetGuid( GUID guid )
		{
			// Rebuilds a System.Guid from the COM GUID fields. LookupJob uses the same conversion,
			// so the map keys and the lookups match.
			_guid = new Guid( (int) guid.Data1, (Int16) guid.Data2, (Int16) guid.Data3, guid.Data4 );
		}
 
		
		public IBackgroundCopyJob JobInterface
		{
			get { return _job; }
			set { _job = value; }
		}
 
		public object StateSync
		{
			// Exposed so that the notification handlers can hold the same lock UpdateState takes.
			// Monitor locks are reentrant, so UpdateState called inside such a block does not
			// block.
			get { return _stateLock; }
		}
 
		/// <summary>
		/// Needs JobInterface to be set; the byte counts come straight from the BITS progress
		/// structure.
		/// </summary>
		public override EntitlementState GetFullState()
		{
			_BG_JOB_PROGRESS progress;
 
			JobInterface.GetProgress( out progress );
			return new EntitlementState( this.State, progress.BytesTransferred, progress.BytesTotal );
		}
 
		/// <summary>
		/// The display name has the form
		/// Torritix.Download.&lt;did&gt;.Package.&lt;pid&gt;.Sign.&lt;hash&gt;, which
		/// InitFromExistingJob parses back after a restart. Both ids must stay in fields 2 and 4,
		/// and the hash in field 6, or existing jobs are no longer recognised.
		/// </summary>
		public string EncodedName
		{
			get
			{
				string name = String.Format( "{0}.{1}.{2}.{3}.{4}.{5}.{6}", TorritixLiteral, DownloadLiteral,
											 _downloadId,
											 PackageLiteral,
											 _packageId,
											 SignLiteral,
                                             EncryptionUtils.MD5WithSalt(_url) );
 
                if (!Separator.Equals('.'))
                    name = name.Replace('.', Separator);
 
				return name;
			}
		}
 
		/// <summary>
		/// Reads the job's id and display name and accepts the job only when the name has at least
		/// seven dot-separated fields with the literals in place and numeric ids in fields 2 and 4.
		/// The job's files are then checked in turn: each one overwrites DestinationPath and _url,
		/// and the first remote name whose salted hash matches field 6 returns true. If no file
		/// matches, the method returns false and the fields keep the values of the last file.
		/// </summary>
		public bool InitFromExistingJob( IBackgroundCopyJob job )
		{
			_job = job;
 
			GUID guid;
			_job.GetId( out guid );
			SetGuid( guid );
 
			string name;
			_job.GetDisplayName( out name );
 
			string[] names = name.Split( Separator );
			if( names.Length >= 7
				&& names[0].Equals( TorritixLiteral )
				&& names[1].Equals( DownloadLiteral )
				&& names[3].Equals( PackageLiteral )
				&& names[5].Equals( SignLiteral ) )
			{
				if( long.TryParse( names[2], out _downloadId )
					&& long.TryParse( names[4], out _packageId ) )
				{
					IEnumBackgroundCopyFiles ppEnum;
					job.EnumFiles( out ppEnum );
 
					MsBitsFiles files = new MsBitsFiles( ppEnum );
					foreach( IBackgroundCopyFile file in files )
					{
						string localName;
						file.GetLocalName( out localName );
						DestinationPath = localName;
 
						file.GetRemoteName( out _url );
 
					    if (EncryptionUtils.VerifyMD5WithSalt(_url, names[6]))
					        return true;
					}
				}
			}
 
			return false;
		}
 
		/// <summary>
		/// Records only real changes, so PreviousState is the last distinct state. For example,
		/// Pending followed by Pending leaves both values alone, while Pending followed by
		/// Transferring gives previous Pending and current Transferring.
		/// </summary>
		public void UpdateState( GenericDownloadState newState )
		{
			lock( _stateLock )
			{
				if( newState != _lastState )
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
				lock( _stateLock )
				{
					return _prevState;
				}
			}
		}
 
		public override GenericDownloadState State
		{
			get
			{
				lock( _stateLock )
				{
					return _lastState;
				}
			}
		}
 
		public override NetworkProvider NetworkProvider
		{
			get { return NetworkProvider.MsBits; }
		}
 
		/// <summary>
		/// These operations do nothing on an object that has no job attached.
		/// </summary>
		public override void Resume()
		{
			if( null != _job )
				_job.Resume();
		}
		public override void Pause()
		{
			if( null != _job )
			{
				// Pause and Stop both suspend the BITS job and differ only in the state they
				// record. JobModification does not map a suspended job's state, so the recorded
				// Pending or Stopped state survives later notifications.
				_job.Suspend();
				UpdateState( GenericDownloadState.Pending );
			}
		}
		public override void Stop()
		{
			if( null != _job )
			{
				_job.Suspend();
				UpdateState( GenericDownloadState.Stopped );
			}
		}
		public override void Delete()
		{
			// A job already cancelled (its completion failed) is not cancelled twice.
			if( null != _job && State != GenericDownloadState.Cancelled )
			{
				_job.Cancel();
				UpdateState( GenericDownloadState.Cancelled );
			}
		}
	}
 
	public class MsBitsWrapper : IBackgroundCopyCallback, IDisposable
	{
        private readonly Dictionary<Guid, DownloadObjectBits> _downloadsByGuid = new Dictionary<Guid, DownloadObjectBits>();
        private readonly ReaderWriterLockSlim _downloadsMapSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private static readonly ILog Log = Logging.GetWinServiceLogger();
	    
        private IDownloadTransportCallbacks _callbackHandler;
		private IBackgroundCopyManager _manager;
 
		/// <summary>
		/// A suspended BITS job maps to Stopped, and any value outside the nine listed states
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public static GenericDownloadState GetGenericState( BG_JOB_STATE state )
		{
			switch( state )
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
				default:
					throw new ArgumentOutOfRangeException( "state" );
			}
		}
 
		/// <summary>
		/// Initializes MS BITS wrapper and returns list of current jobs
		/// </summary>
		public List<IDownloadObject> Initialize(IDownloadTransportCallbacks callbacks)
		{
			try
			{
				// The handler is stored before the jobs are loaded, because jobs get this object
				// as their notify interface during loading and their callbacks forward to the
				// handler.
				_callbackHandler = callbacks;
				_manager = new BackgroundCopyManager.BackgroundCopyManager3_0Class();
				LoadExistingJobs();
				
				// Returns a snapshot list, so later map changes do not show in it.
				return _downloadsByGuid.Values.Cast<IDownloadObject>().ToList();
			}
			catch (COMException e)
			{
			    Log.Fatal("Exception", e);
			    throw;
			}
		}
 
		public IDownloadObject CreateJob( Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd, string destination )
		{
			Log.InfoFormat("Creating MS BITS job for DID:{0}-PID:{1}, {2}", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
 
			DownloadObjectBits down = new DownloadObjectBits( dd );
 
			GUID guid;
			IBackgroundCopyJob job;
			// BITS creates the job under the encoded display name, which is what
			// InitFromExistingJob later parses.
			_manager.CreateJob( down.EncodedName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out guid, out job );
 
			// When BITS returns no job, the failure is logged and null is returned instead of
			// throwing.
			if( null != job )
			{
				// Assumes at least one download location. An empty list or a failing AddFile throws
				// here after the BITS job has already been created, so the job is cancelled first.
				try
				{
					string url = dd.DownloadLocations[0];
					job.AddFile( url, destination );
				}
				catch
				{
					job.Cancel();
					throw;
				}
				down.JobInterface = job;
				down.SetGuid( guid );
				down.DestinationPath = destination;
				down.UpdateState( GenericDownloadState.Pending );
 
				// The wrapper is added to the map before SetDefaultSettings registers the notify
				// interface, so a notification that arrives at once already finds the wrapper in
				// LookupJob.
				_downloadsMapSync.EnterWriteLock();
				_downloadsByGuid.Add( down.Guid, down );
				_downloadsMapSync.ExitWriteLock();
 
				SetDefaultSettings(job);
 
				return down;
			}
			Log.ErrorFormat("Failed to create BITS Job for DID:{0}-PID:{1}, {2}", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
 
			return null;
		}
 
		/// <summary>
		/// Returns null for a null job and for jobs that are not in the map, such as jobs that have
		/// been removed or were never recognised. Every notification handler then does nothing.
		/// </summary>
		private DownloadObjectBits LookupJob( IBackgroundCopyJob pJob )
		{
			GUID guid;
			if( null != pJob )
			{
				pJob.GetId( out guid );
			    var itemGuid = new Guid((int) guid.Data1, (short) guid.Data2, (short) guid.Data3, guid.Data4);
			    try
				{
					_downloadsMapSync.EnterReadLock();
					if (_downloadsByGuid.ContainsKey(itemGuid))
						return _downloadsByGuid[itemGuid];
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
			job.SetNotifyInterface( this );
			// Transferred, error and modification notifications, matching the three callbacks
			// below.
			job.SetNotifyFlags( (uint)(MsBitsNotifyFlags.BgNotifyJobTransferred | MsBitsNotifyFlags.BgNotifyJobError | MsBitsNotifyFlags.BgNotifyJobModification) );
			// BITS waits at least this many seconds before retrying after a transient error.
			job.SetMinimumRetryDelay( 10 ); // 10 seconds
			job.SetPriority( BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND );
		    
            // Setup proxy if needed
            if (NetworkUtils.IsProxyEnabled())
            {
                String proxyName, proxyBypass;
                
                try
                {
                    if ((proxyName = NetworkUtils.GetBitsFormatedProxyServer()) != "")
                    {
                        proxyBypass = NetworkUtils.GetBitsFormatedProxyBypass();
                        job.SetProxySettings(BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE, proxyName, proxyBypass);
                        Log.InfoFormat("BITS using proxy: {0}", proxyName);
                        Log.InfoFormat("BITS using proxy bypass: {0}", proxyBypass);
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Not using proxy due to error: {0}",ex.Message);
                }
            }
        }
 
		private void LoadExistingJobs()
		{
            Log.Debug("Looking for existing jobs in MS BITS queue");
            // Starts from an empty map. Jobs whose display name or URL hash does not match are
            // left in the BITS queue untouched and are not tracked.
            _downloadsByGuid.Clear();
 
 			IEnumBackgroundCopyJobs ppEnum;
			_manager.EnumJobs( 0, out ppEnum );
 
			MsBitsJobs jobs = new MsBitsJobs( ppEnum );
			foreach( IBackgroundCopyJob job in jobs )
			{
				DownloadObjectBits down = new DownloadObjectBits();
				if( down.InitFromExistingJob( job ) )
				{
					BG_JOB_STATE jobBitsState;
					down.JobInterface.GetState( out jobBitsState );
					Log.InfoFormat("Found job DID:{0}-PID:{1} in state {2}", down.DId, down.PId, jobBitsState);
					// Active jobs are suspended and marked Pending, and transferred jobs stay
					// Transferred, so JobTransferred can still complete them. Jobs in error are
					// cancelled and skipped, and cancelled jobs are skipped. An acknowledged job
					// matches no case and is added with its state still Unknown.
					switch( jobBitsState )
					{
						case BG_JOB_STATE.BG_JOB_STATE_CONNECTING:
						case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
						case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
						case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
						case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
							down.Pause();
							down.UpdateState( GenericDownloadState.Pending );
							break;
						case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
							down.UpdateState( GenericDownloadState.Transferred );
							break;
						case BG_JOB_STATE.BG_JOB_STATE_ERROR:
							job.Cancel();
							continue;
						case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
							continue;
					}
					
					_downloadsMapSync.EnterWriteLock();
					_downloadsByGuid.Add( down.Guid, down );
					_downloadsMapSync.ExitWriteLock();
 
					// Recognised jobs are registered for notifications again, since this object is
					// a new callback instance after a restart.
					SetDefaultSettings( job );
				}
			}
		}
 
		public void Dispose()
		{
		}
 
		private static string DebugShowJobState( IBackgroundCopyJob pJob,
			string type)
		{
			string name;
			pJob.GetDisplayName( out name );
			BG_JOB_STATE State;
			pJob.GetState( out State );
			_BG_JOB_PROGRESS progress;
			pJob.GetProgress( out progress );
			// Produces text such as "type: name - state (transferred:total (th #id))", with the id
			// of the calling thread at the end.
			return String.Format( "{4}: {0} - {1} ({2}:{3} (th #{5}))",
				name,
				State,
				progress.BytesTransferred,
				progress.BytesTotal,
				type, Thread.CurrentThread.ManagedThreadId );
		}
 
		/// <summary>
		/// Handles the transferred notification. Complete runs only when BITS still reports the
		/// transferred state; otherwise that step is skipped, but the wrapper is still marked
		/// Ignored and Acknowledged and the handler is told. Setting Ignored makes later
		/// notifications for this job do nothing.
		/// </summary>
		public void JobTransferred( IBackgroundCopyJob pJob )
		{
		    DownloadObjectBits jobWrapper = LookupJob(pJob);
			if (jobWrapper != null)
			{
				lock (jobWrapper.StateSync)
				{
					if (jobWrapper.Ignored) return;
					BG_JOB_STATE jobBitsState;
					pJob.GetState(out jobBitsState);
					if (BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED == jobBitsState)
					{
						try
						{
							// Complete hands the files to their final names. If it fails, the job
							// is cancelled, dropped and reported as failed, not as acknowledged.
							pJob.Complete();
			            }
			            catch (System.Exception ex)
			            {
			                Log.Error("Error completing job; attempting to cancel job.", ex);
			                try
			                {
			                    // Delete cancels the job and records Cancelled, so a later Delete
			                    // does not cancel it again. Errors in this cleanup are swallowed
			                    // so that the failure is always reported.
			                    jobWrapper.Delete();
			                    RemoveJobFromMap(jobWrapper);
			                }
			                catch (System.Exception) { }
			                _callbackHandler.OnDownloadFailed(jobWrapper, ex.Message);
			                return;
			            }
			        }
	                jobWrapper.Ignored = true;
	                jobWrapper.UpdateState(GenericDownloadState.Acknowledged);
					_callbackHandler.OnDownloadAcknowledged(jobWrapper);
				}
			}
		}
 
		/// <summary>
		/// Every error notification for a tracked job ends with the wrapper removed from the map
		/// and reported as failed. Only an HTTP 403 result is classified as Http403; every other
		/// result, including a null pError, keeps Unknown.
		/// </summary>
		public void JobError( IBackgroundCopyJob pJob, IBackgroundCopyError pError )
		{
			DownloadObjectBits jobWrapper = LookupJob( pJob );
			if (jobWrapper != null)
			{
				lock (jobWrapper.StateSync)
				{
					if (jobWrapper.Ignored) return;
                    jobWrapper.UpdateState(GenericDownloadState.Error);
				    var errorType = DownloadErrorType.Unknown;
				    String errorDescription = string.Empty;
				    if (pError != null)
					{
					    String errorContext = String.Empty;
					    String error = String.Empty;
					    pError.GetErrorContextDescription(0, out errorContext);
					    pError.GetErrorDescription(0, out error);
					    BG_ERROR_CONTEXT ec;
					    int hr;
					    pError.GetError(out ec, out hr);
					    errorContext = errorContext.Trim();
					    error = error.Trim();
					    
					    // The HRESULT is shown both as an unsigned decimal and as hex; for
					    // example, hr = -1 appears as 4294967295 [0xFFFFFFFF].
					    var hexError = String.Format("0x{0:X}", (uint)hr);
					    errorDescription = String.Format("{0} ({1}) {2} (Error Code {3} [{4}])", ec, errorContext, error, (uint)hr, hexError);
					    Log.ErrorFormat("Download Error: {0}", errorDescription);
						if (hr == unchecked((int)BgHresult.BgEHttpError403))
						{
						    errorType = DownloadErrorType.Http403;
							Log.ErrorFormat( @"Download of '{0}' failed with HTTP 403; Client will re-request download.", jobWrapper.LinkedDD.TorritixDescription );
						}
						else
						{
						    Log.Fatal("The MS BITS job will be deleted, and the client will not recover from this error.");
						}
					}
				    ReportAndRemoveFailedJob(jobWrapper, errorType, errorDescription);
			    }
			}
		}
 
	    /// <summary>
	    /// Handles state-change notifications. For a transient error, it first tries to recover.
	    /// Otherwise it reports a temporary error the first time and fails the job once errors have
	    /// lasted more than two minutes. Any other state is copied to the wrapper and forwarded as
	    /// an update.
	    /// </summary>
	    public void JobModification( IBackgroundCopyJob pJob, uint dwReserved )
		{
		    DownloadObjectBits jobWrapper = LookupJob(pJob);
			if (jobWrapper != null)
			{
				lock (jobWrapper.StateSync)
				{
					if (jobWrapper.Ignored) return;
					BG_JOB_STATE jobBitsState;
					pJob.GetState(out jobBitsState);
					if (jobBitsState == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
					{
					    IBackgroundCopyError jobError;
						pJob.GetError(out jobError);
                        BG_ERROR_CONTEXT eContext;
                        int hr;
					    jobError.GetError(out eContext, out hr);

						string asContext;
						jobError.GetErrorContextDescription(0, out asContext);

                        string errorText;
                        jobError.GetErrorDescription(0, out errorText);

						bool recreateSucceeded = false;
                        
                        // Try to recreate missing folders (temp or target)
						if ((hr == unchecked((int)0x80070003)) && (eContext == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE))
						{
                            IEnumBackgroundCopyFiles ppEnum;
							pJob.EnumFiles(out ppEnum);
						    MsBitsFiles jobTargetFiles = new MsBitsFiles( ppEnum );
                            foreach (IBackgroundCopyFile3 jobTargetFile in jobTargetFiles.OfType<IBackgroundCopyFile3>())
							{
							    String tempName;
								jobTargetFile.GetTemporaryName(out tempName);
							    if (!File.Exists(tempName))
							    {
									String folder = ""; 
							        try
							        {
							            folder = tempName.Substring(0, tempName.LastIndexOf('\\'));
							            System.IO.Directory.CreateDirectory(folder);
							            recreateSucceeded = true;
							        }
							        catch (Exception e)
							        {
							            Log.Error(String.Format( "Can't recreate folder for DID:{0}-PID:{1} at {2}", jobWrapper.DId, jobWrapper.PId, folder), e);
							        }
							    }
							}
						}
						else if (hr == unchecked((int)BgHresult.BgENetworkDisconnected))
						{
							// A network disconnect counts as recovered, so it neither starts nor
							// advances the failure timeout.
							recreateSucceeded = true;
						}

						if (!recreateSucceeded)
						{
						    var firstError = jobWrapper.FirstTransientErrorTime;
						    if (!firstError.HasValue)
						    {
						        jobWrapper.FirstTransientErrorTime = DateTime.Now;
                                Log.ErrorFormat("Transient error 0x{0:x} has occured for download DID:{1}-PID:{2} (err: {3}. {4})", 
                                    (uint)hr, jobWrapper.DId, jobWrapper.PId, asContext.TrimEnd(), errorText.TrimEnd());
                                _callbackHandler.OnDownloadTemporaryError(jobWrapper);
						    }
						    else
						    {
						        // The timeout counts from the first error, not the latest. For
						        // example, a first error at 10:00:00 and another notification at
						        // 10:02:30 gives 2.5 minutes, which is over 2, so the job fails.
						        // Notifications before that only log nothing and wait.
						        if ((DateTime.Now.Subtract(firstError.Value)).TotalMinutes > 2)
						        {
						            Log.ErrorFormat("Download DID:{0}-PID:{1} didn't recover from 0x{2:x} within {3} mins.", jobWrapper.DId, jobWrapper.PId, (uint)hr, 2);
                                    ReportAndRemoveFailedJob(jobWrapper, DownloadErrorType.RetryTimeout, "Item has exceeded timeout for transient errors");
						        }
						    }

						}
						// TRANSIENT_ERROR maps to TemporaryError, so this records the state once
						// and leaves PreviousState pointing at the state before the errors began.
						if (jobWrapper.State != GenericDownloadState.TemporaryError)
							jobWrapper.UpdateState( GetGenericState( jobBitsState ) );
						
					}
					else
					{
					    // Suspended is not mapped here so that Stopped and Pending, set by Stop
					    // and Pause, stay distinct.
					    if (jobBitsState != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
					        jobWrapper.UpdateState(GetGenericState(jobBitsState));
					    
                        if (jobWrapper.FirstTransientErrorTime.HasValue && jobWrapper.State == GenericDownloadState.Transferring)
                        {
                            jobWrapper.FirstTransientErrorTime = null;
                        }
						// Transferred and Cancelled states are not sent as updates; transfer
						// completion reaches the handler through JobTransferred instead.
						if ((jobWrapper.State != GenericDownloadState.Transferred) 
							&& (jobWrapper.State != GenericDownloadState.Cancelled))
							_callbackHandler.OnDownloadUpdated( jobWrapper );
					}
				}
			}
		}

        /// <summary>
        /// The wrapper is removed and marked Ignored before the handler is called, so notifications
        /// that arrive later find nothing and do not report the job a second time.
        /// </summary>
        private void ReportAndRemoveFailedJob(DownloadObjectBits obj, DownloadErrorType errorType, string errorDescription)
        {
            RemoveJobFromMap(obj);
            obj.ErrorType = errorType;
            _callbackHandler.OnDownloadFailed(obj, errorDescription);
        }
        
	    private void RemoveJobFromMap(DownloadObjectBits obj)
        {
            try
            {
                _downloadsMapSync.EnterWriteLock();
                // Ignored is set only when the wrapper was still in the map, so a second removal
                // changes nothing.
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
