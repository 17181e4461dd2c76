/*
 * Appends one audit row per manual release of a separation comparison to a semicolon-separated CSV
 * in the user's local application data folder. Save writes the header only when it creates the
 * file, and every write made by this process goes through a single lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace VeltaTra
{
    public static class SeparationManualApprovalService
    {
        /// <summary>
        /// Serializes appends so that two threads cannot both find the file missing and write the
        /// header twice.
        /// </summary>
        private static readonly object Sync = new object();

        public static void Save(string storeName, SeparationComparisonEntry entry, string previewPdfPath)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotePrintIntegracaoTeste", "auditoria");
            string path = Path.Combine(folder, "liberacoes-manuais.csv");
            lock (Sync)
            {
                Directory.CreateDirectory(folder);
                bool writeHeader = !File.Exists(path);
                // Opens the file in append mode, encoded as UTF-8 with a byte order mark.
                using (StreamWriter writer = new StreamWriter(path, true, new UTF8Encoding(true)))
                {
                    if (writeHeader) writer.WriteLine("Data;Loja;Codigo UP;Pedido;Pagina;Etiqueta;Lista;Divergencia;PDF");
                    writer.WriteLine(string.Join(";", new[]
                    {
                        Csv(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), Csv(storeName), Csv(entry.UpsellerId), Csv(entry.OrderId),
                        entry.LabelPage.ToString(CultureInfo.InvariantCulture), Csv(entry.LabelSummary), Csv(entry.SeparationSummary), Csv(entry.Details), Csv(previewPdfPath)
                    }));
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Quotes the field, doubles any inner quotes and turns line breaks into spaces, so each
        /// release stays on one CSV line.
        /// </summary>
        private static string Csv(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\""; }
    }
}
