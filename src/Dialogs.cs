using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvaLio.PdfHelper
{
    /// <summary>各弹窗共用的框：标题 + 正文区（Body）+ 右下按钮行，在主窗口上居中。</summary>
    public class DialogFrame : Window
    {
        /// <summary>
        /// Subclasses fill Body. The button row is added after it, so the buttons always sit below
        /// the content.
        /// </summary>
        protected readonly StackPanel Body = new StackPanel();
        readonly StackPanel _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };

        protected DialogFrame(Window owner, string title)
        {
            Owner = owner;
            Title = title;
            Width = 420;
            // Width is fixed and height follows the content, so long text wraps instead of
            // widening the window.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Palette.BrushWhite;
            FontFamily = Palette.FontMain;
            Foreground = Palette.BrushFgBody;
            UseLayoutRounding = true;
            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            root.Children.Add(new TextBlock
            {
                Text = title, FontFamily = Palette.FontMedium, FontSize = 16,
                Foreground = Palette.BrushFgStrong, Margin = new Thickness(0, 0, 0, 12)
            });
            root.Children.Add(Body);
            root.Children.Add(_buttons);
            Content = root;
        }

        /// <summary>正文加一段可换行的文字（\n 换行）。</summary>
        protected TextBlock AddText(string text, Brush fg)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = 14, Foreground = fg, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Body.Children.Add(t);
            return t;
        }

        /// <summary>按钮行加一个按钮：primary 为橙底白字（回车键），否则浅底；onClick 为 null 的按钮点了就关（Esc 键同）。</summary>
        protected Button AddButton(string text, bool primary, RoutedEventHandler onClick)
        {
            // IsDefault makes Enter click the primary button, and IsCancel makes Esc click the
            // button that has no handler. WPF closes a modal window when its cancel button is
            // clicked, so that button needs no handler.
            var b = new Button
            {
                Content = text, FontSize = 14, FontFamily = Palette.FontMedium,
                Foreground = primary ? Palette.BrushWhite : Palette.BrushFgBody,
                Background = primary ? Palette.BrushOrange : Palette.BrushBgMain,
                BorderThickness = new Thickness(0), MinWidth = 96, Height = 36,
                Padding = new Thickness(16, 0, 16, 0), Margin = new Thickness(10, 0, 0, 0),
                Template = MainWindow.FlatButtonTemplate(8), Cursor = Cursors.Hand,
                IsDefault = primary, IsCancel = onClick == null
            };
            if (onClick != null) b.Click += onClick;
            _buttons.Children.Add(b);
            return b;
        }
    }

    /// <summary>提示框：只有「知道了」。</summary>
    public class InfoDialog : DialogFrame
    {
        public InfoDialog(Window owner, string title, string message) : base(owner, title)
        {
            AddText(message, Palette.BrushFgBody);
            // This button is primary and has no handler, so it is both default and cancel, and
            // Enter and Esc both close the box.
            AddButton("知道了", true, null);
        }
    }

    /// <summary>确认框：ShowDialog() == true 表示用户点了 okText。</summary>
    public class ConfirmDialog : DialogFrame
    {
        public ConfirmDialog(Window owner, string title, string message, string okText) : base(owner, title)
        {
            AddText(message, Palette.BrushFgBody);
            AddButton("取消", false, null);
            // Setting DialogResult closes the modal window, and ShowDialog then returns true.
            AddButton(okText, true, delegate { DialogResult = true; });
        }
    }

    /// <summary>打开加密 PDF 时要密码；retry 为 true 表示上一次输错了。</summary>
    public class PasswordDialog : DialogFrame
    {
        readonly PasswordBox _box = new PasswordBox { FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };

        public string Password { get { return _box.Password; } }

        public PasswordDialog(Window owner, string path, bool retry) : base(owner, "需要密码")
        {
            AddText("「" + Path.GetFileName(path) + "」已加密，请输入打开密码。", Palette.BrushFgBody);
            if (retry) AddText("密码不对，请重新输入。", Palette.BrushError);
            MainWindow.StyleInput(_box);
            Body.Children.Add(_box);
            AddButton("取消", false, null);
            AddButton("打开", true, delegate { DialogResult = true; });
            // Focus is set on Loaded because the box cannot take keyboard focus before the window
            // is shown.
            Loaded += delegate { _box.Focus(); };
        }
    }

    /// <summary>
    /// 激活：未激活时显示试用状态、兑换码输入框和购买链接，授权服务接受兑换码后 ShowDialog() 为 true；
    /// 已激活时只显示授权信息。
    /// </summary>
    public class ActivationDialog : DialogFrame
    {
        public ActivationDialog(Window owner) : base(owner, License.Activated ? "授权信息" : "激活授权")
        {
            if (License.Activated)
            {
                AddText(License.StatusText(), Palette.BrushGreen);
                AddText(License.Info, Palette.BrushFgMuted);
                AddButton("关闭", true, null);
                // An activated licence shows only the info lines, and nothing below this point is
                // built.
                return;
            }
            AddText("您正在使用试用版 · " + License.StatusText(), Palette.BrushOrangeText);
            AddText("付款后兑换码会发到下单邮箱，粘贴到下面即可激活。", Palette.BrushFgMuted);
            var box = new TextBox { FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
            MainWindow.StyleInput(box);
            Body.Children.Add(box);
            // This one line serves for progress, refusal messages and the missing buy page notice.
            TextBlock result = AddText("", Palette.BrushError);
            result.Margin = new Thickness(0, 8, 0, 0);
            var buy = AddText("还没有兑换码？购买授权", Palette.BrushOrange);
            buy.Cursor = Cursors.Hand;
            buy.MouseLeftButtonUp += delegate
            {
                if (License.OpenBuyPage()) return;
                result.Foreground = Palette.BrushError;
                result.Text = License.NoBuyPage;
            };
            AddButton("取消", false, null);
            // The button is declared first so that the click handler can refer to the button it is
            // attached to.
            Button ok = null;
            ok = AddButton("激活", true, delegate
            {
                // The text is read here on the UI thread, because the worker thread must not touch
                // the controls.
                string code = box.Text;
                // Disabling the button keeps a second request from starting. It is enabled again
                // only on failure.
                ok.IsEnabled = false;
                result.Foreground = Palette.BrushFgMuted;
                result.Text = "正在核验兑换码…";
                // 联网核验放到后台线程，界面不卡；结果回到界面线程。
                new Thread(() =>
                {
                    string msg;
                    // Activate blocks for up to 15 seconds. The thread is a background thread, so
                    // it does not keep the process alive if the app closes meanwhile.
                    bool done = License.Activate(code, out msg);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (done)
                        {
                            // 工具页直接打开本弹窗，不会自己刷新状态栏的授权挂件。
                            (Owner as MainWindow)?.RefreshLicenseUi();
                            // The window may have closed while the request was out, and
                            // DialogResult can only be set while the window is still shown as a
                            // dialog.
                            if (IsVisible) DialogResult = true;
                            return;
                        }
                        ok.IsEnabled = true;
                        result.Foreground = Palette.BrushError;
                        result.Text = msg;
                    }));
                }) { IsBackground = true }.Start();
            });
            Loaded += delegate { box.Focus(); };
        }
    }

    /// <summary>每天首次启动的试用提示；WantActivate 为 true 表示用户要输入兑换码。</summary>
    public class TrialPromptDialog : DialogFrame
    {
        public bool WantActivate { get; private set; }

        public TrialPromptDialog(Window owner) : base(owner, "免费试用")
        {
            // The 3 in this text is not tied to the limit. The real limit is DailyFree in License,
            // so the two must change together.
            AddText("您正在使用试用版，每天可免费使用全部工具 3 次，" + License.StatusText() + "。", Palette.BrushFgBody);
            AddText("已购买授权？输入兑换码即可不限次数使用。", Palette.BrushFgMuted);
            AddButton("继续试用", false, null);
            // If the box is closed any other way, WantActivate stays false.
            AddButton("输入兑换码", true, delegate { WantActivate = true; DialogResult = true; });
        }
    }

    /// <summary>关于：版本、更新日志、开源组件声明。</summary>
    public class AboutDialog : DialogFrame
    {
        public AboutDialog(Window owner) : base(owner, "关于 元圭PDF助手")
        {
            AddText("版本 " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3), Palette.BrushFgStrong);
            AddText("更新日志：阅读 PDF，外加十二个工具——转图片、转长图、图片转PDF、压缩、Office转PDF、合并、拆分、提取页面、旋转、水印、加密、解密。", Palette.BrushFgMuted);
            AddText("开源组件声明", Palette.BrushFgStrong).Margin = new Thickness(0, 8, 0, 8);
            AddText("PDFium · Copyright 2014 The PDFium Authors · Apache License 2.0 / BSD 3-Clause License", Palette.BrushFgMuted);
            AddText("qpdf · Copyright Jay Berkenbilt · Apache License 2.0", Palette.BrushFgMuted);
            AddText("Apache License 2.0 全文：https://www.apache.org/licenses/LICENSE-2.0", Palette.BrushFgFaint);
            AddButton("关闭", true, null);
        }
    }
}
