/*
 * Code-behind for the driver recommendations tab: it wires the shared recommendations view model
 * to this control's display and selection callbacks, and binds the page to the get-drivers
 * workflow view model. The "select components" multi-select drop-down drives row selection: each
 * choice marks update rows as selected by release type or compliance, and row checkbox changes
 * push the overall state back into the drop-down. A guard flag stops these two directions from
 * re-entering each other. Grid column order and widths are saved to settings when columns are
 * reordered or the control unloads, and restored on load.
 */
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ViewModelLocator = IXVEVO.ImageAssistant.ImagePal.ViewModels.ViewModelLocator;
using Logger = IXVEVO.ImageAssistant.ImagePal.Common.Logger;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for TabRecommendationGetDrivers.xaml
    /// </summary>
    public partial class TabRecommendationGetDrivers
    {
        /// <summary>
        /// Positions of the "all" and "none" entries in cbSelectComponents, used when the drop-down
        /// is set from code.
        /// </summary>
        private static readonly int ComboBoxSelectionAllIndex = 0;
        private static readonly int ComboBoxSelectionNoneIndex = 1;
        /// <summary>
        /// While true, SelectComponentsSelectionChanged returns at once, so drop-down changes made
        /// by this class do not re-run the row selection logic.
        /// </summary>
        private bool InSelectComponentsSelectionChanged = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        public TabRecommendationGetDrivers()
        {
            this.InitializeComponent();
            // ViewModel is the recommendations view model, while DataContext is set below to a
            // different workflow view model; handlers here cast DataContext, not ViewModel.
            this.ViewModel = ViewModelLocator.RecommendationsGetDrivers;
            this.ViewModel.TabRecommendation = this;
            this.ViewModel.SetDisplayDataFunc = this.SetDisplayData;
            // Both delegates point to SetDisplayData; the compiler picks the bool overload or the
            // CompareFilter overload from each delegate's type.
            this.ViewModel.SetDisplayDataCompareFilterFunc = this.SetDisplayData;
            this.ViewModel.SelectFirstItemInCategoryFunc = this.SelectFirstItemInCategory;
            this.ViewModel.SelectRecommendationFunc = this.SelectRecommendation;

            ((RecommendationsGetDriversViewModel)this.ViewModel).DgUpdateAllSoftpaqs = this.DGUpdateAllSoftpaqs;

            // Tokens limit these handlers to messages sent with the matching token string; the
            // registration is keyed to this instance.
            Messenger.Default.Register <NotificationMessage>(this, "DriverPackRbDPUpdateFilterChanged", OnRbDPUpdateFilterChanged);
            Messenger.Default.Register<NotificationMessage>(this, "GetDriverClearSelectComponentMultiSelect", OnClearSelectComponentsMultiSelect);
            this.Loaded += this.OnLoaded;
            this.Unloaded += this.OnUnloaded;

            this.DataContext = ViewModelLocator.WfGetDriversViewModel;
        }

        // Add the event to the class
        public event RoutedEventHandler CompareFilterChangeEventHandler;

        private void OnClearSelectComponentsMultiSelect(NotificationMessage obj)
        {
            // Dispatcher.CurrentDispatcher is the calling thread's dispatcher, so on a worker
            // thread the reset is queued to the UI thread without waiting for it.
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    cbSelectComponents.Reset(false);
                }));
            }
            else
            {
                cbSelectComponents.Reset(false);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            SaveColumnSettings();
        }

        /// <summary>
        /// Rebuilds the saved column list from the grid's current columns in their collection
        /// order, then persists it; a failed save is logged and not rethrown.
        /// </summary>
        private void SaveColumnSettings()
        {
            if (DGUpdateAllSoftpaqs != null)
            {
                var manageUpdateSettings = Settings.Default.ManageUpdate;
                if (manageUpdateSettings != null)
                {
                    // Cleared first so the stored list holds only the columns written below, in
                    // the same order OnLoaded reads them back.
                    manageUpdateSettings.ColumnSettings.Clear();

                    foreach (var col in DGUpdateAllSoftpaqs.Columns)
                    {
                        // Don't save if the displayIndex is -1, this is a sentinel value used to skip saving it.
                        if (col.DisplayIndex == Constants.IndexOfUnaddedDataGridColumn)
                        {
                            // Stops at the first sentinel column, so it and every column after it
                            // are left out of the saved list.
                            break;
                        }

                        // Save with whichever bigger width.
                        var newWidth = col.Width.Value > col.MinWidth ? col.Width.Value : col.MinWidth;
                        // The larger of the current width and MinWidth is stored, e.g. width 40
                        // with MinWidth 60 saves 60.
                        manageUpdateSettings.ColumnSettings.Add(new DataGridColumnSettings(col.DisplayIndex, newWidth));
                    }

                    Settings.Default.ManageUpdate = manageUpdateSettings;
                    try
                    {
                        CfgSettings.Default.Save();
                    }
                    catch (Exception e)
                    {
                        Logger.Default.WriteLine("Exception trying to save settings {0}", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Restores saved column order and widths only when the saved entry count equals the grid's
        /// column count, matching entries to columns by position.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DGUpdateAllSoftpaqs != null && DGUpdateAllSoftpaqs.Columns != null)
            {
                var manageUpdateSettings = Settings.Default.ManageUpdate;
                if (manageUpdateSettings != null && manageUpdateSettings.ColumnSettings.Count == DGUpdateAllSoftpaqs.Columns.Count)
                {
                    for (int i = 0; i < manageUpdateSettings.ColumnSettings.Count; ++i)
                    {
                        // Don't load any column if the displayIndex is -1, this is a sentinel value.
                        if (manageUpdateSettings.ColumnSettings.ElementAt(i).DisplayIndex == Constants.IndexOfUnaddedDataGridColumn)
                        {
                            // Stops at the first sentinel entry, leaving that column and all later
                            // ones at their defaults.
                            break;
                        }

                        DGUpdateAllSoftpaqs.Columns.ElementAt(i).DisplayIndex = manageUpdateSettings.ColumnSettings.ElementAt(i).DisplayIndex;
                        var col = manageUpdateSettings.ColumnSettings.ElementAt(i).Width;

                        // A saved width at or below the column's MinWidth becomes Auto; since
                        // saving stores at least MinWidth, a column saved at exactly its minimum,
                        // e.g. 60 with MinWidth 60, comes back as Auto.
                        DGUpdateAllSoftpaqs.Columns.ElementAt(i).Width =
                            col <= DGUpdateAllSoftpaqs.Columns.ElementAt(i).MinWidth ? new DataGridLength(1.0, DataGridLengthUnitType.Auto) : col;
                    }
                }
            }

            cbSelectComponents.SetDisplayText();
            // Syncs the "all" radio button with the workflow view model's current update-list tag.
            rbAll.IsChecked = ViewModelLocator.WfGetDriversViewModel.IsUpdateListTagAll();
        }

        internal override void OnGetSolutions(object sender, RoutedEventArgs e)
        {
            ViewModel.OnGetSolutions();
        }

        /// <summary>
        /// If any filter text changes, a Changed event is triggered and the filter for the Op list is updated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleSoftpaqFilterChange(object sender, RoutedEventArgs e)
        {
            var filterText = searchBox.Text;

            WfGetDriversViewModel vm = (WfGetDriversViewModel)this.DataContext;
            if (vm.SearchUpdateListFilterCommand.CanExecute(filterText))
            {
                // The search command only runs when the view model allows it, but the event below
                // is raised either way.
                vm.SearchUpdateListFilterCommand.Execute(filterText);
            }

            // Trigger the event
            CompareFilterChangeEventHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Datagrid selection changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DGUpdateAllSoftpaqs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Begins to catch any changes to the drop-down selection index
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            // Re-entrant calls, from code below or from SetMultiSelectDropDown, return here so
            // they do not recompute the selection.
            if (this.InSelectComponentsSelectionChanged)
            {
                return;
            }
            this.InSelectComponentsSelectionChanged = true;

            // Drop-down entries with empty text split the entries into groups. Within a group, a
            // row matches if any selected criterion matches; across groups, a row stays selected
            // only if every group that has a selection matches. Groups with nothing selected are
            // ignored.
            var combobox = (ComboBoxMultiSelectControl)sender;
            var vml = ViewModelLocator.Locator;
            // Works on a copy of the source collection, so every underlying row is reset and
            // re-evaluated, not just rows passing the current view filter.
            var recommendations = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)vml.WfGetDriversViewModel.UpdatesListCollectionView.SourceCollection);
            foreach (ExtendedUpdateInfo item in recommendations)
            {
                bool tempIsSelected = false;
                int selectedItemsCount = 0;
                item.IsSelected = false;   // reset state to false
                foreach (ComboBoxMultiSelectControl.Item dropdownItem in combobox.ItemsSource)
                {
                    if (string.IsNullOrEmpty(dropdownItem.Text))
                    {
                        // At a group separator, the group's result is applied; a false result ends
                        // the check, because the row can no longer pass every group.
                        if (selectedItemsCount > 0)
                        {
                            // set the state to the last state now
                            item.IsSelected = tempIsSelected;
                            if (!tempIsSelected)
                                break;  // exit the foreach loop as no item will be selected now
                        }

                        selectedItemsCount = 0;   // reset the count for next combination items
                        tempIsSelected = false; // set the combination state to false
                        continue;
                    }

                    if (dropdownItem.IsSelected)
                    {
                        selectedItemsCount++;
                        if (dropdownItem.Text == Strings.SELECT_COMPONENTS_ALL)
                        {
                            // "All" selects the row outright; the count is zeroed so the check
                            // after the loop does not override this.
                            item.IsSelected = true;

                            selectedItemsCount = 0;     // reset the selected count
                            break;  // exit the foreach loop
                        }
                        else if (dropdownItem.Text == Strings.SELECT_COMPONENTS_NONE)
                        {
                            // "None" leaves the row at the false set above; zeroing the count
                            // keeps the check after the loop from changing it.
                            selectedItemsCount = 0;     // reset the selected count
                            break;  // exit the foreach loop
                        }
                        else if (dropdownItem.Text == Strings.CRITICAL)
                        {
                            // Matching is case-insensitive substring search, e.g. a ReleaseType of
                            // "Critical" matches "critical".
                            if (item.ReleaseType.ToLower().Contains("critical"))
                            {
                                tempIsSelected = true;
                            }
                        }
                        else if (dropdownItem.Text == Strings.RECOMMENDED)
                        {
                            if (item.ReleaseType.ToLower().Contains("recommend"))
                            {
                                tempIsSelected = true;
                            }
                        }
                        else if (dropdownItem.Text == Strings.RELEASE_TYPE_ROUTINE)
                        {
                            if (item.ReleaseType.ToLower().Contains("routine"))
                            {
                                tempIsSelected = true;
                            }
                        }
                        else if (dropdownItem.Text == Strings.LIST_HDR_DPB_COMPLIANT)
                        {
                            if (item.DPBCompliant.ToLower().Contains("true"))
                            {
                                tempIsSelected = true;
                            }
                        }
                        else if (dropdownItem.Text == Strings.SELECT_COMPONENTS_UNATTENDED)
                        {
                            if (item.SSMCompliant.ToLower().Contains("true"))
                            {
                                tempIsSelected = true;
                            }
                        }
                    }
                }

                // Applies the last group, which has no trailing separator. Example: with Critical
                // selected, a separator, then DPB compliant selected, a Critical row whose
                // DPBCompliant is "False" becomes selected after the first group but ends
                // unselected here.
                if (selectedItemsCount > 0)
                {
                    item.IsSelected = tempIsSelected;
                }
            }

            // Refreshes the drop-down text, then lets the view model react to the new row
            // selection.
            cbSelectComponents.SetDisplayText();

            vml.WfGetDriversViewModel.ExecuteOnUpdateListItemSelectionChangeCommand();

            this.InSelectComponentsSelectionChanged = false;
        }

        private void DGUpdateAllSoftpaqs_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            SaveColumnSettings();
        }

        /// <summary>
        /// Reflects the view model's overall selection in the drop-down: true checks "all", false
        /// checks "none", null resets it. The guard flag is held so these changes do not re-run the
        /// row selection.
        /// </summary>
        private void SetMultiSelectDropDown(WfGetDriversViewModel vm)
        {
            this.InSelectComponentsSelectionChanged = true;
            if (vm.AreAllSoftpaqsSelected.HasValue)
            {
                cbSelectComponents.CheckItem(vm.AreAllSoftpaqsSelected.Value ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
            }
            else
            {
                cbSelectComponents.Reset(false);
            }
            this.InSelectComponentsSelectionChanged = false;
        }

        private void OnCheckUpdateListItem(object sender, RoutedEventArgs e)
        {
            WfGetDriversViewModel vm = (WfGetDriversViewModel)this.DataContext;
            if (vm.UpdateListItemSelectionChangeCommand.CanExecute(null))
            {
                vm.UpdateListItemSelectionChangeCommand.Execute(null);
            }
            // Runs after the command so the drop-down reflects the selection the command has just
            // produced.
            SetMultiSelectDropDown(vm);
        }

        private void OnCheckAllUpdateListItems(object sender, RoutedEventArgs e)
        {
            WfGetDriversViewModel vm = (WfGetDriversViewModel)this.DataContext;
            // The header checkbox's IsChecked, possibly null, is passed as the command parameter.
            if (vm.OnSelectAllToggleCommand.CanExecute(((CheckBox)sender).IsChecked))
            {
                vm.OnSelectAllToggleCommand.Execute(((CheckBox)sender).IsChecked);
            }
            SetMultiSelectDropDown(vm);
        }

        private void OnRbDPUpdateFilterChanged(NotificationMessage obj)
        {
            // Copies the workflow view model's source rows to count the selected ones against the
            // total.
            var recommendations = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)((WfGetDriversViewModel)this.DataContext).UpdatesListCollectionView.SourceCollection);
            var selectedItems = recommendations == null ? null : recommendations.Where(i => i.IsSelected);
            if (selectedItems != null && recommendations != null &&
                (selectedItems.Count() == recommendations.Count || selectedItems.Count() == 0))
            {
                // All rows selected checks "all"; none selected checks "none". With an empty list
                // both counts are 0, so the first test holds and "all" is checked.
                cbSelectComponents.CheckItem(selectedItems.Count() == recommendations.Count ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
            }
            else
            {
                // A mixed selection resets the drop-down with true rather than checking an entry.
                cbSelectComponents.Reset(true);
            }
        }

        private void CSVExport()
        {
            // Hands the grid itself to the export command.
            ViewModelLocator.Locator.WfGetDriversViewModel.ExecuteOnSaveAsCSVCommand(this.DGUpdateAllSoftpaqs);
        }

        protected override void SetDisplayData(bool showData = true)
        {
            // update the flag to indicate that whether CSV can be export to
            ViewModelLocator.RecommendationsGetDrivers.ExportToCSVMethod = null;
            if (this.Parent != null && ViewModelLocator.RecommendationsGetDrivers.HasData)
            {
                ViewModelLocator.RecommendationsGetDrivers.ExportToCSVMethod = CSVExport;
            }
        }

        protected override void SetDisplayData(CompareFilter compareFilter)
        {
            // Clearing before assigning makes bindings in WrapFilter update even when the same
            // CompareFilter instance is passed again, since setting an unchanged value raises no
            // change.
            this.WrapFilter.DataContext = null;
            this.WrapFilter.DataContext = compareFilter;

            // update the flag to indicate that whether CSV can be export to
            ViewModelLocator.RecommendationsGetDrivers.ExportToCSVMethod = null;
            if (this.Parent != null && ViewModelLocator.RecommendationsGetDrivers.HasData)
            {
                ViewModelLocator.RecommendationsGetDrivers.ExportToCSVMethod = CSVExport;
            }
        }
    }
}
