/*
 * Progress window that builds a GetSolutionJob from the recommendations, download folder, BIOS
 * admin password, job operation and request parameters, and gives that job the connection settings
 * in Settings.Default. Closing the window while the job is busy first shows a cancelling message
 * and then hands over to the base Window_Closing. Afterwards callers read the job's lists of
 * downloaded and failed softpaqs through the two properties, which return null when no job exists.
 */
using System.Collections.Generic;
using System.ComponentModel;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for GetSolutionProgressWnd.xaml
    /// </summary>
    internal partial class GetSolutionProgressWnd
    {
        public GetSolutionProgressWnd(string title, Recommendations recommendations, string downloadFolder, PasswordBIOSAdmin biosAdminPassword, JobOperation jobOperation, WebRequestParam requestParam, bool cvaHTMLOnly = false, bool moveFiles = true)
        {
            InitializeComponent();

            // The title is the application title, a dash, then the caller's title, as in
            // "<APP_TITLE> - Download".
            this.Title = $"{ImagePal.Resources.Strings.APP_TITLE} - {title}";
            // Every later access casts _BGJob back to GetSolutionJob, so the job must stay of this
            // type.
            _BGJob = new GetSolutionJob(this, recommendations, downloadFolder, biosAdminPassword, jobOperation, requestParam, cvaHTMLOnly, moveFiles);
            ((GetSolutionJob) _BGJob).SetConnectionInfo(Settings.Default);
        }

        protected override void Window_Closing(object sender, CancelEventArgs e)
        {
            // Only the label changes here; the base Window_Closing call below decides what happens
            // to the close.
            if (this._BGJob.IsBusy)
                Description.Text = ImagePal.Resources.Strings.CANCELLING_OPERATION;
            base.Window_Closing(sender, e);
        }

        /// <summary>
        /// If success, get a list of successfully downloaded softpaqs
        /// </summary>
        public List<SolutionSoftpaq> SuccessfullyDownloaded => _BGJob != null ? ((GetSolutionJob)_BGJob).SuccessfullyDownloaded : null;

        /// <summary>
        /// If failed, get a list of possible failed softpaqs
        /// </summary>
        public List<SolutionSoftpaq> FailedToDownload => _BGJob != null ? ((GetSolutionJob)_BGJob).FailedToDownload : null;
    }
}
