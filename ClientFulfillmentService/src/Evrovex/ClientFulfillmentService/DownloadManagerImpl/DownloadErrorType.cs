/*
 * Classifies why a download failed, with None meaning no error.
 */
namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public enum DownloadErrorType
    {
        None = 0,
        Http403 = 1,
        RetryTimeout = 2,
        Unknown = 3
    }
}
