/*
 * Downloads the application messages file in the background and hands its text to CustomAppMsg for
 * parsing. A caller builds the job with the application version and calls SetConnectionInfo from
 * the settings before the job starts. The base class then runs DoWork, which either skips the
 * check in offline repository mode or calls DownloadTextFile for HPIAMsg.cab. DownloadTextFile
 * fills the StringBuilder exposed as CustomAppMsgXml, reading a local debug file instead of the
 * network when the debug flags allow it. When the worker ends, RunWorkerCompleted runs the base
 * handling first and then the optional OnCompleted callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;


namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Background job class for getting the application messages file from IXVEVO.com or AWS Server
    /// </summary>
    
    class CheckForUpdates : WebDownloadJob
    {
        #region Constructor / Destructor
        /// <summary>
        /// Passes null as the base argument where other jobs pass a progress window; the version is
        /// kept only so it can go to CustomAppMsg.Parse with the downloaded text.
        /// </summary>
        public CheckForUpdates(string appVersion, WebRequestParam requestParam)
            : base(null)
        {
            AppVersion = appVersion;
            RequestParam = requestParam;
        }
        #endregion

        public string AppVersion
        {
            get;
            private set;
        }
        /// <summary>
        /// Set the connection info (can only be set when the background job is not running)
        /// </summary>
        public void SetConnectionInfo(Properties.Settings settings, bool CheckAWSConnection)
        {
            // The AWS path is chosen when either the UseAWS setting or the caller's
            // CheckAWSConnection flag is true.
            _UseAWS = settings.UseAWS | CheckAWSConnection;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            this.OfflineRepositoryPath = settings.OfflineRepositoryPath;
            this.OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            this.OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            this.OfflineKBRelativePath = settings.OfflineKBRelativePath;
            this.OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            // An empty Instance leaves AWSDir empty, so the FTP and HTTP base URLs are used as
            // they are; an Instance of "test" instead turns each base URL into base + "test/" and
            // sets "test/" as the subdirectory.
            string AWSDir = String.Empty;
            if (!String.IsNullOrEmpty(settings.Instance))
            {
                AWSDir = settings.Instance + "/";
            }

            SetConnectionInfo(settings.OfflineRepositoryPath, AWSDir, settings.FTPURL + AWSDir, settings.HTTPURL2 + AWSDir, settings.FTPUser, settings.FTPPassword, true);
            // The stored proxy password is decrypted here before it is handed to the base class.
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// Exceptions are swallowed so DownloadTextFile can go on; only a file-not-found error code
        /// is logged, and the caller learns of failure through Job.HasWebResponse().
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
                    Logger.Default.HandledException(ex, true);
                }

            }
            return success;
        }

        /// <summary>
        /// Download function for text
        /// </summary>
        private void DownloadTextFile(String filename, out System.Text.StringBuilder outText, object sender, bool hpSign = false)
        {
            // outText is always replaced with a fresh builder, so the caller never receives null;
            // if nothing is read it stays empty and the parse step below is skipped.
            outText = new System.Text.StringBuilder();

            try
            {
                string debugFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HPIAMsg.xml");
                // The local HPIAMsg.xml next to the executable replaces the download only when the
                // Debug and UseLocalRef settings are both on and the file exists.
                if (IXVEVO.ImageAssistant.ImagePal.Properties.Settings.Default.Debug && IXVEVO.ImageAssistant.ImagePal.Properties.Settings.Default.UseLocalRef && File.Exists(debugFile))
                {
                    outText.Append(File.ReadAllText(debugFile));                    
                }
                else
                {
                    // Progress is 10 while connecting and 20 once a response exists; DownloadText
                    // advances it by reference from there, and the end is reported as 100.
                    int progress = 10;
                    Logger.Default.WriteLine(this.Job is DownloadJobAWS ? "Connecting to AWS..." : "Connecting to IXVEVO.com...");
                    ReportProgress(progress, Strings.CONNECTING);

                    Connect(filename);

                    // A missing response is tested before cancellation, so a cancel during a
                    // failed connect is reported only as the not-found error.
                    if (!Job.HasWebResponse())
                    {
                        Logger.Default.WriteLine("Update file not found on IXVEVO.com");
                        this.LastError = Strings.APP_MSG_HPDOTCOM_UPDATEFILE_NOTFOUND;
                    }
                    else if (CancellationPending)
                    {
                        Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                        // Setting Cancel on the stored DoWork arguments is how the cancel reaches
                        // the worker's completion result.
                        this.WorkEventArgs.Cancel = true;
                    }
                    else
                    {
                        progress += 10;
                        ReportProgress(progress, null);

                        using (Stream stm = Job.GetResponseStream())
                        {
                            DownloadText(stm, outText, ref progress, hpSign);
                            Logger.Default.WriteLine("Download completed");
                            ReportProgress(100, Strings.COMPLETED);
                        }
                    }
                }

                // Text from the debug file and from the download both reach this parse; an empty
                // builder skips it.
                if (outText.Length > 0)
                {
                    //Save Custom Application Messages
                    CustomAppMsg.Parse(outText.ToString(), AppVersion);
                    if (CustomAppMsg.HttpUrlDownloads != null)
                    {                            
                        Logger.Default.WriteLine("XML parsing completed.");

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing, is logged and its message kept in
                // LastError instead of leaving the worker.
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
            }
        }

        /// <summary>
        /// Reads UseRepository from Settings.Default directly, not the _useRepository copy taken in
        /// SetConnectionInfo.
        /// </summary>
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // Store the DoWorkEvent so we can access it later
            this.WorkEventArgs = e;

            if (Properties.Settings.Default.UseRepository)
            {
                Logger.Default.WriteLine("Application update check skipped, running in offline mode.");
            }
            else
            {
                DownloadTextFile("HPIAMsg.cab", out _CustomAppMsgXml, sender, true);
            }
        }

        /// <summary>
        /// The base completion handling runs before OnCompleted, which gets the same sender and
        /// completion arguments.
        /// </summary>
        protected override void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            base.RunWorkerCompleted(sender, e);
            if (OnCompleted != null)
            {
                OnCompleted(sender, e);
            }
        }

        /// <summary>
        /// Filled by DownloadTextFile through its out parameter; it stays null when DoWork skips
        /// the check in offline mode.
        /// </summary>
        private System.Text.StringBuilder _CustomAppMsgXml;
        public System.Text.StringBuilder CustomAppMsgXml
        {
            get
            {
                return _CustomAppMsgXml;
            }
        }

        public Dictionary<string, DownloadJobHttp.Info> Items
        {
            get;
            private set;
        }

        public delegate void DownloadCompletedDelegate(object sender, EventArgs e);
        /// <summary>
        /// Optional callback invoked from RunWorkerCompleted; when it is null nobody is notified.
        /// </summary>
        public DownloadCompletedDelegate OnCompleted
        {
            get;
            set;
        }
    }
}
