/*
 * Answers network questions for the desktop user. Connectivity comes from the WinINet state flags
 * that Win32Helper returns, plus a probe of a fixed site. Proxy settings are read from that user's
 * hive under HKEY_USERS, found through the SID that owns an explorer.exe process, rather than from
 * the hive of the account running this code. GetProxyServer feeds both proxy formatters, which
 * turn the semicolon-separated ProxyServer value into a space-separated BITS string or a single
 * Uri. Failures are logged and give an empty, false or null result.
 */
using System;
using System.IO;
using System.Management;
using Microsoft.Win32;
using log4net;


namespace Torritix.Core
{
    /// <summary>
    /// Has the routines to check the Internet Connection
    /// </summary>
    public class NetworkUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        #region Constants

        /// <summary>
        /// Bit masks tested against the flags value filled in by InternetGetConnectedState.
        /// </summary>
        private const int InternetConnectionConfigured = 0x40;
        private const int InternetConnectionLan = 0x02;
        private const int InternetConnectionModem = 0x01;
        private const int InternetConnectionOffline = 0x20;
        private const int InternetConnectionProxy = 0x04;
        private const int InternetRasInstalled = 0x10;

        #endregion

        #region

        public static bool IsConnectedToTheInternet()
        {
            int i;

            // The probe runs only when the state call reports a connection, because && stops at
            // the first false.
            return Win32Helper.InternetGetConnectedState(out i, 0) &&
                   Win32Helper.InternetCheckConnection("http://www.torritix.com/", 1, 0);
        }

        public static String GetInternetStateDescription()
        {
            int internetType;

            bool isConnectedToInternet = Win32Helper.InternetGetConnectedState(out internetType, 0);

            // The flags are decoded even when the state call reports no connection, so all seven
            // parts of the description are always present.
            bool isConfigured = ((internetType & InternetConnectionConfigured) != 0);
            bool isOffline = ((internetType & InternetConnectionOffline) != 0);
            bool modemConnected = ((internetType & InternetConnectionModem) != 0);
            bool lanConnected = ((internetType & InternetConnectionLan) != 0);
            bool proxied = ((internetType & InternetConnectionProxy) != 0);
            bool rasInstalled = ((internetType & InternetRasInstalled) != 0);

            // The string starts null, and the first += yields just the appended text. A typical
            // result is "Not Connected; Configured; Not Offline; Modem not Connected; LAN
            // Connected; No Proxy; No RAS."
            String description = null;

            if (isConnectedToInternet)
            {
                bool isActuallyConnected = Win32Helper.InternetCheckConnection("http://www.torritix.com/", 1, 0);
                description += string.Format("Connected (torritix.com {0} accessible); ", isActuallyConnected ? "is" : "ISN'T");
            }
            else
                description += "Not Connected; ";

            if (isConfigured)
                description += "Configured; ";
            else
                description += "Not Configured; ";

            if (isOffline)
                description += "Offline; ";
            else
                description += "Not Offline; ";

            if (modemConnected)
                description += "Modem Connected; ";
            else
                description += "Modem not Connected; ";

            if (lanConnected)
                description += "LAN Connected; ";
            else
                description += "LAN not Connected; ";

            if (proxied)
                description += "Proxied; ";
            else
                description += "No Proxy; ";

            if (rasInstalled)
                description += "RAS.";
            else
                description += "No RAS.";

            return description;
        }

        public static bool IsProxyEnabled()
        {
            try
            {
                string sid = getUserSID();
                if (sid != "")
                {
                    const string key = @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                    RegistryKey registryKey = Registry.Users.OpenSubKey(sid + key);
                    if (registryKey != null)
                    {
                        // ProxyEnable is read as a DWORD, and only the value 1 counts as enabled.
                        // A value of another type throws in the cast and ends as false through the
                        // catch.
                        var ProxyEnable = (int)registryKey.GetValue("ProxyEnable", 0);
                        registryKey.Close();
                        if (ProxyEnable == 1)
                            return true;
                    }
                }
            }
            catch (Exception err)
            {
                Log.ErrorFormat("Exception getting ProxyEnable: {0}", err.Message);
            }

            return false;
        }

