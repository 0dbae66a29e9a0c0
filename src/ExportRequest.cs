/*
 * Field holders for an image export: ExportRequest gives source, password, output folder, base
 * name, JPEG choice, DPI (150), quality (92) and page list; ExportResult gathers page count,
 * written file paths and chunk count.
 */
using System.Collections.Generic;
using System.Windows;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 导出请求。
    /// </summary>
    public class ExportRequest
    {
        public string SourcePath;
        public string Password;
        public string OutDir;
        public string BaseName;
        public bool Jpeg;
        public double Dpi = 150;
        public int JpegQuality = 92;
        public string PageSpec = ""; // 1-based page list; empty = all. e.g. "1,3,5-8,12-"
    }

    public class ExportResult
    {
        public int Pages;
        public readonly List<string> Files = new List<string>();
        public int Chunks = 1;
    }
}
