/*
 * Shows a payment order as a QR code and waits for the server to confirm it. The constructor reads
 * the trade number, name, amount and a QR payload from the order JSON and renders the QR image.
 * Once the window loads, it polls the order status every two seconds. On "paid" it applies server
 * points and refreshes the user's license and profile; on "cancelled" it stops. Closing the window
 * cancels the shared CancellationTokenSource, which ends polling but sends nothing to cancel the
 * order. Callers read Paid, LicenseRefreshed and ResultMessage after the window closes.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using ObneTec.Client.Services;

namespace ObneTec.Client
{
    public sealed class WechatPayWindow : Window
    {
        /// <summary>
        /// Empty when the order has no string out_trade_no; polling then never starts.
        /// </summary>
        private readonly string _outTradeNo;
        private readonly UserContext _user;
        /// <summary>
        /// Captured at construction so RefreshLicenseAsync can tell whether the logged-in account
        /// or its token changed during the wait.
        /// </summary>
        private readonly string _sessionToken;
        private readonly TextBlock _status;
        private readonly Image _qrImage;
        /// <summary>
        /// Set only while OnLoaded's polling runs so the Closed handler can cancel it. It is
        /// cleared in OnLoaded's finally, before the using disposes the source.
        /// </summary>
        private System.Threading.CancellationTokenSource _waitCancellation;
        /// <summary>
        /// Keeps a repeated Loaded event from starting a second polling loop.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set by the Closed handler; once it is true, SetStatus drops all UI updates.
        /// </summary>
        private bool _closed;

        public bool Paid { get; private set; }
        public bool LicenseRefreshed { get; private set; }
        /// <summary>
        /// Outcome reported if the window closes before polling reaches any result.
        /// </summary>
        public string ResultMessage { get; private set; } = "已停止本地等待；订单未取消，请勿重复付款。";

        public WechatPayWindow(Window owner, JsonElement order, UserContext user)
        {
            Owner = owner; Title = "微信扫码支付"; Width = 420; SizeToContent = SizeToContent.Height; MaxHeight = 760;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false; Background = (Brush)FindResource("TechBg"); Foreground = (Brush)FindResource("TechText"); FontSize = 13;
            // A null user gives an empty token, which RefreshLicenseAsync treats as not logged in;
            // status queries still send the empty token.
            _outTradeNo = ReadString(order, "out_trade_no"); _user = user; _sessionToken = user?.SessionToken ?? "";

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "请用手机微信扫一扫", FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,12) });
            string name = ReadString(order, "card_name");
            // Accepts the amount as a JSON string or number; ToString on a number returns its raw
            // JSON text, so 9.90 is shown as "9.90".
            string amount = order.ValueKind == JsonValueKind.Object && order.TryGetProperty("amount", out var av) && (av.ValueKind == JsonValueKind.String || av.ValueKind == JsonValueKind.Number) ? av.ToString() : "";
            panel.Children.Add(new TextBlock { Text = $"档位：{(string.IsNullOrWhiteSpace(name) ? "未返回名称" : name)}\n金额：{(string.IsNullOrWhiteSpace(amount) ? "未返回金额，请核对手机支付页面" : "¥" + amount)}\n订单号：{(string.IsNullOrWhiteSpace(_outTradeNo) ? "缺失（无法查询）" : _outTradeNo)}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) });
            _qrImage = new Image { Width = 340, Height = 340, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
            // Nearest-neighbour scaling keeps the QR module edges sharp when the bitmap is scaled
            // into 340 px.
            RenderOptions.SetBitmapScalingMode(_qrImage, BitmapScalingMode.NearestNeighbor);
            panel.Children.Add(new Border { Background = (Brush)FindResource("TechCard"), HorizontalAlignment = HorizontalAlignment.Center, BorderBrush = (Brush)FindResource("TechLine"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Child = _qrImage });
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,14,0,10), Foreground = (Brush)FindResource("TechPurple") };
            panel.Children.Add(_status);
            panel.Children.Add(new TextBlock { Text = "关闭只停止本地查询，不会取消订单。已付款请勿重复支付。", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TechSubText"), Margin = new Thickness(0,0,0,12) });
            var close = new Button { Content = "关闭 / 停止等待", Height = 34, Style = (Style)FindResource("TechBtnGhost") };
            close.Click += (_, _) => Close();
            panel.Children.Add(close);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            string content = "";
            // Tries these keys in order and stops at the first one holding a non-blank string; if
            // none match, content stays empty.
            foreach (string key in new[] { "qr_code", "qr", "pay_url", "url", "payurl", "pay_url_qr" })
            {
                content = ReadString(order, key);
                if (!string.IsNullOrWhiteSpace(content)) break;
            }
            if (string.IsNullOrWhiteSpace(content))
            {
                _qrImage.Visibility = Visibility.Collapsed;
                SetStatus("订单已创建，但未返回二维码内容。请勿重复下单；可继续查询付款状态。", false);
            }
            else
            {
                try
                {
                    using var generator = new QRCodeGenerator();
                    // Uses error-correction level M. Each module is drawn 10 pixels wide with
                    // quiet zones so scanners can find the code's border.
                    using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
                    using var png = new PngByteQRCode(data);
                    byte[] bytes = png.GetGraphic(10, drawQuietZones: true);
                    using var ms = new System.IO.MemoryStream(bytes);
                    var bitmap = new BitmapImage();
                    // OnLoad caching reads the whole stream during EndInit, so disposing the
                    // MemoryStream afterwards is harmless; Freeze makes the bitmap immutable.
                    bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = ms; bitmap.EndInit(); bitmap.Freeze();
                    _qrImage.Source = bitmap; SetStatus("等待支付，付款后将自动查询到账状态。", false);
                }
                catch (Exception ex) { AppLog.Exception("WechatPay:QRCode", ex); _qrImage.Visibility = Visibility.Collapsed; SetStatus("订单已创建，但二维码生成失败。请勿重复下单；可继续查询付款状态。", false); }
            }
            // Runs after the QR step so this message replaces whatever status that step set; with
            // no trade number, OnLoaded returns at once.
            if (string.IsNullOrWhiteSpace(_outTradeNo)) { ResultMessage = "订单响应缺少 out_trade_no，无法查询支付状态或确认到账。请联系支持核实，勿重复下单。"; SetStatus(ResultMessage, false); }
            Loaded += OnLoaded;
            // Cancelling makes the pending Delay or HTTP call throw, and OnLoaded's first catch
            // swallows that without changing ResultMessage.
            Closed += (_, _) => { _closed = true; _waitCancellation?.Cancel(); };
        }

        private static string ReadString(JsonElement root, string key)
        {
            // Non-object roots, missing keys and non-string values all give "", so callers only
            // test for blank.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String) return p.GetString() ?? "";
            return "";
        }

        private void SetStatus(string message, bool success)
        {
            // Only the display is skipped after close; callers still assign ResultMessage.
            if (_closed) return;
            _status.Text = message;
            _status.Foreground = (Brush)FindResource(success ? "TechGreen" : "TechPurple");
        }

        /// <summary>
        /// Async void because it handles an event; its catch blocks handle every exception, so none
        /// reaches the dispatcher.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_started || _closed || string.IsNullOrWhiteSpace(_outTradeNo)) return;
            _started = true;
            // The using disposes the source when this method ends; the field gives the Closed
            // handler access to it meanwhile.
            using var cts = _waitCancellation = new System.Threading.CancellationTokenSource();
            var ct = cts.Token;
            try
            {
                await RunPaymentPollingAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // User closed (or the window was otherwise closed). Do not write a
                // success result; the order may still be paid and must be checked.
            }
            catch (OperationCanceledException)
            {
                // A cancellation that did not come from our token, such as an HTTP timeout, is
                // reported as a timeout. The wording depends on whether payment was already seen.
                ResultMessage = Paid
                    ? "支付已成功，但授权刷新超时；请重新登录核实，勿重复付款。"
                    : "支付状态查询超时，已停止本地等待；订单未取消，尚未确认付款。";
                SetStatus(ResultMessage, false);
            }
            catch (Exception wex)
            {
                // After a close, a failure surfaced as some other exception is neither logged nor
                // shown.
                if (ct.IsCancellationRequested) return;
                AppLog.Exception("WechatPay:Wait", wex);
                ResultMessage = Paid
                    ? "支付已成功，但授权刷新失败；请重新登录核实，勿重复付款。"
                    : "支付状态查询异常，已停止本地等待；订单未取消，尚未确认付款。";
                SetStatus(ResultMessage, false);
            }
            finally
            {
                _waitCancellation = null;
            }
        }

        /// <summary>
        /// Ends only by returning on paid or cancelled, or by an exception; null or non-ok
        /// responses keep polling. The delay comes first, so the first query happens two seconds
        /// after load.
        /// </summary>
        private async System.Threading.Tasks.Task RunPaymentPollingAsync(System.Threading.CancellationToken ct)
        {
            while (true)
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2), ct);
                using var doc = await OnlineApi.GetOrderStatusAsync(_outTradeNo, _sessionToken, ct);
                // Rechecks after the await in case the window closed while the request was in
                // flight.
                ct.ThrowIfCancellationRequested();
                if (doc == null)
                {
                    SetStatus("支付状态查询失败，将继续查询；尚未确认付款，请勿重复支付。", false);
                    continue;
                }
                var root = doc.RootElement;
                // "ok" must be JSON true itself; the string "true" or the number 1 counts as a
                // failed query.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                {
                    SetStatus("支付状态查询未成功，将继续查询；尚未确认付款。", false);
                    continue;
                }
                string status = ReadString(root, "status");
                // Compared case-insensitively; any other status, including a blank one, means
                // still waiting.
                if (string.Equals(status, "paid", StringComparison.OrdinalIgnoreCase))
                {
                    Paid = true;
                    _qrImage.Visibility = Visibility.Collapsed;
                    // Points come from the status response before the license refresh, so the
                    // balance updates even if the refresh fails.
                    App.ApplyServerPoints(root);
                    // Preset so that a close during the refresh leaves this message instead of the
                    // default one.
                    ResultMessage = "支付已成功；授权尚未完成刷新，请重新登录核实，勿重复付款。";
                    SetStatus("支付已成功，正在刷新授权…", true);
                    await RefreshLicenseAsync(ct);
                    try
                    {
                        // Profile errors other than our own cancellation are swallowed, since
                        // payment and license handling are already done.
                        using var profile = await OnlineApi.GetProfileAsync(_sessionToken, ct);
                        if (profile != null) App.ApplyServerPoints(profile.RootElement);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch { }
                    return;
                }
                if (string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    _qrImage.Visibility = Visibility.Collapsed;
                    ResultMessage = "订单已取消，请勿继续扫描该二维码。";
                    SetStatus(ResultMessage, false);
                    return;
                }
                // Any status other than paid or cancelled lands here and the loop waits again.
                SetStatus("等待支付；每次查询结束后间隔 2 秒继续查询。", false);
            }
        }

        private async System.Threading.Tasks.Task RefreshLicenseAsync(System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (_user == null || string.IsNullOrWhiteSpace(_sessionToken))
            {
                ResultMessage = "支付已成功。当前未登录充值账号，无法刷新本地授权；请登录充值手机号对应账号核实到账。";
                SetStatus(ResultMessage, true);
                return;
            }
            using var licenseDoc = await OnlineApi.GetLicenseInfoAsync(_sessionToken, ct);
            ct.ThrowIfCancellationRequested();
            // The license is written only if the same user object is still current with the same
            // token; a logout or account switch during the request leaves it untouched.
            if (!ReferenceEquals(App.CurrentUser, _user) || _user.SessionToken != _sessionToken)
            {
                ResultMessage = "支付已成功，但登录账号已变化，未更新当前账号授权；请登录充值账号核实。";
                SetStatus(ResultMessage, false);
                return;
            }
            if (licenseDoc == null || licenseDoc.RootElement.ValueKind != JsonValueKind.Object
                || !licenseDoc.RootElement.TryGetProperty("ok", out var licenseOk)
                || licenseOk.ValueKind != JsonValueKind.True
                || !licenseDoc.RootElement.TryGetProperty("license", out var license)
                || license.ValueKind != JsonValueKind.Object)
            {
                ResultMessage = "支付已成功，但授权刷新失败；请重新登录核实到账，勿重复付款。";
                SetStatus(ResultMessage, false);
                return;
            }
            // Clone detaches the element from licenseDoc, which is disposed when this method
            // returns.
            _user.License = license.Clone();
            _user.Save();
            LicenseRefreshed = true;
            ResultMessage = "支付已成功，授权已刷新：" + LicenseInfo.Summary(_user.License);
            SetStatus(ResultMessage, true);
        }
    }
}
