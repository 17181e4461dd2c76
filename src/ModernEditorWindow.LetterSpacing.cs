using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Drawing.Color;
using Image = System.Windows.Controls.Image;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using WpfPoint = System.Windows.Point;
namespace VeltaTra {
    internal sealed partial class ModernEditorWindow : Window {
        /// <summary>
        /// Builds the letter-spacing controls in the QuickTools panel. It also adds "Salvar como"
        /// beside the SaveModel button and a shortcuts button. Typed values are applied in three
        /// ways: after 250 ms of no typing, at once on Enter, and at once when the box loses focus.
        /// </summary>
        void SetupLetterSpacing() {
            var tools = Get<WrapPanel>("QuickTools");
            tools.Children.Add(new TextBlock { Text = "Entre letras (%)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 3, 0), Foreground = Brushes.SlateGray });
            tools.Children.Add(ToolbarButton("−", "Aproximar letras", () => ChangeLetterSpacing(-2)));
            _letterSpacing = new TextBox { Width = 58, Margin = new Thickness(3), ToolTip = "0 = normal; negativo aproxima; positivo afasta. De −100 a 200%. Valores muito negativos podem sobrepor letras." };
            // Debounce timer: each Tick stops the timer before applying, so one pause in typing
            // applies the value once rather than every 250 ms.
            _spacingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _spacingTimer.Tick += (s, e) => { _spacingTimer.Stop(); ApplyLetterSpacing(); };
            _letterSpacing.TextChanged += (s, e) => {
                // Restarting only while the box has keyboard focus and nothing is loading means
                // text set in code (for example by ShowLetterSpacing) never starts an apply. Only
                // user typing does.
                if (!_loading && _letterSpacing.IsKeyboardFocusWithin) { _spacingTimer.Stop(); _spacingTimer.Start(); }
            };
            // Stopping the timer on close keeps a pending Tick from applying to a window that is
            // gone.
            Closed += (s, e) => _spacingTimer.Stop();
            _letterSpacing.LostKeyboardFocus += (s, e) => ApplyLetterSpacing();
            _letterSpacing.KeyDown += (_, e) => { if (e.Key == Key.Return) { ApplyLetterSpacing(); e.Handled = true; } };
            tools.Children.Add(_letterSpacing);
            tools.Children.Add(ToolbarButton("+", "Afastar letras", () => ChangeLetterSpacing(2)));
            var saveAs = new Button { Content = "Salvar como", ToolTip = "Criar outro modelo · Ctrl+Shift+S" };
            // Clicks are ignored while _busy; the true argument selects the save-as path of
            // SaveModelInternal.
            saveAs.Click += (s, e) => { if (!_busy) SaveModelInternal(true); };
            ((StackPanel)Get<Button>("SaveModel").Parent).Children.Add(saveAs);
            Get<Button>("SaveModel").ToolTip = "Atualizar este modelo · Ctrl+S (a versão anterior fica em .bak)";
            var shortcuts = new Button { Content = "Atalhos", ToolTip = "Comandos de edição" };
            shortcuts.Click += (s, e) => MessageBox.Show(this, "Alt + arrastar: duplicar e mover\nCtrl+D: duplicar\nCtrl+G / Ctrl+Shift+G: agrupar / separar\nCtrl+A / Ctrl+Shift+A: selecionar tudo / desmarcar\nCtrl+Z / Ctrl+Shift+Z: desfazer / refazer\nCtrl+1: ajustar arte à janela\nCtrl+O: abrir modelo\nCtrl+S / Ctrl+Shift+S: salvar / salvar como\nDelete: excluir seleção\nCtrl+clique: seleção múltipla\n\nAtalhos adaptados ao LotePrint; não inclui todas as funções do Silhouette Studio. Nenhum comando envia impressão nesta versão.", "Atalhos do editor");
            tools.Children.Add(shortcuts);
        }
        void ShowLetterSpacing() {
            // Returns while the user is typing, so a selection refresh cannot overwrite a
            // half-typed value.
            if (_letterSpacing == null || _letterSpacing.IsKeyboardFocusWithin) return;
            var texts = Selected.Where(IsTextField).ToArray();
            // Shows the shared value formatted with up to two decimals, e.g. -12.5. It shows an
            // empty box when no text field is selected or the selected fields differ; an empty box
            // makes ApplyLetterSpacing do nothing.
            _letterSpacing.Text = texts.Length > 0 && texts.Select(f => f.LetterSpacing).Distinct().Count() == 1 ? texts[0].LetterSpacing.ToString("0.##") : "";
        }
        void ApplyLetterSpacing() {
            // Blank text is a no-op, so the empty "mixed values" state never resets the fields.
            if (_loading || _busy || _letterSpacing == null || string.IsNullOrWhiteSpace(_letterSpacing.Text)) return;
            float value;
            // Accepts only -100 to 200 inclusive. NaN is rejected explicitly because the range
            // comparisons alone are false for NaN and would let it through.
            if (!float.TryParse(_letterSpacing.Text, out value) || float.IsNaN(value) || value < -100 || value > 200) { Status("Espaçamento entre letras: use um número de −100 a 200. Zero mantém o normal."); return; }
            // Skips Mutate when every unlocked selected text field already has this value. All is
            // also true when there are no such fields, so an empty selection does nothing.
            if (Selected.Where(f => !f.Locked && IsTextField(f)).All(f => f.LetterSpacing == value)) return;
            // Only text fields receive the value; other selected fields pass through the mutation
            // unchanged.
            Mutate(f => { if (IsTextField(f)) f.LetterSpacing = value; }, false);
        }
        void ChangeLetterSpacing(float delta) {
            // Cancels any pending debounced apply so a stale typed value cannot land after the
            // button step.
            if (_spacingTimer != null) _spacingTimer.Stop();
            // Steps each text field by delta from its own value, clamped to -100..200. For
            // example, 199 + 2 gives 200 and -99 − 2 gives -100, so mixed selections keep their
            // differences.
            Mutate(f => { if (IsTextField(f)) f.LetterSpacing = Math.Max(-100, Math.Min(200, f.LetterSpacing + delta)); }, false);
        }
        /// <summary>
        /// Self-check that throws on the first failure. It checks that spacing moves vertical text
        /// in both directions, applies to several fields at once, shrinks width while keeping the
        /// centre, persists through save and load, and is undone. It also checks that saving an
        /// existing model writes a .bak, and then restores the editor state.
        /// </summary>
        void QaLetterSpacing(string folder) {
            // Height 500 against width 300 with Kind "Unidade" gives the vertical probe. With this
            // probe, spacing should change the bounds height rather than the width.
            var probe = new PersonalizationField { Kind = "Unidade", Title = "Unidade vertical", FontSize = 20, Width = 300, Height = 500, Rotation = 0, X = 200, Y = 300 };
            using (var baseline = PersonalizationService.TextPath(probe, "Ana", "3", "anos", 842))
            {
                // The same probe is reused; only LetterSpacing changes between the three paths, so
                // bounds differences come from spacing alone.
                probe.LetterSpacing = -25;
                using (var close = PersonalizationService.TextPath(probe, "Ana", "3", "anos", 842))
                {
                    probe.LetterSpacing = 30;
                    using (var open = PersonalizationService.TextPath(probe, "Ana", "3", "anos", 842))
                        if (close.GetBounds().Height >= baseline.GetBounds().Height || open.GetBounds().Height <= baseline.GetBounds().Height) throw new Exception("Espaçamento vertical não respondeu aos dois sentidos.");
}
}
            // The model needs at least one text field: with none, the -12 check passes vacuously
            // but fields[0] below throws.
            var before = Snapshot(); var fields = _model.Fields.Where(IsTextField).Take(2).ToArray(); RefreshLayers(fields);
            // Goes through the text box and ApplyLetterSpacing, the same path as user input,
            // rather than setting the fields directly.
            _letterSpacing.Text = "-12"; ApplyLetterSpacing();
            if (fields.Any(f => f.LetterSpacing != -12)) throw new Exception("Espaçamento coletivo falhou.");
            // A clone is measured, so the model fields keep their -12 for the persistence check
            // below.
            var sample = CloneField(fields[0]); sample.Rotation = 0; sample.Width = 590; sample.Height = 500; sample.FontSize = 24; sample.LetterSpacing = 0;
            using (var normal = PersonalizationService.TextPath(sample, "Maria Eduarda", "1", "anos", 842))
            { sample.LetterSpacing = -12;
              using (var tight = PersonalizationService.TextPath(sample, "Maria Eduarda", "1", "anos", 842)){
                  var normalBox = normal.GetBounds(); var tightBox = tight.GetBounds();
                  // The tightened text must be narrower and stay centred on sample.X within 0.02.
                  if (tightBox.Width >= normalBox.Width || Math.Abs((tightBox.X + tightBox.Width / 2) - sample.X) > .02) throw new Exception("Espaçamento não aproximou ou perdeu o centro.");
}}
            // The reloaded template must still hold -12 on its first two text fields.
            var path = Path.Combine(folder, "espacamento.xml"); _model.Save(path);
            if (PersonalizationTemplate.Load(path).Fields.Where(IsTextField).Take(2).Any(f => f.LetterSpacing != -12)) throw new Exception("Espaçamento não persistiu.");
            PersonalizationService.Generate(_model, "João Luís", "8", "anos", Path.Combine(folder, "espacamento.pdf"));
            // Undo must bring the model back to the snapshot taken before the test changed
            // anything.
            Undo(); if (Snapshot() != before) throw new Exception("Desfazer espaçamento falhou.");
            var oldPath = _modelPath; var oldBase = _model.BasePdf; var oldType = _productType;
            // Pointing _modelPath at the file just written makes SaveModelInternal(false)
            // overwrite an existing model. That overwrite must leave a .bak copy.
            _modelPath = path; _productType = ""; _model.Name = "QA espaçamento"; if (!SaveModelInternal(false) || !File.Exists(path + ".bak")) throw new Exception("Salvar modelo existente não criou cópia de segurança.");
            // Puts back path, product type, base PDF and model. It then clears the saved flag and
            // both undo stacks so the check leaves no history behind.
            _modelPath = oldPath; _productType = oldType; _model.BasePdf = oldBase; Restore(before); ModelSavedInSession = false; _undo.Clear(); _redo.Clear();
        }
        /// <summary>
        /// Adds the eyedropper and cut-guide tools and wires wheel zoom. It also wires eyedropper
        /// mouse and key handling, and loads the guide when the window loads.
        /// </summary>
        void SetupStudioTools() {
            var tools = Get<WrapPanel>("QuickTools");
            tools.Children.Add(ModernUi.Button("Conta-gotas", () => StartEyedropper("fill"), false));
            tools.Children.Add(ModernUi.Button("Molde de corte…", ChooseCutGuide, false));
            tools.Children.Add(ModernUi.Button("Ajustar molde", AdjustCutGuide, false));
            _guideToggle = new CheckBox { Content = "Mostrar molde", Margin = new Thickness(10, 9, 0, 0), ToolTip = "Guia somente para edição. Nunca aparece no PDF exportado ou impresso." };
            // The checkbox writes straight into the model and marks it dirty, so guide visibility
            // is saved with the model.
            _guideToggle.Click += (s, e) => { _model.ShowCutGuide = _guideToggle.IsChecked == true; _dirty = true; Redraw(); };
            tools.Children.Add(_guideToggle);
            _scroll.PreviewMouseWheel += (_, e) => {
                // Wheel zoom is ignored during a drag, inline text editing or a busy state. When
                // it runs, Handled stops the ScrollViewer from also scrolling.
                if (_busy || _dragging || _inlineEditor != null) return;
                ZoomAt(e.GetPosition(_page), e.GetPosition(_scroll), e.Delta > 0 ? 1.15 : 1 / 1.15); e.Handled = true;
            };
            _page.PreviewMouseLeftButtonDown += (_, e) => {
                if (_pickPixels == null) return;
                // The target is copied before StopEyedropper, because that call clears
                // _pickTarget.
                var color = SampleArt(e.GetPosition(_page)); var target = _pickTarget; StopEyedropper(); e.Handled = true;
                // An outline pick also sets a 1.5 width when the width is zero, so the colour has
                // a stroke to show on. A shadow pick turns the shadow on, and any other target
                // sets the fill.
                if (color != null) Mutate(f => { if (target == "outline") { f.OutlineColor = color.Value; if (f.OutlineWidth == 0) f.OutlineWidth = 1.5f; } else if (target == "shadow") { f.ShadowColor = color.Value; f.Shadow = true; } else f.FillColor = color.Value; }, false);
            };
            // The status shows the low 24 bits as hex, e.g. 0xFF336699 → #336699.
            _page.MouseMove += (_, e) => { if (_pickPixels != null) { var s = SampleArt(e.GetPosition(_page)); if (s != null) Status("Conta-gotas: " + (string.Format("#{0:X6}", s.Value & 0xFFFFFF)) + " · clique para aplicar · Esc para cancelar"); } };
            PreviewKeyDown += (_, e) => { if (_pickPixels != null && e.Key == Key.Escape) { StopEyedropper(); e.Handled = true; } };
            Closed += (s, e) => StopEyedropper();
            Loaded += (s, e) => EnsureGuideLoaded();
        }
        /// <summary>
        /// Zooms by factor while keeping pagePoint under viewportPoint. After the relayout, it
        /// finds where that page point now lies in the scroll viewer and shifts both offsets by the
        /// drift.
        /// </summary>
        void ZoomAt(WpfPoint pagePoint, WpfPoint viewportPoint, double factor) {
            // Clamps zoom to 0.1..5; one wheel notch multiplies by 1.15, so 1.0 becomes 1.15.
            // UpdateLayout must run first, otherwise TranslatePoint would use the old scale.
            _fit = false; _zoom = Math.Max(.1, Math.Min(5, _zoom * factor)); UpdateZoom(); _scroll.UpdateLayout();
            var pageInScroll = _page.TranslatePoint(pagePoint, _scroll);
            _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset + pageInScroll.X - viewportPoint.X);
            _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset + pageInScroll.Y - viewportPoint.Y);
        }
        /// <summary>
        /// Turns an image into a frozen, single-colour overlay. Dark pixels become opaque, light
        /// pixels become transparent, and strongly red pixels are removed.
        /// </summary>
        static BitmapSource MakeCutGuide(string path) {
            using (var source=new Bitmap(path)) {
                // Landscape images are turned to portrait so they match the portrait page.
                if(source.Width>source.Height) source.RotateFlip(RotateFlipType.Rotate270FlipNone);
                // Height is capped at 2000 and width scales to keep the aspect ratio. For example,
                // a 3000×4000 source becomes 1500×2000.
                int h=Math.Min(2000,source.Height), w=(int)Math.Round(source.Width*(double)h/source.Height);
                using (var flattened = new Bitmap(w,h,PixelFormat.Format32bppArgb)) {
                // Drawing onto a white background makes transparent source areas white, which the
                // alpha rule below then clears.
                using (var g = Graphics.FromImage(flattened)) { g.Clear(Color.White); g.DrawImage(source,0,0,w,h); }
                var data = flattened.LockBits(new System.Drawing.Rectangle(0,0,w,h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Copies row by row because Stride can be wider than w*4; the packed array has no
                // row padding.
                var pixels = new byte[w*h*4]; try { for(int y=0;y<h;y++) Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),pixels,y*w*4,w*4); }
                finally { flattened.UnlockBits(data); }
                for(int i=0;i<pixels.Length;i+=4){ int blue=pixels[i], green=pixels[i+1], red=pixels[i+2];
                    // Alpha is darkness times the pixel's alpha: black gives 255 and white gives
                    // 0. A pixel whose red exceeds both green and blue by more than 45 becomes
                    // fully transparent. For example, (200,100,100) is cleared and (120,100,100)
                    // is kept at alpha 135.
                    byte alpha=red>green+45 && red>blue+45 ? (byte)0 : (byte)((255-Math.Max(red,Math.Max(green,blue)))*pixels[i+3]/255);
                    // Every pixel gets the same colour; only alpha differs.
                    pixels[i]=10; pixels[i+1]=105; pixels[i+2]=255; pixels[i+3]=alpha; }
                var result=BitmapSource.Create(w,h,96,96,PixelFormats.Bgra32,null,pixels,w*4);
                result.Freeze(); return result; }
            }
        }
        void DrawCutGuide() {
            if (_guideToggle != null) _guideToggle.IsChecked = _model.ShowCutGuide;
            // The guide is left out while _samplingArt is set, so the eyedropper never picks its
            // colours.
            if (_samplingArt || !_model.ShowCutGuide || _cutGuide == null) return;
            // Scale is a percentage clamped to 0.05..3. For example, 50 gives a 297.5×421 image
            // centred on the 595×842 page.
            double scale = Math.Max(.05, Math.Min(3, _model.CutGuideScale / 100.0));
            var guide = new Image { Source = _cutGuide, Width = 595*scale, Height = 842*scale, Opacity = Math.Max(0, Math.Min(1, _model.CutGuideOpacity / 100.0)), Stretch = Stretch.Fill, IsHitTestVisible = false, RenderTransformOrigin = new WpfPoint(.5, .5), RenderTransform = new RotateTransform(_model.CutGuideRotation) };
            // Centres the guide on the page, then adds the stored offsets.
            Canvas.SetLeft(guide, (595 - guide.Width) / 2 + _model.CutGuideX);
            Canvas.SetTop(guide, (842 - guide.Height) / 2 + _model.CutGuideY);
            _page.Children.Add(guide);
        }
        /// <summary>
        /// Opens a modal dialog whose sliders edit the model live, with a redraw on each change.
        /// Cancel or closing restores every guide value saved at the start.
        /// </summary>
        void AdjustCutGuide() {
            if (_cutGuide == null) { Status("Carregue primeiro um molde de corte em PNG."); return; }
            float oldX=_model.CutGuideX,oldY=_model.CutGuideY,oldScale=_model.CutGuideScale,oldRotation=_model.CutGuideRotation,oldOpacity=_model.CutGuideOpacity; bool oldShow=_model.ShowCutGuide;
            var dialog = new Window { Title = "Alinhar molde de corte", Owner = this, Width = 450, Height = 590, WindowStartupLocation = WindowStartupLocation.CenterOwner }; ModernUi.Apply(dialog);
            var body = new StackPanel { Margin = new Thickness(22) }; dialog.Content = new ScrollViewer { Content = body, Background = ModernUi.Brush("#F4F6FA"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; body.Children.Add(ModernUi.Text("Molde de corte", 22, "#17243C")); body.Children.Add(ModernUi.Text("Confira se este molde corresponde à arte. Estes ajustes não alteram o PDF nem a impressão.", 12, "#69788E"));
            Action<string,double,double,double,Action<double>> add = (title,min,max,value,change)=>{ var l=ModernUi.Text($"{title}: {value:0.0}",13,"#17243C"); l.Margin=new Thickness(0,14,0,4); body.Children.Add(l);
                // Moving any slider forces ShowCutGuide on so the change is visible; cancelling
                // restores the previous visibility.
                var s=new Slider{Minimum=min,Maximum=max,Value=value,Margin=new Thickness(0,4,0,6)}; s.ValueChanged+=(sender,args)=>{change(s.Value);l.Text=$"{title}: {s.Value:0.0}";_model.ShowCutGuide=true;Redraw();}; body.Children.Add(s); };
            // Values are in millimetres at 2.83465 points per mm. The horizontal slider stores the
            // negated value in CutGuideY and the vertical slider stores it in CutGuideX. For
            // example, 10 mm horizontal sets CutGuideY to -28.3465.
            add("Horizontal (mm)",-100,100,-_model.CutGuideY/2.83465,v=>_model.CutGuideY=(float)(-v*2.83465)); add("Vertical (mm)",-100,100,_model.CutGuideX/2.83465,v=>_model.CutGuideX=(float)(v*2.83465));
            add("Tamanho (%)",25,200,_model.CutGuideScale,v=>_model.CutGuideScale=(float)v); add("Rotação (graus)",-180,180,_model.CutGuideRotation,v=>_model.CutGuideRotation=(float)v); add("Visibilidade (%)",0,100,_model.CutGuideOpacity,v=>_model.CutGuideOpacity=(float)v);
            body.Children.Add(ModernUi.Button("Salvar alinhamento no modelo", () => dialog.DialogResult = true, true)); body.Children.Add(ModernUi.Button("Cancelar", () => dialog.DialogResult = false, false));
            // Accepting only marks the model dirty; the alignment reaches disk with the next model
            // save.
            if (dialog.ShowDialog()==true){ _dirty=true; Status("Alinhamento definido. Use Salvar modelo para guardar o molde e os ajustes."); } else { _model.CutGuideX=oldX;_model.CutGuideY=oldY;_model.CutGuideScale=oldScale;_model.CutGuideRotation=oldRotation;_model.CutGuideOpacity=oldOpacity;_model.ShowCutGuide=oldShow; }
            Redraw();
        }
        /// <summary>
        /// Takes a one-off 595×842 snapshot of the page at zoom 1 with the cut guide hidden. It
        /// then captures the mouse so the next click on the page samples that snapshot.
        /// </summary>
        void StartEyedropper(string target) {
            if (_busy || Selected.Length == 0 || Selected.All(f => f.Locked)) { Status("Selecione uma camada editável antes de usar o conta-gotas."); return; }
            // An open inline editor is finished first, so its pending text is committed before the
            // page is captured.
            if (_inlineEditor != null) _finishInlineEdit(true);
            _samplingArt = true; Redraw();
            // Removing the zoom transform makes one bitmap pixel equal one page unit, which
            // SampleArt's indexing relies on.
            var oldTransform = _page.LayoutTransform; _page.LayoutTransform = Transform.Identity; _page.UpdateLayout();
            try {
                var bitmap = new RenderTargetBitmap(595, 842, 96, 96, PixelFormats.Pbgra32);
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen()) context.DrawRectangle(new VisualBrush(_page) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new System.Windows.Rect(0, 0, 595, 842), Stretch = Stretch.Fill }, null, new System.Windows.Rect(0, 0, 595, 842));
                bitmap.Render(visual); _pickPixels = new byte[595 * 842 * 4]; bitmap.CopyPixels(_pickPixels, 595 * 4, 0); _pickTarget = target;
            } finally { _page.LayoutTransform = oldTransform; _page.UpdateLayout(); _samplingArt = false; Redraw(); }
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Cross; _page.CaptureMouse(); Status("Clique na cor desejada dentro da arte. Esc cancela; o molde e as guias não entram na amostra.");
        }
        int? SampleArt(WpfPoint p) {
            // Points outside the page, or any point while no snapshot exists, return null; callers
            // then leave fields unchanged.
            if (_pickPixels == null || p.X < 0 || p.Y < 0 || p.X >= 595 || p.Y >= 842) return null;
            // Truncates to whole pixels, with 4 bytes per pixel. For example, (10.7, 2.3) gives
            // index (2*595+10)*4 = 4800.
            int i = ((int)p.Y * 595 + (int)p.X) * 4;
            // The buffer is in BGRA order, so bytes 2, 1 and 0 are red, green and blue. Alpha is
            // forced to 255.
            return System.Drawing.Color.FromArgb(255, _pickPixels[i + 2], _pickPixels[i + 1], _pickPixels[i]).ToArgb();
        }
        void StopEyedropper() {
            // Does nothing when no pick is active, so the Closed handler and a repeat Escape are
            // harmless.
            if (_pickPixels == null) return;
            _pickPixels = null; _pickTarget = null; Mouse.OverrideCursor = null; _page.ReleaseMouseCapture(); Status("Conta-gotas finalizado.");
        }
    }
}
