// Stand-in for the Windows Background Intelligent Transfer Service (BITS) as seen through its
// tlbimp interop assembly (namespace BackgroundCopyManager): the types and members the service's
// DownloadManagerImpl calls. Errors are COMExceptions carrying the HRESULT, as through COM interop.
// The behaviour lives in Jobs.cs.
namespace BackgroundCopyManager
{
    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED = 0,
        BG_JOB_STATE_CONNECTING = 1,
        BG_JOB_STATE_TRANSFERRING = 2,
        BG_JOB_STATE_SUSPENDED = 3,
        BG_JOB_STATE_ERROR = 4,
        BG_JOB_STATE_TRANSIENT_ERROR = 5,
        BG_JOB_STATE_TRANSFERRED = 6,
        BG_JOB_STATE_ACKNOWLEDGED = 7,
        BG_JOB_STATE_CANCELLED = 8
    }

    /// <summary>
    /// BITS also defines upload (1) and upload-reply (2) job types; this stub knows only download.
    /// </summary>
    public enum BG_JOB_TYPE { BG_JOB_TYPE_DOWNLOAD = 0 }

    /// <summary>
    /// BITS also defines BG_JOB_PRIORITY_HIGH (1) and BG_JOB_PRIORITY_LOW (3), which this stub
    /// lacks.
    /// </summary>
    public enum BG_JOB_PRIORITY { BG_JOB_PRIORITY_FOREGROUND = 0, BG_JOB_PRIORITY_NORMAL = 2 }

    public enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_PRECONFIG = 0,
        BG_JOB_PROXY_USAGE_NO_PROXY = 1,
        BG_JOB_PROXY_USAGE_OVERRIDE = 2
    }

    /// <summary>
    /// BITS also defines contexts 1, 2, 3 and 7, which are absent here.
    /// </summary>
    public enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_NONE = 0,
        BG_ERROR_CONTEXT_LOCAL_FILE = 4,
        BG_ERROR_CONTEXT_REMOTE_FILE = 5,
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT = 6
    }

    public struct GUID
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        public byte[] Data4;
    }

    public struct _BG_JOB_PROGRESS
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }

    /// <summary>
    /// The BITS manager also offers GetJob and GetErrorDescription; this stub has neither.
    /// </summary>
    public interface IBackgroundCopyManager
    {
        void CreateJob(string DisplayName, BG_JOB_TYPE Type, out GUID pJobId, out IBackgroundCopyJob ppJob);
        void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum);
    }

    public interface IBackgroundCopyJob
    {
        void AddFile(string RemoteUrl, string LocalName);
        void EnumFiles(out IEnumBackgroundCopyFiles pEnum);
        void Suspend();
        void Resume();
        void Cancel();
        void Complete();
        void GetId(out GUID pVal);
        void GetProgress(out _BG_JOB_PROGRESS pVal);
        void GetState(out BG_JOB_STATE pVal);
        void GetError(out IBackgroundCopyError ppError);
        void GetDisplayName(out string pVal);
        void SetPriority(BG_JOB_PRIORITY Val);
        void SetNotifyFlags(uint Val);
        void SetNotifyInterface(object Val);
        void SetMinimumRetryDelay(uint Seconds);
        void SetProxySettings(BG_JOB_PROXY_USAGE ProxyUsage, string ProxyList, string ProxyBypassList);
    }

    public interface IBackgroundCopyFile
    {
        void GetRemoteName(out string pVal);
        void GetLocalName(out string pVal);
    }

    public interface IBackgroundCopyFile3 : IBackgroundCopyFile
    {
        void GetTemporaryName(out string pFilename);
    }

    public interface IBackgroundCopyError
    {
        void GetError(out BG_ERROR_CONTEXT pContext, out int pCode);
        void GetErrorDescription(uint LanguageId, out string pErrorDescription);
        void GetErrorContextDescription(uint LanguageId, out string pContextDescription);
    }

    public interface IBackgroundCopyCallback
    {
        void JobTransferred(IBackgroundCopyJob pJob);
        void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError);
        void JobModification(IBackgroundCopyJob pJob, uint dwReserved);
    }

    public interface IEnumBackgroundCopyJobs
    {
        void Next(uint celt, out IBackgroundCopyJob rgelt, ref uint pceltFetched);
        void Reset();
        void GetCount(out uint puCount);
    }

    public interface IEnumBackgroundCopyFiles
    {
        void Next(uint celt, out IBackgroundCopyFile rgelt, ref uint pceltFetched);
        void Reset();
        void GetCount(out uint puCount);
    }
}