        public static string GetBitsFormatedProxyBypass()
        {
            try
            {
                string sid = getUserSID();
                if (sid != "")
                {
                    const string key = @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                    RegistryKey registryKey = Registry.Users.OpenSubKey(sid + key);
                    if (registryKey != null)
                    {
                        var ProxyOverride = (string)registryKey.GetValue("ProxyOverride", "");
                        registryKey.Close();
                        // Semicolons become spaces, so "*.local;<local>" becomes "*.local
                        // <local>". A missing value gives an empty string, while a missing SID or
                        // key gives null.
                        return ProxyOverride.Replace(";", " ");
                    }
                }
            }
            catch (Exception err)
            {
                Log.ErrorFormat("Exception getting ProxyServer: {0}", err.Message);
            }
            return null;
        }

        public static string GetBitsFormatedProxyServer()
        {
            var proxyStr = "";
            try
            {
                string ProxyServer = GetProxyServer();
                if (ProxyServer != "")
                {
                    string[] ProxyServers = ProxyServer.Split(';');
                    foreach (string s in ProxyServers)
                    {
                        if (s.ToLower().IndexOf("http=") > -1)
                        {
                            if (proxyStr != "")
                                proxyStr += " ";
                            proxyStr += s.Replace("http=", "http=http://");
                        }
                        if (s.ToLower().IndexOf("https=") > -1)
                        {
                            if (proxyStr != "")
                                proxyStr += " ";
                            proxyStr += s.Replace("https=", "https=https://");
                        }

                    }
                    if (proxyStr == "")
                    {
                        proxyStr = "http=http://" + ProxyServers[0] + " https=https://" + ProxyServers[0];
                    }
                }
            }
            catch (Exception err)
            {
                Log.ErrorFormat("Exception getting ProxyServer: {0}", err.Message);
            }
            return proxyStr;
        }

        public static Uri GetProxyHTTPAddress()
        {
            try
            {
                string ProxyServer = GetProxyServer();
                if (ProxyServer != "")
                {
                    string[] ProxyServers = ProxyServer.Split(';');
                    foreach (string s in ProxyServers)
                    {
                        if (s.ToLower().IndexOf("http=") > -1)
                        {
                            string proxyStr = s.Replace("http=", "http://");
                            return new Uri(proxyStr);
                        }
                    }
                    return new Uri("http://" + ProxyServers[0]);
                }
            }
            catch (Exception err)
            {
                Log.ErrorFormat("Exception getting ProxyServer: {0}", err.Message);
            }
            return null;
        }

        private static string GetProxyServer()
        {
            // The result is empty when the SID, key or value is missing or reading fails; callers
            // test for "".
            string ProxyServer = "";
            try
            {
                string sid = getUserSID();
                if (sid != "")
                {
                    const string key = @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                    RegistryKey registryKey = Registry.Users.OpenSubKey(sid + key);
                    if (registryKey != null)
                    {
                        ProxyServer = (string)registryKey.GetValue("ProxyServer", "");  
                        registryKey.Close();
                    }
                }
            }
            catch (Exception err)
            {
                Log.ErrorFormat("Exception getting ProxyServer: {0}", err.Message);
            }
            return ProxyServer;
        }

        private static string getUserSID()
        {
            string SID = "";

            // Every process is enumerated through WMI, and those whose ExecutablePath is not
            // readable give null and are skipped. Each WMI object is disposed by the using after
            // its turn.
            using (var searchProcedure = new ManagementObjectSearcher("SELECT * FROM Win32_Process"))
            using (var processes = searchProcedure.Get())
            foreach (ManagementObject obj in processes)
            using (obj)
            {
                if (obj["ExecutablePath"] == null) continue;
                var fileName = Path.GetFileName(obj["ExecutablePath"].ToString()).ToLower();

                // With several explorer.exe processes, the SID of the last one enumerated wins;
                // with none, the result stays empty.
                if (fileName == "explorer.exe")
                {
                    var paramList = new String[2];
                    // GetOwnerSid returns the SID through its out parameter, which InvokeMethod
                    // writes into the first element of the array.
                    obj.InvokeMethod("GetOwnerSid", paramList);
                    SID = paramList[0];
                }
            }
            return SID;
        }
        #endregion
    }
}
