/*
 * Declares shared types: user download choices, balloon tip icons, client event kinds, and a
 * COM-visible interface for toast notifications and checks on whether the Metro UI or a Metro app
 * is visible.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Management;
using System.Web;
using System.Security.AccessControl;
using System.Windows;
using System.ServiceProcess;
using log4net;

namespace Torritix.Core
{
    /// <summary>
    /// Only three distinct values exist, and every alias equals one of them. So Later == NotYet is
    /// true, and one switch cannot have case labels for two aliases of the same value.
    /// </summary>
    public enum UserDownloadChoice
    {
        DontAskAgain = -1,
        Postpone = 0,
        Allow = 1,
        // Names the callers use for the same three choices.
        Undefined = Postpone,
        NotYet = Postpone,
        Ask = Postpone,
        Later = Postpone,
        Now = Allow,
        Continue = Allow,
        Download = Allow,
        DontRemindMe = DontAskAgain,
        WillNeverStartDelivering = DontAskAgain,
        WindowsServiceFullyLaunched = DontAskAgain
    }

    /// <summary>
    /// The fixed Guid and the member order form this interface's COM identity and layout. Changing
    /// either breaks existing COM callers.
    /// </summary>
    [ComVisible(true)]
    [Guid("E16BBF07-591E-4959-97AE-D439CBA392FB")]
    public interface INotificationsNetAdapterClass
    {
        void sendToast(string[] message, string startMenuLinkName);
        bool IsMetroUIVisible();
        bool IsMetroAppVisible();
    }

    public enum BalloonTipIcon
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}

namespace Torritix.Core.DawsClient
{
    /// <summary>
    /// Members after DownloadStarted are numbered in declaration order, so DeliveryStarted is 28
    /// and the alias Ping equals 6. Inserting a member shifts every later number, and each alias
    /// shares its target's number.
    /// </summary>
    public enum EventType
    {
        DownloadStarted = 0,
        DownloadCompleted,
        DownloadFailed,
        InstallationStarted,
        InstallationCompleted,
        InstallationFailed,
        ApplicationHeartbeat,
        ApplicationStarted,
        ApplicationExited,
        ApplicationCrashed,
        SystemShutdown,
        SystemReboot,
        SystemSleep,
        SystemHibernate,
        SystemResume,
        BandwidthTested,
        DeviceInfoChanged,
        ClientReset,
        ButtonClicked,
        OneTimePing,
        NavigationAction,
        ClickAction,
        LoginAction,
        NotificationAction,
        YellowBangFound,
        MenuItemClicked,
        CustomEvent,
        ApplicationUninstall,
        DeliveryStarted,

        // Names the callers use for the kinds above.
        Ping = ApplicationHeartbeat,
        DownloadStart = DownloadStarted,
        DownloadComplete = DownloadCompleted,
        DownloadFinished = DownloadCompleted,
        InstallStart = InstallationStarted,
        InstallStarted = InstallationStarted,
        InstallFinished = InstallationCompleted,
        InstallFailed = InstallationFailed,
        PackageResetUserSettings = ClientReset,
        ServiceStoppingWithUninstall = ApplicationUninstall
    }
}
