/*
 * Builds the page that renders a chosen PDF's pages into PNG or JPG image files. The page's state
 * lives in local variables that the button handlers and lambdas share through closure. The user
 * picks a file, then sets the output folder, format, DPI and page range. When Start is pressed,
 * the handler reopens the PDF to settle the password and check the page range. It then runs the
 * export on a background thread, which posts progress and the final result back through the
 * Dispatcher. Every control is created and wired first, then added to the window's StackPanel
 * content, and the default choices are painted last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Each call creates a fresh set of controls and local state and appends them to the
        /// window's Content, which must be a StackPanel or the Children calls throw.
        /// </summary>
        void BuildConvertImage()
        {
            // These locals are captured by the handlers below, so every handler sees one shared
            // copy of the page state rather than its own.
            string filePath = null;      // 已确认可导出的源文件
            string password = null;      // 已确认的口令
            bool jpeg = false;
            int dpi = 200;
            // Set while an export runs so that a second Start click or a folder change is ignored
            // until the worker posts its result back.
            bool busy = false;
            string lastOutDir = null;
            string outDirPicked = null;  // 自选的导出文件夹；空则用默认位置
            // Selects between the single long-image export and the one-file-per-page export, and
            // also feeds the default output folder and its label.
            bool longImage = false;

            var filePlus = new Border { Visibility = Visibility.Visible, Tag = "gp" };  // 已选文件时隐藏
            var fileText = new TextBlock { Style = (Style)FindResource("TextFileName") };
            var fileBox = new Border { Style = (Style)FindResource("FileBox"), Width = 400, Height = 62, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 24) };
            var fileInner = new Grid();
            fileInner.Children.Add(filePlus);
            fileInner.Children.Add(fileText);
            fileBox.Child = fileInner;

            // 格式 / DPI 两组分段按钮
            var fmtBtns = new Button[2];
            var dpiBtns = new Button[3];
            var dpiHint = new TextBlock { Style = (Style)FindResource("ToggleHint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

            // 页码范围
            var specBox = new TextBox { Style = (Style)FindResource("FtInput"), Width = 140, HorizontalAlignment = HorizontalAlignment.Left };

            // 输出位置：默认随源文件走；「修改」可挑一个文件夹
            var outText = new TextBlock { Style = (Style)FindResource("TextFileSub"), TextTrimming = TextTrimming.CharacterEllipsis };
            // With no file selected, this shows the default text in the faint brush. Otherwise a
            // picked folder wins over the computed default, with the full path in the tooltip.
            Action refreshOut = () =>
            {
                if (filePath == null) { outText.Text = "与源文件同目录"; outText.Foreground = Palette.BrushFgFaint; outText.ToolTip = null; return; }
                outText.Text = outDirPicked ?? OutDirLabel(filePath, longImage);
                outText.ToolTip = outDirPicked ?? OutDirFor(filePath, longImage);
                outText.Foreground = Palette.BrushFgBody;
            };

            var fill = new Border { Style = (Style)FindResource("ProgFill"), Width = 0, HorizontalAlignment = HorizontalAlignment.Left };
            var track = new Border { Style = (Style)FindResource("ProgTrack") };
            // Hidden until the first export starts. The fill Border sits over the track, and its
            // width is set as a share of the track's ActualWidth.
            var bar = new Grid { Width = RowMaxWidth - 150, Height = 6, Visibility = Visibility.Collapsed };
            bar.Children.Add(track); bar.Children.Add(fill);

            var status = new TextBlock { Style = (Style)FindResource("TextFileSub"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = RowMaxWidth - 150 };

            var outBtn = new Button { Style = (Style)FindResource("BtnGhost"), Content = "打开文件夹", Tag = "images-dir", Visibility = Visibility.Collapsed };
            var start = new Button { Style = (Style)FindResource("BtnPrimaryLift"), Content = "开始转换", Tag = "convert" };

            // Index 1 means JPG and any other index means PNG. Only the pressed button is painted
            // as selected.
            Action<int> paintFmt = (k) => { jpeg = (k == 1); for (int i = 0; i < fmtBtns.Length; i++) PaintSeg(fmtBtns[i], i == k); };

            var dpiNotes = new string[3];
            dpiNotes[0] = "DPI 150 · 文件更小，加载更快";
            dpiNotes[1] = "DPI 200 · 速度与清晰兼顾（默认）";
            dpiNotes[2] = "DPI 300 · 最清晰，文件也最大";
            Action<int> paintDpi = (k) =>
            {
                // Index 0 gives 150 DPI and 1 gives 200, while any other value falls through to
                // 300. The same index also picks the hint text from dpiNotes.
                dpi = (k == 0) ? 150 : (k == 1) ? 200 : 300;
                for (int i = 0; i < dpiBtns.Length; i++) PaintSeg(dpiBtns[i], i == k);
                dpiHint.Text = dpiNotes[k];
            };

            // —— 选文件 —— //
            Action addByDialog = () =>
            {
                var ofd = new OpenFileDialog { Title = "选择要处理的 PDF", Filter = "PDF 文件 (*.pdf)|*.pdf" };
                // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves
                // the current file and settings untouched.
                if (ofd.ShowDialog(this) != true) return;
                filePath = ofd.FileName;
                // A cached password belongs to the previous file, so it is dropped here and asked
                // for again on the next Start if the new file needs it.
                password = null;
                outDirPicked = null;      // 换了文件，自选的目录失效，回到默认
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(filePath);
                fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = filePath;
                refreshOut();
            };

            // ---------------- 转换 ---------------- //
            start.Click += delegate
            {
                if (busy) return;
                // The existence check runs again at Start because the file may have been moved or
                // deleted after it was picked.
                if (filePath == null || !File.Exists(filePath))
                { new InfoDialog(this, "还没选文件", "请先点右上角「选择 PDF」。").ShowDialog(); return; }
                // Unactivated users are stopped here once today's remaining count is zero. The
                // count itself is only consumed after a successful export.
                if (!License.Activated && License.RemainingToday() <= 0)
                { new ActivationDialog(this).ShowDialog(); return; }

                List<int> pages;
                // The document is opened only to check the password and read PageCount for the
                // page range. The using block closes it before the worker thread opens the source
                // again from the request.
                using (var pdf = new PdfDoc())
                {
                    int rc = pdf.Open(filePath, password);
                    // The code treats return code 4 as needing a password. It prompts once and
                    // retries, and any other nonzero code after that shows the failure text.
                    if (rc == 4)
                    {
                        var pd = new PasswordDialog(this, filePath, false);
                        if (pd.ShowDialog() != true) return;
                        password = pd.Password;
                        rc = pdf.Open(filePath, password);
                    }
                    if (rc != 0)
                    {
                        new InfoDialog(this, "打不开这个文件", RenderExport.OpenFailText(rc) + "\n" + filePath).ShowDialog();
                        return;
                    }
                    string err;
                    // The spec is checked against the real page count. A non-null err aborts
                    // before any state changes, so the page stays ready for another try.
                    pages = RenderExport.ParsePageSpec(specBox.Text, pdf.PageCount, out err);
                    if (err != null) { new InfoDialog(this, "页码范围不对", err).ShowDialog(); return; }
                }

                // The folder is fixed at click time, so changing it later does not redirect an
                // export that is already running.
                string outDir = outDirPicked ?? OutDirFor(filePath, longImage);
                var req = new ExportRequest
                {
                    SourcePath = filePath,
                    Password = password,
                    OutDir = outDir,
                    BaseName = Path.GetFileNameWithoutExtension(filePath),
                    Dpi = dpi,
                    Jpeg = jpeg,
                    JpegQuality = 92
                };

                // These UI changes happen before the thread starts, so the page shows the busy
                // state at once.
                busy = true;
                start.IsEnabled = false;
                fill.Width = 0;
                bar.Visibility = Visibility.Visible;
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在准备…";

                string failMsg = null;
                var th = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Progress callbacks come from the worker thread, so each one is
                        // marshalled to the UI thread with BeginInvoke.
                        Action<int, int> prog = (done, total) => Dispatcher.BeginInvoke((Action)(() =>
                        {
                            status.Text = "正在导出 " + done + " / " + total + " 页…";
                            // The fill's width is proportional to pages done. For example, a
                            // 400-wide track with 3 of 12 pages done gets a 100-wide fill. It is
                            // skipped while the track is not yet laid out.
                            if (track.ActualWidth > 0) fill.Width = track.ActualWidth * done / total;
                        }));
                        // Both exporters take the same request, page list and progress callback.
                        // The long-image path reports Chunks, and the per-page path reports the
                        // Files list.
                        var r = longImage ? RenderExport.ExportLongImage(req, pages, prog)
                                          : RenderExport.ExportImages(req, pages, prog);
                        lastOutDir = outDir;
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // The quota is consumed only on the success path and on the UI thread,
                            // so failed exports cost nothing.
                            License.Consume();
                            RefreshQuotaLine();
                            busy = false;
                            start.IsEnabled = true;
                            fill.Width = track.ActualWidth;
                            string msg = longImage
                                ? (r.Chunks > 1 ? "已导出 " + r.Chunks + " 张长图（文档较长，自动分张）" : "已导出 1 张长图")
                                : "已导出 " + r.Files.Count + " 张图片";
                            status.Foreground = Palette.BrushGreen;
                            // The status line shows only the folder's last name, and the tooltip
                            // set next gives the full path.
                            status.Text = msg + " → " + Path.GetFileName(outDir);
                            status.ToolTip = outDir;  // 悬停看完整路径
                            outBtn.Visibility = Visibility.Visible;
                            SetStatus(msg, 9000);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the export is turned into a red status line and a
                        // longer status message, and the controls are unlocked again.
                        failMsg = ex.Message;
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            busy = false;
                            start.IsEnabled = true;
                            status.Foreground = Palette.BrushError;
                            status.Text = "转换失败";
                            SetStatus("转换失败：" + failMsg, 15000, Palette.BrushError);
                        }));
                    }
                });
                // A background thread does not keep the process alive, so closing the window ends
                // an unfinished export.
                th.IsBackground = true;
                th.Start();
            };

            outBtn.Click += delegate
            {
                try
                {
                    // The path is wrapped in quotes so that folders with spaces reach Explorer as
                    // one argument. Failures to launch it are swallowed.
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + lastOutDir + "\"");
                }
                catch (Exception)
                {
                }
            };

            // ---------------- 装配 ---------------- //
            var s = Content as StackPanel;

            var pickBtn = new Button { Style = (Style)FindResource("BtnGhost"), Content = "选择 PDF", HorizontalAlignment = HorizontalAlignment.Right };
            pickBtn.Click += delegate { addByDialog(); };
            s.Children.Add(pickBtn);
            s.Children.Add(fileBox);

            // 输出位置行
            var changeBtn = new Button { Style = (Style)FindResource("BtnGhost"), Content = "修改", Width = 64, HorizontalAlignment = HorizontalAlignment.Right, Tag = "images-outdir-change" };
            changeBtn.Click += delegate
            {
                if (busy) return;
                if (filePath == null) { new InfoDialog(this, "还没选择文件", "请先点「选择 PDF」。").ShowDialog(); return; }
                // The folder picker opens at the currently effective folder, which is either the
                // earlier pick or the default for this file and mode.
                string initial = outDirPicked ?? OutDirFor(filePath, longImage);
                string picked = FolderPicker.Pick(this, longImage ? "长图存到哪个文件夹" : "图片存到哪个文件夹", initial);
                // A null result means the picker was cancelled, and the previous choice is kept.
                if (picked == null) return;
                outDirPicked = picked;
                refreshOut();
            };
            s.Children.Add(MakeOptionRow("输出到", outText, null, "默认与原文件同目录", changeBtn));

            // 输出格式（两格平分整行）
            var fmtRow = new Grid { Width = RowMaxWidth, Margin = new Thickness(0, 0, 0, 12) };
            // Each row holds the button tag, the title and the hint. Index 0 is PNG and index 1 is
            // JPG, which must match paintFmt's check for k == 1.
            var fmtMake = new[]
            {
                new[] { "images-fmt-png", "PNG", "无损 · 体积较大" },
                new[] { "images-fmt-jpg", "JPG", "体积小 · 轻微压缩" },
            };
            for (int i = 0; i < fmtMake.Length; i++)
            {
                fmtBtns[i] = MakeSeg(fmtMake[i][0]);
                RenderOptions.SetClearTypeHint(fmtBtns[i], ClearTypeHint.Enabled);
                var fb = fmtBtns[i];
                fb.Content = new StackPanel { Children =
                {
                    new TextBlock { Text = fmtMake[i][1], Style = (Style)FindResource("TextSegTitle"), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = fmtMake[i][2], Style = (Style)FindResource("TextSegHint"),  HorizontalAlignment = HorizontalAlignment.Center }
                }};
                // Star-sized columns of equal weight split the row evenly, one column per format
                // button.
                fmtRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(fb, i);
                fmtRow.Children.Add(fb);
            }
            fmtBtns[0].Click += delegate { paintFmt(0); };
            fmtBtns[1].Click += delegate { paintFmt(1); };
            s.Children.Add(MakeOptionRow("输出格式", fmtRow, null, null, null));

            // 清晰度
            var dpiRow = new Grid();
            var dpiLabels = new[] { "150", "200", "300" };
            for (int i = 0; i < dpiBtns.Length; i++)
            {
                // The button tag is built from the label, for example "images-dpi-300". The label
                // order must stay in step with the index-to-DPI mapping in paintDpi.
                dpiBtns[i] = MakeSeg("images-dpi-" + dpiLabels[i]);
                dpiBtns[i].Content = dpiLabels[i] + " DPI";
                dpiRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(dpiBtns[i], i);
                dpiRow.Children.Add(dpiBtns[i]);
            }
            dpiBtns[0].Click += delegate { paintDpi(0); };
            dpiBtns[1].Click += delegate { paintDpi(1); };
            dpiBtns[2].Click += delegate { paintDpi(2); };
            var dpiPanel = new StackPanel();
            dpiPanel.Children.Add(dpiRow);
            dpiPanel.Children.Add(dpiHint);
            s.Children.Add(MakeOptionRow("渲染清晰度", dpiPanel, null, null, null));

            // 页码范围
            s.Children.Add(MakeOptionRow("页码范围", specBox, null, "格式 1-5,8", null));

            s.Children.Add(status);
            s.Children.Add(bar);
            s.Children.Add(outBtn);
            s.Children.Add(start);

            // The defaults are painted after all buttons exist, because paintFmt and paintDpi
            // index into fmtBtns and dpiBtns. This starts the page on PNG at 200 DPI with the
            // default output text.
            paintFmt(0);
            paintDpi(1);
            refreshOut();
        }
    }
}
