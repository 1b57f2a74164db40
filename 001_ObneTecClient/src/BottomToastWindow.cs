using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneTec.Client;

/// <summary>A short message at the bottom of the owner (or the screen) that closes by itself.</summary>
public sealed class BottomToastWindow : Window
{
    private readonly Window? _anchor;

    public BottomToastWindow(string message, double seconds) : this(null, message, seconds) { }

    private BottomToastWindow(Window? owner, string message, double seconds)
    {
        _anchor = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 31, 41, 55)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(18, 10, 18, 10),
            MaxWidth = 520,
            Child = new TextBlock { Text = message, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap },
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Close();
        };
        Loaded += (_, _) =>
        {
            Place();
            timer.Start();
        };
    }

    /// <summary>Shows the message over the bottom of <paramref name="owner"/>, or of the screen when it is null.</summary>
    public static void Show(Window? owner, string message, double seconds)
    {
        var dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.BeginInvoke(() => new BottomToastWindow(owner is { IsVisible: true } ? owner : null, message, seconds).Show());
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        var anchor = _anchor is { WindowState: not WindowState.Minimized }
            ? new Rect(_anchor.Left, _anchor.Top, _anchor.ActualWidth, _anchor.ActualHeight)
            : area;
        if (_anchor is { WindowState: WindowState.Maximized }) anchor = area;
        Left = anchor.Left + (anchor.Width - ActualWidth) / 2;
        Top = anchor.Bottom - ActualHeight - 48;
    }
}
