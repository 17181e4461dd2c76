/*
 * Loads the embedded logo and returns a separate Bitmap copy, so the resource stream and decoded
 * image can be disposed; returns null when the resource is missing.
 */
using System.Drawing;
using System.Reflection;

namespace VeltaTra
{
    public static class BrandAssets
    {
        public static Image LoadLogo()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("LotePrint.logo.png"))
            {
                if (stream == null) return null;
                using (var original = Image.FromStream(stream))
                {
                    return new Bitmap(original);
                }
            }
        }
    }
}
