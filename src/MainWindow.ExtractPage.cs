/*
 * Builds the extract-pages card, which picks pages from one PDF, reorders or repeats them, and
 * writes the result to a new file. BuildExtractPage creates every control and keeps the page's
 * state in local variables that the lambdas capture. Picking a file resets that state and counts
 * pages on a background thread; the count is dropped if another file was picked meanwhile. Each
 * edit of the page box is reparsed through PdfCompose.ParsePageOrder into a 0-based order shown in
 * the preview line. Start copies the order, source and target, runs PdfCompose.ExtractPages on a
 * worker thread, and sends progress, success and failure back through Dispatcher.BeginInvoke, with
 * busy blocking re-entry. The static helpers below format byte sizes and pick hint texts for
 * compression results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SolvaLio.PdfHelper
{
    // ================= 「提取页码」页：挑几页 / 重排 =================
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the card Border, with title and desc in its header row. All state lives in
        /// locals captured by this call's closures, so each call builds an independent page.
        /// </summary>
        private System.Windows.UIElement BuildExtractPage(string glyph, string title, string desc)
        {
            string filePath = null;     // 源 PDF
            // updatePreview shows the reading text for any value of zero or below, so a failed
            // count (CountPages returning 0 or less) keeps the preview on that text.
            int pageCount = -1;             // 源 PDF 总页数（-1 = 正在读）
            // Set from the moment Start launches the worker until its success or failure callback
            // runs on the UI thread; changeOut and start return at once while it is set.
            bool busy = false;
            // While outPicked is false, syncOut keeps this equal to DefaultExtractPath(filePath),
            // so in that case null only remains when no file is chosen.
            string outPath = null;   // 手动选定的输出文件；null = 默认放在源文件同目录
            // Written by the extraction worker from ComposeResult.OutPath; outBtn opens its
            // directory.
            string lastOutPath = null;
            // updatePreview assigns a new list on every call instead of editing this one, and
            // leaves it empty whenever the input is missing or invalid.
            List<int> order = new List<int>();   // 要输出的页序（0 基）
            // Set by changeOut, cleared by addByDialog for each newly picked file.
            bool outPicked = false;            // 用户手动指过输出位置就别再被自动覆盖

            // ================= 卡片 =================
            var card = new Border
            {
                Width = 620, Background = Palette.BrushCard,
                BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(26, 22, 26, 22),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 18, 0, 18)
            };
            // Stacks header, form grid, preview line, progress bar, divider and footer in that
            // order.
            var panel = new StackPanel();
            card.Child = panel;

            // ---- 标题行
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            var titleWrap = new StackPanel
            {
                Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            titleWrap.Children.Add(new TextBlock
            {
                Text = title, FontSize = 16, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushFgStrong
            });
            titleWrap.Children.Add(new TextBlock
            {
                Text = desc, FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgMuted, Margin = new Thickness(16, 0, 0, 2),
                VerticalAlignment = VerticalAlignment.Bottom
            });
            header.Children.Add(titleWrap);
            panel.Children.Add(header);
            panel.Children.Add(VSpace(24));
            // ================= 表单：与其它页对齐 76px 起 =================
            var grid = new Grid();
            // Fixed label column, stretching field column, auto column; the file picker and the
            // page row each span columns 1 and 2.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Three auto-height rows; FormLabel is given the row index for its label.
            for (int i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ----- 文件：整条可点，点了选文件 -----
            grid.Children.Add(FormLabel("文件", 0));
            // The whole bordered strip acts as the file button; its click is forwarded to pick
            // below.
            var filePicker = new Border
            {
                Height = 34,
                CornerRadius = new CornerRadius(6),
                Background = Palette.BrushWhite,
                BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 14)
            };
            filePicker.ToolTip = "\u9009\u62e9\u8981\u5904\u7406\u7684 PDF \u6587\u4ef6";
            Grid.SetRow(filePicker, 0); Grid.SetColumn(filePicker, 1); Grid.SetColumnSpan(filePicker, 2);
            grid.Children.Add(filePicker);

            // Columns: picker content, divider, folder link; the divider and folder link start
            // collapsed.
            var fileRow = new Grid();
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // 左侧：+ 图标 + 选择文件
            var fileContent = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                IsHitTestVisible = true
            };
            fileRow.Children.Add(fileContent);
            var fileDivider = new Border
            {
                Width = 1, Height = 20, Background = Palette.BrushBorder,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
                Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(fileDivider, 1);
            fileRow.Children.Add(fileDivider);
            var folderText = new TextBlock
            {
                Text = "\u70b9\u8fd9\u91cc\u9009\u62e9\u6587\u4ef6\u5939", FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushOrangeText, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0), Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed,
                ToolTip = "\u9009\u4e00\u4e2a\u6587\u4ef6\u5939\uff0c\u91cc\u9762\u7684 PDF \u4e00\u8d77\u5904\u7406"
            };
            Grid.SetColumn(folderText, 2);
            fileRow.Children.Add(folderText);
            filePicker.Child = fileRow;

            // Round plus badge, hidden once a file has been chosen.
            var filePlus = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                Background = Palette.BrushOrange, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            filePlus.Child = new TextBlock
            {
                Text = "+", FontSize = 13, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            fileContent.Children.Add(filePlus);

            // Placeholder first, then the file name followed by the page count or a read-failure
            // note.
            var fileText = new TextBlock
            {
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "\u70b9\u8fd9\u91cc\u9009\u62e9\u6587\u4ef6"
            };
            fileContent.Children.Add(fileText);

            // Kept collapsed so the open-dialog logic has one Click handler that filePicker can
            // trigger.
            Button pick = SegButton("\u9009\u62e9 PDF", false);
            pick.Visibility = Visibility.Collapsed;
            grid.Children.Add(pick);

            filePicker.MouseLeftButtonDown += (_, __) =>
            {
                // Raising ClickEvent runs pick.Click handlers even though the button itself is
                // never shown.
                pick.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };

            // ----- 提取页码 -----
            grid.Children.Add(FormLabel("\u63d0\u53d6\u9875\u7801", 1));
            var pageRow = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(pageRow, 1); Grid.SetColumn(pageRow, 1); Grid.SetColumnSpan(pageRow, 2);
            grid.Children.Add(pageRow);

            // Every TextChanged reruns updatePreview, so order tracks this text as it is typed.
            var pageBox = new TextBox
            {
                Width = 210, Height = 30, FontFamily = Palette.FontMedium, FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "\u6311\u9875\uff1a1-3, 7\u3000\u91cd\u6392\uff1a5,1,3\u3000\u91cd\u590d\uff1a3,3\uff08\u60f3\u7559\u51e0\u6b21\u5199\u51e0\u6b21\uff09"
            };
            StyleInput(pageBox);
            pageRow.Children.Add(pageBox);

            var pageHint = new TextBlock
            {
                Text = "\u4f8b\uff1a1-3, 7\u3000\u4e5f\u53ef\u4e71\u5e8f\u6216\u91cd\u590d\uff1a5,1,3,3",
                FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
            };
            pageRow.Children.Add(pageHint);

            // Shows the output path, or default text when outPath is null; it also serves as
            // status below.
            var outText = new TextBlock
            {
                FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                Text = "与源文件同目录",  // 默认输出目录提示
                ToolTip = "默认输出到源文件所在文件夹"
            };
            // Clickable output field; its click is forwarded to changeOut the same way filePicker
            // forwards to pick.
            var outField = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6),
                Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 0, 12, 0),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var outFieldRow = new Grid();
            outFieldRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outFieldRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outFieldRow.Children.Add(outText);
            var changeInline = new TextBlock
            {
                Text = "点击更改", FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(changeInline, 1);
            outFieldRow.Children.Add(changeInline);
            outField.Child = outFieldRow;
            outField.ToolTip = "\u70b9\u8fd9\u91cc\u66f4\u6362\u4fdd\u5b58\u4f4d\u7f6e";
            var changeOut = new Button
            {
                Content = "\u66f4\u6539",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushOrangeText, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(0), Template = FlatButtonTemplate(6),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "\u66f4\u6362\u8f93\u51fa\u4f4d\u7f6e"
            };
            // These overwrite the margin and padding set in the initializer, so the initializer
            // values never take effect.
            changeOut.Margin = new Thickness(0);
            changeOut.Padding = new Thickness(0);
            changeOut.Visibility = Visibility.Collapsed;
            outField.MouseLeftButtonDown += (_, __) =>
            {
                // Collapsed buttons still receive raised routed events, so changeOut.Click handles
                // this.
                changeOut.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };

            // ----- 页码预览 -----
            var preview = new TextBlock
            {
                FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0),
                Text = "\u586b\u597d\u9875\u7801\u540e\uff0c\u8fd9\u91cc\u4f1a\u663e\u793a\u5c06\u8981\u8f93\u51fa\u7684\u9875\u5e8f\u3002",
                Visibility = Visibility.Collapsed
            };
            // The preview line sits outside the grid, directly under the form.
            panel.Children.Add(grid);
            panel.Children.Add(preview);

            // ----- 进度条 -----
            var bar = new Grid { Height = 6, Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Collapsed };
            // fill's width is computed from the track's rendered width, so both share the bar's
            // full width.
            var track = new Border { Background = Palette.BrushBorder, CornerRadius = new CornerRadius(3) };
            bar.Children.Add(track);
            // Left-aligned so a growing Width reads as progress from 0 up to the track width.
            var fill = new Border
            {
                Background = Palette.BrushOrange, CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left, Width = 0
            };
            bar.Children.Add(fill);
            panel.Children.Add(bar);
            // status is the same TextBlock as outText, so reading, progress and result messages
            // replace the save-location text in the footer field until refreshOut writes the path
            // back.
            var status = outText;

            panel.Children.Add(HDivider(16, 12));

            // ================= 底部：状态 + 操作 =================
            var footer = new Grid();
            // Footer columns: stretching save-location group, open-folder button, Start button.
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.Children.Add(footer);

            // 输出位置 + 更改
            var outPathGrid = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            outPathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outPathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outPathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var outLabel = new TextBlock
            {
                Text = "\u4fdd\u5b58\u5230", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
                VerticalAlignment = VerticalAlignment.Center, Width = 68, Margin = new Thickness(0, 0, 8, 0)
            };
            outPathGrid.Children.Add(outLabel);
            Grid.SetColumn(outField, 1);
            outPathGrid.Children.Add(outField);
            Grid.SetColumn(changeOut, 2);
            outPathGrid.Children.Add(changeOut);
            Grid.SetColumn(outPathGrid, 0);
            footer.Children.Add(outPathGrid);

            // Hidden until an extraction succeeds, and hidden again on a new file, a page-box edit
            // or a new start.
            var outBtn = SegButton("\u6253\u5f00\u8f93\u51fa\u6587\u4ef6\u5939", false);
            outBtn.Margin = new Thickness(0);
            outBtn.HorizontalAlignment = HorizontalAlignment.Left; outBtn.VerticalAlignment = VerticalAlignment.Center;
            outBtn.Visibility = Visibility.Collapsed;
            Grid.SetColumn(outBtn, 1);
            outBtn.HorizontalAlignment = HorizontalAlignment.Right;
            outBtn.Margin = new Thickness(0, 0, 12, 0);
            footer.Children.Add(outBtn);

            // Starts the extraction; disabled while the worker runs and re-enabled by both its
            // success and failure paths.
            var start = new Button
            {
                Content = "\u5f00\u59cb\u63d0\u53d6", FontSize = 14, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite, Background = Palette.BrushOrange, BorderThickness = new Thickness(0),
                Width = 132, Height = 36, Template = FlatButtonTemplate(8), Cursor = Cursors.Hand
            };
            Grid.SetColumn(start, 2);
            footer.Children.Add(start);

            // ================= 交互逻辑 =================
            // 输出路径：没手动指过就默认放源文件同目录。
            Action refreshOut = () =>
            {
                // Null shows the same-folder default text in the faint colour; a path shows in
                // body colour with the full path as tooltip.
                outText.Text = outPath == null ? "\u4e0e\u6e90\u6587\u4ef6\u540c\u76ee\u5f55" : outPath;
                outText.Foreground = outPath == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
                outText.ToolTip = outPath;
            };

            // Recomputes the default path unless the user picked one. With no file the path goes
            // back to null, then the display is refreshed either way.
            Action syncOut = () =>
            {
                if (!outPicked)
                    outPath = filePath == null ? null : DefaultExtractPath(filePath);
                refreshOut();
            };

            // 按页码框算出要输出的页序，并在预览行里说明
            Action updatePreview = () =>
            {
                // Resetting first means every early return below leaves order empty, which Start
                // treats as nothing to extract.
                order = new List<int>();
                if (filePath == null)
                {
                    preview.Visibility = Visibility.Collapsed;
                    return;
                }
                preview.Visibility = Visibility.Visible;
                // Covers both the -1 reading state and a failed count of 0 or less.
                if (pageCount <= 0)
                {
                    preview.Foreground = Palette.BrushFgFaint;
                    preview.Text = "正在读取页数…";
                    return;
                }
                // An empty or whitespace-only box shows a faint hint rather than an error.
                if (pageBox.Text == null || pageBox.Text.Trim().Length == 0)
                {
                    preview.Foreground = Palette.BrushFgFaint;
                    preview.Text = "还没填页码：写 1-3, 7 挑几页，或 5,1,3 重排。";
                    return;
                }
                string parseError;
                // A null result carries the reason in parseError, shown in the error colour; Start
                // later copies this same text into status.
                List<int> parsed = PdfCompose.ParsePageOrder(pageBox.Text, pageCount, out parseError);
                if (parsed == null)
                {
                    preview.Foreground = Palette.BrushError;
                    preview.Text = parseError;
                    return;
                }
                order = parsed;

                // 页序最多列 6 个，多出来的用 … 接上最后一页
                string seq = "";
                // Lists at most six 1-based page numbers. For example, 8 entries 0..7 show
                // 1,2,3,4,5,6 and then the ellipsis joined to 8, the last entry.
                int shown = Math.Min(order.Count, 6);
                for (int i = 0; i < shown; i++)
                {
                    if (i > 0) seq += ",";
                    seq += (order[i] + 1).ToString();
                }
                if (order.Count > shown)
                    seq += "…" + (order[order.Count - 1] + 1).ToString();

                // Entries minus distinct entries; for 0-based order 4,0,2,2 that is 4 - 3 = 1
                // repeated page.
                int dupCount = order.Count - new HashSet<int>(order).Count;
                // True only when the length equals the total and each position i holds page i,
                // e.g. order 0,1,2 for a 3-page file.
                bool sameAsSource = order.Count == pageCount;
                if (sameAsSource)
                {
                    for (int i = 0; i < order.Count; i++)
                    {
                        if (order[i] != i) { sameAsSource = false; break; }
                    }
                }
                preview.Foreground = Palette.BrushFgMuted;
                // The summary gives the total, output count and sequence, then adds the duplicate
                // note and the same-as-source note only when they apply.
                preview.Text = "共 " + pageCount + " 页 → 输出 " + order.Count + " 页（页序 " + seq + "）"
                    + (dupCount > 0 ? "\u3000含 " + dupCount + " 页重复" : "")
                    + (sameAsSource ? "\u3000与原文件页序完全相同，相当于原样复制" : "");
            };

            Action addByDialog = () =>
            {
                // Single-file picker restricted to .pdf by the filter.
                var dlg = new OpenFileDialog
                {
                    Title = "\u9009\u62e9\u8981\u63d0\u53d6\u9875\u9762\u7684 PDF",
                    Filter = "PDF \u6587\u4ef6 (*.pdf)|*.pdf",
                    Multiselect = false
                };
                // Cancelling leaves the previous file and all state unchanged.
                if (dlg.ShowDialog(this) != true) return;
                filePath = dlg.FileName;
                // pageCount goes to -1 and outPicked is cleared before syncOut, so the default
                // output follows the new file and the preview shows the reading state.
                pageCount = -1;
                outPicked = false;
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                // Interim label until the background count arrives.
                fileText.Text = Path.GetFileName(filePath) + " · 读取页数…";
                fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = filePath;
                // With pageCount at -1 this shows the reading text and empties order, so Start
                // cannot run on a stale order.
                updatePreview();
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "\u6b63\u5728\u8bfb\u53d6\u9875\u6570\u2026";
                // fp pins the path this thread reads; the callback compares it with the current
                // filePath to drop results for a file that has since been replaced.
                string fp = filePath;
                new System.Threading.Thread(() =>
                {
                    // Counting runs off the UI thread so opening a large file does not freeze the
                    // window.
                    int n = PdfCompose.CountPages(fp);
                    // Controls and the captured locals are only touched on the UI thread, hence
                    // the dispatch.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (fp != filePath) return;          // 读的时候文件被换了
                        // Stores the count, resyncs the default path, relabels the file and
                        // rebuilds the preview.
                        pageCount = n;
                        syncOut();
                        filePlus.Visibility = Visibility.Collapsed;
                        fileText.Text = Path.GetFileName(fp) + (n > 0 ? " · " + n + " 页" : " · 读取页数失败");
                        updatePreview();
                        // A count of 0 or less is reported through the window-wide status line.
                        if (n <= 0)
                            SetStatus("读不出页数：文件可能已损坏或需要密码。", 12000, Palette.BrushFgMuted);
                    }));
                })
                { IsBackground = true }.Start();
            };
            // The only entry to the open dialog; filePicker reaches it via the raised event.
            pick.Click += (_, __) => addByDialog();

            // Any edit hides the open-folder button, since the last output no longer matches the
            // requested pages.
            pageBox.TextChanged += (_, __) => { outBtn.Visibility = Visibility.Collapsed; updatePreview(); };

            // Lets the user choose a save path other than the default.
            changeOut.Click += (_, __) =>
            {
                // Ignored during extraction because the worker already captured its target.
                if (busy) return;

                if (filePath == null)
                {
                    new InfoDialog(this, "\u8fd8\u6ca1\u9009\u62e9\u6587\u4ef6", "请先点「选择 PDF」。").ShowDialog();
                    return;
                }

                // Without a chosen path, the suggestion is the source name plus a suffix in the
                // source's folder; otherwise it reopens at the current choice.
                var dlg = new SaveFileDialog
                {
                    Title = "提取出来的页面存到哪里",
                    Filter = "PDF 文件 (*.pdf)|*.pdf",
                    DefaultExt = "pdf",
                    AddExtension = true,
                    FileName = outPath != null
                        ? System.IO.Path.GetFileName(outPath)
                        : System.IO.Path.GetFileNameWithoutExtension(filePath) + "_提取.pdf",
                    InitialDirectory = outPath != null
                        ? System.IO.Path.GetDirectoryName(outPath)
                        : System.IO.Path.GetDirectoryName(filePath)
                };
                // Cancelling keeps the current output path.
                if (dlg.ShowDialog(this) != true) return;

                // 不允许把输出存成和原文件一模一样的名字，原文件保持不动。
                if (string.Equals(dlg.FileName, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    new InfoDialog(this, "不能存成原文件", "提取结果要另存一个名字，原文件保持原样不动。").ShowDialog();
                    return;
                }

                // After this, syncOut no longer replaces the path until another file is picked.
                outPath = dlg.FileName;
                outPicked = true;               // 手动指过就不再跟着自动算覆盖
                refreshOut();
            };

            outBtn.Click += (_, __) =>
            {
                // Opens Explorer on the folder of the last result, quoted so spaces in the path
                // survive; a failure to launch is swallowed.
                try { Process.Start("explorer.exe", "\"" + System.IO.Path.GetDirectoryName(lastOutPath) + "\""); }
                catch (Exception) { /* ignore */ }
            };

            start.Click += (_, __) =>
            {
                // Double clicks while a run is active are ignored.
                if (busy) return;
                if (filePath == null) { new InfoDialog(this, "\u8fd8\u6ca1\u9009\u62e9\u6587\u4ef6", "请先点「选择 PDF」。").ShowDialog(); return; }
                // Re-running the parse makes the check below use the latest box text and page
                // count.
                updatePreview();
                // With nothing to extract, status shows the empty-box message, or else the
                // preview's current parse error or reading text.
                if (order.Count == 0)
                {
                    status.Foreground = Palette.BrushError;
                    status.Text = (pageBox.Text == null || pageBox.Text.Trim().Length == 0)
                        ? "\u8bf7\u5148\u586b\u8981\u63d0\u53d6\u7684\u9875\u7801\uff0c\u4f8b\u5982 1-3, 7\u3002"
                        : preview.Text;
                    return;
                }
                // The quota check runs before any work; unactivated use with nothing left today
                // opens the activation dialog instead.
                if (!License.Activated && License.RemainingToday() <= 0)
                {
                    new ActivationDialog(this).ShowDialog();
                    return;
                }
                // Fallback for a null outPath while a file is chosen; syncOut fills it unless the
                // user picked a path.
                if (outPath == null) syncOut();    // 兜底：没指过输出位置就现算一个
                // The worker gets its own copy of the order plus source and target captured now,
                // so picking another file or editing pages while it runs does not change what is
                // written.
                var myOrder = new List<int>(order);
                string src = filePath;
                string target = outPath;

                // busy, the disabled button and the reset bar mark the run as started before the
                // worker thread exists.
                busy = true;
                start.IsEnabled = false;
                fill.Width = 0;
                bar.Visibility = Visibility.Visible;
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在提取…";

                new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Called by ExtractPages from the worker thread, so each update is
                        // dispatched. For example, on a 568-wide track, done 3 of total 12 sets
                        // fill to 142.
                        Action<int, int> onProgress = (done, total) =>
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                status.Text = "正在写入第 " + done + " / " + total + " 页…";
                                // ActualWidth stays 0 until the bar has been laid out, so the fill
                                // is left unchanged then.
                                if (track.ActualWidth > 0)
                                    fill.Width = track.ActualWidth * done / total;
                            }));
                        };
                        // Any exception thrown inside falls through to the catch below, which
                        // restores the UI.
                        ComposeResult r = PdfCompose.ExtractPages(src, null, myOrder, target, onProgress);
                        // Assigned on the worker thread before the success callback shows outBtn,
                        // so the button's handler sees the new path.
                        lastOutPath = r.OutPath;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Quota is consumed only after a successful run, on the UI thread.
                            License.Consume();
                            RefreshQuotaLine();
                            busy = false;
                            start.IsEnabled = true;
                            // Snaps the fill to full width in case the last progress update had
                            // not been applied yet.
                            fill.Width = track.ActualWidth;
                            string summary = "已提取 " + r.Pages + " 页";
                            status.Foreground = Palette.BrushGreen;
                            status.Text = summary + " → " + Path.GetFileName(r.OutPath);
                            status.ToolTip = r.OutPath;
                            outBtn.Visibility = Visibility.Visible;
                            SetStatus(summary, 9000);
                        }));
                    }
                    catch (Exception e)
                    {
                        // Only the message is carried to the UI thread; the bar stays visible and
                        // keeps its last width.
                        var failMsg = e.Message;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Clearing busy and re-enabling start allows another attempt after a
                            // failure.
                            busy = false;
                            start.IsEnabled = true;
                            status.Foreground = Palette.BrushError;
                            status.Text = "\u63d0\u53d6\u5931\u8d25";
                            SetStatus("提取失败：" + failMsg, 15000, Palette.BrushError);
                        }));
                    }
                }) { IsBackground = true }.Start();
            };

            // Returned card is fully wired; nothing else needs calling to activate it.
            return card;
        }

        // ---------- 共用 ----------
        // ---------- 压缩页后处理：自检 + 真体积 ----------
        static string SizeText(long b)
        {
            // Binary thresholds, largest unit first. For example, 3,500,000 bytes fails the GB
            // test and passes the MB test: 3,500,000 / 1024 / 1024 = 3.34, shown as 3.3 MB with
            // one decimal.
            if (b >= 1024L * 1024 * 1024) return (b / 1024.0 / 1024 / 1024).ToString("F2") + " GB";
            if (b >= 1024 * 1024)         return (b / 1024.0 / 1024).ToString("F1") + " MB";
            if (b >= 1024)                return (b / 1024.0).ToString("F0") + " KB";
            return b + " B";
        }

        static string SrcToDst(long src, long dst)
        {
            // Formats both sizes with SizeText, then keeps a single unit when both share it: 3.3
            // MB and 1.2 MB give 3.3 → 1.2 MB, while 2.0 MB and 800 KB keep both units.
            string a = SizeText(src), b = SizeText(dst);
            int ia = a.IndexOf(' '), ib = b.IndexOf(' ');
            if (ia < 0 || ib < 0) return a + " → " + b;
            // The unit is the text from the first space onward, compared as exact strings.
            if (a.Substring(ia) != b.Substring(ib)) return a + " → " + b;
            return a.Substring(0, ia) + " → " + b;
        }

        static string CompressHint(CompressLevel lv)
        {
            // Lossless and Strong have their own texts; any other level falls to the default text.
            switch (lv)
            {
                case CompressLevel.Lossless:
                    return "只重排文件结构，像素一个不改";
                case CompressLevel.Strong:
                    return "图片降到 96 dpi，体积最小，适合发邮件";
                default:
                    return "图片降到 150 dpi，文字照样清晰";
            }
        }

        // 压完反而更大时，给一句说得通的原因（按这份文件的真实情况挑，不写死）。
        static string CompressNoGainReason(CompressResult s)
        {
            // Checks run in order and the first match wins, so a low typical dpi is reported even
            // when every image was also skipped.
            if (s == null) return "压完不会更小";
            if (s.ImagesTotal == 0) return "这份文件里没有图片，已经没法再瘦";
            if (s.DpiTypical > 0 && s.DpiTypical <= 160)
                return "原图只有 " + s.DpiTypical + " dpi";
            // Example: 5 images, DpiTypical 0, all 5 skipped, which passes the earlier checks and
            // lands here.
            if (s.ImagesSkipped >= s.ImagesTotal)
                return "图片格式特殊（带透明或 CMYK），为保真没动";
            // Reached only with at least one image, so kept equal to the total means every image
            // was already kept.
            if (s.ImagesKept > 0 && s.ImagesKept >= s.ImagesTotal)
                return "图片已经压在目标清晰度以内";
            // Generic fallback when none of the specific cases above apply.
            return "压完不会更小";
        }
    }
}
