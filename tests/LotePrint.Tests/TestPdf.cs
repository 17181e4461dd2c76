/*
 * Builds a minimal PDF in memory from the collected pages and attachments, then writes it with a
 * cross-reference table and trailer. Object numbers are given out in creation order: the catalog
 * is 1 and the page tree 2, both reserved as placeholders and filled in once the page and file
 * objects have numbers. Text and Box always draw on the most recently added page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VeltaTra.Tests
{
    /// <summary>
    /// Writes small PDFs for the tests: pages of any size with Helvetica text lines and filled
    /// rectangles, and optional embedded files.
    /// </summary>
    internal sealed class TestPdf
    {
        /// <summary>
        /// Content collects raw content-stream operators appended by Text and Box.
        /// </summary>
        private sealed class Page { public double Width, Height; public int Rotate; public StringBuilder Content = new StringBuilder(); }
        private readonly List<Page> _pages = new List<Page>();
        private readonly List<KeyValuePair<string, byte[]>> _files = new List<KeyValuePair<string, byte[]>>();
        /// <summary>
        /// Matches the fonts' /WinAnsiEncoding, and every dictionary and stream byte goes through
        /// it.
        /// </summary>
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        /// <summary>
        /// Defaults are A4 portrait in points; rotate goes straight into /Rotate.
        /// </summary>
        internal TestPdf AddPage(double width = 595, double height = 842, int rotate = 0) { _pages.Add(new Page { Width = width, Height = height, Rotate = rotate }); return this; }

        internal TestPdf Text(double x, double y, string text, double size = 10)
        {
            // Backslashes are doubled first, so the backslashes added before parentheses are not
            // doubled again.
            string escaped = text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            // Invariant culture keeps a decimal point in sizes and positions such as 10.5.
            _pages.Last().Content.Append(string.Format(CultureInfo.InvariantCulture, "BT /F1 {0} Tf {1} {2} Td ({3}) Tj ET\n", size, x, y, escaped));
            return this;
        }

        internal TestPdf Box(double x, double y, double width, double height)
        {
            // rg sets a fill colour and re f fills the rectangle, so painted pixels differ from
            // white.
            _pages.Last().Content.Append(string.Format(CultureInfo.InvariantCulture, "0 0 0.8 rg {0} {1} {2} {3} re f\n", x, y, width, height));
            return this;
        }

        internal TestPdf Attach(string name, byte[] data) { _files.Add(new KeyValuePair<string, byte[]>(name, data)); return this; }

        internal string Save(string path)
        {
            var objects = new List<byte[]>();
            // Returns the 1-based object number: the first call gives 1.
            Func<string, int> add = text => { objects.Add(Ansi.GetBytes(text)); return objects.Count; };
            Func<string, byte[], int> stream = (dictionary, data) => {
                // The caller's dictionary is left open; this closes it after adding /Length, the
                // exact byte count of data.
                objects.Add(Ansi.GetBytes(dictionary + " /Length " + data.Length + " >>\nstream\n").Concat(data).Concat(Ansi.GetBytes("\nendstream")).ToArray());
                return objects.Count;
            };
            // Placeholders claim numbers 1 and 2, which the page objects reference as "2 0 R".
            add("<< /Type /Catalog /Pages 2 0 R NAMES >>");
            add("PAGES");
            int font = add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            var kids = new List<int>();
            foreach (var page in _pages)
            {
                // Each page takes two numbers, its content stream first and then the page object.
                int content = stream("<<", Ansi.GetBytes(page.Content.ToString()));
                kids.Add(add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Rotate {2} /Resources << /Font << /F1 {3} 0 R >> >> /Contents {4} 0 R >>", page.Width, page.Height, page.Rotate, font, content)));
            }
            // With no pages, Kids is empty and Count is 0.
            objects[1] = Ansi.GetBytes("<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] /Count " + kids.Count + " >>");
            string names = "";
            if (_files.Count > 0)
            {
                // The embedded stream is numbered before its Filespec because it is an argument to
                // add; the query runs only at ToArray below.
                var entries = _files.Select(f => "(" + f.Key + ") " + add("<< /Type /Filespec /F (" + f.Key + ") /UF (" + f.Key + ") /EF << /F " + stream("<< /Type /EmbeddedFile", f.Value) + " 0 R >> >>") + " 0 R");
                names = "/Names << /EmbeddedFiles << /Names [" + string.Join(" ", entries.ToArray()) + "] >> >>";
            }
            objects[0] = Ansi.GetBytes("<< /Type /Catalog /Pages 2 0 R " + names + " >>");
            using (var output = new MemoryStream())
            {
                Action<string> write = text => { var bytes = Ansi.GetBytes(text); output.Write(bytes, 0, bytes.Length); };
                write("%PDF-1.7\n");
                var offsets = new List<long>();
                // Each offset is taken before the object header, as the xref entries require.
                for (int i = 0; i < objects.Count; i++) { offsets.Add(output.Position); write((i + 1) + " 0 obj\n"); output.Write(objects[i], 0, objects[i].Length); write("\nendobj\n"); }
                long xref = output.Position;
                // Entry 0 is the free head, so both the count and /Size are one more than the
                // number of objects.
                write("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("0000000000") + " 00000 n \n")));
                write("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                // The full path guarantees a parent directory even for a bare file name.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllBytes(path, output.ToArray());
            }
            return path;
        }
    }
}
