using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// An operating system supported by a product (from the supported platforms list), as listed in My Products
    /// </summary>
    public class OSInfo : ObservableObject
    {
        private bool _isSelected;

        public OSInfo()
        {
        }

        public OSInfo(string name, string releaseId, string osBuildId, string displayVersion, string supportedOSID,
                      string osVersion, string osArchitecture, string osDescription, ref ProductInfo parentProduct, bool isSelected)
        {
            Name = name;
            ReleaseID = releaseId;
            OsBuildId = osBuildId;
            DisplayVersion = displayVersion;
            SupportedOSID = supportedOSID;
            OSVersion = osVersion;
            OSArchitecture = osArchitecture;
            OSDescription = osDescription;
            OSBranch = OSWindows.BranchFromDescription(osDescription);
            ParentProduct = parentProduct;
            _isSelected = isSelected;
        }

        public string Name { get; set; }
        public string ReleaseID { get; set; }
        public string OsBuildId { get; set; }
        public string DisplayVersion { get; set; }
        public string SupportedOSID { get; set; }
        public string OSVersion { get; set; }
        public string OSArchitecture { get; set; }
        public string OSDescription { get; set; }
        public string OSBranch { get; set; }

        /// <summary>
        /// The product this OS entry belongs to
        /// </summary>
        public ProductInfo ParentProduct { get; set; }

        /// <summary>
        /// Command run when the user ticks or unticks this OS (set by the list holding the product)
        /// </summary>
        public RelayCommand<OSInfo> SelectedCommand { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(() => IsSelected, ref _isSelected, value);
        }

        /// <summary>
        /// Copy of this OS entry for another product entry
        /// </summary>
        public OSInfo Clone(ProductInfo parentProduct)
        {
            var copy = (OSInfo)MemberwiseClone();
            copy.ParentProduct = parentProduct;
            return copy;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
