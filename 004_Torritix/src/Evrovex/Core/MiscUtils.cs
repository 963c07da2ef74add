using System;
using System.Management;
using System.Threading;
using log4net;

namespace Torritix.Core
{
    public static class MiscUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Empty means not yet read; the value is cached after the first successful lookup.
        /// </summary>
        private static string _serviceTag = string.Empty;

        /// <summary>
        /// Starts a background STA thread, which does not keep the process alive on exit.
        /// </summary>
        private static void SpawnNewBackgroundThread(ParameterizedThreadStart start, object obj)
        {
            var td = new Thread(start) { IsBackground = true };
            td.SetApartmentState(ApartmentState.STA);
            td.Start(obj);
        }

        public static string GetServiceTag() 
        {
            try
            {
                // If the query fails or returns an empty value, the lookup is repeated on the next
                // call.
                if (_serviceTag == string.Empty)
                {
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
                    // With several result rows, the last one's number is kept.
                    foreach (ManagementObject mObj in mos.Get())
                        _serviceTag = (string)mObj["IdentifyingNumber"];
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting service tag.", ex);
            }

            return _serviceTag;
        }
    }
}
