using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client;

/// <summary>Large image browser: one image at a time, previous/next by button or arrow key, Esc closes.</summary>
public sealed class ImageViewerWindow : Window
{
    private readonly IReadOnlyList<string>? _paths;
    private readonly IReadOnlyList<BitmapSource>? _images;
    private readonly IReadOnlyList<string>? _captions;
    private readonly Action<int>? _navigated;
    private readonly string _title;
    private readonly Image _image = new() { Stretch = Stretch.Uniform, Margin = new Thickness(8) };
    private readonly TextBlock _caption = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
    private int _index;

    /// <summary>Files on disk; <paramref name="navigated"/> hears the new index after each step, <paramref name="captions"/> replaces the file names.</summary>
    public ImageViewerWindow(IReadOnlyList<string> paths, int startIndex, string title, Action<int>? navigated, IReadOnlyList<string>? captions)
        : this(paths.Count, startIndex, title)
    {
        _paths = paths;
        _navigated = navigated;
        _captions = captions;
        Show(_index);
    }

    /// <summary>Images already in memory (the shop mover's large pictures).</summary>
    public ImageViewerWindow(List<BitmapSource> images, int startIndex, string title) : this(images.Count, startIndex, title)
    {
        _images = images;
        Show(_index);
    }

    private ImageViewerWindow(int count, int startIndex, string title)
    {
        _title = title;
        _index = Math.Clamp(startIndex, 0, Math.Max(0, count - 1));
        Title = title;
        Width = 960;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(24, 28, 34));
        var prev = new Button { Content = "上一张", MinWidth = 80, Margin = new Thickness(4) };
        var next = new Button { Content = "下一张", MinWidth = 80, Margin = new Thickness(4) };
        var close = new Button { Content = "关闭", MinWidth = 80, Margin = new Thickness(4) };
        prev.Click += (_, _) => Step(-1);
        next.Click += (_, _) => Step(1);
        close.Click += (_, _) => Close();
        prev.IsEnabled = next.IsEnabled = count > 1;
        _caption.Foreground = Brushes.White;
        var bar = new DockPanel { Margin = new Thickness(8), LastChildFill = false };
        bar.Children.Add(_caption);
        foreach (var b in new[] { close, next, prev })
        {
            DockPanel.SetDock(b, Dock.Right);
            bar.Children.Add(b);
        }
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(_image);
        Content = root;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Left) Step(-1);
            else if (e.Key == Key.Right) Step(1);
            else if (e.Key == Key.Escape) Close();
            else return;
            e.Handled = true;
        };
    }

    /// <summary>The file shown now; null for in-memory images.</summary>
    public string? CurrentPath => _paths is { Count: > 0 } ? _paths[_index] : null;

    private int Count => _paths?.Count ?? _images?.Count ?? 0;

    private void Step(int delta)
    {
        if (Count < 2) return;
        // Wraps around at both ends.
        Show((_index + delta + Count) % Count);
        _navigated?.Invoke(_index);
    }

    private void Show(int index)
    {
        if (Count == 0) return;
        _index = index;
        string name;
        if (_paths is not null)
        {
            var path = _paths[index];
            name = _captions is not null && index < _captions.Count ? _captions[index] : Path.GetFileName(path);
            try
            {
                // OnLoad reads the file fully, so the viewer never keeps it locked.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                bitmap.Freeze();
                _image.Source = bitmap;
            }
            catch (Exception ex)
            {
                _image.Source = null;
                name += "（读取失败：" + ex.Message + "）";
            }
        }
        else
        {
            _image.Source = _images![index];
            name = _title;
        }
        _caption.Text = Count > 1 ? $"{name}　（{index + 1} / {Count}）" : name;
    }
}
