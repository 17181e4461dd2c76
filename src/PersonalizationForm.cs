/*
 * A Windows Forms editor where a user enters a name, age and unit, places the text fields of a
 * personalization template over a base PDF, and then exports or prints the result. Edits in the
 * right-hand editor are written straight into the selected PersonalizationField of the shared
 * _template. Changes to the name, age, unit or a field go through QueuePreview, which clears
 * approval and restarts a 600 ms timer so that RefreshPreview renders a temporary PDF as a rotated
 * thumbnail. Export and print stay disabled until the approval box sets _verified and ValidInput
 * passes. Printing makes a fresh PDF, sends it on a worker thread while _busy blocks previews and
 * closing, then records history.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VeltaTra
{
    public sealed class PersonalizationForm : Form
    {
        /// <summary>
        /// Not readonly because LoadTemplate replaces it; field edits change its
        /// PersonalizationField objects in place, so unsaved edits live only here until
        /// SaveTemplate.
        /// </summary>
        private PersonalizationTemplate _template;
        private readonly TextBox _name;
        private readonly TextBox _age;
        private readonly TextBox _sku;
        private readonly ComboBox _unit;
        private readonly ComboBox _fields;
        private readonly ComboBox _fonts;
        private readonly ComboBox _printers;
        private readonly NumericUpDown _x;
        private readonly NumericUpDown _y;
        private readonly NumericUpDown _width;
        private readonly NumericUpDown _height;
        private readonly NumericUpDown _size;
        private readonly NumericUpDown _rotation;
        private readonly NumericUpDown _outline;
        private readonly NumericUpDown _copies;
        private readonly CheckBox _bold;
        private readonly CheckBox _approval;
        private readonly PictureBox _preview;
        private readonly Label _status;
        private readonly Button _fillButton;
        private readonly Button _outlineButton;
        private readonly Button _export;
        private readonly Button _print;
        private readonly Timer _refreshTimer;
        private readonly string _templatePath;
        private readonly string _tempFolder;
        private readonly string _store;
        /// <summary>
        /// True while ShowField copies a field into the controls, so the ValueChanged handlers it
        /// triggers do not write half-copied values back into the field.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True from print confirmation until the send finishes; it disables both buttons, defers
        /// previews and cancels closing.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Follows the approval checkbox and is cleared by every edit, so export and print need a
        /// fresh confirmation after any change.
        /// </summary>
        private bool _verified;
        /// <summary>
        /// Template-space point where the current drag began, or null when no drag is active;
        /// _dragX and _dragY keep the field's position at that moment so mouse moves apply as
        /// offsets.
        /// </summary>
        private PointF? _dragStart;
        private float _dragX;
        private float _dragY;
        /// <summary>
        /// Colours of the selected field, kept here because the colour buttons show them and
        /// FieldChanged writes them back.
        /// </summary>
        private Color _fill;
        private Color _stroke;

        /// <summary>
        /// The store name is only used in the print history record; a blank sku argument falls back
        /// to the template's own SKU in the text box.
        /// </summary>
        public PersonalizationForm(string store, string sku, string templatePath)
        {
            _store = store ?? "";
            _templatePath = templatePath;
            // Each form instance gets its own GUID-named temp subfolder, so preview and print PDFs
            // from two open forms do not overwrite each other.
            _tempFolder = Path.Combine(Path.GetTempPath(), "LotePrintIntegracaoTeste", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_tempFolder);
            // A missing template file is not an error; the form starts from the default template
            // and SaveTemplate later creates the file.
            _template = File.Exists(_templatePath)
                ? PersonalizationTemplate.Load(_templatePath)
                : PersonalizationTemplate.Default();
            Text = "Caixinha personalizada A4 - LotePrint+Personalizado";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1240, 820);
            MinimumSize = new Size(900, 640);
            Font = new Font("Segoe UI", 9F);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 125, Padding = new Padding(14), BackColor = Color.White, WrapContents = true, AutoScroll = true };
            _name = new TextBox { Width = 220 };
            _age = new TextBox { Width = 65, MaxLength = 3 };
            _unit = new ComboBox { Width = 95, DropDownStyle = ComboBoxStyle.DropDownList };
            _unit.Items.AddRange(new object[] { "ano", "anos", "mês", "meses" });
            // Index 1 makes "anos" the default unit.
            _unit.SelectedIndex = 1;
            _copies = new NumericUpDown { Width = 90, Minimum = 1, Maximum = 100000, Value = 1 };
            _sku = new TextBox { Width = 230, Text = string.IsNullOrWhiteSpace(sku) ? _template.Sku : sku };
            AddInput(top, "Nome", _name);
            AddInput(top, "Idade", _age);
            AddInput(top, "Unidade", _unit);
            AddInput(top, "Caixinhas", _copies);
            AddInput(top, "SKU / produto", _sku);
            var basePdf = new Button { Text = "Escolher PDF base...", AutoSize = true };
            basePdf.Click += ChooseBase;
            var load = new Button { Text = "Abrir configuração...", AutoSize = true };
            load.Click += LoadTemplate;
            var save = new Button { Text = "Salvar configuração", AutoSize = true };
            save.Click += SaveTemplate;
            top.Controls.AddRange(new Control[] { basePdf, load, save });

            var split = new SplitContainer { Dock = DockStyle.Fill };
            var designer = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(231, 239, 247) };
            var previewBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8) };
            var refresh = new Button { Text = "Atualizar prévia", AutoSize = true };
            refresh.Click += (s, e) => RefreshPreview();
            var zoom = new CheckBox { Text = "Ver em tamanho maior (rolagem)", AutoSize = true };
            var previewHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // In Zoom mode the image is letterboxed inside the box; PreviewPoint undoes that
            // scaling and offset to map mouse positions.
            _preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            previewHost.Controls.Add(_preview);
            _preview.MouseDown += StartDrag;
            _preview.MouseMove += DragField;
            // Releasing the mouse ends the drag and releases capture; the queued refresh then
            // shows the final position.
            _preview.MouseUp += (s, e) => { _dragStart = null; _preview.Capture = false; QueuePreview(); };
            // In AutoSize mode the picture box grows to the image size and the host panel scrolls;
            // PreviewPoint then uses a scale of 1.
            zoom.CheckedChanged += (s, e) =>
            {
                _preview.Dock = zoom.Checked ? DockStyle.None : DockStyle.Fill;
                _preview.SizeMode = zoom.Checked ? PictureBoxSizeMode.AutoSize : PictureBoxSizeMode.Zoom;
            };
            previewBar.Controls.AddRange(new Control[] { refresh, zoom });
            designer.Controls.Add(previewHost);
            designer.Controls.Add(previewBar);
            split.Panel1.Controls.Add(designer);

            var editor = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(12), BackColor = Color.White };
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _fields = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            _fonts = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            using (var installedFonts = new System.Drawing.Text.InstalledFontCollection())
            {
                foreach (var family in installedFonts.Families.OrderBy(f => f.Name)) _fonts.Items.Add(family.Name);
            }
            // Position inputs allow -1000 to 2000 with one decimal and 0.5 steps, so a field can
            // be placed partly off the page; rotation uses whole degrees.
            _x = Number(-1000, 2000, 1); _y = Number(-1000, 2000, 1);
            _width = Number(1, 2000, 1); _height = Number(1, 2000, 1);
            _size = Number(1, 250, 1); _rotation = Number(-360, 360, 0); _outline = Number(0, 15, 1);
            _bold = new CheckBox { Text = "Negrito", AutoSize = true };
            _fillButton = new Button { Text = "Cor do texto", AutoSize = true };
            _outlineButton = new Button { Text = "Cor do contorno", AutoSize = true };
            _fillButton.Click += (s, e) => ChooseColor(false);
            _outlineButton.Click += (s, e) => ChooseColor(true);
            AddRow(editor, "Campo", _fields);
            AddRow(editor, "Fonte", _fonts);
            AddRow(editor, "Estilo", _bold);
            AddRow(editor, "Centro X (pt)", _x);
            AddRow(editor, "Centro Y (pt)", _y);
            AddRow(editor, "Largura máx.", _width);
            AddRow(editor, "Altura máx.", _height);
            AddRow(editor, "Tamanho fonte", _size);
            AddRow(editor, "Rotação (graus)", _rotation);
            AddRow(editor, "Contorno (pt)", _outline);
            AddRow(editor, "Texto", _fillButton);
            AddRow(editor, "Contorno", _outlineButton);
            var help = new Label { Text = "Selecione um campo e arraste na prévia para mudar sua posição. Textos compridos diminuem para caber no espaço configurado. A prévia está girada para facilitar a leitura; o PDF continua A4 no tamanho original.", AutoSize = true, MaximumSize = new Size(310, 0) };
            // The help label goes into the next free row across both columns; RowCount is raised
            // by hand because AddRow is not used here.
            editor.Controls.Add(help, 0, editor.RowCount);
            editor.SetColumnSpan(help, 2);
            editor.RowCount += 1;
            split.Panel2.Controls.Add(editor);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 102, Padding = new Padding(12), BackColor = Color.White, AutoScroll = true };
            _approval = new CheckBox { Text = "Conferi nome, idade e posição na prévia", AutoSize = true, Margin = new Padding(5, 10, 14, 5) };
            _approval.CheckedChanged += (s, e) => { _verified = _approval.Checked; UpdateButtons(); };
            _export = new Button { Text = "Gerar PDF personalizado", AutoSize = true };
            _export.Click += Export;
            _printers = new ComboBox { Width = 210, DropDownStyle = ComboBoxStyle.DropDownList };
            // With no printers installed SelectedIndex stays -1, and UpdateButtons keeps printing
            // disabled.
            foreach (var printer in PrinterService.GetInstalledPrinters()) _printers.Items.Add(printer.Name);
            if (_printers.Items.Count > 0) _printers.SelectedIndex = 0;
            var options = new Button { Text = "Preferências", AutoSize = true };
            options.Click += (s, e) => { if (_printers.SelectedIndex >= 0) PrinterService.OpenPrintingPreferences(_printers.Text); };
            _print = new Button { Text = "Imprimir personalizado", AutoSize = true };
            _print.Click += Print;
            _status = new Label { AutoSize = true, MaximumSize = new Size(1150, 0), Text = "Preencha nome e idade para ver a prévia." };
            bottom.Controls.AddRange(new Control[] { _approval, _export, _printers, options, _print, _status });

            // The fill-docked split is added first so the top and bottom panels are docked before
            // it and it takes only the space they leave.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(top);

            // Debounce: every QueuePreview restarts this timer, so continuous typing renders once,
            // 600 ms after the last change; the tick stops the timer so it fires only once.
            _refreshTimer = new Timer { Interval = 600 };
            _refreshTimer.Tick += (s, e) => { _refreshTimer.Stop(); RefreshPreview(); };
            // Unticking approval fires its CheckedChanged handler, which clears _verified and
            // refreshes the buttons.
            _name.TextChanged += (s, e) => { _approval.Checked = false; QueuePreview(); };
            _age.TextChanged += (s, e) => { _approval.Checked = false; QueuePreview(); };
            _unit.SelectedIndexChanged += (s, e) => { _approval.Checked = false; QueuePreview(); };
            _fields.SelectedIndexChanged += (s, e) => ShowField();
            // The unchecking runs even while ShowField is loading, so just selecting another field
            // with different values also clears approval.
            foreach (var input in new[] { _x, _y, _width, _height, _size, _rotation, _outline })
                input.ValueChanged += (s, e) => { FieldChanged(); _approval.Checked = false; };
            _fonts.SelectedIndexChanged += (s, e) => { FieldChanged(); _approval.Checked = false; };
            _bold.CheckedChanged += (s, e) => { FieldChanged(); _approval.Checked = false; };
            FormClosed += (s, e) => { _refreshTimer.Dispose(); if (_preview.Image != null) _preview.Image.Dispose(); };
            PopulateFields();
            UiStyle.Apply(this);
            AutoScrollMinSize = Size.Empty; AutoScroll = false;
            UiStyle.KeepSplitterResponsive(split, 0.70);
            // _verified starts false, so both action buttons begin disabled.
            UpdateButtons();
        }

        /// <summary>
        /// Decimal inputs step by 0.5 and integer inputs by 1.
        /// </summary>
        private static NumericUpDown Number(int min, int max, int decimals) => new NumericUpDown
        {
            Minimum = min, Maximum = max, DecimalPlaces = decimals,
            Increment = decimals > 0 ? 0.5M : 1, Width = 150
        };

        /// <summary>
        /// Stacks the caption above its input in a small group so the top bar can wrap the pairs as
        /// units.
        /// </summary>
        private static void AddInput(FlowLayoutPanel panel, string label, Control input)
        {
            var group = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
            group.Controls.Add(new Label { Text = label, AutoSize = true });
            group.Controls.Add(input);
            panel.Controls.Add(group);
        }

        private static void AddRow(TableLayoutPanel table, string title, Control control)
        {
            // RowCount++ returns the old count, which becomes the new row's index.
            var row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label { Text = title, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, row);
            control.Margin = new Padding(3, 4, 3, 4);
            table.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Items are the field objects themselves, so SelectedItem is the field to edit; selecting
        /// index 0 fires ShowField for it.
        /// </summary>
        private void PopulateFields()
        {
            _fields.Items.Clear();
            foreach (var field in _template.Fields) _fields.Items.Add(field);
            if (_fields.Items.Count > 0) _fields.SelectedIndex = 0;
        }
        private void ShowField()
        {
            var f = _fields.SelectedItem as PersonalizationField;
            if (f == null) return;
            _loading = true;
            // Stored values are clamped because assigning a NumericUpDown Value outside its range
            // throws; the clamped value is not written back because _loading is set.
            _x.Value = Clamp(_x, f.X); _y.Value = Clamp(_y, f.Y);
            _width.Value = Clamp(_width, f.Width); _height.Value = Clamp(_height, f.Height);
            _size.Value = Clamp(_size, f.FontSize); _rotation.Value = Clamp(_rotation, f.Rotation);
            // A font that is not installed clears the selection, and FieldChanged then keeps the
            // stored font name.
            _outline.Value = Clamp(_outline, f.OutlineWidth); _fonts.SelectedIndex = _fonts.Items.IndexOf(f.FontName);
            _bold.Checked = f.Bold; _fill = Color.FromArgb(f.FillColor); _stroke = Color.FromArgb(f.OutlineColor);
            _fillButton.BackColor = _fill; _outlineButton.BackColor = _stroke;
            _loading = false;
        }
        /// <summary>
        /// Converts the float and limits it to the control's range; for example a stored width of
        /// 2500 shows as 2000.
        /// </summary>
        private static decimal Clamp(NumericUpDown input, float value)
        {
            return Math.Max(input.Minimum, Math.Min(input.Maximum, Convert.ToDecimal(value)));
        }
        /// <summary>
        /// Copies the state of every control back into the selected field, not only the one that
        /// changed, so all inputs must already show that field.
        /// </summary>
        private void FieldChanged()
        {
            if (_loading) return;
            var f = _fields.SelectedItem as PersonalizationField;
            if (f == null) return;
            f.X = (float)_x.Value; f.Y = (float)_y.Value; f.Width = (float)_width.Value; f.Height = (float)_height.Value;
            f.FontSize = (float)_size.Value; f.Rotation = (float)_rotation.Value; f.OutlineWidth = (float)_outline.Value; f.Bold = _bold.Checked;
            if (_fonts.SelectedItem != null) f.FontName = _fonts.Text;
            f.FillColor = _fill.ToArgb(); f.OutlineColor = _stroke.ToArgb();
            _verified = false; QueuePreview();
        }
        /// <summary>
        /// A cancelled dialog leaves both colours unchanged and queues nothing.
        /// </summary>
        private void ChooseColor(bool outline)
        {
            using (var dialog = new ColorDialog { Color = outline ? _stroke : _fill, FullOpen = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (outline) { _stroke = dialog.Color; _outlineButton.BackColor = _stroke; }
                else { _fill = dialog.Color; _fillButton.BackColor = _fill; }
                FieldChanged();
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the full 600 ms interval instead of letting an earlier
        /// countdown finish.
        /// </summary>
        private void QueuePreview()
        {
            _verified = false;
            if (_approval != null) _approval.Checked = false;
            UpdateButtons();
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Maps a mouse position to template points on the 842 by 595 A4 page, undoing the Zoom
        /// letterbox and the clockwise rotation of the preview. Example: client 842x800 and image
        /// 1684x1190 give scale 0.5, drawn size 842x595 and top offset 102.5; a click at (421, 400)
        /// gives display (421, 297.5) and returns template point (297.5, 421).
        /// </summary>
        private PointF PreviewPoint(Point location)
        {
            if (_preview.Image == null) return PointF.Empty;
            var scale = _preview.SizeMode == PictureBoxSizeMode.AutoSize ? 1 : Math.Min(
                (float)_preview.ClientSize.Width / _preview.Image.Width,
                (float)_preview.ClientSize.Height / _preview.Image.Height);
            var left = (_preview.ClientSize.Width - _preview.Image.Width * scale) / 2;
            var top = (_preview.ClientSize.Height - _preview.Image.Height * scale) / 2;
            var displayX = (location.X - left) / (scale * _preview.Image.Width) * 842;
            var displayY = (location.Y - top) / (scale * _preview.Image.Height) * 595;
            return new PointF(displayY, 842 - displayX);
        }

        /// <summary>
        /// Picks the field nearest to the click by squared distance, but only if it lies within 50
        /// points in X and 100 in Y; selecting it runs ShowField before the drag state is recorded.
        /// </summary>
        private void StartDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _preview.Image == null) return;
            var point = PreviewPoint(e.Location);
            var nearest = _template.Fields.OrderBy(f => Math.Pow(f.X - point.X, 2) + Math.Pow(f.Y - point.Y, 2)).FirstOrDefault();
            if (nearest == null || Math.Abs(nearest.X - point.X) > 50 || Math.Abs(nearest.Y - point.Y) > 100) return;
            _fields.SelectedItem = nearest; _dragStart = point; _dragX = nearest.X; _dragY = nearest.Y;
            // Capture keeps mouse moves coming while the pointer leaves the picture box during a
            // drag.
            _preview.Capture = true;
        }

        /// <summary>
        /// Moves the field by the mouse offset from the drag start, so it does not jump to the
        /// cursor: a field at X 300 grabbed at 310 and dragged to 330 moves to 320. Each value
        /// change runs FieldChanged, which queues a preview.
        /// </summary>
        private void DragField(object sender, MouseEventArgs e)
        {
            if (_dragStart == null || e.Button != MouseButtons.Left) return;
            var point = PreviewPoint(e.Location);
            _x.Value = Clamp(_x, _dragX + point.X - _dragStart.Value.X);
            _y.Value = Clamp(_y, _dragY + point.Y - _dragStart.Value.Y);
        }

        /// <summary>
        /// Requires a non-blank name and an age that parses as a whole number from 0 to 150; text
        /// such as "2 anos" in the age box fails.
        /// </summary>
        private bool ValidInput()
        {
            int age;
            return !string.IsNullOrWhiteSpace(_name.Text) && int.TryParse(_age.Text, out age) && age >= 0 && age <= 150;
        }

        private void UpdateButtons()
        {
            _export.Enabled = !_busy && _verified && ValidInput();
            // Printing needs everything export needs plus a selected printer.
            _print.Enabled = _export.Enabled && _printers.SelectedIndex >= 0;
        }

        /// <summary>
        /// Renders the preview PDF to the same temp path each time, then rotates the thumbnail 90
        /// degrees clockwise for easier reading.
        /// </summary>
        private void RefreshPreview()
        {
            // No preview is rendered while a print job is being sent; the refresh waits for the
            // next tick instead.
            if (_busy) { _refreshTimer.Start(); return; }
            // Invalid input only changes the status text; the last rendered image stays on screen.
            if (!ValidInput())
            {
                _status.Text = "Preencha nome e idade (somente o número).";
                return;
            }
            try
            {
                var output = Path.Combine(_tempFolder, "previa.pdf");
                PersonalizationService.Generate(_template, _name.Text.Trim(), _age.Text.Trim(), _unit.Text, output);
                var preview = PdfPrintService.RenderThumbnail(output, 1700, 1700);
                preview.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                var old = _preview.Image;
                _preview.Image = preview;
                // The old image is disposed only after the new one is shown, so the picture box
                // never holds a disposed bitmap.
                if (old != null) old.Dispose();
                _status.Text = "Prévia atualizada: " + _name.Text.Trim() + " • " + _age.Text.Trim() + " " + _unit.Text + " • " + _copies.Value + " caixinha(s). Confira antes de gerar ou imprimir.";
            }
            catch (Exception ex)
            {
                // On failure the earlier image stays visible but approval is cleared, so nothing
                // can be exported from a configuration that did not render.
                _verified = false; UpdateButtons();
                _status.Text = "Revise a configuração: " + ex.Message;
            }
        }

        /// <summary>
        /// Changes only the in-memory template; the new base PDF is kept only when SaveTemplate
        /// runs.
        /// </summary>
        private void ChooseBase(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "PDF A4 (*.pdf)|*.pdf", Title = "Escolha a arte sem nome e idade" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _template.BasePdf = dialog.FileName;
                QueuePreview();
            }
        }

        /// <summary>
        /// Setting the text boxes queues a timed refresh; stopping the timer and rendering directly
        /// makes the preview synchronous, and the status text becomes the exception message when no
        /// image is shown.
        /// </summary>
        internal void ShowPreviewExample(string name, string age)
        {
            _name.Text = name; _age.Text = age;
            _refreshTimer.Stop();
            RefreshPreview();
            if (_preview.Image == null) throw new InvalidDataException(_status.Text);
        }

        /// <summary>
        /// Load is the first step, so a file that fails to load leaves the current template, SKU
        /// and field list untouched.
        /// </summary>
        private void LoadTemplate(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "Configuração de personalizado (*.xml)|*.xml", InitialDirectory = Path.GetDirectoryName(_templatePath) })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { _template = PersonalizationTemplate.Load(dialog.FileName); _sku.Text = _template.Sku; PopulateFields(); QueuePreview(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Configuração inválida"); }
            }
        }

        /// <summary>
        /// Always writes to _templatePath, which the constructor loads next time, and with a SKU
        /// also writes a copy named after it in the same folder, such as "CX/01" becoming
        /// CX_01.xml.
        /// </summary>
        private void SaveTemplate(object sender, EventArgs e)
        {
            try
            {
                _template.Sku = _sku.Text.Trim();
                _template.Save(_templatePath);
                if (!string.IsNullOrWhiteSpace(_template.Sku))
                    _template.Save(Path.Combine(Path.GetDirectoryName(_templatePath), SafeName(_template.Sku) + ".xml"));
                _status.Text = "Configuração salva nesta versão de testes. Use Abrir configuração para escolher um modelo salvo.";
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Não foi possível salvar"); }
        }

        /// <summary>
        /// Generates directly to the chosen file; this handler has no approval check of its own and
        /// relies on the button's enabled state.
        /// </summary>
        private void Export(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "Maleta - " + SafeName(_name.Text) + " - " + _age.Text + " " + _unit.Text + ".pdf", OverwritePrompt = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { PersonalizationService.Generate(_template, _name.Text.Trim(), _age.Text.Trim(), _unit.Text, dialog.FileName); _status.Text = "PDF A4 gerado: " + dialog.FileName; }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Falha ao gerar PDF"); }
            }
        }

        /// <summary>
        /// The guards are checked again because the handler does not rely on the button state.
        /// Printer and copies are read before the await, and each job gets its own GUID-named PDF
        /// so the path stored in history is not overwritten by a later print.
        /// </summary>
        private async void Print(object sender, EventArgs e)
        {
            if (!_verified || !ValidInput() || _busy) return;
            var printer = _printers.Text;
            var copies = (int)_copies.Value;
            if (MessageBox.Show(this, string.Format("Enviar {0} folha(s) de {1}, {2} {3}, para {4}?", copies, _name.Text, _age.Text, _unit.Text, printer), "Confirmar impressão personalizada", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            _busy = true; UpdateButtons();
            try
            {
                var pdf = Path.Combine(_tempFolder, "impressao-" + Guid.NewGuid().ToString("N") + ".pdf");
                PersonalizationService.Generate(_template, _name.Text.Trim(), _age.Text.Trim(), _unit.Text, pdf);
                _status.Text = "Enviando personalizado para a impressora...";
                // Only the sending runs off the UI thread; PDF generation above runs on the UI
                // thread before it.
                await System.Threading.Tasks.Task.Run(() => PdfPrintService.Print(pdf, printer, copies, false));
                var history = new PrintHistoryService();
                var record = new PrintRecord { StoreName = _store, PrinterName = printer, Category = "Producao", Reason = "Personalizado conferido", Source = "Personalizado", PdfPath = pdf, Sku = _sku.Text, ProductType = "Maleta", PagesPerCopy = 1, Copies = copies, Sheets = copies, RequestedSheets = copies, Status = "Enviado" };
                // History is saved only after sending completes without an exception; with one
                // page per copy, sheets equal copies.
                history.Save(record);
                _status.Text = "Enviado: " + copies + " folha(s). Registrado como produção personalizada.";
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Falha ao imprimir personalizado"); }
            finally { _busy = false; UpdateButtons(); }
        }
        /// <summary>
        /// Closing is refused while a print is being sent, because the awaited task would continue
        /// on a closed form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_busy) { e.Cancel = true; _status.Text = "Aguarde o envio do personalizado terminar para fechar."; }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '_' and then trims, so
        /// "Ana/Bia " becomes "Ana_Bia".
        /// </summary>
        private static string SafeName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
