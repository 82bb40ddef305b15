/*
 * Code-behind for the download workflow control: the constructor binds it to the locator's
 * download view model and hands its tab control to the base class. Two expander overrides swap
 * which of two grids is visible. A checkbox handler passes the checkbox state to the view model's
 * select-all for saved products.
 */
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Models;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    ///     Interaction logic for DownloadSoftpaqsControl.xaml
    /// </summary>
    public partial class DownloadSoftpaqsControl
    {

        public DownloadSoftpaqsControl()
        {
            // The view model is assigned before InitializeComponent, so it is already set when the
            // XAML content is built.
            WorkflowViewModel = Locator.WfDownloadSoftpaqsViewModel;
            InitializeComponent();
            // Named elements such as TcWrkflowTabs are only assigned inside InitializeComponent,
            // so this line must stay after that call.
            BaseTcWrkflowTabs = TcWrkflowTabs;
        }

        public override void ExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            // Events from any source other than an Expander are ignored.
            if (!(sender is Expander)) return;
            // Both grids are null-checked, so a call that arrives before the named elements exist
            // does nothing instead of throwing.
            if (gdSelectionsUpdates != null)
            {
                gdSelectionsUpdates.Visibility = Visibility.Collapsed;
            }

            if (gdSelectionsManageUpdateSummary != null)
            {
                gdSelectionsManageUpdateSummary.Visibility = Visibility.Visible;
            }
        }

        public override void ExpanderExpanded(object sender, RoutedEventArgs e)
        {
            if (!(sender is Expander)) return;

            if (gdSelectionsUpdates != null)
            {
                gdSelectionsUpdates.Visibility = Visibility.Visible;
            }

            if (gdSelectionsManageUpdateSummary != null)
            {
                gdSelectionsManageUpdateSummary.Visibility = Visibility.Collapsed;
            }
        }

        private void tvProductList2CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // The IsLoaded check ignores Checked events raised while the control is still loading,
            // so only changes made after load reach the view model.
            if (cb != null && cb.IsLoaded)
            {
                WfDownloadSoftpaqsViewModel model = cb.DataContext as WfDownloadSoftpaqsViewModel;
                if (model != null)
                {
                    // IsChecked is nullable, so the indeterminate (null) state selects nothing,
                    // the same as false.
                    model.SelectAllUserSavedProductList(cb.IsChecked == true);
                }
            }
        }
    }
}
