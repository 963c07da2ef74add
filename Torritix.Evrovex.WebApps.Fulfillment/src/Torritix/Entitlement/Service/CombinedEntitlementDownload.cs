/*
 * Data contract pairing an entitlement with its digital download, ordered entitlement first by
 * DataMember Order. SetId puts both under one shared ID and package ID, copies the entitlement's
 * description when the download has none, and resets both statuses to Unknown.
 */
using System.Runtime.Serialization;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;

namespace Torritix.Entitlement.Service
{
   [DataContract]
   public class CombinedEntitlementDownload
   {
      [DataMember(Order=1)]
      public EntitlementDTO EntitlementDTO{get;set;}
      [DataMember(Order = 2)]
      public DigitalDownload DownloadDTO { get; set; }
        /// <summary>
        /// Both DTOs must be set before calling, or this throws NullReferenceException.
        /// </summary>
        public void SetId(int id)
        {
            EntitlementDTO.ID = id;
            DownloadDTO.DigitalDownloadID = id;
            
            EntitlementDTO.PackageID = id;
            DownloadDTO.PackageID = id;

            if (string.IsNullOrEmpty(DownloadDTO.TorritixDescription))
            {
                DownloadDTO.TorritixDescription = EntitlementDTO.Description;
            }

            EntitlementDTO.Status = EnumEntitlementStatus.Unknown;
            EntitlementDTO.DownloadStatus = EnumDownloadStatus.Unknown;
        }
    }
}
