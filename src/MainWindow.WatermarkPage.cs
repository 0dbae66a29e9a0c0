/*
 * Builds the PDF watermark page as one card holding form rows for source, text, style, colour,
 * density and page range, plus a preview box, a progress bar and an action row. All state lives in
 * local variables of BuildWatermarkPage that the event lambdas capture, so the handlers share it
 * directly. Picking a file or folder resets the output and geometry state. afterPick then reads
 * the first PDF's page size off the UI thread and hands it to renderPreview. Option controls write
 * into one shared WatermarkOptions, repaint the selector highlights and restart a debounce timer.
 * Start validates the input, copies the options and runs PdfWatermark.Apply on a background
 * thread, sending progress and results back through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each call creates fresh local state, so pages built by separate calls share no
        /// selections, no busy flag and no output paths.
        /// </summary>
        private UIElement BuildWatermarkPage(string glyph, string title, string desc)
        {
            // filePath is set only in single-file mode and folderPath only in batch mode. Each
            // pick handler sets one of them, nulls the other and sets isBatch, so at most one of
            // them describes the current source.
            string filePath = null;
            string folderPath = null;
            // batchFiles lists the PDFs found in folderPath. In batch mode its first entry is also
            // the file whose page size drives the preview. Each pick replaces it with a new list,
            // and start copies it before handing it to the worker.
            var batchFiles = new List<string>();
            bool isBatch = false;
            // busy is true from the moment start launches a job until that job's completion
            // callback runs on the UI thread. The pick handlers, changeOut, start and
            // schedulePreview all return early while it is set.
            bool busy = false;
            // outPath is the single-file destination and outDir the batch destination. When
            // outPicked is false, syncOut clears whichever one does not match isBatch.
            string outPath = null;
            string outDir = null;
            // lastOpenDir is the folder that the open-output-folder button shows. It is set only
            // when a job finishes: to the output file's folder for one file, or to the target
            // folder for a batch.
            string lastOpenDir = null;
            // outPicked records that the user chose a destination through changeOut, and while it
            // is true syncOut leaves outPath and outDir alone. Every new file or folder pick
            // resets it to false, so the destination follows the new source again.
            bool outPicked = false;
            // haveGeom says that wPt and hPt hold a real first-page size. renderPreview refuses to
            // draw without it, and afterPick sets it together with new values, so the initial
            // sizes below are never read by the preview.
            bool haveGeom = false;
            double wPt = 595.276;
            double hPt = 841.89;
            // opt is the one live options object. Every control handler writes into it, and
            // paintOpts and renderPreview read from it. Its defaults decide the initial text box
            // content and, through the first paintOpts call, which selector buttons start
            // highlighted.
            var opt = new WatermarkOptions();

            var card = new Border
            {
                Width = 620, Background = Palette.BrushCard,
                BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(26, 20, 26, 20),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 18, 0, 18)
            };
            // sp stacks the header, the form grid, the preview, the progress bar, the divider and
            // the action row, in that visual order.
            var sp = new StackPanel();
            card.Child = sp;

            var head = new StackPanel { Orientation = Orientation.Horizontal };
            // 页头只保留这一行小字，不再放大图标
            var hs = new StackPanel { Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                Orientation = Orientation.Horizontal };
            var tt = new TextBlock { Text = title, FontSize = 16, FontFamily = Palette.FontMedium, Foreground = Palette.BrushFgStrong };
            hs.Children.Add(tt);
            var ds = new TextBlock { Text = desc, FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
                Margin = new Thickness(16, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom };
            hs.Children.Add(ds);
            head.Children.Add(hs);
            sp.Children.Add(head);

            sp.Children.Add(VSpace(24));

            // Column 0 is a fixed 76-wide label column, column 1 is a star column for inputs and
            // column 2 is auto. Each input sets its row to the index passed to its FormLabel and
            // spans columns 1 and 2.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(FormLabel("文件", 0));
            // 文件框：圆角描边容器，内部一行
            var wmFileBox = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6,6,6,6), Background = Palette.BrushWhite,
                BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Margin = new Thickness(0,0,0,14),
                ToolTip = "选择要处理的 PDF 文件"
            };
            Grid.SetRow(wmFileBox, 0); Grid.SetColumn(wmFileBox, 1); Grid.SetColumnSpan(wmFileBox, 2);
            grid.Children.Add(wmFileBox);
            var wmFileStack = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12,0,12,0),
                IsHitTestVisible = true
            };

            // 文件框内部容器：左为文件名，右为文件夹区
            var wmFileRow = new Grid();
            // The file-name stack sits in the star column, so a long name is trimmed with an
            // ellipsis before it reaches the separator and the folder link, which take only their
            // natural width.
            wmFileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            wmFileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            wmFileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            wmFileRow.Children.Add(wmFileStack);
            var wmSepV = new Border
            {
                Width = 1, Height = 20, Background = Palette.BrushBorder,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,12,0),
                Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(wmSepV, 1); wmFileRow.Children.Add(wmSepV);
            var wmDirBox = new TextBlock
            {
                Text = "点这里选择文件夹", FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushOrangeText, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,12,0), Cursor = Cursors.Hand,
                Background = Brushes.Transparent, Visibility = Visibility.Collapsed,
                ToolTip = "选一个文件夹，里面的 PDF 一起处理"
            };
            Grid.SetColumn(wmDirBox, 2); wmFileRow.Children.Add(wmDirBox);
            wmFileBox.Child = wmFileRow;

            var filePlus = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8,8,8,8), Background = Palette.BrushOrange,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,8,0)
            };
            var fpTxt = new TextBlock { Text = "+", FontSize = 13, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            filePlus.Child = fpTxt;
            wmFileStack.Children.Add(filePlus);
            // fileText shows the placeholder until a pick is made. After that, the pick handlers
            // and afterPick write "name · state" text into it, such as reading, page count,
            // password needed or read failed.
            var fileText = new TextBlock
            {
                FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                Text = "点这里选择文件"
            };
            wmFileStack.Children.Add(fileText);

            // 选 PDF / 选文件夹 两个按钮藏起来（文件框本身就是入口）
            var pickFileB = SegButton("选 PDF", false); pickFileB.Visibility = Visibility.Collapsed;
            // pickFileB stays collapsed in the grid. It exists so that a click on the file box can
            // reuse its Click handler through RaiseEvent.
            grid.Children.Add(pickFileB);
            // Raising ButtonBase.ClickEvent on the hidden button runs the handlers attached with
            // pickFileB.Click below, even though the button is never shown.
            wmFileBox.MouseLeftButtonDown += (s, e) => pickFileB.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            var pickDirB = SegButton("选文件夹", false);
            pickDirB.Height = 34; pickDirB.Width = 88;
            pickDirB.Margin = new Thickness(0, 0, 0, 14);
            pickDirB.HorizontalAlignment = HorizontalAlignment.Right;
            pickDirB.Visibility = Visibility.Collapsed;
            // The separator and the folder link are made visible here, so batch selection is
            // always available from inside the file box while the real pickDirB stays hidden.
            wmDirBox.Visibility = Visibility.Visible;
            wmSepV.Visibility = Visibility.Visible;
            // Handled stops the click from bubbling on to the file box, which would open the file
            // dialog as well.
            wmDirBox.MouseLeftButtonDown += (s, e) => { e.Handled = true; pickDirB.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
            grid.Children.Add(pickDirB);

            grid.Children.Add(FormLabel("文字", 1));
            // The text box reaches opt.Text only through the TextChanged handler below. MaxLength
            // caps input at 40 characters, and surrounding spaces are trimmed only when the
            // preview renders and when start copies the options.
            var txt = new TextBox
            {
                Text = opt.Text, Height = 30,
                FontFamily = Palette.FontMedium, FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                MaxLength = 40,
                ToolTip = "最多 40 个字，太长会挤成一团",
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(txt, 1); Grid.SetColumn(txt, 1); Grid.SetColumnSpan(txt, 2);
            StyleInput(txt);
            grid.Children.Add(txt);

            grid.Children.Add(FormLabel("样式", 2));
            var sizePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(sizePanel, 2); Grid.SetColumn(sizePanel, 1); Grid.SetColumnSpan(sizePanel, 2);
            grid.Children.Add(sizePanel);

            // The size, opacity and angle selectors share one row. The initial flag passed to
            // SegButton is overridden by the first paintOpts call, which recomputes every
            // highlight from opt.
            var szS = SegButton("小", false); szS.Width = 42; szS.Margin = new Thickness(0, 0, 6, 0);
            var szM = SegButton("中", true); szM.Width = 42; szM.Margin = new Thickness(0, 0, 6, 0);
            var szL = SegButton("大", false); szL.Width = 42; szL.Margin = new Thickness(0, 0, 14, 0);
            sizePanel.Children.Add(szS); sizePanel.Children.Add(szM); sizePanel.Children.Add(szL);
            var alL = SegButton("淡", false); alL.Width = 42; alL.Margin = new Thickness(0, 0, 6, 0);
            var alM = SegButton("中", true); alM.Width = 42; alM.Margin = new Thickness(0, 0, 6, 0);
            var alD = SegButton("浓", false); alD.Width = 42; alD.Margin = new Thickness(0, 0, 14, 0);
            sizePanel.Children.Add(alL); sizePanel.Children.Add(alM); sizePanel.Children.Add(alD);
            var ang45 = SegButton("斜 45°", true); ang45.Width = 68; ang45.Margin = new Thickness(0, 0, 6, 0);
            var ang0 = SegButton("水平", false); ang0.Width = 56; ang0.Margin = new Thickness(0, 0, 0, 0);
            sizePanel.Children.Add(ang45); sizePanel.Children.Add(ang0);

            grid.Children.Add(FormLabel("外观", 3));
            var colorPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(colorPanel, 3); Grid.SetColumn(colorPanel, 1); Grid.SetColumnSpan(colorPanel, 2);
            grid.Children.Add(colorPanel);
            // The dots are painted from cHex, while clicks write wmRgb into opt and paintOpts
            // compares against wmRgb. Entry i of both arrays must therefore be the same colour,
            // and wmRgb must be at least as long as cHex because the loops index it up to
            // dots.Length.
            string[] cHex = { "#828282", "#C0392B", "#2C6FA8", "#3C3C3C" };
            var wmRgb = new[] { new byte[]{130,130,130}, new byte[]{192,57,43}, new byte[]{44,111,168}, new byte[]{60,60,60} };
            var dots = new Border[cHex.Length];
            for (int i = 0; i < cHex.Length; i++)
            {
                var dot = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cHex[i])),
                    BorderThickness = new Thickness(2), BorderBrush = Palette.BrushWhite,
                    Margin = new Thickness(0, 0, 7, 0), Cursor = Cursors.Hand, Tag = i,
                    VerticalAlignment = VerticalAlignment.Center
                };
                dots[i] = dot; colorPanel.Children.Add(dot);
            }
            var gap = new Border { Width = 1, Height = 16, Background = Palette.BrushBorder, Margin = new Thickness(6, 0, 12, 0) };
            colorPanel.Children.Add(gap);
            // The density buttons follow a thin separator in the colour row. dnM has no fixed
            // width, so its label sets its width.
            var dnS = SegButton("稀", false); dnS.Width = 42; dnS.Margin = new Thickness(0, 0, 6, 0);
            var dnM = SegButton("标准", true); dnM.Margin = new Thickness(0, 0, 6, 0);
            var dnD = SegButton("密", false); dnD.Width = 42; dnD.Margin = new Thickness(0, 0, 0, 0);
            colorPanel.Children.Add(dnS); colorPanel.Children.Add(dnM); colorPanel.Children.Add(dnD);

            grid.Children.Add(FormLabel("范围", 4));
            var rangePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(rangePanel, 4); Grid.SetColumn(rangePanel, 1); Grid.SetColumnSpan(rangePanel, 2);
            grid.Children.Add(rangePanel);
            // No variable holds the page-range mode. rangeBox.IsEnabled is the state: rgAll and
            // rgSome flip it, and paintOpts and start read it.
            var rgAll = SegButton("全部页", true); rgAll.Margin = new Thickness(0, 0, 6, 0);
            var rgSome = SegButton("指定页", false); rgSome.Margin = new Thickness(0, 0, 10, 0);
            rangePanel.Children.Add(rgAll); rangePanel.Children.Add(rgSome);
            // rangeBox starts disabled, which matches the all-pages default. Its text is kept when
            // the user switches back to all pages, but it is ignored then because start reads it
            // only while the box is enabled.
            var rangeBox = new TextBox
            {
                Width = 150, Height = 30, FontFamily = Palette.FontMedium, FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
                IsEnabled = false, ToolTip = "例：1-5,8（留空＝全部页）"
            };
            StyleInput(rangeBox);
            rangePanel.Children.Add(rangeBox);
            var rangeHint = new TextBlock
            {
                Text = "例：1-5,8", FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center
            };
            rangePanel.Children.Add(rangeHint);

            // 保存位置一行
            var outText = new TextBlock
            {
                FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                Text = "与源文件同目录",
                ToolTip = "默认输出到源文件所在文件夹"
            };
            // 输出文件夹框：白底 + 描边，左侧路径 + 右侧"点击更改"胶囊（统一风格）
            var outBox = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6,6,6,6), Background = Palette.BrushWhite,
                BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1),
                Padding = new Thickness(12,0,12,0), Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ToolTip = "点这里更换保存位置"
            };
            // The path text sits in the star column and the change hint in the auto column, so a
            // long path is trimmed with an ellipsis instead of pushing the hint out of the box.
            var outRow = new Grid();
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outRow.Children.Add(outText);
            var outHint = new TextBlock { Text = "点击更改", FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12,0,0,0) };
            Grid.SetColumn(outHint, 1);
            outRow.Children.Add(outHint);
            outBox.Child = outRow;

            // 更改按钮（默认隐藏），放在输出框右侧
            var changeOut = new Button
            {
                Content = "更改", FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushOrangeText, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Margin = new Thickness(10,0,0,0),
                Padding = new Thickness(0), Template = FlatButtonTemplate(6),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "更换输出位置"
            };
            // changeOut stays collapsed. Like the hidden pick buttons, it runs only when a click
            // on outBox raises its ClickEvent.
            changeOut.Margin = new Thickness(0); changeOut.Padding = new Thickness(0);
            changeOut.Visibility = Visibility.Collapsed;
            // 输出框可点击更改
            outBox.MouseLeftButtonDown += (s, e) => changeOut.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

            sp.Children.Add(grid);

            // 预览区：独立区块（与其他项脱开），上下留白
            var pvBox = new Border
            {
                Height = 142, Margin = new Thickness(0, 2, 0, 0),
                Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                ClipToBounds = true
            };
            sp.Children.Add(pvBox);
            var pvHolder = new Grid();
            pvBox.Child = pvHolder;
            var pvEmpty = new TextBlock
            {
                Text = "预览：选好文件后，这里显示页面中段的水印效果",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            pvHolder.Children.Add(pvEmpty);
            // pvImg and pvEmpty share one grid cell, and every preview update makes one of them
            // visible and collapses the other. pvNote overlays the bottom-right corner only while
            // an image is shown.
            var pvImg = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(6), Visibility = Visibility.Collapsed };
            pvHolder.Children.Add(pvImg);

            var pvNote = new TextBlock
            {
                Text = "局部放大", FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 8, 4),
                Visibility = Visibility.Collapsed
            };
            pvHolder.Children.Add(pvNote);

            // 处理进度条：轨道 + 橙色填充
            var bar = new Grid { Height = 6, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            var track = new Border { Background = Palette.BrushBorder, CornerRadius = new CornerRadius(3) };
            bar.Children.Add(track);
            // fill is left-aligned in the same cell as track, so setting its Width draws progress
            // from the left. Widths are computed from track.ActualWidth, which stays zero until
            // the bar has been laid out; that is why the progress updates check it first.
            var fill = new Border { Background = Palette.BrushOrange, CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            bar.Children.Add(fill);
            sp.Children.Add(bar);

            // status 用 outText 承载，不再多一行
            var status = outText;

            // status is the same TextBlock as outText. Read and job messages therefore replace the
            // shown output path, and any later refreshOut call replaces those messages in turn.
            sp.Children.Add(HDivider(16, 12));
            // Column 0 is a star column holding the save-to row, column 1 holds the auto-sized
            // open-folder button and column 2 holds the start button.
            var act = new Grid();
            act.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            act.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            act.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sp.Children.Add(act);

            // 底部一行：左=保存到(输出框 + 更改)，右=打开输出文件夹 + 开始加水印
            var saveRow = new Grid();
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            saveRow.VerticalAlignment = VerticalAlignment.Center;
            saveRow.Margin = new Thickness(0, 0, 12, 0);
            var outLbl = new TextBlock { Text = "保存到", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
                VerticalAlignment = VerticalAlignment.Center, Width = 68, Margin = new Thickness(0,0,8,0) };
            saveRow.Children.Add(outLbl);
            Grid.SetColumn(outBox, 1); saveRow.Children.Add(outBox);
            Grid.SetColumn(changeOut, 2); saveRow.Children.Add(changeOut);
            Grid.SetColumn(saveRow, 0); act.Children.Add(saveRow);
            // outBtn is collapsed by paintOpts, by both pick handlers and by start. Only a job
            // that produced at least one output shows it.
            var outBtn = SegButton("打开输出文件夹", false);
            outBtn.Margin = new Thickness(0); outBtn.HorizontalAlignment = HorizontalAlignment.Left;
            outBtn.VerticalAlignment = VerticalAlignment.Center; outBtn.Visibility = Visibility.Collapsed;
            Grid.SetColumn(outBtn, 1);
            outBtn.HorizontalAlignment = HorizontalAlignment.Right;
            outBtn.Margin = new Thickness(0,0,12,0);
            act.Children.Add(outBtn);
            var start = new Button
            {
                Content = "开始加水印", FontSize = 14,
                FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite, Background = Palette.BrushOrange,
                BorderThickness = new Thickness(0),
                Width = 132, Height = 36, Template = FlatButtonTemplate(8),
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(start, 2);
            act.Children.Add(start);

            // A null destination means nothing has been derived yet, so a faint placeholder that
            // depends on the mode is shown. A set path is shown in body colour and repeated in the
            // tooltip so the full text stays readable when trimmed.
            Action refreshOut = () =>
            {
                var shown = isBatch ? outDir : outPath;
                outText.Text = shown == null ? (isBatch ? "选好文件夹后自动填这里" : "与源文件同目录") : shown;
                outText.ToolTip = shown;
                outText.Foreground = shown == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
            };
            // Until the user picks an output, it follows the source: <name>_水印.pdf for one file,
            // a default folder for a batch.
            Action syncOut = () =>
            {
                // With outPicked false, the destination is derived again from the active source
                // and the other mode's destination is cleared. With it true, both are kept as the
                // user chose and only the display is refreshed.
                if (!outPicked)
                {
                    if (isBatch) { outPath = null; outDir = folderPath == null ? null : DefaultWatermarkDir(folderPath); }
                    else { outDir = null; outPath = filePath == null ? null : DefaultWatermarkPath(filePath); }
                }
                refreshOut();
            };
            // 预览：按首页尺寸渲染整页水印，截取页面中段局部放大
            Action renderPreview = null;
            // Both actions are declared before they are assigned, so the timer's Tick handler and
            // the handlers defined later can capture these variables while the lambdas are filled
            // in afterwards.
            Action schedulePreview = null;

            // The timer debounces the preview: every schedulePreview restarts the 220 ms interval,
            // and Tick stops the timer before rendering so it fires once. Typing five characters
            // 100 ms apart therefore gives one render about 220 ms after the last keystroke.
            var pvTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            pvTimer.Tick += (s2, e2) => { pvTimer.Stop(); if (renderPreview != null) renderPreview(); };
            renderPreview = () =>
            {
                pvNote.Visibility = Visibility.Collapsed;
                // The empty-text check runs before the geometry check, so a blank text box shows
                // the empty-text message even when no file has been picked.
                string text = (opt.Text ?? "").Trim();
                if (text.Length == 0) { pvImg.Visibility = Visibility.Collapsed; pvEmpty.Visibility = Visibility.Visible; pvEmpty.Text = "水印文字不能为空"; return; }
                if (!haveGeom) { pvImg.Visibility = Visibility.Collapsed; pvEmpty.Visibility = Visibility.Visible; pvEmpty.Text = "预览：选好文件后，这里显示页面中段的水印效果"; return; }
                try
                {
                    // The whole first page is rendered with the current options, and only a window
                    // of it is shown. Any exception from rendering or cropping goes to the catch,
                    // which shows a message saying the preview failed without affecting the real
                    // job.
                    var full = PdfWatermark.RenderPreview(wPt, hPt, opt, 160);
                    // The window is 24% of each dimension, centred horizontally and starting 12%
                    // down from the top. For a 1000 by 1400 pixel render that gives a 240 by 336
                    // rectangle at (380, 168).
                    int cw = (int)(full.PixelWidth * 0.24), chh = (int)(full.PixelHeight * 0.24);
                    int cx = (full.PixelWidth - cw) / 2, cy = (int)(full.PixelHeight * 0.12);
                    // cy is pulled back if the window would run past the bottom edge, and sizes
                    // below 1 become 1, so CroppedBitmap always receives a rectangle inside the
                    // bitmap with a non-zero size.
                    if (cy + chh > full.PixelHeight) cy = Math.Max(0, full.PixelHeight - chh);
                    if (cw < 1) cw = 1; if (chh < 1) chh = 1;
                    pvImg.Source = new CroppedBitmap(full, new Int32Rect(cx, cy, cw, chh));
                    pvImg.Visibility = Visibility.Visible; pvEmpty.Visibility = Visibility.Collapsed; pvNote.Visibility = Visibility.Visible;
                }
                catch (Exception)
                { pvImg.Visibility = Visibility.Collapsed; pvEmpty.Visibility = Visibility.Visible; pvEmpty.Text = "预览渲染失败，不影响实际加水印"; }
            };
            schedulePreview = () =>
            {
                // Changes made while busy still update opt, but the preview is not redrawn until a
                // later change schedules it again.
                if (busy) return;
                pvTimer.Stop(); pvTimer.Start();
            };

            Action paintOpts = () =>
            {
                // Font sizes are compared within 0.1 rather than exactly. 24, 32 and 44 map to the
                // three size buttons, and any other value leaves none of them highlighted. Alpha
                // and density are compared exactly.
                PaintSeg(szS, Math.Abs(opt.FontPt - 24) < 0.1); PaintSeg(szM, Math.Abs(opt.FontPt - 32) < 0.1); PaintSeg(szL, Math.Abs(opt.FontPt - 44) < 0.1);
                PaintSeg(alL, opt.Alpha == 48); PaintSeg(alM, opt.Alpha == 80); PaintSeg(alD, opt.Alpha == 120);
                PaintSeg(ang45, Math.Abs(opt.Angle - 45) < 0.1); PaintSeg(ang0, Math.Abs(opt.Angle) < 0.1);
                PaintSeg(dnS, opt.Density == WmDensity.Sparse); PaintSeg(dnM, opt.Density == WmDensity.Normal); PaintSeg(dnD, opt.Density == WmDensity.Dense);
                // The range buttons follow rangeBox.IsEnabled, so they stay consistent with
                // whatever enabled the box.
                PaintSeg(rgAll, !rangeBox.IsEnabled); PaintSeg(rgSome, rangeBox.IsEnabled);
                for (int i = 0; i < dots.Length; i++)
                {
                    // A dot counts as selected only when all three components match. The selected
                    // dot gets an orange 2-pixel ring, and the others get a white 1-pixel ring.
                    bool on = opt.R == wmRgb[i][0] && opt.G == wmRgb[i][1] && opt.B == wmRgb[i][2];
                    dots[i].BorderBrush = on ? Palette.BrushOrange : Palette.BrushWhite;
                    dots[i].BorderThickness = new Thickness(on ? 2 : 1);
                }
                // Because every selector and range handler calls paintOpts, any such change hides
                // the open-folder button left over from the previous job.
                outBtn.Visibility = Visibility.Collapsed;
            };
            // The first paint syncs the button highlights with opt's defaults, overriding the
            // initial flags given to SegButton.
            paintOpts();
            // Text edits only reschedule the preview. paintOpts is not needed because no selector
            // depends on the text.
            txt.TextChanged += (s, e) => { opt.Text = txt.Text; schedulePreview(); };
            // Every selector handler uses the same order: write opt, repaint the highlights, then
            // schedule a preview, so the preview always reads the updated value.
            szS.Click += (s, e) => { opt.FontPt = 24; paintOpts(); schedulePreview(); };
            szM.Click += (s, e) => { opt.FontPt = 32; paintOpts(); schedulePreview(); };
            szL.Click += (s, e) => { opt.FontPt = 44; paintOpts(); schedulePreview(); };
            alL.Click += (s, e) => { opt.Alpha = 48; paintOpts(); schedulePreview(); };
            alM.Click += (s, e) => { opt.Alpha = 80; paintOpts(); schedulePreview(); };
            alD.Click += (s, e) => { opt.Alpha = 120; paintOpts(); schedulePreview(); };
            ang45.Click += (s, e) => { opt.Angle = 45; paintOpts(); schedulePreview(); };
            ang0.Click += (s, e) => { opt.Angle = 0; paintOpts(); schedulePreview(); };
            dnS.Click += (s, e) => { opt.Density = WmDensity.Sparse; paintOpts(); schedulePreview(); };
            dnM.Click += (s, e) => { opt.Density = WmDensity.Normal; paintOpts(); schedulePreview(); };
            dnD.Click += (s, e) => { opt.Density = WmDensity.Dense; paintOpts(); schedulePreview(); };
            for (int i = 0; i < dots.Length; i++)
            {
                // idx copies the loop variable so each dot's handler keeps its own index. A for
                // loop shares one i, which would equal dots.Length by the time any click arrives.
                int idx = i;
                dots[i].MouseLeftButtonDown += (s, e) =>
                {
                    opt.R = wmRgb[idx][0]; opt.G = wmRgb[idx][1]; opt.B = wmRgb[idx][2];
                    paintOpts(); schedulePreview();
                };
            }
            // The range handlers schedule no preview because the range does not change the
            // rendered page. rgSome focuses the box and changes the hint to say that an empty box
            // means all pages.
            rgAll.Click += (s, e) => { rangeBox.IsEnabled = false; rangeHint.Text = "例：1-5,8"; paintOpts(); };
            rgSome.Click += (s, e) => { rangeBox.IsEnabled = true; rangeBox.Focus(); rangeHint.Text = "留空＝全部页"; paintOpts(); };

            changeOut.Click += (s2, e2) =>
            {
                // In batch mode the folder dialog starts at the current outDir, or else at the
                // parent of the source folder. Cancelling leaves every value unchanged.
                if (busy) return;
                if (isBatch)
                {
                    string d = outDir; if (d == null && folderPath != null) d = Path.GetDirectoryName(folderPath);
                    var dirP = FolderPicker.Pick(this, "水印结果存到哪个文件夹", d);
                    if (dirP == null) return;
                    outDir = dirP; outPicked = true; refreshOut();
                    return;
                }
                // A single-file destination needs a source. The dialog is prefilled with the
                // current destination, or with the source name plus the _水印.pdf suffix in the
                // source folder.
                if (filePath == null) { new InfoDialog(this, "还没选择文件", "请先点「选 PDF」。").ShowDialog(); return; }
                var dlg = new Microsoft.Win32.SaveFileDialog { Title = "加水印后的 PDF 存到哪里", Filter = "PDF 文件 (*.pdf)|*.pdf",
                    DefaultExt = "pdf", AddExtension = true,
                    FileName = outPath != null ? Path.GetFileName(outPath) : Path.GetFileNameWithoutExtension(filePath) + "_水印.pdf",
                    InitialDirectory = outPath != null ? Path.GetDirectoryName(outPath) : Path.GetDirectoryName(filePath) };
                if (dlg.ShowDialog(this) != true) return;
                // The comparison ignores case, so a destination that differs from the source only
                // in letter case is still refused and the source file cannot be chosen as its own
                // output.
                if (string.Equals(dlg.FileName, filePath, StringComparison.OrdinalIgnoreCase))
                { new InfoDialog(this, "不能存成原文件", "加水印要另存一个名字，原文件保持原样不动。").ShowDialog(); return; }
                // Setting outPicked makes later syncOut calls, including the one in start, keep
                // this choice until another file or folder is picked.
                outPath = dlg.FileName; outPicked = true;
                refreshOut();
            };
            // Reads page count + first page size on a background thread; a stale answer for
            // a file that is no longer the current one is thrown away.
            Action<string> afterPick = fp => new System.Threading.Thread(() =>
            {
                // n also carries the result: the page count on success, -2 when an open password
                // is needed, and 0 when opening failed or threw.
                int n = 0;
                double w = 0d, h = 0d;
                try
                {
                    using (var doc = new PdfDoc())
                    {
                        int rc = doc.Open(fp, null);
                        if (rc == 0)
                        {
                            n = doc.PageCount;
                            // Only page 0's size is read, so the preview always shows how the
                            // watermark lays out on the first page.
                            doc.GetPageSize(0, out w, out h);
                        }
                        else if (rc == Pdfium.ERR_PASSWORD) n = -2;   // needs an open password
                    }
                }
                catch (Exception) { }
                // Results are posted with BeginInvoke, so every shared local and control is read
                // and written on the UI thread, the same thread as the pick handlers.
                Dispatcher.BeginInvoke((Action)delegate
                {
                    // Suppose a.pdf is picked and then b.pdf before a's read finishes: a's
                    // callback sees filePath equal to b and returns without touching the page. In
                    // batch mode the check compares against the first listed file instead.
                    if (isBatch && batchFiles.Count > 0 && batchFiles[0] != fp) return;
                    if (!isBatch && filePath != fp) return;
                    // refreshOut puts the destination text back over the "reading page size"
                    // message that the pick handler left in status.
                    refreshOut();
                    // A password-protected file stops here with haveGeom false, which keeps the
                    // preview off. start does not check haveGeom, so it is not blocked by this
                    // branch.
                    if (n == -2)
                    {
                        haveGeom = false;
                        filePlus.Visibility = Visibility.Collapsed;
                        fileText.Text = Path.GetFileName(fp) + " · 需要密码";
                        SetStatus("这份 PDF 有打开密码。先到「PDF解密」去掉密码，再回来加水印。", 12000, Palette.BrushWarn);
                        pvImg.Visibility = Visibility.Collapsed;
                        pvEmpty.Visibility = Visibility.Visible;
                        pvEmpty.Text = "有密码，没法预览";
                        pvNote.Visibility = Visibility.Collapsed;
                        return;
                    }
                    // Zero pages, a failed or throwing open, and a page size under 1 point in
                    // either dimension are all treated as unreadable.
                    if (n <= 0 || w < 1d || h < 1d)
                    {
                        haveGeom = false;
                        filePlus.Visibility = Visibility.Collapsed;
                        fileText.Text = Path.GetFileName(fp) + " · 读取失败";
                        SetStatus("读不出这份 PDF：可能已损坏，或不是标准 PDF。", 12000, Palette.BrushWarn);
                        pvImg.Visibility = Visibility.Collapsed;
                        pvEmpty.Visibility = Visibility.Visible;
                        pvEmpty.Text = "这份文件读不出来，没法预览水印";
                        pvNote.Visibility = Visibility.Collapsed;
                        return;
                    }
                    // The size is stored before renderPreview runs. In batch mode fileText keeps
                    // the folder name and file count instead of this file's page count.
                    wPt = w;
                    hPt = h;
                    haveGeom = true;
                    if (!isBatch)
                    {
                        filePlus.Visibility = Visibility.Collapsed;
                        fileText.Text = Path.GetFileName(fp) + " · " + n + " 页";
                        // The colour resets to muted only when no job is running and status is not
                        // showing an error colour, so a failure shown from an earlier job keeps
                        // its colour.
                        if (!busy && status.Foreground != Palette.BrushError)
                            status.Foreground = Palette.BrushFgMuted;
                    }
                    renderPreview();
                });
            }) { IsBackground = true }.Start();
            pickFileB.Click += (s, e) =>
            {
                if (busy) return;
                var picker = new Microsoft.Win32.OpenFileDialog { Title = "选择要加水印的 PDF" };
                picker.Filter = "PDF 文件 (*.pdf)|*.pdf"; picker.Multiselect = false;
                if (picker.ShowDialog(this) != true) return;
                // Switching to single-file mode clears the batch source and outPicked. Setting
                // haveGeom to false stops the preview until afterPick reports the new file's size.
                isBatch = false; outPicked = false; folderPath = null; batchFiles = new List<string>();
                filePath = picker.FileName; haveGeom = false;
                // syncOut runs right after filePath is set, so the default destination exists as
                // soon as the file is picked; afterPick's refreshOut is what puts it back on
                // screen.
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(filePath) + " · 读取中…"; fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = filePath;
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在读取页面尺寸…";
                afterPick(filePath);
            };
            pickDirB.Click += (s, e) =>
            {
                if (busy) return;
                string from = folderPath;
                // The folder dialog starts at the current batch folder, or else at the folder of
                // the file picked last.
                if (from == null && filePath != null) from = Path.GetDirectoryName(filePath);
                string dir = FolderPicker.Pick(this, "选择要批量加水印的文件夹", from);
                if (dir == null) return;
                isBatch = true; outPicked = false; filePath = null; folderPath = dir; haveGeom = false;
                batchFiles = PdfCompose.ListPdfFiles(dir);
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(dir) + (batchFiles.Count > 0 ? " · " + batchFiles.Count + " 个 PDF" : " · 没有 PDF");
                fileText.Foreground = Palette.BrushFgBody; fileText.ToolTip = dir;
                outBtn.Visibility = Visibility.Collapsed;
                if (batchFiles.Count == 0) SetStatus("这个文件夹里没有 PDF 文件，换一个试试。", 12000, Palette.BrushFgMuted);
                // With files present, the first one is read to size the preview. Without files,
                // renderPreview runs directly and shows its placeholder because haveGeom is false.
                if (batchFiles.Count > 0) { afterPick(batchFiles[0]); return; }
                renderPreview();
            };
            outBtn.Click += (s, e) =>
            {
                try
                {
                    // The folder path is quoted so that spaces in it reach Explorer as one
                    // argument. Failures to launch are ignored.
                    if (!string.IsNullOrEmpty(lastOpenDir)) Process.Start("explorer.exe", "\"" + lastOpenDir + "\"");
                }
                catch (Exception) { }
            };
            // The checks run in this order: a source is selected, the folder contains PDFs, the
            // text is not blank, the range parses, and the daily quota allows a run. Each failing
            // check returns before any state changes.
            start.Click += (s, e) =>
            {
                if (busy) return;
                if (isBatch && folderPath == null) { new InfoDialog(this, "还没选择文件夹", "请先点「选文件夹」。").ShowDialog(); return; }
                if (!isBatch && filePath == null) { new InfoDialog(this, "还没选择文件", "请先点「选 PDF」。").ShowDialog(); return; }
                if (isBatch && batchFiles.Count == 0) { status.Foreground = Palette.BrushError; status.Text = "这个文件夹里没有 PDF 文件。"; return; }
                if (string.IsNullOrEmpty((opt.Text ?? "").Trim())) { status.Foreground = Palette.BrushError; status.Text = "水印文字不能为空。"; txt.Focus(); return; }
                // 页码范围：选了「指定页」才生效
                bool useRange = rangeBox.IsEnabled;
                string rangeText = useRange ? rangeBox.Text : null;
                // NormalizeRange is called even when no range is used, and receives null in that
                // case. Only text that is non-blank but normalizes to null is rejected, so an
                // empty box in specified-pages mode passes whatever NormalizeRange returns for it.
                string normalizedRange = PdfWatermark.NormalizeRange(rangeText);
                // if the box has text that did NOT parse, say so before creating the job
                if (useRange && !string.IsNullOrEmpty((rangeText ?? "").Trim()) && normalizedRange == null)
                {
                    status.Foreground = Palette.BrushError; status.Text = "页码范围写错了，用这种格式：1-5,8"; rangeBox.Focus(); return;
                }
                // When the licence is not activated and today's quota is used up, the activation
                // dialog opens and the job does not start, whatever the dialog's result.
                if (!License.Activated && License.RemainingToday() <= 0)
                {
                    new ActivationDialog(this).ShowDialog();
                    return;
                }
                // Calling syncOut just before the snapshot makes sure a destination the user never
                // chose matches the current source.
                syncOut();

                // a copy, not the live options object: the worker must not see later slider changes
                var o = new WatermarkOptions
                {
                    Text = opt.Text.Trim(),
                    FontPt = opt.FontPt,
                    R = opt.R, G = opt.G, B = opt.B,
                    Alpha = opt.Alpha,
                    Angle = opt.Angle,
                    Density = opt.Density,
                    PageRange = normalizedRange,
                };
                // busy and the disabled start button are set before the thread starts. Each of the
                // three completion callbacks (single success or failure, batch end, and the catch)
                // clears both on the UI thread.
                busy = true;
                start.IsEnabled = false;
                fill.Width = 0;
                bar.Visibility = Visibility.Visible;
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在加水印…";
                // Mode, source and destinations are copied into locals, so the worker reads only
                // these values, o and files, and never the shared variables the UI may change.
                bool batchMode = isBatch; string srcFile = filePath, targetFile = outPath, targetDir = outDir;
                List<string> files = new List<string>(batchFiles);
                new System.Threading.Thread(delegate()
                {
                    try
                    {
                        if (!batchMode)
                        {
                            // Each reported percentage is posted to the UI as a fill width. For
                            // example, 37 on a 300-pixel track gives 111 pixels.
                            var wr = PdfWatermark.Apply(srcFile, targetFile, o, delegate(int pct)
                            {
                                Dispatcher.BeginInvoke((Action)delegate
                                {
                                    if (track.ActualWidth > 0) fill.Width = track.ActualWidth * pct / 100d;
                                });
                            });
                            // The completion callback is posted after Apply returns. It fills the
                            // bar, hides it and then shows either the error or the result.
                            Dispatcher.BeginInvoke((Action)delegate
                            {
                                busy = false;
                                start.IsEnabled = true;
                                fill.Width = track.ActualWidth;
                                bar.Visibility = Visibility.Collapsed;
                                if (!wr.Ok)
                                {
                                    status.Foreground = Palette.BrushError;
                                    status.Text = wr.Error;
                                    SetStatus("", 9000);
                                    return;
                                }
                                // The quota is consumed once, and only when the single-file job
                                // succeeded.
                                License.Consume();
                                RefreshQuotaLine();
                                lastOpenDir = Path.GetDirectoryName(wr.OutPath);
                                outBtn.Visibility = Visibility.Visible;
                                status.Foreground = Palette.BrushGreen;
                                string pageNote = "";
                                // If 6 of 10 pages are marked, for example with the range 1-5,8,
                                // the note gives the total of 10 and says that only the specified
                                // pages were marked. When all pages are marked, or none, no note
                                // is added.
                                if (wr.MarkedPages > 0 && wr.MarkedPages < wr.Pages) pageNote = "（共 " + wr.Pages + " 页，只加指定页）";
                                status.Text = "已加水印 " + wr.MarkedPages + " 页" + pageNote + " · " + SizeText(wr.SrcBytes) + " → " + SizeText(wr.OutBytes);
                                status.ToolTip = wr.OutPath;
                                SetStatus("", 9000);
                            });
                        }
                        else
                        {
                            int ok = 0, bad = 0; string fail = null; long sAll = 0, oAll = 0;
                            for (int i = 0; i < files.Count; i++)
                            {
                                string src = files[i];
                                // Each output is named after its source plus the _水印.pdf suffix,
                                // inside the one target folder.
                                string dst = Path.Combine(targetDir, Path.GetFileNameWithoutExtension(src) + "_水印.pdf");
                                // No progress callback is passed here. In batch mode the bar
                                // advances per file instead of per page.
                                var r = PdfWatermark.Apply(src, dst, o, null);
                                if (r.Ok) { ok++; sAll += r.SrcBytes; oAll += r.OutBytes; }
                                else
                                {
                                    bad++;
                                    // Only the first failure's file name and error are kept for
                                    // the summary, and later failures only raise bad.
                                    if (fail == null) fail = Path.GetFileName(src) + "：" + r.Error;
                                }
                                // done is a fresh local in each iteration, so each posted update
                                // shows its own count. After the 3rd of 4 files, the bar is 75% of
                                // the track width.
                                int done = i + 1;
                                Dispatcher.BeginInvoke((Action)delegate
                                {
                                    status.Text = "正在加水印 " + done + " / " + files.Count + " 个文件…";
                                    if (track.ActualWidth > 0) fill.Width = track.ActualWidth * done / files.Count;
                                });
                            }
                            Dispatcher.BeginInvoke((Action)delegate
                            {
                                busy = false;
                                start.IsEnabled = true;
                                fill.Width = track.ActualWidth;
                                bar.Visibility = Visibility.Collapsed;
                                lastOpenDir = targetDir;
                                // A batch consumes one quota unit if at least one file succeeded,
                                // whatever the number of files.
                                if (ok > 0) { License.Consume(); RefreshQuotaLine(); outBtn.Visibility = Visibility.Visible; }
                                if (ok == 0)
                                {
                                    status.Foreground = Palette.BrushError;
                                    status.Text = "一个都没成功";
                                    SetStatus("一个都没成功。" + (fail == null ? "" : fail), 15000, Palette.BrushError);
                                }
                                else
                                {
                                    // With 5 files, 4 succeeding and 1 failing, the status turns
                                    // the warning colour, shows 4 files with the summed sizes, and
                                    // SetStatus reports 1 failure with the first error.
                                    status.Foreground = bad > 0 ? Palette.BrushWarn : Palette.BrushGreen;
                                    status.Text = ok + " 个文件 · " + SizeText(sAll) + " → " + SizeText(oAll);
                                    SetStatus(bad > 0 ? "有 " + bad + " 个没加成：" + fail : "水印已加上，输出已保存", 9000, bad > 0 ? Palette.BrushWarn : null);
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception here, including one thrown by Apply inside the batch loop,
                        // ends the remaining files. No quota is consumed and the open-folder
                        // button stays hidden. The message is copied into a local before it is
                        // posted to the UI thread.
                        string msg = ex.Message;
                        Dispatcher.BeginInvoke((Action)delegate
                        {
                            busy = false; start.IsEnabled = true; bar.Visibility = Visibility.Collapsed;
                            status.Foreground = Palette.BrushError; status.Text = "处理出错";
                            SetStatus("出错：" + msg, 15000, Palette.BrushError);
                        });
                    }
                })
                { IsBackground = true }.Start();
            };

            // 初始渲染预览
            renderPreview();

            // Only the card is returned. Every control and state variable above stays reachable
            // through the handlers attached to its children, and through the timer and any worker
            // thread still running.
            return card;
        }
    }
}
