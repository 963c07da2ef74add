/*
 * Checks an entitlement DTO and fills in its optional strings. It returns false and logs only the
 * first rule that fails: ID or PackageID not positive, Type missing or not one of three accepted
 * values, or Name empty. Otherwise it replaces null OwnerType, Owner, Key and attribute names and
 * values with empty strings, and returns true.
 */
using System;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;
using log4net;
using Torritix.Core;

namespace Torritix.ClientFulfillmentService.DTOExtensions
{
    public class EntitlementDTOValidator
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public static bool Validate(EntitlementDTO obj)
        {
            // This value is used only in log text. An empty Name is still rejected further down,
            // after the ID, PackageID and Type checks.
            var entitlementName = !string.IsNullOrEmpty(obj.Name) ? obj.Name : "[null]";
            if (obj.ID <= 0)
            {
                Log.ErrorFormat("Entitlement named '{0}' doesn't have valid ID", entitlementName);
                return false;
            }
            if (obj.PackageID <= 0)
            {
                Log.ErrorFormat("Entitlement ID {0} ('{1}') doesn't have valid PackageID ('{2}')", obj.ID, entitlementName, obj.PackageID);
                return false;
            }
            // Type is lower-cased before comparing, so "Software" passes. A null or empty Type
            // fails before any comparison runs.
            if (string.IsNullOrEmpty(obj.Type) || (!obj.Type.ToLower().Equals("wallpaper") 
                && !obj.Type.ToLower().Equals("software")
                && !obj.Type.ToLower().Equals("licensekey")))
            {
                Log.ErrorFormat("Entitlement ID {0} ('{1}') doesn't have valid Type ('{2}')", obj.ID, entitlementName, obj.Type);
                return false;
            }

            if (string.IsNullOrEmpty(obj.Name))
            {
                Log.ErrorFormat("Entitlement ID {0} doesn't have valid Name", obj.ID);
                return false;
            }

            // Nulls are replaced only on the success path, so a rejected DTO is left as it came
            // in.
            if (obj.OwnerType == null) obj.OwnerType = string.Empty;
            if (obj.Owner == null) obj.Owner = string.Empty;
            if (obj.Key == null) obj.Key = string.Empty;

            if (obj.Attributes != null)
            {
                foreach (var attributeDTO in obj.Attributes)
                {
                    if (attributeDTO.Name == null) attributeDTO.Name = string.Empty;
                    if (attributeDTO.Value == null) attributeDTO.Value = string.Empty;
                }
            }

            return true;
        }
    }
}
