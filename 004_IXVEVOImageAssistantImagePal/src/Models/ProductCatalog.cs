using System;
using System.Collections.Generic;
using IXVEVO.ImageAssistant.ImagePal.Common;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// The product catalog update (productcatalog/ProductCatalogUpdate.xml): products and the system ids they are built on
    /// </summary>
    public class ProductCatalog
    {
        /// <summary>
        /// A product of the catalog
        /// </summary>
        public class Product
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public List<string> SystemIds { get; } = new List<string>();
        }

        private static readonly object _lock = new object();

        public List<Product> Products { get; } = new List<Product>();

        /// <summary>
        /// The catalog last downloaded (null until one is)
        /// </summary>
        public static ProductCatalog Current { get; private set; }

        /// <summary>
        /// The download job running, null when none
        /// </summary>
        public static WebDownloadJob PendingDownload { get; private set; }

        /// <summary>
        /// Records that a catalog download has started
        /// </summary>
        public static void DownloadStarted(WebDownloadJob job)
        {
            lock (_lock)
            {
                PendingDownload = job;
            }
        }

        /// <summary>
        /// Records the end of a catalog download: the downloaded catalog replaces the current one (null: download failed, keep it)
        /// </summary>
        public static void DownloadCompleted(ProductCatalog catalog)
        {
            lock (_lock)
            {
                PendingDownload = null;
                if (catalog != null)
                {
                    Current = catalog;
                    Logger.Default.WriteLine("Product catalog updated: {0} product(s)", catalog.Products.Count);
                }
            }
        }
    }
}
