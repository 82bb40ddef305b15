/*
 * Models one downloadable package and its lifecycle. Catalog fields live in Info, while the
 * properties here track download, extraction and CVA state. Static GetInfo builds an instance from
 * a bound DataRow in one of two ways: it copies a solution already registered in Solutions by id
 * reference, or it reads the row's columns directly. It then reads applicability conditions from
 * the DataSet's XML, and Solutions.GetAll later adds dependencies and contents from the XML
 * stream. The policy properties classify a package by category, name and flags; PreInstall and
 * Check_Beam_Status then gate installation on those results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Common.KnowledgeBase;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// The properties below hold per-package state; Copy resets part of it, and CopyDownloaded
    /// moves part of it from another instance.
    /// </summary>
    public class SolutionSoftpaq : Solution
    {
        #region Properties
        /// <summary>
        /// Carried over by both Copy and CopyDownloaded.
        /// </summary>
        public bool SoftpaqExtracted { get; set; }
        /// <summary>
        /// Carried over only by CopyDownloaded; Copy leaves it unset.
        /// </summary>
        public string InstallCmdMD5 { get; set; }

        /// <summary>
        /// UpdateDownloadedState sets this when a matching .cva file is found, and Copy resets it
        /// to false. SetInfoFromCVA reads nothing while it is false.
        /// </summary>
        public bool CVADownloaded { get; set; }
        /// <summary>
        /// Holds the non-blank lines of the CVA ReturnCode section; it stays null when that section
        /// is missing or empty.
        /// </summary>
        public string[] CVAReturnCodes { get; private set; }
        /// <summary>
        /// Holds the sanitized value of the first SilentInstall key in the CVA Install Execution
        /// section.
        /// </summary>
        public string CVASilentInstall { get; private set; }
        /// <summary>
        /// Holds the install command as it stands after the base class has adjusted it in
        /// OnInstallScriptParams.
        /// </summary>
        public string CVASilentInstallOverride { get; private set; }
        /// <summary>
        /// Holds the Software Dependencies section lines joined into one space-separated string.
        /// </summary>
        public string CVASoftwareDependencies { get; private set; }

        public bool HTMLDownloaded { get; set; }

        public bool InfInstallRequired { get; set; }

        public bool CreateInstallScript { get; set; }

        public string DownloadSubFolder { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Passes everything to the base class; by default it creates a Softpaq-type solution with
        /// no recommendation, downloader or report callback.
        /// </summary>
        public SolutionSoftpaq(SolutionType solutionType = SolutionType.Softpaq,
                               Recommendation recommendation = null,
                               DownloadDelegate downloader = null,
                               CreateReportDelegate report = null) : base(solutionType, recommendation, downloader, report)
        {
            // The second constructor chains here, so every instance starts with script creation
            // enabled.
            CreateInstallScript = true;
        }

        /// <summary>
        /// Chains to the first constructor with a null recommendation, then fills the identifying
        /// fields on Info.
        /// </summary>
        public SolutionSoftpaq(string softpaqId,
                               string name,
                               string version,
                               DownloadDelegate downloader = null,
                               CreateReportDelegate report = null,
                               SolutionType solutionType = SolutionType.Softpaq) : this(solutionType, null, downloader, report)
        {
            Info.Id = softpaqId;
            Info.Name = name;
            Info.Version = version;
        }

        /// <summary>
        /// A silent install also requires SSM compliance, while a non-silent call relies on the
        /// base check alone. For example, SSMCompliant "no" with silently=true returns false and
        /// records INSTALL_SILENT_INSTALL_NOT_SUPPORTED.
        /// </summary>
        public override bool PreInstall(bool silently = true)
        {
            bool ssmAllowed = base.PreInstall(silently);
            if(ssmAllowed)
            {
                // NOTE: We can only proceed if it's SSM complaint...
                if (silently && !this.IsSSMCompliant)
                {
                    this.InstallationStatus = InstallStatus.INSTALL_SILENT_INSTALL_NOT_SUPPORTED;
                    ssmAllowed = false;
                }
            }
            return ssmAllowed;
        }
        /// <summary>
        /// Blocks only when isBeamEnabled is explicitly true and this package needs the check; null
        /// or false always allows it.
        /// </summary>
        public bool Check_Beam_Status(bool? isBeamEnabled)
        {
            var allowed = true;
            if (isBeamEnabled == true && this.BeamCheckRequired)
            {
                this.InstallationStatus = InstallStatus.INSTALL_SKIPPED_BEAM_ENABLED;
                allowed = false;
            }
            return allowed;
        }

        /// <summary>
        /// The base may rewrite silentInstall through ref, so the override is captured after that
        /// call and holds the adjusted command.
        /// </summary>
        public override void OnInstallScriptParams(ref string silentInstall, string unpackFolder)
        {
            base.OnInstallScriptParams(ref silentInstall, unpackFolder);
            this.CVASilentInstallOverride = silentInstall;
        }

        /// <summary>
        /// Each of the three CVA-derived fields is filled only while it is still null. A call that
        /// finds a section missing leaves its field null, so a later call can retry.
        /// </summary>
        public void SetInfoFromCVA(string solCVAFilepath, string solCVAExtractedFilepath, bool isDownloadAndExtract = false)
        {
            // If we downloaded and extracted the cva file we use it from the extracted folder as that will have the most relevant data
            if (isDownloadAndExtract && File.Exists(solCVAExtractedFilepath))
            {
                // The extracted copy is used only when the caller says extraction happened and the
                // file is actually there; otherwise the given path stands.
                solCVAFilepath = solCVAExtractedFilepath;
            }

            // Stops even when the file exists if CVADownloaded has not been set, for example on a
            // fresh Copy.
            if (!this.CVADownloaded || !File.Exists(solCVAFilepath))
            {
                return;
            }

            // We want to pull this once, but watch out when combining solutions and preserving individual info...
            if (this.CVAReturnCodes == null)
            {
                var sectionLines = Solution.GetPrivateProfileSection("ReturnCode", solCVAFilepath);
                if (sectionLines != null && sectionLines.Length > 0)
                {
                    // Blank and whitespace-only lines are dropped before storing.
                    var sectionLinesTmp = new List<string>();
                    foreach (var line in sectionLines)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            sectionLinesTmp.Add(line);
                        }
                    }
                    this.CVAReturnCodes = sectionLinesTmp.ToArray();
                }
            }

            // We want to pull this once, but watch out when combining solutions and preserving individual info...
            if (this.CVASilentInstall == null)
            {
                var sectionLines = Solution.GetPrivateProfileSection("Install Execution", solCVAFilepath);
                if (sectionLines != null && sectionLines.Length > 0)
                {
                    foreach (var line in sectionLines)
                    {
                        // Example: the line "SilentInstall = setup.exe /s" gives index > 0, and
                        // its trimmed key matches case-insensitively, so " setup.exe /s" goes to
                        // SanitizeInstallCmd. Lines without '=' or starting with '=' are skipped,
                        // and only the first match counts.
                        var index = line.IndexOf('=');
                        if (index > 0 && string.Compare(line.Substring(0, index).Trim(), "SilentInstall", true) == 0)
                        {
                            this.CVASilentInstall = Solution.SanitizeInstallCmd(line.Substring(index + 1));
                            break;
                        }
                    }
                }
            }

            // Empty lines are skipped and the rest are joined with single spaces, then the end is
            // trimmed; for example, lines "a=1" and "b=2" become "a=1 b=2".
            if (this.CVASoftwareDependencies == null)
            {
                var sectionLines = Solution.GetPrivateProfileSection("Software Dependencies", solCVAFilepath);
                if (sectionLines != null && sectionLines.Length > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var line in sectionLines)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            sb.Append(line);
                            sb.Append(' ');
                        }
                    }
                    this.CVASoftwareDependencies = sb.ToString().Trim();
                }
            }
        }

        /// <summary>
        /// Builds a new instance of the same Type with no recommendation, downloader or report. It
        /// copies the Info fields listed below plus the BIOS and Beam flags. DownloadedPath,
        /// UnpackFolderPath, InstallCmdMD5 and the CVA fields are not copied, and the downloaded
        /// flags are forced false, so the copy must be refreshed through UpdateDownloadedState or
        /// CopyDownloaded. Assigned references such as the Supersedes array are shared with the
        /// source, not cloned.
        /// </summary>
        public SolutionSoftpaq Copy()
        {
            var copySol = new SolutionSoftpaq(this.Type);
            copySol.Info.Id = this.Info.Id;
            copySol.Info.Name = this.Info.Name;
            copySol.Info.Category = this.Info.Category;
            copySol.Info.Version = this.Info.Version;
            copySol.Info.Vendor = this.Info.Vendor;
            copySol.Info.ReleaseType = this.Info.ReleaseType;
            copySol.Info.SSMCompliant = this.Info.SSMCompliant;
            copySol.Info.DPBCompliant = this.Info.DPBCompliant;
            copySol.Info.SilentInstall = this.Info.SilentInstall;
            copySol.Info.Url = this.Info.Url;
            copySol.Info.ReleaseNotesUrl = this.Info.ReleaseNotesUrl;
            copySol.Info.CvaUrl = this.Info.CvaUrl;
            copySol.Info.MD5 = this.Info.MD5;
            copySol.Info.Sha256 = this.Info.Sha256;
            copySol.Info.Size = this.Info.Size;
            copySol.Info.DateReleased = this.Info.DateReleased;
            copySol.Info.SupportedLanguages = this.Info.SupportedLanguages;
            copySol.Info.SupportedOS = this.Info.SupportedOS;
            copySol.Info.ContentTypes = this.Info.ContentTypes;
            copySol.SoftpaqExtracted = this.SoftpaqExtracted;
            copySol.CVADownloaded = false;
            copySol.HTMLDownloaded = false;
            copySol.Info.Supersedes = this.Info.Supersedes;
            copySol.Info.Contents = this.Info.Contents;
            copySol.Info.Advisories = this.Info.Advisories;
            copySol.Info.IsApplicable = this.Info.IsApplicable;
            copySol.BIOSAdminPasswordRequired = this.BIOSAdminPasswordRequired;
            copySol.BeamCheckRequired = this.BeamCheckRequired;
            return copySol;
        }

        /// <summary>
        /// Moves download and extraction state from another instance onto this one. CVAReturnCodes
        /// and CVASoftwareDependencies are not moved, so SetInfoFromCVA still fills those here.
        /// </summary>
        public void CopyDownloaded(SolutionSoftpaq sol)
        {
            this.DownloadedPath = sol.DownloadedPath;
            this.DownloadSubFolder = sol.DownloadSubFolder;
            this.CVADownloaded = sol.CVADownloaded;
            this.HTMLDownloaded = sol.HTMLDownloaded;
            this.CVASilentInstall = sol.CVASilentInstall;
            this.SoftpaqExtracted = sol.SoftpaqExtracted;
            this.InstallCmdMD5 = sol.InstallCmdMD5;
            this.UnpackFolderPath = sol.UnpackFolderPath;
        }

        /// <summary>
        /// Probes for files named after Info.Id; for example, Id "sp100" checks "sp100.exe",
        /// "sp100.cva" and "sp100.html". Flags are only ever set to true, never reset, and
        /// DownloadedPath comes only from the download folder.
        /// </summary>
        public void UpdateDownloadedState(string downloadFolder, string unpackFolder)
        {
            if (Directory.Exists(downloadFolder))
            {
                var filepath = Path.Combine(downloadFolder, this.Info.Id + ".exe");
                if (File.Exists(filepath))
                {
                    this.DownloadedPath = filepath;
                }
                if (File.Exists(Path.Combine(downloadFolder, this.Info.Id + ".cva")))
                {
                    this.CVADownloaded = true;
                }
                if (File.Exists(Path.Combine(downloadFolder, this.Info.Id + ".html")))
                {
                    this.HTMLDownloaded = true;
                }
            }

            // The unpack folder can mark the CVA and HTML files as present but never supplies the
            // executable path.
            if (Directory.Exists(unpackFolder))
            {
                if (File.Exists(Path.Combine(unpackFolder, this.Info.Id + ".cva")))
                {
                    this.CVADownloaded = true;
                }
                if (File.Exists(Path.Combine(unpackFolder, this.Info.Id + ".html")))
                {
                    this.HTMLDownloaded = true;
                }
            }
        }

        #region policies
        /// <summary>
        /// GetInfo maps the critical release type to Strings.CRITICAL, which this compares against
        /// case-insensitively. A raw override from SoftpaqOverridesFromKB must match that string to
        /// count.
        /// </summary>
        public bool IsReleaseTypeCritical => string.Compare(this.Info.ReleaseType, Strings.CRITICAL, true) == 0;
        
        /// <summary>
        /// Accepts "true", "yes" or "1" in any case; null or any other value means not compliant.
        /// </summary>
        public bool IsSSMCompliant => string.Compare(this.Info.SSMCompliant, "true", true) == 0 || 
                                      string.Compare(this.Info.SSMCompliant, "yes", true) == 0 ||
                                      string.Compare(this.Info.SSMCompliant, "1", true) == 0;
        public bool IsDPBCompliant => string.Compare(this.Info.DPBCompliant, "true", true) == 0 ||
                                      string.Compare(this.Info.DPBCompliant, "yes", true) == 0 ||
                                      string.Compare(this.Info.DPBCompliant, "1", true) == 0;

        public bool IsFirmware
        {
            get
            {
                // All whitespace is removed first, so "Device - Firmware" becomes
                // "Device-Firmware" and matches.
                var category = Regex.Replace(this.Info.Category, @"\s+", "");
                return string.Compare(category, "firmware", StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(category, "device-firmware", StringComparison.OrdinalIgnoreCase) == 0;
            }
        }

        public bool IsAccessories
        {
            get
            {
                var category = Regex.Replace(this.Info.Category, @"\s+", "");
                // Matches a category that begins with "dock-" after whitespace removal, such as
                // "Dock - USB", which becomes "Dock-USB". It uses a culture-aware,
                // case-insensitive comparison.
                return category.IndexOf("dock-", StringComparison.CurrentCultureIgnoreCase) == 0 ? true : false;
            }
        }

        /// <summary>
        /// Driver Policy
        ///  "Drivers" category required - case insensitive
        /// </summary>
        public bool IsDriver
        {
            // Only space characters are removed, and a null or empty category returns false. The
            // result is an exact case-insensitive "driver" or a "driver-" prefix; for example,
            // "Driver - Audio" becomes "Driver-Audio" and returns true.
            get
            {
                if (!string.IsNullOrEmpty(this.Info.Category))
                {
                    var category = this.Info.Category.Replace(" ", string.Empty);
                    if (string.Compare(category, "driver", true) == 0 || 
                        (category.IndexOf("driver-", 0, System.StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Driver Pack Policies:
        ///  "Manageability - Driver Pack" category required - case insensitive
        ///  "Driver Pack" suffix required - case sensitive
        ///  N.B. if the Category is populated correctly, we can drop the Suffix checking - a WinPE DP will also match...
        /// </summary>
        public bool IsDriverPack
        {
            // The category comparison ignores case, but the name suffix check does not. Either one
            // qualifies, and then any name containing "WinPE" or "Windows PE" is excluded; for
            // example, "X Windows PE Driver Pack" returns false.
            get
            {
                if (string.Compare(this.Info.Category, "Manageability - Driver Pack", true) == 0 ||
                    this.Info.Name.EndsWith("Driver Pack")) // Suffix...
                {
                    if (!this.Info.Name.Contains("WinPE") && !this.Info.Name.Contains("Windows PE"))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion

        #region Binding info

        /// <summary>
        /// Proceeds only when the row has child rows under the dependencies relation and carries an
        /// id column. It then selects the whole UpdateInfo element whose id child equals that id
        /// and deserializes it as a KBSoftpaq. A missing node or a deserialization failure yields
        /// null.
        /// </summary>
        public KBSoftpaq GetDependencies(DataRow row, StreamReader xml)
        {
            if (xml != null)
            {
                foreach (DataRelation r in row.Table.ChildRelations)
                {
                    if (r.ChildTable.TableName == COL_DEPENDENCIES)
                    {
                        var childRows = row.GetChildRows(r);
                        if (childRows.Length > 0 && row.Table.Columns.Contains(COL_UPDATEINFO_ID))
                        {
                            var parentId = row[COL_UPDATEINFO_ID].ToString();
                            // The id is inserted between single quotes inside the XPath predicate.
                            var xpath = string.Format("{0}/{1}/{2}[{3}='{4}']", "/ImagePal", Solutions.COL_SOLUTIONS, COL_UPDATEINFO, COL_UPDATEINFO_ID, parentId);
                            var node = XmlHelper.SelectNode(xml, xpath);
                            if (node != null)
                            {
                                try
                                {
                                    return InfoBase.DeserializeNode<KBSoftpaq>(node);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        public void SetContents(DataRow row, StreamReader xml)
        {
            // Cleared first, so Contents stays null when no relation, node or deserialization
            // succeeds.
            this.Info.Contents = null;

            if (xml != null)
            {
                foreach (DataRelation r in row.Table.ChildRelations)
                {
                    if (r.ChildTable.TableName == COL_CONTENT)
                    {
                        var childRows = row.GetChildRows(r);
                        if (childRows.Length > 0 && row.Table.Columns.Contains(COL_UPDATEINFO_ID))
                        {
                            var parentId = row[COL_UPDATEINFO_ID].ToString();
                            // Unlike GetDependencies, this path goes one level deeper to the
                            // content child of the matching UpdateInfo element.
                            var xpath = string.Format("{0}/{1}/{2}[{3}='{4}']/{5}", "/ImagePal", Solutions.COL_SOLUTIONS, COL_UPDATEINFO, COL_UPDATEINFO_ID, parentId, COL_CONTENT);
                            var node = XmlHelper.SelectNode(xml, xpath);
                            if (node != null)
                            {
                                try
                                {
                                    this.Info.Contents = InfoBase.DeserializeNode<UpdateInfoContent>(node);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        public CDSPlusDoc[] SetAdvisories()
        {
            // Cleared before the lookup, so a failed lookup leaves no stale advisories.
            this.Info.Advisories = null;

            // N.B. Advisories are for softpaq and internal driver updates only; others dont have Ids...
            if (string.IsNullOrEmpty(this.Info.Id))
            {
                return null;
            }

            // Searches only the current list, where AttachAdvisories has already stored the
            // advisories for this id.
            var sol = Solutions.GetSolution(this.Info.Id, false);
            if (sol != null)
            {
                this.Info.Advisories = sol.Info.Advisories;
                return sol.Info.Advisories;
            }
            return null;
        }

        /// <summary>
        /// Fill SoftpaqInfo object from bound control data...
        /// </summary>
        public static SolutionSoftpaq GetInfo(DataRow row)
        {
            SolutionSoftpaq sol = null;

            if (row.Table.Columns.Contains(COL_IDREF) && !string.IsNullOrEmpty(row[COL_IDREF].ToString()))
            {
                // The reference is trimmed and matched case-insensitively. The registered object
                // is then copied, so later edits to this instance do not touch the registry's
                // copy, apart from shared references.
                sol = Solutions.GetSolution(row[COL_IDREF].ToString().Trim());
                if(sol != null)
                {
                    sol = sol.Copy();
                }
            }
            else if (row.Table.Columns.Contains(COL_ID))
            {
                sol = new SolutionSoftpaq();
                // Each field below is read only if its column exists; "as string" turns DBNull or
                // non-string values into null.
                sol.Info.Id = row[COL_ID] as string;

                if (row.Table.Columns.Contains(COL_NAME))
                {
                    sol.Info.Name = row[COL_NAME] as string;
                }

                if (row.Table.Columns.Contains(COL_CATEGORY))
                {
                    sol.Info.Category = row[COL_CATEGORY] as string;
                }

                if (row.Table.Columns.Contains(COL_VERSION))
                {
                    sol.Info.Version = row[COL_VERSION] as string;
                }

                if (row.Table.Columns.Contains(COL_VENDOR))
                {
                    sol.Info.Vendor = row[COL_VENDOR] as string;
                }

                if (row.Table.Columns.Contains(COL_RELEASETYPE))
                {
                    sol.Info.ReleaseType = row[COL_RELEASETYPE] as string;
                    if (!string.IsNullOrEmpty(sol.Info.ReleaseType))
                    {
                        sol.Info.ReleaseType = sol.Info.ReleaseType.Trim();
                        // A release type is matched by prefix against the raw constants and
                        // replaced by the resource string, so any trailing text is dropped; a
                        // value matching none of them is kept trimmed.
                        if (sol.Info.ReleaseType.IndexOf(Softpaq.RELEASE_TYPE_CRITICAL, 0, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            sol.Info.ReleaseType = Strings.CRITICAL;
                        }
                        else if (sol.Info.ReleaseType.IndexOf(Softpaq.RELEASE_TYPE_RECOMMENDED, 0, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            sol.Info.ReleaseType = Strings.RECOMMENDED;
                        }
                        else if (sol.Info.ReleaseType.IndexOf(Softpaq.RELEASE_TYPE_ROUTINE, 0, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            sol.Info.ReleaseType = Strings.RELEASE_TYPE_ROUTINE;
                        }
                    }
                }

                if (row.Table.Columns.Contains(COL_SSMCOMPLIANT))
                {
                    sol.Info.SSMCompliant = row[COL_SSMCOMPLIANT] as string;
                }

                if (row.Table.Columns.Contains(COL_DPBCOMPLIANT))
                {
                    sol.Info.DPBCompliant = row[COL_DPBCOMPLIANT] as string;
                }

                if (row.Table.Columns.Contains(COL_SILENTINSTALL))
                {
                    sol.Info.SilentInstall = row[COL_SILENTINSTALL] as string;
                }

                if (row.Table.Columns.Contains(COL_URL))
                {
                    sol.Info.Url = row[COL_URL] as string;
                }

                if (row.Table.Columns.Contains(COL_RELEASENOTESURL))
                {
                    sol.Info.ReleaseNotesUrl = row[COL_RELEASENOTESURL] as string;
                }

                if (row.Table.Columns.Contains(COL_CVAURL))
                {
                    sol.Info.CvaUrl = row[COL_CVAURL] as string;
                }

                if (row.Table.Columns.Contains(COL_MD5))
                {
                    sol.Info.MD5 = row[COL_MD5] as string;
                }

                if (row.Table.Columns.Contains(COL_SHA256))
                {
                    sol.Info.Sha256 = row[COL_SHA256] as string;
                }

                if (row.Table.Columns.Contains(COL_SIZE))
                {
                    sol.Info.Size = row[COL_SIZE] as string;
                }

                if (row.Table.Columns.Contains(COL_DATERELEASED))
                {
                    sol.Info.DateReleased = row[COL_DATERELEASED] as string;
                }

                // Defaults to Unknown and keeps that value when the column is missing, null, empty
                // or does not parse as a case-insensitive enum name.
                sol.Info.ContentTypes = ContentType.Unknown;
                if (row.Table.Columns.Contains(COL_CONTENTTYPES) && row[COL_CONTENTTYPES] != DBNull.Value)
                {
                    var ctStr = (string)row[COL_CONTENTTYPES];
                    if (!string.IsNullOrEmpty(ctStr))
                    {
                        ContentType ct;
                        if (Enum.TryParse<ContentType>(ctStr, true, out ct))
                        {
                            sol.Info.ContentTypes = ct;
                        }
                    }
                }

                if (row.Table.Columns.Contains(COL_SUPPORTEDLANGS))
                {
                    sol.Info.SupportedLanguages = row[COL_SUPPORTEDLANGS] as string;
                }

                if (row.Table.Columns.Contains(COL_SUPPORTEDOS))
                {
                    sol.Info.SupportedOS = row[COL_SUPPORTEDOS] as string;
                }

                if (row.Table.Columns.Contains(COL_SUPERSEDES) && row[COL_SUPERSEDES] != DBNull.Value)
                {
                    // Splits on commas and spaces and drops empty entries, so "sp1, sp2" becomes
                    // ["sp1", "sp2"].
                    sol.Info.Supersedes = ((string)row[COL_SUPERSEDES]).Trim().Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            #region Parse info from updates.xml

            // Runs for both construction paths. For each child row of the applicability relation,
            // it matches UpdateInfo nodes by an IdRef attribute or an Id child element equal to
            // Info.Id, using a case-sensitive comparison. It stops at the first match. Any
            // exception here is ignored and leaves IsApplicable as it was.
            if (sol != null)
            {
                try
                {
                    foreach (DataRelation r in row.Table.ChildRelations)
                    {
                        if (r.ChildTable.TableName == COL_ISAPPLICABLE)
                        {
                            var solRows = row.GetChildRows(r);

                            foreach (DataRow solRow in solRows)
                            {
                                XmlDocument doc = new XmlDocument();
                                // The whole DataSet is serialized and reparsed once per child row,
                                // not once per call.
                                doc.LoadXml(solRow.Table.DataSet.GetXml());  // GetXml() expensive...
                                var docNodes = doc.DocumentElement.SelectNodes(string.Format("{0}/{1}", Solutions.COL_SOLUTIONS, COL_UPDATEINFO));
                                foreach (XmlNode docNode in docNodes)
                                {
                                    if((docNode.Attributes != null && 
                                        docNode.Attributes[COL_IDREF] != null &&
                                        docNode.Attributes[COL_IDREF].Value == sol.Info.Id) ||
                                       (docNode[COL_ID] != null && 
                                        docNode[COL_ID].InnerText.ToString() == sol.Info.Id))
                                    {
                                        var tmpNode = docNode.SelectSingleNode(COL_ISAPPLICABLE);
                                        sol.Info.IsApplicable = InfoBase.DeserializeNode<ConditionItems>(tmpNode);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            #endregion

            return sol;
        }
        #endregion
        #endregion

        public string ExtractedSoftpaqFolderName
        {
            // The folder name is derived from both the package id and its name.
            get { return Softpaq.ExtractedFolderNameFormatted(this.Info.Id, this.Info.Name); }
        }
    }
}
