/*
 * Builds the PDF encryption page in code, and provides helpers that pick default output paths and
 * shorten error messages. BuildEncryptPage creates one EncryptPage state object and stores every
 * interactive control on it. It lays the controls out in a fixed-width card, then hooks their
 * events and delegate fields to that object's methods, so later page behaviour runs through
 * EncryptPage. The static path helpers place a sibling file or a subfolder next to the source and
 * add an HHmmss suffix when the plain name is already taken. ShortMsg squeezes an error text into
 * one status-line-sized string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Derives a PDF path beside src with the same base name. For example, D:\docs\report.docx
        /// gives D:\docs\report.pdf, or D:\docs\report_143005.pdf if that file exists at 14:30:05.
        /// src needs a directory part: for a root such as C:\, GetDirectoryName returns null and
        /// Path.Combine then throws.
        /// </summary>
        static string DefaultOfficePath(string src)
        {
            string dir = Path.GetDirectoryName(src);
            string bn = Path.GetFileNameWithoutExtension(src);

            // 导出 PDF 的默认路径，同名已存在则补时间戳。
            string pdf = Path.Combine(dir, bn + ".pdf");
            // The suffix is the local time of day as HHmmss and carries no date.
            if (File.Exists(pdf)) pdf = Path.Combine(dir, bn + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");

            return pdf;
        }

        /// <summary>
        /// Returns the _转PDF结果 subfolder of sourceDir as the batch output folder; the folder is
        /// only named here, not created.
        /// </summary>
        static string DefaultOfficeDir(string sourceDir)
        {
            const string defSub = "_转PDF结果";
            // Only .pdf files directly inside count toward "non-empty", because GetFiles searches
            // the top level only. A folder holding just other files, or PDFs only in subfolders,
            // is reused as is. Otherwise, at 09:30:12 the result would be
            // sourceDir\_转PDF结果_093012.
            string def = Path.Combine(sourceDir, defSub);
            // 默认目标夹已存在且非空 → 追加时间戳避免混入旧结果
            if (Directory.Exists(def) && Directory.GetFiles(def, "*.pdf").Length > 0)
                def = Path.Combine(sourceDir, defSub + "_" + DateTime.Now.ToString("HHmmss"));

            return def;
        }

        // 截断过长的错误信息，避免状态行被撑开
        static string ShortMsg(string s)
        {
            // Null and empty both map to the fixed text 未知错误, so callers can pass an exception
            // message straight in.
            if (string.IsNullOrEmpty(s)) return "未知错误";
            // Line breaks become spaces so the message fits one status line. A CRLF pair becomes
            // two spaces, which are not collapsed; only the ends are trimmed.
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            // A 300-character message becomes its first 120 characters plus an ellipsis, 121 in
            // all. Messages of 120 characters or fewer pass through unchanged.
            return s.Length <= 120 ? s : s.Substring(0, 120) + "…";
        }

        // PDF 加密页：卡片 + 标题/描述 + 文件/文件夹选择 + 两次密码 + 权限 + 密码提示 + 说明 +
        // 进度条 + 底部操作条（保存位置 / 打开输出文件夹 / 开始加密）。
        private UIElement BuildEncryptPage(string glyph, string title, string desc)
        {
            // Each call creates a new EncryptPage. Every field below is set on that instance, so
            // building the page twice gives two independent states.
            var st = new EncryptPage();
            // owner gives the state object a reference back to this window.
            st.owner = this;
            // Start from the no-selection state: no file or folder, an empty batch list,
            // single-file mode, not busy, no output path or folder, and lastOpenDir and outPicked
            // cleared.
            st.filePath = null;
            st.folderPath = null;
            st.batchFiles = new List<string>();
            st.isBatch = false;
            st.busy = false;
            st.outPath = null;
            st.outDir = null;
            st.lastOpenDir = null;
            st.outPicked = false;
            // This default sets the initial highlight of pmOpen and pmLock and the permHint text
            // further down, so changing it here changes all three consistently.
            st.allowPrintCopy = true;

            // A 620-wide card centred at the top. Every other element on the page is a descendant
            // of it, and it is the only element returned.
            var card = new Border();
            card.Width = 620;
            card.Background = Palette.BrushCard;
            card.BorderBrush = Palette.BrushBorder;
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(12);
            card.Padding = new Thickness(26, 20, 26, 20);
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.VerticalAlignment = VerticalAlignment.Top;
            card.Margin = new Thickness(0, 18, 0, 18);

            var root = new StackPanel();
            card.Child = root;

            // 标题行
            var header = new StackPanel();
            header.Orientation = Orientation.Horizontal;
            var titles = new StackPanel();
            titles.Margin = new Thickness(0);
            titles.VerticalAlignment = VerticalAlignment.Center;
            titles.Orientation = Orientation.Horizontal;
            var titleT = new TextBlock();
            titleT.Text = title;
            titleT.FontSize = 16;
            titleT.FontFamily = Palette.FontMedium;
            titleT.Foreground = Palette.BrushFgStrong;
            titles.Children.Add(titleT);
            var descT = new TextBlock();
            descT.Text = desc;
            descT.FontFamily = Palette.FontMedium;
            descT.FontSize = 13;
            descT.Foreground = Palette.BrushFgMuted;
            // The 16 left margin separates the description from the title. Bottom alignment with a
            // 2 bottom margin keeps the 13pt text near the lower edge of the 16pt title instead of
            // centring it.
            descT.Margin = new Thickness(16, 0, 0, 2);
            descT.VerticalAlignment = VerticalAlignment.Bottom;
            titles.Children.Add(descT);
            header.Children.Add(titles);
            root.Children.Add(header);
            root.Children.Add(VSpace(24));

            // 表单
            var form = new Grid();
            // Three columns: 76 wide for labels, a star column, and an auto column. Each field
            // sets ColumnSpan 2, so it takes both right-hand columns.
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Six auto-height rows. The number given to each FormLabel below matches the Grid.Row
            // of that field's content, and the order children are added does not affect where they
            // appear.
            for (int i = 0; i < 6; i++)
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 文件
            form.Children.Add(FormLabel("文件", 0));
            // The whole bordered box is the click target for picking a single file.
            var fileBox = new Border();
            fileBox.Height = 34;
            fileBox.CornerRadius = new CornerRadius(6);
            fileBox.Background = Palette.BrushWhite;
            fileBox.BorderBrush = Palette.BrushBorder;
            fileBox.BorderThickness = new Thickness(1);
            fileBox.Cursor = Cursors.Hand;
            // The 14 bottom margin is the gap to the password row.
            fileBox.Margin = new Thickness(0, 0, 0, 14);
            fileBox.ToolTip = "选择要处理的 PDF 文件";
            Grid.SetRow(fileBox, 0);
            Grid.SetColumn(fileBox, 1);
            Grid.SetColumnSpan(fileBox, 2);
            form.Children.Add(fileBox);

            var fileRow = new StackPanel();
            fileRow.Orientation = Orientation.Horizontal;
            fileRow.VerticalAlignment = VerticalAlignment.Center;
            fileRow.Margin = new Thickness(12, 0, 12, 0);
            fileRow.IsHitTestVisible = true;

            // The file row gets a star column and the separator and folder link get auto columns.
            // A long file name is trimmed while the link stays pinned at the right edge.
            var fileGrid = new Grid();
            fileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileGrid.Children.Add(fileRow);

            var sep = new Border();
            sep.Width = 1;
            sep.Height = 20;
            sep.Background = Palette.BrushBorder;
            sep.VerticalAlignment = VerticalAlignment.Center;
            sep.Margin = new Thickness(0, 0, 12, 0);
            // Starts collapsed and is made visible further down together with dirLink.
            sep.Visibility = Visibility.Collapsed;
            Grid.SetColumn(sep, 1);
            fileGrid.Children.Add(sep);

            var dirLink = new TextBlock();
            dirLink.Text = "点这里选择文件夹";
            dirLink.FontFamily = Palette.FontMedium;
            dirLink.FontSize = 13;
            dirLink.Foreground = Palette.BrushOrangeText;
            dirLink.VerticalAlignment = VerticalAlignment.Center;
            dirLink.Margin = new Thickness(0, 0, 12, 0);
            dirLink.Cursor = Cursors.Hand;
            // A non-null transparent background makes WPF hit-test the whole TextBlock rectangle,
            // not just its glyphs, so clicks between letters still reach PickDirMouseDown.
            dirLink.Background = Brushes.Transparent;
            dirLink.Visibility = Visibility.Collapsed;
            dirLink.ToolTip = "选一个文件夹，里面的 PDF 一起处理";
            Grid.SetColumn(dirLink, 2);
            fileGrid.Children.Add(dirLink);
            fileBox.Child = fileGrid;

            // Kept on st so EncryptPage code can reach it after building. A CornerRadius of half
            // the 16 size draws it as a circle.
            st.filePlus = new Border();
            st.filePlus.Width = 16;
            st.filePlus.Height = 16;
            st.filePlus.CornerRadius = new CornerRadius(8);
            st.filePlus.Background = Palette.BrushOrange;
            st.filePlus.VerticalAlignment = VerticalAlignment.Center;
            st.filePlus.Margin = new Thickness(0, 0, 8, 0);
            var plus = new TextBlock();
            plus.Text = "+";
            plus.FontSize = 13;
            plus.FontFamily = Palette.FontMedium;
            plus.Foreground = Palette.BrushWhite;
            plus.HorizontalAlignment = HorizontalAlignment.Center;
            plus.VerticalAlignment = VerticalAlignment.Center;
            st.filePlus.Child = plus;
            fileRow.Children.Add(st.filePlus);

            st.fileText = new TextBlock();
            st.fileText.FontFamily = Palette.FontMedium;
            st.fileText.FontSize = 13;
            st.fileText.Foreground = Palette.BrushFgFaint;
            // Long paths are cut with an ellipsis instead of wrapping, keeping the 34-high box on
            // one line.
            st.fileText.TextTrimming = TextTrimming.CharacterEllipsis;
            st.fileText.VerticalAlignment = VerticalAlignment.Center;
            st.fileText.Text = "点这里选择文件";
            fileRow.Children.Add(st.fileText);

            // Created collapsed and added without a row or column, so it sits hidden in cell 0,0.
            // The visible way to pick a file is clicking fileBox.
            st.pickFileB = SegButton("选 PDF", false);
            st.pickFileB.Visibility = Visibility.Collapsed;
            form.Children.Add(st.pickFileB);
            // MouseLeftButtonDown bubbles. A click on dirLink inside this box also reaches
            // FileBoxMouseDown after PickDirMouseDown, unless that handler marks the event
            // handled.
            fileBox.MouseLeftButtonDown += st.FileBoxMouseDown;

            // Like pickFileB, this button is stored and wired but stays collapsed.
            st.pickDirB = SegButton("选文件夹", false);
            st.pickDirB.Height = 34;
            st.pickDirB.Width = 88;
            st.pickDirB.Margin = new Thickness(0, 0, 0, 14);
            st.pickDirB.HorizontalAlignment = HorizontalAlignment.Right;
            st.pickDirB.Visibility = Visibility.Collapsed;
            // This overrides the collapsed state set when the link and separator were created. The
            // in-box link is the folder picker that is shown, while pickDirB stays hidden.
            dirLink.Visibility = Visibility.Visible;
            sep.Visibility = Visibility.Visible;
            dirLink.MouseLeftButtonDown += st.PickDirMouseDown;
            form.Children.Add(st.pickDirB);

            // 密码
            form.Children.Add(FormLabel("密码", 1));
            var pwRow = new StackPanel();
            pwRow.Orientation = Orientation.Horizontal;
            pwRow.VerticalAlignment = VerticalAlignment.Center;
            pwRow.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetRow(pwRow, 1);
            Grid.SetColumn(pwRow, 1);
            Grid.SetColumnSpan(pwRow, 2);
            form.Children.Add(pwRow);

            st.pwBox = new PasswordBox();
            st.pwBox.Width = 220;
            st.pwBox.Height = 30;
            st.pwBox.FontFamily = Palette.FontMedium;
            st.pwBox.FontSize = 13;
            st.pwBox.VerticalContentAlignment = VerticalAlignment.Center;
            // The 64-character limit matches pwBox2, so a password that fits in one box fits in
            // the other.
            st.pwBox.MaxLength = 64;
            st.pwBox.Margin = new Thickness(0, 0, 10, 0);
            st.pwBox.ToolTip = "打开这份 PDF 要输入的密码";
            StyleInput(st.pwBox);
            pwRow.Children.Add(st.pwBox);

            // This is a fixed label only; nothing in this method chooses or passes an algorithm.
            var algo = new TextBlock();
            algo.Text = "AES-256 加密";
            algo.FontFamily = Palette.FontMedium;
            algo.FontSize = 13;
            algo.Foreground = Palette.BrushFgFaint;
            algo.VerticalAlignment = VerticalAlignment.Center;
            pwRow.Children.Add(algo);

            // 再输一遍
            form.Children.Add(FormLabel("再输一遍", 2));
            st.pwBox2 = new PasswordBox();
            st.pwBox2.Width = 220;
            st.pwBox2.Height = 30;
            st.pwBox2.HorizontalAlignment = HorizontalAlignment.Left;
            st.pwBox2.FontFamily = Palette.FontMedium;
            st.pwBox2.FontSize = 13;
            st.pwBox2.VerticalContentAlignment = VerticalAlignment.Center;
            st.pwBox2.MaxLength = 64;
            st.pwBox2.Margin = new Thickness(0, 0, 0, 12);
            st.pwBox2.ToolTip = "再输一次一样的密码，防止打错字把文件锁死";
            StyleInput(st.pwBox2);
            // The confirmation box sits alone in row 2 and spans both right columns like the other
            // fields.
            Grid.SetRow(st.pwBox2, 2);
            Grid.SetColumn(st.pwBox2, 1);
            Grid.SetColumnSpan(st.pwBox2, 2);
            form.Children.Add(st.pwBox2);

            // 权限
            form.Children.Add(FormLabel("权限", 4));
            // The permission row goes in grid row 4 even though it is built before the hint row,
            // which fills row 3 later.
            var permRow = new StackPanel();
            permRow.Orientation = Orientation.Horizontal;
            permRow.VerticalAlignment = VerticalAlignment.Center;
            permRow.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetRow(permRow, 4);
            Grid.SetColumn(permRow, 1);
            Grid.SetColumnSpan(permRow, 2);
            form.Children.Add(permRow);

            // The two buttons get opposite values of allowPrintCopy as their second argument, so
            // with the default true only pmOpen starts marked.
            st.pmOpen = SegButton("允许打印复制", st.allowPrintCopy);
            st.pmOpen.Width = 112;
            st.pmOpen.Margin = new Thickness(0, 0, 8, 0);
            st.pmLock = SegButton("仅可查看", !st.allowPrintCopy);
            st.pmLock.Width = 88;
            st.pmLock.Margin = new Thickness(0, 0, 8, 0);
            permRow.Children.Add(st.pmOpen);
            permRow.Children.Add(st.pmLock);

            st.permHint = new TextBlock();
            // The initial hint follows allowPrintCopy: true shows 编辑一律禁止, and false shows the
            // image-conversion warning. PaintPerm is only assigned at the end and is not called
            // here.
            st.permHint.Text = st.allowPrintCopy ? "编辑一律禁止" : "文字转图片，不可复制/搜索";
            st.permHint.FontFamily = Palette.FontMedium;
            st.permHint.FontSize = 13;
            st.permHint.Foreground = Palette.BrushFgFaint;
            st.permHint.VerticalAlignment = VerticalAlignment.Center;
            permRow.Children.Add(st.permHint);

            // 保存位置
            st.outText = new TextBlock();
            st.outText.FontFamily = Palette.FontMedium;
            st.outText.FontSize = 13;
            st.outText.Foreground = Palette.BrushFgMuted;
            st.outText.TextTrimming = TextTrimming.CharacterEllipsis;
            st.outText.VerticalAlignment = VerticalAlignment.Center;
            // The text before any output is chosen. The same TextBlock also serves as st.status
            // further down.
            st.outText.Text = "与源文件同目录";
            st.outText.ToolTip = "默认输出到源文件所在文件夹";

            var outBox = new Border();
            outBox.Height = 34;
            outBox.CornerRadius = new CornerRadius(6);
            outBox.Background = Palette.BrushWhite;
            outBox.BorderBrush = Palette.BrushBorder;
            outBox.BorderThickness = new Thickness(1);
            // This is inner padding, so outText and changeHint keep 12 clear of the rounded
            // border.
            outBox.Padding = new Thickness(12, 0, 12, 0);
            outBox.Cursor = Cursors.Hand;
            outBox.HorizontalAlignment = HorizontalAlignment.Stretch;

            // A star column holds the path and an auto column holds 点击更改, so the hint stays
            // visible while the path is trimmed.
            var outGrid = new Grid();
            outGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outGrid.Children.Add(st.outText);

            var changeHint = new TextBlock();
            changeHint.Text = "点击更改";
            changeHint.FontFamily = Palette.FontMedium;
            changeHint.FontSize = 13;
            changeHint.Foreground = Palette.BrushFgFaint;
            changeHint.VerticalAlignment = VerticalAlignment.Center;
            changeHint.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(changeHint, 1);
            outGrid.Children.Add(changeHint);
            outBox.Child = outGrid;
            outBox.ToolTip = "点这里更换保存位置";

            // A second control for changing the output location besides outBox. It starts
            // collapsed, so outBox is the one the user sees.
            st.changeOut = new Button();
            st.changeOut.Content = "更改";
            st.changeOut.FontFamily = Palette.FontMedium;
            st.changeOut.FontSize = 13;
            st.changeOut.Foreground = Palette.BrushOrangeText;
            st.changeOut.Background = Brushes.Transparent;
            st.changeOut.BorderThickness = new Thickness(0);
            st.changeOut.Margin = new Thickness(10, 0, 0, 0);
            st.changeOut.Padding = new Thickness(0);
            st.changeOut.Template = FlatButtonTemplate(6);
            st.changeOut.Cursor = Cursors.Hand;
            st.changeOut.VerticalAlignment = VerticalAlignment.Center;
            st.changeOut.ToolTip = "更换输出位置";
            // These values replace the margin and padding set a few lines up.
            st.changeOut.Margin = new Thickness(0);
            st.changeOut.Padding = new Thickness(0);
            st.changeOut.Visibility = Visibility.Collapsed;
            // Clicking anywhere in the save box goes to OutBoxMouseDown.
            outBox.MouseLeftButtonDown += st.OutBoxMouseDown;

            // 密码提示
            form.Children.Add(FormLabel("密码提示", 3));
            // The hint row fills grid row 3, between the confirmation box and the permission row.
            var hintRow = new StackPanel();
            hintRow.Orientation = Orientation.Horizontal;
            hintRow.VerticalAlignment = VerticalAlignment.Center;
            hintRow.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetRow(hintRow, 3);
            Grid.SetColumn(hintRow, 1);
            Grid.SetColumnSpan(hintRow, 2);
            form.Children.Add(hintRow);

            st.hintBox = new TextBox();
            st.hintBox.Width = 220;
            st.hintBox.Height = 30;
            st.hintBox.FontFamily = Palette.FontMedium;
            st.hintBox.FontSize = 13;
            st.hintBox.VerticalContentAlignment = VerticalAlignment.Center;
            // Limited to 60 characters; it is a plain TextBox, so the hint is not masked like the
            // passwords.
            st.hintBox.MaxLength = 60;
            st.hintBox.Margin = new Thickness(0, 0, 10, 0);
            st.hintBox.ToolTip = "可不填。填了会另存一份不含密码的说明文件，方便对方想起密码。";
            StyleInput(st.hintBox);
            hintRow.Children.Add(st.hintBox);

            var hintNote = new TextBlock();
            hintNote.Text = "可不填，另存说明文件";
            hintNote.FontFamily = Palette.FontMedium;
            hintNote.FontSize = 13;
            hintNote.Foreground = Palette.BrushFgFaint;
            hintNote.VerticalAlignment = VerticalAlignment.Center;
            hintRow.Children.Add(hintNote);
            // The form is added to root only after all its rows exist. outText and outBox were
            // built above but are placed in the bottom bar, not in the form.
            root.Children.Add(form);

            // 说明
            var note = new TextBlock();
            note.Text = "加密后打开要密码，密码只有你知道——丢了文件就打不开，务必记牢。\n「仅可查看」会把页面转成图片：文字不可复制、不可搜索，截屏和录屏防不住。\n转成图片不可逆：用「PDF解密」只能去掉密码，文字变不回来——原文件请留好。";
            note.FontFamily = Palette.FontMedium;
            note.FontSize = 13;
            note.Foreground = Palette.BrushFgFaint;
            note.Margin = new Thickness(0, 10, 0, 0);
            note.TextWrapping = TextWrapping.Wrap;
            // BlockLineHeight makes each of the three lines exactly 20 high, whatever the font
            // metrics report.
            note.LineHeight = 20;
            note.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            root.Children.Add(note);

            // 进度条
            st.bar = new Grid();
            st.bar.Height = 6;
            st.bar.Margin = new Thickness(0, 10, 0, 0);
            // Hidden until something sets it visible; nothing in this method does.
            st.bar.Visibility = Visibility.Collapsed;
            st.track = new Border();
            st.track.Background = Palette.BrushBorder;
            st.track.CornerRadius = new CornerRadius(3);
            st.bar.Children.Add(st.track);
            // Both borders share the bar's single cell, so fill draws over track. Left alignment
            // with Width 0 shows an empty bar until fill is widened.
            st.fill = new Border();
            st.fill.Background = Palette.BrushOrange;
            st.fill.CornerRadius = new CornerRadius(3);
            st.fill.HorizontalAlignment = HorizontalAlignment.Left;
            st.fill.Width = 0;
            st.bar.Children.Add(st.fill);
            root.Children.Add(st.bar);

            // status and outText are the same TextBlock. Text written through st.status replaces
            // the save-location text in the bottom bar, and the reverse is also true.
            st.status = st.outText;
            root.Children.Add(HDivider(16, 12));

            // 底部操作条
            var bottom = new Grid();
            // The save row takes the star column. The output-folder button and the start button
            // size to their content at the right.
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.Children.Add(bottom);

            // Label, stretching save box, and the collapsed changeOut button, in that order of
            // columns.
            var saveRow = new Grid();
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            saveRow.VerticalAlignment = VerticalAlignment.Center;
            saveRow.Margin = new Thickness(0, 0, 12, 0);

            var saveLabel = new TextBlock();
            saveLabel.Text = "保存到";
            saveLabel.FontFamily = Palette.FontMedium;
            saveLabel.FontSize = 13;
            saveLabel.Foreground = Palette.BrushFgMuted;
            saveLabel.VerticalAlignment = VerticalAlignment.Center;
            // A fixed label width keeps the save box starting at the same x position whatever the
            // label text.
            saveLabel.Width = 68;
            saveLabel.Margin = new Thickness(0, 0, 8, 0);
            saveRow.Children.Add(saveLabel);
            // Column 1 is the star column, so outBox absorbs all the width the bottom bar leaves
            // over.
            Grid.SetColumn(outBox, 1);
            saveRow.Children.Add(outBox);
            Grid.SetColumn(st.changeOut, 2);
            saveRow.Children.Add(st.changeOut);
            Grid.SetColumn(saveRow, 0);
            bottom.Children.Add(saveRow);

            // Starts collapsed; nothing in this method shows it.
            st.outBtn = SegButton("打开输出文件夹", false);
            st.outBtn.Margin = new Thickness(0);
            st.outBtn.HorizontalAlignment = HorizontalAlignment.Left;
            st.outBtn.VerticalAlignment = VerticalAlignment.Center;
            st.outBtn.Visibility = Visibility.Collapsed;
            Grid.SetColumn(st.outBtn, 1);
            // The later values for alignment and margin are the ones that take effect.
            st.outBtn.HorizontalAlignment = HorizontalAlignment.Right;
            st.outBtn.Margin = new Thickness(0, 0, 12, 0);
            bottom.Children.Add(st.outBtn);

            // The primary action button: fixed 132 by 36, orange, with the same flat template
            // style as changeOut.
            st.start = new Button();
            st.start.Content = "开始加密";
            st.start.FontSize = 14;
            st.start.FontFamily = Palette.FontMedium;
            st.start.Foreground = Palette.BrushWhite;
            st.start.Background = Palette.BrushOrange;
            st.start.BorderThickness = new Thickness(0);
            st.start.Width = 132;
            st.start.Height = 36;
            st.start.Template = FlatButtonTemplate(8);
            st.start.Cursor = Cursors.Hand;
            Grid.SetColumn(st.start, 2);
            bottom.Children.Add(st.start);

            // These delegate fields let other EncryptPage code call these routines through st.
            // They are assigned only after every control field above has been set.
            st.refreshOut = st.RefreshOut;
            st.syncOut = st.SyncOut;
            st.paintPerm = st.PaintPerm;
            // Event wiring is grouped here, after all controls exist. Only fileBox, dirLink and
            // outBox were hooked earlier, as they were created.
            st.pmOpen.Click += st.OpenPermClick;
            st.pmLock.Click += st.LockPermClick;
            st.changeOut.Click += st.ChangeOutClick;
            st.afterPick = st.AfterPick;
            st.pickFileB.Click += st.PickFileClick;
            st.pickDirB.Click += st.PickDirClick;
            st.outBtn.Click += st.OpenOutClick;
            st.start.Click += st.StartClick;
            // Only the card is returned. st stays reachable through the handlers and delegates
            // attached to the controls, which keep it alive as long as those controls exist.
            return card;
        }

        // 默认输出文件路径：跟在原文件同目录，文件名后缀换成 _已加密.pdf。若这个文件已经存在
        // （比如连续加密好几次），就在文件名后加一个时间戳，避免把上一次的产物覆盖掉。
        static string DefaultEncryptPath(string src)
        {
            string dir = Path.GetDirectoryName(src);
            string bn = Path.GetFileNameWithoutExtension(src) + "_已加密";
            string p = Path.Combine(dir, bn + ".pdf");
            // D:\docs\contract.pdf gives D:\docs\contract_已加密.pdf, or contract_已加密_174501.pdf if
            // that exists at 17:45:01. The output always ends in .pdf, whatever the source
            // extension.
            if (File.Exists(p)) p = Path.Combine(dir, bn + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
            return p;
        }

        // 默认输出文件夹路径：源文件夹下的「_加密结果」。同样，已存在就加时间戳。
        static string DefaultEncryptDir(string sourceDir)
        {
            const string sub = "_加密结果";
            string dir = Path.Combine(sourceDir, sub);
            // An existing folder alone does not trigger the suffix. It is added only when the
            // folder already holds at least one .pdf directly inside, giving for example
            // sourceDir\_加密结果_093012. An empty folder, or one with only other files, is reused.
            if (Directory.Exists(dir) && Directory.GetFiles(dir, "*.pdf").Length > 0)
                dir = Path.Combine(sourceDir, sub + "_" + DateTime.Now.ToString("HHmmss"));
            // The folder is only named here; nothing in this method creates it.
            return dir;
        }
    }
}
