namespace VeltaTra
{
    /// <summary>
    /// One remembered type for a SKU of a store and marketplace. Template is only kept for the
    /// "Personalizado" route and may be null.
    /// </summary>
    public sealed class PersonalizationSkuRule
    {
        public string Store { get; set; }
        public string Marketplace { get; set; }
        public string Sku { get; set; }
        public string Route { get; set; }
        public string Template { get; set; }
    }
}
