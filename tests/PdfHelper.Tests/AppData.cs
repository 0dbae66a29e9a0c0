using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace SolvaLio.PdfHelper.Tests
{
    /// <summary>程序把 recent.txt、positions.txt、config.txt 放在应用数据目录：测试把它指到一个临时目录。</summary>
    static class AppData
    {
        /// <summary>
        /// A new Guid gives each test run its own directory.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pdfhelper_appdata_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once when the test assembly loads, before any test reads APPDATA or
        /// XDG_CONFIG_HOME.
        /// </summary>
        [ModuleInitializer]
        internal static void PointAtTemp()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            Environment.SetEnvironmentVariable("APPDATA", Dir);
        }
    }
}
