using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VeltaTra
{
    /// <summary>
    /// Reporting window for sheet counts: the period and store selectors feed RefreshReport, which
    /// reads history for the chosen date range and fills the totals labels, the model ranking and a
    /// grid with one row per day and store. The export and adjustment buttons reuse the record
    /// lists from the last refresh. An adjustment triggers a fresh read.
    /// </summary>
    public sealed class ReportForm : Form
    {
        private readonly AppConfig _config;
        private readonly PrintHistoryService _historyService;
        private readonly ComboBox _periodCombo;
        private readonly ComboBox _storeCombo;
        private readonly DateTimePicker _fromPicker;
        private readonly DateTimePicker _toPicker;
        private readonly DataGridView _grid;
        private readonly Label _totalsLabel;
        private readonly Label _allStoresLabel;
        private readonly Panel _rankingPanel;
        private readonly Label _rankingLabel;
        /// <summary>
        /// Records of the current date range narrowed to the selected store. This is a separate
        /// list built with ToList, so filtering it never changes _allRecords. The CSV detail rows
        /// and the first CSV ranking read it.
        /// </summary>
        private List<PrintRecord> _records;
        /// <summary>
        /// Every store's records for the same date range. These feed the all-stores label and the
        /// store-wide CSV sections. Both lists are replaced on each successful refresh, so an
        /// export shows what the last refresh loaded.
        /// </summary>
        private List<PrintRecord> _allRecords;

        public ReportForm(AppConfig config, PrintHistoryService historyService)
        {
            Text = "Relatórios de impressão - LotePrint";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(940, 600);
            Size = new Size(1120, 720);
            Font = new Font("Segoe UI", 9F);
            _config = config;
            _historyService = historyService;
            _records = new List<PrintRecord>();
            _allRecords = new List<PrintRecord>();

            // AutoScrollMinSize lets the header scroll once the window is narrower than its
            // fixed-position controls, instead of clipping them.
            var header = new Panel { Dock = DockStyle.Top, Height = 225, BackColor = Color.White, Padding = new Padding(18), AutoScroll = true, AutoScrollMinSize = new Size(1065, 215) };
            var title = new Label
            {
                Text = "Controle de folhas e desperdício",
                Font = new Font("Segoe UI", 17F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 12)
            };

            _periodCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(20, 58),
                Width = 155
            };
            // The index of each entry drives ApplyPeriod and the picker handlers: 0 today, 1 this
            // week, 2 this month, 3 this year, 4 custom.
            _periodCombo.Items.AddRange(new object[] { "Hoje", "Esta semana", "Este mês", "Este ano", "Personalizado" });
            // The index is set before PeriodChanged is attached, so no refresh runs here. A
            // refresh at this point would fail, because _grid and the labels are not created yet.
            _periodCombo.SelectedIndex = 0;
            _periodCombo.SelectedIndexChanged += PeriodChanged;

            _fromPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(190, 58), Width = 115 };
            _toPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(315, 58), Width = 115 };
            // Only the custom period refreshes on a picker change. When ApplyPeriod sets both
            // pickers for a preset, these handlers do nothing, and ApplyPeriod refreshes once at
            // its end.
            _fromPicker.ValueChanged += delegate { if (_periodCombo.SelectedIndex == 4) RefreshReport(); };
            _toPicker.ValueChanged += delegate { if (_periodCombo.SelectedIndex == 4) RefreshReport(); };

            _storeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(445, 58), Width = 210 };
            // Index 0 means no store filter. RefreshReport filters only when the index is above 0.
            _storeCombo.Items.Add("Todas as lojas");
            foreach (StoreConfig store in config.Stores) { _storeCombo.Items.Add(store.Name); }
            // As with the period combo, the selection is made before the handler exists, so
            // construction triggers no early refresh.
            _storeCombo.SelectedIndex = 0;
            _storeCombo.SelectedIndexChanged += delegate { RefreshReport(); };

            Button refreshButton = new Button { Text = "Atualizar", Location = new Point(670, 56), Size = new Size(90, 30) };
            refreshButton.Click += delegate { RefreshReport(); };

            Button exportButton = new Button { Text = "Exportar CSV", Location = new Point(770, 56), Size = new Size(110, 30) };
            exportButton.Click += ExportCsv;

            Button adjustButton = new Button { Text = "Registrar ajuste", Location = new Point(890, 56), Size = new Size(120, 30) };
            adjustButton.Click += AddAdjustment;

            _totalsLabel = new Label
            {
                Text = "Carregando...",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 106),
                ForeColor = Color.FromArgb(23, 105, 170)
            };

            _allStoresLabel = new Label
            {
                Text = "Total de todas as lojas: carregando...",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 133),
                ForeColor = Color.FromArgb(74, 93, 112)
            };

            // The ranking text can grow beyond the panel's 52-pixel height, so the panel scrolls
            // rather than the header growing.
            _rankingPanel = new Panel
            {
                AutoScroll = true,
                BackColor = Color.FromArgb(244, 248, 252),
                Location = new Point(20, 158),
                Size = new Size(1045, 52),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _rankingLabel = new Label
            {
                Text = "Ranking de modelos: carregando...",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(8, 7),
                MaximumSize = new Size(1020, 0),
                ForeColor = Color.FromArgb(64, 78, 95),
                BackColor = Color.FromArgb(244, 248, 252),
                UseCompatibleTextRendering = false
            };
            _rankingPanel.Controls.Add(_rankingLabel);
            // The wrap width follows the panel width minus 20 pixels, never less than 200. A
            // MaximumSize height of 0 leaves the height unbounded, so the AutoSize label wraps
            // onto more lines and the panel scrolls.
            _rankingPanel.SizeChanged += delegate { _rankingLabel.MaximumSize = new Size(Math.Max(200, _rankingPanel.ClientSize.Width - 20), 0); };

            header.Controls.AddRange(new Control[] { title, _periodCombo, _fromPicker, _toPicker, _storeCombo, refreshButton, exportButton, adjustButton, _totalsLabel, _allStoresLabel, _rankingPanel });

            // Columns are added by hand, and RefreshReport adds rows as plain values in the same
            // six-column order.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Data", Width = 100 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Loja", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 190 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Produção", Width = 110 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Desperdício", Width = 110 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", Width = 110 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "% desperdício", Width = 120 });

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.FromArgb(244, 246, 248), Padding = new Padding(12) };
            footer.Controls.Add(new Label
            {
                Text = "Os números representam folhas enviadas pelo LotePrint. Use Registrar ajuste para corrigir atolamentos, cancelamentos ou contagens manuais.",
                AutoSize = true,
                Location = new Point(14, 18),
                ForeColor = Color.FromArgb(102, 112, 133)
            });

            // The Fill grid is added before the docked footer and header so those claim their
            // edges and the grid takes the remaining space.
            Controls.Add(_grid);
            Controls.Add(footer);
            Controls.Add(header);
            UiStyle.Apply(this);
            // This first call sets the pickers from the default period and performs the initial
            // load, after every control exists.
            ApplyPeriod();
        }

        private void PeriodChanged(object sender, EventArgs e) { ApplyPeriod(); }

        /// <summary>
        /// Maps the period choice to a date range and enables manual date entry only for the custom
        /// period. For the custom period the pickers keep their current values.
        /// </summary>
        private void ApplyPeriod()
        {
            DateTime today = DateTime.Today;
            switch (_periodCombo.SelectedIndex)
            {
                case 0: _fromPicker.Value = today; _toPicker.Value = today; break;
                case 1:
                    // Counts days back to Monday: Sunday (0) gives (0+6)%7 = 6, so the range
                    // starts six days earlier. Wednesday (3) gives 2, and Monday gives 0.
                    int offset = ((int)today.DayOfWeek + 6) % 7;
                    _fromPicker.Value = today.AddDays(-offset); _toPicker.Value = today; break;
                case 2:
                    _fromPicker.Value = new DateTime(today.Year, today.Month, 1); _toPicker.Value = today; break;
                case 3:
                    _fromPicker.Value = new DateTime(today.Year, 1, 1); _toPicker.Value = today; break;
            }
            bool custom = _periodCombo.SelectedIndex == 4;
            _fromPicker.Enabled = custom; _toPicker.Enabled = custom;
            RefreshReport();
        }

        private void RefreshReport()
        {
            // An inverted range is ignored silently, and the labels and grid keep their previous
            // contents until the dates are valid again.
            if (_fromPicker.Value.Date > _toPicker.Value.Date) { return; }
            try
            {
                // The range is passed as dates without a time of day; how the end day is included
                // is up to PrintHistoryService.Read.
                _allRecords = _historyService.Read(_fromPicker.Value.Date, _toPicker.Value.Date);
                _records = _allRecords.ToList();
                if (_storeCombo.SelectedIndex > 0)
                {
                    // The filter compares the combo text with each record's StoreName, ignoring
                    // case. Records with a null store name never match a chosen store.
                    string store = _storeCombo.Text;
                    _records = _records.Where(delegate(PrintRecord record) { return string.Equals(record.StoreName, store, StringComparison.OrdinalIgnoreCase); }).ToList();
                }

                // Only records accepted by CountsInTotals enter the labels, the on-screen ranking
                // and the grid. Categories other than "Producao" and "Desperdicio" add to neither
                // sum.
                List<PrintRecord> counted = _records.Where(PrintHistoryService.CountsInTotals).ToList();
                int production = counted.Where(delegate(PrintRecord record) { return record.Category == "Producao"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                int waste = counted.Where(delegate(PrintRecord record) { return record.Category == "Desperdicio"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                int sum = production + waste;
                // Waste share of counted sheets, for example 10 waste and 90 production give 10 /
                // 100 * 100 = 10.00%. An empty range yields 0 instead of dividing by zero.
                double wastePercent = sum == 0 ? 0 : (double)waste / sum * 100;
                _totalsLabel.Text = string.Format("Produção: {0:N0}   |   Desperdício: {1:N0}   |   Total: {2:N0} folhas   |   Índice: {3:N2}%", production, waste, sum, wastePercent);

                // The all-stores label uses the unfiltered list, so it stays the same when only
                // the store selection changes.
                List<PrintRecord> allCounted = _allRecords.Where(PrintHistoryService.CountsInTotals).ToList();
                int allProduction = allCounted.Where(delegate(PrintRecord record) { return record.Category == "Producao"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                int allWaste = allCounted.Where(delegate(PrintRecord record) { return record.Category == "Desperdicio"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                _allStoresLabel.Text = string.Format("Todas as lojas no período: {0:N0} folhas | Produção {1:N0} | Desperdício {2:N0}", allProduction + allWaste, allProduction, allWaste);
                _rankingLabel.Text = "Ranking de modelos: " + PrintHistoryService.FormatProductTypeRanking(PrintHistoryService.BuildProductTypeRanking(counted));

                _grid.Rows.Clear();
                // The group key joins the calendar day and store name with a tab, so each day and
                // store pair gets one row. Groups are ordered by their earliest timestamp, so rows
                // run by date, and within a day by whichever store printed first.
                foreach (var group in counted.GroupBy(delegate(PrintRecord record) { return record.CreatedAt.Date.ToString("yyyy-MM-dd") + "\t" + record.StoreName; }).OrderBy(delegate(IGrouping<string, PrintRecord> group) { return group.Min(delegate(PrintRecord item) { return item.CreatedAt; }); }))
                {
                    // The date and store shown come from the group's first record. Every member
                    // shares the same day and store name, so any record would give the same
                    // values.
                    PrintRecord first = group.First();
                    int groupProduction = group.Where(delegate(PrintRecord record) { return record.Category == "Producao"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                    int groupWaste = group.Where(delegate(PrintRecord record) { return record.Category == "Desperdicio"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                    int groupTotal = groupProduction + groupWaste;
                    double percent = groupTotal == 0 ? 0 : (double)groupWaste / groupTotal * 100;
                    // Values are preformatted strings. Sorting by a numeric column header would
                    // therefore compare text, not numbers.
                    _grid.Rows.Add(first.CreatedAt.ToString("dd/MM/yyyy"), first.StoreName, groupProduction.ToString("N0"), groupWaste.ToString("N0"), groupTotal.ToString("N0"), percent.ToString("N2") + "%");
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "Nao foi possivel carregar o historico:\n" + ex.Message, "Erro no relatorio", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Stores from the config are passed to the dialog. A record is saved only when the dialog
        /// returns OK with a result, and the report then reloads so the adjustment appears in
        /// totals and grid.
        /// </summary>
        private void AddAdjustment(object sender, EventArgs e)
        {
            using (AdjustmentDialog dialog = new AdjustmentDialog(_config.Stores))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.ResultRecord == null) { return; }
                try { _historyService.Save(dialog.ResultRecord); RefreshReport(); }
                catch (Exception ex) { MessageBox.Show(this, "Nao foi possivel salvar o ajuste:\n" + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Writes a semicolon-separated report: the detail rows for the selected store, then its
        /// model ranking, then the all-stores summary, the per-store totals and the overall
        /// ranking.
        /// </summary>
        private void ExportCsv(object sender, EventArgs e)
        {
            // The emptiness check uses the store-filtered list. A store with no records blocks the
            // export even when other stores have data.
            if (_records.Count == 0) { MessageBox.Show(this, "Nao ha registros neste periodo para exportar.", "Relatorio vazio", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Salvar relatorio de impressoes";
                dialog.Filter = "Planilha CSV (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                // The suggested name carries the picker dates in yyyy-MM-dd form, so a sorted file
                // listing orders exports by start date.
                dialog.FileName = "LotePrint-relatorio-" + _fromPicker.Value.ToString("yyyy-MM-dd") + "-a-" + _toPicker.Value.ToString("yyyy-MM-dd") + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                try
                {
                    // UTF8Encoding(true) writes a byte-order mark so spreadsheet programs read
                    // accented store names as UTF-8. The false argument overwrites any existing
                    // file.
                    using (StreamWriter writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true)))
                    {
                        writer.WriteLine("Data;Hora;Loja;Impressora;Classificacao;Motivo;Origem;Arquivo;SKU;Modelo;Paginas por copia;Copias;Folhas;Status;Erro");
                        // Detail rows come from _records without the CountsInTotals filter, so
                        // every loaded record is listed with its Status and Error.
                        foreach (PrintRecord record in _records.OrderBy(delegate(PrintRecord item) { return item.CreatedAt; }))
                        {
                            // Text fields pass through Csv and numbers use invariant culture, so a
                            // semicolon inside a field or a locale's digit separators cannot shift
                            // columns.
                            writer.WriteLine(string.Join(";", new string[] { Csv(record.CreatedAt.ToString("dd/MM/yyyy")), Csv(record.CreatedAt.ToString("HH:mm:ss")), Csv(record.StoreName), Csv(record.PrinterName), Csv(record.Category), Csv(record.Reason), Csv(record.Source), Csv(Path.GetFileName(record.PdfPath)), Csv(record.Sku), Csv(PrintHistoryService.ResolveProductType(record)), record.PagesPerCopy.ToString(CultureInfo.InvariantCulture), record.Copies.ToString(CultureInfo.InvariantCulture), record.Sheets.ToString(CultureInfo.InvariantCulture), Csv(record.Status), Csv(record.Error) }));
                        }
                        writer.WriteLine();
                        writer.WriteLine("Ranking de modelos da producao");
                        writer.WriteLine("Modelo;Folhas");
                        // This ranking is built from the full store-filtered list, while the
                        // on-screen ranking is built from counted records only.
                        foreach (ProductTypeRanking item in PrintHistoryService.BuildProductTypeRanking(_records))
                        {
                            writer.WriteLine(Csv(item.ProductType) + ";" + item.Sheets.ToString(CultureInfo.InvariantCulture));
                        }
                        // The store-wide sections repeat the label's calculation on the unfiltered
                        // list, independent of the selected store.
                        List<PrintRecord> allCounted = _allRecords.Where(PrintHistoryService.CountsInTotals).ToList();
                        int allProduction = allCounted.Where(delegate(PrintRecord record) { return record.Category == "Producao"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                        int allWaste = allCounted.Where(delegate(PrintRecord record) { return record.Category == "Desperdicio"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                        writer.WriteLine();
                        writer.WriteLine("Resumo total de todas as lojas no periodo");
                        writer.WriteLine("Producao;Desperdicio;Total");
                        writer.WriteLine(allProduction.ToString(CultureInfo.InvariantCulture) + ";" + allWaste.ToString(CultureInfo.InvariantCulture) + ";" + (allProduction + allWaste).ToString(CultureInfo.InvariantCulture));

                        writer.WriteLine();
                        writer.WriteLine("Totais por loja");
                        writer.WriteLine("Loja;Producao;Desperdicio;Total");
                        // Store names group case-insensitively, with null names collected under an
                        // empty key. For example, "Centro" and "CENTRO" become one row labelled by
                        // whichever spelling the group key took.
                        foreach (var group in allCounted.GroupBy(delegate(PrintRecord record) { return record.StoreName ?? string.Empty; }, StringComparer.OrdinalIgnoreCase).OrderBy(delegate(IGrouping<string, PrintRecord> group) { return group.Key; }, StringComparer.CurrentCultureIgnoreCase))
                        {
                            int storeProduction = group.Where(delegate(PrintRecord record) { return record.Category == "Producao"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                            int storeWaste = group.Where(delegate(PrintRecord record) { return record.Category == "Desperdicio"; }).Sum(delegate(PrintRecord record) { return record.Sheets; });
                            writer.WriteLine(Csv(group.Key) + ";" + storeProduction.ToString(CultureInfo.InvariantCulture) + ";" + storeWaste.ToString(CultureInfo.InvariantCulture) + ";" + (storeProduction + storeWaste).ToString(CultureInfo.InvariantCulture));
                        }

                        writer.WriteLine();
                        writer.WriteLine("Ranking geral de modelos de todas as lojas");
                        writer.WriteLine("Modelo;Folhas");
                        foreach (ProductTypeRanking item in PrintHistoryService.BuildProductTypeRanking(_allRecords))
                        {
                            writer.WriteLine(Csv(item.ProductType) + ";" + item.Sheets.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    MessageBox.Show(this, "Relatorio exportado com sucesso.", "Concluido", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(this, "Nao foi possivel exportar o relatorio:\n" + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Always quotes the value and doubles inner quotes, so a"b becomes "a""b". Null is written
        /// as an empty quoted field, "".
        /// </summary>
        private static string Csv(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""; }
    }
}
