/*
 * Self-checks for lot personalization. They build fictitious label imports, run them through
 * LotPersonalization.Build, Restore and Save, PersonalizationClassifier and
 * PersonalizationRuleStore, and throw when an expected outcome does not hold. Run is the entry
 * point. It checks row building, restoring saved state after reordering or correcting the file,
 * rejection of a snapshot from another store, serialization and backups, and template hashing and
 * preview validation. Run also creates a unique temporary folder that ClassificationTests needs
 * for its rule file, and removes that folder at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace VeltaTra
{
    internal static class LotPersonalizationTests
    {
        /// <summary>
        /// Builds 30 one-item orders. Orders 27 to 30 use personalized wording and the rest use
        /// common wording. Order 27 also gets a Milk item, which gives 31 items in all.
        /// </summary>
        internal static LabelProductionImport Demo()
        {
            var import = new LabelProductionImport {
                Data = new LabelProductionFile { sourceFileHash = LotPersonalization.Hash("demonstracao-classificacao-30-v1"), storeName = "DEMONSTRAÇÃO - sem loja real" }
            };
            for (int i = 1; i <= 30; i++) {
                // Only i = 27..30 are personalized, which makes 4 rows. The other 26 Maleta rows
                // plus the Milk item make the 27 common rows that ClassificationTests expects.
                bool personal = i > 26;
                // page runs opposite to sourcePage: i = 1 gets page 30 and sourcePage 1, so the
                // organized order reverses the file order.
                var order = new LabelOrder {
                    orderId = "DEMO-PEDIDO-" + i.ToString("0000"), marketplaceOrderId = "DEMO-PEDIDO-" + i.ToString("0000"),
                    upsellerId = "DEMO-UP-" + i.ToString("0000"), marketplace = "Shopee", page = 31 - i, sourcePage = i
                };
                // Personalized SKUs alternate with (i % 2) + 1, so i = 27 gets DEMO-PERSONAL-2 and
                // i = 28 gets DEMO-PERSONAL-1.
                order.items.Add(new LabelItem {
                    model = "Maleta", theme = "Tema fictício", sku = personal ? "DEMO-PERSONAL-" + ((i % 2) + 1) : "DEMO-COMUM",
                    kitsOrdered = 1, kitUnits = 20, totalUnits = 20, confidence = "manual",
                    rawSource = "DESCRIÇÃO: " + (personal ? "Maleta personalizada com nome e idade" : "Maleta comum sem personalização") + " | VARIAÇÃO: 20 unidades | QTD: 1"
                });
                if (i == 27) order.items.Add(new LabelItem { model = "Milk", theme = "Tema fictício", sku = "DEMO-MILK-COMUM", kitsOrdered = 2, kitUnits = 10, totalUnits = 20, confidence = "manual", rawSource = "DESCRIÇÃO: Milk comum | QTD: 2" });
                import.Data.orders.Add(order);
            }
            return import;
        }

        /// <summary>
        /// Two orders with three items in total. The first order has page 2 but sourcePage 1, so
        /// the original and organized pages of its rows differ.
        /// </summary>
        internal static LabelProductionImport Sample()
        {
            var import = new LabelProductionImport {
                Data = new LabelProductionFile { sourceFileHash = new string('a', 64), storeName = "Loja fictícia QA" }
            };
            var first = new LabelOrder {
                orderId = "PEDIDO-FICTICIO-1", marketplaceOrderId = "PEDIDO-FICTICIO-1", upsellerId = "UP-FICTICIO-1",
                marketplace = "Shopee", page = 2, sourcePage = 1
            };
            first.items.Add(new LabelItem { model = "Maleta", theme = "Tema fictício", sku = "KIT-20", kitsOrdered = 1, kitUnits = 20, totalUnits = 20, confidence = "manual", rawSource = "Demonstração" });
            first.items.Add(new LabelItem { model = "Milk", theme = "Tema fictício", sku = "KIT-10", kitsOrdered = 2, kitUnits = 10, totalUnits = 20, confidence = "manual", rawSource = "Demonstração" });
            var second = new LabelOrder {
                orderId = "PEDIDO-FICTICIO-2", marketplaceOrderId = "PEDIDO-FICTICIO-2", upsellerId = "UP-FICTICIO-2",
                marketplace = "Mercado Livre", page = 1, sourcePage = 2
            };
            second.items.Add(new LabelItem { model = "Maleta", theme = "Tema fictício", sku = "KIT-20", kitsOrdered = 1, kitUnits = 20, totalUnits = 20, confidence = "manual", rawSource = "Demonstração" });
            import.Data.orders.Add(first); import.Data.orders.Add(second);
            return import;
        }

        /// <summary>
        /// Every failed expectation throws the same message, so only the stack trace shows which
        /// check failed.
        /// </summary>
        static void Check(bool condition) { if (!condition) throw new InvalidOperationException("Falha na validação do lote."); }

        /// <summary>
        /// The folder must already exist, because the rule store writes sku-rules.json there. The
        /// finally block removes that file and its .bak copy.
        /// </summary>
        static void ClassificationTests(string folder)
        {
            var demo = Demo();
            // The SKU lookup always returns null, so no stored mapping takes part and only the
            // item text decides the route.
            var demoRows = LotPersonalization.Build(demo, "DEMONSTRAÇÃO - sem loja real", sku => null);
            Check(demoRows.Count == 31 && demoRows.Count(r => r.Route == "Comum") == 27
                && demoRows.Count(r => r.Route == "Possível personalizado") == 4);
            // The demo yields only Comum and Possível personalizado rows, and neither route is
            // expected to queue an order for lookup.
            Check(PersonalizationClassifier.OrdersForLookup(demoRows).Length == 0);
            // Each case is checked against the route at the same index in expected. Negations such
            // as "Não personalizamos" are expected to give Comum. Mixed wording that also says
            // "personalizado" is expected to stay Possível personalizado. "Nome" or "idade" used
            // in other senses must not trigger it.
            string[] cases = {
                "Caixinha personalizada", "Kit com nome e idade", "Personalização com nome", "Com seu nome",
                "Não personalizamos", "Não é personalizado", "Sem personalização",
                "Produto personalizado, mas não personalizamos", "Nome do produto: Maleta",
                "Faixa de idade 3 a 8 anos", "Maleta comum"
            };
            string[] expected = { "Possível personalizado", "Possível personalizado", "Possível personalizado", "Possível personalizado",
                "Comum", "Comum", "Comum", "Possível personalizado", "Comum", "Comum", "Comum" };
            for (int i = 0; i < cases.Length; i++) {
                // Every case carries "SKU: PERSONALIZADO" in front of the description. The Comum
                // results therefore show that this segment alone must not make a row look
                // personalized.
                var sample = new LabelItem { rawSource = "SKU: PERSONALIZADO | DESCRIÇÃO: " + cases[i] + " | VARIAÇÃO: 20 unidades | QTD: 1" };
                var row = new LotPersonalizationRow { Marketplace = "Shopee", ProductText = PersonalizationClassifier.ProductText(sample) };
                PersonalizationClassifier.Classify(row, new StoreSkuMapping(), null);
                if (row.Route != expected[i]) throw new InvalidOperationException("Classificação incorreta no caso fictício " + i);
                Check(!PersonalizationClassifier.EligibleForLookup(row));
            }
            var personal = new LotPersonalizationRow { Sku = "SKU-PERSONAL", Marketplace = "Shopee", Order = "FICTICIO-1", ProductText = "personalizado" };
            var common = new LotPersonalizationRow { Sku = "SKU-COMUM", Marketplace = "Shopee", Order = "FICTICIO-1", ProductText = "produto normal" };
            // This row shares SKU and text with personal but is on Mercado Livre. It is expected
            // to end as Comum, so the Shopee rule must not reach it.
            var other = new LotPersonalizationRow { Sku = "SKU-PERSONAL", Marketplace = "Mercado Livre", Order = "FICTICIO-2", ProductText = "personalizado" };
            var store = new PersonalizationRuleStore(Path.Combine(folder, "sku-rules.json"));
            try {
                store.Set("Loja QA", personal, "Personalizado", null);
                store.Set("Loja QA", common, "Comum", null);
                var rules = store.Read();
                Check(rules.Count == 2);
                foreach (var row in new[] { personal, common, other })
                    PersonalizationClassifier.Classify(row, null, rules.FirstOrDefault(r => PersonalizationClassifier.Matches(r, "Loja QA", row)));
                Check(personal.Route == "Personalizado" && common.Route == "Comum" && other.Route == "Comum");
                // Matching includes the store name, so the same rules must not apply to another
                // store.
                Check(!rules.Any(r => PersonalizationClassifier.Matches(r, "Outra loja", personal)));
                var lookup = PersonalizationClassifier.OrdersForLookup(new[] { personal, common, other });
                // Only the row routed Personalizado qualifies, so exactly one order, FICTICIO-1,
                // is returned.
                Check(lookup.Length == 1 && lookup[0] == "FICTICIO-1");
                // The store rule takes precedence over the marketplace suggestion.
                common.ProductText = "personalizado";
                // The mapping and the text both point to personalization, but the Comum rule must
                // still decide the route.
                PersonalizationClassifier.Classify(common, new StoreSkuMapping { IsPersonalized = true }, rules.First(r => r.Sku == common.Sku));
                Check(common.Route == "Comum" && !PersonalizationClassifier.EligibleForLookup(common));
                // Data entered earlier is cleared when a SKU rule changes the route.
                var reviewed = new LotPersonalizationRow { Sku = personal.Sku, Marketplace = "Shopee", Order = "FICTICIO-3", Route = "Comum", Name = "Dado antigo" };
                // The row was Comum with a name already typed. Moving it to Personalizado must
                // clear Name and Reviewed.
                PersonalizationClassifier.ApplyRules(new List<LotPersonalizationRow> { reviewed }, "Loja QA", rules);
                Check(reviewed.Route == "Personalizado" && reviewed.Name == "" && !reviewed.Reviewed);
                // Setting a rule again for the same store, marketplace and SKU replaces it, so the
                // count stays at two.
                store.Set("Loja QA", personal, "Comum", null);
                Check(store.Read().Count == 2);
                bool invalid = false;
                // A rule with an empty SKU must be refused with InvalidOperationException.
                try { store.Set("Loja QA", new LotPersonalizationRow { Marketplace = "Shopee", Sku = "" }, "Personalizado", null); }
                catch (InvalidOperationException) { invalid = true; }
                Check(invalid);

                var old = Sample();
                old.Data.orders[0].items[0].rawSource = "DESCRIÇÃO: Kit personalizado | QTD: 1";
                // Row 0 has personalized text but no rule, so it becomes Possível personalizado.
                // Row 1 is KIT-10 on Shopee, where the rule makes it Personalizado. Row 2 is on
                // Mercado Livre and stays Comum.
                var upgradedRows = LotPersonalization.Build(old, "Loja QA", sku => null, new List<PersonalizationSkuRule> { new PersonalizationSkuRule { Store = "Loja QA", Marketplace = "Shopee", Sku = "KIT-10", Route = "Personalizado" } });
                Check(upgradedRows[0].Route == "Possível personalizado" && upgradedRows[1].Route == "Personalizado" && upgradedRows[2].Route == "Comum");
                Check(PersonalizationClassifier.OrdersForLookup(upgradedRows).Length == 1);
                // Rows holds the same list object as upgradedRows, so the route change below is
                // also seen by the snapshot.
                var oldSnapshot = new LotPersonalizationSnapshot {
                    Version = 1, Store = "Loja QA", SourceHash = old.Data.sourceFileHash, Rows = upgradedRows
                };
                upgradedRows[0].Route = "Comum";
                var upgradedResult = LotPersonalization.Build(old, "Loja QA", sku => null);
                // The snapshot now says Comum for row 0, but the rebuilt row must keep the
                // Possível personalizado route computed from its text.
                LotPersonalization.Restore(upgradedResult, oldSnapshot, "Loja QA", old.Data.sourceFileHash);
                Check(upgradedResult[0].Route == "Possível personalizado");
            } finally {
                string path = Path.Combine(folder, "sku-rules.json");
                // The rule store leaves a .bak next to its file, so both are removed even when a
                // check fails.
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
            }
        }

        internal static void Run()
        {
            var import = Sample();
            // Any key containing "Milk" is reported as personalized. The second row, the Milk
            // item, is expected to come out Personalizado.
            Func<string, StoreSkuMapping> memory = sku => new StoreSkuMapping { IsPersonalized = sku.Contains("Milk") };
            var rows = LotPersonalization.Build(import, "Loja fictícia QA", memory);
            // Every row needs a distinct Key, because Restore finds rows by Key.
            Check(rows.Count == 3 && rows.Select(r => r.Key).Distinct().Count() == 3);
            // Kits comes from kitsOrdered and Units from totalUnits. For example, the Milk item
            // gives 2 kits and 20 units.
            Check(rows[0].Kits == 1 && rows[0].Units == 20 && rows[1].Kits == 2 && rows[1].Units == 20);
            // OriginalPage follows sourcePage (1) and OrganizedPage follows page (2).
            Check(rows[0].OriginalPage == 1 && rows[0].OrganizedPage == 2);
            Check(rows[0].Route == "Comum" && rows[1].Route == "Personalizado");
            rows[1].Name = "Ana"; rows[1].Age = "5"; rows[1].Reviewed = true;
            var snapshot = new LotPersonalizationSnapshot { Version = 1, Store = "Loja fictícia QA", SourceHash = import.Data.sourceFileHash, Rows = rows };
            import.Data.orders.Reverse();
            import.Data.orders[0].page = 2; import.Data.orders[1].page = 1;
            // The orders were reversed and their pages swapped, yet Restore must find the Milk row
            // by Key and bring back its name. The reviewed flag is expected not to carry over.
            var rebuilt = LotPersonalization.Build(import, "Loja fictícia QA", memory);
            LotPersonalization.Restore(rebuilt, snapshot, snapshot.Store, snapshot.SourceHash);
            Check(rebuilt.Single(r => r.Key == rows[1].Key).Name == "Ana");
            Check(!rebuilt.Single(r => r.Key == rows[1].Key).Reviewed);
            // A corrected file keeps the key but yields a new signature, so it cannot receive the
            // old row.
            import.Data.orders[1].items[1].totalUnits = 30;
            var corrected = LotPersonalization.Build(import, "Loja fictícia QA", memory);
            LotPersonalization.Restore(corrected, snapshot, snapshot.Store, snapshot.SourceHash);
            Check(corrected.Single(r => r.Key == rows[1].Key).Name == "");
            bool wrongStore = false;
            // Restoring with a store name that differs from the snapshot must throw
            // InvalidDataException.
            try { LotPersonalization.Restore(corrected, snapshot, "Outra loja", snapshot.SourceHash); }
            catch (InvalidDataException) { wrongStore = true; }
            Check(wrongStore);

            var serializer = new JavaScriptSerializer();
            string serialized = serializer.Serialize(snapshot);
            // The serialized snapshot must contain no token or key field names.
            Check(!serialized.Contains("access_token") && !serialized.Contains("partner_key"));
            // A GUID in format "N", 32 hex digits without hyphens, keeps each run in its own
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "LotePrintLotTest-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "estado.json");
            try {
                Directory.CreateDirectory(folder);
                ClassificationTests(folder);
                LotPersonalization.Save(path, rows, snapshot.Store, snapshot.SourceHash);
                // The second save over an existing file is expected to leave the earlier content
                // in a .bak copy.
                LotPersonalization.Save(path, rows, snapshot.Store, snapshot.SourceHash);
                Check(File.Exists(path + ".bak"));
                var recovered = serializer.Deserialize<LotPersonalizationSnapshot>(File.ReadAllText(path));
                Check(recovered.Rows.Count == 3);

                var template = new PersonalizationTemplate { BasePdf = Path.Combine(folder, "base.pdf") };
                template.Fields.Add(new PersonalizationField { Kind = "Nome", Visible = true });
                template.Fields.Add(new PersonalizationField { Kind = "Idade", Visible = true });
                // A few bytes starting with "%PDF" are enough for the base file to exist. No real
                // PDF is read here.
                File.WriteAllText(template.BasePdf, "%PDF-fixture");
                string templatePath = Path.Combine(folder, "modelo.xml");
                template.Save(templatePath);
                var rowForPreview = new LotPersonalizationRow { Route = "Personalizado", Marketplace = "Shopee", Name = "Ana", Age = "5" };
                // A Shopee row routed Personalizado with a name and an age must pass without
                // throwing.
                LotPersonalization.ValidateForPreview(rowForPreview, template);
                string hashAfterSave = LotPersonalization.TemplateHash(templatePath, template);
                File.AppendAllText(templatePath, "\n");
                // The hash must change when the saved template file changes, even if the change is
                // a single appended newline.
                Check(hashAfterSave != LotPersonalization.TemplateHash(templatePath, template));
                // A name containing " / " must be rejected before preview.
                rowForPreview.Name = "Ana / Bia";
                bool rejected = false;
                try { LotPersonalization.ValidateForPreview(rowForPreview, template); }
                catch (InvalidDataException) { rejected = true; }
                Check(rejected);
                rowForPreview.Name = "Ana";
                // The same valid data on a Mercado Livre row must also be rejected for this
                // template.
                rowForPreview.Marketplace = "Mercado Livre";
                rejected = false;
                try { LotPersonalization.ValidateForPreview(rowForPreview, template); }
                catch (InvalidDataException) { rejected = true; }
                Check(rejected);
                // These files are removed here; the finally below also removes whatever a failed
                // check left in the folder.
                File.Delete(templatePath); File.Delete(template.BasePdf);
            } finally {
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
                // The recursive delete removes the folder with anything a failed check left
                // behind.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);

            }
        }
    }
}
