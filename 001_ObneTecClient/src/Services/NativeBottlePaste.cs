/*
 * Handles replacing a product bottle in scene images, but the public entry point refuses every
 * request and returns a failure result. The remaining members support bottle pasting: the field
 * keys for the product and scene image paths, a prompt for refilling leftover magenta areas, a
 * trimmed field reader, and a lookup of where the old bottle sits. That lookup probes the scene
 * canvas first and asks a vision model only when the colour test does not apply.
 */
namespace ObneTec.Client.Services;

/// <summary>替换换瓶(贴瓶)后处理。
/// **本地贴图已永久禁用**——换瓶只能走 AI 重绘。
/// 进入这里的任何贴瓶 → 直接返回失败。</summary>
public sealed class NativeBottlePaste
{
    /// <summary>
    /// Keys for the product image path and the scene image paths in the task fields.
    /// </summary>
    private const string FieldAsset = "产品图路径";
    private const string FieldScenes = "场景图路径";

    /// <summary>
    /// Instructions for the image model: only the pure magenta (#FF00FF) ring left where the old
    /// bottle was removed may be repainted, continuing the neighbouring background, while the
    /// pasted bottle and everything else stay unchanged.
    /// </summary>
    private const string AiFillPrompt =
        "这是 1:1 方形电商带货主图。画面里已经是**最终状态的产品瓶**（由透明底产品图原样贴入），它的形状、角度、标签文字、logo、高光一律不许改动。"
        + "被纯品红色 (#FF00FF) 覆盖的区域，是旧瓶移除后、新瓶没能盖住的一圈残留位置，只允许把这一圈补成紧邻的真实背景。"
        + "【正向】延续紧邻的背景纹理、明暗与光影方向，纹理连续自然，看不出修补痕迹。"
        + "【硬约束】1) 只重绘品红区域；品红区以外所有内容（产品瓶身与标签、标题大字、勾选列表、人物、手套、喷壶、赠品、红圈「送」字、装饰）逐像素保持不变，不得重画、移动、改色或模糊；"
        + "2) 品红区域内绝对不要出现任何瓶子、瓶身局部、标签文字、人物、赠品或新物体，只补背景；"
        + "3) 不要给产品瓶补边、加阴影、改轮廓或做融合描边；"
        + "4) 品红区紧贴瓶顶/瓶侧时，**瓶子在品红边界处直接结束**：不许向上或向外补出瓶盖、瓶颈、提手、瓶身局部，也不许把瓶子「延长」到品红区里；"
        + "5) 品红区只许出现它四周紧邻的那一种背景（桌面、布料、墙面等），禁止出现任何立体物、容器或产品轮廓；"
        + "6) 严格保持 1:1 方形画幅与原始构图。"
        + "【负面词】扭曲瓶身、修改标签、多个瓶子、白底残留、白块、旧瓶残影、文字模糊乱码、品红残留、新增杂物、改变画幅、明显 AI 涂抹。";

    /// <summary>
    /// Every call fails the same way whatever arguments it gets; code "local_paste_removed" lets
    /// callers tell this refusal apart from a real paste error.
    /// </summary>
    public Task<NativeTaskResult> ExecuteAsync(
        IReadOnlyDictionary<string, string> fields,
        string outDir,
        Action<string>? log,
        Action<double>? progress,
        CancellationToken ct,
        BusinessApi? api = null,
        bool aiBackground = false,
        int concurrency = 3)
        => Task.FromResult(NativeTaskResult.Failure(
            "本地贴瓶已永久禁用：本地贴图一律不允许进入方案，换瓶只能走 AI 重绘。",
            outDir, code: "local_paste_removed"));

    /// <summary>
    /// Missing keys and null values both yield an empty string, so callers only need to test for
    /// empty.
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> f, string name)
        => f.TryGetValue(name, out var v) ? (v ?? "").Trim() : "";

    // ---------------- 旧瓶定位判据 ----------------

    private readonly record struct LocateHint(
        (int X0, int Y0, int X1, int Y1)? Box,
        IReadOnlyList<(int X0, int Y0, int X1, int Y1)> Front)
    {
        /// <summary>
        /// In the default value both Box and Front are null, so callers must treat default as no
        /// hint.
        /// </summary>
        public (int X0, int Y0, int X1, int Y1)? Box { get; init; } = Box;
        public IReadOnlyList<(int X0, int Y0, int X1, int Y1)> Front { get; init; } = Front;
    }

    /// <summary>原瓶位置判据：兜底用，颜色判据不足时才调模型。</summary>
    private static async Task<LocateHint> ResolveLocateHintAsync(
        string scene, BusinessApi? api, Action<string>? log, CancellationToken ct)
    {
        try
        {
            // 只需画布尺寸与琥珀判定。
            var probe = await Task.Run(() => NativeBottleSwap.ProbeCanvas(scene), ct).ConfigureAwait(false);
            // A null probe gives the empty hint, so the caller goes on without a box.
            if (probe is null)
                return default;
            var (cw, ch, amber) = probe.Value;
            // Amber bottles are found by colour alone, so no model call is made and the empty hint
            // is returned.
            if (amber)
                return default;
            if (api is null)
            {
                log?.Invoke("  这张的原瓶不是橙/琥珀色系，且当前档位不调模型，无法定位旧瓶 → 跳过。");
                return default;
            }
            log?.Invoke("  颜色判据未命中（原瓶非橙/琥珀色系），调用视觉定位旧瓶位置……");
            // The canvas size goes along with the scene, and a null location also gives the empty
            // hint.
            var loc = await NativeBottleLocator.LocateAsync(scene, api, cw, ch, log, ct).ConfigureAwait(false);
            return loc is null ? default : new LocateHint((loc.X0, loc.Y0, loc.X1, loc.Y1), loc.Front);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown above; any other error is logged by type name only and
            // falls back to the empty hint.
            log?.Invoke($"  旧瓶定位判定失败（{ex.GetType().Name}），按颜色判据继续。");
            return default;
        }
    }
}
