/*
 * Starts the program in one of three modes chosen from the command line: the WinForms MainForm,
 * the WPF ModernMainWindow, or EvaluationDemo.Run, which receives the raw arguments. Alongside the
 * entry point sit private boolean self-checks. Each builds a small fixture, calls a service or
 * form, and returns true only when every expected value matches. Checks that touch disk work
 * inside a new temp folder named with a GUID. A finally block deletes that folder and swallows any
 * error from the delete, so no check leaves files behind for another.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VeltaTra
{
    internal static class Program
    {
        /// <summary>
        /// WinForms and WPF both need the UI thread to be a single-threaded apartment, which this
        /// attribute sets for Main.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // The production desk is WinForms only; "--personalizado" opens the personalization
            // copy's WPF window over it, and any other start opens the evaluation demo.
            if (args.Length == 1 && args[0] == "--central") { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm()); return; }
            // Both flags are compared case-sensitively and need exactly one argument, so
            // "--central x" or "--Personalizado" falls through to the evaluation demo.
            if (args.Length == 1 && args[0] == "--personalizado") { RunPersonalized(); return; }
            EvaluationDemo.Run(args);
        }

        /// <summary>Kept out of Main, so Main names no WPF type and "--central" runs without WPF.</summary>
        private static void RunPersonalized()
        {
            // SetCompatibleTextRenderingDefault throws if any WinForms window already exists, so
            // both calls come before the WPF window is built.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // OnMainWindowClose ends the WPF message loop when ModernMainWindow closes, even if
            // other windows are still open.
            new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose }.Run(new ModernMainWindow());
        }

        /// <summary>
        /// With PagesPerCopy 1, the 15 printed copies give 15 sheets. The 5 stock copies count only
        /// in TotalStockUnits, and EffectiveRequestedCopies still reports the 20 requested.
        /// </summary>
        private static bool TestStockAllocationModel()
        {
            var job = new ProductionJob { Copies = 15, RequestedCopies = 20, StockCopies = 5, PagesPerCopy = 1 };
            var plan = new ProductionPlan();
            plan.Jobs.Add(job);
            return job.EffectiveRequestedCopies == 20 && job.Sheets == 15 &&
                plan.TotalSheets == 15 && plan.TotalStockUnits == 5;
        }

        private static bool TestStockRebalance()
        {
            var plan = new ProductionPlan();
            plan.Jobs.Add(new ProductionJob { PrinterName = "P1", Sku = "Maleta Frozen", PdfPath = "frozen.pdf", Copies = 100, RequestedCopies = 100, StockCopies = 0, PagesPerCopy = 1 });
            plan.Jobs.Add(new ProductionJob { PrinterName = "P2", Sku = "Milk Bob", PdfPath = "bob.pdf", Copies = 90, RequestedCopies = 90, StockCopies = 0, PagesPerCopy = 1 });

            // Moving 80 of P1's 100 copies to stock leaves 20 + 90 = 110 sheets. After the
            // rebalance across P1 and P2, the total must stay 110 and the two printers may differ
            // by at most 90 sheets.
            plan.Jobs[0].StockCopies = 80;
            plan.Jobs[0].Copies = 20;
            ProductionPlanService.RebalanceAfterStock(plan, new[] { "P1", "P2" });

            var p1 = plan.Jobs.Where(j => j.PrinterName == "P1").Sum(j => j.Sheets);
            var p2 = plan.Jobs.Where(j => j.PrinterName == "P2").Sum(j => j.Sheets);
            return plan.TotalSheets == 110 && Math.Abs(p1 - p2) <= 90;
        }

        /// <summary>
        /// One PDF whose folder and file name share "Frozen" with the SKU must be linked
        /// automatically. It gets status "Configurado", is stored in the catalog under the store
        /// name, and resolves back to the written path, compared ignoring case.
        /// </summary>
        private static bool TestAutomaticUniqueMapping()
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "LotePrint", "auto-map-" + Guid.NewGuid().ToString("N"));
            try
            {
                string folder = Path.Combine(tempPath, "Frozen");
                Directory.CreateDirectory(folder);
                string pdf = Path.Combine(folder, "Frozen - Maleta (Corte).pdf");
                File.WriteAllText(pdf, "teste");
                var store = new StoreConfig("Loja teste", tempPath);
                var catalog = new SkuCatalogService(Path.Combine(tempPath, "catalog.xml"));
                var items = SkuAutoMatcher.Build(new UpSellerSummary
                {
                    Items = { new UpSellerItem { Sku = "Maleta Frozen 20un", Announcement = "Caixinha Maleta Frozen", Quantity = 1, UnitsPerOrder = 20 } }
                }, store, catalog);
                var item = items.Single();
                var mapping = catalog.Find(store.Name, "Maleta Frozen 20un");
                return item.Status == "Configurado" && mapping != null &&
                    string.Equals(SkuCatalogService.ResolvePdfPath(store, mapping), pdf, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                // A failed delete is ignored so that cleanup cannot turn a finished check into an
                // exception.
                try { if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true); } catch { }
            }
        }

        /// <summary>
        /// After one import is saved, a retry with a different file hash but the same UpSeller id,
        /// order and tracking must report exactly one same-day conflict. An unrelated order must
        /// report none, so the lock follows the order identity rather than the file hash.
        /// </summary>
        private static bool TestDailyOrderLock()
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "LotePrint", "self-test-" + Guid.NewGuid().ToString("N"));
            string historyPath = Path.Combine(tempPath, "label-imports.xml");
            try
            {
                var first = NewSelfTestProduction("hash-a", "UP-TESTE-1", "PEDIDO-1", "RASTREIO-1");
                var retry = NewSelfTestProduction("hash-b", "UP-TESTE-1", "PEDIDO-1", "RASTREIO-1");
                var other = NewSelfTestProduction("hash-c", "UP-TESTE-2", "PEDIDO-2", "RASTREIO-2");
                var service = new LabelImportHistoryService(historyPath);
                service.Save("Loja teste", first);
                return service.FindDailyOrderConflicts("Loja teste", retry, DateTime.Now).Count == 1
                    && service.FindDailyOrderConflicts("Loja teste", other, DateTime.Now).Count == 0;
            }
            finally
            {
                try { if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true); } catch { }
            }
        }

        private static bool TestManualSeparationApprovalRules()
        {
            // Three blocking entries pin the manual-approval rule. Page 2 with both summaries
            // filled may be approved. Page 0 with an empty label summary may not, and neither may
            // page 2 with an empty separation summary.
            var labelOnly = new SeparationComparisonEntry
            {
                Blocking = true,
                LabelPage = 2,
                LabelSummary = "Maleta | Frozen | 20",
                SeparationSummary = "Maleta | Frozen | 20"
            };
            var invalidPage = new SeparationComparisonEntry
            {
                Blocking = true,
                LabelPage = 0,
                LabelSummary = string.Empty,
                SeparationSummary = "Maleta | Frozen | 20"
            };
            var separationOnly = new SeparationComparisonEntry
            {
                Blocking = true,
                LabelPage = 2,
                LabelSummary = "Maleta | Frozen | 20",
                SeparationSummary = string.Empty
            };
            return SeparationReviewForm.CanApproveManually(labelOnly)
                && !SeparationReviewForm.CanApproveManually(invalidPage)
                && !SeparationReviewForm.CanApproveManually(separationOnly);
        }

        /// <summary>
        /// Building the search form over an empty store folder must not throw and must leave
        /// SelectedFiles non-null.
        /// </summary>
        private static bool TestStorePdfSearchWindowConstruction()
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "LotePrint", "store-search-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempPath);
                using (var form = new StorePdfSearchForm(new StoreConfig("Loja teste", tempPath)))
                    return form.SelectedFiles != null;
            }
            finally
            {
                try { if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true); } catch { }
            }
        }

        private static bool TestProductionOrder()
        {
            var first = new ProductionJob { Sku = "A" };
            var second = new ProductionJob { Sku = "B" };
            var third = new ProductionJob { Sku = "C" };
            var fourth = new ProductionJob { Sku = "D" };
            var jobs = new System.Collections.Generic.List<ProductionJob> { first, second, third, fourth };

            // Passing true moves the selected block B,C to the front in its existing order, giving
            // B,C,A,D. Passing false, on a fresh list, moves the block to the end, giving A,D,B,C.
            bool moved = ProductionOrderService.MoveSelected(jobs, new[] { second, third }, true);
            bool forwardOrder = moved && jobs.Select(job => job.Sku).SequenceEqual(new[] { "B", "C", "A", "D" });

            var backwardJobs = new System.Collections.Generic.List<ProductionJob> { first, second, third, fourth };
            bool backwardMoved = ProductionOrderService.MoveSelected(backwardJobs, new[] { second, third }, false);
            bool backwardOrder = backwardMoved && backwardJobs.Select(job => job.Sku).SequenceEqual(new[] { "A", "D", "B", "C" });

            string tempPath = Path.Combine(Path.GetTempPath(), "LotePrint", "order-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                var plan = new ProductionPlan { StoreName = "Loja teste" };
                // This is the list already reordered by the forward move, so the loaded plan must
                // come back as B,C,A,D. That proves the save and load keep job order.
                plan.Jobs.AddRange(jobs);
                var service = new ProductionBatchService(Path.Combine(tempPath, "active-production.xml"));
                service.Save(plan);
                var loaded = service.Load();
                bool persisted = loaded != null && loaded.Jobs.Select(job => job.Sku).SequenceEqual(new[] { "B", "C", "A", "D" });
                return forwardOrder && backwardOrder && persisted;
            }
            finally
            {
                try { if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true); } catch { }
            }
        }

        /// <summary>
        /// Identity matching must accept a path that shares the theme "Frozen" with the SKU and
        /// announcement. It must reject a different theme and a path with only the generic word
        /// "Maleta", and it must accept a numeric-only SKU against any path.
        /// </summary>
        private static bool TestPdfIdentityValidation()
        {
            var relevant = new UpSellerItem { Sku = "Maleta Frozen 20un", Announcement = "Caixinha Maleta Frozen" };
            bool sameTheme = SkuAutoMatcher.HasIdentityMatch(relevant, @"C:\Temas\Frozen\Frozen - Maleta (Corte).pdf");
            bool differentTheme = SkuAutoMatcher.HasIdentityMatch(relevant, @"C:\Temas\Bob Esponja\Bob Esponja - Maleta (Corte).pdf");
            bool onlyGeneric = SkuAutoMatcher.HasIdentityMatch(relevant, @"C:\Temas\Diversos\Maleta (Corte).pdf");
            bool numericFallback = SkuAutoMatcher.HasIdentityMatch(new UpSellerItem { Sku = "189621352120" }, @"C:\Temas\Frozen\Frozen - Maleta.pdf");

            string tempPath = Path.Combine(Path.GetTempPath(), "LotePrint", "pdf-identity-" + Guid.NewGuid().ToString("N"));
            try
            {
                var catalog = new SkuCatalogService(Path.Combine(tempPath, "sku-catalog.xml"));
                // A catalog round trip must also keep the PdfNameMismatchApproved flag set to
                // true.
                catalog.Save(new StoreSkuMapping
                {
                    StoreName = "Loja teste",
                    Sku = relevant.Sku,
                    RelativePdfPath = @"Frozen\Frozen - Maleta.pdf",
                    PdfNameMismatchApproved = true
                });
                var loaded = catalog.Find("Loja teste", relevant.Sku);
                return sameTheme && !differentTheme && !onlyGeneric && numericFallback && loaded != null && loaded.PdfNameMismatchApproved;
            }
            finally
            {
                try { if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true); } catch { }
            }
        }

        private static bool TestResponsiveWindows()
        {
            using (var form = new Form())
            {
                // Setting MinimumSize equal to the oversized size means only UiStyle.Apply can
                // shrink the form. The check then requires AutoScroll on and both dimensions
                // within the working area of the screen under the cursor.
                form.Size = new System.Drawing.Size(5000, 4000);
                form.MinimumSize = form.Size;
                UiStyle.Apply(form);
                var working = Screen.FromPoint(Cursor.Position).WorkingArea;
                if (!form.AutoScroll || form.Width > working.Width || form.Height > working.Height)
                    return false;
            }

            string tempPath = Path.Combine(Path.GetTempPath(), "LotePrint", "responsive-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempPath);
                var plan = new ProductionPlan { StoreName = "Loja teste" };
                plan.Jobs.Add(new ProductionJob { PrinterName = "Impressora teste", Sku = "Maleta Frozen", ProductType = "Maleta", PdfPath = "teste.pdf", Copies = 1, RequestedCopies = 1, PagesPerCopy = 1 });
                // The empty using bodies build and dispose each form at once. The check passes
                // when the constructors run with a one-job plan without throwing.
                using (var printForm = new ProductionPrintForm(
                    plan,
                    new PrintHistoryService(tempPath),
                    new ProductionBatchService(Path.Combine(tempPath, "batch.xml"))))
                {
                }
                using (var stockForm = new StockAllocationForm(plan, new[] { "Impressora teste" }, new ProductionBatchService(Path.Combine(tempPath, "stock-batch.xml"))))
                {
                }
                using (var reviewForm = new SkuLinkReviewForm(new UpSellerSummary
                {
                    Items = { new UpSellerItem { Sku = "Maleta Frozen 20un", Announcement = "Caixinha Maleta Frozen", Quantity = 1, UnitsPerOrder = 20 } }
                }, new StoreConfig("Loja teste", tempPath), new SkuCatalogService(Path.Combine(tempPath, "catalog.xml"))))
                {
                }
                return true;
            }
            finally
            {
                try { if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true); } catch { }
            }
        }

        /// <summary>
        /// Builds a label production with one order whose marketplace order id equals its order id.
        /// The hash doubles as the source file name base, so each call differs only in the identity
        /// fields it receives.
        /// </summary>
        private static LabelProductionFile NewSelfTestProduction(string hash, string upsellerId, string orderId, string tracking)
        {
            var labelProduction = new LabelProductionFile { sourceFileHash = hash, sourceFile = hash + ".pdf" };
            labelProduction.orders.Add(new LabelOrder { upsellerId = upsellerId, orderId = orderId, marketplaceOrderId = orderId, trackingCode = tracking });
            return labelProduction;
        }
    }
}
