/*
 * Holds shared constants: string keys, data grid column names, a column index sentinel, the file
 * name for a saved product list and driver pack folder names. Most key constants carry their own
 * name as their value, but SdmClearSelectComponentMultiSelect and COL_UPDATEINFO do not, so code
 * should refer to the constant and never retype the string.
 */
namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    class Constants
    {
        internal const string EditableProductListHasChanged = "EditableProductListHasChanged";
        internal const string UserSavedProductListHasChanged = "UserSavedProductListHasChanged";
        internal const string ProductInfoSelectionChanged = "ProductInfoSelectionChanged";
        internal const string InitSupportedProductListDone = "InitSupportedProductListDone";
        internal const string SupportedPlatformListReady = "SupportedPlatformListReady";
        internal const string ClearCreateDriverPackAdvisories = "ClearCreateDriverPackAdvisories";
        internal const string EditMyProductsListButtonPressed = "EditMyProductsListButtonPressed";
        internal const string SoftPaqDownloadProductSelectionChanged = "SoftPaqDownloadProductSelectionChanged";
        internal const string RefreshEditMyProductListOSList = "RefreshEditMyProductListOSList"; //Use for refreshing the OSList.
        internal const string OSFilterSelectionChanged = "OSFilterSelectionChanged";
        internal const string CloseMyProductsListWindow = "CloseMyProductsListWindow";//Use in the MSATTEST MODE only: If there is no data available, close myProductList Window.
        internal const string SdmRbUpdateFilterChanged = "SdmRbUpdateFilterChanged";
        internal const string DriverPackRbDPUpdateFilterChanged = "DriverPackRbDPUpdateFilterChanged";
        public const string COL_UPDATEINFO = "UpdateInfo";
        public const string COL_UPDATEINFO_ID = "Id";
        /// <summary>
        /// A value of -1 stands for a data grid column that has not been added.
        /// </summary>
        public const int IndexOfUnaddedDataGridColumn = -1;
        /// <summary>
        /// A bare file name with no folder part.
        /// </summary>
        internal const string SavedMyProductsListPath = "MyProductList.xml";
        /// <summary>
        /// The value spells Selection while the constant name spells Select, so a hand-typed key
        /// matching the name would not match this value.
        /// </summary>
        internal const string SdmClearSelectComponentMultiSelect = "SdmClearSelectionComponentMultiSelect";
        internal const string GetDriverClearSelectComponentMultiSelect = "GetDriverClearSelectComponentMultiSelect";
        /// <summary>
        /// Folder names for custom packs, HP packs and drivers, given without path separators.
        /// </summary>
        internal const string CUSTOM_DRIVER_PACK_SUBFOLDER = "CustomDriverPack";
        internal const string HP_DRIVER_PACK_SUBFOLDER = "HPDriverPack";
        internal const string DRIVERS_SUBFOLDER    = "Drivers";
        
    }
}
