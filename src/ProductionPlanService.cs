/*
 * Turns an order summary into a production plan of print jobs spread across printers. Build maps
 * each summary item through the SKU catalog, sets aside unresolved, personalized and ignored
 * items, and makes a candidate job for each remaining item. DistributeWholePdfJobs then merges
 * jobs that share a PDF, gives each merged job to the printer with the fewest sheets so far, and
 * orders the result by product type. RebalanceAfterStock reassigns printers on an existing plan
 * from scratch by the same rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VeltaTra
{
    public sealed class ProductionJob
    {
        public string PrinterName { get; set; }
        public string Sku { get; set; }
        public string ProductType { get; set; }
        public string PdfPath { get; set; }
        public int Copies { get; set; }
        public int RequestedCopies { get; set; }
        public int StockCopies { get; set; }
        public int PagesPerCopy { get; set; }

        /// <summary>
        /// Sheet load used for printer balancing: 3 copies of a 4-page PDF count as 12 sheets.
        /// </summary>
        public int Sheets { get { return Copies * PagesPerCopy; } }
        /// <summary>
        /// Falls back to copies plus stock copies when no positive requested count is set, e.g. 0
        /// requested, 5 copies and 2 stock give 7.
        /// </summary>
        public int EffectiveRequestedCopies { get { return RequestedCopies > 0 ? RequestedCopies : Copies + StockCopies; } }
        public string Status { get; set; }

        public ProductionJob()
        {
            PrinterName = string.Empty;
            Sku = string.Empty;
            ProductType = string.Empty;
            PdfPath = string.Empty;
            Status = "Aguardando";
        }
    }

    public sealed class ProductionPlan
    {
        public string StoreName { get; set; }
        public List<ProductionJob> Jobs { get; private set; }
        public List<string> UnresolvedSkus { get; private set; }
        public int PersonalizedOrders { get; set; }
        public int IgnoredOrders { get; set; }
        public bool StockReviewed { get; set; }
        public int TotalSheets { get { return Jobs.Sum(job => job.Sheets); } }
        /// <summary>
        /// Negative stock counts are clamped to zero so they cannot lower the total.
        /// </summary>
        public int TotalStockUnits { get { return Jobs.Sum(job => Math.Max(0, job.StockCopies)); } }

        public ProductionPlan()
        {
            StoreName = string.Empty;
            Jobs = new List<ProductionJob>();
            UnresolvedSkus = new List<string>();
        }
    }

    public static class ProductionPlanService
    {
        public static ProductionPlan Build(
            UpSellerSummary summary,
            StoreConfig store,
            SkuCatalogService catalog,
            IEnumerable<string> printerNames)
        {
            // Blank names are dropped and names differing only by case are merged, as in the other
            // two methods.
            var printers = (printerNames ?? new string[0])
                .Where(printer => !string.IsNullOrWhiteSpace(printer))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (printers.Count == 0)
            {
                throw new InvalidOperationException("Nenhuma impressora de producao esta disponivel.");
            }

            var plan = new ProductionPlan { StoreName = store.Name };
            var candidateJobs = new List<ProductionJob>();

            // Checks run in this order, so personalized and ignored SKUs are counted by quantity
            // without needing a PDF, and only mapped, printable items reach the file and name
            // checks.
            foreach (var item in summary.Items)
            {
                var mapping = catalog.Find(store.Name, item.Sku);
                if (mapping == null)
                {
                    plan.UnresolvedSkus.Add(item.Sku);
                    continue;
                }
                if (mapping.IsPersonalized)
                {
                    plan.PersonalizedOrders += item.Quantity;
                    continue;
                }
                if (mapping.IsIgnored)
                {
                    plan.IgnoredOrders += item.Quantity;
                    continue;
                }

                var pdfPath = SkuCatalogService.ResolvePdfPath(store, mapping);
                // A mapping whose PDF file is missing is listed as unresolved instead of failing
                // the whole build.
                if (!File.Exists(pdfPath))
                {
                    plan.UnresolvedSkus.Add(item.Sku);
                    continue;
                }
                // Unless a name mismatch was approved for this mapping, the item must pass the
                // identity match against the PDF or it is listed as unresolved.
                if (!mapping.PdfNameMismatchApproved && !SkuAutoMatcher.HasIdentityMatch(item, pdfPath))
                {
                    plan.UnresolvedSkus.Add(item.Sku);
                    continue;
                }

                var pageCount = PdfPrintService.GetPageCount(pdfPath);
                // Units per order below 1 count as 1: 2 orders with 0 units give 2 copies, with 3
                // units give 6.
                var copies = item.Quantity * Math.Max(1, mapping.UnitsPerOrder);

                var productType = mapping.ProductType;
                // A blank or generic Outro type is replaced by one detected from the SKU.
                if (string.IsNullOrWhiteSpace(productType) || string.Equals(productType, "Outro", StringComparison.OrdinalIgnoreCase))
                {
                    productType = SkuAutoMatcher.DetectProductType(item.Sku);
                }

                candidateJobs.Add(new ProductionJob
                {
                    Sku = item.Sku,
                    ProductType = productType,
                    PdfPath = pdfPath,
                    Copies = copies,
                    RequestedCopies = copies,
                    PagesPerCopy = pageCount
                });
            }

            plan.Jobs.AddRange(DistributeWholePdfJobs(candidateJobs, printers));
            return plan;
        }

        public static List<ProductionJob> DistributeWholePdfJobs(
            IEnumerable<ProductionJob> sourceJobs,
            IEnumerable<string> printerNames)
        {
            var printers = (printerNames ?? new string[0])
                .Where(printer => !string.IsNullOrWhiteSpace(printer))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (printers.Count == 0)
            {
                throw new InvalidOperationException("Nenhuma impressora de produção está disponível.");
            }

            var printerLoads = printers.ToDictionary(printer => printer, printer => 0, StringComparer.OrdinalIgnoreCase);
            // Jobs for the same PDF path, compared case-insensitively, become one job on a single
            // printer, with copies and effective requested copies summed.
            var groupedJobs = (sourceJobs ?? new ProductionJob[0])
                .GroupBy(work => work.PdfPath, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    // Several SKUs on one PDF are labelled by the first plus a count, e.g. X, Y, Z
                    // become "X (+2 SKU)"; pages per copy come from the first job, and the merged
                    // job's stock copies stay 0.
                    var skus = group.Select(work => work.Sku).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    return new ProductionJob
                    {
                        Sku = skus.Count == 1 ? skus[0] : skus[0] + string.Format(" (+{0} SKU)", skus.Count - 1),
                        ProductType = group.Select(work => work.ProductType).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "Outro",
                        PdfPath = group.Key,
                        Copies = group.Sum(work => work.Copies),
                        RequestedCopies = group.Sum(work => work.EffectiveRequestedCopies),
                        PagesPerCopy = group.First().PagesPerCopy
                    };
                })
                .OrderByDescending(work => work.Sheets)
                .ThenBy(work => work.PdfPath, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var distributedJobs = new List<ProductionJob>();
            // Jobs are taken largest first and each goes to the printer with the fewest sheets so
            // far, ties going to the alphabetically first name: with P1 and P2 empty, jobs of 100,
            // 60 and 50 sheets go to P1, P2, P2.
            foreach (var source in groupedJobs)
            {
                var printer = printers
                    .OrderBy(candidate => printerLoads[candidate])
                    .ThenBy(candidate => candidate, StringComparer.OrdinalIgnoreCase)
                    .First();
                // RequestedCopies takes the merged job's effective count, which falls back to its
                // copies when the summed requests are zero.
                distributedJobs.Add(new ProductionJob
                {
                    PrinterName = printer,
                    Sku = source.Sku,
                    ProductType = source.ProductType,
                    PdfPath = source.PdfPath,
                    Copies = source.Copies,
                    RequestedCopies = source.EffectiveRequestedCopies,
                    StockCopies = source.StockCopies,
                    PagesPerCopy = source.PagesPerCopy
                });
                printerLoads[printer] += source.Sheets;
            }

            // Sheet totals per product type, blank types grouped as Outro, set the final order:
            // the type with the most sheets comes first, jobs of one type stay together, larger
            // jobs first within it.
            var modelTotals = distributedJobs
                .GroupBy(job => string.IsNullOrWhiteSpace(job.ProductType) ? "Outro" : job.ProductType, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Sum(job => job.Sheets), StringComparer.OrdinalIgnoreCase);

            return distributedJobs
                .OrderByDescending(job => modelTotals[string.IsNullOrWhiteSpace(job.ProductType) ? "Outro" : job.ProductType])
                .ThenBy(job => job.ProductType, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(job => job.Sheets)
                .ThenBy(job => job.PdfPath, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static void RebalanceAfterStock(ProductionPlan plan, IEnumerable<string> printerNames)
        {
            if (plan == null)
            {
                throw new ArgumentNullException("plan");
            }

            var printers = (printerNames ?? new string[0])
                .Where(printer => !string.IsNullOrWhiteSpace(printer))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (printers.Count == 0)
            {
                throw new InvalidOperationException("Nenhuma impressora de produção está disponível.");
            }

            var loads = printers.ToDictionary(printer => printer, printer => 0, StringComparer.OrdinalIgnoreCase);
            // Loads start at zero and jobs are visited largest first, so earlier printer choices
            // are discarded; only the visiting order is sorted, plan.Jobs keeps its own order.
            foreach (var item in plan.Jobs.OrderByDescending(item => item.Sheets).ThenBy(item => item.PdfPath, StringComparer.CurrentCultureIgnoreCase))
            {
                if (item.RequestedCopies <= 0)
                {
                    // A missing requested count is rebuilt from copies plus stock, each negative
                    // part counted as 0.
                    item.RequestedCopies = Math.Max(0, item.Copies) + Math.Max(0, item.StockCopies);
                }
                if (item.Copies <= 0)
                {
                    // Jobs with no copies add no load; they keep a printer that is still listed,
                    // otherwise take the first one.
                    if (string.IsNullOrWhiteSpace(item.PrinterName) || !printers.Contains(item.PrinterName, StringComparer.OrdinalIgnoreCase))
                    {
                        item.PrinterName = printers[0];
                    }
                    continue;
                }

                var printer = printers
                    .OrderBy(candidate => loads[candidate])
                    .ThenBy(candidate => candidate, StringComparer.OrdinalIgnoreCase)
                    .First();
                item.PrinterName = printer;
                // Sheets use the job's current Copies, so the balance follows any copy changes
                // made since the plan was built.
                loads[printer] += item.Sheets;
            }
        }
    }
}
