using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;

using Diags = System.Diagnostics;
using System.Web;

namespace IXVEVO.ImageAssistant.ImagePal.Reports
{
    /// <summary>
    /// Writes the report table for Download Softpaqs, with one row per distinct solution id and
    /// cells in the order of DownloadedSolutionsCols.
    /// </summary>
    public class SolutionsHTMLReportDownloadSoftpaqs : SolutionsHTMLReport
    {
        public SolutionsHTMLReportDownloadSoftpaqs(FileStream fs):
            base(fs, DownloadedSolutionsCols, null)     // SolutionsHTMLReport will create the actual column names
        {
        }

        // NOTE: This routine is for Download Softpaqs only, not for Download and Install, please see the DownloadAndInstall class for the override.
        protected override void DownloadedSolutionTableRowEntry(int row, SolutionSoftpaq sol, string solId, string compsHTML, JobOperation jobOperation)
        {
            // The recommendation's reference version wins. Info.Version is used only when that is
            // null or empty.
            var version = sol.TheRecommendation.ReferenceVersion;
            if (String.IsNullOrEmpty(version))
                version = sol.Info.Version;

            // With no link the name is plain cell text. Otherwise the cell opens empty and the
            // name is written as a link inside it.
            String solLink = SolutionNameLink(sol, jobOperation);
            if (solLink == null)
                TableCellStart(sol.Info.Name, false, true);
            else
            {
                TableCellStart(String.Empty, false, true);
                WriteLink(sol.Info.Name, solLink);
            }
            WriteNewLine();
            var solIdLink = LocalReleaseNotesLink(sol);
            if (solIdLink == null)
                WriteLine(solId);
            else
                // Update HTML report when user selects multiple SoftPaqs
                WriteLink(solId, solIdLink);
            TableCellEnd(false);
            TableCell(compsHTML, false, false);
            TableCell(version, false, true);
            TableCell(sol.Info.ReleaseType, false, true);
            TableCell(sol.Info.SSMCompliant, false, true);
            // A checkmark appears only when ContentTypes includes the Uwp flag. Other solutions
            // get an empty cell.
            TableCell(sol.Info.ContentTypes.HasFlag(Solution.ContentType.Uwp) ? ReportHTML.CHECKMARK : string.Empty, false, false);
            // The override takes precedence over CVASilentInstall, and the cell is empty when both
            // are null.
            TableCell(sol.CVASilentInstallOverride ?? sol.CVASilentInstall ?? string.Empty, false, true);
            // UWP solutions get an install-notes link and all others an empty cell, so every row
            // keeps one cell per header.
            if (sol.Info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
            {
                TableCellStart(string.Empty, false, true);
                WriteLink(Strings.INSTALL_NOTES_UWP, Recommendation.UwpUrl);
                TableCellEnd(false);
            }
            else
                TableCell(string.Empty, false, true);
        }

        // When the Download solution tab executes, it creates a summary of what SoftPaqs were downloaded. The DisplayTheReport function is called to display that summary.
        // SuccessfullyDownloadedSolutions is the function called to generate the HTML data. It outputs the HTML and returns a list of solution ids that were successfully downloaded.
        // HTML Report: Used for "Download and Install"
        // This SuccessfullyDownloadedSolutions function is shared with "Download Only" and "Just Install" for reports
        public override SolutionSoftpaq[] SuccessfullyDownloadedSolutions(List<SolutionSoftpaq> solutions, JobOperation jobOperation)
        {
            // Returns null rather than an empty array when there is nothing to report, so callers
            // must check for null.
            if (solutions.Count <= 0 || DownloadedSolutionsCols == null)
                return null;
            Diags.Debug.Assert(mFS != null);

            if (jobOperation == JobOperation.DownloadAndInstall)
            {
                int nSucceeded, nNeedsReboot;
                SuccessfullyDownloadedAndInstalledSolutions(solutions, out nSucceeded, out nNeedsReboot);
            }
            StartTable(DownloadedSolutionsCols, false);
            var solsDone = new List<string>();
            var recommendationsProcessed = new List<SolutionSoftpaq>();

            int nRow = 0;
            // Rows are written in descending install sequence
            foreach (SolutionSoftpaq sol in solutions.OrderByDescending(i => i.TheRecommendation?.InstallSequence))
            {
                // Solutions without an id get no row.
                if (!String.IsNullOrEmpty(sol.Info.Id))
                {
                    // Ids are compared in upper case, so ids that differ only in case count as one
                    // solution and the first in sort order wins.
                    String solId = sol.Info.Id.ToUpper();
                    if (!solsDone.Contains(solId))    // Have two instances of the same soltuion id come up; but one is 64 versus the other 32
                    {
                        // The components are only used for the HTML report
                        List<string> components = ComponentsFromSolution(sol, solutions);
                        var compsHTML = new StringBuilder();
                        foreach (string comp in components)
                        {
                            // The separator goes only between components, never before the first.
                            if (compsHTML.Length > 0)
                                compsHTML.Append(ReportHTML.NEW_LINE);
                            // Make sure embedded '\n' get handled correctly.
                            compsHTML.Append(HttpUtility.HtmlEncode(comp));
                        }
                        // Html control error CA_payload error in the html reporting.
                        if (compsHTML.Length > 0 && sol.TheRecommendation != null)
                        {
                            TableRowStart(ref nRow);
                            DownloadedSolutionTableRowEntry(nRow, sol, solId, compsHTML.ToString(), jobOperation);
                            TableRowEnd();
                            solsDone.Add(solId);
                            recommendationsProcessed.Add(sol);
                        }
                    }
                }
            }
            EndTable();
            // Null, not an empty array, when no row was written.
            if (recommendationsProcessed.Count > 0)
            {
                return recommendationsProcessed.ToArray();
            }
            return null;
        }

        /// <summary>
        /// The order here must match the cell order in DownloadedSolutionTableRowEntry: eight
        /// headers for eight cells.
        /// </summary>
        private static string[] DownloadedSolutionsCols = { Strings.SOLUTION, Strings.COMPONENT, Strings.LIST_HDR_VERSION, Strings.LIST_HDR_RELEASE_TYPE, Strings.LIST_HDR_SSM_COMPLIANT, Strings.APP_TYPE_UWP, Strings.LIST_HDR_SILENT_INSTALL, Strings.LIST_HDR_INSTALL_NOTES };

    }   // end class
}   // end namespace
