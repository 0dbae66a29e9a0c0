/*
 * Builds the split-PDF page as a card of WPF controls and wires it up with closures over local
 * variables instead of fields. The user picks one PDF, and a background thread counts its pages.
 * The count comes back through the Dispatcher and is dropped if another file was chosen in the
 * meantime. Each change to the mode, the page count or the parameter text reruns updatePreview,
 * which rebuilds the group list and shows how many files will come out. Start copies those groups
 * and the output folder, runs the split on a background thread, and posts progress, success or
 * failure back to the UI thread, while a busy flag blocks a second run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// All page state lives in locals captured by the handlers, so each call builds an
        /// independent page with its own file, mode, groups and progress.
        /// </summary>
        UIElement BuildSplitPdfPage(string glyph, string title, string desc)
        {
    // pageCount is -1 while unknown. After a read, a value of 0 or less means the read failed, and
    // updatePreview treats any value of 0 or less as still reading.
    string filePath = null; int pageCount = -1;
    int mode = 0; // 0=每 N 页一份  1=按页码范围
    // busy stays set for a whole split run and makes the start and change-folder handlers ignore
    // clicks. lastOutDir is the folder of the last finished split, used by the open-folder button;
    // outDir is the target of the next run.
    bool busy = false; string outDir = null, lastOutDir = null;
    // 用户手动点过「更改」= 已指定。
    bool outPicked = false;
    // Holds one int array per output file. updatePreview replaces it on every change and leaves it
    // empty on invalid input, which is how start detects a problem.
    List<int[]> groups = new List<int[]>();
    var card = new Border { Width = 620, Background = Palette.BrushCard, BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(26, 22, 26, 22), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 18, 0, 18) };
    var v = new StackPanel(); card.Child = v;
    var head = new StackPanel { Orientation = Orientation.Horizontal }; var heading = new StackPanel { Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Orientation = Orientation.Horizontal };
    heading.Children.Add(new TextBlock { Text = title, FontSize = 16, FontFamily = Palette.FontMedium, Foreground = Palette.BrushFgStrong });
    heading.Children.Add(new TextBlock { Text = desc, FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted, Margin = new Thickness(16, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom });
    head.Children.Add(heading);
    v.Children.Add(head); v.Children.Add(VSpace(24));

    var form = new Grid();
    form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
    form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    for (int i = 0; i < 4; i++) form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    form.Children.Add(FormLabel("文件", 0));
    var fileBox = new Border { Height = 34, CornerRadius = new CornerRadius(6), Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 14), ToolTip = "选择要处理的 PDF 文件" };
    Grid.SetRow(fileBox, 0); Grid.SetColumn(fileBox, 1); Grid.SetColumnSpan(fileBox, 2);
    form.Children.Add(fileBox);
    var fileRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0), IsHitTestVisible = true };
    var fileLine = new Grid();
    fileLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    fileLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    fileLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    fileLine.Children.Add(fileRow);
    var fileDivider = new Border { Width = 1, Height = 20, Background = Palette.BrushBorder, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), Visibility = Visibility.Hidden };
    Grid.SetColumn(fileDivider, 1); fileLine.Children.Add(fileDivider);
    var folderText = new TextBlock { Text = "点这里选择文件夹", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushOrangeText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent, Visibility = Visibility.Hidden, ToolTip = "选一个文件夹，里面的 PDF 一起处理" };
    Grid.SetColumn(folderText, 2); fileLine.Children.Add(folderText);
    fileBox.Child = fileLine;

    var filePlus = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Palette.BrushOrange, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    filePlus.Child = new TextBlock { Text = "+", FontSize = 13, FontFamily = Palette.FontMedium, Foreground = Palette.BrushWhite, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    fileRow.Children.Add(filePlus);
    var fileText = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Text = "点这里选择文件" };
    fileRow.Children.Add(fileText);
    // The pick button is never shown. A click on the file box raises its Click event, so the file
    // dialog is reached through one handler.
    var pick = SegButton("选择 PDF", false); pick.Visibility = Visibility.Hidden; form.Children.Add(pick);
    fileBox.MouseLeftButtonDown += (s, e) => pick.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    form.Children.Add(FormLabel("拆分方式", 1));
    var modeSeg = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
    Grid.SetRow(modeSeg, 1); Grid.SetColumn(modeSeg, 1); Grid.SetColumnSpan(modeSeg, 2);
    form.Children.Add(modeSeg);
    var segN = SegButton("每 N 页一份", true);
    var segR = SegButton("按页码范围", false);
    segN.Margin = new Thickness(0, 0, 10, 0); segR.Margin = new Thickness(0, 0, 0, 0);
    modeSeg.Children.Add(segN); modeSeg.Children.Add(segR);

    var paramLabelHost = FormLabel("每份页数", 2);
    form.Children.Add(paramLabelHost);
    // FormLabel keeps its TextBlock in Tag, which lets paintMode switch the label text between the
    // two modes.
    var paramLabel = (TextBlock)paramLabelHost.Tag;
    var paramBox = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
    Grid.SetRow(paramBox, 2); Grid.SetColumn(paramBox, 1); Grid.SetColumnSpan(paramBox, 2);
    form.Children.Add(paramBox);

    var perRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    paramBox.Children.Add(perRow);
    var numBox = new TextBox { Width = 72, Height = 30, FontFamily = Palette.FontMedium, FontSize = 13, Text = "10", VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "每份切多少页，最后一组可能不满" };
    StyleInput(numBox);
    perRow.Children.Add(numBox);
    perRow.Children.Add(new TextBlock { Text = "页一份，最后一组可能不足", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });

    // Hidden until range mode is chosen. From then on, paintMode toggles the two rows between
    // Visible and Collapsed.
    var rangeRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Hidden };
    paramBox.Children.Add(rangeRow);
    var rangeBox = new TextBox { Width = 210, Height = 30, FontFamily = Palette.FontMedium, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "每组一个文件：1-5 是一个文件，8 是单独一页；留空＝每页一个文件" };
    StyleInput(rangeBox);
    rangeRow.Children.Add(rangeBox);
    rangeRow.Children.Add(new TextBlock { Text = "例：1-5, 8, 10-12；留空＝每页一个", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });

    var outText = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Text = "与源文件同目录", ToolTip = "默认输出到源文件所在文件夹" };
    var outBox = new Border { Height = 34, CornerRadius = new CornerRadius(6), Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0), Cursor = Cursors.Hand, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
    var outGrid = new Grid();
    outGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    outGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    outGrid.Children.Add(outText);
    var outChange = new TextBlock { Text = "点击更改", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    Grid.SetColumn(outChange, 1); outGrid.Children.Add(outChange);
    outBox.Child = outGrid;
    outBox.ToolTip = "点这里更换保存位置";
    var changeOut = new Button { Content = "更改", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushOrangeText, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(0), Template = FlatButtonTemplate(6), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = "更换输出位置" };
    changeOut.Margin = new Thickness(0); changeOut.Padding = new Thickness(0);
    changeOut.Visibility = Visibility.Hidden;
    // Same hidden-button pattern as the file box: clicking the output box runs the changeOut
    // handler.
    outBox.MouseLeftButtonDown += (s, e) => changeOut.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    v.Children.Add(form);

    var preview = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0), Text = "选好 PDF 后，这里会显示将要生成几个文件。", Visibility = Visibility.Hidden };
    v.Children.Add(preview);
    var bar = new Grid { Height = 6, Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Hidden };
    var track = new Border { Background = Palette.BrushBorder, CornerRadius = new CornerRadius(3) };
    bar.Children.Add(track);
    var fill = new Border { Background = Palette.BrushOrange, CornerRadius = new CornerRadius(3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 0 };
    bar.Children.Add(fill);
    v.Children.Add(bar);
    // 复用输出行作状态栏。
    var status = outText;
    v.Children.Add(HDivider(16, 12));

    var footer = new Grid();
    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    v.Children.Add(footer);
    var outRow = new Grid();
    outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    outRow.VerticalAlignment = VerticalAlignment.Center;
    outRow.Margin = new Thickness(0, 0, 12, 0);
    var outLabel = new TextBlock { Text = "保存到", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted, VerticalAlignment = VerticalAlignment.Center, Width = 68, Margin = new Thickness(0, 0, 8, 0) };
    outRow.Children.Add(outLabel);
    Grid.SetColumn(outBox, 1); outRow.Children.Add(outBox);
    Grid.SetColumn(changeOut, 2); outRow.Children.Add(changeOut);
    Grid.SetColumn(outRow, 0); footer.Children.Add(outRow);
    var outBtn = SegButton("打开输出文件夹", false);
    outBtn.Margin = new Thickness(0);
    outBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
    outBtn.VerticalAlignment = VerticalAlignment.Center;
    outBtn.Visibility = Visibility.Hidden;
    Grid.SetColumn(outBtn, 1);
    outBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
    outBtn.Margin = new Thickness(0, 0, 12, 0);
    footer.Children.Add(outBtn);

    var start = new Button { Content = "开始拆分", FontSize = 14, FontFamily = Palette.FontMedium, Foreground = Palette.BrushWhite, Background = Palette.BrushOrange, BorderThickness = new Thickness(0), Width = 132, Height = 36, Template = FlatButtonTemplate(8), Cursor = Cursors.Hand };
    Grid.SetColumn(start, 2); footer.Children.Add(start);

    // A null outDir shows the same-folder text in the faint colour and clears the tooltip.
    // Otherwise the path is shown in body colour.
    Action refreshOut = () =>
    {
        outText.Text = outDir == null ? "与源文件同目录" : outDir;
        outText.Foreground = outDir == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
        outText.ToolTip = outDir;
    };
    // Unless the user picked a folder by hand, this recomputes the default from the source path
    // and page count. The default can change once the count arrives, and it is null when no file
    // is chosen.
    Action syncOut = () => { if (!outPicked) outDir = filePath == null ? null : DefaultSplitDir(filePath, pageCount); refreshOut(); };
    Action updatePreview = () =>
    {
        // Resetting first means every early return below leaves groups empty.
        groups = new List<int[]>();
        if (filePath == null) { preview.Visibility = Visibility.Hidden; preview.Text = "选好 PDF 后，这里会显示将要生成几个文件。"; return; }
        preview.Visibility = Visibility.Visible;
        if (pageCount <= 0) { preview.Foreground = Palette.BrushFgFaint; preview.Text = "正在读取页数…"; return; }

        if (mode == 0)
        {
            int per;
            // Empty text, non-numeric text and values below 1 are rejected. For example "0" or
            // "abc" shows the error and keeps groups empty.
            if (!int.TryParse((numBox.Text ?? "").Trim(), out per) || per < 1) { preview.Foreground = Palette.BrushError; preview.Text = "每份页数请填 1 以上的整数。"; return; }
            groups = PdfCompose.GroupBySize(pageCount, per);
        }
        else
        {
            string why;
            // ParseRanges returns null on bad input and puts the reason in why, which is shown as
            // the preview error.
            var g = PdfCompose.ParseRanges(rangeBox.Text, pageCount, out why);
            if (g == null) { preview.Foreground = Palette.BrushError; preview.Text = why; return; }
            groups = g;
        }
        // Example: with 5 groups, show is 3, so the text lists groups 0, 1 and 2 joined by " · ",
        // then " … " and group 4. With 3 or fewer groups, all are listed and nothing is appended.
        string rangesText = ""; int show = Math.Min(groups.Count, 3);
        for (int i = 0; i < show; i++) { if (i > 0) rangesText += " · "; rangesText += RangeText(groups[i]); }
        if (groups.Count > show) rangesText += " … " + RangeText(groups[groups.Count - 1]);
        preview.Foreground = Palette.BrushFgMuted;
        // A single group gets an extra note that the output is just a copy of the source.
        preview.Text = "共 " + pageCount + " 页 → 生成 " + groups.Count + " 个文件（" + rangesText + "）" + (groups.Count == 1 ? "\u3000只有 1 个文件，相当于原样复制" : "");
    };
    Action paintMode = () =>
    {
        // Highlights the active segment. outBtn is hidden because the last result no longer
        // matches the chosen settings.
        PaintSeg(segN, mode == 0); PaintSeg(segR, mode == 1);
        paramLabel.Text = mode == 0 ? "每份页数" : "页码范围";
        perRow.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        rangeRow.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
        outBtn.Visibility = Visibility.Hidden;
        updatePreview();
    };
    changeOut.Click += (s, e) =>
    {
        if (busy) return;
        if (filePath == null) { new InfoDialog(this, "还没选择文件", "请先点「选择 PDF」。").ShowDialog(); return; }
        string picked = FolderPicker.Pick(this, "拆分结果存到哪个文件夹", outDir);
        if (picked == null) return;
        outDir = picked;
        outPicked = true;
        refreshOut();
        bool sameAsSource = false;
        // Both paths are made full, their trailing backslash is trimmed, and they are compared
        // ignoring case, so "D:\Docs\" and "d:\docs" match. Any path error leaves sameAsSource
        // false, and no warning is shown.
        try { var a = Path.GetFullPath(picked).TrimEnd('\\'); var b = Path.GetFullPath(Path.GetDirectoryName(filePath) ?? "").TrimEnd('\\'); sameAsSource = string.Equals(a, b, StringComparison.OrdinalIgnoreCase); } catch { }
        // Runs after refreshOut, so the warning replaces the folder path in the shared status
        // line.
        if (sameAsSource) { status.Foreground = Palette.BrushWarn; status.ToolTip = "建议点这里换一个单独的子文件夹，免得和原来的文件混在一起。"; status.Text = "存到源文件夹，会和原文件混在一起"; }
    };

    Action addByDialog = () =>
    {
        var dlg = new OpenFileDialog { Title = "选择要拆分的 PDF", Filter = "PDF 文件 (*.pdf)|*.pdf", Multiselect = false };
        if (dlg.ShowDialog(this) != true) return;
        // A new file resets pageCount to unknown and drops any folder picked by hand, so the
        // output folder follows the new file's default.
        filePath = dlg.FileName; pageCount = -1; outPicked = false; syncOut();
        filePlus.Visibility = Visibility.Hidden;
        fileText.Text = Path.GetFileName(filePath) + " · 读取页数…"; fileText.Foreground = Palette.BrushFgBody; fileText.ToolTip = filePath;
        updatePreview(); outBtn.Visibility = Visibility.Hidden;
        status.Foreground = Palette.BrushFgMuted; status.Text = "正在读取页数…";
        // A local copy of the path, so the worker and its callback both refer to the file chosen
        // at this moment.
        string path = filePath;
        new Thread(() =>
        {
            // Counting runs off the UI thread. Its result is posted back with BeginInvoke because
            // the controls may only be touched on the UI thread.
            int n = PdfCompose.CountPages(path);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If another file was picked while counting, this result belongs to the old one
                // and is thrown away.
                if (path != filePath) return; // 期间换了文件，作废
                pageCount = n;
                if (path == filePath)
                {
                    // syncOut runs again because the default folder depends on the page count that
                    // just arrived.
                    syncOut();
                    filePlus.Visibility = Visibility.Hidden;
                    fileText.Text = Path.GetFileName(path) + (n > 0 ? " · " + n + " 页" : " · 读取页数失败");
                }
                updatePreview();
                // A count of 0 or less is also reported through SetStatus with the error brush,
                // alongside the file label.
                if (n <= 0) SetStatus("读不出页数：文件可能已损坏或需要密码。", 12000, Palette.BrushError);
            }));
        }) { IsBackground = true }.Start();
    };
    pick.Click += (s, e) => addByDialog();
    // Clicking the segment that is already active does nothing.
    segN.Click += (s, e) => { if (mode != 0) { mode = 0; paintMode(); } };
    segR.Click += (s, e) => { if (mode != 1) { mode = 1; paintMode(); } };
    // Edits refresh the preview only when their box belongs to the active mode, and they hide
    // outBtn because the last result is out of date.
    numBox.TextChanged += (s, e) => { if (mode == 0) { outBtn.Visibility = Visibility.Hidden; updatePreview(); } };
    rangeBox.TextChanged += (s, e) => { if (mode == 1) { outBtn.Visibility = Visibility.Hidden; updatePreview(); } };

    outBtn.Click += (s, e) =>
    {
        // lastOutDir is wrapped in quotes so a path with spaces reaches explorer as one argument.
        // Launch errors are swallowed.
        try { Process.Start("explorer.exe", "\"" + lastOutDir + "\""); } catch { }
    };

    start.Click += (s, e) =>
    {
        if (busy) return;
        if (filePath == null) { new InfoDialog(this, "还没选择文件", "请先点「选择 PDF」。").ShowDialog(); return; }
        // Recomputes groups just before starting, so the plan matches the current text and page
        // count.
        updatePreview();
        // Empty groups means the preview holds an error or the still-reading text. That text is
        // copied to the status line.
        if (groups.Count == 0) { status.Foreground = Palette.BrushError; status.Text = preview.Text; return; }
        // The quota check runs only after the input is valid, so the activation dialog never
        // appears for a request that could not run anyway.
        if (!License.Activated && License.RemainingToday() <= 0) { new ActivationDialog(this).ShowDialog(); return; }
        // Makes sure a default folder exists when none was picked and none has been set yet.
        if (outDir == null) syncOut();
        // The worker uses only plan, src and target. Edits made after this point cannot change the
        // running job.
        var plan = new List<int[]>(groups);
        string src = filePath, target = outDir;
        // Sets busy and disables start before the thread launches, so a second click cannot queue
        // another run. The progress fill restarts from zero.
        busy = true; start.IsEnabled = false; fill.Width = 0; bar.Visibility = Visibility.Visible; outBtn.Visibility = Visibility.Hidden;
        status.Foreground = Palette.BrushFgMuted; status.Text = "正在拆分…";
        new Thread(() =>
        {
            try
            {
                // The progress callback runs on the worker thread, so each update is posted to the
                // Dispatcher before touching controls.
                var r = PdfCompose.SplitDocument(src, null, plan, target, (done, total) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        status.Text = "正在导出 " + done + " / " + total + " 个文件…";
                        // Example: with the track 600 wide and 3 of 12 files done, the fill
                        // becomes 600 * 3 / 12 = 150. A width of 0 (not yet laid out) skips the
                        // update.
                        if (track.ActualWidth > 0) fill.Width = track.ActualWidth * done / total;
                    }));
                });
                lastOutDir = r.OutDir;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The quota is consumed only on success. The failure path never calls Consume.
                    License.Consume(); RefreshQuotaLine();
                    // Fills the bar completely, since progress callbacks may still be queued
                    // behind this one.
                    busy = false; start.IsEnabled = true; fill.Width = track.ActualWidth;
                    string summary = "已拆成 " + r.Parts.Count + " 个文件";
                    status.Foreground = Palette.BrushGreen; status.Text = summary + " → " + Path.GetFileName(r.OutDir); status.ToolTip = r.OutDir;
                    outBtn.Visibility = Visibility.Visible;
                    SetStatus(summary, 9000);
                }));
            }
            catch (Exception ex)
            {
                {
                    // The message is read on the worker thread, and only the string is passed to
                    // the UI callback.
                    var failMsg = ex.Message;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Failure clears busy and re-enables start. The bar keeps its last width
                        // and outBtn stays hidden.
                        busy = false; start.IsEnabled = true;
                        status.Foreground = Palette.BrushError; status.Text = "拆分失败";
                        SetStatus("拆分失败：" + failMsg, 15000, Palette.BrushError);
                    }));
                }
            }
        }) { IsBackground = true }.Start();
    };
    return card;
        }
    }
}
