/*
 * Collects a store name and a theme folder and returns them as a StoreConfig in Store. The folder
 * can be typed in or picked with a folder browser. The Add button validates both fields, and only
 * when both are non-blank does it create Store and close with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeltaTra
{
    public sealed class StoreDialog : Form
    {
        private readonly TextBox _nameText;
        private readonly TextBox _folderText;
        /// <summary>
        /// Set only by AcceptStore after both fields pass validation, so it stays null when the
        /// dialog is cancelled.
        /// </summary>
        public StoreConfig Store { get; private set; }

        public StoreDialog()
        {
            Text = "Adicionar loja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(650, 210);
            Font = new Font("Segoe UI", 9F);

            var nameLabel = new Label { Text = "Nome da loja:", AutoSize = true, Location = new Point(22, 27) };
            _nameText = new TextBox { Location = new Point(145, 23), Size = new Size(475, 26) };
            var folderLabel = new Label { Text = "Pasta de temas:", AutoSize = true, Location = new Point(22, 78) };
            _folderText = new TextBox { Location = new Point(145, 74), Size = new Size(380, 26) };
            var browse = new Button { Text = "Escolher...", Location = new Point(535, 72), Size = new Size(85, 30) };
            browse.Click += ChooseFolder;
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(440, 145), Size = new Size(85, 32) };
            // Has no DialogResult of its own, so a click or Enter runs the checks, and the dialog
            // stays open when they fail.
            var add = new Button { Text = "Adicionar", Location = new Point(535, 145), Size = new Size(85, 32) };
            add.Click += AcceptStore;
            Controls.AddRange(new Control[] { nameLabel, _nameText, folderLabel, _folderText, browse, cancel, add });
            AcceptButton = add;
            CancelButton = cancel;
            UiStyle.Apply(this);
        }

        private void ChooseFolder(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Escolha a pasta de temas desta loja";
                // A cancelled browse leaves any typed path unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK) _folderText.Text = dialog.SelectedPath;
            }
        }

        private void AcceptStore(object sender, EventArgs e)
        {
            // Whitespace-only input counts as empty; each failed check shows a warning and returns
            // without closing.
            if (string.IsNullOrWhiteSpace(_nameText.Text)) { MessageBox.Show(this, "Informe o nome da loja.", "Nome obrigatorio", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrWhiteSpace(_folderText.Text)) { MessageBox.Show(this, "Escolha a pasta de temas.", "Pasta obrigatoria", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Both texts are passed as typed, with no trimming here.
            Store = new StoreConfig(_nameText.Text, _folderText.Text);
            // This is the value ShowDialog returns to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
