/*
 * Looks up install instructions of a given type on a DigitalDownload, returning the first matching
 * value or an empty string.
 */
using System.Linq;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using log4net;
using Torritix.Evrovex.Core;

namespace Torritix.Evrovex.ClientFulfillmentService.DTOExtensions
{
    public static class DigitalDownloadExtension
    {
	    private static readonly ILog Log = Logging.GetWinServiceLogger();
    	
        public static string GetInstructionValue(this DigitalDownload obj, InstructType type)
        {
            if (null != obj.InstallInstructions)
            {
                // The first instruction whose type matches wins. When there is none, or
                // InstallInstructions is null, a warning is logged and string.Empty is returned.
                // Callers test the result by its Length.
                foreach (var instr in obj.InstallInstructions.Where(instr => instr.InstructionType == type))
                    return instr.InstructionValue;
            }

            Log.WarnFormat("DID:{0}-PID:{1}, {2} doesn't have instruction '{3}'", obj.DigitalDownloadID, obj.PackageID, obj.TorritixDescription ?? "", type);
            return string.Empty;
        }
    }
}
