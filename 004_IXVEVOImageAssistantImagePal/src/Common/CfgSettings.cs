using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public class CfgSettings
    {
        /// <summary>
        /// The numeric order of these values is stored in settings as a uint and cast back, so
        /// reordering or inserting members changes what saved files mean. DownloadFolder tests
        /// DownloadOption against the literal 1, which must stay SeparateFoldersByNames.
        /// </summary>
        public enum DownloadOption
        {
            SingleFolder, //!< This will be enum value '0'.
            SeparateFoldersByNames, //!< This will be enum value '1'.
        }
        public enum UnpackOption
        {
            Legacy, //!< This will be enum value '0'.
            SeparateBySoftpaqIDs, //!< This will be enum value '1'.
            SeparateFoldersBySoftpaqNames, //!< This will be enum value '2'.
            LegacyHPIA //!< This will be enum value '3'.
        }

        public enum ServerOption
        {
            HPFTPSite,
            CustomServer,
            FileShareServer
        }

        public enum LogonType
        {
            Anonymous,
            Normal
        }

        public enum ProxyOption
        {
            DirectConnection,
            SettingsFromIE,
            Custom
        }

        public static readonly string USERSETTINGS = "userSettings";
        public static readonly string GROUPNAME = "GroupName";

        public const string FILENAME_DATETIME_FORMAT = "yyyyMMdd HHmmss";

        public const string INSTALL_ALL_CMD_FILENAME = "InstallAll";
        public const string INSTALL_ALL_CMD_FILENAME_EXT = ".cmd";

        public const string REPORT_HTML_FILENAME = "Readme";
        public const string REPORT_HTML_FILENAME_EXT = ".html";

        string _ProgramDataFolder;

        string _DefaultConfigFile; 

        private string[] SettingsPresentInConfigFile = new string[0];
        /// <summary>
        /// Private settings are written only when the loaded file already listed them; a change
        /// made at runtime alone does not put them in the saved file.
        /// </summary>
        private string[] PrivateSettings = new string[] {"UseRepository", "UseAWS", "UseFTP", "HPSign", "ConnectionTestUrl1", "ConnectionTestUrl2", "ConnectionTestUrl3"};
        /// <summary>
        /// Names here are never written by SaveSettings, even when they are dirty or were present
        /// in the loaded file. This wins over PrivateSettings, so UseRepository, which is in both
        /// lists, is never saved.
        /// </summary>
        private string[] NeverWriteSettings = new string[] 
        {
            "Operation", 
            "Action",
            "Category",
            "Selection",
            "InstallType",
            "Silent",
            "Debug",
            "OfflineRepositoryPath",
            "Noninteractive",
            "UseRepository",
            "AutoCleanup",
            "BIOSPwdFile",
            "BIOSPwdEnv",
            "UseBIOSPwdEnv",
            "BIOSPwdData",
            "UseBIOSPwdData"
        };

        public static CfgSettings Default = new CfgSettings();

        public string LastErrorMsg { get; private set; }

        private XmlEscaper _Escaper;

        public string ConfigFile { get; private set; }
        public bool IsCustomConfigFile { get; private set; }
        public string CurrentProductName { get; set; }
        public bool IsDownloadFolderFromCmdLine { get; set; }
        public bool IsUnpackFolderFromCmdLine { get; set; }
        public bool IsCategoryFromCmdLine { get; set; }

        /// <summary>
        /// Class constructor.
        /// </summary>
        public CfgSettings()
        {
            ConfigFile = string.Empty;
            LastErrorMsg = string.Empty;
        }


        /// <summary>
        /// Structure to allow us to create a cache of our settings xml fragments.  determined by setting their serialization to roaming or local to the device
        /// </summary>
        internal struct SettingNode
        {
            internal System.Configuration.SettingsSerializeAs SerializeAs;
            internal System.Xml.XmlNode Value;

            internal SettingNode(System.Configuration.SettingsSerializeAs serializeAs, System.Xml.XmlNode value)
            {
                SerializeAs = serializeAs;
                Value = value;
            }
        }

        /// <summary>
        /// empty nodes in config files need to be escaped to for string properties to work properly
        /// </summary>
        private XmlEscaper Escaper
        {
            get
            {
                if (_Escaper == null)
                    _Escaper = new XmlEscaper();
                return _Escaper;
            }
        }

        /// <summary>
        /// A private wrapper class that helps us escape empty nodes in our XmlDocument that represents the clientSettingsSection
        /// This only show up now with multiple properties in this project that are custom defined as a StringCollection.  These
        /// are initialized as empty xml elements, and need to be converted to text.
        /// </summary> 
        private class XmlEscaper
        {
            private XmlElement Temp;
            private XmlDocument Doc = new System.Xml.XmlDocument();

            /// <summary>
            /// Constructor we use this to create a fully functional XmlElement so it has all the proper capabilities to manipulate strings
            /// </summary>
            internal XmlEscaper()
            {
                Temp = Doc.CreateElement("temp");
            }

            /// <summary>
            /// Temporarily uses the InnerText property to escape an xml string so we can then convert our document it to text without problems if it is empty.
            /// </summary>
            /// <param name="xmlString">the xml fragment as a string we want to convert</param>
            /// <returns></returns>
            internal string Escape(string xmlString)
            {
                if (string.IsNullOrEmpty(xmlString))
                    return xmlString;

                Temp.InnerText = xmlString;
                return Temp.InnerXml;
            }

            /// <summary>
            /// Temporarily uses the InnerXml property to unescape something that was escaped already by escape above.  the earlier element hopefully is no longer empty
            /// </summary>
            /// <param name="escapedString"></param>
            /// <returns></returns>
            internal string Unescape(string escapedString)
            {
                if (string.IsNullOrEmpty(escapedString))
                    return escapedString;

                Temp.InnerXml = escapedString;
                return Temp.InnerText;
            }
        }

        /// <summary>
        /// parses the SettingsSerializeAs and Value settings from the settingprovider fragment and serializes it back to an XMLElement.  This way when we stuff 
        /// the fragment back to the file it will be just how it was originally.
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        XmlNode SerializeToXmlElement(SettingsProperty setting, SettingsPropertyValue value)
        {
            XmlDocument doc = new XmlDocument();
            {
                XmlElement valueNode = doc.CreateElement("value");

                string serializedValue = value.SerializedValue as string;
                if ((serializedValue == null) && (setting.SerializeAs == SettingsSerializeAs.Binary)) 
                {
                    byte[] buffer = value.SerializedValue as byte[];
                    if (buffer != null)
                        serializedValue = Convert.ToBase64String(buffer);
                }

                if (serializedValue == null)
                    serializedValue = String.Empty;

                if (setting.SerializeAs == SettingsSerializeAs.String)
                {
                    serializedValue = Escaper.Escape(serializedValue);
                }

                valueNode.InnerXml = serializedValue;
                XmlNode nodeToTest = null;

                //verify the deserialzed value before we stuff it back in the element this is to exbunge and xml elements
                //we didn't create in our document and remove the Xml Decaration
                foreach (XmlNode node in valueNode.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.XmlDeclaration)
                    {
                        nodeToTest = node;
                        break;
                    }
                }
                if (null != nodeToTest)
                    valueNode.RemoveChild(nodeToTest);

                return valueNode;
            }
        }
        /// <summary>
        /// Loads the config file that was specified on initialization
        /// </summary>
        /// <returns></returns>
        public bool LoadSettings(string customConfig)
        {
            bool retVal = true;
            Settings appSettings = Settings.Default;

            if (string.IsNullOrEmpty(customConfig) || !System.IO.File.Exists(customConfig))
            {
                customConfig = DefaultConfigFile;
				// With no default file there is nothing to read, so this returns true without
				// touching SettingsPresentInConfigFile or any setting value.
				if (!File.Exists(customConfig))
				{
                    ConfigFile = DefaultConfigFile;
                    return true;
                }
            }
            else
            {
                IsCustomConfigFile = true;
            }

            SettingsPresentInConfigFile = new string[0];
           
            try
            {
                ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
                configFileMap.ExeConfigFilename = customConfig;
                Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFileMap, System.Configuration.ConfigurationUserLevel.None);
                //use the below method to get back the two levels of sections.
                String groupName = appSettings.Context[GROUPNAME].ToString();
                ConfigurationSectionGroup applicationSettingsGroup = config.GetSectionGroup(USERSETTINGS);
                ConfigurationSection applicationSettingsSection = applicationSettingsGroup.Sections[groupName];

                // Throws, and so fails the load, if the group or section is not of the expected
                // user-settings type.
                var userSettingsGroup = (UserSettingsGroup)applicationSettingsGroup;
                var settingsSection = (ClientSettingsSection)applicationSettingsSection;
                var settingElementCollection = settingsSection.Settings;

                //get our save config file and create a cache of the properties that are listed in our config file
                IDictionary customSettingsDictionary = new Hashtable();
                foreach (SettingElement element in settingsSection.Settings)
                {
                    customSettingsDictionary[element.Name] = new SettingNode(element.SerializeAs, element.Value.ValueXml);
                }

                //store off the settings that are present in our solution so we don't end up making new settings that were not part of this solution during merge
                SettingsPresentInConfigFile = new string[customSettingsDictionary.Keys.Count];
                customSettingsDictionary.Keys.CopyTo(SettingsPresentInConfigFile, 0);

                // Values are copied into Settings only from a custom file. For the default file,
                // only the names it lists are recorded.
                if (IsCustomConfigFile)
                {
                    ReplaceAppSettingsPropertyValuesWithCustomConfigValues(appSettings, customSettingsDictionary);
                }

                ConfigFile = customConfig;
            }
            catch (Exception ex)
            {
				LastErrorMsg = ex.Message;
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Extracts current app properties and replaces them with the contents found in a particular app configuration file.
        /// The values of all app properties must be repopulated from a given app configuration file
        /// prior to any instances of any app properties being accessed.
        /// This method serializes the current app properties, parses them to string,
        /// does a replacement with the contents loaded from the app config file, and finally deserializes and enters
        /// these properties back into the current app's property array.
        /// </summary>
        /// <param name="customConfig"></param>
        void ReplaceAppSettingsPropertyValuesWithCustomConfigValues(Settings appSettings, IDictionary customSettingsDictionary)
        {
            SettingsPropertyValueCollection customAppPropertyValues = GetCollectionOfAppSettingsFromCustomConfigDictionary(appSettings, customSettingsDictionary);

            // An empty PropertyValues collection means no property has been read yet, so the file
            // values are added as they are.
            if (appSettings.PropertyValues.Count == 0)
            {
                foreach (SettingsPropertyValue propertyValue in customAppPropertyValues)
                {
                    appSettings.PropertyValues.Add(propertyValue);
                }
            }
            else
            {
                foreach (SettingsPropertyValue propertyValue in appSettings.PropertyValues)
                {
                    //find the setting in the customconfig cache
                    foreach (SettingsPropertyValue cachedPropertyValue in customAppPropertyValues)
                    {
                        //if the setting doesn't exist significant memory will still be allocated and wasted, so we will not refresh this value
                        //if the setting does exist then clear flag to be not dirty. the we will use the cached value and mark it is dirty so it will be
                        //persisted on exit
                        propertyValue.IsDirty = false;
                        if (propertyValue.Name == cachedPropertyValue.Property.Name)
                        {
                            propertyValue.IsDirty = true;
                            propertyValue.PropertyValue = cachedPropertyValue.PropertyValue;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds values only for properties that the file names. Each value holds the file's text
        /// as SerializedValue and is deserialized when PropertyValue is first read.
        /// </summary>
        SettingsPropertyValueCollection GetCollectionOfAppSettingsFromCustomConfigDictionary(Settings appSettings, IDictionary customSettingsDictionary)
        {
            SettingsPropertyValueCollection customAppPropertyValues = new SettingsPropertyValueCollection();
            //find acomparable setting in the custom settings dictionary..copy the values and refresh them 
            foreach (SettingsProperty setting in appSettings.Properties)
            {
                if (customSettingsDictionary.Contains(setting.Name))
                {
                    SettingNode fileNode = (SettingNode) customSettingsDictionary[setting.Name];
                    //extract the inner xml values we need to serialize back into the settings configuration
                    string innerXml = fileNode.Value.InnerXml;
                    if (fileNode.SerializeAs == SettingsSerializeAs.String)
                    {
                        innerXml = Escaper.Unescape(innerXml);
                    }

                    SettingsPropertyValue customAppPropertyValue = new SettingsPropertyValue(setting);

                    customAppPropertyValue.SerializedValue = innerXml;
                    customAppPropertyValues.Add(customAppPropertyValue);
                }
            }
            return customAppPropertyValues;
        }

        bool SaveSettings(string customConfig)
        {
            bool retVal = true;
            var appSettings = Settings.Default;
            bool bBackupFileRenamed = false;
            try
            {
                if (System.IO.File.Exists(customConfig))
                {
                    if (File.Exists(customConfig + ".bak"))
                    {
                        File.Move(customConfig + ".bak", customConfig + DateTime.Now.ToString(".yyyyMMdd.hhmmss") + ".bak");
                    }
                    File.Move(customConfig, customConfig + ".bak");
                    bBackupFileRenamed = true;
                }
                ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
                configFileMap.ExeConfigFilename = customConfig;
                // The target file has just been moved aside, so this configuration starts empty
                // and ends up holding only the section built below.
                Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFileMap, System.Configuration.ConfigurationUserLevel.None);


                //get the current applicationsettings for this product
                //build our own section and populate it.  one level
                String groupName = appSettings.Context[GROUPNAME].ToString();
                UserSettingsGroup applicationSettingsGroup = new UserSettingsGroup();
                ClientSettingsSection applicationSettingsSection = new ClientSettingsSection();

                applicationSettingsSection.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                applicationSettingsSection.SectionInformation.RequirePermission = false;
                config.SectionGroups.Add(USERSETTINGS, applicationSettingsGroup);
                applicationSettingsGroup.Sections.Add(groupName, applicationSettingsSection);

                string sharedFileName = AppParam.SPListFile;

                foreach (SettingsPropertyValue propertyValue in appSettings.PropertyValues)
                {
                    //we never want to write settings that are in the never write list
                    if (!NeverWriteSettings.Contains(propertyValue.Property.Name))
                    {
                        // A setting is written when it is dirty and not private, or when the
                        // loaded file listed it. This way a save keeps every name the file had,
                        // and adds only the settings changed since.
                        if (
                            //0. settings that are altered, or were present in the original custom config file, and not in the private list
                            ((propertyValue.IsDirty) && (!PrivateSettings.Contains(propertyValue.Property.Name)))
                            || (SettingsPresentInConfigFile.Contains(propertyValue.Property.Name))
                            )
                        {
                            SettingElement element = new SettingElement(propertyValue.Property.Name, propertyValue.Property.SerializeAs);
                            SettingValueElement valueElement = new SettingValueElement();
                            valueElement.ValueXml = SerializeToXmlElement(propertyValue.Property, propertyValue);
                            element.Value = valueElement;
                            applicationSettingsSection.Settings.Add(element);
                        }
                    }
                }
                config.Save();
            }
            catch (Exception e)
			{
				LastErrorMsg = e.Message;
                retVal = false;
            }
            // The backup is restored or deleted only if this call created it. A first save to a
            // new path has nothing to roll back.
            if (bBackupFileRenamed)
            {
                try
                {
                    if (retVal)
                    {
                        File.Delete(customConfig + ".bak");
                    }
                    else
                    {
                        File.Delete(customConfig);
                        File.Move(customConfig + ".bak", customConfig);
                    }
                }
                catch { }
            }
            return retVal;
        }

        public bool Save()
        {
            return SaveSettings(ConfigFile);
        }

        /// <summary>
        /// ConfigFile is switched, and the title refreshed, only after a successful save, so a
        /// failed save keeps the previous file as the target.
        /// </summary>
        public bool SaveToUserNamedFile(string filename)
        {
            bool b = SaveSettings(filename);
            if (b)
            {
                ConfigFile = filename;
                IsCustomConfigFile = true;
                ViewModelLocator.Locator.MainViewModel.UpdateAppTitle();
            }
            return b;
        }

        /// <summary>
        /// After this, a save writes only the names listed in the loaded file. Runtime changes made
        /// before the call are no longer treated as changes.
        /// </summary>
        public void Clean()
        {
            foreach (SettingsPropertyValue settingsPropValue in Settings.Default.PropertyValues)
            {
                settingsPropValue.IsDirty = false;
            }
        }

        /// <summary>
        /// Computed once and cached, e.g. "C:\App\Pal.exe" gives "C:\App\Pal.exe.config".
        /// </summary>
        public string DefaultConfigFile
        {
            get
            {
                if (string.IsNullOrEmpty(_DefaultConfigFile))
                {
                    _DefaultConfigFile = Assembly.GetExecutingAssembly().Location + ".config";
                }
                return _DefaultConfigFile;
            }
        }


        /// <summary>
        /// Creates a new instance of GetDrivers, as a helper class so it can save off the DownloadOption and UnpackOption,
        /// so it can restore them as soon as out of scope.
        ///
        /// IMPORTANT:
        /// To use this instance of GetDrivers do:
        ///     using(GetDrivers Instance = new GetDrivers()){
        ///        // Do something within here that needs the interim GetDrivers Option Behavioral change. 
        ///     }
        /// </summary>
        public class GetDrivers : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the current options are
            /// captured before being overwritten below.
            /// </summary>
            readonly DownloadOption _origDownloadOption = (DownloadOption)Settings.Default.DownloadOption;
            readonly UnpackOption _origUnpackOption = (UnpackOption)Settings.Default.UnpackOption;

            bool _disposedValue;

            public GetDrivers()
            {
                Settings.Default.DownloadOption = (uint)DownloadOption.SingleFolder;
                Settings.Default.UnpackOption = (uint)UnpackOption.Legacy;
            }

            /// <summary>
            /// Restores the captured options at most once. There is no finalizer, so an instance
            /// that is never disposed leaves SingleFolder and Legacy in place.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_disposedValue)
                {
                    if (disposing)
                    {
                        Settings.Default.DownloadOption = (uint)_origDownloadOption;
                        Settings.Default.UnpackOption = (uint)_origUnpackOption;
                    }

                    _disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
        }


        // Global routine to determine BasePath + /SWDownload or wherever custom SWDownload is specified. (no trailing separator)
        // The check to set the 'SWDownload' folder base with or without softpaq name appended is within ProductSettings.DownloadFolder.
        // The check to set the 'Unpack' folder base with or without softpaq name appended is within ProductSettings.UnpackFolder.
        public string DownloadFolder(SolutionSoftpaq softpaq, string customUserDownloadFolder = null, bool createFolderPath = true)
        {
            string sDownloadFolder = string.IsNullOrWhiteSpace(customUserDownloadFolder)
                ? Settings.Default.DownloadFolder
                : customUserDownloadFolder;

            char[] invalidChars = Softpaq.InvalidSoftpaqFolderNameChars;

            // In these workflows the custom folder is used exactly as passed, even blank, unless
            // the command line supplied the folder. No product or softpaq sub folders are
            // appended.
            if (TRBase.WorkFlow == WorkFlowType.AnalyzeImage || TRBase.WorkFlow == WorkFlowType.OSMigration)
            {
                sDownloadFolder = customUserDownloadFolder;
                if (IsDownloadFolderFromCmdLine)
                {
                    sDownloadFolder = Settings.Default.DownloadFolder;
                }
            }
            else
            {
                if (Settings.Default.DownloadFolderAppendProductName && !string.IsNullOrEmpty(CurrentProductName))
                {
                    sDownloadFolder = Path.Combine(sDownloadFolder,
                                                    new string(CurrentProductName.Where(c => !invalidChars.Contains(c)).ToArray()));
                }
                if (softpaq != null)
                {
                    // A softpaq's own DownloadSubFolder takes precedence over the per-name folder.
                    if (string.IsNullOrWhiteSpace(softpaq.DownloadSubFolder))
                    {
                        if (Settings.Default.DownloadOption == 1 && !string.IsNullOrEmpty(softpaq.Info.Name))
                        {
                            sDownloadFolder = Path.Combine(sDownloadFolder, new string(softpaq.Info.Name.Where(c => !invalidChars.Contains(c)).ToArray()));
                        }
                    }
                    else
                    {
                        sDownloadFolder = Path.Combine(sDownloadFolder, new string(softpaq.DownloadSubFolder.Where(c => !invalidChars.Contains(c)).ToArray()));
                    }
                }
            }

            if (createFolderPath)
            {
                Directory.CreateDirectory(sDownloadFolder);
            }
            return sDownloadFolder;
        }

        /// <summary>
        /// A blank custom folder falls back to the download folder, for Legacy or LegacyHPIA unless
        /// the command line set the unpack folder, or else to the UnpackFolder setting. Example for
        /// SeparateBySoftpaqIDs: "C:\Unpack", category "Audio" and id "sp1" give
        /// "C:\Unpack\Audio\sp1".
        /// </summary>
        public string UnpackFolder(SolutionSoftpaq softpaq, string customUserUnpackFolder = null, bool createFolderPath = true, string customUserDownloadFolder = null)
        {
            string sUnpackFolder = customUserUnpackFolder;

            UnpackOption unpackOption = (UnpackOption)Settings.Default.UnpackOption;

            // These workflows always use the LegacyHPIA layout, whatever the setting says.
            if (TRBase.WorkFlow == WorkFlowType.AnalyzeImage || TRBase.WorkFlow == WorkFlowType.OSMigration)
            {
                unpackOption = UnpackOption.LegacyHPIA;
            }

            if (string.IsNullOrWhiteSpace(sUnpackFolder))
            {
                // The saved setting is tested here, while the effective option is checked
                // separately. A forced LegacyHPIA therefore also unpacks into the download folder.
                if ((Default.IsUnpackFolderFromCmdLine == false) && ((UnpackOption)Settings.Default.UnpackOption == UnpackOption.Legacy
                    || unpackOption == UnpackOption.LegacyHPIA))
                {
                    // The softpaq is passed, so any per-softpaq download sub folder is part of
                    // this base.
                    sUnpackFolder = DownloadFolder(softpaq, customUserDownloadFolder, false);
                }
                else
                {
                    sUnpackFolder = Settings.Default.UnpackFolder;
                }
            }

            // Custom solutions and softpaqs without an id get no per-softpaq sub folder.
            if (softpaq != null && !string.IsNullOrEmpty(softpaq.Info.Id) && (!(softpaq is SolutionCustom)))
            {
                char[] invalidChars = Softpaq.InvalidSoftpaqFolderNameChars;

                string sSoftpaqName = string.IsNullOrWhiteSpace(softpaq.Info.Name)
                    ? string.Empty
                    : new string(softpaq.Info.Name.Where(c => !invalidChars.Contains(c)).ToArray());
                string sSoftpaqCategory = string.IsNullOrWhiteSpace(softpaq.Info.Category) 
                    ? string.Empty 
                    : new string(softpaq.Info.Category.Where(c => !invalidChars.Contains(c)).ToArray());

                // A softpaq with its own download sub folder is unpacked beneath it.
                if (!string.IsNullOrWhiteSpace(softpaq.DownloadSubFolder))
                {
                    // Null is passed to get the download root without per-softpaq folders. The
                    // softpaq's sub folder is then appended once here, and this replaces any
                    // folder chosen above, including a custom one.
                    sUnpackFolder = Path.Combine(DownloadFolder(null, customUserDownloadFolder, false), softpaq.DownloadSubFolder);
                    unpackOption = UnpackOption.LegacyHPIA;
                }

                if (unpackOption == UnpackOption.Legacy)
                {
                    sUnpackFolder = Path.Combine(sUnpackFolder, softpaq.Info.Id);
                }
                else if (unpackOption == UnpackOption.SeparateBySoftpaqIDs)
                {
                    // Place the Softpaq in the main folder by category.
                    if (!string.IsNullOrEmpty(softpaq.Info.Category))
                    {
                        // This branch uses the category as it stands, while the by-name layout
                        // below uses the filtered sCategory.
                        sUnpackFolder = Path.Combine(sUnpackFolder, softpaq.Info.Category);
                    }
                    sUnpackFolder = Path.Combine(sUnpackFolder, softpaq.Info.Id);
                }
                else if (unpackOption == UnpackOption.SeparateFoldersBySoftpaqNames)
                {
                    if (!string.IsNullOrEmpty(sSoftpaqCategory))
                    {
                        sUnpackFolder = Path.Combine(sUnpackFolder, sSoftpaqCategory);
                    }
                    if (!string.IsNullOrEmpty(sSoftpaqName))
                    {
                        sUnpackFolder = Path.Combine(sUnpackFolder, sSoftpaqName);
                    }
                    sUnpackFolder = Path.Combine(sUnpackFolder, softpaq.Info.Id);
                }
                else if (unpackOption == UnpackOption.LegacyHPIA)
                {
                    // Without a usable name, LegacyHPIA unpacks straight into the base folder.
                    if (!string.IsNullOrEmpty(sSoftpaqName))
                    {
                        sUnpackFolder = Path.Combine(sUnpackFolder, Softpaq.ExtractedFolderNameFormatted(softpaq.Info.Id, sSoftpaqName));
                    }
                }
            }

            if (createFolderPath)
            {
                Directory.CreateDirectory(sUnpackFolder);
            }
            return sUnpackFolder;
        }

        //use this for the file logger facility
        public bool GetLogFolder(out string logFolder, bool createFolderPath = true, bool useEffectiveDownloadFolder = true, string effectiveDownloadFolder = null)
        {
            logFolder = Settings.Default.LogFolder;

            if (string.IsNullOrEmpty(logFolder))
                if (!GetReportFolder(out logFolder, useEffectiveDownloadFolder, false, effectiveDownloadFolder))
                    return false;

            if (!createFolderPath)
                return true;

            try
            {
                Directory.CreateDirectory(logFolder);
            }
            catch
            {
                Logger.Default.WriteLine("Failed to create log folder '{0}'", logFolder);
                PopupMsg.ExitApp(ExitCodeType.FailedToCreateOutputFolder);
                return false;
            }
            return true;
        }

        //use this for the file logger facility
        public bool GetReportFolder(out string sReportFolder, bool useEffectiveDownloadFolder = false, bool createFolderPath = true, string effectiveDownloadFolder = null)
        {
            bool retVal = true;

            sReportFolder = Settings.Default.ReportFolder;
            if (string.IsNullOrEmpty(sReportFolder))
            {
                //'result output' is redirected to 'download output' itself.
                sReportFolder = Settings.Default.DownloadFolder;
                if (useEffectiveDownloadFolder)
                {
                    sReportFolder = string.IsNullOrEmpty(effectiveDownloadFolder) ?
                                FileDialog.ShellDownloadFolder : effectiveDownloadFolder;
                }
                else
                    retVal = false;
            }

            // A set ReportFilePath overrides the folder chosen above and makes the result true. If
            // the path cannot be parsed, the earlier folder and result stand.
            if (!string.IsNullOrEmpty(Settings.Default.ReportFilePath))
            {
                try
                {
                    FileInfo fi = new FileInfo(Settings.Default.ReportFilePath);
                    sReportFolder = fi.DirectoryName;
                    retVal = true; //this is specified in an open/save dialog so it is guaranteed to be OK
                }
                catch { }
            }
            if (!string.IsNullOrEmpty(sReportFolder) & createFolderPath)
            {
                try
                {
                    Directory.CreateDirectory(sReportFolder);
                }
                catch { }

                // Existence is checked instead of the swallowed exception, so an already existing
                // folder counts as success. A missing one triggers ExitApp and returns false.
                if (!Directory.Exists(sReportFolder))
                {
                    Logger.Default.WriteLine("Failed to create output folder '{0}'", sReportFolder);
                    PopupMsg.ExitApp(ExitCodeType.FailedToCreateOutputFolder);
                    retVal = false;
                }
            }

            return retVal;
        }

        /// <summary>
        /// The product name is tried first, then the system id, with invalid file-name characters
        /// removed. A ReportFilePath of "C:\out\MyReport.html" gives "MyReport". A path whose name
        /// is only an extension, such as ".html", falls back to the workflow's default name.
        /// </summary>
        public string ReportFilename(IWorkflowCtrl workflow)
        {
            //default
            if (workflow.TargetInfo == null)
                return string.Empty;

            string reportFilename = workflow.TargetInfo.ProductName.Trim();
            char[] invalidChars = Path.GetInvalidFileNameChars();

            if (string.IsNullOrEmpty(reportFilename))
                reportFilename = workflow.TargetInfo.SystemID.Trim();

            reportFilename = new string(reportFilename.Where(c => !invalidChars.Contains(c)).ToArray());


            //use file if specified
            if (!string.IsNullOrEmpty(Settings.Default.ReportFilePath))
            {
                try
                {
                    FileInfo fi = new FileInfo(Settings.Default.ReportFilePath);

                    //fill the results of file name to output
                    reportFilename = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);

                    if (string.IsNullOrEmpty(reportFilename))
                        reportFilename = workflow.DefaultReportName();
                }
                catch { }
            }

            return reportFilename;
        }

        //use this for end output of the report
        public string ResultFilePath(string downloadFolder, out string effectiveDownloadFolder, bool createFolderPath = true, bool useDefaultDownloadFolder = false)
        {
            effectiveDownloadFolder = DownloadFolder(null, downloadFolder, false);
            string reportFilePath = Path.Combine(effectiveDownloadFolder, String.Format("{0} ({1}){2}",
                    REPORT_HTML_FILENAME, DateTime.Now.ToString(FILENAME_DATETIME_FORMAT), REPORT_HTML_FILENAME_EXT));

            if (!string.IsNullOrEmpty(Settings.Default.ResultFilePath))
            {
                try
                {
                    FileInfo fi = new FileInfo(Settings.Default.ResultFilePath);
                    if (createFolderPath)
                    {
                        try
                        {
                            Directory.CreateDirectory(fi.DirectoryName);
                        }
                        catch { }
                    }
                    reportFilePath = Path.Combine(fi.DirectoryName, fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + REPORT_HTML_FILENAME_EXT);
                }
                catch { }
            }
            else
            {
                string sOutputFolder;
                if (GetReportFolder(out sOutputFolder, useDefaultDownloadFolder, createFolderPath, effectiveDownloadFolder))
                {
                    reportFilePath = Path.Combine(sOutputFolder, String.Format("{0} ({1}){2}",
                        REPORT_HTML_FILENAME, DateTime.Now.ToString(FILENAME_DATETIME_FORMAT), REPORT_HTML_FILENAME_EXT));
                }
            }

            return reportFilePath;
        }

        public string InstallAllFilePath(string downloadFolder, out string effectiveDownloadFolder)
        {
            effectiveDownloadFolder = DownloadFolder(null, downloadFolder, false);

            return Path.Combine(effectiveDownloadFolder, INSTALL_ALL_CMD_FILENAME + INSTALL_ALL_CMD_FILENAME_EXT);
        }

        //Used for global routine to determine BasePath \ SWDownload or wherever custom SWDownload is specified.
        public void SPListFolders(out string sDownloadFolder, out string sUnpackFolder, bool createFolderPath = true)
        {
            sDownloadFolder = null;
            if (CfgSettings.Default.IsDownloadFolderFromCmdLine)
            {
                sDownloadFolder = AppParam.DownloadFolderForSPList;
            }
            else
            {
                sDownloadFolder = Path.Combine(ProgramDataFolder(false), "SWDownload");
            }
            if (createFolderPath)
            {
                Directory.CreateDirectory(sDownloadFolder);
            }

            sUnpackFolder = null;
            // Without a command-line unpack folder, the list is unpacked into its download folder,
            // and no separate folder is created.
            if (Default.IsUnpackFolderFromCmdLine)
            {
                sUnpackFolder = AppParam.UnpackFolderForSPList;
                if (createFolderPath)
                {
                    Directory.CreateDirectory(sUnpackFolder);
                }
            }
            else
            {
                sUnpackFolder = sDownloadFolder;
            }
        }

        //creates the program's folder in the common application data folder
        public string ProgramDataFolder(bool createFolderPath = false)
        {
            if (_ProgramDataFolder == null)
            {
                string commonApplicationDataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                _ProgramDataFolder = Path.Combine(commonApplicationDataFolder, @"IXVEVO\IXVEVO Image Assistant");
            }
            if (createFolderPath)
            {
                Directory.CreateDirectory(_ProgramDataFolder);
            }
            return _ProgramDataFolder;
        }
    }
}
