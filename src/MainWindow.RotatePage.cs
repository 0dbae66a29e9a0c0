/*
 * Builds the rotate-PDF page as one card whose event handlers share their state through local
 * variables captured by closures, so each call holds its own selection, angle and progress. The
 * user picks either one PDF (by clicking the box or dropping a file) or a whole folder, chooses
 * 90°, 180° or 270°, and can pick an output location. While no location is chosen, syncOut fills
 * in defaults, and updatePreview describes what a run will do. Page counting and the rotation
 * itself run on background threads, and their results come back to the UI through
 * Dispatcher.BeginInvoke. The busy flag makes start, drops and output changes do nothing while a
 * rotation is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the finished card. Everything the handlers below need is declared inside this
    /// method, so building the page twice gives two independent pages.
    /// </summary>
    private UIElement BuildRotatePage(string glyph, string title, string desc)
    {
        string filePath = null, folderPath = null;
        List<string> batchFiles = new List<string>();
        // degrees starts at 90 to match seg90, which is created in its selected state.
        int pageCount = -1, degrees = 90;
        // outPicked means the user chose the output location. While it is false, syncOut keeps
        // replacing outPath and outDir with defaults derived from the current source.
        bool isBatch = false, busy = false, outPicked = false;
        // lastOpenDir is set only after a successful run and is the folder the open-output button
        // shows in Explorer.
        string outPath = null, outDir = null, lastOpenDir = null;

        var card = new Border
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
        var body = new StackPanel();
        card.Child = body;

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        var titlePanel = new StackPanel { Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Orientation = Orientation.Horizontal };
        titlePanel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontFamily = Palette.FontMedium, Foreground = Palette.BrushFgStrong });
        titlePanel.Children.Add(new TextBlock
        {
            Text = desc, FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
            Margin = new Thickness(16, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom
        });
        header.Children.Add(titlePanel);
        body.Children.Add(header);
        body.Children.Add(VSpace(24));

        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int i = 0; i < 3; i++) form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        form.Children.Add(FormLabel("文件", 0));
        // 文件选择框：整块点它就选文件；右边的「点这里选择文件夹」用来选文件夹。
        var filePick = new Border
        {
            Height = 34, CornerRadius = new CornerRadius(6), Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder,
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 12),
            ToolTip = "点这里选择要旋转的 PDF，也可以直接把文件拖进来"
        };
        // Spanning columns 1 and 2 lets the pick box also cover the auto-width third column that
        // the hidden pickDir button occupies.
        Grid.SetRow(filePick, 0); Grid.SetColumn(filePick, 1); Grid.SetColumnSpan(filePick, 2);
        form.Children.Add(filePick);
        var fileRow = new Grid();
        fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filePick.Child = fileRow;
        var filePlaceholder = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0), IsHitTestVisible = true };
        var pickPlus = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Palette.BrushOrange,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        };
        pickPlus.Child = new TextBlock { Text = "+", FontSize = 13, FontFamily = Palette.FontMedium, Foreground = Palette.BrushWhite, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        filePlaceholder.Children.Add(pickPlus);
        var fileText = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Text = "点这里选择文件，或把 PDF 拖进来" };
        filePlaceholder.Children.Add(fileText);
        fileRow.Children.Add(filePlaceholder);
        var pickDivider = new Border
        {
            Width = 1, Height = 20, Background = Palette.BrushBorder, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0), Visibility = Visibility.Collapsed
        };
        Grid.SetColumn(pickDivider, 1);
        fileRow.Children.Add(pickDivider);
        var pickDirLink = new TextBlock
        {
            Text = "点这里选择文件夹", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushOrangeText,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), Cursor = Cursors.Hand,
            Background = Brushes.Transparent, Visibility = Visibility.Collapsed,
            ToolTip = "选一个文件夹，里面的 PDF 一起处理"
        };
        Grid.SetColumn(pickDirLink, 2);
        fileRow.Children.Add(pickDirLink);
        // pickFile is never shown. A click anywhere on filePick raises its Click event, so the
        // open-file logic lives in a single handler.
        var pickFile = SegButton("选 PDF", false);
        pickFile.Visibility = Visibility.Collapsed;
        form.Children.Add(pickFile);
        filePick.MouseLeftButtonDown += (s, e) => pickFile.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // 「选文件夹」按钮本身不显示，由文件框右边的文字链接触发。
        var pickDir = SegButton("选文件夹", false);
        pickDir.Height = 34; pickDir.Width = 88;
        pickDir.Margin = new Thickness(0, 0, 0, 12);
        pickDir.HorizontalAlignment = HorizontalAlignment.Right;
        pickDir.Visibility = Visibility.Collapsed;
        // The link and divider were created collapsed and are switched on here, which makes the
        // link the only visible way to reach pickDir.
        pickDirLink.Visibility = Visibility.Visible;
        pickDivider.Visibility = Visibility.Visible;
        pickDirLink.MouseLeftButtonDown += (s, e) =>
        {
            // pickDirLink sits inside filePick. Without marking the event handled, it would bubble
            // up to filePick's handler and open the file dialog right after the folder picker.
            e.Handled = true;
            pickDir.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        form.Children.Add(pickDir);

        form.Children.Add(FormLabel("旋转方向", 1));
        var dirPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(dirPanel, 1); Grid.SetColumn(dirPanel, 1); Grid.SetColumnSpan(dirPanel, 2);
        form.Children.Add(dirPanel);

        var seg90 = SegButton("90°", true);
        var seg180 = SegButton("180°", false);
        var seg270 = SegButton("270°", false);
        seg90.Width = 72; seg180.Width = 72; seg270.Width = 72;
        seg90.Margin = new Thickness(0, 0, 8, 0);
        dirPanel.Children.Add(seg90);
        seg180.Margin = new Thickness(0, 0, 8, 0);
        dirPanel.Children.Add(seg180);
        seg270.Margin = new Thickness(0, 0, 14, 0);
        dirPanel.Children.Add(seg270);
        var angleHint = new TextBlock
        {
            Text = "顺时针为 90°，逆时针选 270°", Margin = new Thickness(4, 0, 0, 0),
            FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center
        };
        dirPanel.Children.Add(angleHint);

        var outText = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Text = "与源文件同目录", ToolTip = "默认输出到源文件所在文件夹" };
        var outBox = new Border
        {
            Height = 34, CornerRadius = new CornerRadius(6), Background = Palette.BrushWhite, BorderBrush = Palette.BrushBorder,
            BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0), Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var outGrid = new Grid();
        outGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outGrid.Children.Add(outText);
        var changeHint = new TextBlock
        {
            Text = "点击更改", FontFamily = Palette.FontMedium, FontSize = 13,
            Foreground = Palette.BrushFgFaint, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(changeHint, 1);
        outGrid.Children.Add(changeHint);
        outBox.Child = outGrid;
        outBox.ToolTip = "点这里更换保存位置";
        // changeOut stays collapsed. Clicking outBox raises its Click event, so the
        // output-choosing logic runs from the box.
        var changeOut = new Button
        {
            Content = "更改", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushOrangeText,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0), Padding = new Thickness(0),
            Template = FlatButtonTemplate(6), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "更换输出位置", Visibility = Visibility.Collapsed
        };
        outBox.MouseLeftButtonDown += (s, e) => changeOut.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        body.Children.Add(form);

        var preview = new TextBlock
        {
            FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgFaint, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 6, 0, 0), Text = "选好后，这里会显示要转哪些内容。", Visibility = Visibility.Collapsed
        };
        body.Children.Add(preview);

        // ===== 进度条 =====
        Grid progressBarGrid = new Grid { Height = 6, Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Collapsed };
        Border progressTrack = new Border
        {
            Background = Palette.BrushBorder,
            CornerRadius = new CornerRadius(3)
        };
        progressBarGrid.Children.Add(progressTrack);
        // The fill width is set in pixels from the track's ActualWidth during progress updates. It
        // starts at 0 so the bar begins empty.
        Border progressBarFill = new Border
        {
            Background = Palette.BrushOrange,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0
        };
        progressBarGrid.Children.Add(progressBarFill);
        body.Children.Add(progressBarGrid);

        // status is the same TextBlock as outText. Progress, warnings and results therefore
        // replace the save-location text inside the output box until refreshOut writes the
        // location back.
        TextBlock status = outText;
        body.Children.Add(HDivider(16, 12));

        var actionRow = new Grid();
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(actionRow);

        var leftRow = new Grid();
        leftRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        leftRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        leftRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        leftRow.VerticalAlignment = VerticalAlignment.Center;
        leftRow.Margin = new Thickness(0, 0, 12, 0);
        var saveLabel = new TextBlock
        {
            Text = "保存到", FontFamily = Palette.FontMedium, FontSize = 13, Foreground = Palette.BrushFgMuted,
            VerticalAlignment = VerticalAlignment.Center, Width = 68, Margin = new Thickness(0, 0, 8, 0)
        };

        leftRow.Children.Add(saveLabel);
       
        Grid.SetColumn(outBox, 1);
        leftRow.Children.Add(outBox);
        Grid.SetColumn(changeOut, 2);
        leftRow.Children.Add(changeOut);
        Grid.SetColumn(leftRow, 0);
        actionRow.Children.Add(leftRow);

        var outBtn = SegButton("打开输出文件夹", false);
        outBtn.Margin = new Thickness(0);
        outBtn.HorizontalAlignment = HorizontalAlignment.Left;
        outBtn.VerticalAlignment = VerticalAlignment.Center;
        outBtn.Visibility = Visibility.Collapsed;
        Grid.SetColumn(outBtn, 1);
        outBtn.HorizontalAlignment = HorizontalAlignment.Right;
        outBtn.Margin = new Thickness(0, 0, 12, 0);
        actionRow.Children.Add(outBtn);

        var start = new Button
        {
            Content = "开始旋转", FontSize = 14, FontFamily = Palette.FontMedium, Foreground = Palette.BrushWhite,
            Background = Palette.BrushOrange, BorderThickness = new Thickness(0),
            Width = 132, Height = 36, Template = FlatButtonTemplate(8), Cursor = Cursors.Hand
        };
        Grid.SetColumn(start, 2);
        actionRow.Children.Add(start);

        // 「保存到」：单个文件显示 outPath；选了文件夹时显示 outDir。
        Action refreshOut = () =>
        {
            // The location shown depends on the mode. A folder run uses outDir and a single file
            // uses outPath, so the value left over from the other mode is never displayed.
            string show = isBatch ? outDir : outPath;
            // With nothing chosen, the text is faint placeholder text. In folder mode it asks the
            // user to pick a folder first. In single mode it says the output goes next to the
            // source.
            outText.Text = show != null ? show : (isBatch ? "选好文件夹后自动填这里" : "与源文件同目录");
            outText.ToolTip = show;
            outText.Foreground = show != null ? Palette.BrushFgBody : Palette.BrushFgFaint;
        };
        Action syncOut = () =>
        {
            // Once the user has chosen an output, it is kept as is. Otherwise the mode's own
            // target is recomputed and the other mode's target is cleared. Both stay null while no
            // source is selected.
            if (!outPicked)
            {
                if (isBatch) { outPath = null; outDir = folderPath != null ? DefaultRotateDir(folderPath) : null; }
                else { outDir = null; outPath = filePath != null ? DefaultRotatePath(filePath) : null; }
            }
            refreshOut();
        };
        Action updatePreview = () =>
        {
            // The preview is hidden until the current mode has a source: a folder in batch mode, a
            // file otherwise.
            if ((isBatch && folderPath == null) || (!isBatch && filePath == null)) { preview.Visibility = Visibility.Collapsed; return; }
            preview.Visibility = Visibility.Visible;
            if (isBatch)
            {
                // An empty folder is reported in the error colour, and the function returns before
                // it would read outDir.
                if (batchFiles.Count == 0) { preview.Foreground = Palette.BrushError; preview.Text = "这个文件夹里没有 PDF 文件。"; return; }
                preview.Foreground = Palette.BrushFgMuted;
                // Example: 12 PDFs at 180° into a folder named out gives "12 个 PDF → 全部顺时针旋转
                // 180°，逐个另存到「out」". Path.GetFileName takes the last segment of outDir.
                preview.Text = batchFiles.Count + " 个 PDF → 全部顺时针旋转 " + degrees + "°，逐个另存到「" + Path.GetFileName(outDir) + "」";
                return;
            }
            // pageCount stays -1 until the background read finishes, and a failed read gives 0.
            if (pageCount <= 0)
            {
                // A count below zero means reading is still in progress, and zero means the read
                // failed.
                preview.Foreground = Palette.BrushFgFaint; preview.Text = pageCount < 0 ? "正在读取页数…" : "读取页数失败";
                return;
            }
            preview.Foreground = Palette.BrushFgMuted;
            // Rotation keeps the page count, so the same number appears on both sides. For
            // example, 8 pages at 90° reads "共 8 页 → … 90°，输出仍是 8 页".
            preview.Text = "共 " + pageCount + " 页 → 每页顺时针旋转 " + degrees + "°，输出仍是 " + pageCount + " 页";
        };

        Action paintAngles = () =>
        {
            // Exactly one of the three buttons is painted as selected, because degrees only ever
            // holds 90, 180 or 270.
            PaintSeg(seg90, degrees == 90);
            PaintSeg(seg180, degrees == 180);
            PaintSeg(seg270, degrees == 270);
            // Changing the angle hides the open-output button from the previous run and refreshes
            // the preview text with the new angle.
            outBtn.Visibility = Visibility.Collapsed;
            updatePreview();
        };

        changeOut.Click += (s, e) =>
        {
            // Changing the output mid-run is ignored, because the running thread has already
            // copied the target path.
            if (busy) return;
            if (isBatch)
            {
                string startDir = outDir;
                // With no output folder yet, the folder picker starts in the parent of the source
                // folder.
                if (startDir == null && folderPath != null) startDir = Path.GetDirectoryName(folderPath);
                string pick = FolderPicker.Pick(this, "旋转结果存到哪个文件夹", startDir);
                // A cancelled picker returns null and leaves the current output unchanged.
                if (pick == null) return;
                outDir = pick; outPicked = true; refreshOut(); updatePreview();
                bool same = false;
                // Both paths are made absolute and lose a trailing backslash before a
                // case-insensitive compare, so "C:\Docs\" and "c:\docs" count as the same folder.
                // Any exception from GetFullPath, for example when folderPath is null, is
                // swallowed and leaves same false.
                try { string a = Path.GetFullPath(pick).TrimEnd('\\'), b = Path.GetFullPath(folderPath).TrimEnd('\\'); same = string.Equals(a, b, StringComparison.OrdinalIgnoreCase); } catch (Exception) { }
                // This warning is written through status, so it replaces the path that refreshOut
                // just put into the output box.
                if (same) { status.Foreground = Palette.BrushWarn; status.ToolTip = "建议点这里换一个单独的子文件夹，免得和原来的文件混在一起。"; status.Text = "存到源文件夹，会和原文件混在一起"; }
            }
            else
            {
                // In single mode there is no output to change until a file has been chosen.
                if (filePath == null) { new InfoDialog(this, "还没选择文件", "请先点「选 PDF」。").ShowDialog(); return; }
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "旋转后的 PDF 存到哪里",
                    Filter = "PDF 文件 (*.pdf)|*.pdf", DefaultExt = "pdf", AddExtension = true,
                    FileName = outPath != null ? Path.GetFileName(outPath) : Path.GetFileNameWithoutExtension(filePath) + "_旋转.pdf",
                    InitialDirectory = outPath != null ? Path.GetDirectoryName(outPath) : Path.GetDirectoryName(filePath)
                };
                if (dlg.ShowDialog(this) != true) return;
                // The source may not be overwritten. The check is a case-insensitive string
                // compare of the full paths from the dialog and the stored filePath.
                if (string.Equals(dlg.FileName, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    new InfoDialog(this, "不能存成原文件", "旋转结果要另存一个名字，原文件保持原样不动。").ShowDialog(); return;
                }
                // After a valid choice, outPicked stops syncOut from replacing this path with the
                // default.
                outPath = dlg.FileName; outPicked = true; refreshOut(); updatePreview();
            }
        };

        // 选 PDF 和拖进来的 PDF 都走这里。
        Action<string> useFile = picked =>
        {
            // Choosing a file always leaves folder mode and drops any output the user chose
            // earlier, so the default is worked out again for the new file.
            isBatch = false; outPicked = false; folderPath = null; batchFiles = new List<string>();
            filePath = picked; pageCount = -1;
            syncOut();
            pickPlus.Visibility = Visibility.Collapsed;
            // The name is shown with a "reading" suffix at once, and the background read below
            // replaces it with the page count or a failure note.
            fileText.Text = Path.GetFileName(filePath) + " · 读取页数…";
            fileText.Foreground = Palette.BrushFgBody; fileText.ToolTip = filePath; pickPlus.Visibility = Visibility.Collapsed;
            updatePreview();
            outBtn.Visibility = Visibility.Collapsed;
            status.Foreground = Palette.BrushFgMuted; status.Text = "正在读取页数…";
            // asked captures the path this read belongs to. The UI callback compares it with
            // filePath to tell whether the result is still wanted.
            string asked = filePath;
            new Thread(() =>
            {
                // Counting runs on a background thread so a large or slow file does not freeze the
                // window. Its result reaches UI state only through the dispatcher.
                int n = PdfCompose.CountPages(asked);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If another file was chosen meanwhile, or folder mode cleared filePath, the
                    // result is dropped. This keeps an older, slower read from overwriting a newer
                    // selection.
                    if (asked != filePath) return;
                    // Clearing status empties the output box text that refreshOut (inside syncOut)
                    // has just written, until the next refresh.
                    pageCount = n; syncOut(); pickPlus.Visibility = Visibility.Collapsed; status.Text = "";
                    fileText.Text = Path.GetFileName(asked) + (n > 0 ? " · " + n + " 页" : " · 读取页数失败");
                    updatePreview();
                    // A count of zero or less also shows a longer-lived notice through SetStatus,
                    // with a hint about damaged or password-protected files.
                    if (n <= 0) SetStatus("读不出页数：文件可能已损坏或需要密码。", 12000, Palette.BrushFgMuted);
                }));
            }) { IsBackground = true }.Start();
        };
        pickFile.Click += (s, e) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "选择要旋转的 PDF", Filter = "PDF 文件 (*.pdf)|*.pdf", Multiselect = false };
            if (dlg.ShowDialog(this) == true) useFile(dlg.FileName);
        };

        // Dropped files are handled here so the window does not open them in the reader; a drop
        // while busy is ignored.
        card.AllowDrop = true;
        card.DragOver += (s, e) =>
        {
            // Only file drops show the copy cursor. Anything else shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        card.Drop += (s, e) =>
        {
            e.Handled = true;
            string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (busy || dropped == null) return;
            // KeepByExt filters the drop by PDF extension, and only the first PDF is used.
            // Dropping three PDFs loads just the first one, and a drop with no PDF changes
            // nothing.
            string[] pdfs = KeepByExt(dropped, PDF_EXTS);
            if (pdfs.Length > 0) useFile(pdfs[0]);
        };

        pickDir.Click += (s, e) =>
        {
            string startDir = folderPath;
            if (startDir == null && filePath != null) startDir = Path.GetDirectoryName(filePath);
            // The picker starts in the current folder, or in the folder of the chosen file when
            // switching from single mode.
            string pick = FolderPicker.Pick(this, "选择要批量旋转的文件夹", startDir);
            if (pick == null) return;
            isBatch = true; outPicked = false; filePath = null; pageCount = -1;
            // The PDF list is built here on the UI thread when the folder is picked. A start run
            // then reports how many files the folder held at that time.
            folderPath = pick; batchFiles = PdfCompose.ListPdfFiles(pick);
            syncOut();
            // The box shows the folder name with a PDF count, for example "scans · 5 个 PDF".
            pickPlus.Visibility = Visibility.Collapsed; fileText.Text = Path.GetFileName(pick) + (batchFiles.Count > 0 ? " · " + batchFiles.Count + " 个 PDF" : " · 没有 PDF");
            fileText.Foreground = Palette.BrushFgBody; fileText.ToolTip = pick; pickPlus.Visibility = Visibility.Collapsed;
            updatePreview();
            outBtn.Visibility = Visibility.Collapsed;
            if (batchFiles.Count == 0) SetStatus("这个文件夹里没有 PDF 文件，换一个试试。", 12000, Palette.BrushFgMuted);
        };

        // Clicking the button that is already selected does nothing, so the output button and
        // preview are left alone.
        seg90.Click += (s, e) => { if (degrees != 90) { degrees = 90; paintAngles(); } };
        seg180.Click += (s, e) => { if (degrees != 180) { degrees = 180; paintAngles(); } };
        seg270.Click += (s, e) => { if (degrees != 270) { degrees = 270; paintAngles(); } };

        // The path is quoted so Explorer gets a folder with spaces as one argument. Any failure to
        // launch Explorer is swallowed.
        outBtn.Click += (s, e) => { try { if (!string.IsNullOrEmpty(lastOpenDir)) Process.Start("explorer.exe", "\"" + lastOpenDir + "\""); } catch (Exception) { } };

        start.Click += (s, e) =>
        {
            // The checks run in order: no second run, then a source for the current mode, then a
            // non-empty folder, then the daily quota for an unactivated licence. Each failure
            // stops the run before busy is set.
            if (busy) return;
            if (isBatch && folderPath == null) { new InfoDialog(this, "还没选择文件夹", "请先点「选文件夹」。").ShowDialog(); return; }
            if (!isBatch && filePath == null) { new InfoDialog(this, "还没选择文件", "请先点「选 PDF」。").ShowDialog(); return; }
            if (isBatch && batchFiles.Count == 0) { status.Foreground = Palette.BrushError; status.Text = "这个文件夹里没有 PDF 文件。"; return; }
            if (!License.Activated && License.RemainingToday() <= 0) { new ActivationDialog(this).ShowDialog(); return; }

            // syncOut runs again so the targets are the defaults for the current source unless the
            // user picked one. The values copied below are then final.
            syncOut();
            busy = true;
            start.IsEnabled = false; progressBarFill.Width = 0;
            progressBarGrid.Visibility = Visibility.Visible;
            outBtn.Visibility = Visibility.Collapsed;
            status.Foreground = Palette.BrushFgMuted; status.Text = "正在旋转…";

            // The worker thread gets copies of the current mode, paths and angle. Changing the
            // selection during a run does not affect the files being written.
            bool batch = isBatch;
            string srcFile = filePath, srcDir = folderPath, targetFile = outPath, targetDir = outDir;
            int deg = degrees;
            new Thread(() =>
            {
                try
                {
                    if (batch)
                    {
                        RotateBatchResult r = PdfCompose.RotateFolder(srcDir, deg, targetDir, (done, total, name) =>
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                status.Text = "正在旋转 " + done + " / " + total + " 个文件…";
                                // The fill is a fraction of the track width. With a 568-pixel
                                // track after 3 of 4 files, it is 568 * 3 / 4 = 426 pixels. Before
                                // the first layout, ActualWidth is 0 and the update is skipped.
                                if (progressTrack.ActualWidth > 0) progressBarFill.Width = progressTrack.ActualWidth * done / total;
                            })));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The quota is consumed once per successful run, whether it rotated
                            // one file or a whole folder, and the quota line is refreshed
                            // afterwards.
                            License.Consume(); RefreshQuotaLine();
                            busy = false; start.IsEnabled = true; progressBarFill.Width = progressTrack.ActualWidth; lastOpenDir = r.OutDir;
                            // Example: 10 files with 2 skipped gives "已旋转 8 个文件，跳过 2 个（加密或损坏）",
                            // assuming the two lists split the folder's files.
                            string text = "已旋转 " + r.OutPaths.Count + " 个文件";
                            if (r.Skipped.Count > 0) text += "，跳过 " + r.Skipped.Count + " 个（加密或损坏）";
                            // Red means nothing was written, amber means some files were skipped,
                            // and green means every file went through.
                            status.Foreground = r.OutPaths.Count == 0 ? Palette.BrushError : r.Skipped.Count > 0 ? Palette.BrushWarn : Palette.BrushGreen;
                            status.Text = text;
                            // The tooltip shows the output folder, and on a second line the names
                            // of any skipped files, joined with the Chinese list comma.
                            status.ToolTip = r.OutDir + (r.Skipped.Count > 0 ? "\r\n跳过：" + string.Join("、", r.Skipped.ToArray()) : "");
                            // The open-output button appears only when at least one file was
                            // written, because otherwise the folder has nothing new to show.
                            if (r.OutPaths.Count > 0) { outBtn.Visibility = Visibility.Visible; }
                            SetStatus(text, 9000);
                        }));
                    }
                    else
                    {
                        // Per-page progress comes back as (done, total) and drives the same status
                        // text and bar as folder mode, counting pages instead of files.
                        ComposeResult r = PdfCompose.RotateDocument(srcFile, null, deg, targetFile, (done, total) =>
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                status.Text = "正在旋转第 " + done + " / " + total + " 页…";
                                if (progressTrack.ActualWidth > 0) progressBarFill.Width = progressTrack.ActualWidth * done / total;
                            })));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            License.Consume(); RefreshQuotaLine();
                            busy = false; start.IsEnabled = true; progressBarFill.Width = progressTrack.ActualWidth;
                            // The open-output button opens the folder that holds the written file,
                            // taken from the result rather than the requested target.
                            lastOpenDir = Path.GetDirectoryName(r.OutPath);
                            status.Foreground = Palette.BrushGreen;
                            status.Text = "已旋转 " + r.Pages + " 页 → " + Path.GetFileName(r.OutPath);
                            status.ToolTip = r.OutPath;
                            outBtn.Visibility = Visibility.Visible;
                            SetStatus("已旋转 " + r.Pages + " 页", 9000);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // The message is read on the worker thread, and only the string is passed to
                    // the UI callback.
                    string failMsg = ex.Message;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // On failure busy is cleared and start is enabled again, but
                        // License.Consume is not called, so a failed run does not use up the
                        // quota.
                        busy = false; start.IsEnabled = true; status.Foreground = Palette.BrushError; status.Text = "旋转失败";
                        SetStatus("旋转失败：" + failMsg, 15000, Palette.BrushError);
                    }));
                }
            }) { IsBackground = true }.Start();
        };

        // The caller places the returned card in the window. All the handlers above stay attached
        // to its elements.
        return card;
    }
}
}
