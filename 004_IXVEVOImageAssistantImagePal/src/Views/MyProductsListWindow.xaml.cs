using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;


namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for MyProductsListWindow.xaml
    /// </summary>
    public partial class MyProductsListWindow : Window
    {
        static ViewModelLocator viewModelLocator = ViewModelLocator.Locator;

        public MyProductsListWindow()
        {
            InitializeComponent();
            // In the designer, view model binding and messenger registration are skipped.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                this.DataContext = viewModelLocator.EditMyProductsViewModel;
                // The string is the message token, so only messages sent with
                // "CloseMyProductsListWindow" close this window.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage>(this, "CloseMyProductsListWindow", OnCloseMyProductsListWindow);
                this.Loaded += MyProductsListWindow_Loaded;
            }
        }

        private void MyProductsListWindow_Loaded(object sender, RoutedEventArgs e)
        {
            viewModelLocator.EditMyProductsViewModel.OnLoaded();
        }

        private void OnCloseMyProductsListWindow(GalaSoft.MvvmLight.Messaging.NotificationMessage obj)
        {
            this.Close();
        }

        private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Stop the ScrollViewer from horizontally scrolling. This has to be
            // done because the use of a Thumb in the column header means that
            // focus can change from the TreeView to the Thumb and back again,
            // and each time focus returns to the TreeView the ScrollViewer jumps
            // to show the whole of the Thumb.
            e.Handled = true;
        }

        /// <summary>
        /// Forwards the OS choice to the view model by message. It is sent only when the selected
        /// item is an OSInfo, and DPB-compliant platforms are always requested.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var msg = new Common.OSFilterSelectionMessage();
            var myComboBox = e.Source as ComboBox;
            if(myComboBox != null)
            {
                var selOS = myComboBox.SelectedItem as ImagePal.Models.OSInfo;
                if (selOS != null)
                {
                    msg.Target = this.DataContext;
                    msg.SelectedOS = selOS;
                    msg.SelectedIndex = myComboBox.SelectedIndex;
                    msg.ShowDPBCompliantPlatforms = true;
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msg);
                }

            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Base runs first, so Closed handlers fire before the view model's OnClose.
            base.OnClosed(e);
            viewModelLocator.EditMyProductsViewModel.OnClose();
        }
    }
}
