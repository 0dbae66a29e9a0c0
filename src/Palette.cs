using System.Windows.Media;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 全程序共用的颜色和字体。画刷都冻结、只建一次：有的地方按引用比较
    /// （如 Foreground != Palette.BrushError），所以每处拿到的必须是同一个对象。
    /// </summary>
    public static class Palette
    {
        // 字体：都要能显示中文，按顺序回退
        public static readonly FontFamily FontMain = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
        /// <summary>
        /// Same family list as FontMain, but a separate object. Changing one of them does not
        /// change text that uses the other.
        /// </summary>
        public static readonly FontFamily FontMedium = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");

        // 底色与文字
        public static readonly Brush BrushBgMain = Make("#FAFAFA");        // 窗口、工具条、拖放区；也是白底按钮的悬停色
        public static readonly Brush BrushFgStrong = Make("#1A1A1A");      // 标题
        public static readonly Brush BrushFgBody = Make("#374151");        // 正文
        public static readonly Brush BrushFgMuted = Make("#6B7280");       // 次要文字
        public static readonly Brush BrushFgFaint = Make("#9CA3AF");       // 提示、空闲状态
        public static readonly Brush BrushBorder = Make("#E5E7EB");
        public static readonly Brush BrushWhite = Make("#FFFFFF");
        /// <summary>
        /// Same colour as BrushWhite but a different object. A reference comparison against one
        /// never matches the other.
        /// </summary>
        public static readonly Brush BrushCard = Make("#FFFFFF");          // 卡片；#FFF7ED 侧栏上的悬停
        public static readonly Brush BrushHoverSubtle = Make("#F3F4F6");   // 列表行悬停

        // 主色（橙）
        public static readonly Brush BrushOrange = Make("#F97316");
        public static readonly Brush BrushOrangeText = Make("#C2410C");
        public static readonly Brush BrushOrangeLight = Make("#FFF7ED");   // 悬停、拖放区高亮
        public static readonly Brush BrushOrangeBorder = Make("#FED7AA");
        public static readonly Brush BrushRailOpen = Make("#F59E0B");      // 侧栏「最近」磁贴，同列还有蓝、绿、紫

        // 状态
        public static readonly Brush BrushGreen = Make("#16A34A");
        public static readonly Brush BrushError = Make("#DC2626");
        public static readonly Brush BrushWarn = Make("#D97706");

        /// <summary>
        /// Runs inside the static initializer. A hex string ColorConverter cannot parse throws
        /// here, and that makes every later access to Palette throw TypeInitializationException.
        /// </summary>
        private static Brush Make(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush is read-only and can be used from any thread. Setting its Color
            // afterwards throws InvalidOperationException.
            b.Freeze();
            return b;
        }
    }
}
