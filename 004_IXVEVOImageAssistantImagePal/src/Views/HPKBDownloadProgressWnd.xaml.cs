using System.IO;
using System.ComponentModel;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for HPKBDownloadProgressWnd.xaml
    /// </summary>
    public partial class HPKBDownloadProgressWnd
    {
        /// <summary>
        /// If we're downloading the platform-specific KB data
        /// </summary>
        public bool DownloadPlatformSpecificKB { get; private set; }
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="title"></param>
        /// <param name="imageRefKey"></param>
        /// <param name="downloadPlatformSpecificKB"></param>
        public HPKBDownloadProgressWnd(string title, TR.TRKey imageRefKey, bool downloadPlatformSpecificKB = false)
        {
            InitializeComponent();

            this.Title = $"{ImagePal.Resources.Strings.APP_TITLE} - {title}";
            DownloadPlatformSpecificKB = downloadPlatformSpecificKB;
            // The flag is stored before the job is built because ShowDialog reads it to decide
            // whether to open the window at all.
            _BGJob = new HPKBDownloadJob(this, imageRefKey, downloadPlatformSpecificKB);
            ((HPKBDownloadJob) _BGJob).SetConnectionInfo(Settings.Default);
        }

        protected override void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this._BGJob.IsBusy)
                Description.Text = ImagePal.Resources.Strings.CANCELLING_OPERATION;
            base.Window_Closing(sender, e);
        }

        /// <summary>
        /// Download the files or terminate if we've already done this once
        /// </summary>
        public new void ShowDialog()
        {
            // The window opens only for platform-specific data or while the common KB is not yet
            // downloaded; otherwise nothing is shown. Because of "new", a call through a Window
            // reference skips this check.
            if(DownloadPlatformSpecificKB || !HPKBDownloadJob.IsCommonKBDownloaded)
                base.ShowDialog();
        }

        public MemoryStream CommonKB => ((HPKBDownloadJob)_BGJob).CommonKB;

        public MemoryStream PlatformSpecificKB => ((HPKBDownloadJob)_BGJob).PlatformSpecificKB;
    }
}
