/*
 * Main window that runs one production batch at a time for the store picked in the store combo
 * box. Labels arrive in one of two ways: through an external organizer process, which is polled
 * every second for a handoff file, or by importing an organized PDF or JSON file directly.
 * LoadLabelProduction then validates them and PrepareCurrentBatch builds a print plan from them.
 * Five fields form the open batch: the summary, store, plan, label import and separation-verified
 * flag. ResetCurrentBatch clears all five and deletes the saved copy that RecoverSavedBatch
 * restores at startup. The required order is import, then the separation-list check, then stock
 * review, and only then printing; OpenProductionPlan enforces that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace VeltaTra
{
    /// <summary>
    /// Holds the open batch in fields, not in a separate object. Every entry point (button handlers
    /// and the ModernActionRun dispatcher) reads and updates those same fields, so all of them must
    /// keep the five batch fields consistent with one another.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor, and saved again only from OpenSetup.
        /// </summary>
        private readonly ConfigService _configService;
        /// <summary>
        /// Source of today's print records for the daily statistics list; it is also handed to the
        /// print, manual-print and report windows.
        /// </summary>
        private readonly PrintHistoryService _historyService;
        /// <summary>
        /// Persists a prepared plan so that RecoverSavedBatch can reopen it after a restart.
        /// ResetCurrentBatch deletes that saved copy.
        /// </summary>
        private readonly ProductionBatchService _batchService;
        /// <summary>
        /// Shared SKU-to-PDF catalog used by the link review and by plan building. The demo actions
        /// use throwaway catalogs instead of this one.
        /// </summary>
        private readonly SkuCatalogService _skuCatalogService;
        /// <summary>
        /// Looks up earlier imports by store and source-file hash, and finds orders that were
        /// already imported today in a different file.
        /// </summary>
        private readonly LabelImportHistoryService _labelImportHistoryService;
        /// <summary>
        /// Replaced only after ConfigService.Save succeeds in OpenSetup, so a failed save leaves
        /// the running configuration unchanged.
        /// </summary>
        private AppConfig _config;
        /// <summary>
        /// Result of the latest printer query. It stays empty until the first background refresh
        /// finishes, so a batch prepared before then finds no ready printers.
        /// </summary>
        private List<PrinterInfo> _printers;

        private readonly ComboBox _storeCombo;
        /// <summary>
        /// One row per configured printer, in configured order. A row's Tag holds its PrinterInfo
        /// only when that printer is installed.
        /// </summary>
        private readonly DataGridView _printerGrid;
        private readonly Label _statusLabel;
        private readonly ListBox _dailyStatsList;
        /// <summary>
        /// Its text doubles as the batch state shown to the user, for example pending SKUs, a sheet
        /// count or a completed batch.
        /// </summary>
        private readonly Button _distributeButton;
        private readonly Button _closeBatchButton;
        private readonly Button _maintenanceButton;
        /// <summary>
        /// Background printer refresh every 30 seconds, started in OnShown.
        /// </summary>
        private readonly System.Windows.Forms.Timer _printerRefreshTimer;
        /// <summary>
        /// Polls once a second for the organizer's handoff file. It is started only when an
        /// organizer session starts.
        /// </summary>
        private readonly System.Windows.Forms.Timer _organizerHandoffTimer;
        /// <summary>
        /// Label summary of the open batch. It is null for a batch recovered from disk, because
        /// only the plan is saved.
        /// </summary>
        private UpSellerSummary _currentSummary;
        private StoreConfig _currentStore;
        /// <summary>
        /// Null until PrepareCurrentBatch finds at least one ready printer. A recovered batch sets
        /// this without a summary or an import.
        /// </summary>
        private ProductionPlan _currentPlan;
        private LabelProductionImport _currentLabelImport;
        private LabelOrganizerSession _organizerSession;
        /// <summary>
        /// True only after SeparationReviewForm reports approval. A new import, a correction
        /// request, a comparison failure and ResetCurrentBatch all set it back to false.
        /// </summary>
        private bool _currentSeparationVerified;
        /// <summary>
        /// Set while the organizer is correcting the current lot. LoadLabelProduction then skips
        /// the already-imported prompt and the daily conflict check. The flag is cleared when the
        /// handoff ends, whether it succeeds or fails.
        /// </summary>
        private bool _organizerCorrectionMode;
        /// <summary>
        /// While true, StoreChanged keeps the open batch; LoadLabelProduction replaces it only
        /// when the new batch is prepared.
        /// </summary>
        private bool _loadingLabelProduction;
        /// <summary>
        /// Keeps RefreshPrinters from overlapping itself when the timer, the buttons and OpenSetup
        /// call it close together.
        /// </summary>
        private bool _printerRefreshInProgress;

        /// <summary>
        /// Builds every control with fixed coordinates, then wires the handlers. Printers, stores
        /// and the saved batch are not loaded here; that happens in OnShown or InitializeModern.
        /// </summary>
        public MainForm()
        {
            Text = "LotePrint+Personalizado - Testes"; StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 620); Size = new Size(1120, 730); BackColor = Color.FromArgb(244, 246, 248);
            // The configuration is read synchronously here, while _printers starts empty and is
            // filled later by the background query.
            Font = new Font("Segoe UI", 9F); _configService = new ConfigService(); _historyService = new PrintHistoryService(); _batchService = new ProductionBatchService(); _skuCatalogService = new SkuCatalogService(); _labelImportHistoryService = new LabelImportHistoryService(); _config = _configService.Load(); _printers = new List<PrinterInfo>();
            var brandLogo = new PictureBox { Location = new Point(24, 12), Size = new Size(245, 64), SizeMode = PictureBoxSizeMode.Zoom, Image = BrandAssets.LoadLogo(), BackColor = Color.Transparent };
            var subtitle = new Label { Text = "Central de produção das lojas e impressoras deste computador", AutoSize = true, ForeColor = Color.FromArgb(102, 112, 133), Location = new Point(290, 42) };
            // StoreChanged is wired before RefreshStores fills the items, so filling the combo
            // later also runs StoreChanged and refreshes the statistics.
            var storePanel = CreateCard(new Point(24, 100), new Size(1055, 72)); var lblStore = new Label { Text = "Loja ativa", AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Location = new Point(16, 24) }; _storeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(130, 20), Width = 410 }; _storeCombo.SelectedIndexChanged += StoreChanged;
            var btnSettings = new Button { Text = "Configurações", Location = new Point(895, 18), Size = new Size(135, 34), Anchor = AnchorStyles.Top | AnchorStyles.Right }; btnSettings.Click += OpenSetup; storePanel.Controls.AddRange(new Control[] { lblStore, _storeCombo, btnSettings });
            var printerPanel = CreateCard(new Point(24, 188), new Size(620, 455)); printerPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            var lblPrinters = new Label { Text = "Impressoras de produção", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Location = new Point(16, 14) }; var printersHint = new Label { Text = "Detectadas automaticamente a partir do Windows.", AutoSize = true, ForeColor = Color.FromArgb(102, 112, 133), Location = new Point(18, 43) };
            _printerGrid = new DataGridView { Location = new Point(18, 72), Size = new Size(584, 318), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.Fixed3D, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false };
            _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Impressora", Width = 245, ReadOnly = true }); _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Situação", Width = 105, ReadOnly = true }); _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Jobs", HeaderText = "Fila", Width = 55, ReadOnly = true }); _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Port", HeaderText = "Porta", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            var btnRefreshPrinters = new Button { Text = "Atualizar impressoras", Location = new Point(18, 403), Size = new Size(155, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Left }; btnRefreshPrinters.Click += (_, __) => RefreshPrinters();
            var btnPrinterPreferences = new Button { Text = "Preferências da selecionada", Location = new Point(183, 403), Size = new Size(205, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Left }; btnPrinterPreferences.Click += OpenSelectedPrinterPreferences;
            var btnPersonalization = new Button { Text = "Personalizar caixinha A4", Location = new Point(398, 403), Size = new Size(200, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            // Looks up the selected store by name, ignoring case, and passes an empty name when
            // none matches. The template file is read from a fixed folder under the user's local
            // application data.
            btnPersonalization.Click += (_, __) => {
                var demoStore = _config.Stores.FirstOrDefault(item => String.Equals(item.Name, Convert.ToString(_storeCombo.SelectedItem), StringComparison.OrdinalIgnoreCase));
                var templateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotePrintIntegracaoTeste", "modelos");
                using (var form = new PersonalizationForm(demoStore == null ? "" : demoStore.Name, "", Path.Combine(templateDir, "maleta-bob.xml"))) { form.ShowDialog(this); }
                // The personalization dialog may record prints, so today's figures are reloaded
                // after it closes.
                RefreshDailyStats();
            };
            printerPanel.Controls.AddRange(new Control[] { lblPrinters, printersHint, _printerGrid, btnRefreshPrinters, btnPrinterPreferences, btnPersonalization });
            var productionPanel = CreateCard(new Point(660, 188), new Size(419, 455)); productionPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // The placeholder row stays until RefreshDailyStats first replaces the list contents.
            var lblProduction = new Label { Text = "Produção", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Location = new Point(16, 14) }; var productionHint = new Label { Text = "Processe as etiquetas, confira os PDFs vinculados e envie a produção para as impressoras.", ForeColor = Color.FromArgb(102, 112, 133), Location = new Point(18, 48), Size = new Size(375, 55) }; _dailyStatsList = new ListBox { BackColor = Color.FromArgb(241, 247, 253), ForeColor = Color.FromArgb(23, 105, 170), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), BorderStyle = BorderStyle.None, IntegralHeight = false, SelectionMode = SelectionMode.None, HorizontalScrollbar = true, Location = new Point(18, 88), Size = new Size(375, 108), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; _dailyStatsList.Items.Add("Carregando resumo de hoje...");
            var btnOrganizeLabels = new Button { Text = "Processar etiquetas", Location = new Point(18, 200), Size = new Size(244, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left }; btnOrganizeLabels.Click += StartLabelOrganizer;
            var btnImportLabels = new Button { Text = "Importar pronto", Location = new Point(270, 200), Size = new Size(123, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; btnImportLabels.Click += ImportLabelProduction;
            var btnVerifySeparation = new Button { Text = "Conferir com Lista de Separação", Location = new Point(18, 236), Size = new Size(375, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; btnVerifySeparation.Click += ImportSeparationList;
            // CreateActionButton makes 38-pixel buttons; the height is set back to 32 to line up
            // with the hand-built buttons in the same column.
            _distributeButton = CreateActionButton("Conferir e distribuir impressões", 272); _distributeButton.Height = 32; _distributeButton.Click += OpenProductionPlan;
            var btnManualPrint = new Button { Text = "Imprimir PDF avulso", Location = new Point(18, 308), Size = new Size(375, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; btnManualPrint.Click += OpenManualPrint;
            var btnReports = new Button { Text = "Relatórios de produção e desperdício", Location = new Point(18, 344), Size = new Size(375, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; btnReports.Click += OpenReports;
            _closeBatchButton = CreateActionButton("Encerrar lote e preparar próxima loja", 380); _closeBatchButton.Height = 32; _closeBatchButton.Click += CloseCurrentBatch;
            _maintenanceButton = CreateActionButton("Manutenção do Spooler e das filas", 416); _maintenanceButton.Height = 32; _maintenanceButton.Click += OpenPrintMaintenance;
            productionPanel.Controls.AddRange(new Control[] { lblProduction, productionHint, _dailyStatsList, btnOrganizeLabels, btnImportLabels, btnVerifySeparation, _distributeButton, btnManualPrint, btnReports, _closeBatchButton, _maintenanceButton });
            _statusLabel = new Label { Text = "Carregando configuração...", AutoSize = true, ForeColor = Color.FromArgb(102, 112, 133), Location = new Point(28, 658), Anchor = AnchorStyles.Bottom | AnchorStyles.Left }; Controls.AddRange(new Control[] { brandLogo, subtitle, storePanel, printerPanel, productionPanel, _statusLabel });
            _printerRefreshTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            // Refreshes only while the form is visible and enabled. A tick that finds a refresh
            // already running returns at once, because of _printerRefreshInProgress.
            _printerRefreshTimer.Tick += (_, __) => { if (Visible && Enabled) RefreshPrinters(); };
            _organizerHandoffTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // Tick handler that waits for the organizer's handoff file or for the organizer
            // process to exit.
            _organizerHandoffTimer.Tick += CheckLabelOrganizerHandoff;
            Shown += OnShown;
            // Releases the timers, the organizer Process object and the logo image. Disposing the
            // Process object releases the handle but does not end the organizer process itself.
            FormClosed += (_, __) => { _printerRefreshTimer.Stop(); _printerRefreshTimer.Dispose(); _organizerHandoffTimer.Stop(); _organizerHandoffTimer.Dispose(); if (_organizerSession != null && _organizerSession.Process != null) _organizerSession.Process.Dispose(); if (brandLogo.Image != null) brandLogo.Image.Dispose(); };
            // Clamps to the 1120×730 design size so the panels never shrink below their layout.
            // For example, a 1400×900 client area gives a store panel 1352 wide, a production
            // panel 1400−660−24 = 716 wide, and both lower panels 900−265 = 635 tall.
            Resize += (_, __) => { int wide = Math.Max(1120, ClientSize.Width), tall=Math.Max(730, ClientSize.Height); storePanel.Width = wide - 48; printerPanel.Height = tall - 265; productionPanel.Width = wide - productionPanel.Left - 24; productionPanel.Height = printerPanel.Height; };
            // Applied last so the styling reaches every control added above.
            UiStyle.Apply(this);
        }

        /// <summary>
        /// Reading Handle creates the window handle without showing the form, so the combo box and
        /// grid can be filled before display. Unlike OnShown, this neither starts the 30-second
        /// timer nor opens Setup.
        /// </summary>
        internal void InitializeModern() {
            // Stores are filled before RecoverSavedBatch runs, so the recovered store can be
            // selected in the combo box.
            var handle = this.Handle; RefreshStores(); RefreshDailyStats();
            RecoverSavedBatch(); RefreshPrinters();
        }
        internal string[] ModernStores { get { return _config.Stores.Select(s=>s.Name).ToArray(); } }
        internal string ModernStore { get { return Convert.ToString(_storeCombo.SelectedItem); } }
        internal string ModernStatus { get { return _statusLabel.Text; } }
        internal string ModernAction { get { return _distributeButton.Text; } }
        internal string[] ModernStatistics { get { return _dailyStatsList.Items.Cast<object>().Select(Convert.ToString).ToArray(); } }
        /// <summary>
        /// Only installed printers that are also configured are returned. Configured printers that
        /// are missing, which the grid shows as not found, are left out.
        /// </summary>
        internal PrinterInfo[] ModernPrinters { get { return _printers.Where(p=>_config.SelectedPrinters.Contains(p.Name)).ToArray(); } }
        internal void SelectModernStore(string store) { SelectStoreInMainWindow(store); }
        internal void ModernRefresh() {
            RefreshPrinters(); RefreshDailyStats();
        }
        /// <summary>
        /// Dispatches action keys from the other window to the same handlers the buttons use. The
        /// production, manual and maintenance keys only show a blocking message and return before
        /// reaching the switch.
        /// </summary>
        internal void ModernActionRun(string action) {
            if(action=="production"||action=="manual"||action=="maintenance"){MessageBox.Show(this,"Esta cópia é para conferir o fluxo de personalização. Impressão e manutenção estão bloqueadas para não interferir na produção. Use o LotePrint habitual para imprimir.","Teste sem impressão");return;}
            // The two demo actions each build a catalog on a new file in the temp folder named
            // with a random GUID, so demo links never reach _skuCatalogService. "personalize"
            // needs a loaded label import. It falls back to the combo text when no batch store is
            // set, and it passes the current verification flag to the form.
            switch(action){case "personalize-twenty":try{using(var f=new LotPersonalizationForm(DemoTwenty.Import(),DemoTwenty.Store,new SkuCatalogService(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+".xml")),true,DemoTwenty.Initialize,true)){f.ShowDialog(this);}}catch(Exception ex){MessageBox.Show(this,ex.Message,"Teste de 20 pedidos");}break;case "personalize-demo":try{var imp=LotPersonalizationTests.Demo();using(var f=new LotPersonalizationForm(imp,imp.Data.storeName,new SkuCatalogService(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+".xml")),false,null,false)){f.ShowDialog(this);}}catch(Exception ex){MessageBox.Show(this,ex.Message,"Demonstração");}break;case "personalize":if (_currentLabelImport==null){MessageBox.Show(this,"Processe ou importe as etiquetas organizadas primeiro.");break;}try{using(var f=new LotPersonalizationForm(_currentLabelImport,_currentStore==null?ModernStore:_currentStore.Name,_skuCatalogService,_currentSeparationVerified,null,false)){f.ShowDialog(this);}}catch(Exception ex){MessageBox.Show(this,ex.Message,"Personalização bloqueada",MessageBoxButtons.OK,MessageBoxIcon.Warning);}break;
            // Handlers are called with this and empty event arguments; they read only form state,
            // never the sender.
            case "organize": StartLabelOrganizer(this,EventArgs.Empty);break; case "import":ImportLabelProduction(this,EventArgs.Empty);break;case "check":ImportSeparationList(this,EventArgs.Empty);break;
            case "production":OpenProductionPlan(this,EventArgs.Empty);break;case "manual":OpenManualPrint(this,EventArgs.Empty);break;case "reports":OpenReports(this,EventArgs.Empty);break;case "settings":OpenSetup(this,EventArgs.Empty);break;
            case "close":CloseCurrentBatch(this,EventArgs.Empty);break;case "maintenance":OpenPrintMaintenance(this,EventArgs.Empty);break;}
        }
        /// <summary>
        /// White card with a 4-pixel accent strip docked on its left edge; callers add their
        /// controls on top.
        /// </summary>
        private static Panel CreateCard(Point location,Size size){var p=new Panel{Location=location,Size=size,BackColor=Color.White,BorderStyle=BorderStyle.None};p.Controls.Add(new Panel{Dock=DockStyle.Left,Width=4,BackColor=Color.FromArgb(28,111,190)});return p;}
        private static Button CreateActionButton(string text,int top){return new Button{Text=text,Enabled=true,Location=new Point(18,top),Size=new Size(375,38),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};}
        /// <summary>
        /// Compares the current label import with a separation-list PDF and stores the approval
        /// from the review form. Printing in OpenProductionPlan depends on that approval whenever a
        /// label import is loaded.
        /// </summary>
        private void ImportSeparationList(object sender, EventArgs e)
        {
            if (_currentLabelImport == null) {
                MessageBox.Show(this,"Processe ou importe primeiro as etiquetas deste lote.","Etiquetas necessárias",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Selecione a Lista de Separação exportada pelo UpSeller";
                dialog.Filter = "Arquivos PDF (*.pdf)|*.pdf|Todos os arquivos (*.*)|*.*";
                dialog.DefaultExt = "pdf";
                dialog.AddExtension = true;
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                Cursor previousCursor = Cursor;
                Cursor = Cursors.WaitCursor;
                _statusLabel.Text = "Conferindo cada pedido com a Lista de Separação...";
                // The PDF is read synchronously on the UI thread, so DoEvents lets the wait cursor
                // and the status text paint first.
                Application.DoEvents();
                try
                {
                    SeparationList separationList = SeparationListPdfService.Read(dialog.FileName);
                    // Compares order by order. The result's counts feed the status text below,
                    // whatever the reviewer decides.
                    SeparationComparisonResult result = SeparationComparisonService.Compare(_currentLabelImport, separationList);
                    using (var form = new SeparationReviewForm(result, _currentLabelImport.PreviewPdfPath, _currentLabelImport.PreviewUsesOrganizedPages, Convert.ToString(_storeCombo.SelectedItem))) {
                        form.ShowDialog(this);
                        // A correction request clears verification and opens the organizer on the
                        // divergent order. The early return leaves the status text from
                        // StartLabelCorrection in place, and the finally block still restores the
                        // cursor.
                        if (form.CorrectionRequested) {
                            _currentSeparationVerified = false;
                            StartLabelCorrection(form.CorrectionUpsellerId); return;
                        }
                        // Closing the review without approving leaves this false, which keeps
                        // printing blocked.
                        _currentSeparationVerified = form.Approved;
                    }
                    // For example, 40 confirmed, 2 partial and 1 manual approval produce the first
                    // message. When CanProceed is false, only BlockingCount is shown.
                    _statusLabel.Text = result.CanProceed
                        ? String.Format("Lista de Separação conferida: {0} pedido(s) confirmados, {1} parcial(is) e {2} aprovação(ões) manual(is).", result.ConfirmedCount, result.WarningCount, result.ManualApprovalCount)
                        : String.Format("Conferência bloqueada: {0} divergência(s). Abra a lista novamente para visualizar e revisar.", result.BlockingCount);
                }
                catch (Exception ex)
                {
                    // Any read or compare failure withdraws an earlier approval, so the batch must
                    // be checked again before printing.
                    _currentSeparationVerified=false;
                    _statusLabel.Text = "Não foi possível conferir a Lista de Separação.";
                    MessageBox.Show(this,"Não foi possível ler ou conferir o PDF:\n\n"+ex.Message,"Conferência bloqueada",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
                finally { Cursor = previousCursor; }
            }
        }
        /// <summary>
        /// Relaunches the organizer on one order so that a complete corrected PDF can be generated.
        /// The result comes back through the same handoff polling as a normal run.
        /// </summary>
        private void StartLabelCorrection(string upsellerId) {
            if (_currentLabelImport == null) return;
            // Only one organizer process is tracked at a time; a second one would replace
            // _organizerSession and orphan the first.
            if (_organizerSession != null && _organizerSession.Process != null && !_organizerSession.Process.HasExited) {
                MessageBox.Show(this,"O Organizador já está aberto. Conclua ou feche essa etapa antes de iniciar a correção.","Organizador em uso",MessageBoxButtons.OK,MessageBoxIcon.Information);return;
            }
            string source = String.Empty;
            // An organized preview is not used as the source. Only a preview showing original
            // pages qualifies.
            if (!_currentLabelImport.PreviewUsesOrganizedPages && File.Exists(_currentLabelImport.PreviewPdfPath)) source = _currentLabelImport.PreviewPdfPath;
            if (String.IsNullOrWhiteSpace(source) && !String.IsNullOrWhiteSpace(_currentLabelImport.JsonPath)) {
                // Only the file name from sourceFile is kept and looked up beside the JSON file. A
                // null sourceFile yields the folder itself, which File.Exists rejects, so the user
                // is then asked for the file.
                string dir=Path.GetDirectoryName(_currentLabelImport.JsonPath);string byJson=Path.Combine(dir,Path.GetFileName(_currentLabelImport.Data.sourceFile??String.Empty));
                if(File.Exists(byJson))source=byJson;
            }
            if (String.IsNullOrWhiteSpace(source)) {
                using (var dialog=new OpenFileDialog()){
                    dialog.Title="Localize o PDF original das etiquetas para gerar a versão corrigida";dialog.Filter="Documento PDF (*.pdf)|*.pdf|Todos os arquivos (*.*)|*.*";dialog.CheckFileExists=true;dialog.Multiselect=false;
                    if(dialog.ShowDialog(this)!=DialogResult.OK)return;source=dialog.FileName;
                }
            }
            try{
                // The flag is raised before the launch so the handoff sees correction mode. The
                // catch lowers it again if the launch throws.
                _organizerCorrectionMode=true;
                _organizerSession=LabelOrganizerBridge.StartCorrection(source,Convert.ToString(_storeCombo.SelectedItem),_currentLabelImport.JsonPath,upsellerId);
                _organizerHandoffTimer.Start();
                _statusLabel.Text="Organizador aberto na etiqueta divergente. Edite somente o destaque e gere novamente o PDF completo.";
            }catch(Exception ex){_organizerCorrectionMode=false;MessageBox.Show(this,ex.Message,"Não foi possível abrir a correção",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }
        /// <summary>
        /// A store must be selected first, because LoadLabelProduction resolves the batch store
        /// from the combo.
        /// </summary>
        private void ImportLabelProduction(object sender,EventArgs e) {
            if (_storeCombo.SelectedIndex < 0) {
                MessageBox.Show(this,"Selecione ou cadastre a loja antes de importar as etiquetas.","Loja obrigatória",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;
            }
            using (var dialog = new OpenFileDialog()) {
                dialog.Title = "Selecione o PDF organizado ou o producao.json das etiquetas";
                dialog.Filter = "Etiquetas organizadas (*.pdf;*.json)|*.pdf;*.json|PDF organizado (*.pdf)|*.pdf|Produção das etiquetas (*.json)|*.json|Todos os arquivos (*.*)|*.*";
                dialog.CheckFileExists = true; dialog.Multiselect = false; dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A PDF is passed as both the data source and the organized preview. A JSON file
                // passes null, so ConfigurePreviewPdf searches beside the JSON for a preview.
                LoadLabelProduction(dialog.FileName, String.Equals(Path.GetExtension(dialog.FileName), ".pdf", StringComparison.OrdinalIgnoreCase) ? dialog.FileName : null);
            }
        }

        /// <summary>
        /// Starts a fresh organizer run. It is refused while any batch is open, including a
        /// recovered one that has only a plan, and while an organizer process is still running.
        /// </summary>
        private void StartLabelOrganizer(object sender,EventArgs e) {
            if (_storeCombo.SelectedIndex < 0) {
                MessageBox.Show(this,"Selecione ou cadastre a loja antes de processar as etiquetas.","Loja obrigatória",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;
            }
            if (_currentSummary != null || _currentPlan != null) {
                MessageBox.Show(this,"Encerre o lote atual antes de processar um novo PDF de etiquetas.","Lote em andamento",MessageBoxButtons.OK,MessageBoxIcon.Information);return;
            }
            if (_organizerSession != null && _organizerSession.Process != null && !_organizerSession.Process.HasExited) {
                MessageBox.Show(this,"O Organizador de Etiquetas já está aberto. Conclua ou feche essa etapa antes de iniciar outra.","Processamento em andamento",MessageBoxButtons.OK,MessageBoxIcon.Information);return;
            }
            using (var dialog = new OpenFileDialog()) {
                dialog.Title = "Selecione o PDF original das etiquetas";
                dialog.Filter = "Documento PDF (*.pdf)|*.pdf|Todos os arquivos (*.*)|*.*";
                dialog.CheckFileExists = true; dialog.Multiselect=false; dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The timer starts only once the session exists, so CheckLabelOrganizerHandoff
                // never sees a null session from this path.
                try{ _organizerSession = LabelOrganizerBridge.Start(dialog.FileName,Convert.ToString(_storeCombo.SelectedItem)); _organizerHandoffTimer.Start(); _statusLabel.Text="Organizador aberto. Confira as etiquetas e gere o PDF organizado; o resultado voltará automaticamente."; }
                catch(Exception ex){MessageBox.Show(this,ex.Message,"Não foi possível abrir o Organizador",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            }
        }

        /// <summary>
        /// The handoff file appearing means the organizer finished. The timer is stopped before
        /// importing because the modal dialogs in LoadLabelProduction keep pumping messages, and
        /// further ticks would otherwise import the same handoff again.
        /// </summary>
        private void CheckLabelOrganizerHandoff(object sender,EventArgs e) {
            if (_organizerSession == null) { _organizerHandoffTimer.Stop(); return; }
            if (File.Exists(_organizerSession.HandoffPath)) {
                _organizerHandoffTimer.Stop();
                try {
                    LabelOrganizerHandoff handoff=LabelOrganizerBridge.ReadHandoff(_organizerSession.HandoffPath);
                    // Brings the main window back in front of the closing organizer before any
                    // import dialog opens.
                    Show(); if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal; Activate(); BringToFront();
                    // LoadLabelProduction replaces _currentLabelImport only when the import
                    // completes. The reference comparison therefore shows the correction message
                    // only when a new lot was actually loaded, not after a cancel.
                    LabelProductionImport previousImport=_currentLabelImport;
                    LoadLabelProduction(handoff.productionJsonPath,handoff.organizedPdfPath);
                    if(_organizerCorrectionMode && _currentLabelImport!=previousImport) _statusLabel.Text="PDF corrigido importado. Confira novamente a Lista de Separação antes de imprimir.";
                } catch(Exception ex){ _statusLabel.Text="O Organizador terminou, mas o retorno não pôde ser importado."; MessageBox.Show(this,ex.Message,"Falha ao receber as etiquetas",MessageBoxButtons.OK,MessageBoxIcon.Error); }
                finally { _organizerCorrectionMode=false; DisposeOrganizerSession(); }
            } else {
                try {
                    // The file check comes first in each tick, so a handoff written just before
                    // the process exits is still imported.
                    if (_organizerSession.Process != null && _organizerSession.Process.HasExited) {
                        // A normal exit without a handoff ends the session and leaves the open
                        // batch untouched.
                        _organizerHandoffTimer.Stop(); _statusLabel.Text="O Organizador foi fechado antes de gerar o lote. Nenhum arquivo foi importado."; _organizerCorrectionMode=false; DisposeOrganizerSession();
                    }
                } catch { _organizerHandoffTimer.Stop(); DisposeOrganizerSession(); }
            }
        }

        /// <summary>
        /// Drops the session so that StartLabelOrganizer and StartLabelCorrection no longer see a
        /// running organizer. The external process is not terminated.
        /// </summary>
        private void DisposeOrganizerSession() { if(_organizerSession!=null && _organizerSession.Process!=null) _organizerSession.Process.Dispose(); _organizerSession=null; }

        /// <summary>
        /// Validates one labeled lot and makes it the open batch. The steps are: resolve the data
        /// file, match page and order counts, choose a preview, settle the store, check for
        /// repeated imports, then build the plan. Any rejection or cancel before the end leaves the
        /// previous batch in place.
        /// </summary>
        private void LoadLabelProduction(string selectedPath,string organizedPdfPath) {
            // The loading flag stops StoreChanged from discarding the open batch while this method
            // switches the combo. The finally block clears the flag.
            Cursor previousCursor=Cursor; Cursor=Cursors.WaitCursor; _statusLabel.Text="Validando pedidos e quantidades das etiquetas...";Application.DoEvents(); _loadingLabelProduction=true;
            try {
                StoreConfig selectedStore=_config.Stores.FirstOrDefault(store=>String.Equals(store.Name,Convert.ToString(_storeCombo.SelectedItem),StringComparison.OrdinalIgnoreCase)); if(selectedStore==null)throw new InvalidOperationException("A loja selecionada não foi encontrada na configuração.");
                string productionJsonPath=selectedPath; bool importedPdf=String.Equals(Path.GetExtension(selectedPath),".pdf",StringComparison.OrdinalIgnoreCase);
                // A PDF without embedded data falls back to producao.json in the same folder. For
                // example, C:\lote\x.pdf leads to C:\lote\producao.json, and the import stops if
                // that file is missing.
                if(importedPdf){ productionJsonPath=LabelProductionJsonService.ExtractEmbeddedProductionJson(selectedPath); if(String.IsNullOrWhiteSpace(productionJsonPath)){ productionJsonPath=Path.Combine(Path.GetDirectoryName(selectedPath),"producao.json"); if(!File.Exists(productionJsonPath))throw new InvalidDataException("Este PDF foi criado por uma versão anterior e não contém os dados de produção integrados. Processe novamente as etiquetas para gerar um PDF completo ou coloque o producao.json correspondente na mesma pasta."); } }
                // Assumes one page per order. A 40-page PDF paired with a 38-order JSON file is
                // rejected as belonging to a different lot.
                LabelProductionImport import=LabelProductionJsonService.Read(productionJsonPath); if(importedPdf){ int sourcePages=PdfPrintService.GetPageCount(selectedPath); if(sourcePages!=import.OrderCount)throw new InvalidDataException(String.Format("O PDF organizado selecionado possui {0:N0} página(s), mas o producao.json encontrado na pasta possui {1:N0} pedido(s).\n\nEsses arquivos pertencem a lotes diferentes. Para evitar imprimir o lote errado, a importação foi bloqueada. Processe novamente as etiquetas pelo botão 'Processar etiquetas' ou coloque o producao.json correto junto do PDF organizado.",sourcePages,import.OrderCount));}
                ConfigurePreviewPdf(import,productionJsonPath,organizedPdfPath);
                // If the JSON names a configured store other than the selected one, that store is
                // used instead. The batch still open for a different store is discarded only
                // when this import is prepared below.
                StoreConfig embeddedStore=_config.Stores.FirstOrDefault(configured=>LabelProductionJsonService.StoreNamesMatch(configured.Name,import.Data.storeName)); if(embeddedStore!=null && !LabelProductionJsonService.StoreNamesMatch(selectedStore.Name,import.Data.storeName)){selectedStore=embeddedStore;SelectStoreInMainWindow(selectedStore.Name);}
                // The link review can change the store, and cancelling it ends the import. Either
                // way, the finally block reselects the open batch's store.
                using(var linkReview=new SkuLinkReviewForm(import.Summary,selectedStore,_skuCatalogService,_config.Stores)){if(linkReview.ShowDialog(this)!=DialogResult.OK)return;selectedStore=linkReview.SelectedStore;}
                if(selectedStore==null)return;
                SelectStoreInMainWindow(selectedStore.Name);
                // Store names are compared with StoreNamesMatch rather than plain equality.
                // Continuing with a mismatch requires an explicit Yes.
                if(!LabelProductionJsonService.StoreNamesMatch(selectedStore.Name,import.Data.storeName)){DialogResult storeDecision=MessageBox.Show(this,"A loja usada para os PDFs é:\n"+selectedStore.Name+"\n\nO arquivo de etiquetas informa a loja:\n"+import.Data.storeName+"\n\nContinuar com a loja escolhida?","Conferir loja",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);if(storeDecision!=DialogResult.Yes)return;}
                LabelImportRecord existingImport=_labelImportHistoryService.Find(selectedStore.Name,import.Data.sourceFileHash);
                // The same store and source hash means this lot was imported before. Reopening it
                // is allowed for checking or reprinting but is not recorded again, because the
                // Save at the end runs only when no earlier record exists.
                if(existingImport!=null && !_organizerCorrectionMode){DialogResult loadDecision=MessageBox.Show(this,String.Format("Este lote já foi importado em {0:g}.\n\nArquivo: {1}\n\nDeseja abri-lo novamente somente para conferência/reimpressão?",existingImport.ImportedAt,existingImport.SourceFile),"Lote já importado",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);if(loadDecision!=DialogResult.Yes)return;}
                if(existingImport==null && !_organizerCorrectionMode){
                    // Looks for orders in this lot that already appeared today for the same store
                    // in another file. Any such order blocks the import outright.
                    List<DailyLabelConflict> dailyConflicts=_labelImportHistoryService.FindDailyOrderConflicts(selectedStore.Name,import.Data,DateTime.Now);
                    if(dailyConflicts.Count>0){
                        // Lists at most 12 orders. Each is identified by its UpsellerId, or by
                        // OrderId when that is blank; an unknown earlier import shows "outro
                        // arquivo" and the current time.
                        string conflictList=String.Join("\n",dailyConflicts.Take(12).Select(conflict=>{
                            string id=!String.IsNullOrWhiteSpace(conflict.UpsellerId)?conflict.UpsellerId:conflict.OrderId;
                            var previous=conflict.PreviousImport;
                            return String.Format("• {0} — já estava em {1} às {2:HH:mm}",id,previous==null?"outro arquivo":previous.SourceFile,previous==null?DateTime.Now:previous.ImportedAt);
                        }).ToArray());
                        // For example, 15 conflicts give 12 lines plus "... e mais 3 pedido(s).".
                        if(dailyConflicts.Count>12)conflictList+=String.Format("\n• ... e mais {0} pedido(s).",dailyConflicts.Count-12);
                        MessageBox.Show(this,String.Format("A importação foi bloqueada porque {0} pedido(s) já foram processados hoje nesta loja, em outro arquivo.\n\n{1}\n\nPara uma reimpressão intencional, use o PDF avulso.",dailyConflicts.Count,conflictList),"Pedidos repetidos no dia",MessageBoxButtons.OK,MessageBoxIcon.Stop);
                        return;
                    }
                }
                // An open batch for another store is discarded, saved copy included, only at this
                // point, after every check has passed.
                if(_currentStore!=null && !String.Equals(_currentStore.Name,selectedStore.Name,StringComparison.OrdinalIgnoreCase)) ResetCurrentBatch();
                _currentLabelImport=import;
                // Verification starts over for every newly loaded lot. The history record is
                // written after PrepareCurrentBatch, and only for a first import.
                _currentSeparationVerified=false; PrepareCurrentBatch(import.Summary,selectedStore); if(existingImport==null) _labelImportHistoryService.Save(selectedStore.Name,import.Data);
                // Reads the plan that PrepareCurrentBatch just left. When SKUs are unresolved,
                // only the sheet count and the missing links are reported.
                _statusLabel.Text=_currentPlan!=null && _currentPlan.UnresolvedSkus.Count>0 ? String.Format("Etiquetas lidas: {0:N0} folhas. Ainda faltam {1:N0} vínculo(s) de PDF.",import.TotalUnits,_currentPlan.UnresolvedSkus.Count) : String.Format("Etiquetas conferidas: {0:N0} pedidos e {1:N0} folhas. Agora confira a Lista de Separação.",import.OrderCount,import.TotalUnits);
                // Orders identified by their UP code are reported as information only and do not
                // block the import.
                if(import.InformationalWarnings>0) _statusLabel.Text+=String.Format(" {0} pedido(s) usaram o código UP como identificação.",import.InformationalWarnings);
            } catch(Exception ex){ _statusLabel.Text="Não foi possível importar a produção das etiquetas.";MessageBox.Show(this,ex.Message,"Importação bloqueada",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            finally{Cursor=previousCursor;_loadingLabelProduction=false;if(_currentStore!=null)SelectStoreInMainWindow(_currentStore.Name);}
        }

        /// <summary>
        /// Builds and saves the print plan for the given labels. Only configured printers that are
        /// installed and ready count, matched by name ignoring case. The plan is saved only when it
        /// has no unresolved SKUs and at least one job.
        /// </summary>
        private void PrepareCurrentBatch(UpSellerSummary summary,StoreConfig store) {
            List<string> readySelectedPrinters = _config.SelectedPrinters.Where(selected => _printers.Any(installed => installed.IsReady && String.Equals(installed.Name, selected, StringComparison.OrdinalIgnoreCase))).ToList();
            // The previous plan is dropped first, so every early return below leaves _currentPlan
            // null or unsaved.
            _currentSummary=summary;_currentStore=store;_currentPlan=null;_distributeButton.Text="Conferir e distribuir impressões";
            // With no ready printer, no plan is built. The summary and store are still kept, so
            // OpenProductionPlan can retry after the printers come back.
            if (readySelectedPrinters.Count == 0) { _statusLabel.Text = "A lista foi conferida, mas nenhuma impressora configurada está disponível."; _distributeButton.Text = "Revisar impressoras e lote"; return; }
            try {
                ProductionPlan plan=ProductionPlanService.Build(summary,store,_skuCatalogService,readySelectedPrinters); _currentPlan=plan;
                // The plan is kept in memory but not saved, so OpenProductionPlan can run the link
                // review and rebuild it.
                if(plan.UnresolvedSkus.Count>0){_statusLabel.Text=String.Format("Lote aguardando: {0} SKU(s) ainda precisam de PDF ou classificação.",plan.UnresolvedSkus.Count);_distributeButton.Text=String.Format("Resolver {0} SKU(s) pendente(s)",plan.UnresolvedSkus.Count);return;}
                if(plan.Jobs.Count==0){_statusLabel.Text="O lote não possui caixinhas prontas para impressão.";_distributeButton.Text="Revisar lote sem impressões";return;}
                // Saving here is what lets RecoverSavedBatch restore the plan after a restart. For
                // example, 3 ready printers show "Distribuir 1.200 folhas entre 3 impressoras".
                _batchService.Save(plan); _distributeButton.Text=String.Format("Distribuir {0:N0} folhas entre {1} impressoras",plan.TotalSheets,readySelectedPrinters.Count);
                _statusLabel.Text=String.Format("Lote pronto: {0:N0} folhas, {1} trabalho(s) e {2} personalizado(s) separado(s).",plan.TotalSheets,plan.Jobs.Count,plan.PersonalizedOrders);
            } catch(Exception ex){ _statusLabel.Text = "Não foi possível preparar o lote: " + ex.Message; }
        }
        /// <summary>
        /// Gates printing in a fixed order: a batch must exist, then the separation check must
        /// pass, then SKUs must be resolved, then stock must be reviewed, and only then is the
        /// print form opened.
        /// </summary>
        private void OpenProductionPlan(object sender, EventArgs e)
        {
            // A recovered batch has a plan but no summary, and it passes this check.
            if (_currentPlan == null) { if (_currentSummary == null || _currentStore == null) { MessageBox.Show(this,"Processe as etiquetas para preparar e distribuir as impressões.","Nenhum lote importado",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } }

            // Verification is required only when a label import is loaded. A recovered batch has
            // no import, so it skips this check.
            if(_currentLabelImport!=null && !_currentSeparationVerified){MessageBox.Show(this,"Antes de imprimir, clique em 'Conferir com Lista de Separação' e conclua a conferência pedido por pedido.","Conferência obrigatória",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}

            if (_currentPlan == null || _currentPlan.UnresolvedSkus.Count > 0) {
                // A recovered plan with pending SKUs cannot be reviewed, because the summary was
                // never saved with it.
                if (_currentSummary == null || _currentStore == null) { MessageBox.Show(this, "O lote recuperado não possui os dados necessários para revisar SKUs pendentes. Processe novamente as etiquetas.", "Reimportação necessária", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                using (var reviewForm = new SkuLinkReviewForm(_currentSummary, _currentStore, _skuCatalogService, _config.Stores)) { if (reviewForm.ShowDialog(this) != DialogResult.OK) return; _currentStore = reviewForm.SelectedStore; SelectStoreInMainWindow(_currentStore.Name); }
                // Rebuilds with the reviewed links and stops quietly if the plan is still not
                // printable. PrepareCurrentBatch has already set the status in that case.
                PrepareCurrentBatch(_currentSummary, _currentStore); if (_currentPlan == null || _currentPlan.UnresolvedSkus.Count > 0 || _currentPlan.Jobs.Count == 0) return;
            }

            // Stock review runs once per plan, against the printers that are ready at this moment
            // rather than those used when the plan was built.
            if (!_currentPlan.StockReviewed) { List<string> readySelectedPrinters = _config.SelectedPrinters.Where(selected => _printers.Any(installed => installed.IsReady && String.Equals(installed.Name, selected, StringComparison.OrdinalIgnoreCase))).ToList(); using (var stockForm = new StockAllocationForm(_currentPlan, readySelectedPrinters, _batchService)) { if (stockForm.ShowDialog(this) != DialogResult.OK) return; } }
            // A completed batch stays open until CloseCurrentBatch is used; only the button and
            // status text change here.
            using (var form = new ProductionPrintForm(_currentPlan, _historyService, _batchService)) { form.ShowDialog(this); if (form.AllJobsSent) { _distributeButton.Text = "Lote concluído"; _statusLabel.Text = _currentPlan.TotalStockUnits > 0 ? String.Format("Lote concluído: impressões enviadas e {0:N0} unidade(s) atendida(s) pelo estoque.", _currentPlan.TotalStockUnits) : "Todos os trabalhos do lote foram enviados e registrados."; } }
            RefreshDailyStats();
        }
        /// <summary>
        /// Selects the combo item whose text matches, ignoring case. A blank or unknown name leaves
        /// the current selection unchanged.
        /// </summary>
        private void SelectStoreInMainWindow(string storeName)
        {
            if (String.IsNullOrWhiteSpace(storeName)) return;
            for (int index = 0; index < _storeCombo.Items.Count; index++)
            {
                if (String.Equals(Convert.ToString(_storeCombo.Items[index]), storeName, StringComparison.OrdinalIgnoreCase))
                {
                    _storeCombo.SelectedIndex = index;
                    return;
                }
            }
        }

        /// <summary>
        /// Closing asks for confirmation only while some job is unsent. A job with zero printed
        /// copies and at least one stock copy counts as done; for example, Copies 0 and StockCopies
        /// 2 does not prompt.
        /// </summary>
        private void CloseCurrentBatch(object sender,EventArgs e) {
            if(_currentSummary==null && _currentPlan==null){MessageBox.Show(this,"Não há nenhum lote aberto no momento.","Nenhum lote",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            if(_currentPlan!=null && _currentPlan.Jobs.Any(job=>!job.Status.StartsWith("Enviado",StringComparison.OrdinalIgnoreCase) && !(job.Copies==0 && job.StockCopies>0))){
                DialogResult confirm=MessageBox.Show(this,"Ainda existem trabalhos não enviados. Deseja encerrar este lote mesmo assim?","Encerrar lote",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);if(confirm!=DialogResult.Yes)return;
            }
            ResetCurrentBatch();_statusLabel.Text="Lote encerrado. Selecione a loja e importe a próxima lista.";
        }

        /// <summary>
        /// Clears every batch field and deletes the saved plan, so nothing is recovered at the next
        /// start.
        /// </summary>
        private void ResetCurrentBatch() {
            _currentSummary=null;_currentStore=null;_currentPlan=null;_currentLabelImport=null;_currentSeparationVerified=false;_batchService.Delete();_distributeButton.Text="Conferir e distribuir impressões";
        }

        /// <summary>
        /// Chooses the preview PDF in this order: the organized PDF passed in, then "&lt;source
        /// name&gt; - Organizadas.pdf" beside the JSON, then the original source file beside the
        /// JSON. If none exists, the preview fields keep whatever the reader set.
        /// </summary>
        private static void ConfigurePreviewPdf(LabelProductionImport import,string productionJsonPath,string organizedPdfPath) {
            if(import==null)return;
            if(!String.IsNullOrWhiteSpace(organizedPdfPath) && File.Exists(organizedPdfPath)){
                import.PreviewPdfPath=Path.GetFullPath(organizedPdfPath);import.PreviewUsesOrganizedPages=true;return;
            }
            string folder=Path.GetDirectoryName(Path.GetFullPath(productionJsonPath));
            string baseName=Path.GetFileNameWithoutExtension(import.Data.sourceFile??String.Empty);
            // For example, sourceFile "etiquetas.pdf" gives "etiquetas - Organizadas.pdf" in the
            // JSON file's folder.
            string generated=Path.Combine(folder,baseName+" - Organizadas.pdf");
            if(File.Exists(generated)){import.PreviewPdfPath=generated;import.PreviewUsesOrganizedPages=true;return;}
            string original=Path.Combine(folder,Path.GetFileName(import.Data.sourceFile??String.Empty));
            if(File.Exists(original)){import.PreviewPdfPath=original;import.PreviewUsesOrganizedPages=false;}
        }
        /// <summary>
        /// Cancels documents only on the configured production printers, after a Yes/No
        /// confirmation, and then refreshes the grid to show the new queue counts.
        /// </summary>
        private void ClearPrintQueues(object sender,EventArgs e) {
            if(_config.SelectedPrinters.Count==0){MessageBox.Show(this,"Configure primeiro as impressoras de produção.","Nenhuma impressora configurada",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            DialogResult confirm=MessageBox.Show(this,"Esta ação cancela todos os documentos que ainda estão nas filas das impressoras de produção configuradas. Deseja continuar?","Limpar filas de impressão",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
            if(confirm!=DialogResult.Yes)return;
            // A count of zero gets its own message saying the queues were already empty.
            try{int removed=PrinterService.ClearPrintQueues(_config.SelectedPrinters);RefreshPrinters();MessageBox.Show(this,removed==0?"As filas já estavam vazias.":String.Format("{0} documento(s) foram removidos das filas.",removed),"Filas de impressão",MessageBoxButtons.OK,MessageBoxIcon.Information);}
            catch(Exception ex){MessageBox.Show(this,"Não foi possível limpar as filas. Tente abrir o LotePrint como administrador.\n\n"+ex.Message,"Erro ao limpar filas",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        /// <summary>
        /// Small modal dialog offering a spooler restart or a queue clear. The printer grid is
        /// refreshed after it closes, whichever option was used.
        /// </summary>
        private void OpenPrintMaintenance(object sender,EventArgs e) {
            using(Form dialog=new Form()){
                dialog.Text="Manutenção de impressão";dialog.StartPosition=FormStartPosition.CenterParent;dialog.FormBorderStyle=FormBorderStyle.FixedDialog;
                dialog.MinimizeBox=false;dialog.MaximizeBox=false;dialog.ClientSize=new Size(560,245);
                var title=new Label{Text="Escolha a manutenção desejada",Font=new Font("Segoe UI",12F,FontStyle.Bold),Location=new Point(20,18),AutoSize=true};
                var info=new Label{Text="Reiniciar o Spooler só é permitido com todas as filas vazias.\nO Windows poderá solicitar autorização de administrador.",ForeColor=Color.FromArgb(102,112,133),Location=new Point(22,55),Size=new Size(510,45)};
                var restart=new Button{Text="Reiniciar Spooler com segurança",Location=new Point(22,115),Size=new Size(250,42)};
                var clear=new Button{Text="Cancelar documentos das filas",Location=new Point(286,115),Size=new Size(250,42)};
                var close=new Button{Text="Fechar",DialogResult=DialogResult.Cancel,Location=new Point(426,188),Size=new Size(110,34)};
                // The restart runs on a worker thread so the dialog stays responsive. Both buttons
                // are disabled meanwhile and re-enabled only on failure. On success the dialog
                // closes with OK.
                restart.Click+=async (_,__)=>{restart.Enabled=false;clear.Enabled=false;try{await Task.Run(()=>PrinterService.RestartPrintSpoolerSafely());MessageBox.Show(dialog,"O Spooler de Impressão foi reiniciado. As filas permaneceram vazias e o LotePrint já pode voltar a imprimir.","Spooler reiniciado",MessageBoxButtons.OK,MessageBoxIcon.Information);dialog.DialogResult=DialogResult.OK;dialog.Close();}catch(Exception ex){MessageBox.Show(dialog,ex.Message,"Não foi possível reiniciar o Spooler",MessageBoxButtons.OK,MessageBoxIcon.Warning);restart.Enabled=true;clear.Enabled=true;}};
                // Closes the maintenance dialog, then runs the same confirm-and-clear flow as
                // ClearPrintQueues, with the main form as the owner of its messages.
                clear.Click+=(_,__)=>{dialog.Close();ClearPrintQueues(sender,EventArgs.Empty);};
                dialog.Controls.AddRange(new Control[]{title,info,restart,clear,close});dialog.CancelButton=close;UiStyle.Apply(dialog);
                dialog.ShowDialog(this);
            }
            RefreshPrinters();
        }

        /// <summary>
        /// Rows for configured printers that are not installed carry no Tag, so they get the
        /// not-found message instead of opening preferences.
        /// </summary>
        private void OpenSelectedPrinterPreferences(object sender,EventArgs e) {
            if(_printerGrid.SelectedRows.Count==0){MessageBox.Show(this,"Selecione uma impressora na lista.","Preferências da impressora",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            // The PrinterInfo in Tag is used rather than the cell text, because the cell may have
            // " (padrão)" appended to the name.
            PrinterInfo printer=_printerGrid.SelectedRows[0].Tag as PrinterInfo;
            if(printer==null){MessageBox.Show(this,"A impressora selecionada não está instalada neste computador.","Impressora não encontrada",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            try{PrinterService.OpenPrintingPreferences(printer.Name);}
            catch(Exception ex){MessageBox.Show(this,"Não foi possível abrir as preferências desta impressora:\n\n"+ex.Message,"Preferências da impressora",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        /// <summary>
        /// Choosing a store other than the batch's store discards the batch, including the saved
        /// copy used for recovery at startup. A label import in progress leaves that to
        /// LoadLabelProduction.
        /// </summary>
        private void StoreChanged(object sender,EventArgs e) {
            // An empty selection also counts as a different store and discards the batch when one
            // is open.
            string selectedStore=Convert.ToString(_storeCombo.SelectedItem);
            if(!_loadingLabelProduction && _currentStore!=null && !String.Equals(_currentStore.Name,selectedStore,StringComparison.OrdinalIgnoreCase))
                ResetCurrentBatch();
            // The statistics follow the selected store, so they are reloaded on every change.
            RefreshDailyStats();
        }

        /// <summary>
        /// Opens a WPF window. It is owned by the WPF application's main window when a WPF
        /// Application instance exists, and it has no owner otherwise.
        /// </summary>
        private void OpenManualPrint(object sender, EventArgs e) { new ModernManualPrintWindow(_config,Convert.ToString(_storeCombo.SelectedItem),_historyService){Owner=System.Windows.Application.Current==null?null:System.Windows.Application.Current.MainWindow}.ShowDialog(); RefreshDailyStats(); }

        private void OpenReports(object sender, EventArgs e)
        {
            using (var reportForm = new ReportForm(_config,_historyService))
                reportForm.ShowDialog(this);
            RefreshDailyStats();
        }
        /// <summary>
        /// Rebuilds today's summary twice: once for the selected store (every store when none is
        /// selected) and once for all stores. Only records accepted by CountsInTotals are included.
        /// Sheets are summed by category, and categories other than Producao and Desperdicio appear
        /// in neither figure.
        /// </summary>
        private void RefreshDailyStats()
        {
            // Guards against being called before the list control has been created.
            if (_dailyStatsList == null) return;
            try
            {
                string store = Convert.ToString(_storeCombo.SelectedItem);
                List<PrintRecord> allRecords = _historyService.Read(DateTime.Today, DateTime.Today).Where(PrintHistoryService.CountsInTotals).ToList();
                List<PrintRecord> storeRecords = allRecords.Where(record => String.IsNullOrWhiteSpace(store) || String.Equals(record.StoreName, store, StringComparison.OrdinalIgnoreCase)).ToList();
                int storeProduction = storeRecords.Where(record => record.Category == "Producao").Sum(record => record.Sheets);
                int storeWaste = storeRecords.Where(record => record.Category == "Desperdicio").Sum(record => record.Sheets);
                List<ProductTypeRanking> storeRanking = PrintHistoryService.BuildProductTypeRanking(storeRecords);
                int totalProduction = allRecords.Where(record => record.Category == "Producao").Sum(record => record.Sheets);
                int totalWaste = allRecords.Where(record => record.Category == "Desperdicio").Sum(record => record.Sheets);
                List<ProductTypeRanking> totalRanking = PrintHistoryService.BuildProductTypeRanking(allRecords);
                _dailyStatsList.BeginUpdate(); _dailyStatsList.Items.Clear();
                // For example, 120 production sheets and 5 waste sheets give "125 folhas |
                // Produção 120 | Desperdício 5".
                _dailyStatsList.Items.Add(String.Format("LOJA SELECIONADA — {0:N0} folhas | Produção {1:N0} | Desperdício {2:N0}", storeProduction + storeWaste, storeProduction, storeWaste));
                AddRankingRows(_dailyStatsList,"Ranking da loja",storeRanking);
                _dailyStatsList.Items.Add(String.Empty);
                _dailyStatsList.Items.Add(String.Format("TODAS AS LOJAS — {0:N0} folhas | Produção {1:N0} | Desperdício {2:N0}", totalProduction + totalWaste, totalProduction, totalWaste));
                AddRankingRows(_dailyStatsList,"Ranking geral",totalRanking);
                // Scrolls back to the store header after the rebuild; EndUpdate then repaints
                // once.
                _dailyStatsList.TopIndex=0; _dailyStatsList.EndUpdate();
            }
            catch (Exception ex)
            {
                // On failure the list shows a single error row, and the exception text goes to the
                // status label.
                _dailyStatsList.Items.Clear();
                _dailyStatsList.Items.Add("Não foi possível ler o histórico de hoje.");
                _statusLabel.Text = "Erro ao carregar o histórico: " + ex.Message;
            }
        }
        /// <summary>
        /// Numbers the rows from 1 in the order given by BuildProductTypeRanking. A null or empty
        /// ranking becomes one "nenhuma produção registrada" row.
        /// </summary>
        private static void AddRankingRows(ListBox list,string title,IList<ProductTypeRanking> ranking)
        {
            if (ranking == null || ranking.Count == 0) { list.Items.Add(title + ": nenhuma produção registrada"); return; }
            list.Items.Add(title + ":");
            for (int index = 0; index < ranking.Count; index++)
            {
                ProductTypeRanking row = ranking[index];
                list.Items.Add(String.Format("   {0}. {1} — {2:N0} folhas", index + 1, row.ProductType, row.Sheets));
            }
        }
        /// <summary>
        /// Same order as InitializeModern. Setup opens automatically only when no store is
        /// configured, after the first printer query, so Setup lists the printers. RefreshPrinters
        /// ignores a second call while one is still running.
        /// </summary>
        private async void OnShown(object sender, EventArgs e) { Task printers = RefreshPrinters(); RefreshStores(); RefreshDailyStats(); RecoverSavedBatch(); _printerRefreshTimer.Start(); if (_config.Stores.Count == 0) { await printers; OpenSetup(this, EventArgs.Empty); } }
        /// <summary>
        /// Restores only the plan and its store. The summary and label import are not part of the
        /// saved copy, so the verification gate does not apply and pending SKUs cannot be reviewed.
        /// A saved plan whose store is no longer configured is ignored.
        /// </summary>
        private void RecoverSavedBatch()
        {
            try
            {
                ProductionPlan saved = _batchService.Load();
                if (saved == null) return;
                StoreConfig store = _config.Stores.FirstOrDefault(item => String.Equals(item.Name, saved.StoreName, StringComparison.OrdinalIgnoreCase));
                if (store == null) return;
                _currentPlan = saved;
                // The batch store is set before the combo index changes, so the StoreChanged that
                // follows sees the same store and keeps the batch.
                _currentStore = store;
                int index = _storeCombo.FindStringExact(store.Name);
                if (index >= 0) _storeCombo.SelectedIndex = index;
                // Counts every job not marked as sent, stock-only jobs included.
                // CloseCurrentBatch, by contrast, treats stock-only jobs as done.
                int pending = saved.Jobs.Count(job => !job.Status.StartsWith("Enviado", StringComparison.OrdinalIgnoreCase));
                _distributeButton.Text = pending == 0 ? "Abrir lote salvo já enviado" : String.Format("Retomar lote salvo: {0} pendente(s)", pending);
                _statusLabel.Text = String.Format("Lote recuperado após o fechamento do programa: {0:N0} folhas e {1} trabalho(s) pendente(s).", saved.TotalSheets, pending);
            }
            catch (Exception ex) { _statusLabel.Text = "Não foi possível recuperar o último lote: " + ex.Message; }
        }
        /// <summary>
        /// Rebuilds the store list from the configuration, keeping the previous selection when it
        /// still exists (matched ignoring case) and otherwise falling back to the first store. An
        /// empty configuration leaves no selection, which blocks imports.
        /// </summary>
        private void RefreshStores() { string current = Convert.ToString(_storeCombo.SelectedItem); _storeCombo.Items.Clear(); foreach (StoreConfig store in _config.Stores) _storeCombo.Items.Add(store.Name); if (_storeCombo.Items.Count > 0) { int index = _storeCombo.FindStringExact(current); _storeCombo.SelectedIndex = index >= 0 ? index : 0; } }

        /// <summary>
        /// Queries installed printers on a worker thread, then rebuilds the grid from the
        /// configured list. OnShown awaits the returned task so that Setup opens with the printers
        /// already listed.
        /// </summary>
        private async Task RefreshPrinters()
        {
            // Returns at once if a refresh is already running or the form is gone. An awaiting
            // caller then continues without new data.
            if (_printerRefreshInProgress || IsDisposed) return;
            _printerRefreshInProgress = true;
            _statusLabel.Text = "Atualizando impressoras em segundo plano...";

            try
            {
                List<PrinterInfo> installed = await Task.Run(() => PrinterService.GetInstalledPrinters());
                // The form can close while the query runs. The return still passes through
                // finally, which clears the flag.
                if (IsDisposed) return;
                _printers = installed;

                // Lookup by name ignoring case; ToDictionary throws if two installed printers
                // share a name that differs only in case, and the catch below reports that.
                var installedByName = _printers.ToDictionary(printer => printer.Name, StringComparer.OrdinalIgnoreCase);
                _printerGrid.Rows.Clear();
                int ready = 0;

                foreach (string selectedName in _config.SelectedPrinters)
                {
                    PrinterInfo printer;
                    if (installedByName.TryGetValue(selectedName, out printer))
                    {
                        int rowIndex = _printerGrid.Rows.Add(printer.Name + (printer.IsDefault ? " (padrão)" : ""), printer.Status, printer.Jobs, printer.Port);
                        _printerGrid.Rows[rowIndex].Tag = printer;
                        // Only ready printers are counted and shaded green. These are the printers
                        // PrepareCurrentBatch divides jobs among.
                        if (printer.IsReady) { ready++; _printerGrid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.FromArgb(230, 247, 236); }
                        else { _printerGrid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.FromArgb(255, 232, 230); _printerGrid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.FromArgb(180, 35, 24); }
                    }
                    else { int rowIndex = _printerGrid.Rows.Add(selectedName, "Não encontrada", "-", "-"); _printerGrid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.FromArgb(180, 35, 24); }
                }

                // For example, 2 ready out of 3 configured reads "2 de 3 impressora(s) ligada(s) e
                // pronta(s)".
                _statusLabel.Text = _config.SelectedPrinters.Count == 0 ? _printers.Count + " impressora(s) encontrada(s); nenhuma selecionada para produção." : ready + " de " + _config.SelectedPrinters.Count + " impressora(s) ligada(s) e pronta(s). A divisão usa somente as verdes.";
            }
            catch (Exception ex) { _statusLabel.Text = "Não foi possível consultar as impressoras: " + ex.Message; }
            finally { _printerRefreshInProgress = false; }
        }
        /// <summary>
        /// Lets the user edit the configuration against the current printer list. The new
        /// configuration is adopted only after it saves successfully, then stores, printers and
        /// statistics are refreshed. Cancelling, or a null result, changes nothing.
        /// </summary>
        private void OpenSetup(object sender, EventArgs e)
        {
            using (SetupForm form = new SetupForm(_config, _printers))
            {
                if (form.ShowDialog(this) != DialogResult.OK || form.ResultConfig == null) return;
                // RefreshPrinters is not awaited, so the status line set right after it can be
                // overwritten when the background query finishes.
                try { _configService.Save(form.ResultConfig); _config = form.ResultConfig; RefreshStores(); RefreshPrinters(); RefreshDailyStats(); _statusLabel.Text = "Configuração salva neste computador."; }
                catch (Exception ex) { MessageBox.Show(this, "Não foi possível salvar a configuração:\n" + ex.Message, "Erro ao salvar", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
