using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// A product (from the supported platforms list) with its system ids and the OSes it supports, as listed in My Products
    /// </summary>
    public class ProductInfo : ObservableObject
    {
        private bool? _isSelected = false;
        private List<OSInfo> _osList = new List<OSInfo>();

        public string Name { get; set; }
        public string ProductID { get; set; }
        public string SystemFamily { get; set; }
        public bool DPBCompliant { get; set; }
        public List<string> SystemIdList { get; set; } = new List<string>();

        /// <summary>
        /// Tells whether an OS passes the OS filter of the list: null when no filter is set
        /// </summary>
        public Func<OSInfo, bool?> FilterFunc { get; set; }

        /// <summary>
        /// Command run when the user ticks or unticks this product (set by the list holding the product)
        /// </summary>
        public RelayCommand<ProductInfo> SelectedCommand { get; set; }

        /// <summary>
        /// OSes of the product; each one gets this product as parent
        /// </summary>
        public List<OSInfo> OSList
        {
            get => _osList;
            set
            {
                _osList = value ?? new List<OSInfo>();
                foreach (var os in _osList)
                {
                    os.ParentProduct = this;
                }
                RaisePropertyChanged(nameof(OSList));
                RaisePropertyChanged(nameof(SelectedOSList));
            }
        }

        /// <summary>
        /// The selected OSes of the product
        /// </summary>
        public List<OSInfo> SelectedOSList
        {
            get { return OSList.Where(os => os.IsSelected).ToList(); }
        }

        /// <summary>
        /// true: all OSes selected, false: none, null: some. Setting true or false selects or unselects every OS.
        /// </summary>
        public bool? IsSelected
        {
            get => _isSelected;
            set
            {
                if (value.HasValue)
                {
                    foreach (var os in OSList)
                    {
                        os.IsSelected = value.Value;
                    }
                }
                Set(() => IsSelected, ref _isSelected, value);
                RaisePropertyChanged(nameof(SelectedOSList));
                RaisePropertyChanged(nameof(FlattenedIsSelected));
            }
        }

        /// <summary>
        /// Selection of the OSes that pass the OS filter (all OSes without filter): true when they are all selected.
        /// Setting it selects or unselects them and updates IsSelected.
        /// </summary>
        public bool FlattenedIsSelected
        {
            get
            {
                var filtered = FilteredOSes().ToList();
                return filtered.Count > 0 && filtered.All(os => os.IsSelected);
            }
            set
            {
                foreach (var os in FilteredOSes())
                {
                    os.IsSelected = value;
                }
                UpdateIsSelectedFromOSes();
                RaisePropertyChanged(nameof(FlattenedIsSelected));
            }
        }

        private IEnumerable<OSInfo> FilteredOSes()
        {
            return FilterFunc == null ? OSList : OSList.Where(os => FilterFunc(os) != false);
        }

        private void UpdateIsSelectedFromOSes()
        {
            int selected = OSList.Count(os => os.IsSelected);
            bool? state = selected == 0 ? false : (selected == OSList.Count ? (bool?)true : null);
            SetIsSelectedWithoutToggle(state);
        }

        /// <summary>
        /// Sets IsSelected without selecting or unselecting the OSes
        /// </summary>
        public void SetIsSelectedWithoutToggle(bool? isSelected)
        {
            Set(() => IsSelected, ref _isSelected, isSelected);
        }

        /// <summary>
        /// Removes an OS from the product
        /// </summary>
        public void RemoveOS(OSInfo os)
        {
            if (os != null && OSList.Remove(os))
            {
                UpdateIsSelectedFromOSes();
                RaisePropertyChanged(nameof(OSList));
                RaisePropertyChanged(nameof(SelectedOSList));
            }
        }

        /// <summary>
        /// Deep copy: the OSes are copied with the copy as parent
        /// </summary>
        public ProductInfo Clone()
        {
            var copy = new ProductInfo
            {
                Name = Name,
                ProductID = ProductID,
                SystemFamily = SystemFamily,
                DPBCompliant = DPBCompliant,
                SystemIdList = new List<string>(SystemIdList),
                FilterFunc = FilterFunc,
                SelectedCommand = SelectedCommand,
                _isSelected = _isSelected
            };
            copy.OSList = OSList.Select(os => os.Clone(copy)).ToList();
            return copy;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
