using System.IO;
using System.Text.RegularExpressions;
using ObneTec.Client.Tools;

namespace ObneTec.Client.Services;

/// <summary>
/// 产品主图设计，三条路：填了端到端提示词文件 → <see cref="NativeMainImageEndToEnd"/> 一次成图；
/// 模板库自动出图开 → 调研卖点后每张随机套一个主图模板（模板样图作第一张图）一次成图；
/// 关或没有可用模板 → 原两段式：先调研卖点与包装主色，再按角度、文案与色盘逐张出图。
/// 主模板来自云端 main_image，空白即拦截。
/// </summary>
public sealed class NativeMainImageDesign
{
    /// <summary>
    /// NativeTaskExecutor's call form; progress goes out raw in 0..100, as the end-to-end route
    /// reports it, and the backfill slot is not used by this kind.
    /// </summary>
    public async Task<NativeMainImageDesignResult> DesignAsync(IReadOnlyDictionary<string, string> fields, BusinessApi api, string outDir,
        Action<string>? log, Action<double>? progress, CancellationToken ct, Action<string, string>? backfill = null, Action<string>? onFile = null)
    {
        void Log(string text) { try { log?.Invoke(text); } catch { } }
        void Report(double value) { try { progress?.Invoke(value); } catch { } }
        if (NativeMainImageEndToEnd.IsRequested(fields))
            return await NativeMainImageEndToEnd.ExecuteAsync(fields, api, outDir, Log, Report, ct, onFile).ConfigureAwait(false);

        var product = NativePictureDesign.Clean(NativePictureDesign.Field(fields, "产品图路径"));
        var name = NativePictureDesign.Field(fields, "产品名称");
        if (product.Length == 0 || !File.Exists(product)) throw BusinessApi.NotSent("产品图文件不存在：" + product + "；尚未提交云端请求。", "product_image_not_found");
        if (name.Length == 0) throw BusinessApi.NotSent("请填写产品名称；尚未提交云端请求。", "missing_product_name");
        var count = int.TryParse(NativePictureDesign.Field(fields, "生成数量"), out var requested) ? Math.Clamp(requested, 1, 10) : 5;
        var ratio = NativePictureDesign.Field(fields, "画面比例");
        var size = ratio.Contains("3:4") ? "768x1024" : ratio.Contains("9:16") ? "720x1280" : ratio.Contains("16:9") ? "1280x720" : "1024x1024";
        Directory.CreateDirectory(outDir);
        var config = await api.GetClientConfigAsync(false, ct).ConfigureAwait(false);
        var template = config.Prompt("main_image").Trim();
        if (template.Length == 0) throw BusinessApi.NotSent("主图设计模板未配置或已停用，功能暂不可用。", "missing_prompt");

        IReadOnlyList<NativeTemplateReference> samples = [];
        if (NativePictureDesign.Field(fields, "模板库自动出图") != "关")
        {
            // The template samples are square, so other ratios take the two-stage route.
            if (size != "1024x1024") Log("模板库仅支持 1:1 方屏，本次不套模板。");
            else
            {
                await NativeTemplateRemote.EnsureLocalAsync(Log, ct).ConfigureAwait(false);
                var snapshot = await new NativeTemplateLibrary(NativeTemplateLibrary.OptionsFromFields(fields)).LoadAsync(ct).ConfigureAwait(false);
                foreach (var message in snapshot.ErrorMessages) Log("模板库：" + message);
                samples = snapshot.MainTemplates;
                Log(samples.Count > 0 ? $"模板库：主图模板 {samples.Count} 个（{snapshot.Source}），每张随机套一个。" : "模板库没有可用主图模板，改走原两段式。");
            }
        }

        Report(0);
        var direction = NativePictureDesign.Field(fields, "想要的方向");
        var ask = MainImageSellingResearch.Brief + "\n\n" + MainImageSellingResearch.AnglePlan(count) +
            $"\n产品：{name}（见图）。{(direction.Length > 0 ? "用户想要的方向：" + direction + "（棚拍、纯色背景不算场景）。" : "")}\n" +
            "按下面格式输出，不要别的文字：第一行写「主色：」加产品包装主色（英文色名或 #RRGGBB）；" +
            $"之后 {count} 行，每行一张：序号｜主标｜副标｜场景（一句话）。";
        var research = await api.ChatAsync([await BusinessChatMessage.VisionAsync(ask, [product], ct).ConfigureAwait(false)],
            "multimodal", cancellationToken: ct).ConfigureAwait(false);
        var analysis = research.Content.Trim();
        var copies = analysis.Split('\n').Select(line => line.Split('|', '｜')).Where(parts => parts.Length >= 4)
            .Select(parts => $"主标：{parts[1].Trim()}；副标：{parts[2].Trim()}；场景：{parts[3].Trim()}").ToArray();
        var palette = "";
        if (Regex.Match(analysis, @"主色\s*[:：]\s*(\S+)") is { Success: true } color)
        {
            var (r, g, b) = MainImageColor.Parse(color.Groups[1].Value);
            var basis = MainImageColor.Hex(r, g, b);
            var plate = MainImageColor.Plate(basis);
            palette = $"\n【色盘（按包装主色 {basis} 计算）】主标底板 {plate}、主标字 {MainImageColor.OnColor(plate)}；点缀 {MainImageColor.Accent(basis)}；事实标签胶囊 {MainImageColor.Pill(basis)}、白字。";
        }
        Report(10);

        var review = new List<string>();
        var outcomes = await NativePictureDesign.RunBatchAsync(count, 1, async index =>
        {
            var sample = samples.Count > 0 ? samples[Random.Shared.Next(samples.Count)] : null;
            var prompt = template + $"\n\n【本产品】{name}；产品只取自{(sample == null ? "参考图" : "第二张图")}，包装、标签、瓶型原样保留。" +
                $"\n【本张角度】{MainImageSellingResearch.Angle(index + 1)}\n【本张文案】{(index < copies.Length ? copies[index] : "按本张角度自拟主标与副标")}" + palette +
                (sample == null ? "" : $"\n\n【套用模板「{sample.Name}」】第一张图是模板样图：只取版式、构图、文字层级与装饰，不取它的产品与文案。{sample.Text}");
            Log($"第 {index + 1}/{count} 张：{(sample == null ? "两段式出图" : "套模板「" + sample.Name + "」")}。");
            var generated = await api.GenerateImagesAsync(prompt, sample == null ? [product] : [sample.SamplePath, product], size, "default_image",
                config.ProxyTimeoutSeconds, null, null, ct).ConfigureAwait(false);
            return await NativePictureDesign.SaveAsync(generated.Images.Take(1).ToArray(), outDir, $"主图_{index + 1:00}", 300, review, onFile, ct).ConfigureAwait(false);
        }, Log, value => Report(10 + value * 0.9), ct).ConfigureAwait(false);

        var files = outcomes.SelectMany(o => o.Files).ToArray();
        var unknown = outcomes.Where(o => o.State == BusinessRequestState.OutcomeUnknown).ToArray();
        var failures = outcomes.Where(o => o.Files.Count == 0 && o.State != BusinessRequestState.OutcomeUnknown).Select(o => $"第 {o.Index + 1} 张：{o.Message}").ToArray();
        var text = $"产品主图设计（{(samples.Count > 0 ? "模板库自动出图" : "两段式")}）：交付 {files.Length}/{count} 张" +
            $"{(failures.Length + unknown.Length == 0 ? "" : $"，未出图 {failures.Length} 张、结果未知 {unknown.Length} 张")}。保存位置：{outDir}";
        Log(text);
        return new NativeMainImageDesignResult(files, analysis, ct.IsCancellationRequested, outDir, text, failures)
        {
            UnknownMessages = unknown.Select(o => $"第 {o.Index + 1} 张：{o.Message}").ToArray(),
            TaskId = unknown.FirstOrDefault()?.TaskId!
        };
    }
}
