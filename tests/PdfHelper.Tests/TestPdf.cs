using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolvaLio.PdfHelper.Tests
{
    /// <summary>测试自己造的小 PDF：每页一行 Helvetica 文字「Page n」，页宽依次为 200+n，便于认出页序。</summary>
    public static class TestPdf
    {
        public static string NewDir()
        {
            // Each call makes a new unique directory, and nothing here deletes it.
            string d = Path.Combine(Path.GetTempPath(), "pdfhelper_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Objects are numbered as follows: 1 is the catalog, 2 the page tree, 3 the font, and page
        /// i and its content stream are 4+2i and 5+2i. For example, with 3 pages the pages are 4,
        /// 6, 8 and the contents are 5, 7, 9. When pages is 0, Kids is empty and Count is 0.
        /// </summary>
        public static string Make(string path, int pages, int rotate = 0)
        {
            var objs = new List<string>();
            objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
            var kids = new StringBuilder();
            for (int i = 0; i < pages; i++) kids.Append(4 + 2 * i).Append(" 0 R ");
            objs.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
            objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            for (int i = 0; i < pages; i++)
            {
                // Page n has a width of 200+n. The rotate value applies to every page.
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + (201 + i) + " 300] /Rotate " + rotate
                    + " /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                string text = "BT /F1 12 Tf 20 150 Td (Page " + (i + 1) + ") Tj ET";
                // Length counts characters, which equals bytes only because the text is ASCII.
                objs.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
            }
            return Write(path, objs);
        }

        /// <summary>对象依次编号 1、2、3…，写成带 xref 的 PDF；1 号是目录。</summary>
        public static string Write(string path, IList<string> objs)
        {
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // These string lengths are byte offsets only because everything is written as
                // ASCII. Non-ASCII text in objs would throw off the xref.
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // Entry 0 is the required free entry, so Size is the object count plus one.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            // Each entry must be exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n",
            // and a two-character line end.
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(sb.ToString()));
            return path;
        }
    }
}
