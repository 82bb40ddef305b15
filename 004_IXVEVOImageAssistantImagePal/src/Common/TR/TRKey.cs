/*
 * Builds a description of a system, covering board id, family, OS version, architecture, release,
 * TPM and partition style, either by querying WMI and the registry on the running machine or by
 * parsing a captured XML stream. The static Get clears Current, builds a key, passes the workflow
 * and the key to TRBase and WebRequestParam, resets GenericRefFilesSupported and publishes the key
 * as Current only when IsValid holds. Filenames composes a lower-case reference file name from
 * SystemID, architecture, major.minor OS version, release and branch. LocalFilePaths places those
 * names under the ref folder beside the application and falls back to the legacy name when only
 * that file exists.
 */
using System;
using System.Data;
using System.IO;
using System.Management;
using Microsoft.Win32;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Linq;
using System.Xml.Serialization;

using IXVEVO.ImageAssistant.ImagePal.Models;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    public class TRKey
    {
        /// <summary>
        /// Runs the WMI and registry queries once, when the type is first used; Get never replaces
        /// this instance, only Current.
        /// </summary>
        private static TRKey _ThisComputer = new TRKey(true);  // create this computer and save independently of Current so we don't have to keep doing this
        /// <summary>
        /// Registry key read for EditionID, ReleaseId and DisplayVersion; GetValue returns the
        /// empty-string default when a value name is absent.
        /// </summary>
        public const string OSKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// Folder name joined to the application base directory by LocalFilePaths.
        /// </summary>
        public const string REF_SUBDIR = "ref";

        /// <summary>
        /// Empty strings let IsValid and Filenames work without null checks; OSBuildId, Disks and
        /// the TPM manufacturer fields are not set here, so OSBuildId and Disks stay null until
        /// filled.
        /// </summary>
        public TRKey()
        {
            this.ProductName = string.Empty;
            this.SystemID = string.Empty;
            this.SystemFamily = string.Empty;
            this.OSVersion = string.Empty;
            this.OSArchitecture = string.Empty;
            this.ServicePack = string.Empty;
            this.EditionId = string.Empty;
            this.ReleaseId = string.Empty;
            this.DisplayVersion = string.Empty;
            this.IsConnectedStandby = false;
            this.OSBranch = string.Empty;
            this.OSDescriptionDisplay = string.Empty;
            this.OSArchitectureDisplay = string.Empty;
            this.PartitionDisplay = string.Empty;
            this.TPMVersionDisplay = string.Empty;
        }

        /// <summary>
        /// Passing false yields the empty key from the default constructor.
        /// </summary>
        public TRKey(bool setFromThisComputer) : this()
        {
            if (setFromThisComputer)
                this.SetFromThisComputer();
        }

        public TRKey(StreamReader xml) : this()
        {
            this.SetFromXmlCapture(xml);
        }

        /// <summary>
        /// ProductName, EditionId, IsConnectedStandby and the display-only TPM and partition fields
        /// keep the defaults from the default constructor.
        /// </summary>
        public TRKey(string systemID, string systemFamily, string osVersion, string osArchitecture, string osDescriptionDisplay,
                        string servicePack, string releaseId, string osBranch, string osBuildId, string displayVersion) : this()
        {
            this.SystemID = systemID;
            this.SystemFamily = systemFamily;
            this.OSVersion = osVersion;
            this.OSArchitecture = osArchitecture;
            this.OSBuildId = osBuildId;
            this.ServicePack = servicePack;
            this.ReleaseId = releaseId;
            this.DisplayVersion = displayVersion;
            this.OSBranch = osBranch;
            this.OSDescriptionDisplay = osDescriptionDisplay;
        }

        /// <summary>
        /// Populate a system information object structure.
        /// Sets system and O/S information from the passed xml, or from this computer when no xml is given.
        /// </summary>
        /// <param name="workflow">The current workflow type.</param>
        /// <param name="xml">Source xml stream (if applicable).</param>
        /// <param name="refKey">Returned system information structure.</param>
        /// <returns>True if structure is valid, otherwise false.</returns>
        public static bool Get(StreamReader xml, out TRKey refKey, WorkFlowType workflow = WorkFlowType.Unknown)
        {
            // Current is cleared first, so a key that fails IsValid leaves Current null rather
            // than keeping the previous one.
            Current = null;

            // A null stream means the running machine; otherwise the captured XML is parsed.
            refKey = (xml == null) ? new TRKey(true) : new TRKey(xml);

            TRBase.SetWorkflow(workflow);
            WebRequestParam.SetTargetInfo(refKey);
            // While this is false, Filenames makes filenameLegacy equal to the full name.
            GenericRefFilesSupported = false;

            if (refKey.IsValid)
                Current = refKey;
            return refKey.IsValid;
        }

        public bool SetFromThisComputer()
        {
            bool result = false;
            try
            {
                // Only the first returned instance is used; the break leaves the loop after one
                // pass.
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\wmi"), new ObjectQuery("SELECT * FROM MS_SystemInformation"));
                foreach (ManagementObject mo in moSearcher.Get())
                {
                    this.SystemID = (string)mo["BaseBoardProduct"];
                    this.SystemFamily = (string)mo["SystemFamily"];
                    this.ProductName = (string)mo["SystemProductName"];
                    break;
                }
                moSearcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery("SELECT * FROM CIM_OperatingSystem"));
                foreach (ManagementObject mo in moSearcher.Get())
                {
                    this.OSArchitectureDisplay = (string)mo["OSArchitecture"];
                    // Reduces the display text to "32" when it contains "32" and to "64"
                    // otherwise, so "32-bit" gives "32" and "64-bit" gives "64".
                    this.OSArchitecture = this.OSArchitectureDisplay.Contains("32") ? "32" : "64";
                    this.OSDescriptionDisplay = (string)mo["Caption"];
                    this.OSVersion = (string)mo["Version"];
                    this.ServicePack = (string)mo["CSDVersion"];
                    break;
                }
                // Registry errors are swallowed here, so the branch, description, standby, TPM and
                // partition steps still run.
                try
                {
                    this.EditionId = Registry.GetValue(OSKey, "EditionID", string.Empty).ToString();
                    this.ReleaseId = Registry.GetValue(OSKey, "ReleaseId", string.Empty).ToString();
                    this.DisplayVersion = Registry.GetValue(OSKey, "DisplayVersion", string.Empty).ToString();
                    // When the registry has no value, the release and display version are looked
                    // up from OSVersion in the SupportedPlatforms table.
                    if (string.IsNullOrEmpty(this.ReleaseId))
                        this.ReleaseId = SupportedPlatforms.Win10GetReleaseFromVersion(SupportedPlatforms.Items, this.OSVersion);
                    if (string.IsNullOrEmpty(this.DisplayVersion))
                        this.DisplayVersion = SupportedPlatforms.Win10GetDisplayVersionFromOsVersion(SupportedPlatforms.Items, this.OSVersion);
                }
                catch
                {
                }
                // The branch is taken from the raw WMI caption before the next line rewrites the
                // description with the release.
                this.OSBranch = OSWindows.BranchFromDescription(this.OSDescriptionDisplay);
                this.OSDescriptionDisplay = ImagePalOsWin10.AddVersionReleaseToDescription(this.OSDescriptionDisplay, this.ReleaseId);

                this.IsConnectedStandby = NativeMethods.AOAC.IsSupported();

                // When no TPM instance is returned, the loop body never runs and the TPM fields
                // keep their defaults.
                moSearcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\ROOT\CIMV2\Security\MicrosoftTpm"), new ObjectQuery("SELECT * FROM Win32_Tpm"));
                foreach (ManagementObject mo in moSearcher.Get())
                {
                    string version = (string)mo["SpecVersion"];
                    if (!string.IsNullOrEmpty(version))
                    {
                        // A list such as "2.0, 0, 1.59" yields "2.0" after the split and the trim.
                        string[] versionCandidates = version.Split(',');
                        if ((versionCandidates != null) && (versionCandidates.Length > 0))
                        {
                            // if the version contains multiple values, take the first
                            this.TPMVersionDisplay = versionCandidates[0].Trim();
                        }
                    }
                    // The explicit cast requires the WMI value to be boxed as uint.
                    this.TPMManufacturerId = (uint)mo["ManufacturerId"];
                    this.TPMManufacturerVersion = (string)mo["ManufacturerVersion"];
                    break;
                }

                // The MBR text is the default; it switches to GPT as soon as any returned
                // partition with index 0 has a Type starting with "GPT".
                moSearcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery("SELECT * FROM Win32_DiskPartition WHERE Index = 0"));
                ManagementObjectCollection moCollection = moSearcher.Get();
                this.PartitionDisplay = IXVEVO.ImageAssistant.ImagePal.Resources.Strings.PARTITION_SCHEME_MBR;
                foreach (ManagementObject mo in moCollection)
                {
                    if (((string)mo["Type"]).StartsWith("GPT"))
                    {
                        this.PartitionDisplay = IXVEVO.ImageAssistant.ImagePal.Resources.Strings.PARTITION_SCHEME_GPT;
                        break;
                    }
                }

                result = false;
            }
            catch (Exception ex)
            {
                // On any failure, the properties set before the exception keep their values and
                // the rest keep the constructor defaults.
                Logger.Default.HandledException(ex, true);
            }
            return result;
        }

        /// <summary>
        /// Returns true only when the System section was found and every required column was read;
        /// a missing required column throws, and the exception is logged with result still false.
        /// </summary>
        public bool SetFromXmlCapture(StreamReader xml)
        {
            bool result = false;
            try
            {
                if (xml != null)
                {
                    // Loads the /ImagePal/SystemInfo/System element into a DataSet; only the first
                    // row of its first table is used.
                    var ds = XmlHelper.LoadConfig(xml, "/ImagePal/SystemInfo/System");
                    if (ds != null && ds.Tables.Count > 0)
                    {
                        DataView dv = new DataView(ds.Tables[0], string.Empty, null, DataViewRowState.CurrentRows);
                        this.ProductName = dv[0]["ProductName"].ToString().Trim();
                        this.SystemID = dv[0]["SystemID"].ToString().Trim();
                        this.SystemFamily = dv[0]["SystemFamily"].ToString().Trim();
                        this.IsConnectedStandby = false;
                        // ConnectedStandby is optional, and only the text "1" means true.
                        if (dv.Table.Columns.Contains("ConnectedStandby"))
                            this.IsConnectedStandby = dv[0]["ConnectedStandby"].ToString().Trim() == "1";
                        this.OSArchitectureDisplay = dv[0]["OSArchitecture"].ToString().Trim();
                        this.OSArchitecture = this.OSArchitectureDisplay.Contains("32") ? "32" : "64";
                        this.OSDescriptionDisplay = dv[0]["OSDescription"].ToString().Trim();
                        this.OSVersion = dv[0]["OSVersion"].ToString().Trim();
                        this.ServicePack = dv[0]["ServicePack"].ToString().Trim();
                        if (dv.Table.Columns.Contains("EditionId"))
                            this.EditionId = dv[0]["EditionId"].ToString().Trim();
                        // ReleaseId and DisplayVersion are optional columns; when either is
                        // absent, it is derived from OSVersion through SupportedPlatforms and the
                        // substitution is logged.
                        if (dv.Table.Columns.Contains("ReleaseId"))
                            this.ReleaseId = dv[0]["ReleaseId"].ToString().Trim();
                        else
                        {
                            this.ReleaseId = SupportedPlatforms.Win10GetReleaseFromVersion(SupportedPlatforms.Items, this.OSVersion);
                            Logger.Default.WriteLine("SetFromXMLCapture missing OS release id.  Try to set from SupportedPlatforms " + this.ReleaseId);
                        }
                        if (dv.Table.Columns.Contains("DisplayVersion"))
                            this.DisplayVersion = dv[0]["DisplayVersion"].ToString().Trim();
                        else
                        {
                            this.DisplayVersion = SupportedPlatforms.Win10GetDisplayVersionFromOsVersion(SupportedPlatforms.Items, this.OSVersion);
                            Logger.Default.WriteLine("SetFromXMLCapture missing OS display version.  Try to set from SupportedPlatforms " + this.DisplayVersion);
                        }
                        if (dv.Table.Columns.Contains("OSBuildNumber"))
                            this.OSBuildId = dv[0]["OSBuildNumber"].ToString().Trim();
                        this.OSBranch = OSWindows.BranchFromDescription(this.OSDescriptionDisplay);
                        // The description gets DisplayVersion appended when that is non-empty, and
                        // ReleaseId otherwise.
                        this.OSDescriptionDisplay = (this.DisplayVersion.IsNullOrEmpty()) ? ImagePalOsWin10.AddVersionReleaseToDescription(this.OSDescriptionDisplay, this.ReleaseId) : ImagePalOsWin10.AddVersionReleaseToDescription(this.OSDescriptionDisplay, this.DisplayVersion);

                        result = true;
                    }
                    // The TPM and disk sections are read from the same stream even when the System
                    // section was missing, but result then stays false.
                    this.TPMVersionDisplay = string.Empty;
                    this.TPMManufacturerId = 0;
                    this.TPMManufacturerVersion = string.Empty;
                    InfoTPM infoTPM = InfoTPM.Serialize(xml);
                    if (infoTPM != null)
                    {
                        if (!string.IsNullOrEmpty(infoTPM.Version))
                            this.TPMVersionDisplay = infoTPM.Version;
                        this.TPMManufacturerId = infoTPM.ManufacturerId;
                        if (!string.IsNullOrEmpty(infoTPM.ManufacturerVersion))
                            this.TPMManufacturerVersion = infoTPM.ManufacturerVersion;
                    }
                    // PartitionDisplay stays empty when no disks were captured; otherwise the
                    // first disk's PartitionStyle decides between MBR and GPT.
                    this.PartitionDisplay = string.Empty;
                    this.Disks = InfoDisks.Serialize(xml);
                    if (this.Disks != null && this.Disks.Items != null && this.Disks.Items.Length > 0)
                    {
                        this.PartitionDisplay = IXVEVO.ImageAssistant.ImagePal.Resources.Strings.PARTITION_SCHEME_MBR;
                        if (this.Disks.Items[0].PartitionStyle.StartsWith("GPT"))
                            this.PartitionDisplay = IXVEVO.ImageAssistant.ImagePal.Resources.Strings.PARTITION_SCHEME_GPT;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex, true);
            }
            return result;
        }

        /// <summary>
        /// Example: SystemID "ABC1", architecture "64", OSVersion "6.1.7601", ReleaseId "2009" and
        /// no branch give cdsFilename "abc1/abc1_cds.xml" and the result
        /// "abc1/abc1_64_6.1.2009.xml". The separator '/' is replaced with '\' later by
        /// LocalFilePaths.
        /// </summary>
        public string Filenames(string fileExtension, out string filenameLegacy, out string cdsFilename)
        {
            string osSubVersion = this.OSVersion;
            // Keeps only major.minor, so "10.0.19045" becomes "10.0"; a version without a dot is
            // used whole.
            string[] osVersionCandidates = this.OSVersion.Split('.');
            if (osVersionCandidates.Length > 1)
                osSubVersion = osVersionCandidates[0] + "." + osVersionCandidates[1];

            var filenameAny = new StringBuilder(this.SystemID + "/" + this.SystemID + "_");

            // The cds name is taken before architecture and version are appended, so it depends
            // only on SystemID.
            cdsFilename = filenameAny.ToString() + "cds" + fileExtension;
            cdsFilename = cdsFilename.ToLower();

            filenameAny.Append(this.OSArchitecture);
            filenameAny.Append("_" + osSubVersion);

            bool useLegacyFilename = true;

            filenameLegacy = filenameAny.ToString() + fileExtension;
            filenameLegacy = filenameLegacy.ToLower();

            if (!string.IsNullOrEmpty(this.ReleaseId))
            {
                // For 10.0, the suffix comes from the SupportedPlatforms entries whose SystemID
                // matches case-insensitively and is appended only when non-empty. A parsed build
                // above RS1_BUILDID disables the legacy name.
                if (osSubVersion == "10.0")
                {
                    string version = SupportedPlatforms.Win10GetVersionFilename(SupportedPlatforms.Items.Where(q => q.SystemID.EqualsIgnoreCase(this.SystemID)).ToArray(), this.ReleaseId, this.DisplayVersion);
                    if (version.IsNotNullOrEmpty())
                        filenameAny.AppendFormat(".{0}", version);
                    int buildId;
                    if (int.TryParse(this.OSBuildId, out buildId) && buildId > OSWin10.RS1_BUILDID)
                        useLegacyFilename = false;
                }
                else
                {
                    filenameAny.AppendFormat(".{0}", this.ReleaseId);
                }
            }

            // A non-empty branch is always appended and always disables the legacy name.
            if (!string.IsNullOrEmpty(this.OSBranch))
            {
                filenameAny.AppendFormat(".{0}", this.OSBranch);
                useLegacyFilename = false;
            }

            filenameAny.Append(fileExtension);
            var resultFilename = filenameAny.ToString().ToLower();
            // filenameLegacy keeps the shorter name only when legacy naming is still allowed and
            // GenericRefFilesSupported is true.
            if (!useLegacyFilename || !GenericRefFilesSupported)
                filenameLegacy = resultFilename;

            return resultFilename;
        }

        public void SetServicePack(int servicePack)
        {
            ServicePack = servicePack.ToString();
        }

        /// <summary>
        /// Builds paths as BaseDirectory + "ref" + separator + name and turns the '/' from
        /// Filenames into '\'.
        /// </summary>
        public void LocalFilePaths(out string filePath, out string filePathCDS)
        {
            string refDir = AppDomain.CurrentDomain.BaseDirectory + TRKey.REF_SUBDIR + System.IO.Path.DirectorySeparatorChar;
            string filenameLegacy, cdsFilename;
            var filename = this.Filenames(".xml", out filenameLegacy, out cdsFilename);
            string filePathLegacy = refDir + filenameLegacy;
            filePath = refDir + filename;
            filePathCDS = null;
            if (!string.IsNullOrEmpty(cdsFilename))
            {
                filePathCDS = refDir + cdsFilename;
                filePathCDS = filePathCDS.Replace('/', '\\');
            }
            filePath = filePath.Replace('/', '\\');
            filePathLegacy = filePathLegacy.Replace('/', '\\');
            // The legacy path is chosen only when the primary file is missing and the legacy file
            // exists; otherwise the primary path is returned even if it does not exist.
            if (!File.Exists(filePath) && File.Exists(filePathLegacy))
                filePath = filePathLegacy;
            Logger.Default.WriteLine("Using '{0}' as {1}", filePath, IXVEVO.ImageAssistant.ImagePal.Resources.Strings.LIST_HDR_REFERENCE_CONFIG2);
        }

        /// <summary>
        /// Serializes with XmlSerializer, so [XmlIgnore] members are left out; any exception is
        /// swallowed and null is returned.
        /// </summary>
        public string ToXML()
        {
            string xmlString = null;
            var xmlSerialization = new XmlSerializer(typeof(TRKey));
            try
            {
                using (var sww = new StringWriter())
                {
                    using (var writer = XmlWriter.Create(sww))
                    {
                        xmlSerialization.Serialize(writer, this);
                        xmlString = sww.ToString();
                    }
                }
            }
            catch
            {
            }
            return xmlString;
        }

        #region Properties

        /// <summary>
        /// Determines if this reference has minimum required information
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A key counts as valid when SystemID, OSVersion and OSArchitecture are all
                // non-empty; Get uses this check to decide whether to publish Current.
                return !string.IsNullOrEmpty(this.SystemID) &&
                        !string.IsNullOrEmpty(this.OSVersion) &&
                        !string.IsNullOrEmpty(this.OSArchitecture);
            }
        }

        public string ProductName { get; set; }

        public string SystemID { get; set; }

        public string SystemFamily { get; set; }

        public string OSArchitecture { get; set; }

        /// <summary>
        /// The Windows OS Version for this computer in the form 6.1, 10.0, etc
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// The Windows OS Build ID for this computer, eg. 15063
        /// </summary>
        public string OSBuildId { get; set; }

        public string ServicePack { get; set; }

        [XmlIgnore]
        public string OSBranch { get; private set; }

        public string EditionId { get; set; }

        public string ReleaseId { get; set; }

        public string DisplayVersion { get; set; }

        public bool IsConnectedStandby { get; set; }

        public InfoDisks Disks { get; private set; }

        /// <summary>
        /// The description of the Operating System.
        /// </summary>
        [XmlIgnore]
        public string OSDescriptionDisplay { get; private set; }

        /// <summary>
        /// The architecture of the Operating System.
        /// </summary>
        [XmlIgnore]
        public string OSArchitectureDisplay { get; private set; }

        /// <summary>
        /// The type of disk partition.
        /// </summary>
        [XmlIgnore]
        public string PartitionDisplay { get; private set; }

        [XmlIgnore]
        public string TPMVersionDisplay { get; private set; }

        [XmlIgnore]
        public uint TPMManufacturerId { get; private set; }

        [XmlIgnore]
        public string TPMManufacturerVersion { get; private set; }

        public static TRKey ThisComputer
        {
            get { return _ThisComputer; }
        }


        /// <summary>
        /// Set only by Get, which sets it to false.
        /// </summary>
        public static bool GenericRefFilesSupported { get; private set; }

        /// <summary>
        /// Null until a Get call produces a valid key, and reset to null at the start of each Get.
        /// </summary>
        public static TRKey Current { get; private set; }
        #endregion
    }

    /// <summary>
    /// Maps an element with a single child &lt;a&gt; for XmlSerializer; the nested aTag carries
    /// that child's href attribute.
    /// </summary>
    public class ATagTableData
    {
        public ATagTableData()
        { }

        [XmlElement("a")]
        public aTag anchorTag;
    }

    public class aTag
    {
        public aTag()
        {
        }

        [XmlAttribute("href")]
        public string href;
    }
}
