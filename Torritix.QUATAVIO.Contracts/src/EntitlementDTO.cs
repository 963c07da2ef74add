/*
 * Data contracts for a device's entitlements as returned by GetEntitlements. Each EntitlementDTO
 * carries its own list of name/value attributes and two separate statuses, one for the entitlement
 * itself and one for its download. All are serialized under the DEE namespace.
 */
namespace Torritix.QUATAVIO.Entitlement.Contracts.Models
{
    using System.Collections.Generic;//for List
    using System.Runtime.Serialization;//Attributes required for WCF serialization
    using Torritix.QUATAVIO.Entitlement.Contracts.Enums;

    /// <summary>One entitlement of a device and where its download stands.</summary>
    [DataContract(Namespace = "http://www.torritix.com/DEE")]
    public class EntitlementDTO
    {
        /// <summary>
        /// An int, the same type as the entitlementID that UpdateDownloadStatus and RequestDownload
        /// take.
        /// </summary>
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public long PackageID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>Software, Wallpaper or LicenseKey.</summary>
        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Owner { get; set; }

        [DataMember]
        public string OwnerType { get; set; }

        [DataMember]
        public List<AttributeDTO> Attributes { get; set; }

        [DataMember]
        public EnumEntitlementStatus Status { get; set; }

        /// <summary>
        /// Uses the same enum that UpdateDownloadStatus accepts as its status.
        /// </summary>
        [DataMember]
        public EnumDownloadStatus DownloadStatus { get; set; }
    }

    /// <summary>A named value attached to an entitlement.</summary>
    [DataContract(Namespace = "http://www.torritix.com/DEE")]
    public class AttributeDTO
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
