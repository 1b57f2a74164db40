using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>
/// 问题反馈：左侧会话列表（含未读回复数），右侧会话消息与输入框。
/// 正文经 FeedbackHtml 在富文本与 HTML 之间转换；图片先上传，发送时带上返回的地址。
/// </summary>
public partial class FeedbackWindow : HandyControl.Controls.Window
{
    private readonly UserContext _user;
    private readonly List<string> _images = new();
    private int _sessionId;   // 0 = composing a new session
    private bool _busy;

    public FeedbackWindow(UserContext user)
    {
        InitializeComponent();
        _user = user;
        ShowNew();
        Loaded += async (_, _) => await LoadSessionsAsync();
    }

    private static bool IsOk(JsonDocument? doc, out JsonElement root)
    {
        root = doc?.RootElement ?? default;
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
    }

    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    private static int Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;

    private static string Error(JsonElement root, string fallback) => Str(root, "error") is { Length: > 0 } e ? e : fallback;

    private async Task LoadSessionsAsync(int select = 0)
    {
        try
        {
            using var doc = await OnlineApi.GetFeedbackSessionsAsync(_user.SessionToken);
            if (!IsOk(doc, out var root)) { TxtStatus.Text = Error(root, "反馈列表加载失败（网络异常）"); return; }
            SessionList.SelectionChanged -= SessionList_SelectionChanged;
            SessionList.Items.Clear();
            if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                foreach (var row in rows.EnumerateArray())
                {
                    var id = Int(row, "id");
                    if (id <= 0) continue;
                    var unread = Int(row, "unread");
                    var panel = new StackPanel { Margin = new Thickness(2, 4, 2, 4) };
                    panel.Children.Add(new TextBlock { Text = Str(row, "title"), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("TechText") });
                    panel.Children.Add(new TextBlock
                    {
                        Text = (Str(row, "status") == "resolved" ? "已解决" : "处理中") + (unread > 0 ? $" · {unread} 条新回复" : "") + "　" + Str(row, "updated_at"),
                        FontSize = 11, Foreground = (Brush)FindResource(unread > 0 ? "TechCyan" : "TechSubText"),
                    });
                    panel.Children.Add(new TextBlock { Text = FeedbackHtml.ToPlainText(Str(row, "last"), 40), FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("TechSubText") });
                    var item = new ListBoxItem { Content = panel, Tag = id };
                    SessionList.Items.Add(item);
                    if (id == select) SessionList.SelectedItem = item;
                }
            SessionList.SelectionChanged += SessionList_SelectionChanged;
            using var unreadDoc = await OnlineApi.GetFeedbackUnreadAsync(_user.SessionToken);
            var count = IsOk(unreadDoc, out var u) ? Int(u, "count") : 0;
            TxtUnread.Text = SessionList.Items.Count == 0 ? "还没有反馈记录" : count > 0 ? $"未读回复 {count} 条" : "没有未读回复";
        }
        catch (Exception ex)
        {
            AppLog.Exception("feedback sessions", ex);
            TxtStatus.Text = "反馈列表加载失败，请刷新重试";
        }
    }

    private void ShowNew()
    {
        _sessionId = 0;
        TxtThreadTitle.Text = "新建反馈";
        TxtTitle.Visibility = Visibility.Visible;
        BtnResolve.IsEnabled = BtnDelete.IsEnabled = false;
        BtnSend.IsEnabled = true;
        ThreadHost.Children.Clear();
        ThreadHost.Children.Add(new TextBlock { Text = "描述你遇到的问题或建议，可附截图；客服回复会显示在这里。", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TechSubText") });
    }

    private async Task OpenSessionAsync(int id)
    {
        try
        {
            using var doc = await OnlineApi.GetFeedbackSessionAsync(_user.SessionToken, id);
            if (!IsOk(doc, out var root) || !root.TryGetProperty("row", out var row) || row.ValueKind != JsonValueKind.Object)
            {
                TxtStatus.Text = Error(root, "会话加载失败（网络异常）");
                return;
            }
            _sessionId = id;
            var resolved = Str(row, "status") == "resolved";
            TxtThreadTitle.Text = Str(row, "title") + (resolved ? "（已解决）" : "");
            TxtTitle.Visibility = Visibility.Collapsed;
            BtnDelete.IsEnabled = true;
            BtnResolve.IsEnabled = BtnSend.IsEnabled = !resolved;
            ThreadHost.Children.Clear();
            if (row.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
                foreach (var m in messages.EnumerateArray()) ThreadHost.Children.Add(BuildMessage(m));
            ThreadScroll.ScrollToEnd();
            // Opening a session reads its replies, so the unread counts change.
            await LoadSessionsAsync(id);
        }
        catch (Exception ex)
        {
            AppLog.Exception("feedback session", ex);
            TxtStatus.Text = "会话加载失败，请重试";
        }
    }

    private UIElement BuildMessage(JsonElement m)
    {
        var mine = Str(m, "from") == "user";
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = (mine ? "我" : "客服") + "　" + Str(m, "created_at"), FontSize = 11, Foreground = (Brush)FindResource("TechSubText") });
        var body = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        body.Inlines.AddRange(FeedbackHtml.ToInlines(Str(m, "content"), 13, (Brush)FindResource("TechText")));
        panel.Children.Add(body);
        if (m.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Array)
            foreach (var url in images.EnumerateArray().Select(i => i.ValueKind == JsonValueKind.String ? i.GetString() : null))
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    panel.Children.Add(new Image { Source = new BitmapImage(uri), MaxWidth = 240, MaxHeight = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) });
        return new Border
        {
            Child = panel,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(mine ? 60 : 0, 0, mine ? 0 : 60, 10),
            CornerRadius = new CornerRadius(8),
            Background = (Brush)FindResource(mine ? "TechSurfaceMuted" : "TechBg"),
        };
    }

