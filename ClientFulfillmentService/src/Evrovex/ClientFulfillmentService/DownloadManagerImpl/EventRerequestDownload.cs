namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    /// <summary>
    /// Event used to re-request a download.
    /// </summary>
    public class EventRerequestDownload : EventFromNetworkTransport
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EventRerequestDownload"/> class.
        /// </summary>
        /// <param name="dob">The download object.</param>
        public EventRerequestDownload(IDownloadObject dob)
            : base(dob)
        {
        }
    }
}
