/*
 * Builds and drives the main window of a PDF helper. It uses a borderless WindowChrome frame and a
 * custom title bar, with a body made of a left rail and a content grid that stacks three hosts
 * (empty, reader, tools). A status bar at the bottom holds transient messages, an About button and
 * a rolling license widget. The constructor sets window properties, builds the UI, reads the DPI
 * scale and wires lifecycle events. The first ContentRendered opens a startup file or reopens the
 * last one, and Closed stops the timers, tells the background render thread to stop and closes the
 * document. The render request fields are shared with that thread under _rqLock, while the license
 * widget and status text are driven by DispatcherTimers on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace SolvaLio.PdfHelper
{
    /// <summary>主窗口</summary>
    public partial class MainWindow : Window
    {
        #region 状态

        /// <summary>
        /// _rootBorder becomes the window Content and wraps the whole three-row root grid; _rail is
        /// placed in the body's first (auto-width) column.
        /// </summary>
        private Border _rootBorder, _rail;
        private TextBlock _statusText;

        // 侧栏：授权激活框
        private TextBlock _trialLine;
        private TextBlock _buyLink;
        private UIElement _actRow;
        private Button _licBtn, _aboutBtn;              // 窗口左下角：试用状态 / 关于
        private TranslateTransform _licRollTransform;   // 顶部小挂件上下滚动文案
        private TextBlock _licQuota;
        /// <summary>
        /// Created lazily by RefreshLicenseUi with a 4-second interval whose tick calls
        /// RollLicenseText; it is stopped when activated, while the pointer hovers the widget, and
        /// on Closed.
        /// </summary>
        private DispatcherTimer _licTimer;
        /// <summary>
        /// Toggled only by RollLicenseText; OnLicenseClick reads it to choose between the buy page
        /// and the activation dialog, and UpdateLicenseTooltip reads it to pick the matching
        /// tooltip.
        /// </summary>
        private bool _licShowAd;                        // 当前显示广告行（否则显示次数行）
        /// <summary>
        /// The widget shows one 22-DIP line through a clip of this height; the ad line sits at Y =
        /// 22 on a 44-DIP canvas and is brought into view by translating the canvas to -22.
        /// </summary>
        private const double LIC_ROLL_H = 22;           // 挂件行高（px，DIP）
        private const double LIC_ROLL_W = 168;          // 挂件固定宽度（px，DIP）
        private const string AD_TEXT = "不限次数，29元买断点这里";
        private const string STATUS_IDLE = "就绪 · 全部处理在本机完成，文件不上传";
        /// <summary>
        /// A single shared timer: every SetStatus call restarts it, so only the most recent
        /// message's duration decides when the idle text returns.
        /// </summary>
        private DispatcherTimer _statusTimer;

        // 侧栏
        private const double RAIL_W = 96;
        private const double RAIL_W_COLLAPSED = 20;
        private bool _railCollapsed;
        private Button _railCollapseBtn;
        private ScrollViewer _railScroll;
        private Button _railNavBtn;

        /// <summary>
        /// Standard file-dialog filter format: the display text, a '|', then the same patterns
        /// separated by ';'.
        /// </summary>
        private const string OfficeFileFilter = "Office 文档 (*.doc;*.docx;*.docm;*.rtf;*.xls;*.xlsx;*.xlsm;*.csv;*.ppt;*.pptx;*.ppsm;*.potx)|*.doc;*.docx;*.docm;*.rtf;*.xls;*.xlsx;*.xlsm;*.csv;*.ppt;*.pptx;*.ppsm;*.potx";
        public static string PendingForward;

        // 内容区：三模式宿主
        private Grid _contentHost;
        private UIElement _emptyHost, _readerHost, _toolsHost;
        /// <summary>
        /// Starts as "empty"; the startup handler checks for "read" to learn whether a file was
        /// already opened from the launch arguments.
        /// </summary>
        private string _mode = "empty";
        private string _toolCategory;

        // PDF 状态
        private PdfDoc _doc;
        private int _pageIndex;
        private int _flowVisiblePage;
        private double _zoom = 1.0;
        private int _rotate;          // 0/90/180/270（只影响显示，不改原文件）
        private double _dpi = 1.0;
        private double _lastPageWidthPt;
        private bool _privacy;
        private Button _privacyBtn;

        // 连续滚动阅读
        private double[] _pageW;            // 每页宽（pt）
        private double[] _pageH;            // 每页高（pt）
        private StackPanel _flowPanel;
        private Image[] _flowImages;
        /// <summary>
        /// -1 for both ends means no page range of the continuous view has been rendered yet.
        /// </summary>
        private int _flowRenderFrom = -1, _flowRenderTo = -1;

        // 后台渲染：单线程按视口赶制（可见页优先，部分渲染 + 分块）
        private Thread _renderThread;
        /// <summary>
        /// Auto-reset, so each Set wakes the render thread for one pass; Closed sets it after
        /// raising _renderStop so a waiting thread wakes and can observe the stop.
        /// </summary>
        private AutoResetEvent _renderEvent = new AutoResetEvent(false);
        /// <summary>
        /// Guards _rqPages, _rqZoom, _rqRotate and _renderGen together; Closed bumps the
        /// generation, clears the queue and raises the stop flag inside one lock so these change as
        /// a unit.
        /// </summary>
        private readonly object _rqLock = new object();
        private List<int> _rqPages = new List<int>();
        private double _rqZoom;
        private int _rqRotate;
        private int _renderGen;
        /// <summary>
        /// Volatile because it is written on the UI thread and read by the render thread outside
        /// the lock.
        /// </summary>
        private volatile bool _renderStop;
        private DispatcherTimer _zoomTimer;
        private TextBlock _pageInfo;
        private TextBox _pageBox;
        private ScrollViewer _scroll;
        private readonly HashSet<int> _flowRendered = new HashSet<int>();
        private const int LOW_DPI = 150;                 // 铺满 A4 打印的最低 dpi，低于它打印会糊
        /// <summary>
        /// 160 * 1024 * 1024 = 167,772,160 bytes; the L suffix makes the product a long.
        /// </summary>
        private const long CACHE_BUDGET_BYTES = 160L * 1024 * 1024;  // 已渲染页低清+高清合计上限
        private const int CACHE_MAX_PAGES = 16;          // 超过此数按距可见区远近淘汰
        private long _renderedBytes;

        // 工具模式内容
        private StackPanel _titleTools;
        /// <summary>
        /// Maps a tile's label to its button, while the three rail dictionaries map each rail
        /// button to the border, text and bar used to style it.
        /// </summary>
        private readonly Dictionary<string, Button> _tileByLabel = new Dictionary<string, Button>();
        private readonly Dictionary<Button, Border> _railBorders = new Dictionary<Button, Border>();
        private readonly Dictionary<Button, TextBlock> _railTexts = new Dictionary<Button, TextBlock>();
        private readonly Dictionary<Button, Border> _railBars = new Dictionary<Button, Border>();
        private Button _railActive;
        private Popup _recentPopup;
        private Button _railRecent;
        private WrapPanel _toolsCards;
        private ContentControl _toolsPage;

        // 拖拽平移
        private Point _panLast;
        private bool _panning;

        // 密码重试计数
        private int _pwdTries;

        #endregion

        public MainWindow()
        {
            Title = "元圭PDF助手";
            Width = 1000;
            Height = 768;
            MinWidth = 860;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Palette.BrushBgMain;
            FontFamily = Palette.FontMain;
            Foreground = Palette.BrushFgBody;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // Dropping files onto any part of the window is routed to OnDrop.
            AllowDrop = true;
            Drop += OnDrop;
            try
            {
                // The icon is read from an embedded manifest resource; a missing resource returns
                // null and leaves the default icon, and a decode failure is swallowed by the empty
                // catch.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("元圭PDF助手.ico");
                if (s != null) Icon = BitmapFrame.Create(s);
            }
            catch { }

            // The top 40 DIP of the client area act as the drag caption, and 6-DIP edges stay
            // resizable. A zero glass frame with Aero caption buttons disabled means the custom
            // minimize/maximize/close buttons in the title bar are the only ones.
            WindowChrome chrome = new WindowChrome();
            chrome.CaptionHeight = 40;
            chrome.ResizeBorderThickness = new Thickness(6);
            chrome.GlassFrameThickness = new Thickness(0);
            chrome.CornerRadius = new CornerRadius(0);
            chrome.UseAeroCaptionButtons = false;
            WindowChrome.SetWindowChrome(this, chrome);

            BuildUi();
            // Runs after BuildUi; if the DPI query throws, the scale falls back to 1.0 (96 DPI).
            try { _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { _dpi = 1; }
            // DPI/分辨率变化：不立即赶制（系统常连发多次），防抖后按视口重渲
            var hooks = new WindowHooks { owner = this }; DpiChanged += hooks.OnDpiChanged;

            Loaded += OnLoaded;
            // Captured by the closure so the ContentRendered body runs at most once even if the
            // event fires again.
            bool startupOpened = false;
            ContentRendered += delegate
            {
                if (startupOpened) return;
                startupOpened = true;
                // Launch arguments take priority. Only when no file switched the view to "read"
                // does the last file get reopened, and only if reopenLast is on (default true),
                // the path exists and it looks like a PDF. A saved non-empty password is passed
                // along.
                OpenStartupFile();
                if (_mode == "read") return;   // 已由启动参数路径打开
                if (!Config.Get("reopenLast", true)) return;
                string last = Config.Get("lastFile", "");
                if (last.Length > 0 && File.Exists(last) && IsPdfPath(last))
                {
                    string pw = Config.Get("lastFilePw", "");
                    if (pw.Length > 0) OpenFile(last, pw);
                    else OpenFile(last);
                }
            };

            // 记住窗口位置（WPF 尺寸为 DIP，直接存取即可，切显示器不变形）
            Deactivated += delegate { SavePosition(); };
            // FixMaximizeOverflow runs on every state change; SourceInitialized is the first point
            // where the native window handle exists, which EnableRoundCorners relies on.
            StateChanged += delegate { FixMaximizeOverflow(); };
            SourceInitialized += delegate { EnableRoundCorners(); };
            Closed += delegate
            {
                try { if (_zoomTimer != null) _zoomTimer.Stop(); } catch { }
                try { if (_licTimer != null) _licTimer.Stop(); } catch { }
                try { if (_statusTimer != null) _statusTimer.Stop(); } catch { }
                SavePosition();
                // Bumping the generation, clearing pending pages and raising stop happen together
                // under the lock. The event is set after the lock is released so the woken thread
                // can acquire it, and the document is closed only after that.
                lock (_rqLock) { _renderGen++; _rqPages.Clear(); _renderStop = true; }
                _renderEvent.Set();
                try { if (_doc != null) _doc.Close(); } catch { }
                _doc = null;
            };
        }


        /// <summary>
        /// PreserveSig = true makes failures come back as an HRESULT int instead of an exception.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        #region 布局
        private void BuildUi()
        {
            _rootBorder = new Border();
            _rootBorder.Background = Palette.BrushBgMain;

            // Rows: a fixed 46-DIP title bar, the star-sized body, and an auto-height status bar.
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });          // 标题栏
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            // 状态栏
            _rootBorder.Child = root;
            Content = _rootBorder;

            // 标题栏
            root.Children.Add(BuildTitleBar());
            // Children[0] is the title bar because it is the first child added to root.
            Grid.SetRow(root.Children[0], 0);

            // 主体：左侧 rail + 内容区
            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _rail = BuildRail();
            Grid.SetColumn(_rail, 0);
            body.Children.Add(_rail);

            // All three hosts occupy the same grid cell on top of each other; ShowMode("empty") at
            // the end of BuildUi is called after they exist.
            _contentHost = new Grid { };
            _emptyHost = BuildEmptyHost();
            _readerHost = BuildReaderHost();
            _toolsHost = BuildToolsHost();
            _contentHost.Children.Add(_emptyHost);
            _contentHost.Children.Add(_readerHost);
            _contentHost.Children.Add(_toolsHost);
            Grid.SetColumn(_contentHost, 1);
            body.Children.Add(_contentHost);

            root.Children.Add(body);
            Grid.SetRow(body, 1);

            // 状态栏（底部分割线 + 左侧文案 + 右侧「激活」按钮）
            Border status = new Border();
            status.Background = Palette.BrushBgMain;
            status.BorderBrush = Palette.BrushBorder;
            status.BorderThickness = new Thickness(0, 1, 0, 0);

            DockPanel statusDock = new DockPanel();
            // Right-docked children are added first and _statusText last, so the status text fills
            // whatever width remains.
            statusDock.LastChildFill = true;

            // 右侧「激活」按钮（试用免费 + 付费买断）
            Button actBtn = new Button();
            actBtn.FontFamily = Palette.FontMedium;
            actBtn.FontSize = 13;
            actBtn.Height = 24;
            actBtn.Padding = new Thickness(8, 0, 8, 0);
            actBtn.Margin = new Thickness(0, 3, 8, 3);
            actBtn.BorderThickness = new Thickness(0);
            actBtn.Background = Brushes.Transparent;
            actBtn.Cursor = Cursors.Hand;
            actBtn.Template = FlatButtonTemplate(4);
            actBtn.Foreground = Palette.BrushOrange;
            actBtn.ToolTip = "查看试用状态 / 输入兑换码激活";
            actBtn.Click += delegate { OnLicenseClick(); };
            // Hovering the button pauses the 4-second roll so the line under the pointer does not
            // change; leaving resumes it.
            actBtn.MouseEnter += delegate { PauseLicenseRoll(true); };
            actBtn.MouseLeave += delegate { PauseLicenseRoll(false); };
            actBtn.Content = BuildLicenseWidget();
            // As the first right-docked child, the activation button takes the far right edge; the
            // separator and About button, docked right afterwards, stack inward to its left.
            DockPanel.SetDock(actBtn, Dock.Right);
            statusDock.Children.Add(actBtn);
            _licBtn = actBtn;

            // 激活按钮右侧分隔线 + 「关于」按钮（版本 / 更新日志 / 开源组件声明）
            Border aboutSep = new Border();
            aboutSep.Width = 1;
            aboutSep.Height = 14;
            aboutSep.Margin = new Thickness(6, 0, 8, 8);
            aboutSep.Background = Palette.BrushBorder;
            aboutSep.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(aboutSep, Dock.Right);
            statusDock.Children.Add(aboutSep);

            Button aboutBtn = new Button();
            TextBlock aboutLbl = new TextBlock();
            aboutLbl.Text = "关于";
            aboutLbl.FontFamily = Palette.FontMedium;
            aboutLbl.FontSize = 13;
            // Uses the same 22-DIP height as the license widget lines so both status-bar buttons
            // align.
            aboutLbl.Height = LIC_ROLL_H;
            aboutLbl.Foreground = Palette.BrushFgFaint;
            aboutBtn.Content = aboutLbl;
            aboutBtn.Height = 24;
            aboutBtn.Padding = new Thickness(6, 0, 6, 0);
            aboutBtn.Margin = new Thickness(0, 3, 0, 3);
            aboutBtn.BorderThickness = new Thickness(0);
            aboutBtn.Background = Brushes.Transparent;
            aboutBtn.Cursor = Cursors.Hand;
            aboutBtn.Template = FlatButtonTemplate(4);
            aboutBtn.Foreground = Palette.BrushFgFaint;
            aboutBtn.ToolTip = "版本信息 · 更新日志 · 开源组件声明";
            aboutBtn.Click += delegate { OpenAbout(); };
            DockPanel.SetDock(aboutBtn, Dock.Right);
            statusDock.Children.Add(aboutBtn);
            _aboutBtn = aboutBtn;


            _statusText = new TextBlock();
            _statusText.Text = STATUS_IDLE;
            _statusText.FontFamily = Palette.FontMedium;
            _statusText.FontSize = 13;
            _statusText.Foreground = Palette.BrushFgFaint;
            _statusText.Margin = new Thickness(12, 4, 0, 4);
            statusDock.Children.Add(_statusText);

            status.Child = statusDock;
            root.Children.Add(status);
            Grid.SetRow(status, 2);

            // RefreshLicenseUi needs the widget created at 257, so it must run after the status
            // bar is built.
            ShowMode("empty");
            RefreshLicenseUi();

            // 每日首次启动 · 免费试用提示
            Loaded += delegate { ShowDailyTrialPromptIfNeeded(); };
        }

        /// <summary>打开授权激活弹窗；激活成功后刷新 UI。</summary>
        private void OpenActivationDialog()
        {
            // The dialog is modal. The license UI is refreshed whatever the result, and only a
            // true result shows the 8-second success message and closes the recent-files popup.
            ActivationDialog dlg = new ActivationDialog(this);
            bool? ok = dlg.ShowDialog();
            RefreshLicenseUi();
            if (ok == true)
            {
                SetStatus("激活成功 · 已解锁全部功能，感谢支持", 8000);
                if (_recentPopup != null) _recentPopup.IsOpen = false;
            }
        }

        /// <summary>打开「关于」弹窗（版本 / 更新日志 / 开源组件声明）。</summary>
        private void OpenAbout()
        {
            AboutDialog dlg = new AboutDialog(this);
            dlg.ShowDialog();
        }

        /// <summary>激活按钮点击：未激活且正显示广告行 → 打开购买页；否则 → 激活弹窗。</summary>
        private void OnLicenseClick()
        {
            // Example: in trial while the ad line is showing, a click opens the buy page; in trial
            // on the quota line, or once activated, it opens the activation dialog.
            if (!License.Activated && _licShowAd)
            {
                GoBuy();
                return;
            }
            OpenActivationDialog();
        }

        /// <summary>打开购买页；付款后兑换码邮件发到下单邮箱。</summary>
        private void GoBuy()
        {
            // If the buy page cannot be opened, License.NoBuyPage is shown for 9 seconds instead
            // of the success message.
            if (!License.OpenBuyPage()) { SetStatus(License.NoBuyPage, 9000); return; }
            SetStatus("已在浏览器打开购买页面 · 付款后兑换码发到下单邮箱", 9000);
        }

        /// <summary>左下角状态文案：显示指定毫秒后复位「就绪」；提示为完整文案。</summary>
        private void SetStatus(string text, int ms)
        {
            SetStatus(text, ms, null);
        }

        private void SetStatus(string text, int ms, Brush color)
        {
            if (_statusText == null) return;
            _statusText.Text = text;
            // A null color falls back to the faint body color. The tooltip repeats the full text
            // so a message clipped by the status bar width can still be read.
            _statusText.Foreground = color == null ? Palette.BrushFgFaint : color;
            _statusText.ToolTip = text;
            if (_statusTimer == null)
            {
                _statusTimer = new DispatcherTimer();
                _statusTimer.Tick += delegate
                {
                    _statusTimer.Stop();
                    _statusText.Text = STATUS_IDLE;
                    _statusText.Foreground = Palette.BrushFgFaint;
                    _statusText.ToolTip = null;
                };
            }
            // Stopping before changing Interval and restarting resets the countdown. Example:
            // SetStatus(a, 9000) followed one second later by SetStatus(b, 2000) returns to idle 2
            // seconds after b, not 8.
            _statusTimer.Stop();
            _statusTimer.Interval = TimeSpan.FromMilliseconds(ms);
            _statusTimer.Start();
        }

        /// <summary>每日首次启动：免费试用提示。</summary>
        private void ShowDailyTrialPromptIfNeeded()
        {
            if (License.Activated) return;
            // Uses the local date as yyyy-MM-dd. The date is saved before the dialog opens, so
            // closing the dialog still counts as today's prompt, and activated users never see it.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (Config.Get("lastTrialPromptDate", "") == today) return;
            Config.Set("lastTrialPromptDate", today);
            TrialPromptDialog dlg = new TrialPromptDialog(this);
            dlg.ShowDialog();
            if (dlg.WantActivate) OpenActivationDialog();
            RefreshLicenseUi();
        }

        /// <summary>刷新激活框 UI（试用：橙色字 + 每天限制 3 次 + 购买链接；已激活：查看授权信息，试用行隐藏）。
        /// 已激活时还原「次数 ↔ 广告」小挂件并停止上下滚动。</summary>
        internal void RefreshLicenseUi()
        {
            // The button turns green when activated and orange in trial; the other license
            // elements are null-checked separately below.
            if (_licBtn != null)
            {
                _licBtn.Foreground = License.Activated ? Palette.BrushGreen : Palette.BrushOrange;
                if (License.Activated)
                {
                    // 已激活：停止滚动 + 显示授权状态
                    if (_licTimer != null) _licTimer.Stop();
                    if (_licRollTransform != null)
                    {
                        // Passing null removes the running animation; without that, the animated Y
                        // value would override the local Y = 0 set next.
                        _licRollTransform.BeginAnimation(TranslateTransform.YProperty, null);
                        _licRollTransform.Y = 0;
                        _licShowAd = false;
                    }
                    // When activated, the quota line shows License.StatusText in green and stays
                    // in place because the roll is stopped.
                    if (_licQuota != null) { _licQuota.Text = License.StatusText(); _licQuota.Foreground = Palette.BrushGreen; }
                }
                else if (_licRollTransform != null)
                {
                    // 未激活：启动 4 秒上下滚动（首帧立即显示次数行）
                    _licQuota.Text = License.StatusText();
                    _licQuota.Foreground = Palette.BrushOrange;
                    _licRollTransform.BeginAnimation(TranslateTransform.YProperty, null);
                    _licRollTransform.Y = 0;
                    _licShowAd = false;
                    if (_licTimer == null)
                    {
                        _licTimer = new DispatcherTimer();
                        _licTimer.Interval = TimeSpan.FromSeconds(4);
                        _licTimer.Tick += delegate { RollLicenseText(); };
                    }
                    if (!_licTimer.IsEnabled) _licTimer.Start();
                }
            }
            // The daily trial count in this line is a literal 3 concatenated into the text.
            if (_trialLine != null) _trialLine.Text = License.Activated ? "已激活 · 全部功能不限次数"
                : "您正在使用试用版 · 每天可免费试用 " + 3 + " 次";
            if (_buyLink != null)
            {
                _buyLink.Text = License.Activated ? "查看授权信息" : "购买授权点这里";
                _buyLink.ToolTip = License.Activated ? "查看授权信息" : "打开官网购买页面（浏览器）";
            }
            if (_actRow != null) _actRow.Visibility = License.Activated ? Visibility.Collapsed : Visibility.Visible;
            UpdateLicenseTooltip();
        }

        /// <summary>悬停挂件时暂停滚动（鼠标处不跳动）。</summary>
        private void PauseLicenseRoll(bool pause)
        {
            // Does nothing when activated, so leaving the button cannot restart a roll that
            // activation stopped.
            if (_licTimer == null || License.Activated) return;
            if (pause) _licTimer.Stop();
            else if (!_licTimer.IsEnabled) _licTimer.Start();
        }

        /// <summary>提示文案随状态切换（已激活不引导购买）。</summary>
        private void UpdateLicenseTooltip()
        {
            if (_licBtn == null) return;
            if (License.Activated) _licBtn.ToolTip = "查看授权信息";
            else _licBtn.ToolTip = _licShowAd ? "点击打开官网购买页面" : "查看试用状态 / 输入兑换码激活";
        }

        /// <summary>构造激活按钮挂件：剪裁容器（固定宽度，窄挂件不出框）+「今日剩余 X 次」/「不限次数，29元买断点这里」上下滚动。</summary>
        private UIElement BuildLicenseWidget()
        {
            // The clip grid is 168 x 22 DIP with ClipToBounds, so only one line of the 168 x 44
            // canvas is visible at a time.
            Grid clip = new Grid();
            clip.Width = LIC_ROLL_W;
            clip.Height = LIC_ROLL_H;
            clip.ClipToBounds = true;

            Canvas slider = new Canvas();
            slider.Width = LIC_ROLL_W;
            slider.Height = LIC_ROLL_H * 2;
            _licRollTransform = new TranslateTransform(0, 0);
            slider.RenderTransform = _licRollTransform;
            // This initial quota text is replaced by License.StatusText when RefreshLicenseUi runs
            // at the end of BuildUi.
            _licQuota = LicenseLine("今日剩余 " + License.RemainingToday() + " 次", true);
            Canvas.SetLeft(_licQuota, 0);
            Canvas.SetTop(_licQuota, 0);
            slider.Children.Add(_licQuota);
            TextBlock ad = LicenseLine(AD_TEXT, true);
            Canvas.SetLeft(ad, 0);
            Canvas.SetTop(ad, LIC_ROLL_H);
            slider.Children.Add(ad);
            clip.Children.Add(slider);
            return clip;
        }

        private TextBlock LicenseLine(string text, bool medium)
        {
            TextBlock t = new TextBlock();
            t.Text = text;
            t.FontSize = 13;
            // A fixed width and height matching the widget let centered text line up exactly with
            // the clip. Every line starts orange, and RefreshLicenseUi later recolors the quota
            // line.
            t.Width = LIC_ROLL_W;
            t.Height = LIC_ROLL_H;
            t.TextAlignment = TextAlignment.Center;
            if (medium) t.FontFamily = Palette.FontMedium;
            t.Foreground = Palette.BrushOrange;
            return t;
        }

        /// <summary>每 4 秒上下滚动：「今日剩余 X 次」 ↔ 「不限次数，29元买断点这里」。</summary>
        private void RollLicenseText()
        {
            if (License.Activated || _licRollTransform == null) return;
            _licShowAd = !_licShowAd;
            // GetValue returns the current animated value, so a tick arriving mid-animation
            // continues from where the canvas actually is instead of jumping.
            double from = (double)_licRollTransform.GetValue(TranslateTransform.YProperty);
            DoubleAnimation anim = new DoubleAnimation();
            anim.From = from;
            // Example: starting at Y = 0 with the quota showing, the flag becomes true and Y
            // animates from 0 to -22 over 320 ms, bringing the ad line into the clip.
            anim.To = _licShowAd ? -LIC_ROLL_H : 0;
            anim.Duration = new Duration(TimeSpan.FromMilliseconds(320));
            anim.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            _licRollTransform.BeginAnimation(TranslateTransform.YProperty, anim);
            UpdateLicenseTooltip();
        }


        private UIElement BuildTitleBar()
        {
            Border bar = new Border();
            bar.Background = Palette.BrushBgMain;
            bar.BorderBrush = Palette.BrushBorder;
            bar.BorderThickness = new Thickness(0, 0, 0, 1);

            DockPanel dock = new DockPanel();
            // LastChildFill is false so the tools panel, added last, keeps its natural width
            // instead of stretching across the bar.
            dock.LastChildFill = false;
            bar.Child = dock;

            // 橙点
            Border dot = new Border();
            dot.Width = 10; dot.Height = 10;
            dot.CornerRadius = new CornerRadius(5);
            dot.Background = Palette.BrushOrange;
            dot.Margin = new Thickness(14, 0, 8, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(dot, Dock.Left);
            dock.Children.Add(dot);

            // 右侧按钮（先 Dock 到右，关闭最靠右）
            StackPanel capBtns = new StackPanel();
            capBtns.Orientation = Orientation.Horizontal;
            // The title bar lies inside the 40-DIP chrome caption; without this flag, clicks on
            // these buttons would be taken as window drags.
            WindowChrome.SetIsHitTestVisibleInChrome(capBtns, true);
            DockPanel.SetDock(capBtns, Dock.Right);
            Button bMin = CaptionButton("─", delegate { WindowState = WindowState.Minimized; }, false);
            Button bMax = CaptionButton("□", delegate
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }, false);
            // Buttons are added left to right, so close ends up at the far right of the
            // right-docked panel.
            Button bClose = CaptionButton("✕", delegate { Close(); }, true);
            capBtns.Children.Add(bMin);
            capBtns.Children.Add(bMax);
            capBtns.Children.Add(bClose);
            dock.Children.Add(capBtns);


            // 标题文字
            TextBlock title = new TextBlock();
            title.Text = "元圭PDF助手";
            title.FontSize = 16;
            title.FontFamily = Palette.FontMedium;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Foreground = Palette.BrushFgStrong;
            // 可点击打开「关于」
            title.Cursor = Cursors.Hand;
            // A transparent background makes the whole text box hit-testable, not only the glyph
            // strokes.
            title.Background = Brushes.Transparent;
            title.ToolTip = "关于 元圭PDF助手 · 版本信息";
            title.MouseLeftButtonUp += delegate { OpenAbout(); };
            WindowChrome.SetIsHitTestVisibleInChrome(title, true);
            DockPanel.SetDock(title, Dock.Left);
            dock.Children.Add(title);

            // 工具栏（文字按钮，flat）
            StackPanel tools = new StackPanel();
            tools.Orientation = Orientation.Horizontal;
            tools.Margin = new Thickness(24, 0, 0, 0);
            tools.VerticalAlignment = VerticalAlignment.Center;
            WindowChrome.SetIsHitTestVisibleInChrome(tools, true);
            DockPanel.SetDock(tools, Dock.Left);
            // BuildTitleTools fills the panel, and _titleTools keeps a reference to it after the
            // title bar is built.
            BuildTitleTools(tools);
            _titleTools = tools;
            dock.Children.Add(tools);


            return bar;
        }
        #endregion
    }
}
