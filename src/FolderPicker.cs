using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace SolvaLio.PdfHelper
{
    /// <summary>选文件夹（系统的文件夹对话框）；取消返回 null。</summary>
    public static class FolderPicker
    {
        public static string Pick(Window owner, string title, string initialDir)
        {
            // 起始目录可能为空或还没建：从最近的已存在上级目录开始。
            string dir = initialDir;
            while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) dir = Path.GetDirectoryName(dir);
            var dlg = new OpenFolderDialog { Title = title };
            if (!string.IsNullOrEmpty(dir)) dlg.InitialDirectory = dir;
            // Only an explicit true counts as a pick. A false or null result returns null.
            return dlg.ShowDialog(owner) == true ? dlg.FolderName : null;
        }
    }
}
