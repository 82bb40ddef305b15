/*
 * Backs the editor for the user's saved product list, keeping an editable collection in step with
 * the supported-product list inherited from the base search view model. OnLoaded starts the
 * platform download, fills a backup copy of the saved list, clears the OS filter and turns on edit
 * mode. Once "InitSupportedProductListDone" arrives (RegisterMessages must run first), the saved
 * list is loaded and synced, and selection flags are pushed onto the supported list. Search-result
 * clicks then add merged clones or remove whole products or single OSes, keeping each product's
 * tri-state IsSelected (true, null for partial, false) consistent with its OS selections. Save
 * serializes the list and broadcasts; closing without saving restores from the backup and resyncs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

using Z.ExtensionMethods;

using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;

using Logger = IXVEVO.ImageAssistant.ImagePal.Common.Logger;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class EditMyProductsViewModel : ProductListSearchViewModel
    {
		/// <summary>
		/// Filled in OnLoaded and read back into EditableMyProductsList by OnClose, so closing
		/// without saving can roll the editable list back to its state when the window opened.
		/// </summary>
		private ProductInfoCollection editableMyProductsListCopy = new ProductInfoCollection();    // *ONLY* a COPY of the original My Products List IF EditableMyProductsList changes are NOT saved.

        private ProductInfoCollection editableMyProductsList;

        /// <summary>
        /// The setter moves the CollectionChanged handler from the old list to the new one, so only
        /// the current list drives EditableMyProductListHasItems. The field swap and subscription
        /// happen under EditableProductListLock, so a snapshot taken under that lock sees either
        /// the old list or the new one, never a half-updated state.
        /// </summary>
        public ProductInfoCollection EditableMyProductsList
        {
            get { return (editableMyProductsList); }
            set
            {
                var oldList = editableMyProductsList;
                if (oldList != null)
                {
                    oldList.CollectionChanged -= EditableMyProductsList_CollectionChanged;
                }
                lock (EditableProductListLock)
                {
                    editableMyProductsList = value;
                    if (editableMyProductsList != null)
                    {
                        editableMyProductsList.CollectionChanged += EditableMyProductsList_CollectionChanged;
                    }
                }

                // Replacing the list raises no CollectionChanged, so the flag is recomputed here;
                // a null or empty list gives false.
                EditableMyProductListHasItems = editableMyProductsList != null && editableMyProductsList.Count > 0;

                RaisePropertyChanged("EditableMyProductsList");
            }
        }

		private bool editableProductListHasItems;
        /// <summary>
        /// The flag only acts on a real change: it broadcasts "true" or "false" under the
        /// "EditableProductListHasChanged" token and then raises PropertyChanged. Setting the same
        /// value again sends nothing, so listeners never get duplicate notifications.
        /// </summary>
        public bool EditableMyProductListHasItems
        {
            get { return (editableProductListHasItems); }
            set
            {
                if (editableProductListHasItems != value)
                {
                    editableProductListHasItems = value;
                    if (editableProductListHasItems)
                        Messenger.Default.Send(new NotificationMessage("true"), "EditableProductListHasChanged");
                    else
                        Messenger.Default.Send(new NotificationMessage("false"), "EditableProductListHasChanged");

                    RaisePropertyChanged("EditableMyProductListHasItems");
                }
            }
        }

        // Override SupportedProductList
        public override ProductInfoCollection SupportedProductList 
        { 
            get => supportedProductList; 
            // Same hand-over pattern as EditableMyProductsList: unhook the old list, hook the new
            // one. It also raises SearchResultsList so bindings on the search results refresh
            // whenever the supported list is replaced.
            set
            {
                var oldList = supportedProductList;
                if (oldList != null)
                {
                    oldList.CollectionChanged -= SupportedProductList_CollectionChanged;
                }
                supportedProductList = value;
                if (supportedProductList != null)
                {
                    supportedProductList.CollectionChanged += SupportedProductList_CollectionChanged;
                }
                RaisePropertyChanged("SupportedProductList");
                RaisePropertyChanged("SearchResultsList");
            } 
        }

        /// <summary>
        /// The constructor assigns the field directly and enables WPF collection synchronization
        /// with the shared lock, so bindings can read the list while it is changed from other
        /// threads. Because the setter is bypassed, this first list gets no CollectionChanged
        /// subscription until a list is assigned through the property.
        /// </summary>
        public EditMyProductsViewModel()
        {
            //initialize these objects early in case they are asked for before OnLoaded function can run to create real ones.
            editableMyProductsList = new ProductInfoCollection();
            BindingOperations.EnableCollectionSynchronization(editableMyProductsList, EditableProductListLock);
        }

		/// <summary>
		/// Must be called before the supported list finishes initializing; otherwise the message is
		/// missed and the editable list is never loaded or synced.
		/// </summary>
		public void RegisterMessages()
		{
			Messenger.Default.Register<NotificationMessage>(this, "InitSupportedProductListDone", OnSupportedProductListInitialized);
		}

        #region General Stuff
        /// <summary>
        /// Runs in this order: start the platform download, fill the backup copy, clear any OS
        /// filter without further side effects (false), then put the download view model into edit
        /// mode.
        /// </summary>
        public void OnLoaded()
        {
            WfBaseViewModel.Locator.SupportedPlatforms.Service.Download(false);

            editableMyProductsListCopy.DeserializeItems(null, true);

            // Clears out current OS filters before list is loaded
            ExecuteOnClearOSFilterCommand(false);

            WfBaseViewModel.Locator.WfDownloadSoftpaqsViewModel.IsMyProductListEditMode = true;
        }
        #endregion

        #region Actual Device List Stuff

        /// <summary>
        /// Initialization must come first because the sync reads EditableMyProductsList and copies
        /// data onto its items.
        /// </summary>
        private void OnSupportedProductListInitialized(NotificationMessage obj)
        {
            InitializeEditableMyProductsList();
            SyncEditableMyProductListAndSupportedProductList();
        }

        /// <summary>
        /// The new collection is built with OnMyProductListItemSelectedCommand so its items can
        /// call it. It is then filled from the saved data and assigned through the property, so the
        /// change handler and the has-items flag are set up.
        /// </summary>
        private void InitializeEditableMyProductsList()
        {
            var newEditableProductList = new ProductInfoCollection(OnMyProductListItemSelectedCommand);

            newEditableProductList.DeserializeItems(null, false);

            // Disambiguate target OSs to be only those applicable to the PRODUCT'S platform
            foreach (var product in newEditableProductList)
            {
                foreach (var os in product.OSList)
                {
                    var plats = Models.SupportedPlatforms.PlatformInfoFromId(Models.SupportedPlatforms.Items, product.ProductID, true);
                    var result = false;
                    if (plats != null && plats.Any())
                    {
                        result = plats[0].IsSupported(os.OSVersion, os.OSArchitecture, os.ReleaseID, os.OSBranch, WorkFlowType.DownloadSoftpaqs, false);
                    }
                }
            }
            // Assigning through the property rather than the field hooks CollectionChanged and
            // raises the change notification.
            EditableMyProductsList = newEditableProductList;
        }

        private void SyncEditableMyProductListAndSupportedProductList()
        {
            // Keyed by SupportedOSID. Duplicate IDs make ToDictionary throw, and this happens
            // before the try block, so that exception is not caught by the logger below.
            var dict = SupportedOSList.ToDictionary(o => o.SupportedOSID);

            try
            {
                ProductInfo[] productsCopy;
                lock (EditableProductListLock)
                {
                    // Only the snapshot is taken under the lock; the products themselves are
                    // changed outside it.
                    productsCopy = EditableMyProductsList.ToArray();
                }

                foreach (var product in productsCopy)
                {
                    // Products are matched by ProductID, and display data from the supported entry
                    // (name, family, system IDs) overwrites the stored values.
                    var pi = SupportedProductList.FirstOrDefault(si => si.ProductID == product.ProductID);
                    if (pi != null)
                    {
                        product.Name = pi.Name;
                        product.SystemFamily = pi.SystemFamily;
                        product.SystemIdList = pi.SystemIdList;
                    }

                    foreach (var os in product.OSList)
                    {
                        OSInfo osInfo;
                        // OS details are refreshed from the supported OS catalogue. An OS whose ID
                        // is no longer in the catalogue keeps its stored values.
                        if (dict.TryGetValue(os.SupportedOSID, out osInfo))
                        {
                            os.Name = osInfo.Name;
                            os.ReleaseID = osInfo.ReleaseID;
                            os.OSVersion = osInfo.OSVersion;
                            os.OSArchitecture = osInfo.OSArchitecture;
                            os.OSDescription = osInfo.OSDescription;
							os.OSBranch = osInfo.OSBranch;
                        }

                        // Marks the matching OS in the supported product as selected. When pi is
                        // null, the ?. operator yields null and nothing is marked.
                        osInfo = pi?.OSList.FirstOrDefault(oi => oi.SupportedOSID == os.SupportedOSID);
                        if (osInfo != null)
                            osInfo.IsSelected = true;
                    }

                    if (pi == null)
                        continue;

                    // The supported product's tri-state is set by comparing OS counts. For
                    // example, if the supported product has 4 OSes and the saved entry has 4, it
                    // becomes true; if the saved entry has 2, it becomes null (partial).
                    if (pi.OSList.Count == product.OSList.Count)
                        pi.IsSelected = true;
                    else
                        pi.IsSelected = null;
                }
            }
            catch (Exception e)
            {
                // The failure is logged and execution continues to the notifications below, so
                // products handled before the exception keep their updates.
                Logger.Default.WriteLine("SyncEditableMyProductListAndSupportedProductList threw an Exception {0}", e.Message);
            }

            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SupportedProductsList");

            // Tells other parts of the app that the user's product list may have changed after the
            // sync.
            Messenger.Default.Send(new NotificationMessage("UserSavedProductListHasChanged"), "UserSavedProductListHasChanged");
        }

        void EditableMyProductsList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Recomputed on every add, remove or clear. A sender that is not an
            // ObservableCollection<ProductInfo> yields false.
            EditableMyProductListHasItems = sender is System.Collections.ObjectModel.ObservableCollection<ProductInfo> collection && collection.Any();
        }

        private void SupportedProductList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Static, so every instance and the WPF collection synchronization share one lock object.
        /// </summary>
        public static object EditableProductListLock = new object();

        /// <summary>
        /// A product checkbox in the My Products list pushes its state down to all its OSes. A null
        /// (partial) state counts as not selected, so every OS is deselected.
        /// </summary>
        private void ExecuteOnMyProductListItemSelectedCommand(ProductInfo data)
        {
            foreach (var osInfo in data.OSList)
            {
                osInfo.IsSelected = (data?.IsSelected == true);
            }
        }

        /// <summary>
        /// Handles a click on a product row in the search results. Without an OS filter, a
        /// partially selected product either turns false (removed, its selected OSes cleared) or is
        /// forced true and added. A product with all or none of its OSes selected copies its own
        /// state to every OS and is then added or removed. With a filter active, it is added when
        /// FlattenedIsSelected is true, removed when IsSelected is false, and otherwise only its
        /// unselected OSes are removed one by one.
        /// </summary>
        protected override void ExecuteOnSearchListItemSelectedCommand(ProductInfo selectedProduct)
        {
            if (selectedProduct == null)
            {
                return;
            }
            if (SelectedOSFilter == null || SelectedOSFilterIndex == -1)
            {
                // Optional OS Filter not set; not related to OS checkboxes, for what that's worth
                // Just use regular system item
                if (selectedProduct.OSList.Count > selectedProduct.SelectedOSList.Count)
                {
                    // Not all OSes available here selected already
                    if (selectedProduct.IsSelected == false)
                    {
                        // Product is to be deselected entirely
                        ExecuteOnRemoveProductFromMyProductListCommand(selectedProduct);
                        // After removal, the OSes that were still checked in the search row are
                        // cleared so the row matches the list.
                        foreach (var os in selectedProduct.SelectedOSList)
                        {
                            os.IsSelected = false;
                        }
                    }
                    else
                    {
                        // A null (partial) click is turned into a full selection before adding, so
                        // the product is not left in the tri-state.
                        selectedProduct.IsSelected = true;
                        ExecuteOnAddToMyProductListCommand();
                    }
                }
                else
                {
                    // All OSes selected, or none selected already

                    foreach (var os in selectedProduct.OSList)
                    {
                        os.IsSelected = selectedProduct.IsSelected == true;
                    }
                    if (selectedProduct.IsSelected == true)
                    {
                        // product item is to be "selected", if is already, nothing happens
                        ExecuteOnAddToMyProductListCommand();
                    }
                    else
                    {
                        // it was selected previously, now it is to be removed
                        ExecuteOnRemoveProductFromMyProductListCommand(selectedProduct);
                        // Set explicitly after removal so the row ends in a plain false state, not
                        // null.
                        selectedProduct.IsSelected = false;
                    }
                }
            }
            else
            {
                if (selectedProduct.FlattenedIsSelected == true)
                {
                    // Product item is to be "selected", if is already, nothing happens
                    ExecuteOnAddToMyProductListCommand();
                }
                else if (selectedProduct.IsSelected == false)
                {
                    // The row item itself is to be "removed", if was selected previously
                    ExecuteOnRemoveProductFromMyProductListCommand(selectedProduct);
                }
                else
                {
                    // Remove all OSes not selected
                    foreach (var os in selectedProduct.OSList)
                    {
                        if (os.IsSelected == false)
                        {
                            ExecuteOnRemoveProductOSFromMyProductListCommand(os);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles an OS checkbox in the search results: the parent's tri-state is updated first,
        /// then the OS is added or removed. When checking: a parent that was false with a single OS
        /// becomes true, and a parent that was null with all OSes now selected becomes true. Every
        /// other case becomes null, including a false parent with 3 OSes getting its first one
        /// checked.
        /// </summary>
        protected override void ExecuteOnSearchListItemSelectedCommand(OSInfo data)
        {
            if (data.ParentProduct != null)
            {
                if (data.IsSelected)
                {
                    if (data.ParentProduct.IsSelected == false && data.ParentProduct.OSList.Count == 1)
                    {
                        data.ParentProduct.IsSelected = true;
                    }
                    else if (data.ParentProduct.IsSelected == null && data.ParentProduct.SelectedOSList.Count == data.ParentProduct.OSList.Count)
                    {
                        data.ParentProduct.IsSelected = true;
                    }
                    else
                    {
                        data.ParentProduct.IsSelected = null;
                    }
                    ExecuteOnAddToMyProductListCommand();
                }
                else
                {
                    // When unchecking: a parent with one OS, or with no selected OSes left,
                    // becomes false. If 2 of 3 are still checked, the parent becomes null.
                    if (data.ParentProduct.OSList.Count == 1 || data.ParentProduct.SelectedOSList.Count == 0)
                    {
                        // If the parent product only has this one os, so removal deselects the parent,
                        // OR user is deselecting the LAST selected OS, (& I think we can count the click as a request to have none selected)...
                        // set parent product's selection to false
                        data.ParentProduct.IsSelected = false;
                    }
                    else if (data.ParentProduct.SelectedOSList.Count < data.ParentProduct.OSList.Count)
                    {
                        // Since we are here, we should have at least two still-selected OSes...
                        data.ParentProduct.IsSelected = null;
                    }
                    ExecuteOnRemoveProductOSFromMyProductListCommand(data);
                }
            }
        }

        /// <summary>
        /// The command is created on first access and cached, so every binding gets the same
        /// instance.
        /// </summary>
        public RelayCommand<ProductInfo> OnMyProductListItemSelectedCommand => onMyProductListItemSelectedCommand ?? (onMyProductListItemSelectedCommand = new RelayCommand<ProductInfo>(data => ExecuteOnMyProductListItemSelectedCommand(data)));

        private RelayCommand<ProductInfo> onMyProductListItemSelectedCommand;


        #endregion

        #region Save Changes

        public RelayCommand OnSaveMyProductListCommand => onSaveMyProductListCommand ?? (onSaveMyProductListCommand = new RelayCommand(() => ExecuteOnSaveMyProductListCommand()));

        RelayCommand onSaveMyProductListCommand;


        /// <summary>
        /// Unless a save is under way, the list is restored from the backup, every supported
        /// product is unselected, and the sync reapplies the saved selections. The OS filter is
        /// cleared and edit mode turned off in every case.
        /// </summary>
        public void OnClose()
        {
            if (!_isSaving && EditableMyProductsList != null)
            {
                EditableMyProductsList.DeserializeItems(editableMyProductsListCopy, false);
                // We need to have UNSELECTED everything in the SupportedProductList
                foreach(var item in SupportedProductList)
                {
                    item.IsSelected = false;
                }
                SyncEditableMyProductListAndSupportedProductList();
            }

            // Clears OS Filter if set
            ExecuteOnClearOSFilterCommand(false);

			WfBaseViewModel.Locator.WfDownloadSoftpaqsViewModel.IsMyProductListEditMode = false;
        }

        /// <summary>
        /// Stays true only while ExecuteOnSaveMyProductListCommand sends its messages. If closing
        /// the window reaches OnClose during that Send, the rollback is skipped so the newly saved
        /// list is kept.
        /// </summary>
        bool _isSaving = false;

        /// <summary>
        /// Edit mode is turned off first, then the list is written out, listeners are told, and the
        /// window is asked to close while _isSaving guards OnClose.
        /// </summary>
        private void ExecuteOnSaveMyProductListCommand()
        {
            WfBaseViewModel.Locator.WfDownloadSoftpaqsViewModel.IsMyProductListEditMode = false;
            if (EditableMyProductsList != null)
            {
                _isSaving = true;
                EditableMyProductsList.SerializeItems();
                Messenger.Default.Send(new NotificationMessage("UserSavedProductListHasChanged"), "UserSavedProductListHasChanged");
                Messenger.Default.Send(new NotificationMessage("CloseMyProductsListWindow"), "CloseMyProductsListWindow");
                _isSaving = false;
            }
        }
        #endregion

        #region Edit List

        /// <summary>
        /// Takes every search result whose IsSelected is true or null. Each one is merged with any
        /// saved entries of the same Name: the selected OSes from both are gathered, deduplicated
        /// with OSInfoComparer, sorted by name, all marked selected and put on a clone. For
        /// example, saved "X" with OS A and B plus a search "X" with C selected gives one clone
        /// with A, B and C. The old same-name entries are removed only after all clones are added.
        /// </summary>
        private void ExecuteOnAddToMyProductListCommand()
        {
            var searchResults = SearchResultsList.Where(p => p != null && !(p.IsSelected == false));
            // A holding list for the saved entries that the new clones replace.
            ProductInfoCollection productSource = new ProductInfoCollection(null);
            OSInfoComparer comparer = new OSInfoComparer();

            if (EditableMyProductsList == null)
            {
                EditableMyProductsList = new ProductInfoCollection(OnMyProductListItemSelectedCommand);
            }
            foreach (var item in searchResults)
            {
                // This query runs lazily when the inner loop starts, so a clone added for an
                // earlier search result with the same Name is also matched and merged.
                IEnumerable<ProductInfo> productDupesInEMPL = EditableMyProductsList.Where(p => p.Name == item.Name);
                List<OSInfo> oses = new List<OSInfo>();

                foreach (var product in productDupesInEMPL)
                {
                    productSource.Add(product);
                    oses.AddRange(product.SelectedOSList);
                }

                ProductInfo clone = item.Clone();
                oses.AddRange(clone.SelectedOSList);
                clone.OSList = new List<OSInfo>(oses.Distinct(comparer).OrderBy(o => o.Name));
                clone.SetIsSelectedWithoutToggle(true);

                foreach( var os_o in clone.OSList )
                {
                    os_o.IsSelected = true;
                }

                EditableMyProductsList.Add(clone);
            }

            foreach (var item in productSource)
            {
                EditableMyProductsList.Remove(item);
            }

            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");

        }

        public RelayCommand OnRemoveAllFromMyProductList => onRemoveAllFromMyProductList ?? (onRemoveAllFromMyProductList = new RelayCommand(() => ExecuteOnRemoveAllFromMyProductListCommand()));

        RelayCommand onRemoveAllFromMyProductList;

        void ExecuteOnRemoveAllFromMyProductListCommand()
        {
            if (EditableMyProductsList != null)
            {
                // Supported-list selection flags are cleared for each saved product, working from
                // an array snapshot, before the list itself is emptied.
                foreach (var item in EditableMyProductsList.ToArray())
                {
                    SupportedProductList.ClearSelectionFlags(item);
                }

                EditableMyProductsList.Clear();
            }

            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");
        }

        public RelayCommand<ProductInfo> OnRemoveProductFromMyProductList => onRemoveProductFromMyProductList ?? (onRemoveProductFromMyProductList = new RelayCommand<ProductInfo>(p => ExecuteOnRemoveProductFromMyProductListCommand(p)));

        RelayCommand<ProductInfo> onRemoveProductFromMyProductList;

        /// <summary>
        /// Accepts either instance of a product. If p is the saved entry itself, the supported
        /// flags are cleared and p is removed. If p is the supported-list entry, the saved entry
        /// with the same ProductID is removed, and the supported flags are left for the caller to
        /// handle.
        /// </summary>
        void ExecuteOnRemoveProductFromMyProductListCommand(ProductInfo p)
        {
            if (EditableMyProductsList.Contains(p))
            {
                SupportedProductList.ClearSelectionFlags(p);
                EditableMyProductsList.Remove(p);
            }
            else if (SupportedProductList.Contains(p))
            {
                var epProd = EditableMyProductsList.FirstOrDefault(pi => pi.ProductID == p.ProductID);

                if (epProd != null)
                {
                    EditableMyProductsList.Remove(epProd);
                }
            }

			RaisePropertyChanged("EditableMyProductsList");
			RaisePropertyChanged("SortedEditableMyProductsList");
        }

        public RelayCommand<OSInfo> OnRemoveProductOSFromMyProductList => onRemoveProductOSFromMyProductList ?? (onRemoveProductOSFromMyProductList = new RelayCommand<OSInfo>(o => ExecuteOnRemoveProductOSFromMyProductListCommand(o)));

        RelayCommand<OSInfo> onRemoveProductOSFromMyProductList;

        /// <summary>
        /// First deselects the OS in the supported list and sets that product to false when none of
        /// its OSes remain selected, or null otherwise. Then the OS is removed from the matching
        /// saved product.
        /// </summary>
        void ExecuteOnRemoveProductOSFromMyProductListCommand(OSInfo o)
        {
            if (o != null)
            {
                // Deselect the subproduct in the Search Results, if it's there
                var ep = o.ParentProduct;
                // Checked before any changes, because o may belong to the supported-list copy
                // instead of the saved entry.
                var epWasInEMPL = EditableMyProductsList.Contains(ep);
                var supProd = SupportedProductList.FirstOrDefault(p => p.ProductID == ep.ProductID);    // Keep api and system info, nuke upon removal (or whenever SupportedProductList is refreshed)
                if (supProd != null)
                {
                    var supOS = supProd.OSList.FirstOrDefault(os => os.SupportedOSID == o.SupportedOSID);
                    if (supOS != null)
                    {
                        supOS.IsSelected = false;
                    }

                    if (supProd.SelectedOSList.Count == 0)
                    {
                        supProd.IsSelected = false;
                    }
                    else
                    {
                        supProd.IsSelected = null;
                    }
                }
                // Remove the OS from the EditableMyProductsList
                if (!epWasInEMPL)
                {
                    // The saved entry is looked up by ProductID. If there is no saved product, or
                    // it lacks this OS, only the supported-list deselection above takes effect.
                    ep = EditableMyProductsList.FirstOrDefault(p => p.ProductID == ep.ProductID);   // Get the one in EMPL instead of ESPL
                    if (ep == null) { return; }     // Tucked in HERE because why would we check before we had the EMPL proper product info?

                    var epOS = ep.OSList.FirstOrDefault(os => os.SupportedOSID == o.SupportedOSID);
                    if (epOS == null) { return; }
                    ep.RemoveOS(epOS);
                }
                else
                {
                    // Remove the OS from the product, so we can see if there are any left for it
                    ep.RemoveOS(o);
                }

                // Nuke it from the EditableMyProductsList, even with this operation shuffeling to a new ProductInfo object.  If we left it alone, the thing would have stale OS listings in RAM.
                EditableMyProductsList.Remove(ep);

                // The product object is replaced by a clone only while OSes remain. For example, a
                // saved product with A and B loses A and is re-added at the end of the list with
                // B; removing B afterwards leaves it out entirely.
                if (ep.OSList.Count > 0)
                {
                    var clone = ep.Clone();
                    EditableMyProductsList.Add(clone);
                }

                RaisePropertyChanged("EditableMyProductsList");
                RaisePropertyChanged("SortedEditableMyProductsList");
            }
        }
        #endregion

        #region Search Results OnDevice Filter
        /// <summary>
        /// Keeps an item when its name matches the search and no saved entry has the same Name.
        /// </summary>
        private bool NameContainsSearchStringAndNotInEditableMyProductsList(ProductInfo item)
        {
            return (NameContainsSearchString(item) && !EditableMyProductsList.Any(p => p.Name == item.Name));
        }

        /// <summary>
        /// Keeps a matching item unless some saved entry with the same Name already has at least as
        /// many OSes. For example, an item with 3 OSes is hidden by a saved entry with 3, and still
        /// shown when the saved entry has 2.
        /// </summary>
        private bool NameContainsSearchStringAndNotAllProductOSAlreadySelected(ProductInfo item)
        {
            var result = NameContainsSearchString(item);
            var dupesInEMPL = EditableMyProductsList.Where(p => p.Name == item.Name);

            if (dupesInEMPL.Count() == 0)
            {
                return result;
            }

            foreach (var dupe in dupesInEMPL)
            {
                result = result && (dupe.OSList.Count() < item.OSList.Count());
            }

            return result;
        }

        private bool NameContainsSearchStringAndOSFilterAndNotAllProductOSAlreadySelected(ProductInfo item)
        {
            // Same rule as above, except the item must also contain the selected OS filter before
            // the OS counts are compared.
            var result = NameContainsSearchString(item) && OSListContainsSelectedOSFilter(item);
            var dupesInEMPL = EditableMyProductsList.Where(p => p.Name == item.Name);

            if (dupesInEMPL.Count() == 0)
            {
                return result;
            }

            foreach (var dupe in dupesInEMPL)
            {
                result = result && (dupe.OSList.Count() < item.OSList.Count());
            }

            return result;

        }
        #endregion
    }
}
