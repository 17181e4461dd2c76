/*
 * Holds plain data for a personalization session of a label lot: one LotPersonalizationRow per
 * order item, grouped under a LotPersonalizationSnapshot with store, source hash and a version
 * number.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace VeltaTra
{
    #region Sessão de personalização

    public sealed class LotPersonalizationRow
    {
        public string Key { get; set; }
        public string Signature { get; set; }
        public string Order { get; set; }
        public string Up { get; set; }
        public string Marketplace { get; set; }
        public int Item { get; set; }
        public int OriginalPage { get; set; }
        public int OrganizedPage { get; set; }
        public string Sku { get; set; }
        public string Model { get; set; }
        public string Theme { get; set; }
        public int? Kits { get; set; }
        public int? UnitsPerKit { get; set; }
        public int Units { get; set; }
        public string Route { get; set; }
        public string ProductText { get; set; }
        public string ClassificationSource { get; set; }
        public bool ManualClassification { get; set; }
        public string Observation { get; set; }
        public string PersonalizationSource { get; set; }
        public string Name { get; set; }
        public string Age { get; set; }
        public string AgeUnit { get; set; }
        public string Template { get; set; }
        public string StandardTemplate { get; set; }
        public bool OrderSpecific { get; set; }
        public bool Reviewed { get; set; }
        public bool AutoFilled { get; set; }
        public string ReviewedTemplateHash { get; set; }

        /// <summary>
        /// Only a Route exactly equal to "Personalizado", compared case-sensitively, leads to the
        /// review states; any other route, including null, is shown as the status itself. A
        /// personalized row is pending until Reviewed, then labeled by whether AutoFilled is set.
        /// </summary>
        public string Status
        {
            get
            {
                if (Route != "Personalizado") return Route;
                if (!Reviewed) return "Personalização pendente";
                return AutoFilled ? "Preenchido automaticamente (não impresso)" : "Conferido manualmente (não impresso)";
            }
        }

        public LotPersonalizationRow()
        {
            // Name, Age and Template start empty rather than null and AgeUnit defaults to "anos";
            // every other string property stays null until assigned.
            Name = Age = Template = "";
            AgeUnit = "anos";
        }
    }

    /// <summary>
    /// Rows is not initialised here, so a new snapshot has a null list until one is assigned.
    /// </summary>
    public sealed class LotPersonalizationSnapshot
    {
        public int Version { get; set; }
        public string Store { get; set; }
        public string SourceHash { get; set; }
        public List<LotPersonalizationRow> Rows { get; set; }
    }

    #endregion
}
