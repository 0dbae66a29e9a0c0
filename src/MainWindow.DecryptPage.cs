/*
 * Builds the decrypt page as a WPF card: a header, a form grid with a clickable file row and a
 * password box, a hint, a hidden progress bar, and a bottom row with the output location box and
 * the start button. The controls are only created and laid out here. A new DecryptTool instance
 * receives references to them in its fields, and their click and mouse-down events go to its
 * methods. The status text shares one TextBlock with the output location text. The static helpers
 * choose default output file and folder paths beside the source, adding an HHmmss suffix when the
 * plain name is already taken.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds "&lt;name&gt;_水印.pdf" in the source file's folder; the extension is always .pdf,
        /// whatever the source had. For example, C:\a\report.pdf gives C:\a\report_水印.pdf, and if
        /// that exists at 14:05:09 the result is C:\a\report_水印_140509.pdf. The timestamped name is
        /// returned without a second existence check.
        /// </summary>
        private static string DefaultWatermarkPath(string src)
        {
            string dir = Path.GetDirectoryName(src);
            string baseName = Path.GetFileNameWithoutExtension(src) + "_水印";
            string ext = ".pdf";
            string candidate = Path.Combine(dir, baseName + ext);
            if (File.Exists(candidate))
            {
                candidate = Path.Combine(dir, baseName + "_" + DateTime.Now.ToString("HHmmss") + ext);
            }
            return candidate;
        }

        // 默认输出文件夹：已存在且里面有 PDF 时加时间后缀，避免覆盖
        private static string DefaultWatermarkDir(string sourceDir)
        {
            // Only *.pdf files count, so a _水印结果 folder holding just other files is reused as is.
            // For source D:\docs with D:\docs\_水印结果\x.pdf present at 09:30:00, the result is
            // D:\docs\_水印结果_093000. The folder is only named here, not created.
            string baseName = "_水印结果";
            string dir = Path.Combine(sourceDir, baseName);
            if (Directory.Exists(dir))
            {
                string[] existing = Directory.GetFiles(dir, "*.pdf");
                if (existing.Length > 0)
                    dir = Path.Combine(sourceDir, baseName + "_" + DateTime.Now.ToString("HHmmss"));
            }
            return dir;
        }

        // 一级页面「解密」：选文件 → 输密码 → 保存解密后的副本。
        // 内容块宽度 620，上下各留白 18。
        private UIElement BuildDecryptPage(string glyph, string title, string desc)
        {
            // Each call makes its own DecryptTool, and the page's behaviour lives in that object.
            // batchFiles starts as an empty list rather than null.
            var tool = new DecryptTool();
            tool.owner = this;
            tool.batchFiles = new List<string>();

            // 内容块：垂直方向恒定留白 18
            Border card = new Border
            {
                Width = 620,
                Background = Palette.BrushCard,
                BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(26, 20, 26, 20),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 18, 0, 18),
            };
            // The card's single child; sections are stacked into it from top to bottom in the
            // order they are added.
            StackPanel panel = new StackPanel();
            card.Child = panel;

            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            // Title and description sit side by side, and the description is bottom-aligned with a
            // 2 px bottom margin so the smaller text rests low beside the 16 px title.
            StackPanel hText = new StackPanel { Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Orientation = Orientation.Horizontal };
            TextBlock hTitle = new TextBlock
            {
                Text = title, FontSize = 16,
                FontFamily = Palette.FontMedium, Foreground = Palette.BrushFgStrong,
            };
            hText.Children.Add(hTitle);
            TextBlock hDesc = new TextBlock
            {
                Text = desc, FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgMuted,
                Margin = new Thickness(16, 0, 0, 2),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            hText.Children.Add(hDesc);
            header.Children.Add(hText);
            panel.Children.Add(header);

            panel.Children.Add(VSpace(24));

            // Column 0 (76 wide) holds the form labels, and inputs span columns 1 and 2 so they
            // take the star width plus whatever the Auto column needs.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 3; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(FormLabel("文件", 0));

            // The whole bordered row is the file picker's hit area: its MouseLeftButtonDown goes
            // to the tool further down, so clicking anywhere in it starts file selection.
            Border fileRow = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6),
                Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 14),
                ToolTip = "选择要处理的 PDF 文件",
            };
            Grid.SetRow(fileRow, 0);
            Grid.SetColumn(fileRow, 1);
            Grid.SetColumnSpan(fileRow, 2);
            grid.Children.Add(fileRow);

            StackPanel fileRowContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                IsHitTestVisible = true,
            };

            // Splits the file row into a star column for the plus icon and file text, then Auto
            // columns for the divider and the folder link. Both are created collapsed and switched
            // to visible further down.
            Grid rowInner = new Grid();
            rowInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 分割线
            rowInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 右路
            rowInner.Children.Add(fileRowContent);

            // A 1 px vertical line, 20 high, that separates the file text from the folder link.
            Border folderDivider = new Border
            {
                Width = 1, Height = 20, Background = Palette.BrushBorder,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Visibility = Visibility.Collapsed,
            };
            Grid.SetColumn(folderDivider, 1);
            rowInner.Children.Add(folderDivider);

            TextBlock folderLink = new TextBlock
            {
                Text = "点这里选择文件夹",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushOrangeText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed,
                ToolTip = "选一个文件夹，里面的 PDF 一起处理",
            };
            Grid.SetColumn(folderLink, 2);
            rowInner.Children.Add(folderLink);

            fileRow.Child = rowInner;

            Border filePlus = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                Background = Palette.BrushOrange,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            TextBlock plusChar = new TextBlock
            {
                Text = "+", FontSize = 13, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            filePlus.Child = plusChar;
            fileRowContent.Children.Add(filePlus);
            // Starts as a faint prompt; the tool holds a reference to this TextBlock through its
            // fileText field.
            TextBlock fileText = new TextBlock
            {
                FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgFaint,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "点这里选择文件",
            };
            fileRowContent.Children.Add(fileText);

            // pickFileB and pickDirB stay collapsed and are added to the grid without a row or
            // column, so they sit in cell 0,0 and take no space. Their Click handlers are still
            // wired below and the buttons are passed to the tool.
            Button pickFileB = SegButton("选 PDF", false);
            pickFileB.Visibility = Visibility.Collapsed;   // 不常驻显示
            // folderLink lies inside fileRow, and MouseLeftButtonDown is a bubbling routed event,
            // so a click on the link also reaches this handler unless PickDirMouseDown marks the
            // event handled.
            fileRow.MouseLeftButtonDown += tool.PickFileMouseDown;
            Button pickDirB = SegButton("选文件夹", false);
            pickDirB.Height = 34;
            pickDirB.Width = 88;
            pickDirB.Margin = new Thickness(0, 0, 0, 14);
            pickDirB.HorizontalAlignment = HorizontalAlignment.Right;
            pickDirB.Visibility = Visibility.Collapsed;
            folderLink.Visibility = Visibility.Visible;
            folderDivider.Visibility = Visibility.Visible;
            // folderLink has a transparent background so the whole text box, including the gaps
            // between glyphs, takes the click rather than only the drawn strokes.
            folderLink.MouseLeftButtonDown += tool.PickDirMouseDown;
            grid.Children.Add(pickFileB);
            grid.Children.Add(pickDirB);

            grid.Children.Add(FormLabel("密码", 1));
            StackPanel pwRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
            };
            Grid.SetRow(pwRow, 1); Grid.SetColumn(pwRow, 1); Grid.SetColumnSpan(pwRow, 2);
            grid.Children.Add(pwRow);

            // 密码输入框
            PasswordBox pwBox = new PasswordBox
            {
                Width = 220, Height = 30,
                FontFamily = Palette.FontMedium, FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                MaxLength = 64,
                Margin = new Thickness(0, 0, 10, 0),
                ToolTip = "有打开密码就填，没有就留空",
            };
            StyleInput(pwBox);
            pwRow.Children.Add(pwBox);
            // 密码框右侧挨着放一个灰字「没有密码就留空」→ 塞进 pwRow 同行，不再单独占一行
            TextBlock pwHintInline = new TextBlock
            {
                Text = "没有密码就留空",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center,
            };
            pwRow.Children.Add(pwHintInline);

            // 输出命中层 = 输出位置提示文案 + 同行右侧的「点击更改」提示文字；整个框都能点
            Grid outRowCtnGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
            };

            // This TextBlock is also assigned to status below, so any status message shown there
            // replaces the output location text in the same spot, trimmed with an ellipsis when
            // too long.
            TextBlock outText = new TextBlock
            {
                FontFamily = Palette.FontMedium,
                FontSize = 13, Foreground = Palette.BrushFgMuted,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "与源文件同目录",
                ToolTip = "默认输出到源文件所在文件夹",
            };
            outRowCtnGrid.Children.Add(outText);

            TextBlock outHintRight = new TextBlock
            {
                Text = "点击更改",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(outHintRight, 1);
            outRowCtnGrid.Children.Add(outHintRight);

            // The bordered box is created here but placed later in saveRow; its
            // MouseLeftButtonDown is wired to the tool's OutMouseDown.
            Border changeOutBorder = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(6),
                Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0),
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            changeOutBorder.Child = outRowCtnGrid;
            changeOutBorder.ToolTip = "点这里更换保存位置";

            // 更改输出：附在路径输入框右侧的轻量按钮样式（无框无阴影）
            Button changeOut = new Button
            {
                Content = "更改",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushOrangeText, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Template = FlatButtonTemplate(6), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "更换输出位置",
                Margin = new Thickness(0), Padding = new Thickness(0),
                Visibility = Visibility.Collapsed,   // 不显示，入口是整块输出框
            };
            // The bordered output box is the real entry for changing the save location.
            changeOutBorder.MouseLeftButtonDown += tool.OutMouseDown;
            panel.Children.Add(grid);

            // Wraps within the card's 568 px content width (620 minus 26 padding on each side,
            // minus the 1 px border on each side).
            TextBlock decHint = new TextBlock
            {
                Text = "解密后：打开不再要密码，编辑/复制限制一并解除。原文件保持不动。",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            panel.Children.Add(decHint);

            // Track and fill share the grid's single cell, so fill draws over the track from the
            // left edge. At Width 0 none of it shows, and the whole bar stays collapsed until
            // something makes it visible.
            Grid bar = new Grid { Height = 6, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            Border track = new Border { Background = Palette.BrushBorder, CornerRadius = new CornerRadius(3) };
            bar.Children.Add(track);
            Border fill = new Border { Background = Palette.BrushOrange, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            bar.Children.Add(fill);
            panel.Children.Add(bar);

            // 状态文字也放进输出行那排，不另起一行，超长省略号
            TextBlock status = outText;

            panel.Children.Add(HDivider(16, 12));

            // Column 1 is Auto, so the collapsed outBtn takes no space. saveRow in column 0 then gets
            // all the width left beside the 132-wide start button.
            Grid outRow = new Grid();
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.Children.Add(outRow);

            // Three columns: the fixed 保存到 label (68 wide plus an 8 margin), the star column that
            // the output box stretches across, and an Auto column for the collapsed 更改 button.
            Grid saveRow = new Grid();
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            saveRow.VerticalAlignment = VerticalAlignment.Center;
            saveRow.Margin = new Thickness(0, 0, 12, 0);

            TextBlock outLabel = new TextBlock
            {
                Text = "保存到",
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 68, Margin = new Thickness(0, 0, 8, 0),
            };
            saveRow.Children.Add(outLabel);
            // changeOutBorder was built earlier but is only placed here, in the star column of
            // saveRow, so it stretches between the fixed 保存到 label and the Auto column.
            Grid.SetColumn(changeOutBorder, 1);
            saveRow.Children.Add(changeOutBorder);
            Grid.SetColumn(changeOut, 2);
            saveRow.Children.Add(changeOut);
            Grid.SetColumn(saveRow, 0);
            outRow.Children.Add(saveRow);

            // Alignment and margin are set twice on this button; the right alignment and 12 px
            // right margin assigned last are the values that apply.
            Button outBtn = SegButton("打开输出文件夹", false);
            outBtn.Margin = new Thickness(0);
            outBtn.HorizontalAlignment = HorizontalAlignment.Left;
            outBtn.VerticalAlignment = VerticalAlignment.Center;
            outBtn.Visibility = Visibility.Collapsed;   // 不常驻显示
            Grid.SetColumn(outBtn, 1);
            outBtn.HorizontalAlignment = HorizontalAlignment.Right;
            outBtn.Margin = new Thickness(0, 0, 12, 0);
            outRow.Children.Add(outBtn);

            // Sits in outRow's last Auto column at a fixed 132×36, so it keeps its size while
            // saveRow absorbs the remaining width.
            Button start = new Button
            {
                Content = "开始解密", FontSize = 14, FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite, Background = Palette.BrushOrange,
                BorderThickness = new Thickness(0),
                Width = 132, Height = 36, Template = FlatButtonTemplate(8),
                Cursor = Cursors.Hand,
            };
            Grid.SetColumn(start, 2);
            outRow.Children.Add(start);

            // The tool fields are filled after the first mouse handlers are attached but before
            // the card is returned. No event can fire before the page is shown, so each handler
            // sees the fields set.
            tool.filePlus = filePlus;
            tool.fileText = fileText;
            tool.pickFileB = pickFileB;
            tool.pickDirB = pickDirB;
            tool.pwBox = pwBox;
            tool.outText = outText;
            tool.changeOut = changeOut;
            tool.bar = bar;
            tool.track = track;
            tool.fill = fill;
            tool.status = status;
            tool.outBtn = outBtn;
            tool.start = start;
            // refreshOut, syncOut and afterPick are delegate fields pointed at the tool's own
            // methods, so other tool code calls them through these fields.
            tool.refreshOut = tool.RefreshOut;
            tool.syncOut = tool.SyncOut;
            changeOut.Click    += tool.ChangeOutClick;
            tool.afterPick = tool.AfterPick;
            pickFileB.Click   += tool.PickFileClick;
            pickDirB.Click     += tool.PickDirClick;
            outBtn.Click      += tool.OpenFolderClick;
            start.Click       += tool.StartClick;

            // Only the card is returned; the tool stays reachable through the event subscriptions
            // on its controls, so no separate reference is kept here.
            return card;
        }
        /// <summary>
        /// Same scheme as the watermark path with the suffix _已解密. For example, C:\a\contract.pdf
        /// gives C:\a\contract_已解密.pdf, or C:\a\contract_已解密_140509.pdf if that file already exists
        /// at 14:05:09.
        /// </summary>
        private static string DefaultDecryptPath(string src)
        {
            string dir = Path.GetDirectoryName(src);
            string baseName = Path.GetFileNameWithoutExtension(src) + "_已解密";
            string candidate = Path.Combine(dir, baseName + ".pdf");
            if (File.Exists(candidate))
            {
                candidate = Path.Combine(dir, baseName + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
            }
            return candidate;
        }

        /// <summary>
        /// Returns sourceDir\_解密结果 when that folder is missing or holds no *.pdf files. Otherwise
        /// it appends the current HHmmss, e.g. D:\docs\_解密结果_093000. The directory is not created
        /// here.
        /// </summary>
        private static string DefaultDecryptDir(string sourceDir)
        {
            string baseName = "_解密结果";
            string dir = Path.Combine(sourceDir, baseName);
            if (Directory.Exists(dir))
            {
                string[] existing = Directory.GetFiles(dir, "*.pdf");
                if (existing.Length > 0)
                    dir = Path.Combine(sourceDir, baseName + "_" + DateTime.Now.ToString("HHmmss"));
            }
            return dir;
        }
    }
}
