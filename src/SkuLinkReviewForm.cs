/*
 * Shows a dialog that pairs each SKU from an order summary with a PDF file in a store's themes
 * folder, so the user can confirm, replace or classify each pairing. The constructor builds review
 * items through SkuAutoMatcher.Build and lists them in a grid, and each selection fills a detail
 * panel with candidate PDFs and a cached thumbnail. The Confirm, Personalized and Ignore actions
 * save a mapping through the catalog service, update the item in memory and rebuild the grid. The
 * private fields _current, _items and _store hold the shared state, and the _loadingCandidates and
 * _loadingStore flags stop handlers from running while the code changes a control's value itself.
 * Switching the store drops the thumbnail cache and rebuilds every item from the same summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VeltaTra
{
    public sealed class SkuLinkReviewForm : Form
    {
        /// <summary>
        /// Not readonly because StoreChanged can replace it with another store from _stores. Every
        /// path resolution and every saved mapping uses whichever store is current.
        /// </summary>
        private StoreConfig _store;
        private readonly SkuCatalogService _catalog;
        private readonly UpSellerSummary _summary;
        private readonly List<StoreConfig> _stores;
        /// <summary>
        /// Rebuilt whenever the store changes. Each grid row's Tag points at one of these
        /// instances, so edits made through _current show up after RefreshRows.
        /// </summary>
        private List<SkuReviewItem> _items;
        private readonly DataGridView _grid;
        private readonly PictureBox _preview;
        private readonly Label _previewMessage;
        private readonly Label _skuLabel, _statusLabel, _pathLabel, _summaryLabel;
        private readonly ComboBox _candidateCombo;
        private readonly TextBox _searchText;
        private readonly NumericUpDown _unitsInput;
        private readonly Button _confirmButton, _openButton;
        /// <summary>
        /// Thumbnails keyed by full PDF path, compared without regard to case. The images are owned
        /// here and disposed when the store changes and when the form closes.
        /// </summary>
        private readonly Dictionary<string, Image> _thumbnailCache;
        /// <summary>
        /// Every PDF under the current store's themes folder, searched by SearchChanged when the
        /// search box has text. It is reloaded on a store switch.
        /// </summary>
        private List<string> _allPdfFiles;
        private readonly ComboBox _storeCombo;
        /// <summary>
        /// The item whose details the right panel shows. It is null until a row is selected, and
        /// again right after a store switch.
        /// </summary>
        private SkuReviewItem _current;
        /// <summary>
        /// Stays true while the code fills the search box or candidate combo itself, so
        /// SearchChanged and CandidateChanged skip work they would otherwise repeat or undo.
        /// </summary>
        private bool _loadingCandidates;
        /// <summary>
        /// Guards StoreChanged while the combo's selection is set by the code, so no confirmation
        /// prompt appears.
        /// </summary>
        private bool _loadingStore;

        /// <summary>
        /// Lets the caller read which store was finally chosen, since the user can switch it inside
        /// the dialog.
        /// </summary>
        public StoreConfig SelectedStore { get { return _store; } }

        /// <summary>
        /// Single-store overload: the store list holds only the given store, so the store combo has
        /// one entry.
        /// </summary>
        public SkuLinkReviewForm(UpSellerSummary summary, StoreConfig store, SkuCatalogService catalog)
            : this(summary, store, catalog, new[] { store }) { }

        /// <summary>
        /// The store must not be null because its Name and ThemesFolder are read at once. The
        /// stores list may be null and may contain nulls; both are tolerated.
        /// </summary>
        public SkuLinkReviewForm(UpSellerSummary summary, StoreConfig store, SkuCatalogService catalog, IEnumerable<StoreConfig> stores)
        {
            Text = "Conferir PDFs e SKUs - LotePrint";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1080, 760);
            Size = new Size(1280, 880);
            Font = new Font("Segoe UI", 9f);
            _store = store;
            _catalog = catalog;
            _summary = summary;
            _stores = (stores ?? new StoreConfig[0]).Where(item => item != null).ToList();
            // Store names are matched without regard to case. If the given store is not in the
            // list, it is put first so the combo can still select it.
            if (!_stores.Any(item => string.Equals(item.Name, store.Name, StringComparison.OrdinalIgnoreCase)))
                _stores.Insert(0, store);
            _thumbnailCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
            // Both the full file list and the review items are computed once here, before any
            // control exists, and recomputed only in StoreChanged.
            _allPdfFiles = SkuAutoMatcher.GetPdfFiles(store.ThemesFolder);
            _items = SkuAutoMatcher.Build(summary, store, catalog);

            var top = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Color.FromArgb(23, 105, 170) };
            var header = new Label { Text = "Conferência dos arquivos encontrados", ForeColor = Color.White, Font = new Font("Segoe UI", 17f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 14) };
            _summaryLabel = new Label { ForeColor = Color.White, AutoSize = true, Location = new Point(23, 54), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            var hint = new Label { Text = "Marque os itens que deseja confirmar juntos. Os vínculos confirmados ficam salvos para as próximas listas.", ForeColor = Color.FromArgb(224, 239, 252), AutoSize = true, Location = new Point(23, 80) };

            var storeLabel = new Label { Text = "Loja dos PDFs:", ForeColor = Color.White, AutoSize = true, Location = new Point(930, 21), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _storeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(930, 43), Size = new Size(300, 27), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            foreach (var item in _stores) _storeCombo.Items.Add(item.Name);
            // The handler is attached only after the initial selection, and the flag is also set,
            // so setting the starting store never prompts.
            _loadingStore = true;
            _storeCombo.SelectedItem = store.Name;
            // If the given store's name is not among the combo items, the first entry is selected
            // instead.
            if (_storeCombo.SelectedIndex < 0 && _storeCombo.Items.Count > 0) _storeCombo.SelectedIndex = 0;
            _loadingStore = false;
            _storeCombo.SelectedIndexChanged += StoreChanged;

            top.Controls.AddRange(new Control[] { header, _summaryLabel, hint, storeLabel, _storeCombo });

            var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1260, 650) };
            _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoGenerateColumns = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, MultiSelect = false, RowHeadersVisible = false, ReadOnly = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            // Column 0 holds the batch checkbox. The code reads it by index throughout, so it must
            // stay the first column.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Lote", Width = 45, ReadOnly = false });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Situação", Width = 175, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SKU", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 240, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Pedidos", Width = 65, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Unid.", Width = 60, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "PDF", Width = 170, ReadOnly = true });
            _grid.SelectionChanged += GridSelectionChanged;
            // A checkbox click otherwise stays an uncommitted edit until the cell loses focus.
            // Committing right away makes CellValueChanged fire at once, so the confirm button's
            // label and state follow each click.
            _grid.CurrentCellDirtyStateChanged += (sender, args) =>
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += (sender, args) =>
            {
                if (args.ColumnIndex == 0) UpdateConfirmButton();
            };
            split.Panel1.Controls.Add(_grid);

            var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 246, 248), Padding = new Padding(16), AutoScroll = true, AutoScrollMinSize = new Size(480, 625) };
            _skuLabel = new Label { Text = "Selecione um SKU", Font = new Font("Segoe UI", 12f, FontStyle.Bold), Location = new Point(16, 14), Size = new Size(470, 48), AutoEllipsis = true };
            _statusLabel = new Label { Location = new Point(16, 62), Size = new Size(470, 22), ForeColor = Color.FromArgb(102, 112, 133) };
            _preview = new PictureBox { Location = new Point(16, 92), Size = new Size(445, 260), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom };
            _previewMessage = new Label { Text = "Nenhum PDF selecionado", TextAlign = ContentAlignment.MiddleCenter, Location = _preview.Location, Size = _preview.Size, Anchor = _preview.Anchor, BackColor = Color.White, ForeColor = Color.FromArgb(102, 112, 133) };
            var searchLabel = new Label { Text = "Pesquisar em todos os PDFs da loja:", AutoSize = true, Location = new Point(16, 366) };
            _searchText = new TextBox { Location = new Point(16, 388), Size = new Size(445, 27), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _searchText.TextChanged += SearchChanged;
            var candidateLabel = new Label { Text = "PDF encontrado:", AutoSize = true, Location = new Point(16, 425) };
            _candidateCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(16, 447), Size = new Size(445, 26), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _candidateCombo.SelectedIndexChanged += CandidateChanged;
            _pathLabel = new Label { Location = new Point(16, 478), Size = new Size(445, 38), AutoEllipsis = true, ForeColor = Color.FromArgb(102, 112, 133), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var unitsLabel = new Label { Text = "Unidades por pedido:", AutoSize = true, Location = new Point(16, 529) };
            // The range 1 to 10000 is also why ShowCurrent clamps the stored units before
            // assigning them, because NumericUpDown rejects values outside Minimum and Maximum.
            _unitsInput = new NumericUpDown { Location = new Point(145, 525), Size = new Size(90, 26), Minimum = 1, Maximum = 10000, Value = 1 };
            _confirmButton = new Button { Text = "Confirmar vínculo", Location = new Point(246, 523), Size = new Size(175, 32) };
            _confirmButton.Click += ConfirmMapping;
            var chooseButton = new Button { Text = "Escolher outro PDF", Location = new Point(16, 569), Size = new Size(140, 34) };
            chooseButton.Click += ChoosePdf;
            _openButton = new Button { Text = "Abrir PDF", Location = new Point(166, 569), Size = new Size(95, 34) };
            _openButton.Click += OpenPdf;
            var personalizedButton = new Button { Text = "Personalizado", Location = new Point(271, 569), Size = new Size(105, 34) };
            personalizedButton.Click += MarkPersonalized;
            var ignoreButton = new Button { Text = "Ignorar", Location = new Point(386, 569), Size = new Size(75, 34) };
            ignoreButton.Click += MarkIgnored;
            right.Controls.AddRange(new Control[] { _skuLabel, _statusLabel, _preview, _previewMessage, searchLabel, _searchText, candidateLabel, _candidateCombo, _pathLabel, unitsLabel, _unitsInput, _confirmButton, chooseButton, _openButton, personalizedButton, ignoreButton });
            split.Panel2.Controls.Add(right);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White, Padding = new Padding(12) };
            var selectNone = new Button { Text = "Desmarcar todos", Dock = DockStyle.Left, Width = 125 };
            selectNone.Click += delegate { SetAllChecks(false); };
            var selectAll = new Button { Text = "Marcar todos", Dock = DockStyle.Left, Width = 115 };
            selectAll.Click += delegate { SetAllChecks(true); };
            // The OK DialogResult closes the dialog. Mappings are already saved by each action, so
            // closing does not save anything further.
            var accept = new Button { Text = "Concluir conferência", Dock = DockStyle.Right, Width = 165, DialogResult = DialogResult.OK };
            bottom.Controls.Add(selectNone);
            bottom.Controls.Add(selectAll);
            bottom.Controls.Add(accept);

            // The Fill container is added first so that the top and bottom panels, added later,
            // claim their edges before the grid area takes the remaining space.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(top);
            AcceptButton = accept;
            // Thumbnails are GDI images held in the cache, so they are released when the form
            // closes.
            FormClosed += DisposeThumbnails;
            RefreshRows();
            RefreshSummary();
            // Selecting the first row raises SelectionChanged, which fills the detail panel before
            // the form is shown.
            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
            UiStyle.Apply(this);
            UiStyle.KeepSplitterResponsive(split, 0.59);
        }

        /// <summary>
        /// Clears and re-adds every row from _items, so status, units and PDF name always reflect
        /// the item objects.
        /// </summary>
        private void RefreshRows()
        {
            // Checked state is remembered by item reference. A check survives the rebuild only
            // when the same SkuReviewItem instance is still in _items.
            var checkedItems = new HashSet<SkuReviewItem>(_grid.Rows.Cast<DataGridViewRow>().Where(row => Convert.ToBoolean(row.Cells[0].Value ?? false)).Select(row => row.Tag as SkuReviewItem).Where(item => item != null));
            _grid.Rows.Clear();
            foreach (var item in _items)
            {
                string name = string.IsNullOrWhiteSpace(item.SuggestedPdf) ? "-" : Path.GetFileName(item.SuggestedPdf);
                // A saved mapping's units take priority over the units from the order line.
                int units = item.Mapping == null ? item.OrderItem.UnitsPerOrder : item.Mapping.UnitsPerOrder;
                int index = _grid.Rows.Add(checkedItems.Contains(item), item.Status, item.OrderItem.Sku, item.OrderItem.Quantity, units, name);
                var row = _grid.Rows[index];
                row.Tag = item;
                // The color checks are ordered: a name mismatch or an "incorreto" status turns the
                // row red before any other status is tested. A mismatched row with status
                // "Configurado" therefore shows red.
                if (item.PdfNameMismatch || item.Status.Contains("incorreto"))
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 226, 226);
                else if (item.Status.Contains("Conferir") || item.Status.Contains("confirmar"))
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 220);
                else if (item.Status == "PDF nao encontrado" || item.Status == "Arquivo nao encontrado")
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 232, 230);
                else if (item.Status == "Configurado")
                    row.DefaultCellStyle.BackColor = Color.FromArgb(230, 247, 236);
                else if (item.Status == "Personalizado")
                    row.DefaultCellStyle.BackColor = Color.FromArgb(232, 241, 252);
            }
        }

        /// <summary>
        /// SelectionChanged also fires while rows are cleared or rebuilt, and the early return
        /// covers the moment when nothing is selected.
        /// </summary>
        private void GridSelectionChanged(object sender, EventArgs e)
        {
            if (_grid.SelectedRows.Count == 0) return;
            // The current row is preferred because RefreshAfterChange moves the current cell
            // rather than setting Selected.
            var row = _grid.CurrentRow ?? _grid.SelectedRows[0];
            _current = row.Tag as SkuReviewItem;
            ShowCurrent();
            UpdateConfirmButton();
        }

        private void ShowCurrent()
        {
            // Nothing is shown when no item is current. The panel keeps its previous contents
            // until a row is selected again.
            if (_current == null) return;
            _skuLabel.Text = _current.OrderItem.Sku;
            _statusLabel.Text = "Situação: " + _current.Status.Replace("nao", "não").Replace("sugestao", "sugestão");
            // Clamped into 1..10000 so an out-of-range value does not throw. For example, a stored
            // 0 becomes 1 and 20000 becomes 10000.
            _unitsInput.Value = Math.Max(_unitsInput.Minimum, Math.Min(_unitsInput.Maximum, _current.Mapping == null ? _current.OrderItem.UnitsPerOrder : _current.Mapping.UnitsPerOrder));
            // Clearing the search box raises TextChanged. Without the flag, SearchChanged would
            // rebuild the list and overwrite SuggestedPdf with the first result.
            _loadingCandidates = true;
            _searchText.Clear();
            _candidateCombo.Items.Clear();
            var candidates = new List<string>(_current.Candidates);
            // The suggested PDF is kept at the top even if the matcher did not list it as a
            // candidate, for example a file picked by hand.
            if (!string.IsNullOrWhiteSpace(_current.SuggestedPdf) && !candidates.Contains(_current.SuggestedPdf, StringComparer.OrdinalIgnoreCase))
                candidates.Insert(0, _current.SuggestedPdf);
            foreach (var candidate in candidates) _candidateCombo.Items.Add(new CandidateOption(candidate, _store.ThemesFolder));
            // FindIndex returns -1 when no suggestion exists, and Math.Max turns that into 0.
            // Because the flag is set, that selection does not change SuggestedPdf.
            if (_candidateCombo.Items.Count > 0) _candidateCombo.SelectedIndex = Math.Max(0, candidates.FindIndex(candidate => string.Equals(candidate, _current.SuggestedPdf, StringComparison.OrdinalIgnoreCase)));
            _loadingCandidates = false;
            // Runs after the flag is cleared and before the preview, so the status line reflects
            // the mismatch check and not the plain label set above.
            UpdateCurrentMismatchState();
            ShowPreview(_current.SuggestedPdf);
        }

        /// <summary>
        /// An empty search restores the item's own candidates. Any text searches every PDF of the
        /// store instead.
        /// </summary>
        private void SearchChanged(object sender, EventArgs e)
        {
            if (_loadingCandidates || _current == null) return;
            var candidates = string.IsNullOrWhiteSpace(_searchText.Text)
                ? new List<string>(_current.Candidates)
                : SkuAutoMatcher.SearchPdfFiles(_allPdfFiles, _searchText.Text);
            // The suggestion is re-added only for an empty search, so search results are never
            // mixed with the current suggestion.
            if (string.IsNullOrWhiteSpace(_searchText.Text) && !string.IsNullOrWhiteSpace(_current.SuggestedPdf) && !candidates.Contains(_current.SuggestedPdf, StringComparer.OrdinalIgnoreCase))
                candidates.Insert(0, _current.SuggestedPdf);
            _loadingCandidates = true;
            _candidateCombo.Items.Clear();
            foreach (var candidate in candidates) _candidateCombo.Items.Add(new CandidateOption(candidate, _store.ThemesFolder));
            if (_candidateCombo.Items.Count > 0)
            {
                // The first result is taken as the new suggestion right away. The flag blocks
                // CandidateChanged, so the same update is done here directly.
                _candidateCombo.SelectedIndex = 0;
                var option = _candidateCombo.SelectedItem as CandidateOption;
                if (option != null)
                {
                    _current.SuggestedPdf = option.Path;
                    UpdateCurrentMismatchState();
                    ShowPreview(option.Path);
                }
            }
            else
            {
                // With no results, the preview is cleared but SuggestedPdf keeps its previous
                // value, so confirming still uses the earlier file.
                ShowPreview(string.Empty);
            }
            _loadingCandidates = false;
        }

        /// <summary>
        /// A candidate the user picks becomes the item's SuggestedPdf at once, in memory only;
        /// nothing is saved until a confirm action runs.
        /// </summary>
        private void CandidateChanged(object sender, EventArgs e)
        {
            if (_loadingCandidates || _current == null) return;
            var option = _candidateCombo.SelectedItem as CandidateOption;
            if (option == null) return;
            _current.SuggestedPdf = option.Path;
            UpdateCurrentMismatchState();
            ShowPreview(option.Path);
        }

        /// <summary>
        /// Recomputes the warning for _current after its PDF changes. The grid row is not redrawn
        /// here, so its color and status text update on the next RefreshRows.
        /// </summary>
        private void UpdateCurrentMismatchState()
        {
            if (_current == null || string.IsNullOrWhiteSpace(_current.SuggestedPdf)) return;
            bool approved = IsMismatchApprovedForThisFile(_current);
            // A file counts as mismatched only when no approval exists for this exact file and
            // SkuAutoMatcher.HasIdentityMatch finds no match between the order item and the file.
            _current.PdfNameMismatch = !approved && !SkuAutoMatcher.HasIdentityMatch(_current.OrderItem, _current.SuggestedPdf);
            if (_current.PdfNameMismatch)
            {
                _current.Status = "Possível vínculo incorreto";
                _statusLabel.Text = "ATENÇÃO: o nome do PDF não possui correspondência com o tema informado na etiqueta.";
                _statusLabel.ForeColor = Color.FromArgb(190, 55, 55);
            }
            else
            {
                // Only the warning status is reverted: to "Conferir sugestao" when nothing is
                // saved, or to "Configurado" when a mapping exists. Other statuses are left as
                // they are.
                if (_current.Status == "Possível vínculo incorreto") _current.Status = _current.Mapping == null ? "Conferir sugestao" : "Configurado";
                _statusLabel.Text = "Situação: " + _current.Status.Replace("nao", "não").Replace("sugestao", "sugestão");
                _statusLabel.ForeColor = Color.FromArgb(102, 112, 133);
            }
        }

        /// <summary>
        /// An approval belongs to the path of the saved mapping. Choosing any other file for the
        /// same SKU brings the warning back.
        /// </summary>
        private bool IsMismatchApprovedForThisFile(SkuReviewItem item)
        {
            if (item == null || item.Mapping == null || !item.Mapping.PdfNameMismatchApproved) return false;
            string mappedPath = SkuCatalogService.ResolvePdfPath(_store, item.Mapping);
            return string.Equals(mappedPath, item.SuggestedPdf, StringComparison.OrdinalIgnoreCase);
        }

        private void ShowPreview(string path)
        {
            _preview.Image = null;
            // An empty or missing path disables Confirm and Open and shows the message instead of
            // a thumbnail. GridSelectionChanged then recomputes Confirm's state from the checked
            // rows.
            bool exists = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            _previewMessage.Visible = !exists;
            // The personalized wording depends on the saved mapping, not on the path, so a
            // personalized SKU with an empty path shows that it is waiting for its PDF.
            _previewMessage.Text = _current != null && _current.Mapping != null && _current.Mapping.IsPersonalized
                ? "Produto personalizado\nAguardando o PDF deste pedido"
                : "Nenhum PDF disponível para visualizar";
            _confirmButton.Enabled = exists;
            _openButton.Enabled = exists;
            _pathLabel.Text = exists ? SkuCatalogService.MakeRelativePath(_store.ThemesFolder, path) : string.Empty;
            if (!exists) return;
            try
            {
                Image thumbnail;
                // Each file is rendered at most once per cache lifetime. A failed render is not
                // cached, so it is tried again the next time that file is shown.
                if (!_thumbnailCache.TryGetValue(path, out thumbnail))
                {
                    thumbnail = PdfPrintService.RenderThumbnail(path, 420, 310);
                    _thumbnailCache[path] = thumbnail;
                }
                _preview.Image = thumbnail;
                _previewMessage.Visible = false;
            }
            catch (Exception exception)
            {
                // The buttons stay enabled after a render failure because the file exists. Only
                // the preview shows the error.
                _previewMessage.Text = "Não foi possível gerar a miniatura:\n" + exception.Message;
                _previewMessage.Visible = true;
            }
        }

        private void ChoosePdf(object sender, EventArgs e)
        {
            if (_current == null) return;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Escolha o PDF correto para este SKU";
                dialog.Filter = "Arquivos PDF (*.pdf)|*.pdf";
                dialog.CheckFileExists = true;
                // An empty InitialDirectory is used when the themes folder is missing.
                dialog.InitialDirectory = Directory.Exists(_store.ThemesFolder) ? _store.ThemesFolder : string.Empty;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The picked file becomes the suggestion and the first candidate. ShowCurrent then
                // rebuilds the panel and re-runs the mismatch check for it.
                _current.SuggestedPdf = dialog.FileName;
                if (!_current.Candidates.Contains(dialog.FileName, StringComparer.OrdinalIgnoreCase)) _current.Candidates.Insert(0, dialog.FileName);
                ShowCurrent();
            }
        }

        /// <summary>
        /// Confirms every checked row, in grid order, or the current item when no row is checked.
        /// Only items whose SuggestedPdf exists are saved; the rest stay pending.
        /// </summary>
        private void ConfirmMapping(object sender, EventArgs e)
        {
            var selectedItems = _grid.Rows.Cast<DataGridViewRow>()
                .Where(row => Convert.ToBoolean(row.Cells[0].Value ?? false))
                .OrderBy(row => row.Index)
                .Select(row => row.Tag as SkuReviewItem)
                .Where(item => item != null)
                .Distinct()
                .ToList();
            if (selectedItems.Count == 0 && _current != null) selectedItems.Add(_current);

            // File.Exists returns false for null or empty paths, so items with no suggestion
            // simply count as not confirmable.
            int possibleCount = selectedItems.Count(item => File.Exists(item.SuggestedPdf));
            if (possibleCount == 0)
            {
                MessageBox.Show(this, "Nenhum dos SKUs selecionados possui um PDF válido.", "Nada para confirmar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The count prompt appears only for more than one item. A single item goes straight to
            // the name check.
            if (selectedItems.Count > 1 && MessageBox.Show(this, "Confirmar de uma vez " + possibleCount + " vínculo(s) com PDF?\n\nOs itens sem arquivo válido serão mantidos como pendentes.", "Confirmar vínculos selecionados", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // The warning covers only files that will actually be saved and that have neither a
            // stored approval for that file nor an identity match.
            var mismatches = selectedItems.Where(item => File.Exists(item.SuggestedPdf) && !IsMismatchApprovedForThisFile(item) && !SkuAutoMatcher.HasIdentityMatch(item.OrderItem, item.SuggestedPdf)).ToList();
            if (mismatches.Count > 0)
            {
                string examples = string.Join("\n", mismatches.Take(8).Select(item => "• " + item.OrderItem.Sku + "  →  " + Path.GetFileName(item.SuggestedPdf)).ToArray());
                // The list is capped at eight lines. For example, 11 mismatches show 8 SKU lines
                // plus "e mais 3 vínculo(s)".
                if (mismatches.Count > 8) examples += "\n• ... e mais " + (mismatches.Count - 8) + " vínculo(s)";
                if (MessageBox.Show(this, "O nome do PDF não parece corresponder ao tema informado na etiqueta:\n\n" + examples + "\n\nConfira a miniatura e o nome do arquivo. Deseja confirmar que o vínculo está correto e não mostrar este aviso novamente?", "Possível vínculo incorreto", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }

            // Answering Yes to the warning counts as approval. Each mismatched file saves
            // PdfNameMismatchApproved as true, so that file will not warn again.
            foreach (var item in selectedItems.Where(candidate => File.Exists(candidate.SuggestedPdf)))
            {
                var mapping = SkuAutoMatcher.NewMapping(_store, item.OrderItem, false, false, item.SuggestedPdf);
                // Only the item shown in the panel takes the units from the input box. Other
                // checked items keep their saved or order units.
                mapping.UnitsPerOrder = ReferenceEquals(item, _current) ? Convert.ToInt32(_unitsInput.Value) : (item.Mapping == null ? item.OrderItem.UnitsPerOrder : item.Mapping.UnitsPerOrder);
                mapping.PdfNameMismatchApproved = !SkuAutoMatcher.HasIdentityMatch(item.OrderItem, item.SuggestedPdf);
                _catalog.Save(mapping);
                item.Mapping = mapping;
                item.PdfNameMismatch = false;
                item.Status = "Configurado";
            }
            RefreshAfterChange();
        }

        /// <summary>
        /// The label counts checked rows, and the enabled state requires at least one target item
        /// with an existing file. With nothing checked, the current row is the only target.
        /// </summary>
        private void UpdateConfirmButton()
        {
            var checkedRows = _grid.Rows.Cast<DataGridViewRow>().Where(row => Convert.ToBoolean(row.Cells[0].Value ?? false)).ToList();
            int count = checkedRows.Count;
            _confirmButton.Text = count > 1 ? "Confirmar " + count + " marcados" : "Confirmar vínculo";
            var targetRows = count == 0 && _grid.CurrentRow != null ? (IEnumerable<DataGridViewRow>)new[] { _grid.CurrentRow } : checkedRows;
            _confirmButton.Enabled = targetRows.Select(row => row.Tag as SkuReviewItem).Any(item => item != null && File.Exists(item.SuggestedPdf));
        }

        private void SetAllChecks(bool value)
        {
            // Setting the cell values raises CellValueChanged for the checkbox column as well; the
            // explicit call still updates the button after the loop.
            foreach (DataGridViewRow row in _grid.Rows) row.Cells[0].Value = value;
            UpdateConfirmButton();
        }

        private void StoreChanged(object sender, EventArgs e)
        {
            // Ignores changes made by the code and cases where no entry is selected. Choosing the
            // store that is already active does nothing.
            if (_loadingStore || _storeCombo.SelectedIndex < 0) return;
            var selected = _stores.FirstOrDefault(item => string.Equals(item.Name, Convert.ToString(_storeCombo.SelectedItem), StringComparison.OrdinalIgnoreCase));
            if (selected == null || string.Equals(selected.Name, _store.Name, StringComparison.OrdinalIgnoreCase)) return;
            var result = MessageBox.Show(this, "Trocar a busca de PDFs para a loja '" + selected.Name + "'?\n\nA lista de etiquetas será mantida e os arquivos serão procurados novamente na pasta dessa loja.", "Trocar loja dos PDFs", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                // On No, the previous store is selected again under the guard, so the revert does
                // not prompt a second time.
                _loadingStore = true;
                _storeCombo.SelectedItem = _store.Name;
                _loadingStore = false;
                return;
            }

            // Thumbnails are disposed before the store is replaced because the cache is keyed by
            // paths of the old folder. Distinct avoids disposing one Image twice.
            foreach (var image in _thumbnailCache.Values.Distinct()) image.Dispose();
            _thumbnailCache.Clear();
            _store = selected;
            _allPdfFiles = SkuAutoMatcher.GetPdfFiles(_store.ThemesFolder);
            // Items are rebuilt from the same summary against the new store, so suggestions,
            // mappings and statuses all come from the new folder.
            _items = SkuAutoMatcher.Build(_summary, _store, _catalog);
            // Clearing _current means the panel is filled again only when the row selection below
            // raises SelectionChanged.
            _current = null;
            RefreshRows();
            RefreshSummary();
            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
        }

        /// <summary>
        /// Saves a mapping with no PDF for the current item only; checked rows are not affected.
        /// RefreshSummary then counts its orders under Personalizados instead of Pendentes.
        /// </summary>
        private void MarkPersonalized(object sender, EventArgs e)
        {
            if (_current == null) return;
            var mapping = SkuAutoMatcher.NewMapping(_store, _current.OrderItem, true, false, string.Empty);
            mapping.UnitsPerOrder = Convert.ToInt32(_unitsInput.Value);
            _catalog.Save(mapping);
            _current.Mapping = mapping;
            _current.SuggestedPdf = string.Empty;
            _current.Status = "Personalizado";
            RefreshAfterChange();
        }

        private void MarkIgnored(object sender, EventArgs e)
        {
            if (_current == null) return;
            // Same as MarkPersonalized but with the other flag set and the route set to "Ignorar".
            // RefreshSummary leaves ignored items out of every count.
            var mapping = SkuAutoMatcher.NewMapping(_store, _current.OrderItem, false, true, string.Empty);
            mapping.UnitsPerOrder = Convert.ToInt32(_unitsInput.Value);
            mapping.Route = "Ignorar";
            _catalog.Save(mapping);
            _current.Mapping = mapping;
            _current.SuggestedPdf = string.Empty;
            _current.Status = "Ignorado";
            RefreshAfterChange();
        }

        private void OpenPdf(object sender, EventArgs e)
        {
            if (_current == null || !File.Exists(_current.SuggestedPdf)) return;
            // Shell execution opens the file with whatever program the system has registered for
            // PDFs. A failure is shown to the user and not rethrown.
            try { Process.Start(new ProcessStartInfo(_current.SuggestedPdf) { UseShellExecute = true }); }
            catch (Exception exception) { MessageBox.Show(this, "Não foi possível abrir o PDF:\n" + exception.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void RefreshAfterChange()
        {
            // Rows are rebuilt, so the current row is restored by position. When nothing is
            // selected, the first row is used.
            int index = _grid.SelectedRows.Count == 0 ? 0 : _grid.SelectedRows[0].Index;
            RefreshRows();
            RefreshSummary();
            // Making the row current raises SelectionChanged, which refreshes the detail panel for
            // the rebuilt item.
            if (index >= 0 && index < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[index].Cells[1];
        }

        /// <summary>
        /// Uses three units: sheets for linked items, orders for personalized ones and SKUs for
        /// pending ones. For example, Quantity 3 with UnitsPerOrder 2 adds 6 sheets.
        /// </summary>
        private void RefreshSummary()
        {
            int mapped = 0;
            int personalized = 0;
            int pending = 0;
            foreach (var item in _items)
            {
                // Checks run in order, so a personalized or ignored mapping is never counted as
                // pending, even when its name does not match.
                if (item.Mapping != null && item.Mapping.IsPersonalized) personalized += item.OrderItem.Quantity;
                else if (item.Mapping != null && item.Mapping.IsIgnored) { }
                else if (item.PdfNameMismatch) pending++;
                else if (item.Mapping != null && File.Exists(SkuCatalogService.ResolvePdfPath(_store, item.Mapping))) mapped += item.OrderItem.Quantity * item.Mapping.UnitsPerOrder;
                else pending++;
            }
            _summaryLabel.Text = string.Format("Caixinhas vinculadas: {0:N0} folhas   |   Personalizados: {1:N0} pedido(s)   |   Pendentes: {2:N0} SKU(s)", mapped, personalized, pending);
        }

        private void DisposeThumbnails(object sender, FormClosedEventArgs e)
        {
            foreach (var image in _thumbnailCache.Values.Distinct()) image.Dispose();
            _thumbnailCache.Clear();
        }

        /// <summary>
        /// Combo entry that keeps the full path for selection. ComboBox displays ToString, so the
        /// user sees the path relative to the store's themes folder.
        /// </summary>
        private sealed class CandidateOption
        {
            private readonly string _display;
            public string Path { get; private set; }
            public CandidateOption(string path, string root) { Path = path; _display = SkuCatalogService.MakeRelativePath(root, path); }
            public override string ToString() { return _display; }
        }
    }
}
