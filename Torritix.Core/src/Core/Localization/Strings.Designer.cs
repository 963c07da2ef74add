using System.Runtime.CompilerServices;

namespace Torritix.Core.Localization
{
    /// <summary>
    /// Texts of Strings.resx (embedded as Torritix.Core.Localization.Strings.resources), looked up
    /// for the current UI culture through ResourceManagerFactory. Each property reads the entry
    /// of its own name.
    /// </summary>
    public static class Strings
    {
        public static string ApplicationName => Get();
        public static string BannerTextEULA => Get();
        public static string EulaAppDescription => Get();
        public static string CommercialEulaAppDescription => Get();
        public static string EulaAgreementCheckboxText => Get();
        public static string CommercialEulaAgreementCheckboxText => Get();
        public static string Consent => Get();
        public static string EventLogEntryWindowsServiceStarted => Get();
        public static string EventLogEntryWindowsServiceStopped => Get();
        public static string BalloonTipUpToDate => Get();
        public static string EventLogEntryPendingDownloadsSingle => Get();
        public static string EventLogEntryPendingDownloadsMultiple => Get();
        public static string EventLogEntryEntitlementsSingle => Get();
        public static string EventLogEntryEntitlementsMultiple => Get();
        public static string EventLogEntryDownloadComplete => Get();
        public static string EventLogEntryInstalling => Get();
        public static string EventLogEntryInstallationSuccessful => Get();
        public static string EventLogEntryInstallationFailed => Get();

        private static string Get([CallerMemberName] string name = null)
        {
            return ResourceManagerFactory.GetResourceManager().GetString(name);
        }
    }
}
