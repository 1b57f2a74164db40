/*
 * Sends the current session token as a heartbeat once on Start and then every minute from a
 * DispatcherTimer. It reads each reply for session loss, invite rewards and update notices.
 * FireOnce checks _recovering, the token and _sending, then starts SendAsync without awaiting it.
 * Session-loss replies raise a streak, show a one-time notice at the third, and start
 * TryRecoverAsync, which re-sends a heartbeat after a successful re-login. Any accepted reply
 * clears the streak.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace ObneTec.Client.Services;

/// <summary>
/// 客户端每 60 秒向后端上报一次在线状态（Bearer token）。
/// </summary>
public static class HeartbeatService
{
    /// <summary>
    /// Guards only Start and Stop. FireOnce, SendAsync and TryRecoverAsync run outside it.
    /// </summary>
    private static readonly object _lock = new();
    private static DispatcherTimer? _timer;
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Set in FireOnce and cleared in SendAsync's finally, so a tick that arrives while a request
    /// is in flight is dropped, not queued.
    /// </summary>
    private static bool _sending;

    // 失效状态（会话确实已失效）。
    private static int _authFailStreak;
    private static bool _recovering;      // 正在静默重登录
    /// <summary>
    /// Keeps the notice to one showing until ResetAuthState clears it.
    /// </summary>
    private static bool _reloginPromptShown;
    private const int PromptAfterFails = 3;  // 连续失败3次无法恢复会话就提示用户重新登录

    public static void Start()
    {
        lock (_lock)
        {
            // Stopping first means a repeated Start never leaves two timers ticking.
            StopCore();
            ResetAuthState();
            FireOnce();                                  // 登录生效立刻上报，不等首个间隔
            // DispatcherTimer binds to the calling thread's dispatcher, so Tick is raised on that
            // thread.
            _timer = new DispatcherTimer { Interval = Interval };
            _timer.Tick += (_, _) => FireOnce();
            _timer.Start();
            AppLog.Write("heartbeat", "started (immediate + every 60s)");
        }
    }

    public static void Stop()
    {
        lock (_lock)
        {
            // Stopping an already stopped service returns without resetting state or logging.
            if (_timer is null) return;
            StopCore();
            ResetAuthState();
            AppLog.Write("heartbeat", "stopped");
        }
    }

    private static void StopCore()
    {
        if (_timer is null) return;
        // Exceptions are swallowed so that _timer is always cleared.
        try { _timer.Stop(); } catch { }
        _timer = null;
    }

    private static void ResetAuthState()
    {
        _authFailStreak = 0;
        // Leaves _recovering untouched, so a re-login already running continues.
        _reloginPromptShown = false;
    }

    /// <summary>发起一次心跳（异步 fire-and-forget，不阻塞 UI 线程，网络异常吸收）。</summary>
    private static void FireOnce()
    {
        if (_recovering) return;  // 静默重登录中，暂停心跳——用旧 token 的请求会被拒，白耗带宽。
        var token = App.CurrentUser?.SessionToken;
        // With no user or an empty token, the beat is skipped silently.
        if (string.IsNullOrWhiteSpace(token)) return;
        if (_sending) return;
        _sending = true;
        // The task is not awaited. SendAsync catches its own exceptions, so none escape.
        SendAsync(token);
    }

    private static async Task SendAsync(string token)
    {
        try
        {
            // A null document yields a default JsonElement with Undefined kind. That counts as
            // rejected with a null message, which is not treated as session loss.
            var root = (await OnlineApi.HeartbeatAsync(token).ConfigureAwait(false))?.RootElement
                       ?? default;
            // Only a literal JSON true passes. "ok": 1 or "ok": "true" counts as a rejection.
            var ok = root.ValueKind == JsonValueKind.Object
                     && root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            if (!ok)
            {
                var msg = root.ValueKind == JsonValueKind.Object
                          && root.TryGetProperty("error", out var errEl)
                          && errEl.ValueKind == JsonValueKind.String
                    ? errEl.GetString() : null;
                AppLog.Write("heartbeat", $"rejected: {msg}");
                if (IsSessionLost(msg))
                {
                    if (++_authFailStreak >= PromptAfterFails && !_reloginPromptShown)   // 连续3次会话失效只提示一次
                    {
                        _reloginPromptShown = true;
                        ShowReloginNotice();
                    }
                    // Recovery is attempted on every session-lost reply, not only at the
                    // threshold.
                    _ = TryRecoverAsync(token);
                }
                return;
            }
            // The first accepted reply after failures clears both the streak and the prompt flag.
            if (_authFailStreak > 0 || _reloginPromptShown)
            {
                AppLog.Write("heartbeat", "recovered: online again");
                ResetAuthState();
            }
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("invite_notify", out var notes)
                && notes.ValueKind == JsonValueKind.Array)
            {
                foreach (var n in notes.EnumerateArray())
                {
                    var invitee = n.TryGetProperty("invitee_username", out var iv) && iv.ValueKind == JsonValueKind.String
                        ? (iv.GetString() ?? "") : "";
                    // A missing or non-number reward_days defaults to 3. A non-integer number
                    // makes GetInt32 throw into the outer catch, which skips the remaining notes
                    // and update_notify.
                    var days = n.TryGetProperty("reward_days", out var rv) && rv.ValueKind == JsonValueKind.Number
                        ? rv.GetInt32() : 3;
                    var msg = string.IsNullOrWhiteSpace(invitee)
                        ? $"邀请成功！奖励 {days} 天使用时长已自动到账"
                        : $"邀请成功：{invitee} 已通过你的邀请注册，{days} 天使用时长已自动到账";
                    // Posted to the UI thread because this code resumes off it after
                    // ConfigureAwait(false).
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { new BottomToastWindow(msg, 4).Show(); }
                        catch (Exception ex) { AppLog.Exception("heartbeat invite toast", ex); }
                    }));
                    AppLog.Write("heartbeat", $"invite notify shown: {invitee} +{days}d");
                }
            }
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("update_notify", out var upd)
                && upd.ValueKind == JsonValueKind.Object
                && upd.TryGetProperty("latest_version", out var lv) && lv.ValueKind == JsonValueKind.String)
            {
                var latest = lv.GetString() ?? "";
                // An empty version string is ignored.
                if (latest.Length > 0)
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Does nothing when no handler is assigned.
                        App.ServerUpdateNotify?.Invoke(latest);
                    }));
            }
        }
        catch (Exception ex)
        {
            AppLog.Exception("heartbeat", ex);
        }
        finally
        {
            // Clearing in finally matters: if an exception skipped this, every later FireOnce
            // would return early and heartbeats would stop.
            _sending = false;
        }
    }

    // 服务器表示该 token 已非有效登录态（本机换登录/他机接管/被删/退登）。
    internal static bool IsSessionLost(string? err) =>
        err != null && (err.Contains("登录已失效", StringComparison.Ordinal)
                        || err.Contains("unauthorized", StringComparison.OrdinalIgnoreCase));

    // 自动重登录：token 被吊销时，静默换新 token 续上。
    // 冲突守卫：发现 App.CurrentUser.SessionToken 已经不是失败的那个 token（用户手动登录过），
    // 说明别的路径已经续上了会话，这里不重登录，只稍后重发一次心跳；重登录成功后同样重发一次心跳把在线状态拉回来。
    private static async Task TryRecoverAsync(string failedToken)
    {
        // Only one recovery runs at a time. Further session-lost replies during it return here.
        if (_recovering) return;
        if (!string.Equals(App.CurrentUser?.SessionToken, failedToken, StringComparison.Ordinal))
        {
            _ = Task.Delay(1200).ContinueWith(_ => FireOnce());
            return;
        }
        // Set before the await so that FireOnce pauses heartbeats for the whole re-login.
        _recovering = true;
        var ok = false;
        try
        {
            ok = await App.TryRecoverSessionAsync(CancellationToken.None).ConfigureAwait(false);
            AppLog.Write("heartbeat", ok ? "silent re-login ok, will send an immediate heartbeat" : "silent re-login failed");
        }
        catch (Exception ex) { AppLog.Exception("heartbeat-relogin", ex); }
        finally { _recovering = false; }
        // On failure, nothing is re-sent; the next timer tick retries and can start recovery
        // again.
        if (ok)
            _ = Task.Delay(1200).ContinueWith(_ => FireOnce());
    }

    // 连续3次会话失效时提示一次，避免无声变成永久离线。
    private static void ShowReloginNotice()
    {
        // When Application.Current is null, the toast is skipped.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { new BottomToastWindow("登录已失效，请重新登录", 4).Show(); }
            catch (Exception ex) { AppLog.Exception("heartbeat-relogin-toast", ex); }
        }));
    }
}
