/*
 * Keeps a local print log as one XML file per calendar month and answers reporting queries over
 * it. Save loads the month file for a record's CreatedAt, appends the record and rewrites the file
 * through a temporary copy. Read walks every month between two dates and merges the matching
 * records. A single static lock serializes all loads and saves across every instance, so
 * concurrent saves in one process cannot drop each other's appends. The static helpers pick out
 * records that count toward totals, resolve a product type, and build and format a per-type sheet
 * ranking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VeltaTra
{
    /// <summary>One local record per Windows print job, grouped by month.</summary>
    [Serializable]
    public sealed class PrintRecord
    {
        public string Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string StoreName { get; set; }
        public string PrinterName { get; set; }
        public string Category { get; set; }
        public string Reason { get; set; }
        public string Source { get; set; }
        public string PdfPath { get; set; }
        public string Sku { get; set; }
        public string ProductType { get; set; }
        public int PagesPerCopy { get; set; }
        public int Copies { get; set; }
        public int Sheets { get; set; }
        public int RequestedSheets { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }

        public PrintRecord()
        {
            // The "N" format gives each record a unique 32-hex-digit id with no dashes.
            Id = Guid.NewGuid().ToString("N");
            CreatedAt = DateTime.Now;
            StoreName = string.Empty;
            PrinterName = string.Empty;
            // Because the defaults are "Producao" and "Enviado", a record built without overrides
            // counts both in totals and in the production ranking.
            Category = "Producao";
            Reason = string.Empty;
            Source = string.Empty;
            PdfPath = string.Empty;
            Sku = string.Empty;
            ProductType = string.Empty;
            Status = "Enviado";
            Error = string.Empty;
        }
    }

    /// <summary>Production-side type ranking for follow-up with the print owner.</summary>
    public sealed class ProductTypeRanking
    {
        public string ProductType { get; set; }
        public int Sheets { get; set; }
    }

    [Serializable]
    public sealed class PrintHistoryMonth
    {
        public List<PrintRecord> Records { get; set; }
        public PrintHistoryMonth() { Records = new List<PrintRecord>(); }
    }

    public sealed class PrintHistoryService
    {
        /// <summary>
        /// The lock is static, so it guards every instance even when instances use different
        /// folders. It does not coordinate separate processes.
        /// </summary>
        private static readonly object Sync = new object();

        public string HistoryFolder { get; private set; }

        public PrintHistoryService()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotePrintIntegracaoTeste", "history"))
        {
        }

        public PrintHistoryService(string historyFolder)
        {
            HistoryFolder = historyFolder;
        }

        public void Save(PrintRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (Sync)
            {
                Directory.CreateDirectory(HistoryFolder);
                var path = MonthPath(record.CreatedAt);
                // LoadMonth throws on an unreadable file. That stops Save before SaveMonth can
                // overwrite the month with a file holding only the new record.
                var month = LoadMonth(path);
                month.Records.Add(record);
                SaveMonth(path, month);
            }
        }

        /// <summary>Reads local records inclusively, merging needed monthly files.</summary>
        public List<PrintRecord> Read(DateTime from, DateTime to)
        {
            // Both bounds are widened to whole days. When from and to fall on the same day, the
            // range runs from midnight to the next midnight, and the end is exclusive so records
            // stamped at the next midnight are left out.
            var start = from.Date;
            var endExclusive = to.Date.AddDays(1);
            var records = new List<PrintRecord>();
            lock (Sync)
            {
                // The loop steps through month starts, from the first of from's month to the first
                // of to's month. A range from late one month to early the next reads and filters
                // both month files. A reversed range reads nothing or filters every record out.
                for (var month = new DateTime(start.Year, start.Month, 1); month <= new DateTime(to.Year, to.Month, 1); month = month.AddMonths(1))
                {
                    var path = MonthPath(month);
                    if (File.Exists(path)) records.AddRange(LoadMonth(path).Records.Where(record => record.CreatedAt >= start && record.CreatedAt < endExclusive));
                }
            }
            // Sorting happens after merging because each month file keeps records only in
            // insertion order.
            return records.OrderBy(record => record.CreatedAt).ToList();
        }

        public List<PrintRecord> ReadToday(string storeName)
        {
            // A null or blank store name returns every record of the day. Otherwise store names
            // match without regard to case.
            return Read(DateTime.Today, DateTime.Today).Where(record => string.IsNullOrWhiteSpace(storeName) || string.Equals(record.StoreName, storeName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Returns only completed records that consumed real print stock.</summary>
        public static bool CountsInTotals(PrintRecord record)
        {
            // Null records are excluded, as is any status other than the two listed, which are
            // compared case-insensitively.
            return record != null &&
                (string.Equals(record.Status, "Enviado", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(record.Status, "Ajuste", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Uses the stored product type, or detects it from the SKU and PDF name.</summary>
        public static string ResolveProductType(PrintRecord record)
        {
            if (record == null) return "Outro";

            // A stored type of "Outro" is treated like a missing one, so detection gets another
            // chance.
            if (!string.IsNullOrWhiteSpace(record.ProductType) &&
                !string.Equals(record.ProductType, "Outro", StringComparison.OrdinalIgnoreCase))
            {
                return record.ProductType.Trim();
            }

            // The probe joins the SKU and the PDF file name without folder or extension. For
            // example, SKU "A1" and "C:\out\lote.pdf" give "A1 lote". Either part may be empty.
            string probe = (record.Sku ?? string.Empty) + " " + Path.GetFileNameWithoutExtension(record.PdfPath ?? string.Empty);
            return SkuAutoMatcher.DetectProductType(probe);
        }

        public static List<ProductTypeRanking> BuildProductTypeRanking(IEnumerable<PrintRecord> records)
        {
            // Category is compared ordinally and case-sensitively, unlike the status check.
            // Grouping ignores case and keeps the casing of the first record in each group, so
            // "Caneca" with 10 sheets and "caneca" with 5 become one "Caneca" row of 15. Rows with
            // equal sheet counts are ordered by name under the current culture.
            return (records ?? Enumerable.Empty<PrintRecord>())
                .Where(CountsInTotals)
                .Where(record => record.Category == "Producao" && record.Sheets > 0)
                .Select(record => new ProductTypeRanking
                {
                    ProductType = ResolveProductType(record),
                    Sheets = record.Sheets
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.ProductType) &&
                               !string.Equals(item.ProductType, "Outro", StringComparison.OrdinalIgnoreCase) &&
                               !string.Equals(item.ProductType, "Topo de bolo", StringComparison.OrdinalIgnoreCase))
                .GroupBy(item => item.ProductType, StringComparer.OrdinalIgnoreCase)
                .Select(group => new ProductTypeRanking
                {
                    ProductType = group.Key,
                    Sheets = group.Sum(item => item.Sheets)
                })
                .OrderByDescending(item => item.Sheets)
                .ThenBy(item => item.ProductType, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static string FormatProductTypeRanking(IEnumerable<ProductTypeRanking> ranking)
        {
            var items = (ranking ?? Enumerable.Empty<ProductTypeRanking>()).ToList();
            if (items.Count == 0) return "nenhuma produção registrada";
            // "N0" uses the current culture's group separator, so 1234 sheets may print as "1,234"
            // or "1.234".
            return string.Join(" | ", items.Select(item => item.ProductType + " " + item.Sheets.ToString("N0")));
        }

        private string MonthPath(DateTime date)
        {
            // The invariant culture keeps the year and month digits in the file name independent
            // of the machine's regional settings.
            return Path.Combine(HistoryFolder, "history-" + date.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".xml");
        }

        private static PrintHistoryMonth LoadMonth(string path)
        {
            // A missing file counts as an empty month, so the first save of a month starts from no
            // records.
            if (!File.Exists(path)) return new PrintHistoryMonth();
            try
            {
                var serializer = new XmlSerializer(typeof(PrintHistoryMonth));
                using (var stream = File.OpenRead(path)) return serializer.Deserialize(stream) as PrintHistoryMonth ?? new PrintHistoryMonth();
            }
            catch (Exception ex)
            {
                // Any read or XML failure is wrapped together with the file path. Read and Save
                // both let this exception propagate.
                throw new InvalidDataException("O historico de impressoes nao pode ser lido: " + path, ex);
            }
        }

        private static void SaveMonth(string path, PrintHistoryMonth month)
        {
            // FileMode.Create overwrites any temporary file left over from an earlier attempt.
            var temporary = path + ".tmp";
            var serializer = new XmlSerializer(typeof(PrintHistoryMonth));
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(stream, month);
                // Flushing to disk before the swap makes sure the file that gets swapped in is
                // complete on disk, not only in buffers.
                stream.Flush(true);
            }
            // File.Replace swaps in the new content and keeps the previous version as a .bak file.
            // On the first save of a month there is nothing to replace, so the temporary file is
            // moved into place instead.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
            else File.Move(temporary, path);
        }
    }
}
