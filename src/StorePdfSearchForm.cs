/*
 * Shows a dialog that lists the PDF files under a store's themes folder, filters the list as the
 * user types, shows a thumbnail of the selected file and returns the paths the user picks. The
 * constructor loads the file list once through SkuAutoMatcher.GetPdfFiles. Each edit of the search
 * box rebuilds the list from that cached set and stores each full path in the row's Tag. Selection
 * changes drive ShowPreview, which owns and disposes the current thumbnail. Double-click or the
 * add button runs AddAndClose, which fills SelectedFiles and closes with OK for the caller to
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VeltaTra
{
    public sealed class StorePdfSearchForm : Form
    {
        private readonly StoreConfig _store;
        /// <summary>
        /// Full paths found when the form was built; the list is never rescanned, so files added
        /// later appear only when the form is opened again.
        /// </summary>
        private readonly List<string> _allFiles;
        private readonly TextBox _search;
        private readonly ListView _results;
        private readonly PictureBox _preview;
        private readonly Label _summary;
        /// <summary>
        /// Held apart from the PictureBox so the thumbnail can be disposed when it is replaced or
        /// when the form closes.
        /// </summary>
        private Image _previewImage;
        /// <summary>
        /// Written only by AddAndClose, so it stays empty when the dialog is cancelled.
        /// </summary>
        public List<string> SelectedFiles { get; private set; }

        public StorePdfSearchForm(StoreConfig store)
        {
            _store = store;
            SelectedFiles = new List<string>();
            Text = "Pesquisar PDFs da loja - LotePrint";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(900, 620);
            Size = new Size(1120, 760);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(244, 246, 248);

            var header = new Panel { Dock = DockStyle.Top, Height = 105, BackColor = Color.FromArgb(23, 105, 170), Padding = new Padding(20, 14, 20, 12) };
            var title = new Label { Text = "Pesquisar PDFs de " + store.Name, ForeColor = Color.White, Font = new Font("Segoe UI", 17f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 12) };
            _search = new TextBox { Location = new Point(22, 58), Size = new Size(650, 29), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // Every keystroke rebuilds the whole list from the cached paths rather than narrowing
            // the previous result.
            _search.TextChanged += (_, __) => RefreshResults();
            var searchHint = new Label { Text = "Digite o tema, modelo ou parte do nome do arquivo", ForeColor = Color.FromArgb(224, 239, 252), AutoSize = true, Location = new Point(687, 63), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            header.Controls.AddRange(new Control[] { title, _search, searchHint });

            var split = new SplitContainer { Dock = DockStyle.Fill };
            _results = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = true,
                HideSelection = false,
                GridLines = true
            };
            _results.Columns.Add("Arquivo", 310);
            _results.Columns.Add("Pasta", 380);
            // Also fires on deselection, which lets ShowPreview blank the preview when nothing is
            // selected.
            _results.SelectedIndexChanged += ShowPreview;
            _results.DoubleClick += (_, __) => AddAndClose();
            split.Panel1.Controls.Add(_results);

            var previewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14) };
            _preview = new PictureBox
            {
                Location = new Point(14, 46),
                Size = new Size(340, 420),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            var previewTitle = new Label { Text = "Prévia do PDF selecionado", Font = new Font("Segoe UI", 11f, FontStyle.Bold), AutoSize = true, Location = new Point(14, 14) };
            var openButton = new Button { Text = "Abrir PDF", Location = new Point(14, 485), Size = new Size(115, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            openButton.Click += OpenSelected;
            previewPanel.Controls.AddRange(new Control[] { previewTitle, _preview, openButton });
            split.Panel2.Controls.Add(previewPanel);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 65, BackColor = Color.White, Padding = new Padding(14), AutoScroll = true, AutoScrollMinSize = new Size(1100, 60) };
            _summary = new Label { AutoSize = true, Location = new Point(16, 22), ForeColor = Color.FromArgb(70, 83, 105) };
            var add = new Button { Text = "Adicionar selecionados", Location = new Point(804, 14), Size = new Size(175, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            add.Click += (_, __) => AddAndClose();
            // Together with CancelButton, both this button and the Esc key close the form with
            // Cancel without needing a handler.
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(989, 14), Size = new Size(110, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            footer.Controls.AddRange(new Control[] { _summary, add, cancel });

            // The Fill control is added first so that the footer and header, added after it, claim
            // their edges before it takes the remaining space.
            Controls.Add(split);
            Controls.Add(footer);
            Controls.Add(header);
            CancelButton = cancel;
            // Releases the last thumbnail, which no selection change will replace.
            FormClosed += (_, __) => { if (_previewImage != null) _previewImage.Dispose(); };
            UiStyle.Apply(this);

            // Shows a wait cursor while the folder is scanned; the finally block restores the
            // cursor even if the scan throws out of the constructor.
            var previousCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                _allFiles = SkuAutoMatcher.GetPdfFiles(store.ThemesFolder);
            }
            finally
            {
                Cursor = previousCursor;
            }
            RefreshResults();
            // Waits for Shown because the splitter's real width is only known then. For a width of
            // 1100, min(720, 800) = 720 is used; for 500, min(720, 200) = 200 is raised to 300.
            // The distance is set only when it falls strictly inside the panels' minimum sizes;
            // otherwise the default is kept.
            Shown += (_, __) =>
            {
                var usableWidth = Math.Max(1, split.ClientSize.Width);
                var preferred = Math.Max(300, Math.Min(720, usableWidth - 300));
                if (preferred > split.Panel1MinSize && preferred < usableWidth - split.Panel2MinSize) split.SplitterDistance = preferred;
                _search.Focus();
            };
        }

        private void RefreshResults()
        {
            // With a blank search, all files are shown in their loaded order; otherwise
            // SkuAutoMatcher.SearchPdfFiles decides which files match and in what order.
            var matches = string.IsNullOrWhiteSpace(_search.Text)
                ? _allFiles.AsEnumerable()
                : SkuAutoMatcher.SearchPdfFiles(_allFiles, _search.Text);
            // Caps the list at 1000 rows; the summary counts the shown rows, so it reads 1,000
            // even when more files matched.
            var visible = matches.Take(1000).ToList();
            _results.BeginUpdate();
            _results.Items.Clear();
            foreach (var file in visible)
            {
                var item = new ListViewItem(Path.GetFileName(file));
                // The folder column shows the directory part of the path relative to the themes
                // folder; a null directory becomes an empty cell.
                item.SubItems.Add(Path.GetDirectoryName(SkuCatalogService.MakeRelativePath(_store.ThemesFolder, file)) ?? string.Empty);
                // The full path lives in Tag, where SelectedPath and AddAndClose read it back.
                item.Tag = file;
                _results.Items.Add(item);
            }
            _results.EndUpdate();
            _summary.Text = string.Format("{0:N0} PDF(s) encontrado(s). Use Ctrl ou Shift para selecionar vários.", visible.Count);
        }

        private void ShowPreview(object sender, EventArgs e)
        {
            // Drops the previous thumbnail on every selection change, so at most one rendered
            // image is held.
            if (_previewImage != null) { _previewImage.Dispose(); _previewImage = null; }
            _preview.Image = null;
            var path = SelectedPath();
            if (String.IsNullOrWhiteSpace(path)) return;
            try
            {
                // Any failure while rendering is swallowed, which leaves the preview empty; Zoom
                // mode scales the 500x620 render to the box.
                _previewImage = PdfPrintService.RenderThumbnail(path, 500, 620);
                _preview.Image = _previewImage;
            }
            catch { }
        }

        private void AddAndClose()
        {
            // Keeps only selected paths that still exist on disk and removes duplicates without
            // regard to case.
            SelectedFiles = _results.SelectedItems.Cast<ListViewItem>()
                .Select(item => Convert.ToString(item.Tag))
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With nothing usable selected, the user gets a notice and the dialog stays open.
            if (SelectedFiles.Count == 0)
            {
                MessageBox.Show(this, "Selecione ao menos um PDF.", "Nenhum PDF selecionado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
        /// <summary>
        /// With several rows selected, the preview and the open button both use the first entry of
        /// SelectedItems.
        /// </summary>
        private string SelectedPath() { return _results.SelectedItems.Count == 0 ? string.Empty : Convert.ToString(_results.SelectedItems[0].Tag); }
        /// <summary>
        /// Opens the file with the shell's associated program; a path that no longer exists is
        /// ignored.
        /// </summary>
        private void OpenSelected(object sender, EventArgs e) { var path = SelectedPath(); if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
    }
}
