using System;
using Torritix.Core.DawsClient;

namespace Torritix.Core
{
    /// <summary>
    /// Cyberel machines show the Cyberel package image and start-menu link in the EULA dialog.
    /// </summary>
    public static class CyberelUtils
    {
        /// <summary>
        /// True when the machine's platform name (WMI Win32_ComputerSystemProduct, as in the
        /// device info header) names the Cyberel brand; false when it cannot be read.
        /// </summary>
        public static bool IsCyberel
        {
            get { return DeviceInfo.GetPlatformName().IndexOf("Cyberel", StringComparison.OrdinalIgnoreCase) >= 0; }
        }
    }
}
