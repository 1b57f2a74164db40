/*
 * Runs a batch of label designs. It first gathers valid reference images and analyses the source
 * material through two concurrent vision lanes. It then builds one Job per entry of the version's
 * expanded download list and lets a pool of workers drain those jobs through DesignOne. Log and
 * progress calls go through Emit and Report, which share one lock and a closed flag so nothing
 * reaches the UI after teardown. The linked deadline token feeds the network and OCR calls and is
 * cancelled only after all workers return. Finished files are then screened against protected and
 * suppressed texts, summarised in the log, and only unflagged paths are returned.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace ObneTec.Client.Services;

public sealed partial class NativeLabelDesign
{
    /// <summary>
    /// Returns only saved paths that hit neither text set. The caller's token cancels everything
    /// through the linked deadline. The log and progress delegates can be called from worker
    /// threads until the gate closes.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RunAsync(Inputs input, BusinessApi api, string output, Action<string> log, Action<double> progress, CancellationToken ct)
    {
        BusinessConfiguration config = api.CurrentOrDefault();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the whole batch at 50 minutes even if the caller never cancels. The delay
        // continuation further down cancels the same source as a second path.
        deadline.CancelAfter(TimeSpan.FromMinutes(50));
        object callbackGate = new();
        // Becomes true under callbackGate when the batch winds down. After that, Emit and Report
        // drop every call, and exceptions from either delegate are swallowed so a failing UI
        // handler cannot fail a worker.
        bool callbacksClosed = false;
        // 本地后处理可能因为平台排队滞后；外部对话可能到点仍返回结果。
        // 收尾窗口关闭并取消子任务后，外迟回调再也不能写旧 UI 或复刻进度。
        void Emit(string text)
        {
            lock (callbackGate)
            {
                if (callbacksClosed) return;
                try { log?.Invoke(text); } catch { }
            }
        }
        // 同一闸下进度与日志互斥：取消/超时后 finally 要改按钮文本，
        // 残留的迟到进度回调再排进消息队列就会把它覆盖回“批量保存”。
        void Report(double value)
        {
            lock (callbackGate)
            {
                if (callbacksClosed) return;
                try { progress?.Invoke(Math.Clamp(value, 0, 1)); } catch { }
            }
        }
        List<string> references = [];
        // Validates one optional image by loading it. An empty path is skipped without a log line.
        // A non-cancellation operational failure logs the file name and returns false, so the
        // image is left out instead of aborting the batch.
        async Task<bool> CollectReference(string path)
        {
            if (path.Length == 0) return false;
            try
            {
                RequireFile(path, "可选素材");
                await LoadAsync(path, ct).ConfigureAwait(false);
                return true;
            }
            catch (Exception error) when (Operational(error) && error is not OperationCanceledException)
            {
                log("已过滤无效可选图片：" + Path.GetFileName(path));
                return false;
            }
        }
        if (await CollectReference(input.Material).ConfigureAwait(false)) references.Add(input.Material);
        if (await CollectReference(input.Dimension).ConfigureAwait(false)) references.Add(input.Dimension);
        // Template images fill the remaining room up to nine references, in case-insensitive name
        // order. With material and dimension both accepted, at most seven template files are
        // tried, and a rejected file still uses one of those places.
        if (Directory.Exists(input.TemplateDirectory))
            foreach (string file in Directory.EnumerateFiles(input.TemplateDirectory, "*.*", SearchOption.TopDirectoryOnly)
                .Where(IsImage).OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(0, 9 - references.Count)))
                if (await CollectReference(file).ConfigureAwait(false)) references.Add(file);
        // Example: three references, a logo, a non-empty brand and four expanded downloads give 3
        // + 2 + 1 + 4 = 10. This value later goes into each job's protected-text lookup.
        int candidateVerifyGate = references.Count + (input.Logo.Length > 0 ? 2 : 1) + (input.Brand.Length + input.Copy.Length > 0 ? 1 : 0) + DesignReferencePack.ExpandDownloads(input.Version).Length;
        log($"参考图核验：{references.Count} 张，Agent 已自主补齐 {DesignReferencePack.ExpandDownloads(input.Version).Length} 张视觉语言参照；运行时不下载外部文件");
        try
        {
        // The job count is the length of the version's expanded download list, so input.Type,
        // angles and briefs are indexed from 0 to total minus one.
        int total = DesignReferencePack.ExpandDownloads(input.Version).Length;
        progress?.Invoke(.02); log($"参考图核验：{references.Count() + (DesignReferencePack.ExpandDownloads(input.Version).Length > 0 ? 1 : 0)} 张，已补齐 {DesignReferencePack.ExpandDownloads(input.Version).Length} 张");
        // 用户已经露面的品名、卖点和 Logo 方向必须压过档案里的相邻变体。
        // 先把这些结论写入核心文字和视觉上下文，后续的“自定义”Logo 才会
        // 从本地字体库展开，而不是回落到案例参考里最相近的默认 Logo。
        DesignReferencePack.SetUserOverrides(input.Brand, input.Product, input.Model, input.Logo);
        string[] imagePrompts = Agent.CreativePrompts(input.Type, total, input.Version, input.Dimension.Length > 0, input.Material.Length > 0, input.TemplateDirectory.Length > 0, null, input.Logo.Length > 0);
        // 改文字模式且没写型号时，自动识别出的型号也要填进去
        if (input.Mode != 0 && input.Model.Length == 0)
            input = input with { Model = Agent.AutoModel(input.Brand, input.Product, input.Type) };
        Task<Material> materials = LoadMaterialAsync(input, api, config, log, ct, deadline);
        Material material = await materials.ConfigureAwait(false);
        input = BackFillModel(input, material.Product);
        // 卖点池基于素材分析结果（品名与原标签文字）调研。
        IReadOnlyList<string> sellingPool = await CollectSellingPoolAsync(input, material, api, log, ct).ConfigureAwait(false);
        string[] angles = Agent.CreativeAngles(input.Type, total, input.Version, input.Dimension.Length > 0, input.Material.Length > 0, input.TemplateDirectory.Length > 0);
        DesignBrief[] briefs = Agent.Briefs(input.Type, total, input.Version, angles);
        Job[] jobs = new Job[total];
        for (int i = 0; i < total; i++) jobs[i] = new Job(input.Type[i], angles[i], BuildPrompt(input, material, i, sellingPool, imagePrompts), angles[i], references, i, briefs[i], input.Logo.Length > 0);
        // 传图的一律改字：人家的字已经印在图里，新词再叠一份就是重影。不传图才允许平台从零画。
        bool useApi = input.Mode != 1 || input.Material.Length > 0;
        // 品牌与适用机型是用户输入 / 本地图册锁定事实：无论原图是否露出，
        // 都必须进入可评分合同。原图中新发现的机型属于图片事实，需单独确认。
        HashSet<string> protectedTexts = useApi ? DesignVerify.ProtectedTextsFor(input.Brand, "", input.Model) : new(StringComparer.Ordinal);
        HashSet<string> suppressedTexts = new(StringComparer.Ordinal);
        // Text extraction from the material is best effort: any failure, including deadline
        // cancellation, is swallowed and the batch goes on.
        if (input.Material.Length > 0 && OpenTypeText.Supports(input.Material))
            try { (await OpenTypeText.ExtractAsync(input.Material, api, config, deadline.Token).ConfigureAwait(false))?.AddProtected(); } catch { }

        // On the API path the semaphore admits one DesignOne call at a time, however many workers
        // start below. Locally it admits one per processor.
        int slotCount = useApi ? Math.Min(1, total) : Environment.ProcessorCount;
        SemaphoreSlim slots = new(slotCount, slotCount);
        bool reference = false;
        string[] images = useApi ? Job.IncludeMaterial(input.Material, input.Dimension, input.TemplateDirectory, references) : Array.Empty<string>();
        log($"图像图片参考：{images.Length} 张（由升级 Agent 统一决定）");
        ConcurrentStack<int> retryQueue = new();
        int next = 0, completed = 0, pointsStopped = 0;
        Outcome[] results = new Outcome[jobs.Length];
        // Every slot starts as an abandoned outcome, so a job no worker reaches before
        // cancellation still has a result at the end.
        for (int index = 0; index < jobs.Length; index++) results[index] = Abandoned(jobs[index].Item, BusinessRetryAfter.Compose(index + 1, 4));
        double seconds = config.ImageRequestTimeoutSeconds;
        Stopwatch clock = Stopwatch.StartNew();
        async Task Run()
        {
            while (true)
            {
                // A worker first tries the stack, then claims the next unused index atomically.
                // Increment returns the new value, so subtracting one gives the claimed slot. The
                // worker exits once the index passes the last job.
                if (!retryQueue.TryPop(out int index))
                {
                    index = Interlocked.Increment(ref next) - 1;
                    if (index >= jobs.Length) return;
                }
                else Emit("⏳ 排队等待平台白天名额（至少 60 秒）");
                // The wait sits outside the try, so a cancelled wait ends the worker without
                // releasing a slot it never took.
                await slots.WaitAsync(deadline.Token).ConfigureAwait(false);
                try
                {
                    Outcome outcome = await DesignOne(jobs[index], api, config, images, $"{output}-{index + 1}",
                        reference && index == input.ReferenceSlot, pointsStopped == 0,
                        profile => { lock (suppressedTexts) foreach (string text in profile.SuppressedTexts()) suppressedTexts.Add(text); },
                        profile => DesignVerify.ProtectedTextsFor(input.Brand, profile.MachineText(), input.Model, candidateVerifyGate, profile.Assets.Length),
                        input.Brand, input.Product, input.Mode != 0, input.Logo.Length > 0, true, seconds, deadline.Token, Emit,
                        (value, phase) =>
                        {
                            // Mid-job progress is scaled to the batch: with four jobs, one
                            // completed and the current one halfway, the report is (1 + 0.5) / 4 =
                            // 0.375. These reports stop once the deadline is cancelled. Report
                            // takes the same lock again, which the reentrant monitor allows.
                            lock (callbackGate) if (!deadline.IsCancellationRequested) Report((completed + value) / jobs.Length);
                        }, callbackGateHeld: true).ConfigureAwait(false);
                    results[index] = outcome;
                    if (outcome.Points) Interlocked.Exchange(ref pointsStopped, 0);
                    // Only Points or Finished outcomes advance the completed count. Any other
                    // outcome is stored but leaves the progress fraction unchanged.
                    if (outcome.Points || outcome.Finished) Interlocked.Increment(ref completed);
                    Report((double)Volatile.Read(ref completed) / jobs.Length);
                }
                catch (Exception error) when (Operational(error))
                {
                    // An operational failure still counts as completed so progress can reach the
                    // end. Other exceptions escape the loop and end only this worker, after the
                    // finally returns its slot.
                    results[index] = Failure(jobs[index].Item, NativeLabelFailure.From(error));
                    Interlocked.Increment(ref completed);
                    Report((double)Volatile.Read(ref completed) / jobs.Length);
                }
                finally { slots.Release(); }
            }
        }
        // 品类图片异常时会一路排到整个批次结束；50 分钟自愈不依赖异常发生地。
        _ = Task.Delay(TimeSpan.FromMinutes(50)).ContinueWith(_ =>
        {
            // The continuation can outlive the using block, and Cancel on a disposed source
            // throws, so that exception is discarded.
            try { deadline.Cancel(); }
            catch { }
        }, TaskScheduler.Default);

        // 按实测可用上限开并发，不再按核心数（Environment.ProcessorCount
        // 在高核机器上会白白排成几十轮）。
        int local = Math.Min(jobs.Length, useApi ? 6 : Math.Max(2, Environment.ProcessorCount));
        // Example: ten jobs on the API path start six workers. Twelve local jobs on an eight-core
        // machine start eight workers. A single job starts one worker.
        Task[] workers = Enumerable.Range(0, local).Select(_ => Run()).ToArray();
        try
        {
            // 50 分钟批任务自愈闸是总闸：任一 worker 异常或残留 CPU 链都阻止
            // 超时弹窗、第二次批处理和 GPU 释放抢跑；取消只向 HTTP/OCR token 传播。
            try { await Task.WhenAll(workers).ConfigureAwait(false); }
            catch when (deadline.IsCancellationRequested) { }
            catch (Exception error) when (Operational(error)) { }
            catch (Exception error) { log("⚠️ 批量保存 worker 异常：" + error.Message); }
        }
        finally
        {
            // 两个 using/finally 共同持有 CTS。取消和释放必须排到全部 worker
            // 都已退出之后；否则慢路径异常会让静止代码把仍在跑的批次释放走。
            try { await Task.WhenAll(workers).ConfigureAwait(false); }
            catch { }
            // Cancelling here stops any work still tied to the token. Closing the gate afterwards
            // turns every later Emit or Report into a no-op.
            deadline.Cancel();
            lock (callbackGate) callbacksClosed = true;
        }
        // Called directly instead of through Report, because the gate is already closed and Report
        // would drop the final value.
        progress?.Invoke(1);
        // Outcomes with an empty File produced no image and are left out of every count that
        // follows.
        List<string> files = results.Select(outcome => outcome.File).Where(path => path.Length > 0).ToList();
        string[] unsafeProtected = files.Where(path => PathHits(path, protectedTexts).Any()).ToArray();
        string[] unsafeGenerated = files.Where(path => PathHits(path, suppressedTexts).Any()).ToArray();
        // An outcome counts as abandoned when it is Finished but not Completed. Together with the
        // soft-accepted drafts below, it makes up the figure in the recovery line.
        int abandonedCount = results.Count(outcome => outcome.Finished && !outcome.Completed);
        int softGenerated = 0;
        // Completed outcomes at error level 2 whose file passed both screens are logged one by one
        // with their soft issue, and each is counted.
        foreach (Outcome outcome in results.Where(outcome => outcome.Completed && outcome.ErrorLevel == 2
            && outcome.File.Length > 0 && !unsafeProtected.Contains(outcome.File, StringComparer.OrdinalIgnoreCase)
            && !unsafeGenerated.Contains(outcome.File, StringComparer.OrdinalIgnoreCase)))
        {
            lock (callbackGate)
            {
                softGenerated++;
                log($"第 {outcome.Index + 1} 张接受版式墨迹风险：{outcome.SoftIssue}");
            }
        }
        // 真正成功 = 过品牌 / 卖点 / 产品硬闸，让位的草稿不占成功名额
        int succeeded = results.Count(outcome => outcome.ErrorLevel < 0 && outcome.File.Length > 0
            && !unsafeProtected.Contains(outcome.File, StringComparer.OrdinalIgnoreCase)
            && !unsafeGenerated.Contains(outcome.File, StringComparer.OrdinalIgnoreCase));
        // 成功几张说几张：每张 bad 自带失败原因，不再用一句通用话糊过去
        log($"{(files.Count == jobs.Length ? "全部" : "部分")}完成：{files.Count}/{jobs.Length} 张（成功 {succeeded}，让位 {files.Count - succeeded}）");
        // Example for the summary above: four jobs, three files and two hard-check passes log 部分完成
        // 3/4 with 成功 2 and 让位 1. The warnings below name flagged files by file name only.
        if (unsafeProtected.Length > 0)
            log($"⚠️ {unsafeProtected.Length} 张写成了其它品牌或机型。已剔重保存的图片：{string.Join("、", unsafeProtected.Select(Path.GetFileName))}");
        if (unsafeGenerated.Length > 0)
            log($"⚠️ {unsafeGenerated.Length} 张仍有原图文字残留。已剔重保存的图片：{string.Join("、", unsafeGenerated.Select(Path.GetFileName))}");
        if (unsafeProtected.Length + unsafeGenerated.Length == 0 && abandonedCount + softGenerated > 0)
            log($"{(files.Count == jobs.Length ? "已收回残留图件的全部" : "已收回残留图件中的")} {abandonedCount + softGenerated} 张让位草稿");
        // The comparison ignores case, so a flagged path is removed whatever its casing in the
        // outcome list.
        return files.Where(path => !unsafeProtected.Contains(path, StringComparer.OrdinalIgnoreCase)
            && !unsafeGenerated.Contains(path, StringComparer.OrdinalIgnoreCase)).ToArray();
        }
        finally
        {
            // Also closes the gate when material loading, prompt building or the selling-pool call
            // throws before any worker starts.
            lock (callbackGate) callbacksClosed = true;
        }
    }

    /// <summary>
    /// Product is the user-given or analysed product name. Text is the prepared copy, which is
    /// empty when the analysis returned no facts.
    /// </summary>
    private sealed record Material(string Product, string Text);

    /// <summary>
    /// One lane's result: a success sets Result and a caught exception sets Error. Lane is the name
    /// shown in the log.
    /// </summary>
    private sealed record MaterialOutcome(string Lane, Material? Result, Exception? Error);

    /// <summary>
    /// 标签提取与品类分析并发执行；超时或失败不阻断出图，只降级为仅本地素材。
    /// </summary>
    private static async Task<Material> LoadMaterialAsync(Inputs input, BusinessApi api, BusinessConfiguration config, Action<string> log, CancellationToken ct, CancellationTokenSource deadline)
    {
        // Both lanes start before either is awaited, so they overlap as far as the shared
        // MaterialSlots semaphore allows.
        Task<MaterialOutcome> text = AnalyzeMaterialAsync(false);
        Task<MaterialOutcome> research = AnalyzeMaterialAsync(true);
        await Task.WhenAll(text, research).ConfigureAwait(false);
        // Neither task can fault, because each lane catches everything into its outcome, so these
        // awaits only read finished results.
        MaterialOutcome[] outcomes = [await text.ConfigureAwait(false), await research.ConfigureAwait(false)];
        // When both lanes succeed, label extraction wins because it comes first. When both fail,
        // the result is an empty Material, and each error is logged as a downgrade.
        Material result = outcomes.Select(item => item.Result).FirstOrDefault(item => item is not null) ?? new Material("", "");
        foreach (MaterialOutcome item in outcomes.Where(item => item.Error is not null))
            log($"素材{item.Lane}未完成：{DesignVerify.ShortReason(item.Error!.Message)}（已降级为仅本地素材）");
        return result;

        async Task<MaterialOutcome> AnalyzeMaterialAsync(bool research)
        {
            string lane = research ? "品类分析" : "标签提取";
            // Records whether the wait succeeded, so a lane cancelled while waiting does not
            // release a slot it never held and raise the semaphore count.
            bool entered = false;
            try
            {
                await MaterialSlots.WaitAsync(deadline.Token).ConfigureAwait(false);
                entered = true;
                string question = MaterialQuestion(research, input.Brand, input.Product) +
                    "\n只输出JSON：{\"product\":\"完整品名，不可辨留空\",\"facts\":\"可见事实及分析正文，推断与待核实项明确标注\",\"selling\":\"标签上印的卖点/标语原文，逐条照抄、多条用｜分隔；看不清或没有就留空\",\"category\":\"品类\",\"scenes\":\"使用场景\",\"layout\":\"版式\"}。";
                using JsonDocument document = JsonDocument.Parse(JsonObject(await VisionAsync(api, config, question, new[] { input.OldPath }, research ? 60 : 90, deadline.Token).ConfigureAwait(false)));
                JsonElement root = document.RootElement;
                // A product typed by the user always takes precedence over the model's answer.
                string product = input.Product.Length > 0 ? input.Product : CleanName(JsonText(root, "product"));
                string facts = JsonText(root, "facts");
                // 标签卖点词是最准确的输入：后续卖点池直接基于它升级；选文案的屏蔽链也要同时
                // 认得这些词，否则在去字化检验稿件里数到它们，本来最该被选中的文字反而被当成命中。
                string selling = JsonText(root, "selling");
                string text = facts + (selling.Length > 0 ? "\n原标签卖点原文：" + selling : "") + "\n品类参考：" + JsonText(root, "category") + "\n场景参考：" + JsonText(root, "scenes") + "\n版式参考：" + JsonText(root, "layout");
                // Without facts the copy stays empty even if other fields came back, while the
                // product name is still kept.
                Material material = new(product, facts.Length == 0 ? "" : PrepareCopy(text, input.Brand.Length == 0, input.Logo.Length > 0));
                return new MaterialOutcome(lane, material, null);
            }
            catch (Exception error) { return new MaterialOutcome(lane, null, error); }
            finally { if (entered) MaterialSlots.Release(); }
        }
    }
}
