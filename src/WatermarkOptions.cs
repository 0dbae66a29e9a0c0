namespace SolvaLio.PdfHelper
{
    /// <summary>一条「加（去）水印」任务的全部参数。</summary>
    public sealed class WatermarkOptions
    {
        /// <summary>
        /// Page numbers start at 1. A trailing "-" as in "8-" means up to the last page.
        /// </summary>
        public string PageRange;          // 页码范围，如 "1-3,5,8-"
        public string Password;

        public string  Text  = "内部资料 请勿外传";
        public double  FontPt = 32;       // pt
        public byte    R = 130, G = 130, B = 130;   // 固定灰（非黑）
        /// <summary>
        /// Alpha is set on its own, apart from the R/G/B color values.
        /// </summary>
        public int     Alpha = 80;
        public double  Angle = 45;        // 度
        public WmDensity Density = WmDensity.Normal;
        public int     Dpi = 200;         // 渲染分辨率
    }

    /// <summary>一条水印任务的结果。</summary>
    public sealed class WatermarkResult
    {
        public string SrcPath, OutPath;
        public int    Pages;        // 总页数
        public int    MarkedPages;  // 实际盖到水印的页数
        public long   SrcBytes, OutBytes;
        /// <summary>
        /// Ok depends only on Error being null.
        /// </summary>
        public string Error;        // null = 成功
        public bool   Ok { get { return Error == null; } }
    }
}
