/*
 * Shows a read-only dialog for an UpSeller list that has already been parsed. A blue header gives
 * the store name, SKU count, order items, print units and source file name. A grid below has one
 * row per summary item, and a footer holds a note and a Close button. Nothing here writes files or
 * changes the summary.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VeltaTra
{
    /// <summary>
    /// Confirms that UpSeller reached the exact production list before any PDF work begins.
    /// It deliberately never prints or changes application data.
    /// </summary>
    public sealed class ImportReviewForm : Form
    {
        public ImportReviewForm(UpSellerSummary summary, string storeName)
        {
            Text = "Conferência da lista - LotePrint"; StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(920, 560); Size = new Size(1120, 680); Font = new Font("Segoe UI", 9F);
            var header = new Panel { Dock = DockStyle.Top, Height = 105, BackColor = Color.FromArgb(23, 105, 170) };
            var title = new Label { Text = "Lista do UpSeller lida com sucesso", ForeColor = Color.White, Font = new Font("Segoe UI", 17F, FontStyle.Bold), AutoSize = true, Location = new Point(22, 15) };
            // The SKU count is the number of summary items, while the order-item and print-unit
            // totals come straight from the summary.
            var meta = new Label { Text = string.Format("Loja: {0}   |   {1} SKUs   |   {2} itens de pedido   |   {3} caixinhas para imprimir", storeName, summary.Items.Count, summary.TotalOrderItems, summary.TotalPrintUnits), ForeColor = Color.White, AutoSize = true, Location = new Point(25, 53) };
            // Only the file name is shown; AutoEllipsis with the right anchor cuts a long name
            // with an ellipsis as the window is resized.
            var file = new Label { Text = Path.GetFileName(summary.SourceFile), ForeColor = Color.FromArgb(224, 239, 252), AutoEllipsis = true, Location = new Point(25, 76), Size = new Size(1000, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            header.Controls.AddRange(new Control[] { title, meta, file });

            var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoGenerateColumns = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, ReadOnly = true };
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Pag.", Width = 50 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SKU do anuncio", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 280 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Variacao", Width = 145 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Qtd.", Width = 65 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Unid./pedido", Width = 95 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Imprimir", Width = 80 });
            // Values are added by position, so their order must match the six columns above;
            // reordering either side puts data under the wrong header.
            foreach (var item in summary.Items) grid.Rows.Add(item.Page, item.Sku, item.Variation, item.Quantity, item.UnitsPerOrder, item.TotalUnits);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(14), BackColor = Color.FromArgb(244, 246, 248) };
            var note = new Label { Text = "Esta etapa apenas confere a leitura. Nenhum arquivo foi enviado para impressao.", AutoSize = true, Location = new Point(16, 22), ForeColor = Color.FromArgb(102, 112, 133) };
            // DialogResult OK closes the form on click, and as both AcceptButton and CancelButton
            // it also answers Enter and Esc.
            var close = new Button { Text = "Fechar", Width = 100, Height = 34, Dock = DockStyle.Right, DialogResult = DialogResult.OK };
            footer.Controls.Add(note); footer.Controls.Add(close);
            // The Fill grid is added first, so it sits at the top of the z-order and is docked
            // last, taking only the space left between header and footer.
            Controls.Add(grid); Controls.Add(footer); Controls.Add(header);
            AcceptButton = close; CancelButton = close; UiStyle.Apply(this);
        }
    }
}
