/*
 * Modal review dialog that lists each comparison entry between labels and the separation list,
 * with a zoomable, rotatable preview of the matching PDF page. Selecting a grid row stores the
 * entry in _selectedEntry and resets zoom and rotation, and every preview change then re-renders
 * from that shared state. A blocking entry can be released by manual approval, which first saves a
 * record and then updates the entry, its row and the summary in place. The dialog reports its
 * outcome through Approved, CorrectionRequested and CorrectionUpsellerId, plus DialogResult OK for
 * closing and Retry for a correction request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
namespace VeltaTra
{
    public sealed class SeparationReviewForm : Form
    {
        /// <summary>
        /// Shared with the caller: manual approval changes its entries in place, and
        /// RefreshApprovalState reads its counts again after each change.
        /// </summary>
        private readonly SeparationComparisonResult _result;
        private readonly string _previewPdfPath;
        /// <summary>
        /// Chooses the preview page: true uses each entry's LabelPage, false uses its SourcePage.
        /// </summary>
        private readonly bool _organizedPages;
        private readonly DataGridView _grid;
        private readonly Panel _previewViewport;
        private readonly PictureBox _preview;
        private readonly Label _detail;
        private readonly Label _zoomLabel;
        private readonly Label _summary;
        private readonly Button _correctButton;
        private readonly Button _manualApproveButton;
        private readonly Button _closeButton;
        private readonly string _storeName;
        private SeparationComparisonEntry _selectedEntry;
        /// <summary>
        /// 1.0 means fitted to the viewport; RenderSelectedPreview and the resize handler treat
        /// anything within 0.01 of it as fitted.
        /// </summary>
        private double _previewZoom = 1.0;
        /// <summary>
        /// Kept in whole degrees within 0–359 by the modulo in ChangePreview.
        /// </summary>
        private int _previewRotation;
        public bool Approved { get; private set; }
        public bool CorrectionRequested { get; private set; }
        public string
            CorrectionUpsellerId { get; private set; }

        public SeparationReviewForm(SeparationComparisonResult result, string previewPdfPath, bool organizedPages, string storeName)
        {
            _result = result;
            // Null arguments become empty strings, so the later IsNullOrWhiteSpace and path checks
            // never see null.
            _previewPdfPath = previewPdfPath ?? string.Empty;
            _organizedPages = organizedPages;
            _storeName = storeName ?? string.Empty;
            Text = "Conferência por pedido - LotePrint";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1220, 760);
            MinimumSize = new Size(1050, 650);
            BackColor = Color.FromArgb(244, 246, 248);
            Font = new
                Font("Segoe UI", 9F);

            var title = new
                Label
            {
                Text = "Etiquetas × Lista de Separação",
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(24, 18)
            };
            _summary = new
                Label
            {
                Text = string.Empty,
                AutoSize = true,
                ForeColor = result.CanProceed ? Color.FromArgb(30, 120, 80) : Color.FromArgb(190, 55, 55),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new
                    Point(27, 58)
            };
            _grid = new DataGridView
            {
                Location = new Point(24, 92),
                Size = new Size(720, 570),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoGenerateColumns = false,
                BackgroundColor = Color.White
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Situação", Width = 105 });
            _grid.Columns.Add(new
                DataGridViewTextBoxColumn { HeaderText = "Código UP", Width = 125 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Pedido", Width = 165 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Pág.", Width = 48 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Conferência",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
            foreach (var entry in result.Entries)
            {
                // Page values of zero or less show as "-", and multi-line details are flattened
                // with " | " so each fits on one grid line.
                int rowIndex = _grid.Rows.Add(entry.Status, entry.UpsellerId, entry.OrderId, entry.LabelPage > 0 ? entry.LabelPage.ToString() : "-", entry.Details.Replace("\r\n", " | "));
                // The entry is kept in the row Tag so selection and manual approval can get from a
                // row back to its entry.
                _grid.Rows[rowIndex].Tag = entry;
                // Blocking takes precedence over Warning; entries with neither flag show green.
                _grid.Rows[rowIndex].DefaultCellStyle.BackColor = entry.Blocking ? Color.FromArgb(255, 232, 232) : entry.Warning ? Color.FromArgb(255, 248, 220) : Color.FromArgb(230, 247, 238);
            }
            _grid.SelectionChanged += ShowSelected;
            var previewControls = new
                Panel
            {
                Location = new Point(765, 92),
                Size = new Size(420, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.White
            };
            var zoomOut = new Button { Text = "−", Location = new Point(0, 1), Size = new Size(38, 30) };
            _zoomLabel = new
                Label { Text = "Ajustado", TextAlign = ContentAlignment.MiddleCenter, Location = new Point(42, 4), Size = new Size(68, 24) };
            var zoomIn = new Button { Text = "+", Location = new Point(114, 1), Size = new Size(38, 30) };
            var fit = new
                Button { Text = "Ajustar", Location = new Point(156, 1), Size = new Size(66, 30) };
            var rotateLeft = new
                Button { Text = "↶", Location = new Point(236, 1), Size = new Size(38, 30) };
            var rotateRight = new
                Button { Text = "↷", Location = new Point(278, 1), Size = new Size(38, 30) };
            var rotateHalf = new
                Button { Text = "180°", Location = new Point(320, 1), Size = new Size(62, 30) };
            // The factors 0.80 and 1.25 are exact inverses, so one step out followed by one step
            // in returns to the same zoom, subject to the clamp in ChangePreview.
            zoomOut.Click += delegate { ChangePreview(0.80, 0, false); };
            zoomIn.Click +=
                delegate { ChangePreview(1.25, 0, false); };
            fit.Click +=
                delegate { ChangePreview(1, 0, true); };
            // A left quarter turn is added as +270, because ChangePreview only adds and then takes
            // the value modulo 360.
            rotateLeft.Click +=
                delegate { ChangePreview(1, 270, false); };
            rotateRight.Click +=
                delegate { ChangePreview(1, 90, false); };
            rotateHalf.Click +=
                delegate { ChangePreview(1, 180, false); };
            previewControls.Controls.AddRange(new Control[] {
                zoomOut,
                _zoomLabel,
                zoomIn,
                fit,
                rotateLeft,
                rotateRight,
                rotateHalf
            });
            _previewViewport = new Panel { Location = new Point(765, 130), Size = new Size(420, 430), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(232, 237, 243), BorderStyle = BorderStyle.FixedSingle, AutoScroll = true };
            // The picture box sits inside an AutoScroll panel, so sizing it larger than the
            // viewport produces scrollbars for panning.
            _preview = new PictureBox { Location = Point.Empty, Size = _previewViewport.ClientSize, BackColor = Color.White, SizeMode = PictureBoxSizeMode.Normal };
            _previewViewport.Controls.Add(_preview);
            _detail = new Label { Location = new Point(765, 574), Size = new Size(420, 52), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, ForeColor = Color.FromArgb(70, 80, 95) };
            var openPdf = new Button { Text = "Abrir PDF", Location = new Point(765, 674), Size = new Size(120, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            openPdf.Click += OpenPdf;
            _correctButton = new Button { Text = "Corrigir esta etiqueta", Location = new Point(893, 674), Size = new Size(170, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            _correctButton.Enabled = false;
            _correctButton.Click += RequestCorrection;
            _manualApproveButton = new Button { Text = "Confirmar revisão manual", Location = new Point(765, 634), Size = new Size(298, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            _manualApproveButton.Enabled = false;
            _manualApproveButton.Click += ApproveSelectedManually;
            _closeButton = new Button { Location = new Point(1071, 674), Size = new Size(114, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, ForeColor = Color.White };
            // Closing always returns OK; whether the batch counts as approved comes from
            // CanProceed at the moment of the click.
            _closeButton.Click += delegate { Approved = result.CanProceed; DialogResult = DialogResult.OK; Close(); };
            Controls.AddRange(new Control[] { title, _summary, _grid, previewControls, _previewViewport, _detail, _manualApproveButton, openPdf, _correctButton, _closeButton });
            if (_grid.Rows.Count > 0)
                _grid.Rows[0].Selected = true;
            // Only the image still shown needs disposing here, because earlier images are disposed
            // as they are replaced.
            FormClosed += delegate { if (_preview.Image != null) _preview.Image.Dispose(); };
            _previewViewport.Resize += delegate {
                // Only a fitted preview follows the viewport size; a zoomed preview keeps its
                // size, and the user scrolls it.
                if (_selectedEntry != null && Math.Abs(_previewZoom - 1.0) < 0.01)
                    RenderSelectedPreview();
            };
            // RefreshApprovalState runs after UiStyle.Apply, so the summary text and the
            // close-button text and colours set there are the last ones applied.
            UiStyle.Apply(this);
            RefreshApprovalState();
        }

        private void ShowSelected(object sender, EventArgs e)
        {
            // Does nothing when no row is selected or the row carries no entry.
            if (_grid.SelectedRows.Count == 0) return; var entry = _grid.SelectedRows[0].Tag as SeparationComparisonEntry; if (entry == null)
                return;
            _selectedEntry = entry;
            // Each newly selected entry starts fitted and unrotated.
            _previewZoom = 1.0;
            _previewRotation = 0;
            // Correction is offered for any flagged entry, but manual approval only for entries
            // that pass CanApproveManually.
            _correctButton.Enabled = entry.Blocking || entry.Warning;
            _manualApproveButton.Enabled = CanApproveManually(entry);
            _detail.Text = entry.Details + "\r\nEtiqueta: " + entry.LabelSummary + "\r\nLista: " + entry.SeparationSummary;
            RenderSelectedPreview();
        }

        private void ChangePreview(double zoomFactor, int rotation, bool fit)
        {
            // Zoom is clamped to 0.55–4.00. Starting at 1.0, repeated zoom-in gives 1.25, 1.5625,
            // 1.95, 2.44, 3.05, 3.81 and then 4.00 instead of 4.77. Zooming out gives 0.8, 0.64
            // and then 0.55 instead of 0.512. Fit resets only the zoom, so the rotation is kept.
            // For rotation, 270 + 90 gives 360 % 360 = 0.
            if (_selectedEntry == null) return; _previewZoom = fit ? 1.0 : Math.Max(0.55, Math.Min(4.00, _previewZoom * zoomFactor)); _previewRotation = (_previewRotation + rotation) % 360; RenderSelectedPreview();
        }

        private void RenderSelectedPreview()
        {
            // The target size is the viewport's client area minus 4 pixels, scaled by the zoom,
            // with a floor of 220×260. For example, a 400×400 client area at zoom 1.25 gives
            // 495×495. The page is rendered at twice that size and stretched down for sharper
            // output. The old image is disposed only after the new one is assigned, so the picture
            // box never shows a disposed image.
            if (_selectedEntry == null)
                return; int page = _organizedPages ? _selectedEntry.LabelPage : _selectedEntry.SourcePage; int width = Math.Max(220, (int)Math.Round((_previewViewport.ClientSize.Width - 4) * _previewZoom)); int height = Math.Max(260, (int)Math.Round((_previewViewport.ClientSize.Height - 4) * _previewZoom)); var oldImage = _preview.Image; _preview.Image = PdfPagePreviewRenderer.Render(_previewPdfPath, page, width * 2, height * 2, _previewRotation); _preview.SizeMode = PictureBoxSizeMode.StretchImage;
            _preview.Size = new Size(width, height);
            // When the picture is smaller than the viewport it is centred. When it is larger,
            // Math.Max pins it to the top-left, so scrolling can reach every edge.
            _preview.Location = new Point(Math.Max(0, (_previewViewport.ClientSize.Width - _preview.Width) / 2), Math.Max(0, (_previewViewport.ClientSize.Height - _preview.Height) / 2)); _zoomLabel.Text = Math.Abs(_previewZoom - 1.0) < 0.01 ? "Ajustado" : string.Format("{0:0}%", _previewZoom * 100.0);
            if (oldImage != null) oldImage.Dispose();
        }

        private void RequestCorrection(object sender, EventArgs e)
        {
            // Guards against a click with no flagged entry selected, even though the button is
            // disabled in that case.
            if (_selectedEntry == null || (!_selectedEntry.Blocking && !_selectedEntry.Warning))
            {
                MessageBox.Show(this, "Selecione uma etiqueta marcada como parcial ou divergência.", "Nenhuma revisão selecionada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            CorrectionRequested = true;
            CorrectionUpsellerId = _selectedEntry.UpsellerId;
            Approved = false;
            // Retry, rather than OK, tells the caller that a correction for CorrectionUpsellerId
            // was requested and the dialog was not approved.
            DialogResult = DialogResult.Retry;
            Close();
        }

        private void ApproveSelectedManually(object sender, EventArgs e)
        {
            var entry = _selectedEntry;
            // CanApproveManually also handles a null selection, so this covers clicks with no
            // entry selected.
            if (!CanApproveManually(entry))
            {
                MessageBox.Show(this, "Esta divergência não pode ser liberada manualmente. Pedidos sem etiqueta ou sem item correspondente precisam ser corrigidos na origem.",
                    "Liberação manual indisponível", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var answer = MessageBox.Show(this, "Confirme somente depois de comparar visualmente a etiqueta com a Lista de Separação.\n\n" + entry.Details + "\n\nVocê confirma que os dados corretos foram verificados e que este pedido pode seguir para impressão?",
                "Confirmar revisão manual", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes)
                return;
            try
            {
                // The record is saved before the entry changes; if saving throws, the entry keeps
                // its blocking state and nothing below runs.
                SeparationManualApprovalService.Save(_storeName, entry, _previewPdfPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível registrar a confirmação manual. A divergência continuará bloqueada.\n\n" + ex.Message, "Falha no registro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            entry.ManuallyApproved = true;
            // Clearing both flags takes the entry out of the blocking and warning states held in
            // the shared result.
            entry.Blocking = false;
            entry.Warning = false;
            entry.Status = "Aprovado manual";
            entry.Details = entry.Details + "\r\nRevisado e liberado manualmente em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + ".";
            // Finds the row by reference through its Tag. Cells 0 and 4 are the Situação and
            // Conferência columns, and the light blue colour marks manual approvals apart from the
            // three status colours.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (ReferenceEquals(row.Tag, entry))
                {
                    row.Cells[0].Value = entry.Status;
                    row.Cells[4].Value = entry.Details.Replace("\r\n", " | ");
                    row.DefaultCellStyle.BackColor = Color.FromArgb(226, 242, 255);
                    break;
                }
            }
            _detail.Text = entry.Details + "\r\nEtiqueta: " + entry.LabelSummary + "\r\nLista: " + entry.SeparationSummary;
            _manualApproveButton.Enabled = false;
            _correctButton.Enabled = false;
            RefreshApprovalState();
        }

        /// <summary>
        /// Only blocking entries qualify, so warnings cannot be released this way. The entry must
        /// also have a label page above zero and non-blank label and list summaries; a null entry
        /// returns false.
        /// </summary>
        internal static bool CanApproveManually(SeparationComparisonEntry entry)
        {
            return entry != null && entry.Blocking && entry.LabelPage > 0 && !string.IsNullOrWhiteSpace(entry.LabelSummary) && !string.IsNullOrWhiteSpace(entry.SeparationSummary);
        }

        /// <summary>
        /// Recomputes everything that depends on CanProceed, so it must run after any change to the
        /// entries.
        /// </summary>
        private void RefreshApprovalState()
        {
            _summary.Text = string.Format("{0} conferem   |   {1} parcial(is)   |   {2} divergência(s)   |   {3} aprovação(ões) manual(is)",
                _result.ConfirmedCount, _result.WarningCount, _result.BlockingCount, _result.ManualApprovalCount);
            _summary.ForeColor = _result.CanProceed ? Color.FromArgb(30, 120, 80) : Color.FromArgb(190, 55, 55);
            _closeButton.Text = _result.CanProceed ? "Concluir conferência" : "Fechar";
            _closeButton.BackColor = _result.CanProceed ? Color.FromArgb(28, 145, 88) : Color.FromArgb(190, 65, 65);
        }

        private void OpenPdf(object sender, EventArgs e)
        {
            // An empty path was normalised from null in the constructor, so both a missing path
            // and a missing file end here.
            if (string.IsNullOrWhiteSpace(_previewPdfPath) || !File.Exists(_previewPdfPath))
            {
                MessageBox.Show(this, "O PDF da etiqueta não foi encontrado ao lado do lote.", "PDF indisponível", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // UseShellExecute hands the PDF path to the shell, which opens it with the associated
            // application.
            Process.Start(new ProcessStartInfo(_previewPdfPath)
            {
                UseShellExecute = true
            });
        }
    }
}
