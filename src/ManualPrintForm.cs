/*
 * Builds a modal window where the user assembles a queue of PDFs, each with a page count, a copy
 * count and a target printer, and then sends them to those printers one at a time. Files come in
 * through a file picker or a store search dialog and pass through AddPdfPaths into the private
 * _items list. Every edit (quantity, split, removal, distribution, grid cell change) changes
 * _items, and most then call RefreshGrid, which rebuilds the rows from that list and ends in
 * UpdateTotals, the only place that enables the print button. PrintAll walks _items on the UI
 * thread and runs each send in a background task. It records each outcome through SaveHistory and
 * lets the user retry, skip or stop after a failure. While a run is in progress, _isPrinting keeps
 * the button disabled and blocks closing, and the Printed property tells the caller whether
 * anything was sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VeltaTra
{
    /// <summary>
    /// The queue lives only in memory for the lifetime of the window. Grid rows are views of
    /// ManualPdfItem objects linked through each row's Tag, so code that reads a row must go
    /// through Tag rather than through the cell text.
    /// </summary>
    public sealed class ManualPrintForm : Form
    {
        private readonly ComboBox _storeCombo;
        private readonly ComboBox _categoryCombo;
        private readonly ComboBox _reasonCombo;
        private readonly DataGridView _grid;
        /// <summary>
        /// Shows the PDF count and the total sheets; UpdateTotals refreshes it.
        /// </summary>
        private readonly Label _totalLabel;
        /// <summary>
        /// During a run this shows the item being sent, and afterwards it shows the final sent and
        /// failed counts.
        /// </summary>
        private readonly Label _progressLabel;
        private readonly Button _printButton;
        private readonly Panel _toolbar;
        /// <summary>
        /// Receives one record from SaveHistory for each item that reached a final outcome.
        /// </summary>
        private readonly PrintHistoryService _historyService;
        /// <summary>
        /// Kept for the store list that SearchStorePdfs searches.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// The source of truth for the queue. Grid rows are rebuilt from it and are read back only
        /// through Tag and the two editable columns.
        /// </summary>
        private readonly List<ManualPdfItem> _items;
        /// <summary>
        /// The configured printers in config order, with blanks and case-insensitive duplicates
        /// removed. It feeds the grid's printer column and every printer choice in the window.
        /// </summary>
        private readonly List<string> _printerNames;
        /// <summary>
        /// The subset of _printerNames that reported ready when the window was built; it is never
        /// refreshed afterwards. When it is empty, the choosers treat every configured printer as a
        /// candidate, and PrintAll's warning lists every printer in the queue.
        /// </summary>
        private readonly HashSet<string> _readyPrinterNames;
        /// <summary>
        /// Set while RefreshGrid adds rows, so that GridValueChanged ignores any CellValueChanged
        /// events raised during the rebuild.
        /// </summary>
        private bool _updatingGrid;
        /// <summary>
        /// True for a whole PrintAll run. While it is set, UpdateTotals keeps the button disabled
        /// and PreventClosingWhilePrinting cancels closing.
        /// </summary>
        private bool _isPrinting;

        /// <summary>
        /// Becomes true once any PDF was sent during the window's life and is never reset to false.
        /// </summary>
        public bool Printed { get; private set; }

        /// <summary>
        /// Builds the header, toolbar, grid and footer, then adds them with the Fill grid first, so
        /// that it takes whatever space the docked top and bottom panels leave.
        /// </summary>
        public ManualPrintForm(AppConfig config, string activeStore, PrintHistoryService historyService)
        {
            Text = "Impressão avulsa e reimpressões - LotePrint";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new System.Drawing.Size(900, 610);
            Size = new System.Drawing.Size(1120, 760);
            Font = new System.Drawing.Font("Segoe UI", 9f);
            BackColor = System.Drawing.Color.FromArgb(244, 246, 248);

            _historyService = historyService;
            _config = config;
            _items = new List<ManualPdfItem>();
            // Example: a list of "P1", "p1", " " and "P2" yields P1 and P2, because blanks are
            // dropped and Distinct keeps the first of each case-insensitive duplicate.
            _printerNames = (config.SelectedPrinters ?? new List<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _readyPrinterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Readiness is checked only once, here, so a printer switched on later stays out of
            // _readyPrinterNames until the window is opened again.
            try
            {
                foreach (var printer in PrinterService.GetInstalledPrinters())
                {
                    // Only configured printers are recorded, matched without regard to case.
                    if (printer.IsReady && _printerNames.Contains(printer.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        _readyPrinterNames.Add(printer.Name);
                    }
                }
            }
            catch
            {
                // Também permite impressões ignorando a verificação de status quando o Spooler falhar.
            }

            var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = System.Drawing.Color.FromArgb(23, 105, 170) };
            var title = new Label { Text = "Fila de impressão avulsa", ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 18f, System.Drawing.FontStyle.Bold), AutoSize = true, Location = new System.Drawing.Point(22, 14) };
            var subtitle = new Label { Text = "Adicione vários PDFs e defina a quantidade e a impressora de cada arquivo.", ForeColor = System.Drawing.Color.FromArgb(224, 239, 252), AutoSize = true, Location = new System.Drawing.Point(25, 56) };
            var actions = new Panel { Dock = DockStyle.Right, Width = 220, Padding = new Padding(14, 20, 14, 20), BackColor = System.Drawing.Color.FromArgb(23, 105, 170) };
            // Starts disabled; only UpdateTotals turns it on, once every queued item is complete.
            _printButton = new Button { Text = "IMPRIMIR TODOS", Dock = DockStyle.Fill, Enabled = false, BackColor = System.Drawing.Color.FromArgb(36, 148, 82), ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold), FlatStyle = FlatStyle.Flat };
            _printButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(26, 117, 63);
            _printButton.Click += PrintAll;
            actions.Controls.Add(_printButton);
            header.Controls.AddRange(new Control[] { title, subtitle, actions });

            // Kept as a field so that PrintAll can disable every queue-editing button as one unit.
            _toolbar = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = System.Drawing.Color.White, Padding = new Padding(14), AutoScroll = true, AutoScrollMinSize = new System.Drawing.Size(720, 96) };
            var storePdfsButton = new Button { Text = "Adicionar PDFs da loja...", Location = new System.Drawing.Point(14, 14), Size = new System.Drawing.Size(180, 34) };
            storePdfsButton.Click += SearchStorePdfs;
            var addButton = new Button { Text = "Adicionar PDF externo...", Location = new System.Drawing.Point(204, 14), Size = new System.Drawing.Size(175, 34) };
            addButton.Click += AddPdfs;
            var copiesButton = new Button { Text = "Alterar quantidade...", Location = new System.Drawing.Point(389, 14), Size = new System.Drawing.Size(150, 34) };
            copiesButton.Click += ChangeSelectedQuantity;
            var removeButton = new Button { Text = "Remover selecionados", Location = new System.Drawing.Point(549, 14), Size = new System.Drawing.Size(155, 34) };
            removeButton.Click += RemoveSelected;
            var autoButton = new Button { Text = "Distribuir automaticamente", Location = new System.Drawing.Point(14, 56), Size = new System.Drawing.Size(205, 34) };
            autoButton.Click += AutoDistribute;
            var preferencesButton = new Button { Text = "Preferências da impressora", Location = new System.Drawing.Point(229, 56), Size = new System.Drawing.Size(220, 34) };
            preferencesButton.Click += OpenSelectedPrinterPreferences;
            var splitButton = new Button { Text = "Dividir PDF entre impressoras...", Location = new System.Drawing.Point(459, 56), Size = new System.Drawing.Size(245, 34) };
            splitButton.Click += SplitSelectedAcrossPrinters;
            _toolbar.Controls.AddRange(new Control[] { storePdfsButton, addButton, copiesButton, removeButton, autoButton, preferencesButton, splitButton });

            // AutoGenerateColumns is off and rows are added by value, so the column order here
            // must match the argument order of Rows.Add in RefreshGrid.
            _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoGenerateColumns = false, BackgroundColor = System.Drawing.Color.White, BorderStyle = BorderStyle.None, MultiSelect = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Pdf", HeaderText = "Arquivo PDF", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 260, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Pages", HeaderText = "Páginas", Width = 70, ReadOnly = true });
            // Copies is the only editable text column. ValidateCell limits it to 1 through 10,000,
            // and GridValueChanged writes it back to the item.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Copies", HeaderText = "Cópias", Width = 75 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sheets", HeaderText = "Folhas", Width = 75, ReadOnly = true });
            // The choices are limited to _printerNames, so a printer picked in the grid is always
            // a configured name.
            var printerColumn = new DataGridViewComboBoxColumn { Name = "Printer", HeaderText = "Impressora", Width = 210, FlatStyle = FlatStyle.Flat };
            foreach (var name in _printerNames) printerColumn.Items.Add(name);
            _grid.Columns.Add(printerColumn);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Situação", Width = 115, ReadOnly = true });
            _grid.CellValidating += ValidateCell;
            _grid.CellValueChanged += GridValueChanged;
            // Commits an edit as soon as the cell is dirty, so picking a printer in the combo
            // updates the item at once instead of waiting until the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += (sender, e) =>
            {
                if (_grid.IsCurrentCellDirty)
                {
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            // Suppresses DataGridView data errors, so a bad cell value does not throw an
            // exception.
            _grid.DataError += (sender, e) => { e.ThrowException = false; };

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 168, BackColor = System.Drawing.Color.White, Padding = new Padding(16), AutoScroll = true, AutoScrollMinSize = new System.Drawing.Size(1090, 160) };
            var storeLabel = new Label { Text = "Loja:", AutoSize = true, Location = new System.Drawing.Point(18, 19) };
            _storeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new System.Drawing.Point(60, 15), Size = new System.Drawing.Size(210, 27) };
            foreach (var store in config.Stores) _storeCombo.Items.Add(store.Name);
            var activeIndex = _storeCombo.FindStringExact(activeStore);
            // Falls back to the first store when the active store is not in the list, and to no
            // selection when there are no stores. With no store selected, UpdateTotals keeps
            // printing disabled.
            _storeCombo.SelectedIndex = activeIndex >= 0 ? activeIndex : _storeCombo.Items.Count > 0 ? 0 : -1;
            // A change of store re-runs UpdateTotals because a selected store is one of the print
            // button's conditions.
            _storeCombo.SelectedIndexChanged += (sender, e) => UpdateTotals();
            var categoryLabel = new Label { Text = "Classificação:", AutoSize = true, Location = new System.Drawing.Point(292, 19) };
            _categoryCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new System.Drawing.Point(385, 15), Size = new System.Drawing.Size(170, 27) };
            _categoryCombo.Items.Add("Desperdício");
            _categoryCombo.Items.Add("Produção normal");
            _categoryCombo.SelectedIndex = 0;
            // Index 0 is the waste category. The reason matters only there, so the combo is
            // disabled for normal production and SaveHistory writes a fixed reason instead.
            _categoryCombo.SelectedIndexChanged += (sender, e) => _reasonCombo.Enabled = _categoryCombo.SelectedIndex == 0;
            var reasonLabel = new Label { Text = "Motivo:", AutoSize = true, Location = new System.Drawing.Point(575, 19) };
            _reasonCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, IntegralHeight = false, DropDownHeight = 260, MaxDropDownItems = 13, Location = new System.Drawing.Point(630, 15), Size = new System.Drawing.Size(455, 27) };
            _reasonCombo.Items.AddRange(new object[] { "Folha atolada", "Impressão ruim ou incompleta", "Papel amassado", "Corte incorreto", "Cor incorreta", "Mancha ou falha de tinta", "Folha impressa em branco", "Configuração de impressão incorreta", "Arquivo ou arte incorreta", "Reposição de pedido", "Teste de impressão", "Outro motivo" });
            _reasonCombo.SelectedIndex = 0;
            _totalLabel = new Label { Text = "Nenhum PDF adicionado.", Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(23, 105, 170), AutoSize = true, Location = new System.Drawing.Point(18, 61) };
            _progressLabel = new Label { Text = "O sistema escolhe as disponíveis automaticamente; você pode trocar qualquer impressora na tabela.", ForeColor = System.Drawing.Color.FromArgb(102, 112, 133), AutoSize = true, Location = new System.Drawing.Point(18, 91) };
            var close = new Button { Text = "Fechar", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(975, 116), Size = new System.Drawing.Size(110, 38), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            footer.Controls.AddRange(new Control[] { storeLabel, _storeCombo, categoryLabel, _categoryCombo, reasonLabel, _reasonCombo, _totalLabel, _progressLabel, close });
            // Stretches the reason combo to the footer's right edge, less an 18-pixel margin, and
            // never below 220 pixels. With a 1090-pixel client width it becomes 1090 - 630 - 18 =
            // 442 pixels wide.
            footer.Resize += (sender, e) => _reasonCombo.Width = Math.Max(220, footer.ClientSize.Width - _reasonCombo.Left - 18);

            Controls.Add(_grid);
            Controls.Add(footer);
            Controls.Add(_toolbar);
            Controls.Add(header);
            CancelButton = close;
            FormClosing += PreventClosingWhilePrinting;
            UiStyle.Apply(this);
            // Runs after UiStyle.Apply, so this one combo goes back to the standard flat style
            // whatever the shared styling set.
            _reasonCombo.FlatStyle = FlatStyle.Standard;
        }

        /// <summary>
        /// Lets the user pick any number of PDF files and hands the chosen paths to AddPdfPaths.
        /// Cancelling leaves the queue unchanged.
        /// </summary>
        private void AddPdfs(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Adicione um ou mais PDFs à fila";
                dialog.Filter = "Arquivos PDF (*.pdf)|*.pdf";
                dialog.CheckFileExists = true;
                dialog.Multiselect = true;
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                AddPdfPaths(dialog.FileNames);
            }
        }

        /// <summary>
        /// Looks up the store selected in the footer by case-insensitive name. If that store's
        /// themes folder exists, it opens a search dialog for it, and the returned files take the
        /// same AddPdfPaths route as external files.
        /// </summary>
        private void SearchStorePdfs(object sender, EventArgs e)
        {
            var selectedStore = (_config.Stores ?? new List<StoreConfig>())
                .FirstOrDefault(candidate => string.Equals(candidate.Name, Convert.ToString(_storeCombo.SelectedItem), StringComparison.OrdinalIgnoreCase));
            // A missing store, a blank folder setting and a folder that no longer exists all stop
            // here with the same warning.
            if (selectedStore == null || string.IsNullOrWhiteSpace(selectedStore.ThemesFolder)
                || !Directory.Exists(selectedStore.ThemesFolder))
            {
                MessageBox.Show(this,
                    "A pasta de temas da loja selecionada não está configurada ou não foi encontrada.",
                    "Pasta da loja indisponível",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            using (var searchForm = new StorePdfSearchForm(selectedStore))
            {
                // Cancelling the dialog and confirming an empty selection both leave the queue
                // unchanged.
                if (searchForm.ShowDialog(this) != DialogResult.OK || searchForm.SelectedFiles.Count == 0)
                {
                    return;
                }

                AddPdfPaths(searchForm.SelectedFiles);
            }
        }

        /// <summary>
        /// Adds each path that is not already queued, reading its page count and assigning it a
        /// printer. A path whose page count cannot be read is reported and skipped, while the other
        /// paths are still added.
        /// </summary>
        private void AddPdfPaths(IEnumerable<string> paths)
        {
            var failures = new List<string>();
            Cursor = Cursors.WaitCursor;
            try
            {
                // A null sequence is treated as empty and still ends in a grid refresh.
                foreach (var path in paths ?? Enumerable.Empty<string>())
                {
                    // Paths are compared in full and without regard to case, so adding a file that
                    // is already in the queue, even as one of several split rows, adds nothing.
                    if (_items.Any(existing => string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    try
                    {
                        // GetPageCount runs before the item is added, so if it throws, _items is
                        // left unchanged for this path.
                        var item = new ManualPdfItem { Path = path, Pages = PdfPrintService.GetPageCount(path), Copies = 1, Status = "Pronto" };
                        // Each new item's printer depends on the load of the items already queued,
                        // including ones added earlier in this same loop, which spreads a batch
                        // across the printers.
                        item.PrinterName = ChoosePrinterForNewItem();
                        _items.Add(item);
                    }
                    catch (Exception ex)
                    {
                        failures.Add(Path.GetFileName(path) + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // The grid is rebuilt once after the whole batch rather than once per file.
            RefreshGrid();
            if (failures.Count > 0)
            {
                MessageBox.Show(this, "Alguns PDFs não puderam ser adicionados:\n\n" + string.Join("\n", failures.ToArray()), "PDFs não adicionados", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Applies one copy count to every selected row whose item has not been sent. Rows with
        /// status Enviado are left out even when they are selected.
        /// </summary>
        private void ChangeSelectedQuantity(object sender, EventArgs e)
        {
            var items = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(row => row.Tag as ManualPdfItem)
                .Where(item => item != null && item.Status != "Enviado")
                .Distinct()
                .ToList();
            if (items.Count == 0)
            {
                MessageBox.Show(this, "Selecione uma ou mais linhas para alterar a quantidade.", "Alterar quantidade", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With one row the dialog starts at that row's current count; with several rows it
            // starts at 1, because their counts may differ.
            var currentValue = items.Count == 1 ? items[0].Copies : 1;
            var copies = AskCopies(currentValue, items.Count);
            if (!copies.HasValue)
            {
                return;
            }

            foreach (var item in items)
            {
                item.Copies = copies.Value;
            }
            RefreshGrid();
        }

        /// <summary>
        /// Shows a small modal with a number box limited to 1 through 10,000 and returns the chosen
        /// value, or null on cancel. The initial value is clamped into that range, so 0 becomes 1
        /// and 25,000 becomes 10,000.
        /// </summary>
        private int? AskCopies(int initial, int selectedCount)
        {
            using (var dialog = new Form())
            {
                dialog.Text = "Quantidade de cópias";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ClientSize = new System.Drawing.Size(430, 175);
                var label = new Label { Text = selectedCount == 1 ? "Quantas cópias imprimir deste PDF?" : string.Format("Aplicar a mesma quantidade aos {0} PDFs selecionados?", selectedCount), Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold), Location = new System.Drawing.Point(18, 18), Size = new System.Drawing.Size(390, 30) };
                var numeric = new NumericUpDown { Minimum = 1, Maximum = 10000, Value = Math.Max(1, Math.Min(10000, initial)), ThousandsSeparator = true, Location = new System.Drawing.Point(18, 65), Size = new System.Drawing.Size(180, 28) };
                var ok = new Button { Text = "Confirmar", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(207, 125), Size = new System.Drawing.Size(98, 34) };
                var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(315, 125), Size = new System.Drawing.Size(98, 34) };
                dialog.Controls.AddRange(new Control[] { label, numeric, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                UiStyle.Apply(dialog);
                // NumericUpDown.Value is a decimal; with integral bounds and no decimal places
                // set, the cast gives the whole number shown.
                return dialog.ShowDialog(this) == DialogResult.OK ? (int?)numeric.Value : null;
            }
        }

        /// <summary>
        /// Picks the candidate printer with the fewest sheets already assigned and breaks ties by
        /// name, ignoring case. Candidates are the ready printers, or all configured ones when none
        /// was found ready. With no configured printers it returns an empty name, which keeps the
        /// print button disabled.
        /// </summary>
        private string ChoosePrinterForNewItem()
        {
            var candidates = _readyPrinterNames.Count > 0
                ? _printerNames.Where(name => _readyPrinterNames.Contains(name)).ToList()
                : new List<string>(_printerNames);
            if (candidates.Count == 0)
            {
                return string.Empty;
            }

            // Example: if printer A holds items of 20 and 10 sheets and printer B holds one item
            // of 25, the loads are A=30 and B=25, so the new item goes to B. With equal loads, A
            // wins by name. Items on printers outside the candidates are not counted.
            var loads = candidates.ToDictionary(name => name, name => 0, StringComparer.OrdinalIgnoreCase);
            foreach (var existing in _items)
            {
                if (!string.IsNullOrWhiteSpace(existing.PrinterName) && loads.ContainsKey(existing.PrinterName))
                {
                    loads[existing.PrinterName] += existing.Sheets;
                }
            }

            return candidates.OrderBy(name => loads[name]).ThenBy(name => name, StringComparer.OrdinalIgnoreCase).First();
        }

        /// <summary>
        /// Replaces one unsent row with one row per chosen printer and divides a total copy count
        /// among them. The new rows keep the original path and page count and take the source row's
        /// place in the queue.
        /// </summary>
        private void SplitSelectedAcrossPrinters(object sender, EventArgs e)
        {
            var selected = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(row => row.Tag as ManualPdfItem)
                .Where(item => item != null && item.Status != "Enviado")
                .Distinct()
                .ToList();
            // Exactly one unsent row must be selected. Sent rows in the selection are not counted.
            if (selected.Count != 1)
            {
                MessageBox.Show(this, "Selecione somente uma linha. O LotePrint criará uma linha para cada impressora escolhida.", "Dividir PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_printerNames.Count < 2)
            {
                MessageBox.Show(this, "Configure pelo menos duas impressoras de produção para fazer a divisão.", "Dividir PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var source = selected[0];
            using (var dialog = new Form())
            {
                dialog.Text = "Dividir PDF entre impressoras";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ClientSize = new System.Drawing.Size(510, 430);
                var fileLabel = new Label { Text = Path.GetFileName(source.Path), Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold), Location = new System.Drawing.Point(18, 16), Size = new System.Drawing.Size(470, 26), AutoEllipsis = true };
                var copiesLabel = new Label { Text = "Total de cópias:", Location = new System.Drawing.Point(18, 57), AutoSize = true };
                var copies = new NumericUpDown { Minimum = 1, Maximum = 10000, Value = Math.Max(1, Math.Min(10000, source.Copies)), ThousandsSeparator = true, Location = new System.Drawing.Point(125, 53), Size = new System.Drawing.Size(145, 27) };
                var printersLabel = new Label { Text = "Selecione as impressoras que participarão da divisão:", Location = new System.Drawing.Point(18, 96), AutoSize = true };
                var printers = new CheckedListBox { CheckOnClick = true, Location = new System.Drawing.Point(18, 122), Size = new System.Drawing.Size(470, 220), IntegralHeight = false };
                foreach (var name in _printerNames)
                {
                    var index = printers.Items.Add(name);
                    // Ready printers start checked. When no printer was found ready, every
                    // configured printer starts checked.
                    if (_readyPrinterNames.Count == 0 || _readyPrinterNames.Contains(name))
                    {
                        printers.SetItemChecked(index, true);
                    }
                }
                var note = new Label { Text = "A diferença de uma cópia, quando houver, será distribuída entre as primeiras impressoras. Depois você poderá editar cada linha.", ForeColor = System.Drawing.Color.FromArgb(102, 112, 133), Location = new System.Drawing.Point(18, 350), Size = new System.Drawing.Size(470, 35) };
                var ok = new Button { Text = "Dividir", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(280, 389), Size = new System.Drawing.Size(98, 32) };
                var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(390, 389), Size = new System.Drawing.Size(98, 32) };
                dialog.Controls.AddRange(new Control[] { fileLabel, copiesLabel, copies, printersLabel, printers, note, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                UiStyle.Apply(dialog);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                var selectedPrinters = printers.CheckedItems.Cast<object>().Select(Convert.ToString)
                    .Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
                var totalCopies = (int)copies.Value;
                // Fewer than two checked printers, or fewer copies than printers, cancels the
                // split and leaves the queue unchanged, because every new row must get at least
                // one copy.
                if (selectedPrinters.Count < 2)
                {
                    MessageBox.Show(this, "Selecione pelo menos duas impressoras.", "Divisão não realizada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (totalCopies < selectedPrinters.Count)
                {
                    MessageBox.Show(this, "O total de cópias precisa ser igual ou maior que o número de impressoras selecionadas.", "Divisão não realizada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The index is taken before the removal, so the new rows are inserted where the
                // source row was and the queue order is kept.
                var sourceIndex = _items.IndexOf(source);
                _items.Remove(source);
                // Example: 10 copies over 3 printers gives a base of 3 and 1 extra, so the rows
                // get 4, 3 and 3 copies. Any extra copies go to the first printers in checked
                // order.
                var baseCopies = totalCopies / selectedPrinters.Count;
                var extraCopies = totalCopies % selectedPrinters.Count;
                for (var index = 0; index < selectedPrinters.Count; index++)
                {
                    _items.Insert(sourceIndex + index, new ManualPdfItem
                    {
                        Path = source.Path,
                        Pages = source.Pages,
                        Copies = baseCopies + (index < extraCopies ? 1 : 0),
                        PrinterName = selectedPrinters[index],
                        Status = "Pronto",
                    });
                }
                RefreshGrid();
            }
        }

        /// <summary>
        /// Removes the item behind every selected row, including rows already sent, and rebuilds
        /// the grid. With nothing selected it only refreshes.
        /// </summary>
        private void RemoveSelected(object sender, EventArgs e)
        {
            var selected = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag as ManualPdfItem).Where(item => item != null).ToList();
            foreach (var item in selected)
            {
                _items.Remove(item);
            }
            RefreshGrid();
        }

        /// <summary>
        /// Reassigns every queued item, sent ones included. Items are handed out largest first,
        /// each to the candidate with the fewest sheets so far, with ties broken by name.
        /// </summary>
        private void AutoDistribute(object sender, EventArgs e)
        {
            var candidates = _readyPrinterNames.Count > 0
                ? _printerNames.Where(name => _readyPrinterNames.Contains(name)).ToList()
                : new List<string>(_printerNames);
            if (candidates.Count == 0)
            {
                MessageBox.Show(this, "Nenhuma impressora de produção está configurada.", "Nenhuma impressora", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var loads = candidates.ToDictionary(name => name, name => 0, StringComparer.OrdinalIgnoreCase);
            // Example: items of 40, 30 and 20 sheets on printers A and B go 40 to A and 30 to B,
            // then 20 to B because B holds 30 against A's 40. The loads end at A=40 and B=50.
            foreach (var item in _items.OrderByDescending(value => value.Sheets))
            {
                var printer = candidates.OrderBy(name => loads[name]).ThenBy(name => name, StringComparer.OrdinalIgnoreCase).First();
                item.PrinterName = printer;
                loads[printer] = loads[printer] + item.Sheets;
            }
            RefreshGrid();
        }

        /// <summary>
        /// Discards all rows and rebuilds them from _items, so row positions always follow list
        /// order. Call it after every change to _items.
        /// </summary>
        private void RefreshGrid()
        {
            _updatingGrid = true;
            _grid.Rows.Clear();
            foreach (var item in _items)
            {
                // A blank printer name is passed as null, so the combo cell shows empty instead of
                // holding a value outside its item list.
                var index = _grid.Rows.Add(Path.GetFileName(item.Path), item.Pages, item.Copies, item.Sheets, string.IsNullOrWhiteSpace(item.PrinterName) ? null : item.PrinterName, item.Status);
                var row = _grid.Rows[index];
                // This Tag link is what every handler uses to find the item behind a row.
                row.Tag = item;
                row.Cells[0].ToolTipText = item.Path;
                // Sent rows turn green and failed rows, whose status begins with Falhou, turn red.
                // Other statuses keep the default color.
                if (item.Status == "Enviado")
                {
                    row.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(230, 247, 236);
                }
                else if (item.Status.StartsWith("Falhou"))
                {
                    row.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(255, 232, 230);
                }
            }
            _updatingGrid = false;
            UpdateTotals();
        }

        /// <summary>
        /// Rejects a Copies entry that is not a whole number from 1 through 10,000 and keeps the
        /// cell in edit mode until the user corrects it. Other columns pass unchecked. Text with a
        /// thousands separator, such as 1.000, fails int.TryParse and is refused.
        /// </summary>
        private void ValidateCell(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Copies")
            {
                return;
            }
            int copies;
            if (!int.TryParse(Convert.ToString(e.FormattedValue), out copies) || copies < 1 || copies > 10000)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Informe uma quantidade de cópias entre 1 e 10.000.", "Quantidade inválida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Copies a user edit from the Copies or Printer cell back into the row's item and updates
        /// the Sheets cell in place, without a full rebuild.
        /// </summary>
        private void GridValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_updatingGrid || e.RowIndex < 0)
            {
                return;
            }
            var row = _grid.Rows[e.RowIndex];
            var item = row.Tag as ManualPdfItem;
            if (item == null)
            {
                return;
            }

            if (_grid.Columns[e.ColumnIndex].Name == "Copies")
            {
                int copies;
                // A value that does not parse, or that is not positive, leaves the item unchanged.
                if (int.TryParse(Convert.ToString(row.Cells[e.ColumnIndex].Value), out copies) && copies > 0)
                {
                    item.Copies = copies;
                    row.Cells["Sheets"].Value = item.Sheets;
                }
            }
            else if (_grid.Columns[e.ColumnIndex].Name == "Printer")
            {
                item.PrinterName = Convert.ToString(row.Cells[e.ColumnIndex].Value);
            }
            UpdateTotals();
        }

        /// <summary>
        /// Recomputes the queue summary and decides whether printing is allowed. It requires that
        /// no run is in progress, that at least one item is queued, that a store is selected, and
        /// that every item has an existing file, a positive copy count and a printer. A single
        /// queued file deleted from disk disables the button for the whole queue.
        /// </summary>
        private void UpdateTotals()
        {
            var sheets = _items.Sum(item => item.Sheets);
            _totalLabel.Text = _items.Count == 0 ? "Nenhum PDF adicionado." : string.Format("{0} PDF(s) na fila  |  {1:N0} folha(s) no total", _items.Count, sheets);
            _printButton.Enabled = !_isPrinting && _items.Count > 0 && _storeCombo.SelectedIndex >= 0 && _items.All(item =>
                File.Exists(item.Path) && item.Copies > 0 && !string.IsNullOrWhiteSpace(item.PrinterName));
        }

        /// <summary>
        /// Opens the driver preferences for the printer of the current row only, not of every
        /// selected row, and reports any failure in a message box.
        /// </summary>
        private void OpenSelectedPrinterPreferences(object sender, EventArgs e)
        {
            var item = _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as ManualPdfItem;
            if (item == null || string.IsNullOrWhiteSpace(item.PrinterName))
            {
                MessageBox.Show(this, "Selecione uma linha que já possua uma impressora.", "Preferências da impressora", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                PrinterService.OpenPrintingPreferences(item.PrinterName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir as preferências desta impressora:\n\n" + ex.Message, "Preferências da impressora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sends the queue in list order after the checks and a confirmation. Each item is retried
        /// until it succeeds or the user ignores or aborts it. An abort stops the loop and leaves
        /// later items with their previous status. The window closes with OK only when the run ends
        /// with no failure and no abort.
        /// </summary>
        private async void PrintAll(object sender, EventArgs e)
        {
            // EndEdit commits a cell that is still being edited, and UpdateTotals then re-checks
            // the print conditions against the committed values.
            _grid.EndEdit();
            UpdateTotals();
            if (!_printButton.Enabled)
            {
                return;
            }
            var waste = _categoryCombo.SelectedIndex == 0;
            if (waste && string.IsNullOrWhiteSpace(_reasonCombo.Text))
            {
                MessageBox.Show(this, "Informe o motivo do desperdício.", "Motivo obrigatório", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A printer counts as possibly off when it was not found ready when the window was
            // built. If that check found no ready printer at all, every printer in the queue is
            // listed. Answering Yes sends anyway.
            var offline = _items.Select(item => item.PrinterName)
                .Where(printer => !_readyPrinterNames.Contains(printer))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (offline.Count > 0)
            {
                var response = MessageBox.Show(this,
                    "Estas impressoras não foram detectadas como ligadas:\n\n" + string.Join("\n", offline.ToArray()) + "\n\nDeseja tentar enviar mesmo assim?",
                    "Impressora possivelmente desligada",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (response != DialogResult.Yes)
                {
                    return;
                }
            }

            // Example: items of 12 and 8 sheets on the same printer appear as one line for that
            // printer with 20 folha(s).
            var summary = string.Join("\n", _items.GroupBy(item => item.PrinterName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + ": " + group.Sum(item => item.Sheets).ToString("N0") + " folha(s)").ToArray());
            var confirm = MessageBox.Show(this, string.Format("Enviar {0} PDF(s), totalizando {1:N0} folha(s)?\n\n{2}", _items.Count, _items.Sum(item => item.Sheets), summary), "Confirmar fila avulsa", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            _isPrinting = true;
            _printButton.Enabled = false;
            // The queue buttons change _items, which the loop below walks across each await.
            _toolbar.Enabled = false;
            Cursor = Cursors.WaitCursor;
            var sentCount = 0;
            var failedCount = 0;
            var aborted = false;
            // Starts empty on every run, so a later run prepares each printer again.
            var preparedPrinters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Enumerating _items across the awaits relies on no item being added or removed
                // meanwhile; RefreshGrid and cell edits only change item properties.
                foreach (var item in _items)
                {
                    // Items sent by an earlier run of this window are not sent again.
                    if (item.Status == "Enviado")
                    {
                        continue;
                    }
                    var itemCompleted = false;

                    // After Retry the inner loop repeats the same item; only success, Ignore or
                    // Abort set itemCompleted.
                    while (!itemCompleted)
                    {
                        item.Status = "Enviando...";
                        _progressLabel.Text = string.Format("Enviando {0} para {1}...", Path.GetFileName(item.Path), item.PrinterName);
                        RefreshGrid();
                        // Lets the updated row and progress label paint before the send starts.
                        Application.DoEvents();

                        try
                        {
                            // The path, printer and copies are read into locals before the
                            // background task starts, so the send uses the values as they are at
                            // this moment even if a cell is edited during the send.
                            var pdfPath = item.Path;
                            var printerName = item.PrinterName;
                            var copies = item.Copies;
                            // A printer enters the set only after its first send succeeds, so
                            // PreparePrinterForFirstJob runs until one job reached that printer,
                            // and the same flag tells Print that this is that printer's first job.
                            var prepare = !preparedPrinters.Contains(printerName);
                            // The send runs on a thread-pool thread so the window keeps
                            // responding. The await resumes on the UI thread, where the status and
                            // history are updated.
                            await Task.Run(() =>
                            {
                                if (prepare)
                                {
                                    PrinterService.PreparePrinterForFirstJob(printerName);
                                }
                                PdfPrintService.Print(pdfPath, printerName, copies, prepare);
                            });
                            preparedPrinters.Add(printerName);
                            item.Status = "Enviado";
                            // History is saved after each item rather than at the end, so an
                            // aborted run still leaves a record for every item that reached an
                            // outcome.
                            SaveHistory(item, waste, "Enviado", string.Empty);
                            sentCount++;
                            itemCompleted = true;
                        }
                        catch (Exception ex)
                        {
                            // Retry re-enters the inner loop and resends the same item; a failed
                            // attempt that is retried writes no history.
                            var retry = MessageBox.Show(this,
                                string.Format("Falha ao enviar {0} para {1}:\n\n{2}\n\nRepetir, ignorar este PDF ou interromper a fila?", Path.GetFileName(item.Path), item.PrinterName, ex.Message),
                                "Falha na impressão",
                                MessageBoxButtons.AbortRetryIgnore,
                                MessageBoxIcon.Error);
                            if (retry == DialogResult.Retry)
                            {
                                continue;
                            }
                            // Ignore and Abort both mark the item as failed and log it with the
                            // error text; only Abort also stops the queue.
                            item.Status = retry == DialogResult.Ignore ? "Falhou - ignorado" : "Falhou - interrompido";
                            SaveHistory(item, waste, "Falhou", ex.Message);
                            failedCount++;
                            itemCompleted = true;
                            if (retry == DialogResult.Abort)
                            {
                                aborted = true;
                            }
                        }
                    }

                    RefreshGrid();
                    if (aborted)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Runs even if something outside the per-item catch throws, so the window does not
                // stay in printing mode.
                Cursor = Cursors.Default;
                _isPrinting = false;
                _toolbar.Enabled = true;
                // This is true once at least one PDF was sent by any run, even when the queue was
                // aborted or some items failed.
                Printed = Printed || sentCount > 0;
                UpdateTotals();
            }

            _progressLabel.Text = string.Format("Finalizado: {0} PDF(s) enviado(s) e {1} com falha.", sentCount, failedCount);
            MessageBox.Show(this, _progressLabel.Text, "Fila avulsa finalizada", MessageBoxButtons.OK, failedCount == 0 && !aborted ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // After any failure or abort the window stays open, so the user can see which rows
            // failed and run the queue again; sent rows are skipped on the next run.
            if (failedCount == 0 && !aborted)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Builds one history record for an item's outcome and hands it to the history service.
        /// RequestedSheets is always pages times copies, while Sheets counts them only for a sent
        /// item, so a failure records 0 sheets. The store is the combo's text at the moment of
        /// saving, and the product type comes from the file name without its extension.
        /// </summary>
        private void SaveHistory(ManualPdfItem item, bool waste, string status, string error)
        {
            var record = new PrintRecord
            {
                StoreName = _storeCombo.Text,
                PrinterName = item.PrinterName,
                Category = waste ? "Desperdicio" : "Producao",
                Reason = waste ? _reasonCombo.Text.Trim() : "Impressão avulsa classificada como produção",
                Source = "PDF avulso",
                PdfPath = item.Path,
                ProductType = SkuAutoMatcher.DetectProductType(Path.GetFileNameWithoutExtension(item.Path)),
                PagesPerCopy = item.Pages,
                Copies = item.Copies,
                RequestedSheets = item.Sheets,
                Sheets = status == "Enviado" ? item.Sheets : 0,
                Status = status,
                Error = error,
            };
            try
            {
                _historyService.Save(record);
            }
            catch
            {
                // Falhas de gravação não cancelam a fila.
            }
        }

        /// <summary>
        /// Cancels every close request while a run is in progress, whether it comes from the Fechar
        /// button, the Escape key through CancelButton, or the title bar.
        /// </summary>
        private void PreventClosingWhilePrinting(object sender, FormClosingEventArgs e)
        {
            if (_isPrinting)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Holds the state of one queue row. Sheets is computed rather than stored, so it follows
        /// any change to Pages or Copies; for 12 pages and 3 copies it is 36. A new item starts
        /// with an empty path and printer, status Pronto and one copy.
        /// </summary>
        private sealed class ManualPdfItem
        {
            public string Path { get; set; }
            public int Pages { get; set; }
            public int Copies { get; set; }
            public string PrinterName { get; set; }
            public string Status { get; set; }
            public int Sheets { get { return Pages * Copies; } }

            public ManualPdfItem()
            {
                Path = string.Empty;
                PrinterName = string.Empty;
                Status = "Pronto";
                Copies = 1;
            }
        }
    }
}
