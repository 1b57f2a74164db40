/*
 * Runs a two-step device check for one username. The window loads a captcha image with its token,
 * and the typed captcha is sent with that token to request an SMS code for the masked phone. The
 * six-digit SMS code is then verified. A successful send starts a 60-second cooldown that keeps
 * the send button disabled, and _busy blocks overlapping confirmations. A failed send or a failed
 * verification response fetches a fresh captcha, and a successful verification sets DialogResult
 * to true for the caller.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObneTec.Client.Services;

namespace ObneTec.Client
{
    /// <summary>
    /// Device security verification via SMS and Captcha
    /// </summary>
    public partial class SecurityVerifyWindow : HandyControl.Controls.Window
    {
        private readonly string _username;
        /// <summary>
        /// Token paired with the captcha image on screen; null until the first successful fetch and
        /// replaced on each later one.
        /// </summary>
        private string? _captchaToken;
        /// <summary>
        /// Blocks overlapping captcha requests from the Loaded handler, image clicks and failure
        /// paths.
        /// </summary>
        private bool _captchaRefreshing;
        private bool _busy;
        /// <summary>
        /// Seconds left in the SMS cooldown; the send button is only re-enabled when this is zero
        /// or less.
        /// </summary>
        private int _smsLeft;
        private DispatcherTimer? _smsTimer;

        public SecurityVerifyWindow(string username, string maskedPhone)
        {
            InitializeComponent();
            _username = username;
            TxtMaskedPhone.Text = string.IsNullOrEmpty(maskedPhone) ? "（未获取到手机号）" : maskedPhone;

            // The returned task is discarded because RefreshCaptchaAsync catches and logs its own
            // exceptions.
            Loaded += (_, _) => _ = RefreshCaptchaAsync();
        }

        private void Show(string msg, bool ok = false)
        {
            TxtMsg.Text = msg;
            // Success messages use the accent brush and errors the danger brush, both looked up
            // from resources.
            TxtMsg.Foreground = ok ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("TechDanger");
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            BtnConfirm.IsEnabled = !busy;
            // Even after work ends, the send button stays disabled while a cooldown is running.
            BtnSendCode.IsEnabled = !busy && _smsLeft <= 0;
            if (!busy) BtnConfirm.Content = "验证并登录";
        }

        private async Task RefreshCaptchaAsync()
        {
            if (_captchaRefreshing) return;
            _captchaRefreshing = true;
            try
            {
                using var j = await OnlineApi.GetCaptchaAsync();
                // A null response, or one lacking either the token or the image, leaves the
                // previous image and token in place.
                if (j == null) return;
                var token = j.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
                var img = j.RootElement.TryGetProperty("image_base64", out var i) ? i.GetString() : null;
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(img)) return;
                var bytes = Convert.FromBase64String(img);
                var bitmap = new BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    bitmap.BeginInit();
                    // OnLoad makes the bitmap read every byte during EndInit, so the memory stream
                    // can be disposed when the using block ends.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    ImgCaptcha.Source = bitmap;
                    // The token is stored only after the image has decoded, keeping the token in
                    // step with the image shown.
                    _captchaToken = token;
                }
            }
            catch (Exception ex)
            {
                AppLog.Exception("security-verify-captcha", ex);
            }
            finally { _captchaRefreshing = false; }
        }

        private void CaptchaImage_Click(object sender, MouseButtonEventArgs e) => _ = RefreshCaptchaAsync();

        private async void BtnSendCode_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || !BtnSendCode.IsEnabled) return;
            var captcha = TxtCaptcha.Text.Trim();
            // Sending needs both a typed captcha and a token from a fetched image.
            if (captcha.Length == 0 || string.IsNullOrEmpty(_captchaToken)) { Show("请先输入图形验证码"); return; }

            BtnSendCode.IsEnabled = false; // Optimistic disable
            try
            {
                using var result = await OnlineApi.SendCodeAsync("", "ip_verify", _captchaToken!, captcha, username: _username);
                // Success needs a JSON boolean true in "ok". A missing field, any other value or a
                // null response counts as a failure and triggers a captcha refresh.
                if (result != null && result.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.True)
                {
                    Show("短信验证码已发送，请查收", true);
                    StartSmsCooldown();
                }
                else
                {
                    Show(result == null ? "发送失败：服务器不可达" : ErrOf(result));
                    _ = RefreshCaptchaAsync();
                }
            }
            catch (Exception ex)
            {
                AppLog.Exception("security-verify-send", ex);
                Show("发送失败：" + ex.Message);
                _ = RefreshCaptchaAsync();
            }
            finally
            {
                // The button is re-enabled only if no cooldown started, so a successful send
                // leaves it disabled.
                if (_smsLeft <= 0) BtnSendCode.IsEnabled = true;
            }
        }

        private void StartSmsCooldown()
        {
            _smsLeft = 60;
            BtnSendCode.IsEnabled = false;
            // An earlier timer is stopped before a new one is made, so two timers never decrement
            // _smsLeft together.
            _smsTimer?.Stop();
            _smsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick takes one second off. After 60 ticks _smsLeft is 0, the timer stops, the
            // label switches to the resend text and the button returns unless a confirmation is in
            // progress.
            _smsTimer.Tick += (_, _) =>
            {
                _smsLeft--;
                if (_smsLeft <= 0)
                {
                    _smsTimer?.Stop();
                    BtnSendCode.IsEnabled = !_busy;
                    BtnSendCode.Content = "重新获取";
                }
                else BtnSendCode.Content = $"{_smsLeft}s 后重发";
            };
            BtnSendCode.Content = "60s 后重发";
            _smsTimer.Start();
        }

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var code = TxtSmsCode.Text.Trim();
            // The code must be exactly six digits with nothing else around it.
            if (!Regex.IsMatch(code, @"^\d{6}$")) { Show("请输入 6 位短信验证码"); return; }
            SetBusy(true);
            try
            {
                using var result = await OnlineApi.LoginVerifyAsync(_username, code);
                if (result != null && result.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.True)
                {
                    // Setting DialogResult to true closes the dialog and reports success to the
                    // code that showed it.
                    DialogResult = true;
                }
                else
                {
                    Show(result == null ? "验证失败：服务器不可达" : ErrOf(result));
                    TxtSmsCode.Clear();
                    _ = RefreshCaptchaAsync();
                }
            }
            catch (Exception ex)
            {
                AppLog.Exception("security-verify-confirm", ex);
                Show("验证失败：" + ex.Message);
            }
            finally { if (DialogResult != true) SetBusy(false); }
        }

        private void Enter_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Enter in a wired input always triggers confirmation, never the SMS send.
            if (!_busy) BtnConfirm_Click(sender, e);
        }

        /// <summary>
        /// Uses the server's "error" string when it is present; otherwise a generic failure
        /// message.
        /// </summary>
        private static string ErrOf(System.Text.Json.JsonDocument doc) =>
            doc.RootElement.TryGetProperty("error", out var e0) && e0.ValueKind == System.Text.Json.JsonValueKind.String ? e0.GetString() ?? "操作失败" : "操作失败";
    }
}
