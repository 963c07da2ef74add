/*
 * Exposes two string functions from the native ServiceTagPlusPlus.dll through P/Invoke, with the
 * results marshalled from BSTRs. The device ID comes from GetServiceTag, and StpPasser sends
 * GetServiceTagPlus on every request.
 */
using System.Runtime.InteropServices;

namespace Torritix.Evrovex.WebApps.Fulfillment.Client
{
    public class ServiceTagWrapper
    {
        /// <summary>
        /// The DLL is resolved on first call; if it cannot be loaded, the call throws
        /// DllNotFoundException.
        /// </summary>
        [DllImport("ServiceTagPlusPlus.dll", EntryPoint = "_GetServiceTagPlus")]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string _GetServiceTagPlus();


        [DllImport("ServiceTagPlusPlus.dll", EntryPoint = "_GetServiceTag")]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string _GetServiceTag();
        
        /// <summary>
        /// This value is sent as the X-Torritix-STP header on every request.
        /// </summary>
        public static string GetServiceTagPlus()
        {
            return _GetServiceTagPlus();
        }

        public static string GetServiceTag()
        {
            return _GetServiceTag();
        }

    }
}
