/*
 * Checks each shipping label order against the matching order in a separation list and builds one
 * status entry per order. Orders from both sources are paired by their UP code. Errors block the
 * run, a missing kit size only raises a warning, and orders present on just one side are reported
 * as blocking. A separate renderer draws one PDF page into a fixed-size bitmap for preview,
 * scaling and centering it and allowing for rotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VeltaTra
{
    /// <summary>
    /// One row of the comparison result; Blocking and Warning drive the counters in
    /// SeparationComparisonResult, and CompareOrder never sets both on the same entry.
    /// </summary>
    public sealed class SeparationComparisonEntry
    {
        // Confere, Parcial, Divergência ou Sem etiqueta.
        public string Status { get; set; }
        public string UpsellerId { get; set; }
        public string OrderId { get; set; }
        public int LabelPage { get; set; }
        public int SourcePage { get; set; }
        public string LabelSummary { get; set; }
        public string SeparationSummary { get; set; }
        public string Details { get; set; }
        public bool Blocking { get; set; }
        public bool Warning { get; set; }
        public bool ManuallyApproved { get; set; }

        /// <summary>
        /// Entries built with object initializers often skip some text fields (NewBlocking leaves
        /// SeparationSummary unset), so every string starts empty instead of null.
        /// </summary>
        public SeparationComparisonEntry()
        {
            Status = string.Empty;
            UpsellerId = string.Empty;
            OrderId = string.Empty;
            LabelSummary = string.Empty;
            SeparationSummary = string.Empty;
            Details = string.Empty;
        }
    }

    public sealed class SeparationComparisonResult
    {
        public List<SeparationComparisonEntry> Entries { get; private set; }

        /// <summary>
        /// An entry with both flags counts only under BlockingCount, so Confirmed, Warning and
        /// Blocking together add up to Entries.Count.
        /// </summary>
        public int ConfirmedCount { get { return Entries.Count(delegate(SeparationComparisonEntry entry) { return !entry.Blocking && !entry.Warning; }); } }
        public int WarningCount { get { return Entries.Count(delegate(SeparationComparisonEntry entry) { return entry.Warning && !entry.Blocking; }); } }
        public int BlockingCount { get { return Entries.Count(delegate(SeparationComparisonEntry entry) { return entry.Blocking; }); } }
        /// <summary>
        /// Counted independently of the other three, so a manually approved entry is also included
        /// in one of them.
        /// </summary>
        public int ManualApprovalCount { get { return Entries.Count(delegate(SeparationComparisonEntry entry) { return entry.ManuallyApproved; }); } }
        /// <summary>
        /// Only blocking entries stop the run; warnings and manual approvals never affect this.
        /// </summary>
        public bool CanProceed { get { return BlockingCount == 0; } }

        public SeparationComparisonResult()
        {
            Entries = new List<SeparationComparisonEntry>();
        }
    }

    // Compara a etiqueta e a Lista de Separação pedido a pedido. As divergências
    // bloqueiam o prosseguimento; a falta do tamanho do kit na lista segue
    // apenas como aviso.
    public static class SeparationComparisonService
    {
        /// <summary>
        /// Entries come out in three groups: label problems in label input order, then matched
        /// labels sorted by page, then separation orders that have no label.
        /// </summary>
        public static SeparationComparisonResult Compare(LabelProductionImport labels, SeparationList separation)
        {
            if (labels == null || labels.Data == null) throw new ArgumentNullException("labels");
            if (separation == null) throw new ArgumentNullException("separation");

            SeparationComparisonResult result = new SeparationComparisonResult();
            // Keys are compared case-insensitively, so "up10" and "UP10" are treated as the same
            // order.
            Dictionary<string, LabelOrder> labelByUp = new Dictionary<string, LabelOrder>(StringComparer.OrdinalIgnoreCase);
            foreach (LabelOrder order in labels.Data.orders)
            {
                string up = ResolveUpsellerId(order);
                if (string.IsNullOrWhiteSpace(up))
                {
                    result.Entries.Add(NewBlocking(order, string.Empty, "A etiqueta não informa o código UP necessário para a conferência individual."));
                    continue;
                }
                // The first label with a given UP keeps the slot and is still compared; each later
                // label with that UP only gets this blocking entry.
                if (labelByUp.ContainsKey(up))
                {
                    result.Entries.Add(NewBlocking(order, up, "O código UP aparece em mais de uma etiqueta."));
                    continue;
                }
                labelByUp[up] = order;
            }

            // ToDictionary throws if two separation orders share an UpsellerId under this
            // comparer, so duplicates on the list side abort the whole comparison instead of
            // becoming entries.
            Dictionary<string, SeparationOrder> separationByUp = separation.Orders.ToDictionary(delegate(SeparationOrder order) { return order.UpsellerId; }, StringComparer.OrdinalIgnoreCase);
            // OrderBy is stable, so labels on the same page keep their input order.
            foreach (KeyValuePair<string, LabelOrder> pair in labelByUp.OrderBy(delegate(KeyValuePair<string, LabelOrder> item) { return item.Value.page; }))
            {
                SeparationOrder separated;
                if (!separationByUp.TryGetValue(pair.Key, out separated))
                {
                    result.Entries.Add(NewBlocking(pair.Value, pair.Key, "O pedido não aparece na Lista de Separação."));
                    continue;
                }
                result.Entries.Add(CompareOrder(pair.Value, separated));
            }

            // The lookup uses the case-insensitive labelByUp, so labels rejected for a missing UP
            // never count as covering a list order.
            foreach (SeparationOrder separated in separation.Orders.Where(delegate(SeparationOrder order) { return !labelByUp.ContainsKey(order.UpsellerId); }))
                result.Entries.Add(new SeparationComparisonEntry { Status = "Sem etiqueta", UpsellerId = separated.UpsellerId, OrderId = separated.OrderId, SeparationSummary = SeparationSummary(separated), Details = "O pedido aparece na Lista de Separação, mas não foi encontrado nas etiquetas.", Blocking = true });

            return result;
        }

        /// <summary>
        /// Collects every error and warning for one order; any error makes the entry blocking and
        /// hides the warnings, and warnings only show when there are no errors.
        /// </summary>
        private static SeparationComparisonEntry CompareOrder(LabelOrder label, SeparationOrder separated)
        {
            List<string> errors = new List<string>();
            List<string> warnings = new List<string>();
            // If orderId starts with UP it is already the matching key, so it is not reused as the
            // order number; an empty identifier skips the ID check.
            string orderIdentifier = !string.IsNullOrWhiteSpace(label.marketplaceOrderId) ? label.marketplaceOrderId : !StartsWithUp(label.orderId) ? label.orderId : string.Empty;
            if (!string.IsNullOrWhiteSpace(orderIdentifier) && !Same(orderIdentifier, separated.OrderId))
                errors.Add("ID do pedido diferente: etiqueta " + orderIdentifier + " / lista " + separated.OrderId + ".");

            // When the product counts differ, items are not matched one by one; a null item list
            // counts as zero products.
            if (label.items == null || label.items.Count != separated.Items.Count)
            {
                errors.Add(string.Format("Quantidade de produtos diferente: etiqueta {0} / lista {1}.", label.items == null ? 0 : label.items.Count, separated.Items.Count));
            }
            else
            {
                // Matched list items are removed from this copy so that two label items can never
                // claim the same list line.
                List<SeparationItem> remaining = new List<SeparationItem>(separated.Items);
                foreach (LabelItem item in label.items)
                {
                    SeparationItem match = FindMatchingItem(item, remaining);
                    if (match == null)
                    {
                        errors.Add("Produto da etiqueta não encontrado na lista: " + ItemName(item) + ".");
                        continue;
                    }
                    remaining.Remove(match);
                    if (!AnnouncementConfirmsTheme(item, match))
                        errors.Add(string.Format("Tema divergente entre SKU e título do anúncio para {0}: o título é ‘{1}’.", ItemName(item), match.Announcement));
                    // A missing or zero kit count on the label skips this check instead of failing
                    // it.
                    if (item.kitsOrdered.HasValue && item.kitsOrdered.Value > 0 && item.kitsOrdered.Value != match.Quantity)
                        errors.Add(string.Format("Quantidade de kits diferente para {0}: etiqueta {1} / lista {2}.", ItemName(item), item.kitsOrdered.Value, match.Quantity));
                    // Example: a list line with Quantity 3 and UnitsPerKit 6 expects a label total
                    // of 18.
                    if (match.UnitsPerKit.HasValue)
                    {
                        // If the label kit size can't be resolved, only the total check below
                        // still runs.
                        int? labelUnits = ResolveLabelUnits(item);
                        if (labelUnits.HasValue && labelUnits.Value != match.UnitsPerKit.Value)
                            errors.Add(string.Format("Tamanho do kit diferente para {0}: etiqueta {1} / lista {2}.", ItemName(item), labelUnits.Value, match.UnitsPerKit.Value));
                        if (item.totalUnits.HasValue && item.totalUnits.Value != match.Quantity * match.UnitsPerKit.Value)
                            errors.Add(string.Format("Total diferente para {0}: etiqueta {1} / lista {2}.", ItemName(item), item.totalUnits.Value, match.Quantity * match.UnitsPerKit.Value));
                    }
                    else
                    {
                        // A Lista de Separação não informa o tamanho do kit: a
                        // conferência fica parcial e nenhuma quantidade é inferida.
                        warnings.Add("Conferência parcial: a etiqueta não está necessariamente errada. A Lista de Separação não informa o tamanho do kit da SKU " + match.Sku + "; UP, pedido, SKU e quantidade de kits conferem.");
                    }
                }
                // The counts are equal at this point, so a leftover appears only when some label
                // item failed to match, and both sides of the mismatch are reported.
                foreach (SeparationItem leftover in remaining)
                    errors.Add("Produto da lista não encontrado na etiqueta: " + leftover.Sku + ".");
            }

            bool blocking = errors.Count > 0;
            bool warning = !blocking && warnings.Count > 0;
            // Details joins the messages with CRLF, one message per line.
            return new SeparationComparisonEntry
            {
                Status = blocking ? "Divergência" : warning ? "Parcial" : "Confere",
                UpsellerId = separated.UpsellerId,
                OrderId = separated.OrderId,
                LabelPage = label.page,
                SourcePage = label.sourcePage,
                LabelSummary = LabelSummary(label),
                SeparationSummary = SeparationSummary(separated),
                Details = string.Join("\r\n", blocking ? errors.ToArray() : warning ? warnings.ToArray() : new[] { "UP, ID do pedido, produtos e quantidades conferem." }),
                Blocking = blocking,
                Warning = warning
            };
        }

        /// <summary>
        /// An exact normalized SKU match wins; otherwise it falls back to the first candidate whose
        /// SKU and announcement text contain the model and roughly contain the theme.
        /// </summary>
        private static SeparationItem FindMatchingItem(LabelItem label, IEnumerable<SeparationItem> candidates)
        {
            string sku = SeparationListPdfService.Normalize(label == null ? string.Empty : label.sku);
            if (!string.IsNullOrWhiteSpace(sku))
            {
                SeparationItem bySku = candidates.FirstOrDefault(delegate(SeparationItem item) { return string.Equals(SeparationListPdfService.Normalize(item.Sku), sku, StringComparison.Ordinal); });
                if (bySku != null) return bySku;
            }
            string model = SeparationListPdfService.Normalize(label == null ? string.Empty : label.model);
            string theme = SeparationListPdfService.Normalize(label == null ? string.Empty : label.theme);
            // string.Contains returns true for an empty argument, so a label without a model is
            // matched on the theme alone.
            return candidates.FirstOrDefault(delegate(SeparationItem item) { string text = SeparationListPdfService.Normalize(item.Sku + " " + item.Announcement); return text.Contains(model) && ContainsApproximately(text, theme); });
        }

        /// <summary>
        /// Gives the label the benefit of the doubt: it returns true when there is no announcement
        /// or theme, or when the announcement names a different model, and false only when the
        /// model fits but the theme is not found even approximately.
        /// </summary>
        private static bool AnnouncementConfirmsTheme(LabelItem label, SeparationItem separated)
        {
            if (label == null || separated == null || string.IsNullOrWhiteSpace(separated.Announcement)) return true;
            string announcement = SeparationListPdfService.Normalize(separated.Announcement);
            string model = SeparationListPdfService.Normalize(label.model);
            string expectedTheme = SeparationListPdfService.Normalize(label.theme);
            if (string.IsNullOrWhiteSpace(announcement) || string.IsNullOrWhiteSpace(expectedTheme)) return true;
            if (!string.IsNullOrWhiteSpace(model) && !announcement.Contains(model)) return true;
            return ContainsApproximately(announcement, expectedTheme);
        }

        // Os relatórios lidam com o nome do personagem de formas diferentes;
        // aceita variações simples, quando a diferença é pequena em nomes longos.
        private static bool ContainsApproximately(string source, string expected)
        {
            if (string.IsNullOrWhiteSpace(expected)) return true;
            if (source.Contains(expected)) return true;
            // Themes of 7 or more characters allow 2 edits, 5 or 6 allow 1, and shorter ones need
            // an exact substring.
            int limit = expected.Length >= 7 ? 2 : expected.Length >= 5 ? 1 : 0;
            if (limit == 0) return false;
            // Only windows within limit of the theme length can fall within the edit limit; if
            // source is shorter than minimumLength the loop never runs and the result is false.
            int minimumLength = Math.Max(1, expected.Length - limit);
            int maximumLength = Math.Min(source.Length, expected.Length + limit);
            for (int length = minimumLength; length <= maximumLength; length++)
            {
                for (int start = 0; start + length <= source.Length; start++)
                {
                    // Tries every substring of every allowed length. Example: expected "ABCDEFG"
                    // against a window "ABXDEFG" has distance 1, within limit 2.
                    if (EditDistance(expected, source.Substring(start, length), limit) <= limit) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Levenshtein distance using two rolling rows. A result above limit only means "too far"
        /// and is not always the exact distance.
        /// </summary>
        private static int EditDistance(string left, string right, int limit)
        {
            // Each unit of length difference needs at least one edit, so the pair is rejected
            // without computing the table.
            if (Math.Abs(left.Length - right.Length) > limit) return limit + 1;
            int[] previous = Enumerable.Range(0, right.Length + 1).ToArray();
            int[] current = new int[right.Length + 1];
            for (int i = 1; i <= left.Length; i++)
            {
                current[0] = i;
                int rowBest = current[0];
                for (int j = 1; j <= right.Length; j++)
                {
                    int cost = left[i - 1] == right[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    rowBest = Math.Min(rowBest, current[j]);
                }
                // Row minimums never decrease from one row to the next, so once a whole row
                // exceeds limit the final cell cannot come back within it.
                if (rowBest > limit) return limit + 1;
                // The arrays are swapped rather than reallocated; after the last swap the final
                // row is in previous, which is why the return value reads from it.
                int[] swap = previous;
                previous = current;
                current = swap;
            }
            return previous[right.Length];
        }

        // Sem o tamanho do kit na etiqueta, deduz pelas unidades totais:
        // ex.: 3 kits e 18 unidades totais equivalem ao kit de 6.
        private static int? ResolveLabelUnits(LabelItem item)
        {
            if (item == null) return null;
            if (item.kitUnits.HasValue && item.kitUnits.Value > 0) return item.kitUnits.Value;
            if (item.totalUnits.HasValue && item.kitsOrdered.HasValue && item.kitsOrdered.Value > 0 && item.totalUnits.Value % item.kitsOrdered.Value == 0)
                return item.totalUnits.Value / item.kitsOrdered.Value;
            return null;
        }

        /// <summary>
        /// A trimmed upsellerId is preferred; otherwise orderId is used only when it itself starts
        /// with UP.
        /// </summary>
        private static string ResolveUpsellerId(LabelOrder order)
        {
            if (order == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(order.upsellerId)) return order.upsellerId.Trim();
            return StartsWithUp(order.orderId) ? order.orderId.Trim() : string.Empty;
        }

        private static bool StartsWithUp(string value)
        {
            // This prefix test is case-sensitive, unlike the dictionary lookups in Compare.
            return !string.IsNullOrWhiteSpace(value) && value.Trim().StartsWith("UP", StringComparison.Ordinal);
        }

        private static bool Same(string left, string right)
        {
            // Both sides go through the same normalization as the list parser, so the comparison
            // is exact only after normalization.
            return string.Equals(SeparationListPdfService.Normalize(left), SeparationListPdfService.Normalize(right), StringComparison.Ordinal);
        }

        private static string ItemName(LabelItem item)
        {
            // A null item reads as "produto"; an item with neither model nor theme gives an empty
            // name.
            return item == null ? "produto" : ((item.model ?? string.Empty) + " " + (item.theme ?? string.Empty)).Trim();
        }

        private static string LabelSummary(LabelOrder order)
        {
            // Totals use the N0 format, so the thousands separator follows the current culture;
            // "?" marks an item without totalUnits.
            return string.Join(" | ", (order.items ?? new List<LabelItem>()).Select(delegate(LabelItem item) { return ItemName(item) + " = " + (item.totalUnits.HasValue ? item.totalUnits.Value.ToString("N0") : "?"); }).ToArray());
        }

        private static string SeparationSummary(SeparationOrder order)
        {
            // Shows total units when the kit size is known, and otherwise only the number of kits,
            // since no quantity is inferred.
            return string.Join(" | ", order.Items.Select(delegate(SeparationItem item) { return item.Sku + " = " + (item.UnitsPerKit.HasValue ? (item.Quantity * item.UnitsPerKit.Value).ToString("N0") : item.Quantity + " kit(s)"); }).ToArray());
        }

        private static SeparationComparisonEntry NewBlocking(LabelOrder order, string up, string message)
        {
            // Tolerates a null order by using empty text and page 0.
            return new SeparationComparisonEntry { Status = "Divergência", UpsellerId = up, OrderId = order == null ? string.Empty : order.orderId, LabelPage = order == null ? 0 : order.page, SourcePage = order == null ? 0 : order.sourcePage, LabelSummary = order == null ? string.Empty : LabelSummary(order), Details = message, Blocking = true };
        }
    }

    // Renderiza uma página do PDF em memória para pré-visualização.
    public static class PdfPagePreviewRenderer
    {
        /// <summary>
        /// Returns null for a blank or missing path, a page number below 1 or past the end, or a
        /// document or page that fails to load; the caller owns the returned bitmap.
        /// </summary>
        public static System.Drawing.Bitmap Render(string path, int pageNumber, int width, int height, int rotation)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || pageNumber < 1) return null;
            PdfiumNative.EnsureLoaded();
            IntPtr document = PdfiumNative.LoadDocument(path);
            if (document == IntPtr.Zero) return null;
            IntPtr page = IntPtr.Zero;
            try
            {
                if (pageNumber > PdfiumNative.FPDF_GetPageCount(document)) return null;
                page = PdfiumNative.FPDF_LoadPage(document, pageNumber - 1);
                if (page == IntPtr.Zero) return null;
                double pageWidth = PdfiumNative.FPDF_GetPageWidth(page);
                double pageHeight = PdfiumNative.FPDF_GetPageHeight(page);
                // Brings any rotation into 0 to 359, so -90 becomes 270.
                int normalizedRotation = ((rotation % 360) + 360) % 360;
                // At a quarter turn the page is laid on its side, so width and height swap before
                // the fit is computed.
                if (normalizedRotation == 90 || normalizedRotation == 270) { double swap = pageWidth; pageWidth = pageHeight; pageHeight = swap; }
                // Leaves a 6-pixel margin on each side. Example: a 612x792 page in a 412x512 box
                // gives scale min(400/612, 500/792) ≈ 0.631, a 386x500 image at left 13, top 6.
                double scale = Math.Min((width - 12.0) / pageWidth, (height - 12.0) / pageHeight);
                // A box of 12 pixels or less makes the scale zero or negative, so both sides clamp
                // to 1.
                int bitmapWidth = Math.Max(1, (int)Math.Round(pageWidth * scale));
                int bitmapHeight = Math.Max(1, (int)Math.Round(pageHeight * scale));
                int left = (width - bitmapWidth) / 2, top = (height - bitmapHeight) / 2;
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height);
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.White);
                    // FPDF_ANNOT also draws annotations.
                    using (System.Drawing.Bitmap rendered = PdfPrintService.RenderPage(page, bitmapWidth, bitmapHeight, normalizedRotation / 90, PdfPrintService.Annotations)) graphics.DrawImage(rendered, left, top, bitmapWidth, bitmapHeight);
                }
                return bitmap;
            }
            finally
            {
                // The finally block also runs on the early returns inside try, and it closes the
                // page before its document.
                if (page != IntPtr.Zero) PdfiumNative.FPDF_ClosePage(page);
                PdfiumNative.FPDF_CloseDocument(document);
            }
        }
    }
}
