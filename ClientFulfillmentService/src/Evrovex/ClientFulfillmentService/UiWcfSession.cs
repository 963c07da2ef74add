/*
 * Bridges the service and its connected tray UI clients over a WCF duplex session. WCF creates one
 * instance per client session. The constructor adds that instance to a static list and keeps the
 * client's callback channel; a fault or an explicit Dispose removes it again. Requests arriving
 * from a client are forwarded to static delegate hooks shared by all sessions. The static
 * broadcast methods work in the other direction: they push notifications to every registered
 * client under the shared lock and drop any client whose callback throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl;
using Torritix.Evrovex.Core;
using log4net;
using System.ServiceModel;
using Torritix.Evrovex.NamedPipe;

namespace Torritix.Evrovex.ClientFulfillmentService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    internal sealed class UiWcfSession : IClientFulfillmentPipeService, IDisposable
    {
        static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// The registry is static and is touched by constructors, fault handlers, Dispose and every
        /// broadcast, so each read or change goes through ClientsSync.
        /// </summary>
        static readonly object ClientsSync = new object();
        static readonly List<UiWcfSession> Clients = new List<UiWcfSession>(); 
        

        #region Private memebers

        /// <summary>
        /// Callback channel to this session's client. Dispose sets it to null, and broadcasts skip
        /// any session whose channel is null.
        /// </summary>
        IClientFulfillmentPipeServiceCallbacks _callbackChannel;

        #endregion

        #region Client constructor

        /// <summary>
        /// Reads OperationContext.Current, so it must run inside a WCF call; outside one the
        /// context is null. The session is registered before its channel is captured, so a
        /// broadcast that runs in between sees a null channel and skips this session.
        /// </summary>
        public UiWcfSession()
        {
            Log.DebugFormat("TrayApp {0} connected", GetHashCode());

            lock (ClientsSync)
                Clients.Add(this);

            _callbackChannel = OperationContext.Current.GetCallbackChannel<IClientFulfillmentPipeServiceCallbacks>();

            // Both fault events call Dispose, so one failing client can trigger removal twice. The
            // second Remove finds nothing and changes nothing.
            OperationContext.Current.InstanceContext.Faulted += InstanceContextOnFaulted;
            OperationContext.Current.Channel.Faulted += ChannelOnFaulted;
        }

        /// <summary>
        /// Logs the client count before calling Dispose, so the number still includes this faulted
        /// session.
        /// </summary>
        void InstanceContextOnFaulted(object sender, EventArgs eventArgs)
        {
            int clientsCount;
            lock (ClientsSync)
                clientsCount = Clients.Count;

            Log.ErrorFormat("{0} clients connected", clientsCount);

            Dispose();
        }

        /// <summary>
        /// Handles a fault on the communication channel itself, the same way as a fault on the
        /// instance context.
        /// </summary>
        void ChannelOnFaulted(object sender, EventArgs eventArgs)
        {
            int clientsCount;
            lock (ClientsSync)
                clientsCount = Clients.Count;

            Log.ErrorFormat("{0} clients connected", clientsCount);

            Dispose();
        }

        #endregion

        #region IClientFulfillmentPipeService

        /// <summary>
        /// Each incoming operation forwards to its static hook, and does nothing when no hook is
        /// assigned.
        /// </summary>
        public void Initialize(int uiProcessId, string key)
        {
            if (OnInitialize != null)
                OnInitialize(uiProcessId, key);
        }

        public void SetAppSetting(string settingName, string settingValue)
        {
            if (OnSetAppSetting != null)
                OnSetAppSetting(settingName, settingValue);
        }

        public string GetAppSetting(string settingName, string defaultValue)
        {
            // Without a hook the caller gets an empty string, not its defaultValue.
            if (OnGetAppSetting != null)
                return OnGetAppSetting(settingName, defaultValue);
            return string.Empty;
        }

        public void UploadLogs()
        {
            if (OnUploadLogs != null)
                OnUploadLogs();
        }

        public void Pause(int entitlementId)
        {
            if (OnPause != null)
                OnPause(entitlementId);
        }

        public void Resume(int entitlementId)
        {
            if (OnResume != null)
                OnResume(entitlementId);
        }

        public void ReInstall(int entitlementId, bool runAsUser)
        {
            if (OnReInstall != null)
                OnReInstall(entitlementId, runAsUser);
        }

        public void PauseAllOperations()
        {
            if (OnPauseAllOperations != null)
                OnPauseAllOperations();
        }

        public void ResumeAllOperations()
        {
            if (OnResumeAllOperations != null)
                OnResumeAllOperations();
        }

        public void PollEntitlementService()
        {
            if (OnPollEntitlementService != null)
                OnPollEntitlementService();
        }

        public bool IsEntitlementInstalled(int id)
        {
            // Returns false when no hook is set; the && stops before the null delegate is invoked.
            return OnIsEntitlementInstalled != null && OnIsEntitlementInstalled(id);
        }

        public void RebootMachine()
        {
            if (OnRebootMachine != null)
                OnRebootMachine();
        }

        public void SetUserDownloadChoice(UserDownloadChoice choice)
        {
            if (OnSetUserDownloadChoice != null)
                OnSetUserDownloadChoice(choice);
        }

        public bool ForceInstall(string fullPath, DigitalDownload obj)
        {
            return false;
        }

        public void EnableEntitlements(IList<KeyValuePair<int, bool>> values)
        {
            if (OnEnableEntitlements != null)
                OnEnableEntitlements(values);
        }

        public void ArchiveAndResetSettings()
        {
            if (OnArchiveAndResetSettings != null)
                OnArchiveAndResetSettings();
        }


        /// <summary>
        /// Delegate shapes for the hooks below. PauseResumeReinstallDelegate serves Pause and
        /// Resume, while ReInstall uses IntAndBoolDelegate.
        /// </summary>
        public delegate void InitializeDelegate(int uiProcessId, string key);
        public delegate void SetAppSettingDelegate(string settingName, string settingValue);
        public delegate string GetAppSettingDelegate(string settingName, string defaultValue);
        public delegate void ParameterlessDelegate();
        public delegate void PauseResumeReinstallDelegate(int entitlementId);
        public delegate void IntAndBoolDelegate(int entitlementId, bool flag);
        public delegate bool IsEntitlementInstalledDelegate(int entitlementId);
        public delegate void SetUserDownloadChoiceDelegate(UserDownloadChoice choice);
        public delegate void EnableEntitlementsDelegate(IList<KeyValuePair<int, bool>> values);

        /// <summary>
        /// Static hooks shared by every session. Whatever is assigned here serves requests from all
        /// connected clients, and reassigning a hook also affects sessions that are already open.
        /// </summary>
        public static InitializeDelegate OnInitialize;
        public static SetAppSettingDelegate OnSetAppSetting;
        public static GetAppSettingDelegate OnGetAppSetting;
        public static ParameterlessDelegate OnUploadLogs;
        public static PauseResumeReinstallDelegate OnPause;
        public static PauseResumeReinstallDelegate OnResume;
        public static IntAndBoolDelegate OnReInstall;
        public static ParameterlessDelegate OnPauseAllOperations;
        public static ParameterlessDelegate OnResumeAllOperations;
        public static ParameterlessDelegate OnPollEntitlementService;
        public static IsEntitlementInstalledDelegate OnIsEntitlementInstalled;
        public static ParameterlessDelegate OnRebootMachine;
        public static SetUserDownloadChoiceDelegate OnSetUserDownloadChoice;
        public static EnableEntitlementsDelegate OnEnableEntitlements;
        public static ParameterlessDelegate OnArchiveAndResetSettings;

        /// <summary>
        /// Each broadcast runs under ClientsSync over a ToList snapshot. A failing client is
        /// disposed inside the loop, and Dispose removes it from Clients, which would break
        /// enumeration of the live list. Dispose takes the same lock again, which the lock
        /// statement allows on the same thread. Clients are called one after another while the lock
        /// is held, so connects and disconnects wait until the broadcast finishes.
        /// </summary>
        public static void ShowBalloonTip(string tipTitle, string tipText, BalloonTipIcon tipIcon)
        {
            lock (ClientsSync)
            {
                foreach (var uiWcfSession in Clients.ToList())
                {
                    if (uiWcfSession._callbackChannel != null)
                        try
                        {
                            uiWcfSession._callbackChannel.ShowBalloonTip(5000, tipTitle, tipText, tipIcon);
                        }
                        catch(Exception exception)
                        {
                            // An exception from one client's callback drops only that client; the
                            // remaining clients in the snapshot still receive the call.
                            Log.Fatal("Exception", exception);
                            uiWcfSession.Dispose();
                        }
                }
            }
        }

        /// <summary>
        /// Returns true if succeeded
        /// </summary>
        /// <param name="filename">The full file name</param>
        /// <returns>true if succeeded</returns>
        public static bool SetWallpaper(string filename)
        {
            // Becomes true once any client accepts the call. It stays false when no client is
            // connected or every call throws. Example: with two clients where the first throws and
            // the second succeeds, the result is true and only the first is removed.
            bool succeeded = false;

            lock (ClientsSync)
            {
                foreach (var uiWcfSession in Clients.ToList())
                {
                    if (uiWcfSession._callbackChannel != null)
                    {
                        try
                        {
                            uiWcfSession._callbackChannel.SetWallpaper(filename);

                            succeeded = true;
                        }
                        catch (Exception exception)
                        {
                            Log.Fatal("Exception", exception);
                            uiWcfSession.Dispose();
                        }
                    }
                }
            }
            return succeeded;
        }

        public static void ShutDownApp()
        {
            lock (ClientsSync)
            {
                foreach (var uiWcfSession in Clients.ToList())
                    if (uiWcfSession._callbackChannel != null)
                        try
                        {
                            uiWcfSession._callbackChannel.ShutDownApp();
                        }
                        catch (Exception exception)
                        {
                            Log.Fatal("Exception", exception);
                            uiWcfSession.Dispose();
                        }
            }
        }

        public static void SetEntitlementList(List<EntitlementUiWrapper> entitlementList)
        {
            lock (ClientsSync)
            {
                // Filters out null channels before taking the snapshot, which has the same effect
                // as the per-item check in the other broadcasts.
                foreach (var uiWcfSession in Clients.Where(client => client._callbackChannel != null).ToList())
                    try
                    {
                        uiWcfSession._callbackChannel.SetEntitlementList(entitlementList);
                    }
                    catch (Exception exception)
                    {
                        Log.Fatal("Exception", exception);
                        uiWcfSession.Dispose();
                    }
            }
        }

        public static void UpdateEntitlementStatus(int entitlementId, EntitlementUiState state, ulong bytesDownloaded, ulong bytesTotal)
        {
            lock (ClientsSync)
            {
                foreach (var uiWcfSession in Clients.ToList())
                    if (uiWcfSession._callbackChannel != null)
                        try
                        {
                            uiWcfSession._callbackChannel.UpdateEntitlementUiState(entitlementId, state, bytesDownloaded, bytesTotal);
                        }
                        catch (Exception exception)
                        {
                            Log.Fatal("Exception", exception);
                            uiWcfSession.Dispose();
                        }
            }
        }

        public static void SetDeviceEntitlementUiState(DeviceEntitlementUiState state)
        {
            lock (ClientsSync)
            {
                foreach (var uiWcfSession in Clients.ToList())
                    if (uiWcfSession._callbackChannel != null)
                        try
                        {
                            uiWcfSession._callbackChannel.SetDeviceEntitlementUiState(state);
                        }
                        catch (Exception exception)
                        {
                            Log.Fatal("Exception", exception);
                            uiWcfSession.Dispose();
                        }
            }
        }

        #endregion

        /// <summary>
        /// Clears the channel first, so a broadcast holding this session in its snapshot skips it,
        /// and then unregisters the session. Calling Dispose again is harmless because Remove of an
        /// absent item just returns false.
        /// </summary>
        public void Dispose()
        {
            _callbackChannel = null;
            lock (ClientsSync)
                Clients.Remove(this);
        }
    }
}
