/*
 * Prepares stored settings and then starts a Windows service, logging each step. It first sets a
 * flag to skip a one-time launch delay. It then records EULA acceptance if a matching argument is
 * present, or otherwise clears a stored "0" answer so the EULA is shown again. Next it removes a
 * download choice equal to WindowsServiceFullyLaunched, and finally starts the service, reading
 * its status before and after. Each step has its own try/catch, so a failure is logged and the
 * later steps still run.
 */
using Torritix.Core;
using log4net;
using System;
using System.ServiceProcess;

namespace WinSvcAdmin

{
    class Program
    {


        static ILog sLog = Logging.GetWinSvcAdminLogger();
        static void Main(string[] args)
        {
            sLog.Debug("Windows Service Admin started.");
            bool eulaAccepted = false;

            foreach (var arg in args)
            {
                // Both sides are lowercased, so the match ignores case; one matching argument is
                // enough, and the loop stops at the first.
                if (arg.ToLower() == k.File.EulaAccepted.ToLower())
                {
                    eulaAccepted = true;
                    break;
                }
            }

            try
            {
                sLog.Info("Setting SkipOneTimeServiceLaunchDelay to '1'.");
                RegistryHelper.SaveSetting(k.ConfigKey.SkipOneTimeServiceLaunchDelay, "1");
            }
            catch (Exception ex) { sLog.ErrorFormat("Error saving setting: {0} {1}", ex.Message, ex.StackTrace); }




            if (eulaAccepted)
            {
                try { RegistryHelper.SaveSetting(k.ConfigKey.UserAgreedToEula, "1"); }
                catch (Exception ex) { sLog.Error("Error setting EULA value.", ex); }
            }
            else
            {
                // Without the argument, an existing EULA value is kept unless it is exactly "0".
                try
                {
                    bool exists = RegistryHelper.SettingExists(k.ConfigKey.UserAgreedToEula);
                    if (exists)
                    {
                        string userChoice = RegistryHelper.GetSetting(k.ConfigKey.UserAgreedToEula, null);
                        if (userChoice == "0")
                        {
                            sLog.Info("Deleting EULA value so that EULA is redisplayed.");
                            RegistryHelper.DeleteSetting(k.ConfigKey.UserAgreedToEula);
                        }
                    }
                }
                catch (Exception ex) { sLog.Error("Error checking or resetting EULA value.", ex); }
            }

            try
            {
                bool exists = RegistryHelper.SettingExists(k.ConfigKey.UserAgreedToStartDownloading);
                if (exists)
                {
                    string userString = RegistryHelper.GetSetting(k.ConfigKey.UserAgreedToStartDownloading, "0");
                    // int.Parse throws on a non-numeric stored value; the catch below logs it, and
                    // the value is not deleted.
                    UserDownloadChoice userChoice = EnumHelper.FromValue<UserDownloadChoice, int>(int.Parse(userString), UserDownloadChoice.Ask);
                    if (userChoice == UserDownloadChoice.WindowsServiceFullyLaunched)
                    {
                        sLog.Info("Deleting UserAgreedToStartDownloading value so that windows service fully launched.");
                        RegistryHelper.DeleteSetting(k.ConfigKey.UserAgreedToStartDownloading);
                    }
                }
            }
            catch (Exception ex) { sLog.Error("Error checking or resetting UserAgreedToStartDownloading value.", ex); }

            try
            {
                // Both status reads are only logged; the start is attempted whatever the first
                // status is.
                ServiceControllerStatus currentStatus = WinServiceUtils.GetServiceStatus(k.WinSvcName);
                sLog.DebugFormat("Windows Service status is '{0}'.", currentStatus);

                sLog.Info("Attempting to start windows service.");
                WinServiceUtils.StartService(k.WinSvcName);

                currentStatus = WinServiceUtils.GetServiceStatus(k.WinSvcName);
                sLog.DebugFormat("Windows Service status is now '{0}'.", currentStatus);
            }
            catch (Exception ex) { sLog.Error("Error starting Windows Service", ex); }

        }
    }
}
