using System;
using System.IO;

namespace Torritix.Core
{
    /// <summary>
    /// Names, paths and registry value names shared by the service, the admin tool and the EULA
    /// dialog. Registry values live under HKLM\SOFTWARE\Torritix\Digital Delivery (RegistryHelper).
    /// </summary>
    public static class k
    {
        public const string AppName = "Digital Delivery";
        public const string AppDisplayName = "Torritix Digital Delivery";
        /// <summary>Must match the service name in ProjectInstaller.</summary>
        public const string WinSvcName = "TorritixDigitalDelivery";
        /// <summary>One-time wait before the service initializes, unless WinSvcAdmin asked to skip it.</summary>
        public const int ServiceStartDelayMs = 5 * 60 * 1000;
        public const int BindingMaxBufferSize = 16 * 1024 * 1024;
        /// <summary>DAWS analytics event receiver; DawsTestUrl when Debug_UseTestServerDaws is 1.</summary>
        public const string DawsUrl = "https://cloud.services.example/daws/LogEvent";
        public const string DawsTestUrl = "https://sit.services.example/SIT/daws/LogEvent";
        /// <summary>HMAC key the DAWS sender signs each event's parameters with; the server shares it.</summary>
        public const string DawsSecretKey = "Torritix-DAWS-2014-6f1c9a3e";

        public static class File
        {
            public static readonly string CirrusAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "Digital Delivery");
            public static readonly string CirrusLogPath = Path.Combine(CirrusAppDataPath, "Logs");
            public static readonly string CirrusServiceLogPath = CirrusLogPath;
            public static readonly string DownloadedEntitlementsPath = Path.Combine(CirrusAppDataPath, "Downloads");
            public static readonly string DisabledEntitlementsFile = Path.Combine(CirrusAppDataPath, "DisabledEntitlements.xml");
            public static readonly string CirrusManualDownloadInstructionsFile = Path.Combine(CirrusAppDataPath, "ManualDownloadInstructions.txt");
            public static readonly string IconCachePath = Path.Combine(CirrusAppDataPath, "Icons");
            public const string ManualInstallBatchFileName = "install.bat";
            public static readonly string RegPageUserChoicesFile32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"OOBE\info\userchoices.xml");
            public const string RegPageUserChoicesFile64 = @"C:\Windows\Sysnative\OOBE\info\userchoices.xml";
            public const string EulaExe = "Eula.exe";
            /// <summary>Argument the service passes to Eula.exe.</summary>
            public const string EulaCommandLineSwitch = "/ShowEula";
            /// <summary>Argument the installer passes to WinSvcAdmin once the user accepted the EULA.</summary>
            public const string EulaAccepted = "/EulaAccepted";
            public const string TrayAppExe = "DigitalDeliveryTray.exe";
        }

        public static class ConfigKey
        {
            public const string AppConfigProcessed = "AppConfigProcessed";
            public const string AppInstallType = "AppInstallType";
            public const string CopiedPersistentData = "CopiedPersistentData";
            public const string Debug_EnableDebugLogging = "Debug_EnableDebugLogging";
            public const string Debug_ForceHttp403Failure = "Debug_ForceHttp403Failure";
            public const string Debug_ForceSelfUpdateInstallerFailure = "Debug_ForceSelfUpdateInstallerFailure";
            public const string Debug_UseTestServerDaws = "Debug_UseTestServerDaws";
            public const string Debug_UseTestServerServices = "Debug_UseTestServerServices";
            public const string FastPollingFrequencyMin = "FastPollingFrequencyMin";
            public const string SlowPollingFrequencyMin = "SlowPollingFrequencyMin";
            public const string IsCommercial = "IsCommercial";
            public const string IsUpgrading = "IsUpgrading";
            public const string LastPingDate = "LastPingDate";
            public const string LoggedEntitlements = "LoggedEntitlements";
            public const string LoggedOneTimePing = "LoggedOneTimePing";
            public const string MaxSimultaneousDownloads = "MaxSimultaneousDownloads";
            public const string OOBETime = "OOBETime";
            public const string OobeDate = "OobeDate";
            public const string RunCount = "RunCount";
            public const string SkipOneTimeServiceLaunchDelay = "SkipOneTimeServiceLaunchDelay";
            public const string UserAgreedToEula = "UserAgreedToEula";
            public const string UserAgreedToStartDownloading = "UserAgreedToStartDownloading";
            /// <summary>Full key path, read with RegistryHelper.GetValue(key, name).</summary>
            public const string SupportSoftwareRegKey = @"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware";
            /// <summary>Relative to HKEY_LOCAL_MACHINE.</summary>
            public const string UninstallRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        }

        public static class ConfigDefault
        {
            public const int RunCount = 0;
        }
    }
}
