/*
 * Registers itself as the default TRService and captures the current computer's configuration
 * through a modal progress window owned by the main window. The captured XML comes back as a
 * Unicode StreamReader. Failures are logged, shown in a popup and turned into a null result. Call
 * Init before any capture, and call Set with the main window so that the dialogs have an owner.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Views;
using TR=IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Services
{
    public class TRServiceEx : TRService
    {
        public static Window MainWnd { get; private set; }

        public static void Init()
        {
            TRService.Default = new TRServiceEx();
        }

        /// <summary>
        /// Once MainWnd holds a window, later calls change nothing.
        /// </summary>
        public static void Set(Window mainWnd)
        {
            if (MainWnd == null)
                MainWnd = mainWnd;
        }

        /// <summary>
        /// Returns a reader over the cleaned XML, or null. A cancel with no error returns null
        /// without a popup. Any error also returns null, but only after a popup.
        /// </summary>
        public override StreamReader GetThisComputerConfig()
        {
            Logger.Default.WriteLine("Capturing of 'This Computer' configuration started");
            string caption = Strings.CAPTURING_IMAGE_CONFIG;
            StringBuilder ret = null;
            int langId = UILanguages.GetCurrentLangId();

            using (new WaitCursor())
            {
                try
                {
                    // The capture honours the saved SkipBIOSSettings option and uses the current
                    // UI language id.
                    using (var progressWnd = new ImageCaptureProgressWnd(caption, langId, Settings.Default.SkipBIOSSettings, null))
                    {
                        progressWnd.Owner = MainWnd;
                        progressWnd.ShowDialog();
                        if (!progressWnd.Cancelled)
                        {
                            ret = progressWnd.XMLOut;
                        }
                        else
                        {
                            Logger.Default.WriteLine("Capturing of 'This Computer' configuration cancelled");
                        }
                        // LastError is checked even after a successful capture. A non-empty error
                        // throws away the captured XML and goes to the catch block.
                        if (!string.IsNullOrEmpty(progressWnd.LastError))
                        {
                            throw (new Exception(progressWnd.LastError));
                        }
                        if (ret != null)
                        {
                            // Characters that are invalid in XML are stripped first. The text is
                            // then encoded as UTF-16, and the reader decodes with the same
                            // encoding, so the text reads back unchanged.
                            var config = XmlHelper.RemoveInvalidChars(ret.ToString());
                            var targetBytes = Encoding.Unicode.GetBytes(config);
                            Logger.Default.WriteLine("Capturing of 'This Computer' configuration completed");
                            return (new StreamReader(new MemoryStream(targetBytes), Encoding.Unicode));
                        }
                       
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.HandledException(ex, true);
                    // A message containing the unsupported-platform text is shown as a warning
                    // with its own exit code. Every other error is shown with a prefix as a failed
                    // capture.
                    if (ex.Message.Contains(Strings.APP_MSG_UNSUPPORTED_PLATFORM))
                    {
                        PopupMsg.Show(ex.Message,
                            caption,
                            MessageBoxButton.OK, MessageBoxImage.Warning, TR.ExitCodeType.UnsupportedPlatform);
                    }
                    else
                    {
                        PopupMsg.Show(String.Concat("Image capture failed (ImageCapture.exe): ", ex.Message), caption,
                            MessageBoxButton.OK, MessageBoxImage.Error, TR.ExitCodeType.FailedImageCapture);
                    }
                }
            }
            return null;
        }
    }
}
