/*
 * Shows a production plan's print jobs in a grid, lets the operator reorder them and adjust stock
 * coverage, and then sends each pending PDF to its printer in table order. Every change to the
 * order, the stock or a job's status is written back through the batch service, so the saved plan
 * follows the grid. Print history gets one record per send attempt. Completion has two paths: a
 * job whose status starts with "Enviado" counts as sent, and a job with zero copies but some stock
 * counts as served by stock. The grid, progress bar, summary labels and start button are all
 * recomputed from the jobs after each step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace VeltaTra
{
    public sealed class ProductionPrintForm : Form
    {
        /// <summary>
        /// The plan whose Jobs list order is the print order. Moving rows, stock edits and sending
        /// all mutate these job objects directly.
        /// </summary>
        private readonly ProductionPlan _plan;
        private readonly PrintHistoryService _historyService;
        private readonly ProductionBatchService _batchService;
        private readonly DataGridView _grid;
        private readonly ProgressBar _progress;
        private readonly Label _progressLabel;
        private readonly Label _statusSummaryLabel;
        private readonly Label _headerSummaryLabel;
        private readonly Label _printerDistributionLabel;
        private readonly Button _startButton;
        private readonly Button _closeButton;
        private readonly ComboBox _preferencesPrinterCombo;
        /// <summary>
        /// Set only while the send loop runs. The reorder, stock and close handlers check it so
        /// they cannot change jobs while a send is in progress.
        /// </summary>
        private bool _isPrinting;
        /// <summary>
        /// Once set, the form only displays the plan. StartPrinting returns at once, and the
        /// summary refresh keeps the start button disabled and its blocked caption.
        /// </summary>
        private bool _previewOnly;

        internal bool IsPreviewOnly
        {
            get { return _previewOnly; }
        }

        /// <summary>
        /// Meant to be called after construction, because it overwrites the title, button and
        /// progress text the constructor set. Later refreshes keep the button blocked because they
        /// check the flag.
        /// </summary>
        internal void SetPreviewOnly()
        {
            _previewOnly = true;
            Text = "Plano final • SIMULAÇÃO • nenhuma impressão será enviada";
            _startButton.Enabled = false;
            _startButton.Text = "Impressão bloqueada (simulação)";
            _progressLabel.Text = "Confira a distribuição. Os trabalhos não foram enviados e não serão registrados como impressos.";
        }

        /// <summary>
        /// True when every job is sent or stock-only. The summary refresh, the zero-pending early
        /// exit and the end of a full run recompute it, and the finally block uses it to decide
        /// whether the start button is enabled again.
        /// </summary>
        public bool AllJobsSent { get; private set; }

        public ProductionPrintForm(ProductionPlan plan, PrintHistoryService historyService)
            : this(plan, historyService, new ProductionBatchService())
        {
        }

        public ProductionPrintForm(ProductionPlan plan, PrintHistoryService historyService, ProductionBatchService batchService)
        {
            Text = "Distribuir e imprimir produção - LotePrint";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(980, 620);
            Size = new Size(1160, 720);
            Font = new Font("Segoe UI", 9F);
            _plan = plan;
            _historyService = historyService;
            _batchService = batchService;

            // Docked panels are laid out in reverse of the order they are added at the end of the
            // constructor. The header is added last, so it takes the top edge first, and the grid,
            // added first, fills what remains.
            var top = new Panel { Dock = DockStyle.Top, Height = 140, BackColor = Color.FromArgb(23, 105, 170) };
            var title = new Label { Text = "Plano de impressão da produção", ForeColor = Color.White, Font = new Font("Segoe UI", 17F, FontStyle.Bold), AutoSize = true, Location = new Point(20, 14) };
            _headerSummaryLabel = new Label { Text = string.Format("Loja: {0}   |   {1:N0} folhas   |   {2} trabalhos   |   {3} personalizado(s) separado(s)", plan.StoreName, plan.TotalSheets, plan.Jobs.Count, plan.PersonalizedOrders), ForeColor = Color.White, AutoSize = true, Location = new Point(23, 53) };
            // Sums sheets per printer name for the header line. For example, two jobs of 30 and 20
            // sheets on one printer show as that printer's name followed by ": 50".
            var distribution = string.Join("   |   ", plan.Jobs.GroupBy(job => job.PrinterName).Select(group => group.Key + ": " + group.Sum(job => job.Sheets).ToString("N0")).ToArray());
            _printerDistributionLabel = new Label { Text = distribution, ForeColor = Color.FromArgb(224, 239, 252), AutoSize = true, Location = new Point(23, 78) };
            _statusSummaryLabel = new Label { Text = string.Empty, ForeColor = Color.White, Font = new Font("Segoe UI", 10F, FontStyle.Bold), AutoSize = true, Location = new Point(23, 105) };
            var actionPanel = new Panel { Dock = DockStyle.Right, Width = 245, Padding = new Padding(14, 24, 14, 24), BackColor = Color.FromArgb(23, 105, 170) };
            _startButton = new Button { Text = string.Format("ENVIAR PARA IMPRESSÃO\n{0:N0} FOLHAS", plan.TotalSheets), Dock = DockStyle.Fill, BackColor = Color.FromArgb(36, 148, 82), ForeColor = Color.White, Font = new Font("Segoe UI", 10F, FontStyle.Bold), FlatStyle = FlatStyle.Flat };
            _startButton.FlatAppearance.BorderColor = Color.FromArgb(26, 117, 63);
            _startButton.Click += StartPrinting;
            actionPanel.Controls.Add(_startButton);
            top.Controls.AddRange(new Control[] { title, _headerSummaryLabel, _printerDistributionLabel, _statusSummaryLabel, actionPanel });

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                MultiSelect = true,
                RowHeadersVisible = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            // The cell indexes used in RefreshRows depend on this column order: 0 for order, 1 for
            // printer, 5 for copies, 6 for stock, 7 for sheets and 8 for status.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ordem", Width = 58 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Impressora", Width = 150 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Modelo", Width = 125 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SKU", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 250 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "PDF", Width = 240 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Imprimir", Width = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Estoque", Width = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Folhas", Width = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Situação", Width = 130 });

            var orderPanel = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White, Padding = new Padding(14, 10, 14, 10), AutoScroll = true, AutoScrollMinSize = new Size(1110, 50) };
            var orderLabel = new Label { Text = "Ordem de impressão: selecione uma ou várias linhas e escolha o que deve ser enviado primeiro.", AutoSize = true, Location = new Point(15, 18), ForeColor = Color.FromArgb(70, 83, 105) };
            var moveEarlierButton = new Button { Text = "▲ Imprimir antes", Size = new Size(145, 34), Location = new Point(790, 10), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            moveEarlierButton.Click += MoveSelectedEarlier;
            var moveLaterButton = new Button { Text = "▼ Imprimir depois", Size = new Size(155, 34), Location = new Point(945, 10), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            moveLaterButton.Click += MoveSelectedLater;
            orderPanel.Controls.AddRange(new Control[] { orderLabel, moveEarlierButton, moveLaterButton });

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 150,
                BackColor = Color.FromArgb(244, 246, 248),
                Padding = new Padding(14),
                AutoScroll = true,
                AutoScrollMinSize = new Size(1120, 145)
            };
            _progressLabel = new Label { Text = "Confira a distribuição e as preferências antes de iniciar.", AutoSize = true, Location = new Point(15, 10) };
            // At least 1 so the bar keeps a non-empty range when the plan has zero sheets.
            // RefreshProgressSummary resets it anyway.
            _progress = new ProgressBar { Location = new Point(15, 38), Height = 18, Width = 700, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Minimum = 0, Maximum = Math.Max(1, plan.TotalSheets) };
            var preferencesLabel = new Label { Text = "Preferências:", AutoSize = true, Location = new Point(15, 72) };
            _preferencesPrinterCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(92, 68), Size = new Size(235, 27) };
            // Each printer name appears once in the preferences list, with duplicates that differ
            // only in case collapsed to the first spelling seen.
            foreach (string printerName in plan.Jobs.Select(job => job.PrinterName).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _preferencesPrinterCombo.Items.Add(printerName);
            }
            if (_preferencesPrinterCombo.Items.Count > 0) _preferencesPrinterCombo.SelectedIndex = 0;
            var preferencesButton = new Button { Text = "Abrir preferências", Location = new Point(337, 66), Size = new Size(135, 32) };
            preferencesButton.Click += OpenPrinterPreferences;
            var stockButton = new Button { Text = "Revisar estoque e PDFs...", Location = new Point(486, 66), Size = new Size(205, 32) };
            stockButton.Click += ReviewStockAndPdfs;
            var helpLabel = new Label { Text = "O estoque é descontado antes de recalcular a divisão entre as impressoras.", AutoSize = true, ForeColor = Color.FromArgb(92, 103, 125), Location = new Point(15, 112) };
            _closeButton = new Button { Text = "Fechar", DialogResult = DialogResult.Cancel, Location = new Point(1035, 104), Size = new Size(105, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            bottom.Controls.AddRange(new Control[] { _progressLabel, _progress, preferencesLabel, _preferencesPrinterCombo, preferencesButton, stockButton, helpLabel, _closeButton });

            Controls.Add(_grid); Controls.Add(bottom); Controls.Add(orderPanel); Controls.Add(top);
            CancelButton = _closeButton;
            FormClosing += PreventClosingWhilePrinting;
            // Fills the grid with no selection, then colors rows and computes the summary so the
            // first view matches the saved job statuses.
            RebuildGrid(new ProductionJob[0]);
            RefreshRows();
            RefreshProgressSummary();
            UiStyle.Apply(this);
        }

        /// <summary>
        /// Clears all rows and recreates one row per job in plan order. Each row's Tag holds its
        /// job, and every handler maps grid rows back to jobs through that Tag. Rows whose jobs are
        /// in selectedJobs are selected again, so a reorder keeps the same jobs highlighted.
        /// </summary>
        private void RebuildGrid(IEnumerable<ProductionJob> selectedJobs)
        {
            ProductionJob[] selected = (selectedJobs ?? new ProductionJob[0]).Where(job => job != null).Distinct().ToArray();
            _grid.Rows.Clear();
            for (int index = 0; index < _plan.Jobs.Count; index++)
            {
                ProductionJob job = _plan.Jobs[index];
                // Backfills the requested quantity from what is printed plus what stock covers.
                // For example, 4 copies with 2 from stock gives 6. Negative stock counts as 0
                // here.
                if (job.RequestedCopies <= 0) job.RequestedCopies = job.Copies + Math.Max(0, job.StockCopies);
                int rowIndex = _grid.Rows.Add(index + 1, job.PrinterName, job.ProductType, job.Sku, Path.GetFileName(job.PdfPath), job.Copies, job.StockCopies, job.Sheets, job.Status);
                _grid.Rows[rowIndex].Tag = job;
                _grid.Rows[rowIndex].Selected = selected.Contains(job);
            }
        }

        private void MoveSelectedEarlier(object sender, EventArgs e) { MoveSelectedJobs(true); }
        private void MoveSelectedLater(object sender, EventArgs e) { MoveSelectedJobs(false); }

        /// <summary>
        /// Ignores completed rows, so only pending jobs are moved. The order service rearranges
        /// _plan.Jobs itself, and the new order is saved before the grid is rebuilt from it.
        /// StartPrinting walks the list by index, so the saved order is the send order.
        /// </summary>
        private void MoveSelectedJobs(bool earlier)
        {
            if (_isPrinting) return;
            ProductionJob[] selected = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag as ProductionJob).Where(job => job != null && !IsCompleted(job)).Distinct().ToArray();
            if (selected.Length == 0)
            {
                MessageBox.Show(this, "Selecione ao menos uma linha que ainda não foi concluída.", "Ordem de impressão", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ProductionOrderService.MoveSelected(_plan.Jobs, selected, earlier);
            _batchService.Save(_plan);
            // Passing the moved jobs keeps them selected, so repeated clicks keep moving the same
            // group.
            RebuildGrid(selected);
            RefreshRows();
            _progressLabel.Text = "Ordem atualizada e salva. A impressão seguirá a sequência numerada da tabela.";
        }

        private void OpenPrinterPreferences(object sender, EventArgs e)
        {
            // With no printers in the plan the combo stays unselected and nothing is opened.
            if (_preferencesPrinterCombo.SelectedIndex < 0) return;
            try
            {
                PrinterService.OpenPrintingPreferences(_preferencesPrinterCombo.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir as preferências desta impressora:\n\n" + ex.Message, "Preferências da impressora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sends pending jobs one at a time in list order. The handler is async and awaits each
        /// send, so the window keeps updating while _isPrinting blocks other edits. The run ends
        /// when every job has been tried, or early when the operator chooses Abort after a failure.
        /// The finally block always restores the buttons and saves the plan.
        /// </summary>
        private async void StartPrinting(object sender, EventArgs e)
        {
            if (_previewOnly) return;
            // Only unfinished jobs count. If their sheets sum to zero, nothing is sent and the
            // form closes with AllJobsSent computed, which is false if any unfinished job exists.
            int pendingSheets = _plan.Jobs.Where(job => !IsCompleted(job)).Sum(job => job.Sheets);
            if (pendingSheets == 0)
            {
                AllJobsSent = _plan.Jobs.All(IsCompleted);
                Close();
                return;
            }

            // Jobs whose status begins with "Interrompido" need an explicit yes. Otherwise their
            // PDFs are sent again in full.
            if (_plan.Jobs.Any(job => job.Status.StartsWith("Interrompido", StringComparison.OrdinalIgnoreCase)))
            {
                DialogResult interrupted = MessageBox.Show(this, "Há trabalhos que estavam sendo enviados quando o programa foi interrompido. Confira primeiro a impressão e a fila do Windows.\n\nSe continuar agora, esses PDFs serão reenviados por inteiro. Deseja continuar?", "Conferência necessária", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (interrupted != DialogResult.Yes) return;
            }

            DialogResult answer = MessageBox.Show(this, string.Format("Enviar agora {0:N0} folhas para as impressoras configuradas?\n\n{1:N0} unidade(s) deste lote serão atendidas pelo estoque.", pendingSheets, _plan.TotalStockUnits), "Confirmar produção", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            _startButton.Enabled = false;
            _closeButton.Enabled = false;
            _isPrinting = true;
            Cursor = Cursors.WaitCursor;

            // Printers prepared during this run only. The set starts empty, so each new run
            // prepares each printer again before its first job.
            var preparedPrinters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                for (int index = 0; index < _plan.Jobs.Count; index++)
                {
                    ProductionJob job = _plan.Jobs[index];
                    // Completed jobs, whether sent or stock-only, are skipped, so a second click
                    // resumes at the first unfinished job.
                    if (IsCompleted(job)) { RefreshProgressSummary(); continue; }
                    bool sent = false;
                    while (!sent)
                    {
                        // The in-flight status is saved before the send starts, so the stored plan
                        // shows which job was being sent if the process stops mid-send.
                        job.Status = "Enviando...";
                        _batchService.Save(_plan);
                        RefreshRows(); RefreshProgressSummary();
                        _progressLabel.Text = string.Format("Enviando {0} - {1:N0} folha(s) para {2}...", job.Sku, job.Sheets, job.PrinterName);
                        // Lets the yellow row color and the progress text paint before the send
                        // work begins.
                        Application.DoEvents();
                        try
                        {
                            // These are copied into locals so the background task reads fixed
                            // values, not the job object that the UI thread keeps updating.
                            string printerName = job.PrinterName;
                            string pdfPath = job.PdfPath;
                            int copies = job.Copies;
                            // A printer name enters the set, compared case-insensitively, only
                            // after its first send in this run succeeds. Preparation therefore
                            // runs again on a retry until one job reached that printer.
                            bool prepare = !preparedPrinters.Contains(printerName);
                            // Printer preparation and the PDF send run off the UI thread. The same
                            // prepare flag is passed to Print, so only the first send to each
                            // printer does the extra preparation step.
                            await Task.Run(() =>
                            {
                                if (prepare) PrinterService.PreparePrinterForFirstJob(printerName);
                                PdfPrintService.Print(pdfPath, printerName, copies, prepare);
                            });
                            preparedPrinters.Add(printerName);
                            job.Status = "Enviado";
                            SaveHistory(job, "Enviado", string.Empty);
                            _batchService.Save(_plan);
                            sent = true;
                        }
                        catch (Exception ex)
                        {
                            // Each failed attempt is saved as status and as history, so retries
                            // leave one history record per attempt.
                            job.Status = "Falhou";
                            SaveHistory(job, "Falhou", ex.Message);
                            _batchService.Save(_plan);
                            RefreshRows();
                            DialogResult result = MessageBox.Show(this, string.Format("Falha ao enviar o SKU {0} para {1}:\n\n{2}\n\nRepetir, ignorar este trabalho ou interromper o lote?", job.Sku, job.PrinterName, ex.Message), "Falha na impressão", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                            // Retry goes back to the top of the while loop, sets the status to
                            // "Enviando..." again and resends the same job.
                            if (result == DialogResult.Retry) continue;
                            if (result == DialogResult.Ignore)
                            {
                                // Ignore sets sent to true only to leave the retry loop. The
                                // status starts with "Falhou", not "Enviado", so the job stays
                                // unfinished and the next run tries it again.
                                job.Status = "Falhou - ignorado";
                                _batchService.Save(_plan);
                                sent = true;
                                continue;
                            }
                            _progressLabel.Text = "Lote interrompido. Os trabalhos enviados permanecem registrados.";
                            // Abort, or closing the message box, ends the run. The finally block
                            // still runs, and AllJobsSent keeps its last computed value (false,
                            // since this job is unfinished), so the start button is enabled again
                            // to resume.
                            return;
                        }
                    }
                    RefreshRows();
                    RefreshProgressSummary();
                }
                AllJobsSent = _plan.Jobs.All(IsCompleted);
                _progressLabel.Text = AllJobsSent ? "Todos os trabalhos foram enviados ou atendidos pelo estoque." : "O lote terminou com trabalhos ignorados ou com falha.";
                MessageBox.Show(this, _progressLabel.Text, "Produção finalizada", MessageBoxButtons.OK, AllJobsSent ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
                _isPrinting = false;
                _closeButton.Enabled = true;
                _startButton.Enabled = !AllJobsSent;
                _batchService.Save(_plan);
            }
        }

        /// <summary>
        /// Blocks every close, including the window's close box, while sends are in progress. The
        /// close button is also disabled during that time.
        /// </summary>
        private void PreventClosingWhilePrinting(object sender, FormClosingEventArgs e)
        {
            if (_isPrinting) e.Cancel = true;
        }

        /// <summary>
        /// Builds one history record for the job's current state. RequestedSheets always holds the
        /// planned sheets, but Sheets holds them only for "Enviado". For example, a failed 40-sheet
        /// job is recorded with 40 requested and 0 sheets.
        /// </summary>
        private void SaveHistory(ProductionJob job, string status, string error)
        {
            var record = new PrintRecord
            {
                StoreName = _plan.StoreName,
                PrinterName = job.PrinterName,
                Category = "Producao",
                Reason = "Pedido importado do UpSeller",
                Source = "UpSeller",
                PdfPath = job.PdfPath,
                Sku = job.Sku,
                ProductType = job.ProductType,
                PagesPerCopy = job.PagesPerCopy,
                Copies = job.Copies,
                RequestedSheets = job.Sheets,
                Sheets = status == "Enviado" ? job.Sheets : 0,
                Status = status,
                Error = error
            };
            // If the history write throws, the exception is discarded, so a history failure never
            // changes a job's status or stops the batch.
            try { _historyService.Save(record); } catch { }
        }

        /// <summary>
        /// Updates the cells of the existing rows in place without rebuilding them, so selection
        /// and scroll position stay the same. Row order still matches _plan.Jobs only because every
        /// reorder rebuilds the grid.
        /// </summary>
        private void RefreshRows()
        {
            for (int index = 0; index < _grid.Rows.Count; index++)
            {
                DataGridViewRow row = _grid.Rows[index];
                var job = row.Tag as ProductionJob;
                if (job == null) continue;
                row.Cells[0].Value = index + 1;
                row.Cells[1].Value = job.PrinterName;
                row.Cells[5].Value = job.Copies;
                row.Cells[6].Value = job.StockCopies;
                row.Cells[7].Value = job.Sheets;
                row.Cells[8].Value = job.Status;
                // The first matching rule sets the color: stock-only first, then sent, then
                // in-flight, failed and interrupted. Any other status gets white.
                if (IsStockOnly(job)) row.DefaultCellStyle.BackColor = Color.FromArgb(226, 242, 255);
                else if (IsSent(job)) row.DefaultCellStyle.BackColor = Color.FromArgb(230, 247, 236);
                else if (job.Status.StartsWith("Enviando")) row.DefaultCellStyle.BackColor = Color.FromArgb(255, 247, 204);
                else if (job.Status.StartsWith("Falhou")) row.DefaultCellStyle.BackColor = Color.FromArgb(255, 232, 230);
                else if (job.Status.StartsWith("Interrompido")) row.DefaultCellStyle.BackColor = Color.FromArgb(255, 238, 204);
                else row.DefaultCellStyle.BackColor = Color.White;
            }
        }

        /// <summary>
        /// Recomputes every count, the progress bar, the labels and the start button from the job
        /// statuses alone, so it can be called after any change. Stock-only jobs count as completed
        /// but add to neither sent nor remaining sheets. For example, 100 sent sheets and 50
        /// pending give a bar at 100 out of 150.
        /// </summary>
        private void RefreshProgressSummary()
        {
            int sentJobs = _plan.Jobs.Count(IsCompleted);
            int inProgress = _plan.Jobs.Count(job => job.Status.StartsWith("Enviando", StringComparison.OrdinalIgnoreCase));
            int attention = _plan.Jobs.Count(job => job.Status.StartsWith("Falhou", StringComparison.OrdinalIgnoreCase) || job.Status.StartsWith("Interrompido", StringComparison.OrdinalIgnoreCase));
            // A job can match more than one count, for example a stock-only job with a status
            // starting with "Falhou". The clamp keeps the waiting figure from going below zero.
            int waiting = Math.Max(0, _plan.Jobs.Count - sentJobs - inProgress - attention);
            int sentSheets = _plan.Jobs.Where(IsSent).Sum(job => job.Sheets);
            int remainingSheets = _plan.Jobs.Where(job => !IsCompleted(job)).Sum(job => job.Sheets);
            int totalWork = sentSheets + remainingSheets;
            AllJobsSent = _plan.Jobs.All(IsCompleted);

            _progress.Maximum = Math.Max(1, totalWork);
            // Keeps the value inside the bar's range, since ProgressBar throws when Value falls
            // outside Minimum..Maximum.
            _progress.Value = Math.Min(_progress.Maximum, Math.Max(_progress.Minimum, sentSheets));
            _statusSummaryLabel.Text = string.Format("Concluídos: {0} ({1:N0} folhas)   |   Estoque: {2:N0} un.   |   Em andamento: {3}   |   Aguardando: {4}   |   Atenção: {5}", sentJobs, sentSheets, _plan.TotalStockUnits, inProgress, waiting, attention);
            _headerSummaryLabel.Text = string.Format("Loja: {0}   |   {1:N0} folhas para imprimir   |   {2:N0} unidade(s) do estoque   |   {3} trabalhos", _plan.StoreName, _plan.TotalSheets, _plan.TotalStockUnits, _plan.Jobs.Count);
            _printerDistributionLabel.Text = string.Join("   |   ", _plan.Jobs.Where(job => job.Sheets > 0).GroupBy(job => job.PrinterName).Select(group => group.Key + ": " + group.Sum(job => job.Sheets).ToString("N0")).ToArray());
            _startButton.Text = remainingSheets == 0 ? "LOTE CONCLUÍDO\n100%" : string.Format("ENVIAR / CONTINUAR\n{0:N0} FOLHAS PENDENTES", remainingSheets);
            _startButton.Enabled = !_previewOnly && !_isPrinting && !AllJobsSent;
            if (_previewOnly) _startButton.Text = "Impressão bloqueada (simulação)";
        }

        /// <summary>
        /// The prefix test matches "Enviado" but not the in-flight "Enviando...", whose seventh
        /// letter differs.
        /// </summary>
        private static bool IsSent(ProductionJob job)
        {
            return job != null && !string.IsNullOrWhiteSpace(job.Status) &&
                job.Status.StartsWith("Enviado", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stock-only means no copies left to print and some stock assigned. A job that already has
        /// a sent status is excluded, so it counts as sent rather than as stock.
        /// </summary>
        private static bool IsStockOnly(ProductionJob job)
        {
            return job != null && job.Copies == 0 && job.StockCopies > 0 && !IsSent(job);
        }

        private static bool IsCompleted(ProductionJob job)
        {
            return IsSent(job) || IsStockOnly(job);
        }

        /// <summary>
        /// Stock can be reworked only before any job is sent. The dialog receives the real printer
        /// names, with blanks and "Estoque" left out, and is given the plan and batch service. The
        /// grid is rebuilt without a selection only after the dialog returns OK.
        /// </summary>
        private void ReviewStockAndPdfs(object sender, EventArgs e)
        {
            if (_isPrinting) return;
            if (_plan.Jobs.Any(IsSent))
            {
                MessageBox.Show(this, "O estoque não pode ser recalculado depois que parte do lote já foi enviada. Faça esse ajuste antes de iniciar a impressão.", "Lote já iniciado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var printerNames = _plan.Jobs.Select(job => job.PrinterName).Where(name => !string.IsNullOrWhiteSpace(name) && !string.Equals(name, "Estoque", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            using (var form = new StockAllocationForm(_plan, printerNames, _batchService))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
            }
            RebuildGrid(new ProductionJob[0]);
            RefreshRows();
            RefreshProgressSummary();
            _progressLabel.Text = "Estoque atualizado. A divisão das folhas foi recalculada entre as impressoras.";
        }

        /// <summary>
        /// Marks unsent rows as served by stock. With several rows, each gets its full requested
        /// quantity after a single confirmation. With one row, the operator enters a quantity, and
        /// cancelling changes nothing. The plan is saved after either path.
        /// </summary>
        private void ApplyStockToSelected(object sender, EventArgs e)
        {
            if (_isPrinting) return;
            ProductionJob[] selected = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag as ProductionJob).Where(job => job != null && !IsSent(job)).Distinct().ToArray();
            if (selected.Length == 0)
            {
                MessageBox.Show(this, "Selecione ao menos uma linha que ainda não foi enviada.", "Atender com estoque", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (selected.Length > 1)
            {
                DialogResult choice = MessageBox.Show(this, string.Format("Marcar todas as {0} linhas selecionadas como totalmente atendidas pelo estoque?", selected.Length), "Atender com estoque", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (choice != DialogResult.Yes) return;
                // Each selected job is covered completely, so each one ends as "Atendido pelo
                // estoque" with zero copies.
                foreach (ProductionJob item in selected) SetStockAllocation(item, item.EffectiveRequestedCopies);
            }
            else
            {
                ProductionJob job = selected[0];
                int? quantity = AskStockQuantity(job);
                if (!quantity.HasValue) return;
                SetStockAllocation(job, quantity.Value);
            }
            _batchService.Save(_plan);
            RefreshRows();
            RefreshProgressSummary();
        }

        /// <summary>
        /// Sends unsent rows that have any stock back to full printing. Only rows that have stock
        /// are selected, so the loop changes nothing when the warning below is shown.
        /// </summary>
        private void ResetStockForSelected(object sender, EventArgs e)
        {
            if (_isPrinting) return;
            ProductionJob[] selected = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag as ProductionJob).Where(job => job != null && !IsSent(job) && job.StockCopies > 0).Distinct().ToArray();
            foreach (ProductionJob item in selected) SetStockAllocation(item, 0);
            if (selected.Length == 0)
            {
                MessageBox.Show(this, "Selecione uma linha atendida total ou parcialmente pelo estoque.", "Voltar para impressão", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _batchService.Save(_plan);
            RefreshRows();
            RefreshProgressSummary();
        }

        /// <summary>
        /// Splits the requested quantity between stock and printing, and derives the status from
        /// the split. If the requested quantity is 10 and stock is 3, copies become 7 with a
        /// partial-stock status. If stock is 15, it is clamped to 10, copies become 0 and the job
        /// is stock-only. A requested quantity of 0 is raised to 1.
        /// </summary>
        private static void SetStockAllocation(ProductionJob job, int stockCopies)
        {
            int requested = Math.Max(1, job.EffectiveRequestedCopies);
            job.RequestedCopies = requested;
            job.StockCopies = Math.Max(0, Math.Min(requested, stockCopies));
            job.Copies = requested - job.StockCopies;
            job.Status = job.Copies == 0 ? "Atendido pelo estoque" : job.StockCopies > 0 ? "Aguardando - estoque parcial" : "Aguardando";
        }

        /// <summary>
        /// Shows a modal numeric prompt limited to 0 through the requested quantity. It returns the
        /// chosen count on Confirm and null on Cancel or when the dialog is closed.
        /// </summary>
        private int? AskStockQuantity(ProductionJob job)
        {
            using (var dialog = new Form())
            {
                dialog.Text = "Quantidade atendida pelo estoque";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false; dialog.MaximizeBox = false; dialog.ClientSize = new Size(490, 185);
                var prompt = new Label { Text = job.ProductType + " — " + job.Sku, AutoEllipsis = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Location = new Point(18, 16), Size = new Size(450, 28) };
                var helper = new Label { Text = string.Format("O pedido precisa de {0:N0} unidade(s). Quantas já estão prontas no estoque?", job.EffectiveRequestedCopies), Location = new Point(18, 53), Size = new Size(450, 36) };
                // The starting value is clamped to the maximum, because NumericUpDown throws when
                // Value is set outside Minimum..Maximum.
                var amount = new NumericUpDown { Minimum = 0, Maximum = job.EffectiveRequestedCopies, Value = Math.Min(job.StockCopies, job.EffectiveRequestedCopies), ThousandsSeparator = true, Location = new Point(18, 96), Size = new Size(170, 28) };
                var ok = new Button { Text = "Confirmar", DialogResult = DialogResult.OK, Location = new Point(263, 137), Size = new Size(100, 34) };
                var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(373, 137), Size = new Size(100, 34) };
                dialog.Controls.AddRange(new Control[] { prompt, helper, amount, ok, cancel });
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                UiStyle.Apply(dialog);
                return dialog.ShowDialog(this) == DialogResult.OK ? (int?)amount.Value : null;
            }
        }
    }
}
