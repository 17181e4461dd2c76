/*
 * Gives Windows Forms windows a shared look and keeps split panes in proportion. Apply walks a
 * control tree recursively. It styles a Form root's window, then every button, grid, combo box and
 * default-colored label under it. Button colors are chosen from keywords in the button text.
 * FitFormToScreen runs only for a Form root. KeepSplitterResponsive stands apart: it hooks a
 * SplitContainer's Resize event so the first panel keeps a fixed share of the space.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeltaTra
{
    public static class UiStyle
    {
        private static readonly Color Primary = Color.FromArgb(28, 111, 190);
        private static readonly Color PrimaryDark = Color.FromArgb(19, 84, 150);
        private static readonly Color Ink = Color.FromArgb(28, 39, 52);
        private static readonly Color Muted = Color.FromArgb(100, 116, 139);
        private static readonly Color Border = Color.FromArgb(218, 226, 236);

        /// <summary>
        /// Styles root's descendants in place. Only a Form root gets the window background, screen
        /// fitting and icon; for any other root only its child controls change, never root itself.
        /// </summary>
        public static void Apply(Control root)
        {
            var form = root as Form;
            if (form != null)
            {
                form.BackColor = Color.FromArgb(244, 247, 251);
                form.ForeColor = Ink;
                FitFormToScreen(form);
                // Uses the icon associated with the running executable; any exception is
                // swallowed, so the form keeps the icon it already had.
                try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { }
            }

            foreach (Control control in root.Controls)
            {
                var button = control as Button;
                if (button != null)
                {
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderColor = Border;
                    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 244, 250);
                    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 236, 246);
                    button.BackColor = Color.White;
                    button.ForeColor = Ink;
                    button.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    button.Cursor = Cursors.Hand;
                    if (IsPrimary(button.Text))
                    {
                        button.BackColor = Primary;
                        button.ForeColor = Color.White;
                        button.FlatAppearance.BorderColor = PrimaryDark;
                        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(36, 126, 207);
                        button.FlatAppearance.MouseDownBackColor = PrimaryDark;
                    }
                    // Checked after the primary test, so it wins when both match: "Imprimir e
                    // registrar" contains "imprimir e", gets the primary colors first and ends
                    // with these success colors.
                    if (IsSuccess(button.Text))
                    {
                        button.BackColor = Color.FromArgb(32, 151, 91);
                        button.ForeColor = Color.White;
                        button.FlatAppearance.BorderColor = Color.FromArgb(24, 118, 70);
                        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 166, 101);
                        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(24, 118, 70);
                    }
                }

                var grid = control as DataGridView;
                if (grid != null)
                {
                    // WinForms ignores the header colors set below while visual styles draw the
                    // headers, so this is turned off first.
                    grid.EnableHeadersVisualStyles = false;
                    grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(237, 243, 249);
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = Ink;
                    grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    grid.ColumnHeadersHeight = 34;
                    grid.RowTemplate.Height = 29;
                    grid.GridColor = Color.FromArgb(224, 230, 236);
                    grid.BackgroundColor = Color.White;
                    grid.BorderStyle = BorderStyle.None;
                    grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                    grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
                    grid.DefaultCellStyle.ForeColor = Ink;
                    grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
                    grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(204, 228, 247);
                    grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(23, 33, 43);
                }

                var combo = control as ComboBox;
                if (combo != null)
                {
                    combo.FlatStyle = FlatStyle.Flat;
                    combo.BackColor = Color.White;
                    combo.ForeColor = Ink;
                }

                var label = control as Label;
                // Only labels still at the system default text color are recolored, so a label
                // given its own color keeps it.
                if (label != null && label.ForeColor == SystemColors.ControlText)
                {
                    label.ForeColor = Ink;
                }

                if (control.HasChildren) Apply(control);
            }
        }

        /// <summary>
        /// Keeps Panel1 at panel1Ratio of the width (vertical splitter) or height (horizontal). The
        /// ratio is clamped to 0.1–0.9 and to the panel minimums. A null split is ignored. The
        /// handler runs once now and on every Resize, and each call adds one more handler.
        /// </summary>
        public static void KeepSplitterResponsive(SplitContainer split, double panel1Ratio)
        {
            if (split == null) return;
            EventHandler update = delegate
            {
                int size = split.Orientation == Orientation.Vertical
                    ? split.ClientSize.Width
                    : split.ClientSize.Height;
                int minPanel1 = split.Panel1MinSize;
                int maxDistance = size - split.Panel2MinSize - split.SplitterWidth;
                // Skips the update while the container has no size or cannot fit both panel
                // minimums, because any distance would then fall outside the allowed range.
                if (size <= 0 || maxDistance < minPanel1) return;

                // Example: size 1000, ratio 0.3, both minimums 25 and SplitterWidth 4 give
                // maxDistance 971 and desired 300; ratio 0.95 is clamped to 0.9, giving 900.
                int desired = Convert.ToInt32(Math.Round(size * Math.Max(0.1, Math.Min(0.9, panel1Ratio))));
                desired = Math.Max(minPanel1, Math.Min(maxDistance, desired));
                if (split.SplitterDistance != desired) split.SplitterDistance = desired;
            };
            split.Resize += update;
            update(split, EventArgs.Empty);
        }

        /// <summary>
        /// Caps the form at the working area of the screen under the mouse pointer, minus 16
        /// pixels, but never below 640×480. MinimumSize is lowered so the cap can apply. Example: a
        /// 1366×728 working area gives caps of 1350×712, so a 1400×900 form becomes 1350×712.
        /// </summary>
        private static void FitFormToScreen(Form form)
        {
            var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            int maxWidth = Math.Max(640, workingArea.Width - 16);
            int maxHeight = Math.Max(480, workingArea.Height - 16);
            var requested = form.Size;
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, maxWidth), Math.Min(form.MinimumSize.Height, maxHeight));
            if (form.Width > maxWidth) form.Width = maxWidth;
            if (form.Height > maxHeight) form.Height = maxHeight;

            // Large requested sizes turn on scrolling over an area slightly smaller than the
            // original size (1400×900 gives 1376×852), so content cut off by the shrink stays
            // reachable.
            if (requested.Width >= 800 || requested.Height >= 600)
            {
                form.AutoScroll = true;
                form.AutoScrollMinSize = new Size(Math.Max(0, requested.Width - 24), Math.Max(0, requested.Height - 48));
            }
        }

        /// <summary>
        /// Case-insensitive substring test on the caption; a null caption counts as empty and
        /// matches nothing.
        /// </summary>
        private static bool IsPrimary(string text)
        {
            string lower = (text ?? string.Empty).ToLowerInvariant();
            return lower.Contains("importar") || lower.Contains("distribuir") || lower.Contains("iniciar")
                || lower.Contains("confirmar") || lower.Contains("imprimir e") || lower.Contains("salvar")
                || lower.Contains("concluir");
        }

        private static bool IsSuccess(string text)
        {
            string lower = (text ?? string.Empty).ToLowerInvariant();
            return lower.Contains("enviar para impressão") || lower.Contains("enviar / continuar") || lower.Contains("imprimir e registrar");
        }
    }
}
