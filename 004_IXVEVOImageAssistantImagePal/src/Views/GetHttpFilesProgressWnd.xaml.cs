/*
 * Progress window that downloads a set of HTTP URLs through a GetHttpFilesJob. The ProgressWindow
 * base starts and cancels the job, and the job's results are exposed afterwards through Downloads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Common;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    public partial class GetHttpFilesProgressWnd : ProgressWindow
    {
        public GetHttpFilesProgressWnd(String title, String[] urls)
            : base()
        {
            InitializeComponent();
            Title = Strings.APP_TITLE + " - " + title;

            // Must be assigned here, because the base class starts, cancels and disposes _BGJob
            // but never creates it.
            _BGJob = new Common.GetHttpFilesJob(this, urls);
            // Use application-level settings (don't overwrite them when GUI exits after 
            // background job finishes). 
            ((Common.GetHttpFilesJob)_BGJob).SetConnectionInfo(Properties.Settings.Default);
        }

        protected override void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)

        {
            if (_BGJob.IsBusy)
            {
                // Only changes the label; the base handler then requests cancellation and keeps
                // the window open.
                Description.Text = Strings.CANCELLING_OPERATION;       // Protect against slow connections needing cancellation.     
            }
            base.Window_Closing(sender, e);
        }

        public Dictionary<String, Common.DownloadJobHttp.Info> Downloads
        {
            get 
            {
                // Null only when no job exists; otherwise this is the job's Items dictionary keyed
                // by string.
                if (_BGJob != null)
                    return ((Common.GetHttpFilesJob)_BGJob).Items;
                return null;
            }
        }
    }   // end class
}   // end namespace
