using System;
using System.ServiceModel;
using Torritix.Core;

namespace Torritix.NamedPipe
{
    public static class WcfServiceUtil
    {
        /// <summary>
        /// Opens a host for serviceType on net.pipe://localhost/{name}. The binding's default
        /// transport security lets Windows authenticate the connecting tray app.
        /// </summary>
        public static ServiceHost StandupServiceHost(Type serviceType, Type contractType, string name)
        {
            var host = new ServiceHost(serviceType, new Uri("net.pipe://localhost"));
            var binding = new NetNamedPipeBinding { MaxReceivedMessageSize = k.BindingMaxBufferSize, MaxBufferSize = k.BindingMaxBufferSize };
            host.AddServiceEndpoint(contractType, binding, name);
            host.Open();
            return host;
        }
    }
}
