/*
 * Downloads a remote MP4 over HTTPS into a temporary file in the output directory, checks its size
 * and box structure, and then moves it under a sanitized, timestamped name. DownloadVideoAsync
 * validates the URL with ValidateUri, streams the body through CopyLimitedAsync, and checks the
 * file with ValidateVideoFileAsync, which walks top-level boxes via ReadBoxAsync and descends into
 * moov with HasVideoHandlerAsync. Every failure surfaces as a NativeMediaException carrying a
 * stable code. FindFfmpeg separately searches fixed locations under the application and executable
 * directories and their ancestors for an ffmpeg executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services;

/// <summary>视频下载结果。</summary>
/// <param name="FilePath">已验证的临时 MP4。</param>
/// <param name="Bytes">实际写入字节数。</param>
/// <param name="Container">结构化 MP4 验证结果。</param>
public sealed record NativeVideoDownload(string FilePath, long Bytes, string Container);

/// <summary>媒体失败诊断（稳定 code + log 语义）。</summary>
public sealed class NativeMediaException : Exception
{
    /// <summary>
    /// Code holds the stable failure identifier, such as video_invalid_size or unsafe_video_url, so
    /// callers can branch on it instead of on the message text.
    /// </summary>
    public NativeMediaException(string message, string code) : base(message) => Code = code;
    public string Code { get; }
    /// <summary>
    /// This is a constant true for every instance, so no media failure is marked as retryable.
    /// </summary>
    public bool NoAutoRetry => true;
}

/// <summary>远端 MP4 安全下载与 ffmpeg 定位。
///   安全契约：仅 https，禁内嵌凭证、片段、localhost、可 SSRF 地址
///   （loopback / private / link-local / multicast）。
///   Content-Length 是元数据，非权威上限：按块累计核对 512MB 上限。
/// </summary>
public static class NativeMediaFiles
{
    /// <summary>
    /// 512 MiB is 536,870,912 bytes. It bounds both the advertised Content-Length and the bytes
    /// actually copied or validated.
    /// </summary>
    public const long MaxVideoBytes = 512L * 1024 * 1024;
    public const long MinVideoBytes = 1024;

    public static async Task<NativeVideoDownload> DownloadVideoAsync(
        string url, string outputDirectory, string namePrefix = "视频生成",
        Action<string>? log = null, CancellationToken cancellationToken = default)
    {
        // An unparsable or relative URL fails here, before any directory is created or any network
        // call is made.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) throw Error("视频地址无效。", "browser_video_http_error");
        ValidateUri(uri);
        Directory.CreateDirectory(outputDirectory);
        // The linked source keeps the caller's cancellation and adds one 15-minute budget that is
        // shared by every attempt and redirect.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromMinutes(15));
        var ct = cts.Token;
        Exception? last = null;
        // Each pass either returns the moved file, throws, or takes one validated redirect and
        // loops. A second redirect fails at the check on last below.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // A fresh GUID name per pass, opened with FileMode.CreateNew, means the code never
            // writes into an existing file.
            var tmp = Path.Combine(outputDirectory, ".video-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool delivered = false;
            try
            {
                var (host, ip) = NativeMediaService.EnsureDownloadText(uri.ToString());
                using var client = new HttpClient(new SocketsHttpHandler
                {
                    AllowAutoRedirect = false,
                    MaxAutomaticRedirections = 3,
                    MaxResponseHeadersLength = 64,
                    AutomaticDecompression = DecompressionMethods.None,
                });
                client.Timeout = TimeSpan.FromMinutes(15);
                client.DefaultRequestHeaders.Accept.ParseAdd("video/mp4");
                client.DefaultRequestHeaders.AcceptEncoding.Clear();
                client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");

                var (closedCurrentUri, closedCurrentHost, closedCurrentIp) = (uri, host, ip);
                using var request = new HttpRequestMessage(HttpMethod.Get, closedCurrentUri);
                request.Headers.Host = closedCurrentHost;
                // ResponseHeadersRead returns as soon as headers arrive, so the size and encoding
                // checks run before any body bytes are read.
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                using var _response = response;
                if (response.IsSuccessStatusCode)
                {
                    var final = response.RequestMessage?.RequestUri ?? uri;
                    // Automatic redirects are off, so the URI the response answered must be the
                    // one requested. Any difference is rejected as unsafe.
                    if (final != uri) throw UnsafeUrl();
                    long? length = response.Content.Headers.ContentLength;
                    // A missing Content-Length is null and matches neither pattern, so it passes.
                    // Only a declared length outside 1 KiB to 512 MiB is rejected here.
                    if (length is < MinVideoBytes or > MaxVideoBytes) throw Error("视频大小超出安全范围。", "video_invalid_size");
                    // Only identity encoding is accepted, so the bytes on disk are exactly the
                    // bytes the validator inspects.
                    if (response.Content.Headers.ContentEncoding.Any(v => !v.Equals("identity", StringComparison.OrdinalIgnoreCase))) throw Error("视频内容编码不安全。", "video_invalid_signature");

                    long total = 0;
                    await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                    await using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
                        FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        total = await CopyLimitedAsync(input, output, ct).ConfigureAwait(false);
                        await output.FlushAsync(ct).ConfigureAwait(false);
                    }
                    // When a length was declared, the copied byte count must match it exactly. For
                    // example, 2,000,000 declared but 1,999,000 received counts as a truncated
                    // body.
                    if (length is not null && length.Value != total) throw Error("视频响应体未完整携带。", "video_invalid_size");
                    await ValidateVideoFileAsync(tmp, ct).ConfigureAwait(false);
                    var extension = System.StringComparer.OrdinalIgnoreCase.Equals(Path.GetExtension(tmp), ".webm") ? ".webm" : ".mp4";
                    // Characters invalid in file names are removed, then leading and trailing dots
                    // and spaces are trimmed. For example, "  ..clip/1  " becomes "clip1". A null
                    // prefix falls back to the default.
                    var safePrefix = new string((namePrefix ?? "视频生成").Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim('.', ' ');
                    // An empty or overlong result reverts to the default prefix, so the final name
                    // stays short and non-empty.
                    if (safePrefix.Length is 0 or > 80) safePrefix = "视频生成";
                    var fileName = safePrefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + extension;
                    var target = Path.Combine(outputDirectory, fileName);
                    using (var cleanup = new DeleteOnExitHandle(tmp))
                    {
                        // On a name clash, suffixes -2 through -999 are tried with a freshly read
                        // timestamp, and the first name that is free is taken.
                        if (File.Exists(target)) { for (int i = 2; i < 1000; i++) { var d = Path.Combine(outputDirectory, safePrefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + $"-{i}{extension}"); if (!File.Exists(d)) { target = d; break; } } }
                        if (File.Exists(target)) throw Error("保存目录存在冲突，请稍候重试。", "video_write_failed");
                        File.Move(tmp, target);
                    }
                    // Setting delivered keeps the catch filters and the finally block from
                    // treating the moved file as a temp to delete.
                    delivered = true;
                    return new NativeVideoDownload(target, total, "mp4");
                }
                bool redirect = response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther
                    or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
                // Success returned above, so any non-redirect status fails. A redirect is also
                // refused once last is set, which allows at most one hop.
                if (!redirect || last is not null) throw Error($"视频下载返回 {(int)response.StatusCode}。", "video_http_error");
                var location = response.Headers.Location ?? response.Content.Headers.ContentLocation;
                if (location is null) throw Error("视频下载跳转缺少地址。", "video_http_error");
                // A relative Location is resolved against the current URI before the new target
                // passes ValidateUri.
                var next = new Uri(uri, location);
                if (next.DnsSafeHost == host && ip != IPAddress.None.ToString()) throw UnsafeUrl();
                ValidateUri(next);
                last = Error("视频下载经过了安全校验的受控跳转。", "video_http_error");
                uri = next;
            }
            catch (OperationCanceledException ex) { last = Error("视频下载已取消或超时。", ex.InnerException is TimeoutException ? "video_timeout" : "video_cancelled"); throw last; }
            catch (Exception ex) when (!delivered && (File.Exists(tmp) || Directory.Exists(tmp))) { last = Error(NativeDiagnostics.Redact(ex.Message), "video_write_failed"); throw last; }
            catch (Exception ex) when (!delivered) { last = Error(NativeDiagnostics.Redact(ex.Message), ex is TimeoutException || ex is TaskCanceledException ? "video_timeout" : "video_http_error"); throw last; }
            finally { if (!delivered) { try { File.Delete(tmp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } } }
        }
        throw last ?? Error("视频下载失败。", "video_http_error");
    }

    /// <summary>
    /// The file is read as a sequence of top-level boxes. The first box must be ftyp, and the file
    /// must also contain moov, a non-empty mdat, and at least one video handler.
    /// </summary>
    public static async Task ValidateVideoFileAsync(string path, CancellationToken ct = default)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess | FileOptions.Asynchronous);
        // The same 1 KiB to 512 MiB range applies when the file on disk did not come through
        // DownloadVideoAsync.
        if (file.Length is < MinVideoBytes or > MaxVideoBytes) throw Error("视频大小超出安全范围。", "video_invalid_size");
        byte[] header = new byte[16];
        bool ftyp = false, moov = false, mdat = false, video = false; long end = file.Length; int boxes = 0;
        while (file.Position < end)
        {
            ct.ThrowIfCancellationRequested();
            // The box count is capped, so a file made of many tiny boxes cannot keep the loop
            // running without bound.
            if (++boxes > 100_000) throw InvalidSignature();
            var box = await ReadBoxAsync(file, end, header, ct).ConfigureAwait(false);
            if (boxes == 1 && box.Type != "ftyp") throw InvalidSignature();
            if (box.Type == "ftyp")
            {
                // The ftyp payload must be 8 to 4,096 bytes, and a second ftyp box is rejected.
                if (ftyp || box.End - file.Position < 8 || box.End - file.Position > 4096) throw InvalidSignature();
                var brands = new byte[box.End - file.Position]; await file.ReadExactlyAsync(brands, ct).ConfigureAwait(false);
                // The payload is the major brand, a 4-byte minor version, and then 4-byte
                // compatible brands, so its length must be a multiple of four.
                if (brands.Length % 4 != 0) throw InvalidSignature();
                var knownBrands = new[] { "isom", "iso2", "iso3", "iso4", "iso5", "iso6", "mp41", "mp42", "avc1", "M4V ", "MSNV", "dash", "cmfc", "cmfs" };
                var valid = knownBrands.Contains(Encoding.ASCII.GetString(brands, 0, 4), StringComparer.Ordinal);
                // Reading starts at offset 8 to skip the minor version at offset 4. One known
                // brand anywhere, major or compatible, is enough.
                for (int b = 8; b < brands.Length; b += 4) valid |= knownBrands.Contains(Encoding.ASCII.GetString(brands, b, 4), StringComparer.Ordinal);
                if (!valid) throw InvalidSignature();
                ftyp = true;
            }
            else if (box.Type == "moov")
            {
                moov = true;
                video |= await HasVideoHandlerAsync(file, box.End, 0, ct).ConfigureAwait(false);
            }
            else if (box.Type == "mdat" && box.End > file.Position) mdat = true;
            // Jumping to the box end skips unread payload, whatever the branch consumed.
            file.Position = box.End;
        }
        if (!ftyp || !moov || !mdat || !video) throw InvalidSignature();
    }

    /// <summary>
    /// The search walks moov, then trak at depth 0, then mdia at depth 1, then hdlr at depth 2.
    /// Boxes with any other type or at any other depth are skipped whole.
    /// </summary>
    private static async Task<bool> HasVideoHandlerAsync(FileStream file, long end, int depth, CancellationToken ct)
    {
        // Only depths 0 to 2 are ever passed in, so this bound rejects any other nesting.
        if (depth > 3) throw InvalidSignature();
        byte[] header = new byte[16]; bool found = false; int boxes = 0;
        while (file.Position < end)
        {
            ct.ThrowIfCancellationRequested(); if (++boxes > 10_000) throw InvalidSignature();
            var box = await ReadBoxAsync(file, end, header, ct).ConfigureAwait(false);
            if ((box.Type == "trak" && depth == 0) || (box.Type == "mdia" && depth == 1)) found |= await HasVideoHandlerAsync(file, box.End, depth + 1, ct).ConfigureAwait(false);
            else if (box.Type == "hdlr" && depth == 2)
            {
                // An hdlr payload shorter than 24 bytes is rejected before it is read.
                if (box.End - file.Position < 24) throw InvalidSignature();
                await file.ReadExactlyAsync(header.AsMemory(0, 12), ct).ConfigureAwait(false);
                // The first 12 payload bytes are version and flags, pre_defined, and handler_type.
                // Bytes 8 to 11 equal to "vide" mark a video track.
                found |= header.AsSpan(8, 4).SequenceEqual("vide"u8);
            }
            file.Position = box.End;
        }
        return found;
    }

    /// <summary>
    /// The method reads an 8-byte header holding a big-endian 32-bit size and a 4-character type,
    /// then returns the type and the absolute end offset. The stream is left just past the header.
    /// </summary>
    private static async Task<(string Type, long End)> ReadBoxAsync(FileStream file, long end, byte[] header, CancellationToken ct)
    {
        long start = file.Position;
        if (end - start < 8) throw InvalidSignature();
        await file.ReadExactlyAsync(header.AsMemory(0, 8), ct).ConfigureAwait(false);
        ulong size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header);
        int headerLength = 8;
        // A size of 1 means a 64-bit size follows in the next 8 bytes, and the header grows to 16
        // bytes.
        if (size == 1)
        {
            if (end - file.Position < 8) throw InvalidSignature();
            await file.ReadExactlyAsync(header.AsMemory(8, 8), ct).ConfigureAwait(false);
            size = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8)); headerLength = 16;
        }
        else if (size == 0) size = (ulong)(end - start);
        // The size must cover at least its own header and fit inside the enclosing range. For
        // example, a box at offset 100 with size 50 ends at 150, and only if end is at least 150.
        if (size < (ulong)headerLength || size > (ulong)(end - start)) throw InvalidSignature();
        return (Encoding.ASCII.GetString(header, 4, 4), start + (long)size);
    }

    public static string? FindFfmpeg()
    {
        var roots = new List<string>();
        // Both the application base directory and the executable's directory are searched, each
        // together with up to eight ancestor directories.
        foreach (var raw in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(Environment.ProcessPath) })
        {
            if (raw is null) continue;
            var dir = new DirectoryInfo(raw);
            // Nine iterations cover the directory itself plus eight parents. Duplicates are
            // skipped case-insensitively, so overlapping trees are searched once.
            for (int i = 0; dir is not null && i < 9; dir = dir.Parent, i++)
                if (!roots.Contains(dir.FullName, StringComparer.OrdinalIgnoreCase)) roots.Add(dir.FullName);
        }
        var staticCandidates = new[]
        {
            "ffmpeg_bin/ffmpeg.exe", "ffmpeg.exe", "resources/ffmpeg_bin/ffmpeg.exe", "resources/ffmpeg.exe",
            "native/ffmpeg/ffmpeg.exe", "resources/ffmpeg/bin/ffmpeg.exe", "resources/ffmpeg/ffmpeg.exe",
            "_internal/ffmpeg_bin/ffmpeg.exe", "_internal/resources/ffmpeg_bin/ffmpeg.exe", "_internal/resources/ffmpeg.exe",
            "kernel/AI工具箱内核/ffmpeg_bin/ffmpeg.exe", "kernel/AI工具箱内核/_internal/ffmpeg_bin/ffmpeg.exe",
            "kernel/AI工具箱内核/resources/ffmpeg.exe", "kernel/AI工具箱内核/_internal/resources/ffmpeg.exe"
        };
        // Roots are the outer loop, so a match in a nearer directory wins over any candidate path
        // in a farther one.
        foreach (var root in roots)
            foreach (var relative in staticCandidates)
            {
                var path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(path)) return path;
            }

        // 不从当前工作目录查找，只查应用根、可执行目录及 imageio_ffmpeg 位置。
        foreach (var root in roots)
            foreach (var relative in new[] { "resources/imageio_ffmpeg/binaries", "_internal/imageio_ffmpeg/binaries", "imageio_ffmpeg/binaries", "kernel/AI工具箱内核/_internal/imageio_ffmpeg/binaries" })
            {
                var dir = Path.Combine(root, relative);
                if (!Directory.Exists(dir)) continue;
                try
                {
                    // Within a binaries directory, the alphabetically first file matching
                    // ffmpeg*.exe is returned.
                    var exe = Directory.EnumerateFiles(dir, "ffmpeg*.exe", SearchOption.TopDirectoryOnly)
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                    if (exe is not null) return exe;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        // Null means no candidate exists in any root.
        return null;
    }

    private static void ValidateUri(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps) throw UnsafeUrl();
        if (uri.UserInfo.Length > 0) throw UnsafeUrl(); // 凭证链路
        if (uri.IsLoopback) throw UnsafeUrl();
        if (uri.Fragment.Length > 0) throw UnsafeUrl(); // 片段凭证链路
        if (uri.HostNameType == UriHostNameType.Unknown) throw UnsafeUrl();
        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) throw UnsafeUrl();
        // Only literal IP hosts reach the range checks. Brackets are trimmed so an IPv6 literal
        // parses, and IPv4-mapped IPv6 addresses are checked as IPv4.
        if (IPAddress.TryParse(uri.IdnHost.Trim('[', ']'), out var address))
        {
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            var bytes = address.GetAddressBytes();
            bool unsafeAddress = IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast || address.Equals(IPAddress.IPv6Any)
                || (bytes.Length == 16 && (bytes[0] & 0xfe) == 0xfc)
                || (bytes.Length == 4 && (bytes[0] is 0 or 10 or 127 || bytes[0] >= 224
                || (bytes[0] == 169 && bytes[1] == 254) || (bytes[0] == 192 && bytes[1] == 168)
                || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31)));
            if (unsafeAddress) throw UnsafeUrl();
        }
    }

    private static async Task<long> CopyLimitedAsync(Stream input, Stream output, CancellationToken ct)
    {
        var buffer = new byte[81920]; long total = 0;
        int read; while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The byte count is checked before the write, so no more than MaxVideoBytes are ever
            // written. The first chunk that crosses the limit aborts the copy.
            total += read; if (total > MaxVideoBytes) throw Error("视频实际大小超过 512MB。", "video_invalid_size");
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        return total;
    }
    private static NativeMediaException Error(string message, string code) => new(message, code);
    private static NativeMediaException InvalidSignature() => Error("不是具有视频轨道的完整 MP4 结构，拒绝交付。", "video_invalid_signature");
    private static NativeMediaException UnsafeUrl() => Error("视频地址不是安全 HTTPS 外部地址。", "unsafe_video_url");
}
