/*
 * Builds the Chinese text prompts that drive label image generation for one draft of a batch,
 * along with helpers that pick selling points and derive colours. Selling points come either from
 * an OCR original-text line through ParseOcrSelling or from a headed section through
 * CollectSelling. SellingPlanFor then gives each draft index its own slice of that pool, or a
 * rotating angle. DraftPrompt gathers product name, brand, capacity, reference-image roles,
 * version role, optional design direction and the version-specific locks and final rulings into
 * blocks, then joins the non-empty ones with blank lines, so a helper that does not apply returns
 * an empty string. Version strings "v1"–"v4" and "v5"–"v10" select different branches throughout,
 * and LabelPalette turns the hex codes found in the colour text into a concrete palette for
 * v5–v10.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneTec.Client.Services;

/// <summary>标签生图设计引擎：配色、风格档与提示词拼装（卖点取材、版本档、设计方向）。</summary>
public sealed partial class NativeLabelDesign
{
    /// <summary>
    /// Returns a pair of hint texts matched on the exact category name: first the audience or scene
    /// phrasing, second the efficacy phrasing. Any name not listed falls to the generic pattern in
    /// the last arm.
    /// </summary>
    private static (string, string) SellingHintsFor(string categoryName) => categoryName switch
    {
        "织物·羽绒羊毛精细洗护" or "衣物洗护" => ("母婴专用、家庭主妇必备、学生党必备一类（按本品类真实人群）", "持久留香、护色不伤衣、低泡易漂、深层洁净一类（按本品类真实功效）"),
        "硬质表面清洁" => ("开荒保洁专用、家政保洁专用、装修后清洁一类（按本品类真实人群）", "快速去油、油垢克星、除垢除渍、省力高效一类（按本品类真实功效）"),
        "卫浴清洁" => ("浴室清洁专用、洁厕必备一类（按本品类真实人群）", "水垢克星、除菌除味、免刷洗一类（按本品类真实功效）"),
        "地板 / 地面清洁" => ("拖地专用、全屋清洁必备一类（按本品类真实人群）", "速干不留痕、去污上光、木地板养护一类（按本品类真实功效）"),
        "管道 / 疏通" => ("管道疏通专用、家庭维修必备一类（按本品类真实人群）", "快速疏通、溶解毛发、除异味一类（按本品类真实功效）"),
        "织物 / 家居护理" => ("除螨专用、床品护理必备一类（按本品类真实人群）", "深层除螨、沙发地毯清洁一类（按本品类真实功效）"),
        _ => ("本品类真实人群或使用场景 + 专用/必备", "本品类真实痛点 + 解法（短词，如「快速<动作>」「<对象>克星」）"),
    };

    /// <summary>「原标签卖点原文：」行（OCR 之后的新识别缓存才有）→ 逐字拆出卖点列表。</summary>
    private static List<string> ParseOcrSelling(string text)
    {
        var points = new List<string>();
        // Null or empty text yields an empty list rather than an exception.
        if (string.IsNullOrEmpty(text)) return points;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Only lines carrying the OCR original-text prefix are used; every other line,
            // including ordinary selling sections, is ignored, so text without that prefix returns
            // an empty list.
            if (!line.StartsWith("原标签卖点原文：", StringComparison.Ordinal)) continue;
            // The remainder after the prefix is split on full-width and ASCII separators, so
            // "持久留香｜低泡易漂、护色" gives three parts.
            foreach (var part in line["原标签卖点原文：".Length..].Split(['｜', '|', '、', '，', ',']))
            {
                // Strips spaces, full stops, middle dots and straight or curly quotes from both
                // ends before the checks below.
                var p = part.Trim().Trim('。', '.', '·', '"', '“', '”', ' ');
                // Single-character fragments are dropped, and repeats keep only their first
                // occurrence, so order follows the source line.
                if (p.Length >= 2 && !points.Contains(p)) points.Add(p);
            }
        }
        return points;
    }

    /// <summary>
    /// 直接识别的历史缓存没有原文那一行，只能退回卖点段兜底：
    /// 只收 2~16 字、不含分段词与【】开头的干净条目。
    /// </summary>
    private static List<string> CollectSelling(string text, string? header)
    {
        var points = new List<string>();
        // With no header every line counts from the start; with a header nothing counts until a
        // matching 【 line is seen.
        var match = header == null;
        // Unlike ParseOcrSelling there is no null guard here, so text must be non-null.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Any line opening with 【 switches the section state: it turns collection on only if
            // it begins with the header, and off otherwise. Plain lines keep whatever state the
            // last bracket line set.
            if (header != null && line.StartsWith("【", StringComparison.Ordinal))
            {
                match = line.StartsWith(header, StringComparison.Ordinal);
                if (!match) continue;
                // Text after the header on the same line is treated as the first items of the
                // section; a header line with nothing after it just opens the section.
                line = line[header.Length..].Trim();
                if (line.Length == 0) continue;
            }
            if (!match) continue;
            // 模型常会把几条全拼在一行里，行首锚定会只拆出一条，这里按编号前缀再切一次。
            foreach (var part in System.Text.RegularExpressions.Regex.Split(
                         line, @"(?=[0-9]{1,2}\s*[\.、)）]\s*[^0-9\s])"))
            {
                // Leading bullet marks are removed first, then a one- or two-digit prefix such as
                // "3、" or "2：", leaving only the item text.
                var item = System.Text.RegularExpressions.Regex
                    .Replace(part.Trim().TrimStart('-', '*', '·', '•', '#'), @"^[0-9]{1,2}\s*[\.、)）:：]\s*", "")
                    .Trim();
                // Keeps items of 2 to 16 characters and rejects ones containing section words such
                // as selling point, pain point, audience, scene, efficacy or attribute, which are
                // headings rather than points.
                if (item.Length < 2 || item.Length > 16 || item.Contains("卖点") || item.Contains("痛点")
                    || item.Contains("人群") || item.Contains("场景") || item.Contains("功效")
                    || item.Contains("属性")) continue;
                // Items beginning with a circled numeral from ① to ⑥ are skipped.
                if (item.Length > 0 && "①②③④⑤⑥".Contains(item[0])) continue;
                if (item.StartsWith("【", StringComparison.Ordinal)) continue;
                if (points.Contains(item)) continue;
                points.Add(item);
                // CandidateConcurrent caps the pool: this break stops splitting the current line,
                // and the next one stops reading further lines.
                if (points.Count >= CandidateConcurrent) break;
            }
            if (points.Count >= CandidateConcurrent) break;
        }
        return points;
    }

    /// <summary>
    /// 有足够的卖点池时按稿号切出本稿专用卖点；否则按稿号轮换卖点角度。
    /// </summary>
    private static string SellingPlanFor(int index, int total, IReadOnlyList<string>? pool)
    {
        // A pool under four items, or no pool at all, falls through to the angle rotation at the
        // end.
        if (pool != null && pool.Count >= 4)
        {
            // 每稿 3 条足够密（不是 5+）：稿纸上印的是短词卖点，不是列表。
            int slice = pool.Count >= total * 3 ? 3 : Math.Max(1, pool.Count / Math.Max(1, total));
            int start = (index - 1) * slice;
            var points = new List<string>();
            for (int k = 0; k < slice && start + k < pool.Count; k++) points.Add(pool[start + k]);
            // When the index lands past the end of the pool, it falls back to one point chosen by
            // index modulo pool size, so the plan is never empty. For example, pool 4 and total 2
            // give slice 2, and index 3 starts at 4.
            if (points.Count == 0) points.Add(pool[(index - 1) % pool.Count]);
            return $"【本稿专用卖点】第 {index}/{total} 稿，只允许印下面这几条（其余卖点一律不要出现，也不许用其它稿的卖点）：{string.Join(" / ", points)}{SellingBan}";
        }
        // Angles rotate by index modulo the length of SellingAngles, so drafts beyond that length
        // reuse earlier angles.
        return $"【本稿卖点角度】第 {index}/{total} 稿，主角度：{SellingAngles[(index - 1) % SellingAngles.Length]}。从【素材】里只挑与该角度最贴合的 3~4 条印上标签，其余事实即使更抢眼也不要用；四张稿之间的卖点组合必须彼此不同，不能四张印同一批卖点。卖点只打痛点，不许出现容量、净含量、规格、尺寸、重量、毫升/克/升、材质、成分百分比、认证、销量、检测数据。";
    }

    /// <summary>v5~v10 固化风格档的独立风格终裁。</summary>
    private static string FixedStyleFinal(string version)
    {
        // Only v5 through v10 receive the independent-style ruling; any other version returns an
        // empty string, which DraftPrompt drops.
        var fixedStyle = version is "v5" or "v6" or "v7" or "v8" or "v9" or "v10";
        if (!fixedStyle) return "";
        return "【独立风格终裁·最高优先级·覆盖上文全部「四张/四套同族、同族色相、递进链、四档两两互斥、四套尽可能创新」条款】本批是十种**平行独立**的设计风格，不是同一瓶色的四个变体，也不是「先模仿→后创新」的递进链。上文凡是要求「四张色相必须同族」「本批都是参考标签的同族进化」「四张并排要认成同一条产品线」「四套尽可能创新、四档两两互斥」等表述，对其它张一律不适用，**请完全忽略，不得据此改变本张配色与图形语汇**。本张只执行【本档风格】写死的配色体系、构图、标题字体与装饰元素；十张之间靠各自独立的风格母版拉开差异，不靠同一色系内部微调。中文逐字锁定、商品本体实拍原样、禁价格与极限词，三条底线不变。";
    }

    // ------------------------------------------------------------------
    // 提示词

    private static string DraftPrompt(Inputs input, Material material, string rules, string colors,
        string version, int index, int total, IReadOnlyList<string>? sellingPool = null,
        DesignDirection? direction = null, LabelGeometry? geometry = null)
    {
        // The product name prefers the user input, then the recognised material, and otherwise
        // stays empty. An empty name selects the stricter naming rule that limits titles to text
        // confirmable from the reference image.
        var product = input.Product.Length > 0 ? input.Product : material.Product.Length > 0 ? material.Product : "";
        var namingRule = string.IsNullOrEmpty(product)
            ? "【品名身份锁·最高优先级】用户未提供品名，标签上的产品名称/主标题/品类词只能从参考图中可确认的真实内容提取，无法确认时减少印字、不得臆造。不得改名、不得近义替换、不得英文音译改写、不得自造新词/新系列名/新品牌名。四套策略的一切创意（视觉、场景、文案、口号、图形符号）都必须围绕实际品名展开且能被它解释；解释不通的创意一律不要。"
            : "【品名身份锁·最高优先级】标签上出现的产品名称/主标题/品类词，只能使用用户提供的品名「" + product + "」及其真实可读信息：不得改名、不得近义替换、不得英文音译改写、不得自造新词/新系列名/新品牌名，不得套用参考图上的旧品名（旧品名一律替换为本单品名）。四套策略的一切创意（视觉、场景、文案、口号、图形符号）都必须围绕该品名展开且能被它解释；解释不通的创意一律不要。";
        // A logo takes precedence over a brand name; with neither, the white-label ban applies.
        var brandRule = input.Logo.Length > 0
            ? LogoIdentity
            : input.Brand.Length == 0
                ? WhiteLabelBan
                : $"品牌名只印用户指定「{input.Brand}」纯文字（不用logo图形、不做印章/徽标/图形字）。原标签/参考图上的任何品牌logo图形一律删除或原位替换为品牌名文字，禁止临摹、复刻、简化保留；禁止臆造任何logo。";
        // Reference-image roles depend on the new-bottle path. None means the old image supplies
        // colour; a path equal to the old one (case-insensitive) means the same file is both; any
        // other path makes image 2 the sole colour source. The logo sentence is appended only when
        // a logo was given.
        var roles = (input.NewBottle.Length == 0 ? "第1张老瓶/标签只提供标签的外轮廓、版式分区与主色；不得复制标签外摄影背景、人物姿势或容器实物。无新瓶：第1张老图提供取色；第2张起均为风格参考，不是新瓶。" : string.Equals(input.NewBottle, input.OldPath, StringComparison.OrdinalIgnoreCase) ? "第1张老瓶/标签只提供标签的外轮廓、版式分区与主色（同一文件即真实瓶色来源）；不得复制标签外摄影背景、人物姿势或容器实物。新瓶与老图为同一文件，去重后第1张同时提供真实瓶色；第2张起仅为风格参考。" : "第1张老瓶/标签只提供标签的外轮廓与版式分区，不提供配色基准；不得复制标签外摄影背景、人物姿势或容器实物。第2张是新瓶（贴瓶图）：整套配色的唯一取色来源，只取色不取形，不画其瓶身/盖/泵/喷头/提手；余下是风格参考。") + "第1张是参考原标签：提供图形母题的出处、品牌气质、标签外轮廓，以及①需要沿用的版式分区位置；**但品名、容量、卖点一律以【真实内容】为准，绝不从图片上继承**——参考图上的文字是旧标签的旧内容（含品牌名、商标、logo、规格标注、用途/场景说明），照抄即判不合格；它的版式骨架也不再是四张的版式模板：①模仿档＝完全沿用第1张的分区位置、比例与外轮廓，只把素材换新（香型／主色系／工艺照旧，只提印刷精致度）、②③④排版全部打乱（分区数量与位置全部重排，并按各自色感路径走：②变浅净、③变暖亮、④压深沉）。四张都不许变成与它无关的另一套设计（品类与图形母题永远同源）。像它指的是气质与母题像，不是把它的文字一起照抄。" + (input.Logo.Length > 0 ? "最后一张是品牌logo：只取logo图形本身，不取其背景与底色。" : "");
        var versionBlock = VersionBlock(version, index, total, input.ReferencePercent, colors, input.Logo.Length > 0 || input.Brand.Length > 0);
        var styleReferenceBlock = input.StyleReferences.Length == 0 ? "" : StyleReferenceContract(input.StyleReferences.Length, input.NewBottle.Length > 0);
        var geometryBlock = geometry == null ? "" : VersionGeometry(version, geometry);
        var styleBlock = StyleDirective(input.Style);
        var sceneBlock = SceneMaterial(input, material, version, index);
        // Only the first capacity is printed; Capacities must hold at least one entry or the
        // indexing throws.
        var capacity = input.Capacities[0];
        var capacityLine = $"【真实内容】品名「{product}」，必须清晰印出容量「{capacity}」：位置与层级沿用原标签的容量位（原标签容量多大、在哪，新标签就多大、在哪），不得省略、弱化、缩小或改成小字角标；只许印这一个容量，不得印其它容量、多容量、多规格、待填、待定、占位框。容量前缀只写「容量：」，不许写「含量：」「净含量：」；单位一律小写 ml。【旧容量裁定】第1张老标签/任何参考图上出现的容量数字（如与「{capacity}」不同的旧容量）一律是待替换的旧信息：新标签上不允许残留，全部替换为本单容量「{capacity}」。成稿任何位置出现非「{capacity}」的数字+容量单位组合即为不合格，生成前自检。";
        var capacityVerbatim = CapacityVerbatim(capacity);
        var sellEvidence = "【素材】" + (material.Text.Length == 0 ? "没有可确认卖点，按品名与已识别内容保守设计，不补功效、成分、认证或数据。" : StaleEvidenceText(input, material));
        // WhiteLabelSellingGuard adds its paragraph only for white-label orders and contributes
        // nothing otherwise.
        var sellingRule = $"【卖点取材·硬性·严格按顺序取用】标签上的文案卖点**优先提取原标签上已有的说法**并原样沿用（不改字、不扩写、不翻译）；只有命中下面两种情况之一时才生成新卖点，且**新卖点必须能由原标签已有的卖点推导出来**，不是另起炉灶另编一套：\n①原标签卖点**含违规词**（绝对化、夸大、功效承诺、数据承诺一类，见合规条款）——保留它原本想表达的意思，只把违规词替换成合规说法，其余不动；\n②原标签卖点**不够用**（条数不足、说法太泛、缺关键痛点）——以原标签卖点为底子做升级：更精准、更具体、更有冲击力，但仍讲同一个事实。\n【卖点只打痛点】每条短句先说清「解决了什么真实困扰」，尽量不超12字；同一事实不重复印；**不得编造任何事实**——新生成的卖点必须能被原标签既有卖点解释，解释不通的一律不要。**卖点里不许出现容量、净含量、规格、尺寸、重量、毫升/克/升、材质、成分百分比、认证编号、销量、检测数据**——这些是参数与资质，不是卖点，印上去即判不合格。{WhiteLabelSellingGuard(input)}";
        var sellingPlan = SellingPlanFor(index, total, sellingPool);
        var versionFloor = $"【版本规则floor·最终优先级】外部模板、风格、相似度和通用差异条款不能覆盖本张策略。{versionBlock}";
        string directionBlockFinal;
        if (direction != null)
        {
            string dname = direction.Name, dvisual = direction.Visual;
            // For v2 the direction's layout is wrapped so it works inside the original partition
            // positions and reading order.
            string dlayout = (version == "v2")
                ? "在原标签的版面分区、分区位置与阅读顺序之内实现本方向：" + direction.Layout + "（分区位置与阅读顺序不动，只改分区内部的视觉处理、走向与疏密）"
                : direction.Layout;
            // v2–v4 replace the direction's own colour with a bottle-colour anchor; other versions
            // use direction.Color unchanged.
            var fixedStyle = version is "v2" or "v3" or "v4";
            var dcolor = fixedStyle ? "主色锚定【实际颜色锚点】（随机创新也必须围绕瓶色），用同色系深浅层次做变化" : direction.Color;
            directionBlockFinal = $"【设计方向·本张专属（最高优先级执行）】方向「{dname}」：主视觉——{dvisual}。构图——{dlayout}。配色——{dcolor}。字体气质——{direction.Type}。本批只有你执行此方向，其它候选方向与本张互斥；不得漂移、混入或复用其它方向的主视觉、构图与配色。方向内大胆发挥、做足记忆点，同时守住真实身份与可印刷底线。";
        }
        else
        {
            directionBlockFinal = "";
        }

        string versionRole;
        if (direction == null)
        {
            // Without a direction, the role text comes from the version: v1 imitation, v2 from
            // BuildV2ToneGuide, v3 free innovation, v4 breakthrough, v5–v10 fixed style masters,
            // and anything else a custom-similarity line.
            switch (version)
            {
                case "v1":
                    versionRole = "：本张=①承袭原调（模仿档，约 85% 相似）。按原排版：沿用第1张参考原标签的分区、信息位置与外轮廓（排版不动），香型定位、主色系与配色关系、工艺路线照旧——**只把素材换新**（重新拍／重新画后放回原位置与尺寸）并提升印刷精致度；画面优先使用真实摄影（明亮自然光、柔和光影、真实质感、景深层次）；原版若为极度风格化插画/漫画可保留其画法特征，但仍需提升质感层次。";
                    break;
                case "v2":
                    versionRole = BuildV2ToneGuide(product);
                    break;
                case "v3":
                    versionRole = "：本张=③创新·自由（创新档·自由命题）。排版整张重排；不预设固定气质——按【设计方向·本张专属】的方向自由创作画面题材，素材、画法、构图都由方向决定，**不复用①②**；色相仍取自瓶身主色（明度／饱和／面积自由组合），仍守身份层与四条底线。";
                    break;
                case "v4":
                    versionRole = "：本张=④创新·突破（突破档·本批最大胆）。排版整张重造；按【设计方向·本张专属】的方向自由创作，与③是两种完全不同的设计语言，**不复用①②③**；色相仍取自瓶身主色，允许最大胆的用色与工艺；**本档是整批的收束与升级**：信息层级更清晰、图形更精炼、材质与工艺层次更足，整体抬一档。";
                    break;
                case "v5" or "v6" or "v7" or "v8" or "v9" or "v10":
                    versionRole = $"：本张={VersionName(version)}（六套固化风格母版之一）。严格按下方【本档风格】执行——配色体系、标签构图、标题字体、装饰元素均已写死，不得与其它档共用主视觉或只换文案；品名/容量/卖点只从【真实内容】【素材】取，其余一律以风格块为准。";
                    break;
                default:
                    versionRole = "：本张按「自定义相似度」执行：候选间主视觉处理、图形系统、色彩策略、字体气质明显不同。";
                    break;
            }
        }
        else
        {
            // With a direction, the role names it instead and the per-version texts above are not
            // used. Each role starts with a full-width colon or bracket because it is spliced
            // mid-sentence into the four-draft floor block.
            versionRole = $"（本张=「{direction.Name}」，其余三张按各自策略执行）：除必须一致的真实身份（品名、容量、合规卖点）外，主视觉处理、图形系统、色彩策略、字体气质四个维度与其它张明显不同；禁止四张共用同一版式/同一主图形/同一色系只换文案。";
        }

        // Blocks are joined by blank lines in this order, and empty ones are filtered out.
        // brandRule and ContainerBan are listed twice, near the start and again near the end, so a
        // change to either text shows in both places.
        return string.Join("\n\n", new[]
        {
            geometryBlock,
            brandRule,
            namingRule,
            ContainerBan, DesignFramework, rules, LineageAnchor,
            roles, colors, styleReferenceBlock, styleBlock, sceneBlock,
            capacityLine, capacityVerbatim, sellEvidence, sellingRule, sellingPlan,
            "先判断品类、主要人群、使用对象/材质再决定人物/场景。洗衣液不得画拖地、马桶、厨房、下水道；人物须符合洗护对象并专业着装。【品类锁·硬性】整张标签必须明确属于本品名所指的品类（例如「木地板保养蜡」就是地板护理/清洁上光品）。出现其它品类的实物、外文品名、原产地徽标、产区插画、食品/饮料/酒类/化妆品/药品的包装语汇，即判不合格，必须重画；英文只允许作为极短装饰点缀，主导文案必须是中文品名与真实卖点。⛔「相关」不等于「同季/同类搭配」：画面主实物必须是这个产品的**直接使用对象**本身——洗羽绒服/羊毛衫的，画面上出现的就是羽绒服、羊毛衫、织物；洗鞋的才画鞋，洗包的才画包，洗厨房的才画灶台油污，洗宠物的才画猫狗。⛔ 不许用同季搭配物顶替使用对象：羽绒服洗涤剂标签上出现雪地靴、皮鞋、手套、围巾、雪景、滑雪板，一律判不合格；⛔ 品类判断不清时，只画该产品最直接的使用对象（衣物/器物）本身，不加戏、不补场景道具。品类与品名是四张共同的身份层，无论版式怎么重排都必须守住。四张的递进差别（先模仿 → 后创新 → 最后优化升级）——①承袭原调＝模仿档：按原排版，轮廓／分区／色系／香型／工艺照旧，只把素材换新；②清冽水感＝创新档·冷调：排版打乱，色感走「更浅更净」；③创新·自由＝自由档：排版整张重排，按本张随机方向自由命题（题材／画法／构图不预设）；④创新·突破＝突破档：排版整张重造，再抽一个互斥方向，最大胆并把设计质量整体抬一档；四档共用同一个瓶身主色的**色相**，明度／饱和／面积各自自由；且必须保留从原标签主图形演化出的同一个图形母题。",
            "【输出】正面平铺一个完整标签，标签轮廓/边缘/宽高比按原稿（画布用留白补齐，标签本体不得为填满画布而拉伸、压扁或转成竖版）；纯浅灰/白底，标签居中约70%，四边可见。画布 1:1，中文清晰，纸张/油墨纹理可印刷。不预留条码、认证空白或占位区。不把8K印刷质感描述冒充真实8K像素。⛔ 标签轮廓之外必须是**干净的纯色背景**：所有实物、人物、插画、光晕、投影一律画在轮廓以内，⛔ 不许有任何图形越过轮廓边线，⛔ 不许出现被画布边缘裁断的半截实物；输出前沿轮廓走一圈自检，轮廓外只要有一块非背景像素就重画。",
            ComplianceRule, versionFloor, directionBlockFinal,
            $"【四张分化floor·最高优先级】本批候选共用同一个参考标签的身份层，但各自按固定策略成稿{versionRole}四张之间要拉开的是「版式结构与精致程度」，不是「像不像参考图」：只换配色、只换字体不算差异；反过来，为了显得不一样就把品名容量、图形母题、品类丢掉，同样判不合格。可共用真实品名/容量/卖点事实，不得为去重编造。",
            brandRule, ContainerBan,
            TextLegibilityRule(input.Brand.Length > 0 || input.Logo.Length > 0),
            DesignQualityRule,
            VersionTextLock(version, product, input, material),
            InnovationFirst, FixedStyleFinal(version), ShapeTerminal(), WhiteLabelFinal(input),
        }.Where(block => block.Length > 0));
    }

    /// <summary>固化风格档（v5~v10）的色板：大面底板 / 主标题字与描边 / 胶囊底 / 点缀 各一个 hex，全部由本单瓶身取色派生，杜绝别档色系跑进来。</summary>
    private static string LabelPalette(string version, string colors)
    {
        // Versions outside v5–v10 get no palette.
        if (version is not ("v5" or "v6" or "v7" or "v8" or "v9" or "v10")) return "";
        // Takes every six-digit hex code in the colour text, uppercased and deduplicated in
        // first-seen order; if none are found the palette is empty.
        var hits = System.Text.RegularExpressions.Regex.Matches(colors ?? "", "#[0-9A-Fa-f]{6}").Select(m => m.Value.ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (hits.Count == 0) return "";
        var main = hits[0];
        // The first code is the main colour. The second, if present, is the secondary; otherwise
        // the secondary comes from Tint on the main colour with factor 0.3.
        var sub = hits.Count > 1 ? hits[1] : MainImageColor.Tint(main, 0.3);
        string back, strokeColor, chip, tag, cta;
        switch (version)
        {
            case "v5":
                back = MainImageColor.Tint(main, 0.93);
                tag = MainImageColor.Shade(main, 0.74);
                strokeColor = "#FFFFFF";
                chip = MainImageColor.Shade(main, 0.68);
                cta = "#C9A227";
                break;
            case "v6":
                back = MainImageColor.Tint(main, 0.12);
                // v6 darkens its background in steps of Shade 0.06, at most eight times, until
                // white text reaches a contrast of 3 against it.
                for (var k = 0; k < 8 && MainImageColor.Contrast("#FFFFFF", back) < 3; k++) back = MainImageColor.Shade(back, 0.06);
                tag = "#FFFFFF";
                strokeColor = MainImageColor.Shade(main, 0.52);
                chip = MainImageColor.Accent(sub);
                cta = MainImageColor.Accent(sub);
                break;
            case "v7":
                back = MainImageColor.Tint(main, 0.82);
                tag = MainImageColor.Shade(main, 0.30);
                strokeColor = "#FFFFFF";
                chip = MainImageColor.Tint(sub, 0.45);
                cta = MainImageColor.Tint(sub, 0.25);
                break;
            case "v8":
                back = MainImageColor.Mix(MainImageColor.Tint(main, 0.9), "#FBF3E4", 0.55);
                tag = MainImageColor.Shade(main, 0.72);
                strokeColor = "#FFFFFF";
                chip = MainImageColor.Shade(main, 0.66);
                cta = "#F2C230";
                break;
            case "v9":
                back = MainImageColor.Shade(main, 0.48);
                tag = "#FFFFFF";
                strokeColor = MainImageColor.Tint(main, 0.88);
                chip = MainImageColor.Tint(sub, 0.8);
                cta = MainImageColor.Accent(sub);
                break;
            default:
                // The default arm, reached by v10, gives a two-stop gradient written as "A → B",
                // and the title colour is picked with OnColor against the lighter stop.
                back = MainImageColor.Shade(main, 0.34) + " → " + MainImageColor.Tint(main, 0.55);
                tag = MainImageColor.OnColor(MainImageColor.Tint(main, 0.55));
                strokeColor = "#FFFFFF";
                chip = MainImageColor.Shade(main, 0.5);
                cta = "#D9A93A";
                break;
        }
        // 兜底：标题字与胶囊底输出前按大面底色统一校验一次可读性。
        var tCheck = back.Split(" → ")[0];
        // For a gradient only the first stop is used for the check. Title and chip colours pass
        // through ReadableOn with a minimum ratio of 3.0 against it, while stroke and accent
        // colours are left unchecked.
        tag = MainImageColor.ReadableOn(tag, tCheck, 3.0);
        chip = MainImageColor.ReadableOn(chip, tCheck, 3.0);
        return $"\n【本档配色·具体色值·硬性（由本单瓶身取色派生，⛔ 不许换成别的色系或别的档的色板）】大面底板 {back}；主标题字 {tag}（描边 {strokeColor}）；副标/胶囊底 {chip}；点缀与强调 {cta}。【覆盖一切颜色词】上文风格描述里出现的任何具体颜色词（不论深浅冷暖），都只是**明度与配比关系的说明**，一律按本段 hex 执行——出现与本节 hex 不一致的底色或字色即判不合格。\n六套风格之间必须靠这套色值真的不同（浅净／高饱和／粉彩／暖白／深压／渐变六条路径），把本档色值挪给别档、或六张用同一套底色，即判本批不合格。";
    }

    /// <summary>外形刀模终裁，放在生图提示词末段。</summary>
    private static string ShapeTerminal() =>
        "【外形刀模终裁·最高优先级·覆盖一切风格描述里的「波浪/花边/圆弧/异形」字样】\n本张标签的外轮廓只等于【标签几何真值】里那块真实刀模：参考标签是矩形就画矩形、是圆角矩形就给同等圆角、宽高比与朝向照实测值。\n⛔ 严禁把外轮廓做成波浪边、扇贝边、花瓣边、齿孔邮票边、卷边牌匾、花边横幅、异形拼块、圆形/椭圆章——这些都不是真实标签的刀模线，出现即判废稿。\n⛔ 风格描述里的「波浪」「花边」「圆弧」「异形」一律只许理解为**轮廓内部的装饰线/底纹/分区边**：可以画一条波浪装饰带、可以在分区角上做弧，但标签外边必须还是那条直线/圆角刀模线，一个字都不许越出去。\n自检：把标签外轮廓单独抠出来，它应该是一块规整的矩形（或参考标签本身的形状），四条边与参考标签一致；出现任何起伏、缺口、外凸装饰，重画。";

    // 白牌终裁：未填品牌且未传logo时，原稿品牌与旧规格/旧说明文字一律不许出现。
    private static string WhiteLabelFinal(Inputs input)
    {
        // Any brand name or logo makes the white-label ruling empty; it applies only when both are
        // missing.
        if (input.Brand.Length > 0 || input.Logo.Length > 0) return "";
        return "【白牌终裁·优先于以上全部条款·一票否决】本单用户未填品牌名、未上传品牌logo。第1张参考原标签（产品透明图/标签图）上印的任何品牌名、商标、logo 图形、徽标、印章、公司/厂商名，以及原稿上的旧规格标注、旧用途/场景说明文字，一律不许出现在本批四张稿上。\n上面一切「沿用 / 复刻 / 原样保留 / 品牌气质 / 同一个品牌 / 85%相似 / 优先提取原标签已有说法并原样沿用」的措辞，都**不适用于品牌位、logo 图形、旧规格与旧说明文字**：这些只授权版式分区、图形母题、配色与工艺气质，绝不授权把原稿上的任何现成文字搬回画面。原品牌位**整个取消**——⛔ 不许留空白色块、空椭圆牌、空胶囊、空边框；这一块要么取消（下方内容整体上移），要么换成与本档风格、本档配色一致的纯图形装饰（星芒／气泡／羽毛／花枝／缎带之类，按本品类取），一格字都不许印；画面里只要出现一块没有文字、也没有图形的空白牌位，即判不合格、整张重做；原稿上的「规格:xxx」「xx专用」这类说明文字同样不许沿用、改写或重印。\n输出前逐张自检：画面里出现任何一个像品牌的词、任何 logo 图形、或原稿搬来的旧规格/旧说明整句，即判不合格，整张重做。本段与【创新优先·本批总纲】第③条不冲突：白牌红线属于不可动底线，不属于可降级的「版式与表现层边界」。";
    }

    /// <summary>白牌不等于没卖点：白牌只封死品牌事实，卖点仍按素材真实扩展。</summary>
    private static string WhiteLabelSellingGuard(Inputs input)
    {
        // This uses the same condition as WhiteLabelFinal, so inside DraftPrompt the two
        // white-label texts always appear together or not at all.
        if (input.Brand.Length > 0 || input.Logo.Length > 0) return "";
        return "\n【白牌档·卖点取材边界】原稿上的品牌名、商标、logo、规格/净含量标注、场景/用途说明（如「规格:xxx」「xx专用」）不是卖点，一律不沿用、不改写、不印；本段「原样沿用原标签已有说法」只适用于真正的功效/痛点短句。";
    }

    /// <summary>v1~v4 各档的主标题原文锁与旧字清算。</summary>
    private static string VersionTextLock(string version, string product, Inputs input, Material material)
    {
        // Like DraftPrompt, this uses only the first capacity.
        var capacity = input.Capacities[0];
        PickSelling(material, product);
        if (version == "v1")
        {
            // v1 offers the two halves from SplitHeader as an optional two-line title; an empty
            // second half selects the single-line wording.
            var (first, second) = SplitHeader(product);
            return "【本张旧字清算·与本段同级最高优先级】第1张老标签上的文字一律是待替换的旧信息，不是本单内容：只沿用它的版式分区、位置比例与配色归属，不沿用它的任何文字。成品上只允许出现本单品名「" + product + "」、本单容量「" + capacity + "」与真实卖点；出现参考图旧品名/旧系列名/旧口号/旧品牌名/旧logo图形/旧商标/旧公司名/旧用途说明文字的逐字照搬（连续两个字相同即可判），或任何不是「" + capacity + "」的容量数字（例如老标签上的其它规格），即判不合格、必须重画。【本张主标题原文锁】顶部标题带只印完整品名「" + product + "」——" + (second.Length == 0 ? "品名很短，只印这一行，不要为凑行数拆字或加字；" : "标题带够宽就一行印完；偏窄可拆成「" + first + "」「" + second + "」两行叠印，两行拼起来正好是完整品名；") + "无论一行还是两行都逐字照抄，不许改写、缩写、加字、减字、互换、翻译或调换顺序；绝不许把第一行的任意连续三个字再印到第二行，两行出现同一句即判不合格。标题带里不许印卖点、颜色、材质或任何其它短语。";
        }
        if (version == "v2")
        {
            return "【本张主标题原文锁】主标题只印本单品名「" + product + "」，逐字照抄，不许改写、缩写、加字、减字或翻译；卖点胶囊只印真实卖点，绝不许把品名在胶囊里再印一遍；容量只印「" + capacity + "」。【本张旧字清算】参考图上的旧品名、旧系列名、旧规格数字、旧品牌名、旧logo图形、旧商标、旧公司名、旧用途说明文字一律不许出现，出现即判不合格、必须重画。";
        }
        if (version == "v3")
        {
            return "【本张主标题原文锁】标题区只印完整品名「" + product + "」，逐字照抄，不许改写、缩写、加字、减字或翻译；实底信息卡以外的摄影画面里**一个字的都不许出现**——不许在台面、瓷砖、水花、抹布、工具上刻字、贴标或做暗纹文字，**绝不许把品名再印一遍到画面里**，画面文字与主标题出现逐字相同的连续三个字即判不合格。容量只印「" + capacity + "」，印在原标签的容量位。【本张旧字清算】参考图上的旧品名、旧系列名、旧规格数字、旧品牌名、旧logo图形、旧商标、旧公司名、旧用途说明文字一律不许出现，出现即判不合格、必须重画。";
        }
        if (version == "v4")
        {
            return "【本张主标题原文锁】主标题位只印完整品名「" + product + "」，逐字照抄，不许改写、缩写、加字、减字、翻译，也不许换成任何品类通用词（如「地板清洁剂」「厨房清洁剂」这类词不是本单品名，用了即判不合格）；卖点区只印真实卖点，绝不许把品名在卖点区再印一遍。【本张旧字清算·最高优先级】第1张老标签/任何参考图上原有的文字（旧品名、旧系列名、旧口号、旧规格数字、旧品牌名、旧logo图形、旧商标、旧公司名、旧用途说明文字）一律是待替换的旧信息，不是本单内容：成品上只允许出现本单品名「" + product + "」、本单容量「" + capacity + "」与真实卖点；出现旧品名的任意连续两个字、或任何不是「" + capacity + "」的容量数字（例如老标签上的其它规格），即判不合格、必须重画。";
        }
        // Versions other than v1–v4, including v5–v10 and custom ones, add no text lock.
        return "";
    }

    /// <summary>品名超过 3 字时从中间拆成两行。</summary>
    private static (string, string) SplitHeader(string product)
    {
        var name = product.Trim();
        // Names of three characters or fewer stay on one line with an empty second part.
        if (name.Length <= 3) return (name, "");
        // Splits at the integer midpoint, so an odd length puts the extra character in the second
        // half. "木地板保养蜡" (6) gives "木地板" and "保养蜡"; a five-character name splits 2 + 3.
        var half = name.Length / 2;
        return (name[..half].Trim(), name[half..].Trim());
    }
}
