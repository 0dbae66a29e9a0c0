/*
 * Runs PDF decryption and encryption on background threads, and holds the state and handlers for
 * the encrypt tab and the PDF-to-image tab. In each job, the UI thread validates the input, sets
 * busy and disables the start button. A worker thread then calls PdfSecure once per file. Every
 * progress, result and error update is posted back through Dispatcher.BeginInvoke, and the final
 * callback clears busy and re-enables start. EncryptPage stores its source and output as a pair:
 * filePath/outPath for one file, or folderPath/batchFiles/outDir for a folder. SyncOut fills in
 * default outputs unless outPicked is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        // ─── 标签：解密 ────────────────────────────────────────────

        private sealed partial class DecryptTool
        {
            internal sealed partial class DecryptJob
            {
                // 后台线程：解密单个文件或整个文件夹
                public void Run()
                {
                    // The whole run is wrapped so that any exception is reported on the UI thread;
                    // without this the thread would end and busy would stay true with start
                    // disabled.
                    try
                    {
                        if (!batch)
                        {
                            // The progress callback runs on the worker thread, so each percentage
                            // is posted to the dispatcher; e.g. a 400 px track at 25 gives a 100
                            // px fill, and the width guard skips updates before layout has
                            // measured the track.
                            SecureResult r = PdfSecure.Decrypt(srcFile, targetFile, pw,
                                delegate(int pct) { tool.owner.Dispatcher.BeginInvoke(new Action(delegate { if (tool.track.ActualWidth > 0) tool.fill.Width = tool.track.ActualWidth * pct / 100.0; })); });
                            // All result handling is posted as one delegate so that controls are
                            // touched only on the dispatcher thread.
                            tool.owner.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                tool.busy = false;
                                tool.start.IsEnabled = true;
                                // The fill snaps to full width before the bar is hidden, whatever
                                // the last reported percentage was.
                                tool.fill.Width = tool.track.ActualWidth;
                                tool.bar.Visibility = Visibility.Collapsed;
                                // On failure the method returns before License.Consume, so a
                                // failed single-file run uses no quota.
                                if (!r.Ok)
                                {
                                    tool.status.Foreground = Palette.BrushError;
                                    tool.status.Text = r.Error;
                                    tool.owner.SetStatus("", 9000);
                                    return;
                                }
                                // A successful single-file run consumes one quota unit and then
                                // redraws the quota line.
                                License.Consume();
                                tool.owner.RefreshQuotaLine();
                                // Remembers the folder of the written file for the open-output
                                // button.
                                tool.lastOpenDir = Path.GetDirectoryName(r.OutPath);
                                tool.outBtn.Visibility = Visibility.Visible;
                                tool.status.Foreground = Palette.BrushGreen;
                                // The note from PdfSecure is appended after a full stop only when
                                // one was returned.
                                tool.status.Text = "已解密 · " + SizeText(r.SrcBytes) + " → " + SizeText(r.OutBytes) + (r.Note == null ? "" : "。" + r.Note);
                                tool.status.ToolTip = r.OutPath;
                                tool.owner.SetStatus("", 9000);
                            }));
                            return;
                        }
                        // Each file counts as exactly one of ok, bad or skip; fail keeps only the
                        // first failure message, and the size totals add up successful files only.
                        int ok = 0, bad = 0, skip = 0;
                        string fail = null;
                        long sAll = 0, oAll = 0;
                        for (int i = 0; i < files.Count; i++)
                        {
                            string f = files[i];
                            // Output is the source base name plus the suffix inside targetDir,
                            // e.g. a.pdf becomes targetDir\a_已解密.pdf.
                            string targ = Path.Combine(targetDir, Path.GetFileNameWithoutExtension(f) + "_已解密.pdf");
                            // No per-file progress callback is passed in batch mode; the bar
                            // advances one file at a time instead.
                            SecureResult r = PdfSecure.Decrypt(f, targ, pw, null);
                            if (r.Ok) { ok++; sAll += r.SrcBytes; oAll += r.OutBytes; }
                            else if (r.Skipped) skip++;
                            else { bad++; if (fail == null) fail = Path.GetFileName(f) + "：" + r.Error; }
                            // A fresh local is copied each iteration because the for variable i is
                            // shared across iterations, so a posted delegate capturing i could
                            // read a later value.
                            int done = i + 1;
                            tool.owner.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                tool.status.Text = "正在解密 " + done + " / " + files.Count + " 个文件…";
                                // ActualWidth is a double, so the division is fractional; e.g. 3
                                // of 12 files on a 400 px track gives 100 px.
                                if (tool.track.ActualWidth > 0) tool.fill.Width = tool.track.ActualWidth * done / files.Count;
                            }));
                        }
                        // finish is posted after every progress update at the same default
                        // priority, so it runs after them.
                        Action finish = delegate
                        {
                            tool.busy = false;
                            tool.start.IsEnabled = true;
                            tool.fill.Width = tool.track.ActualWidth;
                            tool.bar.Visibility = Visibility.Collapsed;
                            // lastOpenDir is set even when nothing succeeded, but the open button
                            // is shown only when at least one file did.
                            tool.lastOpenDir = targetDir;
                            // A batch consumes one quota unit however many files succeed, and none
                            // if none succeed.
                            if (ok > 0) { License.Consume(); tool.owner.RefreshQuotaLine(); tool.outBtn.Visibility = Visibility.Visible; }
                            // With no successes and no failures, every file was skipped, e.g. 5
                            // skipped files give "这 5 个文件本来就没有密码".
                            if (ok == 0 && bad == 0)
                            {
                                tool.status.Foreground = Palette.BrushWarn;
                                tool.status.Text = "这 " + skip + " 个文件本来就没有密码，不用解密。";
                                tool.owner.SetStatus("", 9000);
                            }
                            else if (ok == 0)
                            {
                                tool.status.Foreground = Palette.BrushError;
                                tool.status.Text = "一个都没解成";
                                tool.owner.SetStatus("一个都没解成。" + (fail == null ? "" : fail), 15000, Palette.BrushError);
                            }
                            else
                            {
                                // In a mixed result, failures take priority over skips in the
                                // message, and the colour turns to warning if any file failed.
                                tool.status.Foreground = bad > 0 ? Palette.BrushWarn : Palette.BrushGreen;
                                tool.status.Text = ok + " 个文件 · " + SizeText(sAll) + " → " + SizeText(oAll);
                                tool.owner.SetStatus(bad > 0 ? ("有 " + bad + " 个没解成：" + fail) : (skip > 0 ? (skip + " 个本来就没密码，已跳过") : "密码已移除，输出已保存"), 9000, bad > 0 ? Palette.BrushWarn : null);
                            }
                        };
                        tool.owner.Dispatcher.BeginInvoke(finish);
                    }
                    catch (Exception ex)
                    {
                        // The message is copied out first so that the posted delegate does not
                        // capture the exception.
                        string msg = ex.Message;
                        tool.owner.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            // Only the bar is hidden here; the fill width stays as it was until
                            // the next start resets it to 0.
                            tool.busy = false;
                            tool.start.IsEnabled = true;
                            tool.bar.Visibility = Visibility.Collapsed;
                            tool.status.Foreground = Palette.BrushError;
                            tool.status.Text = "处理出错";
                            tool.owner.SetStatus("出错：" + msg, 15000, Palette.BrushError);
                        }));
                    }
                }
            }
        }

        // ─── 标签：加密 ────────────────────────────────────────────

        private sealed class EncryptPage
        {
            /// <summary>
            /// Only one mode's fields are meaningful at a time: the pick handlers null out the
            /// other mode's source and reset outPicked.
            /// </summary>
            public string filePath;
            public string folderPath;
            public List<string> batchFiles;
            public bool isBatch;             // false = 单个文件；true = 整个文件夹
            public bool busy;
            /// <summary>
            /// A null outPath or outDir means no output has been decided yet; RefreshOut then shows
            /// placeholder text.
            /// </summary>
            public string outPath;
            public string outDir;
            public string lastOpenDir;
            /// <summary>
            /// When set, SyncOut keeps the chosen output instead of replacing it with a default.
            /// </summary>
            public bool outPicked;       // 用户手动指定过输出位置
            /// <summary>
            /// Passed to PdfSecure.Encrypt as the allow flag and drives the two segment buttons in
            /// PaintPerm.
            /// </summary>
            public bool allowPrintCopy;
            public Border filePlus;
            public TextBlock fileText;
            public Button pickFileB;
            public Button pickDirB;
            public PasswordBox pwBox;
            public PasswordBox pwBox2;
            public Button pmOpen;
            public Button pmLock;
            public TextBlock permHint;
            public TextBlock outText;
            public Button changeOut;
            public TextBox hintBox;
            public Grid bar;
            public Border track;
            public Border fill;
            public TextBlock status;
            public Button outBtn;
            public Button start;
            /// <summary>
            /// Handlers call these delegate fields, not the methods directly, to refresh the output
            /// line, sync outputs, repaint permissions and probe a picked file.
            /// </summary>
            public Action refreshOut;
            public Action syncOut;
            public Action paintPerm;
            public Action<string> afterPick;
            public MainWindow owner;

            /// <summary>
            /// Raising ClickEvent runs the pick button's Click handlers, so the busy check in
            /// PickFileClick still applies.
            /// </summary>
            public void FileBoxMouseDown(object s, MouseButtonEventArgs e)
            {
                pickFileB.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            public void PickDirMouseDown(object s, MouseButtonEventArgs e)
            {
                // Marked as handled first so the press stops bubbling to ancestor elements'
                // MouseDown handlers.
                e.Handled = true;
                pickDirB.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            public void OutBoxMouseDown(object s, MouseButtonEventArgs e)
            {
                changeOut.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            /// <summary>
            /// Shows outDir in batch mode or outPath otherwise; a null value shows a mode-specific
            /// placeholder in the faint brush and clears the tooltip.
            /// </summary>
            public void RefreshOut()
            {
                string t = isBatch ? outDir : outPath;
                outText.Text = t == null ? (isBatch ? "选好文件夹后自动填这里" : "与源文件同目录") : t;
                outText.ToolTip = t;
                outText.Foreground = t == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
            }

            /// <summary>
            /// Recomputes the default output unless the user chose one, and nulls the other mode's
            /// output so that only one of outPath and outDir is set.
            /// </summary>
            public void SyncOut()
            {
                if (!outPicked)
                {
                    if (isBatch)
                    {
                        outPath = null;
                        outDir = folderPath == null ? null : DefaultEncryptDir(folderPath);
                    }
                    else
                    {
                        outDir = null;
                        outPath = filePath == null ? null : DefaultEncryptPath(filePath);
                    }
                }
                refreshOut();
            }

            // 权限：打印 / 复制
            public void PaintPerm()
            {
                // The two buttons are painted with opposite flags, so exactly one appears
                // selected.
                owner.PaintSeg(pmOpen, allowPrintCopy);
                owner.PaintSeg(pmLock, !allowPrintCopy);
                permHint.Text = allowPrintCopy ? "编辑一律禁止" : "文字转图片，不可复制/搜索";
            }

            public void OpenPermClick(object s, RoutedEventArgs e)
            {
                allowPrintCopy = true;
                // Repaints through the delegate so that the buttons and hint match the new flag.
                paintPerm();
            }

            public void LockPermClick(object s, RoutedEventArgs e)
            {
                allowPrintCopy = false;
                paintPerm();
            }

            public void ChangeOutClick(object s, RoutedEventArgs e)
            {
                // Ignored while a job runs, so the displayed output cannot change under it.
                if (busy) return;
                if (isBatch)
                {
                    string folderStart = outDir;
                    // The folder dialog starts at the current output, else at the parent of the
                    // source folder.
                    if (folderStart == null && folderPath != null) folderStart = Path.GetDirectoryName(folderPath);
                    string folder = FolderPicker.Pick(owner, "加密结果存到哪个文件夹", folderStart);
                    // A cancelled picker returns null and leaves the output unchanged.
                    if (folder == null) return;
                    outDir = folder;
                    outPicked = true;
                    refreshOut();
                    return;
                }
                // 单个文件：直接让用户挑文件名，不用再点「确定」
                if (filePath == null) { new InfoDialog(owner, "还没选择文件", "请先点「选 PDF」。").ShowDialog(); return; }
                // For one file, a save dialog lets the user pick the exact name in one step.
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Title = "加密后的 PDF 存到哪里";
                dlg.Filter = "PDF 文件 (*.pdf)|*.pdf";
                dlg.DefaultExt = "pdf";
                dlg.AddExtension = true;
                // Suggests the current output name, else the source base name plus the suffix,
                // e.g. C:\docs\a.pdf suggests a_已加密.pdf in C:\docs.
                dlg.FileName = outPath == null ? Path.GetFileNameWithoutExtension(filePath) + "_已加密.pdf" : Path.GetFileName(outPath);
                dlg.InitialDirectory = outPath == null ? Path.GetDirectoryName(filePath) : Path.GetDirectoryName(outPath);
                // ShowDialog returns bool?, so both false and null count as cancel.
                if (dlg.ShowDialog(owner) != true) return;
                // The source path itself is refused, compared case-insensitively as Windows paths
                // are, and outPath stays as it was.
                if (string.Equals(dlg.FileName, filePath, StringComparison.OrdinalIgnoreCase)) { new InfoDialog(owner, "不能存成原文件", "加密要另存一个名字，原文件保持原样不动。").ShowDialog(); return; }
                outPath = dlg.FileName;
                outPicked = true;
                refreshOut();
            }

            // 读完一份文件（或文件夹里第一份）的「已有密码」徽标
            public void AfterPick(string first)
            {
                // Probing runs off the UI thread; pr starts at -99 and any exception resets it,
                // which sends it to the read-failed branch.
                new Thread(delegate()
                {
                    int pages = 0;
                    int pr = -99;
                    try { pr = PdfSecure.Probe(first, out pages); } catch (Exception) { pr = -99; }
                    owner.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // Drops a stale result when the user has picked another file or folder
                        // since the probe started.
                        if (isBatch && batchFiles.Count > 0 && batchFiles[0] != first) return;   // 用户已经换了
                        if (!isBatch && filePath != first) return;
                        refreshOut();
                        // Clears the "checking" text that PickFileClick set.
                        if (!isBatch) status.Text = "";   // 检查完了，不再说「正在检查」
                        // In batch mode only the first file is probed, so the badge describes that
                        // file alone and no status warning is raised.
                        if (pr == Pdfium.ERR_PASSWORD)
                        {
                            filePlus.Visibility = Visibility.Collapsed;
                            fileText.Text = Path.GetFileName(first) + " · 已有密码";
                            if (!isBatch) owner.SetStatus("这份 PDF 已经有打开密码，先用「PDF解密」去掉，再来加密。", 12000, Palette.BrushWarn);
                        }
                        else if (pr == 0 && pages > 0)
                        {
                            filePlus.Visibility = Visibility.Collapsed;
                            fileText.Text = Path.GetFileName(first) + " · " + pages + " 页";
                            if (!isBatch) status.Foreground = Palette.BrushFgMuted;
                        }
                        else
                        {
                            filePlus.Visibility = Visibility.Collapsed;
                            fileText.Text = Path.GetFileName(first) + " · 读取失败";
                            if (!isBatch) owner.SetStatus("读不出这份 PDF：可能已损坏，或不是标准 PDF。", 12000, Palette.BrushWarn);
                        }
                    }));
                }) { IsBackground = true }.Start();
            }

            public void PickFileClick(object s, RoutedEventArgs e)
            {
                if (busy) return;
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Title = "选择要加密的 PDF";
                dlg.Filter = "PDF 文件 (*.pdf)|*.pdf";
                dlg.Multiselect = false;
                if (dlg.ShowDialog(owner) != true) return;
                // Switches to single-file mode; batchFiles becomes an empty list rather than null,
                // because StartClick copies it.
                isBatch = false;
                outPicked = false;
                folderPath = null;
                batchFiles = new List<string>();
                filePath = dlg.FileName;
                // The output is synced before the label changes, so the default follows the new
                // file.
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(filePath) + " · 读取中…";
                fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = filePath;
                // Hides the previous run's open button, since it belongs to an earlier output.
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在检查这份 PDF…";
                // The probe later replaces the "reading" label with a page count, a password badge
                // or a failure notice.
                afterPick(filePath);
            }

            public void PickDirClick(object s, RoutedEventArgs e)
            {
                if (busy) return;
                string start = folderPath;
                // The folder dialog starts at the last folder, else at the folder of the chosen
                // file.
                if (start == null && filePath != null) start = Path.GetDirectoryName(filePath);
                string folder = FolderPicker.Pick(owner, "选择要批量加密的文件夹", start);
                if (folder == null) return;
                isBatch = true;
                outPicked = false;
                filePath = null;
                folderPath = folder;
                // The list is read once here; StartClick works from a copy of it.
                batchFiles = PdfCompose.ListPdfFiles(folder);
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(folder) + (batchFiles.Count > 0 ? " · " + batchFiles.Count + " 个 PDF" : " · 没有 PDF");
                fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = folder;
                outBtn.Visibility = Visibility.Collapsed;
                if (batchFiles.Count == 0)
                    owner.SetStatus("这个文件夹里没有 PDF 文件，换一个试试。", 12000, Palette.BrushFgMuted);
                // Only the first PDF is probed; an empty folder gets a status message instead.
                if (batchFiles.Count > 0) afterPick(batchFiles[0]);
            }

            // 结果行：点开位置
            public void OpenOutClick(object s, RoutedEventArgs e)
            {
                // The path is quoted so that spaces survive the explorer arguments; failures to
                // launch are ignored.
                try { if (!string.IsNullOrEmpty(lastOpenDir)) Process.Start("explorer.exe", "\"" + lastOpenDir + "\""); } catch (Exception) { }
            }

            public void StartClick(object s, RoutedEventArgs e)
            {
                if (busy) return;
                // Checks run in order: source chosen, batch not empty, password entered, both
                // entries match, then quota, so the activation dialog appears only for otherwise
                // valid input.
                if (isBatch && folderPath == null) { new InfoDialog(owner, "还没选择文件夹", "请先点「选文件夹」。").ShowDialog(); return; }
                if (!isBatch && filePath == null) { new InfoDialog(owner, "还没选择文件", "请先点「选 PDF」。").ShowDialog(); return; }
                if (isBatch && batchFiles.Count == 0) { status.Foreground = Palette.BrushError; status.Text = "这个文件夹里没有 PDF 文件。"; return; }
                string pw = pwBox.Password;
                if (string.IsNullOrEmpty(pw)) { status.Foreground = Palette.BrushError; status.Text = "密码不能为空。"; pwBox.Focus(); return; }
                if (pw != pwBox2.Password) { status.Foreground = Palette.BrushError; status.Text = "两次输入的密码不一样。"; pwBox2.Focus(); return; }
                // Without activation and with no uses left today, the activation dialog opens and
                // no job starts.
                if (!License.Activated && License.RemainingToday() <= 0) { new ActivationDialog(owner).ShowDialog(); return; }
                // Syncs again so that a default output is current at the moment the job starts.
                syncOut();
                busy = true;
                start.IsEnabled = false;
                fill.Width = 0;
                bar.Visibility = Visibility.Visible;
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在加密…";

                // Every input is copied on the UI thread; the worker reads only these locals, so
                // later edits to the boxes or lists do not affect the running job.
                bool batch = isBatch;
                string srcFile = filePath, targetFile = outPath, targetDir = outDir;
                List<string> files = new List<string>(batchFiles);
                bool allow = allowPrintCopy;
                // A null hint text is treated as empty, and surrounding spaces are trimmed.
                string hint = (hintBox.Text ?? "").Trim();
                new Thread(delegate()
                {
                    try
                    {
                        if (!batch)
                        {
                            // Same progress formula as decryption: the track width times pct over
                            // 100, posted to the dispatcher.
                            SecureResult r = PdfSecure.Encrypt(srcFile, targetFile, pw, allow,
                                delegate(int pct) { owner.Dispatcher.BeginInvoke(new Action(delegate { if (track.ActualWidth > 0) fill.Width = track.ActualWidth * pct / 100.0; })); },
                                hint);
                            owner.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                busy = false;
                                start.IsEnabled = true;
                                fill.Width = track.ActualWidth;
                                bar.Visibility = Visibility.Collapsed;
                                if (!r.Ok)
                                {
                                    status.Foreground = Palette.BrushError;
                                    status.Text = r.Error;
                                    owner.SetStatus("", 9000);
                                    return;
                                }
                                // One quota unit per successful single-file encryption.
                                License.Consume();
                                owner.RefreshQuotaLine();
                                lastOpenDir = Path.GetDirectoryName(r.OutPath);
                                outBtn.Visibility = Visibility.Visible;
                                status.Foreground = Palette.BrushGreen;
                                status.Text = "已加密 · " + SizeText(r.SrcBytes) + " → " + SizeText(r.OutBytes);
                                status.ToolTip = r.OutPath;
                                owner.SetStatus("", 9000);
                            }));
                            return;
                        }
                        int ok = 0, bad = 0, skip = 0;
                        string fail = null;
                        long sAll = 0, oAll = 0;
                        for (int i = 0; i < files.Count; i++)
                        {
                            string f = files[i];
                            // Batch outputs use the suffix inside targetDir, e.g. b.pdf becomes
                            // targetDir\b_已加密.pdf.
                            string targ = Path.Combine(targetDir, Path.GetFileNameWithoutExtension(f) + "_已加密.pdf");
                            SecureResult r = PdfSecure.Encrypt(f, targ, pw, allow, null, hint);
                            if (r.Ok) { ok++; sAll += r.SrcBytes; oAll += r.OutBytes; }
                            else if (r.Skipped) skip++;
                            else { bad++; if (fail == null) fail = Path.GetFileName(f) + "：" + r.Error; }
                            // A per-iteration copy, because the shared loop variable would give
                            // delegates a later count.
                            int done = i + 1;
                            owner.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                status.Text = "正在加密 " + done + " / " + files.Count + " 个文件…";
                                if (track.ActualWidth > 0) fill.Width = track.ActualWidth * done / files.Count;
                            }));
                        }
                        Action finish = delegate
                        {
                            busy = false;
                            start.IsEnabled = true;
                            fill.Width = track.ActualWidth;
                            bar.Visibility = Visibility.Collapsed;
                            lastOpenDir = targetDir;
                            // One quota unit per batch, and only if at least one file was
                            // encrypted.
                            if (ok > 0) { License.Consume(); owner.RefreshQuotaLine(); outBtn.Visibility = Visibility.Visible; }
                            // Nothing succeeded and nothing failed, so every file was skipped as
                            // already protected.
                            if (ok == 0 && bad == 0)
                            {
                                status.Foreground = Palette.BrushWarn;
                                status.Text = "这 " + skip + " 个文件本来就有密码，不用再加。";
                                owner.SetStatus("", 9000);
                            }
                            else if (ok == 0)
                            {
                                status.Foreground = Palette.BrushError;
                                status.Text = "一个都没加密成功";
                                owner.SetStatus("一个都没加密成功。" + (fail == null ? "" : fail), 15000, Palette.BrushError);
                            }
                            else
                            {
                                status.Foreground = bad > 0 ? Palette.BrushWarn : Palette.BrushGreen;
                                status.Text = ok + " 个文件 · " + SizeText(sAll) + " → " + SizeText(oAll);
                                // Failures are reported first, then skips, then plain success.
                                owner.SetStatus(bad > 0 ? ("有 " + bad + " 个没加成：" + fail) : (skip > 0 ? (skip + " 个本来就有密码，已跳过") : "密码已加上，输出已保存"), 9000, bad > 0 ? Palette.BrushWarn : null);
                            }
                        };
                        owner.Dispatcher.BeginInvoke(finish);
                    }
                    catch (Exception ex)
                    {
                        // The exception text is copied before posting, as in the decrypt job.
                        string msg = ex.Message;
                        owner.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            busy = false;
                            start.IsEnabled = true;
                            bar.Visibility = Visibility.Collapsed;
                            status.Foreground = Palette.BrushError;
                            status.Text = "处理出错";
                            owner.SetStatus("出错：" + msg, 15000, Palette.BrushError);
                        }));
                    }
                }) { IsBackground = true }.Start();
            }
        }

        // ─── 标签：PDF转图片 ────────────────────────────────────────

        private sealed partial class ConvertImagePage
        {
            /// <summary>
            /// Fields for the PDF-to-image tab's handlers; the two forwarding handlers below use
            /// only pick and changeOut.
            /// </summary>
            public string filePath;
            public string password;
            public bool jpeg;
            public int dpi;
            public bool busy;
            public string lastOutDir;
            public string outDirPicked;
            public Border filePlus;
            public TextBlock fileText;
            public Button pick;
            public Button[] fmtBtns;
            public Button[] dpiBtns;
            public TextBlock dpiHint;
            public TextBox specBox;
            public TextBlock outText;
            public Button changeOut;
            public Action refreshOut;
            public Grid bar;
            public Border track;
            public Border fill;
            public TextBlock status;
            public Button outBtn;
            public Button start;
            public Action<int> paintFmt;
            public string[] dpiNotes;
            public Action<int> paintDpi;
            public Action addByDialog;
            public MainWindow owner;
            public bool longImage;

            /// <summary>
            /// Forwards a mouse release on the empty file box to the pick button's Click handlers.
            /// </summary>
            public void FilePlusMouseUp(object s, MouseButtonEventArgs e)
            {
                pick.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            /// <summary>
            /// Forwards a mouse release on the output line to the change-output button's Click
            /// handlers.
            /// </summary>
            public void OutTextMouseUp(object s, MouseButtonEventArgs e)
            {
                changeOut.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
    }
}
