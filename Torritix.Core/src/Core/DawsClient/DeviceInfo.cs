/*
 * Collects hardware, OS and user-setting facts about the local Windows machine from WMI, raw
 * SMBIOS tables, the registry, a setup XML file and kernel32, and packs them into a key=value
 * header string. GetDeviceInfoHeader is the entry point and calls one getter per fact. Each getter
 * keeps its result in a private static field, so the query behind it runs once per process. An
 * empty field, or a null browser, means "not read yet", so a getter whose read failed or produced
 * nothing queries again on its next call. Every getter catches and logs its own exceptions, so one
 * failing source yields an empty value instead of stopping the rest.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using log4net;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Management;
using System.Threading;
using System.Security.Cryptography;
using System.Web;

namespace Torritix.Core.DawsClient
{
    public static class DeviceInfo
    {
        private static readonly ILog Log = Torritix.Core.Logging.GetWinServiceLogger();

        #region To read the device info
        /// <summary>
        /// Whole header strings, built on the first request and then returned unchanged for the
        /// life of the process.
        /// </summary>
        private static string _deviceInfoHeader = string.Empty;
        private static string _deviceInfoHeaderNoDetails = string.Empty;
        private static string _serviceTag = string.Empty;
        private static string _platformName = string.Empty;
        private static string _platformId = string.Empty;
        private static string _eulaAcceptedString = string.Empty;
        private static string _languageCultureName = string.Empty;
        /// <summary>
        /// Stays null until GetDefaultBrowser runs. Unlike the string fields, it is set even when
        /// reading the browser failed, so that failure is not retried.
        /// </summary>
        private static DeviceInfo.Browser _browser = null;
        private static string _osTypeId = string.Empty;
        private static string _osVersion = string.Empty;
        private static string _osOtherId = string.Empty;
        private static string _gigsFree = string.Empty;
        private static string _totalSystemMemory = string.Empty;
        private static string _biosVersion = string.Empty;
        private static string _cpuName = string.Empty;
        private static string _geoId = string.Empty;
        private static string _dotNetVersions = string.Empty;
        private static string _oobeCompleteDate = string.Empty;
        private static string _isTestDevice = string.Empty;

        /// <summary>
        /// With includeDetails, joins eighteen key=value pairs with ';' and no trailing separator,
        /// e.g. "st=ABC123;pn=Model X;pid=045A;...;td=1". Without it, returns only "st=ABC123".
        /// Values are inserted exactly as the getters return them, so a getter that failed
        /// contributes an empty value such as "bn=;".
        /// </summary>
        public static string GetDeviceInfoHeader(bool includeDetails)
        {
            if (includeDetails)
            {
                // The built text always contains the key names, so it is never empty again. Later
                // calls return it even if a getter would now read a different value.
                if (_deviceInfoHeader == string.Empty)
                {
                    StringBuilder header = new StringBuilder();
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.ServiceTag, DeviceInfo.GetServiceTag());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.PlatformName, DeviceInfo.GetPlatformName());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.PlatformId, DeviceInfo.GetPlatformId());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.EulaAccepted, DeviceInfo.UserHasAgreedToEula());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.LanguageCultureName, DeviceInfo.GetLanguageCultureName());
                    // GetDefaultBrowser is cached after its first call, so the version lookup on
                    // the next line reuses the same object. A failed read leaves Name null, which
                    // AppendFormat writes as nothing.
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.BrowserName, DeviceInfo.GetDefaultBrowser().Name);
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.BrowserVersion, DeviceInfo.GetDefaultBrowser().Version);
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.OsTypeId, DeviceInfo.GetOsTypeId());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.OsVersion, DeviceInfo.GetOsVersion());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.OsOtherId, DeviceInfo.OsSku());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.GigsFreeSpace, DeviceInfo.GetHardDriveGigsFree());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.Memory, DeviceInfo.GetTotalSystemMemory());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.BiosRevision, DeviceInfo.GetBiosVersion());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.OobeCompleteDate, DeviceInfo.GetOobeCompleteDate());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.CpuName, DeviceInfo.GetCpuName());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.GeoId, DeviceInfo.GetGeoId());
                    header.AppendFormat("{0}={1};", DeviceInfo.InfoHeaderKeys.DotNetVersion, DeviceInfo.GetDotNetVersions());
                    // No ';' follows the last pair, so the header ends with the test-device value.
                    header.AppendFormat("{0}={1}", DeviceInfo.InfoHeaderKeys.IsTestDevice, DeviceInfo.GetIsTestDevice());
                    DeviceInfo._deviceInfoHeader = header.ToString();
                    DeviceInfo.Log.DebugFormat("Device Info Header: {0}", _deviceInfoHeader);
                }
                return DeviceInfo._deviceInfoHeader;
            }
            else
            {
                if (_deviceInfoHeaderNoDetails == string.Empty)
                {
                    StringBuilder header = new StringBuilder();
                    header.AppendFormat("{0}={1}", DeviceInfo.InfoHeaderKeys.ServiceTag, DeviceInfo.GetServiceTag());
                    _deviceInfoHeaderNoDetails = header.ToString();
                    DeviceInfo.Log.DebugFormat("Device Info Header: {0}", _deviceInfoHeaderNoDetails);
                }
                return _deviceInfoHeaderNoDetails;
            }
        }

        /// <summary>
        /// Reads the trimmed Name of Win32_ComputerSystemProduct; with several instances the last
        /// one wins. A null Name gives an empty result, which is queried again on the next call.
        /// </summary>
        internal static string GetPlatformName()
        {
            try
            {
                if (_platformName == string.Empty)
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct");

                    foreach (ManagementObject queryObj in searcher.Get())
                        _platformName = queryObj["Name"] != null ? queryObj["Name"].ToString().Trim() : String.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting platform name.", ex);
            }
            return _platformName;
        }

        /// <summary>
        /// Walks the raw SMBIOS table returned by WMI to find the first structure whose type byte
        /// is 208. It returns the 16-bit value at bytes 8-9 of that structure as four uppercase hex
        /// digits. If no table is returned, the size stays 0, the loop never runs and the result
        /// stays empty.
        /// </summary>
        internal static string GetPlatformId()
        {
            try
            {
                if (_platformId == string.Empty)
                {
                    byte[] smbuff = new byte[2];
                    UInt32 smsize = 0;
                    Int16 sysid = 0;
                    ManagementClass mc = new ManagementClass(@"\root\wmi:MSSMBios_RawSMBiosTables");
                    EnumerationOptions eo = new EnumerationOptions();
                    eo.EnumerateDeep = true;
                    ManagementObjectCollection moc = mc.GetInstances(eo);
                    // When several instances exist, only the last one's data and size are kept.
                    foreach (ManagementObject mo in moc)
                    {
                        smbuff = (byte[])mo.Properties["SMBiosData"].Value;
                        smsize = (UInt32)mo.Properties["Size"].Value;
                    }

                    int offset = 0;
                    // Each SMBIOS structure is a formatted area, whose length is in its second
                    // byte, followed by a string set ending in two zero bytes. The loop skips both
                    // parts to reach the next structure.
                    while (offset < smsize)
                    {
                        if (smbuff[offset] == 208)
                        {
                            // Bytes 8 and 9 form a little-endian value: low 0x5A and high 0x04
                            // give 0x045A, stored as "045A".
                            int high = smbuff[offset + 9];
                            int low = smbuff[offset + 8];
                            sysid = (Int16)(high * 256 + low);
                            _platformId = sysid.ToString("X4");
                            break;
                        }
                        // Skip the formatted area using its length byte.
                        offset += smbuff[offset + 1];
                        // Scan the string set up to its double-zero terminator, then step past the
                        // two zeros to land on the next structure's type byte.
                        while (smbuff[offset] != 0 || smbuff[offset + 1] != 0)
                            offset++;

                        offset += 2;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting platform ID.", ex);
            }
            return _platformId;
        }

        /// <summary>
        /// Returns IdentifyingNumber of Win32_ComputerSystemProduct from the default WMI scope. A
        /// null value becomes empty, and with several instances the last one wins.
        /// </summary>
        private static string GetServiceTag()
        {
            try
            {
                if (_serviceTag == string.Empty)
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        _serviceTag = (String)queryObj["IdentifyingNumber"] ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting service tag.", ex);
            }
            return _serviceTag;
        }

        /// <summary>
        /// Returns "1" if either the registry flag or the setup choices file records agreement,
        /// otherwise "0". Because "0" is not empty, a refusal is cached too, so agreement given
        /// later in the same process is not seen.
        /// </summary>
        public static string UserHasAgreedToEula()
        {
            try
            {
                if (_eulaAcceptedString == string.Empty)
                {
                    _eulaAcceptedString = (DeviceInfo.UserHasAgreedToTorritixUpdatesWin7() || DeviceInfo.UserHasAgreedToTorritixUpdatesWin8()) ? "1" : "0";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting EULA value.", ex);
            }
            return _eulaAcceptedString;
        }

        /// <summary>
        /// Agreement is the string "true", in any letter case, in the Updates value. A missing
        /// value or any other text counts as no. A non-string value throws on the cast and is
        /// logged, also counting as no.
        /// </summary>
        private static bool UserHasAgreedToTorritixUpdatesWin7()
        {
            const string STRING_REGISTRY_HKLM_TORRITIX_SOFTWARE = @"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware";
            const string STRING_REGISTRY_HKLM_TORRITIX_SOFTWARE_SUBKEY_UPDATES = "Updates";
            try
            {
                object valueInRegistry = Torritix.Core.RegistryHelper.GetValue(STRING_REGISTRY_HKLM_TORRITIX_SOFTWARE, STRING_REGISTRY_HKLM_TORRITIX_SOFTWARE_SUBKEY_UPDATES);
                if (valueInRegistry != null)
                    if (((String)valueInRegistry).ToLower() == "true")
                        return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error getting Win7 Updates EULA value.", ex);
            }
            return false;
        }

        /// <summary>
        /// Reads checkbox1's value from the setup choices XML under the System folder's OOBE\info.
        /// "true" in any case means yes; a missing file, a missing node or empty text means no.
        /// </summary>
        private static bool UserHasAgreedToTorritixUpdatesWin8()
        {
            string fileNameX86 = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), @"OOBE\info\userchoices.xml");
            string fileNameX64 = @"C:\Windows\Sysnative\OOBE\info\userchoices.xml";
            try
            {
                string fileName = fileNameX86;
                try
                {
                    // Handle file path redirection for 32-bit processes that run on a 64-bit system
                    Microsoft.Win32.RegistryKey regKey = null;
                    // The Wow6432Node key exists on 64-bit Windows, so its presence selects the
                    // Sysnative path. Any registry error keeps the System-folder path.
                    if ((regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"software\Wow6432Node")) != null)
                    {
                        fileName = fileNameX64;
                        regKey.Close();
                    }
                }
                catch { }

                if (File.Exists(fileName))
                {
                    XmlDocument xdoc = new XmlDocument();
                    // A null resolver stops Load from fetching external DTDs or entities
                    // referenced by the file.
                    xdoc.XmlResolver = null;
                    xdoc.Load(fileName);

                    XmlNode valueNode = xdoc.SelectSingleNode("oobe/oemdata/checkbox1/value");
                    if (valueNode != null && !String.IsNullOrEmpty(valueNode.InnerText))
                        return valueNode.InnerText.ToLower() == "true";
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting Win8 Updates EULA value.", ex);
            }
            return false;
        }

        /// <summary>
        /// Fills a Browser from the product name and version resources of the default browser's
        /// executable. If the path is empty or the file cannot be read, the Browser keeps null
        /// fields, yet it is still cached, so the lookup is not retried.
        /// </summary>
        private static Browser GetDefaultBrowser()
        {
            try
            {
                if (_browser == null)
                {
                    Browser browser = new Browser();
                    try
                    {
                        var browserVersion = FileVersionInfo.GetVersionInfo(GetDefaultBrowserPath());
                        browser.Version = browserVersion.ProductVersion;
                        browser.Name = browserVersion.ProductName;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error getting default browser.", ex);
                    }
                    _browser = browser;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting browser info.", ex);
            }
            return _browser;
        }

        /// <summary>
        /// Takes the default value of the http open-command key, lowercases it and removes quotes.
        /// For "C:\Apps\Browser\b.exe" -- "%1" the text becomes c:\apps\browser\b.exe -- %1, which
        /// is then cut just after the last ".exe". Any exception, including a key with no default
        /// value, returns an empty string. The key is closed in every case.
        /// </summary>
        private static String GetDefaultBrowserPath()
        {
            var returnValue = String.Empty;
            RegistryKey key = null;
            try
            {
                // Read default browser from HKEY_CLASSES_ROOT\HTTP\shell\open\command
                key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);
                if (key == null)
                {
                    // Read default browser from HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http
                    key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http", false);
                }
                if (key != null)
                {
                    string s = (key.GetValue(null) as string).ToLower().Replace("\"", "");
                    if (!s.EndsWith("exe"))
                        s = s.Substring(0, s.LastIndexOf(".exe") + 4);
                    returnValue = s;
                }
            }
            catch
            {
                return String.Empty;
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Uses the UI culture of whichever thread asks first, e.g. "en-US". Later callers get that
        /// cached name even if their own culture differs.
        /// </summary>
        private static string GetLanguageCultureName()
        {
            try
            {
                if (_languageCultureName == string.Empty)
                    _languageCultureName = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            }
            catch (Exception ex)
            {
                Log.Error("Error getting LanguageCultureName.", ex);
            }
            return _languageCultureName;
        }

        /// <summary>
        /// GetOsTypeId, GetOsVersion and OsSku share GetOsInfo, which fills all three fields in one
        /// query. Whichever of them runs first normally serves the other two from cache.
        /// </summary>
        private static string GetOsTypeId()
        {
            if (_osTypeId == string.Empty)
                GetOsInfo();
            return _osTypeId;
        }

        private static string GetOsVersion()
        {
            if (_osVersion == string.Empty)
                GetOsInfo();
            return _osVersion;
        }

        private static string OsSku()
        {
            if (_osOtherId == string.Empty)
                GetOsInfo();
            return _osOtherId;
        }

        /// <summary>
        /// Reads OSType, Version and OperatingSystemSKU from Win32_OperatingSystem; the last
        /// instance wins. An exception partway leaves earlier fields set and later ones empty, and
        /// the empty ones trigger a new query when asked for.
        /// </summary>
        private static void GetOsInfo()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    _osTypeId = (queryObj["OSType"]).ToString();
                    _osVersion = (String)queryObj["Version"];
                    _osOtherId = ((UInt32)queryObj["OperatingSystemSKU"]).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting OS Information.", ex);
            }
        }

        /// <summary>
        /// Free space on drive C, counted regardless of per-user quota, in whole gibibytes rounded
        /// down: 53,687,091,199 bytes is just under 50 GiB and gives "49".
        /// </summary>
        private static string GetHardDriveGigsFree()
        {
            try
            {
                if (_gigsFree == string.Empty)
                {
                    DriveInfo dinfo = new DriveInfo("c");
                    long freeSpace = dinfo.TotalFreeSpace;
                    _gigsFree = (freeSpace / (1024L * 1024L * 1024L)).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting free hard disk space.", ex);
            }
            return _gigsFree;
        }

        /// <summary>
        /// Total physical memory from Win32_ComputerSystem in whole mebibytes, rounded down:
        /// 8,589,934,592 bytes gives "8192". If the query returns no rows, the size stays 0 and "0"
        /// is cached.
        /// </summary>
        public static string GetTotalSystemMemory()
        {
            try
            {
                if (_totalSystemMemory == string.Empty)
                {

                    UInt64 totalMemorySize = 0;
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                    foreach (ManagementObject queryObj in searcher.Get())
                        totalMemorySize = (UInt64)queryObj["TotalPhysicalMemory"];

                    UInt64 totalMemorySizeInMb = totalMemorySize / (1024 * 1024);
                    _totalSystemMemory = totalMemorySizeInMb.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting total system memory.", ex);
            }
            return _totalSystemMemory;
        }

        /// <summary>
        /// SMBIOSBIOSVersion from Win32_BIOS; the last instance wins. A null value leaves the
        /// result empty, so it is queried again on the next call.
        /// </summary>
        private static string GetBiosVersion()
        {
            try
            {
                if (_biosVersion == string.Empty)
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT SMBIOSBIOSVersion FROM WIN32_BIOS");
                    foreach (ManagementObject queryObj in searcher.Get())
                        _biosVersion = (String)queryObj["SMBIOSBIOSVersion"];
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting BIOS version.", ex);
            }
            return _biosVersion;
        }

        /// <summary>
        /// Win32_Processor can return several instances; only the last name returned is kept.
        /// </summary>
        private static string GetCpuName()
        {
            try
            {
                if (_cpuName == string.Empty)
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT Name FROM Win32_Processor");
                    foreach (ManagementObject queryObj in searcher.Get())
                        _cpuName = (String)queryObj["Name"];
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting CPU Name.", ex);
            }
            return _cpuName;
        }

        /// <summary>
        /// kernel32's GetUserGeoID returns the user's geographical location id for the geo class
        /// passed in; GetGeoId stores it as decimal text.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoClass);

        private static string GetGeoId()
        {
            try
            {
                if (_geoId == string.Empty)
                {
                    _geoId = GetUserGeoID(16).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting GeoId.", ex);
            }
            return _geoId;
        }

        /// <summary>
        /// Lists installed .NET Framework versions separated by single spaces, e.g. "3.5 4.0", in
        /// registry subkey order. An empty list is not cached, so the registry is scanned again
        /// next time.
        /// </summary>
        private static string GetDotNetVersions()
        {
            try
            {
                if (_dotNetVersions == string.Empty)
                {
                    foreach (var version in DeviceInfo.InstalledDotNetVersions())
                        _dotNetVersions += version + " ";

                    _dotNetVersions = _dotNetVersions.Trim();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting .NET Versions.", ex);
            }
            return _dotNetVersions;
        }

        /// <summary>
        /// Checks each subkey under the NDP setup key, plus its Client and Full children. The
        /// collection skips equal versions, so a version recorded in several of them is reported
        /// once.
        /// </summary>
        private static Collection<Version> InstalledDotNetVersions()
        {
            var installedVersions = new Collection<Version>();
            using (RegistryKey ndpRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            if (ndpRegKey != null)
            {
                var subKeyNames = ndpRegKey.GetSubKeyNames();
                foreach (string versionKeyName in subKeyNames)
                using (RegistryKey versionKey = ndpRegKey.OpenSubKey(versionKeyName))
                {
                    GetDotNetVersion(versionKey, versionKeyName, installedVersions);
                    using (RegistryKey clientKey = versionKey.OpenSubKey("Client"))
                        GetDotNetVersion(clientKey, versionKeyName, installedVersions);
                    using (RegistryKey fullKey = versionKey.OpenSubKey("Full"))
                        GetDotNetVersion(fullKey, versionKeyName, installedVersions);
                }
            }
            return installedVersions;
        }

        /// <summary>
        /// Adds a version only when the key's Install value reads "1". Its Version value is used;
        /// without one, the key name is used with a leading 'v' dropped, so "v3.5" gives 3.5. A
        /// name Version cannot parse throws before anything is appended, so GetDotNetVersions logs
        /// it and the list stays empty.
        /// </summary>
        private static void GetDotNetVersion(RegistryKey parentKey, string subVersionName, Collection<Version> versions)
        {
            if (parentKey != null)
            {
                string install = Convert.ToString(parentKey.GetValue("Install"));

                if (install == "1")
                {
                    string versionName = Convert.ToString(parentKey.GetValue("Version"));
                    if (string.IsNullOrEmpty(versionName))
                    {
                        if (subVersionName.StartsWith("v"))
                            versionName = subVersionName.Substring(1);  // Cut off the 'v' in v3.5
                        else
                            versionName = subVersionName;
                    }
                    Version ver = new Version(versionName);
                    if (!versions.Contains(ver))
                        versions.Add(ver);
                }
            }
        }

        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout: eight 16-bit fields, 16 bytes in all, read in
        /// declaration order from the registry bytes. Reordering the fields changes which bytes
        /// land in each.
        /// </summary>
        private struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;
        }

        /// <summary>
        /// Decodes the binary EndTimeStamp value as a SYSTEMTIME and formats it as year-month-day
        /// without zero padding, so month 3 and day 5 print as 3 and 5, not 03 and 05. A missing
        /// value leaves the result empty, and it is read again on the next call.
        /// </summary>
        private static string GetOobeCompleteDate()
        {
            if (_oobeCompleteDate == string.Empty)
            {
                try
                {
                    var value = Torritix.Core.RegistryHelper.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats", "EndTimeStamp");
                    if (value != null)
                    {
                        // A value that is not binary fails this cast and is logged, leaving the
                        // date empty.
                        Byte[] byteArray = (Byte[])value;
                        SYSTEMTIME systemTime = new SYSTEMTIME();
                        var sizeOfSystemTime = Marshal.SizeOf(systemTime);
                        IntPtr ptr = Marshal.AllocHGlobal(sizeOfSystemTime);
                        try
                        {
                            // At least 16 bytes are needed, otherwise Copy throws and the date
                            // stays empty. The unmanaged block is freed either way.
                            Marshal.Copy(byteArray, 0, ptr, sizeOfSystemTime);
                            systemTime = (SYSTEMTIME)Marshal.PtrToStructure(ptr, systemTime.GetType());
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(ptr);
                        }
                        _oobeCompleteDate = systemTime.Year + "-" + systemTime.Month + "-" + systemTime.Day;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting OOBE Complete date.", ex);
                }
            }
            return _oobeCompleteDate;
        }

        /// <summary>
        /// Returns "1" when Win32Helper reports a test device, and "0" only if that check throws. A
        /// false result leaves the value empty, so the check runs again on each call and the header
        /// shows an empty td value.
        /// </summary>
        private static string GetIsTestDevice()
        {
            try
            {
                if (_isTestDevice == string.Empty)
                {
                    if (Win32Helper.IsTestDevice())
                        _isTestDevice = "1";
                }
            }
            catch (Exception ex)
            {
                _isTestDevice = "0";
                Log.Error("Error getting .NET Versions.", ex);
            }
            return _isTestDevice;

        }

        #endregion

        #region Device Info Header Requests

        /// <summary>
        /// Product name and version taken from the default browser's executable; both stay null
        /// when that read failed.
        /// </summary>
        public class Browser
        {
            public String Name;
            public String Version;
        }

        /// <summary>
        /// Short key names written before each value in the header; changing one changes the header
        /// text produced.
        /// </summary>
        private static class InfoHeaderKeys
        {
            public static readonly string ServiceTag = "st";
            public static readonly string PlatformName = "pn";
            public static readonly string PlatformId = "pid";
            public static readonly string EulaAccepted = "eula";
            public static readonly string LanguageCultureName = "lc";
            public static readonly string BrowserName = "bn";
            public static readonly string BrowserVersion = "bv";
            public static readonly string OsTypeId = "ostype";
            public static readonly string OsVersion = "osver";
            public static readonly string OsOtherId = "osother";
            public static readonly string GigsFreeSpace = "gbf";
            public static readonly string Memory = "m";
            public static readonly string BiosRevision = "br";
            public static readonly string OobeCompleteDate = "ocd";
            public static readonly string CpuName = "cpu";
            public static readonly string GeoId = "geoid";
            public static readonly string DotNetVersion = "dnv";
            public static readonly string IsTestDevice = "td";
        }
        #endregion
    }
}
