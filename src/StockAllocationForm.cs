/*
 * Lets the user set, for each job of a production plan, how many requested units come from ready
 * stock, and then redistributes the remaining printing. The constructor snapshots every job and
 * the plan's reviewed flag, builds the grid and side panel, and fills the rows. Selecting a row
 * loads its quantity and a cached PDF thumbnail; applying writes stock, copies and status back to
 * the job and redraws. Confirm rebalances the plan across the filtered printers, marks it reviewed
 * and saves it. On any other close the snapshots are restored, and thumbnails are disposed on
 * every close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VeltaTra
{
    /// <summary>
    /// Edits the plan's jobs in place; the snapshots taken in the constructor are what make Cancel
    /// reversible.
    /// </summary>
    public sealed class StockAllocationForm : Form
    {
        private readonly ProductionPlan _plan;
        private readonly List<string> _printers;
        private readonly ProductionBatchService _batchService;
        private readonly DataGridView _grid;
        private readonly PictureBox _preview;
        private readonly Label _previewMessage;
        private readonly Label _summary;
        private readonly NumericUpDown _quantity;
        private readonly bool _originalReviewed;
        /// <summary>
        /// Keys compare case-insensitively, so paths that differ only in letter case share one
        /// rendered thumbnail.
        /// </summary>
        private readonly Dictionary<string, Image> _thumbnailCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one snapshot per job, captured before any edit, which HandleClosed uses to undo
        /// changes when the dialog is not confirmed.
        /// </summary>
        private readonly Dictionary<ProductionJob, StockSnapshot> _originalValues = new Dictionary<ProductionJob, StockSnapshot>();

        public StockAllocationForm(ProductionPlan plan, IEnumerable<string> printerNames, ProductionBatchService batchService)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            _plan = plan;
            // Drops blank names and the name "Estoque" in any case, and removes case-insensitive
            // duplicates, because only this list reaches RebalanceAfterStock; a null sequence
            // gives an empty list.
            _printers = (printerNames ?? new string[0])
                .Where(name => !string.IsNullOrWhiteSpace(name) && !string.Equals(name, "Estoque", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _batchService = batchService ?? new ProductionBatchService();
            // Captured so that a cancelled dialog can put the plan's reviewed flag back as it was.
            _originalReviewed = plan.StockReviewed;
            // Snapshots must be taken before RefreshRows runs, because RefreshRows itself can
            // change RequestedCopies.
            foreach (ProductionJob job in plan.Jobs) _originalValues[job] = new StockSnapshot(job);
            Text = "Estoque antes da distribuição - LotePrint";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(980, 650); Size = new Size(1220, 760); Font = new Font("Segoe UI", 9F);
            var header = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Color.FromArgb(23, 105, 170), Padding = new Padding(20) };
            var title = new Label { Text = "Definir o que será atendido pelo estoque", ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold), AutoSize = true, Location = new Point(20, 14) };
            _summary = new Label { ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), AutoSize = true, Location = new Point(23, 56) };
            header.Controls.AddRange(new Control[] { title, _summary });
            var split = new SplitContainer { Dock = DockStyle.Fill };
            _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoGenerateColumns = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, MultiSelect = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Modelo", Width = 110 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SKU / tema", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 220 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "PDF vinculado", Width = 230 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Pedido", Width = 75 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Estoque", Width = 75 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Imprimir", Width = 75 });
            // Fires on every change of the current row, including the changes caused by Rows.Clear
            // and by re-adding rows in RefreshRows.
            _grid.SelectionChanged += (_, __) => ShowSelected();
            split.Panel1.Controls.Add(_grid);
            var side = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Color.FromArgb(244, 246, 248) };
            var previewTitle = new Label { Text = "PDF vinculado", Font = new Font("Segoe UI", 11F, FontStyle.Bold), AutoSize = true, Location = new Point(16, 16) };
            _preview = new PictureBox { Location = new Point(16, 48), Size = new Size(355, 355), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom };
            _previewMessage = new Label { Location = _preview.Location, Size = _preview.Size, Anchor = _preview.Anchor, BackColor = Color.White, ForeColor = Color.FromArgb(92, 103, 125), TextAlign = ContentAlignment.MiddleCenter };
            var quantityLabel = new Label { Text = "Quantidade pronta no estoque:", AutoSize = true, Location = new Point(16, 430) };
            _quantity = new NumericUpDown { Minimum = 0, Maximum = 1000000, ThousandsSeparator = true, Location = new Point(16, 454), Size = new Size(170, 28) };
            var apply = new Button { Text = "Aplicar nesta linha", Location = new Point(196, 451), Size = new Size(160, 34) };
            apply.Click += ApplySelected;
            var zero = new Button { Text = "Zerar estoque", Location = new Point(16, 496), Size = new Size(160, 34) };
            // Sets the spin box to zero and applies it to the current row at once; the spin box
            // alone changes nothing until it is applied.
            zero.Click += (_, __) => { _quantity.Value = 0; ApplySelected(null, EventArgs.Empty); };
            var note = new Label { Text = "A quantidade será descontada antes de dividir os trabalhos entre as impressoras.", Location = new Point(16, 548), Size = new Size(350, 54), ForeColor = Color.FromArgb(92, 103, 125) };
            side.Controls.AddRange(new Control[] { previewTitle, _preview, _previewMessage, quantityLabel, _quantity, apply, zero, note });
            split.Panel2.Controls.Add(side);
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White, Padding = new Padding(12) };
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 110 };
            // Because DialogResult is OK, the form closes after Confirm runs, and HandleClosed then
            // keeps the edits.
            var confirm = new Button { Text = "Confirmar estoque e distribuir", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 230, BackColor = Color.FromArgb(36, 148, 82), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            confirm.Click += Confirm;
            footer.Controls.Add(cancel); footer.Controls.Add(confirm);
            Controls.Add(split); Controls.Add(footer); Controls.Add(header);
            AcceptButton = confirm; CancelButton = cancel;
            FormClosed += HandleClosed;
            // Filling the rows here also makes the first row current, which loads its quantity and
            // preview.
            RefreshRows();
            UiStyle.Apply(this);
            UiStyle.KeepSplitterResponsive(split, 0.66);
        }

        private void RefreshRows()
        {
            // The current job is kept by reference so the same row can be made current again
            // after Rows.Clear.
            ProductionJob current = _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as ProductionJob;
            _grid.Rows.Clear();
            foreach (ProductionJob job in _plan.Jobs)
            {
                // A job with no requested count gets one derived from what is printed plus what is
                // in stock, each clamped at zero; Copies 7 and StockCopies 3 give 10.
                if (job.RequestedCopies <= 0) job.RequestedCopies = Math.Max(0, job.Copies) + Math.Max(0, job.StockCopies);
                int index = _grid.Rows.Add(job.ProductType, job.Sku, Path.GetFileName(job.PdfPath), job.EffectiveRequestedCopies, job.StockCopies, job.Copies);
                _grid.Rows[index].Tag = job;
                // Cor bem suave, sem mudar a família visual do Painel.
                if (job.StockCopies > 0) _grid.Rows[index].DefaultCellStyle.BackColor = Color.FromArgb(230, 247, 236);
                if (object.ReferenceEquals(job, current)) _grid.CurrentCell = _grid.Rows[index].Cells[0];
            }
            _summary.Text = string.Format("Pedido: {0:N0} unidade(s)   |   Estoque: {1:N0}   |   Será impresso: {2:N0} folha(s)",
                _plan.Jobs.Sum(job => job.EffectiveRequestedCopies), _plan.TotalStockUnits, _plan.TotalSheets);
            // When no earlier row was made current again, the first row becomes current, so the
            // side panel shows an item whenever rows exist.
            if (_grid.Rows.Count > 0 && _grid.SelectedRows.Count == 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];
        }

        private void ShowSelected()
        {
            ProductionJob job = _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as ProductionJob;
            // The preview is cleared and the message shown first, so every early return below
            // leaves the message visible.
            _preview.Image = null; _previewMessage.Visible = true;
            if (job == null) { _previewMessage.Text = "Selecione um item."; return; }
            // Maximum is set before Value because NumericUpDown rejects a Value outside its range;
            // for the same reason the next line clamps the job's stock into 0..Maximum.
            _quantity.Maximum = Math.Max(0, job.EffectiveRequestedCopies);
            _quantity.Value = Math.Min(_quantity.Maximum, Math.Max(_quantity.Minimum, job.StockCopies));
            _previewMessage.Text = Path.GetFileName(job.PdfPath);
            // A missing file returns before the cache is checked, so nothing is rendered or cached
            // for it.
            if (!File.Exists(job.PdfPath)) { _previewMessage.Text = "PDF não encontrado:\n" + Path.GetFileName(job.PdfPath); return; }
            // Rendering errors are shown as text in the preview area, and a failed render is not
            // cached, so it is tried again the next time the row is selected.
            try
            {
                Image image;
                if (!_thumbnailCache.TryGetValue(job.PdfPath, out image))
                {
                    image = PdfPrintService.RenderThumbnail(job.PdfPath, 520, 520);
                    _thumbnailCache[job.PdfPath] = image;
                }
                _preview.Image = image; _previewMessage.Visible = false;
            }
            catch (Exception ex) { _previewMessage.Text = "Não foi possível visualizar o PDF:\n" + ex.Message; }
        }

        private void ApplySelected(object sender, EventArgs e)
        {
            ProductionJob job = _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as ProductionJob;
            if (job == null) return;
            // The requested count is fixed before splitting, so the stock and copies written below
            // always add up to it.
            int requested = Math.Max(0, job.EffectiveRequestedCopies);
            job.RequestedCopies = requested;
            // Clamps stock to 0..requested; with requested 10 and quantity 4, StockCopies becomes
            // 4 and Copies 6.
            job.StockCopies = Math.Max(0, Math.Min(requested, Convert.ToInt32(_quantity.Value)));
            job.Copies = requested - job.StockCopies;
            // That example gives "Aguardando - estoque parcial"; quantity 10 gives Copies 0 and
            // "Atendido pelo estoque"; quantity 0 gives "Aguardando".
            job.Status = job.Copies == 0 && job.StockCopies > 0 ? "Atendido pelo estoque" : (job.StockCopies > 0 ? "Aguardando - estoque parcial" : "Aguardando");
            // Redraws the rows and the summary, and keeps this job's row current.
            RefreshRows();
        }

        private void Confirm(object sender, EventArgs e)
        {
            // Applies whatever is in the spin box to the current row first, so a value that was
            // typed but not yet applied is kept.
            ApplySelected(null, EventArgs.Empty);
            // Stock amounts are final before the plan is rebalanced across the printers, and the
            // plan is saved only after it is marked reviewed.
            ProductionPlanService.RebalanceAfterStock(_plan, _printers);
            _plan.StockReviewed = true;
            _batchService.Save(_plan);
        }

        private void HandleClosed(object sender, FormClosedEventArgs e)
        {
            // Cancel, the close box and Escape all arrive here with a result other than OK, and
            // every job is restored field by field, including PrinterName.
            if (DialogResult != DialogResult.OK)
            {
                foreach (KeyValuePair<ProductionJob, StockSnapshot> entry in _originalValues) entry.Value.Restore(entry.Key);
                _plan.StockReviewed = _originalReviewed;
            }
            // Runs on every close. Distinct keeps an image stored under more than one key from
            // being disposed twice.
            foreach (Image image in _thumbnailCache.Values.Distinct()) image.Dispose();
            _thumbnailCache.Clear();
        }

        /// <summary>
        /// Holds the five job fields that Restore writes back; PrinterName is kept alongside the
        /// stock and status fields.
        /// </summary>
        private sealed class StockSnapshot
        {
            private readonly string _printer;
            private readonly int _copies;
            private readonly int _requested;
            private readonly int _stock;
            private readonly string _status;
            public StockSnapshot(ProductionJob job)
            {
                _printer = job.PrinterName; _copies = job.Copies; _requested = job.RequestedCopies; _stock = job.StockCopies; _status = job.Status;
            }
            public void Restore(ProductionJob job)
            {
                job.PrinterName = _printer; job.Copies = _copies; job.RequestedCopies = _requested; job.StockCopies = _stock; job.Status = _status;
            }
        }
    }
}
