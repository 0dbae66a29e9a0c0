/*
 * Builds the page that turns a PDF into images, either one image per page or one long image, along
 * with static helpers that make default output paths, a natural file-name comparer and a
 * borderless icon button. BuildImageExportPage keeps its state in local variables that its event
 * lambdas capture, so each call gives an independent page: the file, cached password, format, dpi,
 * chosen folder and busy flag. The start click checks the file and the daily quota, then opens the
 * PDF on the UI thread to settle the password and parse the page range. It then runs RenderExport
 * on a background thread and posts progress, result and failure back through Dispatcher. Quota is
 * consumed and the busy flag cleared only inside those posted callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        /// <summary>旋转—默认输出文件名，已有则加时间戳。</summary>
        static string DefaultRotatePath(string source)
        {
            // Path.GetDirectoryName returns null for a root path, so it falls back to "" and
            // Path.Combine then gives a bare relative file name.
            var dir = Path.GetDirectoryName(source) ?? "";
            var stem = Path.GetFileNameWithoutExtension(source) + "_旋转";
            var p = Path.Combine(dir, stem + ".pdf");
            // The suffix is the local time as HHmmss, so "a.pdf" at 14:30:05 gives
            // "a_旋转_143005.pdf". The suffixed name is not checked again.
            if (File.Exists(p)) p = Path.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
            return p;
        }
        /// <summary>旋转批量，默认目录（避免覆盖原文件）。</summary>
        static string DefaultRotateDir(string sourceDir)
        {
            // The folder is created under the chosen source folder rather than beside it.
            var sub = "_旋转结果";
            var p = Path.Combine(sourceDir, sub);
            // Only existing PDFs force a new name, so a folder that is missing, or that holds only
            // other file types, is reused as is.
            if (Directory.Exists(p) && Directory.GetFiles(p, "*.pdf").Length > 0)
                p = Path.Combine(sourceDir, sub + "_" + DateTime.Now.ToString("HHmmss"));
            return p;
        }
        /// <summary>提取，弹"另存为"窗口的默认名。</summary>
        static string DefaultExtractPath(string source)
        {
            // Same naming rule as the rotate path, with the "_提取" suffix; the result only
            // pre-fills the save dialog.
            var dir = Path.GetDirectoryName(source) ?? "";
            var stem = Path.GetFileNameWithoutExtension(source) + "_提取";
            var p = Path.Combine(dir, stem + ".pdf");
            if (File.Exists(p)) p = Path.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
            return p;
        }
        /// <summary>
        /// g holds a zero-based inclusive page pair and the text is one-based: {2,2} gives "3" and
        /// {0,4} gives "1-5". g must have at least two elements.
        /// </summary>
        static string RangeText(int[] g) => g[0] == g[1] ? (g[0] + 1).ToString() : (g[0] + 1) + "-" + (g[1] + 1);
        /// <summary>拆分—默认输出目录：同目录 / 源文件名_拆分（已有则加时间）。</summary>
        static string DefaultSplitDir(string source, int pageCount)
        {
            // The folder sits beside the source file and is named after its stem; the timestamp
            // rule matches DefaultRotateDir.
            var dir = Path.GetDirectoryName(source) ?? "";
            var stem = Path.GetFileNameWithoutExtension(source) + "_拆分";
            var p = Path.Combine(dir, stem);
            if (Directory.Exists(p) && Directory.GetFiles(p, "*.pdf").Length > 0)
                p = Path.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss"));
            return p;
        }

        /// <summary>合并—默认输出文件名，已有则加时间戳。</summary>
        static string DefaultMergePath(List<string> files)
        {
            // An empty list gives an empty directory, so the result becomes the relative name
            // "合并结果.pdf". Otherwise the first file's folder is used.
            var dir = files.Count > 0 ? (Path.GetDirectoryName(files[0]) ?? "") : "";
            // Only a single input keeps its own name, for example "x.pdf" becomes "x_合并.pdf". Two
            // or more inputs share the fixed stem.
            var stem = files.Count == 1 ? Path.GetFileNameWithoutExtension(files[0]) + "_合并" : "合并结果";
            var p = Path.Combine(dir, stem + ".pdf");
            if (File.Exists(p)) p = Path.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
            return p;
        }

        /// <summary>图片转PDF—默认输出路径。</summary>
        static string DefaultImagesToPdfPath(List<string> images)
        {
            var dir = images.Count > 0 ? (Path.GetDirectoryName(images[0]) ?? "") : "";
            // A single image keeps its stem, so "scan.jpg" becomes "scan.pdf". Several images use
            // the fixed stem in the first image's folder.
            var stem = images.Count == 1 ? Path.GetFileNameWithoutExtension(images[0]) : "图片转PDF";
            var p = Path.Combine(dir, stem + ".pdf");
            if (File.Exists(p)) p = Path.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
            return p;
        }

        /// <summary>文件名自然排序：按数字段比大小，1、2、10 而不是 1、10、2。</summary>
        static int NaturalCompare(string a, string b)
        {
            // i and j move separately because matching digit runs can differ in length, as in
            // "a007" against "a7".
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    // Both sides start a digit run. Each run is consumed whole and compared by
                    // value, without parsing to int, so runs of any length cannot overflow.
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are dropped, so "007" and "7" count as equal here and the scan
                    // goes on.
                    var na = a.Substring(si, i - si).TrimStart('0');
                    var nb = b.Substring(sj, j - sj).TrimStart('0');
                    // After trimming, a shorter run is a smaller number: "file2" against "file10"
                    // compares lengths 1 and 2 and returns -1, so file2 sorts first.
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    // With equal lengths, ordinal order of ASCII digits matches numeric order, for
                    // example "12" < "19".
                    var c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    // Any other pair, including a digit against a non-digit, is compared one
                    // character at a time, ignoring case in the invariant culture.
                    var c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // Once one string runs out, the one with more characters left sorts later: "a" against
            // "a1" gives 0 - 1 = -1. If both run out, the result is 0, so "a007" and "a7" compare
            // equal.
            return (a.Length - i) - (b.Length - j);
        }
        /// <summary>图标按钮 — 只有符号没有底框，工具栏用。</summary>
        Button MiniGlyphButton(string glyph, string tipText)
        {
            var b = new Button
            {
                Width = 24,
                Height = 24,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = tipText,
                Template = FlatButtonTemplate(6),
                Foreground = Palette.BrushFgMuted
            };
            // The glyph string is drawn in the Segoe MDL2 Assets icon font, so callers pass a
            // character from that font rather than plain text.
            var t = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Content = t;
            // Hover swaps the background to the border brush, and leaving resets it to
            // Transparent, which replaces any background set on the button elsewhere.
            b.MouseEnter += (_, __) => b.Background = Palette.BrushBorder;
            b.MouseLeave += (_, __) => b.Background = Brushes.Transparent;
            return b;
        }



        /// <summary>导出页：① PDF 转图片（单页 png/jpg）② 整个 PDF 合成一张长图。</summary>
        UIElement BuildImageExportPage(string glyph, string title, string desc, bool longImage)
        {
            // Starts from the document already open in the window, if there is one. These locals
            // live on in the closures below for as long as the page's controls do.
            string filePath = _doc?.Path;
            // A null password means the next open is tried without one. It is cleared whenever a
            // new file is picked.
            string password = null;
            bool jpeg = false; int dpi = 150; bool busy = false;
            string lastOutDir = null;  // 上次的输出目录, 用来一键打开
            string outDirPicked = null;  // null = 跟随文件，自定义时为完整路径
            // Declared as null first so the file card's handler, wired up before the body is
            // assigned further down, can call it. The lambda reads the variable at click time, not
            // at wiring time.
            Action addByDialog = null;
            // 页面底板（水平居中，统一风格）
            var host = new Border
            {
                Width = 620,
                Background = Palette.BrushCard,
                BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(26, 22, 26, 22),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 18, 0, 18)
            };
            // host is what the method returns. body stacks the header, form, progress bar, divider
            // and footer in the order they are added.
            var body = new StackPanel(); host.Child = body;
            // 统一标题样式
            var h = new StackPanel { Orientation = Orientation.Horizontal };
            var ts = new StackPanel { Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Orientation = Orientation.Horizontal };
            var t = new TextBlock { Text = title, FontSize = 16, FontFamily = Palette.FontMedium, Foreground = Palette.BrushFgStrong };
            ts.Children.Add(t);
            var d = new TextBlock { Text = desc, FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
                Margin = new Thickness(16, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom };
            ts.Children.Add(d);
            h.Children.Add(ts);
            body.Children.Add(h);
            body.Children.Add(VSpace(24));
            // 统一标签｜控件 两列表单
            var form = new Grid();
            // The label column is a fixed 76 px wide. Controls span the star and auto columns, 1
            // and 2.
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 5; i++) form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            form.Children.Add(FormLabel("文件", 0));
            // 文件选择 单行卡片：+号 选择 PDF ｜ 文件名/提示
            var fileBtn = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6), Background = Palette.BrushWhite,
                BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 14),
                ToolTip = "选择要处理的 PDF 文件"
            };
            Grid.SetRow(fileBtn, 0); Grid.SetColumn(fileBtn, 1); Grid.SetColumnSpan(fileBtn, 2);
            form.Children.Add(fileBtn);
            var fileInner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0), IsHitTestVisible = true };
            // Three columns: the file name stretches, while the divider and folder link take only
            // their own width and start collapsed.
            var fileGrid = new Grid();
            fileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileGrid.Children.Add(fileInner);
            // 竖分隔线
            var fileDivider = new Border
            {
                Width = 1, Height = 20,
                Background = Palette.BrushBorder,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(fileDivider, 1);
            fileGrid.Children.Add(fileDivider);
            var pickDirLink = new TextBlock
            {
                Text = "点这里选择文件夹",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushOrangeText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Cursor = Cursors.Hand, Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed,
                ToolTip = "选一个文件夹，里面的 PDF 一起处理"
            };
            Grid.SetColumn(pickDirLink, 2);
            fileGrid.Children.Add(pickDirLink);
            fileBtn.Child = fileGrid;
            // A CornerRadius of 8 on a 16 px square makes the orange "+" badge a circle.
            var filePlus = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Palette.BrushOrange,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            filePlus.Child = new TextBlock { Text = "+", FontSize = 13, FontFamily = Palette.FontMedium, Foreground = Palette.BrushWhite,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            fileInner.Children.Add(filePlus);
            // Starts as a faint placeholder; addByDialog replaces it with the chosen file name in
            // the strong brush.
            var fileText = new TextBlock
            {
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, Text = "点这里选择文件"
            };
            fileInner.Children.Add(fileText);
            // 「选择 PDF」按钮保留在表单里（不显示），由文件卡片代替
            var pick = SegButton("选择 PDF", false);
            pick.Visibility = Visibility.Collapsed;
            form.Children.Add(pick);
            fileBtn.MouseLeftButtonDown += (_, __) => addByDialog();
            // 输出格式 PNG/JPG  （一排两个无连边按钮，风格统一）
            form.Children.Add(FormLabel("输出格式", 1));
            var fmtPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetRow(fmtPanel, 1); Grid.SetColumn(fmtPanel, 1); Grid.SetColumnSpan(fmtPanel, 2);
            form.Children.Add(fmtPanel);
            var fmtBtns = new Button[] { SegButton("PNG", true), SegButton("JPG", false) };
            // Index 0 is PNG and index 1 is JPG. The selected button is painted as active and the
            // other as inactive.
            Action<int> paintFmt = sel =>
            {
                for (int i = 0; i < fmtBtns.Length; i++) PaintSeg(fmtBtns[i], i == sel);
            };
            // The first paint must match the initial jpeg = false.
            paintFmt(0);
            fmtBtns[0].Click += (_, __) => { jpeg = false; paintFmt(0); };
            fmtBtns[1].Click += (_, __) => { jpeg = true; paintFmt(1); };
            fmtPanel.Children.Add(fmtBtns[0]); fmtPanel.Children.Add(fmtBtns[1]);
            // 清晰度
            form.Children.Add(FormLabel("清晰度", 2));
            var dpiPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetRow(dpiPanel, 2); Grid.SetColumn(dpiPanel, 1); Grid.SetColumnSpan(dpiPanel, 2);
            form.Children.Add(dpiPanel);
            // Indexes 0, 1 and 2 map to 150, 200 and 300 dpi through the Click handlers below. The
            // default dpi of 150 matches paintDpi(0).
            var dpiBtns = new Button[] { SegButton("标准", true), SegButton("高清", false), SegButton("超清", false) };
            // These hints only describe each choice. Splitting of long images is decided in
            // RenderExport.ExportLongImage (MAX_LONG_PIXELS), so changing the limit there means
            // changing this text too.
            var dpiNotes = longImage ? new[] { "150dpi · 11 页以内不分张", "200dpi · 6 页以内不分张", "300dpi · 2 页以内不分张" }
                                  : new[] { "150dpi · 手机、微信看够了", "200dpi · A4 打印清楚", "300dpi · 放大小字不糊" };
            var dpiHint = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10,0,0,12), MaxWidth = 260,
                TextTrimming = TextTrimming.CharacterEllipsis };
            // Pixel count grows with the square of dpi, so 300 dpi against 150 dpi is (300/150)² =
            // 4 times the pixels.
            dpiHint.ToolTip = longImage
                ? "按 A4 单页估算：页面更大时能放的页数更少。单张长图最多约 2400 万像素，超了按页边界分成 报告.png / 报告_01.png。"
                : "dpi 越高越清晰、文件也越大：300dpi 的像素量约为 150dpi 的 4 倍。";
            // dpiNotes is indexed by the same selection, so it must keep one entry per dpi button.
            Action<int> paintDpi = sel =>
            {
                for (int i = 0; i < dpiBtns.Length; i++) PaintSeg(dpiBtns[i], i == sel);
                dpiHint.Text = dpiNotes[sel];
            };
            paintDpi(0);
            dpiBtns[0].Click += (_, __) => { paintDpi(0); dpi = 150; };
            dpiBtns[1].Click += (_, __) => { paintDpi(1); dpi = 200; };
            dpiBtns[2].Click += (_, __) => { paintDpi(2); dpi = 300; };
            dpiPanel.Children.Add(dpiBtns[0]); dpiPanel.Children.Add(dpiBtns[1]); dpiPanel.Children.Add(dpiBtns[2]);
            dpiPanel.Children.Add(dpiHint);
            // 页码范围
            form.Children.Add(FormLabel("页码范围", 3));
            var specPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            Grid.SetRow(specPanel, 3); Grid.SetColumn(specPanel, 1); Grid.SetColumnSpan(specPanel, 2);
            form.Children.Add(specPanel);
            // The text is read only when Start is clicked, where it is parsed against the
            // document's page count.
            var specBox = new TextBox { Width = 170, Height = 30, FontFamily = Palette.FontMedium, FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "留空＝全部页；也可写 1-5,8,10-12" };
            StyleInput(specBox);
            specPanel.Children.Add(specBox);
            // 页码范围提示
            var specHint = new TextBlock { Text = longImage ? "留空＝全部页；过长自动分张" : "留空＝全部页，也可写 1-5,8",
                FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            if (longImage) specHint.ToolTip = "单张长图最多约 2400 万像素：150dpi 约 11 页、200dpi 约 6 页、300dpi 约 2 页，超出这么多就按页边界分成几个文件（名字后加 _01、_02）。";
            specPanel.Children.Add(specHint);
            // This TextBlock is also the status line (see status below), so it shows either the
            // output location or the latest progress or result.
            var outText = new TextBlock
            {
                FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                Text = "与源文件同目录",
                ToolTip = "默认输出到源文件所在文件夹"
            };
            var outBadge = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6), Background = Palette.BrushWhite,
                BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0),
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var outInner = new Grid();
            outInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outInner.Children.Add(outText);
            var outTextHint = new TextBlock
            {
                Text = "点击更改",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(outTextHint, 1);
            outInner.Children.Add(outTextHint);
            outBadge.Child = outInner;
            outBadge.ToolTip = "点这里更换保存位置";
            var changeOut = new Button
            {
                Content = "更改", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushOrangeText,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(0), Template = FlatButtonTemplate(6), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "更换输出位置"
            };
            changeOut.Margin = new Thickness(0);
            changeOut.Padding = new Thickness(0);
            changeOut.Visibility = Visibility.Collapsed;
            Action pickOutDir = null;
            outBadge.MouseLeftButtonDown += (_, __) => pickOutDir();
            body.Children.Add(form);
            // Called after a folder or file is picked. It overwrites whatever result message the
            // shared TextBlock was showing.
            Action refreshOut = () => { outText.Text = outDirPicked ?? "与源文件同目录"; };
            // 进度条：统一灰轨+橙色进度
            var bar = new Grid { Height = 6, Margin = new Thickness(0, 20, 0, 0), Visibility = Visibility.Collapsed };
            var track = new Border { Background = Palette.BrushBorder, CornerRadius = new CornerRadius(3) }; bar.Children.Add(track);
            var fill = new Border { Background = Palette.BrushOrange, CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left, Width = 0 }; bar.Children.Add(fill);
            body.Children.Add(bar);
            // status and outText are the same TextBlock, so progress and result messages replace
            // the output-location text.
            var status = outText;
            // 分隔线（统一用 HDivider）
            body.Children.Add(HDivider(16, 12));
            // ── 页脚：保存到(输出路径/选择文件夹) │ 开始转换（水平一行，统一风格）──
            var foot = new Grid();
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.Children.Add(foot);
            var outRow = new Grid { 
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } },
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            var outLbl = new TextBlock { Text = "保存到", FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgMuted, VerticalAlignment = VerticalAlignment.Center, Width = 68, Margin = new Thickness(0, 0, 8, 0) };
            outRow.Children.Add(outLbl);
            Grid.SetColumn(outBadge, 1); outRow.Children.Add(outBadge);
            Grid.SetColumn(changeOut, 2); outRow.Children.Add(changeOut);
            Grid.SetColumn(outRow, 0); foot.Children.Add(outRow);
            // Shown only after a successful export, and hidden again when the next export starts.
            var outBtn = SegButton("打开输出文件夹", false);
            outBtn.HorizontalAlignment = HorizontalAlignment.Left;
            outBtn.VerticalAlignment = VerticalAlignment.Center;
            outBtn.Visibility = Visibility.Collapsed;
            Grid.SetColumn(outBtn, 1); outBtn.HorizontalAlignment = HorizontalAlignment.Right; outBtn.Margin = new Thickness(0, 0, 12, 0);
            foot.Children.Add(outBtn);
            // This caption is restored by both the success and the failure callback, so it must
            // stay in step with them.
            var start = new Button { Content = longImage ? "开始生成长图" : "开始转换", FontSize = 14, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite, Background = Palette.BrushOrange, BorderThickness = new Thickness(0),
                Width = 132, Height = 36, Template = FlatButtonTemplate(8), Cursor = Cursors.Hand };
            Grid.SetColumn(start, 2); foot.Children.Add(start);
            // SaveFileDialog serves as a folder picker. The user browses to a folder and confirms
            // the placeholder name, and only the directory part of the returned path is kept.
            // OverwritePrompt is off so confirming never asks about the placeholder file.
            pickOutDir = () => {
                var dlg = new Microsoft.Win32.SaveFileDialog { Title = "选择保存位置", FileName = "保存到此文件夹",
                    Filter = "文件夹|*.*", OverwritePrompt = false,
                    InitialDirectory = outDirPicked ?? (filePath != null ? (Path.GetDirectoryName(filePath) ?? "") : "") };
                if (dlg.ShowDialog() != true) return;
                outDirPicked = Path.GetDirectoryName(dlg.FileName);
                refreshOut();
            };
            changeOut.Click += (_, __) => pickOutDir();
            addByDialog = () => {
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PDF|*.pdf",
                    Title = "选择 PDF 文件" };
                if (dlg.ShowDialog() != true) return;
                filePath = dlg.FileName;
                // A new file drops the cached password, so the next Start first tries opening it
                // without one.
                password = null;
                fileText.Text = Path.GetFileName(filePath);
                fileText.Foreground = Palette.BrushFgStrong;
                refreshOut();
            };
            pick.Click += (_, __) => addByDialog();
            outBtn.Click += (_, __) => {
                // Prefers the folder of the last successful export and falls back to the source
                // file's folder. UseShellExecute opens the folder with the shell, and any launch
                // exception is swallowed.
                var p = lastOutDir ?? (filePath != null ? Path.GetDirectoryName(filePath) : null);
                if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true }); } catch { } }
            };
            start.Click += (_, __) =>
            {
                // This guards against a second click while an export is running; busy is cleared
                // by the success and failure callbacks below.
                if (busy) return;
                // The file is checked again at click time because it may have been moved or
                // deleted since it was picked.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                { new InfoDialog(this, "还没选文件", "先选择一个 PDF 文件").ShowDialog(); return; }
                // Unactivated users are stopped once today's remaining count is zero or less.
                // Activated users skip the quota check entirely.
                if (!License.Activated && License.RemainingToday() <= 0)
                { new ActivationDialog(this).ShowDialog(); return; }

                List<int> pages;
                // The document is opened only to settle the password and read the page count; the
                // worker opens it again from the request.
                using (var pdf = new PdfDoc())
                {
                    // The first open uses the cached password, null for a new file. A password error
                    // leads to one password prompt and one retry; cancelling stops quietly.
                    int rc = pdf.Open(filePath, password);
                    if (rc == Pdfium.ERR_PASSWORD)
                    {
                        var pd = new PasswordDialog(this, filePath, false);
                        if (pd.ShowDialog() != true) return;
                        // The entered password is kept in the captured local, so later exports of
                        // the same file do not ask again. It also travels to the worker through
                        // the request.
                        password = pd.Password;
                        rc = pdf.Open(filePath, password);
                    }
                    // Any nonzero code ends the click here, including a second password error
                    // after the retry.
                    if (rc != 0)
                    {
                        new InfoDialog(this, "打不开这个文件", RenderExport.OpenFailText(rc) + "\n" + filePath).ShowDialog();
                        return;
                    }
                    // Blank text selects all pages.
                    string err;
                    // A non-null err means the range text was rejected. The page list is built
                    // before the using block disposes the document.
                    pages = RenderExport.ParsePageSpec(specBox.Text, pdf.PageCount, out err);
                    if (err != null) { new InfoDialog(this, "页码范围不对", err).ShowDialog(); return; }
                }
                // 输出目录：有自定义就用它，没有就放在源文件旁边
                string outDir = outDirPicked ?? Path.GetDirectoryName(filePath);
                // The request copies the current settings, so changing the format or dpi while a
                // job runs affects only the next export.
                var req = new ExportRequest
                {
                    SourcePath = filePath,
                    Password = password,
                    OutDir = outDir,
                    BaseName = Path.GetFileNameWithoutExtension(filePath),
                    Dpi = dpi,
                    Jpeg = jpeg
                };

                // The UI is put into its busy state before the thread starts, so a quick second
                // click already sees busy = true.
                busy = true; start.IsEnabled = false;
                outBtn.Visibility = Visibility.Collapsed;
                start.Content = longImage ? "生成中…" : "转换中…";
                fill.Width = 0; // 开始时归零
                bar.Visibility = Visibility.Visible;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在准备…";

                var th = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Progress arrives on the worker thread and is posted to the UI thread.
                        Action<int, int> prog = (done, total) => Dispatcher.BeginInvoke((Action)(() =>
                        {
                            status.Text = "正在导出 " + done + " / " + total + " 页…";
                            // The width is scaled by the share of pages done. With a 300 px track
                            // and 3 of 12 pages, the fill is 300 * 3 / 12 = 75 px. The check skips
                            // updates before the track has a size.
                            if (track.ActualWidth > 0) fill.Width = track.ActualWidth * done / total;
                        }));
                        // longImage decides which RenderExport call runs, and prog reports
                        // progress for either one.
                        var r = longImage ? RenderExport.ExportLongImage(req, pages, prog)
                                          : RenderExport.ExportImages(req, pages, prog);
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // Quota is consumed only after a successful export, on the UI thread.
                            License.Consume();
                            RefreshQuotaLine();
                            // Remembered so that "打开输出文件夹" opens this export's folder rather than
                            // the source folder.
                            lastOutDir = outDir;
                            busy = false; start.IsEnabled = true; start.Content = longImage ? "开始生成长图" : "开始转换";
                            // Filled to the full track width on success, whatever the last
                            // progress update was.
                            fill.Width = track.ActualWidth;
                            // In long-image mode the count is r.Chunks, the number of long images
                            // written; in per-page mode it is the number of files in r.Files.
                            string msg = longImage
                                ? (r.Chunks > 1 ? "已导出 " + r.Chunks + " 张长图（文档较长，自动分张）" : "已导出 1 张长图")
                                : "已导出 " + r.Files.Count + " 张图片";
                            status.Foreground = Palette.BrushGreen;
                            // Only the folder's own name is shown, and the full path goes into the
                            // tooltip.
                            status.Text = msg + " → " + Path.GetFileName(outDir);
                            status.ToolTip = outDir;  // 悬停看完整路径
                            outBtn.Visibility = Visibility.Visible;
                            SetStatus(msg, 9000);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // On failure no quota is consumed. The progress bar stays visible at its
                        // last width and the error text goes to the window status line.
                        string failMsg = ex.Message;
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            busy = false; start.IsEnabled = true; start.Content = longImage ? "开始生成长图" : "开始转换";
                            status.Foreground = Palette.BrushError;
                            status.Text = "转换失败";
                            SetStatus("转换失败：" + failMsg, 15000, Palette.BrushError);
                        }));
                    }
                });
                // A background thread does not keep the process alive if the window closes during
                // an export.
                th.IsBackground = true;
                th.Start();
            };
            return host;
        }

    }
}
