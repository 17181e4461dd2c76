/*
 * Gathers the PDFium entry points the program uses into one static class. EnsureLoaded must run
 * before any other call: under a lock it loads the library once and calls FPDF_InitLibrary, and
 * later calls return at once. LoadDocument and the two attachment wrappers adapt managed types to
 * the native signatures. The other imports are exposed as they are, so callers own every handle
 * they open and must close pages, text pages, bitmaps and documents themselves.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VeltaTra
{
    /// <summary>
    /// PDFium calls shared by the readers, the renderers and the generator. "pdfium.dll" is mapped
    /// to the native library of the machine by LotePrint.exe.config under Mono; on Windows
    /// EnsureLoaded loads it from the x86, x64 or arm64 folder beside the exe first, and every
    /// DllImport of that name binds to the module already loaded. The attachment functions take
    /// C "unsigned long", 64 bits on Linux, hence UIntPtr behind the uint wrappers.
    /// </summary>
    internal static class PdfiumNative
    {
        /// <summary>
        /// Sync serialises EnsureLoaded so two threads cannot initialise the library at the same
        /// time. _loaded is set only after FPDF_InitLibrary returns, so an exception there leaves
        /// it false and the next call tries again.
        /// </summary>
        private static readonly object Sync = new object();
        private static bool _loaded;

        internal static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (_loaded) return;
                // The folder name is the process architecture in lower case, so an X64 process
                // loads BaseDirectory/x64/pdfium.dll. On other platforms nothing is preloaded, and
                // the first pdfium.dll call resolves the library through the runtime's mapping.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) LoadLibrary(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), "pdfium.dll"));
                FPDF_InitLibrary(); _loaded = true;
            }
        }

        /// <summary>Paths go as UTF-8, so accented names open too. IntPtr.Zero on failure.</summary>
        internal static IntPtr LoadDocument(string path) { return FPDF_LoadDocument(Encoding.UTF8.GetBytes(path + "\0"), null); }

        /// <summary>
        /// The native call returns the name's size in bytes as a C unsigned long. The explicit cast
        /// keeps the low 32 bits, which hold any size that fits the uint length the caller passes
        /// in.
        /// </summary>
        internal static uint FPDFAttachment_GetName(IntPtr attachment, IntPtr buffer, uint length) { return (uint)GetName(attachment, buffer, new UIntPtr(length)).ToUInt64(); }

        internal static int FPDFAttachment_GetFile(IntPtr attachment, IntPtr buffer, uint length, out uint written)
        {
            // written is clamped, not wrapped. A reported size of 5,000,000,000 becomes
            // uint.MaxValue (4,294,967,295) rather than the wrapped 705,032,704. ok is passed back
            // unchanged.
            UIntPtr size; int ok = GetFile(attachment, buffer, new UIntPtr(length), out size);
            written = (uint)Math.Min(size.ToUInt64(), uint.MaxValue); return ok;
        }

        /// <summary>
        /// Unicode marshalling lets the exe folder path keep non-ASCII characters.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibrary(string path);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_InitLibrary();
        /// <summary>
        /// path must be the NUL-terminated UTF-8 bytes built by LoadDocument. LoadDocument always
        /// passes a null password.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_LoadDocument(byte[] path, string password);
        /// <summary>
        /// The private GetName and GetFile bind to the native attachment functions through
        /// EntryPoint, because the uint wrappers above already use the managed names. UIntPtr here
        /// matches the platform width of C unsigned long.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FPDFAttachment_GetName")] private static extern UIntPtr GetName(IntPtr attachment, IntPtr buffer, UIntPtr length);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FPDFAttachment_GetFile")] private static extern int GetFile(IntPtr attachment, IntPtr buffer, UIntPtr length, out UIntPtr written);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern double FPDF_GetPageHeight(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        /// <summary>
        /// color is a UIntPtr for the same unsigned long width reason as the attachment calls.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, UIntPtr color);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFText_ClosePage(IntPtr textPage);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFText_CountChars(IntPtr textPage);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern uint FPDFText_GetUnicode(IntPtr textPage, int index);
        /// <summary>
        /// The native function returns an int, and MarshalAs Bool maps any nonzero value to true.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.Bool)] internal static extern bool FPDFText_GetCharBox(IntPtr textPage, int index, out double left, out double right, out double bottom, out double top);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFDoc_GetAttachmentCount(IntPtr document);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDFDoc_GetAttachment(IntPtr document, int index);
    }
}
