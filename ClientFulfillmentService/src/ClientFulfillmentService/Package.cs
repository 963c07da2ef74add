/*
 * Describes a downloaded entitlement package on disk: its IDs, the folder and file name of the
 * download, and the server's download record. CreateInfoFile saves part of it as info.xml in the
 * package folder, and FromInfoFile reads it back and sets Path from the folder.
 * InstalledAccordingToRegistry decides whether the package counts as installed, from the explicit
 * flag or the registry instructions in the download record. IsBinarySignatureValid checks the
 * file's size and hash before any install.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using Torritix.Core;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using log4net;
using Microsoft.Win32;

namespace Torritix.ClientFulfillmentService
{
    public class Package
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        private const string XmlFileName = "info.xml";    

        /// <summary>
        /// Gives the same value as BigID, built straight from a download record, so no Package is
        /// needed.
        /// </summary>
        public static Guid GetBigID(DigitalDownload dd)
        {
            return Controller.MakeGuid(dd.PackageID, dd.DigitalDownloadID);
        }

        /// <summary>
        ///  deserialize Package from per-Guid subfolder.
        ///  returns null if not found or not valid.
        /// </summary>
        /// <param name="folder">folder containing an Info.xml file</param>
        /// <returns>DDPackage</returns>
        public static Package FromInfoFile(string folder)
        {
            // Returns null when info.xml is missing or cannot be read (the error is logged) or
            // when PackageID is not positive; a missing download file only logs a warning.
            Package ddpkg = null;
            // The folder is joined with a backslash, so it is expected without a trailing
            // separator.
            string fullinfopath = folder + "\\" + XmlFileName;

            try
            {
                using (StreamReader r = new StreamReader(fullinfopath))
                {
                    var serializer = new XmlSerializer(typeof(Package));
                    ddpkg = (Package)serializer.Deserialize(r);
                }

                if (ddpkg.PackageID > 0)
                {
                    ddpkg.Path = folder;
                    if (!string.IsNullOrEmpty(ddpkg.FileName) && !File.Exists(ddpkg.FullPath))
                    {
                        Log.WarnFormat("Referenced file does not exist: {0}", ddpkg.FullPath);
                    }
                }
                else
                {
                    Log.ErrorFormat("PackageID in {0} is missing!", fullinfopath);
                    ddpkg = null;
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Couldn't deserialize {0}.", fullinfopath), e);
            }

            return ddpkg;
        }
        
        /// <summary>
        /// Parameterless constructor needed by XmlSerializer in FromInfoFile.
        /// </summary>
        public Package()
        {}

        /// <summary>
        /// Path and FileName are set only when the file exists; "C:\d\pkg\a.zip" is split at the
        /// last backslash into Path "C:\d\pkg" and FileName "a.zip".
        /// </summary>
        public Package(DigitalDownload dd, string fullPath, bool isVisible)
        {
            this.ExplicitlyMarkedAsInstalled = false;
            this.DigitalDownloadID = dd.DigitalDownloadID;
            this.PackageID = dd.PackageID;
            this.DigitalDownload = dd;
            this.Visible = isVisible;

            if(!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
            {
                var lastSeparatorIndex = fullPath.LastIndexOf('\\');
                Path = fullPath.Substring(0, lastSeparatorIndex);
                FileName = fullPath.Substring(lastSeparatorIndex + 1);
            }
        }

        #region Properties

        public long PackageID { get; set; }

        public long DigitalDownloadID { get; set; }

        public string FileName { get; set; }

        public DigitalDownload DigitalDownload { get; set; }

        public string Path { get; set; }

        public bool Visible { get; set; }

        /// <summary>
        /// Writes info.xml at once, so the explicit flag survives a restart of the service.
        /// </summary>
        public void MarkExplicitlyAsInstalled()
        {
            this.ExplicitlyMarkedAsInstalled = true;
            // Write the package information.
            CreateInfoFile();
        }

        /// <summary>
        /// This property is only for internal use. There are occasions where install commands will throw up UAC dialog
        /// and we have no way of knowing if user clicked YES, if registry keys are not set. In such cases, we mark the 
        /// package as installed and create an info.xml file, just so we don't keep throwing those UAC dialogs.
        /// This property is NOT inter-operable and can't be used in other applications.
        /// </summary>
        public bool ExplicitlyMarkedAsInstalled { get; set; }

        #endregion

        #region Dynamic Properties

        /// <summary>
        /// Each RegistryKeyExists instruction is split on ';' into alternatives, and each is
        /// URL-decoded. The check returns true on the first alternative found. A trailing backslash
        /// checks for a key, "path\name\\data" checks for a value with data, and "path\name" checks
        /// that a value exists.
        /// </summary>
        public bool InstalledAccordingToRegistry
        {
            get
            {
                Log.InfoFormat("Checking if DID:{0}-PID:{1}, {2} is already installed", 
                    DigitalDownloadID, PackageID, this.DigitalDownload.TorritixDescription);
                // Check if it has been explicitly marked as installed or if package
                // doesn't require any installation. This will return true.
                if (this.ExplicitlyMarkedAsInstalled)
                    return true;

                foreach (var instruction in this.DigitalDownload.InstallInstructions)
                    if(instruction.InstructionType == InstructType.RegistryKeyExists)
                    {
                        string[] succeedIfOneIsSet = instruction.InstructionValue.Split(';');

                        foreach(var full in succeedIfOneIsSet)
                        {
                            string registryPath = HttpUtility.UrlDecode(full, Encoding.UTF8);

                            // "HKEY_LOCAL_MACHINE\SOFTWARE\X\" becomes the key
                            // "HKEY_LOCAL_MACHINE\SOFTWARE\X", looked up first in the 64-bit view
                            // and then in the 32-bit view.
                            if (registryPath.EndsWith(@"\"))
                            {                            
                                string key = registryPath.TrimEnd('\\');
                                Log.InfoFormat("\tLooking for the existence of key {0}", key);

                                var registryKey = RegistryViewHelper.GetKeyFromKeyName(key, RegistryViewHelper.RegistryView.Registry64, false) ??
                                        RegistryViewHelper.GetKeyFromKeyName(key, RegistryViewHelper.RegistryView.Registry32, false);

                                var found = (registryKey != null);
                                if (found) registryKey.Close();

                                Log.InfoFormat("\tKey {0}{1} found in registry.", key, found ? "" : " NOT");
                                Log.InfoFormat("\tDID:{0}-PID:{1}, {2} is {3} installed, according to the registry.",
                                                DigitalDownloadID, PackageID, this.DigitalDownload.TorritixDescription, found ? "already" : "NOT");
                                // Any one of the alternatives being present is enough.
                                if (found) return true;
                                continue;
                            }
                            
                            int valueDataSeparatorIndex;
                            string optionalValue = null;
                            // Traced: "HKLM\SOFTWARE\X\Version\\2.0" gives optionalValue "2.0" and
                            // leaves "HKLM\SOFTWARE\X\Version", which is then split into key path
                            // "HKLM\SOFTWARE\X" and value name "Version".
                            if ((valueDataSeparatorIndex = registryPath.LastIndexOf(@"\\")) > 0)
                            {// we've got a value
                                optionalValue = registryPath.Substring(valueDataSeparatorIndex + 2);
                                registryPath = registryPath.Remove(valueDataSeparatorIndex);
                            }

                            int valueNameSeparatorIndex;
                            if ((valueNameSeparatorIndex = registryPath.LastIndexOf(@"\")) > 0)
                            {//we've got a full registry path
                                string path = registryPath.Substring(0, valueNameSeparatorIndex);
                                string value = registryPath.Substring(valueNameSeparatorIndex + 1);
                                var rk = RegistryViewHelper.GetKeyFromKeyName(path, RegistryViewHelper.RegistryView.Registry64, false) ??
                                            RegistryViewHelper.GetKeyFromKeyName(path, RegistryViewHelper.RegistryView.Registry32, false);

                                if (rk != null)
                                {
                                    Log.InfoFormat("\tLooking for {0} in '{1}'.", value, path);

                                    var ro = rk.GetValue(value);
                                    rk.Close();
                                    bool found = false;
                                    // A value that exists ends as found whether or not its data
                                    // equals optionalValue, through the fallback just below.
                                    if (ro != null && optionalValue != null)
                                    {
                                        if (ro.Equals(optionalValue))
                                            found = true;
                                    }
                                    if (!found)
                                        found = ro != null;

                                    Log.InfoFormat("\tDID:{0}-PID:{1}, {2} is {3} installed, according to the registry.", 
                                                    DigitalDownloadID, PackageID, this.DigitalDownload.TorritixDescription, found ? "already" : "NOT");
                                    if (found) return true;   //  We check if the value is registered, not any
                                    // particular value, since we don't know what it should be.
                                }
                            }   //  if registry was valid
                        }   // end for each
                    }   // end if InstructionType == RegistryKeyExists

                return false;
            }
        }

        /// <summary>
        /// Write an info.xml file for subsequent package checking.
        /// </summary>
        public void CreateInfoFile()
        {
            // Overwrites any existing info.xml in Path.
            string fullinfopath = Path + @"\" + XmlFileName;

            try
            {
                using (var writer = new StreamWriter(fullinfopath))
                {
                    // Only the file name, IDs, visibility and explicit flag are written; Path and
                    // the download record are not saved.
                    Package packageEntry = new Package
                    {
                        FileName = this.FileName,
                        PackageID = this.PackageID,
                        DigitalDownloadID = this.DigitalDownloadID,
                        Visible = this.Visible,
                        ExplicitlyMarkedAsInstalled = ExplicitlyMarkedAsInstalled
                    };
                    var serializer = new XmlSerializer(typeof(Package));
                    serializer.Serialize(writer, packageEntry);
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Can't write to " + fullinfopath, e);
            }
        }

        /// <summary>
        /// Derived from the two IDs, so it is left out of info.xml.
        /// </summary>
        [XmlIgnore]
        public Guid BigID
        {
            get
            {
                return Controller.MakeGuid(PackageID, DigitalDownloadID);
            }
        }

        [XmlIgnore]
        public string FullPath
        {
            get
            {
                return Path + "\\" + FileName;
            }
        }

        /// <summary>
        /// Check the binary signature of the file is valid.
        /// </summary>
        /// <returns></returns>
        public bool IsBinarySignatureValid()
        {
            // Returns false unless the expected hash is exactly 32 characters and the file exists.
            // A recorded size of 1000 against a 999-byte file fails before any hashing, and a
            // recorded size of 0 skips the size check.
            var fullPathAndName = this.Path + "\\" + this.FileName;
            var dd = DigitalDownload;
            Log.InfoFormat("Verifying {0}...", fullPathAndName);

            string fileHash = dd.Hash;
            if (fileHash.Length == 32 && File.Exists(fullPathAndName))
            {
                FileInfo fileInfo = new FileInfo(fullPathAndName);

                //   0 means not passed to us. Resulting in FALSE if check.
                //   some call packages can have 0 size.
                if (dd.Size > 0 && dd.Size != fileInfo.Length)
                {
                    Log.ErrorFormat("File Size ({0}) does not match expected size ({1}).", fileInfo.Length, dd.Size);
                    return false;
                }
                string computedHash = EncryptionUtils.ComputeHashString(fullPathAndName);
                bool validated = EncryptionUtils.CompareHashes(fileHash, computedHash);

                if(validated)
                    Log.InfoFormat("File validation successful!");
                else
                    Log.InfoFormat("File validation failed!");

                return validated;
            }
            return false;
        }
        #endregion
    }
}
