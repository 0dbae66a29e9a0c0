/*
 * Shrinks PDFs in one of two ways: a qpdf structure rewrite for Lossless, or a pdfium pass for the
 * other levels. The pdfium pass measures each image's effective dpi from its placement matrix and
 * swaps images above the level's target for a downsampled JPEG before saving. Compress handles one
 * file and sets NoGain by comparing sizes. CompressFolder runs Compress on each PDF of a folder
 * under the shared pdfium lock and adds the results into a CompressBatchResult. Replacement JPEG
 * bytes reach pdfium through a callback that reads pinned arrays, so each pin is freed only after
 * the document is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SolvaLio.PdfHelper
{
    /// <summary>文件夹批量压缩的汇总结果。</summary>
    public class CompressBatchResult
    {
        public string OutDir;
        /// <summary>
        /// Totals count a NoGain file at its source size on both sides, so only real savings show
        /// up; e.g. a 10 MB file with no gain plus a 10 MB file cut to 6 MB gives SrcTotal 20 MB,
        /// OutTotal 16 MB, SavedTotal 4 MB, 20%.
        /// </summary>
        public long SrcTotal;
        public long OutTotal;
        public int NoGainCount;

        /// <summary>
        /// Counts only files that produced an item; skipped names are kept in Skipped and are not
        /// included.
        /// </summary>
        public int DoneCount
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Clamped at zero so the total never reports a negative saving.
        /// </summary>
        public long SavedTotal
        {
            get { return Math.Max(0L, SrcTotal - OutTotal); }
        }

        public double SavedPercent
        {
            get
            {
                // An empty batch (SrcTotal 0) reports 0% instead of dividing by zero.
                if (SrcTotal > 0L) return 100d * SavedTotal / SrcTotal;
                return 0d;
            }
        }

        public List<CompressBatchItem> Items = new List<CompressBatchItem>();
        public List<string> Skipped = new List<string>();
    }

    /// <summary>单个文件的压缩结果。</summary>
    public class CompressResult
    {
        public string OutPath;
        public long SrcBytes;
        public long OutBytes;               // NoGain 删掉产物后为 0
        public int Pages;
        public bool NoGain;

        // 图片统计：只有「标准 / 强力」会扫图片
        public int ImagesTotal, ImagesSkipped, ImagesKept, ImagesRecompressed;
        /// <summary>
        /// Median of Dpis, rounded and clamped to 1..9999 by MedianDpi; 0 when no image dpi was
        /// measured, as at Lossless.
        /// </summary>
        public int DpiTypical;
        /// <summary>
        /// One entry for each image whose dpi was computed, kept ones included; images skipped
        /// before the dpi step add nothing.
        /// </summary>
        public List<double> Dpis = new List<double>();

        public long Saved
        {
            get { return Math.Max(0L, SrcBytes - OutBytes); }
        }

        public double SavedPercent
        {
            get { return SrcBytes > 0L ? 100d * Saved / SrcBytes : 0d; }
        }
    }

    /// <summary>文件夹批量压缩里的一项。</summary>
    public class CompressBatchItem
    {
        public string SrcPath;
        public string OutPath;              // 没变小时为 null
        public long SrcBytes, OutBytes;
        public bool NoGain;
        /// <summary>
        /// Per-file statistics from Compress, kept even when the product itself was discarded.
        /// </summary>
        public CompressResult Stat;
    }

    /// <summary>
    /// 整体压缩：
    ///   逐页扫图片对象 → 按「图片像素 ÷ 它在页面上的物理尺寸」算出有效分辨率 →
    ///   只有高于目标就重采样 → 重编码回 JPEG → 把原图流替换掉 → 另存。
    /// </summary>
    public static class PdfCompress
    {
        /// <summary>
        /// Same lock object PdfDoc uses, so compression and page rendering never call pdfium at the
        /// same time; Monitor locks are re-entrant, which lets CompressFolder hold it while
        /// Compress locks it again.
        /// </summary>
        private static readonly object _gate = Pdfium.Gate;

        /// <summary>
        /// Keeps one replacement JPEG alive for pdfium: Fa is the unmanaged FPDF_FILEACCESS block
        /// and Data pins the byte array its callback reads; ReleasePins frees both.
        /// </summary>
        private sealed class JpegPin
        {
            public IntPtr Fa;
            public GCHandle Data;
        }

        /// <summary>按压缩档铺参数。只有「标准 / 强力」会走到这里；其它档给 0。</summary>
        public static void LevelParams(CompressLevel level, out int targetDpi, out int quality)
        {
            // Any level other than these two, Lossless included, gets 0 for both values.
            switch (level)
            {
                case CompressLevel.Standard:
                    targetDpi = 150;
                    quality = 80;
                    break;
                case CompressLevel.Strong:
                    targetDpi = 96;
                    quality = 66;
                    break;
                default:
                    targetDpi = 0;
                    quality = 0;
                    break;
            }
        }

        /// <summary>
        /// 默认版：产物没变小就删掉产物文件。
        /// </summary>
        public static CompressResult Compress(string src, string password,
                                              CompressLevel level, string outPath,
                                              Action<int, int> onProgress)
        {
            // Passes discardIfLarger as true, so a product that is not smaller than the source is
            // deleted.
            return Compress(src, password, level, outPath, onProgress, true);
        }

        /// <summary>
        /// level：无损=只瘦骨架 / 标准=降采样150+q80 / 强力=降采样96+q66（按档走不同算法）。
        /// discardIfLarger 为真时，若产物 ≥ 源体积（负优化）就删掉产物文件、OutBytes 置 0、
        /// NoGain 置真；为假时保留现状——照样落盘、NoGain 按超没超算。
        /// </summary>
        public static CompressResult Compress(string src, string password,
                                              CompressLevel level, string outPath,
                                              Action<int, int> onProgress,
                                              bool discardIfLarger)
        {
            Pdfium.EnsureLibrary();
            var res = new CompressResult();
            // The source size is read first, so a missing source file throws before any work is
            // done.
            res.SrcBytes = new FileInfo(src).Length;
            res.OutPath = outPath;

            if (level == CompressLevel.Lossless)
            {
                // 「无损优化」：qpdf 重写底层结构，页面画面像素不动。
                QpdfResult r = Qpdf.Optimize(src, password, outPath);
                // The page count is read before the qpdf result is checked, so it comes from the
                // source even when the rewrite failed; 0 means pdfium cannot open the file
                // (encrypted or damaged), so a batch skips it as it does at Standard and Strong.
                res.Pages = CountPagesSafe(src, password);
                if (!r.Ok) { if (res.Pages == 0) throw new PdfOpenException(r.Message); throw new IOException(r.Message); }
                res.OutBytes = new FileInfo(outPath).Length;
            }
            else
            {
                int target, q;
                LevelParams(level, out target, out q);
                CompressByImages(src, password, target, q, outPath, res, onProgress);
                // A missing output counts as 0 bytes, which the check below turns into NoGain.
                res.OutBytes = File.Exists(outPath) ? new FileInfo(outPath).Length : 0;
                // Only the image path fills Dpis, so DpiTypical stays 0 for Lossless.
                res.DpiTypical = MedianDpi(res.Dpis);
            }

            // An equal size counts as no gain too; e.g. 2,000,000 bytes in and 2,000,000 out sets
            // NoGain.
            if (res.OutBytes >= res.SrcBytes || res.OutBytes <= 0)
            {
                if (discardIfLarger)
                {
                    // A failed delete is swallowed; OutBytes is still zeroed, so the caller treats
                    // the file as unchanged either way.
                    try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
                    res.OutBytes = 0;           // 面板判「未变小」的依据
                }
                res.NoGain = true;              // 输出 ≥ 源或没有产物 → 负优化
            }
            return res;
        }

        /// <summary>
        /// 同一档压缩套用到整个文件夹。
        /// 每个文件各出一份 *_压缩.pdf 进 outDir；密码一律给 null。
        /// 没变小的产物会被删掉，NoGain 置真，由呈现面板列表标注。
        /// </summary>
        public static CompressBatchResult CompressFolder(string dir, CompressLevel level,
                                                         string outDir, Action<int, int, string> onProgress)
        {
            List<string> files = PdfCompose.ListPdfFiles(dir);
            if (files.Count == 0) throw new IOException("这个文件夹里没有 PDF 文件。");
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

            var res = new CompressBatchResult();
            res.OutDir = outDir;
            // The lock is held across the whole batch, so no rendering call can run between files.
            lock (_gate)
            {
                for (int i = 0; i < files.Count; i++)
                {
                    string path = files[i];
                    string name = Path.GetFileName(path);
                    // Progress is reported twice for each file, (i, count) before and (i+1, count)
                    // after, skipped files included.
                    if (onProgress != null) onProgress(i, files.Count, name);

                    long srcLen = new FileInfo(path).Length;
                    // The output name is made unique before compressing, so an existing file in
                    // outDir is never overwritten.
                    string outPath = UniqueOut(outDir, Path.GetFileNameWithoutExtension(path) + "_压缩");
                    try
                    {
                        // null 密码：受密码保护的文件会抛 PdfOpenException → 计入 Skipped。
                        CompressResult r = Compress(path, null, level, outPath, null);
                        var item = new CompressBatchItem();
                        item.SrcPath = path;
                        item.SrcBytes = srcLen;
                        item.Stat = r;
                        // A NoGain product was already deleted by Compress, so OutPath stays null
                        // and both totals take the source size.
                        if (r.NoGain)
                        {
                            item.NoGain = true;
                            item.OutBytes = 0;
                            res.NoGainCount++;
                            // 没变小：按原大小计入合计
                            res.SrcTotal += srcLen;
                            res.OutTotal += srcLen;
                            item.OutPath = null;
                        }
                        else
                        {
                            item.OutPath = outPath;
                            item.OutBytes = r.OutBytes;
                            res.SrcTotal += srcLen;
                            res.OutTotal += r.OutBytes;
                        }
                        res.Items.Add(item);
                    }
                    catch (PdfOpenException)
                    {
                        res.Skipped.Add(name);
                    }
                    // 无损档 qpdf 处理不了的损坏文件同样跳过，不让整批中断。
                    catch (IOException)
                    {
                        res.Skipped.Add(name);
                    }
                    if (onProgress != null) onProgress(i + 1, files.Count, name);
                }
            }
            return res;
        }

        /// <summary>
        /// 有效 dpi 的真中位数（偶数取中间两个的均值）。
        /// </summary>
        private static int MedianDpi(List<double> v)
        {
            // A null or empty list gives 0, the value DpiTypical uses when no image was measured.
            if (v == null || v.Count == 0) return 0;
            double[] a = v.ToArray();
            Array.Sort(a);
            int n = a.Length;
            // E.g. dpis {300, 72, 150, 96} sort to {72, 96, 150, 300}; n is even, so m = (96 +
            // 150) / 2 = 123.
            double m = (n % 2 == 1) ? a[n / 2] : (a[n / 2 - 1] + a[n / 2]) / 2.0;
            if (m < 1) m = 1;
            if (m > 9999) m = 9999;
            return (int)Math.Round(m);
        }

        /// <summary>
        /// 批量压缩时 outDir 内不会自动防撞名：先看 {stem}.pdf 是否被占用/存在，
        /// 不行就拼 _HHmmss，再不行追加 _2、_3…；永远不覆盖已有文件。
        /// </summary>
        internal static string UniqueOut(string dir, string stem)
        {
            // E.g. for stem report_压缩 the tries are report_压缩.pdf, then report_压缩_143015.pdf, then
            // report_压缩_143015_2.pdf, _3 and so on.
            string p = Path.Combine(dir, stem + ".pdf");
            if (!File.Exists(p)) return p;
            p = Path.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
            int n = 2;
            while (File.Exists(p))
            {
                // The time is read again on each pass, so the suffix follows the current clock.
                p = Path.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss")
                                      + "_" + n + ".pdf");
                n++;
            }
            return p;
        }

        /// <summary>
        /// Returns 0 instead of throwing whenever the file cannot be opened or any call fails; the
        /// Lossless path reads 0 as an open failure.
        /// </summary>
        internal static int CountPagesSafe(string src, string password)
        {
            lock (_gate)
            {
                try
                {
                    IntPtr doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(src), Pwd(password));
                    if (doc == IntPtr.Zero) return 0;
                    int n = Pdfium.FPDF_GetPageCount(doc);
                    Pdfium.FPDF_CloseDocument(doc);
                    return n;
                }
                catch { return 0; }
            }
        }

        internal static byte[] Pwd(string p)
        {
            // An empty password becomes null, so pdfium opens the file without a password.
            return (!string.IsNullOrEmpty(p)) ? Pdfium.Utf8(p) : null;
        }

        /// <summary>
        /// Held in a static field so the delegate behind the function pointer given to pdfium is
        /// never collected while a document can still call it.
        /// </summary>
        private static readonly Pdfium.GetBlockProc _getBlock = GetBlock;

        private static void CompressByImages(string src, string password,
                                             int targetDpi, int quality,
                                             string outPath, CompressResult res,
                                             Action<int, int> onProgress)
        {
            // Load, page edits and save all happen under one lock hold, because the page handles
            // and pins belong to this open document.
            lock (_gate)
            {
                IntPtr doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(src), Pwd(password));
                if (doc == IntPtr.Zero)
                    throw new PdfOpenException(RenderExport.OpenFailText(Pdfium.FPDF_GetLastError()));
                var pins = new List<JpegPin>();
                try
                {
                    int n = Pdfium.FPDF_GetPageCount(doc);
                    // A document with no pages is reported as an open failure, which
                    // CompressFolder counts as skipped.
                    if (n <= 0) throw new PdfOpenException("这份 PDF 里没有可压缩的页面。");
                    res.Pages = n;
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr page = Pdfium.FPDF_LoadPage(doc, i);
                        if (page != IntPtr.Zero)
                        {
                            // Content is regenerated only on pages where an image was replaced,
                            // and before the page is closed, so the change becomes part of the
                            // page.
                            if (CompressPage(doc, page, targetDpi, quality, res, pins))
                                Pdfium.FPDFPage_GenerateContent(page);
                            Pdfium.FPDF_ClosePage(page);
                        }
                        // Progress advances even for a page that failed to load.
                        if (onProgress != null) onProgress(i + 1, n);
                    }
                    // Saved while the pins are still alive, since pdfium keeps the JPEG streams
                    // until the document is closed.
                    PdfCompose.SaveDocument(doc, outPath);
                }
                finally
                {
                    // The document is closed before the pins are freed; the other order would
                    // leave pdfium holding pointers to freed memory.
                    Pdfium.FPDF_CloseDocument(doc);
                    ReleasePins(pins);
                }
            }
        }

        /// <returns>本页至少替换过一幅图片 → 需要 GenerateContent</returns>
        private static bool CompressPage(IntPtr doc, IntPtr page, int targetDpi, int quality,
                                         CompressResult res, List<JpegPin> pins)
        {
            // Only image objects are counted in ImagesTotal; every other object type is passed
            // over.
            int count = Pdfium.FPDFPage_CountObjects(page);
            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                IntPtr obj = Pdfium.FPDFPage_GetObject(page, i);
                if (obj == IntPtr.Zero) continue;
                if (Pdfium.FPDFPageObj_GetType(obj) != Pdfium.PAGEOBJ_IMAGE) continue;

                res.ImagesTotal++;
                if (TryShrinkImage(doc, page, obj, targetDpi, quality, res, pins))
                    changed = true;
            }
            return changed;
        }

        private static bool TryShrinkImage(IntPtr doc, IntPtr page, IntPtr obj, int targetDpi, int quality,
                                           CompressResult res, List<JpegPin> pins)
        {
            Pdfium.FS_MATRIX m;
            // A zero return means pdfium gave no placement matrix, so the image is counted as
            // skipped.
            if (Pdfium.FPDFPageObj_GetMatrix(obj, out m) == 0) { res.ImagesSkipped++; return false; }

            // ① 物理尺寸（PDF 点）：页面里这张图实际画了多大
            double wPt = Math.Sqrt((double)m.a * m.a + (double)m.b * m.b);
            // The image is drawn by mapping the unit square through the matrix, so the lengths of
            // (a, b) and (c, d) are its drawn width and height in points, rotation or skew
            // included.
            double hPt = Math.Sqrt((double)m.c * m.c + (double)m.d * m.d);
            // Images drawn under one point in either direction are left alone.
            if (wPt < 1 || hPt < 1) { res.ImagesSkipped++; return false; }

            // ② 像素：把解码位图复制出来再编码
            IntPtr bitmap = Pdfium.FPDFImageObj_GetBitmap(obj);
            if (bitmap == IntPtr.Zero) { res.ImagesSkipped++; return false; }

            int w = Pdfium.FPDFBitmap_GetWidth(bitmap);
            int h = Pdfium.FPDFBitmap_GetHeight(bitmap);
            int stride = Pdfium.FPDFBitmap_GetStride(bitmap);
            int format = Pdfium.FPDFBitmap_GetFormat(bitmap);
            byte[] buf = null;
            if (w > 0 && h > 0 && stride > 0)
            {
                IntPtr pBuf = Pdfium.FPDFBitmap_GetBuffer(bitmap);
                if (pBuf != IntPtr.Zero)
                {
                    // The copy takes stride × height bytes, the whole buffer with row padding;
                    // EncodeJpeg skips the padding by stepping rows with stride.
                    buf = new byte[stride * h];
                    Marshal.Copy(pBuf, buf, 0, buf.Length);
                }
            }
            // The bitmap is destroyed before every early return below, so each path frees it.
            Pdfium.FPDFBitmap_Destroy(bitmap);
            if (buf == null) { res.ImagesSkipped++; return false; }

            if (format == Pdfium.FPDFBitmap_BGRA) { res.ImagesSkipped++; return false; }   // BGRA 不处理，保持原图

            // 格式 2（BGR）每像素 3 字节，1（Gray）1 字节，其余按 4 字节
            int channels = (format == 2) ? 3 : (format == 1) ? 1 : 4;

            // ③ 真实分辨率 + 只在「越过」目标时才碰
            double realDpi = w * 72.0 / wPt;
            // E.g. 1250 pixels drawn 300 pt wide give realDpi = 1250 × 72 ÷ 300 = 300; only the
            // width is measured.
            res.Dpis.Add(realDpi);
            // A 2% margin keeps images just above the target; at Standard anything up to 153 dpi
            // is kept.
            if (realDpi <= targetDpi * 1.02) { res.ImagesKept++; return false; }

            double scale = targetDpi / realDpi;
            // Continuing the example at target 150: scale is 0.5, so 1250 × 1000 pixels become 625
            // × 500.
            int dw = Math.Max(1, (int)Math.Round(w * scale));
            int dh = Math.Max(1, (int)Math.Round(h * scale));
            // Results under 24 pixels on either side count as kept and are not re-encoded.
            if (dw < 24 || dh < 24) { res.ImagesKept++; return false; }

            // GetBitmap above leaves out the image's mask, and the JPEG that replaces the image
            // carries none, so an image drawn with any transparent pixel (a seal or logo over
            // text) is kept as it is.
            IntPtr shown = Pdfium.FPDFImageObj_GetRenderedBitmap(doc, page, obj);
            // A null rendered bitmap is treated like a masked one, so the image is skipped.
            bool masked = shown == IntPtr.Zero;
            // Only a BGRA result is scanned; any other format is taken as fully opaque.
            if (!masked && Pdfium.FPDFBitmap_GetFormat(shown) == Pdfium.FPDFBitmap_BGRA)
            {
                int sw = Pdfium.FPDFBitmap_GetWidth(shown), sh = Pdfium.FPDFBitmap_GetHeight(shown);
                int ss = Pdfium.FPDFBitmap_GetStride(shown);
                var px = new byte[ss * sh];
                Marshal.Copy(Pdfium.FPDFBitmap_GetBuffer(shown), px, 0, px.Length);
                // Reads the fourth byte of each pixel as alpha and stops at the first value below
                // 255.
                for (int y = 0; y < sh && !masked; y++)
                    for (int x = 0; x < sw; x++) if (px[y * ss + x * 4 + 3] < 255) { masked = true; break; }
            }
            if (shown != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(shown);
            if (masked) { res.ImagesSkipped++; return false; }

            // ④ 区域平均降采样 + JPEG 编码
            byte[] jpg = EncodeJpeg(buf, w, h, stride, channels, dw, dh, quality);
            // A failed encode or one under 512 bytes is counted as skipped, and the original is
            // kept.
            if (jpg == null || jpg.Length < 512) { res.ImagesSkipped++; return false; }

            // With a null buffer pdfium returns the stored stream's length; a length of 0 leaves
            // out the size comparison and lets the replacement go ahead.
            uint rawLen = Pdfium.FPDFImageObj_GetImageDataRaw(obj, null, 0);
            if (rawLen > 0 && jpg.Length >= rawLen)   // 编码没变小，替换只会徒增负担
            {
                res.ImagesKept++;
                return false;
            }

            // ⑤ FPDFImageObj_LoadJpegFileInline 的第一个参数是「一页」的指针，不是文档。
            if (!ReplaceWithJpeg(page, obj, jpg, pins)) { res.ImagesSkipped++; return false; }

            res.ImagesRecompressed++;
            return true;
        }

        /// <summary>
        /// pdfium's read callback: param is the GCHandle of a pinned JPEG array, and size bytes
        /// from position are copied into pBuf; it returns 1 on success and 0 on any failure.
        /// </summary>
        private static int GetBlock(IntPtr param, uint position, IntPtr pBuf, uint size)
        {
            byte[] b;
            try
            {
                b = GCHandle.FromIntPtr(param).Target as byte[];   // 传的是钉住的字节数组
            }
            catch (Exception) { return 0; }
            if (b == null) return 0;
            // The sum is widened to ulong so position + size cannot overflow; e.g. position 100
            // and size 50 on a 120-byte array give 150 > 120, so the read fails.
            if ((ulong)position + size > (ulong)b.LongLength) return 0;   // 越界必须报失败，绝不默默拷 0
            Marshal.Copy(b, (int)position, pBuf, (int)size);
            return 1;
        }

        private static void ReleasePins(List<JpegPin> pins)
        {
            // Each free has its own try, so one failure does not stop the rest from being
            // released.
            for (int i = 0; i < pins.Count; i++)
            {
                try { if (pins[i].Fa != IntPtr.Zero) Marshal.FreeHGlobal(pins[i].Fa); }
                catch (Exception) { }
                try { if (pins[i].Data.IsAllocated) pins[i].Data.Free(); } catch (Exception) { }
            }
            pins.Clear();
        }

        private static bool ReplaceWithJpeg(IntPtr page, IntPtr obj, byte[] jpg, List<JpegPin> pins)
        {
            var pin = new JpegPin();
            // Pinned so the array's address stays fixed while pdfium reads it through GetBlock
            // after this method returns.
            pin.Data = GCHandle.Alloc(jpg, GCHandleType.Pinned);

            var fa = new Pdfium.FPDF_FILEACCESS();
            // m_FileLen gives pdfium the stream size, which matches the bound that GetBlock
            // checks.
            fa.m_FileLen = (uint)jpg.Length;
            fa.m_GetBlock = Marshal.GetFunctionPointerForDelegate(_getBlock);
            fa.m_Param = GCHandle.ToIntPtr(pin.Data);

            int sz = Marshal.SizeOf(typeof(Pdfium.FPDF_FILEACCESS));
            pin.Fa = Marshal.AllocHGlobal(sz);
            Marshal.StructureToPtr(fa, pin.Fa, false);
            pins.Add(pin);                   // pdfium 会攥着流，文档没关之前都不能放

            // 传入的是 FPDF_PAGE 指针数组，不是 FPDF_DOCUMENT。
            IntPtr p = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Marshal.WriteIntPtr(p, page);
                // A nonzero result means pdfium took the JPEG as the new data of obj.
                return Pdfium.FPDFImageObj_LoadJpegFileInline(p, 1, obj, pin.Fa) != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        /// <summary>
        /// 把原始像素缩到 (dw,dh)，按通道数编码成 JPEG 字节。
        /// 手工做区域平均降采样，再交给 JpegBitmapEncoder。
        /// </summary>
        private static byte[] EncodeJpeg(byte[] src, int sw, int sh, int stride, int ch,
                                         int dw, int dh, int quality)
        {
            // Each output pixel averages a block of about fx × fy source pixels; e.g. 1250 → 625
            // gives fx = 2, so output column x reads source columns 2x and 2x + 1.
            double fx = (double)sw / dw;
            double fy = (double)sh / dh;

            BitmapSource bmp;
            if (ch == 1)
            {
                var dst = new byte[dw * dh];
                for (int y = 0; y < dh; y++)
                {
                    int y0 = (int)(y * fy), y1 = (int)((y + 1) * fy);
                    // Each block holds at least one row and never runs past the last row; the
                    // column bounds below do the same, so n is never zero.
                    if (y1 <= y0) y1 = y0 + 1;
                    if (y1 > sh) y1 = sh;
                    for (int x = 0; x < dw; x++)
                    {
                        int x0 = (int)(x * fx), x1 = (int)((x + 1) * fx);
                        if (x1 <= x0) x1 = x0 + 1;
                        if (x1 > sw) x1 = sw;
                        long s = 0; int n = 0;
                        for (int j = y0; j < y1; j++)
                        {
                            int row = j * stride;
                            for (int i = x0; i < x1; i++) { s += src[row + i]; n++; }
                        }
                        dst[y * dw + x] = (byte)(s / n);
                    }
                }
                // Gray8 rows are packed with no padding, so the stride equals dw.
                bmp = BitmapSource.Create(dw, dh, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, dst, dw);
            }
            else
            {
                var dst = new byte[dw * dh * 3];
                for (int y = 0; y < dh; y++)
                {
                    int y0 = (int)(y * fy), y1 = (int)((y + 1) * fy);
                    if (y1 <= y0) y1 = y0 + 1;
                    if (y1 > sh) y1 = sh;
                    for (int x = 0; x < dw; x++)
                    {
                        int x0 = (int)(x * fx), x1 = (int)((x + 1) * fx);
                        if (x1 <= x0) x1 = x0 + 1;
                        if (x1 > sw) x1 = sw;
                        long b = 0, g = 0, r = 0; int n = 0;
                        for (int j = y0; j < y1; j++)
                        {
                            int row = j * stride;
                            for (int i = x0; i < x1; i++)
                            {
                                // Source pixels are ch bytes wide and read as B, G, R from their
                                // first three bytes; a fourth byte, when present, is ignored.
                                int o = row + i * ch;
                                b += src[o]; g += src[o + 1]; r += src[o + 2]; n++;
                            }
                        }
                        int k = (y * dw + x) * 3;
                        dst[k] = (byte)(b / n); dst[k + 1] = (byte)(g / n); dst[k + 2] = (byte)(r / n);
                    }
                }
                // The output is always 3-byte BGR, whatever the source channel count.
                bmp = BitmapSource.Create(dw, dh, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, dst, dw * 3);
            }

            // QualityLevel takes the level's quality, 80 at Standard and 66 at Strong.
            var enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }
    }
}
