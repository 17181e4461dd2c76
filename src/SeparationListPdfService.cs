/*
 * Turns a separation-list PDF into a SeparationList of orders, each with its items. Read opens the
 * document once and, page by page, collects both cleaned text lines and compact table rows; it
 * closes the document before either is parsed. ParseLines runs a line-by-line state machine over
 * the text, and Read falls back to ParseCompactRows only when that yields no orders. Both parsers
 * fill units per kit and product model on each item and finish with ValidateOrders, which throws
 * on repeated codes, orders without items or a count mismatch, so reading stops with an exception
 * instead of returning such a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VeltaTra
{
    public static class SeparationListPdfService
    {
        /// <summary>
        /// Matches an order header: a position number, whitespace, then an uppercase code starting
        /// with U and P (spaces allowed between them) and at least five more uppercase letters,
        /// digits or spaces. For "3 UP 12AB C9", group 1 is 3 and group 2 is "UP 12AB C9", which
        /// ParseLines strips to "UP12ABC9".
        /// </summary>
        private static readonly Regex OrderHeader = new Regex(@"^(\d+)\s+((?:U\s*P)[A-Z0-9\s]{5,})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a product line that ends in a multiplication sign or x followed by a quantity.
        /// The lazy first group puts the split at the final marker, so "Kit x 2 Azul x 3" gives SKU
        /// "Kit x 2 Azul" and quantity 3.
        /// </summary>
        private static readonly Regex ProductLine = new Regex(@"^(.*?)\s+[×xX]\s+(\d+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Finds a unit count of one to four digits that is not preceded by a digit. It must be
        /// followed by un, uni, unidade or unidades in any case, with no letter right after; "12
        /// unidades" gives 12 and "10un" gives 10.
        /// </summary>
        private static readonly Regex ExplicitUnits = new Regex(@"(?<!\d)(\d{1,4})\s*(?:un(?:i(?:dades?)?)?|unidades?)(?![A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Throws FileNotFoundException for a blank or missing path before the native library is
        /// touched.
        /// </summary>
        public static SeparationList Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("A Lista de Separação não foi encontrada.", path);
            PdfiumNative.EnsureLoaded();
            IntPtr document = PdfiumNative.LoadDocument(path);
            if (document == IntPtr.Zero) throw new InvalidDataException("O arquivo não pôde ser aberto como Lista de Separação em PDF.");
            List<SeparationTextLine> lines = new List<SeparationTextLine>();
            List<CompactSeparationRow> compactRows = new List<CompactSeparationRow>();
            try
            {
                // Text lines and compact rows are gathered in the same loop because the fallback
                // parse runs only after the handle is closed in the finally block.
                int pageCount = PdfiumNative.FPDF_GetPageCount(document);
                for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                {
                    compactRows.AddRange(UpSellerPdfService.ReadCompactSeparationRows(document, pageIndex));
                    foreach (string rawLine in UpSellerPdfService.ReadTextLines(document, pageIndex))
                    {
                        string line = Clean(rawLine);
                        // Page numbers are stored one-based, and lines that are blank after
                        // cleaning are dropped.
                        if (!string.IsNullOrWhiteSpace(line)) lines.Add(new SeparationTextLine { Page = pageIndex + 1, Text = line });
                    }
                }
            }
            finally { PdfiumNative.FPDF_CloseDocument(document); }
            // An exception from ParseLines validation propagates and does not trigger the
            // compact-row fallback; only a result with zero orders does.
            SeparationList result = ParseLines(path, lines);
            if (result.Orders.Count == 0) result = ParseCompactRows(path, compactRows);
            // If neither parser found an order, the file is rejected instead of returning an empty
            // list.
            if (result.Orders.Count == 0)
                throw new InvalidDataException("Nenhum pedido foi encontrado. Selecione a opção 'Lista de Separação' no UpSeller.");
            return result;
        }

        /// <summary>
        /// Walks the lines holding a current order and a current item. A header closes both and
        /// opens a new order, and the first non-furniture line after it becomes the order ID with
        /// spaces removed. Each product line closes the previous item and opens another. Any other
        /// line is appended to the open item's announcement, or dropped if no item is open yet.
        /// </summary>
        internal static SeparationList ParseLines(string path, IList<SeparationTextLine> lines)
        {
            SeparationList result = new SeparationList { SourceFile = Path.GetFullPath(path ?? string.Empty) };
            SeparationOrder current = null;
            SeparationItem item = null;
            // Holds the last summary count seen, or null when the list has none; in that case the
            // order count is not checked.
            int? declaredOrders = null;
            foreach (SeparationTextLine line in lines)
            {
                string value = Clean(line.Text);
                // The summary is read before the furniture filter, which skips this same line. For
                // example, "Qtd. de pedidos: 12" sets declaredOrders to 12.
                Match summary = Regex.Match(value, @"Qtd\.?\s*de\s*pedidos:\s*(\d+)", RegexOptions.IgnoreCase);
                int summaryValue;
                if (summary.Success && int.TryParse(summary.Groups[1].Value, out summaryValue)) declaredOrders = summaryValue;
                Match order = OrderHeader.Match(value);
                if (order.Success)
                {
                    FinishItem(current, item);
                    FinishOrder(result, current);
                    item = null;
                    string id = Regex.Replace(order.Groups[2].Value, @"\s+", string.Empty);
                    current = new SeparationOrder { Position = int.Parse(order.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), UpsellerId = id, Page = line.Page };
                    continue;
                }
                // Lines before the first header are ignored.
                if (current == null || IsPageFurniture(value)) continue;
                if (string.IsNullOrWhiteSpace(current.OrderId))
                {
                    current.OrderId = Regex.Replace(value, @"\s+", string.Empty);
                    continue;
                }
                Match product = ProductLine.Match(value);
                int quantity;
                // A quantity of zero makes the line fall through and be treated as announcement
                // text.
                if (product.Success && int.TryParse(product.Groups[2].Value, out quantity) && quantity > 0)
                {
                    FinishItem(current, item);
                    item = new SeparationItem { Sku = Clean(product.Groups[1].Value), Quantity = quantity };
                    continue;
                }
                if (item != null) item.Announcement = Clean(item.Announcement + " " + value);
            }
            // The last item and order are closed here because no later header closes them; a
            // header with no ID line after it makes FinishOrder throw.
            FinishItem(current, item);
            FinishOrder(result, current);
            // Validation runs only when orders were found, so an empty result can still reach the
            // compact-row fallback in Read.
            if (result.Orders.Count > 0) ValidateOrders(result, declaredOrders);
            return result;
        }

        /// <summary>
        /// Each row becomes its own order with exactly one item, so two rows with the same UP code
        /// or order ID are rejected as duplicates by ValidateOrders. A null rows list is treated as
        /// empty.
        /// </summary>
        internal static SeparationList ParseCompactRows(string path, IList<CompactSeparationRow> rows)
        {
            SeparationList result = new SeparationList { SourceFile = Path.GetFullPath(path ?? string.Empty) };
            foreach (CompactSeparationRow row in rows ?? new List<CompactSeparationRow>())
            {
                string orderText = row.Order ?? string.Empty;
                Match uid = Regex.Match(orderText, @"\b(UP[A-Z0-9]{5,})\b", RegexOptions.IgnoreCase);
                // The order ID is matched after whitespace removal because the cell may wrap it.
                // The UP code is matched on the raw text and left out of it first, so its digits
                // never join the order ID.
                string compactOrder = Regex.Replace(uid.Success ? orderText.Remove(uid.Index, uid.Length) : orderText, @"\s+", string.Empty);
                // The order ID is a 2 followed by five digits and eight letters or digits,
                // fourteen characters in all.
                Match order = Regex.Match(compactOrder, @"(2\d{5}[A-Z0-9]{8})", RegexOptions.IgnoreCase);
                Match positionMatch = Regex.Match(row.Position ?? string.Empty, @"\d+");
                // Rows missing a UP code, an order ID or a position number, or with a quantity
                // below one, are skipped silently. A skipped row in the middle leaves a gap that
                // the position check below reports.
                if (!uid.Success || !order.Success || !positionMatch.Success || row.Quantity < 1) continue;
                SeparationItem item = new SeparationItem
                {
                    Sku = Clean(row.Sku), Announcement = Clean(row.Announcement), Quantity = row.Quantity
                };
                item.UnitsPerKit = FindUnitsPerKit(item.Sku, item.Announcement);
                item.ProductModel = SkuAutoMatcher.DetectProductType(item.Sku + " " + item.Announcement);
                SeparationOrder separationOrder = new SeparationOrder
                {
                    Position = int.Parse(positionMatch.Value, System.Globalization.CultureInfo.InvariantCulture),
                    Page = row.Page, UpsellerId = uid.Groups[1].Value.ToUpperInvariant(),
                    OrderId = order.Groups[1].Value.ToUpperInvariant()
                };
                separationOrder.Items.Add(item);
                result.Orders.Add(separationOrder);
            }
            if (result.Orders.Count > 0)
            {
                // The compact table gives no declared count, so only repeats and empty orders are
                // checked here.
                ValidateOrders(result, null);
                var positions = result.Orders.Select(order => order.Position).ToList();
                int expectedCount = result.Orders.Count;
                // Positions must run exactly from 1 to N with no repeats. For three orders at
                // positions 1, 2 and 4, the maximum 4 differs from the count 3; positions 1, 2 and
                // 2 fail the distinct count.
                if (positions.Min() != 1 || positions.Max() != expectedCount || positions.Distinct().Count() != expectedCount)
                    throw new InvalidDataException("A tabela compacta da Lista de Separação possui uma linha ausente ou repetida. A conferência foi bloqueada para evitar perda de pedidos.");
            }
            return result;
        }

        /// <summary>
        /// Checks UP codes and order IDs for repeats without regard to case and requires at least
        /// one item per order, throwing on the first failure. It then compares the order count with
        /// the declared summary, when one was read.
        /// </summary>
        private static void ValidateOrders(SeparationList result, int? declaredOrders)
        {
            HashSet<string> uids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> orders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SeparationOrder order in result.Orders)
            {
                if (!uids.Add(order.UpsellerId)) throw new InvalidDataException("O código " + order.UpsellerId + " aparece mais de uma vez na Lista de Separação.");
                if (!orders.Add(order.OrderId)) throw new InvalidDataException("O pedido " + order.OrderId + " aparece mais de uma vez na Lista de Separação.");
                if (order.Items.Count == 0) throw new InvalidDataException("O pedido " + order.UpsellerId + " não possui produtos legíveis na Lista de Separação.");
            }
            if (declaredOrders.HasValue && declaredOrders.Value != result.Orders.Count)
                throw new InvalidDataException(string.Format("A Lista de Separação informa {0} pedidos, mas somente {1} foram lidos.", declaredOrders.Value, result.Orders.Count));
        }

        /// <summary>
        /// Ignores a null order or item, so it can be called at every header and at the end even
        /// when nothing is open. Units per kit and product model are derived here, after the
        /// announcement has collected all of its continuation lines.
        /// </summary>
        private static void FinishItem(SeparationOrder order, SeparationItem item)
        {
            if (order == null || item == null) return;
            item.UnitsPerKit = FindUnitsPerKit(item.Sku, item.Announcement);
            item.ProductModel = SkuAutoMatcher.DetectProductType(item.Sku + " " + item.Announcement);
            order.Items.Add(item);
        }

        /// <summary>
        /// Rejects an order whose ID line never arrived and names its UP code in the message.
        /// </summary>
        private static void FinishOrder(SeparationList result, SeparationOrder order)
        {
            if (result == null || order == null) return;
            if (string.IsNullOrWhiteSpace(order.OrderId)) throw new InvalidDataException("O pedido " + order.UpsellerId + " não possui ID na Lista de Separação.");
            result.Orders.Add(order);
        }

        /// <summary>
        /// Tries three sources in order. First an explicit unit count in the SKU, then one in the
        /// announcement that is not preceded by "até". Last, for a SKU containing one of the listed
        /// keywords, a trailing number from 1 to 100: "Maleta 30" gives 30 and "Cone (12)" gives
        /// 12. Returns null when none applies.
        /// </summary>
        private static int? FindUnitsPerKit(string sku, string announcement)
        {
            int? value = FirstExplicitUnits(sku, false);
            if (value.HasValue) return value;
            value = FirstExplicitUnits(announcement, true);
            if (value.HasValue) return value;
            string skuText = sku ?? string.Empty;
            if (Regex.IsMatch(skuText, @"\b(?:maleta|milk|cone|cachepot|porta[\s-]*guardanapo)\b", RegexOptions.IgnoreCase))
            {
                Match capacity = Regex.Match(skuText, @"(?<!\d)(\d{1,3})\s*\)?\s*$");
                int units;
                if (capacity.Success && int.TryParse(capacity.Groups[1].Value, out units) && units > 0 && units <= 100) return units;
            }
            return null;
        }

        /// <summary>
        /// Returns the first positive count found; a match of zero is passed over in favour of the
        /// next one.
        /// </summary>
        private static int? FirstExplicitUnits(string value, bool ignoreMaximumOffers)
        {
            string text = value ?? string.Empty;
            foreach (Match match in ExplicitUnits.Matches(text))
            {
                if (ignoreMaximumOffers)
                {
                    // Up to eight characters before the number are normalized. For "Kit até 10
                    // unidades", the prefix "Kit até " becomes "kitate", which ends in "ate", so
                    // that match is skipped.
                    int start = Math.Max(0, match.Index - 8);
                    string prefix = Normalize(text.Substring(start, match.Index - start));
                    if (prefix.EndsWith("ate", StringComparison.Ordinal)) continue;
                }
                int quantity;
                if (int.TryParse(match.Groups[1].Value, out quantity) && quantity > 0) return quantity;
            }
            return null;
        }

        /// <summary>
        /// Recognizes printout noise lines: PL codes, list titles, stray dots, the order-count
        /// summary, links, short fractions such as 3/12, and stamps shaped like dd/mm/yyyy hh:mm.
        /// It expects a line that Clean has already processed.
        /// </summary>
        private static bool IsPageFurniture(string line)
        {
            if (Regex.IsMatch(line, @"^PL\d+$", RegexOptions.IgnoreCase)) return true;
            if (line.StartsWith("Lista de Se", StringComparison.OrdinalIgnoreCase)) return true;
            if (Regex.IsMatch(line, @"^p\s*ç$", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(line, @"^\.\s*\.?$")) return true;
            if (Regex.IsMatch(line, @"Qtd\.?\s*de\s*pedidos:", RegexOptions.IgnoreCase)) return true;
            if (line.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return true;
            if (Regex.IsMatch(line, @"^\d{1,2}/\d{1,2}$")) return true;
            if (Regex.IsMatch(line, @"^\d{2}/\d{2}/\d{4}\s*\d{2}:\d{2}$")) return true;
            return false;
        }

        /// <summary>
        /// Decomposes accented letters, then drops the combining marks and every character that is
        /// not a letter or digit, and lowercases the rest; "Até 10" becomes "ate10".
        /// </summary>
        internal static string Normalize(string value)
        {
            string decomposed = Clean(value).Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder();
            foreach (char character in decomposed)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character)) builder.Append(char.ToLowerInvariant(character));
            }
            return builder.ToString();
        }
        /// <summary>
        /// Trims the value and collapses each whitespace run to one space. Null becomes an empty
        /// string, so callers can concatenate and match without null checks.
        /// </summary>
        private static string Clean(string value) { return Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " "); }
    }
}
