/*
 * Converts batches of Word, Excel and PowerPoint files to PDF by driving an installed office suite
 * through late-bound COM. ConvertAll sorts paths by extension and skips unknown or apparently
 * encrypted files up front. It then hands each kind's list to RunGroup, which runs RunGroupCore on
 * a fresh STA thread and waits for it. RunGroupCore starts one suite instance, finds its process
 * id by diffing process snapshots, and runs a timer that closes that process's dialogs while
 * ConvertOne handles each file. Results go into one shared list whose Count drives the progress
 * callback, and the instance is quit, released and killed if it lingers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// Word / Excel / PPT → PDF through whichever office suite is installed
    /// (Microsoft Office first, then WPS), driven by late-bound COM.
    ///
    /// Each kind of document runs on its own STA thread with one suite instance.
    /// A timer closes modal dialogs the suite pops up, and a suite process that
    /// is still alive after the batch is killed.
    /// </summary>
    public static class Office2Pdf
    {
        const int WDFORMAT_PDF = 17;
        /// <summary>
        /// Supplied as the open password for Word and Excel, so opening never relies on the suite
        /// asking for one; any failure in Open surfaces as an exception handled in ConvertOne.
        /// </summary>
        const string BOGUS_PW = "!!yg-skip!!";
        const int XLFIXED_PDF = 0;
        const int PP_SAVE_PDF = 32;
        const int PP_WIN_MIN = 2;
        /// <summary>
        /// Assigned to the suite's AutomationSecurity property in RunGroupCore before any file is
        /// opened.
        /// </summary>
        const int MSECFORCE_DISABLE = 3;

        /// <summary>
        /// Number of dialogs the pump posted a close message to. The timer thread increments it and
        /// ConvertOne reads it, hence Interlocked throughout; it is reset when a group starts and
        /// again before each file.
        /// </summary>
        static int dialogKills;

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder sb, int max);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int pid);

        /// <summary>Is this kind of office suite installed at all?</summary>
        public static bool HasApp(string kind)
        {
            // Only checks that a ProgID is registered and creates nothing; true as soon as any of
            // the three names for the kind resolves.
            foreach (var pid in ProgIds(kind))
                if (Type.GetTypeFromProgID(pid) != null) return true;
            return false;
        }
        static string[] ProgIds(string kind)
        {
            // Any kind other than "word" or "excel", null included, gets the PowerPoint list;
            // within each list the Microsoft ProgID comes first, which is the order RunGroupCore
            // tries them.
            return kind == "word"  ? new[] { "Word.Application",       "KWPS.Application", "wps.Application" }
                 : kind == "excel" ? new[] { "Excel.Application",      "KET.Application", "et.Application"  }
                 :                   new[] { "PowerPoint.Application", "KWPP.Application", "wpp.Application"   };
        }

        /// <summary>
        /// Matches the extension case-insensitively and returns null for anything else, ".pdf"
        /// included, which ConvertAll reports as an unrecognised format.
        /// </summary>
        public static string KindOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".doc": case ".docx": case ".docm": case ".rtf": return "word";
                case ".xls": case ".xlsx": case ".xlsm": case ".csv": return "excel";
                case ".ppt": case ".pptx": case ".ppsm": case ".potx": return "ppt";
                default: return null;
            }
        }

        /// <param name="onFileDone">(doneCount, total, lastSrc) — called after each file.</param>
        public static List<Office2PdfItem> ConvertAll(List<string> files, Action<int, int, string> onFileDone)
        {
            // Passing no map means every PDF is written beside its source with the extension
            // changed.
            return ConvertAll(files, onFileDone, null);
        }

        /// <summary>
        /// Convert Office files to PDF. <paramref name="dstMap"/> (src → dst) overrides the
        /// default sibling dst path for selected files.
        /// </summary>
        public static List<Office2PdfItem> ConvertAll(List<string> files, Action<int, int, string> onFileDone,
                                                      Dictionary<string, string> dstMap)
        {
            // Final order is skipped files in input order, then the word, excel and ppt groups;
            // each callback reports results.Count against files.Count, so the done count rises by
            // one per file.
            var results = new List<Office2PdfItem>();
            // Group by kind: one suite instance per kind.
            var word = new List<string>(); var excel = new List<string>(); var ppt = new List<string>();
            // Example: [a.docx, b.txt, c.xlsx] gives b.txt a skipped result at once with callback
            // (1,3,b.txt); the word group later reports (2,3) and the excel group (3,3).
            foreach (var f in files)
            {
                string kind = KindOf(f);
                if (kind == null) { results.Add(new Office2PdfItem { SrcPath = f, Skipped = true, Error = "不认识的格式" }); if (onFileDone != null) onFileDone(results.Count, files.Count, f); continue; }
                // Only zip-based extensions are inspected; a match is skipped without starting a
                // suite.
                if (LooksEncrypted(f)) { results.Add(new Office2PdfItem { SrcPath = f, Skipped = true, Error = "文件有打开密码（或已损坏），先去掉密码再转。" }); if (onFileDone != null) onFileDone(results.Count, files.Count, f); continue; }
                if (string.Equals(Path.GetExtension(f), ".pdf", StringComparison.OrdinalIgnoreCase))
                    { results.Add(new Office2PdfItem { SrcPath = f, Skipped = true, Error = "本来就是 PDF" }); if (onFileDone != null) onFileDone(results.Count, files.Count, f); continue; }
                if (kind == "word") word.Add(f);
                else if (kind == "excel") excel.Add(f);
                else ppt.Add(f);
            }
            // Each call blocks until its thread ends, so groups run one after another and at most
            // one suite instance is alive at a time.
            RunGroup("word",  word,  files, results, onFileDone, dstMap);
            RunGroup("excel", excel, files, results, onFileDone, dstMap);
            RunGroup("ppt",   ppt,   files, results, onFileDone, dstMap);
            return results;
        }

        static void RunGroup(string kind, List<string> group, List<string> all, List<Office2PdfItem> results,
                             Action<int, int, string> onFileDone, Dictionary<string, string> dstMap)
        {
            // An empty group starts no thread and adds no results.
            if (group.Count == 0) return;
            Exception err = null;
            // The thread gets a WPF dispatcher, queues RunGroupCore as its first work item, and
            // Dispatcher.Run gives the STA thread a message loop until that item asks for
            // shutdown.
            var th = new System.Threading.Thread(delegate ()
            {
                try
                {
                    var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                    disp.BeginInvoke(new Action(delegate ()
                    {
                        // Shutdown is requested in finally so Run returns whether conversion
                        // succeeds or throws; otherwise Join below would never return.
                        try { RunGroupCore(kind, group, all, results, onFileDone, dstMap); }
                        catch (Exception e) { err = e; }
                        finally { disp.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background); }
                    }));
                    System.Windows.Threading.Dispatcher.Run();
                }
                catch (Exception e) { if (err == null) err = e; }
            });
            // Apartment state has to be set before Start; the suite's COM object is created on
            // this thread.
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
            th.Join();
            // After a crash, every file in the group that has no result yet (case-insensitive path
            // match) gets an error entry and a callback, so each input still ends with exactly one
            // result. Example: three files, failure during the second gives entries for the second
            // and third.
            if (err != null)
            {
                foreach (var f in group)
                    if (results.Find(x => string.Equals(x.SrcPath, f, StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        results.Add(new Office2PdfItem { SrcPath = f, Error = "转换器异常：" + Short(err.Message) });
                        if (onFileDone != null) onFileDone(results.Count, all.Count, f);
                    }
            }
        }

        static void RunGroupCore(string kind, List<string> group, List<string> all, List<Office2PdfItem> results,
                                 Action<int, int, string> onFileDone, Dictionary<string, string> dstMap)
        {
            dynamic app = null;
            System.Threading.Timer pump = null;
            // One-element array so the timer callback, CapturePid and the cleanup share one value:
            // 0 unknown, positive the pid of the instance started here, -1 an instance that was
            // already running.
            int[] hostPid = { 0 };
            try
            {
                string launched = null;
                var suite = kind == "word" ? new[] { "WINWORD", "wps" }
                          : kind == "excel" ? new[] { "EXCEL", "et" }
                          : new[] { "POWERPNT", "wpp" };
                // Snapshot taken before creation so the new suite process can be told apart from
                // ones already running.
                var before = SnapshotPids(suite);
                foreach (var pid in ProgIds(kind))
                {
                    var t = Type.GetTypeFromProgID(pid);
                    if (t == null) continue;
                    // The first ProgID whose instance can be created wins; a failed creation moves
                    // on to the next name.
                    try { app = Activator.CreateInstance(t); launched = pid; break; }
                    catch { app = null; }
                }
                if (app != null)
                {
                    // Returns 0 when no new suite process appeared; if none ran before either,
                    // hostPid stays 0 so CapturePid may still fill it from a window handle.
                    int newPid = FindNewPid(suite, before);
                    if (newPid > 0) { hostPid[0] = newPid; Log("Office2Pdf: pid=" + newPid + " (" + launched + ")"); }
                    // A reused instance is marked -1, so no window lookup in CapturePid can fill
                    // in the user's own pid later.
                    else if (before.Count > 0) hostPid[0] = -1;
                    Interlocked.Exchange(ref dialogKills, 0);
                    // Fires after 700 ms and every 700 ms on a pool thread; it does nothing until
                    // hostPid is positive, and swallowed exceptions keep one failed scan from
                    // affecting later ticks.
                    pump = new System.Threading.Timer(delegate (object unused)
                    {
                        try { if (hostPid[0] > 0) CloseDialogsOf(hostPid[0]); } catch { }
                    }, null, 700, 700);
                }
                if (app == null)
                {
                    string why = kind == "ppt" ? "这台电脑没装 Office 或 WPS，转不了幻灯片。"
                                               : "这台电脑没装 Office 或 WPS。";
                    // With no suite available each file gets the same error and a callback; the
                    // finally block still runs with app null.
                    foreach (var f in group)
                    {
                        results.Add(new Office2PdfItem { SrcPath = f, Error = why });
                        if (onFileDone != null) onFileDone(results.Count, all.Count, f);
                    }
                    return;
                }
                Log("Office2Pdf: " + launched + " x" + group.Count);
                // Each property is set in its own try so a suite that rejects one setting still
                // converts.
                try { app.DisplayAlerts = kind == "ppt" ? 1 : 0; } catch { }
                try { app.AutomationSecurity = MSECFORCE_DISABLE; } catch { }
                if (kind != "ppt")
                {
                    try { app.Visible = false; } catch { }
                }
                // Files share one instance and run in sequence; ConvertOne catches its own
                // exceptions, so one bad file does not stop the rest.
                foreach (var src in group)
                {
                    Office2PdfItem it = ConvertOne(kind, app, src, hostPid, dstMap);
                    results.Add(it);
                    if (onFileDone != null) onFileDone(results.Count, all.Count, src);
                }
            }
            finally
            {
                // The timer is disposed first so no dialog scan runs while the instance is
                // shutting down.
                if (pump != null) { try { pump.Dispose(); } catch { } }
                if (app != null)
                {
                    // A reused instance (-1) is the user's own; it stays open with their documents.
                    if (hostPid[0] != -1) { try { app.Quit(); } catch { } }
                    // After the final release, a forced collection and finalizer wait let any
                    // other runtime wrappers left unreferenced release their COM references before
                    // the process check below.
                    try { Marshal.FinalReleaseComObject(app); } catch { }
                    app = null;
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                // The suite may linger after Quit; give it a few seconds, then kill it.
                if (hostPid[0] > 0)
                {
                    // Polls up to 15 times at 200 ms, about three seconds; only a positive pid is
                    // checked, so a reused (-1) or unknown (0) instance is never killed.
                    for (int i = 0; i < 15; i++) { if (!PidAlive(hostPid[0])) break; System.Threading.Thread.Sleep(200); }
                    if (PidAlive(hostPid[0])) { Log("Office2Pdf: kill zombie pid=" + hostPid[0]); try { Process.GetProcessById(hostPid[0]).Kill(); } catch { } }
                }
            }
        }

        static bool PidAlive(int pid)
        {
            // GetProcessById throws when no process has that id, which counts as not alive.
            try { var p = Process.GetProcessById(pid); return p != null && !p.HasExited; }
            catch (Exception) { return false; }
        }

        static System.Collections.Generic.HashSet<int> SnapshotPids(string[] names)
        {
            var s = new System.Collections.Generic.HashSet<int>();
            foreach (var p in Process.GetProcesses())
                foreach (var n in names)
                    if (string.Equals(p.ProcessName, n, StringComparison.OrdinalIgnoreCase)) { s.Add(p.Id); break; }
            return s;
        }

        static int FindNewPid(string[] names, System.Collections.Generic.HashSet<int> before)
        {
            foreach (var p in Process.GetProcesses())
            {
                bool isSuite = false;
                foreach (var n in names)
                    if (string.Equals(p.ProcessName, n, StringComparison.OrdinalIgnoreCase)) { isSuite = true; break; }
                // Returns the first new match in enumeration order; 0 means no suite process
                // appeared since the snapshot.
                if (isSuite && !before.Contains(p.Id)) return p.Id;
            }
            return 0;
        }

        delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        static void CloseDialogsOf(int pid)
        {
            // Walks every top-level window; the callback always returns true so enumeration never
            // stops early.
            EnumWindows(delegate (IntPtr h, IntPtr lp)
            {
                try
                {
                    int owner; GetWindowThreadProcessId(h, out owner);
                    // Windows of other processes and hidden windows are left alone.
                    if (owner != pid || !IsWindowVisible(h)) return true;
                    var sb = new System.Text.StringBuilder(64);
                    GetClassName(h, sb, 64);
                    string cls = sb.ToString();
                    // Only the listed dialog window classes are targeted; a successful PostMessage
                    // means message 0x0010 was queued, not that the dialog has closed.
                    bool isAlert = cls == "NUIDialog" || cls == "#32770" || cls.StartsWith("bosa_sdm", StringComparison.Ordinal);
                    if (isAlert && PostMessage(h, 0x0010, IntPtr.Zero, IntPtr.Zero))
                        Interlocked.Increment(ref dialogKills);
                }
                catch (Exception) { }
                return true;
            }, IntPtr.Zero);
        }

        static bool LooksEncrypted(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Other extensions, including .doc, .rtf and .csv, are never reported as encrypted
            // here.
            if (ext != ".docx" && ext != ".docm" && ext != ".xlsx" && ext != ".xlsm" && ext != ".pptx" && ext != ".ppsm" && ext != ".potx") return false;
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    int b0 = fs.ReadByte(), b1 = fs.ReadByte(), b2 = fs.ReadByte(), b3 = fs.ReadByte();
                    // An empty file returns false and is left for the suite to report.
                    if (b0 < 0) return false;
                    bool isZip = b0 == 0x50 && b1 == 0x4B && b2 == 0x03 && b3 == 0x04;
                    bool isCompoundFile = b0 == 0xD0 && b1 == 0xCF && b2 == 0x11 && b3 == 0xE0;
                    // True for a compound-file header, or for any header that is neither zip nor
                    // starts with byte 0x7B. A file shorter than four bytes reads -1 for the
                    // missing bytes, so it is true unless its first byte is 0x7B. Read errors
                    // return false.
                    return isCompoundFile || (!isZip && !(b0 == 0x7B));
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// <see cref="CapturePid"/> maps a window handle (<c>.Hwnd</c>) to its owner pid
        /// so the pump can close the suite's modal dialogs.
        /// </summary>
        static void CapturePid(int[] holder, object hwnd)
        {
            // The first pid found wins. Later captures never overwrite it, so the pid found by the
            // process snapshot keeps priority over window lookups; -1 marks a reused instance.
            if (holder == null || holder[0] != 0 || hwnd == null) return;
            try
            {
                // The handle may come back boxed as int or long; Convert.ToInt64 accepts either. A
                // pid of 0 leaves the holder unchanged.
                int pid; GetWindowThreadProcessId(new IntPtr(Convert.ToInt64(hwnd)), out pid);
                if (pid > 0) holder[0] = pid;
            }
            catch (Exception) { }
        }

        static Office2PdfItem ConvertOne(string kind, object app, string src, int[] hostPid, Dictionary<string, string> dstMap)
        {
            // SrcBytes is 0 when the source does not exist.
            var r = new Office2PdfItem { SrcPath = src, SrcBytes = File.Exists(src) ? new FileInfo(src).Length : 0 };
            // Only dialogs closed while this file converts may relabel its error.
            Interlocked.Exchange(ref dialogKills, 0);
            // Lookup uses the map's own key comparer and the path exactly as given.
            if (dstMap != null && dstMap.ContainsKey(src)) r.DstPath = dstMap[src];
            else r.DstPath = Path.ChangeExtension(src, ".pdf");
            // Folder creation errors are ignored; a missing folder then shows up as a failed
            // export.
            try { Directory.CreateDirectory(Path.GetDirectoryName(r.DstPath)); } catch { }

            object doc = null;
            try
            {
                if (kind == "word")
                {
                    // CapturePid only acts while hostPid is still 0, so the window lookup is a
                    // fallback when the process snapshot found nothing.
                    doc = ((dynamic)app).Documents.Open(FileName: src, ConfirmConversions: false, ReadOnly: false, AddToRecentFiles: false, Visible: false, OpenAndRepair: false, PasswordDocument: BOGUS_PW);
                    try { CapturePid(hostPid, ((dynamic)app).ActiveWindow.Hwnd); } catch { }
                    ((dynamic)doc).ExportAsFixedFormat(r.DstPath, WDFORMAT_PDF);
                }
                else if (kind == "excel")
                {
                    // Positional arguments are file name, update-links 0 and read-only true.
                    doc = ((dynamic)app).Workbooks.Open(src, 0, true, Password: BOGUS_PW);
                    try { CapturePid(hostPid, ((dynamic)app).Hwnd); } catch { }

                    // With more than one visible sheet, export sheet by sheet and
                    // merge the parts.
                    int visibleSheets = 0;
                    try
                    {
                        // Only sheets whose Visible equals -1 count; if counting throws, the
                        // workbook is exported once as a whole.
                        for (int i = 1; i <= ((dynamic)doc).Worksheets.Count; i++)
                            if (((dynamic)doc).Worksheets.Item(i).Visible == -1 /* xlSheetVisible */) visibleSheets++;
                    }
                    catch { visibleSheets = 1; }   // can't even count them — just try once

                    if (visibleSheets <= 1)
                    {
                        ((dynamic)doc).ExportAsFixedFormat(XLFIXED_PDF, r.DstPath);
                    }
                    else
                    {
                        // Each visible sheet is exported to "<index>.pdf" in a random temp folder
                        // and merged in sheet order. Example: sheets 1 and 3 visible, 2 hidden,
                        // gives 1.pdf then 3.pdf; empty outputs are dropped.
                        var staging = Path.Combine(Path.GetTempPath(),
                                                   "yg_xls_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                        Directory.CreateDirectory(staging);
                        var perSheetPdfs = new System.Collections.Generic.List<string>();
                        try
                        {
                            for (int i = 1; i <= ((dynamic)doc).Worksheets.Count; i++)
                            {
                                dynamic ws = null;
                                try
                                {
                                    ws = ((dynamic)doc).Worksheets.Item(i);
                                    if (ws.Visible != -1 /* xlSheetVisible */) continue;
                                    var one = Path.Combine(staging, i + ".pdf");
                                    ws.ExportAsFixedFormat(XLFIXED_PDF, one);
                                    if (File.Exists(one) && new FileInfo(one).Length > 0) perSheetPdfs.Add(one);
                                }
                                finally
                                {
                                    // Each sheet wrapper is released in finally, including for
                                    // sheets skipped by continue.
                                    if (ws != null) { try { Marshal.FinalReleaseComObject(ws); } catch { } }
                                }
                            }
                            // Raised as a COMException so it takes the same path through Explain
                            // as suite errors.
                            if (perSheetPdfs.Count == 0) throw new COMException("没有可导出的工作表。");
                            // The staging folder is deleted after the merge even when the merge
                            // throws.
                            PdfCompose.MergeDocuments(perSheetPdfs, r.DstPath, null, null);
                        }
                        finally { try { Directory.Delete(staging, true); } catch { } }
                    }
                }
                else
                {
                    // The last argument opens the presentation with a window, which
                    // Windows.Item(1) below depends on.
                    doc = ((dynamic)app).Presentations.Open(src, false, false, true);
                    try { CapturePid(hostPid, ((dynamic)doc).Windows.Item(1).HWND); } catch { }
                    // Minimise the window — PowerPoint is not hidden via Visible=false.
                    try { ((dynamic)doc).Windows.Item(1).WindowState = PP_WIN_MIN; } catch { }
                    ((dynamic)doc).SaveAs(r.DstPath, PP_SAVE_PDF);
                }
                // A call that returned without error but left no file or an empty one still counts
                // as a failure.
                r.Ok = File.Exists(r.DstPath) && new FileInfo(r.DstPath).Length > 0;
                if (r.Ok) r.OutBytes = new FileInfo(r.DstPath).Length;
                else r.Error = "转换器没有产出文件（文档可能已损坏）。";
            }
            catch (COMException ce) { r.Error = Explain(kind, ce); if (Interlocked.CompareExchange(ref dialogKills, 0, 0) > 0 && r.Error.StartsWith("转换失败", StringComparison.Ordinal)) r.Error = "文件有打开密码（或已损坏），先去掉密码再转。"; }
            catch (Exception e) { r.Error = Short(e.Message); }
            finally
            {
                if (doc != null)
                {
                    // PowerPoint's Close takes no argument; the other two are closed with false so
                    // nothing is saved back.
                    if (kind == "ppt") { try { ((dynamic)doc).Close(); } catch { } }
                    else { try { ((dynamic)doc).Close(false); } catch { } }
                    try { Marshal.FinalReleaseComObject(doc); } catch { }
                }
            }
            // A COM failure that Explain left as generic becomes the password message if the pump
            // closed a dialog during this file; that message and Explain's password message
            // contain the text tested here, so such results are marked Skipped rather than plain
            // failures.
            if (!r.Ok && r.Error != null && r.Error.Contains("密码")) { r.Skipped = true; }
            return r;
        }

        static string Explain(string kind, COMException ce)
        {
            // Checks run in order and the first match wins: a message mentioning both a password
            // and corruption gets the password text.
            string low = (ce.Message ?? "").ToLowerInvariant();
            if (low.Contains("password") || low.Contains("密码"))
                return "文档有打开密码，先去掉密码再转。";
            if (low.Contains("cannot access") || low.Contains("being used") || low.Contains("正被另一"))
                return "文件正被别的程序占用，关掉再试。";
            if (low.Contains("corrupt") || low.Contains("损坏"))
                return "文件已损坏，读不出来。";
            return "转换失败：" + Short(ce.Message);
        }

        static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "未知错误";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces; a 200-character message becomes its first 120 characters
            // plus an ellipsis.
            return s.Length > 120 ? s.Substring(0, 120) + "…" : s;
        }

        static void Log(string line)
        {
            try
            {
                // Any failure while creating the folder or appending is swallowed, so logging can
                // never break a conversion.
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "元圭PDF助手");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, "diag.log"),
                                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + line + "]\r\n");
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// One result per input file; Ok only with a non-empty output, OutBytes set only when Ok, Error
    /// null on success, and Skipped for files not attempted or failing for password reasons.
    /// </summary>
    public class Office2PdfItem
    {
        public string SrcPath;
        public string DstPath;
        public bool Ok;
        public bool Skipped;
        public long SrcBytes;
        public long OutBytes;
        public string Error;
    }
}
