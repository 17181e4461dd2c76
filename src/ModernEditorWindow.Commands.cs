/*
 * Editing commands for the template editor: duplicating, deleting, grouping, reordering, aligning,
 * recoloring, resizing and restyling the selected fields, inline text editing, keyboard shortcuts,
 * and saving the model with its assets. Most edits follow one pattern: Remember pushes an XML
 * snapshot of _model onto the undo stack, the fields are changed, then MarkEdited and
 * RefreshLayers or Redraw update the view. Undo and Redo swap snapshots between two stacks and
 * rebuild _model through Restore. Locked fields are skipped by almost every command, and sizes are
 * clamped to 1–300 font points and a 595×842 box.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;

namespace VeltaTra {
    internal sealed partial class ModernEditorWindow : Window {
        /// <summary>
        /// Does nothing when every selected field is locked. Copies are placed 6 units right and
        /// down from their originals.
        /// </summary>
        void Duplicate() {
            if (!Selected.Any(f => !f.Locked)) return;
            Remember();
            PersonalizationField[] fields = CopyFields(Selected.Where(f => !f.Locked).ToArray(), 6);
            MarkEdited(); RefreshLayers(fields);
        }

        /// <summary>
        /// Each original GroupId or AgeUnitLink maps to one fresh id, so copies stay linked to each
        /// other but not to the originals. For example, two fields in group "a" both get the same
        /// new id, not two different ones. Copies are appended to _model.Fields.
        /// </summary>
        PersonalizationField[] CopyFields(PersonalizationField[] fields, float offset) {
            var groups = new Dictionary<string, string>(); var unitLinks = new Dictionary<string, string>(); var newFields = new List<PersonalizationField>();
            foreach (var f in fields) {
                var c = CloneField(f); c.Title += " · cópia"; c.X += offset; c.Y += offset;
                if (!string.IsNullOrEmpty(f.GroupId)) { if (!groups.ContainsKey(f.GroupId)) groups[f.GroupId] = Guid.NewGuid().ToString("N"); c.GroupId = groups[f.GroupId]; }
                if (!string.IsNullOrEmpty(f.AgeUnitLink)) { if (!unitLinks.ContainsKey(f.AgeUnitLink)) unitLinks[f.AgeUnitLink] = Guid.NewGuid().ToString("N"); c.AgeUnitLink = unitLinks[f.AgeUnitLink]; }
                _model.Fields.Add(c); newFields.Add(c);
            }
            return newFields.ToArray();
        }
        /// <summary>
        /// Only unlocked fields are removed, and a snapshot is taken only if at least one is left
        /// to delete.
        /// </summary>
        void Delete() {
            var fields = Selected.Where(f => !f.Locked).ToArray();
            if (fields.Length == 0) return;
            Remember(); foreach(var f in fields) _model.Fields.Remove(f);
            MarkEdited(); RefreshLayers(null);
        }

        /// <summary>
        /// Shared wrapper for in-place edits: one undo entry per call, then redraw. Locked fields
        /// are skipped unless includeLocked is true. The selection is captured before the change so
        /// the same fields are passed to RefreshLayers.
        /// </summary>
        void Mutate(Action<PersonalizationField> change, bool includeLocked) {
            if (Selected.Length == 0) return;
            Remember();
            var selected = Selected;
            foreach (var f in selected) if (includeLocked || !f.Locked) change(f);
            MarkEdited(); RefreshLayers(selected);
        }

        /// <summary>
        /// One fresh id is shared by every unlocked selected field; fewer than two selected fields
        /// is a no-op.
        /// </summary>
        void Group() { if (Selected.Length < 2) return; string group = Guid.NewGuid().ToString("N"); Mutate(f => f.GroupId = group, false); }

        /// <summary>
        /// Moving up raises a field's list index by one, and when moving up the selection is walked
        /// in reverse. A field already at either end of the list stays where it is because the new
        /// index is out of range.
        /// </summary>
        void Reorder(bool up) {
            var selected = Selected; if (selected.Length == 0) return;
            Remember(); var ordered = up ? selected.Reverse() : selected;
            foreach (var f in ordered) {
                int old = _model.Fields.IndexOf(f), now = old + (up ? 1 : -1);
                if (now >= 0 && now < _model.Fields.Count) { _model.Fields.RemoveAt(old); _model.Fields.Insert(now, f); }
            }
            MarkEdited(); RefreshLayers(selected);
        }
        /// <summary>
        /// The target coordinate is the mean over all selected fields, locked ones included, but
        /// Mutate moves only the unlocked ones.
        /// </summary>
        void Align(bool horizontal) {
            if (Selected.Length < 2) { Status("Selecione duas ou mais camadas com Ctrl para alinhar."); return; }
            double value = horizontal ? Selected.Average(f => f.X) : Selected.Average(f => f.Y);
            Mutate(f => { if (horizontal) f.X = (float)value; else f.Y = (float)value; }, false);
        }

        /// <summary>
        /// The picker starts from the first selected field's color, and a locked first field
        /// cancels the command. Setting an outline color also gives a zero-width outline a width of
        /// 1.5 so that the color shows.
        /// </summary>
        void ChangeColor(bool stroke) {
            if (Selected.Length == 0 || Selected[0].Locked) return;
            int? picked = ModernUi.PickColor(this, stroke ? Selected[0].OutlineColor : Selected[0].FillColor, stroke ? "Cor do contorno" : "Cor do texto / forma", () => StartEyedropper(stroke ? "outline" : "fill"));
            if (picked == null) return;
            Mutate(f => { if (stroke) { f.OutlineColor = picked.Value; if (f.OutlineWidth == 0) f.OutlineWidth = 1.5f; } else f.FillColor = picked.Value; }, false);
        }

        /// <summary>
        /// Picking a color also switches the offset layer on for every unlocked selected field.
        /// </summary>
        void ChangeShadowColor() {
            if (Selected.Length == 0) return;
            int? picked = ModernUi.PickColor(this, Selected[0].ShadowColor, "Cor da camada deslocada", () => StartEyedropper("shadow"));
            if (picked != null) Mutate(f => { f.ShadowColor = picked.Value; f.Shadow = true; }, false);
        }

        /// <summary>
        /// Scales font and box by the same factor, clamped to 1–300 font and a 4–595 by 4–842 box.
        /// For example, a factor of 1.1 turns a 20-point field that is 100 wide into 22 points and
        /// 110 wide.
        /// </summary>
        void ResizeText(double factor) {
            Mutate(f => { f.FontSize = (float)Math.Max(1, Math.Min(300, f.FontSize * factor)); f.Width = (float)Math.Max(4, Math.Min(595, f.Width * factor)); f.Height = (float)Math.Max(4, Math.Min(842, f.Height * factor)); }, false);
        }

        /// <summary>
        /// Returns early when every unlocked text field already has the size, so no empty undo
        /// entry is recorded. The box scales with the font: going from 12 to 18 gives a factor of
        /// 1.5, so a width of 100 becomes 150. Non-text fields are left alone.
        /// </summary>
        void ApplyQuickSize() {
            if (_loading || _busy || Selected.Length == 0) return;
            double size;
            if (!double.TryParse(this.Get<TextBox>("QuickSize").Text, out size) || size < 1 || size > 300) { Status("Informe um tamanho de fonte entre 1 e 300."); return; }
            if (Selected.Where(f => !f.Locked && IsTextField(f)).All(f => Math.Abs(size - f.FontSize) < .01)) return;
            Mutate(f => { if (!IsTextField(f)) return; double factor = size / Math.Max(1, f.FontSize); f.FontSize = (float)size; f.Width = (float)Math.Max(4, Math.Min(595, f.Width * factor)); f.Height = (float)Math.Max(4, Math.Min(842, f.Height * factor)); }, false);
        }

        /// <summary>
        /// The combo item is converted to a string and trimmed; nothing happens if it is blank or
        /// every unlocked text field already uses it.
        /// </summary>
        void ApplySelectedFont(string control) {
            if (_loading || _busy || Selected.Length == 0) return;
            string font = Convert.ToString(this.Get<ComboBox>(control).SelectedItem).Trim();
            var texts = Selected.Where(f => !f.Locked && IsTextField(f)).ToArray();
            if (string.IsNullOrWhiteSpace(font) || texts.Length == 0 || texts.All(f => f.FontName == font)) return;
            // Building and disposing a drawing font first means a font that cannot load throws
            // before any field changes. Any open inline editor is committed before the snapshot so
            // its text is not lost.
            try { using (var ignored = StudioFonts.DrawingFont(font)) {} if (_inlineEditor != null) _finishInlineEdit(true); Mutate(f => { if (IsTextField(f)) f.FontName = font; }, false); Status("Fonte " + font + " aplicada a " + texts.Length + " texto(s). Ctrl+Z desfaz a troca."); }
            catch (Exception exception) { Status("Não foi possível aplicar a fonte: " + exception.Message); }
        }

        /// <summary>
        /// Text kinds are the four literal kind names here; "Imagem" and any other kind count as
        /// non-text.
        /// </summary>
        static bool IsTextField(PersonalizationField f) { return f.Kind == "Nome" || f.Kind == "Idade" || f.Kind == "Unidade" || f.Kind == "Texto"; }

        /// <summary>
        /// The combo index chooses the style: 0 clears outline and offset layer, 1 keeps an outline
        /// at least 1.5 wide, 2 adds an offset layer with outline width 3, and 3 adds an offset
        /// layer at 55 opacity. Indexes 2 and 3 also reset the offset to (3, -3). Image fields are
        /// skipped.
        /// </summary>
        void ApplyQuickEffect() {
            if (_loading || _busy || Selected.Length == 0) return;
            int effect = this.Get<ComboBox>("QuickEffect").SelectedIndex;
            Mutate(f => {
                if (f.Kind == "Imagem") return;
                f.Shadow = effect >= 2; f.OutlineWidth = effect == 1 ? Math.Max(1.5f, f.OutlineWidth) : 0;
                f.ShadowOutlineWidth = effect == 2 ? 3 : 0; f.ShadowOpacity = effect == 3 ? 55 : 100;
                if (effect >= 2) { f.ShadowX = 3; f.ShadowY = -3; }
            }, false);
        }

        /// <summary>
        /// Applies a slider value to every unlocked selected field as it changes. While
        /// _effectGesture is true no snapshot is pushed, so those updates add no undo entries.
        /// Opacity applies to images too; the other keys skip them.
        /// </summary>
        void UpdateLiveEffects(string key) {
            if (_loading || _busy || Selected.Length == 0) return;
            if (!_effectGesture) Remember();
            float value = (float)this.Get<Slider>(key).Value;
            foreach (var f in Selected.Where(x => !x.Locked)) {
                if (key == "Opacity") f.Opacity = value;
                else if (f.Kind != "Imagem") {
                    if (key == "EffectThickness") { f.ShadowOutlineWidth = value; f.Shadow = true; }
                    if (key == "EffectOpacity") f.ShadowOpacity = value;
                    if (key == "EffectOffset" || key == "EffectDirection") {
                        // The offset is held in polar form: a direction slider replaces the angle
                        // and keeps the current distance, and an offset slider does the reverse. A
                        // direction of 90 gives 0 radians, so the offset points along +X; an
                        // existing offset of (3, -3) keeps its distance of about 4.24.
                        double radians = key == "EffectDirection" ? (value - 90) * Math.PI / 180 : Math.Atan2(f.ShadowY, f.ShadowX);
                        double distance = key == "EffectOffset" ? value : Math.Sqrt(f.ShadowX * f.ShadowX + f.ShadowY * f.ShadowY);
                        f.ShadowX = (float)(Math.Cos(radians) * distance); f.ShadowY = (float)(Math.Sin(radians) * distance); f.Shadow = true;
                    }
                }
            }
            MarkEdited(); Redraw();
        }

        /// <summary>
        /// Resizes a possibly rotated box by one corner while the opposite corner, the anchor,
        /// stays fixed. sx and sy are the dragged corner's signs. The pointer is projected onto the
        /// box's own axes to get sw and sh. Unless free is set, the aspect ratio is kept by
        /// projecting (sw, sh) onto (Width, Height). Example with no rotation, a 100×50 box
        /// centered at (200, 100), sx = sy = 1 and the pointer at (270, 115): the anchor is (150,
        /// 75), sw = 120, sh = 40, factor = 14000/12500 = 1.12, so the box becomes 112×56 centered
        /// at (206, 103).
        /// </summary>
        internal static void ResizeCorner(PersonalizationField target, PersonalizationField start, System.Windows.Point current, int sx, int sy, bool free) {
            double angle = start.Rotation * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
            double ax = start.X - cos * sx * start.Width / 2 + sin * sy * start.Height / 2;
            double ay = start.Y - sin * sx * start.Width / 2 - cos * sy * start.Height / 2;
            double dx = current.X - ax, dy = current.Y - ay;
            double sw = sx * (dx * cos + dy * sin), sh = sy * (-dx * sin + dy * cos);
            double factor = Math.Max(.1, (sw * start.Width + sh * start.Height) / (start.Width * start.Width + start.Height * start.Height));
            // The factor is capped so the box stays within 595×842 and the font within 300, and it
            // never drops below 0.1. Font size and outline width follow the factor even in free
            // mode.
            factor = Math.Min(factor, Math.Min(595f / start.Width, 842f / start.Height)); factor = Math.Min(factor, 300f / Math.Max(1, start.FontSize));
            target.Width = (float)(free ? Math.Max(4, Math.Min(595, sw)) : start.Width * factor); target.Height = (float)(free ? Math.Max(4, Math.Min(842, sh)) : start.Height * factor);
            target.FontSize = (float)Math.Max(1, start.FontSize * factor); target.OutlineWidth = (float)(start.OutlineWidth * factor);
            target.X = (float)(ax + cos * sx * target.Width / 2 - sin * sy * target.Height / 2);
            target.Y = (float)(ay + sin * sx * target.Width / 2 + cos * sy * target.Height / 2);
        }

        /// <summary>
        /// Opens a rotated TextBox over the field's center for typing in place. Name and age fields
        /// show and write the sample values, not the field's own Text.
        /// </summary>
        void BeginTextEdit() {
            if (Selected.Length != 1 || Selected[0].Locked || _inlineEditor != null) return;
            var f = Selected[0];
            if (f.Kind != "Texto" && f.Kind != "Nome" && f.Kind != "Idade") { Status("Selecione uma camada de nome, idade ou texto para editar."); return; }
            var editor = new TextBox { Text = (f.Kind == "Nome" ? NameValue : (f.Kind == "Idade" ? AgeValue : f.Text)), Width = Math.Max(80, f.Width), Height = Math.Max(35, f.Height), FontFamily = StudioFonts.WpfFont(f.FontName), FontSize = Math.Max(12, f.FontSize * .75), FontWeight = f.Bold ? FontWeights.Bold : FontWeights.Normal, Padding = new Thickness(3), Margin = new Thickness(0), TextAlignment = TextAlignment.Center, Background = Brushes.White, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(f.Rotation) };
            _inlineEditor = editor; Canvas.SetLeft(editor, f.X - editor.Width / 2); Canvas.SetTop(editor, f.Y - editor.Height / 2); _page.Children.Add(editor);
            // Clearing _inlineEditor first makes finish run once: the focus loss that follows
            // Enter or Escape finds it null and returns. A blank result is discarded with no undo
            // entry.
            Action<bool> finish = accept => {
                if (_inlineEditor == null) return;
                string value = editor.Text.Trim(); _inlineEditor = null; _finishInlineEdit = null;
                // A name or age edit writes into the CustomerName or CustomerAge input box; other
                // kinds store the text on the field.
                if (accept && !string.IsNullOrWhiteSpace(value)) { Remember(); if (f.Kind == "Nome") this.Get<TextBox>("CustomerName").Text = value; else if (f.Kind == "Idade") this.Get<TextBox>("CustomerAge").Text = value; else f.Text = value; MarkEdited(); }
                ShowProperties(); Redraw();
            };
            _finishInlineEdit = finish;
            editor.KeyDown += (sender, e) => { if (e.Key == Key.Return) { finish(true); e.Handled = true; } else if (e.Key == Key.Escape) { finish(false); e.Handled = true; } };
            editor.LostKeyboardFocus += (sender, e) => finish(true);
            editor.Focus(); editor.SelectAll(); Status("Digite diretamente na arte. Enter confirma; Esc cancela.");
        }

        /// <summary>
        /// Copies the current sample name, age and unit into the model before serializing, so undo
        /// restores them too. Saving calls this only for that side effect.
        /// </summary>
        string Snapshot() {
            _model.PreviewName = NameValue; _model.PreviewAge = AgeValue; _model.PreviewUnit = UnitValue;
            using (var writer = new StringWriter()) { new XmlSerializer(typeof(PersonalizationTemplate)).Serialize(writer, _model); return writer.ToString(); }
        }
        void Remember() {
            _undo.Push(Snapshot()); _redo.Clear();
            // History is capped at 80 entries. Taking 80 from the stack yields the newest first;
            // reversing them before pushing back rebuilds the same order without the oldest entry.
            // With 81 entries, only the oldest is dropped.
            if (_undo.Count > 80) { var kept = _undo.Take(80).Reverse().ToArray(); _undo.Clear(); foreach (var item in kept) _undo.Push(item); }
            UpdateButtons();
        }
        /// <summary>
        /// Replaces _model with a newly deserialized instance, so any reference to a field of the
        /// old model no longer belongs to the model. The background is reloaded only when the base
        /// PDF path differs.
        /// </summary>
        void Restore(string xml) {
            string oldBase = _model.BasePdf;
            using (var reader = new StringReader(xml)) _model = (PersonalizationTemplate)new XmlSerializer(typeof(PersonalizationTemplate)).Deserialize(reader);
            SetSampleInputs(); MarkEdited(); RefreshLayers(null);
            if (oldBase != _model.BasePdf) LoadBackground();
            EnsureGuideLoaded();
        }
        /// <summary>
        /// The current state goes onto the opposite stack before restoring, so Undo and Redo can
        /// alternate any number of times.
        /// </summary>
        void Undo() { if (_undo.Count == 0) return; _redo.Push(Snapshot()); Restore(_undo.Pop()); }
        void Redo() { if (_redo.Count == 0) return; _undo.Push(Snapshot()); Restore(_redo.Pop()); }

        /// <summary>
        /// A deep copy made by an XML round trip, so only members that XmlSerializer writes are
        /// copied.
        /// </summary>
        static PersonalizationField CloneField(PersonalizationField f) {
            using (var stream = new MemoryStream()) {
                var serializer = new XmlSerializer(typeof(PersonalizationField));
                serializer.Serialize(stream, f); stream.Position = 0;
                return (PersonalizationField)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Ctrl+S is handled before the focus check so it works while typing. It first commits a
        /// pending inline edit and the quick size and letter-spacing boxes. Other shortcuts are
        /// ignored while a TextBox or ComboBox has focus. Ctrl+Shift+G clears grouping, Ctrl+1 fits
        /// the page, and the arrow keys nudge by 5 with Shift or 0.5 without it.
        /// </summary>
        void KeyAction(object sender, KeyEventArgs e) {
            if (_busy) return;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.S) { if (_finishInlineEdit != null) _finishInlineEdit(true); ApplyQuickSize(); ApplyLetterSpacing(); SaveModelInternal((Keyboard.Modifiers & ModifierKeys.Shift) != 0); e.Handled = true; return; }
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox) return;
            bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0, shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (control && e.Key == Key.G) { if (shift) Mutate(f => f.GroupId = "", false); else Group(); e.Handled = true; return; }
            if (control && e.Key == Key.A) { if (shift) _layers.UnselectAll(); else _layers.SelectAll(); e.Handled = true; return; }
            if (control && e.Key == Key.D1) { _fit = true; FitPage(); e.Handled = true; return; }
            if (control && e.Key == Key.O) { OpenModel(); e.Handled = true; return; }
            if (control) { if (shift && e.Key == Key.S) { SaveModelInternal(true); e.Handled = true; return; } }
            if (control && e.Key == Key.Z) { if (shift) Redo(); else Undo(); e.Handled = true; return; }
            if (control && e.Key == Key.Y) { Redo(); e.Handled = true; return; }
            if (control && e.Key == Key.D) { Duplicate(); e.Handled = true; return; }
            if (control && e.Key == Key.S) { SaveModel(); e.Handled = true; return; }
            if (e.Key == Key.Delete) { Delete(); e.Handled = true; return; }
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down) {
                float step = ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) ? 5 : .5f;
                Mutate(f => { if (e.Key == Key.Left) f.Y += step; if (e.Key == Key.Right) f.Y -= step; if (e.Key == Key.Up) f.X -= step; if (e.Key == Key.Down) f.X += step; }, false); e.Handled = true;
            }
        }

        void SaveModel() { SaveModelInternal(false); }
        /// <summary>
        /// A save dialog appears when saveAs is set or the current path has no file; cancelling
        /// returns false without changes.
        /// </summary>
        bool SaveModelInternal(bool saveAs = false) {
            string target = _modelPath;
            if (saveAs || !File.Exists(target)) {
                var dialog = new SaveFileDialog { Title = "Salvar modelo como", Filter = "Modelo editável (*.xml)|*.xml", FileName = Path.GetFileName(_modelPath), InitialDirectory = Directory.Exists(Path.GetDirectoryName(_modelPath)) ? Path.GetDirectoryName(_modelPath) : AppDomain.CurrentDomain.BaseDirectory };
                if (dialog.ShowDialog(this) != true) return false;
                target = dialog.FileName;
            }
            try {
                // Assets are copied into a "<name>-arquivos" folder next to the model, and the
                // model's paths are rewritten to point there. Image files get a new random name on
                // every save.
                Snapshot(); var folder = Path.Combine(Path.GetDirectoryName(target), Path.GetFileNameWithoutExtension(target) + "-arquivos"); Directory.CreateDirectory(folder);
                _model.BasePdf = CopyAsset(_model.BasePdf, folder, "base.pdf");
                if (!string.IsNullOrWhiteSpace(_model.CutGuidePath))
                    _model.CutGuidePath = CopyAsset(_model.CutGuidePath, folder, "molde" + Path.GetExtension(_model.CutGuidePath));
                foreach (var f in _model.Fields.Where(f => f.Kind == "Imagem")) f.ImagePath = CopyAsset(f.ImagePath, folder, Guid.NewGuid().ToString("N") + Path.GetExtension(f.ImagePath));
                // _modelPath and the saved flags change only after the write succeeds; an
                // exception leaves _dirty as it was and shows the message.
                _model.Save(target); _modelPath = target; ModelSavedInSession = true;
                CutGuideDefaults.Save(_model, _store, _productType);
                _dirty = false; Status("Modelo salvo: posição, fonte, tamanho, cor e molde serão reutilizados. Mantenha a pasta de arquivos junto do modelo."); return true;
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Não foi possível salvar"); return false; }
        }
        /// <summary>
        /// Overwrites any existing target, but skips the copy when source and target are the same
        /// file by a case-insensitive full-path comparison. Either way it returns the target path.
        /// </summary>
        static string CopyAsset(string source, string folder, string fileName) {
            string target = Path.Combine(folder, fileName);
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) File.Copy(source, target, true);
            return target;
        }

        /// <summary>
        /// Keeps controls in line with _busy, history depth and selection. The property panel needs
        /// exactly one unlocked field; the quick tools need at least one.
        /// </summary>
        void UpdateButtons() {
            ShowUnitMode();
            this.Get<Button>("Undo").IsEnabled = !_busy && _undo.Count > 0; this.Get<Button>("Redo").IsEnabled = !_busy && _redo.Count > 0;
            this.Get<Button>("Export").IsEnabled = !_busy && _baseImage != null; this.Get<Button>("Print").IsEnabled = false;
            this.Get<StackPanel>("Properties").IsEnabled = !_busy && Selected.Length == 1 && !Selected[0].Locked;
            this.Get<WrapPanel>("QuickTools").IsEnabled = !_busy;
            bool selection = !_busy && Selected.Any(f => !f.Locked);
            foreach (string id in new[] { "QuickEdit", "QuickFont", "QuickSize", "QuickFill", "QuickOutline", "QuickEffect", "SizeUp", "SizeDown" }) this.Get<System.Windows.UIElement>(id).IsEnabled = selection;
        }

        /// <summary>
        /// Self-check of the history: moves the first field 4 units, undoes, then redoes. It
        /// re-reads _model.Fields.First() after each step because Restore replaces the model. It
        /// needs at least one field, because First throws on an empty list.
        /// </summary>
        internal bool QaHistory() {
            var field = _model.Fields.First();
            Select(field, false);
            float originalX = field.X;
            Remember();
            field.X += 4;
            Undo();
            bool undone = Math.Abs(_model.Fields.First().X - originalX) < .01;
            Redo();
            bool redone = Math.Abs(_model.Fields.First().X - originalX - 4) < .01;
            _dirty = false;
            return undone && redone;
        }
    }
}