    private async void SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SessionList.SelectedItem is ListBoxItem { Tag: int id } && id != _sessionId) await OpenSessionAsync(id);
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        SessionList.SelectedItem = null;
        ShowNew();
    }

    private async void BtnReload_Click(object sender, RoutedEventArgs e) => await LoadSessionsAsync(_sessionId);

    private async void BtnImage_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dlg = new OpenFileDialog { Title = "选择图片", Filter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.gif" };
        if (dlg.ShowDialog(this) != true) return;
        _busy = true;
        TxtStatus.Text = "图片上传中…";
        try
        {
            using var doc = await OnlineApi.UploadFeedbackImageAsync(_user.SessionToken, dlg.FileName);
            if (IsOk(doc, out var root) && Str(root, "url") is { Length: > 0 } url)
            {
                _images.Add(url);
                TxtStatus.Text = $"已附加 {_images.Count} 张图片，随下一条消息发送";
            }
            else TxtStatus.Text = "图片上传失败：" + Error(root, "网络异常");
        }
        catch (Exception ex)
        {
            AppLog.Exception("feedback upload", ex);
            TxtStatus.Text = "图片读取或上传失败，请重试";
        }
        finally { _busy = false; }
    }

    private async void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var html = FeedbackHtml.FromFlowDocument(Editor.Document);
        if (FeedbackHtml.ToPlainText(html).Length == 0 && _images.Count == 0) { TxtStatus.Text = "请先填写内容"; return; }
        var title = TxtTitle.Text.Trim();
        if (_sessionId == 0 && title.Length == 0) { TxtStatus.Text = "新建反馈请填写标题"; return; }
        _busy = true;
        BtnSend.IsEnabled = false;
        TxtStatus.Text = "发送中…";
        try
        {
            var images = _images.Count > 0 ? _images.ToArray() : null;
            using var doc = _sessionId == 0
                ? await OnlineApi.SubmitFeedbackAsync(_user.SessionToken, title, html, images)
                : await OnlineApi.AppendFeedbackAsync(_user.SessionToken, _sessionId, html, images);
            if (!IsOk(doc, out var root)) { TxtStatus.Text = "发送失败：" + Error(root, "网络异常"); return; }
            var id = _sessionId == 0 ? Int(root, "id") : _sessionId;
            Editor.Document = new FlowDocument();
            TxtTitle.Clear();
            _images.Clear();
            TxtStatus.Text = "已发送";
            _sessionId = 0;
            if (id > 0) await OpenSessionAsync(id);
            else await LoadSessionsAsync();
        }
        catch (Exception ex)
        {
            AppLog.Exception("feedback send", ex);
            TxtStatus.Text = "发送失败：网络异常，请重试";
        }
        finally
        {
            _busy = false;
            BtnSend.IsEnabled = BtnResolve.IsEnabled || _sessionId == 0;
        }
    }

    private async void BtnResolve_Click(object sender, RoutedEventArgs e)
    {
        if (_sessionId == 0) return;
        using var doc = await OnlineApi.ResolveFeedbackAsync(_user.SessionToken, _sessionId);
        if (!IsOk(doc, out var root)) { TxtStatus.Text = "操作失败：" + Error(root, "网络异常"); return; }
        var id = _sessionId;
        _sessionId = 0;
        await OpenSessionAsync(id);
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_sessionId == 0 || !ConfirmDialog.Show(this, "删除反馈", "确定删除这条反馈会话？删除后无法恢复。", "删除")) return;
        using var doc = await OnlineApi.DeleteFeedbackSessionAsync(_user.SessionToken, _sessionId);
        if (!IsOk(doc, out var root)) { TxtStatus.Text = "删除失败：" + Error(root, "网络异常"); return; }
        ShowNew();
        await LoadSessionsAsync();
    }
}
