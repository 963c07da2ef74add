using System;
using System.Collections.Specialized;
using System.Management;
using System.Net;
using System.Threading;
using log4net;
using Torritix.Core.DawsClient;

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
                        _serviceTag = (string)mObj["IdentifyingNumber"] ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting service tag.", ex);
            }

            return _serviceTag;
        }

        /// <summary>
        /// SMBIOS system id as four hex digits, or empty when it cannot be read.
        /// </summary>
        public static string GetPlatformId()
        {
            return DeviceInfo.GetPlatformId();
        }

        /// <summary>
        /// Short Windows name: "W7" (6.1), "W8" (6.2), "W81" (6.3), else "W" and the major version
        /// ("W10"). A host that is not Windows NT gives its platform name, e.g. "Unix".
        /// </summary>
        public static string GetTorritixOsVersionWithoutArch()
        {
            var os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
                return os.Platform.ToString();
            switch (os.Version.ToString(2))
            {
                case "6.1": return "W7";
                case "6.2": return "W8";
                case "6.3": return "W81";
                default: return "W" + os.Version.Major;
            }
        }

        /// <summary>
        /// Sends the event on a background thread; failures are only logged.
        /// </summary>
        public static void LogEventToDaws(Event dawsEvent, bool includeDetails)
        {
            SpawnNewBackgroundThread(e => LogEventToDawsAndWait((Event)e, includeDetails), dawsEvent);
        }

        /// <summary>
        /// Sends the event as an HTTP GET whose query carries the event fields, the device info
        /// header, a UTC time stamp and last an HMAC of all of them. True when the server answered
        /// 200.
        /// </summary>
        public static bool LogEventToDawsAndWait(Event dawsEvent, bool includeDetails)
        {
            try
            {
                var nvc = new NameValueCollection
                {
                    { "et", ((int)dawsEvent.EventType).ToString() },
                    { "url", dawsEvent.Url ?? "" },
                    { "fn", dawsEvent.Filename ?? "" },
                    { "fv", dawsEvent.FileVersion ?? "" },
                    { "etc", dawsEvent.EventTrackingCode ?? "" },
                    { "in", dawsEvent.ItemName ?? "" },
                    { "ad1", dawsEvent.AdditionalData1 ?? "" },
                    { "ad2", dawsEvent.AdditionalData2 ?? "" },
                    { "fs", dawsEvent.FileSize.HasValue ? dawsEvent.FileSize.Value.ToString() : "" },
                    { "ec", dawsEvent.ExitCode.ToString() },
                    { "di", DeviceInfo.GetDeviceInfoHeader(includeDetails) },
                    { "ts", DateTime.UtcNow.ToString("o") },
                };
                nvc.Add("hmac", Encryption.ComputeHash(k.DawsSecretKey, nvc));
                var baseUrl = RegistryHelper.GetSetting(k.ConfigKey.Debug_UseTestServerDaws, 0) == 1 ? k.DawsTestUrl : k.DawsUrl;
                var request = (HttpWebRequest)WebRequest.Create(HttpHelper.CreateUrl(baseUrl, nvc));
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                        return true;
                    Log.WarnFormat("DAWS event {0} answered {1}.", dawsEvent.EventType, response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error sending DAWS event {0}.", dawsEvent.EventType), ex);
            }
            return false;
        }
    }
}
