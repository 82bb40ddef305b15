/*
 * Turns downloaded catalog text into a ProductCatalog of products and their system ids. Null is
 * returned for empty input and for text that fails to parse.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using IXVEVO.ImageAssistant.ImagePal.Common;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// Reads ProductCatalogUpdate.xml:
    /// &lt;ProductCatalogUpdate&gt;&lt;Product Id="..." Name="..."&gt;&lt;SystemID&gt;83B2&lt;/SystemID&gt;&lt;/Product&gt;&lt;/ProductCatalogUpdate&gt;
    /// </summary>
    public static class ProductCatalogUpdate
    {
        /// <summary>
        /// Parses the downloaded catalog text; null if it is not a catalog
        /// </summary>
        public static ProductCatalog Parse(StringBuilder xml)
        {
            // Empty input returns null before any parsing. A parse failure below also returns
            // null, so callers cannot tell the two cases apart.
            if (xml == null || xml.Length == 0)
            {
                return null;
            }

            try
            {
                // Invalid characters are stripped before parsing. Descendants finds Product
                // elements at any depth, not only directly under the root.
                var root = XElement.Parse(XmlHelper.RemoveInvalidChars(xml.ToString()));
                var catalog = new ProductCatalog();
                foreach (var pe in root.Descendants("Product"))
                {
                    // Id and Name are read from an attribute first. If the attribute is missing, a
                    // child element of the same name is used.
                    var product = new ProductCatalog.Product
                    {
                        Id = (string)pe.Attribute("Id") ?? (string)pe.Element("Id"),
                        Name = (string)pe.Attribute("Name") ?? (string)pe.Element("Name")
                    };
                    // SystemID values are trimmed and blank ones dropped, so " 83B2 " becomes
                    // "83B2".
                    product.SystemIds.AddRange(pe.Elements("SystemID").Select(e => e.Value.Trim()).Where(v => v.Length > 0));
                    // A product without an Id and without a Name is skipped, even if it has system
                    // ids.
                    if (!string.IsNullOrEmpty(product.Id) || !string.IsNullOrEmpty(product.Name))
                    {
                        catalog.Products.Add(product);
                    }
                }
                return catalog;
            }
            catch (Exception ex)
            {
                Logger.Default.WriteLine("Unable to read the product catalog: {0}", ex.Message);
                return null;
            }
        }
    }
}
