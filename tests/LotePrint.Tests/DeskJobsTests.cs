/*
 * Runs the production desk's jobs end to end against a throwaway data folder. The constructor
 * points XDG_DATA_HOME into a fresh temp folder and checks that LocalApplicationData now resolves
 * inside it; Dispose restores the variable and deletes the folder. Tests drive real WinForms forms
 * by showing them, pumping messages with Application.DoEvents and finding controls with All. Modal
 * dialogs are answered by handlers on Application.Idle, which fires while a modal loop waits. Most
 * tests share the fixture from WriteProduction: a two-page lote.pdf and a producao.json that
 * carries its SHA-256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace VeltaTra.Tests
{
    /// <summary>
    /// The production desk's jobs through the services MainForm calls, with the default data
    /// folder (LocalApplicationData, XDG_DATA_HOME under Mono) moved into a temp folder.
    /// </summary>
    public class DeskJobsTests : IDisposable
    {
        /// <summary>
        /// This is the store named in producao.json, so tests that configure it match the labels.
        /// </summary>
        private const string Store = "Loja Centro";
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own GUID-named
        /// folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "LotePrintDesk-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The value is captured before the constructor overwrites it, so Dispose can put it back,
        /// including null when the variable was unset.
        /// </summary>
        private readonly string _previousData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public DeskJobsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_folder, "dados"));
            // If the special folder does not follow the variable, construction fails here, and no
            // test writes to the real per-user data folder.
            Assert.StartsWith(_folder, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousData);
            // The recursive delete also removes everything the forms and services wrote during the
            // test.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void DeskOpensWithTheConfiguredStore()
        {
            // ConfigService writes into the redirected folder, so the MainForm created next reads
            // exactly this one store.
            new ConfigService().Save(new AppConfig { Stores = { new StoreConfig(Store, Path.Combine(_folder, "temas")) } });
            using (var form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                // Only OnShown fills "Loja ativa" (and, with a store configured, opens no Setup).
                ComboBox stores = All(form).OfType<ComboBox>().Single();
                Assert.Equal(new object[] { Store }, stores.Items.Cast<object>());
                Assert.Equal(Store, stores.SelectedItem);
                form.Close();
            }
        }

        [Fact]
        public void ProductionJsonIsPlannedOverTheStorePrinters()
        {
            var store = new StoreConfig(Store, Path.Combine(_folder, "temas"));
            // The Maleta PDF has two pages and the Milk PDF one. These page counts set the pages
            // per copy that the plan multiplies by.
            string maleta = new TestPdf().AddPage().AddPage().Save(Path.Combine(store.ThemesFolder, "Maleta", "Maleta Frozen corte.pdf"));
            string milk = new TestPdf().AddPage().Save(Path.Combine(store.ThemesFolder, "Milk", "Milk Bob Esponja.pdf"));
            // WriteProduction stores lote.pdf's SHA-256 in the JSON, and the test expects Read to
            // report that hash as verified.
            LabelProductionImport import = LabelProductionJsonService.Read(WriteProduction());
            Assert.True(import.SourceHashVerified);
            // Each summary item totals units per model and theme: 1 kit × 20 units for Maleta and
            // 2 kits × 10 units for Milk, 20 each.
            Assert.Equal(new[] { "ETIQUETA | Maleta | Frozen=20", "ETIQUETA | Milk | Bob Esponja=20" }, import.Summary.Items.Select(i => i.Sku + "=" + i.Quantity));
            // The links "Confirmar vínculo" would save, then PrepareCurrentBatch's build and save.
            var catalog = new SkuCatalogService();
            foreach (UpSellerItem item in import.Summary.Items) catalog.Save(SkuAutoMatcher.NewMapping(store, item, false, false, item.Sku.Contains("Frozen") ? maleta : milk));
            // The printers are given as B then A, yet the expected jobs below still put Maleta on
            // Impressora A.
            ProductionPlan plan = ProductionPlanService.Build(import.Summary, store, catalog, new[] { "Impressora B", "Impressora A" });
            Assert.Empty(plan.UnresolvedSkus);
            // Saving and loading through separate service instances makes the plan come back
            // through the data folder.
            new ProductionBatchService().Save(plan);
            ProductionPlan saved = new ProductionBatchService().Load();
            // Maleta: 20 copies of 2 pages on the first printer by name; Milk: 20 × 1 page on the other.
            Assert.Equal(new[] { "Impressora A|Maleta|20|40|" + maleta, "Impressora B|Milk|20|20|" + milk },
                saved.Jobs.Select(j => j.PrinterName + "|" + j.ProductType + "|" + j.Copies + "|" + j.Sheets + "|" + j.PdfPath));
            // 60 sheets is 20 copies × 2 pages for Maleta plus 20 copies × 1 page for Milk.
            Assert.Equal(60, saved.TotalSheets);
        }

        [Fact]
        public void OrganizerAnswerComesBackThroughTheHandoff()
        {
            string json = WriteProduction();
            // The organised PDF is created in advance at the path the handoff is expected to name:
            // lote.pdf's folder, with " - Organizadas" added to the name.
            string organized = new TestPdf().AddPage().AddPage().Save(Path.Combine(_folder, "lote - Organizadas.pdf"));
            LabelOrganizerSession session = LabelOrganizerBridge.Start(Path.Combine(_folder, "lote.pdf"), Store);
            // The child process gets at most 20 s, and the using releases its Process handle
            // either way.
            using (session.Process) Assert.True(session.Process.WaitForExit(20000), "o Organizador não terminou");
            // The handoff file must land under the redirected data folder, in
            // LotePrintIntegracaoTeste/handoff.
            Assert.Equal(Path.Combine(_folder, "dados", "LotePrintIntegracaoTeste", "handoff"), Path.GetDirectoryName(session.HandoffPath));
            LabelOrganizerHandoff handoff = LabelOrganizerBridge.ReadHandoff(session.HandoffPath);
            // The handoff must point back to the producao.json that WriteProduction placed beside
            // lote.pdf.
            Assert.Equal(json, handoff.productionJsonPath);
            Assert.Equal(organized, handoff.organizedPdfPath);
        }

        [Fact]
        public void PickingListIsComparedOrderByOrder()
        {
            // Each order takes four rows: position with UP code, order ID, SKU with " x" quantity,
            // then the announcement.
            string[] rows = { "Lista de Separação", "Qtd. de pedidos: 2",
                "1 UPAB7CDEFG", "260801ABCDEFGH", "MALETA-FROZEN-20UN x 1", "Caixinha Maleta Frozen 20 unidades",
                "2 UPHJ8KLMNP", "260801HJKLMNPQ", "MILK-BOB-10UN x 3", "Caixinha Milk Bob Esponja 10 unidades" };
            var pdf = new TestPdf().AddPage();
            // Rows are drawn at font size 10, 14 points apart and downwards from y = 800, so the
            // last row, index 9, sits at 674.
            for (int i = 0; i < rows.Length; i++) pdf.Text(40, 800 - 14 * i, rows[i], 10);
            SeparationList list = SeparationListPdfService.Read(pdf.Save(Path.Combine(_folder, "lista.pdf")));
            SeparationComparisonResult result = SeparationComparisonService.Compare(LabelProductionJsonService.Read(WriteProduction()), list);
            // The labels say 1 × 20 Maleta and 2 × 10 Milk; the list asks for 3 Milk kits.
            Assert.Equal(new[] { "UPAB7CDEFG Confere False", "UPHJ8KLMNP Divergência True" }, result.Entries.Select(e => e.UpsellerId + " " + e.Status + " " + e.Blocking));
            Assert.Contains("Quantidade de kits diferente para Milk Bob Esponja: etiqueta 2 / lista 3.", result.Entries[1].Details);
            // Only the Maleta order matches, which gives one confirmed entry. The blocking Milk
            // difference makes CanProceed false.
            Assert.Equal(1, result.ConfirmedCount);
            Assert.False(result.CanProceed);
            // A compact row whose UP code ends in 2 before the order ID in the same cell.
            SeparationList compact = SeparationListPdfService.ParseCompactRows("lista.pdf", new List<CompactSeparationRow> {
                new CompactSeparationRow { Page = 1, Position = "1", Order = "UPABCDE2 260801ABCDEFGH", Sku = "MALETA-FROZEN-20UN", Announcement = "Caixinha Maleta Frozen", Quantity = 1 } });
            // The expected split keeps the trailing 2 with the UP code, not with the order ID.
            Assert.Equal("UPABCDE2 260801ABCDEFGH", compact.Orders[0].UpsellerId + " " + compact.Orders[0].OrderId);
        }

        [Fact]
        public void PrintRecordsReachTheReportAndItsCsv()
        {
            var history = new PrintHistoryService();
            DateTime day = DateTime.Today;
            // The four records cover a production print, a waste record set by Category, a manual
            // adjustment with Status "Ajuste", and a failed print.
            var records = new[] {
                new PrintRecord { CreatedAt = day.AddHours(9), StoreName = Store, PrinterName = "Impressora A", Source = "UpSeller",
                    PdfPath = Path.Combine(_folder, "Maleta Frozen corte.pdf"), Sku = "ETIQUETA | Maleta | Frozen", ProductType = "Maleta", PagesPerCopy = 2, Copies = 20, Sheets = 40 },
                new PrintRecord { CreatedAt = day.AddHours(10), StoreName = "Loja Norte", PrinterName = "Impressora B", Category = "Desperdicio", Reason = "Atolamento", Sheets = 5 },
                new PrintRecord { CreatedAt = day.AddHours(11), StoreName = Store, Source = "Ajuste manual", Reason = "Contagem", Sheets = 5, Status = "Ajuste" },
                new PrintRecord { CreatedAt = day.AddHours(12), StoreName = Store, PrinterName = "Impressora A", Copies = 30, Sheets = 30, Status = "Falhou", Error = "Sem papel" } };
            foreach (PrintRecord record in records) history.Save(record);
            string csv = Path.Combine(_folder, "relatorio.csv");
            var captions = new List<string>();
            // The report gets its own PrintHistoryService, so the saved records must come back
            // through the data folder.
            using (var report = new ReportForm(new AppConfig(), new PrintHistoryService()))
            {
                report.Show();
                Application.DoEvents();
                // Failed prints stay out: 40 + 5 (adjustment) production, 5 waste.
                Assert.Equal("Produção: 45   |   Desperdício: 5   |   Total: 50 folhas   |   Índice: " + 10.0.ToString("N2") + "%", All(report).OfType<Label>().Single(l => l.Text.StartsWith("Produção:")).Text);
                // "Exportar CSV" opens a save dialog and then a message box; both are answered here.
                List<Form> before = Application.OpenForms.Cast<Form>().ToList();
                EventHandler answer = (_, __) => {
                    // Idle fires repeatedly while a modal loop waits. Recording each caption keeps
                    // a window that is still closing from being handled twice.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => !before.Contains(f) && f.Visible && !captions.Contains(f.Text)).ToList())
                    {
                        captions.Add(open.Text);
                        // A new form with a combo whose text ends in .csv is treated as the save
                        // dialog: the full CSV path is typed in and its AcceptButton is clicked.
                        // Any other new form is just closed.
                        ComboBox name = All(open).OfType<ComboBox>().FirstOrDefault(c => c.Text.EndsWith(".csv"));
                        if (name == null) { open.Close(); continue; }
                        name.Text = csv;
                        open.AcceptButton.PerformClick();
                    }
                };
                Application.Idle += answer;
                // PerformClick returns only after both dialogs are done. The finally block
                // detaches the Idle handler even if the click throws.
                try { All(report).OfType<Button>().Single(b => b.Text == "Exportar CSV").PerformClick(); }
                finally { Application.Idle -= answer; }
                report.Close();
            }
            // Both windows must appear, and in this order.
            Assert.Equal(new[] { "Salvar relatorio de impressoes", "Concluido" }, captions);
            // Date and time are each quoted and followed by the semicolon separator, as in the
            // exported rows.
            Func<PrintRecord, string> date = r => "\"" + r.CreatedAt.ToString("dd/MM/yyyy") + "\";\"" + r.CreatedAt.ToString("HH:mm:ss") + "\";";
            // The failed print still gets a row, yet the totals count only 40 + 5 production and 5
            // waste. Records without a ProductType show the model as "Outro", and an unset status
            // is written as "Enviado".
            string expected = string.Join(Environment.NewLine, new[] {
                "Data;Hora;Loja;Impressora;Classificacao;Motivo;Origem;Arquivo;SKU;Modelo;Paginas por copia;Copias;Folhas;Status;Erro",
                date(records[0]) + "\"Loja Centro\";\"Impressora A\";\"Producao\";\"\";\"UpSeller\";\"Maleta Frozen corte.pdf\";\"ETIQUETA | Maleta | Frozen\";\"Maleta\";2;20;40;\"Enviado\";\"\"",
                date(records[1]) + "\"Loja Norte\";\"Impressora B\";\"Desperdicio\";\"Atolamento\";\"\";\"\";\"\";\"Outro\";0;0;5;\"Enviado\";\"\"",
                date(records[2]) + "\"Loja Centro\";\"\";\"Producao\";\"Contagem\";\"Ajuste manual\";\"\";\"\";\"Outro\";0;0;5;\"Ajuste\";\"\"",
                date(records[3]) + "\"Loja Centro\";\"Impressora A\";\"Producao\";\"\";\"\";\"\";\"\";\"Outro\";0;30;30;\"Falhou\";\"Sem papel\"",
                "", "Ranking de modelos da producao", "Modelo;Folhas", "\"Maleta\";40",
                "", "Resumo total de todas as lojas no periodo", "Producao;Desperdicio;Total", "45;5;50",
                "", "Totais por loja", "Loja;Producao;Desperdicio;Total", "\"Loja Centro\";45;0;45", "\"Loja Norte\";0;5;5",
                "", "Ranking geral de modelos de todas as lojas", "Modelo;Folhas", "\"Maleta\";40", "" });
            byte[] bytes = File.ReadAllBytes(csv);
            // The file must begin with the UTF-8 byte order mark. The remaining bytes are compared
            // as text.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            Assert.Equal(expected, Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }

        [Fact]
        public void StockButtonsActOnTheRowJustEdited()
        {
            var plan = new ProductionPlan();
            // Row 0 already takes 3 of its 10 copies from stock, which leaves 7 to print; row 1
            // starts with no stock.
            plan.Jobs.Add(new ProductionJob { PrinterName = "Impressora A", Sku = "Maleta Frozen", PdfPath = Path.Combine(_folder, "frozen.pdf"), Copies = 7, RequestedCopies = 10, StockCopies = 3, PagesPerCopy = 1 });
            plan.Jobs.Add(new ProductionJob { PrinterName = "Impressora B", Sku = "Milk Bob", PdfPath = Path.Combine(_folder, "bob.pdf"), Copies = 20, RequestedCopies = 20, PagesPerCopy = 1 });
            using (var form = new StockAllocationForm(plan, new[] { "Impressora A", "Impressora B" }, new ProductionBatchService()))
            {
                form.Show();
                Application.DoEvents();
                DataGridView grid = All(form).OfType<DataGridView>().Single();
                // Row 1 is made current, so both buttons must act on it and not on the first row.
                grid.CurrentCell = grid.Rows[1].Cells[0];
                All(form).OfType<NumericUpDown>().Single().Value = 7;
                All(form).OfType<Button>().Single(b => b.Text == "Aplicar nesta linha").PerformClick();
                Assert.Equal(7, plan.Jobs[1].StockCopies);
                All(form).OfType<Button>().Single(b => b.Text == "Zerar estoque").PerformClick();
                // Zerar estoque clears only the current row, taking it back to 0 stock and 20
                // copies. Row 0 keeps 3 stock and 10 − 3 = 7 copies.
                Assert.Equal(new[] { "3|7", "0|20" }, plan.Jobs.Select(j => j.StockCopies + "|" + j.Copies));
                form.Close();
            }
        }

        [Fact]
        public void CancelledImportKeepsTheOpenBatch()
        {
            // Two stores are configured and the saved batch belongs to Loja Norte, so the desk
            // opens on Loja Norte.
            new ConfigService().Save(new AppConfig { Stores = { new StoreConfig(Store, Path.Combine(_folder, "temas")), new StoreConfig("Loja Norte", Path.Combine(_folder, "norte")) } });
            var open = new ProductionPlan { StoreName = "Loja Norte" };
            open.Jobs.Add(new ProductionJob { PrinterName = "Impressora A", Sku = "Milk Bob", PdfPath = Path.Combine(_folder, "bob.pdf"), Copies = 5, PagesPerCopy = 1 });
            new ProductionBatchService().Save(open);
            var captions = new List<string>();
            using (var form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                ComboBox stores = All(form).OfType<ComboBox>().Single();
                Assert.Equal("Loja Norte", stores.SelectedItem);
                // The labels name Loja Centro; the SKU review that follows is cancelled.
                EventHandler answer = (_, __) => {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList()) { captions.Add(dialog.Text); dialog.Close(); }
                };
                Application.Idle += answer;
                // LoadLabelProduction is private, so it is invoked by reflection with the JSON
                // path and null.
                try { typeof(MainForm).GetMethod("LoadLabelProduction", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { WriteProduction(), null }); }
                finally { Application.Idle -= answer; }
                // Only the SKU review dialog may appear. The Idle handler closes it, which cancels
                // the import.
                Assert.Equal(new[] { "Conferir PDFs e SKUs - LotePrint" }, captions);
                Assert.Equal("Loja Norte", stores.SelectedItem);
                form.Close();
            }
            // The batch on disk also still belongs to Loja Norte after the form has closed.
            Assert.Equal("Loja Norte", new ProductionBatchService().Load().StoreName);
        }

        [Fact]
        public void SetupRemovesTheStoreSelectedInASortedGrid()
        {
            // Both stores use the same temp folder; only their names differ.
            using (var form = new SetupForm(new AppConfig { Stores = { new StoreConfig("Loja A", _folder), new StoreConfig("Loja B", _folder) } }, new List<PrinterInfo>()))
            {
                form.Show();
                Application.DoEvents();
                // The stores grid is on the second tab.
                All(form).OfType<TabControl>().Single().SelectedIndex = 1;
                DataGridView grid = All(form).OfType<DataGridView>().Single(g => g.Columns.Contains("StoreName"));
                // Sorting descending puts Loja B in view row 0 while it is second in the bound
                // list, so removal must follow the selected row, not the index.
                grid.Sort(grid.Columns["StoreName"], System.ComponentModel.ListSortDirection.Descending);
                grid.Rows[0].Selected = true;
                All(form).OfType<Button>().Single(b => b.Text == "Remover selecionada").PerformClick();
                Assert.Equal(new object[] { "Loja A" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["StoreName"].Value));
                form.Close();
            }
        }

        [Fact]
        public void SkuReviewButtonsActOnTheRowJustChanged()
        {
            var store = new StoreConfig(Store, Path.Combine(_folder, "temas"));
            UpSellerSummary summary = LabelProductionJsonService.Read(WriteProduction()).Summary;
            var catalog = new SkuCatalogService();
            using (var form = new SkuLinkReviewForm(summary, store, catalog))
            {
                form.Show();
                Application.DoEvents();
                DataGridView grid = All(form).OfType<DataGridView>().Single();
                // Row 1, the Milk item, becomes current, and both buttons must act on that row
                // only.
                grid.CurrentCell = grid.Rows[1].Cells[1];
                All(form).OfType<Button>().Single(b => b.Text == "Personalizado").PerformClick();
                All(form).OfType<Button>().Single(b => b.Text == "Ignorar").PerformClick();
                form.Close();
            }
            // The Maleta item was never touched, so nothing is saved for it. The Milk item ends
            // Ignored after Personalizado and then Ignorar.
            Assert.Null(catalog.Find(Store, summary.Items[0].Sku));
            Assert.True(catalog.Find(Store, summary.Items[1].Sku).IsIgnored);
            // With no store configured the review list is still built.
            Assert.Equal(2, SkuAutoMatcher.Build(summary, null, catalog).Count);
        }

        /// <summary>
        /// Writes lote.pdf and a valid producao.json beside it: two Shopee orders, 1 × 20 Maleta
        /// Frozen and 2 × 10 Milk Bob Esponja.
        /// </summary>
        private string WriteProduction()
        {
            // lote.pdf has two pages, one for each order's page number below.
            string source = new TestPdf().AddPage().AddPage().Save(Path.Combine(_folder, "lote.pdf"));
            string hash;
            // The hash is the lower-case hex SHA-256 of the PDF's bytes, with BitConverter's
            // dashes removed.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(source))).Replace("-", "").ToLowerInvariant();
            // order builds one anonymous order with a single item, where totalUnits = kits × size;
            // for Milk that is 2 × 10 = 20.
            Func<string, string, int, string, string, string, int, int, object> order = (id, up, page, model, theme, sku, kits, size) => new {
                orderId = id, marketplaceOrderId = id, upsellerId = up, marketplace = "Shopee", trackingCode = "BR" + up, page, sourcePage = page,
                items = new[] { new { model, theme, sku, kitsOrdered = kits, kitUnits = size, totalUnits = kits * size, confidence = "confirmed", rawSource = "Caixinha " + model + " " + theme + " | QTD: " + kits } } };
            string json = Path.Combine(_folder, "producao.json");
            // JavaScriptSerializer takes the anonymous members' names as JSON keys. The file is
            // written as UTF-8 without a byte order mark.
            File.WriteAllText(json, new JavaScriptSerializer().Serialize(new {
                version = 1, storeName = Store, sourceFile = "lote.pdf", sourceFileHash = hash, generatedAt = "2026-08-01T10:00:00Z",
                orders = new[] { order("260801ABCDEFGH", "UPAB7CDEFG", 1, "Maleta", "Frozen", "MALETA-FROZEN-20UN", 1, 20), order("260801HJKLMNPQ", "UPHJ8KLMNP", 2, "Milk", "Bob Esponja", "MILK-BOB-10UN", 2, 10) },
                totals = new[] { new { model = "Maleta", theme = "Frozen", totalUnits = 20 }, new { model = "Milk", theme = "Bob Esponja", totalUnits = 20 } } }), new UTF8Encoding(false));
            return json;
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth-first: each child comes before its own descendants, and the parent itself is
            // not included.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }
    }
}
