/*
 * Turns pasted share text into downloaded media. It picks the best-scoring HTTP(S) link from the
 * text and asks either the fixed proxy endpoint or a resolver named in a local JSON config for
 * direct media URLs. It checks those URLs and hands them to BusinessApi for download.
 * ResolveAndDownloadAsync maps UI field names onto the keys ExecuteAsync reads ("share", "mode",
 * "config"); ExecuteAsync then runs link extraction, optional credential loading, resolution and
 * download in that order, reporting 0.12, 0.28 and 1. Config and response bodies are capped at
 * MaxJsonBytes and zeroed after parsing, and failures surface as ShareException carrying a
 * user-facing message.
 */
global using System.Text;
global using System.Text.Json;
global using System.Text.RegularExpressions;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Media;
global using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using System.Text.Encodings.Web;
using Microsoft.Win32;

namespace ObneTec.Client.Services;

public sealed class NativeShareResolver
{
    /// <summary>
    /// 2097152 is 2 * 1024 * 1024, so 2 MiB; the same cap applies to the local config file and to
    /// the resolver's response body.
    /// </summary>
    private const int MaxJsonBytes = 2097152;
    /// <summary>
    /// Read once when the type is initialized, so changing OBNETEC_SHARE_PROXY later has no effect
    /// on a running process.
    /// </summary>
    private static readonly Uri ProxyEndpoint = new(Environment.GetEnvironmentVariable("OBNETEC_SHARE_PROXY") ?? "https://www.share-proxy.example/api/doubao_wm");
    /// <summary>
    /// Match timeout for both patterns; a pathological input raises RegexMatchTimeoutException
    /// instead of scanning without limit.
    /// </summary>
    private static readonly TimeSpan RegexBudget = TimeSpan.FromSeconds(1);
    private static readonly Regex UrlPattern = new(@"https?://[A-Za-z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexBudget);
    /// <summary>
    /// Matches scheme-less links only for the listed TLDs and only when a slash follows, e.g. "打开
    /// v.douyin.com/abc 看看" yields "v.douyin.com/abc"; the lookbehind stops it matching inside an
    /// email address or a longer URL.
    /// </summary>
    private static readonly Regex BarePattern = new(@"(?<![\w@./-])((?:[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?\.)+(?:com|cn|net|org|io|me|co|tv|app|link|xyz|top|vip|online|site|shop|cc|info|biz)/[A-Za-z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexBudget);

    /// <summary>
    /// The executor's entry. The page's 分享链接 is the share when the executor found no share text; with no channel
    /// chosen the proxy resolves it, as the points estimate assumes. The executor reads progress as 0..100.
    /// </summary>
    public Task<NativeShareResult> ResolveAndDownloadAsync(IReadOnlyDictionary<string, string> fields, string outDir, string shareText, int attempts, Action<string>? log, Action<double>? progress, CancellationToken ct)
    {
        // Works on a copy, so the keys added below never reach the caller's dictionary.
        var joined = fields.ToDictionary(p => p.Key, p => p.Value);
        // The indexer overwrites any existing "share" entry, so non-empty shareText wins over the
        // page's link field.
        joined["share"] = shareText.Length > 0 ? shareText : Field(fields, "分享链接");
        // Local mode is chosen when the channel says so or when any config path is filled in, even
        // if the channel names something else.
        bool local = Field(fields, "解析通道") == "本机配置" || Field(fields, "解析配置路径").Length > 0;
        // TryAdd keeps a "mode" or "config" the caller already supplied, so those beat the derived
        // values.
        joined.TryAdd("mode", local ? "local_config_download" : "proxy_download");
        joined.TryAdd("config", Field(fields, "解析配置路径"));
        // ExecuteAsync reports 0..1 and this wrapper scales it, e.g. 0.28 becomes 28. The session
        // token is passed as a delegate, so it is read when BusinessApi calls it rather than now.
        return ExecuteAsync(joined, new BusinessApi(() => App.CurrentUser?.SessionToken ?? ""), outDir, log!, p => progress?.Invoke(p * 100), ct);
    }

    public async Task<NativeShareResult> ExecuteAsync(
        IReadOnlyDictionary<string, string> fields,
        BusinessApi api,
        string outDir,
        Action<string> log,
        Action<double> progress,
        CancellationToken ct)
    {
        // Both wrappers swallow exceptions and tolerate null, so a failing or missing UI callback
        // cannot abort a download already in progress.
        void Log(string text) { try { log?.Invoke(text); } catch { } }
        void Report(double value) { try { progress?.Invoke(value); } catch { } }
        // Field returns the first non-empty trimmed value, so "mode" takes precedence over
        // "share_action".
        string action = Field(fields, "mode", "share_action");
        string share = ExtractShareUrl(Field(fields, "share", "share_url"));
        if (string.IsNullOrWhiteSpace(share)) throw new ShareException("请先粘贴含公开分享链接的文案；仅分享文本不会写入路径或请求。请使用你有权访问的公开链接。");

        Log($"已按分享文本提取 HTTPS 公开链接；未请求或写入分享文本中的路径：{share}");
        LocalCredentials? localCredentials = null;
        // Anything other than exactly "proxy_download", including an empty action, loads local
        // credentials; only then does ResolveAsync use the GET request to the configured resolver.
        if (!string.Equals(action, "proxy_download", StringComparison.Ordinal))
        {
            localCredentials = await ReadCredentialsAsync(
                Field(fields, "config", "custom_config"), ct).ConfigureAwait(false);
            Log(string.Equals(action, "local_config_download", StringComparison.Ordinal)
                ? "准备使用用户已有本机解析配置下载；不会提交凭据到开发者服务。"
                : "准备使用用户已有本机解析配置解析...");
        }
        Report(0.12);
        Media media = await ResolveAsync(share, localCredentials, ct).ConfigureAwait(false);
        Report(0.28);
        // An image set takes priority: when images come back, any video URL in the same response
        // is ignored.
        if (media.Images.Count > 0)
        {
            Log($"已获得 Windows 可清理的无水印直链图集 {media.Images.Count} 张，开始创建任务并下载...");
            var batch = await api.DownloadBusinessImagesAsync(media.Images, outDir, ct).ConfigureAwait(false);
            Report(1);
            // The third value carries the batch's failure count, so a partly failed image set
            // still returns normally.
            return new(batch.Files, $"去水印图集已下载到：{batch.Path}（{batch.DownloadedCount} 项成功，{batch.FailedCount} 项失败）", batch.FailedCount);
        }

        Log("已获得 Windows 可清理的无水印直链，开始创建任务并下载...");
        var video = await api.DownloadNativeShareVideoAsync(media.Video, outDir, ct).ConfigureAwait(false);
        Report(1);
        // Single video path with zero failures; a failed video download does not get here.
        return new([video.Path], $"去水印视频已下载到：{video.Path}（{NativePreviewMedia.ToFileSize(video.Size)}）\n来源：{video.SourceHost}", 0);
    }

    public static string ExtractShareUrl(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // 64 * 1024 characters are allowed before any regex runs; longer text is rejected
        // outright.
        if (text.Length > 64 * 1024) throw new ShareException("分享文本过长，尚未解析。");
        string scanText = text;
        // Invisible characters are stripped only from the scanned copy; the user-visible text is left intact.
        foreach (char hidden in "\u200B\u200C\u200D\uFEFF\u00A0\u3000\u2060")
            scanText = scanText.Replace(hidden.ToString(), "", StringComparison.Ordinal);
        // Full URLs are preferred; bare domains are tried only when no scheme-prefixed URL was
        // found, and are then given https.
        var matches = UrlPattern.Matches(scanText).Select(m => CleanUrl(m.Value)).ToList();
        if (matches.Count == 0)
            matches.AddRange(BarePattern.Matches(scanText).Select(m => "https://" + CleanUrl(m.Groups[1].Value)));
        // Drops non-HTTP schemes and URLs with user info. OrderByDescending is stable, so on a
        // score tie the link appearing first in the text wins; with no survivor the result is "".
        return matches.Where(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" && uri.UserInfo.Length == 0).OrderByDescending(Score).FirstOrDefault() ?? "";
    }

    private static string CleanUrl(string value) => value.Trim().TrimEnd(".,;:!?'\"“”‘’、。，；：！？）】》」』〉<《「『（【".ToCharArray());

    private static int Score(string value)
    {
        var uri = new Uri(value);
        string path = uri.AbsolutePath.ToLowerInvariant();
        int score = uri.Host.Equals("v.douyin.com", StringComparison.OrdinalIgnoreCase) || uri.Host.Contains("iesdouyin", StringComparison.OrdinalIgnoreCase) ? 3 : 0;
        if (new[] { "thread", "video-sharing", "note", "slide", "aweme", "item", "post", "share", "video", "discover" }.Any(path.Contains)) score += 3;
        if (path.Trim('/').Length > 0) score += 2;
        if (uri.Query.Length > 0) score++;
        return score;
    }

    private static async Task<LocalCredentials?> ReadCredentialsAsync(string explicitPath, CancellationToken ct)
    {
        // Quotes are trimmed from an explicit path, which may arrive wrapped in quotes; without
        // one, the GRSAI_CONFIG environment variable is used.
        string? path = explicitPath.Length > 0 ? explicitPath.Trim('"') : Environment.GetEnvironmentVariable("GRSAI_CONFIG");
        // UNC paths are rejected before any file access, so no network share is opened.
        if (!string.IsNullOrWhiteSpace(path) && Path.GetFullPath(path).StartsWith(@"\\", StringComparison.Ordinal))
            throw new ShareException("解析配置必须是本机文件，不读取网络共享或发送 Windows 凭据。");
        // The fallback to config.json applies only when no path is set or the environment-variable
        // path is missing; a missing explicit path is kept and fails the existence check below.
        if (string.IsNullOrWhiteSpace(path) || (explicitPath.Length == 0 && !File.Exists(path)))
        {
            // The executable's folder is tried first, then AppContext.BaseDirectory.
            string dir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            path = Path.Combine(dir, "config.json");
            if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "config.json");
        }
        // Checked again because the fallback path is derived from the install folder, which could
        // itself sit on a share.
        if (path != null && Path.GetFullPath(path).StartsWith(@"\\", StringComparison.Ordinal))
            throw new ShareException("解析配置必须是本机文件，不读取网络共享或发送 Windows 凭据。");
        if (!File.Exists(path)) throw new ShareException("阻塞：没有用户已有本机解析配置。请指定原 config.json 或 GRSAI_CONFIG；不会使用旧内置 key、网关 key 或内置私钥。");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The up-front length check gives an early error; ReadLimitedAsync still enforces the cap
        // in case the file changes while being read.
        if (stream.Length > MaxJsonBytes) throw new ShareException("本机解析配置超出读取预算，尚未发送。");
        byte[] body = await BusinessImages.ReadLimitedAsync(stream, MaxJsonBytes, ct).ConfigureAwait(false);
        try
        {
            using var json = JsonDocument.Parse(body);
            string uid = BusinessApi.String(json.RootElement, "dashen_uid").Trim();
            string key = BusinessApi.String(json.RootElement, "dashen_key").Trim();
            string endpoint = BusinessApi.String(json.RootElement, "dashen_base").Trim();
            if (uid.Length == 0 || key.Length == 0 || endpoint.Length == 0)
                throw new ShareException("阻塞：用户配置缺少 dashen_uid / dashen_key / dashen_base。通用 api_key、qlh_key 等网关凭据不是解析服务凭据，不能安全替用。");
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri))
                throw new ShareException("本机解析服务地址无效，尚未发送。");
            ValidateExternal(endpointUri);
            // ResolveAsync appends its own query string to AbsoluteUri, so a base that already has
            // a query or fragment would produce a malformed request.
            if (endpointUri.Query.Length > 0 || endpointUri.Fragment.Length > 0)
                throw new ShareException("解析服务基址不能包含查询参数、片段或凭据，尚未发送。");
            // Length limits and the control-character ban apply after trimming; uid may be up to
            // 256 characters and key up to 1024.
            if (uid.Length > 256 || key.Length > 1024 || uid.Any(char.IsControl) || key.Any(char.IsControl))
                throw new ShareException("本机解析服务凭据格式无效，尚未发送。");
            return new(endpointUri, uid, key);
        }
        finally
        {
            // Runs on success and on every throw, so the raw config bytes holding the key are
            // cleared either way.
            CryptographicOperations.ZeroMemory(body);
        }
    }

