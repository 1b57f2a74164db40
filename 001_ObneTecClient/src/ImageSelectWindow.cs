using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ObneTec.Client;

/// <summary>
/// Box selection on a large copy of the preview image. Boxes are returned normalised to 0..1 of the
/// image; with <c>multiBox</c> off a new box replaces the old one.
/// </summary>
public sealed class ImageSelectWindow : Window
{
    private readonly bool _multiBox;
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly Canvas _canvas = new() { Background = Brushes.Transparent, Cursor = Cursors.Cross };
    private readonly List<Rect> _boxes = new();
    private readonly TextBlock _hint = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
    private Point? _start;
    private Rectangle? _rubber;

    public ImageSelectWindow(string path, bool multiBox, string[] list)
    {
        _multiBox = multiBox;
        var at = Array.FindIndex(list, p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Title = System.IO.Path.GetFileName(path) + (list.Length > 1 && at >= 0 ? $"（{at + 1} / {list.Length}）" : "");
        Width = 960;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(24, 28, 34));
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        _image.Source = bitmap;

        var surface = new Grid { Margin = new Thickness(8) };
        surface.Children.Add(_image);
        surface.Children.Add(_canvas);
        _canvas.MouseLeftButtonDown += (_, e) =>
        {
            var p = e.GetPosition(_canvas);
            if (!ImageRect().Contains(p)) return;
            _start = p;
            _canvas.CaptureMouse();
        };
        _canvas.MouseMove += (_, e) =>
        {
            if (_start is null) return;
            _rubber ??= Mark();
            Place(_rubber, new Rect(_start.Value, Clamp(e.GetPosition(_canvas))));
        };
        _canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (_start is null) return;
            var rect = new Rect(_start.Value, Clamp(e.GetPosition(_canvas)));
            _start = null;
            _canvas.ReleaseMouseCapture();
            if (_rubber is not null) _canvas.Children.Remove(_rubber);
            _rubber = null;
            // A drag under 2 pixels is a click, not a box.
            if (rect.Width < 2 || rect.Height < 2) return;
            var image = ImageRect();
            if (!_multiBox) _boxes.Clear();
            _boxes.Add(new Rect((rect.X - image.X) / image.Width, (rect.Y - image.Y) / image.Height,
                rect.Width / image.Width, rect.Height / image.Height));
            Redraw();
        };
        _canvas.SizeChanged += (_, _) => Redraw();

        var undo = new Button { Content = "撤销上一框", MinWidth = 90, Margin = new Thickness(4) };
        var clear = new Button { Content = "清空全部框", MinWidth = 90, Margin = new Thickness(4) };
        var commit = new Button { Content = "提交框选", MinWidth = 90, Margin = new Thickness(4), IsDefault = true };
        var cancel = new Button { Content = "取消", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
        undo.Click += (_, _) => { if (_boxes.Count > 0) _boxes.RemoveAt(_boxes.Count - 1); Redraw(); };
        clear.Click += (_, _) => { _boxes.Clear(); Redraw(); };
        commit.Click += (_, _) => { Committed = true; Close(); };
        cancel.Click += (_, _) => Close();
        var bar = new DockPanel { Margin = new Thickness(8), LastChildFill = false };
        bar.Children.Add(_hint);
        foreach (var b in new[] { cancel, commit, clear, undo })
        {
            DockPanel.SetDock(b, Dock.Right);
            bar.Children.Add(b);
        }
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(surface);
        Content = root;
        Redraw();
    }

    /// <summary>True once the user pressed 提交框选.</summary>
    public bool Committed { get; private set; }

    /// <summary>The boxes in image coordinates from 0 to 1.</summary>
    public IReadOnlyList<Rect> NormalizedBoxes => _boxes;

    /// <summary>Where the uniformly fitted image sits on the canvas.</summary>
    private Rect ImageRect()
    {
        if (_image.Source is not BitmapSource source || _canvas.ActualWidth <= 0 || _canvas.ActualHeight <= 0) return Rect.Empty;
        var scale = Math.Min(_canvas.ActualWidth / source.PixelWidth, _canvas.ActualHeight / source.PixelHeight);
        var w = source.PixelWidth * scale;
        var h = source.PixelHeight * scale;
        return new Rect((_canvas.ActualWidth - w) / 2, (_canvas.ActualHeight - h) / 2, w, h);
    }

    private Point Clamp(Point p)
    {
        var r = ImageRect();
        return r.IsEmpty ? p : new Point(Math.Clamp(p.X, r.Left, r.Right), Math.Clamp(p.Y, r.Top, r.Bottom));
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        var image = ImageRect();
        if (!image.IsEmpty)
            foreach (var n in _boxes)
                Place(Mark(), new Rect(image.X + n.X * image.Width, image.Y + n.Y * image.Height, n.Width * image.Width, n.Height * image.Height));
        _hint.Text = _boxes.Count == 0
            ? (_multiBox ? "按住拖拽画框，可画多个；画完点「提交框选」" : "按住拖拽画出产品区域，重画即替换")
            : $"已画 {_boxes.Count} 个框";
    }

    private Rectangle Mark()
    {
        var mark = new Rectangle { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(40, 14, 165, 183)) };
        _canvas.Children.Add(mark);
        return mark;
    }

    private static void Place(Rectangle mark, Rect rect)
    {
        Canvas.SetLeft(mark, rect.X);
        Canvas.SetTop(mark, rect.Y);
        mark.Width = rect.Width;
        mark.Height = rect.Height;
    }
}
