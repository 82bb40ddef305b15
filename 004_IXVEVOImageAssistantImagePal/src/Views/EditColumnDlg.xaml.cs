/*
 * Single-window dialog for choosing the columns and grouping of the Download Softpaqs list, bound
 * to the shared WfDownloadSoftpaqsViewModel. GetInstance takes a snapshot of the ManageUpdate
 * settings before each showing. OK saves the settings and marks the changes as kept; any other
 * close restores the columns from that snapshot in the Closed handler. Grouping choices from the
 * list box or the radio buttons are turned into the view model property name to group by.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System.Windows.Automation.Peers;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for EditColumnDlg.xaml
    /// </summary>
    public partial class EditColumnDlg : Window
    {
        // Single instance
        private static EditColumnDlg instance = null;

        // This is used by the Manage Updates "Download Softpaqs" tab.
        // If the OK button is pressed, changes will be saved. Otherwise, the columns are reset from these settings
        private static ManageUpdateSettings _updateSettings;

        /// <summary>
        /// Starts true so that closing without OK restores the columns; only OnOK clears it.
        /// </summary>
        private static bool _needToResetColumns = true;

        private EditColumnDlg()
        {
            InitializeComponent();

            var vml = ViewModelLocator.Locator;
            // The dialog edits the same view model the softpaq list uses, which is why a cancel
            // has to put the columns back from _updateSettings.
            this.DataContext = vml.WfDownloadSoftpaqsViewModel;

            this.Closed += EditColumnDlg_Closed;
        }

        /// <summary>
        /// Runs inside Close(), so it sees whatever _needToResetColumns was set to just before
        /// Close was called.
        /// </summary>
        private void EditColumnDlg_Closed(object sender, EventArgs e)
        {
            // Allow other view to make use of singleton object
            instance = null;
            
            // Notify "Select Components/Softpaqs" tab to update UI
            if (_needToResetColumns)
                ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.SetColumnsFromSettings(_updateSettings);
        }

        public static EditColumnDlg GetInstance()
        {
            _needToResetColumns = true;    // default is reset
            // Taken fresh on every call, so a cancel restores the settings as they were at the
            // latest opening.
            _updateSettings = Properties.Settings.Default.ManageUpdate.Clone();
            if (instance == null)
            {
                // Create a new instance
                instance = new EditColumnDlg();
            }
            else
            {
                // Window already exists, reopen it at center
                var mainWin = Application.Current.MainWindow;
                if (mainWin != null)
                {
                    // A reused window is placed a quarter of the main window's size in from its
                    // top-left corner: a main window at Left 100 with Width 800 gives Left 300.
                    instance.Left = mainWin.Left + mainWin.Width / 4;
                    instance.Top = mainWin.Top + mainWin.Height / 4;
                }
            }
            return instance;
        }

        // OK Button
        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Make column layout persist
            CfgSettings.Default.Save();
            _needToResetColumns = false;   // important for this to be last before the.Close(), to prevent resetting again in the eventhandler for Closed

            Close();
        }

        // Cancel Button
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Leaves _needToResetColumns true, so the Closed handler restores the columns from the
            // snapshot.
            Close();
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vml = ViewModelLocator.Locator;
            // Only the first newly selected item is used, and selection changes that add nothing
            // are ignored.
            if (e != null && e.AddedItems.Count > 0)
            {
                string addedItem = e.AddedItems[0] as string;
                if (addedItem.Equals("None"))
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = string.Empty;
                }
                else if (addedItem.Equals(Strings.LIST_HDR_RELEASE_TYPE))
                {
                    // The release-type header text is mapped to the property name used for
                    // grouping; "None" clears grouping and any other text is used unchanged.
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "ReleaseType";
                }
                else
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = addedItem;
                }
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var vml = ViewModelLocator.Locator;
            if(e?.Source !=null)
            {
                var radio = e.Source as RadioButton;
                var groupName = radio.Content as string;
                // A missing or "None" label clears grouping, known header labels map to property
                // names, and any other label is passed through as the group name.
                if (string.IsNullOrEmpty(groupName) || groupName.Equals("None"))
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = string.Empty;
                }
                else if (groupName.Equals(Strings.LIST_HDR_RELEASE_TYPE))
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "ReleaseType";
                }
                else if (groupName.Equals(Strings.LIST_HDR_VENDOR))
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "Vendor";
                }
                else if (groupName.Equals(Strings.SYSTEM_ID))
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "SupportedSystemIds";
                }
                else if (groupName.Equals(Strings.OS_VERSION))
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "SupportedOSString";
                }
                else if (groupName.Equals(Strings.SUPPORTED_PLATFORMS))
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "SupportedProducts";
                }
                else
                {
                    vml.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = groupName;
                }
            }
        }
    }   // end class
}   // end namespace
