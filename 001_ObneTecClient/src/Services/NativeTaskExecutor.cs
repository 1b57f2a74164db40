/*
 * Runs one client task: it takes a task kind plus the stage's field dictionary, sends the work to
 * the matching native executor, and turns that executor's own result type into a NativeTaskResult.
 * ExecuteAsync first resolves and creates the output directory and, for six kinds, checks the
 * automation surface. It then calls DispatchAsync, which switches on the kind and converts each
 * result through a From* adapter. RecordRun then writes the run journal, the retry snapshot, the
 * result log and usage. Every field read goes through Field, which takes the first non-blank value
 * among several alias keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services;

/// <summary>把客户端舞台字段路由到本机图像、视频和标签能力。</summary>
public sealed class NativeTaskExecutor
{
    /// <summary>
    /// Maps each kind to a folder name under MaterialOutputRoot and to a title for the result log.
    /// Keys match case-insensitively. An unlisted kind gets SafeToken(kind) as its folder and the
    /// raw kind as its title.
    /// </summary>
    private static readonly Dictionary<string, string> OutputFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["_analysis"] = "产品分析",
        ["prompt_gen"] = "提示词生成",
        ["prompt_opt"] = "提示词优化",
        ["fakeimg"] = "仿图出图",
        ["prompt_reverse"] = "提示词反推",
        ["wmrm"] = "图片去水印",
        ["whitebg"] = "白底抠图",
        ["prod_replace"] = "产品图替换",
        ["detail_replace"] = "详情页替换",
        ["detail_design"] = "详情页设计",
        ["doubao_wm"] = "豆包去水印",
        ["label_design"] = "产品标签设计",
        ["main_image"] = "产品主图设计",
        ["pdd_move"] = "拼上拼搬家",
        ["bottle_paste"] = "本地贴瓶"
    };

    /// <summary>
    /// Usage ledger that RecordRun writes after each run it bills; the null constructor argument is
    /// passed as it stands.
    /// </summary>
    private readonly NativeUsageStore _usage = new(null);
    /// <summary>
    /// Read only by PromptGenerateAsync, which asks it for the latest report under the product
    /// name.
    /// </summary>
    private readonly NativeResearchStore _research = new(null);
    /// <summary>
    /// One executor per kind, each created with this instance and reused by every ExecuteAsync call
    /// on it.
    /// </summary>
    private readonly NativePromptService _prompt = new();
    private readonly NativeProductAnalysis _analysis = new();
    private readonly NativeFakeImage _fake = new();
    private readonly NativeVideoReverse _videoReverse = new();
    private readonly NativeWatermarkRemoval _watermark = new();
    private readonly NativeLabelDesign _label = new();
    private readonly NativeMainImageDesign _mainImage = new();
    private readonly NativePictureDesign _picture = new();
    private readonly NativeDetailReplace _detail = new();
    private readonly NativeDetailDesign _detailDesign = new();
    private readonly NativeShareResolver _share = new();
    private readonly NativePddMover _pddMove = new();

    /// <summary>
    /// backfill lets an executor push a value into a named page field, and onFile receives files as
    /// some executors write them; both are optional and only forwarded.
    /// </summary>
    public async Task<NativeTaskResult> ExecuteAsync(
        string kind,
        IReadOnlyDictionary<string, string> fields,
        Action<string>? log,
        Action<double>? progress,
        CancellationToken ct,
        Action<string, string>? backfill = null,
        Action<string>? onFile = null)
    {
        // Reads 处理模式 before 动作; this value only decides whether the run counts as an import of
        // results.
        string action = Field(fields, "处理模式", "动作");
        // Resolved before the automation check, so the directory is created, and the blocked
        // result carries it, even when nothing runs.
        string outDir = ResolveOutputDirectory(fields, kind);
        // Only these six kinds go through the automation check; every other kind dispatches
        // directly.
        if (kind is "_analysis" or "prompt_gen" or "doubao_wm" or "prod_replace" or "bottle_paste" or "prompt_reverse")
        {
            // The "导入结果" action always passes; any other action passes only if the registry has
            // the Automation surface.
            bool confirmed = action == "导入结果" ||
                CustomerExecutionSurfaceRegistry.Create().TryGet(CustomerExecutionSurfaceRegistry.Surfaces.Automation, out _);
            if (!confirmed)
            {
                // Returned before DispatchAsync and RecordRun, so a blocked run leaves no journal
                // entry, retry snapshot, result log line or usage.
                NativeTaskResult blocked = new NativeTaskResult(
                    "该客户应用包不提供自动化任务执行器。", Array.Empty<string>(),
                    Array.Empty<string>(), outDir, true);
                blocked.Outcome = NativeTaskOutcome.BlockedByApplicationBoundary;
                blocked.BlockingReason = CustomerExecutionSurfaceBoundary.AutomationMessage;
                return blocked;
            }
        }
        // Local start time, later stored in the run journal with the result.
        DateTimeOffset started = DateTimeOffset.Now;
        NativeTaskResult result;
        // Each paid image call opens its own BillingScope in the runner, so every candidate has its own task_ref.
        result = await DispatchAsync(kind, fields, outDir, log, progress, ct, backfill, onFile).ConfigureAwait(false);
        // Passes only 动作, not 处理模式; RecordRun uses it to split label_design usage into separate
        // usage kinds.
        RecordRun(kind, Field(fields, "动作"), fields, result, started);
        return result;
    }

    private async Task<NativeTaskResult> DispatchAsync(
        string kind,
        IReadOnlyDictionary<string, string> fields,
        string outDir,
        Action<string>? log,
        Action<double>? progress,
        CancellationToken ct,
        Action<string, string>? backfill,
        Action<string>? onFile)
    {
        // Each case calls exactly one executor and adapts its result; FromMainImage and the label
        // path apply their own rules for when a partial result counts as failed.
        switch (kind)
        {
            case "prompt_gen":
                return await PromptGenerateAsync(fields, outDir, log, progress, ct).ConfigureAwait(false);
            case "prompt_opt":
                return await PromptOptimizeAsync(fields, outDir, log, progress, ct).ConfigureAwait(false);
            case "whitebg":
                return await WhiteBackgroundAsync(fields, outDir, log, progress, ct).ConfigureAwait(false);
            case "fakeimg":
                // Most executors report progress in 0..100, while callers of this method expect
                // 0..1, so each one is divided by 100; WhiteBackgroundWorker and the label
                // executors report 0..1 and receive the raw callback instead.
                var fake = await _fake.GenerateAsync(fields, outDir, Api(), 3, 120, fields.ContainsKey("采样步数"), log, p => progress?.Invoke(p / 100), ct, null, onFile).ConfigureAwait(false);
                return FromFake(fake, outDir);
            case "wmrm":
                var watermark = await _watermark.RemoveAsync(fields, outDir, Api(), 120, log, p => progress?.Invoke(p / 100), ct).ConfigureAwait(false);
                return FromWatermark(watermark, outDir);
            case "prod_replace":
                var picture = await _picture.ReplaceProductAsync(fields, outDir, Api(), 1, 120, log, p => progress?.Invoke(p / 100), ct, null, null, onFile).ConfigureAwait(false);
                return FromPicture(picture, outDir);
            case "detail_replace":
                var detail = await _detail.ReplaceAsync(fields, outDir, Api(), 120, log, p => progress?.Invoke(p / 100), ct).ConfigureAwait(false);
                return FromDetail(detail, outDir);
            case "detail_design":
                var design = await _detailDesign.DesignAsync(fields, outDir, Api(), 180, log, p => progress?.Invoke(p / 100), ct, null, onFile).ConfigureAwait(false);
                return FromDetailDesign(design, outDir);
            case "doubao_wm":
                // The share text comes from the first non-blank of 视频分享文本, 分享文本 and 文本.
                var shared = await _share.ResolveAndDownloadAsync(fields, outDir, Field(fields, "视频分享文本", "分享文本", "文本"), 1, log, p => progress?.Invoke(p / 100), ct).ConfigureAwait(false);
                return FromShare(shared, outDir);
            case "label_design":
                return await LabelAsync(fields, outDir, log, progress, ct, backfill).ConfigureAwait(false);
            case "_analysis":
            {
                // The streamed chunks are joined in arrival order into one text; progress gets -1
                // per chunk, unscaled, and 1 once the stream ends.
                string final = "";
                await foreach (string chunk in _analysis.AnalyzeAsync(fields, Api(), log, ct).ConfigureAwait(false))
                {
                    final += chunk;
                    progress?.Invoke(-1);
                }
                progress?.Invoke(1);
                return new NativeTaskResult(final, Array.Empty<string>(), Array.Empty<string>(), outDir, false);
            }
            case "prompt_reverse":
            {
                // Uses the raw trimmed field without the quote stripping and GetFullPath that
                // ResolveOutputDirectory applies, and falls back to outDir when both aliases are
                // blank.
                string reverseDir = Field(fields, "保存位置", "输出目录");
                if (reverseDir.Length == 0)
                {
                    reverseDir = outDir;
                }
                // Stricter than IsOn: only the exact strings 是, true and 1 count, so "开", "on" or
                // "TRUE" give an unstructured run.
                bool structured = Field(fields, "图片结构化") is "是" or "true" or "1";
                string prefix = Field(fields, "文件前缀", "前缀");
                if (prefix.Length == 0)
                {
                    prefix = "提示词反推";
                }
                NativeVideoReverseResult reverseResult = await _videoReverse.ReverseAsync(fields, reverseDir, Api(), prefix, structured, null, null, log, p => progress?.Invoke(p / 100), ct, null, onFile).ConfigureAwait(false);
                return FromVideoReverse(reverseResult, reverseDir);
            }
            case "main_image":
                NativeMainImageDesignResult mainImageResult = await _mainImage.DesignAsync(fields, Api(), outDir, log, p => progress?.Invoke(p / 100), ct, null, onFile).ConfigureAwait(false);
                return FromMainImage(mainImageResult, outDir);
            case "pdd_move":
                // Unlike most cases, progress is passed through unscaled.
                NativePddMoveResult moveResult = await _pddMove.ExecuteAsync(fields, outDir, log, progress, ct).ConfigureAwait(false);
                return new NativeTaskResult(moveResult.Text, moveResult.Files, moveResult.DeferredFiles, outDir, false);
            default:
                // The failure carries the code unsupported_task and a task id from the first
                // non-blank of 任务ID, 任务Id and TaskId.
                return NativeTaskResult.Failure($"暂未支持：{kind}。", outDir, false, false, "unsupported_task", Field(fields, "任务ID", "任务Id", "TaskId"));
        }
    }

    /// <summary>
    /// Needs a product name from 产品名, 产品 or product. A missing research report is logged and
    /// tolerated, and progress is reported once, as 1, after generation.
    /// </summary>
    private async Task<NativeTaskResult> PromptGenerateAsync(IReadOnlyDictionary<string, string> fields, string outDir, Action<string>? log, Action<double>? progress, CancellationToken ct)
    {
        string product = Field(fields, "产品名", "产品", "product");
        if (product.Length == 0)
        {
            return NativeTaskResult.Failure("请填写产品名。", outDir, false, false, "missing_product");
        }
        // Runs the report lookup on the thread pool; the token only stops it from starting if it
        // is already cancelled.
        string report = await Task.Run(() => _research.GetLatestReport(product), ct).ConfigureAwait(false);
        log?.Invoke(report.Length == 0 ? "未找到同名研究报告；继续使用明确输入和规则。" : "已读取同名最新研究报告。");
        string text = await _prompt.GenerateAsync(fields, report, Api(), log, ct).ConfigureAwait(false);
        progress?.Invoke(1);
        return new NativeTaskResult(text, Array.Empty<string>(), Array.Empty<string>(), outDir, false, false) { Semantics = NativeTaskSemantics.Text };
    }

    /// <summary>
    /// Makes one chat call: a system template taken from client config, plus the user's raw prompt
    /// wrapped in a text code fence.
    /// </summary>
    private async Task<NativeTaskResult> PromptOptimizeAsync(IReadOnlyDictionary<string, string> fields, string outDir, Action<string>? log, Action<double>? progress, CancellationToken ct)
    {
        string raw = Field(fields, "原始提示词");
        if (raw.Length == 0)
        {
            return NativeTaskResult.Failure("请粘贴原始提示词。", outDir, false, false, "missing_prompt");
        }
        string mode = Field(fields, "优化模式");
        // A blank or unrecognised mode falls back to optimizer_user; the log then still shows the
        // raw mode text.
        string key = mode switch
        {
            "系统提示词" => "optimizer_system",
            "图像提示词" => "optimizer_image",
            _ => "optimizer_user"
        };
        // A single BusinessApi instance serves both the config read and the chat call.
        BusinessApi api = Api();
        // An empty template is still sent as the system message; the log shows it as 空.
        string system = (await api.GetClientConfigAsync(false, ct).ConfigureAwait(false)).Prompt(key);
        log?.Invoke($"优化模式：{mode}，模板：{(system.Length == 0 ? "空" : key)}；正在进行一次 chat。");
        var messages = new[]
        {
            BusinessChatMessage.Text("system", system),
            BusinessChatMessage.Text("user", "请优化以下原始提示词：\n\n```text\n" + raw + "\n```")
        };
        // log is wrapped in Progress<string>, which runs it through the SynchronizationContext
        // captured here when one exists.
        BusinessChatResult result = await api.ChatAsync(messages, "text", "optimizer", progress: log == null ? null : new Progress<string>(log), cancellationToken: ct).ConfigureAwait(false);
        progress?.Invoke(1);
        return new NativeTaskResult(result.Content.Trim(), Array.Empty<string>(), Array.Empty<string>(), outDir, false, false) { Semantics = NativeTaskSemantics.Text };
    }

    private async Task<NativeTaskResult> WhiteBackgroundAsync(IReadOnlyDictionary<string, string> fields, string outDir, Action<string>? log, Action<double>? progress, CancellationToken ct)
    {
        // Scales 0..100 to 0..1, but is used only for the model download; the worker gets the raw
        // callback.
        Action<double> normalized = value => progress?.Invoke(value / 100);
        string raw = Field(fields, "产品图路径", "图片路径");
        List<string> inputs = InputPaths(raw);
        if (inputs.Count == 0)
        {
            return NativeTaskResult.Failure("请选择至少一张产品图或图片目录。", outDir, false, false, "missing_images");
        }
        // A malformed 产品框选 throws ArgumentException out of ExecuteAsync before RecordRun runs.
        NativeWhiteBackgroundRegion? region = ParseRegion(Field(fields, "产品框选"));
        string autoProduct = Field(fields, "自动识别产品");
        string refine = Field(fields, "边缘精修");
        // Defaults apply when a field is blank or does not parse: for example, 羽化 "abc" gives 1
        // and 裁剪留白 "x" gives 8. Each switch defaults on except 仅保留最大连通区域.
        var options = new NativeWhiteBackgroundOptions
        {
            ModelPath = EmptyToNull(Field(fields, "模型路径")),
            Feather = ParseDouble(Field(fields, "羽化"), 1),
            Crop = IsOn(Field(fields, "自动裁剪"), true),
            AutoProduct = IsOn(autoProduct, true),
            Refine = IsOn(refine, true),
            Decontaminate = IsOn(Field(fields, "边缘去色污染"), true),
            LargestComponentOnly = IsOn(Field(fields, "仅保留最大连通区域"), false),
            Region = region,
            CropPad = ParseInt(Field(fields, "裁剪留白"), 8),
            CropMinGain = ParseDouble(Field(fields, "裁剪最小收益"), 0.06),
            Suffix = Field(fields, "文件后缀") is { Length: > 0 } suffix ? suffix : "_透明"
        };
        // Checked after the options are built, so a malformed region has already thrown; here only
        // a missing region is rejected.
        if (Field(fields, "检测模式").Contains("手动", StringComparison.OrdinalIgnoreCase) && region == null)
        {
            return NativeTaskResult.Failure("手动框选模式需要框选区域。", outDir, false, false, "missing_region");
        }
        log?.Invoke("开始抠图：原图只读，不会被覆盖。");
        // An explicit 模型路径 must resolve locally or the run fails as model_missing. EnsureAsync,
        // which may download, runs only when no path was given.
        string? model = WhiteBackgroundModelStore.ResolveLocal(options.ModelPath);
        if (options.ModelPath != null && model == null)
        {
            return NativeTaskResult.Failure("指定的抠图模型文件不存在，请重新选择。", outDir, false, false, "model_missing");
        }
        if (options.ModelPath == null)
        {
            model = await WhiteBackgroundModelStore.EnsureAsync(log, normalized, ct).ConfigureAwait(false);
        }
        if (model == null)
        {
            return NativeTaskResult.Failure("本机没有可用的完整抠图模型，且当前无法下载；请联网后重试，客户端会自动重新下载并校验内置抠图模型。", outDir, false, false, "model_unavailable");
        }
        // Swaps the requested path for the resolved model file before the worker runs.
        options = options with { ModelPath = model };
        // Reads only 保存位置, not the other output aliases, and falls back to the resolved outDir.
        string output = Field(fields, "保存位置");
        if (output.Length == 0)
        {
            output = outDir;
        }
        // Files are counted against inputs: 5 inputs and 3 outputs make the run incomplete with
        // FailureItemCount 2, which RecordRun then keeps as 2 items to redo.
        int expected = inputs.Count;
        IReadOnlyList<string> files = await WhiteBackgroundWorker.RunAsync(inputs, output, options, log, p => progress?.Invoke(p), ct).ConfigureAwait(false);
        bool incomplete = files.Count < expected;
        string summary = incomplete
            ? $"已输出 {files.Count}/{expected} 个透明 PNG；其余文件失败或未完成，请查看执行日志。输出目录：{output}"
            : $"已输出 {files.Count} 个透明 PNG。输出目录：{output}";
        return new NativeTaskResult(summary, files, Array.Empty<string>(), output, incomplete, false) { Semantics = NativeTaskSemantics.Image, FinalFiles = files, FailureItemCount = expected - files.Count };
    }

    /// <summary>
    /// Selects one of four label paths from 处理模式 and 动作, then maps the stage the executor reports
    /// onto result semantics and final files.
    /// </summary>
    private async Task<NativeTaskResult> LabelAsync(IReadOnlyDictionary<string, string> fields, string outDir, Action<string>? log, Action<double>? progress, CancellationToken ct, Action<string, string>? backfill)
    {
        string mode = Field(fields, "处理模式");
        string action = Field(fields, "动作");
        // These two actions produce only text and are allowed solely in the AI生成标签 mode.
        if (action is "自动提取素材" or "调研品类卖点")
        {
            if (mode != "AI生成标签")
            {
                return NativeTaskResult.Failure("素材操作仅用于 AI 生成标签。", outDir, false, false, "invalid_label_action");
            }
            log?.Invoke(action + "：读取真实素材，不提交图像生成。");
            string text = action == "自动提取素材"
                ? await _label.ExtractMaterialsAsync(fields, Api(), ct).ConfigureAwait(false)
                : await _label.ResearchSellingAsync(fields, Api(), ct).ConfigureAwait(false);
            // Researched selling points go into the page's 卖点多行 box, which the page fills only while empty.
            if (action == "调研品类卖点" && text.Trim().Length > 0)
            {
                backfill?.Invoke("卖点多行", text.Trim());
            }
            progress?.Invoke(1);
            return new NativeTaskResult(text, Array.Empty<string>(), Array.Empty<string>(), outDir, false) { Semantics = NativeTaskSemantics.Text };
        }
        NativeLabelResult r;
        // The 瓶子优化 mode takes precedence over any action; a blank action or 生成候选 plans candidates,
        // and any other action finalizes.
        if (mode == "瓶子优化")
        {
            r = await _label.ExecuteAsync(fields, Api(), outDir, log, progress, ct).ConfigureAwait(false);
        }
        else if (action is "" or "生成候选")
        {
            r = await _label.PlanCandidatesAsync(fields, Api(), outDir, log, progress, ct).ConfigureAwait(false);
        }
        else
        {
            string selected = Field(fields, "已选标签路径");
            // A blank 已选标签路径 is passed as null rather than as an empty string.
            r = await _label.FinalizeAsync(fields, selected.Length == 0 ? null : selected, Api(), outDir, log, progress, ct).ConfigureAwait(false);
        }
        // Stage "Candidates" is matched case-insensitively, but the Bottle, Texture and
        // Transparent checks below are exact.
        bool labels = r.Stage.Equals("Candidates", StringComparison.OrdinalIgnoreCase);
        bool unknown = r.Failures.Any(f => f.RequestState == BusinessRequestState.OutcomeUnknown);
        // A run counts as reviewed only if it succeeded and no failure has an unknown request
        // state; otherwise the result is marked failed.
        bool reviewed = r.Succeeded && !unknown;
        IReadOnlyList<string> finals = labels && reviewed ? r.Files.ToArray() : Array.Empty<string>();
        // Prefers an unknown-outcome failure over the first failure, so its code and task id are
        // what the result reports.
        NativeLabelFailure? failure = r.Failures.FirstOrDefault(f => f.RequestState == BusinessRequestState.OutcomeUnknown) ?? r.Failures.FirstOrDefault();
        // Image and text files are merged and de-duplicated case-insensitively, keeping the first
        // occurrence.
        IReadOnlyList<string> outputFiles = r.Files.Concat(r.TextFiles).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Any other stage leaves FinalFiles empty, so RecordRun sends no files to the usage ledger
        // for it.
        return new NativeTaskResult(r.Text, outputFiles, r.ReviewFiles, r.OutputDirectory, !reviewed, r.Cancelled, unknown, finals, failure?.Code, failure?.TaskId)
        {
            Semantics = labels ? NativeTaskSemantics.Candidates : NativeTaskSemantics.Image,
            FinalFiles = labels
                ? finals
                : r.Stage is "Bottle" or "Texture" or "Transparent" ? r.Files : Array.Empty<string>()
        };
    }

    /// <summary>
    /// The records of a finished run: the run journal and the retry snapshot that "redo unfinished"
    /// reads, the result log, and the usage ledger with its report to the server.
    /// </summary>
    private void RecordRun(string kind, string action, IReadOnlyDictionary<string, string> fields, NativeTaskResult result, DateTimeOffset started)
    {
        // Items left undone; a run that failed before producing anything (a missing input, say)
        // leaves nothing to redo with the same fields.
        int pending = result.FailureItemCount > 0 ? result.FailureItemCount : result.Failed && result.Files.Count > 0 ? 1 : 0;
        // Precedence is unknown, then cancelled, then failed, then completed. A run not marked
        // failed but with pending 2 is still journalled as failed; a failed run with no files and
        // no item count gets pending 0.
        string outcome = result.OutcomeUnknown ? NativeRunJournal.UnknownOutcome
            : result.Cancelled ? NativeRunJournal.CancelledOutcome
            : result.Failed || pending > 0 ? NativeRunJournal.FailedOutcome
            : NativeRunJournal.CompletedOutcome;
        // An explicit FailureSummary wins; otherwise a failed run uses the first line of its
        // trimmed text, and a successful run uses an empty summary.
        string summary = result.FailureSummary.Length > 0 ? result.FailureSummary
            : result.Failed ? result.Text.Trim().Split('\n')[0] : "";
        // Stores the count of final files, not all output files.
        NativeRunJournal.Record(kind, fields, result.OutDir, result.FinalFiles.Count, pending, summary, outcome, started);
        // An unknown outcome may already be billed and a cancelled run is the user's choice, so
        // neither changes what is waiting to be redone.
        if (!result.Cancelled && !result.OutcomeUnknown)
        {
            if (pending > 0)
            {
                NativeRetryStore.Remember(kind, fields, pending, summary);
            }
            else if (!result.Failed)
            {
                NativeRetryStore.Clear(kind);
                // A clean run of the input waiting in the journal (its redo) settles that run too,
                // or the journal would offer the same run for redo again.
                string? settled = null;
                // Only the journal entry's own keys are compared, with exact values, so extra
                // fields in this run do not block the match. settled stops the loop if
                // LatestRedoable returns the entry it just marked.
                while (NativeRunJournal.LatestRedoable(kind) is { } waiting && waiting.Id != settled && waiting.Input.All(p => fields.TryGetValue(p.Key, out string? v) && v == p.Value))
                {
                    NativeRunJournal.MarkResolved(kind, settled = waiting.Id);
                }
            }
        }
        // The result log is written for every run that reaches RecordRun, including cancelled and
        // failed ones.
        string title = OutputFolderNames.TryGetValue(kind, out string? name) ? name : kind;
        NativeResultLog.Record(kind, title, result.Failed, result.Cancelled, result.OutcomeUnknown, result.FailureItemCount, summary, result.Files, result.Text, DateTimeOffset.Now);
        // Billing is skipped for cancelled runs and for failed runs without final files; a partly
        // failed run that has final files is still recorded.
        if (result.Cancelled || (result.Failed && result.FinalFiles.Count == 0))
        {
            return;
        }
        // main_image is billed as img_design, and label_design is split by action and by candidate
        // semantics; every other kind keeps its own name.
        string usageKind = kind switch
        {
            "main_image" => "img_design",
            "label_design" => action switch
            {
                "自动提取素材" => "label_materials",
                "调研品类卖点" => "label_research",
                _ => result.Semantics == NativeTaskSemantics.Candidates ? "label_candidates" : kind
            },
            _ => kind
        };
        DateTimeOffset completed = DateTimeOffset.UtcNow;
        try
        {
            // A missing identity is recorded as an empty string. Images and texts are reported in
            // separate calls, and each call is made only when its count is positive.
            _usage.RecordCompletedTask(DashboardPreferences.CurrentIdentity() ?? "", usageKind, result.FinalFiles, completed);
            (long images, long texts) = NativeUsageStore.CountForReport(usageKind, result.FinalFiles);
            string session = App.CurrentUser?.SessionToken ?? "";
            if (images > 0)
            {
                UsageReporter.Report(session, "image", images, 0, completed);
            }
            if (texts > 0)
            {
                UsageReporter.Report(session, "text", 0, texts, completed);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            // Kinds the ledger does not count (analysis, the shop mover) and a busy ledger end here.
            AppLog.Exception("usage-ledger", ex);
        }
    }

    /// <summary>
    /// Gets a token-reading delegate rather than the token, so BusinessApi reads App.CurrentUser
    /// each time it invokes it.
    /// </summary>
    private BusinessApi Api()
        => new(() => App.CurrentUser?.SessionToken ?? "");

    /// <summary>
    /// Any failure or any file left for review marks the result failed, and a single
    /// unknown-outcome failure marks the whole result as unknown.
    /// </summary>
    private static NativeTaskResult FromFake(NativeFakeImageResult r, string outDir)
        => new(r.Text, r.Files, r.ReviewFiles, r.OutputDirectory, r.Failures.Count > 0 || r.ReviewFiles.Count > 0, r.Cancelled, r.Failures.Any(f => f.RequestState == BusinessRequestState.OutcomeUnknown))
        {
            Semantics = NativeTaskSemantics.Image,
            FinalFiles = r.Files,
            FailureItemCount = r.Failures.Count
        };

    /// <summary>
    /// Never has review files; failure follows HasFailures, and the item count follows the failure
    /// list.
    /// </summary>
    private static NativeTaskResult FromWatermark(NativeWatermarkRemovalResult r, string outDir)
        => new(r.Text, r.Files, Array.Empty<string>(), r.OutputDirectory, r.HasFailures) { Semantics = NativeTaskSemantics.Image, FinalFiles = r.Files, FailureItemCount = r.Failures.Count };

    /// <summary>
    /// The error code and task id come from the first item with an unknown outcome. The summary
    /// takes at most three unsucceeded, unskipped items, numbered from 1: failures at indexes 1 and
    /// 3 give "第 2 项：…；第 4 项：…".
    /// </summary>
    private static NativeTaskResult FromPicture(NativePictureResult r, string outDir)
        => new(r.Summary + (r.FailureText.Length == 0 ? "" : Environment.NewLine + r.FailureText), r.Files, r.ReviewFiles, r.OutputDirectory, r.FailureCount > 0 || r.ReviewFiles.Count > 0, r.Cancelled, r.Items.Any(i => i.RequestState == BusinessRequestState.OutcomeUnknown), Array.Empty<string>(), r.Items.FirstOrDefault(i => i.RequestState == BusinessRequestState.OutcomeUnknown)?.ErrorCode, r.Items.FirstOrDefault(i => i.RequestState == BusinessRequestState.OutcomeUnknown)?.TaskId)
    {
        Semantics = NativeTaskSemantics.Image,
        FinalFiles = r.Files,
        FailureItemCount = r.FailureCount,
        UncertainItemCount = r.Items.Count(item => !item.Succeeded && !item.Skipped && item.RequestState == BusinessRequestState.OutcomeUnknown),
        FailureSummary = string.Join("；", r.Items.Where(item => !item.Succeeded && !item.Skipped).Take(3).Select(item => $"第 {item.InputIndex + 1} 项：{item.Message}"))
    };

    /// <summary>
    /// Same mapping as FromPicture, except there are no review files and no skipped items are
    /// filtered out.
    /// </summary>
    private static NativeTaskResult FromDetail(NativeDetailReplaceResult r, string outDir)
        => new(r.Text, r.Files, Array.Empty<string>(), r.OutputDirectory, r.FailureCount > 0, r.Cancelled, r.Items.Any(i => i.RequestState == BusinessRequestState.OutcomeUnknown), Array.Empty<string>(), r.Items.FirstOrDefault(i => i.RequestState == BusinessRequestState.OutcomeUnknown)?.ErrorCode, r.Items.FirstOrDefault(i => i.RequestState == BusinessRequestState.OutcomeUnknown)?.TaskId)
        {
            Semantics = NativeTaskSemantics.Image,
            FinalFiles = r.Files,
            FailureItemCount = r.FailureCount,
            UncertainItemCount = r.Items.Count(item => !item.Succeeded && item.RequestState == BusinessRequestState.OutcomeUnknown),
            FailureSummary = string.Join("；", r.Items.Where(item => !item.Succeeded).Take(3).Select(item => $"第 {item.InputIndex + 1} 项：{item.Message}"))
        };

    /// <summary>
    /// Outcome-unknown comes from the result's own flag, not from its items; the summary numbers
    /// images with 张.
    /// </summary>
    private static NativeTaskResult FromDetailDesign(NativeDetailDesignResult r, string outDir)
        => new(r.Text, r.Files, Array.Empty<string>(), r.OutputDirectory, r.FailureCount > 0, r.Cancelled, r.OutcomeUnknown)
        {
            Semantics = NativeTaskSemantics.Image,
            FinalFiles = r.Files,
            FailureItemCount = r.FailureCount,
            UncertainItemCount = r.Items.Count(item => !item.Succeeded && item.RequestState == BusinessRequestState.OutcomeUnknown),
            FailureSummary = string.Join("；", r.Items.Where(item => !item.Succeeded).Take(3).Select(item => $"第 {item.InputIndex + 1} 张：{item.Message}"))
        };

    /// <summary>
    /// Uses the caller's outDir. FinalFiles keeps only image extensions, so a downloaded .mp4 stays
    /// in Files but is not billed.
    /// </summary>
    private static NativeTaskResult FromShare(NativeShareResult r, string outDir)
        => new(r.Text, r.Files, Array.Empty<string>(), outDir, r.FailureCount > 0) { Semantics = NativeTaskSemantics.Image, FinalFiles = r.Files.Where(IsImage).ToArray(), FailureItemCount = r.FailureCount };

    /// <summary>
    /// Failure is just !Succeeded. Semantics is Text, and no final files are set here.
    /// </summary>
    private static NativeTaskResult FromVideoReverse(NativeVideoReverseResult r, string outDir)
        => new(r.Text, r.Files, r.ReviewFiles, r.OutDirectory, !r.Succeeded, r.Cancelled, r.RequestState == BusinessRequestState.OutcomeUnknown, Array.Empty<string>(), r.ErrorCode, r.TaskId)
        {
            Semantics = NativeTaskSemantics.Text
        };

    /// <summary>
    /// Fails only when the outcome is known, some item failed and no file was produced, so a run
    /// with one image and two failures is not marked failed. The analysis text follows the main
    /// text on a new line.
    /// </summary>
    private static NativeTaskResult FromMainImage(NativeMainImageDesignResult r, string outDir)
        => new(r.Text + Environment.NewLine + r.AnalysisText, r.Files, Array.Empty<string>(), r.OutputDirectory, !r.OutcomeUnknown && r.FailureCount > 0 && r.Files.Count == 0, r.Cancelled, r.OutcomeUnknown, Array.Empty<string>(), null, r.TaskId)
        {
            Semantics = NativeTaskSemantics.Image,
            FinalFiles = r.Files,
            FailureItemCount = r.FailureCount,
            UncertainItemCount = r.UnknownMessages.Count,
            FailureSummary = r.FailureCount == 0 ? "" : string.Join("；", r.FailureMessages)
        };

    private static Action<double>? NormalizeProgress(Action<double>? progress, bool percentage = false)
        => value => progress!.Invoke(Math.Clamp(percentage ? value : value * 100, 0, 100));

    private static IReadOnlyDictionary<string, string> With(IReadOnlyDictionary<string, string> source, string key, string value)
    {
        Dictionary<string, string> copy = source.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        copy[key] = value;
        return copy;
    }

    /// <summary>
    /// Tries Desktop, then Documents, and uses the first non-blank path with 素材输出 appended. If
    /// neither yields a path, it falls back under LocalApplicationData.
    /// </summary>
    internal static string MaterialOutputRoot()
    {
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments })
        {
            try
            {
                string root = Environment.GetFolderPath(folder);
                if (!string.IsNullOrWhiteSpace(root))
                {
                    return Path.Combine(root, "素材输出");
                }
            }
            catch (Exception ex) when (ex is ArgumentException or PlatformNotSupportedException or IOException)
            {
                // 系统没有该特殊目录时继续尝试下一个已知位置，最终使用本机应用数据目录。
            }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "outputs");
    }

    /// <summary>
    /// Takes the first non-blank of four aliases, strips whitespace and double quotes, and resolves
    /// relative paths against the current directory, so "\"D:\\out\"" becomes D:\out. The directory
    /// is created every time, and a bad path throws here.
    /// </summary>
    private static string ResolveOutputDirectory(IReadOnlyDictionary<string, string> fields, string kind)
    {
        string explicitPath = Field(fields, "保存位置", "输出目录", "output_directory", "outDir");
        string path = explicitPath.Length == 0
            ? DefaultOutputDirectory(kind)
            : Path.GetFullPath(explicitPath.Trim().Trim('"'));
        // The 瓶子优化 subfolder is added only to the default path, never to a path the user chose.
        if (explicitPath.Length == 0 && kind == "label_design" && Field(fields, "处理模式") == "瓶子优化")
        {
            path = Path.Combine(path, "瓶子优化");
        }
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Unlisted kinds use SafeToken, so "my kind" becomes the folder my_kind under the material
    /// root.
    /// </summary>
    internal static string DefaultOutputDirectory(string kind)
    {
        string leaf = OutputFolderNames.TryGetValue(kind, out string? label) && label.Length > 0 ? label : SafeToken(kind);
        return Path.Combine(MaterialOutputRoot(), leaf);
    }

    /// <summary>
    /// Splits on CR, LF, | and ;. A directory adds its top-level image files sorted
    /// case-insensitively, a file adds itself, and anything that does not exist is dropped
    /// silently.
    /// </summary>
    private static List<string> InputPaths(string value)
    {
        var result = new List<string>();
        foreach (string raw in (value ?? "").Split(new[] { '\r', '\n', '|', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string path = raw.Trim().Trim('"');
            if (Directory.Exists(path))
            {
                result.AddRange(Directory.EnumerateFiles(path).Where(IsImage).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            }
            else if (File.Exists(path))
            {
                result.Add(path);
            }
        }
        // Duplicates are removed case-insensitively, keeping first positions, so a file listed and
        // also found in its folder appears once.
        return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Blank input means no region. Otherwise the value must split into exactly four
    /// invariant-culture numbers, so "0.1，0.2 0.8;0.9" parses; a decimal comma such as "0,5" splits
    /// into extra parts and throws. The range is not checked here.
    /// </summary>
    private static NativeWhiteBackgroundRegion? ParseRegion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var parts = value.Split(new[] { ',', '，', ' ', '；', ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || !parts.All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
        {
            throw new ArgumentException("框选区域必须是 x0,y0,x1,y1 的归一化坐标。", nameof(value));
        }
        return new NativeWhiteBackgroundRegion(
            double.Parse(parts[0], CultureInfo.InvariantCulture),
            double.Parse(parts[1], CultureInfo.InvariantCulture),
            double.Parse(parts[2], CultureInfo.InvariantCulture),
            double.Parse(parts[3], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns the trimmed value of the first alias that is present and non-blank; a blank value
    /// moves on to the next alias, and no match returns "". Key case-sensitivity follows the
    /// dictionary's comparer.
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        foreach (string name in names)
        {
            if (!fields.TryGetValue(name, out string? value))
            {
                continue;
            }
            string trimmed = value?.Trim() ?? "";
            if (trimmed.Length > 0)
            {
                return trimmed;
            }
        }
        return "";
    }

    /// <summary>
    /// Blank returns the fallback; any other text is on only for 开, 是, true, 1 or on, so "关" turns
    /// off a switch that defaults on.
    /// </summary>
    private static bool IsOn(string value, bool fallback = false)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToLowerInvariant() is "开" or "是" or "true" or "1" or "on";

    /// <summary>
    /// Invariant culture; empty or unparsable text returns the fallback.
    /// </summary>
    private static int ParseInt(string value, int fallback)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback;

    /// <summary>
    /// Invariant culture with NumberStyles.Float, so "0.06" parses but "1,000" falls back.
    /// </summary>
    private static double ParseDouble(string value, double fallback)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : fallback;

    private static string? EmptyToNull(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// Replaces every character that is not a letter, digit, '-' or '_' with '_', one for one, so
    /// the length is unchanged.
    /// </summary>
    private static string SafeToken(string value)
        => new(value.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());

    /// <summary>
    /// The extension is compared case-insensitively, so ".PNG" counts; files without an extension
    /// never do.
    /// </summary>
    private static bool IsImage(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".tif" or ".tiff" or ".gif";
    }
}
