using Xunit;

namespace SolvaLio.PdfHelper.Tests
{
    /// <summary>Office 文件按扩展名分到 Word / Excel / PPT 三组；其它（含 PDF）不收。</summary>
    public class OfficeTests
    {
        [Fact]
        public void KindOf_ByExtension()
        {
            // The extension match ignores case, and the directory part of the path plays no role.
            Assert.Equal("word", Office2Pdf.KindOf(@"C:\a\b.DOCX"));
            Assert.Equal("word", Office2Pdf.KindOf("x.rtf"));
            Assert.Equal("excel", Office2Pdf.KindOf("x.csv"));
            Assert.Equal("ppt", Office2Pdf.KindOf("x.potx"));
            // PDF and extensionless names return null rather than a group.
            Assert.Null(Office2Pdf.KindOf("x.pdf"));
            Assert.Null(Office2Pdf.KindOf("noext"));
        }
    }
}
