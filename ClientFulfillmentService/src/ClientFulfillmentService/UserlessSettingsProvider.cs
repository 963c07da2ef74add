using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Torritix.Core;
using log4net;
using Torritix.Evrovex.WebApps.Fulfillment.Client;

namespace Torritix.ClientFulfillmentService
{
    public static class ApplicationSettingsBaseExtension
    {
        // extension method to get the config file path, given a ApplicationSettingsBase
        public static string GetConfigFilePath(this ApplicationSettingsBase obj)
        {
            string settingsClassName = ((Type)obj.Context["SettingsClassType"]).Name;
            return UserlessSettingsProvider.GetConfigFilePath(settingsClassName);
        }
    }

    public class UserlessSettingsProvider : SettingsProvider
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        private static string _key;
        private const string KeyFiller = "XXXXXXXX";

        private const string SettingsRoot = "settings";
        private const string SettingsVersion = "version";
        public const string ApplicationNameString = "ClientFulfillmentService";
        private const ulong VersionValue = 1;


        private XmlDocument _settingsXML;
        private string _settingsClassName;

        public override void Initialize(string name, NameValueCollection col)
        {
            base.Initialize(ApplicationName, col);
            _key = (ServiceTagWrapper.GetServiceTag() + KeyFiller).Substring(0, 8);
        }

        public override String ApplicationName
        {
            get { return ApplicationNameString; }
            set { }
        }

        public override string Name
        {
            get { return GetType().Name; }
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection propvals)
        {
            // Iterate through the settings to be stored
            // Only dirty settings are included in propvals, and only ones relevant to this provider
            foreach (SettingsPropertyValue propVal in propvals)
                SetValue(propVal);

            try
            {
                // Now that the XML Document contains the updated settings values, persist it to
                // a file for compatibility with previous clients.
                SettingsXML.Save(GetConfigFilePath());
            }
            catch (Exception e)
            {
                // A failed save is logged; the settings stay in memory.
                Log.Error("Couldn't save the settings file.", e);
            }
        }

        /// <summary>
        /// Given this setting stored as a section using class name, build a full path.
        /// </summary>
        /// <returns></returns>
        private string GetConfigFilePath()
        {
            return GetConfigFilePath(_settingsClassName);
        }

