/*
 * Helper steps for a replace batch, all sharing the batch's gbd context (work folder, api, jobs,
 * result items, cancellation token and the gba log callback) and the fields pairMergeBanned,
 * swapMisses, swapRetried and identifyGate. They decide whether two jobs may be rendered as one
 * stacked image or must be split, count swap misses per job, find jobs that still need a redo, and
 * start identify tasks throttled by a semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ObneTec.Client.Services;

public sealed partial class NativeDetailReplace
{
    private sealed partial class ReplaceBatch {
        internal bool IsRandomTemplate(Job j) {
            // Both paths are made absolute and compared ignoring case, so a relative and an
            // absolute spelling of the same file still match.
            return String.Equals(Path.GetFullPath(j.Path), Path.GetFullPath(randomTemplate), StringComparison.OrdinalIgnoreCase);
        }
        internal ProductGeometry MeasureProduct() {
            // An empty product means no product image; callers then get null and must handle it.
            if (product.Length != 0)
            {
                return ProductGeometryReader.Measure(product, new Action<string>(gbd.gba));
            }

            return null;
        }
        internal String BuildTintLock() {
            // A fixed instruction text replaces the built one when there is no product or Build
            // returns null, so the result is never null.
            String s = product.Length == 0 ? null : ProductTintLock.Build(product, new Action<String>(gbd.gba));
            if (s == null)
            {
                s = "【产品固有色·颜色只来自第二张图（硬性）】\n⛔ 成品里瓶身的颜色、材质、明暗，**全部来自第二张产品图**，与第一张图里原来那只瓶无关。\n① 第一张图里原来那只瓶只提供**位置、占地面积、被谁挡住**这三件事；\n   它的瓶身颜色/材质/图案一律作废，即使它看起来和场景很搭，也不许沿用。\n② 「与场景自然融合」只允许作用于**接触阴影**与**边缘反光**这两处；⛔ 严禁把场景的主色调\n   （不管场景整体偏什么色）刷到产品本体上、给产品铺环境色、套色调滤镜、整体调色。\n③ 透明/半透明材质只允许透出**它自己背后的场景内容**，绝不允许把瓶身自身染成场景的颜色。\n自检：把成品里那只产品的瓶身材质区（避开标签）单独取色，与第二张图同区比较 ——\n色相差 ≤ 10°、饱和度差 ≤ 0.06、明度差 ≤ 0.10；任一超出即整张重做。";
            }

            return s;
        }
        internal Task<string> PrepareProductA() {
            return PrepareProductReferenceAsync(product, gbd.work, "A", gbd.api, new Action<String>(gbd.gba), gbd.ct);
        }
        internal Task<string> PrepareProductB() {
            return PrepareProductReferenceAsync(productB, gbd.work, "B", gbd.api, new Action<String>(gbd.gba), gbd.ct);
        }
        internal int CountSwapMiss(int jobIndex) {
            // The lock makes the read-increment-write step atomic when several jobs report misses
            // at once.
            lock (swapMissGate)
            {
                int current;
                // For an unseen index TryGetValue leaves current at 0, so the first call stores
                // and returns 1.
                swapMisses.TryGetValue(jobIndex, out current);
                swapMisses[jobIndex] = current = current + 1;
                return current;
            }
        }
        internal bool CanMergePair(int upper, int lower) {
            // A banned pair is keyed by its upper index only.
            if (pairMergeBanned.Contains(upper))
            {
                gbd.gba($"第 {upper + 1}/{lower + 1} 项：这一对上次合并出图被云端改了比例、切不回两段，" + "本次改走「各自单张出图」（不再重试合并，免得白烧积分）。");
                return false;
            }

            try
            {
                Dimensions d1 = ReadDimensions(gbd.jobs[upper].Path, gbd.ct);
                Dimensions d2 = ReadDimensions(gbd.jobs[lower].Path, gbd.ct);
                // Both images are scaled to the narrower width before their heights are added.
                int sliceWidth = Math.Min(d1.Width, d2.Width);
                if (sliceWidth < 8)
                {
                    return false;
                }

                // Example: 1000x1500 over 800x1200 gives slice width 800, heights 1200 + 1200 =
                // 2400, ratio 2400/800 = 3.0, which is within 3.05, so the pair merges.
                double stackedRatio = (int)Math.Round((double)d1.Height * sliceWidth / d1.Width) + (int)Math.Round((double)d2.Height * sliceWidth / d2.Width);
                stackedRatio /= sliceWidth;
                if (stackedRatio <= 3.05)
                {
                    return true;
                }

                gbd.gba($"第 {upper + 1}/{lower + 1} 项：两段合起来是一张 1:{stackedRatio:0.00} 的长图，" + $"超过出图通道能稳定给到的比例（1:{3.05:0.00}；超过它云端会改回自己的比例，" + "切段必然错位、只能作废）——本次不合并，两张各自单独出图，接缝照旧做像素缝合。");
                return false;
            }
            catch (Exception ex) when (IsOperational(ex))
            {
                return false;
            }
        }
        internal Task<IdentifyResult> StartIdentify(int index) {
            IdentifyClosure closure = new IdentifyClosure();
            closure.owner = this;
            closure.index = index;
            // The async delegate is unwrapped by Task.Run, so the returned task completes with the
            // identify result.
            return Task.Run<IdentifyResult>(new Func<Task<IdentifyResult>>(closure.IdentifyUnlessCachedAsync));
        }
        internal Task RunForIndexAsync(int index) {
            return RunAsync();
        }
        internal bool AnyRedoable(int[] group) {
            // The NeedsRedo delegate is created once and cached in gbf.
            return group.Any<int>(gbf ?? (gbf = new Func<int, bool>(NeedsRedo)));
        }
        internal bool NeedsRedo(int slot) {
            return gbd.items.Any<NativeDetailReplaceItem>(delegate (NativeDetailReplaceItem item) {
                // A slot needs a redo when any failed item for its job has a redoable error code,
                // unless the error is the swap-missed code and that input was already retried.
                if (item.InputIndex == gbd.jobs[slot].Index && !item.Succeeded && IsRedoable(item.ErrorCode) && (item.ErrorCode != SwapMissedCode || !swapRetried.ContainsKey(item.InputIndex)))
                {
                    return true;
                }

                return false;
            });
        }
        internal IEnumerable<int[]> SplitBannedPair(int[] group) {
            // Only a two-slot group whose upper slot is banned is split into two singles; any
            // other group comes back unchanged as one group.
            if (group.Length == 2 && pairMergeBanned.Contains(group[0]))
            {
                return new int[][]
                {
                    new int[]
                    {
                        group[0]
                    },
                    new int[]
                    {
                        group[1]
                    }
                };
            }

            return new int[][]
            {
                group
            };
        }
        internal sealed class IdentifyClosure {
            public ReplaceBatch owner;
            public int index;
            internal async Task<IdentifyResult> IdentifyUnlessCachedAsync() {
                IdentifyResult identifyResult;
                // Existing input-*.png files in the work folder count as a cache, so identify is
                // skipped and null is returned.
                if (!(Directory.Exists(owner.gbd.work) && new DirectoryInfo(owner.gbd.work).GetFiles("input-*.png").Any<FileInfo>()))
                {
                    // identifyGate throttles concurrent identify calls; the wait honours
                    // cancellation and the finally block always releases it.
                    await owner.identifyGate.WaitAsync(owner.gbd.ct).ConfigureAwait(false);
                    try { identifyResult = await IdentifyAsync(owner.gbd.jobs[index], owner.mode, owner.randomEnabled, owner.gbd.api, owner.gbd.ct, owner.gbd.gba).ConfigureAwait(false); }
                    finally { owner.identifyGate.Release(); }
                }
                else
                {
                    identifyResult = null;
                }

                return identifyResult;
            }
        }
    }
}
