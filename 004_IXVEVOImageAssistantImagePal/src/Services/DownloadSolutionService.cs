/*
 * Declares an abstract download service that leaves the actual download and the install-all script
 * to subclasses. It also provides two shared checks that callers can run before downloading:
 * internet reachability and creation of the download folder. Each check reports its own failure in
 * a popup with a matching exit code and returns false, so callers only have to test the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;
using IXVEVO.ImageAssistant.ImagePal.Views;
using Strings=IXVEVO.ImageAssistant.ImagePal.Resources.Strings;
using TR=IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Services
{
    public abstract class DownloadSolutionService :
        IDownloadSolutionService
    {
        /// <summary>
        /// Implementations replace both ref lists with their results. DownloadSolutionServiceEx
        /// returns false only when the user cancels, so a true result can still come with failed
        /// items.
        /// </summary>
        public abstract bool DownloadSolutions
        (
            Recommendations downloadList,
            string downloadFilepath,
            JobOperation jobOperation,
            ref List<SolutionSoftpaq> successfullyDownloaded,
            ref List<SolutionSoftpaq> failedToDownload,
            bool cvaHtmlOnly = false,
            PasswordBIOSAdmin biosAdminPassword = null,
            bool moveFiles = true
        );

        public abstract void DoCreateInstallAllScript(
            SolutionSoftpaq[] sols,
            JobOperation jobOperation,
            string downloadFolder);

        public PasswordBIOSAdmin.Usage BiosAdminPasswordUsage { get; set; }
        public bool CreateInstallAllScript { get; set; }

        /// <summary>
        /// Only the proxy URL and port reach the connectivity check. The user, password and domain
        /// arguments are accepted but do not take part in the test shown here.
        /// </summary>
        public bool CanDownload 
        (
            string proxyUrl, 
            uint proxyPort, 
            string proxyUsername = null, 
            string proxyPassword = null, 
            string proxyDomain = null
        )
        {
            bool ret = true;

            // When no connection is found, the popup is shown before returning false, so the
            // caller should not show its own message as well.
            if (!WebDownloadJob.HasInternetConnection(proxyUrl, proxyPort))
            {
                ret = false;
                PopupMsg.Show(
                    Strings.ERR_INTERNET_CONNECTION_REQUIRED,
                    Strings.DOWNLOAD_SOLUTIONS,
                    MessageBoxButton.OK, 
                    MessageBoxImage.Asterisk,
                    TR.ExitCodeType.NoInternetConnection);
            }
            return ret;
        }

        /// <summary>
        /// Runs the same check with the proxy values saved in the application settings.
        /// </summary>
        public bool CanDownload()
        {
            return CanDownload (
                Properties.Settings.Default.ProxyURL,
                Properties.Settings.Default.ProxyPort,
                Properties.Settings.Default.ProxyUser,
                Properties.Settings.Default.ProxyPassword,
                Properties.Settings.Default.ProxyDomain);
        }

        /// <summary>
        /// Directory.CreateDirectory also succeeds when the folder already exists. Any exception it
        /// throws, such as a bad path or missing rights, turns into a popup that includes the
        /// exception message and a false result.
        /// </summary>
        public bool CreateFolder(string downloadFolder)
        {
            bool ok = true;
            try
            {
                Directory.CreateDirectory(downloadFolder);
            }
            catch (Exception ex)
            {
                PopupMsg.Show(
                    string.Format(Strings.ERR_CREATE_DOWNLOAD_FOLDER_FMT, ex.Message),
                    Strings.DOWNLOAD_SOLUTIONS,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand,
                    TR.ExitCodeType.FailedToCreateDownloadFolder);
                ok = false;
            }

            return ok;
        }
    }
}
