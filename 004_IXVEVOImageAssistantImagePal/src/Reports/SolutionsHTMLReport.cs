/*
 * Writes the solution tables of an HTML report into the file stream given to the constructor, as
 * collapsible cards: an installation-status table, a downloaded table, a failed-download table and
 * a return-code table. Each table method walks the solution list, keeps one row per upper-cased
 * Id, and only writes a row for entries that have a recommendation and at least one component.
 * Components are gathered by ComponentsFromSolution from every entry that shares the Id. The cells
 * of the two main tables come from virtual row-entry hooks that a subclass fills in, using the
 * link, comment and status helpers here. The column headers for those two tables are fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Models;

using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;
using Sols = IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;
using Solution = IXVEVO.ImageAssistant.ImagePal.ViewModels.Solution;
using Strings = IXVEVO.ImageAssistant.ImagePal.Resources.Strings;

namespace IXVEVO.ImageAssistant.ImagePal.Reports
{
    public class SolutionsHTMLReport : ReportHTML
    {
        /// <summary>
        /// Column headers for the downloaded table. When null, SuccessfullyDownloadedSolutions
        /// returns null and writes nothing.
        /// </summary>
        protected string[] fp;

        /// <summary>
        /// Column headers for the installation-status table. When null (the constructor's default),
        /// no installation card is written.
        /// </summary>
        protected string[] fq;

        /// <summary>
        /// Writes the cells of one downloaded-table row between TableRowStart and TableRowEnd. The
        /// base version writes no cells, so a subclass must override it to match fp.
        /// </summary>
        protected virtual void DownloadedSolutionTableRowEntry(int row, ViewModels.SolutionSoftpaq sol,
                                                              string solId, string compsHtml, Sols.JobOperation jobOperation)
        {
        }

        /// <summary>
        /// Writes the cells of one installation row and reports its outcome. The caller counts the
        /// outcomes as failures and reboots. The base version writes no cells and reports every row
        /// as failed with no reboot.
        /// </summary>
        protected virtual void DownloadedAndInstalledSolutionsTableRowEntry(int row, ViewModels.SolutionSoftpaq sol,
                                                              string compsHtml, out bool successful, out bool rebootRequired)
        {
            successful = false;
            rebootRequired = false;
        }


        public SolutionsHTMLReport(FileStream fs, string[] downloadedSolutionsCols, 
            string[] downloadedAndInstalledSolutionsCols = null) : base(fs)
        {
            fp = downloadedSolutionsCols;

            fq = downloadedAndInstalledSolutionsCols;
        }

        /// <summary>
        /// Returns the distinct, non-empty Component names of every entry whose Id equals sol's Id.
        /// Matching is case-sensitive, and the result keeps the order in which names first appear.
        /// Example: entries with Id "sp1" and components "Audio", "Audio", "Video" yield ["Audio",
        /// "Video"]. An empty list makes the callers skip the row.
        /// </summary>
        protected List<string> ComponentsFromSolution(ViewModels.SolutionSoftpaq sol,
                                                      List<ViewModels.SolutionSoftpaq> solutions)
        {
            var comps = new List<string>();
            foreach (var t in solutions)
            {
                if (t.Info.Id == sol.Info.Id && t.TheRecommendation != null &&
                    !string.IsNullOrEmpty(t.TheRecommendation.Component) &&
                    !comps.Contains(t.TheRecommendation.Component))
                {
                    comps.Add(t.TheRecommendation.Component);
                }
            }

            return comps;
        }

        protected string RelativePath(string downloadedFileOrFolderPath)
        {
            // Measures paths from the folder that holds the report file. The cast requires the
            // base stream to be the FileStream passed to the constructor.
            var fi = new FileInfo(((FileStream)BaseStream).Name);
            return RelativePath(fi.Directory.FullName, downloadedFileOrFolderPath);
        }

        /// <summary>
        /// Picks the link target for a solution's name, or null for plain text. A missing
        /// downloaded file gives null. For DownloadOnly the target is the file's path relative to
        /// the report. Otherwise an empty unpack folder gives null. A non-ISO file with an
        /// extension links to the unpack folder path as stored. An ISO or extensionless file keeps
        /// the relative file path.
        /// </summary>
        public string SolutionNameLink(ViewModels.SolutionSoftpaq sol, Sols.JobOperation jobOperation)
        {
            string filePath = null;
            if (File.Exists(sol.DownloadedPath))
            {
                var fi = new FileInfo(sol.DownloadedPath);
                filePath = RelativePath(fi.FullName);
                if (jobOperation != Sols.JobOperation.DownloadOnly)
                {
                    var isoType = sol.DownloadedPath.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
                    if (string.IsNullOrEmpty(sol.UnpackFolderPath))
                    {
                        // unpack failed
                        filePath = null;
                    }
                    else if (!isoType && !string.IsNullOrEmpty(fi.Extension))
                    {
                        filePath = sol.UnpackFolderPath;
                    }
                }
            }
            return filePath;
        }

        /// <summary>
        /// Picks the release-notes link, starting from the online URL. If the downloaded file
        /// exists, the link becomes a sibling .html file with the same base name; for example
        /// "sp123.exe" gives "sp123.html", relative to the report, and that file's existence is not
        /// checked. When the package was extracted into an unpack folder, the link uses the copy in
        /// that folder instead, or null if it is absent.
        /// </summary>
        public string LocalReleaseNotesLink(ViewModels.SolutionSoftpaq sol)
        {
            var url = sol.Info.ReleaseNotesUrl;
            if (File.Exists(sol.DownloadedPath))
            {
                var fi = new FileInfo(sol.DownloadedPath);
                var rnName = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + ".html";
                url = RelativePath(Path.Combine(fi.DirectoryName, rnName));
                if (sol.SoftpaqExtracted && !string.IsNullOrEmpty(sol.UnpackFolderPath))
                {
                    url = Path.Combine(sol.UnpackFolderPath, rnName);
                    if (!File.Exists(url))
                    {
                        url = null;
                    }
                }
            }

            return url;
        }

        /// <summary>
        /// Builds the Comments cell for the downloaded table; the first matching case wins. A
        /// missing CVA shows a warning even for DownloadOnly. For other operations, a failed
        /// extraction, and then an install script that was required but produced no MD5, show
        /// errors. Otherwise the cell shows the HTML-encoded dependency text, or is empty.
        /// </summary>
        public string Comments(ViewModels.SolutionSoftpaq sol, Sols.JobOperation jobOperation)
        {
            string res = string.Empty;
            if (!sol.CVADownloaded)
            {
                res = string.Format(COMMENT_STATUS_FMT, ITEM_WARNING, HttpUtility.HtmlEncode(Strings.CVA_NOT_AVAILABLE));
            }
            else if (jobOperation != Sols.JobOperation.DownloadOnly && !sol.SoftpaqExtracted)
            {
                res = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, HttpUtility.HtmlEncode(Strings.FAILED_TO_FILES_FROM_SOFTPAQ));
            }
            else if (jobOperation != Sols.JobOperation.DownloadOnly && string.IsNullOrEmpty(sol.InstallCmdMD5) && sol.CreateInstallScript)
            {
                res = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, HttpUtility.HtmlEncode(Strings.ERR_INSTALL_CMD_CREATE_FAILED));
            }
            else if (!string.IsNullOrEmpty(sol.CVASoftwareDependencies))
            {
                res = HttpUtility.HtmlEncode(sol.CVASoftwareDependencies);
            }

            return res;
        }

        /// <summary>
        /// Builds the pass or fail marker for an installation row. Only a completed install can
        /// pass, and a reboot requirement is reported as a pass with more info, taking precedence
        /// over the successful flag. Every other status is a failure. The message strings are
        /// inserted without HTML encoding.
        /// </summary>
        protected string Comments(ViewModels.SolutionSoftpaq sol, bool successful, bool rebootRequired)
        {
            string res;
            if (sol.InstallationStatus == ViewModels.Solution.InstallStatus.INSTALL_COMPLETED)
            {
                if (rebootRequired)
                {
                    res = string.Format(COMMENT_STATUS_FMT, ITEM_GOOD, Strings.INSTALL_STATUS_PASS_MORE_INFO);
                }
                else if (successful)
                {
                    res = string.Format(COMMENT_STATUS_FMT, ITEM_GOOD, Strings.INSTALL_STATUS_PASS);
                }
                else
                {
                    res = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, Strings.INSTALL_STATUS_FAIL);
                }
            }
            else
            {
                res = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, Strings.INSTALL_STATUS_FAIL);
            }

            return res;
        }

        /// <summary>
        /// Builds the detail text for an installation row from the install status. Unknown status
        /// and unlisted statuses give an empty string. For a completed install the result depends
        /// on the return-code string: blank gives empty, a reboot gives the reboot message, success
        /// gives SPACE, and anything else shows the encoded return-code text.
        /// </summary>
        protected string InstallationStatus(ViewModels.SolutionSoftpaq sol,
                                            string installRetCodeString,
                                            bool successful,
                                            bool rebootRequired)
        {
            string res = string.Empty;
            if (sol.InstallationStatus != ViewModels.Solution.InstallStatus.INSTALL_UNKNOWN)
            {
                if (sol.InstallationStatus == ViewModels.Solution.InstallStatus.INSTALL_PREREQ_NOT_MET)
                {
                    res = string.Format(HttpUtility.HtmlEncode(Strings.ERR_INSTALL_PREREQ_NOT_MET));
                }
                else if (sol.InstallationStatus == ViewModels.Solution.InstallStatus.INSTALL_SKIPPED_NO_INSTALL_CMD)
                {
                    res = string.Format(HttpUtility.HtmlEncode(Strings.ERR_INSTALL_CMD_CREATE_FAILED));
                }
                else if (sol.InstallationStatus == ViewModels.Solution.InstallStatus.INSTALL_SILENT_INSTALL_NOT_SUPPORTED)
                {
                    res = string.Format(HttpUtility.HtmlEncode(Strings.ERR_SOFTPAQ_INSTALLATION_NOT_SUPPORTED));
                }
                else if (sol.InstallationStatus == ViewModels.Solution.InstallStatus.INSTALL_TIMED_OUT)
                {
                    res = string.Format(HttpUtility.HtmlEncode(Strings.ERR_SOFTPAQ_INSTALLATION_TIMED_OUT));
                }
                else if (sol.InstallationStatus == ViewModels.Solution.InstallStatus.INSTALL_COMPLETED)
                {
                    if (!string.IsNullOrWhiteSpace(installRetCodeString))
                    {
                        if (rebootRequired)
                        {
                            res = string.Format(HttpUtility.HtmlEncode(Strings.INSTALL_STATUS_PASS_REBOOT_REQUIRED));
                        }
                        else if (successful)
                        {
                            res = SPACE;
                        }
                        else
                        {
                            res = string.Format(HttpUtility.HtmlEncode(installRetCodeString));
                        }
                    }
                }
                else if (sol.InstallationStatus == ViewModels.Solution.InstallStatus.INSTALL_SKIPPED_BEAM_ENABLED)
                {
                    res = string.Format(HttpUtility.HtmlEncode(Strings.INSTALL_SKIPPED_BEAM_ENABLED));
                }
            }

            return res;
        }

        /// <summary>
        /// Writes the installation-status card and returns the entries that got a row, or null if
        /// none did. numFailed and numRebootRequired count the rows reported as failed or needing a
        /// reboot. Entries with unknown install status are skipped. The counters stay zero when the
        /// list is empty or fq is null.
        /// </summary>
        public ViewModels.SolutionSoftpaq[] SuccessfullyDownloadedAndInstalledSolutions(List<ViewModels.SolutionSoftpaq> solutions,
                                                                                        out int numFailed,
                                                                                        out int numRebootRequired)
        {
            numFailed = 0;
            numRebootRequired = 0;
            if (solutions.Count <= 0 || fq == null)
            {
                return null;
            }

            StartCard(Strings.INSTALLATION_STATUS, string.Empty, collapsed: true, headerTableRow: true);

            StartTable(fq);
            var solutionIDs = new List<string>();
            var successfullyDownloaded = new List<ViewModels.SolutionSoftpaq>();
            int row = 0;
            // Orders by install sequence, highest first. Entries without a recommendation give
            // null and sort last. Because of this order, the first entry seen for each Id is the
            // one whose row is kept.
            foreach (var sol in solutions.OrderByDescending(i => i.TheRecommendation?.InstallSequence))
            {
                // Ids are compared upper-cased, so "sp1" and "SP1" produce a single row.
                if (!string.IsNullOrEmpty(sol.Info.Id) && sol.InstallationStatus != ViewModels.Solution.InstallStatus.INSTALL_UNKNOWN && !solutionIDs.Contains(sol.Info.Id.ToUpper()))
                {
                    bool successful;
                    bool rebootRequired;
                    var comps = ComponentsFromSolution(sol, solutions);
                    var compsHtml = new StringBuilder();
                    foreach (string comp in comps)
                    {
                        if (compsHtml.Length > 0)
                        {
                            compsHtml.Append(NEW_LINE);
                        }
                        compsHtml.Append(HttpUtility.HtmlEncode(comp));
                    }

                    if (compsHtml.Length > 0 && sol.TheRecommendation != null)
                    {
                        var solId = string.IsNullOrEmpty(sol.TheRecommendation.ReferenceVersion) ?
                           sol.Info.Version : sol.TheRecommendation.ReferenceVersion;
                        TableRowStart(ref row);
                        // The hook writes the cells and also sets the two outcome flags that drive
                        // the counters below.
                        DownloadedAndInstalledSolutionsTableRowEntry(row, sol, compsHtml.ToString(), out successful, out rebootRequired);
                        TableRowEnd();
                        if (!successful)
                        {
                            ++numFailed;
                        }
                        if (rebootRequired)
                        {
                            ++numRebootRequired;
                        }
                        // The Id is recorded only after a row was written. A later entry with the
                        // same Id can still produce a row if this one had no components.
                        solutionIDs.Add(sol.Info.Id.ToUpper());
                        successfullyDownloaded.Add(sol);
                    }
                }
            }

            EndTable();
            EndCard();

            if (successfullyDownloaded.Count > 0)
            {
                return successfullyDownloaded.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Lets non-Softpaq entries, and entries with their own report delegate, render themselves
        /// into this report. It then removes every entry sharing their Id from the caller's list,
        /// so later tables built from that list leave them out.
        /// </summary>
        public virtual void DownloadedCustomSolutions(List<ViewModels.SolutionSoftpaq> successfullyDownloaded)
        {
            if (successfullyDownloaded.Count <= 0)
            {
                return;
            }

            // Custom solutions
            var analysedCustoms = new List<ViewModels.SolutionSoftpaq>();
            foreach (var sol in successfullyDownloaded)
            {
                if (sol.Type != ViewModels.Solution.SolutionType.Softpaq || sol.HasCreateReportDelegate)
                {
                    sol.Report(this);
                    analysedCustoms.Add(sol);
                }
            }

            // Removal happens after the first loop because changing a list while enumerating it
            // with foreach throws.
            foreach (var sol in analysedCustoms)
            {
                successfullyDownloaded.RemoveAll(b => b.Info.Id == sol.Info.Id);
            }
        }

        // returns successfully retrieved Solutions
        public virtual ViewModels.SolutionSoftpaq[] SuccessfullyDownloadedSolutions(List<ViewModels.SolutionSoftpaq> solutions,
                                                                        Sols.JobOperation jobOperation)
        {
            if (solutions.Count <= 0 || fp == null)
            {
                return null;
            }

            // For DownloadAndInstall the installation card is written first, and an exit is
            // requested with an install-failed code if any row failed. A reboot-required code is
            // used only when nothing failed.
            if (jobOperation == Sols.JobOperation.DownloadAndInstall)
            {
                int numfailed;
                int numReboot;
                SuccessfullyDownloadedAndInstalledSolutions(solutions, out numfailed, out numReboot);
                if (numfailed > 0)
                {
                    PopupMsg.ExitApp(TR.ExitCodeType.InstallFailed);
                }
                else if (numReboot > 0)
                {
                    PopupMsg.ExitApp(TR.ExitCodeType.InstallRebootRequired);
                }
            }

            // The header-row flag is off when the installation card was written just before.
            StartCard(Strings.SUCCESSFULLY_DOWNLOADED, string.Empty, collapsed: true, headerTableRow: jobOperation != Sols.JobOperation.DownloadAndInstall);

            StartTable(fp);
            var solutionIDs = new List<string>();
            var successfullyDownloaded = new List<ViewModels.SolutionSoftpaq>();
            int row = 0;
            foreach (var sol in solutions.OrderByDescending(i => i.TheRecommendation?.InstallSequence))
            {
                // Same Id rules as the installation table: entries are upper-cased, the first by
                // sequence wins, and rows need a recommendation and a component.
                if (!string.IsNullOrEmpty(sol.Info.Id) && !solutionIDs.Contains(sol.Info.Id.ToUpper()))
                {
                    var comps = ComponentsFromSolution(sol, solutions);
                    var compsHtml = new StringBuilder();
                    foreach (string comp in comps)
                    {
                        if (compsHtml.Length > 0)
                        {
                            compsHtml.Append(NEW_LINE);
                        }
                        compsHtml.Append(HttpUtility.HtmlEncode(comp));
                    }

                    if (compsHtml.Length > 0 && sol.TheRecommendation != null)
                    {
                        var solId = sol.Info.Id.ToUpper();
                        TableRowStart(ref row);
                        // solId here is the upper-cased Id, and the subclass shows it as the
                        // release-notes link text.
                        DownloadedSolutionTableRowEntry(row, sol, solId, compsHtml.ToString(), jobOperation);
                        TableRowEnd();
                        solutionIDs.Add(solId);
                        successfullyDownloaded.Add(sol);
                    }
                }
            }

            EndTable();
            EndCard();

            if (successfullyDownloaded.Count > 0)
            {
                return successfullyDownloaded.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Writes the failed-download card with fixed columns in the input order, with no sorting.
        /// The details cell shows the URI error message first. If there is none, it shows the
        /// corrupted-package message when the signature check flag is false. Otherwise the cell is
        /// empty.
        /// </summary>
        public void FailedDownloadedSolutions(List<ViewModels.SolutionSoftpaq> solutions)
        {
            if (solutions.Count <= 0)
            {
                return;
            }

            StartCard(Strings.FAILED_TO_DOWNLOAD, string.Empty, collapsed: true, headerTableRow: true, cardType: ITEM_ERROR);
            StartTable(new[] { Strings.SOLUTION, Strings.COMPONENT, Strings.LIST_HDR_VERSION, Strings.LIST_HDR_DETAILS });

            var solutionIDs = new List<string>();
            int row = 0;
            foreach (var sol in solutions)
            {
                if (!string.IsNullOrEmpty(sol.Info.Id) && !solutionIDs.Contains(sol.Info.Id.ToUpper()))
                {

                    var comps = ComponentsFromSolution(sol, solutions);
                    var compsHtml = new StringBuilder();
                    foreach (string comp in comps)
                    {
                        if (compsHtml.Length > 0)
                        {
                            compsHtml.Append(NEW_LINE);
                        }
                        compsHtml.Append(HttpUtility.HtmlEncode(comp));
                    }

                    if (compsHtml.Length > 0 && sol.TheRecommendation != null)
                    {
                        var solId = sol.Info.Id.ToUpper();
                        var solVersion = sol.TheRecommendation.ReferenceVersion;
                        var result = string.Empty;
                        // Falls back to the Info version when the recommendation has no reference
                        // version.
                        if (string.IsNullOrEmpty(solVersion))
                        {
                            solVersion = sol.Info.Version;
                        }
                        TableRowStart(ref row);
                        TableCellStart(sol.Info.Name);
                        WriteNewLine();
                        WriteLink(sol.Info.Id.ToUpper(), sol.Info.ReleaseNotesUrl, true);
                        TableCellEnd();
                        TableCell(compsHtml.ToString());
                        TableCell(solVersion, middle: true);
                        if (!string.IsNullOrEmpty(sol.FailedURIErrMessage))
                        {
                            result = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, HttpUtility.HtmlEncode(sol.FailedURIErrMessage));
                        }
                        else if (!sol.HPSign)
                        {
                            // The downloaded SoftPaq sign verify failed.
                            result = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, HttpUtility.HtmlEncode(Strings.ERR_CORRUPTED_SOFTPAQ));
                        }
                        TableCell(result);
                        TableRowEnd();
                        solutionIDs.Add(solId);
                    }
                }
            }

            EndTable();
            EndCard();
        }

        /// <summary>
        /// Writes a card listing each Softpaq's CVA return codes, one per line, with the Id linked
        /// to the local release notes. Entries of other types are skipped, and the code cell is
        /// empty when there are no codes.
        /// </summary>
        public void DownloadedSolutionsReturnCodes(List<ViewModels.SolutionSoftpaq> solutions)
        {
            if (solutions.Count <= 0)
            {
                return;
            }

            StartCard(Strings.SOFTPAQ_ERROR_CODE, string.Empty, collapsed: true, headerTableRow: false);
            StartTable(new[] { Strings.SOLUTION, Strings.LIST_HDR_ERROR_CODE });

            var solutionIDs = new List<string>();
            int row = 0;
            foreach (var sol in solutions)
            {
                if (!string.IsNullOrEmpty(sol.Info.Id) && !solutionIDs.Contains(sol.Info.Id.ToUpper()) &&
                    sol.Type == ViewModels.Solution.SolutionType.Softpaq)
                {

                    var comps = ComponentsFromSolution(sol, solutions);
                    var compsHtml = new StringBuilder();
                    foreach (string comp in comps)
                    {
                        if (compsHtml.Length > 0)
                        {
                            compsHtml.Append(NEW_LINE);
                        }
                        compsHtml.Append(HttpUtility.HtmlEncode(comp));
                    }

                    if (compsHtml.Length > 0 && sol.TheRecommendation != null)
                    {
                        var solId = sol.Info.Id.ToUpper();
                        var errorCode = new StringBuilder();
                        if (sol.CVAReturnCodes != null && sol.CVAReturnCodes.Length != 0)
                        {
                            foreach (var code in sol.CVAReturnCodes)
                            {
                                if (errorCode.Length > 0)
                                {
                                    errorCode.Append(NEW_LINE);
                                }
                                errorCode.Append(code);
                            }
                        }
                        TableRowStart(ref row);
                        TableCellStart(sol.Info.Name);
                        WriteNewLine();
                        WriteLink(sol.Info.Id.ToUpper(), LocalReleaseNotesLink(sol));
                        TableCellEnd();
                        TableCell(errorCode.ToString());
                        TableRowEnd();
                        solutionIDs.Add(solId);
                    }
                }
            }

            EndTable();
            EndCard();
        }
    }
}
