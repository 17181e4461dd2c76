/*
 * Runs a self-contained demonstration whose data all lives under DataRoot next to the executable.
 * Run first points VELTATRA_RUNTIME there, then has Prepare write the two demo templates and
 * DemoTwenty import the demo data. Without the single argument "--captures" it opens the lot
 * personalization form interactively. With that argument it opens each form and the WPF editor in
 * turn, saves a PNG of each into a "capturas" folder, and checks the generated plan along the way.
 * Any failure is written to erro-avaliacao.txt and sets exit code 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using WinFormsApplication = System.Windows.Forms.Application;

namespace VeltaTra {
  // Pacote autoexecutável de DEMONSTRAÇÃO AVALIAÇÃO. Contém apenas dados ficticios e não
  // usa nem altera pacotes, artes, historico ou custo reais da loja.
  internal static class EvaluationDemo {
    /// <summary>
    /// Always true; nothing in this class turns the demo off.
    /// </summary>
    internal static bool Enabled { get { return true; } }
    internal static string DataRoot { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados-avaliacao"); } }

    /// <summary>
    /// Writes the template file for each of the two demo indexes, 0 and 1. An existing file is kept
    /// unless refresh is true, so a normal launch leaves a file already on disk alone while a
    /// capture run rewrites both.
    /// </summary>
    private static void Prepare(bool refresh) {
      Directory.CreateDirectory(DataRoot);
      for (var i = 0; i < 2; i++) {
        var dst = DemoTwenty.TemplatePath(i);
        if (File.Exists(dst) && !refresh) continue;
        var tpl = new PersonalizationTemplate {
          Name = DemoTwenty.Theme(i) + " — demonstração A4",
          BasePdf = Path.Combine(DemoTwenty.Folder, "bases", i == 0 ? "Jardim.pdf" : "Ceu.pdf"),
          Sku = i == 0 ? "DEMO-JARDIM" : "DEMO-CEU"
        };
        // All three fields use rotation -90 and the same fill colour; only the name field gets a
        // white outline.
        tpl.Fields.Add(new PersonalizationField { Title = "Nome", Kind = "Nome", X = 240, Y = 420, Width = 310, Height = 65, FontSize = 48, FontName = "Arial", Rotation = -90, FillColor = Color.FromArgb(20, 44, 66).ToArgb(), OutlineColor = Color.White.ToArgb(), OutlineWidth = .3f });
        tpl.Fields.Add(new PersonalizationField { Title = "Idade", Kind = "Idade", X = 340, Y = 420, Width = 100, Height = 65, FontSize = 58, FontName = "Arial", Rotation = -90, FillColor = Color.FromArgb(20, 44, 66).ToArgb() });
        tpl.Fields.Add(new PersonalizationField { Title = "Unidade da idade", Kind = "Unidade", X = 400, Y = 420, Width = 120, Height = 25, FontSize = 18, FontName = "Arial", Rotation = -90, FillColor = Color.FromArgb(20, 44, 66).ToArgb(), UnitHorizontal = true });
        tpl.Save(dst);
      }
    }

    internal static void Run(string[] args) {
      // Set before any form or service is created, so anything in this process that reads
      // VELTATRA_RUNTIME gets the folder under DataRoot.
      Environment.SetEnvironmentVariable("VELTATRA_RUNTIME", Path.Combine(DataRoot, "runtime"));
      WinFormsApplication.EnableVisualStyles();
      WinFormsApplication.SetCompatibleTextRenderingDefault(false);
      try {
        // Capture mode needs exactly one argument equal to "--captures"; any other argument list,
        // including null, runs the normal interactive demo.
        var captures = args != null && args.Length == 1 && args[0] == "--captures";
        Prepare(captures);
        var imported = DemoTwenty.Import();
        if (!captures) {
          // OnExplicitShutdown keeps this WPF Application alive until Shutdown is called after the
          // WinForms loop returns, instead of ending when a WPF window closes.
          var normalApp = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
          WinFormsApplication.Run(new LotPersonalizationForm(imported, DemoTwenty.Store, new SkuCatalogService(Path.Combine(DataRoot, "catalogo.xml")), true, DemoTwenty.Initialize, true));
          normalApp.Shutdown();
          return;
        }
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "capturas");
        Directory.CreateDirectory(folder);
        using (var shown = new LotPersonalizationForm(imported, DemoTwenty.Store, new SkuCatalogService(Path.Combine(DataRoot, "catalogo.xml")), true, DemoTwenty.Initialize, true)) {
          shown.Show(); WinFormsApplication.DoEvents();
          // DoEvents first lets the form paint, then DrawToBitmap copies its full outer size into
          // the image.
          using (var b = new Bitmap(shown.Width, shown.Height)) { shown.DrawToBitmap(b, new Rectangle(0, 0, shown.Width, shown.Height)); b.Save(Path.Combine(folder, "01-conferencia-ficticia.png")); }
          shown.Close();
        }
        // Rows are built with a resolver that returns null for every input, then initialized by
        // DemoTwenty before validation.
        var rows = LotPersonalization.Build(imported, DemoTwenty.Store, _ => null);
        DemoTwenty.Initialize(rows);
        foreach (var r in rows) {
          var t = PersonalizationTemplate.Load(r.Template);
          // Each row's template is reloaded and checked against that row's name and age; any
          // reported layout issue aborts the capture run. Rows that pass are marked reviewed and
          // given a hash of the template path and loaded template.
          if (PersonalizationLayout.Check(t, r.Name, r.Age, r.AgeUnit).Count != 0) throw new InvalidDataException("Arte demonstrativa inválida.");
          r.Reviewed = true; r.ReviewedTemplateHash = LotPersonalization.TemplateHash(r.Template, t);
        }
        var run = DemoTwenty.Generate(rows);
        var plan = DemoTwenty.CreatePlan(rows, run, new[] { "SIMULAÇÃO - A4 1", "SIMULAÇÃO - A4 2" });
        // The plan must total exactly 390 sheets; any other count is treated as invalid demo data.
        if (plan.TotalSheets != 390) throw new InvalidDataException("Quantidade demonstrativa inválida.");
        using (var p = new ProductionPrintForm(plan, new PrintHistoryService(Path.Combine(DataRoot, "historico")), new ProductionBatchService(Path.Combine(DataRoot, "plano.xml")))) {
          // The form is forced into preview-only mode and then checked, so the capture run stops
          // before anything can reach a printer.
          p.SetPreviewOnly();
          if (!p.IsPreviewOnly) throw new InvalidDataException("Impressão deve estar bloqueada.");
          p.Show(); WinFormsApplication.DoEvents();
          using (var b = new Bitmap(p.Width, p.Height)) { p.DrawToBitmap(b, new Rectangle(0, 0, p.Width, p.Height)); b.Save(Path.Combine(folder, "03-plano-simulado.png")); }
          p.Close();
        }
        var wpfApp = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // The editor is created inside Startup, which fires once Run has started the WPF
        // dispatcher, so the awaited QA wait and the 700 ms delay run on it. Shutdown(0) marks
        // success; on any editor error the exception goes to erro-editor.txt and the application
        // shuts down with code 2.
        wpfApp.Startup += async (s, ea) => {
          try {
            var editor = new ModernEditorWindow(DemoTwenty.Store, DemoTwenty.TemplatePath(0), "Ana", "1", "ano", "TESTE20-0001", "Maleta");
            editor.ConfigureProduction(Path.Combine(DataRoot, "arte-qa.xml"), DemoTwenty.TemplatePath(0), "Arte fictícia 1 de 20 · 10 caixinhas · sem impressão");
            await editor.QaReady();
            editor.Show(); await System.Threading.Tasks.Task.Delay(700);
            ModernUi.Snapshot(editor, Path.Combine(folder, "02-editor-arte-neutra.png")); editor.Close(); wpfApp.Shutdown(0);
          } catch (Exception ex) { File.WriteAllText(Path.Combine(folder, "erro-editor.txt"), ex.ToString()); wpfApp.Shutdown(2); }
        };
        wpfApp.Run();
      } catch (Exception ex) {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "erro-avaliacao.txt"), ex.ToString());
        // The dialog appears only when no arguments were given, so a capture run never blocks on
        // it; the error file and exit code are set either way.
        if (args == null || args.Length == 0) System.Windows.Forms.MessageBox.Show("Não foi possível abrir a demonstração. Extraia o ZIP completo em uma pasta local gravável.", "LotePrint");
        Environment.ExitCode = 1;
      }
    }
  }
}
