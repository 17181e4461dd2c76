/*
 * Tests the twenty-order evaluation demo against its real data folders. Each test begins and ends
 * with Clean, which deletes EvaluationDemo.DataRoot and the generated files in DemoTwenty.Folder,
 * and Dispose also restores VELTATRA_RUNTIME. Prepare sets that variable and invokes
 * EvaluationDemo's private Prepare by reflection. OpenDemo then builds the lot inside a
 * LotPersonalizationForm, while ReviewedRows builds and reviews the rows directly. Rows and Call
 * reach private members, and Watch answers or closes any window a call raises so a modal dialog
 * cannot stall the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace VeltaTra.Tests
{
    /// <summary>
    /// The evaluation demo, built as EvaluationDemo.Run builds it (its WPF part cannot run under
    /// Mono). Each test starts from and leaves behind no demo state.
    /// </summary>
    public class EvaluationDemoTests : IDisposable
    {
        /// <summary>
        /// Selects non-public instance members, for the forms' private fields and methods.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// The value before the tests is kept so Dispose can restore it, including null.
        /// </summary>
        private readonly string _runtime = Environment.GetEnvironmentVariable("VELTATRA_RUNTIME");

        public EvaluationDemoTests() { Clean(); }

        public void Dispose() { Clean(); Environment.SetEnvironmentVariable("VELTATRA_RUNTIME", _runtime); }

        /// <summary>Removes DataRoot and everything the demo wrote in demonstracao/ except bases/.</summary>
        private static void Clean()
        {
            if (Directory.Exists(EvaluationDemo.DataRoot)) Directory.Delete(EvaluationDemo.DataRoot, true);
            string artes = Path.Combine(DemoTwenty.Folder, "artes");
            if (Directory.Exists(artes)) Directory.Delete(artes, true);
            // GetFiles is not recursive, so only files directly in the folder are deleted.
            // DemoTwenty.Folder must exist, or GetFiles throws.
            foreach (string file in Directory.GetFiles(DemoTwenty.Folder)) File.Delete(file);
        }

        /// <summary>What Run does before its first form: the runtime folder and the two templates.</summary>
        private static void Prepare()
        {
            // The variable is set first, so the private Prepare already sees the runtime folder
            // under DataRoot.
            Environment.SetEnvironmentVariable("VELTATRA_RUNTIME", Path.Combine(EvaluationDemo.DataRoot, "runtime"));
            typeof(EvaluationDemo).GetMethod("Prepare", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { false });
        }

        private static LotPersonalizationForm OpenDemo()
        {
            Prepare();
            // The catalog file lives under DataRoot, so Clean also removes any links the form
            // saves.
            return new LotPersonalizationForm(DemoTwenty.Import(), DemoTwenty.Store, new SkuCatalogService(Path.Combine(EvaluationDemo.DataRoot, "catalogo.xml")), true, DemoTwenty.Initialize, true);
        }

        /// <summary>
        /// _rows is read directly, so the test sees the form's rows including edits that were never
        /// saved.
        /// </summary>
        private static List<LotPersonalizationRow> Rows(LotPersonalizationForm form) { return (List<LotPersonalizationRow>)typeof(LotPersonalizationForm).GetField("_rows", Private).GetValue(form); }

        /// <summary>
        /// Call looks up the method by name among non-public instance methods, so the name must not
        /// be overloaded or GetMethod throws.
        /// </summary>
        private static void Call(object target, string method, params object[] args) { target.GetType().GetMethod(method, Private).Invoke(target, args); }

        /// <summary>The captures branch of Run: rows built and initialised, then each reviewed after a clean layout check.</summary>
        private static List<LotPersonalizationRow> ReviewedRows()
        {
            Prepare();
            var rows = LotPersonalization.Build(DemoTwenty.Import(), DemoTwenty.Store, _ => null);
            DemoTwenty.Initialize(rows);
            foreach (var row in rows)
            {
                var template = PersonalizationTemplate.Load(row.Template);
                // Each row must pass the layout check with its own name and age before it is
                // marked reviewed. The template hash ties that review to the template that was
                // checked.
                Assert.Empty(PersonalizationLayout.Check(template, row.Name, row.Age, row.AgeUnit));
                row.Reviewed = true; row.ReviewedTemplateHash = LotPersonalization.TemplateHash(row.Template, template);
            }
            return rows;
        }

        /// <summary>
        /// Runs action while a timer watches for other open windows: each new one is handed to
        /// answer (if any) and its title recorded; any still open after 5 s is closed, so an
        /// unexpected dialog fails the test instead of hanging it.
        /// </summary>
        private static List<string> Watch(Form main, Action action, Action<Form> answer = null)
        {
            var seen = new List<Form>(); var titles = new List<string>(); DateTime start = DateTime.Now;
            using (var timer = new Timer { Interval = 100 })
            {
                // Ticks fire only while a message loop is pumping, such as a modal dialog's loop
                // during action. answer is posted with BeginInvoke, so it runs after the tick
                // returns.
                timer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible).ToList())
                    {
                        if (!seen.Contains(open)) { seen.Add(open); titles.Add(open.Text); if (answer != null) open.BeginInvoke(answer, open); }
                        else if (DateTime.Now - start > TimeSpan.FromSeconds(5)) open.Close();
                    }
                };
                timer.Start();
                action();
            }
            // Titles are listed in the order the windows were first seen.
            return titles;
        }

        private static T Find<T>(Control parent, string text) where T : Control
        {
            // Depth-first search that returns the first control of type T whose text matches
            // exactly, or null.
            return parent.Controls.Cast<Control>().Select(c => c is T && c.Text == text ? (T)c : Find<T>(c, text)).FirstOrDefault(c => c != null);
        }

        [Fact]
        public void DemoFormHoldsTheTwentySimulatedNotes()
        {
            using (var form = OpenDemo())
            {
                var rows = Rows(form);
                Assert.Equal(20, rows.Count);
                var first = rows.Single(r => r.Order == "TESTE20-0001");
                Assert.Equal(new[] { "Ana", "1", "ano" }, new[] { first.Name, first.Age, first.AgeUnit });
                // Order numbers are 1-based and zero-padded to four digits, names follow
                // DemoTwenty.Names, and each age equals the order number. Only age 1 takes the
                // singular "ano".
                Assert.Equal(Enumerable.Range(0, 20).Select(i => "TESTE20-" + (i + 1).ToString("0000") + "|" + DemoTwenty.Names[i] + "|" + (i + 1) + "|" + (i == 0 ? "ano" : "anos")),
                    rows.Select(r => r.Order + "|" + r.Name + "|" + r.Age + "|" + r.AgeUnit));
                Assert.All(rows, r => { Assert.Equal("Personalizado", r.Route); Assert.False(r.Reviewed); });
                // The tenth row, index 9, uses the Ceu.xml template.
                Assert.Equal("Ceu.xml", Path.GetFileName(rows[9].Template));
                // The units of the twenty rows must total 390, the same figure the plan test
                // expects as sheets.
                Assert.Equal(390, rows.Sum(r => r.Units));
            }
        }

        [Fact]
        public void EditItemKeepsTheSingularUnitAno()
        {
            using (var form = OpenDemo())
            {
                form.Show(); Application.DoEvents();
                var grid = (DataGridView)typeof(LotPersonalizationForm).GetField("_grid", Private).GetValue(form);
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => ((LotPersonalizationRow)r.DataBoundItem).Order == "TESTE20-0001").Cells[0];
                // Only the dialog for order TESTE20-0001, item 1, is answered. Any other window is
                // left for Watch to close after 5 s.
                var titles = Watch(form, () => Call(form, "EditSelected"), dialog =>
                {
                    if (dialog.Text != "Pedido TESTE20-0001 • item 1") return;
                    Find<CheckBox>(dialog, "Conferi o nome, a idade e o modelo para este item").Checked = true;
                    Find<Button>(dialog, "Aplicar ao item").PerformClick();
                });
                Assert.Equal(new[] { "Pedido TESTE20-0001 • item 1" }, titles);
                var row = Rows(form)[0];
                Assert.Equal("ano", row.AgeUnit);
                Assert.True(row.Reviewed);
                Assert.NotEmpty(row.ReviewedTemplateHash);
                form.Close();
            }
        }

        [Fact]
        public void ReviewedDemoGeneratesTwentyPdfsAndA390SheetPlan()
        {
            var rows = ReviewedRows();
            string folder = DemoTwenty.Generate(rows);
            Assert.Equal(20, Directory.GetFiles(folder, "*.pdf").Length);
            // Each order gets its own single-page PDF named after the order.
            Assert.All(rows, r => Assert.Equal(1, PdfPrintService.GetPageCount(Path.Combine(folder, r.Order + ".pdf"))));
            var lines = File.ReadAllLines(Path.Combine(folder, "conferencia-20-pedidos.csv")).Where(l => l.Length > 0).ToList();
            // That is 21 non-empty lines: a header plus one line per order.
            Assert.Equal(21, lines.Count);
            Assert.StartsWith("\"TESTE20-0001\";\"Jardim geométrico\";\"Ana\";\"1\";\"ano\";\"10\";\"10\"", lines[1]);
            // ultima-geracao.txt must hold exactly the path of the folder just generated.
            Assert.Equal(folder, File.ReadAllText(Path.Combine(DemoTwenty.Folder, "ultima-geracao.txt")));
            var plan = DemoTwenty.CreatePlan(rows, folder, new[] { "SIMULAÇÃO - A4 1", "SIMULAÇÃO - A4 2" });
            Assert.Equal(390, plan.TotalSheets);
            Assert.Equal(20, plan.Jobs.Count);
            // The twenty jobs are spread over both simulated printers.
            Assert.Equal(new[] { "SIMULAÇÃO - A4 1", "SIMULAÇÃO - A4 2" }, plan.Jobs.Select(j => j.PrinterName).Distinct().OrderBy(p => p));
        }

        [Fact]
        public void PreviewOnlyPlanSendsNothing()
        {
            var rows = ReviewedRows();
            var plan = DemoTwenty.CreatePlan(rows, DemoTwenty.Generate(rows), new[] { "SIMULAÇÃO - A4 1", "SIMULAÇÃO - A4 2" });
            string history = Path.Combine(EvaluationDemo.DataRoot, "historico"), batch = Path.Combine(EvaluationDemo.DataRoot, "plano.xml");
            using (var print = new ProductionPrintForm(plan, new PrintHistoryService(history), new ProductionBatchService(batch)))
            {
                // Preview-only mode is set before the form is shown.
                print.SetPreviewOnly();
                print.Show(); Application.DoEvents();
                Assert.True(print.IsPreviewOnly);
                var send = (Button)typeof(ProductionPrintForm).GetField("_startButton", Private).GetValue(print);
                Assert.False(send.Enabled);
                Assert.Equal("Impressão bloqueada (simulação)", send.Text);
                // Without the guard StartPrinting would ask "Confirmar produção" before sending.
                Assert.Empty(Watch(print, () => Call(print, "StartPrinting", send, EventArgs.Empty)));
                // Nothing may change: jobs stay Aguardando, no history entry is written, no batch
                // file is saved, and the form stays open.
                Assert.All(plan.Jobs, j => Assert.Equal("Aguardando", j.Status));
                Assert.False(print.AllJobsSent);
                Assert.False(Directory.Exists(history) && Directory.EnumerateFileSystemEntries(history).Any());
                Assert.False(File.Exists(batch));
                Assert.True(print.Visible);
                print.Close();
            }
        }

        [Fact]
        public void SavedReviewIsRestoredInsteadOfTheSimulatedNotes()
        {
            using (var form = OpenDemo())
            {
                var row = Rows(form).Single(r => r.Order == "TESTE20-0003");
                row.Name = "Clara Sofia"; row.Age = "4";
                // Save stores the edited rows, and the using disposes the form before a new one is
                // opened.
                Call(form, "Save");
            }
            LotPersonalizationForm again = null;
            // With null as main, Watch counts every visible form, so building the second form must
            // raise no window at all.
            Assert.Empty(Watch(null, () => again = OpenDemo()));
            using (again)
            {
                var rows = Rows(again);
                var restored = rows.Single(r => r.Order == "TESTE20-0003");
                // The saved name and age replace the simulated values, and age 4 keeps the plural
                // unit. Untouched rows keep their simulated names.
                Assert.Equal(new[] { "Clara Sofia", "4", "anos" }, new[] { restored.Name, restored.Age, restored.AgeUnit });
                Assert.Equal("Ana", rows[0].Name);
                Assert.Equal(DemoTwenty.TemplatePath(2), restored.Template);
            }
        }
    }
}
