/*
 * Builds the Chinese prompt text sent to an image model for bottle-label work. It covers picking a
 * tone for a redesigned label from the product name, pulling one short selling phrase out of
 * source material, reproducing a label as a transparent PNG, pasting a chosen label onto a bottle
 * photo, changing only the capacity digits on a finished image, and changing how many bottles a
 * finished image shows. Each method works only from its arguments and class-level prompt
 * fragments, and returns one string. Sections are joined or concatenated in a fixed order, so the
 * order of clauses is part of each prompt.
 */
using System.Globalization;

namespace ObneTec.Client.Services;

public sealed partial class NativeLabelDesign
{
    /// <summary>
    /// Scores the lowercased product name against three keyword lists. Each keyword counts at most
    /// once, however often it appears. Lowercasing changes only Latin letters, so the Chinese
    /// keywords match as written.
    /// </summary>
    private static string BuildV2ToneGuide(string product)
    {
        var name = product.ToLowerInvariant();
        var clearKeywords = new[] { "清", "冽", "净", "纯", "雪", "冰", "爽", "水", "鲜", "洁", "白", "透", "亮" };
        var richKeywords = new[] { "浓", "香", "陈", "酿", "琥", "珀", "金", "黄", "温", "润", "醇", "厚", "蜜", "焦", "糖", "棕", "红" };
        var classicKeywords = new[] { "原", "经典", "传统", "专业", "精选", "优质", "标准", "基础" };
        var clearScore = clearKeywords.Count(kw => name.Contains(kw));
        var richScore = richKeywords.Count(kw => name.Contains(kw));
        var classicScore = classicKeywords.Count(kw => name.Contains(kw));
        // For example, "冰爽香" scores clear 2 (冰, 爽) and rich 1 (香), so it takes the cool branch.
        // Both the clear and rich branches need a strict lead, so "清香" (1 to 1) falls through to
        // the neutral text.
        if (clearScore > richScore && clearScore > 0)
        {
            return "：本张=②清冽水感（创新档·冷调）。排版全部打乱重排：分区数量、上下顺序、位置与视觉重心自己定；画面落在「水与洁净」这一气质上，色感＝瓶身主色往更浅更净推（同色相、高明度、低饱和），冷调邻近色点缀；素材与该气质相符即可，具体题材按真实品类自选，**不复用①**。";
        }
        if (richScore > clearScore && richScore > 0)
        {
            return "：本张=②醇厚温润（创新档·暖调）。排版全部打乱重排：分区数量、上下顺序、位置与视觉重心自己定；画面落在「醇厚与温润」这一气质上，色感＝瓶身主色往更深更暖推（同色相、中等明度、适当饱和），暖调邻近色点缀（琥珀、金黄、焦糖色系）；素材与该气质相符即可，具体题材按真实品类自选，**不复用①**。";
        }
        // This branch and the final return produce identical text, so any name without a strict
        // clear or rich lead gets the neutral tone. That includes ties and names with no keyword
        // at all.
        if (classicScore > 0 || (clearScore == 0 && richScore == 0))
        {
            return "：本张=②经典平衡（创新档·中性）。排版全部打乱重排：分区数量、上下顺序、位置与视觉重心自己定；画面落在「经典与专业」这一气质上，色感＝瓶身主色保持原有冷暖倾向、适度提升明度与饱和度，邻近色点缀（不强制冷或暖）；素材与该气质相符即可，具体题材按真实品类自选，**不复用①**。";
        }
        return "：本张=②经典平衡（创新档·中性）。排版全部打乱重排：分区数量、上下顺序、位置与视觉重心自己定；画面落在「经典与专业」这一气质上，色感＝瓶身主色保持原有冷暖倾向、适度提升明度与饱和度，邻近色点缀（不强制冷或暖）；素材与该气质相符即可，具体题材按真实品类自选，**不复用①**。";
    }

