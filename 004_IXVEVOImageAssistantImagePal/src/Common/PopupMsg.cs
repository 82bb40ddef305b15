using System;
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Views;
using WF = System.Windows.Forms;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Message boxes of the application. In silent mode no box is shown: the exit code that goes with the
    /// message is recorded as the process exit code and the default answer is returned.
    /// </summary>
    public static class PopupMsg
    {
        private static Window _owner;
        private static Application _app;

        /// <summary>
        /// The running application
        /// </summary>
        public static Application TheApp
        {
            get { return _app ?? Application.Current; }
        }

        /// <summary>
        /// True when the application runs without user interface (/Silent, /Noninteractive ...)
        /// </summary>
        public static bool IsSilent { get; private set; }

        /// <summary>
        /// Stores the app object so TheApp does not depend on Application.Current, and switches
        /// silent mode. Until this runs, IsSilent is false and every message is shown.
        /// </summary>
        public static void Set(App app, bool silent)
        {
            _app = app;
            IsSilent = silent;
        }

        /// <summary>
        /// Sets the window that owns the message boxes
        /// </summary>
        public static void Set(MainWindow mainWindow)
        {
            _owner = mainWindow;
        }

        /// <summary>
        /// In silent mode no box appears and the least committing answer is returned: Cancel when
        /// it is offered, otherwise No, otherwise OK. Callers must treat that result as the user's
        /// choice.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, ExitCodeType exitCode)
        {
            Logger.Default.WriteLine("Message ({0}): {1}", exitCode, text);
            if (IsSilent)
            {
                RecordExitCode(exitCode);
                switch (button)
                {
                    case MessageBoxButton.OKCancel:
                    case MessageBoxButton.YesNoCancel:
                        return MessageBoxResult.Cancel;
                    case MessageBoxButton.YesNo:
                        return MessageBoxResult.No;
                    default:
                        return MessageBoxResult.OK;
                }
            }

            // The field is read once, so a concurrent Set(mainWindow) cannot swap the owner
            // between the checks below.
            Window owner = _owner;
            if (owner == null)
            {
                return MessageBox.Show(text, caption, button, icon);
            }
            // The owner window belongs to its dispatcher thread. From any other thread the box is
            // marshalled there, and Invoke blocks the calling thread until the user answers.
            if (owner.Dispatcher.CheckAccess())
            {
                // An owner that has not loaded yet is not used as the parent, so the box is shown
                // unowned.
                return owner.IsLoaded
                    ? MessageBox.Show(owner, text, caption, button, icon)
                    : MessageBox.Show(text, caption, button, icon);
            }
            return owner.Dispatcher.Invoke(() => owner.IsLoaded
                ? MessageBox.Show(owner, text, caption, button, icon)
                : MessageBox.Show(text, caption, button, icon));
        }

        /// <summary>
        /// Shows a message box that stays above every other window
        /// </summary>
        public static WF.DialogResult ShowAlwaysOnTop(string text, string caption, WF.MessageBoxButtons buttons, WF.MessageBoxIcon icon, ExitCodeType exitCode)
        {
            Logger.Default.WriteLine("Message ({0}): {1}", exitCode, text);
            if (IsSilent)
            {
                // Besides the WPF answers, AbortRetryIgnore gives Abort and RetryCancel gives
                // Cancel.
                RecordExitCode(exitCode);
                switch (buttons)
                {
                    case WF.MessageBoxButtons.OKCancel:
                    case WF.MessageBoxButtons.YesNoCancel:
                    case WF.MessageBoxButtons.RetryCancel:
                        return WF.DialogResult.Cancel;
                    case WF.MessageBoxButtons.YesNo:
                        return WF.DialogResult.No;
                    case WF.MessageBoxButtons.AbortRetryIgnore:
                        return WF.DialogResult.Abort;
                    default:
                        return WF.DialogResult.OK;
                }
            }

            // A hidden TopMost form is used as the owner so the box stays above other windows. The
            // form is disposed once the box closes.
            using (WF.Form topMost = new WF.Form { TopMost = true, ShowInTaskbar = false })
            {
                return WF.MessageBox.Show(topMost, text, caption, buttons, icon);
            }
        }

        /// <summary>
        /// Records the exit code the application ends with
        /// </summary>
        public static void ExitApp(ExitCodeType exitCode)
        {
            Logger.Default.WriteLine("Exit code set to: {0}", exitCode);
            Environment.ExitCode = (int)exitCode;
        }

        /// <summary>
        /// Continue never overwrites, so a code recorded earlier survives a later informational
        /// message. ExitApp, by contrast, always overwrites.
        /// </summary>
        private static void RecordExitCode(ExitCodeType exitCode)
        {
            if (exitCode != ExitCodeType.Continue)
            {
                Environment.ExitCode = (int)exitCode;
            }
        }
    }
}
