/*
 * Asks a vision model where the product bottle to be replaced sits in a scene image, and turns its
 * answer into a pixel box plus boxes for objects covering that bottle. LocateAsync builds a
 * downsized image probe, sends it with the fixed Question under a client-side time cap, retries
 * once on an empty reply, then hands the text to Parse. Parse extracts the JSON, reads the found
 * flag and corner coordinates, normalises them, checks them with Validate, converts them to pixels
 * with a margin, and passes the final bottle box to ParseFront. Failures yield null, mostly with a
 * logged reason; cancellation is the exception and propagates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services;

/// <summary>
/// 借模型识图找出「场景图里哪一只旧瓶子要被替换」：直接让视觉模型看场景图、指出旧瓶在哪儿，
/// 再把归一化框换算成像素框，并附带挡在瓶前的遮挡物框。
/// </summary>
public static class NativeBottleLocator
{
    /// <summary>探针图最长边。</summary>
    const int ProbeImageMaxSide = 768;
    /// <summary>客户端墙钟上限（秒），超了按未拿到结果处理。</summary>
    const int WallClockSeconds = 150;
    /// <summary>服务端调用预算（秒），随请求一起下发。</summary>
    const int ServerBudgetSeconds = 240;
    /// <summary>未拿到结果时的总尝试次数（首轮 + 1 次重试）。</summary>
    const int MaxAttempts = 2;

    /// <summary>
    /// Sent verbatim; the field names it asks for (found, x0, y0, x1, y1, kind, front) must match
    /// what Parse and ParseFront read.
    /// </summary>
    const string Question =
        "这是一张电商主图/附图。请找出画面里**要做产品替换的那只旧产品瓶/容器**（即被当作商品主体展示的那只瓶、罐、桶或喷壶；通常最大、位于视觉中心或前景）。只输出一个 JSON 对象，不要任何解释、不要 markdown 代码块。字段：\n" +
        "{\"found\": true/false,\"x0\": 0~1 的小数, \"y0\": 0~1, \"x1\": 0~1, \"y1\": 0~1,\"kind\": \"瓶子的颜色与形态，如 白色方桶带泵头 / 棕色圆柱瓶\",\"front\": [{\"x0\": 0~1, \"y0\": 0~1, \"x1\": 0~1, \"y1\": 0~1}]}\n" +
        "坐标约定：以图片左上角为原点，x 向右、y 向下，均为**相对图片宽高的比例**（0~1）。\n" +
        "要求：\n" +
        "1) 框必须**完整包住整只产品瓶**：上到瓶盖/泵头顶端，下到瓶底，左右到瓶壁（含提手外沿）；宁可多含一两像素，也不要漏掉瓶身任何一块（漏掉的部分会残留在成品上）；但框的边界要紧贴瓶子，不要框进大片背景、旁边独立的赠品、手指或大段文字；\n" +
        "2) 若画面里有多只同类瓶，只框**面积最大的那一只**；\n" +
        "3) 若画面里根本没有产品瓶（纯场景/纯文字/只有织物），返回 {\"found\": false}；\n" +
        "4) front 是**压在瓶子前面、挡住瓶身的遮挡物**的框（赠品、手、纸箱/盒子、摆在前面的其它产品、贴纸横幅等），只框挡住瓶子的那块，最多 4 个；**没有遮挡就给空数组 []**。注意：瓶子自己的标签、高光、瓶盖、提手、瓶后的背景都不算遮挡物。";

    /// <summary>定位结果：场景图像素坐标的旧瓶包围框；Kind 是模型描述的瓶子，用于日志（确认没定位到赠品或第二瓶）。
    /// Front：压在瓶子前面、挡住瓶身的遮挡物框（可为 null 或空）。</summary>
    public sealed record Found(int X0, int Y0, int X1, int Y1, string Kind, IReadOnlyList<(int X0, int Y0, int X1, int Y1)>? Front = null)
    {
        /// <summary>
        /// Bounds are inclusive, so a box from X0 = 10 to X1 = 19 is 10 pixels wide.
        /// </summary>
        public int W => X1 - X0 + 1;
        public int H => Y1 - Y0 + 1;
        /// <summary>
        /// Computed in double so multiplying large widths and heights cannot overflow int.
        /// </summary>
        public double Area => (double)W * H;
        /// <summary>
        /// A null Front counts the same as an empty list.
        /// </summary>
        public int FrontCount => Front?.Count ?? 0;
    }

    /// <summary>
    /// 视觉探针：把场景图传给 BusinessApi.ChatAsync(multimodal/vision)，解析坐标框。
    /// 未检出/解析失败返回 null。
    /// </summary>
    public static async Task<Found?> LocateAsync(string scenePath, BusinessApi api, int imageWidth, int imageHeight, Action<string>? log = null, CancellationToken ct = default)
    {
        // A null api throws here, before the try, so the caller sees the exception instead of a
        // logged null.
        ArgumentNullException.ThrowIfNull(api);
        // Non-positive dimensions return null without calling the model.
        if (imageWidth <= 0 || imageHeight <= 0) return null;
        try
        {
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // The probe is rebuilt on every attempt.
                var probe = await BusinessChatMessage.VisionProbeAsync(Question, new[] { scenePath }, ProbeImageMaxSide, ct).ConfigureAwait(false);
                // 服务端预算大于客户端墙钟
                var result = await AsyncCaps.CapAsync(
                    api.ChatAsync(new[] { probe }, "multimodal", "vision", ServerBudgetSeconds, null, null, null, ct), WallClockSeconds, log, "视觉定位旧瓶", ct).ConfigureAwait(false);
                // A null result, which the time cap produces when the wall clock runs out, and
                // blank content both count as no answer.
                if (result == null || string.IsNullOrWhiteSpace(result.Content))
                {
                    if (attempt < MaxAttempts) log?.Invoke($"视觉定位：第 {attempt} 次未拿到结果，重试一次……");
                    else
                    {
                        log?.Invoke("视觉定位：模型未返回内容，这张按未检出跳过。");
                        return null;
                    }
                }
                else
                {
                    // A reply with content is parsed once and never retried, even if Parse rejects
                    // it.
                    return Parse(result.Content, imageWidth, imageHeight, log);
                }
            }
            // Reached only if MaxAttempts is below 1.
            return null;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller's token stops the work instead of being turned into "not
            // found" by the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including one thrown from Parse, becomes a logged null.
            log?.Invoke($"视觉定位调用失败（{ex.GetType().Name}：{ex.Message}），这张按未检出跳过。");
            return null;
        }
    }

    /// <summary>把模型回答解析成像素框；校验不通过返回 null。</summary>
    internal static Found? Parse(string content, int imageWidth, int imageHeight, Action<string>? log)
    {
        var text = content.Trim();
        // Taking the first '{' through the last '}' drops prose or code fences around the object
        // while keeping the nested braces of front inside it.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            log?.Invoke("视觉定位：回答里没有 JSON 对象，这张按未检出跳过。");
            return null;
        }
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(text.Substring(start, end - start + 1));
        }
        catch (JsonException)
        {
            log?.Invoke("视觉定位：JSON 解析失败，这张按未检出跳过。");
            return null;
        }

        using (doc)
        {
            var root = doc.RootElement;
            // A non-object root returns null without logging.
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A missing found field means found. Only JSON false, or the string "false" trimmed in
            // any case, means no bottle; numbers and other kinds count as true.
            if (root.TryGetProperty("found", out var foundEl))
            {
                var found = foundEl.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => !(foundEl.GetString()!.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)),
                    _ => true
                };
                if (!found)
                {
                    log?.Invoke("视觉定位：模型判断画面里没有产品瓶。");
                    return null;
                }
            }
            // All four corners are required; each may be a number or a numeric string.
            if (!TryNumber(root, "x0", out var nx0) || !TryNumber(root, "y0", out var ny0)
                || !TryNumber(root, "x1", out var nx1) || !TryNumber(root, "y1", out var ny1))
            {
                log?.Invoke("视觉定位：缺少坐标字段，这张按未检出跳过。");
                return null;
            }
            // 兼容 0-1 归一化与 0-1000 千分比两种坐标
            if (Math.Max(Math.Max(nx0, nx1), Math.Max(ny0, ny1)) > 1.5)
            {
                // One coordinate above 1.5 rescales all four as per-mille values, for example x0 =
                // 250 and x1 = 600 become 0.25 and 0.6.
                nx0 /= 1000.0; ny0 /= 1000.0; nx1 /= 1000.0; ny1 /= 1000.0;
            }
            // Clamping comes after rescaling, so out-of-range values land on the image edge
            // instead of failing.
            nx0 = Math.Clamp(nx0, 0.0, 1.0); nx1 = Math.Clamp(nx1, 0.0, 1.0);
            ny0 = Math.Clamp(ny0, 0.0, 1.0); ny1 = Math.Clamp(ny1, 0.0, 1.0);
            // Reversed corners are swapped so widths are non-negative before Validate measures
            // them.
            if (nx1 < nx0) (nx0, nx1) = (nx1, nx0);
            if (ny1 < ny0) (ny0, ny1) = (ny1, ny0);

            // kind is optional; a missing or non-string value gives an empty string that is only
            // logged.
            var kind = root.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String ? (kindEl.GetString() ?? "").Trim() : "";

            // Validation runs on the normalised box, before the pixel margin is added.
            if (!Validate(nx0, ny0, nx1, ny1, imageWidth, imageHeight, out var why))
            {
                log?.Invoke("视觉定位：框不合格（" + why + "），这张按未检出跳过。");
                return null;
            }

            // Scaling by size minus one maps 1.0 to the last pixel index, so with width 800 and
            // nx1 = 1.0 the result is 799.
            var px0 = (int)Math.Round(nx0 * (imageWidth - 1));
            var py0 = (int)Math.Round(ny0 * (imageHeight - 1));
            var px1 = (int)Math.Round(nx1 * (imageWidth - 1));
            var py1 = (int)Math.Round(ny1 * (imageHeight - 1));
            // 框外扩 2% 的短边余量（4~14px），避免贴框切出瓶身
            var margin = Math.Clamp((int)Math.Round(Math.Min(px1 - px0 + 1, py1 - py0 + 1) * 0.02), 4, 14);
            // Margin example: a 300x500 px box has a short side of 300, and 2% of that is 6 px. A
            // 100 px side gives 2, which is raised to 4, and a 1000 px side gives 20, which is cut
            // to 14. The expanded edges are clamped to the image.
            px0 = Math.Max(0, px0 - margin); py0 = Math.Max(0, py0 - margin);
            px1 = Math.Min(imageWidth - 1, px1 + margin); py1 = Math.Min(imageHeight - 1, py1 + margin);
            log?.Invoke($"视觉定位：框外扩 {margin}px 余量 → ({px0},{py0})-({px1},{py1})");
            log?.Invoke($"视觉定位：{kind} 框 ({px0},{py0})-({px1},{py1}) {px1 - px0 + 1}x{py1 - py0 + 1}（归一化 {nx0:0.000},{ny0:0.000}-{nx1:0.000},{ny1:0.000}）");
            // ParseFront receives the margin-widened box, so the overlap test uses that larger
            // area.
            var front = ParseFront(root, imageWidth, imageHeight, px0, py0, px1, py1, log);
            return new Found(px0, py0, px1, py1, kind, front);
        }
    }

    /// <summary>框完整性与合理性：宽高不能太小、占比在 2%~75% 之间、宽高比像单只瓶子、像素边长不小于 40px。</summary>
    static bool Validate(double x0, double y0, double x1, double y1, int imageWidth, int imageHeight, out string why)
    {
        why = "";
        // The size checks work on normalised values: each side must exceed 0.02, and the area must
        // lie between 0.02 and 0.75 of the image.
        var w = x1 - x0;
        var h = y1 - y0;
        if (w <= 0.02 || h <= 0.02)
        {
            why = "框太小（归一化宽或高 <2%）";
            return false;
        }
        var area = w * h;
        // Both sides can pass while the area fails: 0.1 x 0.15 = 0.015.
        if (area < 0.02)
        {
            why = $"占比 {area:P1} 太小，疑似误检小物件";
            return false;
        }
        if (area > 0.75)
        {
            why = $"占比 {area:P0} 太大，疑似把整张图当瓶子";
            return false;
        }
        // The aspect ratio uses pixel sizes, so image shape matters: w = 0.2 and h = 0.4 on a
        // 1000x500 image gives 200/200 = 1.0.
        var aspect = (w * imageWidth) / (h * imageHeight);
        if (aspect < 0.15 || aspect > 3.0)
        {
            why = $"宽高比 {aspect:0.00} 不像单只瓶子";
            return false;
        }
        // 绝对边长下限：极小框即使比例过关也是误检碎片
        var pxW = (int)Math.Round(w * imageWidth);
        var pxH = (int)Math.Round(h * imageHeight);
        // Uses the full image size rather than size minus one; 0.05 of a 600 px side is 30 px and
        // fails.
        if (pxW < 40 || pxH < 40)
        {
            why = $"边太短 {pxW}x{pxH}（<40px）";
            return false;
        }
        return true;
    }

    /// <summary>解析 front 字段：压在瓶子前面的遮挡物框，可为对象 {x0,y0,x1,y1}（归一化 0~1 或千分比）数组或长度 4 数组。
    /// 必须与瓶框有交叠（允许 4px 余量），避开图里别处的无关遮挡物。最多 4 个。</summary>
    internal static List<(int X0, int Y0, int X1, int Y1)> ParseFront(JsonElement root, int imageWidth, int imageHeight, int bx0, int by0, int bx1, int by1, Action<string>? log)
    {
        var result = new List<(int, int, int, int)>();
        // A missing or non-array front gives an empty list, not null.
        if (!root.TryGetProperty("front", out var arr) || arr.ValueKind != JsonValueKind.Array) return result;
        foreach (var item in arr.EnumerateArray())
        {
            // The cap counts only accepted boxes; skipped items do not use up a slot.
            if (result.Count >= 4) break;
            double ax0, ay0, ax1, ay1;
            if (item.ValueKind == JsonValueKind.Object)
            {
                if (!TryNumber(item, "x0", out ax0) || !TryNumber(item, "y0", out ay0) || !TryNumber(item, "x1", out ax1) || !TryNumber(item, "y1", out ay1)) continue;
            }
            else if (item.ValueKind == JsonValueKind.Array && item.GetArrayLength() >= 4)
            {
                // Elements past the fourth are ignored.
                var nums = item.EnumerateArray().ToArray();
                if (!TryNum(nums[0], out ax0) || !TryNum(nums[1], out ay0) || !TryNum(nums[2], out ax1) || !TryNum(nums[3], out ay1)) continue;
            }
            else continue;
            // Each box decides per-mille scaling on its own, independent of the bottle box.
            if (Math.Max(Math.Max(ax0, ax1), Math.Max(ay0, ay1)) > 1.5) { ax0 /= 1000; ay0 /= 1000; ax1 /= 1000; ay1 /= 1000; }
            ax0 = Math.Clamp(ax0, 0, 1); ax1 = Math.Clamp(ax1, 0, 1); ay0 = Math.Clamp(ay0, 0, 1); ay1 = Math.Clamp(ay1, 0, 1);
            if (ax1 < ax0) (ax0, ax1) = (ax1, ax0);
            if (ay1 < ay0) (ay0, ay1) = (ay1, ay0);
            // Uses the same pixel mapping as the bottle box, but no margin is added.
            var px0 = (int)Math.Round(ax0 * (imageWidth - 1));
            var py0 = (int)Math.Round(ay0 * (imageHeight - 1));
            var px1 = (int)Math.Round(ax1 * (imageWidth - 1));
            var py1 = (int)Math.Round(ay1 * (imageHeight - 1));
            if (px1 - px0 < 12 || py1 - py0 < 12) continue;                      // 碎片噪声
            // On a 1000x800 image the limit is 320000 px², so a 600x600 box is dropped.
            if ((long)(px1 - px0) * (py1 - py0) > (long)imageWidth * imageHeight * 0.4) continue;  // 别把模型误读的背景大块当遮挡物
            // Only range overlap is tested, with 4 px of slack, so a box touching the bottle box's
            // corner region still passes.
            if (px1 < bx0 - 4 || px0 > bx1 + 4 || py1 < by0 - 4 || py0 > by1 + 4) continue;       // 离瓶子太远 = 无关遮挡物
            result.Add((px0, py0, px1, py1));
        }
        // Logs only when at least one box was kept.
        if (result.Count > 0) log?.Invoke("视觉定位：检测到瓶前遮挡 " + string.Join("、", result.Select(b => $"({b.Item1},{b.Item2})-({b.Item3},{b.Item4})")));
        return result;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture, so "0.5" works
    /// in any locale. Any other kind fails and leaves value at 0.
    /// </summary>
    static bool TryNum(JsonElement v, out double value)
    {
        value = 0;
        return v.ValueKind switch
        {
            JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value),
            JsonValueKind.Number => v.TryGetDouble(out value),
            _ => false
        };
    }

    /// <summary>
    /// Same parsing as TryNum, after looking up the named property; a missing property fails.
    /// </summary>
    static bool TryNumber(JsonElement root, string name, out double value)
    {
        value = 0;
        if (!root.TryGetProperty(name, out var el)) return false;
        return el.ValueKind switch
        {
            JsonValueKind.String => double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value),
            JsonValueKind.Number => el.TryGetDouble(out value),
            _ => false
        };
    }
}
