/*
 * Turns a list of image files into a PDF with one image per page, in two phases. Plan reads only
 * each file's header (size, EXIF orientation, JPEG component count) and fixes the page size, the
 * pixel size and where the image sits on the page. Write then walks that plan in order, calls
 * BuildJpeg for each page, and emits the Catalog, the Pages node, three objects per page and an
 * xref table. Each page's JPEG bytes come either straight from an upright three-component JPEG
 * with its metadata segments removed, or from a WIC decode that is rotated, rescaled to the
 * planned size and re-encoded. The plan's PixelW and PixelH must match the JPEG that BuildJpeg
 * produces, because Write declares them as the image's Width and Height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 自带引擎：把图片按「一图一页」写成 PDF。
    /// 两种走法：
    ///   ①  无旋转的三分量 JPEG —— 字节原样嵌入（DCTDecode），只剥掉元数据段，不重编码、不解码；
    ///   ②  其他格式 / 带 EXIF 旋转的 JPEG —— 正常解码、必要时先把方向烘焙进像素，再按所选画质编码为 JPEG 嵌入。
    /// 解码用 WIC（BitmapDecoder），系统编解码器能读的格式都可直接读取，不依赖任何安装包或 exe。
    /// </summary>
    public static class PdfImageWriter
    {
        /// <summary>
        /// Default caller quality; EncodeJpeg clamps whatever it receives to 60–100, so 92 passes
        /// through unchanged.
        /// </summary>
        public const int DEFAULT_QUALITY = 92;
        // 需要解码的图片像素总数上限，超出时等比下采样。
        private const long DECODE_PIXEL_CAP = 40000000L;
        // JPEG 文件头扫描上限：APP 段通常紧随 SOI，256 KB 足够覆盖；抵御恶意超长元数据的前置扫描。
        private const int HEAD_SCAN = 256 * 1024;

        /// <summary>为每张输入图排版（只读头部元数据，不解码像素）。</summary>
        /// <param name="a4">true = 每张图独占一张 A4 竖版纸，图按原比例居中，四周 marginPt 留白（不拉伸变形、铺满但不超出）。</param>
        public static List<ImagePageGeom> Plan(IList<string> images, bool a4, double marginPt)
        {
            // The output keeps the input's order and count. The first missing or unreadable image
            // throws, and no partial list is returned.
            var lst = new List<ImagePageGeom>(images.Count);
            for (int i = 0; i < images.Count; i++) lst.Add(PlanOne(images[i], a4, marginPt));
            return lst;
        }

        private static ImagePageGeom PlanOne(string path, bool a4, double marginPt)
        {
            if (!File.Exists(path)) throw new IOException("图片不存在：" + path);
            int w, h, orient; bool isJpeg, three;
            ReadHeader(path, out w, out h, out orient, out isJpeg, out three);   // WIC 读头，仅元数据
            int dw = w, dh = h;
            // Orientations 5–8 include a quarter turn, so a 3000x4000 image tagged 6 is planned as
            // 4000x3000.
            if (orient >= 5 && orient <= 8) { dw = h; dh = w; }                   // 旋转后实际显示方位

            // 无旋转的三分量 JPEG 走「字节透传」：像素与源文件逐字节相同，不重编码。
            bool passThrough = isJpeg && orient == 1 && three;
            // Only re-encoded images are capped, because passthrough bytes keep their original
            // size. Example: 8000x6000 is 48,000,000 pixels, so dscale =
            // sqrt(40,000,000/48,000,000) ≈ 0.9129 and the plan becomes 7303x5477, just under the
            // cap.
            double dscale = 1.0;
            if (!passThrough && (long)dw * dh > DECODE_PIXEL_CAP)
                dscale = Math.Sqrt(DECODE_PIXEL_CAP / ((double)dw * dh) );
            var g = new ImagePageGeom();
            g.Path = path;
            g.Passthrough = passThrough;
            g.Orient = orient;
            // Max(1, …) keeps a zero-pixel header from producing zero dimensions and a division by
            // zero in the fit step below.
            g.PixelW = Math.Max(1, (int)Math.Round(dw * dscale));
            g.PixelH = Math.Max(1, (int)Math.Round(dh * dscale));

            // A4 portrait in points: 210x297 mm at 72 pt per inch.
            if (a4) { g.PageW = 595.276; g.PageH = 841.89; }
            else
            {
                // Without A4, the page is sized as if the pixels were 96 DPI, which is 0.75 pt per
                // pixel. The 7303x5477 example gives 5477.25x4107.75 pt, which the cap below
                // scales by about 0.9129 to 5000x3749.8.
                const double dpi = 96.0, k = 72.0 / dpi;
                g.PageW = g.PixelW * k;
                g.PageH = g.PixelH * k;
                // 页面边长超过 5000 pt 时，整体等比缩小到刚好命中上限；像素不变，只是页面盒缩小。
                if (g.PageW > 5000 || g.PageH > 5000)
                {
                    double s = Math.Min(5000.0 / g.PageW, 5000.0 / g.PageH);
                    g.PageW *= s; g.PageH *= s;
                }
            }
            // Margins apply only to A4 pages; free-size pages are fitted edge to edge. Max(1, …)
            // stops a margin wider than half the page from leaving a zero or negative area.
            double margin = a4 ? marginPt : 0;
            double aw = Math.Max(1, g.PageW - 2 * margin), ah = Math.Max(1, g.PageH - 2 * margin);
            // The smaller factor keeps the whole image inside, and the other axis gets the
            // leftover space as centring. Example: A4 with a 36 pt margin and a 4000x3000 image
            // gives an area of 523.276x769.89 and shrink = min(0.1308, 0.2566) = 0.1308. The
            // result is a 523.276x392.46 pt image with DispX = 36 and DispY ≈ 224.7.
            double shrink = Math.Min(aw / g.PixelW, ah / g.PixelH);               // 按比例适配可用区域
            g.DispW = g.PixelW * shrink; g.DispH = g.PixelH * shrink;
            g.DispX = (g.PageW - g.DispW) / 2; g.DispY = (g.PageH - g.DispH) / 2;
            return g;
        }

        /// <summary>图片放到 A4 纸面上的等效 DPI；读不出头部或尺寸无效时返回 -1。</summary>
        public static int PrintDpiOnA4(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return -1;
            int w, h, orient; bool isJpeg, three;
            try { ReadHeader(path, out w, out h, out orient, out isJpeg, out three); }
            catch { return -1; }
            // Repeats PlanOne's orientation swap and decode cap, so the figure reflects the pixels
            // that would actually be embedded. It is measured against the full sheet, with no
            // margin.
            int dw = w, dh = h;
            if (orient >= 5 && orient <= 8) { dw = h; dh = w; }
            if (dw <= 0 || dh <= 0) return -1;
            bool passThrough = isJpeg && orient == 1 && three;
            double dscale = 1.0;
            if (!passThrough && (long)dw * dh > DECODE_PIXEL_CAP)
                dscale = Math.Sqrt(DECODE_PIXEL_CAP / ((double)dw * dh));
            // A full-sheet fit uses the tighter axis, so pixels per point is the larger ratio.
            // Example: an upright 3000x4000 JPEG passes through unscaled, pxPerPt =
            // max(3000/595.276, 4000/841.89) = max(5.04, 4.75) = 5.04, and 72 × 5.04 gives 363.
            double pxPerPt = Math.Max(dw * dscale / 595.276, dh * dscale / 841.89);
            if (pxPerPt <= 0) return -1;
            return (int)Math.Round(72 * pxPerPt);
        }

        // 只读头部元数据，不解码像素。
        private static void ReadHeader(string path, out int w, out int h, out int orient, out bool isJpeg, out bool three)
        {
            // The defaults describe an upright non-JPEG image.
            w = h = 0; orient = 1; isJpeg = false; three = false;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // DelayCreation with BitmapCacheOption.None lets WIC report the frame size and
                // metadata without decoding pixels. The stream is closed when the using block
                // ends.
                var dec = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                if (dec.Frames.Count == 0) throw new IOException("图片读不出内容：" + Path.GetFileName(path));
                var frame = dec.Frames[0];
                w = frame.PixelWidth; h = frame.PixelHeight;
                isJpeg = dec is JpegBitmapDecoder;
                var md = frame.Metadata as BitmapMetadata;
                if (md != null)
                {
                    // Any failure reading or converting the tag falls back to upright (1), as does
                    // a missing tag.
                    try
                    {
                        object o = md.GetQuery("/app1/ifd/{ushort=274}");   // EXIF Orientation
                        if (o != null) orient = Convert.ToInt32(o, CultureInfo.InvariantCulture);
                    }
                    catch { orient = 1; }
                }
            }
            if (isJpeg)
            {
                // The component count comes only from the first 256 KB. If the SOF segment lies
                // beyond that, TryJpegInfo finds none, three stays false, and the JPEG takes the
                // decode-and-re-encode path.
                byte[] head = new byte[HEAD_SCAN];
                int n;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) n = fs.Read(head, 0, head.Length);
                three = JpegComponents(head, n) == 3;
            }
        }

        /// <summary>生成单页的 JPEG 字节。原生 JPEG 且无旋转时字节透传（像素零改动）；否则解码后烘焙方向、重编码。</summary>
        public static byte[] BuildJpeg(ImagePageGeom g, int quality)
        {
            // The whole file is read into memory. For passthrough, the same buffer is parsed
            // again, so the decision rests on the bytes actually embedded, and only a
            // three-component result is copied through.
            byte[] src = File.ReadAllBytes(g.Path);

            // ① 字节透传
            int pw, ph, comps, o;
            if (g.Passthrough && TryJpegInfo(src, out pw, out ph, out comps, out o) && o == 1 && comps == 3)
                return StripJpegMetadata(src);   // 无旋转 JPEG 原样嵌入，仅剥 APP1–13、APP15 与 COM 段

            // ②-a 解码
            BitmapSource img;
            using (var ms = new MemoryStream(src, false))
            {
                // OnLoad decodes all pixels before the MemoryStream is disposed, so the frame
                // stays usable after the using block. src is then dropped so the raw bytes are no
                // longer referenced while the pixels are processed.
                var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                img = dec.Frames[0];
            }
            src = null;
            // 方向烘焙（把手机 EXIF 旋转/镜像烘进像素；得到的是普通光栅）
            img = ApplyOrientation(img, g.Orient);
            // Covers downsampling past DECODE_PIXEL_CAP.
            if (img.PixelWidth != g.PixelW || img.PixelHeight != g.PixelH)
            {
                // The scale factors come from the plan; for example, going from 8000x6000 to
                // 7303x5477 uses sx = sy ≈ 0.9129. Orientation is applied first, so the comparison
                // is made against the already swapped plan dimensions.
                double sx = (double)g.PixelW / img.PixelWidth, sy = (double)g.PixelH / img.PixelHeight;
                img = new TransformedBitmap(img, new ScaleTransform(sx, sy));
            }

            // ②-b 编码
            return EncodeJpeg(img, quality, g.Orient > 1);
        }

        // 把非 "Up" 的 EXIF 方位烘焙进像素。
        private static BitmapSource ApplyOrientation(BitmapSource src, int orient)
        {
            // Orientation 1 and values outside 2–8 leave the bitmap untouched.
            if (orient <= 1 || orient > 8) return src;
            int W = src.PixelWidth, H = src.PixelHeight;
            bool swap = orient >= 5;                       // 5–8 输出宽高互换
            int dw = swap ? H : W, dh = swap ? W : H;
            // A TransformGroup applies its children in order, so each case first flips or rotates
            // about the origin and then shifts the result back into positive coordinates. Example
            // for 6: a pixel at (x, y) rotates 90° to (−y, x), then moves by (H, 0) to (H − y, x),
            // filling an H-wide, W-high target. Case 5 swaps x and y in one matrix, and case 7
            // maps (x, y) to (H − y, W − x).
            var group = new TransformGroup();
            switch (orient)
            {
                case 2: group.Children.Add(new ScaleTransform(-1, 1)); group.Children.Add(new TranslateTransform(W, 0)); break;
                case 3: group.Children.Add(new RotateTransform(180)); group.Children.Add(new TranslateTransform(W, H)); break;
                case 4: group.Children.Add(new ScaleTransform(1, -1)); group.Children.Add(new TranslateTransform(0, H)); break;
                case 5: group.Children.Add(new MatrixTransform(0, 1, 1, 0, 0, 0)); break;
                case 6: group.Children.Add(new RotateTransform(90)); group.Children.Add(new TranslateTransform(H, 0)); break;
                case 7: group.Children.Add(new MatrixTransform(0, -1, -1, 0, H, W)); break;
                case 8: group.Children.Add(new RotateTransform(270)); group.Children.Add(new TranslateTransform(0, W)); break;
            }
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, dw, dh));   // 预置白底：透明像素叠白纸
                dc.PushTransform(group);
                dc.DrawImage(src, new Rect(0, 0, W, H));
                dc.Pop();
            }
            // Rendering at 96 DPI makes one unit equal one pixel, so the output is exactly dw by
            // dh pixels.
            var rtb = new RenderTargetBitmap(dw, dh, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(vis);
            rtb.Freeze();
            return rtb;
        }

        // 统一编码为 JPEG（方向已烘焙时也走这里）：先显式转换为 Bgr24，再按所选画质（60–100）编码。
        private static byte[] EncodeJpeg(BitmapSource src, int quality, bool flattened)
        {
            // flattened is true when BuildJpeg saw an orientation above 1, which is the case where
            // ApplyOrientation has already drawn the image onto white.
            BitmapSource img = src;
            // FormatConvertedBitmap 不会把 alpha 合成到白底上；未烘焙过的非 Bgr 图先叠到白底，否则透明区域会变黑。
            if (!flattened && src.Format != PixelFormats.Bgr24 && src.Format != PixelFormats.Bgr32)
            {
                var vis = new DrawingVisual();
                using (var dc = vis.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, src.PixelWidth, src.PixelHeight));
                    dc.DrawImage(src, new Rect(0, 0, src.PixelWidth, src.PixelHeight));
                }
                var rtb = new RenderTargetBitmap(src.PixelWidth, src.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(vis);
                img = rtb;
            }
            // Converting to Bgr24 drops any alpha channel and gives the plain 8-bit colour that
            // Write declares as DeviceRGB.
            var conv = new FormatConvertedBitmap();
            conv.BeginInit();
            conv.Source = img;
            conv.DestinationFormat = PixelFormats.Bgr24;
            conv.EndInit();

            var enc = new JpegBitmapEncoder();
            // Example: 50 becomes 60, and 120 becomes 100.
            enc.QualityLevel = Math.Max(60, Math.Min(100, quality));
            enc.Frames.Add(BitmapFrame.Create(conv));
            using (var ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>写 PDF：每张图一页，图片以 DCTDecode 嵌入，末尾写传统 xref 表。先写临时文件，成功后再替换目标文件。</summary>
        public static void Write(string outPath, List<ImagePageGeom> plan, int quality, Action<int, int> onProgress)
        {
            // Using an absolute path puts the ".ygtmp" file beside the target, on the same volume,
            // where AtomicReplace can replace or move it.
            string abs = Path.GetFullPath(outPath);
            string dir = Path.GetDirectoryName(abs);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = abs + ".ygtmp";

            int n = plan.Count;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    // Holds one offset per object, in object-number order starting at 1: Catalog,
                    // Pages, then Page, content and image for each page.
                    var offsets = new List<long>(2 + n * 3 + 1);
                    WriteAscii(fs, "%PDF-1.7\n%");
                    fs.Write(new byte[] { 0xE2, 0xE3, 0xCF, 0xD3 }, 0, 4);   // 二进制标记注释，表明文件含二进制数据
                    WriteAscii(fs, "\n");

                    // 1 Catalog
                    offsets.Add(fs.Position);
                    WriteAscii(fs, "1 0 obj\n<</Type/Catalog/Pages 2 0 R>>\nendobj\n");

                    // 2 Pages
                    offsets.Add(fs.Position);
                    var ids = new StringBuilder();
                    // Page objects are numbered 3, 6, 9, …; n = 2 gives "Kids[3 0 R 6 0 R]".
                    for (int i = 0; i < n; i++)
                    {
                        if (i > 0) ids.Append(' ');
                        ids.Append((3 + i * 3).ToString(inv)).Append(" 0 R");
                    }
                    WriteAscii(fs, "2 0 obj\n<</Type/Pages/Kids[" + ids + "]/Count " + n.ToString(inv) + ">>\nendobj\n");

                    // 每页三个对象：Page、内容流、图片 XObject
                    for (int i = 0; i < n; i++)
                    {
                        ImagePageGeom g = plan[i];
                        // Each page's JPEG is built just before it is written and released
                        // afterwards, so no more than one page's image bytes is referenced at a
                        // time.
                        byte[] jpg = BuildJpeg(g, quality);
                        // Example: i = 1 gives objects 6, 7 and 8.
                        int pageObj = 3 + i * 3, contentObj = 4 + i * 3, imageObj = 5 + i * 3;

                        offsets.Add(fs.Position);
                        WriteAscii(fs, pageObj.ToString(inv) + " 0 obj\n<</Type/Page/Parent 2 0 R/MediaBox[0 0 " + N(g.PageW) + " " + N(g.PageH) + "]/Resources<</XObject<</Im0 " + imageObj.ToString(inv) + " 0 R>>>>/Contents " + contentObj.ToString(inv) + " 0 R>>\nendobj\n");

                        // The cm operator maps the PDF image's unit square onto a DispW x DispH
                        // box whose lower-left corner is at (DispX, DispY). The q/Q pair keeps
                        // that matrix from reaching later content, and Length counts exactly these
                        // bytes, not the newline before endstream.
                        var co = Encoding.ASCII.GetBytes("q\n" + N(g.DispW) + " 0 0 " + N(g.DispH) + " " + N(g.DispX) + " " + N(g.DispY) + " cm\n/Im0 Do\nQ\n");
                        offsets.Add(fs.Position);
                        WriteAscii(fs, contentObj.ToString(inv) + " 0 obj\n<</Length " + co.Length.ToString(inv) + ">>\nstream\n");
                        fs.Write(co, 0, co.Length);
                        WriteAscii(fs, "\nendstream\nendobj\n");

                        offsets.Add(fs.Position);
                        // Width and Height must equal the JPEG's own dimensions. The plan sets
                        // them, and BuildJpeg scales to them on the decode path.
                        WriteAscii(fs, imageObj.ToString(inv) + " 0 obj\n<</Type/XObject/Subtype/Image/Width " + g.PixelW.ToString(inv) + "/Height " + g.PixelH.ToString(inv) + "/ColorSpace/DeviceRGB/BitsPerComponent 8/Filter/DCTDecode/Length " + jpg.Length.ToString(inv) + ">>\nstream\n");
                        fs.Write(jpg, 0, jpg.Length);
                        WriteAscii(fs, "\nendstream\nendobj\n");
                        jpg = null;
                        if (onProgress != null) onProgress(i + 1, n);
                    }

                    // 交叉引用表与文件尾
                    long xrefPos = fs.Position;
                    // Size counts object 0 as well; n = 2 gives 8 offsets and Size 9. Each xref
                    // line is exactly 20 bytes: a ten-digit offset, a five-digit generation, a
                    // type letter and a two-character ending.
                    int size = offsets.Count + 1;
                    var xref = new StringBuilder();
                    xref.Append("xref\n0 ").Append(size.ToString(inv)).Append('\n');
                    xref.Append("0000000000 65535 f \n");
                    for (int i = 0; i < offsets.Count; i++)
                        xref.Append(offsets[i].ToString("D10", inv)).Append(" 00000 n \n");
                    xref.Append("trailer\n<</Size ").Append(size.ToString(inv)).Append("/Root 1 0 R>>\nstartxref\n").Append(xrefPos.ToString(inv)).Append("\n%%EOF\n");
                    WriteAscii(fs, xref.ToString());
                }
                // This is reached only after the stream has been closed. The finally block then
                // finds no temp file; on an exception, it deletes the partial file and the
                // exception still reaches the caller.
                AtomicReplace(tmp, abs);
            }
            finally
            {
                // 任一步失败（磁盘满等），把临时文件扫干净。
                if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
            }
        }

        internal static void AtomicReplace(string tmp, string outPath)
        {
            // An existing target is swapped in with File.Replace, keeping no backup. If that
            // throws an IOException, the target is overwritten by copying and the temp file is
            // deleted; a missing target takes a plain move.
            if (File.Exists(outPath))
            {
                try { File.Replace(tmp, outPath, null); }
                catch (IOException)
                {
                    File.Copy(tmp, outPath, true);
                    File.Delete(tmp);
                }
            }
            else File.Move(tmp, outPath);
        }

        private static void WriteAscii(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        // 数值按不变区域性输出，最多 4 位小数。
        private static string N(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>SOF 段解析：分量数（3=YCbCr/RGB，4=YCCK/CMYK）。</summary>
        private static int JpegComponents(byte[] d, int len)
        {
            // Returns 0 when no SOF segment is found, which ReadHeader treats as not
            // three-component.
            int w, h, c, o;
            return TryJpegInfo(d, out w, out h, out c, out o) ? c : 0;
        }

        private static bool TryJpegInfo(byte[] d, out int w, out int h, out int comps, out int orient)
        {
            w = h = comps = 0; orient = 1;
            if (d == null || d.Length < 4 ||
                d[0] != 0xFF || d[1] != 0xD8) return false;
            // Bytes other than 0xFF are skipped one at a time, and repeated 0xFF is fill. SOI,
            // RST0–7 and TEM carry no length, so they advance two bytes. The scan stops at EOI or
            // SOS, or at a length under 2 or running past the buffer.
            int p = 2; bool got = false;
            while (p + 4 <= d.Length)
            {
                if (d[p] != 0xFF) { p++; continue; }
                byte m = d[p + 1];
                if (m == 0xFF) { p++; continue; }
                if (m == 0xD8 || (m >= 0xD0 && m <= 0xD7) || m == 0x01) { p += 2; continue; }
                if (m == 0xD9 || m == 0xDA) break;
                int l = (d[p + 2] << 8) | d[p + 3];
                if (l < 2 || (long)p + 2 + l > d.Length) break;
                // SOF markers are C0–CF, excluding DHT (C4), JPG (C8) and DAC (CC). After the
                // marker and its 2-byte length come precision, 2-byte height, 2-byte width and the
                // component count.
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC && p + 9 < d.Length)
                {
                    h = (d[p + 5] << 8) | d[p + 6]; w = (d[p + 7] << 8) | d[p + 8];
                    comps = d[p + 9]; got = true; break;
                }
                p += 2 + l;
            }
            return got;
        }

        private static byte[] StripJpegMetadata(byte[] src)
        {
            // Unlike TryJpegInfo, anything unexpected returns the original bytes unchanged rather
            // than a partly stripped copy. That covers a stray byte between segments, a bad
            // length, or reaching the end without SOS or EOI. Otherwise SOI is rewritten, each
            // segment is copied or dropped, and everything from SOS or EOI onward is copied
            // verbatim.
            if (src.Length < 4 || src[0] != 0xFF || src[1] != 0xD8) return src;
            var ms = new MemoryStream(src.Length);
            ms.WriteByte(0xFF); ms.WriteByte(0xD8);
            int p = 2;
            while (p + 4 <= src.Length)
            {
                if (src[p] != 0xFF) return src;
                byte m = src[p + 1];
                if (m == 0xFF) { p++; continue; }
                if (m == 0xDA || m == 0xD9)   // SOS / EOI
                {
                    ms.Write(src, p, src.Length - p);   // 连同熵编码数据原样保留
                    return ms.ToArray();
                }
                int l = (src[p + 2] << 8) | src[p + 3];
                if (l < 2 || p + 2 + l > src.Length) return src;
                // APP0, APP14 (0xEE) and all structural segments (tables, SOF, restart interval)
                // are kept. APP2, where ICC profiles are stored, falls in the dropped range.
                bool drop = (m >= 0xE1 && m <= 0xEF && m != 0xEE) || m == 0xFE;   // 去掉 APP1–13、APP15 与 COM
                if (!drop) ms.Write(src, p, 2 + l);
                p += 2 + l;
            }
            return src;
        }
    }
}
