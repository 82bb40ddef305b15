/*
 * Hosts the softpaq update grid and the multi-select "select components" dropdown, and keeps the
 * checked state of update items and of the dropdown in step. The constructor hands this control's
 * methods to the view model as callbacks and subscribes to two messenger notifications. Column
 * order and widths are written to settings on unload or column reorder, and read back on load. A
 * dropdown change recomputes IsSelected for every update item. A grid checkbox change is pushed
 * back into the dropdown while a flag is set, and that flag makes the recompute return at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using ViewModelLocator = IXVEVO.ImageAssistant.ImagePal.ViewModels.ViewModelLocator;
using Strings = IXVEVO.ImageAssistant.ImagePal.Resources.Strings;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// TabRecommendationSofpaqs.xaml
    /// </summary>
    public partial class TabRecommendationSofpaqs : TabRecommendation
    {
        /// <summary>
        /// Positions of the "all" and "none" entries in cbSelectComponents, passed to CheckItem
        /// when every update item or no update item is checked.
        /// </summary>
        private static int ComboBoxSelectionAllIndex = 0;
        private static int ComboBoxSelectionNoneIndex = 1;
        /// <summary>
        /// Reentrancy guard: while it is true, SelectComponentsSelectionChanged returns at once, so
        /// dropdown changes made by this class do not re-run the filter over the update list.
        /// </summary>
        private bool InSelectComponentsSelectionChanged = false; 
        /// <summary>
        /// Static, so every instance shares it; each constructor sets it back to true, and OnLoaded
        /// clears it once the first-load preselection and filtering have run.
        /// </summary>
        static bool isFirstLoad = true;
        public TabRecommendationSofpaqs():base()
        {
            isFirstLoad = true;
            InitializeComponent();

            // Wires the view model back to this control: refreshing, filtering, selecting and
            // reaching the grid all go through these delegates.
            ViewModel = TabRecommendation.ViewModelLocator.RecommendationsDownloadSoftpaqs;
            ViewModel.TabRecommendation = this;
            ViewModel.SetDisplayDataFunc = this.SetDisplayData;
            ViewModel.SetDisplayDataCompareFilterFunc =  this.SetDisplayData;
            ViewModel.SelectFirstItemInCategoryFunc = this.SelectFirstItemInCategory;
            ViewModel.SelectRecommendationFunc = this.SelectRecommendation;
            (ViewModel as RecommendationsDownloadSoftpaqsViewModel).DgUpdateAllSoftpaqs = this.DGUpdateAllSoftpaqs;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // The dropdown state is also driven by messenger notifications, and these token
            // strings must match the ones the senders use.
            Messenger.Default.Register<NotificationMessage>(this, "SdmRbUpdateFilterChanged", OnRbUpdateFilterChanged);
            Messenger.Default.Register<NotificationMessage>(this, "SdmClearSelectionComponentMultiSelect", OnClearSelectComponentsMultiSelect);
        }

        private void OnClearSelectComponentsMultiSelect(NotificationMessage obj)
        {
            // The message can arrive off the UI thread, where the combo box must not be touched,
            // so in that case the reset is queued on the application dispatcher; otherwise it runs
            // directly.
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    cbSelectComponents.Reset(false);
                }));
            }
            else
            {
                cbSelectComponents.Reset(false);
            }
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Saves the column layout whenever the control leaves the visual tree.
            SaveColumnSettings();
        }

        /// <summary>
        /// save datagrid column setting
        /// </summary>
        private void SaveColumnSettings()
        {
            if (DGUpdateAllSoftpaqs!= null)
            {
                // The saved list is rebuilt from scratch in column collection order, so entries
                // from an older layout are not mixed in.
                var setting =Properties.Settings.Default.ManageUpdate;
                setting.ColumnSettings.Clear();
                foreach (var column in DGUpdateAllSoftpaqs.Columns)
                {
                    // Stops at the first column whose DisplayIndex equals the "unadded" marker, so
                    // that column and any after it are not saved.
                    if (column.DisplayIndex == Constants.IndexOfUnaddedDataGridColumn)
                    {
                        break;
                    }
                    // The width is clamped up to MinWidth: a column 20 wide with a MinWidth of 40
                    // is stored as 40.
                    double width = column.Width.Value > column.MinWidth? column.Width.Value : column.MinWidth;
                    setting.ColumnSettings.Add(new DataGridColumnSettings(column.DisplayIndex, width));
                }
                Properties.Settings.Default.ManageUpdate = setting;

                try
                {
                    // A failed save is logged and not rethrown, so unloading or reordering carries
                    // on.
                    CfgSettings.Default.Save();
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("Exception trying to save settings {0}", ex.Message);
                }
            }
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DGUpdateAllSoftpaqs!=null && DGUpdateAllSoftpaqs.Columns!=null)
            {
                var setting = Properties.Settings.Default.ManageUpdate;
                // Saved settings are applied only when their count equals the grid's column count;
                // otherwise the columns keep their XAML defaults.
                if (setting!=null && setting.ColumnSettings.Count == DGUpdateAllSoftpaqs.Columns.Count)
                {
                    // Settings are matched to columns by position in the collection, in the same
                    // order SaveColumnSettings wrote them.
                    for (int index = 0; index < setting.ColumnSettings.Count; index++)
                    {
                        if (setting.ColumnSettings.ElementAt(index).DisplayIndex == Constants.IndexOfUnaddedDataGridColumn)
                        {
                            break;
                        }

                        DGUpdateAllSoftpaqs.Columns.ElementAt(index).DisplayIndex =
                            setting.ColumnSettings.ElementAt(index).DisplayIndex;
                        double width= setting.ColumnSettings.ElementAt(index).Width;
                        // A width at or below MinWidth comes back as Auto. Because saving clamps
                        // to MinWidth, a column saved at its minimum of 40 reopens auto-sized
                        // rather than at 40.
                        DGUpdateAllSoftpaqs.Columns.ElementAt(index).Width = width <= DGUpdateAllSoftpaqs.Columns.ElementAt(index).MinWidth
                            ? new DataGridLength(1, DataGridLengthUnitType.Auto)
                            : new DataGridLength(width);
                    }
                }
            }
            // On the first load only, the dropdown is preset from the command line options and the
            // list is filtered with it. The display data is then refreshed, and that refresh
            // applies the filter once more through SetDisplayData.
            if (isFirstLoad)
            {
                PreSelectCheckboxesBasedOnCommandLine();
                SelectComponentsSelectionChanged(cbSelectComponents, null);
                ViewModel.SetDisplayDataFunc?.Invoke(true);
                isFirstLoad = false;
            }
            // Runs on every load, so the dropdown caption and the "all" radio button reflect the
            // current view model state.
            cbSelectComponents.SetDisplayText();
            rbAll.IsChecked = TabRecommendation.ViewModelLocator.WfDownloadSoftpaqsViewModel.IsUpdateListTagAll();
        }

        /// <summary>
        /// Check dropdown items based on command line input
        /// </summary>
        public void PreSelectCheckboxesBasedOnCommandLine()
        {
            // Dropdown items are matched by their displayed localized text, so these labels must
            // equal the texts the items were built from.
            string criteriaSelectAll = Strings.SELECT_COMPONENTS_ALL;
            string criteriaSupersedeFound = Strings.SOFTPAQ_SUPERSEDE;
            string criteriaCritical = Strings.CRITICAL;
            string criteriaRecommended = Strings.RECOMMENDED;
            string criteriaAvailable = Strings.RELEASE_TYPE_ROUTINE;
            string criteriaUnattended = Strings.SELECT_COMPONENTS_UNATTENDED;
            string criteriaHDR_DPB_Compliant = Strings.LIST_HDR_DPB_COMPLIANT;
            foreach (ComboBoxMultiSelectControl.Item item in cbSelectComponents.ItemsSource)
            {
                if (item.Text == criteriaSelectAll)
                {
                    // "All" is preselected only for a silent run with no install types, no
                    // selections and a mode other than SelectUpdate. The break then leaves every
                    // later item untouched.
                    if ((AppParam.InstallTypes == null || AppParam.InstallTypes.Count() == 0)
                    && (AppParam.Selections == null || AppParam.Selections.Count() == 0)
                    && AppParam.SoftpaqDownloadMode != AppParam.DownloadSoftpaqMode.SelectUpdate
                    && Properties.Settings.Default.Silent
                    )
                    {
                        item.IsSelected = true;
                        break;
                    }
                }
                else if (item.Text == criteriaSupersedeFound)
                {
                    // SelectUpdate mode preselects the supersede entry.
                    if (AppParam.SoftpaqDownloadMode == AppParam.DownloadSoftpaqMode.SelectUpdate)
                        item.IsSelected = true;
                }
                else if (item.Text == criteriaCritical)
                {
                    if (AppParam.Selections != null && AppParam.Selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Critical))
                        item.IsSelected = true;
                }
                else if (item.Text == criteriaRecommended)
                {
                    if (AppParam.Selections != null && AppParam.Selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Recommended))
                        item.IsSelected = true;
                }
                else if (item.Text == criteriaAvailable)
                {
                    if (AppParam.Selections != null && AppParam.Selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Routine))
                        item.IsSelected = true;
                }
                else if (item.Text == criteriaUnattended)
                {
                    // The unattended entry is driven by the AutoInstallable install type, and the
                    // HDR/DPB compliant entry by InfInstallable.
                    if (AppParam.InstallTypes != null && AppParam.InstallTypes.Contains(AppParam.InstallType.AutoInstallable))
                        item.IsSelected = true;
                }
                else if (item.Text == criteriaHDR_DPB_Compliant)
                {
                    if (AppParam.InstallTypes != null && AppParam.InstallTypes.Contains(AppParam.InstallType.InfInstallable))
                        item.IsSelected = true;
                }
            }
        }

        protected override void SetDisplayData(bool showData = true)
        {
            // assign export to csv method
            TabRecommendation.ViewModelLocator.RecommendationsDownloadSoftpaqs.ExportToCSVMethod = null;
            // Export is enabled again only when the control has a parent, the view model has data
            // and the update list is non-empty, so an empty or detached tab offers no CSV export.
            if ((this.Parent != null) && (TabRecommendation.ViewModelLocator.RecommendationsDownloadSoftpaqs.HasData) && TabRecommendation.ViewModelLocator.WfDownloadSoftpaqsViewModel.UpdatesList != null && TabRecommendation.ViewModelLocator.WfDownloadSoftpaqsViewModel.UpdatesList.Count > 0)
            {
                TabRecommendation.ViewModelLocator.RecommendationsDownloadSoftpaqs.ExportToCSVMethod = this.CSVExport;
            }

            // With showData false, only the export hook is refreshed and the list is not filtered
            // again.
            if (showData)
            {
                SelectComponentsSelectionChanged(cbSelectComponents, null);
            }
        }

        /// <summary>
        /// Event handler for SearchBox search field. Triggers update filter command of WfDownloadSoftpaqsViewModel.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HandleFilterChange(object sender, RoutedEventArgs e)
        {
            string tokenText = searchBox.Text.ToString();

            // Sends the search text to the view model's search command. The cast expects
            // DataContext to be a WfDownloadSoftpaqsViewModel.
            WfDownloadSoftpaqsViewModel viewModel = (WfDownloadSoftpaqsViewModel)this.DataContext;
            if (viewModel.SearchUpdateFilterCommand.CanExecute(tokenText))
            {
                viewModel.SearchUpdateFilterCommand.Execute(tokenText);
            }
        }

        private void CSVExport()
        {
            // The export runs in the view model, which is given the grid itself.
            TabRecommendation.ViewModelLocator.WfDownloadSoftpaqsViewModel.ExecuteOnSaveAsCSVCommand(DGUpdateAllSoftpaqs);
        }

        private void DGUpdateAllSoftpaqs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
       
        internal override void OnGetSolutions(object sender, RoutedEventArgs e)
        {
            ViewModel.OnGetSolutions();
        }

        /// <summary>
        /// Does nothing when the view model is not a RecommendationsDownloadSoftpaqsViewModel.
        /// </summary>
        public void OnGetCVAs(object sender, RoutedEventArgs e)
        {
            (ViewModel as RecommendationsDownloadSoftpaqsViewModel)?.OnGetCVAs();
        }

        /// <summary>
        /// Updates cbSelectComponents multi-select test based on current state/
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            // Returns early while this method or SetMultiSelectDropDown is already changing
            // selection state.
            if (InSelectComponentsSelectionChanged)
                return;

            InSelectComponentsSelectionChanged = true;

            // The sender must be the multi-select control; internal callers pass
            // cbSelectComponents.
            var scombo = (ComboBoxMultiSelectControl)sender;    
            var vml = ViewModelLocator.Locator;
            var UpdateListVM = vml.WfDownloadSoftpaqsViewModel;

            // Works on a copy of the view's source collection, not the filtered view, so items the
            // view currently hides are recomputed as well.
            List<ExtendedUpdateInfo> collectionView = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)UpdateListVM.UpdatesListCollectionView.SourceCollection);
            // grouping is used to workaround the or check of each field. This means if Critical is checked for each view that has critical 
            //  then its selected otherwise its not selected.  The below checks an array of views with the needed content and checks to see if the
            //  number of views checked match the number of views unchecked.
            // Example: 
            // you check critical for the components tab.  The critical flags gets cleared for all other views then critical gets
            // set for all views that have critical.  Then when you go to a new view to view its contents it looks at the group to see 
            // if component view has critical and it does. 
            foreach (ExtendedUpdateInfo updateItem in collectionView)
            {
                // Each item starts unselected. "selected" ORs the matches of the checked entries
                // in the current group, and numGroup counts how many entries of that group are
                // checked.
                bool selected = false;
                int numGroup = 0;
                updateItem.IsSelected = false;

                foreach (ComboBoxMultiSelectControl.Item comboItem in scombo.ItemsSource)
                {
                    // An entry with empty text ends a group. A group with checked entries sets
                    // IsSelected, and if nothing in it matched, the scan stops with the item
                    // unselected, so groups combine as AND. A group with nothing checked changes
                    // nothing.
                    if (string.IsNullOrEmpty(comboItem.Text))
                    {
                        // group end
                        if (numGroup > 0)
                        {
                            updateItem.IsSelected = selected;
                            if (!selected)
                            {
                                break;
                            }
                        }
                        numGroup = 0;
                        selected = false;
                        continue;
                    }

                    if (!comboItem.IsSelected)
                    {
                        continue;
                    }

                    numGroup++;
                    // "All" selects the item whatever else is checked.
                    if (comboItem.Text == Strings.SELECT_COMPONENTS_ALL)  
                    {
                        // checked all, no need to figure out separately
                        updateItem.IsSelected = true;
                        numGroup = 0;
                        break;
                    }

                    // "None" stops the scan and leaves IsSelected as earlier groups set it, which
                    // is false if no group applied.
                    if (comboItem.Text == Strings.SELECT_COMPONENTS_NONE)  
                    {
                        // checked none, no need to figure out separately
                        numGroup = 0;
                        break;
                    }

                    if (comboItem.Text == Strings.SOFTPAQ_SUPERSEDE)  // supersede
                    {
                        // Supersede is tested only for items that are not yet downloaded.
                        if (updateItem.IsDownloaded == false)
                        {
                            selected = UpdateListVM.IsSupersede(updateItem);
                        }
                    }
                    else if (comboItem.Text == Strings.CRITICAL)  // critical
                    {
                        // The release type is matched as a lower-cased substring, so "Critical"
                        // and "CRITICAL" both match.
                        if (updateItem.ReleaseType.ToLower().Contains("critical"))
                        {
                            selected = true;
                        }
                    }
                    else if (comboItem.Text == Strings.RECOMMENDED)  // recommend
                    {
                        if (updateItem.ReleaseType.ToLower().Contains("recommend"))
                        {
                            selected = true;
                        }
                    }
                    else if (comboItem.Text == Strings.RELEASE_TYPE_ROUTINE)  // routine
                    {
                        if (updateItem.ReleaseType.ToLower().Contains("routine"))
                        {
                            selected = true;
                        }
                    }
                    else if (comboItem.Text == Strings.LIST_HDR_DPB_COMPLIANT)  // dbpComplaint category
                    {
                        // The compliance fields are strings, and any value that contains "true" in
                        // any letter case counts as a match.
                        if (updateItem.DPBCompliant.ToLower().Contains("true"))
                        {
                            selected = true;
                        }
                    }
                    else if (comboItem.Text == Strings.SELECT_COMPONENTS_UNATTENDED)  // Unattended filter.
                    {
                        if (updateItem.SSMCompliant.ToLower().Contains("true"))
                        {
                            selected = true;
                        }
                    }
                    else if (comboItem.Text == Strings.SELECT_COMPONENTS_UWP)  // UWP filter.
                    {
                        if (updateItem.ContentTypes.HasFlag(Solution.ContentType.Uwp))
                        {
                            selected = true;
                        }
                    }
                }

                // Applies the last group when the list ends without a separator. For example, with
                // Critical and Recommended checked in one group and Unattended in the last one, an
                // item of type "Recommended" with SSMCompliant "False" passes the first group but
                // ends up unselected here.
                if (numGroup > 0)
                {
                    updateItem.IsSelected = selected;
                }
            }

            cbSelectComponents.SetDisplayText();

            // The view model reacts to the new selection before the guard is released.
            ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.ExecuteOnUpdateListItemSelectionChangeCommand();
            InSelectComponentsSelectionChanged = false;
        }

        private void DGUpdateAllSoftpaqs_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            // A reorder saves the layout at once, not only on unload.
            SaveColumnSettings();
        }

        /// <summary>
        /// Updates the state of cbSelectComponents multi-select combo box based on currently selected items.
        /// Notes: 
        /// Via Multiselect: 
        ///     If Select all was not explicitly selected, then the checkbox needs to be cleared since it upsets the styling.
        /// Via Selection checkboxes on datagrid: 
        ///     If all items are selected, check the 'select all' item in cbSelectComponents. If none is selected, check 'Select None'. Else reset multiselect.
        /// </summary>

        private void SetMultiSelectDropDown(WfDownloadSoftpaqsViewModel vm)
        {
            // The guard stops CheckItem and Reset from re-running the filter.
            // AreAllSoftpaqsSelected true checks "all", false checks "none", and null (a mixed
            // selection) resets the dropdown.
            InSelectComponentsSelectionChanged = true;
            if (vm.AreAllSoftpaqsSelected.HasValue)
            {
                cbSelectComponents.CheckItem(vm.AreAllSoftpaqsSelected.Value ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
            }
            else
            {
                cbSelectComponents.Reset(false);
            }
            InSelectComponentsSelectionChanged = false;
        }

        private void OnCheckUpdateListItem(object sender, RoutedEventArgs e)
        {
            WfDownloadSoftpaqsViewModel viewModel = (WfDownloadSoftpaqsViewModel)this.DataContext;
            // A row checkbox changed: the view model updates first, and then the dropdown is
            // synced from its AreAllSoftpaqsSelected.
            if (viewModel.UpdateListItemSelectionChangeCommand.CanExecute(null))
            {
                viewModel.UpdateListItemSelectionChangeCommand.Execute(null);
            }

            SetMultiSelectDropDown(viewModel);
        }

        private void OnCheckAllUpdateListItems(object sender, RoutedEventArgs e)
        {
            WfDownloadSoftpaqsViewModel viewModel = (WfDownloadSoftpaqsViewModel)this.DataContext;
            // The header checkbox's nullable IsChecked is passed as the toggle value.
            if (viewModel.OnSelectAllToggleCommand.CanExecute(((CheckBox)sender).IsChecked))
            {
                viewModel.OnSelectAllToggleCommand.Execute(((CheckBox)sender).IsChecked);
            }

            SetMultiSelectDropDown(viewModel);
        }

        private void OnRbUpdateFilterChanged(NotificationMessage obj)
        {
            // Checks "all" when every item in the source collection is selected and "none" when no
            // item is, and resets the dropdown for any mix. An empty collection meets both tests;
            // "all" is checked because the equal-count comparison is tried first.
            List<ExtendedUpdateInfo> collectionView = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)(this.DataContext as WfDownloadSoftpaqsViewModel).UpdatesListCollectionView.SourceCollection);
            var checkedView = collectionView?.Where(i => i.IsSelected);
            if (checkedView != null && collectionView != null)
            {
                if (checkedView.Count() == collectionView.Count() || checkedView.Count()==0)
                {
                    cbSelectComponents.CheckItem(checkedView.Count() == collectionView.Count() ? TabRecommendationSofpaqs.ComboBoxSelectionAllIndex : TabRecommendationSofpaqs.ComboBoxSelectionNoneIndex, true);
                    return;
                }
            }

            cbSelectComponents.Reset(true);
        }
    }
}
