using System;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public interface IDownloadObject
    {
        /// <summary>
        /// It is Transfer Id
        /// </summary>
        Guid BigId { get; }
        /// <summary>
        /// It's the Digital Download ID
        /// </summary>
        long DId { get; }
        /// <summary>
        /// It's the Product Delivery ID
        /// </summary>
        long PId { get; }
        string Url { get; }
        /// <summary>
        /// DestinationPath is the only settable property here; LinkedDD changes only through
        /// SetLinkedDD.
        /// </summary>
        string DestinationPath { get; set; }
        GenericDownloadState State { get; }
        /// <summary>
        /// NetworkProvider has one member, MsBits, which is also its zero value.
        /// </summary>
        NetworkProvider NetworkProvider { get; }
        DownloadErrorType ErrorType { get; }
        void Resume();
        void Pause();
        void Stop();
        void Delete();

        bool Visible { get; }
        /// <summary>
        /// Gets the linked Digital Download object.
        /// </summary>
        DigitalDownload LinkedDD { get; }

        EntitlementState GetFullState();

        void SetLinkedDD(DigitalDownload dd);
    }
}
