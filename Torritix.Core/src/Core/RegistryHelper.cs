/*
 * Reads and writes application settings as string values under a fixed subkey of
 * HKEY_LOCAL_MACHINE, and reads arbitrary registry values for other callers. Each open, use and
 * close of a key runs under sRegistryLock. The setting methods first make sure the subkey exists,
 * then open it. The int and DateTime settings are converted to and from invariant strings on top
 * of the string methods. Most failures are logged and turned into a default or null rather than
 * thrown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using log4net;
using Microsoft.Win32;

namespace Torritix.Core
{
    public class RegistryHelper
    {
        private static readonly ILog sLog = Logging.GetWinServiceLogger();

        /// <summary>
        /// The default base key we will use to store, query, search, and retrieve registry settings
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "We don't let users save data via this class.")]
        private static readonly RegistryKey defaultBaseKey = Registry.LocalMachine;

        /// <summary>
        /// The default subkey we will use to store, query, search, and retrieve registry settings
        /// </summary>
        private static readonly String defaultSubKey = String.Format(@"SOFTWARE\{0}\{1}", "Torritix", "Digital Delivery");

        /// <summary>
        /// Serializes each open-use-close of a key: Mono's registry, unlike Windows', loses values and
        /// throws when several threads open and close the same key at once.
        /// </summary>
        private static readonly object sRegistryLock = new object();

        /// <summary>
        /// The subkey is opened writable to test whether it exists, and a missing one is created. A
        /// failure, such as no write access, is only logged, so callers go on and then meet a null
        /// key.
        /// </summary>
        private static void EnsureDefaultSubKeyExists()
        {
            try
            {
                lock (sRegistryLock)
                using (RegistryKey rk = defaultBaseKey.OpenSubKey(defaultSubKey, true))
                {
                    if (rk == null)
                        defaultBaseKey.CreateSubKey(defaultSubKey);
                }
            }
            catch (Exception e)
            {
                String msg = String.Format("Error ensuring that default registry settings key exists: {0} (user: {1})", e.Message, Environment.UserName);
                sLog.Error(msg, e);
            }
        }

        public static bool SettingExists(String settingName)
        {
            return ValueExists(defaultBaseKey, defaultSubKey, settingName);
        }

        public static void SaveSetting(String settingName, String settingValue)
        {
            EnsureDefaultSubKeyExists();

            // If the subkey could not be opened, rk is null. The using accepts that, and the call
            // on it throws inside the try, so it is logged like any write failure.
            lock (sRegistryLock)
            using (RegistryKey rk = defaultBaseKey.OpenSubKey(defaultSubKey, true))
            {
                try
                {
                    rk.SetValue(settingName, settingValue);
                }

                catch (Exception e)
                {
                    sLog.ErrorFormat("Error saving setting: {0} {1}", e.Message, e.StackTrace);
                }
            }
        }

        public static void DeleteSetting(String settingName)
        {
            EnsureDefaultSubKeyExists();

            lock (sRegistryLock)
            using (RegistryKey rk = defaultBaseKey.OpenSubKey(defaultSubKey, true))
            {
                try
                {
                    // DeleteValue throws when the value does not exist; that is caught, so
                    // deleting a missing setting only logs an error.
                    rk.DeleteValue(settingName);
                }
                catch (Exception e)
                {
                    sLog.ErrorFormat("Error saving setting: {0} {1}", e.Message, e.StackTrace);
                }
            }
        }

        public static String GetSetting(String settingName, String defaultValue)
        {
            EnsureDefaultSubKeyExists();

            // A null default becomes "", so this overload never returns null.
            if (defaultValue == null)
                defaultValue = "";

            lock (sRegistryLock)
            using (RegistryKey rk = defaultBaseKey.OpenSubKey(defaultSubKey))
            {
                try
                {
                    if (rk != null)
                    {
                        // A value stored as another type, such as a DWORD, fails this cast; the
                        // exception is logged and the default is returned.
                        String value = (String)rk.GetValue(settingName);
                        if (value != null)
                            return value;
                    }
                }
                catch (Exception e)
                {
                    sLog.ErrorFormat("Error retrieving setting '{0}': {1}", settingName, e);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Typed settings are stored as strings, like every other setting, so the string getters
        /// read them too. A value that does not parse gives the default.
        /// </summary>
        public static void SaveSetting(String settingName, int settingValue)
        {
            SaveSetting(settingName, settingValue.ToString(CultureInfo.InvariantCulture));
        }

        public static void SaveSetting(String settingName, DateTime settingValue)
        {
            SaveSetting(settingName, settingValue.ToString("o", CultureInfo.InvariantCulture));
        }

        public static int GetSetting(String settingName, int defaultValue)
        {
            int value;
            // A missing setting reads as "", which fails to parse and gives the default. "42"
            // gives 42, and "4.2" gives the default.
            return int.TryParse(GetSetting(settingName, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static DateTime GetSetting(String settingName, DateTime defaultValue)
        {
            DateTime value;
            // Values are saved with the round-trip "o" format and read with RoundtripKind, so a
            // UTC value comes back with Kind Utc and a local one as Local.
            return DateTime.TryParse(GetSetting(settingName, null), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value : defaultValue;
        }

        public static object GetValue(RegistryKey baseKey, String subKey, String valueName)
        {
            lock (sRegistryLock)
            using (RegistryKey rk = baseKey.OpenSubKey(subKey))
            {
                try
                {
                    if (rk != null)
                        return rk.GetValue(valueName);
                }
                catch (Exception e)
                {
                    sLog.Error("Error retrieving registry value.", e);
                }
            }

            return null;
        }

        /// <summary>
        /// Takes a full path that starts with the hive name, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\App.
        /// The 32-bit view is tried only when the key is absent from the 64-bit view. So a key
        /// found in the 64-bit view but lacking the value gives null without the other view being
        /// tried.
        /// </summary>
        public static object GetValue(String key, String valueName)
        {
            lock (sRegistryLock)
            try
            {
                RegistryKey keyBase = RegistryViewHelper.GetKeyFromKeyName(key, RegistryViewHelper.RegistryView.Registry64, false);
                if (keyBase == null)
                    keyBase = RegistryViewHelper.GetKeyFromKeyName(key, RegistryViewHelper.RegistryView.Registry32, false);
    
                if (keyBase != null)
                using (keyBase)
                {
                    return keyBase.GetValue(valueName);
                }
            }
            catch (Exception e)
            {
                sLog.Error("Error retrieving registry value.", e);
            }

            return null;
        }

        public static bool KeyExists(RegistryKey baseKey, String subKey)
        {
            // Unlike the getters, this method catches no exception; one from OpenSubKey, such as
            // denied access, reaches the caller.
            lock (sRegistryLock)
            using (RegistryKey rk = baseKey.OpenSubKey(subKey))
            {
                if (rk != null)
                    return true;
            }

            return false;
        }

        public static bool ValueExists(RegistryKey baseKey, String subKey, String valueName)
        {
            lock (sRegistryLock)
            using (RegistryKey rk = baseKey.OpenSubKey(subKey))
            {
                if (rk != null && rk.GetValue(valueName) != null)
                    return true;
            }

            return false;
        }

        public static bool SystemIsInAuditMode()
        {
            object imageState = GetValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState");

            // A missing value also counts as audit mode: the result is false only when ImageState
            // equals IMAGE_STATE_COMPLETE.
            if (imageState == null || (string)imageState != "IMAGE_STATE_COMPLETE")
                return true;

            return false;
        }

        public static bool SystemOobeIsInProgress()
        {
            object imageState = GetValue(Microsoft.Win32.Registry.LocalMachine, @"SYSTEM\Setup", "OOBEInProgress");

            // True only when OOBEInProgress exists and, read as an Int32, equals 1.
            if (imageState != null && (Int32)imageState == 1)
                return true;

            return false;
        }
    }
}
