using System.Collections.Generic;
using System.Runtime.Serialization;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;

namespace Torritix.NamedPipe
{
    /// <summary>
    /// State of an entitlement as the tray app shows it. The names are stored in the state file
    /// (EntitlementState writes them), so renaming one breaks reading saved state.
    /// </summary>
    public enum EntitlementUiState
    {
        Pending, Downloading, Paused, Error, TemporaryError, Acknowledged, Completed, Failed,
        Disabled, InstallFailed, Queued, DownloadCompleted, Installing
    }

    /// <summary>Undefined until the first pending-download list decides it (EntitlementListWrapper).</summary>
    public enum VisibilityState { Undefined, Visible, Invisible }

    public enum AppState
    {
        Initializing, NothingToDo, InstallComplete, InstallCompleteRebootRequired, PartiallyCompleteTotal, PartiallyComplete
    }

    /// <summary>
    /// One entitlement as the tray app sees it: the server's fields plus what the service learns
    /// locally. Sent over the pipe (DataContract) and kept in the state file (XmlSerializer).
    /// </summary>
    [DataContract]
    public class EntitlementUiWrapper
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public EntitlementUiState State { get; set; }
        [DataMember] public VisibilityState Visible { get; set; }
        [DataMember] public ulong BytesTransferred { get; set; }
        [DataMember] public ulong BytesTotal { get; set; }
        [DataMember] public ulong TotalPackageBytes { get; set; }
        [DataMember] public string IconUrl { get; set; }
        [DataMember] public string LargeIconUrl { get; set; }
        [DataMember] public string DownloadUrl { get; set; }
        [DataMember] public DownloadCategory Category { get; set; }
        [DataMember] public List<DDInstallInstruction> InstallInstructions { get; set; }
        [DataMember] public string LocalPath { get; set; }

        public EntitlementUiWrapper()
        {
        }

        /// <summary>A new wrapper starts from the server's download status: installed ones as Completed, failed ones as Failed.</summary>
        public EntitlementUiWrapper(EntitlementDTO dto)
        {
            CopyDTOFields(dto);
            State = dto.DownloadStatus == EnumDownloadStatus.Installed ? EntitlementUiState.Completed
                  : dto.DownloadStatus == EnumDownloadStatus.InstalledWithError ? EntitlementUiState.Failed
                  : EntitlementUiState.Pending;
        }

        /// <summary>Copies the server's fields only; what the service learned locally is kept.</summary>
        public void CopyDTOFields(EntitlementDTO dto)
        {
            ID = dto.ID;
            Name = dto.Name;
            if (string.IsNullOrEmpty(Description))
                Description = dto.Description;
        }
    }
}
