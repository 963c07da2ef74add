/*
 * Stores application settings as an XML document kept in an encrypted file under the common
 * application data folder, with one file per settings class. The settings infrastructure calls
 * GetPropertyValues, which records the class name and reads each value from a lazily loaded
 * document. SetPropertyValues writes values into that same cached document and then re-encrypts
 * the whole file. The encryption key is derived in Initialize, so Initialize must run before any
 * file is read or written. The extension method gives other code the file path that a settings
 * class maps to.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Torritix.Evrovex.Core;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using log4net;

namespace Torritix.Evrovex.ClientFulfillmentService
{
    public static class ApplicationSettingsBaseExtension
    {
        /// <summary>
        /// The settings context must hold a SettingsClassType entry of type Type; the path returned
        /// matches the one the provider builds for the same class name.
        /// </summary>
        public static string GetConfigFilePath(this ApplicationSettingsBase obj)
        {
            var classname = ((Type) obj.Context["SettingsClassType"]).Name;
            return UserlessSettingsProvider.GetConfigFilePath(classname);
        }
    }
    public class UserlessSettingsProvider : SettingsProvider
    {
        static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Padding appended to the service tag before the first eight characters are taken as the
        /// key.
        /// </summary>
        const string KeyFiller = "KEY_FILLER_PLACEHOLDER";

        const string SettingsRoot = "settings";
        const string SettingsVersion = "version";

        /// <summary>
        /// Schema version written into new documents; a loaded file with any other numeric version
        /// is restamped with this value.
        /// </summary>
        const ulong VersionValue = 1;

        public const string ApplicationNameString = "ClientFulfillmentService";

        /// <summary>
        /// Static, so every provider instance shares the key set by the most recent Initialize. It
        /// stays null until Initialize runs.
        /// </summary>
        static string _key;

        /// <summary>
        /// Settings document, loaded on first use of SettingsXML and kept for the life of this
        /// instance. Later changes to the file on disk are not reread.
        /// </summary>
        XmlDocument _settingsXML;

        /// <summary>
        /// Set only by the first GetPropertyValues call; until then the file name carries no class
        /// part.
        /// </summary>
        string _settingsClassName;

        public override void Initialize(string name, NameValueCollection col)
        {
            // The name argument is not used; the fixed application name is passed to the base
            // instead.
            base.Initialize(ApplicationName, col);

            // The key is the first eight characters of the service tag plus filler. A tag of at
            // least eight characters supplies all of them; a five-character tag supplies five and
            // the filler supplies the other three. Eight ASCII characters give the eight-byte key
            // that DES expects.
            var serviceKey = ServiceTagWrapper.GetServiceTag() + KeyFiller;
            _key = serviceKey.Substring(0, 8);
        }

        public override string ApplicationName
        {
            get { return ApplicationNameString; }
            // The setter ignores its value, so the application name stays fixed whatever the
            // settings infrastructure assigns.
            set {  }
        }

        public override string Name
        {
            get { return GetType().Name; }
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection propvals)
        {
            // Every value passed in is written into the cached document, whether or not it
            // changed, before the whole document is saved.
            foreach (SettingsPropertyValue value in propvals)
            {
                SetValue(value);
            }

            // A save failure is only logged. The in-memory document keeps the new values, and they
            // reach disk on the next successful save.
            try
            {

                string text = SettingsXML.OuterXml;

                var file = GetConfigFilePath();

                EncryptStringToFile(file, text);

            }
            catch (Exception e)
            {
                Log.Error("Couldn't save the settings file.", e);
            }

        }

        string GetConfigFilePath()
        {
            return GetConfigFilePath(_settingsClassName);
        }

        public static string GetConfigFilePath(string className)
        {
            return Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename(className));
        }

        /// <summary>
        /// Builds a fresh collection from the stored strings. IsDirty is false because the values
        /// come straight from storage, and the settings infrastructure deserializes each
        /// SerializedValue into the property's type.
        /// </summary>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection props)
        {
            // Only the first call records the class name, so one provider instance maps to a
            // single settings file.
            if (_settingsClassName == null)
                _settingsClassName = ((Type)context["SettingsClassType"]).Name;

            //create new collection of values
            var values = new SettingsPropertyValueCollection();

            //loop through the properties you were requested
            foreach (SettingsProperty setting in props)
            {
                //copy this setting into a new SettingValue object
                var val = new SettingsPropertyValue(setting)
                    {
                        IsDirty = false,
                        SerializedValue = GetValue(setting)
                    };
                //add the value to the Collection to return
                values.Add(val);
            }

            return values;
        }

        static string GetAppSettingsPath()
        {
            // Joins the common application data folder with a fixed subfolder, then trims the
            // trailing backslash so the directory is returned without a separator at the end.
            string appSettingsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                     '\\' + "Torritix\\Digital Delivery\\";
            return appSettingsPath.TrimEnd('\\');
        }

        static string GetAppSettingsFilename(string className)
        {
            // Example: the class name Foo gives ClientFulfillmentService.Foo.settings, and a null
            // class name gives ClientFulfillmentService.settings.
            return ApplicationNameString + (className != null ? string.Concat('.', className) : string.Empty) + ".settings";
        }

        string GetAppSettingsFilename()
        {
            return GetAppSettingsFilename(_settingsClassName);
        }

        XmlDocument SettingsXML
        {
            get
            {
                // Loaded only once per instance; every later access returns the same document,
                // including any values set since.
                if (_settingsXML == null)
                {
                    _settingsXML = new XmlDocument();

                    bool loadSucceeded = false;

                    try
                    {
                        string configFilePath = GetConfigFilePath();
                        // A missing file raises no error but leaves loadSucceeded false, so the
                        // fallback below builds a new document.
                        if (File.Exists(configFilePath))
                        {
                            string text = DecryptTextFile(configFilePath);
                            _settingsXML.LoadXml(text);

                            var versionNode = _settingsXML.SelectSingleNode("settings/version");
                            // A missing, empty or non-numeric version node is accepted as it is,
                            // with no upgrade.
                            if (versionNode != null && !String.IsNullOrEmpty(versionNode.InnerText))
                            {
                                ulong loadedVersion;
                                if (ulong.TryParse(versionNode.InnerText, out loadedVersion))
                                    if (loadedVersion != VersionValue)
                                        UpgradeConfig(_settingsXML, loadedVersion);
                            }

                            loadSucceeded = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Decryption, parsing or upgrade errors are logged and then handled like a
                        // missing file.
                        Log.Error(string.Format("Can't load settings file {0}", GetAppSettingsFilename()), ex);
                    }

                    // The fallback document holds a declaration, a settings root and a version
                    // child. Nothing reaches disk until SetPropertyValues saves.
                    if (!loadSucceeded)
                    {
                        XmlDeclaration xmldecl;
                        xmldecl = _settingsXML.CreateXmlDeclaration("1.0", "utf-8", String.Empty);
                        _settingsXML.AppendChild(xmldecl);

                        //Create the root element
                        XmlNode rootNode = _settingsXML.CreateNode(XmlNodeType.Element, SettingsRoot, String.Empty);
                        _settingsXML.AppendChild(rootNode);
                        
                        //Add settings version
                        var versionNode = _settingsXML.CreateNode(XmlNodeType.Element, SettingsVersion, String.Empty);
                        versionNode.InnerText = VersionValue.ToString();
                        rootNode.AppendChild(versionNode);
                    }
                }
                return _settingsXML;
            }
        }

        static void EncryptStringToFile(string filePath, string text)
        {

            // Uses DES with both the key and the IV set from the same eight key bytes. If
            // Initialize has not set the key, this throws, because GetBytes rejects a null string.
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Key = Encoding.ASCII.GetBytes(_key);
            cryptoProvider.IV = Encoding.ASCII.GetBytes(_key);

            // FileMode.Create replaces any existing file, so each save rewrites the whole
            // document.
            using (FileStream fsEncrypt = new FileStream(filePath,
                                                        FileMode.Create,
                                                        FileAccess.Write))
            {
                ICryptoTransform encryptor = cryptoProvider.CreateEncryptor();
                CryptoStream csEncrypt = new CryptoStream(fsEncrypt, encryptor, CryptoStreamMode.Write);
                byte[] bytearrayinput = Encoding.UTF8.GetBytes(text);
                csEncrypt.Write(bytearrayinput, 0, bytearrayinput.Length);
                csEncrypt.Flush();
                // Closing the CryptoStream writes the final padded block; without it the file
                // would end short and fail to decrypt.
                csEncrypt.Close();
            }
        }


        static string DecryptTextFile(string filePath)
        {
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            
            cryptoProvider.Key = Encoding.ASCII.GetBytes(_key);
            cryptoProvider.IV = Encoding.ASCII.GetBytes(_key);

            // This stream is closed when the reader below is disposed, because disposal passes
            // down through the CryptoStream.
            FileStream fsread = new FileStream(filePath, FileMode.Open, FileAccess.Read);

            ICryptoTransform decryptor = cryptoProvider.CreateDecryptor();

            var decrypt = new CryptoStream(fsread, decryptor, CryptoStreamMode.Read);

            StringBuilder builder = new StringBuilder();

            // A wrong key or a corrupted file makes reading throw, and the SettingsXML getter
            // catches it.
            using (StreamReader reader = new StreamReader(decrypt, Encoding.UTF8))
            {
                StringWriter swDecrypted = new StringWriter(builder);
                swDecrypted.Write(reader.ReadToEnd());
                swDecrypted.Flush();
                swDecrypted.Close();
            }


            return builder.ToString();
        }

        /// <summary>
        /// Upgrading only stamps the current version onto the loaded document; the new version
        /// reaches disk on the next save.
        /// </summary>
        static void UpgradeConfig(XmlNode settingsXML, ulong loadedVersion)
        {
            XmlNode versionNode = settingsXML.SelectSingleNode("settings/version");
            versionNode.InnerText = VersionValue.ToString();
        }
        /// <summary>
        /// Looks up a direct child of the settings root named after the property. Example: a
        /// property Foo with no stored node and a default of 10 returns "10"; with no default it
        /// returns an empty string.
        /// </summary>
        string GetValue(SettingsProperty setting)
        {
            string resultValue = null;

            try
            {
                var node = SettingsXML.SelectSingleNode("settings/" + setting.Name);

                if (node != null)
                    resultValue = node.InnerText;
            }
            catch (Exception ex)
            {
                // A lookup error is logged, and the default value is used instead.
                Log.Error(string.Format("Attempt to get serialized value of '{0}:{1}'", _settingsClassName, setting.Name),ex);
            }

            if (resultValue == null)
            {
                resultValue = setting.DefaultValue != null ? setting.DefaultValue.ToString() : string.Empty;
            }

            return resultValue;
        }

        /// <summary>
        /// Updates the matching element, or appends a new one under the settings root when none
        /// exists. A null serialized value is stored as an empty string, because Convert.ToString
        /// returns empty for null.
        /// </summary>
        void SetValue(SettingsPropertyValue propVal)
        {
            XmlElement element;

            try
            {
                //Does the app.setting key exist?
                element = (XmlElement) SettingsXML.SelectSingleNode("settings/" + propVal.Name);
            }
            catch (Exception)
            {
                //No it doesn't
                element = null;
            }
            //If it exists then update it
            if (element != null)
                element.InnerText = Convert.ToString(propVal.SerializedValue);
            else
            {
                //If it doesn't then create the app.setting node...
                element = SettingsXML.CreateElement(propVal.Name);
                element.InnerText = Convert.ToString(propVal.SerializedValue);
                //...and add it
                SettingsXML.SelectSingleNode(SettingsRoot).AppendChild(element);
            }
        }
    }
}
