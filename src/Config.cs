using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 程序设置（隐私模式、上次打开的文件等）。存在 %APPDATA%\元圭PDF助手\config.txt，
    /// UTF-8，每行「键\t值」，与 recent.txt、positions.txt 同目录。
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// One lock covers both loads and saves, so the load, change and rewrite inside Set is
        /// never interleaved with another Set in this process.
        /// </summary>
        static readonly object _gate = new object();

        static string StorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "元圭PDF助手");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "config.txt");
        }

        static Dictionary<string, string> Load()
        {
            var map = new Dictionary<string, string>();
            // 读不到或读坏了就当没有设置，用默认值。
            try
            {
                string f = StorePath();
                if (File.Exists(f))
                    foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        // Only the first tab splits, so a value may itself contain tabs. Lines
                        // with no tab or with an empty key are dropped, and a repeated key keeps
                        // its last value.
                        if (tab > 0) map[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
            }
            catch (Exception) { }
            return map;
        }

        public static string Get(string key, string def)
        {
            lock (_gate)
            {
                string v;
                // The file is read again on every call, so a value saved by Set is seen at once.
                return Load().TryGetValue(key, out v) ? v : def;
            }
        }

        /// <summary>开关量存为 "1"/"0"，也认 "true"/"false"；其它值用默认。</summary>
        public static bool Get(string key, bool def)
        {
            // A missing key gives null here, which matches none of the four spellings and falls
            // through to def.
            string v = Get(key, (string)null);
            if (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return def;
        }

        public static void Set(string key, string value)
        {
            lock (_gate)
            {
                try
                {
                    var map = Load();
                    // Line breaks are stripped so that one entry stays on one line. A null value
                    // is stored as an empty value.
                    map[key] = (value ?? "").Replace("\r", "").Replace("\n", "");
                    var lines = new List<string>();
                    foreach (var kv in map) lines.Add(kv.Key + "\t" + kv.Value);
                    AtomicWriteAllLines(StorePath(), lines.ToArray());
                }
                catch (Exception) { }
            }
        }

        /// <summary>先写 path.tmp 再整体替换，写到一半断电也不会留下半截文件。失败时抛出。</summary>
        public static void AtomicWriteAllLines(string path, string[] lines)
        {
            string tmp = path + ".tmp";
            File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
            PdfImageWriter.AtomicReplace(tmp, path);
        }
    }
}
