/*
 * Fetches the site announcement list with the user's session token and shows one button per valid
 * row; clicking a button hides the list and fills a detail panel with the article's content
 * blocks. LoadListAsync builds the rows through BuildRow, and each row's click runs
 * OpenDetailAsync, which turns every block into a heading, paragraph, image or video element
 * through BuildBlock. Images download through one shared static HttpClient and replace a
 * placeholder when ready, while videos play in a MediaElement with their own buttons. The back
 * button swaps the panels again, and links open in the default browser only when they are absolute
 * http or https URIs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>
/// 站点公告 · 用户端。列表 → 点击进详情（图文都在站内阅读，图片 / 短视频直接内联；必要时再用默认浏览器看原图）。
/// 详情正文来自 blocks 数组（h/p/img/video）。
/// 联系方式只展示邮箱 + QQ。
/// </summary>
public partial class NewsWindow : HandyControl.Controls.Window
{
    private readonly UserContext _user;
    /// <summary>
    /// Shared by every instance for all image downloads; it ignores the system proxy, checks
    /// certificate revocation and allows each request 30 seconds.
    /// </summary>
    private static readonly HttpClient MediaHttp = new(new HttpClientHandler { UseProxy = false, Proxy = null, CheckCertificateRevocationList = true }) { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Opened articles in order: OpenDetailAsync appends (id, title) and BtnBack_Click removes the
    /// last entry.
    /// </summary>
    private readonly List<(int Id, string Title)> _history = new();

    public NewsWindow(UserContext user)
    {
        InitializeComponent();
        _user = user;
        // Loading waits for the Loaded event so the named controls from InitializeComponent exist;
        // the refresh button reruns the same method.
        Loaded += async (_, _) => await LoadListAsync();
    }

    private async Task LoadListAsync()
    {
        TxtNewsHint.Text = "加载中…";
        NewsListHost.Children.Clear();
        try
        {
            using var doc = await OnlineApi.GetSiteNewsAsync(_user.SessionToken);
            // A null document gives a default JsonElement whose ValueKind is Undefined, so the
            // check below treats it like a missing or non-true "ok" flag, and the catch shows the
            // retry hint.
            var root = doc?.RootElement ?? default;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var okFlag) || okFlag.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException("数据返回异常");
            NewsListHost.Children.Clear();
            var n = 0;
            if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                foreach (var row in rows.EnumerateArray())
                {
                    // A missing or non-numeric id becomes 0; rows like that, or with an empty
                    // title, are skipped and not counted, so n counts only the buttons actually
                    // added.
                    var id = row.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : 0;
                    var title = Str(row, "title");
                    if (id <= 0 || title.Length == 0) continue;
                    var summary = Str(row, "summary");
                    var published = Str(row, "published_at");
                    NewsListHost.Children.Add(BuildRow(id, title, summary, published));
                    n++;
                }
            // n is 0 both when "rows" is missing or empty and when every row was skipped.
            TxtNewsHint.Text = n == 0 ? "暂无公告。使用问题可通过下方邮箱或 QQ 联系我们。" : $"共 {n} 篇 · 点击标题查看详细内容";
        }
        catch (Exception ex)
        {
            AppLog.Exception("site-news list", ex);
            TxtNewsHint.Text = "加载失败，请点右上角刷新重试。";
        }
    }

    /// <summary>
    /// Builds one clickable list entry: the title, plus a second line only when the row has a
    /// summary or a publish time.
    /// </summary>
    private UIElement BuildRow(int id, string title, string summary, string published)
    {
        var btn = new Button
        {
            Style = (Style)FindResource("TechBtnGhost"),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand,
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TechText"), TextWrapping = TextWrapping.Wrap });
        var sub = summary.Length > 0 ? summary : published;
        if (sub.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = (published.Length > 0 ? published[..^3] : "") + (summary.Length > 0 ? "　" + summary : ""),
                FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = (Brush)FindResource("TechSubText"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        btn.Content = panel;
        // id and title are captured per row, so each button opens its own article, and the title
        // appears before the detail request returns.
        btn.Click += async (_, _) => await OpenDetailAsync(id, title);
        return btn;
    }

    /// <summary>
    /// Switches to the detail panel at once with a loading line, then replaces it with the rendered
    /// blocks or with an error line.
    /// </summary>
    private async Task OpenDetailAsync(int id, string title)
    {
        TxtDetailTitle.Text = title;
        TxtDetailTime.Text = "";
        DetailHost.Children.Clear();
        DetailHost.Children.Add(new TextBlock { Text = "加载中…", FontSize = 12.5, Foreground = (Brush)FindResource("TechSubText") });
        ListPanel.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Visible;
        // The entry is added before the request, so it exists even if loading fails, matching the
        // removal in BtnBack_Click.
        _history.Add((id, title));

        try
        {
            using var doc = await OnlineApi.GetSiteNewsDetailAsync(_user.SessionToken, id);
            var root = doc?.RootElement ?? default;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var okFlag) || okFlag.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException("数据返回异常");

            // A missing or non-object "row" becomes a default element with ValueKind Undefined,
            // which the next line rejects.
            var row = root.TryGetProperty("row", out var rowEl) && rowEl.ValueKind == JsonValueKind.Object ? rowEl : default;
            if (row.ValueKind == JsonValueKind.Undefined) throw new InvalidDataException("文章不存在或未发布");
            TxtDetailTitle.Text = Str(row, "title");
            var published = Str(row, "published_at");
            // Times of three or more characters lose their last three; shorter ones stay whole, so
            // an empty time gives just " 北京时间".
            TxtDetailTime.Text = (published.Length >= 3 ? published[..^3] : published) + " 北京时间";

            DetailHost.Children.Clear();
            if (row.TryGetProperty("blocks", out var blocks) && blocks.ValueKind == JsonValueKind.Array)
            {
                foreach (var b in blocks.EnumerateArray())
                {
                    var el = BuildBlock(b);
                    // Blocks of unknown type, and img or video blocks without a url, come back
                    // null and are left out.
                    if (el is not null) DetailHost.Children.Add(el);
                }
            }
            // Covers both a missing "blocks" array and one where every block was skipped, so the
            // panel never stays blank.
            if (DetailHost.Children.Count == 0)
            {
                DetailHost.Children.Add(new TextBlock { Text = "（正文为空）", FontSize = 12.5, Foreground = (Brush)FindResource("TechSubText") });
            }
            // Resets the scroll so a newly opened article starts at the top, not where the
            // previous one was left.
            DetailScroll.ScrollToHome();
        }
        catch (Exception ex)
        {
            AppLog.Exception("site-news detail", ex);
            DetailHost.Children.Clear();
            DetailHost.Children.Add(new TextBlock { Text = "加载失败：" + ex.Message, FontSize = 12.5, Foreground = (Brush)FindResource("TechSubText"), TextWrapping = TextWrapping.Wrap });
        }
    }

    /// <summary>
    /// Chooses the element by the block's "t" string; a missing or unknown "t" reads as "" or
    /// another value, matches no case and returns null.
    /// </summary>
    private UIElement BuildBlock(JsonElement b)
    {
        var t = Str(b, "t");
        switch (t)
        {
            case "h":
                return new TextBlock
                {
                    Text = Str(b, "text"),
                    FontSize = 16.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("TechText"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 4),
                };
            case "p":
                return new TextBlock
                {
                    Text = Str(b, "text"),
                    FontSize = 13.5,
                    LineHeight = 24,
                    Foreground = (Brush)FindResource("TechText"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 4),
                };
            case "img":
            {
                var url = Str(b, "url");
                if (url.Length == 0) return null;
                var host = new Border
                {
                    Background = (Brush)FindResource("TechSurfaceMuted"),
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(0, 8, 0, 8),
                    Padding = new Thickness(6),
                    Cursor = Cursors.Hand,
                    ToolTip = "点击在浏览器查看原图",
                };
                var placeholder = new TextBlock
                {
                    Text = "图片加载中…",
                    FontSize = 11.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = (Brush)FindResource("TechSubText"),
                    Padding = new Thickness(0, 24, 0, 24),
                };
                host.Child = placeholder;
                // The download is not awaited: the border is returned at once with its placeholder
                // and filled in later, and LoadImageAsync catches its own exceptions.
                _ = LoadImageAsync(host, placeholder, url);
                // Clicking opens the original URL whether the inline download succeeded or not.
                host.MouseLeftButtonUp += (_, _) => OpenInBrowser(url);
                return host;
            }
            case "video":
            {
                var url = Str(b, "url");
                if (url.Length == 0) return null;
                return BuildVideoBlock(url);
            }
        }
        return null;
    }

    /// <summary>视频块：MediaElement 内联播放，附播放 / 暂停 / 停止与浏览器打开按钮。</summary>
    private UIElement BuildVideoBlock(string url)
    {
        var holder = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        // With Manual loading nothing plays until the Play button calls Play(); Close on unload
        // releases the media when the element leaves the tree, for example when DetailHost is
        // cleared.
        var media = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            ScrubbingEnabled = true,
            MaxHeight = 420,
        };
        var host = new Border
        {
            Child = media,
            Background = System.Windows.Media.Brushes.Black,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
        };
        var hint = new TextBlock
        {
            Text = "",
            FontSize = 11.5,
            Foreground = (Brush)FindResource("TechSubText"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The handler goes through the Dispatcher before touching hint, and the message keeps the
        // URL visible for manual opening.
        media.MediaFailed += (_, e) => Dispatcher.BeginInvoke(() =>
            hint.Text = $"视频播放失败（{e.ErrorException.Message}），可在浏览器打开：{url}");

        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        void AddBtn(string label, System.Windows.RoutedEventHandler h)
        {
            var b = new Button
            {
                Content = label,
                Style = (Style)FindResource("TechBtnGhost"),
                Width = 74,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
            };
            b.Click += h;
            btns.Children.Add(b);
        }
        // Play first clears any earlier failure text.
        AddBtn("播放", (_, _) => { hint.Text = ""; media.Play(); });
        AddBtn("暂停", (_, _) => media.Pause());
        // Stop followed by a rewind to zero makes the next Play start from the beginning.
        AddBtn("停止", (_, _) => { media.Stop(); media.Position = TimeSpan.Zero; });
        var open = new Button { Content = "浏览器打开", Style = (Style)FindResource("TechBtnGhost"), Width = 96, Height = 30 };
        open.Click += (_, _) => OpenInBrowser(url);
        btns.Children.Add(open);

        holder.Children.Add(host);
        holder.Children.Add(btns);
        holder.Children.Add(hint);

        // Source is set after all handlers are attached; a relative or malformed url makes the Uri
        // constructor throw, which reaches OpenDetailAsync's catch and replaces the whole body
        // with the error text.
        media.Source = new Uri(url, UriKind.Absolute);
        return holder;
    }

    private async Task LoadImageAsync(Border host, TextBlock placeholder, string url)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the border and placeholder can be
            // changed after the await.
            var bytes = await MediaHttp.GetByteArrayAsync(url).ConfigureAwait(true);
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream is no longer
            // needed; Freeze then makes the bitmap immutable.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(bytes);
            bi.EndInit();
            bi.Freeze();
            placeholder.Text = "";
            host.Child = new System.Windows.Controls.Image
            {
                Source = bi,
                MaxWidth = 720,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
        }
        catch (Exception ex)
        {
            AppLog.Exception("site-news image", ex);
            // The placeholder is still the border's child on failure, so this text is what the
            // user sees; clicking still opens the browser.
            placeholder.Text = "图片加载失败，点击在浏览器查看。";
        }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // The list panel is not reloaded, so it shows the rows from the last LoadListAsync.
        _history.RemoveAt(_history.Count - 1);
        DetailPanel.Visibility = Visibility.Collapsed;
        ListPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The task is discarded; LoadListAsync catches and logs its own errors.
    /// </summary>
    private void BtnReload_Click(object sender, RoutedEventArgs e) => _ = LoadListAsync();

    private void BtnCopyContact_Click(object sender, RoutedEventArgs e)
    {
        // The bool returned by ClipboardWriter.Write picks the success or failure branch.
        var ok = ClipboardWriter.Write("邮箱：contact@mail.example\nQQ：10000000");
        if (ok)
        {
            BtnCopyContact.Content = "已复制 ✓";
            // After 1.6 seconds the label is restored; ContinueWith runs on a pool thread, so the
            // change goes through Dispatcher.BeginInvoke.
            _ = Task.Delay(1600).ContinueWith(_ => Dispatcher.BeginInvoke(() => BtnCopyContact.Content = "复制联系方式"));
            BottomToastWindow.Show(this, "联系方式已复制到剪贴板", 3);
        }
        else
        {
            AppLog.Exception("site-news copy", new InvalidOperationException("剪贴板被占用或不可写"));
            BtnCopyContact.Content = "复制失败";
            _ = Task.Delay(1600).ContinueWith(_ => Dispatcher.BeginInvoke(() => BtnCopyContact.Content = "复制联系方式"));
            BottomToastWindow.Show(this, "复制失败：请手动记下下方邮箱和 QQ", 5);
        }
    }

    private void OpenInBrowser(string url)
    {
        // Only absolute http or https URIs pass; a file URI or a relative path is logged and gets
        // a toast instead of a launch.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            AppLog.Exception("site-news open", new InvalidOperationException("不支持的链接：" + url));
            BottomToastWindow.Show(this, "该链接不是网页地址，无法在浏览器打开", 4);
            return;
        }
        try
        {
            // UseShellExecute lets the shell hand the URL to the default browser; AbsoluteUri
            // passes the parsed, normalized form.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Exception("site-news open", ex);
            BottomToastWindow.Show(this, "浏览器打开失败，请检查默认浏览器设置", 4);
        }
    }

    private static string Str(JsonElement e, string name)
    {
        // Returns "" for a non-object element, a missing property or a non-string value such as a
        // number, so callers can test Length instead of null.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return "";
        return p.GetString() ?? "";
    }
}
