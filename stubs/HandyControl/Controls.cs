// Stand-in for the HandyControl WPF library (not served by NuGet here): only the parts the client uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls;

/// <summary>The themed window base; the client sets only standard Window properties.</summary>
public class Window : System.Windows.Window
{
}

/// <summary>A round progress indicator: an arc from Minimum to Value, with the percentage in its middle.</summary>
public class CircleProgressBar : System.Windows.Controls.Primitives.RangeBase
{
    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 4) return;
        var radius = size / 2 - 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var track = new Pen(Brushes.LightGray, 3);
        var bar = new Pen(Foreground ?? Brushes.DodgerBlue, 3);
        dc.DrawEllipse(null, track, center, radius, radius);
        var span = Maximum > Minimum ? (Value - Minimum) / (Maximum - Minimum) : 0;
        span = Math.Clamp(span, 0, 0.9999);
        if (span > 0)
        {
            var angle = span * 2 * Math.PI;
            var start = new Point(center.X, center.Y - radius);
            var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
            var figure = new PathFigure { StartPoint = start };
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, span > 0.5, SweepDirection.Clockwise, true));
            dc.DrawGeometry(null, bar, new PathGeometry(new[] { figure }));
        }
        var text = new FormattedText($"{span * 100:0}%", System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), Math.Max(8, size / 4), Foreground ?? Brushes.Black, 1.0);
        dc.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }
}

/// <summary>Attached placeholder text, shown while a TextBox or PasswordBox is empty.</summary>
public static class InfoElement
{
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
        "Placeholder", typeof(string), typeof(InfoElement), new PropertyMetadata(null, OnPlaceholderChanged));

    public static string? GetPlaceholder(DependencyObject element) => (string?)element.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(DependencyObject element, string? value) => element.SetValue(PlaceholderProperty, value);

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBox box)
        {
            box.TextChanged -= Refresh;
            box.TextChanged += Refresh;
        }
        else if (d is PasswordBox pwd)
        {
            pwd.PasswordChanged -= Refresh;
            pwd.PasswordChanged += Refresh;
        }
        else return;
        var control = (Control)d;
        control.Loaded -= Refresh;
        control.Loaded += Refresh;
        Update(control);
    }

    private static void Refresh(object sender, RoutedEventArgs e) => Update((Control)sender);

    // Paints the hint as the control's background while it holds no text.
    private static void Update(Control control)
    {
        var empty = control switch
        {
            TextBox t => string.IsNullOrEmpty(t.Text),
            PasswordBox p => string.IsNullOrEmpty(p.Password),
            _ => false
        };
        var hint = GetPlaceholder(control);
        if (!empty || string.IsNullOrEmpty(hint))
        {
            control.ClearValue(Control.BackgroundProperty);
            return;
        }
        var label = new TextBlock { Text = hint, Foreground = Brushes.Gray, Margin = new Thickness(4, 0, 0, 0), FontSize = control.FontSize };
        control.Background = new VisualBrush(label) { AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center, Stretch = Stretch.None };
    }
}
