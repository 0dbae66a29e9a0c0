/*
 * Builds small stroked WPF vector icons from a static table that keys each icon by a Segoe MDL2
 * character and holds one or more path-markup strings drawn in a 24×24 space. Create parses each
 * string into its own Path on a 24×24 Canvas, strokes it with round ends, and wraps the canvas in
 * a Viewbox scaled to the requested size. Colour comes from the caller's brush, or otherwise from
 * a binding to the nearest ancestor Control's Foreground. A null or unknown key yields an empty
 * icon that still takes up size×size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 内联路径图标库：以 Segoe MDL2 字符作为键名，映射到 24×24 坐标系下的描边路径，再经 Create() 渲染。
    /// </summary>
    internal static class GlyphIcons
    {
        // 键名 = MDL2 字符，值 = 该图标的路径数据。
        private static readonly Dictionary<string, string[]> Map = new Dictionary<string, string[]>
        {
            // 上一页 / 后退
            { "\uE76B", new[] { "M14.8 5.6 L8.4 12 L14.8 18.4" } },
            // 下一页 / 前进
            { "\uE76C", new[] { "M9.2 5.6 L15.6 12 L9.2 18.4" } },
            // 展开 / Chevron Down
            { "\uE70D", new[] { "M5.6 9.2 L12 15.6 L18.4 9.2" } },
            // 折叠 / Chevron Up
            { "\uE70E", new[] { "M5.6 14.8 L12 8.4 L18.4 14.8" } },
            // 关闭 / X
            { "\uE711", new[] { "M6.6 6.6 L17.4 17.4", "M17.4 6.6 L6.6 17.4" } },
            // 文件夹
            { "\uE8B7", new[] { "M3.2 7.4 H9.2 L11.2 9.4 H20.8 V18.6 H3.2 Z" } },
            // 文档（折角）
            { "\uE8A5", new[] { "M6.2 3.4 H13.8 L17.8 7.4 V20.6 H6.2 Z", "M13.8 3.4 V7.4 H17.8" } },
            // 保存
            { "\uE74E", new[] { "M4.2 4.4 H15.6 L19.8 8.6 V19.6 H4.2 Z", "M8.2 4.4 V9.8 H15.4 V4.4", "M8.2 13.6 H15.8 V19.6 H8.2 Z" } },
            // 双栏
            { "\uE8E5", new[] { "M3.6 4.4 H11.2 V19.6 H3.6 Z", "M12.8 4.4 H20.4 V19.6 H12.8 Z" } },
            // 水滴
            { "\uE8D2", new[] { "M12 3.6 C12 3.6 6.4 9.8 6.4 14.2 A5.6 5.6 0 0 0 17.6 14.2 C17.6 9.8 12 3.6 12 3.6 Z" } },
            // 重置（逆时针刷新）
            { "\uE7AD", new[] { "M19.4 12 A7.4 7.4 0 1 1 12 4.6", "M16.6 2.6 L12.2 4.6 L16.6 6.8" } },
            // 闭锁
            { "\uE72E", new[] { "M7.4 11.2 H16.6 V20.4 H7.4 Z", "M9.6 11.2 V8.6 A2.4 2.4 0 0 1 14.4 8.6 V11.2" } },
            // 开锁
            { "\uED15", new[] { "M7.4 11.8 H16.6 V20.6 H7.4 Z", "M9.6 11.8 V8.4 A2.6 2.6 0 0 1 14.8 8.4 L16.6 6.6" } },
            // 图片
            { "\uE8B9", new[] { "M4 5.2 H20 V18.8 H4 Z", "M4 15.2 L8.6 10.6 L12.2 14.2 L15.2 11.2 L20 16", "M8.2 8.4 A1.3 1.3 0 1 1 10.8 8.4 A1.3 1.3 0 1 1 8.2 8.4" } },
            // 时钟
            { "\uE81C", new[] { "M12 4.6 A7.4 7.4 0 1 0 12 19.4 A7.4 7.4 0 1 0 12 4.6", "M12 8.6 V12.4 L15 14" } },
            // 循环箭头
            { "\uE72C", new[] { "M5.2 9.6 A7.4 7.4 0 0 1 18.2 8.2", "M18.4 4.4 V8.6 H14.2", "M18.8 14.4 A7.4 7.4 0 0 1 5.8 15.8", "M5.6 19.6 V15.4 H9.8" } },
        };

        /// <summary>创建按 Foreground 着色的内联路径图标（24 矢量坐标系，Viewbox 等比缩放，无 DPI 模糊）。</summary>
        public static FrameworkElement Create(string glyph, double size)
            => Create(glyph, size, null);

        /// <summary>
        /// 创建内联路径图标。brush 为 null 时图标纯走 Foreground 绑定自动着色（ControlTemplate / Button 场景）；
        /// 传入固定 <see cref="Brush"/> 时以该画刷着色（StatusBar / ToolTip / 阴影按钮等不跟随 Foreground 的场景）。
        /// </summary>
        public static FrameworkElement Create(string glyph, double size, Brush brush)
        {
            // The canvas matches the paths' 24-unit coordinate space so the Viewbox can scale it;
            // for size 16 the factor is 16/24 ≈ 0.67, so the 2-unit stroke renders about 1.33
            // units wide.
            var canvas = new Canvas { Width = 24, Height = 24 };
            string[] data;
            // The null check comes first because Dictionary.TryGetValue throws on a null key; both
            // null and unmatched keys fall through to an empty array.
            var paths = glyph != null && Map.TryGetValue(glyph, out data) ? data : new string[0];
            foreach (var d in paths)
            {
                if (string.IsNullOrEmpty(d)) continue;
                // Each string becomes a separate Path, so multi-stroke icons such as the X draw as
                // independent lines; Geometry.Parse throws on malformed markup.
                var p = new Path { Data = Geometry.Parse(d), StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
                // A supplied brush is used as is; otherwise this muted brush is assigned and then
                // replaced by the binding below.
                p.Stroke = brush ?? Palette.BrushFgMuted;
                if (brush == null)
                {
                    // FindAncestor at level 1 binds to the closest Control above the icon, so an
                    // icon inside a Button follows that Button's Foreground, including changes
                    // made by triggers.
                    p.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(
                            System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1)
                    });
                }
                canvas.Children.Add(p);
            }
            // Stretch.Uniform keeps the square canvas undistorted, and both Viewbox dimensions are
            // set to size.
            return new Viewbox { Width = size, Height = size, Child = canvas,
                                 Stretch = Stretch.Uniform,
                                 HorizontalAlignment = HorizontalAlignment.Center,
                                 VerticalAlignment = VerticalAlignment.Center };
        }
    }
}
