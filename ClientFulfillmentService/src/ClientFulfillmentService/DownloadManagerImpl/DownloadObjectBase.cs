/*
 * Holds the state that every download object shares: the download and package ids, the source url,
 * the linked digital download record, and the previous and last generic state, which share one
 * lock object. Subclasses supply State, NetworkProvider, the control verbs and GetFullState. The
 * base only fills the ids and url from a DigitalDownload through SetLinkedDD, which the
 * record-taking constructor calls. Visible is true only while the flag is set and a record is
 * linked, so an object built without a record stays invisible.
 */
namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public abstract class DownloadObjectBase : IDownloadObject
    {
        protected long _downloadId;
        protected long _packageId;
        protected string _url;

        protected bool _visible = true;

        protected Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload _digitalDownload;

        protected GenericDownloadState _prevState = GenericDownloadState.Unknown;
        protected GenericDownloadState _lastState = GenericDownloadState.Unknown;
        /// <summary>
        /// Guards _prevState and _lastState; subclasses take it for every read or change of either.
        /// </summary>
        protected object _stateLock = new object();

        protected DownloadObjectBase()
        {
            ErrorType = DownloadErrorType.None;
        }

        protected DownloadObjectBase(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd)
        {
            ErrorType = DownloadErrorType.None;
            SetLinkedDD(dd);
        }

        public abstract GenericDownloadState State { get; }

        public void SetLinkedDD(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd)
        {
            _downloadId = dd.DigitalDownloadID;
            _packageId = dd.PackageID;
            // A url that is already set is kept. Otherwise only the first download location is
            // taken, and a null or empty list leaves _url unset.
            if (string.IsNullOrEmpty(_url) && dd.DownloadLocations != null &&
                dd.DownloadLocations.Count > 0)
                _url = dd.DownloadLocations[0];
            _digitalDownload = dd;
            _visible = true;
        }

        public abstract NetworkProvider NetworkProvider { get; }

        public DownloadErrorType ErrorType { get; set; }

        public System.Guid BigId
        {
            get { return Controller.MakeGuid(_packageId, _downloadId); }
        }

        public long DId { get { return _downloadId; } }

        public long PId { get { return _packageId; } }

        public bool Visible
        {
            get { return _visible && LinkedDD != null; }
        }

        public string Url
        {
            get { return _url; }
        }

        public string DestinationPath { get; set; }

        public Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload LinkedDD
        {
            get { return _digitalDownload; }
        }

        public abstract void Resume();

        public abstract void Pause();

        public abstract void Stop();

        public abstract void Delete();

        public abstract EntitlementState GetFullState();
    }
}
