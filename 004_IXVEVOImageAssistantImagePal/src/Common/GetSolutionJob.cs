/*
 * Downloads the selected recommendations' solution packages on parallel background threads, then
 * optionally extracts them, builds their install scripts and runs them. DoWork makes up to
 * NUM_RETRIES passes over the selected recommendations in category order. On each pass it starts a
 * thread per recommendation not yet downloaded through CreateDownloadThread, holding back while
 * the number of distinct package ids in flight reaches the MaxDownloadNum setting. Each thread
 * calls GetSolution, which either hands off to the solution's own Download or fetches binary, CVA
 * and release notes via GetSolutionSoftpaq; SolutionDownloadCompleted then unpacks the result. The
 * recommendation sets and result lists are shared across threads under _downloadSync, which DoWork
 * creates, so DoWork must run before the helpers that lock it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;
using IXVEVO.ImageAssistant.ImagePal.Views;


namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Job to download solution components
    /// </summary>
    internal class GetSolutionJob : WebDownloadJob
    {
        #region constants
        /// <summary>
        /// Local file names are the package id plus one of these extensions; .iso replaces .exe
        /// when the package URL itself ends in .iso.
        /// </summary>
        private const string SOFTPAQ_BIN_FILEEXT = ".exe";
        private const string SOFTPAQ_CVA_FILEEXT = ".cva"; //CVA from CVA URL
        private const string SOFTPAQ_ISO_FILEEXT = ".iso";
        /// <summary>
        /// Number of passes DoWork makes; the final pass lets GetSolutionSoftpaq tolerate a failed
        /// CVA or release-notes download instead of failing the package.
        /// </summary>
        private const int NUM_RETRIES = 3;
        /// <summary>
        /// Progress units per selected item for the install phase, on top of the 100 units per item
        /// used for downloading; DoInstall adds this amount after each selected item.
        /// </summary>
        private const int INSTALL_PROGRESS_COUNT = 5;
        /// <summary>
        /// Progress % to be reported in non-interactive mode via console
        /// </summary>
        private const double ESTIMATED_PROGRESS_PERCENTAGE = 40; // this is an "estimated" number
        #endregion

        #region private variables
        /// <summary>
        /// Source of the selected items; TotalItemsChecked sizes the progress totals and Items is
        /// walked by both the download passes and DoInstall.
        /// </summary>
        private readonly Recommendations _recommendations;
        /// <summary>
        /// Created fresh at the start of DoWork and null before it, so IsDownloaded,
        /// NumSoftpaqsDownloading and GetSolution only work once DoWork has started.
        /// </summary>
        private object _downloadSync;
        /// <summary>
        /// Anything other than DownloadOnly makes downloads unpack into the unpack folder;
        /// DownloadAndInstall additionally runs DoInstall at the end.
        /// </summary>
        private readonly JobOperation _jobOperation;
        /// <summary>
        /// Keeps the most recent DownloadJobAWS created by GetDownloadJob so Dispose can release
        /// it; each later relative URI overwrites this reference.
        /// </summary>
        private DownloadJob _awsDownloadJob;
        #endregion

        #region getters/setters
        public string DownloadFolder { get; }
        public PasswordBIOSAdmin BiosAdminPassword { get; private set; }
        /// <summary>
        /// Both lists are replaced at each DoWork; GetSolution appends to them and moves failed
        /// entries with a matching id into SuccessfullyDownloaded once that id succeeds.
        /// </summary>
        public List<SolutionSoftpaq> SuccessfullyDownloaded { get; private set; }
        public List<SolutionSoftpaq> FailedToDownload { get; private set; }
        /// <summary>
        /// When true, CVA and release notes are always re-fetched, the signature and checksum check
        /// on the binary is skipped, and the install-sequence, OnDownloaded and install steps after
        /// the passes do not run.
        /// </summary>
        public bool CvaHtmlOnly { get; }
        public bool MoveFiles { get; }
        /// <summary>
        /// Step passed with each non-interactive progress message; DoWork replaces it with
        /// ESTIMATED_PROGRESS_PERCENTAGE divided by the selected item count, e.g. 8 items give 40 /
        /// 8 = 5.
        /// </summary>
        private double _noninteractiveProgressStepSize = 2; //default is 2
        #endregion

        #region constructors
        /// <summary>
        /// progWnd must be a GetSolutionProgressWnd: the 'as' casts below yield null for any other
        /// window and the member access then throws. The job operation is also written into
        /// requestParam, so the caller's object is changed.
        /// </summary>
        public GetSolutionJob(ProgressWindow progWnd, Recommendations recommendations, string downloadFolder, PasswordBIOSAdmin biosAdminPassword,
            JobOperation jobOperation, WebRequestParam requestParam, bool cvaHtmlOnly = false, bool moveFiles = true) : base(progWnd)
        {
            _recommendations = recommendations;
            DownloadFolder = downloadFolder;
            BiosAdminPassword = biosAdminPassword;
            CvaHtmlOnly = cvaHtmlOnly;
            MoveFiles = moveFiles;
            RequestParam = requestParam;
            requestParam.DownloadOperation = jobOperation;
            _jobOperation = jobOperation;
            _ProgressBar = (_ProgressWindow as GetSolutionProgressWnd).progressBar;
            _TextBlockDescription = (_ProgressWindow as GetSolutionProgressWnd).Description;
        }

        /// <summary>
        /// Managed members are released only on an explicit Dispose(true), once, guarded by
        /// _Disposed; the base class is always called so its own cleanup still happens.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {

                    if (_awsDownloadJob != null)
                    {
                        _awsDownloadJob.Dispose();
                        _awsDownloadJob = null;
                    }

                    // The BIOS admin password object is owned by this job and disposed with it, so
                    // callers must not keep using the instance they passed in.
                    if (BiosAdminPassword != null)
                    {
                        BiosAdminPassword.Dispose();
                        BiosAdminPassword = null;
                    }
                }
            }

            base.Dispose(disposing);
        }
        #endregion
        
        #region overridables
        /// <summary>
        /// Copies the application settings into the download base class; HTTP is forced by clearing
        /// _UseAWS regardless of settings, and the offline repository paths are set before the
        /// connection info call that follows.
        /// </summary>
        public void SetConnectionInfo(ImagePal.Properties.Settings settings)
        {
            _UseAWS = false; //UI should be always using http
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineKBRelativePath = settings.OfflineKBRelativePath;
            OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            // HTTPURL2 contains the HTTP url
            SetConnectionInfo(string.Empty, string.Empty, settings.FTPURL, settings.HTTPURL2, settings.FTPUser, settings.FTPPassword, true);

            // The proxy password is stored encrypted in settings and is decrypted here just before
            // being handed to SetProxyInfo.
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// Relative URIs are served by a new DownloadJobAWS unless that class's fallback flag is
        /// set; absolute URIs, or any URI while the flag is set, go to the base implementation.
        /// </summary>
        protected override DownloadJob GetDownloadJob(ref string uri)
        {
            if (IsUriRelative(uri) && !DownloadJobAWS.FallbackToHPDotCom)
            {
                _awsDownloadJob = new DownloadJobAWS(uri);
                return _awsDownloadJob;
            }
            return base.GetDownloadJob(ref uri);
        }

        /// <summary>
        /// Per-solution completion-downloaded related operations: update details
        /// </summary>
        /// <param name="recommendation"></param>
        /// <param name="downloadedRecommendation"></param>
        /// <param name="curMsg"></param>
        /// <remarks>this method generally runs in the background per-solution download therad</remarks>
        private void SolutionDownloadCompleted(ImagePal.ViewModels.Recommendation recommendation, HashSet<ImagePal.ViewModels.Recommendation> downloadedRecommendation, string curMsg)
        {
            // Runs on the download thread after GetSolution succeeded; the recommendation is
            // recorded under the lock because DoWork and other threads read this set concurrently.
            ReportProgress(OverallProgressSoFar * 100 / OverallProgressTotal, curMsg);
            Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);

            lock (_downloadSync)
            {
                downloadedRecommendation.Add(recommendation);
            }

            SolutionSoftpaq sol = Solutions.GetSolution(recommendation);

            if (sol != null)
            {
                // The unpack folder is supplied only when the operation will unpack; DownloadOnly
                // passes null.
                string installCmd = sol.CVASilentInstall;
                sol.OnInstallScriptParams(ref installCmd,
                    (_jobOperation != JobOperation.DownloadOnly) ? CfgSettings.Default.UnpackFolder(sol, null, true, DownloadFolder) : null);
            }

            // Unpacking happens for every operation except DownloadOnly, and also for
            // metadata-only runs even when the operation is DownloadOnly.
            if (_jobOperation != JobOperation.DownloadOnly || CvaHtmlOnly)
            {
                // If this solution object has no path yet but its id is already in
                // SuccessfullyDownloaded, the downloaded state is copied from a recommendation
                // already recorded, avoiding a second download. IsDownloaded takes the same lock,
                // which Monitor allows on the owning thread.
                if (sol != null && string.IsNullOrEmpty(sol.DownloadedPath) && !string.IsNullOrEmpty(sol.Info.Id) && IsDownloaded(sol)) //can avoid second download
                {
                    lock (_downloadSync)
                    {
                        var downloadedSol =
                            Solutions.GetDownloadedSolution(sol.Info.Id, downloadedRecommendation);
                        if (downloadedSol != null)
                        {
                            sol.CopyDownloaded(downloadedSol);
                        }
                    }
                }

                // ISO packages are never extracted here; other packages are extracted at most once
                // per run because DoWork clears SoftpaqExtracted before the passes start.
                if (sol != null && !string.IsNullOrEmpty(sol.DownloadedPath))
                {
                    var sp = new Softpaq(sol.DownloadedPath);
                    if (
                        !sol.DownloadedPath.EndsWith(SOFTPAQ_ISO_FILEEXT,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        if (!sol.SoftpaqExtracted)
                        {
                            // extract should take a long time, some time more than Unpacker's timeout. 
                            // if time out to extract, it will download the soft and extract again
                            curMsg = string.Format(Strings.EXTRACTING_SOFTPAQ, sol.Info.Id);
                            ReportProgress(OverallProgressSoFar * 100 / OverallProgressTotal, curMsg);
                            Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);

                            // CvaHtmlOnly and MoveFiles are forwarded unchanged to the extractor,
                            // and the unpack folder is resolved with the negated CvaHtmlOnly flag.
                            sp.Extract(sol, CfgSettings.Default.UnpackFolder(sol, null, !CvaHtmlOnly, DownloadFolder), true, CvaHtmlOnly, MoveFiles);
                        }

                        // install.cmd is regenerated only when the solution asks for a script and
                        // the existing one is missing or reported as modified.
                        if (sol.CreateInstallScript && !sp.InstallCmdExistsAndUnmodified(sol)) sp.CreateInstallCmd(sol);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the distinct package ids among pending recommendations, counting only Softpaq
        /// solutions with a non-empty id. Example: three pending recommendations sharing one id
        /// plus one with another id give an array of length 2; others never hold back the throttle.
        /// </summary>
        private string[] NumSoftpaqsDownloading(HashSet<ImagePal.ViewModels.Recommendation> pendingDownloadRecommendations)
        {
            // Download threads remove entries from the pending set as they finish, so the walk
            // must hold the same lock.
            lock (_downloadSync)
            {
                var solIds = new HashSet<string>();
                foreach (var rec in pendingDownloadRecommendations)
                {
                    var sol = Solutions.GetSolution(rec);
                    if (sol != null && sol.Type == Solution.SolutionType.Softpaq &&
                            sol.Info != null && !string.IsNullOrEmpty(sol.Info.Id))
                    {
                        // this downloading softpaq may be the same as one of those alreay in the list
                        solIds.Add(sol.Info.Id);
                    }
                }

                return solIds.ToArray();
            }
        }

        /// <summary>
        /// Download Solution sequentially in background worker.
        /// This method should ONLY raise exceptions that prevent the background job
        /// from continuing (e.g. cancel triggered by user.) 
        /// Otherwise handle exceptions and return status via a class variable. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks>this method runs in the background thread</remarks>
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // Each selected item weighs 100 units, matching the totalProgressChunk of 100 passed
            // to GetSolution. Example: 4 items with DownloadAndInstall give 400 + 4 × 5 = 420.
            OverallProgressTotal = _recommendations.TotalItemsChecked *100;
            OverallProgressSoFar = 0;
            if (_jobOperation == JobOperation.DownloadAndInstall)
            {
                //estimate there's some progress when installing each one
                OverallProgressTotal += _recommendations.TotalItemsChecked * INSTALL_PROGRESS_COUNT;
            }
            _noninteractiveProgressStepSize = ESTIMATED_PROGRESS_PERCENTAGE / _recommendations.TotalItemsChecked;

            WorkEventArgs = e;
            // A new lock object and new result lists per run, so results from an earlier run are
            // not carried over.
            _downloadSync = new object();
            SuccessfullyDownloaded = new List<SolutionSoftpaq>();
            FailedToDownload = new List<SolutionSoftpaq>();

            // Clearing SoftpaqExtracted makes SolutionDownloadCompleted extract each selected
            // package the first time it completes in this run.
            foreach (var r in _recommendations.Items)
            {
                if (r.IsSelected)
                {
                    SolutionSoftpaq sol = Solutions.GetSolution(r);
                    if (sol != null)
                        sol.SoftpaqExtracted = false;
                }
            }

            var downloadedRecommendations = new HashSet<ImagePal.ViewModels.Recommendation>();
            var pendingDownloadRecommendations = new HashSet<ImagePal.ViewModels.Recommendation>();
            // this is a list of downloading threads
            var threads = new List<Thread>();

            // Each finishing thread sets this event and the wait loops re-query the pending count
            // after every wake, so several Set calls collapsing into one signal do not leave
            // DoWork waiting on a count.
            using (var eventDownloadCompleted = new AutoResetEvent(false))
            {
                // A later pass only starts recommendations missing from downloadedRecommendations,
                // so only those that failed earlier are tried again.
                for (int retry = 0; retry < NUM_RETRIES; retry++)
                {
                    // Ordering by CategoryInt decides which categories get download threads
                    // started first.
                    foreach (var r in _recommendations.Items.OrderBy(i => i.CategoryInt))
                    {
                        if (r.IsSelected)
                        {
                            // Raising retry past the limit makes the outer loop end as well once
                            // this break leaves the inner loop.
                            if (CancellationPending)
                            {
                                WorkEventArgs.Cancel = true;
                                retry += NUM_RETRIES;
                                break;
                            }

                            lock(_downloadSync)
                            {
                                // Skips the recommendation when it, or another with the same
                                // SoftpaqIdAsInt, has already completed; the continue also
                                // releases the lock.
                                if (downloadedRecommendations.Contains(r) ||
                                    downloadedRecommendations.Any(i => i.SoftpaqIdAsInt == r.SoftpaqIdAsInt))
                                {
                                    // already has the same one is download completed;
                                    continue;
                                }
                            }

                            // find out all the softpaqs are being downloading
                            var solIdsDownloading = NumSoftpaqsDownloading(pendingDownloadRecommendations);
                            // we can have 3 recommendations (e.g.) to download soft098, but these 3 recommendations just need 
                            // to download one softpaq. If max num is set to 1, so should break for the 2nd recommendation.
                            // otherwise, it will download 3 times and database utils will report there are 3 instances using 
                            // soft098 executable and crash
                            while (!CancellationPending && solIdsDownloading.Length >= Settings.Default.MaxDownloadNum)
                            {
                                // Blocks until some thread finishes, then recounts; the loop also
                                // ends when cancellation is seen after a wake.
                                eventDownloadCompleted.WaitOne();
                                solIdsDownloading = NumSoftpaqsDownloading(pendingDownloadRecommendations);
                            }
                            // Starting is skipped after cancellation, but the recommendation is
                            // not marked, so the outer check stops the pass on the next selected
                            // item.
                            if (!CancellationPending)
                            {
                                // those downloading may be the same solutions of this recommendation, please check
                                CreateDownloadThread(downloadedRecommendations, pendingDownloadRecommendations, threads, 
                                    eventDownloadCompleted, retry, r);
                            }
                        }
                    }

                    // wait till all solutions of this retry are downloaded
                    var downloadingSolutionIds = NumSoftpaqsDownloading(pendingDownloadRecommendations);
                    // Draining every thread of this pass first means the next pass sees the final
                    // downloaded set and does not restart packages still in progress.
                    while (!CancellationPending && downloadingSolutionIds.Length > 0)
                    {
                        eventDownloadCompleted.WaitOne();
                        downloadingSolutionIds = NumSoftpaqsDownloading(pendingDownloadRecommendations);
                    }
                }

                // Threads from all passes are joined, including any still running after a
                // cancellation, before post-processing reads the shared sets.
                foreach (var t in threads)
                {
                    t.Join();
                }
            }

            // Install ordering, the OnDownloaded hook and installation are all skipped in
            // metadata-only runs.
            if (!CvaHtmlOnly)
            {
                // downloaded one or more solutions, should setup the install sequence per the install order saved in CVA
                _recommendations.SetupInstallSequencePerKB();

                // execute the further action if successfully downloaded
                Solutions.OnDownloaded(downloadedRecommendations.ToArray(), CfgSettings.Default.DownloadFolder(null, DownloadFolder, false), _jobOperation != JobOperation.DownloadOnly);

                if(_jobOperation == JobOperation.DownloadAndInstall)
                    DoInstall();
            }

            // The final 100% message is sent only when the run was not cancelled.
            if (!CancellationPending)
            {
                ReportProgress(100, Strings.COMPLETED);
                Utilities.SendNoninteractiveProgressMessage(Strings.COMPLETED, 0);
            }
        }

        /// <summary>
        /// Create/start the thread to download a solution
        /// </summary>
        /// <remarks>this method should not block in order to large number downloading thread can be started</remarks>
        private void CreateDownloadThread(HashSet<ImagePal.ViewModels.Recommendation> downloadedRecommendations, HashSet<ImagePal.ViewModels.Recommendation> pendingDownloadRecommendations, 
            List<Thread> threads, AutoResetEvent eventDownloadCompleted, int currentRetry, ImagePal.ViewModels.Recommendation recommendation)
        {
            //lambda (define what is thread run when started)
            var t = new Thread(() =>
            {
                // Thread body: reports the start, downloads through GetSolution and, on success,
                // runs the per-solution completion steps on this same thread.
                var curMsg = string.Format(Strings.DOWNLOADING_SOLUTION_FMT, recommendation.Component);
                ReportProgress(OverallProgressSoFar * 100 / OverallProgressTotal, curMsg);
                Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);

                SolutionSoftpaq sol = Solutions.GetSolution(recommendation);
                if (sol != null)
                {
                    if (sol.Info != null && !string.IsNullOrEmpty(sol.Info.Id))
                    {
                        // some rec.s have downloaded the same solution, if not, download it. otherwise, don't download
                        lock (sol.Info.Id)
                        {
                            // Locking on the id string makes threads holding the same string
                            // object run one at a time, so a later one finds the first result
                            // through IsDownloaded. lastRetry is true on the final pass, e.g.
                            // currentRetry 2 gives 3 >= 3.
                            if (GetSolution(recommendation, sol, 100, currentRetry, currentRetry + 1 >= NUM_RETRIES, false, _jobOperation != JobOperation.DownloadOnly))
                            {
                                SolutionDownloadCompleted(recommendation, downloadedRecommendations, curMsg);
                            }
                        }
                    }
                    else
                    {
                        if(GetSolution(recommendation, sol, 100, currentRetry, currentRetry + 1 >= NUM_RETRIES, false, _jobOperation != JobOperation.DownloadOnly))
                        {
                            SolutionDownloadCompleted(recommendation, downloadedRecommendations, curMsg);
                        }
                    }
                }
                // Runs whether the download succeeded or not, so the wait loops in DoWork always
                // see this recommendation leave the pending set.
                lock (_downloadSync)
                {
                    pendingDownloadRecommendations.Remove(recommendation);
                    eventDownloadCompleted.Set();
                }
                return;
            });

            // The recommendation is added to the pending set before the thread starts, so the
            // thread's own removal can never come first and the next count already includes it.
            lock (_downloadSync)
            {
                pendingDownloadRecommendations.Add(recommendation);
            }
            threads.Add(t);
            // Background threads do not keep the process alive if the application exits while
            // downloads run.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Perform install
        /// </summary>
        protected void DoInstall()
        {
            // Holds lower-cased ids so each package is installed at most once even when several
            // recommendations share it.
            var processed = new List<string>();
            SolutionSoftpaq solution;
            var isBeamEnabled = ViewModelLocator.Locator.AnalyzeImageSecurity.SecurityCenter.IsBeamEnabled;

            // Items with the highest InstallSequence are installed first.
            foreach (var r in _recommendations.Items.OrderByDescending(i => i.InstallSequence))
            {
                if (r.IsSelected)
                {
                    if (CancellationPending)
                    {
                        WorkEventArgs.Cancel = true;
                        break;
                    }

                    solution = Solutions.GetSolution(r);
                    string curMsg = string.Format(Strings.INSTALLING_SOLUTION_FMT, r.Component);

                    // Only packages with both a downloaded path and an unpack folder are
                    // installed; other selected items still advance the progress bar below.
                    if (solution != null && !string.IsNullOrEmpty(solution.DownloadedPath) && !string.IsNullOrEmpty(solution.UnpackFolderPath) && !processed.Contains(solution.Info.Id.ToLower()))
                    {
                        // A failed pre-install step or security status check skips the item
                        // entirely, including its progress increment.
                        if (!solution.PreInstall() || !solution.Check_Beam_Status(isBeamEnabled))
                            continue;

                        ReportProgress(OverallProgressSoFar * 100 / OverallProgressTotal, curMsg);
                        Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);
                        try
                        {
                            // The script is looked up in the same unpack folder used during
                            // extraction, and the stored MD5 is passed to Install with it.
                            string solutionInstallFile = Path.Combine(CfgSettings.Default.UnpackFolder(solution, null, true, DownloadFolder), "install.cmd");
                            if (!solution.Install(solutionInstallFile, solution.InstallCmdMD5))
                                continue;
                        }
                        catch (Exception e)
                        {
                            // An install exception is logged and swallowed; the id is still marked
                            // processed and progress still advances, so the loop goes on to the
                            // next item.
                            Logger.Default.HandledException(e, false);
                        }
                        processed.Add(solution.Info.Id.ToLower());
                    }
                    OverallProgressSoFar += INSTALL_PROGRESS_COUNT; //ensure some progress bar when solution is installed
                    ReportProgress(OverallProgressSoFar * 100 / OverallProgressTotal, curMsg);
                    Utilities.SendNoninteractiveProgressMessage(curMsg,_noninteractiveProgressStepSize);
                }
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Matches on Info.Id rather than object identity, so a package counts as downloaded when
        /// any solution sharing its id succeeded.
        /// </summary>
        private bool IsDownloaded(SolutionSoftpaq sol)
        {
            lock (_downloadSync)
            {
                var downloaded = false;
                foreach (var s in SuccessfullyDownloaded)
                {
                    if (s.Info.Id == sol.Info.Id)
                    {
                        downloaded = true;
                        break;
                    }
                }

                return downloaded;
            }
        }

        /// <summary>
        /// Remove the solution from one list and add to another one
        /// </summary>
        /// <param name="sol"></param>
        /// <param name="removeFrom"></param>
        /// <param name="addTo"></param>
        private void RemoveFromAndAddTo(SolutionSoftpaq sol, List<SolutionSoftpaq> removeFrom, List<SolutionSoftpaq> addTo)
        {
            // Moves the first entry with a matching id, breaks out at once so the modified list is
            // no longer enumerated, and recurses to find the next. Example: two failed entries
            // with the id end up both moved after two nested calls.
            foreach (var s in removeFrom)
            {
                if (s.Info.Id == sol.Info.Id)
                {
                    addTo.Add(s);
                    removeFrom.Remove(s);
                    RemoveFromAndAddTo(sol, removeFrom, addTo); // for the rest ones
                    break;
                }
            }
        }
        /// <summary>
        /// Download softpaq pontentially doing retry if requested
        /// </summary>
        /// <param name="r"></param>
        /// <param name="sol"></param>
        /// <param name="totalProgressChunk"></param>
        /// <param name="lastRetry"></param>
        /// <param name="forceRedownload"></param>
        /// <param name="isDownloadAndExtract"></param>
        /// <returns></returns>
        private bool GetSolutionSoftpaq(ImagePal.ViewModels.Recommendation r, SolutionSoftpaq sol, int totalProgressChunk, bool lastRetry, bool forceRedownload = false, bool isDownloadAndExtract = false)
        {
            bool success;
            // The chunk is split binary half, CVA quarter, release notes the rest. Example: 100
            // gives 50, 25 and 25; 10 would give 5, 2 and 3.
            int bcProgress = totalProgressChunk/2;//BC progress: half of total progress chunks
            int cvaProgress = totalProgressChunk/4;//Cva progress: 1/4 of total
            int htmlProgress = totalProgressChunk - bcProgress - cvaProgress;//html progress: the rest of total

            try
            {
                sol.HPSign = false;
                // FailedURI always holds the URI currently being fetched, so on failure it names
                // the file that failed; GetSolution clears it on success.
                sol.FailedURI = Recommendations.AddProtocolToURI(sol.Info.Url, _UseFTP);
                // An ISO package is saved with the .iso extension and skips the signature and
                // checksum check below.
                bool solutionOrDriverPack = sol.FailedURI.EndsWith(SOFTPAQ_ISO_FILEEXT, StringComparison.OrdinalIgnoreCase);
                string downloadFolder = CfgSettings.Default.DownloadFolder(sol, DownloadFolder, true);
                // for some reason no updated file extension. so I have to hard-coding to check
                string binFilePath = Path.Combine(downloadFolder,
                    sol.Info.Id + (solutionOrDriverPack ? SOFTPAQ_ISO_FILEEXT : SOFTPAQ_BIN_FILEEXT));

                // When the download folder is the configured offline repository, nothing is
                // fetched: existing files are used as they are and only the progress is advanced.
                bool usingRepository = Properties.Settings.Default.UseRepository &&
                                       !string.IsNullOrEmpty(Properties.Settings.Default.OfflineRepositoryPath) &&
                                       Utilities.NormalizePath(downloadFolder).Equals(Utilities.NormalizePath(Properties.Settings.Default.OfflineRepositoryPath));

                // An existing file is checked against SHA-256 when known, else MD5; a mismatch or
                // any error while hashing forces a re-download, while a file with neither hash
                // known is kept.
                success = File.Exists(binFilePath);

                if (success) //softpaq is already there, check checksum
                {
                    try
                    {
                        string currentChecksum = string.Empty;
                        if (!string.IsNullOrEmpty(sol.Info.Sha256))
                        {
                            currentChecksum = GetSha256Hash(binFilePath);
                            forceRedownload = forceRedownload || !sol.Info.Sha256.Equals(currentChecksum, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else if (!string.IsNullOrEmpty(sol.Info.MD5))
                        {
                            currentChecksum = GetMd5Hash(binFilePath);
                            forceRedownload = forceRedownload || !sol.Info.MD5.Equals(currentChecksum, StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                    catch
                    {
                        forceRedownload = true;
                    }
                }

                if (!usingRepository && (forceRedownload || !success))
                {
                    // FileMode.Create truncates any existing file; a partial file left by a failed
                    // download is deleted so the next pass does not treat it as present.
                    using (FileStream s = new FileStream(binFilePath, FileMode.Create))
                    {
                        success = Download(sol.FailedURI, s, bcProgress, r.Component);
                        s.Close();

                        if (!success && File.Exists(binFilePath))
                        {
                            File.Delete(binFilePath);
                        }
                    }
                }
                else
                {
                    OverallProgressSoFar += bcProgress;
                }

                if (CvaHtmlOnly)
                {
                    forceRedownload = true;
                    sol.CVADownloaded = false;
                    sol.HTMLDownloaded = false;
                }
                else if (success && !solutionOrDriverPack) // ignore cva, html for osd drivers
                    {
                    // check authenticode sig to check file is valid
                    var softpaq = new Softpaq(binFilePath);

                    // A binary that lacks the expected signature or fails its checksum is deleted,
                    // marked failed, and its bcProgress subtracted from the running total.
                    sol.HPSign = softpaq.IsSignedByHP;
                    if (sol.HPSign)
                    {
                        string currentChecksum;
                        var matched = false;
                        if (!string.IsNullOrEmpty(sol.Info.Sha256))
                        {
                            currentChecksum = GetSha256Hash(binFilePath);
                            matched = sol.Info.Sha256.Equals(currentChecksum, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else if (!string.IsNullOrEmpty(sol.Info.MD5))
                        {
                            currentChecksum = GetMd5Hash(binFilePath);
                            matched = sol.Info.MD5.Equals(currentChecksum, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else
                        {
                            // With no checksum published, a correctly signed file is accepted on
                            // the signature alone.
                            matched = true;
                        }
                        // checksum doesn't match, mark this as failed download
                        if (!matched)
                        {
                            success = false;
                            sol.CVADownloaded = false;
                            sol.HTMLDownloaded = false;
                            OverallProgressSoFar -= bcProgress;
                            try
                            {
                                File.Delete(binFilePath);
                            }
                            catch { } // keep going...
                        }
                    }
                    else //not IXVEVO signed
                    {
                        success = false;
                        sol.CVADownloaded = false;
                        sol.HTMLDownloaded = false;
                        OverallProgressSoFar -= bcProgress;
                        try // remove potentially corrupted file
                        {
                            File.Delete(binFilePath);
                        }
                        catch { } // keep going...
                    }
                }

                if (success)
                {
                    sol.DownloadedPath = binFilePath;

                    sol.FailedURI = Recommendations.AddProtocolToURI(sol.Info.CvaUrl, _UseFTP);
                    // When the CVA URL ends in .iso, no CVA is fetched and CVADownloaded stays
                    // false.
                    bool cvaUriIsIso = sol.FailedURI.EndsWith(SOFTPAQ_ISO_FILEEXT, StringComparison.OrdinalIgnoreCase);
                    // In extract mode the CVA and release notes are looked for in the unpack
                    // folder, otherwise in the download folder; they are always downloaded into
                    // downloadFolder.
                    string unpackFolder = isDownloadAndExtract
                        ? CfgSettings.Default.UnpackFolder(sol, null, true, DownloadFolder)
                        : CfgSettings.Default.DownloadFolder(sol, DownloadFolder, true);
                    string cvaFilePath = Path.Combine(downloadFolder, sol.Info.Id + SOFTPAQ_CVA_FILEEXT);
                    string cvaSolLocalFilePath = Path.Combine(unpackFolder, sol.Info.Id + SOFTPAQ_CVA_FILEEXT);
                    sol.CVADownloaded = !cvaUriIsIso ;

                    // download CVA
                    if (!cvaUriIsIso && (forceRedownload || (!isDownloadAndExtract && !File.Exists(cvaFilePath) || isDownloadAndExtract && !File.Exists(cvaSolLocalFilePath))))
                    {
                        if (!usingRepository)
                        {
                            using (FileStream s = new FileStream(cvaFilePath, FileMode.Create))
                            {
                                success = Download(Recommendations.AddProtocolToURI(sol.FailedURI, _UseFTP), s, cvaProgress);
                                s.Close();

                                if (!success)
                                {
                                    if (File.Exists(cvaFilePath))
                                    {
                                        File.Delete(cvaFilePath);
                                    }

                                    // On the final pass a failed CVA download is tolerated:
                                    // success is restored and only CVADownloaded records the
                                    // failure.
                                    if (lastRetry)
                                    {
                                        //mark cva for failure and move on
                                        success = true;
                                        sol.CVADownloaded = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            OverallProgressSoFar += cvaProgress;
                        }
                    }
                    else
                    {
                        OverallProgressSoFar += cvaProgress;
                    }

                    sol.FailedURI = Recommendations.AddProtocolToURI(sol.Info.ReleaseNotesUrl, _UseFTP);
                    string htmlFilePath = Path.Combine(downloadFolder, sol.Info.Id + ".html");
                    string htmlSolLocalFilePath = Path.Combine(unpackFolder, sol.Info.Id + ".html");
                    // Assumed true and cleared only when a final-pass download of the release
                    // notes fails.
                    sol.HTMLDownloaded = true;

                    // download release notes
                    if (forceRedownload || (!isDownloadAndExtract && !File.Exists(htmlFilePath) || isDownloadAndExtract && !File.Exists(htmlSolLocalFilePath)))
                    {
                        if (!usingRepository)
                        {
                            using (FileStream s = new FileStream(htmlFilePath, FileMode.Create))
                            {
                                success = Download(Recommendations.AddProtocolToURI(sol.FailedURI, _UseFTP), s, htmlProgress);
                                s.Close();
                                if (!success)
                                {
                                    if (File.Exists(htmlFilePath))
                                    {
                                        File.Delete(htmlFilePath);
                                    }

                                    // Same final-pass tolerance as for the CVA, recorded in
                                    // HTMLDownloaded.
                                    if (lastRetry)
                                    {
                                        //mark html for failure and move on
                                        success = true;
                                        sol.HTMLDownloaded = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            OverallProgressSoFar = htmlProgress + OverallProgressSoFar;
                        }
                    }
                    else
                    {
                        OverallProgressSoFar = htmlProgress + OverallProgressSoFar;
                    }
                }

                //This is to set the default InstallType or MSIUninstallGUID
                GetAdditionalSoftpaqInfoFromCva(sol, isDownloadAndExtract);
            }
            catch (Exception e)
            {
                // Any exception fails the package; its message is kept in LastError, which
                // GetSolution copies into FailedURIErrMessage.
                Logger.Default.HandledException(e, true);
                LastError = e.Message;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Calculate the file hash for the Softpaq to ensure integrity
        /// </summary>
        /// <param name="binFilePath">Path to the downloaded file</param>
        /// <returns>MD5 value</returns>
        public static string GetMd5Hash(string binFilePath)
        {
            // Produces 32 lowercase hex characters; callers compare against the published value
            // ignoring case.
            string result;
            using (MD5 md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(binFilePath))
                {
                    // Compute hash
                    var hash = md5.ComputeHash(stream);

                    // Convert binary MD5 result to hex string
                    var sb = new StringBuilder();
                    foreach (var b in hash)
                    {
                        sb.Append(b.ToString("x2"));
                    }

                    result = sb.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters by the same byte-to-hex conversion as GetMd5Hash.
        /// </summary>
        public static string GetSha256Hash(string binFilePath)
        {
            string result = string.Empty;

            using (var sha256Hash = SHA256.Create())
            {
                using (var stream = File.OpenRead(binFilePath))
                {
                    var bytes = sha256Hash.ComputeHash(stream);

                    // Convert byte array to a string   
                    var builder = new StringBuilder();
                    for (var i = 0; i < bytes.Length; i++)
                    {
                        builder.Append(bytes[i].ToString("x2"));
                    }

                    result = builder.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Non-Softpaq solutions and those with a download delegate are fetched only on the first
        /// pass; later passes return true early without touching the result lists.
        /// </summary>
        private bool GetSolution(ImagePal.ViewModels.Recommendation r, SolutionSoftpaq sol, int totalProgressChunk, int retry, bool lastRetry, bool forceRedownload = false, bool isDownloadAndExtract = false)
        {
            // Error state is reset per call so a failure left by an earlier package is not
            // reported for this one.
            bool success = true;
            LastError = string.Empty;
            ErrorCode = ErrorEnum.ERROR_NO_ERROR;

            if (sol.Type != Solution.SolutionType.Softpaq || sol.HasDownloadDelegate)
            {
                if (retry == 0)
                {
                    try
                    {
                        sol.Download(DownloadFolder, BiosAdminPassword, isDownloadAndExtract, this);
                    }
                    catch (Exception e)
                    {
                        Logger.Default.HandledException(e, true);
                        LastError = e.Message;
                        success = false;
                    }
                    finally
                    {
                        OverallProgressSoFar += totalProgressChunk;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // A package whose id already succeeded is not fetched again, only its progress is
                // counted, and it is recorded as a success once more below.
                if (!IsDownloaded(sol))
                {
                    success = GetSolutionSoftpaq(r, sol, totalProgressChunk, lastRetry, forceRedownload, isDownloadAndExtract);
                    if (success)
                    {
                        // OnDownloaded receives the job folder extended by the solution's own
                        // subfolder when it has one.
                        var downloadFolder = DownloadFolder;
                        if (sol.DownloadSubFolder != null)
                        {
                            downloadFolder = Path.Combine(downloadFolder, sol.DownloadSubFolder);
                        }
                        sol.OnDownloaded(downloadFolder, BiosAdminPassword, isDownloadAndExtract);
                    }
                }
                else
                {
                    OverallProgressSoFar += totalProgressChunk;
                }
            }

            if (success)
            {
                sol.FailedURI = string.Empty;
                sol.FailedURIErrMessage = string.Empty;
                sol.FailedURIErrCode = ErrorEnum.ERROR_NO_ERROR;

                lock (_downloadSync)
                {
                    // Besides adding this entry, earlier failures with the same id are moved
                    // across, so a package that succeeds on a later pass no longer appears among
                    // the failures.
                    SuccessfullyDownloaded.Add(sol);
                    RemoveFromAndAddTo(sol, FailedToDownload, SuccessfullyDownloaded);
                }
            }
            else
            {
                // The error message and code set by the failed step are copied onto the solution
                // before it is recorded as failed.
                sol.FailedURIErrMessage = LastError;
                sol.FailedURIErrCode = ErrorCode;

                lock (_downloadSync)
                {
                    FailedToDownload.Add(sol);
                }
            }

            return success;
        }

        /// <summary>
        /// The CVA is read from beside the downloaded binary; in extract mode the copy in the
        /// unpack folder is passed as well. Nothing happens when the binary path does not exist.
        /// </summary>
        private void GetAdditionalSoftpaqInfoFromCva(SolutionSoftpaq sol,bool isDownloadAndExtract = false)
        {
            if (File.Exists(sol.DownloadedPath))
            {
                FileInfo fi = new FileInfo(sol.DownloadedPath);
                string cvaFilePath = Path.Combine(fi.DirectoryName, sol.Info.Id + SOFTPAQ_CVA_FILEEXT);
                string cvaSol_LocalFilePath = isDownloadAndExtract // need only CVA info
                    ? Path.Combine(CfgSettings.Default.UnpackFolder(sol, null, false, DownloadFolder), sol.Info.Id + SOFTPAQ_CVA_FILEEXT)
                    : cvaFilePath;
                sol.SetInfoFromCVA(cvaFilePath, cvaSol_LocalFilePath,isDownloadAndExtract);
            }
        }
        #endregion
    }
}
