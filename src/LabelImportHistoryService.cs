/*
 * Keeps an XML ledger of label imports so callers can tell whether a store already imported a
 * given source file, and whether orders in a new batch already appeared in another import that
 * same day. Save loads the ledger, drops records older than 120 days, appends one record built
 * from a LabelProductionFile, and writes the whole ledger back through a temporary file. Find and
 * FindDailyOrderConflicts only read the ledger. Load returns an empty ledger when the file is
 * missing or cannot be deserialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VeltaTra
{
    /// <summary>
    /// One stored import: its identifier lists are gathered from every order of the batch, with
    /// blanks removed and case-insensitive duplicates collapsed; the parameterless constructor,
    /// which XmlSerializer uses, starts every string and list non-null.
    /// </summary>
    [Serializable]
    public sealed class LabelImportRecord
    {
        public string StoreName { get; set; }
        public string SourceFileHash { get; set; }
        public string SourceFile { get; set; }
        public DateTime ImportedAt { get; set; }
        public List<string> OrderIds { get; set; }
        public List<string> UpsellerIds { get; set; }
        public List<string> TrackingCodes { get; set; }

        public LabelImportRecord()
        {
            StoreName = string.Empty;
            SourceFileHash = string.Empty;
            SourceFile = string.Empty;
            OrderIds = new List<string>();
            UpsellerIds = new List<string>();
            TrackingCodes = new List<string>();
        }
    }

    /// <summary>
    /// One incoming order that matched an earlier same-day import, together with the record it
    /// matched.
    /// </summary>
    public sealed class DailyLabelConflict
    {
        public string UpsellerId { get; set; }
        public string OrderId { get; set; }
        public string TrackingCode { get; set; }
        public LabelImportRecord PreviousImport { get; set; }

        public DailyLabelConflict()
        {
            UpsellerId = string.Empty;
            OrderId = string.Empty;
            TrackingCode = string.Empty;
        }
    }

    /// <summary>
    /// Root element of the ledger file; it holds the record list that XmlSerializer writes and
    /// reads.
    /// </summary>
    [Serializable]
    public sealed class LabelImportLedger
    {
        public List<LabelImportRecord> Records { get; set; }

        public LabelImportLedger()
        {
            Records = new List<LabelImportRecord>();
        }
    }

    public sealed class LabelImportHistoryService
    {
        /// <summary>
        /// Static, so one lock is shared by every instance, including instances that point at
        /// different files.
        /// </summary>
        private static readonly object Sync = new object();
        private readonly string _path;

        public LabelImportHistoryService()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LotePrintIntegracaoTeste",
                "label-imports.xml"))
        {
        }

        public LabelImportHistoryService(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Sorting newest first means that when the same file hash was saved more than once for a
        /// store, the latest record is returned; null when nothing matches, comparing store and
        /// hash case-insensitively.
        /// </summary>
        public LabelImportRecord Find(string storeName, string hash)
        {
            return Load().Records
                .OrderByDescending(record => record.ImportedAt)
                .FirstOrDefault(record =>
                    string.Equals(record.StoreName, storeName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(record.SourceFileHash, hash, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Candidates are that store's records from the same calendar day as day, excluding any
        /// record with the batch's own source hash, so re-importing the same file does not flag its
        /// own orders. They are sorted oldest first, so each conflict points at the earliest
        /// matching import.
        /// </summary>
        public List<DailyLabelConflict> FindDailyOrderConflicts(string storeName, LabelProductionFile data, DateTime day)
        {
            List<DailyLabelConflict> conflicts = new List<DailyLabelConflict>();
            // Null data or a null order list returns an empty list without reading the ledger.
            if (data == null || data.orders == null)
            {
                return conflicts;
            }

            List<LabelImportRecord> records = Load().Records
                .Where(record => record != null
                    && record.ImportedAt.Date == day.Date
                    && string.Equals(record.StoreName, storeName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(record.SourceFileHash, data.sourceFileHash, StringComparison.OrdinalIgnoreCase))
                .OrderBy(record => record.ImportedAt)
                .ToList();

            foreach (LabelOrder order in data.orders)
            {
                // One shared identifier is enough; both orderId and marketplaceOrderId are checked
                // against OrderIds because Save stores both kinds in that single list.
                LabelImportRecord previous = records.FirstOrDefault(record =>
                    Contains(record.UpsellerIds, order.upsellerId)
                    || Contains(record.OrderIds, order.orderId)
                    || Contains(record.OrderIds, order.marketplaceOrderId)
                    || Contains(record.TrackingCodes, order.trackingCode));
                if (previous != null)
                {
                    // Reported OrderId prefers marketplaceOrderId and falls back to orderId, then
                    // to empty.
                    conflicts.Add(new DailyLabelConflict
                    {
                        UpsellerId = order.upsellerId ?? string.Empty,
                        OrderId = string.IsNullOrWhiteSpace(order.marketplaceOrderId)
                            ? (order.orderId ?? string.Empty)
                            : order.marketplaceOrderId,
                        TrackingCode = order.trackingCode ?? string.Empty,
                        PreviousImport = previous
                    });
                }
            }

            return conflicts;
        }

        /// <summary>
        /// Blank candidates never match, so orders without a tracking code cannot collide through
        /// empty values; a null list counts as empty, and comparison ignores case.
        /// </summary>
        private static bool Contains(IEnumerable<string> values, string candidate)
        {
            return !string.IsNullOrWhiteSpace(candidate)
                && (values ?? Enumerable.Empty<string>()).Any(value =>
                    string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
        }

        public void Save(string storeName, LabelProductionFile data)
        {
            if (data == null)
            {
                return;
            }

            lock (Sync)
            {
                // Loading inside the lock keeps two saves in this process from reading the same
                // ledger and overwriting each other's record.
                LabelImportLedger ledger = Load();
                DateTime now = DateTime.Now;
                // Pruning runs on every save: records with ImportedAt more than 120 days before
                // now, and null entries, are dropped before the new record is added.
                ledger.Records = (ledger.Records ?? new List<LabelImportRecord>())
                    .Where(record => record != null && record.ImportedAt >= now.AddDays(-120))
                    .ToList();

                List<LabelOrder> orders = data.orders ?? new List<LabelOrder>();
                // ImportedAt uses the same now as the pruning cutoff, so the new record is never
                // pruned by this save.
                ledger.Records.Add(new LabelImportRecord
                {
                    StoreName = storeName,
                    SourceFileHash = data.sourceFileHash,
                    SourceFile = data.sourceFile,
                    ImportedAt = now,
                    OrderIds = orders.SelectMany(order => new[] { order.orderId, order.marketplaceOrderId })
                        .Where(HasValue).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    UpsellerIds = orders.Select(order => order.upsellerId)
                        .Where(HasValue).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    TrackingCodes = orders.Select(order => order.trackingCode)
                        .Where(HasValue).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                });

                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // The ledger is first written and flushed to a .tmp sibling, so the real file is
                // only swapped for a fully written document.
                string temp = _path + ".tmp";
                XmlSerializer serializer = new XmlSerializer(typeof(LabelImportLedger));
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, ledger);
                    stream.Flush(true);
                }

                // File.Replace keeps the previous ledger as a .bak copy; File.Move handles the
                // first save, when there is nothing to replace.
                if (File.Exists(_path))
                {
                    File.Replace(temp, _path, _path + ".bak", true);
                }
                else
                {
                    File.Move(temp, _path);
                }
            }
        }

        /// <summary>
        /// Any read or deserialization error yields an empty ledger rather than an exception, so an
        /// unreadable file reads as no history, and the next Save writes a ledger holding only its
        /// new record, while the old file remains as .bak.
        /// </summary>
        private LabelImportLedger Load()
        {
            if (!File.Exists(_path))
            {
                return new LabelImportLedger();
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LabelImportLedger));
                using (FileStream stream = File.OpenRead(_path))
                {
                    LabelImportLedger ledger = serializer.Deserialize(stream) as LabelImportLedger ?? new LabelImportLedger();
                    // A document without a records list would otherwise leave Records null and
                    // break callers that enumerate it.
                    if (ledger.Records == null)
                    {
                        ledger.Records = new List<LabelImportRecord>();
                    }
                    return ledger;
                }
            }
            catch
            {
                return new LabelImportLedger();
            }
        }

        private static bool HasValue(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }
    }
}
