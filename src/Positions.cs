/*
 * Stores a last-read page and zoom for each file path in a text store under the user's
 * application-data folder. Get and Set both parse the whole store with LoadRaw. Set writes the
 * store back with the updated path moved to the end, so lines run from least to most recently set
 * and trimming drops the first ones. For Get, a store that cannot be read comes back empty or
 * partial, while Set then gives up without writing. Set and Clear swallow every error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SolvaLio.PdfHelper
{
    /// <summary>最后阅读位置：上次看到第几页、缩放到多少。</summary>
    public class ReadPos
    {
        public int Page;
        public double Zoom;
    }

    /// <summary>
    /// 每份最后阅读位置（下次打开同一文件接着看）。
    /// 存在 %APPDATA%\元圭PDF助手\positions.txt，UTF-8，每行「绝对路径\t页码|缩放」，
    /// 最多记 30 份，按最近使用在末尾。文件身份按绝对路径（不做重命名跟踪）。
    /// </summary>
    public static class Positions
    {
        const int MAX_ENTRIES = 30;

        /// <summary>
        /// Creates the folder on demand, which is why diagnostics use StoreFileForCheck instead.
        /// </summary>
        static string StorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "元圭PDF助手");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "positions.txt");
        }

        // 供诊断/测试读取（不创建目录）
        public static string StoreFileForCheck()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "元圭PDF助手", "positions.txt");
        }

        static List<KeyValuePair<string, ReadPos>> LoadRaw(bool forWrite = false)
        {
            var list = new List<KeyValuePair<string, ReadPos>>();
            // Any read error yields whatever was parsed so far, so a damaged store never blocks
            // opening a file. A read before a rewrite rethrows instead, so Set never replaces a
            // store it could not read (for example while another instance holds it).
            try
            {
                string f = StorePath();
                if (!File.Exists(f)) return list;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    int tab = line.IndexOf('\t');
                    // Skips lines with no tab, or with an empty path before the tab.
                    if (tab <= 0) continue;
                    string path = line.Substring(0, tab);
                    string[] parts = line.Substring(tab + 1).Split('|');
                    var rp = new ReadPos();
                    // A missing, unparsable or non-positive page becomes 1, and a bad or
                    // non-positive zoom becomes 0, which Get returns as is; invariant culture
                    // keeps "1.5" readable under any system locale.
                    rp.Page = parts.Length > 0 && int.TryParse(parts[0], out int pg) && pg > 0 ? pg : 1;
                    rp.Zoom = parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double z) && z > 0 ? z : 0;
                    list.Add(new KeyValuePair<string, ReadPos>(path, rp));
                }
            }
            catch (Exception) { if (forWrite) throw; }
            return list;
        }

        /// <summary>取某文件的最后阅读位置；没记录返回 null。</summary>
        public static ReadPos Get(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            foreach (var kv in LoadRaw())
                if (string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>记录某文件的阅读位置（放到末尾；超过 30 份丢最旧）。</summary>
        public static void Set(string path, int page, double zoom)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var list = LoadRaw(true);
                var others = new List<string>();
                foreach (var kv in list)
                    if (!string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase))
                        others.Add(Format(kv.Key, kv.Value));
                var rec = new ReadPos();
                // Page is clamped to at least 1, but zoom is stored unchecked.
                rec.Page = page < 1 ? 1 : page;
                rec.Zoom = zoom;
                others.Add(Format(path, rec));
                while (others.Count > MAX_ENTRIES) others.RemoveAt(0);
                Config.AtomicWriteAllLines(StorePath(), others.ToArray());
            }
            catch (Exception) { }
        }

        static string Format(string path, ReadPos rp)
        {
            // Zoom keeps at most four decimals with a dot: page 3 with zoom 1.123456 gives the
            // path, a tab, then 3|1.1235.
            return path + "\t" + rp.Page + "|" + rp.Zoom.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static void Clear()
        {
            try { string f = StorePath(); if (File.Exists(f)) File.Delete(f); } catch (Exception) { }
        }
    }
}
