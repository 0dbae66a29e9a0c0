using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SolvaLio.PdfHelper.Tests
{
    /// <summary>合并 / 拆分 / 提取 / 旋转：走页面调用的 PdfCompose，再用 pdfium 读回页序（TestPdf 第 i 页宽 201+i）。</summary>
    public class ComposeTests
    {
        /// <summary>
        /// Since TestPdf page i is 201+i wide, the list of widths shows which source pages ended up
        /// where, and in what order.
        /// </summary>
        static List<int> Widths(string path)
        {
            var w = new List<int>();
            using (var doc = new PdfDoc())
            {
                // The test requires Open to return 0 for files it produced.
                Assert.Equal(0, doc.Open(path, null));
                for (int i = 0; i < doc.PageCount; i++)
                {
                    double x, y;
                    doc.GetPageSize(i, out x, out y);
                    w.Add((int)Math.Round(x));
                }
            }
            return w;
        }

        /// <summary>
        /// Returns each page's rotation in quarter turns: 1 is 90 and 3 is 270. Calls are made
        /// under Pdfium.Gate, like the library code.
        /// </summary>
        static List<int> Rotations(string path)
        {
            var r = new List<int>();
            lock (Pdfium.Gate)
            {
                IntPtr doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(path), null);
                Assert.NotEqual(IntPtr.Zero, doc);
                for (int i = 0; i < Pdfium.FPDF_GetPageCount(doc); i++)
                {
                    IntPtr page = Pdfium.FPDF_LoadPage(doc, i);
                    r.Add(Pdfium.FPDFPage_GetRotation(page));
                    Pdfium.FPDF_ClosePage(page);
                }
                Pdfium.FPDF_CloseDocument(doc);
            }
            return r;
        }

        static string Encrypted(string dir, string name)
        {
            string plain = TestPdf.Make(Path.Combine(dir, "plain_" + name), 1);
            string enc = Path.Combine(dir, name);
            SecureResult r = PdfSecure.Encrypt(plain, enc, "pw", true, null, null);
            Assert.True(r.Ok, r.Error);
            // The plain copy sits in the same folder and would otherwise be picked up by the
            // folder batch.
            File.Delete(plain);
            return enc;
        }

        [Fact]
        public void Merge_KeepsListOrder_AndNamesTheBadFile()
        {
            string d = TestPdf.NewDir();
            string a = TestPdf.Make(Path.Combine(d, "a.pdf"), 2);
            string b = TestPdf.Make(Path.Combine(d, "b.pdf"), 3);
            string outPath = Path.Combine(d, "merged.pdf");
            var seen = new List<int>();

            // b is listed first, so its 3 pages come before a's 2: 201, 202, 203, 201, 202.
            ComposeResult r = PdfCompose.MergeDocuments(new List<string> { b, a }, outPath, null, (done, total) => seen.Add(done));

            Assert.Equal(5, r.Pages);
            Assert.Equal(new[] { 201, 202, 203, 201, 202 }, Widths(outPath));
            // Progress is per file, and two files give 1 then 2.
            Assert.Equal(new[] { 1, 2 }, seen);
            Assert.Equal(5, PdfCompose.CountPages(outPath));

            File.WriteAllText(Path.Combine(d, "bad.pdf"), "not a pdf");
            // The bad file comes second. Its name, not a's, must start the message.
            var ex = Assert.Throws<PdfOpenException>(() =>
                PdfCompose.MergeDocuments(new List<string> { a, Path.Combine(d, "bad.pdf") }, Path.Combine(d, "m2.pdf"), null, null));
            Assert.StartsWith("bad.pdf：", ex.Message);
        }

        [Fact]
        public void Split_BySizeAndByRanges_NeverOverwrites()
        {
            string d = TestPdf.NewDir();
            string src = TestPdf.Make(Path.Combine(d, "doc.pdf"), 5);
            string outDir = Path.Combine(d, "parts");

            // 5 pages in twos give {0,1}, {2,3}, {4,4}, so the last part has one page.
            List<int[]> bySize = PdfCompose.GroupBySize(5, 2);
            Assert.Equal(new[] { new[] { 0, 1 }, new[] { 2, 3 }, new[] { 4, 4 } }, bySize);
            ComposeResult r = PdfCompose.SplitDocument(src, null, bySize, outDir, null);
            Assert.Equal(outDir, r.OutDir);
            Assert.Equal(3, r.Parts.Count);
            Assert.Equal(new[] { 201, 202 }, Widths(r.Parts[0]));
            Assert.Equal(new[] { 205 }, Widths(r.Parts[2]));

            // 按范围：每段一个文件，可重叠，全角逗号、顿号、空格都算分隔
            string why;
            // "4-5，1、 3-4" gives {3,4}, {0,0}, {2,3}. Order is kept, and page 4 appears twice.
            ComposeResult r3 = PdfCompose.SplitDocument(src, null, PdfCompose.ParseRanges("4-5，1、 3-4", 5, out why), outDir, null);
            Assert.Null(why);
            Assert.Equal(3, r3.Parts.Count);
            Assert.Equal(new[] { 204, 205 }, Widths(r3.Parts[0]));
            Assert.Equal(new[] { 201 }, Widths(r3.Parts[1]));
            Assert.Equal(new[] { 203, 204 }, Widths(r3.Parts[2]));

            // 同名 doc_1-2.pdf 已存在：换名写出，原文件一字不动
            byte[] before = File.ReadAllBytes(r.Parts[0]);
            // doc_1-2.pdf already exists from the first split.
            ComposeResult r2 = PdfCompose.SplitDocument(src, null, PdfCompose.ParseRanges("1-2", 5, out why), outDir, null);
            Assert.NotEqual(r.Parts[0], r2.Parts[0]);
            Assert.Equal(before, File.ReadAllBytes(r.Parts[0]));
            Assert.Equal(new[] { 201, 202 }, Widths(r2.Parts[0]));
        }

        [Fact]
        public void ParseRanges_BlankIsOnePerPage_BadTextIsRefused()
        {
            string why;
            Assert.Equal(3, PdfCompose.ParseRanges("  ", 3, out why).Count);
            // A range past the end gets the "写法不对" message, while a page of 0 gets the "超出范围"
            // message.
            Assert.Null(PdfCompose.ParseRanges("2-9", 5, out why));
            Assert.Equal("页码范围写法不对：2-9（本文件共 5 页）", why);
            Assert.Null(PdfCompose.ParseRanges("0", 5, out why));
            Assert.Equal("页码超出范围：0（本文件共 5 页）", why);
            // Text made only of separators is refused with a reason.
            Assert.Null(PdfCompose.ParseRanges(",", 5, out why));
            Assert.False(string.IsNullOrEmpty(why));
        }

        [Fact]
        public void Extract_KeepsOrderAndRepeats_BadOrderRefused()
        {
            string d = TestPdf.NewDir();
            string src = TestPdf.Make(Path.Combine(d, "doc.pdf"), 5);
            string err;
            // A space separates as well: 5, 1, 3, 3 and then 2-3 expanded gives 4, 0, 2, 2, 1, 2.
            List<int> order = PdfCompose.ParsePageOrder("5,1,3,3 2-3", 5, out err);
            Assert.Equal(new[] { 4, 0, 2, 2, 1, 2 }, order);

            string outPath = Path.Combine(d, "ex.pdf");
            ComposeResult r = PdfCompose.ExtractPages(src, null, order, outPath, null);
            Assert.Equal(6, r.Pages);
            Assert.Equal(outPath, r.OutPath);
            Assert.Equal(new[] { 205, 201, 203, 203, 202, 203 }, Widths(outPath));

            Assert.Null(PdfCompose.ParsePageOrder("1,6", 5, out err));
            Assert.Equal("页码超出范围：6（本文件共 5 页）", err);
            Assert.Null(PdfCompose.ParsePageOrder("3-1", 5, out err));
            Assert.Equal("页码范围写法不对：3-1（本文件共 5 页）", err);
        }

        [Fact]
        public void Rotate_AddsToEachPage_FolderSkipsEncryptedByName()
        {
            string d = TestPdf.NewDir();
            // The source pages start at 90, which is rotation 1.
            string src = TestPdf.Make(Path.Combine(d, "r.pdf"), 2, 90);
            string outPath = Path.Combine(d, "r_out.pdf");
            ComposeResult r = PdfCompose.RotateDocument(src, null, 180, outPath, null);
            Assert.Equal(2, r.Pages);
            Assert.Equal(new[] { 3, 3 }, Rotations(outPath));   // 90 + 180 = 270
            string out2 = Path.Combine(d, "r_out2.pdf");
            PdfCompose.RotateDocument(outPath, null, 270, out2, null);
            Assert.Equal(new[] { 2, 2 }, Rotations(out2));      // 270 + 270 = 540 → 180

            string folder = Path.Combine(d, "batch");
            Directory.CreateDirectory(folder);
            TestPdf.Make(Path.Combine(folder, "a.pdf"), 1);
            // b.pdf is encrypted with "pw". RotateFolder passes no password, so b.pdf must be
            // skipped.
            Encrypted(folder, "b.pdf");
            string outDir = Path.Combine(folder, "_旋转结果");
            Directory.CreateDirectory(outDir);
            // This file occupies a's default output name, so the test can check that it is not
            // overwritten.
            File.WriteAllText(Path.Combine(outDir, "a_旋转.pdf"), "keep");

            RotateBatchResult rb = PdfCompose.RotateFolder(folder, 90, outDir, null);
            Assert.Equal(new[] { "b.pdf" }, rb.Skipped);
            Assert.Single(rb.OutPaths);
            // a starts at 0, and a quarter turn gives 1.
            Assert.Equal(new[] { 1 }, Rotations(rb.OutPaths[0]));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(outDir, "a_旋转.pdf")));

            string empty = Path.Combine(d, "empty");
            Directory.CreateDirectory(empty);
            // The folder has no PDF, so the call throws before the output folder "o" is created.
            Assert.Equal("这个文件夹里没有 PDF 文件。",
                Assert.Throws<IOException>(() => PdfCompose.RotateFolder(empty, 90, Path.Combine(empty, "o"), null)).Message);
        }

        [Fact]
        public void ListAndCount_NeverThrow()
        {
            string d = TestPdf.NewDir();
            // An upper-case extension still counts. sub/deep.pdf must not be listed.
            TestPdf.Make(Path.Combine(d, "b.PDF"), 1);
            TestPdf.Make(Path.Combine(d, "a.pdf"), 2);
            File.WriteAllText(Path.Combine(d, "c.txt"), "x");
            Directory.CreateDirectory(Path.Combine(d, "sub"));
            TestPdf.Make(Path.Combine(d, "sub", "deep.pdf"), 1);

            List<string> files = PdfCompose.ListPdfFiles(d);
            Assert.Equal(new[] { "a.pdf", "b.PDF" }, files.ConvertAll(Path.GetFileName));
            Assert.Empty(PdfCompose.ListPdfFiles(Path.Combine(d, "missing")));

            Assert.Equal(2, PdfCompose.CountPages(files[0]));
            // A non-PDF and a missing file both return ≤ 0 instead of throwing.
            Assert.True(PdfCompose.CountPages(Path.Combine(d, "c.txt")) <= 0);
            Assert.True(PdfCompose.CountPages(Path.Combine(d, "missing.pdf")) <= 0);
        }
    }
}
