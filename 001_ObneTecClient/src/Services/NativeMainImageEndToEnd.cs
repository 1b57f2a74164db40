/*
 * Turns a field dictionary into one cloud image-edit request and saves the images that come back.
 * ExecuteAsync checks the ratio, prompt file and product image before any network call, throwing
 * BusinessApi.NotSent so the caller knows nothing was submitted. It then reads the timeout from
 * client config, calls GenerateImagesAsync once at 1024x1024, downloads the results to a temp
 * folder and copies them into outDir. Problems after the request are recorded as failure or
 * unknown messages in the returned result instead of being resubmitted.
 */
using System.IO;
using System.Net.Http;
using ObneTec.Client.Models;

namespace ObneTec.Client.Services;

/// <summary>
/// 端到端模板库（main_image_1100select）：一次成图 —— 场景+产品+文字/logo+装饰。
///
/// 管线：读取提示词文件 → 提示词 + 产品图做一次 images.edits（1:1）→ 结果图直接落盘。
///
/// 安全：按后台配置时间预算、异常或超时按"结果未知"处理、同一次操作不重复提交；未发起前一律
/// NOT_SENT 可安全重试。
/// </summary>
public static class NativeMainImageEndToEnd
{
    private const string PromptField = "端到端提示词文件";
    private const string ProductField = "产品图路径";
    private const string RatioField = "画面比例";

