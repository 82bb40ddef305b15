/*
 * Downloads one reference XML file and its companion CDS file, chosen by a TR key, into string
 * builders. SetConnectionInfo points the base job at the "ref/" folder. DoWork then loops on
 * Connect, which asks the key for file names and switches to an alternative name when the server
 * reports file-not-found. Once connected, the main file is streamed into OutXML, and then the CDS
 * file is tried; if that second download fails, the failure is silently dropped. ProgressPercent,
 * ProgressMax and the virtual OnDownloadCompleted let a subclass spread one progress bar over
 * several downloads.
 */
using System;
using System.Text;
using System.IO;
using System.ComponentModel;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Reference file Download Task with Single package file
    /// </summary>
    internal class HPRefDownloadJob : WebDownloadJob
    {
        #region ** Constants
        /// <summary>
        /// With a limit of 0, the retry loop only advances a service pack that parses as negative.
        /// Example: "-1" becomes 0 and is retried, while an empty value or "0" stops at once.
        /// </summary>
        private const int MAX_SERVICE_PACK_NUMBER = 0;
        private const double NONINTERACTIVE_STEP = 1.0d;
        #endregion

        #region ** Members and Properties
        /// <summary>
        /// A public field rather than a property so a subclass can pass it by ref to a handler.
        /// </summary>
        public StringBuilder OutXML;

        public StringBuilder OutXMLCDS;

        /// <summary>
        /// The key used by Connect. A subclass may replace it between DoWork calls.
        /// </summary>
        protected TR.TRKey ReferenceKey;

        /// <summary>
        /// Running percentage passed by ref into DownloadText, so it carries over between the main
        /// and CDS files and across repeated DoWork calls.
        /// </summary>
        protected int ProgressPercent;

        /// <summary>
        /// Upper bound on a 0 to int.MaxValue scale; DoWork turns it into a percentage. A value of
        /// 0 means the whole bar.
        /// </summary>
        protected int ProgressMax;
        #endregion

        /// <summary>
        /// constructor
        /// </summary>
        public HPRefDownloadJob(Views.ProgressWindow progWnd,
            TR.TRKey trKey, WebRequestParam requestParam)
            : base(progWnd)
        {
            ReferenceKey = trKey;
            RequestParam = requestParam;

            // ref to progress wnd 
            if (progWnd != null)
            {
                // Only HPRefDownloadProgressWnd windows are accepted; the cast throws for other
                // window types.
                _ProgressBar = ((Views.HPRefDownloadProgressWnd)_ProgressWindow).progressBar;
                _TextBlockDescription = ((Views.HPRefDownloadProgressWnd)_ProgressWindow).Description;
            }
        }

        public void SetConnectionInfo(Settings settings)
        {
            _UseAWS = settings.UseAWS;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;

            //
            // build relative url path
            //
            string basefolder = "";
            if (!String.IsNullOrEmpty(settings.Instance))
                basefolder = settings.Instance + @"/";
            basefolder += "ref" + @"/";

            // The offline folder is passed as an empty string here, unlike the platform-list and
            // KB jobs.
            SetConnectionInfo(
                string.Empty,
                basefolder,
                settings.FTPURL + basefolder,
                settings.HTTPURL2 + basefolder,
                settings.FTPUser,
                settings.FTPPassword,
                true);
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }


        /// <summary>
        /// test to omit the last service pack
        /// </summary>
        private bool Connect(out bool tryOtherFilename, ref string legacyFilename, out string fileCDS)
        {
            // With no legacy name, the key supplies the target name (.cab when the signing setting
            // is on, .xml otherwise), an alternative name and the CDS name. With a legacy name,
            // that name is used as given and fileCDS stays null.
            string otherFilename = string.Empty;
            string targetFilename = string.Empty;
            bool ret = false;

            tryOtherFilename = false;
            LastError = string.Empty;
            fileCDS = null;

            try
            {
                if (string.IsNullOrEmpty(legacyFilename))
                {
                    targetFilename = ReferenceKey.Filenames(Settings.Default.HPSign ? ".cab" : ".xml", out otherFilename, out fileCDS);
                }
                else
                {
                    targetFilename = legacyFilename;
                }

                GetAndSetWebResponse(targetFilename);
                ret = true;
            }
            catch (Exception ex)
            {
                // file not found will set this flag
                // 404 Not Found
                if (ErrorCode == ErrorEnum.ERROR_FILE_NOT_FOUND)
                {
                    Logger.Default.HandledException(ex, true);
                    // On file-not-found the alternative name is stored only when it differs from
                    // the target, ignoring case. On a retry that used a legacy name, the
                    // alternative is empty, so legacyFilename becomes "" and the next failure
                    // moves on to the service-pack check.
                    tryOtherFilename = true;  // we need to retry with new filename (eg, 'osver-relbase'-> 'osver')
                    if (string.Compare(targetFilename, otherFilename, true) != 0)
                        legacyFilename = otherFilename;
                }

                LastError = ex.Message;
            }

            return ret;
        }

        protected virtual void OnDownloadCompleted(int percent)
        {
            ReportProgress(percent, Strings.COMPLETED);
        }


        /// <summary>
        /// main function to do the work - download ref xml
        /// </summary>
        /// 
        /// background operations should not be run on main thread
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            WorkEventArgs = e;

            try
            {
                string legacyFilename = null;   // may be not used
                string fileCDS = null;
                bool fileNotFound = false;

                int servicePack = 0;

                // A value of 0 means no caller narrowed the range, so the whole int.MaxValue scale
                // is used and totalPercent becomes 100.
                if (ProgressMax == 0)
                    ProgressMax = 0x7fffffff;




                // make connection to IXVEVO
                Logger.Default.WriteLine(_useRepository ? "Connecting to Offline Repository... : " + DownloadJob.LogOfflineRepositoryFile : (_UseAWS ? "Connecting to AWS..." : "Connecting to IXVEVO.com..."));
                ReportProgress(ProgressPercent, Strings.RETRIEVING_HP_DATA);
                Utilities.SendNoninteractiveProgressMessage(Strings.RETRIEVING_HP_DATA, NONINTERACTIVE_STEP);
                // Connect to HTTP://<ServerPath>/ref/<osvalue>-<filter>-<version>[-<language>][-<relbase>-<servicepack>].(cab|xml)
                while (!Connect(out fileNotFound, ref legacyFilename, out fileCDS))
                {
                    // Any failure other than file-not-found ends the loop, and the error is
                    // handled after it.
                    if (!fileNotFound)      // no retry
                        break;
                    // A freshly stored alternative name is retried before the service pack is
                    // changed.
                    if (!String.IsNullOrEmpty(legacyFilename))
                        continue;           // to retry with different filename

                    // check the service pack option. While NSP loop to omit the latest service pack.
                    if (!string.IsNullOrEmpty(ReferenceKey.ServicePack) && !int.TryParse(ReferenceKey.ServicePack, out servicePack) || servicePack >= MAX_SERVICE_PACK_NUMBER)
                        break;
                    ReferenceKey.SetServicePack(servicePack + 1);
                }

                if (!Job.HasWebResponse())
                {
                    if (ErrorCode == ErrorEnum.ERROR_FILE_NOT_FOUND)
                    {
                        Logger.Default.WriteLine("No matching configuration found on IXVEVO.com");
                        LastError = Strings.APP_MSG_HPDOTCOM_CONFIGNOTFOUND;
                    }
                    else
                        Logger.Default.WriteLine("Failed to download a reference file on IXVEVO.com");
                }
                else
                {
                    // check if cancel request
                    if (CancellationPending)
                    {
                        Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                        e.Cancel = true;
                    }
                    else
                    {
                        OutXML = new StringBuilder();
                        ReportProgress(ProgressPercent, Strings.DOWNLOADING_CONFIG_INFO);
                        Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADING_CONFIG_INFO, NONINTERACTIVE_STEP);
                        // Example: ProgressMax = 1073741823 gives 1073741823 * 100 / 2147483647 ≈
                        // 49.99999997, rounded up to 50.
                        int totalPercent = (int)Math.Ceiling(ProgressMax * 100d / int.MaxValue);
                        using (Stream stream = Job.GetResponseStream())
                            DownloadText(stream, OutXML, ref ProgressPercent, Settings.Default.HPSign, (totalPercent - ProgressPercent) / 2 + ProgressPercent);

                        // CDS retrieval shall not intrude while the main one is retrieved properly
                        try
                        {
                            // The CDS request comes after the main file is fully read. Any
                            // exception, including one caused by a null fileCDS, lands in the
                            // catch below and leaves OutXMLCDS unset by this call.
                            GetAndSetWebResponse(fileCDS);

                            OutXMLCDS = new StringBuilder();
                            ReportProgress(ProgressPercent, Strings.DOWNLOADING_CONFIG_INFO);
                            Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADING_CONFIG_INFO, NONINTERACTIVE_STEP);
                            using (Stream stream = Job.GetResponseStream())
                                DownloadText(stream, OutXMLCDS, ref ProgressPercent, Settings.Default.HPSign, totalPercent);
                        }
                        catch
                        {
                            LastError = string.Empty;   // ignore the error of CDS and omit this file
                        }

                        // A virtual hook, so a subclass can hold back the completion report until
                        // its last download.
                        OnDownloadCompleted(totalPercent);

                        Logger.Default.WriteLine("Download completed");
                    }
                }
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged and stored in LastError; nothing is rethrown.
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
            }
        }

        /// <summary>
        /// ref xml stringbuilder
        /// </summary>
        public StringBuilder XMLOut => OutXML;

        /// <summary>
        /// ref xml stringbuilder
        /// </summary>
        public StringBuilder XMLOutCDS => OutXMLCDS;
    }
}
