/*
 * Turns a personalization template into a finished one-page PDF. Each visible layer becomes a
 * native PDFium page object: text and shapes go through GDI+ `GraphicsPath` geometry, and images
 * become embedded bitmaps. `Generate` drives the flow: it opens the base PDF through
 * `PdfiumNative`, checks that the page is portrait A4, and builds each layer. `TextPath` (helped
 * by `AddSpacedText`) supplies the geometry, and `AddPath` or `AddImage` converts it to page
 * objects. The page content is then regenerated and the document is saved to a separate output
 * file through a write callback. Layer coordinates use a top-left origin with Y pointing down, and
 * are flipped against the page height whenever they are handed to PDFium.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace VeltaTra
{
    public static class PersonalizationService
    {
        /// <summary>Constrói o caminho vetorial da camada.</summary>
        public static GraphicsPath TextPath(PersonalizationField field, string name, string age, string unit, double pageHeight)
        {
            // Shapes ignore all text input. The rectangle is built centred on the origin, so the
            // rotation turns it about its own centre and the final translation makes X,Y the
            // centre point.
            if (field.Kind == "Retângulo" || field.Kind == "Elipse")
            {
                var shapePath = new GraphicsPath();
                var bounds = new RectangleF(-field.Width / 2f, -field.Height / 2f, field.Width, field.Height);
                if (field.Kind == "Elipse") shapePath.AddEllipse(bounds);
                else shapePath.AddRectangle(bounds);
                using (var transform = new Matrix()) { transform.Rotate(field.Rotation); shapePath.Transform(transform); }
                using (var transform = new Matrix()) { transform.Translate(field.X, field.Y); shapePath.Transform(transform); }
                return shapePath;
            }
            // Picks the text by layer kind. Unit text can be drawn vertically: "abc" becomes
            // "A\nB\nC", one uppercase character per line. Any other kind uses the layer's own
            // Text.
            string value = field.Kind == "Nome" ? name : field.Kind == "Idade" ? age : field.Kind == "Unidade" ? (field.UnitHorizontal ? unit ?? "" : string.Join("\n", (unit ?? "").ToUpperInvariant().ToCharArray())) : field.Text;
            // Empty or whitespace-only text is rejected with the layer title, so the call never
            // returns an empty path for a text layer.
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Preencha o texto de " + field.Title + ".");
            var path = new GraphicsPath(FillMode.Winding);
            using (var family = StudioFonts.DrawingFont(field.FontName))
            using (var format = new StringFormat(StringFormat.GenericTypographic))
            {
                format.Alignment = StringAlignment.Center;
                format.FormatFlags |= StringFormatFlags.NoWrap;
                // Bold and italic are applied only if the font family offers them. Otherwise the
                // style quietly falls back toward Regular instead of failing.
                var style = field.Bold && family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
                if (field.Italic && family.IsStyleAvailable(style | FontStyle.Italic)) style |= FontStyle.Italic;
                // Spacing below 0.001 counts as none, and the whole string, newlines included,
                // goes through one AddString call. Font size is clamped to at least 1.
                if (Math.Abs(field.LetterSpacing) < .001f) path.AddString(value, family, (int)style, Math.Max(1, field.FontSize), PointF.Empty, format);
                else AddSpacedText(path, value, family, style, Math.Max(1, field.FontSize), field.LetterSpacing);
            }
            var raw = path.GetBounds();
            // A string that produces no outline, such as only unprintable characters, gives
            // zero-area bounds. The path is disposed before throwing so it is not leaked.
            if (raw.Width <= 0 || raw.Height <= 0) { path.Dispose(); throw new InvalidDataException("O texto não pôde ser desenhado."); }
            float padding = Math.Max(0, field.OutlineWidth) * 2f;
            // Shrinks the text to fit the layer box minus twice the outline width, and never
            // enlarges it (capped at 1). Example: Width 200 with OutlineWidth 2 leaves 196; with a
            // raw width of 392 the factor is 0.5, unless the height ratio is smaller.
            float scale = Math.Min(1f, Math.Min(Math.Max(1f, field.Width - padding) / raw.Width, Math.Max(1f, field.Height - padding) / raw.Height));
            // The order matters. The path is first centred on the origin so that scaling and
            // rotation happen about the text centre, and only then moved to X,Y.
            using (var transform = new Matrix()) { transform.Translate(-raw.X - raw.Width / 2f, -raw.Y - raw.Height / 2f); path.Transform(transform); }
            using (var transform = new Matrix()) { transform.Scale(scale, scale); path.Transform(transform); }
            using (var transform = new Matrix()) { transform.Rotate(field.Rotation); path.Transform(transform); }
            using (var transform = new Matrix()) { transform.Translate(field.X, field.Y); path.Transform(transform); }
            return path;
        }

        /// <summary>Mede e distribui texto com espaçamento entre letras no caminho vetorial final.</summary>
        private static void AddSpacedText(GraphicsPath path, string value, FontFamily family, FontStyle style, float size, float spacing)
        {
            // The 1×1 bitmap exists only to get a Graphics object for measuring. The font is
            // created in pixel units at the same size that is passed to AddString.
            using (var bitmap = new Bitmap(1, 1))
            using (var measure = Graphics.FromImage(bitmap))
            using (var font = new Font(family, size, style, GraphicsUnit.Pixel))
            using (var format = new StringFormat(StringFormat.GenericTypographic))
            {
                // Trailing spaces are measured so that a prefix ending in a space still moves the
                // next cluster to the right.
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                // The extra gap is a percentage of the font size. Example: size 40 with spacing 10
                // adds 4 units per cluster.
                float y = 0, extra = size * spacing / 100f;
                foreach (var line in value.Replace("\r", "").Split('\n'))
                {
                    // Works on text elements instead of chars, so a base letter and its combining
                    // marks stay together and get a single spacing step.
                    int[] starts = StringInfo.ParseCombiningCharacters(line);
                    using (var atom = new GraphicsPath(FillMode.Winding))
                    {
                        for (int i = 0; i < starts.Length; i++)
                        {
                            int end = i + 1 < starts.Length ? starts[i + 1] : line.Length;
                            // Each cluster's X comes from measuring the whole prefix before it.
                            // Kerning and advance widths are therefore preserved, and the spacing
                            // is added on top as cluster index × extra.
                            float x = starts[i] == 0 ? 0 : measure.MeasureString(line.Substring(0, starts[i]), font, PointF.Empty, format).Width;
                            atom.AddString(line.Substring(starts[i], end - starts[i]), family, (int)style, size, new PointF(x + i * extra, y), format);
                        }
                        // An empty line adds no points and is skipped, but it still advances Y
                        // below, so blank lines keep their height.
                        if (atom.PointCount > 0)
                        {
                            var b = atom.GetBounds();
                            // Centres each line horizontally on X = 0, matching the centred
                            // alignment of the unspaced path. Vertical position is left untouched.
                            using (var center = new Matrix()) { center.Translate(-b.X - b.Width / 2f, 0); atom.Transform(center); }
                            path.AddPath(atom, false);
                        }
                    }
                    // Line advance is the font's line spacing scaled to the em size, plus the
                    // extra gap, and never less than 0.2 × size. Example: size 40 with a
                    // line-spacing ratio of 1.2 gives 48 + 4 = 52.
                    y += Math.Max(size * .2f, size * family.GetLineSpacing(style) / family.GetEmHeight(style) + extra);
                }
            }
        }

        public static void Generate(PersonalizationTemplate template, string name, string age, string unit, string output)
        {
            // Apply runs on the result of Clone and not on the caller's template.
            template = PersonalizationLayout.Clone(template);
            PersonalizationLayout.Apply(template, name, age, unit);
            // Refuses to overwrite the base PDF. Paths are compared in full form and
            // case-insensitively, so a relative or differently cased path to the same file is
            // caught too.
            if (string.Equals(Path.GetFullPath(template.BasePdf), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Salve em outro arquivo para preservar o PDF base.");
            PdfiumNative.EnsureLoaded();
            var doc = PdfiumNative.LoadDocument(template.BasePdf);
            if (doc == IntPtr.Zero) throw new InvalidDataException("Não foi possível abrir o modelo PDF.");
            IntPtr page = IntPtr.Zero;
            try
            {
                // Only single-page documents are accepted, and the page must measure 595 × 842
                // points within 4 points either way.
                if (PdfiumNative.FPDF_GetPageCount(doc) != 1) throw new InvalidDataException("Esta primeira etapa aceita modelos com exatamente uma página A4.");
                page = PdfiumNative.FPDF_LoadPage(doc, 0);
                double width = PdfiumNative.FPDF_GetPageWidth(page), height = PdfiumNative.FPDF_GetPageHeight(page);
                if (Math.Abs(width - 595) > 4 || Math.Abs(height - 842) > 4) throw new InvalidDataException("O modelo deve ser A4 em orientação retrato, como o arquivo fornecido.");
                foreach (var field in template.Fields)
                {
                    if (!field.Visible) continue;
                    // Image layers skip the text path and the shadow entirely.
                    if (field.Kind == "Imagem") { AddImage(doc, page, field, height); continue; }
                    using (GraphicsPath path = TextPath(field, name, age, unit, height))
                    {
                        RectangleF b = path.GetBounds();
                        // The bounds check uses the final transformed geometry in top-left
                        // coordinates. The outline stroke width and the shadow offset are not part
                        // of these bounds.
                        if (b.Left < 0 || b.Top < 0 || b.Right > width || b.Bottom > height) throw new InvalidDataException("O campo '" + field.Title + "' ultrapassou a página.");
                        // The shadow is inserted before the main path so it sits underneath. Its
                        // opacity is the product of both values. Example: Opacity 80 with
                        // ShadowOpacity 50 gives 40.
                        if (field.Shadow)
                        {
                            using (var shadow = (GraphicsPath)path.Clone())
                            using (var transform = new Matrix())
                            {
                                transform.Translate(field.ShadowX, field.ShadowY);
                                shadow.Transform(transform);
                                var layer = new PersonalizationField { FillColor = field.ShadowColor, OutlineColor = field.ShadowColor, OutlineWidth = field.ShadowOutlineWidth, Opacity = field.Opacity * field.ShadowOpacity / 100f };
                                AddPath(page, shadow, layer, height);
                            }
                        }
                        AddPath(page, path, field, height);
                    }
                }
                // The inserted objects reach the saved file only after the page content stream is
                // regenerated, so this has to run before FPDF_SaveAsCopy.
                if (Native.FPDFPage_GenerateContent(page) == 0) throw new InvalidDataException("Não foi possível finalizar a arte.");
                // Creates the output folder if needed; an existing folder is left as is.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
                using (var stream = File.Create(output))
                {
                    // PDFium calls this for each block. The checked cast turns an oversized block
                    // into an exception, and any exception returns 0, which makes the save fail
                    // and raise the IOException below.
                    Native.WriteBlock callback = (self, data, size) => {
                        try { var bytes = new byte[checked((int)size)]; Marshal.Copy(data, bytes, 0, bytes.Length); stream.Write(bytes, 0, bytes.Length); return 1; }
                        catch { return 0; }
                    };
                    var writer = new Native.FileWrite { Version = 1, Callback = Marshal.GetFunctionPointerForDelegate(callback) };
                    if (Native.FPDF_SaveAsCopy(doc, ref writer, 2) == 0) throw new System.IO.IOException("Não foi possível gravar o PDF personalizado.");
                    // Keeps the delegate reachable until the save has finished using its function
                    // pointer. Otherwise the GC could collect it while native code still calls it.
                    GC.KeepAlive(callback);
                }
            }
            finally { if (page != IntPtr.Zero) PdfiumNative.FPDF_ClosePage(page); PdfiumNative.FPDF_CloseDocument(doc); }
        }

        /// <summary>
        /// Replays the GDI+ path point by point into a new PDFium path object, flipping each Y as
        /// height − Y because PDF's origin is bottom-left.
        /// </summary>
        private static void AddPath(IntPtr page, GraphicsPath path, PersonalizationField field, double height)
        {
            PointF[] points = path.PathPoints;
            byte[] types = path.PathTypes;
            IntPtr obj = Native.FPDFPageObj_CreateNewPath(points[0].X, (float)height - points[0].Y);
            if (obj == IntPtr.Zero) throw new InvalidDataException("Não foi possível gerar o texto vetorial.");
            for (int i = 1; i < points.Length; i++)
            {
                // The low three bits give the GDI+ point type: 0 starts a figure, 1 is a line and
                // 3 is a cubic Bézier point. A Bézier segment uses three consecutive points, so
                // the index skips the two it consumed.
                int type = types[i] & 7;
                if (type == 0) Native.FPDFPath_MoveTo(obj, points[i].X, (float)height - points[i].Y);
                else if (type == 1) Native.FPDFPath_LineTo(obj, points[i].X, (float)height - points[i].Y);
                else if (type == 3 && i + 2 < points.Length)
                {
                    Native.FPDFPath_BezierTo(obj, points[i].X, (float)height - points[i].Y, points[i + 1].X, (float)height - points[i + 1].Y, points[i + 2].X, (float)height - points[i + 2].Y);
                    i += 2;
                }
                // Bit 0x80 marks the point that closes a subpath. It is tested on the last point
                // handled in this step, which for a curve is its end point.
                if ((types[i] & 128) != 0) Native.FPDFPath_Close(obj);
            }
            var fill = System.Drawing.Color.FromArgb(field.FillColor);
            var outline = System.Drawing.Color.FromArgb(field.OutlineColor);
            // Opacity is clamped to 0–100 and mapped to 0–255 alpha, shared by fill and stroke.
            // Example: 50 gives 127.5, which Math.Round turns into 128.
            uint alpha = (uint)Math.Round(Math.Max(0, Math.Min(100, field.Opacity)) * 2.55);
            Native.FPDFPageObj_SetFillColor(obj, fill.R, fill.G, fill.B, alpha);
            Native.FPDFPageObj_SetStrokeColor(obj, outline.R, outline.G, outline.B, alpha);
            Native.FPDFPageObj_SetStrokeWidth(obj, field.OutlineWidth);
            // Fill is always on. The stroke is enabled only when the outline width is positive.
            Native.FPDFPath_SetDrawMode(obj, 2, field.OutlineWidth > 0 ? 1 : 0);
            Native.FPDFPage_InsertObject(page, obj);
        }

        private static void AddImage(IntPtr doc, IntPtr page, PersonalizationField field, double pageHeight)
        {
            // A missing file is reported with the layer title before any page geometry is checked.
            if (!System.IO.File.Exists(field.ImagePath)) throw new FileNotFoundException("A imagem da camada '" + field.Title + "' não foi encontrada.", field.ImagePath);
            double radians = field.Rotation * Math.PI / 180;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            // Half-extents of the rotated box. Example: 100 × 50 at 90° gives extentX 25 and
            // extentY 50.
            double extentX = Math.Abs(cos * field.Width / 2) + Math.Abs(sin * field.Height / 2), extentY = Math.Abs(sin * field.Width / 2) + Math.Abs(cos * field.Height / 2);
            if (field.X - extentX < 0 || field.X + extentX > 595 || field.Y - extentY < 0 || field.Y + extentY > pageHeight) throw new InvalidDataException("A imagem '" + field.Title + "' ultrapassou a página.");
            using (var original = new Bitmap(field.ImagePath))
            using (var bitmap = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var attributes = new ImageAttributes())
                {
                    var matrix = new ColorMatrix();
                    // Opacity is baked into the pixels by scaling the alpha channel while the
                    // image is copied into a 32-bit ARGB bitmap.
                    matrix.Matrix33 = Math.Max(0, Math.Min(100, field.Opacity)) / 100f;
                    attributes.SetColorMatrix(matrix);
                    g.DrawImage(original, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
                }
                var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                IntPtr native = IntPtr.Zero;
                try
                {
                    // The PDFium bitmap wraps the locked GDI+ buffer, using its stride. It
                    // therefore has to be destroyed before UnlockBits, which is the order kept in
                    // the finally block.
                    native = Native.FPDFBitmap_CreateEx(bitmap.Width, bitmap.Height, 4, data.Scan0, data.Stride);
                    IntPtr image = Native.FPDFPageObj_NewImageObj(doc);
                    if (image == IntPtr.Zero || native == IntPtr.Zero || Native.FPDFImageObj_SetBitmap(IntPtr.Zero, 0, image, native) == 0) throw new InvalidDataException("Não foi possível incorporar a imagem.");
                    // Maps the unit square of the image object onto the rotated layer box. The
                    // centre (0.5, 0.5) lands at (X, pageHeight − Y), and the negated sin keeps
                    // the turn direction the same as that of the rotated text paths.
                    Native.FPDFPageObj_Transform(image, cos * field.Width, -sin * field.Width, sin * field.Height, cos * field.Height, field.X - cos * field.Width / 2 - sin * field.Height / 2, pageHeight - field.Y + sin * field.Width / 2 - cos * field.Height / 2);
                    Native.FPDFPage_InsertObject(page, image);
                }
                finally
                {
                    if (native != IntPtr.Zero) Native.FPDFBitmap_Destroy(native);
                    bitmap.UnlockBits(data);
                }
            }
        }

        /// <summary>
        /// P/Invoke declarations for the PDFium functions this class calls directly, all using the
        /// Cdecl convention.
        /// </summary>
        private static class Native
        {
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDFPageObj_CreateNewPath(float x, float y);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPath_MoveTo(IntPtr path, float x, float y);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPath_LineTo(IntPtr path, float x, float y);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPath_BezierTo(IntPtr path, float x1, float y1, float x2, float y2, float x3, float y3);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPath_Close(IntPtr path);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPath_SetDrawMode(IntPtr path, int fillMode, int stroke);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_SetFillColor(IntPtr obj, uint r, uint g, uint b, uint a);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_SetStrokeColor(IntPtr obj, uint r, uint g, uint b, uint a);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPageObj_SetStrokeWidth(IntPtr obj, float width);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFPage_InsertObject(IntPtr page, IntPtr obj);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFPage_GenerateContent(IntPtr page);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_SaveAsCopy(IntPtr doc, ref FileWrite writer, uint flags);
            /// <summary>
            /// Sequential layout passes Version and the callback pointer to FPDF_SaveAsCopy in this
            /// field order.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)] internal struct FileWrite { public int Version; public IntPtr Callback; }
            /// <summary>
            /// Receives each block of PDF output; the callback returns 1 on success and 0 to abort
            /// the save.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int WriteBlock(IntPtr self, IntPtr data, uint size);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDFPageObj_NewImageObj(IntPtr document);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFImageObj_SetBitmap(IntPtr pages, int count, IntPtr image, IntPtr bitmap);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);
            [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFPageObj_Destroy(IntPtr obj);
        }
    }

    /// <summary>
    /// Plain data holder describing one printer.
    /// </summary>
    public sealed class PrinterInfo
    {
        public string Name { get; set; }
        public string Driver { get; set; }
        public string Port { get; set; }
        public string Status { get; set; }
        public int Jobs { get; set; }
        public bool IsDefault { get; set; }
        public bool IsReady { get; set; }
        /// <summary>Endereço de rede do equipamento, ou vazio quando não se aplica.</summary>
        public string NetworkAddress { get; set; }
        /// <summary>Porta TCP do equipamento em rede, ou 0 quando não se aplica.</summary>
        public int NetworkPort { get; set; }
        /// <summary>
        /// New instances report "Disponível" and ready until they are set otherwise. The string
        /// fields start empty instead of null.
        /// </summary>
        public PrinterInfo()
        {
            Name = string.Empty;
            Driver = string.Empty;
            Port = string.Empty;
            Status = "Disponível";
            IsReady = true;
            NetworkAddress = string.Empty;
            NetworkPort = 0;
        }
    }
}
