/*
 * Holds a list of products and hands each product added through Add or Insert the list's selection
 * commands, for both the product and its OSes. SerializeItems writes the whole list as XML into
 * the MyProductsList setting and saves the configuration. DeserializeItems rebuilds the list
 * either from deep clones of another list or, through Load, from that saved XML. The lookup and
 * unselect helpers match products by id, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using GalaSoft.MvvmLight.Command;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// A list of products (My Products, supported products, search results). Products added get the list's
    /// selection commands. My Products is kept in the MyProductsList setting as XML:
    /// &lt;MyProducts&gt;&lt;Product Name ProductID SystemFamily DPBCompliant IsSelected&gt;&lt;SystemId/&gt;&lt;OS .../&gt;&lt;/Product&gt;&lt;/MyProducts&gt;
    /// </summary>
    public class ProductInfoCollection : ObservableCollection<ProductInfo>
    {
        /// <summary>
        /// These element names are shared by SerializeItems and Load. Renaming one breaks reading
        /// lists that are already saved.
        /// </summary>
        private const string ROOT = "MyProducts";
        private const string PRODUCT = "Product";
        private const string SYSTEM_ID = "SystemId";
        private const string OS = "OS";

        /// <summary>
        /// Both commands stay null unless a constructor supplies them. While null, InsertItem
        /// leaves the items' own commands untouched.
        /// </summary>
        private readonly RelayCommand<ProductInfo> _productSelectedCommand;
        private readonly RelayCommand<OSInfo> _osSelectedCommand;

        public ProductInfoCollection()
        {
        }

        /// <summary>
        /// Only the product command is set here, so OSes of products added to this list keep
        /// whatever command they already have.
        /// </summary>
        public ProductInfoCollection(RelayCommand<ProductInfo> productSelectedCommand)
        {
            _productSelectedCommand = productSelectedCommand;
        }

        /// <summary>
        /// The commands are stored before the products are added, so InsertItem can hand them to
        /// each one.
        /// </summary>
        public ProductInfoCollection(IEnumerable<ProductInfo> products, RelayCommand<ProductInfo> productSelectedCommand, RelayCommand<OSInfo> osSelectedCommand)
        {
            _productSelectedCommand = productSelectedCommand;
            _osSelectedCommand = osSelectedCommand;
            if (products != null)
            {
                foreach (var product in products)
                {
                    Add(product);
                }
            }
        }

        /// <summary>
        /// Every Add and Insert passes through here, and null items are inserted unchanged. Only
        /// OSes already in OSList at insertion get the OS command; an OSList assigned later does
        /// not receive it.
        /// </summary>
        protected override void InsertItem(int index, ProductInfo item)
        {
            if (item != null)
            {
                if (_productSelectedCommand != null)
                {
                    item.SelectedCommand = _productSelectedCommand;
                }
                if (_osSelectedCommand != null)
                {
                    foreach (var os in item.OSList)
                    {
                        os.SelectedCommand = _osSelectedCommand;
                    }
                }
            }
            base.InsertItem(index, item);
        }

        /// <summary>
        /// Finds the product with this id and name
        /// </summary>
        public bool FindItemWithProductIdAndName(string productId, string name, out ProductInfo product)
        {
            // Id and name must both match, ignoring case. If there are duplicates the first match
            // wins, and product is null when nothing matches.
            product = this.FirstOrDefault(p => p != null &&
                                               string.Equals(p.ProductID, productId, StringComparison.OrdinalIgnoreCase) &&
                                               string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            return product != null;
        }

        /// <summary>
        /// Unselects the entry of this list for the product (same id) and its OSes
        /// </summary>
        public void ClearSelectionFlags(ProductInfo product)
        {
            // A null product does nothing.
            if (product == null)
            {
                return;
            }
            // Matching is by ProductID only, so every entry with that id is unselected, whatever
            // its name. Setting IsSelected to false also unselects each of its OSes through
            // ProductInfo's setter.
            foreach (var item in this.Where(p => p != null && string.Equals(p.ProductID, product.ProductID, StringComparison.OrdinalIgnoreCase)))
            {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Saves the list as My Products (MyProductsList setting, written to the configuration file)
        /// </summary>
        public void SerializeItems()
        {
            // Null strings are written as empty attributes. A partial selection (IsSelected null)
            // is written as an empty string, which Load reads back as null because bool.TryParse
            // fails on it.
            var root = new XElement(ROOT,
                this.Where(p => p != null).Select(p => new XElement(PRODUCT,
                    new XAttribute("Name", p.Name ?? string.Empty),
                    new XAttribute("ProductID", p.ProductID ?? string.Empty),
                    new XAttribute("SystemFamily", p.SystemFamily ?? string.Empty),
                    new XAttribute("DPBCompliant", p.DPBCompliant),
                    new XAttribute("IsSelected", p.IsSelected.HasValue ? p.IsSelected.Value.ToString() : string.Empty),
                    p.SystemIdList.Select(id => new XElement(SYSTEM_ID, id)),
                    p.OSList.Select(os => new XElement(OS,
                        new XAttribute("Name", os.Name ?? string.Empty),
                        new XAttribute("SupportedOSID", os.SupportedOSID ?? string.Empty),
                        new XAttribute("OSVersion", os.OSVersion ?? string.Empty),
                        new XAttribute("OSArchitecture", os.OSArchitecture ?? string.Empty),
                        new XAttribute("OSDescription", os.OSDescription ?? string.Empty),
                        new XAttribute("ReleaseID", os.ReleaseID ?? string.Empty),
                        new XAttribute("OsBuildId", os.OsBuildId ?? string.Empty),
                        new XAttribute("DisplayVersion", os.DisplayVersion ?? string.Empty),
                        new XAttribute("OSBranch", os.OSBranch ?? string.Empty),
                        new XAttribute("IsSelected", os.IsSelected))))));

            // The XML is stored as a single unformatted string in the setting and is then
            // persisted with CfgSettings.
            Settings.Default.MyProductsList = root.ToString(SaveOptions.DisableFormatting);
            CfgSettings.Default.Save();
        }

        /// <summary>
        /// Replaces the items: by copies of the source list, or (source null) by My Products as saved.
        /// With asCopy the items don't get this list's commands (a backup to restore from).
        /// </summary>
        public void DeserializeItems(ProductInfoCollection source, bool asCopy)
        {
            // With a source, each product is deep-cloned so later edits here don't reach the
            // source. ToList materializes the clones before Clear, which matters when source is
            // this same list, since a lazy query would otherwise see it already emptied.
            IEnumerable<ProductInfo> items = source != null ? source.Select(p => p.Clone()).ToList() : Load(Settings.Default.MyProductsList);

            Clear();
            foreach (var item in items)
            {
                if (asCopy)
                {
                    // base.InsertItem bypasses the override, so no commands of this list are
                    // assigned. Clones keep the commands copied from the source, and loaded items
                    // have none.
                    base.InsertItem(Count, item);
                }
                else
                {
                    // Add goes through the InsertItem override, so the item gets this list's
                    // commands.
                    Add(item);
                }
            }
        }

        /// <summary>
        /// Empty or whitespace XML yields an empty list. Invalid XML is logged and also yields an
        /// empty list. A malformed boolean attribute throws partway, leaving only the products read
        /// before it.
        /// </summary>
        private static List<ProductInfo> Load(string xml)
        {
            var result = new List<ProductInfo>();
            if (string.IsNullOrWhiteSpace(xml))
            {
                return result;
            }

            try
            {
                foreach (var pe in XElement.Parse(xml).Elements(PRODUCT))
                {
                    var product = new ProductInfo
                    {
                        Name = (string)pe.Attribute("Name"),
                        ProductID = (string)pe.Attribute("ProductID"),
                        SystemFamily = (string)pe.Attribute("SystemFamily"),
                        DPBCompliant = (bool?)pe.Attribute("DPBCompliant") ?? false,
                        SystemIdList = pe.Elements(SYSTEM_ID).Select(e => e.Value).ToList()
                    };
                    // Assigning OSList makes this product the parent of each OS. OSBranch comes
                    // from the saved value, not recomputed from the description, because the
                    // object initializer skips the constructor.
                    product.OSList = pe.Elements(OS).Select(oe => new OSInfo
                    {
                        Name = (string)oe.Attribute("Name"),
                        SupportedOSID = (string)oe.Attribute("SupportedOSID"),
                        OSVersion = (string)oe.Attribute("OSVersion"),
                        OSArchitecture = (string)oe.Attribute("OSArchitecture"),
                        OSDescription = (string)oe.Attribute("OSDescription"),
                        ReleaseID = (string)oe.Attribute("ReleaseID"),
                        OsBuildId = (string)oe.Attribute("OsBuildId"),
                        DisplayVersion = (string)oe.Attribute("DisplayVersion"),
                        OSBranch = (string)oe.Attribute("OSBranch"),
                        IsSelected = (bool?)oe.Attribute("IsSelected") ?? false
                    }).ToList();

                    bool isSelected;
                    // IsSelected is set without toggling so the saved per-OS selections survive.
                    // For example, "True" gives true, while an empty or missing attribute gives
                    // null, meaning some OSes are selected.
                    product.SetIsSelectedWithoutToggle(bool.TryParse((string)pe.Attribute("IsSelected"), out isSelected) ? (bool?)isSelected : null);
                    result.Add(product);
                }
            }
            catch (Exception ex)
            {
                // The error is logged without being rethrown, and the products read so far are
                // still returned.
                Logger.Default.WriteLine("Unable to read My Products: {0}", ex.Message);
            }
            return result;
        }
    }
}
