/*
 * Defines the contract for one download item: identifiers, source URL, destination, state and
 * error kind, plus controls to pause, resume, stop or delete it. Transports report each item's
 * errors, acknowledgement and progress back through a callback interface. A flags enum chooses
 * which notifications are raised.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using System.Timers;
using System.Diagnostics.Contracts;
using log4net.Repository.Hierarchy;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public interface IDownloadObject
    {
        Guid BigId { get; }
        long DId { get; }
        long PId { get; }
        String Url { get; }
        /// <summary>
        /// Unlike the other data members, the destination can be reassigned after the item exists.
        /// </summary>
        String DestinationPath { get; set; }
        GenericDownloadState State { get; }

        NetworkProvider NetworkProvider { get; }

        DownloadErrorType ErrorType { get; }

        void Resume();
        void Pause();
        void Stop();
        void Delete();
        Boolean Visible { get; }
        DigitalDownload LinkedDD { get; }
        EntitlementState GetFullState();
        void SetLinkedDD(DigitalDownload dd);
    }

    public enum NetworkProvider
    {
        MsBits,
    }

    public interface IDownloadTransportCallbacks
    {
        void OnDownloadTemporaryError(IDownloadObject item);
        void OnDownloadAcknowledged(IDownloadObject item);
        /// <summary>
        /// Only the failure callback carries a message describing the cause.
        /// </summary>
        void OnDownloadFailed(IDownloadObject item, String message);
        void OnDownloadUpdated(IDownloadObject item);
    }

    // Optional flags that control notifications.
    [Flags]
    public enum MsBitsNotifyFlags
    {
        BgNotifyJobTransferred = 0x0001,
        BgNotifyJobError = 0x0002,
        BgNotifyDisable = 0x0004,
        BgNotifyJobModification = 0x0008,
        BgNotifyFileTransferred = 0x0010,
        /// <summary>
        /// 0x001B is 0x01 | 0x02 | 0x08 | 0x10 (27), combining every flag except BgNotifyDisable
        /// (0x04).
        /// </summary>
        BgNotifyAll = 0x001B,
    }
}
