using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace VeltaTra
{
    /// <summary>
    /// SKU rules of the lot personalization, kept as one JSON array. The lock is static, so every
    /// instance in the process shares it and Set's read-modify-write runs as one unit.
    /// </summary>
    internal sealed class PersonalizationRuleStore
    {
        private static readonly object Sync = new object();
        private readonly string _path;

        /// <summary>
        /// VELTATRA_RUNTIME, when set, keeps the rules of the demonstration apart from the real
        /// ones.
        /// </summary>
        internal PersonalizationRuleStore()
            : this(Path.Combine(Environment.GetEnvironmentVariable("VELTATRA_RUNTIME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotePrintIntegracaoTeste"), "vinculo-sku.json"))
        {
        }

        internal PersonalizationRuleStore(string path) { _path = path; }

        internal List<PersonalizationSkuRule> Read() { lock (Sync) return Load(); }

        internal void Set(string store, LotPersonalizationRow row, string route, string template)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Sku) || string.IsNullOrWhiteSpace(store)) throw new InvalidOperationException("Loja e SKU são obrigatórios para memorizar o tipo.");
            if (!PersonalizationClassifier.IsConfirmedRoute(route)) throw new InvalidOperationException("Confirme o tipo como Comum, Personalizado ou Ignorado antes de memorizar.");
            lock (Sync)
            {
                var rules = Load();
                var rule = rules.Find(r => PersonalizationClassifier.Matches(r, store, row));
                if (rule == null) { rule = new PersonalizationSkuRule { Store = store.Trim(), Marketplace = (row.Marketplace ?? "").Trim(), Sku = row.Sku.Trim() }; rules.Add(rule); }
                // A null template keeps the model already remembered; other routes carry none.
                rule.Template = route != "Personalizado" ? null : template ?? rule.Template;
                rule.Route = route;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) { var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(rules)); f.Write(bytes, 0, bytes.Length); f.Flush(true); }
                    if (File.Exists(_path)) File.Replace(temp, _path, _path + ".bak", true); else File.Move(temp, _path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }

        private List<PersonalizationSkuRule> Load()
        {
            if (!File.Exists(_path)) return new List<PersonalizationSkuRule>();
            try { return new JavaScriptSerializer().Deserialize<List<PersonalizationSkuRule>>(File.ReadAllText(_path, Encoding.UTF8)) ?? new List<PersonalizationSkuRule>(); }
            // An unreadable file is reported instead of read as empty, so Set cannot overwrite it.
            catch (Exception ex) { throw new InvalidDataException("O cadastro de tipos por SKU não pode ser lido.", ex); }
        }
    }
}
