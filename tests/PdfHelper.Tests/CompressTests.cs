using System.IO;
using System.Text;
using Xunit;

namespace SolvaLio.PdfHelper.Tests
{
    /// <summary>无损压缩（qpdf）：变小的留下；没变小的删掉并记为 NoGain；批量里加密的、损坏的按名跳过；
    /// 标准档不替换带透明遮罩的图片。</summary>
    public class CompressTests
    {
        [Fact]
        public void Lossless_KeepsSmaller_DiscardsNoGain()
        {
            string d = TestPdf.NewDir();
            // Lossless compression must make this 60-page file smaller for the rest of the test to
            // mean anything.
            string src = TestPdf.Make(Path.Combine(d, "big.pdf"), 60);
            string outPath = Path.Combine(d, "big_压缩.pdf");

            CompressResult r = PdfCompress.Compress(src, null, CompressLevel.Lossless, outPath, null);
            Assert.False(r.NoGain);
            Assert.Equal(60, r.Pages);
            Assert.True(File.Exists(outPath));
            Assert.Equal(new FileInfo(outPath).Length, r.OutBytes);
            Assert.True(r.OutBytes < r.SrcBytes);
            Assert.Equal(60, PdfCompose.CountPages(outPath));

            // 已经压过的再压一遍不会更小：产物删掉，OutBytes 归零
            string again = Path.Combine(d, "again.pdf");
            // The input is already compressed output, and a second pass must report NoGain.
            CompressResult r2 = PdfCompress.Compress(outPath, null, CompressLevel.Lossless, again, null);
            Assert.True(r2.NoGain);
            Assert.Equal(0, r2.OutBytes);
            Assert.False(File.Exists(again));
        }

        [Fact]
        public void Standard_KeepsImageWithSoftMask()
        {
            // 一页：50×50 的红图画成 20pt 见方（180 dpi，高过标准档的 150），左半边被 /SMask 挖空——像盖在字上的公章
            string red = new StringBuilder().Insert(0, "FF0000", 2500).Append('>').ToString();
            var mask = new StringBuilder();
            // Data is row-major: i % 50 < 25 makes the left 25 columns 00 and the rest FF.
            for (int i = 0; i < 2500; i++) mask.Append(i % 50 < 25 ? "00" : "FF");
            mask.Append('>');
            // cm scales the image's unit square to 20pt at (10, 10). 50 px over 20/72 in is 180
            // dpi.
            string draw = "q 20 0 0 20 10 10 cm /Im1 Do Q";
            // Entry i becomes object i+1, as the references show: Pages is 2, the page is 3, the
            // content is 4, the image is 5 and the mask is 6.
            string[] objs =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Resources << /XObject << /Im1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + draw.Length + " >>\nstream\n" + draw + "\nendstream",
                "<< /Type /XObject /Subtype /Image /Width 50 /Height 50 /ColorSpace /DeviceRGB /BitsPerComponent 8 /SMask 6 0 R /Filter /ASCIIHexDecode /Length " + red.Length + " >>\nstream\n" + red + "\nendstream",
                "<< /Type /XObject /Subtype /Image /Width 50 /Height 50 /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /ASCIIHexDecode /Length " + mask.Length + " >>\nstream\n" + mask + "\nendstream",
            };
            string d = TestPdf.NewDir(), src = TestPdf.Write(Path.Combine(d, "seal.pdf"), objs);

            CompressResult r = PdfCompress.Compress(src, null, CompressLevel.Standard, Path.Combine(d, "out.pdf"), null, false);
            Assert.Equal(1, r.ImagesTotal);
            Assert.Equal(1, r.ImagesSkipped);
            Assert.Equal(0, r.ImagesRecompressed);
        }

        [Fact]
        public void LosslessFolder_SkipsEncryptedAndDamagedFilesByName()
        {
            string d = TestPdf.NewDir();
            TestPdf.Make(Path.Combine(d, "a.pdf"), 60);
            string plain = TestPdf.Make(Path.Combine(TestPdf.NewDir(), "p.pdf"), 1);
            SecureResult e = PdfSecure.Encrypt(plain, Path.Combine(d, "b.pdf"), "pw", true, null, null);
            Assert.True(e.Ok, e.Error);
            // c.pdf：页面内容对象的 xref 指到文件外。pdfium 照样打得开，qpdf 却先建好空的输出文件再报错退出
            string c = TestPdf.Make(Path.Combine(d, "c.pdf"), 1);
            string text = File.ReadAllText(c);
            // The xref offset of object 5 is rewritten to a value past the end of the file. It is
            // padded to 10 digits to match the xref entry format.
            File.WriteAllText(c, text.Replace(text.IndexOf("5 0 obj").ToString("D10") + " 00000 n", "0000099999 00000 n"));
            string outDir = Path.Combine(d, "_压缩结果");

            // Skipped files are listed by name in processing order: b is encrypted and c is
            // damaged.
            CompressBatchResult r = PdfCompress.CompressFolder(d, CompressLevel.Lossless, outDir, null);
            Assert.Equal(new[] { "b.pdf", "c.pdf" }, r.Skipped);
            Assert.Single(r.Items);
            Assert.True(File.Exists(r.Items[0].OutPath));
            Assert.Throws<PdfOpenException>(() =>
                PdfCompress.Compress(Path.Combine(d, "b.pdf"), null, CompressLevel.Lossless, Path.Combine(d, "x.pdf"), null));
            // 失败的残缺产物不能顶替目标处已有的文件
            string kept = Path.Combine(d, "kept.txt");
            File.WriteAllText(kept, "keep");
            // kept.txt is the target. A failed run must throw and leave its content as it was.
            Assert.Throws<IOException>(() => PdfCompress.Compress(c, null, CompressLevel.Lossless, kept, null));
            Assert.Equal("keep", File.ReadAllText(kept));
        }
    }
}
