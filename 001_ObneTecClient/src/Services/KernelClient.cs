/*
 * Reads the kernel's endpoint JSON into an EndpointInfo and talks to that kernel over HTTP through
 * one HttpClient whose base address is the endpoint's Base and which sends the endpoint's Token as
 * an X-Kernel-Token header on every request. TryConnectAsync returns a client only after the PID
 * check, the health probe and a version read all succeed, and disposes it otherwise. Almost every
 * call turns transport errors, timeouts, cancellation, non-2xx replies and unparseable bodies into
 * null or false instead of throwing; PostShutdownAsync throws instead. JsonDocument results belong
 * to the caller, who must dispose them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services;

/// <summary>endpoint 文件, 由 Python 内核写到下列路径:
///   %LOCALAPPDATA%\AI工具箱\kernel.endpoint.json
/// </summary>
public sealed class EndpointInfo
{
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; }
    public string Token { get; init; } = "";
    public string Base { get; init; } = "";
    public int Pid { get; init; }

    public static EndpointInfo? Load()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AI工具箱", "kernel.endpoint.json");
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            return new EndpointInfo
            {
                Host = root.TryGetProperty("host", out var h) ? h.GetString() ?? "127.0.0.1" : "127.0.0.1",
                Port = root.TryGetProperty("port", out var p) ? p.GetInt32() : 0,
                Token = root.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "",
                Pid = root.TryGetProperty("pid", out var pid) ? pid.GetInt32() : 0,
                Base = root.TryGetProperty("base", out var b) ? b.GetString() ?? "" : ""
            };
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Owns its HttpClient; after Dispose the catch-all methods fail and return null or false.
/// </summary>
public sealed class KernelClient : IDisposable
{
    private readonly HttpClient _http;
    public EndpointInfo Endpoint { get; private set; }

    /// <summary>
    /// Base must be an absolute URI: an empty or relative Base makes the Uri constructor throw
    /// here, before any request is sent. The token header is added once and reused by every later
    /// request, including the health probe.
    /// </summary>
    public KernelClient(EndpointInfo endpoint)
    {
        Endpoint = endpoint;
        var handler = new HttpClientHandler
        {
            UseProxy = false,          // 本地回环: 绕开系统代理
            Proxy = null
        };
        // The 30 s client timeout caps every request; the per-call timeouts in _post and _get
        // fit within it, and the health probe applies its own 5 s limit.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(endpoint.Base),
            Timeout = TimeSpan.FromSeconds(30)   // 总上限, 各调用自设更短超时
        };
        _http.DefaultRequestHeaders.Add("X-Kernel-Token", endpoint.Token);
    }

    /// <summary>极短探测: 调 /api/health, 5s 内无返回 = 内核不可用</summary>
    public async Task<bool> HealthAsync(CancellationToken ct = default)
    {
        try
        {
            // Linking lets either the caller's token or the 5 s limit cancel the probe; both, like
            // a refused connection, end as false through the catch.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var resp = await _http.GetAsync("/api/health", cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>GET /api/version, 返回版本字符串</summary>
    public async Task<string?> VersionAsync(CancellationToken ct = default)
    {
        try
        {
            // Only the caller's token and the 30 s client timeout bound this call.
            using var resp = await _http.GetAsync("/api/version", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // Tries version, then app_version; if neither exists, the raw JSON of the whole body
            // is returned, so any 2xx JSON object yields non-null. A non-string value there, such
            // as a number, makes GetString throw and the result null, as does a root that is not
            // an object.
            if (doc.RootElement.TryGetProperty("version", out var v))
                return v.GetString();
            if (doc.RootElement.TryGetProperty("app_version", out var v2))
                return v2.GetString();
            return doc.RootElement.GetRawText();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>GET /api/license/machine, 返回机器码</summary>
    public async Task<string?> MachineCodeAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync("/api/license/machine", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // 兼容多种格式
            foreach (var key in new[] { "machine_code", "machine", "code" })
            {
                if (doc.RootElement.TryGetProperty(key, out var v))
                    return v.GetString();
            }
            return doc.RootElement.GetRawText();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sends no body and, unlike the other calls, throws on transport failure, cancellation or a
    /// non-2xx status.
    /// </summary>
    public async Task PostShutdownAsync(CancellationToken ct = default)
    {
        using var resp = await _http.PostAsync("/api/shutdown", null, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>POST 一个 JSON 请求到内核, 返回响应的 JsonDocument; 失败返回 null。
    /// 调用方拿到后通过 TryGetProperty 读 code/msg/session_token 等字段。</summary>
    private async Task<JsonDocument?> _post(string url, object body, int timeoutSec = 30, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
            // Serialized with default options, so anonymous-object property names go out as
            // written (old_password, session_token) and null members are sent as JSON null.
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(url, content, cts.Token);
            // A non-2xx reply gives null, the same as a timeout or a body that is not JSON, so
            // callers cannot tell these cases apart.
            if (!resp.IsSuccessStatusCode) return null;
            var s = await resp.Content.ReadAsStringAsync(cts.Token);
            return JsonDocument.Parse(s);
        }
        catch { return null; }
    }

    /// <summary>
    /// GET counterpart of _post with a 15 s default, the same null-on-any-failure rule and a
    /// caller-owned result.
    /// </summary>
    private async Task<JsonDocument?> _get(string url, int timeoutSec = 15, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
            using var resp = await _http.GetAsync(url, cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            var s = await resp.Content.ReadAsStringAsync(cts.Token);
            return JsonDocument.Parse(s);
        }
        catch { return null; }
    }

    /// <summary>POST /api/auth/login -> {code, msg, session_token, username, license}</summary>
    public Task<JsonDocument?> LoginAsync(string username, string password, CancellationToken ct = default) =>
        _post("/api/auth/login", new { username, password }, 30, ct);

    public Task<JsonDocument?> RegisterAsync(string username, string password, CancellationToken ct = default) =>
        _post("/api/auth/register", new { username, password }, 30, ct);

    public Task<JsonDocument?> PhoneRegisterAsync(string phone, string code, string password,
        string username = "", CancellationToken ct = default) =>
        _post("/api/auth/phone_register", new { phone, code, password, username }, 30, ct);

    public Task<JsonDocument?> ChangePasswordAsync(string username, string oldPwd, string newPwd,
        CancellationToken ct = default) =>
        _post("/api/auth/change_password", new { username, old_password = oldPwd, new_password = newPwd }, 30, ct);

    /// <summary>
    /// The reads below differ only in path and timeout: 10 s for the announcement and 15 s for the
    /// rest.
    /// </summary>
    public Task<JsonDocument?> GetAnnouncementAsync(CancellationToken ct = default) =>
        _get("/api/announcement", 10, ct);

    public Task<JsonDocument?> GetWeatherAsync(CancellationToken ct = default) =>
        _get("/api/feed/weather", 15, ct);

    public Task<JsonDocument?> GetNewsAsync(CancellationToken ct = default) =>
        _get("/api/feed/news", 15, ct);

    public Task<JsonDocument?> GetCardTypesAsync(CancellationToken ct = default) =>
        _get("/api/card_types", 15, ct);

    /// <summary>
    /// payType defaults to wxpay; both values are sent unchecked as card_type and pay_type.
    /// </summary>
    public Task<JsonDocument?> CreateOrderAsync(string cardType, string payType = "wxpay",
        CancellationToken ct = default) =>
        _post("/api/pay/create_order", new { card_type = cardType, pay_type = payType }, 30, ct);

    /// <summary>
    /// The session token travels in the JSON body of a POST rather than in the URL.
    /// </summary>
    public Task<JsonDocument?> GetProfileAsync(string sessionToken, CancellationToken ct = default) =>
        _post("/api/auth/profile", new { session_token = sessionToken }, 15, ct);

    /// <summary>激活后把内核里的登录态切到对应会话(产品权限以会话 license 为准)</summary>
    public Task<JsonDocument?> ImportSessionAsync(string sessionToken, string licenseJson,
        string username, CancellationToken ct = default)
    {
        // licenseJson is parsed back into a JsonElement so it is sent as a nested JSON value
        // rather than an escaped string; blank or unparseable text becomes an empty object {}.
        object licenseObj;
        try { licenseObj = string.IsNullOrWhiteSpace(licenseJson) ? new { } :
            JsonSerializer.Deserialize<JsonElement>(licenseJson); }
        catch { licenseObj = new { }; }
        return _post("/api/auth/import_session",
            new { session_token = sessionToken, license = licenseObj, username }, 20, ct);
    }

    /// <summary>
    /// A null username, gender or avatarDataUri is sent as JSON null rather than left out.
    /// </summary>
    public Task<JsonDocument?> SaveProfileAsync(string sessionToken, string? username,
        string? gender, string? avatarDataUri, CancellationToken ct = default) =>
        _post("/api/auth/profile_update",
            new { session_token = sessionToken, username, gender, avatar_data_uri = avatarDataUri },
            20, ct);

    public Task<JsonDocument?> GetCaptchaAsync(CancellationToken ct = default) =>
        _get("/api/auth/captcha", 15, ct);

    public Task<JsonDocument?> SendCodeAsync(string phone, string purpose,
        string captchaToken, string captchaCode, CancellationToken ct = default) =>
        _post("/api/auth/send_code",
            new { phone, purpose, captcha_token = captchaToken, captcha_code = captchaCode },
            20, ct);

    public Task<JsonDocument?> ResetPasswordAsync(string phone, string code, string newPassword,
        CancellationToken ct = default) =>
        _post("/api/auth/reset_password", new { phone, code, new_password = newPassword }, 20, ct);

    /// <summary>
    /// Sends an empty JSON object; only the token header identifies the caller, with no session
    /// token in the body.
    /// </summary>
    public Task<JsonDocument?> LogoutAsync(CancellationToken ct = default) =>
        _post("/api/auth/logout", new { }, 15, ct);

    // ---------- 批量分析 ----------
    public async Task<JsonDocument?> AnalysisListAsync(string keyword = "", CancellationToken ct = default)
    {
        try
        {
            // limit is fixed at 500; a non-empty keyword is escaped and appended, e.g. "a b" gives
            // &keyword=a%20b. A null keyword throws on Length and ends as null. No per-call
            // timeout applies, only ct and the client limit.
            var url = "/api/analysis/list?limit=500" + (keyword.Length > 0 ? "&keyword=" + Uri.EscapeDataString(keyword) : "");
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var s = await resp.Content.ReadAsStringAsync(ct);
            return JsonDocument.Parse(s);
        }
        catch { return null; }
    }

    public async Task<bool> AnalysisDeleteAsync(int rid, CancellationToken ct = default)
    {
        try
        {
            // confirm is always true; success depends on the status code alone, and the body is
            // not read.
            var json = JsonSerializer.Serialize(new { rid, confirm = true });
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync("/api/analysis/delete", content, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ---------- 方案生图(文/图) ----------

    /// <summary>POST /api/tasks/{kind};返回 task_id</summary>
    public async Task<string?> SubmitTaskAsync(string kind, object payload, CancellationToken ct = default)
    {
        try
        {
            // A string payload is sent as-is, as ready-made JSON; any other object is serialized.
            // kind is inserted into the path unescaped.
            string json = payload is string s ? s : JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync($"/api/tasks/{kind}", content, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var s2 = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(s2);
            // Null when the reply lacks task_id; a non-string task_id makes GetString throw and
            // also ends as null.
            return doc.RootElement.TryGetProperty("task_id", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    public Task<JsonDocument?> GetTaskAsync(string tid, CancellationToken ct = default) =>
        _get($"/api/tasks/{tid}", 10, ct);

    /// <summary>流式订阅任务 SSE。onMsg(json) 每收到一条 data 事件;流关闭自动返回。</summary>
    public async Task StreamTaskEventsAsync(string tid, Action<JsonElement> onMsg, CancellationToken ct = default)
    {
        // Every failure, including a non-2xx status from EnsureSuccessStatusCode, is swallowed, so
        // the caller sees a normal return either way.
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive so events can be read while
            // the body is still streaming; it is still bound by the 30 s client timeout.
            using var resp = await _http.GetAsync($"/api/tasks/{tid}/events",
                HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream);
            // Collects the data: payloads of one event; several data lines are joined with no
            // separator.
            var data = new StringBuilder();
            // Ends when the server closes the stream or ct is cancelled; an event still buffered
            // without a closing blank line is dropped.
            while (!reader.EndOfStream && !ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct) ?? "";
                // Only data: lines and blank lines matter; event:, id: and comment lines are
                // ignored.
                if (line.StartsWith("data:", StringComparison.Ordinal))
                    data.Append(line[5..].TrimStart());
                else if (line.Length == 0 && data.Length > 0)
                {
                    // A blank line ends an event: its JSON is parsed, cloned so it outlives the
                    // disposed document, and passed to onMsg.
                    try
                    {
                        using var doc = JsonDocument.Parse(data.ToString());
                        var t = doc.RootElement.TryGetProperty("type", out var tv) ? tv.GetString() : "";
                        onMsg(doc.RootElement.Clone());
                        // done, error and cancelled are final: the method returns right after
                        // delivering one of them.
                        if (t == "done" || t == "error" || t == "cancelled") return;
                    }
                    catch { }
                    // Parse failures and exceptions thrown by onMsg are swallowed; the buffer is
                    // cleared either way, so the next event starts empty.
                    data.Clear();
                }
            }
        }
        catch { }
    }

    public async Task CancelTaskAsync(string tid, CancellationToken ct = default)
    {
        // The status and any error are ignored.
        try { using var resp = await _http.PostAsync($"/api/tasks/{tid}/cancel", null, ct); } catch { }
    }

    /// <summary>尝试连内核。PID 已死 / 探测失败 = 返回 null</summary>
    public static async Task<KernelClient?> TryConnectAsync(EndpointInfo ep, CancellationToken ct = default)
    {
        // Pid 0, which is also the value when the file has no pid, skips the liveness check and
        // goes straight to the probe.
        if (ep.Pid > 0)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id; a process
                // that exists but has exited is rejected as well.
                var p = Process.GetProcessById(ep.Pid);
                if (p.HasExited) return null;
            }
            catch (ArgumentException)
            {
                return null; // process not found
            }
        }
        // Health must pass before the version read; a client that fails either step is disposed,
        // so a returned client has answered both.
        var client = new KernelClient(ep);
        if (!await client.HealthAsync(ct))
        {
            client.Dispose();
            return null;
        }
        var ver = await client.VersionAsync(ct);
        if (ver is null)
        {
            client.Dispose();
            return null;
        }
        return client;
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was built with.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
