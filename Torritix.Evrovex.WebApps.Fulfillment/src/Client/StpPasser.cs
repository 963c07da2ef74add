/*
 * Client message inspector that adds a service-tag header, a client version header and a Basic
 * Authorization header to each outgoing request. It turns any reply that is not 200 into an
 * exception. CreateWebService attaches it to every channel.
 */
using System;

using System.Net;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;


namespace Torritix.Evrovex.WebApps.Fulfillment.Client
{
    public class StpPasser : IClientMessageInspector
    {
        /// <summary>
        /// Static, so the version read on the first request is reused by every instance afterwards.
        /// </summary>
        private static Version _currentVersion;
        
        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            var httpResponse = (HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name];
            // Any status other than 200 OK throws a plain Exception, including other 2xx codes
            // such as 201 or 204.
            switch (httpResponse.StatusCode)
            {
                case HttpStatusCode.OK:
                    break;
                default:
                    throw new Exception(string.Format("The service returned unexpected Status Code '{0}'.", httpResponse.StatusCode));
            }
        }

        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
        {
            HttpRequestMessageProperty httpRequest;
            // Reuses an existing HTTP property so headers set elsewhere are kept; otherwise
            // creates one and stores it on the message.
            if (request.Properties.ContainsKey(HttpRequestMessageProperty.Name))
            {
                httpRequest = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
            }

            else
            {
                httpRequest = new HttpRequestMessageProperty();
                request.Properties[HttpRequestMessageProperty.Name] = httpRequest;
            }
            httpRequest.Headers["X-Torritix-STP"] = Torritix.Evrovex.WebApps.Fulfillment.Client.ServiceTagWrapper.GetServiceTagPlus();

            // A failure to read the version is swallowed, so the request goes out without the
            // version header rather than failing.
            try
            {
                if (_currentVersion == null)
                    _currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

                httpRequest.Headers["X-Torritix-CirrusClientVersion"] = _currentVersion.ToString();
            }
            catch
            {
                // NOP
            }

            // Base64 of ASCII 'user:password' prefixed with 'Basic ', the standard Basic scheme
            // form.
            httpRequest.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("<USERNAME>:<PASSWORD>"));

            // No correlation state is needed, since AfterReceiveReply only checks the status code.
            return null;
        }
    }
}
