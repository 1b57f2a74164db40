/*
 * Talks to the account server for a desktop client: sign-in, device binding, profile, welfare,
 * feedback, orders, licence and configuration. It also parses card and recharge-tier JSON and
 * checks for client updates. Every endpoint wrapper builds a request body and passes it through
 * Post, Get or SendMultipartAsync. These try each base URL in order, sign the request and accept
 * only a 2xx, non-blank, JSON-looking body that passes response signature checking. If no channel
 * succeeds, they try one direct-connection client, then return a parsed JsonDocument or null after
 * logging each failure. The machine code and device signature are hashed from hardware facts on
 * first use and cached in static fields for the rest of the process, then attached to the account
 * calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services;

/// <summary>
/// Every member is static, so the two HttpClient instances and the cached identity strings are
/// shared by all callers for the lifetime of the process.
/// </summary>
public static class OnlineApi
{
    /// <summary>
    /// Sent as client_version in many request bodies. It is also one input to the configuration
    /// cache identity in ConfigSnapshot, so changing it makes previously cached configuration
    /// unreachable.
    /// </summary>
    public const string ClientVersion = "2.1.470";

    // 直连兜底通道：所有域名通道都失败后再尝试
    private const string DirectChannelBase = "https://api.toolsvc.example/hkapi";
    /// <summary>
    /// Handed to DirectConnectHandler.Create when the fallback client is built, so the direct
    /// channel is tied to this host name.
    /// </summary>
    private const string DirectChannelHost = "api.toolsvc.example";

    // OBNETEC_ONLINE_BASE points the client at another account server (a stand-in, say): it is then
    // the only channel, and the direct route is not tried.
    private static readonly string? OnlineBaseSetting = Environment.GetEnvironmentVariable("OBNETEC_ONLINE_BASE") is { } b
        && !string.IsNullOrWhiteSpace(b) ? b.Trim().TrimEnd('/') : null;

    // 通道顺序：主通道在前，备用通道兜底
    private static readonly string[] Channels = OnlineBaseSetting is not null ? new[] { OnlineBaseSetting } : new[]
    {
        "https://www.toolsvc.example/api",    // 主通道
        "https://api.toolsvc.example/hkapi",  // 备用通道
    };

    // ── 直连通道单例 ────────────────────────────────
    private static readonly object _directLock = new();

    /// <summary>直连通道 HttpClient</summary>
    private static HttpClient? _directHttp;
    /// <summary>
    /// Built lazily with double-checked locking. The unlocked read returns quickly once the client
    /// exists, and the ??= inside the lock ensures that two threads racing past the first check
    /// still create only one client.
    /// </summary>
    private static HttpClient DirectHttp
    {
        get
        {
            // Fast path that needs no lock once the client has been created.
            if (_directHttp is not null) return _directHttp;
            lock (_directLock)
            {
                // ??= is needed because another thread may have created the client between the
                // outer check and taking the lock.
                _directHttp ??= new HttpClient(DirectConnectHandler.Create(DirectChannelHost))
                {
                    Timeout = TimeSpan.FromSeconds(60),
                };
            }
            // Read after the lock is released. By then the field is non-null for every caller that
            // reached this point.
            return _directHttp;
        }
    }

    /// <summary>
    /// Builds the main client. It follows redirects, checks certificate revocation and disables any
    /// proxy, so requests go straight to the host even when a system proxy is set. Certificate
    /// acceptance is decided by RequestSigner.ValidateServerCertificate.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            CheckCertificateRevocationList = true,
            UseProxy = false, Proxy = null,
            // 自定义服务端证书校验
            ServerCertificateCustomValidationCallback = RequestSigner.ValidateServerCertificate,
        };
        // The 60-second Timeout is only an outer cap. SendAsync's per-attempt token (30 s for
        // Post, 20 s for Get by default) normally fires first.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Shared by the channel loop, the multipart upload and the update check. The direct fallback
    /// uses DirectHttp instead.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    // ── 机器码：Win32_ComputerSystemProduct.UUID 优先；
    //            取不到回落 C 盘卷序列号，都拿不到才用计算机名 ──
    private static string? _machineCode;

    /// <summary>
    /// Derives a 16-hex-digit machine code from a single hardware source, chosen by precedence:
    /// SMBIOS UUID, then the C: volume serial, then the computer name. Only one source ever
    /// contributes, so a change to that one source changes the code.
    /// </summary>
    public static string MachineCode
    {
        get
        {
            // The first read performs the WMI and volume queries; later reads return the stored
            // string without touching hardware again.
            if (_machineCode is not null) return _machineCode;

            string? uuid = null;
            // Any WMI failure is logged and leaves uuid null, which routes execution to the
            // volume-serial fallback below.
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    var uValue = obj["UUID"]?.ToString()?.Trim();
                    // Takes the first object whose UUID is non-empty after trimming and stops
                    // scanning.
                    if (!string.IsNullOrEmpty(uValue)) { uuid = uValue; break; }
                }
            }
            catch (Exception ex) { AppLog.Exception("wmi-uuid", ex); }

            // Receives exactly one tagged entry, so the later Join with "|" adds no separators
            // here.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(uuid))
                parts.Add("uuid:" + uuid);
            else
            {
                var vol = GetVolumeSerial("C:\\");
                // Zero is GetVolumeSerial's failure value, so a volume whose real serial is zero
                // is also treated as unavailable.
                if (vol > 0)
                {
                    var hex = vol.ToString("X8");
                    // X8 always yields eight upper-case hex digits, so slicing at 4 is in range.
                    // For example, serial 0x1A2B3C4D becomes "vol:1A2B-3C4D".
                    parts.Add("vol:" + hex[..4] + "-" + hex[4..]);
                }
                else
                    parts.Add("node:" + Environment.MachineName);
            }

            // SHA-256 over the UTF-8 text gives 64 upper-case hex characters; keeping the first 16
            // retains 8 bytes of the digest. For example, "uuid:..." hashes and is truncated to
            // something like "9F86D081884C7D65".
            _machineCode = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts))))[..16];
            // The log shows only the source tags (uuid, vol or node), never the raw hardware
            // values.
            AppLog.Write("device", $"machine code = {_machineCode} (parts={string.Join(",", parts.Select(p => p.Split(':')[0]))})");
            return _machineCode;
        }
    }

    /// <summary>卷序列号（取不到返回 0）</summary>
    private static uint GetVolumeSerial(string root)
    {
        // Both buffers hold 64 characters, matching the sizes passed to the native call, so it
        // cannot write past them.
        var volBuf = new StringBuilder(64);
        var fsBuf = new StringBuilder(64);
        // Callers treat 0 as "no serial", so every failure path below must return 0 rather than
        // throw.
        try
        {
            // A false return from the Win32 call means the volume could not be read. The
            // last-error code is not inspected; the method simply reports 0.
            if (!GetVolumeInformationW(root, volBuf, 64, out uint serial, out _, out _, fsBuf, 64))
                return 0;
            return serial;
        }
        // Without kernel32 (Linux) the call throws; that is a failure like any other.
        catch (Exception ex) { AppLog.Exception("volume-serial", ex); return 0; }
    }

    /// <summary>
    /// CharSet.Unicode matches the W (wide-character) entry point, so the string root and the
    /// StringBuilder buffers are marshalled as UTF-16.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformationW(
        string root, StringBuilder volumeName, int volumeNameSize,
        out uint serial, out uint maxComponent, out uint flags,
        StringBuilder fsName, int fsNameSize);

    // ── 设备指纹
    //
    // 采集多维硬件信息拼接 → SHA256 十六进制前 32 位
    //
    // 维度：
    //   ① MachineGuid（注册表）
    //   ② SMBIOS UUID
    //   ③ C 盘卷序列号
    //   ④ CPU 名称
    //   ⑤ 总内存（GB）
    //
    // 采集到的维度不足 2 个时返回空串
    // ========================================================================

    private static string? _deviceSig;

    /// <summary>
    /// Hashes up to five hardware facts into a 32-hex-digit signature. Every source is tried
    /// independently, so any one failing only removes its own entry.
    /// </summary>
    public static string DeviceSig
    {
        get
        {
            // The empty-string result for too few sources is cached too, because "" is not null. A
            // failed collection is therefore not retried in this process.
            if (_deviceSig is not null) return _deviceSig;

            // Entries are appended in a fixed order (mg, uuid, vol, cpu, ram). The hash covers the
            // joined string, so reordering the blocks would change every signature.
            var parts = new List<string>();

            // ① MachineGuid
            try
            {
                // Registry64 makes a 32-bit process read the 64-bit view of the key instead of the
                // redirected one, so both process bitnesses see the same MachineGuid.
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var guid = key?.GetValue("MachineGuid")?.ToString()?.Trim();
                // A missing key or value leaves key or guid null and simply adds nothing.
                if (!string.IsNullOrEmpty(guid)) parts.Add("mg:" + guid);
            }
            catch (Exception ex) { AppLog.Exception("device-sig-mguid", ex); }

            // ② SMBIOS UUID（Win32_ComputerSystemProduct.UUID —— 与 MachineCode 同源）
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    var u = obj["UUID"]?.ToString()?.Trim();
                    // Same WMI query as MachineCode. Only the first non-empty UUID is used.
                    if (!string.IsNullOrEmpty(u)) { parts.Add("uuid:" + u); break; }
                }
            }
            catch (Exception ex) { AppLog.Exception("device-sig-uuid", ex); }

            // ③ C 盘卷序列号
            var v = GetVolumeSerial("C:\\");
            // The serial is written as eight hex digits without the dash that MachineCode inserts.
            // The two identifiers therefore format the same serial differently.
            if (v > 0) parts.Add("vol:" + v.ToString("X8"));

            // ④ 处理器名称
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name FROM Win32_Processor");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    var n = obj["Name"]?.ToString()?.Trim();
                    // Only the first processor's name is used, so a multi-socket machine still
                    // contributes a single cpu entry.
                    if (!string.IsNullOrEmpty(n)) { parts.Add("cpu:" + n); break; }
                }
            }
            catch (Exception ex) { AppLog.Exception("device-sig-cpu", ex); }

            // ⑤ 总内存（GB）
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    if (obj["TotalPhysicalMemory"] is not null)
                    {
                        // Integer division truncates. For example, 17,079,934,976 bytes divided by
                        // 1,073,741,824 gives 15, so a machine reporting just under 16 GB yields
                        // "ram:15".
                        var gb = Convert.ToInt64(obj["TotalPhysicalMemory"]) / (1024 * 1024 * 1024);
                        parts.Add("ram:" + gb.ToString());
                        break;
                    }
                }
            }
            catch (Exception ex) { AppLog.Exception("device-sig-ram", ex); }

            // ↓ 采集到的维度不足 2 个 → 回退空串
            if (parts.Count < 2) { _deviceSig = ""; AppLog.Write("device", $"device sig unavailable (parts={parts.Count})"); return _deviceSig; }

            // Keeps the first 32 of the 64 hex characters, i.e. 16 bytes of the SHA-256 digest.
            _deviceSig = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts))))[..32];
            // As with MachineCode, only the source tags are logged.
            AppLog.Write("device", $"device sig = {_deviceSig} (parts={string.Join(",", parts.Select(p => p.Split(':')[0]))})");
            return _deviceSig;
        }
    }

    // ── 底层：多通道 + 直连兜底的请求发送 ──
    private static async Task<JsonDocument?> SendAsync(
        string endpoint, object? body, bool get = false, int timeoutSec = 30,
        CancellationToken ct = default, bool allowFallback = true)
    {
        // Checked before serializing, so an already-cancelled call does no work.
        ct.ThrowIfCancellationRequested();
        // The body is serialized once. Every channel attempt sends and signs the same UTF-8 text.
        var json = body is null ? null : JsonSerializer.Serialize(body);
        // Collects one "label=cause" entry per failed attempt. It is used only for the final log
        // line, not returned to the caller.
        var reasons = new List<string>();
        int idx = 0;
        // With allowFallback false, only the first channel is tried; CreateOrderAsync relies on
        // this. When OBNETEC_ONLINE_BASE is set, Channels has a single entry anyway.
        foreach (var baseUrl in Channels.Take(allowFallback ? Channels.Length : 1))
        {
            ct.ThrowIfCancellationRequested();
            // Labels follow the position in Channels: index 0 is the main channel and later ones
            // are backups.
            var label = ChannelLabel(idx++);
            try
            {
                // 单通道超时
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source cancels only this attempt when its timeout expires. Cancelling
                // the caller's token cancels it as well.
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));

                using var req = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, baseUrl + endpoint);
                if (json is not null)
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // Sign receives the exact bytes placed in the request content, or null for a GET,
                // so its signature covers what is actually sent.
                RequestSigner.Sign(req, json is null ? null : Encoding.UTF8.GetBytes(json));

                // The response is disposed at the end of the iteration whether the attempt
                // succeeds or fails.
                using var resp = await Http.SendAsync(req, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                // A non-2xx status is recorded as its numeric code and the next channel is tried;
                // the body is never read.
                if (!resp.IsSuccessStatusCode)
                {
                    reasons.Add($"{label}=HTTP {(int)resp.StatusCode}");
                    continue;
                }
                var text = await resp.Content.ReadAsStringAsync(cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                // A blank body counts as a failed channel, not as an empty result.
                if (string.IsNullOrWhiteSpace(text))
                {
                    reasons.Add($"{label}=空响应");
                    continue;
                }
                // 反向代理/CDN 可能以 HTTP 200 返回 HTML 页面 —— 按首字符判定是否为 JSON
                if (!LooksLikeJson(text))
                {
                    // The media type is logged to show what was returned instead of JSON, falling
                    // back to a fixed label when the header is absent.
                    var ct2 = resp.Content.Headers.ContentType?.MediaType ?? "未知类型";
                    reasons.Add($"{label}=返回非JSON（{ct2}）");
                    continue;
                }
                // 响应签名校验：不通过则丢弃该通道响应，继续下一个通道
                if (!RequestSigner.VerifyResponse(resp, Encoding.UTF8.GetBytes(text)))
                {
                    // This message is user-facing advice as well as a log entry. The response is
                    // dropped and the next channel is tried.
                    reasons.Add($"{label}=响应签名校验失败（疑似链路被中间设备插入内容）。（若你正挂着代理/VPN/加速器：请把 toolsvc.example 加入直连规则再试）");
                    continue;
                }
                // Parse throws on malformed JSON even after LooksLikeJson passed. The general
                // catch records that as "JsonException" and moves on. A returned document belongs
                // to the caller, who must dispose it.
                var doc = JsonDocument.Parse(text);
                return doc;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // 调用方取消 → 立即向上传播，不再尝试其他通道
                throw;
            }
            catch (Exception ex)
            {
                // 用户取消触发的异常 → 同样向上抛
                ct.ThrowIfCancellationRequested();
                // A timeout from the per-attempt token lands here rather than in the filtered
                // catch, because the caller's token is not cancelled. It is recorded by type name,
                // for example "TaskCanceledException", and the loop continues.
                reasons.Add($"{label}={ex.GetType().Name}");
            }
        }

        // ── 所有域名通道失败 → 直连兜底（仅在允许兜底时）──
        if (allowFallback && OnlineBaseSetting is null)
        {
            // The fallback runs only after every domain channel has failed, only when fallback is
            // allowed, and only when no override base is configured.
            ct.ThrowIfCancellationRequested();
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));

                // The same endpoint is appended to the fixed direct base, and the request is
                // rebuilt and re-signed exactly as in the loop.
                using var req = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, DirectChannelBase + endpoint);
                if (json is not null)
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                RequestSigner.Sign(req, json is null ? null : Encoding.UTF8.GetBytes(json));

                // Sent through DirectHttp, whose handler comes from DirectConnectHandler, rather
                // than through the shared Http client.
                using var resp = await DirectHttp.SendAsync(req, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                // The same acceptance rules as the channel loop apply here, but written as one
                // if-else chain because there is no next channel to continue to.
                if (!resp.IsSuccessStatusCode)
                    reasons.Add($"直连通道=HTTP {(int)resp.StatusCode}");
                else
                {
                    var t = await resp.Content.ReadAsStringAsync(cts.Token);
                    cts.Token.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(t)) reasons.Add("直连通道=空响应");
                    else if (t.Length > 0 && !LooksLikeJson(t))
                    {
                        // Records the returned media type, as in the channel loop.
                        var cd = resp.Content.Headers.ContentType?.MediaType ?? "未知类型";
                        reasons.Add($"直连通道=返回非JSON（{cd}）");
                    }
                    else if (RequestSigner.VerifyResponse(resp, Encoding.UTF8.GetBytes(t)))
                    {
                        // Even on success, the earlier failure causes are logged so that it stays
                        // visible that the domain channels failed.
                        AppLog.Write("OnlineApi:" + endpoint.Split('?')[0],
                            "域名通道全部失败，IP 直连兜底成功：" + string.Join("；", reasons));
                        // Returned only after the signature check above has passed.
                        return JsonDocument.Parse(t);
                    }
                    else reasons.Add("直连通道=响应签名校验失败");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation propagates at once; it is never reported as a channel
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                // A cancellation that surfaced as a different exception type still propagates when
                // the caller's token is cancelled.
                ct.ThrowIfCancellationRequested();
                // Only the exception type name is kept, never its message.
                reasons.Add($"直连通道={ex.GetType().Name}");
            }
        }

        // Checked before logging, so a cancelled call is not written to the log as a total
        // failure.
        ct.ThrowIfCancellationRequested();
        // Split('?')[0] drops the query string from the log tag, so tokens passed in queries
        // (order_status, license_info, feedback_upload) are not logged. "unknown" appears only if
        // no attempt added a reason.
        AppLog.Write("OnlineApi:" + endpoint.Split('?')[0], "全部通道失败：" + (reasons.Count > 0 ? string.Join("；", reasons) : "unknown"));
        // null is the only failure signal callers receive; the individual causes exist only in the
        // log.
        return null;
    }

    /// <summary>
    /// Index 0 gives "主通道", index 1 gives "备用通道", and index 2 gives "备用通道2".
    /// </summary>
    private static string ChannelLabel(int idx) => idx == 0 ? "主通道" : "备用通道" + (idx > 1 ? idx.ToString() : "");

    /// <summary>判断文本是否以 JSON 起始符开头（跳过前导空白/BOM）。
    /// 合法 JSON 响应以 { 或 [ 开头（可带前导空白）。
    /// internal static 暴露给测试。</summary>
    internal static bool LooksLikeJson(string text)
    {
        foreach (var c in text)
        {
            if (!char.IsWhiteSpace(c) && c != '\uFEFF')
                return c == '{' || c == '[';
        }
        return false;
    }

    /// <summary>
    /// POST with a default 30-second per-attempt timeout, with domain fallback and direct fallback
    /// both enabled.
    /// </summary>
    private static Task<JsonDocument?> Post(string ep, object b, int t = 30, CancellationToken ct = default) => SendAsync(ep, b, false, t, ct);

    /// <summary>
    /// GET with no body and a 20-second default timeout. Because the body is null, Sign receives
    /// null.
    /// </summary>
    private static Task<JsonDocument?> Get(string ep, int t = 20, CancellationToken ct = default) => SendAsync(ep, null, true, t, ct);

    /// <summary>文件上传：multipart 内容走多通道 + 直连兜底</summary>
    private static async Task<JsonDocument?> SendMultipartAsync(
        string endpoint, HttpContent content, int timeoutSec = 60, CancellationToken ct = default)
    {
        // Unlike SendAsync, this path has no allowFallback switch; every channel and the direct
        // fallback are always eligible.
        ct.ThrowIfCancellationRequested();
        var reasons = new List<string>();
        int idx = 0;
        // Iterates the same channel list, so the OBNETEC_ONLINE_BASE override limits uploads to
        // one channel as well.
        foreach (var baseUrl in Channels)
        {
            ct.ThrowIfCancellationRequested();
            var label = ChannelLabel(idx++);
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each attempt gets its own timeout, 60 seconds by default, linked to the caller's
                // token.
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));

                // 每次尝试都把内容复制成字节数组重建 body，便于签名与重试
                using var ms = new MemoryStream();
                // The content is serialized again on every attempt, so it must support repeated
                // serialization. The ByteArrayContent-based form built by UploadFeedbackImageAsync
                // does.
                await content.CopyToAsync(ms, cts.Token);
                var bytes = ms.ToArray();
                using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + endpoint)
                {
                    Content = new ByteArrayContent(bytes),
                };
                // 沿用原内容的 Content-Type（含 multipart boundary）
                req.Content.Headers.ContentType = content.Headers.ContentType;
                // Signs the exact buffered bytes, which is why the body is copied into an array
                // rather than streamed.
                RequestSigner.Sign(req, bytes);

                // Uses the shared client; only the fallback below uses DirectHttp.
                using var resp = await Http.SendAsync(req, cts.Token);
                // The body is read before the status check, so error responses are downloaded in
                // full as well.
                var text = await resp.Content.ReadAsStringAsync(cts.Token);
                cts.Token.ThrowIfCancellationRequested();

                // From here the acceptance checks match SendAsync, each written on one line with
                // continue.
                if (!resp.IsSuccessStatusCode) { reasons.Add($"{label}=HTTP {(int)resp.StatusCode}"); continue; }
                if (string.IsNullOrWhiteSpace(text)) { reasons.Add($"{label}=空响应"); continue; }
                if (!LooksLikeJson(text))
                {
                    var ct2 = resp.Content.Headers.ContentType?.MediaType ?? "未知类型";
                    reasons.Add($"{label}=返回非JSON（{ct2}）");
                    continue;
                }
                if (!RequestSigner.VerifyResponse(resp, Encoding.UTF8.GetBytes(text)))
                {
                    reasons.Add($"{label}=响应签名校验失败（疑似链路被中间设备插入内容）。（若你正挂着代理/VPN/加速器：请把 toolsvc.example 加入直连规则再试）");
                    continue;
                }
                // The returned document is owned by the caller.
                return JsonDocument.Parse(text);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                ct.ThrowIfCancellationRequested();
                // Per-attempt timeouts and network errors are recorded by type name, and the next
                // channel is tried.
                reasons.Add($"{label}={ex.GetType().Name}");
            }
        }
        // 多通道失败后：直连兜底
        ct.ThrowIfCancellationRequested();
        // This if covers the entire try/catch below. With an override base set, the method goes
        // straight to the final log line and returns null.
        if (OnlineBaseSetting is null)
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
            using var ms = new MemoryStream();
            await content.CopyToAsync(ms, cts.Token);
            // The original content is buffered again for the fallback request.
            var bytes = ms.ToArray();
            using var req = new HttpRequestMessage(HttpMethod.Post, DirectChannelBase + endpoint)
            {
                Content = new ByteArrayContent(bytes),
            };
            // Copying the Content-Type keeps the multipart boundary parameter; without it the
            // server could not split the form parts.
            req.Content.Headers.ContentType = content.Headers.ContentType;
            // Signed over the same kind of buffered bytes as the channel attempts.
            RequestSigner.Sign(req, bytes);

            // The direct fallback uses the dedicated DirectHttp client.
            using var resp = await DirectHttp.SendAsync(req, cts.Token);
            var text = await resp.Content.ReadAsStringAsync(cts.Token);
            cts.Token.ThrowIfCancellationRequested();

            // Same acceptance order as above: status, blank body, JSON shape, then signature.
            if (!resp.IsSuccessStatusCode) reasons.Add($"直连通道=HTTP {(int)resp.StatusCode}");
            else if (string.IsNullOrWhiteSpace(text)) reasons.Add("直连通道=空响应");
            else if (!LooksLikeJson(text))
            {
                var ctype = resp.Content.Headers.ContentType?.MediaType ?? "未知类型";
                reasons.Add($"直连通道=返回非JSON（{ctype}）");
            }
            else if (!RequestSigner.VerifyResponse(resp, Encoding.UTF8.GetBytes(text)))
                reasons.Add("直连通道=响应签名校验失败");
            else
            {
                // Logs the earlier failure causes even though the fallback succeeded.
                AppLog.Write("OnlineApi:" + endpoint.Split('?')[0],
                    "多通道失败，IP 直连兜底成功：" + string.Join("；", reasons));
                // Returned only when every check has passed.
                return JsonDocument.Parse(text);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Caller cancellation wins over recording a failure.
            ct.ThrowIfCancellationRequested();
            // Only the exception type name is recorded.
            reasons.Add($"直连通道={ex.GetType().Name}");
        }

        // Prevents a cancelled upload from being logged as a total failure.
        ct.ThrowIfCancellationRequested();
        // The query string, which here contains the session token, is stripped from the log tag.
        AppLog.Write("OnlineApi:" + endpoint.Split('?')[0], "全部通道失败：" + (reasons.Count > 0 ? string.Join("；", reasons) : "unknown"));
        // Callers learn only that the upload failed.
        return null;
    }

    /// <summary>
    /// The anonymous body reads MachineCode and DeviceSig while it is being built. The first call
    /// in a process therefore runs the WMI and registry queries synchronously on the calling
    /// thread, before any network work begins.
    /// </summary>
    public static Task<JsonDocument?> LoginAsync(string username, string password, CancellationToken ct = default) =>
        Post("/login", new { username, password, machine_code = MachineCode, device_sig = DeviceSig, client_version = ClientVersion, platform = "ep" }, ct: ct);

    /// <summary>
    /// Registration sends both device identifiers but no client_version.
    /// </summary>
    public static Task<JsonDocument?> RegisterAsync(string username, string password, CancellationToken ct = default) =>
        Post("/register", new { username, password, machine_code = MachineCode, device_sig = DeviceSig }, ct: ct);

    /// <summary>
    /// A null or blank invite code is sent as an empty string; any other value is trimmed. For
    /// example, " AB12 " becomes "AB12".
    /// </summary>
    public static Task<JsonDocument?> PhoneRegisterAsync(string phone, string code, string password, string username = "", string? inviteCode = null, CancellationToken ct = default) =>
        Post("/phone_register", new
        {
            phone,
            code,
            password,
            machine_code = MachineCode,
            device_sig = DeviceSig,
            username,
            client_version = ClientVersion,
            invite_code = string.IsNullOrWhiteSpace(inviteCode) ? "" : inviteCode.Trim(),
        }, ct: ct);

    /// <summary>
    /// Sends only the session and the passwords, with no device identifiers.
    /// </summary>
    public static Task<JsonDocument?> ChangePasswordAsync(string sessionToken, string oldPwd, string newPwd, CancellationToken ct = default) =>
        Post("/change_password", new { session_token = sessionToken, old_pwd = oldPwd, new_pwd = newPwd, client_version = ClientVersion }, ct: ct);

    /// <summary>
    /// Uses a shorter 15-second per-attempt timeout than the default 30.
    /// </summary>
    public static Task<JsonDocument?> LogoutAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/logout", new { session_token = sessionToken, machine_code = MachineCode, device_sig = DeviceSig }, 15, ct);

    /// <summary>
    /// Also 15 seconds per attempt, and sends the same platform value as LoginAsync.
    /// </summary>
    public static Task<JsonDocument?> HeartbeatAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/heartbeat", new { session_token = sessionToken, machine_code = MachineCode, device_sig = DeviceSig, client_version = ClientVersion, platform = "ep" }, 15, ct);

    /// <summary>重置其他设备的绑定</summary>
    public static Task<JsonDocument?> ResetOtherDevicesAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/reset_other_devices", new { session_token = sessionToken, machine_code = MachineCode, device_sig = DeviceSig }, 20, ct);

    /// <summary>凭短信验证码清除设备绑定</summary>
    public static Task<JsonDocument?> DeviceClearSmsAsync(string phone, string code, CancellationToken ct = default) =>
        Post("/device_clear_sms", new { phone, code, machine_code = MachineCode, device_sig = DeviceSig }, 20, ct);

    /// <summary>获取图形验证码</summary>
    public static Task<JsonDocument?> GetCaptchaAsync(CancellationToken ct = default) => Get("/captcha", ct: ct);

    /// <summary>发送短信验证码：purpose 指定用途，需同时提交图形验证码 token 与答案</summary>
    public static Task<JsonDocument?> SendCodeAsync(string phone, string purpose, string captchaToken, string captchaCode, CancellationToken ct = default, string username = "") =>
        Post("/send_code", new { phone, purpose, captcha_token = captchaToken, captcha_code = captchaCode, client_version = ClientVersion, username }, ct: ct);

    /// <summary>登录验证码校验</summary>
    public static Task<JsonDocument?> LoginVerifyAsync(string username, string code, CancellationToken ct = default) =>
        Post("/login_verify", new { username, code, machine_code = MachineCode, device_sig = DeviceSig, client_version = ClientVersion }, ct: ct);

    /// <summary>验证码找回密码</summary>
    public static Task<JsonDocument?> ResetPasswordAsync(string phone, string code, string newPwd, CancellationToken ct = default) =>
        Post("/reset_password", new
        {
            phone,
            code,
            new_pwd = newPwd,
            machine_code = MachineCode,
            device_sig = DeviceSig,
            client_version = ClientVersion,
        }, ct: ct);

    /// <summary>个人中心资料</summary>
    public static Task<JsonDocument?> GetProfileAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/profile", new { session_token = sessionToken }, 20, ct);

    /// <summary>账号调用统计</summary>
    public static Task<JsonDocument?> GetMyCallStatAsync(string sessionToken, CancellationToken ct = default)
        => Post("/my_call_stat", new { session_token = sessionToken, client_version = ClientVersion }, 25, ct);

    /// <summary>上报本端一次成功调用：kind（gpt_image / glm_text）、图片数、文本数、完成时间（UTC）。</summary>
    public static Task<JsonDocument?> ReportUsageAsync(
        string sessionToken, string kind, long imageCount, long textCount,
        DateTimeOffset completedAtUtc, CancellationToken ct = default)
    {
        // The time is converted to UTC before formatting, so 08:30:00 at offset +08:00 is sent as
        // 00:30:00 on the same day.
        var item = new
        {
            kind,
            image_count = imageCount,
            text_count = textCount,
            completed_at = completedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"),
        };
        // Each call reports one item, wrapped in a one-element items array.
        return Post("/usage_report", new
        {
            session_token = sessionToken,
            client_version = ClientVersion,
            items = new[] { item },
        }, 20, ct);
    }

    /// <summary>我的用量统计</summary>
    public static Task<JsonDocument?> GetMyUsageStatAsync(string sessionToken, CancellationToken ct = default)
        => Post("/my_usage_stat", new { session_token = sessionToken, client_version = ClientVersion }, 20, ct);

    /// <summary>个人资料更新（昵称 / 头像 / 姓名 / 生日 / 性别 任意组合）</summary>
    public static Task<JsonDocument?> UpdateProfileAsync(
        string sessionToken, string? username, string? gender, string? avatar,
        string? realname = null, string? birthday = null, CancellationToken ct = default)
    {
        // 只带非 null 字段
        var body = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
        };
        // Only non-null arguments are added. An empty string is still sent, so "" and null mean
        // different things to the server.
        if (username is not null) body["username"] = username;
        if (realname is not null) body["realname"] = realname;
        if (birthday is not null) body["birthday"] = birthday;
        if (gender is not null) body["gender"] = gender;
        if (avatar is not null) body["avatar"] = avatar;
        // The dictionary keys become the JSON property names when SendAsync serializes it.
        return Post("/profile_update", body, 25, ct);
    }

    /// <summary>福利信息</summary>
    public static Task<JsonDocument?> GetWelfareAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/welfare", new { session_token = sessionToken }, 20, ct);

    /// <summary>每日签到</summary>
    public static Task<JsonDocument?> CheckinAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/checkin", new { session_token = sessionToken }, 20, ct);

    /// <summary>补签：date=yyyy-MM-dd。</summary>
    public static Task<JsonDocument?> CheckinMakeupAsync(string sessionToken, string date, CancellationToken ct = default) =>
        Post("/checkin_makeup", new { session_token = sessionToken, date }, 20, ct);

    /// <summary>幸运大转盘抽奖</summary>
    public static Task<JsonDocument?> WheelDrawAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/wheel_draw", new { session_token = sessionToken }, 25, ct);

    /// <summary>积分明细（page 从 1 开始）</summary>
    public static Task<JsonDocument?> PointsLogAsync(string sessionToken, int page = 1, CancellationToken ct = default) =>
        Post("/points_log", new { session_token = sessionToken, page = Math.Max(1, page) }, 20, ct);

    /// <summary>采集计费：phase=begin / done。</summary>
    public static Task<JsonDocument?> PddCollectChargeAsync(string sessionToken, string gid, string phase, CancellationToken ct = default) =>
        Post("/pdd_collect_charge", new { session_token = sessionToken, gid, phase }, 20, ct);

    /// <summary>兑换商品</summary>
    public static Task<JsonDocument?> RedeemAsync(string sessionToken, int productId, CancellationToken ct = default) =>
        Post("/redeem", new { session_token = sessionToken, product_id = productId }, 20, ct);

    /// <summary>公告列表</summary>
    public static Task<JsonDocument?> GetSiteNewsAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/site_news", new { session_token = sessionToken }, 20, ct);

    /// <summary>公告详情：按 id 获取</summary>
    public static Task<JsonDocument?> GetSiteNewsDetailAsync(string sessionToken, int id, CancellationToken ct = default) =>
        Post("/site_news_detail", new { session_token = sessionToken, id }, 30, ct);

    /// <summary>反馈图片上传：multipart 的 image 字段，session_token 放在查询串。</summary>
    public static Task<JsonDocument?> UploadFeedbackImageAsync(string sessionToken, string filePath, CancellationToken ct = default)
    {
        // The form is built fully in memory before any request is made.
        var mp = new MultipartFormDataContent();
        // Read synchronously. Because this method is not async, a missing or unreadable file
        // throws straight to the caller instead of producing a faulted Task.
        var img = new ByteArrayContent(File.ReadAllBytes(filePath));
        // 文件后缀 → mime
        var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        // The extension is matched case-insensitively, so "photo.JPG" maps to image/jpeg. Any
        // unlisted extension becomes application/octet-stream.
        var mime = ext switch
        {
            "png" => "image/png",
            "jpg" or "jpeg" => "image/jpeg",
            "webp" => "image/webp",
            "gif" => "image/gif",
            _ => "application/octet-stream",
        };
        img.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
        // The part is named "image" and carries the original file name without its directory.
        mp.Add(img, "image", Path.GetFileName(filePath));
        // The token is escaped with Uri.EscapeDataString so that characters like "+" or "&"
        // survive in the query string.
        return SendMultipartAsync($"/feedback_upload?session_token={Uri.EscapeDataString(sessionToken)}", mp, ct: ct);
    }

    /// <summary>反馈提交</summary>
    public static Task<JsonDocument?> SubmitFeedbackAsync(string sessionToken, string title, string content, string[]? images, CancellationToken ct = default) =>
        Post("/feedback_submit", new { session_token = sessionToken, title, content, images }, ct: ct);

    /// <summary>反馈会话列表</summary>
    public static Task<JsonDocument?> GetFeedbackSessionsAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/feedback_sessions", new { session_token = sessionToken }, 20, ct);

    /// <summary>单会话详情：按 id 获取</summary>
    public static Task<JsonDocument?> GetFeedbackSessionAsync(string sessionToken, int id, CancellationToken ct = default) =>
        Post("/feedback_session", new { session_token = sessionToken, id }, ct: ct);

    /// <summary>继续追问：向已有会话追加消息</summary>
    public static Task<JsonDocument?> AppendFeedbackAsync(string sessionToken, int id, string content, string[]? images, CancellationToken ct = default) =>
        Post("/feedback_append", new { session_token = sessionToken, id, content, images }, ct: ct);

    /// <summary>用户主动关闭会话</summary>
    public static Task<JsonDocument?> ResolveFeedbackAsync(string sessionToken, int id, CancellationToken ct = default) =>
        Post("/feedback_resolve", new { session_token = sessionToken, id }, 20, ct);

    /// <summary>删除自己的反馈会话</summary>
    public static Task<JsonDocument?> DeleteFeedbackSessionAsync(string sessionToken, int id, CancellationToken ct = default) =>
        Post("/feedback_session_delete", new { session_token = sessionToken, id }, 20, ct);

    /// <summary>反馈未读数</summary>
    public static Task<JsonDocument?> GetFeedbackUnreadAsync(string sessionToken, CancellationToken ct = default) =>
        Post("/feedback_unread", new { session_token = sessionToken }, 15, ct);

    /// <summary>卡种列表（解析见 ParseCardTypes）</summary>
    public static Task<JsonDocument?> GetCardTypesAsync(CancellationToken ct = default) => Get("/card_types", ct: ct);

    /// <summary>充值档位解析：cards 形态（key=type），跳过 rebind 与 points 不为正的档位；
    /// 每档 = { type, name, price, points, bonus_pct }</summary>
    public static List<RechargeTier> ParseRechargeTiers(JsonElement root)
    {
        // Reads only the object-shaped "cards" form. A root with only a card_types array yields an
        // empty list.
        var tiers = new List<RechargeTier>();
        // A non-object root, such as an array or null, yields an empty list rather than throwing.
        if (root.ValueKind != JsonValueKind.Object) return tiers;
        if (root.TryGetProperty("cards", out var cards) && cards.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in cards.EnumerateObject())
            {
                var type = prop.Name;
                // The rebind entry is skipped whatever its letter case.
                if (string.Equals(type, "rebind", StringComparison.OrdinalIgnoreCase)) continue;
                var v = prop.Value;
                // Points must be a JSON number; any other kind counts as 0 and causes the tier to
                // be skipped below.
                long pts = v.TryGetProperty("points", out var pEl) && pEl.ValueKind == JsonValueKind.Number
                    ? pEl.GetInt64() : 0;
                // Tiers with zero, negative or missing points are dropped.
                if (pts <= 0) continue;
                // A missing or non-string name falls back to the key. For example,
                // {"p1":{"points":1000}} gets the name "p1".
                var name = v.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
                    ? nEl.GetString() ?? type : type;
                // A missing price becomes 0m rather than causing the tier to be skipped.
                decimal price = v.TryGetProperty("price", out var prEl) && prEl.ValueKind == JsonValueKind.Number
                    ? prEl.GetDecimal() : 0m;
                double bonusPct = v.TryGetProperty("bonus_pct", out var bEl) && bEl.ValueKind == JsonValueKind.Number
                    ? bEl.GetDouble() : 0;
                // Days is always 0 here. For example,
                // "p1":{"name":"Basic","price":9.9,"points":1000} becomes
                // RechargeTier("p1","Basic",9.9,1000,0,0).
                tiers.Add(new RechargeTier(type, name, price, pts, bonusPct, 0));
            }
        }
        // Tiers keep the property order of the source object.
        return tiers;
    }

    /// <summary>卡种下拉解析，兼容两种形态：
    /// · cards 形态：key=type
    /// · card_types 形态：数组 { type|card_type|name, name, desc, points, price }
    /// 返回 (type, name, desc)；跳过 rebind</summary>
    public static List<(string Type, string Name, string Desc)> ParseCardTypes(JsonElement root)
    {
        // Only entries with a positive numeric days value are kept, in either input form.
        var list = new List<(string Type, string Name, string Desc)>();
        if (root.ValueKind != JsonValueKind.Object) return list;
        // When "cards" is an object it wins outright, and card_types is never examined.
        if (root.TryGetProperty("cards", out var cards) && cards.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in cards.EnumerateObject())
            {
                var type = prop.Name;
                var v = prop.Value;
                // rebind is excluded case-insensitively before any other checks.
                if (string.Equals(type, "rebind", StringComparison.OrdinalIgnoreCase)) continue;
                // 只保留天数卡（days>0）
                if (!v.TryGetProperty("days", out var dEl) || dEl.ValueKind != JsonValueKind.Number || dEl.GetInt32() <= 0)
                    continue;
                // The name falls back to the key when absent or not a string.
                var name = v.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
                    ? nEl.GetString() ?? type : type;
                var desc = v.TryGetProperty("desc", out var dsEl) && dsEl.ValueKind == JsonValueKind.String
                    ? dsEl.GetString() ?? "" : "";
                // Description precedence is an explicit desc, then points, then price. For
                // example, points 12000 with no desc becomes "12,000 积分", with group separators
                // from the current culture.
                if (desc.Length == 0 && v.TryGetProperty("points", out var ptEl)
                    && ptEl.ValueKind == JsonValueKind.Number && ptEl.GetInt64() > 0)
                    desc = $"{ptEl.GetInt64():N0} 积分";
                // The price element's raw JSON text is used, so 9.90 is shown as "¥9.90".
                if (desc.Length == 0 && v.TryGetProperty("price", out var prEl))
                    desc = $"¥{prEl}";
                // Entries are also dropped if the key is empty.
                if (!string.Equals(type, "rebind", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(type))
                    list.Add((type, name, desc));
            }
            // Returning here keeps the cards form from being merged with an array form.
            return list;
        }
        // The array form is read only when there is no object-shaped cards property.
        if (root.TryGetProperty("card_types", out var ct) && ct.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in ct.EnumerateArray())
            {
                // 与 cards 形态同口径 — 只保留天数卡(days>0)
                bool hasDays = e.TryGetProperty("days", out var dEl) && dEl.ValueKind == JsonValueKind.Number && dEl.GetInt32() > 0;
                // Elements without a positive numeric days value are dropped, matching the cards
                // form.
                if (!hasDays) continue;
                // The first of type, card_type or name that exists supplies the type, even if its
                // value is empty; an empty type is filtered out at the end.
                var t = e.TryGetProperty("type", out var tEl) ? tEl.GetString() ?? ""
                      : e.TryGetProperty("card_type", out var tEl2) ? tEl2.GetString() ?? ""
                      : e.TryGetProperty("name", out var tEl3) ? tEl3.GetString() ?? "" : "";
                // The display name falls back to the resolved type.
                var n = e.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
                    ? nEl.GetString() ?? t : t;
                var d = e.TryGetProperty("desc", out var descEl) && descEl.ValueKind == JsonValueKind.String
                    ? descEl.GetString() ?? "" : "";
                // Because only entries with positive days reach this point, an empty desc becomes
                // a day count such as "30 天".
                if (d.Length == 0 && e.TryGetProperty("days", out var dsEl)
                    && dsEl.ValueKind == JsonValueKind.Number && dsEl.GetInt32() > 0)
                    d = $"{dsEl.GetInt32()} 天";
                if (d.Length == 0 && e.TryGetProperty("points", out var ptEl2)
                    && ptEl2.ValueKind == JsonValueKind.Number && ptEl2.GetInt64() > 0)
                    d = $"{ptEl2.GetInt64():N0} 积分";
                if (d.Length == 0 && e.TryGetProperty("price", out var prEl))
                    d = $"¥{prEl}";
                // The same rebind and empty-type filter as the cards form.
                if (!string.Equals(t, "rebind", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(t))
                    list.Add((t, n, d));
            }
        }
        // Elements keep their array order.
        return list;
    }

    /// <summary>创建支付订单</summary>
    /// <param name="cardType">购买的卡类型</param>
    /// <param name="payType">wxpay / alipay</param>
    /// <param name="phone">可选：绑定购买的手机号</param>
    /// <param name="sessionToken">可选：已登录时传账号 token</param>
    public static Task<JsonDocument?> CreateOrderAsync(string cardType, string payType = "wxpay", string phone = "", string sessionToken = "", CancellationToken ct = default)
    {
        // session_token / phone 非空才带上
        var body = new Dictionary<string, object?>
        {
            ["card_type"] = cardType,
            ["new_device_code"] = "",
            ["pay_type"] = payType,
        };
        // session_token and phone are included only when non-empty, so an anonymous order omits
        // them entirely.
        if (!string.IsNullOrEmpty(sessionToken)) body["session_token"] = sessionToken;
        // The request is then sent with allowFallback false: at most one channel, and no direct
        // fallback.
        if (!string.IsNullOrEmpty(phone)) body["phone"] = phone;
        // 单通道直发 — 不走多通道兜底，避免重复下单
        return SendAsync("/create_order", body, false, 40, ct, false);
    }

    /// <summary>查询订单支付状态</summary>
    public static Task<JsonDocument?> GetOrderStatusAsync(string outTradeNo, string sessionToken = "", CancellationToken ct = default)
    {
        // The argument check throws synchronously, before any request is built.
        if (string.IsNullOrWhiteSpace(outTradeNo))
            throw new ArgumentException("订单号缺失，无法查询支付状态", nameof(outTradeNo));

        // The order number is escaped so that reserved characters cannot alter the query string.
        var endpoint = "/order_status?out_trade_no=" + Uri.EscapeDataString(outTradeNo);
        // The session token is appended only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(sessionToken))
            endpoint += "&session_token=" + Uri.EscapeDataString(sessionToken);
        // Sent as a GET with a 20-second per-attempt timeout and full fallback.
        return Get(endpoint, ct: ct);
    }

    /// <summary>
    /// Requires a session; the token travels in the query string and is escaped.
    /// </summary>
    public static Task<JsonDocument?> GetLicenseInfoAsync(string sessionToken, CancellationToken ct = default)
    {
        // A blank token throws synchronously, so no anonymous licence request is ever sent.
        if (string.IsNullOrWhiteSpace(sessionToken))
            throw new ArgumentException("未登录，无法刷新授权", nameof(sessionToken));
        // The failure log strips this query, so the token is not logged.
        return Get("/license_info?session_token=" + Uri.EscapeDataString(sessionToken), ct: ct);
    }

    /// <summary>公告横幅:未登录也能拉公告(登录页就显示横幅)</summary>
    public static Task<JsonDocument?> GetAnnouncementAsync(CancellationToken ct = default) => Get("/announcement", 15, ct);

    /// <summary>当前登录会话 token（未登录为空串）</summary>
    private static string ConfigSession => App.CurrentUser?.SessionToken ?? "";

    /// <summary>读取客户端配置（使用当前会话、主通道）</summary>
    public static async Task<JsonDocument?> GetClientConfigAsync(bool force = false, CancellationToken ct = default)
    {
        // Uses the current user's token, or an empty string when nobody is signed in, together
        // with the primary channel.
        return await GetClientConfigAsync(ConfigSession, BusinessChannel.Primary, force, ct);
    }

    public static async Task<JsonDocument?> GetClientConfigAsync(
        string sessionToken,
        BusinessChannel channel = BusinessChannel.Primary,
        bool force = false,
        CancellationToken ct = default)
    {
        try
        {
            // A new BusinessApi is created for each call and disposed when the method returns. Its
            // getter always returns the token passed in.
            using var businessApi = new BusinessApi(() => sessionToken, channel);
            // ConfigureAwait(false) means the rest of the method may run on a thread-pool thread.
            var result = await businessApi.GetClientConfigAsync(force, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Values is re-parsed into a new JsonDocument that the caller owns, independent of the
            // disposed BusinessApi.
            return JsonDocument.Parse(result.Values.GetRawText());
        }
        catch (BusinessApiException ex)
        {
            // Only BusinessApiException is turned into null. Any other exception, including
            // cancellation, propagates to the caller.
            AppLog.Write("client-config", $"配置读取失败：{ex.Code}");
            // A null result means the configuration could not be read; the error code is logged.
            return null;
        }
    }

    /// <summary>
    /// Reads the cache without any network call. A null token means the current session. Reading
    /// MachineCode here can trigger its first hardware query.
    /// </summary>
    private static BusinessConfiguration? ConfigSnapshot(string? sessionToken, BusinessChannel channel)
        => ClientConfigurationCache.Peek(BusinessApi.ConfigIdentity(
            channel, sessionToken ?? ConfigSession, MachineCode, ClientVersion));

    /// <summary>有缓存配置时用服务端值，没有时按空配置处理</summary>
    public static List<string> OptionLabels(string configKey, string? sessionToken = null, BusinessChannel channel = BusinessChannel.Primary)
        => (ConfigSnapshot(sessionToken, channel) ?? SpecialOnlyConfig).OptionLabels(configKey).ToList();

    /// <summary>
    /// Without a cached snapshot, the empty SpecialOnlyConfig decides the default.
    /// </summary>
    public static string OptionDefault(string configKey, string? current = null, string? sessionToken = null, BusinessChannel channel = BusinessChannel.Primary)
        => (ConfigSnapshot(sessionToken, channel) ?? SpecialOnlyConfig).OptionDefault(configKey, current);

    /// <summary>
    /// Returns the fixed status "unavailable_special_only" when nothing is cached, rather than
    /// asking the empty configuration.
    /// </summary>
    public static string OptionStatus(string configKey, string? sessionToken = null, BusinessChannel channel = BusinessChannel.Primary)
        => ConfigSnapshot(sessionToken, channel)?.OptionStatus(configKey) ?? "unavailable_special_only";

    public static PointCosts PointCosts(string? sessionToken = null, BusinessChannel channel = BusinessChannel.Primary)
    {
        // A cache miss is not an error; the empty configuration's PointCosts is used instead.
        var snapshot = ConfigSnapshot(sessionToken, channel);
        // The result comes from either the cached snapshot or the empty fallback, never from a
        // fresh fetch.
        return (snapshot ?? SpecialOnlyConfig).PointCosts;
    }
    // ── 预取：登录成功后读一次 client_config 填充缓存 ──
    public static async Task PrefetchConfigAsync()
    {
        // The parsed document is not used and is disposed at once. A null result is allowed
        // because using accepts null.
        using var doc = await GetClientConfigAsync().ConfigureAwait(false);
    }

    /// <summary>检查客户端新版：依次读取版本信息 JSON（version / notes / url）；
    /// 返回 (hasUpdate, latestVersion, notes, url)，全部失败返回 null。</summary>
    public static async Task<(bool hasUpdate, string latest, string notes, string url)?> CheckUpdateAsync(string localVersion, CancellationToken ct = default)
    {
        // URLs are tried in order. The first one that yields a non-empty version wins, and a
        // failure at any URL is logged before moving on.
        foreach (var url in UpdateJsonUrls)
        {
            try
            {
                // 单个地址最多等待 20 秒
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each URL gets at most 20 seconds, and the caller's token still cancels the whole
                // check.
                cts.CancelAfter(TimeSpan.FromSeconds(20));
                // Fetched through the shared Http client without RequestSigner signing or response
                // verification.
                var text = await Http.GetStringAsync(url, cts.Token);
                // A blank body moves on to the next URL.
                if (string.IsNullOrWhiteSpace(text)) continue;
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // A version property that is not a string makes GetString throw; the catch logs it
                // and the next URL is tried.
                var latest = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
                var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
                // A missing or empty version is treated as unusable, and the next URL is tried.
                if (string.IsNullOrEmpty(latest)) continue;
                var dl = root.TryGetProperty("url", out var d) && d.ValueKind == JsonValueKind.String
                    ? d.GetString() ?? "" : "";
                // Only a link starting with "http" is accepted. For example, "/pkg.zip" or an
                // empty url is replaced by DownloadPageUrl.
                var finalDl = string.IsNullOrEmpty(dl) ? DownloadPageUrl : (dl.StartsWith("http") ? dl : DownloadPageUrl);
                // hasUpdate is true only when the remote version is newer. An equal or older
                // version still returns a tuple, with hasUpdate false.
                return (CompareVersions(latest, localVersion) > 0, latest, notes, finalDl);
            }
            catch (Exception ex) { AppLog.Exception("CheckUpdate:" + url, ex); }
        }
        // null means that no URL produced a usable version.
        return null;
    }

    /// <summary>更新文件托管地址与下载页</summary>
    // OBNETEC_UPDATE_BASE points the updater at another update server (a stand-in, say).
    private static readonly string? UpdateBaseSetting = Environment.GetEnvironmentVariable("OBNETEC_UPDATE_BASE")?.TrimEnd('/');
    /// <summary>
    /// Only a trailing slash is removed from the environment value, and the fixed default is used
    /// when the variable is unset.
    /// </summary>
    public static readonly string UpdateBaseUrl = UpdateBaseSetting ?? "https://updates.toolsvc.example/update";
    /// <summary>
    /// The download page is derived from whichever base was chosen, so the override also moves the
    /// fallback link in CheckUpdateAsync.
    /// </summary>
    public static readonly string DownloadPageUrl = UpdateBaseUrl + "/index.html";

    /// <summary>版本信息 JSON：主入口 + 备份线</summary>
    private static readonly string[] UpdateJsonUrls = UpdateBaseSetting is not null ? new[] { UpdateBaseSetting + "/version.json" } : new[]
    {
        "https://updates.toolsvc.example/update/version.json",   // 主入口
        "https://mirror.toolsvc.example/releases/download/latest/version.json",   // 备份线
    };

    // 无缓存配置时使用的空配置（Values={}）
    private static readonly BusinessConfiguration SpecialOnlyConfig = new(JsonSerializer.SerializeToElement(new { }));

    /// <summary>充值档位</summary>
    public sealed record RechargeTier(string Type, string Name, decimal Price, long Points, double BonusPct, int Days)
    {
        /// <summary>
        /// The "0.#" format keeps at most one decimal: 9.9 gives "9.9 元" and 10 gives "10 元".
        /// </summary>
        public string PriceText => Price.ToString("0.#") + " 元";
        /// <summary>
        /// N0 uses the current culture's grouping; for example, 12000 gives "12,000 积分" under
        /// en-US.
        /// </summary>
        public string PointsText => Points.ToString("N0") + " 积分";
        /// <summary>
        /// Only a positive bonus counts; zero or negative values hide the bonus.
        /// </summary>
        public bool HasBonus => BonusPct > 0;
        /// <summary>
        /// For example, a BonusPct of 15 gives "+15%", and 7.5 gives "+7.5%".
        /// </summary>
        public string BonusText => "+" + BonusPct.ToString("0.#") + "%";
    }

    // ---- 版本比较（支持 1.2.3 / v1.2.3 / 带构建后缀）----
    public static int CompareVersions(string a, string b)
    {
        // "v2.10.3-beta" becomes "2.10.3" and then [2,10,3]. A non-numeric piece such as "x"
        // counts as 0.
        int[] P(string s) => s.TrimStart('v', 'V')
            .Split(new[] { '-', '+' })[0]
            .Split('.')
            .Select(p => int.TryParse(p, out var n) ? n : 0)
            .ToArray();

        // Parsed once per argument before the loop.
        var pa = P(a);
        var pb = P(b);
        // The shorter version is padded with zeros, so "1.2" and "1.2.0" compare equal.
        var max = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < max; i++)
        {
            int va = i < pa.Length ? pa[i] : 0;
            int vb = i < pb.Length ? pb[i] : 0;
            // Returns the difference of the first unequal part, not just -1 or 1. Components
            // compare numerically, so "2.10" against "2.9" gives 10 - 9 = 1.
            if (va != vb) return va - vb;
        }
        // Zero means every compared part matched after padding.
        return 0;
    }
}
