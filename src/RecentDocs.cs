/*
 * Keeps up to 10 recently opened PDF paths, newest first, in a text store under the user's
 * application-data folder. Push reads the list, moves the path to the front and writes it back,
 * and Clear deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolvaLio.PdfHelper
{
    /// <summary>最近打开的 PDF 列表（供首页推荐）。存在 %APPDATA%\元圭PDF助手\recent.txt，UTF-8，每行一个绝对路径。</summary>
    public static class RecentDocs
    {
        static string StorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "元圭PDF助手");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "recent.txt");
        }

        static string Norm(string p)
        {
            // Paths that GetFullPath rejects are kept as given.
            try { return Path.GetFullPath(p); } catch (Exception) { return p; }
        }

        public static List<string> Load(bool forWrite = false)
        {
            var list = new List<string>();
            try
            {
                string f = StorePath();
                if (File.Exists(f))
                    foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        if (line.Trim().Length == 0) continue;
                        string n = Norm(line.Trim());
                        // Duplicates after normalising are dropped with a case-sensitive
                        // comparison, keeping the first, newest occurrence.
                        if (!list.Contains(n)) list.Add(n);
                    }
            }
            // A store that cannot be read (for example while another instance holds it) reads as
            // empty, except before a rewrite, so that Push never replaces it with one entry.
            catch (Exception) { if (forWrite) throw; }
            return list;
        }

        public static void Push(string path)
        {
            try
            {
                path = Norm(path);
                var list = Load(true);
                list.Remove(path);
                // Pushing an existing path again only moves it to the front; past 10 entries the
                // oldest, at the end, are dropped.
                list.Insert(0, path);
                while (list.Count > 10) list.RemoveAt(list.Count - 1);
                Config.AtomicWriteAllLines(StorePath(), list.ToArray());   // 原子写：防止清空
            }
            catch (Exception) { }
        }

        public static void Clear()
        {
            try { string f = StorePath(); if (File.Exists(f)) File.Delete(f); } catch (Exception) { }
        }
    }
}
