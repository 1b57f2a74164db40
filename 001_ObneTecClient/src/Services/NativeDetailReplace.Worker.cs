/*
 * Runs one worker of a concurrent batch that swaps the product packaging in detail-page images
 * through a cloud image API. Workers share an atomic counter, and each claims the next group of
 * page indices from groups. A two-page group is stitched into one tall image, generated once and
 * cut back into two pages. A single page either keeps its original as a copy or is generated and
 * delivered according to its precomputed identify result. Every outcome is appended to scope.items
 * under scope.gate, and a shared insufficient-points flag makes later groups fail without
 * submitting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services;

public sealed partial class NativeDetailReplace
{
    private sealed partial class ReplaceBatch
    {
        internal async Task RunWorkerAsync()
        {
            while (true)
            {
                // A fresh slot is made per claimed group, so progress callbacks and the current
                // item never carry over between groups handled by the same worker.
                var slot = new JobSlot { run = this };
                // Interlocked.Increment hands each worker a distinct group index even when several
                // workers race. Once the index reaches groups.Count, this worker has nothing left
                // and exits.
                int index = Interlocked.Increment(ref next);
                if (index >= groups.Count)
                {
                    break;
                }

                int[] group = groups[index];
                // The first position of the group names the job whose index, path and seam data
                // drive both the single and the pair path.
                int first = group[0];
                slot.job = scope.jobs[first];
                // This placeholder item starts as "pending" with zero dimensions. Later steps copy
                // it with `with` to fill in sizes, status and paths, and failures are built from
                // it.
                slot.current = new NativeDetailReplaceItem(slot.job.Index, slot.job.Path, 0, "pending", null, null, null, "等待处理。", null, null, 0, 0, "", false, false);
                var results = new List<NativeDetailReplaceItem>();
                // The flag is set by whichever worker first hits insufficient_points. Once it is
                // set, every remaining group is recorded as failed here without reading files or
                // calling the API.
                if (Volatile.Read(ref pointsStopped) == 1)
                {
                    // A pair's lower page gets its own item, so neither page goes missing from the result.
                    results.AddRange(group.Select(position => Failure(slot.current with { InputIndex = scope.jobs[position].Index, Input = scope.jobs[position].Path },
                        new BusinessApiException("积分余额不足，本批次已自动停止；本项未提交、未扣费。", "insufficient_points", BusinessRequestState.Rejected, null, null))));
                    // scope.items and done are shared by all workers, so both are updated together
                    // under scope.gate.
                    lock (scope.gate)
                    {
                        scope.items.AddRange(results);
                        done += group.Length;
                    }
                    continue;
                }

                // A two-element group is a seam pair: group[0] is the upper page and group[1] the
                // lower one. The pair path ends with continue, so it never reaches the single-page
                // code.
                if (group.Length == 2)
                {
                    var pair = new PairSlot { slot = slot, pairIndex = group[1] };
                    // This list collects only fully delivered items. The catch block checks
                    // whether it is empty before adding failure items, so a pair is not reported
                    // twice.
                    var delivered = new List<NativeDetailReplaceItem>();
                    try
                    {
                        scope.ct.ThrowIfCancellationRequested();
                        var second = scope.jobs[pair.pairIndex];
                        var upper = ReadDimensions(slot.job.Path, scope.ct);
                        var lower = ReadDimensions(second.Path, scope.ct);
                        // Reading the backend configuration is capped at ConfigWallClockSeconds. A
                        // null result means the cap expired, and the pair fails before anything is
                        // submitted.
                        BusinessConfiguration? configuration = await AsyncCaps.CapAsync<BusinessConfiguration>(config.Value, ConfigWallClockSeconds, scope.Log, "读取后台配置", scope.ct).ConfigureAwait(false);
                        if (configuration == null)
                        {
                            throw Local("读取后台配置超过 " + ConfigWallClockSeconds + " 秒未返回，本项未提交出图；请检查网络后重跑未完成项。", "config_timeout");
                        }

                        // The prompt is the normal replace prompt plus a merge hint giving the
                        // seam row and the total height. For example, a 750x1200 upper page and a
                        // 750x900 lower page give MergeHint(1200, 2100). A third clause limits the
                        // dual-package exception to a segment that really shows two packages side
                        // by side.
                        string prompt = BuildPrompt(scope.fields, configuration, false, false, brand, DetailSeam.PromptHint(true, seams[slot.job.Index].Join), null, null, false, null, false)
                            + "\n\n" + DetailSeam.MergeHint(upper.Height, upper.Height + lower.Height)
                            + "\n\n【整条长图·双包装例外（条件生效）】若**其中某一段内**左右并排出现两款不同的包装（双瓶对比、组合展示，或该段印有「随机发货」「两款包装」字样），则该段只替换**靠左**的那一只：右侧那只包装必须原样保留——形状、颜色、材质、标签、位置、大小、光影全部不动，不得重画、不得贴新标签、不得与左瓶混同；另一段以及该段内的其它内容照常替换。**只有在同一段里真的并排出现两只包装时才适用本条**；某一段只有一只包装时，照常替换那一只，不得借此把单瓶读成双瓶、也不得把包装拆成两只。";
                        // The timeout is the configured proxy timeout capped at 400 seconds. For
                        // example, a setting of 900 gives 400, and a setting of 120 gives 120.
                        int timeoutSeconds = Math.Min(600, Math.Min(configuration.ProxyTimeoutSeconds, 400));
                        scope.Log($"第 {slot.job.Index + 1}/{pair.pairIndex + 1} 项：跨图接缝合并为整条长图一次出图（两段原图 {upper.Width}x{upper.Height} + {lower.Width}x{lower.Height}），" + "出图后按原尺寸切回两段；只提交一次。");
                        // Each pair gets its own work directory named with a 32-character hex
                        // GUID. The merged, downloaded and split files of concurrent pairs
                        // therefore cannot overwrite each other.
                        string workDirectory = Path.Combine(scope.work, "pair_" + Guid.NewGuid().ToString("N"));
                        // Merge returns the path of the tall image and, through layout, the
                        // geometry that Split later uses to cut it back. A null for either one
                        // fails the pair before any submission.
                        string? merged = DetailSeam.Merge(slot.job.Path, second.Path, workDirectory, out var layout, scope.ct);
                        if (merged == null || layout is null)
                        {
                            throw Local("这两张图无法解码后拼接（文件损坏或超出解码预算），未提交出图。", "seam_merge_unsupported");
                        }

                        int mergedWidth = layout.Width;
                        int mergedHeight = layout.Height;
                        // The merged size may differ from the simple stack of the two pages, for
                        // example when it is adapted for decoding. The generation request uses the
                        // layout size, and the log records the difference.
                        if (mergedWidth != upper.Width || mergedHeight != upper.Height + lower.Height)
                        {
                            scope.Log($"第 {slot.job.Index + 1}/{pair.pairIndex + 1} 项：已自动适配合并尺寸 {mergedWidth}x{mergedHeight}（原两段合计 {upper.Width}x{upper.Height + lower.Height}），" + "出图后按原图尺寸还原两段。");
                        }

                        BusinessImageResult? result = null;
                        int attempt = 0;
                        // One billing scope covers every generation attempt for this pair and is
                        // disposed when the try block ends.
                        using var billing = BillingScope.Begin("detail_replace");
                        while (true)
                        {
                            scope.ct.ThrowIfCancellationRequested();
                            // Both the merged image and the product image are sent in a single
                            // request. The outer wall-clock limit is at least 420 seconds, or the
                            // timeout plus ProbeWallClockSeconds if that is larger.
                            result = await scope.api.GenerateImagesAsync(
                                prompt,
                                new[] { merged, product },
                                mergedWidth + "x" + mergedHeight,
                                "replace",
                                timeoutSeconds,
                                TimeSpan.FromSeconds(Math.Max(420, timeoutSeconds + ProbeWallClockSeconds)),
                                new InlineProgress(pair.OnProgress),
                                scope.ct).ConfigureAwait(false);
                            // attempt starts at 0 and is raised after each empty response. The
                            // calls at attempt 0, 1 and 2 give at most three submissions; the loop
                            // stops at the first one that returns images, or after the third.
                            if (result.Images.Count > 0 || attempt >= 2)
                            {
                                break;
                            }

                            scope.Log($"第 {slot.job.Index + 1}/{pair.pairIndex + 1} 项：云端未返回结果图，自动重出 第 {attempt + 2}/3 次。");
                            attempt++;
                        }

                        if (result.Images.Count == 0)
                        {
                            // Three empty responses are reported as OutcomeUnknown, because the
                            // cloud side may still have processed the request.
                            throw new BusinessApiException("云端 3 次均未返回结果图。", "empty_image_response", BusinessRequestState.OutcomeUnknown, null, null);
                        }

                        string source = result.Images[0];
                        // Only the first returned image is downloaded. The pair path treats it as
                        // the single tall result.
                        BusinessImageDownloadBatch batch = await BusinessImages.DownloadAsync(new[] { source }, workDirectory, TimeSpan.FromSeconds(300), scope.ct).ConfigureAwait(false);
                        string? big = batch.Items[0].FilePath;
                        if (big == null)
                        {
                            // If the image was generated but the download failed, the pair fails
                            // with OutcomeUnknown instead of generating again, which would submit
                            // a second time.
                            throw new BusinessApiException("整条长图已出图但下载失败（" + (batch.Items[0].Error ?? "未知原因") + "）；不重新出图，请用重试下载恢复。", "seam_pair_download_failed", BusinessRequestState.OutcomeUnknown, null, null);
                        }

                        var returned = ReadDimensions(big, scope.ct);
                        // The returned size is logged next to the requested one as height/width
                        // ratios. For example, 1024x3000 returned for a 750x2100 request logs 2.93
                        // : 2.80, which shows whether the cloud shortened the aspect.
                        scope.Log($"第 {slot.job.Index + 1}/{pair.pairIndex + 1} 项：云端回图 {returned.Width}x{returned.Height}（请求 {mergedWidth}x{mergedHeight}；比例 {(double)returned.Height / returned.Width:0.00}" + " : " + $"{(double)mergedHeight / mergedWidth:0.00}）。");
                        // Split uses the original layout to cut the downloaded image back into one
                        // file per source page. When it returns false, the pair is failed instead
                        // of delivering distorted halves.
                        if (!DetailSeam.Split(big, layout, slot.job.Path, second.Path, workDirectory, out var upperFile, out var lowerFile, scope.ct, scope.Log))
                        {
                            throw Local("整条长图没能切回两段（原因见上一条日志：多为云端把长图比例夹短或文件损坏），本次不交付这两项，避免交付一张被压扁的成品；请重跑这两项。", "seam_split_failed");
                        }

                        // Each half is moved into the output directory and named after its source
                        // page with a .png extension, so a.jpg becomes a.png.
                        string upperTarget = MoveIntoPlace(upperFile, Path.Combine(scope.directory, Path.GetFileNameWithoutExtension(slot.job.Path) + ".png"));
                        string lowerTarget = MoveIntoPlace(lowerFile, Path.Combine(scope.directory, Path.GetFileNameWithoutExtension(second.Path) + ".png"));
                        // When VerifySwapBeforeDeliver is off, the audit is skipped and the result
                        // counts as the same product. Only the upper half is audited, and its
                        // verdict decides for both halves.
                        bool sameProduct = !VerifySwapBeforeDeliver
                            || await AuditSameProductAsync(product, upperTarget, scope.api, scope.Log, scope.ct).ConfigureAwait(false);
                        bool restored = false;
                        // A failed audit overwrites both delivered files with the original pages.
                        // Both items still end as "completed", but they are tagged with
                        // RestoredOriginalCode.
                        if (!sameProduct)
                        {
                            restored = true;
                            DetailSeam.RestoreOriginal(slot.job.Path, upperTarget, scope.Log);
                            DetailSeam.RestoreOriginal(second.Path, lowerTarget, scope.Log);
                            scope.Log($"第 {slot.job.Index + 1}/{pair.pairIndex + 1} 项：⚠ 审图判定整条长图与本品无关 → " + "两段均还原为原图（零改动）后交付，未交付换错款的成品；如需换瓶请单独重跑这两项。");
                        }

                        string message = restored
                            ? "跨图接缝：两项合并为整条长图一次出图后按原高度切回，接缝由几何保证。 ⚠ 审图判定本次出图与本品无关，已还原为原图（零改动）交付；如需换瓶请单独重跑这两项。"
                            : "跨图接缝：两项合并为整条长图一次出图后按原高度切回，接缝由几何保证。";
                        // The upper item is copied from the slot's placeholder so that it keeps
                        // the upper job's index and path. Its request state and task id are
                        // cleared because the pair was a single merged submission.
                        delivered.Add(slot.current with
                        {
                            Status = "completed",
                            FilePath = upperTarget,
                            Source = source,
                            ErrorCode = restored ? RestoredOriginalCode : null,
                            Message = message,
                            OriginalWidth = upper.Width,
                            OriginalHeight = upper.Height,
                            RequestedSize = mergedWidth + "x" + mergedHeight,
                            RequestState = null,
                            TaskId = null
                        });
                        // The lower item is built fresh from the second job's index and path. It
                        // shares the same source URL, message and requested merged size as the
                        // upper item.
                        delivered.Add(new NativeDetailReplaceItem(second.Index, second.Path, 0, "completed", lowerTarget, source, restored ? RestoredOriginalCode : null, message, null, null, lower.Width, lower.Height, mergedWidth + "x" + mergedHeight, false, false));
                        scope.Log($"第 {slot.job.Index + 1}/{pair.pairIndex + 1} 项：已切回并交付 {Path.GetFileName(upperTarget)} + {Path.GetFileName(lowerTarget)}（两张同源，可直接上下拼接）。");
                    }
                    catch (Exception ex) when (IsOperational(ex))
                    {
                        // A failed split records the upper page index in pairMergeBanned. The lock
                        // is needed because other workers may add to the same set concurrently.
                        if (ex is BusinessApiException { Code: "seam_split_failed" })
                        {
                            lock (pairMergeBanned)
                            {
                                pairMergeBanned.Add(group[0]);
                            }
                        }

                        // Failure items are added only when nothing was delivered. Each of the two
                        // pages then gets its own failed entry with the same exception.
                        if (delivered.Count == 0)
                        {
                            delivered.Add(Failure(slot.current, ex));
                            delivered.Add(Failure(new NativeDetailReplaceItem(scope.jobs[pair.pairIndex].Index, scope.jobs[pair.pairIndex].Path, 0, "pending", null, null, null, "", null, null, 0, 0, "", false, false), ex));
                        }
                    }
                    finally
                    {
                        lock (scope.gate)
                        {
                            // The pair always advances done by 2, whether it succeeded or failed.
                            // okImages counts only items whose status is "completed", so restored
                            // originals are included. For example, with 6 of 12 jobs done, the
                            // reported progress is 50.
                            scope.items.AddRange(delivered);
                            okImages += delivered.Count(item => item.Status == "completed");
                            done += 2;
                            scope.Report(done * 100d / scope.jobs.Count);
                            scope.Log($"【出图进度】已出图 {okImages} 张 · 未完成 {scope.jobs.Count - done} 张（批次已结 {done}/{scope.jobs.Count} 项）");
                        }
                    }

                    continue;
                }

                try
                {
                    // The single-page path starts here. Before touching any file, it checks for
                    // cancellation, then for an input error already attached to the job, then that
                    // the scene path exists.
                    scope.ct.ThrowIfCancellationRequested();
                    if (slot.job.Error != null)
                    {
                        throw Local(slot.job.Error, "invalid_scene_input");
                    }

                    if (!File.Exists(slot.job.Path))
                    {
                        throw Local("场景图不存在或不是文件。", "invalid_scene_input");
                    }

                    string directory = scope.directory;
                    IdentifyResult identify = IdentifyResult.Empty;
                    // Identify results are precomputed per page into identifyTasks and only
                    // awaited here. A missing task, or copy-only mode, leaves
                    // IdentifyResult.Empty.
                    if (group.Length == 1 && !copyOnly)
                    {
                        Task<IdentifyResult>? identifyTask = identifyTasks[slot.job.Index];
                        if (identifyTask != null)
                        {
                            identify = await identifyTask.ConfigureAwait(false);
                        }
                    }

                    // Copy-only mode skips sizing, identification and generation and simply copies
                    // the page into the output directory.
                    if (copyOnly)
                    {
                        results.Add(await CopyAsync(slot.current, directory, scope.ct).ConfigureAwait(false));
                    }
                    else
                    {
                        var original = ReadDimensions(slot.job.Path, scope.ct);
                        // The requested size is resolved from the size option against the page's
                        // own dimensions and stored on the placeholder, so failure items report it
                        // too.
                        string requested = ResolveSize(size, original);
                        slot.current = slot.current with { OriginalWidth = original.Width, OriginalHeight = original.Height, RequestedSize = requested };
                        foreach (string note in identify.Notes)
                        {
                            scope.Log(note);
                        }

                        bool random = identify.Random;
                        int[]? box = identify.Box;
                        lock (scope.gate)
                        {
                            // countedPages.Add returns false for a page index seen before. Timing
                            // sums and measured boxes are therefore counted once per page, even if
                            // the page is processed again. batchMs[0] sums the random-delivery
                            // check time and batchMs[1] the bottle check time.
                            if (countedPages.Add(slot.job.Index))
                            {
                                batchMs[0] += identify.RandomMs;
                                batchMs[1] += identify.BottleMs;
                                if (box != null)
                                {
                                    measuredBoxes++;
                                }
                            }
                        }

                        slot.current = slot.current with { RandomDelivery = random };
                        bool keepOriginal = false;
                        bool unsure = false;
                        // The original is kept in two cases: the bottle probe ran and gave no
                        // answer (unsure), or it answered false. A probe answer of true, or no
                        // probe at all, goes on to generation.
                        if (identify.BottleProbed)
                        {
                            if (!identify.Bottle.HasValue)
                            {
                                keepOriginal = true;
                                unsure = true;
                            }
                            else
                            {
                                keepOriginal = !identify.Bottle.Value;
                            }
                        }

                        if (keepOriginal)
                        {
                            // A kept page is copied unchanged. Only its message differs, depending
                            // on whether the probe was unsure or found no package.
                            NativeDetailReplaceItem kept = await CopyAsync(slot.current, directory, scope.ct).ConfigureAwait(false);
                            if (unsure)
                            {
                                kept = kept with { Message = "无法确认本页是否有商品包装，已按原图原样保留（零改动、未调用出图）；若本页确实需要换瓶，请单独重跑该页。" };
                            }
                            else
                            {
                                scope.Log($"第 {slot.job.Index + 1} 项：判定本页没有需要替换的商品包装 → 按原图原样保留（未调用出图、未改色）。若本页确实有瓶子（例如白底抠图产品图被误判），把处理模式改成「{ReplaceAllMode}」单独重跑本页。");
                                kept = kept with { Message = "本页判定没有需要替换的商品包装，已按原图原样保留（零改动、未调用出图）。若本页确实有瓶子，请把处理模式改成「全部换瓶」单独重跑该页。" };
                            }

                            results.Add(kept);
                        }
                        else
                        {
                            // keepRight means a random-delivery page without a package B image.
                            // Only the left package is replaced, and this mode is allowed only at
                            // the original size. Any other size throws before any submission.
                            bool keepRight = random && productB.Length == 0;
                            if (keepRight && size != "原图尺寸")
                            {
                                throw Local("随机发货且未上传包装 B 时，只能按原图尺寸保留右侧原包装；请把出图尺寸改为「原图尺寸」。", "right_pixel_protection_size_unsupported");
                            }

                            string secondProduct = productB;
                            if (keepRight)
                            {
                                scope.Log($"第 {slot.job.Index + 1} 项：随机页未上传包装B → 只换左瓶，右瓶按原样保留（不重绘、不派生）。");
                            }

                            if (product.Length == 0)
                            {
                                throw Local("请填写新产品图路径。", "missing_product");
                            }

                            // The dimensions are discarded. These calls only run the same image
                            // reading on the product references before any configuration read or
                            // cloud request.
                            ReadDimensions(product, scope.ct);
                            if (secondProduct.Length > 0)
                            {
                                ReadDimensions(secondProduct, scope.ct);
                            }

                            BusinessConfiguration? configuration = await AsyncCaps.CapAsync<BusinessConfiguration>(config.Value, ConfigWallClockSeconds, scope.Log, "读取后台配置", scope.ct).ConfigureAwait(false);
                            if (configuration == null)
                            {
                                throw Local("读取后台配置超过 " + ConfigWallClockSeconds + " 秒未返回，本项未提交出图；请检查网络后重跑未完成项。", "config_timeout");
                            }

                            // bothPackages is the random page that has package B, so A and B are
                            // both replaced. Together with keepRight, these are the cases where
                            // the cloud output is delivered whole and not cropped or pasted back
                            // locally.
                            bool bothPackages = random && secondProduct.Length > 0;
                            if (keepRight | bothPackages)
                            {
                                scope.Log($"第 {slot.job.Index + 1} 项：按「云端原图即成品」下发整图（本地不裁切、不贴回；" + "云端返回什么就交付什么）。");
                            }

                            // The white information-page check runs only on non-random pages, and
                            // adds a layout-locking clause to the prompt.
                            bool whiteInfo = !random && IsWhiteInfoPage(slot.job.Path, scope.ct);
                            if (whiteInfo)
                            {
                                scope.Log($"第 {slot.job.Index + 1} 项：判定为白底参数信息页 → 提示词末段锁版面" + "（不执行色调迁移、不改文字颜色，只换那一只瓶）。");
                            }

                            // The seam hint is added only for pages that appear in seams. The
                            // swap-retry flag is set when swapRetried already holds this page
                            // index.
                            string prompt = BuildPrompt(
                                scope.fields,
                                configuration,
                                bothPackages,
                                keepRight,
                                brand,
                                seams.TryGetValue(slot.job.Index, out var seam) ? DetailSeam.PromptHint(seam.IsUpper, seam.Join) : "",
                                productGeometry.Value,
                                box,
                                swapRetried.ContainsKey(slot.job.Index),
                                productTint.Value,
                                whiteInfo);
                            scope.Log($"第 {slot.job.Index + 1} 项：[口径 v2.1.304·姿态照抄产品图] 提示词 {prompt.Length} 字；" + "场景原瓶的倾斜/倒液不构成角度要求，允许的变换只有平移与等比缩放，盖随动作开合。");
                            // Setting OBNETEC_DUMP_PROMPT to exactly "1" writes the prompt to the
                            // temp folder, named with the 1-based index in three digits; job index
                            // 4 gives obnetec_prompt_005.txt. A failed write is only logged.
                            if (Environment.GetEnvironmentVariable("OBNETEC_DUMP_PROMPT") == "1")
                            {
                                try
                                {
                                    string dumpPath = Path.Combine(Path.GetTempPath(), "obnetec_prompt_" + (slot.job.Index + 1).ToString("D3", CultureInfo.InvariantCulture) + ".txt");
                                    File.WriteAllText(dumpPath, prompt);
                                    scope.Log($"第 {slot.job.Index + 1} 项：提示词已导出 → {dumpPath}");
                                }
                                catch (Exception dumpError)
                                {
                                    scope.Log($"第 {slot.job.Index + 1} 项：提示词导出失败（{dumpError.GetType().Name}），不影响出图。");
                                }
                            }

                            // The product references are shared lazy tasks, so every worker awaits
                            // the same result. They are only awaited when a product path is set.
                            string productRef = product.Length == 0 ? product : await productReference.Value.ConfigureAwait(false);
                            string productBRef = secondProduct.Length == 0 ? secondProduct : await productBReference.Value.ConfigureAwait(false);
                            // Inputs are always the scene first, then the product. In A/B mode
                            // package B follows, plus the random template when it is set and is
                            // not the scene itself (full paths compared without case). That gives
                            // four inputs, or three without the template; all other pages send
                            // two.
                            string[] inputs = bothPackages
                                ? randomTemplate.Length > 0 && !string.Equals(Path.GetFullPath(randomTemplate), Path.GetFullPath(slot.job.Path), StringComparison.OrdinalIgnoreCase)
                                    ? new[] { slot.job.Path, productRef, productBRef, randomTemplate }
                                    : new[] { slot.job.Path, productRef, productBRef }
                                : new[] { slot.job.Path, productRef };
                            int timeoutSeconds = Math.Min(600, Math.Min(configuration.ProxyTimeoutSeconds, 400));
                            string requestedSize = requested;
                            scope.Log($"第 {slot.job.Index + 1}/{scope.jobs.Count} 项：{(random ? keepRight ? "随机页只换左瓶（直出·不拼像素）" : "随机页A/B双替换" : "普通详情换瓶")}；原图 {original.Width}x{original.Height}，请求 {requestedSize}。");
                            BusinessImageResult? result = null;
                            int attempt = 0;
                            using var billing = BillingScope.Begin("detail_replace");
                            while (true)
                            {
                                scope.ct.ThrowIfCancellationRequested();
                                result = await scope.api.GenerateImagesAsync(
                                    prompt,
                                    inputs,
                                    requestedSize,
                                    random && !keepRight ? "random" : "replace",
                                    timeoutSeconds,
                                    TimeSpan.FromSeconds(Math.Max(420, timeoutSeconds + ProbeWallClockSeconds)),
                                    new InlineProgress(slot.OnProgress),
                                    scope.ct).ConfigureAwait(false);
                                // This uses the same three-call limit as the pair path: attempts
                                // 0, 1 and 2, stopping early once images come back.
                                if (result.Images.Count > 0 || attempt >= 2)
                                {
                                    break;
                                }

                                scope.Log($"第 {slot.job.Index + 1} 项：云端未返回结果图，自动重出 第 {attempt + 2}/3 次（多一次的计费按重出计）。");
                                attempt++;
                            }

                            if (result.Images.Count == 0)
                            {
                                throw new BusinessApiException("云端 3 次均未返回结果图。", "empty_image_response", BusinessRequestState.OutcomeUnknown, null, null);
                            }

                            // Every returned image becomes its own item, numbered by its position
                            // in the response.
                            results.AddRange(result.Images.Select((image, position) => slot.ToItem(image, position)));
                            for (int i = 0; i < results.Count; i++)
                            {
                                // Each item is delivered in place. The box is passed as a tuple
                                // only when it holds exactly four values. The product path is
                                // passed only for non-random pages, and CountSwapMiss is handed
                                // over as a callback.
                                results[i] = await DeliverAsync(
                                    results[i],
                                    directory,
                                    scope.work,
                                    size == "原图尺寸",
                                    keepRight,
                                    scope.api,
                                    scope.Log,
                                    scope.ct,
                                    box == null || box.Length != 4 ? default((int, int, int, int)?) : (box[0], box[1], box[2], box[3]),
                                    random ? null : product,
                                    CountSwapMiss).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (BusinessApiException ex) when (ex.Code == "insufficient_points")
                {
                    // Setting the shared flag makes the other workers fail their next groups at
                    // the check near the top without submitting. The log estimates the remainder
                    // from this page's position; for example, first = 3 in 10 jobs logs 6.
                    Volatile.Write(ref pointsStopped, 1);
                    scope.Log($"积分余额不足，剩余 {scope.jobs.Count - first - 1} 项自动停止（未提交、未扣费）。请充值后重跑未完成项。");
                    // If nothing was produced, the placeholder becomes the failure. Otherwise only
                    // items still "download_pending" are turned into failures, and completed
                    // deliveries are kept.
                    if (results.Count == 0)
                    {
                        results.Add(Failure(slot.current, ex));
                    }
                    else
                    {
                        for (int i = 0; i < results.Count; i++)
                        {
                            if (results[i].Status == "download_pending")
                            {
                                results[i] = Failure(results[i], ex);
                            }
                        }
                    }
                }
                catch (Exception ex) when (IsOperational(ex))
                {
                    // The same rule applies to other operational errors: items already completed
                    // stay, and only those still waiting for download are marked failed.
                    if (results.Count == 0)
                    {
                        results.Add(Failure(slot.current, ex));
                    }
                    else
                    {
                        for (int i = 0; i < results.Count; i++)
                        {
                            if (results[i].Status == "download_pending")
                            {
                                results[i] = Failure(results[i], ex);
                            }
                        }
                    }
                }
                finally
                {
                    // The finally block records results and progress even after a failure. done
                    // advances by the group length, so the percentage can reach 100 once every
                    // group is settled.
                    lock (scope.gate)
                    {
                        scope.items.AddRange(results);
                        okImages += results.Count(item => item.Status == "completed");
                        done += group.Length;
                        scope.Report(done * 100d / scope.jobs.Count);
                        scope.Log($"【出图进度】已出图 {okImages} 张 · 未完成 {scope.jobs.Count - done} 张（批次已结 {done}/{scope.jobs.Count} 项）");
                    }
                }
            }
        }
    }
}
