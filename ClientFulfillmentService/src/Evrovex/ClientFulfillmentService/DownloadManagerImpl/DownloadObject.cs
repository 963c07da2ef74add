/*
 * Defines the common surface of a tracked download and a base class that holds the identity shared
 * by every transport. The base stores the download and package ids, URL, linked digital download,
 * destination and error type. Subclasses supply the state, the network provider and the Resume,
 * Pause, Stop, Delete and GetFullState operations, and use _prevState, _lastState and _stateLock
 * to record state changes.
 */
using System;
using BackgroundCopyManager;
using Torritix.Evrovex.Core;
 
namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
	public interface IDownloadObject
	{
		GenericDownloadState State { get; }
 
		NetworkProvider NetworkProvider { get; }
 
		DownloadErrorType ErrorType { get; set; }
 
		Guid BigId { get; }
 
		long DId { get; } // DownloadID
 
		long PId { get; } // Package ID
		
		bool Visible { get; }
 
		string Url { get; }
 
		string DestinationPath { get; set; }
 
		Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload LinkedDD { get; }
 
		void Resume();
 
		void Pause();
 
		void Stop();
 
		void Delete();
 
		EntitlementState GetFullState();
	}
 
	public abstract class DownloadObjectBase : IDownloadObject
	{
	    protected long _downloadId;
		protected long _packageId;
		protected string _url;
		protected Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload _digitalDownload;
		private DownloadErrorType _errorType;
		private string _destinationPath;
		
		protected bool _visible = true;
		protected GenericDownloadState _prevState = GenericDownloadState.Unknown;
		protected GenericDownloadState _lastState = GenericDownloadState.Unknown;
		protected object _stateLock = new Object();
 
		public abstract GenericDownloadState State { get; }
 
		public abstract NetworkProvider NetworkProvider { get; }
 
		public abstract void Resume();
		public abstract void Pause();
		public abstract void Stop();
		public abstract void Delete();
		public abstract EntitlementState GetFullState();
 
		protected DownloadObjectBase()
		{
		    ErrorType = DownloadErrorType.None;
		}
 
		protected DownloadObjectBase(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd)
		{
		    ErrorType = DownloadErrorType.None;
		    SetLinkedDD(dd);
		}
 
		/// <summary>
		/// Copies both ids from dd and marks the object visible. The first download location
		/// becomes the URL only while no URL is set, so a URL already read from an existing job is
		/// kept on relinking. A null dd throws on the first line.
		/// </summary>
		public void SetLinkedDD(Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload dd)
		{
		    _downloadId = dd.DigitalDownloadID;
			_packageId = dd.PackageID;
			if (String.IsNullOrEmpty(_url) && dd.DownloadLocations != null && dd.DownloadLocations.Count > 0) _url = dd.DownloadLocations[0];
			_digitalDownload = dd;
			_visible = true;
        }
 
	    public DownloadErrorType ErrorType
		{
			get { return _errorType; }
			set { _errorType = value; }
		}
 
		public Guid BigId
		{
			// Recomputed from the package and download ids on every read, so the value changes
			// when SetLinkedDD brings other ids.
			get { return Controller.MakeGuid( _packageId, _downloadId ); }
		}
 
		public long DId
		{
			get { return _downloadId; }
		}
 
		public long PId
		{
			get { return _packageId; }
		}
 
		public bool Visible
		{
			// An object with no linked DigitalDownload, such as one rebuilt from an existing job
			// before SetLinkedDD runs, is never visible.
			get { return (_visible && (LinkedDD != null)); }
		}
 
		public string Url
		{
			get { return _url; }
		}
 
		public string DestinationPath
		{
			get { return _destinationPath; }
			set { _destinationPath = value; }
		}
 
		public Torritix.QUATAVIO.DigitalFulfillment.Contracts.DigitalDownload LinkedDD
		{
			get { return _digitalDownload; }
		}
 
	}
}
