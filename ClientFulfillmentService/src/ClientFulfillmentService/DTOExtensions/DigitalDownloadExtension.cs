using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using System.Linq;
using System.Collections.Generic;
using log4net;
using Torritix.Core;

namespace Torritix.ClientFulfillmentService.DTOExtensions
{    
    public static class DigitalDownloadExtension
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
		
        /// <summary>
        /// Returns instruction value of obj with given type
        /// </summary>
        /// <param name="obj">DigitalDownload object</param>
        /// <param name="type">Instruction type</param>
        /// <returns>String value of given instruction type or empty string if not found</returns>
        public static string GetInstructionValue(this DigitalDownload obj, InstructType type)
        {
            // Only the first instruction matching type is returned; later duplicates of the same
            // type are ignored. A matching instruction whose value is null or empty is still
            // returned as is.
            if (obj.InstallInstructions != null)
			{
				foreach (var instruction in obj.InstallInstructions.Where(instr => instr.InstructionType == type))
					return instruction.InstructionValue;
			}
			// Mandatory instructions would only ever be missing if the DTO is misconfigured - during
			//   prototype testing we could look the other way, but no longer.
		    Log.WarnFormat("DID:{0}-PID:{1}, {2} doesn't have instruction '{3}'", obj.DigitalDownloadID, obj.PackageID, obj.TorritixDescription??"", type);

			// Callers cannot tell a missing instruction from one with an empty value.
			return string.Empty;
        }
	
    }

	public static class DigitalDownloadValidator
	{
        #region Private Declarations
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        #endregion

        #region Public Methods
		/// <summary>
		/// Stops at the first failing required field and logs why. Validate also writes back into
		/// dd, replacing a null description, IconURL or InstallInstructions with an empty value, so
		/// dd changes even when validation succeeds.
		/// </summary>
		public static bool Validate(this DigitalDownload dd, EntitlementListWrapper entitlementsList)
		{

			// Required fields
			// Download ID - must be positive
			if (dd.DigitalDownloadID <= 0)
			{
                Log.ErrorFormat("\tDID:{0}-PID:{1}, {2} doesn't have valid Download ID", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
				return false;
			}

			if (dd.PackageID <= 0)
			{
                Log.ErrorFormat("\tDID:{0}-PID:{1}, {2} doesn't have valid Package ID", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
				return false;
			}


			//DescriptionTorritix - required by UI, but we can set it to blank and carry on
			if (entitlementsList != null)
				if (entitlementsList.FindEntitlementByPackageId(dd.PackageID) == null)
				{
					Log.ErrorFormat("\tDID:{0}-PID:{1}, {2} has Package ID that doesn't match any entitlement", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
					return false;
				}
			if (dd.TorritixDescription == null)
				dd.TorritixDescription = string.Empty;

			// Hash - needed for validation
			if (string.IsNullOrEmpty(dd.Hash))
			{
                Log.ErrorFormat("\tDID:{0}-PID:{1}, {2} doesn't have valid Hash", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
				return false;
			}

			//IconUrl - not required by non-upgrade DDs, required by upgrade ones
			if (dd.IconURL == null)
                dd.IconURL = string.Empty;// don't know that it never will happen, so be tolerant

			//Size - not used by client
			// size must be positive
            if (dd.Size < 0)
            {
                Log.WarnFormat("\tDID:{0}-PID:{1}, {2} has a NEGATIVE size!", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
                // and continue
            }

            // Have to have at least one download location
			if (dd.DownloadLocations == null)
			{
                Log.ErrorFormat("\tDID:{0}-PID:{1}, {2} doesn't have any Download Locations", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
				return false;
			}
			// Now check that we have a non-empty string in there
			if (dd.DownloadLocations.All(string.IsNullOrEmpty))
			{
                Log.ErrorFormat("\tDID:{0}-PID:{1}, {2} doesn't have valid urls in DownloadLocations", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
				return false;
			}


			// install instructions - in some circumstances this may not be required, currently no-one uses this
			if (dd.InstallInstructions == null)
				dd.InstallInstructions = new List<DDInstallInstruction>();

			// For an actual firmware or driver or application, we must have these 2
			if (dd.Category == DownloadCategory.FIRMWARE_DRIVER)
			{
				bool noData = false;
			    string noInstructions = string.Empty;
    			var requiredInstructions = new List<InstructType>
				                           	{
                            InstructType.INSTALL_CLIENT_TYPE, //only for install
						    InstructType.INSTALL_PARAMETERS, //only for install
				                           	};
				// Checks every required instruction instead of stopping early, so one log line
				// lists them all. Each missing one also logs a warning inside GetInstructionValue.
				foreach (var requiredInstruction in requiredInstructions)
					if (string.IsNullOrEmpty(dd.GetInstructionValue(requiredInstruction)))
					{
                        // With both missing this gives "INSTALL_CLIENT_TYPE INSTALL_PARAMETERS ".
                        noInstructions += requiredInstruction + " ";
						noData = true;
					}

			    if (noData)
				{
                    Log.ErrorFormat("\tDID:{0}-PID:{1}, {2} doesn't have following mandatory instructions: {3}", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription, noInstructions);
					return false;
				}
			}
			
			return true;
    }
		#endregion
	}

}
