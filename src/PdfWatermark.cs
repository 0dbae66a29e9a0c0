using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 文字水印：把一整页的平铺文字渲染成透明 PNG，再铺到每页上。
    ///
    /// 渲染只做一次（整个文档共用一张水印图），PDF 里只存一张图像
    /// + 一份所有页共用的平铺内容，文件大小几乎不随页数涨。
    ///
    /// 渲染必须走 STA 线程，其余全部可后台做。
    /// 水印图预览也用 WPF 渲染，所见即所得，不在乎跨平台一致性
    /// （水印不是拿来算文字坐标的）。
    /// </summary>
    public static class PdfWatermark
    {
        // pdfium 是单线程库，渲染/创建文档都要互斥。
        static readonly object _gate = Pdfium.Gate;

        /// <summary>
        /// 生成加水印的 PDF。同步方法（qpdf 很快）；onProgress 0~100。
        /// 输出命名/目录/覆盖由调用方定。
        /// </summary>
        public static WatermarkResult Apply(string src, string outPath, WatermarkOptions o, Action<int> onProgress)
        {
            var res = new WatermarkResult { SrcPath = src, OutPath = outPath };
            try { res.SrcBytes = new FileInfo(src).Length; } catch { res.SrcBytes = 0; }

            if (!Qpdf.Available)
            { res.Error = "缺少压缩组件 qpdf，请重新安装本程序（不要单独拷贝 exe）。"; return res; }
            if (o == null || string.IsNullOrEmpty((o.Text ?? "").Trim()))
            { res.Error = "水印文字是空的。"; return res; }

            string tmp = Path.Combine(Path.GetTempPath(), "ygwm_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tmp);
                string inPath = Path.Combine(tmp, "in.pdf");
                string markPdf = Path.Combine(tmp, "wm.pdf");
                string finalPdf = Path.Combine(tmp, "out.pdf");

                // 页数 + 页面尺寸：第一页的尺寸作为整份文档的画布。
                // 水印是每页铺满的平铺，个别页方向不同（比如有一页横放）
                // 画布用第一页就够覆盖全部正常页。
                double wPt, hPt; int pages; string geomErr;
                if (!ReadGeometry(src, o.Password, out wPt, out hPt, out pages, out geomErr))
                { res.Error = geomErr; return res; }
                if (pages <= 0) { res.Error = "这份 PDF 里没有页面。"; return res; }
                res.Pages = pages;
                Progress(onProgress, 6);

                // 1) 渲染水印层
                BitmapSource layer = RenderLayer(wPt, hPt, o);
                if (layer == null) { res.Error = "水印图渲染失败。"; return res; }
                Progress(onProgress, 34);

                // 2) 把水印图写成只有一页的 PDF（qpdf 才能当图层叠上去）
                string wmErr;
                if (!BuildWatermarkPdf(layer, wPt, hPt, markPdf, out wmErr))
                { res.Error = wmErr; return res; }
                Progress(onProgress, 52);

                // 3) qpdf 叠加：--overlay 整页铺上去，密码/范围它都会处理
                File.Copy(src, inPath, true);

                // 警告不当失败：照常让它产出，不要因为原文件小毛病把用户的水印作废。
                string args = "--warning-exit-0";
                if (!string.IsNullOrEmpty(o.Password))
                {
                    string pwFile = Path.Combine(tmp, "pw.txt");
                    // The password goes through a file, not the command line, and is written as
                    // UTF-8 without a BOM so no extra bytes join the password. The file is deleted
                    // with the temp folder.
                    File.WriteAllText(pwFile, o.Password, new UTF8Encoding(false));
                    args += " --password-file=" + Quote(pwFile);
                }
                // The one-page overlay is repeated over every target page. --to limits the target
                // pages when a range is given.
                args += " --overlay " + Quote(markPdf) + " --repeat=1-z";
                string range = NormalizeRange(o.PageRange);
                if (!string.IsNullOrEmpty(range))
                {
                    args += " --to=" + range;
                    // 只染指定页
                    res.MarkedPages = CountPages(range, pages);
                }
                else res.MarkedPages = pages;
                args += " -- " + Quote(inPath) + " " + Quote(finalPdf);

                int code; string stderr;
                Qpdf.Run(args, 600000, out code, out stderr);
                Progress(onProgress, 92);

                // Warnings exit with 0 (--warning-exit-0), so any other code is an error, and an
                // output qpdf had already begun writing is a partial file; a missing output fails too.
                if (code != 0 || !File.Exists(finalPdf))
                { res.Error = ExplainFail(code, stderr); return res; }

                // 4) 落到目标位置（先放一份到目标旁再替换）
                string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // The result is copied next to the target first, so the old file is deleted only
                // once a full copy is on the same volume.
                string tmpOut = outPath + ".tmp";
                File.Copy(finalPdf, tmpOut, true);
                if (File.Exists(outPath)) File.Delete(outPath);
                File.Move(tmpOut, outPath);
                try { res.OutBytes = new FileInfo(outPath).Length; } catch { res.OutBytes = 0; }
                Progress(onProgress, 100);
            }
            catch (Exception ex) { res.Error = "加水印失败：" + ex.Message; }
            finally
            {
                // Cleanup failures are ignored so that they never hide the real result.
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
            return res;
        }

        static void Progress(Action<int> cb, int pct)
        {
            // Exceptions thrown by the progress callback are swallowed, so a UI fault cannot abort
            // the job.
            if (cb != null) { try { cb(pct); } catch { } }
        }

        /// <summary>只读打开拿第一页尺寸和总页数（尺寸决定画布，页数决定进度）。</summary>
        static bool ReadGeometry(string src, string password, out double wPt, out double hPt, out int pages, out string err)
        {
            wPt = hPt = 0; pages = 0; err = null;
            // pdfium is shared and single-threaded, so every use holds the shared gate.
            lock (_gate)
            {
                Pdfium.EnsureLibrary();
                var doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(src),
                    string.IsNullOrEmpty(password) ? null : Pdfium.Utf8(password));
                if (doc == IntPtr.Zero)
                {
                    int e = Pdfium.FPDF_GetLastError();
                    err = e == Pdfium.ERR_PASSWORD ? "这份 PDF 有打开密码，请先解密再加水印。"
                        : e == Pdfium.ERR_FILE ? "打不开这个文件（可能被占用或没有权限）。"
                        : "这份 PDF 打不开或已损坏。";
                    return false;
                }
                try
                {
                    pages = Pdfium.FPDF_GetPageCount(doc);
                    var pg = Pdfium.FPDF_LoadPage(doc, 0);
                    if (pg == IntPtr.Zero) { err = "第一页读不出来，文件可能已损坏。"; return false; }
                    try
                    {
                        wPt = Pdfium.FPDF_GetPageWidth(pg);
                        hPt = Pdfium.FPDF_GetPageHeight(pg);
                    }
                    finally { Pdfium.FPDF_ClosePage(pg); }
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
            // Sizes under one point would make an empty or invalid canvas.
            if (wPt < 1 || hPt < 1) { err = "页面尺寸异常，无法加水印。"; return false; }
            return true;
        }

        /// <summary>
        /// 渲染一整页大小的水印层（透明底 + 平铺斜向文字）。
        /// 预览/导出共用：预览传小画布(72dpi 级别)，导出外部会再传大画布。
        /// </summary>
        public static BitmapSource RenderPreview(double wPt, double hPt, WatermarkOptions o, int dpi)
        {
            // The copy leaves out Password and PageRange and overrides Dpi, so the caller's
            // options are never modified.
            var copy = new WatermarkOptions
            {
                Text = o.Text, FontPt = o.FontPt, R = o.R, G = o.G, B = o.B,
                Alpha = o.Alpha, Angle = o.Angle, Density = o.Density, Dpi = dpi
            };
            return RenderLayer(wPt, hPt, copy);
        }

        /// <summary>整页渲染 + 导出图，统一走这里。STA 线程才能碰 WPF。</summary>
        static BitmapSource RenderLayer(double wPt, double hPt, WatermarkOptions o)
        {
            BitmapSource result = null; Exception err = null;
            var apt = System.Threading.Thread.CurrentThread.GetApartmentState();
            System.Threading.ThreadStart run = () =>
            {
                try { result = RenderCore(wPt, hPt, o); }
                catch (Exception ex) { err = ex; }
            };
            // WPF rendering needs an STA thread. On any other thread the work runs on a temporary
            // STA thread and the caller waits for it.
            if (apt == System.Threading.ApartmentState.STA) run();
            else
            {
                var th = new System.Threading.Thread(run);
                th.SetApartmentState(System.Threading.ApartmentState.STA);
                th.IsBackground = true;
                th.Start(); th.Join();
            }
            // An exception from the worker thread is rethrown on the caller's thread, so failures
            // are not lost.
            if (err != null) throw err;
            return result;
        }

        static BitmapSource RenderCore(double wPt, double hPt, WatermarkOptions o)
        {
            // ——画面分辨率自适应——
            // 导出不能糊，但也不能是几亿像素读盘死机。给一个上限，超了就按比例缩画布。
            const long MaxPixels = 40000000; // 40 MP
            // The user's font size is scaled with the page's short side and clamped to the range
            // 0.65 to 2.6, so small and huge pages get proportionate text.
            double unitScale = Math.Max(0.65, Math.Min(2.6, Math.Min(wPt, hPt) / 595.276));
            double fontPt = Math.Max(6, o.FontPt * unitScale);

            int dpi = o.Dpi;
            while (dpi > 110 && (wPt * dpi / 72.0) * (hPt * dpi / 72.0) > 12000000) dpi -= 25;
            double k = dpi / 72.0;
            int canvasW = Math.Max(8, (int)Math.Round(wPt * k));
            int canvasH = Math.Max(8, (int)Math.Round(hPt * k));
            // A hard cap of 40 MP applies on top of that. Both sides are scaled by sqrt(cap/area),
            // so the area lands on the cap and the aspect ratio is kept.
            if ((long)canvasW * canvasH > MaxPixels)
            {
                double f = Math.Sqrt((double)MaxPixels / ((double)canvasW * canvasH));
                canvasW = Math.Max(8, (int)(canvasW * f));
                canvasH = Math.Max(8, (int)(canvasH * f));
            }
            // The font size in pixels follows the final canvas width, not k, so the text stays the
            // same size relative to the page even after the cap shrinks the canvas.
            double fontPx = Math.Max(4, fontPt * (canvasW / wPt));

            var typeface = new Typeface(Palette.FontMedium, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Max(0, Math.Min(255, o.Alpha)),
                o.R, o.G, o.B));
            brush.Freeze();

            var ft = new FormattedText(o.Text.Trim(), CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight, typeface, fontPx, brush, 1.0);
            double tw = ft.WidthIncludingTrailingWhitespace;
            double th = ft.Height;

            // 一块水印的包围盒（文字旋转后的轴对齐外接矩形）
            double rad = o.Angle * Math.PI / 180.0;
            // Absolute values keep the box size correct for any angle, including negative angles
            // and angles above 90 degrees.
            double cos = Math.Abs(Math.Cos(rad)), sin = Math.Abs(Math.Sin(rad));
            double blockW = tw * cos + th * sin;
            double blockH = tw * sin + th * cos;

            // 密度 = 相邻水印中心距 / 一块的尺寸。越稀乘数越大。
            double stepX, stepY;
            switch (o.Density)
            {
                case WmDensity.Sparse: stepX = 1.55; stepY = 2.10; break;
                case WmDensity.Dense:  stepX = 0.95; stepY = 1.12; break;
                default:               stepX = 1.14; stepY = 1.48; break;
            }
            // 下限：哪怕最密也要给字留出呼吸空间，否则连笔糊成一片
            double dx = Math.Max(blockW * stepX, fontPx * 0.6);
            double dy = Math.Max(blockH * stepY, fontPx * 0.6);

            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                // One extra column and row, together with the half-step shift back below, make the
                // tiles overrun every edge, so no border strip is left bare after rotation.
                int cols = (int)Math.Ceiling(canvasW / dx) + 1;
                int rows = (int)Math.Ceiling(canvasH / dy) + 1;
                for (int r = 0; r < rows; r++)
                {
                    // 奇偶行错半列，比整齐网格更自然
                    double off = (r % 2 == 1) ? dx * 0.5 : 0;
                    for (int c = 0; c < cols; c++)
                    {
                        // Shifting back by half a step starts tiles off-canvas at the top-left.
                        // Odd rows are shifted another half column.
                        double cx = c * dx + off - dx * 0.5;
                        double cy = r * dy - dy * 0.5;
                        // Each tile rotates around its own centre and the transform is popped
                        // straight after, so rotations never build up across tiles.
                        dc.PushTransform(new System.Windows.Media.RotateTransform(o.Angle, cx, cy));
                        // 文字中心对准 (cx,cy)
                        dc.DrawText(ft, new Point(cx - tw / 2.0, cy - th / 2.0));
                        dc.Pop();
                    }
                }
            }
            var bmp = new RenderTargetBitmap(canvasW, canvasH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(vis);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>把透明水印图写成单页 PDF，供 qpdf 作为 overlay 叠加。</summary>
        static bool BuildWatermarkPdf(BitmapSource layer, double wPt, double hPt, string path, out string err)
        {
            err = null;
            int w = layer.PixelWidth, h = layer.PixelHeight;
            int stride = w * 4;
            var pixels = new byte[stride * h];
            layer.CopyPixels(pixels, stride, 0);
            // This must run before the bytes reach pdfium. WPF stores colour premultiplied by
            // alpha, and without this step half-transparent text comes out greyish.
            Unpremultiply(pixels);

            lock (_gate)
            {
                Pdfium.EnsureLibrary();
                var doc = Pdfium.FPDF_CreateNewDocument();
                if (doc == IntPtr.Zero) { err = "无法创建水印文档。"; return false; }
                GCHandle pin = default; IntPtr bmp = IntPtr.Zero, held = IntPtr.Zero, pg = IntPtr.Zero;
                try
                {
                    pg = Pdfium.FPDFPage_New(doc, 0, wPt, hPt);
                    if (pg == IntPtr.Zero) { err = "无法创建水印页面。"; return false; }

                    pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                    // The pixels are pinned and handed over as an external buffer, so the pin must
                    // outlive the bitmap. The finally block destroys the bitmap before it frees
                    // the pin.
                    bmp = Pdfium.FPDFBitmap_CreateEx(w, h, Pdfium.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), stride);
                    if (bmp == IntPtr.Zero) { err = "水印图初始化失败。"; return false; }

                    IntPtr imgObj = Pdfium.FPDFPageObj_NewImageObj(doc);
                    if (imgObj == IntPtr.Zero) { err = "水印对象创建失败。"; return false; }

                    // FPDFImageObj_SetBitmap takes an array of page handles, so one page pointer
                    // is written into unmanaged memory and passed with a count of 1.
                    held = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.WriteIntPtr(held, pg);
                    // A return value of 0 means failure. Every early return still goes through the
                    // finally block, which frees the buffer, the bitmap, the pin, the page and the
                    // document.
                    if (Pdfium.FPDFImageObj_SetBitmap(held, 1, imgObj, bmp) == 0)
                    { err = "水印图挂不到页面上。"; return false; }

                    // 画布 = 页面：变换矩阵把单位图拉满整页
                    Pdfium.FPDFPageObj_Transform(imgObj, wPt, 0, 0, hPt, 0, 0);
                    Pdfium.FPDFPage_InsertObject(pg, imgObj);
                    Pdfium.FPDFPage_GenerateContent(pg);

                    if (!SaveDoc(doc, path)) { err = "水印文件保存失败。"; return false; }
                    return true;
                }
                finally
                {
                    if (pg != IntPtr.Zero) Pdfium.FPDF_ClosePage(pg);
                    if (held != IntPtr.Zero) Marshal.FreeHGlobal(held);
                    if (bmp != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(bmp);
                    if (pin.IsAllocated) pin.Free();
                    Pdfium.FPDF_CloseDocument(doc);
                }
            }
        }

        /// <summary>
        /// WPF 字节是预乘 alpha（sRGB）。pdfium 位图要的是非预乘原色。
        /// 不逆向这一步，半透明水印会发灰（RGB 被按 alpha 衰减了）。
        /// </summary>
        static void Unpremultiply(byte[] px)
        {
            for (int i = 0; i < px.Length; i += 4)
            {
                byte a = px[i + 3];
                // Fully transparent pixels get their colour zeroed so that no stray colour
                // survives. Opaque pixels are already correct and are skipped.
                if (a == 0) { px[i] = px[i + 1] = px[i + 2] = 0; continue; }
                if (a == 255) continue;
                // Integer division rounds each channel down, and Min keeps a channel at 255 when
                // rounding or odd input would push it above. Example: a premultiplied value of 64
                // at alpha 128 becomes 64*255/128 = 127.
                px[i]     = (byte)Math.Min(255, px[i] * 255 / a);
                px[i + 1] = (byte)Math.Min(255, px[i + 1] * 255 / a);
                px[i + 2] = (byte)Math.Min(255, px[i + 2] * 255 / a);
            }
        }

        static bool SaveDoc(IntPtr doc, string path)
        {
            try
            {
                PdfCompose.SaveDocument(doc, path);
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch { return false; }
        }

        // ============================================================
        // 页码范围
        // ============================================================

        /// <summary>空 = 全部页。非法字符直接剔除；越界钳到总页数由调用方管。</summary>
        public static string NormalizeRange(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var s = raw.Trim().Replace(" ", "").Replace("，", ",").Replace("－", "-");
            if (s.Length == 0 || s == "全部" || s == "-") return null;
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                // Only digits, '-', ',' and 'z' are kept. Any other character makes the whole
                // range count as all pages.
                if ((c >= '0' && c <= '9') || c == '-' || c == ',' || c == 'z') sb.Append(c);
                else return null; // 出现怪字符 → 整体按"全部" 处理更安全
            }
            // Leading and trailing commas are trimmed, and an open side of a dash is written out
            // for qpdf: ",3-5,8-" becomes "3-5,8-z" (to the last page), "-3" becomes "1-3".
            var parts = sb.ToString().Trim(',').Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].EndsWith("-")) parts[i] += "z";
                if (parts[i].StartsWith("-")) parts[i] = "1" + parts[i];
            }
            var r = string.Join(",", parts);
            return r.Length == 0 ? null : r;
        }

        /// <summary>选中的实际页数（与 qpdf 的 --to 语义同）。</summary>
        static int CountPages(string range, int total)
        {
            if (total <= 0) return 0;
            var mark = new bool[total];
            foreach (var part in range.Split(','))
            {
                if (part.Length == 0) continue;
                int dash = part.IndexOf('-');
                if (dash < 0)
                {
                    if (part == "z") mark[total - 1] = true;
                    else { int n; if (int.TryParse(part, out n) && n >= 1 && n <= total) mark[n - 1] = true; }
                    continue;
                }
                string a = part.Substring(0, dash), b = part.Substring(dash + 1);
                // An empty side of a dash means open-ended. Example: "-3" is pages 1 to 3 and "4-"
                // is pages 4 to the last page.
                int from = 1, to = total, x;
                // A part that does not parse is skipped rather than failing the count.
                if (a.Length > 0 && a != "z" && !int.TryParse(a, out from)) continue;
                if (a == "z") from = total;
                if (b.Length > 0 && b != "z" && !int.TryParse(b, out to)) continue;
                if (b == "z") to = total;
                // A reversed range such as "5-3" marks the same pages as "3-5", as qpdf applies it.
                if (from > to) { x = from; from = to; to = x; }
                if (from < 1) from = 1;
                if (to > total) to = total;
                // Marks are a set, so duplicate or overlapping parts are counted only once.
                for (x = from; x <= to; x++) mark[x - 1] = true;
            }
            int count = 0;
            for (int i = 0; i < total; i++) if (mark[i]) count++;
            return count;
        }

        static string ExplainFail(int code, string stderr)
        {
            string s = (stderr ?? "").ToLowerInvariant();
            // The order of checks matters, because any stderr mentioning a password is read as a
            // password problem before the other checks.
            if (s.Contains("invalid password") || s.Contains("password"))
                return "这份 PDF 有打开密码，请先解密再加水印。";
            if (s.Contains("damaged") || s.Contains("not a pdf"))
                return "文件损坏或不是标准 PDF，处理不了。";
            if (s.Contains("permission") || s.Contains("access is denied"))
                return "文件被占用或没有读写权限（先关掉正在打开它的程序）。";
            if (s.Contains("page range") || s.Contains("range"))
                return "页码范围写错了，检查一下（例：1-5,8）。";
            string first = FirstLine(stderr);
            return "处理失败（返回码 " + code + "）" + (first.Length > 0 ? "：" + first : "。");
        }

        static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var lines = s.Replace("\r", "").Split('\n');
            foreach (var l in lines)
            {
                var t = l.Trim();
                if (t.Length > 0) return t;
            }
            return "";
        }

        /// <summary>
        /// Embedded quotes are backslash-escaped, which the command-line parser reads as literal
        /// quotes.
        /// </summary>
        static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
    }
}
