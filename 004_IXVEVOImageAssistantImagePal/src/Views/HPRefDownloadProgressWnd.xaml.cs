/*
 * Progress window that runs either an HPRefDownloadJob for one image reference key or an
 * HPRefMultiDownloadJob for an array of keys. In both cases the job gets the connection settings
 * in Settings.Default. The job's XML output is exposed as StringBuilder properties, and each
 * property works only with the matching job type.
 */
using System.Text;
using System.ComponentModel;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for HPRefDownloadProgressWnd.xaml
    /// </summary>
    public partial class HPRefDownloadProgressWnd 
    {
        public HPRefDownloadProgressWnd(string title, TR.TRKey imageRefKey, WebRequestParam requestParam)
        {
            InitializeComponent();

            this.Title = $"{ImagePal.Resources.Strings.APP_TITLE} - {title}";
            // A null key creates no job here. The multi-key constructor depends on this: it chains
            // with default(TR.TRKey), so only its own HPRefMultiDownloadJob is created.
            if (imageRefKey != null)
            {
                _BGJob = new HPRefDownloadJob(this, imageRefKey, requestParam);
                ((HPRefDownloadJob)_BGJob).SetConnectionInfo(Settings.Default);
            }
        }

        internal HPRefDownloadProgressWnd(string title, TR.TRKey[] imageRefKeys, WebRequestParam requestParam, HPRefMultiDownloadJob.DownloadCompletedHandler downloadCompletedHandler = null) : this(title, default(TR.TRKey), requestParam )
        {
            // This runs after the chained constructor, so the window title is already set when the
            // multi-key job is created.
            _BGJob = new HPRefMultiDownloadJob(this, imageRefKeys, requestParam, downloadCompletedHandler);
            ((HPRefMultiDownloadJob)_BGJob).SetConnectionInfo(Settings.Default);
        }

        protected override void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this._BGJob.IsBusy)
                Description.Text = ImagePal.Resources.Strings.CANCELLING_OPERATION;
            base.Window_Closing(sender, e);
        }
        /// <summary>
        /// XMLOut and XMLOutCDS cast to HPRefDownloadJob, so they only suit a window built with a
        /// single key. XMLOutList and XMLOutCDSList need the multi-key constructor, or the cast
        /// throws InvalidCastException.
        /// </summary>
        public StringBuilder XMLOut => ((HPRefDownloadJob) _BGJob).XMLOut;
        public StringBuilder[] XMLOutList => ((HPRefMultiDownloadJob)_BGJob).XMLOutList;
        public StringBuilder XMLOutCDS => ((HPRefDownloadJob)_BGJob).XMLOutCDS;
        public StringBuilder[] XMLOutCDSList => ((HPRefMultiDownloadJob)_BGJob).XMLOutCDSList;
    }
}
