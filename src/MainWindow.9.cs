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
        private UIElement BuildWatermarkPage(string glyph, string title, string desc)
        {
            // This page state lives in locals, not fields, so every handler built below captures
            // the same variables. Each call to this method gets its own separate copy.
            string filePath = null;
            string folderPath = null;
            var batchFiles = new List<string>();
            bool isBatch = false;
            bool busy = false;
            string outPath = null;
            string outDir = null;
            string lastOpenDir = null;
            bool outPicked = false;
            bool haveGeom = false;
            // 595.276 x 841.89 points is A4 at 72 points per inch (210 mm / 25.4 x 72 ≈ 595.276).
            // Code that measures the chosen file's pages is expected to replace this default.
            double wPt = 595.276;
            double hPt = 841.89;
            var opt = new WatermarkOptions();

            var card = new Border
            {
                Width = 620, Background = Palette.BrushCard,
                BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(26, RAIL_W_COLLAPSED, 26, RAIL_W_COLLAPSED),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 18, 0, 18)
            };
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

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Six auto-height rows are created. The form labels use rows 0 to 4.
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
            // Spanning columns 1 and 2 lets the file box also cover the Auto column that the
            // hidden folder button would use.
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
            wmFileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            wmFileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            wmFileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            wmFileRow.Children.Add(wmFileStack);
            var wmSepV = new Border
            {
                Width = 1, Height = RAIL_W_COLLAPSED, Background = Palette.BrushBorder,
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
            var fileText = new TextBlock
            {
                FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                Text = "点这里选择文件"
            };
            wmFileStack.Children.Add(fileText);

            // 选 PDF / 选文件夹 两个按钮藏起来（文件框本身就是入口）
            var pickFileB = SegButton("选 PDF", false); pickFileB.Visibility = Visibility.Collapsed;
            grid.Children.Add(pickFileB);
            // The whole file box is the click target for picking a file. The hidden "选 PDF" button
            // only repeats the same action.
            wmFileBox.MouseLeftButtonDown += (s, e) => PickFile();
            var pickDirB = SegButton("选文件夹", false);
            pickDirB.Height = 34; pickDirB.Width = 88;
            pickDirB.Margin = new Thickness(0, 0, 0, 14);
            pickDirB.HorizontalAlignment = HorizontalAlignment.Right;
            pickDirB.Visibility = Visibility.Collapsed;
            // The folder link and its separator start collapsed in their initialisers and are
            // shown here, so both entry points appear in the file box.
            wmDirBox.Visibility = Visibility.Visible;
            wmSepV.Visibility = Visibility.Visible;
            wmDirBox.MouseLeftButtonDown += (s, e) => PickDir();
            grid.Children.Add(pickDirB);

            grid.Children.Add(FormLabel("文字", 1));
            // MaxLength stops input at 40 characters at the text box itself, matching the limit
            // stated in the tooltip.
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
            // Each hex string here must equal the matching RGB triple in wmRgb. The dot shows
            // cHex, but the watermark uses wmRgb.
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
            var rgAll = SegButton("全部页", true); rgAll.Margin = new Thickness(0, 0, 6, 0);
            var rgSome = SegButton("指定页", false); rgSome.Margin = new Thickness(0, 0, 10, 0);
            rangePanel.Children.Add(rgAll); rangePanel.Children.Add(rgSome);
            // The range box starts disabled because "全部页" is selected by default. Per the tooltip,
            // an empty range means all pages.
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
            // 输出框可点击更改
            outBox.MouseLeftButtonDown += (s, e) => { var dlgO = new System.Windows.Forms.FolderBrowserDialog {
                    Description = "选择输出文件夹",
                    SelectedPath = outPath ?? outDir ?? mini.DefaultOutDir()
                };
                // outPath changes only when the dialog returns OK, so cancelling keeps the
                // previous choice. RefreshOut runs before SyncOut writes the label.
                if (dlgO.ShowDialog() == System.Windows.Forms.DialogResult.OK) { outPath = dlgO.SelectedPath; RefreshOut(); SyncOut(); } };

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
            changeOut.Margin = new Thickness(0); changeOut.Padding = new Thickness(0);
            changeOut.Visibility = Visibility.Collapsed;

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
            // The placeholder, image and note share one grid cell and overlap. Visibility decides
            // which of them is seen.
            var pvEmpty = new TextBlock
            {
                Text = "预览：选好文件后，这里显示页面中段的水印效果",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            pvHolder.Children.Add(pvEmpty);
            // Uniform stretch keeps the aspect ratio of the 500 x 150 source inside the
            // 142-pixel-high box, which can leave side margins.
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
            var fill = new Border { Background = Palette.BrushOrange, CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            bar.Children.Add(fill);
            sp.Children.Add(bar);

            // status 用 outText 承载，不再多一行
            var status = outText;

            sp.Children.Add(HDivider(16, 12));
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

            // RefreshOut runs only when an output folder is known, whether picked by the user
            // (outPath) or derived (outDir).
            Action refreshOut = () => { string d = outPath ?? outDir; if (!string.IsNullOrEmpty(d)) RefreshOut(); };
            // With no folder chosen, the label falls back to the same-folder text used at startup.
            Action syncOut = () => { outText.Text = outPath ?? "与源文件同目录"; };
            // 预览：纯 WPF 渲染，等比缩放
            Action renderPreview = null;
            Action schedulePreview = null;

            // This is a debounce timer. Every edit restarts it, so a burst of typing or clicks
            // produces one render 220 ms after the last change.
            var pvTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            // The timer is stopped first, so it fires once per burst instead of every 220 ms. The
            // image is shown and its opacity animated to 1 only after the render.
            pvTimer.Tick += (s2, e2) => { pvTimer.Stop(); renderPreview(); pvImg.Visibility = Visibility.Visible; var ea0 = new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)); pvImg.BeginAnimation(Image.OpacityProperty, ea0); };
            // The image is hidden and the placeholder shown before any work. If anything throws,
            // the catch leaves that same empty state instead of a half-updated image.
            renderPreview = () =>
            {
                try
                {
                    pvImg.Visibility = Visibility.Collapsed; pvEmpty.Visibility = Visibility.Visible;
                    // The text comes straight from the text box, not opt.Text. The preview
                    // therefore matches what is on screen even if opt has not caught up yet.
                    var popt = new WatermarkOptions {
                        Text = txt.Text, Size = opt.Size, Alpha = opt.Alpha,
                        Angle = opt.Angle, R = opt.R, G = opt.G, B = opt.B
                    };
                    // These are relative paths, so File.Exists resolves them against the process
                    // working directory. The first file found wins, and the second is only tried
                    // when the first is absent.
                    string[] gradImg = new[]{"assets\\preview_note.png","assets\\preview_note2.png"}; bool has=false;
                    foreach(var gr in gradImg){ if(File.Exists(gr)){ pvImg.Source = ImgCache.Load(gr); has=true; break; } }
                    if (!has) {
                        double cw2=500, ch2=150;
                        // At 96 dpi one pixel equals one device-independent unit, so the 500 x 150
                        // bitmap maps 1:1 to layout units. The casts to int keep these whole
                        // numbers unchanged.
                        var rtb0 = new RenderTargetBitmap((int)cw2,(int)ch2,96,96,PixelFormats.Pbgra32);
                        var dv0 = new DrawingVisual();
                        // Fills the whole bitmap with opaque white (alpha 255), so the preview
                        // shows a blank page rather than a transparent area.
                        using (var dc0 = dv0.RenderOpen()) { dc0.DrawRectangle(new SolidColorBrush(Color.FromArgb(255,255,255,255)),null,new Rect(0,0,cw2,ch2)); }
                        // Freeze makes the bitmap immutable, which lets WPF share it without
                        // change tracking once it is set as the image source.
                        rtb0.Render(dv0); rtb0.Freeze();
                        pvImg.Source = rtb0;
                    }
                    pvEmpty.Visibility = Visibility.Collapsed;
                }
                catch { pvImg.Visibility = Visibility.Collapsed; pvEmpty.Visibility = Visibility.Visible; }
            };
            // Stop followed by Start resets the interval. Without the Stop, a change made while
            // the timer is running would not push the render back.
            schedulePreview = () => { pvTimer.Stop(); pvTimer.Start(); };

            Action paintOpts = () =>
            {
                paintOneSeg(szS, opt.Size == S_0, S_0); paintOneSeg(szM, opt.Size == S_1, S_1); paintOneSeg(szL, opt.Size == S_2, S_2);
                paintOneSeg(alL, opt.Alpha == D_0, S_3); paintOneSeg(alM, opt.Alpha == D_1, S_4); paintOneSeg(alD, opt.Alpha == D_2, S_5);
                // The 45° button counts as selected for any angle from 44 to 46 inclusive, while
                // the horizontal button needs an exact 0.
                paintOneSeg(ang45, opt.Angle >= 44 && opt.Angle <= 46, S_6); paintOneSeg(ang0, opt.Angle == 0, S_7);
            };
            // Paints the buttons once at build time so their look matches opt's defaults before
            // any click.
            paintOpts();
            // opt.Text is updated before the preview is scheduled, so later reads of opt see the
            // new text.
            txt.TextChanged += (s, e) => { opt.Text = txt.Text; schedulePreview(); };
            szS.Click += (s, e) => { opt.Size = S_0; paintOpts(); schedulePreview(); };
            szM.Click += (s, e) => { opt.Size = S_1; paintOpts(); schedulePreview(); };
            szL.Click += (s, e) => { opt.Size = S_2; paintOpts(); schedulePreview(); };
            alL.Click += (s, e) => { opt.Alpha = D_0; paintOpts(); schedulePreview(); };
            alM.Click += (s, e) => { opt.Alpha = D_1; paintOpts(); schedulePreview(); };
            alD.Click += (s, e) => { opt.Alpha = D_2; paintOpts(); schedulePreview(); };
            ang45.Click += (s, e) => { opt.Angle = C_2; paintOpts(); schedulePreview(); };
            ang0.Click += (s, e) => { opt.Angle = 0; paintOpts(); schedulePreview(); };
            dnS.Click += (s, e) => { opt.Density = D_0; paintOpts(); schedulePreview(); };
            dnM.Click += (s, e) => { opt.Density = D_1; paintOpts(); schedulePreview(); };
            dnD.Click += (s, e) => { opt.Density = D_2; paintOpts(); schedulePreview(); };
            for (int i = 0; i < dots.Length; i++)
            {
                // Copies the loop variable into idx so each closure keeps its own colour index. A
                // captured for-loop variable is shared, and every dot would otherwise read the
                // final value.
                int idx = i;
                dots[i].MouseLeftButtonDown += (s, e) =>
                {
                    // wmRgb is indexed by the same position as cHex, so the two arrays must stay
                    // the same length and order. With idx 1, for example, the swatch #C0392B sets
                    // R,G,B = 192,57,43.
                    opt.R = wmRgb[idx][0]; opt.G = wmRgb[idx][1]; opt.B = wmRgb[idx][2];
                    PaintColor(); schedulePreview();
                };
            }
            rgAll.Click += (s, e) => {  };
            rgSome.Click += (s, e) => {  };

            changeOut.Click += (s2, e2) =>
            {
            };
            Action<string> afterPick = path => { };
            pickFileB.Click += (s, e) => PickFile();
            pickDirB.Click += (s, e) => PickDir();
            // The path is wrapped in quotes after /select, so paths with spaces still select the
            // right file in Explorer. Nothing opens while mini.OutPath is null or empty.
            outBtn.Click += (s, e) => { if (!string.IsNullOrEmpty(mini.OutPath)) Process.Start("explorer", "/select,\"" + mini.OutPath + "\""); };
            start.Click += (s, e) => DoStart();

            // 初始渲染预览
            renderPreview();

            return card;
        }
    }
}
