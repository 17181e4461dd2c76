/*
 * Runs the order editor's production side: a self-test for letter spacing, undo, age/unit
 * unlinking and the font list; the editor's shared state fields; extra toolbar tools for age/unit
 * links and the minimum fit size; and order finishing. ConfigureProduction stores the draft path
 * and template path, hides the printing controls and adds the pending/complete buttons. Both
 * buttons call FinishOrder, which calls PersistOrder to check and save the model to the draft
 * path. On a successful complete, it can also save the product standard, then sets
 * AdvanceRequested and closes the window. Editing tools change the shared _model and record undo
 * steps with Remember before they change it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace VeltaTra
{
    internal sealed partial class ModernEditorWindow : Window
    {
        /// <summary>
        /// Throws a plain Exception with a Portuguese message at the first failed check. It writes
        /// one PDF per font into folder\fontes and a contact sheet 40-fontes.png into folder, then
        /// clears the undo history and the dirty flag so the test leaves no trace.
        /// </summary>
        private void QaFreeEditingAndFonts(string folder)
        {
            // This baseline is what the two undos further down must bring the model back to.
            var initial = Snapshot();
            // Takes at most two text fields; with none, the Any checks below find nothing and
            // pass.
            var fields = _model.Fields.Where(IsTextField).Take(2).ToArray();
            RefreshLayers(fields);
            _letterSpacing.Text = "-60";
            ApplyLetterSpacing();
            if (fields.Any(f => f.LetterSpacing != -60f)) throw new Exception("Espaçamento -60 não foi aceito.");
            ChangeLetterSpacing(-2);
            // The button step goes from -60 to -62, so the check requires values past -30 to be
            // accepted.
            if (fields.Any(f => f.LetterSpacing != -62f)) throw new Exception("Botão não ultrapassou -30.");
            // The typed value and the button step are expected to be one undo entry each, so two
            // undos must restore the baseline.
            Undo(); Undo();
            if (Snapshot() != initial) throw new Exception("Desfazer espaçamento ampliado falhou.");

            // Works on a separate default template, so the open model is not touched by the unlink
            // checks.
            var sample = PersonalizationTemplate.Default();
            var age = sample.Fields.First(f => f.Kind == "Idade");
            var unit = sample.Fields.First(f => f.Kind == "Unidade");
            PersonalizationLayout.Link(age, unit);
            age.FontName = "Chewy"; age.LetterSpacing = -60f; age.ShadowOutlineWidth = 8f;
            var keepAgeX = age.X; var keepUnitY = unit.Y;
            PersonalizationLayout.ReleaseAgeUnitEditing(sample);
            // Unlinking must clear the group and link on both fields while keeping position, font,
            // spacing and outline width.
            if (age.GroupId != "" || unit.GroupId != "" || !string.IsNullOrEmpty(age.AgeUnitLink) || !string.IsNullOrEmpty(unit.AgeUnitLink) || age.X != keepAgeX || unit.Y != keepUnitY || age.FontName != "Chewy" || age.LetterSpacing != -60f || age.ShadowOutlineWidth != 8f)
                throw new Exception("Edição livre perdeu configuração ou manteve vínculo.");
            // After unlinking, layout must leave a manual move alone: Apply must not pull the unit
            // back.
            unit.Y += 15f; var detachedUnitY = unit.Y;
            PersonalizationLayout.Apply(sample, "Ana", "3", "anos");
            if (unit.Y != detachedUnitY) throw new Exception("Unidade voltou ao lugar após desvincular.");

            var names = StudioFonts.ThemeNames.ToArray();
            if (names.Length != 40 || !names.Contains("Some Time Later")) throw new Exception("As 40 fontes não foram carregadas.");
            var check = Path.Combine(folder, "fontes"); Directory.CreateDirectory(check);
            // Two columns 700 px wide and rows 90 px high; 40 fonts give 20 rows, which fill the
            // 1800 px height.
            using (var sheet = new System.Drawing.Bitmap(1400, 1800))
            using (var graphics = System.Drawing.Graphics.FromImage(sheet))
            using (var label = new System.Drawing.Font("Arial", 11))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                for (var n = 0; n < names.Length; n++)
                {
                    // X and Y here set where the text goes in the PDF; they are changed to sheet
                    // coordinates before drawing the sheet.
                    var field = new PersonalizationField { Title = names[n], Kind = "Nome", FontName = names[n], FontSize = 28, X = 297, Y = 200, Width = 480, Height = 90, FillColor = System.Drawing.Color.Black.ToArgb(), LetterSpacing = -5 };
                    var sampleModel = new PersonalizationTemplate { BasePdf = _model.BasePdf };
                    sampleModel.Fields.Add(field);
                    // Each font gets its own PDF named by its 1-based index, 01.pdf through
                    // 40.pdf.
                    PersonalizationService.Generate(sampleModel, "João Luís 123", "8", "anos", Path.Combine(check, (n + 1).ToString("00") + ".pdf"));
                    // Example: n = 5 gives col 700 and row 180, so the label goes at (715, 184)
                    // and the text at (1045, 234).
                    var col = n % 2 * 700; var row = n / 2 * 90;
                    graphics.DrawString(names[n], label, System.Drawing.Brushes.DimGray, col + 15, row + 4);
                    field.X = col + 345; field.Y = row + 54;
                    using (var path = PersonalizationService.TextPath(field, "João Luís 123", "8", "anos", 842))
                    {
                        // An empty path means the font produced no outlines for the sample text.
                        if (path.PointCount == 0) throw new Exception("Fonte sem desenho: " + names[n]);
                        graphics.FillPath(System.Drawing.Brushes.Black, path);
                    }
                    // Also checks that the font resolves as a WPF glyph typeface, which is
                    // separate from the drawing path check above.
                    if (!new System.Windows.Media.Typeface(StudioFonts.WpfFont(names[n]), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out _))
                        throw new Exception("Prévia da fonte falhou: " + names[n]);
                }
                sheet.Save(Path.Combine(folder, "40-fontes.png"), ImageFormat.Png);
            }
            // Clears undo and redo so the test edits cannot be undone or redone into the user's
            // work.
            _undo.Clear(); _redo.Clear(); _dirty = false;
        }
        private readonly System.Windows.FrameworkElement _root;
        private readonly Canvas _page;
        private readonly ListBox _layers;
        private readonly ScrollViewer _scroll;
        /// <summary>
        /// Undo and redo history; this routine and the QA routine clear both.
        /// </summary>
        private readonly Stack<string> _undo = new Stack<string>();
        private readonly Stack<string> _redo = new Stack<string>();
        private readonly Dictionary<string, BitmapSource> _images = new Dictionary<string, BitmapSource>();
        private readonly DispatcherTimer _inputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        /// <summary>
        /// Set by ConfigureProduction; PersistOrder saves the model to this path.
        /// </summary>
        private string _draftTarget;
        private PersonalizationTemplate _model;
        private BitmapSource _baseImage;
        private readonly string _store;
        private readonly string _temp;
        private string _modelPath;
        /// <summary>
        /// _busy makes FinishOrder do nothing; _dirty is cleared after the order is saved.
        /// </summary>
        private bool _loading, _busy, _dirty, _fit;
        private bool _dragging, _resizing;
        private bool _loaded;
        private int _documentVersion;
        private string _productType;
        private double _zoom = 1.7;
        private WpfPoint _start;
        private readonly Dictionary<PersonalizationField, WpfPoint> _origins = new Dictionary<PersonalizationField, WpfPoint>();
        private PersonalizationField _resizeStart;
        private int _resizeSignX, _resizeSignY;
        private TextBox _inlineEditor;
        private Action<bool> _finishInlineEdit;
        private bool _effectGesture;
        private bool _duplicateDrag;
        private bool _dragStarted;
        private TextBlock _productionNotice;
        private CheckBox _reuseOrderStyle;
        private TextBox _letterSpacing;
        private DispatcherTimer _spacingTimer;
        private BitmapSource _cutGuide;
        private string _guideLoadedPath;
        private int _guideVersion;
        private CheckBox _guideToggle;
        private bool _samplingArt;
        private byte[] _pickPixels;
        private string _pickTarget;
        private ComboBox _unitMode;
        private CheckBox _unitOnlySelection;
        private Button _onlyAgeButton;

        /// <summary>
        /// Set by PersistOrder and reset to false in FinishOrder when saving the product standard
        /// fails.
        /// </summary>
        internal bool OrderCompleted { get; private set; }
        /// <summary>
        /// Set only after the order is saved and, if requested, the standard as well, just before
        /// the window closes.
        /// </summary>
        internal bool AdvanceRequested { get; private set; }
        internal string OrderDraftPath { get; private set; }

        private void SetupProductionTools()
        {
            var tools = Get<WrapPanel>("QuickTools");
            tools.Children.Add(ToolbarButton("Vincular idade + unidade", "Selecione uma idade e uma unidade com Ctrl. A folga será automática para ano, anos, mês ou meses.", LinkAgeUnit));
            // Clears both the link and the group ID, so the fields stop moving together.
            tools.Children.Add(ToolbarButton("Desvincular idade", "Desativar o encaixe automático da seleção", () => Mutate(f => { f.AgeUnitLink = ""; f.GroupId = ""; }, false)));
            // Only Unidade fields hold the gap. It is clamped at 2, so a gap of 2 stays 2; the
            // plus button caps it at 30.
            tools.Children.Add(ToolbarButton("Folga −", "Diminuir folga do grupo (mínimo 2 pontos)", () => Mutate(f => { if (f.Kind == "Unidade") f.AgeUnitGap = Math.Max(2, f.AgeUnitGap - 1); }, false)));
            tools.Children.Add(ToolbarButton("Folga +", "Aumentar folga do grupo", () => Mutate(f => { if (f.Kind == "Unidade") f.AgeUnitGap = Math.Min(30, f.AgeUnitGap + 1); }, false)));
            tools.Children.Add(ToolbarButton("Limite do encaixe", "Definir o menor tamanho automático permitido para os textos selecionados", () =>
            {
                var dialog = new Window { Title = "Limite do encaixe", Owner = this, Width = 380, Height = 200, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
                var panel = new StackPanel { Margin = new Thickness(18) };
                var value = new TextBox { Text = "65" };
                panel.Children.Add(new TextBlock { Text = "Tamanho mínimo (% da fonte configurada):", TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(value);
                var ok = new Button { Content = "Aplicar aos textos selecionados" }; panel.Children.Add(ok);
                dialog.Content = panel;
                ok.Click += (s, ev) =>
                {
                    // Parses with the current culture. Values outside 20–100, such as 15, only set
                    // a tooltip and leave the dialog open.
                    if (!float.TryParse(value.Text, out var minimum) || minimum < 20 || minimum > 100) { value.ToolTip = "Informe de 20 a 100"; return; }
                    // Applies only to the selected text fields; other selected fields are left
                    // unchanged.
                    Mutate(f => { if (IsTextField(f)) f.MinimumScalePercent = minimum; }, false);
                    dialog.Close();
                };
                dialog.ShowDialog();
            }));
        }

        private void LinkAgeUnit()
        {
            // Locked fields are dropped first, so a locked age or unit makes the count check fail.
            var chosen = Selected.Where(f => !f.Locked).ToArray();
            if (chosen.Length != 2 || chosen.Count(f => f.Kind == "Idade") != 1 || chosen.Count(f => f.Kind == "Unidade") != 1)
            {
                Status("Selecione exatamente uma Idade e uma Unidade com Ctrl + clique. Vincule cada frente/lateral separadamente.");
                return;
            }

            // Records an undo step before linking so the change can be undone.
            Remember();
            PersonalizationLayout.Link(chosen.First(f => f.Kind == "Idade"), chosen.First(f => f.Kind == "Unidade"));
            MarkEdited();
            RefreshLayers(chosen);
            Status("Idade + unidade vinculadas. Folga automática; Salvar modelo reutiliza esta regra nos próximos pedidos.");
        }

        internal void ConfigureProduction(string draftTarget, string standardTemplate, string progress)
        {
            _draftTarget = draftTarget;
            _modelPath = standardTemplate;
            Get<ComboBox>("Printer").Visibility = Visibility.Collapsed;
            Get<TextBox>("Copies").Visibility = Visibility.Collapsed;
            Get<CheckBox>("Approval").Visibility = Visibility.Collapsed;
            // Assumes the Status text sits directly in a StackPanel; another parent type makes
            // this cast throw.
            var actions = (StackPanel)Get<TextBlock>("Status").Parent;
            var panel = new WrapPanel();
            _reuseOrderStyle = new CheckBox { Content = "Salvar também como padrão deste produto", IsChecked = true, Margin = new Thickness(8), ToolTip = "Ao concluir, reutiliza fonte, tamanho, espaçamento, efeitos e vínculos nos próximos pedidos. Desmarque para ajustar somente este pedido." };
            // The button panel is inserted at index 0 later, so it ends up above this checkbox.
            actions.Children.Insert(0, _reuseOrderStyle);
            _productionNotice = new TextBlock { Text = progress + " · confira a prévia antes de concluir", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4), Foreground = System.Windows.Media.Brushes.DarkGoldenrod };
            panel.Children.Add(_productionNotice);
            var pending = new Button { Content = "Deixar pendente" };
            pending.Click += (_, __) => FinishOrder(false);
            panel.Children.Add(pending);
            var complete = new Button { Content = "Concluir e próxima", Background = System.Windows.Media.Brushes.RoyalBlue, Foreground = System.Windows.Media.Brushes.White };
            complete.Click += (_, __) => FinishOrder(true);
            panel.Children.Add(complete);
            actions.Children.Insert(0, panel);
        }

        private bool PersistOrder(bool complete)
        {
            // Commits any open inline text edit first, so the typed text is saved.
            if (_finishInlineEdit != null) _finishInlineEdit(true);
            Snapshot();
            // Lays out the fields for this order's name, age and unit before any checks or saving.
            PersonalizationLayout.Apply(_model, NameValue, AgeValue, UnitValue);
            if (complete)
            {
                // Only when completing: the name must not be blank, must be at most 80 characters
                // and must not contain '/', ';', CR or LF. The age must be an integer from 0 to
                // 120, so "3" passes and "3,5" or "-1" fail.
                if (string.IsNullOrWhiteSpace(NameValue) || NameValue.Length > 80 || NameValue.IndexOfAny(new[] { '/', ';', '\r', '\n' }) >= 0 || !int.TryParse(AgeValue, out var age) || age < 0 || age > 120)
                    throw new InvalidDataException("Confira o nome e a idade deste pedido.");
                var warnings = PersonalizationLayout.Check(_model, NameValue, AgeValue, UnitValue);
                // Any layout warning stops the order, with all warnings joined one per line.
                if (warnings.Count > 0) throw new InvalidDataException(string.Join("\n", warnings));
                if (!File.Exists(_model.BasePdf)) throw new InvalidDataException("O PDF base não foi encontrado.");
                // Renders a check PDF into the temp folder; a rendering failure throws before the
                // draft is saved.
                PersonalizationService.Generate(_model, NameValue, AgeValue, UnitValue, Path.Combine(_temp, "conferencia-pedido.pdf"));
            }
            // The draft is saved for both pending and completed orders; it returns true or throws,
            // never false.
            _model.Save(_draftTarget);
            OrderDraftPath = _draftTarget;
            OrderCompleted = complete;
            _dirty = false;
            return true;
        }
        private void FinishOrder(bool complete)
        {
            if (_busy) return;
            try
            {
                PersistOrder(complete);
                // Runs only on a completed order with the standard checkbox ticked. If saving the
                // standard fails, the draft stays saved as not completed and the window stays
                // open.
                if (complete && _reuseOrderStyle != null && _reuseOrderStyle.IsChecked == true && !SaveModelInternal(false))
                {
                    OrderCompleted = false;
                    return;
                }
                AdvanceRequested = true;
                Close();
            }
            catch (Exception exception)
            {
                // Any failed check or save keeps the window open and shows the exception message
                // to the user.
                _productionNotice.Text = "Pendente: revise a arte";
                MessageBox.Show(this, exception.Message, "Conferência necessária", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
