/*
 * Provides a WinForms window for reviewing, per lot item, whether a label-production import's
 * items are personalized, and for filling in name, age and Studio template. Rows come from
 * LotPersonalization.Build using the catalog and stored SKU rules. Any saved review state at _path
 * is then restored, and the rules are reapplied. Edits go through a modal dialog or a Studio
 * sequence that mutates the shared _rows objects and then calls Save, while Export turns one
 * reviewed row into a PDF. If the saved state cannot be read, _readOnly stops every path that
 * would overwrite it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace VeltaTra
{
    /// <summary>
    /// Holds the whole review session for one import and store: the row list, the state file path
    /// and the separation-check gate.
    /// </summary>
    internal sealed class LotPersonalizationForm : Form
    {
        /// <summary>
        /// Every lot item, in build order. The grid binds to filtered ToList copies that hold these
        /// same row objects, so DataBoundItem edits change entries here.
        /// </summary>
        private readonly List<LotPersonalizationRow> _rows;
        private readonly LabelProductionImport _import;
        private readonly string _store;
        /// <summary>
        /// State file from LotPersonalization.StatePath. Whether it exists decides both whether
        /// Restore runs and whether the initialize callback runs.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Gate for Export, which throws while this is false. It is also reported in the status
        /// line.
        /// </summary>
        private readonly bool _separationVerified;
        /// <summary>
        /// Set only when restoring the saved state fails. Save and EditSelected then throw, so the
        /// unreadable file is never overwritten.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// SKU-level classification rules. They are read at construction and re-read after each Set
        /// so ApplyRules sees new entries.
        /// </summary>
        private readonly PersonalizationRuleStore _rules = new PersonalizationRuleStore();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _status = new Label();
        /// <summary>
        /// Checked by default, so the grid starts filtered to personalized, possible and pending
        /// rows.
        /// </summary>
        private readonly CheckBox _onlyPersonalized = new CheckBox { Text = "Mostrar só personalizados e possíveis", AutoSize = true, Checked = true, Padding = new Padding(4, 6, 0, 0) };

        /// <summary>
        /// initialize runs only when no state file exists yet. twentyDemo swaps the title, header
        /// text, buttons and grid columns for the simulated 20-order run.
        /// </summary>
        internal LotPersonalizationForm(LabelProductionImport import, string store, SkuCatalogService catalog, bool verified, Action<List<LotPersonalizationRow>> initialize = null, bool twentyDemo = false)
        {
            _import = import; _store = store; _separationVerified = verified;
            // Read once so both ApplyRules passes below classify against the same rule snapshot.
            List<PersonalizationSkuRule> skuRules = _rules.Read();
            // The lookup closure fixes the store, so Build only supplies the SKU.
            _rows = LotPersonalization.Build(import, store, sku => catalog.Find(store, sku), skuRules);
            _path = LotPersonalization.StatePath(import, store);
            Text = twentyDemo ? "LotePrint • 20 pedidos FICTÍCIOS • simulação sem impressão" : "LotePrint • Personalização do lote (teste sem impressão)"; Size = new Size(1240, 760); MinimumSize = new Size(850, 560); StartPosition = FormStartPosition.CenterScreen;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(16) };
            // Four rows: 72 px header text, 48 px action buttons, grid taking the remaining
            // height, and 66 px status line.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66)); Controls.Add(root);
            root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = twentyDemo ? "20 PEDIDOS FICTÍCIOS • TESTE COMPLETO SEM IMPRIMIR\n10 Astronauta + 10 Bob Esponja. Nome/idade vêm de observações SIMULADAS, não da Shopee.\n10, 20 ou 30 caixinhas por pedido; 390 caixinhas ao todo. Uma folha A4 por caixinha." : "PERSONALIZAÇÃO DO LOTE\nMesmos pedidos do Organizador. Nenhuma consulta à Shopee nesta etapa.\nPrévia e exportação de arte A4; sem impressão. Kits e peças vêm das etiquetas, não são inferidos.", Font = new Font("Segoe UI", 10F) }, 0, 0);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            Add(actions, "Editar item", EditSelected); Add(actions, "Abrir no Studio", OpenStudio); Add(actions, "Exportar arte conferida", Export); Add(actions, "Salvar conferência", Save);
            // Demo mode clears the normal buttons and rebuilds the set without Export. The
            // generate button reports the total caixinhas as the sum of Units over all rows.
            if (twentyDemo) { actions.Controls.Clear(); Add(actions, "Editar item", EditSelected); Add(actions, "Visualizar e ajustar arte", OpenStudio); Add(actions, "Gerar os 20 PDFs", () => { string folder = DemoTwenty.Generate(_rows); _status.Text = "20 artes geradas para " + _rows.Sum(r => r.Units) + " caixinhas. As quantidades estão no relatório e no plano final: " + folder; }); Add(actions, "Plano final (sem imprimir)", () => DemoTwenty.PrintDialog(this, _rows)); Add(actions, "Salvar conferência", Save); }
            // The filter checkbox is appended after the buttons, and toggling it only rebinds the
            // grid through RefreshRows.
            actions.Controls.Add(_onlyPersonalized); _onlyPersonalized.CheckedChanged += delegate { RefreshRows(); }; root.Controls.Add(actions, 0, 1);
            // The grid itself is read-only; all changes go through the edit dialog or the Studio.
            _grid.Dock = DockStyle.Fill; _grid.AutoGenerateColumns = false; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.MultiSelect = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.RowHeadersVisible = false; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            // fields and headers are paired by index (17 each); the loop reads headers by
            // fields.Length, so both arrays must keep the same length.
            string[] fields = { "Order", "Up", "Item", "OriginalPage", "OrganizedPage", "Sku", "Model", "Theme", "Kits", "UnitsPerKit", "Units", "Route", "ClassificationSource", "Name", "Age", "AgeUnit", "Status" };
            string[] headers = { "Pedido", "Código UP", "Item", "Pág. original", "Pág. organizada", "SKU original", "Modelo", "Tema", "Kits comprados", "Peças/kit", "Peças confirmadas", "Tipo", "Motivo da classificação", "Nome", "Idade", "Unidade", "Situação" };
            for (int i = 0; i < fields.Length; i++) _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = fields[i], HeaderText = headers[i] });
            // Double-click is routed through Safe, so a missing selection or read-only block shows
            // as a warning instead of an unhandled exception.
            _grid.CellDoubleClick += delegate { Safe(EditSelected); }; root.Controls.Add(_grid, 0, 2);
            _status.Dock = DockStyle.Fill; _status.Font = new Font("Segoe UI", 10F); root.Controls.Add(_status, 0, 3);
            if (File.Exists(_path)) {
                // MaxJsonLength 8388608 is 8 × 1024 × 1024 characters. Store and the import's
                // source file hash are passed to Restore along with the snapshot.
                try { LotPersonalization.Restore(_rows, new JavaScriptSerializer { MaxJsonLength = 8388608 }.Deserialize<LotPersonalizationSnapshot>(File.ReadAllText(_path)), store, import.Data.sourceFileHash); }
                catch { MessageBox.Show(this, "Não foi possível recuperar a conferência salva. O arquivo anterior foi preservado; use outro lote ou revise antes de salvar novamente."); actions.Enabled = false; _readOnly = true; }
            }
            // The first pass classifies rows before the callback sees them. The second pass
            // reapplies the rules after whatever the callback changed.
            PersonalizationClassifier.ApplyRules(_rows, store, skuRules);
            if (initialize != null && !File.Exists(_path)) initialize(_rows);
            PersonalizationClassifier.ApplyRules(_rows, store, skuRules);
            // Demo columns replace the 17 standard ones after state is restored and before the
            // first bind.
            if (twentyDemo) { _grid.Columns.Clear(); string[] f = { "Order", "Theme", "Units", "Name", "Age", "AgeUnit", "PersonalizationSource", "Observation", "Status" }; string[] h = { "Pedido fictício", "PDF/tema", "Caixinhas", "Nome", "Idade", "Unidade", "Origem", "Observação fictícia", "Situação" }; for (int i = 0; i < f.Length; i++) _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = f[i], HeaderText = h[i] }); }
            RefreshRows();
            // The evaluation demo overrides the header label (grid row 0) regardless of
            // twentyDemo.
            if (EvaluationDemo.Enabled) foreach (Control c in root.Controls) if (c is Label && root.GetRow(c) == 0) c.Text = "AVALIAÇÃO LOTEPRINT • 20 PEDIDOS FICTÍCIOS • SEM IMPRESSÃO\n10 Jardim geométrico + 10 Céu geométrico. Nome e idade vêm de observações SIMULADAS, não da API.\n390 caixinhas simuladas. Modelos e conferências salvos somente na pasta local desta demonstração.";
        }

        /// <summary>
        /// Every button runs its action through Safe, so thrown validation errors become message
        /// boxes.
        /// </summary>
        private void Add(FlowLayoutPanel panel, string text, Action action) { var b = new Button { Text = text, AutoSize = true, Height = 32 }; b.Click += delegate { Safe(action); }; panel.Controls.Add(b); }
        /// <summary>
        /// Actions signal user-facing validation failures by throwing, usually
        /// InvalidOperationException. Any exception's message is shown as a warning and the form
        /// stays open.
        /// </summary>
        private void Safe(Action action) { try { action(); } catch (Exception error) { MessageBox.Show(this, error.Message, "Personalização do lote", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
        /// <summary>
        /// Throws when no grid row is current; the message reaches the user through Safe.
        /// </summary>
        private LotPersonalizationRow Selected() { if (_grid.CurrentRow == null) throw new InvalidOperationException("Selecione um item do lote."); return (LotPersonalizationRow)_grid.CurrentRow.DataBoundItem; }

        private void RefreshRows()
        {
            // The current row's Key is captured before rebinding so the same item can be
            // reselected afterwards.
            string key = _grid.CurrentRow == null ? "" : ((LotPersonalizationRow)_grid.CurrentRow.DataBoundItem).Key;
            // Clearing DataSource first forces a full rebind. When the filter is on, only
            // Personalizado, Possível personalizado and Classificação pendente rows remain.
            _grid.DataSource = null; _grid.DataSource = _rows.Where(r => !_onlyPersonalized.Checked || r.Route == "Personalizado" || r.Route == "Possível personalizado" || r.Route == "Classificação pendente").ToList();
            foreach (DataGridViewRow row in _grid.Rows) {
                var item = (LotPersonalizationRow)row.DataBoundItem;
                // Reviewed Personalizado rows are Honeydew. Unreviewed Personalizado, pending and
                // possible rows are LemonChiffon, and every other route is White.
                row.DefaultCellStyle.BackColor = item.Route == "Personalizado" ? (item.Reviewed ? Color.Honeydew : Color.LemonChiffon) : (item.Route == "Classificação pendente" || item.Route == "Possível personalizado" ? Color.LemonChiffon : Color.White);
                // Reselects the previous item by Key. If that item is now filtered out, no match
                // is found and selection stays where the rebind left it.
                if (item.Key == key) _grid.CurrentCell = row.Cells[0];
            }
            // Counts always use all of _rows, not the filtered view. For example, rows from orders
            // A, A, B give "2 pedidos • 3 itens". Eligibility is whatever
            // PersonalizationClassifier.EligibleForLookup decides.
            _status.Text = string.Format("{0} pedidos • {1} itens • {2} personalizados • {3} possíveis (confirmar tipo)\nSomente personalizados confirmados são elegíveis para busca futura. Lista de separação: {4}.",
                _rows.Select(r => r.Order).Distinct().Count(), _rows.Count, _rows.Count(PersonalizationClassifier.EligibleForLookup), _rows.Count(r => r.Route == "Possível personalizado"), _separationVerified ? "conferida" : "ainda não conferida — exportação bloqueada");
        }

        /// <summary>
        /// Called after every dialog apply and every Studio step, so the file at _path tracks each
        /// change. It is blocked when restore failed.
        /// </summary>
        private void Save() { if (_readOnly) throw new InvalidOperationException("Salvamento bloqueado para preservar a conferência anterior."); LotPersonalization.Save(_path, _rows, _store, _import.Data.sourceFileHash); _status.Text = "Conferência salva na área isolada de teste. Nenhuma chave ou token é salvo. Nenhuma impressão foi enviada."; }

        /// <summary>
        /// Builds a modal editor for the selected row. Input is validated in a candidate object and
        /// copied to the row only when every check passes.
        /// </summary>
        private void EditSelected()
        {
            if (_readOnly) throw new InvalidOperationException("Edição bloqueada para preservar a conferência anterior.");
            var row = Selected();
            using (var edit = new Form { Text = "Pedido " + row.Order + " • item " + row.Item, Size = new Size(730, 570), MinimumSize = new Size(730, 570), StartPosition = FormStartPosition.CenterParent }) {
                var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 10, Padding = new Padding(14), AutoScroll = true }; table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); edit.Controls.Add(table);
                // If row.Route is not one of these five values, nothing is selected, and
                // Convert.ToString on the null selection yields an empty route.
                var route = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill }; route.Items.AddRange(new object[] { "Classificação pendente", "Possível personalizado", "Comum", "Personalizado", "Ignorado" }); route.SelectedItem = row.Route;
                // The template box is read-only; its path changes only through the chooser button
                // below.
                var name = new TextBox { Text = row.Name, MaxLength = 80, Dock = DockStyle.Fill }; var age = new TextBox { Text = row.Age, MaxLength = 3, Dock = DockStyle.Fill }; var template = new TextBox { Text = row.Template, ReadOnly = true, Dock = DockStyle.Fill };
                var unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill }; unit.Items.AddRange(new object[] { "ano", "anos", "mês", "meses", "dia", "dias" }); unit.SelectedItem = row.AgeUnit;
                Control[] controls = { route, name, age, unit, template }; string[] labels = { "Tipo deste item", "Nome", "Idade", "Unidade da idade", "Modelo do Studio" };
                for (int i = 0; i < controls.Length; i++) { table.Controls.Add(new Label { Text = labels[i], AutoSize = true }, 0, i); table.Controls.Add(controls[i], 1, i); }
                // Stores the chosen XML file's full path as the template; cancelling the dialog
                // leaves it unchanged.
                var choose = new Button { Text = "Escolher modelo XML do Studio", AutoSize = true }; choose.Click += delegate { using (var dialog = new OpenFileDialog { Filter = "Modelo do Studio (*.xml)|*.xml", CheckFileExists = true }) if (dialog.ShowDialog(edit) == DialogResult.OK) template.Text = dialog.FileName; }; table.Controls.Add(choose, 1, 5);
                var reviewed = new CheckBox { Text = "Conferi o nome, a idade e o modelo para este item", AutoSize = true }; table.Controls.Add(reviewed, 1, 6);
                // Memorizing is only offered when the row has a SKU.
                var remember = new CheckBox { Text = "Memorizar este tipo para o mesmo SKU nos próximos lotes", AutoSize = true, Enabled = !string.IsNullOrWhiteSpace(row.Sku) }; table.Controls.Add(remember, 1, 7);
                table.Controls.Add(new Label { Text = "Texto do produto", AutoSize = true }, 0, 8); table.Controls.Add(new TextBox { Text = row.ProductText, ReadOnly = true, Multiline = true, Height = 65, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical }, 1, 8);
                var apply = new Button { Text = "Aplicar ao item", AutoSize = true }; table.Controls.Add(apply, 1, 9);
                apply.Click += delegate { try {
                        // Built from the dialog fields so any thrown check below leaves the real
                        // row untouched.
                        var candidate = new LotPersonalizationRow { Marketplace = row.Marketplace, Route = Convert.ToString(route.SelectedItem), Name = name.Text.Trim(), Age = age.Text.Trim(), AgeUnit = Convert.ToString(unit.SelectedItem), Template = template.Text };
                        // Stays empty unless the item is confirmed as a reviewed Personalizado.
                        string hash = "";
                        // Personalizado is accepted only for rows whose marketplace IsShopee
                        // accepts.
                        if (candidate.Route == "Personalizado" && !PersonalizationClassifier.IsShopee(row.Marketplace)) throw new InvalidOperationException("Nesta etapa, personalizado é apenas para itens da Shopee.");
                        if (remember.Checked) {
                            // Only confirmed routes may become SKU rules; pending or possible
                            // classifications are rejected.
                            if (!PersonalizationClassifier.IsConfirmedRoute(candidate.Route)) throw new InvalidOperationException("Confirme o tipo como Comum, Personalizado ou Ignorado antes de memorizar.");
                            // Answering No returns from the click handler. The dialog stays open
                            // and nothing is applied.
                            if (MessageBox.Show(edit, "Memorizar como " + candidate.Route + " o SKU " + row.Sku + " nesta loja e plataforma?\n\nA escolha também vale para os outros itens deste SKU no lote, mas não copia nome nem idade.", "Confirmar cadastro do SKU", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                        }
                        // A reviewed personalized item must have a loadable template that passes
                        // preview validation. Its TemplateHash is kept so Export can detect later
                        // changes to the template or its resources.
                        if (reviewed.Checked && candidate.Route == "Personalizado") { var model = PersonalizationTemplate.Load(candidate.Template); LotPersonalization.ValidateForPreview(candidate, model); hash = LotPersonalization.TemplateHash(candidate.Template, model); }
                        // The rule is stored with a null model path; only the Studio flow records
                        // a model path.
                        if (remember.Checked) _rules.Set(_store, row, candidate.Route, null);
                        // Compared before row.Template is overwritten. Choosing a different
                        // template, or leaving Personalizado, drops the order-specific draft and
                        // makes the chosen file the standard.
                        if (candidate.Template != row.Template || candidate.Route != "Personalizado") { row.OrderSpecific = false; row.StandardTemplate = candidate.Template; }
                        // Reviewed is true only for Personalizado with the box checked. Confirmed
                        // routes mark the classification as manual, and non-personalized routes
                        // clear name, age and template.
                        row.Route = candidate.Route; row.Name = candidate.Name; row.Age = candidate.Age; row.AgeUnit = candidate.AgeUnit; row.Template = candidate.Template; row.Reviewed = reviewed.Checked && candidate.Route == "Personalizado"; row.ManualClassification = PersonalizationClassifier.IsConfirmedRoute(candidate.Route); row.ClassificationSource = row.ManualClassification ? "Conferência manual deste item" : "Tipo ainda não confirmado"; if (candidate.Route != "Personalizado") row.Name = row.Age = row.Template = ""; row.ReviewedTemplateHash = hash; row.AutoFilled = false;
                        // Reapplies the newly stored rule to every row, then saves and closes. A
                        // Save failure lands in the catch and keeps the dialog open.
                        if (remember.Checked) PersonalizationClassifier.ApplyRules(_rows, _store, _rules.Read()); Save(); edit.DialogResult = DialogResult.OK; }
                    catch (Exception error) { MessageBox.Show(edit, error.Message); } };
                edit.ShowDialog(this);
            }
            // Runs however the dialog closed, so colors and counts reflect any applied change.
            RefreshRows();
        }

        /// <summary>
        /// Shared by OpenStudio and Export. It throws when the row has no template, or when the
        /// template fails to load or preview validation, and otherwise returns the loaded model.
        /// </summary>
        private PersonalizationTemplate Template(LotPersonalizationRow row) { if (string.IsNullOrWhiteSpace(row.Template)) throw new InvalidOperationException("Escolha um modelo XML salvo pelo Studio em Editar item."); var model = PersonalizationTemplate.Load(row.Template); LotPersonalization.ValidateForPreview(row, model); return model; }

        private void OpenStudio()
        {
            // Rotates the list to start at the selected row, matching by reference. For example,
            // rows [A,B,C,D] with C selected become [C,D,A,B].
            var selected = Selected(); var ordered = new[] { selected }.Concat(_rows.Skip(_rows.IndexOf(selected) + 1)).Concat(_rows.Take(_rows.IndexOf(selected))).ToList();
            // If the selected row is not Personalizado, it is left out and the sequence starts at
            // the next personalized row.
            var personalized = ordered.Where(r => r.Route == "Personalizado").ToList();
            foreach (var row in personalized) {
                // Already reviewed rows are skipped, except the one the user explicitly selected.
                if (row != selected && row.Reviewed) continue;
                // Called only for validation. A throw ends the whole sequence through Safe.
                Template(row);
                // Falls back to the row's current template when no separate standard is recorded.
                string standard = string.IsNullOrWhiteSpace(row.StandardTemplate) ? row.Template : row.StandardTemplate;
                // The draft name hashes store, source hash and row key, so each item of each lot
                // maps to a stable file under artes-por-pedido next to the state file.
                string draft = Path.Combine(Path.GetDirectoryName(_path), "artes-por-pedido", LotPersonalization.Hash(_store + "|" + _import.Data.sourceFileHash + "|" + row.Key) + ".xml");
                var studio = new ModernEditorWindow(_store, row.Template, row.Name, row.Age, row.AgeUnit, row.Order, row.Model);
                // Position is 1-based among personalized rows in _rows order. For example, 5
                // personalized rows, this being the second, with 3 unreviewed gives "Arte 2 de 5 ·
                // … · 3 pendentes".
                studio.ConfigureProduction(draft, standard, "Arte " + (_rows.Where(r => r.Route == "Personalizado").ToList().IndexOf(row) + 1) + " de " + _rows.Count(r => r.Route == "Personalizado") + " · " + row.Units + " caixinhas · " + _rows.Count(r => r.Route == "Personalizado" && !r.Reviewed) + " pendentes");
                studio.ShowDialog();
                // Saving the model in the Studio makes it the SKU's rule. Non-order-specific rows
                // using that model are unmarked as reviewed because their artwork changed.
                if (studio.ModelSavedInSession && !string.IsNullOrWhiteSpace(row.Sku)) {
                    _rules.Set(_store, row, "Personalizado", studio.SavedModelPath);
                    PersonalizationClassifier.ApplyRules(_rows, _store, _rules.Read());
                    foreach (var matching in _rows.Where(r => !r.OrderSpecific && r.Template == studio.SavedModelPath)) matching.Reviewed = false;
                    standard = studio.SavedModelPath;
                    // Candidates are other unreviewed order-specific rows of the same SKU and
                    // marketplace. Accepting switches them to the new standard and clears their
                    // review hash, while names and ages stay.
                    var pending = _rows.Where(r => r != row && r.OrderSpecific && !r.Reviewed && r.Sku == row.Sku && r.Marketplace == row.Marketplace).ToList();
                    if (pending.Count > 0 && MessageBox.Show(this, "Há " + pending.Count + " arte(s) pendente(s) deste produto com ajustes individuais antigos.\n\nAplicar o modelo que você acabou de salvar a elas também?\nOs nomes e idades serão mantidos, e os arquivos antigos não serão apagados. Artes concluídas não serão alteradas.", "Usar novo padrão nos pendentes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        foreach (var item in pending) { item.Template = standard; item.StandardTemplate = standard; item.OrderSpecific = false; item.ReviewedTemplateHash = ""; }
                }
                // Name and age are copied back from the Studio whether or not a draft was saved.
                row.Name = studio.OrderName; row.Age = studio.OrderAge; row.AgeUnit = studio.OrderAgeUnit;
                if (!string.IsNullOrEmpty(studio.OrderDraftPath)) {
                    // The row now points at its own draft, keeping the standard for later resets.
                    // A completed art gets a fresh hash from the loaded draft, and otherwise the
                    // hash is cleared.
                    row.Template = studio.OrderDraftPath; row.StandardTemplate = standard; row.OrderSpecific = true; row.Reviewed = studio.OrderCompleted; row.AutoFilled = false;
                    row.PersonalizationSource = row.Reviewed ? "Arte concluída e conferida" : "Ajuste salvo; conferência pendente";
                    row.ReviewedTemplateHash = row.Reviewed ? LotPersonalization.TemplateHash(row.Template, PersonalizationTemplate.Load(row.Template)) : "";
                } else row.Reviewed = false;
                // Progress is saved after each art. The sequence continues only when the Studio
                // asked to advance; otherwise it returns without the final status below.
                Save(); RefreshRows(); if (!studio.AdvanceRequested) return;
            }
            _status.Text = "Sequência finalizada. " + _rows.Count(r => r.Route == "Personalizado" && !r.Reviewed) + " arte(s) pendente(s). Nenhuma impressão enviada.";
        }
        private void Export()
        {
            // Export requires the separation list check passed into the constructor.
            if (!_separationVerified) throw new InvalidOperationException("Confira a Lista de Separação no LotePrint antes de exportar a arte.");
            var row = Selected(); if (!row.Reviewed) throw new InvalidOperationException("Revise o item e marque a conferência antes de exportar.");
            // A hash mismatch means the template or its resources changed after review. The row is
            // unmarked and the grid refreshed before throwing.
            var model = Template(row); if (LotPersonalization.TemplateHash(row.Template, model) != row.ReviewedTemplateHash) { row.Reviewed = false; RefreshRows(); throw new InvalidOperationException("O modelo ou seus recursos foram alterados. Confira este item novamente."); }
            PersonalizationLayout.Apply(model, row.Name, row.Age, row.AgeUnit);
            // Any layout adjustment needed after applying the texts blocks export. The row loses
            // its review, and the messages are joined one per line.
            var adjustments = PersonalizationLayout.Check(model, row.Name, row.Age, row.AgeUnit);
            if (adjustments.Count > 0) { row.Reviewed = false; RefreshRows(); throw new InvalidOperationException(string.Join("\n", adjustments)); }
            // For example, order 123 item 2 gives the default name "Pedido-123-item-2.pdf".
            using (var save = new SaveFileDialog { Filter = "Arte personalizada (*.pdf)|*.pdf", FileName = "Pedido-" + row.Order + "-item-" + row.Item + ".pdf", OverwritePrompt = true }) {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                string output = Path.GetFullPath(save.FileName); string[] protectedPaths = { _import.PreviewPdfPath, _import.Data.sourceFile, row.Template, model.BasePdf };
                // Full paths are compared case-insensitively. The output may not overwrite the
                // preview PDF, the source label file, the template or its base PDF.
                if (protectedPaths.Any(p => !string.IsNullOrWhiteSpace(p) && string.Equals(Path.GetFullPath(p), output, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Escolha outro arquivo para preservar a etiqueta e o modelo.");
                // The temporary file sits in the output folder, so Replace or Move stays on the
                // same volume.
                string temp = Path.Combine(Path.GetDirectoryName(output), Guid.NewGuid().ToString("N") + ".pdf");
                // An existing output is replaced with a .bak backup of its previous content and
                // metadata errors ignored; otherwise the temp file is moved into place.
                try { ModernUi.PdfWork(() => { PersonalizationService.Generate(model, row.Name, row.Age, row.AgeUnit, temp); return true; }); if (File.Exists(output)) File.Replace(temp, output, output + ".bak", true); else File.Move(temp, output); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            // Only reached after a successful write; cancelling the save dialog returned earlier.
            _status.Text = "Arte exportada para este pedido. Não foi impressa nem distribuída; composição de kits e grupos A3/A4 ainda serão integrados.";
        }
    }
}
