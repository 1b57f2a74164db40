using System.IO;
using System.Net.Http;

namespace ObneTec.Client.Services;

/// <summary>
/// 内置抠图模型（RMBG-2.0.onnx）的本机存放与下载：先找本机完整模型；没有时从更新服务器下载到 .part，
/// 校验字节数后再换成正式文件。
/// </summary>
public static class WhiteBackgroundModelStore
{
    private const string FileName = "RMBG-2.0.onnx";
    // NativeWhiteBackground refuses any other length before ONNX Runtime reads the file.
    private const long ExpectedBytes = 366_913_548L;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static string ModelDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "models");

    /// <summary>Older clients kept the model beside the program.</summary>
    public static string LegacyModelDirectory => Path.Combine(AppContext.BaseDirectory, "models");

    /// <summary>
    /// The user's own model when one is given (null when that file is missing); otherwise the first complete
    /// built-in model, or null when there is none.
    /// </summary>
    public static string? ResolveLocal(string? explicitPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return File.Exists(explicitPath) ? Path.GetFullPath(explicitPath) : null;
        string? found = null;
        try { found = NativeWhiteBackground.ResolveModelPath(); } catch (FileNotFoundException) { }
        return new[] { found, Path.Combine(ModelDirectory, FileName), Path.Combine(LegacyModelDirectory, FileName) }
            .FirstOrDefault(p => p != null && File.Exists(p) && new FileInfo(p).Length == ExpectedBytes);
    }

    /// <summary>A complete local model, downloaded first when there is none; null when it can't be had. Progress is 0..100.</summary>
    public static async Task<string?> EnsureAsync(Action<string>? log, Action<double>? progress, CancellationToken ct)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        string target = Path.Combine(ModelDirectory, FileName), part = target + ".part";
        try
        {
            if (ResolveLocal(null) is { } local) return local;
            Directory.CreateDirectory(ModelDirectory);
            log?.Invoke("本机没有完整抠图模型，开始下载内置模型（约 349 MB）…");
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var response = await http.GetAsync(OnlineApi.UpdateBaseUrl + "/models/" + FileName, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true))
            {
                var buffer = new byte[1 << 20];
                long done = 0;
                for (int n; (n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    progress?.Invoke(Math.Min(100, done * 100.0 / ExpectedBytes));
                }
            }
            long length = new FileInfo(part).Length;
            if (length != ExpectedBytes)
            {
                log?.Invoke($"下载的抠图模型不完整（{length} 字节，应为 {ExpectedBytes} 字节），已丢弃。");
                return null;
            }
            File.Move(part, target, overwrite: true);
            log?.Invoke("抠图模型已下载并校验：" + target);
            return target;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            or TaskCanceledException && !ct.IsCancellationRequested)
        {
            log?.Invoke("抠图模型下载失败：" + ex.Message);
            return null;
        }
        finally
        {
            // A .part left behind would show the page as still downloading.
            try { File.Delete(part); } catch { }
            Gate.Release();
        }
    }
}
