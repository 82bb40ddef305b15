/*
 * Fills in the row hooks of the solutions report with concrete cells, and supplies the column
 * headers for both tables at construction. The downloaded row writes eleven cells and the
 * installation row writes seven, one for each header in the matching array. Both rows show a
 * sequence number, a linked name with the Id linking to the release notes, the components, a
 * version, and a UWP install-notes link only for UWP content. The installation row gets its
 * outcome from Softpaq.InstallReturnCodeString and passes those flags back to the caller's
 * counters.
 */
using System;
using System.IO;

using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Models;
using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;
using Sols = IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;
using Solution = IXVEVO.ImageAssistant.ImagePal.ViewModels.Solution;
using Strings = IXVEVO.ImageAssistant.ImagePal.Resources.Strings;


namespace IXVEVO.ImageAssistant.ImagePal.Reports
{
    public class SolutionsHTMLReportAnalysis : SolutionsHTMLReport
    {
        /// <summary>
        /// Eleven headers. The order must match the cells written by
        /// DownloadedSolutionTableRowEntry.
        /// </summary>
        private static readonly string[] DownloadedSolutionsCols =
        {
            Strings.SEQUENCE, Strings.SOLUTION, Strings.COMPONENT, Strings.LIST_HDR_VERSION,
            Strings.LIST_HDR_RELEASE_TYPE, Strings.LIST_HDR_SSM_COMPLIANT, Strings.LIST_HDR_DPB_COMPLIANT,
            Strings.APP_TYPE_UWP, Strings.LIST_HDR_SILENT_INSTALL, Strings.LIST_HDR_COMMENTS,
            Strings.LIST_HDR_INSTALL_NOTES
        };

        /// <summary>
        /// Seven headers. The order must match the cells written by
        /// DownloadedAndInstalledSolutionsTableRowEntry.
        /// </summary>
        private static readonly string[] DownloadedAndInstalledSolutionsCols =
        {
            Strings.SEQUENCE, Strings.SOLUTION, Strings.COMPONENT, Strings.LIST_HDR_VERSION,
            Strings.LIST_HDR_INSTALLATION_STATUS, Strings.LIST_HDR_COMMENTS, Strings.LIST_HDR_INSTALL_NOTES
        };

        public SolutionsHTMLReportAnalysis(FileStream fs)
            : base(fs, DownloadedSolutionsCols, DownloadedAndInstalledSolutionsCols)
        {
        }

        protected override void DownloadedSolutionTableRowEntry(int row, ViewModels.SolutionSoftpaq sol,
                                                              string solId, string compsHtml, Sols.JobOperation jobOperation)
        {
            // The callers only invoke this when TheRecommendation is non-null.
            var solVersion = sol.TheRecommendation.ReferenceVersion;
            if (string.IsNullOrEmpty(solVersion))
            {
                solVersion = sol.Info.Version;
            }
            var solLink = SolutionNameLink(sol, jobOperation);

            TableCell(row.ToString(), middle: true);
            // With no link target, the name is written as plain cell text. Otherwise the cell
            // starts empty and the name is written as a link.
            if (solLink == null)
            {
                TableCellStart(sol.Info.Name);
            }
            else
            {
                TableCellStart(string.Empty);
                WriteLink(sol.Info.Name, solLink);
            }
            WriteNewLine();
            WriteLink(solId, LocalReleaseNotesLink(sol));
            TableCellEnd();
            TableCell(compsHtml);
            TableCell(solVersion, middle: true);
            TableCell(sol.Info.ReleaseType, middle: true);
            TableCell(sol.IsSSMCompliant ? ReportHTML.CHECKMARK : string.Empty, right: true);
            TableCell(sol.IsDPBCompliant ? ReportHTML.CHECKMARK : string.Empty, right: true);
            TableCell(sol.Info.ContentTypes.HasFlag(ViewModels.Solution.ContentType.Uwp) ? ReportHTML.CHECKMARK : string.Empty);
            // A silent-install override takes precedence over the CVA silent-install text. When
            // both are null the cell is empty.
            var installParam = sol.CVASilentInstallOverride == null ?
                (sol.CVASilentInstall == null ? string.Empty : sol.CVASilentInstall) : sol.CVASilentInstallOverride;
            TableCell(installParam, middle: true);
            TableCell(Comments(sol, jobOperation));
            if (sol.Info.ContentTypes.HasFlag(ViewModels.Solution.ContentType.Uwp))
            {
                TableCellLink(Strings.INSTALL_NOTES_UWP, ViewModels.Solution.UpdateInfo.UwpUrl);
            }
            else
            {
                TableCell(string.Empty, middle: true);
            }
        }

        protected override void DownloadedAndInstalledSolutionsTableRowEntry(int row, ViewModels.SolutionSoftpaq sol,
                                                              string compsHtml, out bool successful, out bool rebootRequired)
        {
            var solVersion = sol.TheRecommendation.ReferenceVersion;
            if (string.IsNullOrEmpty(solVersion))
            {
                solVersion = sol.Info.Version;
            }
            // The target is computed as for an install job, so it points at the unpack folder or a
            // relative file path, or is null when unpacking failed.
            var solLink = SolutionNameLink(sol, Sols.JobOperation.DownloadAndInstall);

            TableCell(row.ToString(), middle: true);
            if (solLink == null)
            {
                TableCellStart(sol.Info.Name);
            }
            else
            {
                TableCellStart(string.Empty);
                WriteLink(sol.Info.Name, solLink);
            }
            WriteNewLine();
            WriteLink(sol.Info.Id.ToUpper(), LocalReleaseNotesLink(sol));
            TableCellEnd();
            TableCell(compsHtml);
            TableCell(solVersion, middle: true);
            // Sets the same successful and rebootRequired flags that feed both status cells and,
            // through the out parameters, the caller's failure and reboot counts.
            var installRetCodeString = Softpaq.InstallReturnCodeString(sol.InstallExitCode, sol.CVAReturnCodes,
                                                                        out successful, out rebootRequired);
            // The fifth cell holds the pass or fail marker and the sixth holds the detail text
            // from InstallationStatus.
            TableCell(Comments(sol, successful, rebootRequired), true);
            TableCell(InstallationStatus(sol, installRetCodeString, successful, rebootRequired));
            if (sol.Info.ContentTypes.HasFlag(ViewModels.Solution.ContentType.Uwp))
            {
                TableCellLink(Strings.INSTALL_NOTES_UWP, ViewModels.Solution.UpdateInfo.UwpUrl);
            }
            else
            {
                TableCell(string.Empty, middle: true);
            }
        }

    }
}
