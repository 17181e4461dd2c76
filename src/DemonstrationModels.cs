/*
 * Supplies per-store cut-guide defaults for case-style templates, plus a fixed 20-order fictitious
 * test scenario. CutGuideDefaults fills a template's guide from a saved XML profile or a bundled
 * image, and persists edits by writing a temp file and swapping it in. DemoTwenty builds the fake
 * import, fills the rows from synthesized observations, writes two templates, renders one PDF per
 * order with a CSV summary, and lays the PDFs out across selected printers. PrepareTemplates must
 * run before Initialize or Generate, since both load the template files. Each row must be reviewed
 * against its current template hash before Generate accepts it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VeltaTra
{
    /// <summary>
    /// Public setters and the implicit parameterless constructor let XmlSerializer read and write
    /// this shape.
    /// </summary>
    public sealed class CutGuideProfile
    {
        public string Path { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Scale { get; set; }
        public float Rotation { get; set; }
        public float Opacity { get; set; }
    }

    internal static class CutGuideDefaults
    {
        /// <summary>
        /// True when the type is "Maleta" or the template name contains "maleta", both ignoring
        /// case. A null name counts as no match.
        /// </summary>
        private static bool IsMaleta(PersonalizationTemplate model, string type)
        {
            return string.Equals(type, "Maleta", StringComparison.OrdinalIgnoreCase) ||
                ((model.Name ?? "").IndexOf("maleta", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The file name comes from a hash of the store name, giving one profile file per store
        /// under the demo or local-app-data root.
        /// </summary>
        private static string ProfilePath(string store)
        {
            var root = EvaluationDemo.Enabled
                ? EvaluationDemo.DataRoot
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotePrintIntegracaoTeste");
            return Path.Combine(root, "guias", LotPersonalization.Hash(store ?? "") + "-maleta.xml");
        }

        internal static void Apply(PersonalizationTemplate model, string store, string type)
        {
            // Templates of other types are left completely untouched, including ShowCutGuide.
            if (!IsMaleta(model, type)) return;
            // A guide path already on the template is kept. Defaults fill in only when none is
            // set.
            if (string.IsNullOrWhiteSpace(model.CutGuidePath))
            {
                var profilePath = ProfilePath(store);
                if (File.Exists(profilePath))
                {
                    using (var stream = File.OpenRead(profilePath))
                    {
                        var saved = (CutGuideProfile)new System.Xml.Serialization.XmlSerializer(typeof(CutGuideProfile)).Deserialize(stream);
                        model.CutGuidePath = saved.Path;
                        model.CutGuideX = saved.X;
                        model.CutGuideY = saved.Y;
                        model.CutGuideScale = saved.Scale;
                        model.CutGuideRotation = saved.Rotation;
                        model.CutGuideOpacity = saved.Opacity;
                    }
                }
                else
                {
                    // The bundled image is used only when the store has no saved profile. X, Y and
                    // rotation keep whatever values the template already had.
                    var supplied = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "moldes", "CAIXA PRESENTE.png");
                    if (File.Exists(supplied))
                    {
                        model.CutGuidePath = supplied;
                        model.CutGuideScale = 100f;
                        model.CutGuideOpacity = 65f;
                    }
                }
            }
            // Runs whether or not defaults were applied, so the guide is shown exactly when some
            // path is present.
            model.ShowCutGuide = !string.IsNullOrWhiteSpace(model.CutGuidePath);
        }

        internal static void Save(PersonalizationTemplate model, string store, string type)
        {
            // Nothing is saved unless the guide image actually exists on disk.
            if (!IsMaleta(model, type) || !File.Exists(model.CutGuidePath)) return;
            var path = ProfilePath(store);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temp name keeps concurrent saves from colliding, and CreateNew refuses to
            // overwrite an existing file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    new System.Xml.Serialization.XmlSerializer(typeof(CutGuideProfile))
                        .Serialize(stream, new CutGuideProfile { Path = model.CutGuidePath, X = model.CutGuideX, Y = model.CutGuideY, Scale = model.CutGuideScale, Rotation = model.CutGuideRotation, Opacity = model.CutGuideOpacity });
                    // Flushing to disk before the swap means the replaced profile is never
                    // half-written.
                    stream.Flush(true);
                }
                // Replace keeps the previous profile as a .bak file. The first save just moves the
                // temp file into place.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    internal static class DemoTwenty
    {
        /// <summary>
        /// Used as the store name for both the import and the production plan.
        /// </summary>
        internal static readonly string Store = EvaluationDemo.Enabled ? "AVALIAÇÃO LOTEPRINT - DADOS FICTÍCIOS" : "TESTE 20 - NOMES FICTÍCIOS";
        internal static readonly string[] Names = { "Ana", "Bruno", "Clara", "Davi", "Elisa", "Felipe", "Gabriela", "Henrique", "Isabela", "João Pedro", "Laura", "Miguel", "Nicolas", "Olívia", "Pedro", "Rafaela", "Samuel", "Theo", "Valentina", "Vitória" };

        internal static string Folder { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EvaluationDemo.Enabled ? "demonstracao" : "teste-20-pedidos"); } }
        /// <summary>
        /// Even indexes map to one theme and odd indexes to the other. TemplatePath, Theme and the
        /// SKU in Import follow the same parity.
        /// </summary>
        internal static string TemplatePath(int index) { return Path.Combine(Folder, EvaluationDemo.Enabled ? (index % 2 == 0 ? "Jardim.xml" : "Ceu.xml") : (index % 2 == 0 ? "Astronauta.xml" : "Bob-Esponja.xml")); }
        internal static string Theme(int index) { return EvaluationDemo.Enabled ? (index % 2 == 0 ? "Jardim geométrico" : "Céu geométrico") : (index % 2 == 0 ? "Astronauta" : "Bob Esponja"); }
        /// <summary>
        /// Age is index + 1. For example, index 4 yields "Nome: &lt;fifth name&gt;; Idade: 5 anos",
        /// and in evaluation mode index 0 uses the singular "ano".
        /// </summary>
        internal static string Observation(int index) { return "Nome: " + Names[index] + "; Idade: " + (index + 1) + (EvaluationDemo.Enabled && index == 0 ? " ano" : " anos"); }
        /// <summary>
        /// Cycles 10, 20, 30: index 0 gives 10, 1 gives 20, 2 gives 30 and 3 gives 10 again.
        /// </summary>
        internal static int Quantity(int index) { return 10 * (index % 3 + 1); }

        internal static LabelProductionImport Import()
        {
            // The source hash comes from a constant, so every call reports the same source
            // identity.
            var imported = new LabelProductionImport { Data = new LabelProductionFile { storeName = Store, sourceFileHash = LotPersonalization.Hash("teste20-observacoes-ficticias-10-20-30-v2") } };
            for (var i = 0; i < 20; i++)
            {
                // IDs are padded to four digits (i = 0 gives "TESTE20-0001"). Generate and
                // ValidateQuantities later require this prefix.
                var order = new LabelOrder { orderId = "TESTE20-" + Convert.ToString(i + 1).PadLeft(4, '0'), marketplaceOrderId = "TESTE20-" + Convert.ToString(i + 1).PadLeft(4, '0'), upsellerId = "UP-TESTE20-" + Convert.ToString(i + 1).PadLeft(4, '0'), marketplace = "Shopee", page = i + 1, sourcePage = i + 1 };
                order.items.Add(new LabelItem { model = "Maleta", theme = Theme(i), sku = EvaluationDemo.Enabled ? (i % 2 == 0 ? "DEMO-JARDIM" : "DEMO-CEU") : (i % 2 == 0 ? "TESTE20-ASTRONAUTA" : "TESTE20-BOB"), totalUnits = Quantity(i), kitUnits = Quantity(i), kitsOrdered = 1, confidence = "manual", rawSource = "DESCRIÇÃO: Kit com " + Quantity(i) + " caixinhas Maleta personalizadas com nome e idade | QTD DE KITS: 1" });
                imported.Data.orders.Add(order);
            }
            return imported;
        }

        /// <summary>
        /// Assumes the rows are in Import's order, because row i receives observation i and
        /// template i.
        /// </summary>
        internal static void Initialize(List<LotPersonalizationRow> rows)
        {
            if (rows.Count != 20) throw new InvalidDataException("O teste deve conter exatamente 20 itens.");
            for (var i = 0; i < 20; i++)
            {
                var row = rows[i];
                // Runs the synthesized observation through the same reader used for real text, so
                // a change in parsing surfaces here as an exception.
                var parsed = PersonalizationReader.Read(Observation(i), true);
                if (!parsed.Clear) throw new InvalidDataException("Observação de teste não reconhecida.");
                // Splits the age into number and unit, e.g. "5 anos" into "5" and "anos". Accepted
                // units are ano/anos, meses and dia/dias.
                var age = Regex.Match(parsed.Age, @"^(\d+)\s+(anos?|meses|dias?)$");
                if (!age.Success) throw new InvalidDataException("Idade de teste inválida.");
                row.Route = "Personalizado";
                row.Name = parsed.Name;
                row.Age = age.Groups[1].Value;
                row.AgeUnit = age.Groups[2].Value;
                row.Template = TemplatePath(i);
                row.Observation = Observation(i);
                // Rotulados como simulados para que nunca sejam confundidos com dados reais da loja.
                row.PersonalizationSource = "Observação SIMULADA (não é API)";
                row.ClassificationSource = EvaluationDemo.Enabled ? "Arte neutra de demonstração, sem dados da loja" : "Dois produtos fictícios vinculados aos PDFs fornecidos";
                var model = PersonalizationTemplate.Load(row.Template);
                LotPersonalization.ValidateForPreview(row, model);
                // Clearing the review state makes Generate reject every row until it has been
                // reviewed against its current template.
                row.ReviewedTemplateHash = "";
                row.Reviewed = false;
                row.AutoFilled = true;
            }
        }

        /// <summary>
        /// Writes the odd-index template unchanged from the defaults. The even-index template gets
        /// recoloured name fields, and its age and unit fields move depending on whether the field
        /// title contains "lateral".
        /// </summary>
        internal static void PrepareTemplates()
        {
            Directory.CreateDirectory(Folder);
            var bob = PersonalizationTemplate.Default();
            bob.BasePdf = Path.Combine(Folder, "bases", "Bob-Esponja.pdf"); bob.Name = "Bob Esponja - Maleta - teste"; bob.Sku = "TESTE20-BOB"; bob.Save(TemplatePath(1));
            var astro = PersonalizationTemplate.Default();
            astro.BasePdf = Path.Combine(Folder, "bases", "Astronauta.pdf"); astro.Name = "Astronauta - Maleta - teste"; astro.Sku = "TESTE20-ASTRONAUTA";
            foreach (var f in astro.Fields)
            {
                // Colours are stored as ARGB integers.
                if (f.Kind == "Nome") { f.FillColor = Color.White.ToArgb(); f.OutlineColor = Color.FromArgb(37, 19, 97).ToArgb(); f.OutlineWidth = 1.0f; }
                if (f.Kind == "Idade") { f.X = 395; f.Y = f.Title.Contains("lateral") ? 490 : 127; f.FillColor = Color.FromArgb(36, 26, 117).ToArgb(); f.OutlineColor = Color.White.ToArgb(); f.FontSize = 58; }
                if (f.Kind == "Unidade") { f.X = 395; f.Y = f.Title.Contains("lateral") ? 461 : 98; f.FillColor = Color.FromArgb(36, 26, 117).ToArgb(); }
            }
            astro.Save(TemplatePath(0));
        }

        /// <summary>
        /// The first pass checks every row before any folder or PDF is created, so a single bad row
        /// leaves no partial run behind.
        /// </summary>
        internal static string Generate(List<LotPersonalizationRow> rows)
        {
            if (rows.Count != 20 || rows.Select(r => r.Order).Distinct().Count() != 20) throw new InvalidDataException("Impressão de teste restrita aos 20 pedidos fictícios.");
            ValidateQuantities(rows);
            foreach (var row in rows)
            {
                if (!row.Reviewed) throw new InvalidDataException("Conclua a conferência de " + row.Order + " antes de gerar o lote final.");
                var model = PersonalizationTemplate.Load(row.Template);
                // Any edit to the template file after review changes its hash and blocks
                // generation until the row is reviewed again.
                if (LotPersonalization.TemplateHash(row.Template, model) != row.ReviewedTemplateHash) throw new InvalidDataException("A arte mudou: confira novamente " + row.Order);
                // Apply adjusts the loaded model to the row's values before Check inspects that
                // adjusted layout.
                PersonalizationLayout.Apply(model, row.Name, row.Age, row.AgeUnit);
                var problems = PersonalizationLayout.Check(model, row.Name, row.Age, row.AgeUnit);
                if (problems.Count > 0) throw new InvalidDataException(row.Order + ": " + string.Join("; ", problems));
            }
            // The timestamp plus six hex characters gives each run its own folder.
            var run = Path.Combine(Folder, "artes", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(run);
            var csv = new StringBuilder("pedido;tema;nome;idade;unidade;caixinhas;copias_pdf;origem;arquivo\r\n");
            foreach (var row in rows)
            {
                // A second guard, so no order outside the test prefix reaches PDF output even if
                // the row list was altered.
                if (!row.Order.StartsWith("TESTE20-", StringComparison.Ordinal)) throw new InvalidDataException("Pedido real não permitido nesta impressão de teste.");
                var model = PersonalizationTemplate.Load(row.Template);
                LotPersonalization.ValidateForPreview(row, model);
                var output = Path.Combine(run, row.Order + ".pdf");
                ModernUi.PdfWork(() => { PersonalizationService.Generate(model, row.Name, row.Age, row.AgeUnit, output); return true; });
                // Every field is quoted with embedded quotes doubled. Units appear twice, as box
                // count and as PDF copies, because each box is one copy.
                csv.AppendLine(string.Join(";", new[] { row.Order, row.Theme, row.Name, row.Age, row.AgeUnit, row.Units.ToString(), row.Units.ToString(), "DADOS FICTICIOS", Path.GetFileName(output) }.Select(s => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"")));
            }
            File.WriteAllText(Path.Combine(run, "conferencia-20-pedidos.csv"), csv.ToString(), new UTF8Encoding(true));
            // Records the newest run folder, which is also returned to the caller.
            File.WriteAllText(Path.Combine(Folder, "ultima-geracao.txt"), run, Encoding.UTF8);
            return run;
        }

        internal static void ValidateQuantities(List<LotPersonalizationRow> rows)
        {
            // One check covers the count, uniqueness, prefix and allowed quantities, and any
            // failure gives the same message.
            if (rows.Count != 20 || rows.Select(r => r.Order).Distinct().Count() != 20 || rows.Any(r => !r.Order.StartsWith("TESTE20-", StringComparison.Ordinal) || (r.Units != 10 && r.Units != 20 && r.Units != 30))) throw new InvalidDataException("Cada um dos 20 pedidos fictícios deve ter 10, 20 ou 30 caixinhas.");
        }

        internal static ProductionPlan CreatePlan(List<LotPersonalizationRow> rows, string run, string[] printers)
        {
            ValidateQuantities(rows);
            var plan = new ProductionPlan { StoreName = Store };
            // The PDF path must match the naming in Generate. Copies equal the box count, with one
            // page per copy.
            var jobs = rows.Select(r => new ProductionJob { Sku = r.Order + " • " + r.Name + " • " + r.Age + " " + r.AgeUnit, PdfPath = Path.Combine(run, r.Order + ".pdf"), ProductType = r.Theme, Copies = r.Units, RequestedCopies = r.Units, PagesPerCopy = 1 });
            plan.Jobs.AddRange(ProductionPlanService.DistributeWholePdfJobs(jobs, printers));
            return plan;
        }

        internal static void PrintDialog(IWin32Window owner, List<LotPersonalizationRow> rows)
        {
            using (var select = new Form { Text = "Plano simulado • duas impressoras A4 fictícias", Size = new Size(680, 450), StartPosition = FormStartPosition.CenterParent })
            {
                var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
                list.Items.Add("SIMULAÇÃO - A4 1", true); list.Items.Add("SIMULAÇÃO - A4 2", true);
                select.Controls.Add(list);
                // With Import's quantities unchanged the total is 390 sheets: seven orders of 10,
                // seven of 20 and six of 30.
                select.Controls.Add(new Label { Dock = DockStyle.Top, Height = 65, Text = "20 pedidos fictícios • 10, 20 ou 30 caixinhas por pedido • " + rows.Sum(r => r.Units) + " folhas A4 no total.\nCada caixinha usa 1 folha. O PDF de cada arte será repetido pela quantidade do pedido.\nO envio às impressoras estará bloqueado no plano final.", Padding = new Padding(10) });
                var go = new Button { Dock = DockStyle.Bottom, Height = 44, Text = "Conferir artes e abrir plano de impressão" };
                select.Controls.Add(go);
                // Requires at least one checked printer. It then generates the run, builds and
                // saves a plan inside that run folder, and opens the print form in preview-only
                // mode. Any exception is shown as a message and the selection dialog stays open.
                go.Click += (s, e) => { try { var selected = list.CheckedItems.Cast<string>().ToArray(); if (selected.Length == 0) throw new InvalidOperationException("Selecione pelo menos uma impressora A4."); var run = Generate(rows); var plan = CreatePlan(rows, run, selected); var history = new PrintHistoryService(Path.Combine(run, "historico-teste")); var batches = new ProductionBatchService(Path.Combine(run, "impressao-teste.xml")); batches.Save(plan); using (var print = new ProductionPrintForm(plan, history, batches)) { print.SetPreviewOnly(); print.ShowDialog(select); } } catch (Exception ex) { MessageBox.Show(select, ex.Message, "Impressão de teste", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); } };
                select.ShowDialog(owner);
            }
        }
    }
}
