/*
 * Shows the software comparison grid and handles "select item" messages carrying a
 * SoftwareViewModel. On each message it turns on all four compare filter categories, refreshes the
 * compare views, selects and scrolls to the requested row, and brings its parent tab to the front.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Common;
using Strings = IXVEVO.ImageAssistant.ImagePal.Resources.Strings;
using ViewModelLocator = IXVEVO.ImageAssistant.ImagePal.ViewModels.ViewModelLocator;


namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for TabSoftware.xaml
    /// </summary>
    public partial class TabSoftware : UserControl
    {
        public TabSoftware()
        {
            InitializeComponent();
            Messenger.Default.Register<SoftwareViewModel>(this, TRBaseViewModel.MessageType.SelectItem, OnSelectItem);
        }

        private void OnSelectItem(SoftwareViewModel vm)
        {
            var vml = ViewModelLocator.Locator;
            var target = vm.SelectItemTarget;
            // A null target means going back, so the earlier compare filter selections are cleared
            // first.
            if(target == null)
            {
                // go back, clear the state
                vml.MainViewModel.CurrentWorkFlow.CmpFilter.UnselectAll();
            }

            vml.MainViewModel.CurrentWorkFlow.CmpFilter.InTarget = true;
            vml.MainViewModel.CurrentWorkFlow.CmpFilter.InBase = true;
            vml.MainViewModel.CurrentWorkFlow.CmpFilter.OutOfDate = true;
            vml.MainViewModel.CurrentWorkFlow.CmpFilter.BothDiff = true;
            vml.MainViewModel.CurrentWorkFlow.SetCompareFilterDataContext();
            vml.MainViewModel.CurrentWorkFlow.UpdateCompareFilterViews(this);

            DataRowView selectRow = null;
            // The row is found by reference among the DataRowView wrappers of its table's
            // DefaultView, because the grid selection is set to that wrapper, not to the DataRow
            // itself.
            if (target?.Table != null)
            {
                foreach (DataRowView item in target.Table.DefaultView)
                {
                    if (item.Row == target)
                    {
                        selectRow = item;
                        break;
                    }
                }
            }

            if (selectRow != null)
            {
                dataGrid.SelectedItem = selectRow;
                // The layout is updated first, so ScrollIntoView works against the refreshed rows.
                dataGrid.UpdateLayout();
                dataGrid.ScrollIntoView(selectRow);
            }

            ((TabItem)this.Parent).IsSelected = true;
        }
    }
}
