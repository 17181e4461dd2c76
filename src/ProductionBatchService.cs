/*
 * Keeps the one pending production queue on disk so it can be restored after the app closes or
 * crashes. Save copies the plan's header fields and clones each job into a snapshot, then writes
 * it through a temporary file that is swapped in with File.Replace. Load rebuilds a plan from that
 * file, and Delete removes it. A static lock shared by all instances serializes the three
 * operations within one process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VeltaTra
{
    [Serializable]
    public sealed class ProductionBatchSnapshot
    {
        public DateTime UpdatedAt { get; set; }
        public string StoreName { get; set; }
        public int PersonalizedOrders { get; set; }
        public int IgnoredOrders { get; set; }
        public List<ProductionJob> Jobs { get; set; }

        public ProductionBatchSnapshot()
        {
            StoreName = string.Empty;
            Jobs = new List<ProductionJob>();
        }
    }

    /// <summary>
    /// Persists the pending production queue under LocalAppData.
    /// </summary>
    public sealed class ProductionBatchService
    {
        private static readonly object Sync = new object();

        public string SnapshotPath { get; private set; }

        public ProductionBatchService()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LotePrintIntegracaoTeste", "active-production.xml"))
        {
        }

        public ProductionBatchService(string snapshotPath)
        {
            SnapshotPath = snapshotPath;
        }

        /// <summary>Saves the queue atomically.</summary>
        public void Save(ProductionPlan plan)
        {
            // A null plan leaves any existing snapshot untouched.
            if (plan == null) return;

            // The snapshot is built outside the lock from cloned jobs, so later changes to the
            // live jobs do not affect what gets written.
            var snapshot = new ProductionBatchSnapshot
            {
                UpdatedAt = DateTime.Now,
                StoreName = plan.StoreName,
                PersonalizedOrders = plan.PersonalizedOrders,
                IgnoredOrders = plan.IgnoredOrders,
                Jobs = plan.Jobs.Select(CloneJob).ToList()
            };

            lock (Sync)
            {
                var directory = Path.GetDirectoryName(SnapshotPath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

                // A temporary file left over from an earlier attempt is overwritten, flushed to
                // disk and only then swapped in.
                var temporaryPath = SnapshotPath + ".tmp";
                var serializer = new XmlSerializer(typeof(ProductionBatchSnapshot));
                using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, snapshot);
                    stream.Flush(true);
                }

                // Replace whenever possible so a crash cannot truncate the only recovery copy.
                if (File.Exists(SnapshotPath)) File.Replace(temporaryPath, SnapshotPath, SnapshotPath + ".bak", true);
                else File.Move(temporaryPath, SnapshotPath);
            }
        }

        /// <summary>Loads the last pending queue. Returns null when no usable queue exists.</summary>
        public ProductionPlan Load()
        {
            lock (Sync)
            {
                // A missing file means there is no saved queue. Read and XML errors, by contrast,
                // propagate to the caller.
                if (!File.Exists(SnapshotPath)) return null;

                var serializer = new XmlSerializer(typeof(ProductionBatchSnapshot));
                ProductionBatchSnapshot snapshot;
                using (var stream = File.OpenRead(SnapshotPath))
                {
                    snapshot = serializer.Deserialize(stream) as ProductionBatchSnapshot;
                }

                // A snapshot with no jobs is treated the same as a missing file, so callers see
                // null.
                if (snapshot == null || snapshot.Jobs == null || snapshot.Jobs.Count == 0) return null;

                var plan = new ProductionPlan
                {
                    StoreName = snapshot.StoreName,
                    PersonalizedOrders = snapshot.PersonalizedOrders,
                    IgnoredOrders = snapshot.IgnoredOrders
                };

                foreach (ProductionJob source in snapshot.Jobs)
                {
                    ProductionJob job = CloneJob(source);
                    if (job.RequestedCopies <= 0)
                    {
                        // Jobs without a positive requested count fall back to printed plus stock
                        // copies, with negative stock counted as zero. For example, Copies 3 with
                        // StockCopies 2 gives 5, and with StockCopies -1 gives 3.
                        job.RequestedCopies = job.Copies + Math.Max(0, job.StockCopies);
                    }
                    // A job saved while still sending cannot be known to have finished, so it is
                    // flagged for a manual check instead of reappearing as in progress.
                    if (string.Equals(job.Status, "Enviando...", StringComparison.OrdinalIgnoreCase))
                    {
                        job.Status = "Interrompido - conferir";
                    }
                    plan.Jobs.Add(job);
                }

                return plan;
            }
        }

        /// <summary>Deletes the pending queue.</summary>
        public void Delete()
        {
            lock (Sync)
            {
                // Only the main file is removed. Any .bak file left by earlier saves stays on
                // disk.
                if (File.Exists(SnapshotPath)) File.Delete(SnapshotPath);
            }
        }

        private static ProductionJob CloneJob(ProductionJob source)
        {
            // Only the listed fields are copied. RequestedCopies takes the source's
            // EffectiveRequestedCopies value rather than its raw RequestedCopies.
            return new ProductionJob
            {
                PrinterName = source.PrinterName,
                Sku = source.Sku,
                ProductType = source.ProductType,
                PdfPath = source.PdfPath,
                Copies = source.Copies,
                RequestedCopies = source.EffectiveRequestedCopies,
                StockCopies = source.StockCopies,
                PagesPerCopy = source.PagesPerCopy,
                Status = source.Status
            };
        }
    }
}
