/*
 * Gives a tab of recommendations a check-box selection model, with item check boxes grouped into
 * per-category check boxes and one overall Select All state. Each item check-box change finds the
 * item's solution key, ticks every item that shares it, then recounts the item's category group.
 * The recount sets the group box, then the overall state (also shown in the select-components
 * combo box), then the download button. Derived tabs must assign RecommendationSelector, ViewModel
 * and optionally ComboBoxSelectComponents. View-model notification stays off until OnLoaded has
 * synced the check boxes with the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using System.Windows.Navigation;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Base user control for recommendation tabs; it supplies shared handlers and check-box
    /// bookkeeping, and the virtual members are filled in by derived tabs.
    /// </summary>
    public class TabRecommendation : UserControl
    {
        #region Protected fields
        protected static ViewModelLocator ViewModelLocator = ViewModelLocator.Locator;

        /// <summary>
        /// List whose item containers hold one check box per recommendation and whose template
        /// holds category check boxes tagged with category names; this class reads it everywhere
        /// but never assigns it.
        /// </summary>
        protected Selector RecommendationSelector;

        /// <summary>
        /// Makes OnLoaded do its one-time sync only once.
        /// </summary>
        protected bool IsUpdated = false;
        #endregion

        #region Protected and Public Propertiess
        /// <summary>
        /// Holds the select-all state, download-button state and recommendation collection that the
        /// update methods write.
        /// </summary>
        public RecommendationsBaseViewModel ViewModel { get; protected set; }

        #endregion
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public TabRecommendation()
        {
        }
        #endregion

        #region Virtual methods
        /// <summary>
        /// Empty hook for derived tabs.
        /// </summary>
        protected virtual void SetDisplayData(bool showData = true)
        {
        }

        /// <summary>
        /// Empty filter-based hook for derived tabs.
        /// </summary>
        protected virtual void SetDisplayData(CompareFilter filter)
        {
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Event handler for RecommendationSelector's ItemDoubleClick event
        /// </summary>
        /// <param name="sender">The sender object of the event.</param>
        /// <param name="e">A System.Windows.RoutedEventArgs that contains the event data.</param>
        protected void HandleItemDoubleClick(object sender, RoutedEventArgs e)
        {
            // A null sender or null content is ignored; a sender that is not a ContentControl
            // makes the cast throw.
            if (((ContentControl)sender)?.Content == null)
            {
                return;
            }
            var recommendationData = (Recommendation)((ContentControl)sender).Content;

            // Navigate to the tree node
            var rowSel = recommendationData.DataContext;
            var locator = ViewModelLocator.Locator;
            // Sends the item's row to the matching category's view model so it selects the related
            // node; items in other categories do nothing on double-click.
            if (RecommendationCategoryMethods.IsEqualTo(recommendationData.Category, RecommendationCategory.Software))
            {
                locator.AnalyzeImageSoftware.SelectItem(rowSel);
            }
            else if (RecommendationCategoryMethods.IsEqualTo(recommendationData.Category, RecommendationCategory.Drivers))
            {
                locator.AnalyzeImageDrivers.SelectItem(rowSel);
            }
            else if (RecommendationCategoryMethods.IsEqualTo(recommendationData.Category, RecommendationCategory.QFEs))
            {
                locator.AnalyzeImageQfes.SelectItem(rowSel);
            }
            else if (RecommendationCategoryMethods.IsEqualTo(recommendationData.Category, RecommendationCategory.Firmware))
            {
                locator.AnalyzeImageFirmware.SelectItem(rowSel);
            }
        }

        internal virtual void OnGetSolutions(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Event handler for html content's Navigate event
        /// </summary>
        /// <param name="sender">The sender object of the event.</param>
        /// <param name="e">A NavigateRequestEventArgs that contains the event data.</param>
        protected void RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var handled = true;
            // Opens the link in an external process after AddProtocolToURI adjusts it using the
            // UseFTP setting.
            try
            {
                Process.Start(new ProcessStartInfo(Recommendations.AddProtocolToURI(e.Uri.ToString(),
                        Settings.Default.UseFTP)));
            }
            catch
            {
                // If the launch fails, the event stays unhandled so it keeps routing.
                handled = false;
            }

            e.Handled = handled;
        }
        #endregion

        #region GUI checkbox
        /// <summary>
        /// Depth-first search of the visual tree for the first descendant of type T whose string
        /// Tag equals tag, or for any T when tag is null; returns null when none is found.
        /// </summary>
        protected T GetControl<T>(DependencyObject obj, string tag = null) where T : FrameworkElement
        {
            T item = null;
            if (obj == null)
                return item;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                // A T whose tag does not match is not returned, but its own children are still
                // searched below.
                if (child is T)
                {
                    if (tag == null || (string)((T)child).Tag == tag)
                    {
                        item = (T)child;
                        break;
                    }
                }
                item = GetControl<T>(child, tag);
                if (item != null)
                    break;
            }
            return item;
        }

        /// <summary>
        /// Counts one category check box toward the overall totals, only when it exists and is
        /// enabled; a null IsChecked counts as partly checked.
        /// </summary>
        protected void UpdateOverallCheckBox(CheckBox cbCategory, ref int overallCount, ref int overallChecked, ref int overallNull)
        {
            if (cbCategory != null && cbCategory.IsEnabled)
            {
                overallCount++;
                if (!cbCategory.IsChecked.HasValue)
                {
                    overallNull++;
                }
                else if (cbCategory.IsChecked.Value)
                    overallChecked++;
            }
        }

        /// <summary>
        /// Re-entrancy guard shared with SelectComponentsSelectionChanged, so the combo box index
        /// changes made here do not run that handler again.
        /// </summary>
        private bool _inSelectComponentsSelectionChanged = false;

        /// <summary>
        /// Derives the Select All state from every enabled category check box and mirrors it in the
        /// combo box, where index 0 means all and -1 means no choice.
        /// </summary>
        protected virtual void UpdateOverallCheckBox()
        {
            int overallCount = 0;
            int overallChecked = 0;
            int overallNull = 0;
            var categoryList =
                RecommendationCategoryList.ToArray();

            var cbCategories = new CheckBox[categoryList.Length];
            for (int i = 0; i < categoryList.Length; i++)
            {
                cbCategories[i] = GetControl<CheckBox>(RecommendationSelector, categoryList[i]);
            }
            foreach (CheckBox cbCategory in cbCategories)
            {
                UpdateOverallCheckBox(cbCategory, ref overallCount, ref overallChecked, ref overallNull);
            }

            bool oldInSelectComponentsSelectionChanged = _inSelectComponentsSelectionChanged;
            // The previous guard value is saved and restored instead of cleared, so a call made
            // from inside SelectComponentsSelectionChanged leaves its guard in place.
            _inSelectComponentsSelectionChanged = true;
            bool? checkedState = false;
            if (ComboBoxSelectComponents != null)
                ComboBoxSelectComponents.SelectedIndex = -1;
            bool bodd = false;
            // Example: 3 enabled groups with 3 checked gives true and index 0; 1 checked or 1
            // partial gives null; none checked gives false; 0 enabled groups disables Select All.
            if (overallCount > 0)
            {
                bodd = true;
                if (overallCount > 0 && overallCount == overallChecked)
                {
                    checkedState = true;
                    if (ComboBoxSelectComponents != null)
                        ComboBoxSelectComponents.SelectedIndex = 0;
                }
                else if (overallCount > 0 && (overallNull > 0 || overallChecked != 0))
                {
                    checkedState = null;
                    if (ComboBoxSelectComponents != null)
                        ComboBoxSelectComponents.SelectedIndex = -1;
                }
            }
            else
            {
                bodd = false;
            } 

            ViewModel.SelectAllState = checkedState;
            ViewModel.SelectAllEnabled = bodd;

            _inSelectComponentsSelectionChanged = oldInSelectComponentsSelectionChanged;
        }



        public void UpdateGroupCheckBoxes()
        {
            foreach (var category in RecommendationCategoryList.ToArray())
            {
                UpdateGroupCheckBox(category);
            }
        }

        /// <summary>
        /// Sets one category check box from its counts; it starts at false and stays false when no
        /// item is checked.
        /// </summary>
        protected void UpdateGroupCheckBox(string category, int totalItemCount, int totalItemChecked)
        {
            CheckBox cbCategory = category == null ? null : GetControl<CheckBox>(RecommendationSelector, category);
            if (cbCategory != null)
            {
                cbCategory.IsChecked = false;

                // An empty category (count 0 or less) hides and disables its box, which also
                // removes it from the overall count.
                if (totalItemCount <= 0)
                {
                    cbCategory.IsEnabled = false;
                    cbCategory.Visibility = Visibility.Hidden;
                }
                else if (totalItemCount > 0 && totalItemCount == totalItemChecked)
                    cbCategory.IsChecked = true;
                else if (totalItemCount > 0 && totalItemChecked != 0)
                    cbCategory.IsChecked = null;
            }
        }

        /// <summary>
        /// Download is allowed when Select All is true or partial, or when at least one item is
        /// checked; the label then shows the view model's checked count.
        /// </summary>
        protected virtual void UpdateGetSolutionsButton()
        {
            ViewModel.GetSolutionsText = ImagePal.Resources.Strings.DOWNLOAD;
            // Short-circuiting means the bool cast is reached only when SelectAllState is not
            // null.
            ViewModel.CanGetSolutions = (ViewModel.SelectAllState == null || (bool)ViewModel.SelectAllState) ||
                                        ViewModel.Recommendations.TotalItemsChecked > 0;

            if (ViewModel.CanGetSolutions)
                ViewModel.GetSolutionsText = string.Format(ImagePal.Resources.Strings.DOWNLOAD_WITH_COUNT_FMT,
                ViewModel.Recommendations.TotalItemsChecked);
        }

        /// <summary>
        /// Recounts one category from its item check boxes, then refreshes the group box, overall
        /// state and download button in that order, because each step reads what the one before it
        /// set.
        /// </summary>
        protected void UpdateGroupCheckBox(string category)
        {
            int totalItemCount = 0, totalItemChecked = 0;
            for (int i = 0; i < RecommendationSelector.Items.Count; i++)
            {
                var rec = (Recommendation)(RecommendationSelector.Items[i]);
                if (rec.Category == category)
                {
                    totalItemCount++;
                    // Forces layout so item containers are generated before ContainerFromIndex is
                    // asked for them; an item with no container still counts but is never counted
                    // as checked.
                    RecommendationSelector.UpdateLayout();
                    var lbItem = (Control)RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i);
                    if (lbItem != null)
                    {
                        CheckBox checkBox = GetControl<CheckBox>(lbItem);
                        if (checkBox != null)
                        {
                            if (rec.CheckBoxVisibility != Recommendation.CheckBoxVisibilityMode.Visible)
                            {
                                // An item whose check box must not be shown (Hidden, or Auto with
                                // no visible solution) is unchecked, disabled, hidden and removed
                                // from the category count.
                                if (rec.CheckBoxVisibility == Recommendation.CheckBoxVisibilityMode.Auto && rec.SolutionVisibility != Visibility.Visible ||
                                    rec.CheckBoxVisibility == Recommendation.CheckBoxVisibilityMode.Hidden)
                                {
                                    checkBox.IsChecked = false;
                                    checkBox.IsEnabled = false;
                                    checkBox.Visibility = Visibility.Hidden;
                                    totalItemCount--;
                                    continue;
                                }
                            }

                            // A partial (null) item box counts as checked.
                            if (checkBox.IsChecked != false)
                                totalItemChecked++;
                        }
                    }
                }
            }

            UpdateGroupCheckBox(category, totalItemCount, totalItemChecked);
            UpdateOverallCheckBox();
            UpdateGetSolutionsButton();
        }


        /// <summary>
        /// Pushes each item's IsSelected into its check box and rebinds its image, then recounts
        /// every category.
        /// </summary>
        protected void UpdateAll()
        {
            for (int i = 0; i < RecommendationSelector.Items.Count; i++)
            {
                var lbItem = (Control)RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i);
                if (lbItem != null && lbItem != null && lbItem.DataContext != null && lbItem.DataContext is Recommendation)
                {
                    CheckBox checkBox = GetControl<CheckBox>(lbItem);
                    if (checkBox != null)
                    {
                        checkBox.IsChecked = ((Recommendation)lbItem.DataContext).IsSelected;
                        var control = GetControl<Image>(lbItem);
                        if (control != null)
                        {
                            // Setting DataContext to null and back makes the image's bindings
                            // evaluate again.
                            var dataContext = control.DataContext;
                            control.DataContext = null;
                            control.DataContext = dataContext;
                        }
                    }
                }
            }

            UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Sets the check box of every item whose solution text or solution URI equals solId, so
        /// items that share one solution are ticked together; an empty key does nothing.
        /// </summary>
        protected virtual void CheckUncheckAllSolutions(string solId, bool isChecked)
        {
            if (string.IsNullOrEmpty(solId))
                return;
            for (int i = 0; i < RecommendationSelector.Items.Count; i++)
            {
                if (((Recommendation)RecommendationSelector.Items[i]).SolutionText == solId ||
                    ((Recommendation)RecommendationSelector.Items[i]).SolutionUriText == solId)
                {
                    var lbItem = (Control)RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i);
                    if (lbItem != null)
                    {
                        CheckBox checkBox = GetControl<CheckBox>(lbItem);
                        if (checkBox != null)
                            checkBox.IsChecked = isChecked;
                    }
                }
            }
            UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Off until OnLoaded and while CheckAllCategoryItems(string) loops; when off, item changes
        /// are not reported to the view model.
        /// </summary>
        private bool _isTriggerCheckUncheckEvent = false;
        protected virtual void OnCheckUnCheckItem(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb != null)
            {
                if (cb.DataContext is Recommendation recommendation)
                {
                    // The solution text is the shared key, with the URI as a fallback when the
                    // text is empty.
                    var solId = recommendation.SolutionText;
                    if (string.IsNullOrEmpty(solId))
                        solId = recommendation.SolutionUriText;
                    // A partial state counts as checked.
                    var check = cb.IsChecked != false;
                    CheckUncheckAllSolutions(solId, check);

                    if (_isTriggerCheckUncheckEvent)
                        if (ViewModel.Recommendations.OnCheckedUnchecked(recommendation, check))
                            UpdateAll();

                    // The item check box's Tag names its category, which is then recounted.
                    UpdateGroupCheckBox((string)cb.Tag);
                }
            }
        }


        /// <summary>
        /// Checks every item whose type is recommended or critical; other items are unchecked only
        /// when uncheckIfNot is set, otherwise left as they are.
        /// </summary>
        protected void CheckRecommendedItems(bool updateGroupCheckboxes = true, bool uncheckIfNot = false)
        {
            for (int i = 0; i < RecommendationSelector.Items.Count; i++)
            {
                var lbItem = (Control)RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i);
                if (lbItem != null)
                {
                    CheckBox checkBox = GetControl<CheckBox>(lbItem);
                    if (checkBox != null)
                    {
                        if ((((Recommendation)RecommendationSelector.Items[i]).RecommendationType).IsRecommendedOrCritical())
                            checkBox.IsChecked = true;
                        else if (uncheckIfNot)
                            checkBox.IsChecked = false;
                    }
                }
            }


            if (updateGroupCheckboxes)
                UpdateGroupCheckBoxes();
        }


        /// <summary>
        /// Check, uncheck individual items in a category
        /// </summary>
        /// <param name="cat">Category of interest</param>
        /// <param name="checkOnlyRecommendedItems">Check only items is category with recommendation type "recommended"</param>
        /// <param name="check">Check, uncheck</param>
        protected void CheckAllCategoryItems(RecommendationCategory cat, bool checkOnlyRecommendedItems, bool check = true, bool updateGroupCheckboxes = true)
        {
            for (int i = 0; i < RecommendationSelector.Items.Count; i++)
            {
                var lbItem = (Control)RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i);
                if (lbItem != null)
                {
                    CheckBox checkBox = GetControl<CheckBox>(lbItem);
                    if (checkBox != null)
                    {
                        var curRecommendation = (Recommendation)(RecommendationSelector.Items[i]);
                        if (RecommendationCategoryMethods.IsEqualTo(curRecommendation.Category, cat))
                        {
                            // With checkOnlyRecommendedItems, only recommended or critical items
                            // in the category change; otherwise all of them take the value of
                            // check.
                            if (!checkOnlyRecommendedItems || (checkOnlyRecommendedItems && curRecommendation.RecommendationType.IsRecommendedOrCritical()))
                                checkBox.IsChecked = check;
                        }
                    }
                }
            }

            if (updateGroupCheckboxes)
                UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Sets every enabled item check box in a category to check, with view-model notification
        /// turned off during the loop.
        /// </summary>
        public void CheckAllCategoryItems(string category, bool check = true, bool notifyCheckbox = true)
        {
            CheckBox cbCategory = null;
            _isTriggerCheckUncheckEvent = false;
            for (int i = 0; i < RecommendationSelector.Items.Count; i++)
            {
                if (((Recommendation)(RecommendationSelector.Items[i])).Category == category)
                {
                    var lbItem = (Control)RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(i);
                    if (lbItem != null)
                    {
                        // cbCategory ends up holding the last item check box found in the
                        // category, not the category box.
                        cbCategory = GetControl<CheckBox>(lbItem);
                        if (cbCategory != null && cbCategory.IsEnabled)
                        {
                            cbCategory.IsChecked = check;
                            if (notifyCheckbox)
                                OnCheckUnCheckItem(cbCategory, null);
                        }
                    }
                }
            }
            // Notification is turned back on and one final call on that last item box reports the
            // change to the view model once.
            _isTriggerCheckUncheckEvent = true;
            if (cbCategory != null & notifyCheckbox)
                OnCheckUnCheckItem(cbCategory, null);
        }

        /// <summary>
        /// Applies a category box click to its items; a partial state is first folded to unchecked,
        /// so clicking a partly checked group clears it.
        /// </summary>
        protected void OnCheckUnCheckCategory(object sender, RoutedEventArgs e)
        {
            var cbCategory = (CheckBox)sender;
            var category = (string)cbCategory.Tag;
            if (cbCategory.IsChecked == null)
            {
                cbCategory.IsChecked = false;
            }
            CheckAllCategoryItems(category, (bool)cbCategory.IsChecked);

            UpdateOverallCheckBox();
        }

        /// <summary>
        /// Selects recommended or critical items and clears the rest, clears DPBDrivers, then
        /// checks the recommended DriverPack items; only the last call recounts the groups.
        /// </summary>
        protected void CheckAllRecommendedAndDriverPack()
        {
            CheckRecommendedItems(false, true);
            CheckAllCategoryItems(RecommendationCategory.DPBDrivers, false, false, false);
            CheckAllCategoryItems(RecommendationCategory.DriverPack, true, true, true);
        }

        /// <summary>
        /// Mirror of CheckAllRecommendedAndDriverPack, with the roles of DriverPack and DPBDrivers
        /// swapped.
        /// </summary>
        protected void CheckAllRecommendedAndCustomDriverPack()
        {
            CheckRecommendedItems(false, true);
            CheckAllCategoryItems(RecommendationCategory.DriverPack, false, false, false);
            CheckAllCategoryItems(RecommendationCategory.DPBDrivers, true, true, true);
        }
        #endregion

        #region CheckBoxes buttons group
        public virtual void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {

            // Skips changes made by code that holds the guard, such as UpdateOverallCheckBox
            // setting SelectedIndex.
            if (_inSelectComponentsSelectionChanged)
                return;
            _inSelectComponentsSelectionChanged = true;

            var selected = (RecommendationsBaseViewModel.SelectComponentItem)((ComboBox)sender).SelectedItem;
            int updateSelectComboIndex = -1;
            if (selected != null)
            {
                // The chosen entry is recognised by comparing its label with the localized All and
                // None strings.
                if (selected.Label == ImagePal.Resources.Strings.SELECT_COMPONENTS_ALL)
                {
                    ViewModel.SelectAllState = true;
                    ViewModel.OnSelectUnselectAll();
                }
                else if (selected.Label == ImagePal.Resources.Strings.SELECT_COMPONENTS_NONE)
                {
                    ViewModel.SelectAllState = false;
                    ViewModel.OnSelectUnselectAll();
                }
                else
                {
                    // Other entries go to the virtual overload, which returns the combo box index
                    // to restore, or -1 to leave it.
                    updateSelectComboIndex = SelectComponentsSelectionChanged(selected);
                }
            }

            if (_isTriggerCheckUncheckEvent)
                if (ViewModel.Recommendations.OnCheckedUnchecked(null, false))
                    UpdateAll();

            if (updateSelectComboIndex != -1)
                ComboBoxSelectComponents.SelectedIndex = updateSelectComboIndex;
            // The guard is cleared here rather than restored.
            _inSelectComponentsSelectionChanged = false;
        }

        /// <summary>
        /// Default for entries other than All and None: does nothing and keeps the combo box index.
        /// </summary>
        protected virtual int SelectComponentsSelectionChanged(RecommendationsBaseViewModel.SelectComponentItem sci)
        {
            return -1;
        }

        /// <summary>
        /// May be null; the code tests it before setting SelectedIndex, except where an index other
        /// than -1 is restored.
        /// </summary>
        protected ComboBox ComboBoxSelectComponents;
        #endregion

        #region Public methods
        /// <summary>
        /// Brings the parent tab forward, selects the item, scrolls it into view and focuses its
        /// container; any failure, such as a parent that is not a TabItem or an index out of range,
        /// is logged and breaks into an attached debugger.
        /// </summary>
        private void SelectRecommendation(int index)
        {
            try
            {
                ((TabItem)this.Parent).IsSelected = true;
                this.RecommendationSelector.SelectedIndex = index;
                // Layout is updated so scrolling and the container lookup act on the new
                // selection.
                this.RecommendationSelector.UpdateLayout();
                var lb = this.RecommendationSelector as ListBox;
                if (lb != null)
                {
                    lb.ScrollIntoView((Recommendation)RecommendationSelector.Items[index]);
                    ((ListBoxItem)lb.ItemContainerGenerator.ContainerFromIndex(index))?.Focus();
                }

            }
            catch
            {
                Logger.Default.WriteLine("Exception in SelectRecommendation");
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }

        /// <summary>
        /// Selects the first item equal to recommendation; a null or absent item changes nothing.
        /// </summary>
        public void SelectRecommendation(Recommendation recommendation)
        {
            if (recommendation != null)
            {
                if (RecommendationSelector?.Items != null)
                    for (int index = 0; index < RecommendationSelector.Items.Count; index++)
                    {
                        if ((Recommendation)RecommendationSelector.Items[index] == recommendation)
                        {
                            SelectRecommendation(index);
                            return;
                        }
                    }
            }
        }

        /// <summary>
        /// Selects the first item whose category string equals the localized name of category, then
        /// tries each alternate in list order, and otherwise selects index 0.
        /// </summary>
        public void SelectFirstItemInCategory(RecommendationCategory category, List<RecommendationCategory> alternatesList = null)
        {
            if (RecommendationSelector?.Items == null)
                return;

            for (int index = 0; index < RecommendationSelector.Items.Count; index++)
            {
                if (((Recommendation)RecommendationSelector.Items[index]).Category == RecommendationCategoryMethods.ToLocalizedString(category))
                {
                    SelectRecommendation(index);
                    return;
                }
            }

            if (alternatesList != null)
            {
                foreach (var alternateCategory in alternatesList)
                {
                    for (int index = 0; index < RecommendationSelector.Items.Count; index++)
                    {
                        if (((Recommendation)RecommendationSelector.Items[index]).Category == RecommendationCategoryMethods.ToLocalizedString(alternateCategory))
                        {
                            SelectRecommendation(index);
                            return;
                        }
                    }
                }
            }

            SelectRecommendation(0);
        }
        #endregion
        /// <summary>
        /// First-load sync: skipped when already done or when the list is empty, so it runs again
        /// on a later Loaded event once items exist.
        /// </summary>
        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {

            if (IsUpdated || RecommendationSelector.Items.Count < 1)
                return;

            UpdateAll();
            // Notification starts here, after the first sync, so the view model may then adjust
            // the selection; a second sync shows any change it made.
            _isTriggerCheckUncheckEvent = true;
            if (ViewModel.Recommendations.OnCheckedUnchecked(null, false))
                UpdateAll();
            if (ComboBoxSelectComponents != null)
                ComboBoxSelectComponents.SelectedIndex = -1;
            IsUpdated = true;
        }

        /// <summary>
        /// Marks bring-into-view requests as handled so they do not scroll the surrounding view.
        /// </summary>
        protected void DependencyTreeViewRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        protected void Expander_CategoryCollapsed(object sender, RoutedEventArgs e)
        {
            SetCategoryVisibility(sender, e, System.Windows.Visibility.Collapsed);
        }

        protected void Expander_CategoryExpanded(object sender, RoutedEventArgs e)
        {
            SetCategoryVisibility(sender, e, System.Windows.Visibility.Visible);
        }

        /// <summary>
        /// The expander's Tag names a category; every item container in it is shown or collapsed,
        /// and items without a generated container are skipped.
        /// </summary>
        private void SetCategoryVisibility(object sender, RoutedEventArgs e, System.Windows.Visibility desiredVisibility)
        {
            if (((Expander)sender)?.Tag == null)
            {
                return;
            }
            var category = ((Expander)sender).Tag.ToString();
            for (int index = 0; index < RecommendationSelector.Items.Count; index++)
            {
                if (((Recommendation)RecommendationSelector.Items[index]).Category == category)
                {
                    var item = (ListBoxItem)RecommendationSelector.ItemContainerGenerator.ContainerFromIndex(index);
                    if (item != null)
                    {
                        item.Visibility = desiredVisibility;
                    }
                }
            }
        }
    }
}
