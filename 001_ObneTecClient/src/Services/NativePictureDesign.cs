using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ObneTec.Client.Services;

/// <summary>One scene of a product-replace run; a skipped scene was never sent.</summary>
public sealed record NativePictureItem(int InputIndex, string Scene, string? FilePath, string Message, bool Succeeded,
    bool Skipped = false, BusinessRequestState? RequestState = null, string? ErrorCode = null, string? TaskId = null);

public sealed record NativePictureResult(IReadOnlyList<string> Files, IReadOnlyList<string> ReviewFiles,
    IReadOnlyList<NativePictureItem> Items, string OutputDirectory, bool Cancelled)
{
    public int FailureCount => Items.Count(item => !item.Succeeded && !item.Skipped);
    public string Summary => $"产品图替换：{(Cancelled ? "已停止" : "处理结束")}，场景 {Items.Count} 张，交付 {Files.Count} 张{(FailureCount == 0 ? "" : $"，{FailureCount} 张未出图")}。保存位置：{OutputDirectory}";
    public string FailureText => string.Join(Environment.NewLine, Items.Where(item => !item.Succeeded)
        .Select(item => $"第 {item.InputIndex + 1} 张（{Path.GetFileName(item.Scene)}）：{item.Message}{(item.TaskId == null ? "" : "（任务 " + item.TaskId + "）")}"));
}

/// <summary>
/// 产品图替换：把产品图放进每张场景图。每张场景先识图读出原包装的瓶型与净含量，本地按
/// <see cref="PasteFitStrategy"/> 判定要不要按大差异重绘，再连同实测宽高比、固有色约束一起出图，云端直出第一张。
/// 主模板来自云端 prod_replace，空白即拦截。
/// </summary>
public sealed class NativePictureDesign
{
    private const string ReadQuestion = "第一张是场景图，第二张是要放进场景的新产品图。只回答下面三行，不要别的文字：\n" +
        "旧包装：场景里原来那只主展示产品的包装类，只能是 细高瓶、常规瓶、宽桶、罐、袋 之一，看不出写 未知\n" +
        "旧容量：场景里原产品能读到的净含量，如 500ml，读不到写 未知\n" +
        "新容量：新产品包装上的净含量，读不到写 未知";

