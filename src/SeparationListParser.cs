/*
 * In-memory model of a separation list: a list tied to its source file owns its orders, and each
 * order owns its items. The constructors start strings as empty and lists as allocated, so newly
 * built objects have no null strings or collections.
 */
using System.Collections.Generic;
namespace VeltaTra
{
    public sealed class SeparationList
    {
        public string SourceFile { get; set; }
        /// <summary>
        /// The setter is private, so callers fill this list in place instead of replacing it.
        /// </summary>
        public List<SeparationOrder> Orders { get; private set; }

        public SeparationList()
        {
            SourceFile = string.Empty;
            Orders = new List<SeparationOrder>();
        }
    }

    public sealed class SeparationOrder
    {
        public int Position { get; set; }
        public int Page { get; set; }
        public string UpsellerId { get; set; }
        public string OrderId { get; set; }
        public List<SeparationItem> Items { get; private set; }

        public SeparationOrder()
        {
            UpsellerId = string.Empty;
            OrderId = string.Empty;
            Items = new List<SeparationItem>();
        }
    }

    public sealed class SeparationItem
    {
        public string Sku { get; set; }
        public int Quantity { get; set; }
        public string Announcement { get; set; }
        /// <summary>
        /// Nullable, so an item can carry no units-per-kit value at all, which is distinct from
        /// zero.
        /// </summary>
        public int? UnitsPerKit { get; set; }
        public string ProductModel { get; set; }

        public SeparationItem()
        {
            Sku = string.Empty;
            Announcement = string.Empty;
            // Unlike the other strings, the model does not start empty but as the literal "Outro".
            ProductModel = "Outro";
        }
    }

    /// <summary>
    /// Pairs one line of text with the page it came from.
    /// </summary>
    internal sealed class SeparationTextLine
    {
        public int Page { get; set; }
        public string Text { get; set; }
    }
}
