/*
 * Lets a logged-in user pick a recharge tier from a card list and pay by WeChat QR code. Cards
 * come from either the server tier list or a (type, name, desc) list. Whichever list is non-empty
 * drives both the card display and the lookup of the order type by SelectedIndex. A pay click
 * creates an order through OnlineApi.CreateOrderAsync under a per-order cancellation source, opens
 * WechatPayWindow modally with the order JSON and then shows its result. Closing the window sets
 * _closed and cancels any order in flight, after which messages and controls are left untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneTec.Client.Services;
using HandyControl.Controls;

namespace ObneTec.Client;

/// <summary>
/// 在线充值窗口：档位卡片选档 + 微信扫码支付。
/// </summary>
public partial class RechargeWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Each constructor fills one of these two lists and sets the other to an empty list, so
    /// neither is null.
    /// </summary>
    private readonly List<OnlineApi.RechargeTier> _types;
    private readonly List<(string Type, string Name, string Desc)>? _legacyTypes;
    /// <summary>
    /// Set only while an order request runs, so the Closed handler can cancel it.
    /// </summary>
    private CancellationTokenSource? _orderCancellation;
    private bool _ordering;
    private bool _closed;

    /// <summary>传入服务端返回的档位列表。</summary>
    public RechargeWindow(List<OnlineApi.RechargeTier> types)
    {
        InitializeComponent();
        _types = types;
        _legacyTypes = new List<(string, string, string)>();
        BindCards();
        // Marks the window closed and aborts a pending order so late results are not written to a
        // closed window.
        Closed += (_, _) =>
        {
            _closed = true;
            _orderCancellation?.Cancel();
        };
        var user = App.CurrentUser;
        // Without a session token, the cards and the pay button are disabled and an orange hint is
        // shown.
        if (user is null || string.IsNullOrWhiteSpace(user.SessionToken))
        {
            CardList.IsEnabled = false;
            BtnPay.IsEnabled = false;
            TxtMsg.Text = "请先注册并登录账号后再充值（回到登录窗注册即可）";
            TxtMsg.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 128, 58));
        }
    }

    /// <summary>兼容旧构造：传入 (type,name,desc) 列表。</summary>
    public RechargeWindow(List<(string Type, string Name, string Desc)> types)
    {
        InitializeComponent();
        _types = new List<OnlineApi.RechargeTier>();
        _legacyTypes = types;
        BindCards();
        Closed += (_, _) =>
        {
            _closed = true;
            _orderCancellation?.Cancel();
        };
        var user = App.CurrentUser;
        if (user is null || string.IsNullOrWhiteSpace(user.SessionToken))
        {
            CardList.IsEnabled = false;
            BtnPay.IsEnabled = false;
            TxtMsg.Text = "请先注册并登录账号后再充值（回到登录窗注册即可）";
            TxtMsg.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 128, 58));
        }
    }

    /// <summary>
    /// Display item for a server tier: it adds the credited-points prefix and hides the bonus line
    /// when the tier has no bonus.
    /// </summary>
    private sealed class TierItem
    {
        public TierItem(OnlineApi.RechargeTier t)
        {
            PriceText = t.PriceText;
            PointsText = "到账 " + t.PointsText;
            BonusText = t.BonusText;
            BonusVisibility = t.HasBonus ? Visibility.Visible : Visibility.Collapsed;
        }
        public string PriceText { get; }
        public string PointsText { get; }
        public string BonusText { get; }
        public Visibility BonusVisibility { get; }
    }
    private sealed class CardItem
    {
        public string Name { get; init; } = "";
        public string Desc { get; init; } = "";
    }

    private void BindCards()
    {
        // The server tier list takes priority; the other list is used only when no tiers were
        // passed.
        if (_types.Count > 0)
        {
            CardList.ItemsSource = _types.Select(t => new TierItem(t)).ToList();
        }
        else
        {
            // 兼容 (type,name,desc) 列表
            CardList.ItemsSource = _legacyTypes!.Select(t => new CardItem { Name = t.Name, Desc = t.Desc }).ToList();
        }
        // The first card is preselected so that paying works without an explicit choice.
        if (CardList.Items.Count > 0) CardList.SelectedIndex = 0;
    }

    private async void BtnPay_Click(object sender, RoutedEventArgs e)
    {
        if (_ordering || _closed) return;
        var user = App.CurrentUser;
        if (user is null || string.IsNullOrWhiteSpace(user.SessionToken)) { Show("请先登录账号再充值", false); return; }
        if (CardList.SelectedIndex < 0) { Show("请先选择充值档位", false); return; }
        // SelectedIndex indexes the same list BindCards built the items from, so the two must keep
        // the same order.
        string type = _types.Count > 0 ? _types[CardList.SelectedIndex].Type : _legacyTypes![CardList.SelectedIndex].Type;
        string sessionToken = user.SessionToken;

        _ordering = true;
        BtnPay.IsEnabled = false;
        CardList.IsEnabled = false;
        // The finally block clears _orderCancellation before this using disposes the source at
        // method exit, so the Closed handler never cancels a disposed source.
        using var orderCancellation = new CancellationTokenSource();
        _orderCancellation = orderCancellation;
        var ct = orderCancellation.Token;
        TxtMsg.Text = "正在创建订单…";
        TxtMsg.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 128, 58));
        try
        {
            using var orderDoc = await OnlineApi.CreateOrderAsync(type, "wxpay", "", sessionToken, ct);
            ct.ThrowIfCancellationRequested();
            // A null result may still mean the order exists, so the message warns against ordering
            // again at once.
            if (orderDoc is null) { Show("未取得下单结果，订单可能已创建；请先核实，勿立即重复下单。"); return; }
            var orderEl = orderDoc.RootElement;
            if (orderEl.ValueKind != System.Text.Json.JsonValueKind.Object
                || !orderEl.TryGetProperty("ok", out var okEl)
                || okEl.ValueKind != System.Text.Json.JsonValueKind.True)
            {
                string reason = orderEl.ValueKind == System.Text.Json.JsonValueKind.Object
                    && orderEl.TryGetProperty("error", out var errEl) && errEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? (errEl.GetString() ?? "下单失败") : "下单失败：响应无有效成功标记";
                Show(reason); return;
            }

            var qrWin = new WechatPayWindow(this, orderEl, user);
            // ShowDialog blocks until the QR window closes; the result is shown in green only when
            // payment succeeded and the license was refreshed.
            qrWin.ShowDialog();
            if (!_closed) Show(qrWin.ResultMessage, qrWin.Paid && qrWin.LicenseRefreshed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (OperationCanceledException)
        {
            // A cancellation not raised by this window's own token is reported as a request
            // timeout.
            if (!_closed) Show("下单请求超时，订单可能已创建；请先核实，勿立即重复下单。");
        }
        catch (Exception ex)
        {
            // Errors after the window closed, or after cancellation, are dropped without logging.
            if (_closed || ct.IsCancellationRequested) return;
            AppLog.Exception("Recharge:Order", ex);
            Show("充值流程异常，订单可能已创建；请先核实，勿重复下单。");
        }
        finally
        {
            _orderCancellation = null;
            _ordering = false;
            // The controls are re-enabled from the current session, which may have changed during
            // payment.
            if (!_closed)
            {
                var currentUser = App.CurrentUser;
                var hasSession = !string.IsNullOrWhiteSpace(currentUser?.SessionToken);
                BtnPay.IsEnabled = hasSession;
                CardList.IsEnabled = hasSession;
            }
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void Show(string msg, bool ok = false)
    {
        TxtMsg.Text = msg;
        // Success uses a fixed green; any other message uses the DangerBrush resource.
        TxtMsg.Foreground = ok ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(47, 163, 124))
                               : (Brush)FindResource("DangerBrush");
    }
}
