using System;
using System.ServiceProcess;
using log4net;

namespace Torritix.Core
{
    public static class WinServiceUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            // Reading Status throws InvalidOperationException when no such service is installed.
            using (var sc = new ServiceController(serviceName))
                return sc.Status;
        }

        /// <summary>
        /// Asks the service control manager to start the service unless it already runs or starts.
        /// </summary>
        public static void StartService(string serviceName)
        {
            using (var sc = new ServiceController(serviceName))
            {
                if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
                    return;
                Log.InfoFormat("Starting service '{0}'.", serviceName);
                // Start only sends the request and returns before the service reaches Running.
                sc.Start();
            }
        }
    }
}
