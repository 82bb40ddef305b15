/*
 * Progress window that runs a GetSupportedPlatformsJob configured from Settings.Default. It shows
 * a cancelling message if closed while the job is busy, and it exposes the platforms the job
 * collected.
 */
using System.ComponentModel;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Models.SupportedPlatforms;
using IXVEVO.ImageAssistant.ImagePal.Properties;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for GetSupportedPlatformsProgressWnd.xaml
    /// </summary>
    public partial class GetSupportedPlatformsProgressWnd
    {
        public GetSupportedPlatformsProgressWnd(string title)
        {
            InitializeComponent();

            this.Title = $"{ImagePal.Resources.Strings.APP_TITLE} - {title}";
            // The job gets this window as its first argument, and Platforms below casts _BGJob
            // back to this type.
            _BGJob = new GetSupportedPlatformsJob(this);
            ((GetSupportedPlatformsJob) _BGJob).SetConnectionInfo(Settings.Default);
        }

        protected override void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this._BGJob.IsBusy)
                Description.Text = ImagePal.Resources.Strings.CANCELLING_OPERATION;
            base.Window_Closing(sender, e);
        }

        /// <summary>
        /// There is no null check, so this relies on the constructor having set _BGJob.
        /// </summary>
        public Platform[] Platforms => ((GetSupportedPlatformsJob) _BGJob).Platforms;
    }
}
