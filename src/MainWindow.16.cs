using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        private sealed partial class bo
        {
            internal sealed partial class br
            {
                public void Run()
                {
                    try
                    {
                        if (batch)
                        {
                            List<string> files = PdfCompose.ListPdfFiles(srcDir);
                            var r = new CompressBatchResult();
                            r.OutDir = targetDir;
                            if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                            for (int i = 0; i < files.Count; i++)
                            {
                                string src = files[i];
                                string name = Path.GetFileName(src);
                                string shown = name;
                                int idx = i;
                                pl.oo.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    pl.status.Text = "正在压缩 " + (idx + 1) + " / " + files.Count + " 个文件 · " + shown;
                                    if (pl.track.ActualWidth > 0) pl.fill.Width = pl.track.ActualWidth * idx / files.Count;
                                }));
                                long srcBytes = 0;
                                try { srcBytes = new FileInfo(src).Length; }
                                catch { }
                                string stem = Path.GetFileNameWithoutExtension(src) + "_压缩";
                                string dst = Path.Combine(targetDir, stem + ".pdf");
                                if (File.Exists(dst)) dst = Path.Combine(targetDir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
                                try
                                {
                                    CompressResult stat = PdfCompress.Compress(src, null, lv, dst, null);
                                    var item = new CompressBatchItem { SrcPath = src, SrcBytes = srcBytes, Stat = stat };
                                    if (stat.NoGain)
                                    {
                                        item.NoGain = true;
                                        r.NoGainCount++;
                                        r.SrcTotal += srcBytes;
                                        r.OutTotal += srcBytes;
                                    }
                                    else
                                    {
                                        item.OutPath = dst;
                                        item.OutBytes = stat.OutBytes;
                                        r.SrcTotal += srcBytes;
                                        r.OutTotal += stat.OutBytes;
                                    }
                                    r.Items.Add(item);
                                }
                                catch (PdfOpenException) { r.Skipped.Add(name); }
                            }
                            pl.oo.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                License.Consume();
                                pl.oo.RefreshQuotaLine();
                                pl.busy = false;
                                pl.start.IsEnabled = true;
                                pl.fill.Width = pl.track.ActualWidth;
                                pl.lastOpenDir = r.OutDir;
                                int made = r.DoneCount - r.NoGainCount;
                                string msg;
                                if (made <= 0 && r.NoGainCount > 0)
                                {
                                    pl.status.Foreground = Palette.BrushWarn;
                                    msg = "这 " + r.NoGainCount + " 个文件已经很精简了，压完不会更小";
                                }
                                else if (r.SavedPercent < 2)
                                {
                                    pl.status.Foreground = Palette.BrushWarn;
                                    msg = "已处理 " + made + " 个 · " + SizeText(r.SrcTotal) + " → " + SizeText(r.OutTotal) + "，几乎没变小";
                                }
                                else
                                {
                                    pl.status.Foreground = r.Skipped.Count > 0 || r.NoGainCount > 0 ? Palette.BrushWarn : Palette.BrushGreen;
                                    msg = "已压缩 " + made + " 个 · " + SizeText(r.SrcTotal) + " → " + SizeText(r.OutTotal) + "（省 " + r.SavedPercent.ToString("F0") + "%）";
                                }
                                if (r.NoGainCount > 0 && made > 0) msg += "，" + r.NoGainCount + " 个没变小已跳过";
                                if (r.Skipped.Count > 0) msg += "，" + r.Skipped.Count + " 个加密或损坏";
                                pl.status.Text = msg;
                                FillCompressDetail(pl.detail, r);
                                if (pl.detail.Visibility == Visibility.Visible) pl.preview.Visibility = Visibility.Collapsed;
                                string tip = r.OutDir;
                                if (r.Skipped.Count > 0) tip += "\r\n跳过：" + string.Join("、", r.Skipped.ToArray());
                                pl.status.ToolTip = tip;
                                if (made > 0) pl.outBtn.Visibility = Visibility.Visible;
                                pl.oo.SetStatus(msg, 9000);
                            }));
                        }
                        else
                        {
                            CompressResult r = PdfCompress.Compress(srcFile, null, lv, targetFile, ReportPage);
                            pl.oo.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                License.Consume();
                                pl.oo.RefreshQuotaLine();
                                pl.busy = false;
                                pl.start.IsEnabled = true;
                                pl.fill.Width = pl.track.ActualWidth;
                                pl.detail.Children.Clear();
                                pl.detail.Visibility = Visibility.Collapsed;
                                if (r.NoGain)
                                {
                                    pl.status.Foreground = Palette.BrushWarn;
                                    pl.status.Text = CompressNoGainReason(r) + "，所以原文件没动。";
                                    pl.status.ToolTip = null;
                                    pl.oo.SetStatus("", 9000);
                                    return;
                                }
                                pl.lastOpenDir = Path.GetDirectoryName(r.OutPath);
                                pl.outBtn.Visibility = Visibility.Visible;
                                if (r.SavedPercent < 2)
                                {
                                    pl.status.Foreground = Palette.BrushWarn;
                                    pl.status.Text = "已处理 " + r.Pages + " 页 · " + SizeText(r.SrcBytes) + " → " + SizeText(r.OutBytes) + "（几乎没变小：" + CompressNoGainReason(r) + "）";
                                    pl.status.ToolTip = r.OutPath;
                                    pl.oo.SetStatus("", 9000);
                                    return;
                                }
                                pl.status.Foreground = Palette.BrushGreen;
                                pl.status.Text = "已压缩 " + r.Pages + " 页 · " + SizeText(r.SrcBytes) + " → " + SizeText(r.OutBytes) + "（省 " + r.SavedPercent.ToString("F0") + "%）";
                                pl.status.ToolTip = r.OutPath;
                                pl.oo.SetStatus("省了 " + SizeText(r.Saved), 9000);
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        string failMsg = ex.Message;
                        pl.oo.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            pl.busy = false;
                            pl.start.IsEnabled = true;
                            pl.status.Foreground = Palette.BrushError;
                            pl.status.Text = "压缩失败";
                            pl.oo.SetStatus("压缩失败：" + failMsg, 15000, Palette.BrushError);
                        }));
                    }
                }

                public void ReportPage(int done, int total)
                {
                    pl.oo.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        pl.status.Text = "正在压缩第 " + done + " / " + total + " 页…";
                        if (pl.track.ActualWidth > 0) pl.fill.Width = pl.track.ActualWidth * done / total;
                    }));
                }
            }
        }

        private sealed partial class bx
        {
            public string filePath;
            public string folderPath;
            public List<string> batchFiles;
            public bool isBatch;
            public bool busy;
            public string outPath;
            public string outDir;
            public string lastOpenDir;
            public bool outPicked;
            public bool haveGeom;
            public double wPt;
            public double hPt;
            public WatermarkOptions opt;
            public Border filePlus;
            public TextBlock fileText;
            public Button pickFileB;
            public Button pickDirB;
            public TextBox txt;
            public Button szS;
            public Button szM;
            public Button szL;
            public Button alL;
            public Button alM;
            public Button alD;
            public Button ang45;
            public Button ang0;
            public byte[][] wmRgb;
            public Border[] dots;
            public Button dnS;
            public Button dnM;
            public Button dnD;
            public Button rgAll;
            public Button rgSome;
            public TextBox rangeBox;
            public TextBlock rangeHint;
            public TextBlock outText;
            public Button changeOut;
            public TextBlock pvEmpty;
            public Image pvImg;
            public TextBlock pvNote;
            public Grid bar;
            public Border track;
            public Border fill;
            public TextBlock status;
            public Button outBtn;
            public Button start;
            public Action refreshOut;
            public Action syncOut;
            public Action renderPreview;
            public Action schedulePreview;
            public DispatcherTimer pvTimer;
            public Action paintOpts;
            public Action<string> afterPick;
            public MainWindow qh;

            public void FilePlus_Click(object sender, MouseButtonEventArgs e)
            {
                pickFileB.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }

            public void FolderHint_Click(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                pickDirB.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }

            public void OutText_Click(object sender, MouseButtonEventArgs e)
            {
                changeOut.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }

            public void RefreshOutText()
            {
                var shown = isBatch ? outDir : outPath;
                outText.Text = shown == null ? (isBatch ? "选好文件夹后自动填这里" : "与源文件同目录") : shown;
                outText.ToolTip = shown;
                outText.Foreground = shown == null ? Palette.BrushFgFaint : Palette.BrushFgBody;
            }

            public void SyncOut()
            {
                if (!outPicked)
                {
                    if (isBatch) { outPath = null; outDir = folderPath == null ? null : DefaultWatermarkDir(folderPath); }
                    else { outDir = null; outPath = filePath == null ? null : DefaultWatermarkPath(filePath); }
                }
                refreshOut();
            }

            public void PreviewTimer_Tick(object sender, EventArgs e)
            {
                pvTimer.Stop();
                if (renderPreview != null) renderPreview();
            }

            public void RenderPreview()
            {
                pvNote.Visibility = Visibility.Collapsed;
                string text = (opt.Text ?? "").Trim();
                if (text.Length == 0) { pvImg.Visibility = Visibility.Collapsed; pvEmpty.Visibility = Visibility.Visible; pvEmpty.Text = "水印文字不能为空"; return; }
                if (!haveGeom) { pvImg.Visibility = Visibility.Collapsed; pvEmpty.Visibility = Visibility.Visible; pvEmpty.Text = "预览：选好文件后，这里显示页面中段的水印效果"; return; }
                try
                {
                    var full = PdfWatermark.RenderPreview(wPt, hPt, opt, 160);
                    int cw = (int)(full.PixelWidth * 0.24), chh = (int)(full.PixelHeight * 0.24);
                    int cx = (full.PixelWidth - cw) / 2, cy = (int)(full.PixelHeight * 0.12);
                    if (cy + chh > full.PixelHeight) cy = Math.Max(0, full.PixelHeight - chh);
                    if (cw < 1) cw = 1; if (chh < 1) chh = 1;
                    pvImg.Source = new CroppedBitmap(full, new Int32Rect(cx, cy, cw, chh));
                    pvImg.Visibility = Visibility.Visible; pvEmpty.Visibility = Visibility.Collapsed; pvNote.Visibility = Visibility.Visible;
                }
                catch (Exception)
                { pvImg.Visibility = Visibility.Collapsed; pvEmpty.Visibility = Visibility.Visible; pvEmpty.Text = "预览渲染失败，不影响实际加水印"; }
            }

            public void SchedulePreview()
            {
                if (busy) return;
                pvTimer.Stop(); pvTimer.Start();
            }

            public void PaintOpts()
            {
                qh.PaintSeg(szS, Math.Abs(opt.FontPt - 24) < 0.1); qh.PaintSeg(szM, Math.Abs(opt.FontPt - 32) < 0.1); qh.PaintSeg(szL, Math.Abs(opt.FontPt - 44) < 0.1);
                qh.PaintSeg(alL, opt.Alpha == 48); qh.PaintSeg(alM, opt.Alpha == 80); qh.PaintSeg(alD, opt.Alpha == 120);
                qh.PaintSeg(ang45, Math.Abs(opt.Angle - 45) < 0.1); qh.PaintSeg(ang0, Math.Abs(opt.Angle) < 0.1);
                qh.PaintSeg(dnS, opt.Density == WmDensity.Sparse); qh.PaintSeg(dnM, opt.Density == WmDensity.Normal); qh.PaintSeg(dnD, opt.Density == WmDensity.Dense);
                qh.PaintSeg(rgAll, !rangeBox.IsEnabled); qh.PaintSeg(rgSome, rangeBox.IsEnabled);
                for (int i = 0; i < dots.Length; i++)
                {
                    bool on = opt.R == wmRgb[i][0] && opt.G == wmRgb[i][1] && opt.B == wmRgb[i][2];
                    dots[i].BorderBrush = on ? Palette.BrushOrange : Palette.BrushWhite;
                    dots[i].BorderThickness = new Thickness(on ? 2 : 1);
                }
                outBtn.Visibility = Visibility.Collapsed;
            }

            public void Txt_TextChanged(object sender, TextChangedEventArgs e)
            {
                opt.Text = txt.Text; schedulePreview();
            }

            public void SizeS_Click(object sender, RoutedEventArgs e) { opt.FontPt = 24; paintOpts(); schedulePreview(); }
            public void SizeM_Click(object sender, RoutedEventArgs e) { opt.FontPt = 32; paintOpts(); schedulePreview(); }
            public void SizeL_Click(object sender, RoutedEventArgs e) { opt.FontPt = 44; paintOpts(); schedulePreview(); }
            public void AlphaLight_Click(object sender, RoutedEventArgs e) { opt.Alpha = 48; paintOpts(); schedulePreview(); }
            public void AlphaMedium_Click(object sender, RoutedEventArgs e) { opt.Alpha = 80; paintOpts(); schedulePreview(); }
            public void AlphaDark_Click(object sender, RoutedEventArgs e) { opt.Alpha = 120; paintOpts(); schedulePreview(); }
            public void Angle45_Click(object sender, RoutedEventArgs e) { opt.Angle = 45; paintOpts(); schedulePreview(); }
            public void Angle0_Click(object sender, RoutedEventArgs e) { opt.Angle = 0; paintOpts(); schedulePreview(); }
            public void DensitySparse_Click(object sender, RoutedEventArgs e) { opt.Density = WmDensity.Sparse; paintOpts(); schedulePreview(); }
            public void DensityNormal_Click(object sender, RoutedEventArgs e) { opt.Density = WmDensity.Normal; paintOpts(); schedulePreview(); }
            public void DensityDense_Click(object sender, RoutedEventArgs e) { opt.Density = WmDensity.Dense; paintOpts(); schedulePreview(); }

            public void RangeAll_Click(object sender, RoutedEventArgs e)
            {
                rangeBox.IsEnabled = false; rangeHint.Text = "例：1-5,8"; paintOpts();
            }

            public void RangeSome_Click(object sender, RoutedEventArgs e)
            {
                rangeBox.IsEnabled = true; rangeBox.Focus(); rangeHint.Text = "留空＝全部页"; paintOpts();
            }

            public void ChangeOut_Click(object sender, RoutedEventArgs e)
            {
                if (busy) return;
                if (isBatch)
                {
                    string d = outDir; if (d == null && folderPath != null) d = Path.GetDirectoryName(folderPath);
                    var dirP = FolderPicker.Pick(qh, "水印结果存到哪个文件夹", d);
                    if (dirP == null) return;
                    outDir = dirP; outPicked = true; refreshOut();
                    return;
                }
                if (filePath == null) { new InfoDialog(qh, "还没选择文件", "请先点「选 PDF」。").ShowDialog(); return; }
                var dlg = new SaveFileDialog { Title = "加水印后的 PDF 存到哪里", Filter = "PDF 文件 (*.pdf)|*.pdf",
                    DefaultExt = "pdf", AddExtension = true,
                    FileName = outPath != null ? Path.GetFileName(outPath) : Path.GetFileNameWithoutExtension(filePath) + "_水印.pdf",
                    InitialDirectory = outPath != null ? Path.GetDirectoryName(outPath) : Path.GetDirectoryName(filePath) };
                if (dlg.ShowDialog(qh) != true) return;
                if (string.Equals(dlg.FileName, filePath, StringComparison.OrdinalIgnoreCase))
                { new InfoDialog(qh, "不能存成原文件", "加水印要另存一个名字，原文件保持原样不动。").ShowDialog(); return; }
                outPath = dlg.FileName; outPicked = true;
                refreshOut();
            }

            public void ReadGeometry(string first)
            {
                var job = new bz();
                job.rm = this;
                job.fp = first;
                new Thread(job.rn) { IsBackground = true }.Start();
            }

            public void PickFile_Click(object sender, RoutedEventArgs e)
            {
                if (busy) return;
                var picker = new OpenFileDialog { Title = "选择要加水印的 PDF" };
                picker.Filter = "PDF 文件 (*.pdf)|*.pdf"; picker.Multiselect = false;
                if (picker.ShowDialog(qh) != true) return;
                isBatch = false; outPicked = false; folderPath = null; batchFiles = new List<string>();
                filePath = picker.FileName; haveGeom = false;
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(filePath) + " · 读取中…"; fileText.Foreground = Palette.BrushFgBody;
                fileText.ToolTip = filePath;
                outBtn.Visibility = Visibility.Collapsed;
                status.Foreground = Palette.BrushFgMuted;
                status.Text = "正在读取页面尺寸…";
                afterPick(filePath);
            }

            public void PickFolder_Click(object sender, RoutedEventArgs e)
            {
                if (busy) return;
                string start = folderPath;
                if (start == null && filePath != null) start = Path.GetDirectoryName(filePath);
                string dir = FolderPicker.Pick(qh, "选择要批量加水印的文件夹", start);
                if (dir == null) return;
                isBatch = true; outPicked = false; filePath = null; folderPath = dir; haveGeom = false;
                batchFiles = PdfCompose.ListPdfFiles(dir);
                syncOut();
                filePlus.Visibility = Visibility.Collapsed;
                fileText.Text = Path.GetFileName(dir) + (batchFiles.Count > 0 ? " · " + batchFiles.Count + " 个 PDF" : " · 没有 PDF");
                fileText.Foreground = Palette.BrushFgBody; fileText.ToolTip = dir;
                outBtn.Visibility = Visibility.Collapsed;
                if (batchFiles.Count == 0) qh.SetStatus("这个文件夹里没有 PDF 文件，换一个试试。", 12000, Palette.BrushFgMuted);
                if (batchFiles.Count > 0) { afterPick(batchFiles[0]); return; }
                renderPreview();
            }

            public void OpenOut_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    if (!string.IsNullOrEmpty(lastOpenDir)) Process.Start("explorer.exe", "\"" + lastOpenDir + "\"");
                }
                catch (Exception) { }
            }
        }
    }
}
