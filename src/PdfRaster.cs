/*
 * Flattens a PDF into images. Each page is rendered by PdfDoc at a DPI chosen from its size and
 * saved as a JPEG in a per-call temp folder. Each JPEG is described by an ImagePageGeom that fills
 * its page, and the list is then handed to PdfImageWriter.Write to produce the output.
 * TextCharCount separately counts extractable characters through Pdfium under its shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 「文字栅格化」背后的机械步骤。每页 PDF 按 150/200 DPI 渲染为 JPEG，再逐页写回 PDF。
    /// </summary>
    internal static class PdfRaster
    {
        public const int DPI_BASE = 150;
        public const int DPI_DENSE = 200;
        private const int JPEG_Q = 82;
        private const double DENSE_SIDE_PT = 430;

        /// <summary>短边小于 DENSE_SIDE_PT 的小页面用更高 DPI 渲染。</summary>
        public static int PickDpi(double wPt, double hPt)
        {
            // Example: A5 at 420x595 pt gets 200 DPI, and A4 at 595x842 gets 150. A zero or
            // negative short side, such as an unknown size, also gets 150.
            double shortSide = Math.Min(wPt, hPt);
            return shortSide > 0 && shortSide < DENSE_SIDE_PT ? DPI_DENSE : DPI_BASE;
        }

        public static void Rasterize(string inPdf, string outPdf, Action<int, int> onProgress)
        {
            // The GUID name gives each call its own folder. The finally block deletes it whether
            // or not writing succeeded.
            string tmp = Path.Combine(Path.GetTempPath(), "ygraster_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                var geos = new List<ImagePageGeom>();
                using (var d = new PdfDoc())
                {
                    int ec = d.Open(inPdf, null);
                    if (ec != 0) throw new IOException("打不开源文件（错误码 " + ec + "）");
                    int n = d.PageCount;
                    if (n <= 0) throw new IOException("源文件里没有页面");
                    for (int i = 0; i < n; i++)
                    {
                        double wPt, hPt; d.GetPageSize(i, out wPt, out hPt);
                        int dpi = PickDpi(wPt, hPt);
                        // dpi / 96.0 is the scale passed to the renderer; for example, 150 DPI
                        // gives 1.5625.
                        var rb = d.RenderPageBytes(i, dpi / 96.0, 0);
                        if (rb == null || rb.Width <= 0 || rb.Height <= 0)
                            throw new IOException("第 " + (i + 1) + " 页渲染失败");
                        // Zero-padded names such as 00000.jpg keep the files in page order.
                        string jpg = Path.Combine(tmp, i.ToString("D5") + ".jpg");
                        WriteJpeg(rb, jpg);
                        var g = new ImagePageGeom();
                        g.Path = jpg;
                        g.PixelW = rb.Width; g.PixelH = rb.Height;
                        g.PageW = rb.PageWidthPt; g.PageH = rb.PageHeightPt;
                        // Example: a 612x792 pt page at 150 DPI renders 1275x1650, whose ratio of
                        // 0.7727 matches, so the reported size is kept. When the ratios differ by
                        // more than 2% of the page ratio, the size is rebuilt from the pixels, so
                        // 1275 × 72 / 150 = 612 pt.
                        if (g.PageW <= 0 || g.PageH <= 0 ||
                            Math.Abs((double) rb.Width / rb.Height - g.PageW / g.PageH) > 0.02 * (g.PageW / g.PageH))
                        { g.PageW = rb.Width * 72.0 / dpi; g.PageH = rb.Height * 72.0 / dpi; }   // 页面尺寸缺失或与像素比例不符时，按渲染 DPI 反推
                        g.DispX = 0; g.DispY = 0; g.DispW = g.PageW; g.DispH = g.PageH;   // 图片铺满整页
                        // Passthrough asks BuildJpeg to embed the file as is. BuildJpeg still
                        // checks for three components and otherwise decodes and re-encodes at
                        // quality 82. PixelW/PixelH are the rendered size, so the declared Width
                        // and Height match the JPEG.
                        g.Passthrough = true; g.Orient = 1;
                        geos.Add(g);
                        // Callback exceptions are swallowed. Progress covers rendering only, since
                        // Write is given no callback.
                        if (onProgress != null) { try { onProgress(i + 1, n); } catch { } }
                    }
                }
                PdfImageWriter.Write(outPdf, geos, JPEG_Q, null);
            }
            finally
            {
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
        }

        /// <summary>
        /// The stride is Width × 4 because Bgr32 uses four bytes per pixel, the fourth being
        /// ignored. rb.Pixels must therefore hold at least Width × Height × 4 bytes.
        /// </summary>
        private static void WriteJpeg(RenderedBytes rb, string path)
        {
            // 渲染结果按 Bgr32 解释，直接编码为 JPEG。
            var bmp = BitmapSource.Create(rb.Width, rb.Height, 96, 96,
                PixelFormats.Bgr32, null, rb.Pixels, rb.Width * 4);
            bmp.Freeze();
            var enc = new JpegBitmapEncoder();
            enc.QualityLevel = JPEG_Q;
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                enc.Save(fs);
        }

        /// <summary>统计源 PDF 全部页中能抽出的字符总数；-1=打不开。</summary>
        public static int TextCharCount(string pdf, string password)
        {
            // All native calls here, including library loading, run while holding Pdfium.Gate.
            lock (Pdfium.Gate)
            {
                Pdfium.EnsureLibrary();
                var doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(pdf),
                    password == null ? null : Pdfium.Utf8(password));
                if (doc == IntPtr.Zero) return -1;
                int total = 0;
                try
                {
                    int n = Pdfium.FPDF_GetPageCount(doc);
                    for (int i = 0; i < n; i++)
                    {
                        var pg = Pdfium.FPDF_LoadPage(doc, i);
                        // Pages that fail to load, or yield no text page, add nothing. Each text
                        // page and page is closed in finally, and the document in the outer
                        // finally, even if counting throws.
                        if (pg == IntPtr.Zero) continue;
                        IntPtr tp = IntPtr.Zero;
                        try { tp = Pdfium.FPDFText_LoadPage(pg); if (tp != IntPtr.Zero) total += Pdfium.FPDFText_CountChars(tp); }
                        finally { if (tp != IntPtr.Zero) Pdfium.FPDFText_ClosePage(tp); Pdfium.FPDF_ClosePage(pg); }
                    }
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
                return total;
            }
        }
    }

    /// <summary>
    /// Holds the outcome for one file. Ok is true exactly when Error is null, so Skipped and
    /// Rasterized do not affect it.
    /// </summary>
    public sealed class SecureResult
    {
        public string SrcPath, OutPath;
        public long SrcBytes, OutBytes;
        public int Pages;
        public string Note;
        public bool Skipped;
        public bool Rasterized;
        public string Error;
        public bool Ok { get { return Error == null; } }
    }
}
