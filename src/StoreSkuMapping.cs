/*
 * Serializable records for a per-store SKU catalog. Each StoreSkuMapping links a store's SKU to a
 * product type, units per order, a relative PDF path and a route, together with flags; SkuCatalog
 * holds the list of mappings.
 */
using System;
using System.Collections.Generic;

namespace VeltaTra
{
    [Serializable]
    public sealed class StoreSkuMapping
    {
        public string StoreName { get; set; }
        public string Sku { get; set; }
        public string ProductType { get; set; }
        public int UnitsPerOrder { get; set; }
        public string RelativePdfPath { get; set; }
        public string Route { get; set; }
        public bool IsPersonalized { get; set; }
        public bool IsIgnored { get; set; }
        public bool PdfNameMismatchApproved { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Strings start empty rather than null, with one unit per order, route Caixinhas and the
        /// local time of creation.
        /// </summary>
        public StoreSkuMapping()
        {
            StoreName = string.Empty; Sku = string.Empty; ProductType = string.Empty;
            UnitsPerOrder = 1; RelativePdfPath = string.Empty; Route = "Caixinhas"; UpdatedAt = DateTime.Now;
        }
    }
    [Serializable]
    public sealed class SkuCatalog
    {
        public List<StoreSkuMapping> Mappings { get; set; }
        /// <summary>
        /// Starts with an empty list so callers can add mappings without a null check.
        /// </summary>
        public SkuCatalog() { Mappings = new List<StoreSkuMapping>(); }
    }
}
