/*
 * Handles the editing canvas for a personalization model: it draws each field of _model onto the
 * page canvas as an image or a text path, and keeps the layer list, the property panel and the
 * selection in step. Changes go through one path: RefreshLayers rebuilds the list and calls
 * ShowProperties and Redraw, and Redraw rebuilds every canvas child from the model. Pointer input
 * runs in order BeginDrag, then MovePointer, then EndDrag, and they share the _dragging/_resizing
 * flags, _start, _origins and mouse capture on _page. The _loading flag is raised whenever
 * controls are filled in code. Page coordinates are points on a 595 by 842 page, shown in the
 * panel as millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace VeltaTra
{
    internal sealed partial class ModernEditorWindow : Window
    {
        /// <summary>
        /// Writes a message to the status bar; Redraw uses it to report a layer that failed to
        /// render, so it must not throw.
        /// </summary>
        private void Status(string text)
        {
            this.Get<System.Windows.Controls.TextBlock>("Status").Text = text;
        }

        /// <summary>
        /// Fills the preview inputs from the model, falling back to fixed sample values when the
        /// model has none. _loading stays raised until every control is set.
        /// </summary>
        private void SetSampleInputs()
        {
            _loading = true;
            this.Get<System.Windows.Controls.TextBox>("CustomerName").Text = _model.PreviewName ?? "Lucas";
            this.Get<System.Windows.Controls.TextBox>("CustomerAge").Text = _model.PreviewAge ?? "9";
            // Index 0 is the fallback when no item's text equals PreviewUnit; if several match,
            // the last one wins.
            this.Get<System.Windows.Controls.ComboBox>("Unit").SelectedIndex = 0;
            foreach (System.Windows.Controls.ComboBoxItem item in this.Get<System.Windows.Controls.ComboBox>("Unit").Items)
            {
                if (System.Convert.ToString(item.Content) == _model.PreviewUnit)
                {
                    this.Get<System.Windows.Controls.ComboBox>("Unit").SelectedItem = item;
                }
            }
            _loading = false;
        }

        private string NameValue
        {
            get
            {
                return this.Get<System.Windows.Controls.TextBox>("CustomerName").Text.Trim();
            }
        }

        private string AgeValue
        {
            get
            {
                return this.Get<System.Windows.Controls.TextBox>("CustomerAge").Text.Trim();
            }
        }

        /// <summary>
        /// Reads the selected unit's text, or "anos" when nothing is selected, so the layout and
        /// text paths always get a non-null unit.
        /// </summary>
        private string UnitValue
        {
            get
            {
                System.Windows.Controls.ComboBoxItem item = this.Get<System.Windows.Controls.ComboBox>("Unit").SelectedItem as System.Windows.Controls.ComboBoxItem;
                return item == null ? "anos" : System.Convert.ToString(item.Content);
            }
        }

        /// <summary>
        /// Maps the selected list items back to their fields through each item's Tag and drops
        /// items whose Tag is not a field. The array is rebuilt on every read, so callers that use
        /// it several times pay for each read.
        /// </summary>
        private PersonalizationField[] Selected
        {
            get
            {
                return _layers.SelectedItems.Cast<System.Windows.Controls.ListBoxItem>().Select(item => item.Tag as PersonalizationField).Where(f => f != null).ToArray();
            }
        }

        /// <summary>
        /// Scales the page to fit the scroll viewer with a 58-unit margin. Width is divided by 842
        /// and height by 595 because UpdateZoom turns the page 90°. Example: a 900×650 viewer gives
        /// min(842/842, 592/595) ≈ 0.995, which shows as 99%. Viewers of 60 or less in either
        /// direction are skipped, and the zoom never drops below 10%.
        /// </summary>
        private void FitPage()
        {
            if (_scroll.ActualWidth <= 60 || _scroll.ActualHeight <= 60) return;
            _zoom = System.Math.Max(.1, System.Math.Min((_scroll.ActualWidth - 58) / 842d, (_scroll.ActualHeight - 58) / 595d));
            UpdateZoom();
        }

        /// <summary>
        /// Rebuilds the page's layout transform: a 90° turn, then a uniform scale by _zoom. Because
        /// it is a layout transform, the scroll viewer sizes itself to the turned, scaled page.
        /// </summary>
        private void UpdateZoom()
        {
            System.Windows.Media.TransformGroup group = new System.Windows.Media.TransformGroup();
            group.Children.Add(new System.Windows.Media.RotateTransform(90));
            group.Children.Add(new System.Windows.Media.ScaleTransform(_zoom, _zoom));
            _page.LayoutTransform = group;
            this.Get<System.Windows.Controls.TextBlock>("ZoomLabel").Text = System.Math.Round(_zoom * 100) + "%";
        }

        /// <summary>
        /// Rebuilds the layer list from the model. A null selection keeps the current one;
        /// otherwise the given fields become selected.
        /// </summary>
        private void RefreshLayers(System.Collections.Generic.IEnumerable<PersonalizationField> selection)
        {
            PersonalizationField[] selected = selection == null ? Selected : selection.ToArray();
            _loading = true;
            _layers.Items.Clear();
            // Lists the fields in reverse, so the last field, which Redraw adds last and so paints
            // on top, appears first in the list.
            foreach (PersonalizationField field in _model.Fields.AsEnumerable().Reverse())
            {
                System.Windows.Controls.StackPanel body = new System.Windows.Controls.StackPanel();
                body.Children.Add(ModernUi.Text((field.Locked ? "🔒 " : field.Visible ? "◉ " : "○ ") + field.Title, 12, "#17243C"));
                body.Children.Add(ModernUi.Text(field.Kind + (string.IsNullOrWhiteSpace(field.GroupId) ? "" : " · grupo"), 10, "#69788E"));
                System.Windows.Controls.ListBoxItem item = new System.Windows.Controls.ListBoxItem { Content = body, Tag = field };
                _layers.Items.Add(item);
                if (selected.Contains(field)) item.IsSelected = true;
            }
            // When nothing matched, the first item (the topmost layer) is selected so the property
            // panel always has a target.
            if (selected.Length == 0 && _layers.Items.Count > 0) ((System.Windows.Controls.ListBoxItem)_layers.Items[0]).IsSelected = true;
            _loading = false;
            ShowProperties();
            Redraw();
        }

        /// <summary>
        /// Rebuilds the whole canvas from the model. It does nothing before load or while an inline
        /// editor is open, so the editor's element is not cleared away.
        /// </summary>
        private void Redraw()
        {
            if (!_loaded || _inlineEditor != null) return;
            // Lays the model out with the current preview values before drawing, so text paths
            // match the name, age and unit being previewed.
            PersonalizationLayout.Apply(_model, NameValue, AgeValue, UnitValue);
            _page.Children.Clear();
            if (_baseImage != null)
            {
                // The base art is drawn at the full 595×842 page size and ignores hit tests, so
                // clicks reach the layers above it.
                _page.Children.Add(new System.Windows.Controls.Image { Source = _baseImage, Width = 595, Height = 842, Stretch = System.Windows.Media.Stretch.Fill, IsHitTestVisible = false });
            }
            foreach (PersonalizationField f in _model.Fields)
            {
                if (!f.Visible) continue;
                try
                {
                    System.Windows.FrameworkElement element;
                    if (f.Kind == "Imagem")
                    {
                        System.Windows.Media.Imaging.BitmapSource source;
                        // Bitmaps are cached by file path, so each image is decoded once per path
                        // rather than on every redraw. OnLoad reads the file fully at EndInit, and
                        // DecodePixelWidth caps the decoded width at 1200 pixels.
                        if (!_images.TryGetValue(f.ImagePath, out source))
                        {
                            System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmap.UriSource = new System.Uri(System.IO.Path.GetFullPath(f.ImagePath));
                            bitmap.DecodePixelWidth = 1200;
                            bitmap.EndInit();
                            bitmap.Freeze();
                            source = bitmap;
                            _images[f.ImagePath] = source;
                        }
                        System.Windows.Controls.Image image = new System.Windows.Controls.Image
                        {
                            Source = source, Width = f.Width, Height = f.Height, Stretch = System.Windows.Media.Stretch.Fill,
                            Opacity = f.Opacity / 100f, RenderTransformOrigin = new System.Windows.Point(.5, .5),
                            RenderTransform = new System.Windows.Media.RotateTransform(f.Rotation)
                        };
                        // A field's X and Y are its centre, so the left/top corner is the centre
                        // minus half the size. Rotation turns about the centre, which is the (.5,
                        // .5) origin.
                        System.Windows.Controls.Canvas.SetLeft(image, f.X - f.Width / 2f);
                        System.Windows.Controls.Canvas.SetTop(image, f.Y - f.Height / 2f);
                        element = image;
                    }
                    else
                    {
                        System.Windows.Media.Geometry geometry;
                        // The GDI+ path from TextPath is converted to a WPF geometry and then
                        // disposed; the frozen geometry is shared by the shadow and the main
                        // shape.
                        using (System.Drawing.Drawing2D.GraphicsPath path = PersonalizationService.TextPath(f, NameValue, AgeValue, UnitValue, 842))
                        {
                            geometry = ToGeometry(path);
                        }
                        // The shadow is added before the main path so it paints underneath. Both
                        // opacities are on a 0–100 scale, so 80 and 50 give 80×50/10000 = 0.4.
                        if (f.Shadow)
                        {
                            System.Windows.Shapes.Path shadow = new System.Windows.Shapes.Path
                            {
                                Data = geometry, Fill = ColorBrush(f.ShadowColor), Stroke = ColorBrush(f.ShadowColor),
                                StrokeThickness = f.ShadowOutlineWidth, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                                Opacity = f.Opacity * f.ShadowOpacity / 10000f, RenderTransform = new System.Windows.Media.TranslateTransform(f.ShadowX, f.ShadowY),
                                IsHitTestVisible = false
                            };
                            _page.Children.Add(shadow);
                        }
                        element = new System.Windows.Shapes.Path
                        {
                            Data = geometry, Fill = ColorBrush(f.FillColor), Stroke = ColorBrush(f.OutlineColor),
                            StrokeThickness = f.OutlineWidth, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round, Opacity = f.Opacity / 100f
                        };
                    }
                    // Every drawn element carries its field in Tag, which BeginDrag uses to find
                    // the field that was clicked.
                    element.Tag = f; element.Cursor = f.Locked ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeAll;
                    element.MouseLeftButtonDown += BeginDrag;
                    _page.Children.Add(element);
                }
                catch (System.Exception ex)
                {
                    // A failing layer is reported and skipped, and the loop goes on to draw the
                    // remaining layers.
                    Status("Revise a camada " + f.Title + ": " + ex.Message);
                }
            }
            DrawCutGuide();
            // Selection outlines are left out while _samplingArt is set, so they don't appear in
            // the sampled art.
            if (!_samplingArt) foreach (PersonalizationField f in Selected.Where(item => item.Visible)) DrawSelection(f);
            UpdateButtons();
        }

        /// <summary>
        /// Turns a packed ARGB integer into a frozen WPF brush by splitting it into channels
        /// through System.Drawing.Color.
        /// </summary>
        private static System.Windows.Media.Brush ColorBrush(int argb)
        {
            var c = System.Drawing.Color.FromArgb(argb);
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Converts a GDI+ path to a StreamGeometry. The low three bits of each point type give its
        /// kind (0 start, 1 line, 3 Bézier), and 0x80 marks the end of a closed subpath.
        /// </summary>
        internal static System.Windows.Media.Geometry ToGeometry(System.Drawing.Drawing2D.GraphicsPath path)
        {
            System.Windows.Media.StreamGeometry geometry = new System.Windows.Media.StreamGeometry { FillRule = System.Windows.Media.FillRule.Nonzero };
            System.Drawing.PointF[] points = path.PathPoints;
            byte[] types = path.PathTypes;
            using (var context = geometry.Open())
            {
                for (int i = 0; i < points.Length; i++)
                {
                    int type = types[i] & 0x07;
                    if (type == 0)
                    {
                        // Scans ahead to the next start point, so a figure counts as closed if any
                        // of its points carries the close flag.
                        bool closed = false;
                        for (int j = i; j < points.Length; j++)
                        {
                            if (j > i && (types[j] & 0x07) == 0) break;
                            if ((types[j] & 0x80) != 0) closed = true;
                        }
                        context.BeginFigure(new System.Windows.Point(points[i].X, points[i].Y), true, closed);
                    }
                    else if (type == 1) context.LineTo(new System.Windows.Point(points[i].X, points[i].Y), true, false);
                    else if (type == 3 && i + 2 < points.Length)
                    {
                        // A Bézier segment uses this point and the next two as control, control
                        // and end points; i then skips past them. A Bézier point with fewer than
                        // two points after it is dropped.
                        context.BezierTo(new System.Windows.Point(points[i].X, points[i].Y), new System.Windows.Point(points[i + 1].X, points[i + 1].Y), new System.Windows.Point(points[i + 2].X, points[i + 2].Y), true, false);
                        i += 2;
                    }
                }
            }
            geometry.Freeze(); return geometry;
        }

        /// <summary>
        /// Draws the selection box for one field and, when it is the only one selected and not
        /// locked, four resize handles. Sizes are divided by _zoom so they stay the same on screen
        /// at any zoom.
        /// </summary>
        private void DrawSelection(PersonalizationField f)
        {
            System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle
            {
                Width = f.Width, Height = f.Height, Stroke = ModernUi.Brush("#2364E8"), StrokeThickness = 1.2 / _zoom,
                StrokeDashArray = f.Locked ? new System.Windows.Media.DoubleCollection(new double[] { 3, 3 }) : null, IsHitTestVisible = false,
                RenderTransformOrigin = new System.Windows.Point(.5, .5), RenderTransform = new System.Windows.Media.RotateTransform(f.Rotation)
            };
            System.Windows.Controls.Canvas.SetLeft(rect, f.X - f.Width / 2f); System.Windows.Controls.Canvas.SetTop(rect, f.Y - f.Height / 2f);
            _page.Children.Add(rect);
            // Locked fields show only a dashed box with no handles.
            if (f.Locked) return;
            if (Selected.Length != 1) return;
            double r = f.Rotation * Math.PI / 180d;
            int[] values = {-1, 1};
            foreach (int signX in values) foreach (int signY in values)
            {
                // Turns the local corner (signX·W/2, signY·H/2) by the field's rotation about its
                // centre. Example: X=100, Y=50, W=40, H=20, rotation 0, signX=1, signY=-1 gives
                // (120, 40).
                double x = f.X + Math.Cos(r) * signX * f.Width / 2d - Math.Sin(r) * signY * f.Height / 2d;
                double y = f.Y + Math.Sin(r) * signX * f.Width / 2d + Math.Cos(r) * signY * f.Height / 2d;
                System.Windows.Controls.Border handle = new System.Windows.Controls.Border
                {
                    Width = 12 / _zoom, Height = 12 / _zoom, CornerRadius = new System.Windows.CornerRadius(2 / _zoom), Background = System.Windows.Media.Brushes.White,
                    BorderBrush = ModernUi.Brush("#2364E8"), BorderThickness = new System.Windows.Thickness(1.5), Cursor = signX == signY ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW,
                    Tag = f, ToolTip = "Arraste para aumentar ou diminuir. Shift permite deformar."
                };
                System.Windows.Controls.Canvas.SetLeft(handle, x - handle.Width / 2); System.Windows.Controls.Canvas.SetTop(handle, y - handle.Height / 2);
                handle.MouseLeftButtonDown += (sender, e) =>
                {
                    // Pressing a handle calls Remember before any change, keeps a clone of the
                    // field as the fixed reference for ResizeCorner, records which corner was
                    // grabbed, and captures the mouse so MovePointer keeps getting moves.
                    if (_busy) return; Remember(); _resizeStart = CloneField(f); _resizeSignX = signX; _resizeSignY = signY; _resizing = true; _page.CaptureMouse(); e.Handled = true;
                };
                _page.Children.Add(handle);
            }
        }

        /// <summary>
        /// Selects f, plus every layer sharing its non-blank GroupId. The selection is cleared
        /// first only when not appending and f is not already selected, so clicking an
        /// already-selected member keeps a multi-selection for dragging.
        /// </summary>
        private void Select(PersonalizationField f, bool append)
        {
            _loading = true;
            if (!append && !Selected.Contains(f)) _layers.UnselectAll();
            foreach (System.Windows.Controls.ListBoxItem item in _layers.Items)
                if (object.ReferenceEquals(item.Tag, f)) item.IsSelected = true;
            if (!string.IsNullOrWhiteSpace(f.GroupId))
                foreach (System.Windows.Controls.ListBoxItem item in _layers.Items)
                    if (((PersonalizationField)item.Tag).GroupId == f.GroupId) item.IsSelected = true;
            _loading = false; ShowProperties();
        }

        /// <summary>
        /// Starts a move when a drawn field is pressed. Ctrl adds to the selection, a double click
        /// on an unlocked field opens text editing, and a locked field is only selected and
        /// redrawn.
        /// </summary>
        private void BeginDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_busy) return;
            PersonalizationField f = ((System.Windows.FrameworkElement)sender).Tag as PersonalizationField;
            if (f == null) return;
            Select(f, (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0);
            if (e.ClickCount == 2 && !f.Locked)
            {
                BeginTextEdit();
                e.Handled = true;
                return;
            }
            if (f.Locked)
            {
                Redraw();
                e.Handled = true;
                return;
            }
            _start = e.GetPosition(_page);
            _origins.Clear();
            _dragStarted = false;
            // Alt at press time marks a duplicate drag; StartDragMutation makes the copies on the
            // first real move.
            _duplicateDrag = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0;
            // Records where each unlocked selected field started, so moves are worked out from
            // these origins and not added up step by step.
            foreach (PersonalizationField m in Selected.Where(item => !item.Locked)) _origins[m] = new System.Windows.Point(m.X, m.Y);
            _dragging = true; _page.CaptureMouse(); e.Handled = true; Redraw();
        }

        /// <summary>
        /// Handles pointer moves during a drag or resize. The first movement of a drag is ignored
        /// until it passes 4 screen pixels, which keeps a simple click from changing the model.
        /// </summary>
        private void MovePointer(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_dragging && !_resizing) return;
            System.Windows.Point p = e.GetPosition(_page);
            if (_dragging && !_dragStarted)
            {
                // The page distance is multiplied by zoom to get screen pixels: at zoom 0.5, a
                // 6-unit move is 3 pixels and is ignored.
                if ((p - _start).Length * _zoom < 4) return;
                StartDragMutation();
            }
            if (_resizing && Selected.Length == 1)
            {
                ResizeCorner(Selected[0], _resizeStart, p, _resizeSignX, _resizeSignY, (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0);
            }
            else foreach (KeyValuePair<PersonalizationField, System.Windows.Point> item in _origins)
            {
                double x = item.Value.X + p.X - _start.X, y = item.Value.Y + p.Y - _start.Y;
                if (this.Get<System.Windows.Controls.CheckBox>("Guides").IsChecked == true)
                {
                    // With guides on, a centre within 3 units of the page's middle (297.5, 421)
                    // snaps to it, and then within 2 units of any field not being dragged. A later
                    // field can override an earlier snap.
                    if (Math.Abs(x - 297.5) < 3) x = 297.5;
                    if (Math.Abs(y - 421) < 3) y = 421;
                    foreach (PersonalizationField other in _model.Fields.Where(field => !_origins.ContainsKey(field)))
                    {
                        if (Math.Abs(x - other.X) < 2) x = other.X;
                        if (Math.Abs(y - other.Y) < 2) y = other.Y;
                    }
                }
                // The centre is clamped to the page, 0–595 horizontally and 0–842 vertically.
                item.Key.X = (float)Math.Max(0, Math.Min(595, x));
                item.Key.Y = (float)Math.Max(0, Math.Min(842, y));
            }
            MarkEdited(); Redraw();
        }

        /// <summary>
        /// Ends a drag or resize: it clears both flags, releases the capture taken in BeginDrag or
        /// on a handle, and refreshes the panel with the final values.
        /// </summary>
        private void EndDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_dragging && !_resizing) return;
            _dragging = false; _resizing = false; _page.ReleaseMouseCapture(); ShowProperties(); Status("Posição atualizada. Ctrl+Z desfaz o ajuste.");
        }

        /// <summary>
        /// Runs once per drag, on the first move past the threshold: it calls Remember before
        /// anything changes. For a duplicate drag it swaps _origins over to the copies, so the
        /// copies move and the originals stay put, and the copies become the selection.
        /// </summary>
        private void StartDragMutation()
        {
            Remember();
            _dragStarted = true;
            if (!_duplicateDrag) return;
            PersonalizationField[] copies = CopyFields(_origins.Keys.ToArray(), 0);
            _origins.Clear();
            foreach (PersonalizationField copy in copies) _origins[copy] = new System.Windows.Point(copy.X, copy.Y);
            RefreshLayers(copies);
        }

        /// <summary>
        /// Every edit marks the model dirty and clears the approval box, so the art must be
        /// approved again after any change.
        /// </summary>
        private void MarkEdited()
        {
            _dirty = true;
            this.Get<System.Windows.Controls.CheckBox>("Approval").IsChecked = false;
        }

        /// <summary>
        /// Loads the first selected field into the property panel. The panel can be edited only
        /// when exactly one unlocked field is selected.
        /// </summary>
        private void ShowProperties()
        {
            if (Selected.Length == 0)
            {
                this.Get<System.Windows.Controls.StackPanel>("Properties").IsEnabled = false;
                ShowUnitMode();
                return;
            }
            this.Get<System.Windows.Controls.StackPanel>("Properties").IsEnabled = Selected.Length == 1 && !Selected[0].Locked;
            PersonalizationField f = Selected[0];
            _loading = true;
            this.Get<System.Windows.Controls.TextBox>("LayerTitle").Text = f.Title;
            // Name, age and unit layers show the current preview values; only free-text layers can
            // be edited here.
            this.Get<System.Windows.Controls.TextBox>("LayerText").Text = f.Kind == "Nome" ? NameValue : f.Kind == "Idade" ? AgeValue : f.Kind == "Unidade" ? UnitValue : f.Text;
            this.Get<System.Windows.Controls.TextBox>("LayerText").IsEnabled = f.Kind == "Texto";
            PersonalizationField[] selectedText = Selected.Where(item => !item.Locked && IsTextField(item)).ToArray();
            // When the selected unlocked text layers use more than one font, both font boxes are
            // left blank rather than showing the first layer's font.
            bool mixedFonts = selectedText.Select(item => item.FontName).Distinct().Count() > 1;
            foreach (string name in new[] { "Font", "QuickFont" })
            {
                if (!this.Get<System.Windows.Controls.ComboBox>(name).Items.Contains(f.FontName)) this.Get<System.Windows.Controls.ComboBox>(name).Items.Add(f.FontName);
                this.Get<System.Windows.Controls.ComboBox>(name).SelectedItem = mixedFonts ? null : f.FontName;
            }
            this.Get<System.Windows.Controls.ComboBox>("QuickFont").ToolTip = mixedFonts ? "Os textos têm fontes diferentes. Escolha uma para aplicar a todos." : "Fonte dos textos selecionados";
            System.Windows.Controls.TextBlock title = this.Get<System.Windows.Controls.WrapPanel>("QuickTools").Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
            if (title != null) title.Text = Selected.Length > 1 ? Selected.Length + " SELECIONADOS" : "EDITAR SELEÇÃO";
            this.Get<System.Windows.Controls.CheckBox>("Bold").IsChecked = f.Bold;
            this.Get<System.Windows.Controls.CheckBox>("Italic").IsChecked = f.Italic;
            // Points become millimetres via 25.4/72; a centre at X=297.5 shows as about 104.95.
            SetNumber("FontSize", f.FontSize); SetNumber("OutlineWidth", f.OutlineWidth); SetNumber("PosX", f.X * 25.4 / 72);
            SetNumber("PosY", f.Y * 25.4 / 72); SetNumber("LayerWidth", f.Width * 25.4 / 72); SetNumber("LayerHeight", f.Height * 25.4 / 72);
            SetNumber("Rotation", f.Rotation); this.Get<System.Windows.Controls.Slider>("Opacity").Value = f.Opacity;
            this.Get<System.Windows.Controls.CheckBox>("Shadow").IsChecked = f.Shadow;
            this.Get<System.Windows.Controls.Button>("FillColor").BorderBrush = ColorBrush(f.FillColor);
            this.Get<System.Windows.Controls.Button>("FillColor").BorderThickness = new System.Windows.Thickness(0,0,0,4);
            this.Get<System.Windows.Controls.Button>("StrokeColor").BorderBrush = ColorBrush(f.OutlineColor);
            this.Get<System.Windows.Controls.Button>("StrokeColor").BorderThickness = new System.Windows.Thickness(0,0,0,4);
            SetNumber("QuickSize", f.FontSize);
            ShowLetterSpacing();
            this.Get<System.Windows.Controls.Button>("QuickFill").BorderBrush = ColorBrush(f.FillColor);
            this.Get<System.Windows.Controls.Button>("QuickFill").BorderThickness = new System.Windows.Thickness(0,0,0,4);
            // Effect index: no shadow gives 1 with an outline and 0 without; a shadow gives 2 with
            // a shadow outline and 3 without.
            this.Get<System.Windows.Controls.ComboBox>("QuickEffect").SelectedIndex = !f.Shadow ? (f.OutlineWidth > 0 ? 1 : 0) : (f.ShadowOutlineWidth > 0 ? 2 : 3);
            this.Get<System.Windows.Controls.Slider>("EffectOffset").Value = Math.Sqrt(f.ShadowX * f.ShadowX + f.ShadowY * f.ShadowY);
            // The shadow offset is shown as a distance and an angle where 0 points up the page and
            // angles run clockwise. Example: (0, -5) gives (-90+450)%360 = 0, and (5, 0) gives 90.
            this.Get<System.Windows.Controls.Slider>("EffectDirection").Value = (Math.Atan2(f.ShadowY, f.ShadowX) * 180 / Math.PI + 450) % 360;
            this.Get<System.Windows.Controls.Slider>("EffectThickness").Value = f.ShadowOutlineWidth;
            this.Get<System.Windows.Controls.Slider>("EffectOpacity").Value = f.ShadowOpacity;
            this.Get<System.Windows.Controls.Button>("ShadowColor").BorderBrush = ColorBrush(f.ShadowColor);
            this.Get<System.Windows.Controls.CheckBox>("Shadow").IsEnabled = f.Kind != "Imagem";
            ShowUnitMode();
            _loading = false;
        }

        private void SetNumber(string key, double value) { this.Get<System.Windows.Controls.TextBox>(key).Text = value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture); }

        /// <summary>
        /// Parses a box in the current culture, then the invariant one, so in a culture whose
        /// decimal separator is a comma both "12,5" and "12.5" give 12.5. Bad text, NaN, infinity
        /// or values outside min..max throw InvalidDataException.
        /// </summary>
        private double Number(string key, double min, double max)
        {
            double value;
            if (!double.TryParse(this.Get<System.Windows.Controls.TextBox>(key).Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)
                && !double.TryParse(this.Get<System.Windows.Controls.TextBox>(key).Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) throw new System.IO.InvalidDataException("Valor inválido em " + key + ".");
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max) throw new System.IO.InvalidDataException("Informe um valor entre " + min + " e " + max + ".");
            return value;
        }

        /// <summary>
        /// Applies the panel to the single selected unlocked field. Every value is parsed and
        /// checked before Remember and before any change, so one bad entry throws and leaves the
        /// field as it was.
        /// </summary>
        private void ApplyProperties()
        {
            if (Selected.Length != 1 || Selected[0].Locked) return;
            // The limits are in millimetres and are turned into points; 210 mm and 297 mm are
            // about 595 and 842 points, the page's size.
            float x = (float)(Number("PosX", 0, 210) * 72 / 25.4), y = (float)(Number("PosY", 0, 297) * 72 / 25.4);
            float width = (float)(Number("LayerWidth", .5, 297) * 72 / 25.4), height = (float)(Number("LayerHeight", .5, 297) * 72 / 25.4);
            float size = (float)Number("FontSize", 1, 300), rotation = (float)Number("Rotation", -360, 360), stroke = (float)Number("OutlineWidth", 0, 20);
            string font = System.Convert.ToString(this.Get<System.Windows.Controls.ComboBox>("Font").SelectedItem).Trim();
            // Creates and at once disposes the drawing font for the chosen name, so any exception
            // it raises stops the apply before the field changes.
            if (!string.IsNullOrWhiteSpace(font)) using (StudioFonts.DrawingFont(font)) { }
            if (Selected[0].Kind == "Texto" && string.IsNullOrWhiteSpace(this.Get<System.Windows.Controls.TextBox>("LayerText").Text))
                throw new System.IO.InvalidDataException("Preencha o texto da camada.");
            Remember();
            PersonalizationField f = Selected[0];
            f.Title = this.Get<System.Windows.Controls.TextBox>("LayerTitle").Text.Trim();
            f.Text = this.Get<System.Windows.Controls.TextBox>("LayerText").Text;
            f.X = x; f.Y = y; f.Width = width; f.Height = height; f.FontSize = size; f.Rotation = rotation; f.OutlineWidth = stroke;
            if (!string.IsNullOrWhiteSpace(font)) f.FontName = font;
            f.Bold = this.Get<System.Windows.Controls.CheckBox>("Bold").IsChecked == true;
            f.Italic = this.Get<System.Windows.Controls.CheckBox>("Italic").IsChecked == true;
            f.Opacity = (float)this.Get<System.Windows.Controls.Slider>("Opacity").Value;
            f.Shadow = this.Get<System.Windows.Controls.CheckBox>("Shadow").IsChecked == true;
            MarkEdited(); RefreshLayers(new[] { f }); Status("Propriedades aplicadas ao modelo.");
        }

        /// <summary>
        /// Adds a new layer of the given kind with default text, size and colours, and selects it.
        /// The rotation of -90 cancels the 90° turn UpdateZoom gives the page, so a new layer reads
        /// level on screen.
        /// </summary>
        private void Add(string kind)
        {
            Remember();
            PersonalizationField f = new PersonalizationField
            {
                Title = kind + " " + (_model.Fields.Count + 1), Kind = kind, Text = "Parabéns!",
                X = 285, Y = 420, Width = 160, Height = 45, FontSize = 30, Rotation = -90,
                FillColor = System.Drawing.Color.FromArgb(35, 100, 232).ToArgb(), OutlineColor = System.Drawing.Color.White.ToArgb()
            };
            // Rectangles and ellipses start as a 90×90 square instead of the 160×45 text box.
            if (kind == "Retângulo" || kind == "Elipse") { f.Width = 90; f.Height = 90; }
            _model.Fields.Add(f); MarkEdited(); RefreshLayers(new[] { f });
        }

        /// <summary>
        /// Adds an image layer from a chosen file. The image is opened only to read its
        /// proportions: the height is 100 × height / width, so an 800×600 picture becomes 100×75.
        /// Remember runs only after the file has loaded, so a failed load records nothing.
        /// </summary>
        private void AddImage()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", Title = "Adicionar uma imagem à arte" };
            if (dialog.ShowDialog(this) != true) return;
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(dialog.FileName))
            {
                Remember();
                PersonalizationField f = new PersonalizationField { Kind = "Imagem", Title = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName), ImagePath = dialog.FileName, X = 280, Y = 420, Width = 100, Height = 100f * image.Height / image.Width, Rotation = -90 };
                _model.Fields.Add(f); MarkEdited(); RefreshLayers(new[] { f });
            }
        }
    }
}
