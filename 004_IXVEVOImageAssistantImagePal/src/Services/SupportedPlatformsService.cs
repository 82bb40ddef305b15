using System;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using JobSettings=IXVEVO.ImageAssistant.ImagePal.Properties.Settings;
using Strings=IXVEVO.ImageAssistant.ImagePal.Resources.Strings;

namespace IXVEVO.ImageAssistant.ImagePal.Services
{
    /// <summary>
    /// Loads the supported platforms list into Models.SupportedPlatforms.Items. It announces the
    /// list with "SupportedPlatformListReady", used both as the message text and as the token.
    /// </summary>
    internal class SupportedPlatformsService : ISupportedPlatformsService
    {
        /// <summary>
        /// Blocks the calling thread until the job signals the event. The job must be a
        /// GetSupportedPlatformsJob or the cast throws. The ready message is sent whatever the job
        /// produced.
        /// </summary>
        void ISupportedPlatformsService.Download(WebDownloadJob job)
        {
            var wh = new AutoResetEvent(false);
            job.Start(wh, true);
            wh.WaitOne();

            Models.SupportedPlatforms.Items = ((GetSupportedPlatformsJob) job).Platforms;
            Messenger.Default.Send(
                new GalaSoft.MvvmLight.Messaging.NotificationMessage("SupportedPlatformListReady"),
                "SupportedPlatformListReady");
        }
        /// <summary>
        /// Downloads only when no list is held or force is set. Otherwise it just re-sends the
        /// ready message so listeners react the same way.
        /// </summary>
        public void Download(bool force = false)
        {
            if (Models.SupportedPlatforms.Items == null || force )
            {
                Logger.Default.WriteLine("Downloading of supported platforms list started");
                string caption = Strings.SUPPORTED_PLATFORMS;

                // force hashtable empty in case we failed, so that platform matching will not proceed.
                Models.SupportedPlatforms.Items = null;
                
                using (new WaitCursor())
                {
                    try
                    {
                        using (var progressWnd = new GetSupportedPlatformsProgressWnd(caption))
                        {
                            progressWnd.Owner = Application.Current.MainWindow;
                            progressWnd.ShowDialog();
                            // On cancel Items stays null and no ready message is sent.
                            if (!progressWnd.Cancelled)
                            {
                                Models.SupportedPlatforms.Items = progressWnd.Platforms;
                                Messenger.Default.Send(
                                    new GalaSoft.MvvmLight.Messaging.NotificationMessage("SupportedPlatformListReady"),
                                    "SupportedPlatformListReady");
                            }
                            else
                            {
                                Logger.Default.WriteLine("Downloading of supported platforms list cancelled");
                            }
                            // An error is still reported after a completed run has already
                            // published its list. Throwing routes it to the shared catch for
                            // logging and the popup, and Items is not reset there.
                            if (!string.IsNullOrEmpty(progressWnd.LastError))
                            {
                                throw (new Exception(progressWnd.LastError));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Default.HandledException(ex, true);
                        PopupMsg.Show(string.Format(Strings.ERR_FAILED_TO_DOWNLOAD_PLATFORMLIST_FMT, ex.Message),
                            caption,
                            MessageBoxButton.OK, MessageBoxImage.Error, IXVEVO.ImageAssistant.ImagePal.Common.TR.ExitCodeType.FailedToDownloadSupportedPlatformList);
                    }
                }
            }
            else
            {
                Messenger.Default.Send(
                    new GalaSoft.MvvmLight.Messaging.NotificationMessage("SupportedPlatformListReady"),
                    "SupportedPlatformListReady");
            }
        }
    }
}
