using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for NoninteractiveProgressWindow.xaml.
    /// </summary>
    public partial class NoninteractiveProgressWindow
    {
        [DllImport("user32", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// GWL_STYLE selects the window style; WS_SYSMENU is the bit for the title-bar system menu
        /// and its close button.
        /// </summary>
        const int GWL_STYLE = -16,
            WS_SYSMENU = 0x80000;

        /// <summary>
        /// Default constructor
        /// </summary>
        public NoninteractiveProgressWindow()
        {
            InitializeComponent();
            var locator = ViewModelLocator.Locator;
            DataContext = locator.NoninteractiveProgressWindowViewModel;
            // The bar's Maximum is taken once from the view model's static Maximum rather than
            // bound.
            ProgressBarControl.Maximum = NoninteractiveProgressWindowViewModel.Maximum;

            // The style change needs a native handle, which exists only from SourceInitialized on.
            this.SourceInitialized += new System.EventHandler(DisableCloseWindow);
        }

        /// <summary>
        /// Ignore the window's closing event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IgnoreWindowClosing(object sender, CancelEventArgs e)
        {
            // Every close request is cancelled, so Close() and Alt+F4 leave the window open.
            e.Cancel = true;
        }

        /// <summary>
        /// Disable the system menu's close button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisableCloseWindow(object sender,System.EventArgs e)
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Clearing WS_SYSMENU hides the close button, and the Closing handler also blocks
            // other ways of closing.
            SetWindowLong(handle, GWL_STYLE, GetWindowLong(handle, GWL_STYLE) & ~WS_SYSMENU);
            this.Closing += new CancelEventHandler(IgnoreWindowClosing);
        }

        /// <summary>
        /// View model property for binding
        /// </summary>
        public NoninteractiveProgressWindowViewModel ViewModel { get { return (NoninteractiveProgressWindowViewModel)DataContext; } }
    }
}
