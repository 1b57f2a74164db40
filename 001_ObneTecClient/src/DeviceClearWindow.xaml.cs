/*
 * Runs a three-step WPF flow that clears a device code: a server captcha guards the SMS request,
 * and the SMS code then authorizes the clear call. Each captcha refresh replaces the image and its
 * token together, and that token is sent with the typed answer when the SMS is requested. The
 * fields _busy and _smsLeft and the button states work together so the send button stays off
 * during a request and during the 60-second cooldown. Failed requests show the server's error text
 * and fetch a new captcha.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>清除设备码（一次性解绑码，换机使用）：图形验证码防刷 → 短信验证码 → 清除。</summary>
public partial class DeviceClearWindow
{
    /// <summary>
    /// Token paired with the captcha image now shown; it stays null until the first successful
    /// fetch, and while null the send step refuses.
    /// </summary>
    private string? _captchaToken;
    /// <summary>
    /// Set while a fetch is in flight, so repeated image clicks or failure paths cannot start
    /// overlapping fetches.
    /// </summary>
    private bool _captchaRefreshing;
    private bool _busy;
    /// <summary>
    /// Seconds left in the SMS cooldown; zero or below means sending is allowed again.
    /// </summary>
    private int _smsLeft;
    private DispatcherTimer? _smsTimer;

    public DeviceClearWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshCaptchaAsync();
    }

    private void Show(string msg, bool ok = false)
    {
        TxtMsg.Text = msg;
        TxtMsg.Foreground = ok
            ? (System.Windows.Media.Brush)FindResource("AccentBrush")            // 成功态取 AccentBrush
            : (System.Windows.Media.Brush)FindResource("TechDanger");            // 故障态
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BtnConfirm.IsEnabled = !busy;
        // SMS 冷却仍在时，重新获取按钮继续禁用，
        // 避免覆盖 60s 倒计时文案或用户忘记冷却时间造成误判。
        BtnSendCode.IsEnabled = !busy && _smsLeft <= 0;
        if (!busy) BtnConfirm.Content = "清除设备码（500 积分）";
    }

    /// <summary>
    /// Accepts exactly a 1 followed by ten digits; 12 digits or a leading 0 fail. Callers trim
    /// spaces before the check.
    /// </summary>
    private static bool IsPhone(string t) => Regex.IsMatch(t, @"^1\d{10}$");

    /// <summary>获取新图形验证码：只改验证码图/校验 token，不清空用户已输入的手机号和验证码。</summary>
    private async Task RefreshCaptchaAsync()
    {
        if (_captchaRefreshing) return;
        _captchaRefreshing = true;
        try
        {
            using var doc = await OnlineApi.GetCaptchaAsync();
            // A null document means no usable response, so the current image and token are kept.
            if (doc == null) return;
            var root = doc.RootElement;
            string? token = root.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() : null;
            string? imageBase64 = root.TryGetProperty("image_base64", out var imageElement) ? imageElement.GetString() : null;
            // If either field is missing or empty, the previous image and token stay, so the pair
            // remains consistent.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(imageBase64)) return;

            var bytes = Convert.FromBase64String(imageBase64);
            var image = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            image.BeginInit();
            // OnLoad decodes the whole stream during EndInit, which lets the using-scoped
            // MemoryStream be disposed when the method returns.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            ImgCaptcha.Source = image;
            // The token is stored only after the image has decoded, so bad base64 or bad image
            // data throws first and the old pair survives.
            _captchaToken = token;
        }
        catch (Exception ex) { AppLog.Exception("device-clear-captcha", ex); }
        finally { _captchaRefreshing = false; }
    }

    private void CaptchaImage_Click(object sender, MouseButtonEventArgs e) => _ = RefreshCaptchaAsync();

    /// <summary>发送短信验证码：校验手机号和图形验证码非空 → 请求 → 成功显示倒计时，失败回吐错误 + 刷新验证码。</summary>
    private async void BtnSendCode_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !BtnSendCode.IsEnabled) return;
        var phone = TxtPhone.Text.Trim();
        if (!IsPhone(phone)) { Show("请输入 11 位手机号", false); return; }
        var capAns = TxtCaptcha.Text.Trim();
        if (capAns.Length == 0 || string.IsNullOrEmpty(_captchaToken)) { Show("请先输入图形验证码", false); return; }

        // Disabled for the request so a double click cannot send twice; finally re-enables only
        // when no cooldown started, so on success the countdown keeps it off.
        BtnSendCode.IsEnabled = false;
        try
        {
            using var doc = await OnlineApi.SendCodeAsync(phone, "device_clear", _captchaToken, capAns);
            // Success means only an "ok" property equal to JSON true; any other shape takes the
            // failure path.
            if (doc != null && doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
            {
                Show("短信验证码已发送，请查收", ok: true);
                StartSmsCooldown();
                return;
            }
            // 失败：回吐后端原文 + 刷新验证码
            Show(doc == null ? "发送失败：服务器不可达" : ErrOf(doc), ok: false);
            _ = RefreshCaptchaAsync();
        }
        catch (Exception ex) { AppLog.Exception("device-clear-send", ex); Show("发送失败：" + ex.Message, false); _ = RefreshCaptchaAsync(); }
        finally { if (_smsLeft <= 0) BtnSendCode.IsEnabled = true; }
    }

    /// <summary>短信验证码 60s 倒计时，到 0 重新可发送。</summary>
    private void StartSmsCooldown()
    {
        // Trace: the first tick shows "59s", and the sixtieth tick reaches 0, stops the timer and
        // re-enables the button unless a confirm request is running.
        _smsLeft = 60;
        BtnSendCode.IsEnabled = false;
        // Stopping the old timer before replacing it keeps two timers from each decrementing
        // _smsLeft every second.
        _smsTimer?.Stop();
        _smsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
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

    /// <summary>清除设备码：校验 → 请求 → 成功提示"已清除，请重新登录"并关闭；失败回吐后端原文。</summary>
    private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var phone = TxtPhone.Text.Trim();
        if (!IsPhone(phone)) { Show("请输入 11 位手机号", false); return; }
        var smsCode = TxtSmsCode.Text.Trim();
        // The SMS code must be exactly six digits; letters or a seventh digit are rejected before
        // any request.
        if (!Regex.IsMatch(smsCode, @"^\d{6}$")) { Show("请输入 6 位短信验证码", false); return; }

        SetBusy(true);
        try
        {
            using var doc = await OnlineApi.DeviceClearSmsAsync(phone, smsCode);
            if (doc != null && doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
            {
                // 成功：提示"已清除，请重新登录"，关闭窗口
                TechConfirmWindow.Alert(this, "设备码清除", "设备码已清除，请重新登录", null, "好的", TechConfirmWindow.DialogIcon.Info);
                // Setting DialogResult closes a window opened with ShowDialog and hands false to
                // the caller.
                DialogResult = false;
                return;
            }
            // 失败：回吐后端原文（余额不足 / 验证码错误等），清空验证码 + 刷新图形验证码
            Show(doc == null ? "清除失败：服务器不可达" : ErrOf(doc), ok: false);
            // The rejected SMS code is cleared, so the next attempt needs fresh input.
            TxtSmsCode.Clear();
            _ = RefreshCaptchaAsync();
        }
        catch (Exception ex) { AppLog.Exception("device-clear-confirm", ex); Show("清除失败：" + ex.Message, false); }
        finally { if (!(DialogResult ?? false)) SetBusy(false); }
    }

    private void Enter_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking the key handled stops Enter from reaching other handlers once it has been used
        // to submit.
        e.Handled = true;
        if (!_busy) BtnConfirm_Click(sender, e);
    }

    /// <summary>
    /// Falls back to the generic message when "error" is absent or not a string, for example
    /// {"error":42}.
    /// </summary>
    private static string ErrOf(JsonDocument doc)
    {
        var root = doc.RootElement;
        return root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? "操作失败" : "操作失败";
    }
}
