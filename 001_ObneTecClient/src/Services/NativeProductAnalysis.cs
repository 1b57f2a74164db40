/*
 * Builds a Chinese-language prompt asking for a three-part e-commerce analysis of a product, sends
 * it with a fixed system message through BusinessApi.ChatAsync, and returns the reply text. The
 * dictionary overload maps a page's fields onto the same parameters, fills gaps from the first
 * entry of each option list, and yields the whole report as a single item. The seasonal angles in
 * the prompt depend on the calendar month of the given time.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ObneTec.Client.Services;

/// <summary>产品分析助手。</summary>
public sealed class NativeProductAnalysis
{
    /// <summary>
    /// When a page leaves that field empty, the first entry of each list serves as its default.
    /// </summary>
    public static readonly IReadOnlyList<string> Categories = Array.AsReadOnly(["家清/清洁", "美妆护肤", "食品饮料", "服饰鞋包", "3C数码", "母婴", "家居日用", "其他"]);
    public static readonly IReadOnlyList<string> Channels = Array.AsReadOnly(["抖音", "淘宝/天猫", "小红书", "视频号", "拼多多"]);
    public static readonly IReadOnlyList<string> Depths = Array.AsReadOnly(["标准", "深度"]);

    public async Task<string> AnalyzeAsync(string product, string category, string channel, string depth, BusinessApi api, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(api);
        // Category and channel are not checked against their lists and go into the prompt as
        // given.
        if (string.IsNullOrWhiteSpace(product)) { throw new ArgumentException("请先填写完整产品名。"); }
        if (!Depths.Contains(depth)) { throw new ArgumentException("分析深度必须为标准或深度。"); }
        cancellationToken.ThrowIfCancellationRequested();
        var messages = new[]
        {
            BusinessChatMessage.Text("system", "你是一位资深的电商产品分析专家，擅长抖音/淘宝/小红书等平台的选品与内容策划，输出结构化、可落地的产品分析报告。"),
            BusinessChatMessage.Text("user", BuildPrompt(product.Trim(), category, channel, depth, DateTime.Now))
        };
        // Progress reports from the call go to the caller's progress, and only the reply's Content
        // is returned.
        var result = await api.ChatAsync(messages, kind: "text", function: "product_analysis", progress: progress, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.Content;
    }

    /// <summary>
    /// The task executor's form: the product and options come from the page's fields (the analysis
    /// page's one field holds the product), and the report arrives as one chunk.
    /// </summary>
    public async IAsyncEnumerable<string> AnalyzeAsync(IReadOnlyDictionary<string, string> fields, BusinessApi api, Action<string>? log, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Returns the trimmed value of the first listed key that is present and non-blank,
        // otherwise the fallback. For example, an empty 产品名 with 产品名称 set to " X " gives "X". A
        // product that ends up blank still throws in the validation above.
        string Field(string fallback, params string[] keys) => keys.Select(k => fields.TryGetValue(k, out var v) ? v.Trim() : "").FirstOrDefault(v => v.Length > 0) ?? fallback;
        // A given log action is wrapped in Progress<string>, which posts messages through the
        // synchronization context captured here.
        yield return await AnalyzeAsync(Field("", "产品名", "产品名称", "搜索关键词（留空=全部）"), Field(Categories[0], "类目"), Field(Channels[0], "渠道"),
            Field(Depths[0], "深度", "分析深度"), api, log is null ? null : new Progress<string>(log), ct).ConfigureAwait(false);
    }

    public static string BuildPrompt(string product, string category, string channel, string depth, DateTime now)
    {
        var month = now.Month;
        // Months fall into three-month seasons, with 12, 1 and 2 reaching the default, winter.
        var season = month switch { 3 or 4 or 5 => "春季", 6 or 7 or 8 => "夏季", 9 or 10 or 11 => "秋季", _ => "冬季" };
        var trendsBySeason = season switch
        {
            "春季" => new[] { "回南天/梅雨季潮湿重，墙面瓷砖易发霉→主打除霉除味、防潮防霉", "换季衣物清洗、除菌除味需求上升", "春节后全屋大扫除、厨房重油污清洁", "花粉/尘螨季→除螨、空气净化相关清洁" },
            "夏季" => new[] { "高温厨房重油污、油烟机积油→强力去油卖点", "卫生间异味、地漏反味→除臭除味", "空调/风扇久置积灰需清洗", "蟑螂蚊虫活跃→杀虫驱虫", "生鲜冰箱异味→除味、冷藏清洁" },
            "秋季" => new[] { "开学季校服/书包/运动鞋清洁", "换季衣物收纳前除螨除菌", "窗帘/地毯/沙发换洗", "秋冬衣物预处理（防染色/去渍）" },
            _ => new[] { "年终大扫除、春节备货", "羽绒服/厚冬装清洗护理", "取暖设备（暖风机/加湿器/空调）清洁", "门窗紧闭室内除味、除菌" }
        };
        var trendsText = string.Join("\n", trendsBySeason.Select(t => $"  - {t}"));
        // Any depth other than 深度 gets the shorter 3–5 item hint.
        var depthHint = depth == "深度" ? "请详细展开，每部分给出 4-6 条具体条目" : "每部分给出 3-5 条具体条目即可";
        return $"请分析以下产品的电商卖点与内容方向：\n" +
               $"产品名：{product}\n类目：{category}\n目标渠道：{channel}\n" +
               $"当前日期：{now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}（{season}，{month}月）\n" +
               $"当前季节家清/清洁相关营销角度参考：\n{trendsText}\n\n" +
               $"请严格按以下三部分输出（用「一、二、三」标题分隔），{depthHint}：\n\n" +
               $"一、卖点信息\n- 核心卖点（具体可感知，避免空话）\n- 差异化卖点（与竞品的不同）\n- 适用场景\n\n" +
               $"二、用户为什么买（购买动机）\n- 核心痛点（用户真实困扰，带场景）\n- 动机分层：功能动机 / 场景动机 / 情绪动机\n- 典型人群画像（2-3类）\n\n" +
               $"三、{month}月 当月热点 & 借势角度\n- 当月相关热点话题 / 节日 / 大促节点（结合上述季节角度）\n" +
               $"- 可借势的抖音/小红书话题标签（带 #）\n- 热点 × 卖点 结合的内容角度（2-3条具体建议）\n\n" +
               $"要求：内容具体可落地；卖点/话题文案避免使用绝对化、夸大、违规词汇（如“第一”“最”“绝对”“根治”“100%”等）；全部用简体中文输出。";
    }
}
