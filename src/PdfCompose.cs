using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvaLio.PdfHelper
{
    /// <summary>PDF 打不开（加密、损坏、不是 PDF）。批量任务据此跳过该文件。</summary>
    public class PdfOpenException : Exception
    {
        public PdfOpenException(string message) : base(message) { }
    }

    /// <summary>合并 / 拆分 / 提取 / 旋转 / 图片转PDF 的结果。</summary>
    public class ComposeResult
    {
        public int Pages;
        public string OutPath;
        public string OutDir;
        public readonly List<string> Parts = new List<string>();
    }

    /// <summary>文件夹批量旋转的结果；Skipped 里是打不开的文件名。</summary>
    public class RotateBatchResult
    {
        public string OutDir;
        public readonly List<string> OutPaths = new List<string>();
        public readonly List<string> Skipped = new List<string>();
    }

    /// <summary>一次「图片转PDF」的参数。</summary>
    public class ImageToPdfRequest
    {
        public List<string> Images;
        public bool A4;
        public double MarginPt;
        public string OutPath;
    }

    /// <summary>
    /// 页面级拼装：合并、拆分、提取、旋转，全部走 pdfium 的导入页 / 另存，
    /// 字体和图片在文档内共用，不重新渲染。
    /// </summary>
    public static class PdfCompose
    {
        /// <summary>与 PdfDoc、PdfCompress 共用同一把 pdfium 锁（可重入）。</summary>
        private static readonly object _gate = Pdfium.Gate;

        /// <summary>
        /// 文件夹第一层的 PDF（不进子目录：默认输出目录就在源文件夹里），按名排序。
        /// 绝不抛异常、绝不返回 null：读不了目录就给空表。
        /// </summary>
        public static List<string> ListPdfFiles(string dir)
        {
            var list = new List<string>();
            try
            {
                // GetFiles lists only the top level. A null, missing or unreadable dir throws, and
                // the catch below turns that into an empty list.
                foreach (string f in Directory.GetFiles(dir))
                    if (string.Equals(Path.GetExtension(f), ".pdf", StringComparison.OrdinalIgnoreCase)) list.Add(f);
            }
            catch (Exception) { }
            // Ordinal and case-insensitive, not culture-aware, so "a.pdf" comes before "b.PDF".
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// 页数；≤ 0 表示打不开。调用方在裸线程上直接调，所以这里吞掉一切异常。
        /// </summary>
        public static int CountPages(string path)
        {
            // If the native library cannot load, the result is 0, the same as an unopenable file.
            try { Pdfium.EnsureLibrary(); }
            catch (Exception) { return 0; }
            return PdfCompress.CountPagesSafe(path, null);
        }

        /// <summary>每 per 页一组，{首, 尾} 都从 0 起、含尾。25 页每 10 页 → 1-10、11-20、21-25。</summary>
        public static List<int[]> GroupBySize(int pageCount, int per)
        {
            var groups = new List<int[]>();
            // per must be positive, because zero never advances a. pageCount 0 gives an empty
            // list. The last group is clipped by Math.Min: 25 pages at 10 per page ends with {20,
            // 24}.
            for (int a = 0; a < pageCount; a += per)
                groups.Add(new int[] { a, Math.Min(a + per, pageCount) - 1 });
            return groups;
        }

        /// <summary>
        /// 拆分的页码范围："1-5, 8, 10-12" → 每段一个文件（可重叠）；留空 = 每页一个文件。
        /// 写错返回 null，原因放进 why。
        /// </summary>
        public static List<int[]> ParseRanges(string text, int pageCount, out string why)
        {
            why = null;
            // Blank text yields one {i, i} per page with why left null. pageCount 0 gives an empty
            // list here.
            if (text == null || text.Trim().Length == 0)
            {
                var each = new List<int[]>();
                for (int i = 0; i < pageCount; i++) each.Add(new int[] { i, i });
                return each;
            }
            return RenderExport.ParseParts(text, pageCount, out why);
        }

        /// <summary>
        /// 提取的页序："5,1,3,3" 照写的顺序、重复保留；"a-b" 按升序展开。返回 0 起的页号；写错返回 null。
        /// </summary>
        public static List<int> ParsePageOrder(string text, int pageCount, out string error)
        {
            List<int[]> parts = RenderExport.ParseParts(text, pageCount, out error);
            if (parts == null) return null;
            var order = new List<int>();
            // Each group expands in ascending order, so {1, 2} adds 1 then 2. Groups stay in the
            // order they were written.
            foreach (int[] g in parts)
                for (int p = g[0]; p <= g[1]; p++) order.Add(p);
            return order;
        }

        /// <summary>
        /// 另存为完整新文件（非增量）：先写 outPath.ygtmp 再整体替换。不关 doc；失败抛 IOException 并删掉临时文件。
        /// </summary>
        public static void SaveDocument(IntPtr doc, string outPath)
        {
            // The temp file sits beside outPath. FileMode.Create overwrites a leftover .ygtmp from
            // an earlier run.
            string tmp = outPath + ".ygtmp";
            // Callers that already hold _gate reach this point too. That works only because the
            // lock is re-entrant.
            lock (_gate)
            {
                try
                {
                    bool ok;
                    Exception writeErr = null;
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        // 回调返回 0 = 写失败，pdfium 随即中止保存。
                        Pdfium.WriteBlockProc write = (pThis, pData, size) =>
                        {
                            try
                            {
                                // pdfium hands over one block per call. The block is copied into
                                // managed memory before it is written. size is cast to int.
                                var buf = new byte[size];
                                Marshal.Copy(pData, buf, 0, (int)size);
                                fs.Write(buf, 0, buf.Length);
                                return 1;
                            }
                            catch (Exception e) { writeErr = e; return 0; }
                        };
                        var fw = new Pdfium.FPDF_FILEWRITE();
                        fw.version = 1;
                        fw.WriteBlock = Marshal.GetFunctionPointerForDelegate(write);
                        // FPDF_SaveAsCopy 要的是结构体指针
                        IntPtr pfw = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Pdfium.FPDF_FILEWRITE)));
                        try
                        {
                            // The block is freshly allocated, so there is no old structure to
                            // delete (false).
                            Marshal.StructureToPtr(fw, pfw, false);
                            ok = Pdfium.FPDF_SaveAsCopy(doc, pfw, Pdfium.FPDF_NO_INCREMENTAL) != 0;
                            // 委托要活到 SaveAsCopy 返回，免得被回收
                            GC.KeepAlive(write);
                        }
                        finally { Marshal.FreeHGlobal(pfw); }
                    }
                    // This runs after the using block, so the stream is flushed and closed before
                    // the temp file is moved. If ok is false and writeErr is null, pdfium failed
                    // on its own, and only the file name is reported.
                    if (!ok) throw new IOException("保存失败：" + (writeErr != null ? writeErr.Message : Path.GetFileName(outPath)));
                    PdfImageWriter.AtomicReplace(tmp, outPath);
                }
                finally
                {
                    // This cleans up after any failure. A delete error is swallowed so it cannot
                    // hide the exception already in flight.
                    if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
                }
            }
        }

        /// <summary>
        /// 按列表顺序合并成一份；进度按文件报。passwords 可为 null。
        /// 某个文件打不开 → PdfOpenException("文件名：原因")。
        /// </summary>
        public static ComposeResult MergeDocuments(List<string> files, string outPath, IList<string> passwords,
                                                   Action<int, int> onProgress)
        {
            Pdfium.EnsureLibrary();
            var res = new ComposeResult();
            res.OutPath = outPath;
            lock (_gate)
            {
                // If any source fails, dst is still closed and nothing is saved to outPath.
                IntPtr dst = NewDocument();
                try
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        string name = Path.GetFileName(files[i]);
                        // A passwords list shorter than files leaves the remaining files with no
                        // password.
                        string pw = (passwords != null && i < passwords.Count) ? passwords[i] : null;
                        IntPtr src = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(files[i]), PdfCompress.Pwd(pw));
                        if (src == IntPtr.Zero)
                            throw new PdfOpenException(name + "：" + RenderExport.OpenFailText(Pdfium.FPDF_GetLastError()));
                        try
                        {
                            // 整份接到末尾
                            if (Pdfium.FPDF_ImportPages(dst, src, null, Pdfium.FPDF_GetPageCount(dst)) == 0)
                                throw new IOException(name + "：页面导入失败。");
                        }
                        finally { Pdfium.FPDF_CloseDocument(src); }
                        // Reported after each file is imported and before the save. So (n, n)
                        // arrives while the save is still pending.
                        if (onProgress != null) onProgress(i + 1, files.Count);
                    }
                    // Counted from the merged document, not summed from the sources.
                    res.Pages = Pdfium.FPDF_GetPageCount(dst);
                    SaveDocument(dst, outPath);
                }
                finally { Pdfium.FPDF_CloseDocument(dst); }
            }
            return res;
        }

        /// <summary>
        /// 每组一个文件，命名 {源文件名}_{页码}.pdf 放进 outDir（没有就建），已有同名绝不覆盖。进度按输出文件报。
        /// </summary>
        public static ComposeResult SplitDocument(string src, string password, List<int[]> groups, string outDir,
                                                  Action<int, int> onProgress)
        {
            Pdfium.EnsureLibrary();
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
            var res = new ComposeResult();
            res.OutDir = outDir;
            string stem = Path.GetFileNameWithoutExtension(src);
            lock (_gate)
            {
                IntPtr doc = Open(src, password);
                try
                {
                    for (int i = 0; i < groups.Count; i++)
                    {
                        // 1 起，单页写 "8"，多页写 "1-5"；既是文件名后缀，也是 pdfium 的页码串
                        int a = groups[i][0] + 1, b = groups[i][1] + 1;
                        // {0, 4} becomes "1-5" and {7, 7} becomes "8".
                        string range = a == b ? a.ToString() : a + "-" + b;
                        IntPtr part = NewDocument();
                        try
                        {
                            // Index 0 of the new, empty part document.
                            if (Pdfium.FPDF_ImportPages(part, doc, Pdfium.Utf8(range), 0) == 0)
                                throw new IOException("第 " + range + " 页导出失败。");
                            // UniqueOut picks a free name, so a file that already exists is never
                            // replaced.
                            string outPath = PdfCompress.UniqueOut(outDir, stem + "_" + range);
                            SaveDocument(part, outPath);
                            // Parts are listed in group order. If a later group fails, files
                            // already written stay on disk and the exception propagates.
                            res.Parts.Add(outPath);
                        }
                        finally { Pdfium.FPDF_CloseDocument(part); }
                        if (onProgress != null) onProgress(i + 1, groups.Count);
                    }
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
            return res;
        }

        /// <summary>
        /// 按 order（0 起）抽页成新文件：顺序、重复都照留。一次导入，字体图片共用。
        /// </summary>
        public static ComposeResult ExtractPages(string src, string password, List<int> order, string outPath,
                                                 Action<int, int> onProgress)
        {
            // 空页码串会被 pdfium 当成「全部页」
            if (order.Count == 0) throw new IOException("没有要提取的页。");
            Pdfium.EnsureLibrary();
            var res = new ComposeResult();
            res.Pages = order.Count;
            res.OutPath = outPath;
            var sb = new StringBuilder();
            // The pdfium page string is 1-based: order {4, 0, 2, 2} becomes "5,1,3,3".
            foreach (int p in order) { if (sb.Length > 0) sb.Append(','); sb.Append(p + 1); }
            lock (_gate)
            {
                IntPtr doc = Open(src, password);
                try
                {
                    IntPtr dst = NewDocument();
                    try
                    {
                        if (Pdfium.FPDF_ImportPages(dst, doc, Pdfium.Utf8(sb.ToString()), 0) == 0)
                            throw new IOException("页面导出失败。");
                        // There is only one import, so progress is a single (n, n) step before the
                        // save.
                        if (onProgress != null) onProgress(order.Count, order.Count);
                        SaveDocument(dst, outPath);
                    }
                    finally { Pdfium.FPDF_CloseDocument(dst); }
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
            return res;
        }

        /// <summary>
        /// 每页顺时针转 degrees（90 / 180 / 270），叠加在原有旋转上。进度按页报。
        /// </summary>
        public static ComposeResult RotateDocument(string src, string password, int degrees, string outPath,
                                                   Action<int, int> onProgress)
        {
            Pdfium.EnsureLibrary();
            var res = new ComposeResult();
            res.OutPath = outPath;
            lock (_gate)
            {
                IntPtr doc = Open(src, password);
                try
                {
                    // degrees is applied as degrees / 90 in integer quarter turns: 45 adds
                    // nothing, and 450 adds one. With n = 0 an unchanged copy is saved.
                    int n = Pdfium.FPDF_GetPageCount(doc);
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr page = Pdfium.FPDF_LoadPage(doc, i);
                        if (page == IntPtr.Zero) throw new IOException("第 " + (i + 1) + " 页读不出来，文件可能已损坏。");
                        // 旋转以 1/4 圈计：原来 270 再转 180 → (3 + 2) % 4 = 1，即 90
                        Pdfium.FPDFPage_SetRotation(page, (Pdfium.FPDFPage_GetRotation(page) + degrees / 90) % 4);
                        // The page is closed before the next one loads. The new rotation stays in
                        // doc and is written out by SaveDocument.
                        Pdfium.FPDF_ClosePage(page);
                        if (onProgress != null) onProgress(i + 1, n);
                    }
                    res.Pages = n;
                    // The loaded doc is saved to outPath, and the file at src is not written.
                    SaveDocument(doc, outPath);
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
            return res;
        }

        /// <summary>
        /// 文件夹第一层的 PDF 逐个旋转，输出 {源文件名}_旋转.pdf 进 outDir，绝不覆盖。
        /// 打不开的（加密 / 损坏）记进 Skipped 接着做；其它错误中止整批。
        /// </summary>
        public static RotateBatchResult RotateFolder(string dir, int degrees, string outDir,
                                                     Action<int, int, string> onProgress)
        {
            List<string> files = ListPdfFiles(dir);
            // An empty folder throws before outDir is created.
            if (files.Count == 0) throw new IOException("这个文件夹里没有 PDF 文件。");
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
            var res = new RotateBatchResult();
            res.OutDir = outDir;
            for (int i = 0; i < files.Count; i++)
            {
                string name = Path.GetFileName(files[i]);
                // The free name is chosen before rotating. An existing "a_旋转.pdf" is left alone
                // and a different name is used.
                string outPath = PdfCompress.UniqueOut(outDir, Path.GetFileNameWithoutExtension(files[i]) + "_旋转");
                try
                {
                    // No password is passed, so encrypted files raise PdfOpenException and are
                    // skipped. Progress is still reported for skipped files.
                    RotateDocument(files[i], null, degrees, outPath, null);
                    res.OutPaths.Add(outPath);
                }
                catch (PdfOpenException) { res.Skipped.Add(name); }
                if (onProgress != null) onProgress(i + 1, files.Count, name);
            }
            return res;
        }

        /// <summary>一图一页写成 PDF（A4 = 等比居中不裁切；否则页面按图片大小）。</summary>
        public static ComposeResult ImagesToPdf(ImageToPdfRequest req, Action<int, int> onProgress)
        {
            // The page count comes from the plan, which is built before anything is written.
            List<ImagePageGeom> plan = PdfImageWriter.Plan(req.Images, req.A4, req.MarginPt);
            PdfImageWriter.Write(req.OutPath, plan, PdfImageWriter.DEFAULT_QUALITY, onProgress);
            var res = new ComposeResult();
            res.Pages = plan.Count;
            res.OutPath = req.OutPath;
            return res;
        }

        /// <summary>打开源文件；打不开 → PdfOpenException（原因同阅读器）。调用方已持锁。</summary>
        private static IntPtr Open(string path, string password)
        {
            // The caller already holds _gate.
            IntPtr doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(path), PdfCompress.Pwd(password));
            if (doc == IntPtr.Zero) throw new PdfOpenException(RenderExport.OpenFailText(Pdfium.FPDF_GetLastError()));
            return doc;
        }

        private static IntPtr NewDocument()
        {
            IntPtr doc = Pdfium.FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero) throw new IOException("无法创建新文档。");
            return doc;
        }
    }
}
