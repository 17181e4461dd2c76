/*
 * Launches the separate label organizer executable and exchanges data with it through files.
 * StartInternal validates inputs, finds the executable and picks a unique handoff JSON path. It
 * then starts the process with all values passed as quoted command-line options and returns that
 * path with the process. ReadHandoff later parses the JSON at such a path and rejects it unless
 * its version is 1 and the production file it names exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace VeltaTra
{
    /// <summary>
    /// Ties a started organizer process to the handoff path that was passed to it.
    /// </summary>
    public sealed class LabelOrganizerSession
    {
        public string HandoffPath { get; set; }
        public Process Process { get; set; }
    }

    /// <summary>
    /// The lower-case property names are the JSON keys as ReadHandoff reads them.
    /// </summary>
    public sealed class LabelOrganizerHandoff
    {
        public int version { get; set; }
        public string productionJsonPath { get; set; }
        public string organizedPdfPath { get; set; }
        public string storeName { get; set; }
        public string completedAt { get; set; }
    }

    /// <summary>Small file handoff to the separate Organizador de Etiquetas process.</summary>
    public static class LabelOrganizerBridge
    {
        /// <summary>
        /// Candidates are checked in order, so a copy under "components" wins over the two in the
        /// base folder; an empty string, not null, means none was found.
        /// </summary>
        public static string FindExecutable()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDir, "components", "LotePrint.OrganizadorEtiquetas.exe"),
                Path.Combine(baseDir, "Organizador-de-Etiquetas-1.7.0.exe"),
                Path.Combine(baseDir, "LotePrint.OrganizadorEtiquetas.exe")
            };
            foreach (var candidate in candidates)
                if (File.Exists(candidate)) return candidate;
            return string.Empty;
        }

        /// <summary>
        /// Plain start with no production file or focus code, so neither optional option is added
        /// to the command line.
        /// </summary>
        public static LabelOrganizerSession Start(string sourcePdfPath, string storeName)
        {
            return StartInternal(sourcePdfPath, storeName, string.Empty, string.Empty);
        }

        /// <summary>
        /// Both extra inputs are checked here because StartInternal treats empty values as "omit
        /// the option" rather than as errors.
        /// </summary>
        public static LabelOrganizerSession StartCorrection(string sourcePdfPath, string storeName, string productionJsonPath, string upsellerId)
        {
            if (string.IsNullOrWhiteSpace(productionJsonPath) || !File.Exists(productionJsonPath))
                throw new FileNotFoundException("O producao.json atual não foi encontrado.", productionJsonPath);
            if (string.IsNullOrWhiteSpace(upsellerId))
                throw new InvalidDataException("A etiqueta divergente não possui código UP.");
            return StartInternal(sourcePdfPath, storeName, productionJsonPath, upsellerId);
        }

        private static LabelOrganizerSession StartInternal(string sourcePdfPath, string storeName, string productionJsonPath, string upsellerId)
        {
            if (string.IsNullOrWhiteSpace(sourcePdfPath) || !File.Exists(sourcePdfPath))
                throw new FileNotFoundException("O PDF original das etiquetas não foi encontrado.", sourcePdfPath);
            var executable = FindExecutable();
            if (string.IsNullOrWhiteSpace(executable))
                throw new FileNotFoundException("O módulo Organizador de Etiquetas não foi encontrado na pasta do LotePrint.");

            // Only the directory is created here; the handoff file itself is not written in this
            // class. The "N" GUID format gives 32 hex digits without dashes, so each session gets
            // its own file name.
            string handoffDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotePrintIntegracaoTeste", "handoff");
            Directory.CreateDirectory(handoffDir);
            string handoffPath = Path.Combine(handoffDir, "etiquetas-" + Guid.NewGuid().ToString("N") + ".json");
            // Paths are made absolute because the child runs with the executable's folder as
            // working directory. Production and focus options are appended only when given; a null
            // store name is sent as an empty quoted value.
            var info = new ProcessStartInfo {
                FileName = executable,
                Arguments = "--loteprint-handoff=" + Quote(handoffPath)
                    + " --loteprint-source=" + Quote(Path.GetFullPath(sourcePdfPath))
                    + " --loteprint-store=" + Quote(storeName ?? string.Empty)
                    + (string.IsNullOrWhiteSpace(productionJsonPath) ? string.Empty : " --loteprint-production=" + Quote(Path.GetFullPath(productionJsonPath)))
                    + (string.IsNullOrWhiteSpace(upsellerId) ? string.Empty : " --loteprint-focus-up=" + Quote(upsellerId)),
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executable)
            };
            var process = Process.Start(info);
            // Process.Start can return null when no new process is started, and that case becomes
            // an error.
            if (process == null) throw new InvalidOperationException("O Organizador de Etiquetas não pôde ser iniciado.");
            return new LabelOrganizerSession { HandoffPath = handoffPath, Process = process };
        }

        public static LabelOrganizerHandoff ReadHandoff(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("O retorno do Organizador não foi encontrado.", path);
            // Caps the accepted JSON at 1,048,576 characters.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            var handoff = serializer.Deserialize<LabelOrganizerHandoff>(File.ReadAllText(path, Encoding.UTF8));
            // Only version 1 is accepted, and the production path must be present and point to an
            // existing file before the handoff is returned.
            if (handoff == null || handoff.version != 1 || string.IsNullOrWhiteSpace(handoff.productionJsonPath))
                throw new InvalidDataException("O retorno do Organizador é inválido.");
            if (!File.Exists(handoff.productionJsonPath))
                throw new FileNotFoundException("O producao.json informado pelo Organizador não foi encontrado.", handoff.productionJsonPath);
            return handoff;
        }

        /// <summary>
        /// Strips every double quote and wraps the result in quotes, so a value cannot end its
        /// argument early; for example a"b becomes "ab" and null becomes "".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
    }
}
