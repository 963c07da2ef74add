namespace Torritix.QUATAVIO.Entitlement.Contracts.Enums
{
    using System.Runtime.Serialization;//Attributes required for WCF serialization

    /// <summary>Where the download of an entitlement stands.</summary>
    [DataContract(Namespace = "http://www.torritix.com/DEE")]
    public enum EnumDownloadStatus
    {
        [EnumMember] Unknown,
        [EnumMember] pending,
        [EnumMember] Downloading,
        [EnumMember] Downloaded,
        [EnumMember] installing,
        [EnumMember] Installed,
        [EnumMember] InstalledWithError
    }

    /// <summary>The answer to a download request.</summary>
    [DataContract(Namespace = "http://www.torritix.com/DEE")]
    public enum EnumRequestStatus
    {
        [EnumMember] Success
    }

    /// <summary>The state of an entitlement itself.</summary>
    [DataContract(Namespace = "http://www.torritix.com/DEE")]
    public enum EnumEntitlementStatus
    {
        [EnumMember] Unknown,
        [EnumMember] Assigned
    }
}
