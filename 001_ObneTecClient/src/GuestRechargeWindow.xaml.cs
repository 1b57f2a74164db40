/*
 * Runs the guest recharge flow. A trimmed 11-digit phone number first loads the sellable card
 * types from the server. Each type is rendered as a row whose pay button carries its code, and
 * clicking it creates a WeChat order and opens a modal payment window. The _querying, _ordering
 * and _closed flags make every handler return early while a request runs or after the window
 * closes. _requestCancellation holds the current request's token source so the Closed handler can
 * cancel it. Buying is only reachable after a successful query, because the pay buttons exist only
 * once RenderCards has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneTec.Client.Services;

namespace ObneTec.Client
{
    /// <summary>
    /// 游客充值窗口：输入手机号查询可售档位，选择档位后创建微信扫码支付订单，
    /// 弹出支付窗口等待结果。
    /// </summary>
    public partial class GuestRechargeWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Points at the running request's token source; it is cleared in the inner finally before
        /// the outer finally disposes that source, so the field never refers to a disposed source.
        /// </summary>
        private CancellationTokenSource? _requestCancellation;
        /// <summary>
        /// True from order creation until the payment dialog closes, so no second query or order
        /// can start meanwhile.
        /// </summary>
        private bool _ordering;
        private bool _querying;
        /// <summary>
        /// Once set, handlers return at once and skip UI updates on the closed window.
        /// </summary>
        private bool _closed;

        public GuestRechargeWindow()
        {
            InitializeComponent();
            // Marking the window closed before cancelling means the cancelled request's catch and
            // finally blocks see _closed and touch no controls.
            Closed += (_, _) =>
            {
                _closed = true;
                _requestCancellation?.Cancel();
            };
        }

        /// <summary>
        /// Disabling PnlCards also disables every pay button inside it.
        /// </summary>
        private void SetBusy(bool busy)
        {
            PnlCards.IsEnabled = !busy;
            BtnQuery.IsEnabled = !busy;
            TxtPhone.IsEnabled = !busy;
            BtnToRegister.IsEnabled = !busy;
        }

        /// <summary>
        /// Success text is green; errors use the DangerBrush resource, which must exist or
        /// FindResource throws.
        /// </summary>
        private void Show(string msg, bool ok = false)
        {
            TxtMsg.Text = msg;
            TxtMsg.Foreground = ok
                ? new SolidColorBrush(Color.FromRgb(47, 163, 124))
                : (Brush)FindResource("DangerBrush");
        }

        /// <summary>
        /// Only a literal JSON true counts as success; "ok": 1 or "ok": "true" are treated as
        /// failures.
        /// </summary>
        private static bool IsOk(JsonDocument d)
            => d.RootElement.ValueKind == JsonValueKind.Object
               && d.RootElement.TryGetProperty("ok", out var ok)
               && ok.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Falls back in order: a non-empty error string, then a non-empty message string, then a
        /// generic text. For example, {"error":"","message":"x"} yields "x".
        /// </summary>
        private static string ErrOf(JsonDocument d)
        {
            if (d.RootElement.ValueKind != JsonValueKind.Object)
                return "服务器响应格式无效";
            if (d.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
            {
                var err = e.GetString();
                if (!string.IsNullOrEmpty(err)) return err!;
            }
            if (d.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
            {
                var msg = m.GetString();
                if (!string.IsNullOrEmpty(msg)) return msg!;
            }
            return "操作失败";
        }

        // ---- 查询可充值档位 ----
        private async void BtnQuery_Click(object sender, RoutedEventArgs e)
        {
            if (_ordering || _querying || _closed) return;
            var phone = TxtPhone.Text.Trim();
            // Requires exactly 11 ASCII digits after trimming, so "+8613..." or full-width digits
            // are rejected. char.IsDigit would accept the latter.
            if (phone.Length != 11 || phone.Any(c => c < '0' || c > '9'))
            {
                Show("请输入 11 位手机号");
                return;
            }
            _querying = true;
            SetBusy(true);
            BtnQuery.Content = "查询中…";
            var cancellation = new CancellationTokenSource();
            try
            {
                _requestCancellation = cancellation;
                var ct = cancellation.Token;
                try
                {
                    using var r = await OnlineApi.GetCardTypesAsync(ct);
                    // If the window closed while the await was pending, this turns a late result
                    // into a cancellation that the filtered catch swallows silently.
                    ct.ThrowIfCancellationRequested();
                    if (r == null)
                    {
                        Show("服务器不可达，请检查网络后重试");
                        return;
                    }
                    if (!IsOk(r))
                    {
                        Show(ErrOf(r));
                        return;
                    }
                    var cards = OnlineApi.ParseCardTypes(r.RootElement);
                    if (cards.Count == 0)
                    {
                        Show("暂无可售档位，请稍后再试");
                        return;
                    }
                    RenderCards(cards);
                    Show("档位已加载，选择后创建订单", ok: true);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (OperationCanceledException)
                {
                    if (!_closed) Show("查询超时，请稍后重试");
                }
                catch (Exception ex)
                {
                    if (_closed || ct.IsCancellationRequested) return;
                    AppLog.Exception("GuestRecharge:Cards", ex);
                    Show("查询失败：" + ex.Message);
                }
                finally
                {
                    // Also runs on the early returns above, so the busy state is always cleared.
                    _requestCancellation = null;
                    _querying = false;
                    if (!_closed)
                    {
                        SetBusy(false);
                        BtnQuery.Content = "查询档位";
                    }
                }
            }
            finally
            {
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Clearing first means a repeated query replaces the rows instead of appending duplicates.
        /// Each row is a star-width text column plus an auto-width button column.
        /// </summary>
        private void RenderCards(List<(string Code, string Name, string Desc)> cards)
        {
            PnlCards.Children.Clear();
            foreach (var (code, name, desc) in cards)
            {
                var border = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(14, 11, 14, 11),
                    Margin = new Thickness(4, 4, 4, 4),
                };
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var text = new StackPanel();
                text.Children.Add(new TextBlock
                {
                    Text = name,
                    FontSize = 13.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("TechText"),
                });
                // The description line is added only when non-empty, so cards without one show
                // just the name.
                if (!string.IsNullOrEmpty(desc))
                {
                    text.Children.Add(new TextBlock
                    {
                        Text = desc,
                        FontSize = 11.5,
                        Margin = new Thickness(0, 3, 0, 0),
                        Foreground = (Brush)FindResource("TechSubText"),
                    });
                }
                Grid.SetColumn(text, 0);
                row.Children.Add(text);

                // All buttons share Buy_Click, and Tag carries the card code it reads back.
                var btn = new Button
                {
                    Content = "微信支付",
                    Width = 92,
                    Height = 32,
                    FontSize = 12.5,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromRgb(79, 195, 161)),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = code,
                };
                btn.Click += Buy_Click;
                Grid.SetColumn(btn, 1);
                row.Children.Add(btn);

                border.Child = row;
                PnlCards.Children.Add(border);
            }
        }

        // ---- 游客下单：后端生成二维码 → 弹出微信支付窗等待到账 ----
        private async void Buy_Click(object sender, RoutedEventArgs e)
        {
            // Rejects clicks from anything but a Button whose Tag is a string code.
            if (_ordering || _querying || _closed || sender is not Button btn || btn.Tag is not string code) return;
            var phone = TxtPhone.Text.Trim();
            // Validated again because the phone box stays editable between a query and a purchase.
            if (phone.Length != 11 || phone.Any(c => c < '0' || c > '9'))
            {
                Show("请输入 11 位手机号");
                return;
            }
            var currentUser = App.CurrentUser;
            // The logged-in user is passed along only when the phone matches theirs. Otherwise the
            // recharge is treated as a guest one.
            var rechargeUser = currentUser != null && currentUser.Phone == phone ? currentUser : null;
            _ordering = true;
            SetBusy(true);
            var old = btn.Content;
            btn.Content = "创建订单…";
            var cancellation = new CancellationTokenSource();
            try
            {
                _requestCancellation = cancellation;
                var ct = cancellation.Token;
                try
                {
                    using var r = await OnlineApi.CreateOrderAsync(code, "wxpay", phone, "",
                        ct);
                    ct.ThrowIfCancellationRequested();
                    if (r == null)
                    {
                        // A missing reply leaves the outcome unknown, so the message warns that an
                        // order may already exist instead of inviting a retry.
                        Show("未取得下单结果，订单可能已创建；请先核实，勿立即重复下单。");
                        return;
                    }
                    if (!IsOk(r))
                    {
                        // Any rejected order shows the server's error with a registration hint and
                        // reveals the register button.
                        Show(ErrOf(r) + "（未注册账号请先注册，注册后即可充值）");
                        BtnToRegister.Visibility = Visibility.Visible;
                        return;
                    }

                    var payWin = new WechatPayWindow(this, r.RootElement, rechargeUser);
                    // ShowDialog blocks until the payment window closes, and _ordering stays true
                    // for that whole time.
                    payWin.ShowDialog();
                    // The result is shown green only when payment succeeded and, for a matched
                    // logged-in user, the license was also refreshed. A paid guest order shows
                    // green; a paid order for a matched user with LicenseRefreshed false shows
                    // red.
                    if (!_closed)
                        Show(payWin.ResultMessage,
                            ok: payWin.Paid
                                && (rechargeUser == null || payWin.LicenseRefreshed));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (OperationCanceledException)
                {
                    if (!_closed)
                        Show("下单请求超时，订单可能已创建；请先核实，勿立即重复下单。");
                }
                catch (Exception ex)
                {
                    if (_closed || ct.IsCancellationRequested) return;
                    AppLog.Exception("GuestRecharge:Order", ex);
                    // A generic message is shown here while the exception detail goes only to the
                    // log.
                    Show("充值流程异常，订单可能已创建；请先核实，勿重复下单。");
                }
                finally
                {
                    _requestCancellation = null;
                    _ordering = false;
                    if (!_closed)
                    {
                        SetBusy(false);
                        // Restores the button's original content, saved before the "creating
                        // order" text replaced it.
                        btn.Content = old;
                    }
                }
            }
            finally
            {
                cancellation.Dispose();
            }
        }

        private void BtnToRegister_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a request or payment is in progress.
            if (_ordering || _querying || _closed) return;
            // 未注册：引导去注册（注册后再充值，游客页不承担注册入口）
            if (Owner is LoginWindow lw)
            {
                // Only acts when the owner is a LoginWindow. For a window opened with ShowDialog,
                // setting DialogResult closes it and returns false. The login window then switches
                // to registration with the trimmed phone.
                DialogResult = false;
                lw.SwitchToRegister(TxtPhone.Text.Trim());
            }
        }
    }
}
