/*
 * Builds WCF REST channels to the entitlement, fulfillment, client-support and logging services
 * and bundles them into one IFulfillmentConnection. The static constructor runs before any member
 * is used: it reads the device's service tag into _deviceID and sets TLS 1.2, so every connection
 * made later carries that ID and protocol. CreateConnection picks the base URL from a registry
 * debug setting, unless a fake connection was set, in which case that object is returned.
 * CreateWebService gives each channel transport security, Basic credentials, an optional proxy and
 * an StpPasser inspector. The inspector is registered through GenericEndpointBehavior, which
 * copies its stored inspectors into the WCF runtime when the channel is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml;
using System.Net;
using Torritix.Core;
using log4net;
using ConfigKey = Torritix.Core.k.ConfigKey;
using Torritix.QUATAVIO.Entitlement.Contracts;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.ClientServices.Contracts;

namespace Torritix.Evrovex.WebApps.Fulfillment.Client
{
    public class FulfillmentServiceUtils
    {

        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Set once by InitializeServiceTag, and shared by every connection built here.
        /// </summary>
        private static string _deviceID;
        /// <summary>
        /// When non-null, CreateConnection returns this same instance to every caller instead of
        /// building channels, until it is set back to null.
        /// </summary>
        private static IFulfillmentConnection _fakeFulfillmentConnection = null;
        
        /// <summary>
        /// parse helper
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static AppConfig GetAppConfigFromXml(string xml)
        {
            // Null or empty input gives null rather than a deserialization error; other malformed
            // XML throws from ReadObject.
            if (string.IsNullOrEmpty(xml)) return null;
            using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
            {
                DataContractSerializer ser = new DataContractSerializer(typeof(AppConfig));
                return (AppConfig)ser.ReadObject(reader);
            }
        }

        /// <summary>
        /// Runs once, before the type is first used. Assigning SecurityProtocol replaces the
        /// process-wide protocol set rather than adding to it.
        /// </summary>
        static FulfillmentServiceUtils()
        {
            InitializeServiceTag();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Log.DebugFormat("System.Net.ServicePointManager.SecurityProtocol: {0}", System.Net.ServicePointManager.SecurityProtocol);
        }

        public static void SetFakeFulfillmentConnection(IFulfillmentConnection connection)
        {
            _fakeFulfillmentConnection = connection;
        }

        public static IFulfillmentConnection CreateConnection()
        {
            if (_fakeFulfillmentConnection != null) return _fakeFulfillmentConnection;
            
            string urlBase;

            // Only a registry value of exactly 1 selects the test server; a missing value defaults
            // to 0, and any other number means production.
            if (RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerServices, 0) == 1) //Test
            {
                Log.WarnFormat("Using SIT server services!");
                urlBase = "https://sit.services.example/SIT/";
            }
            else
            {
                urlBase = "https://cloud.services.example/";
            }

            Log.DebugFormat("Connecting to Services URL: {0}", urlBase);

            return CreateConnection(urlBase);

        }

        /// <summary>
        /// T must be a service contract that WebChannelFactory accepts. host and servicePath are
        /// joined by plain string concatenation, so host must end with '/' for the URI to form.
        /// </summary>
        public static T CreateWebService<T>(string host, string servicePath) where T : class
        {
            
                // Transport mode requires an https address; reply size is capped at
                // k.BindingMaxBufferSize.
                WebHttpBinding binding = new WebHttpBinding(WebHttpSecurityMode.Transport) { MaxReceivedMessageSize = k.BindingMaxBufferSize };
                WebChannelFactory<T> factory;


            if (NetworkUtils.IsProxyEnabled())
            {
                try
                {
                    Uri proxyAddress;
                    // Only an explicit proxy address turns off the system default proxy. If no
                    // address is returned, or the lookup throws, the binding keeps its default
                    // proxy setting, and the error is logged rather than raised.
                    if ((proxyAddress = NetworkUtils.GetProxyHTTPAddress()) != null)
                    {
                        binding.UseDefaultWebProxy = false;
                        binding.ProxyAddress = proxyAddress;
                        Log.InfoFormat("Using proxy server: {0}", proxyAddress);
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Not using proxy due to error: {0}", e.Message);
                }
            }
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                factory = new WebChannelFactory<T>(binding, new Uri(host + servicePath));
                factory.Credentials.UserName.UserName = "<USERNAME>";
                factory.Credentials.UserName.Password = "<PASSWORD>";
                // Must happen before CreateChannel, because the behavior copies its inspectors
                // into the client runtime when the factory opens.
                GenericEndpointBehavior.AddClientMessageInspector(factory.Endpoint, new StpPasser());

            return factory.CreateChannel();
        }

        private static IFulfillmentConnection CreateConnection(string uri)
        {

            // All four channels share one base URL; the logging channel uses the client service
            // path with an extra Logging/ segment.
            IDEEExternalServices entitlementChannel = CreateWebService<IDEEExternalServices>(uri, "DEEServices/DEE.svc/");
            IDFEExternal fulfillmentChannel = CreateWebService<IDFEExternal>(uri, "DFEServices/DFE.svc/");
            IClientSupport clientChannel = CreateWebService<IClientSupport>(uri, "ClientServices/Client.svc/");
            ILoggingService loggingChannel = CreateWebService<ILoggingService>(uri, "ClientServices/Client.svc/Logging/");

            // Every connection receives the static _deviceID captured at type initialization.
            return new TorritixItServicesConnection(_deviceID)
            {
                ClientChannel = clientChannel, EntitlementChannel = entitlementChannel, FulfillmentChannel = fulfillmentChannel, LoggingChannel = loggingChannel
            };
        }

        /// <summary>
        /// A PlatformNotSupportedException from the native call is logged as fatal and replaced
        /// with a fixed string, so the type still initializes. Any other exception escapes the
        /// static constructor and leaves the class unusable.
        /// </summary>
        private static void InitializeServiceTag()
        {
            try
            {
                _deviceID = ServiceTagWrapper.GetServiceTag();
            }
            catch (PlatformNotSupportedException ex)
            {
                Log.Fatal("Apparently we're using Windows XP", ex);
                _deviceID = "FAKE!";
            }
        }
    }


    /// <summary>
    /// Endpoint behavior that keeps lists of client and dispatch inspectors. When WCF builds the
    /// runtime it calls the matching Apply method, which adds each listed inspector in list order.
    /// </summary>
    public class GenericEndpointBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Reuses the behavior already on the endpoint, so repeated Add calls accumulate in one
        /// list. Behaviors is keyed by type, so adding a second instance would throw.
        /// </summary>
        public static GenericEndpointBehavior FindOrAddBehavior(ServiceEndpoint endpoint)
        {
            //find an existing behavior
            GenericEndpointBehavior behavior = endpoint.Behaviors.Find<GenericEndpointBehavior>();
            if (behavior == null)
            {
                //add a new one
                behavior = new GenericEndpointBehavior();
                endpoint.Behaviors.Add(behavior);
            }
            return behavior;

        }

        public static void AddClientMessageInspector(ServiceEndpoint endpoint, IClientMessageInspector inspector)
        {
            GenericEndpointBehavior behavior = GenericEndpointBehavior.FindOrAddBehavior(endpoint);
            behavior.ClientMessageInspector.Add(inspector);

        }

        public static void AddDispatchMessageInspector(ServiceEndpoint endpoint, IDispatchMessageInspector inspector)
        {
            GenericEndpointBehavior behavior = GenericEndpointBehavior.FindOrAddBehavior(endpoint);
            behavior.DispatchMessageInspector.Add(inspector);

        }

        public GenericEndpointBehavior()
        {
            this.ClientMessageInspector = new List<IClientMessageInspector>();
            this.DispatchMessageInspector = new List<IDispatchMessageInspector>();
        }

        /// <summary>
        /// Nothing to check or add here; only the two Apply methods do work.
        /// </summary>
        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (var inspector in DispatchMessageInspector)
            {
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(inspector);

            }
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            foreach (var inspector in ClientMessageInspector)
            {
                clientRuntime.MessageInspectors.Add(inspector);
            }
        }

        public List<IClientMessageInspector> ClientMessageInspector { get; set; }
        public List<IDispatchMessageInspector> DispatchMessageInspector { get; set; }
    }
}
