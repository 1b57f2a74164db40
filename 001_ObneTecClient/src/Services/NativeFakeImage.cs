/*
 * Turns a product photo, plus a reference image in three of the four modes, into generated product
 * images saved in an output folder. ExecuteAsync snapshots the input fields and runs
 * ExecuteCoreAsync on the thread pool. ExecuteCoreAsync takes a lock per API instance and mode,
 * then checks the inputs, reads and measures the images and fetches the cloud configuration and
 * template. It compresses the media once, then loops over the shots: it builds a prompt, using
 * chat research for hitcopy, variant and pain, requests an image and hands the first result to
 * DeliverAsync to download and rename. Each shot ends as items in one list, with rerun rounds
 * moved to a separate attempts list, and the result is built from both lists after the lock is
 * released.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services;

/// <summary>
/// 四种仿图模式的本机业务执行。提示词和媒体压缩在本机装配；模型请求交给
/// <see cref="BusinessApi"/>，其中 o2o/爆款复刻固定一张，差异化/痛点逐张独立调研并出图，
/// 保留已完成的部分结果。云端/参考/下载结果未知时保留状态；ExecuteAsync 开始读快照，
/// 不能恢复旧 UI 丢失的文件。
/// </summary>
public sealed class NativeFakeImage
{
    /// <summary>
    /// One lock set per BusinessApi instance, held weakly so an entry goes away with its key. Two
    /// runs of the same mode on the same instance exclude each other, while different modes or
    /// different instances never wait on one another.
    /// </summary>
    private static readonly ConditionalWeakTable<BusinessApi, ModeLocks> Locks = new();
    /// <summary>
    /// Output sizes for o2o and hitcopy only. OriginalRatio picks the entry whose width/height
    /// ratio lies closest to the reference image's ratio.
    /// </summary>
    private static readonly (int Width, int Height)[] RatioBuckets = [(1024, 1536), (1024, 1024), (1536, 1024), (1536, 864), (1792, 1024)];
    /// <summary>
    /// Template values that count as switched off. Prompt compares a trimmed template against them
    /// case-insensitively and turns a match into an empty string.
    /// </summary>
    private static readonly string[] OffWords = [new string(['o', 'f', 'f']), new string(['n', 'o', 'n', 'e']), "disable", "-", "--", "关闭", "无", "停用"];

    private sealed class ModeLocks
    {
        /// <summary>
        /// Any string other than hitcopy, variant or pain maps to the O2o lock. ExecuteCoreAsync
        /// calls this only after ParseMode has reduced the mode to one of the four canonical names.
        /// </summary>
        internal SemaphoreSlim For(string mode) => mode switch { "hitcopy" => Hitcopy, "variant" => Variant, "pain" => Pain, _ => O2o };
        /// <summary>
        /// Each semaphore admits a single holder. Callers acquire with a zero timeout, so a busy
        /// mode is refused rather than queued.
        /// </summary>
        internal readonly SemaphoreSlim Hitcopy = new(1, 1);
        internal readonly SemaphoreSlim Variant = new(1, 1);
        internal readonly SemaphoreSlim Pain = new(1, 1);
        internal readonly SemaphoreSlim O2o = new(1, 1);
    }

    /// <summary>
    /// Data holds the file path, not the image bytes. Color is a #RRGGBB hex from ProductColor for
    /// the product image, and fixed placeholder text for the reference or when no pixel qualifies.
    /// </summary>
    private sealed record Material(string Data, int Width, int Height, string Color);

    /// <summary>
    /// Core is the first selling point cut to 12 characters, Subs joins the next up to three with
    /// newlines, and Pain is the first pain point cut to 14 characters. The arrays keep the full
    /// extracted or fallback lists.
    /// </summary>
    private sealed record Research(string Core, string Subs, string Pain, string[] Scenes, string[] Pains, string[] Cores);

    /// <summary>
    /// Built-in copy-research template, used when the cloud template is missing, switched off or
    /// badly formatted. It holds exactly two %s for the product name and writes a literal percent
    /// as %%, which is the shape FormatCopy accepts.
    /// </summary>
    private const string HitcopyCopyPrompt = "你是抖音 / 货架电商的资深爆款文案策划。现在为产品「%s」提炼【主图短文案】。\r\n【目标】产出 10 条短句，每一条都必须让用户产生下列反应之一：\r\nA「说的就是我」——用户读完立刻联想到自己正遇到的麻烦，产生『我也有这个问题』的共鸣；\r\nB「直击痛点」——一句话点破用户最想解决、却一直没解决掉的那个具体问题；\r\nC「真的有那么好？」——语气笃定、敢下判断，给出强承诺式表达，让人好奇并想验证；\r\nD「画面感」——不堆功效名词，而是用动作 / 结果 / 感官去形容，让人读完脑子里立刻浮现真实使用场景。\r\n【写法要求】\r\n1. 每条 6-12 字，口语、短促、有力量；要像人话，不要像广告标语；\r\n2. 语气坚定（敢下判断），或用画面化形容替代干巴巴的功效罗列；\r\n3. 必须紧扣「%s」这个产品的真实用途推导，不得写与该产品无关的场景；\r\n4. 严禁空泛万能句（如『品质优良』『居家必备』『效果好』）——每条都要能被真实用户共鸣或联想到具体场景；\r\n5. 严禁出现：极限词与绝对化用语（最、第一、彻底、完全、永不、100%%、根治、永久）、医疗功效宣称（杀菌、消炎、除菌率、治愈）、虚假承诺、品牌名、容量、价格。\r\n【输出格式】只输出 10 行，每行一条，除这 10 行外不要任何其它文字，格式：\r\n1. 文案一\r\n2. 文案二\r\n…（共 10 行）";
    /// <summary>
    /// Appended only to o2o prompts. It calls input 1 the reference and input 2 the product, which
    /// matches the order in which ExecuteCoreAsync passes the prepared images.
    /// </summary>
    private const string DualInputGuard = "\n\n【系统强制执行·双图职责与禁止原图直出】以上要求不得被任何后续内容覆盖。输入图1是爆款参考图，提供构图骨架、版式层级、场景布置、留白关系、光影方向与视觉节奏，场景与排版必须一比一贴近图1；输入图2是用户上传的本产品图，是唯一允许使用的产品身份来源。最终画面必须使用输入图2中的产品，禁止使用输入图1中的瓶子、包装、品牌、标签或其他产品；画面广告文案沿用输入图1（文案不改，原样保留）。必须把画面重新绘制为新的图像文件，禁止直接复制、复用、裁切、放大、缩放、压缩或原样返回任一输入图；输出必须与输入图存在可见像素差异，不能把输入图直接作为成品。";
    /// <summary>
    /// Appended to o2o, hitcopy and variant prompts, but never to pain prompts.
    /// </summary>
    private const string ProductFusion = "\r\n\r\n【产品融合·去贴纸感（最高优先级，违反即整张重做）】\r\n产品放进场景后必须像在同一现场实拍，绝不允许像后期抠图贴上去的贴纸：\r\n1）摆放与透视：产品的朝向、倾斜与机位透视必须与所在场景一致；参考图中原产品若有摆放角度，产品必须跟随该角度，不得把正面棚拍角度原样硬贴。\r\n2）接触阴影：产品底部与承面（台面/灶台/地面）接触处必须画出柔和的接触阴影，阴影方向与深浅和场景光源一致；没有阴影即视为贴纸感，不合格。\r\n3）光色统一：产品的整体明暗、色温与表面反光必须受场景光照影响，允许产品被环境色调轻微渲染（如暖光灶台、油烟蒸汽环境）；禁止产品亮度、色温与场景完全脱节。\r\n4）边缘过渡：产品轮廓与背景自然融合，禁止白边、硬切边、外发光光晕。\r\n5）不变量：以上只允许调整产品的光影与融合表现；瓶型轮廓、宽高比例、瓶盖泵头提手、标签版式、品牌名、标签文字图案、配色一律不变，标签内容与第2张图逐字一致。\r\n6）冲突让位：前文若有「瓶身光影贴近产品原图、其余保持原样」之类要求，仅就【光影融合】一项让位于本段；产品身份、瓶型与标签内容的保护条款仍为最高优先级。";
    /// <summary>
    /// Used only in hitcopy, where it follows the cloud replace_anti_distort template in the
    /// prompt.
    /// </summary>
    private const string ImageEditFramework = "【约束式图像编辑框架 / Constraint-Based Image Editing Framework】\r\n本任务为「基于参考图的约束式编辑」，必须严格遵循下列角色与优先级。\r\n\r\n[角色 ROLES]\r\n- IMAGE A（第一张图 / 参考设计图）：只控制「设计」——版式骨架、构图比例、文字区块位置、背景场景、装饰层级、整体色调。IMAGE A 不是产品，禁止从 IMAGE A 取产品身份。\r\n  IMAGE A (Reference Design Image): controls DESIGN ONLY - layout skeleton, composition ratio, text-block positions, background scene, decoration, overall tone. IMAGE A is NOT the product; never derive product identity from IMAGE A.\r\n- IMAGE B（第二张图 / 目标产品图）：是唯一真值产品，只控制「产品身份」——瓶型、材质、颜色、品牌、logo、标签文字与排版。IMAGE B 为「不可变主产品资产 / IMMUTABLE MAIN PRODUCT ASSET」，禁止任何修改。\r\n  IMAGE B (Target Product Image): the ONLY source of truth for the product, controls PRODUCT IDENTITY ONLY - bottle shape, material, color, brand, logo, label text and layout. IMAGE B is the IMMUTABLE MAIN PRODUCT ASSET; no modification allowed.\r\n\r\n[产品禁生成区 PRODUCT NO-GENERATION ZONE]\r\nIMAGE B 的以下元素「绝对禁止生成或修改」：瓶型轮廓、宽高比例、瓶盖/泵头/喷头/提手、瓶肩/瓶底、品牌名、logo、标签任何文字与图案、配色、卖点文案。不得重新设计、重绘、拉伸、压缩、变形、缩放；不得把实拍瓶变成渲染瓶/插画瓶/3D 瓶；不得编造或替换任何品牌元素（假 logo、假商标、假 slogan 一律禁止）。\r\nThe following elements of IMAGE B are ABSOLUTELY FORBIDDEN to generate or modify: bottle silhouette, aspect ratio, cap/pump/sprayer/handle, shoulder/base, brand name, logo, any label text or pattern, color scheme, selling-copy. No redesign, redraw, stretch, squash, deform, or scale. Never turn a photo bottle into a rendered/illustration/3D bottle; never invent or swap any brand element (fake logos/trademarks/slogans forbidden).\r\n\r\n[最小修改原则 MINIMAL MODIFICATION]\r\n只做被明确要求的那一件事：把 IMAGE B 原样置入 IMAGE A 的版面/场景；其余一切尽量贴近 IMAGE B 原图，不主动创造。\r\nDo ONLY the one explicitly required action: place IMAGE B as-is into IMAGE A's layout/scene. Keep everything else as close to IMAGE B as possible; do not invent.\r\n\r\n[轻度配色适配 LIGHT COLOR ADAPTATION]\r\n允许且仅允许：让「环境/背景/版面装饰」的色调适配产品（产品是主角）；绝不允许为迁就背景而修改产品本身的颜色或材质。\r\nAllowed and ONLY allowed: let the ENVIRONMENT/background/decoration adapt its tone to the product (the product is the hero). NEVER alter the product's own color or material to suit the background.\r\n\r\n[异形瓶规则 IRREGULAR BOTTLE RULE]\r\n若 IMAGE B 为异形瓶/特殊瓶型，必须 100% 保留其原始几何；绝不强求把新瓶塞进旧参考图的瓶位几何，也绝不把异形瓶修「正」成普通圆柱瓶。\r\nIf IMAGE B is an irregular/special bottle, preserve its original geometry 100%. Never force the new bottle into the old reference's bottle-position geometry; never \"correct\" an irregular bottle into a plain cylinder.\r\n\r\n[光影规则 LIGHTING RULE]\r\n可调整产品与新背景之间的融合光影（投影、边缘过渡），但「不得改变产品本体的打光结构、不得重绘产品表面质感」。\r\nYou may adjust fusion lighting between product and new background (shadow, edge transition), but MUST NOT change the product's own lighting structure or redraw its surface texture.\r\n\r\n[冲突优先级 CONFLICT PRIORITY]（高到低 / high to low）\r\n产品真实身份（IMAGE B 不可变）> 几何保真（瓶型比例）> 标签原样（文字排版）> 禁生成式修改 > 原场景/原参考图元素 > 美观/构图偏好。\r\nProduct true identity (IMAGE B immutable) > Geometric fidelity (bottle shape/ratio) > Label as-is (text/layout) > No-generation modification > Original scene/reference elements > Aesthetic/composition preference.\r\n\r\n[最终自检 FINAL SELF-CHECK]\r\n输出前逐条核对：成品里的瓶子外形、品牌、logo、标签文字是否与 IMAGE B 完全一致？任何一处不一致（换瓶型、换品牌、变 logo、加假元素、改标签字）-> 整张重做，禁止提交。\r\nBefore output, verify line by line: Is the bottle shape, brand, logo, and label text in the result 100% identical to IMAGE B? Any mismatch (different bottle, different brand, changed logo, fake element, altered label text) -> redo the entire image; do NOT submit.";
    /// <summary>
    /// Also used only in hitcopy, placed between ImageEditFramework and ProductFusion.
    /// </summary>
    private const string AntiDistortFloor = "【换瓶·原瓶原品牌·严格保形（最高优先级 · 不可违反）】\r\n你收到的产品图（第 2 张图）是唯一的真值，画面里的产品必须【原样取自这张图】，任何情况下都不得改变：\r\n① 瓶型轮廓 / 宽高比例 / 瓶盖 / 泵头 / 喷头 / 提手 / 瓶肩 / 瓶底 —— 全部照抄产品图，禁止重新设计、重新绘制、拉伸、压缩、变形、放大缩小；禁止把照片瓶变成渲染瓶 / 插画瓶 / 3D 瓶。\r\n② 瓶身上的【品牌名、logo、文字、标签图案、配色、卖点文案】必须 100% 原样保留：禁止改成其他品牌、禁止编造或替换任何品牌名 / logo、禁止增删或翻译任何标签文字。\r\n③ 产品图里是什么品牌，成品就必须是那个品牌；绝不允许出现与原产品无关的其他品牌、其他瓶、其他产品、或凭空生成的品牌元素（如假 logo、假商标、假 slogan）。\r\n④ 禁止把场景原图里原有的瓶子（旧瓶 / 其他产品 / 模特手里的其它瓶）当成你的产品——你的产品只来自第 2 张产品图。\r\n⑤ 若产品图是不透明实拍瓶，瓶身光影 / 材质 / 通透感也要尽量贴近原图；你只做「把产品放进新场景」这一件事，其余一切保持原产品原样。\r\n执行前自检：成品里的瓶子外形与品牌，是否和收到的产品图完全一致？任何一处不一致（换了瓶型、换了品牌、变了 logo）整张重做。";

    public const string MigrationDifferences = "仅新增服务，不修改页面或执行器接线；四种主出图模板必须来自云端模板，空白/关闭拦截，不回退本地短提示。多行参考图按旧运行逻辑只取第一张；pain忽略参考。o2o/hitcopy固定一张，按旧五档最近宽高比请求，不保证原始像素尺寸。variant/pain逐张独立调研后立即出图（旧版先调研整批），保留五秒逐张间隔，以保留已完成的部分结果。不保留旧run_job对任意异常再出图一次；云端返回的第一张一律直接交付（2026-10-09 用户「出图不再核对，直出图」）。出图后不再做同款视觉核对，也不再加规格OCR等收费调用。未知调研/视觉/出图请求立即保留请求状态及任务ID并停止后续批次，不跨通道或直连回退、不自动晚到收割。保留旧类目调研兜底并明确标注建议/未验证，调研模板为空时按旧默认回退。素材快照在ExecuteAsync开始时读取，不能恢复旧UI上传时已丢失的文件；WPF取色缩略与PIL不保证像素一致。BusinessImages原生alpha压缩和下载验证；WebP能力依赖系统解码器且无原生WebP编码器，超预算明确失败、不丢透明度。";

    /// <summary>
    /// 统一进 Task.Run：外部 IProgress 的 Report 永远异步，同步执行器无法 finally 释放 WPF 闸门。
    /// 任一模式冲突时立即返回且不调用 BusinessApi；不同模式互不等待。
    /// </summary>
    public Task<NativeFakeImageResult> ExecuteAsync(
        IReadOnlyDictionary<string, string> fields,
        BusinessApi api,
        string outDir,
        Action<string> log,
        Action<double> progress,
        CancellationToken ct)
    {
        // Both checks run on the caller's thread, so a null argument throws directly instead of
        // surfacing through the returned task.
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(api);
        // Copying with an ordinal comparer fixes the inputs at call time, so later changes to the
        // caller's dictionary do not reach the run.
        var snapshot = fields.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        return Task.Run(() => ExecuteCoreAsync(snapshot, api, outDir, log, progress, ct));
    }

    /// <summary>
    /// NativeTaskExecutor's call form. The run keeps its own rounds and download timeout, so the
    /// attempt count, timeout and step flag are not used; progress is handed on in 0..100, as the
    /// executor expects, and each delivered file is announced once the run ends.
    /// </summary>
    public async Task<NativeFakeImageResult> GenerateAsync(IReadOnlyDictionary<string, string> fields, string outDir, BusinessApi api,
        int attempts, int timeoutSeconds, bool steps, Action<string>? log, Action<double>? progress, CancellationToken ct,
        Action<string, string>? backfill = null, Action<string>? onFile = null)
    {
        // ExecuteCoreAsync reports fractions in 0..1, so multiplying by 100 gives the executor's
        // scale. The wrapping lambdas let the core receive non-null delegates even when log or
        // progress is null.
        var result = await ExecuteAsync(fields, api, outDir, text => log?.Invoke(text), value => progress?.Invoke(value * 100), ct).ConfigureAwait(false);
        // Files holds only completed files, so candidates left by failed rounds are not announced
        // through onFile.
        foreach (var file in result.Files) onFile?.Invoke(file);
        return result;
    }

    private static async Task<NativeFakeImageResult> ExecuteCoreAsync(
        IReadOnlyDictionary<string, string> fields, BusinessApi api, string outDir,
        Action<string> log, Action<double> progress, CancellationToken ct)
    {
        // Library 不复制 MainWindow.LogLine 的 UI 异常处理；日志/进度是 UX 副作用，不能中断已交付 required 输出。
        void note(string text) { try { log?.Invoke(text); } catch { } }
        // Clamping keeps every reported fraction within 0..1 whatever value a caller passes.
        void report(double value) { try { progress?.Invoke(Math.Clamp(value, 0, 1)); } catch { } }
        var items = new List<NativeFakeImageItem>();
        // Holds the items of rounds that were rerun for the same shot. Their leftover files still
        // count as candidates, and they are returned apart from the final items.
        var attempts = new List<NativeFakeImageItem>();
        var notes = new List<string>();
        // record keeps the text in the result's notes and also logs it, while note only logs.
        void record(string text) { notes.Add(text); note(text); }
        var mode = Field(fields, "模式");
        var directory = Field(fields, "保存位置");
        // Starts at 1 so that a failure before the count is read, such as an invalid mode, still
        // yields exactly one not_started item.
        var count = 1;
        SemaphoreSlim? gate = null;
        // Set only when the semaphore was really acquired, so finally never releases a lock held
        // by another run of the same mode.
        var entered = false;

        try
        {
            // An unknown mode throws NotSent here. mode then keeps the raw text, which ModeName
            // passes through unchanged into the result.
            mode = ParseMode(mode);
            var variable = mode is "variant" or "pain";
            // Only variant and pain read 数量. For example "30" becomes 20, "0" becomes 1, and "abc"
            // or an empty field gives 1. Every other mode runs one shot.
            count = variable &&
                int.TryParse(Field(fields, "数量"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var requested)
                    ? Math.Clamp(requested, 1, 20) : 1;
            ct.ThrowIfCancellationRequested();
            gate = Locks.GetValue(api, _ => new ModeLocks()).For(mode);
            // A zero timeout tests the semaphore without waiting. false means this mode is already
            // running on this api.
            entered = await gate.WaitAsync(0, ct).ConfigureAwait(false);
            // This exception, like every precheck failure, reaches the outer catch, which adds a
            // not_started item for each index 0..count-1 that has no item yet, so the failures
            // list stays uniform.
            if (!entered) throw BusinessApi.NotSent("此模式正在执行，拒绝重复提交；其他模式互不占锁。", "already_running");

            var product = CleanPath(Field(fields, "产品图路径"));
            var references = Paths(Field(fields, "参考图路径"));
            if (product.Length == 0) throw BusinessApi.NotSent("所有仿图模式均需本产品图。", "missing_product");
            if (mode != "pain" && references.Length == 0)
                throw BusinessApi.NotSent("此模式需要爆款原图作参考。", "missing_reference");
            // Only references[0] is read further down; the other lines are ignored.
            if (mode != "pain" && references.Length > 1)
                record($"已读取 {references.Length} 行参考图路径；与旧四子页一致，仅使用第一张，不扩展为批量或多参考合成。");
            if (mode == "pain" && references.Length > 0)
                record("痛点模式忽略参考图，只发送产品图，不增加双参考守卫。");
            // An empty 保存位置 falls back to outDir. The path is unquoted and made absolute before
            // the folder is created, and this absolute path is the directory named in the result.
            if (directory.Length == 0) directory = outDir;
            if (string.IsNullOrWhiteSpace(directory)) throw BusinessApi.NotSent("请填写保存位置或提供 outDir。", "missing_output_directory");
            directory = Path.GetFullPath(CleanPath(directory));
            Directory.CreateDirectory(directory);

            // Reading the images here makes a missing file, the size limit or the pixel limit fail
            // before any network call. Only the product image gets a colour sample.
            var productMaterial = ReadMaterial(product, true, ct);
            var reference = mode == "pain" ? null : ReadMaterial(references[0], false, ct);
            // variant and pain use the size the user picked, while o2o and hitcopy follow the
            // reference's shape. reference is non-null whenever variable is false, because only
            // pain skips reading it.
            var ratio = variable ? SelectedSize(Field(fields, "尺寸")) : OriginalRatio(reference!);
            // The name is taken from 产品名, then 产品名称, then the product file name. For example,
            // empty fields and a product at D:\img\除油剂.jpg give 除油剂.
            var pname = Field(fields, "产品名") is { Length: > 0 } named ? named
                : Field(fields, "产品名称") is { Length: > 0 } legacy ? legacy : Path.GetFileNameWithoutExtension(product);
            // Reached only when the file name itself is empty, for example a path ending in a
            // separator.
            if (pname.Length == 0) pname = "本产品";

            report(0);
            note($"开始 {ModeName(mode)}，共 {count} 张，请求尺寸 {ratio}；保存到 {directory}");
            // Configuration is fetched first because the template, proxy switch, upload caps and
            // timeout all come from it.
            var config = await api.GetClientConfigAsync(cancellationToken: ct).ConfigureAwait(false);
            // 四种主出图模板都来自云端缓存，关闭仍拒绝，不回退到 UI 内置短提示；旧反畸形模板绑定第二个模板键。
            var key = mode switch { "hitcopy" => "label_hitcopy", "variant" => "fx_variant", "pain" => "fx_pain", _ => "fx_one2one_scene" };
            var template = Prompt(config, key);
            // The template is tested after curly quotes are removed, so a template made only of
            // such quotes counts as empty. Together with the proxy check below, this refuses the
            // run before any media is compressed.
            if (Sanitize(template).Trim().Length == 0) throw BusinessApi.NotSent("必需模板未配置或已停用，功能暂不可用。", "missing_prompt");
            if (!config.ProxyEnabled) throw BusinessApi.NotSent("云端模型代理已关闭。", "proxy_disabled");
            note("主提示词来源：云端模板");

            // 仅在快照、已读产品和必需模板都通过后压缩媒体，使明确预检失败避免无谓耗时。
            var readReferences = reference is not null;
            // The reference goes first and the product second, matching the image 1 / image 2
            // wording of the guard texts; pain sends the product alone. Compression runs once, and
            // the same inputs serve every shot, round and retry.
            var prepared = await BusinessImages.PrepareReferencesAsync(readReferences ? [reference!.Data, product] : [product],
                config.UploadImageCapKb, config.UploadRequestCapKb, ct).ConfigureAwait(false);
            var inputs = prepared.Images.ToArray();
            // The outer Math.Min never takes effect, so the budget is the proxy timeout capped at
            // 400. For example, 900 gives 400 and 300 gives 300.
            var budget = Math.Min(600, Math.Min(config.ProxyTimeoutSeconds, 400));
            for (var index = 0; index < count; index++)
            {
                var stage = "准备";
                // Runs at most three rounds for the current shot, numbered 0 to 2. The exits are
                // an operational exception, the third round, cancellation, or a completed item.
                for (var shotAttempt = 0; ; shotAttempt++)
                {
                    // 每张完整成功后再开下一张；本张未成功保存时整轮重出，最多三轮。
                    var attemptBase = items.Count;
                    stage = "准备";
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        // Spacing applies to every round of shots after the first, reruns
                        // included. Cancellation during the delay becomes a failed item through
                        // the catch below.
                        if (index > 0) await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                        stage = "调研";
                        AppLog.Step("fakeimg:research");
                        string prompt;
                        // o2o needs no research: the product name and sampled colour are written
                        // straight into the prompt.
                        if (mode == "o2o")
                            prompt = template + $"\n\n【本产品身份】产品名称：{pname}；只用于确认画面里是同一只产品，⛔ 不许按这个名称改写瓶身、标签、包装上的原有文字与图形（包装依旧以第 2 张图为准）。\n\n【本次配色取样】前端已取本产品瓶身主色为：{productMaterial.Color}；最终以你在第 2 张图上看到的实际瓶色为准，按该瓶色做整图色彩搭配。" + DualInputGuard + ProductFusion;
                        else if (mode == "hitcopy")
                        {
                            // When the dedicated copy research yields nothing, the first ten pain
                            // points from the general research are used instead. ResearchAsync
                            // always returns at least one pain point because of its fallback
                            // lists.
                            var lines = await HitcopyResearchAsync(config, pname, api, record, ct).ConfigureAwait(false);
                            if (lines.Length == 0)
                                lines = (await ResearchAsync(pname, api, record, ct).ConfigureAwait(false)).Pains.Take(10).ToArray();
                            // Order of the prompt: cloud template, cloud anti-distortion template
                            // (empty if switched off), fixed framework, floor and fusion texts,
                            // then the product-specific context.
                            prompt = template + "\n" + Prompt(config, "replace_anti_distort") + "\n" + ImageEditFramework + "\n\n" + AntiDistortFloor + ProductFusion
                                + HitcopyContext(pname, productMaterial.Color, lines);
                        }
                        else
                        {
                            note($"独立调研第 {index + 1}/{count} 张场景与卖点，不复用其他张调研结果。");
                            // Each variant or pain shot runs its own research right before its
                            // image, so a later failure leaves the earlier shots already saved.
                            var research = await ResearchAsync(pname, api, record, ct).ConfigureAwait(false);
                            // variant fills the placeholders inside the cloud template and adds
                            // the fusion text; pain only appends a sentence of research facts.
                            prompt = mode == "variant" ? RenderVariant(template, pname, productMaterial.Color, ratio, research) + ProductFusion : template + PainContext(pname, research);
                        }
                        // Curly quotes are removed from the whole prompt, the appended fixed texts
                        // included, just as the template was checked.
                        prompt = Sanitize(prompt);
                        stage = "出图";
                        AppLog.Step("fakeimg:generate");
                        note($"第 {index + 1}/{count} 张：出图；原请求只提交一次。");
                        // 云端没返回图片时自动重出至 3 次（原版只做单次请求），每个空结果都是独立一次计费调用。
                        BusinessImageResult? generated = null;
                        // An empty response is retried until three calls have been made, each in
                        // its own billing scope. For example, if the second call returns images,
                        // the loop stops after two calls.
                        for (var attempt = 0; attempt < 3; attempt++)
                        {
                            ct.ThrowIfCancellationRequested();
                            using var billing = BillingScope.Begin("fakeimg");
                            // budget is passed in seconds. The wait timeout is max(budget + 120,
                            // 420) seconds, so a budget of 400 waits 520 s and a budget of 300
                            // waits 420 s.
                            generated = await api.GenerateImagesAsync(prompt, inputs, ratio, "replace", budget,
                                TimeSpan.FromSeconds(Math.Max(budget + 120, 420)), new InlineProgress(note), ct).ConfigureAwait(false);
                            if (generated.Images.Count > 0) break;
                            if (attempt < 2) note($"第 {index + 1} 张：云端未返回图片，自动重出 第 {attempt + 2}/{3} 次。");
                        }
                        // After three empty responses the shot fails with an unknown outcome. The
                        // catch below records it as failed, and the round is not rerun.
                        if (generated!.Images.Count == 0) throw new BusinessApiException($"云端 {3} 次均未返回图片。", "empty_image_response", BusinessRequestState.OutcomeUnknown);
                        if (generated.Images.Count > 1) record($"第 {index + 1} 张云端返回 {generated.Images.Count} 个结果；只交付第一张。");
                        stage = "交付";
                        // 不做同款视觉核对、不做规格 OCR：模型不可靠、且出图后核对容易拖死流程(/jobs 轮询堵塞整批)。交付第一张。
                        var delivered = await DeliverAsync(index, 1, mode, generated.Images[0], product, directory, note, ct).ConfigureAwait(false);
                        items.Add(delivered);
                    }
                    catch (Exception ex) when (Operational(ex))
                    {
                        items.Add(new NativeFakeImageItem(index, 0, "failed", null, null, Failure(index, stage, ex)));
                        break;
                    }
                    // The third round's item stays in items as the shot's final outcome, even when
                    // it is not completed.
                    if (shotAttempt >= 2 || ct.IsCancellationRequested) break;
                    // A completed item from this round ends the retries. Otherwise this round's
                    // items move to attempts, so a file they left is still reported, and the round
                    // is rerun.
                    if (items.Skip(attemptBase).Any(it => it.Status == "completed")) break;
                    note($"第 {index + 1} 张：云端已出图但没有成功保存，自动重出 第 {shotAttempt + 2}/{3} 次（多一次的计费按重出计）。");
                    attempts.AddRange(items.Skip(attemptBase));
                    items.RemoveRange(attemptBase, items.Count - attemptBase);
                }
                // Progress counts finished shots whatever their outcome. For example, with count
                // 4, finishing index 1 reports 0.5.
                report((index + 1d) / count);
                // After cancellation, every later index becomes a not_started item marked NotSent.
                // Items already recorded, with their files, stay in place.
                if (ct.IsCancellationRequested)
                {
                    for (var remaining = index + 1; remaining < count; remaining++)
                        items.Add(new NativeFakeImageItem(remaining, 0, "not_started", null, null,
                            new NativeFakeImageFailure(remaining, "准备", "cancelled", "未提交：已取消；已交付及候选文件保留。", BusinessRequestState.NotSent)));
                    break;
                }
            }
        }
        catch (Exception ex) when (Operational(ex))
        {
            // 预检/共享材料失败也用同一批 items 汇总，避免同次运行 failures 描述不一致。
            for (var index = 0; index < count; index++)
                if (!items.Any(i => i.Index == index))
                    items.Add(new NativeFakeImageItem(index, 0, "not_started", null, null, Failure(index, "预检", ex)));
        }
        finally
        {
            // The lock is released before the result is built, so the same mode can start again
            // while this run finishes its summary.
            if (entered) gate!.Release();
        }

        // Each index has exactly one final item, so sorting by index lines up the items, files and
        // failures with shot order.
        var ordered = items.OrderBy(i => i.Index).ToArray();
        // Files lists completed shots. Failures takes every failure on a final item. Candidates
        // are files left by non-completed items in attempts or the final list, with duplicates
        // removed case-insensitively. Cancellation is read from the token at this point.
        var result = new NativeFakeImageResult(
            ordered.Where(i => i.Status == "completed" && i.FilePath is not null).Select(i => i.FilePath!).ToArray(),
            ordered.Where(i => i.Failure is not null).Select(i => i.Failure!).ToArray(),
            attempts.Concat(ordered).Where(i => i.Status != "completed" && i.FilePath is not null).Select(i => i.FilePath!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ordered,
            attempts.ToArray(),
            notes.ToArray(),
            ModeName(mode), count, directory, ct.IsCancellationRequested);
        // The summary text built by the result is logged as the final line of the run.
        note(result.Text);
        return result;
    }

    /// <summary>
    /// Statuses move from download_pending to review_pending once a file exists, then to completed
    /// after the rename. The source URL or data stays on the item in every outcome, and the attempt
    /// argument is stored as given.
    /// </summary>
    private static async Task<NativeFakeImageItem> DeliverAsync(
        int index, int attempt, string mode, string source, string product, string directory,
        Action<string> log, CancellationToken ct)
    {
        var item = new NativeFakeImageItem(index, attempt, "download_pending", null, source, null);
        try
        {
            AppLog.Step("fakeimg:download");
            // One source is downloaded with a fixed 300 s timeout, so Items[0] is its only entry.
            var downloaded = (await BusinessImages.DownloadAsync([source], directory,
                TimeSpan.FromSeconds(300), ct).ConfigureAwait(false)).Items[0];
            var saved = downloaded.FilePath;
            // A download that reports no file returns download_failed without throwing, carrying
            // the downloader's error code when it has one.
            if (saved is null) return item with { Status = "download_failed", Failure = new NativeFakeImageFailure(index, "下载", downloaded.ErrorCode ?? "download_failed", "已返回出图，仅下载/验证/保存失败；来源保留在 Items，不重新出图。") };
            item = item with { FilePath = saved, Status = "review_pending" };
            var candidatePath = saved;
            ct.ThrowIfCancellationRequested();
            AppLog.Step("fakeimg:save");
            // The file name comes from the product file when it exists. An empty name or one with
            // invalid file-name characters is replaced by 仿图.
            var productName = File.Exists(product) ? Path.GetFileNameWithoutExtension(product) : null;
            if (string.IsNullOrWhiteSpace(productName) || productName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) productName = "仿图";
            var extension = Path.GetExtension(candidatePath);
            var baseName = $"{productName}_{index + 1}";
            var decoratedPath = Path.Combine(directory, baseName + extension);
            // Names never overwrite. For example, product 清洁剂.png, index 0 and a .png download
            // give 清洁剂_1.png, or 清洁剂_1_2.png and then 清洁剂_1_3.png if those names are taken.
            for (var ordinal = 2; File.Exists(decoratedPath); ordinal++)
                decoratedPath = Path.Combine(directory, $"{baseName}_{ordinal}{extension}");
            File.Move(candidatePath, decoratedPath); log($"第 {index + 1} 张已保存：{decoratedPath}");
            return item with { FilePath = decoratedPath, Status = "completed" };
        }
        catch (Exception ex) when (Operational(ex))
        {
            // If the download itself threw, no file exists and the status is download_failed.
            // Otherwise the file stays at its downloaded path, marked failed, and ExecuteCoreAsync
            // reports it as a candidate.
            return item with { Status = item.FilePath is null ? "download_failed" : "failed", Failure = Failure(index, "交付", ex) };
        }
    }

    /// <summary>
    /// 专用文案调研（旧版主动调研环节，BusinessImages 移植前漏掉了）：
    /// 优先走 label_hitcopy_copy 云端模板（文案体裁精华，%s 插值）；没配置再按旧版兜底用内置调研模板。
    /// </summary>
    private static async Task<string[]> HitcopyResearchAsync(
        BusinessConfiguration config, string pname, BusinessApi api, Action<string> note, CancellationToken ct)
    {
        // Prompt already maps switched-off values to empty, so both a missing template and a
        // disabled one take the built-in template.
        var copyTemplate = Prompt(config, "label_hitcopy_copy");
        if (copyTemplate.Length == 0)
        {
            copyTemplate = HitcopyCopyPrompt;
            note("撞击文案调研模板未配置/停用，按内置调研模板执行。");
        }
        // An empty result means the cloud template's % placeholders do not fit FormatCopy's rules,
        // so the built-in template is formatted instead.
        var copyPrompt = FormatCopy(copyTemplate, pname);
        if (copyPrompt.Length == 0)
        {
            note("label_hitcopy_copy 的 %s 插值格式不兼容，按旧逻辑使用原版调研模板。");
            copyPrompt = FormatCopy(HitcopyCopyPrompt, pname);
        }
        try
        {
            // A definite failure returns an empty array, which makes the caller use the general
            // research instead. An unknown outcome is not caught here, so it fails the shot.
            var chat = await api.ChatAsync([BusinessChatMessage.Text("system",
                        "你是抖音 / 货架电商资深爆款文案策划，擅长把产品功能翻译成让用户立刻共鸣、想点进去、想买的短句；严格遵守广告法，不使用极限词与医疗功效宣称。"),
                        BusinessChatMessage.Text("user", copyPrompt)], "text", "promptgen",
                    120, cancellationToken: ct).ConfigureAwait(false);
            // Lines lose list markers and numbers, keep 1..20 characters, then lose brackets and
            // quotes. For example, "- 3、「手洗太累」" becomes 手洗太累. At most ten lines survive.
            return chat.Content.Split('\n')
                .Select(s => Regex.Replace(s.Trim(), @"^\s*[-*•]?\s*\d+\s*[.、)．:：]?\s*", "").Trim())
                .Where(s => s.Length is > 0 and <= 20)
                .Select(s => s.Trim('「', '」', '【', '】', '"', '\'', ' ', '\u3000'))
                .Where(s => s.Length > 0).Take(10).ToArray();
        }
        catch (BusinessApiException ex) when (ex.RequestState != BusinessRequestState.OutcomeUnknown)
        { note($"专用文案调研明确失败 [{ex.Code}]，按旧逻辑转通用调研；不重放原请求。"); return []; }
    }

    /// <summary>
    /// Accepts only templates with exactly two %s and no other % sequence except %%. For example,
    /// "为%s写%s，100%%" fills both %s with the name and writes 100%, while a single %s or a stray %d
    /// returns "".
    /// </summary>
    private static string FormatCopy(string template, string pname)
    {
        var count = 0;
        var invalid = false;
        // A third %s fails the count test and falls through to Invalid, as does any unknown letter
        // after %.
        string conversion(Match m) => m.Groups[1].Value switch
        {
            "%" => "%",
            "s" when ++count <= 2 => pname,
            _ => Invalid(),
        };
        string Invalid() { invalid = true; return ""; }
        // "%(.)" needs a character after the percent sign, so a template ending in % is rejected
        // by the check below instead.
        var result = Regex.Replace(template, "%(.)", conversion);
        return !invalid && count == 2 && !template.EndsWith('%') ? result : "";
    }

    // 通用调研保留旧的多模态先试、失败回退文本的流程；结果未知时不再发请求，只在明确失败时改走文本请求。
    private static async Task<Research> ResearchAsync(
        string pname, BusinessApi api, Action<string> note, CancellationToken ct)
    {
        // If both requests fail definitively, text stays empty and every list below comes from the
        // category fallback.
        var text = "";
        var messages = new[] { BusinessChatMessage.Text("system", "你是「高级电商产品主图策略与视觉营销专家」，只输出事实性、合规的卖点，必须将产品功能转化为消费者可感知的购买利益，严禁夸大虚假功效、严禁虚构参数认证。"),
            BusinessChatMessage.Text("user", ResearchPrompt(pname)) };
        // The multimodal channel is tried first; an unknown outcome escapes both catches and fails
        // the shot without a text retry.
        try { text = (await api.ChatAsync(messages, "multimodal", "vision", 180, cancellationToken: ct).ConfigureAwait(false)).Content; }
        catch (BusinessApiException ex) when (ex.RequestState != BusinessRequestState.OutcomeUnknown)
        {
            note($"通用调研多模态请求明确失败 [{ex.Code}]，按旧流程改走文本调研；未知结果不走此回退。");
            try { text = (await api.ChatAsync(messages, "text", "promptgen", 180, cancellationToken: ct).ConfigureAwait(false)).Content; }
            catch (BusinessApiException retry) when (retry.RequestState != BusinessRequestState.OutcomeUnknown)
            { note($"通用调研文本请求明确失败 [{retry.Code}]，使用旧类目兜底，不声称已调研成功。"); }
        }

        // The category only picks fallback lists; extracted values are used whenever they exist.
        var category = Category(pname);
        var cores = Extract(text, "核心卖点", "卖点");
        var scenes = Extract(text, "适用场景");
        // Pain points merge the 用户核心痛点 (or 用户痛点) entry with the 痛点画面 entry. Ordinal Distinct drops
        // exact repeats and keeps first-seen order.
        var pains = Extract(text, "用户核心痛点", "用户痛点").Concat(Extract(text, "痛点画面")).Distinct(StringComparer.Ordinal).ToArray();
        if (cores.Length == 0 || scenes.Length == 0 || pains.Length == 0)
            note("通用调研存在缺项：使用旧类目兜底（仅为类目建议，非已验证产品功效），请核对产品适用性。");
        if (cores.Length == 0) cores = Fallback(category, 0);
        if (scenes.Length == 0) scenes = Fallback(category, 1);
        if (pains.Length == 0) pains = Fallback(category, 2);
        // For example, cores ["一喷即净省时省力厨房必备", "瓦解油膜", "不呛鼻"] give Core "一喷即净省时省力厨房必备" cut to 12
        // characters and Subs "瓦解油膜\n不呛鼻".
        return new Research(cores[0][..Math.Min(12, cores[0].Length)],
            string.Join("\n", cores.Skip(1).Take(3)), pains[0][..Math.Min(14, pains[0].Length)], scenes, pains, cores);
    }

    /// <summary>
    /// Finds the first line whose header matches any label, in the order given, and splits its
    /// value into short items. An empty result tells ResearchAsync to use the fallback.
    /// </summary>
    private static string[] Extract(string text, params string[] labels)
    {
        var lines = text.Split('\n');
        var value = "";
        // Headers of other entries in ResearchPrompt's format; a block read under a header-only
        // line stops when one of these appears.
        var stopLabels = new[] { "核心卖点", "卖点", "适用场景", "成分", "技术亮点", "资质认证", "推荐配色", "排版气质", "用户核心痛点", "痛点画面" };
        for (var index = 0; index < lines.Length; index++)
        {
            var trimmed = lines[index].Trim();
            var header = false;
            foreach (var label in labels)
            {
                // 只匹配本就带描述（输出模板示例）或冒号紧随标签的表头行；裸「核心卖点」等词出现在行中间一律不计。
                var headerRegex = @"^(\d+[)）]\s*)?" + Regex.Escape(label) + @"\s*(?:[（(][^）)]{0,24}[）)])?\s*";
                // For example, "1) 核心卖点（需求点）：快速去油,瓦解油膜" matches; group 1 is the numbering, so the
                // content is in group 2.
                var inline = Regex.Match(trimmed, headerRegex + @"[：:]\s*(.+)$");
                if (inline.Success) { value = inline.Groups[2].Value.Trim(); break; }
                // 标题后无内容时：值在后续非空行。
                if (Regex.IsMatch(trimmed, headerRegex + @"[：:]?\s*$")) { header = true; break; }
            }
            // The first matching line wins; later lines for the same label are ignored.
            if (value.Length > 0) break;
            if (header)
            {
                var block = new List<string>();
                // At most three following non-empty lines are gathered for a header that has no
                // inline value.
                for (var next = index + 1; next < lines.Length && block.Count < 3; next++)
                {
                    var candidate = lines[next].Trim();
                    if (candidate.Length == 0) continue;
                    // 遇到序号行或下一个标题行即停止。
                    if (Regex.IsMatch(candidate, @"^\d+[)）]")
                        || stopLabels.Any(label => Regex.IsMatch(candidate, @"^(\d+[)）]\s*)?" + Regex.Escape(label) + @"\s*(?:[（(][^）)]{0,24}[）)])?\s*[：:]?\s*$")))
                        break;
                    block.Add(candidate);
                }
                // Block lines are joined with a full-width comma so the split below separates them
                // like inline items.
                value = string.Join("，", block); break;
            }
        }
        // Placeholder answers such as 无 or / give an empty list. Otherwise the value is split on
        // Chinese and ASCII separators, and pieces longer than 16 characters are dropped.
        return value is "" or "无" or "无/" or "/" or "-" ? []
            : Regex.Split(value, @"[,，、;；\n/|｜]").Select(s => s.Trim()).Where(s => s.Length is > 0 and <= 16).ToArray();
    }

    /// <summary>
    /// Builds the hitcopy context: the product name, a scene rule, the sampled colour, then the
    /// copy lines.
    /// </summary>
    private static string HitcopyContext(string pname, string color, string[] lines)
    {
        var correct = $"\n\n【本次产品】产品名称：{pname}（若此名不明确，以第 2 张图瓶身标签上的产品名与用途为准）\n" +
            "【场景硬约束】新图的场景必须按本产品的真实使用场景设计（以瓶身标签所示用途为准），与爆款原图的场景内容完全无关；严禁把原图的场景、道具、产品品类、文案话题带进新图。\n" +
            $"【整体配色】请先识别第 2 张图（本产品）瓶子的主色调（前端已取样为：{color}，最终以你看到的实际瓶色为准）；以该瓶色为基准做整图色彩搭配：背景、道具、人物服饰的配色都必须与瓶子主色呼应协调（优先同色系 / 邻近色，可用瓶色的对比色作小面积提亮点缀），保证整张图色调统一、协调高级，不得出现与瓶色冲突的杂色。";
        // With no copy lines the model is asked to write its own pain copy.
        if (lines.Length == 0) return correct + "\n【本次痛点文案】未调研到，请自行围绕本产品名称/瓶身标签撰写一条简短的用户痛点文案（只讲痛点与解决结果，严禁出现与本产品无关的话题）。";
        // Only the first line is meant for the image; the others below only set the tone.
        correct += $"\n【本次痛点文案（必须原样上屏，只讲痛点与解决结果，严禁出现与本产品无关的话题）】{lines[0]}";
        // At most five alternates follow, joined with full-width semicolons.
        if (lines.Length > 1) correct += $"\n【备选文案（不要上屏，仅供你把握语气方向）】{string.Join("；", lines.Skip(1).Take(5))}";
        return correct;
    }

    /// <summary>
    /// Fills the {name} placeholders of the variant template with the research values, the fixed
    /// layout text, the colour and the size.
    /// </summary>
    private static string RenderVariant(string template, string pname, string color, string ratio, Research research)
    {
        var values = new Dictionary<string, string>
        {
            ["scene"] = research.Scenes.FirstOrDefault() ?? "与参考图风格协调的真实使用场景",
            ["layout"] = "产品放在画面右侧，标题与文案布局在左侧和上方，自然不拥挤",
            ["pname"] = pname,
            ["core"] = research.Cores.FirstOrDefault() ?? research.Core,
            ["subs"] = research.Subs,
            ["color"] = color,
            ["ratio"] = ratio,
        };
        // Replacement is ordinal and exact, so placeholders not in this map stay in the template
        // as written.
        foreach (var pair in values) template = template.Replace($"{{{pair.Key}}}", pair.Value, StringComparison.Ordinal);
        return template;
    }

    private static string PainContext(string pname, Research research)
    {
        // The leading full stop ends the template's last sentence before the facts begin. Each
        // later section is added only when it has content.
        var correct = $"。产品信息：产品名称{pname}；";
        if (research.Pains.Length > 0) correct += $"本次重点用户痛点：{research.Pains[0]}；";
        if (research.Scenes.Length > 0) correct += $"本次适用场景：{research.Scenes[0]}；";
        var core = research.Cores.FirstOrDefault() ?? research.Core;
        if (core.Length > 0) correct += $"核心卖点：{core}；";
        if (research.Subs.Length > 0) correct += $"副卖点：{research.Subs.Replace("\n", "、", StringComparison.Ordinal)}；";
        return correct + "请基于以上真实产品信息，将对应场景与文案合理插入画面，产品图自然融入场景。";
    }

    /// <summary>
    /// Validates and decodes one image before any upload. File errors surface as IOException, which
    /// ExecuteCoreAsync treats as a precheck failure.
    /// </summary>
    private static Material ReadMaterial(string path, bool color, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var length = file.Length;
        // Rejects empty files and anything over 64 MiB before reading, which also keeps the
        // checked int cast below in range.
        if (length <= 0 || length > 64L * 1024 * 1024)
            throw BusinessApi.NotSent("输入图为空或超过 64MB，尚未发送。", "image_input_limit");
        var sourceBytes = new byte[checked((int)length)];
        file.ReadExactly(sourceBytes);
        using var memory = new MemoryStream(sourceBytes, writable: false);
        // OnLoad decodes while the in-memory stream is still open; only the first frame is
        // measured.
        var decoder = BitmapDecoder.Create(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        var width = frame.PixelWidth; var height = frame.PixelHeight;
        // Each side must be 1..32768 and the area at most 40,000,000 pixels. For example,
        // 8000×6000 = 48,000,000 is rejected.
        if (width is < 1 or > 32768 || height is < 1 or > 32768 || (long)width * height > 40_000_000)
            throw BusinessApi.NotSent("输入图像素超出原生解码预算，尚未发送。", "image_pixel_limit");
        ct.ThrowIfCancellationRequested();
        var productColor = color ? ProductColor(frame, ct) : "产品本色";
        return new Material(path, width, height, productColor);
    }

    private static string ProductColor(BitmapSource bitmap, CancellationToken ct)
    {
        // Scales so the longer side is at most 120 pixels. For example, 2400×1600 uses 0.05 and
        // samples 120×80; smaller images are not scaled up.
        var small = Math.Min(1d, 120d / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
        // Converting to Bgra32 fixes the byte order to blue, green, red, alpha for the loop below.
        var source = new FormatConvertedBitmap(small < 1 ? new TransformedBitmap(bitmap, new ScaleTransform(small, small)) : bitmap, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        long blue = 0, green = 0, red = 0, weight = 0;
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            var blueSample = pixels[offset]; var greenSample = pixels[offset + 1]; var redSample = pixels[offset + 2]; var alpha = pixels[offset + 3];
            // Mostly transparent pixels and near-white pixels (every channel above 244) are
            // skipped, so the background does not pull the average.
            if (alpha < 128 || (redSample > 244 && greenSample > 244 && blueSample > 244)) continue;
            // Each kept channel value is weighted by its alpha, and weight sums those alphas.
            red += redSample * alpha; green += greenSample * alpha; blue += blueSample * alpha; weight += alpha;
        }
        ct.ThrowIfCancellationRequested();
        // Integer division truncates. For example, two opaque pixels (200,100,50) and (100,50,25)
        // give (150,75,37), that is #964B25.
        return weight == 0 ? "产品本色" : $"#{red / weight:X2}{green / weight:X2}{blue / weight:X2}";
    }

    private static string OriginalRatio(Material reference)
    {
        var ratio = (double)reference.Width / reference.Height;
        // For example, an 800×1000 reference has ratio 0.8; the 1024×1536 bucket at 0.667 is 0.133
        // away and 1024×1024 is 0.2 away, so 1024x1536 is chosen.
        var closest = RatioBuckets.OrderBy(b => Math.Abs((double)b.Width / b.Height - ratio)).First();
        return $"{closest.Width}x{closest.Height}";
    }

    /// <summary>
    /// Any other value, including an empty field or 1:1, gives 1024x1024.
    /// </summary>
    private static string SelectedSize(string size) => size switch { "16:9" => "1280x720", "9:16" => "720x1280", "3:4" => "768x1024", _ => "1024x1024" };

    /// <summary>
    /// The value is trimmed first, and an empty mode selects o2o.
    /// </summary>
    private static string ParseMode(string mode) => mode.Trim() switch
    {
        "hitcopy" or "hitcopy（爆款复刻）" or "爆款模仿" or "爆款复刻" or "爆款图模仿" => "hitcopy",
        "variant" or "variant（裂变变体）" or "差异化裂变" or "裂变" or "裂变变体" => "variant",
        "pain" or "pain（痛点放大）" or "痛点" or "痛点放大" or "痛点放大高点击" => "pain",
        "o2o" or "o2o（一比一模仿）" or "一比一模仿" or "一比一模仿爆款图" or "" => "o2o",
        _ => throw BusinessApi.NotSent("模式应为 hitcopy、variant、pain、o2o 或对应中文名称。", "invalid_mode"),
    };
    /// <summary>
    /// An unknown raw mode is returned unchanged, so a failed ParseMode still names the input in
    /// the result.
    /// </summary>
    private static string ModeName(string mode) => mode switch { "hitcopy" => "爆款图模仿", "variant" => "差异化裂变", "pain" => "痛点放大高点击", "o2o" => "一比一模仿爆款图", _ => mode };

    /// <summary>
    /// A missing key or a null value both give an empty string, and values are trimmed.
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> fields, string key) => fields.TryGetValue(key, out var v) ? v?.Trim() ?? "" : "";
    /// <summary>
    /// Removes surrounding whitespace and double quotes, as left by pasted quoted paths.
    /// </summary>
    private static string CleanPath(string value) => value.Trim().Trim('"');
    /// <summary>
    /// One path per line; blank or quote-only lines are dropped.
    /// </summary>
    private static string[] Paths(string value) =>
        value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(CleanPath).Where(s => s.Length > 0).ToArray();
    private static string Prompt(BusinessConfiguration config, string key)
    {
        var value = config.Prompt(key, "").Trim();
        // A value from the off list becomes empty, so a disabled template behaves like a missing
        // one.
        return OffWords.Contains(value, StringComparer.OrdinalIgnoreCase) ? "" : value;
    }

    /// <summary>
    /// Removes Chinese curly single and double quotes only; straight quotes are kept.
    /// </summary>
    private static string Sanitize(string value) =>
        value.Replace("“", "", StringComparison.Ordinal).Replace("”", "", StringComparison.Ordinal)
            .Replace("‘", "", StringComparison.Ordinal).Replace("’", "", StringComparison.Ordinal);
    /// <summary>
    /// These exceptions become items or failures; any other exception type propagates out of
    /// ExecuteAsync.
    /// </summary>
    private static bool Operational(Exception ex) =>
        ex is BusinessApiException or OperationCanceledException or IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or NotSupportedException
            or System.Runtime.InteropServices.COMException or OverflowException;
    /// <summary>
    /// The arms are tried in order. For the fallback arm, a failure in the 预检 or 准备 stage is marked
    /// NotSent, while a later stage leaves the request state null.
    /// </summary>
    private static NativeFakeImageFailure Failure(int index, string stage, Exception ex) => ex switch
    {
        BusinessApiException business => new(index, stage, business.Code, business.Message + " 本层不自动重提。", business.RequestState, business.TaskId),
        BusinessApiCancellationException unknown => new(index, stage, "outcome_unknown", "已取消等待，任务可能仍在执行；不重提原请求。", unknown.RequestState, unknown.TaskId),
        OperationCanceledException => new(index, stage, "cancelled", "已停止；已返回来源与候选保留，不重新出图。", BusinessRequestState.NotSent),
        _ => new(index, stage, "local_processing_failed",
            "本地素材读取、解码、压缩或保存失败；请检查素材和输出目录，不重新出图。", stage is "预检" or "准备" ? BusinessRequestState.NotSent : null)
    };

    /// <summary>
    /// Substring tests run in order and the first hit wins. For example, 汽车玻璃油膜去除剂 contains 油, so
    /// it is kitchen, not car.
    /// </summary>
    private static string Category(string pname)
    {
        if (new[] { "油", "污", "厨房", "油烟机", "灶台", "重油", "除油" }.Any(pname.Contains)) return "kitchen";
        if (new[] { "衣", "洗", "香云纱", "棉麻", "校服", "白衣", "布艺", "泡泡", "柔顺", "留香" }.Any(pname.Contains)) return "laundry";
        if (new[] { "马桶", "洁厕", "厕所", "卫浴", "卫生间", "便池", "尿垢" }.Any(pname.Contains)) return "toilet";
        if (new[] { "地板", "瓷砖", "石材", "户外", "庭院", "花岗岩", "大理石", "水泥", "除锈", "青苔" }.Any(pname.Contains)) return "floor";
        if (new[] { "车", "汽美", "除胶", "车漆", "车居" }.Any(pname.Contains)) return "car";
        return "general";
    }

    /// <summary>
    /// Section 0 gives selling points, 1 gives scenes, and any other number gives pain points; an
    /// unknown category uses the general lists.
    /// </summary>
    private static string[] Fallback(string category, int section) => (category, section) switch
    {
        ("kitchen", 0) => ["快速去油", "瓦解油膜", "一喷即净", "厨房适用", "强力去污", "去重油", "不呛鼻"],
        ("kitchen", 1) => ["灶台油污", "抽油烟机", "厨房墙面", "餐桌台面", "家电外壳", "炒锅边缘"],
        ("kitchen", _) => ["灶台油渍反复擦", "抽油烟机黏手难清", "饭后清洁不想久拖", "墙面油点到处都是"],
        ("laundry", 0) => ["深层洁净", "温和护衣", "去渍留香", "易漂洗", "白衣亮白", "棉麻适用", "低泡配方"],
        ("laundry", 1) => ["宿舍水盆", "阳台晾晒", "洗衣房", "运动汗渍", "宝宝脏衣", "白T领口"],
        ("laundry", _) => ["手洗太累不想搓", "校服发黄洗不掉", "油渍搓半天", "白衣服越洗越灰"],
        ("toilet", 0) => ["除垢去黄", "清新留香", "去污除渍", "卫生间适用", "一喷即净", "釉面光亮"],
        ("toilet", 1) => ["马桶内壁", "洗手台", "浴室瓷砖", "浴缸边缘", "水龙头水垢", "地漏周围"],
        ("toilet", _) => ["马桶黄渍刷不掉", "卫生间异味重", "水垢越积越厚", "边角缝隙难清理"],
        ("floor", 0) => ["强力去污", "不伤地面", "石材适用", "除垢亮洁", "大容量", "快速干燥"],
        ("floor", 1) => ["庭院石板", "客厅瓷砖", "大理石地面", "水泥地面", "厨房地砖", "户外花岗岩"],
        ("floor", _) => ["石板青苔滑", "地面污渍擦不净", "大理石发白", "水泥地难清洗"],
        ("car", 0) => ["快速除胶", "不伤车漆", "汽美专用", "高效清洁", "不留残胶"],
        ("car", 1) => ["车漆表面", "车窗胶痕", "车门边缘", "车内饰板", "轮毂污渍"],
        ("car", _) => ["胶痕抠不掉", "车漆怕被腐蚀", "细节死角难清", "清洁费时费力"],
        (_, 0) => ["高效清洁", "温和配方", "适用范围广", "居家常备", "专业配方", "快速去污"],
        (_, 1) => ["客厅地面", "厨房台面", "家具表面", "日常污渍", "居家清洁"],
        _ => ["污渍擦不干净", "清洁费时费力", "死角够不着", "反复清洁留印"]
    };

    private static string ResearchPrompt(string pname)
    {
        // The local clock sets the month and season text. For example, month 7 gives 夏季, and
        // December to February give 冬季.
        var now = DateTime.Now;
        var season = now.Month is >= 3 and <= 5 ? "春季" : now.Month is >= 6 and <= 8 ? "夏季" : now.Month is >= 9 and <= 11 ? "秋季" : "冬季";
        var context = season switch
        {
            "春季" => "回南天/梅雨季潮湿发霉→除霉除味防潮；换季衣物除菌除味；春节后全屋大扫除；花粉尘螨除螨",
            "夏季" => "高温厨房重油污油烟机积油→强力去油；卫生间异味地漏反味→除臭；空调风扇积灰清洗；冰箱生鲜异味除味",
            "秋季" => "开学季校服书包运动鞋清洁；换季衣物收纳前除螨除菌；窗帘地毯沙发换洗；秋冬衣物去渍预处理",
            _ => "年终大扫除春节备货；羽绒服厚冬装清洗；取暖设备清洁；门窗紧闭室内除味除菌"
        };
        var category = Category(pname);
        // floor and car have fallback lists but no example set here, so they use the general
        // examples.
        if (category is "floor" or "car") category = "general";
        // Indices: 0 selling points, 1 scenes, 2 pain points, 3 pain images, 4 main-image copy, 5
        // detail-page copy.
        string[] examples = category switch
        {
            "kitchen" => ["快速去油,瓦解油膜,一喷即净,厨房适用,强力去污,去重油,不呛鼻", "灶台油污,抽油烟机,厨房墙面,餐桌台面,家电外壳",
                "灶台油渍反复擦,抽油烟机黏手难清,饭后清洁不想久拖,墙面油点到处都是", "灶台蒙着厚油膜,油烟机表面发黏,抹布擦完仍有印,墙面溅满小油点",
                "一喷即净省擦洗,灶台油垢轻松除,饭后清洁不费劲,厨房亮洁不沾油", "油垢一擦就干净,厨房清爽无油味,温和不伤手,家务轻松点,居家清洁好搭子"],
            "laundry" => ["深层洁净,温和护衣,去渍留香,易漂洗,白衣亮白,棉麻适用", "宿舍水盆,阳台晾晒,洗衣房,运动汗渍,宝宝脏衣",
                "手洗太累不想搓,校服发黄洗不掉,油渍搓半天,白衣服越洗越灰", "堆成山的脏衣服,搓到手发红,晾不干的霉味,白衣服越洗越灰",
                "一泡就净不费手,发黄校服洗回来,油点搓两下没,白衣越洗越亮白", "脏衣一泡就干净,白衣亮白不发黄,温和护衣不伤手,换季清洁省心,洗衣省时好帮手"],
            "toilet" => ["除垢去黄,清新留香,去污除渍,卫生间适用,一喷即净,釉面光亮", "马桶内壁,洗手台,浴室瓷砖,浴缸边缘,水龙头水垢",
                "马桶黄渍刷不掉,卫生间异味重,水垢越积越厚,边角缝隙难清理", "马桶圈发黄,瓷砖缝发黑,水龙头水渍斑斑,地漏周围脏污",
                "黄渍一擦就干净,异味散去空气新,水垢不再越积厚,边角缝隙好清理", "黄渍一擦就掉,卫生间清爽无异味,釉面洁净光亮,用着更安心,居家清洁常备"],
            _ => ["高效清洁,温和配方,适用范围广,居家常备,专业配方,快速去污", "客厅地面,厨房台面,家具表面,日常污渍,居家清洁",
                "污渍擦不干净,清洁费时费力,死角够不着,反复清洁留印", "台面污渍斑斑,墙角积灰,水龙头水渍,地面脚印明显",
                "污渍一擦就不见,清洁省时又省力,死角轻松够得着,反复擦也不留印", "污渍一擦就不见,清洁省时又省力,温和不伤手,家务轻松点,居家清洁好帮手"]
        };
        // Asks for "label：content" lines numbered like "1)" and lists 核心卖点, 适用场景, 用户核心痛点 and 痛点画面,
        // which are the headers Extract searches for.
        return "你是「高级电商产品主图策略与视觉营销专家」，只输出真实、合规的卖点，严禁夸大虚假功效。" +
            $"方法论：市场调研 → 卖点提炼(将产品功能转化为消费者可感知的购买利益) → 视觉表达 → 主图优化。当前为 {now.Year} 年 {now.Month} 月（{season}），当月清洁品类营销角度：{context}。" +
            "中国地域辽阔，南北需求差异显著，调研须覆盖：南方（华南/华东/长江沿线）多回南天/梅雨季潮湿霉味、瓷砖发霉、蟑螂蚊虫、衣物难干；北方（华北/西北/东北）多干燥扬尘、暖气水垢、地暖地板、硬水垢、风沙；川渝/湖南等重油烟→重油污；沿海多海鲜腥味/衣物霉味。须给出不同地域用户的真实需求差异。。\n" +
            $"针对品类「{pname}」（品牌「（待定）」），请严格按以下条目输出（中文）：\n1) 每条格式为「条目名：内容」（冒号后紧跟内容，不要换行）；\n2) 同一条目内的多条内容用逗号分隔，每条≤12字；\n3) 不要编造未验证的功效、成分、认证；\n4) 禁止出现「最/第一/彻底/完全/无残留/永不/杀菌/治愈」等违禁词，符合广告法。\n" +
            $"1) 核心卖点（需求点）：{examples[0]}\n2) 适用场景：{examples[1]}\n" +
            "3) 成分/技术亮点：（逗号分隔单行，写实际技术或配方特点，如无可写“清洁配方”）\n4) 资质认证：（如适用，逗号分隔单行；无则写“无”）\n5) 推荐主图文案（用户利益表达）：若干条，每条≤8字，逗号分隔；只写用户可感知的利益/痛点，严禁出现人群、地域、容量、品牌名；例：" + examples[4] + "\n" +
            $"6) 地域需求差异：（结合上面南北差异，写出 2-4 条不同地域最突出的需求点，每条≤14字，逗号分隔）\n7) 用户核心痛点：{examples[2]}\n8) 痛点画面：{examples[3]}\n" +
            "9) 目标人群：（逗号分隔，写出最可能因该痛点购买的具体人群，如 上班族/宝妈/租房党/餐饮店主）\n10) 当月痛点（当月需求点）：（结合上面月份与季节角度，写出当月最突出的 2-4 条用户痛点/需求，每条≤14字，逗号分隔）\n11) 推荐详情页文案（用户利益表达·按转化路径：痛点钩子→产品优势→信任背书→购买理由）：按此顺序给出 5-6 条，每条≤8字，逗号分隔；只写用户可感知的利益/痛点，严禁出现人群、地域、容量、品牌名；例：" + examples[5];
    }

    /// <summary>
    /// Adapts the image call's string progress into log lines through note, which swallows logging
    /// errors.
    /// </summary>
    private sealed class InlineProgress(Action<string> report) : IProgress<string> { public void Report(string value) => report(value); }
}
