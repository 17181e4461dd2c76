/*
 * A modal dialog for entering a manual correction to a store's sheet count. The caller passes in
 * the stores and shows the dialog. On a valid save, the dialog fills ResultRecord with a record
 * marked as an adjustment and closes with DialogResult.OK. On cancel it closes without setting
 * ResultRecord, so callers should read it only after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VeltaTra
{
    public sealed class AdjustmentDialog : Form
    {
        private readonly ComboBox _storeCombo;
        private readonly ComboBox _categoryCombo;
        private readonly NumericUpDown _sheetsInput;
        private readonly TextBox _reasonText;
        /// <summary>
        /// Stays null until SaveAdjustment passes validation.
        /// </summary>
        public PrintRecord ResultRecord { get; private set; }

        public AdjustmentDialog(IEnumerable<StoreConfig> stores)
        {
            Text = "Ajustar contagem";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 300);
            Font = new Font("Segoe UI", 9F);

            Controls.Add(new Label { Text = "Loja:", AutoSize = true, Location = new Point(22, 30) });
            _storeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 26), Size = new Size(340, 26) };
            // Each store appears by name, and the store is later recovered from the combo text
            // rather than from the StoreConfig object.
            foreach (var store in stores) _storeCombo.Items.Add(store.Name);
            // With no stores the selection stays at -1, so every save attempt is rejected by the
            // validation in SaveAdjustment.
            if (_storeCombo.Items.Count > 0) _storeCombo.SelectedIndex = 0;

            Controls.Add(new Label { Text = "Classificacao:", AutoSize = true, Location = new Point(22, 75) });
            _categoryCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 71), Size = new Size(210, 26) };
            _categoryCombo.Items.AddRange(new object[] { "Producao", "Desperdicio" });
            // SaveAdjustment maps index 0 back to "Producao" and any other index to "Desperdicio",
            // so this item order must match that mapping.
            _categoryCombo.SelectedIndex = 0;

            Controls.Add(new Label { Text = "Folhas (+ ou -):", AutoSize = true, Location = new Point(22, 120) });
            // The value is signed: -5 removes five sheets and +5 adds five. Zero is allowed here
            // but refused on save.
            _sheetsInput = new NumericUpDown { Location = new Point(150, 116), Size = new Size(130, 26), Minimum = -100000, Maximum = 100000, Value = 0 };

            Controls.Add(new Label { Text = "Motivo do ajuste:", AutoSize = true, Location = new Point(22, 165) });
            _reasonText = new TextBox { Location = new Point(150, 161), Size = new Size(340, 52), Multiline = true };

            // Cancel closes through its DialogResult alone. Save has none, so a failed validation
            // keeps the dialog open.
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(300, 245), Size = new Size(90, 34) };
            var save = new Button { Text = "Salvar ajuste", Location = new Point(400, 245), Size = new Size(90, 34) };
            save.Click += SaveAdjustment;
            Controls.AddRange(new Control[] { _storeCombo, _categoryCombo, _sheetsInput, _reasonText, cancel, save });
            CancelButton = cancel;
            UiStyle.Apply(this);
        }

        private void SaveAdjustment(object sender, EventArgs e)
        {
            // All three conditions must hold: a store is chosen, the change is nonzero, and a
            // reason that is not just whitespace is given.
            if (_storeCombo.SelectedIndex < 0 || _sheetsInput.Value == 0 || string.IsNullOrWhiteSpace(_reasonText.Text))
            {
                MessageBox.Show(this, "Selecione a loja, informe uma quantidade diferente de zero e explique o motivo.", "Dados obrigatorios", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // The control's integer bounds keep the value well inside int range.
            int change = Convert.ToInt32(_sheetsInput.Value);
            // The same signed change goes into both Sheets and RequestedSheets. Source and
            // PrinterName mark the entry as manual, not a real print.
            ResultRecord = new PrintRecord
            {
                StoreName = _storeCombo.Text,
                PrinterName = "Ajuste manual",
                Category = _categoryCombo.SelectedIndex == 0 ? "Producao" : "Desperdicio",
                Reason = _reasonText.Text.Trim(),
                Source = "Ajuste manual",
                Sheets = change,
                RequestedSheets = change,
                Status = "Ajuste"
            };
            // Setting OK before Close is what tells the caller that ResultRecord was filled.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
