using System.Collections.Generic;
using System.ServiceModel;
using Torritix.Core;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;

namespace Torritix.NamedPipe
{
    /// <summary>
    /// What the tray app calls on the service over the named pipe (UiWcfSession implements it).
    /// One session per connected tray app; the service answers through the callback contract.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IClientFulfillmentPipeServiceCallbacks))]
    public interface IClientFulfillmentPipeService
    {
        [OperationContract]
        void Initialize(int uiProcessId, string key);

        [OperationContract]
        void SetAppSetting(string settingName, string settingValue);

        [OperationContract]
        string GetAppSetting(string settingName, string defaultValue);

        [OperationContract]
        void UploadLogs();

        [OperationContract]
        void Pause(int entitlementId);

        [OperationContract]
        void Resume(int entitlementId);

        [OperationContract]
        void ReInstall(int entitlementId, bool runAsUser);

        [OperationContract]
        void PauseAllOperations();

        [OperationContract]
        void ResumeAllOperations();

        [OperationContract]
        void PollEntitlementService();

        [OperationContract]
        bool IsEntitlementInstalled(int id);

        [OperationContract]
        void RebootMachine();

        [OperationContract]
        void SetUserDownloadChoice(UserDownloadChoice choice);

        [OperationContract]
        bool ForceInstall(string fullPath, DigitalDownload obj);

        [OperationContract]
        void EnableEntitlements(IList<KeyValuePair<int, bool>> values);

        [OperationContract]
        void ArchiveAndResetSettings();
    }

    /// <summary>
    /// What the service calls back on the tray app. One-way, because the service calls back
    /// while it is still inside a call of the same session (e.g. Initialize).
    /// </summary>
    public interface IClientFulfillmentPipeServiceCallbacks
    {
        [OperationContract(IsOneWay = true)]
        void ShowBalloonTip(int timeout, string tipTitle, string tipText, BalloonTipIcon tipIcon);

        [OperationContract(IsOneWay = true)]
        void SetWallpaper(string filename);

        [OperationContract(IsOneWay = true)]
        void ShutDownApp();

        [OperationContract(IsOneWay = true)]
        void SetEntitlementList(List<EntitlementUiWrapper> entitlementList);

        [OperationContract(IsOneWay = true)]
        void UpdateEntitlementUiState(int entitlementId, EntitlementUiState state, ulong bytesDownloaded, ulong bytesTotal);

        [OperationContract(IsOneWay = true)]
        void SetAppState(AppState state);
    }
}
