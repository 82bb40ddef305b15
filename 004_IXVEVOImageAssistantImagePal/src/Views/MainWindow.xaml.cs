/*
 * Main application window that registers itself with MainViewModel and takes its icon from the
 * running executable. It adds a Ctrl+Shift+S gesture to a shared save command and opens the
 * products list dialog when a matching messenger notification arrives. In silent mode it reparents
 * itself as a message-only window and hides once its HWND exists. On load it caps the initial
 * size, and when content has rendered it tells the view model.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.Common.UI.Wpf;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {

        #region DLL import definition
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ExtractAssociatedIcon(IntPtr hInst, StringBuilder lpIconPath, out ushort lpiIcon);
        #endregion

        #region Constant definition
        /// <summary>
        /// These caps are applied once in Window_Loaded. For example, a width of 1800 becomes 1500,
        /// while a height of 600 is left unchanged.
        /// </summary>
        private const double INITIAL_WIDTH_MAX = 1500;
        private const double INITIAL_HEIGHT_MAX = 800;
        /// <summary>
        /// Because the command is static, its InputGestures collection is shared by every
        /// MainWindow instance.
        /// </summary>
        public static readonly RoutedCommand SaveMyImageAndGoldenImage = new RoutedCommand();
        /// <summary>
        /// This sets the capacity of the path buffer passed to ExtractAssociatedIcon.
        /// </summary>
        private const int MAX_PATH_LENGTH = 260;
        #endregion

        #region Private Fields

        private static readonly ViewModelLocator Locator = ViewModelLocator.Locator;

        #endregion

        public MainWindow()
        {
            Locator.MainViewModel.MainWindow = this;
            InitializeComponent();
            SetWindowIcon();
            SaveMyImageAndGoldenImage.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
            // Only NotificationMessages sent with this token reach the handler.
            Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage>(this,
                "EditMyProductsListButtonPressed", OnEditMyProductsListButtonPressed);
            // The Analyze menu item starts out selected.
            ModernMenuAnalyzeItem.IsSelected = true;
        }

        private IntPtr _hwnd;
        private IntPtr _hwndParent;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // OnSourceInitialized is the first point where the window has an HwndSource, so this
            // is where the handle can be reparented.
            if(ImagePal.Properties.Settings.Default.Silent)
            {
                // If there is no HwndSource, the silent-mode steps are skipped and the window
                // keeps its normal visibility.
                if( !(PresentationSource.FromVisual(this) is HwndSource source) )
                {
                    return;
                }
                _hwnd = source.Handle;
                // Making HWND_MESSAGE (-3) the parent turns this into a message-only window, which
                // is never shown but still receives messages. SetParent returns the previous
                // parent.
                _hwndParent = SetParent(_hwnd, HWND_MESSAGE);
                Visibility = Visibility.Hidden;
            }
        }

        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        [DllImport("user32.dll")]
        static extern IntPtr SetParent(IntPtr hwnd, IntPtr hwndNewParent);

        private void OnEditMyProductsListButtonPressed(GalaSoft.MvvmLight.Messaging.NotificationMessage obj)
        {
            // The application's main window becomes the owner, so the dialog stays on top of it
            // and is modal to it.
            var editMyProductsListDialog = new MyProductsListWindow() { Owner = (MainWindow)Application.Current.MainWindow };
            editMyProductsListDialog.ShowDialog();
        }

        #region Custom UI logic
        private void SetWindowIcon()
        {
            try
            {
                // Get application icon
                string appPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;

                // The ?. operator gives null when there is no main module, and icon extraction is
                // then skipped.
                if (appPath.IsNotNullOrEmpty())
                {
                    StringBuilder strB = new StringBuilder(MAX_PATH_LENGTH);
                    strB.Append(appPath);
                    // ExtractAssociatedIcon returns an icon handle, and the using block disposes
                    // the Icon wrapper around it.
                    using (var icon = System.Drawing.Icon.FromHandle(ExtractAssociatedIcon(IntPtr.Zero, strB, out _)))
                    {
                        // Int32Rect.Empty converts the whole icon into the WPF BitmapSource that
                        // ApplicationIcon needs.
                        this.ApplicationIcon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon
                        (
                            icon.Handle,
                            System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()
                        );
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is only logged, and the window carries on without a custom icon.
                Logger.Default.WriteLine("Unable to set application icon because of exception " + e.Message);
            }
        }

        /// <summary>
        /// The rendered event is passed on as is to the view model.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            ((MainViewModel)Locator.MainViewModel).OnContentRendered(e);
        }
        #endregion

        #region User region management

        private void Window_Loaded(object sender, EventArgs e)
        {
            // Each dimension is clamped on its own, and a size below its cap is left alone.
            if (this.Width > INITIAL_WIDTH_MAX)
            {
                this.Width = INITIAL_WIDTH_MAX;
            }
            if (this.Height > INITIAL_HEIGHT_MAX)
            {
                this.Height = INITIAL_HEIGHT_MAX;
            }
        }
        #endregion
    }

}
