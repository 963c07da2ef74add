using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Torritix.Core
{
    /// <summary>
    /// Thin wrappers over the Windows API calls the products need.
    /// </summary>
    public static class Win32Helper
    {
        /// <summary>
        /// SC_CLOSE is the Close command of the window menu; MF_BYCOMMAND makes EnableMenuItem take
        /// it as a command ID, not a position.
        /// </summary>
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x0;
        private const uint MF_ENABLED = 0x0;
        private const uint MF_GRAYED = 0x1;

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool InternetCheckConnection(string lpszUrl, int dwFlags, int dwReserved);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// Printed in the service log at start.
        /// </summary>
        public static string OS
        {
            get { return string.Format("{0} ({1})", Environment.OSVersion, Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"); }
        }

        /// <summary>
        /// A device pointed at the test servers reports itself as a test device.
        /// </summary>
        public static bool IsTestDevice()
        {
            // Either setting at 1 is enough; 0 is the default asked for.
            return RegistryHelper.GetSetting(k.ConfigKey.Debug_UseTestServerServices, 0) == 1 ||
                   RegistryHelper.GetSetting(k.ConfigKey.Debug_UseTestServerDaws, 0) == 1;
        }

        public static void RebootMachine()
        {
            // Restarts with no delay: /r restarts, /t 0 sets a zero-second timeout.
            Process.Start("shutdown", "/r /t 0");
        }

        public static void DisableCloseButton(IntPtr hWnd)
        {
            // With bRevert false, GetSystemMenu returns the window's own menu copy, so the change
            // applies to this window only.
            EnableMenuItem(GetSystemMenu(hWnd, false), SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);
        }

        public static void EnableCloseButton(IntPtr hWnd)
        {
            EnableMenuItem(GetSystemMenu(hWnd, false), SC_CLOSE, MF_BYCOMMAND | MF_ENABLED);
        }
    }
}
