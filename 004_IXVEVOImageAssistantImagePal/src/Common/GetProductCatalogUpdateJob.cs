/*
 * Fetches the product catalog update file on a background thread and passes the parsed result to
 * ProductCatalog. Start decides whether to run: with an internet connection and outside offline
 * repository mode it starts a thread, otherwise it reports completion with null at once. On that
 * thread a job is configured from the settings, started with an AutoResetEvent, announced through
 * ProductCatalog.DownloadStarted and waited on. The parsed catalog then goes to
 * ProductCatalog.DownloadCompleted before the optional callback runs; it is null if DoWork failed
 * before parsing.
 */
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Product catalog update retrieval job.
    /// </summary>
    class GetProductCatalogUpdateJob : WebDownloadJob
    {
        public delegate void DownloadCompletedDelegate();
        private const double NONINTERACTIVE_STEP = 2.0;
        /// <summary>
        /// SUBDIR is appended to each base URL in SetConnectionInfo, and FILENAME is the file
        /// DoWork requests under it.
        /// </summary>
        public static readonly string SUBDIR = "productcatalog/";
        public static readonly string FILENAME = "ProductCatalogUpdate.xml";

        public static void Start(DownloadCompletedDelegate onCompleted = null)
        {
            // The download needs both a working connection and repository mode switched off.
            bool updateCatalog = (WebDownloadJob.HasInternetConnection(Settings.Default.ProxyURL, Settings.Default.ProxyPort) && !IXVEVO.ImageAssistant.ImagePal.Properties.Settings.Default.UseRepository);
            if(updateCatalog)
            {
                Thread thread = new Thread(new ThreadStart(() =>
                {
                    using (GetProductCatalogUpdateJob job = new GetProductCatalogUpdateJob())
                    {
                        // WaitOne blocks this thread until the event given to Start is signalled;
                        // reading _ProductCatalog afterwards relies on that signal coming after
                        // DoWork has finished.
                        AutoResetEvent are = new AutoResetEvent(false);

                        job.SetConnectionInfo(Settings.Default);

                        job.Start(are, true);

                        ProductCatalog.DownloadStarted(job);

                        are.WaitOne();

                        ProductCatalog.DownloadCompleted(job._ProductCatalog);

                        if (onCompleted != null)
                        {
                            onCompleted();
                        }
                    }
                }))
                {
                    // A background thread does not keep the process alive, so closing the
                    // application ends an unfinished download.
                    IsBackground = true
                };
                thread.Start();
            }
            else
            {
                // DownloadCompleted is still called here, with null, so both branches of Start
                // signal completion.
                ProductCatalog.DownloadCompleted(null);
            }
        }

        #region Constructor / Destructor
        /// <summary>
        /// Passes null as the base's progress window argument.
        /// </summary>
        public GetProductCatalogUpdateJob()
            : base(null)
        {

        }
        #endregion

        /// <summary>
        /// Set the connection info (can only be set when the background job is not running)
        /// </summary>
        public void SetConnectionInfo(Settings settings)
        {
            // AWS is forced on here whatever the setting says, while FTP and repository mode
            // follow the settings.
            _UseAWS = true;
            _UseFTP = settings.UseFTP;

            _useRepository = settings.UseRepository;
            this.OfflineRepositoryPath = settings.OfflineRepositoryPath;
            this.OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            this.OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            this.OfflineKBRelativePath = settings.OfflineKBRelativePath;
            this.OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;
            // For example, repository path C:\Repo and relative path Catalog give C:\Repo\Catalog
            // as the offline location, while SUBDIR is appended to the FTP and HTTP base URLs.
            string repositoryPath = Path.Combine(settings.OfflineRepositoryPath, settings.OfflinePlatformListRelativePath);
            SetConnectionInfo(repositoryPath, SUBDIR, settings.FTPURL + SUBDIR, settings.HTTPURL2 + SUBDIR, settings.FTPUser, settings.FTPPassword, true);


            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // Store the DoWorkEvent so we can access it later
            WorkEventArgs = e;

            try
            {
                int progress = 10;
                // The log line names the source in priority order: offline repository first, then
                // AWS, then the web site.
                Logger.Default.WriteLine(_useRepository ? "Connecting to Offline Repository...-" + DownloadJob.LogOfflineRepositoryFile : (_UseAWS ? "Connecting to AWS..." : "Connecting to IXVEVO.com..."));
                ReportProgress(progress, Resources.Strings.RETRIEVING_HP_DATA);
                Utilities.SendNoninteractiveProgressMessage(Resources.Strings.RETRIEVING_HP_DATA, NONINTERACTIVE_STEP);

                // This call is not wrapped, so any exception from it goes straight to the catch
                // below and leaves _ProductCatalog unset.
                GetAndSetWebResponse(FILENAME);

                // Progress moves from 10 to 20 before DownloadText advances it by reference.
                progress += 10;

                using (Stream stm = Job.GetResponseStream())
                {
                    StringBuilder outText = new StringBuilder();
                    DownloadText(stm, outText, ref progress);
                    // The whole text is buffered in memory before ProductCatalogUpdate.Parse turns
                    // it into the catalog.
                    _ProductCatalog = ProductCatalogUpdate.Parse(outText);
                }
                Logger.Default.WriteLine("Download completed");
                ReportProgress(100, Resources.Strings.COMPLETED);
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
            }
        }

        /// <summary>
        /// Read by the Start thread after the wait; it stays null unless DoWork parsed a catalog.
        /// </summary>
        private ProductCatalog _ProductCatalog;
    }
}
