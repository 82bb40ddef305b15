/*
 * Downloads the supported-platform list, either from the configured remote site or from an offline
 * repository, and parses it into platform records. A caller builds the job with an optional
 * progress window and calls SetConnectionInfo to copy connection and proxy settings into the base
 * download job. It then calls Start, which runs DoWork directly on the calling thread. DoWork asks
 * for the signed or unsigned list file according to the signing setting, streams the text into
 * _outXml and passes it to Parse. Valid and Platforms only reflect a result after Parse succeeds.
 * Failures are logged and stored in LastError rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;

using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using IXVEVO.ImageAssistant.ImagePal.Models;
using System.Windows.Controls;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Supported platforms list Download Task
    /// </summary>
    internal class GetSupportedPlatformsJob : WebDownloadJob
    {
        #region ** Constants
        // Sub-dir name for platformList
        private const string UPDATES_SUBDIR = "ref";
        /// <summary>
        /// Plain XML name, requested when the signing setting is off.
        /// </summary>
        private const string PLATFORM_LIST_FILE = "platformList.xml";
        /// <summary>
        /// Signed package name, requested instead of the XML name when the signing setting is on.
        /// </summary>
        private const string PLATFORM_LIST_FILE_SIGNED = "platformList.cab";
        /// <summary>
        /// Step value sent with every noninteractive progress message this job emits.
        /// </summary>
        private const double NONINTERACTIVE_STEP = 2.0d;
        #endregion

        #region ** Members and Properties
        /// <summary>
        /// Receives the downloaded text. It stays null if DoWork fails or is cancelled before
        /// streaming starts.
        /// </summary>
        private StringBuilder _outXml;

        /// <summary>
        /// Stays null until Parse runs, so Platforms returns null until then.
        /// </summary>
        private SupportedPlatforms _SupportedPlatforms;

        /// <summary>
        /// Only Parse sets this to true. A failed connection, a cancel or an exception leaves it
        /// false.
        /// </summary>
        public bool Valid { get; private set; }
        #endregion

        #region ** Methods
        /// <summary>
        /// constructor
        /// </summary>
        public GetSupportedPlatformsJob(ProgressWindow progressWindow)
            : base(progressWindow)
        {
            Valid = false;
            // The window is cast to GetSupportedPlatformsProgressWnd, so any other non-null
            // ProgressWindow subclass throws InvalidCastException here.
            if (_ProgressWindow != null)
            {
                _ProgressBar = ((GetSupportedPlatformsProgressWnd)_ProgressWindow).progressBar;
                _TextBlockDescription = ((GetSupportedPlatformsProgressWnd)_ProgressWindow).Description;
            }
        }

        /// <summary>
        /// Fills the base job's connection fields from the settings. DoWork reads them when it
        /// connects, so this has to run before Start.
        /// </summary>
        public void SetConnectionInfo(Settings settings)
        {
            _UseAWS = settings.UseAWS;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineKBRelativePath = settings.OfflineKBRelativePath;
            // The platform-list relative path is kept in the product-catalog field; the offline
            // folder built below uses the same setting.
            OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            //
            // build relative url path
            //
            string offlineFolder = Path.Combine(settings.OfflineRepositoryPath, settings.OfflinePlatformListRelativePath);
            // Example: Instance "prod" gives "prod/ref/", and an empty Instance gives "ref/". The
            // FTP and HTTP bases are concatenated with no separator added, so any slash between
            // them and this folder must come from the setting values.
            string basefolder = string.Empty;
            if (!string.IsNullOrEmpty(settings.Instance))
                basefolder = settings.Instance + @"/";
            basefolder += UPDATES_SUBDIR + @"/";
            SetConnectionInfo(
                offlineFolder,
                basefolder,
                settings.FTPURL + basefolder,
                settings.HTTPURL2 + basefolder,
                settings.FTPUser,
                settings.FTPPassword,
                true);
            // The proxy password is kept encrypted in settings and is decrypted only when it is
            // handed to the base job.
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// connect to IXVEVO.com or the product catalog download site.
        /// Time-consuming operation
        /// <param name="filename">Target File</param>
        /// </summary>
        private bool Connect(string filename)
        {
            // Returns true once a response is set. DoWork ignores this value and checks
            // Job.HasWebResponse instead.
            bool ret = false;

            try
            {
                GetAndSetWebResponse(filename);
                ret = true;
            }
            catch (Exception ex)
            {
                // Only a file-not-found failure is logged here; other exceptions are swallowed,
                // and DoWork tells them apart through ErrorCode.
                if (ErrorCode == ErrorEnum.ERROR_FILE_NOT_FOUND)
                    Logger.Default.HandledException(ex, true);
            }

            return ret;
        }

        /// <summary>
        /// start the job
        /// </summary>
        public void Start()
        {
            // A fresh DoWorkEventArgs gives DoWork somewhere to set Cancel. The sender is null
            // because no background worker is involved.
            DoWork(null, new DoWorkEventArgs(null));
        }

        /// <summary>
        /// main function to do the work
        /// </summary>
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Progress reads 10 while connecting and 20 once streaming starts; DownloadText
                // then advances it by reference.
                int progressPercent = 10;

                if (_useRepository)
                {
                    Logger.Default.WriteLine("Connecting to Offline Repository... : " + DownloadJob.LogOfflineRepositoryFile);
                }
                else
                {
                    Logger.Default.WriteLine(_UseAWS ? "Connecting to AWS..." : "Connecting to IXVEVO.com...");
                }
                ReportProgress(progressPercent, Strings.RETRIEVING_HP_DATA);
                Utilities.SendNoninteractiveProgressMessage(Strings.RETRIEVING_HP_DATA, NONINTERACTIVE_STEP);

                // platformList always lives under ref\
                Connect(Settings.Default.HPSign ? PLATFORM_LIST_FILE_SIGNED : PLATFORM_LIST_FILE);

                // check if the request is succeeded
                if (!Job.HasWebResponse())
                {
                    // Only file-not-found puts a localized message into LastError; any other
                    // connection failure is just logged here.
                    if (ErrorCode == ErrorEnum.ERROR_FILE_NOT_FOUND)
                    {
                        Logger.Default.WriteLine("Supported platforms file not found on IXVEVO.com");
                        LastError = Strings.APP_MSG_HPDOTCOM_PLATFORMLIST_NOTFOUND;
                    }
                    else
                        Logger.Default.WriteLine("Failed to download supported platforms file on IXVEVO.com");
                }
                else
                {
                    // check if cancel request
                    if (CancellationPending)
                    {
                        Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                        // Cancellation is checked once, between connecting and reading, so a
                        // cancel during streaming is not seen here.
                        e.Cancel = true;
                    }
                    else
                    {
                        progressPercent += 10;
                        ReportProgress(progressPercent, Strings.DOWNLOADING_PLATFORMLIST);
                        Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADING_PLATFORMLIST, NONINTERACTIVE_STEP);

                        using (Stream stream = Job.GetResponseStream())
                        {
                            _outXml = new StringBuilder();
                            // The signing flag given to DownloadText matches the .cab or .xml
                            // choice made when connecting, so the reader sees the same format that
                            // was requested.
                            DownloadText(stream, _outXml, ref progressPercent, Settings.Default.HPSign, DOWNLOAD_PROGRESS_COUNT);
                        }

                        // An exception thrown while parsing reaches the outer catch, which leaves
                        // Valid false and keeps the downloaded text in XMLOut.
                        Parse();

                        Logger.Default.WriteLine("Download completed");
                        ReportProgress(100, Strings.COMPLETED);
                        Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADED, NONINTERACTIVE_STEP);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every unexpected failure ends here: it is logged and its message becomes
                // LastError.
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
            }
        }

        private void Parse()
        {
            // SupportedPlatforms is built from the whole downloaded text builder.
            _SupportedPlatforms = new SupportedPlatforms(XMLOut);

            Valid = true;
        }

        /// <summary>
        /// platform list xml string builder
        /// </summary>
        public StringBuilder XMLOut => _outXml;

        /// <summary>
        /// Null-conditional access returns null until Parse has built _SupportedPlatforms.
        /// </summary>
        public SupportedPlatforms.Platform[] Platforms => _SupportedPlatforms?.Platforms;
        #endregion
    }
}
