using System.Net;

namespace Torritix.Core
{
    /// <summary>
    /// The WebClient the service downloads its self-update with. The caller sets the proxy and
    /// the user agent itself; this class adds nothing to WebClient.
    /// </summary>
    public class CirrusWebClient : WebClient
    {
    }
}
