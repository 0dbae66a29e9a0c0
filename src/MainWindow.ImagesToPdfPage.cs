/*
 * Builds the images-to-PDF page as a WPF card and wires all of its behaviour as closures over a
 * few local variables: the ordered `images` list, the `dpis` cache, the `warnLabels` map,
 * `outPath`, `a4` and `busy`. Files picked in the dialog or dropped on the page go through
 * `addPaths`, which removes duplicates, rebuilds the rows through `refresh` and starts `loadDpi`.
 * `loadDpi` measures each image on a background thread and posts every result back through
 * `Dispatcher`. The start button copies the list into an `ImageToPdfRequest` and runs
 * `PdfCompose.ImagesToPdf` on a worker thread, marshalling progress, success and failure back to
 * the UI thread. The method returns the outer `Border` for the caller to host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvaLio.PdfHelper {
    public partial class MainWindow {
        // ============== 图转PDF ==============
        // 多张图 → 一份 PDF，一张一页，按列表顺序。
        //   选图 → 列表里调顺序 → 点按钮 → 写一个新 PDF。
        UIElement BuildImagesToPdfPage(string glyph, string title, string desc) {
            // Full paths in page order: list position N becomes page N+1. `addPaths` checks
            // `Contains` before adding, so a path appears at most once.
            var images = new System.Collections.Generic.List<string>();
            // Cache from path to the value returned by `PdfImageWriter.PrintDpiOnA4`, written only
            // on the UI thread. Nothing is ever removed, so an image that is removed and added
            // again is not measured a second time.
            var dpis = new System.Collections.Generic.Dictionary<string, int>();
            // Maps each path to the warning TextBlock of its current row, so a late dpi result can
            // update one row without a rebuild. `refresh` clears and refills it, so it only points
            // at live rows.
            var warnLabels = new System.Collections.Generic.Dictionary<string, TextBlock>();
            // Null means no output path yet. `syncOut` fills in a default once images exist, and
            // the start handler fills it again if it is still null.
            string outPath = null;
            // Mirrors the page-size toggle (true means A4). Low-dpi warnings are only counted and
            // shown while this is true.
            var a4 = true;
            // Set when a job starts and cleared only inside the Dispatcher callbacks, so a second
            // click during generation does nothing.
            var busy = false;
            // Output path of the last successful run, read by the open-folder button. It is
            // assigned on the worker thread after `ImagesToPdf` returns.
            string lastOutPath = null;

            var wrap = new Border {
                Width = 620, Background = Palette.BrushCard, BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(26, 22, 26, 22), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 18, 0, 18)
            };
            var panel = new StackPanel(); wrap.Child = panel;
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            var headTextPanel = new StackPanel { Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Orientation = Orientation.Horizontal };
            var titleTb = new TextBlock { Text = title, FontSize = 16, FontFamily = Palette.FontMedium, Foreground = Palette.BrushFgStrong };
            headTextPanel.Children.Add(titleTb);
            var descTb = new TextBlock { Text = desc, FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted, Margin = new Thickness(16, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom };
            headTextPanel.Children.Add(descTb);
            head.Children.Add(headTextPanel);
            panel.Children.Add(head);
            panel.Children.Add(VSpace(24));

            // ---- 已选图片列表（有图时显示；无图时让位给拖放区）----
            var listHead = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            // 标题栏让给文字；按钮固定在右上，选好图后也能一键加图
            var listTitle = new TextBlock { Text = "图片", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 100, 0) };
            listHead.Children.Add(listTitle);
            // Its Click handler is the single way into the file dialog. Clicks on the empty drop
            // area re-raise this Click instead of opening a dialog themselves.
            var pick = SegButton("添加图片", false);
            pick.Height = 30; pick.Padding = new Thickness(14, 0, 14, 0);
            pick.HorizontalAlignment = HorizontalAlignment.Right;
            listHead.Children.Add(pick);
            // Starts collapsed; `refresh` shows it only while at least one image is listed.
            listHead.Visibility = System.Windows.Visibility.Collapsed;
            panel.Children.Add(listHead);

            // ---- 图片列表 / 拖放区（无图时整块就是拖放区，有图时换成列表）----
            // 整块可拖放；点击弹出选择框（Background 设成透明才接得到点击）
            var dropHost = new Border { Height = 156, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
            // While the list is empty, clicking anywhere in the drop area goes through the same
            // handler as the "添加图片" button; clicks on a listed row do not.
            dropHost.MouseLeftButtonDown += (s, e) => { if (images.Count == 0) pick.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
            panel.Children.Add(dropHost);
            var rows = new StackPanel();                // 列表行挂在这里
            // Shares one Grid cell with the drop zone inside the fixed-height host, and `refresh`
            // makes exactly one of the two visible. A long list scrolls inside the 156-pixel box
            // instead of growing the card.
            var listScroll = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(6, 4, 6, 4),
                Content = rows,
                Visibility = System.Windows.Visibility.Collapsed
            };
            var hostInner = new Grid();
            // The frame shape and tip TextBlock come back as out parameters: `dropHot` recolours
            // the frame and `showDzTip` writes into the tip.
            var dz = DropZone("把图片拖到这里", "或点这里选择，可按住 Ctrl 多选 · 顺序即页面顺序", out var dzFrame, out var dzTip);
            hostInner.Children.Add(dz);
            hostInner.Children.Add(listScroll);
            dropHost.Child = hostInner;

            // ---- 参数：页面尺寸 + 保存到 ----
            var form = new Grid(); form.Margin = new Thickness(0, 16, 0, 0);
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (var i = 0; i < 2; i++) form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            form.Children.Add(FormLabel("页面尺寸", 0));
            var sizeBox = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(sizeBox, 0); Grid.SetColumn(sizeBox, 1); Grid.SetColumnSpan(sizeBox, 2);
            form.Children.Add(sizeBox);
            // Index 0 is A4 and index 1 follows the image size. `paintSize` and both click
            // handlers rely on this order.
            var sizeBtns = new[] { SegButton("A4 纸张", true), SegButton("跟随图片尺寸", false) };
            foreach (var b in sizeBtns) sizeBox.Children.Add(b);
            var sizeHint = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Text = "图片等比缩放居中，不裁切" };
            sizeBox.Children.Add(sizeHint);

            // This TextBlock also serves as the page's status line (see `status` below). Progress
            // and result messages therefore share it with the output filename, and the next
            // `syncOut` call overwrites them.
            var outText = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Text = "与源文件同目录", ToolTip = "默认输出到源文件所在文件夹" };
            var outBox = new Border {
                Height = 34, CornerRadius = new CornerRadius(6), Background = Palette.BrushWhite,
                BorderBrush = Palette.BrushBorder, BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var outInner = new Grid();
            outInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outInner.Children.Add(outText);
            var changeTb = new TextBlock { Text = "点击更改", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(changeTb, 1);
            outInner.Children.Add(changeTb);
            outBox.Child = outInner;
            outBox.ToolTip = "点这里更换保存位置";
            // Stays collapsed throughout this method; its Click handler holds the change-location
            // logic and is reached by clicking `outBox`.
            var changeOut = new Button { Content = "更改", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushOrangeText, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Template = FlatButtonTemplate(6), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = "更换输出位置", Margin = new Thickness(0), Padding = new Thickness(0), Visibility = System.Windows.Visibility.Collapsed };
            outBox.MouseLeftButtonDown += (s, e) => changeOut.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

            panel.Children.Add(form);

            // ---- 进度条（生成中才显形）+ 状态 + 按钮 ----
            var bar = new Grid { Height = 6, Margin = new Thickness(0, 18, 0, 0), Visibility = System.Windows.Visibility.Collapsed };
            var track = new Border { Background = Palette.BrushBorder, CornerRadius = new CornerRadius(3) }; bar.Children.Add(track);
            // Width is set in absolute pixels from the track's `ActualWidth` by the progress
            // callback; it starts at 0.
            var fill = new Border { Background = Palette.BrushOrange, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 }; bar.Children.Add(fill);
            panel.Children.Add(bar);
            // Alias only: status text lands in the same control that shows the output filename.
            var status = outText;

            panel.Children.Add(HDivider(16, 12));
            // A star column for the save-to row, then auto columns for the open-folder button and
            // the start button.
            var actions = new Grid(); actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.Children.Add(actions);

            // 「保存到」一行放在按钮栏左侧
            var saveRow = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            var saveLabel = new TextBlock { Text = "保存到", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted, VerticalAlignment = VerticalAlignment.Center, Width = 68, Margin = new Thickness(0, 0, 8, 0) };
            saveRow.Children.Add(saveLabel);
            Grid.SetColumn(outBox, 1);
            saveRow.Children.Add(outBox);
            Grid.SetColumn(changeOut, 2);
            saveRow.Children.Add(changeOut);
            Grid.SetColumn(saveRow, 0);
            actions.Children.Add(saveRow);
            // Shown only after a successful run and collapsed again when the list changes or a new
            // run starts, so it always refers to `lastOutPath` for the current list.
            var outBtn = SegButton("打开输出文件夹", false);
            outBtn.HorizontalAlignment = HorizontalAlignment.Left; outBtn.VerticalAlignment = VerticalAlignment.Center; outBtn.Visibility = System.Windows.Visibility.Collapsed;
            Grid.SetColumn(outBtn, 1);
            outBtn.HorizontalAlignment = HorizontalAlignment.Right;
            outBtn.Margin = new Thickness(0, 0, 12, 0);
            actions.Children.Add(outBtn);
            // The primary action. It is disabled while `busy` and re-enabled by both the success
            // and the failure callback.
            var start = new Button { Content = "开始生成", FontSize = 14, FontFamily = Palette.FontMedium, Foreground = Palette.BrushWhite, Background = Palette.BrushOrange, BorderThickness = new Thickness(0), Width = 132, Height = 36, Template = FlatButtonTemplate(8), Cursor = Cursors.Hand };
            Grid.SetColumn(start, 2); actions.Children.Add(start);

            // ---------------- 逻辑 ----------------
            var outCustom = false;
            // Called after every list change and after the save dialog. For example, a custom path
            // set on a two-image list survives removing one image, but removing the last image
            // clears it back to the placeholder.
            Action syncOut = () => {
                // An empty list always clears the path and the custom choice. A non-empty list only
                // gets a default when no path is set, so a custom path survives here.
                if (images.Count == 0) { outPath = null; outCustom = false; }
                else if (outPath == null) { outPath = DefaultImagesToPdfPath(images); }
                // Only the filename is shown; the full path goes into the tooltip.
                outText.Text = outPath == null ? "选好图片后自动填这里" : System.IO.Path.GetFileName(outPath);
                outText.Foreground = outPath == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
                outText.ToolTip = outPath;
            };
            // 把"图片"标题栏改成"图片 · 5 张"，顺便算出有几张打印会糊
            Action updateTitle = null;
            // Declared before assignment so the row button handlers inside the lambda can call
            // `refresh` recursively. `updateTitle` is declared the same way and assigned
            // afterwards, which is why `refresh` checks it for null.
            Action refresh = null;
            refresh = () => {
                // Every row is rebuilt on each change, so numbering, button enablement and the
                // captured indexes always match the current list.
                rows.Children.Clear();
                // Cleared together with the rows so that a late dpi result for a removed image
                // finds no label to update.
                warnLabels.Clear();
                var has = images.Count > 0;
                listHead.Visibility = has ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                dz.Visibility = has ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                listScroll.Visibility = has ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                for (var i = 0; i < images.Count; i++) {
                    // A per-iteration copy is needed because C# `for` loop variables are shared
                    // across iterations. Without it, every button would see the final value of
                    // `i`, which equals `images.Count`.
                    var idx = i;
                    var row = new Border { Height = 28, CornerRadius = new CornerRadius(6), Background = System.Windows.Media.Brushes.Transparent };
                    row.MouseEnter += (s, e) => row.Background = Palette.BrushHoverSubtle;
                    row.MouseLeave += (s, e) => row.Background = System.Windows.Media.Brushes.Transparent;
                    var rowGrid = new Grid();
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // 打印偏糊提示
                    var num = new TextBlock { Text = (idx + 1).ToString(), FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(num, 0); rowGrid.Children.Add(num);
                    var nameText = new TextBlock { Text = System.IO.Path.GetFileName(images[idx]), FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgBody, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), ToolTip = images[idx] };
                    Grid.SetColumn(nameText, 1); rowGrid.Children.Add(nameText);

                    // 列表行靠右是上下移、删的小按钮
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // 「打印偏糊」：铺满 A4 后 dpi 偏低的图片打印会糊
                    var warn = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushWarn, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                    var dpi = 0;
                    // Warns only in A4 mode, for a measured value strictly between 0 and
                    // `LOW_DPI`. A path not yet in `dpis`, or with a value of 0 or below, shows no
                    // warning until `loadDpi` posts a qualifying result.
                    var lowDpi = a4 && dpis.TryGetValue(images[idx], out dpi) && dpi > 0 && dpi < LOW_DPI;
                    if (lowDpi) { warn.Text = "打印偏糊"; warn.ToolTip = "原图分辨率偏低，铺满 A4 只有约 " + dpi + " dpi（低于 " + LOW_DPI + " dpi 打印会糊）。建议换更大的原图，或改成「跟随图片尺寸」。"; }
                    warn.Visibility = lowDpi ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    Grid.SetColumn(warn, 2); rowGrid.Children.Add(warn);
                    // Keyed by path, which is unique in the list, so each row gets exactly one
                    // entry.
                    warnLabels[images[idx]] = warn;
                    var moveBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    var up = MiniGlyphButton("\uE70E", "上移");   // ChevronUp：上移
                    var down = MiniGlyphButton("\uE70D", "下移"); // ChevronDown：下移
                    // The first row cannot move up and the last cannot move down. The handlers
                    // repeat the bounds checks as well.
                    up.IsEnabled = idx > 0;
                    down.IsEnabled = idx < images.Count - 1;
                    up.Click += (ss, ee) => {
                        if (idx <= 0) return;
                        // Swaps with the neighbour, then rebuilds the rows. For example, pressing
                        // up on row 3 (idx 2) exchanges list positions 1 and 2, so that image
                        // becomes page 2.
                        var tmp = images[idx - 1]; images[idx - 1] = images[idx]; images[idx] = tmp;
                        refresh();
                    };
                    down.Click += (ss, ee) => {
                        if (idx >= images.Count - 1) return;
                        var tmp = images[idx + 1]; images[idx + 1] = images[idx]; images[idx] = tmp;
                        refresh();
                    };
                    var rm = MiniGlyphButton("\uE711", "从列表移除");  // Clear
                    rm.Margin = new Thickness(2, 0, 0, 0);
                    rm.Click += (s, e) => {
                        // Bounds check against the current list before removing the captured
                        // index.
                        if (idx < 0 || idx >= images.Count) return;
                        images.RemoveAt(idx);
                        // Unless the user chose a path, the default is dropped so that `syncOut`
                        // recomputes it from the remaining images.
                        if (!outCustom) outPath = null;
                        syncOut();
                        refresh();
                        outBtn.Visibility = System.Windows.Visibility.Collapsed;
                        if (images.Count == 0) SetStatus("还没有选择图片。点右上角「选择图片」，可按住 Ctrl 多选。", 12000, Palette.BrushFgMuted);
                    };
                    moveBtns.Children.Add(up); moveBtns.Children.Add(down); moveBtns.Children.Add(rm);
                    Grid.SetColumn(moveBtns, 3); rowGrid.Children.Add(moveBtns);

                    row.Child = rowGrid;
                    rows.Children.Add(row);
                }
                // Recounts low-dpi images after the rebuild; the null check covers any call made
                // before `updateTitle` is assigned.
                if (updateTitle != null) updateTitle();
            };
            // Uses the same low-dpi rule as the rows. For example, 5 images with 2 low in A4 mode
            // give "图片 · 5 张 · 2 张打印会糊" in warning colour; in follow-image mode the count stays 0
            // and the colour stays muted.
            updateTitle = () => {
                var low = 0;
                for (var i = 0; i < images.Count; i++) {
                    int d;
                    if (a4 && dpis.TryGetValue(images[i], out d) && d > 0 && d < LOW_DPI) low++;
                }
                listTitle.Text = images.Count == 0 ? "图片" : "图片 · " + images.Count + " 张" + (low > 0 ? " · " + low + " 张打印会糊" : "");
                listTitle.Foreground = low > 0 ? Palette.BrushWarn : Palette.BrushFgMuted;
                listTitle.ToolTip = low > 0 ? "标「打印偏糊」的图片原图分辨率偏低，铺满 A4 后不足 " + LOW_DPI + " dpi，屏幕上看得清、打印会糊。" : null;
            };
            // Collects distinct paths not yet in `dpis` and hands the worker a snapshot array, so
            // the thread never reads the live list.
            var loadDpi = new Action(() => {
                var todo = new System.Collections.Generic.List<string>();
                for (var i = 0; i < images.Count; i++) {
                    if (dpis.ContainsKey(images[i])) continue;
                    if (todo.Contains(images[i])) continue;
                    todo.Add(images[i]);
                }
                // Everything is already measured, so no thread is started.
                if (todo.Count == 0) return;
                var arr = todo.ToArray();
                // One background thread per call measures its paths one after another. Being a
                // background thread, it does not keep the process alive on exit.
                new System.Threading.Thread(() => {
                    foreach (var p in arr) {
                        var got = PdfImageWriter.PrintDpiOnA4(p);
                        // Each result is posted on its own, so rows update one at a time while
                        // later images are still being measured. `dpis` and `warnLabels` are
                        // touched only here, on the UI thread.
                        Dispatcher.BeginInvoke(new Action(() => {
                            dpis[p] = got;
                            TextBlock wl;
                            // If the row has been removed in the meantime, only the cache is
                            // updated. The warning is judged by `a4` as it stands when the
                            // callback runs.
                            if (warnLabels.TryGetValue(p, out wl)) {
                                var low = a4 && got > 0 && got < LOW_DPI;
                                wl.Visibility = low ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                                if (low) {
                                    wl.Text = "打印偏糊";
                                    wl.ToolTip = "原图分辨率偏低，铺满 A4 只有约 " + got + " dpi（低于 " + LOW_DPI + " dpi 打印会糊）。建议换更大的原图，或改成「跟随图片尺寸」。";
                                }
                            }
                            updateTitle();
                        }));
                    }
                }) { IsBackground = true }.Start();
            });
            // 布局按钮只决定页面尺寸：选 A4 时图片等比缩放居中铺在 A4 页上；选跟随图片尺寸时页面=原图
            Action<int> paintSize = k => {
                // Only the page size changes here; the rows are redrawn by the click handlers that
                // call this.
                a4 = k == 0;
                for (var i = 0; i < sizeBtns.Length; i++) PaintSeg(sizeBtns[i], i == k);
                sizeHint.Text = a4 ? "图片等比缩放居中，不裁切" : "每页跟图片一样大，无留白";
            };
            // Paints the initial A4 selection to match `a4 = true`.
            paintSize(0);
            // `refresh` is needed because the row warnings and the title count depend on `a4`.
            sizeBtns[0].Click += (s, e) => { paintSize(0); refresh(); };
            sizeBtns[1].Click += (s, e) => { paintSize(1); refresh(); };

            Action<string[]> addPaths = picked => {
                // Sorts only the incoming batch, which is then appended after the images already
                // listed. For example, a list of [b.png] plus a pick of 10.png, 2.png, 1.png ends
                // as b.png followed by the batch in `NaturalCompare` order.
                System.Array.Sort(picked, NaturalCompare);        // 0001.png、0002.png 这类文件名按数字顺序排
                var before = images.Count;
                for (var i = 0; i < picked.Length; i++) {
                    // Uses an exact string match, which also skips repeats within the same batch
                    // because each path is added before the next is checked.
                    if (!images.Contains(picked[i])) images.Add(picked[i]);
                }
                var added = images.Count - before;
                // Every picked path was already listed: the message goes to the status line and
                // nothing else changes.
                if (added == 0) {
                    status.Foreground = Palette.BrushFgMuted;
                    status.Text = "这张（些）图片已经在列表里了。";
                    return;
                }
                if (!outCustom) outPath = null;
                syncOut();
                refresh();
                loadDpi();  // 异步量出每张的 dpi；量好再回填提示，不让列表等
                outBtn.Visibility = System.Windows.Visibility.Collapsed;
            };

            Action addByDialog = () => {
                var d = new Microsoft.Win32.OpenFileDialog {
                    Title = "选择要转成 PDF 的图片（按住 Ctrl 可多选）",
                    Filter = "图片 (*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|所有文件 (*.*)|*.*",
                    Multiselect = true
                };
                // `ShowDialog` returns a nullable bool; cancel and close both leave the list
                // untouched.
                if (d.ShowDialog(this) != true) return;
                addPaths(d.FileNames);
            };
            pick.Click += (s, e) => addByDialog();
            // 点拖放区也能弹出选择框
            dz.MouseLeftButtonUp += (s, e) => { if (images.Count == 0) addByDialog(); };
            // Highlights the drop frame while an acceptable drag hovers over it and restores it on
            // leave or drop.
            Action<bool> dropHot = on => {
                dzFrame.Stroke = on ? Palette.BrushOrange : Palette.BrushBorder;
                dzFrame.StrokeThickness = on ? 2 : 1;
                dzFrame.Fill = on ? Palette.BrushOrangeLight : Palette.BrushBgMain;
            };
            // After 4 seconds it hides the tip and calls `updateTitle`, which restores the title
            // text and colour that `showDzTip` may have overwritten.
            var dzTipTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            dzTipTimer.Tick += (s, e) => { dzTipTimer.Stop(); dzTip.Visibility = Visibility.Collapsed; if (updateTitle != null) updateTitle(); };
            // Restarting the timer gives each new message a full 4 seconds. When the list is
            // showing, the drop zone is hidden, so the message goes to the list title in error
            // colour instead.
            Action<string> showDzTip = msg => {
                dzTipTimer.Stop();
                if (dz.Visibility == Visibility.Visible) { dzTip.Text = msg; dzTip.Visibility = Visibility.Visible; }
                else { listTitle.Text = msg; listTitle.Foreground = Palette.BrushError; }  // 拖放区藏起来时改用标题栏
                dzTipTimer.Start();
            };
            dropHost.AllowDrop = true;
            // Accepts only file drops, as a copy, and marks the event handled so the highlight
            // follows whether the drag is acceptable.
            dropHost.DragOver += (ds, ev) => { ev.Effects = ev.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; ev.Handled = true; dropHot(ev.Effects != DragDropEffects.None); };
            dropHost.DragLeave += (ds, ev) => dropHot(false);
            dropHost.Drop += (ds, ev) => {
                ev.Handled = true;
                dropHot(false);
                // The data is read as a string array of paths; anything else, or an empty array,
                // ends the drop quietly.
                var paths = ev.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                if (paths == null || paths.Length == 0) return;
                // Non-image files in a mixed drop are silently left out. Only a drop with no
                // images at all shows the tip.
                var imgs = KeepByExt(paths, IMAGE_EXTS);
                if (imgs.Length == 0) { showDzTip("只支持图片：jpg / png / bmp / gif / tif。"); return; }
                addPaths(imgs);
            };

            // Requires at least one image. The save dialog is seeded with the current output
            // filename and folder, and cancelling keeps the existing path.
            changeOut.Click += (s, e) => {
                if (images.Count == 0) { new InfoDialog(this, "还没选图片", "请先点右上角「选择图片」。").ShowDialog(); return; }
                var d = new Microsoft.Win32.SaveFileDialog {
                    Title = "PDF 存到哪里",
                    Filter = "PDF 文件 (*.pdf)|*.pdf",
                    FileName = System.IO.Path.GetFileName(outPath),
                    InitialDirectory = System.IO.Path.GetDirectoryName(outPath)
                };
                if (d.ShowDialog(this) != true) return;
                // Marking the path as custom makes `syncOut` and later list changes keep it.
                outPath = d.FileName;
                outCustom = true;
                syncOut();
            };
            // Opens Explorer with the last output file selected; any failure to launch is ignored.
            outBtn.Click += (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + lastOutPath + "\""); } catch { } };

            // The checks run in order: busy, empty list, licence quota, then a default output path
            // if none is set yet.
            start.Click += (s, e) => {
                if (busy) return;
                if (images.Count == 0) { new InfoDialog(this, "还没选图片", "请先点右上角「选择图片」。").ShowDialog(); return; }
                // Only a non-activated licence with no runs left today is blocked. The run is
                // counted later, in the success callback.
                if (!License.Activated && License.RemainingToday() <= 0) { new ActivationDialog(this).ShowDialog(); return; }
                if (outPath == null) outPath = DefaultImagesToPdfPath(images);

                var req = new ImageToPdfRequest();
                // A copy, so reordering or removing images during generation does not affect the
                // running job.
                req.Images = new System.Collections.Generic.List<string>(images);
                req.A4 = a4;
                req.MarginPt = 0;
                req.OutPath = outPath;

                // Locks the start button and resets the progress bar before the worker starts.
                busy = true;
                start.IsEnabled = false;
                fill.Width = 0;
                bar.Visibility = System.Windows.Visibility.Visible;
                outBtn.Visibility = System.Windows.Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在准备…";

                new System.Threading.Thread(() => {
                    try {
                        // Called from the worker and posted to the UI thread. The bar width is
                        // proportional, for example 3 of 12 pages on a 400-pixel track gives 100
                        // pixels; nothing is drawn while the track has not been laid out.
                        Action<int, int> onProgress = (done, total) => Dispatcher.BeginInvoke(new Action(() => {
                            status.Text = "正在生成 " + done + " / " + total + " 页…";
                            if (track.ActualWidth > 0) fill.Width = track.ActualWidth * done / total;
                        }));
                        // Blocks this worker until the PDF is written. Any exception goes to the
                        // catch below, so neither the quota nor the open-folder button changes on
                        // failure.
                        var r = PdfCompose.ImagesToPdf(req, onProgress);
                        lastOutPath = req.OutPath;
                        Dispatcher.BeginInvoke(new Action(() => {
                            // 生成成功后才扣次数、刷新额度行
                            License.Consume();
                            RefreshQuotaLine();
                            busy = false;
                            start.IsEnabled = true;
                            // Fills the bar completely on success, whatever the last progress
                            // value was.
                            fill.Width = track.ActualWidth;
                            var msg = "已生成 " + r.Pages + " 页 PDF";
                            status.Foreground = Palette.BrushGreen;
                            status.Text = msg + " → " + System.IO.Path.GetFileName(req.OutPath);
                            status.ToolTip = req.OutPath;
                            outBtn.Visibility = System.Windows.Visibility.Visible;
                            SetStatus(msg, 9000);
                        }));
                    } catch (Exception ex) {
                        // 先落局部再捕获进回调
                        var failMsg = ex.Message;
                        // Clears `busy` and re-enables start so the user can retry; the full error
                        // text goes to the window-level status.
                        Dispatcher.BeginInvoke(new Action(() => {
                            busy = false;
                            start.IsEnabled = true;
                            status.Foreground = Palette.BrushError;
                            status.Text = "生成失败";
                            SetStatus("生成失败：" + failMsg, 15000, Palette.BrushError);
                        }));
                    }
                }) { IsBackground = true }.Start();
            };

            // The initial build with an empty list shows the drop zone and hides the list header
            // and the scroll view.
            refresh();
            // The caller receives the card; every handler above stays alive through the closures
            // attached to its controls.
            return wrap;
        }
    }
}
