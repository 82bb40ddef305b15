/*
 * Models one update remedy (a softpaq, a Microsoft KB or a custom item) together with its
 * metadata, its linked recommendation and the outcome of installing it. Metadata lives in an
 * UpdateInfo. It is read from an XML item node or filled in by subclasses. Downloading and report
 * building are passed in to the constructor as delegates. Download calls the downloader and then
 * raises Downloaded, and the other stages are signalled by On* methods that raise events for
 * subscribers. Installation is PreInstall, which checks the recommendation's dependencies, then
 * Install, which runs the command with a timeout, records the status and exit code, and can clean
 * up files. Static helpers insert spaces after closing quotes in install commands, read INI
 * sections, and add a BIOS password file switch to a silent-install command.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Reports;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using static IXVEVO.ImageAssistant.ImagePal.Common.KnowledgeBase;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Security;
using IXVEVO.ImageAssistant.ImagePal.Models;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class Solution
    {
        /// <summary>
        /// Element names for update metadata. The XML constructor of UpdateInfo passes them to
        /// SelectSingleNode, where a bare name matches a direct child element of that name.
        /// </summary>
        public static readonly string COL_IDREF = "IdRef";
        public static readonly string COL_SUPERSEDES = "Supersedes";
        public static readonly string COL_ID = "Id";
        public static readonly string COL_NAME = "Name";
        public static readonly string COL_CATEGORY = "Category";
        public static readonly string COL_VERSION = "Version";
        public static readonly string COL_VENDOR = "Vendor";
        public static readonly string COL_RELEASETYPE = "ReleaseType";
        public static readonly string COL_SSMCOMPLIANT = "SSMCompliant";
        public static readonly string COL_DPBCOMPLIANT = "DPBCompliant";
        public static readonly string COL_SILENTINSTALL = "SilentInstall";
        public static readonly string COL_URL = "Url";
        public static readonly string COL_RELEASENOTESURL = "ReleaseNotesUrl";
        public static readonly string COL_CVAURL = "CvaUrl";
        public static readonly string COL_MD5 = "MD5";
        public static readonly string COL_SHA256 = "SHA256";
        public static readonly string COL_SIZE = "Size";
        public static readonly string COL_DATERELEASED = "DateReleased";
        public static readonly string COL_CONTENTTYPES = "ContentTypes";
        public static readonly string COL_SUPPORTEDLANGS = "SupportedLanguages";
        public static readonly string COL_SUPPORTEDOS = "SupportedOS";
        public static readonly string COL_DESCRIPTION = "Description";
        public static readonly string COL_ISAPPLICABLE = "IsApplicable";
        public static readonly string COL_DEPENDENCIES = "Dependencies";
        public static readonly string COL_CONTENT = "Content";
        public const string COL_UPDATEINFO = "UpdateInfo";
        public const string COL_UPDATEINFO_ID = "Id";

        /// <summary>
        /// Unknown is 0, the empty flag set. Because the enum is marked Flags, Enum.TryParse also
        /// accepts comma-separated names.
        /// </summary>
        [Flags]
        public enum ContentType
        {
            Unknown = 0,
            Uwp = 1,
        }

        /// <summary>
        /// Shape used by XmlSerializer for an update's content: DPItem elements fill the array and
        /// a Firmware element fills KBFirmware.
        /// </summary>
        public class UpdateInfoContent
        {
            public class DPItem
            {
                public string Name { get; set; }
                public string Version { get; set; }
            }

            /// <summary>
            /// XmlElement on an array makes the serializer read repeated DPItem siblings directly,
            /// with no wrapping element.
            /// </summary>
            [XmlElement("DPItem")]
            public DPItem[] DPItems { get; set; }

            [XmlElement("Firmware")]
            public KBFirmware KBFirmware { get; set; }
        }

        /// <summary>
        /// Per-solution metadata. String values are kept as text exactly as read, with no parsing
        /// of sizes, dates or hashes.
        /// </summary>
        public class UpdateInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Category { get; set; }
            public string Version { get; set; }
            public string Vendor { get; set; }
            public string ReleaseType { get; set; }
            public string SSMCompliant { get; set; }
            public string DPBCompliant { get; set; }
            public string SilentInstall { get; set; }
            public string Url { get; set; }
            public string ReleaseNotesUrl { get; set; }
            public string CvaUrl { get; set; }
            public string MD5 { get; set; }
            public string Sha256 { get; set; }
            public string Size { get; set; }
            public string DateReleased { get; set; }
            public string SupportedLanguages { get; set; }
            public string SupportedOS { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// These public fields are set by neither constructor, so they stay null until other
            /// code assigns them.
            /// </summary>
            public string[] Supersedes;
            public Solution.UpdateInfoContent Contents;
            public CDSPlusDoc[] Advisories;
            public Solution.ContentType ContentTypes { get; set; }
            public ConditionItems IsApplicable;

            /// <summary>
            /// Static cache shared by all instances, filled on the first read of UwpUrl.
            /// </summary>
            private static string _uwpUrl = null;

            public static string UwpUrl
            {
                get
                {
                    // The check is for null or empty, so if the lookup yields an empty string it
                    // is repeated on every read.
                    if (!string.IsNullOrEmpty(_uwpUrl))
                    {
                        return _uwpUrl;
                    }
                    _uwpUrl = Urls.Get(Urls.UwpInstallNote, Urls.UwpInstallNoteDefault);
                    return _uwpUrl;
                }
            }

            /// <summary>
            /// Every string starts as empty rather than null, and ContentTypes starts as Unknown,
            /// so readers can compare values without null checks.
            /// </summary>
            public UpdateInfo()
            {
                Id = string.Empty;
                Name = string.Empty;
                Category = string.Empty;
                Version = string.Empty;
                Vendor = string.Empty;
                ReleaseType = string.Empty;
                SSMCompliant = string.Empty;
                DPBCompliant = string.Empty;
                SilentInstall = string.Empty;
                Url = string.Empty;
                ReleaseNotesUrl = string.Empty;
                CvaUrl = string.Empty;
                MD5 = string.Empty;
                Sha256 = string.Empty;
                Size = string.Empty;
                DateReleased = string.Empty;
                SupportedLanguages = string.Empty;
                SupportedOS = string.Empty;
                Description = string.Empty;
                ContentTypes = Solution.ContentType.Unknown;
            }

            /// <summary>
            /// Each property takes the inner text of the child element with the matching name, and
            /// a missing element gives an empty string. If item is null nothing is assigned, so the
            /// string properties stay null, unlike with the parameterless constructor.
            /// </summary>
            public UpdateInfo(XmlNode item)
            {
                if (item != null)
                {
                    var nodeItem = item.SelectSingleNode(Solution.COL_ID);
                    var nodeItemName = item.SelectSingleNode(Solution.COL_NAME);
                    var nodeItemVersion = item.SelectSingleNode(Solution.COL_VERSION);
                    var nodeItemVendor = item.SelectSingleNode(Solution.COL_VENDOR);
                    var nodeItemReleaseType = item.SelectSingleNode(Solution.COL_RELEASETYPE);
                    var nodeItemSsmCompliant = item.SelectSingleNode(Solution.COL_SSMCOMPLIANT);
                    var nodeItemDpbCompliant = item.SelectSingleNode(Solution.COL_DPBCOMPLIANT);
                    var nodeItemUrl = item.SelectSingleNode(Solution.COL_URL);
                    var nodeItemReleaseNotesUrl = item.SelectSingleNode(Solution.COL_RELEASENOTESURL);
                    var nodeItemCvaUrl = item.SelectSingleNode(Solution.COL_CVAURL);
                    var nodeItemMd5 = item.SelectSingleNode(Solution.COL_MD5);
                    var nodeItemSha256 = item.SelectSingleNode(Solution.COL_SHA256);
                    var nodeItemSize = item.SelectSingleNode(Solution.COL_SIZE);
                    var nodeItemDateReleased = item.SelectSingleNode(Solution.COL_DATERELEASED);
                    var nodeItemCategory = item.SelectSingleNode(Solution.COL_CATEGORY);
                    var nodeItemSilentInstall = item.SelectSingleNode(Solution.COL_SILENTINSTALL);
                    var nodeItemDescription = item.SelectSingleNode(Solution.COL_DESCRIPTION);

                    // InnerText joins all descendant text, so <Version>1.2</Version> gives "1.2".
                    this.Id = (nodeItem == null) ? string.Empty : nodeItem.InnerText;
                    this.Name = (nodeItemName == null) ? string.Empty : nodeItemName.InnerText;
                    this.Version = (nodeItemVersion == null) ? string.Empty : nodeItemVersion.InnerText;
                    this.ReleaseType = (nodeItemReleaseType == null) ? string.Empty : nodeItemReleaseType.InnerText;
                    this.SSMCompliant = (nodeItemSsmCompliant == null) ? string.Empty : nodeItemSsmCompliant.InnerText;
                    this.DPBCompliant = (nodeItemDpbCompliant == null) ? string.Empty : nodeItemDpbCompliant.InnerText;
                    this.Url = (nodeItemUrl == null) ? string.Empty : nodeItemUrl.InnerText;
                    this.ReleaseNotesUrl = (nodeItemReleaseNotesUrl == null) ? string.Empty : nodeItemReleaseNotesUrl.InnerText;
                    this.CvaUrl = (nodeItemCvaUrl == null) ? string.Empty : nodeItemCvaUrl.InnerText;
                    this.MD5 = (nodeItemMd5 == null) ? string.Empty : nodeItemMd5.InnerText;
                    this.Sha256 = (nodeItemSha256 == null) ? string.Empty : nodeItemSha256.InnerText;
                    this.Size = (nodeItemSize == null) ? string.Empty : nodeItemSize.InnerText;
                    this.DateReleased = (nodeItemDateReleased == null) ? string.Empty : nodeItemDateReleased.InnerText;
                    this.Category = (nodeItemCategory == null) ? string.Empty : nodeItemCategory.InnerText;
                    this.Vendor = (nodeItemVendor == null) ? string.Empty : nodeItemVendor.InnerText;
                    this.SilentInstall = (nodeItemSilentInstall == null) ? string.Empty : nodeItemSilentInstall.InnerText;
                    this.Description = (nodeItemDescription == null) ? string.Empty : nodeItemDescription.InnerText;
                    var nodeItemContentTypes = item.SelectSingleNode(Solution.COL_CONTENTTYPES);
                    // Set to Unknown first, so a missing, empty or unparsable element leaves
                    // Unknown.
                    ContentTypes = Solution.ContentType.Unknown;
                    if (nodeItemContentTypes != null && !string.IsNullOrEmpty(nodeItemContentTypes.InnerText))
                    {

                        Solution.ContentType ct;
                        // Case-insensitive, so "uwp" gives Uwp. A numeric string such as "1" also
                        // parses, to Uwp.
                        if (Enum.TryParse(nodeItemContentTypes.InnerText, true, out ct))
                        {
                            ContentTypes = ct;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// DownloadDelegate and CreateReportDelegate are the functions given to the constructor.
        /// The others are event signatures.
        /// </summary>
        public delegate void DownloadedEventHandler(Solution sol, string downloadFolder, bool isDownloadAndExtract);
        public delegate void ExtractedEventHandler(Solution sol, string extractedFolder);
        public delegate void DownloadDelegate(Solution sol, String downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob);
        /// <summary>
        /// silentInstall is passed by ref so that a handler can extend the install command.
        /// SetInstallScriptBIOSParams matches this signature.
        /// </summary>
        public delegate void InstallScriptParamsEventHandler(Solution sol, ref string silentInstall, string unpackFolder);
        public delegate void InstallScriptCreatedEventHandler(Solution sol, string installScriptPath);
        public delegate void CreateReportDelegate(Solution sol, SolutionsHTMLReport htmlReport);


        public event DownloadedEventHandler Downloaded;
        public event ExtractedEventHandler Extracted;
        public event InstallScriptParamsEventHandler InstallScriptParams;
        public event InstallScriptCreatedEventHandler InstallScriptCreated;

        /// <summary>
        /// With CharSet.Auto on Windows the Unicode entry point is used, so the buffer receives
        /// UTF-16 text and nSize counts characters, not bytes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetPrivateProfileSection(string lpAppName, byte[] lpszReturnBuffer, int nSize, string lpFileName);

        /// <summary>
        /// Copies the trimmed command and never removes characters. A space is inserted only where
        /// a closing quote is directly followed by something other than a space. For example, "C:\a
        /// b\x.exe"-s becomes "C:\a b\x.exe" -s, and "a""b" becomes "a" "b". A null command throws
        /// at installCmd.Length.
        /// </summary>
        public static string SanitizeInstallCmd(string installCmd)
        {
            var sb = new StringBuilder(installCmd.Length);
            installCmd = installCmd.Trim();
            // sanitize spaces included in double quotes
            bool pending = false, space = false, cleanUp = false;
            foreach (char c in installCmd)
            {
                // pending holds the decision until the next character is seen.
                if (pending)
                {
                    // cleanUp is true only when pending was set by a closing quote. A pending set
                    // by an unquoted space adds nothing.
                    if (c != ' ' && cleanUp)
                    {
                        sb.Append(' '); // add back a space
                    }
                    pending = false;
                }
                // space is true between an opening quote and its closing quote, so a space inside
                // quotes never sets pending.
                if (c == '"')
                {
                    if (!space)
                    {
                        space = true;
                    }
                    else
                    {
                        space = false;
                        pending = true;
                        cleanUp = true;
                    }
                }
                else if (c == ' ' && !space)
                {
                    pending = true;
                    cleanUp = false;
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Starts with 2048 bytes, which is 1024 UTF-16 characters, and passes the size in
        /// characters. It grows by 512 characters while the result is at least nSize - 2, which is
        /// what the API returns when output is cut off. For example, a 1500-character section
        /// returns 1022, the buffer grows to 1536 characters, 1500 is below 1534, and the loop
        /// stops.
        /// </summary>
        public static string[] GetPrivateProfileSection(string section, string iniFilePath)
        {
            var bufSize = 1024 * 2;

            var buf = new byte[bufSize];
            while (GetPrivateProfileSection(section, buf, bufSize / 2, iniFilePath) >= (bufSize / 2) - 2)
            {
                bufSize += 1024;
                buf = new byte[bufSize];
            }

            // Entries come back as null-separated "key=value" strings. A missing or empty section
            // leaves the buffer zeroed, which gives an array holding one empty string.
            var sections = Encoding.Unicode.GetString(buf).Trim('\0').Split('\0');

            return sections;
        }

        public enum SolutionType { Softpaq, MSKB, Custom };
        public SolutionType Type { get; private set; }
        public Recommendation TheRecommendation { get; private set; }
        /// <summary>
        /// Subclasses can set this directly; the code here changes it only in PreInstall and
        /// Install.
        /// </summary>
        public InstallStatus InstallationStatus { get; protected set; }
        public int InstallExitCode { get; private set; }
        public string DownloadedPath { get; set; }
        public string UnpackFolderPath { get; set; }
        public bool HPSign { get; set; }

        public string FailedURI { get; set; }
        public string FailedURIErrMessage { get; set; }
        /// <summary>
        /// Initialised to empty and no-error by the constructor, and filled in elsewhere when a
        /// download URI fails.
        /// </summary>
        public BackgroundJob.ErrorEnum FailedURIErrCode { get; set; }

        public PasswordBIOSAdmin BIOSAdminPassword { get; private set; }
        public bool BIOSAdminPasswordRequired { get; set; }

        public bool BeamCheckRequired { get; set; }

        public enum InstallStatus
        {
            INSTALL_UNKNOWN,
            INSTALL_TIMED_OUT,
            INSTALL_SILENT_INSTALL_NOT_SUPPORTED,
            INSTALL_SKIPPED_NO_INSTALL_CMD,
            INSTALL_PREREQ_NOT_MET,
            INSTALL_COMPLETED,
            INSTALL_SKIPPED_BEAM_ENABLED
        }

        /// <summary>
        /// Fixed at construction. HasDownloadDelegate and HasCreateReportDelegate expose whether
        /// they were supplied.
        /// </summary>
        protected DownloadDelegate DownloaderFunc { get; private set; }
        protected CreateReportDelegate CreateReportFunc { get; private set; }

        /// <summary>
        /// Given a fresh empty UpdateInfo by the constructor, so subclasses can set Info.Id and
        /// similar values straight away, as SolutionMSKB does.
        /// </summary>
        public UpdateInfo Info;

        /// <summary>
        /// Every argument but the type is optional. Without a downloader, Download does nothing;
        /// without a report function, Report does nothing.
        /// </summary>
        public Solution(SolutionType solutionType, Recommendation recommendation=null, DownloadDelegate downloader=null, CreateReportDelegate report=null){
            Type = solutionType;
            TheRecommendation = recommendation;
            FailedURI = string.Empty;
            FailedURIErrMessage = string.Empty;
            FailedURIErrCode = BackgroundJob.ErrorEnum.ERROR_NO_ERROR;
            InstallationStatus = InstallStatus.INSTALL_UNKNOWN;
            InstallExitCode = 0;
            DownloaderFunc = downloader;
            CreateReportFunc = report;
            Info = new UpdateInfo();

        }

        /// <summary>
        /// Virtual so that subclasses can also change the recommendation when attached;
        /// SolutionMSKB sets its comments.
        /// </summary>
        public virtual void AttachTo(Recommendation recommendation)
        {
            TheRecommendation = recommendation;
        }

        /// <summary>
        /// Resets the status to unknown on each call. It fails only when a recommendation is
        /// attached and reports unmet dependencies; with no recommendation it passes. On failure
        /// the exit code is 3020, the same value used for a timeout and for a missing command.
        /// </summary>
        public virtual bool PreInstall(bool silently = true)
        {
            InstallationStatus = InstallStatus.INSTALL_UNKNOWN;

            if (TheRecommendation != null && TheRecommendation.DependenciesNotMet)
            {
                InstallationStatus = InstallStatus.INSTALL_PREREQ_NOT_MET;
                InstallExitCode = 3020;
                Logger.Default.WriteLine("Installation prerequisites not met. Error code = {0}.", InstallExitCode);

                return false;
            }

            return true;
        }

        /// <summary>
        /// The file must exist and installCmdMD5 must be non-empty to launch. The method returns
        /// true whenever the process was started, even after a timeout or a non-zero exit, so
        /// callers must read InstallationStatus and InstallExitCode.
        /// </summary>
        public virtual bool Install(string installCmd, string installCmdMD5, int waitInMinutes = 60)
        {
            var installed = false;

            if (File.Exists(installCmd) && !string.IsNullOrEmpty(installCmdMD5))
            {
                // launch any *.exe or *.bat files
                using (var installer = new Process())
                {
                    // Only a file name is set and there are no arguments, so any switches must
                    // already be part of the launched file, such as a generated script.
                    installer.StartInfo = new ProcessStartInfo()
                    {
                        FileName = installCmd,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    Logger.Default.WriteLine("Launching '{0}'", installer.StartInfo.FileName);

                    installer.Start();
                    Logger.Default.WriteLine("Successfully launched installation.  Waiting up to {0} minutes to finish... ", waitInMinutes);

                    // Minutes are converted to milliseconds: the default 60 gives 3,600,000. The
                    // product must fit in an int, so values above 35791 overflow.
                    installer.WaitForExit(waitInMinutes * 60 * 1000);

                    // A process that times out is not stopped here. Disposing the Process only
                    // releases the handle.
                    if (!installer.HasExited)
                    {
                        this.InstallationStatus = InstallStatus.INSTALL_TIMED_OUT;
                        this.InstallExitCode = 3020;

                        var message = string.Format("Installation of {0} timed out after {1} minutes.", installer.StartInfo.FileName, waitInMinutes);
                        Logger.Default.Error(message, true);
                        OperationStatusMessage.SendFromNonUiThread(SubOperationType.InstallSoftpaq, LastOperationStatusType.Failure, message);
                    }
                    else
                    {
                        this.InstallationStatus = InstallStatus.INSTALL_COMPLETED;
                        // Any exit code counts as completed and is reported as Success, so a
                        // failing installer is seen only through InstallExitCode.
                        this.InstallExitCode = installer.ExitCode;

                        var message = string.Format("Installation completed. Error code = {0}.", InstallExitCode);
                        Logger.Default.WriteLine(message);
                        OperationStatusMessage.SendFromNonUiThread(SubOperationType.InstallSoftpaq, LastOperationStatusType.Success, message);

                        // Cleanup runs only when the process exited within the wait.
                        if (Settings.Default.AutoCleanup)
                        {
                            DoAutoCleanup(installCmd);
                        }
                    }

                    installed = true;
                }
            }
            else
            {
                // Reached when the command file does not exist or the hash argument is empty.
                this.InstallationStatus = InstallStatus.INSTALL_SKIPPED_NO_INSTALL_CMD;
                this.InstallExitCode = 3020;
                var message = "Unable to launch '" + installCmd + "'." + "Invalid or not found.";

                Logger.Default.WriteLine(message);
                OperationStatusMessage.SendFromNonUiThread(SubOperationType.InstallSoftpaq, LastOperationStatusType.Failure, message);
            }

            return installed;
        }

        /// <summary>
        /// Deletes, in this order, the unpack folder, the downloaded file, the &lt;Id&gt;.cva and
        /// &lt;Id&gt;.html files beside it, the installer's folder, and then that folder's parent
        /// if it is now empty. For example, DownloadedPath C:\dl\sp1.exe with Id sp1 removes
        /// C:\dl\sp1.exe, C:\dl\sp1.cva and C:\dl\sp1.html. Any exception is logged and skips the
        /// remaining steps.
        /// </summary>
        private void DoAutoCleanup(string installCmd)
        {
            try
            {
                if (!string.IsNullOrEmpty(UnpackFolderPath))
                {
                    DPBJob.TryDeleteDirectory(UnpackFolderPath);
                }

                // Without a downloaded path the method returns here, so the installer folders are
                // also kept.
                if (string.IsNullOrEmpty(DownloadedPath))
                {
                    return;
                }

                if (File.Exists(DownloadedPath))
                {
                    File.Delete(DownloadedPath);
                }

                var cvaFile = Path.Combine(Path.GetDirectoryName(DownloadedPath), $"{this.Info.Id}.cva");

                if (!string.IsNullOrEmpty(cvaFile) && File.Exists(cvaFile))
                {
                    File.Delete(cvaFile);
                }

                var htmlFile = Path.Combine(Path.GetDirectoryName(DownloadedPath), $"{this.Info.Id}.html");

                if (!string.IsNullOrEmpty(htmlFile) && File.Exists(htmlFile))
                {
                    File.Delete(htmlFile);
                }

                var installedFolder = Path.GetDirectoryName(installCmd);

                DPBJob.TryDeleteDirectory(installedFolder);

                // The parent is removed only if the installer folder's deletion left it empty. If
                // installCmd sits at a root, GetDirectoryName returns null and GetFiles throws,
                // which the catch below logs.
                var parentInstalledFolder = Path.GetDirectoryName(installedFolder);
                var filesInFolder = Directory.GetFiles(parentInstalledFolder);
                var foldersInFolder = Directory.GetDirectories(parentInstalledFolder);

                if (filesInFolder.Length < 1 && foldersInFolder.Length < 1)
                {
                    DPBJob.TryDeleteDirectory(parentInstalledFolder);
                }
            }
            catch (Exception ex)
            {
                Logger.Default.WriteLine("Exception " + ex.Message + " during Autocleanup");
            }
        }

        /// <summary>
        /// The password is stored before the downloader runs so that handlers and
        /// SetInstallScriptBIOSParams can read it. Without a downloader, Downloaded is not raised.
        /// </summary>
        public virtual void Download(string downloadFolder, PasswordBIOSAdmin biosAdminPassword, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            this.BIOSAdminPassword = biosAdminPassword;

            if (this.DownloaderFunc != null)
            {
                this.DownloaderFunc(this, downloadFolder, isDownloadAndExtract, webDownloadJob);

                //call event handler
                OnDownloaded(downloadFolder, biosAdminPassword, isDownloadAndExtract);
            }
        }

        public virtual void Report(SolutionsHTMLReport htmlReport)
        {
            if (this.CreateReportFunc != null)
            {
                this.CreateReportFunc(this, htmlReport);
            }
        }

        /// <summary>
        /// Raises Downloaded only when it has subscribers.
        /// </summary>
        public virtual void OnDownloaded(string downloadFolder, PasswordBIOSAdmin biosAdminPassword, bool isDownloadAndExtract)
        {
            this.BIOSAdminPassword = biosAdminPassword;
            if (Downloaded != null)
            {
                this.Downloaded(this, downloadFolder, isDownloadAndExtract);
            }
        }

        public virtual void OnExtracted(string extractedFolder)
        {
            if (Extracted != null)
            {
                this.Extracted(this, extractedFolder);
            }
        }

        /// <summary>
        /// The ref is passed through, so changes made by a handler reach the caller; with several
        /// handlers, each one sees the changes of those before it.
        /// </summary>
        public virtual void OnInstallScriptParams(ref string silentInstall, string unpackFolder)
        {
            if (InstallScriptParams != null)
            {
                InstallScriptParams(this, ref silentInstall, unpackFolder);
            }
        }

        public virtual void OnInstallScriptedCreated(string installScriptPath)
        {
            if (InstallScriptCreated != null)
            {
                this.InstallScriptCreated(this, installScriptPath);
            }
        }

        public bool HasDownloadDelegate { get { return (DownloaderFunc != null); } }
        public bool HasCreateReportDelegate { get { return (CreateReportFunc != null); } }

        /// <summary>
        /// Matches InstallScriptParamsEventHandler so it can be subscribed to InstallScriptParams.
        /// With no password the command is unchanged.
        /// </summary>
        public static void SetInstallScriptBIOSParams(Solution sol, ref string silentInstall, string unpackFolder)
        {
            string filename = string.Empty;

            if (sol.BIOSAdminPassword != null)
            {
                if (!string.IsNullOrEmpty(unpackFolder))
                {
                    // The password is copied into a bin folder under the unpack folder, and the
                    // switch below names only the file.
                    string dir = Path.Combine(unpackFolder, "bin");
                    sol.BIOSAdminPassword.CopyTo(dir);
                }

                // WithoutSPM uses the current password file, Set uses the new one, and any other
                // usage adds no switch.
                if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.WithoutSPM)
                {
                    filename = sol.BIOSAdminPassword.CurrentPwdFileName;
                }
                else if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Set)
                {
                    filename = sol.BIOSAdminPassword.NewPwdFileName;
                }
                else
                {
                    filename = null;
                }

                if (!string.IsNullOrEmpty(filename))
                {
                    // Appended with no space after -p and no quotes. For example, "setup.exe -s"
                    // with file "pwd.bin" becomes "setup.exe -s -ppwd.bin".
                    silentInstall += " -p" + filename;
                }
            }
        }
    }
}
