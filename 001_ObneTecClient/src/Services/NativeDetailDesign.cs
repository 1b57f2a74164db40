using System.IO;

namespace ObneTec.Client.Services;

/// <summary>
/// 详情页设计：每张参考详情页一次出图——由出图模型读出参考页的文案与元素，按本单产品、品牌、容量与包装配色
/// 重画同样版式的一张，云端直出，本地不做像素加工（每张只计一次出图）。主模板来自云端 detail_design，空白即拦截。
/// 随机发货时第三张图是包装B。
/// </summary>
public sealed class NativeDetailDesign
{
    /// <summary>
    /// NativeTaskExecutor's call form: <paramref name="downloadTimeoutSeconds"/> bounds each
    /// download, the backfill slot is not used by this kind, and progress is reported in 0..100.
    /// </summary>
    public async Task<NativeDetailDesignResult> DesignAsync(IReadOnlyDictionary<string, string> fields, string outDir, BusinessApi api,
        int downloadTimeoutSeconds, Action<string>? log, Action<double>? progress, CancellationToken ct,
        Action<string, string>? backfill = null, Action<string>? onFile = null)
    {
        void Log(string text) { try { log?.Invoke(text); } catch { } }
        var name = NativePictureDesign.Field(fields, "产品名称");
        var product = NativePictureDesign.Clean(NativePictureDesign.Field(fields, "新产品图路径"));
        var references = NativePictureDesign.Paths(NativePictureDesign.Field(fields, "详情页参考图"));
        if (name.Length == 0) throw BusinessApi.NotSent("请填写产品名称；尚未提交云端请求。", "missing_product_name");
        if (product.Length == 0 || !File.Exists(product)) throw BusinessApi.NotSent("请先选择新产品图；尚未提交云端请求。", "missing_product");
        if (references.Length == 0) throw BusinessApi.NotSent("请先上传详情页参考图：没有参考图就没有版式和文案可依；尚未提交云端请求。", "missing_reference");
        if (references.FirstOrDefault(path => !File.Exists(path)) is { } missing)
            throw BusinessApi.NotSent("参考图不存在：" + missing + "；尚未提交云端请求。", "reference_not_found");
        var random = NativePictureDesign.Field(fields, "随机发货") is "开" or "是" or "true" or "1";
        var productB = NativePictureDesign.Clean(NativePictureDesign.Field(fields, "产品图B路径"));
        if (random && (productB.Length == 0 || !File.Exists(productB)))
            throw BusinessApi.NotSent("随机发货需要产品图B；尚未提交云端请求。", "missing_product_b");
        Directory.CreateDirectory(outDir);
        var config = await api.GetClientConfigAsync(false, ct).ConfigureAwait(false);
        var template = config.Prompt("detail_design").Trim();
        if (template.Length == 0) throw BusinessApi.NotSent("详情页设计模板未配置或已停用，功能暂不可用。", "missing_prompt");

        var brand = NativePictureDesign.Field(fields, "品牌名");
        var capacity = NativePictureDesign.Field(fields, "容量");
        var facts = $"\n\n【本单产品】产品名称：{name}。" +
            (brand.Length > 0 ? $"品牌：参考页上的旧品牌一律换成「{brand}」。" : "品牌：参考页上的旧品牌名与 logo 一律去掉，不写任何品牌。") +
            (capacity.Length > 0 ? $"容量：统一写作「容量 {capacity}」。" : "容量：按产品包装上印的净含量，统一用「容量」表述，读不到就不写。") +
            "整页配色取本单产品包装的主色，不沿用参考页的配色。" +
            "\n第一张：参考详情页——逐条读出它的文案（标题、卖点、参数、步骤、角标）与画面元素，按本单产品改写后照同样版式与卖点角度重画。" +
            "第二张：产品图（唯一的产品事实来源）。" +
            (random ? "第三张：产品图B；页面按「两种包装随机发货」展示，左为第二张、右为第三张，不得互换。" : "");
        string[] images = random ? [product, productB] : [product];
        Log($"开始详情页设计：参考 {references.Length} 张，保存到 {outDir}");
        var review = new List<string>();
        var outcomes = await NativePictureDesign.RunBatchAsync(references.Length, NativePictureDesign.Concurrency(fields), async index =>
        {
            using var billing = BillingScope.Begin("detail_design");
            var generated = await api.GenerateImagesAsync(template + facts, [references[index], .. images], "1024x1536", "replace", config.ProxyTimeoutSeconds, null, null, ct).ConfigureAwait(false);
            return await NativePictureDesign.SaveAsync(generated.Images.Take(1).ToArray(), outDir, $"详情页_{index + 1:00}",
                downloadTimeoutSeconds, review, onFile, ct).ConfigureAwait(false);
        }, Log, value => progress?.Invoke(value), ct).ConfigureAwait(false);
        var result = new NativeDetailDesignResult(
            outcomes.SelectMany(o => o.Files).ToArray(),
            outcomes.Select(o => new NativeDetailDesignItem(o.Index, references[o.Index],
                o.Files.Count > 0 ? "completed" : o.Skipped ? "not_started" : "failed", o.Files.FirstOrDefault() ?? "", o.Message, o.State, o.TaskId)).ToArray(),
            ct.IsCancellationRequested, outDir);
        Log(result.Text);
        return result;
    }
}
