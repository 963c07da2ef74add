using System.Runtime.InteropServices;

namespace Torritix.ClientFulfillmentService
{
    /// <summary>
    /// Host object a package's custom VBScript sees as "CirrusHost" (InstallationManager): the
    /// script sets these flags to steer what happens after the install.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CirrusScriptObject
    {
        private readonly Package _package;

        public CirrusScriptObject(Package package)
        {
            _package = package;
        }

        public bool ForceReboot { get; set; }
        public bool DeleteDownloadedFile { get; set; }
        public bool CleanUpExtractedFiles { get; set; }
        public bool SkipRegKeyConfirmation { get; set; }
    }
}
