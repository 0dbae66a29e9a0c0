/*
 * Turns a PDF page selection into image files. ParsePageSpec and ParseParts turn typed page
 * numbers into zero-based indexes. ExportImages renders and saves one file per page.
 * ExportLongImage measures every page, groups pages into chunks that stay within MAX_LONG_PIXELS,
 * and stacks each chunk on a white BGRA canvas through FillWhite and Blit. Both exporters open a
 * PdfDoc, throw IOException with OpenFailText's message on a nonzero code, create the output
 * folder and pass pixels to SaveBitmap, which encodes PNG or JPEG at the requested DPI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvaLio.PdfHelper
{
    // 图片输出管线：批量渲染、合成长图、保存。
    // 长图按 24,000,000 总像素分片，各片各自成图。
    public static class RenderExport
    {
        /// <summary>
        /// The limit applies to widest page width times total height of one stitched image, not to
        /// each page.
        /// </summary>
        public const int MAX_LONG_PIXELS = 24000000;

        // 解析 "全部 / 1-3,7,10-12" 这样的页码列表 → 去重升序索引；错误返回 null。
        public static List<int> ParsePageSpec(string spec, int pageCount, out string error)
        {
            error = null;
            var list = new List<int>();
            string s = spec == null ? "" : spec.Trim();
            // With pageCount 0 this returns an empty list rather than an error.
            if (s.Length == 0 || s == "全部" || s.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 0; i < pageCount; i++) list.Add(i);
                return list;
            }
            List<int[]> parts = ParseParts(s, pageCount, out error);
            if (parts == null) return null;
            foreach (int[] g in parts)
                for (int v = g[0]; v <= g[1]; v++) if (!list.Contains(v)) list.Add(v);
            list.Sort();
            return list;
        }

        // 逗号分段，每段 "n" 或 "a-b"（1 起）→ 0 起的 {首, 尾}，照写的顺序、不去重；错误返回 null。
        // 拆分、提取页面（PdfCompose）也用它。
        internal static List<int[]> ParseParts(string s, int pageCount, out string error)
        {
            error = null;
            var list = new List<int[]>();
            // Full-width comma, enumeration comma and space all become separators, so "1 3、5"
            // yields three parts; RemoveEmptyEntries drops the blanks left by doubled separators.
            s = (s ?? "").Replace('，', ',').Replace('、', ',').Replace(' ', ',');
            foreach (string part in s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                // A leading dash gives dash 0 and falls to the single-number branch, where "-3"
                // parses as -3 and fails the range check.
                int dash = p.IndexOf('-');
                if (dash > 0)
                {
                    int a, b;
                    // "2-3-4" fails because "3-4" is not an integer; "5-2" fails b < a; "2-5" in a
                    // 4-page file fails b > pageCount.
                    if (!int.TryParse(p.Substring(0, dash), out a) || !int.TryParse(p.Substring(dash + 1), out b)
                        || a < 1 || b < a || b > pageCount)
                    {
                        error = "页码范围写法不对：" + p + "（本文件共 " + pageCount + " 页）";
                        return null;
                    }
                    // Stored zero-based and inclusive: "2-5" becomes {1,4}.
                    list.Add(new int[] { a - 1, b - 1 });
                }
                else
                {
                    int v;
                    if (!int.TryParse(p, out v) || v < 1 || v > pageCount)
                    {
                        error = "页码超出范围：" + p + "（本文件共 " + pageCount + " 页）";
                        return null;
                    }
                    list.Add(new int[] { v - 1, v - 1 });
                }
            }
            // Reached only when the input held nothing but separators, such as ",,".
            if (list.Count == 0) { error = "没有解析出任何页码。"; return null; }
            return list;
        }

        /// <summary>
        /// Maps a nonzero code from PdfDoc.Open to a user message; unknown codes are shown with
        /// their number.
        /// </summary>
        public static string OpenFailText(int err)
        {
            switch (err)
            {
                case Pdfium.ERR_PASSWORD: return "该文档已加密，需要密码才能处理。";
                case Pdfium.ERR_FILE: return "文件不存在或无法读取。";
                case Pdfium.ERR_FORMAT: return "不是有效的 PDF 文档。";
                case Pdfium.ERR_SECURITY: return "文档受安全策略限制，无法处理。";
                default: return "打开失败（错误码 " + err + "）。";
            }
        }

        // 逐页导出为图片。
        public static ExportResult ExportImages(ExportRequest req, List<int> pages, Action<int, int> onProgress)
        {
            var res = new ExportResult();
            res.Pages = pages.Count;
            using (var doc = new PdfDoc())
            {
                int err = doc.Open(req.SourcePath, req.Password);
                if (err != 0) throw new IOException(OpenFailText(err));
                Directory.CreateDirectory(req.OutDir);
                // Padding width follows the document's page count, at least 2: a 150-page file
                // names page 7 "_p007", a 9-page file "_p07", so names sort in page order.
                int digits = Math.Max(2, doc.PageCount.ToString().Length);
                // Scale is relative to 96 DPI: 300 DPI gives 3.125.
                double scale = req.Dpi / 96.0;
                for (int k = 0; k < pages.Count; k++)
                {
                    var img = doc.RenderPageBytes(pages[k], scale, 0);
                    // A skipped page also gets no progress call, so the last reported count can be
                    // below pages.Count.
                    if (img == null) continue;          // 单页渲染失败：跳过
                    string name = req.BaseName + "_p" + (pages[k] + 1).ToString("D" + digits)
                                + (req.Jpeg ? ".jpg" : ".png");
                    string path = Path.Combine(req.OutDir, name);
                    SaveBitmap(img.Pixels, img.Width, img.Height, req.Dpi, path, req.Jpeg, req.JpegQuality);
                    res.Files.Add(path);
                    if (onProgress != null) onProgress(k + 1, pages.Count);
                }
            }
            return res;
        }

        // 竖向拼接长图。单张像素总数上限 MAX_LONG_PIXELS；超过则按页边界分片。
        public static ExportResult ExportLongImage(ExportRequest req, List<int> pages, Action<int, int> onProgress)
        {
            var res = new ExportResult();
            res.Pages = pages.Count;
            using (var doc = new PdfDoc())
            {
                int err = doc.Open(req.SourcePath, req.Password);
                if (err != 0) throw new IOException(OpenFailText(err));
                Directory.CreateDirectory(req.OutDir);
                double scale = req.Dpi / 96.0;

                int n = pages.Count;
                var wOf = new int[n];                           // 渲染后像素宽高
                var hOf = new int[n];
                int cellW = 1;
                for (int k = 0; k < n; k++)
                {
                    double pw, ph;
                    doc.GetPageSize(pages[k], out pw, out ph);
                    // Points to pixels is pw / 72 × Dpi; 595 pt at 150 DPI gives round(1239.6) =
                    // 1240.
                    wOf[k] = Math.Max(1, (int)Math.Round(pw / 72.0 * 96.0 * scale));
                    hOf[k] = Math.Max(1, (int)Math.Round(ph / 72.0 * 96.0 * scale));
                    // RenderPageBytes caps a page at 8192 px a side and 12 M px in all; a capped
                    // slot is worked out the same way, so a large page (A3 at 300 DPI) fills it.
                    int cw = Math.Max(1, (int)(pw / 72.0 * 96.0 * scale)), ch = Math.Max(1, (int)(ph / 72.0 * 96.0 * scale));
                    double f = PdfDoc.CapFactor(cw, ch);
                    if (f < 1) { wOf[k] = Math.Max(1, (int)(cw * f)); hOf[k] = Math.Max(1, (int)(ch * f)); }
                    // The widest page sets the canvas width for every chunk, even chunks whose own
                    // pages are narrower.
                    if (wOf[k] > cellW) cellW = wOf[k];
                }

                // 按总像素分片
                var chunks = new List<List<int>>();
                var cur = new List<int>();
                long curPix = 0;
                for (int k = 0; k < n; k++)
                {
                    // Requiring cur.Count > 0 means each chunk gets at least one page, so one page
                    // over the limit still forms a chunk of its own. Example: cellW 2480 and
                    // heights 3508 give 17.4 M for two pages and 26.1 M for three, so chunks hold
                    // two pages.
                    if (cur.Count > 0 && (curPix + hOf[k]) * cellW > MAX_LONG_PIXELS)
                    {
                        chunks.Add(cur);
                        cur = new List<int>();
                        curPix = 0;
                    }
                    cur.Add(k);
                    curPix += hOf[k];
                }
                if (cur.Count > 0) chunks.Add(cur);
                res.Chunks = chunks.Count;

                int done = 0;
                for (int ci = 0; ci < chunks.Count; ci++)
                {
                    var list = chunks[ci];                      // 索引 k（pages 数组里的下标）
                    int totalH = 0;
                    for (int i = 0; i < list.Count; i++) totalH += hOf[list[i]];
                    // long keeps width × height from overflowing before the size check.
                    long totalPix = (long)cellW * totalH;
                    // 4 字节/像素
                    if (totalPix * 4 > int.MaxValue)
                        throw new IOException("这张长图太大，无法在内存中拼接。");
                    // The int.MaxValue check above lets this cast and allocation proceed only when
                    // the byte count fits an int.
                    var canvas = new byte[(int)(totalPix * 4)];
                    FillWhite(canvas);

                    int yOff = 0;
                    for (int i = 0; i < list.Count; i++)
                    {
                        int k = list[i];
                        // A failed page keeps its white slot of height hOf[k], so later pages stay
                        // at their computed offsets.
                        var img = doc.RenderPageBytes(pages[k], scale, 0);   // 单页渲染失败：保持空白
                        if (img != null)
                        {
                            // Example: cellW 2480 and page width 1240 give xOff 620.
                            int xOff = (cellW - img.Width) / 2;              // 各页按最宽对齐居中
                            Blit(canvas, cellW, img, xOff, yOff);
                        }
                        yOff += hOf[k];
                        // done runs across all chunks, so progress goes from 1 to n over the whole
                        // export, not per chunk.
                        done++;
                        if (onProgress != null) onProgress(done, n);
                    }

                    // 各片各自成图
                    string suffix = chunks.Count > 1 ? "_" + (ci + 1).ToString("D2") : "";
                    string name = req.BaseName + suffix + (req.Jpeg ? ".jpg" : ".png");
                    string path = Path.Combine(req.OutDir, name);
                    // 同名图片已在（比如转成这份 PDF 的原图）就加时间，不覆盖它
                    if (File.Exists(path)) path = Path.Combine(req.OutDir, req.BaseName + suffix + "_" + DateTime.Now.ToString("HHmmss") + (req.Jpeg ? ".jpg" : ".png"));
                    SaveBitmap(canvas, cellW, totalH, req.Dpi, path, req.Jpeg, req.JpegQuality);
                    res.Files.Add(path);
                }
            }
            return res;
        }

        private static void FillWhite(byte[] buf)
        {
            // BGRA 全 0xFF = 不透明白，按 4 KB 分批拷贝。
            var seed = new byte[4096];
            // 0xFF in every byte is opaque white in BGRA.
            for (int i = 0; i < seed.Length; i++) seed[i] = 0xFF;
            int done = 0;
            while (done < buf.Length)
            {
                // The final copy covers just the remainder when the buffer length is not a
                // multiple of 4096.
                int n = Math.Min(seed.Length, buf.Length - done);
                Buffer.BlockCopy(seed, 0, buf, done, n);
                done += n;
            }
        }

        // 整页像素逐行拷进画布的 (xOff, yOff)
        private static void Blit(byte[] canvas, int canvasW, RenderedBytes page, int xOff, int yOff)
        {
            int rowBytes = page.Width * 4;
            for (int r = 0; r < page.Height; r++)
            {
                // Each canvas row is canvasW × 4 bytes; the page row lands on canvas row yOff + r,
                // shifted right by xOff pixels.
                int dst = ((yOff + r) * canvasW + xOff) * 4;
                Buffer.BlockCopy(page.Pixels, r * rowBytes, canvas, dst, rowBytes);
            }
        }

        private static void SaveBitmap(byte[] bgra, int w, int h, double dpi, string path, bool jpeg, int quality)
        {
            // Bgr32 ignores the fourth byte, so alpha is not used; converting to Bgr24 drops that
            // byte before encoding.
            BitmapSource src = BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Bgr32, null, bgra, w * 4);
            BitmapSource final = new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);
            BitmapEncoder enc;
            if (jpeg)
            {
                // Quality is clamped to 40..100: 20 becomes 40, 120 becomes 100.
                enc = new JpegBitmapEncoder { QualityLevel = Math.Max(40, Math.Min(100, quality)) };
            }
            else enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(final));
            // FileMode.Create replaces an existing file at path.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                enc.Save(fs);
        }
    }

    public enum CompressLevel
    {
        Lossless = 0,
        Standard = 1,
        Strong = 2,
    }
}
