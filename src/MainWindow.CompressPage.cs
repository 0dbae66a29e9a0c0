/*
 * Builds the compress page of the main window and turns a batch compression result into per-file
 * summary rows. BuildCompressPage gives a new CompressPanel the window as its owner and calls
 * Build. Build resets the panel's state fields and lays out a card: a file picker, a three-level
 * selector, a preview line, a detail box, a progress bar, and a bottom bar with the save location
 * and the start button. It then wires these controls to handlers kept on the panel.
 * FillCompressDetail lists at most five files using CompressDetailRow, plus a count of the rest.
 * DefaultCompressPath and DefaultCompressDir derive default output names next to the source and
 * add a time-of-day suffix when the plain name is already taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using IOPath = System.IO.Path;
using WpfPoint = System.Windows.Point;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        // ====== 压缩结果明细行（文件名 + 结果；warn 时结果用警示色） ======
        private static UIElement CompressDetailRow(string name, string result, bool warn, string tip)
        {
            // The row has two columns. The star column can shrink a long file name, while the auto
            // column always keeps the result text at its full width, so the result is never cut
            // off.
            Grid row = new Grid();
            row.Margin = new Thickness(0, 3, 0, 0);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock nameTb = new TextBlock();
            nameTb.FontFamily = Palette.FontMedium; nameTb.FontSize = 13;
            nameTb.Foreground = Palette.BrushFgBody;
            // Trimming only takes effect because this text sits in the star column; in an auto
            // column it would grow instead of showing an ellipsis.
            nameTb.TextTrimming = TextTrimming.CharacterEllipsis;
            nameTb.Text = name;
            // The tooltip shows tip when one is given, otherwise the name itself. This keeps the
            // full path or text reachable after the ellipsis cuts the visible name.
            nameTb.ToolTip = String.IsNullOrEmpty(tip) ? name : tip;
            Grid.SetColumn(nameTb, 0);
            row.Children.Add(nameTb);

            TextBlock resTb = new TextBlock();
            resTb.FontFamily = Palette.FontMedium; resTb.FontSize = 13;
            // FillCompressDetail sets warn for no-gain, near-unchanged and unopenable files. Only
            // real savings get the muted brush.
            resTb.Foreground = warn ? Palette.BrushWarn : Palette.BrushFgMuted;
            resTb.Margin = new Thickness(12, 0, 0, 0);
            resTb.Text = result;
            Grid.SetColumn(resTb, 1);
            row.Children.Add(resTb);
            return row;
        }

        private static void FillCompressDetail(StackPanel box, CompressBatchResult r)
        {
            // Old rows are cleared before the null check. A null result therefore leaves the box
            // empty and collapsed instead of still showing a previous batch.
            box.Children.Clear();
            // shown counts rows from both lists together and caps the total at five. It is
            // advanced by the for headers, not inside the loop bodies, so each added row counts
            // once.
            int shown = 0;
            if (r == null) { box.Visibility = Visibility.Collapsed; return; }
            // items 三态：没变小（警示） / 几乎没变（警示） / 真省（显大小 + 省%）
            for (int i = 0; i < r.Items.Count && shown < 5; i++, shown++)
            {
                CompressBatchItem it = r.Items[i];
                String nm = IOPath.GetFileName(it.SrcPath);
                // The saving is a whole percentage of the source size. For example, 1000 bytes
                // down to 850 gives round(15.0) = 15. A source size of zero or less yields 0
                // rather than dividing by zero. An output larger than the source gives a negative
                // value. Both of these fall into the near-unchanged branch unless NoGain is set.
                int pct = it.SrcBytes <= 0 ? 0 : (int)Math.Round(100.0 * (it.SrcBytes - it.OutBytes) / (double)it.SrcBytes);
                // NoGain is tested first, so it overrides the percentage. The 2 percent threshold
                // then separates tiny savings, shown as warnings with a reason, from real ones.
                // The no-gain row's tooltip points at the source path; the other two point at the
                // output path.
                if (it.NoGain)
                    box.Children.Add(CompressDetailRow(nm, "没变小 · " + CompressNoGainReason(it.Stat), true, it.SrcPath));
                else if (pct < 2)
                    box.Children.Add(CompressDetailRow(nm, SrcToDst(it.SrcBytes, it.OutBytes) + " · 几乎没变（" + CompressNoGainReason(it.Stat) + "）",
                        true, it.OutPath));
                else
                    box.Children.Add(CompressDetailRow(nm, SrcToDst(it.SrcBytes, it.OutBytes) + " · 省 " + pct + "%",
                        false, it.OutPath));
            }
            // Unopenable files get only the room the items left. With three items, at most two
            // skipped names are listed, and with five or more items none are. Each entry is used
            // as the displayed name with a null tip, so its tooltip repeats that same text.
            for (int k = 0; k < r.Skipped.Count && shown < 5; k++, shown++)
            {
                box.Children.Add(CompressDetailRow(r.Skipped[k], "打不开（加密或已损坏）", true, null));
            }
            // Example: 7 items and 2 skipped files give shown = 5 and rest = 9 - 5 = 4, so a faint
            // line announcing 4 more files closes the list.
            int rest = r.Items.Count + r.Skipped.Count - shown;
            if (rest > 0)
            {
                TextBlock more = new TextBlock();
                more.FontFamily = Palette.FontMedium; more.FontSize = 13;
                more.Foreground = Palette.BrushFgFaint;
                more.Margin = new Thickness(0, 3, 0, 0);
                more.Text = "…另外还有 " + rest + " 个文件";
                box.Children.Add(more);
            }
            // The box is visible only when at least one row or the remainder line was added. A
            // non-null result whose two lists are both empty still collapses the box.
            box.Visibility = box.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private UIElement BuildCompressPage(String glyph, String title, String desc)
        {
            // owner must be set before Build runs, because Build calls the window's VSpace,
            // FormLabel, SegButton and HDivider helpers through it. A missing owner would throw on
            // the first of those calls.
            var pl = new CompressPanel();
            pl.owner = this;
            return pl.Build(glyph, title, desc);
        }

        private sealed partial class CompressPanel
        {
            /// <summary>
            /// State is reset before any control is created. No file, folder or output choice is
            /// held, isBatch and busy are false, and the level starts at Standard. Standard matches
            /// the segment created in the selected state and the hint text computed from level
            /// further down.
            /// </summary>
            public UIElement Build(String glyph, String title, String desc)
            {
                // 页面状态
                filePath = null;
                folderPath = null;
                batchFiles = new List<string>();
                folderBytes = 0;
                fileBytes = 0;
                pageCount = -1;
                level = CompressLevel.Standard;
                isBatch = false;
                busy = false;
                outPath = null;
                outDir = null;
                lastOpenDir = null;
                outPicked = false;

                Border card = new Border();
                card.Width = 620;
                card.Background = Palette.BrushCard;
                card.BorderBrush = Palette.BrushBorder;
                card.BorderThickness = new Thickness(1);
                card.CornerRadius = new CornerRadius(12);
                card.Padding = new Thickness(26, 22, 26, 22);
                card.HorizontalAlignment = HorizontalAlignment.Center;
                card.VerticalAlignment = VerticalAlignment.Top;
                card.Margin = new Thickness(0, 18, 0, 18);

                StackPanel cardBody = new StackPanel();
                card.Child = cardBody;

                // 标题 + 说明
                StackPanel header = new StackPanel();
                header.Orientation = Orientation.Horizontal;
                StackPanel titlePanel = new StackPanel();
                titlePanel.Margin = new Thickness(0);
                titlePanel.VerticalAlignment = VerticalAlignment.Center;
                titlePanel.Orientation = Orientation.Horizontal;
                TextBlock titleTb = new TextBlock();
                titleTb.Text = title;
                titleTb.FontSize = 16;
                titleTb.FontFamily = Palette.FontMedium;
                titleTb.Foreground = Palette.BrushFgStrong;
                titlePanel.Children.Add(titleTb);
                TextBlock descTb = new TextBlock();
                descTb.Text = desc;
                descTb.FontFamily = Palette.FontMedium;
                descTb.FontSize = 13;
                descTb.Foreground = Palette.BrushFgMuted;
                descTb.Margin = new Thickness(16, 0, 0, 2);
                descTb.VerticalAlignment = VerticalAlignment.Bottom;
                titlePanel.Children.Add(descTb);
                header.Children.Add(titlePanel);
                cardBody.Children.Add(header);
                cardBody.Children.Add(owner.VSpace(24));

                // The form grid has three columns: a fixed 76-pixel label column, a stretching
                // field column and an auto column. The file box and the level row each span the
                // last two columns, and all three rows size to their content.
                Grid form = new Grid();
                form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
                form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                for (int i = 0; i < 3; i++)
                    form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // ① 文件
                form.Children.Add(owner.FormLabel("文件", 0));
                Border filePick = new Border();
                filePick.Height = 34;
                filePick.CornerRadius = new CornerRadius(6);
                filePick.Background = Palette.BrushWhite;
                filePick.BorderBrush = Palette.BrushBorder;
                filePick.BorderThickness = new Thickness(1);
                filePick.Cursor = Cursors.Hand;
                filePick.Margin = new Thickness(0, 0, 0, 14);
                filePick.ToolTip = "选择要处理的 PDF 文件";
                // Row 0 of the form holds the file box. Its bottom margin of 14 separates it from
                // the level row in row 1.
                Grid.SetRow(filePick, 0); Grid.SetColumn(filePick, 1); Grid.SetColumnSpan(filePick, 2);
                form.Children.Add(filePick);
                {
                    // 填充行：[+号块 + 文件名/占位] [分隔线] [选文件夹链接文字]
                    Grid fillRow = new Grid();
                    fillRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    fillRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    fillRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    filePick.Child = fillRow;

                    StackPanel filePrefix = new StackPanel();
                    filePrefix.Orientation = Orientation.Horizontal;
                    filePrefix.VerticalAlignment = VerticalAlignment.Center;
                    filePrefix.Margin = new Thickness(12, 0, 12, 0);
                    filePrefix.IsHitTestVisible = true;
                    fillRow.Children.Add(filePrefix);

                    // The divider and the folder link start collapsed. They are switched to
                    // visible further down, after the folder button is set up, and stay visible
                    // from then on.
                    Border dropVdiv = new Border();
                    dropVdiv.Width = 1;
                    dropVdiv.Height = 20;
                    dropVdiv.Background = Palette.BrushBorder;
                    dropVdiv.VerticalAlignment = VerticalAlignment.Center;
                    dropVdiv.Margin = new Thickness(0, 0, 12, 0);
                    dropVdiv.Visibility = Visibility.Collapsed;
                    Grid.SetColumn(dropVdiv, 1);
                    fillRow.Children.Add(dropVdiv);
                    // 可点击的橙色链接文字，点它选文件夹
                    TextBlock folderHomeHint = new TextBlock();
                    folderHomeHint.Text = "点这里选择文件夹";
                    folderHomeHint.FontFamily = Palette.FontMedium;
                    folderHomeHint.FontSize = 13;
                    folderHomeHint.Foreground = Palette.BrushOrangeText;
                    folderHomeHint.VerticalAlignment = VerticalAlignment.Center;
                    folderHomeHint.Margin = new Thickness(0, 0, 12, 0);
                    folderHomeHint.Cursor = Cursors.Hand;
                    // A transparent background makes the link's whole text box respond to clicks,
                    // not just the pixels of its glyphs.
                    folderHomeHint.Background = Brushes.Transparent;
                    folderHomeHint.Visibility = Visibility.Collapsed;
                    folderHomeHint.ToolTip = "选一个文件夹，里面的 PDF 一起处理";
                    Grid.SetColumn(folderHomeHint, 2);
                    fillRow.Children.Add(folderHomeHint);

                    // 文件态：[+号块] [文件名 / 灰占位]
                    filePlus = new Border();
                    filePlus.Width = 16;
                    filePlus.Height = 16;
                    filePlus.CornerRadius = new CornerRadius(8);
                    filePlus.Background = Palette.BrushOrange;
                    filePlus.VerticalAlignment = VerticalAlignment.Center;
                    filePlus.Margin = new Thickness(0, 0, 8, 0);
                    TextBlock plusTb = new TextBlock();
                    plusTb.Text = "+";
                    plusTb.FontSize = 13;
                    plusTb.FontFamily = Palette.FontMedium;
                    plusTb.Foreground = Palette.BrushWhite;
                    plusTb.HorizontalAlignment = HorizontalAlignment.Center;
                    plusTb.VerticalAlignment = VerticalAlignment.Center;
                    filePlus.Child = plusTb;
                    filePrefix.Children.Add(filePlus);
                    fileText = new TextBlock();
                    fileText.FontFamily = Palette.FontMedium;
                    fileText.FontSize = 13;
                    fileText.Foreground = Palette.BrushFgFaint;
                    fileText.TextTrimming = TextTrimming.CharacterEllipsis;
                    fileText.VerticalAlignment = VerticalAlignment.Center;
                    fileText.Text = "点这里选择文件";
                    filePrefix.Children.Add(fileText);
                    // "选 PDF" 按钮默认隐藏
                    pickFile = owner.SegButton("选 PDF", false);
                    pickFile.Visibility = Visibility.Collapsed;
                    form.Children.Add(pickFile);
                    // 点整个输入框 → 选 PDF
                    filePick.MouseLeftButtonDown += OnFilePlusClick;

                    // 选文件夹按钮默认隐藏，贴右
                    pickDir = owner.SegButton("选文件夹", false);
                    pickDir.Height = 34;
                    pickDir.Width = 88;
                    pickDir.Margin = new Thickness(0, 0, 0, 14);
                    pickDir.HorizontalAlignment = HorizontalAlignment.Right;
                    pickDir.Visibility = Visibility.Collapsed;
                    // 分隔线与选文件夹链接常显
                    folderHomeHint.Visibility = Visibility.Visible;
                    dropVdiv.Visibility = Visibility.Visible;
                    // The link sits inside filePick, so its MouseLeftButtonDown runs this handler
                    // first and then bubbles up to the box. Whether the file picker also opens
                    // depends on whether OnPickDirLinkClick marks the event as handled.
                    folderHomeHint.MouseLeftButtonDown += OnPickDirLinkClick;
                    form.Children.Add(pickDir);

                    // ② 压缩档位（三段按钮）
                    form.Children.Add(owner.FormLabel("压缩档位", 1));
                    StackPanel levelRow = new StackPanel();
                    levelRow.Orientation = Orientation.Horizontal;
                    levelRow.VerticalAlignment = VerticalAlignment.Center;
                    levelRow.Margin = new Thickness(0, 0, 0, 12);
                    Grid.SetRow(levelRow, 1); Grid.SetColumn(levelRow, 1); Grid.SetColumnSpan(levelRow, 2);
                    form.Children.Add(levelRow);
                    // Only segStd is created in the selected state, matching the Standard level
                    // set at the top of Build. The click handlers wired at the end change level
                    // and call paintLevels to move the selection.
                    segLoss = owner.SegButton("无损", false);
                    segStd = owner.SegButton("标准", true);
                    segStrong = owner.SegButton("强压", false);
                    segLoss.Width = 62;
                    segStd.Width = 62;
                    segStrong.Width = 62;
                    segLoss.Margin = new Thickness(0, 0, 8, 0);
                    levelRow.Children.Add(segLoss);
                    segStd.Margin = new Thickness(0, 0, 8, 0);
                    levelRow.Children.Add(segStd);
                    segStrong.Margin = new Thickness(0, 0, 14, 0);
                    levelRow.Children.Add(segStrong);
                    // 档位说明
                    lvHint = new TextBlock();
                    // level is still Standard here, so the hint first describes the standard
                    // level. The segment handlers call the refresh delegates after each change.
                    lvHint.Text = CompressHint(level);
                    lvHint.FontFamily = Palette.FontMedium;
                    lvHint.FontSize = 13;
                    lvHint.Foreground = Palette.BrushFgFaint;
                    lvHint.VerticalAlignment = VerticalAlignment.Center;
                    levelRow.Children.Add(lvHint);
                }

                // outPick is declared outside the block so it stays in scope for the bottom bar.
                // It is built here alongside outText, which it contains.
                Border outPick;
                {
                    // ③ 保存到
                    outText = new TextBlock();
                    outText.FontFamily = Palette.FontMedium;
                    outText.FontSize = 13;
                    outText.Foreground = Palette.BrushFgMuted;
                    outText.TextTrimming = TextTrimming.CharacterEllipsis;
                    outText.VerticalAlignment = VerticalAlignment.Center;
                    outText.Text = "与源文件同目录";
                    outText.ToolTip = "默认输出到源文件所在文件夹";
                    outPick = new Border();
                    outPick.Height = 34;
                    outPick.CornerRadius = new CornerRadius(6);
                    outPick.Background = Palette.BrushWhite;
                    outPick.BorderBrush = Palette.BrushBorder;
                    outPick.BorderThickness = new Thickness(1);
                    outPick.Padding = new Thickness(12, 0, 12, 0);
                    outPick.Cursor = Cursors.Hand;
                    outPick.HorizontalAlignment = HorizontalAlignment.Stretch;
                    Grid outCell = new Grid();
                    outCell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    outCell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    // outText sits in the star column and trims with an ellipsis, so a long path
                    // cannot push the change hint out of the box.
                    outCell.Children.Add(outText);
                    TextBlock changeHintTb = new TextBlock();
                    changeHintTb.Text = "点击更改";
                    changeHintTb.FontFamily = Palette.FontMedium;
                    changeHintTb.FontSize = 13;
                    changeHintTb.Foreground = Palette.BrushFgFaint;
                    changeHintTb.VerticalAlignment = VerticalAlignment.Center;
                    changeHintTb.Margin = new Thickness(12, 0, 0, 0);
                    Grid.SetColumn(changeHintTb, 1);
                    outCell.Children.Add(changeHintTb);
                    outPick.Child = outCell;
                    outPick.ToolTip = "点这里更换保存位置";
                    // "更改"按钮：橙字，默认隐藏
                    changeOut = new Button();
                    changeOut.Content = "更改";
                    changeOut.FontFamily = Palette.FontMedium;
                    changeOut.FontSize = 13;
                    changeOut.Foreground = Palette.BrushOrangeText;
                    changeOut.Background = Brushes.Transparent;
                    changeOut.BorderThickness = new Thickness(0);
                    changeOut.Margin = new Thickness(10, 0, 0, 0);
                    changeOut.Padding = new Thickness(0);
                    // FlatButtonTemplate(6) replaces the default button chrome. The Margin and
                    // Padding assigned again a few lines below replace the earlier values, so both
                    // end up as zero.
                    changeOut.Template = FlatButtonTemplate(6);
                    changeOut.Cursor = Cursors.Hand;
                    changeOut.VerticalAlignment = VerticalAlignment.Center;
                    changeOut.ToolTip = "更换输出位置";
                    changeOut.Margin = new Thickness(0);
                    changeOut.Padding = new Thickness(0);
                    changeOut.Visibility = Visibility.Collapsed;
                    // Clicking anywhere in the save box runs OnOutTextClick. The changeOut button,
                    // collapsed here, has its own OnChangeOut handler wired at the end of Build.
                    outPick.MouseLeftButtonDown += OnOutTextClick;
                    // The form is added at this point, before the preview, detail and bar, which
                    // fixes their top-to-bottom order on the card.
                    cardBody.Children.Add(form);
                }

                // 预览提示（默认隐藏）
                preview = new TextBlock();
                preview.FontFamily = Palette.FontMedium;
                preview.FontSize = 13;
                preview.Foreground = Palette.BrushFgFaint;
                preview.TextTrimming = TextTrimming.CharacterEllipsis;
                preview.Margin = new Thickness(0, 6, 0, 0);
                preview.Text = "";
                // The preview starts empty and collapsed, so it takes no vertical space until text
                // is given to it and it is shown.
                preview.Visibility = Visibility.Collapsed;
                cardBody.Children.Add(preview);
                // detail starts empty and collapsed. FillCompressDetail sets the visibility of the
                // box it fills from its final child count, so a box passed to it needs no separate
                // show step.
                detail = new StackPanel();
                detail.Margin = new Thickness(0, 8, 0, 0);
                detail.Visibility = Visibility.Collapsed;
                cardBody.Children.Add(detail);

                // 进度条（底轨 + 填充）
                bar = new Grid();
                bar.Height = 6;
                bar.Margin = new Thickness(0, 16, 0, 0);
                // The whole bar is collapsed at first, so the track and the fill take no space
                // until progress is shown.
                bar.Visibility = Visibility.Collapsed;
                track = new Border();
                track.Background = Palette.BrushBorder;
                track.CornerRadius = new CornerRadius(3);
                bar.Children.Add(track);
                // fill shares the track's Grid cell and draws above it. Because it is left-aligned
                // with zero width, nothing shows until its Width is set, and it then grows from
                // the left edge over the track.
                fill = new Border();
                fill.Background = Palette.BrushOrange;
                fill.CornerRadius = new CornerRadius(3);
                fill.HorizontalAlignment = HorizontalAlignment.Left;
                fill.Width = 0;
                bar.Children.Add(fill);
                cardBody.Children.Add(bar);
                // 状态文字复用 outText
                status = outText;

                // 底栏（分隔 + "保存到" + 打开输出文件夹 + 开始压缩按钮）
                cardBody.Children.Add(owner.HDivider(16, 12));
                // Bottom bar layout: the star column takes the save-location group, and the two
                // auto columns hold the open-folder button and the start button at the right edge.
                Grid bottom = new Grid();
                bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                cardBody.Children.Add(bottom);
                // 保存到 label + outPick + changeOut
                Grid pairGrid = new Grid();
                pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                pairGrid.VerticalAlignment = VerticalAlignment.Center;
                // The right margin keeps the save box apart from whatever appears in the next
                // column.
                pairGrid.Margin = new Thickness(0, 0, 12, 0);
                TextBlock outLabel = new TextBlock();
                outLabel.Text = "保存到";
                outLabel.FontFamily = Palette.FontMedium;
                outLabel.FontSize = 13;
                outLabel.Foreground = Palette.BrushFgMuted;
                outLabel.VerticalAlignment = VerticalAlignment.Center;
                outLabel.Width = 68;
                outLabel.Margin = new Thickness(0, 0, 8, 0);
                pairGrid.Children.Add(outLabel);
                // outPick, built with the form, is placed in the middle star column here. Because
                // status is the same TextBlock as outText inside this box, any status message
                // replaces the save-location text shown here.
                Grid.SetColumn(outPick, 1);
                pairGrid.Children.Add(outPick);
                Grid.SetColumn(changeOut, 2);
                pairGrid.Children.Add(changeOut);
                Grid.SetColumn(pairGrid, 0);
                bottom.Children.Add(pairGrid);
                // 打开输出文件夹（默认隐藏）
                outBtn = owner.SegButton("打开输出文件夹", false);
                outBtn.Margin = new Thickness(0);
                outBtn.HorizontalAlignment = HorizontalAlignment.Left;
                outBtn.VerticalAlignment = VerticalAlignment.Center;
                // While collapsed, the button's auto column measures zero width, so the save group
                // uses that space until the button is shown. The later alignment and margin lines
                // replace the earlier ones, so it ends right-aligned with a 12-pixel gap before
                // the start button.
                outBtn.Visibility = Visibility.Collapsed;
                Grid.SetColumn(outBtn, 1);
                outBtn.HorizontalAlignment = HorizontalAlignment.Right;
                outBtn.Margin = new Thickness(0, 0, 12, 0);
                bottom.Children.Add(outBtn);
                // 开始压缩
                start = new Button();
                start.Content = "开始压缩";
                start.FontSize = 14;
                start.FontFamily = Palette.FontMedium;
                start.Foreground = Palette.BrushWhite;
                start.Background = Palette.BrushOrange;
                start.BorderThickness = new Thickness(0);
                start.Width = 132;
                start.Height = 36;
                start.Template = FlatButtonTemplate(8);
                start.Cursor = Cursors.Hand;
                Grid.SetColumn(start, 2);
                // The start button sits in the last auto column, so it stays at a fixed 132 by 36
                // size at the right end whatever the save path's length.
                bottom.Children.Add(start);

                // ====== 事件绑定 ======
                refreshOut = RefreshOutText;
                // These lines store the panel's methods in delegate fields, and the segment
                // lambdas below call them through these fields. syncOut is filled here as well,
                // even though no shown line calls it.
                syncOut = SyncOutPath;
                updatePreview = RenderPreview;
                paintLevels = RepaintLevels;
                pickFile.Click += OnPickFile;
                pickDir.Click += OnPickDir;
                changeOut.Click += OnChangeOut;
                // The order is fixed in all three segment handlers: store the level, repaint the
                // segments, refresh the output text, then update the preview. The later
                // steps read the level that was just set.
                segLoss.Click += (s, ev) => { level = CompressLevel.Lossless; paintLevels(); refreshOut(); updatePreview(); };
                segStd.Click += (s, ev) => { level = CompressLevel.Standard; paintLevels(); refreshOut(); updatePreview(); };
                segStrong.Click += (s, ev) => { level = CompressLevel.Strong; paintLevels(); refreshOut(); updatePreview(); };
                // OnOpenOutput and OnStart are wired last, after every control they might touch
                // has been created and assigned to its field.
                outBtn.Click += OnOpenOutput;
                start.Click += OnStart;

                // Only the card is returned. The panel object stays alive through the event
                // handlers it attached, because those delegates reference its instance methods and
                // its fields.
                return card;
            }
        }

        // 副本文件名默认"源文件名_压缩.pdf"；与源冲突时时戳兜底
        private static String DefaultCompressPath(String source)
        {
            // GetDirectoryName returns null for a root path. The null becomes an empty string, and
            // Combine then yields a bare file name.
            String dir = IOPath.GetDirectoryName(source) ?? "";
            // Example: a source named report.pdf gives report_压缩.pdf in the same folder as the
            // source.
            String stem = IOPath.GetFileNameWithoutExtension(source) + "_压缩";
            String p = IOPath.Combine(dir, stem + ".pdf");
            // Only this plain name is checked. If it exists, the current hour, minute and second
            // are appended, for example report_压缩_143005.pdf, and that name is returned.
            if (File.Exists(p))
            {
                p = IOPath.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
            }
            return p;
        }

        // 批处理副本目录默认为源文件夹内的"_压缩结果"；该目录已有 PDF 时时戳兜底
        private static String DefaultCompressDir(String sourceDir)
        {
            String stem = "_压缩结果";
            // The folder path is only computed and returned here; this method does not create the
            // folder.
            String p = IOPath.Combine(sourceDir, stem);
            if (Directory.Exists(p))
            {
                // GetFiles with only a pattern searches the top level of the folder, not its
                // subfolders. An existing folder with no PDFs at that level is reused as it is.
                String[] existing = Directory.GetFiles(p, "*.pdf");
                // If any PDF is present, the current time gives a sibling name such as
                // _压缩结果_091500 in the source folder, so earlier results are not mixed with new
                // ones.
                if (existing.Length > 0)
                    p = IOPath.Combine(sourceDir, stem + "_" + DateTime.Now.ToString("HHmmss"));
            }
            return p;
        }
    }
}
