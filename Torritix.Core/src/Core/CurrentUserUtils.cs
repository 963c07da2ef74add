/*
 * Reads the BIOS serial number through WMI and reports whether the Windows identity running the
 * process is the guest account, with a debug log line for each answer.
 */
using System.Linq;
using System.Management;
using System.Security.Principal;

namespace Torritix.Core
{
    public class CurrentUserUtils
    {
        public static string GetMachineServiceTag()
        {
            var searcher = new ManagementObjectSearcher("Select * FROM Win32_BIOS");
            // Returns the SerialNumber of the first Win32_BIOS row, or null when the query returns
            // no rows.
            return searcher.Get().Cast<ManagementObject>().Select(serial => serial["SerialNumber"].ToString()).FirstOrDefault();
        }


        public static bool CurrentUserIsGuest()
        {
            WindowsIdentity currentUser = WindowsIdentity.GetCurrent();

            // A missing identity is logged and treated as not guest.
            if (currentUser == null) 
            {
                Logging.GetClientLogger().DebugFormat("Current user is null.");
                return false;
            }

            // The identity holds a token handle: it is disposed once it has been asked.
            bool isGuest = currentUser.IsGuest;
            currentUser.Dispose();

            if (isGuest)
            {
                Logging.GetClientLogger().DebugFormat("Current user is guest.");
                return true;
            }

            if (!isGuest)
            {
                Logging.GetClientLogger().DebugFormat("Current user is NOT guest.");
                return false;
            }

            return false;
        }
    }
}
