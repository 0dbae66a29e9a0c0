/*
 * Runs the bundled qpdf.exe, found in a qpdf subfolder of the application folder, to rewrite a PDF
 * losslessly. It builds object streams, recompresses streams at the highest level and removes
 * unreferenced resources. Optimize copies the source into a private temporary folder, builds the
 * command line, runs it through Run and RunOut with redirected output and a timeout, then moves
 * the result to the requested path. Failures come back as a QpdfResult with a message for the
 * user, chosen from qpdf's stderr and exit code, rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SolvaLio.PdfHelper
{
    /// <summary>qpdf 包装：只做无损转换（流重压 + 去死对象），绝不光栅化。</summary>
    public static class Qpdf
    {
        public const string DIR = "qpdf"; // 与 exe 同目录的子目录

        public static string ExePath
        {
            get
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(Path.Combine(baseDir, DIR), "qpdf.exe");
            }
        }

        public static bool Available
        {
            get
            {
                // Any error while checking, such as an invalid path, counts as unavailable.
                try { return File.Exists(ExePath); } catch { return false; }
            }
        }

        /// <summary>
        /// 无损转换：输出 PDF 1.5 对象流 + 最高压缩 + 剔除无用资源。
        /// password 可为 null（未加密文档）；非空时通过临时密码文件交给 qpdf。
        /// </summary>
        public static QpdfResult Optimize(string src, string password, string outPath)
        {
            // Ok stays false on every path except a completed move to outPath.
            var r = new QpdfResult();
            if (!Available) { r.Message = "缺少压缩组件 qpdf，请重新安装本程序（不要单独拷贝 exe）。"; return r; }

            string tmpIn = null, tmpOut = null, tmpPw = null, tmpDir = null;
            try
            {
                // A fresh folder per call keeps parallel runs apart, and the finally block deletes
                // it along with the input copy, any leftover output and the password file.
                tmpDir = Path.Combine(Path.GetTempPath(), "ygqpdf_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmpDir);
                tmpIn = Path.Combine(tmpDir, "in.pdf");
                tmpOut = Path.Combine(tmpDir, "out.pdf");
                // qpdf touches only copies in the temporary folder, so outPath may even equal src:
                // the original is replaced only by the final delete and move.
                File.Copy(src, tmpIn, true);

                // 目标：流重压(--recompress-flate) + 摘叶子对象进对象流(--object-streams=generate)
                // + 最大压缩级别(--compression-level=9) + 剔未引用资源(--remove-unreferenced-resources=yes)
                var argsParts = new System.Collections.Generic.List<string>
                {
                    "--object-streams=generate",
                    "--recompress-flate",
                    "--compression-level=9",
                    "--remove-unreferenced-resources=yes",
                    "--warning-exit-0"
                };

                string pwArg = "";
                if (!string.IsNullOrEmpty(password))
                {
                    // 非 ASCII 密码可能在 shell quoting 上出问题，走文件传更稳
                    tmpPw = Path.Combine(tmpDir, "pw.txt");
                    // Written without a byte-order mark, so the file holds only the password's
                    // UTF-8 bytes.
                    File.WriteAllText(tmpPw, password, new UTF8Encoding(false));
                    pwArg = " --password-file=" + Quote(tmpPw);
                }

                // The -- ends the options, so the two quoted paths after it are read as input and
                // output files, with any --password-file option placed before it.
                string args = string.Join(" ", argsParts) + pwArg + " -- " + Quote(tmpIn) + " " + Quote(tmpOut);
                int code; string err;
                // Allows up to 300000 ms, that is 5 minutes.
                bool ok = Run(args, 300000, out code, out err);
                r.Stderr = err;

                // qpdf 退出码：0 成功；2 出错；3 警告（带 --warning-exit-0 时警告也返回 0）。
                // 出错或超时时即使已建了输出文件也不要它：那是写了一半的残缺文件。
                if (!ok)
                {
                    r.Message = ExplainQpdfFailure(code, err);
                    return r;
                }
                if (!File.Exists(tmpOut)) { r.Message = "压缩组件没有生成输出文件（可能被安全软件拦截）。"; return r; }

                string outDir = Path.GetDirectoryName(Path.GetFullPath(outPath));
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
                // The old file is deleted first because File.Move fails when the destination
                // already exists.
                if (File.Exists(outPath)) File.Delete(outPath);
                File.Move(tmpOut, outPath);
                r.Ok = true;
                return r;
            }
            catch (Exception e)
            {
                r.Message = "压缩失败：" + e.Message; // 内部异常消息不是用户语言，照实转述
                return r;
            }
            finally
            {
                // Runs after success, failure and exception alike; errors while deleting are
                // ignored.
                try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            }
        }

        /// <summary>跑一次 qpdf，返回 (ok, exitCode, stderr)。stdout 读到就丢（qpdf 默认不往 stdout 写）。</summary>
        public static bool Run(string args, int timeoutMs, out int exitCode, out string stderr)
        {
            string so;
            return RunOut(args, timeoutMs, out exitCode, out stderr, out so);
        }

        /// <summary>同 Run，另回传 stdout，供 open --show-crypto 这类需要读取查询结果的调用。</summary>
        public static bool RunOut(string args, int timeoutMs, out int exitCode, out string stderr, out string stdout)
        {
            // exitCode stays -1 whenever no exit code was read, as on timeout or a failed start.
            exitCode = -1; stderr = ""; stdout = "";
            var psi = new ProcessStartInfo();
            psi.FileName = ExePath;
            psi.Arguments = args;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = Path.GetDirectoryName(ExePath);

            using (var p = new Process())
            {
                p.StartInfo = psi;
                var err = new StringBuilder();
                var outs = new StringBuilder();
                // Both streams are read asynchronously so a full pipe cannot stall qpdf while this
                // thread waits.
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) err.AppendLine(e.Data); };
                p.OutputDataReceived += (s, e) => { if (e.Data != null) outs.AppendLine(e.Data); };
                try
                {
                    p.Start();
                    p.BeginErrorReadLine();
                    p.BeginOutputReadLine();
                    // On timeout the process is killed and false is returned with exitCode still
                    // -1.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        stderr = "处理超时（文件可能太大或被安全软件扫描卡住）。";
                        return false;
                    }
                    // 等异步输出读完
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                    stderr = err.ToString().Trim();
                    stdout = outs.ToString().Trim();
                    // Only exit code 0 counts as success; with --warning-exit-0, warnings also
                    // give 0.
                    return exitCode == 0;
                }
                catch (Exception ex) { stderr = ex.Message; return false; }
            }
        }

        /// <summary>
        /// Checks the lower-cased stderr for keywords in order and returns the first matching
        /// message, so any mention of "password" counts as a password error. Otherwise code 2 and
        /// other codes get different prefixes plus FirstLine. A timeout from Run arrives as code -1
        /// with Run's timeout text, which matches no keyword, so the result is the generic
        /// return-code -1 message followed by that text.
        /// </summary>
        static string ExplainQpdfFailure(int code, string stderr)
        {
            string s = (stderr ?? "").ToLowerInvariant();
            if (s.Contains("invalid password") || s.Contains("password")) return "密码不对，无法处理这份加密文档。";
            if (s.Contains("damaged") || s.Contains("not a pdf") || s.Contains("can't find")) return "文件损坏或不是标准 PDF，压缩组件读不了它。";
            if (s.Contains("permission") || s.Contains("access is denied")) return "文件被占用或没有读写权限（先关掉正在打开它的程序）。";
            if (code == 2) return "压缩组件报错：" + FirstLine(stderr);
            return "压缩失败（返回码 " + code + "）。" + FirstLine(stderr);
        }

        static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Dropping carriage returns lets both CRLF and LF endings split into lines; the first
            // non-blank one is returned trimmed.
            string[] lines = s.Replace("\r", "").Split('\n');
            foreach (string ln in lines) if (ln.Trim().Length > 0) return ln.Trim();
            return "";
        }

        /// <summary>
        /// Wraps the string in double quotes and escapes embedded quotes with a backslash.
        /// </summary>
        static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
    }

    /// <summary>
    /// Ok defaults to false and both texts to empty strings, never null.
    /// </summary>
    public class QpdfResult
    {
        public bool Ok;
        public string Message = "";
        public string Stderr = "";
    }
}
