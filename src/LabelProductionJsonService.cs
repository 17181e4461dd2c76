/*
 * Turns a production JSON, either pulled from a PDF attachment or read from disk, into a validated
 * LabelProductionImport. ExtractEmbeddedProductionJson finds the attachment with the fixed name
 * through PdfiumNative and writes its bytes to a temp folder named after the PDF's SHA-256,
 * returning that path for Read. Read deserializes the JSON, runs Validate, checks the source PDF
 * hash when that PDF sits beside the JSON, and builds an UpSellerSummary from the declared totals.
 * Rejections surface as InvalidDataException, or FileNotFoundException for a missing path,
 * carrying a user-facing message. Model, theme and store names are compared through Normalize, so
 * accents, spacing, punctuation and case never distinguish them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace VeltaTra
{
    public static class LabelProductionJsonService
    {
        /// <summary>
        /// Matched case-insensitively against each attachment's name; the first match wins.
        /// </summary>
        private const string EmbeddedProductionFileName = "loteprint-producao.json";
        /// <summary>
        /// 64 MiB cap applied to the attachment size reported by PDFium, to the bytes read, and as
        /// the serializer's MaxJsonLength in Read.
        /// </summary>
        private const int MaximumEmbeddedJsonBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Case-sensitive: only 64 lowercase hex characters pass, the same form this class produces
        /// from BitConverter output, so an uppercase hash in the JSON fails validation.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("^[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns null for a blank or missing path or when no attachment carries the expected
        /// name; throws when the PDF cannot be opened or the matching attachment is empty or over
        /// the cap.
        /// </summary>
        public static string ExtractEmbeddedProductionJson(string pdfPath)
        {
            if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            {
                return null;
            }

            PdfiumNative.EnsureLoaded();
            IntPtr document = PdfiumNative.LoadDocument(pdfPath);
            if (document == IntPtr.Zero)
            {
                throw new InvalidDataException("O PDF organizado não pôde ser aberto.");
            }

            // The finally block closes the native document on every exit, including the early
            // return and each throw inside the loop.
            try
            {
                int attachmentCount = PdfiumNative.FPDFDoc_GetAttachmentCount(document);
                for (int index = 0; index < attachmentCount; index++)
                {
                    IntPtr attachment = PdfiumNative.FPDFDoc_GetAttachment(document, index);
                    if (attachment == IntPtr.Zero)
                    {
                        continue;
                    }

                    string name = ReadAttachmentName(attachment);
                    if (!string.Equals(name, EmbeddedProductionFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    byte[] bytes = ReadAttachmentBytes(attachment);
                    if (bytes == null || bytes.Length == 0)
                    {
                        throw new InvalidDataException("Os dados integrados do PDF estão vazios.");
                    }
                    if (bytes.Length > MaximumEmbeddedJsonBytes)
                    {
                        throw new InvalidDataException("Os dados integrados do PDF excedem o tamanho seguro permitido.");
                    }

                    // The hash covers the whole PDF file; BitConverter yields pairs like AB-CD, so
                    // hyphens are removed and the text lowercased.
                    string sourceHash;
                    using (SHA256 sha256 = SHA256.Create())
                    using (FileStream stream = File.OpenRead(pdfPath))
                    {
                        sourceHash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                    }

                    // One cache folder per PDF hash, so the same PDF always extracts to the same
                    // path and different PDFs never overwrite each other.
                    string cacheDirectory = Path.Combine(Path.GetTempPath(), "LotePrint", "embedded", sourceHash);
                    Directory.CreateDirectory(cacheDirectory);
                    string outputPath = Path.Combine(cacheDirectory, "producao.json");
                    string temporaryPath = outputPath + ".tmp";
                    // Bytes go to a .tmp file first; any previous output is deleted before the
                    // move because File.Move throws when the destination already exists.
                    File.WriteAllBytes(temporaryPath, bytes);
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }
                    File.Move(temporaryPath, outputPath);
                    return outputPath;
                }

                return null;
            }
            finally
            {
                PdfiumNative.FPDF_CloseDocument(document);
            }
        }

        /// <summary>
        /// Two-call pattern: the first call with no buffer reports the size in bytes, the second
        /// fills the buffer. A size of zero or over 32768 bytes gives an empty name, which never
        /// equals the expected name, so that attachment is skipped.
        /// </summary>
        private static string ReadAttachmentName(IntPtr attachment)
        {
            uint requiredBytes = PdfiumNative.FPDFAttachment_GetName(attachment, IntPtr.Zero, 0);
            if (requiredBytes == 0 || requiredBytes > 32768)
            {
                return string.Empty;
            }

            IntPtr buffer = Marshal.AllocHGlobal((int)requiredBytes);
            try
            {
                uint written = PdfiumNative.FPDFAttachment_GetName(attachment, buffer, requiredBytes);
                if (written == 0)
                {
                    return string.Empty;
                }

                byte[] bytes = new byte[written];
                Marshal.Copy(buffer, bytes, 0, bytes.Length);
                // The name arrives as UTF-16 little-endian with a terminating NUL, hence
                // Encoding.Unicode and trimming trailing NUL characters.
                return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Same two-call pattern as the name; a zero return or zero size yields null, which the
        /// caller reports as empty data. The size is checked before allocating, so an oversized
        /// attachment is rejected without reserving its buffer.
        /// </summary>
        private static byte[] ReadAttachmentBytes(IntPtr attachment)
        {
            uint requiredBytes;
            if (PdfiumNative.FPDFAttachment_GetFile(attachment, IntPtr.Zero, 0, out requiredBytes) == 0 || requiredBytes == 0)
            {
                return null;
            }
            if (requiredBytes > MaximumEmbeddedJsonBytes)
            {
                throw new InvalidDataException("Os dados integrados do PDF excedem o tamanho seguro permitido.");
            }

            // The cast to int cannot overflow because requiredBytes was just bounded by the 64 MiB
            // cap.
            IntPtr buffer = Marshal.AllocHGlobal((int)requiredBytes);
            try
            {
                uint written;
                if (PdfiumNative.FPDFAttachment_GetFile(attachment, buffer, requiredBytes, out written) == 0 || written == 0)
                {
                    return null;
                }
                byte[] bytes = new byte[written];
                Marshal.Copy(buffer, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Any read or parse failure is wrapped in one InvalidDataException. Validate runs before
        /// the hash check and the summary because both rely on sourceFile and totals being present.
        /// </summary>
        public static LabelProductionImport Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("O arquivo producao.json não foi encontrado.", path);
            }

            LabelProductionFile data;
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = MaximumEmbeddedJsonBytes;
                serializer.RecursionLimit = 256;
                data = serializer.Deserialize<LabelProductionFile>(json);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("O arquivo não é um producao.json válido.", ex);
            }

            Validate(data);
            bool sourceHashVerified = VerifySourceHashWhenAvailable(path, data);
            UpSellerSummary summary = BuildSummary(data, path);

            return new LabelProductionImport
            {
                JsonPath = Path.GetFullPath(path),
                Data = data,
                Summary = summary,
                InformationalWarnings = (data.warnings ?? new List<LabelWarning>()).Count(IsInformationalWarning),
                SourceHashVerified = sourceHashVerified
            };
        }

        /// <summary>
        /// Example: "Loja São João" and "loja sao-joao" both normalize to "lojasaojoao" and match;
        /// null and blank both normalize to empty and so match each other.
        /// </summary>
        public static bool StoreNamesMatch(string selectedStore, string jsonStore)
        {
            return string.Equals(Normalize(selectedStore), Normalize(jsonStore), StringComparison.Ordinal);
        }

        /// <summary>
        /// Clean collapses whitespace but keeps case and accents; model "Caneca  Azul" with theme "
        /// Dino " gives "ETIQUETA | Caneca Azul | Dino".
        /// </summary>
        public static string SyntheticSku(string model, string theme)
        {
            return string.Format(CultureInfo.InvariantCulture, "ETIQUETA | {0} | {1}", Clean(model), Clean(theme));
        }

        /// <summary>
        /// Checks run in a fixed order: header fields, presence of orders and totals, each order
        /// and item, declared totals against summed items, then blocking warnings. The first
        /// failure throws, so later problems are not reported.
        /// </summary>
        private static void Validate(LabelProductionFile data)
        {
            if (data == null)
            {
                throw new InvalidDataException("O JSON está vazio.");
            }
            // Only version 1 is accepted; any other number, including a missing one read as 0, is
            // rejected.
            if (data.version != 1)
            {
                throw new InvalidDataException("Versão do producao.json não suportada. Era esperada a versão 1.");
            }
            if (string.IsNullOrWhiteSpace(data.storeName))
            {
                throw new InvalidDataException("O JSON não informa a loja.");
            }
            if (string.IsNullOrWhiteSpace(data.sourceFile))
            {
                throw new InvalidDataException("O JSON não informa o PDF de origem.");
            }
            if (string.IsNullOrWhiteSpace(data.sourceFileHash) || !Sha256Pattern.IsMatch(data.sourceFileHash))
            {
                throw new InvalidDataException("O código de segurança do PDF de origem é inválido.");
            }

            DateTime generatedAt;
            // Text must parse with the invariant culture; RoundtripKind keeps a Z or offset suffix
            // in ISO 8601 input instead of converting it.
            if (string.IsNullOrWhiteSpace(data.generatedAt)
                || !DateTime.TryParse(
                    data.generatedAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out generatedAt))
            {
                throw new InvalidDataException("A data de geração do JSON é inválida.");
            }

            if (data.orders == null || data.orders.Count == 0)
            {
                throw new InvalidDataException("O JSON não contém pedidos.");
            }
            if (data.totals == null || data.totals.Count == 0)
            {
                throw new InvalidDataException("O JSON não contém totais de produção.");
            }

            // Order ids and tracking codes must be unique after trimming, ignoring case; blank
            // tracking codes are allowed and not counted.
            HashSet<string> orderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> trackingCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> calculatedTotals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (LabelOrder order in data.orders)
            {
                if (order == null || string.IsNullOrWhiteSpace(order.orderId))
                {
                    throw new InvalidDataException("Existe um pedido sem identificação.");
                }
                if (!orderIds.Add(order.orderId.Trim()))
                {
                    throw new InvalidDataException("O pedido " + order.orderId + " aparece mais de uma vez.");
                }
                if (!string.IsNullOrWhiteSpace(order.trackingCode) && !trackingCodes.Add(order.trackingCode.Trim()))
                {
                    throw new InvalidDataException("O rastreio " + order.trackingCode + " aparece mais de uma vez.");
                }
                // Both page numbers are 1-based; zero or negative values reject the whole file.
                if (order.page < 1 || order.sourcePage < 1)
                {
                    throw new InvalidDataException("O pedido " + order.orderId + " possui página inválida.");
                }
                if (order.items == null || order.items.Count == 0)
                {
                    throw new InvalidDataException("O pedido " + order.orderId + " não contém produtos.");
                }

                foreach (LabelItem item in order.items)
                {
                    ValidateItem(order, item);
                    // ValidateItem has already thrown for a null or sub-1 totalUnits, so Value
                    // below always holds a number; sums are grouped by the normalized model and
                    // theme key.
                    string key = TotalKey(item.model, item.theme);
                    int current;
                    calculatedTotals.TryGetValue(key, out current);
                    calculatedTotals[key] = current + item.totalUnits.Value;
                }
            }

            Dictionary<string, int> declared = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (LabelTotal total in data.totals)
            {
                // Every declared total needs a model, a theme and at least one unit.
                if (total == null || string.IsNullOrWhiteSpace(total.model) || string.IsNullOrWhiteSpace(total.theme) || total.totalUnits < 1)
                {
                    throw new InvalidDataException("Existe um total de produção inválido.");
                }
                string key = TotalKey(total.model, total.theme);
                if (declared.ContainsKey(key))
                {
                    throw new InvalidDataException("O total de " + total.model + " / " + total.theme + " aparece repetido.");
                }
                declared[key] = total.totalUnits;
            }

            // Both maps must hold the same keys with equal values. Example: orders giving Dino
            // mugs 2 + 3 = 5 pass only if the declared total is 5; a declared 4, a missing key, or
            // an extra declared key with no orders blocks the import.
            if (calculatedTotals.Count != declared.Count || calculatedTotals.Any(pair =>
            {
                int declaredValue;
                return !declared.TryGetValue(pair.Key, out declaredValue) || declaredValue != pair.Value;
            }))
            {
                throw new InvalidDataException("Os totais do JSON não conferem com a soma dos pedidos. A importação foi bloqueada.");
            }

            // Any warning except the informational code blocks the import, including null entries;
            // the message lists at most five.
            List<LabelWarning> blockingWarnings = (data.warnings ?? new List<LabelWarning>())
                .Where(warning => !IsInformationalWarning(warning))
                .ToList();
            if (blockingWarnings.Count > 0)
            {
                // Each line uses the warning's message, then its code, then a fixed fallback text.
                string examples = string.Join("\n", blockingWarnings.Take(5).Select(warning => "• " + (warning == null ? "Aviso sem descrição" : warning.message ?? warning.code ?? "Aviso sem descrição")));
                throw new InvalidDataException("O Organizador marcou pendências que precisam ser corrigidas antes da impressão:\n\n" + examples);
            }
        }

        /// <summary>
        /// Item rules: model and theme present, totalUnits at least 1, confidence "confirmed" or
        /// "manual" after trimming and lowercasing, and a non-blank rawSource; anything else, such
        /// as a blank confidence, throws naming the order.
        /// </summary>
        private static void ValidateItem(LabelOrder order, LabelItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.model) || string.IsNullOrWhiteSpace(item.theme))
            {
                throw new InvalidDataException("O pedido " + order.orderId + " possui produto sem modelo ou tema.");
            }
            if (!item.totalUnits.HasValue || item.totalUnits.Value < 1)
            {
                throw new InvalidDataException("O pedido " + order.orderId + " possui quantidade inválida.");
            }
            string confidence = (item.confidence ?? string.Empty).Trim().ToLowerInvariant();
            if (confidence != "confirmed" && confidence != "manual")
            {
                throw new InvalidDataException("O pedido " + order.orderId + " ainda requer conferência no Organizador de Etiquetas.");
            }
            if (string.IsNullOrWhiteSpace(item.rawSource))
            {
                throw new InvalidDataException("O pedido " + order.orderId + " não contém a origem usada na conferência.");
            }
        }

        /// <summary>
        /// One UpSellerItem per declared total, sorted by model then theme with current-culture,
        /// case-insensitive order; quantities come from totals that Validate has already matched to
        /// the order sums.
        /// </summary>
        private static UpSellerSummary BuildSummary(LabelProductionFile data, string path)
        {
            UpSellerSummary summary = new UpSellerSummary();
            summary.SourceFile = Path.GetFullPath(path);

            foreach (LabelTotal total in data.totals
                .OrderBy(value => value.model, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(value => value.theme, StringComparer.CurrentCultureIgnoreCase))
            {
                summary.Items.Add(new UpSellerItem
                {
                    Page = 0,
                    Announcement = total.theme,
                    Variation = total.model + " - " + total.theme,
                    Sku = SyntheticSku(total.model, total.theme),
                    Quantity = total.totalUnits,
                    UnitsPerOrder = 1
                });
            }

            return summary;
        }

        /// <summary>
        /// Looks only in the JSON's own folder for a file with the source PDF's file name, dropping
        /// any folder part of sourceFile. Absent returns false without error; present with a
        /// different hash throws; a matching hash returns true.
        /// </summary>
        private static bool VerifySourceHashWhenAvailable(string jsonPath, LabelProductionFile data)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(jsonPath));
            string candidate = Path.Combine(folder, Path.GetFileName(data.sourceFile));
            if (!File.Exists(candidate))
            {
                return false;
            }

            string actualHash;
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(candidate))
            {
                actualHash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }

            if (!string.Equals(actualHash, data.sourceFileHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("O PDF original encontrado ao lado do JSON foi alterado ou não pertence a este lote. A importação foi bloqueada.");
            }

            return true;
        }

        /// <summary>
        /// Only the code ORDER_ID_FALLBACK_UPSELLER, trimmed and compared ignoring case, counts as
        /// informational; null warnings do not.
        /// </summary>
        private static bool IsInformationalWarning(LabelWarning warning)
        {
            return warning != null
                && string.Equals((warning.code ?? string.Empty).Trim(), "ORDER_ID_FALLBACK_UPSELLER", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "Caneca Azul" and "Dinossauro" give "canecaazul|dinossauro"; Normalize strips
        /// any '|' from either part, so the separator appears only once.
        /// </summary>
        private static string TotalKey(string model, string theme)
        {
            return Normalize(model) + "|" + Normalize(theme);
        }

        private static string Clean(string value)
        {
            // Null becomes empty, outer whitespace is trimmed and each inner run of whitespace
            // becomes one space.
            return Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ");
        }

        private static string Normalize(string value)
        {
            // FormD splits an accented letter into its base letter plus a NonSpacingMark; marks
            // are dropped and only letters and digits are kept, lowercased invariantly, so "Ação
            // 2" becomes "acao2".
            string text = Clean(value).Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder();
            foreach (char character in text)
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(character);
                if (category != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }
            return builder.ToString();
        }
    }
}
