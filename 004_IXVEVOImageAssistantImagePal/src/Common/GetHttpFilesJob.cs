/*
 * Downloads a set of URLs one after another into in-memory items keyed by URL, reporting progress
 * to an optional progress window. The constructor takes the URLs and, when a window is given,
 * picks up its progress bar and description text. SetConnectionInfo turns off the AWS and FTP
 * paths and passes empty base locations before the job starts. DoWork builds the Items dictionary,
 * connecting to and downloading each URL, recording a per-item error when there is no response and
 * stopping at a cancel. Dispose releases each downloaded item and drops the dictionary.
 */
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// This class is specifically made to fetch multiple files with the URL(first parameter) to FileName mapping.
    /// </summary>
    class GetHttpFilesJob : WebDownloadJob
    {
        public bool isValid { get; private set; }
        /// <summary>
        /// Step size sent with each noninteractive progress message.
        /// </summary>
        private const double NONINTERACTIVE_STEP = 2.0;
        private String[] Urls;

        #region Constructor / Destructor
        public GetHttpFilesJob(ProgressWindow progressWindow, String[] urls)
            : base(progressWindow)
        {            
            isValid = false;
            // A non-null window must be a GetHttpFilesProgressWnd; the cast throws
            // InvalidCastException for any other window type.
            if(_ProgressWindow != null)
            {
                var pWindow = (GetHttpFilesProgressWnd)_ProgressWindow;
                _ProgressBar = pWindow.progressBar;
                _TextBlockDescription = pWindow.Description;
            }            
            Urls = urls;                 
        }

        /// <summary>
        /// Set the connection info (can only be set when the background job is not running)
        /// </summary>
        public void SetConnectionInfo(Settings settings)
        {
            // Both flags are forced off whatever the settings say, and the four location arguments
            // below are empty strings; only the FTP credentials and proxy come from settings.
            _UseAWS = false;
            _UseFTP = false;

            _useRepository = settings.UseRepository;
            this.OfflineRepositoryPath = settings.OfflineRepositoryPath;
            this.OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            this.OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            this.OfflineKBRelativePath = settings.OfflineKBRelativePath;
            this.OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            SetConnectionInfo(String.Empty, String.Empty, String.Empty, String.Empty, settings.FTPUser, settings.FTPPassword, true);
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// Exceptions are swallowed so one failing URL does not stop the loop; DoWork checks
        /// Job.HasWebResponse() to see what happened.
        /// </summary>
        private bool Connect(String filename)
        {
            bool success = false;

            try
            {
                GetAndSetWebResponse(filename);
                success = true;
            }
            catch (Exception ex)
            {
                if (ErrorCode == BackgroundJob.ErrorEnum.ERROR_FILE_NOT_FOUND)
                {
                    // Skip to next file
                    Logger.Default.HandledException(ex, true);
                }

            }
            return success;
        }

        #endregion

        #region Properties

        public Dictionary<string, DownloadJobHttp.Info> Items
        {
            get;
            private set;
        }

        #endregion

        #region Methods + Functions

        /// <summary>
        /// Each DownloadJobHttp.Info in Items is disposed before the base disposal, and Items is
        /// null afterwards; nothing is done again once _Disposed is set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(!_Disposed)
            {
                if(disposing)
                {
                    // Dispose all the memory stream objects (Release memory)
                    if(Items != null)
                    {
                        foreach(DownloadJobHttp.Info item in Items.Values)
                        {
                            item.Dispose();
                        }
                    }
                    Items = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // Store the DoWorkEvent so we can access it later
            this.WorkEventArgs = e;

            try
            {
                int progress = 10;
                Logger.Default.WriteLine("Connecting to IXVEVO.com...");
                ReportProgress(progress, Strings.CONNECTING);
                Utilities.SendNoninteractiveProgressMessage(Resources.Strings.CONNECTING, NONINTERACTIVE_STEP);

                // Create dictionary
                Items = new Dictionary<string, DownloadJobHttp.Info>();
                // Counts down as files are downloaded and feeds the size figure passed to
                // DownloadBin.
                int totalNoOfFiles = Urls.Length;
                foreach(String url in Urls)
                {
                    Connect(url);
                    // An item is created for every URL, failed ones too, so callers can read a
                    // per-URL LastError from Items.
                    DownloadJobHttp.Info item = new DownloadJobHttp.Info() { Content = new DownloadItem() };
                    Items[url] = item;

                    if (!Job.HasWebResponse())
                    {
                        // The job's LastError is copied into the item; a not-found error is also
                        // logged with its URL.
                        item.Content.LastError = LastError;
                        if (ErrorCode == ErrorEnum.ERROR_FILE_NOT_FOUND)
                        {
                            Logger.Default.WriteLine(string.Format("'{0}' not found", url));
                        }
                    }
                    else if (CancellationPending)
                    {
                        Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                        // A cancel ends the whole loop; items already stored stay in Items and
                        // Dispose still frees them.
                        e.Cancel = true;
                        break;
                    }
                    else
                    {
                        // report progress about what we are about to download
                        ReportProgress(progress, url);
                        Utilities.SendNoninteractiveProgressMessage(Resources.Strings.CONNECTING, NONINTERACTIVE_STEP);

                        using (Stream stm = Job.GetResponseStream())
                        {
                            // The post-decrement uses the current count and then lowers it. For
                            // example, the first of 3 files with 900000 bytes at progress 10 gives
                            // 900000 * 3 / 90 = 30000, and totalNoOfFiles becomes 2 for the next
                            // file.
                            DownloadBin(stm, item.Content, (int)((Job.ContentLength() * totalNoOfFiles--) / (100 - progress)), ref progress, false);
                        }
                        // A cancel noticed after a file finishes also stops the loop before the
                        // next URL.
                        if (CancellationPending)
                        {
                            Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                            e.Cancel = true;
                            break;
                        }
                    }
                }
                
                // Reached after a normal end and after a cancel break alike, so a cancelled run
                // still logs completion and reports 100.
                Logger.Default.WriteLine("Download completed");
                ReportProgress(100, Strings.COMPLETED);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and kept in LastError; Items keeps whatever was stored
                // before the failure.
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
            }
        }
    }
}
