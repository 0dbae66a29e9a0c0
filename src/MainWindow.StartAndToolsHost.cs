/*
 * Builds the window's start screen, the recent-documents popup and the tools area, and picks which
 * page a tool opens. BuildEmptyHost makes the empty state: a clickable card that opens a file,
 * plus rows that lead to the activation dialog or to buying. It also stores _trialLine, _buyLink
 * and _actRow in fields, which stay null until it runs. ShowRecentPopup creates one Popup the
 * first time and reuses it, filling it with BuildRecentPanel, which makes one RecentRow per path.
 * BuildToolsHost stores _toolsCards and _toolsPage; BuildFeaturePage picks a tool page by exact
 * title and falls back to BuildPlaceholderPage.
 */
using System; using System.Collections.Generic; using System.Diagnostics;
using System.IO; using System.Linq; using System.Reflection; using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives;
using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SolvaLio.PdfHelper {
    public partial class MainWindow : Window {
        /// <summary>
        /// Returns a new tree on each call, but each call reassigns _trialLine, _buyLink and
        /// _actRow. Those fields then point at the controls in the most recently built tree.
        /// </summary>
        UIElement BuildEmptyHost() {
            var host = new Grid { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAFAFA")) };
            var root = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The transparent background makes the whole 480×250 area take clicks, not just its
            // text. Without it, empty parts of the Grid would not react.
            var card = new Grid {
                Width = 480,
                Height = 250,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            // Passes null for both sender and event args, so OnOpenClick must not rely on either.
            card.MouseLeftButtonUp += delegate { OnOpenClick(null, null); };
            // Added first, so the dashed rounded frame draws behind the content added next in the
            // same Grid cell. Stroke alpha 90 of 255 gives about 35% opacity; fill alpha 7 gives
            // about 3%.
            card.Children.Add(new Rectangle {
                RadiusX = 16,
                RadiusY = 16,
                Stroke = new SolidColorBrush(Color.FromArgb(90, 0xF9, 0x73, 0x16)),
                StrokeThickness = 1.2,
                StrokeDashArray = new DoubleCollection(new double[] { 6, 4 }),
                Fill = new SolidColorBrush(Color.FromArgb(7, 0xF9, 0x73, 0x16))
            });
            var content = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            card.Children.Add(content);
            var pdfBadge = new Border {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(14),
                Background = Palette.BrushOrangeLight,
                BorderBrush = Palette.BrushOrangeBorder,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            pdfBadge.Child = new TextBlock {
                Text = "PDF",
                FontSize = 14,
                FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushOrangeText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(pdfBadge);
            content.Children.Add(new TextBlock {
                Text = "把 PDF 拖到这里阅读",
                FontSize = 16,
                FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushFgStrong,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0)
            });
            content.Children.Add(new TextBlock {
                Text = "或点击选择文件 · 也可以点左侧工具处理 PDF",
                FontFamily = Palette.FontMedium,
                FontSize = 14,
                Foreground = Palette.BrushFgMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            });
            root.Children.Add(card);
            var actRow = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 22, 0, 0),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                ToolTip = "查看试用状态 / 输入兑换码激活"
            };
            // Marking the event handled stops it from bubbling further. In card mode this keeps
            // the parent border's own handler from opening the dialog a second time.
            actRow.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                e.Handled = true; OpenActivationDialog(); };
            // The text is a fixed default here; the field lets other code update it later.
            _trialLine = new TextBlock {
                FontFamily = Palette.FontMedium,
                FontSize = 13,
                Foreground = Palette.BrushFgMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "您正在使用试用版 · 每天可免费试用 3 次"
            };
            actRow.Children.Add(_trialLine);
            _buyLink = new TextBlock {
                FontSize = 13,
                FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushOrange,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Text = "购买授权点这里",
                Cursor = Cursors.Hand
            };
            // Setting Handled keeps actRow's handler from also opening the dialog. A click on the
            // link therefore does only one thing: it opens the activation dialog when
            // License.Activated is true and calls GoBuy otherwise.
            _buyLink.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                e.Handled = true;
                if (License.Activated) OpenActivationDialog(); else GoBuy();
            };
            actRow.Children.Add(_buyLink);
            // In card mode, actRow keeps its own top margin of 22 inside the border, and
            // buyBrd adds another 22 above itself.
            if (TRIAL_AS_CARD) {
                // A CornerRadius of 999 is far larger than half the border's height, so the ends
                // render fully rounded.
                var buyBrd = new Border {
                    Background = Palette.BrushOrangeLight,
                    BorderBrush = Palette.BrushOrangeBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(16, 6, 16, 6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 22, 0, 0),
                    Child = actRow,
                    Cursor = Cursors.Hand,
                    ToolTip = "查看试用状态 / 购买授权"
                };
                // Catches clicks on the border's padding. Clicks inside actRow are already handled
                // there and never reach this handler.
                buyBrd.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                    e.Handled = true; OpenActivationDialog(); };
                root.Children.Add(buyBrd);
            } else {
                root.Children.Add(actRow);
            }
            var actions = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,  // 无独立 Background 时 hit-test 只认 glyph/文字描边
                ToolTip = "打开激活窗口，输入兑换码"
            };
            actions.Children.Add(new TextBlock {
                Text = "已有兑换码？",
                FontFamily = Palette.FontMedium,
                FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center
            });
            actions.Children.Add(new TextBlock {
                Text = "点此激活",
                FontSize = 13,
                FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushOrange,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            });
            actions.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                e.Handled = true; OpenActivationDialog(); };
            root.Children.Add(actions);
            // The field is set to the "already have a code" row (actions), not to the trial row
            // named actRow in this method.
            _actRow = actions;
            host.Children.Add(root);
            return host;
        }

        // 最近打开：在右侧轨按钮旁弹出面板
        void ShowRecentPopup() {
            // The popup is created lazily and only once. Later calls reuse it and just refresh its
            // target, offsets and content.
            if (_recentPopup == null) {
                _recentPopup = new Popup {
                    Placement = PlacementMode.Right,
                    AllowsTransparency = true,
                    StaysOpen = false,
                    PopupAnimation = PopupAnimation.Fade
                };
            }
            // Without the rail button there is nothing to anchor to, so the method returns without
            // opening. The popup object created above is kept.
            if (_railRecent == null) return;
            _recentPopup.PlacementTarget = _railRecent;
            // Overrides the Right placement set at creation. With Relative placement, the offsets
            // below are measured from the rail button's top-left corner.
            _recentPopup.Placement = PlacementMode.Relative;
            // The offset depends on the rail width: 24 when the rail is collapsed and 100 when it
            // is expanded, so the panel clears the button either way.
            _recentPopup.HorizontalOffset = _railCollapsed ? 24 : 100;
            _recentPopup.VerticalOffset = -6;
            // Rebuilding the child on every open makes the list reflect the recent documents at
            // the time of the click.
            _recentPopup.Child = BuildRecentPanel();
            // Because StaysOpen is false, the popup closes on its own when the user clicks outside
            // it.
            _recentPopup.IsOpen = true;
        }

        UIElement BuildRecentPanel() {
            // 白卡 + 圆角 10 + 浅描边 + 柔和阴影
            var panel = new Border {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(28, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6),
                Width = 300,
                Effect = new System.Windows.Media.Effects.DropShadowEffect {
                    BlurRadius = 16, ShadowDepth = 2, Direction = 270, Opacity = 0.1, Color = Colors.Black
                }
            };
            var body = new StackPanel();
            panel.Child = body;
            body.Children.Add(new TextBlock {
                Text = "最近打开",
                FontSize = 13,
                FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushFgMuted,
                Margin = new Thickness(8, 6, 8, 6)
            });
            // If the list is empty, the panel shows only the heading and a "nothing opened yet"
            // note, and the method returns early.
            var recents = RecentDocs.Load();
            if (recents.Count == 0) {
                body.Children.Add(new TextBlock {
                    Text = "还没有打开过文档",
                    FontFamily = Palette.FontMedium,
                    FontSize = 13,
                    Foreground = Palette.BrushFgFaint,
                    Margin = new Thickness(8, 4, 8, 8)
                });
                return panel;
            }
            // Shows at most 8 entries, taken in the order RecentDocs.Load returns them. With 12
            // stored paths, rows are added for the first 8 and the loop breaks on the ninth.
            int shown = 0;
            foreach (string recent in recents) {
                if (shown >= 8) break;
                shown++;
                body.Children.Add(RecentRow(recent));
            }
            return panel;
        }

        // 行内右侧日期（MM-dd）取自文件上次写入时间
        Button RecentRow(string path) {
            // Focusable is false, so clicking a row does not take keyboard focus. The ToolTip
            // shows the full path, since the row itself shows only the file name.
            var row = new Button {
                Template = FlatButtonTemplate(6),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Height = 32,
                Cursor = Cursors.Hand,
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ToolTip = path
            };
            // The fixed width lets the date dock right inside a known width. The file name then
            // fills what is left.
            var rdp = new DockPanel { LastChildFill = true, Width = 272, Margin = new Thickness(8, 0, 8, 0) };
            var rdt = new TextBlock {
                FontFamily = Palette.FontMedium,
                FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 2, 0)
            };
            // The date is the file's last-write time as two-digit month and day. If the file is
            // missing or can't be read, the exception is swallowed and the date stays blank, but
            // the row is still shown.
            try { rdt.Text = File.GetLastWriteTime(path).ToString("MM-dd"); } catch { }
            // The date is docked right and added before the name. With LastChildFill, the name
            // takes the remaining width and is trimmed with an ellipsis when long, while the date
            // stays fully visible.
            DockPanel.SetDock(rdt, Dock.Right);
            rdp.Children.Add(rdt);
            var nameTx = new TextBlock {
                Text = System.IO.Path.GetFileName(path),
                FontFamily = Palette.FontMedium,
                FontSize = 14,
                Foreground = Palette.BrushFgBody,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            rdp.Children.Add(nameTx);
            row.Content = rdp;
            // Hover is handled by swapping the background by hand, so the flat template only needs
            // to draw Background.
            row.MouseEnter += delegate { row.Background = Palette.BrushHoverSubtle; };
            row.MouseLeave += delegate { row.Background = Brushes.Transparent; };
            string target = path;
            // The popup is closed before OpenFile runs, so it does not stay on top of the document
            // being loaded.
            row.Click += delegate {
                if (_recentPopup != null) _recentPopup.IsOpen = false;
                OpenFile(target);
            };
            return row;
        }

        // 右侧工具页：右上角「返回阅读」+ 卡片区 + 内嵌页
        UIElement BuildToolsHost() {
            var host = new Grid();
            var scroll = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20, 12, 20, 12)
            };
            // The card list and the page share one Grid cell and would overlap. The page starts
            // collapsed, so only the cards show at first.
            var inner = new Grid();
            _toolsCards = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            inner.Children.Add(_toolsCards);
            _toolsPage = new ContentControl { Visibility = Visibility.Collapsed };
            inner.Children.Add(_toolsPage);
            scroll.Content = inner;
            host.Children.Add(scroll);
            var back = new Button {
                Content = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Children = {
                        new TextBlock {
                            // A glyph from the Segoe MDL2 Assets icon font, shown before the "back
                            // to reading" label.
                            Text = "\uE76B",
                            FontFamily = new FontFamily("Segoe MDL2 Assets"),
                            FontSize = 13,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock {
                            Text = "返回阅读",
                            FontFamily = Palette.FontMedium,
                            FontSize = 13,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(6, 0, 0, 0)
                        }
                    }
                },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Foreground = Palette.BrushFgFaint
            };
            // Returns to "read" mode when a document is loaded (_doc is not null) and to "empty"
            // mode otherwise. This avoids showing a reader with nothing in it.
            back.Click += delegate { ShowMode(_doc != null ? "read" : "empty"); };
            back.MouseEnter += delegate { back.Foreground = Palette.BrushOrange; };
            back.MouseLeave += delegate { back.Foreground = Palette.BrushFgFaint; };
            // The button is a later child of the host Grid than the ScrollViewer, so it draws on
            // top at the top-right corner. It stays in place while the tool content scrolls
            // beneath it.
            back.HorizontalAlignment = HorizontalAlignment.Right;
            back.VerticalAlignment = VerticalAlignment.Top;
            back.Margin = new Thickness(0, 10, 26, 0);
            host.Children.Add(back);
            return host;
        }

        // 内嵌工具页：按工具名分派到对应页面，其余用占位页
        UIElement BuildFeaturePage(string glyph, string title, string desc) {
            // Pages are chosen by exact title match. A title that differs by even one character,
            // or is not listed here, falls through to the placeholder page. Both image-export
            // titles share one builder; the last argument is false for separate images and true
            // for one long image.
            if (title == "PDF转图片") return BuildImageExportPage(glyph, title, desc, false);
            if (title == "PDF转长图") return BuildImageExportPage(glyph, title, desc, true);
            if (title == "图片转PDF") return BuildImagesToPdfPage(glyph, title, desc);
            if (title == "PDF合并") return BuildMergePdfPage(glyph, title, desc);
            if (title == "PDF拆分") return BuildSplitPdfPage(glyph, title, desc);
            if (title == "提取页面") return BuildExtractPage(glyph, title, desc);
            if (title == "PDF旋转") return BuildRotatePage(glyph, title, desc);
            if (title == "PDF压缩") return BuildCompressPage(glyph, title, desc);
            if (title == "添加水印") return BuildWatermarkPage(glyph, title, desc);
            if (title == "PDF加密") return BuildEncryptPage(glyph, title, desc);
            if (title == "PDF解密") return BuildDecryptPage(glyph, title, desc);
            if (title == "Office转PDF") return BuildOfficePage(glyph, title, desc);
            return BuildPlaceholderPage(glyph, title, desc);
        }

        // 尚未制作的工具占位页
        UIElement BuildPlaceholderPage(string glyph, string title, string desc) {
            // The card is fixed at 520 wide, centred and anchored to the top, so it sits near the
            // top of the scrolling tools area, not in its vertical middle.
            var panel = new Border {
                Width = 520,
                Background = Palette.BrushCard,
                BorderBrush = Palette.BrushBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(28, 24, 28, 24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 18, 0, 18)
            };
            var body = new StackPanel();
            panel.Child = body;
            body.Children.Add(new TextBlock {
                Text = title,
                FontSize = 16,
                FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushFgStrong
            });
            body.Children.Add(new TextBlock {
                Text = desc,
                FontFamily = Palette.FontMedium,
                FontSize = 13,
                Foreground = Palette.BrushFgMuted,
                Margin = new Thickness(0, 6, 0, 0)
            });
            // A one-pixel Border with a background serves as the divider line between the
            // description and the action row.
            body.Children.Add(new Border {
                Height = 1,
                Background = Palette.BrushBorder,
                Margin = new Thickness(0, 20, 0, 20)
            });
            var actRow = new StackPanel { Orientation = Orientation.Horizontal };
            body.Children.Add(actRow);
            Button openBtn = new Button {
                Content = "选择 PDF",
                FontSize = 14,
                FontFamily = Palette.FontMedium,
                Foreground = Palette.BrushWhite,
                Background = Palette.BrushOrange,
                BorderThickness = new Thickness(0),
                Width = 132,
                Height = 36,
                Template = FlatButtonTemplate(8),
                Cursor = Cursors.Hand
            };
            // Uses the same open path as the empty-screen card, with null sender and args, so this
            // page offers only opening a file, not the tool itself.
            openBtn.Click += delegate { OnOpenClick(null, null); };
            actRow.Children.Add(openBtn);
            actRow.Children.Add(new TextBlock {
                Text = "或直接把文件拖进窗口",
                FontFamily = Palette.FontMedium,
                FontSize = 13,
                Foreground = Palette.BrushFgFaint,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            });
            return panel;
        }
    }
}
