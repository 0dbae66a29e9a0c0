/*
 * Gets a PDF into the reader and holds the state of the PDF compress panel. A file arrives from
 * the command line, a forwarded path, the open dialog, Ctrl+O or a drop, and each route ends in
 * OpenFile, which wraps OpenFileCore in error dialogs. OpenFileCore saves the old reading
 * position, runs the password retry loop, restores the saved page and zoom unless privacy mode is
 * on, then switches to read mode and rebuilds the continuous flow. Zoom and DPI changes wait on
 * dispatcher timers before the flow is rebuilt, and closing stops the timers, saves the position
 * and tells the render thread to stop. The compress panel keeps single-file or folder state,
 * derives default output paths, counts pages on a background thread and hands a snapshot of its
 * settings to a CompressJob on its own thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        private static readonly bool TRIAL_AS_CARD = false;
        /// <summary>
        /// Extension lists are written in lower case with a leading dot, so a caller comparing
        /// against them has to lower-case the path's extension first.
        /// </summary>
        private static readonly string[] OfficeExts = { ".doc", ".docx", ".docm", ".rtf", ".xls", ".xlsx", ".xlsm", ".csv", ".ppt", ".pptx", ".ppsm", ".potx" };
        private static readonly string[] PDF_EXTS = { ".pdf" };
        private static readonly string[] IMAGE_EXTS = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        // 工具卡片：图标字形、标题、副标题
        private static readonly string[][] CAT_CONVERT =
        {
            new[] { "\uE8B9", "PDF转图片", "每页存成一张图片" },
            new[] { "\uE74E", "PDF转长图", "整篇拼成一张，过长自动分张" },
            new[] { "\uE8B7", "图片转PDF", "" },
            new[] { "\uE74E", "PDF压缩", "" },
            new[] { "\uE8B7", "Office转PDF", "需本机已装 Office" }
        };
        /// <summary>
        /// Same three-part layout as CAT_CONVERT: icon glyph, title, subtitle; an empty subtitle
        /// means the card shows only a title.
        /// </summary>
        private static readonly string[][] CAT_PAGES =
        {
            new[] { "\uE8A5", "PDF合并", "" },
            new[] { "\uE8E5", "PDF拆分", "" },
            new[] { "\uE8A5", "提取页面", "" },
            new[] { "\uE7AD", "PDF旋转", "支持整个文件夹批量" }
        };
        private static readonly string[][] CAT_SAFE =
        {
            new[] { "\uE8D2", "添加水印", "" },
            new[] { "\uE72E", "PDF加密", "" },
            new[] { "\uED15", "PDF解密", "移除已知密码" }
        };

        /// <summary>
        /// Returns early while the privacy button has not been built yet. Otherwise the label gains
        /// a suffix and the text turns orange when privacy is on, and goes back to near-black when
        /// it is off.
        /// </summary>
        private void ApplyPrivacyVisual()
        {
            if (_privacyBtn == null) return;
            _privacyBtn.Content = _privacy ? "隐私 开" : "隐私";
            _privacyBtn.Foreground =
                new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        _privacy ? "#C2410C" : "#1A1A1A"));
        }

        /// <summary>记下当前文档读到第几页、什么倍率，下次打开接着读（隐私模式不记）。</summary>
        private void SavePosition()
        {
            // Any failure is swallowed so that saving a position can never block switching
            // documents or closing the window.
            try
            {
                if (_privacy || _doc == null || string.IsNullOrEmpty(_doc.Path)) return;
                // The page is stored 1-based, while _flowVisiblePage is 0-based: reading the third
                // page stores 3, and OpenFileCore subtracts 1 again when restoring.
                Positions.Set(_doc.Path, _flowVisiblePage + 1, _zoom);
            }
            catch (Exception)
            {
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // PreviewKeyDown：按键总被某个控件吞掉，走兜底路由最稳（0531 实测）
            PreviewKeyDown += OnKey;
        }

        private void OpenStartupFile()
        {
            // Element 0 is the program itself, so args[1] is the first real argument; a
            // command-line file that exists wins over a forwarded one.
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1 && File.Exists(args[1])) OpenFile(args[1]);
            // 自身转发：
            else if (!string.IsNullOrEmpty(PendingForward) && File.Exists(PendingForward))
            {
                // PendingForward is cleared before OpenFile runs, so the same forwarded path is
                // not opened a second time on a later call.
                string f = PendingForward;
                PendingForward = null;
                OpenFile(f);
            }
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Checks for Control alone with an exact match, so Ctrl+Shift+O or Ctrl+Alt+G fall
            // through without being handled.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.O)
                {
                    OnOpenClick(null, null);
                    e.Handled = true;
                }
                else if (e.Key == Key.G)
                {
                    // Ctrl+G moves focus into the page number box and selects its text so a typed
                    // number replaces it; the key is marked handled even when no document is open.
                    if (_doc != null && _pageBox != null)
                    {
                        _pageBox.Focus();
                        _pageBox.SelectAll();
                    }
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Right && _mode == "read")
            {
                FlipPage(1);
                e.Handled = true;
            }
            else if (e.Key == Key.Left && _mode == "read")
            {
                FlipPage(-1);
                e.Handled = true;
            }
        }

        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "PDF 文档 (*.pdf)|*.pdf"
            };
            if (dlg.ShowDialog(this) == true) OpenFile(dlg.FileName);
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // Only the first dropped item is considered; other files in the same drop are ignored,
            // and a non-PDF first item opens nothing.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0 && IsPdfPath(files[0]))
                OpenFile(files[0]);
        }

        private static bool IsPdfPath(string path)
        {
            // Lower-casing first makes the match case-insensitive, so "REPORT.PDF" counts as a
            // PDF.
            return path.ToLower().EndsWith(".pdf");
        }

        public void OpenFile(string path)
        {
            OpenFile(path, null);
        }

        /// <summary>password 为上次记下的密码（可空）；不对时仍走下面的密码框。</summary>
        public void OpenFile(string path, string password)
        {
            try
            {
                // An InvalidOperationException carries a message meant for the user and is shown
                // as is; any other exception is reported as an internal error that asks for the
                // file to be sent back.
                OpenFileCore(path, password);
            }
            catch (InvalidOperationException iex)
            {
                new InfoDialog(this, "打不开这个文件", iex.Message + "\n" + path).ShowDialog();
            }
            catch (Exception ex)
            {
                new InfoDialog(this, "打不开这个文件",
                    "打开文档时发生内部错误，请把该文件反馈给作者：\n" + ex.Message + "\n" + path).ShowDialog();
            }
        }

        private void OpenFileCore(string path, string password)
        {
            // The previous document's position is saved while _doc and _flowVisiblePage still
            // describe that document; once the new one is loaded, the same call would save the new
            // path instead.
            SavePosition();  // 换文档前记下上一份读到哪，别抢在切换前
            // 打开成功才换上 _doc：首次打开失败时不留下一个空文档给「返回阅读」。
            PdfDoc doc = _doc ?? new PdfDoc();
            int rc = doc.Open(path, password);
            if (rc == Pdfium.ERR_PASSWORD)
            {
                // Worked trace: the first dialog opens in its plain form; a wrong password makes
                // _pwdTries 1, which is below 2, so the dialog comes back in retry form; a second
                // wrong password makes it 2 and ends with the too-many-attempts notice. A wrong
                // password passed in by the caller does not count toward the two.
                _pwdTries = 0;
                // Password loop: one wrong password reopens the dialog in its "retry" form;
                // a second wrong one ends the attempt. Cancelling the dialog returns with nothing
                // shown. Any other nonzero code is reported through ShowOpenError.
                for (; ; )
                {
                    var pwdDlg = new PasswordDialog(this, path, _pwdTries > 0);
                    if (pwdDlg.ShowDialog() != true) return;
                    rc = doc.Open(path, pwdDlg.Password);
                    if (rc == 0) break;
                    if (rc == Pdfium.ERR_PASSWORD && ++_pwdTries < 2) continue;
                    if (rc == Pdfium.ERR_PASSWORD)
                    {
                        new InfoDialog(this, "密码错误次数过多",
                            "密码错误次数已达上限（2 次）。\n请确认密码后重新打开文档。\n" + path).ShowDialog();
                        return;
                    }
                    ShowOpenError(rc, path);
                    return;
                }
            }
            else if (rc != 0)
            {
                ShowOpenError(rc, path);
                return;
            }

            _doc = doc;

            // Privacy mode keeps the file out of the recent list and the reopen-last keys, and it
            // also skips the saved position below. SavePosition likewise writes nothing, so a
            // private session leaves no trace of where the reader was.
            if (!_privacy) { RecentDocs.Push(path); Config.Set("lastFile", path); Config.Set("lastFilePw", _doc.Password ?? ""); }
            // View state is reset before the saved position is applied, so a page or zoom from the
            // previous document never carries over.
            _pageIndex = 0;
            _pageW = null;
            _zoom = 1.0;
            _rotate = 0;

            // 读上次进度：记录在案就接着读。
            var pos = _privacy ? null : Positions.Get(path);
            if (pos != null)
            {
                // A saved page outside 1..PageCount is ignored and reading starts at the first
                // page; for a 10-page file, a saved 12 falls back to page 1, while a saved 4 gives
                // _pageIndex 3.
                if (pos.Page >= 1 && pos.Page <= _doc.PageCount) _pageIndex = pos.Page - 1;
                // A saved zoom of zero or less keeps 1.0; other values are clamped to 0.25..6.0,
                // so a saved 8.0 opens at 6.0.
                if (pos.Zoom > 0) _zoom = Math.Max(0.25, Math.Min(6.0, pos.Zoom));
            }

            ShowMode("read");
            RebuildFlow();
        }

        private void ShowOpenError(int err, string path)
        {
            string reason;
            // Known open error codes get a plain-language reason; any other code is shown by its
            // number.
            if (err == Pdfium.ERR_FILE) reason = "文件不存在或无法读取。";
            else if (err == Pdfium.ERR_FORMAT) reason = "不是有效的 PDF 文档。";
            else if (err == Pdfium.ERR_SECURITY) reason = "文档受安全策略限制，无法打开。";
            else reason = "打开失败（错误码 " + err + "）。";
            new InfoDialog(this, "打不开这个文件", reason + "\n" + path).ShowDialog();
        }

        private void FlipPage(int delta)
        {
            if (_doc == null) return;
            // Steps from the page currently visible in the scroll view rather than _pageIndex, so
            // after manual scrolling the arrows move relative to what is on screen; stepping past
            // the first or last page does nothing.
            int n = _flowVisiblePage + delta;
            if (n < 0 || n >= _doc.PageCount) return;
            _pageIndex = n;
            // 连续流里「翻页」是跳到对应的滚动位置，而不是换整块页面。
            _scroll.UpdateLayout();
            _scroll.ScrollToVerticalOffset(PageOffset(n));
            _flowRenderFrom = -1; _flowRenderTo = -1;   // 强制重渲：避免跳转后区间未变而跳过渲染
            RenderVisibleFlow();
        }

        private void SetZoom(double z)
        {
            if (_doc == null) return;
            // Zoom is clamped to the same 0.25..6.0 range used when restoring a saved position.
            _zoom = Math.Max(0.25, Math.Min(6.0, z));
            DelayedFlowRebuild();
        }

        /// <summary>
        /// 倍率变化后重建连续流（重建延后）。
        /// 按住 +/- 会连续触发变化，每次都重排、重绘所有页面会明显卡顿；攒起来停手后再重建一次。
        /// </summary>
        private void DelayedFlowRebuild()
        {
            // The timer is created once and reused for the window's lifetime.
            if (_zoomTimer == null)
            {
                _zoomTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(250)
                };
                // On tick the page currently visible becomes _pageIndex so the rebuilt flow opens
                // on the same page at the new zoom.
                _zoomTimer.Tick += (s, _) => { _zoomTimer.Stop(); _pageIndex = _flowVisiblePage; RebuildFlow(); };
            }
            // Stop then Start restarts the 250 ms wait, so a burst of zoom changes produces one
            // rebuild 250 ms after the last one.
            _zoomTimer.Stop();
            _zoomTimer.Start();
        }

        private void HandleSavePosition(object sender, EventArgs e)
        {
            SavePosition();
        }

        private void HandleFixMaximize(object sender, EventArgs e)
        {
            FixMaximizeOverflow();
        }

        private void HandleRoundCorners(object sender, EventArgs e)
        {
            EnableRoundCorners();
        }

        /// <summary>窗口关闭：停掉计时器、记下进度、叫停渲染线程并关闭文档。</summary>
        private void HandleClosed(object sender, EventArgs e)
        {
            // Each timer is stopped on its own guarded line, so a failure on one does not keep the
            // others running.
            try { if (_zoomTimer != null) _zoomTimer.Stop(); } catch (Exception) { }
            try { if (_licTimer != null) _licTimer.Stop(); } catch (Exception) { }
            try { if (_statusTimer != null) _statusTimer.Stop(); } catch (Exception) { }
            // Position is saved before the document is closed, while _doc and the visible page are
            // still valid.
            SavePosition();
            // Generation bump, queue clear and stop flag are changed together under _rqLock, so
            // the render thread sees all three at once.
            lock (_rqLock)
            {
                _renderGen++;
                _rqPages.Clear();
                _renderStop = true;
            }
            // The event is set after the lock is released to wake a render thread that may be
            // waiting on it, so it can notice the stop flag.
            _renderEvent.Set();
            try
            {
                if (_doc != null) _doc.Close();
            }
            catch (Exception) { }
            _doc = null;
        }

        /// <summary>
        /// Holds the DPI change handling and the first-render startup open for the window; owner is
        /// used to reach the window's private DPI, page and flow members.
        /// </summary>
        private sealed class WindowHooks
        {
            public DispatcherTimer dpiTimer;
            public double pendingDpi;
            public bool startupOpened;
            public MainWindow owner;

            /// <summary>DPI 变化后等停下来再按新倍率重建连续流。</summary>
            public void OnDpiChanged(object s, DpiChangedEventArgs e)
            {
                // Only the latest DPI is kept; a change smaller than 0.01 from the current value
                // is ignored, so going from 1.0 to 1.25 starts the 300 ms wait while 1.0 to 1.005
                // does nothing.
                pendingDpi = e.NewDpi.PixelsPerDip;
                if (Math.Abs(pendingDpi - owner._dpi) < 0.01) return;
                if (dpiTimer == null)
                {
                    dpiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                    dpiTimer.Tick += OnDpiSettled;
                }
                // Each new DPI event restarts the wait, so dragging the window across monitors
                // triggers a single rebuild once it settles.
                dpiTimer.Stop();
                dpiTimer.Start();
            }

            public void OnFirstRender(object sender, EventArgs e)
            {
                // The flag makes the startup file open only once even if this handler fires again
                // for a later render.
                if (startupOpened) return;
                startupOpened = true;
                owner.OpenStartupFile();
            }

            public void OnDpiSettled(object sender, EventArgs e)
            {
                dpiTimer.Stop();
                // Checked again because the DPI may have moved back to the current value during
                // the wait, in which case no rebuild is needed.
                if (Math.Abs(pendingDpi - owner._dpi) < 0.01) return;
                owner._dpi = pendingDpi;
                // Keeps the visible page as the target so the rebuild at the new DPI stays on the
                // same page.
                owner._pageIndex = owner._flowVisiblePage;
                owner.RebuildFlow();
            }
        }

        /// <summary>PDF 压缩面板（单文件/整个文件夹）的状态与操作。原文件全程不动，结果另存。</summary>
        private sealed partial class CompressPanel
        {
            /// <summary>
            /// Only one source is active at a time: filePath in single-file mode, folderPath with
            /// batchFiles in batch mode; picking one clears the other.
            /// </summary>
            public string filePath;
            public string folderPath;
            public List<string> batchFiles;
            public long folderBytes;
            public long fileBytes;
            /// <summary>
            /// -1 while the background page count is running, 0 when it failed, otherwise the page
            /// count of filePath.
            /// </summary>
            public int pageCount;
            public CompressLevel level;
            public bool isBatch;
            public bool busy;
            public string outPath;
            public string outDir;
            public string lastOpenDir;
            /// <summary>
            /// True once the user has chosen an output location themselves; SyncOutPath then stops
            /// replacing it with the default.
            /// </summary>
            public bool outPicked;
            public Border filePlus;
            public TextBlock fileText;
            public Button pickFile;
            public Button pickDir;
            public Button segLoss;
            public Button segStd;
            public Button segStrong;
            public TextBlock lvHint;
            public TextBlock outText;
            public Button changeOut;
            public TextBlock preview;
            public StackPanel detail;
            public Grid bar;
            public Border track;
            public Border fill;
            public TextBlock status;
            public Button outBtn;
            public Button start;
            /// <summary>
            /// These delegates are what the panel's own methods call to refresh the output text,
            /// sync the output path, redraw the preview and repaint the level buttons.
            /// </summary>
            public Action refreshOut;
            public Action syncOut;
            public Action updatePreview;
            public Action paintLevels;
            public MainWindow owner;

            public void OnFilePlusClick(object sender, MouseButtonEventArgs e)
            {
                // Clicking the file area raises the pick-file button's Click event, so both run
                // the same handler.
                pickFile.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }

            public void OnPickDirLinkClick(object s, MouseButtonEventArgs e)
            {
                // The event is marked handled so the click on this link does not also bubble up to
                // the surrounding file area and open the file picker.
                e.Handled = true;
                pickDir.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }

            public void OnOutTextClick(object sender, MouseButtonEventArgs e)
            {
                changeOut.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }

            public void RefreshOutText()
            {
                string target = isBatch ? outDir : outPath;
                // With no target yet, a hint is shown instead of a path, and the faint brush marks
                // it as a placeholder; the tooltip shows the full path when one is set.
                outText.Text = target == null ? (isBatch ? "选好文件夹后自动填这里" : "与源文件同目录") : target;
                outText.ToolTip = target;
                outText.Foreground = target == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
            }

            /// <summary>用户没亲自选过输出位置时，按当前源跟着给默认输出。</summary>
            public void SyncOutPath()
            {
                // A path the user picked is left alone; otherwise only the current mode's output
                // is set and the other mode's is cleared to null.
                if (!outPicked)
                {
                    if (isBatch)
                    {
                        outPath = null;
                        outDir = folderPath == null ? null : DefaultCompressDir(folderPath);
                    }
                    else
                    {
                        outDir = null;
                        outPath = filePath == null ? null : DefaultCompressPath(filePath);
                    }
                }
                refreshOut();
            }

            public void RenderPreview()
            {
                // The preview is hidden until the current mode has a source to describe.
                if ((isBatch && folderPath == null) || (!isBatch && filePath == null))
                {
                    preview.Visibility = Visibility.Collapsed;
                    return;
                }
                preview.Visibility = Visibility.Visible;
                if (isBatch)
                {
                    if (batchFiles.Count == 0)
                    {
                        preview.Foreground = Palette.BrushError;
                        preview.Text = "这个文件夹里没有 PDF 文件。";
                        return;
                    }
                    preview.Foreground = Palette.BrushFgMuted;
                    // Example: 3 files totalling some megabytes show the count, the total size and
                    // the name of the output folder only, not its full path.
                    preview.Text = batchFiles.Count + " 个 PDF · 合计 " + SizeText(folderBytes) +
                                   " → 逐个压到「" + Path.GetFileName(outDir) + "」";
                    return;
                }
                // A pageCount of -1 means the background count has not finished yet. It is 0 when
                // the count failed.
                if (pageCount <= 0)
                {
                    preview.Foreground = Palette.BrushFgFaint;
                    preview.Text = pageCount < 0 ? "正在读取页数…" : "读取页数失败";
                    return;
                }
                preview.Foreground = Palette.BrushFgMuted;
                preview.Text = "共 " + pageCount + " 页 · " + SizeText(fileBytes) +
                               " → 输出「" + Path.GetFileName(outPath) + "」";
            }

            public void RepaintLevels()
            {
                // Exactly one of the three segment buttons is painted as selected, matching level.
                owner.PaintSeg(segLoss, level == CompressLevel.Lossless);
                owner.PaintSeg(segStd, level == CompressLevel.Standard);
                owner.PaintSeg(segStrong, level == CompressLevel.Strong);
                lvHint.Text = CompressHint(level);
                // The result button and detail list of a previous run are hidden, since they
                // describe a run made at another level.
                outBtn.Visibility = Visibility.Collapsed;
                detail.Children.Clear();
                detail.Visibility = Visibility.Collapsed;
                updatePreview();
            }

            public void OnPickFile(object sender, RoutedEventArgs e)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选择要压缩的 PDF",
                    Filter = "PDF 文件 (*.pdf)|*.pdf",
                    Multiselect = false
                };
                if (dlg.ShowDialog(owner) != true) return;
                // Picking a single file switches out of batch mode and drops any earlier folder,
                // its file list and its size.
                isBatch = false;
                outPicked = false;
                folderPath = null;
                batchFiles = new List<string>();
                folderBytes = 0;
                filePath = dlg.FileName;
                // -1 marks the count as pending so the preview shows the loading text until the
                // background thread reports back.
                pageCount = -1;
                try
                {
                    fileBytes = new FileInfo(filePath).Length;
                }
                catch
                {
                    // An unreadable size is recorded as 0 instead of stopping the pick.
                    fileBytes = 0;
                }
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(filePath) + " · 读取页数…";
                fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = filePath;
                updatePreview();
                outBtn.Visibility = Visibility.Collapsed;
                detail.Children.Clear();
                detail.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在读取页数…";

                // 页数在后台读；读完时若用户已换了文件就丢弃结果。
                string fp = filePath;
                // The thread is marked as a background thread so an unfinished page count does not
                // keep the process alive after the window closes.
                new Thread(() =>
                {
                    int n = PdfCompose.CountPages(fp);
                    owner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // fp was captured before the thread started; if the user has since picked
                        // another file or a folder, filePath no longer matches and the stale
                        // result is dropped.
                        if (fp != filePath) return;
                        pageCount = n;
                        status.Text = "";
                        syncOut();
                        filePlus.Visibility = Visibility.Collapsed;
                        fileText.Text = Path.GetFileName(fp) +
                                        (n > 0 ? " · " + n + " 页 · " + SizeText(fileBytes) : " · 读取页数失败");
                        updatePreview();
                        // A count of zero or less is treated as failure, and the status line hints
                        // at a damaged or password-protected file for 12 seconds.
                        if (n <= 0)
                            owner.SetStatus("读不出页数：文件可能已损坏或需要密码。", 12000, Palette.BrushFgMuted);
                    }));
                }) { IsBackground = true }.Start();
            }

            public void OnPickDir(object sender, RoutedEventArgs e)
            {
                string initial = folderPath;
                // The folder dialog starts at the previous folder, or else at the directory of the
                // file currently picked.
                if (initial == null && filePath != null) initial = Path.GetDirectoryName(filePath);
                string picked = FolderPicker.Pick(owner, "选择要批量压缩的文件夹", initial);
                if (picked == null) return;
                isBatch = true;
                outPicked = false;
                filePath = null;
                pageCount = -1;
                fileBytes = 0;
                folderPath = picked;
                batchFiles = PdfCompose.ListPdfFiles(picked);
                folderBytes = 0;
                for (int i = 0; i < batchFiles.Count; i++)
                {
                    try
                    {
                        // Files whose size cannot be read are left out of the total but stay in
                        // the batch list.
                        folderBytes += new FileInfo(batchFiles[i]).Length;
                    }
                    catch
                    {
                    }
                }
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(picked) +
                                (batchFiles.Count > 0 ? " · " + batchFiles.Count + " 个 PDF · " + SizeText(folderBytes) : " · 没有 PDF");
                fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = picked;
                updatePreview();
                outBtn.Visibility = Visibility.Collapsed;
                detail.Children.Clear();
                detail.Visibility = Visibility.Collapsed;
                if (batchFiles.Count == 0)
                    owner.SetStatus("这个文件夹里没有 PDF 文件，换一个试试。", 12000, Palette.BrushFgMuted);
            }

            public void OnChangeOut(object sender, RoutedEventArgs e)
            {
                // Output cannot be changed while a compression is running.
                if (busy) return;
                if (isBatch)
                {
                    string initial = outDir;
                    if (initial == null && folderPath != null) initial = Path.GetDirectoryName(folderPath);
                    string picked = FolderPicker.Pick(owner, "压缩结果存到哪个文件夹", initial);
                    if (picked == null) return;
                    outDir = picked;
                    outPicked = true;
                    refreshOut();
                    updatePreview();
                    bool sameAsSource = false;
                    try
                    {
                        // Paths are made absolute, stripped of trailing backslashes and compared
                        // case-insensitively, so "C:\Docs\" and "c:\docs" count as the same
                        // folder. Any error while resolving, such as a null folderPath, leaves the
                        // flag false.
                        string full = Path.GetFullPath(picked).TrimEnd('\\');
                        sameAsSource = string.Equals(full, Path.GetFullPath(folderPath).TrimEnd('\\'),
                            StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception)
                    {
                    }
                    // Choosing the source folder is allowed; it only leaves a warning in the
                    // status line.
                    if (sameAsSource)
                    {
                        status.Foreground = Palette.BrushWarn;
                        status.ToolTip = "建议点这里换一个单独的子文件夹，免得和原来的文件混在一起。";
                        status.Text = "存到源文件夹，会和原文件混在一起";
                    }
                    return;
                }
                if (filePath == null)
                {
                    new InfoDialog(owner, "还没选择文件", "请先点「选 PDF」。").ShowDialog();
                    return;
                }
                // With no output yet, the dialog suggests the source name with a compress suffix,
                // in the source file's directory; otherwise it starts from the current output.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "压缩结果存到哪里",
                    Filter = "PDF 文件 (*.pdf)|*.pdf",
                    DefaultExt = "pdf",
                    AddExtension = true,
                    FileName = outPath == null
                        ? Path.GetFileNameWithoutExtension(filePath) + "_压缩.pdf"
                        : Path.GetFileName(outPath),
                    InitialDirectory = outPath == null
                        ? Path.GetDirectoryName(filePath)
                        : Path.GetDirectoryName(outPath)
                };
                if (dlg.ShowDialog(owner) != true) return;
                // Compares the raw paths ignoring case, rejecting a save that would overwrite the
                // source file.
                if (string.Equals(dlg.FileName, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    new InfoDialog(owner, "不能存成原文件", "压缩结果要另存一个名字，原文件保持原样不动。").ShowDialog();
                    return;
                }
                outPath = dlg.FileName;
                outPicked = true;
                refreshOut();
                updatePreview();
            }

            public void OnLosslessClick(object sender, RoutedEventArgs e)
            {
                // Repainting happens only when the level actually changes, so clicking the
                // selected segment keeps the current result display.
                if (level != CompressLevel.Lossless)
                {
                    level = CompressLevel.Lossless;
                    paintLevels();
                }
            }

            public void OnStandardClick(object sender, RoutedEventArgs e)
            {
                if (level != CompressLevel.Standard)
                {
                    level = CompressLevel.Standard;
                    paintLevels();
                }
            }

            public void OnStrongClick(object sender, RoutedEventArgs e)
            {
                if (level != CompressLevel.Strong)
                {
                    level = CompressLevel.Strong;
                    paintLevels();
                }
            }

            public void OnOpenOutput(object sender, RoutedEventArgs e)
            {
                try
                {
                    // The folder path is quoted so that paths containing spaces reach explorer as
                    // one argument; any failure to start it is ignored.
                    if (!string.IsNullOrEmpty(lastOpenDir))
                        Process.Start("explorer.exe", "\"" + lastOpenDir + "\"");
                }
                catch (Exception)
                {
                }
            }

            public void OnStart(object sender, RoutedEventArgs e)
            {
                // The checks run in order: not running, a source for the current mode, a non-empty
                // batch, then the daily allowance when the license is not activated.
                if (busy) return;
                if (isBatch && folderPath == null)
                {
                    new InfoDialog(owner, "还没选择文件夹", "请先点「选文件夹」。").ShowDialog();
                    return;
                }
                if (!isBatch && filePath == null)
                {
                    new InfoDialog(owner, "还没选择文件", "请先点「选 PDF」。").ShowDialog();
                    return;
                }
                if (isBatch && batchFiles.Count == 0)
                {
                    status.Foreground = Palette.BrushError;
                    status.Text = "这个文件夹里没有 PDF 文件。";
                    return;
                }
                if (!License.Activated && License.RemainingToday() <= 0)
                {
                    new ActivationDialog(owner).ShowDialog();
                    return;
                }
                // Default output paths are refreshed before the job copies them, so they match the
                // current source.
                syncOut();
                busy = true;
                start.IsEnabled = false;
                fill.Width = 0;
                bar.Visibility = Visibility.Visible;
                outBtn.Visibility = Visibility.Collapsed;
                detail.Children.Clear();
                detail.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                // The lossless level only restructures the file, so its status text differs from
                // the other two levels.
                status.Text = level == CompressLevel.Lossless ? "正在重排结构…" : "正在压缩…";

                // The job gets copies of the source, target and level taken now, so later changes
                // to the panel's fields do not alter the run already started.
                var job = new CompressJob
                {
                    panel = this,
                    batch = isBatch,
                    srcFile = filePath,
                    srcDir = folderPath,
                    targetFile = outPath,
                    targetDir = outDir,
                    lv = level
                };
                new Thread(job.Run) { IsBackground = true }.Start();
            }

            /// <summary>一次压缩任务的参数快照，后台线程上执行。</summary>
            internal sealed partial class CompressJob
            {
                /// <summary>
                /// Back-reference to the panel that started the job; the other fields are the
                /// settings copied when it started.
                /// </summary>
                public CompressPanel panel;
                public bool batch;
                public string srcFile;
                public string srcDir;
                public string targetFile;
                public string targetDir;
                public CompressLevel lv;
            }
        }
    }
}
