// Stand-in for the Windows Background Intelligent Transfer Service (BITS): a managed job queue that
// really downloads over HTTP/HTTPS (HttpWebRequest, one background thread per active job) into a
// temporary file beside the local name, resumes with a Range request, retries transient errors after
// the minimum retry delay, moves the file to its local name on Complete, and calls the notify
// interface (JobTransferred / JobError / JobModification) on its own thread, as BITS does. Like BITS,
// the queue outlives the process: jobs are kept in <system temp folder>/bits-jobs.xml and jobs that
// were active are started again when a process first uses the queue.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

namespace BackgroundCopyManager
{
    public class BackgroundCopyManager3_0Class : IBackgroundCopyManager
    {
        public void CreateJob(string DisplayName, BG_JOB_TYPE Type, out GUID pJobId, out IBackgroundCopyJob ppJob)
        {
            // BITS can also create upload and upload-reply jobs, but this stub refuses every type
            // except download with E_INVALIDARG.
            if (Type != BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD) throw Hr.Error(Hr.E_INVALIDARG, "Only download jobs are supported.");
            var job = new BitsJob(Guid.NewGuid(), DisplayName ?? "", Environment.UserName);
            JobStore.Add(job);
            pJobId = Hr.ToGUID(job.Id);
            ppJob = job;
        }