    /// <summary>
    /// Returns true only when a prompt-file field exists with non-blank text; only the first key
    /// that matches case-insensitively is checked.
    /// </summary>
    public static bool IsRequested(IReadOnlyDictionary<string, string> fields)
    {
        if (fields == null) return false;
        foreach (var kv in fields)
        {
            if (string.Equals(kv.Key, PromptField, StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrWhiteSpace(kv.Value);
            }
        }
        return false;
    }

    public static async Task<NativeMainImageDesignResult> ExecuteAsync(
        IReadOnlyDictionary<string, string> fields,
        BusinessApi api,
        string outDir,
        Action<string> log,
        Action<double> progress,
        CancellationToken ct,
        Action<string>? onFile = null)
    {
        // Log and Progress swallow exceptions from the caller's callbacks, so a faulty handler
        // cannot abort the run once the request has been sent.
        void Log(string s)
        {
            try { log?.Invoke(s); } catch { }
        }

        void Progress(double v)
        {
            try { progress?.Invoke(v); } catch { }
        }

        string promptPath = Pick(fields, PromptField);
        string product = Pick(fields, ProductField);
        string ratio = Pick(fields, RatioField);
        // A missing ratio defaults to the square label, which passes the check below; any value
        // containing "1:1" is accepted.
        if (ratio.Length == 0) ratio = "1:1 方屏";
        // 端到端库/模板仅支持 1:1 方屏：非 1:1 时不提交。
        if (!ratio.Contains("1:1"))
        {
            throw BusinessApi.NotSent("端到端模板库仅支持 1:1 方屏，请切换比例后重试；尚未提交云端请求。", "main_image_e2e_ratio_unsupported");
        }
        if (string.IsNullOrWhiteSpace(promptPath) || !File.Exists(promptPath))
        {
            throw BusinessApi.NotSent("端到端提示词文件不存在：" + promptPath + "；尚未提交云端请求。", "main_image_e2e_prompt_not_found");
        }
        if (string.IsNullOrWhiteSpace(product) || !File.Exists(product))
        {
            throw BusinessApi.NotSent("产品图文件不存在：" + product + "；尚未提交云端请求。", "product_image_not_found");
        }
        // Trimming means a file holding only whitespace counts as empty and is rejected before
        // submission.
        string prompt = File.ReadAllText(promptPath).Trim();
        if (prompt.Length == 0)
        {
            throw BusinessApi.NotSent("端到端提示词文件为空；尚未提交云端请求。", "main_image_e2e_prompt_empty");
        }

        Directory.CreateDirectory(outDir);

        Progress(0);
        Log("端到端模板库：读取提示词（" + Path.GetFileName(promptPath) +
            "），一次成图（场景+产品+文字+装饰）。");

        // 后台配置时间预算
        var cfg = await api.GetClientConfigAsync(false, ct).ConfigureAwait(false);
        // Clamps the configured timeout into 120..500 seconds; for example, 30 becomes 120 and 900
        // becomes 500.
        int timeoutSec = Math.Min(500, Math.Max(120, cfg.ProxyTimeoutSeconds));
        // Because timeoutSec is at most 500, timeoutSec + 120 is at most 620, so the wall budget
        // always comes out at 640 seconds.
        TimeSpan wall = TimeSpan.FromSeconds(Math.Max(timeoutSec + 120, 640));

        // 不在模板提示词后追加文字/比例约束块：一次成图的版式与文案由提示词自身定义。
        var gen = await api.GenerateImagesAsync(
            prompt,
            new[] { product },
            "1024x1024",
            "default_image",
            timeoutSec,
            wall,
            new DelegatingProgress(m => Log("  " + m)),
            ct).ConfigureAwait(false);

        Progress(70);
        var files = new List<string>();
        var failures = new List<string>();
        var unknowns = new List<string>();
        // The local timestamp is formatted with the invariant culture for file names; two runs in
        // the same second produce the same names, and the overwriting copy below replaces the
        // earlier files.
        string runTag = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);

        // An empty result is an unknown rather than a failure, because the request was sent and
        // may already have been charged.
        if (gen.Images.Count == 0)
        {
            unknowns.Add("云端未返回结果图（结果未知，未重复提交以免重复扣费）。");
            Log("云端未返回结果图；不重提。");
        }
        else
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "aitoolbox_mainimage_e2e_" + Guid.NewGuid().ToString("N"));
            try
            {
                var batch = await BusinessImages.DownloadAsync(gen.Images, tempDir, timeout: null, cancellationToken: ct).ConfigureAwait(false);
                int index = 0;
                foreach (var item in batch.Items)
                {
                    // The index also counts failed items, so names keep batch positions; if item 2
                    // fails, the saved files end in _01 and _03.
                    index++;
                    if (!item.Succeeded || item.FilePath == null)
                    {
                        failures.Add("第 " + index + " 张下载失败（" + (item.ErrorCode ?? item.Error ?? "未知") + "）。");
                        continue;
                    }
                    string fileName = "主图_端到端_" + runTag + "_" + index.ToString("00") + ".png";
                    string target = Path.Combine(outDir, fileName);
                    File.Copy(item.FilePath, target, overwrite: true);
                    files.Add(target);
                    try { onFile?.Invoke(target); } catch { }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only a cancellation the caller did not request lands here and is treated as a
                // download timeout; the caller's own cancellation propagates, since the next
                // filter excludes it too.
                unknowns.Add("下载等待超时；生成结果未知，未重提。");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other error, including a copy failure partway through, ends the loop; files
                // already copied stay in the list.
                failures.Add("下载失败：" + ex.Message);
            }
        }

        Progress(100);
        Log("端到端完成：成品 " + files.Count + " 张；失败 " + failures.Count + "；未知 " + unknowns.Count + "。");
        // Cancelled is false here because caller cancellation leaves by exception.
        return new NativeMainImageDesignResult(
            files,
            "端到端模板库（提示词：" + Path.GetFileName(promptPath) + "）",
            Cancelled: false,
            OutputDirectory: outDir,
            Text: "端到端一次成图完成",
            FailureMessages: failures)
        {
            UnknownMessages = unknowns
        };
    }

    /// <summary>
    /// Returns the first case-insensitive match, or an empty string when the field is absent or
    /// null, so callers test Length rather than null.
    /// </summary>
    private static string Pick(IReadOnlyDictionary<string, string> fields, string name)
    {
        foreach (var kv in fields)
        {
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value ?? "";
            }
        }
        return "";
    }

    /// <summary>
    /// Calls the lambda directly on the reporting thread, so API status messages are logged as
    /// indented lines as soon as they arrive.
    /// </summary>
    private sealed class DelegatingProgress : IProgress<string>
    {
        private readonly Action<string> _report;

        public DelegatingProgress(Action<string> report)
        {
            _report = report;
        }

        public void Report(string value)
        {
            _report(value);
        }
    }
}
