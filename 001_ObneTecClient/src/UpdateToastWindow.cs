using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>
/// The update bubble at the bottom right: "立即更新" opens the update window, "以后再说" skips this
/// version so it is not offered again.
/// </summary>
public sealed class UpdateToastWindow : Window
{
    public UpdateToastWindow(UpdateManifest manifest, string local, bool beta)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 340;
        SizeToContent = SizeToContent.Height;
        Background = (Brush)Application.Current.FindResource("TechCard");
        BorderBrush = (Brush)Application.Current.FindResource("TechLine");
        BorderThickness = new Thickness(1);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = (beta ? "内测通道发现新版本 v" : "发现新版本 v") + manifest.Version,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("TechText"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"当前 v{local}" + (string.IsNullOrWhiteSpace(manifest.Notes) ? "" : "\n" + manifest.Notes),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 12),
            Foreground = (Brush)Application.Current.FindResource("TechSubText"),
        });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var later = new Button { Content = "以后再说", Margin = new Thickness(0, 0, 8, 0), Style = (Style)Application.Current.FindResource("TechBtnGhost") };
        var now = new Button { Content = "立即更新", Style = (Style)Application.Current.FindResource("TechBtnGrad") };
        later.Click += (_, _) =>
        {
            UpdatePref.Skip(manifest.Version, IncrementalUpdate.Fingerprint(manifest));
            Close();
        };
        now.Click += (_, _) =>
        {
            Close();
            var state = manifest.Files.Count == 0 ? UpdateWindowState.Legacy : UpdateWindowState.Ready;
            new UpdateWindow(manifest, local, state, Application.Current.MainWindow).ShowDialog();
        };
        buttons.Children.Add(later);
        buttons.Children.Add(now);
        panel.Children.Add(buttons);
        Content = panel;

        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };
    }
}
