/*
 * Prepares and starts the service process. It creates the log directories, sets process-wide COM
 * security through a direct call into ole32, and clears the trace listeners. It then hands control
 * to the service control manager, which blocks until the service stops. The security call has to
 * come early because COM accepts it only once per process, before any interface is marshalled.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Torritix.Core;
using log4net;

namespace Torritix.ClientFulfillmentService
{
    internal static class Program
    {
        /// <summary>
        /// Capability bits for CoInitializeSecurity; each named value is a distinct power of two,
        /// so several can be combined with bitwise OR, and None adds no capability.
        /// </summary>
        public enum EoAuthnCap
        {
            None = 0x00000000,
            MutualAuth = 0x00000001,
            StaticCloaking = 0x00000020,
            DynamicCloaking = 0x00000040,
            AnyAuthority = 0x00000080,
            MakeFullSic = 0x00000100,
            Default = 0x00000800,
            SecureRefs = 0x00000002,
            AccessControl = 0x00000004,
            AppId = 0x00000008,
            Dynamic = 0x00000010,
            RequireFullSic = 0x00000200,
            AutoImpersonate = 0x00000400,
            NoCustomMarshal = 0x00002000,
            DisableAaa = 0x00001000
        }

        public enum RpcAuthnLevel
        {
            Default = 0,
            None = 1,
            Connect = 2,
            Call = 3,
            Pkt = 4,
            PktIntegrity = 5,
            PktPrivacy = 6
        }

        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4
        }

        /// <summary>
        /// The signature mirrors the native ole32 export; the int result is an HRESULT, where zero
        /// means success.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        public static extern int CoInitializeSecurity(IntPtr pVoid, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1,
                                                      RpcAuthnLevel level, RpcImpLevel impers, IntPtr pAuthList,
                                                      EoAuthnCap dwCapabilities, IntPtr pReserved3);

        private static void Main()
        {
            if (!System.IO.Directory.Exists(k.File.CirrusLogPath))
                System.IO.Directory.CreateDirectory(k.File.CirrusLogPath);
            FileUtils.CreateSecureDirectory(k.File.CirrusServiceLogPath);

            // A cAuthSvc of -1 lets COM choose the authentication services itself, and Impersonate
            // lets servers this process calls act under its identity.
            CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, RpcAuthnLevel.Default,
                                 RpcImpLevel.Impersonate, IntPtr.Zero, EoAuthnCap.None, IntPtr.Zero);
            ServiceBase[] ServicesToRun = new ServiceBase[]
                {new Torritix.ClientFulfillmentService.ClientFulfillmentService()};
            // With the default listener gone, Trace output from here on is discarded unless a
            // listener is added later.
            System.Diagnostics.Trace.Listeners.Clear();
            ServiceBase.Run(ServicesToRun);
        }
    }
}