    /// <summary>
    /// NativeTaskExecutor's call form. <paramref name="candidates"/> images at most are kept per
    /// scene and <paramref name="downloadTimeoutSeconds"/> bounds each download; the backfill and
    /// status slots are not used by this kind. Progress is reported in 0..100.
    /// </summary>
    public async Task<NativePictureResult> ReplaceProductAsync(IReadOnlyDictionary<string, string> fields, string outDir, BusinessApi api,
        int candidates, int downloadTimeoutSeconds, Action<string>? log, Action<double>? progress, CancellationToken ct,
        Action<string, string>? backfill = null, IProgress<string>? status = null, Action<string>? onFile = null)
    {
        void Log(string text) { try { log?.Invoke(text); } catch { } }
        var product = Clean(Field(fields, "产品图路径"));
        if (product.Length == 0 || !File.Exists(product)) throw BusinessApi.NotSent("请先选择产品图；尚未提交云端请求。", "missing_product");
        var scenes = Paths(Field(fields, "场景图路径"));
        if (scenes.Length == 0) throw BusinessApi.NotSent("请添加场景图；尚未提交云端请求。", "missing_scene");
        if (scenes.FirstOrDefault(scene => !File.Exists(scene)) is { } missing)
            throw BusinessApi.NotSent("场景图不存在：" + missing + "；尚未提交云端请求。", "scene_not_found");
        Directory.CreateDirectory(outDir);
        var config = await api.GetClientConfigAsync(false, ct).ConfigureAwait(false);
        var template = config.Prompt("prod_replace").Trim();
        if (template.Length == 0) throw BusinessApi.NotSent("产品图替换模板未配置或已停用，功能暂不可用。", "missing_prompt");

        // The product is measured once per run; a failed measurement only drops its constraint.
        var shape = ProductShape.Measure(product, Log);
        var locks = string.Join("\n\n", new[] { ProductAspectLock.Build(product, Log), ProductTintLock.Build(product, Log) ?? ProductTintLock.Fallback }.OfType<string>());
        var extra = Field(fields, "提示词");
        var size = Size(Field(fields, "尺寸"));
        Log($"开始产品图替换：场景 {scenes.Length} 张，保存到 {outDir}");
        var review = new List<string>();
        var outcomes = await RunBatchAsync(scenes.Length, Concurrency(fields), async index =>
        {
            var scene = scenes[index];
            var read = await api.ChatAsync([await BusinessChatMessage.VisionAsync(ReadQuestion, [scene, product], ct).ConfigureAwait(false)],
                "multimodal", cancellationToken: ct).ConfigureAwait(false);
            // The user's own capacity wins over the one read from the package.
            var newCapacity = PasteFitStrategy.CapacityFromText(extra) is { Length: > 0 } typed ? typed : Line(read.Content, "新容量");
            var verdict = PasteFitStrategy.Evaluate(shape!, Line(read.Content, "旧包装"), Line(read.Content, "旧容量"), newCapacity);
            Log($"第 {index + 1} 张：{verdict.Reason}{(verdict.Redraw ? "，按大差异换瓶重绘" : "")}。");
            var prompt = template + "\n\n第一张：场景图（背景、文字、构图、光线与角度）。第二张：产品图（唯一的产品事实来源）。"
                + (extra.Length == 0 ? "" : "\n\n用户追加要求（不得改动原场景文字）：\n" + extra)
                + "\n\n" + locks + (verdict.Redraw ? "\n\n" + PasteFitStrategy.RedrawRule(verdict) : "");
            using var billing = BillingScope.Begin("prod_replace");
            var generated = await api.GenerateImagesAsync(prompt, [scene, product], size, "replace", config.ProxyTimeoutSeconds, null, status, ct).ConfigureAwait(false);
            return await SaveAsync(generated.Images.Take(Math.Max(1, candidates)).ToArray(), outDir, Path.GetFileNameWithoutExtension(scene) + "_替换",
                downloadTimeoutSeconds, review, onFile, ct).ConfigureAwait(false);
        }, Log, value => progress?.Invoke(value), ct).ConfigureAwait(false);
        var items = outcomes.Select(o => new NativePictureItem(o.Index, scenes[o.Index], o.Files.FirstOrDefault(), o.Message, o.Files.Count > 0,
            o.Skipped, o.State, o.Code, o.TaskId)).ToArray();
        var result = new NativePictureResult(outcomes.SelectMany(o => o.Files).ToArray(), review, items, outDir, ct.IsCancellationRequested);
        Log(result.Summary);
        return result;
    }

    internal sealed record BatchOutcome(int Index, IReadOnlyList<string> Files, string Message, bool Skipped = false,
        BusinessRequestState? State = null, string? Code = null, string? TaskId = null);

