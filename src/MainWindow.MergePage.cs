/*
 * Builds the merge-PDF page as a single card and wires all of its behaviour through closures over
 * local variables, which act as the page's shared state. Paths enter through the open dialog or a
 * drop, pass through addPaths, which skips duplicates and re-derives the default output, and then
 * reach loadCounts, which rebuilds the rows and reads page counts on a background thread. Every
 * result from a worker thread is posted back through the Dispatcher, so the lists, labels and
 * flags are only changed on the UI thread. The start button snapshots the list and target, merges
 * on another background thread, and reports progress and the outcome back the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : System.Windows.Window
    {
        // 合并 PDF 页：文件列表 + 输出位置 + 进度条 + 开始合并
        private UIElement BuildMergePdfPage(string glyph, string title, string desc)
        {
            // DropZone fills dzFrame and dzTip through its out parameters; dropHot recolours the
            // frame and showDzTip writes into the tip.
            System.Windows.Shapes.Rectangle dzFrame;
            TextBlock dzTip;
            // files is the ordered merge list that the visible rows are rebuilt from. pageCounts
            // caches counts by path and keeps entries after a file is removed. pageCountLabels
            // maps each path to the count label currently on screen and is emptied on every
            // rebuild.
            List<string> files = new List<string>();
            Dictionary<string, int> pageCounts = new Dictionary<string, int>();
            Dictionary<string, TextBlock> pageCountLabels = new Dictionary<string, TextBlock>();
            // A null outPath means no target has been chosen yet. outCustom marks a path picked in
            // the save dialog, which survives list changes while at least one file remains. busy
            // blocks a second merge while one runs. lastOutPath is assigned on the merge thread
            // after MergeDocuments returns and is used by the open-folder button.
            string outPath = null;
            bool outCustom = false;
            bool busy = false;
            string lastOutPath = null;

            // The card has a fixed width of 620 and is centred at the top; every section below is
            // appended to panel in display order.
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

            StackPanel panel = new StackPanel();
            card.Child = panel;

            StackPanel header = new StackPanel();
            header.Orientation = Orientation.Horizontal;
            StackPanel titleRow = new StackPanel();
            titleRow.Margin = new Thickness(0);
            titleRow.VerticalAlignment = VerticalAlignment.Center;
            titleRow.Orientation = Orientation.Horizontal;
            TextBlock titleText = new TextBlock();
            titleText.Text = title;
            titleText.FontSize = 16;
            titleText.FontFamily = Palette.FontMedium;
            titleText.Foreground = Palette.BrushFgStrong;
            titleRow.Children.Add(titleText);
            TextBlock descText = new TextBlock();
            descText.Text = desc;
            descText.FontFamily = Palette.FontMedium;
            descText.FontSize = 13;
            descText.Foreground = Palette.BrushFgMuted;
            descText.Margin = new Thickness(16, 0, 0, 2);
            descText.VerticalAlignment = VerticalAlignment.Bottom;
            titleRow.Children.Add(descText);
            header.Children.Add(titleRow);
            panel.Children.Add(header);
            panel.Children.Add(VSpace(24));

            // 列表标题行：左 "文件 · 共 N 个"，右 "添加 PDF"
            Grid listHead = new Grid();
            listHead.Margin = new Thickness(0, 8, 0, 8);
            TextBlock listTitle = new TextBlock();
            listTitle.Text = "文件";
            listTitle.FontFamily = Palette.FontMedium;
            listTitle.FontSize = 13;
            listTitle.Foreground = Palette.BrushFgMuted;
            listTitle.VerticalAlignment = VerticalAlignment.Center;
            listTitle.TextTrimming = TextTrimming.CharacterEllipsis;
            // The right margin of 100 keeps the trimmed title from running under the 88-wide add
            // button, since both sit in the same grid cell.
            listTitle.Margin = new Thickness(0, 0, 100, 0);
            listHead.Children.Add(listTitle);
            Button pick = SegButton("添加 PDF", false);
            pick.Width = 88;
            pick.Height = 30;
            pick.HorizontalAlignment = HorizontalAlignment.Right;
            listHead.Children.Add(pick);
            // The header stays collapsed until refresh sees at least one file.
            listHead.Visibility = Visibility.Collapsed;
            panel.Children.Add(listHead);

            // 拖放区 / 文件列表共用一块区域
            Border dropHost = new Border();
            // The drop zone and the file list share this fixed height. Each row is 28 high and the
            // scroll viewer has 8 of vertical margin, so (156 − 8) / 28 ≈ 5.3, and five full rows
            // fit before scrolling starts.
            dropHost.Height = 156;
            dropHost.Background = Brushes.Transparent;
            dropHost.BorderThickness = new Thickness(0);
            // While the list is empty, the whole drop area forwards clicks to the add button by
            // raising its Click event directly; clicks on a listed row do not.
            dropHost.MouseLeftButtonDown += (ds, ev) =>
            {
                if (files.Count == 0) pick.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };
            panel.Children.Add(dropHost);

            StackPanel rows = new StackPanel();
            ScrollViewer listScroll = new ScrollViewer();
            listScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Horizontal scrolling is disabled so that long file names are trimmed with an
            // ellipsis instead of widening the list.
            listScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            listScroll.Margin = new Thickness(6, 4, 6, 4);
            listScroll.Content = rows;
            listScroll.Visibility = Visibility.Collapsed;

            // dz and listScroll are stacked in the same grid cell, and refresh makes exactly one
            // of them visible depending on whether files is empty.
            Grid dropLayer = new Grid();
            Grid dz = DropZone("把 PDF 拖到这里", "或点这里选择，可按住 Ctrl 多选", out dzFrame, out dzTip);
            dropLayer.Children.Add(dz);
            dropLayer.Children.Add(listScroll);
            dropHost.Child = dropLayer;

            // 输出位置
            TextBlock outText = new TextBlock();
            outText.FontFamily = Palette.FontMedium;
            outText.FontSize = 13;
            outText.Foreground = Palette.BrushFgMuted;
            outText.TextTrimming = TextTrimming.CharacterEllipsis;
            outText.VerticalAlignment = VerticalAlignment.Center;
            // This is the same text syncOut shows when outPath is null, so the page looks the same
            // before the first sync.
            outText.Text = "与源文件同目录";
            outText.ToolTip = "默认输出到源文件所在文件夹";

            Border outBox = new Border();
            outBox.Height = 34;
            outBox.CornerRadius = new CornerRadius(6);
            outBox.Background = Palette.BrushWhite;
            outBox.BorderBrush = Palette.BrushBorder;
            outBox.BorderThickness = new Thickness(1);
            outBox.Padding = new Thickness(12, 0, 12, 0);
            outBox.Cursor = Cursors.Hand;
            outBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid outGrid = new Grid();
            outGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            outGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            outGrid.Children.Add(outText);
            TextBlock changeHint = new TextBlock();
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

            Button changeOut = new Button();
            changeOut.Content = "更改";
            changeOut.FontFamily = Palette.FontMedium;
            changeOut.FontSize = 13;
            changeOut.Foreground = Palette.BrushOrangeText;
            changeOut.Background = Brushes.Transparent;
            changeOut.BorderThickness = new Thickness(0);
            changeOut.Margin = new Thickness(10, 0, 0, 0);
            changeOut.Padding = new Thickness(0);
            changeOut.Template = FlatButtonTemplate(6);
            changeOut.Cursor = Cursors.Hand;
            changeOut.VerticalAlignment = VerticalAlignment.Center;
            changeOut.ToolTip = "更换输出位置";
            changeOut.Margin = new Thickness(0);
            changeOut.Padding = new Thickness(0);
            changeOut.Visibility = Visibility.Collapsed;
            // A click anywhere in the output box raises changeOut's Click directly; because
            // changeOut starts collapsed, this box is the visible way to reach that handler.
            outBox.MouseLeftButtonDown += (ds, ev) =>
            {
                changeOut.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };

            // 进度条
            Grid bar = new Grid();
            bar.Height = 6;
            bar.Margin = new Thickness(0, 18, 0, 0);
            bar.Visibility = Visibility.Collapsed;
            Border track = new Border();
            track.Background = Palette.BrushBorder;
            track.CornerRadius = new CornerRadius(3);
            bar.Children.Add(track);
            Border fill = new Border();
            fill.Background = Palette.BrushOrange;
            fill.CornerRadius = new CornerRadius(3);
            fill.HorizontalAlignment = HorizontalAlignment.Left;
            fill.Width = 0;
            bar.Children.Add(fill);
            panel.Children.Add(bar);

            // status and outText are the same TextBlock, so status writes and syncOut take turns
            // on one line.
            TextBlock status = outText;
            panel.Children.Add(HDivider(16, 12));

            // 底栏：保存到 + 打开输出文件夹 + 开始合并
            Grid foot = new Grid();
            foot.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            foot.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            foot.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            panel.Children.Add(foot);

            Grid outRow = new Grid();
            outRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            outRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            outRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            outRow.VerticalAlignment = VerticalAlignment.Center;
            outRow.Margin = new Thickness(0, 0, 12, 0);
            TextBlock outLabel = new TextBlock();
            outLabel.Text = "保存到";
            outLabel.FontFamily = Palette.FontMedium;
            outLabel.FontSize = 13;
            outLabel.Foreground = Palette.BrushFgMuted;
            outLabel.VerticalAlignment = VerticalAlignment.Center;
            outLabel.Width = 68;
            outLabel.Margin = new Thickness(0, 0, 8, 0);
            outRow.Children.Add(outLabel);
            Grid.SetColumn(outBox, 1);
            outRow.Children.Add(outBox);
            Grid.SetColumn(changeOut, 2);
            outRow.Children.Add(changeOut);
            Grid.SetColumn(outRow, 0);
            foot.Children.Add(outRow);

            // The open-folder button only appears after a successful merge and is hidden again
            // whenever the list changes or a new merge starts.
            Button outBtn = SegButton("打开输出文件夹", false);
            outBtn.HorizontalAlignment = HorizontalAlignment.Left;
            outBtn.VerticalAlignment = VerticalAlignment.Center;
            outBtn.Visibility = Visibility.Collapsed;
            Grid.SetColumn(outBtn, 1);
            outBtn.HorizontalAlignment = HorizontalAlignment.Right;
            outBtn.Margin = new Thickness(0, 0, 12, 0);
            foot.Children.Add(outBtn);

            Button start = new Button();
            start.Content = "开始合并";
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
            foot.Children.Add(start);

            Action syncOut = () =>
            {
                // With no files the output is always cleared, even a user-chosen one, and so is the
                // custom choice; with files and no path a default is derived from the list.
                if (files.Count == 0)
                {
                    outPath = null;
                    outCustom = false;
                }
                else if (outPath == null)
                {
                    outPath = DefaultMergePath(files);
                }
                // Only the file name is shown and the full path goes into the tooltip. Callers
                // that want a fresh default clear outPath first when outCustom is false, so this
                // derives it again from the current list.
                outText.Text = outPath == null ? "与源文件同目录" : "保存到：" + System.IO.Path.GetFileName(outPath);
                outText.Foreground = outPath == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
                outText.ToolTip = outPath;
            };

            // A missing key means the count is still loading ("…"); a stored count of zero or less
            // shows "—"; otherwise, for example, 12 becomes "12 页". The loader callback applies
            // the same mapping when it updates a label.
            Func<string, string> countText = p =>
            {
                int count;
                if (!pageCounts.TryGetValue(p, out count)) return "…";
                return count > 0 ? count + " 页" : "—";
            };

            Action updateTotal = null;
            updateTotal = () =>
            {
                int fileCount = files.Count;
                int pageSum = 0;
                // allKnown starts false for an empty list and turns false on any missing or
                // non-positive count. For example, counts 5 and 7 produce "文件 · 共 2 个 · 12 页",
                // while 5 and a pending file produce only "文件 · 共 2 个".
                bool allKnown = fileCount > 0;
                for (int i = 0; i < files.Count; i++)
                {
                    int pages;
                    if (pageCounts.TryGetValue(files[i], out pages) && pages > 0)
                    {
                        pageSum += pages;
                    }
                    else
                    {
                        allKnown = false;
                    }
                }
                listTitle.Text = fileCount == 0
                    ? "文件"
                    : "文件 · 共 " + fileCount + " 个" + (allKnown ? " · " + pageSum + " 页" : "");
            };

            // refresh is declared first and assigned afterwards so that the row button handlers
            // created inside it can call it again.
            Action refresh = null;
            refresh = () =>
            {
                // Rows are rebuilt from scratch on every call. Each handler captures its row's
                // index from build time, and since every reorder or removal calls refresh, those
                // indices stay in step with files.
                rows.Children.Clear();
                pageCountLabels.Clear();
                bool hasFiles = files.Count > 0;
                listHead.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
                dz.Visibility = hasFiles ? Visibility.Collapsed : Visibility.Visible;
                listScroll.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;

                for (int i = 0; i < files.Count; i++)
                {
                    int idx = i;
                    Border row = new Border();
                    row.Height = 28;
                    row.CornerRadius = new CornerRadius(6);
                    row.Background = Brushes.Transparent;
                    row.MouseEnter += (ds, ev) => { row.Background = Palette.BrushHoverSubtle; };
                    row.MouseLeave += (ds, ev) => { row.Background = Brushes.Transparent; };

                    Grid rowGrid = new Grid();
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(26) });
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

                    TextBlock numText = new TextBlock();
                    numText.Text = (idx + 1).ToString();
                    numText.FontFamily = Palette.FontMedium;
                    numText.FontSize = 13;
                    numText.Foreground = Palette.BrushFgFaint;
                    numText.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(numText, 0);
                    rowGrid.Children.Add(numText);

                    TextBlock nameText = new TextBlock();
                    nameText.Text = System.IO.Path.GetFileName(files[idx]);
                    nameText.FontFamily = Palette.FontMedium;
                    nameText.FontSize = 13;
                    nameText.Foreground = Palette.BrushFgBody;
                    nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                    nameText.VerticalAlignment = VerticalAlignment.Center;
                    nameText.Margin = new Thickness(0, 0, 8, 0);
                    nameText.ToolTip = files[idx];
                    Grid.SetColumn(nameText, 1);
                    rowGrid.Children.Add(nameText);

                    TextBlock pageText = new TextBlock();
                    pageText.Text = countText(files[idx]);
                    pageText.FontFamily = Palette.FontMedium;
                    pageText.FontSize = 13;
                    pageText.Foreground = Palette.BrushFgFaint;
                    pageText.Width = 52;
                    pageText.TextAlignment = TextAlignment.Right;
                    pageText.VerticalAlignment = VerticalAlignment.Center;
                    pageText.Margin = new Thickness(0, 0, 10, 0);
                    Grid.SetColumn(pageText, 2);
                    rowGrid.Children.Add(pageText);
                    // The label is registered under its path so the background count loader can
                    // find the current row's label when a result arrives.
                    pageCountLabels[files[idx]] = pageText;

                    StackPanel btnPanel = new StackPanel();
                    btnPanel.Orientation = Orientation.Horizontal;
                    btnPanel.VerticalAlignment = VerticalAlignment.Center;
                    Button upBtn = MiniGlyphButton("\uE70E", "上移");
                    Button downBtn = MiniGlyphButton("\uE70D", "下移");
                    // The first row cannot move up and the last cannot move down; the handlers
                    // check the same bounds again before swapping.
                    upBtn.IsEnabled = idx > 0;
                    downBtn.IsEnabled = idx < files.Count - 1;
                    upBtn.Click += (ds, ev) =>
                    {
                        // Swaps the file with its upper neighbour, so clicking up on idx 2
                        // exchanges files[1] and files[2] and then rebuilds the rows with new
                        // numbers.
                        if (idx <= 0) return;
                        string tmp = files[idx - 1];
                        files[idx - 1] = files[idx];
                        files[idx] = tmp;
                        refresh();
                    };
                    downBtn.Click += (ds, ev) =>
                    {
                        if (idx >= files.Count - 1) return;
                        string tmp = files[idx + 1];
                        files[idx + 1] = files[idx];
                        files[idx] = tmp;
                        refresh();
                    };
                    Button removeBtn = MiniGlyphButton("\uE711", "从列表移除");
                    removeBtn.Margin = new Thickness(2, 0, 0, 0);
                    removeBtn.Click += (ds, ev) =>
                    {
                        // The bounds check guards against a stale index; the path's cached page
                        // count stays in pageCounts.
                        if (idx < 0 || idx >= files.Count) return;
                        files.RemoveAt(idx);
                        // A non-custom path is cleared so syncOut derives a new default from the
                        // remaining files; if the list is now empty, syncOut clears even a custom
                        // path.
                        if (!outCustom) outPath = null;
                        syncOut();
                        refresh();
                        // The last output no longer matches the list, so the open-folder shortcut
                        // is hidden.
                        outBtn.Visibility = Visibility.Collapsed;
                        if (files.Count == 0)
                        {
                            SetStatus("还没有添加文件。点右上角「添加 PDF」。", 12000, Palette.BrushFgMuted);
                        }
                    };
                    btnPanel.Children.Add(upBtn);
                    btnPanel.Children.Add(downBtn);
                    btnPanel.Children.Add(removeBtn);
                    Grid.SetColumn(btnPanel, 3);
                    rowGrid.Children.Add(btnPanel);

                    row.Child = rowGrid;
                    rows.Children.Add(row);
                }
                updateTotal();
            };

            // 后台读取页数，读完逐个回填
            Action loadCounts = () =>
            {
                // pending collects the paths that have no cached count, each at most once, even if
                // a path somehow appears twice.
                List<string> pending = new List<string>();
                for (int i = 0; i < files.Count; i++)
                {
                    if (!pageCounts.ContainsKey(files[i]) && !pending.Contains(files[i]))
                    {
                        pending.Add(files[i]);
                    }
                }
                // Rows are rebuilt before any reading starts, so new files appear at once with "…"
                // as their count.
                refresh();
                if (pending.Count == 0) return;
                // The pending paths are copied to an array so the worker thread never touches the
                // files list, which the UI thread keeps changing.
                string[] arr = pending.ToArray();
                // A single background thread reads the counts one after another and posts each
                // result separately, so labels fill in as they finish. IsBackground keeps the
                // thread from holding the process open at exit.
                new Thread(() =>
                {
                    for (int i = 0; i < arr.Length; i++)
                    {
                        string p = arr[i];
                        int n = PdfCompose.CountPages(p);
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The count is stored even if the file has since been removed from the
                            // list; pageCounts is keyed by path, so re-adding the same file later reuses
                            // it without reading again.
                            pageCounts[p] = n;
                            TextBlock label;
                            // refresh rebuilds pageCountLabels every time, so the label is looked up by
                            // path at the moment the result arrives; a row rebuilt or removed
                            // since the thread started still gets the right label or none.
                            if (pageCountLabels.TryGetValue(p, out label))
                            {
                                label.Text = n > 0 ? n + " 页" : "—";
                            }
                            updateTotal();
                        }));
                    }
                }) { IsBackground = true }.Start();
            };

            Action<string[]> addPaths = picked =>
            {
                // Duplicates are detected by string equality on the path. For example, picking
                // three files when one is already listed adds two, in the order they were picked.
                int before = files.Count;
                for (int i = 0; i < picked.Length; i++)
                {
                    if (!files.Contains(picked[i])) files.Add(picked[i]);
                }
                int added = files.Count - before;
                // When every picked file is already listed, only the status message changes; the
                // output path and the rows are left as they are.
                if (added == 0)
                {
                    status.Foreground = Palette.BrushFgMuted;
                    status.Text = "这个（些）文件已经在列表里了。";
                    return;
                }
                // Adding files applies the same rule as removing them: a default path is
                // re-derived, while a custom one is kept.
                if (!outCustom) outPath = null;
                syncOut();
                loadCounts();
                outBtn.Visibility = Visibility.Collapsed;
            };

            Action addByDialog = () =>
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "选择要合并的 PDF（按住 Ctrl 可多选）";
                dlg.Filter = "PDF 文件 (*.pdf)|*.pdf";
                dlg.Multiselect = true;
                // ShowDialog returns a nullable bool, and only an explicit true goes on to add the
                // chosen files.
                if (dlg.ShowDialog(this) != true) return;
                addPaths(dlg.FileNames);
            };

            pick.Click += (ds, ev) => { addByDialog(); };
            dz.MouseLeftButtonUp += (ds, ev) =>
            {
                if (files.Count == 0) addByDialog();
            };

            Action<bool> dropHot = on =>
            {
                dzFrame.Stroke = on ? Palette.BrushOrange : Palette.BrushBorder;
                dzFrame.StrokeThickness = on ? 2 : 1;
                dzFrame.Fill = on ? Palette.BrushOrangeLight : Palette.BrushBgMain;
            };

            // After four seconds this hides the drop-zone tip, restores the header colour, and
            // calls updateTotal to put back the count text that showDzTip may have replaced.
            DispatcherTimer dzTipTimer = new DispatcherTimer();
            dzTipTimer.Interval = TimeSpan.FromSeconds(4);
            dzTipTimer.Tick += (ds, ev) =>
            {
                dzTipTimer.Stop();
                dzTip.Visibility = Visibility.Collapsed;
                listTitle.Foreground = Palette.BrushFgMuted;
                if (updateTotal != null) updateTotal();
            };

            // Stopping the timer before starting it again gives every new message a full four
            // seconds. The message goes into the drop-zone tip when the empty drop zone is
            // showing, and into the list header in the error colour otherwise.
            Action<string> showDzTip = msg =>
            {
                dzTipTimer.Stop();
                if (dz.Visibility == Visibility.Visible)
                {
                    dzTip.Text = msg;
                    dzTip.Visibility = Visibility.Visible;
                }
                else
                {
                    listTitle.Text = msg;
                    listTitle.Foreground = Palette.BrushError;
                }
                dzTipTimer.Start();
            };

            dropHost.AllowDrop = true;
            dropHost.DragOver += (ds, ev) =>
            {
                // Only file drops are accepted. Marking the event handled makes this effect the
                // one that applies, and the frame is highlighted only while a copy is allowed.
                ev.Effects = ev.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                ev.Handled = true;
                dropHot(ev.Effects != DragDropEffects.None);
            };
            dropHost.DragLeave += (ds, ev) => { dropHot(false); };
            dropHost.Drop += (ds, ev) =>
            {
                ev.Handled = true;
                dropHot(false);
                // The as cast yields null when the data is not a string array, and that case, like
                // an empty drop, is ignored.
                string[] dropped = ev.Data.GetData(DataFormats.FileDrop) as string[];
                if (dropped == null || dropped.Length == 0) return;
                // Dropped paths are filtered through KeepByExt with PDF_EXTS; when nothing
                // remains, a tip is shown and the list is left unchanged.
                string[] pdfs = KeepByExt(dropped, PDF_EXTS);
                if (pdfs.Length == 0)
                {
                    showDzTip("只支持 PDF。图片请到「图片转PDF」页。");
                    return;
                }
                addPaths(pdfs);
            };

            changeOut.Click += (ds, ev) =>
            {
                if (files.Count == 0)
                {
                    new InfoDialog(this, "还没添加文件", "请先点右上角「添加 PDF」。").ShowDialog();
                    return;
                }
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Title = "合并后的 PDF 存到哪里";
                dlg.Filter = "PDF 文件 (*.pdf)|*.pdf";
                // The save dialog opens with the file name and folder taken from the current
                // outPath.
                dlg.FileName = System.IO.Path.GetFileName(outPath);
                dlg.InitialDirectory = System.IO.Path.GetDirectoryName(outPath);
                if (dlg.ShowDialog(this) != true) return;
                outPath = dlg.FileName;
                // Setting outCustom makes later additions and removals keep this path for as long
                // as the list is not emptied.
                outCustom = true;
                syncOut();
            };

            outBtn.Click += (ds, ev) =>
            {
                try
                {
                    // explorer.exe with /select opens the folder with the output file highlighted;
                    // any exception from starting it is ignored.
                    Process.Start("explorer.exe", "/select,\"" + lastOutPath + "\"");
                }
                catch (Exception) { }
            };

            start.Click += delegate (object ds, RoutedEventArgs ev)
            {
                // busy is set before the worker starts and cleared only in the posted success or
                // failure callback, so repeated clicks during a merge are ignored.
                if (busy) return;
                if (files.Count == 0)
                {
                    new InfoDialog(this, "还没添加文件", "请先点右上角「添加 PDF」。").ShowDialog();
                    return;
                }
                // When the licence is not activated and today's remaining count is zero or less,
                // the activation dialog is shown and no merge runs.
                if (!License.Activated && License.RemainingToday() <= 0)
                {
                    new ActivationDialog(this).ShowDialog();
                    return;
                }
                if (outPath == null) outPath = DefaultMergePath(files);

                // The list and the target are snapshotted so that edits to the page during the
                // merge do not change the running job.
                List<string> src = new List<string>(files);
                string target = outPath;
                busy = true;
                start.IsEnabled = false;
                fill.Width = 0;
                bar.Visibility = Visibility.Visible;
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在合并…";

                new Thread(delegate ()
                {
                    try
                    {
                        // Progress is posted to the UI thread. For example, done 2 of total 4 on a
                        // 560-pixel track sets the fill to 280; the fill is not changed while the
                        // track has not been measured yet.
                        Action<int, int> progress = (done, total) =>
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                status.Text = "正在合并 " + done + " / " + total + " 个文件…";
                                if (track.ActualWidth > 0)
                                {
                                    fill.Width = track.ActualWidth * done / total;
                                }
                            }));
                        };
                        ComposeResult r = PdfCompose.MergeDocuments(src, target, null, progress);
                        lastOutPath = target;
                        // Quota is consumed only after the merge returns without an exception. The
                        // bar is then filled to the full track width, and the summary uses the
                        // page total from the returned result.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            License.Consume();
                            RefreshQuotaLine();
                            busy = false;
                            start.IsEnabled = true;
                            fill.Width = track.ActualWidth;
                            string summary = "已合并 " + src.Count + " 个文件，共 " + r.Pages + " 页";
                            status.Foreground = Palette.BrushGreen;
                            status.Text = summary + " → " + System.IO.Path.GetFileName(target);
                            status.ToolTip = target;
                            outBtn.Visibility = Visibility.Visible;
                            SetStatus(summary, 9000);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // The message is captured on the worker thread before posting. On failure
                        // no quota is used, the bar keeps its last width, and the open-folder
                        // button stays hidden.
                        string failMsg = ex.Message;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            busy = false;
                            start.IsEnabled = true;
                            status.Foreground = Palette.BrushError;
                            status.Text = "合并失败";
                            SetStatus("合并失败：" + failMsg, 15000, Palette.BrushError);
                        }));
                    }
                }) { IsBackground = true }.Start();
            };

            // The initial rebuild, with an empty list, shows the drop zone and hides the list
            // header and rows.
            refresh();
            return card;
        }
    }
}
