using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services;

/// <summary>
/// Image and media bytes to and from the AI service: local files become data URIs within the
/// service's size caps, and result URLs become files.
/// </summary>
internal static class BusinessImages
{
    // A vision image larger than this is re-encoded smaller before it is sent.
    private const long VisionMaxBytes = 4L * 1024 * 1024;
    private const int VisionMaxSide = 2048;
    private const long DownloadMaxBytes = 64L * 1024 * 1024;
    private const long MediaMaxBytes = 32L * 1024 * 1024;

    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = true, UseProxy = false })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    public static Task<string> EncodeVisionAsync(string path, CancellationToken cancellationToken) =>
        EncodeAsync(path, VisionMaxBytes, VisionMaxSide, false, cancellationToken);

    /// <summary>Encodes at most <paramref name="maxSide"/> pixels on the long side, as the probed model takes.</summary>
    public static Task<string> EncodeProbeAsync(string path, int maxSide, CancellationToken cancellationToken) =>
        EncodeAsync(path, VisionMaxBytes, maxSide, true, cancellationToken);

    /// <summary>
    /// Reference images as data URIs: each within <paramref name="imageCapKb"/> (0 = no cap), all of
    /// them together within <paramref name="requestCapKb"/>; nothing is sent when they don't fit.
    /// </summary>
    public static async Task<BusinessPreparedImages> PrepareReferencesAsync(IEnumerable<string> paths, int imageCapKb, int requestCapKb, CancellationToken cancellationToken)
    {
        var images = new List<string>();
        long total = 0, max = 0;
        var cap = imageCapKb > 0 ? imageCapKb * 1024L : long.MaxValue;
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(path)) continue;
            var uri = await EncodeAsync(path, cap, 0, false, cancellationToken).ConfigureAwait(false);
            images.Add(uri);
            total += uri.Length;
            max = Math.Max(max, uri.Length);
        }
        if (total > requestCapKb * 1024L)
            throw BusinessApi.NotSent($"参考图合计 {total / 1024}KB，超出单次上限 {requestCapKb}KB，尚未发送。", "image_request_too_large");
        return new BusinessPreparedImages(images, total, max);
    }

    /// <summary>Audio or images for a video request, as data URIs.</summary>
    public static async Task<string[]> EncodeMediaAsync(IEnumerable<string>? paths, bool audio, CancellationToken cancellationToken)
    {
        var result = new List<string>();
        foreach (var path in paths ?? Array.Empty<string>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(path)) continue;
            if (IsRemote(path)) { result.Add(path); continue; }
            if (!audio) { result.Add(await EncodeAsync(path, MediaMaxBytes, 0, false, cancellationToken).ConfigureAwait(false)); continue; }
            if (new FileInfo(path).Length > MediaMaxBytes) throw BusinessApi.NotSent("音频文件过大，尚未发送。", "media_too_large");
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            var mime = Path.GetExtension(path).ToLowerInvariant() switch { ".wav" => "audio/wav", ".m4a" => "audio/mp4", ".aac" => "audio/aac", _ => "audio/mpeg" };
            result.Add($"data:{mime};base64,{Convert.ToBase64String(bytes)}");
        }
        return result.ToArray();
    }

    /// <summary>
    /// Saves each URL (https or a data URI) into <paramref name="directory"/>. A failed item keeps its
    /// error and the batch goes on; cancelling stops the batch and marks it cancelled.
    /// </summary>
    public static async Task<BusinessImageDownloadBatch> DownloadAsync(IEnumerable<string> urls, string directory, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        var items = new List<BusinessImageDownload>();
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var index = 0;
        foreach (var url in urls)
        {
            if (cancellationToken.IsCancellationRequested) return new BusinessImageDownloadBatch(items, true);
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(300));
                var bytes = await FetchAsync(url, cts.Token).ConfigureAwait(false);
                var ext = ImageExtension(bytes) ?? throw new InvalidDataException("下载内容不是图片");
                var path = Path.Combine(directory, $"{stamp}_{index + 1}{ext}");
                for (var n = 2; File.Exists(path); n++) path = Path.Combine(directory, $"{stamp}_{index + 1}_{n}{ext}");
                await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
                items.Add(new BusinessImageDownload(index, path, null, null));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new BusinessImageDownloadBatch(items, true);
            }
            catch (Exception ex)
            {
                var code = ex switch { OperationCanceledException => "download_timeout", InvalidDataException => "invalid_image", _ => "download_failed" };
                AppLog.Write("business-images", $"download #{index + 1} failed: {code} {ex.Message}");
                items.Add(new BusinessImageDownload(index, null, code, ex.Message));
            }
            index++;
        }
        return new BusinessImageDownloadBatch(items, false);
    }

    /// <summary>Reads the whole stream, refusing more than <paramref name="maxBytes"/>.</summary>
    public static async Task<byte[]> ReadLimitedAsync(Stream stream, long maxBytes, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBytes) throw new InvalidDataException($"内容超过 {maxBytes / 1024}KB 上限");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    internal static async Task<byte[]> FetchAsync(string url, CancellationToken ct)
    {
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var comma = url.IndexOf(',');
            if (comma < 0 || !url[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("不支持的 data URI");
            return Convert.FromBase64String(url[(comma + 1)..]);
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            throw new InvalidDataException("下载地址无效");
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await ReadLimitedAsync(stream, DownloadMaxBytes, ct).ConfigureAwait(false);
    }

    private static bool IsRemote(string path) =>
        path.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    // A file already within the cap (and within the side limit when one is forced) is sent as it
    // is; otherwise it is decoded and re-encoded as JPEG, smaller each round, until it fits.
    private static async Task<string> EncodeAsync(string path, long maxBytes, int maxSide, bool forceSide, CancellationToken ct)
    {
        if (IsRemote(path)) return path;
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        var ext = ImageExtension(bytes) ?? throw BusinessApi.NotSent("不是可识别的图片：" + Path.GetFileName(path), "invalid_image");
        if (bytes.Length <= maxBytes && !forceSide) return DataUri(bytes, ext);
        var side = maxSide > 0 ? maxSide : 4096;
        for (var round = 0; round < 6; round++, side = side * 3 / 4)
        {
            ct.ThrowIfCancellationRequested();
            var jpeg = Reencode(bytes, side);
            if (jpeg.Length <= maxBytes) return DataUri(jpeg, ".jpg");
        }
        throw BusinessApi.NotSent("图片压缩后仍超出上限，尚未发送：" + Path.GetFileName(path), "image_too_large");
    }

    private static byte[] Reencode(byte[] bytes, int maxSide)
    {
        using var input = new MemoryStream(bytes);
        var frame = BitmapFrame.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource source = frame;
        var scale = Math.Min(1.0, maxSide / (double)Math.Max(frame.PixelWidth, frame.PixelHeight));
        if (scale < 1) source = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
        // JPEG has no alpha: transparent pixels are laid on white.
        source = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    private static string DataUri(byte[] bytes, string ext) =>
        $"data:{ext switch { ".png" => "image/png", ".webp" => "image/webp", ".gif" => "image/gif", ".bmp" => "image/bmp", _ => "image/jpeg" }};base64,{Convert.ToBase64String(bytes)}";

    /// <summary>The file extension that the image's magic bytes name, or null when they name none.</summary>
    internal static string? ImageExtension(byte[] b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ".png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ".jpg";
        if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return ".webp";
        if (b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return ".gif";
        if (b.Length >= 2 && b[0] == 'B' && b[1] == 'M') return ".bmp";
        return null;
    }
}
