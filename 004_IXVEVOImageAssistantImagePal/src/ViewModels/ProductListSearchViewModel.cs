/*
 * Builds a searchable, OS-filterable product list from SupportedPlatforms.Items after a
 * "SupportedPlatformListReady" message arrives, and exposes it to bindings. The message handler
 * runs on a background task. It flattens each platform's product names into ProductInfo entries,
 * folding repeats of the same product ID and name into one entry's system ID list, and gathers
 * distinct OS entries into a sorted SupportedOSList. When the build ends it assigns
 * SupportedProductList, marks the view model initialized and sends "InitSupportedProductListDone".
 * SearchResultsList is built anew on every read from the supported list, the search string, the
 * selected OS filter and the DPB flag, under the same lock used when the list is replaced. OS
 * filter state comes in through the setters, TryToSelectOS or an OSFilterSelectionMessage, and the
 * static SearchResultsChanged event fires on every set of ProductSearchString.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Models;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class ProductListSearchViewModel : WfBaseViewModel
    {
        /// <summary>
        /// Becomes true only after the first background build completes; until then
        /// SupportedProductList reads as empty, SupportedProductListHasItems is false and
        /// OSFilterSelectionMessage is ignored.
        /// </summary>
        protected bool isInitialized = false;

        protected ObservableCollection<OSInfo> osFilterList = null;

        protected ProductInfoCollection supportedProductList = new ProductInfoCollection();

        protected OSInfo selectedOSFilter = null;
        /// <summary>
        /// -1 means no OS filter; otherwise a position in SupportedOSList, as
        /// SupportedOSFilterFunction reads it.
        /// </summary>
        protected int selectedOSFilterIndex = -1;
        private string selectedOSFilterName = null;

        protected string productSearchString = null;
        private int _selectedProductIndex = -1;

        private RelayCommand<ProductInfo> onSupportListItemSelectedCommand;
        private RelayCommand<ProductInfo> onSearchListItemSelectedCommand;
        private RelayCommand<OSInfo> onSearchListOSItemSelectedCommand;
        private RelayCommand onClearOSFilterCommand;

        /// <summary>
        /// Guards replacing supportedProductList against SearchResultsList enumerating it at the
        /// same time.
        /// </summary>
        private object supportedProductsListLock = new object();

        public RelayCommand<string> SearchTextCommand { get; }

        public virtual ProductInfoCollection SupportedProductList
        {
            get
            {
                // Each read before initialization returns a separate new empty collection, so the
                // stored list is not exposed while the build is running.
                if (!isInitialized)
                    return new ProductInfoCollection();
                else
                    return supportedProductList;
            }

            set
            {
                lock (supportedProductsListLock)
                {
                    supportedProductList = value;
                    // SearchResultsList is raised as well because it is derived from this list;
                    // both are raised while the lock is held, and a handler that reads
                    // SearchResultsList on the same thread can re-enter the lock.
                    RaisePropertyChanged(nameof(SupportedProductList));
                    RaisePropertyChanged(nameof(SearchResultsList));
                }
            }
        }

        public ObservableCollection<OSInfo> SupportedOSList
        {
            get
            {
                return osFilterList ?? (osFilterList = new ObservableCollection<OSInfo>());
            }

            set
            {
                osFilterList = value;
                RaisePropertyChanged(nameof(SupportedOSList));
                RaisePropertyChanged("SortedSupportedOSList");
            }
        }

        public OSInfo SelectedOSFilter
        {
            get
            {
                return selectedOSFilter;
            }

            // No change notification is raised here; a caller that needs the UI refreshed raises
            // SelectedOSFilter itself, as ExecuteOnClearOSFilterCommand(true) does.
            set
            {
                selectedOSFilter = value;
            }
        }

        public string SelectedOSFilterName
        {
            get
            {
                return selectedOSFilterName;
            }

            set
            {
                selectedOSFilterName = value;
                RaisePropertyChanged(nameof(SelectedOSFilterName));
            }
        }

        public int SelectedOSFilterIndex
        {
            get
            {
                return selectedOSFilterIndex;
            }

            set
            {
                selectedOSFilterIndex = value;
                // While this flag is set, an OSFilterSelectionMessage handled by
                // OnOSFilterSectionChanged still updates the fields but does not raise
                // SearchResultsList.
                _selectedOsFilterChanging = true;
                RaisePropertyChanged(nameof(SelectedOSFilterIndex));
                _selectedOsFilterChanging = false;
                // A negative index also clears the product selection and the search string;
                // setting the string raises SearchResultsList and fires SearchResultsChanged, so
                // clearing the filter refreshes the results.
                if (selectedOSFilterIndex < 0)
                {
                    SelectedProductIndex = -1;
                    ProductSearchString = string.Empty;
                }
            }
        }

        public string ProductSearchString
        {
            get
            {
                return productSearchString;
            }

            set
            {
                // There is no equality check, so each set raises both notifications and the static
                // event, even when the value is unchanged.
                productSearchString = value;
                RaisePropertyChanged(nameof(ProductSearchString));

                RaisePropertyChanged(nameof(SearchResultsList));

                // For the Apply and if any other.
                SearchResultsChanged?.Invoke(); 
            }
        }

        public int SelectedProductIndex
        {
            get
            {
                return _selectedProductIndex;
            }

            set
            {
                // The MVVM Light Set only raises the notification when the value actually differs.
                Set(() => SelectedProductIndex, ref _selectedProductIndex, value);
            }
        }

        public ProductInfoCollection SearchResultsList
        {
            get
            {
                lock (supportedProductsListLock)
                {
                    // With no search text and no OS filter (index -1) the result is empty, so
                    // nothing is listed until a search or a filter exists; with a filter the list
                    // is narrowed only by OS and the DPB flag.
                    if (String.IsNullOrEmpty(ProductSearchString))
                    {
                        if (SelectedOSFilterIndex == -1 || SupportedProductList == null)
                            return new ProductInfoCollection(OnSearchListItemSelectedCommand);

                        // Membership is checked against the SelectedOSFilter object rather than
                        // the index; index -1 has already returned above.
                        return new ProductInfoCollection(

                           from i in SupportedProductList
                           where (ShowNonDPBCompliantPlatforms || i.DPBCompliant) && OSListContainsSelectedOSFilter(i)
                           select i, OnSearchListItemSelectedCommand, OnSearchListItemOSSelectedCommand);
                    }

                    try
                    {
                        // With search text, an item must match by words or system ID and also pass
                        // the OS filter; a null SelectedOSFilter lets every OS pass.
                        return new ProductInfoCollection(

                            from i in SupportedProductList
                            where (ShowNonDPBCompliantPlatforms || i.DPBCompliant) && NameContainsSearchStringAndOSFilter(i)
                            select i, OnSearchListItemSelectedCommand, OnSearchListItemOSSelectedCommand);
                    }
                    catch (System.OutOfMemoryException oex)
                    {
                        // On running out of memory the full supported list is returned unfiltered
                        // rather than an empty one.
                        ProductInfoCollection plist = SupportedProductList;
                        Logger.Default.WriteLine("Search Results List out of memory: using supported list : {0}", oex.Message);
                        return plist;
                    }
                    catch (Exception ex)
                    {
                        Logger.Default.WriteLine("Search Results List exception : {0}", ex.Message);
                        // Any other failure, such as a null Name reaching ToLower in
                        // NameContainsSearchString, gives an empty list.
                        return new ProductInfoCollection(OnSearchListItemSelectedCommand);
                    }
                }
            }
        }

        public bool SupportedProductListHasItems
        {
            get
            {
                return ( isInitialized && supportedProductList != null && supportedProductList.Any() );
            }
        }

        public RelayCommand<ProductInfo> OnSearchListItemSelectedCommand
        {
            get
            {
                // Each command is created once and cached; it forwards to a virtual Execute method
                // that does nothing here, so a derived view model supplies the behaviour.
                return onSearchListItemSelectedCommand ?? (onSearchListItemSelectedCommand = new RelayCommand<ProductInfo>(
                            (ProductInfo data) =>
                            {
                                ExecuteOnSearchListItemSelectedCommand(data);
                            }));
            }
        }

        public RelayCommand<OSInfo> OnSearchListItemOSSelectedCommand
        {
            get
            {
                return onSearchListOSItemSelectedCommand ?? (onSearchListOSItemSelectedCommand = new RelayCommand<OSInfo>(
                            (OSInfo data) =>
                            {
                                ExecuteOnSearchListItemSelectedCommand(data);
                            }));
            }
        }

        public RelayCommand<ProductInfo> OnSupportListItemSelectedCommand
        {
            get
            {
                // Wired as the item command of the supported list; it copies the product's
                // selection state onto its OS entries.
                return onSupportListItemSelectedCommand ?? (onSupportListItemSelectedCommand = new RelayCommand<ProductInfo>(
                            (ProductInfo data) =>
                            {
                                ExecuteOnSupportListItemSelectedCommand(data);
                            }));
            }
        }

        public RelayCommand OnClearOSFilterCommand
        {
            get
            {
                // Clears the filter without raising SelectedOSFilter.
                return onClearOSFilterCommand ?? (onClearOSFilterCommand = new RelayCommand(
                            () =>
                            {
                                ExecuteOnClearOSFilterCommand(false);
                            }));
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance: any instance setting its search string
        /// notifies all subscribers, and subscribers stay referenced for as long as they remain
        /// subscribed.
        /// </summary>
        public static event SearchResultsChangedEventHandler SearchResultsChanged;

        public ProductListSearchViewModel() : base()
        {
            Logger.Default.WriteLine("ProductListSearchViewModel {0}", GetHashCode());
            // The first registration listens only for the "SupportedPlatformListReady" token; the
            // OS filter message is registered without a token.
            Messenger.Default.Register<NotificationMessage>(this, "SupportedPlatformListReady", OnSupportedPlatformListReady);
            Messenger.Default.Register<OSFilterSelectionMessage>(this, OnOSFilterSectionChanged);
            SearchTextCommand = new RelayCommand<string>(OnSearchTextCommand);
        }

        /// <summary>
        /// The selection is reset before the string is set, so the refreshed results never pair
        /// with a stale selected index.
        /// </summary>
        protected virtual void OnSearchTextCommand(string s)
        {
            //Reset the selection upon change of search string - it is triggered from the search box.
            SelectedProductIndex = -1;
            ProductSearchString = s;
        }

        public void Initialize()
        {
            // Clearing the filter also resets the product index and search string through the
            // SelectedOSFilterIndex setter.
            ExecuteOnClearOSFilterCommand();
        }

        /// <summary>
        /// A ready message that arrives while a build is running is dropped, not queued.
        /// </summary>
        private bool isHandlingSupportedPlatformListReady = false;

        private void OnSupportedPlatformListReady(NotificationMessage obj)
        {
            if (!isHandlingSupportedPlatformListReady)
            {
                if (SupportedPlatforms.Items != null)
                {

                    isHandlingSupportedPlatformListReady = true;
                    // The build runs on the thread pool, so the property notifications below are
                    // raised from that thread.
                    Task.Run(() =>
                     {
                         ProductInfoCollection tempSupportedProductList = new ProductInfoCollection(OnSupportListItemSelectedCommand);
                         foreach (var supportedPlatform in SupportedPlatforms.Items)
                         {
                             // A failure inside one platform skips the rest of that platform's
                             // products; products already added stay, and the loop continues with
                             // the next platform.
                             try
                             {
                                 SupportedPlatforms.Platform platform = supportedPlatform;

                                 foreach (SupportedPlatforms.ProductNameInfo productName in supportedPlatform.ProductNames)
                                 {

                                     ProductInfo pInfo = new ProductInfo();
                                     pInfo.Name = productName.Name;
                                     pInfo.SystemFamily = platform.SystemFamily;
                                     pInfo.SystemIdList.Add(platform.SystemID);
                                     pInfo.ProductID = productName.ID;
                                     pInfo.DPBCompliant = productName.DPBCompliant;
                                     pInfo.OSList = new List<OSInfo>();

                                     OSInfoComparer osInfoComparer = new OSInfoComparer();

                                     foreach (SupportedPlatforms.OS os in supportedPlatform.OSes)
                                     {
                                         // The friendly name uses OSReleaseIdDisplay when it is
                                         // present and falls back to OSReleaseId otherwise.
                                         OSInfo os_info = new OSInfo(String.IsNullOrEmpty(os.OSReleaseIdDisplay) ? Utilities.CreateOSFriendlyName(os.OSReleaseId, os.OSDescription, os.OSArchitecture, os.ID) :
                                                                                             Utilities.CreateOSFriendlyName(os.OSReleaseIdDisplay, os.OSDescription, os.OSArchitecture, os.ID),
                                                                                     os.OSReleaseId, os.OSBuild, os.OSReleaseIdDisplay, os.ID,
                                                                                     os.OSVersion, os.OSArchitecture, os.OSDescription, ref pInfo, false);

                                         if (!pInfo.OSList.Contains(os_info, osInfoComparer))
                                             pInfo.OSList.Add(os_info);

                                         // Each newly seen OS rebuilds SupportedOSList as a new
                                         // sorted collection, so its setter raises notifications
                                         // once per new OS.
                                         if (!SupportedOSList.Contains(os_info, osInfoComparer))
                                         {
                                             List<OSInfo> temp = SupportedOSList.ToList();
                                             temp.Add(os_info);
                                             temp.Sort(osInfoComparer);
                                             SupportedOSList = new ObservableCollection<OSInfo>(temp);
                                         }
                                     }

                                     ProductInfo hold_prod = new ProductInfo();
                                     // When an entry with the same product ID and name already
                                     // exists, only this platform's SystemID is added to it; the
                                     // new pInfo, including its OS list, is discarded.
                                     if (!tempSupportedProductList.FindItemWithProductIdAndName(pInfo.ProductID, pInfo.Name, out hold_prod))
                                     {
                                         // FilterFunc is attached only to the entry kept for each
                                         // product ID and name.
                                         pInfo.FilterFunc = SupportedOSFilterFunction;
                                         tempSupportedProductList.Add(pInfo);
                                     }
                                     else
                                     {
                                         hold_prod.SystemIdList.Add(platform.SystemID);
                                     }
                                 }
                             }
                             catch (Exception ex)
                             {
                                 Logger.Default.WriteLine("Exception Initializing Supported Product List : {0}", ex.Message);
                             }
                         }

                         // Products are sorted by Name and stored through the property setter, so
                         // the lock and notifications apply; isInitialized is still false at this
                         // point, so reads made during those notifications still see an empty
                         // list.
                         SupportedProductList = new ProductInfoCollection(tempSupportedProductList.OrderBy(product => product.Name), OnSupportListItemSelectedCommand, OnSearchListItemOSSelectedCommand);
                         isHandlingSupportedPlatformListReady = false;

                         isInitialized = true; //cannot remove this because of the binding on SupportedPlatformsList (infopanel)
                                               // so we need to work internally with other as the RSD/offline may change it.

                         RaisePropertyChanged(nameof(SupportedProductListHasItems));
                         // Sent with a matching token once the list and the flags are in place.
                         Messenger.Default.Send(new NotificationMessage("InitSupportedProductListDone"), "InitSupportedProductListDone");
                     });
                }
            }
        }

        public virtual void ExecuteOnClearOSFilterCommand(bool raiseSelectedOsFilterPropertyChanged = false)
        {
            // The index is cleared first because its setter also resets the product index and the
            // search string.
            SelectedOSFilterIndex = -1;
            SelectedOSFilterName = string.Empty;
            SelectedOSFilter = null;

            if (raiseSelectedOsFilterPropertyChanged)
            {
                RaisePropertyChanged(nameof(SelectedOSFilter));//The only reason to enable this is to have updated information
                                                               //about the selected OS in the UIOptionsView trigger panels.
            }
        }

        //Used to open from UIOptionsView
        public bool TryToSelectOS(int index, OSInfo os)
        {
            if (os != null)
            {
                // The index and the OS object come from the caller and are not checked against
                // each other; the name is taken from the object.
                SelectedOSFilter = os;
                SelectedOSFilterIndex = index;
                SelectedOSFilterName = SelectedOSFilter.Name;

                //Need this for UIOptions page.
                RaisePropertyChanged(nameof(SearchResultsList));
                return true;
            }
            else
            {
                ExecuteOnClearOSFilterCommand();
                return false;
            }
        }

        public void SetSearchString(string searchTerm)
        {
            // Does nothing until a search string has been set at least once; an empty string
            // counts as set.
            if (ProductSearchString != null)
                ProductSearchString = searchTerm;
        }

        protected bool NameContainsSearchString(ProductInfo item)
        {
            char[] splitter = new char[1] { ' ' };
            // Matching uses whole words without regard to case: "xps 13" against "XPS 13 9310"
            // gives {"xps","13"} ⊆ {"xps","13","9310"}, so it matches, while "xp" does not match
            // "xps".
            string[] searchWords = ProductSearchString.ToLower().Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            string[] prodnameWords = item.Name.ToLower().Split(splitter, StringSplitOptions.RemoveEmptyEntries);

            // As an alternative, any search word equal to an entry in SystemIdList matches; search
            // words are lowercased, so only IDs that equal that lowercase form compare equal.
            return searchWords.All(sw => prodnameWords.Contains(sw))
                    || searchWords.Any(x => item.SystemIdList.Contains(x));
        }

        protected bool OSListContainsSelectedOSFilter(ProductInfo item)
        {
            // With no filter selected, every product passes.
            bool result = SelectedOSFilter == null;

            if (item != null && item.OSList != null && SelectedOSFilter != null)
            {
                OSInfoComparer osInfoComparer = new OSInfoComparer();
                result = item.OSList.Contains(SelectedOSFilter, osInfoComparer);
            }

            return result;
        }

        protected bool NameContainsSearchStringAndOSFilter(ProductInfo item)
        {
            return NameContainsSearchString(item) && OSListContainsSelectedOSFilter(item);
        }
        
        protected virtual void ExecuteOnSearchListItemSelectedCommand(ProductInfo data)
        {
            return;
        }

        protected virtual void ExecuteOnSearchListItemSelectedCommand(OSInfo data)
        {
            return;
        }

        private void ExecuteOnSupportListItemSelectedCommand(ProductInfo data)
        {
            foreach (var os in data.OSList)
            {
                // The comparison with true treats an unset IsSelected as false.
                os.IsSelected = data?.IsSelected == true;
            }
        }

        bool _selectedOsFilterChanging;
        private Nullable<bool> SupportedOSFilterFunction(OSInfo arg)
        {
            // Null means no filter is active; otherwise the result is whether arg has the same
            // SupportedOSID as the OS at the selected position in SupportedOSList.
            if (SelectedOSFilterIndex == -1)
            {
                return null;
            }

            OSInfo itemToSelect = SupportedOSList.ElementAt<OSInfo>(SelectedOSFilterIndex);
            return ( arg.SupportedOSID == itemToSelect.SupportedOSID );
        }

        protected void OnOSFilterSectionChanged(OSFilterSelectionMessage obj)
        {
            // Only messages aimed at this instance count, and only after the first build has
            // completed.
            if (obj.Target == this && isInitialized) // note : this view model keeps its last update accross the sessions, so we need to cheeck for the initialized in addition to Target  
            {
                // The fields are written directly, bypassing the SelectedOSFilterIndex setter, so
                // the product index and search string are not reset here.
                selectedOSFilterIndex = obj.SelectedIndex;
                selectedOSFilter = obj.SelectedOS;

                //This must be duplicated here even if it is also in AppSettings so that all our view models
                // have a consistent view of the currently selected OS and not lagging by one step.
                SelectedOSFilterName = (SelectedOSFilter != null && !string.IsNullOrEmpty(SelectedOSFilter.Name)) ? SelectedOSFilter.Name : string.Empty;
                // When ShowNonDPBCompliantPlatforms is true, SearchResultsList also includes
                // products whose DPBCompliant is false.
                ShowNonDPBCompliantPlatforms = obj.ShowDPBCompliantPlatforms;

                if (!_selectedOsFilterChanging)
                {
                    RaisePropertyChanged(nameof(SearchResultsList));
                }
            }
        }
        /// <summary>
        /// Starts true, so all products are listed until a message sets it otherwise.
        /// </summary>
        private bool ShowNonDPBCompliantPlatforms = true;

        public delegate void SearchResultsChangedEventHandler();
    }
}
