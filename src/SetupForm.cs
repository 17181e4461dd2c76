/*
 * Shows a setup dialog with two tabs: one for ticking which installed printers may receive jobs,
 * and one for adding or removing stores with their theme folders. Stores are edited on copies of
 * the current ones, and the store grid is rebuilt from that list after every change. Saving
 * requires at least one store and asks for confirmation when no printer is ticked. It then builds
 * ResultConfig from the ticks and the list, normalizes it and closes with OK; cancelling leaves
 * ResultConfig null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VeltaTra
{
    public sealed class SetupForm : Form
    {
        private readonly DataGridView _printerGrid;
        private readonly DataGridView _storeGrid;
        private readonly List<PrinterInfo> _printers;
        /// <summary>
        /// Working list of stores; its objects are the ones placed in each store row's Tag.
        /// </summary>
        private readonly List<StoreConfig> _stores;

        /// <summary>
        /// Set only by a successful save, as a new AppConfig that carries just the selected
        /// printers and stores.
        /// </summary>
        public AppConfig ResultConfig { get; private set; }

        /// <summary>
        /// current must not be null because its Stores and SelectedPrinters are read directly; a
        /// null printers list shows an empty grid.
        /// </summary>
        public SetupForm(AppConfig current, List<PrinterInfo> printers)
        {
            Text = "Configuração inicial - LotePrint";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(820, 600);
            Size = new Size(960, 690);
            Font = new Font("Segoe UI", 9F);
            _printers = printers ?? new List<PrinterInfo>();
            // Each store is rebuilt from its name and folder, so adding or removing stores here
            // leaves current's list untouched.
            _stores = (current.Stores ?? new List<StoreConfig>()).Select(store => new StoreConfig(store.Name, store.ThemesFolder)).ToList();

            Panel header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(23, 105, 170) };
            Label title = new Label { Text = "Prepare este computador para a producao", ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold), AutoSize = true, Location = new Point(22, 17) };
            Label subtitle = new Label { Text = "Escolha as impressoras e cadastre as lojas. Voce podera alterar tudo depois.", ForeColor = Color.FromArgb(230, 241, 251), AutoSize = true, Location = new Point(25, 56) };
            header.Controls.Add(title); header.Controls.Add(subtitle);
            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };
            TabPage printerPage = new TabPage("1. Impressoras") { Padding = new Padding(14) };
            TabPage storePage = new TabPage("2. Lojas e pastas") { Padding = new Padding(14) };
            tabs.TabPages.Add(printerPage); tabs.TabPages.Add(storePage);

            _printerGrid = CreateGrid();
            _printerGrid.Dock = DockStyle.Fill;
            _printerGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Use", HeaderText = "Usar", Width = 60 });
            _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Impressora", Width = 280, ReadOnly = true });
            _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Situacao", Width = 105, ReadOnly = true });
            _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Driver", HeaderText = "Driver", Width = 270, ReadOnly = true });
            _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Port", HeaderText = "Porta", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            // Previously saved printer names are matched without regard to case to pre-tick their
            // rows.
            HashSet<string> selected = new HashSet<string>(current.SelectedPrinters ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (PrinterInfo printer in _printers)
            {
                // The displayed name may carry a default-printer suffix, so the plain name is kept
                // in Tag and that is the value saved.
                _printerGrid.Rows.Add(selected.Contains(printer.Name), printer.Name + (printer.IsDefault ? " (padrao)" : ""), printer.Status, printer.Driver, printer.Port);
                _printerGrid.Rows[_printerGrid.Rows.Count - 1].Tag = printer.Name;
            }
            // The Fill grid is added before the Top label because docking places the last-added
            // control first, which leaves the grid the remaining space.
            printerPage.Controls.Add(_printerGrid);
            printerPage.Controls.Add(new Label { Text = "Selecione as impressoras que poderao receber trabalhos de producao.", Dock = DockStyle.Top, Height = 34 });

            _storeGrid = CreateGrid();
            _storeGrid.Dock = DockStyle.Fill;
            _storeGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "StoreName", HeaderText = "Loja", Width = 240, ReadOnly = true });
            _storeGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Folder", HeaderText = "Pasta de temas", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            RefreshStores();
            FlowLayoutPanel storeButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.LeftToRight };
            Button add = new Button { Text = "Adicionar loja", AutoSize = true, Height = 32 };
            Button remove = new Button { Text = "Remover selecionada", AutoSize = true, Height = 32 };
            add.Click += AddStore; remove.Click += RemoveStore;
            storeButtons.Controls.Add(add); storeButtons.Controls.Add(remove);
            storePage.Controls.Add(_storeGrid); storePage.Controls.Add(storeButtons);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(14) };
            Button save = new Button { Text = "Salvar configuracao", Width = 150, Height = 34, Dock = DockStyle.Right };
            // Setting DialogResult on Cancel lets it close the modal dialog without a click
            // handler.
            Button cancel = new Button { Text = "Cancelar", Width = 90, Height = 34, Dock = DockStyle.Right, DialogResult = DialogResult.Cancel };
            save.Click += SaveConfiguration;
            footer.Controls.Add(save); footer.Controls.Add(cancel);
            // The tabs are added first so the footer and header dock at the edges and the tab
            // control fills what is left.
            Controls.Add(tabs); Controls.Add(footer); Controls.Add(header);
            UiStyle.Apply(this);
        }

        /// <summary>
        /// Shared grid setup: single full-row selection, no rows added or deleted by the user, and
        /// only the columns added explicitly.
        /// </summary>
        private static DataGridView CreateGrid()
        {
            return new DataGridView
            {
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.Fixed3D, MultiSelect = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false
            };
        }

        /// <summary>
        /// A store whose name matches an existing one, ignoring case, replaces it, so names stay
        /// unique in the list.
        /// </summary>
        private void AddStore(object sender, EventArgs e)
        {
            using (StoreDialog dialog = new StoreDialog())
            {
                // A cancelled dialog, or one that returns no store, changes nothing.
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Store != null)
                {
                    _stores.RemoveAll(store => string.Equals(store.Name, dialog.Store.Name, StringComparison.OrdinalIgnoreCase));
                    _stores.Add(dialog.Store);
                    RefreshStores();
                }
            }
        }

        private void RemoveStore(object sender, EventArgs e)
        {
            if (_storeGrid.SelectedRows.Count == 0) return;
            // Each row carries its store in Tag, so a grid sorted by a column header still
            // removes the selected store.
            StoreConfig selected = _storeGrid.SelectedRows[0].Tag as StoreConfig;
            // Removal is by reference, so only the exact object taken from the row's Tag is
            // removed.
            if (_stores.Remove(selected)) RefreshStores();
        }

        private void RefreshStores()
        {
            // The rows are cleared and rebuilt so the grid mirrors _stores in list order after
            // each change. Rows.Add returns the new row's index, which is used to attach the store
            // as Tag.
            _storeGrid.Rows.Clear();
            foreach (StoreConfig store in _stores) _storeGrid.Rows[_storeGrid.Rows.Add(store.Name, store.ThemesFolder)].Tag = store;
        }

        private void SaveConfiguration(object sender, EventArgs e)
        {
            if (_stores.Count == 0)
            {
                MessageBox.Show(this, "Cadastre pelo menos uma loja para continuar.", "Loja obrigatoria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            List<string> selectedPrinters = new List<string>();
            foreach (DataGridViewRow row in _printerGrid.Rows)
            {
                // A cell that was never set counts as unticked; otherwise its value is converted
                // to bool.
                bool use = row.Cells["Use"].Value != null && Convert.ToBoolean(row.Cells["Use"].Value);
                if (use && row.Tag != null) selectedPrinters.Add(Convert.ToString(row.Tag));
            }
            if (selectedPrinters.Count == 0)
            {
                if (MessageBox.Show(this, "Nenhuma impressora foi selecionada. Deseja salvar mesmo assim?", "Nenhuma impressora", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // The working store list itself is handed over, and Normalize is called on the new
            // config before the dialog closes with OK.
            ResultConfig = new AppConfig { SelectedPrinters = selectedPrinters, Stores = _stores };
            ResultConfig.Normalize();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
