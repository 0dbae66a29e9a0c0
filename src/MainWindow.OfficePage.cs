/*
 * Builds the Office-to-PDF page as a card and wires its behavior through local variables captured
 * by the event-handler closures, so each call gets its own selection state. The user picks one
 * file, several files or a folder. Unless the user has chosen a target through the change control,
 * syncOut derives a default output file or folder from that choice, and refreshOut shows it on the
 * save-to line. Start checks the selection, the installed Office apps and the daily quota, builds
 * a source-to-destination map with no clashes, then runs Office2Pdf.ConvertAll on a background
 * thread. Progress and the final tally are posted back to the UI thread, and the busy flag blocks
 * the pickers, the change control and start until the final callback clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the finished card. The locals below are the page's only state, shared by every
        /// closure attached further down, so they live as long as those handlers do.
        /// </summary>
        UIElement BuildOfficePage(string glyph, string title, string desc)
        {
            // Set only when exactly one file was picked. Multi-select and folder mode leave it
            // null, which keeps changeOut out of its single-file branch.
            string firstFile = null;                       // 单文件
            // Holds the files to convert in every mode. Each pick replaces it with a new list
            // rather than editing it, and start copies it before handing it to the worker.
            List<string> pickedFiles = new List<string>();// 已选文件列表
            string folderPath = null;                      // 文件夹模式
            // True only after a folder pick. A multi-file pick leaves it false, so multi mode is
            // tested everywhere as isBatch or more than one picked file.
            bool isBatch = false;
            bool busy = false;
            // Target file in single mode; null means the default from DefaultOfficePath.
            string outPath = null;
            // Target folder in multi mode. Null means each PDF is written next to its own source.
            string outDir = null;
            // Folder of the last successful output of the most recent run; outBtn opens it.
            string lastOpenDir = null;
            // Set when the user chose a target through the change control. Every new file or
            // folder pick resets it, so the defaults apply again.
            bool outPicked = false;

            // Fixed-width card centered at the top of the page; every other element goes into
            // inner.
            var card = new Border
            {
                Width = 620,
                Background = Palette.BrushCard, BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(26, 20, 26, 20),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 18, 0, 18)
            };
            var inner = new StackPanel();
            card.Child = inner;

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            var titleStack = new StackPanel
            {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            var titleText = new TextBlock
            {
                Text = title, FontSize = 16, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushFgStrong
            };
            titleStack.Children.Add(titleText);
            var descText = new TextBlock
            {
                Text = desc, FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgMuted,
                Margin = new Thickness(16, 0, 0, 2),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            titleStack.Children.Add(descText);
            titleRow.Children.Add(titleStack);
            inner.Children.Add(titleRow);
            inner.Children.Add(VSpace(24));

            // 文件行
            var fileRow = new Grid();
            // Label column of 76, a stretching column and an auto column. filePick spans the last
            // two.
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fileRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fileRow.Children.Add(FormLabel("文件", 0));

            var filePick = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6),
                Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 14),
                ToolTip = "选择要处理的 PDF 文件"
            };
            Grid.SetRow(filePick, 0); Grid.SetColumn(filePick, 1); Grid.SetColumnSpan(filePick, 2);
            fileRow.Children.Add(filePick);

            var filePlaceHost = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0)
            };

            // The placeholder fills the star column, and the divider and folder hint sit in the
            // auto columns on the right.
            var pickerGrid = new Grid();
            pickerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pickerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pickerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pickerGrid.Children.Add(filePlaceHost);
            filePlaceHost.IsHitTestVisible = true;

            // 文件选择区域
            var fileDividerBorder = new Border
            {
                Width = 1, Height = 20,
                Background = Palette.BrushBorder,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(fileDividerBorder, 1);
            pickerGrid.Children.Add(fileDividerBorder);

            // Folder entry point inside the file picker. It forwards to the collapsed pickDirB
            // below.
            var fileDirHintText = new TextBlock
            {
                Text = "点这里选择文件夹",
                FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushOrangeText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed,
                ToolTip = "选一个文件夹，里面的 PDF 一起处理"
            };
            Grid.SetColumn(fileDirHintText, 2);
            pickerGrid.Children.Add(fileDirHintText);
            filePick.Child = pickerGrid;

            // + 图标和文件名文字容器
            var filePlusContainer = new Border
            {
                Width = 16, Height = 16,
                CornerRadius = new CornerRadius(8),
                Background = Palette.BrushOrange,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var filePlusText = new TextBlock
            {
                Text = "+", FontSize = 13, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            filePlusContainer.Child = filePlusText;
            filePlaceHost.Children.Add(filePlusContainer);

            var fileText = new TextBlock
            {
                FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgFaint,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "点这里选择文件"
            };
            filePlaceHost.Children.Add(fileText);

            // "选文件" 按钮
            var pickFileB = SegButton("选文件", false);
            // The visible picker border stands in for this button. It stays collapsed and is only
            // reached by clicks raised on it in code.
            pickFileB.Visibility = Visibility.Collapsed;
            fileRow.Children.Add(pickFileB);

            // Raising ClickEvent on the collapsed button runs its Click handler, so the
            // file-picking logic lives in one place.
            filePick.MouseLeftButtonDown += delegate { pickFileB.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };

            // "选文件夹" 按钮
            var pickDirB = SegButton("选文件夹", false);
            pickDirB.Height = 34; pickDirB.Width = 88; pickDirB.Margin = new Thickness(0, 0, 0, 14);
            pickDirB.HorizontalAlignment = HorizontalAlignment.Right; pickDirB.Visibility = Visibility.Collapsed;

            // The divider and folder hint are created collapsed and made visible here, right after
            // construction.
            fileDividerBorder.Visibility = Visibility.Visible;
            fileDirHintText.Visibility = Visibility.Visible;
            fileDirHintText.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // The hint sits inside filePick. Marking the event handled stops it bubbling up to
                // filePick, which would also open the file dialog.
                e.Handled = true;
                pickDirB.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };

            fileRow.Children.Add(pickDirB);

            // 输出行
            var outText = new TextBlock
            {
                FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgMuted,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "与源文件同目录",
                ToolTip = "默认输出到源文件所在文件夹"
            };
            // Clickable save-to box; a click forwards to the collapsed changeOut.
            var outPick = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6),
                Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0),
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var outPickGrid = new Grid();
            outPickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outPickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outPickGrid.Children.Add(outText);
            var outPickHint = new TextBlock
            {
                Text = "点击更改",
                FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(outPickHint, 1);
            outPickGrid.Children.Add(outPickHint);
            outPick.Child = outPickGrid;
            outPick.ToolTip = "点这里更换保存位置";

            var changeOut = new Button
            {
                Content = "更改", FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushOrangeText,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Template = FlatButtonTemplate(6), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "更换输出位置", Margin = new Thickness(0), Padding = new Thickness(0)
            };
            // Kept collapsed; it is reached only through outPick.
            changeOut.Visibility = Visibility.Collapsed;

            outPick.MouseLeftButtonDown += delegate { changeOut.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };

            inner.Children.Add(fileRow);

            // 转换说明
            var convertNote = new TextBlock
            {
                Text = "PDF 与原文件同名，Word / Excel / PowerPoint / WPS 都支持；原文件保持不动。",
                FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgFaint,
                Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap
            };
            inner.Children.Add(convertNote);

            // 进度条
            var bar = new Grid { Height = 6, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            var track = new Border { Background = Palette.BrushBorder, CornerRadius = new CornerRadius(3) };
            bar.Children.Add(track);
            var fill = new Border { Background = Palette.BrushOrange, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            bar.Children.Add(fill);
            inner.Children.Add(bar);

            // 分隔线
            inner.Children.Add(HDivider(16, 12));

            // 底部行
            var actionRow = new Grid();
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.Children.Add(actionRow);

            var saveRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            var outLabel = new TextBlock
            {
                Text = "保存到", FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 68, Margin = new Thickness(0, 0, 8, 0)
            };
            saveRow.Children.Add(outLabel);

            Grid.SetColumn(outPick, 1);
            saveRow.Children.Add(outPick);
            Grid.SetColumn(changeOut, 2);
            saveRow.Children.Add(changeOut);

            Grid.SetColumn(saveRow, 0);
            actionRow.Children.Add(saveRow);

            // Hidden until a run converts at least one file.
            var outBtn = SegButton("打开输出文件夹", false);
            outBtn.Margin = new Thickness(0);
            outBtn.HorizontalAlignment = HorizontalAlignment.Left;
            outBtn.VerticalAlignment = VerticalAlignment.Center;
            outBtn.Visibility = Visibility.Collapsed;
            Grid.SetColumn(outBtn, 1);
            outBtn.HorizontalAlignment = HorizontalAlignment.Right;
            outBtn.Margin = new Thickness(0, 0, 12, 0);
            actionRow.Children.Add(outBtn);

            var start = new Button
            {
                Content = "开始转换", FontSize = 14, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite, Background = Palette.BrushOrange,
                BorderThickness = new Thickness(0), Width = 132, Height = 36,
                Template = FlatButtonTemplate(8), Cursor = Cursors.Hand
            };
            Grid.SetColumn(start, 2);
            actionRow.Children.Add(start);

            // Status messages are written into the save-to text. After a run, the result replaces
            // the path until refreshOut runs again on the next pick, change or start.
            var status = outText;

            // Shows outDir in multi mode and outPath otherwise. Null shows a faint hint. Example:
            // three files picked without a folder give outDir null, so the hint says the output
            // goes beside the sources.
            Action refreshOut = delegate
            {
                string o = isBatch || pickedFiles.Count > 1 ? outDir : outPath;
                outText.Text = o == null ? (isBatch ? "选好文件夹后自动填这里" : "与源文件同目录") : o;
                outText.ToolTip = o;
                outText.Foreground = o == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
            };
            // Recomputes default targets from the current selection, so it must run after
            // pickedFiles, firstFile, folderPath and isBatch are updated, as both pick handlers
            // do.
            Action syncOut = delegate
            {
                // 用户点"更改"选过具体路径的，不再被自动联动覆盖
                if (outPicked) { refreshOut(); return; }
                // Folder mode takes a folder derived by DefaultOfficeDir. Multi-file mode clears
                // both so each PDF lands beside its source. Single mode takes DefaultOfficePath of
                // that file.
                if (isBatch)
                {
                    outPath = null;
                    outDir = folderPath == null ? null : DefaultOfficeDir(folderPath);
                }
                else if (pickedFiles.Count > 1)
                {
                    outPath = null;
                    outDir = null;
                }
                else
                {
                    outDir = null;
                    outPath = firstFile == null ? null : DefaultOfficePath(firstFile);
                }
                refreshOut();
            };

            // A folder picker in multi mode, a save dialog in single mode. A cancel leaves all
            // state unchanged.
            changeOut.Click += delegate
            {
                if (busy) return;
                if (isBatch || pickedFiles.Count > 1)
                {
                    // Starts the picker at the current target, else at the first file's folder,
                    // else at the chosen folder.
                    string dir = outDir;
                    if (dir == null && pickedFiles.Count > 0) dir = Path.GetDirectoryName(pickedFiles[0]);
                    if (dir == null && folderPath != null) dir = folderPath;
                    string pickedDir = FolderPicker.Pick(this, "转换结果存到哪个文件夹", dir);
                    if (pickedDir == null) return;
                    // outPicked stops syncOut from replacing this choice until the next file or
                    // folder pick.
                    outDir = pickedDir; outPath = null; outPicked = true;
                    refreshOut();
                    return;
                }
                // With nothing picked there is no name to prefill, so the user is asked to pick a
                // file first.
                if (firstFile == null)
                {
                    new InfoDialog(this, "还没选择文件", "请先点「选文件」。").ShowDialog();
                    return;
                }
                // Prefills from the current target, or else from the source's name with .pdf in
                // the source's folder. Example: plan.docx with no target opens in its folder as
                // plan.pdf.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "PDF 存到哪里",
                    Filter = "PDF 文件 (*.pdf)|*.pdf",
                    DefaultExt = "pdf", AddExtension = true,
                    FileName = outPath == null ? Path.GetFileNameWithoutExtension(firstFile) + ".pdf" : Path.GetFileName(outPath),
                    InitialDirectory = outPath == null ? Path.GetDirectoryName(firstFile) : Path.GetDirectoryName(outPath)
                };
                // ShowDialog returns a nullable bool, and anything but true is treated as cancel.
                if (dlg.ShowDialog(this) != true) return;
                outPath = dlg.FileName; outPicked = true;
                refreshOut();
            };

            // Multi-select file dialog. Picking more than one file switches the page to multi mode
            // without a folder.
            pickFileB.Click += delegate
            {
                if (busy) return;
                // Office 选"单文件或多文件"的对话框，多选直接批量处理
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选择要转 PDF 的 Office 文档（可多选）",
                    Filter = OfficeFileFilter,
                    Multiselect = true
                };
                if (dlg.ShowDialog(this) != true) return;
                // Each pick replaces the whole selection and leaves folder mode. It clears
                // outPicked so an earlier chosen target is not reused for different files.
                pickedFiles = new List<string>(dlg.FileNames);
                folderPath = null;
                outPicked = false;
                // The open-folder button belongs to the previous run, so it is hidden once the
                // selection changes.
                outBtn.Visibility = Visibility.Collapsed;
                if (pickedFiles.Count == 1)
                {
                    isBatch = false;
                    firstFile = pickedFiles[0];
                    filePlusContainer.Visibility = Visibility.Collapsed;
                    fileText.Text = Path.GetFileName(firstFile);
                }
                else
                {
                    // Both branches clear folder mode. Multi-select is recognized later by the
                    // count alone, and firstFile stays null.
                    isBatch = false;
                    firstFile = null;
                    filePlusContainer.Visibility = Visibility.Collapsed;
                    fileText.Text = pickedFiles.Count + " 个文件（多选）";
                }
                fileText.Foreground = Palette.BrushFgBody;
                // A single file shows its full path; several files show one path per line.
                fileText.ToolTip = pickedFiles.Count == 1 ? firstFile : string.Join("\n", pickedFiles.ToArray());
                syncOut();
            };
            pickDirB.Click += delegate
            {
                if (busy) return;
                // Starts at the previous folder, else at the first picked file's folder.
                string startDir = folderPath;
                if (startDir == null && pickedFiles.Count > 0) startDir = Path.GetDirectoryName(pickedFiles[0]);
                string dir = FolderPicker.Pick(this, "选择要批量转换的文件夹", startDir);
                if (dir == null) return;
                isBatch = true; firstFile = null; outPicked = false;
                folderPath = dir;
                pickedFiles = new List<string>();
                // Scans only the folder's top level, one pattern per extension in OfficeExts. The
                // Contains check keeps a path matched by more than one pattern from being listed
                // twice.
                foreach (var ext in OfficeExts)
                {
                    foreach (var f in Directory.GetFiles(dir, "*" + ext, SearchOption.TopDirectoryOnly))
                        if (!pickedFiles.Contains(f)) pickedFiles.Add(f);
                }
                // Ordinal case-insensitive sort, so the list order does not depend on the pattern
                // order. Conversion follows this order.
                pickedFiles.Sort(StringComparer.OrdinalIgnoreCase);
                syncOut();
                filePlusContainer.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(dir)
                    + (pickedFiles.Count > 0 ? " · " + pickedFiles.Count + " 个文档" : " · 没有 Office 文档");
                fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = dir;
                outBtn.Visibility = Visibility.Collapsed;
                // An empty folder still enters folder mode, and start refuses to run in that
                // state.
                if (pickedFiles.Count == 0)
                    SetStatus("这个文件夹里没有 Word / Excel / PPT 文档，换一个试试。", 12000, Palette.BrushFgMuted);
            };
            // Opens Explorer at the last output folder. The path is quoted so spaces keep it one
            // argument, and any failure to start Explorer is ignored.
            outBtn.Click += delegate { try { if (!string.IsNullOrEmpty(lastOpenDir)) Process.Start("explorer.exe", "\"" + lastOpenDir + "\""); } catch (Exception) { } };

            // Checks run in this order: selection, installed apps, quota. Then come the targets
            // and the worker.
            start.Click += delegate
            {
                if (busy) return;
                // An empty folder gets an inline message; having no selection at all gets a
                // dialog.
                if (isBatch && pickedFiles.Count == 0)
                {
                    status.Foreground = Palette.BrushError;
                    status.Text = "这个文件夹里没有 Office 文档。";
                    return;
                }
                if (pickedFiles.Count == 0)
                {
                    new InfoDialog(this, "还没选择文件", "请先点「选文件」或「选文件夹」。").ShowDialog();
                    return;
                }
                // 本机没装这个文档类型的 Office 程序就不开始转换
                var need = new List<string>();
                // Collects the app names that HasApp reports missing. Files that KindOf does not
                // recognize are not checked, and any kind other than word or excel maps to
                // PowerPoint.
                foreach (var f in pickedFiles)
                {
                    var k = Office2Pdf.KindOf(f);
                    if (k == null) continue;
                    string appName = k == "word" ? "Word" : k == "excel" ? "Excel" : "PowerPoint";
                    // Because of short-circuiting, HasApp is not called again for an app already
                    // listed as missing.
                    if (!need.Contains(appName) && !Office2Pdf.HasApp(k))
                        need.Add(appName);
                }
                if (need.Count > 0)
                {
                    new InfoDialog(this, "这台电脑没装 " + string.Join(" / ", need.ToArray()),
                        "转 Office 文档需要本机装了 Office 或 WPS。装好后再来。").ShowDialog();
                    return;
                }
                // 免费额度用完且没激活 → 弹激活窗
                if (!License.Activated && License.RemainingToday() <= 0)
                {
                    new ActivationDialog(this).ShowDialog();
                    return;
                }
                // Re-derives the defaults just before building targets, unless the user picked a
                // target.
                syncOut();

                // Same multi-mode test as refreshOut and changeOut.
                bool isMulti = isBatch || pickedFiles.Count > 1;
                var files = new List<string>(pickedFiles);
                var dstMap = new Dictionary<string, string>();
                foreach (var src in files)
                {
                    string d;
                    // Single mode writes to outPath. Multi mode writes stem.pdf into outDir, or
                    // next to each source when outDir is null.
                    if (!isMulti) d = outPath; else if (outDir != null) d = Path.Combine(outDir, Path.GetFileNameWithoutExtension(src) + ".pdf"); else d = Path.ChangeExtension(src, ".pdf");
                    // 重名就加时间，仍重名再加序号：永远不覆盖，也不让两份源文件落到同一个目标。
                    if (File.Exists(d) || dstMap.ContainsValue(d))
                    {
                        // Example: if report.pdf exists at 14:30:05, the target becomes
                        // report_143005.pdf, and if that is taken too, report_143005_2.pdf, then
                        // _3. Checking dstMap's values stops two sources with the same stem from
                        // sharing one outDir target. Even a path chosen in the save dialog is
                        // renamed rather than overwritten.
                        string stem = Path.Combine(Path.GetDirectoryName(d), Path.GetFileNameWithoutExtension(d) + "_" + DateTime.Now.ToString("HHmmss"));
                        d = stem + ".pdf";
                        for (int n = 2; File.Exists(d) || dstMap.ContainsValue(d); n++) d = stem + "_" + n + ".pdf";
                    }
                    dstMap[src] = d;
                }

                // Set before the thread starts so every guarded handler ignores input during the
                // run.
                busy = true;
                start.IsEnabled = false;
                // Clears the fill left from the previous run before the bar is shown.
                fill.Width = 0;
                bar.Visibility = Visibility.Visible;
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在启动 Office…";

                // Runs the whole conversion off the UI thread. Its results and any exception reach
                // the UI only through the final BeginInvoke.
                var worker = new System.Threading.Thread(delegate()
                {
                    List<Office2PdfItem> results = null;
                    Exception fail = null;
                    try
                    {
                        // Gets the copied list and the target map. The progress callback runs on
                        // the worker, so it posts UI updates with BeginInvoke and does not wait
                        // for them.
                        results = Office2Pdf.ConvertAll(files,
                            delegate(int done, int total, string cur)
                            {
                                Dispatcher.BeginInvoke(new Action(delegate
                                {
                                    status.Text = "正在转换 " + done + " / " + total + "：" + Path.GetFileName(cur);
                                    // Example: a track 568 px wide with 3 of 4 done gives a fill
                                    // of 426 px. This is skipped while the track has no layout
                                    // width yet.
                                    if (track.ActualWidth > 0) fill.Width = track.ActualWidth * done / total;
                                }));
                            }, dstMap);
                    }
                    catch (Exception ex) { fail = ex; }
                    // Posted after both success and exception, so busy and the start button are
                    // restored either way.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        busy = false;
                        start.IsEnabled = true;
                        // Fills the bar completely, then hides it.
                        fill.Width = track.ActualWidth;
                        bar.Visibility = Visibility.Collapsed;
                        // An exception from ConvertAll ends the run with no per-file tally and no
                        // quota use.
                        if (fail != null)
                        {
                            status.Foreground = Palette.BrushError;
                            status.Text = "处理出错";
                            SetStatus("出错：" + ShortMsg(fail.Message), 15000, Palette.BrushError);
                            return;
                        }
                        // Tallies results and keeps the first skipped and first failed file names,
                        // with their errors, for the message.
                        int ok = 0, skip = 0, fail2 = 0;
                        long totalBytes = 0;
                        string failName = null, skipName = null, lastDir = null;
                        foreach (var it in results)
                        {
                            // lastDir ends up as the folder of the last successful item, in result
                            // order.
                            if (it.Ok) { ok++; totalBytes += it.OutBytes; lastDir = Path.GetDirectoryName(it.DstPath); }
                            else if (it.Skipped) { skip++; if (skipName == null) skipName = Path.GetFileName(it.SrcPath) + "：" + it.Error; }
                            else { fail2++; if (failName == null) failName = Path.GetFileName(it.SrcPath) + "：" + it.Error; }
                        }
                        // Nothing converted and nothing failed, so only skips or an empty result
                        // list; the quota is untouched.
                        if (ok == 0 && fail2 == 0)
                        {
                            status.Foreground = Palette.BrushWarn;
                            status.Text = "没有可转换的文件。" + (skipName == null ? "" : skipName);
                            SetStatus("", 9000);
                            return;
                        }
                        // Every file failed; the quota is untouched.
                        if (ok == 0)
                        {
                            status.Foreground = Palette.BrushError;
                            status.Text = "一个都没转成";
                            SetStatus("一个都没转成。" + (failName == null ? "" : failName), 15000, Palette.BrushError);
                            return;
                        }
                        // Consumes one quota unit per run, however many files converted.
                        License.Consume();
                        RefreshQuotaLine();
                        lastOpenDir = lastDir;
                        outBtn.Visibility = Visibility.Visible;
                        status.Foreground = fail2 > 0 ? Palette.BrushWarn : Palette.BrushGreen;
                        string msg = "已转换 " + ok + " 个文件，共 " + SizeText(totalBytes);
                        // The skipped file's name is shown only when exactly one was skipped; the
                        // same holds for failures below.
                        if (skip > 0) msg += "；跳过 " + skip + " 个" + (skip == 1 ? "（" + skipName + "）" : "");
                        if (fail2 > 0) msg += "；失败 " + fail2 + " 个" + (fail2 == 1 ? "（" + failName + "）" : "");
                        status.Text = msg;
                        // Clears the path tooltip because the text now holds a result message.
                        status.ToolTip = null;
                        SetStatus(fail2 > 0 ? "部分文件没转成，看状态行" : "转换完成，输出已保存", 9000);
                    }));
                });
                // A background thread does not keep the process alive after the window closes.
                worker.IsBackground = true;
                worker.Start();
            };

            return card;
        }
    }
}
