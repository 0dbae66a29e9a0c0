using System;
using System.IO;
using System.Text;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// PDF 的解密 / 加密。
    ///
    /// 解密走 qpdf 的 --decrypt，去掉打开密码及编辑/打印/复制限制。
    ///
    /// 加密分两种层级，不要混淆：
    ///   1) 允许打印和复制：加打开密码，只禁止修改。
    ///   2) 选了「仅可查看」时，在加密之前把每一页先渲染成图片、再把图片重新封装成 PDF
    ///      （见 PdfRaster），并禁止修改、打印和提取。文字变成图片之后
    ///      用户的搜索功能也会一并失效，这是说明书里写清楚的代价。
    ///
    /// 成败按 qpdf 的输出、输出文件存在性和 pdfium 自检结果判定。
    /// </summary>
    public static class PdfSecure
    {
        // ================ 探测 ================

        /// <summary>
        /// 用 pdfium 以空密码打开一次。返回 0 可打开(无密码)，返回 4 需要密码，其余为 pdfium 的错误码。
        /// </summary>
        public static int Probe(string src, out int pages)
        {
            pages = 0;
            // Probe and ProbeWith hold the lock shared with the rest of the pdfium code, so only
            // one thread at a time calls into the library.
            lock (_gate)
            {
                Pdfium.EnsureLibrary();
                // pdfium takes the path as a NUL-terminated UTF-8 byte string.
                IntPtr doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(src), null);
                // A null handle means the load failed; the last pdfium error is passed back as is,
                // and the caller treats 4 as "password required".
                if (doc == IntPtr.Zero) return Pdfium.FPDF_GetLastError();
                try { pages = Pdfium.FPDF_GetPageCount(doc); }
                finally { Pdfium.FPDF_CloseDocument(doc); }
                return 0;
            }
        }

        // ================ 解密 ================

        /// <summary>
        /// 去掉打开密码，必要时也一并去掉限编辑/打印/复制。
        ///
        /// 流程：拷进临时目录 → qpdf --show-encryption --password-file 判定 →
        /// qpdf --decrypt --password-file → pdfium 自检(空密码可打开) → 写最终产物。
        /// </summary>
        public static SecureResult Decrypt(string src, string outPath, string password, Action<int> onProgress)
        {
            var res = new SecureResult { SrcPath = src, OutPath = outPath };
            try { res.SrcBytes = new FileInfo(src).Length; } catch { res.SrcBytes = 0; }

            if (!Qpdf.Available)
            { res.Error = "缺少处理组件 qpdf，请重新安装本程序（不要单独拷贝 exe）。"; return res; }

            string work = Path.Combine(Path.GetTempPath(), "ygsec_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                string tmpIn  = Path.Combine(work, "in.pdf");
                string tmpOut = Path.Combine(work, "out.pdf");

                // 带中文/空格的路径一律拷进临时目录再处理
                File.Copy(src, tmpIn, true);
                Progress(onProgress, 10);

                int pages;
                int open = Probe(tmpIn, out pages);
                // Only 0 (opens with no password) and 4 (needs a password) go on; any other pdfium
                // code means the file cannot be processed at all.
                if (open != 0 && open != Pdfium.ERR_PASSWORD) { res.Error = "打不开这个文件（可能已损坏，或被占用）。"; return res; }
                res.Pages = pages;

                // 不需要密码但带限制标记 → 只做 --decrypt(该命令解除所有限制)。
                string pwText = (open == Pdfium.ERR_PASSWORD) ? password : null;
                string pwFile = null;
                if (!string.IsNullOrEmpty(pwText))
                {
                    pwFile = Path.Combine(work, "pw.txt");
                    // The file is written as UTF-8 without a BOM, so no BOM bytes end up inside
                    // the password qpdf reads.
                    File.WriteAllText(pwFile, pwText, new UTF8Encoding(false));
                }

                // 先用 --show-encryption 判密码对不对、是否已加密
                string showArgs = "--warning-exit-0";
                if (pwFile != null) showArgs += " --password-file=" + Quote(pwFile);
                showArgs += " --show-encryption " + Quote(tmpIn);
                int rcS; string errS, outS;
                Qpdf.RunOut(showArgs, 120000, out rcS, out errS, out outS);
                string se = (errS ?? "").ToLowerInvariant();
                string so = (outS ?? "").ToLowerInvariant();
                // qpdf writes "file is not encrypted" to stdout. This case is marked Skipped, not
                // treated as a failure.
                if (so.Contains("file is not encrypted"))
                { res.Error = "这份 PDF 本来就没有密码，不需要解密。"; res.Skipped = true; return res; }
                // Any stderr line that mentions "password" counts as a password problem, and so does
                // qpdf 11+'s "Incorrect password supplied" on stdout; both are checked before the
                // exit code.
                if (se.Contains("invalid password") || se.Contains("password") || so.Contains("incorrect password supplied"))
                {
                    res.Error = string.IsNullOrEmpty(pwText) ? "这份 PDF 有打开密码，把密码填进「密码」框再解密。" : "密码不对，检查一下再试。";
                    return res;
                }
                if (rcS != 0) { res.Error = ExplainFail(rcS, errS); return res; }

                Progress(onProgress, 35);
                string args = "--warning-exit-0";
                if (pwFile != null) args += " --password-file=" + Quote(pwFile);
                args += " --decrypt -- " + Quote(tmpIn) + " " + Quote(tmpOut);
                int rc; string err;
                Qpdf.Run(args, 600000, out rc, out err);
                Progress(onProgress, 80);

                // Success is judged by whether the output file exists, not by the exit code,
                // because --warning-exit-0 makes warnings exit with 0.
                if (!File.Exists(tmpOut)) { res.Error = ExplainFail(rc, err); return res; }

                // 写出前自检：空密码必须能打开，且页数要读得出来
                int pagesOut;
                int chk = Probe(tmpOut, out pagesOut);
                // The output must open with no password and report at least one page. Otherwise
                // nothing is written to outPath.
                if (chk != 0 || pagesOut <= 0) { res.Error = "解密后的文件没能通过自检（打开仍要密码），已放弃输出。"; return res; }

                MoveOut(tmpOut, outPath);
                try { res.OutBytes = new FileInfo(outPath).Length; } catch { res.OutBytes = 0; }
                if (open == 0) res.Note = "这份文件原本没有打开密码，只是解除了编辑/复制等限制。";
                Progress(onProgress, 100);
                return res;
            }
            catch (Exception ex) { res.Error = "解密失败：" + ex.Message; return res; }
            finally
            {
                // Cleanup is best effort: the temp folder holds pw.txt, and a failed delete must
                // not hide the result.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
        }

        // ================ 加密 ================

        /// <summary>
        /// 给 PDF 加打开密码。
        ///
        /// allowPrintCopy=true 加打开密码，允许打印和复制，禁止修改。
        /// allowPrintCopy=false（「仅可查看」）在加密前先逐页光栅化——文字与矢量图一并变成图片，
        /// 产物里没有可提取的字符，不依赖阅读器的权限执行无法复制/导出。
        ///
        /// 用户密码 = 用户填的密码；属主密码 = 随机 64 位十六进制串、用完即弃，
        /// 避免把用户密码当属主密码。
        /// </summary>
        public static SecureResult Encrypt(string src, string outPath, string password, bool allowPrintCopy,
                                           Action<int> onProgress, string hint = null)
        {
            var res = new SecureResult { SrcPath = src, OutPath = outPath };
            try { res.SrcBytes = new FileInfo(src).Length; } catch { res.SrcBytes = 0; }

            if (!Qpdf.Available)
            { res.Error = "缺少处理组件 qpdf，请重新安装本程序（不要单独拷贝 exe）。"; return res; }
            if (string.IsNullOrEmpty(password)) { res.Error = "密码是空的。"; return res; }
            // Each secret is one line in the qpdf argument file, so a line break inside the
            // password would split it into a separate argument.
            if (password.IndexOf('\n') >= 0 || password.IndexOf('\r') >= 0) { res.Error = "密码里不能有换行。"; return res; }

            string work = Path.Combine(Path.GetTempPath(), "ygsec_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                string tmpIn  = Path.Combine(work, "in.pdf");
                string tmpOut = Path.Combine(work, "out.pdf");
                File.Copy(src, tmpIn, true);
                Progress(onProgress, 10);

                int pages;
                int open = Probe(tmpIn, out pages);
                // A file that already has an open password is marked Skipped, so the user removes
                // the old password first instead of stacking a second one.
                if (open == Pdfium.ERR_PASSWORD) { res.Error = "这份 PDF 已经有打开密码。先用「PDF解密」去掉旧密码，再重新加密。"; res.Skipped = true; return res; }
                if (open != 0) { res.Error = "打不开这个文件（可能已损坏，或被占用）。"; return res; }
                res.Pages = pages;
                Progress(onProgress, 30);

                // 仅可查看：先光栅化。失败就中止，绝不用带字符的文件当“仅可查看”交出去
                string forEncrypt = tmpIn;
                if (!allowPrintCopy)
                {
                    string rasterPath = Path.Combine(work, "raster.pdf");
                    // Rasterizing fills the 30–70 progress band. For example, page 5 of 10 reports
                    // 30 + 40*5/10 = 50. Math.Max stops a divide by zero when there are no pages.
                    try { PdfRaster.Rasterize(tmpIn, rasterPath, (done, all) => Progress(onProgress, 30 + (int)(40.0 * done / Math.Max(1, all)))); }
                    catch (Exception ex) { res.Error = "「仅可查看」需要先把页面转成图片，这一步失败了：" + ex.Message; return res; }
                    forEncrypt = rasterPath;
                    res.Rasterized = true;
                    Progress(onProgress, 70);
                }

                // 密码进文件，不进命令行（不进进程列表）
                string ownerPwd = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                string pwFile = Path.Combine(work, "secrets.txt");
                // The @file is a qpdf argument file: it holds one option per line and keeps both
                // passwords off the command line.
                File.WriteAllText(pwFile,
                    "--user-password=" + password + "\r\n" +
                    "--owner-password=" + ownerPwd + "\r\n" +
                    "--bits=256\r\n", new UTF8Encoding(false));

                // 一律禁止修改；允许打印复制时放行打印和复制，「仅可查看」一并禁止。
                // 打开密码的校验在 U/UE 串，权限位在 P/Perms 串，互不影响。
                string args = "--warning-exit-0 --encrypt @" + Quote(pwFile)
                            + " --modify=none " + (allowPrintCopy ? "--print=full --extract=y" : "--print=none --extract=n")
                            + " -- " + Quote(forEncrypt) + " " + Quote(tmpOut);
                int rc; string err;
                Qpdf.Run(args, 600000, out rc, out err);
                Progress(onProgress, res.Rasterized ? 88 : 75);

                if (!File.Exists(tmpOut)) { res.Error = ExplainFail(rc, err); return res; }

                // ---- 写出前自检：这几条没过就绝不交付 ----
                int pagesWithPw; // 密码能打开，且页数读得出来
                // The first check: the user's own password must open the output and report at
                // least one page.
                if (ProbeWith(tmpOut, password, out pagesWithPw) != 0 || pagesWithPw <= 0)
                { res.Error = "加密后的文件没能通过自检（密码打不开），已放弃输出。"; return res; }
                int pagesNoPw;
                // The second check: if the output still opens with an empty password, the
                // encryption did not take effect.
                if (Probe(tmpOut, out pagesNoPw) == 0)
                { res.Error = "加密没有生效（空密码也能打开），已放弃输出。"; return res; }

                // 用 --show-encryption 确认打开密码是「用户密码」而非权限密码：
                // 把用户密码写进文件传 --password-file（不进命令行，免转义坑）。
                string chkFile = Path.Combine(work, "probe_pw.txt");
                File.WriteAllText(chkFile, password, new UTF8Encoding(false));
                int rcS; string errS, outS;
                Qpdf.RunOut("--warning-exit-0 --password-file=" + Quote(chkFile) + " --show-encryption " + Quote(tmpOut),
                             60000, out rcS, out errS, out outS);
                string show = (outS ?? "") + "\n" + (errS ?? "");
                // 是属主密码，或没有 "Supplied password is user password" 这行，都算异常
                if (show.IndexOf("Supplied password is owner password", StringComparison.OrdinalIgnoreCase) >= 0
                 || show.IndexOf("Supplied password is user password", StringComparison.OrdinalIgnoreCase) < 0)
                { res.Error = "加密权限设置异常（打开密码具备权限密码身份），已放弃输出。"; return res; }

                // 「仅可查看」的核验：产物里不能再提取到字符
                if (res.Rasterized)
                {
                    int n = PdfRaster.TextCharCount(tmpOut, password);
                    // A negative count means the check itself failed. Any value other than 0
                    // blocks the output.
                    if (n != 0) { res.Error = "「仅可查看」没有完全生效（产物里还能提取到 " + (n < 0 ? "未知数量" : n.ToString()) + " 个字符），已放弃输出。"; return res; }
                }

                MoveOut(tmpOut, outPath);
                try { res.OutBytes = new FileInfo(outPath).Length; } catch { res.OutBytes = 0; }
                if (res.Rasterized) res.Note = "页面已转为图片，文字不可搜索、不可复制。";
                if (!string.IsNullOrEmpty(hint))
                {
                    try
                    {
                        string txt = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath)),
                                                  Path.GetFileNameWithoutExtension(outPath) + "_密码提示.txt");
                        string body = Path.GetFileName(outPath) + "\r\n\r\n"
                                    + "密码提示：" + hint + "\r\n\r\n"
                                    + "这份 PDF 已加密，打开需要输入密码。\r\n"
                                    + "本说明不含密码，可以连同 PDF 一起发给对方。\r\n\r\n"
                                    + "由 元圭PDF助手 生成\r\n";
                        // The hint file is UTF-8 with a BOM, so plain text editors show the
                        // Chinese text correctly.
                        File.WriteAllText(txt, body, new UTF8Encoding(true));
                    }
                    catch (Exception) { /* 提示文件写失败不影响已完成的加密 */ }
                }
                Progress(onProgress, 100);
                return res;
            }
            catch (Exception ex) { res.Error = "加密失败：" + ex.Message; return res; }
            finally
            {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
        }

        /// <summary>用指定密码打开做自检。</summary>
        public static int ProbeWith(string src, string password, out int pages)
        {
            pages = 0;
            lock (_gate)
            {
                Pdfium.EnsureLibrary();
                IntPtr doc = Pdfium.FPDF_LoadDocument(Pdfium.Utf8(src), Pdfium.Utf8(password));
                if (doc == IntPtr.Zero) return Pdfium.FPDF_GetLastError();
                try { pages = Pdfium.FPDF_GetPageCount(doc); }
                finally { Pdfium.FPDF_CloseDocument(doc); }
                return 0;
            }
        }

        // ================ 辅助 ================

        /// <summary>把成品搬到目标路径：先拷成同目录的临时名，再改名覆盖。</summary>
        private static void MoveOut(string tmpFile, string outPath)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // 先拷到目标目录的临时名,再改名覆盖
            string stage = outPath + ".tmp";
            // The copy is first made beside the target, so a failed copy never touches an existing
            // outPath. The delete before the move is needed because File.Move will not overwrite
            // an existing file.
            File.Copy(tmpFile, stage, true);
            if (File.Exists(outPath)) File.Delete(outPath);
            File.Move(stage, outPath);
        }

        /// <summary>
        /// Exceptions thrown by the progress callback are swallowed, so a UI error cannot stop the
        /// job halfway.
        /// </summary>
        private static void Progress(Action<int> cb, int pct) { if (cb != null) { try { cb(pct); } catch { } } }

        private static string ExplainFail(int code, string stderr)
        {
            string t = (stderr ?? "").ToLowerInvariant();
            // The stderr checks are substring matches on lowercased text. The order matters: a
            // password message wins over the damaged-file and permission messages.
            if (t.Contains("invalid password") || t.Contains("incorrect password")) return "密码不对，检查一下再试。";
            if (t.Contains("damaged") || t.Contains("not a pdf") || t.Contains("can't find")) return "文件损坏或不是标准 PDF，处理不了。";
            if (t.Contains("permission") || t.Contains("access is denied")) return "文件被占用或没有读写权限（先关掉正在打开它的程序）。";
            string first = FirstLine(stderr);
            // As a fallback, the message shows the return code and the first non-empty line of
            // stderr.
            return "处理失败（返回码 " + code + "）" + (first.Length > 0 ? "：" + first : "。");
        }

        private static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string[] lines = s.Replace("\r", "").Split('\n');
            foreach (string l in lines) { string t = l.Trim(); if (t.Length > 0) return t; }
            return "";
        }

        /// <summary>
        /// Only double quotes are escaped, with a backslash; no other character is changed.
        /// </summary>
        private static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

        private static readonly object _gate = Pdfium.Gate; // 共用 pdfium 的锁
    }
}
