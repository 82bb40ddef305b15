/*
 * Starts up the main view model. It picks the connection mode, sets the process-wide web proxy and
 * shows a progress window. It then runs the update check, the supported-platform download and the
 * knowledge-base download before building the three workflow controllers. The knowledge-base and
 * platform steps catch and log their own exceptions, so a failed download does not stop startup,
 * and the update check simply returns when there is no internet connection. The CheckAWSConnection
 * flag set during initialization is handed to the update job's connection setup. The Messenger
 * registrations are made only after all three controllers have been created.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Contracts;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Z.ExtensionMethods;
using WorkFlowType = IXVEVO.ImageAssistant.ImagePal.Common.TR.WorkFlowType;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels.Refactor
{
    public class MainViewModelRefactor : MainViewModel
    {

        public MainViewModelRefactor()
        {
            
        }

        /// <summary>
        /// Runs from the main window's code-behind because every workflow controller is built
        /// around MainWindow; the Logger indent opened here is closed at the end so later log lines
        /// return to the outer level.
        /// </summary>
        public override void InitializationFromMainWindowCodeBehind()
        {
            Logger.Default.WriteLine("Application initialization started");
            Logger.Default.Indent();

            // Determine how the application should check for new product SoftPaqs, reference files, downloading BIOS.CAB, etc.
            if (Settings.Default.UseAWS && !DownloadJobAWS.LoadAssemblies(Settings.Default.AWSBucket2, Settings.Default.ForceAWSAPI))
            {
                // If the AWS assemblies cannot be loaded, UseAWS is cleared so the next block is
                // skipped and CheckAWSConnection keeps its existing value.
                Settings.Default.UseAWS = false;
            }
            if (Settings.Default.UseAWS)
            {
                // To be able to download reference file list from AWS S3 server,
                // temporarily force to use IXVEVO.com as source

                if (!Settings.Default.UseRepository)
                {
                    Logger.Default.WriteLine("Setting default connection to IXVEVO.com until AWS is successful.");
                }
                // UseAWS is cleared even when loading succeeded; that success survives only in
                // CheckAWSConnection, which CheckForUpdates passes to SetConnectionInfo.
                Settings.Default.UseAWS = false;
                CheckAWSConnection = true;
            }

            // Use the system proxy with the default network credentials
            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
            // Later WebRequests that set no proxy of their own go through the system proxy with
            // the logged-on user's credentials; this is set before any of the download jobs below
            // start.
            WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;

            StartNonInteractionProgressWindow();

            AppVersion = Assembly.GetExecutingAssembly().GetName().Version;

            // Set the version number for the User Agent header.
            WebRequestParam.SetAppVersion(AppVersion);

            // Kick off the job that checks for newer tools.
            CheckForUpdates(AppVersion.Major + "." + AppVersion.Minor + "." + AppVersion.Build);

            // Get list of supported platforms
            SupportedPlatformDownload();

            // Attempt to download the knowledge base.
            KnowledgeBaseDownload();

            // Register the EditMyProduct View messages
            Locator.EditMyProductsViewModel.RegisterMessages();

            // Each controller's constructor registers its own Messenger handlers and fills its
            // result-tab list, and SetCompareFilterDataContext is called on each controller right
            // after it is constructed.
            WrkFlowAnalyzeImage = new WorkFlowCtrlAnalyzeImage(MainWindow);
            WrkFlowAnalyzeImage.SetCompareFilterDataContext();

            // we always start with WrkFlowAnalyzeImage
            WrkFlowDownloadSoftpaqs = new WorkFlowCtrlDownloadSoftpaqs(MainWindow);
            WrkFlowDownloadSoftpaqs.SetCompareFilterDataContext();
            
            WrkFlowCreateDriverPack = new WorkFlowCtrlGetDrivers(MainWindow);
            WrkFlowCreateDriverPack.SetCompareFilterDataContext();

            // Analyze receives messages sent with WfBaseViewModel.AnalyzeToken, and
            // WorkflowSelectionChanged receives those sent with the main view model's
            // ChangeWorkFlowToken.
            Messenger.Default.Register<WfBaseViewModel>(this, WfBaseViewModel.AnalyzeToken, Analyze);
            Messenger.Default.Register<IMainViewModel>(this, Locator.MainViewModel.ChangeWorkFlowToken, this.WorkflowSelectionChanged);
            // Current and previous workflow both start as the analyze-image controller, which is
            // then selected so that its tabs are shown.
            CurrentWorkFlow = WrkFlowAnalyzeImage;
            PreviousWorkFlow = CurrentWorkFlow;
            WrkFlowAnalyzeImage.OnSelected(true);
            Logger.Default.Indent(indent:false);
            Logger.Default.WriteLine("Application initialization completed");
        }
        protected override void CheckForUpdates(string appVersion)
        {
            // Without an internet connection the update job is never created, so AppUpdatesInfo
            // keeps its earlier value.
            if (!CheckInternetConnection())
            {
                return;
            }
            Logger.Default.WriteLine("Checking for available application update");

            AppUpdatesInfo = new CheckForUpdates(appVersion, new WebRequestParam(WorkFlowType.Unknown, false));
            AppUpdatesInfo.SetConnectionInfo(Settings.Default, CheckAWSConnection);
            AppUpdatesInfo.Start(null, false);
        }

        /// <summary>
        /// Downloads the knowledge base stream unless UseLocalKB is set, then calls
        /// KnowledgeBase.Init unconditionally; the stream passed is null when the local KB is used
        /// or when the download failed.
        /// </summary>
        protected override void KnowledgeBaseDownload()
        {            
            MemoryStream kbStream = null;
            if (!Settings.Default.UseLocalKB)
            {
                try
                {
                    using (var kbJob = new HPKBDownloadJob(null, null, downloadPlatformSpecificKB: false))
                    {
                        kbJob.SetConnectionInfo(Settings.Default);
                        kbJob.Start(null, false);
                        // Polls CommonKB every 250 ms for at most 12 waits, about 3 seconds. The
                        // post-increment also runs on the failing check, so a timeout leaves
                        // retryCount at 13, which is the value logged below.
                        int retryCount = 0;
                        while (kbJob.CommonKB.IsNull() && retryCount++ < 12)
                        {
                            Thread.Sleep(250);
                        }
                        kbStream = kbJob.CommonKB;
                        if (kbStream.IsNull())
                        {
                            Logger.Default.WriteLine($"KnowledgeBaseDownload kbStream is null - retryCount {retryCount} ");
                            // Throwing here routes the missing-stream case through the same catch
                            // as download errors, so both are logged the same way and kbStream
                            // stays null.
                            throw new Exception("Cannot download the Knowledge base.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.Error("Knowledge base cannot be downloaded.");

                    // Write the exception to the log
                    Logger.Default.HandledException(ex);
                }
            }
            KnowledgeBase.Init(Settings.Default.UseLocalKB, kbStream);
        }

        /// <summary>
        /// Fills the shared SupportedPlatforms.Items from the job's Platforms right after Start,
        /// then broadcasts a NotificationMessage with the "SupportedPlatformListReady" token. If
        /// anything throws, the error is only logged and no message is sent.
        /// </summary>
        protected override void SupportedPlatformDownload()
        {
            try
            {
                using (var spJob = new GetSupportedPlatformsJob(null))
                {
                    // Get the list of supported platforms
                    spJob.SetConnectionInfo(Settings.Default);
                    spJob.Start(null, false);

                    Models.SupportedPlatforms.Items = spJob.Platforms;
                    Messenger.Default.Send(new NotificationMessage("SupportedPlatformListReady"), "SupportedPlatformListReady");
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error("Supported platforms cannot be downloaded.");

                // Write the exception to the log
                Logger.Default.HandledException(ex);
            }
        }
    }
}
