/*
 * Serves one connected UI process over WCF and broadcasts service events back to every connected
 * UI. Each incoming call is forwarded to a static delegate that host code assigns, so the handlers
 * are shared by all sessions; when a delegate is unset the call does nothing or returns a fixed
 * default. The static broadcast methods walk the shared Clients list under ClientsSync and call
 * each session's callback channel. Any session whose channel throws, or whose channel or instance
 * context faults, is disposed, which removes it from the list so later broadcasts skip it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.Core;
using Torritix.NamedPipe;
using log4net;

namespace Torritix.ClientFulfillmentService
{
    /// <summary>
    /// PerSession makes WCF create one instance per client channel, so the constructor runs once
    /// per connection and the instance lives as long as that channel.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    internal sealed class UiWcfSession : IClientFulfillmentPipeService, IDisposable
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        private static readonly object ClientsSync = new object();
        /// <summary>
        /// Shared registry of live sessions; every read and write goes through ClientsSync because
        /// WCF threads and broadcast callers touch it concurrently.
        /// </summary>
        private static readonly List<UiWcfSession> Clients = new List<UiWcfSession>();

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
        /// Set to null by Dispose; every broadcast checks for null, so a disposed session is never
        /// called back even if it briefly remains referenced.
        /// </summary>
        private IClientFulfillmentPipeServiceCallbacks _callbackChannel;

        /// <summary>
        /// Must run inside a WCF dispatch, where OperationContext.Current is non-null; building the
        /// object outside WCF would throw here.
        /// </summary>
        public UiWcfSession()
        {
            Log.DebugFormat("TrayApp {0} connected", GetHashCode());

            // The session is listed before its channel is captured, so a broadcast running in
            // between sees a null channel and skips it instead of failing.
            lock (ClientsSync) Clients.Add(this);

            _callbackChannel = OperationContext.Current.GetCallbackChannel<IClientFulfillmentPipeServiceCallbacks>();
            // Both fault events lead to Dispose, so Dispose may run twice; the second run finds
            // nothing to remove and changes nothing.
            OperationContext.Current.InstanceContext.Faulted += InstanceContextOnFaulted;
            OperationContext.Current.Channel.Faulted += ChannelOnFaulted;
        }

        private void InstanceContextOnFaulted(object sender, EventArgs eventArgs)
        {
            int count;
            // The count is taken before Dispose, so the logged number still includes the faulting
            // session.
            lock (ClientsSync) count = Clients.Count;
            Log.ErrorFormat("{0} clients connected", count);
            Dispose();
        }

        private void ChannelOnFaulted(object sender, EventArgs eventArgs)
        {
            int count;
            lock (ClientsSync) count = Clients.Count;
            Log.ErrorFormat("{0} clients connected", count);
            Dispose();
        }

        #region IClientFulfillmentPipeService

        /// <summary>
        /// Static hook shared by all sessions; with no handler assigned, the call is accepted and
        /// ignored.
        /// </summary>
        public static InitializeDelegate OnInitialize;

        public void Initialize(int uiProcessId, string key)
        {
            if (OnInitialize != null) OnInitialize(uiProcessId, key);
        }

        public static SetAppSettingDelegate OnSetAppSetting;

        public void SetAppSetting(string settingName, string settingValue)
        {
            if (OnSetAppSetting != null) OnSetAppSetting(settingName, settingValue);
        }

        public static GetAppSettingDelegate OnGetAppSetting;

        public string GetAppSetting(string settingName, string defaultValue)
        {
            // With no handler this returns an empty string, not defaultValue: GetAppSetting("x",
            // "5") yields "".
            return OnGetAppSetting != null ? OnGetAppSetting(settingName, defaultValue) : String.Empty;
        }

        public static ParameterlessDelegate OnUploadLogs;

        public void UploadLogs()
        {
            if (OnUploadLogs != null) OnUploadLogs();
        }

        public static PauseResumeReinstallDelegate OnPause;

        public void Pause(int entitlementId)
        {
            if (OnPause != null) OnPause(entitlementId);
        }

        public static PauseResumeReinstallDelegate OnResume;

        public void Resume(int entitlementId)
        {
            if (OnResume != null) OnResume(entitlementId);
        }

        public static IntAndBoolDelegate OnReInstall;

        public void ReInstall(int entitlementId, bool runAsUser)
        {
            if (OnReInstall != null) OnReInstall(entitlementId, runAsUser);
        }

        public static ParameterlessDelegate OnPauseAllOperations;

        public void PauseAllOperations()
        {
            if (OnPauseAllOperations != null) OnPauseAllOperations();
        }

        public static ParameterlessDelegate OnResumeAllOperations;

        public void ResumeAllOperations()
        {
            if (OnResumeAllOperations != null) OnResumeAllOperations();
        }

        public static ParameterlessDelegate OnPollEntitlementService;

        public void PollEntitlementService()
        {
            if (OnPollEntitlementService != null) OnPollEntitlementService();
        }

        public static IsEntitlementInstalledDelegate OnIsEntitlementInstalled;

        public bool IsEntitlementInstalled(int id)
        {
            // Reports false when no handler is assigned, the same as an entitlement that is not
            // installed.
            return OnIsEntitlementInstalled != null && OnIsEntitlementInstalled(id);
        }

        public static ParameterlessDelegate OnRebootMachine;

        public void RebootMachine()
        {
            if (OnRebootMachine != null) OnRebootMachine();
        }

        public static SetUserDownloadChoiceDelegate OnSetUserDownloadChoice;

        public void SetUserDownloadChoice(UserDownloadChoice choice)
        {
            if (OnSetUserDownloadChoice != null) OnSetUserDownloadChoice(choice);
        }

        public bool ForceInstall(string fullPath, DigitalDownload obj)
        {
            return false;
        }

        public static EnableEntitlementsDelegate OnEnableEntitlements;

        public void EnableEntitlements(IList<KeyValuePair<int, bool>> values)
        {
            if (OnEnableEntitlements != null) OnEnableEntitlements(values);
        }

        public static ParameterlessDelegate OnArchiveAndResetSettings;

        public void ArchiveAndResetSettings()
        {
            if (OnArchiveAndResetSettings != null) OnArchiveAndResetSettings();
        }

        #endregion

        #region IClientFulfillmentPipeServiceCallbacks

        public static void ShowBalloonTip(string tipTitle, string tipText, BalloonTipIcon tipIcon)
        {
            // The loop runs over a ToList copy because client.Dispose removes from Clients
            // mid-loop; the lock is re-entrant, so Dispose taking it again on this thread does not
            // deadlock.
            lock (ClientsSync)
                foreach (UiWcfSession client in Clients.ToList())
                    if (client._callbackChannel != null)
                    {
                        try
                        {
                            // Callbacks run while ClientsSync is held, so a slow UI delays every
                            // other broadcast and any new connection's registration.
                            client._callbackChannel.ShowBalloonTip(5000, tipTitle, tipText,
                                                                  tipIcon);
                        }
                        catch (Exception e)
                        {
                            Log.Fatal("Exception", e);
                            // Dropping the failing session stops every later broadcast from
                            // retrying a dead channel.
                            client.Dispose();
                        }
                    }
        }

        public static bool SetWallpaper(string filename)
        {
            // rc becomes true once any client accepts the call; it stays false when no clients are
            // connected or all of them throw.
            bool rc = false;
            lock (ClientsSync)
                foreach (UiWcfSession client in Clients.ToList())
                    if (client._callbackChannel != null)
                    {
                        try
                        {
                            client._callbackChannel.SetWallpaper(filename);
                            rc = true;
                        }
                        catch (Exception e)
                        {
                            Log.Fatal("Exception", e);
                            client.Dispose();
                        }
                    }
            return rc;
        }

        public static void ShutDownApp()
        {
            lock (ClientsSync)
                foreach (UiWcfSession client in Clients.ToList())
                    if (client._callbackChannel != null)
                    {
                        try
                        {
                            client._callbackChannel.ShutDownApp();
                        }
                        catch (Exception e)
                        {
                            Log.Fatal("Exception", e);
                            client.Dispose();
                        }
                    }
        }

        public static void SetEntitlementList(List<EntitlementUiWrapper> entitlementList)
        {
            lock (ClientsSync)
                foreach (UiWcfSession client in Clients.Where(client => client._callbackChannel != null).ToList())
                {
                    try
                    {
                        client._callbackChannel.SetEntitlementList(entitlementList);
                    }
                    catch (Exception e)
                    {
                        Log.Fatal("Exception", e);
                        client.Dispose();
                    }
                }
        }

        public static void UpdateEntitlementStatus(int entitlementId, EntitlementUiState state,
                                                   ulong bytesDownloaded, ulong bytesTotal)
        {
            lock (ClientsSync)
                foreach (UiWcfSession client in Clients.ToList())
                    if (client._callbackChannel != null)
                    {
                        try
                        {
                            // The byte counts are passed through unchanged; each UI works out its
                            // own progress from bytesDownloaded and bytesTotal.
                            client._callbackChannel.UpdateEntitlementUiState(entitlementId, state, bytesDownloaded,
                                                                            bytesTotal);
                        }
                        catch (Exception e)
                        {
                            Log.Fatal("Exception", e);
                            client.Dispose();
                        }
                    }
        }

        public static void SetAppState(AppState state)
        {
            lock (ClientsSync)
                foreach (UiWcfSession client in Clients.ToList())
                    if (client._callbackChannel != null)
                    {
                        try
                        {
                            client._callbackChannel.SetAppState(state);
                        }
                        catch (Exception e)
                        {
                            Log.Fatal("Exception", e);
                            client.Dispose();
                        }
                    }
        }

        #endregion

        /// <summary>
        /// Clearing the channel first means a broadcast already holding a reference to this session
        /// skips it, and removal under the lock keeps the list consistent.
        /// </summary>
        public void Dispose()
        {
            _callbackChannel = null;
            lock (ClientsSync) Clients.Remove(this);
        }
    }
}
