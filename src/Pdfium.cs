/*
 * Declares the pdfium.dll entry points used for loading, rendering, editing and saving PDFs,
 * together with the error codes, flags, formats, object types, interop structs and callback
 * delegates they need. Every import uses the cdecl convention and passes native handles as IntPtr.
 * Text arguments are null-terminated UTF-8 byte arrays built by Utf8. EnsureLibrary must run
 * before any other call and initialises the native library once under a lock. Gate is a separate
 * shared lock for serialising the calls themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// P/Invoke surface for pdfium.
    /// </summary>
    public static class Pdfium
    {
        // ---------- constants ----------
        public const int ERR_SUCCESS = 0;
        /// <summary>
        /// Values FPDF_GetLastError reports after a failed load: file missing or unreadable, not a
        /// PDF or corrupt, wrong or missing password, and unsupported security handler.
        /// </summary>
        public const int ERR_FILE = 2;
        public const int ERR_FORMAT = 3;
        public const int ERR_PASSWORD = 4;
        public const int ERR_SECURITY = 5;

        /// <summary>
        /// Flags for FPDF_SaveAsCopy: incremental appends changes after the original bytes, while
        /// no-incremental writes the whole file afresh.
        /// </summary>
        public const uint FPDF_INCREMENTAL = 0x00000001;
        public const uint FPDF_NO_INCREMENTAL = 0x00000002;

        // BGRA little-endian == the DIB/uint32 layout Windows WPF wants.
        public const int FPDFBitmap_BGRA = 4;

        /// <summary>
        /// Results of FPDFPageObj_GetType, used to tell image objects apart from the other objects
        /// in a page's list.
        /// </summary>
        public const int PAGEOBJ_TEXT = 1;
        public const int PAGEOBJ_PATH = 2;
        public const int PAGEOBJ_IMAGE = 3;
        public const int PAGEOBJ_SHADING = 4;
        public const int PAGEOBJ_FORM = 5;

        // pdfium core must be initialised once before any other call.
        private static bool _libReady;
        /// <summary>
        /// Guards only the one-time FPDF_InitLibrary call in EnsureLibrary; it is not the same lock
        /// as Gate.
        /// </summary>
        private static readonly object _libGate = new object();

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDF_InitLibrary();
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDF_DestroyLibrary();

        /// <summary>
        /// Returns IntPtr.Zero on failure, after which FPDF_GetLastError gives one of the ERR_
        /// codes; both strings must end in a terminator, as Utf8 makes them, and a non-zero handle
        /// is released with FPDF_CloseDocument.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDF_LoadDocument(byte[] path, byte[] password);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_GetPageCount(IntPtr doc);
        /// <summary>
        /// Index is 0-based, so page 1 of a page list is index 0; each loaded page is closed with
        /// FPDF_ClosePage before its document is closed.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDF_ClosePage(IntPtr page);
        /// <summary>
        /// Sizes are in PDF points (1/72 inch); at the default 150 DPI a 612-point-wide page
        /// renders 612 / 72 * 150 = 1275 pixels wide.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern double FPDF_GetPageHeight(IntPtr page);

        /// <summary>
        /// A non-zero alpha creates a bitmap with an alpha channel, zero one without; the pixel
        /// buffer belongs to the bitmap and lives until FPDFBitmap_Destroy.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFBitmap_Create(int w, int h, int alpha);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        /// <summary>
        /// color is 0xAARRGGBB, so 0xFFFFFFFF paints opaque white.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        /// <summary>
        /// rotate counts clockwise quarter turns from 0 to 3; flags is a bitmask of render options.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_GetLastError();

        // ---------- editing and saving ----------

        // document assembly (pure C++, no V8 — available in pdfium-binaries/win)
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDF_CreateNewDocument();
        // "1,3-5,10" (1-based) -> destIndex inserts range; pageRange=null -> all pages
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_ImportPages(IntPtr destDoc, IntPtr srcDoc, byte[] pageRange, int insertIndex);
        /// <summary>
        /// Inserts a blank page of the given size in points at pageIndex and returns its handle.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPage_New(IntPtr doc, int pageIndex, double width, double height);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_InsertObject(IntPtr page, IntPtr pageObj);
        /// <summary>
        /// Must run after objects are inserted or changed and before saving, or the page's content
        /// stream keeps its old contents.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_GenerateContent(IntPtr page);
        /// <summary>
        /// rotate uses the same 0 to 3 quarter-turn steps as rendering.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPage_SetRotation(IntPtr page, int rotate);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_GetRotation(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_CountChars(IntPtr textpage);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFText_ClosePage(IntPtr textpage);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPageObj_NewImageObj(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFImageObj_SetBitmap(IntPtr pageHandles, int count, IntPtr imageObj, IntPtr bitmap);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFImageObj_SetMatrix(IntPtr imageObj, double a, double b, double c, double d, double e, double f);
        // external (image) memory: pdfium reads pixels in place, zero copy
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

        // save / page sizes
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_SaveAsCopy(IntPtr doc, IntPtr fileWrite, uint flags);
        /// <summary>
        /// Reads the size of a page by 0-based index without loading the page; returns non-zero on
        /// success.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_GetPageSizeByIndex(IntPtr doc, int pageIndex, out double width, out double height);

        // page image objects (photo indent + 图片管理)
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_CountObjects(IntPtr page);
        /// <summary>
        /// Objects are indexed from 0 to FPDFPage_CountObjects minus 1.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_GetType(IntPtr pageObj);
        /// <summary>
        /// Bounds are in page coordinates (points, origin at bottom left); the return value is
        /// non-zero on success.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_GetBounds(IntPtr pageObj, out float left, out float bottom, out float right, out float top);
        // bitmap of the image object; the caller destroys it
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFImageObj_GetBitmap(IntPtr imageObj);
        // the image as drawn on the page, mask applied; the caller destroys it
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr doc, IntPtr page, IntPtr imageObj);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFBitmap_GetWidth(IntPtr bitmap);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFBitmap_GetHeight(IntPtr bitmap);
        /// <summary>
        /// Stride is bytes per row and can exceed width times 4, so rows are stepped by stride, not
        /// by width.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        /// <summary>
        /// Returns a format code such as FPDFBitmap_BGRA.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFBitmap_GetFormat(IntPtr bitmap);

        // ---------- matrices and image data ----------
        // matrix structure (FS_MATRIX) for image indent
        [StructLayout(LayoutKind.Sequential)]
        public struct FS_MATRIX { public float a, b, c, d, e, f; }
        /// <summary>
        /// The six values map a point (x, y) to (a*x + c*y + e, b*x + d*y + f): e and f move the
        /// object, a and d scale it.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_GetMatrix(IntPtr pageObj, out FS_MATRIX matrix);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_SetMatrix(IntPtr pageObj, ref FS_MATRIX matrix);
        /// <summary>
        /// Applies the given matrix on top of the object's current one, whereas
        /// FPDFPageObj_SetMatrix replaces it.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPageObj_Transform(IntPtr pageObj, double a, double b, double c, double d, double e, double f);

        // image data extraction (for lossless embedding into new page)
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern uint FPDFImageObj_GetImageFilter(IntPtr imageObj, int index, byte[] buffer, uint length);
        /// <summary>
        /// Returns the size of the raw data; a first call with a null buffer or length 0 gives the
        /// size to allocate, then a second call fills the buffer.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern uint FPDFImageObj_GetImageDataRaw(IntPtr imageObj, byte[] buffer, uint length);
        /// <summary>
        /// Reads a JPEG through the FPDF_FILEACCESS callbacks and stores it in the image object
        /// without decoding it.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFImageObj_LoadJpegFileInline(IntPtr pageHandles, int count, IntPtr imageObj, IntPtr fileAccess);

        // FPDF_FILEACCESS for LoadJpegFileInline
        [StructLayout(LayoutKind.Sequential)]
        public struct FPDF_FILEACCESS
        {
            /// <summary>
            /// Total length in bytes of the data the callback serves.
            /// </summary>
            public uint m_FileLen;
            /// <summary>
            /// Function pointer to a GetBlockProc; m_Param is handed back to it unchanged on every
            /// call.
            /// </summary>
            public IntPtr m_GetBlock;
            public IntPtr m_Param;
        }

        // FPDF_FILEWRITE for SaveAsCopy (FPDF_SaveAsCopy takes a pointer to this struct, not the struct itself)
        [StructLayout(LayoutKind.Sequential)]
        public struct FPDF_FILEWRITE
        {
            /// <summary>
            /// pdfium expects 1 here.
            /// </summary>
            public int version;
            /// <summary>
            /// Function pointer to a WriteBlockProc; pdfium passes the address of this struct back
            /// to it as pThis.
            /// </summary>
            public IntPtr WriteBlock;
        }

        /// <summary>
        /// Callback for FPDF_FILEACCESS: copies size bytes from position into pBuf and returns
        /// non-zero on success. A delegate turned into a function pointer must stay referenced
        /// until pdfium stops calling it, or the garbage collector can free it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GetBlockProc(IntPtr param, uint position, IntPtr pBuf, uint size);

        /// <summary>
        /// Callback for FPDF_FILEWRITE: receives each chunk of output during FPDF_SaveAsCopy and
        /// returns non-zero to go on.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WriteBlockProc(IntPtr pThis, IntPtr pData, uint size);

        /// <summary>
        /// Shared lock for callers to hold around pdfium work; it is unrelated to _libGate.
        /// </summary>
        public static readonly object Gate = new object(); // pdfium API is not thread-safe per instance

        /// <summary>
        /// Appends a terminator so native code sees a C string: "a.pdf" gives 6 bytes, and a null
        /// string gives only the terminator, which is an empty string rather than a null pointer.
        /// </summary>
        public static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        public static void EnsureLibrary()
        {
            // Fast path: once initialised, no lock is taken.
            if (_libReady) return;
            lock (_libGate)
            {
                // Rechecked inside the lock so two threads that both passed the first check cannot
                // initialise twice.
                if (_libReady) return;
                // A missing or wrong-bitness pdfium.dll first shows up here as a load exception,
                // and each kind becomes an InvalidOperationException with a message for the user.
                try { FPDF_InitLibrary(); }
                catch (DllNotFoundException) { throw new InvalidOperationException("PDF 引擎 pdfium.dll 缺失，请重新安装本程序（不要单独拷贝 exe）。"); }
                catch (BadImageFormatException) { throw new InvalidOperationException("PDF 引擎与当前系统位数不匹配（本程序需要 64 位 Windows）。"); }
                // Set only after a successful init, so after a failure the next call tries again.
                _libReady = true;
            }
        }
    }
}
