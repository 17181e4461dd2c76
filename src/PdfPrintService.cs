using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;

namespace VeltaTra
{
    /// <summary>
    /// Page count, thumbnails and printing of PDF files through PDFium. Every call runs inside
    /// ModernUi.PdfWork, because PDFium must not be used by two threads at once.
    /// </summary>
    internal static class PdfPrintService
    {
        internal const int Annotations = 0x01, Printing = 0x800;

        public static int GetPageCount(string pdfPath)
        {
            return ModernUi.PdfWork(() => WithDocument(pdfPath, PdfiumNative.FPDF_GetPageCount));
        }

        /// <summary>
        /// Page 1 on white, fitted in the box without margin and keeping its proportions. The
        /// caller disposes the bitmap.
        /// </summary>
        public static Bitmap RenderThumbnail(string pdfPath, int maxWidth, int maxHeight)
        {
            return ModernUi.PdfWork(() => WithDocument(pdfPath, document => {
                IntPtr page = PdfiumNative.FPDF_LoadPage(document, 0);
                if (page == IntPtr.Zero) throw new InvalidDataException("Não foi possível abrir a primeira página de " + Path.GetFileName(pdfPath) + ".");
                try
                {
                    double width = PdfiumNative.FPDF_GetPageWidth(page), height = PdfiumNative.FPDF_GetPageHeight(page);
                    double scale = Math.Min(maxWidth / width, maxHeight / height);
                    return RenderPage(page, Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)), 0, Annotations);
                }
                finally { PdfiumNative.FPDF_ClosePage(page); }
            }));
        }

        /// <summary>
        /// Draws one loaded page on white into a new 32-bit bitmap of the given size. Rotation is
        /// in quarter turns; flags are PDFium's render flags.
        /// </summary>
        internal static Bitmap RenderPage(IntPtr page, int width, int height, int rotation, int flags)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            IntPtr native = IntPtr.Zero;
            try
            {
                // Format 4 is BGRA, the memory order of GDI+ 32-bit bitmaps.
                native = PdfiumNative.FPDFBitmap_CreateEx(width, height, 4, data.Scan0, data.Stride);
                if (native == IntPtr.Zero) throw new InvalidDataException("Memória insuficiente para desenhar a página do PDF.");
                PdfiumNative.FPDFBitmap_FillRect(native, 0, 0, width, height, new UIntPtr(0xFFFFFFFF));
                PdfiumNative.FPDF_RenderPageBitmap(native, page, 0, 0, width, height, rotation, flags);
            }
            catch { bitmap.UnlockBits(data); bitmap.Dispose(); throw; }
            finally { if (native != IntPtr.Zero) PdfiumNative.FPDFBitmap_Destroy(native); }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// Sends every page, the whole set repeated copies times, to the named printer in one
        /// job. The job name carries a unique token, so the first job of a printer can be
        /// confirmed in its queue.
        /// </summary>
        public static void Print(string pdfPath, string printerName, int copies, bool firstJobForPrinter)
        {
            string token = Guid.NewGuid().ToString("N");
            ModernUi.PdfWork(() => WithDocument(pdfPath, document => {
                int pages = PdfiumNative.FPDF_GetPageCount(document), next = 0;
                if (pages < 1) throw new InvalidDataException("O PDF não possui páginas para imprimir.");
                using (var print = new PrintDocument())
                {
                    print.PrinterSettings.PrinterName = printerName;
                    if (!print.PrinterSettings.IsValid) throw new InvalidOperationException("A impressora " + printerName + " não foi encontrada.");
                    print.PrintController = new StandardPrintController();
                    print.DocumentName = "LotePrint " + Path.GetFileName(pdfPath) + " " + token;
                    print.PrintPage += (sender, e) => {
                        IntPtr page = PdfiumNative.FPDF_LoadPage(document, next % pages);
                        if (page == IntPtr.Zero) throw new InvalidDataException("Não foi possível abrir a página " + (next % pages + 1) + " do PDF.");
                        try
                        {
                            // Points are 1/72 inch; the printer graphics use 1/100 inch, from the
                            // printable area's corner.
                            double width = PdfiumNative.FPDF_GetPageWidth(page), height = PdfiumNative.FPDF_GetPageHeight(page);
                            using (var image = RenderPage(page, Math.Max(1, (int)Math.Round(width / 72 * e.Graphics.DpiX)), Math.Max(1, (int)Math.Round(height / 72 * e.Graphics.DpiY)), 0, Annotations | Printing))
                                e.Graphics.DrawImage(image, new RectangleF(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY, (float)(width * 100 / 72), (float)(height * 100 / 72)));
                        }
                        finally { PdfiumNative.FPDF_ClosePage(page); }
                        next++;
                        e.HasMorePages = next < (long)pages * copies;
                    };
                    print.Print();
                }
                return pages;
            }));
            if (firstJobForPrinter && !PrinterService.WaitForPrintJob(printerName, token, 30000))
                throw new InvalidOperationException("A impressora " + printerName + " não confirmou o recebimento do primeiro trabalho.");
        }

        private static T WithDocument<T>(string pdfPath, Func<IntPtr, T> work)
        {
            if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) throw new FileNotFoundException("O PDF não foi encontrado: " + pdfPath, pdfPath);
            PdfiumNative.EnsureLoaded();
            IntPtr document = PdfiumNative.LoadDocument(pdfPath);
            if (document == IntPtr.Zero) throw new InvalidDataException("Não foi possível ler o PDF " + Path.GetFileName(pdfPath) + ". Verifique se o arquivo está completo e sem senha.");
            try { return work(document); }
            finally { PdfiumNative.FPDF_CloseDocument(document); }
        }
    }
}
