/*
 * Opens a registry key named by a full path in an explicitly chosen 32- or 64-bit view.
 * GetKeyFromKeyName splits the path at the first backslash and maps the hive name to its handle
 * value. It then opens that hive in the view and opens the subkey under it. GetValue splits at the
 * last backslash to get the key path and value name, and reads through that key.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Torritix.Core
{
    /// <summary>
    /// Opens keys in an explicit 32- or 64-bit registry view.
    /// </summary>
    public class RegistryViewHelper
    {
        public enum RegistryView
        {
            Registry64,
            Registry32
        }

        public static RegistryKey GetKeyFromKeyName(String keyName, RegistryView view, bool isWritable)
        {
            if (keyName == null) 
                return null;
            
            int i = keyName.IndexOf('\\');
            // The hive name is upper-cased with the invariant culture, so hkey_local_machine
            // matches, but short forms such as HKLM do not and give null.
            var str = i != -1 ? keyName.Substring(0, i).ToUpper(CultureInfo.InvariantCulture) : keyName.ToUpper(CultureInfo.InvariantCulture);

            var baseKey = UIntPtr.Zero;

            switch (str)
            {
                case "HKEY_CURRENT_USER":
                    baseKey = new UIntPtr(0x80000001);  
                    break;
                case "HKEY_LOCAL_MACHINE":
                    baseKey = new UIntPtr(0x80000002);  
                    break;
                case "HKEY_CLASSES_ROOT":
                    baseKey = new UIntPtr(0x80000000);  
                    break;
                case "HKEY_USERS":
                    baseKey = new UIntPtr(0x80000003);  
                    break;
                case "HKEY_PERFORMANCE_DATA":
                    baseKey = new UIntPtr(0x80000004);  
                    break;
                case "HKEY_CURRENT_CONFIG":
                    baseKey = new UIntPtr(0x80000005);  
                    break;
                case "HKEY_DYN_DATA":
                    baseKey = new UIntPtr(0x80000006);  
                    break;
            }
            if (baseKey == UIntPtr.Zero)
                return null;

            // A path with no backslash, i.e. only a hive name, gives null rather than the hive
            // itself.
            if ((i == -1) || ((i == keyName.Length)))
                return null;

            // The hive handle is disposed once the subkey is opened. The returned subkey is the
            // caller's to dispose, as both GetValue methods do.
            var subKey = keyName.Substring(i + 1, keyName.Length - i - 1);
            // The base key values are the RegistryHive values; the hive is opened in the requested
            // view and the subkey is opened under it.
            using (var hive = RegistryKey.OpenBaseKey((RegistryHive)unchecked((int)baseKey.ToUInt32()), view == RegistryView.Registry32 ? Microsoft.Win32.RegistryView.Registry32 : Microsoft.Win32.RegistryView.Registry64))
                return hive.OpenSubKey(subKey, isWritable);
        }

        public static object GetValue(string path, RegistryView view, bool isWritable)
        {
            int i;
            // "HKEY_LOCAL_MACHINE\SOFTWARE\App\Version" splits into key
            // HKEY_LOCAL_MACHINE\SOFTWARE\App and value name Version.
            if ((i = path.LastIndexOf('\\')) != -1)
            {
                string keyName = path.Substring(0, i);
                string name = path.Substring(i + 1);

                var registryKey = GetKeyFromKeyName(keyName, view, isWritable);
                if (registryKey != null)
                    using (registryKey)
                        return registryKey.GetValue(name);
            }

            return null;
        }
    }

}
