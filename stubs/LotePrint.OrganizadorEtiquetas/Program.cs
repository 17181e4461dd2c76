// Stand-in for the separate "Organizador de Etiquetas" program. It exists only so LotePrint's
// "Processar etiquetas" / "Corrigir esta etiqueta" handoff (LabelOrganizerBridge.cs) runs on this
// machine. It does not organize labels: it hands back an existing producao.json and exits.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace VeltaTra.Stubs
{
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 0 handoff written, 1 no producao.json, 2 missing arguments. Only exit code 0
        /// leaves a handoff file behind.
        /// </summary>
        private static int Main(string[] args)
        {
            string handoff = Argument(args, "handoff"), source = Argument(args, "source"), store = Argument(args, "store"), production = Argument(args, "production");
            if (handoff == null || source == null || store == null) {
                Console.Error.WriteLine("Uso: --loteprint-handoff=\"<retorno.json>\" --loteprint-source=\"<etiquetas.pdf>\" --loteprint-store=\"<loja>\" [--loteprint-production=\"<producao.json>\" --loteprint-focus-up=\"<UP>\"]");
                return 2;
            }
            // Correction mode (--loteprint-production) hands back that file; otherwise the
            // producao.json beside the source PDF. --loteprint-focus-up is accepted and ignored.
            string json = Path.GetFullPath(string.IsNullOrWhiteSpace(production) ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source)), "producao.json") : production);
            if (!File.Exists(json)) { Console.Error.WriteLine("O producao.json não foi encontrado: " + json); return 1; }
            string organized = Path.Combine(Path.GetDirectoryName(json), Path.GetFileNameWithoutExtension(source) + " - Organizadas.pdf");
            var data = new {
                version = 1, productionJsonPath = json, organizedPdfPath = File.Exists(organized) ? organized : string.Empty,
                storeName = store, completedAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
            };
            // LotePrint reads the handoff as soon as it exists, so it is written to a temporary
            // file in the same folder and then renamed into place.
            string target = Path.GetFullPath(handoff), temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(data), new UTF8Encoding(false));
            File.Move(temp, target);
            Console.WriteLine("Retorno gravado para o LotePrint: " + target);
            return 0;
        }

        /// <summary>
        /// Value of "--loteprint-&lt;name&gt;=value", or null when absent.
        /// </summary>
        private static string Argument(string[] args, string name)
        {
            string prefix = "--loteprint-" + name + "=";
            foreach (var arg in args)
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return arg.Substring(prefix.Length);
            return null;
        }
    }
}
