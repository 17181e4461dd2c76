/*
 * Builds the editor window from an embedded XAML resource, wires its named controls to editing
 * actions, and adds a self-check routine. The first constructor makes a per-window temp folder,
 * loads the saved model or a default one, and finds controls by name through Get. Button actions
 * go through Bind, which skips them while _busy is set and shows any exception in a warning box.
 * The second constructor chains to the first, swaps in a model from a given path and fills preview
 * inputs for one order. QaReusableModel drives the live window and throws InvalidDataException at
 * the first failed check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfUiElement = System.Windows.UIElement;

namespace VeltaTra
{
    internal sealed partial class ModernEditorWindow : Window
    {
        /// <summary>
        /// Points to the model file under local application data until the order constructor
        /// replaces it with the path it loaded.
        /// </summary>
        internal string SavedModelPath { get { return _modelPath; } }
        internal string OrderName { get { return NameValue; } }
        internal string OrderAge { get { return AgeValue; } }
        internal string OrderAgeUnit { get { return UnitValue; } }
        /// <summary>
        /// Runs the other Qa checks first, then edits and saves the current model and writes files
        /// into folder. It ends by clearing _dirty so that closing the window afterwards does not
        /// prompt to save.
        /// </summary>
        internal void QaReusableModel(string folder)
        {
            QaProfessionalEditor();
            QaLetterSpacing(folder);
            QaProduction(folder);
            QaDefaultPropagation(folder);
            QaFreeEditingAndFonts(folder);
            QaUnitMode(folder);
            // At least two fields of kind "Nome" are required; with fewer, the next line throws.
            var names = _model.Fields.Where(f => f.Kind == "Nome").Take(2).ToArray();
            if (names.Length != 2) throw new InvalidDataException("Teste requer dois campos de nome.");
            // Giving the two names different sizes lets the check below prove that the quick size
            // reached both fields, not just one.
            names[0].FontSize = 24; names[1].FontSize = 48;
            RefreshLayers(names);
            // Calls ApplyQuickSize directly, as the LostKeyboardFocus and Return handlers would.
            Get<TextBox>("QuickSize").Text = "24"; ApplyQuickSize();
            if (names.Any(f => Math.Abs(f.FontSize - 24) > .01)) throw new InvalidDataException("Tamanho conjunto não foi aplicado.");
            // Selecting the item raises the QuickFont SelectionChanged handler attached in the
            // constructor, and the font check below depends on that handler.
            Get<ComboBox>("QuickFont").SelectedItem = "Chewy";
            Mutate(f => { if (IsTextField(f)) f.FillColor = System.Drawing.Color.CornflowerBlue.ToArgb(); }, false);
            if (names.Any(f => f.FontName != "Chewy" || f.FillColor != System.Drawing.Color.CornflowerBlue.ToArgb())) throw new InvalidDataException("Fonte/cor conjunta não aplicada.");
            // Saves and reloads the model so the comparison below covers the file round trip.
            string modelPath = Path.Combine(folder, "modelo-reutilizavel.xml");
            _model.Save(modelPath);
            var loaded = PersonalizationTemplate.Load(modelPath);
            foreach (var field in loaded.Fields.Where(f => f.Kind == "Nome").Take(2))
            {
                // Matches fields by Title; First throws if the reloaded field has no title among
                // the originals.
                var original = names.First(f => f.Title == field.Title);
                if (field.X != original.X || field.Y != original.Y || field.FontName != original.FontName || field.FontSize != original.FontSize || field.FillColor != original.FillColor) throw new InvalidDataException("Configuração não preservada.");
                using (var a = PersonalizationService.TextPath(field, "Ana", "1", "anos", 842))
                using (var b = PersonalizationService.TextPath(field, "Maria Eduarda", "1", "anos", 842))
                {
                    var ba = a.GetBounds(); var bb = b.GetBounds();
                    // Compares the centres of the two bounding boxes, allowing 0.02 units of
                    // difference. For example, X=10 and Width=20 give a centre of 20, so a longer
                    // name must stay centred within 19.98 to 20.02.
                    if (Math.Abs((ba.X + ba.Width / 2f) - (bb.X + bb.Width / 2f)) > .02 || Math.Abs((ba.Y + ba.Height / 2f) - (bb.Y + bb.Height / 2f)) > .02) throw new InvalidDataException("Nome novo mudou a centralização.");
                }
            }
            // Links this SKU to the saved model in the rule store. A new row with the same SKU and
            // a different name must then take the template path while keeping its own name.
            var row = new LotPersonalizationRow { Sku = "TESTE-REUSO", Marketplace = "Shopee", Route = "Personalizado" };
            var store = new PersonalizationRuleStore(Path.Combine(folder, "vinculo-sku.json"));
            store.Set("Loja QA", row, "Personalizado", modelPath);
            var next = new LotPersonalizationRow { Sku = row.Sku, Marketplace = "Shopee", Route = "Personalizado", Name = "Outro nome", Template = "" };
            PersonalizationClassifier.ApplyRules(new List<LotPersonalizationRow> { next }, "Loja QA", store.Read());
            if (next.Template != modelPath || next.Name != "Outro nome") throw new InvalidDataException("Reuso de modelo copiou nome indevidamente.");

            // Produces one PDF with the cut guide on and one with it off. Their rendered PNG bytes
            // must be identical, which shows the guide never reaches the PDF output.
            loaded.ShowCutGuide = true;
            string visible = Path.Combine(folder, "guia-visivel.pdf"), hidden = Path.Combine(folder, "guia-oculto.pdf");
            PersonalizationService.Generate(loaded, "Ana", "1", "anos", visible);
            loaded.ShowCutGuide = false;
            PersonalizationService.Generate(loaded, "Ana", "1", "anos", hidden);
            using (var a = PdfPrintService.RenderThumbnail(visible, 842, 842))
            using (var b = PdfPrintService.RenderThumbnail(hidden, 842, 842))
            using (var ma = new MemoryStream())
            using (var mb = new MemoryStream())
            {
                a.Save(ma, System.Drawing.Imaging.ImageFormat.Png);
                b.Save(mb, System.Drawing.Imaging.ImageFormat.Png);
                if (!ma.ToArray().SequenceEqual(mb.ToArray())) throw new InvalidDataException("Guia apareceu no PDF.");
            }
            // Applying the store and product defaults must turn the guide back on and point it at
            // a file that exists.
            CutGuideDefaults.Apply(loaded, "Loja QA", "Maleta");
            if (!loaded.ShowCutGuide || !File.Exists(loaded.CutGuidePath)) throw new InvalidDataException("Guia não reabriu automaticamente.");
            _dirty = false;
            Redraw();
        }
        /// <summary>
        /// A null store becomes an empty string. _temp gets a Guid in "N" format (32 hex digits, no
        /// hyphens), so each window has its own folder.
        /// </summary>
        internal ModernEditorWindow(string store)
        {
            Title = "LotePrint Studio · Editor de personalizados"; Width = 1420; Height = 930; MinWidth = 900; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _store = store ?? ""; _temp = Path.Combine(Path.GetTempPath(), "LotePrintStudio", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_temp);
            _modelPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotePrintIntegracaoTeste", "modelos", "studio-maleta.xml");
            // Uses the saved model when its file exists and the default template otherwise.
            _model = File.Exists(_modelPath) ? PersonalizationTemplate.Load(_modelPath) : PersonalizationTemplate.Default();
            // Every later Get call searches this root with FindName, so the XAML must load before
            // any control is used.
            using (var stream = typeof(ModernEditorWindow).Assembly.GetManifestResourceStream("LotePrint.ModernEditor.xaml")) _root = (FrameworkElement)System.Windows.Markup.XamlReader.Load(stream);
            Content = _root; ModernUi.Apply(this);
            _page = Get<Canvas>("Page"); _layers = Get<ListBox>("Layers"); _scroll = Get<ScrollViewer>("StageScroll");
            // Debounces typing. Each keystroke in the customer boxes restarts the timer, and the
            // tick stops it, so Redraw runs once, 180 ms after the last keystroke.
            _inputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            _inputTimer.Tick += delegate { _inputTimer.Stop(); Redraw(); };
            Bind("AddName", () => Add("Nome")); Bind("AddAge", () => Add("Idade")); Bind("AddText", () => Add("Texto")); Bind("AddRect", () => Add("Retângulo")); Bind("AddEllipse", () => Add("Elipse"));
            Bind("AddImage", AddImage); Bind("Duplicate", Duplicate); Bind("Delete", Delete); Bind("Undo", Undo); Bind("Redo", Redo); Bind("LayerUp", delegate { Reorder(true); }); Bind("LayerDown", delegate { Reorder(false); });
            Bind("ToggleLock", delegate { Mutate(f => f.Locked = !f.Locked, true); }); Bind("ToggleVisible", delegate { Mutate(f => f.Visible = !f.Visible, true); }); Bind("Group", Group); Bind("Ungroup", delegate { Mutate(f => f.GroupId = "", false); });
            // Manual zoom leaves fit mode and changes by a factor of 1.2 per step, clamped to the
            // range 0.10 to 3. For example, 2.8 × 1.2 = 3.36 is clamped to 3.
            Bind("CenterX", delegate { Align(false); }); Bind("CenterY", delegate { Align(true); }); Bind("ZoomIn", delegate { _fit = false; _zoom = Math.Min(3, _zoom * 1.2); UpdateZoom(); }); Bind("ZoomOut", delegate { _fit = false; _zoom = Math.Max(.10, _zoom / 1.2); UpdateZoom(); }); Bind("Fit", delegate { _fit = true; FitPage(); });
            Bind("ApplyProperties", ApplyProperties); Bind("FillColor", delegate { ChangeColor(false); }); Bind("StrokeColor", delegate { ChangeColor(true); });
            // The factors 1.1 and 1/1.1 are inverses, so one step up followed by one step down
            // restores the original size.
            Bind("QuickFill", delegate { ChangeColor(false); }); Bind("QuickOutline", delegate { ChangeColor(true); }); Bind("QuickEdit", BeginTextEdit); Bind("ShadowColor", ChangeShadowColor); Bind("SizeUp", delegate { ResizeText(1.1); }); Bind("SizeDown", delegate { ResizeText(1 / 1.1); });
            Get<TextBox>("QuickSize").LostKeyboardFocus += delegate { ApplyQuickSize(); };
            // Marking Return as handled keeps the key from reaching the window's PreviewKeyDown
            // action after the size is applied.
            Get<TextBox>("QuickSize").KeyDown += delegate (object sender, KeyEventArgs e) { if (e.Key == Key.Return) { ApplyQuickSize(); e.Handled = true; } };
            Get<ComboBox>("QuickFont").SelectionChanged += delegate { ApplySelectedFont("QuickFont"); };
            Get<ComboBox>("Font").SelectionChanged += delegate { ApplySelectedFont("Font"); };
            Get<ComboBox>("QuickEffect").SelectionChanged += delegate { ApplyQuickEffect(); };
            // Skipped while _loading is set, so the checkbox state is only written to fields when
            // the user clicks it.
            Get<CheckBox>("Shadow").Click += delegate { if (!_loading) Mutate(f => f.Shadow = Get<CheckBox>("Shadow").IsChecked == true, false); };
            foreach (var effectName in new[] { "EffectOffset", "EffectDirection", "EffectThickness", "EffectOpacity", "Opacity" })
            {
                var slider = Get<Slider>(effectName);
                // Calls Remember once at the start of each slider drag, not on every value change.
                // _effectGesture stays true until the button is released.
                slider.PreviewMouseLeftButtonDown += delegate { if (!_loading && !_busy) { Remember(); _effectGesture = true; } };
                slider.PreviewMouseLeftButtonUp += delegate { _effectGesture = false; ShowProperties(); };
                slider.ValueChanged += delegate { UpdateLiveEffects(effectName); };
            }
            // Export is not wired through Bind, so it gets neither the _busy guard nor the warning
            // box on errors.
            Bind("OpenModel", OpenModel); Bind("SaveModel", SaveModel); Bind("ChooseBase", ChooseBase); Get<Button>("Export").Click += async delegate { await ExportPdfAsync(); };
            // Print stays hidden; QaOrderInputsMatch treats a collapsed Print button as part of a
            // correct order window.
            Get<Button>("Print").IsEnabled = false; Get<Button>("Print").Visibility = System.Windows.Visibility.Collapsed; Get<Button>("Preferences").Visibility = System.Windows.Visibility.Collapsed;
            Get<ComboBox>("Font").IsEditable = false; Get<ComboBox>("QuickFont").IsEditable = false;
            // Adds fonts used by the current model to the studio list, with duplicates removed, so
            // a model's font stays selectable. The order constructor swaps _model after this list
            // is built.
            foreach (string item in StudioFonts.Names.Concat(_model.Fields.Select(f => f.FontName)).Distinct())
            {
                Get<ComboBox>("Font").Items.Add(item);
                Get<ComboBox>("QuickFont").Items.Add(item);
            }
            foreach (string name in new[] { "Font", "QuickFont" })
            {
                // Each item in the dropdown shows the font name in that font at size 18, using the
                // preview converter on the item itself.
                var fontPreview = new FrameworkElementFactory(typeof(TextBlock));
                fontPreview.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
                fontPreview.SetBinding(TextBlock.FontFamilyProperty, new System.Windows.Data.Binding { Converter = new StudioFontPreviewConverter() });
                fontPreview.SetValue(TextBlock.FontSizeProperty, 18.0);
                Get<ComboBox>(name).ItemTemplate = new DataTemplate { VisualTree = fontPreview };
                Get<ComboBox>(name).MaxDropDownHeight = 360;
            }
            SetupStudioTools();
            SetupProfessionalToolbar();
            _layers.SelectionChanged += delegate { if (!_loading) { ShowProperties(); Redraw(); } };
            _page.MouseMove += MovePointer; _page.MouseLeftButtonUp += EndDrag;
            Get<CheckBox>("Guides").Click += delegate { Redraw(); };
            foreach (string field in new[] { "CustomerName", "CustomerAge" })
                Get<TextBox>(field).TextChanged += delegate { if (!_loading) { MarkEdited(); _inputTimer.Stop(); _inputTimer.Start(); } };
            Get<ComboBox>("Unit").SelectionChanged += delegate { if (!_loading) { MarkEdited(); Redraw(); } };
            // Refits only in fit mode, so a manual zoom survives window resizes.
            _scroll.SizeChanged += delegate { if (_fit) FitPage(); };
            SizeChanged += delegate
            {
                // Below 1120 px wide, the layer column narrows and the buttons shrink. Below 740
                // px high, the borders beside the layer list are hidden.
                bool compact = ActualWidth < 1120;
                Get<ColumnDefinition>("LayerColumn").Width = new GridLength(compact ? 175 : 210);
                foreach (string name in new[] { "LayerUp", "LayerDown", "ToggleLock", "Group", "Ungroup" })
                    Get<Button>(name).Padding = compact ? new Thickness(8, 7, 8, 7) : new Thickness(13, 9, 13, 9);
                Get<Button>("Ungroup").Content = compact ? "Separar" : "Desagrupar";
                var layout = _layers.Parent as DockPanel;
                if (layout != null)
                    foreach (Border border in layout.Children.OfType<Border>())
                        border.Visibility = ActualHeight < 740 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            };
            PreviewKeyDown += KeyAction;
            // The product preview is awaited first, then sample inputs are set and the page is
            // fitted.
            Loaded += async delegate { await LoadProductPreviewAsync(); SetSampleInputs(); FitPage(); Status("Pronto. Duplo clique em texto ativa edição rápida."); };
            Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e)
            {
                // Closing is refused while an operation runs.
                if (_busy) { e.Cancel = true; Status("Aguarde a operação em andamento terminar."); return; }
                if (_dirty)
                {
                    // When there is a draft target, the order is saved without asking; if that
                    // throws, the window stays open and shows the error.
                    if (!string.IsNullOrEmpty(_draftTarget))
                    {
                        try { PersistOrder(false); }
                        catch (Exception ex) { e.Cancel = true; MessageBox.Show(this, ex.Message, "Não foi possível guardar este pedido"); }
                    }
                    else
                    {
                        // Cancel keeps the window open, Yes closes only if saving succeeds, and No
                        // closes without saving.
                        MessageBoxResult answer = MessageBox.Show(this, "Salvar as alterações do modelo antes de fechar?", "Modelo alterado", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        if (answer == MessageBoxResult.Cancel) e.Cancel = true;
                        else if (answer == MessageBoxResult.Yes && !SaveModelInternal(false)) e.Cancel = true;
                    }
                }
            };
            Closed += delegate { _inputTimer.Stop(); _images.Clear(); };
        }
        /// <summary>
        /// Runs the full first constructor, then replaces its model. The window therefore briefly
        /// holds the default or saved model before the order's model is loaded.
        /// </summary>
        internal ModernEditorWindow(string store, string modelPath, string name, string age, string unit, string order, string productType = ""): this(store)
        {
            _productType = productType;
            _model = PersonalizationTemplate.Load(modelPath); _modelPath = modelPath;
            PersonalizationLayout.ReleaseAgeUnitEditing(_model);
            // Preview values are set on the model before SetSampleInputs so the input boxes show
            // this order's data.
            _model.PreviewName = name; _model.PreviewAge = age; _model.PreviewUnit = unit;
            SetSampleInputs(); Title = "LotePrint Studio • pedido " + order + " (prévia, sem impressão)";
            // Hides Export in order mode; the title marks the window as a preview.
            Get<Button>("Export").Visibility = System.Windows.Visibility.Collapsed;
        }
        internal bool QaOrderInputsMatch(string name, string age, string unit)
        {
            // Returns true only when all three values match exactly and Print is hidden.
            return NameValue == name && AgeValue == age && UnitValue == unit && Get<Button>("Print").Visibility == System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// Returns null when no element has that name or it is of another type; callers use the
        /// result without checking.
        /// </summary>
        private T Get<T>(string name) where T : class { return _root.FindName(name) as T; }
        /// <summary>
        /// Errors from an action are shown as a warning instead of propagating, and clicks made
        /// while _busy is set do nothing.
        /// </summary>
        private void Bind(string name, Action action) { Get<Button>(name).Click += delegate { if (!_busy) { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "LotePrint Studio", MessageBoxButton.OK, MessageBoxImage.Warning); } } }; }
    }
}
