/*
 * Rebuilds the editor's toolbar and checks it. The right-hand inspector column is removed, and the
 * existing named controls are moved into compact wrap panels, tabs and a collapsible expander
 * inside a scrollable quick-tools area. New toolbar buttons change the selected fields through
 * Mutate. The QA routines drive the same editor state (_model, _modelPath, _undo, _origins and the
 * order draft fields), throw an Exception with a Portuguese message on the first failed check, and
 * QaProduction and QaProfessionalEditor take a Snapshot first and Restore it at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace VeltaTra
{
    internal sealed partial class ModernEditorWindow : Window
    {
        /// <summary>
        /// End-to-end production check: age/unit fitting for four sample pairs, PDF generation,
        /// saving an individual order without touching the standard model file, SKU rules not
        /// overriding that order, and blocking an oversized name or an unapproved draft.
        /// </summary>
        internal void QaProduction(string folder)
        {
            string snapshot = Snapshot();
            string originalPath = _modelPath;
            // The raw bytes are kept so the byte-for-byte comparison after PersistOrder can prove
            // the standard model file on disk was not rewritten.
            byte[] originalModel = File.ReadAllBytes(originalPath);
            PersonalizationTemplate template = PersonalizationTemplate.Default();
            template.BasePdf = _model.BasePdf;
            foreach (PersonalizationField number in template.Fields.Where(f => f.Kind == "Idade"))
            {
                number.Width = 120;
                number.Height = 100;
                number.Shadow = true;
                number.ShadowOutlineWidth = 6;
                number.ShadowX = 5;
                // Picks the unit field vertically closest to this number; First throws if the
                // template has no "Unidade" field at all.
                PersonalizationField unit = template.Fields.Where(f => f.Kind == "Unidade")
                    .OrderBy(f => Math.Abs(f.Y - number.Y)).First();
                unit.Width = 30;
                unit.Height = 80;
                PersonalizationLayout.Link(number, unit);
            }
            string[] ages = { "1", "3", "10", "12" };
            string[] units = { "ano", "anos", "anos", "meses" };
            for (int i = 0; i < ages.Length; i++)
            {
                // Each pair gets a fresh clone because Apply moves fields, and results from one
                // pair must not leak into the next.
                PersonalizationTemplate probe = PersonalizationLayout.Clone(template);
                PersonalizationLayout.Apply(probe, "Ana", ages[i], units[i]);
                foreach (PersonalizationField label in probe.Fields.Where(f => f.Kind == "Unidade"))
                {
                    // Finds the numeral through the shared AgeUnitLink value, so this depends on
                    // Link having given both fields the same value.
                    PersonalizationField numeral = probe.Fields.First(f => f.Kind == "Idade" && f.AgeUnitLink == label.AgeUnitLink);
                    var rn = PersonalizationLayout.Bounds(numeral, "Ana", ages[i], units[i]);
                    var ru = PersonalizationLayout.Bounds(label, "Ana", ages[i], units[i]);
                    // Measures the rendered bounds for this exact text; any overlap between the
                    // number and its unit fails the check.
                    if (rn.IntersectsWith(ru)) throw new Exception("Idade e unidade se sobrepuseram.");
                    // Positions are captured, Apply runs a second time, and they must stay within
                    // 0.01 so that repeated previews do not make the fit drift.
                    float x = label.X, y = label.Y;
                    PersonalizationLayout.Apply(probe, "Ana", ages[i], units[i]);
                    if (Math.Abs(x - label.X) > .01 || Math.Abs(y - label.Y) > .01)
                        throw new Exception("Encaixe mudou a cada prévia.");
                }
                PersonalizationService.Generate(probe, "Ana", ages[i], units[i],
                    Path.Combine(folder, "encaixe-" + ages[i] + "-" + units[i] + ".pdf"));
            }
            // The tuned template becomes the live model. Restore(snapshot) at the end brings the
            // previous one back.
            _model = template;
            SetSampleInputs();
            RefreshLayers(null);
            ConfigureProduction(Path.Combine(folder, "pedido-individual.xml"), originalPath, "Arte 1 de 20 · teste de produção");
            Get<TextBox>("CustomerName").Text = "Ana";
            Get<TextBox>("CustomerAge").Text = "3";
            PersistOrder(true);
            // Completing the order must set OrderCompleted, leave a draft file and leave the
            // original model bytes identical.
            if (!OrderCompleted || !File.Exists(OrderDraftPath) || !originalModel.SequenceEqual(File.ReadAllBytes(originalPath)))
                throw new Exception("Conclusão alterou o modelo padrão ou perdeu o pedido.");
            var row = new LotPersonalizationRow { OrderSpecific = true, Template = OrderDraftPath, StandardTemplate = originalPath,
                Sku = "QA", Marketplace = "Shopee", Route = "Personalizado", Name = "Ana" };
            // The row is order-specific, so a matching SKU rule pointing at the standard model
            // must leave its Template on the draft.
            PersonalizationClassifier.ApplyRules(new List<LotPersonalizationRow> { row }, "QA", new List<PersonalizationSkuRule> {
                new PersonalizationSkuRule { Store = "QA", Sku = "QA", Marketplace = "Shopee", Route = "Personalizado", Template = originalPath } });
            if (row.Template != OrderDraftPath) throw new Exception("Regra de SKU substituiu ajuste individual.");
            // A 70-character name is expected to make PersistOrder throw InvalidDataException; any
            // other exception type propagates and fails the routine.
            Get<TextBox>("CustomerName").Text = new string('M', 70);
            bool blocked = false;
            try { PersistOrder(true); } catch (InvalidDataException) { blocked = true; }
            if (!blocked) throw new Exception("Nome excessivo não foi sinalizado.");
            // Saving without completion must not mark the order as completed.
            PersistOrder(false);
            if (OrderCompleted) throw new Exception("Pendente foi aprovado.");
            // Draft state is cleared before Restore so the restored editor is no longer tied to
            // the test order.
            _draftTarget = null;
            OrderDraftPath = null;
            OrderCompleted = false;
            Restore(snapshot);
            // _modelPath and _dirty are reset explicitly because the production setup above
            // changed them.
            _modelPath = originalPath;
            _dirty = false;
            File.WriteAllText(Path.Combine(folder, "producao-validada.txt"), "1 ano, 3 anos, 10 anos e 12 meses sem sobreposição, incluindo efeitos. Encaixe estável. PDF gerado. Pedido individual salvo sem alterar modelo. Regra SKU preserva ajuste individual. Nome excessivo bloqueado. Pendente não aprovado. Nenhuma impressão enviada.");
        }

        /// <summary>
        /// Saves a restyled clone of the model as a default and applies a SKU rule for the first
        /// row only. It then checks that the first row's template now carries the new style while
        /// its name and age are kept, and that the second row keeps its own template. The clone
        /// leaves _model untouched.
        /// </summary>
        private void QaDefaultPropagation(string folder)
        {
            PersonalizationTemplate source = PersonalizationLayout.Clone(_model);
            foreach (PersonalizationField field in source.Fields)
            {
                field.FontName = "Chewy"; field.FontSize = 27; field.LetterSpacing = -16;
                field.Shadow = true; field.ShadowOutlineWidth = 4;
            }
            string defaultPath = Path.Combine(folder, "padrao-proximos.xml");
            source.Save(defaultPath);
            var first = new LotPersonalizationRow { Sku = "BOB-QA", Marketplace = "Shopee", Route = "Personalizado", Name = "Bruno", Age = "3", Template = "anterior.xml" };
            var second = new LotPersonalizationRow { Sku = "ASTRO-QA", Marketplace = "Shopee", Route = "Personalizado", Name = "Clara", Template = "outro.xml" };
            List<LotPersonalizationRow> rows = new List<LotPersonalizationRow> { first, second };
            PersonalizationClassifier.ApplyRules(rows, "QA", new List<PersonalizationSkuRule> {
                new PersonalizationSkuRule { Store="QA", Sku=first.Sku, Marketplace="Shopee", Route="Personalizado", Template=defaultPath } });
            // Loads whatever path ApplyRules left in first.Template, so a rule that did not
            // replace the previous template fails here.
            PersonalizationTemplate propagated = PersonalizationTemplate.Load(first.Template);
            if (propagated.Fields.Any(f => f.FontName != "Chewy" || f.FontSize != 27 || f.LetterSpacing != -16 || f.ShadowOutlineWidth != 4)
                || first.Name != "Bruno" || first.Age != "3" || second.Template != "outro.xml")
                throw new Exception("Modelo não propagou configurações corretamente por produto.");
            // Also requires the reuse-style checkbox to exist and be checked.
            if (_reuseOrderStyle == null || _reuseOrderStyle.IsChecked != true) throw new Exception("Salvar padrão deve estar visível e marcado na produção.");
        }

        /// <summary>
        /// Moves the inspector controls into the top quick-tools area. The order of steps matters:
        /// a WPF element can have only one parent, so each control is detached before it is
        /// re-added elsewhere.
        /// </summary>
        private void SetupProfessionalToolbar()
        {
            Grid grid = Get<Grid>("Workspace");
            // The inspector is taken to be the first Border placed in grid column 2.
            Border right = grid.Children.OfType<Border>().First(b => Grid.GetColumn(b) == 2);
            grid.Children.Remove(right);
            Get<ColumnDefinition>("InspectorColumn").Width = new GridLength(0);
            StackPanel properties = Get<StackPanel>("Properties");
            ScrollViewer oldViewer = (ScrollViewer)properties.Parent;
            // Detaches the Properties panel from its scroll viewer so it can become tab content
            // further down.
            oldViewer.Content = null;
            foreach (string name in new[] { "LayerTitle", "LayerText", "Font", "FontSize", "OutlineWidth",
                "PosX", "PosY", "LayerWidth", "LayerHeight", "Rotation", "Bold", "Italic", "FillColor",
                "StrokeColor", "ApplyProperties", "Shadow", "ShadowColor", "EffectOffset", "EffectDirection",
                "EffectThickness", "EffectOpacity", "Opacity" })
            {
                // Only controls whose parent is a Panel are detached here; any other parent keeps
                // its child.
                FrameworkElement element = Get<FrameworkElement>(name);
                (element.Parent as Panel)?.Children.Remove(element);
            }
            properties.Children.Clear();
            StackPanel quickRoot = (StackPanel)Get<WrapPanel>("QuickTools").Parent;
            WrapPanel primary = Get<WrapPanel>("QuickTools");
            Button bold = ToolbarButton("N", "Negrito nos textos selecionados", () =>
            {
                // Toggle rule: if every selected text field is already bold, bold is turned off,
                // otherwise it is turned on. With no text field selected, All returns true, so
                // value becomes false.
                bool value = !Selected.Where(IsTextField).All(f => f.Bold);
                Mutate(f => { if (IsTextField(f)) f.Bold = value; }, false);
            });
            bold.FontWeight = FontWeights.Bold;
            // Insert at index 3 (and 4 below) requires QuickTools to already hold at least that
            // many children, otherwise it throws.
            primary.Children.Insert(3, bold);
            Button italic = ToolbarButton("I", "Itálico nos textos selecionados", () =>
            {
                bool value = !Selected.Where(IsTextField).All(f => f.Italic);
                Mutate(f => { if (IsTextField(f)) f.Italic = value; }, false);
            });
            italic.FontStyle = FontStyles.Italic;
            primary.Children.Insert(4, italic);
            // Rotation is wrapped after each step, e.g. 170 + 90 = 260 becomes -100.
            primary.Children.Add(ToolbarButton("↶ 90°", "Girar seleção 90 graus", () => Mutate(f => f.Rotation = NormalizeRotation(f.Rotation - 90), false)));
            primary.Children.Add(ToolbarButton("↷ 90°", "Girar seleção 90 graus", () => Mutate(f => f.Rotation = NormalizeRotation(f.Rotation + 90), false)));

            // Row for the offset-layer effect controls; the sliders come from the named controls
            // detached above.
            WrapPanel effects = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
            effects.Children.Add(new TextBlock { Text = "CAMADA DESLOCADA", FontSize = 10, Foreground = Brushes.SlateGray,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 8, 0) });
            effects.Children.Add(Get<Button>("ShadowColor"));
            effects.Children.Add(ToolbarButton("− Borda", "Diminuir a borda da camada", () => StepThickness(-.5f)));
            effects.Children.Add(SliderTool("EffectThickness", "Borda", 105));
            effects.Children.Add(ToolbarButton("+ Borda", "Aumentar a borda da camada", () => StepThickness(.5f)));
            effects.Children.Add(SliderTool("EffectOffset", "Distância", 100));
            effects.Children.Add(SliderTool("EffectDirection", "Direção °", 115));
            quickRoot.Children.Add(effects);

            WrapPanel appearance = new WrapPanel();
            appearance.Children.Add(Get<CheckBox>("Shadow"));
            appearance.Children.Add(SliderTool("EffectOpacity", "Opacidade da camada %", 160));
            appearance.Children.Add(SliderTool("Opacity", "Opacidade do item %", 160));
            appearance.Children.Add(ToolbarButton("− Contorno", "Diminuir o contorno principal", () => Mutate(f => f.OutlineWidth = Math.Max(0, f.OutlineWidth - .5f), false)));
            appearance.Children.Add(ToolbarButton("+ Contorno", "Aumentar o contorno principal", () => Mutate(f => f.OutlineWidth = Math.Min(20, f.OutlineWidth + .5f), false)));

            WrapPanel basic = new WrapPanel();
            // Each named control is wrapped in a labelled cell. The label is found by the
            // control's index in names, so names and labels must stay aligned one-to-one.
            foreach (string name in new[] { "LayerTitle", "LayerText", "Font", "FontSize", "OutlineWidth", "PosX", "PosY", "LayerWidth", "LayerHeight", "Rotation" })
            {
                string[] names = { "LayerTitle", "LayerText", "Font", "FontSize", "OutlineWidth", "PosX", "PosY", "LayerWidth", "LayerHeight", "Rotation" };
                string[] labels = { "Camada", "Texto livre", "Fonte", "Fonte (pt)", "Contorno (pt)", "X (mm)", "Y (mm)", "Largura (mm)", "Altura (mm)", "Rotação °" };
                FrameworkElement element = Get<FrameworkElement>(name);
                // The three text-heavy controls are 145 wide, numeric inputs 75.
                element.Width = name == "LayerTitle" || name == "LayerText" || name == "Font" ? 145 : 75;
                element.MinHeight = 0; element.Height = 30;
                StackPanel cell = new StackPanel { Margin = new Thickness(4) };
                cell.Children.Add(new TextBlock { Text = labels[Array.IndexOf(names, name)], FontSize = 11,
                    Foreground = Brushes.SlateGray });
                cell.Children.Add(element);
                basic.Children.Add(cell);
            }
            foreach (string name in new[] { "Bold", "Italic", "FillColor", "StrokeColor", "ApplyProperties" })
                basic.Children.Add(Get<UIElement>(name));
            properties.Children.Add(basic);

            // The appearance and per-item measurement panels share one tab control inside an
            // expander, capped at 180 high with scrolling.
            TabControl tabs = new TabControl { Margin = new Thickness(0, 4, 0, 4) };
            tabs.Items.Add(new TabItem { Header = "Aparência da seleção", Content = appearance });
            tabs.Items.Add(new TabItem { Header = "Medidas e texto · um item", Content = properties });
            quickRoot.Children.Add(new Expander { Header = "Mais ajustes · opacidade, contorno, posição e medidas",
                Content = new ScrollViewer { Content = tabs, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                Margin = new Thickness(5, 2, 5, 3) });
            // The border's child is cleared first so quickRoot can be handed to the new
            // ScrollViewer. The 290 height cap keeps the expanded tools from pushing the canvas
            // away.
            Border outer = (Border)quickRoot.Parent;
            outer.Child = null;
            outer.Child = new ScrollViewer { Content = quickRoot, MaxHeight = 290,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // The hint text goes into the first TextBlock of the first Grid in the workspace.
            Grid toolbar = grid.Children.OfType<Grid>().First();
            toolbar.Children.OfType<TextBlock>().First().Text = "Alt + arrastar duplica · Ctrl + clique seleciona vários · Ctrl+G agrupa · Ctrl+Z desfaz";
            // These further setup steps run after the toolbar exists and can add to the panels
            // built above.
            SetupLetterSpacing();
            SetupProductionTools();
            SetupUnitMode();
            if (!EvaluationDemo.Enabled)
                primary.Children.Add(ToolbarButton("40 fontes novas", "Fontes temáticas com prévia e pesquisa", ShowThemeFonts));
        }

        /// <summary>
        /// Maps an angle into [-180, 180): 180 becomes -180, and -180 - 90 = -270 becomes 90. C# %
        /// keeps the sign of the dividend, so the range holds only for inputs of at least -540.
        /// </summary>
        private static float NormalizeRotation(float value)
        {
            return ((value + 540f) % 360f) - 180f;
        }

        /// <summary>
        /// Checks that the thickness slider and step change only ShadowOutlineWidth on both
        /// selected items, then checks Alt-drag duplication and its undo/redo. Needs at least two
        /// text fields, or items[1] throws.
        /// </summary>
        private void QaProfessionalEditor()
        {
            string snapshot = Snapshot();
            int count = _model.Fields.Count;
            PersonalizationField[] items = _model.Fields.Where(IsTextField).Take(2).ToArray();
            // Different ShadowX and Opacity values make it detectable if a collective edit
            // overwrites per-item settings.
            items[0].GroupId = items[1].GroupId = "original-group";
            items[0].ShadowX = 2; items[1].ShadowX = 7;
            items[0].Opacity = 65; items[1].Opacity = 85;
            RefreshLayers(items);
            Get<Slider>("EffectThickness").Value = 6;
            if (items.Any(f => f.ShadowOutlineWidth != 6) || items[0].ShadowX != 2
                || items[1].ShadowX != 7 || items[0].Opacity != 65 || items[1].Opacity != 85)
                throw new Exception("Efeito coletivo alterou outras propriedades.");
            // Stepping 6 down by 0.5 must give exactly 5.5 on both items.
            StepThickness(-.5f);
            if (items.Any(f => f.ShadowOutlineWidth != 5.5f)) throw new Exception("Diminuir borda falhou.");

            string beforeDuplicate = Snapshot();
            int undoBeforeDuplicate = _undo.Count;
            _origins.Clear();
            // Fills the drag origins the same way a real drag start would, then starts a
            // duplicating drag.
            foreach (PersonalizationField field in items) _origins[field] = new Point(field.X, field.Y);
            _duplicateDrag = true;
            StartDragMutation();
            foreach (KeyValuePair<PersonalizationField, Point> pair in _origins)
            { pair.Key.X += 30; pair.Key.Y += 20; }
            // Expected afterwards: two new fields, a single undo entry, and a selection made only
            // of the copies, sharing one new group id that differs from the original group.
            if (_model.Fields.Count != count + 2 || _undo.Count != undoBeforeDuplicate + 1
                || Selected.Any(f => items.Contains(f)) || Selected.Any(f => f.GroupId == "original-group")
                || Selected.Select(f => f.GroupId).Distinct().Count() != 1) throw new Exception("Duplicação de seleção falhou.");
            // The moved entries are expected to be the copies, so the first copy must differ in X
            // from the original.
            if (items[0].X == Selected[0].X) throw new Exception("Cópia não se deslocou.");
            Undo();
            // Undo must restore the exact pre-duplicate snapshot, and Redo must bring both copies
            // back.
            if (Snapshot() != beforeDuplicate) throw new Exception("Desfazer duplicação não restaurou o original.");
            Redo();
            if (_model.Fields.Count != count + 2) throw new Exception("Refazer duplicação falhou.");
            Restore(snapshot);
            // Clears history and drag flags so the test leaves no undo steps or half-finished drag
            // behind.
            _undo.Clear(); _redo.Clear(); _origins.Clear(); _dragStarted = false; _duplicateDrag = false;
            if (Get<ColumnDefinition>("InspectorColumn").Width.Value != 0) throw new Exception("Painel lateral ainda ocupa espaço.");
        }

        /// <summary>
        /// Shrinks the window to 960×700 and saves snapshots with the extra-settings expander
        /// collapsed and then expanded. UpdateLayout runs before each snapshot so the capture
        /// reflects the new layout. The window size is not put back.
        /// </summary>
        internal void QaCompactToolbar(string folder)
        {
            Width = 960; Height = 700;
            UpdateLayout();
            ModernUi.Snapshot(this, Path.Combine(folder, "editor-compacto.png"));
            StackPanel quickRoot = (StackPanel)Get<WrapPanel>("QuickTools").Parent;
            quickRoot.Children.OfType<Expander>().First().IsExpanded = true;
            UpdateLayout();
            ModernUi.Snapshot(this, Path.Combine(folder, "editor-mais-ajustes.png"));
            quickRoot.Children.OfType<Expander>().First().IsExpanded = false;
        }

        /// <summary>
        /// Creates a toolbar button. Clicks are ignored while busy or when no unlocked field is
        /// selected, so every action runs only with at least one unlocked selection.
        /// </summary>
        private Button ToolbarButton(string title, string tip, Action action)
        {
            Button button = new Button { Content = title, ToolTip = tip, Padding = new Thickness(9, 6, 9, 6) };
            button.Click += (s, e) => { if (!_busy && Selected.Any(f => !f.Locked)) action(); };
            return button;
        }

        /// <summary>
        /// Reuses an existing named slider, which must already be detached from its old parent. A
        /// bound caption shows the value with at most one decimal, e.g. a value of 5.55 shows as
        /// 5.6.
        /// </summary>
        private FrameworkElement SliderTool(string key, string label, double width)
        {
            Slider slider = Get<Slider>(key);
            slider.Width = width; slider.Margin = new Thickness(3, 3, 3, 0); slider.IsMoveToPointEnabled = true;
            StackPanel panel = new StackPanel { Margin = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            TextBlock text = new TextBlock { FontSize = 10, Foreground = Brushes.SlateGray };
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Value")
                { Source = slider, StringFormat = label + ": {0:0.#}" });
            panel.Children.Add(text);
            panel.Children.Add(slider);
            return panel;
        }

        /// <summary>
        /// Skips "Imagem" fields, switches the shadow on and clamps the width to [0, 15], e.g. 14.8
        /// + 0.5 gives 15 and 0.3 - 0.5 gives 0.
        /// </summary>
        private void StepThickness(float delta)
        {
            Mutate(f => { if (f.Kind != "Imagem") { f.Shadow = true; f.ShadowOutlineWidth = Math.Max(0, Math.Min(15, f.ShadowOutlineWidth + delta)); } }, false);
        }
    }
}
