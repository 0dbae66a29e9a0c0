/*
 * Builds the window's title-bar toolbar, the code-built templates for buttons and inputs, two
 * window-chrome tweaks, and the collapsible left tool rail. The toolbar wires buttons and a
 * page-number box to navigation, rotation, zoom and privacy actions, and keeps the created
 * controls in fields so other code can update them. The rail is a three-row grid: a collapse
 * button, a scrollable list of icon tiles grouped by category, and an overflow navigation button
 * whose icon and action follow the scroll position. Each tile's highlight border, label and accent
 * bar are registered in three dictionaries keyed by the tile's button, which the active-tile
 * painting and reset methods read. ToggleRail and UpdateRailNav null-check every rail field, so
 * they do nothing until BuildRail has run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Appends the toolbar controls in a fixed order and assigns _pageBox, _pageInfo and
        /// _privacyBtn, so any code that updates those fields needs this to have run first.
        /// </summary>
        void BuildTitleTools(StackPanel tools)
        {
            // Calls the open handler directly, with null for both sender and event args.
            tools.Children.Add(TBtn("打开 PDF", (s, e) => OnOpenClick(null, null), 70));
            tools.Children.Add(IconBtn("\uE76B", (s, e) => FlipPage(-1), 32));
            tools.Children.Add(IconBtn("\uE76C", (s, e) => FlipPage(1), 32));
            // Rotation cycles through 0..3 in quarter steps, e.g. 3 becomes (3+1)%4 = 0.
            // _pageIndex is set to the page now in view before rebuilding, so the rebuilt flow
            // opens at that page rather than at an older index.
            tools.Children.Add(IconBtn("\uE72C", (s, e) => { _rotate = (_rotate + 1) % 4; _pageIndex = _flowVisiblePage; RebuildFlow(); }, 32));
            tools.Children.Add(TBtn("适合宽度", (s, e) => FitWidth(), 74));
            tools.Children.Add(TBtn("实际大小", (s, e) => SetZoomExact(1), 74));
            tools.Children.Add(TBtn("首页", (s, e) => GoEdge(false), 50));
            tools.Children.Add(TBtn("尾页", (s, e) => GoEdge(true), 50));
            _pageBox = new TextBox
            {
                Width = 48, Height = 26, FontFamily = Palette.FontMedium, FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "输入页码回车跳转"
            };
            // Only the Return key acts. The typed number is 1-based: "5" in a 10-page document
            // sets _pageIndex to 4. Non-numeric input, an out-of-range number or no open document
            // jumps nowhere, but focus is still cleared and the key is still marked handled.
            _pageBox.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Return) return;
                int n;
                // _doc is null-checked before PageCount is read; the && short-circuit keeps that
                // order.
                if (int.TryParse(_pageBox.Text.Trim(), out n) && _doc != null && n >= 1 && n <= _doc.PageCount)
                {
                    _pageIndex = n - 1;
                    RebuildFlow();
                }
                // Focus moves off the box to the scroll viewer, so later keys go to the document
                // view instead of editing the page number.
                Keyboard.ClearFocus();
                _scroll.Focus();
                e.Handled = true;
            };
            tools.Children.Add(_pageBox);
            _pageInfo = new TextBlock
            {
                Text = "未打开文档", FontFamily = Palette.FontMedium, FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
                Foreground = Palette.BrushFgMuted
            };
            tools.Children.Add(_pageInfo);
            // Zoom steps by a factor of 1.25, e.g. 1.0 → 1.25 → 1.5625. The minus button divides
            // by the same factor, so one step in and one step out return to the starting zoom.
            tools.Children.Add(TBtn("＋", (s, e) => SetZoom(_zoom * 1.25), 30));
            tools.Children.Add(TBtn("－", (s, e) => SetZoom(_zoom / 1.25), 30));
            // Privacy is on only when the stored "privacy" value is exactly "1"; a missing key
            // falls back to "0", which means off. ApplyPrivacyVisual runs only after both the flag
            // and the button exist.
            _privacy = Config.Get("privacy", "0") == "1";
            _privacyBtn = TBtn("隐私", (s, e) => TogglePrivacy(), 52);
            ApplyPrivacyVisual();
            tools.Children.Add(_privacyBtn);
        }
        /// <summary>
        /// Builds a 44×46 caption button that never takes keyboard focus, so clicking it leaves
        /// focus where it was. The close variant gets its own hover background and foreground
        /// colors.
        /// </summary>
        Button CaptionButton(string glyph, RoutedEventHandler onClick, bool isClose = false)
        {
            var b = new Button
            {
                Content = glyph,
                FontFamily = Palette.FontMedium,
                FontSize = 13,
                Width = 44,
                Height = 46,
                BorderThickness = new Thickness(0),
                Focusable = false,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Foreground = Palette.BrushFgStrong
            };
            string hoverBg = isClose ? "#C42B1C" : "#E2E8F0";
            string hoverFg = isClose ? "#FFFFFF" : "#1A1A1A";
            b.Template = FlatHoverTemplate(0, hoverBg, hoverFg);
            b.Click += onClick;
            return b;
        }
        /// <summary>
        /// The border is named "bd" so the hover trigger can target it. Its background is
        /// template-bound, so the button's own Background shows whenever the mouse is not over it.
        /// Content is shown through a TextBlock's Text rather than a ContentPresenter, so it is
        /// displayed as text. Both hex strings are parsed with ColorConverter, which throws if a
        /// string is not a valid color.
        /// </summary>
        internal static ControlTemplate FlatHoverTemplate(double radius, string hoverBg, string hoverFg)
        {
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            var content = new FrameworkElementFactory(typeof(TextBlock));
            content.SetBinding(TextBlock.TextProperty, new Binding("Content") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            // The text's Foreground is bound to the button's Foreground, so any change to the
            // button's Foreground reaches the label.
            content.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            var trig = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // A template trigger outranks the template's own property values, so on hover this
            // setter replaces the template-bound background on "bd".
            trig.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(hoverBg)), "bd"));
            trig.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(hoverFg))));
            t.Triggers.Add(trig);
            return t;
        }
        /// <summary>
        /// Uses a ContentPresenter, so any content renders, including the element trees RailItem
        /// builds. There is no hover trigger, and no border brush or thickness is bound, so a
        /// button's BorderThickness has no visible effect with this template.
        /// </summary>
        internal static ControlTemplate FlatButtonTemplate(double radius)
        {
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            return t;
        }
        /// <summary>
        /// Same layout as FlatButtonTemplate, but BorderBrush and BorderThickness are
        /// template-bound too, so the button's outline shows.
        /// </summary>
        internal static ControlTemplate OutlinedButtonTemplate(double radius)
        {
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            return t;
        }
        /// <summary>
        /// The ScrollViewer must be named PART_ContentHost: TextBox and PasswordBox look up that
        /// part to host their editable text. A Grid stacks the outline ring over the background
        /// border. The ring ignores hit tests, so clicks pass through to the text host, and its
        /// 1-pixel margin keeps the stroke inside the rounded shape. The host's 12-pixel side
        /// margins act as text padding, and both scrollbars are hidden.
        /// </summary>
        internal static ControlTemplate InputTemplate(Type hostType, double radius)
        {
            var t = new ControlTemplate(hostType);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            var host = new FrameworkElementFactory(typeof(ScrollViewer));
            host.Name = "PART_ContentHost";
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            host.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 0));
            border.AppendChild(host);
            var ring = new FrameworkElementFactory(typeof(Border));
            ring.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            ring.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            ring.SetValue(UIElement.IsHitTestVisibleProperty, false);
            ring.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(border);
            grid.AppendChild(ring);
            t.VisualTree = grid;
            return t;
        }
        /// <summary>
        /// The template's target type follows the control: PasswordBox for password boxes, TextBox
        /// for everything else. Every styled input gets a corner radius of 6 and a fixed height of
        /// 36.
        /// </summary>
        internal static void StyleInput(Control c)
        {
            bool password = c is PasswordBox;
            c.Template = InputTemplate(password ? typeof(PasswordBox) : typeof(TextBox), 6);
            c.Background = Palette.BrushWhite;
            c.BorderBrush = Palette.BrushBorder;
            c.BorderThickness = new Thickness(1);
            c.Foreground = Palette.BrushFgBody;
            c.UseLayoutRounding = true;
            c.Height = 36;
        }
        /// <summary>
        /// Any state other than maximized resets the margin to zero, so calling this after every
        /// window-state change keeps the padding in sync.
        /// </summary>
        void FixMaximizeOverflow()
        {
            // Maximized windows can spill past the screen edges; pad the root to keep the UI inside.
            _rootBorder.Margin = WindowState == WindowState.Maximized ? new Thickness(8) : new Thickness(0);
        }
        void EnableRoundCorners()
        {
            // WPF windows are square-cornered; ask DWM for real rounded corners on Win11.
            try
            {
                // WindowInteropHelper.Handle is zero until the window's native source exists, so
                // this needs to run after the window has a handle.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int pref = 2; // DWMWCP_ROUND
                // The last argument is the size in bytes of pref, a 4-byte int passed by
                // reference.
                DwmSetWindowAttribute(hwnd, 33, ref pref, 4);
            }
            catch { /* Win10: silently stays square */ }
        }

        // ===== 左侧分类工具栏 =====
        Border BuildRail()
        {
            // The starting width follows the current _railCollapsed, so the rail is built in
            // whichever state was last set.
            var border = new Border
            {
                Width = _railCollapsed ? RAIL_W_COLLAPSED : RAIL_W,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF7ED")),
                BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            // Stored so ToggleRail can resize the rail later.
            _rail = border;
            var root = new Grid();
            // Row 0 is a fixed 30-pixel collapse bar, row 1 takes the remaining height for the
            // scrolling tile list, and row 2 sizes itself to the navigation button.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            border.Child = root;
            // 折叠条（第 0 行，高 30）
            var collapseBtn = new Button
            {
                Content = _railCollapsed ? "\uE76C" : "\uE76B",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Width = 26, Height = 24,
                Template = FlatButtonTemplate(6),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Foreground = Palette.BrushFgMuted,
                ToolTip = _railCollapsed ? "展开工具栏" : "收起工具栏"
            };
            collapseBtn.Click += (s, e) => ToggleRail();
            Grid.SetRow(collapseBtn, 0);
            root.Children.Add(collapseBtn);
            // Kept so ToggleRail can swap its glyph, size, margin and tooltip.
            _railCollapseBtn = collapseBtn;
            var list = new StackPanel();
            // 图标在上、文字在下，两色图标磁贴。
            _railRecent = RailItem("\uE81C", "最近", Palette.BrushRailOpen, (s, e) => ShowRecentPopup());
            list.Children.Add(_railRecent);
            // Each group draws its tiles from a category array and gives all of them one shared
            // tile color.
            AddGroup(list, "转换", CAT_CONVERT, "#3B82F6");
            AddGroup(list, "页面", CAT_PAGES, "#10B981");
            AddGroup(list, "安全", CAT_SAFE, "#8B5CF6");
            // 内容区可滚动，工具变多也不会被截断（滚动条隐藏）
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                Padding = new Thickness(0, 4, 0, 4),
                Content = list
            };
            // WPF raises ScrollChanged for extent and viewport changes as well as offset changes,
            // so the navigation button is re-evaluated on resize or content growth, not only on
            // scrolling.
            scroll.ScrollChanged += (s, e) => UpdateRailNav();
            scroll.Visibility = _railCollapsed ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);
            _railScroll = scroll;
            // 底部导航按键：有溢出时显示，“↓”滚向下一段，到底后变“↑”回顶。
            var navBtn = new Button
            {
                Content = "\uE70D",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Width = 28, Height = 26,
                Template = FlatButtonTemplate(6),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 4),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Foreground = Palette.BrushFgMuted,
                ToolTip = "查看更多工具",
                // The collapsed scroll viewer raises no ScrollChanged, so a rail that starts
                // collapsed hides the button here.
                Visibility = _railCollapsed ? Visibility.Collapsed : Visibility.Visible
            };
            // Within 1 pixel of the bottom, a click jumps back to the top; otherwise it advances
            // by the viewport height minus 16, so 16 pixels of the previous view stay visible.
            // Example: viewport 300 and scrollable height 400 give offsets 0 → 284 → 400
            // (ScrollViewer clamps 568 to 400), and the next click returns to 0. The 1-pixel
            // tolerance absorbs fractional offsets.
            navBtn.Click += (s, e) =>
            {
                if (_railScroll == null) return;
                if (_railScroll.VerticalOffset >= _railScroll.ScrollableHeight - 1)
                    _railScroll.ScrollToTop();
                else
                    _railScroll.ScrollToVerticalOffset(_railScroll.VerticalOffset + _railScroll.ViewportHeight - 16);
            };
            Grid.SetRow(navBtn, 2);
            root.Children.Add(navBtn);
            _railNavBtn = navBtn;
            return border;
        }
        /// <summary>
        /// Each rail part is updated only if it has been built, so this is safe to call before
        /// BuildRail. The navigation button is always hidden here; when expanding, UpdateRailNav
        /// decides whether it reappears. The recent popup is closed in both directions.
        /// </summary>
        void ToggleRail()
        {
            _railCollapsed = !_railCollapsed;
            if (_rail != null) _rail.Width = _railCollapsed ? RAIL_W_COLLAPSED : RAIL_W;
            if (_railScroll != null) _railScroll.Visibility = _railCollapsed ? Visibility.Collapsed : Visibility.Visible;
            if (_railNavBtn != null) _railNavBtn.Visibility = Visibility.Collapsed;
            if (_recentPopup != null) _recentPopup.IsOpen = false;
            if (_railCollapseBtn != null)
            {
                _railCollapseBtn.Content = _railCollapsed ? "\uE76C" : "\uE76B";
                // Collapsed, the button becomes a narrow 20×44 strip pushed down 6 pixels;
                // expanded, it returns to 26×24 with no offset.
                _railCollapseBtn.Width = _railCollapsed ? 20 : 26;
                _railCollapseBtn.Height = _railCollapsed ? 44 : 24;
                _railCollapseBtn.Margin = new Thickness(0, _railCollapsed ? 6 : 0, 0, 0);
                _railCollapseBtn.ToolTip = _railCollapsed ? "展开工具栏" : "收起工具栏";
            }
            if (!_railCollapsed) UpdateRailNav();
        }
        /// <summary>
        /// Shows the navigation button only when the list overflows by more than 1 pixel. It uses
        /// the same bottom test as the click handler, so the glyph and tooltip always match what
        /// the next click will do.
        /// </summary>
        void UpdateRailNav()
        {
            if (_railScroll == null || _railNavBtn == null) return;
            if (_railCollapsed) { _railNavBtn.Visibility = Visibility.Collapsed; return; }
            bool overflow = _railScroll.ScrollableHeight > 1;
            _railNavBtn.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
            if (!overflow) return;
            bool atBottom = _railScroll.VerticalOffset >= _railScroll.ScrollableHeight - 1;
            _railNavBtn.Content = atBottom ? "\uE70E" : "\uE70D";
            _railNavBtn.ToolTip = atBottom ? "回到顶部" : "查看更多工具";
        }
        /// <summary>
        /// Each entry supplies its glyph at index 0 and its title at index 1; an entry with fewer
        /// than two elements throws. category and title are captured per tile, so each tile opens
        /// its own tools. _tileByLabel is keyed by title, so a repeated title overwrites the
        /// earlier tile and the last one wins.
        /// </summary>
        void AddGroup(StackPanel list, string category, string[][] feats, string colorHex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            foreach (var f in feats)
            {
                string glyph = f[0], title = f[1];
                var t = RailItem(glyph, title, brush, (s, e) => ShowTools(category, title));
                _tileByLabel[title] = t;
                list.Children.Add(t);
            }
        }
        // 侧栏项：上图标（彩色磁贴）下文字的竖排导航——
        // 图标 32 格、整体水平居中；悬浮带柔底，选中有卡片底 + 左侧橙色条 + 深橙字。
        Button RailItem(string glyph, string label, Brush tileBrush, RoutedEventHandler onClick)
        {
            // Nests a fixed-width highlight border inside the button. That border holds a grid
            // overlaying the icon-and-label stack with a left accent bar. The highlight, label and
            // bar are registered in three dictionaries keyed by the button, which PaintRailActive
            // and SetTilesNormal read to change the tile's look.
            var b = new Button
            {
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Focusable = false,
                Margin = new Thickness(3, 1, 3, 1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Template = FlatButtonTemplate(8),
                Background = Brushes.Transparent
            };
            var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var tile = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(9),
                Background = tileBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            tile.Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                Foreground = Palette.BrushWhite,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            inner.Children.Add(tile);
            var txt = new TextBlock
            {
                Text = label,
                FontFamily = Palette.FontMedium,
                FontSize = 13,
                Foreground = Palette.BrushFgBody,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            inner.Children.Add(txt);
            var hl = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(4, 4, 4, 4),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Width = 86,
                VerticalAlignment = VerticalAlignment.Center
            };
            var bar = new Border
            {
                Width = 3, CornerRadius = new CornerRadius(2),
                Background = Palette.BrushOrange,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(-4, 6, 0, 6),
                Visibility = Visibility.Collapsed
            };
            var grid = new Grid();
            grid.Children.Add(inner);
            grid.Children.Add(bar);
            hl.Child = grid;
            b.Content = hl;
            _railBorders[b] = hl;
            _railTexts[b] = txt;
            _railBars[b] = bar;
            // Hover changes the background only on tiles that are not active, so moving the mouse
            // off the active tile does not clear its card background.
            b.MouseEnter += (s, e) => { if (_railActive != b) hl.Background = Palette.BrushCard; };
            b.MouseLeave += (s, e) => { if (_railActive != b) hl.Background = Brushes.Transparent; };
            // Order matters: every tile is reset first so the previous active tile loses its
            // highlight. _railActive is then set before onClick runs, so the handler already sees
            // the new active tile. onClick receives the button as sender and null args. Clicking
            // the active tile again just repaints it.
            b.Click += (s, e) =>
            {
                SetTilesNormal();
                _railActive = b;
                PaintRailActive(b);
                onClick(b, null);
            };
            return b;
        }
        /// <summary>
        /// Returns without change if the button was never registered by RailItem. The bar and the
        /// label are each updated only if they are present.
        /// </summary>
        void PaintRailActive(Button b)
        {
            Border hl;
            if (!_railBorders.TryGetValue(b, out hl)) return;
            hl.Background = Palette.BrushCard;
            Border bar;
            if (_railBars.TryGetValue(b, out bar)) bar.Visibility = Visibility.Visible;
            TextBlock txt;
            if (_railTexts.TryGetValue(b, out txt)) txt.Foreground = Palette.BrushOrangeText;
        }
        /// <summary>
        /// Resets every registered tile, the recent tile included, to its idle look. It does not
        /// change _railActive, so callers set that themselves.
        /// </summary>
        void SetTilesNormal()
        {
            foreach (var b in _railBorders.Keys)
            {
                _railBorders[b].Background = Brushes.Transparent;
                if (_railBars.ContainsKey(b)) _railBars[b].Visibility = Visibility.Collapsed;
                if (_railTexts.ContainsKey(b)) _railTexts[b].Foreground = Palette.BrushFgBody;
            }
        }
    }
}