        /// <summary>Flag 1 (all users) lists every job; 0 lists the current user's jobs.</summary>
        public void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum)
        {
            // Owners are compared by user name here, whereas BITS uses the account SID. Flag 1
            // lists every user's jobs without the administrator rights that BITS requires for it.
            ppEnum = new JobEnum(JobStore.Snapshot().Where(j => (dwFlags & 1) != 0 || j.Owner == Environment.UserName).ToList<IBackgroundCopyJob>());
        }
    }

    internal static class Hr
    {
        public const uint E_INVALIDARG = 0x80070057, BG_E_INVALID_STATE = 0x80200002, BG_E_EMPTY = 0x80200003,
            BG_E_ERROR_INFORMATION_UNAVAILABLE = 0x8020000F, BG_E_NETWORK_DISCONNECTED = 0x80200010,
            BG_E_HTTP_ERROR_BASE = 0x80190000, PATH_NOT_FOUND = 0x80070003;

        public static COMException Error(uint hr, string message) { return new COMException(message, unchecked((int)hr)); }

        public static GUID ToGUID(Guid g)
        {
            var b = g.ToByteArray();
            return new GUID { Data1 = BitConverter.ToUInt32(b, 0), Data2 = BitConverter.ToUInt16(b, 4), Data3 = BitConverter.ToUInt16(b, 6), Data4 = b.Skip(8).ToArray() };
        }
    }

    /// <summary>The process-wide queue and its file.</summary>
    internal static class JobStore
    {
        private static readonly List<BitsJob> Jobs = new List<BitsJob>();
        private static readonly string FilePath = Path.Combine(Path.GetTempPath(), "bits-jobs.xml");
        private static readonly BlockingCollection<Action> Notifications = new BlockingCollection<Action>();

        static JobStore()
        {
            new Thread(() => { foreach (var a in Notifications.GetConsumingEnumerable()) { try { a(); } catch (Exception) { } } })
                { IsBackground = true, Name = "BITS notifications" }.Start();
            if (!File.Exists(FilePath)) return;
            try
            {
                foreach (var e in XDocument.Load(FilePath).Root.Elements("job")) Jobs.Add(BitsJob.FromXml(e));
            }
            catch (Exception) { Jobs.Clear(); } // a damaged queue file is dropped, as BITS drops a corrupt state file
            foreach (var job in Jobs.ToList()) job.RestartIfActive();
        }

        public static void Add(BitsJob job) { lock (Jobs) Jobs.Add(job); Save(); }
        public static void Remove(BitsJob job) { lock (Jobs) Jobs.Remove(job); Save(); }
        public static List<BitsJob> Snapshot() { lock (Jobs) return Jobs.ToList(); }
        public static void Post(Action a) { Notifications.Add(a); }

        public static void Save()
        {
            lock (Jobs)
            {
                var tmp = FilePath + ".new";
                new XDocument(new XElement("jobs", Jobs.Select(j => j.ToXml()))).Save(tmp);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
        }
    }

    internal class BitsFile : IBackgroundCopyFile3
    {
        public string Remote, Local, Temp;
        public long Total = -1, Done;
        public bool Finished;

        public void GetRemoteName(out string pVal) { pVal = Remote; }
        public void GetLocalName(out string pVal) { pVal = Local; }
        public void GetTemporaryName(out string pFilename) { pFilename = Temp; }
    }

    internal class BitsError : IBackgroundCopyError
    {
        public readonly BG_ERROR_CONTEXT Context;
        public readonly int Code;
        public readonly string Description;

        public BitsError(BG_ERROR_CONTEXT context, uint code, string description) { Context = context; Code = unchecked((int)code); Description = description; }

        public void GetError(out BG_ERROR_CONTEXT pContext, out int pCode) { pContext = Context; pCode = Code; }
        /// <summary>
        /// LanguageId is ignored here and in GetErrorContextDescription, so the texts are always
        /// these English ones; BITS returns them in the language asked for where it can.
        /// </summary>
        public void GetErrorDescription(uint LanguageId, out string pErrorDescription) { pErrorDescription = Description + "\r\n"; }

        public void GetErrorContextDescription(uint LanguageId, out string pContextDescription)
        {
            switch (Context)
            {
                case BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE: pContextDescription = "The error happened while the local file was being written.\r\n"; break;
                case BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE: pContextDescription = "The error happened while the remote file was being read.\r\n"; break;
                case BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT: pContextDescription = "The error happened in the network connection.\r\n"; break;
                default: pContextDescription = "No error context.\r\n"; break;
            }
        }
    }

    /// <summary>A failed transfer attempt: transient ones are retried, the others end the job in Error.</summary>
    internal class TransferFailure : Exception
    {
        public readonly BitsError Error;
        public readonly bool Transient;
        public TransferFailure(BG_ERROR_CONTEXT context, uint code, string description, bool transient) : base(description) { Error = new BitsError(context, code, description); Transient = transient; }
    }

    internal class BitsJob : IBackgroundCopyJob
    {
        private const uint NotifyTransferred = 1, NotifyError = 2, NotifyDisable = 4, NotifyModification = 8;
        private const ulong SizeUnknown = ulong.MaxValue;
        private static readonly TimeSpan NoProgressTimeout = TimeSpan.FromDays(14);

        public readonly Guid Id;
        public readonly string Owner;
        private readonly string _name;
        private readonly object _sync = new object();
        private readonly List<BitsFile> _files = new List<BitsFile>();
        private BG_JOB_STATE _state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
        private BG_JOB_PRIORITY _priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
        private BG_JOB_PROXY_USAGE _proxyUsage = BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_PRECONFIG;
        private string _proxyList, _proxyBypass;
        private uint _notifyFlags = NotifyTransferred | NotifyError, _retryDelay = 600;
        private IBackgroundCopyCallback _notify;
        private BitsError _error;
        private int _generation; // raised by every control call, so a transfer thread of an older run stops
        private HttpWebRequest _request;
        private DateTime _lastProgress = DateTime.Now, _lastProgressNotify;

        public BitsJob(Guid id, string name, string owner) { Id = id; _name = name; Owner = owner; }

        public void AddFile(string RemoteUrl, string LocalName)
        {
            Uri uri;
            // BITS also accepts SMB (UNC) remote names, but this stub takes only absolute http and
            // https URLs.
            if (!Uri.TryCreate(RemoteUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw Hr.Error(Hr.E_INVALIDARG, "The remote name must be an http or https URL: " + RemoteUrl);
            if (string.IsNullOrEmpty(LocalName) || !Path.IsPathRooted(LocalName))
                throw Hr.Error(Hr.E_INVALIDARG, "The local name must be a full path: " + LocalName);
            lock (_sync)
            {
                CheckLive();
                var temp = Path.Combine(Path.GetDirectoryName(LocalName), "BIT" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant() + ".tmp");
                _files.Add(new BitsFile { Remote = RemoteUrl, Local = LocalName, Temp = temp });
            }
            JobStore.Save();
        }

        public void EnumFiles(out IEnumBackgroundCopyFiles pEnum) { lock (_sync) pEnum = new FileEnum(_files.ToList<IBackgroundCopyFile>()); }

        public void Resume()
        {
            lock (_sync)
            {
                CheckLive();
                if (_files.Count == 0) throw Hr.Error(Hr.BG_E_EMPTY, "The job has no files.");
                if (_state != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED && _state != BG_JOB_STATE.BG_JOB_STATE_ERROR && _state != BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR) return;
                Start();
            }
            Changed();
        }

        public void Suspend()
        {
            lock (_sync)
            {
                CheckLive();
                if (_state == BG_JOB_STATE.BG_JOB_STATE_SUSPENDED) return;
                Stop(BG_JOB_STATE.BG_JOB_STATE_SUSPENDED);
            }
            Changed();
        }

        public void Cancel()
        {
            lock (_sync)
            {
                CheckLive();
                Stop(BG_JOB_STATE.BG_JOB_STATE_CANCELLED);
                foreach (var f in _files) TryDelete(f.Temp);
            }
            JobStore.Remove(this);
        }

        /// <summary>Moves each fully transferred file to its local name; the others are dropped.</summary>
        public void Complete()
        {
            lock (_sync)
            {
                CheckLive();
                Stop(_state);
                foreach (var f in _files)
                {
                    if (!f.Finished) { TryDelete(f.Temp); continue; }
                    try
                    {
                        if (File.Exists(f.Local)) File.Delete(f.Local);
                        File.Move(f.Temp, f.Local);
                    }
                    catch (Exception e) { throw new COMException("Cannot move " + f.Temp + " to " + f.Local + ": " + e.Message, e.HResult); }
                }
                _state = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
            }
            JobStore.Remove(this);
        }

        public void GetId(out GUID pVal) { pVal = Hr.ToGUID(Id); }
        public void GetDisplayName(out string pVal) { pVal = _name; }
        public void GetState(out BG_JOB_STATE pVal) { lock (_sync) pVal = _state; }

        public void GetProgress(out _BG_JOB_PROGRESS pVal)
        {
            lock (_sync)
            {
                pVal = new _BG_JOB_PROGRESS
                {
                    BytesTotal = _files.Any(f => f.Total < 0) ? SizeUnknown : (ulong)_files.Sum(f => f.Total),
                    BytesTransferred = (ulong)_files.Sum(f => f.Done),
                    FilesTotal = (uint)_files.Count,
                    FilesTransferred = (uint)_files.Count(f => f.Finished)
                };
            }
        }

        public void GetError(out IBackgroundCopyError ppError)
        {
            lock (_sync)
            {
                if (_error == null) throw Hr.Error(Hr.BG_E_ERROR_INFORMATION_UNAVAILABLE, "The job has no error.");
                ppError = _error;
            }
        }

        /// <summary>
        /// The priority is only stored and saved, never read by a transfer. Every resumed job here
        /// starts its own thread at once, whereas BITS schedules jobs by priority.
        /// </summary>
        public void SetPriority(BG_JOB_PRIORITY Val) { lock (_sync) _priority = Val; JobStore.Save(); }
        public void SetNotifyFlags(uint Val) { lock (_sync) _notifyFlags = Val; JobStore.Save(); }
        /// <summary>
        /// Stored exactly as given; BITS raises any delay below 5 seconds to 5.
        /// </summary>
        public void SetMinimumRetryDelay(uint Seconds) { lock (_sync) _retryDelay = Seconds; JobStore.Save(); }

        public void SetNotifyInterface(object Val)
        {
            if (Val != null && !(Val is IBackgroundCopyCallback)) throw new InvalidCastException("The notify interface must implement IBackgroundCopyCallback.");
            lock (_sync) _notify = (IBackgroundCopyCallback)Val;
        }

        public void SetProxySettings(BG_JOB_PROXY_USAGE ProxyUsage, string ProxyList, string ProxyBypassList)
        {
            if (ProxyUsage == BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE && string.IsNullOrWhiteSpace(ProxyList))
                throw Hr.Error(Hr.E_INVALIDARG, "An override needs a proxy list.");
            lock (_sync) { _proxyUsage = ProxyUsage; _proxyList = ProxyList; _proxyBypass = ProxyBypassList; }
            JobStore.Save();
        }

        private void CheckLive()
        {
            if (_state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED || _state == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
                throw Hr.Error(Hr.BG_E_INVALID_STATE, "The job is " + _state + ".");
        }

        // Called with _sync held.
        private void Start()
        {
            _state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
            _lastProgress = DateTime.Now;
            var generation = ++_generation;
            Monitor.PulseAll(_sync);
            new Thread(() => Run(generation)) { IsBackground = true, Name = "BITS job " + _name }.Start();
        }

        // Called with _sync held.
        private void Stop(BG_JOB_STATE state)
        {
            _generation++;
            _state = state;
            Monitor.PulseAll(_sync);
            if (_request != null) _request.Abort();
            _request = null;
        }

        public void RestartIfActive()
        {
            lock (_sync)
                if (_state == BG_JOB_STATE.BG_JOB_STATE_QUEUED || _state == BG_JOB_STATE.BG_JOB_STATE_CONNECTING ||
                    _state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING || _state == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
                    Start();
        }

        /// <summary>Saves the queue and tells the notify interface that the job changed.</summary>
        private void Changed()
        {
            JobStore.Save();
            Notify(NotifyModification, n => n.JobModification(this, 0));
        }

        private void Notify(uint flag, Action<IBackgroundCopyCallback> call)
        {
            IBackgroundCopyCallback n;
            lock (_sync)
            {
                if ((_notifyFlags & flag) == 0 || (_notifyFlags & NotifyDisable) != 0 || _notify == null) return;
                n = _notify;
            }
            JobStore.Post(() => call(n));
        }

        /// <summary>Moves the job of run <paramref name="generation"/> to a new state; false when the run was stopped.</summary>
        private bool SetState(int generation, BG_JOB_STATE state)
        {
            lock (_sync)
            {
                if (generation != _generation) return false;
                if (_state == state) return true;
                _state = state;
                if (state != BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR && state != BG_JOB_STATE.BG_JOB_STATE_ERROR) _error = null;
            }
            Changed();
            return true;
        }

        private void Run(int generation)
        {
            while (true)
            {
                BitsFile file;
                lock (_sync) file = _files.FirstOrDefault(f => !f.Finished);
                if (file == null)
                {
                    if (SetState(generation, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED))
                        Notify(NotifyTransferred, n => n.JobTransferred(this));
                    return;
                }
                try
                {
                    if (!Transfer(generation, file)) return;
                }
                catch (TransferFailure failure)
                {
                    BitsError error;
                    lock (_sync)
                    {
                        if (generation != _generation) return;
                        var transient = failure.Transient && DateTime.Now - _lastProgress < NoProgressTimeout;
                        _error = failure.Error;
                        _state = transient ? BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR : BG_JOB_STATE.BG_JOB_STATE_ERROR;
                        error = transient ? null : _error;
                    }
                    Changed();
                    if (error != null) { Notify(NotifyError, n => n.JobError(this, error)); return; }
                    lock (_sync)
                    {
                        var until = DateTime.Now.AddSeconds(_retryDelay);
                        while (generation == _generation && DateTime.Now < until) Monitor.Wait(_sync, until - DateTime.Now);
                    }
                    if (!SetState(generation, BG_JOB_STATE.BG_JOB_STATE_QUEUED)) return;
                }
            }
        }

        /// <summary>Downloads one file into its temporary name; false when the run was stopped.</summary>
        private bool Transfer(int generation, BitsFile file)
        {
            if (!SetState(generation, BG_JOB_STATE.BG_JOB_STATE_CONNECTING)) return false;
            if (!Directory.Exists(Path.GetDirectoryName(file.Local)))
                throw new TransferFailure(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE, Hr.PATH_NOT_FOUND, "The folder of " + file.Local + " does not exist.", true);
            var have = File.Exists(file.Temp) ? new FileInfo(file.Temp).Length : 0;
            var request = (HttpWebRequest)WebRequest.Create(file.Remote);
            request.Timeout = request.ReadWriteTimeout = 60000;
            lock (_sync)
            {
                if (generation != _generation) return false;
                if (_proxyUsage == BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_NO_PROXY) request.Proxy = null;
                else if (_proxyUsage == BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE) request.Proxy = MakeProxy(_proxyList, _proxyBypass);
                _request = request;
            }
            if (have > 0) request.AddRange(have);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var input = response.GetResponseStream())
                {
                    var append = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    FileStream output;
                    try { output = new FileStream(file.Temp, append ? FileMode.Append : FileMode.Create, FileAccess.Write); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw LocalFailure(e); }
                    using (output)
                    {
                        lock (_sync)
                        {
                            file.Done = append ? have : 0;
                            file.Total = response.ContentLength < 0 ? -1 : file.Done + response.ContentLength;
                        }
                        if (!SetState(generation, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)) return false;
                        var buffer = new byte[65536];
                        while (true)
                        {
                            var n = input.Read(buffer, 0, buffer.Length);
                            if (n == 0) break;
                            try { output.Write(buffer, 0, n); }
                            catch (IOException e) { throw LocalFailure(e); }
                            bool report;
                            lock (_sync)
                            {
                                if (generation != _generation) return false;
                                file.Done += n;
                                _lastProgress = DateTime.Now;
                                report = DateTime.Now - _lastProgressNotify > TimeSpan.FromMilliseconds(500);
                                if (report) _lastProgressNotify = DateTime.Now;
                            }
                            if (report) Notify(NotifyModification, x => x.JobModification(this, 0));
                        }
                    }
                    lock (_sync)
                    {
                        if (generation != _generation) return false;
                        if (file.Total >= 0 && file.Done < file.Total)
                            throw new TransferFailure(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE, Hr.BG_E_HTTP_ERROR_BASE | 206,
                                string.Format("The connection closed after {0} of {1} bytes.", file.Done, file.Total), true);
                        file.Total = file.Done;
                        file.Finished = true;
                    }
                    JobStore.Save();
                    return true;
                }
            }
            catch (WebException e)
            {
                lock (_sync) if (generation != _generation) return false;
                var http = e.Response as HttpWebResponse;
                if (http != null)
                {
                    var status = (int)http.StatusCode;
                    if (status == 416) TryDelete(file.Temp); // the partial file does not fit the remote one: start over
                    throw new TransferFailure(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE, Hr.BG_E_HTTP_ERROR_BASE | (uint)status,
                        string.Format("HTTP status {0}: {1}.", status, http.StatusDescription), status >= 500 || status == 408 || status == 416);
                }
                if (e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure)
                    throw new TransferFailure(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT, 0x80072F8F, e.Message, false);
                uint code = !NetworkInterface.GetIsNetworkAvailable() ? Hr.BG_E_NETWORK_DISCONNECTED
                    : e.Status == WebExceptionStatus.NameResolutionFailure ? 0x80072EE7
                    : e.Status == WebExceptionStatus.ConnectFailure ? 0x80072EFD
                    : e.Status == WebExceptionStatus.Timeout ? 0x80072EE2 : 0x80072EFE;
                throw new TransferFailure(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT, code, e.Message, true);
            }
            catch (IOException e)
            {
                lock (_sync) if (generation != _generation) return false;
                throw new TransferFailure(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT, 0x80072EFE, e.Message, true);
            }
            finally
            {
                lock (_sync) if (_request == request) _request = null;
            }
        }

        private static TransferFailure LocalFailure(Exception e)
        {
            var missing = e is DirectoryNotFoundException;
            return new TransferFailure(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE, missing ? Hr.PATH_NOT_FOUND : unchecked((uint)e.HResult), e.Message, missing);
        }

        /// <summary>BITS lists proxies as "host:port" (or "http=host:port") separated by spaces; the first is used.</summary>
        private static WebProxy MakeProxy(string list, string bypass)
        {
            var first = list.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)[0];
            if (first.Contains("=")) first = first.Substring(first.IndexOf('=') + 1);
            if (!first.Contains("://")) first = "http://" + first;
            var entries = (bypass ?? "").Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return new WebProxy(first, entries.Contains("<local>"), entries.Where(b => b != "<local>").Select(b => "^" + System.Text.RegularExpressions.Regex.Escape(b).Replace("\\*", ".*") + "$").ToArray());
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
        }

        public XElement ToXml()
        {
            lock (_sync)
                return new XElement("job", new XAttribute("id", Id), new XAttribute("name", _name), new XAttribute("owner", Owner),
                    new XAttribute("state", _state), new XAttribute("priority", _priority), new XAttribute("notifyFlags", _notifyFlags),
                    new XAttribute("retryDelay", _retryDelay), new XAttribute("proxyUsage", _proxyUsage),
                    new XAttribute("proxyList", _proxyList ?? ""), new XAttribute("proxyBypass", _proxyBypass ?? ""),
                    _error == null ? null : new XElement("error", new XAttribute("context", _error.Context), new XAttribute("code", _error.Code), _error.Description),
                    _files.Select(f => new XElement("file", new XAttribute("remote", f.Remote), new XAttribute("local", f.Local),
                        new XAttribute("temp", f.Temp), new XAttribute("total", f.Total), new XAttribute("finished", f.Finished))));
        }

        public static BitsJob FromXml(XElement e)
        {
            var job = new BitsJob((Guid)e.Attribute("id"), (string)e.Attribute("name"), (string)e.Attribute("owner"))
            {
                _state = (BG_JOB_STATE)Enum.Parse(typeof(BG_JOB_STATE), (string)e.Attribute("state")),
                _priority = (BG_JOB_PRIORITY)Enum.Parse(typeof(BG_JOB_PRIORITY), (string)e.Attribute("priority")),
                _notifyFlags = (uint)e.Attribute("notifyFlags"),
                _retryDelay = (uint)e.Attribute("retryDelay"),
                _proxyUsage = (BG_JOB_PROXY_USAGE)Enum.Parse(typeof(BG_JOB_PROXY_USAGE), (string)e.Attribute("proxyUsage")),
                _proxyList = (string)e.Attribute("proxyList"),
                _proxyBypass = (string)e.Attribute("proxyBypass")
            };
            var error = e.Element("error");
            if (error != null)
                job._error = new BitsError((BG_ERROR_CONTEXT)Enum.Parse(typeof(BG_ERROR_CONTEXT), (string)error.Attribute("context")), unchecked((uint)(int)error.Attribute("code")), error.Value);
            foreach (var f in e.Elements("file"))
            {
                var file = new BitsFile { Remote = (string)f.Attribute("remote"), Local = (string)f.Attribute("local"), Temp = (string)f.Attribute("temp"),
                                          Total = (long)f.Attribute("total"), Finished = (bool)f.Attribute("finished") };
                file.Done = File.Exists(file.Temp) ? new FileInfo(file.Temp).Length : 0;
                if (file.Finished && file.Done != file.Total) file.Finished = false; // the temporary file changed: fetch it again
                job._files.Add(file);
            }
            return job;
        }
    }

    internal class Cursor<T>
    {
        private readonly List<T> _items;
        private int _next;
        public Cursor(List<T> items) { _items = items; }

        public void Next(uint celt, out T rgelt, ref uint pceltFetched)
        {
            // Hands out at most one item per call whatever celt is, while BITS fills up to celt
            // items per call.
            rgelt = celt > 0 && _next < _items.Count ? _items[_next++] : default(T);
            pceltFetched = rgelt == null ? 0u : 1u;
        }

        public void Reset() { _next = 0; }
        public void GetCount(out uint puCount) { puCount = (uint)_items.Count; }
    }

    internal class JobEnum : Cursor<IBackgroundCopyJob>, IEnumBackgroundCopyJobs { public JobEnum(List<IBackgroundCopyJob> jobs) : base(jobs) { } }
    internal class FileEnum : Cursor<IBackgroundCopyFile>, IEnumBackgroundCopyFiles { public FileEnum(List<IBackgroundCopyFile> files) : base(files) { } }
}
