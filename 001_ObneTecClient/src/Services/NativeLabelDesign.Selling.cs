using System.Text.RegularExpressions;

namespace ObneTec.Client.Services;

/// <summary>卖点调研与卖点过滤：云端调研出卖点池，再按禁用词、长度与品类筛掉不能印的条目。</summary>
public sealed partial class NativeLabelDesign
{
    /// <summary>
    /// 卖点调研：让模型真的相对原产品思考——它是什么、用户在什么场景买它、
    /// 他们为什么买、竞品在用什么，再由这些卖点池批量产卖点组合。
    /// 对标手工做法里用三步工作流调研出来的那类卖点池
    ///（例如饭店厨房演练 15 条场景词：饭店 / 后厨 / 灶台 / 炝锅 / 热锅冷油 …）。
    /// 失败兜底返回空表，沿用角度化卖点选词——绝不因为这一步拖慢或拖垮主链路。
    /// </summary>
    private static async Task<IReadOnlyList<string>> CollectSellingPoolAsync(Inputs input, Material material, BusinessApi api, Action<string> log, CancellationToken ct)
    {
        // Any operational failure yields an empty pool, which makes the designs fall back to
        // angle-based wording instead of stopping the batch.
        try
        {
            string product = input.Product.Length > 0 ? input.Product : material.Product;
            // With neither a product name nor label text there is nothing to research, so the
            // model is not called.
            if (product.Length == 0 && material.Text.Length == 0) return Array.Empty<string>();
            // The typed or found product is tried first, then the name from the material.
            CategoryPool? category = CategoryOf(product) ?? CategoryOf(material.Product);
            string confirmed = category?.Name ?? "";
            (string scenes, string opportunities) = SellingHintsFor(confirmed);
            string ask = string.Join(Environment.NewLine, new[]
            {
                "你在为电商包装设计做文案调研。产品名称：" + (product.Length > 0 ? product : "（未提供，据描述判断）"),
                "已知产品信息 / 原标签内容：",
                material.Text.Length > 0 ? material.Text : "（无）",
                "",
                "请只输出下面三段，不要任何解释、不要客套：",
                "【原标签卖点】先判断：原标签描述的**是不是本产品**（品名与用途一致）？",
                "  · 一致：把原有卖点逐条原样抄出来（只抄已写的，不改写、不补充、不编造；没有就写「无」）。",
                "  · 不一致（旧瓶装新品）：**只抄与本产品用途一致的**；原标签上属于其它行业的话术（例如本产品是衣物洗护，旧标签写着饭店/后厨/灶台/油烟/重油）一律不抄，后面各段也不许再出现。",
                "  每条不超过 12 字。",
                "【痛点】20 条真实使用困扰，每条不超过 12 字，要具体（例如「晾干后结块」而不是「效果不好」）。",
                "【升级卖点】10 条可印在标签正面的**短标签词**，每条 4~5 个汉字（最多 6 字）。",
                "  必须是能当徽章/角标直接贴上标签的那种短词，不是句子、不是短语口号。",
                "  按下面三类各写几条（顺序随意，但三类都要有）：",
                "   ①人群／场景：" + scenes,
                "   ②功效（短词）：" + opportunities,
                "   ③属性（仅限原标签或已知信息里已有的）：浓缩配方、大桶装、无磷配方",
                "   ⛔ 只能用本品类（" + (confirmed.Length > 0 ? confirmed : "按品名判断") + "）真实存在的说法；不得出现其它品类的场景词（衣物洗护类不许写饭店/后厨/灶台，厨房清洁类不许写衣物/羊毛/柔顺）。",
                "  硬性禁止（出现即作废，一条都不许写）：",
                "   · 绝对化功效承诺：一喷即净／一喷既净／一擦净／一抹净／立刻／瞬间／彻底／根治／永久／100%／无毒无害／零添加；",
                "   · 广告法绝对化用语：最／第一／顶级／国家级／唯一／独家／万能／神效／特效／专家推荐／央视推荐；",
                "   · 完整句子或带动作的长短语（如「低温冷油一擦净」7 个字、「一擦就干净」这种一律不合格）；",
                "   · 容量、净含量、规格、尺寸、毫升／克／升、成分百分比、认证编号、销量、检测数据；",
                "   · 原标签与已知产品信息里**没有**的材质与适用范围：本品为碱性，不得出现「不锈钢」「铝」「不挑材质」",
                "     「所有材质通用」「所有表面」这类会误导使用对象的说法（不锈钢、铝件遇碱会发乌，属于实质风险）；",
                "   · 抖音／电商平台违禁词：秒杀、全网最低、销量第一、无效退款、限时抢购。",
                "  ⑥ 每一条都必须能被本品名「" + (product.Length > 0 ? product : "本品") + "」解释：解释不通的（属于其它行业的使用场景/对象）一律不写。",
                "  每条都必须在【原标签卖点】或【痛点】的基础上做升级优化（更精准、更有冲击力、直击痛点），",
                "  不是照抄原句、也不是凭空新造；每条都必须是这个产品真实具备的能力，不许编造；宁可少写，也不要写不实或越界的词。",
            });
            List<string> points;
            BusinessChatResult first = await api.ChatAsync(new[] { BusinessChatMessage.Text("user", ask) }, "text", "label_selling_pool", 60, cancellationToken: ct).ConfigureAwait(false);
            // 只做 6 字截断和首尾清理，**不做中段语法切分**：旧的 [之及与而或]/顿号切分
            // 会把原有完整词「官方正品」拆成「官方正 / 品」，下游再按拆开的「正 / 品 / 官」
            // 命中而误判成卖点未覆盖。判断「是不是滤芯」不该顺带判断类目相似性。
            points = FilterSellingPoints(CollectSelling(first.Content ?? "", "【升级卖点】"), log);
            points = FilterCrossCategorySelling(points, product, log);
            // The second round runs only when fewer than 3 points remain and a category is known,
            // because its prompt depends on the confirmed category name.
            if (points.Count < 3 && confirmed.Length > 0)
            {
                log("卖点不足 3 条（过滤后剩 " + points.Count + " 条），按品类「" + confirmed + "」补调研一轮");
                try
                {
                    string retryAsk = string.Join(Environment.NewLine, new[]
                    {
                        "产品名称：" + product,
                        "本品类（已确认）：" + confirmed,
                        "已知产品信息 / 原标签内容：" + (material.Text.Length > 0 ? material.Text : "（无）"),
                        "",
                        "只做一件事：为这个产品写 10 条可印在标签正面的短卖点，每条 4~5 个汉字。",
                        "硬性要求：",
                        "① 只能写「" + confirmed + "」这个品类真实存在的卖点；",
                        "② 禁止出现任何其它品类的对象或场景（例：衣物洗护不许写饭店/后厨/灶台/油烟/重油/厨房；厨房清洁不许写衣物/羊毛/柔顺）；",
                        "③ 不许写容量、规格、材质、认证、销量、大桶/桶装；",
                        "④ 不许绝对化用语（一喷即净/彻底/永久/第一/万能）；",
                        "⑤ 只输出一行一条，不要编号、不要解释、不要分段标题。",
                    });
                    BusinessChatResult retryFirst = await api.ChatAsync(new[] { BusinessChatMessage.Text("user", retryAsk) }, "text", "label_selling_pool", 60, cancellationToken: ct).ConfigureAwait(false);
                    List<string> retry = ParseSellingPool(retryFirst.Content, log);
                    List<string> merged = new(points);
                    foreach (string item in retry)
                        if (!merged.Contains(item)) merged.Add(item);
                    // The merged list is filtered again because retry items have not yet passed
                    // the cross-category check.
                    points = FilterCrossCategorySelling(merged, product, log);
                    log("补调研后可用 " + points.Count + " 条");
                }
                catch (Exception error) when (Operational(error))
                {
                    log("补调研失败：" + error.Message + "（沿用现有 " + points.Count + " 条）");
                }
            }
            log(points.Count > 0
                ? "卖点调研完成：可用 " + points.Count + " 条（四张稿各取不同组合）。" + Environment.NewLine + string.Join(" / ", points)
                : "卖点调研未解析到可用条目，四张稿退回按角度从素材里挑。");
            return points;
        }
        catch (Exception error) when (Operational(error))
        {
            log("卖点调研失败：" + error.Message + "（四张稿退回按角度从素材里挑）");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Cleans research output into printable points: ends trimmed, banned words, digits and
    /// quantity words dropped, at most 6 characters, no repeats.
    /// </summary>
    internal static List<string> FilterSellingPoints(IEnumerable<string> points, Action<string>? log)
    {
        var kept = new List<string>();
        foreach (var raw in points)
        {
            var point = raw.Trim().Trim('。', '.', '，', ',', '、', '！', '!', '"', '“', '”', '「', '」', '*', ' ');
            var banned = BannedSellingWords.Concat(SellingMeasureWords).FirstOrDefault(word => point.Contains(word, StringComparison.Ordinal));
            if (banned is not null || point.Any(char.IsDigit))
            {
                log?.Invoke($"卖点「{point}」含{(banned is null ? "数字" : $"「{banned}」")}，不采用。");
                continue;
            }
            if (point.Length > 6) point = point[..6];
            if (point.Length >= 2 && !kept.Contains(point)) kept.Add(point);
        }
        return kept;
    }

    /// <summary>One point a line, numbering and bullets stripped, then filtered.</summary>
    private static List<string> ParseSellingPool(string? content, Action<string>? log)
        => FilterSellingPoints((content ?? "").Split('\n')
            .Select(line => Regex.Replace(line.Trim().TrimStart('-', '*', '·', '•', '#'), @"^[0-9]{1,2}\s*[\.、)）:：]\s*", "")), log);

    /// <summary>
    /// Drops points that belong to another category than the product's: "厨房重油" on a down-jacket
    /// wash. Fabric and laundry categories count as one family; a product of unknown category
    /// keeps every point.
    /// </summary>
    internal static List<string> FilterCrossCategorySelling(IEnumerable<string> points, string product, Action<string>? log)
    {
        static bool Fabric(string name) => name.StartsWith("织物", StringComparison.Ordinal) || name == "衣物洗护";
        var own = CategoryOf(product);
        var kept = new List<string>();
        foreach (var point in points)
        {
            var other = CategoryOf(point);
            if (own is null || other is null || other == DefaultCategory || other.Name == own.Name || (Fabric(own.Name) && Fabric(other.Name)))
            {
                kept.Add(point);
                continue;
            }
            log?.Invoke($"卖点「{point}」属于「{other.Name}」，与本品类「{own.Name}」不符，不采用。");
        }
        return kept;
    }
}
