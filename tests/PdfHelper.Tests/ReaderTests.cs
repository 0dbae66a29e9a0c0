using System.IO;
using Xunit;

namespace SolvaLio.PdfHelper.Tests
{
    public class ReaderTests
    {
        [Theory]
        [InlineData("missing", Pdfium.ERR_FILE, "文件不存在或无法读取。")]
        [InlineData("notpdf", Pdfium.ERR_FORMAT, "不是有效的 PDF 文档。")]
        [InlineData("nopages", Pdfium.ERR_FORMAT, "不是有效的 PDF 文档。")]
        [InlineData("encrypted", Pdfium.ERR_PASSWORD, "该文档已加密，需要密码才能处理。")]
        public void Open_FailureCodes_KeepOpenDocument(string kind, int code, string text)
        {
            string dir = TestPdf.NewDir();
            string path = Path.Combine(dir, "x.pdf");
            if (kind == "notpdf") File.WriteAllText(path, "这不是 PDF");
            // A PDF with zero pages is reported as a format error, the same as a file that is not
            // a PDF at all.
            if (kind == "nopages") TestPdf.Make(path, 0);
            if (kind == "encrypted") path = SecureTests.MakeEncrypted(dir, 1);
            // A good document is opened first so the test can check that a failed open does not
            // replace it.
            string good = TestPdf.Make(Path.Combine(dir, "good.pdf"), 2);
            using (var doc = new PdfDoc())
            {
                Assert.Equal(0, doc.Open(good, null));
                int rc = doc.Open(path, null);
                Assert.Equal(code, rc);
                // Each failure code maps to its own user-facing message.
                Assert.Equal(text, RenderExport.OpenFailText(rc));
                // 打开失败不动已经打开的那份
                Assert.Equal(2, doc.PageCount);
                Assert.Equal(good, doc.Path);
            }
        }

        /// <summary>
        /// Page numbers are 1-based in the spec and 0-based in the result, which is sorted and has
        /// no duplicates. Full-width commas, 、 and spaces all separate items. For example, "5，1、3
        /// 3,2-3" with 5 pages gives 0,1,2,4.
        /// </summary>
        [Theory]
        [InlineData("", 3, "0,1,2")]
        [InlineData(" 全部 ", 3, "0,1,2")]
        [InlineData("ALL", 2, "0,1")]
        [InlineData("1-3,7,10-12", 12, "0,1,2,6,9,10,11")]
        [InlineData("5，1、3 3,2-3", 5, "0,1,2,4")]
        public void ParsePageSpec_Accepted(string spec, int count, string expected)
        {
            string error;
            var pages = RenderExport.ParsePageSpec(spec, count, out error);
            Assert.Null(error);
            Assert.Equal(expected, string.Join(",", pages));
        }

        /// <summary>
        /// The page count is 5. Non-numeric items are reported as out of range, while reversed or
        /// past-the-end ranges count as badly written ranges.
        /// </summary>
        [Theory]
        [InlineData("0", "页码超出范围：0")]
        [InlineData("6", "页码超出范围：6")]
        [InlineData("-2", "页码超出范围：-2")]
        [InlineData("x", "页码超出范围：x")]
        [InlineData("3-2", "页码范围写法不对：3-2")]
        [InlineData("4-6", "页码范围写法不对：4-6")]
        [InlineData("1,2-", "页码范围写法不对：2-")]
        [InlineData(",，、", "没有解析出任何页码。")]
        public void ParsePageSpec_Refused(string spec, string error)
        {
            string err;
            // A refused spec returns null. The check uses StartsWith because the message may carry
            // more text after this prefix.
            Assert.Null(RenderExport.ParsePageSpec(spec, 5, out err));
            Assert.StartsWith(error, err);
        }
    }
}
