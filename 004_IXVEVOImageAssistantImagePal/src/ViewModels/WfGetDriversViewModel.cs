/*
 * Drives the driver-pack screen: the user picks a product and an OS, and Analyze builds one
 * reference-file request per system ID of that product. The XML that comes back is turned into a
 * sorted, deduplicated UpdatesList, and a DriverPackDoAnalysisMessage is broadcast. The update
 * grid reads UpdatesList only through GetFilteredUpdatesList, which applies the Latest/All radio
 * filter and the text search; DownloadRequestList, the Download button label and the Select All
 * state all derive from that same filtered view. Changing SelectedProduct or SelectedOS clears the
 * updates, notifies listeners through the messenger and resets the Summary, Recommendations and
 * Advisories tabs. AddRecommendationsToUpdatesList later merges recommendations into matching
 * rows, Solutions_Downloaded packs downloads into a CAB, WIM or ZIP, and the CSV and HTML exports
 * follow the grid's visible column order and current sort column.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// The primary view model for the Get Driver Pack workflow presenter - WfCreateDriverPack.xaml
    /// </summary>
    public class WfGetDriversViewModel : ProductListSearchViewModel
    {
        #region Properties
        /// <summary>
        /// Timestamp format passed to DateTime.ToString inside Solutions_Downloaded.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-mm-dd_hh-mm-ss";

        /// <summary>
        /// Backing field for SelectedProduct. ExecuteOnClearOSFilterCommand writes it directly so
        /// that the setter's messages, list clearing and tab reset are not triggered one by one.
        /// </summary>
        private ProductInfo selectedProduct;

        /// <summary>
        /// Backing field for SelectedOS, written directly by ExecuteOnClearOSFilterCommand for the
        /// same reason as selectedProduct.
        /// </summary>
        private OSInfo selectedOS;

        /// <summary>
        /// Requests built by the most recent Analyze. The previous instance is disposed and
        /// replaced on each Analyze, and the same instance travels in DriverPackDoAnalysisMessage,
        /// so receivers hold the list from the latest run.
        /// </summary>
        private ReferenceFileRequestList referenceFileRequests;

        public List<ExtendedRecommendations> RecommendationsList;

        /// <summary>
        /// The shared Summary, Recommendations and Advisories view models, captured from the
        /// locator when this view model is constructed.
        /// </summary>
        private SummaryBaseViewModel _summaryViewModel;

        private RecommendationsGetDriversViewModel _recommendationsViewModel;

        private AdvisoriesViewModel _advisoriesViewModel;

        /// <summary>
        /// Prefixes the driver-pack folder resource text to the given name with an underscore. For
        /// example, "X" becomes "&lt;SDM_DRIVER_PACK_FOLDER&gt;_X".
        /// </summary>
        public string DownloadFolderFormat(string folderName)
        {
            return string.Format("{0}_{1}", Resources.Strings.SDM_DRIVER_PACK_FOLDER, folderName);
        }
        /// <summary>
        /// Bitness string handed to DriverPackBuild in Solutions_Downloaded. It is never set in
        /// this class.
        /// </summary>
        public string ActiveOSBitness
        {
            get; set;
        }

        public string ActiveSystemID
        {
            get; set;
        }

        /// <summary>
        /// Set to false by both selection setters, by Initialize and by Analyze; nothing in this
        /// class sets it to true.
        /// </summary>
        public bool ResetOnTabSwitch
        {
            get; set;
        }

        /// <summary>
        /// The selected product list item in the top datagrid on the UI.
        /// </summary>
        public ProductInfo SelectedProduct
        {
            get => selectedProduct;
            // Order matters here: the field is stored first, because SyncSelectedProductAndOS, the
            // OS filter and the notifications all read SelectedProduct.
            set
            {
                selectedProduct = value;
                if (selectedProduct != null)
                {
                    // Mirrors the chosen product's name into the product search text. A null
                    // product leaves the search text untouched.
                    ProductSearchString = selectedProduct.Name;
                }
                // Marks the matching OS inside the product's OSList, or clears the updates list
                // and advisories when the product or the OS is null.
                SyncSelectedProductAndOS();
                // Reassigns the OS view's filter so the OS grid narrows to the new product's
                // operating systems, unless search results are present.
                ChangeContextualFilter();
                ResetOnTabSwitch = false;

                // Tokened message so that listeners clear their component multi-selection for the
                // new context.
                Messenger.Default.Send(
                    new NotificationMessage("GetDriverClearSelectComponentMultiSelect")
                    , "GetDriverClearSelectComponentMultiSelect");

                // Clear the Software Update List
                UpdatesList = new ObservableCollection<ExtendedUpdateInfo>();
                // Re-raised because the OS list's contents depend on SelectedProduct through the
                // filter delegate.
                RaisePropertyChanged(nameof(ContextualOSList));
                RaisePropertyChanged(nameof(SelectedProduct));
                // Returns the Summary, Recommendations and Advisories tabs to their initial state,
                // since results from the old product are no longer valid.
                ResetTabs();
            }
        }

        /// <summary>
        /// Current selected OS item in the bottom datagrid on the UI.
        /// </summary>
        public OSInfo SelectedOS
        {
            get => selectedOS;
            // Unlike SelectedProduct, this setter leaves the contextual OS filter alone, because
            // that filter depends only on the product and the search results.
            set
            {
                selectedOS = value;
                SyncSelectedProductAndOS();
                ResetOnTabSwitch = false;

                RaisePropertyChanged(nameof(SelectedOS));

                Messenger.Default.Send(
                    new NotificationMessage("GetDriverClearSelectComponentMultiSelect")
                    , "GetDriverClearSelectComponentMultiSelect");

                // Clear the Software Update List
                UpdatesList = new ObservableCollection<ExtendedUpdateInfo>();
                ResetTabs();
            }
        }

        /// <summary>
        /// -1 means no OS row is selected. Set raises PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        private int _selectedOsIndex = -1;

        public int SelectedOSIndex
        {
            get => _selectedOsIndex;
            set => Set(() => SelectedOSIndex, ref _selectedOsIndex, value);
        }

        /// <summary>
        /// Set in Solutions_Downloaded as the driver-pack name followed by a parenthesised
        /// timestamp. It is also used as the archive file name.
        /// </summary>
        public string ArchiveBaseName { get; set; }

        /// <summary>
        /// Tri-state Select All value: true when every filtered row is selected, false when none
        /// are, and null when only some are.
        /// </summary>
        private System.Nullable<bool> areAllSoftpaqsSelected = false;

        /// <summary>
        /// Becomes Visible after Analyze completes.
        /// </summary>
        private Visibility collapsedMessageVisibility = Visibility.Collapsed;

        private ListCollectionView contextualOSList;

        /// <summary>
        /// Built on first read, so bindings never see null. InitializeContextualOSList replaces it
        /// whenever the supported product list is reinitialised.
        /// </summary>
        public ListCollectionView ContextualOSList
        {
            get
            {
                if (contextualOSList == null)
                {
                    InitializeContextualOSList();
                }
                return contextualOSList;
            }
            set
            {
                contextualOSList = value;
                RaisePropertyChanged(nameof(ContextualOSList));
            }
        }

        protected string softpaqSearchString = string.Empty;

        /// <summary>
        /// Hides the base class's property of the same name. GetFilteredUpdatesList reads this
        /// backing field, so a search typed here affects only this view model's update grid.
        /// </summary>
        public new string SoftpaqSearchString
        {
            get => softpaqSearchString;
            set
            {
                softpaqSearchString = value;
                RaisePropertyChanged(nameof(SoftpaqSearchString));
            }
        }

        private ObservableCollection<ExtendedUpdateInfo> updatesList;

        /// <summary>
        /// The getter never returns null: it creates an empty collection on demand. Assigning null,
        /// as ResetUpdateListAndAdvisories does, therefore amounts to an empty list on the next
        /// read. The setter also raises every computed property that is derived from the list.
        /// </summary>
        public ObservableCollection<ExtendedUpdateInfo> UpdatesList
        {
            get => updatesList ?? (updatesList = new ObservableCollection<ExtendedUpdateInfo>());
            set
            {
                updatesList = value;
                RaisePropertyChanged(nameof(UpdatesList));
                RaisePropertyChanged("LatestUpdatesList");
                RaisePropertyChanged("DriverUpdatesList");
                RaisePropertyChanged(nameof(UpdatesListCollectionView));
                RaisePropertyChanged(nameof(DownloadRequestList));
                RaisePropertyChanged(nameof(DownloadButtonLabel));
            }
        }

        /// <summary>
        /// Current Latest/All filter mode, reusing the enum from WfDownloadSoftpaqsViewModel. It
        /// defaults to Latest, so only drivers flagged IsLatest are shown at first.
        /// </summary>
        private WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest;

        /// <summary>
        /// Every read builds a new ListCollectionView over a fresh List snapshot of the filtered
        /// rows. Raising this property is therefore how the grid picks up filter, search or list
        /// changes, and edits made to a returned view never reach UpdatesList.
        /// </summary>
        public ListCollectionView UpdatesListCollectionView
        {
            get
            {
                return new ListCollectionView(new List<ExtendedUpdateInfo>(GetFilteredUpdatesList()));
            }
            set
            {
                // Checks the field rather than the property, so the setter does nothing if the
                // list was never created. Items that are not ExtendedUpdateInfo are dropped during
                // the copy.
                if (updatesList != null)
                {
                    updatesList.Clear();
                    foreach (object o in value)
                    {
                        if (o is ExtendedUpdateInfo info)
                        {
                            updatesList.Add(info);
                        }
                    }
                    RaisePropertyChanged(nameof(UpdatesList));
                    RaisePropertyChanged(nameof(UpdatesListCollectionView));
                    RaisePropertyChanged(nameof(DownloadRequestList));
                    RaisePropertyChanged(nameof(DownloadButtonLabel));
                }
            }
        }

        /// <summary>
        /// Recomputed on every read: these are the selected rows among the currently filtered ones.
        /// A row that is selected but hidden by the filter or the search is not counted and not
        /// downloaded.
        /// </summary>
        public List<ExtendedUpdateInfo> DownloadRequestList
        {
            get
            {
                return new List<ExtendedUpdateInfo>(GetFilteredUpdatesList().Where(i => i.IsSelected));
            }
        }

        /// <summary>
        /// Applies selected filter and returns the filtered version of UpdatesList
        /// </summary>
        /// <returns>IEnumerable over a filtered version of UpdatesList</returns>
        private IEnumerable<ExtendedUpdateInfo> GetFilteredUpdatesList()
        {
            // Only rows with IsDriver set ever pass. Latest mode also requires IsLatest, while All
            // accepts every driver.
            IEnumerable<ExtendedUpdateInfo> enumerable;
            if (updatesListCollectionViewFilter == WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest)
            {
                enumerable = UpdatesList.Where(i => i.IsDriver && i.IsLatest);
            }
            else
            {
                enumerable = UpdatesList.Where(i => i.IsDriver);
            }

            if (enumerable != null && !string.IsNullOrEmpty(SoftpaqSearchString))
            {
                // Case-insensitive substring match across several fields. A null field makes its
                // null-conditional comparison false instead of throwing. For example, the search
                // text "audio" keeps a row whose Category is "Audio" even if its Name has no
                // match. The query is lazy, so it uses the search text current at enumeration
                // time.
                enumerable = enumerable.Where(x => x.Name?.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    x.Category?.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    x.ReleaseType?.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    x.Vendor?.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    x.Version?.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    x.Id?.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    (x.SupportedProducts != null && x.SupportedProducts.Find(y => y?.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0) != null));
            }

            return enumerable;
        }

        public string DownloadButtonLabel
        {
            get
            {
                // For example, 3 selected visible rows produce "<DOWNLOAD> (3)". With none
                // selected, the plain label is shown.
                int count = DownloadRequestList.Count();
                if (count == 0)
                {
                    return Resources.Strings.DOWNLOAD;
                }
                return $"{Resources.Strings.DOWNLOAD} ({count})";
            }
        }

        public bool IsReadyToAnalyze
        {
            // Raised from SyncSelectedProductAndOS, which runs after either selection changes.
            get => (selectedOS != null) && (SelectedProduct != null);
        }

        public System.Nullable<bool> AreAllSoftpaqsSelected
        {
            get => areAllSoftpaqsSelected;
            set
            {
                areAllSoftpaqsSelected = value;
                RaisePropertyChanged(nameof(AreAllSoftpaqsSelected));
            }
        }

        public Visibility CollapsedMessageVisibility
        {
            get => collapsedMessageVisibility;
            set
            {
                collapsedMessageVisibility = value;
                RaisePropertyChanged(nameof(CollapsedMessageVisibility));
            }
        }

        private Visibility stepVisibility;

        public Visibility StepVisibility
        {
            get => stepVisibility;
            set
            {
                stepVisibility = value;
                RaisePropertyChanged(nameof(StepVisibility));
            }
        }

        private Visibility _latestLegendVisibility = Visibility.Hidden;

        /// <summary>
        /// Hidden in Latest mode and visible in All mode; see
        /// ExecuteOnRadioButtonUpdateFilterCommand.
        /// </summary>
        public Visibility LatestLegendVisibility
        {
            get => _latestLegendVisibility;
            set => Set(() => LatestLegendVisibility, ref _latestLegendVisibility, value);
        }

        #endregion Properties

        #region Commands

        private RelayCommand onAnalyzeCommand;

        public RelayCommand OnAnalyzeCommand
        {
            // Each command is created lazily on first read, and the same instance is returned
            // afterwards, so bindings keep a stable reference.
            get => onAnalyzeCommand ?? (onAnalyzeCommand = new RelayCommand(() => ExecuteOnAnalyzeCommand()));
        }

        private RelayCommand onSelectColumnHeaderCommand;

        public RelayCommand SelectColumnHeadersCommand
        {
            // Delegates entirely to the shared column-header chooser in Utilities.
            get => onSelectColumnHeaderCommand ?? (onSelectColumnHeaderCommand = new RelayCommand(() => Utilities.ExecuteOnSelectColumnHeadersCommand()));
        }

        private RelayCommand onUpdateListItemSelectionChangeCommand;

        /// <summary>
        /// Handles the state of the 'Select All' checkbox when individual items are checked or unchecked.
        /// </summary>
        public RelayCommand UpdateListItemSelectionChangeCommand
        {
            get => onUpdateListItemSelectionChangeCommand ?? (onUpdateListItemSelectionChangeCommand = new RelayCommand(() => ExecuteOnUpdateListItemSelectionChangeCommand()));
        }

        private RelayCommand<bool> onSelectAllToggleCommand;

        /// <summary>
        /// Handles the state of all individual item checkboxes when the 'Select All' checkbox is checked or unchecked.
        /// </summary>
        public RelayCommand<bool> OnSelectAllToggleCommand
        {
            get => onSelectAllToggleCommand ?? (onSelectAllToggleCommand = new RelayCommand<bool>(isChecked => ExecuteOnSelectAllToggleCommand(isChecked)));
        }

        private RelayCommand<string> onSearchUpdateFilterCommand;

        public RelayCommand<string> SearchUpdateListFilterCommand
        {
            get => onSearchUpdateFilterCommand ?? (onSearchUpdateFilterCommand = new RelayCommand<string>(str => ExecuteSearchSoftpaqListCommand(str)));
        }

        private RelayCommand<string> onRadioButtonUpdateFilterCommand;

        public RelayCommand<string> RadioButtonUpdateFilterCommand
        {
            get => onRadioButtonUpdateFilterCommand ?? (onRadioButtonUpdateFilterCommand = new RelayCommand<string>(tag => ExecuteOnRadioButtonUpdateFilterCommand(tag)));
        }

        private RelayCommand<DataGrid> onSaveAsCSVCommand;

        /// <summary>
        /// Saves the results of the analysis to a datagrid.
        /// </summary>
        public RelayCommand<DataGrid> SaveAsCSVCommand
        {
            // The DataGrid itself is passed as the parameter so that the export can read its live
            // column order, visibility and sort state.
            get => onSaveAsCSVCommand ?? (onSaveAsCSVCommand = new RelayCommand<DataGrid>(dg => ExecuteOnSaveAsCSVCommand(dg)));
        }

        private RelayCommand onOsDropDownOpenedCommand;

        public RelayCommand OsDropDownOpenedCommand
        {
            // Opening the OS drop-down is one trigger for fetching the supported platform list
            // when it is still empty.
            get => onOsDropDownOpenedCommand ?? (onOsDropDownOpenedCommand = new RelayCommand(() => CheckSupportedPlatformList()));
        }

        /// <summary>
        /// Requests a download of the supported platforms only when the product list is empty or
        /// null, and either repository mode is on or the recommendation download service reports
        /// that it can download. It is also called before every product search.
        /// </summary>
        void CheckSupportedPlatformList()
        {
            //Download SupportedPlatoforms.xml if this file is not present.
            if ((this.SupportedProductList == null || this.SupportedProductList.Count < 1) &&
                (
                    Settings.Default.UseRepository ||
                    WfBaseViewModel.Locator.RecommendationsGetDrivers.DownloadSolutionSrv.CanDownload()
                )
            )
            {
                WfBaseViewModel.Locator.SupportedPlatforms.Service.Download(false);
            }
        }
        #endregion



        /// <summary>
        /// Hooks up OS list changes and the product search results event so that the OS view gets
        /// re-raised, caches the locator view models, and listens for the reinitialised product
        /// list.
        /// </summary>
        public WfGetDriversViewModel()
        {
            // Both handlers only re-raise ContextualOSList so that bindings refresh it. The
            // finalizer removes them again.
            SupportedOSList.CollectionChanged += new NotifyCollectionChangedEventHandler(SupportedOSList_CollectionChanged);
            ProductListSearchViewModel.SearchResultsChanged += TabMainDriverPackViewModel_SearchResultsChanged;
            _summaryViewModel = WfBaseViewModel.Locator.SummaryGetDrivers;
            _recommendationsViewModel = WfBaseViewModel.Locator.RecommendationsGetDrivers;
            _advisoriesViewModel = WfBaseViewModel.Locator.GetDriversAdvisories;


            // The tokened message is sent when the supported product list has been reloaded; the
            // OS view is then rebuilt around the new data.
            Messenger.Default.Register<NotificationMessage>(this, "InitSupportedProductListDone", OnTMDSupportedProductListInitialized);
            // Guarantees that Settings.Default.ManageUpdate is not null for code that reads it
            // later.
            if (Settings.Default.ManageUpdate == null)
            {
                Settings.Default.ManageUpdate = new ManageUpdateSettings();
            }
        }

        /// <summary>
        /// The supported list is checked first, so that a search can trigger the platform download.
        /// When the text is unchanged, the current selection is kept.
        /// </summary>
        protected override void OnSearchTextCommand(string s)
        {
            CheckSupportedPlatformList();
            if (this.ProductSearchString != s)
            {
                base.OnSearchTextCommand(s);
                // Assigning through the property runs the full setter, so the updates list is
                // cleared and the tabs are reset along with the selection.
                SelectedProduct = null; // We don't want false matches here
            }
        }

        /// <summary>
        /// Called when the Settings dialog has asked to reload the supported product list
        /// </summary>
        /// <param name="obj"></param>
        private void OnTMDSupportedProductListInitialized(NotificationMessage obj)
        {
            // Dispatcher.CurrentDispatcher is the calling thread's dispatcher. Collection views
            // are dispatcher-bound objects, so when this runs off the UI thread the rebuild is
            // posted asynchronously to the UI dispatcher and the method returns at once.
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                Application.Current.Dispatcher.BeginInvoke(
                (Action)delegate
                {
                    InitializeContextualOSList();
                }
                );
                return;
            }

            InitializeContextualOSList();
        }

        private void TabMainDriverPackViewModel_SearchResultsChanged()
        {
            RaisePropertyChanged(nameof(ContextualOSList));
        }

        /// <summary>
        /// Detaches the two handlers added in the constructor. Removal with a newly created
        /// delegate works because delegates compare equal by target and method.
        /// </summary>
        ~WfGetDriversViewModel()
        {
            SupportedOSList.CollectionChanged -= new NotifyCollectionChangedEventHandler(SupportedOSList_CollectionChanged);
            ProductListSearchViewModel.SearchResultsChanged -= TabMainDriverPackViewModel_SearchResultsChanged;
        }

        private void SupportedOSList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(ContextualOSList));
        }

        #region Methods
        /// <summary>
        /// Clears both selections and the updates list after the base initialisation, leaving the
        /// screen in its starting state.
        /// </summary>
        public void Initialize()
        {
            base.Initialize();
            ResetOnTabSwitch = false;
            ExecuteOnClearOSFilterCommand();
        }

        /// <summary>
        /// Setting null here leaves UpdatesList empty on the next read, because the getter
        /// recreates it. The untokened message tells listeners to clear the driver-pack advisories.
        /// </summary>
        private void ResetUpdateListAndAdvisories()
        {
            UpdatesList = null;
            Messenger.Default.Send(new NotificationMessage("ClearCreateDriverPackAdvisories"));
        }

        /// <summary>
        /// Wraps SupportedOSList in a new view sorted by SupportedOSID descending, so the highest
        /// IDs come first, and then applies the contextual filter. Going through the property
        /// setter raises the change notification.
        /// </summary>
        private void InitializeContextualOSList()
        {
            ContextualOSList = new ListCollectionView(SupportedOSList);
            ContextualOSList.SortDescriptions.Add(new SortDescription(nameof(OSInfo.SupportedOSID), ListSortDirection.Descending));
            ChangeContextualFilter();
        }

        /// <summary>
        /// Assigning Filter makes the view re-evaluate every item. The delegate reads
        /// SearchResultsList and SelectedProduct at evaluation time, not at assignment time.
        /// </summary>
        private void ChangeContextualFilter()
        {
            // null or matching filter
            ContextualOSList.Filter = delegate (object o)
            {
                OSInfo os = o as OSInfo;
                // Search results take precedence over the selected product. For example, with two
                // products found that support IDs {1,2} and {2,3}, OS 3 is shown and OS 4 is
                // hidden.
                if (SearchResultsList.Count > 0 && os != null) return SearchResultsList.Any(p => p.OSList.Any(osItem => osItem.SupportedOSID == os.SupportedOSID));
                // With no search results and no product selected, every OS is shown. Non-OSInfo
                // items are rejected on the next line.
                if (SelectedProduct == null) return true;
                if (os == null) return false;
                return SelectedProduct.OSList.Any(osInfo => osInfo.SupportedOSID == os.SupportedOSID);
            };
        }

        /// <summary>
        /// Always passes true to the base method, whatever the caller supplied. The fields are
        /// cleared directly before syncing, so SyncSelectedProductAndOS takes its null branch and
        /// empties the updates list.
        /// </summary>
        public override void ExecuteOnClearOSFilterCommand(bool raiseSelectedOsFilterPropertyChanged = false)
        {
            base.ExecuteOnClearOSFilterCommand(true);
            _selectedOsIndex = -1;
            selectedOS = null;
            selectedProduct = null;
            SyncSelectedProductAndOS();
            ChangeContextualFilter();
            ResetUpdateListAndAdvisories();
            ResetTabs();
        }
        /// <summary>
        /// True only in All mode; Latest returns false.
        /// </summary>
        public bool IsUpdateListTagAll() => updatesListCollectionViewFilter == WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.All;

        /// <summary>
        /// Sync the IsSelected state of items between SelectedProduct.OSList and SelectedOS based
        /// off of the SupportedOSID of SelectedOs and also raise the SelectedProduct and IsReadyToAnalyze
        /// PropertyChanged event on this to indicate to the UI that their values may have changed
        /// </summary>
        private void SyncSelectedProductAndOS()
        {
            if (SelectedProduct != null && SelectedOS != null)
            {
                // For example, if OSList holds IDs A, B and C and SelectedOS has ID B, only B ends
                // up with IsSelected true and A and C are set false.
                foreach (OSInfo osInfo in SelectedProduct.OSList)
                {
                    osInfo.IsSelected = osInfo.SupportedOSID == SelectedOS.SupportedOSID;
                }
            }
            else
            {
                // Either selection missing means the old results no longer apply, so the update
                // rows and advisories are cleared.
                ResetUpdateListAndAdvisories();
            }
            RaisePropertyChanged(nameof(SelectedProduct));
            RaisePropertyChanged(nameof(IsReadyToAnalyze));
        }

        #region command response methods
        /// <summary>
        /// This is the 'Analyze' button for the UI.
        /// </summary>
        private void ExecuteOnAnalyzeCommand()
        {
            // Clears the recommendations search text and the Select All state before a new
            // analysis fills the list.
            WfBaseViewModel.Locator.RecommendationsGetDrivers.LastSearchText = string.Empty;
            AreAllSoftpaqsSelected = false;
            // Without internet access and outside repository mode, analysis goes ahead only when
            // both local reference and local KB are enabled. For example, offline with UseLocalRef
            // true and UseLocalKB false shows the popup and returns.
            if (!WebDownloadJob.HasInternetConnection(Settings.Default.ProxyURL, Settings.Default.ProxyPort) &&
                !Settings.Default.UseRepository
            )
            {
                if (!Settings.Default.UseLocalRef || !Settings.Default.UseLocalKB)
                {
                    PopupMsg.Show(Resources.Strings.ERR_INTERNET_CONNECTION_REQUIRED, Resources.Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, TR.ExitCodeType.NoInternetConnection);
                    return;
                }
            }

            // WaitCursor is disposed at the end of the using block, even if an exception is thrown
            // inside it.
            using (new WaitCursor())
            {
                // Rebuilds referenceFileRequests. If no product or no OS is selected, the list
                // stays empty and no XML is returned.
                GenerateReferenceRequestsFromSelectedItems();
                // Fake up a full list
                List<ExtendedUpdateInfo> updates = new List<ExtendedUpdateInfo>();
                // Yields a request-to-XML map. Requests whose document is null are skipped below.
                var xmlResults = referenceFileRequests.GetReferenceFiles(TR.WorkFlowType.DriverPack);
                if (xmlResults != null)
                {
                    foreach (KeyValuePair<ReferenceFileRequest, System.Xml.XmlDocument> xmlResult in xmlResults)
                    {
                        if (xmlResult.Value != null) // Not all results will be valid
                        {
                            updates.AddRange(xmlResult.Key.CreateUpdatesList(xmlResult.Value));
                        }
                    }
                }

                // When no updates came back, UpdatesList is left as it was.
                if (updates.Count > 0)
                {
                    // Sorts by Name before deduplicating, so the deduplicated list keeps name
                    // order.
                    updates = new List<ExtendedUpdateInfo>(updates.OrderBy(f => f.Name));
                    UpdatesList = new ObservableCollection<ExtendedUpdateInfo>(Utilities.DedupExtendedUpdateInfoList(updates));
                    RaisePropertyChanged(nameof(UpdatesList));
                }
            }

            // Switches the panel into its post-analysis layout and then broadcasts the product and
            // the request list to the analysis consumers.
            CollapsedMessageVisibility = Visibility.Visible;
            IsExpanderExpanded = false;
            StepVisibility = Visibility.Collapsed;
            ResetOnTabSwitch = false;
            var doAnalysisMessage = new DriverPackDoAnalysisMessage();
            doAnalysisMessage.SelectedProduct = SelectedProduct;
            doAnalysisMessage.Requests = referenceFileRequests;
            Messenger.Default.Send(doAnalysisMessage);
        }

        /// <summary>
        /// Set the DataGrid's filter to be called when SoftpaqSearchString is changed, OnPropertyChange runs the directed filter on DataGrid
        /// </summary>
        /// <param name="str"></param>
        private void ExecuteSearchSoftpaqListCommand(string str)
        {
            // Raising UpdatesListCollectionView makes the grid rebuild its snapshot with the new
            // search text, and the label is recounted because hidden rows drop out of
            // DownloadRequestList.
            SoftpaqSearchString = str;

            //Redraw the Softpaq List
            RaisePropertyChanged(nameof(UpdatesListCollectionView));
            RaisePropertyChanged(nameof(DownloadButtonLabel));
            RaisePropertyChanged(nameof(UpdatesList));
        }

        /// <summary>
        /// Updates the filter used when rendering the list of softpaqs to be shown in the UI.
        /// </summary>
        /// <param name="tag"></param>
        private void ExecuteOnRadioButtonUpdateFilterCommand(string tag)
        {
            // Only the exact tag "Latest" selects Latest; any other tag, including null, selects
            // All.
            if (tag == "Latest")
            {
                updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest;
                LatestLegendVisibility = Visibility.Hidden;
            }
            else
            {
                updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.All;
                LatestLegendVisibility = Visibility.Visible;
            }

            // Tokened message with empty text, telling listeners that the update filter changed.
            Messenger.Default.Send<NotificationMessage>(new NotificationMessage(""), "DriverPackRbDPUpdateFilterChanged");
            RaisePropertyChanged(nameof(UpdatesListCollectionView));
            RaisePropertyChanged(nameof(DownloadButtonLabel));
            RaisePropertyChanged(nameof(UpdatesList));
        }

        /// <summary>
        /// All the reference requests in the 'referenceFileRequests' object will be cleared.  This is done in the scenario the
        /// user changes the selected product/os, indicating that new reference requests will need to be made.
        /// </summary>
        private void GenerateReferenceRequestsFromSelectedItems()
        {
            // The previous request list is disposed before it is replaced, so it must not still be
            // in use elsewhere when Analyze runs again.
            if (referenceFileRequests == null)
            {
                referenceFileRequests = new ReferenceFileRequestList();
            }
            else
            {
                referenceFileRequests.Dispose();
                referenceFileRequests = new ReferenceFileRequestList();
            }

            // Validate that a product and an OS has been chosen.  If not, bail out.
            if (SelectedProduct == null || SelectedOS == null) return;

            // One request per system ID, each with the same OS fields. For example, a product with
            // system IDs S1 and S2 produces two requests.
            foreach (string systemId in SelectedProduct.SystemIdList)
            {
                // osBranch, activeDate and activeSeries are passed as empty strings to both the
                // constructor and CreateTargetXml.
                string osBranch = string.Empty;
                string activeDate = string.Empty;
                string activeSeries = string.Empty; // till we decode that part of the osDescription
                ReferenceFileRequest request = new ReferenceFileRequest(systemId,
                                                            SelectedProduct.SystemFamily,
                                                            SelectedOS.OSVersion,
                                                            SelectedOS.OSArchitecture,
                                                            SelectedOS.OSDescription,
                                                            osBranch,
                                                            SelectedOS.ReleaseID,
                                                            SelectedOS.OSBranch,
                                                            SelectedOS.OsBuildId,
                                                            SelectedOS.DisplayVersion,
                                                            SelectedProduct.ProductID,
                                                            SelectedProduct.Name,
                                                            SelectedProduct.SelectedOSList);
                request.CreateTargetXml(systemId,
                                        SelectedProduct.Name,
                                        SelectedProduct.SystemFamily,
                                        SelectedOS.OSDescription,
                                        SelectedOS.OSVersion,
                                        activeDate,
                                        SelectedOS.OSArchitecture,
                                        osBranch,
                                        activeSeries,
                                        SelectedOS.ReleaseID);
                referenceFileRequests.Add(request);
            }
            // Raises a property name that is not declared in this class, for bindings that read it
            // elsewhere.
            RaisePropertyChanged("ReferenceFilesList");
        }

        /// <summary>
        /// Used to determine the state of the 'SelectAll' checkbox when the individual item checkboxes are checked, unchecked.  
        /// Fires when checkboxes are checked or unchecked.
        /// </summary>
        public void ExecuteOnUpdateListItemSelectionChangeCommand()
        {
            // For example, with 5 filtered rows: 0 selected gives false, 5 gives true and 2 gives
            // null, which is indeterminate. An empty filtered list gives false.
            // DownloadRequestList is recomputed on each read here.
            var filteredUpdatesList = GetFilteredUpdatesList();

            if (DownloadRequestList.Count == 0)
            {
                AreAllSoftpaqsSelected = false;
            }
            else if (DownloadRequestList.Count == filteredUpdatesList.Count())
            {
                AreAllSoftpaqsSelected = true;
            }
            else
            {
                AreAllSoftpaqsSelected = null; // Indeterminate
            }

            RaisePropertyChanged(nameof(DownloadButtonLabel));
            RaisePropertyChanged(nameof(UpdatesList));
        }

        #region ExecuteOnSaveAsCSVCommand
        public void ExecuteOnSaveAsCSVCommand(DataGrid dg)
        {
            // The start and "completed" lines are logged even when the dialog is cancelled or the
            // export fails.
            Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV started");

            string filename = FileDialog.GetSaveFilename(Resources.Strings.FILEDIALOG_CSV_FILTER, null, "driverpack");
            if (!string.IsNullOrEmpty(filename))
            {
                StringBuilder sb = new StringBuilder();
                try
                {
                    // CSV mode with combineSoftpaqInfo false expands the SoftPaq header into five
                    // entries, matching the five values
                    // AddDataToCSVStringBuilderInColumnDisplayOrder writes for that column. This
                    // keeps header and data columns aligned.
                    List<string> fields  = new List<string>(GetReportHeadersArray(dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, false, true));

                    sb.AppendLine(string.Join(",", fields));
                    // Cleared so the same list can serve as the per-row buffer; each row helper
                    // clears it again after appending its line.
                    fields.Clear();

                    //fields array reused, same contents still
                    foreach (ExtendedUpdateInfo info in SortUpdatesListPerUI(sortColumn))
                    {
                        if (info != null)
                        {
                            AddDataToCSVStringBuilderInColumnDisplayOrder(sb, fields, orderedColumns, info);
                        }
                    }
                    // Rows come from the filtered snapshot in the grid's sort order, whether
                    // selected or not. Any exception while building or writing is shown in an
                    // error popup and nothing is rethrown.
                    ReportCSV.WriteAllText(filename, sb.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV failed: {0}", ex.Message);
                    PopupMsg.Show(string.Format(Resources.Strings.ERR_UNABLE_TO_EXPORT_TO_CSV_FMT, ex.Message), Resources.Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, TR.ExitCodeType.Continue);
                }
            }
            Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV completed");
        }
        
        /// <summary>
        /// Walks the columns by display index and keeps only visible ones. Each header entry is the
        /// header's string Tag if present, otherwise Header.ToString(). The sort column is the last
        /// visible column with a SortDirection. Any exception is swallowed and the entries gathered
        /// so far are returned.
        /// </summary>
        public string[] GetReportHeadersArray(DataGrid dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, bool combineSoftpaqInfo = false, bool cvsMode = false)
        {
            List<string> fields= new List<string>();
            orderedColumns = new List<DataGridColumn>();
            sortColumn = null;
            try
            {
                for (int vis = 0; vis < dg.Columns.Count; vis++)
                {
                    DataGridColumn col = dg.ColumnFromDisplayIndex(vis);
                    if (col.Visibility == Visibility.Visible)
                    {
                        // A header with a string Tag skips the SoftPaq expansion and the padding
                        // entries below, but its column is still added to orderedColumns.
                        if (col.Header is FrameworkElement frameworkElement && frameworkElement.Tag is string tagString && !string.IsNullOrEmpty(tagString))
                        {
                            fields.Add(frameworkElement.Tag.ToString());
                        }
                        else
                        {
                            fields.Add(col.Header.ToString());
                            if (col.Header.ToString() == Resources.Strings.LIST_HDR_SOFTPAQ)
                            {
                                // For example, visible Name and SoftPaq columns in CSV mode yield
                                // six entries: Name, SoftPaq, SoftPaq link, release notes, CVA
                                // link and UWP.
                                if (!combineSoftpaqInfo)
                                {
                                    fields.Add(Resources.Strings.LIST_HDR_SOFTPAQ_LINK);
                                    fields.Add(Resources.Strings.RELEASE_NOTES);
                                    fields.Add(Resources.Strings.LIST_HDR_CVA_LINK);
                                    fields.Add(Resources.Strings.APP_TYPE_UWP);
                                }

                                // Outside CSV mode, an extra entry of non-breaking-space entities
                                // follows the SoftPaq header.
                                if (!cvsMode)
                                {
                                    fields.Add("&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                                }
                            }
                            else if (!cvsMode)
                            {
                                // The same padding entry follows these four headers. They are the
                                // columns whose HTML cells span two columns in
                                // AddHtmlDataToStringBuildInColOrder.
                                if (col.Header.ToString() == Resources.Strings.LIST_HDR_NAME ||
                                    col.Header.ToString() == Resources.Strings.SUPPORTED_PLATFORMS ||
                                    col.Header.ToString() == Resources.Strings.OS_VERSION ||
                                    col.Header.ToString() == Resources.Strings.CATEGORY)
                                {
                                    fields.Add("&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp");
                                }
                            }
                        }

                        orderedColumns.Add(col);

                        if (col.SortDirection != null)
                        {
                            sortColumn = col;
                        }
                    }
                }
            }
            catch { }

            return fields.ToArray();
        }

        private List<ExtendedUpdateInfo> SortUpdatesListPerUI(DataGridColumn sortColumn)
        {
            // The SourceCollection is the List snapshot built by the getter, so only rows passing
            // the current filter and search are included. With no sort column they keep
            // UpdatesList order.
            List<ExtendedUpdateInfo> sortedList = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)UpdatesListCollectionView.SourceCollection);

            if (sortColumn != null)
            {
                if (sortColumn.SortDirection != null)
                {
                    ListSortDirection col_dir = (ListSortDirection)sortColumn.SortDirection;
                    // 1 for ascending and -1 for descending. Multiplying a comparison by it
                    // reverses the order without a separate comparer.
                    int sortFactor = col_dir == ListSortDirection.Ascending ? 1 : -1;

                    if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_NAME)
                    {
                        // Null names compare lowest and are also flipped by sortFactor, so they
                        // come first in ascending order and last in descending. The text columns
                        // below follow the same pattern. List.Sort is not stable, so rows with
                        // equal keys may change their relative order.
                        sortedList.Sort((x, y) => x.Name == null && y.Name == null ? 0 : (x.Name == null ? -1 : (y.Name == null ? 1 : x.Name.CompareTo(y.Name))) * sortFactor);
                    }
                    else if (sortColumn.Header is FrameworkElement frameworkElement && frameworkElement.Tag is string tagString && tagString == Resources.Strings.DOWNLOADED)
                    {
                        sortedList.Sort((x, y) => x.IsDownloaded.CompareTo(y.IsDownloaded) * -1 * sortFactor);
                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.CATEGORY)
                    {
                        sortedList.Sort((x, y) => x.Category == null && y.Category == null ? 0 : (x.Category == null ? -1 : (y.Category == null ? 1 : x.Category.CompareTo(y.Category))) * sortFactor);
                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_RELEASE_TYPE)
                    {
                        sortedList.Sort((x, y) => x.ReleaseType == null && y.ReleaseType == null ? 0 : (x.ReleaseType == null ? -1 : (y.ReleaseType == null ? 1 : x.ReleaseType.CompareTo(y.ReleaseType))) * sortFactor);
                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_VERSION)
                    {
                        sortedList.Sort((x, y) => x.Version == null && y.Version == null ? 0 : (x.Version == null ? -1 : (y.Version == null ? 1 : x.Version.CompareTo(y.Version))) * sortFactor);
                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_SOFTPAQ)
                    {
                        // Compares IdAsInt, so SoftPaq IDs sort numerically rather than as text.
                        // Null Ids are handled the same way as null names.
                        sortedList.Sort((x, y) => x.Id == null && y.Id == null ? 0 : (x.Id == null ? -1 * sortFactor : (y.Id == null ? 1 * sortFactor : x.IdAsInt.CompareTo(y.IdAsInt) * sortFactor)));
                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_VENDOR)
                    {
                        sortedList.Sort((x, y) => x.Vendor == null && y.Vendor == null ? 0 : (x.Vendor == null ? -1 : (y.Vendor == null ? 1 : x.Vendor.CompareTo(y.Vendor))) * sortFactor);
                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_MD5)
                    {
                        sortedList.Sort((x, y) => x.MD5 == null && y.MD5 == null ? 0 : (x.MD5 == null ? -1 : (y.MD5 == null ? 1 : x.MD5.CompareTo(y.MD5))) * sortFactor);
                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_SIZE)
                    {
                        // Sizes compare as numbers. A missing size sorts first in ascending order
                        // and last in descending.
                        sortedList.Sort((x, y) => x.SizeAsInt == null && y.SizeAsInt == null ? 0 : (x.SizeAsInt == null ? -1 * sortFactor : (y.SizeAsInt == null ? 1 * sortFactor : x.SizeAsInt.Value.CompareTo(y.SizeAsInt.Value) * sortFactor)));
                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_RELEASE_DATE)
                    {
                        sortedList.Sort((x, y) =>
                        {
                            if (x.DateReleased == null && y.DateReleased == null) return 0;
                            if (x.DateReleased == null) return -1 * sortFactor;
                            if (y.DateReleased == null) return 1 * sortFactor;
                            try
                            {
                                // Dates are parsed on every comparison, and a value that cannot be
                                // parsed makes the pair compare as equal.
                                return DateTime.Parse(x.DateReleased).CompareTo(DateTime.Parse(y.DateReleased)) * sortFactor;
                            }
                            catch
                            {
                                return 0;
                            }
                        });

                    }
                    else if (sortColumn.Header.ToString() == Resources.Strings.LIST_HDR_SILENT_INSTALL)
                    {
                        sortedList.Sort((x, y) => x.SilentInstall == null && y.SilentInstall == null ? 0 : (x.SilentInstall == null ? -1 : (y.SilentInstall == null ? 1 : x.SilentInstall.CompareTo(y.SilentInstall))) * sortFactor);
                    }
                }
            }

            return sortedList;
        }
        #endregion ExecuteOnSaveAsCSVCommand

        /// <summary>
        /// Creates the summary html from the currently selected product and OS.
        /// </summary>
        /// <returns>
        /// HTML string containing information about the currently selected product and OS.
        /// </returns>
        public string GetSelectedProductInfoHTML()
        {
            var sb = new StringBuilder();
            // One table row with the product and OS names, or an empty string when either is
            // unset.
            if (SelectedProduct != null && SelectedOS != null)
            {
                sb.AppendFormat("<tr><td>{0}</td>", SelectedProduct.Name);
                sb.AppendFormat("<td>{0}</td></tr>", SelectedOS.Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loops through each item collection shown in the UI to create HTML to display on the 'Create Driver Pack Report'
        /// </summary>
        public string ResultsInHtml(List<DataGridColumn> orderedColumns, DataGridColumn sortColumn)
        {
            StringBuilder sb = new StringBuilder();
            // Selected Systems
            List<ExtendedUpdateInfo> sortedList = SortUpdatesListPerUI(sortColumn);
            // The sorted list and the builder are never null at this point. Missing columns or a
            // missing product or OS produce the empty-report message instead of rows. A selection
            // with no filtered rows returns an empty string.
            if (sortedList != null && sb != null && orderedColumns != null && SelectedProduct != null && SelectedOS != null)
            {
                foreach (ExtendedUpdateInfo info in sortedList)
                {
                    if (info != null)
                    {
                        AddHtmlDataToStringBuildInColOrder(sb, orderedColumns, info);
                    }
                }
            }
            else
            {
                sb.AppendFormat("{0}", Resources.Strings.ERR_EMPTY_CREATE_DRIVER_PACK);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Serialize the Updatelist info from each the display datagrid.
        /// </summary>
        /// <param name="sb">The StringBuilder to be used when generating the update list portion of the Create Driver Pack report</param>
        /// <param name="orderedColumns">The collection of visible columns from the 'Select Software Updates' datagrid.</param>
        /// <param name="info">An object containing the details of a specific softpaq.</param>
        private void AddHtmlDataToStringBuildInColOrder(StringBuilder sb, List<DataGridColumn> orderedColumns, ExtendedUpdateInfo info)
        {
            // Each column branch opens a cell, and the "</td>" appended at the end of the loop
            // closes it. A header text that matches no branch appends only that closing tag.
            List<string> fields = new List<string>();
            fields.Add("<tr valign=top>");
            foreach (DataGridColumn col in orderedColumns)
            {
                if (col.Header.ToString() == Resources.Strings.LIST_HDR_NAME)
                {
                    // Name, Category, SoftPaq, Supported Platforms and OS Version cells span two
                    // columns, matching the padding header entry GetReportHeadersArray adds after
                    // each of them.
                    fields.Add("<td colspan=\"2\">");
                    fields.Add(info.Name);
                }
                else if (col.Header is FrameworkElement frameworkElement && frameworkElement.Tag is string tagString && tagString == Resources.Strings.DOWNLOADED)
                {
                    fields.Add("<td>"); fields.Add((info.IsDownloaded) ? ReportHTML.CHECKMARK : string.Empty);
                }
                else if (col.Header.ToString() == Resources.Strings.CATEGORY)
                {
                    fields.Add("<td colspan=\"2\" >"); fields.Add(info.Category);
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_RELEASE_TYPE)
                {
                    fields.Add("<td>"); fields.Add(info.ReleaseType);
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_VERSION)
                {
                    fields.Add("<td>"); fields.Add(info.Version);
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_SOFTPAQ)
                {
                    fields.Add("<td colspan=\"2\">");
                    fields.Add($"<span class=\"softpaqId\"><a href=https://{info.Url}>{info.Id}</a></span>");
                    fields.Add($"[<span class=\"releaseNotes\"><a href=\"https://{info.ReleaseNotesUrl}\" Target=\"_blank\">{Resources.Strings.NOTES}</a></span>]");
                    fields.Add($"[<span class=\"cvaField\"><a href=\"https://{info.CvaUrl}\" Target=\"_blank\">{Resources.Strings.CVA}</a></span>]");
    
                    // The UWP link is added only when the row's ContentTypes has the Uwp flag;
                    // otherwise an empty placeholder is added.
                    if (info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
                    {
                        fields.Add($"[<span class=\"uwpField\"><a href=\"{Solution.UpdateInfo.UwpUrl}\" Target=\"_blank\">{Resources.Strings.APP_TYPE_UWP}</a></span>]");
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }

                    fields.Add("</td>");
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_INSTALL_TYPE_SUPPORTED)
                {
                    string typeName = GetInstallTypeText(info);
                    fields.Add("<td style=\"text-align:center\">" + typeName); fields.Add("</td>");
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_VENDOR)
                {
                    fields.Add("<td>"); fields.Add(info.Vendor);
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_MD5)
                {
                    fields.Add("<td>"); fields.Add(info.MD5);
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_SIZE)
                {
                    fields.Add("<td>");
                    // An empty cell is written when the size is unknown.
                    fields.Add(info.SizeAsInt.HasValue ? Utilities.IntBytesToMBString(info.SizeAsInt.Value) : string.Empty);
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_RELEASE_DATE)
                {
                    fields.Add("<td>"); fields.Add(info.DateReleased);
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_SILENT_INSTALL)
                {
                    fields.Add("<td>"); fields.Add(info.SilentInstall);
                }
                else if (col.Header.ToString() == Resources.Strings.SYSTEM_ID)
                {
                    fields.Add("<td>"); string s = Utilities.StringListToString(info.SupportedSystemIds, false);
                    fields.Add(s);
                }
                else if (col.Header.ToString() == Resources.Strings.SUPPORTED_PLATFORMS)
                {
                    fields.Add("<td colspan=\"2\" >");
                    foreach (string system in info.SupportedProducts)
                    {
                        fields.Add($"{system}<br/>");
                    }
                }
                else if (col.Header.ToString() == Resources.Strings.OS_VERSION)
                {
                    fields.Add("<td colspan=\"2\">");
                    foreach (OSInfo os in info.SupportedOSList)
                    {
                        fields.Add($"{os.Name}<br/>");
                    }
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_INSTALL_NOTES)
                {
                    if (info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
                    {
                        fields.Add($"<td><a href={Solution.UpdateInfo.UwpUrl}>{Resources.Strings.INSTALL_NOTES_UWP}</a>");
                    }
                    else
                    {
                        fields.Add("<td>");
                        fields.Add(string.Empty);
                    }
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_DESCRIPTION)
                {
                    fields.Add("<td>"); fields.Add(info.Description);
                }
                fields.Add("</td>");
            }
            fields.Add("</tr>");

            // Handle Dependencies (if any) and display them below the info
            if (info.Dependencies != null && info.Dependencies.Length > 0 && WfBaseViewModel.Locator.WfDownloadSoftpaqsViewModel.RowPrerequisitesVisibility == Visibility.Visible)
            {
                fields.Add($"<tr><td colspan=\"{orderedColumns.Count() + 6}\">");
                fields.Add($"<strong>{Resources.Strings.LIST_HDR_PREREQUISITES}</strong><br/>");
                foreach (IComponentDependency dep in info.Dependencies)
                {
                    fields.Add($"{dep.DisplayName}<br/>");
                }
                fields.Add("</td></tr>");
            }

            if (info.Advisories != null && info.Advisories.Length > 0 && WfBaseViewModel.Locator.WfDownloadSoftpaqsViewModel.RowAdvisoriesVisibility == Visibility.Visible)
            {
                fields.Add($"<tr><td colspan=\"{orderedColumns.Count() + 6}\">");
                fields.Add($"<strong>{Resources.Strings.ADVISORIES}</strong><br/>");
                foreach (CDSPlusDoc doc in info.Advisories)
                {
                    fields.Add($"{doc.FullTitle}<br/>");
                }
                fields.Add("</td></tr>");
            }

            // Fragments are joined with no separator, so the tags and values land directly next to
            // each other.
            sb.AppendLine(string.Join("", fields));
        }

        private void BuildHtmlAdvisories(StringBuilder sb, CDSPlusDoc[] docs, int numCols)
        {
            if (docs == null) return;
            sb.AppendFormat("<tr colspan=\"{0}\"><ul style='margin:0; list-style-type:none; padding-left:30px'>", numCols);
            foreach (CDSPlusDoc doc in docs)
            {
                string val = doc.FullTitle;
                string webLink = doc.WebLink();
                if (!string.IsNullOrEmpty(webLink))
                {
                    val = "<a href=\"https://" + webLink + "\" target=\"_blank\">" + val + "</a>";
                }
                sb.AppendFormat("<li>{0}</li>", val);
            }
            sb.Append("</ul></tr>");
        }

        /// <summary>
        /// Returns an empty string when there are no dependencies. Otherwise it writes an indented
        /// heading followed by the nested list built below.
        /// </summary>
        protected virtual string BuildHtmlDependencies(ExtendedUpdateInfo info, bool showCheckmarks = true)
        {
            if (info.Dependencies == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<div style=\"margin-left:20px\">{0}</div>", Resources.Strings.LIST_HDR_PREREQUISITES);

            BuildHtmlDependencies(sb, info.Dependencies, showCheckmarks);
            return sb.ToString();
        }

        /// <summary>
        /// Recursive: each dependency's own dependencies become a nested list. Nested levels always
        /// pass true, so their marks show regardless of the caller's flag.
        /// </summary>
        private void BuildHtmlDependencies(StringBuilder sb, IComponentDependency[] deps, bool showCheckmarks = true)
        {
            string checkMark = "<span class=\"Good\">" + ReportHTML.CHECKMARK + "</span>";
            string xMark = "<span class=\"Error\">" + ReportHTML.XMARK + "</span>";
            if (deps == null) return;
            sb.Append("<ul style='margin:0; list-style-type:none; padding-left:30px'>");
            foreach (IComponentDependency d in deps)
            {
                string val = d.DisplayName;
                string linkLabel = d.DisplayNameLink;
                if (!string.IsNullOrEmpty(linkLabel))
                {
                    val = "<a href=\"https://" + linkLabel + "\">" + val + "</a>";
                }
                // The mark appears only when IsMet has a value and checkmarks are enabled. true
                // gives the Good checkmark, false gives the Error X mark, and null gives nothing.
                sb.AppendFormat("<li>{0} {1}</li>", val, d.IsMet.HasValue && showCheckmarks ? (d.IsMet.Value ? checkMark : xMark) : string.Empty);
                if (d.Dependencies != null)
                {
                    BuildHtmlDependencies(sb, d.Dependencies.ToArray(), true);
                }
            }
            sb.Append("</ul>");
        }

        /// <summary>
        /// Method responds to an event fired from the RecommendationsViewModel wrt downloading solutions to the Create Driver PAck Image
        /// </summary>
        /// <param name="downloadedRecommendations">Passes the recommendations that were downloaded</param>
        /// <param name="downloadFolder">The download folder.</param>
        /// <param name="isDownloadAndExtract"></param>
        public void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            Logger.Default.WriteLine("Create Driver Pack Solutions Downloaded");
            GetSolutionGetDriversViewModel getSolution = WfBaseViewModel.Locator.GetSolutionGetDrivers;
            // Set before the CallDpbBuild check, so the name is refreshed even when no archive is
            // built.
            ArchiveBaseName = string.Format("{0}({1})", getSolution.DriverPackName, DateTime.Now.ToString("yyyyMMdd HHmmss"));
            if (!getSolution.CallDpbBuild)
            {
                return;
            }
            List<string> affectedIds = new List<string>();
            // Only the count of recommendations that resolve to a Solution matters. If none
            // resolve, no archive is built.
            foreach (Recommendation rec in downloadedRecommendations)
            {
                Solution solution = Solutions.GetSolution(rec);
                if (solution != null)
                {
                    affectedIds.Add(rec.SolutionUriText);
                }
            }
            if (affectedIds.Count == 0)
            {
                return;
            }
            //Process the Driver Pack Build
            string driverPackType = getSolution.DriverPackType;

            string compressionDestinationPath;
            // An empty pack type builds nothing. CAB is matched ignoring case, WIM with plain
            // Equals, and any other value builds a ZIP in the download folder.
            if (!string.IsNullOrEmpty(driverPackType))
            {
                DateTime.Now.ToString(DATE_FORMAT);

                Manageability.Core.DriverPack.DriverPackBuild dpBuild = null;

                if (driverPackType.Equals(Resources.Strings.SDM_DRIVER_PACK_CAB, StringComparison.CurrentCultureIgnoreCase))
                {
                    compressionDestinationPath = System.IO.Path.Combine(downloadFolder, ArchiveBaseName + ".cab");
                    dpBuild = new Manageability.Core.DriverPack.DriverPackBuild(downloadFolder, ActiveOSBitness, ArchiveBaseName, Manageability.Core.DriverPack.CompressionFormat.Cab, compressionDestinationPath, false);
                }
                else if (driverPackType.Equals(Resources.Strings.SDM_DRIVER_PACK_WIM))
                {
                    compressionDestinationPath = System.IO.Path.Combine(downloadFolder, ArchiveBaseName + ".wim");
                    dpBuild = new Manageability.Core.DriverPack.DriverPackBuild(downloadFolder, ActiveOSBitness, ArchiveBaseName, Manageability.Core.DriverPack.CompressionFormat.Wim, compressionDestinationPath, false);
                }
                else
                {
                    compressionDestinationPath = System.IO.Path.Combine(downloadFolder, ArchiveBaseName + ".zip");
                    dpBuild = new Manageability.Core.DriverPack.DriverPackBuild(downloadFolder, ActiveOSBitness, ArchiveBaseName, Manageability.Core.DriverPack.CompressionFormat.Zip, compressionDestinationPath, false);
                }
                if (dpBuild != null)
                {
                    try
                    {
                        // .cva files are deleted only after a successful build and only from the
                        // top level of the download folder, since GetFiles is not recursive. A
                        // failed build skips the deletion, and the exception is logged, not
                        // rethrown.
                        dpBuild.Build();
                        //Remove Cva Files, they are not needed and removing them reduces the size of the Driver Pack
                        DirectoryInfo d = new DirectoryInfo(downloadFolder);
                        var dots = d.GetFiles().Where(fi => fi.Extension.Equals(".cva", StringComparison.CurrentCultureIgnoreCase));
                        foreach (FileInfo fi in dots)
                        { fi.Delete(); }
                    }
                    catch (Exception exception)
                    {
                        Logger.Default.HandledException(exception);
                        Logger.Default.WriteLine("Error creating driver pack.");
                    }
                }
            }

        }

        private void ExecuteOnSelectAllToggleCommand(bool isChecked)
        {
            // Sets IsSelected on every row, including rows hidden by the filter or the search.
            // DownloadRequestList still counts only visible ones.
            if (UpdatesList != null)
            {
                foreach (var update in UpdatesList)
                {
                    update.IsSelected = isChecked;
                }

                RaisePropertyChanged(nameof(DownloadButtonLabel));
                RaisePropertyChanged(nameof(UpdatesList));
            }
            AreAllSoftpaqsSelected = isChecked;
        }

        /// <summary>
        /// Populates the provided StringBuilder object with a row representing the information
        /// provided.  The SoftpaqId contains a hyperlink to the download location.
        /// </summary>
        /// <param name="sb">StringBuilder with the information to be exported</param>
        /// <param name="info">The solution info that is to be added to the CSV.</param>
        private static void AddDataToCSVStringBuilderInColumnDisplayOrder(StringBuilder sb, List<string> fields, List<DataGridColumn> orderedColumns, ExtendedUpdateInfo info)
        {
            // Writes one value per ordered column, so the row lines up with the CSV header. Commas
            // inside values are replaced with spaces because values are joined with commas.
            foreach (DataGridColumn col in orderedColumns)
            {
                if (col.Header.ToString() == Resources.Strings.LIST_HDR_NAME) { fields.Add(info.Name.Replace(',', ' ')); }
                else if (col.Header is FrameworkElement frameworkElement && frameworkElement.Tag is string tagString && tagString == Resources.Strings.DOWNLOADED) { fields.Add(info.IsDownloaded.ToString().Replace(',', ' ')); }
                else if (col.Header.ToString() == Resources.Strings.CATEGORY) { fields.Add(info.Category.Replace(',', ' ')); }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_RELEASE_TYPE) { fields.Add(info.ReleaseType.Replace(',', ' ')); }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_VERSION) { fields.Add(info.Version.Replace(',', ' ')); }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_SOFTPAQ)
                {
                    // Five values for the SoftPaq column, matching the five header entries from
                    // GetReportHeadersArray in CSV mode.
                    fields.Add(info.Id.Replace(',', ' '));
                    fields.Add("https://" + info.Url);
                    fields.Add("https://" + info.ReleaseNotesUrl);
                    fields.Add("https://" + info.CvaUrl);
                    ContentTypeToVisibilityConverter c2v = new ContentTypeToVisibilityConverter();
                    // The UWP flag is decided by the same converter the grid uses, with "Uwp" as
                    // its parameter: Visible means true.
                    if ((Visibility)c2v.Convert(info.ContentTypes, null, Solution.ContentType.Uwp.ToString(), null) == Visibility.Visible)
                    {
                        fields.Add(Resources.Strings.TRUE);
                    }
                    else
                    {
                        fields.Add(Resources.Strings.FALSE);
                    }
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_INSTALL_TYPE_SUPPORTED)
                {
                    RecommendationToInstallTypeConverter r2i = new RecommendationToInstallTypeConverter();
                    string installTypeText = (string)r2i.Convert(info, null, null, null);
                    fields.Add(installTypeText.Replace(',', ' '));
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_VENDOR) { fields.Add(info.Vendor.Replace(',', ' ')); }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_MD5) { fields.Add(info.MD5.Replace(',', ' ')); }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_SIZE)
                {
                    // The megabyte string is wrapped in double quotes. An unknown size leaves the
                    // value empty.
                    fields.Add(info.SizeAsInt.HasValue ? "\"" + Utilities.IntBytesToMBString(info.SizeAsInt.Value) + "\"" : string.Empty);
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_RELEASE_DATE) { fields.Add(info.DateReleased.Replace(',', ' ')); }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_SILENT_INSTALL) { fields.Add(ReportCSV.Sanitize(info.SilentInstall)); }
                else if (col.Header.ToString() == Resources.Strings.SYSTEM_ID) { string s = Utilities.StringListToString(info.SupportedSystemIds, true); fields.Add(s); }
                else if (col.Header.ToString() == Resources.Strings.SUPPORTED_PLATFORMS) { string s = Utilities.StringListToString(info.SupportedProducts, true); fields.Add(s); }
                else if (col.Header.ToString() == Resources.Strings.OS_VERSION) { fields.Add(info.SupportedOSString); }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_INSTALL_NOTES)
                {
                    ContentTypeToVisibilityConverter c2v = new ContentTypeToVisibilityConverter();
                    if ((Visibility)c2v.Convert(info.ContentTypes, null, Solution.ContentType.Uwp.ToString(), null) == Visibility.Visible)
                    {
                        fields.Add(Solution.UpdateInfo.UwpUrl);
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                }
                else if (col.Header.ToString() == Resources.Strings.LIST_HDR_DESCRIPTION) { fields.Add(ReportCSV.Sanitize(info.Description).Replace('\n', ' ')); }
            }
            sb.AppendLine(string.Join(",", fields));
            // Cleared so the caller's shared list starts empty for the next row.
            fields.Clear();
        }

        public void ResetTabs()
        {
            // These flags and the advisories reset are applied at once on the calling thread. Only
            // the tab display reset is deferred.
            IsExpanderExpanded = true;
            IsAnalysisCompleted = false;
            WfBaseViewModel.Locator.GetDriversAdvisories.Advisories.Reset();
            // Instead of resetting the tab information immediately when called off the UI thread,
            // post it to the UI dispatcher to be processed after all current events are over.
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                // BeginInvoke queues the work asynchronously, so the caller returns before the
                // tabs have actually been reset.
                Application.Current.Dispatcher.BeginInvoke(
                                (Action)delegate
                                {
                                    ResetTabsSetDisplayData();
                                }
                );
                return;
            }
            ResetTabsSetDisplayData();
        }

        private void ResetTabsSetDisplayData()
        {
            // Refreshes all three tabs, selects the Summary tab, disables the export button and
            // clears the recommendations search.
            WfBaseViewModel.Locator.SummaryGetDrivers.SetDisplayData(true);
            WfBaseViewModel.Locator.RecommendationsGetDrivers.SetDisplayData(false);
            WfBaseViewModel.Locator.GetDriversAdvisories.SetDisplayData();
            LastSelectedTabIndex = 0;
            WfBaseViewModel.Locator.SummaryGetDrivers.IsSelected = true;
            WfBaseViewModel.Locator.MainViewModel.ExportToCsvCommand = null;
            WfBaseViewModel.Locator.MainViewModel.IsExportToCsvEnabled = false;
            WfBaseViewModel.Locator.RecommendationsGetDrivers.LastSearchText = string.Empty;
        }

        /// <summary>
        /// Merges one system's recommendations into the existing rows. It touches only rows whose
        /// SupportedSystemIds include that system, and only recommendations whose SolutionUriText
        /// equals the row Id, both compared ignoring case.
        /// </summary>
        public void AddRecommendationsToUpdatesList(ExtendedRecommendations extendedRecommendations)
        {
            string releventSystemID = extendedRecommendations.SystemID;
            List<ExtendedUpdateInfo> ignoredRecommendations = new List<ExtendedUpdateInfo>();

            // A null Recommendations object empties the whole updates list rather than only this
            // system's rows.
            if (extendedRecommendations.Recommendations == null)
            {
                UpdatesList.Clear();
                RaisePropertyChanged(nameof(UpdatesListCollectionView)); //refresh the UI
                Logger.Default.WriteLine("No recommendations found for {0} {1}", extendedRecommendations.ProductName, extendedRecommendations.OSName);
                return;
            }
            foreach (ExtendedUpdateInfo info in this.UpdatesList)
            {
                if (info.SupportedSystemIds.Any(s => s.Equals(releventSystemID, StringComparison.CurrentCultureIgnoreCase)) && (extendedRecommendations.Recommendations.Items != null))
                {
                    foreach (Recommendation rec in extendedRecommendations.Recommendations.Items)
                    {
                        if (rec.SolutionUriText.Equals(info.Id, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Reset first, so a row with no resolvable solution ends up non-driver
                            // and drops out of GetFilteredUpdatesList.
                            info.IsDriver = false;
                            SolutionSoftpaq solution = Solutions.GetSolution(rec);
                            if (solution != null)
                            {
                                info.IsDriver = solution.IsDriver;
                                // Uses the driver-pack download folder if set, otherwise the
                                // configured default for the solution, and then appends a product
                                // subfolder. For example, folder D and product P give D\P-Drivers.
                                // SelectedProduct must be non-null here.
                                var dp = string.IsNullOrEmpty(WfBaseViewModel.Locator.GetSolutionGetDrivers.DownloadFolder) ?
                                    CfgSettings.Default.DownloadFolder(solution, null, false) :
                                    WfBaseViewModel.Locator.GetSolutionGetDrivers.DownloadFolder;
                                dp = System.IO.Path.Combine(dp, string.Format("{0}-{1}", SelectedProduct.Name, "Drivers"));

                                solution.UpdateDownloadedState(dp, CfgSettings.Default.UnpackFolder(solution, null, false, null));
                                info.IsDownloaded = false;
                                // IsDownloaded becomes true only when the file exists and its hash
                                // matches. SHA-256 is preferred, MD5 is the fallback, and with
                                // neither hash known the flag stays false. Hashing errors are
                                // logged and also leave it false.
                                if (!string.IsNullOrEmpty(solution.DownloadedPath) && System.IO.File.Exists(solution.DownloadedPath))
                                {
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(solution.Info.Sha256))
                                        {
                                            var hash = GetSolutionJob.GetSha256Hash(solution.DownloadedPath);
                                            info.IsDownloaded = solution.Info.Sha256.Equals(hash, StringComparison.InvariantCultureIgnoreCase);
                                        }
                                        else if (!string.IsNullOrEmpty(solution.Info.MD5))
                                        {
                                            var hash = GetSolutionJob.GetMd5Hash(solution.DownloadedPath);
                                            info.IsDownloaded = solution.Info.MD5.Equals(hash, StringComparison.InvariantCultureIgnoreCase);
                                        }
                                    }
                                    catch
                                    {
                                        Logger.Default.WriteLine("AddRecommendationsToList" + info.Name + " download check failed");
                                    }
                                }
                            }

                            // Ignored rows still receive the merges below; they are removed after
                            // the loop because removing items from an ObservableCollection during
                            // its own foreach would throw.
                            if (rec.IsIgnoreFromKB)
                            {
                                ignoredRecommendations.Add(info);
                            }
                            info.RecommendationList.Add(rec);
                            if (rec.Advisories != null)
                            {
                                // Advisories and dependencies from each matching recommendation
                                // are appended only when the comparer finds no equal entry, so
                                // repeated calls do not duplicate them.
                                List<CDSPlusDoc> updatedList = (info.Advisories == null) ? new List<CDSPlusDoc>() : info.Advisories.ToList();
                                foreach (CDSPlusDoc doc in rec.Advisories)
                                {
                                    if (!updatedList.Contains(doc, new CDSPlusDocComparer()))
                                    {
                                        updatedList.Add(doc);
                                    }
                                }
                                info.Advisories = updatedList.ToArray();
                            }
                            if (rec.Dependencies != null)
                            {
                                List<IComponentDependency> updatedList = (info.Dependencies == null) ? new List<IComponentDependency>() : info.Dependencies.ToList();
                                foreach (IComponentDependency dep in rec.Dependencies)
                                {
                                    if (!updatedList.Contains(dep, new IComponentDependenciesComparer()))
                                    {
                                        updatedList.Add(dep);
                                    }
                                }
                                info.Dependencies = updatedList.ToArray();
                            }
                            if (rec.Supersedes != null)
                            {
                                List<Recommendation> updatedList = (info.SupersedesRecommendationList == null) ? new List<Recommendation>() : info.SupersedesRecommendationList.ToList();
                                RecommendationComparer comparer = new RecommendationComparer(false, false);
                                // Superseded recommendations flagged as ignored are skipped. The
                                // merged list is sorted in reverse comparer order.
                                foreach (Recommendation supersedesRec in rec.Supersedes)
                                {
                                    if (!supersedesRec.IsIgnoreFromKB)
                                    {
                                        if (!updatedList.Contains(supersedesRec, comparer))
                                        {
                                            updatedList.Add(supersedesRec);
                                        }
                                    }
                                }
                                updatedList.Sort(delegate (Recommendation x, Recommendation y)
                                {
                                    return -1 * comparer.Compare(x, y);
                                });
                                info.SupersedesRecommendationList = updatedList.ToArray();
                            }
                        }
                    }
                }
            }

            if (ignoredRecommendations.Count > 0)
            {
                foreach (var item in ignoredRecommendations)
                {
                    UpdatesList.Remove(item);
                }
            }

            // Raised so the grid rebuilds its snapshot with the changed flags and the removed
            // rows.
            RaisePropertyChanged(nameof(UpdatesListCollectionView)); //refresh the UI
        }

        private static string GetInstallTypeText(ExtendedUpdateInfo info)
        {
            string installTypeText = string.Empty;
            // An empty result when either the URL or the ID is missing. Otherwise the two flags,
            // compared as "true" ignoring case, pick one of four texts: both true gives BOTH, only
            // DPB gives INF, only SSM gives SILENT, and neither gives NONE.
            if (!string.IsNullOrEmpty(info.Url) && !string.IsNullOrEmpty(info.Id))
            {
                if (info.DPBCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    installTypeText = info.SSMCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? Resources.Strings.INSTALL_TYPE_BOTH : Resources.Strings.INSTALL_TYPE_INF;
                }
                else
                {
                    installTypeText = info.SSMCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? Resources.Strings.INSTALL_TYPE_SILENT : Resources.Strings.INSTALL_TYPE_NONE;
                }
            }
            return installTypeText;
        }

        #endregion command response methods

        #endregion Methods
    }
}
