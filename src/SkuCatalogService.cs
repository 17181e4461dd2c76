/*
 * Maps a store's order SKUs to theme PDF files. It keeps the mappings in an XML catalog guarded by
 * one process-wide lock, and proposes or auto-links PDFs for unmapped items by scoring file names
 * against the SKU and announcement text. SkuAutoMatcher.Build is the entry point: for each order
 * item it looks up a saved mapping through SkuCatalogService.Find, or detects personalized items,
 * or ranks PDFs found under the store's ThemesFolder. When exactly one candidate passes the
 * identity and product-type checks, Build saves that mapping straight back to the catalog. Paths
 * are stored relative to ThemesFolder by MakeRelativePath and turned back into full paths by
 * ResolvePdfPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace VeltaTra
{
    public sealed class SkuCatalogService
    {
        /// <summary>
        /// The lock is static, so every instance in the process shares it, even instances that
        /// point at different catalog files.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// The default catalog path is the same one Load computes when deciding whether to fall
        /// back to older catalog locations.
        /// </summary>
        public SkuCatalogService()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotePrintIntegracaoTeste", "sku-catalog.xml"))
        {
        }

        public SkuCatalogService(string catalogPath)
        {
            CatalogPath = catalogPath;
        }

        public string CatalogPath { get; private set; }

        public StoreSkuMapping Find(string storeName, string sku)
        {
            // Load reads and deserializes the file on every call, so each lookup sees the current
            // file contents rather than a cached copy.
            lock (Sync)
            {
                return Load().Mappings.FirstOrDefault(mapping =>
                    string.Equals(mapping.StoreName, storeName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(mapping.Sku, sku, StringComparison.OrdinalIgnoreCase));
            }
        }

        public List<StoreSkuMapping> ReadAll()
        {
            lock (Sync)
            {
                return Load().Mappings.ToList();
            }
        }

        public void Save(StoreSkuMapping mapping)
        {
            // StoreName and Sku form the key of a mapping, so a blank value in either is rejected
            // before the file is touched.
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.StoreName) || string.IsNullOrWhiteSpace(mapping.Sku))
            {
                throw new ArgumentException("Loja e SKU sao obrigatorios para salvar o vinculo.");
            }

            lock (Sync)
            {
                // Load runs inside the same lock as the write, and it throws on an unreadable
                // file, so a corrupt catalog is never overwritten by this method.
                var catalog = Load();
                // Every entry with the same store and SKU, compared case-insensitively, is
                // removed, including duplicates. The new mapping then replaces them rather than
                // sitting beside them.
                catalog.Mappings.RemoveAll(existing =>
                    string.Equals(existing.StoreName, mapping.StoreName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.Sku, mapping.Sku, StringComparison.OrdinalIgnoreCase));
                // This sets the timestamp on the caller's object, so the caller sees the change as
                // well.
                mapping.UpdatedAt = DateTime.Now;
                catalog.Mappings.Add(mapping);
                SaveCatalog(catalog);
            }
        }

        public static string ResolvePdfPath(StoreConfig store, StoreSkuMapping mapping)
        {
            // An empty result makes File.Exists false in Build, which leads to the "Arquivo nao
            // encontrado" status.
            if (store == null || mapping == null || string.IsNullOrWhiteSpace(mapping.RelativePdfPath))
            {
                return string.Empty;
            }

            // A rooted path is returned unchanged. This covers mappings whose file lay outside the
            // themes folder, because MakeRelativePath keeps such paths absolute.
            return Path.IsPathRooted(mapping.RelativePdfPath)
                ? mapping.RelativePdfPath
                : Path.GetFullPath(Path.Combine(store.ThemesFolder, mapping.RelativePdfPath));
        }

        public static string MakeRelativePath(string root, string file)
        {
            // The trailing separator stops a sibling folder from passing as inside the root. For
            // root C:\Temas, the file C:\Temas2\a.pdf does not start with C:\Temas\ and so stays
            // absolute, while C:\Temas\x\a.pdf becomes x\a.pdf.
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fileFull = Path.GetFullPath(file);
            return fileFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                ? fileFull.Substring(rootFull.Length)
                : fileFull;
        }

        private SkuCatalog Load()
        {
            var effectivePath = CatalogPath;
            // A missing file is not an error. The result is an empty catalog, or, for the default
            // path only, the first older catalog that exists.
            if (!File.Exists(CatalogPath))
            {
                var localApplication = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var sharedPath = Path.Combine(localApplication, "LotePrintIntegracaoTeste", "sku-catalog.xml");
                // Fallback applies only when CatalogPath resolves to the default shared location.
                // A custom path with no file simply starts empty.
                if (!string.Equals(Path.GetFullPath(CatalogPath), sharedPath, StringComparison.OrdinalIgnoreCase))
                {
                    return new SkuCatalog();
                }

                var legacyPaths = new[]
                {
                    Path.Combine(localApplication, "LotePrintPersonalizado", "sku-catalog.xml"),
                    Path.Combine(localApplication, "VeltaTra", "sku-catalog.xml")
                };
                // A catalog found here is read, but SaveCatalog still writes to CatalogPath, so
                // the first save copies its contents to the new location.
                effectivePath = legacyPaths.FirstOrDefault(File.Exists);
                if (effectivePath == null) return new SkuCatalog();
            }

            try
            {
                var serializer = new XmlSerializer(typeof(SkuCatalog));
                using (var stream = File.OpenRead(effectivePath))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return serializer.Deserialize(reader) as SkuCatalog ?? new SkuCatalog();
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure comes out as InvalidDataException, which reaches
                // callers of Find, ReadAll, Save and Build.
                throw new InvalidDataException("O catalogo de SKUs nao pode ser lido.", ex);
            }
        }

        private void SaveCatalog(SkuCatalog catalog)
        {
            // The XML is first written to a .tmp file beside the catalog and flushed to disk. The
            // real file is only switched over after that write completes.
            Directory.CreateDirectory(Path.GetDirectoryName(CatalogPath));
            var temp = CatalogPath + ".tmp";
            var serializer = new XmlSerializer(typeof(SkuCatalog));
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(stream, catalog);
                stream.Flush(true);
            }
            if (File.Exists(CatalogPath))
            {
                // File.Replace swaps in the new content and keeps the previous version as a .bak
                // file. File.Replace needs an existing target, hence the Move branch for the first
                // save.
                File.Replace(temp, CatalogPath, CatalogPath + ".bak", true);
            }
            else
            {
                File.Move(temp, CatalogPath);
            }
        }
    }

    public sealed class SkuReviewItem
    {
        /// <summary>
        /// Build sets Status on each of its paths, so these defaults apply only to items built
        /// elsewhere.
        /// </summary>
        public SkuReviewItem()
        {
            Candidates = new List<string>();
            SuggestedPdf = string.Empty;
            Status = "Nao configurado";
        }

        public UpSellerItem OrderItem { get; set; }
        public StoreSkuMapping Mapping { get; set; }
        public List<string> Candidates { get; set; }
        public string SuggestedPdf { get; set; }
        public string Status { get; set; }
        public bool PdfNameMismatch { get; set; }
    }

    public static class SkuAutoMatcher
    {
        private sealed class CandidateScore
        {
            public string Path { get; set; }
            public int Score { get; set; }
        }

        /// <summary>
        /// Generic packaging and party words that would otherwise make unrelated files look
        /// similar. Tokens drops them, and IdentityTokens drops them along with its own list.
        /// </summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>(
            new[] { "unidade", "unidades", "kit", "caixa", "caixinha", "festa", "infantil", "lembrancinha", "personalizada", "personalizado", "nome", "idade" },
            StringComparer.OrdinalIgnoreCase);

        public static List<SkuReviewItem> Build(UpSellerSummary summary, StoreConfig store, SkuCatalogService catalog)
        {
            var files = GetPdfFiles(store == null ? string.Empty : store.ThemesFolder);
            var result = new List<SkuReviewItem>();

            // The catalog file is read once per item through Find. When Save runs in the auto-link
            // branch, later items in the same loop see the new mapping.
            foreach (var item in summary.Items)
            {
                var review = new SkuReviewItem { OrderItem = item };
                var mapping = catalog.Find(store == null ? string.Empty : store.Name, item.Sku);
                if (mapping != null)
                {
                    review.Mapping = mapping;
                    if (mapping.IsPersonalized) review.Status = "Personalizado";
                    else if (mapping.IsIgnored) review.Status = "Ignorado";
                    else
                    {
                        var mappedPdf = SkuCatalogService.ResolvePdfPath(store, mapping);
                        review.SuggestedPdf = mappedPdf;
                        // A mismatch is reported only for an existing file whose mapping was not
                        // explicitly approved and whose name shares no theme token with the SKU or
                        // announcement.
                        review.PdfNameMismatch = File.Exists(mappedPdf) &&
                            !mapping.PdfNameMismatchApproved &&
                            !HasIdentityMatch(item, mappedPdf);
                        review.Status = !File.Exists(mappedPdf) ? "Arquivo nao encontrado" :
                            review.PdfNameMismatch ? "Possível vínculo incorreto" : "Configurado";
                    }
                }
                else if (LooksPersonalized(item))
                {
                    // This mapping is only proposed for confirmation and is not saved, unlike the
                    // unique auto-match below.
                    review.Mapping = NewMapping(store, item, true, false, string.Empty);
                    review.Status = "Personalizado - confirmar";
                }
                else
                {
                    // Only the eight best-scoring files are kept. FindUniqueSafeMatch also looks
                    // only among these eight.
                    review.Candidates = RankCandidates(item, files).Take(8).ToList();
                    if (review.Candidates.Count > 0)
                    {
                        review.SuggestedPdf = review.Candidates[0];
                        // The top-ranked file is flagged when its name shares no theme token with
                        // the item. This becomes the "Possível vínculo incorreto" status unless a
                        // unique match overrides it.
                        review.PdfNameMismatch = !HasIdentityMatch(item, review.SuggestedPdf);
                        var unique = FindUniqueSafeMatch(item, review.Candidates);
                        if (!string.IsNullOrWhiteSpace(unique))
                        {
                            var autoMapping = NewMapping(store, item, false, false, unique);
                            // Forces at least one unit per order, so a zero or negative value from
                            // the order becomes 1.
                            autoMapping.UnitsPerOrder = Math.Max(1, item.UnitsPerOrder);
                            catalog.Save(autoMapping);
                            review.Mapping = autoMapping;
                            review.SuggestedPdf = unique;
                            review.PdfNameMismatch = false;
                            review.Status = "Configurado";
                        }
                        else review.Status = review.PdfNameMismatch ? "Possível vínculo incorreto" : "Conferir sugestao";
                    }
                    else
                    {
                        review.Status = "PDF nao encontrado";
                    }
                }
                result.Add(review);
            }

            return result;
        }

        private static string FindUniqueSafeMatch(UpSellerItem item, IEnumerable<string> candidates)
        {
            var text = item == null ? string.Empty : (item.Sku ?? string.Empty) + " " + (item.Announcement ?? string.Empty);
            var productType = Normalize(DetectProductType(text));
            // Items whose type is "Outro" are never auto-linked, because any file could match
            // them.
            if (string.IsNullOrWhiteSpace(productType) || productType == "outro") return string.Empty;
            var sourceIdentity = IdentityTokens(text);
            if (sourceIdentity.Count == 0) return string.Empty;

            var matches = (candidates ?? Enumerable.Empty<string>()).Where(file =>
            {
                var normalized = Normalize(file);
                var fileIdentity = IdentityTokens(file);
                // A file must share at least one exact identity token, with no prefix matching
                // unlike HasIdentityMatch, and its normalized path must contain the product type.
                // For example, "maleta frozen" requires "frozen" and "maleta" somewhere in the
                // path.
                if (!sourceIdentity.Any(fileIdentity.Contains) || !normalized.Contains(productType)) return false;
                // Maleta files must also contain "corte".
                return productType != "maleta" || normalized.Contains("corte");
            }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // If two or more distinct paths qualify, none is chosen and the item is left for
            // manual review.
            return matches.Count == 1 ? matches[0] : string.Empty;
        }

        public static StoreSkuMapping NewMapping(StoreConfig store, UpSellerItem item, bool personalized, bool ignored, string pdfPath)
        {
            return new StoreSkuMapping
            {
                StoreName = store == null ? string.Empty : store.Name,
                Sku = item.Sku,
                ProductType = DetectProductType(item.Sku),
                UnitsPerOrder = item.UnitsPerOrder,
                RelativePdfPath = string.IsNullOrWhiteSpace(pdfPath) ? string.Empty : SkuCatalogService.MakeRelativePath(store.ThemesFolder, pdfPath),
                Route = personalized ? "Personalizados" : "Caixinhas",
                IsPersonalized = personalized,
                IsIgnored = ignored
            };
        }

        /// <summary>
        /// The first matching keyword wins, so order matters: "maleta cone" gives "Maleta".
        /// Returned values are display labels, and callers pass them through Normalize before
        /// comparing with file names.
        /// </summary>
        public static string DetectProductType(string sku)
        {
            var normalized = Normalize(sku);
            if (normalized.Contains("topo")) return "Topo de bolo";
            if (normalized.Contains("maleta")) return "Maleta";
            if (normalized.Contains("cachepot")) return "Cachepot";
            if (normalized.Contains("milk")) return "Milk";
            if (normalized.Contains("cone")) return "Cone";
            if (normalized.Contains("porta guardanapo") || normalized.Contains("portaguardanapo") || normalized.Contains("guardanapo")) return "Porta-guardanapo";
            if (normalized.Contains("piramide")) return "Pirâmide";
            if (normalized.Contains("caixa bala") || normalized.Contains("caixabala")) return "Caixa bala";
            if (normalized.Contains("tubete")) return "Tubete";
            if (normalized.Contains("cofre")) return "Cofre";
            if (normalized.Contains("sacolinha") || normalized.Contains("sacola")) return "Sacolinha";
            return "Outro";
        }

        private static bool LooksPersonalized(UpSellerItem item)
        {
            // SKU and announcement are joined with a space so a keyword can be found in either
            // one.
            var normalized = Normalize((item.Sku ?? string.Empty) + " " + (item.Announcement ?? string.Empty));
            return normalized.Contains("topo") || normalized.Contains("topper") || normalized.Contains("nome idade");
        }

        public static List<string> GetPdfFiles(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return new List<string>();
            try
            {
                // Searches all subfolders. Names containing the listed helper phrases are dropped,
                // and any enumeration error yields an empty list instead of an exception.
                return Directory.EnumerateFiles(root, "*.pdf", SearchOption.AllDirectories)
                    .Where(path =>
                    {
                        var name = Normalize(Path.GetFileNameWithoutExtension(path));
                        return !name.Contains("marca de registro") && !name.Contains("molde limpo") && !name.Contains("exemplo como");
                    })
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        public static List<string> SearchPdfFiles(IEnumerable<string> files, string query)
        {
            // Unlike Tokens, this keeps one-character and numeric tokens. Each one must appear as
            // a substring of the normalized full path, folders included, so "fro 10" matches
            // ".../Frozen/caixa 10.pdf".
            var tokens = Regex.Split(Normalize(query), "[^a-z0-9]+").Where(token => token.Length > 0).ToArray();
            if (tokens.Length == 0) return new List<string>();
            return (files ?? Enumerable.Empty<string>())
                .Where(file =>
                {
                    var normalized = Normalize(file);
                    return tokens.All(token => normalized.Contains(token));
                })
                .OrderBy(file => Path.GetFileName(file), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(file => file, StringComparer.CurrentCultureIgnoreCase)
                .Take(200)
                .ToList();
        }

        public static bool HasIdentityMatch(UpSellerItem item, string pdfPath)
        {
            // The method returns true when there is nothing to compare: no item, no path, or no
            // identity tokens in the item. In those cases no mismatch is reported.
            if (item == null || string.IsNullOrWhiteSpace(pdfPath)) return true;
            var sourceTokens = IdentityTokens((item.Sku ?? string.Empty) + " " + (item.Announcement ?? string.Empty));
            if (sourceTokens.Count == 0) return true;
            var fileTokens = IdentityTokens(pdfPath);
            return sourceTokens.Any(source => fileTokens.Any(file =>
                string.Equals(source, file, StringComparison.OrdinalIgnoreCase) ||
                (source.Length >= 5 && file.Length >= 5 && (source.StartsWith(file, StringComparison.OrdinalIgnoreCase) || file.StartsWith(source, StringComparison.OrdinalIgnoreCase)))));
        }

        private static IEnumerable<string> RankCandidates(UpSellerItem item, List<string> files)
        {
            var text = item == null ? string.Empty : (item.Sku ?? string.Empty) + " " + (item.Announcement ?? string.Empty);
            var skuTokens = Tokens(Normalize(text));
            var productType = Normalize(DetectProductType(text));
            return files.Select(file =>
            {
                var normalized = Normalize(file);
                var fileTokens = Tokens(normalized);
                var overlap = skuTokens.Count(token => fileTokens.Contains(token));
                // Worked scores: one shared token plus the product type gives 12+28=40. A maleta
                // file containing "corte" gives 28+24+4=56 before any token overlap. With no
                // product-type hit, three shared tokens (36) are needed to reach the threshold.
                var score = overlap * 12;
                if (!string.IsNullOrWhiteSpace(productType) && normalized.Contains(productType)) score += 28;
                if (productType == "maleta" && normalized.Contains("corte")) score += 24;
                if (normalized.Contains("corte")) score += 4;
                return new CandidateScore { Path = file, Score = score };
            })
            .Where(candidate => candidate.Score >= 28)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Path.Length)
            .Select(candidate => candidate.Path);
        }

        private static HashSet<string> Tokens(string value)
        {
            // Expects already normalized input, since the split pattern only keeps lowercase ASCII
            // letters and digits. Tokens shorter than two characters, stop words and pure numbers
            // are dropped.
            return new HashSet<string>(Regex.Split(value, "[^a-z0-9]+").Where(token =>
                token.Length >= 2 && !StopWords.Contains(token) && !Regex.IsMatch(token, @"^\d+$")), StringComparer.OrdinalIgnoreCase);
        }

        private static HashSet<string> IdentityTokens(string value)
        {
            // Product-type, color and generic words are added to the stop words. What remains is
            // meant to identify the theme: "Maleta Frozen Azul 10 un" leaves only "frozen".
            var excluded = new HashSet<string>(StopWords, StringComparer.OrdinalIgnoreCase);
            foreach (var term in new[]
            {
                "maleta", "cachepot", "milk", "cone", "porta", "guardanapo", "piramide", "bala", "tubete", "cofre", "sacolinha", "sacola",
                "corte", "pdf", "arquivo", "tema", "modelo", "aniversario", "decoracao", "azul", "rosa", "verde", "amarelo", "amarela",
                "branco", "branca", "preto", "preta", "vermelho", "vermelha", "laranja", "lilas", "colorido", "colorida"
            })
                excluded.Add(term);
            return new HashSet<string>(Regex.Split(Normalize(value), "[^a-z0-9]+").Where(token =>
                token.Length >= 3 && !excluded.Contains(token) && !Regex.IsMatch(token, @"^\d+$")), StringComparer.OrdinalIgnoreCase);
        }

        private static string Normalize(string value)
        {
            // Decomposing to FormD separates accents into non-spacing marks, which are then
            // dropped, so "Pirâmide" becomes "piramide" before being recomposed.
            var normalized = (value ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in normalized)
            {
                if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
