/*
 * Downloads files and text for background jobs through one of four transport jobs (offline
 * repository, AWS, FTP or HTTP), tracks progress across many files, checks signatures and probes
 * for Internet access. A subclass sets its transport flags and RequestParam, then calls
 * SetConnectionInfo, which builds the shared Job. The download helpers go through that Job, and
 * Download clones it for each call. The two DownloadBin overloads copy bytes in fixed-size chunks,
 * turn byte counts into progress units and honour cancellation; the in-memory one can pass a
 * signed payload to the cab check. Connection state sits in static fields shared by every
 * instance, WebRequestParam builds the request query string, and WinTrust checks embedded
 * Authenticode signatures through the Windows API.
 */
#region Namespaces
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.ImageAssistant.ImagePal.Models;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;
using IXVEVO.ImageAssistant.ImagePal.Views;
/////////////////////////////////////////////////////////////////////////
// 
// Title:		Download Job Class
// Description:	A Class supports HTTP Get requests with Username/Password
// 
/////////////////////////////////////////////////////////////////////////
#endregion

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    #region Download job class
    /// <summary>
    /// Subclasses choose the transport by setting _useRepository, _UseAWS or _UseFTP, and
    /// RequestParam, before SetConnectionInfo runs, because CreateDownloadJob reads them only at
    /// that moment.
    /// </summary>
    public abstract class WebDownloadJob : BackgroundJob
    {
        #region Internet connection

        /// <summary>
        /// Cached result of the last connectivity probe, shared by all instances; null means no
        /// probe has run yet. HasInternetConnection returns it without probing only in silent mode.
        /// </summary>
        private static bool? _hasConnection;
        /// <summary>
        /// The test URL that last answered, tried first on the next probe; it is cleared when every
        /// listed URL fails.
        /// </summary>
        private static string _connectionTestUrl;
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetCheckConnection(string url, int flag, int ReservedValue);

        #endregion Internet connection

        #region Fields

        protected bool _UseFTP;
        protected bool _UseAWS;
        protected bool _useRepository;

        /// <summary>
        /// Suffix that marks a signature entry inside a zip, and the sibling signature file next to
        /// a download in VerifyWithHPExternalSignature.
        /// </summary>
        public const string DOWNLOAD_FILE_HPSIGN_EXT = ".hpsign";
        public const uint CONNECTION_LIMIT = 5;
        /// <summary>
        /// Number of progress units on the percent scale. It is the cap in the in-memory
        /// DownloadBin and the default share each file adds to OverallProgressSoFar.
        /// </summary>
        public const int DOWNLOAD_PROGRESS_COUNT = 100;
        public const int DEFAULT_TIMEOUT = 60000;
        /// <summary>
        /// Chunk size in bytes for every Read in both DownloadBin overloads.
        /// </summary>
        private const int NUM_BYTES_TO_READ = 2048;

        /// <summary>
        /// Sum of progress units from all files finished or in progress. Together with
        /// OverallProgressTotal it yields the overall percent that DownloadBin reports.
        /// </summary>
        private volatile int _OverallProgressSoFar;
        /// <summary>
        /// Total of the units every file is expected to contribute; it is set outside the code
        /// shown here. While it is zero or less, the file-stream DownloadBin reports no progress.
        /// </summary>
        protected int OverallProgressTotal;
        #endregion

        #region Properties
        public string Username { get; private set; }
        public string Password { get; private set; }
        public string UrlAws { get; private set; }
        public string UrlFtp { get; private set; }
        public string UrlHttp { get; private set; }
        public string UrlOffline { get; private set; }
        /// <summary>
        /// This path and the reference and CDS relative paths are passed to
        /// DownloadJobOfflineRepository when the repository transport is chosen.
        /// </summary>
        public string OfflineRepositoryPath { get; protected set; }
        public string OfflineReferenceRelativePath { get; protected set; }
        public string OfflineProductCatalogRelativePath { get; protected set; }
        public string OfflineKBRelativePath { get; protected set; }
        public string OfflineCDSRelativePath { get; protected set; }
        public bool UseHttps { get; private set; }
        /// <summary>
        /// The shared transport job. It is null until SetConnectionInfo runs, so every call that
        /// touches Job needs SetConnectionInfo first.
        /// </summary>
        protected DownloadJob Job { get; private set; }
        /// <summary>
        /// Passed to the AWS and HTTP jobs when they are created, so changes made after
        /// SetConnectionInfo do not reach the existing Job.
        /// </summary>
        public WebRequestParam RequestParam { get; protected set; }
        /// <summary>
        /// Each get and set takes the lock, but a compound update such as += is a get followed by a
        /// set.
        /// </summary>
        protected int OverallProgressSoFar
        {
            get { lock (_SyncOverallProgressSoFar) { return _OverallProgressSoFar; } }
            set { lock (_SyncOverallProgressSoFar) { _OverallProgressSoFar = value; } }
        }
        private object _SyncOverallProgressSoFar = new object();

        #endregion

        public WebDownloadJob(ProgressWindow progressWindow) : base(progressWindow)
        {
            // With the repository setting on, connectivity is taken as present, and no probe runs
            // the first time in silent mode. Since the field is static, only the first constructed
            // instance can set it.
            if (!_hasConnection.HasValue && Properties.Settings.Default.UseRepository)
            {
                _hasConnection = true;
            }
        }

        #region Dispose members
        /// <summary>
        /// Disposes the transport job before the base class, and only once, because _Disposed
        /// guards repeat calls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_Disposed)
                return;
            if (disposing)
            {
                Job?.Dispose();
                Job = null;
            }
            base.Dispose(disposing);
        }
        #endregion

        #region web connection methods
        /// <summary>
        /// Priority order when several flags are set: repository, then AWS, then FTP, then HTTP.
        /// The previous job is disposed before it is replaced, so calling SetConnectionInfo again
        /// does not leak it.
        /// </summary>
        private void CreateDownloadJob()
        {
            Job?.Dispose();
            if (_useRepository)
            {
                Job = new DownloadJobOfflineRepository(this.UrlOffline, OfflineRepositoryPath, OfflineReferenceRelativePath, OfflineCDSRelativePath);
            }
            else if (_UseAWS)
            {
                Job = new DownloadJobAWS(this.UrlAws, RequestParam);
            }
            else if (_UseFTP)
            {
                Job = new DownloadJobFtp(this.UrlFtp, this.Username, this.Password);
            }
            else
            {
                Job = new DownloadJobHttp(this.UrlHttp, this.UseHttps, RequestParam);
            }
        }

        /// <summary>
        /// Stores all endpoints but builds a job for just one of them, picked from the transport
        /// flags as they stand at this call.
        /// </summary>
        public virtual void SetConnectionInfo(string urlOffline, string urlAws, string urlFtp, string urlHttp, string username, string password, bool useHttps = true)
        {
            this.Username = username;
            this.Password = password;
            this.UrlAws = urlAws;
            this.UrlFtp = urlFtp;
            this.UrlHttp = urlHttp;
            this.UseHttps = useHttps;
            this.UrlOffline = urlOffline;
            CreateDownloadJob();
        }

        /// <summary>
        /// Forwards to the current Job, so SetConnectionInfo must have run first.
        /// </summary>
        public virtual void SetProxyInfo(string url, uint port, string username, SecureString password, string domain)
        {
            Job.SetProxyInfo(url, port, username, password, domain);
        }

        /// <summary>
        /// Appends filename to the job's base URL as plain text, so filename must be relative. A
        /// WebException sets ErrorCode and LastError, then is rethrown to the caller.
        /// </summary>
        protected void GetAndSetWebResponse(string filename)
        {
            try
            {
                // basic wget (file must exist on server)
                Job.GetAndSetWebResponse(Job.URL + filename);
            }
            catch (WebException ex)
            {
                SetErrorCode(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends uri unchanged to the shared Job and does no error-code mapping, unlike
        /// GetAndSetWebResponse.
        /// </summary>
        protected object GetWebResponseFromUri(string uri)
        {
            return Job.GetAndSetWebResponse(uri);
        }

        /// <summary>
        /// Spreads the remaining percent range over the content length. For example, with 50,000
        /// bytes, percent 0 and maxPercent 100, bytesPerPercent is 500. When maxPercent is not
        /// above percent, bytesPerPercent is 0 and the percent stays put.
        /// </summary>
        protected void DownloadText(Stream responseStream, StringBuilder outText, ref int percent, bool hpSign = false, int maxPercent = DOWNLOAD_PROGRESS_COUNT)
        {
            long contentLength = Job.ContentLength();

            int currentPercent = percent;
            int bytesPerPercent = maxPercent > currentPercent ? (int)(contentLength / (maxPercent - currentPercent)) : 0;

            // DownloadItem is handed to the MemoryStream overload of DownloadBin, with an initial
            // capacity of one mebibyte.
            using (var memoryStream = new DownloadItem(1048576))
            {
                DownloadBin(responseStream, memoryStream, bytesPerPercent, ref percent, hpSign);
                memoryStream.ToString(outText);
            }
        }

        /// <summary>
        /// Takes the first entry ending in DOWNLOAD_FILE_HPSIGN_EXT as the signature, then verifies
        /// and copies only the first other entry into outStream. A zip with no signature entry, no
        /// content entry or a failed check throws InvalidDataException.
        /// </summary>
        private void ProcessHPSignFileZip(MemoryStream streamSrc, MemoryStream outStream)
        {
            using (var archive = new ZipArchive(streamSrc))
            {
                byte[] sigBytes = null;
                bool bVerified = false;
                foreach (var entry in archive.Entries)
                {
                    if (entry.FullName.EndsWith(DOWNLOAD_FILE_HPSIGN_EXT, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Default.WriteLine("Extracting IXVEVO signature file '{0}'", entry.FullName);
                        using (var stream = entry.Open())
                        {
                            using (var memoryStream = new MemoryStream())
                            {
                                stream.CopyTo(memoryStream);
                                sigBytes = memoryStream.ToArray();
                                break;
                            }
                        }
                    }
                }
                // outStream is cleared just before the copy, so when the check fails the content
                // is left as it was.
                if (sigBytes != null)
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (!entry.FullName.EndsWith(DOWNLOAD_FILE_HPSIGN_EXT, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Default.WriteLine("Extracting content file '{0}'", entry.FullName);
                            using (var dataStream = entry.Open())
                            {
                                bVerified = VerifyFileSignedByHP(dataStream, sigBytes);
                            }
                            if (!bVerified)
                                break;
                            // The entry is opened a second time because the first stream was read
                            // to its end by the hash computation.
                            using (var dataStream = entry.Open())
                            {
                                outStream.SetLength(0);
                                dataStream.CopyTo(outStream);
                                break;
                            }
                        }
                    }
                }

                if (!bVerified)
                {
                    Logger.Default.WriteLine("ERROR: Corrupted/Invalid signature");
                    throw new InvalidDataException();
                }
            }
        }

        /// <summary>
        /// Writes the downloaded bytes to a temporary .cab file, which the TempFileCollection
        /// deletes on dispose. Unless the Softpaq check passes it throws InvalidDataException;
        /// otherwise every extracted entry is appended to outStream.
        /// </summary>
        private void ProcessHPSignFileCab(MemoryStream streamSrc, MemoryStream outStream)
        {
            using (TempFileCollection tempFileCollection = new TempFileCollection())
            {
                string filePath = tempFileCollection.AddExtension("cab");
                try
                {
                    // outStream is cleared before anything else, so after this call it holds only
                    // extracted content and never the original cab bytes.
                    outStream.SetLength(0);
                    streamSrc.Position = 0;
                    using (var inFile = File.OpenWrite(filePath))
                    {
                        streamSrc.CopyTo(inFile);
                    }
                }
                catch { }

                Logger.Default.WriteLine("Verifying cab signature/authenticode");
                Softpaq sp = new Softpaq(filePath);
                if (!sp.IsSignedByHP)
                {
                    Logger.Default.WriteLine("ERROR: Corrupted/Invalid signature");
                    throw new InvalidDataException();
                }

                try
                {
                    using (var inFile = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    using (var cab = new CabFile(inFile))
                    {
                        cab.ExtractFiles(entry =>
                        {
                            Logger.Default.WriteLine("Extracting content file '{0}'", entry.Name);
                            entry.Data.CopyTo(outStream);
                        });
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Progress carries over between chunks. With bytesPerPercent 500, a 2048-byte read adds 4
        /// to currentPercent and keeps 48 bytes toward the next unit. The loop ends on a zero-byte
        /// read or on cancellation.
        /// </summary>
        protected void DownloadBin(Stream responseStream, MemoryStream outStream, int bytesPerPercent, ref int currentPercent, bool hpSign = false)
        {
            byte[] readBytes = new byte[NUM_BYTES_TO_READ];
            int byteCount;
            int totalCount = 0;
            do
            {
                byteCount = responseStream.Read(readBytes, 0, NUM_BYTES_TO_READ);
                totalCount += byteCount;
                // The cap test runs before the increment, so one large chunk can push
                // currentPercent past DOWNLOAD_PROGRESS_COUNT.
                if (bytesPerPercent > 0 && currentPercent < DOWNLOAD_PROGRESS_COUNT && totalCount >= bytesPerPercent)
                {
                    currentPercent += (totalCount / bytesPerPercent);
                    totalCount %= bytesPerPercent;
                }
                outStream.Write(readBytes, 0, byteCount);
                ReportProgress(currentPercent, null);
                if (CancellationPending)
                {
                    WorkEventArgs.Cancel = true;
                    break;
                }
            }
            while (byteCount > 0);

            // Unsigned downloads stop here with the raw bytes in outStream.
            if (!hpSign)
                return;

            // process code signature
            MemoryStream streamSrc = new MemoryStream(outStream.Capacity);
            outStream.Position = 0;
            outStream.CopyTo(streamSrc);
            ProcessHPSignFileCab(streamSrc, outStream);
        }

        /// <summary>
        /// Adds this file's share of downloadProgressCount units to OverallProgressSoFar as bytes
        /// arrive. downloadProgressCount must not be zero, because the content length is divided by
        /// it.
        /// </summary>
        protected void DownloadBin(Stream responseStream, FileStream outStream, int downloadProgressCount, DownloadJob dwnlJob = null, string displayName = null)
        {
            byte[] readBytes = new byte[NUM_BYTES_TO_READ];
            int byteCount;
            // A cloned job passed in by Download supplies its own content length; otherwise the
            // shared Job does.
            long totalLength = (dwnlJob == null ? Job.ContentLength() : dwnlJob.ContentLength());
            long bytesPerPercent = totalLength / downloadProgressCount;
            long currentTotalCount = 0;
            string totalSizeString = SizeToString(totalLength);
            int contentReportedPercent = 0;
            int currentPercent = 0;
            try
            {
                do
                {
                    byteCount = responseStream.Read(readBytes, 0, NUM_BYTES_TO_READ);
                    outStream.Write(readBytes, 0, byteCount);
                    currentTotalCount += byteCount;

                    //
                    // Bytes Read
                    //---------------------------------- *100 / Content-Length
                    //			Percentage of Progress
                    //
                    if (bytesPerPercent > 0 && OverallProgressTotal > 0)
                    {
                        // For example, with a length of 10,000,000 and 100 units, bytesPerPercent
                        // is 100,000, so after 350,000 bytes currentPercent is 3 and only the
                        // increase beyond contentReportedPercent is added to the overall sum.
                        currentPercent = (int)(currentTotalCount / bytesPerPercent);
                        if (currentPercent > contentReportedPercent)
                        {
                            OverallProgressSoFar += (currentPercent - contentReportedPercent);
                            contentReportedPercent = currentPercent;
                        }
                        // Overall percent is the sum of units scaled to 100. For example, 50 of
                        // 200 units reports 25. The status text is shown only when displayName is
                        // set.
                        ReportProgress(OverallProgressSoFar * DOWNLOAD_PROGRESS_COUNT / OverallProgressTotal, string.IsNullOrEmpty(displayName) ? null :
                            string.Format(Resources.Strings.DOWNLOADING_SOLUTION_WITH_SIZE_FMT, displayName.Trim(), SizeToString(currentTotalCount), totalSizeString)
                            , displayName);
                    }
                    if (CancellationPending)
                    {
                        WorkEventArgs.Cancel = true;
                        break;
                    }
                }
                while (byteCount > 0);
            }
            catch (Exception)
            {
                // Takes back this file's units on failure, so the overall sum never counts a file
                // that did not finish.
                OverallProgressSoFar -= contentReportedPercent;
                throw;
            }
            // Tops the file up to its full share after the loop, including when the length was
            // unknown (bytesPerPercent 0) or the download was cancelled. Each completed file then
            // adds exactly downloadProgressCount units.
            if (contentReportedPercent < downloadProgressCount)
            {
                OverallProgressSoFar += (downloadProgressCount - contentReportedPercent);
            }
        }

        /// <summary>
        /// Returns false for an empty uri or any failure, with ErrorCode and LastError set, and
        /// never throws. A batch of downloads can therefore go on past a missing file.
        /// </summary>
        public bool Download(string uri, FileStream outStream, int downloadProgressCount = WebDownloadJob.DOWNLOAD_PROGRESS_COUNT, string uriDisplayName = null)
        {
            if (string.IsNullOrEmpty(uri))
                return false;
            using (var job = GetDownloadJob(ref uri).Clone()) // Note: clone is critical to multi-thread application development
            {
                bool result = true;
                try
                {
                    job.GetAndSetWebResponse(uri);
                    using (Stream dataPath = job.GetResponseStream())
                    {
                        DownloadBin(dataPath, outStream, downloadProgressCount, job, uriDisplayName);
                        outStream.Flush();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.HandledException(ex);

                    // don't throw here we want to try all files
                    SetErrorCode(ex);
                    result = false;
                }
                return result;
            }
        }

        /// <summary>
        /// A relative uri is prefixed with the shared job's base URL through the ref parameter, so
        /// the caller sees the absolute form. Subclasses can override this to return a different
        /// job.
        /// </summary>
        protected virtual DownloadJob GetDownloadJob(ref string uri)
        {
            if (IsUriRelative(uri))
            {
                uri = this.Job.URL + uri;
            }
            return this.Job;
        }

        /// <summary>
        /// When the exception carries an "error" data entry, only "403" counts. Otherwise the
        /// message is searched for 404 or 403 (HTTP) or 550 (the FTP file-unavailable reply).
        /// </summary>
        public static bool IsNotFound(Exception ex)
        {
            return ex.Data.Contains("error") ? ("403" == (string)ex?.Data["error"]) : (ex.Message.Contains("404") || ex.Message.Contains("550") || ex.Message.Contains("403")); ;
        }

        protected void SetErrorCode(Exception ex)
        {
            // The code is reset first, so an earlier not-found result never survives a later
            // unrelated error.
            ErrorCode = ErrorEnum.ERROR_UNKNOWN;
            if (IsNotFound(ex))
            {
                ErrorCode = ErrorEnum.ERROR_FILE_NOT_FOUND;
            }
            LastError = ex.Message;
        }

        /// <summary>
        /// Tries each known key with its hash algorithm and returns true on the first match. The
        /// stream must be seekable, because its position is reset before each hash.
        /// </summary>
        protected static bool VerifyFileSignedByHP(Stream fileToVerify, byte[] hpSignature)
        {
            // Reverses the signature bytes in place, once, before the loop, so the caller's array
            // is changed by this call.
            Array.Reverse(hpSignature);
            foreach (var pkInfo in HPPublicKeys)
            {
                using (RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider())
                using (HashAlgorithm hashAlgorithm = HashAlgorithm.Create(pkInfo.HashAlgorithm))
                {
                    fileToVerify.Position = 0;
                    byte[] computedHash = hashAlgorithm.ComputeHash(fileToVerify);

                    RSAalg.ExportParameters(false);
                    RSAalg.PersistKeyInCsp = false;
                    RSAalg.ImportCspBlob(pkInfo.PublicKey);
                    if (RSAalg.VerifyHash(
                        computedHash,
                        CryptoConfig.MapNameToOID(pkInfo.HashAlgorithm),
                        hpSignature))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Expects the signature beside the file, at the same path with DOWNLOAD_FILE_HPSIGN_EXT
        /// appended. It returns false when either file is missing or any step throws.
        /// </summary>
        public static bool VerifyWithHPExternalSignature(string filePath)
        {
            string hpSignPath = filePath + DOWNLOAD_FILE_HPSIGN_EXT;
            byte[] signature = null;
            bool bVerified = false;
            if (File.Exists(filePath) && File.Exists(hpSignPath))
            {
                try
                {
                    using (FileStream sigStream = new FileStream(hpSignPath, FileMode.Open))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            sigStream.CopyTo(memoryStream);
                            signature = memoryStream.ToArray();
                        }
                    }

                    if (signature != null)
                    {
                        using (FileStream dataStream = new FileStream(filePath, FileMode.Open))
                        {
                            bVerified = VerifyFileSignedByHP(dataStream, signature);
                        }
                    }
                }
                catch { }
            }
            return bVerified;
        }

        // RSA public key blob (placeholder)
        private static readonly byte[] _HPPublicKey = new byte[]
        {
            0x00,
        };

        /// <summary>
        /// Keys are tried in array order, so SHA256 is attempted before SHA1.
        /// </summary>
        private static readonly PublicKeyInfo[] HPPublicKeys = new PublicKeyInfo[] {
            new PublicKeyInfo {HashAlgorithm = "SHA256" ,PublicKey = _HPPublicKey},
            new PublicKeyInfo {HashAlgorithm = "SHA1" ,PublicKey = _HPPublicKey}
        };
        private struct PublicKeyInfo
        {
            public string HashAlgorithm;
            public byte[] PublicKey;
        }

        #region check/url utility
        /// <summary>
        /// The argument checks throw before the try, so a proxy name with port 0 or a URL that is
        /// not absolute reaches the caller as an exception. Any failure of the request itself
        /// returns false and stores false in the shared cache.
        /// </summary>
        private static bool CheckInternet(string url, string proxyUrl = null, uint proxyPort = 0)
        {
            bool isProxy = proxyUrl.IsNotNullOrEmpty();
            if (isProxy && proxyPort == 0)
                throw new ArgumentNullException("Both the proxyUrl and proxyPort cannot be null when using proxy.");
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                throw new ArgumentException("Invalid URL " + url + ".");

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.CreateHttp(uri);
                // proxyUrl only decides whether a proxy is applied; the proxy object itself comes
                // from DownloadJob.GetWebProxy.
                if (isProxy)
                {
                    var proxy = DownloadJob.GetWebProxy();
                    if (proxy.IsNotNull())
                    {
                        request.Proxy = proxy;
                    }
                }
                // Success means GetResponse returned. An HTTP error status raises a WebException
                // and counts as no connection.
                using (request.GetResponse())
                {
                }
            }
            catch (WebException ex)
            {
                if (ex.Response.IsNotNull())
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    Logger.Default.Error(response.StatusDescription ?? "");
                }
                else
                {
                    Logger.Default.Error("Internet connection problem.");
                }
                Logger.Default.HandledException(ex);
                _hasConnection = false;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Default.Error("Internet connection problem.");
                Logger.Default.HandledException(ex);
                _hasConnection = false;
                return false;
            }

            _hasConnection = true;
            return true;
        }

        public static bool HasInternetConnection(string proxyUrl = null, uint proxyPort = 0)
        {
            // Outside silent mode a probe always runs, even when a cached result exists.
            if (_hasConnection.HasValue && Properties.Settings.Default.Silent)
                return _hasConnection.Value;
            Logger.Default.WriteLine("Checking Internet connection...");
            if (_connectionTestUrl.IsNullOrEmpty())
            {
                return CheckInternetConnectionList(proxyUrl, proxyPort);
            }
            else
            {
                Logger.Default.WriteLine("Using URL " + _connectionTestUrl + "...");
                bool isInternetConnected = CheckInternet(_connectionTestUrl, proxyUrl, proxyPort);
                // When the remembered URL fails, the configured list is tried next, and a hit
                // there becomes the new remembered URL.
                if (!isInternetConnected)
                {
                    return CheckInternetConnectionList(proxyUrl, proxyPort);
                }
            }
            return true;
        }

        /// <summary>
        /// Tries the non-empty test URLs from settings in order and remembers the first one that
        /// answers. Entries already containing the remembered URL are skipped, since the caller has
        /// just tried it.
        /// </summary>
        private static bool CheckInternetConnectionList(string proxyUrl, uint proxyPort)
        {
            // Place favorite URL here, that will check if internet connection is available
            IEnumerable<string> testUrlList = new string[] {
                Properties.Settings.Default.ConnectionTestUrl1,
                Properties.Settings.Default.ConnectionTestUrl2,
                Properties.Settings.Default.ConnectionTestUrl3,
                Properties.Settings.Default.ConnectionTestUrl4
            }.Where(q => q.IsNotNullOrEmpty());
            foreach (var testUrl in testUrlList)
            {
                if (_connectionTestUrl.IsNullOrEmpty() || !testUrl.Contains(_connectionTestUrl, StringComparison.OrdinalIgnoreCase))
                {
                    string urlGenerated = testUrl;
                    if (IsUriRelative(urlGenerated))
                    {
                        // A configured entry without an http or https scheme is given an HTTPS
                        // scheme before it is probed.
                        urlGenerated = "HTTPS://" + testUrl;
                    }
                    if (CheckInternet(urlGenerated, proxyUrl, proxyPort))
                    {
                        Logger.Default.WriteLine("Using URL " + urlGenerated + "...");
                        _connectionTestUrl = urlGenerated;
                        return true;
                    }
                }
            }
            _connectionTestUrl = null;
            return false;
        }

        /// <summary>
        /// Determines if a url is relative.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns>Returns <c>true</c> if the url is relative.</returns>
        public static bool IsUriRelative(string uri)
        {
            return (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }
        #endregion check/url utility

        #region utility
        /// <summary>
        /// Uses binary units: 1,572,864 becomes 1.5MB and 1536 becomes 1.5KB. Sizes below 1024 are
        /// printed with no unit, and the N1 format follows the current culture.
        /// </summary>
        public static string SizeToString(long size)
        {
            if (size >= 1073741824)
            {
                return string.Format("{0:N1}GB", (double)size / 1.073741824e+9);
            }
            if (size >= 1048576)
            {
                return string.Format("{0:N1}MB", (double)size / 1.048576e+6);
            }
            if (size >= 1024)
            {
                return string.Format("{0:N1}KB", (double)size / 1024.0);
            }
            return string.Format("{0}", size);
        }
        #endregion
        #endregion
    }
    #endregion

    /// <summary>
    /// The version and target values are static and shared by every instance; only Workflow, the
    /// download flag and DownloadOperation belong to each instance.
    /// </summary>
    public class WebRequestParam
	{
        public static string AppVersion { get; private set; }
        public static string UserAgent { get; private set; }
        public static string TargetOSVersion { get; private set; }
        public static string TargetOSArchitecture { get; private set; }
        public static string TargetProductName { get; private set; }
        public static string TargetInfoEncoded { get; private set; }
        /// <summary>
        /// Set by the caller before ToURLParam. It is sent only for solution downloads outside
        /// OSMigration, and it defaults to the enum's zero value.
        /// </summary>
        public JobOperation DownloadOperation;
        public static readonly string PARAM_APPVERSION = "hpia";
        public static readonly string PARAM_WORKFLOW = "wf";
        public static readonly string PARAM_TARGETINFO_ENCODED = "te";
        public static readonly string PARAM_TARGET_PRODUCTNAME = "pn";
        public static readonly string PARAM_TARGET_OSVER = "osv";
        public static readonly string PARAM_TARGET_OSARCHITECTURE = "osa";
        public static readonly string PARAM_DOWNLOAD_SOLUTION_OPERATION = "op";
        public static readonly string PARAM_COMMANDLINE_MODE = "m";
        public Common.TR.WorkFlowType Workflow { get; }
        private readonly bool IsDownloadSolution;
		public WebRequestParam(Common.TR.WorkFlowType workFlow, bool isDownloadSolution = false)
        {
            Workflow = workFlow;
            IsDownloadSolution = isDownloadSolution;
        }
        public static void SetAppVersion(Version appVersion)
        {
            // Version.Build is -1 when the Version was made from two parts, and that value is then
            // printed as is. For 5.1.3 the user agent is the upper-cased PARAM_APPVERSION, a
            // space, then 5.1.3.
            AppVersion = WebUtility.UrlEncode(string.Format("{0}.{1}.{2}", appVersion.Major, appVersion.Minor, appVersion.Build));
            UserAgent = string.Format("{0} {1}", PARAM_APPVERSION.ToUpper(), AppVersion);
        }
        public static void SetTargetInfo(Common.TR.TRKey imageRefKey)
        {
            // All values are cleared first, so an invalid key leaves no stale target from an
            // earlier call.
            TargetInfoEncoded = null;
            TargetProductName = null;
            TargetOSVersion = null;
            TargetOSArchitecture = null;
            if (imageRefKey.IsValid)
            {
                TargetOSVersion = WebUtility.UrlEncode(imageRefKey.OSVersion);
                TargetOSArchitecture = WebUtility.UrlEncode(imageRefKey.OSArchitecture);
                TargetProductName = WebUtility.UrlEncode(imageRefKey.ProductName);
            }
        }
        /// <summary>
        /// Each pair ends in an ampersand, and the last ampersand is removed at the end. With an
        /// Unknown workflow, no target and UI mode the result is "hpia=5.1.3&amp;m=ui". The mode
        /// pair is always added, so the string is never empty when the removal runs.
        /// </summary>
        public string ToURLParam()
        {
            StringBuilder sb = new StringBuilder();
            // If SetAppVersion has not run, this pair has an empty value.
            sb.AppendFormat("{0}={1}&", PARAM_APPVERSION, AppVersion);
            if (Workflow != Common.TR.WorkFlowType.Unknown)
            {
                sb.AppendFormat("{0}={1}&", PARAM_WORKFLOW, (int)Workflow);
            }
            if (!string.IsNullOrEmpty(TargetProductName))
            {
                sb.AppendFormat("{0}={1}&", PARAM_TARGET_PRODUCTNAME, TargetProductName);
            }
            if (!string.IsNullOrEmpty(TargetOSVersion))
            {
                sb.AppendFormat("{0}={1}&", PARAM_TARGET_OSVER, TargetOSVersion);
            }
            if (!string.IsNullOrEmpty(TargetOSArchitecture))
            {
                sb.AppendFormat("{0}={1}&", PARAM_TARGET_OSARCHITECTURE, TargetOSArchitecture);
            }
            if (IsDownloadSolution && Workflow != Common.TR.WorkFlowType.OSMigration)
            {
                sb.AppendFormat("{0}={1}&", PARAM_DOWNLOAD_SOLUTION_OPERATION, (int)DownloadOperation);
            }
            sb.AppendFormat("{0}={1}&", PARAM_COMMANDLINE_MODE, Properties.Settings.Default.Silent ? "cl" : "ui");
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }
        public string AddParams(string url)
        {
            // Joins with a question mark whatever the url already holds.
            return string.Format("{0}?{1}", url, ToURLParam());
        }
    }

    #region WinTrust - PE authenticode
    public sealed class WinTrust
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        /// <summary>
        /// Returns true only when the call returns zero (Success). Every other code, listed or not,
        /// counts as a failed check.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string fileName)
        {
            WinTrustFileInfo winTrustFileInfo = null;
            WinTrustData winTrustData = new WinTrustData(fileName, out winTrustFileInfo);
            try
            {
                // The GUID names the generic verify action that WinVerifyTrust applies.
                var wintrust_action_generic_verify_v2 = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2);

                // INVALID_HANDLE_VALUE as the window handle tells WinVerifyTrust that there is no
                // interactive user.
                WinVerifyTrustResult result = WinVerifyTrust(INVALID_HANDLE_VALUE, wintrust_action_generic_verify_v2, winTrustData);
                return (result == WinVerifyTrustResult.Success);
            }
            finally
            {
                // Both objects are disposed here because winTrustData's unmanaged block holds a
                // pointer to the path string that winTrustFileInfo owns. Neither may be freed
                // before the call returns.
                if (winTrustFileInfo != null) winTrustFileInfo.Dispose();
                if (winTrustData != null) winTrustData.Dispose();
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern WinVerifyTrustResult WinVerifyTrust(
            [In] IntPtr hwnd,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In] WinTrustData pWVTData
        );

        /// <summary>
        /// Bit values mirror the native provider flags and are combined into dwProvFlags.
        /// </summary>
        [Flags]
        enum ProvFlags : uint
        {
            UseIe4TrustFlag = 0x00000001,
            NoIe4ChainFlag = 0x00000002,
            NoPolicyUsageFlag = 0x00000004,
            RevocationCheckNone = 0x00000010,
            RevocationCheckEndCert = 0x00000020,
            RevocationCheckChain = 0x00000040,
            RevocationCheckChainExcludeRoot = 0x00000080,
            SaferFlag = 0x00000100,
            HashOnlyFlag = 0x00000200,
            UseDefaultOsverCheck = 0x00000400,
            LifetimeSigningFlag = 0x00000800,
            CacheOnlyUrlRetrieval = 0x00001000,
            DisableMD2AndMD4 = 0x00002000,
            MOTW = 0x00004000
        }

        enum RevocationChecks : uint
        {
            None = 0x00000000,
            WholeChain = 0x00000001
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustData : IDisposable
        {
            public WinTrustData(string filePath, out WinTrustFileInfo fileInfo)
            {
                // Evaluates as: major above 6, or 6 with minor above 1, or 6.1 with any service
                // pack. In those cases the provider also rejects MD2 and MD4 hashes.
                if (Environment.OSVersion.Version.Major > 6
                    || (Environment.OSVersion.Version.Major == 6 
                    && Environment.OSVersion.Version.Minor > 1 
                    || Environment.OSVersion.Version.Major == 6 
                    && Environment.OSVersion.Version.Minor == 1 
                    && !String.IsNullOrEmpty(Environment.OSVersion.ServicePack)))
                {
                    dwProvFlags |= ProvFlags.DisableMD2AndMD4;
                }
                fileInfo = new WinTrustFileInfo(filePath);
                // Copies the file-info fields into fresh unmanaged memory, so no old contents need
                // freeing. The copied path pointer still belongs to fileInfo.
                pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, pFile, false);
            }

            ~WinTrustData()
            {
                Dispose();
            }

            /// <summary>
            /// Zeroes the pointer after freeing it, so the finalizer's later call finds nothing to
            /// free.
            /// </summary>
            public void Dispose()
            {
                if (pFile != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pFile);
                pFile = IntPtr.Zero;
            }

            /// <summary>
            /// Fields left without a value default to zero: no revocation checks,
            /// StateAction.Ignore and UIContext.Execute.
            /// </summary>
            uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            IntPtr pPolicyCallbackData = IntPtr.Zero;
            IntPtr pSIPClientData = IntPtr.Zero;
            UIChoice dwUIChoice = UIChoice.None;
            RevocationChecks fdwRevocationChecks;
            UnionChoice dwUnionChoice = UnionChoice.File;
            IntPtr pFile = IntPtr.Zero;
            StateAction dwStateAction;
            IntPtr hWVTStateData = IntPtr.Zero;
            String pwszURLReference;
            ProvFlags dwProvFlags = ProvFlags.RevocationCheckChainExcludeRoot;
            UIContext dwUIContext;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustFileInfo : IDisposable
        {
            public WinTrustFileInfo(string filePath)
            {
                // The path is copied to unmanaged memory, which this object owns until Dispose.
                pcwszFilePath = Marshal.StringToCoTaskMemAuto(filePath);
            }
            ~WinTrustFileInfo()
            {
                Dispose();
            }
            public void Dispose()
            {
                if (pcwszFilePath != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pcwszFilePath);
                pcwszFilePath = IntPtr.Zero;
            }
            uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            IntPtr pcwszFilePath = IntPtr.Zero;
            IntPtr hFile = IntPtr.Zero;
            IntPtr pgKnownSubject = IntPtr.Zero;
        }

        /// <summary>
        /// This enum, and the ones after it, hold values that match the native constants, so none
        /// may be renumbered.
        /// </summary>
        enum StateAction : uint
        {
            Ignore = 0x00000000,
            Verify = 0x00000001,
            Close = 0x00000002,
            AutoCache = 0x00000003,
            AutoCacheFlush = 0x00000004
        }

        enum UIChoice : uint
        {
            All = 1,
            None = 2,
            NoBad = 3,
            NoGood = 4
        }

        enum UIContext : uint
        {
            Execute = 0,
            Install = 1
        }

        enum UnionChoice : uint
        {
            /// <summary>
            /// File is 1, and each later member counts up by one.
            /// </summary>
            File = 1,
            Catalog,
            Blob,
            Signer,
            Certificate
        }

        enum WinVerifyTrustResult : uint
        {
            Success = 0,
            ProviderUnknown = 0x800B0001,           // Trust provider is not recognized on this system
            ActionUnknown = 0x800B0002,             // Trust provider does not support the specified action
            SubjectFormUnknown = 0x800B0003,        // Trust provider does not support the form specified for the subject
            SubjectNotTrusted = 0x800B0004,         // Subject failed the specified verification action
            FileNotSigned = 0x800B0100,             // TRUST_E_NOSIGNATURE - File was not signed
            SubjectExplicitlyDistrusted = 0x800B0111,   // Signer's certificate is in the Untrusted Publishers store
            SignatureOrFileCorrupt = 0x80096010,    // TRUST_E_BAD_DIGEST - file was probably corrupt
            SubjectCertExpired = 0x800B0101,        // CERT_E_EXPIRED - Signer's certificate was expired
            SubjectCertificateRevoked = 0x800B010C, // Subject's certificate was revoked
            UntrustedRoot = 0x800B0109,             // CERT_E_UNTRUSTEDROOT - A certification chain could not be built to a trusted root authority.
        }
    }
    #endregion
}
