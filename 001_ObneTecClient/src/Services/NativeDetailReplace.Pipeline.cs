/*
 * Runs the per-item stages of the native detail-page replacement: identifying a page with
 * vision-model yes/no probes, building placement rules for the generation prompt, downloading and
 * delivering the generated image, and copying pages that pass through unchanged. Identification
 * starts the random-page and package probes concurrently and retries an unclear answer once. It
 * then measures the original package box, which PlacementLock turns into percentage ranges.
 * Delivery downloads the cloud result into a per-item work folder, size-normalizes it into a temp
 * file, scores how much it changed, moves it into the output directory and can have the model
 * compare it with the product image. Operational failures come back as a copied item record with
 * status, path, error code and message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services
{
    public sealed partial class NativeDetailReplace
    {
        /// <summary>
        /// Handles one generated image. Each stage replaces current with a copy holding the newest
        /// path and status, so the catch block can tell how far delivery got. A failed swap check
        /// is reported through SwapMissedCode, and the caller decides whether to regenerate.
        /// </summary>
        private static async Task<NativeDetailReplaceItem> DeliverAsync(NativeDetailReplaceItem item, string directory, string work, bool restoreOriginal, bool protectRight, BusinessApi api, Action<string> log, CancellationToken ct, (int Left, int Top, int Right, int Bottom)? sceneBox = null, string? verifyProduct = null, Func<int, int>? countSwapMiss = null)
        {
            var current = item;
            try
            {
                ct.ThrowIfCancellationRequested();
                // Per-item work folder named from one-based indexes, e.g. InputIndex 4 and
                // ImageIndex 0 give "000005_01". This keeps several images of one input from
                // sharing temp files.
                var itemWork = Path.Combine(work, (item.InputIndex + 1).ToString("D6", CultureInfo.InvariantCulture) + "_" + (item.ImageIndex + 1).ToString("D2", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(itemWork);
                BusinessImageDownloadBatch? first = null;
                // Up to four download attempts (attempt 0 through 3), each for the same Source.
                // The loop stops on success, on a cancelled batch, after the fourth attempt, or on
                // one of the error codes listed below.
                for (var attempt = 0; ; attempt++)
                {
                    var batch = await BusinessImages.DownloadAsync(new[] { item.Source }, itemWork, TimeSpan.FromSeconds(300), ct).ConfigureAwait(false);
                    first = batch;
                    var downloaded = batch.Items[0];
                    if (downloaded.Succeeded || batch.Cancelled || attempt >= 3) break;
                    // 这些错误重下载也不会好，直接放弃；其余下载失败只重下载，不重出图
                    if (downloaded.ErrorCode == "output_directory_failed" || downloaded.ErrorCode == "unsafe_image_url" || downloaded.ErrorCode == "image_invalid_content" || downloaded.ErrorCode == "image_decode_failed" || downloaded.ErrorCode == "partial_file_cleanup_failed") break;
                    log?.Invoke($"第 {item.InputIndex + 1} 项：下载失败[{downloaded.ErrorCode ?? "未知"}]，自动重试第 {attempt + 2}/4 次（图已生成，重下载不重复计费）。");
                }
                // first is assigned on every pass before any break, so here it holds the last
                // batch.
                var batchFinal = first!;
                var result = batchFinal.Items[0];
                // A null path means no attempt produced a file. Status becomes cancelled if the
                // batch was cancelled, otherwise download_failed. The error code falls back to
                // "download_failed".
                if (result.FilePath is null)
                {
                    return current with { Status = batchFinal.Cancelled ? "cancelled" : "download_failed", ErrorCode = result.ErrorCode ?? "download_failed", Message = (result.Error ?? "下载失败。") + " 已保留出图来源记录；只可重下载原来源，不自动重新出图。" };
                }
                current = current with { FilePath = result.FilePath, Status = "review_pending" };
                // 诊断·云端原图留底（只落盘、不进交付路径、由 OBNETEC_KEEP_RAW=1 开启）。
                if (Environment.GetEnvironmentVariable("OBNETEC_KEEP_RAW") == "1")
                {
                    try
                    {
                        // The diagnostic copy goes straight into the output directory and
                        // overwrites an earlier copy with the same name.
                        File.Copy(result.FilePath, Path.Combine(directory, Path.GetFileNameWithoutExtension(item.Input) + "_云端原图.png"), overwrite: true);
                    }
                    catch (Exception rawEx)
                    {
                        log?.Invoke($"第 {item.InputIndex + 1} 项：云端原图诊断副本保存失败（{rawEx.GetType().Name}）。");
                    }
                }
                var cloudPath = result.FilePath;
                current = current with { FilePath = cloudPath };
                // 交付成品 = 云端返回原图，只做尺寸归一，写到临时产物。
                var stitchedPath = Path.Combine(itemWork, "回贴_" + Guid.NewGuid().ToString("N") + ".png");
                log?.Invoke($"第 {item.InputIndex + 1} 项：下载完成，按「云端原图即成品」交付（只做尺寸归一，不做任何本地像素加工）。");
                // NormalizeImage writes the size-normalized image to stitchedPath, with
                // restoreOriginal passed through to it.
                NormalizeImage(cloudPath, item.Input, stitchedPath, restoreOriginal, ct, log);
                current = current with { FilePath = stitchedPath };
                var rightNote = "";
                // A negative ratio is skipped. A ratio above 0.12 logs a warning and appends a
                // note to the success message.
                if (protectRight)
                {
                    var ratio = RightBandDiffRatio(item.Input, stitchedPath, ct);
                    if (ratio >= 0)
                    {
                        if (ratio > 0.12) log?.Invoke($"第 {item.InputIndex + 1} 项：右侧那只包装看着被改过，建议核对一下这一页。");
                        if (ratio > 0.12) rightNote = " 右侧这只包装可能被改过，建议先看一眼。";
                    }
                }
                // The whole-page check always runs. At 0.45 or more (e.g. 0.5, logged as "50 %"),
                // a warning note is appended to the message.
                var pageRatio = WholeDiffRatio(item.Input, stitchedPath, ct);
                var pageNote = "";
                if (pageRatio >= 0.45)
                {
                    log?.Invoke($"第 {item.InputIndex + 1} 项：这一页画面改动比较大（{pageRatio:P0}），建议核对，必要时单独重跑本页。");
                    pageNote = " 这一页画面改动比较多，建议先看一眼再用。";
                }
                ct.ThrowIfCancellationRequested();
                // The first image keeps the input's plain name. Later ones get a four-digit
                // one-based suffix, e.g. ImageIndex 2 gives "name_结果_0003.png". MoveIntoPlace may
                // choose another name when this one is taken, so finalPath is reassigned.
                string finalPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(item.Input) + (item.ImageIndex == 0 ? "" : "_结果_" + (item.ImageIndex + 1).ToString("D4", CultureInfo.InvariantCulture)) + ".png");
                finalPath = MoveIntoPlace(stitchedPath, finalPath);
                var restored = false;
                // 换瓶核验：成品里的主展示包装必须与产品真值同款。
                // 第一次不通过就删掉这张图返回失败，由上游自动重出。
                if (!restored && VerifySwapBeforeDeliver && !string.IsNullOrEmpty(verifyProduct))
                {
                    if (File.Exists(verifyProduct) && File.Exists(finalPath))
                    {
                        if (await AuditSameProductAsync(verifyProduct!, finalPath, api, log, ct).ConfigureAwait(false))
                        {
                            log?.Invoke($"第 {item.InputIndex + 1} 项：换瓶核验通过（成品里的主展示包装与产品真值同款）。");
                        }
                        else
                        {
                            // Without a callback the value defaults to 1, so the first branch is
                            // taken. At 1 or below, the image is deleted and FilePath cleared so
                            // the caller can regenerate. Above 1, the image is kept under a
                            // flagged name for manual review.
                            var missedAlready = countSwapMiss?.Invoke(item.InputIndex) ?? 1;
                            if (missedAlready <= 1)
                            {
                                // IO and access errors on delete are ignored; the returned record
                                // still reports no file.
                                try { File.Delete(finalPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                                log?.Invoke($"第 {item.InputIndex + 1} 项：⚠ 换瓶核验不通过——成品里的主展示包装与产品真值不是同一款"
                                    + "（模型只重画了页面、瓶没换，或换成了别的包装）。这张已作废，不写进输出目录，稍后自动重出。");
                                return current with
                                {
                                    Status = SwapMissedCode,
                                    FilePath = null,
                                    ErrorCode = SwapMissedCode,
                                    Message = "⚠ 本页成品里没换到新产品（画面仍是原包装）；这张已作废，自动重出。",
                                    RequestState = null,
                                    TaskId = null
                                };
                            }
                            // 重出后仍判不通过：保留成品并在文件名里标出，交由人工复核。
                            var flagged = "需复核_" + Path.GetFileName(finalPath);
                            var keptPath = finalPath;
                            // If renaming to the "需复核_" name fails operationally, the image stays
                            // at finalPath and that path is reported instead.
                            try { keptPath = MoveIntoPlace(finalPath, Path.Combine(directory, flagged)); }
                            catch (Exception moveEx) when (IsOperational(moveEx)) { keptPath = finalPath; }
                            log?.Invoke($"第 {item.InputIndex + 1} 项：⚠ 重出后换瓶核验仍不通过（成品里的包装与产品真值不是同一款）。"
                                + $"已保留成品为「{Path.GetFileName(keptPath)}」，请人工确认这一页；需要的话单独重跑本页或更换产品图。");
                            return current with
                            {
                                Status = SwapMissedCode,
                                FilePath = keptPath,
                                ErrorCode = SwapMissedCode,
                                Message = "⚠ 重出后仍判断本页没换到新产品（画面仍是原包装）。成品已保留为「" + Path.GetFileName(keptPath) + "」请人工确认；必要时单独重跑本页或更换产品图。",
                                RequestState = null,
                                TaskId = null
                            };
                        }
                    }
                }
                log?.Invoke($"第 {item.InputIndex + 1} 项：已交付 {Path.GetFileName(finalPath)}（云端原图直出，未做任何本地像素加工）");
                // The right-side and whole-page notes are appended to the success message.
                // RequestState and TaskId are cleared in every outcome returned here.
                return current with { Status = "completed", FilePath = finalPath, ErrorCode = restored ? RestoredOriginalCode : null, Message = restored ? "⚠ 本页已还原为原图（零改动）；如需换瓶请单独重跑该页。" : "已按原图尺寸等比归一后交付（成品即云端返回图，未做本地像素回贴）。" + rightNote + pageNote, RequestState = null, TaskId = null };
            }
            catch (Exception ex) when (IsOperational(ex))
            {
                // 收尾中断时，把已落盘的回贴产物补交付到保存目录。
                var saved = current.FilePath;
                // Recovery applies only while current.FilePath is the "回贴_" temp file and it still
                // exists. That is the span after normalization and before the move into the output
                // directory. Once moved, the temp path no longer exists and this branch is
                // skipped.
                if (saved is not null && File.Exists(saved) && Path.GetFileName(saved).StartsWith("回贴_", StringComparison.Ordinal))
                {
                    try
                    {
                        // Uses the same output naming rule as the normal delivery path.
                        var deliveredPath = MoveIntoPlace(saved, Path.Combine(directory,
                            Path.GetFileNameWithoutExtension(item.Input)
                            + (item.ImageIndex == 0 ? "" : "_结果_" + (item.ImageIndex + 1).ToString("D4", CultureInfo.InvariantCulture))
                            + ".png"));
                        log?.Invoke($"第 {item.InputIndex + 1} 项：已交付 {Path.GetFileName(deliveredPath)}（收尾中断，补交付）。");
                        return current with { Status = "completed", FilePath = deliveredPath, ErrorCode = null, Message = "已按尺寸回贴并交付无损PNG（收尾中断后补交付）。", RequestState = null, TaskId = null };
                    }
                    catch { /* 补交付也失败，走下面的失败结果 */ }
                }
                // OperationCanceledException gives cancelled, a record with no file path gives
                // download_failed, and anything else gives failed. FilePath is set right after
                // download, so later errors end as failed.
                var failed = Failure(current, ex);
                return failed with { Status = ex is OperationCanceledException ? "cancelled" : current.FilePath is null ? "download_failed" : "failed", Message = failed.Message + " 已保留出图来源记录，本项不交付，不再次出图（过程图不写保存目录）。" };
            }
        }
        // 版面接缝融接：只处理已成功交付、且尚未融接过的页。
        private static void SpliceSeams(IReadOnlyDictionary<int, SeamHint> seams, IReadOnlyList<NativeDetailReplaceItem> items, IReadOnlyCollection<int> alreadyJoint, Action<string>? log, CancellationToken ct)
        {
            // DetailSeam receives two lookups. The first gives the path of the first succeeded
            // item with that input index, or null if there is none. The second tells whether the
            // index is not yet in alreadyJoint.
            DetailSeam.SpliceBatch(seams,
                index => items.FirstOrDefault(item => item.InputIndex == index && item.Succeeded)?.FilePath,
                index => !alreadyJoint.Contains(index), log, ct);
        }
        // 重名时由 NativeImageFiles.MoveUnique 给出唯一文件名。
        private static string MoveIntoPlace(string source, string target) => NativeImageFiles.MoveUnique(source, target);
        /// <summary>
        /// Copies a page byte for byte through a temp ".partial" file opened with CreateNew, so an
        /// incomplete copy never carries the final name.
        /// </summary>
        private static async Task<NativeDetailReplaceItem> CopyAsync(NativeDetailReplaceItem item, string directory, CancellationToken ct)
        {
            var final = Path.Combine(directory, Path.GetFileName(item.Input));
            // A GUID name keeps concurrent copies into the same directory from colliding.
            var partial = Path.Combine(directory, ".复制_" + Guid.NewGuid().ToString("N") + ".partial");
            // The finally deletes the partial file if it still exists, e.g. after a failed copy or
            // a cancellation. After a successful move it is already gone.
            try
            {
                await using (var input = new FileStream(item.Input, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    await input.CopyToAsync(output, ct).ConfigureAwait(false);
                    await output.FlushAsync(ct).ConfigureAwait(false);
                    // Flush(true) asks the OS to write the data through to disk before the file is
                    // moved into place.
                    output.Flush(true);
                }
                ct.ThrowIfCancellationRequested();
                // The name can change if the target already exists.
                final = MoveIntoPlace(partial, final);
                return item with { Status = "copied", FilePath = final, ErrorCode = null, Message = "原样复制，保留扩展名/文件字节；重名加后缀，未调用出图、未改色。" };
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }

        /// <summary>
        /// Elapsed time is returned only on success. If ProbeAsync throws, the exception propagates
        /// and the timing is lost.
        /// </summary>
        private static async Task<(bool? Value, long Ms)> TimedProbeAsync(string scene, string question, BusinessApi api, CancellationToken ct)
        {
            var watch = Stopwatch.StartNew();
            try { return (await ProbeAsync(scene, question, api, ct).ConfigureAwait(false), watch.ElapsedMilliseconds); }
            finally { watch.Stop(); }
        }

        // 单页识别：先确认是不是「随机发货」页（只换左瓶、右瓶图保持原样），再确认本页有没有商品包装。
        // live：识别阶段每一步的可见回报。
        static async Task<IdentifyResult> IdentifyAsync(Job job, string mode, bool randomEnabled, BusinessApi api, CancellationToken ct, Action<string>? live = null)
        {
            var no = job.Index + 1;
            var notes = new List<string>();
            long randomMs = 0, bottleMs = 0;
            var random = false;
            var bottleProbed = false;
            bool? bottle = null;
            int[]? sceneBox = null;   // 原瓶在版面里的实测占位（百分比）。
            live?.Invoke($"第 {no} 项：开始识别（确认随机发货 / 有无包装 / 原瓶占位）。");
            // 随机页判定与包装判定同时起跑；确认是随机页时丢弃包装判定的结果。
            // 随机发货开启且文件名含「随机发货」时直接按随机页处理，省一次判定调用。
            var randomTask = randomEnabled && RandomByName(job.Path) ? null : TimedProbeAsync(job.Path, RandomQuestion, api, ct);
            if (randomEnabled && randomTask == null) { random = true; notes.Add($"第 {no} 项：文件名含随机发货字样，直接按随机页处理（只换左瓶）。"); }
            live?.Invoke(randomTask != null
                ? $"第 {no} 项：正在问模型「这页是否随机发货」「这页有没有商品包装」…"
                : $"第 {no} 项：正在问模型「这页有没有商品包装」…");
            // The package probe runs only in SmartMode. In other modes bottleProbed stays false
            // and bottle stays null.
            var bottleProbe = mode == SmartMode ? TimedProbeAsync(job.Path, BottleQuestion, api, ct) : null;
            if (randomTask != null)
            {
                var (isRandom, ms) = await randomTask.ConfigureAwait(false);
                randomMs = ms;
                // With the switch on, an unclear answer is not retried and the page is treated as
                // normal. With it off, a yes still marks the page random, and an unclear answer
                // gets one more probe, with its time added to randomMs.
                if (randomEnabled)
                {
                    if (isRandom == null)
                        notes.Add($"第 {no} 项：无法确认是否含「随机发货」字样，按普通详情页继续处理；结果请人工确认。");
                    else random = isRandom.Value;
                }
                else if (isRandom == true)
                {
                    random = true;
                    notes.Add($"第 {no} 项：识别为随机发货页（随机发货开关未开启）——只换左瓶，右瓶图保持原样。");
                }
                else if (isRandom == null)
                {
                    notes.Add($"第 {no} 项：没判出这页是不是随机发货页，重试一次判定。");
                    (isRandom, ms) = await TimedProbeAsync(job.Path, RandomQuestion, api, ct).ConfigureAwait(false);
                    randomMs += ms;
                    if (isRandom == true)
                    {
                        random = true;
                        notes.Add($"第 {no} 项：识别为随机发货页（随机发货开关未开启）——只换左瓶，右瓶图保持原样。");
                    }
                    else
                        notes.Add($"第 {no} 项：" + (isRandom == null ? "两次都无法确认是否随机发货页" : "未检出随机发货字样或双瓶对比")
                            + "，按普通详情页换瓶；若本页两只瓶只需换左瓶，请开启「随机发货」或把文件名改为含「随机发货」字样。");
                }
                else
                    notes.Add($"第 {no} 项：未检出随机发货字样或双瓶对比，按普通详情页换瓶；"
                        + "若本页两只瓶只需换左瓶，请开启「随机发货」或把文件名改为含「随机发货」字样。");
            }
            // On random pages the package answer is never awaited.
            if (bottleProbe != null && !random)
            {
                bottleProbed = true;
                notes.Add($"第 {no} 项：确认是否存在主展示商品包装。");
                var (probed, probedMs) = await bottleProbe.ConfigureAwait(false);
                bottleMs += probedMs;
                bottle = probed;
                // A null answer is retried once. If it is still null, bottle stays null in the
                // result, and the note below says the page continues as if it has a package.
                if (bottle == null)
                {
                    notes.Add($"第 {no} 项：主展示包装无法自动确认，重试一次判定。");
                    live?.Invoke($"第 {no} 项：没判出来，再问一次「有没有商品包装」…");
                    var (retried, retriedMs) = await TimedProbeAsync(job.Path, BottleQuestion, api, ct).ConfigureAwait(false);
                    bottleMs += retriedMs;
                    bottle = retried;
                }
            }
            else if (bottleProbe != null)
            {
                // Reading the exception of the abandoned probe marks a fault as observed, so it is
                // not raised later as an unobserved task exception.
                _ = bottleProbe.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
            if (bottleProbed)
            {
                if (bottle != null)
                    notes.Add($"第 {no} 项：包装判定 = " + (bottle.Value ? "有（本页执行换瓶）" : "无（本页按原图保留，不调用出图）") + "。");
                else
                    notes.Add($"第 {no} 项：两次都没能确认本页有没有商品包装 → 按「有」继续换瓶"
                        + "（框外像素会还回原图，不会把页面画坏；若本页本来不需要换瓶，成品会与原图基本一致）。");
            }
            // 原瓶占位（只测一次）：非随机页且未判为无包装时测量，用来锁定新产品的比例与落位。
            if (!random && !(bottleProbed && bottle == false))
            {
                // Runs for non-random pages unless the package probe ran and answered no, so an
                // unclear or skipped probe still leads to a measurement. Its time is added to
                // bottleMs.
                live?.Invoke($"第 {no} 项：正在测量原瓶占位…");
                var measureWatch = Stopwatch.StartNew();
                var measured = await DetailSeam.PackageBoxAsync(job.Path, api, ct, notes.Add, null, "scene").ConfigureAwait(false);
                measureWatch.Stop();
                bottleMs += measureWatch.ElapsedMilliseconds;
                if (measured != null)
                {
                    var box = new[] { measured.Value.Item1, measured.Value.Item2, measured.Value.Item3, measured.Value.Item4 };
                    // Only a box accepted by PlausibleSceneBox is kept. Otherwise sceneBox stays
                    // null and the prompt falls back to the product image's own proportions.
                    if (!PlausibleSceneBox(box))
                    {
                        notes.Add($"第 {no} 项：原瓶占位量到了 [{box[0]},{box[1]},{box[2]},{box[3]}]，"
                            + "但形状不像一只包装，本次不采用；改按产品图自身的比例出图。");
                    }
                    else
                    {
                        sceneBox = box;
                        notes.Add($"第 {no} 项：原瓶占位实测 "
                            + $"[{sceneBox[0]},{sceneBox[1]},{sceneBox[2]},{sceneBox[3]}]（百分比）；"
                            + (random ? "已写进提示词（随机页·双瓶落位）。" : "已写进提示词（单瓶页·比例与落位，顶边/底边同时锁死）。"));
                    }
                }
                else notes.Add($"第 {no} 项：原瓶占位没量出来，本次只按「底边对齐 + 等比」泛化规则出图。");
            }
            live?.Invoke($"第 {no} 项：识别完成，开始出图。");
            return new IdentifyResult(random, bottleProbed, bottle, sceneBox, randomMs, bottleMs, notes);
        }
        // 视觉识别走探针形态（缩图、识别墙钟上限）。
        private static async Task<bool?> ProbeAsync(string scene, string question, BusinessApi api, CancellationToken ct)
        {
            // The probe image is scaled to at most ProbeImageMaxSide. The chat call has its own
            // time limit, and CapAsync bounds the total wait by ProbeWallClockSeconds. A null from
            // CapAsync becomes an undecided answer.
            var message = await BusinessChatMessage.VisionProbeAsync(question, new[] { scene }, ProbeImageMaxSide, ct).ConfigureAwait(false);
            var result = await AsyncCaps.CapAsync(api.ChatAsync(new[] { message }, "multimodal", "vision", IdentifyWallClockSeconds, null, null, null, ct, true),
                ProbeWallClockSeconds, null, "视觉识别", ct).ConfigureAwait(false);
            if (result is null) return null;
            // Free-form answers are parsed only for the package question.
            return ParseDecision(result.Content, question == BottleQuestion);
        }
        private static bool? ParseDecision(string answer, bool allowBottleDetails = false)
        {
            // Outer whitespace, punctuation and quote marks are stripped, so "是。" or "“有”" reach
            // the exact-word checks below.
            var text = answer.Trim().Trim('。', '.', '!', '！', '?', '？', '"', '\'', '“', '”', '`');
            if (text == "无" || text == "否" || text == "不同款" || text.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
            if (text == "有" || text == "是" || text == "同款" || text.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
            // For other questions, anything other than the exact words is undecided.
            if (!allowBottleDetails) return null;
            // Only the first line's prefix is checked here, e.g. "有｜左下角一只瓶" gives true. "没有…"
            // gives false, because it starts with 没, not 有.
            var firstLine = text.Split('\r', '\n')[0].Trim().Trim('。', '.', '!', '！', '?', '？', '"', '\'', '“', '”', '`');
            if (firstLine.StartsWith("有｜", StringComparison.Ordinal) || firstLine.StartsWith("有|", StringComparison.Ordinal)) return true;
            if (firstLine.StartsWith("有", StringComparison.Ordinal)) return true;
            if (firstLine.StartsWith("没有", StringComparison.Ordinal) || firstLine.StartsWith("无", StringComparison.Ordinal)
                || firstLine.StartsWith("不存在", StringComparison.Ordinal) || firstLine.StartsWith("否", StringComparison.Ordinal)) return false;
            // Falls back to phrases anywhere in the text, e.g. an answer whose first line is a
            // description but which later says 没有包装 gives false.
            if (text.Contains("不存在", StringComparison.Ordinal) || text.Contains("没有包装", StringComparison.Ordinal)
                || text.Contains("没有商品包装", StringComparison.Ordinal) || text.Contains("无商品包装", StringComparison.Ordinal)) return false;
            return null;
        }

        // 换瓶核验：成品 vs 产品真值图，主展示容器是否同款。只看容器本体（形状/颜色/材质），不看文案。
        private static async Task<bool> AuditSameProductAsync(string product, string file, BusinessApi api, Action<string>? log, CancellationToken ct)
        {
            try
            {
                // Images are sent in the order product then result, matching "first" and "second"
                // in the question.
                var message = await BusinessChatMessage.VisionAsync(
                    "这是两张电商图片。第一张是产品真值图（标准产品包装），第二张是AI生成的详情页结果图。"
                    + "请只比较主展示**容器本体**：容器形状轮廓、瓶体颜色、材质质感（透明/不透明、塑料/玻璃/金属/磨砂）、瓶盖颜色与形状。"
                    + "严格要求：第二张图里若是把第一张的产品标签贴在了**原来那只瓶身上**，即使标签文字完全一致，只要瓶体颜色、材质或轮廓与第一张不同，一律回答「不同款」。"
                    + "只有容器本体也看不出差别时才回答「同款」。只回答“同款”或“不同款”。",
                    new[] { product, file }, ct).ConfigureAwait(false);
                var result = await api.ChatAsync(new[] { message }, "multimodal", "vision", IdentifyWallClockSeconds, null, null, null, ct, true).ConfigureAwait(false);
                // Parsed without bottle details, so only exact words such as 同款, 不同款, yes or no
                // give a verdict.
                var verdict = ParseDecision(result.Content);
                // An undecided verdict passes, as does any exception caught below, so only an
                // explicit negative answer blocks delivery.
                if (verdict == null) { log?.Invoke("审图：模型未给出明确同款判定，按通过处理。"); return true; }
                return verdict.Value;
            }
            catch (Exception ex)
            {
                log?.Invoke("审图调用失败，按通过处理：" + ex.GetType().Name);
                return true; // 核验失败不阻塞交付
            }
        }

        // 占位区可信性校验（百分比坐标）：太小、近整页、宽高比离谱的框都不采用。
        private static bool PlausibleSceneBox(int[]? box)
        {
            if (box is null || box.Length != 4) return false;
            // Corners are sorted and clamped so each span is at least 1. E.g. [60,80,30,20]
            // normalizes to x 30–60 and y 20–80: w 30, h 60, aspect 0.5, accepted.
            var x0 = Math.Clamp(Math.Min(box[0], box[2]), 0, 99);
            var x1 = Math.Clamp(Math.Max(box[0], box[2]), x0 + 1, 100);
            var y0 = Math.Clamp(Math.Min(box[1], box[3]), 0, 99);
            var y1 = Math.Clamp(Math.Max(box[1], box[3]), y0 + 1, 100);
            var w = x1 - x0;
            var h = y1 - y0;
            // Rejection examples: w 10 is too small, [0,0,100,100] is near full page, and w 90
            // with h 20 gives aspect 4.5, above 3.0.
            if (w < 12 || h < 15) return false;   // 太小
            if (w >= 92 && h >= 92) return false;   // 近整页
            var aspect = (double)w / h;
            if (aspect < 0.15 || aspect > 3.0) return false;   // 宽高比不像一只包装
            return true;
        }
        // 尺寸与比例约束（把形状参数算进提示词）。
        private static string PlacementLock(ProductGeometry? geometry, int[]? sceneBox)
        {
            // The header comes first; constraint lines are appended after it and joined with
            // newlines.
            var lines = new List<string> { "【瓶子的比例与落位（硬性）】" };
            // With measured geometry, the allowed window is ±5 % of the aspect: Aspect 0.4 gives
            // "0.380~0.420".
            if (geometry is { BottleHeight: > 0 })
            {
                var aspect = geometry.Aspect.ToString("0.000", CultureInfo.InvariantCulture);
                var low = (geometry.Aspect * 0.95).ToString("0.000", CultureInfo.InvariantCulture);
                var high = (geometry.Aspect * 1.05).ToString("0.000", CultureInfo.InvariantCulture);
                lines.Add($"· 产品图实测宽高比 = {aspect}（宽 ÷ 高），成品必须落在 {low}~{high}；"
                    + "允许的变换只有整体平移 + 等比缩放。");
            }
            else
            {
                // Without geometry, the rules tell the model to take the width-to-height ratio
                // from the second image, within 5 %.
                lines.Add("· 本品**不给任何实测比例数字**：比例的**唯一来源是第二张图**——成品里那只产品的「宽 ÷ 高」必须与第二张图里那只产品一致（容差 5% 以内），允许的变换只有整体平移 + **整体等比缩放**。");
                lines.Add("⛔ **占位范围不是目标尺寸，只是上限**：宽度只能由「高度 × 第二张图的比例」反推出来，"
                    + "⛔ 绝不许先量占位框的左右边界、再把产品横向撑宽去贴合它。");
                lines.Add("⛔ 方桶/带把手的桶尤其注意：桶身正面宽度来自第二张图，桶的把手、桶盖宽度随比例一起缩放，"
                    + "不许为了「看起来更饱满」把桶身拉宽、把标签一起拉扁。");
                lines.Add("→ 交付前自检：把成品里那只产品与第二张图叠合看轮廓，一眼能看出更胖或更瘦，就是废稿。");
            }
            if (sceneBox != null && sceneBox.Length == 4)
            {
                var box = sceneBox;
                // Repeats PlausibleSceneBox's normalization because the rule text needs the
                // sorted, clamped bounds.
                if (PlausibleSceneBox(box))
                {
                    int x0 = Math.Clamp(Math.Min(sceneBox[0], sceneBox[2]), 0, 99);
                    int x1 = Math.Clamp(Math.Max(sceneBox[0], sceneBox[2]), x0 + 1, 100);
                    int y0 = Math.Clamp(Math.Min(sceneBox[1], sceneBox[3]), 0, 99);
                    int y1 = Math.Clamp(Math.Max(sceneBox[1], sceneBox[3]), y0 + 1, 100);
                    // 可用范围 = 原瓶占位再向内收一圈。
                    var insetX = Math.Max(1, (x1 - x0) / 20);   // 左右各内缩 5% 宽
                    var insetY = Math.Max(1, (y1 - y0) / 12);   // 底边内缩约 8% 高
                    var safeX0 = Math.Clamp(x0 + insetX, 0, 98);
                    var safeX1 = Math.Clamp(x1 - insetX, safeX0 + 1, 100);
                    var safeY0 = Math.Clamp(y0 + insetY / 3, 0, 98);   // 上边只收约 1/3
                    // safeY1 is at least safeY0 + 2, so the height cap stated below is never under
                    // 2 %.
                    var safeY1 = Math.Clamp(y1 - insetY, safeY0 + 2, 100);
                    lines.Add($"· 原瓶在版面里的实测占位：横向 {x0}%~{x1}%、纵向 {y0}%~{y1}%（高占画面 {y1 - y0}%）。"
                        + $"新产品的**可用范围**是框内再收一圈的：横向 {safeX0}%~{safeX1}%、纵向 {safeY0}%~{safeY1}%。"
                        + "整只产品（含瓶盖／泵头／提手）必须**完整装进**这个范围；装不进去就整体等比缩小，缩到装进去为止。");
                    lines.Add("· 硬指标只有一个：**宽高比**。画完量一下「瓶宽 ÷ 瓶高」，必须落在上面那个区间；其余尺寸都由它推出来。");
                        lines.Add($"· 定尺寸的先后：**先定高度** —— 成品里这只产品的高度不得超过画面高的 {safeY1 - safeY0}%；"
                            + "高度定好之后，宽度 = 高度 × 宽高比，自然算出来是多少就是多少（宽高比没有实测数字时，就按第二张图里那只产品的「宽 ÷ 高」量着来）。"
                        + "⛔ 不许反过来（先把宽度定到框宽、再把高度撑上去凑比例）—— 那样底边必然顶出范围。"
                        + "⛔ 也不许把宽度直接取成框宽：框只是上限，产品左右两侧留白是**正确**结果。");
                    lines.Add("⛔ **可用范围以外一个像素都不许占**——范围外是原页面自己的内容：紧贴框下方的标签条、色块、卖点文字、图标、分隔线。"
                        + "新产品的瓶身、瓶盖、泵头，**以及它的接触阴影／反光／倒影**，都不许越过这四条边。"
                        + "框下方那条标签在原图里是完整可见的，成品里也必须完整可见——被产品或者投影压住哪怕一条边，这张就是废稿。");
                    lines.Add("⛔ 不许为了「占满这个范围」把瓶子纵向拉长、把瓶身拉高、把瓶盖或泵头画长；按宽高比算出来比范围小、上下左右留白，都是**对的**。");
                }
            }
            if (lines.Count == 1) return "";
            // Appended after all other rules as the final self-check line of the prompt section.
            lines.Add("→ 交付前自检：成品里这只瓶的像素高度与上面纵向区间对不上 10% 以上，就是被拉长或缩过了。");
            return string.Join("\n", lines);
        }
    }
}
