/*
 * Backs a workflow in which the user picks saved products and OS versions, runs an analysis, and
 * then picks updates to download or export. Analyze turns each selected product, system ID and OS
 * combination into a reference file request. The returned update lists are merged into one
 * UpdatesList that is sorted by name and has no duplicates. Every bound list, label and selection
 * state is computed from UpdatesList, the Latest/All filter and the search text. Recommendation
 * data later adds downloaded state, advisories, dependencies and superseded versions to each
 * update. CSV and HTML export both follow the grid's visible column order and its sort column.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// </summary>
    public class WfDownloadSoftpaqsViewModel : WfBaseViewModel
    {
        /// <summary>
        /// Shared by all instances and read once, when the type is first used. The constructor
        /// takes the summary, recommendations and advisories tab view models from it, and the
        /// product list falls back to its EditMyProductsViewModel.
        /// </summary>
        private static ViewModelLocator viewModelLocator = ViewModelLocator.Locator;

        #region Data bound work flow functions

        /// <summary>
        /// Returns if to enable the edit mode for my products list
        /// </summary>
        public bool IsMyProductListEditMode { get; set; }

        /// <summary>
        /// Visibility on the Latest Legend, showing when "Display all binaries available." radio button is selected
        /// </summary>
        public Visibility LatestLegendVisibility
        {
            get => _latestLegendVisibility;
            // MVVM Light's Set stores the value and raises PropertyChanged only when the new value
            // differs from the old one, so setting the same visibility again does nothing.
            set => Set(() => LatestLegendVisibility, ref _latestLegendVisibility, value);
        }

        /// <summary>
        /// List of user saved products, bound to the products in the Product List tab, this is a wrapper for
        /// MyProductList, which saves the product list user create and made changes
        /// </summary>
        public ProductInfoCollection UserSavedProductList
        {
            get
            {
                return userSavedProductList;
            }

            set
            {
                // Detaches the handler from the outgoing collection first. Without this, changes
                // to a replaced list would keep sending the clear-selection message.
                if (userSavedProductList != null)
                {
                    userSavedProductList.CollectionChanged -= UserSavedProductList_CollectionChanged;
                }

                userSavedProductList = value;

                if (userSavedProductList != null)
                {
                    // Attaches only to a non-null list, so assigning null leaves no handler
                    // attached anywhere.
                    userSavedProductList.CollectionChanged += UserSavedProductList_CollectionChanged;
                }

                // Every property raised here is computed from the list on each read, so all of
                // them must refresh when the list object is swapped.
                RaisePropertyChanged(() => UserSavedProductList);
                RaisePropertyChanged(() => UserSavedProductListHasSelectedItems);
                RaisePropertyChanged(() => SelectedOnlyUserSavedProductList);
                RaisePropertyChanged(() => AnalyzeToolTip);
                RaisePropertyChanged(() => EditButtonLabel);
                RaisePropertyChanged(() => UserSavedProductListSelectionState);
            }
        }

        /// <summary>
        /// UWP Apps can return different results if the OS Build is specified, remove any platform not required here
        /// </summary>
        public void CheckUwp(bool uwpOnly = true)
        {
            // Only ever clears IsSelected and never sets it. With uwpOnly true, every update
            // without the Uwp content flag is deselected; with false, every update that has the
            // flag is deselected. Example: for A (Uwp, selected) and B (driver, selected),
            // CheckUwp(true) leaves A selected and clears B.
            if (uwpOnly)
            {
                // ToList is needed because ForEach is defined on List and not on IEnumerable. It
                // also fixes the set of matches before any selection changes.
                UpdatesList.Where(r => !r.ContentTypes.HasFlag(Solution.ContentType.Uwp)).ToList().ForEach(r => r.IsSelected = false);
            }
            else
            {
                UpdatesList.Where(r => r.ContentTypes.HasFlag(Solution.ContentType.Uwp)).ToList().ForEach(r => r.IsSelected = false);
            }
        }

        /// <summary>
        /// True if any product is selected for SDM analysis, false if no product has been selected
        /// </summary>
        public bool UserSavedProductListHasSelectedItems
        {
            get
            {
                // Counts selected OS entries across all products and ignores each product's own
                // IsSelected. Example: one product with OSes [selected, not selected] gives
                // counter 1, so the result is true. A null list gives false.
                int counter = 0;

                if (userSavedProductList != null)
                {
                    foreach (ProductInfo product in userSavedProductList)
                    {
                        foreach (OSInfo os in product.OSList)
                        {
                            if (os.IsSelected)
                            {
                                counter++;
                            }
                        }
                    }
                }

                return counter > 0;
            }
        }

        /// <summary>
        /// To track selection state of the UserSavedProductList
        /// </summary>
        public bool? UserSavedProductListSelectionState
        {
            get
            {
                // Tri-state for the header checkbox. A null list yields null, and an empty list
                // yields false, because zero unselected products equals the count of zero.
                if (UserSavedProductList == null)
                {
                    // If nothing, return null
                    return null;
                }

                // IsSelected is nullable. Products whose value is null (partly selected) fall in
                // neither set, so they push the result to null. Example: [true, null, false] gives
                // 1 selected and 1 unselected out of 3, so the result is null.
                IEnumerable<ProductInfo> selectedProducts = UserSavedProductList.Where(p => p.IsSelected == true);
                IEnumerable<ProductInfo> unselectedProducts = UserSavedProductList.Where(p => p.IsSelected == false);

                // If all selected return true
                if (selectedProducts.Count() == UserSavedProductList.Count && selectedProducts.Count() > 0)
                {
                    return true;
                }
                else if (unselectedProducts.Count() == UserSavedProductList.Count)
                {
                    // If nothing selected return false.
                    return false;
                }
                else
                {
                    // Otherwise partially selected.
                    return null;
                }
            }
        }

        /// <summary>
        /// The list of selected OS only from the UserSavedProductList, used to present to the user for the products/OSes for
        /// the download products
        /// </summary>
        public ProductInfoCollection SelectedOnlyUserSavedProductList
        {
            get
            {
                // Builds a new collection on every read, so edits to the returned copies never
                // reach UserSavedProductList.
                return GetOnlySelectedUserSavedProducts();
            }
        }

        /// <summary>
        /// Copies the products that are not unselected, each with its selected OSes only
        /// </summary>
        private ProductInfoCollection GetOnlySelectedUserSavedProducts()
        {
            ProductInfoCollection selectedProducts = new ProductInfoCollection();

            if (UserSavedProductList != null)
            {
                foreach (ProductInfo product in UserSavedProductList)
                {
                    // A product whose IsSelected is null (partly selected) is kept as well as a
                    // fully selected one; only an explicit false is skipped.
                    if (product.IsSelected != false)
                    {
                        // Copies the product, then keeps only its selected OSes. Example: a partly
                        // selected product with Win10 (selected) and Win11 (not) becomes a copy
                        // that lists only Win10.
                        ProductInfo productCopy = product.Clone();
                        productCopy.OSList = product.SelectedOSList;
                        selectedProducts.Add(productCopy);
                    }
                }
            }

            return selectedProducts;
        }

        /// <summary>
        /// Visibility variables for result list ManageTab
        /// </summary>
        public Visibility ColMD5Visibility
        {
            get
            {
                return colMD5Visibility;
            }

            set
            {
                colMD5Visibility = value;
                // Each column setter writes the new state straight into the shared ManageUpdate
                // settings object. Collapsed and Hidden both store false, so only Visible survives
                // a reload as visible.
                Properties.Settings.Default.ManageUpdate.IsColMD5Visible = (colMD5Visibility == Visibility.Visible);
                RaisePropertyChanged(() => ColMD5Visibility);
            }
        }
        public Visibility ColInstallCmdVisibility
        {
            get
            {
                return colInstallCmdVisibility;
            }

            set
            {
                colInstallCmdVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColInstallCmdVisible = (colInstallCmdVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColInstallCmdVisibility);
            }
        }
        public Visibility ColSupportedProductsVisibility
        {
            get
            {
                return colSupportedProductsVisibility;
            }

            set
            {
                colSupportedProductsVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColProductVisible = (colSupportedProductsVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColSupportedProductsVisibility);
            }
        }
        public Visibility ColSupportedSystemsVisibility
        {
            get
            {
                return colSupportedSystemsVisibility;
            }

            set
            {
                colSupportedSystemsVisibility = value;
                // Reads the settings object into a local, sets the flag and assigns the object
                // back to the ManageUpdate setting. The other column setters change the object in
                // place.
                ManageUpdateSettings settings = Properties.Settings.Default.ManageUpdate;
                settings.IsColSystemIDVisible = (colSupportedSystemsVisibility == Visibility.Visible);
                Properties.Settings.Default.ManageUpdate = settings;
                RaisePropertyChanged(() => ColSupportedSystemsVisibility);
            }
        }
        public Visibility ColDownloadedVisibility
        {
            get
            {
                return colDownloadedVisibility;
            }

            set
            {
                colDownloadedVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColDownloadedVisible = (colDownloadedVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColDownloadedVisibility);
            }
        }
        public Visibility ColCategoryVisibility
        {
            get
            {
                return colCategoryVisibility;
            }

            set
            {
                colCategoryVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColCategoryVisible = (colCategoryVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColCategoryVisibility);
            }
        }
        public Visibility ColVersionVisibility
        {
            get
            {
                return colVersionVisibility;
            }

            set
            {
                colVersionVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColVersionVisible = (colVersionVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColVersionVisibility);
            }
        }
        public Visibility ColVendorVisibility
        {
            get
            {
                return colVendorVisibility;
            }

            set
            {
                colVendorVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColVendorVisible = (colVendorVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColVendorVisibility);
            }
        }
        public Visibility ColReleaseTypeVisibility
        {
            get
            {
                return colReleaseTypeVisibility;
            }

            set
            {
                colReleaseTypeVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColReleaseTypeVisible = (colReleaseTypeVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColReleaseTypeVisibility);
            }
        }
        public Visibility ColSizeVisibility
        {
            get
            {
                return colSizeVisibility;
            }

            set
            {
                colSizeVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColSizeVisible = (colSizeVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColSizeVisibility);
            }
        }
        public Visibility ColReleaseDateVisibility
        {
            get
            {
                return colReleaseDateVisibility;
            }

            set
            {
                colReleaseDateVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColReleaseDateVisible = (colReleaseDateVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColReleaseDateVisibility);
            }
        }
        public Visibility ColSupportedOSVisibility
        {
            get
            {
                return colSupportedOSVisibility;
            }

            set
            {
                colSupportedOSVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColSupportedOSVisible = (colSupportedOSVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColSupportedOSVisibility);
            }
        }
        public Visibility ColInstallationNotesVisibility
        {
            get
            {
                return colInstallationNotesVisibility;
            }

            set
            {
                colInstallationNotesVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColInstallationNotesVisible = (colInstallationNotesVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColInstallationNotesVisibility);
            }
        }
        public Visibility RowAdvisoriesVisibility
        {
            get
            {
                return rowAdvisoriesVisibility;
            }

            set
            {
                rowAdvisoriesVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsRowAdvisoriesVisible = (rowAdvisoriesVisibility == Visibility.Visible);
                RaisePropertyChanged(() => RowAdvisoriesVisibility);
            }
        }
        public Visibility RowPrerequisitesVisibility
        {
            get
            {
                return rowPrerequisitesVisibility;
            }

            set
            {
                rowPrerequisitesVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsRowPrerequisitesVisible = (rowPrerequisitesVisibility == Visibility.Visible);
                RaisePropertyChanged(() => RowPrerequisitesVisibility);
            }
        }
        public Visibility ColDescriptionVisibility
        {
            get
            {
                return colDescriptionVisibility;
            }

            set
            {
                colDescriptionVisibility = value;
                Properties.Settings.Default.ManageUpdate.IsColDescriptionVisible = (colDescriptionVisibility == Visibility.Visible);
                RaisePropertyChanged(() => ColDescriptionVisibility);
            }
        }

        /// <summary>
        /// Gets or sets the list of available SoftPaq group names
        /// </summary>
        public ObservableCollection<string> ListSoftPaqGroupNames
        {
            get
            {
                // Built on the first read and kept afterwards. Assigning null makes the next read
                // rebuild the default list.
                if (listSoftPaqGroupNames == null)
                {
                    listSoftPaqGroupNames = InitializeListOfSoftPaqGroupNames();
                }

                return listSoftPaqGroupNames;
            }

            set
            {
                listSoftPaqGroupNames = value;
                RaisePropertyChanged(() => ListSoftPaqGroupNames);
            }
        }

        /// <summary>
        /// Gets or sets the SoftPaq group name
        /// </summary>
        public string SoftpaqGroupName
        {
            get
            {
                return softpaqGroupName;
            }

            set
            {
                // Raises only UpdatesListCollectionView, because that getter rebuilds the view and
                // adds this name as its grouping property path. Nothing is raised for
                // SoftpaqGroupName itself.
                softpaqGroupName = value;
                RaisePropertyChanged(() => UpdatesListCollectionView);
            }
        }

        /// <summary>
        /// Tooltip of the SDM Analyze button, depending on whether any product has been selected
        /// </summary>
        public string AnalyzeToolTip
        {
            get
            {
                // Follows UserSavedProductListHasSelectedItems, so the tooltip shows the enabled
                // text only while at least one OS entry is selected.
                return UserSavedProductListHasSelectedItems ? Strings.ENABLED_SDM_ANALYZE_TOOLTIP : Strings.DISABLED_SDM_ANALYZE_TOOLTIP;
            }
        }

        /// <summary>
        /// True if all SoftPaqs are selected, false if none, null if only some
        /// </summary>
        public bool? AreAllSoftpaqsSelected
        {
            get
            {
                return areAllSoftpaqsSelected;
            }

            set
            {
                // Set by the select-all command and by the item selection handler: true when all
                // updates in the current filter are selected, false when none are, null when only
                // some are.
                areAllSoftpaqsSelected = value;
                RaisePropertyChanged(() => AreAllSoftpaqsSelected);
            }
        }

        /// <summary>
        /// Full list of available updates for the selected queried work item
        /// </summary>
        public ObservableCollection<ExtendedUpdateInfo> UpdatesList
        {
            get
            {
                // Never returns null. After the setter stores null, the next read creates and
                // keeps an empty collection.
                if (updatesList == null)
                {
                    updatesList = new ObservableCollection<ExtendedUpdateInfo>();
                }

                return updatesList;
            }

            set
            {
                // Store the update list
                updatesList = value;

                // Every list, view and label that is derived from the updates must refresh when
                // the collection object is replaced. Changes inside the collection do not raise
                // them.
                RaisePropertyChanged(() => UpdatesList);
                RaisePropertyChanged(() => LatestUpdatesList);
                RaisePropertyChanged("DriverUpdatesList");
                RaisePropertyChanged(() => UpdatesListCollectionView);
                RaisePropertyChanged(() => DownloadRequestList);
                RaisePropertyChanged(() => DownloadButtonLabel);
            }
        }

        /// <summary>
        /// List of available updates, supported by the target device.
        /// Bound directly to the update list in the Download SoftPaqs view
        /// </summary>
        public ListCollectionView UpdatesListCollectionView
        {
            get
            {
                // The view is rebuilt on every read from the filtered list, including the search
                // text. It wraps a new List, so sorting or grouping inside the view never reorders
                // UpdatesList.
                List<ExtendedUpdateInfo> unsortedList = new List<ExtendedUpdateInfo>(GetFilteredUpdatesList(true));
                ListCollectionView newList = new ListCollectionView(unsortedList);

                // User might need to change the grouping to sorting before they download
                if (!string.IsNullOrEmpty(SoftpaqGroupName))
                {
                    // The selected group text is used directly as the PropertyGroupDescription
                    // property path. An empty or null choice gives an ungrouped view.
                    newList.GroupDescriptions.Add(new PropertyGroupDescription(SoftpaqGroupName));
                }

                return newList;
            }

            set
            {
                // Refills the existing collection in place and skips any item that is not an
                // ExtendedUpdateInfo. When the backing field is still null, nothing is copied and
                // nothing is raised.
                if (updatesList != null)
                {
                    updatesList.Clear();

                    foreach (object obj in value)
                    {
                        if (obj is ExtendedUpdateInfo element)
                        {
                            updatesList.Add(element);
                        }
                    }

                    RaisePropertyChanged(() => UpdatesList);
                    RaisePropertyChanged(() => LatestUpdatesList);
                    RaisePropertyChanged("DriverUpdatesList");
                    RaisePropertyChanged(() => UpdatesListCollectionView);
                    RaisePropertyChanged(() => DownloadRequestList);
                    RaisePropertyChanged(() => DownloadButtonLabel);
                }
            }
        }

        /// <summary>
        /// Full list of "Latest" available updates, supported by the target device.
        /// </summary>
        public ObservableCollection<ExtendedUpdateInfo> LatestUpdatesList
        {
            get
            {
                // Filters the full list on IsLatest each time it is read. The result is a new
                // collection, so adding to it does not change UpdatesList.
                IEnumerable<ExtendedUpdateInfo> latestUpdates = from ExtendedUpdateInfo i in UpdatesList where i.IsLatest select i;

                return latestUpdates == null ? new ObservableCollection<ExtendedUpdateInfo>() : new ObservableCollection<ExtendedUpdateInfo>(latestUpdates);
            }
        }

        /// <summary>
        /// Returns the user selected update list for the download work flow
        /// </summary>
        public List<ExtendedUpdateInfo> DownloadRequestList
        {
            get
            {
                // Takes the selected items from the Latest/All filtered list without the search
                // text. A selected update hidden only by the search still counts, but one hidden
                // by the Latest filter does not. Example: Latest shows 4 updates, 2 of them
                // selected, and 1 selected non-latest update exists; the result holds 2.
                return new List<ExtendedUpdateInfo>(from ExtendedUpdateInfo i in GetFilteredUpdatesList() where i.IsSelected select i);
            }
        }

        /// <summary>
        /// Returns the update list after optionally applying the "Show Latest only" filter
        /// </summary>
        public IEnumerable<ExtendedUpdateInfo> GetFilteredUpdatesList(bool forViewing = false)
        {
            IEnumerable<ExtendedUpdateInfo> selectedList;
            // Only the Latest value is tested. All and DPBCompliant both return the full
            // UpdatesList.
            if (updatesListCollectionViewFilter == UpdatesListCollectionViewFilterType.Latest)
            {
                selectedList = LatestUpdatesList;
            }
            else
            {
                selectedList = UpdatesList;
            }

            // Search applies only when forViewing is true and the search text is non-empty.
            // Download counts and selection state therefore ignore the search text.
            if (selectedList != null & forViewing && !string.IsNullOrEmpty(searchFilter))
            {
                // Where is lazy and reads the searchFilter field when the result is enumerated,
                // not when this method returns. Matching is a current-culture, case-insensitive
                // substring test on name, category, release type, vendor, version, ID or any
                // supported product name. Example: "audio" matches the name "Audio Driver".
                selectedList = selectedList.Where(x => x.Name.IndexOf(searchFilter, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                                        x.Category.IndexOf(searchFilter, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                                        x.ReleaseType.IndexOf(searchFilter, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                                        x.Vendor.IndexOf(searchFilter, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                                        x.Version.IndexOf(searchFilter, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                                        x.Id.IndexOf(searchFilter, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                                        (x.SupportedProducts != null && x.SupportedProducts.Find(y => y.IndexOf(searchFilter, 0, StringComparison.CurrentCultureIgnoreCase) >= 0) != null));
            }

            return selectedList;
        }

        /// <summary>
        /// Extra information listed with the Download button when the user selected
        /// a few update options
        /// </summary>
        public string DownloadButtonLabel
        {
            get
            {
                // Rebuilds DownloadRequestList to count it. Example: three selected updates in the
                // current filter give "{DOWNLOAD} (3)", and zero gives the plain DOWNLOAD text.
                int downloadCount = DownloadRequestList.Count();

                if (downloadCount == 0)
                {
                    return Strings.DOWNLOAD;
                }
                else
                {
                    return string.Format("{0} ({1})", Strings.DOWNLOAD, downloadCount);
                }
            }
        }

        /// <summary>
        /// Label of the edit button, Create if no product list exists yet, Edit otherwise
        /// </summary>
        public string EditButtonLabel
        {
            get
            {
                // Shows CREATE when the list is null or empty and EDIT once it holds at least one
                // product.
                return (UserSavedProductList == null || UserSavedProductList.Count < 1) ? Strings.CREATE : Strings.EDIT;
            }
        }

        /// <summary>
        /// The list of recommendations per soft pack package
        /// </summary>
        public ObservableCollection<SolutionSoftpaq> SoftPaqSolutionsList
        {
            get
            {
                // Created empty on first access and never returned as null, so bindings always get
                // a collection.
                if (softPaqSolutionsList == null)
                {
                    softPaqSolutionsList = new ObservableCollection<SolutionSoftpaq>();
                }

                return softPaqSolutionsList;
            }
            set
            {
                softPaqSolutionsList = value;
                RaisePropertyChanged(() => SoftPaqSolutionsList);
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Gets the OnProductInfoSelectedCommand.
        /// </summary>
        public RelayCommand<ProductInfo> OnProductInfoSelectedCommand
        {
            get
            {
                // Each command is created once on first access and then reused, so every binding
                // shares the same instance. None of them sets a CanExecute predicate.
                if (onProductInfoSelectedCommand == null)
                {
                    onProductInfoSelectedCommand = new RelayCommand<ProductInfo>(
                        (ProductInfo data) =>
                        {
                            ExecuteOnProductInfoSelectedCommand(data);
                        });
                }

                return onProductInfoSelectedCommand;
            }
        }

        /// <summary>
        /// Gets the OnAnalyzeCommand.
        /// </summary>
        public RelayCommand OnAnalyzeCommand
        {
            get
            {
                if (onAnalyzeCommand == null)
                {
                    // Runs the analysis each time it is invoked; the connection checks happen
                    // inside ExecuteOnAnalyzeCommand, not here.
                    onAnalyzeCommand = new RelayCommand(
                        () =>
                        {
                            ExecuteOnAnalyzeCommand();
                        });
                }

                return onAnalyzeCommand;
            }
        }

        /// <summary>
        /// Gets the EditMyProductsListCommand.
        /// </summary>
        public RelayCommand EditMyProductsListCommand
        {
            get
            {
                if (onEditMyProductsListCommand == null)
                {
                    onEditMyProductsListCommand = new RelayCommand(
                        () =>
                        {
                            ExecuteOnEditMyProductsListCommand();
                        });
                }

                return onEditMyProductsListCommand;
            }
        }

        /// <summary>
        /// Gets the SelectColumnHeaders.
        /// </summary>
        public RelayCommand SelectColumnHeadersCommand
        {
            get
            {
                if (onSelectColumnHeaderCommand == null)
                {
                    onSelectColumnHeaderCommand = new RelayCommand(
                        () =>
                        {
                            ExecuteOnSelectColumnHeadersCommand();
                        });
                }

                return onSelectColumnHeaderCommand;
            }
        }

        /// <summary>
        /// Gets the OnSelectAllToggleCommand.
        /// </summary>
        public RelayCommand<bool> OnSelectAllToggleCommand
        {
            get
            {
                if (onSelectAllToggleCommand == null)
                {
                    // Passes the checkbox state as a bool parameter, which the handler applies to
                    // every update in UpdatesList.
                    onSelectAllToggleCommand = new RelayCommand<bool>(
                        (bool isChecked) =>
                        {
                            ExecuteOnSelectAllToggleCommand(isChecked);
                        });
                }

                return onSelectAllToggleCommand;
            }
        }

        /// <summary>
        /// Gets the RadioButtonUpdateFilter.
        /// </summary>
        public RelayCommand<string> RadioButtonUpdateFilterCommand
        {
            get
            {
                if (onRadioButtonUpdateFilterCommand == null)
                {
                    // The parameter is the radio button tag. It is compared with
                    // UPDATE_LIST_TAG_LATEST and UPDATE_LIST_TAG_ALL, and any other value acts
                    // like All.
                    onRadioButtonUpdateFilterCommand = new RelayCommand<string>(
                        (string tag) =>
                        {
                            ExecuteOnRadioButtonUpdateFilterCommand(tag);
                        });
                }

                return onRadioButtonUpdateFilterCommand;
            }
        }

        /// <summary>
        /// Gets the UpdateListItemSelectionChangeCommand.
        /// </summary>
        public RelayCommand UpdateListItemSelectionChangeCommand
        {
            get
            {
                if (onUpdateListItemSelectionChangeCommand == null)
                {
                    onUpdateListItemSelectionChangeCommand = new RelayCommand(
                        () =>
                        {
                            ExecuteOnUpdateListItemSelectionChangeCommand();
                        });
                }

                return onUpdateListItemSelectionChangeCommand;
            }
        }

        /// <summary>
        /// Gets the SearchUpdateFilterCommand.
        /// </summary>
        public RelayCommand<string> SearchUpdateFilterCommand
        {
            get
            {
                if (onSearchUpdateFilterCommand == null)
                {
                    onSearchUpdateFilterCommand = new RelayCommand<string>(
                        (string str) =>
                        {
                            ExecuteSearchUpdateFilterCommand(str);
                        });
                }

                return onSearchUpdateFilterCommand;
            }
        }

        /// <summary>
        /// Takes the grid itself as its parameter, because the export reads the grid's current
        /// column order, visibility and sort state.
        /// </summary>
        public RelayCommand<System.Windows.Controls.DataGrid> SaveAsCSVCommand
        {
            get
            {
                if (onSaveAsCSVCommand == null)
                {
                    onSaveAsCSVCommand = new RelayCommand<System.Windows.Controls.DataGrid>(
                        (System.Windows.Controls.DataGrid dg) =>
                        {
                            ExecuteOnSaveAsCSVCommand(dg);
                        });
                }

                return onSaveAsCSVCommand;
            }
        }

        /// <summary>
        /// Cancelling the save dialog gives an empty file name, so nothing is written, but both the
        /// start and the completed log lines are still written.
        /// </summary>
        public void ExecuteOnSaveAsCSVCommand(System.Windows.Controls.DataGrid dg)
        {
            Logger.Default.WriteLine("Exporting Download Softpaq data to CSV started");
            string fileName = FileDialog.GetSaveFilename(Strings.FILEDIALOG_CSV_FILTER, null, "softpaqs");
            if (!string.IsNullOrEmpty(fileName))
            {
                StringBuilder sb = new StringBuilder();
                List<DataGridColumn> orderedColumns = new List<DataGridColumn>();
                DataGridColumn sortColumn = null;

                try
                {
                    // csvMode true leaves out the HTML spacer headers, and combineSoftpaqInfo
                    // false expands the SoftPaq column into five headers. These line up with the
                    // five values the row writer adds for that column.
                    List<string> fields = new List<string>(GetReportHeadersArray(dg, out orderedColumns, out sortColumn, false, true));
                    sb.AppendLine(string.Join(",", fields));
                    // The same list is reused as a buffer for each row, so it must be empty before
                    // the first row is built.
                    fields.Clear();

                    // Rows follow the grid's sort column and include only what the view currently
                    // shows, after both the filter and the search.
                    foreach (ExtendedUpdateInfo info in SortUpdatesListPerUI(sortColumn))
                    {
                        if (info != null)
                        {
                            AddCsvDataRowToStringBuildInColOrder(sb, fields, orderedColumns, info);
                        }
                    }

                    // The file is written only once every row is built. An exception while
                    // building rows therefore leaves no file and goes to the popup below.
                    ReportCSV.WriteAllText(fileName, sb.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("Exporting Download SoftPaq data to CSV failed: {0}", ex.Message);
                    // Shows the error and continues; the exit code type tells the dialog helper
                    // not to end the program.
                    PopupMsg.Show(string.Format(Strings.ERR_UNABLE_TO_EXPORT_TO_CSV_FMT, ex.Message), Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, TR.ExitCodeType.Continue);
                }
            }
            Logger.Default.WriteLine("Exporting Download Softpaq data to CSV completed");
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the WfDownloadSoftpaqsViewModel class.
        /// </summary>
        public WfDownloadSoftpaqsViewModel()
        {
            // Register to messages
            Messenger.Default.Register<NotificationMessage>(this, "UserSavedProductListHasChanged", OnUserSavedProductListHasChanged);
            // Both handlers are tied to string tokens, so only messages sent with exactly these
            // tokens reach them.
            Messenger.Default.Register<NotificationMessage>(this, "ProductInfoSelectionChanged", OnProductInfoSelectionChanged);

            // Starts in Latest mode, which matches the legend's initial Hidden state in its field.
            updatesListCollectionViewFilter = UpdatesListCollectionViewFilterType.Latest;

            // Stores the tab view models taken from the shared locator when this view model is
            // built.
            _summaryViewModel = viewModelLocator.SummaryDownloadSoftPaqs;
            _recommendationsViewModel = viewModelLocator.RecommendationsDownloadSoftpaqs;
            _advisoriesViewModel = viewModelLocator.DownloadSoftPaqsAdvisories;

            // The column setters dereference ManageUpdate. Creating it here stops the first column
            // assignment from failing on a missing settings object.
            if (Properties.Settings.Default.ManageUpdate == null)
            {
                Properties.Settings.Default.ManageUpdate = new ManageUpdateSettings();
            }

        }

        /// <summary>
        /// Finalizes an instance of the WfDownloadSoftpaqsViewModel class.
        /// </summary>
        ~WfDownloadSoftpaqsViewModel()
        {
            // Writes the product list out when the garbage collector finalizes this object. When
            // that happens depends on the collector, not on the UI.
            if (UserSavedProductList != null)
            {
                UserSavedProductList.SerializeItems();
            }
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Executes when the select column group changed
        /// </summary>
        public void ExecuteOnUpdateListItemSelectionChangeCommand()
        {
            // Compares against the Latest/All filtered list, without the search text, so that it
            // counts the same items DownloadRequestList does. Example: 5 items in the filter with
            // 5 selected gives true, 2 selected gives null, and 0 gives false.
            var filteredList = GetFilteredUpdatesList();
            if (DownloadRequestList.Count == 0)
            {
                AreAllSoftpaqsSelected = false;
            }
            else if (DownloadRequestList.Count == filteredList.Count())
            {
                AreAllSoftpaqsSelected = true;
            }
            else
            {
                AreAllSoftpaqsSelected = null;
            }

            RaisePropertyChanged(() => DownloadButtonLabel);
            RaisePropertyChanged(() => UserSavedProductListSelectionState);
            RaisePropertyChanged(() => UpdatesList);
        }

        /// <summary>
        /// Initializes all class variables and defines common entry points for all properties/commands within this class
        /// </summary>
        public void Initialize()
        {
            // Later calls return at once, so the column settings and the product list load only on
            // the first call.
            if (isInitialized)
            {
                return;
            }

            // The column visibilities load before the list so that the grid starts with the saved
            // layout.
            InitializeRecommendationsColumnVisibility();

            AreAllSoftpaqsSelected = false;
            isInitialized = true;

            // Replaces the static default under My Documents with the same subfolder name under
            // the shell download folder.
            DefaultDownloadFolder = Path.Combine(FileDialog.ShellDownloadFolder, "HPIA");

            // The handler never reads its message argument, so null is accepted. In edit mode it
            // returns early and the list is not loaded.
            OnUserSavedProductListHasChanged(null);
        }

        /// <summary>
        /// Create a list of available SoftPaq group names
        /// </summary>
        /// <returns>ObservableCollection of strings containing the group names</returns>
        private ObservableCollection<string> InitializeListOfSoftPaqGroupNames()
        {
            // The first entry is NONE. Each entry is later used directly as the grouping property
            // path for the updates view.
            return new ObservableCollection<string>()
            {
                Strings.NONE,
                Strings.CATEGORY,
                Strings.LIST_HDR_RELEASE_TYPE,
                Strings.LIST_HDR_VENDOR,
                Strings.SYSTEM_ID,
                Strings.SUPPORTED_PLATFORMS,
                Strings.OS_VERSION,
            };
        }

        /// <summary>
        /// Create a list of available Driver Pack Formats
        /// </summary>
        /// <returns>ObservableCollection of strings containing the Driver Pack Formats</returns>
        private ObservableCollection<string> InitializeListOfDriverPackFormats()
        {
            // Five driver pack format choices, in display order, with the download-only choice
            // last.
            return new ObservableCollection<string>()
            {
                Strings.SDM_DRIVER_PACK_ZIP,
                Strings.SDM_DRIVER_PACK_CAB,
                Strings.SDM_DRIVER_PACK_ISO,
                Strings.SDM_DRIVER_PACK_WIM,
                Strings.SDM_DRIVER_PACK_DOWNLOAD_ONLY
            };
        }

        private void InitializeRecommendationsColumnVisibility()
        {
            // A missing settings object is created, assigned and saved at once. A failed save is
            // only logged, and the new defaults are still applied to the columns.
            ManageUpdateSettings settings = Properties.Settings.Default.ManageUpdate;
            if (settings == null)
            {
                settings = new ManageUpdateSettings();
                Properties.Settings.Default.ManageUpdate = settings;
                try
                {
                    CfgSettings.Default.Save();
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("Exception trying to save settings {0}", ex.Message);
                }
            }

            // Runs after the null check, so settings is never null here.
            SetColumnsFromSettings(settings);
        }

        public void SetColumnsFromSettings(ManageUpdateSettings settings)
        {
            // Each assignment goes through the column's setter, which also writes the flag back
            // into the current ManageUpdate settings. Passing a different settings object
            // therefore copies its flags into the current one.
            this.ColMD5Visibility = settings.IsColMD5Visible ? Visibility.Visible : Visibility.Collapsed;
            this.ColInstallCmdVisibility = settings.IsColInstallCmdVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColSupportedProductsVisibility = settings.IsColProductVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColSupportedSystemsVisibility = settings.IsColSystemIDVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColDownloadedVisibility = settings.IsColDownloadedVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColCategoryVisibility = settings.IsColCategoryVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColVersionVisibility = settings.IsColVersionVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColVendorVisibility = settings.IsColVendorVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColReleaseTypeVisibility = settings.IsColReleaseTypeVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColSizeVisibility = settings.IsColSizeVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColReleaseDateVisibility = settings.IsColReleaseDateVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColSupportedOSVisibility = settings.IsColSupportedOSVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColInstallationNotesVisibility = settings.IsColInstallationNotesVisible ? Visibility.Visible : Visibility.Collapsed;
            this.ColDescriptionVisibility = settings.IsColDescriptionVisible ? Visibility.Visible : Visibility.Collapsed;
            this.RowAdvisoriesVisibility = settings.IsRowAdvisoriesVisible ? Visibility.Visible : Visibility.Collapsed;
            this.RowPrerequisitesVisibility = settings.IsRowPrerequisitesVisible ? Visibility.Visible : Visibility.Collapsed;
        }


        /// <summary>
        /// Update a few parameters of the ExtendedUpdateInfo object if it is on the updatable list
        /// and change its parameter if recommendations say so
        /// </summary>
        /// <param name="extendedRecommendations">Recommendation object being sent</param>
        public void AddRecommendationsToUpdatesList(ExtendedRecommendations extendedRecommendations)
        {
            // Only updates whose supported system IDs include this ID, compared
            // case-insensitively, take part in the merge.
            string releventSystemID = extendedRecommendations.SystemID;

            List<ExtendedUpdateInfo> ignoreUpdateInfos = new List<ExtendedUpdateInfo>();
            // With no recommendations the whole update list is emptied, so results from an earlier
            // analysis never stay on screen for this product and OS.
            if (extendedRecommendations.Recommendations == null)
            {
                // No recommendations found, clear the list so we don't mistakenly report previous results
                UpdatesList.Clear();
                RaisePropertyChanged(() => UpdatesListCollectionView);
                Logger.Default.WriteLine("No recommendations found for {0} {1}", extendedRecommendations.ProductName, extendedRecommendations.OSName);
                return;
            }

            // Look through our list of updatable items
            foreach (ExtendedUpdateInfo updatableInfo in UpdatesList)
            {
                // The update must support the system and the recommendation set must have items;
                // otherwise the update is left unchanged.
                if (updatableInfo.SupportedSystemIds.Any(s => s.Equals(releventSystemID, StringComparison.CurrentCultureIgnoreCase)) && extendedRecommendations.Recommendations.Items != null)
                {
                    // Look through all recommendations for the same Id
                    foreach(Recommendation recommendation in extendedRecommendations.Recommendations.Items)
                    {
                        // A recommendation belongs to an update when its solution URI text equals
                        // the update ID, ignoring case.
                        if (recommendation.SolutionUriText.Equals(updatableInfo.Id, StringComparison.CurrentCultureIgnoreCase))
                        {
                            var updatedSolution = Solutions.GetSolution(recommendation);
                            if (updatedSolution != null)
                            {
                                // Refreshes the solution's downloaded path for the current
                                // download and unpack folders. IsDownloaded is then reset and
                                // becomes true again only after the file on disk passes a hash
                                // check.
                                updatedSolution.UpdateDownloadedState(CfgSettings.Default.DownloadFolder(updatedSolution, null, false), CfgSettings.Default.UnpackFolder(updatedSolution, null, false, null));
                                updatableInfo.IsDownloaded = false;

                                if (!string.IsNullOrEmpty(updatedSolution.DownloadedPath) && File.Exists(updatedSolution.DownloadedPath))
                                {
                                    // SHA-256 is preferred and MD5 is used only when no SHA-256
                                    // value exists. With neither value, or when the file is
                                    // missing, IsDownloaded stays false. Any hashing exception is
                                    // logged and also leaves it false.
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(updatedSolution.Info.Sha256))
                                        {
                                            string hash = GetSolutionJob.GetSha256Hash(updatedSolution.DownloadedPath);
                                            // Hex digests can differ only in letter case, so an
                                            // invariant, case-insensitive compare is used.
                                            updatableInfo.IsDownloaded = updatedSolution.Info.Sha256.Equals(hash, StringComparison.InvariantCultureIgnoreCase);
                                        }
                                        else if (!string.IsNullOrEmpty(updatedSolution.Info.MD5))
                                        {
                                            string md5 = GetSolutionJob.GetMd5Hash(updatedSolution.DownloadedPath);
                                            updatableInfo.IsDownloaded = updatedSolution.Info.MD5.Equals(md5, StringComparison.InvariantCultureIgnoreCase);
                                        }
                                    }
                                    catch
                                    {
                                        Logger.Default.WriteLine("AddRecommendationsToList" + updatableInfo.Name + " download check failed");
                                    }
                                }
                            }

                            // Ignored updates are only collected here. Removing them from
                            // UpdatesList during the foreach would invalidate the enumerator, so
                            // the removal happens after the loop.
                            if (recommendation.IsIgnoreFromKB)
                            {
                                ignoreUpdateInfos.Add(updatableInfo);
                            }

                            // The recommendation is added even when the update is marked to be
                            // ignored, because the removal comes later.
                            updatableInfo.RecommendationList.Add(recommendation);

                            if (recommendation.Advisories != null)
                            {
                                // Builds the merged list from the existing array, adds only
                                // advisories that the comparer does not match with one already
                                // present, and stores the result back as an array.
                                List<CDSPlusDoc> advisories = updatableInfo.Advisories == null ? new List<CDSPlusDoc>() : updatableInfo.Advisories.ToList();

                                // Found the recommendation for the updatable info, merge it in
                                foreach (CDSPlusDoc advisory in recommendation.Advisories)
                                {
                                    if (!advisories.Contains(advisory, new CDSPlusDocComparer()))
                                    {
                                        advisories.Add(advisory);
                                    }
                                }

                                updatableInfo.Advisories = advisories.ToArray();
                            }

                            if (recommendation.Dependencies != null)
                            {
                                // Dependencies are merged the same way as advisories, with their
                                // own comparer removing duplicates.
                                List<IComponentDependency> dependencies = updatableInfo.Dependencies == null ? new List<IComponentDependency>() : updatableInfo.Dependencies.ToList();

                                // Found the recommendation for the updatable info, merge it in
                                foreach (IComponentDependency dependency in recommendation.Dependencies)
                                {
                                    if (!dependencies.Contains(dependency, new IComponentDependenciesComparer()))
                                    {
                                        dependencies.Add(dependency);
                                    }
                                }

                                updatableInfo.Dependencies = dependencies.ToArray();
                            }

                            if (recommendation.Supersedes != null)
                            {
                                // Superseded entries that are marked to be ignored are skipped.
                                // The rest are merged into any existing list without duplicates.
                                List<Recommendation> supersedes = updatableInfo.SupersedesRecommendationList == null ? new List<Recommendation>() : updatableInfo.SupersedesRecommendationList.ToList();

                                // Found the recommendation for the updatable info, merge it in
                                RecommendationComparer comparer = new RecommendationComparer(false, false );

                                foreach (Recommendation supersede in recommendation.Supersedes)
                                {
                                    if (!supersede.IsIgnoreFromKB && !supersedes.Contains(supersede, comparer))
                                    {
                                        supersedes.Add(supersede);
                                    }
                                }

                                // Sort in decending order, to make it easier to search for latest not downloaded
                                supersedes.Sort((x, y) => -1 * comparer.Compare(x, y));
                                // The sort runs with the comparer's result negated, so the list is
                                // in descending order. Example: if Compare(x, y) is -1, the sort
                                // sees 1 and places x after y.
                                updatableInfo.SupersedesRecommendationList = supersedes.ToArray();
                            }
                        }
                    }
                }
            }

            // Downloaded flags, advisories and dependencies changed inside existing items, so
            // bindings to the list are refreshed.
            RaisePropertyChanged(() => UpdatesList);

            // Remove and update our UI binding
            if (ignoreUpdateInfos.Count > 0)
            {
                // Safe to remove now that the enumeration over UpdatesList has ended. The view is
                // rebuilt only when something was removed.
                foreach (ExtendedUpdateInfo info in ignoreUpdateInfos)
                {
                    UpdatesList.Remove(info);
                }

                RaisePropertyChanged(() => UpdatesListCollectionView);
            }
        }

        /// <summary>
        /// Determines if an update downloaded previouslt and it a newer version of it is avaialble
        /// </summary>
        public bool IsSupersede(ExtendedUpdateInfo update)
        {
            // Answers whether an earlier version of this latest update is already downloaded. It
            // starts with an empty visited set and requires the first update to be a latest one; a
            // non-latest update always returns false.
            return IsSupersede(update, true, new HashSet<string>());
        }

        private bool IsSupersede(ExtendedUpdateInfo update, bool requireLatest, HashSet<string> processedRecommendations)
        {
            bool result = false;
            // Recursive calls pass requireLatest false, so the walk can continue through older,
            // non-latest entries.
            if (!requireLatest || update.IsLatest)
            {
                if (update.SupersedesRecommendationList != null)
                {
                    foreach (Recommendation rec in update.SupersedesRecommendationList)
                    {
                        // IDs are stored in lower case, so the same ID in different casing is
                        // visited once. This also stops supersede cycles from recursing forever.
                        if (!string.IsNullOrEmpty(rec.SolutionUriText) && !processedRecommendations.Contains(rec.SolutionUriText.ToLower()))
                        {
                            processedRecommendations.Add(rec.SolutionUriText.ToLower());

                            // Only non-latest entries present in UpdatesList are looked at, and
                            // the IDs are compared ignoring case.
                            ExtendedUpdateInfo olderUpdate = UpdatesList.FirstOrDefault(i => !(i.IsLatest) && string.Compare(i.Id, rec.SolutionUriText, true) == 0);

                            if (olderUpdate != null)
                            {
                                result = olderUpdate.IsDownloaded;
                                if (!result)
                                {
                                    // When the direct predecessor is not downloaded, the search
                                    // follows its own chain. Example: latest C supersedes B (not
                                    // downloaded), which supersedes A (downloaded), so the result
                                    // is true.
                                    result = IsSupersede(olderUpdate, false, processedRecommendations);
                                }

                                // Stops at the first downloaded predecessor. The result stays
                                // false only when no path reaches a downloaded update.
                                if (result) break;
                            }
                        }
                    }
                }
            }

            return result;
        }

        private void ExecuteOnRadioButtonUpdateFilterCommand(string tag)
        {
            // The tag comes from the radio button. Any tag other than the Latest one falls through
            // to All.
            switch (tag)
            {
                case UPDATE_LIST_TAG_LATEST:
                    updatesListCollectionViewFilter = UpdatesListCollectionViewFilterType.Latest;
                    // The legend is shown only in All mode and hidden in Latest mode.
                    LatestLegendVisibility = Visibility.Hidden;
                    break;
                case UPDATE_LIST_TAG_ALL:
                default:
                    updatesListCollectionViewFilter = UpdatesListCollectionViewFilterType.All;
                    LatestLegendVisibility = Visibility.Visible;
                    break;
            }

            // Notify the Summary tab
            Messenger.Default.Send(new NotificationMessage(""), "SdmRbUpdateFilterChanged");

            // Rebuilds the view and the button label after the SdmRbUpdateFilterChanged message
            // above has been sent.
            RaisePropertyChanged(() => UpdatesListCollectionView);
            RaisePropertyChanged(() => DownloadButtonLabel);
            RaisePropertyChanged(() => UpdatesList);
        }

        public bool IsUpdateListTagAll()
        {
            // Returns false for both Latest and DPBCompliant.
            return updatesListCollectionViewFilter == UpdatesListCollectionViewFilterType.All;
        }

        private void ExecuteOnProductInfoSelectedCommand(ProductInfo data)
        {
            // Every OS takes the product's state: false when the product is unselected, and true
            // when it is selected or partly selected. Example: a product with IsSelected null
            // marks all its OSes selected.
            if (data != null && data.OSList != null)
            {
                foreach (OSInfo os in data.OSList)
                {
                    os.IsSelected = (data == null || data.IsSelected == false) ? false : true;
                }
            }

            //Update product selection state and analyze button
            RaisePropertyChanged(() => SelectedOnlyUserSavedProductList);
            // The selection changed, so the analyze state and the selected-only copy must be
            // recomputed.
            RaisePropertyChanged(() => UserSavedProductListSelectionState);
            RaisePropertyChanged("UserSavedProductListHasItem");
            //Clear multiselect grid
            Messenger.Default.Send(new NotificationMessage("SdmClearSelectionComponentMultiSelect"), "SdmClearSelectionComponentMultiSelect");

            //Clear the previous analysis result. This is needed because some grid data binding doesn't support dynamic changes
            UpdatesList = new ObservableCollection<ExtendedUpdateInfo>();
            // Runs after UpdatesList has been replaced with an empty collection, whose setter
            // refreshes the dependent views. ResetTabs then returns the tabs to the summary.
            ResetTabs();
        }

        private void ExecuteSearchUpdateFilterCommand(string str)
        {
            // Only stores the text. The lazy filter in GetFilteredUpdatesList reads it when the
            // rebuilt view enumerates.
            this.searchFilter = str;
            RaisePropertyChanged(() => UpdatesListCollectionView);
            RaisePropertyChanged(() => DownloadButtonLabel);
            RaisePropertyChanged(() => UpdatesList);
        }

        private void ExecuteOnEditMyProductsListCommand()
        {
            // This local reads the edit view model's supported product list, not this view model's
            // field of the same name.
            ProductInfoCollection userSavedProductList = ViewModelLocator.Locator.EditMyProductsViewModel.SupportedProductList;

            // If user hasn't created one, we use default list, require internet connection and display retrieving data.
            if (userSavedProductList == null || userSavedProductList.Count < 1)
            {
                // The connection check happens only when that list is empty. Using a repository
                // skips the check.
                if (!WebDownloadJob.HasInternetConnection(Properties.Settings.Default.ProxyURL, Properties.Settings.Default.ProxyPort) && !Properties.Settings.Default.UseRepository)
                {
                    PopupMsg.Show(Strings.ERR_INTERNET_CONNECTION_REQUIRED, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, TR.ExitCodeType.NoInternetConnection);
                    return;
                }
            }

            // Hands off to whichever view listens for this token to open the editor.
            Messenger.Default.Send(new NotificationMessage(""), "EditMyProductsListButtonPressed");
        }

        private void ExecuteOnSelectColumnHeadersCommand()
        {
            Utilities.ExecuteOnSelectColumnHeadersCommand();
        }

        public void ExecuteOnAnalyzeCommand()
        {
            // Clears the recommendations tab's search text before a new analysis.
            WfBaseViewModel.Locator.RecommendationsDownloadSoftpaqs.LastSearchText = string.Empty;

            // When offline and not using a repository, analysis goes on only if both the local
            // reference and the local KB settings are on.
            if (!WebDownloadJob.HasInternetConnection(Properties.Settings.Default.ProxyURL, Properties.Settings.Default.ProxyPort) && !Properties.Settings.Default.UseRepository)
            {
                if (!Properties.Settings.Default.UseLocalRef || !Properties.Settings.Default.UseLocalKB)
                {
                    PopupMsg.Show(Strings.ERR_INTERNET_CONNECTION_REQUIRED, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, TR.ExitCodeType.NoInternetConnection);
                    return;
                }
            }

            //Generate XMLOemTargetRequest messages for SDM Analyze, based on the items selected in UserSavedProductList
            GenerateReferenceRequestsFromSelectedItemsInUserSavedProductList();

            // Track updates
            List<ExtendedUpdateInfo> updateListWithDuplicates = new List<ExtendedUpdateInfo>();

            // ReferenceFileRequestList.GetReferenceFiles returns sequentially each Softpaq list for requested target
            referenceFileRequests.GetReferenceFiles(
                TR.WorkFlowType.DownloadSoftpaqs,
                (ReferenceFileRequest req, XmlDocument doc, bool isFirst, bool isLast) =>
                {
                    // A request without a document adds no updates, but its completion message is
                    // still sent below.
                    if (doc != null)
                    {
                        updateListWithDuplicates.AddRange(req.CreateUpdatesList(doc));
                    }

                    if (isLast)
                    {
                        // Sorting so after dedup we don't need to sort again
                        updateListWithDuplicates = new List<ExtendedUpdateInfo>(updateListWithDuplicates.OrderBy(f => f.Name));

                        // UpdatesList is assigned only on the last callback, so bindings see one
                        // complete list instead of many partial ones.
                        UpdatesList = new ObservableCollection<ExtendedUpdateInfo>(DedupExtendedUpdateInfoList(updateListWithDuplicates));                        
                    }

                    // Sent for every request, first and last flags included, so listeners can
                    // track progress.
                    DownloadCompletedMsg msg = new DownloadCompletedMsg(req, doc, isFirst, isLast);
                    Messenger.Default.Send(msg);
                });

            // Checks what the callbacks collected by the time GetReferenceFiles returns. The
            // expander collapses only when at least one update arrived.
            if (updateListWithDuplicates.Count > 0)
            {
                RaisePropertyChanged(() => UpdatesList);
                IsExpanderExpanded = false;
            }
        }

        private void ExecuteOnSelectAllToggleCommand(bool isChecked)
        {
            if (UpdatesList != null)
            {
                // Set all items to be checked or unchecked.
                foreach (ExtendedUpdateInfo updateInfo in UpdatesList)
                {
                    // Applies to every item in UpdatesList, including items hidden by the Latest
                    // filter or the search. Example: with Latest shown, checking also selects
                    // non-latest entries.
                    updateInfo.IsSelected = isChecked;
                }

                // Takes the checkbox value directly instead of recounting, so it is true or false
                // and never null.
                AreAllSoftpaqsSelected = isChecked;
                RaisePropertyChanged(() => DownloadButtonLabel);
                RaisePropertyChanged(() => UserSavedProductListSelectionState);
            }

            RaisePropertyChanged(() => UserSavedProductListHasSelectedItems);
            RaisePropertyChanged(() => UpdatesList);
        }

        private List<ExtendedUpdateInfo> DedupExtendedUpdateInfoList(List<ExtendedUpdateInfo> updateInfoList)
        {
            // Distinct keeps the first item in each group that ExtendedUpdateInfoComparer treats
            // as equal. The loop below then merges data from the original list, with duplicates,
            // into the kept items.
            ExtendedUpdateInfoComparer equCmp = new ExtendedUpdateInfoComparer();
            OSInfoComparer osCmp = new OSInfoComparer();
            StringComparer comparer = StringComparer.CurrentCulture;
            //Deduplicate the updateInfoList
            List<ExtendedUpdateInfo> dedupUpdateInfoList = new List<ExtendedUpdateInfo>(updateInfoList.Distinct(equCmp));

            //Add unique OS/platform on duplicate SoftPaqs onto the SoftPaq's supportedlist
            foreach (ExtendedUpdateInfo item in dedupUpdateInfoList)
            {
                // The full list is passed so duplicates dropped by Distinct can still give their
                // OS and product entries to the kept item.
                AddOsAndPlatformFromDupsToDedupedItem(updateInfoList, osCmp, comparer, item);
            }

            return dedupUpdateInfoList;
        }

        private void OnProductInfoSelectionChanged(NotificationMessage obj)
        {
            // Selection changes made while the product list is being edited are ignored.
            if (IsMyProductListEditMode)
            {
                return;
            }

            // A sender that is not a ProductInfo skips the per-OS update but still clears the
            // results.
            ProductInfo product = obj.Sender as ProductInfo;
            if (product != null)
            {
                // A partly selected (null) product leaves its OS selections as they are.
                if (product.IsSelected != null)
                {
                    //Selecting will clear the previous work items
                    ExecuteOnProductInfoSelectedCommand(product);
                }
            }

            //Update product selection state and analyze button
            RaisePropertyChanged(() => UserSavedProductListHasSelectedItems);
            //Clear multiselect grid
            Messenger.Default.Send(new NotificationMessage("SdmClearSelectionComponentMultiSelect"), "SdmClearSelectionComponentMultiSelect");

            //Clear the previous analysis result. This is needed because some grid data binding doesn't support dynamic changes
            UpdatesList = new ObservableCollection<ExtendedUpdateInfo>();
            // Runs after UpdatesList has been replaced, so the tabs never show results from before
            // the selection change.
            ResetTabs();
        }

        /// <summary>
        /// Starts hidden to match the Latest filter set in the constructor.
        /// </summary>
        private Visibility _latestLegendVisibility = Visibility.Hidden;

        private void ResetTabs()
        {
            // The expander and the advisory reset run at once on the calling thread. Only the
            // display data update is sent to the UI thread.
            IsExpanderExpanded = true;
            ViewModelLocator.Locator.DownloadSoftPaqsAdvisories.Advisories.Reset();
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so a mismatch means the
            // call came from outside the UI thread. BeginInvoke queues the work and returns before
            // it runs.
            if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => { ResetTabsSetDisplayData(); }));
            }
            else
            {
                ResetTabsSetDisplayData();
            }
                
            
        }

        private void ResetTabsSetDisplayData()
        {
            var vm = ViewModelLocator.Locator;
            // The summary tab gets true and the recommendations tab false. Tab index 0 and the
            // summary's IsSelected put the summary tab in front.
            vm.SummaryDownloadSoftPaqs.SetDisplayData(true);
            vm.DownloadSoftPaqsAdvisories.SetDisplayData();
            vm.RecommendationsDownloadSoftpaqs.SetDisplayData(false);
            LastSelectedTabIndex = 0;
            vm.SummaryDownloadSoftPaqs.IsSelected = true;
            // Removes the export command and disables export, so nothing can be exported until new
            // results exist.
            vm.MainViewModel.ExportToCsvCommand = null;
            vm.MainViewModel.IsExportToCsvEnabled = false;
            vm.RecommendationsDownloadSoftpaqs.LastSearchText = string.Empty;
        }

        /// <summary>
        /// Invoked when the user saved product list has changed
        /// </summary>
        /// <param name="obj">The NotificationMessage argument</param>
        public void OnUserSavedProductListHasChanged(NotificationMessage obj)
        {
            // Edit mode blocks reloading, so a half-edited list is not reloaded from settings.
            if (IsMyProductListEditMode)
            {
                return;
            }

            // From another thread the list loads later, after BeginInvoke runs, so EditButtonLabel
            // may be raised before the new list exists.
            if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => { InitializeUserSavedProductList(); }));
            }
            else
            {
                InitializeUserSavedProductList();
            }

            RaisePropertyChanged(() => EditButtonLabel);
        }

        /// <summary>
        /// Adds OSInfo and SupportedProductInfo items not found on dups parent SoftPaq item.
        /// </summary>
        private static void AddOsAndPlatformFromDupsToDedupedItem(List<ExtendedUpdateInfo> updateInfoList, OSInfoComparer osComparer, StringComparer currCmp, ExtendedUpdateInfo item)
        {
            // Gathers every entry with the same ID, ignoring case, including the kept item. It is
            // enumerated again on each Count and ElementAt call.
            IEnumerable<ExtendedUpdateInfo> colOfDups = updateInfoList.Where(i => (i.Id.ToLower() == item.Id.ToLower()));
            // The first entry collects everything. Example: three entries with the same ID support
            // Win10; Win10 and Win11; and Win11. The first ends with Win10 and Win11.
            for (int i = 1; i < colOfDups.Count(); i++)
            {
                //dups is always compared against the first SoftPaq item.
                foreach (OSInfo dupItem in colOfDups.ElementAt(i).SupportedOSList)
                {
                    if (!colOfDups.ElementAt(0).SupportedOSList.Contains(dupItem, osComparer))
                    {
                        colOfDups.ElementAt(0).SupportedOSList.Add(dupItem);
                    }
                }

                // Product names are compared with a case-sensitive current-culture comparer, so
                // names that differ only in case are both kept.
                foreach (string dupItem in colOfDups.ElementAt(i).SupportedProducts)
                {
                    if (!colOfDups.ElementAt(0).SupportedProducts.Contains(dupItem, currCmp))
                    {
                        colOfDups.ElementAt(0).SupportedProducts.Add(dupItem);
                    }
                }
                foreach (string dupItem in colOfDups.ElementAt(i).SupportedSystemIds)
                {
                    // System IDs are merged into the first entry's list only, under the same
                    // case-sensitive rule.
                    if (!colOfDups.ElementAt(0).SupportedSystemIds.Contains(dupItem, currCmp))
                    {
                        colOfDups.ElementAt(0).SupportedSystemIds.Add(dupItem);
                    }
                }
            }
            // The kept item receives the first entry's merged OS list and product list.
            item.SupportedOSList = colOfDups.ElementAt(0).SupportedOSList;
            item.SupportedProducts = colOfDups.ElementAt(0).SupportedProducts;
        }

        /// <summary>
        /// Makes a list of ReferenceFileRequest requests based on the items in UserSavedProductList.
        /// Uses the item's SystemIdList collection for building the XmlOemTargetRequests.
        /// </summary>
        private void GenerateReferenceRequestsFromSelectedItemsInUserSavedProductList()
        {
            // Any earlier request list is disposed before it is replaced, so each analysis starts
            // with only the current requests.
            if (referenceFileRequests == null)
            {
                referenceFileRequests = new ReferenceFileRequestList();
            }
            else
            {
                referenceFileRequests.Dispose();
                referenceFileRequests = new ReferenceFileRequestList();
            }

            // Products that are selected or partly selected take part. Each system ID is paired
            // with each selected OS. Example: two system IDs and three selected OSes make six
            // requests.
            foreach (ProductInfo p in UserSavedProductList.Where(p => p != null && p.IsSelected != false))
            {
                foreach (string systemId in p.SystemIdList)
                {
                    foreach (OSInfo os in p.SelectedOSList)
                    {
                        // All three paths are empty for every request. They are passed both to the
                        // constructor and to CreateTargetXml.
                        string cachedFilePath = string.Empty;
                        string soapXmlFilePath = string.Empty;
                        string cachedPrivateFilePath = string.Empty;

                        ReferenceFileRequest req = new ReferenceFileRequest(
                            systemId,
                            p.SystemFamily,
                            os.OSVersion,
                            os.OSArchitecture,
                            os.OSDescription,
                            cachedFilePath,
                            os.ReleaseID,
                            os.OSBranch,
                            os.OsBuildId,
                            os.DisplayVersion,
                            p.ProductID,
                            p.Name,
                            p.SelectedOSList
                        );

                        req.CreateTargetXml(
                            systemId,                      //this would be the FAKE XmlOemTargetRequest systemId in the soapxml file that gets exported
                            p.Name,                        //this would be the FAKE XmlOemTargetRequest Name in the soapxml file that gets exported
                            p.SystemFamily,                //this would be the FAKE XmlOemTargetRequest SystemFamily in the soapxml file that gets exported
                            os.OSDescription,              //this would replace the FAKE XmlOemTargetRequest OperatingSystem in the soapxml file that gets exported
                            os.OSVersion,                  //this would replace the FAKE XmlOemTargetRequest OperatingSystemVersion in the soapxml file that gets exported
                            soapXmlFilePath,               //this is for debugging and trace. If not empty it will get written to disk
                            os.OSArchitecture,             //this would replace the FAKE XmlOemTargetRequest OperatingSystemArchitecture in the soapxml file that gets exported
                            cachedFilePath,                //this could based on the CFG settings and would be located in the same folder where sp.exe messaging for catalog06 USB exist in the UpdatesCache folder
                            cachedPrivateFilePath,
                            os.ReleaseID
                            );

                        // Requests keep the product, system ID and OS order, which is the order
                        // GetReferenceFiles receives them in.
                        referenceFileRequests.Add(req);
                    }
                }
            }

            RaisePropertyChanged("ReferenceFilesList");
        }

        /// <summary>
        /// Remaps and reorders orderedColumns to the displays current index order.
        /// Iterates through visible columns in order to build a string list understood
        /// by the Windows DataGrid control. The full list result is eventually written
        /// to disk as a CSV file.
        /// </summary>
        /// <param name="sb">Holds reference to empty StringBuilder instance</param>
        /// <param name="fields">Holds reference to empty list of strings</param>
        /// <param name="orderedColumns">Holds reference to empty column list</param>
        /// <param name="info">Holds reference to a softpaq item</param>
        private static void AddCsvDataRowToStringBuildInColOrder(StringBuilder sb, List<string> fields, List<DataGridColumn> orderedColumns, ExtendedUpdateInfo info)
        {
            //This method should be called after GetReportHeadersArray, to ensure orderedColumns has been ordered.
            foreach (DataGridColumn col in orderedColumns)
            {
                // Each field comes from comparing the column header text with a resource string. A
                // visible column with no matching branch adds no field, so later values would move
                // left under the wrong headers. A new column needs a branch here to keep them
                // aligned.
                if (col.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    // Fields are joined with commas and not quoted, so commas inside text values
                    // are replaced with spaces to keep the column count.
                    fields.Add(info.Name.Replace(',', ' '));
                }
                else if (col.Header is FrameworkElement && ((FrameworkElement)col.Header).Tag is string && (string)((FrameworkElement)col.Header).Tag == Strings.DOWNLOADED)
                {
                    fields.Add(info.IsDownloaded.ToString().Replace(',', ' '));
                }
                else if (col.Header.ToString() == Strings.CATEGORY)
                {
                    fields.Add(info.Category.Replace(',', ' '));
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                {
                    fields.Add(info.ReleaseType.Replace(',', ' '));
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_VERSION)
                {
                    fields.Add(info.Version.Replace(',', ' '));
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                {
                    // Writes five values: the ID, three https-prefixed links and a Uwp flag. These
                    // match the five headers that GetReportHeadersArray adds when the SoftPaq info
                    // is not combined.
                    fields.Add(info.Id.Replace(',', ' '));
                    fields.Add($"https://{info.Url}");
                    fields.Add($"https://{info.ReleaseNotesUrl}");
                    fields.Add($"https://{info.CvaUrl}");
                    ContentTypeToVisibilityConverter cvConverter = new ContentTypeToVisibilityConverter();
                    // Uses the same converter as the grid, so the TRUE/FALSE value matches the Uwp
                    // marker the user sees.
                    if ((Visibility)cvConverter.Convert(info.ContentTypes, null, Solution.ContentType.Uwp.ToString(), null) == Visibility.Visible)
                    {
                        fields.Add(Strings.TRUE);
                    }
                    else
                    {
                        fields.Add(Strings.FALSE);
                    }
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_INSTALL_TYPE_SUPPORTED)
                {
                    RecommendationToInstallTypeConverter conv = new RecommendationToInstallTypeConverter();
                    string installType = (string)conv.Convert(info, null, null, null);
                    fields.Add(installType.Replace(',', ' '));
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_VENDOR)
                {
                    fields.Add(info.Vendor.Replace(',', ' '));
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_MD5)
                {
                    fields.Add(info.MD5.Replace(',', ' '));
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_SIZE)
                {
                    if (info.SizeAsInt.HasValue)
                    {
                        // The size text is wrapped in double quotes, which CSV readers treat as
                        // one field. A missing size writes an empty field so the columns stay
                        // aligned.
                        fields.Add("\"" + Utilities.IntBytesToMBString(info.SizeAsInt.Value) + "\"");
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                {
                    fields.Add(info.DateReleased.Replace(',', ' '));
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                {
                    // Silent install and description text go through ReportCSV.Sanitize instead of
                    // the plain comma replacement. Description newlines also become spaces so each
                    // record stays on one line.
                    fields.Add(ReportCSV.Sanitize(info.SilentInstall));
                }
                else if (col.Header.ToString() == Strings.SYSTEM_ID)
                {
                    // Passes true to the list formatter; the HTML writer passes false for the same
                    // column.
                    string strSysIds = Utilities.StringListToString(info.SupportedSystemIds, true);
                    fields.Add(strSysIds);
                }
                else if (col.Header.ToString() == Strings.SUPPORTED_PLATFORMS)
                {
                    string strPlatforms = Utilities.StringListToString(info.SupportedProducts, true);
                    fields.Add(strPlatforms);
                }
                else if (col.Header.ToString() == Strings.OS_VERSION)
                {
                    fields.Add(info.SupportedOSString);
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_INSTALL_NOTES)
                {
                    ContentTypeToVisibilityConverter cvConverter = new ContentTypeToVisibilityConverter();
                    if ((Visibility)cvConverter.Convert(info.ContentTypes, null, Solution.ContentType.Uwp.ToString(), null) == Visibility.Visible)
                    {
                        // Uwp items get the Uwp URL as their install note; all others get an empty
                        // field.
                        fields.Add(Solution.UpdateInfo.UwpUrl);
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_DESCRIPTION)
                {
                    fields.Add(ReportCSV.Sanitize(info.Description).Replace('\n', ' '));
                }
            }
            // Writes one line per update and empties the shared buffer for the next row.
            sb.AppendLine(string.Join(",", fields));
            fields.Clear();
        }

        /// <summary>
        /// Returns an array of column header names in the current display order.
        /// Sets orderedColumns to the current ordering of the DataGrid display order.
        /// Sets sortColumn to the current DataGridColumn, which is selected for sorting.
        /// </summary>
        /// <param name="dg">Holds reference to current DataGrid control</param>
        /// <param name="orderedColumns">Holds reference to a list of DataGridColumns</param>
        /// <param name="sortColumn">Holds reference to the current DataGridColumn, which is selected for sorting</param>
        /// <param name="combineSoftpaqInfo">Passed value represents which HTML format is required. True = one header column, False = seperate header colmns</param>
        /// <returns>An array of column headers in the current display order</returns>
        public string[] GetReportHeadersArray(System.Windows.Controls.DataGrid dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, bool combineSoftpaqInfo = false, bool csvMode = false)
        {
            // Fills the out lists before the try block, so callers always get non-null values even
            // when the scan stops early.
            List<string> retList = new List<string>();
            orderedColumns = new List<DataGridColumn>();
            sortColumn = null;
            try
            {
                // Ordering of HTML table columns should match ordering of the DataGrid display,
                // which might be reordered by the user before analyzing.
                for (int displayIndex = 0; displayIndex < dg.Columns.Count; displayIndex++)
                {
                    DataGridColumn col = dg.ColumnFromDisplayIndex(displayIndex);
                    if (col.Visibility == Visibility.Visible)
                    {
                        // A header that is an element with a non-empty Tag uses the Tag as its
                        // text. Any other header uses its ToString value.
                        if (col.Header is FrameworkElement && ((FrameworkElement)col.Header).Tag is string && !string.IsNullOrEmpty((string)((FrameworkElement)col.Header).Tag))
                        {
                            retList.Add(((FrameworkElement)col.Header).Tag.ToString());
                        }
                        else
                        {
                            retList.Add(col.Header.ToString());
                            if (col.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                            {
                                // When not combined, the four extra headers match the link and Uwp
                                // values that the CSV row writer adds after the ID.
                                if (!combineSoftpaqInfo)
                                {
                                    retList.Add(Strings.LIST_HDR_SOFTPAQ_LINK);
                                    retList.Add(Strings.RELEASE_NOTES);
                                    retList.Add(Strings.LIST_HDR_CVA_LINK);
                                    retList.Add(Strings.APP_TYPE_UWP);
                                }
                                // In HTML mode a spacer header follows the SoftPaq header.
                                // Together they sit over the cell written with colspan 2 for this
                                // column.
                                if (!csvMode)
                                {
                                    retList.Add("&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp;" +
                                        "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                                }
                            }
                            else if (!csvMode)
                            {
                                // These four columns are also written as colspan 2 cells in HTML,
                                // so each gets a spacer header to keep the header row lined up.
                                if (col.Header.ToString() == Strings.LIST_HDR_NAME ||
                                col.Header.ToString() == Strings.SUPPORTED_PLATFORMS ||
                                col.Header.ToString() == Strings.OS_VERSION ||
                                col.Header.ToString() == Strings.CATEGORY)
                                {
                                    retList.Add("&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp");
                                }
                            }
                        }
                        // orderedColumns holds exactly the visible columns, in display order, and
                        // the row writers loop over it.
                        orderedColumns.Add(col);

                        if (col.SortDirection.HasValue)
                        {
                            // When more than one column has a sort direction, the last one in
                            // display order wins.
                            sortColumn = col;
                        }
                    }
                }
            }
            catch
            {
            }

            // Any exception above ends the scan and returns the headers collected so far.
            return retList.ToArray();
        }

        /// <summary>
        /// Sorts ExtendedUpdateInfo items based on current sortColumn to mirror the display order.
        /// </summary>
        /// <param name="sortColumn">Holds reference to the current DataGridColumn, which is selected for sorting</param>
        /// <returns>A sorted List of ExtendedUpdateInfo items</returns>
        private List<ExtendedUpdateInfo> SortUpdatesListPerUI(System.Windows.Controls.DataGridColumn sortColumn)
        {
            // The source collection is the list copy built for the view, which is already filtered
            // by Latest/All and the search. Unsorted, it keeps the name order set during analysis.
            List<ExtendedUpdateInfo> infoItems = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)UpdatesListCollectionView.SourceCollection);

            if (sortColumn != null)
            {
                if (sortColumn.SortDirection.HasValue)
                {
                    // Example: ascending gives 1 and descending gives -1, and every comparison
                    // result is multiplied by it.
                    int sortFactor = sortColumn.SortDirection.Value == System.ComponentModel.ListSortDirection.Ascending ? 1 : -1;
                    if (sortColumn.Header.ToString() == IXVEVO.ImageAssistant.ImagePal.Resources.Strings.LIST_HDR_NAME)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            // Null names sort before non-null names when ascending and after them
                            // when descending. The text columns below follow the same rule.
                            if (x.Name == null && y.Name == null)
                            {
                                return 0;
                            }

                            if (x.Name == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.Name == null)
                            {
                                return sortFactor;
                            }

                            return x.Name.CompareTo(y.Name) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header is FrameworkElement && ((FrameworkElement)sortColumn.Header).Tag is string && (string)((FrameworkElement)sortColumn.Header).Tag == Strings.DOWNLOADED)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            // The extra -1 puts downloaded items first when ascending. Example:
                            // false.CompareTo(true) is -1, and multiplied by -1 and 1 it gives 1,
                            // so the not-downloaded item goes after.
                            return (x.IsDownloaded.CompareTo(y.IsDownloaded)) * -1 * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.CATEGORY)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.Category == null && y.Category == null)
                            {
                                return 0;
                            }

                            if (x.Category == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.Category == null)
                            {
                                return sortFactor;
                            }
                            return x.Category.CompareTo(y.Category) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.ReleaseType == null && y.ReleaseType == null)
                            {
                                return 0;
                            }

                            if (x.ReleaseType == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.ReleaseType == null)
                            {
                                return sortFactor;
                            }
                            return x.ReleaseType.CompareTo(y.ReleaseType) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_VERSION)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.Version == null && y.Version == null)
                            {
                                return 0;
                            }

                            if (x.Version == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.Version == null)
                            {
                                return sortFactor;
                            }
                            return x.Version.CompareTo(y.Version) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.Id == null && y.Id == null)
                            {
                                return 0;
                            }

                            if (x.Id == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.Id == null)
                            {
                                return sortFactor;
                            }
                            // Sorts on the numeric form of the ID, so 9 comes before 10, which a
                            // text sort would reverse.
                            return x.IdAsInt.CompareTo(y.IdAsInt) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_VENDOR)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.Vendor == null && y.Vendor == null)
                            {
                                return 0;
                            }

                            if (x.Vendor == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.Vendor == null)
                            {
                                return sortFactor;
                            }

                            return x.Vendor.CompareTo(y.Vendor) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_MD5)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.MD5 == null && y.MD5 == null)
                            {
                                return 0;
                            }

                            if (x.MD5 == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.MD5 == null)
                            {
                                return sortFactor;
                            }

                            return x.MD5.CompareTo(y.MD5) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SIZE)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.SizeAsInt == null && y.SizeAsInt == null)
                            {
                                return 0;
                            }

                            if (x.SizeAsInt == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.SizeAsInt == null)
                            {
                                return sortFactor;
                            }

                            // Equal sizes return 0, so List.Sort may leave them in any order.
                            if (x.SizeAsInt == y.SizeAsInt)
                            {
                                return 0;
                            }

                            if (x.SizeAsInt > y.SizeAsInt)
                            {
                                return sortFactor;
                            }
                            else
                            {
                                return -1 * sortFactor;
                            }
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.DateReleased == null && y.DateReleased == null)
                            {
                                return 0;
                            }

                            if (x.DateReleased == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.DateReleased == null)
                            {
                                return sortFactor;
                            }
                            try
                            {
                                // Dates are parsed with the current culture. If either value fails
                                // to parse, the pair counts as equal.
                                DateTime ix = DateTime.Parse(x.DateReleased);
                                DateTime iy = DateTime.Parse(y.DateReleased);

                                return ix.CompareTo(iy) * sortFactor;
                            }
                            catch
                            {
                                return 0;
                            }
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                    {
                        infoItems.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                        {
                            if (x.SilentInstall == null && y.SilentInstall == null)
                            {
                                return 0;
                            }

                            if (x.SilentInstall == null)
                            {
                                return -1 * sortFactor;
                            }

                            if (y.SilentInstall == null)
                            {
                                return sortFactor;
                            }
                            return x.SilentInstall.CompareTo(y.SilentInstall) * sortFactor;
                        });
                    }
                }
            }

            return infoItems;
        }

        /// <summary>
        /// Gets the HTML for the system/platform selections
        /// </summary>
        /// <returns>A left column of system names, and right column of OSes installed on the </returns>
        public string GetSelectedProductsHTML()
        {
            StringBuilder sb = new StringBuilder();
            // Lists each selected product with its selected OSes, one row per product, in saved
            // list order.
            foreach (ProductInfo p in SelectedOnlyUserSavedProductList)
            {
                sb.AppendFormat("<tr valign=top><td>{0}</td>", p.Name);
                sb.AppendLine("<td>");
                foreach (OSInfo os in p.SelectedOSList)
                {
                    sb.AppendFormat("{0}<br/>", os.Name);
                }
                sb.AppendLine("</td></tr>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Generate HTML from the update list collection.
        /// Generates HTML based on current column ordering, and sorts the list
        /// based on the columns sort direction.
        /// </summary>
        /// <param name="orderedColumns">Holds reference to list of DataGrid columns</param>
        /// <param name="sortColumn">Holds reference to the current DataGridColumn, which is selected for sorting</param>
        /// <returns>Returns a list of ExtendedUpdateInfo prepared for reordering</returns>
        public string ResultsInHtml(List<System.Windows.Controls.DataGridColumn> orderedColumns, System.Windows.Controls.DataGridColumn sortColumn)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ExtendedUpdateInfo info in SortUpdatesListPerUI(sortColumn))
            {
                // When the Silent setting is not true, every row is exported. Only in silent mode
                // is the export limited to non-null, selected items.
                if (((info != null) && (info.IsSelected == true)) || (Properties.Settings.Default.Silent != true))
                {
                    AddHtmlDataToStringBuildInColOrder(sb, orderedColumns, info);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Based on orderedColumns and info, generates HTML code for a single SoftPaq item and adds it to StringBuilder
        /// </summary>
        private void AddHtmlDataToStringBuildInColOrder(StringBuilder sb, List<DataGridColumn> orderedColumns, ExtendedUpdateInfo info)
        {
            List<string> fields = new List<string>();
            // Each column branch opens a cell and adds content. The shared closing tag after the
            // branch ends the cell.
            fields.Add("<tr valign=top>");

            //Ordering of orderedColumns is handled in the calling method
            foreach (DataGridColumn col in orderedColumns)
            {
                if (col.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    // Colspan 2 lines up with the spacer header added for this column in HTML
                    // mode. Category, SoftPaq, platforms and OS version use the same pairing.
                    fields.Add("<td colspan=\"2\">");
                    fields.Add(info.Name);
                }
                else if (col.Header is FrameworkElement && ((FrameworkElement)col.Header).Tag is string && (string)((FrameworkElement)col.Header).Tag == Strings.DOWNLOADED)
                {
                    fields.Add("<td>");
                    fields.Add(info.IsDownloaded ? ReportHTML.CHECKMARK : string.Empty);
                }
                else if (col.Header.ToString() == Strings.CATEGORY)
                {
                    fields.Add("<td colspan=\"2\" >");
                    fields.Add(info.Category);
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                {
                    fields.Add("<td>");
                    fields.Add(info.ReleaseType);
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_VERSION)
                {
                    fields.Add("<td>");
                    fields.Add(info.Version);
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                {
                    fields.Add("<td colspan=\"2\">");
                    fields.Add($"<span class=\"softpaqId\"><a href=https://{info.Url}>{info.Id}</a></span>");
                    fields.Add($"[<span class=\"releaseNotes\"><a href=\"https://{info.ReleaseNotesUrl}\" Target=\"_blank\">{Strings.NOTES}</a></span>]");
                    fields.Add($"[<span class=\"cvaField\"><a href=\"https://{info.CvaUrl}\" Target=\"_blank\">{Strings.CVA}</a></span>]");

                    // The Uwp link is added only for items flagged Uwp. Other items get an empty
                    // value so the field count stays the same.
                    if (info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
                    {
                        fields.Add($"[<span class=\"uwpField\"><a href=\"{Solution.UpdateInfo.UwpUrl}\" Target=\"_blank\">{Strings.APP_TYPE_UWP}</a></span>]");
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                    fields.Add("</td>");
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_VENDOR)
                {
                    fields.Add("<td>");
                    fields.Add(info.Vendor);
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_MD5)
                {
                    fields.Add("<td>");
                    fields.Add(info.MD5);
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_SIZE)
                {
                    fields.Add("<td>");
                    if (info.SizeAsInt != null)
                    {
                        fields.Add(Utilities.IntBytesToMBString(info.SizeAsInt.Value));
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                {
                    fields.Add("<td>");
                    fields.Add(info.DateReleased);
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                {
                    fields.Add("<td>");
                    fields.Add(info.SilentInstall);
                }
                else if (col.Header.ToString() == Strings.SYSTEM_ID)
                {
                    fields.Add("<td>");
                    string strSysIds = Utilities.StringListToString(info.SupportedSystemIds, false);
                    fields.Add(strSysIds);
                }
                else if (col.Header.ToString() == Strings.SUPPORTED_PLATFORMS)
                {
                    fields.Add("<td colspan=\"2\" >");
                    foreach (string platform in info.SupportedProducts)
                    {
                        fields.Add(string.Format("{0}<br/>", platform));
                    }
                }
                else if (col.Header.ToString() == Strings.OS_VERSION)
                {
                    fields.Add("<td colspan=\"2\">");
                    foreach (OSInfo os in info.SupportedOSList)
                    {
                        fields.Add(string.Format("{0}<br/>", os.Name));
                    }
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_INSTALL_NOTES)
                {
                    if (info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
                    {
                        fields.Add($"<td><a href={Solution.UpdateInfo.UwpUrl}>{Strings.INSTALL_NOTES_UWP}</a>");
                    }
                    else
                    {
                        fields.Add("<td>");
                        fields.Add(string.Empty);
                    }
                    fields.Add("</td>");
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_INSTALL_TYPE_SUPPORTED)
                {
                    // Writes a centered cell with the text for the install types the item
                    // supports.
                    string installIxt = GetInstallTypeText(info);
                    fields.Add("<td style=\"text-align:center\">" + installIxt);
                }
                else if (col.Header.ToString() == Strings.LIST_HDR_DESCRIPTION)
                {
                    fields.Add("<td>");
                    fields.Add(info.Description);
                }
                fields.Add("</td>");
            }
            fields.Add("</tr>");

            // A prerequisites row is added below the item only when it has dependencies and the
            // prerequisites row is visible. The cell spans the table using the ordered column
            // count.
            if (info.Dependencies != null && info.Dependencies.Length > 0 && RowPrerequisitesVisibility == Visibility.Visible)
            {
                fields.Add($"<tr><td colspan=\"{orderedColumns.Count() + 6}\">");
                fields.Add($"<strong>{Strings.LIST_HDR_PREREQUISITES}</strong><br/>");
                foreach (IComponentDependency d in info.Dependencies)
                {
                    fields.Add($"{d.DisplayName}<br/>");
                }
                fields.Add("</td></tr>");
            }

            // The advisories row follows the same rule, listing each advisory's full title.
            if (info.Advisories != null && info.Advisories.Length > 0 && RowAdvisoriesVisibility == Visibility.Visible)
            {
                fields.Add($"<tr><td colspan=\"{orderedColumns.Count() + 6}\">");
                fields.Add($"<strong>{Strings.ADVISORIES}</strong><br/>");
                foreach (CDSPlusDoc c in info.Advisories)
                {
                    fields.Add($"{c.FullTitle}<br/>");
                }
                fields.Add("</td></tr>");
            }

            // No separator is used, because the fields are already HTML fragments.
            sb.AppendLine(string.Join("", fields));
            fields.Clear();
        }

        /// <summary>
        /// Loads the persisted user selected product list
        /// </summary>
        private void InitializeUserSavedProductList()
        {
            // The first load creates the collection with the selection command and attaches the
            // change handler through the setter. Later loads clear it in place, so the handler
            // stays attached.
            if (userSavedProductList == null)
            {
                UserSavedProductList = new ProductInfoCollection(OnProductInfoSelectedCommand);
            }
            else
            {
                UserSavedProductList.Clear();
            }

            // A saved list in settings takes priority. Without one, the list is built from the
            // editable product list.
            if (Properties.Settings.Default.MyProductsList != null)
            {
                UserSavedProductList.DeserializeItems(null, false);
            }
            else
            {
                var editModel = viewModelLocator.EditMyProductsViewModel;
                int maximumOSOption = OSListToStringConverter.MaxOSNameWidth;
                ProductInfo[] infoCollection;
                // The lock guards only the copy to an array. The loop below then works on that
                // snapshot without holding the lock.
                lock (EditMyProductsViewModel.EditableProductListLock)
                {
                    infoCollection = editModel.EditableMyProductsList.ToArray();
                }

                foreach (ProductInfo oneProduct in infoCollection)
                {
                    // Clones, so selecting here does not change the editable list. Every product
                    // and every OS starts selected.
                    ProductInfo p = oneProduct.Clone();
                    p.IsSelected = true;
                    foreach (OSInfo os in p.OSList)
                    {
                        os.IsSelected = true;

                        // Tracks the longest OS name. Example: a starting width of 20 and a
                        // longest name of 27 sets the width to 27.
                        if (os.Name.Length > maximumOSOption)
                        {
                            maximumOSOption = os.Name.Length;
                        }
                    }
                    UserSavedProductList.Add(p);
                }
                // Need this parameter to adjust column width of OS list
                OSListToStringConverter.MaxOSNameWidth = maximumOSOption;
            }

            // Assigning null raises every dependent property, and the next read of UpdatesList
            // returns a new empty collection.
            UpdatesList = null;
            ResetTabs();

            // Raised after the load so every bound state reflects the newly loaded list.
            RaisePropertyChanged(() => UserSavedProductListHasSelectedItems);
            RaisePropertyChanged(() => AnalyzeToolTip);
            RaisePropertyChanged(() => SelectedOnlyUserSavedProductList);
            RaisePropertyChanged(() => EditButtonLabel);
            RaisePropertyChanged(() => UserSavedProductList);
            RaisePropertyChanged(() => UserSavedProductListSelectionState);
        }

        public void SelectAllUserSavedProductList(bool select = true)
        {
            if (UserSavedProductList != null)
            {
                // Set all items to be checked or unchecked.
                foreach (ProductInfo productinfo in UserSavedProductList)
                {
                    // Sets only the product flags and leaves each OS's IsSelected unchanged.
                    productinfo.IsSelected = select;
                }
                RaisePropertyChanged(() => UserSavedProductList);
                RaisePropertyChanged(() => UserSavedProductListHasSelectedItems);
                RaisePropertyChanged(() => UserSavedProductListSelectionState);
            }

            //Clear multiselect grid
            Messenger.Default.Send(new NotificationMessage("SdmClearSelectionComponentMultiSelect"), "SdmClearSelectionComponentMultiSelect");
        }

        /// <summary>
        /// Any add, remove or reset of saved products clears the multi-select grid.
        /// </summary>
        private void UserSavedProductList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            //Clear multiselect grid
            Messenger.Default.Send(new NotificationMessage("SdmClearSelectionComponentMultiSelect"), "SdmClearSelectionComponentMultiSelect");
        }
        #endregion

        #region "Event handling"

        /// <summary>
        /// Updates the download state after the solutions are downloaded and move to hash name folder areas
        /// </summary>
        /// <param name="downloadedRecommendations">list of recommendations</param>
        /// <param name="downloadFolder">folder to download targets</param>
        /// <param name="isDownloadAndExtract">to unzip the downloads</param>
        public void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            // Marks every update whose ID matches a downloaded recommendation, ignoring case.
            // Unlike the recommendation merge, no hash is checked here.
            foreach (Recommendation recommendation in downloadedRecommendations)
            {
                IEnumerable<ExtendedUpdateInfo> softPaqUpdates = from ExtendedUpdateInfo i in UpdatesList
                                                                 where i.Id.Equals(recommendation.SolutionUriText, StringComparison.CurrentCultureIgnoreCase)
                                                                 select i;

                if (softPaqUpdates != null)
                {
                    foreach (ExtendedUpdateInfo softPaqUpdate in softPaqUpdates)
                    {
                        softPaqUpdate.IsDownloaded = true;
                    }
                }

                // Raised once for each downloaded recommendation.
                RaisePropertyChanged(() => UpdatesList);
            }
        }
        #endregion

        /// <summary>
        /// Builds the driver pack folder name for the given folder name
        /// </summary>
        public string DownloadFolderFormat(string folderName)
        {
            // Example: folderName "X" gives the driver pack folder string followed by "_X".
            return string.Format("{0}_{1}", Strings.SDM_DRIVER_PACK_FOLDER, folderName);
        }

        #region Private variables

        private bool isInitialized;
        /// <summary>
        /// The starting value uses My Documents. Initialize replaces it with the shell download
        /// folder.
        /// </summary>
        internal static string DefaultDownloadFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "HPIA");
        private ProductInfoCollection userSavedProductList = null;

        // Commands
        private RelayCommand<ProductInfo> onProductInfoSelectedCommand = null;
        private RelayCommand onEditMyProductsListCommand = null;
        private RelayCommand onAnalyzeCommand = null;
        private RelayCommand onSelectColumnHeaderCommand = null;
        private RelayCommand<bool> onSelectAllToggleCommand = null;
        private RelayCommand<string> onRadioButtonUpdateFilterCommand = null;
        private RelayCommand onUpdateListItemSelectionChangeCommand = null;
        private RelayCommand<string> onSearchUpdateFilterCommand = null;
        private RelayCommand<System.Windows.Controls.DataGrid> onSaveAsCSVCommand = null;

        //Visibility variables for result list ManageTab
        private Visibility colDownloadedVisibility = Visibility.Visible;
        private Visibility colCategoryVisibility = Visibility.Visible;
        private Visibility colVersionVisibility = Visibility.Visible;
        private Visibility colVendorVisibility = Visibility.Visible;
        private Visibility colReleaseTypeVisibility = Visibility.Visible;
        private Visibility colMD5Visibility = Visibility.Visible;
        private Visibility colSizeVisibility = Visibility.Visible;
        private Visibility colReleaseDateVisibility = Visibility.Visible;
        private Visibility colInstallCmdVisibility = Visibility.Visible;
        private Visibility colSupportedSystemsVisibility = Visibility.Visible;
        private Visibility colSupportedProductsVisibility = Visibility.Visible;
        private Visibility colSupportedOSVisibility = Visibility.Visible;
        private Visibility colInstallationNotesVisibility = Visibility.Visible;
        private Visibility colDescriptionVisibility = Visibility.Visible;
        private Visibility rowAdvisoriesVisibility = Visibility.Visible;
        private Visibility rowPrerequisitesVisibility = Visibility.Visible;

        /// <summary>
        /// Replaced, with the old one disposed, on each analysis. GetReferenceFiles runs through
        /// it.
        /// </summary>
        private ReferenceFileRequestList referenceFileRequests;
        private ObservableCollection<SolutionSoftpaq> softPaqSolutionsList = null;
        public List<ExtendedRecommendations> RecommendationsList = null;
        private ObservableCollection<ExtendedUpdateInfo> updatesList = null;
        private ObservableCollection<string> listSoftPaqGroupNames = null;
        private string softpaqGroupName = null;
        private bool? areAllSoftpaqsSelected = null;
        /// <summary>
        /// Set to Latest in the constructor and changed only by the radio button command.
        /// </summary>
        private UpdatesListCollectionViewFilterType updatesListCollectionViewFilter;
        private string searchFilter;

        //Consts seen on xaml markup
        public const string UPDATE_LIST_TAG_LATEST = "Latest";
        public const string UPDATE_LIST_TAG_ALL = "All";

        // Tabs
        private SummaryBaseViewModel _summaryViewModel;
        private RecommendationsDownloadSoftpaqsViewModel _recommendationsViewModel;
        private AdvisoriesViewModel _advisoriesViewModel;

        /// <summary>
        /// Only Latest changes which updates are shown. All and DPBCompliant both show the full
        /// list.
        /// </summary>
        public enum UpdatesListCollectionViewFilterType
        {
            All,
            Latest,
            DPBCompliant,
        }
        /// <summary>
        /// Sent once for each reference request during analysis. Document may be null when nothing
        /// came back for that request.
        /// </summary>
        public class DownloadCompletedMsg
        {
            public ReferenceFileRequest Request { get; }
            public XmlDocument Document { get; }
            public bool IsLast { get; }
            public bool IsFirst { get; }
            public DownloadCompletedMsg(ReferenceFileRequest request, XmlDocument document, bool isFirst, bool isLast)
            {
                this.Request = request;
                this.Document = document;
                this.IsFirst = isFirst;
                this.IsLast = isLast;
            }
        }
        #endregion

        /// <summary>
        /// Selects the updates that match the command line options
        /// </summary>
        public void SelectRecommendationsBasedOnCommandLine()
        {
            // Works on the items the view currently shows, after the filter and search. An update
            // can be selected only when it matches a requested release type and install type, and
            // in SelectUpdate mode it must also not be downloaded and have an earlier version that
            // is downloaded.
            foreach (var item in new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)UpdatesListCollectionView.SourceCollection))
            {
                // Items outside the view keep their old selection. Example: in SelectUpdate mode,
                // a routine update with Routine requested is selected only if IsSupersede returns
                // true and it is not downloaded.
                item.IsSelected = DoesItemMatchAppParamReleaseType(item) &&
                    DoesItemMatchAppParamInstallType(item) &&
                    (AppParam.SoftpaqDownloadMode != AppParam.DownloadSoftpaqMode.SelectUpdate || !(item.IsDownloaded) && IsSupersede(item));
            }
        }

        private bool DoesItemMatchAppParamReleaseType(ExtendedUpdateInfo item)
        {
            // Release type matching is a lower-case substring test. When none of the three options
            // is requested, every item returns false.
            if ((AppParam.Selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Critical) && item.ReleaseType.ToLower().Contains("critical")) ||
                            (AppParam.Selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Recommended) && item.ReleaseType.ToLower().Contains("recommend")) ||
                          (AppParam.Selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Routine) && item.ReleaseType.ToLower().Contains("routine")))
            {
                return true;
            }

            return false;
        }

        private bool DoesItemMatchAppParamInstallType(ExtendedUpdateInfo item)
        {
            // No install types, or All among them, accept every item. Otherwise the item needs
            // true (substring, lower case) in the flag for at least one requested type.
            return AppParam.InstallTypes.Length == 0 || AppParam.InstallTypes.Contains(AppParam.InstallType.All) ||
                (AppParam.InstallTypes.Contains(AppParam.InstallType.AutoInstallable) && item.SSMCompliant.ToLower().Contains("true") ||
                AppParam.InstallTypes.Contains(AppParam.InstallType.InfInstallable) && item.DPBCompliant.ToLower().Contains("true"));
        }

        private static string GetInstallTypeText(ExtendedUpdateInfo info)
        {
            string installIxt = string.Empty;
            // Returns an empty string when the URL or the ID is missing. Otherwise both flags true
            // give BOTH, only the first gives INF, only the second gives SILENT, and neither gives
            // NONE.
            if (!string.IsNullOrEmpty(info.Url) && !string.IsNullOrEmpty(info.Id))
            {
                if (info.DPBCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    installIxt = info.SSMCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? Strings.INSTALL_TYPE_BOTH : Strings.INSTALL_TYPE_INF;
                }
                else if (info.SSMCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    installIxt = Strings.INSTALL_TYPE_SILENT;
                }
                else
                {
                    installIxt = Strings.INSTALL_TYPE_NONE;
                }
            }

            return installIxt;
        }
    }
}
