/*
 * Adds to the editor window two self-test routines and the toolbar controls that switch the
 * age-unit layer between standing, lying and hidden. The self-tests drive the real UI and
 * services, write their output files into a folder and throw on the first failed check.
 * SetupUnitMode builds the unit controls. UnitTargets picks which Unidade fields they act on,
 * ShowUnitMode copies those fields' state back into the controls, and ApplyUnitMode writes a
 * chosen mode into the fields. ShowUnitMode sets _loading while it writes SelectedIndex, so the
 * combo's SelectionChanged handler does not apply a mode again. ShowThemeFonts opens a searchable
 * font dialog that feeds the QuickFont combo.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VeltaTra
{
    internal sealed partial class ModernEditorWindow : Window
    {
        /// <summary>
        /// Runs the checks in a fixed order and returns a key=value report only when all pass.
        /// Along the way it changes _model (cut guide path and visibility), adds and removes a
        /// probe field, and ends with _dirty false. Selected must hold at least one field.
        /// </summary>
        internal string QaStudioTools(string folder)
        {
            // Counts only fonts that passed both the outline check and the file-location check;
            // the total must reach 62 later.
            var fonts = 0;
            foreach(var n in StudioFonts.Names)
            {
                // The sample text mixes accented capitals, lowercase letters, digits and
                // punctuation, so a font lacking those glyphs gives an almost empty outline.
                var f = new PersonalizationField { Kind="Texto", Title=n, Text="João, Ísis & André! 2ª: ÁÀÂÃÉÊÍÓÔÕÚÜÇ áàâãéêíóôõúüç 0123456789.,!?", FontName=n, X=300, Y=300, Width=500, Height=100, FontSize=25 };
                // Builds the text outline with empty name, age and unit inputs; fewer than 10 path
                // points means the font drew essentially nothing.
                using (var path = PersonalizationService.TextPath(f, "", "", "", 842))
                    if (path.PointCount < 10) throw new InvalidDataException("Fonte sem desenho: " + n);
                var available = false; var loaded = "";
                // A font passes only if one of its WPF typefaces resolves to a glyph typeface
                // whose file path, with backslashes turned into slashes, contains a /fontes/
                // folder. Two named system fonts are exempt. The URIs tried are collected for the
                // error message.
                foreach (var face in StudioFonts.WpfFont(n).GetTypefaces())
                    if (face.TryGetGlyphTypeface(out var glyph))
                    { loaded += glyph.FontUri + ";"; if (n == "Arial Black" || n == "Comic Sans MS" || glyph.FontUri.AbsolutePath.Replace('\\', '/').IndexOf("/fontes/", StringComparison.OrdinalIgnoreCase) >= 0) { available = true; break; } }
                if (!available) throw new InvalidDataException("Fonte indisponível na edição: " + n + " / " + loaded);
                fonts++;
            }
            if (fonts < 62) throw new InvalidDataException("O pacote ampliado de fontes não está completo.");
            // Swaps the first selected field's font only to render one PDF, then restores the old
            // name. If Generate throws, the swapped font stays on the field.
            var chewy = Selected[0]; var old = chewy.FontName; chewy.FontName = "Chewy"; PersonalizationService.Generate(_model, "João & Ísis!", "2", "anos", Path.Combine(folder, "fonte-infantil-acentos.pdf")); chewy.FontName = old;
            // The guide image comes from the moldes folder under the application base directory,
            // and the model is left with the guide shown.
            var guide = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "moldes", "CAIXA PRESENTE.png"); _cutGuide = MakeCutGuide(guide); _guideLoadedPath = guide; _model.CutGuidePath = guide; _model.ShowCutGuide = true;
            // Copies pixels at 4 bytes each with stride width*4, then reads every fourth byte
            // starting at index 3 as alpha. It counts fully transparent pixels and pixels with
            // alpha above 100.
            var px = new byte[_cutGuide.PixelWidth * _cutGuide.PixelHeight * 4]; _cutGuide.CopyPixels(px, _cutGuide.PixelWidth * 4, 0); int trans = 0; int strong = 0; for (int i = 3; i < px.Length; i += 4) { if (px[i] == 0) trans++; if (px[i] > 100) strong++; }
            // Example: a 1000x1000 guide passes only with at least 700000 transparent pixels and
            // at least 1000 strong ones.
            if (trans < _cutGuide.PixelWidth * _cutGuide.PixelHeight * 0.70 || strong < 1000) throw new InvalidDataException("O guia não preservou as linhas com fundo transparente.");
            // The same order is generated twice, first with the guide shown and then hidden, so
            // the two files differ only in that flag.
            PersonalizationService.Generate(_model, "Lucas", "9", "anos", Path.Combine(folder, "guia-visivel-na-edicao.pdf")); _model.ShowCutGuide = false; PersonalizationService.Generate(_model, "Lucas", "9", "anos", Path.Combine(folder, "guia-oculto-na-edicao.pdf"));
            // Both PDFs are rendered at 842x842 and their PNG bytes compared; any difference means
            // the guide reached the printed output.
            using (var visible = PdfPrintService.RenderThumbnail(Path.Combine(folder, "guia-visivel-na-edicao.pdf"), 842, 842)) using (var hidden = PdfPrintService.RenderThumbnail(Path.Combine(folder, "guia-oculto-na-edicao.pdf"), 842, 842)) using (var a = new MemoryStream()) using (var b = new MemoryStream())
            { visible.Save(a, ImageFormat.Png); hidden.Save(b, ImageFormat.Png); if (!a.ToArray().SequenceEqual(b.ToArray())) throw new InvalidDataException("O molde alterou o PDF impresso."); }

            // A 60x60 rectangle with a known RGB fill sits at page point (300,400), the point
            // sampled below.
            var probe = new PersonalizationField { Kind = "Retângulo", Title = "Cor teste", X = 300, Y = 400, Width = 60, Height = 60, FillColor = System.Drawing.Color.FromArgb(51, 102, 153).ToArgb() };
            // The guide is switched on before sampling so the check shows the eyedropper returns
            // the art colour even with the guide displayed.
            _model.Fields.Add(probe); _model.ShowCutGuide = true; Redraw(); StartEyedropper("fill");
            var sampled = SampleArt(new Point(300, 400)); StopEyedropper();
            _model.Fields.Remove(probe);
            // The sampled value must equal the packed ARGB integer exactly; a null sample also
            // fails.
            if (sampled == null || sampled.Value != probe.FillColor) throw new InvalidDataException("O conta-gotas amostrou uma posição incorreta: " + sampled);
            // UpdateLayout runs first so the translation of page point (297.5,421) into
            // scroll-viewer coordinates uses current layout.
            UpdateLayout(); var screenBefore = _page.TranslatePoint(new Point(297.5, 421), _scroll); var zoomBefore = _zoom;
            // ZoomAt receives the page point and its current screen position as the anchor; layout
            // is updated again before measuring.
            ZoomAt(new Point(297.5, 421), screenBefore, 2); UpdateLayout(); var after = _page.TranslatePoint(new Point(297.5, 421), _scroll);
            // Passes when zoom increased and the anchor drifted no more than 3 pixels on either
            // axis.
            if (_zoom <= zoomBefore || Math.Abs(after.X - screenBefore.X) > 3 || Math.Abs(after.Y - screenBefore.Y) > 3) throw new InvalidDataException("O zoom não manteve o ponto central.");
            _fit = true; FitPage(); Redraw(); _dirty = false;
            ModernUi.Snapshot(this, Path.Combine(folder, "studio-molde.png"));
            var modelPath = Path.Combine(folder, "modelo-com-molde.xml");
            // The guide is copied next to the saved model, and the model points at the copy before
            // Save.
            var portable = Path.Combine(folder, "molde.png"); File.Copy(guide, portable, true); _model.CutGuidePath = portable; _model.Save(modelPath);
            // Fails if the reloaded guide path does not exist, or if the XML stores a CutGuidePath
            // that starts with the absolute output folder.
            if (!File.Exists(PersonalizationTemplate.Load(modelPath).CutGuidePath) || File.ReadAllText(modelPath).Contains("<CutGuidePath>" + folder)) throw new InvalidDataException("O molde não ficou portátil.");
            _model.ShowCutGuide = false; Redraw();
            // Opens the colour picker with Coral, a no-op callback and a snapshot file path.
            StudioColorPicker.Pick(this, System.Drawing.Color.Coral.ToArgb(), "Cor do texto", () => { }, Path.Combine(folder, "paleta-cores.png"));
            // Only the font count varies; the other report lines are fixed and reached only when
            // every earlier check passed.
            return "infantile_fonts=" + fonts + "\nfont_paths_and_inline_families=OK\ncut_guide_transparency=OK\ncut_guide_not_printed_pixel_comparison=OK\ncut_guide_portable_model=OK\neyedropper_art_only=OK\nmouse_zoom_anchor=OK\n";
        }
        /// <summary>
        /// Modal dialog listing the theme font names. The search box narrows the list, and the
        /// button copies the selected name into the QuickFont combo.
        /// </summary>
        private void ShowThemeFonts()
        {
            var names = StudioFonts.ThemeNames.ToArray();
            var d = new Window { Title = "Fontes temáticas · " + names.Length + " novas", Owner = this, Width = 620, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            ModernUi.Apply(d);
            var root = new DockPanel { Margin = new Thickness(15) };
            var search = new TextBox { ToolTip = "Pesquisar fonte", Margin = new Thickness(0, 0, 0, 8) }; DockPanel.SetDock(search, Dock.Top); root.Children.Add(search);
            var note = new TextBlock { Text = "Some Time Later: inspirada no Bob Esponja, não oficial.\nFontes com licença OFL; a licença da fonte não autoriza uso de personagens/marcas.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) }; DockPanel.SetDock(note, Dock.Top); root.Children.Add(note);
            var apply = new Button { Content = "Aplicar fonte à seleção" }; DockPanel.SetDock(apply, Dock.Bottom); root.Children.Add(apply);
            var list = new ListBox { ItemsSource = names };
            root.Children.Add(list);
            var factory = new FrameworkElementFactory(typeof(TextBlock));
            factory.SetBinding(TextBlock.TextProperty, new Binding());
            // The converter maps each name to a font family, so every row is drawn in its own
            // font.
            factory.SetBinding(TextBlock.FontFamilyProperty, new Binding { Converter = new StudioFontPreviewConverter() });
            factory.SetValue(TextBlock.FontSizeProperty, 25d); factory.SetValue(FrameworkElement.MarginProperty, new Thickness(5));
            list.ItemTemplate = new DataTemplate { VisualTree = factory };
            // Filtering replaces ItemsSource with case-insensitive substring matches; an empty
            // search matches every name because IndexOf of an empty string returns 0.
            search.TextChanged += (_, __) => list.ItemsSource = names.Where(n => n.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            // Without a selection the click does nothing and the dialog stays open.
            apply.Click += (_, __) => { var v = list.SelectedItem as string; if (v == null) return; Get<ComboBox>("QuickFont").SelectedItem = v; d.Close(); };
            d.Content = root; d.ShowDialog();
        }
        /// <summary>
        /// Expects the Unit combo's parent to be a WrapPanel and inserts the new controls directly
        /// after that combo.
        /// </summary>
        private void SetupUnitMode()
        {
            var oldPanel = (WrapPanel)Get<ComboBox>("Unit").Parent;
            var panel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = "Formato:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
            _unitMode = new ComboBox { Width = 145, ToolTip = "Em pé, deitada ou só o número. Por padrão altera frente e lateral. Marque Só selecionada para alterar uma unidade específica." };
            // Item indexes 0, 1 and 2 are the mode numbers ApplyUnitMode takes: standing, lying,
            // hidden.
            _unitMode.Items.Add("Unidade em pé"); _unitMode.Items.Add("Unidade deitada"); _unitMode.Items.Add("Só número");
            // Changes made by ShowUnitMode (_loading) or while loading (_busy) are ignored, and so
            // is the blank index -1.
            _unitMode.SelectionChanged += (_, __) => { if (!_loading && !_busy && _unitMode.SelectedIndex >= 0) ApplyUnitMode(_unitMode.SelectedIndex); };
            panel.Children.Add(_unitMode);
            _onlyAgeButton = new Button { Content = "Só idade", Padding = new Thickness(10, 6, 10, 6), ToolTip = "Esconder ano/anos/meses na frente e lateral. O nome e o número continuam na arte." };
            // Clears the selection-only box first, so this button always hides every unlocked
            // Unidade field.
            _onlyAgeButton.Click += (_, __) => { if (_busy) return; _unitOnlySelection.IsChecked = false; ApplyUnitMode(2); ShowUnitMode(); };
            panel.Children.Add(_onlyAgeButton);
            _unitOnlySelection = new CheckBox { Content = "Só selecionada", Margin = new Thickness(8, 4, 4, 4), ToolTip = "Mudar apenas a camada Unidade selecionada" };
            _unitOnlySelection.Click += (_, __) => ShowUnitMode();
            panel.Children.Add(_unitOnlySelection);
            oldPanel.Children.Insert(oldPanel.Children.IndexOf(Get<ComboBox>("Unit")) + 1, panel);
            ShowUnitMode();
        }
        /// <summary>
        /// When the selection-only box is checked, only selected Unidade fields are returned; when
        /// it is unchecked or not yet created, every Unidade field in the model is returned.
        /// </summary>
        private PersonalizationField[] UnitTargets()
        {
            var selected = Selected.Where(f => f.Kind == "Unidade").ToArray();
            return _unitOnlySelection != null && _unitOnlySelection.IsChecked == true ? selected : _model.Fields.Where(f => f.Kind == "Unidade").ToArray();
        }
        private void ShowUnitMode()
        {
            if (_unitMode == null) return;
            // Saves the previous _loading value and restores it, so a call made inside another
            // guarded block leaves that block's flag unchanged.
            var old = _loading; _loading = true;
            var units = UnitTargets();
            // Maps each field to a mode: hidden is 2, visible and horizontal is 1, otherwise 0.
            var modes = units.Select(f => f.Visible ? (f.UnitHorizontal ? 1 : 0) : 2).Distinct().ToArray();
            // With no targets or mixed modes the combo shows no selection.
            _unitMode.SelectedIndex = modes.Length == 1 ? modes[0] : -1;
            _unitMode.IsEnabled = !_busy && UnitTargets().Any(f => !f.Locked);
            // This button looks at every Unidade field, regardless of the selection-only box.
            if (_onlyAgeButton != null) _onlyAgeButton.IsEnabled = !_busy && _model.Fields.Any(f => f.Kind == "Unidade" && !f.Locked);
            _loading = old;
        }
        private void ApplyUnitMode(int mode)
        {
            var units = UnitTargets().Where(f => !f.Locked).ToArray();
            // With nothing editable it only reports and re-syncs the controls; no undo step is
            // recorded.
            if (units.Length == 0) { Status("Este modelo não tem unidade editável. Destrave a camada Unidade para alterá-la."); ShowUnitMode(); return; }
            // Nothing to change when every unit already has the requested mode.
            if (units.All(f => mode == 2 ? !f.Visible : f.Visible && f.UnitHorizontal == (mode == 1))) return;
            // An open inline edit is committed before Remember, so the recorded state includes it.
            if (_finishInlineEdit != null) _finishInlineEdit(true);
            // Remember runs before any field changes. The previous selection is kept to restore
            // the layer list afterwards.
            var old = Selected; Remember();
            foreach (var field in units)
            {
                if (mode == 2) field.Visible = false;
                else
                {
                    bool horizontal = mode == 1;
                    // A change of orientation swaps width and height, e.g. 40x120 becomes 120x40;
                    // switching back swaps again and restores the original width. Hiding (mode 2)
                    // never swaps.
                    if (field.UnitHorizontal != horizontal) { var size = field.Width; field.Width = field.Height; field.Height = size; }
                    field.UnitHorizontal = horizontal;
                    field.Visible = true;
                }
                // Detach each edited unit from its age link and shared group.
                var link = field.AgeUnitLink; var group = field.GroupId;
                // Matches the edited field itself and any field sharing its non-empty AgeUnitLink.
                Func<PersonalizationField, bool> sameLink = f => ReferenceEquals(f, field) || (!string.IsNullOrEmpty(link) && f.AgeUnitLink == link);
                foreach (var linked in _model.Fields.Where(sameLink))
                {
                    linked.AgeUnitLink = "";
                    // Group ids are cleared only on those matched fields that share the edited
                    // field's non-empty group.
                    if (!string.IsNullOrEmpty(group) && linked.GroupId == group) linked.GroupId = "";
                }
            }
            if (_reuseOrderStyle != null) _reuseOrderStyle.IsChecked = false;
            MarkEdited(); RefreshLayers(old); ShowUnitMode();
            Status((mode == 2 ? "Só número: unidade oculta e preservada." : mode == 1 ? "Unidade deitada. Você pode arrastar e ajustar a fonte." : "Unidade em pé restaurada.") + " Ajuste deste pedido; marque Salvar como padrão se desejar reutilizar.");
        }
        /// <summary>
        /// Replaces the model with a default template on the same base PDF and runs the unit
        /// checks. It then restores the earlier snapshot and clears undo, redo and the dirty flag.
        /// </summary>
        internal void QaUnitMode(string folder)
        {
            var before = Snapshot();
            var d = PersonalizationTemplate.Default(); d.BasePdf = _model.BasePdf; d.PreviewName = "Ana"; d.PreviewAge = "12"; d.PreviewUnit = "anos"; _model = d; SetSampleInputs();
            RefreshLayers(_model.Fields.Where(f => f.Kind == "Nome").Take(1));
            var unit = _model.Fields.Where(f => f.Kind == "Unidade").ToArray();
            var age = _model.Fields.Where(f => f.Kind == "Idade").ToArray();
            var oldWidths = unit.Select(f => f.Width).ToArray();
            if (_unitMode == null) SetupUnitMode();
            // Toggles _busy around UpdateButtons to check that the unit controls follow the busy
            // state both ways.
            _busy = true; UpdateButtons();
            if (_unitMode.IsEnabled || _onlyAgeButton.IsEnabled) throw new Exception("Controles ativos durante carregamento.");
            _busy = false; UpdateButtons();
            if (!_unitMode.IsEnabled || !_onlyAgeButton.IsEnabled) throw new Exception("Controles permaneceram bloqueados após carregamento.");
            // Setting SelectedIndex raises SelectionChanged, which applies mode 1 because _loading
            // and _busy are both false here.
            _unitMode.SelectedIndex = 1;
            if (unit.Any(f => !f.Visible || !f.UnitHorizontal) || (_reuseOrderStyle != null && _reuseOrderStyle.IsChecked == true)) throw new Exception("Formato horizontal não foi aplicado ao pedido.");
            using (var path = PersonalizationService.TextPath(unit[0], "Ana", "12", "anos", 842)) { var b = path.GetBounds(); if (b.Height <= b.Width) throw new Exception("Unidade ainda está empilhada."); }
            var saved = Path.Combine(folder, "unidade-horizontal.xml"); _model.Save(saved); if (PersonalizationTemplate.Load(saved).Fields.Where(f => f.Kind == "Unidade").Any(f => !f.UnitHorizontal)) throw new Exception("Formato não foi persistido.");
            PersonalizationService.Generate(_model, "Ana", "12", "anos", Path.Combine(folder, "12-anos-horizontal.pdf"));
            // Hiding the unit must keep the age visible and be undoable.
            var afterUnit = Snapshot();
            _unitOnlySelection.IsChecked = true;
            // The click handler unchecks the selection-only box itself, so all units are hidden
            // even though it was just checked.
            _onlyAgeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (unit.Any(f => f.Visible) || age.Any(f => !f.Visible)) throw new Exception("Ocultar unidade alterou a idade.");
            PersonalizationService.Generate(_model, "Ana", "12", "anos", Path.Combine(folder, "12-so-numero.pdf"));
            _model.Save(Path.Combine(folder, "unidade-oculta.xml"));
            if (PersonalizationTemplate.Load(Path.Combine(folder, "unidade-oculta.xml")).Fields.Where(f => f.Kind == "Unidade").Any(f => f.Visible)) throw new Exception("Unidade oculta não persistiu.");
            // Undo must return exactly to the state captured right after the horizontal change.
            Undo(); if (Snapshot() != afterUnit) throw new Exception("Desfazer ocultação falhou.");
            _unitMode.SelectedIndex = 0; // restore vertical without changing width
            // Each unit's width is compared by position with the width recorded before any change,
            // since going from lying back to standing swaps the dimensions back.
            if (_model.Fields.Where(f => f.Kind == "Unidade").Any(f => !f.Visible || f.UnitHorizontal || f.Width != oldWidths[Array.IndexOf(_model.Fields.Where(x => x.Kind == "Unidade").ToArray(), f)])) throw new Exception("Retorno ao formato vertical mudou tamanho.");
            RefreshLayers(_model.Fields.Where(f => f.Kind == "Unidade").Take(1));
            // With one unit selected and selection-only checked, applying mode 1 must leave
            // exactly one horizontal unit.
            _unitOnlySelection.IsChecked = true; ShowUnitMode(); _unitMode.SelectedIndex = 1;
            if (_model.Fields.Count(f => f.Kind == "Unidade" && f.UnitHorizontal) != 1) throw new Exception("Edição de unidade selecionada alterou outras unidades.");
            _unitOnlySelection.IsChecked = false;
            Restore(before); ShowUnitMode(); if (_reuseOrderStyle != null) _reuseOrderStyle.IsChecked = true; _undo.Clear(); _redo.Clear(); _dirty = false;
        }
        /// <summary>
        /// Readable from anywhere in the assembly but settable only inside this class.
        /// </summary>
        internal bool ModelSavedInSession { get; private set; }
    }
}
