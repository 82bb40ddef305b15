/*
 * Obtains the BIOS Configuration Utility executables (32- and 64-bit) and copies them where
 * needed, through a lazily created singleton. DownloadAndExtractBCU resolves a softpaq URL, first
 * by parsing a versions HTML table fetched from a knowledge-base URL, then from a direct
 * knowledge-base entry, and finally from a fixed URL. It then downloads and extracts the softpaq
 * into a tools subfolder. LastError and the resolved URL are shared state on the instance: helpers
 * set LastError, and later steps check it to decide whether to continue. CopyTo reads the folder
 * that DownloadAndExtractBCU recorded, so it must run after that call.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public sealed class BIOSConfigUtility
    {
        /// <summary>
        /// volatile makes a fully constructed instance visible to threads that read it outside the
        /// lock in the double-checked Instance getter.
        /// </summary>
        private static volatile BIOSConfigUtility instance;
        private static object syncRoot = new object();
        private const string DOWNLOAD_SUBFOLDER = @"BCUTools";
        public  const string BCU_TOOL = @"BIOSConfigUtility.exe";
        public  const string BCU_TOOL_64 = @"BIOSConfigUtility64.exe";
        public  const string BCU_REPSET_HEADER = @"BIOSConfig 1.0";

        private BIOSConfigUtility() { }

        public static BIOSConfigUtility Instance {
            get {
                // The outer null check skips the lock once the instance exists; the inner check
                // stops two threads that both passed the outer check from each creating one.
                if (instance == null) {
                    lock (syncRoot) {
                        if (instance == null) {
                            instance = new BIOSConfigUtility();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Cached across calls on the singleton, so the URL lookup happens once per process unless
        /// it is left empty.
        /// </summary>
        private string LatestBCUSoftpaqUrl { get; set; }
        /// <summary>
        /// Set by DownloadAndExtractBCU and read by CopyTo and extraction; it stays null until the
        /// first download call.
        /// </summary>
        private string DownloadFolder { get; set; }

        /// <summary>
        /// An empty string means the last public call succeeded; each public method resets it at
        /// the start and returns it.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Download and extract BCU tools to the download folder
        /// </summary>
        /// <param name="downloadFolder">Folder where BCU tools are downloaded and extracted to</param>
        /// <param name="webDownloadJob">WebDownloadJob used to help download the file</param>
        /// <returns></returns>
        public string DownloadAndExtractBCU(string downloadFolder, WebDownloadJob webDownloadJob) {
            LastError = string.Empty;
            // CreateDirectory returns the existing directory if it is already there, so repeated
            // calls reuse the same tools folder.
            var bcuToolDownloadDir = Directory.CreateDirectory(Path.Combine(downloadFolder, DOWNLOAD_SUBFOLDER));
            DownloadFolder = bcuToolDownloadDir.FullName;

            // The existence check and download run under one lock, so concurrent callers cannot
            // both find the tools missing and download them at the same time.
            lock (DOWNLOAD_SUBFOLDER) {
                // A download happens if either executable is missing; when both exist the method
                // returns an empty LastError without network access.
                if (!File.Exists(Path.Combine(bcuToolDownloadDir.FullName, BCU_TOOL)) ||
                    !File.Exists(Path.Combine(bcuToolDownloadDir.FullName, BCU_TOOL_64))) {
                        if (string.IsNullOrEmpty(LatestBCUSoftpaqUrl)) {
                            GetLatestBCUSoftpaqURL(webDownloadJob);
                        }
                        // GetLatestBCUSoftpaqURL always ends with a non-empty URL because of its
                        // fixed fallback, so this branch is taken whenever the lookup ran.
                        if (!string.IsNullOrEmpty(LatestBCUSoftpaqUrl)) {
                            // The local file name is the last segment of the URL, and
                            // ExtractBCUTool rebuilds the same path, so the two must stay in sync.
                            using (FileStream writer = new FileStream(Path.Combine(DownloadFolder, Path.GetFileName(LatestBCUSoftpaqUrl)), FileMode.Create)) {
                                if (!webDownloadJob.Download(LatestBCUSoftpaqUrl, writer, WebDownloadJob.DOWNLOAD_PROGRESS_COUNT)) {
                                    LastError = $"Failed to download BCU softpaq '{LatestBCUSoftpaqUrl}'.";
                                    Logger.Default.Error(LastError);
                                }
                            }
                            // Extraction runs only if nothing in this call has set LastError, so a
                            // failed download leaves the partial file in place and skips
                            // extraction.
                            if (LastError == string.Empty) {
                                ExtractBCUTool(DownloadFolder);
                            }
                        }
                    }
            }
            return LastError;
        }

        /// <summary>
        /// Get the latest Softpaq URL
        /// </summary>
        /// <param name="webDownloadJob"></param>
        /// <returns></returns>
        private string GetLatestBCUSoftpaqURL(WebDownloadJob webDownloadJob) {
            string sBCUVersionsHTML = "";
            // Resolution order is versions table, then the "LatestBCUSoftpaq" knowledge-base
            // entry, then the fixed URL; an empty HTML result skips straight to the fixed URL.
            if (string.IsNullOrEmpty(LatestBCUSoftpaqUrl)) {
                sBCUVersionsHTML = DownloadBCUVersionsHTML(webDownloadJob);
                if (!string.IsNullOrEmpty(sBCUVersionsHTML)) {
                    BCUVersionInfo BCUVersions = GetBCUVersionInfo(sBCUVersionsHTML);
                    // A non-empty LastError here can come from the HTML download or from table
                    // parsing; either one switches to the knowledge-base entry.
                    if (string.IsNullOrEmpty(LastError)) {
                        LatestBCUSoftpaqUrl = GetLatestBCUSoftpaq(BCUVersions);
                    } else {
                        // Error trying to retrieve the BCU versions table here from SoftpaqDownload.  Try to find it in the Knowledgebase as a download site.
                        string sLatestBCUUrl = string.Empty;
                        KnowledgeBase.DownloadPathURLMap.TryGetValue("LatestBCUSoftpaq", out sLatestBCUUrl);
                        if (!string.IsNullOrEmpty(sLatestBCUUrl)) {
                            LatestBCUSoftpaqUrl = sLatestBCUUrl;
                            // Clears the error from the failed table lookup so
                            // DownloadAndExtractBCU goes on to the download.
                            LastError = string.Empty;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(LatestBCUSoftpaqUrl)) {
                    // Trimmed because the URL comes from scraped HTML or a map value and becomes
                    // part of the local file name.
                    LatestBCUSoftpaqUrl = LatestBCUSoftpaqUrl.Trim();
                } else {
                    // We tried all the sites and could not find anything.  Use hardcoded fallback to start SCA
                    Logger.Default.WriteLine("Using hardcoded fallback for BCU softpaq URL.");
                    LatestBCUSoftpaqUrl = "https://downloads.example/pub/softpaq/sp78501-79000/sp78701.exe";
                    // Resetting LastError lets the download go ahead even though every lookup
                    // failed.
                    LastError = string.Empty;
                }
            }
            return LatestBCUSoftpaqUrl;
        }

        /// <summary>
        /// Download the HTML representation of the BCU Versions table
        /// </summary>
        /// <param name="webDownloadJob"></param>
        /// <returns></returns>
        private string DownloadBCUVersionsHTML(WebDownloadJob webDownloadJob) {
            string sBCUVersionsHTML = "";
            string BCUVersionsFileURL;
            KnowledgeBase.DownloadPathURLMap.TryGetValue("BCUVersions", out BCUVersionsFileURL);
            if (!string.IsNullOrEmpty(BCUVersionsFileURL)) {
                string tempFile = Path.GetTempFileName();
                using (FileStream writer = new FileStream(tempFile, FileMode.Create)) {
                    // A failed download only records LastError; the temp file is still read below,
                    // and the caller checks LastError.
                    if (!webDownloadJob.Download(BCUVersionsFileURL, writer, WebDownloadJob.DOWNLOAD_PROGRESS_COUNT)) {
                        LastError = $"Failed to download BCU versions web page '{BCUVersionsFileURL}'.";
                        Logger.Default.Error(LastError);
                    }
                }

                // The temp file is read and deleted whether or not the download succeeded, so the
                // returned text may be empty or partial.
                sBCUVersionsHTML = File.ReadAllText(tempFile);
                File.Delete(tempFile);
            } else {
                LastError = $"No path for 'BCUVersions' found in KB";
                Logger.Default.Error(LastError);
            }
            return sBCUVersionsHTML;
        }

        /// <summary>
        /// Get the instance of the BCUVersionInfo and populate it with the input HTML string of the BCU TR Versions table
        /// </summary>
        /// <param name="sBCUVersionsHTML"></param>
        /// <returns></returns>
        private BCUVersionInfo GetBCUVersionInfo(string sBCUVersionsHTML) {
            BCUVersionInfo BCUVersions = null;
            string sBCUVersionsTable = string.Empty;
            // Only the element with id "BCUVersions" is cut out, so the rest of the page does not
            // have to be valid XML.
            int tablestart = sBCUVersionsHTML.IndexOf("<table id=\"BCUVersions\">");
            if (tablestart != -1) {
                // tableend is measured from tablestart. For example, with the table at 100 and
                // "</table>" 50 characters later, 58 characters are taken, ending at the close
                // tag.
                int tableend = sBCUVersionsHTML.Substring(tablestart).IndexOf("</table>");
                if (tableend != -1) {
                    sBCUVersionsTable = sBCUVersionsHTML.Substring(tablestart, tableend + "</table>".Length);
                    if (sBCUVersionsTable != string.Empty) {
                        // The slice is written to a memory stream and rewound to position 0 so
                        // XmlSerializer reads it from the start.
                        MemoryStream tableStream = new MemoryStream();
                        StreamWriter tableStreamWriter = new StreamWriter(tableStream);
                        tableStreamWriter.Write(sBCUVersionsTable);
                        tableStreamWriter.Flush();
                        tableStream.Position = 0;
                        using (tableStream) {
                            try {
                                XmlSerializer deserializer = new XmlSerializer(typeof(BCUVersionInfo));
                                // Deserialization expects a table element with a tbody child
                                // holding tr rows; HTML that is not well-formed XML throws, and
                                // the exception is turned into LastError.
                                BCUVersions = (BCUVersionInfo)deserializer.Deserialize(tableStream);
                            } catch (Exception e) {
                                Logger.Default.Error("Exception deserializing BCU version table.  Message: '" + e.Message + "'  InnerException = '" + e.InnerException + "'");
                                LastError = "Error deserializing BCU version table.";
                            }
                        }
                    }
                } else {
                    LastError = "End table tag not found in HTML.  Something is really messed up.";
                    Logger.Default.Error(LastError);
                }
            } else {
                LastError = "'BCUVersions' table tag id not found in HTML.";
                Logger.Default.Error(LastError);
            }

            return BCUVersions;
        }

        /// <summary>
        /// Iterate through the BCU TR Versions table and return the href for the latest version
        /// </summary>
        /// <param name="BCUVersions"></param>
        /// <returns></returns>
        private string GetLatestBCUSoftpaq(BCUVersionInfo BCUVersions) {
            string sBCULatestSoftpaqURL = string.Empty;
            string sBCULatestVersion = string.Empty;
            // Starts at index 1, so the row at index 0 is never compared.
            for (int i = 1; i < BCUVersions.Body.Rows.Length; i++) {
                BCUTableRow row = BCUVersions.Body.Rows[i];
                // The comparison is strict, so when two rows have equal versions the earlier row's
                // link is kept. If no row wins, an empty string is returned, and the caller then
                // uses the fixed fallback URL.
                if (TRService.Default.CompareVersion(row.version, sBCULatestVersion) > 0) {
                    sBCULatestVersion = row.version;
                    sBCULatestSoftpaqURL = row.softpaqExe.anchorTag.href;
                }
            }
            return sBCULatestSoftpaqURL;
        }

        /// <summary>
        /// Extract the BCU executable and other files from the downloaded softpaq to the download folder
        /// </summary>
        /// <param name="downloadFolder"></param>
        private void ExtractBCUTool(string downloadFolder) {
            var softpaqFile = Path.Combine(downloadFolder, Path.GetFileName(LatestBCUSoftpaqUrl));
            Softpaq spq = new Softpaq(softpaqFile);
            // The softpaq is deleted only after a successful extraction; a failed one leaves the
            // file for inspection.
            if (spq.Extract(downloadFolder)) {
                File.Delete(softpaqFile);
                // Extraction success is not enough: both executables must be present, or the call
                // counts as failed.
                if (!File.Exists(Path.Combine(downloadFolder, BCU_TOOL)) ||
                    !File.Exists(Path.Combine(downloadFolder, BCU_TOOL_64))) {
                    LastError = "Did not find BCU executables in extracted softpaq.";
                    Logger.Default.Error(LastError);
                }
            } else {
                LastError = $"Unable to extract contents from BCU softpaq '{softpaqFile}'";
                Logger.Default.Error(LastError);
            }
        }

        /// <summary>
        /// Copy the BCU tools to another folder
        /// </summary>
        /// <param name="destFolder">Destination folder for the BCU tools</param>
        /// <returns></returns>
        public string CopyTo(string destFolder) {
            // Any exception is caught and turned into LastError. This includes a null
            // DownloadFolder, which makes Path.Combine throw when DownloadAndExtractBCU has not
            // run.
            LastError = "";
            try {
                Directory.CreateDirectory(destFolder);
                // The overwrite flag replaces older copies in the destination.
                File.Copy(Path.Combine(DownloadFolder, BCU_TOOL), Path.Combine(destFolder, BCU_TOOL), true);
                File.Copy(Path.Combine(DownloadFolder, BCU_TOOL_64), Path.Combine(destFolder, BCU_TOOL_64), true);
            } catch (Exception e) {
                LastError = "Exception in CopyTo() method: " + e.Message;
                Logger.Default.Error(LastError);
            }
            return LastError;
        }


        /// <summary>
        /// All five fields share the element name "td", and Order tells XmlSerializer to fill them
        /// from the row's cells by position.
        /// </summary>
        public class BCUTableRow {
            [XmlElement("td", Order = 1)]
            public string version;
            [XmlElement("td", Order = 2)]
            public string softpaq;
            [XmlElement("td", Order = 3)]
            public string date;
            [XmlElement("td", Order = 4)]
            public string osSupported;
            [XmlElement("td", Order = 5)]
            public ATagTableData softpaqExe;
        }

        public class BCUTableBody {
            [XmlElement("tr")]
            public BCUTableRow[] Rows;
        }

        /// <summary>
        /// The root must be a table element, matching the slice cut out in GetBCUVersionInfo.
        /// </summary>
        [XmlRoot("table", IsNullable = false)]
        public class BCUVersionInfo {
            [XmlElement("tbody")]
            public BCUTableBody Body;
        }
    }
}
