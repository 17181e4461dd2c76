/*
 * Stores the application's settings, a list of selected printers and a list of stores with their
 * themes folders, as XML in the user's local application data folder. ConfigService.Load reads the
 * file, tries an older folder when it is missing, and falls back to a fresh AppConfig when reading
 * or parsing fails. Save writes through a temporary file. Both pass the data through
 * AppConfig.Normalize, so loaded and saved lists come out trimmed, de-duplicated and sorted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VeltaTra
{
    [Serializable]
    public class StoreConfig
    {
        public string Name { get; set; }
        public string ThemesFolder { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; the empty strings keep both
        /// properties non-null.
        /// </summary>
        public StoreConfig()
        {
            Name = string.Empty;
            ThemesFolder = string.Empty;
        }

        /// <summary>
        /// Null becomes empty and whitespace is trimmed, so " Loja " is stored as "Loja".
        /// </summary>
        public StoreConfig(string name, string themesFolder)
        {
            Name = (name ?? string.Empty).Trim();
            ThemesFolder = (themesFolder ?? string.Empty).Trim();
        }
    }

    [Serializable]
    public class AppConfig
    {
        public int Version { get; set; }
        public List<string> SelectedPrinters { get; set; }
        public List<StoreConfig> Stores { get; set; }

        public AppConfig()
        {
            Version = 1;
            SelectedPrinters = new List<string>();
            Stores = new List<StoreConfig>();
        }

        public void Normalize()
        {
            // Drops blank entries, trims, removes case-insensitive duplicates and sorts, so ["HP",
            // " hp ", ""] becomes ["HP"].
            SelectedPrinters = SelectedPrinters
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Keys are trimmed names compared case-insensitively, so a later store overwrites an
            // earlier one with the same name; "Loja" followed by " loja " keeps only the second,
            // with its folder.
            var normalized = new Dictionary<string, StoreConfig>(StringComparer.OrdinalIgnoreCase);
            foreach (var store in Stores ?? new List<StoreConfig>())
            {
                if (store == null || string.IsNullOrWhiteSpace(store.Name))
                {
                    continue;
                }

                // Each store is rebuilt through the trimming constructor, so stored names and
                // folders carry no surrounding whitespace.
                normalized[store.Name.Trim()] = new StoreConfig(store.Name, store.ThemesFolder);
            }

            Stores = normalized.Values
                .OrderBy(store => store.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    public sealed class ConfigService
    {
        public string ConfigPath { get; private set; }

        public ConfigService()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LotePrintIntegracaoTeste");
            ConfigPath = Path.Combine(root, "config.xml");
        }

        public AppConfig Load()
        {
            if (!File.Exists(ConfigPath))
            {
                // The older location is read only when the current file is absent; its contents
                // reach the new path only on the next Save.
                var legacyPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VeltaTra",
                    "config.xml");
                if (File.Exists(legacyPath))
                {
                    try
                    {
                        using (var stream = File.OpenRead(legacyPath))
                        {
                            var legacy = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(stream);
                            legacy.Normalize();
                            return legacy;
                        }
                    }
                    catch
                    {
                    }
                }
                // An unreadable older file also ends here, with defaults.
                return new AppConfig();
            }

            try
            {
                var serializer = new XmlSerializer(typeof(AppConfig));
                using (var stream = File.OpenRead(ConfigPath))
                {
                    var config = serializer.Deserialize(stream) as AppConfig;
                    // The `as` cast can yield null, which is treated like a missing file.
                    if (config == null)
                    {
                        return new AppConfig();
                    }

                    config.Normalize();
                    return config;
                }
            }
            catch
            {
                // Any read or parse error returns defaults, which the next Save writes over the
                // bad file.
                return new AppConfig();
            }
        }

        public void Save(AppConfig config)
        {
            // Normalize changes the caller's object in place.
            config.Normalize();

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));

            var tempPath = ConfigPath + ".tmp";
            var serializer = new XmlSerializer(typeof(AppConfig));

            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(stream, config);
                // Flushing to disk before the swap means the real file is only replaced by fully
                // written data.
                stream.Flush(true);
            }

            if (File.Exists(ConfigPath))
            {
                // The previous file is kept as a .bak copy; the true argument ignores errors
                // merging file metadata.
                File.Replace(tempPath, ConfigPath, ConfigPath + ".bak", true);
            }
            else
            {
                File.Move(tempPath, ConfigPath);
            }
        }
    }
}
