/*
 * Loads the font files bundled in the application's fontes folder and resolves family names to
 * System.Drawing or WPF font families. A name that belongs to a bundled file uses that file; any
 * other name falls back to the installed system font. The static constructor scans the folder
 * once, mapping each family name to its file and adding each file to a shared collection.
 * StudioFontPreviewConverter lets WPF bindings render each name in its own font.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace VeltaTra
{
    internal sealed class StudioFontPreviewConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type target, object parameter, System.Globalization.CultureInfo culture) { return StudioFonts.WpfFont(System.Convert.ToString(value)); }
        public object ConvertBack(object value, Type target, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
    }

    internal static class StudioFonts
    {
        public sealed class ThemeEntry { public string family { get; set; } }
        /// <summary>
        /// Shared for the process; families built from it in DrawingFont depend on it staying
        /// alive.
        /// </summary>
        private static readonly System.Drawing.Text.PrivateFontCollection Collection = new System.Drawing.Text.PrivateFontCollection();
        private static readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static StudioFonts()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fontes");
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetExtension(f).Equals(".ttf", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(f).Equals(".otf", StringComparison.OrdinalIgnoreCase)))
            {
                // A separate probe reads the family names of one file at a time, so each name maps
                // to its own file; if two files share a name, the later one wins.
                using (var probe = new System.Drawing.Text.PrivateFontCollection())
                {
                    probe.AddFontFile(file);
                    foreach (System.Drawing.FontFamily family in probe.Families) Files[family.Name] = file;
                }
                Collection.AddFontFile(file);
            }
        }

        /// <summary>
        /// Bundled names are sorted, and then two system fonts are appended after them.
        /// </summary>
        internal static IEnumerable<string> Names { get { return Files.Keys.OrderBy(name => name).Concat(new[] { "Arial Black", "Comic Sans MS" }); } }
        internal static IEnumerable<string> ThemeNames
        {
            get
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fontes", "fontes-novas.json");
                if (!File.Exists(path)) return new string[0];
                var entries = new JavaScriptSerializer().Deserialize<List<ThemeEntry>>(File.ReadAllText(path));
                // Keeps only listed families that have a bundled file.
                return entries.Select(e => e.family).Where(n => Files.ContainsKey(n)).OrderBy(n => n).ToArray();
            }
        }
        internal static System.Drawing.FontFamily DrawingFont(string name)
        {
            return Files.ContainsKey(name) ? new System.Drawing.FontFamily(name, Collection) : new System.Drawing.FontFamily(name);
        }
        internal static System.Windows.Media.FontFamily WpfFont(string name)
        {
            string file;
            // The folder URI combined with "./#name" tells WPF to take that family from the font
            // files in the bundled file's directory.
            return Files.TryGetValue(name, out file)
                ? new System.Windows.Media.FontFamily(new Uri(Path.GetDirectoryName(file) + Path.DirectorySeparatorChar), "./#" + name)
                : new System.Windows.Media.FontFamily(name);
        }
    }
}
