/*
 * Lets the user pick which image-analysis recommendations to download, shown either per component
 * in DGComponentView or grouped by softpaq in DGSoftpaqView, with RecommendationSelector pointing
 * at whichever grid is active. Selection is driven three ways: filter choices in the
 * cbSelectComponents multi-select combo, which set each Recommendation.IsSelected; individual row
 * checkboxes; and per-category group checkboxes. After any change the group checkboxes, overall
 * checkbox and download button are recomputed. Two flags coordinate these paths so a change made
 * by one handler does not immediately re-filter through the combo handler. Sorting and expander
 * handlers keep the group checkboxes and softpaq row details consistent after the grids rebuild
 * their rows.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using GalaSoft.MvvmLight.CommandWpf;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Application = System.Windows.Application;
using DataGrid = System.Windows.Controls.DataGrid;
using Image = System.Windows.Controls.Image;
using UserControl = System.Windows.Controls.UserControl;
using static System.Windows.Media.VisualTreeHelper;
using static IXVEVO.ImageAssistant.ImagePal.Properties.Settings;
using static IXVEVO.ImageAssistant.ImagePal.Resources.Strings;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    public partial class TabRecommendationAnalysis : TabRecommendation
    {
        /// <summary>
        /// Combo item index that SetDisplayData selects whenever the view model asks for display
        /// data.
        /// </summary>
        private const int ComboBoxSelectionCriticalIndex = 3;
        /// <summary>
        /// Re-entrancy guard: set while the combo handler rewrites IsSelected on every row, so
        /// nested selection-changed events return at once.
        /// </summary>
        private bool InSelectComponentsSelectionChanged;
        /// <summary>
        /// One-shot skip flag: OnCheckUnCheckCategory sets it before resetting the combo, and the
        /// next combo selection-changed call clears it and returns without re-filtering.
        /// </summary>
        private bool InCheckUncheckItem;


        /// <summary>
        /// Hooks this control into the shared analyze-image view model, so the view model can call
        /// back into the view for display data, category selection and recommendation selection.
        /// </summary>
        public TabRecommendationAnalysis()
        {
            InitializeComponent();

            ViewModel = ViewModelLocator.RecommendationsAnalyzeImage;
            ViewModel.TabRecommendation = this;

            // The normal display-data callback and the compare-filter callback both resolve to the
            // same SetDisplayData.
            ViewModel.SetDisplayDataFunc = SetDisplayData;
            ViewModel.SetDisplayDataCompareFilterFunc = SetDisplayData;
            ViewModel.SelectFirstItemInCategoryFunc = SelectFirstItemInCategory;
            ViewModel.SelectRecommendationFunc = SelectRecommendation;

            // The component grid is the initial selector; UpdateRecommendationSelector switches it
            // when the softpaq view is shown.
            RecommendationSelector = DGComponentView;
            ViewModel.DownloadSolutionSrv.CreateInstallAllScript = true;
        }

        /// <summary>
        /// Checks exactly the rows whose SSM-compliant marker is visible and unchecks the rest.
        /// </summary>
        private void CheckAllWithSSM()
        {
            for (int i = 0; i < RecommendationSelector.Items.Count; ++i)
            {
                // ContainerFromIndex returns null for rows the virtualizing grid has not
                // generated, so only realized rows have their checkbox changed here.
                var item = RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i) as Control;
                if (item != null)
                {
                    var cbItemSelected = GetControl<CheckBox>(item);
                    if (cbItemSelected != null)
                    {
                        cbItemSelected.IsChecked =
                            ((Recommendation)RecommendationSelector.Items[i]).SoftpaqSSMCompliantVisibility ==
                            Visibility.Visible;
                    }
                }
            }

            // Recomputes the tri-state category checkboxes from the row checkboxes just set.
            UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Same pattern as CheckAllWithSSM, but the checkbox state follows
        /// RecommendationTypeMethods.IsCritical on each realized row's recommendation type.
        /// </summary>
        private void CheckAllWithCritical()
        {
            for (int i = 0; i < RecommendationSelector.Items.Count; ++i)
            {
                var item = RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i) as Control;
                if (item != null)
                {
                    var cbItemSelected = GetControl<CheckBox>(item);
                    if (cbItemSelected != null)
                    {
                        cbItemSelected.IsChecked =
                            RecommendationTypeMethods.IsCritical(((Recommendation)RecommendationSelector.Items[i]).RecommendationType);
                    }
                }
            }

            UpdateGroupCheckBoxes();

        }

        /// <summary>
        /// Applies the combo's filter choices to every row's IsSelected. Combo items are split into
        /// groups by separator items with empty text; a row matches a group if any selected item in
        /// it matches (OR), and must match every group that has a selection (AND). Example with
        /// groups [Critical, Update recommended] and [Unattended], where Critical and Unattended
        /// are selected: a critical row that is not SSM compliant gets true from the first group,
        /// then false from the last one.
        /// </summary>
        public override void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            // In silent mode no interactive selection is applied.
            if (Default.Silent)
            {
                return;
            }

            if (InSelectComponentsSelectionChanged)
            {
                return;
            }

            // Consumes the flag set by OnCheckUnCheckCategory so the combo reset it performs
            // leaves the category's manual choice intact.
            if (InCheckUncheckItem)
            {
                InCheckUncheckItem = false;
                return;
            }

            InSelectComponentsSelectionChanged = true;

            var cbItemsSource = sender as ComboBoxMultiSelectControl;
            if (cbItemsSource == null)
            {
                return;
            }

            var viewModel = ViewModel as RecommendationsAnalyzeImageViewModel;
            if (viewModel == null)
            {
                return;
            }

            // Walks the component grid's items directly, whichever grid RecommendationSelector
            // currently points to.
            for (var i = 0; i < DGComponentView.Items.Count; ++i)
            {
                var cbSelected = false;
                var itemCount = 0;

                var rec = (Recommendation)DGComponentView.Items[i];
                // Rows with a softpaq id of 0 are skipped and keep their current IsSelected.
                if (rec.SoftpaqIdAsInt == 0)
                    continue;

                // Each row starts unselected, so a row with no matching group stays false.
                rec.IsSelected = false;

                foreach (ComboBoxMultiSelectControl.Item item in cbItemsSource.ItemsSource)
                {
                    // At a separator the finished group is applied only if it had a selected item;
                    // a failed group ends the scan because the row cannot match all groups.
                    if (string.IsNullOrEmpty(item.Text)) // separator
                    {
                        // apply the previous group; stop if it did not match
                        if (itemCount > 0)
                        {
                            rec.IsSelected = cbSelected;
                            if (!cbSelected)
                                break;
                        }
                        itemCount = 0;
                        cbSelected = false;
                    }
                    else if (item.IsSelected)
                    {
                        ++itemCount;
                        // "All" selects the row outright and "None" leaves it unselected; both
                        // stop the scan, and clearing itemCount keeps the final group step from
                        // overwriting that result.
                        if (item.Text == SELECT_COMPONENTS_ALL)
                        {
                            rec.IsSelected = true;
                            itemCount = 0;
                            break;
                        }

                        if (item.Text == SELECT_COMPONENTS_NONE)
                        {
                            itemCount = 0;
                            break;
                        }
                        else if (item.Text == CRITICAL)
                        {
                            // In the softpaq view each criterion also matches when the view model
                            // reports that any recommendation inside the same softpaq meets it, so
                            // a softpaq row is picked for what it contains.
                            if (IsCritical(rec) ||
                                (IsSoftpaqView(viewModel) && viewModel.IsAnyRecommendationInSoftpaqCritical(rec.SoftpaqIdAsInt)))
                                cbSelected = true;
                        }
                        else if (item.Text == UPDATE_RECOMMENDED)
                        {
                            if (IsUpdateRecommended(rec) ||
                                (IsSoftpaqView(viewModel) &&
                                 viewModel.IsAnyRecommendationUpdateRecommended(rec.SoftpaqIdAsInt)))
                                cbSelected = true;
                        }
                        else if (item.Text == INSTALL_RECOMMENDED)
                        {
                            if (IsInstallRecommended(rec) ||
                                (IsSoftpaqView(viewModel) &&
                                 viewModel.IsAnyRecommendationInstallRecommended(rec.SoftpaqIdAsInt)))
                                cbSelected = true;
                        }
                        else if (item.Text == LIST_HDR_DPB_COMPLIANT)
                        {
                            if (IsDPBCompliant(rec) ||
                                (IsSoftpaqView(viewModel) &&
                                 viewModel.IsAnyRecommendationInSoftpaqDpbCompliant(rec.SoftpaqIdAsInt)))
                                cbSelected = true;
                        }
                        else if (item.Text == SELECT_COMPONENTS_UNATTENDED)
                        {
                            if (IsSSMCompliant(rec) ||
                                (IsSoftpaqView(viewModel) &&
                                 viewModel.IsAnyRecommendationInSoftpaqSsmCompliant(rec.SoftpaqIdAsInt)))
                                cbSelected = true;
                        }
                        else if (item.Text == SELECT_COMPONENTS_UWP)
                        {
                            if (rec.IsUwp || (IsSoftpaqView(viewModel) &&
                                              viewModel.IsAnyRecommendationInSoftpaqUwp(rec.SoftpaqIdAsInt)))
                                cbSelected = true;
                        }
                    }
                }

                // Applies the last group, which is not followed by a separator.
                if (itemCount > 0)
                {
                    rec.IsSelected = cbSelected;
                }

                cbItemsSource.SetDisplayText();
            }

            // Clearing the guard only after the group checkboxes are refreshed keeps their events
            // from re-entering this handler.
            UpdateGroupCheckBoxes();

            InSelectComponentsSelectionChanged = false;
        }

        /// <summary>
        /// Row predicates used by the combo filter: the DPB and SSM checks read the marker
        /// visibility, the update and install checks compare ImageId with the compare result, and
        /// the critical check defers to RecommendationTypeMethods.
        /// </summary>
        public static bool IsDPBCompliant(Recommendation r)
        {
            return r.SoftpaqDPBCompliantVisibility == Visibility.Visible;
        }

        public static bool IsSSMCompliant(Recommendation r)
        {
            return r.SoftpaqSSMCompliantVisibility == Visibility.Visible;
        }

        public static bool IsUpdateRecommended(Recommendation r)
        {
            return r.ImageId == CompareResultType.OutOfDate;
        }

        public static bool IsInstallRecommended(Recommendation r)
        {
            return r.ImageId == CompareResultType.OnlyInBase;
        }

        public static bool IsCritical(Recommendation r)
        {
            return RecommendationTypeMethods.IsCritical(r.RecommendationType);
        }
        /// <summary>
        /// The softpaq view is active exactly when the component view is collapsed.
        /// </summary>
        public static bool IsSoftpaqView(RecommendationsAnalyzeImageViewModel viewModel)
        {
            return viewModel.ComponentViewVisibility == Visibility.Collapsed;
        }

        /// <summary>
        /// Handles the critical and auto-installable presets locally by checking matching rows,
        /// returning 1 and 4 respectively; every other label is handled by the base class.
        /// </summary>
        protected override int SelectComponentsSelectionChanged(RecommendationsBaseViewModel.SelectComponentItem sci)
        {
            if (sci.Label == CRITICAL)
            {
                CheckAllWithCritical();
                return 1;
            }

            if (sci.Label == SELECT_COMPONENTS_AUTO_INSTALLABLE)
            {
                CheckAllWithSSM();
                return 4;
            }

            return base.SelectComponentsSelectionChanged(sci);
        }

        /// <summary>
        /// Sets the download button text and enablement from the active grid. If the selector is
        /// not the component grid and the view model is not the analyze type, only the plain text
        /// is set and CanGetSolutions keeps its previous value.
        /// </summary>
        protected override void UpdateGetSolutionsButton()
        {
            ViewModel.GetSolutionsText = DOWNLOAD;
            if (RecommendationSelector == DGComponentView)
            {
                // SelectAllState counts as enabling when it is true or null, so an indeterminate
                // select-all state enables the button even if the checked count is zero.
                ViewModel.CanGetSolutions = ViewModel.SelectAllState != false || ViewModel.Recommendations.TotalItemsChecked > 0;
                ViewModel.GetSolutionsText = string.Format(DOWNLOAD_WITH_COUNT_FMT, ViewModel.Recommendations.TotalItemsChecked);
            }
            else if (ViewModel is RecommendationsAnalyzeImageViewModel rvm)
            {
                // The softpaq view counts selected entries in SoftpaqViewSource rather than the
                // checked total of Recommendations.
                var countSelectedSoftpaq = rvm.SoftpaqViewSource.Where(items => items.IsSelected).Count();
                ViewModel.CanGetSolutions = ViewModel.SelectAllState != false || countSelectedSoftpaq > 0;
                ViewModel.GetSolutionsText = string.Format(DOWNLOAD_WITH_COUNT_FMT, countSelectedSoftpaq);
            }
        }

        internal override void OnGetSolutions(object sender, RoutedEventArgs e)
        {
            ViewModel.OnGetSolutions();
        }

        /// <summary>
        /// Refreshes the combo text and category checkboxes before the base load logic runs.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            cbSelectComponents.SetDisplayText();
            UpdateGroupCheckBoxes();

            base.OnLoaded(sender, e);
        }

        /// <summary>
        /// After the base handles a single row checkbox, the combo is switched to custom mode
        /// because the manual choice no longer matches a preset filter.
        /// </summary>
        private void OnCheckUnCheckItem(object sender, RoutedEventArgs e)
        {
            base.OnCheckUnCheckItem(sender, e);

            var cb = sender as CheckBox;
            if (cb != null && cbSelectComponents != null)
            {
                cbSelectComponents.PutInCustomMode();
            }
        }

        /// <summary>
        /// A softpaq row checkbox also copies its new IsSelected to every component recommendation
        /// in that softpaq, looked up by SoftpaqIdAsInt; the button is refreshed only when such a
        /// group exists.
        /// </summary>
        private void OnSoftpaqCheckUnCheckItem(object sender, RoutedEventArgs e)
        {
            OnCheckUnCheckItem(sender, e);

            var rvm = ViewModel as RecommendationsAnalyzeImageViewModel;
            if (rvm != null)
            {
                if (sender is CheckBox cb)
                {
                    var rec = cb.DataContext as Recommendation;

                    if (rec != null && rvm.RecommendationComponentDictionary.TryGetValue(rec.SoftpaqIdAsInt, out var softpaqGroup))
                    {
                        foreach (var item in softpaqGroup.Items)
                        {
                            item.IsSelected = rec.IsSelected;
                        }
                        UpdateGetSolutionsButton();
                    }
                }

            }
        }

        /// <summary>
        /// After the base toggles a category, the combo is reset with the update selection kept,
        /// and CheckAllOrNone then picks a combo item that fits the new row state.
        /// </summary>
        private void OnCheckUnCheckCategory(object sender, RoutedEventArgs e)
        {
            base.OnCheckUnCheckCategory(sender, e);
            if (sender is CheckBox cb && cbSelectComponents != null)
            {
                // Set before Reset so the next combo selection-changed call returns at once
                // instead of re-filtering every row.
                InCheckUncheckItem = true;
                cbSelectComponents.Reset(keepUpdateSelection: true);
                CheckAllOrNone();
            }
        }

        /// <summary>
        /// Counts selected recommendations and realized rows whose checkbox is missing or not
        /// visible. If nothing is selected, combo item 1 is checked; if every remaining row is
        /// selected, item 0 is checked; otherwise the combo stays as reset. Example: 10 rows, 2
        /// with hidden checkboxes, 8 selected gives 8 == 10 - 2, so item 0.
        /// </summary>
        private void CheckAllOrNone()
        {
            int countChecked = 0;
            int count = 0;
            for (int i = 0; i < RecommendationSelector.Items.Count; ++i)
            {
                if (RecommendationSelector.Items.GetItemAt(i) is Recommendation rec && rec.IsSelected)
                    ++countChecked;

                var item = RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i) as Control;
                if (item != null)
                {
                    var cbItemSelected = GetControl<CheckBox>(item);
                    // Rows not yet generated have no container and are not counted as hidden, so
                    // with virtualization the all-selected test can fail.
                    if (cbItemSelected == null || cbItemSelected.Visibility != Visibility.Visible)
                    {
                        ++count;
                    }
                }

            }

            if (countChecked == 0)
            {
                cbSelectComponents.CheckItem(1, true);
            }
            else if (countChecked == RecommendationSelector.Items.Count - count)
            {
                cbSelectComponents.CheckItem(0, true);
            }
        }

        /// <summary>
        /// Ignores showData and selects the combo item at ComboBoxSelectionCriticalIndex.
        /// </summary>
        protected override void SetDisplayData(bool showData = true)
        {
            cbSelectComponents.CheckItem(ComboBoxSelectionCriticalIndex, true);
            cbSelectComponents.CheckItem(ComboBoxSelectionCriticalIndex, true);
        }

        /// <summary>
        /// Points RecommendationSelector at the component grid when the component view is visible,
        /// otherwise at the softpaq grid.
        /// </summary>
        public void UpdateRecommendationSelector()
        {
            RecommendationSelector = (ViewModelLocator.RecommendationsAnalyzeImage.ComponentViewVisibility == Visibility.Visible)
                ? DGComponentView : (DataGrid)DGSoftpaqView;
        }


        /// <summary>
        /// Hides the row details of the softpaq row that owns the collapsed expander; nothing
        /// happens if that row is not realized.
        /// </summary>
        public void SoftpaqExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander exp)
            {
                if (exp.DataContext is Recommendation rec)
                {
                    if (DGSoftpaqView.ItemContainerGenerator.ContainerFromItem(rec) is DataGridRow row)
                    {
                        row.DetailsVisibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the row details of the softpaq row that owns the expanded expander.
        /// </summary>
        public void SoftpaqExpanderExpanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander exp)
            {
                if (exp.DataContext is Recommendation rec)
                {
                    if (DGSoftpaqView.ItemContainerGenerator.ContainerFromItem(rec) is DataGridRow row)
                    {
                        row.DetailsVisibility = Visibility.Visible;
                    }
                }
            }
        }

        public void AllSoftpaqExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            ExpandCollapseAll(false);
        }

        public void AllSoftpaqExpanderExpanded(object sender, RoutedEventArgs e)
        {
            ExpandCollapseAll(true);
        }

        /// <summary>
        /// Sets the expander of every realized softpaq row, and only in the softpaq view. When the
        /// view model is not the analyze type, the recommendation grid is hidden and the
        /// no-recommendation grid shown instead.
        /// </summary>
        private void ExpandCollapseAll(bool expand)
        {
            if (ViewModel is RecommendationsAnalyzeImageViewModel rvm)
            {
                if (rvm.ComponentViewVisibility != Visibility.Visible)
                {
                    ItemContainerGenerator generator = DGSoftpaqView.ItemContainerGenerator;
                    foreach (var item in DGSoftpaqView.Items)
                    {
                        // Rows that are not generated have no container and are skipped.
                        if (generator.ContainerFromItem(item) is DataGridRow row)
                        {
                            if (Utilities.GetChildOfType<Expander>(row) is Expander expander)
                            {
                                expander.IsExpanded = expand;
                            }
                        }
                    }
                }
            }
            else
            {
                gridNoRecommendation.Visibility = Visibility.Visible;
                gridRecommendation.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Recounts one category's visible and checked row checkboxes in the component grid and
        /// applies the tri-state result, then refreshes the overall checkbox and download button.
        /// </summary>
        protected void UpdateGroupCheckBox(string category)
        {
            int totalItemCount = 0;
            int totalItemChecked = 0;

            // The category checkboxes exist only in the component grid, so the softpaq view is
            // left unchanged.
            if (RecommendationSelector != DGComponentView)
                return;

            for (int i = 0; i < RecommendationSelector.Items.Count; ++i)
            {
                var o = (Recommendation)RecommendationSelector.Items[i];
                if (o.Category == category)
                {
                    ++totalItemCount;
                    // Forcing layout and scrolling the row into view makes the virtualizing grid
                    // generate its container, so ContainerFromIndex can return it.
                    DGComponentView.UpdateLayout();
                    DGComponentView.ScrollIntoView(DGComponentView.Items[i]);
                    var riContainer = (Control)RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i);
                    if (riContainer != null)
                    {
                        var cbItemSelected = GetControl<CheckBox>(riContainer);
                        if (cbItemSelected != null)
                        {
                            // The checkbox is hidden when its mode is Hidden, or when the mode is
                            // Auto and no solution is visible; such rows are unchecked, disabled
                            // and removed from the total.
                            if (o.CheckBoxVisibility != Recommendation.CheckBoxVisibilityMode.Visible &&
                            (o.CheckBoxVisibility == Recommendation.CheckBoxVisibilityMode.Auto && o.SolutionVisibility != Visibility.Visible) ||
                                o.CheckBoxVisibility == Recommendation.CheckBoxVisibilityMode.Hidden)
                            {
                                cbItemSelected.IsChecked = false;
                                cbItemSelected.IsEnabled = false;
                                cbItemSelected.Visibility = Visibility.Hidden;
                                --totalItemCount;
                                continue;
                            }

                            // Checked or indeterminate both count as checked; a row whose
                            // container or checkbox is not found still counts in the total but
                            // never as checked.
                            if (cbItemSelected.IsChecked != false)
                                ++totalItemChecked;
                        }
                    }
                }
            }

            UpdateGroupCheckBox(category, totalItemCount, totalItemChecked);

            UpdateOverallCheckBox();
            UpdateGetSolutionsButton();
        }

        /// <summary>
        /// Sets the category's group checkbox, found by category name in the active grid: hidden
        /// and disabled when no rows count, checked when all do, indeterminate when some do,
        /// unchecked when none do. Example: 5 rows with 2 hidden gives total 3; 3 checked is true,
        /// 1 checked is null.
        /// </summary>
        protected void UpdateGroupCheckBox(string category, int totalItemCount, int totalItemChecked)
        {
            var cbGroup = GetControl<CheckBox>(RecommendationSelector, category);
            if (cbGroup != null)
            {
                // Starting from false covers the case where no counted row is checked.
                cbGroup.IsChecked = false;
                if (totalItemCount <= 0)
                {
                    cbGroup.IsEnabled = false;
                    cbGroup.Visibility = Visibility.Hidden;
                }
                else if (totalItemCount > 0 && totalItemCount == totalItemChecked)
                {
                    cbGroup.IsChecked = true;
                }
                else if (totalItemCount > 0 && totalItemChecked != 0)
                {
                    cbGroup.IsChecked = null;
                }
            }
        }
        /// <summary>
        /// Collapses all softpaq rows before the softpaq grid sorts.
        /// </summary>
        private void DGSoftpaqView_OnSorting(object sender, DataGridSortingEventArgs e)
        {
            AllSoftpaqExpander.IsExpanded = false;
        }

        /// <summary>
        /// Replaces the grid's built-in sort for the components column with the collection's own
        /// ordering; other columns keep the default sort.
        /// </summary>
        private void DGComponentView_OnSorting(object sender, DataGridSortingEventArgs e)
        {
            DataGridColumn column = e.Column;

            if (!column.Header.ToString().Equals(LIST_HDR_COMPONENTS))
            {
                return;
            }
            var dv = (sender as DataGrid)?.ItemsSource as ICollectionView;
            if (dv == null)
                return;
            // A column that is unsorted or descending becomes ascending; an ascending one becomes
            // descending.
            var direction = (column.SortDirection != ListSortDirection.Ascending)
                            ? ListSortDirection.Ascending : ListSortDirection.Descending;
            switch (direction)
            {
                case ListSortDirection.Descending:
                    (TabRecommendation.ViewModelLocator.RecommendationsAnalyzeImage.Recommendations as RecommendationsAnalysis)?.SetSorting(ListSortDirection.Descending);
                    break;
                case ListSortDirection.Ascending:
                    (TabRecommendation.ViewModelLocator.RecommendationsAnalyzeImage.Recommendations as RecommendationsAnalysis)?.SetSorting(ListSortDirection.Ascending);
                    break;
            }
            // Refreshing the view applies the new order set on RecommendationsAnalysis.
            dv.Refresh();
            // Records the direction so the sort glyph matches; the following statement then reruns
            // UpdateGroupCheckBox for each distinct category, because sorting rebuilds the row
            // containers.
            column.SortDirection = direction;

            (TabRecommendation.ViewModelLocator.RecommendationsAnalyzeImage.Recommendations as RecommendationsAnalysis)?.Items.ToList().Select(r => r.Category).Distinct().ToList().ForEach(c => UpdateGroupCheckBox(c));
            // Marking the event handled stops the DataGrid from applying its own sort over this
            // ordering.
            e.Handled = true;
        }
    }
}
