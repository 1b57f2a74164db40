/*
 * Shows a self-drawn modal notice with a title, message, accent color by kind and optional
 * auto-close. ShowBlocking overloads either center it on a visible owner or, with no owner, on a
 * screen rectangle in pixels or on the work area. The constructor sets up the timer and a Loaded
 * handler, and manual positioning runs in Loaded only when the startup location is not
 * CenterOwner.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneTec.Client;

/// <summary>
/// 桌面自绘提示窗，需阻断型提示时用这个。
/// 调用方一律 <see cref="ShowBlocking(string,string,NoticeKind,int,string)"/>：模态阻断 + 居中 owner。
/// </summary>
public partial class NoticeWindow : Window
{
    /// <summary>屏幕坐标系矩形（像素，非 DIP）。传入后弹窗落在该矩形正中。</summary>
    private Rect? _anchor;

    public NoticeWindow(string title, string message, string okText, NoticeKind kind, int autoCloseSeconds)
    {
        InitializeComponent();
        TxtTitle.Text = title;
        TxtMessage.Text = message;
        // An empty okText falls back to the default label.
        BtnOk.Content = okText.Length > 0 ? okText : "我知道了";

        // Warning maps to purple, Error to danger, and Info or any other kind to cyan.
        var accent = (Brush)FindResource(kind switch
        {
            NoticeKind.Warning => "TechPurple",
            NoticeKind.Error => "TechDanger",
            _ => "TechCyan",
        });
        IconCircle.Fill = accent;
        IconCircle.Opacity = 0.14;
        IconGlyph.Foreground = accent;
        IconGlyph.Text = kind == NoticeKind.Info ? "i" : "!";

        // Zero or negative seconds mean no auto-close; the timer stops on its first tick and
        // closes the window only if it is still visible.
        if (autoCloseSeconds > 0)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(autoCloseSeconds) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (IsVisible) Close();
            };
            timer.Start();
        }

        // Loaded 时实际尺寸已确定，再按锚点居中并激活。
        Loaded += (_, _) =>
        {
            if (WindowStartupLocation != WindowStartupLocation.CenterOwner) CenterOnAnchor();
            Activate();
        };
    }

    public void UseAnchor(Rect screenRect) => _anchor = screenRect;

    private void CenterOnAnchor()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Fallback sizes apply if the layout has not yet produced actual sizes.
        var w = ActualWidth > 0 ? ActualWidth : MinWidth;
        var h = ActualHeight > 0 ? ActualHeight : 120;
        var work = SystemParameters.WorkArea;

        double dipLeft, dipTop;
        // The anchor is used only when it is at least 80×80 pixels; pixels become DIPs by dividing
        // by the DPI scale: at 1.5, Left 1920 and Width 960 give 1280 and 640, so a 400-wide
        // window gets Left 1280 + 120 = 1400.
        if (_anchor is Rect r && r.Width >= 80 && r.Height >= 80)
        {
            dipLeft = r.Left / dpi.DpiScaleX + (r.Width / dpi.DpiScaleX - w) / 2;
            dipTop = r.Top / dpi.DpiScaleY + (r.Height / dpi.DpiScaleY - h) / 2;
        }
        else
        {
            dipLeft = work.Left + (work.Width - w) / 2;
            dipTop = work.Top + (work.Height - h) / 2;
        }

        // 夹到可视区避免拉到超屏外
        var bounds = _anchor is Rect ? new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight) : work;
        // Clamping keeps the whole window inside the bounds: the virtual screen when an anchor was
        // given, otherwise the work area.
        Left = Math.Max(bounds.Left, Math.Min(dipLeft, bounds.Right - w));
        Top = Math.Max(bounds.Top, Math.Min(dipTop, bounds.Bottom - h));
    }

    /// <summary>
    /// Passes a null owner, so the window is centered on the work area because no anchor is set.
    /// </summary>
    public static void ShowBlocking(string title, string message, NoticeKind kind, int autoCloseSeconds = 0, string okText = "我知道了") => ShowBlocking(null, title, message, kind, autoCloseSeconds, okText);

    /// <summary>没有 owner 时以屏幕坐标系矩形作为居中基准。</summary>
    public static void ShowBlocking(string title, string message, NoticeKind kind, int autoCloseSeconds, Rect anchorScreen)
    {
        var win = new NoticeWindow(title, message, "我知道了", kind, autoCloseSeconds) { WindowStartupLocation = WindowStartupLocation.Manual };
        win.UseAnchor(anchorScreen);
        win.ShowDialog();
    }

    public static void ShowBlocking(Window? owner, string title, string message, NoticeKind kind, int autoCloseSeconds = 0, string okText = "我知道了")
    {
        var win = new NoticeWindow(title, message, okText, kind, autoCloseSeconds);
        // A hidden or null owner is ignored and positioning falls back to CenterOnAnchor.
        if (owner is not null && owner.IsVisible)
        {
            win.Owner = owner;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        win.ShowDialog();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e) => Close();
}
