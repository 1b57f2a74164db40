using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ObneTec.Client.Services;

/// <summary>
/// 提示词反推：读出原视频的时长，按 10 秒一段各取一帧关键画面，连同新产品信息交给多模态模型，
/// 逐段写出「画面提示词 + 口播」（页面按「第N段（a-b秒）｜…」分卡片）。原视频只读；分帧图默认不交付，
/// 只有「图片结构化」时才随文本保存。
/// </summary>
public sealed class NativeVideoReverse
{
    private const int SegmentSeconds = 10;
    private const double MaxDurationSeconds = 20 * 60;
    // One request carries at most this many frames; longer videos share them out evenly across the segments.
    private const int MaxFrames = 12;
    private static readonly Regex DurationPattern = new(@"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)", RegexOptions.CultureInvariant);

    /// <param name="videoPath">The video to read instead of the 视频路径 field; a local file or an https address.</param>
    /// <param name="ffmpegPath">The ffmpeg to run instead of the one <see cref="NativeMediaFiles.FindFfmpeg"/> finds.</param>
    /// <param name="progress">0..100.</param>
    /// <param name="status">The AI service's wait messages.</param>
    public async Task<NativeVideoReverseResult> ReverseAsync(
        IReadOnlyDictionary<string, string> fields, string outputDirectory, BusinessApi api, string prefix, bool structured,
        string? videoPath, string? ffmpegPath, Action<string>? log, Action<double>? progress, CancellationToken ct,
        IProgress<string>? status = null, Action<string>? onFile = null)
    {
        var work = Path.Combine(Path.GetTempPath(), "obnetec-reverse-" + Guid.NewGuid().ToString("N"));
        double duration = 0;
        var segments = 0;
        NativeVideoReverseResult Failed(string message, string code, BusinessRequestState? state = null, string? taskId = null)
        {
            log?.Invoke(message);
            return new NativeVideoReverseResult(message, Array.Empty<string>(), outputDirectory, duration, segments, false, "failed", code, state, taskId) { Error = message };
        }
        try
        {
            var video = (videoPath ?? NativePromptRules.Field(fields, "视频路径")).Trim().Trim('"');
            var product = NativePromptRules.Field(fields, "产品名称", "产品名");
            if (video.Length == 0) return Failed("请先选择要反推的视频。", "missing_video");
            if (product.Length == 0) return Failed("请填写产品名称。", "missing_product");
            var ffmpeg = ffmpegPath ?? NativeMediaFiles.FindFfmpeg();
            if (ffmpeg is null || !File.Exists(ffmpeg)) return Failed("未找到 ffmpeg（应随程序放在 ffmpeg_bin\\ffmpeg.exe），无法读取视频。", "ffmpeg_missing");
            Directory.CreateDirectory(work);
            if (video.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke("正在下载视频…");
                video = (await NativeMediaFiles.DownloadVideoAsync(video, work, "反推原片", log, ct).ConfigureAwait(false)).FilePath;
            }
            if (!File.Exists(video)) return Failed("视频文件不存在：" + video, "missing_video");
            if (new FileInfo(video).Length > NativeMediaFiles.MaxVideoBytes) return Failed("视频超过 512MB，请先压缩或截取。", "video_invalid_size");

            var probe = await RunAsync(ffmpeg, ["-hide_banner", "-i", video], ct).ConfigureAwait(false);
            var match = DurationPattern.Match(probe);
            if (!match.Success) return Failed("无法读取视频时长，文件可能已损坏或不是视频。", "video_invalid_signature");
            duration = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 3600 + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                + double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            if (duration <= 0 || duration > MaxDurationSeconds) return Failed("视频时长需在 20 分钟以内。", "video_too_long");
            segments = (int)Math.Ceiling(duration / SegmentSeconds);
            log?.Invoke($"视频时长 {duration:0.#} 秒，按 {SegmentSeconds} 秒一段共 {segments} 段。");
            progress?.Invoke(10);

            // One frame from the middle of each chosen segment.
            var frames = new List<(int Segment, string Path)>();
            var picks = Enumerable.Range(0, Math.Min(segments, MaxFrames)).Select(i => i * segments / Math.Min(segments, MaxFrames)).Distinct().ToList();
            foreach (var segment in picks)
            {
                ct.ThrowIfCancellationRequested();
                var start = segment * SegmentSeconds;
                var at = start + (Math.Min(duration, start + SegmentSeconds) - start) / 2;
                var frame = Path.Combine(work, $"frame_{segment + 1:000}.jpg");
                await RunAsync(ffmpeg, ["-hide_banner", "-loglevel", "error", "-ss", at.ToString("0.###", CultureInfo.InvariantCulture), "-i", video,
                    "-frames:v", "1", "-vf", "scale='min(640,iw)':-2", "-q:v", "4", "-y", frame], ct).ConfigureAwait(false);
                if (File.Exists(frame)) frames.Add((segment, frame));
                progress?.Invoke(10 + 30.0 * frames.Count / picks.Count);
            }
            if (frames.Count == 0) return Failed("没能从视频中取出画面。", "video_frames_failed");
            log?.Invoke($"已取 {frames.Count} 帧关键画面，正在请求模型反推…");

            var config = await api.GetClientConfigAsync(false, ct).ConfigureAwait(false);
            var liquid = NativePromptRules.Field(fields, "液体倒出方式");
            // The page's 产品名称 is "用于复用同名调研": the newest same-named analysis gives the selling points.
            var research = new NativeResearchStore().GetLatestReport(product);
            log?.Invoke(research.Length == 0 ? "未找到同名研究报告；按产品名称改写。" : "已读取同名最新研究报告。");
            var request = BuildRequest(product, liquid, NativePromptRules.ResolveOption(config, "liquid_options", liquid),
                config.Prompt("pg_voiceover_rules"), config.Prompt("sw_ad_compliance"), duration, segments, frames.Select(f => f.Segment + 1).ToList(), research);
            var messages = new[]
            {
                BusinessChatMessage.Text("system", "你是短视频提示词反推助手：看懂原视频每一段的画面与口播节奏，按新产品改写成可直接交给视频模型的真人分段提示词。"),
                await BusinessChatMessage.VisionAsync(request, frames.Select(f => f.Path), ct).ConfigureAwait(false),
            };
            progress?.Invoke(50);
            var reply = await api.ChatAsync(messages, "multimodal", progress: status, cancellationToken: ct).ConfigureAwait(false);
            var text = reply.Content.Trim();

            Directory.CreateDirectory(outputDirectory);
            var name = SafeName(prefix) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var files = new List<string>();
            var textPath = Path.Combine(outputDirectory, name + ".txt");
            for (var i = 2; File.Exists(textPath); i++) textPath = Path.Combine(outputDirectory, $"{name}-{i}.txt");
            await File.WriteAllTextAsync(textPath, text, new UTF8Encoding(false), ct).ConfigureAwait(false);
            files.Add(textPath);
            onFile?.Invoke(textPath);
            if (structured)
            {
                var frameDir = Directory.CreateDirectory(Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(textPath) + "-分帧")).FullName;
                foreach (var (segment, path) in frames)
                {
                    var target = Path.Combine(frameDir, $"第{segment + 1}段.jpg");
                    File.Copy(path, target, true);
                    files.Add(target);
                    onFile?.Invoke(target);
                }
            }
            progress?.Invoke(100);
            log?.Invoke("反推完成：" + textPath);
            return new NativeVideoReverseResult(text, files, outputDirectory, duration, segments, false, VideoPath: video);
        }
        catch (BusinessApiCancellationException ex)
        {
            return new NativeVideoReverseResult(ex.Message, Array.Empty<string>(), outputDirectory, duration, segments, true, "cancelled", "cancelled", ex.RequestState, ex.TaskId);
        }
        catch (OperationCanceledException)
        {
            return new NativeVideoReverseResult("已取消。", Array.Empty<string>(), outputDirectory, duration, segments, true, "cancelled", "cancelled", BusinessRequestState.NotSent);
        }
        catch (BusinessApiException ex)
        {
            return Failed(ex.Message, ex.Code, ex.RequestState, ex.TaskId);
        }
        catch (NativeMediaException ex)
        {
            return Failed(ex.Message, ex.Code);
        }
        finally
        {
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The request: the new product, the rules from the service, and one line per segment to fill in.</summary>
    private static string BuildRequest(string product, string liquid, string liquidText, string voiceoverRules, string compliance, double duration, int segments, IReadOnlyList<int> framed, string research)
    {
        var lines = new List<string>
        {
            $"原视频时长 {duration:0.#} 秒，按 {SegmentSeconds} 秒一段，共 {segments} 段；随消息附上第 {string.Join("、", framed)} 段的关键画面（按段序）。",
            $"新产品：{product}。把原片里的产品、卖点和口播全部换成这个产品，保留原片的镜头节奏、人物动作和口播结构。",
        };
        if (research.Length > 0) lines.Add("同名产品调研（卖点与口播以此为准）：\n" + research.Trim());
        if (liquidText.Length > 0) lines.Add($"液体倒出方式：{liquid}（{liquidText}）");
        foreach (var rule in new[] { voiceoverRules, compliance }.Where(r => !string.IsNullOrWhiteSpace(r))) lines.Add(rule.Trim());
        lines.Add("逐段输出，每段一行，格式严格如下（不要输出其它内容）：");
        for (var i = 0; i < segments; i++)
            lines.Add($"第{i + 1}段（{i * SegmentSeconds}-{(int)Math.Ceiling(Math.Min(duration, (i + 1) * SegmentSeconds))}秒）｜画面提示词：…｜口播：…");
        return string.Join("\n", lines);
    }

    private static async Task<string> RunAsync(string ffmpeg, IEnumerable<string> arguments, CancellationToken ct)
    {
        var info = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new NativeMediaException("ffmpeg 无法启动。", "ffmpeg_failed");
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { try { process.Kill(true); } catch (InvalidOperationException) { } throw; }
        await stdout.ConfigureAwait(false);
        return await stderr.ConfigureAwait(false);
    }

    private static string SafeName(string prefix)
    {
        var safe = new string((prefix ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim('.', ' ');
        return safe.Length is 0 or > 80 ? "提示词反推" : safe;
    }
}
