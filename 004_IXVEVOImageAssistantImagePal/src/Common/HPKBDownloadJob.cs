/*
 * Downloads knowledge-base packages into memory streams. It can fetch an optional
 * platform-specific package under "sysids/", and it fetches a common package under "common/" only
 * once per process, tracked by the static IsCommonKBDownloaded flag. DoWork tries the platform
 * file first and falls back to the key's older file name. It then requests the common "latest"
 * file and falls back to "previous" when that is not found. Progress is split in two: the platform
 * download runs up to 50 percent, and the common download runs from 50 to 100. DoWork and Dispose
 * take the same lock, so disposal waits for a running download to finish.
 */
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System;
using System.ComponentModel;
using System.IO;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// KB Download Task
    /// </summary>
    internal class HPKBDownloadJob : WebDownloadJob
    {
        #region ** Constants
        /// <summary>
        /// Starting capacity of each memory stream; larger downloads make the stream grow.
        /// </summary>
        private const int INITIAL_MEMORY_STREAM_SIZE = 1048576;     // 1MB
        private const int MAX_KB_FILENUMBER = 3;
        private const string FILE_EXT = ".zip";
        private const string FILE_EXT_SIGNED = ".cab";
        private const string KB_SUBDIR = "kb";
        /// <summary>
        /// Tried first for the common package.
        /// </summary>
        private const string FILENAME_COMMON_LATEST = "latest";
        /// <summary>
        /// Tried once, only when the "latest" request fails with file-not-found.
        /// </summary>
        private const string FILENAME_COMMON_PREVIOUS = "previous";
        private const double NONINTERACTIVE_STEP = 1.0d;
        #endregion

        #region ** Members and Properties
        /// <summary>
        /// Native KB file object (downloaded and ready for use)
        /// </summary>
        public MemoryStream CommonKB { get; private set; } = null;

        /// <summary>
        /// Platform specific KB file (downloaded and ready for use)
        /// </summary>
        public MemoryStream PlatformSpecificKB { get; private set; } = null;

        /// <summary>
        /// Whether to download Platform Specific KB file or not
        /// </summary>
        public bool DownloadPlatformSpecificKB { get; private set; }

        /// <summary>
        /// Whether KB options are downloaded or not
        /// </summary>
        public static bool IsCommonKBDownloaded
        {
            // Static, so it is shared by every instance. Once it is true, later jobs skip the
            // common download and their CommonKB stays null.
            get; private set;
        } = false;

        // the trkey for KB download
        private TR.TRKey _ImageRefKey;

        /// <summary>
        /// Taken by DoWork for the whole download and by Dispose, so the two never overlap.
        /// </summary>
        private readonly object _lock = new object();     // for thread synch

        #endregion

        /// <summary>
        /// constructor
        /// </summary>
        public HPKBDownloadJob(
                            Views.ProgressWindow progWnd,
                            TR.TRKey imageRefKey,
                            bool downloadPlatformSpecificKB = false)
                                : base(progWnd)
        {
            // When this is false, DoWork never connects to "sysids/" and PlatformSpecificKB stays
            // null.
            DownloadPlatformSpecificKB = downloadPlatformSpecificKB;
            _ImageRefKey = imageRefKey;

            // ref to progress wnd 
            if (progWnd != null)
            {
                // These controls are what the base job updates when progress is reported; the cast
                // means only HPKBDownloadProgressWnd windows are accepted.
                _ProgressBar = ((Views.HPKBDownloadProgressWnd)_ProgressWindow)?.progressBar;
                _TextBlockDescription = ((Views.HPKBDownloadProgressWnd)_ProgressWindow)?.Description;
            }
        }

        public void SetConnectionInfo(Settings settings)
        {
            _UseAWS = settings.UseAWS;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineKBRelativePath = settings.OfflineKBRelativePath;     // relative path to kb\ directory
            OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            //
            // build relative url path - KB always lives under kb\
            //
            string basefolder = string.Empty;
            if (!string.IsNullOrEmpty(settings.Instance))
                basefolder = settings.Instance + @"/";
            basefolder += KB_SUBDIR + @"/";

            // KB is not guaranteed to be available unlike CDSX and XRef files
            // but handle KB the same way except KB is not required to use these settings
            // even if KB is missing as the user can still decide to proceed
            SetConnectionInfo(
                System.IO.Path.Combine(settings.OfflineRepositoryPath, settings.OfflineKBRelativePath),
                basefolder,
                settings.FTPURL + basefolder,
                settings.HTTPURL2 + basefolder,
                settings.FTPUser,
                settings.FTPPassword,
                true);
            // Proxy settings are applied after the connection info, with the stored password
            // decrypted first.
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }
        /// <summary>
        /// connect to IXVEVO.com
        /// Time-consuming operation
        /// <param name="filename">Target File</param>
        /// </summary>
        private bool Connect(string filename, out bool fileNotFound)
        {
            // Returns true on success. fileNotFound is true only for the file-not-found error
            // code, and every failure overwrites LastError with the exception message.
            bool ret = false;
            fileNotFound = false;
            try
            {
                GetAndSetWebResponse(filename);
                ret = true;
            }
            catch (Exception ex)
            {
                // file not found will set this flag
                // 404 Not Found
                if (ErrorCode == ErrorEnum.ERROR_FILE_NOT_FOUND)
                {
                    Logger.Default.HandledException(ex, true);
                    fileNotFound = true;
                }
                LastError = ex.Message;
            }

            return ret;
        }

        /// <summary>
        /// main function to do the work - download KB zip
        /// </summary>
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // The event args are stored on the base job before any work starts.
            WorkEventArgs = e;
            // Holding the lock for the whole download makes a concurrent Dispose wait until DoWork
            // leaves this block.
            lock (_lock)
            {
                try
                {
                    bool fileNotFound = false;
                    int progressPercent = 0;
                    // make connection to IXVEVO
                    Logger.Default.WriteLine(_useRepository ? "Connecting to Offline Repository... : " + DownloadJob.LogOfflineRepositoryFile : (_UseAWS ? "Connecting to AWS..." : "Connecting to IXVEVO.com..."));
                    Utilities.SendNoninteractiveProgressMessage(Strings.RETRIEVING_HP_DATA, NONINTERACTIVE_STEP);
                    // Connect to HTTP://<ServerPath>/sysids/<filename>.(cab|zip)
                    string basefolder = "sysids/";
                    string filename;
                    string filenameOld = null;
                    string filenameCDS = null;
                    // The TR key supplies the primary file name and returns the older alternative
                    // through filenameOld. The extension is .cab when the signing setting is on
                    // and .zip otherwise.
                    filename = _ImageRefKey?.Filenames(Settings.Default.HPSign ? FILE_EXT_SIGNED : FILE_EXT, out filenameOld, out filenameCDS);
                    bool platformFound = false;
                    if (DownloadPlatformSpecificKB)
                    {
                        // The old name is tried only when the first request failed with
                        // file-not-found and the two names differ, ignoring case.
                        platformFound = Connect(basefolder + filename, out fileNotFound);
                        if (!platformFound && fileNotFound && string.Compare(filename, filenameOld, true) != 0)
                            platformFound = Connect(basefolder + filenameOld, out fileNotFound);
                    }
                    // Example: progress moves to 10, and the third DownloadBin argument becomes
                    // ContentLength / (50 - 10); for a 4,000,000-byte file that is 100,000.
                    if (platformFound)
                    {
                        progressPercent += 10;
                        ReportProgress(progressPercent, Strings.DOWNLOADING_KB);
                        Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADING_KB, NONINTERACTIVE_STEP);
                        PlatformSpecificKB = new MemoryStream(INITIAL_MEMORY_STREAM_SIZE);
                        using (Stream stream = Job.GetResponseStream())
                            DownloadBin(stream, PlatformSpecificKB, (int)(Job.ContentLength() / (50 - progressPercent)), ref progressPercent, Settings.Default.HPSign);
                    }

                    if (!IsCommonKBDownloaded)
                    {
                        // Connect to HTTP://<ServerPath>/common/<filename>.(cab|zip)
                        string targetFilename = FILENAME_COMMON_LATEST;
                        // The common part always starts at 50, whether or not a platform package
                        // was downloaded.
                        progressPercent = 50;
                        // Clearing LastError here drops any message left by a failed
                        // platform-specific attempt.
                        LastError = string.Empty;
                        // The first pass requests "latest". On file-not-found the name switches to
                        // "previous" and the loop tries once more. It stops on success, on any
                        // other error, or after "previous" has been tried, and it checks for
                        // cancellation between attempts.
                        while (!Connect("common/" + targetFilename + (Settings.Default.HPSign ? FILE_EXT_SIGNED : FILE_EXT), out fileNotFound) &&
                                fileNotFound && targetFilename != FILENAME_COMMON_PREVIOUS)
                        {
                            targetFilename = FILENAME_COMMON_PREVIOUS;
                            if (CancellationPending)
                            {
                                Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                                e.Cancel = true;
                                break;
                            }
                        }

                        // check if the request is succeeded. and not cancelled
                        if (!Job.HasWebResponse())
                        {
                            // DB_NOT_FOUND is set only when no platform package was downloaded
                            // either. Otherwise LastError keeps whatever the last Connect left.
                            if (PlatformSpecificKB == null)
                                LastError = Strings.DB_NOT_FOUND;
                        }
                        else if (CancellationPending)
                        {
                            Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                            e.Cancel = true;
                        }
                        else
                        {
                            ReportProgress(progressPercent, Strings.DOWNLOADING_KB);
                            Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADING_KB, NONINTERACTIVE_STEP);
                            // save it to member var
                            CommonKB = new MemoryStream(INITIAL_MEMORY_STREAM_SIZE);
                            using (Stream stream = Job.GetResponseStream())
                                DownloadBin(stream, CommonKB, (int)(Job.ContentLength() / (100 - progressPercent)), ref progressPercent, Settings.Default.HPSign);

                            // Once common KB file is got always set this flag so that it needs not to be 
                            // retrieved from IXVEVO.com again
                            if (!CancellationPending)
                            {
                                // The flag is set only when no cancel arrived during the download,
                                // so a cancelled job leaves the common package to be fetched next
                                // time.
                                IsCommonKBDownloaded = true;
                            }
                            else
                            {
                                Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                                e.Cancel = true;
                            }
                        }
                    }
                    else
                    {
                        // The common package was fetched by an earlier job, so nothing is
                        // requested and no error is reported.
                        LastError = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.HandledException(ex, true);
                    LastError = ex.Message;
                }
            }
            // This runs outside the lock and after every path, so 100 percent and "completed" are
            // reported even after a failure or a cancel.
            Logger.Default.WriteLine("Download completed");
            ReportProgress(100, Strings.COMPLETED);
            Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADED, NONINTERACTIVE_STEP);
        }

        protected override void Dispose(bool disposing)
        {
            lock (_lock)
            {
                // Taking the lock makes base disposal wait for a DoWork that is in progress.
                base.Dispose(disposing);
            }
        }
    }
}
