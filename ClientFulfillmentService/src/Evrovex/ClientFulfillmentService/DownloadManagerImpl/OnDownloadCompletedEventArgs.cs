/*
 * Carries the finished job to subscribers of DownloadManager.DownloadCompleted.
 */
using System;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.Evrovex.Core;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
	public class OnDownloadCompletedEventArgs : EventArgs
	{
		private readonly IDownloadObject _obj;

		public OnDownloadCompletedEventArgs(IDownloadObject obj)
		{
			this._obj = obj;
		}

		public IDownloadObject DownloadObject
		{
			get { return _obj; }
		}
	}
}
