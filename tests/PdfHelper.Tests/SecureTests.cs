using System.IO;
using System.Text;
using Xunit;

namespace SolvaLio.PdfHelper.Tests
{
    public class SecureTests
    {
        /// <summary>不经 PdfSecure，直接让 qpdf 替身给测试 PDF 加上打开密码 secret。</summary>
        internal static string MakeEncrypted(string dir, int pages)
        {
            // The file names are fixed, so call this only once per directory.
            string plain = TestPdf.Make(Path.Combine(dir, "plain_src.pdf"), pages);
            string enc = Path.Combine(dir, "enc.pdf");
            int rc; string err;
            // The exit code is not checked. The assert only needs the output file to exist, and it
            // shows the error text if it doesn't.
            Qpdf.Run("--encrypt --user-password=secret --owner-password=owner --bits=256 -- \"" + plain + "\" \"" + enc + "\"", 60000, out rc, out err);
            Assert.True(File.Exists(enc), err);
            return enc;
        }

        [Fact]
        public void Encrypt_PrintCopyAllowed_OpensOnlyWithPassword_AndWritesHint()
        {
            string dir = TestPdf.NewDir();
            string src = TestPdf.Make(Path.Combine(dir, "a.pdf"), 3);
            string outPath = Path.Combine(dir, "a_加密.pdf");

            // The password includes a space and CJK characters to check that they reach the
            // encryption step unchanged.
            SecureResult r = PdfSecure.Encrypt(src, outPath, "pw 密码", true, null, "生日");

            Assert.Null(r.Error);
            Assert.Equal(3, r.Pages);
            int pages;
            // The right password opens the output and reports its page count. Without a password
            // the open fails with ERR_PASSWORD.
            Assert.Equal(0, PdfSecure.ProbeWith(outPath, "pw 密码", out pages));
            Assert.Equal(3, pages);
            Assert.Equal(Pdfium.ERR_PASSWORD, PdfSecure.Probe(outPath, out pages));
            // 权限：放行打印和复制，禁止修改
            string pwFile = Path.Combine(dir, "pw.txt");
            // The file is written without a BOM, because a BOM would become part of the password.
            // Passing the password through a file also keeps the space out of command-line
            // quoting.
            File.WriteAllText(pwFile, "pw 密码", new UTF8Encoding(false));
            int rc; string err, show;
            Qpdf.RunOut("--password-file=\"" + pwFile + "\" --show-encryption \"" + outPath + "\"", 60000, out rc, out err, out show);
            Assert.Contains("print high resolution: allowed", show);
            Assert.Contains("extract for any purpose: allowed", show);
            Assert.Contains("modify anything: not allowed", show);
            // 提示文件在产物旁边：带 BOM 的 UTF-8，写着提示，不含密码
            byte[] hint = File.ReadAllBytes(Path.Combine(dir, "a_加密_密码提示.txt"));
            // These are the first three bytes of the UTF-8 BOM.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, hint[..3]);
            string text = Encoding.UTF8.GetString(hint);
            Assert.Contains("密码提示：生日", text);
            Assert.DoesNotContain("pw 密码", text);
            // 已有打开密码的文件不再叠加一层
            Assert.True(PdfSecure.Encrypt(outPath, Path.Combine(dir, "again.pdf"), "x", true, null).Skipped);
        }

        [Fact]
        public void Decrypt_RightPassword_OutputOpensWithoutPassword()
        {
            string dir = TestPdf.NewDir();
            string enc = MakeEncrypted(dir, 2);
            string outPath = Path.Combine(dir, "out.pdf");

            SecureResult r = PdfSecure.Decrypt(enc, outPath, "secret", null);

            Assert.Null(r.Error);
            int pages;
            Assert.Equal(0, PdfSecure.Probe(outPath, out pages));
            Assert.Equal(2, pages);
        }

        [Theory]
        [InlineData(true, "wrong", "密码不对，检查一下再试。", false)]
        [InlineData(true, "", "这份 PDF 有打开密码，把密码填进「密码」框再解密。", false)]
        [InlineData(false, "", "这份 PDF 本来就没有密码，不需要解密。", true)]
        public void Decrypt_Refuses_WithoutWritingOutput(bool encrypted, string password, string error, bool skipped)
        {
            string dir = TestPdf.NewDir();
            string src = encrypted ? MakeEncrypted(dir, 1) : TestPdf.Make(Path.Combine(dir, "plain.pdf"), 1);
            string outPath = Path.Combine(dir, "out.pdf");

            SecureResult r = PdfSecure.Decrypt(src, outPath, password, null);

            Assert.Equal(error, r.Error);
            Assert.Equal(skipped, r.Skipped);
            // Every refusal leaves no output file. A file with no password counts as Skipped as
            // well as carrying an error.
            Assert.False(File.Exists(outPath));
        }
    }
}
