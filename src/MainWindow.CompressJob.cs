/*
 * Compresses either one PDF or every PDF in a source folder and reports the outcome in the
 * compress panel. Run does the file work on the calling thread and posts every change to panel
 * controls through the owner window's Dispatcher. In folder mode each file is compressed without
 * page callbacks, and the results are tallied into one CompressBatchResult that is shown once at
 * the end. In single-file mode ReportPage moves the progress bar page by page. Either path
 * consumes the license once and clears the busy flag, while a failure only restores the start
 * button and reports the error.
 */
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
        private sealed partial class CompressPanel
        {
            internal sealed partial class CompressJob
            {
                public void Run()
                {
                    try
                    {
                        if (batch)
                        {
                            // Folder mode writes every output into targetDir, which is created
                            // here if it does not exist yet.
                            List<string> files = PdfCompose.ListPdfFiles(srcDir);
                            var r = new CompressBatchResult();
                            r.OutDir = targetDir;
                            if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                            for (int i = 0; i < files.Count; i++)
                            {
                                string src = files[i];
                                string name = Path.GetFileName(src);
                                // The loop variable is copied because the posted lambda runs later
                                // and would otherwise read whatever value i has by then.
                                int idx = i;
                                panel.owner.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    panel.status.Text = "正在压缩 " + (idx + 1) + " / " + files.Count + " 个文件 · " + name;
                                    // The bar shows files finished before the current one, e.g. a
                                    // 300-pixel track with idx 2 of 4 files fills 150 pixels; a
                                    // zero width means the track has not been laid out yet.
                                    if (panel.track.ActualWidth > 0) panel.fill.Width = panel.track.ActualWidth * idx / files.Count;
                                }));
                                long srcBytes = 0;
                                // If the size cannot be read, srcBytes stays 0 and the file adds
                                // nothing to the totals.
                                try { srcBytes = new FileInfo(src).Length; }
                                catch { }
                                string stem = Path.GetFileNameWithoutExtension(src) + "_压缩";
                                string dst = Path.Combine(targetDir, stem + ".pdf");
                                // An existing output is never overwritten; a time-of-day suffix is
                                // appended to the name instead.
                                if (File.Exists(dst)) dst = Path.Combine(targetDir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
                                try
                                {
                                    // No page callback is passed here, so in folder mode progress
                                    // moves per file rather than per page.
                                    CompressResult stat = PdfCompress.Compress(src, null, lv, dst, null);
                                    // 无损档不扫图片，图片统计是空的：不拿它来解释为什么没变小。
                                    var item = new CompressBatchItem { SrcPath = src, SrcBytes = srcBytes, Stat = lv == CompressLevel.Lossless ? null : stat };
                                    // A no-gain file gets no OutPath, and its source size is added
                                    // to both totals so the savings figure treats it as unchanged.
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
                                catch (IOException) { r.Skipped.Add(name); }   // 无损档 qpdf 处理不了的损坏文件
                            }
                            // The summary is posted once after the loop, so License.Consume runs
                            // once per batch however many files it held.
                            panel.owner.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                License.Consume();
                                panel.owner.RefreshQuotaLine();
                                panel.busy = false;
                                panel.start.IsEnabled = true;
                                panel.fill.Width = panel.track.ActualWidth;
                                panel.lastOpenDir = r.OutDir;
                                // made subtracts the no-gain files from DoneCount, and it decides
                                // whether the open-output button appears.
                                int made = r.DoneCount - r.NoGainCount;
                                string msg;
                                // The message cases are checked in order: all files were already
                                // lean, then savings under 2 percent, then normal savings. For
                                // example, 3 files with 1 no-gain file and 40% saved take the last
                                // case in the warning colour and get the suffix from the next
                                // line.
                                if (made <= 0 && r.NoGainCount > 0)
                                {
                                    panel.status.Foreground = Palette.BrushWarn;
                                    msg = "这 " + r.NoGainCount + " 个文件已经很精简了，压完不会更小";
                                }
                                else if (r.SavedPercent < 2)
                                {
                                    panel.status.Foreground = Palette.BrushWarn;
                                    msg = "已处理 " + made + " 个 · " + SizeText(r.SrcTotal) + " → " + SizeText(r.OutTotal) + "，几乎没变小";
                                }
                                else
                                {
                                    panel.status.Foreground = r.Skipped.Count > 0 || r.NoGainCount > 0 ? Palette.BrushWarn : Palette.BrushGreen;
                                    msg = "已压缩 " + made + " 个 · " + SizeText(r.SrcTotal) + " → " + SizeText(r.OutTotal) + "（省 " + r.SavedPercent.ToString("F0") + "%）";
                                }
                                if (r.NoGainCount > 0 && made > 0) msg += "，" + r.NoGainCount + " 个没变小已跳过";
                                if (r.Skipped.Count > 0) msg += "，" + r.Skipped.Count + " 个加密或损坏";
                                panel.status.Text = msg;
                                FillCompressDetail(panel.detail, r);
                                // The detail list takes the preview's place whenever
                                // FillCompressDetail leaves it visible.
                                if (panel.detail.Visibility == Visibility.Visible) panel.preview.Visibility = Visibility.Collapsed;
                                string tip = r.OutDir;
                                // The tooltip holds the output folder, followed by the names of
                                // any skipped files.
                                if (r.Skipped.Count > 0) tip += "\r\n跳过：" + string.Join("、", r.Skipped.ToArray());
                                panel.status.ToolTip = tip;
                                if (made > 0) panel.outBtn.Visibility = Visibility.Visible;
                                panel.owner.SetStatus(msg, 9000);
                            }));
                        }
                        else
                        {
                            // Single-file mode passes ReportPage so PdfCompress can drive
                            // page-level progress.
                            CompressResult r = PdfCompress.Compress(srcFile, null, lv, targetFile, ReportPage);
                            panel.owner.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                License.Consume();
                                panel.owner.RefreshQuotaLine();
                                panel.busy = false;
                                panel.start.IsEnabled = true;
                                panel.fill.Width = panel.track.ActualWidth;
                                // Any detail list left over from an earlier batch is cleared,
                                // because a single file has no per-item breakdown.
                                panel.detail.Children.Clear();
                                panel.detail.Visibility = Visibility.Collapsed;
                                // On no gain the method returns before lastOpenDir and the output
                                // button are touched, so the previous output location stays in
                                // effect.
                                if (r.NoGain)
                                {
                                    panel.status.Foreground = Palette.BrushWarn;
                                    // In the lossless level the result is replaced by null, as in
                                    // folder mode, so empty image statistics are not used to
                                    // explain the result.
                                    panel.status.Text = CompressNoGainReason(lv == CompressLevel.Lossless ? null : r) + "，所以原文件没动。";
                                    panel.status.ToolTip = null;
                                    panel.owner.SetStatus("", 9000);
                                    return;
                                }
                                panel.lastOpenDir = Path.GetDirectoryName(r.OutPath);
                                panel.outBtn.Visibility = Visibility.Visible;
                                // Below 2 percent savings the output still exists, so the button
                                // and tooltip point to it, but the text warns that little was
                                // gained.
                                if (r.SavedPercent < 2)
                                {
                                    panel.status.Foreground = Palette.BrushWarn;
                                    panel.status.Text = "已处理 " + r.Pages + " 页 · " + SizeText(r.SrcBytes) + " → " + SizeText(r.OutBytes) + "（几乎没变小：" + CompressNoGainReason(lv == CompressLevel.Lossless ? null : r) + "）";
                                    panel.status.ToolTip = r.OutPath;
                                    panel.owner.SetStatus("", 9000);
                                    return;
                                }
                                panel.status.Foreground = Palette.BrushGreen;
                                panel.status.Text = "已压缩 " + r.Pages + " 页 · " + SizeText(r.SrcBytes) + " → " + SizeText(r.OutBytes) + "（省 " + r.SavedPercent.ToString("F0") + "%）";
                                panel.status.ToolTip = r.OutPath;
                                panel.owner.SetStatus("省了 " + SizeText(r.Saved), 9000);
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message is read here so the posted lambda needs only the string.
                        // This path does not consume the license or move the progress bar.
                        string failMsg = ex.Message;
                        panel.owner.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            panel.busy = false;
                            panel.start.IsEnabled = true;
                            panel.status.Foreground = Palette.BrushError;
                            panel.status.Text = "压缩失败";
                            panel.owner.SetStatus("压缩失败：" + failMsg, 15000, Palette.BrushError);
                        }));
                    }
                }

                public void ReportPage(int done, int total)
                {
                    // Page progress is posted rather than set directly, which lets the compressor
                    // call this from the thread doing the work.
                    panel.owner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        panel.status.Text = "正在压缩第 " + done + " / " + total + " 页…";
                        // The fill is proportional to pages done, e.g. 3 of 12 pages on a
                        // 400-pixel track gives 100 pixels; the width check skips a track that has
                        // not been measured yet.
                        if (panel.track.ActualWidth > 0) panel.fill.Width = panel.track.ActualWidth * done / total;
                    }));
                }
            }
        }
    }
}
