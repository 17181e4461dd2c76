/*
 * Reads tabular PDF listings with PDFium, rebuilding text rows from character positions and
 * splitting them into columns by fixed horizontal ranges. Read opens the file and runs ReadPage
 * over each page. It then drops rows without a positive quantity or a SKU and returns an
 * UpSellerSummary. On each page, BuildLines groups characters into PdfTextLine rows. Every row
 * whose quantity column parses as an integer anchors one item, and the rows in a vertical band
 * around it are joined column by column. ReadTextLines and ReadCompactSeparationRows reuse these
 * steps on a document opened by the caller, and the caller also closes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VeltaTra
{
    /// <summary>
    /// One SKU row of a listing. UnitsPerOrder starts at 1, so TotalUnits equals Quantity unless a
    /// unit count was found; Quantity 4 with UnitsPerOrder 6 gives 24.
    /// </summary>
    public sealed class UpSellerItem
    {
        public int Page { get; set; }
        public string Announcement { get; set; }
        public string Variation { get; set; }
        public string Sku { get; set; }
        public int Quantity { get; set; }
        public int UnitsPerOrder { get; set; }
        public int TotalUnits { get { return Quantity * UnitsPerOrder; } }

        public UpSellerItem()
        {
            Announcement = string.Empty;
            Variation = string.Empty;
            Sku = string.Empty;
            Quantity = 0;
            UnitsPerOrder = 1;
        }
    }

    /// <summary>
    /// Result of Read. Both totals are recomputed from Items on every access, so later edits to
    /// Items change them.
    /// </summary>
    public sealed class UpSellerSummary
    {
        public string SourceFile { get; set; }
        public List<UpSellerItem> Items { get; private set; }
        public int TotalOrderItems { get { return Items.Sum(item => item.Quantity); } }
        public int TotalPrintUnits { get { return Items.Sum(item => item.TotalUnits); } }

        public UpSellerSummary()
        {
            SourceFile = string.Empty;
            Items = new List<UpSellerItem>();
        }
    }

    /// <summary>
    /// Characters grouped as one visual row. Y is the mean vertical center of its characters in PDF
    /// page units, where a larger Y is higher on the page.
    /// </summary>
    internal sealed class PdfTextLine
    {
        public double Y { get; set; }
        public List<PdfCharacter> Characters { get; private set; }

        public PdfTextLine()
        {
            Characters = new List<PdfCharacter>();
        }

        /// <summary>
        /// Returns the text of characters whose horizontal center lies in [left, right), read left
        /// to right. A space is inserted when the gap after the furthest right edge seen so far
        /// exceeds 1.8 units: 'A' ending at 15 and 'B' starting at 17.5 give "A B". Empty when no
        /// character falls in range.
        /// </summary>
        public string TextBetween(double left, double right)
        {
            var characters = Characters
                .Where(item => item.CenterX >= left && item.CenterX < right)
                .OrderBy(item => item.Left)
                .ToList();
            if (characters.Count == 0) return string.Empty;

            var builder = new StringBuilder();
            double previousRight = characters[0].Left;
            foreach (var character in characters)
            {
                if (builder.Length > 0 && character.Left - previousRight > 1.8)
                    builder.Append(' ');
                builder.Append(character.Value);
                // Tracking the furthest right edge means a character lying inside a wider earlier
                // box gets no space before it.
                previousRight = Math.Max(previousRight, character.Right);
            }
            return NormalizeSpaces(builder.ToString());
        }

        /// <summary>
        /// Collapses whitespace, then removes spaces between digits, so "12 34" reads as "1234";
        /// two separate neighbouring numbers are merged the same way.
        /// </summary>
        private static string NormalizeSpaces(string value)
        {
            string normalized = Regex.Replace(value ?? string.Empty, "\\s+", " ").Trim();
            return Regex.Replace(normalized, "(?<=\\d)\\s+(?=\\d)", string.Empty);
        }
    }

    /// <summary>
    /// One item of the compact layout read by ReadCompactSeparationRows; Page is 1-based.
    /// </summary>
    internal sealed class CompactSeparationRow
    {
        public int Page { get; set; }
        public string Position { get; set; }
        public string Order { get; set; }
        public string Announcement { get; set; }
        public string Sku { get; set; }
        public int Quantity { get; set; }

        public CompactSeparationRow()
        {
            Position = string.Empty;
            Order = string.Empty;
            Announcement = string.Empty;
            Sku = string.Empty;
        }
    }

    /// <summary>
    /// One glyph's box from PDFium in page units; the centers place it in a row and a column.
    /// </summary>
    internal sealed class PdfCharacter
    {
        public char Value { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double Top { get; set; }
        public double CenterX { get { return (Left + Right) / 2.0; } }
        public double CenterY { get { return (Bottom + Top) / 2.0; } }
    }

    /// <summary>
    /// The column bounds are [left, right) horizontal page ranges that ReadPage tests against
    /// character centers.
    /// </summary>
    public static class UpSellerPdfService
    {
        private const double AnnouncementLeft = 34;
        private const double AnnouncementRight = 250;
        private const double VariationLeft = 250;
        private const double VariationRight = 335;
        private const double SkuLeft = 350;
        private const double SkuRight = 490;
        private const double QuantityLeft = 495;
        private const double QuantityRight = 522;

        /// <summary>
        /// Throws FileNotFoundException for a blank or missing path. Throws InvalidDataException
        /// when PDFium cannot open the file or when no item survives filtering. The document is
        /// closed in finally even if a page throws.
        /// </summary>
        public static UpSellerSummary Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("O PDF selecionado nao foi encontrado.", path);

            PdfiumNative.EnsureLoaded();
            IntPtr document = PdfiumNative.LoadDocument(path);
            if (document == IntPtr.Zero)
                throw new InvalidDataException("O arquivo nao pode ser aberto como PDF. Verifique se ele nao esta protegido ou danificado.");

            var summary = new UpSellerSummary { SourceFile = path };
            try
            {
                int pageCount = PdfiumNative.FPDF_GetPageCount(document);
                for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                    ReadPage(document, pageIndex, summary.Items);
            }
            finally
            {
                PdfiumNative.FPDF_CloseDocument(document);
            }

            // Removes rows whose quantity is zero, negative or unparsed, or whose SKU is blank,
            // before the empty-result check.
            summary.Items.RemoveAll(item => item.Quantity <= 0 || string.IsNullOrWhiteSpace(item.Sku));
            if (summary.Items.Count == 0)
                throw new InvalidDataException("Nenhum SKU foi encontrado. Exporte no UpSeller a opcao 'Lista de Resumo' e tente novamente.");
            return summary;
        }

        /// <summary>
        /// Plain text of each non-blank row on a page, top to bottom, using a range wide enough for
        /// any column. Returns an empty list when the page or its text cannot be loaded. The page
        /// handles are closed here, the document is not.
        /// </summary>
        internal static List<string> ReadTextLines(IntPtr document, int pageIndex)
        {
            IntPtr page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
            if (page == IntPtr.Zero) return new List<string>();
            IntPtr textPage = IntPtr.Zero;
            try
            {
                textPage = PdfiumNative.FPDFText_LoadPage(page);
                if (textPage == IntPtr.Zero) return new List<string>();
                return BuildLines(textPage)
                    .Select(line => line.TextBetween(-1000, 10000))
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .ToList();
            }
            finally
            {
                if (textPage != IntPtr.Zero) PdfiumNative.FPDFText_ClosePage(textPage);
                PdfiumNative.FPDF_ClosePage(page);
            }
        }

        internal static List<CompactSeparationRow> ReadCompactSeparationRows(IntPtr document, int pageIndex)
        {
            IntPtr page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
            if (page == IntPtr.Zero) return new List<CompactSeparationRow>();
            IntPtr textPage = IntPtr.Zero;
            try
            {
                textPage = PdfiumNative.FPDFText_LoadPage(page);
                if (textPage == IntPtr.Zero) return new List<CompactSeparationRow>();
                var lines = BuildLines(textPage);
                // A row anchors an item only when its 530–570 column holds a positive integer.
                // Sorting top to bottom makes list neighbours page neighbours, which the band rule
                // below depends on.
                var itemLines = lines
                    .Where(line =>
                    {
                        int quantity;
                        return int.TryParse(line.TextBetween(530, 570), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity) && quantity > 0;
                    })
                    .OrderByDescending(line => line.Y)
                    .ToList();

                var rows = new List<CompactSeparationRow>();
                for (int index = 0; index < itemLines.Count; index++)
                {
                    var quantityLine = itemLines[index];
                    // Same band rule as ReadPage: each anchor collects the rows within half the
                    // gap to its neighbouring anchors, at least 12 units each way.
                    double upperPreviousDistance = index == 0 ? NeighborDistance(itemLines, index) : itemLines[index - 1].Y - quantityLine.Y;
                    double lowerNextDistance = index == itemLines.Count - 1 ? NeighborDistance(itemLines, index) : quantityLine.Y - itemLines[index + 1].Y;
                    double upper = quantityLine.Y + Math.Max(12, upperPreviousDistance / 2);
                    double lower = quantityLine.Y - Math.Max(12, lowerNextDistance / 2);
                    var itemRows = lines
                        .Where(candidate => candidate.Y <= upper && candidate.Y > lower)
                        .OrderByDescending(candidate => candidate.Y)
                        .ToList();
                    int quantity;
                    int.TryParse(quantityLine.TextBetween(530, 570), out quantity);
                    rows.Add(new CompactSeparationRow
                    {
                        Page = pageIndex + 1,
                        Position = JoinColumn(itemRows, 34, 63),
                        Order = JoinColumn(itemRows, 63, 168),
                        Announcement = JoinColumn(itemRows, 174, 414),
                        Sku = JoinColumn(itemRows, 414, 530),
                        Quantity = quantity
                    });
                }
                return rows;
            }
            finally
            {
                if (textPage != IntPtr.Zero) PdfiumNative.FPDFText_ClosePage(textPage);
                PdfiumNative.FPDF_ClosePage(page);
            }
        }

        /// <summary>
        /// Appends one item per quantity anchor to target and skips pages that fail to load. Unlike
        /// the compact reader, any integer, zero or negative too, makes an anchor; Read discards
        /// those afterwards.
        /// </summary>
        private static void ReadPage(IntPtr document, int pageIndex, List<UpSellerItem> target)
        {
            IntPtr page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
            if (page == IntPtr.Zero) return;
            IntPtr textPage = IntPtr.Zero;
            try
            {
                textPage = PdfiumNative.FPDFText_LoadPage(page);
                if (textPage == IntPtr.Zero) return;
                var lines = BuildLines(textPage);
                var itemLines = lines
                    .Where(line =>
                    {
                        int quantity;
                        return int.TryParse(line.TextBetween(QuantityLeft, QuantityRight), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity);
                    })
                    .OrderByDescending(line => line.Y)
                    .ToList();

                for (int index = 0; index < itemLines.Count; index++)
                {
                    var quantityLine = itemLines[index];
                    // Band bounds are half the distance to the previous and next anchors, at least
                    // 12. Example: anchors at Y 700, 660 and 600 give the middle one (630, 680]
                    // and the first one (680, 720]. Anchors closer than 24 units get overlapping
                    // bands, so one row can feed two items.
                    double upperPreviousDistance = index == 0 ? NeighborDistance(itemLines, index) : itemLines[index - 1].Y - quantityLine.Y;
                    double lowerNextDistance = index == itemLines.Count - 1 ? NeighborDistance(itemLines, index) : quantityLine.Y - itemLines[index + 1].Y;
                    double upper = quantityLine.Y + Math.Max(12, upperPreviousDistance / 2);
                    double lower = quantityLine.Y - Math.Max(12, lowerNextDistance / 2);
                    var itemRows = lines
                        .Where(candidate => candidate.Y <= upper && candidate.Y > lower)
                        .OrderByDescending(candidate => candidate.Y)
                        .ToList();

                    int quantity;
                    int.TryParse(quantityLine.TextBetween(QuantityLeft, QuantityRight), out quantity);
                    // Cells wrapped over several rows are rejoined top to bottom into one string
                    // per column.
                    string announcement = JoinColumn(itemRows, AnnouncementLeft, AnnouncementRight);
                    string variation = JoinColumn(itemRows, VariationLeft, VariationRight);
                    string sku = JoinColumn(itemRows, SkuLeft, SkuRight);
                    // Drops anchors whose SKU column is empty or holds the header text.
                    if (IsHeader(sku)) continue;

                    target.Add(new UpSellerItem
                    {
                        Page = pageIndex + 1,
                        Announcement = announcement,
                        Variation = variation,
                        Sku = sku,
                        Quantity = quantity,
                        UnitsPerOrder = FindUnitsPerOrder(variation, sku, announcement)
                    });
                }
            }
            finally
            {
                if (textPage != IntPtr.Zero) PdfiumNative.FPDFText_ClosePage(textPage);
                PdfiumNative.FPDF_ClosePage(page);
            }
        }

        /// <summary>
        /// Gap used on the open side of the first or last anchor: the distance to its one
        /// neighbour, or 42 when the page has a single anchor, giving a 21-unit band each way.
        /// </summary>
        private static double NeighborDistance(List<PdfTextLine> itemLines, int index)
        {
            if (itemLines.Count <= 1) return 42;
            if (index == 0) return itemLines[0].Y - itemLines[1].Y;
            return itemLines[index - 1].Y - itemLines[index].Y;
        }

        /// <summary>
        /// Turns PDFium's character stream into rows. Each visible character joins the first row
        /// whose Y is within 2 units of its center, or else starts a new row. The row's Y is
        /// re-averaged after every addition, and rows are returned highest first.
        /// </summary>
        private static List<PdfTextLine> BuildLines(IntPtr textPage)
        {
            var lines = new List<PdfTextLine>();
            int charCount = PdfiumNative.FPDFText_CountChars(textPage);
            for (int index = 0; index < charCount; index++)
            {
                uint unicode = PdfiumNative.FPDFText_GetUnicode(textPage, index);
                // Code points above 0xFFFF do not fit in one char and become U+FFFD.
                char value = unicode <= ushort.MaxValue ? (char)unicode : '\uFFFD';
                // Whitespace is dropped here; TextBetween rebuilds word breaks from the gaps
                // between boxes.
                if (char.IsWhiteSpace(value) || char.IsControl(value)) continue;

                double left;
                double right;
                double bottom;
                double top;
                // A character without a box cannot be placed in a row or column, so it is skipped.
                if (!PdfiumNative.FPDFText_GetCharBox(textPage, index, out left, out right, out bottom, out top)) continue;

                var character = new PdfCharacter { Value = value, Left = left, Right = right, Bottom = bottom, Top = top };
                var line = lines.FirstOrDefault(candidate => Math.Abs(candidate.Y - character.CenterY) <= 2.0);
                if (line == null)
                {
                    line = new PdfTextLine { Y = character.CenterY };
                    lines.Add(line);
                }
                line.Characters.Add(character);
                line.Y = line.Characters.Average(item => item.CenterY);
            }
            return lines.OrderByDescending(line => line.Y).ToList();
        }

        private static string JoinColumn(List<PdfTextLine> lines, double left, double right)
        {
            var parts = lines
                .Select(line => line.TextBetween(left, right))
                .Where(part => !string.IsNullOrWhiteSpace(part));
            return Regex.Replace(string.Join(" ", parts.ToArray()), "\\s+", " ").Trim();
        }

        private static bool IsHeader(string sku)
        {
            return string.IsNullOrWhiteSpace(sku) || sku.IndexOf("SKU do", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Takes the first source that yields a count: an explicit count in variation, then in sku,
        /// then a trailing number from 1 to 100 on a SKU naming a listed model, then an explicit
        /// count in announcement, else 1. Example: variation "Azul" with SKU "MALETA-ROSA 6" gives
        /// 6; variation "kit 3 unidades" gives 3 whatever the SKU.
        /// </summary>
        private static int FindUnitsPerOrder(string variation, string sku, string announcement)
        {
            int units = FindExplicitUnits(variation);
            if (units > 0) return units;
            units = FindExplicitUnits(sku);
            if (units > 0) return units;

            string safeSku = sku ?? string.Empty;
            if (ContainsProductModel(safeSku))
            {
                // The trailing number may be followed by a closing parenthesis, so "cone (12)"
                // yields 12.
                Match trailingNumber = Regex.Match(safeSku, "(?<!\\d)(\\d{1,3})\\s*\\)?\\s*$", RegexOptions.IgnoreCase);
                if (trailingNumber.Success && int.TryParse(trailingNumber.Groups[1].Value, out units) && units > 0 && units <= 100)
                    return units;
            }

            units = FindExplicitUnits(announcement);
            return units > 0 ? units : 1;
        }

        private static int FindExplicitUnits(string value)
        {
            // Matches a 1–4 digit number not preceded by a digit, then un, uni, unidade or
            // unidades, with optional spaces before the word. "12un" and "10 unidades" match. The
            // letter check rejects "3 uno". Zero counts as not found.
            Match match = Regex.Match(value ?? string.Empty, "(?<!\\d)(\\d{1,4})\\s*(?:un(?:i(?:dades?)?)?|unidades?)(?![A-Za-z])", RegexOptions.IgnoreCase);
            int units;
            return match.Success && int.TryParse(match.Groups[1].Value, out units) && units > 0 ? units : 0;
        }

        /// <summary>
        /// Whole-word, case-insensitive test for the model names in the pattern; only such SKUs may
        /// take units from a bare trailing number.
        /// </summary>
        private static bool ContainsProductModel(string value)
        {
            return Regex.IsMatch(value ?? string.Empty, @"\b(?:maleta|milk|cone|cachepot|porta[\s-]*guardanapo)\b", RegexOptions.IgnoreCase);
        }
    }
}
