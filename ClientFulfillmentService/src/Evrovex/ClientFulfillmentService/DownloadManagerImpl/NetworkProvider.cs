/*
 * Identifies the transport that carries a download; MsBits is the only member.
 */
namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public enum NetworkProvider
    {
        MsBits,
    }
}