        public static string GetConfigFilePath(string className)
        {
            return Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename(className));
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection props)
        {
            if(_settingsClassName == null)
                _settingsClassName = ((Type)context["SettingsClassType"]).Name;
            
            // Create new collection of values
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            

            // Iterate through the settings to be retrieved
            foreach (SettingsProperty setting in props)
            {
                SettingsPropertyValue value = new SettingsPropertyValue(setting);
                value.IsDirty = false;

                value.SerializedValue = GetValue(setting); //will use the .NET deserializer

                values.Add(value);
            }
            return values;
        }

        private static string GetAppSettingsPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "Torritix\\Digital Delivery";
        }

        private static string GetAppSettingsFilename(string className)
        {
            return ApplicationNameString + ((className != null) ? "." + className  : "") + ".settings";
        }

        private string GetAppSettingsFilename()
        {
            return GetAppSettingsFilename(_settingsClassName);
        }

        private bool LoadSettingsFromXml(bool decryptFile)
        {
            var rc = false;
            var settingsPath = GetConfigFilePath();
            try
            {
                // Load the xmlDoc from the file
                if (decryptFile)
                    _settingsXML.LoadXml(DecryptTextFile(settingsPath));
                else
                    _settingsXML.Load(settingsPath);

                ulong loadedVersion;
                var node = _settingsXML.SelectSingleNode(string.Concat(SettingsRoot, "/", SettingsVersion));
                if (node != null && !string.IsNullOrEmpty(node.InnerText))
                {
                    if (ulong.TryParse(node.InnerText, out loadedVersion))
                    {
                        if (loadedVersion != VersionValue)
                        {
                            // If the config file has a different version than the current one, we need to
                            // adjust the underlying settings as needed.
                            UpgradeConfig(_settingsXML, loadedVersion);
                        }
                    }
                }
                rc = true;
                Log.InfoFormat("Loaded {0} settings.", decryptFile ? "encrypted (old format)" : "unencrypted (new format)");
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error loading {0} settings file {1}: {2}", decryptFile ? "encrypted (old format)" : "unencrypted (new format)", settingsPath, ex);
            }
            return rc;
        }



        /// <summary>
        /// Gets the <see cref="XmlDocument"/> containing the stored settings.
        /// </summary>
        /// <value>The app settings XML.</value>
        /// <returns>The settings XML document.</returns>
        /// <remarks>If the XmlDocument has not yet been set, this instantiates a new XmlDocument and attempts to
        /// load a previously stored version of it.</remarks>
        private XmlDocument SettingsXML
        {
            get
            {
                // If the config file hasn't been loaded yet, do that now
                if (_settingsXML == null)
                {
                    var loaded = false;
                    _settingsXML = new XmlDocument();

                    // Only do this if the file exists
                    var settingFile = GetConfigFilePath();
                    if (File.Exists(settingFile))
                    {
                        loaded = LoadSettingsFromXml(false);

                        if (!loaded)
                        {
                            Log.Info("Failed to load unencrypted (new format) settings file.  Attempting to load encrypted (old format) settings file...");
                            loaded = LoadSettingsFromXml(true);
                        }
                    }

                    // If it wasn't loaded, create a new XmlDocument
                    if (!loaded)
                    {
                        Log.Info("Creating new settings file.");
                        var dec = _settingsXML.CreateXmlDeclaration("1.0", "utf-8", string.Empty);
                        _settingsXML.AppendChild(dec);
                        var node = _settingsXML.CreateNode(XmlNodeType.Element, SettingsRoot, "");
                        _settingsXML.AppendChild(node);

                        // Also add version number
                        var version = _settingsXML.CreateNode(XmlNodeType.Element, SettingsVersion, "");
                        version.InnerText = VersionValue.ToString();
                        node.AppendChild(version);
                    }
                }

                return _settingsXML;
            }

        }

		private static void EncryptStringToFile(string filePath, string text)
		{
			var des = new DESCryptoServiceProvider
			{
				Key = ASCIIEncoding.ASCII.GetBytes(_key),
				IV = ASCIIEncoding.ASCII.GetBytes(_key)
			};
			using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
			{
				var encryptor = des.CreateEncryptor();
				var cryptoStream = new CryptoStream(fileStream, encryptor, CryptoStreamMode.Write);
				var bytes = Encoding.UTF8.GetBytes(text);
				cryptoStream.Write(bytes, 0, bytes.Length);
				cryptoStream.Flush();
				cryptoStream.Close();
			}
		}
		private static string DecryptTextFile(string filePath)
		{
			var des = new DESCryptoServiceProvider
			{
				Key = ASCIIEncoding.ASCII.GetBytes(_key),
				IV = ASCIIEncoding.ASCII.GetBytes(_key)
			};
			var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
			var decryptor = des.CreateDecryptor();
			using (var cryptoStream = new CryptoStream(fileStream, decryptor, CryptoStreamMode.Read))
			{
				var builder = new StringBuilder();
				using (var reader = new StreamReader(cryptoStream, Encoding.UTF8))using (var writer = new StringWriter(builder))
				{
					writer.Write(reader.ReadToEnd());
					writer.Flush();
					writer.Close();

				}
				return builder.ToString();
			}
		}

		private static void UpgradeConfig(XmlNode settingsXML, ulong loadedVersion)
		{
			// With each version of settings file, do whatever transformation of the data is needed
			// and then update the version number
			var node = settingsXML.SelectSingleNode(string.Concat(SettingsRoot, "/", SettingsVersion));
			node.InnerText = VersionValue.ToString();
		}

		private string GetValue(SettingsProperty setting)
		{
			string savedSetting = null;
			try
			{
				var node = SettingsXML.SelectSingleNode(string.Concat(SettingsRoot, "/", setting.Name));
				if (node != null)
					savedSetting = node.InnerText;
			}
			catch (Exception ex)
			{
                Log.Error(string.Format("Attempt to get serialized value of '{0}:{1}'", _settingsClassName, setting.Name), ex);
			}

			if (savedSetting == null)
				savedSetting = setting.DefaultValue != null ? setting.DefaultValue.ToString() : "";

			return savedSetting;
		}

		private void SetValue(SettingsPropertyValue propVal)
		{
			XmlElement setting;
			try
			{
                setting = (XmlElement)SettingsXML.SelectSingleNode(string.Concat(SettingsRoot, "/", propVal.Name));
			}
			catch (Exception)
			{
				setting = null;
			}

			if (setting != null) 
				setting.InnerText = Convert.ToString(propVal.SerializedValue);
			else
			{
				setting = SettingsXML.CreateElement(propVal.Name);
				setting.InnerText = Convert.ToString(propVal.SerializedValue);
				SettingsXML.SelectSingleNode(SettingsRoot).AppendChild(setting);
			}
		}

	}

}
