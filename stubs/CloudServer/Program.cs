// Stand-in for the cloud services the client calls (DEE entitlements, DFE downloads, ClientServices
// config/has-work/logging), the package file host and the DAWS event server. One service host with
// WebHttp endpoints over the 001 contracts answers from a data folder; the production and the SIT
// prefix share the handlers. (Mono's WebServiceHost refuses a service with several contracts unless
// one endpoint sits at the base address, so the endpoints get WebHttpBehavior themselves.)
// Usage: mono CloudServer.exe <dataFolder> [baseUrl, default https://localhost:443/]
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using Torritix.QUATAVIO.ClientServices.Contracts;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts;

namespace Torritix.Stubs.CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var service = new CloudService(args[0]);
            var host = new ServiceHost(service, new Uri(args.Length > 1 ? args[1] : "https://localhost:443/"));
            // Mono hands a request to the first endpoint whose address prefixes it: Logging before Client.svc.
            foreach (var prefix in new[] { "", "SIT/" })
            {
                Add(host, service, typeof(IDEEExternalServices), prefix + "DEEServices/DEE.svc");
                Add(host, service, typeof(IDFEExternal), prefix + "DFEServices/DFE.svc");
                Add(host, service, typeof(ILoggingService), prefix + "ClientServices/Client.svc/Logging");
                Add(host, service, typeof(IClientSupport), prefix + "ClientServices/Client.svc");
                Add(host, service, typeof(IDawsEvents), prefix + "daws");
            }
            Add(host, service, typeof(IFileStore), "files");
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();
            Console.WriteLine("CloudServer listening on {0}, data in {1}", host.BaseAddresses[0], service.DataFolder);
            Thread.Sleep(Timeout.Infinite);
        }

        private class RawContent : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType) { return WebContentFormat.Raw; }
        }

        private static void Add(ServiceHost host, CloudService service, Type contract, string path)
        {
            var binding = new WebHttpBinding(WebHttpSecurityMode.Transport) { MaxReceivedMessageSize = 64 * 1024 * 1024 };
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            // Mono's client sends a Stream argument as a serialized object: the upload is kept as it came.
            if (contract == typeof(ILoggingService)) binding.ContentTypeMapper = new RawContent();
            ServiceEndpoint endpoint = host.AddServiceEndpoint(contract, binding, path);
            endpoint.Behaviors.Add(new WebHttpBehavior());
            GenericEndpointBehavior.AddDispatchMessageInspector(endpoint, service);
        }
    }
}
