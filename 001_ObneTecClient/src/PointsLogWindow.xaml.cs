/*
 * Shows a paged ledger of point changes for one session token. On load, and on each previous or
 * next click, it fetches one page from OnlineApi.PointsLogAsync. When the JSON reply has "ok" set
 * to true, it reads the page, total and month_used values and rebuilds the row list from the
 * "logs" array. The _loading flag stops page requests from overlapping, and the paging buttons
 * stay disabled while a request runs. An error reply or an exception shows its text in TxtEmpty
 * and a bottom toast instead of rebuilding the rows.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>
/// 积分统计窗口：近 30 天已用积分 + 分页流水（每页 10 条）。
/// </summary>
public partial class PointsLogWindow : Window
{
    /// <summary>
    /// Used only to turn the server's total record count into a page count.
    /// </summary>
    private const int PageSize = 10;
    private readonly string _sessionToken;
    /// <summary>
    /// Both start at 1, so before the first load the paging buttons read as one page.
    /// </summary>
    private int _page = 1;
    private int _totalPages = 1;
    private int _total;
    private bool _loading;

    public PointsLogWindow(string sessionToken)
    {
        InitializeComponent();
        _sessionToken = sessionToken;
        // The first page is fetched once the window has loaded, so the named controls already
        // exist.
        Loaded += async (_, _) => await LoadPageAsync(1);
    }

    private async Task LoadPageAsync(int page)
    {
        // A call made while a request is in flight is dropped, not queued.
        if (_loading) return;
        _loading = true;
        BtnPrev.IsEnabled = BtnNext.IsEnabled = false;
        TxtEmpty.Text = "";
        TxtEmpty.Visibility = Visibility.Collapsed;
        try
        {
            using var doc = await OnlineApi.PointsLogAsync(_sessionToken, page);
            // A null document yields a default JsonElement whose ValueKind is Undefined, so the
            // success test fails and the network-failure text is used.
            var root = doc?.RootElement ?? default;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
            {
                // The page number echoed by the server wins; the requested page is only the
                // fallback.
                _page = root.TryGetProperty("page", out var pageEl) && pageEl.ValueKind == JsonValueKind.Number ? pageEl.GetInt32() : page;
                _total = root.TryGetProperty("total", out var totalEl) && totalEl.ValueKind == JsonValueKind.Number ? totalEl.GetInt32() : 0;
                // Example: total 23 gives 23 / 10 = 2.3, which rounds up to 3 pages; total 0 gives
                // 0, which is clamped to 1, so both buttons end up disabled.
                _totalPages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
                int monthUsed = root.TryGetProperty("month_used", out var muEl) && muEl.ValueKind == JsonValueKind.Number ? muEl.GetInt32() : 0;
                // N0 with the invariant culture groups thousands with commas, so 12345 becomes
                // "12,345"; zero or a negative value shows the no-deduction text instead.
                TxtMonthUsed.Text = monthUsed > 0 ? "近 30 天已用 " + monthUsed.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " 积分" : "近 30 天暂无扣除";
                RenderPage(root);
            }
            else
            {
                // The server's text is used only when "error" is a JSON string; anything else is
                // treated as a network failure.
                string reason = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String
                    ? (er.GetString() ?? "加载失败")
                    : "加载失败（网络异常）";
                TxtEmpty.Text = reason;
                TxtEmpty.Visibility = Visibility.Visible;
                new BottomToastWindow("计费统计加载失败：" + reason, 4).Show();
            }
        }
        catch (Exception ex)
        {
            // _page and _totalPages keep their last successful values, so the finally block
            // re-enables the buttons for the previous page.
            AppLog.Exception("points_log load", ex);
            TxtEmpty.Text = "网络异常，请关闭后重试";
            TxtEmpty.Visibility = Visibility.Visible;
            new BottomToastWindow("计费统计加载失败：网络异常", 4).Show();
        }
        finally
        {
            // Runs on success and failure alike, so the buttons always come back according to the
            // current page state.
            _loading = false;
            BtnPrev.IsEnabled = _page > 1;
            BtnNext.IsEnabled = _page < _totalPages;
        }
    }

    /// <summary>
    /// Maps known reason codes to labels; an unknown code is shown as-is, and an empty one becomes
    /// a generic label.
    /// </summary>
    private static string ReasonLabel(string reason) => reason switch
    {
        "llm_image" => "作图",
        "llm_text" => "文本推理",
        "llm_multimodal" => "多模态推理",
        "product_analysis" => "产品分析",
        "recharge" => "积分充值",
        "reg_bonus" => "注册赠送",
        "checkin" => "每日签到",
        "checkin_milestone" => "连签奖励",
        "invite_reward" => "邀请奖励",
        "invite_gift" => "受邀奖励",
        "wheel_cost" => "转盘抽奖",
        "wheel_prize" => "转盘中奖",
        "wheel_penalty" => "转盘扣分",
        "admin_gift" => "后台调整",
        _ => reason.Length > 0 ? reason : "积分变动"
    };

    private void RenderPage(JsonElement root)
    {
        // Old rows are cleared first, so an empty or malformed reply never leaves the previous
        // page visible.
        ListHost.Children.Clear();
        // A missing or non-array "logs" shows the empty text but still updates the page label.
        if (!root.TryGetProperty("logs", out var logs) || logs.ValueKind != JsonValueKind.Array)
        {
            TxtEmpty.Text = "暂无积分记录";
            TxtEmpty.Visibility = Visibility.Visible;
            TxtPage.Text = $"第 {_page} / {_totalPages} 页";
            return;
        }

        var subBrush = (Brush)FindResource("TechSubText");
        var greenBrush = (Brush)FindResource("TechGreen");
        var rejectBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 138, 51));
        var textBrush = (Brush)FindResource("TechText");
        int idx = 0;
        foreach (var item in logs.EnumerateArray())
        {
            idx++;
            // Missing or mistyped numeric fields default to 0, and string fields default to "".
            int delta = item.TryGetProperty("delta", out var de) && de.ValueKind == JsonValueKind.Number ? de.GetInt32() : 0;
            int balance = item.TryGetProperty("balance", out var be) && be.ValueKind == JsonValueKind.Number ? be.GetInt32() : 0;
            string remark = item.TryGetProperty("remark", out var remk) && remk.ValueKind == JsonValueKind.String ? (remk.GetString() ?? "") : "";
            string reason = item.TryGetProperty("reason", out var reason_) && reason_.ValueKind == JsonValueKind.String ? (reason_.GetString() ?? "") : "";
            // A non-empty remark takes precedence over the label derived from the reason code.
            string title = remark.Length > 0 ? remark : ReasonLabel(reason);
            string date = item.TryGetProperty("created_at", out var de2) && de2.ValueKind == JsonValueKind.String ? (de2.GetString() ?? "") : "";

            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title_sp = new StackPanel();
            title_sp.Children.Add(new TextBlock { Text = title, FontSize = 12.5, Foreground = textBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            title_sp.Children.Add(new TextBlock { Text = date, FontSize = 11, Foreground = subBrush, Margin = new Thickness(0, 1, 0, 0) });
            Grid.SetColumn(title_sp, 0);
            row.Children.Add(title_sp);
            var amt_sp = new StackPanel();
            amt_sp.Children.Add(new TextBlock
            {
                Text = delta > 0 ? $"+{delta}" : delta.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = delta >= 0 ? greenBrush : rejectBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            });
            amt_sp.Children.Add(new TextBlock
            {
                Text = "余额 " + balance.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 11,
                Foreground = subBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(amt_sp, 1);
            row.Children.Add(amt_sp);
            ListHost.Children.Add(row);
        }
        // idx counts rendered rows, so an empty array also gets a message.
        if (idx == 0)
        {
            TxtEmpty.Text = "近 30 天暂无积分记录";
            TxtEmpty.Visibility = Visibility.Visible;
        }
        TxtPage.Text = $"第 {_page} / {_totalPages} 页";
    }

    /// <summary>
    /// The click re-checks loading and bounds, then starts the load without awaiting it.
    /// </summary>
    private void Prev_Click(object sender, RoutedEventArgs e) { if (!_loading && _page > 1) _ = LoadPageAsync(_page - 1); }
    private void Next_Click(object sender, RoutedEventArgs e) { if (!_loading && _page < _totalPages) _ = LoadPageAsync(_page + 1); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button is no longer down; that
        // case is ignored.
        if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch (InvalidOperationException) { } }
    }
}
