/*
 * Keeps one pdfium document open for page-size queries and rendering. A page is rendered into a
 * white-backed Bgr32 byte buffer sized from its points, the scale and the rotation, which
 * RenderPage can wrap in a WPF WriteableBitmap. Open must succeed before the page methods are
 * used. Every call takes the shared pdfium lock, and Close or Dispose releases the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 单页渲染结果（WPF 位图）。
    /// </summary>
    public class RenderedPage
    {
        public WriteableBitmap Bitmap;
        public int PixelWidth;       // 渲染像素宽（已按 rotate 交换长宽）
        public int PixelHeight;
        public double PageWidthPt;   // 已按 rotate 交换长宽的页面尺寸（PDF 点）
        public double PageHeightPt;
    }

    public class RenderedBytes
    {
        public byte[] Pixels;        // Bgr32，宽×4 紧凑，无 stride 间距
        public int Width, Height;
        public double PageWidthPt, PageHeightPt;
    }

    /// <summary>
    /// 一份打开着的 PDF：保持文档句柄，供渲染和取页尺寸共用；所有调用都串行进同一把锁。
    /// </summary>
    public class PdfDoc : IDisposable
    {
        // PDFium 不可重入，全程序共用 Pdfium.Gate 串行化。
        private readonly object _gate = Pdfium.Gate;

        /// <summary>
        /// Zero until Open succeeds, and zero again after Close.
        /// </summary>
        private IntPtr _doc;
        public int PageCount { get; private set; }
        public string Path { get; private set; }
        public string Password { get; private set; }

        /// <summary>
        /// Returns 0 on success or a pdfium error code; on failure the previous document, path and
        /// password stay as they were.
        /// </summary>
        public int Open(string path, string password)
        {
            lock (_gate)
            {
                Pdfium.EnsureLibrary();
                IntPtr doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(path),
                    password == null ? null : Pdfium.Utf8(password));
                if (doc == IntPtr.Zero)
                    return Pdfium.FPDF_GetLastError();

                int n = Pdfium.FPDF_GetPageCount(doc);
                // A document with no pages is closed and reported as a format error.
                if (n <= 0) { Pdfium.FPDF_CloseDocument(doc); return Pdfium.ERR_FORMAT; }

                // The new handle is loaded before the old one is closed, so a failed Open leaves
                // the current document usable.
                if (_doc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(_doc);
                _doc = doc;
                PageCount = n;
                Path = path;
                Password = password;
                return 0;
            }
        }

        public void GetPageSize(int index, out double wPt, out double hPt)
        {
            lock (_gate)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
                // 595 × 842 points (A4) is returned when the page cannot be loaded.
                wPt = 595; hPt = 842;
                if (page == IntPtr.Zero) return;
                try { wPt = Pdfium.FPDF_GetPageWidth(page); hPt = Pdfium.FPDF_GetPageHeight(page); }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        /// <param name="rotate">Rotate* 值 0..3；交换后的页面尺寸用于算位图</param>
        public RenderedPage RenderPage(int index, double scale, int rotate)
        {
            RenderedBytes b = RenderPageBytes(index, scale, rotate);
            if (b == null) return null;
            var rp = new RenderedPage();
            rp.PixelWidth = b.Width; rp.PixelHeight = b.Height;
            rp.PageWidthPt = b.PageWidthPt; rp.PageHeightPt = b.PageHeightPt;
            rp.Bitmap = new WriteableBitmap(b.Width, b.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null);
            // The stride is Width × 4 because RenderedBytes rows are packed with no padding.
            rp.Bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, b.Width, b.Height),
                b.Pixels, b.Width * 4, 0);
            return rp;
        }

        /// <summary>每边不超过 8192，总像素不超过 1200 万：返回要乘的缩小系数（不用缩时为 1）。</summary>
        internal static double CapFactor(int pixW, int pixH)
        {
            // E.g. for 10000 × 5000, f = 0.8192 brings both sides to 8192 or less, but 10000 ×
            // 5000 × 0.8192² ≈ 33.6 million is over 12 million, so f becomes √(12e6 ÷ 50e6) ≈
            // 0.49, about 4898 × 2449.
            double f = Math.Min(1.0, Math.Min(8192.0 / pixW, 8192.0 / pixH));
            if ((long)pixW * pixH * f * f > 1.2e7)
                f = Math.Sqrt(1.2e7 / ((double)pixW * pixH));
            return f;
        }

        /// <summary>
        /// 把一页渲染成 Bgr32 字节：每边不超过 8192 像素、总像素不超过 1200 万；
        /// 超过 16000 像素或失败时返回 null。
        /// </summary>
        public RenderedBytes RenderPageBytes(int index, double scale, int rotate)
        {
            lock (_gate)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
                if (page == IntPtr.Zero) return null;
                try
                {
                    double wPt = Pdfium.FPDF_GetPageWidth(page);
                    double hPt = Pdfium.FPDF_GetPageHeight(page);
                    bool swap = rotate == 1 || rotate == 3;   // 顺时针 90° / 270°
                    double eW = swap ? hPt : wPt, eH = swap ? wPt : hPt;
                    // Points become pixels at 96 per inch before the scale is applied; e.g. a
                    // 595-pt A4 width at scale 1 gives 793 pixels.
                    int pixW = Math.Max(1, (int)(eW / 72.0 * 96.0 * scale));
                    int pixH = Math.Max(1, (int)(eH / 72.0 * 96.0 * scale));

                    double f = CapFactor(pixW, pixH);
                    pixW = Math.Max(1, (int)(pixW * f));
                    pixH = Math.Max(1, (int)(pixH * f));

                    if (pixW > 16000 || pixH > 16000) return null;
                    IntPtr bmp = Pdfium.FPDFBitmap_Create(pixW, pixH, /*alpha*/0);
                    if (bmp == IntPtr.Zero) return null;
                    // The bitmap has no alpha, so it is filled white first to give the page a
                    // white background.
                    Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, pixW, pixH, 0xFFFFFFFFu);
                    // 渲染标志 0x07：注释 | LCD 文字 | 不用系统原生文字
                    Pdfium.FPDF_RenderPageBitmap(bmp, page, 0, 0, pixW, pixH, rotate, 0x07);

                    var rb = new RenderedBytes();
                    rb.Width = pixW; rb.Height = pixH;
                    rb.PageWidthPt = eW; rb.PageHeightPt = eH;
                    rb.Pixels = new byte[pixW * pixH * 4];
                    IntPtr pBuf = Pdfium.FPDFBitmap_GetBuffer(bmp);
                    // The copy reads Width × Height × 4 bytes, the packed layout that
                    // RenderedBytes describes.
                    Marshal.Copy(pBuf, rb.Pixels, 0, rb.Pixels.Length);
                    Pdfium.FPDFBitmap_Destroy(bmp);
                    return rb;
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        public void Close()
        {
            lock (_gate)
            {
                // Zeroing the handle makes a second Close or Dispose do nothing.
                if (_doc != IntPtr.Zero) { Pdfium.FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
            }
        }

        public void Dispose() { Close(); }
    }

    /// <summary>图片→PDF 的页几何</summary>
    public class ImagePageGeom
    {
        public string Path;
        public int PixelW, PixelH;          // 渲染后的位图
        public double PageW, PageH;         // 页面点
        // 显示矩形（左上角原点、Y 向下）
        public double DispX, DispY, DispW, DispH;
        public bool Passthrough;            // 原图字节直接嵌入，不重编码
        public int Orient = 1;              // EXIF 方向，旋转尺寸要用
    }
}
