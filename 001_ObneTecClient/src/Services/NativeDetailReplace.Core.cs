/*
 * Runs one detail-page batch. ReplaceAsync forwards to ExecuteCoreAsync, which reads every option
 * from the fields dictionary and checks mode, concurrency, output folder, random delivery and
 * size. It then packs the shared state into a ReplaceBatch whose workers render groups of either
 * one job or one adjacent seam pair. After each round, groups with redoable outcomes lose their
 * failed items and are resubmitted, for at most three rounds. Pairs are then spliced, operational
 * exceptions become failure items, the temporary work folder is removed, and results are returned
 * sorted by input and image index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services
{
    public sealed partial class NativeDetailReplace
    {
        /// <summary>
        /// The executor's entry for detail_replace. timeoutSeconds is the executor's default; the
        /// batch takes its request timeouts from the service's configuration. progress runs 0–100.
        /// </summary>
        public Task<NativeDetailReplaceResult> ReplaceAsync(
            IReadOnlyDictionary<string, string> fields,
            string outDir,
            BusinessApi api,
            int timeoutSeconds,
            Action<string>? log,
            Action<double>? progress,
            CancellationToken ct)
            => ExecuteCoreAsync(fields, api, outDir, log ?? (_ => { }), progress ?? (_ => { }), ct);

        /// <summary>
        /// ReplaceAsync swaps null callbacks for no-ops, so log and progress are called here
        /// without null checks.
        /// </summary>
        private static async System.Threading.Tasks.Task<NativeDetailReplaceResult> ExecuteCoreAsync(
            IReadOnlyDictionary<string, string> fields,
            BusinessApi api,
            string outDir,
            Action<string> log,
            Action<double> progress,
            CancellationToken ct)
        {
            // gate is handed to the batch scope with jobs and items, and it is also taken below
            // while failed items are pruned between rounds.
            var gate = new object();
            var jobs = new List<Job>();
            var items = new List<NativeDetailReplaceItem>();
            // A non-empty save-location field wins over the executor's outDir, which is only the
            // fallback.
            string directory = Field(fields, "保存位置");
            if (directory.Length == 0)
            {
                directory = outDir;
            }

            // A fresh GUID per call gives each batch its own temp folder; the finally block tries
            // to delete it recursively.
            string work = Path.Combine(Path.GetTempPath(), "obnetec_detail_work_" + Guid.NewGuid().ToString("N"));
            progress(0);
            try
            {
                // No default template is appended, so an empty job list is rejected at once.
                CollectJobs(fields, jobs);
                if (jobs.Count == 0)
                {
                    throw Local("请添加详情页目录或多行场景图路径；不追加默认模板。", "missing_scenes");
                }

                ct.ThrowIfCancellationRequested();
                // Seam hints are indexed by job position before the mode is read, so they exist in
                // every mode and serve both the pairing below and the final splice.
                IReadOnlyDictionary<int, SeamHint> seams = DetailSeam.Index(jobs.Select(job => job.Path).ToList(), log, ct);
                string mode = Field(fields, "处理模式");
                // An empty mode and the smart label both map to SmartMode, and two copy-only
                // labels map to CopyAllMode; anything else outside the three constants is
                // rejected.
                if (mode.Length == 0 || mode == "智能换瓶")
                {
                    mode = SmartMode;
                }

                if (mode == "仅复制全部" || mode == "仅复制全部（无需AI）")
                {
                    mode = CopyAllMode;
                }

                if (mode != SmartMode && mode != ReplaceAllMode && mode != CopyAllMode)
                {
                    throw Local("处理模式只能为智能换瓶（有瓶贴瓶·无瓶跳过）、全部换瓶或仅复制全部（不调用AI）；智能配色已取消。", "invalid_mode");
                }
                int concurrency = 3;
                string rawConcurrency = Field(fields, "并发");
                // concurrency keeps its default of 3 only when the field is empty; otherwise it
                // must parse with the invariant culture into 1–4, so "5" or "two" throws
                // invalid_concurrency.
                if (rawConcurrency.Length > 0 && (!int.TryParse(rawConcurrency, NumberStyles.Integer, CultureInfo.InvariantCulture, out concurrency) || concurrency < 1 || concurrency > 4))
                {
                    throw Local("并发只能为1、2、3或4，默认3。", "invalid_concurrency");
                }

                // This is checked after the fallback, so a blank field plus a blank or whitespace
                // outDir fails here.
                if (string.IsNullOrWhiteSpace(directory))
                {
                    throw Local("请指定保存位置或 outDir。", "missing_output_directory");
                }

                // The full path replaces directory, so the logs, the batch scope and the result
                // all report the same absolute folder.
                string saveRoot = Path.GetFullPath(CleanPath(directory));
                directory = saveRoot;
                Directory.CreateDirectory(directory);
                bool copyOnly = mode == CopyAllMode;
                string rawRandom = Field(fields, "随机发货");
                // The random-delivery switch is only checked outside copy-only mode, and
                // randomEnabled is forced false there, so any value is ignored when copying.
                if (!copyOnly && rawRandom.Length > 0 && rawRandom != "开" && rawRandom != "关")
                {
                    throw Local("随机发货只能为开或关，默认关。", "invalid_random_delivery");
                }
                bool randomEnabled = !copyOnly && rawRandom == "开";
                // The original-size default also matters below, where pairs are only formed at
                // original size.
                string size = Field(fields, "尺寸");
                if (size.Length == 0)
                {
                    size = "原图尺寸";
                }
                if (!copyOnly)
                {
                    ValidateSize(size);
                }
                string product = CleanPath(Field(fields, "新产品图路径"));
                // Product B and the random template are read only when random delivery is on;
                // otherwise both stay empty, which the later checks treat as absent.
                string productB = randomEnabled ? CleanPath(Field(fields, "产品图B路径")) : "";
                string randomTemplate = randomEnabled ? CleanPath(Field(fields, "随机发货模板")) : "";
                // A template the user supplied must exist. The built-in one is only tried when
                // none was given, and if it yields null or empty the batch goes on with no
                // template.
                if (randomEnabled && randomTemplate.Length > 0 && !File.Exists(randomTemplate))
                {
                    throw Local("随机发货模板不存在；请重新选择模板或关闭随机发货。", "invalid_random_template");
                }
                if (randomEnabled && randomTemplate.Length > 0)
                {
                    log("已读取随机发货模板：" + Path.GetFileName(randomTemplate) + "；模板将作为随机发货请求的参考图发送。");
                }

                if (randomEnabled && randomTemplate.Length == 0)
                {
                    // 没传自己的模板：兜底到随包内置的默认随机发货模板
                    string fallback = RandomDeliveryTemplate.ExtractEmbedded(null) ?? "";
                    if (fallback.Length > 0)
                    {
                        randomTemplate = fallback;
                        log("随机发货：未上传模板 → 使用随包内置的默认模板（%APPDATA%\\AI工具箱\\随机发货默认模板.jpg）。");
                    }
                }

                // An extra template page is considered only when no job is random-delivery by
                // name. The probe asks about the first job alone, and only if no job carries an
                // error; a null or false answer counts as no random layout.
                if (randomEnabled && randomTemplate.Length > 0 && jobs.Count > 0 && !jobs.Any(job => RandomByName(job.Path)))
                {
                    bool hasRandomLayout = jobs.All(job => job.Error is null);
                    if (hasRandomLayout)
                    {
                        hasRandomLayout = await ProbeAsync(jobs[0].Path, RandomQuestion, api, ct).ConfigureAwait(false) == true;
                    }

                    if (!hasRandomLayout)
                    {
                        // The template is added at most once, at the end with the next index, so a
                        // template already among the jobs is not duplicated.
                        if (!jobs.Any(job => job.Path == randomTemplate))
                        {
                            jobs.Add(new Job(jobs.Count, randomTemplate, null));
                        }

                        log($"随机发货：本批场景图里没有随机发货版面 → 追加 1 张内置模板图（包装A + 包装B 双瓶）；原 {jobs.Count - 1} 张详情页照常换瓶，不受影响。");
                    }
                    else
                    {
                        log("随机发货：本批场景图本身就是随机发货版面 → 按原版面换双瓶。");
                    }
                }

                string rawBrand = Field(fields, "品牌名");
                // Removes each brand placeholder, meaning the brand word, an optional name suffix,
                // any separators and the token that follows, so a field holding only such a
                // placeholder ends up empty and counts as no brand.
                string brand = System.Text.RegularExpressions.Regex.Replace(rawBrand, @"品牌(?:名)?[\s:：\-—]*[^\s,，;；、|｜/\\]*", "").Trim();
                if (rawBrand.Length > 0 && brand.Length == 0 && !copyOnly)
                {
                    log("品牌名占位词已剔除；生成页按无品牌规则处理，原样复制页不修改品牌或像素。");
                }

                log($"详情页：{mode}，完整批次 {jobs.Count} 项，并发 {concurrency}，保存位置平铺：{directory}");
                if (copyOnly)
                {
                    log("仅复制全部：不读取词条、不识别、不出图；忽略产品图、尺寸和随机发货。");
                }
                else
                {
                    log("先识别再出图：每项都会先确认是否随机发货、是否含主展示包装，确认后才提交替换。");
                }

                // Configuration, geometry, tint and references are built lazily, once, under
                // ExecutionAndPublication. Copy-only batches and batches that never need them do
                // no work, and concurrent workers share one instance. The workers share the rest of
                // this batch's state through run.
                var run = new ReplaceBatch
                {
                    scope = new Scope { fields = fields, api = api, ct = ct, gate = gate, jobs = jobs, items = items, directory = directory, work = work, Log = log, Report = progress },
                    mode = mode, randomEnabled = randomEnabled, copyOnly = copyOnly, size = size, brand = brand,
                    product = product, productB = productB, randomTemplate = randomTemplate, seams = seams,
                };
                // ExecutionAndPublication makes each factory run at most once across workers; the
                // Task-valued ones cache the task itself, so a faulted load stays faulted for the
                // whole batch.
                run.config = new Lazy<Task<BusinessConfiguration>>(run.LoadConfigurationAsync, LazyThreadSafetyMode.ExecutionAndPublication);
                run.productGeometry = new Lazy<ProductGeometry>(run.MeasureProduct, LazyThreadSafetyMode.ExecutionAndPublication);
                run.productTint = new Lazy<string>(run.BuildTintLock, LazyThreadSafetyMode.ExecutionAndPublication);
                run.productReference = new Lazy<Task<string>>(run.PrepareProductA, LazyThreadSafetyMode.ExecutionAndPublication);
                run.productBReference = new Lazy<Task<string>>(run.PrepareProductB, LazyThreadSafetyMode.ExecutionAndPublication);
                var batchWatch = System.Diagnostics.Stopwatch.StartNew();
                // Maps each upper seam hint to the next index; for example, an upper hint at 4
                // gives 4→5.
                var spliceSeams = seams.Values.Where(candidate => candidate.IsUpper).ToDictionary(candidate => candidate.Index, candidate => candidate.Index + 1);
                // Pairing is only attempted when generating at original size with a product image.
                bool isPair = !copyOnly && size == "原图尺寸" && product.Length > 0;
                var groups = run.groups;
                for (int i = 0; i < jobs.Count; i++)
                {
                    // A pair needs adjacent, error-free jobs that are not random-delivery by name
                    // and that CanMergePair accepts; i++ skips the partner so it is not also
                    // grouped alone. With hints {2→3} and five jobs the groups are
                    // [0],[1],[2,3],[4].
                    if (isPair && spliceSeams.TryGetValue(i, out int partner) && partner == i + 1 && partner < jobs.Count && jobs[i].Error is null && jobs[partner].Error is null && !RandomByName(jobs[i].Path) && !RandomByName(jobs[partner].Path) && run.CanMergePair(i, partner))
                    {
                        groups.Add(new[] { i, partner });
                        i++;
                    }
                    else
                    {
                        groups.Add(new[] { i });
                    }
                }

                // Identification has its own 4-slot limit (run.identifyGate), separate from the 1–4
                // render concurrency.
                if (!copyOnly && jobs.Count > 0)
                {
                    // Only single-job groups start identification up front; paired jobs leave a
                    // null slot that the retry loop fills if the pair is split.
                    var eligible = groups.Where(group => group.Length == 1).Select(group => group[0]).ToHashSet();
                    run.identifyTasks = new Task<IdentifyResult>[jobs.Count];
                    foreach (int eligibleIndex in eligible)
                    {
                        run.identifyTasks[eligibleIndex] = run.StartIdentify(eligibleIndex);
                    }
                }

                // Each round stops early on a points stop or cancellation, and otherwise continues
                // until nothing is redoable or round 3 has run.
                for (int round = 1; ; round++)
                {
                    // Starts min(concurrency, groups) workers, each given its slot number; with
                    // concurrency 3 and two groups, only slots 0 and 1 start.
                    await Task.WhenAll(Enumerable.Range(0, Math.Min(concurrency, run.groups.Count)).Select(run.RunForIndexAsync)).ConfigureAwait(false);
                    if (Volatile.Read(ref run.pointsStopped) == 1 || ct.IsCancellationRequested)
                    {
                        break;
                    }

                    var uncovered = run.groups.Where(run.AnyRedoable).ToList();
                    if (uncovered.Count == 0 || round >= 3)
                    {
                        break;
                    }

                    // Pairs pass through SplitBannedPair before the retry, so a resubmitted pair
                    // may come back as single-job groups.
                    uncovered = uncovered.SelectMany(run.SplitBannedPair).ToList();
                    lock (gate)
                    {
                        foreach (var group in uncovered)
                        {
                            foreach (int jobPosition in group)
                            {
                                // Group entries are positions in jobs while items carry the job's
                                // Index, so each position is translated before matching.
                                int jobIndex = jobs[jobPosition].Index;
                                // A swap-missed outcome is recorded in swapRetried before that
                                // job's failed items are removed; its successful items are kept.
                                if (items.Any(item => item.InputIndex == jobIndex && item.ErrorCode == SwapMissedCode))
                                {
                                    run.swapRetried.TryAdd(jobIndex, 1);
                                }
                                items.RemoveAll(item => item.InputIndex == jobIndex && !item.Succeeded);
                            }
                        }

                        // The counters are rebuilt from the surviving items, so the next round
                        // starts from what has already succeeded.
                        run.okImages = items.Count(item => item.Succeeded && item.FilePath is not null);
                        run.done = 0;
                    }

                    run.next = -1;
                    run.groups = uncovered;
                    foreach (var group in uncovered)
                    {
                        if (group.Length == 1)
                        {
                            int index = group[0];
                            // A pair split into singles gets its identification started here
                            // because its slot was left null; existing tasks are reused.
                            if (run.identifyTasks.Length > index && run.identifyTasks[index] is null)
                            {
                                run.identifyTasks[index] = run.StartIdentify(index);
                            }
                        }
                    }

                    log($"自动补出：{uncovered.Sum(group => group.Length)} 项未出图或没换到新产品，第 {round + 1}/3 轮重新提交（未完成项重新出图，成功项不动）。");
                }

                // Splicing is skipped on cancellation and receives the job positions of the
                // two-job groups in run.groups as it stands after the last round.
                if (!ct.IsCancellationRequested)
                {
                    SpliceSeams(
                        seams,
                        items,
                        run.groups.Where(group => group.Length == 2).SelectMany(group => group).ToHashSet(),
                        log,
                        ct);
                }

                batchWatch.Stop();
                // Timing statistics are logged only when identification counted at least one page.
                if (!copyOnly && run.countedPages.Count > 0)
                {
                    log($"识别阶段实测：{run.countedPages.Count} 页里，随机发货判定共 {run.batchMs[0] / 1000.0:0.0} 秒、"
                        + $"包装判定与原瓶占位共 {run.batchMs[1] / 1000.0:0.0} 秒"
                        + $"（{run.measuredBoxes} 页量到占位、其余走泛化规则）；"
                        + $"本批总用时 {batchWatch.Elapsed.TotalSeconds:0} 秒，识别跑在独立 4 路槽位、不再占用出图并发。");
                }
            }
            catch (Exception exception) when (IsOperational(exception))
            {
                // If the failure came before any job was collected, a placeholder job at index 0
                // carries the error, so the result is never empty.
                if (jobs.Count == 0)
                {
                    jobs.Add(new Job(0, "详情页批次", null));
                }

                // Jobs that already have any item keep it, so partial successes survive an
                // operational exception.
                foreach (Job job in jobs)
                {
                    if (!items.Any(item => item.InputIndex == job.Index))
                    {
                        items.Add(Failure(new NativeDetailReplaceItem(job.Index, job.Path, 0, "pending", null, null, null, ""), exception));
                    }
                }

                progress(100);
            }
            finally
            {
                // IO and access errors during cleanup are swallowed so they cannot replace the
                // batch's result or exception.
                try
                {
                    if (Directory.Exists(work))
                    {
                        Directory.Delete(work, true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Sorting by input and then image index gives a fixed order however the workers
            // finished, and the file list keeps only succeeded items that have a path.
            NativeDetailReplaceItem[] ordered = items.OrderBy(item => item.InputIndex).ThenBy(item => item.ImageIndex).ToArray();
            var result = new NativeDetailReplaceResult(
                ordered.Where(item => item.Succeeded && item.FilePath is not null).Select(item => item.FilePath!).ToArray(),
                ordered,
                ct.IsCancellationRequested,
                directory);
            log(result.Text);
            return result;
        }
    }
}
