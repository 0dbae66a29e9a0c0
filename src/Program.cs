/*
 * Builds and drives the main window of a PDF helper. Small factory methods build styled WPF
 * elements, and ShowMode and ShowTools choose which host is visible and reset the status line and
 * left-rail highlight. The reader stacks all pages in one scroll panel: RebuildFlowCore sizes a
 * placeholder Image per page, RenderVisibleFlow queues pages near the viewport, one background
 * thread renders them, and a dispatcher callback installs each bitmap and evicts pages beyond page
 * and byte limits. A generation counter, read and bumped under _rqLock, lets stale render results
 * be dropped. Drag panning, Ctrl+wheel zoom, fit-to-width and privacy toggling complete the
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SolvaLio.PdfHelper;
using LicenseCore = SolvaLio.PdfHelper.License;

namespace SolvaLio.PdfHelper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// WPF needs a single-threaded apartment on its UI thread; Run shows the window and blocks
        /// until the application shuts down.
        /// </summary>
        [STAThread]
        public static void Main() { new Application().Run(new MainWindow()); }

        /// <summary>
        /// Output folder beside the PDF: its directory combined with the file name without
        /// extension plus one of two suffixes chosen by longImage, e.g. dir/report.pdf gives
        /// dir/report followed by the suffix.
        /// </summary>
        static string OutDirFor(string pdfPath, bool longImage)
        {
            string dir = Path.GetDirectoryName(pdfPath);
            string name = Path.GetFileNameWithoutExtension(pdfPath);
            return Path.Combine(dir, name + (longImage ? "_长图" : "_图片"));
        }
        /// <summary>
        /// Keeps only the last segment of the OutDirFor path and appends a note that it sits in the
        /// PDF's own directory.
        /// </summary>
        static string OutDirLabel(string pdfPath, bool longImage)
        {
            string outDir = OutDirFor(pdfPath, longImage);
            return Path.GetFileName(outDir) + "（与 PDF 同目录）";
        }
        /// <summary>
        /// Square tile whose corner radius and glyph size scale with size, e.g. size 40 gives
        /// radius 10 and a 16 pt icon-font glyph centred inside.
        /// </summary>
        Border IconTile(string glyph, double size)
        {
            Border b = new Border();
            b.Width = size; b.Height = size;
            b.CornerRadius = new CornerRadius(size * 0.25);
            b.Background = Palette.BrushOrangeLight;
            b.VerticalAlignment = VerticalAlignment.Center;
            TextBlock tb = new TextBlock();
            tb.Text = glyph;
            tb.FontFamily = new FontFamily("Segoe MDL2 Assets");
            tb.FontSize = size * 0.4;
            tb.Foreground = Palette.BrushOrange;
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            tb.VerticalAlignment = VerticalAlignment.Center;
            b.Child = tb;
            return b;
        }

        /// <summary>
        /// One-pixel horizontal rule; top and bottom are its vertical margins.
        /// </summary>
        Border HDivider(double top, double bottom)
        {
            Border d = new Border();
            d.Height = 1;
            d.Background = Palette.BrushBorder;
            d.Margin = new Thickness(0, top, 0, bottom);
            return d;
        }

        /// <summary>
        /// Empty Border used only as a fixed-height gap in stacked layouts.
        /// </summary>
        Border VSpace(double height)
        {
            Border s = new Border();
            s.Height = height;
            return s;
        }

        /// <summary>
        /// The label sits in a Grid placed in column 0 of the given row; the Grid's Tag holds the
        /// inner TextBlock, so code holding only the Grid can still reach the text.
        /// </summary>
        Grid FormLabel(string text, int row)
        {
            TextBlock tb = new TextBlock();
            tb.Text = text;
            tb.FontFamily = Palette.FontMedium;
            tb.FontSize = 13;
            tb.Foreground = Palette.BrushFgMuted;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Margin = new Thickness(0, 0, 0, 0);
            Grid g = new Grid();
            g.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(tb);
            g.Tag = tb;
            Grid.SetRow(g, row); Grid.SetColumn(g, 0);
            return g;
        }

        // 拖拽/选择区：虚线框 + 封面原样浅橙虚线边框（无浅橙底），点击弹文件夹选择器
        Grid DropZone(string main, string sub, out System.Windows.Shapes.Rectangle frame, out TextBlock tip)
        {
            Grid g = new Grid();
            g.Cursor = Cursors.Hand;
            g.Background = System.Windows.Media.Brushes.Transparent; // 使整块可点（WPF 仅在有背景时命中）
            // frame and tip go back through out parameters, so the caller can restyle the dashed
            // border or show an error message after construction.
            frame = new System.Windows.Shapes.Rectangle();
            frame.Stroke = Palette.BrushBorder;
            frame.StrokeThickness = 1;
            frame.StrokeDashArray = new DoubleCollection(new[] { 4.0, 3.0 });
            frame.RadiusX = 8; frame.RadiusY = 8;
            frame.Fill = Palette.BrushBgMain;
            frame.IsHitTestVisible = false; // 命中交给背景，避免重复/空洞命中
            g.Children.Add(frame);
            StackPanel sp = new StackPanel();
            sp.HorizontalAlignment = HorizontalAlignment.Center;
            sp.VerticalAlignment = VerticalAlignment.Center;
            // The text stack is also excluded from hit testing, so clicks on the words fall
            // through to the transparent Grid background like the rest of the area.
            sp.IsHitTestVisible = false;
            TextBlock t1 = new TextBlock();
            t1.Text = main; t1.FontFamily = Palette.FontMedium; t1.FontSize = 13;
            t1.Foreground = Palette.BrushFgMuted; t1.HorizontalAlignment = HorizontalAlignment.Center;
            sp.Children.Add(t1);
            TextBlock t2 = new TextBlock();
            t2.Text = sub; t2.FontFamily = Palette.FontMedium; t2.FontSize = 13;
            t2.Foreground = Palette.BrushFgFaint; t2.HorizontalAlignment = HorizontalAlignment.Center;
            t2.Margin = new Thickness(0, 4, 0, 0);
            sp.Children.Add(t2);
            // Error line under the two captions; it starts collapsed and takes no space until the
            // caller shows it.
            tip = new TextBlock();
            tip.FontFamily = Palette.FontMedium; tip.FontSize = 13;
            tip.Foreground = Palette.BrushError; tip.HorizontalAlignment = HorizontalAlignment.Center;
            tip.Margin = new Thickness(0, 10, 0, 0);
            tip.Visibility = Visibility.Collapsed;
            sp.Children.Add(tip);
            g.Children.Add(sp);
            return g;
        }

        /// <summary>
        /// Keeps paths that exist as files and whose lowercased extension equals an entry of exts,
        /// so exts must be lowercase with the leading dot, e.g. ".pdf". Input order is preserved,
        /// and the break adds each file at most once even if exts repeats.
        /// </summary>
        static string[] KeepByExt(string[] files, string[] exts)
        {
            List<string> keep = new List<string>();
            for (int i = 0; i < files.Length; i++)
            {
                // File.Exists is false for missing paths and for directories, so both are dropped.
                if (!File.Exists(files[i])) continue;
                string ex = Path.GetExtension(files[i]).ToLowerInvariant();
                for (int j = 0; j < exts.Length; j++) { if (ex == exts[j]) { keep.Add(files[i]); break; } }
            }
            return keep.ToArray();
        }

        /// <summary>
        /// Segmented option button. Its Tag holds the selected state as a bool written by PaintSeg
        /// and read by the hover handlers, so Tag must always hold a bool here.
        /// </summary>
        Button SegButton(string text, bool selected)
        {
            Button b = new Button();
            TextBlock tb = new TextBlock();
            tb.Text = text;
            tb.Margin = new Thickness(14, 0, 14, 0);
            b.Content = tb;
            b.Height = 30; b.Padding = new Thickness(14, 0, 14, 0);
            b.Margin = new Thickness(0, 0, 8, 12);
            b.FontFamily = Palette.FontMedium;
            b.FontSize = 13;
            b.BorderThickness = new Thickness(1);
            b.Template = OutlinedButtonTemplate(6);
            b.Cursor = Cursors.Hand;
            PaintSeg(b, selected);
            // Hover tints only unselected buttons; leaving repaints from the stored state, which
            // also restores the white background.
            b.MouseEnter += delegate { if (!(bool)b.Tag) b.Background = Palette.BrushBgMain; };
            b.MouseLeave += delegate { PaintSeg(b, (bool)b.Tag); };
            return b;
        }

        void PaintSeg(Button b, bool on)
        {
            // The state goes into Tag before painting, so the hover handlers in SegButton see the
            // new selection.
            b.Tag = on;
            b.Background = on ? Palette.BrushOrange : Palette.BrushWhite;
            b.BorderBrush = on ? Palette.BrushOrange : Palette.BrushBorder;
            b.Foreground = on ? Palette.BrushWhite : Palette.BrushFgBody;
            TextBlock tb = b.Content as TextBlock; // Content 改为 TextBlock，着色需同步子元素
            if (tb != null) tb.Foreground = b.Foreground;
        }

        // 授权状态行：已激活为绿色，否则橙色提示
        void RefreshQuotaLine()
        {
            // Returns quietly while the status TextBlock has not been created.
            if (_licQuota == null) return;
            _licQuota.Text = LicenseCore.StatusText();
            _licQuota.Foreground = LicenseCore.Activated ? Palette.BrushGreen : Palette.BrushOrange;
        }

        /// <summary>
        /// Shows the category's card grid with no feature page open.
        /// </summary>
        void ShowTools(string category)
        {
            ShowTools(category, null);
        }

        /// <summary>
        /// Any category other than the two matched strings falls through to CAT_SAFE. Each row is
        /// glyph, title, description. With a featureTitle, the page is built from the row whose
        /// title matches and the cards are hidden; if no title matches, the page host keeps its
        /// earlier content but is still shown.
        /// </summary>
        void ShowTools(string category, string featureTitle)
        {
            _toolCategory = category;
            // The card panel is cleared in both branches, so it never keeps cards from another
            // category.
            _toolsCards.Children.Clear();
            string[][] feats = category == "转换" ? CAT_CONVERT
                             : (category == "页面" ? CAT_PAGES : CAT_SAFE);
            if (featureTitle != null)
            {
                for (int i = 0; i < feats.Length; i++)
                {
                    if (feats[i][1] == featureTitle)
                    {
                        _toolsPage.Content = BuildFeaturePage(feats[i][0], feats[i][1], feats[i][2]);
                        break;
                    }
                }
                _toolsCards.Visibility = Visibility.Collapsed;
                _toolsPage.Visibility = Visibility.Visible;
            }
            else
            {
                for (int i = 0; i < feats.Length; i++)
                    _toolsCards.Children.Add(FeatureCard(feats[i][0], feats[i][1], feats[i][2]));
                _toolsPage.Visibility = Visibility.Collapsed;
                _toolsCards.Visibility = Visibility.Visible;
            }
            ShowMode("tools");
            HighlightRail(featureTitle);
        }

        // 高亮左栏按钮：featureTitle 传入则高亮对应按钮，否则无高亮
        void HighlightRail(string featureTitle)
        {
            // All tiles are reset first so at most one stays highlighted. _tileByLabel maps a
            // feature title to its rail button; a title with no button leaves nothing highlighted
            // and _railActive null.
            SetTilesNormal();
            Button active;
            if (featureTitle != null && _tileByLabel.TryGetValue(featureTitle, out active))
            {
                _railActive = active;
                PaintRailActive(active);
            }
            else
            {
                _railActive = null; // 空态 / 非工具页：无激活高亮
            }
        }

        UIElement FeatureCard(string glyph, string title, string desc)
        {
            // Default card width is 216.
            return FeatureCard(glyph, title, desc, 216);
        }

        /// <summary>
        /// Card with glyph, title and wrapping description. Hover swaps to the orange tints and
        /// leaving restores them; a left-button release opens a modal InfoDialog that names the
        /// feature.
        /// </summary>
        UIElement FeatureCard(string glyph, string title, string desc, double width)
        {
            Border card = new Border();
            card.Width = width;
            card.Margin = new Thickness(0, 0, 12, 12);
            card.Padding = new Thickness(14);
            card.Background = Palette.BrushCard;
            card.BorderBrush = Palette.BrushBorder;
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(8);
            card.Cursor = Cursors.Hand;

            StackPanel sp = new StackPanel();
            card.Child = sp;
            TextBlock gl = new TextBlock();
            gl.Text = glyph;
            gl.FontFamily = new FontFamily("Segoe MDL2 Assets");
            gl.FontSize = 15;
            gl.Foreground = Palette.BrushOrange;
            gl.Margin = new Thickness(0, 0, 0, 6);
            sp.Children.Add(gl);
            TextBlock tt = new TextBlock();
            tt.Text = title;
            tt.FontSize = 14;
            tt.FontFamily = Palette.FontMedium;
            tt.Foreground = Palette.BrushFgStrong;
            sp.Children.Add(tt);
            TextBlock ds = new TextBlock();
            ds.Text = desc;
            ds.FontFamily = Palette.FontMedium;
            ds.FontSize = 13;
            ds.Foreground = Palette.BrushFgMuted;
            ds.Margin = new Thickness(0, 2, 0, 0);
            ds.TextWrapping = TextWrapping.Wrap;
            sp.Children.Add(ds);

            card.MouseEnter += delegate
            {
                card.Background = Palette.BrushOrangeLight;
                card.BorderBrush = Palette.BrushOrangeBorder;
            };
            card.MouseLeave += delegate
            {
                card.Background = Palette.BrushCard;
                card.BorderBrush = Palette.BrushBorder;
            };
            card.MouseLeftButtonUp += delegate
            {
                new InfoDialog(this, "元圭PDF助手",
                    "「" + title + "」功能正在开发中，下个版本上线。").ShowDialog();
            };
            return card;
        }

        void ShowMode(string mode)
        {
            // For "empty", "read" and "tools" exactly one host is visible; any other string
            // collapses all three. The title-bar tools element is hidden only in tools mode.
            _mode = mode;
            _emptyHost.Visibility = mode == "empty" ? Visibility.Visible : Visibility.Collapsed;
            _readerHost.Visibility = mode == "read" ? Visibility.Visible : Visibility.Collapsed;
            _toolsHost.Visibility = mode == "tools" ? Visibility.Visible : Visibility.Collapsed;
            if (_titleTools != null)
                _titleTools.Visibility = mode == "tools" ? Visibility.Collapsed : Visibility.Visible;
            if (mode == "empty")
            {
                // 封面是初始起点：空态左栏无高亮
                SetTilesNormal();
                _railActive = null;
            }
            // Every mode switch stops _statusTimer and resets status text, colour and tooltip;
            // read mode gets its own text, every other mode STATUS_IDLE.
            if (_statusTimer != null) _statusTimer.Stop();
            _statusText.Text = mode == "read" ? "阅读中 · 全部处理在本机完成，文件不上传" : STATUS_IDLE;
            _statusText.Foreground = Palette.BrushFgFaint;
            _statusText.ToolTip = null;
        }

        /// <summary>
        /// Creates the reader area and stores _scroll and _flowPanel, which the flow, pan and
        /// render methods dereference, so it must run before any of them.
        /// </summary>
        UIElement BuildReaderHost()
        {
            DockPanel dp = new DockPanel();
            dp.LastChildFill = true;
            Border view = new Border();
            view.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAFAFA"));
            _scroll = new ScrollViewer();
            _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // 连续视图：滚到哪儿就按当前可视区域渲染那里
            _scroll.ScrollChanged += delegate { RenderVisibleFlow(); };
            // 拖动画布直接平移内容：在 ScrollViewer 隧道阶段拦截左键（早于内部 ScrollContentPresenter 先动），
            // 无需滚动条也可拖，文件浏览器式的直接操作
            _scroll.PreviewMouseLeftButtonDown += OnPanStart;
            _scroll.PreviewMouseMove += OnPanMove;
            _scroll.PreviewMouseLeftButtonUp += OnPanEnd;
            // 连续视图：各页竖向堆叠，滚动浏览（不再单页切换）
            _flowPanel = new StackPanel();
            _flowPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAFAFA"));
            _scroll.Content = _flowPanel;
            view.Child = _scroll;
            dp.Children.Add(view);
            // Ctrl+滚轮缩放：在窗口预览阶段拦截
            PreviewMouseWheel += OnPreviewWheel;
            return dp;
        }

        /// <summary>
        /// Flat toolbar button, 30 high with the caller's width; onClick is attached straight to
        /// Click.
        /// </summary>
        Button TBtn(string text, RoutedEventHandler onClick, int width)
        {
            Button b = new Button();
            b.Content = text;
            b.FontSize = 13; b.FontFamily = Palette.FontMedium;
            b.Width = width; b.Height = 30; b.Margin = new Thickness(1, 0, 1, 0);
            b.Cursor = Cursors.Hand; b.BorderThickness = new Thickness(0);
            b.Background = System.Windows.Media.Brushes.Transparent; b.Foreground = Palette.BrushFgStrong;
            b.Template = FlatHoverTemplate(4, "#E2E8F0", "#1A1A1A"); // 悬停圆角浅灰底，文字加深
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Same as TBtn but sets the icon font, so glyph should be an icon-font character.
        /// </summary>
        Button IconBtn(string glyph, RoutedEventHandler onClick, int width)
        {
            Button b = TBtn(glyph, onClick, width);
            b.FontFamily = new FontFamily("Segoe MDL2 Assets"); b.FontSize = 15;
            return b;
        }

        /// <summary>
        /// Opens the menu at once by setting IsOpen, listing recent paths by file name with the
        /// full path as tooltip. In privacy mode the history is not loaded at all; an empty list
        /// gives one disabled placeholder item.
        /// </summary>
        void ShowRecent()
        {
            System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
            if (_privacy)
            {
                System.Windows.Controls.MenuItem pi = new System.Windows.Controls.MenuItem();
                pi.Header = "（隐私模式已开启，不显示历史）";
                pi.IsEnabled = false;
                menu.Items.Add(pi);
                menu.IsOpen = true;
                return;
            }
            List<string> recent = RecentDocs.Load();
            if (recent.Count == 0)
            {
                System.Windows.Controls.MenuItem it = new System.Windows.Controls.MenuItem();
                it.Header = "（暂无最近文档）";
                it.IsEnabled = false;
                menu.Items.Add(it);
            }
            else
            {
                for (int i = 0; i < recent.Count; i++)
                {
                    System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
                    mi.Header = Path.GetFileName(recent[i]);
                    mi.ToolTip = recent[i];
                    // A per-iteration copy, so each Click handler opens its own entry rather than
                    // sharing the loop variable.
                    string path = recent[i];
                    mi.Click += delegate { OpenFile(path); };
                    menu.Items.Add(mi);
                }
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Starts a drag-to-pan only with a document open, a press off the scroll bars and
        /// something to scroll. Capturing the mouse on _scroll keeps move and up events arriving
        /// when the pointer leaves it, and Handled keeps the ScrollViewer from also acting on the
        /// press.
        /// </summary>
        void OnPanStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_doc == null) return;
            // 点在滚动条上走滚动条拖动，不接管为画布平移
            if (IsInsideScrollBar(e.OriginalSource as System.Windows.DependencyObject)) return;
            if (_scroll.ScrollableWidth <= 0 && _scroll.ScrollableHeight <= 0) return; // 无法滚动则不接管
            _panning = true;
            // Reference point for the deltas computed in OnPanMove.
            _panLast = e.GetPosition(_scroll);
            _scroll.CaptureMouse();
            _scroll.Cursor = Cursors.Hand;
            e.Handled = true;
        }

        /// <summary>
        /// Walks up from the hit element, stopping at _scroll; Visuals step through
        /// VisualTreeHelper, FrameworkContentElements such as text runs through their logical
        /// Parent. Any ScrollBar ancestor returns true, so presses on the thumb, track or arrows
        /// all count.
        /// </summary>
        bool IsInsideScrollBar(System.Windows.DependencyObject src)
        {
            while (src != null && src != _scroll)
            {
                if (src is System.Windows.Controls.Primitives.ScrollBar)
                    return true;
                System.Windows.DependencyObject parent = src;
                if (src is System.Windows.Media.Visual)
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(src);
                else if (src is System.Windows.FrameworkContentElement)
                    parent = ((System.Windows.FrameworkContentElement)src).Parent;
                src = parent;
            }
            return false;
        }

        /// <summary>
        /// Content follows the pointer: the offset moves opposite to the pointer delta, e.g.
        /// dragging from y 100 to 130 with vertical offset 200 asks for offset 170, revealing
        /// content above.
        /// </summary>
        void OnPanMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_panning) return;
            System.Windows.Point cur = e.GetPosition(_scroll);
            _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset - (cur.X - _panLast.X));
            _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - (cur.Y - _panLast.Y));
            _panLast = cur;
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag, releasing capture only if _scroll still holds it, and restores the arrow
        /// cursor.
        /// </summary>
        void OnPanEnd(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_panning) return;
            _panning = false;
            if (_scroll.IsMouseCaptured) _scroll.ReleaseMouseCapture();
            _scroll.Cursor = Cursors.Arrow;
            e.Handled = true;
        }

        /// <summary>
        /// Guard for the core, which dereferences _doc throughout.
        /// </summary>
        void RebuildFlow()
        {
            if (_doc == null) return;
            RebuildFlowCore();
        }

        void RebuildFlowCore()
        {
            // 首次打开（或 _pageW 未建 / 列表长度不符）先把每页尺寸算出来
            if (_pageW == null || _pageW.Length != _doc.PageCount)
            {
                // Page sizes are cached across rebuilds and fetched again only when the array is
                // missing or the page count differs; they are unrotated sizes, and rotation is
                // applied per rebuild below.
                _pageW = new double[_doc.PageCount]; _pageH = new double[_doc.PageCount];
                for (int i = 0; i < _doc.PageCount; i++) _doc.GetPageSize(i, out _pageW[i], out _pageH[i]);
            }
            // 连续视图：每页一张堆叠到 StackPanel（按当前缩放/旋转确定尺寸）
            _flowPanel.Children.Clear();
            // A fresh Image array replaces the old one; results for Images from the old array are
            // dropped by the generation check.
            _flowImages = new System.Windows.Controls.Image[_doc.PageCount];
            for (int i = 0; i < _doc.PageCount; i++)
            {
                // Values 1 and 3 of _rotate swap page width and height.
                bool rot90 = (_rotate == 1 || _rotate == 3);
                double w = rot90 ? _pageH[i] : _pageW[i];
                double h = rot90 ? _pageW[i] : _pageH[i];
                // Points are converted to device pixels as pt / 72 * 96 * zoom * dpi, clamped
                // to at least 1. The Image size in DIPs is then pixels / dpi. For example, a 612
                // pt width with zoom 1 and dpi 1.5 gives 1224 px and 816 DIP.
                int pw = System.Math.Max(1, (int)(w / 72.0 * 96.0 * _zoom * _dpi));
                int ph = System.Math.Max(1, (int)(h / 72.0 * 96.0 * _zoom * _dpi));
                System.Windows.Controls.Image im = new System.Windows.Controls.Image();
                im.Width = System.Math.Max(1, pw / _dpi);
                im.Height = System.Math.Max(1, ph / _dpi);
                // Fill stretches whatever bitmap arrives into the precomputed box, so layout and
                // scroll positions stay put when pages render.
                im.Stretch = System.Windows.Media.Stretch.Fill;
                im.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                System.Windows.Controls.Border b = new System.Windows.Controls.Border();
                b.Child = im;
                b.Background = System.Windows.Media.Brushes.White;
                // First page has 8 above it, later pages 6, each 6 below, so page i's image starts
                // at 8 plus the sum of (height + 12) over earlier pages; PageOffset and
                // RenderVisibleFlow depend on these numbers.
                b.Margin = new System.Windows.Thickness(0, (i == 0 ? 8 : 6), 0, 6);
                b.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                _flowImages[i] = im;
                _flowPanel.Children.Add(b);
            }
            // 连续视图：按当前可视区逐页渲染（一次性清空已渲染记录 + 代际自增，使所有旧页失效）
            _flowRenderFrom = -1; _flowRenderTo = -1;
            _flowRendered.Clear(); _renderedBytes = 0;
            // Done under _rqLock because the render thread reads the generation and the queue
            // under the same lock.
            lock (_rqLock) { _renderGen++; _rqPages.Clear(); }
            // A rebuild during a drag ends the pan, since the content being moved has been
            // replaced.
            if (_panning)
            {
                _panning = false;
                if (_scroll.IsMouseCaptured) _scroll.ReleaseMouseCapture();
                _scroll.Cursor = System.Windows.Input.Cursors.Arrow;
            }
            // Interim footer without a page number; RenderVisibleFlow at the end rewrites it with
            // one.
            if (_pageInfo != null) _pageInfo.Text = "/ " + _doc.PageCount + " 页 · " + System.Math.Round(_zoom * 100) + "%";
            int n = _flowVisiblePage; // 保留当前可视页，使 FitWidth（依赖 _lastPageWidthPt）生效
            if (_pageW != null && n >= 0 && n < _pageW.Length)
            {
                bool rot90b = (_rotate == 1 || _rotate == 3);
                _lastPageWidthPt = rot90b ? _pageH[n] : _pageW[n];
            }
            Title = Path.GetFileNameWithoutExtension(_doc.Path) + " - 元圭PDF助手";
            // 刷新布局保证视口尺寸、可视高度正确
            _scroll.UpdateLayout();
            // Scrolls to the top of page _pageIndex and makes it the visible page; the horizontal
            // offset centres the stack, e.g. extent 1200 with viewport 800 gives 200.
            _scroll.ScrollToVerticalOffset(PageOffset(_pageIndex));
            _flowVisiblePage = _pageIndex; // 回到当前页起点
            _scroll.ScrollToHorizontalOffset(System.Math.Max(0, (_scroll.ExtentWidth - _scroll.ViewportWidth) / 2));
            // Queues the new layout's visible pages directly instead of waiting on a ScrollChanged
            // event.
            RenderVisibleFlow();
        }

        // 各页竖向位置（每页占位高度：位图高 + 上下边距），供滚动定位与渲染
        double PageOffset(int index)
        {
            // Same layout as RebuildFlowCore, e.g. image heights 800 and 900 put page 0 at 8, page
            // 1 at 820 and page 2 at 1732; indexes past the end give the offset after the last
            // page.
            double y = 8;
            for (int i = 0; i < index && i < _flowImages.Length; i++) y += _flowImages[i].Height + 12;
            return y;
        }

        // 连续视图：根据可视区域算出首/末页并渲染（含前后各 1 页缓冲）
        void RenderVisibleFlow()
        {
            if (_doc == null || _flowImages == null) return;
            double top = _scroll.VerticalOffset, vh = _scroll.ViewportHeight;
            double y = 8;
            int first = 0, last = _flowImages.Length - 1;
            bool gotFirst = false, gotLast = false;
            // first is the first slot whose bottom passes the viewport top, last the first whose
            // bottom reaches the viewport bottom. E.g. heights 800, top 1000, viewport 600: slot 0
            // spans 8 to 820, slot 1 820 to 1632, so first = last = 1.
            for (int i = 0; i < _flowImages.Length; i++)
            {
                double h = _flowImages[i].Height + 12;
                if (!gotFirst && y + h > top) { first = i; gotFirst = true; }
                if (y + h >= top + vh) { last = i; gotLast = true; break; }
                y += h;
            }
            // When the viewport reaches past the final slot, last is the final page; first stays 0
            // when the offset lies beyond every slot.
            if (!gotLast) last = _flowImages.Length - 1;
            // _flowVisiblePage is the eviction anchor in OnFlowPageRendered and picks the page
            // width RebuildFlowCore keeps for fitting.
            _flowVisiblePage = first;
            // 缩放按钮组右侧显示当前页码（只更新当前页）
            if (_pageBox != null) _pageBox.Text = (first + 1).ToString();
            // 底部「当前页/总页数 · 缩放」实时跟随滚动更新
            if (_pageInfo != null) _pageInfo.Text = (first + 1) + " / " + _doc.PageCount + " 页 · " + System.Math.Round(_zoom * 100) + "%";
            // One extra page each side, clamped to the document, e.g. visible pages 4 to 5 of 10
            // queue 3 to 6.
            int f = System.Math.Max(0, first - 1), l = System.Math.Min(_flowImages.Length - 1, last + 1);
            bool queued = false;
            for (int i = f; i <= l; i++)
            {
                // 只要 Source 未到位（待渲染/已回收）就排队渲染；过时任务由 RenderWorker 按代际丢弃
                if (_flowImages[i].Source == null) { EnqueueFlowRender(i); queued = true; }
            }
            _flowRenderFrom = f; _flowRenderTo = l;
            if (queued) EvictFarPages(first); // 排队时回收远处页，保证内存封顶
        }

        // 流视图渲染回调（在 UI 线程）：记录已渲染页并累计字节，适时回收远离可视区的页
        void OnFlowPageRendered(int index, long bytes)
        {
            // A page that was queued again while rendering arrives twice; its bytes count once.
            if (_flowRendered.Add(index)) _renderedBytes += bytes;
            // Eviction is anchored on the current visible page, not the page just rendered, so a
            // page that arrives after the user scrolled far away is the first candidate for
            // removal.
            EvictFarPages(_flowVisiblePage);
        }

        // 超出缓存上限（页数或字节）时，回收离可视区最远的已渲染页（释放 Source 与预算）。
        // 被回收的页不再含在 _flowRendered：下一次视口计算（Source==null）触发渲染时会重新入队（按需重渲）。
        void EvictFarPages(int anchor)
        {
            if (_flowImages == null) return;
            while (_flowRendered.Count > CACHE_MAX_PAGES || _renderedBytes > CACHE_BUDGET_BYTES)
            {
                if (_flowRendered.Count == 0) break;
                // 仅剩当前可视页一页时不再回收（单页可能已超预算，回收/重渲只会原地循环）
                if (_flowRendered.Count == 1 && _flowRendered.Contains(anchor)) break;
                // Picks the rendered page farthest from anchor, the first one enumerated winning
                // ties, e.g. anchor 5 with pages 2, 5 and 9 evicts 9.
                int farthest = -1, farDist = -1;
                foreach (int p in _flowRendered)
                {
                    int d = Math.Abs(p - anchor);
                    if (d > farDist) { farDist = d; farthest = p; }
                }
                if (farthest < 0) break;
                System.Windows.Controls.Image im = _flowImages[farthest];
                if (im != null && im.Source != null)
                {
                    System.Windows.Media.Imaging.BitmapSource bs = im.Source as System.Windows.Media.Imaging.BitmapSource;
                    // Subtracts the same width × height × 4 figure added on render, so the running
                    // total stays matched.
                    if (bs != null) _renderedBytes -= (long)bs.PixelWidth * bs.PixelHeight * 4;
                    im.Source = null;
                }
                _flowRendered.Remove(farthest);
            }
        }

        /// <summary>
        /// The first call starts the single render thread; as a background thread it does not keep
        /// the process alive.
        /// </summary>
        void EnqueueFlowRender(int index)
        {
            if (_renderThread == null)
            {
                _renderThread = new System.Threading.Thread(RenderWorker);
                _renderThread.IsBackground = true;
                _renderThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                _renderThread.Start();
            }
            lock (_rqLock)
            {
                // A page already queued is not added twice. The zoom and rotation stored here
                // apply to every job the worker takes afterwards, including ones queued earlier.
                if (!_rqPages.Contains(index)) _rqPages.Add(index);
                _rqZoom = _zoom; _rqRotate = _rotate;
            }
            // Wakes the worker, which drains the whole queue before waiting again.
            _renderEvent.Set();
        }

        /// <summary>
        /// Takes pages from the front of the queue (first in, first out), reading page, generation,
        /// zoom and rotation under one lock, and renders outside it; exceptions and null results
        /// skip the page. Results are posted to the UI thread only if the generation is unchanged,
        /// and the callback checks again, because a rebuild can happen between posting and running.
        /// </summary>
        void RenderWorker()
        {
            while (true)
            {
                _renderEvent.WaitOne();
                // _renderStop is polled at every step, so a stop request ends the thread between
                // pages and around the slow render call.
                if (_renderStop) return;
                while (true)
                {
                    if (_renderStop) return;
                    int idx; double z; int rot;
                    System.Windows.Controls.Image img;
                    int gen;
                    lock (_rqLock)
                    {
                        if (_rqPages.Count == 0) break;
                        idx = _rqPages[0];
                        _rqPages.RemoveAt(0);
                        gen = _renderGen;
                        z = _rqZoom; rot = _rqRotate;
                        img = (_flowImages != null && idx >= 0 && idx < _flowImages.Length) ? _flowImages[idx] : null;
                    }
                    if (img == null) { continue; }
                    // A local copy of _doc, so this page is rendered from one document object even
                    // if _doc changes meanwhile.
                    PdfDoc doc = _doc;
                    if (doc == null) continue;
                    // Queued zoom times _dpi, the same product RebuildFlowCore uses to size the
                    // page box.
                    double scale = z * _dpi;
                    if (_renderStop) return;
                    RenderedBytes rb;
                    try { rb = doc.RenderPageBytes(idx, scale, rot); }
                    catch (Exception) { continue; }
                    if (_renderStop) return;
                    if (rb == null) continue;
                    // 节流：刚渲完检查代际，已被新操作取代则丢弃（不刷 UI）
                    System.Threading.Thread.Sleep(20);
                    if (_renderStop) return;
                    int cur;
                    lock (_rqLock) { cur = _renderGen; }
                    if (cur != gen) continue;
                    RenderedBytes captured = rb;
                    int capIdx = idx;
                    System.Windows.Controls.Image capImg = img;
                    this.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        int nowGen;
                        lock (_rqLock) { nowGen = _renderGen; }
                        if (nowGen != gen) return;
                        try
                        {
                            // Bgr32 with a stride of width × 4 means Pixels holds 4 bytes per
                            // pixel, row by row; at 96 dpi the bitmap's DIP size equals its pixel
                            // size before the Image stretches it.
                            System.Windows.Media.Imaging.WriteableBitmap wb = new System.Windows.Media.Imaging.WriteableBitmap(
                                captured.Width, captured.Height, 96.0, 96.0,
                                System.Windows.Media.PixelFormats.Bgr32, null);
                            wb.WritePixels(new System.Windows.Int32Rect(0, 0, captured.Width, captured.Height),
                                captured.Pixels, captured.Width * 4, 0);
                            capImg.Source = wb;
                            OnFlowPageRendered(capIdx, (long)captured.Width * captured.Height * 4);
                        }
                        catch (Exception) { }
                    }));
                }
            }
        }

        // 阅读模式下 Ctrl+滚轮缩放
        void OnPreviewWheel(object sender, MouseWheelEventArgs e)
        {
            // Zooms only in read mode with Ctrl as the sole modifier; each notch multiplies or
            // divides by 1.15, e.g. 1.0 becomes 1.15 or about 0.87. Handled stops the wheel from
            // also scrolling.
            if (_doc == null || _mode != "read") return;
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                SetZoom(_zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15));
                e.Handled = true;
            }
        }

        // 适合宽度：按视口宽度与当前页宽计算缩放
        void FitWidth()
        {
            if (_doc == null || _lastPageWidthPt <= 0) return;
            double vw = _scroll.ViewportWidth;
            // Viewport width is 0 before layout, so nothing happens until the scroller has been
            // measured.
            if (vw <= 0) return;
            // This inverts the pixel formula from RebuildFlowCore, so the page width in DIPs
            // equals the viewport width, with dpi cancelling out. For example, a 800 viewport with
            // a 612 pt page gives 800 * 72 / (96 * 612) ≈ 0.98.
            SetZoomExact(vw * 72.0 / (96.0 * _lastPageWidthPt));
        }

        void SetZoomExact(double z)
        {
            if (_doc == null) return;
            // Clamped to 25%–600%, e.g. 8.0 becomes 6.0 and 0.1 becomes 0.25; the rebuild is
            // handed to DelayedFlowRebuild.
            _zoom = Math.Max(0.25, Math.Min(6.0, z));
            DelayedFlowRebuild();
        }

        void GoEdge(bool end)
        {
            if (_doc == null) return;
            // RebuildFlowCore scrolls to _pageIndex, so setting it and rebuilding is what moves
            // the view to the first or last page.
            _pageIndex = end ? _doc.PageCount - 1 : 0;
            RebuildFlow();
        }

        // 开启隐私模式前若有历史记录则确认并清空
        void TogglePrivacy()
        {
            if (!_privacy)
            {
                // History counts as present when the recent list is non-empty or the position
                // store file exists.
                bool hasHistory = RecentDocs.Load().Count > 0 || File.Exists(Positions.StoreFileForCheck());
                if (hasHistory)
                {
                    // Cancelling leaves privacy off and clears nothing; confirming clears recent
                    // documents, positions and both last-file settings.
                    if (!ConfirmClearHistory()) return;
                    RecentDocs.Clear();
                    Positions.Clear();
                    Config.Set("lastFile", "");
                    Config.Set("lastFilePw", "");
                }
                _privacy = true;
            }
            else
            {
                _privacy = false;
            }
            // Persisted as "1" or "0" in both directions; turning privacy off restores no history.
            Config.Set("privacy", _privacy ? "1" : "0");
            ApplyPrivacyVisual();
        }

        bool ConfirmClearHistory()
        {
            ConfirmDialog dlg = new ConfirmDialog(this, "开启隐私模式",
                "开启后会立即清空全部浏览记录和阅读位置记忆，此操作不可恢复。", "确认开启");
            // Only an explicit true result confirms; false or null from closing the dialog count
            // as no.
            return dlg.ShowDialog() == true;
        }
    }
}