    private static async Task<Media> ResolveAsync(string share, LocalCredentials? credentials, CancellationToken ct)
    {
        // One 90-second deadline linked to the caller's token covers both sending and reading the
        // body; with Timeout set to infinite it is the only time limit.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        // No redirects, cookies, default Windows credentials or system proxy are used.
        // MaxResponseHeadersLength is measured in kilobytes, so this allows 32 KiB of headers.
        using var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            UseProxy = false,
            CheckCertificateRevocationList = true,
            MaxResponseHeadersLength = 32
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        var endpoint = ProxyEndpoint;
        // Local mode sends uid, key and the share URL as escaped query parameters of a GET; proxy
        // mode instead POSTs a JSON body with the URL and session token.
        if (credentials != null)
            endpoint = new Uri(credentials.Endpoint.AbsoluteUri + "?type=dsp&uid=" + Uri.EscapeDataString(credentials.Uid) + "&key=" + Uri.EscapeDataString(credentials.Key) + "&url=" + Uri.EscapeDataString(share));
        using var request = new HttpRequestMessage(credentials == null ? HttpMethod.Post : HttpMethod.Get, endpoint);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0");
        if (credentials == null)
            request.Content = new StringContent(JsonSerializer.Serialize(new { url = share, session_token = App.CurrentUser?.SessionToken ?? "" }), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        // Only 401 gets a dedicated message; every other non-success status reports its numeric
        // code.
        if (!response.IsSuccessStatusCode)
        {
            string message = response.StatusCode == HttpStatusCode.Unauthorized
                ? "豆包去水印需要登录后使用；请先登录再试。"
                : "";
            throw new ShareException(message.Length > 0 ? message
                : $"解析接口 HTTP {(int)response.StatusCode}；未确认解析结果，不跟随重定向或自动重试。");
        }
        // Rejects early when Content-Length is declared too large; a response without that header
        // is still capped by ReadLimitedAsync.
        if (response.Content.Headers.ContentLength is > MaxJsonBytes)
            throw new ShareException("解析响应过大，已停止；不自动重试。");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        byte[] body = await BusinessImages.ReadLimitedAsync(stream, MaxJsonBytes, deadline.Token).ConfigureAwait(false);
        try
        {
            using var json = JsonDocument.Parse(body);
            var media = ParseResponse(json.RootElement, credentials == null);
            // Blocks any media URL that echoes the key, raw or percent-escaped. The Video entry
            // may be "", which never contains the non-empty key.
            if (credentials != null && media.Images.Concat(new[] { media.Video }).Any(url =>
                url.Contains(credentials.Key, StringComparison.Ordinal) ||
                url.Contains(Uri.EscapeDataString(credentials.Key), StringComparison.Ordinal)))
            {
                throw new ShareException("解析响应在媒体地址中包含解析凭据，已阻止转发和下载。");
            }
            return media;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(body);
        }
    }

    /// <summary>
    /// In proxy mode the root must have ok=true and a video_url, and its "raw" object, if present,
    /// becomes the source for the other fields. In local mode the root must carry code 200 and the
    /// root itself is the source.
    /// </summary>
    private static Media ParseResponse(JsonElement root, bool proxy)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new ShareException("解析返回不是 JSON 对象。");
        var source = root;
        string video = "";
        if (proxy)
        {
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                string error = BusinessApi.String(root, "error");
                if (error.Length > 0) throw new ShareException("解析被拒绝：" + error);
                throw new ShareException("解析失败：该通道只返回视频，纯图集会失败；不会伪造图集结果或自动切换。已有独立解析配置时可显式选择“本机配置”。");
            }
            video = BusinessApi.String(root, "video_url");
            if (video.Length == 0) throw new ShareException("解析响应缺少视频地址，不伪造结果。");
            // Switching to "raw" lets an image list or data block from the proxy's inner payload
            // be read below.
            if (root.TryGetProperty("raw", out var raw) && raw.ValueKind == JsonValueKind.Object) source = raw;
        }
        else
        {
            int code = BusinessApi.Integer(root, "code");
            if (code != 200)
            {
                // 300 and 400 are treated as authentication failures and 404 as an unresolvable
                // link; any other non-200 code gets the generic message.
                throw new ShareException(code is 300 or 400
                    ? "用户解析服务鉴权失败；不替换凭据或重试。"
                    : code == 404
                        ? "解析服务无法解析该公开分享链接（可能过期、删除或不受支持）。"
                        : "解析服务未确认成功；不会使用错误响应中的直链。");
            }
        }
        JsonDocument? dataDocument = null;
        try
        {
            // Stays an Undefined element when "data" is missing or is neither object nor string,
            // so ImageList returns no images for it.
            JsonElement working = default;
            if (source.TryGetProperty("data", out var data))
            {
                if (data.ValueKind == JsonValueKind.Object)
                {
                    working = data;
                }
                else if (data.ValueKind == JsonValueKind.String)
                {
                    // "data" may hold JSON encoded as a string; it is parsed into a separate
                    // document, which the finally block disposes after working stops being used.
                    dataDocument = JsonDocument.Parse(data.GetString() ?? "null");
                    working = dataDocument.RootElement;
                }
            }
            // Video precedence: the proxy's video_url, then data's video/url/play_url, then the
            // source's own video/url.
            if (video.Length == 0) video = First(working, "video", "url", "play_url");
            if (video.Length == 0) video = First(source, "video", "url");
            var images = ImageList(working, "images", "image_list");
            // The fallback to the source checks only "images", not "image_list".
            if (images.Count == 0) images = ImageList(source, "images");
            if (video.Length == 0 && images.Count == 0)
                throw new ShareException("解析成功响应没有视频或图集，不伪造下载结果。");
            // Every URL returned, video and images alike, must pass ValidateExternal before
            // anything is downloaded.
            if (video.Length > 0) ValidateMediaUrl(video);
            foreach (string image in images) ValidateMediaUrl(image);
            return new Media(video, images);
        }
        finally
        {
            dataDocument?.Dispose();
        }
    }

    /// <summary>
    /// The first key present with a non-null value decides the outcome: a string gives a one-item
    /// list, an array of up to 200 non-blank strings is deduplicated in order, and any bad entry
    /// fails the whole list. An empty array falls through to the next key.
    /// </summary>
    private static List<string> ImageList(JsonElement root, params string[] keys)
    {
        if (root.ValueKind != JsonValueKind.Object) return [];
        foreach (string key in keys)
        {
            if (!root.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) continue;
            if (value.ValueKind == JsonValueKind.String)
            {
                return string.IsNullOrWhiteSpace(value.GetString()) ? [] : [value.GetString()!];
            }
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 200)
                throw new ShareException("解析图集列表格式异常或超过 200 张预算。");
            var images = new List<string>();
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                    throw new ShareException("解析图集包含无效条目，未开始下载。");
                images.Add(item.GetString()!);
            }
            if (images.Count > 0) return images.Distinct(StringComparer.Ordinal).ToList();
        }
        return [];
    }

    private static string First(JsonElement root, params string[] keys) =>
        keys.Select(k => BusinessApi.String(root, k)).FirstOrDefault(s => s.Length > 0) ?? "";

    /// <summary>
    /// Missing keys and whitespace-only values are skipped; returns "" when no key yields text.
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> fields, params string[] keys) =>
        keys.Select(key => fields.TryGetValue(key, out string? value) ? value?.Trim() ?? "" : "").FirstOrDefault(s => s.Length > 0) ?? "";

    private static void ValidateMediaUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) throw new ShareException("解析媒体地址无效。");
        ValidateExternal(uri);
    }

    private static void ValidateExternal(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length > 0 ||
            uri.Fragment.Length > 0 || uri.IsLoopback || uri.HostNameType != UriHostNameType.Dns ||
            !uri.Host.Contains('.') || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            new[] { ".local", ".localhost", ".internal" }.Any(s => uri.Host.EndsWith(s, StringComparison.OrdinalIgnoreCase)) ||
            IPAddress.TryParse(uri.IdnHost, out _))
            throw new ShareException("分享、解析服务或媒体地址不是无凭据的外部 HTTPS 域名；未发送或下载。");
    }

    /// <summary>
    /// Holds only values already checked by ReadCredentialsAsync; ToString is overridden so
    /// formatting or logging the object does not print the uid or key.
    /// </summary>
    private sealed class LocalCredentials
    {
        public LocalCredentials(Uri endpoint, string uid, string key)
        {
            Endpoint = endpoint;
            Uid = uid;
            Key = key;
        }

        public Uri Endpoint { get; }
        public string Uid { get; }
        public string Key { get; }
        public override string ToString() => "Local share resolver credentials (redacted)";
    }

    /// <summary>
    /// Video is "" when the response holds only an image set; Images may be empty when a video is
    /// present.
    /// </summary>
    private sealed record Media(string Video, IReadOnlyList<string> Images);

    /// <summary>
    /// Private type; outside this class it is caught as a plain Exception, and its message is the
    /// text meant for the user.
    /// </summary>
    private sealed class ShareException : Exception
    {
        public ShareException(string message) : base(message)
        {
        }
    }
}
