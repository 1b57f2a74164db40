using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>首页资讯的站内阅读窗：标题、来源时间、正文；原文链接交给浏览器打开。</summary>
public sealed class NewsReaderWindow : Window
{
    public NewsReaderWindow(string title, string sourceTime, string url, string body)
    {
        Title = title;
        Width = 560;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "TechCard");

        var panel = new DockPanel { Margin = new Thickness(18) };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(Text(title, 16, "TechText", FontWeights.SemiBold));
        header.Children.Add(Text(sourceTime, 12, "TechSubText", FontWeights.Normal));
        panel.Children.Add(header);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var open = new Button { Content = "浏览器打开原文", Margin = new Thickness(0, 0, 8, 0), IsEnabled = IsWebLink(url) };
        var close = new Button { Content = "关闭" };
        open.SetResourceReference(StyleProperty, "TechBtnGrad");
        close.SetResourceReference(StyleProperty, "TechBtnGhost");
        open.Click += (_, _) => OpenInBrowser(url);
        close.Click += (_, _) => Close();
        buttons.Children.Add(open);
        buttons.Children.Add(close);
        panel.Children.Add(buttons);

        // Feed items carry no article text; the reader then points at the original page.
        var text = string.IsNullOrWhiteSpace(body) ? "此条资讯没有站内正文，请点下方按钮在浏览器中阅读原文。\n" + url : body;
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 12, 0, 0),
            Content = Text(text, 13.5, "TechText", FontWeights.Normal),
        });
        Content = panel;
    }

    private static TextBlock Text(string text, double size, string brush, FontWeight weight)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    private static bool IsWebLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private void OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(new Uri(url).AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Exception("news-reader open", ex);
            BottomToastWindow.Show(this, "浏览器打开失败，请检查默认浏览器设置", 4);
        }
    }
}
