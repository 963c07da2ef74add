namespace Torritix.QUATAVIO.DigitalFulfillment.Contracts
{
    using System.Collections.Generic;//for List
    using System.Runtime.Serialization;//Attributes required for WCF serialization

    /// <summary>
    /// One package to download for an entitlement: where to fetch it, how to check it and how to
    /// install it.
    /// </summary>
    [DataContract(Namespace = "http://www.torritix.com/DFE")]
    public class DigitalDownload
    {
        [DataMember]
        public long DigitalDownloadID { get; set; }

        [DataMember]
        public long PackageID { get; set; }

        [DataMember]
        public string TorritixDescription { get; set; }

        [DataMember]
        public string InternalDescription { get; set; }

        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public string IconURL { get; set; }

        [DataMember]
        public string LargeIconURL { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public List<string> DownloadLocations { get; set; }

        [DataMember]
        public List<DDInstallInstruction> InstallInstructions { get; set; }

        [DataMember]
        public DownloadCategory Category { get; set; }
    }

    /// <summary>One install instruction of a download: its kind and its value.</summary>
    [DataContract(Namespace = "http://www.torritix.com/DFE")]
    public class DDInstallInstruction
    {
        [DataMember]
        public InstructType InstructionType { get; set; }

        [DataMember]
        public string InstructionValue { get; set; }
    }

    /// <summary>The kinds of install instruction.</summary>
    [DataContract(Namespace = "http://www.torritix.com/DFE")]
    public enum InstructType
    {
        [EnumMember] Application,
        [EnumMember] Arguments,
        [EnumMember] CustomScript,
        [EnumMember] Filename,
        [EnumMember] INSTALL_CLIENT_TYPE,
        [EnumMember] INSTALL_PARAMETERS,
        [EnumMember] Installer,
        [EnumMember] InteractiveInstall,
        [EnumMember] SilentInstall,
        [EnumMember] RegistryKeyExists
    }

    /// <summary>The kinds of download; the client files each under a folder of its name.</summary>
    [DataContract(Namespace = "http://www.torritix.com/DFE")]
    public enum DownloadCategory
    {
        [EnumMember] External,
        [EnumMember] BinaryDownload,
        [EnumMember] FIRMWARE_DRIVER,
        [EnumMember] RedemptionCode,
        [EnumMember] Wallpaper
    }
}
