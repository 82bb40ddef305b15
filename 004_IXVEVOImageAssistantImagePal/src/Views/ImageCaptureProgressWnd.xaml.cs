using System.Text;
using System.ComponentModel;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for ImageCaptureProgressWnd.xaml
    /// </summary>
    public partial class ImageCaptureProgressWnd
    {
        /// <summary>
        /// The default constructor
        /// </summary>
        /// <param name="title"></param>
        /// <param name="langId"></param>
        /// <param name="skipBIOSSettings"></param>
        /// <param name="outputFile"></param>
        public ImageCaptureProgressWnd(string title, int langId = 0, bool skipBIOSSettings = false, string outputFile = null)
        {
            InitializeComponent();

            // Unlike the other progress windows, the title is used as given, without the
            // application title in front.
            this.Title = title;
            _BGJob = new ImageCaptureJob(this, langId, skipBIOSSettings, outputFile);
        }

        protected override void Window_Closing(object sender, CancelEventArgs e)
        {
            // While the capture still runs, the status text shows the cancelling message before
            // the base class handles the close.
            if (this._BGJob.IsBusy)
                Description.Text = ImagePal.Resources.Strings.CANCELLING_OPERATION;
            base.Window_Closing(sender, e);
        }

        /// <summary>
        /// the output, or null on failure
        /// </summary>
        public StringBuilder XMLOut => ((ImageCaptureJob) _BGJob).XMLOut;

        /// <summary>
        /// The exit code of the capture job
        /// </summary>
        public int ExitCode => ((ImageCaptureJob)_BGJob).ExitCode;
    }
}
