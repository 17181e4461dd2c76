/*
 * Declares the data shapes of the production JSON exchanged with the label organizer, with orders
 * holding items, per-model totals and warnings. It also has a wrapper that pairs a loaded file
 * with its parsed summary and import details. The lower-case property names are the JSON keys as
 * written.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace VeltaTra
{
    public sealed class LabelProductionFile
    {
        public int version { get; set; }
        public string storeName { get; set; }
        public string sourceFile { get; set; }
        public string sourceFileHash { get; set; }
        public string generatedAt { get; set; }
        public List<LabelOrder> orders { get; set; }
        public List<LabelTotal> totals { get; set; }
        public List<LabelWarning> warnings { get; set; }

        /// <summary>
        /// Strings start empty and lists empty rather than null, so a new instance can be filled,
        /// iterated or serialized without null checks.
        /// </summary>
        public LabelProductionFile()
        {
            storeName = string.Empty;
            sourceFile = string.Empty;
            sourceFileHash = string.Empty;
            generatedAt = string.Empty;
            orders = new List<LabelOrder>();
            totals = new List<LabelTotal>();
            warnings = new List<LabelWarning>();
        }
    }

    public sealed class LabelOrder
    {
        public string orderId { get; set; }
        public string marketplaceOrderId { get; set; }
        public string upsellerId { get; set; }
        public string marketplace { get; set; }
        public string trackingCode { get; set; }
        public int page { get; set; }
        public int sourcePage { get; set; }
        public List<LabelItem> items { get; set; }

        public LabelOrder()
        {
            orderId = string.Empty;
            marketplaceOrderId = string.Empty;
            upsellerId = string.Empty;
            marketplace = string.Empty;
            trackingCode = string.Empty;
            items = new List<LabelItem>();
        }
    }

    public sealed class LabelItem
    {
        public string model { get; set; }
        public string theme { get; set; }
        /// <summary>
        /// The three counts are nullable, so an item can carry none, some or all of them; nothing
        /// here relates them to each other.
        /// </summary>
        public int? totalUnits { get; set; }
        public int? kitUnits { get; set; }
        public int? kitsOrdered { get; set; }
        public string sku { get; set; }
        public string confidence { get; set; }
        public string rawSource { get; set; }
    }

    public sealed class LabelTotal
    {
        public string model { get; set; }
        public string theme { get; set; }
        public int totalUnits { get; set; }
    }

    public sealed class LabelWarning
    {
        public string code { get; set; }
        public string message { get; set; }
        public string orderId { get; set; }
        public int page { get; set; }
        /// <summary>
        /// Null when the warning names no item index.
        /// </summary>
        public int? itemIndex { get; set; }
    }

    public sealed class LabelProductionImport
    {
        public string JsonPath { get; set; }
        public LabelProductionFile Data { get; set; }
        public UpSellerSummary Summary { get; set; }
        /// <summary>
        /// Returns 0 when Data or its order list is null instead of throwing.
        /// </summary>
        public int OrderCount { get { return Data == null || Data.orders == null ? 0 : Data.orders.Count; } }
        /// <summary>
        /// Taken from the summary's print units, not summed from Data; 0 when Summary is null.
        /// </summary>
        public int TotalUnits { get { return Summary == null ? 0 : Summary.TotalPrintUnits; } }
        public int InformationalWarnings { get; set; }
        public bool SourceHashVerified { get; set; }
        public string PreviewPdfPath { get; set; }
        public bool PreviewUsesOrganizedPages { get; set; }
    }

}