    /// <summary>
    /// Runs count items, at most concurrency at a time. An unknown outcome or a points refusal
    /// stops every item not yet started, which is reported as skipped and never sent; progress
    /// moves by whole items in 0..100.
    /// </summary>
    internal static async Task<BatchOutcome[]> RunBatchAsync(int count, int concurrency, Func<int, Task<IReadOnlyList<string>>> work,
        Action<string> log, Action<double> progress, CancellationToken ct)
    {
        var outcomes = new BatchOutcome[count];
        var stop = "";
        var done = 0;
        using var gate = new SemaphoreSlim(concurrency);
        await Task.WhenAll(Enumerable.Range(0, count).Select(async index =>
        {
            try { await gate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { outcomes[index] = new(index, [], "未提交：已取消。", true, BusinessRequestState.NotSent, "cancelled"); return; }
            try
            {
                outcomes[index] = stop.Length > 0 || ct.IsCancellationRequested
                    ? new(index, [], "未提交：" + (stop.Length > 0 ? stop : "已取消。"), true, BusinessRequestState.NotSent, "not_started")
                    : new(index, await work(index).ConfigureAwait(false), "已交付");
            }
            catch (BusinessApiException ex)
            {
                if (ex.RequestState == BusinessRequestState.OutcomeUnknown || ex.Code == "insufficient_points")
                    stop = $"第 {index + 1} 张{(ex.Code == "insufficient_points" ? "积分不足" : "结果未知")}，后续未提交、未扣费。";
                outcomes[index] = new(index, [], ex.Message, false, ex.RequestState, ex.Code, ex.TaskId);
            }
            catch (BusinessApiCancellationException ex)
            {
                outcomes[index] = new(index, [], ex.Message, false, ex.RequestState, "outcome_unknown", ex.TaskId);
            }
            catch (OperationCanceledException)
            {
                outcomes[index] = new(index, [], "未提交：已取消。", true, BusinessRequestState.NotSent, "cancelled");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or FormatException)
            {
                outcomes[index] = new(index, [], "本地读取或保存失败：" + ex.Message, false, null, "local_processing_failed");
            }
            finally
            {
                gate.Release();
                progress(Interlocked.Increment(ref done) * 100.0 / count);
            }
            log($"第 {index + 1}/{count} 张：{outcomes[index].Message}");
        })).ConfigureAwait(false);
        return outcomes;
    }

    /// <summary>
    /// Downloads the returned images and names them after the input, never overwriting: 瓶_替换.png,
    /// then 瓶_替换_2.png. A download that fails throws; a file that can't be renamed stays for review.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> SaveAsync(IReadOnlyList<string> images, string directory, string baseName,
        int timeoutSeconds, List<string> review, Action<string>? onFile, CancellationToken ct)
    {
        if (images.Count == 0) throw new BusinessApiException("云端未返回图片；不自动重提。", "empty_image_response", BusinessRequestState.OutcomeUnknown);
        // Each call downloads into its own folder: parallel items finishing in the same second would
        // otherwise pick the same download name.
        var batch = await BusinessImages.DownloadAsync(images, Path.Combine(Path.GetTempPath(), "obnetec_images_" + Guid.NewGuid().ToString("N")),
            TimeSpan.FromSeconds(timeoutSeconds), ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (!batch.Items.Any(item => item.Succeeded))
            throw new IOException("已出图，下载或验证失败（" + batch.Items.FirstOrDefault()?.ErrorCode + "）；不重新出图。");
        var files = new List<string>();
        foreach (var downloaded in batch.Items.Where(item => item.Succeeded))
        {
            var target = Path.Combine(directory, baseName + Path.GetExtension(downloaded.FilePath));
            for (var n = 2; File.Exists(target); n++) target = Path.Combine(directory, $"{baseName}_{n}{Path.GetExtension(downloaded.FilePath)}");
            try { File.Move(downloaded.FilePath!, target); }
            catch (IOException) { lock (review) review.Add(downloaded.FilePath!); continue; }
            files.Add(target);
            try { onFile?.Invoke(target); } catch { }
        }
        return files;
    }

    internal static string Field(IReadOnlyDictionary<string, string> fields, string key) => fields.TryGetValue(key, out var value) ? value?.Trim() ?? "" : "";
    internal static string Clean(string value) => value.Trim().Trim('"');
    internal static string[] Paths(string value) =>
        value.Split(['\r', '\n', '|', ';'], StringSplitOptions.RemoveEmptyEntries).Select(Clean).Where(p => p.Length > 0).ToArray();
    internal static int Concurrency(IReadOnlyDictionary<string, string> fields) =>
        int.TryParse(Field(fields, "并发"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? Math.Clamp(value, 1, 4) : 3;
    /// <summary>原图尺寸 lets the model keep the scene's own ratio.</summary>
    internal static string Size(string size) => size switch { "16:9" => "1280x720", "9:16" => "720x1280", "3:4" => "768x1024", "原图尺寸" => "auto", _ => "1024x1024" };
    /// <summary>The answer after "name：" on its line; "未知" and a missing line give "".</summary>
    private static string Line(string text, string name) =>
        Regex.Match(text, name + @"\s*[:：]\s*(\S+)") is { Success: true } m && m.Groups[1].Value != "未知" ? m.Groups[1].Value : "";
}
