/*
 * Firmware tab code-behind. On a SelectItem message carrying a FirmwareViewModel, it resets the
 * current workflow's compare filter to show in-target, in-base and out-of-date items and refreshes
 * the filter views. It then selects and scrolls to the grid row for SelectItemTarget and makes its
 * parent TabItem the selected tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Common;
using System.Data;
using GalaSoft.MvvmLight.Messaging;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for TabFirmware.xaml
    /// </summary>
    public partial class TabFirmware
    {
        public TabFirmware()
        {
            InitializeComponent();

            // This tab is the recipient, and the SelectItem token limits delivery to messages sent
            // with that token.
            Messenger.Default.Register<FirmwareViewModel>(this,
                TRBaseViewModel.MessageType.SelectItem,
                OnSelectItem);
        }

        private void OnSelectItem(FirmwareViewModel vm)
        {
            ViewModelLocator locator = ViewModelLocator.Locator;
            DataRow target = vm.SelectItemTarget;
            if (target == null)
            {
                // With no target, every filter selection is cleared first. The flags below are
                // still set and the tab is still selected.
                locator.MainViewModel.CurrentWorkFlow.CmpFilter.UnselectAll();
            }
            locator.MainViewModel.CurrentWorkFlow.CmpFilter.InTarget = true;
            locator.MainViewModel.CurrentWorkFlow.CmpFilter.InBase = true;
            locator.MainViewModel.CurrentWorkFlow.CmpFilter.OutOfDate = true;
			locator.MainViewModel.CurrentWorkFlow.SetCompareFilterDataContext();
            locator.MainViewModel.CurrentWorkFlow.UpdateCompareFilterViews(this);

            DataRowView view = null;
            if (target?.Table != null)
            {
                // The grid is given the DataRowView that wraps the target row, which is found by
                // scanning the table's DefaultView. If the row is not in the default view, no row
                // is selected.
                foreach (DataRowView v in target.Table.DefaultView)
                {
                    if (v.Row == target)
                    {
                        view = v;
                        break;
                    }
                }
            }
            // When no view is found, the grid selection is left as it is, but the parent is still
            // cast to TabItem and selected.
            if (view != null)
            {
                dataGrid.SelectedItem = view;
                dataGrid.UpdateLayout();
                dataGrid.ScrollIntoView(view);
            }
            ((TabItem)Parent).IsSelected = true;
        }
    }
}
