/*
 * Declares the contract for downloading the SoftPaqs of a set of recommendations into a folder.
 * DownloadSolutions returns a bool and also fills two ref lists, so callers get per-SoftPaq
 * successes and failures as well as the overall result.
 */
using System.Collections.Generic;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;

namespace IXVEVO.ImageAssistant.ImagePal.Interfaces
{
    /// <summary>
    /// Downloads (and extracts or installs) the SoftPaqs of the selected recommendations.
    /// </summary>
    public interface IDownloadSolutionService
    {
        PasswordBIOSAdmin.Usage BiosAdminPasswordUsage { get; set; }
        bool CreateInstallAllScript { get; set; }

        /// <summary>
        /// Only the first five parameters are required. The last three default to HTML-only off, no
        /// BIOS admin password, and moving files.
        /// </summary>
        bool DownloadSolutions(
            Recommendations downloadList,
            string downloadFilepath,
            JobOperation jobOperation,
            ref List<SolutionSoftpaq> successfullyDownloaded,
            ref List<SolutionSoftpaq> failedToDownload,
            bool cvaHtmlOnly = false,
            PasswordBIOSAdmin biosAdminPassword = null,
            bool moveFiles = true);

        void DoCreateInstallAllScript(SolutionSoftpaq[] sols, JobOperation jobOperation, string downloadFolder);

        bool CanDownload();

        bool CreateFolder(string folder);
    }
}