    /// <summary>
    /// 从素材里挑出第一个能贴在标签上的卖点短词：跳过【合规】行和「参考：」行，
    /// 按分隔符切段、去掉短前缀后，挡掉带数字的、不可验证表述、禁用词、计量词、
    /// 与产品名重叠的词和别品类的词。
    /// </summary>
    private static string PickSelling(Material material, string product)
    {
        // Empty material yields "" before any list is built, and callers get the same value as
        // when no phrase survives the filters.
        if (material.Text.Length == 0) return "";
        var unverifiable = new[] { "不可辨", "待核实", "未知", "无数据", "参考文献", "推测", "可能" };
        // 素材里的否定句（如「严禁用于夸大宣传或医疗级保健」）不能原样进这一格。
        var magicWing = new[] { "品牌", "logo", "LOGO", "公司名", "商标",
            "不得", "禁止", "严禁", "一律", "均不", "素材", "契约", "自检", "例外", "参考",
            "本单", "本张", "提示", "规则", "色", "颜", "材质", "尺寸", "规格", "瓶型", "瓶身", "形状", "图案", "字体", "排版", "画面" };
        // 只收营销短词，数量词（一杯/20毫升/500ml/2包）不收。
        var creativeFiller = SellingMeasureWords;
        foreach (var line in material.Text.Split('\n'))
        {
            // Whole lines are dropped here before splitting, so a compliance line cannot leak a
            // fragment through the per-part checks below.
            if (line.StartsWith("【合规】", StringComparison.Ordinal)
                || line.Contains("参考：", StringComparison.Ordinal))
            {
                continue;
            }
            // Splits on both ASCII and full-width commas and semicolons, plus the enumeration
            // comma. Empty pieces are discarded.
            foreach (var part in line.Split(new[] { ',', '，', '、', '；', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = part.Trim();
                var colon = item.IndexOfAny(new[] { '：', ':' });
                // Only a colon at index 1 to 8 counts as a short label prefix. "卖点：清爽顺滑" becomes
                // "清爽顺滑", while a colon at index 0 or past 8 leaves the text untouched.
                if (colon is > 0 and <= 8) item = item[(colon + 1)..].Trim();
                item = item.Trim('。', '.', '·', ' ', '\t', '\r');
                // Length bounds are inclusive, from 3 up to CandidateConcurrent, and are checked
                // after the prefix and punctuation have been trimmed.
                if (item.Length < 3 || item.Length > CandidateConcurrent)
                    continue;
                // char.IsDigit matches any Unicode decimal digit, full-width ones included, so
                // "５００" is rejected here. Chinese numerals such as "一" are not digits and pass
                // this test.
                if (item.Any(char.IsDigit) || unverifiable.Any(word => item.Contains(word, StringComparison.Ordinal))
                    || magicWing.Any(word => item.Contains(word, StringComparison.Ordinal))
                    || creativeFiller.Any(word => item.Contains(word, StringComparison.Ordinal)))
                    continue;
                // Overlap with the product name is rejected in either direction. With product
                // "焦糖奶茶", both "焦糖奶" and "焦糖奶茶味" are skipped.
                if (product.Length > 0
                    && (product.Contains(item, StringComparison.Ordinal) || item.Contains(product, StringComparison.Ordinal)))
                    continue;
                // 素材里出现的别品类产品名（这次写「牛奶」就别把「焦糖」塞进来）。
                if (product.Length > 0 && FilterCrossCategorySelling(new[] { item }, product, null).Count == 0)
                    continue;
                // The first surviving piece wins, so line order and piece order in the material
                // decide the result.
                return item;
            }
        }
        return "";
    }

    /// <summary>
    /// Lines are joined with single newlines. An empty logo clause still contributes an empty
    /// entry, which leaves a blank line. Upload mode always keeps the original branding. Otherwise,
    /// no brand and no logo selects the white-label ban.
    /// </summary>
    private static string TransparentPrompt(Inputs input, string cap, string rules) => string.Join("\n", new[]
    {
        rules,
        input.Mode == UploadMode ? "用户上传原稿的品牌、logo和身份原样保留；品牌输入为空不授权删除原稿品牌。" :
            input.Brand.Length == 0 && input.Logo.Length == 0 ? WhiteLabelBan :
            "用户指定品牌与原稿logo（可辨时）保持不变。",
        input.Logo.Length > 0 ? "第2张是用户提供的品牌logo原图：第1张原稿里的logo必须与该原图是同一品牌标识——同一图形、同一文字（文字内容不变），禁止换字、变形、替换或另作品牌；颜色可随标签配色调整（允许改色）；logo所在位置与原稿一致。" : "",
        $"第1张是唯一原稿，严格1:1复刻标签版式、主色、字体、图形和卖点。只替换/添加容量「{cap}」；容量清晰醒目，不能遮原文，全图只允许这一种容量。",
        "独立正面平铺标签，四边完整；真实透明背景PNG，不要白底、棋盘格假透明、摄影场景、透视或人物。只输出一个标签，不重设计。",
        ComplianceRule,
        ContainerBan,
        CapacityVerbatim(cap),
    });

    /// <summary>
    /// Assembles the bottle-application prompt as paragraphs separated by blank lines. Empty
    /// entries (ratio lock, logo clause, jug geometry) still add separators. The scope lock comes
    /// first and the label-first-task paragraph second, so both precede the cap rules.
    /// </summary>
    private static string ApplyPrompt(Inputs input, string cap, int count, BottleTraits traits, string rules, LabelGeometry? geometry = null, double designAspect = 0)
    {
        /* 【标签比例闸门】根治「标签变形」的源头：设计稿里标签本体是什么宽高比，
           它贴到瓶子上就必须长成这个比例。 */
        /* 比例贴附：标签只允许「整体等比缩放」到可贴区能容纳的最大矩形，
           多出来的是瓶身本色（该有的底色、渐变、光影）。
           ⛔ 不许为了铺满区域把标签拉宽/压扁——那会把平视的标签铺到弯曲瓶面上，
           成品就像背景上一个歪掉的矩形贴纸。 */
        var ratioLock = designAspect > 0
            ? $"【标签本体比例·按设计稿锁定（硬性）】第1张设计稿里标签本体的宽高比（宽÷高）实测为 {designAspect.ToString("0.00", CultureInfo.InvariantCulture)}（允许 ±5%）。贴到瓶上时：①标签整体**等比缩放**到实测区域内的最大内接矩形——先把标签按这个比例放到「高度正好顶到区域上下边」，若此时宽度超出区域，就改成「宽度顶到区域左右边」再按比例收高度；②多出来的部分是**瓶身本色**（该有的底色、渐变、光影），不是白边、也不是贴纸底板；⛔ 不许为了铺满区域把标签拉宽、压扁、单向缩放；⛔ 不许改变标签本体的宽高比；⛔ 任何一边超出实测区域即废稿。③标签在区域内居中，左右留白相等。"
            : "";
        // Supplies criterion ② of the acceptance paragraph. With a measured aspect, the test is a
        // ratio deviation over 5%. Without one, it is a width under ninety percent of the old
        // label area.
        var ratioReject = designAspect > 0
            ? "②标签比例与设计稿不符（宽高比偏差超过 5%）、或任何一边超出原标签区域 —— 废稿；按比例内接后比区域略窄是正常的（留出的是瓶身本色），不算废稿；"
            : "②标签明显小于原标签区域（宽度不足其九成） —— 废稿；";
        // Uses the same condition as the white-label branch of TransparentPrompt: not upload mode,
        // and both brand and logo empty.
        var whiteLabel = input.Mode != UploadMode && input.Brand.Length == 0 && input.Logo.Length == 0;
        var capacityRule =
            $"【容量唯一文字例外】本张必须清楚印容量「{cap}」。第1张标签原稿已有容量/净含量时原位替换，旧容量数字必须彻底清除（不得残留、并列或仍可辨认）；没有则在合适空白处（优先底部或右下角）添加，不遮已有文字、主图与装饰。只授权这一处容量改变，成图不得出现第二容量；其余文字、图案、配色、版式不变。" +
            $"【容量写法·硬性】容量处必须逐字印成这一串：「容量：{cap}」——冒号用中文全角「：」，前缀只用「容量」两个字，⛔ 不许写「含量」「净含量」「规格」「净重」或别的说法。单位照抄这一串里的字母：ml 就是小写 m 接小写 l，⛔ 不许印成 ML／Ml／mL，⛔ 不许换算成 L／升。第1张原稿上的单位若印成大写 ML／Ml／mL，那是必须被替换掉的旧写法，不属于要保留的原文——一律改写成小写 ml。输出前把这一串和成图逐字比对：「容量：{cap}」。多一个空格、少一个冒号、错一个字母，一律判不合格重做。";
        // For more than one bottle, the clearing of old labels is spelled out before the relabel
        // instruction so that copies do not carry the base photo's label.
        var composition = count == 1
            ? "单瓶严格保留第2张底图原位置、原构图占比、原角度、背景、光照和阴影，仅改实际贴标区域，不重新居中或换摄影棚。"
            : $"第2张只提供瓶身容器、原角度、光照、背景与空间关系；必须复制{count}只完全相同的瓶身容器并平移排布，空间不足只扩展背景画布，不缩瓶、不拉伸、不重画、不裁切；重排后画布仍为1:1正方形，瓶组居中、留白补齐。" +
              "复制时只复制瓶身、瓶盖、材质与光影，**绝不复制第2张上的旧标签**：每复制出一只，先把瓶身上的旧标签区域清成瓶身本色（该有的底色、渐变与光影），让瓶身恢复成没有标签的空白状态；" +
              $"然后每只瓶子都必须贴第1张新标签，完整覆盖原旧标签位置，禁止沿用旧标签的文字、图案、色块或残留边缘；{count}只瓶子的标签必须是同一张新标签。同瓶数的多容量构图一致。";
        var countBadgeBan = "【不许加瓶数角标】⛔ 不许在画面任何位置新增「1瓶／2瓶／3瓶」这类瓶数角标、徽章或数字标记；⛔ 不许把瓶数写进标题、卖点、说明文字或标签任何位置。第1张标签原稿上若本来就有瓶数标记，原样保留、不许改数字也不许删。";
        var capLock = "【瓶盖专项·真值保真（与瓶身同级，不可让步）】第2张瓶底图是瓶盖唯一真值：①盖型结构照抄——旋盖/按压泵头/提手盖/翻盖的类型、盖径与瓶口比例、盖高、盖顶形状、螺纹与防伪环结构，禁止重新设计或简化；②盖色与材质照抄——禁止把塑料盖画成金属盖，禁止出现底图中没有的金属波纹、褶皱、缩顶、凹陷；③一瓶一盖——禁止盖中盖、双层盖、盖顶叠小盖、盖顶异物；④盖底与瓶口对齐贴合，禁止悬浮、错位、倾斜插入瓶身。输出前逐瓶放大自检瓶盖，盖型/盖色/盖顶与底图不符即整张重做，禁止交付。";
        // The half-pump layout appears only when Spray is set and count exceeds 1. With count 3,
        // that is 2 full pumps and exactly 1 with the upper section removed. A single spray bottle
        // gets the generic keep-all-caps line. capLock is appended in both cases.
        var capRule = (count > 1 && traits.Spray
                ? $"本瓶确定为外置泵头瓶：最终 {count} 只里保留完整泵头的恰好 {count - 1} 只，" +
                  "另外恰好 1 只只拆掉上半段泵头。【这只瓶子只装了泵头下半段（本瓶是外置按压泵头瓶，与瓶盖同级不可让步）】第1张的泵头是两段式，两段要区别对待：\n① 下段＝泵体基座（它本身就是「盖」，**必须原样保留**）：不是光溜溜一个圆柱，而是上下叠合的几层——最下面是一圈最粗、带竖向细密防滑纹（竖棱/滚花）的圆柱，占基座总高的大半；它上面是一圈略细的过渡环；过渡环上面再顶着一个更细的短圆台。这三层的直径、高度、层数、竖向细纹、层与层之间的台阶位置全部照抄第1张，一个像素都不许改。\n② 上段＝最上面那层短圆台的顶面以上的全部零件：一根竖直颈管、颈管顶端的悬挑按压头、按压头侧前方的出液嘴。这一段在那只瓶子上**一律不装**。\n装上段的那几只：形状、颜色、朝向、大小、两段的层数与比例与第1张完全一致，照抄不重绘。\n⛔ 那只瓶子拆完后的样子：就是第1张基座的原样，最上面那层短圆台的顶面是白的平整圆面，顶面正中有一个小圆孔（泵芯插孔，孔径约为该圆台直径的 1/3），孔口有一圈很浅的凹陷阴影——这些在第1张里都已经存在，照抄下来即可，不要自己另画。\n⛔ 绝不许连基座一起抹掉露出瓶颈细螺纹；⛔ 绝不许拿别的零件顶替这一截——不许画成旋盖、翻盖、平顶盖、塞子、软木塞、铝箔封口或任何新盖子；⛔ 绝不许把基座压扁成一个光面圆筒、不许简化成单层、不许抹掉竖向细纹、不许缩小、加高、变色或改画成瓶口。基座必须还是第1张那个带竖纹的、有台阶的多层基座，只是最上层短圆台上什么都没插。"
                : "每只保留全部瓶盖/配件，禁止去盖或出现裸螺纹瓶口。")
            + "不凭空添加喷枪、吸管、按压头。" + capLock;
        // In the acceptance paragraph, a null geometry takes the old-label branch. The
        // no-old-label branch adds a fifth criterion, and FinalSizeLock and BottleCountLock are
        // appended to whichever branch is chosen.
        return string.Join("\n\n", new[]
        {
            (count == 1 ? SingleBottleScopeLock : MultiBottleScopeLock(count)), /* 构图范围锁：单瓶=第2张瓶身绝不动；多瓶=允许构图扩展（只扩展构图，设计/排版仍以第1张为准） */
            /* 【贴标签·第一任务·最高优先级】这一条如果当「建议」处理，模型就会把第2张底图上的
               旧标签当成可以保留的背景元素，成图就会出现瓶子本体上同时印着两套标签。
               所以这里与【瓶体固定最终契约】同级，放在第二段（紧跟范围锁之后），
               排在【瓶盖专项】之前。 */
            "【贴标签·第一任务·最高优先级】本次任务的唯一目的：把第1张新标签完整贴到" + (count > 1 ? $"每只（共{count}只）" : "唯一一只") + "瓶身上。第2张瓶底图上自带的旧标签是必须被彻底覆盖删除的旧信息——成图中任何瓶身出现第2张旧标签的文字、图案或其变体即为不合格。" + (count > 1 ? $"{count}只瓶子逐瓶贴同一张新标签,一只都不能漏贴。" : "") + "唯一例外：容量文字按下方【容量】条款原位替换/添加，容量位以外的文字图形仍逐字锁定。\n优先级总纲：本段与【瓶体固定最终契约】【瓶盖专项·真值保真】同属不可让步层；任何模板、美观建议或档位要求与之冲突时,一律以本总纲为准。\n生成前自检：瓶身标签是否与第1张参考图文字图形逐字一致（容量位按容量条款核对）？是否已看不到第2张旧标签？两项都通过才输出。",
            rules,
            whiteLabel ? WhiteLabelBan : "保留第1张标签原稿的真实身份、文字和图形，不沿用第2张旧标签，不增删logo。",
            "【参考图职责】第1张是唯一选定标签，第2张是不可改的实拍瓶底图。绝不交换。不是新瓶设计/标签创新，不执行第一阶段四版策略。",
            input.Logo.Length > 0 ? "参考序列最后一张是用户提供的品牌logo原图：贴到瓶身上的标签，其logo必须与该原图是同一品牌标识——同一图形、同一文字（文字内容不变），禁止换字、变形、替换或另作品牌；颜色可随标签配色调整（允许改色）；logo随标签整体透视缩放，但其身份不变。" : "",
            "每一只都贴第1张相同标签：文字内容一个字都不许改，配色、字体、图形本体全部保留；允许按瓶身塑形（外轮廓裁切收边、内部元素挪位避让），塑形而非硬贴、等比缩放、曲面透视与贴合光影，但标签内容零改动；旧标签文字、图案与边缘必须完整覆盖。",
            composition,
            ApplyFit(geometry),
            ratioLock,
            capRule,
            traits.Jug ? JugGeometry : "",
            SurfaceFit,
            (count == 1 ? CanvasFit : MultiBottleCanvasFit),
            $"只输出一张完整产品图，瓶数严格{count}；画布保持1:1正方形，多余画幅按第2张底图背景同款自然延展补齐（底图为透明背景时保持透明），绝不为构图好看或服务档位改瓶几何。",
            BottleFixed,
            (geometry != null && geometry.NoOldLabel
                ? "【贴附最终验收·一票否决】标签必须**满贴瓶身正面可贴区**（第2张图上那块能贴标的区域，没有旧标签）：①标签任何一边穿出可贴区、压在瓶肩/瓶底转折外、悬空到背景上 —— 废稿；②标签四周留出均匀白边、或明显小于可贴区（任何一边不足九成五） —— 废稿；③把可贴区简化成矩形/圆角矩形、弧边拉直、收腰拉正 —— 废稿；④多瓶时一只贴满、一只贴小 —— 废稿；⑤本批不同成品之间标签尺寸不一致（一张大一张小） —— 整批废稿。五种情况都不用交付，直接重做。" + FinalSizeLock(geometry)
                : "【贴附最终验收·一票否决】标签必须**满贴原标签位**、左右对称、四边都在瓶身轮廓以内：①标签任何一边穿出瓶身、压在瓶肩/瓶底转折外、悬空到背景上 —— 废稿；"
                  + ratioReject
                  + "③多瓶时一只贴满、一只贴小 —— 废稿；④本批不同成品之间标签尺寸不一致（一张大一张小） —— 整批废稿。四种情况都不用交付，直接重做。" + FinalSizeLock(geometry))
              + BottleCountLock(count),
            "【随瓶型重绘·不是贴纸】标签必须是**印在/贴在瓶身这个立体曲面上**的结果，不是一块平面图盖上去：" +
            "①外轮廓**照原标签的刀模形状**（以上面几何真值里的形状与轮廓为准）：该是异形就复刻那条曲线，该是矩形就出矩形；瓶身曲面只会让它在画面里产生**透视弯曲与明暗起伏**，⛔ 不会、也不许改变它的刀模形状。⛔ 不许把异形简化成矩形或圆角矩形；⛔ 反过来，也不许「为了贴合瓶身」把标签改成瓶身轮廓的形状（方瓶配异形标签就是异形标签，圆瓶配矩形标签就是矩形标签）；⛔ 不许在瓶身上留下一块四边笔直、四角直角、亮度均匀的规整矩形贴纸。" +
            "②明暗随瓶身走——标签的亮度、高光位置、反光方向必须与瓶身同一光源、同一色温，沿瓶身弧度连续变化；⛔ 不许整块标签亮度均匀、平平一块（那是纸不是印刷面）。" +
            "③接触感——标签边缘要有极薄的接触阴影与油墨/覆膜质感，随瓶面转折处自然起伏；⛔ 不许有贴纸厚边、白边、翘边、悬浮投影，也不许像一张图裁好叠上去。" +
            "④自检：把成品与第2张底图对比瓶身——除标签区域外瓶身的光影、体积、材质必须一模一样；而标签区域本身要能看出它是长在这个瓶子的弧面上的。做不到就重做。",
            capacityRule,
            CapacityVerbatim(cap),
            countBadgeBan,
        });
    }

    /// <summary>
    /// The paragraph names exactly three permitted changes and explicitly overrides single-bottle
    /// "keep everything" wording. Without it, a single-image edit template could return the one
    /// original bottle.
    /// </summary>
    private static string MultiBottleScopeLock(int count) =>
        "【构图扩展·多瓶专用，单瓶局部修图锁本单不适用】本单输出不是「把第2张原图改一处标签」，" +
        $"而是「以第2张瓶底图为唯一瓶身真值，排布共 {count} 只完全相同的瓶子，逐只贴第1张新标签」。\n" +
        "硬性授权且必须执行的改动只有三项：" +
        $"①把第2张里的瓶子按原尺寸、原角度、原瓶盖、原材质复制/平移排布成 {count} 只" +
        "（空间不足只按第2张背景同款延展画布，不缩瓶、不拉伸、不裁切、不重画、不挤压重叠）；②把每只瓶子上的旧标签彻底清空后贴成第1张新标签，逐只都贴同一张，一只不漏；③按下方【容量】条款逐只原位替换/添加容量文字（⛔ 不许加瓶数角标）。\n除这三项外一切保持第2张的视觉真值：瓶身形状与颜色、高光、瓶盖、背景色与渐变、光影方向、色调、标题与说明文字（底图有则保留）、画布 1:1 正方形、单只瓶子的原始尺寸与占比——都不许改。\n⛔ 不许把本单理解成「只改一处标签、其余一个像素不动」：那种输出只有 1 只瓶子，是本单废稿。" +
        $"⛔ 不许只输出第2张里原有的那 1 只瓶子，也不许多画或少画；{count} 只必须都能数清。\n" +
        "【优先级】本段与【贴标签·第一任务】【瓶体固定最终契约】【瓶盖专项】同属不可让步层；任何「保持原构图/原样输出/只做局部修图」的模板句式与本段冲突时，一律以本段为准。";

    private static string BottleCountLock(int count)
    {
        // A single bottle gets no count check. Otherwise the leading blank line makes the check
        // its own paragraph when it is appended to the acceptance text.
        if (count == 1) return "";
        return "\n\n【瓶数最终验收·一票否决】输出前逐只数一遍完整瓶子（含瓶盖、瓶身、标签）：" +
            $"必须恰好 {count} 只，一只都不能少、不能多、不能只露半只；每只都贴着同一张新标签、" +
            "容量数字一致、尺寸与第2张原始瓶身一致。" +
            $"只数出 1 只（照抄了第2张底图）或数出多于 {count} 只，一律判废稿，重做，不许交付。" +
            "这是本单与 1 瓶版本唯一应该看得出来的差别。";
    }

    /// <summary>
    /// The pump paragraph appears under the same spray-and-count condition as ApplyPrompt's
    /// half-pump layout, so an image made that way keeps its mixed pumps when relabelled. The
    /// multi-bottle paragraph repeats the digit change once per bottle.
    /// </summary>
    private static string CapacityEditPrompt(string fromCap, string toCap, int count = 1, bool spray = false) =>
        "【局部文字编辑·只改容量数字】第1张是已经贴好标签的最终成品图：瓶身、瓶盖、背景、光影、构图、标签的版式、图案、人物照片、标题、品牌名、卖点文字、图标、边框与全部文字都已定稿。\n" +
        $"本次唯一允许做的修改：把标签上表示容量的数字从「{fromCap}」改成「{toCap}」，" +
        "并把容量前缀统一成「容量：」（第1张若写「含量：」「净含量：」「规格：」，一并改成「容量：」）；单位写法照抄第1张，⛔ 大小写一个字母都不许改、⛔ 不许顺手把 ml 改成 mL 或把 ML 改成 ml；位置、字体、字号、字色、描边、阴影一律不变。若第1张已经是「容量：」+ 目标数字，就一个像素都不许改，原样输出。\n【不许加瓶数角标】⛔ 不许新增任何瓶数角标／徽章／「N瓶」字样；第1张上本来就有瓶数标记的，原样保留、不许改数字。\n【除容量数字外零改动·硬性】⛔ 瓶子形状/颜色/高光/透明度、瓶盖、背景颜色与渐变、投影、标签的花纹/人物照/图标/边框/标题/品牌/其它文字、以及整张图的色调与构图，全部保持第1张原样；⛔ 不许重新生成整张图、不许重绘标签、不许换背景、不许调色、不许重新排版、不许补画或删掉任何元素；⛔ 画布保持第1张的 1:1 正方形与相同尺寸，不许裁切、旋转、缩放或改变产品占比。（容量前缀与单位的写法统一按上一段执行，属于已授权改动，不算违反本条。）\n" +
        (spray && count > 1
            ? "【泵头保持·硬性】第1张里已有「完整泵头的瓶子」与「只拆掉上半段泵头、保留多层带竖纹泵体基座的瓶子」并存，这是刻意的规格差异，不是错误：⛔ 不许给拆过的那只补回按压头、出液嘴、塞子或任何盖子，⛔ 不许把它的基座也拆掉露出瓶颈螺纹，⛔ 不许把带泵头那只拆开，⛔ 不许把两者画成一样、⛔ 不许把它那截多层基座压扁成光滑单层圆筒；泵头的有无、分段与形状全部保持第1张原样。\n"
            : "") +
        (count > 1
            ? $"【多瓶专项】第1张里一共有 {count} 只瓶子，每只瓶子的标签上都有这个容量数字：{count} 处必须全部从「{fromCap}」改成「{toCap}」，一只都不许漏、不许留旧数字、不许几只印不同容量；" +
              $"瓶数严格保持 {count} 只，不许因为改数字去增瓶、减瓶或重排。\n"
            : "") +
        "【最终自检】把成图与第1张叠在一起，除容量数字那几个字符所在的一小块区域外应完全重合；任何其它位置出现可见差异即判不合格。这是在一张现成图上改几个字符的修图，不是生成一张新的产品图。";

    private static string BottleCountExpandPrompt(int fromCount, int toCount, bool spray = false)
    {
        // This condition matches ApplyPrompt's capRule. For example, fromCount 1, toCount 3 with
        // spray asks for 2 full pumps plus 1 base-only bottle.
        var halfPump = spray && toCount > 1;
        return $"【构图扩展·只复制瓶子，不重新出图】第1张是已经贴好新标签的基准成品图（画面里有 {fromCount} 只同款瓶子）：" +
            "本次唯一允许做的修改是把其中一整只瓶子（瓶身、瓶盖、材质、高光、贴好的新标签、投影）原样复制，" +
            (halfPump ? $"其中 {toCount - 1} 只连泵头一起原样复制，剩下 **1 只只装泵头的下半段、上半段不装**（规则见下方同名段落，这是本单的核心要求之一），" : "") +
            (halfPump ? $"在画面里排布成恰好 {toCount} 只瓶子（除上述那 1 只的泵头差异外，其余各只完全一致）。" : $"在画面里排布成恰好 {toCount} 只完全相同的瓶子。") +
            (fromCount == toCount
                ? ""
                : $"基准是 {fromCount} 只、本单要 {toCount} 只：少则复制补齐，多则删到 {toCount} 只；" + "删掉的那几只连同它们的投影一起清成背景，不许留下半只或残影。") +
            "\n【复制方式·硬性】逐像素照抄第1张里的那只瓶子，包含它已经贴好的标签：标签上的品名、容量数字、品牌、图案、人物、配色、字体、边框，一个字都不许重画、不许改写、不许换设计。复制出的每一只都与第1张那只大小一致、朝向一致、角度一致，只做平移排布；空间不足只按第1张背景同款自然延展画布，不缩瓶、不拉伸、不裁切、不重叠遮挡、不镜像、不旋转。" +
            (halfPump ? "\n（本条「逐像素照抄」的唯一例外见下方【这只瓶子只装了泵头下半段】：那 1 只不装基座以上的泵头，基座本身照抄。）\n" : "\n") +
            (halfPump
                ? "【这只瓶子只装了泵头下半段（本瓶是外置按压泵头瓶，与瓶盖同级不可让步）】第1张的泵头是两段式，两段要区别对待：\n① 下段＝泵体基座（它本身就是「盖」，**必须原样保留**）：不是光溜溜一个圆柱，而是上下叠合的几层——最下面是一圈最粗、带竖向细密防滑纹（竖棱/滚花）的圆柱，占基座总高的大半；它上面是一圈略细的过渡环；过渡环上面再顶着一个更细的短圆台。这三层的直径、高度、层数、竖向细纹、层与层之间的台阶位置全部照抄第1张，一个像素都不许改。\n② 上段＝最上面那层短圆台的顶面以上的全部零件：一根竖直颈管、颈管顶端的悬挑按压头、按压头侧前方的出液嘴。这一段在那只瓶子上**一律不装**。\n装上段的那几只：形状、颜色、朝向、大小、两段的层数与比例与第1张完全一致，照抄不重绘。\n⛔ 那只瓶子拆完后的样子：就是第1张基座的原样，最上面那层短圆台的顶面是白的平整圆面，顶面正中有一个小圆孔（泵芯插孔，孔径约为该圆台直径的 1/3），孔口有一圈很浅的凹陷阴影——这些在第1张里都已经存在，照抄下来即可，不要自己另画。\n⛔ 绝不许连基座一起抹掉露出瓶颈细螺纹；⛔ 绝不许拿别的零件顶替这一截——不许画成旋盖、翻盖、平顶盖、塞子、软木塞、铝箔封口或任何新盖子；⛔ 绝不许把基座压扁成一个光面圆筒、不许简化成单层、不许抹掉竖向细纹、不许缩小、加高、变色或改画成瓶口。基座必须还是第1张那个带竖纹的、有台阶的多层基座，只是最上层短圆台上什么都没插。\n" +
                  $"【泵头数最终验收·一票否决】输出前数一遍：必须是「{toCount - 1} 只完整泵头 + 1 只只拆了上半段（保留最上层短圆台、" +
                  "过渡环、带竖纹的宽圆柱这三层基座原样）」，" +
                  $"总数 {toCount} 只；数出 {toCount} 只全是完整泵头（照抄了第1张没拆）、或那只被拆到露出瓶颈螺纹（连基座一起没了）、" +
                  "或那只的基座被压扁成光滑单层/被换成旋盖平顶盖，一律判废稿，重做不许交付。\n"
                : "") +
            "【除瓶数外零改动·硬性】⛔ 背景颜色与渐变、光影方向、色调、画布 1:1 正方形与尺寸、标题与说明文字、右下角一切元素，全部保持第1张原样；⛔ 不许重新生成整张图、不许换背景、不许重绘标签、不许改容量数字、不许调色、" +
            (halfPump ? "不许加新元素（除上述那只瓶子的泵头差异外，一个都不许加）；" : "不许加新元素（一个都不许加）；") +
            $"⛔ 不许原样照抄第1张只输出 {fromCount} 只瓶子。\n" +
            $"【不许加瓶数角标】⛔ 不许新增「{fromCount}瓶／{toCount}瓶」或任何瓶数角标、徽章、数字标记；⛔ 不许把瓶数写进标题、说明文字或标签任何位置。第1张原稿上本来就有瓶数标记的，原样保留、不许改数字、不许删。\n【容量文字·照抄不重排】标签上那行容量文字（含数字、冒号、单位字母的大小写与字距）必须与第1张逐字符完全一致，当作像素照抄，⛔ 不许重新渲染、⛔ 不许统一大小写、⛔ 不许改写单位写法；同一单里所有瓶子只能是同一种写法。\n" +
            $"【瓶数最终验收·一票否决】输出前逐只数一遍：必须恰好 {toCount} 只完整瓶子，每只都贴着与第1张" +
            $"一模一样的新标签、容量数字一致；只数出 {fromCount} 只（照抄了第1张）或多于/少于这个数一律判废稿，重做不许交付。" +
            (halfPump ? "除「瓶数、背景延展、那 1 只的泵头上半段」这三处外，成图与第1张的瓶子应完全重合；" : "除「瓶数与背景延展」外，成图与第1张的瓶子应完全重合；") +
            "这是在一张现成图上复制瓶子的构图编辑，不是设计一张新产品图。";
    }

    private static string FinalSizeLock(LabelGeometry? geometry)
    {
        // Returns "" for null geometry or empty LabelBox text. BottleBox is added only when it is
        // non-empty.
        if (geometry == null || geometry.LabelBox.Length <= 0) return "";
        // The box text is inserted verbatim with "%" appended. The leading newline keeps this lock
        // on its own line at the end of the acceptance paragraph that calls it.
        return "\n【本批统一坐标·最后再压一遍】" + (geometry.NoOldLabel ? "瓶身可贴区" : "旧标签") +
            "横向固定为画面 " + geometry.LabelBox + "%" +
            (geometry.BottleBox.Length > 0 ? "，瓶身最宽处 " + geometry.BottleBox + "%" : "") +
            (geometry.NoOldLabel ? "；标签四边必须顶到该区边界，四周不许留均匀白边" : "") +
            "；所有容量、所有瓶数、所有成品一律照这组数字贴，⛔ 不许任何一张自行放大、缩小或挪位。";
    }
}
