using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VeltaTra
{
    /// <summary>
    /// Routes of the lot personalization. Only Shopee items can be personalized in this step, and
    /// the product text alone never confirms a route: it only marks "Possível personalizado".
    /// </summary>
    internal static class PersonalizationClassifier
    {
        private static readonly Regex Negated = new Regex(@"\b(nao|sem)\s+((e|sao|fazemos)\s+)?personaliz\w*");
        private static readonly Regex Positive = new Regex(@"personaliz|\bcom nome\b|\bseu nome\b|\bnome e idade\b");

        /// <summary>
        /// The SKU and QTD segments are left out: the SKU is matched by rules, not read as text.
        /// </summary>
        internal static string ProductText(LabelItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.rawSource)) return "";
            return string.Join(" | ", item.rawSource.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0 && !Regex.IsMatch(s, @"^(SKU|QTD[^:]*)\s*:", RegexOptions.IgnoreCase)));
        }

        /// <summary>
        /// A remembered rule comes first, then the catalog's flags, then the product text.
        /// </summary>
        internal static void Classify(LotPersonalizationRow row, StoreSkuMapping map, PersonalizationSkuRule rule)
        {
            bool shopee = IsShopee(row.Marketplace);
            row.ManualClassification = false;
            if (rule != null && IsConfirmedRoute(rule.Route) && (rule.Route != "Personalizado" || shopee)) { row.Route = rule.Route; row.ClassificationSource = "Tipo memorizado para este SKU"; }
            else if (map != null && map.IsPersonalized && shopee) { row.Route = "Personalizado"; row.ClassificationSource = "SKU vinculado como personalizado"; }
            else if (map != null && map.IsIgnored) { row.Route = "Ignorado"; row.ClassificationSource = "SKU vinculado como ignorado"; }
            else if (shopee && SuggestsPersonalization(row.ProductText)) { row.Route = "Possível personalizado"; row.ClassificationSource = "O texto do produto sugere personalização"; }
            else { row.Route = "Comum"; row.ClassificationSource = "Sem indicação de personalização"; }
        }

        private static bool SuggestsPersonalization(string text)
        {
            var plain = new StringBuilder();
            foreach (char c in (text ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) plain.Append(c);
            // Negated phrases go first, so "personalizado, mas não personalizamos" still counts.
            return Positive.IsMatch(Negated.Replace(plain.ToString(), " "));
        }

        internal static bool Matches(PersonalizationSkuRule rule, string store, LotPersonalizationRow row)
        {
            if (rule == null || row == null || string.IsNullOrWhiteSpace(row.Sku)) return false;
            return Same(rule.Store, store) && Same(rule.Marketplace, row.Marketplace) && Same(rule.Sku, row.Sku);
        }

        private static bool Same(string a, string b) { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }

        internal static bool IsShopee(string marketplace) { return Same(marketplace, "Shopee"); }

        internal static bool IsConfirmedRoute(string route) { return route == "Comum" || route == "Personalizado" || route == "Ignorado"; }

        internal static bool EligibleForLookup(LotPersonalizationRow row) { return row.Route == "Personalizado" && IsShopee(row.Marketplace); }

        internal static string[] OrdersForLookup(IEnumerable<LotPersonalizationRow> rows)
        {
            return rows.Where(EligibleForLookup).Select(r => r.Order).Where(o => !string.IsNullOrWhiteSpace(o)).Distinct().ToArray();
        }

        /// <summary>
        /// A new route clears the entered name and age; the same route keeps them and only takes
        /// the rule's model. Order-specific art keeps its own file.
        /// </summary>
        internal static void ApplyRules(List<LotPersonalizationRow> rows, string store, List<PersonalizationSkuRule> rules)
        {
            foreach (var row in rows)
            {
                var rule = rules.FirstOrDefault(r => Matches(r, store, row));
                if (rule == null || !IsConfirmedRoute(rule.Route) || (rule.Route == "Personalizado" && !IsShopee(row.Marketplace))) continue;
                if (row.Route != rule.Route)
                {
                    row.Route = rule.Route; row.ClassificationSource = "Tipo memorizado para este SKU";
                    row.Name = row.Age = ""; row.Reviewed = false; row.ReviewedTemplateHash = "";
                    if (rule.Route != "Personalizado") { row.Template = ""; row.OrderSpecific = false; }
                }
                if (rule.Route != "Personalizado" || string.IsNullOrWhiteSpace(rule.Template)) continue;
                row.StandardTemplate = rule.Template;
                if (!row.OrderSpecific && row.Template != rule.Template) { row.Template = rule.Template; row.Reviewed = false; row.ReviewedTemplateHash = ""; }
            }
        }
    }
}
