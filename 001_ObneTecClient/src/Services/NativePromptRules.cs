/*
 * Builds the raw material for short-video product-ad prompts and checks the generated scripts
 * afterwards. Character, outfit, scene and story seeds are drawn at random from fixed pools
 * through Random.Shared. A role label can first be resolved by ResolveRole into a RoleDirection,
 * which then narrows those draws: its Outfit replaces the random wear, its SceneFamily the place
 * list, and its Family the story cores. LoadKnowledgeBase reads markdown files under a folder and
 * splits a character budget between root-level files and the best-ranked subfolder cases. The
 * option helpers turn configured labels into prompt text, or throw when the label no longer
 * resolves. After generation, the validators scan the output line by line and return lists of
 * issue or warning strings, and RepairPrompt wraps those issues and the draft into a follow-up
 * request; no field is written after initialization in this code.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObneTec.Client.Services;

/// <summary>
/// 原生生成底板：角色 / 人设 / 场景 / 故事种子、知识库加载，以及成品复核规则。
/// </summary>
public static class NativePromptRules
{
    /// <summary>
    /// Default knowledge-base folder. LoadKnowledgeBase and EnumerateKnowledgeFiles return empty
    /// results when the path they get is blank or the folder does not exist, so a machine without
    /// it gets no knowledge text rather than an error.
    /// </summary>
    public const string DefaultKnowledgeBasePath = "E:\\抖音爆款编导知识库";
    /// <summary>
    /// PlatformDescription looks up this exact label; a platform label missing from
    /// PlatformDescriptions is returned unchanged as its own description.
    /// </summary>
    public const string DefaultPlatform = "抖音";
    public const string DefaultRatio = "9:16 竖屏";
    /// <summary>
    /// Sentinel formula label: ResolveOption returns an empty string for it under the "formulas"
    /// key, so no formula body is added to the prompt.
    /// </summary>
    public const string DefaultFormula = "（不指定公式 · 自由生成）";
    public const string Formula10SecondAd = "10秒强广告专用";

    // 选项模型：每个选项是 {label, desc, content}，content 即要拼进提示词的正文
    public const string RandomRole = "随机";
    /// <summary>
    /// ResolveOption passes both role sentinels back unchanged for "role_options", and IsRolePinned
    /// treats both as not pinned. The custom label contains none of ResolveRole's keywords, so it
    /// falls through to the unknown branch.
    /// </summary>
    public const string CustomRole = "自定义（见素材）";
    /// <summary>
    /// LiquidActionRule and LiquidActionWarnings return nothing for this label, and ResolveOption
    /// returns empty for it under "liquid_options".
    /// </summary>
    public const string DefaultLiquid = "不指定";
    /// <summary>
    /// The plain-speech dialect. ResolveOption tolerates it being missing from the configuration or
    /// having no body by returning empty instead of throwing, and DialectCoverage skips checking
    /// it.
    /// </summary>
    public const string DefaultDialect = "普通话";
    /// <summary>
    /// IsRandomDialect accepts both the current and the legacy random label. Both pass through
    /// ResolveOption unchanged, are dropped from RandomCandidates for "dialect_options", and are
    /// exempt from DialectCoverage.
    /// </summary>
    public const string RandomDialect = "随机方言（根据提示词场景）";
    public const string LegacyRandomDialect = "随机（每次随机不同地区）";

    /// <summary>
    /// Family given to labels that match no keyword group. PickStorySeed treats it like an unpinned
    /// role and picks a story by product category.
    /// </summary>
    public const string RoleFamilyUnknown = "unknown";

    /// <summary>
    /// Methodology budgeting. Each root-level file first gets an equal share of the methodology
    /// budget, clamped to 100..this floor cap. Any leftover is then shared among longer files, up
    /// to KnowledgeMethodologyCharCap each. TotalCap over KnowledgeTotalCharCap (24000/30000) fixes
    /// the 80% methodology share.
    /// </summary>
    private const int KnowledgeMethodologyFloorCap = 1400;
    private const int KnowledgeMethodologyCharCap = 6000;
    private const int KnowledgeMethodologyTotalCap = 24000;
    /// <summary>
    /// Per-case character cap. Only the first KnowledgeCaseMaxFiles paths from RankKnowledgeCases
    /// are read.
    /// </summary>
    private const int KnowledgeCaseCharCap = 2000;
    private const int KnowledgeCaseTotalCap = 6000;
    private const int KnowledgeCaseMaxFiles = 3;
    /// <summary>
    /// Upper clamp for the caller's totalCap; the lower clamp is 1000.
    /// </summary>
    private const int KnowledgeTotalCharCap = 30000;
    /// <summary>
    /// Default total budget. For example, 8000 splits into 8000*24000/30000 = 6400 for methodology
    /// and 1600 for cases.
    /// </summary>
    public const int KnowledgeDefaultTotalCap = 8000;

    /// <summary>
    /// Appended after whichever specific liquid rule LiquidActionRule picks. Its heading tells the
    /// model this section wins where the two conflict.
    /// </summary>
    private const string LiquidCommonRules = "【液体动作 · 通用铁律（所有方式都适用，与上面那节冲突时以本节为准）】\r\n- **液流必须一头连着出口、一头落在目标里**：中间不许断、不许悬空、不许错位、不许穿过任何物体。\r\n- **液体只受重力**：从上往下，接近竖直；⛔ 不许向上飞、横着飘、停在半空。\r\n- **先开再倒**：必须写出「打开」的动作（拧盖／掀翻盖／拔塞／按泵／扣扳机）；\r\n  ⛔ 不许盖着盖子、锁着泵头就出液。\r\n- **产品不许形变**：瓶身不许被捏扁捏凹、标签不许移位糊掉、泵头喷嘴结构不许变。\r\n- **不许互相穿插**：手不许穿进瓶身、瓶身不许穿进手指、瓶口不许穿进容器壁。\r\n- **液流前后一致**：粗细、颜色、透明度从头到尾一样；⛔ 不许中途变色、突然变粗、断流后又冒出来。\r\n- **一个镜头只做一次「开始→停」**：⛔ 不许同一个镜头里倒两次、喷两轮。\r\n- **收尾要停干净**：瓶口回正、泵头回弹、喷嘴停喷，允许挂一滴落下。\r\n- **镜头只许固定或缓慢推近**：⛔ 不许环绕、甩镜、转瓶；一个液流镜头必须连续拍完，不许剪在半空。\r\n- **至少两个机位**：中景交代「谁在操作、往哪倒」，近景或特写交代「从出口到落点」的连续液流。";

    /// <summary>
    /// The pattern matches either a currency word or symbol on its own, or an amount (Arabic
    /// number, Chinese numerals, 几, 大几 or 上) followed by 元, 块钱 or 块. The negative lookahead rejects
    /// a unit followed by one of the listed nouns, so "两块抹布" (two cloths) is not flagged while
    /// "两块钱" is.
    /// </summary>
    private const string CurrencyPattern = "(?:人民币|RMB|¥|￥)|(?:\\d+(?:\\.\\d+)?|[零〇一二三四五六七八九十百千万两]+|几|大几|上)\\s*(?:元|块钱|块)(?!抹布|布|海绵|肥皂|香皂|毛巾|砖|地|板|石头|冰|肉|蛋糕|饼|儿|砖头)";

    /// <summary>
    /// Result of ResolveRole. Family drives story selection and RolePrefersFemale. Cast is prompt
    /// text. SceneFamily switches places only for store/studio/kitchen/costume; home and auto keep
    /// the product-based choice. An empty Outfit makes PickOutfitSeed fall back to random home
    /// wear. Solo marks single-presenter roles.
    /// </summary>
    public sealed record RoleDirection(
        string Label,
        string Family,
        string Cast,
        string SceneFamily,
        string Outfit,
        bool Solo);

    /// <summary>
    /// 把「角色方向」映射成一段可以覆盖 LLM 人设套路的硬约束：
    /// 只给身份与关系，并给出负向约束（「不许写成 X」）；未识别的方向不套用固定身份。
    /// </summary>
    public static RoleDirection ResolveRole(string label)
    {
        // A null label is matched as empty. Every test is an ordinal substring check and the first
        // hit wins, so a label with keywords from several groups takes the earliest one: "家政上门"
        // reaches the employer branch before the later plain "家政" branch, which yields a solo
        // cleaner.
        var l = label ?? string.Empty;
        bool has(params string[] words) => words.Any(w => l.Contains(w, StringComparison.Ordinal));

        // 服务关系排在家庭关系之前判断
        if (has("超市", "商超", "促销员", "导购", "营业员", "店员", "门店"))
            return new RoleDirection(label, "service",
                "主角＝促销员/导购（30 岁上下，穿门店工服 + 胸前工牌，站姿挺拔，手里一直拿着产品，说话冲着顾客不冲镜头）；对手＝顾客（40 岁上下，推购物车或拎购物篮，手里已经有别家的同类产品，一脸「我就看看」。两人是**服务方 ↔ 被服务方**，不是朋友：称呼只能是「姐/哥/您」，⛔ 不许叫闺蜜、不许有一起逛街、互相串门这种关系设定）",
                "store",
                "促销员穿门店工服（短袖 Polo + 工牌挂牌，深蓝或酒红），袖子到小臂，下摆扎进裤腰；顾客穿日常通勤/买菜装（针织外套 + 长裤，肩上挎包）。⛔ 两个人都不许穿睡裙、家居服",
                false);

        // Outfit is empty here, so PickOutfitSeed uses random wear. PickStorySeed spots this cast
        // text and remaps the store scene to laundry cores.
        if (has("干洗", "洗衣店"))
            return new RoleDirection(label, "service",
                "主角＝洗衣店前台（28 岁上下，工服 + 工牌，站柜台内侧）；对手＝抱着衣服来问的顾客（35 岁上下，语速快、情绪上来）。服务方 ↔ 顾客，⛔ 不许写成朋友或亲戚；此类冲突只能演成**误会**，绝不能写成「他们洗得差」",
                "store", "", false);
        // Must stay above the plain "家政" check near the end, which would otherwise claim these
        // labels as a solo cleaner.
        if (has("家政上门", "上门服务", "保洁上门"))
            return new RoleDirection(label, "employer",
                "主角＝女主人（33 岁上下，刚下班回家，包还挂在肩上）；对手＝上门服务的家政阿姨（48 岁上下，围裙口袋插着抹布，说话实在）。雇佣 ↔ 被雇佣，说话客气但不生分，⛔ 不许写成母女或婆媳",
                "home",
                "女主人穿通勤家居混搭（针织上衣 + 长裤，看得出是刚到家）；阿姨穿深色工作围裙 + 套袖，头发挽起",
                false);

        // The family, friend and neighbor branches all use the "home" scene and leave Outfit
        // empty, so the seed pickers fall back to product-based places and random home wear.
        if (has("母女")) return new RoleDirection(label, "family",
            "主角＝母亲（55 岁上下，爱念叨但精气神好）；对手＝女儿（28 岁上下，被管惯了的那种无奈）。母女关系，称呼只能是「妈」「闺女」，⛔ 不许写成婆媳或闺蜜",
            "home", "", false);
        if (has("婆媳")) return new RoleDirection(label, "family",
            "主角＝婆婆（58 岁上下，手里总拿着东西，固执但体面）；对手＝媳妇（30 岁上下，不顶嘴只做事）。婆媳关系，称呼「妈」「小X」，⛔ 不许写成母女",
            "home", "", false);
        if (has("夫妻", "老公", "老婆", "两口子")) return new RoleDirection(label, "family",
            "主角＝老婆（32 岁上下，手上正忙）；对手＝老公（34 岁上下，嗓门大、心疼钱）。夫妻关系，⛔ 不许写成情侣或同事",
            "home", "", false);
        if (has("闺蜜", "姐妹", "好友")) return new RoleDirection(label, "friend",
            "主角与对手都是 28 岁上下的女生，关系亲密但不黏糊，说话直、可以互相噎。⛔ 两人都必须是女性，称呼只能「你」「我」，不许出现「兄弟」",
            "home", "", false);
        if (has("邻居")) return new RoleDirection(label, "neighbor",
            "主角＝住户（31 岁上下）；对手＝对门邻居（40 岁上下，热络、嗓门亮）。邻里关系，熟但不过界，⛔ 不许写成亲戚",
            "home", "", false);

        // ---- 个人号（单人出镜，对着镜头讲话）----
        if (has("主播", "直播"))
            return new RoleDirection(label, "solo",
                "主角＝带货主播（29 岁上下，站在货架前或坐在直播间，动作幅度大、语速快）；对手画外不出镜（助播/运营，负责报数、抬杠、接话）。主播始终对着镜头说话，⛔ 不许演成两个人在客厅聊天",
                "studio", "主播穿利落的上镜装（纯色针织或衬衫，无夸张图案），妆干净，头发不遮脸", true);
        // Solo branches set Solo to true and carry their own outfit, which PickOutfitSeed uses
        // verbatim. Their scene is studio, kitchen or home, and for home the place still follows
        // the product.
        if (has("厨师", "后厨"))
            return new RoleDirection(label, "solo",
                "主角＝厨师（35 岁上下，白色厨师服 + 围裙，袖子挽到小臂）；对手＝旁边的助手/学徒（画外或半身入画，负责递东西、质疑）。厨师对着镜头边做边说，⛔ 不许写成家庭主妇聊天",
                "kitchen", "厨师穿白色厨师服（立领、双排扣）+ 深色围裙，干净无油渍", true);
        // Costume is the only non-solo branch with its own scene family. It switches PickSceneSeed
        // to period places, light and furnishings.
        if (has("古装", "绣坊", "汉服", "国风"))
            return new RoleDirection(label, "costume",
                "主角＝绣坊掌柜（30 岁上下，古装，发髻利落，说话文雅但不拽文）；对手＝上门送衣的客人（同龄，古装，手里抱着叠好的衣物）。掌柜 ↔ 客人，⛔ 不许出现现代家居服、不许出现手机二维码",
                "costume", "两人都穿素色棉麻古装（交领右衽 + 系带），面料看得出纹理，无亮片无化纤反光", false);
        if (has("整理师", "收纳"))
            return new RoleDirection(label, "solo",
                "主角＝衣物整理师（32 岁上下，围裙 + 袖套，动作利落）；对手＝客户（画外或半身入画，负责发问和心疼衣服）。整理师对着镜头边整理边说，⛔ 不许写成母女对话",
                "home", "整理师穿深色棉麻围裙 + 素色长袖，头发扎起，无首饰", true);
        if (has("博主", "测评", "达人"))
            return new RoleDirection(label, "solo",
                "主角＝洗护博主（28 岁上下，坐在家里明亮处，桌上一排产品）；对手画外不出镜（摄影/朋友，负责提问和质疑）。博主对着镜头讲，⛔ 不许写成两个人互相夸",
                "studio", "博主穿素色高支棉上衣，妆干净，无夸张配饰", true);
        // These keywords are broad: any label containing "品牌" that no earlier group matched lands
        // in this presenter role.
        if (has("老板", "主理人", "创始人", "品牌"))
            return new RoleDirection(label, "solo",
                "主角＝品牌主理人（38 岁上下，衬衫 + 西裤，站姿稳，手势少而准）；对手画外不出镜（经销商/员工，负责提问）。主理人对着镜头讲，⛔ 不许写成家庭场景里的夫妻对话",
                "studio", "主理人穿素色衬衫（袖口挽到小臂）+ 深色西裤，无领带，表盘简洁", true);
        // Reached only when "家政上门" did not match above.
        if (has("家政"))
            return new RoleDirection(label, "solo",
                "主角＝家政保洁员（45 岁上下，工服 + 手套，说话实在）；对手＝住户（画外或半身入画，负责发问）。保洁员对着镜头边做边说，⛔ 不许写成母女或婆媳",
                "home", "保洁员穿深色工作服 + 一次性手套，头发挽起，无首饰", true);

        // 未知方向（含「自定义（见素材）」）：不给具体身份，按角色本身设定
        return new RoleDirection(label ?? string.Empty, NativePromptRules.RoleFamilyUnknown,
            $"主角与对手按「{l}」这个身份自行设定，两人必须是该身份在真实工作/生活里会遇到的关系，⛔ 不许因为角色池里有「母女/闺蜜」就把关系套成母女或闺蜜",
            "auto", "", false);
    }

    /// <summary>
    /// A role counts as pinned when the label is non-blank and is neither the random nor the custom
    /// sentinel.
    /// </summary>
    public static bool IsRolePinned(string? label) =>
        !string.IsNullOrWhiteSpace(label) && label is not (NativePromptRules.RandomRole or NativePromptRules.CustomRole);

    /// <summary>
    /// 角色方向是否锁定了主角性别。
    /// 家庭/闺蜜/服务/雇佣/古装关系锁定为女性（返回 true）；
    /// 其余返回 null，交给调用方按概率。
    /// </summary>
    public static bool? RolePrefersFemale(RoleDirection role) =>
        role.Family is "family" or "friend" or "service" or "employer" or "costume" ? true : null;

    /// <summary>
    /// Rolls the gender first (70% female via PickFemale), then builds the matching description.
    /// </summary>
    public static string PickCharacterSeed() => PickCharacterSeed(PickFemale());
    /// <summary>掷骰：70% 女主角。</summary>
    public static bool PickFemale() => Random.Shared.Next(10) < 7;

    /// <summary>
    /// Each trait is drawn independently and uniformly from a small literal pool; a few traits are
    /// fixed text. The parts are joined with full-width semicolons into one line of prompt text.
    /// The result differs per call, and nothing is cached.
    /// </summary>
    public static string PickCharacterSeed(bool female)
    {
        var rnd = Random.Shared;
        // Uniform pick via Next(length). Every pool is a non-empty literal, so the index is always
        // valid.
        string Pick(string[] pool) => pool[rnd.Next(pool.Length)];

        if (female)
        {
            return string.Join("；",
                "性别女",
                $"年龄 {Pick(new[] { "24 岁左右", "26 岁左右", "27 岁左右", "29 岁左右", "31 岁左右", "33 岁左右" })}",
                $"气质：{Pick(new[] { "清冷知性，说话不急", "温柔亲和，笑起来眼睛先弯", "明亮大方，动作利落", "安静内敛，眼神专注" })}",
                Pick(new[] { "脸型鹅蛋、下颌线清晰", "脸小、轮廓柔和不钝", "鹅蛋脸偏窄、下巴微尖", "脸型线条干净、颧骨不突出" }),
                $"眉毛{Pick(new[] { "自然眉形、眉色与发色一致、眉尾收得干净", "略带弧度、眉尾自然渐细", "平直眉、眉头稍淡、眉尾利落" })}",
                $"眼睛{Pick(new[] { "杏眼、双眼皮宽度自然", "眼型略长、眼尾微微上挑", "双眼皮、眼白干净、眼神清亮", "眼型偏圆、卧蚕自然" })}",
                $"鼻子{Pick(new[] { "鼻梁高挺、鼻头小巧", "鼻梁直、鼻翼窄", "鼻梁线条流畅、鼻尖微翘" })}",
                $"嘴唇{Pick(new[] { "唇形饱满、唇色自然偏粉", "上唇有唇珠、下唇略厚", "唇形清晰、嘴角自然上扬一点" })}",
                // 皮肤并入单一壳：肤色·肤质·双颊血色
                $"皮肤{Pick(new[] { "冷白皮、细腻有光泽，两颊有自然血色", "自然白、皮肤通透，额头与鼻梁有一点自然高光", "暖白皮、肤质细腻、锁骨处肤色均匀" })}",
                // 发型并入单一壳：发色·质地·长度
                $"头发{Pick(new[] { "亚裔长发披肩、发尾微卷", "长直发中分披肩、发丝有光泽", "锁骨长度、发尾内扣", "中长卷发松松挽在脑后，几缕碎发自然落在脸侧", "长发半扎、额前有几缕自然碎发" })}",
                $"身形{Pick(new[] { "纤细、肩颈线条清晰", "高挑、身形匀称", "苗条、锁骨明显" })}",
                "妆容干净通透的裸妆，底妆是奶油光泽不是假白，唇色淡，不画浓眼线、不戴美瞳",
                // 非对称 / 皮肤纹理
                "左右脸轻微不对称（一侧下颌略窄）——这是真人的正常特征，不要修成完全对称；皮肤保留自然纹理：近看可见极细的自然毛孔与绒毛，允许一处淡淡的痣或一小块肤色不均；禁止磨皮、塑料皮肤、蛇精脸、过度美颜滤镜——好看来自骨相与五官比例，不是来自滤镜");
        }
        else
        {
            return string.Join("；",
                "性别男",
                $"年龄 {Pick(new[] { "25 岁左右", "28 岁左右", "31 岁左右", "34 岁左右" })}",
                $"气质：{Pick(new[] { "干净清爽，说话稳", "沉稳内敛，动作不花哨", "利落干练，眼神直接" })}",
                Pick(new[] { "轮廓分明、下颌线清晰", "脸型偏长、骨相立体", "脸型方正、下巴略窄" }),
                "眉毛浓而利落，不修得过细",
                $"眼睛{Pick(new[] { "眼型狭长、单眼皮干净", "双眼皮偏窄、眼神沉", "眼型偏长、眼尾平" })}",
                "鼻子鼻梁高挺、鼻翼不宽",
                $"嘴唇{Pick(new[] { "唇形清晰、唇色自然", "嘴唇偏薄、嘴角平" })}",
                // 皮肤并入单一壳：肤色·肤质·胡茬
                $"皮肤{Pick(new[] { "干净、肤色均匀偏冷白", "自然肤色、细腻不出油" })}，下颌有淡淡胡茬痕迹",
                // 发型并入单一壳：发色·质地·长度
                $"头发{Pick(new[] { "短碎发利落、鬓角干净", "侧分短发、发丝有型", "短发、额前自然落下一点" })}",
                $"身形{Pick(new[] { "肩宽背直、身形挺拔", "匀称偏瘦、站姿直" })}",
                "妆造不化妆，只做基础护肤，眉眼干净",
                // 非对称 / 皮肤纹理
                "左右脸轻微不对称（一侧下颌略窄）——这是真人的正常特征，不要修成完全对称；皮肤保留自然纹理：近看可见极细的自然毛孔与绒毛，允许一处淡淡的痣或一小块肤色不均；禁止磨皮、塑料皮肤、蛇精脸、过度美颜滤镜——好看来自骨相与五官比例，不是来自滤镜");
        }
    }

    public static string PickOutfitSeed(bool female) => PickOutfitSeed(female, null);

    /// <summary>
    /// A role with a non-empty Outfit wins outright and gets a fixed fabric-quality suffix that
    /// also forbids home wear. Otherwise a random home outfit is drawn.
    /// </summary>
    public static string PickOutfitSeed(bool female, RoleDirection? role)
    {
        // 角色方向要求的穿搭优先
        if (role is { Outfit.Length: > 0 } ro)
            return ro.Outfit + "；面料要有真实质感，版型合身，不起球不松垮；⛔ 不许换成家居服或睡衣";

        var rnd = Random.Shared;
        string Pick(string[] pool) => pool[rnd.Next(pool.Length)];
        // Array elements are evaluated before the outer Pick, so the inner colour Picks run for
        // every template, including ones that are discarded. Only the chosen template's colour
        // appears in the result. The shared suffix is appended to either gender's choice.
        return (female
            ? Pick(new[] {
                $"真丝长袖家居套装（{Pick(new[] { "雾霾蓝", "燕麦色", "藕粉", "奶白" })}），面料有自然垂坠与低调缎面光泽，裤脚宽松但不松垮",
                $"丝质吊带睡裙外搭同色系薄睡袍（{Pick(new[] { "浅香槟", "浅灰粉", "浅雾蓝" })}），垂顺不起球，肩线干净",
                $"精梳棉麻家居服（奶白上衣 + 浅灰长裤），版型合身不紧绷，面料洗得柔软但有筋骨",
                $"细针织开衫 + 同色系棉质阔腿裤（{Pick(new[] { "燕麦色", "浅灰", "雾蓝" })}），软而不塌",
                "高支棉白衬衫松系两颗扣 + 浅色棉麻长裤，袖子挽到小臂中段",
            })
            : Pick(new[] {
                $"素色丝质睡袍（{Pick(new[] { "深灰", "雾蓝", "墨绿" })}），腰带松松系着，垂坠感明显",
                $"长绒棉家居上衣 + 棉质长裤（{Pick(new[] { "浅灰", "藏青", "烟白" })}），版型挺括不起球",
                $"精梳棉针织套装（炭灰），肩线利落，袖口自然",
                $"素色高支棉衬衫 + 深色棉麻长裤，袖子挽到小臂",
            }))
            + "；面料必须看得出质感（真丝 / 高支棉 / 精梳棉 / 棉麻），不是松垮起球的地摊款，也不能是走红毯的礼服——是真正会穿在家里、但选得讲究的那种；鞋是素色棉拖或赤脚";
    }

    // ---------- 场景 / 氛围 ----------

    public static string PickSceneSeed(string? productContext) => PickSceneSeed(productContext, null);

    /// <summary>
    /// The place list is chosen in layers. A 45% luxury roll and product keywords set it first,
    /// then the role's SceneFamily overrides it. Time, light, furnishings and camera pools are then
    /// picked by shopping/costume/luxury flags, and the five parts are joined.
    /// </summary>
    public static string PickSceneSeed(string? productContext, RoleDirection? role)
    {
        var rnd = Random.Shared;
        string Pick(string[] pool) => pool[rnd.Next(pool.Length)];

        // The luxury roll happens once, before any override. It still picks the luxury furnishings
        // later even when a studio or kitchen role has replaced the place list.
        var luxury = rnd.Next(100) < 45;
        var placeFamily = luxury ? LuxuryLaundryPlaces : LaundryPlaces;
        var productText = productContext ?? string.Empty;
        // Keyword groups are checked in order: kitchen, then bathroom, then floors and furniture.
        // Without a hit the laundry places stay. For example, a product text containing "浴室"
        // selects bathroom places.
        if (ContainsAny(productText, "厨房", "油烟", "灶台", "餐具", "洗洁精", "除油"))
            placeFamily = luxury ? LuxuryKitchenPlaces : KitchenPlaces;
        else if (ContainsAny(productText, "马桶", "卫生间", "浴室", "淋浴", "洗手", "洁厕", "管道"))
            placeFamily = luxury ? LuxuryBathroomPlaces : BathroomPlaces;
        else if (ContainsAny(productText, "地板", "瓷砖", "地毯", "沙发", "全屋", "家具"))
            placeFamily = luxury ? LuxuryHomePlaces : HomePlaces;

        // 角色方向命中门店/拍摄位/后厨/古装：发生地必须跟着身份走。
        var shoppingDemo = false;
        var costumeDemo = false;
        // A null role or a scene family outside these four cases keeps the product choice. A
        // kitchen role always gets the plain kitchen places, whatever the luxury roll says.
        switch (role?.SceneFamily)
        {
            case "store":
                placeFamily = StorePlaces;
                shoppingDemo = true;
                break;
            case "studio":
                placeFamily = StudioPlaces;
                break;
            case "kitchen":
                placeFamily = KitchenPlaces;
                break;
            case "costume":
                placeFamily = CostumePlaces;
                costumeDemo = true;
                break;
        }

        // 时间 + 天气
        var times = shoppingDemo ? new[]
        {
            "工作日下午两点，商场营业中，通道里人不算多",
            "周末上午十一点，超市刚上人，来来往往",
            "傍晚六点，下班采购高峰，卖场灯全开",
            "上午十点，刚开门，货架刚补满",
        } : costumeDemo ? new[]
        {
            "春日午后，天光明亮，窗纸透进暖光",
            "上午辰时，阳光斜进木格窗，室内明亮",
            "雨天午后，天光柔和，屋内点着一盏灯",
        } : new[]
        {
            "周末上午九点半，大晴天，阳光很足",
            "工作日下午三点，阳光斜进屋子，天气晴朗",
            "清晨八点，天气晴，窗外有鸟叫",
            "上午十一点，天很蓝，光很通透",
            "下午四点，金色阳光落在室内",
            "午后一点半，晴天，室内明亮温暖",
        };
        // Light and time pools have three tiers: shopping, costume, and everything else. Only the
        // furnishings below add a separate luxury tier.
        var lights = shoppingDemo ? new[]
        {
            "卖场顶灯是偏冷的白光（约 4000K），货架正面有射灯打亮产品，人脸受光通透不发青",
            "顶灯为主光，靠门一侧有自然光补进来，明暗过渡柔和，画面干净明亮",
            "产品区射灯打在产品正面，人物面部有柔光补足，背景略暗但不过曝",
        } : costumeDemo ? new[]
        {
            "天光从木格窗斜进来做主光（约 5000K），室内用一盏暖灯补暗部，明暗对比柔和",
            "窗外天光为唯一主光，人物侧脸受光，布料纹理清晰，背景自然暗下去",
        } : new[]
        {
            "主光是窗外照进来的明亮日光（约 5500K），室内通透，明暗对比柔和约 2:1",
            "整屋以自然光为主，窗边最亮，向室内自然过渡，没有硬阴影",
            "阳光从侧面窗子照进来，在台面与地板上留下明亮光斑（约 5200K）",
            "光线均匀明亮，白色表面反光柔和，人脸受光干净，颧骨与鼻梁有自然高光",
            "逆光勾出发丝与肩线，正面有柔和补光，画面通透不发灰",
        };
        var ambiences = shoppingDemo ? new[]
        {
            "货架陈列整齐，产品正面朝外、价签统一，堆头上摆着活动立牌，背景没有杂物堆积",
            "柜台干净，试用装一字排开，台面只留一张活动牌和一小摞购物篮",
            "卖场通道两侧货架齐整，末端是促销堆头，地面干净反光但不刺眼",
        } : costumeDemo ? new[]
        {
            "木格窗、青砖地、深色木柜台，案上摊着素色棉麻与一只青瓷水盂，没有一件现代物件",
            "绣架立在窗边，墙上挂着叠好的布料，柜台上一盏灯、一只木尺",
        } : luxury ? new[]
        {
            "轻奢质感：哑光岩板台面、黄铜五金、浅色微水泥墙面，台面只摆一只水晶果盘或一束鲜花",
            "高定装修：整面定制柜体没有把手，中央一处大理石台面，光线落在哑光表面上，没有杂乱反光",
            "大平层风格：米色布艺沙发、浅色大理石地面、落地纱帘，背景一株高大的琴叶榕",
            "高级但不冷：胡桃木与米白为主，亚麻窗帘半掩，台面一支香薰和一本翻开的杂志",
            "精品酒店感：白色亚麻布草叠放整齐，台面单独一瓶扩香，没有多余物件",
        } : new[]
        {
            "空间干净整洁，浅色基调，台面只留一两件好看的日常物（一只陶杯、一小盆绿植）",
            "收纳整齐，物品按颜色摆放，看不见杂乱，有一两处用心的布置（干花、香薰、浅色地毯）",
            "现代简约装修，木色与白色为主，光线落在干净的表面上",
            "空间明亮通透，家具线条干净，背景有绿植或浅色窗帘",
            "台面无杂物，只放必需的几件且摆得整齐，看得出主人把日子过得很讲究",
        };
        // Camera angles have just two tiers, so costume scenes share the generic handheld-phone
        // angles.
        var angles = shoppingDemo ? new[]
        {
            "手机竖屏手持跟着人走，中景，背景货架拉出纵深，不怼脸",
            "手机竖屏手持，中近景，人物在画面偏左，右侧留给货架上的产品",
            "手机竖屏固定在货架边缘，全景带到两个人与一整排货架",
        } : new[]
        {
            "手机竖屏手持，人物在中景，机位略低于视线，画面轻微呼吸感",
            "手机竖屏手持，中近景，人物半身入画，背景占三分之一",
            "手机竖屏固定放置（如靠在水杯旁），全景带到人物全身与环境",
            "手机竖屏手持，略微俯拍，人物坐在画面偏左，右侧留给产品",
        };

        // The five labelled parts always appear in this order, joined by full-width semicolons.
        return string.Join("；",
            $"地点：{Pick(placeFamily)}",
            $"时间与天气：{Pick(times)}",
            $"光线：{Pick(lights)}",
            $"空间与陈设：{Pick(ambiences)}",
            $"机位与景别：{Pick(angles)}");
    }

    public static string PickStorySeed(string? productContext)
        => PickStorySeed(productContext, null);

    /// <summary>
    /// Returns one trimmed story core from StoryCores. A pinned role picks from its own family;
    /// otherwise the pick follows the product category.
    /// </summary>
    public static string PickStorySeed(string? productContext, RoleDirection? role)
    {
        var rnd = Random.Shared;
        var product = productContext ?? string.Empty;
        var tag = "home";
        // Laundry keywords are tested first, so a product text mentioning both "洗衣" and "厨房" is
        // tagged laundry. With no hit the tag stays "home".
        if (ContainsAny(product, "洗衣", "衣物", "毛衣", "羊绒", "羊毛", "大衣", "羽绒", "床品", "洗衣液", "凝珠", "柔顺"))
            tag = "laundry";
        else if (ContainsAny(product, "厨房", "油烟", "灶台", "餐具", "洗洁精", "除油", "锅"))
            tag = "kitchen";
        else if (ContainsAny(product, "马桶", "卫生间", "浴室", "淋浴", "洗手", "洁厕", "管道"))
            tag = "bath";

        // ---- 角色方向已锁：只抽「身份对」的骨干 ----
        if (role is { Family: var fam and not RoleFamilyUnknown })
        {
            // Only cores whose Family equals the role's family are eligible. The other scene
            // filters below only narrow this set.
            var byRole = StoryCores.Where(c => c.Family == fam).ToArray();
            if (byRole.Length > 0)
            {
                // The dry-cleaning front-desk role carries scene "store", but its core is tagged
                // laundry. Spotting it by cast text keeps supermarket cores from being picked for
                // it.
                var coreScene = ContainsAny(role.Cast, "洗衣店前台") ? "laundry" : role.SceneFamily;
                // Only these scene names filter by scene. "home" and "auto" fall through to the
                // product tag instead.
                var byScene = coreScene is "store" or "studio" or "kitchen" or "costume" or "laundry"
                    ? byRole.Where(c => c.Scene == coreScene).ToArray()
                    : Array.Empty<(string Scene, string Family, string Sketch)>();
                var byTag = byRole.Where(c => c.Scene == tag).ToArray();
                // Priority is scene match, then product-tag match, then any core of the family.
                // For example, a solo studio role with a laundry product has no studio or laundry
                // solo core, so it draws from the two home solo cores.
                var pool = byScene.Length > 0 ? byScene
                         : byTag.Length > 0 ? byTag
                         : byRole;
                return pool[rnd.Next(pool.Length)].Sketch.Trim();
            }

            // 角色方向已锁，但该身份在 StoryCores 里没有对应骨干
            return string.Empty;
        }

        // ---- 角色方向不指定，按产品类别抽骨干 ----
        var byProduct = StoryCores.Where(c => c.Scene == tag).ToArray();
        // Unpinned path fallback: product tag, then "home" cores, then the whole table, so the
        // index below is never taken from an empty array.
        if (byProduct.Length == 0) byProduct = StoryCores.Where(c => c.Scene == "home").ToArray();
        if (byProduct.Length == 0) byProduct = StoryCores;
        return byProduct[rnd.Next(byProduct.Length)].Sketch.Trim();
    }

    /// <summary>
    /// Ordinal substring test; true on the first word found.
    /// </summary>
    private static bool ContainsAny(string text, params string[] words) =>
        words.Any(w => text.Contains(w, StringComparison.Ordinal));

    /// <summary>
    /// Pulls the example words from a dialect description. Only the first quoted span is used, and
    /// the words come back joined with "、". Blank input or no quotes gives an empty string.
    /// </summary>
    public static string DialectWordHint(string? dialectDescription)
    {
        if (string.IsNullOrWhiteSpace(dialectDescription))
            return string.Empty;
        // Either straight or curly quotes may open or close, and the two sides do not have to
        // match.
        var match = Regex.Match(dialectDescription, "[“\"]([^”\"]+)[”\"]");
        if (!match.Success)
            return string.Empty;
        // Splits on ASCII and full-width separators and drops single characters and duplicates.
        // For example, a quoted "巴适/要得、安逸" yields "巴适、要得、安逸".
        var words = match.Groups[1].Value
            .Split(new[] { '/', '／', '、', ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim())
            .Where(w => w.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return string.Join("、", words);
    }

    // ---------- 知识库 ----------

    public static IReadOnlyList<string> EnumerateKnowledgeFiles(string? path)
    {
        // A blank path or missing folder gives an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return Array.Empty<string>();
        try
        {
            // Lists .md files recursively as forward-slash relative paths and skips any path with
            // a segment starting "_tmp_" (any case) or ".". The result is sorted ordinally.
            // ToArray runs the lazy enumeration inside the try, so IO and access errors are caught
            // here.
            return Directory.EnumerateFiles(path, "*.md", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(path, file).Replace('\\', '/'))
                .Where(rel => !rel.Split('/').Any(part =>
                    part.StartsWith("_tmp_", StringComparison.OrdinalIgnoreCase) || part.StartsWith(".", StringComparison.Ordinal)))
                .OrderBy(rel => rel, StringComparer.Ordinal)
                .ToArray();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns an empty string for a missing, unreadable or blank file. When truncated, the marker
    /// is appended after cap characters, so the result can be longer than cap by the marker's
    /// length.
    /// </summary>
    private static string ReadKnowledgeFile(string root, string relativePath, int cap)
    {
        try
        {
            var fullPath = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(fullPath))
                return string.Empty;
            // Strips a leading U+FEFF byte-order mark first, then whitespace.
            var text = File.ReadAllText(fullPath).TrimStart('\uFEFF').Trim();
            if (text.Length == 0)
                return string.Empty;
            if (text.Length > cap)
                text = text.Substring(0, cap) + "\n…(已截断)";
            return text;
        }
        catch (IOException)
        {
            return string.Empty;
        }
        catch (UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds match keys for ranking cases: each category word found in the product text, plus
    /// every overlapping two-character slice of each CJK run. For example, "羊绒大衣" gives 羊绒, 绒大 and
    /// 大衣. The set removes repeats.
    /// </summary>
    private static IReadOnlyList<string> ProductKeyGrams(string? productContext)
    {
        var grams = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(productContext))
            return Array.Empty<string>();
        foreach (var word in ProductCategoryWords)
        {
            if (productContext.Contains(word, StringComparison.Ordinal))
                grams.Add(word);
        }
        // Matches runs of at least two characters in the CJK unified range; single characters and
        // non-CJK text produce no bigrams.
        foreach (Match run in Regex.Matches(productContext, "[\\u4e00-\\u9fff]{2,}"))
        {
            var value = run.Value;
            for (var i = 0; i + 2 <= value.Length; i++)
                grams.Add(value.Substring(i, 2));
        }
        return grams.ToArray();
    }

    /// <summary>
    /// Picks which case files to load, at most KnowledgeCaseMaxFiles of them.
    /// </summary>
    private static IReadOnlyList<string> RankKnowledgeCases(string root, IReadOnlyList<string> cases, string? productContext)
    {
        var grams = ProductKeyGrams(productContext);
        // With no product keys, nothing is read. The reverse-ordinal path order alone picks the
        // files.
        if (grams.Count == 0)
            return cases.OrderByDescending(c => c, StringComparer.Ordinal).Take(KnowledgeCaseMaxFiles).ToArray();

        var scored = new List<(string Path, int Score)>(cases.Count);
        foreach (var rel in cases)
        {
            // Only the first 4000 characters are scored. Empty or unreadable files are skipped and
            // can never be chosen.
            var head = ReadKnowledgeFile(root, rel, 4000);
            if (head.Length == 0)
                continue;
            // The score counts how many distinct keys appear at least once, not how often they
            // occur.
            var score = grams.Count(g => head.Contains(g, StringComparison.Ordinal));
            scored.Add((rel, score));
        }
        // Highest score first; ties go to the ordinally later path, matching the no-key order.
        return scored
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Path, StringComparer.Ordinal)
            .Take(KnowledgeCaseMaxFiles)
            .Select(x => x.Path)
            .ToArray();
    }

    /// <summary>
    /// Returns root-level methodology text followed by ranked case excerpts. Each part has a 【path】
    /// header, and parts are separated by blank lines. The result never exceeds the clamped
    /// totalCap. Cancellation is checked before each file is emitted.
    /// </summary>
    public static string LoadKnowledgeBase(string path, CancellationToken cancellationToken, string productContext = "", int totalCap = KnowledgeDefaultTotalCap)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return string.Empty;
        var files = EnumerateKnowledgeFiles(path);
        if (files.Count == 0)
            return string.Empty;

        // Clamps the budget and splits it 80/20. For example, totalCap 500 becomes 1000, which
        // splits into 800 methodology and 200 cases.
        totalCap = Math.Clamp(totalCap, 1000, KnowledgeTotalCharCap);
        var methodologyBudget = (int)(totalCap * (long)KnowledgeMethodologyTotalCap / KnowledgeTotalCharCap);
        var caseBudget = totalCap - methodologyBudget;
        var builder = new StringBuilder();

        // 根目录下的文件是方法论，子目录下的是案例
        var methodTexts = files
            .Where(f => !f.Contains('/'))
            .Select(rel => (Rel: rel, Text: ReadKnowledgeFile(path, rel, int.MaxValue)))
            .Where(x => x.Text.Length > 0)
            .ToArray();
        // Equal share per root file, clamped to 100..1400. With 6400 for three files, 2133 clamps
        // to 1400. With none, floor is 0 and nothing is emitted.
        var floor = methodTexts.Length == 0 ? 0 : Math.Clamp(methodologyBudget / methodTexts.Length, 100, KnowledgeMethodologyFloorCap);
        var limits = new int[methodTexts.Length];
        var used = 0;
        for (var i = 0; i < methodTexts.Length; i++)
        {
            // First pass: each file gets the smaller of its length and the floor. Used sums those
            // grants.
            limits[i] = Math.Min(methodTexts[i].Text.Length, floor);
            used += limits[i];
        }
        // Only files cut by the floor can take extra budget.
        var longer = Enumerable.Range(0, methodTexts.Length)
            .Where(index => methodTexts[index].Text.Length > limits[index])
            .ToArray();
        // Leftover budget is split evenly among the cut files, capped at
        // KnowledgeMethodologyCharCap and at each file's length. For example, lengths 500, 3000
        // and 9000 with floor 1400 use 3300; the 3100 spare gives 1550 each, so the two longer
        // files get 2950.
        var spare = Math.Max(0, methodologyBudget - used);
        if (longer.Length > 0 && spare > 0)
        {
            var share = spare / longer.Length;
            foreach (var index in longer)
                limits[index] = Math.Min(methodTexts[index].Text.Length, Math.Min(KnowledgeMethodologyCharCap, limits[index] + share));
        }

        for (var i = 0; i < methodTexts.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A zero limit (an empty file) is skipped; empty texts are already filtered out, so
            // this is a guard.
            if (limits[i] <= 0)
                continue;
            var text = methodTexts[i].Text;
            var truncated = text.Length > limits[i];
            if (truncated)
                text = text.Substring(0, limits[i]);
            if (builder.Length > 0)
                builder.Append("\n\n");
            // The header carries the relative path. Headers and separators are not counted in the
            // limits, so the final cut below can trim the tail.
            builder.Append('【').Append(methodTexts[i].Rel).Append("】\n").Append(text);
            if (truncated)
                builder.Append("\n…(已截断)");
        }

        // Files inside subfolders are treated as cases.
        var cases = files.Where(f => f.Contains('/')).ToArray();
        if (cases.Length > 0)
        {
            // Case room is the smaller of the case budget and whatever the methodology output
            // (headers included) left of totalCap.
            var caseRoom = Math.Min(caseBudget, Math.Max(0, totalCap - builder.Length));
            var caseUsed = 0;
            foreach (var rel in RankKnowledgeCases(path, cases, productContext))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each case gets at most 2000 characters, the case budget, and the remaining room.
                // Once the room is used up, the loop stops.
                var cap = Math.Min(Math.Min(KnowledgeCaseCharCap, caseBudget), caseRoom - caseUsed);
                if (cap <= 0)
                    break;
                // An empty or unreadable case is skipped without using budget, so the next ranked
                // file can still fit.
                var text = ReadKnowledgeFile(path, rel, cap);
                if (text.Length == 0)
                    continue;
                if (builder.Length > 0)
                    builder.Append("\n\n");
                builder.Append("【案例参考·").Append(rel).Append("】\n").Append(text);
                // Only body text is counted here; headers are ignored in this sum.
                caseUsed += text.Length;
            }
        }

        // Hard cut to totalCap. It may end mid-header or mid-sentence.
        if (builder.Length > totalCap)
            builder.Length = totalCap;
        return builder.ToString();
    }

    // ---------- 选项与参数 ----------

    public static string Field(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        // Tries the names in order and returns the first non-blank value, trimmed; returns empty
        // when none match.
        foreach (var name in names)
        {
            if (fields.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return string.Empty;
    }

    public static int Integer(string? value, int fallback, int minimum, int maximum)
    {
        // Takes the first signed digit run anywhere in the text: "约 90 秒" gives 90, then it is
        // clamped. No digits, or a run too large for int, returns the fallback unclamped.
        var match = Regex.Match(value ?? string.Empty, "-?\\d+");
        if (!match.Success || !int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return fallback;
        return Math.Clamp(number, minimum, maximum);
    }

    public static bool Flag(string? value, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        // ToLowerInvariant lets "TRUE" or "Yes" match; unknown words return the fallback.
        return value.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "开启" or "启用" or "1" or "开" or "是" => true,
            "off" or "no" or "关闭" or "禁用" or "false" or "0" or "关" or "否" => false,
            _ => fallback,
        };
    }

    /// <summary>
    /// Unknown platform labels echo back as their own description.
    /// </summary>
    public static string PlatformDescription(string platform) =>
        PlatformDescriptions.TryGetValue(platform, out var description) ? description : platform;

    public static bool IsRandomDialect(string? label) =>
        label is RandomDialect or LegacyRandomDialect;

    public static (int Year, int Month, string Date, string Season, IReadOnlyList<string> Angles) MonthContext()
    {
        // Uses the local clock. December to February fall through to winter, and SeasonalAngles
        // has a key for every season produced here.
        var now = DateTime.Now;
        var season = now.Month switch
        {
            3 or 4 or 5 => "春季",
            6 or 7 or 8 => "夏季",
            9 or 10 or 11 => "秋季",
            _ => "冬季",
        };
        // The date is always formatted yyyy-MM-dd with the invariant culture.
        return (now.Year, now.Month, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), season,
            SeasonalAngles.TryGetValue(season, out var angles) ? angles : Array.Empty<string>());
    }

    /// <summary>
    /// Turns a selected label into prompt text. Blank labels and the default sentinels return
    /// empty, role and random-dialect sentinels return the label itself, and everything else must
    /// be found in the configuration or this throws.
    /// </summary>
    public static string ResolveOption(BusinessConfiguration config, string key, string? label, params string[] contentNames)
    {
        if (string.IsNullOrWhiteSpace(label))
            return string.Empty;
        // && binds tighter than ||, so each key is paired with its own sentinel.
        if (key == "formulas" && label == DefaultFormula || key == "liquid_options" && label == DefaultLiquid)
            return string.Empty;
        if (key == "role_options" && label is (RandomRole or CustomRole))
            return label;
        if (key == "dialect_options" && IsRandomDialect(label))
            return label;

        // Exact ordinal label match. When nothing matches, FirstOrDefault yields a default
        // JsonElement, whose ValueKind is Undefined.
        var option = config.Options(key).FirstOrDefault(item => BusinessApi.String(item, "label").Equals(label, StringComparison.Ordinal));
        if (option.ValueKind == JsonValueKind.Undefined)
        {
            if (key == "dialect_options" && label == DefaultDialect)
                return string.Empty;
            // The thrown error carries a code and says the request was not sent, so the caller can
            // ask for a list refresh.
            throw BusinessApi.NotSent("所选选项已不存在或已更新，请刷新列表后重新选择；未发送请求。", "option_refresh_required");
        }

        // Explicit field names win. Liquid and dialect options read desc before content; all other
        // keys read content first.
        var names = contentNames.Length > 0
            ? contentNames
            : key is "liquid_options" or "dialect_options"
                ? new[] { "desc", "content" }
                : new[] { "content", "desc" };
        // Blank fields are dropped and identical desc/content text appears once, joined by
        // newlines.
        var bodies = names
            .Select(name => BusinessApi.String(option, name))
            .Where(body => !string.IsNullOrWhiteSpace(body))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (bodies.Length == 0)
        {
            if (key == "dialect_options" && label == DefaultDialect)
                return string.Empty;
            throw BusinessApi.NotSent("所选选项没有可用正文，请刷新列表后重试；未发送请求。", "option_content_missing");
        }
        return string.Join("\n", bodies);
    }

    /// <summary>
    /// Labels from the configuration that are not excluded, not special for the key, and, for
    /// dialects, not a random sentinel.
    /// </summary>
    private static string[] RandomCandidates(BusinessConfiguration config, string key, string[] excluded) =>
        config.Options(key)
            .Select(item => BusinessApi.String(item, "label"))
            .Where(label => !excluded.Contains(label, StringComparer.Ordinal)
                            && !BusinessConfiguration.SpecialOptions(key).Contains(label, StringComparer.Ordinal)
                            && (key != "dialect_options" || !IsRandomDialect(label)))
            .ToArray();

    /// <summary>
    /// Deterministic choice: the same seed with the same candidate list and order always gives the
    /// same label. An empty list returns empty.
    /// </summary>
    public static string PickRemoteLabel(BusinessConfiguration config, string key, string seed, params string[] excluded)
    {
        var candidates = RandomCandidates(config, key, excluded);
        if (candidates.Length == 0)
            return string.Empty;
        // The MD5 digest is read as an unsigned big-endian integer. The remainder is below the
        // candidate count, so the cast to int cannot overflow.
        return candidates[(int)(StableMd5Hash(seed) % candidates.Length)];
    }

    public static string PickRandomRemoteLabel(BusinessConfiguration config, string key, params string[] excluded)
    {
        var candidates = RandomCandidates(config, key, excluded);
        // Uniform cryptographic draw, so repeated calls vary, unlike PickRemoteLabel.
        return candidates.Length > 0 ? candidates[RandomNumberGenerator.GetInt32(candidates.Length)] : string.Empty;
    }

    private static BigInteger StableMd5Hash(string? value) =>
        new BigInteger(MD5.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)), isUnsigned: true, isBigEndian: true);

    // ---------- 合规检测 ----------

    public static IReadOnlyList<string> ValidateCompliance(string? text, string? inputPrompt)
    {
        // Blocking issues: no text, the input echoed back, banned terms anywhere in the text, or
        // instructions that conflict with the no-subtitle rule.
        var issues = new List<string>();
        var source = text?.Trim() ?? string.Empty;
        if (source.Length == 0)
            issues.Add("未返回可交付正文");
        // Compares trimmed text with the trimmed input prompt, ordinal.
        if (source.Length > 0 && string.Equals(source, inputPrompt?.Trim(), StringComparison.Ordinal))
            issues.Add("返回了输入提示词而非生成稿");

        // Searches the whole text, not just dialogue, and lists at most the first 12 hits in table
        // order.
        var banned = BannedOutputTerms.Where(term => source.Contains(term, StringComparison.OrdinalIgnoreCase)).Take(12).ToArray();
        if (banned.Length > 0)
            issues.Add("命中高风险词：" + string.Join('、', banned));

        var subtitle = SubtitleConflictTerms.Where(term => source.Contains(term, StringComparison.Ordinal)).ToArray();
        if (subtitle.Length > 0)
            issues.Add("存在字幕冲突指令：" + string.Join('、', subtitle));
        return issues;
    }

    /// <summary>
    /// Returns an empty string when the dialect looks present or no check applies, and a
    /// user-facing hint otherwise.
    /// </summary>
    public static string DialectCoverage(string? text, string? dialectLabel, string? dialectDescription)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(dialectLabel))
            return string.Empty;
        if (dialectLabel == DefaultDialect || IsRandomDialect(dialectLabel))
            return string.Empty;

        var hint = DialectWordHint(dialectDescription);
        var words = hint.Length > 0 ? hint.Split('、', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
        // Any single description word found in the text counts as dialect evidence.
        if (words.Any(w => text.Contains(w, StringComparison.Ordinal)))
            return string.Empty;
        // Fallback: any of these colloquial characters anywhere in the text also passes the check.
        if (new[] { "噻", "嘸", "咧", "咐", "咱", "咋", "啥", "嘛", "哩", "喳" }.Any(p => text.Contains(p, StringComparison.Ordinal)))
            return string.Empty;
        return "本次口播没检出「" + dialectLabel + "」的特征用词，可能被写成了普通话；可以再点一次生成，或把想要的方言词写进「卖点 / 痛点素材」。";
    }

    public static IReadOnlyList<string> ValidateStructureWarnings(string? text, int expectedSegments, int expectedScripts)
    {
        var warnings = new List<string>();
        var source = text?.Trim() ?? string.Empty;
        if (source.Length == 0)
            return warnings;
        if (expectedSegments > 1)
        {
            // Counts headings like "第 2 段", optionally prefixed by "剧本 1". For example, 3 segments
            // across 2 scripts expects 6 headings.
            var found = Regex.Matches(source, "(?:剧本\\s*\\d+\\s*)?第\\s*\\d+\\s*段").Count;
            var expected = expectedSegments * Math.Max(1, expectedScripts);
            // Any mismatch, too many or too few, produces a warning; the message says delivery is
            // not blocked.
            if (found != expected)
                warnings.Add($"豆包分段标题数量与预期不同：应为{expected}段，识别到{found}个段标题（不影响交付，请人工核对分段）。");
        }
        return warnings;
    }

    /// <summary>
    /// Checks spoken length and sentence count against the video length. A non-positive duration or
    /// no spoken lines gives no warnings.
    /// </summary>
    public static IReadOnlyList<string> TalkDensityWarnings(string? text, int seconds)
    {
        var warnings = new List<string>();
        var source = text?.Trim() ?? string.Empty;
        if (source.Length == 0 || seconds <= 0)
            return warnings;

        var voiceLines = new List<string>();
        var dialogueLines = new List<string>();
        foreach (var raw in source.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            // Voice-over lines are tested before the general dialogue test, which would also
            // accept them.
            if (line.StartsWith("·口播", StringComparison.Ordinal))
                voiceLines.Add(SpokenBody(line));
            else if (Regex.IsMatch(line, "^台词\\s*\\d+\\s*[｜|]"))
                voiceLines.Add(SpokenBody(line));
            else if (IsDialogueLine(line))
                dialogueLines.Add(SpokenBody(line));
        }
        // When voice-over lines exist, other dialogue lines are ignored entirely.
        var spoken = voiceLines.Count > 0 ? voiceLines : dialogueLines;
        if (spoken.Count == 0)
            return warnings;

        var total = spoken.Sum(s => CountSpoken(s));
        var sentences = spoken.Sum(s => CountSentences(s));
        // The target is 5 characters per second, with bounds 4.5 and 5.5. For 15 seconds: target
        // 75, lower floor(67.5) = 67, upper ceil(82.5) = 83.
        var target = seconds * 5;
        var lower = (int)Math.Floor(seconds * 4.5);
        if (total < lower)
            warnings.Add($"口播偏少：全片口播约 {total} 字，{seconds} 秒按 5 字/秒 应约 {target} 字（下限 {lower} 字）——" + "画面容易空、节奏拖，建议重跑或把痛点与产品介绍补进去。");
        var upper = (int)Math.Ceiling(seconds * 5.5);
        if (total > upper)
            warnings.Add($"口播偏多：全片口播约 {total} 字，{seconds} 秒按 5 字/秒 应约 {target} 字（上限 {upper} 字）——" + "念不完、配音会赶，建议删到 " + target + " 字以内再配。");
        // At least one sentence per 3 seconds and never fewer than 2; 15 seconds needs 5.
        var minSentences = Math.Max(2, (int)Math.Floor(seconds / 3d));
        if (sentences < minSentences)
            warnings.Add($"口播句子偏少：全片只有 {sentences} 句，{seconds} 秒按 2~3 秒一句应有 {minSentences} 句以上——" + "口播没跟着切点断句，听起来像旁白念稿，建议重跑。");
        return warnings;
    }

    /// <summary>
    /// Extracts the spoken part of a line: quoted spans first, then text after "角色说", then text
    /// after the first colon, else the whole line.
    /// </summary>
    private static string SpokenBody(string line)
    {
        // Trailing delivery notes that start with "怎么说" are cut off, but only when the phrase is
        // not at the very start.
        var cut = line.IndexOf("怎么说", StringComparison.Ordinal);
        if (cut > 0)
            line = line.Substring(0, cut);
        var quoted = QuotedSpans(line);
        if (quoted.Count > 0)
            return string.Concat(quoted);

        // Skips the three marker characters and any run of colons after them.
        var index = line.IndexOf("角色说", StringComparison.Ordinal);
        if (index >= 0)
        {
            index += 3;
            while (index < line.Length && (line[index] == '：' || line[index] == ':'))
                index++;
            return line.Substring(index);
        }
        index = line.IndexOfAny(new[] { '：', ':' });
        return index < 0 ? line : line.Substring(index + 1);
    }

    /// <summary>
    /// Collects non-empty text inside straight or curly quote pairs. A curly opener needs the curly
    /// closer.
    /// </summary>
    private static List<string> QuotedSpans(string line)
    {
        var spans = new List<string>();
        var i = 0;
        while (i < line.Length)
        {
            var ch = line[i];
            if (ch is '"' or '“')
            {
                var close = ch == '“' ? '”' : '"';
                var end = line.IndexOf(close, i + 1);
                // An empty or unclosed quote is stepped over by one character; its text is not
                // added.
                if (end > i + 1)
                {
                    spans.Add(line.Substring(i + 1, end - i - 1));
                    i = end + 1;
                    continue;
                }
            }
            i++;
        }
        return spans;
    }

    /// <summary>
    /// Counts runs of text that end at a terminator, plus a trailing unterminated run. For example,
    /// "好。真的？嗯" gives 3, and "！！" adds nothing. Commas and ASCII periods do not end a sentence.
    /// </summary>
    private static int CountSentences(string body)
    {
        var count = 0;
        var open = false;
        foreach (var ch in body)
        {
            if (char.IsWhiteSpace(ch) || ch is '"' or '<' or '>' or '“' or '”' or '「' or '」')
                continue;
            if (ch is '!' or ';' or '?' or '…' or '。' or '！' or '；' or '？')
            {
                if (open)
                {
                    count++;
                    open = false;
                }
            }
            else
            {
                open = true;
            }
        }
        return open ? count + 1 : count;
    }

    /// <summary>
    /// Counts every non-space character except quotes and angle or corner brackets, so punctuation
    /// counts toward the length.
    /// </summary>
    private static int CountSpoken(string body)
    {
        var count = 0;
        foreach (var ch in body)
        {
            if (char.IsWhiteSpace(ch) || ch is '"' or '<' or '>' or '“' or '”' or '「' or '」')
                continue;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Structure warnings are merged in with the compliance issues here, so a heading-count
    /// mismatch also counts as an issue.
    /// </summary>
    public static IReadOnlyList<string> ValidateOutput(string? text, string? inputPrompt, int expectedSegments, int expectedScripts)
    {
        var issues = new List<string>(ValidateCompliance(text, inputPrompt));
        issues.AddRange(ValidateStructureWarnings(text, expectedSegments, expectedScripts));
        return issues;
    }

    public static string RepairPrompt(string? originalText, IReadOnlyList<string> issues, int expectedSegments = 0, int expectedScripts = 1)
    {
        // Total segments apply only when more than one per script is expected. For example, 3
        // segments across 2 scripts asks for 6 marked segments.
        var totalSegments = expectedSegments > 1 ? expectedSegments * Math.Max(1, expectedScripts) : 0;
        var completeness = totalSegments > 0
            ? $"必须显式输出完整的{expectedScripts}条脚本、共{totalSegments}个豆包分段；每个分段都必须写出对应段标题并用 @@SEG@@ 标记，不得只提示检查或省略缺失段。"
            : expectedScripts > 1
                ? $"必须显式输出完整的{expectedScripts}条脚本，并保留每条脚本的完整正文，不得只提示检查或省略缺失条目。"
                : "必须显式输出完整最终稿，不得只提示检查或省略原有内容。";
        // The prompt lists the issues as bullets, restates fixed rules, states the completeness
        // demand, and appends the original draft last. A null draft becomes empty.
        return "下面是一份短视频带货脚本草稿，客户端复核未通过。请只做必要修正，保持原产品、人物、场景、时长、分段结构、使用动作和核心创意不变；修正后直接输出完整最终稿，不要解释。\n\n【必须修正的问题】\n- "
            + string.Join("\n- ", issues)
            + "\n\n【固定要求】全程无字幕、无花字、无额外屏幕文字；产品包装和人物场景前后连续；正确展示产品用法和中间变化；提问式剧情至少两人；使用合规的相对表达；豆包提示词每10秒一段。人物按真人实拍写（具体样貌，禁止磨皮、塑料皮肤、网红脸、AI脸、完美对称、完美微笑、夸张表演），每段都要重复人物/服装/场景关键点，不得只写「沿用上段设定」。\n"
            + completeness
            + "\n\n【待修正草稿】\n"
            + (originalText ?? string.Empty);
    }

    /// <summary>
    /// Collects distinct number-with-unit facts in three passes: Arabic amounts with volume, weight
    /// or count units; Arabic prices; and Chinese-numeral amounts, which skip approximate prices.
    /// </summary>
    public static IReadOnlyList<string> FactNumbers(string? text)
    {
        var found = new List<string>();
        var source = text ?? string.Empty;
        if (source.Length == 0)
            return found;
        // Ignore-case lets "ML" or "KG" match; the single-letter units "l" and "g" match too.
        foreach (Match m in Regex.Matches(source, "\\d+(?:\\.\\d+)?\\s*(?:ml|毫升|l|升|kg|千克|g|克|抽|片)", RegexOptions.IgnoreCase))
            AddFact(found, m.Value);
        foreach (Match m in Regex.Matches(source, "(?:[¥￥]\\s*\\d+(?:\\.\\d+)?)|(?:\\d+(?:\\.\\d+)?\\s*(?:元|块钱|块))"))
            AddFact(found, m.Value);
        foreach (Match m in Regex.Matches(source, "[零〇一二三四五六七八九十百千万两]+\\s*(?:毫升|升|克|千克|元|块钱|块)"))
        {
            if (!IsApproximatePrice(source, m))
                AddFact(found, m.Value);
        }
        return found;
    }

    /// <summary>
    /// Removes inner whitespace, so "500 ml" is stored as "500ml". Duplicates are compared ignoring
    /// case, so "500ML" adds nothing.
    /// </summary>
    private static void AddFact(List<string> found, string raw)
    {
        var value = Regex.Replace(raw.Trim(), "\\s+", "");
        if (value.Length == 0)
            return;
        if (!found.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase)))
            found.Add(value);
    }

    /// <summary>
    /// A Chinese-numeral amount is treated as approximate when it has only magnitude characters, or
    /// when a hedge word sits just before it.
    /// </summary>
    private static bool IsApproximatePrice(string source, Match match)
    {
        var numerals = Regex.Match(match.Value, "^[零〇一二三四五六七八九十百千万两]+").Value;
        // Numerals made only of 十, 百, 千 and 万 carry no exact digit. For example, "百块" in "大几百块"
        // counts as approximate.
        if (numerals.Length > 0 && !numerals.Any(c => "零〇一二三四五六七八九两".IndexOf(c) >= 0))
            return true;
        var before = match.Index - 1;
        if (before < 0)
            return false;
        // Looks at the one or two characters just before the match. For example, "约两千元" is
        // approximate because "约" precedes it; "三百块" at the start of a line has nothing before it
        // and is reported.
        var around = source.Substring(Math.Max(0, before - 1), Math.Min(2, before + 1));
        return around.IndexOf('大') >= 0 || around.IndexOf('几') >= 0 || around.IndexOf('上') >= 0
            || around.IndexOf('近') >= 0 || around.IndexOf('约') >= 0 || around.IndexOf('好') >= 0
            || around.Contains("不到", StringComparison.Ordinal);
    }

    /// <summary>
    /// Warns once per distinct fact found in dialogue lines anywhere in the output, quoting up to
    /// 56 characters of the line.
    /// </summary>
    public static IReadOnlyList<string> FactFabricationWarnings(string? output)
    {
        var warnings = new List<string>();
        var source = output ?? string.Empty;
        if (source.Length == 0)
            return warnings;
        var seen = new List<string>();
        foreach (var raw in source.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || !IsDialogueLine(line))
                continue;
            foreach (var hit in FactNumbers(line))
            {
                if (seen.Any(x => string.Equals(x, hit, StringComparison.OrdinalIgnoreCase)))
                    continue;
                seen.Add(hit);
                var snippet = line.Length > 56 ? line.Substring(0, 56) + "…" : line;
                // Tokens ending in a currency unit are called prices and everything else capacity;
                // the advice text differs to match.
                var kind = IsCapacityToken(hit) ? "容量" : "具体价格";
                warnings.Add($"台词里出现{kind}「{hit}」（{snippet}）——" + (IsCapacityToken(hit) ? "容量一律不报数。" : "价格只能说约数（大几百 / 大几千）。"));
            }
        }
        return warnings;
    }

    /// <summary>
    /// Counts action lines that name none of the size references, so the model has a scale for the
    /// bottle.
    /// </summary>
    public static IReadOnlyList<string> SizeAnchorWarnings(string? output)
    {
        var warnings = new List<string>();
        var source = output ?? string.Empty;
        if (source.Length == 0)
            return warnings;
        var anchors = new[] { "前臂", "小臂", "肩宽", "四分之一", "马克杯", "腰", "手掌", "杯子", "衣架" };
        var actions = 0;
        var missing = 0;
        foreach (var raw in source.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("·动作", StringComparison.Ordinal))
                continue;
            actions++;
            if (!anchors.Any(a => line.Contains(a, StringComparison.Ordinal)))
                missing++;
        }
        // The message gives missing over total action lines, e.g. "2/5".
        if (missing > 0)
            warnings.Add($"有 {missing}/{actions} 段的「动作」没写瓶子的尺度锚点——" + "生成端没有参照物，容易把瓶子画大；重跑一次或在对应段补一句（瓶高到小臂一半 / 瓶顶不到腰 / 和马克杯比四倍）。");
        return warnings;
    }

    // ---------- 液体动作 ----------

    public static string LiquidActionRule(string? label)
    {
        // Maps a liquid-action label to one detailed rule plus the common rules. Blank, default,
        // or unrecognized labels give an empty string.
        var value = (label ?? string.Empty).Trim();
        if (value.Length == 0 || value == DefaultLiquid)
            return string.Empty;
        string rule;
        // Order matters: "倒入喷壶" contains both 倒 and 喷壶 and gets the sprayer rule because that is
        // tested first; "泵头" with "倾斜" is tested before plain "泵头".
        if (value.Contains("喷壶", StringComparison.Ordinal))
            rule = LiquidPourIntoSprayer();
        else if (value.Contains("喷洒", StringComparison.Ordinal))
            rule = LiquidSpray();
        else if (value.Contains("泵头", StringComparison.Ordinal) && value.Contains("倾斜", StringComparison.Ordinal))
            rule = LiquidTiltPump();
        else if (value.Contains("泵头", StringComparison.Ordinal))
            rule = LiquidPump();
        else if (value.Contains("倒", StringComparison.Ordinal))
            rule = LiquidPour();
        else
            return string.Empty;
        return rule + "\n\n" + LiquidCommonRules;
    }

    private static string LiquidPourIntoSprayer() =>
        "【液体动作 · 倒入喷壶（照这个写，不许自由发挥）】\r\n动作链必须逐条落进画面：\r\n1) 开场是「空喷壶 + 未开封的瓶子」：先把喷壶放在台面上，一只手扶住。\r\n2) 拧开瓶盖：主手拧、副手扶瓶；拧下的盖子放到台面上，不许凭空消失。\r\n3) 旋下喷壶头，壶口朝上放稳；副手扶壶身。\r\n4) 倾倒：瓶口**贴住或对准壶口**（壶口小，瓶口与壶口距离不超过 5cm），瓶身与水平面 60~75°。\r\n5) 液流：细而稳的一股，落点在壶口正中央；壶内液面可见上升（这是\"真的倒进去了\"的证据）。\r\n6) 收尾：到八分满停手，瓶口回正，拧回喷壶头，晃一下壶身。\r\n穿帮黑名单（出现一条即废）：\r\n- 液体溢出壶口、或顺着壶外壁往下淌\r\n- 液流落在壶外、或穿过壶壁进到里面\r\n- 倒了半天液面不升、或一下就满了\r\n- 瓶口离壶口老远还继续倒\r\n- 喷壶中途换了位置、换了形状";

    private static string LiquidSpray() =>
        "【液体动作 · 直接喷洒（照这个写，不许自由发挥）】\r\n动作链必须逐条落进画面：\r\n1) 先确认喷头装好、喷嘴朝向目标；瓶身直立或略微前倾（不超过 15°）。\r\n2) 距离：喷嘴距目标表面 20~30cm，正对目标，不许斜着呛。\r\n3) 按压：食指与中指扣住扳机，按到底，节奏均匀 2~3 下。\r\n4) 雾形：扇面细雾，均匀落在目标表面形成一层湿润；⛔ 不是水柱、不是一股水。\r\n5) 收尾：松手即停喷，喷嘴不滴漏；目标表面可见湿润反光。\r\n穿帮黑名单（出现一条即废）：\r\n- 喷雾喷到自己脸上、喷到镜头玻璃上\r\n- 手指按了但不出雾，或没按就出雾\r\n- 雾从喷嘴侧面、接缝处漏出来\r\n- 雾穿过物体、穿过桌面继续飘\r\n- 喷出来的是一条水柱";

    private static string LiquidPump() =>
        "【液体动作 · 按压泵头挤出透明粘稠液体（照这个写，不许自由发挥）】\r\n动作链必须逐条落进画面：\r\n1) 开泵：先旋开或拔起泵头锁扣（写清是旋还是拔、锁扣去哪了），泵头弹起到工作位。\r\n2) 手位：副手掌心向上，托在泵嘴下方 2~3cm 接液；主手扶住瓶身。\r\n3) 按压：拇指或掌根**垂直下压到底**，行程看得见，泵头随按压下沉、松手回弹。\r\n4) 出液：一条透明粘稠的液条（或一坨）落到掌心，粘稠会拉丝，离断后往回缩。\r\n5) 收尾：液条完整落在掌心中央，不流到手腕外；泵嘴挂一小截回缩。\r\n穿帮黑名单（出现一条即废）：\r\n- 泵头没按就出液，或按了不出液\r\n- 液体从泵嘴侧面、泵头接缝冒出来\r\n- 拉丝拉成糖稀一样不断、越拉越长\r\n- 液体是水状透明的，不是粘稠状\r\n- 手穿进瓶身、瓶身被捏变形";

    private static string LiquidTiltPump() =>
        "【液体动作 · 倾斜瓶体按压泵头挤出透明液体（照这个写，不许自由发挥）】\r\n动作链必须逐条落进画面：\r\n1) 瓶身倾斜约 45°，泵嘴朝下；单手握住瓶身中段，手腕稳住不转瓶。\r\n2) 副手掌心向上，接在泵嘴下方 2~3cm。\r\n3) 按压行程约一半，挤出细柱状液体，**竖直落下**进掌心。\r\n4) 收尾：松手泵头回弹，液柱断开，泵嘴挂一滴落下。\r\n穿帮黑名单（出现一条即废）：\r\n- 倾斜后泵头结构变形、泵嘴被画歪\r\n- 液体沿瓶身外壁往下淌（根本没对准）\r\n- 泵嘴与液柱错位、液柱从旁边冒出来\r\n- 液柱斜着往外飞、不垂直\r\n- 倾斜时标签糊掉或被挡住一半";

    private static string LiquidPour() =>
        "【液体动作 · 直接倒出（照这个写，不许自由发挥）】\r\n动作链必须逐条落进画面：\r\n1) 开盖：单手拇指掀开翻盖，或另一只手拧下瓶盖；盖子放哪要写清（台面/另一只手）。\r\n2) 手位：主手握瓶身中段（标签上方），副手托瓶底或扶住承接容器边缘。\r\n3) 倾角：瓶身与水平面 30~45°，瓶口朝下；瓶口距承接面 10~15cm。\r\n4) 液流：一股连续的柱状液体，粗细约一根筷子，落点稳定不飘。\r\n5) 落点：洗衣机槽／水盆／衣物上，液流全程落在容器内，不溅到外面。\r\n6) 收尾：倒够即回正瓶身，瓶口挂一滴落下。\r\n穿帮黑名单（出现一条即废）：\r\n- 瓶盖没开就有液体流出\r\n- 液流与瓶口之间有空隙、错位、悬空一截\r\n- 液流往上飞或横着飘（重力不对）\r\n- 液流穿过盆壁、穿过手、穿过桌面\r\n- 倒的过程中瓶身被捏扁、标签移位或糊掉\r\n- 倒完瓶口还在流，或液体停在半空";

    /// <summary>
    /// Warns when a liquid action was selected but the action lines never show it being done, or
    /// never describe the liquid itself.
    /// </summary>
    public static IReadOnlyList<string> LiquidActionWarnings(string? output, string? label)
    {
        var warnings = new List<string>();
        var value = (label ?? string.Empty).Trim();
        if (value.Length == 0 || value == DefaultLiquid)
            return warnings;
        var source = output ?? string.Empty;
        if (source.Length == 0)
            return warnings;

        var hasAction = false;
        var hasLiquid = false;
        foreach (var raw in source.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("·动作", StringComparison.Ordinal))
                continue;
            // One matching action line anywhere is enough for each flag.
            if (Regex.IsMatch(line, "倒|挤|喷|按压|泵|倾|流出|落进"))
                hasAction = true;
            if (Regex.IsMatch(line, "液流|液体|水流|雾|滴|拉丝"))
                hasLiquid = true;
        }
        // At most one warning. Missing action takes precedence, and an output with no action lines
        // at all gets it.
        if (!hasAction)
            warnings.Add("选了「" + value + "」，但成品里没有任何一段写「出液动作」——生成端只会拍拿起来讲两句，倒液镜头全靠它自己脑补，最容易穿帮。");
        else if (!hasLiquid)
            warnings.Add("选了「" + value + "」，动作里没有写液流/液体本身（从哪出、落哪、什么形态）——液流与瓶口脱开、悬空、往上飞都是从这儿来的。");
        return warnings;
    }

    /// <summary>
    /// Anything not ending in a currency unit is classed as capacity.
    /// </summary>
    private static bool IsCapacityToken(string token) =>
        !token.EndsWith("元", StringComparison.Ordinal)
        && !token.EndsWith("块", StringComparison.Ordinal)
        && !token.EndsWith("块钱", StringComparison.Ordinal);

    /// <summary>
    /// Fixed prompt section on numbers. FactFabricationWarnings and ComplianceWarnings later check
    /// the output against the same limits.
    /// </summary>
    public static string FactNumberRule() =>
        "【数字边界 · 容量不报数、价格只说量级】\n- **容量与净含量：一个字都不写。** 产品名里带着多少毫升、多少升，也不许写进台词、不许换算成「大桶」「够用三个月」，不许出现在分段提示词里。\n- **价格：不提钱。** ⛔ 不许出现「元」「块」「块钱」「人民币」「¥」这些货币单位和符号，也不许说具体金额。要表达便宜划算，只说**量级**——「大几百」「大几千」「不到一千」，后面不带「块/元」；或者干脆说「比送干洗划算」。\n- 成分浓度与配比、检测或认证编号、销量与评价数、留香或持效时长、保质期、产地与厂名：只能照抄用户已经给的，没给就一个字都不许出现。\n- 可以自由写的只有**剧情量**：洗了几次、几件、几天、几个人、几瓶、几点、几十下——这些是家里的日常，不是商品参数，可以按剧情需要写。\n- 想说「量大」就用相对说法：一大桶、够一家人用一阵。\n- ⛔ 除了价格可以说量级，其他任何具体数字都不许出现——阿拉伯数字、中文数字一样算。\n- ⛔ 提示词里出现的任何数字（包括爆款公式正文里的示例数），都不是这个产品的数据，不许搬进台词。";

    /// <summary>
    /// Recognizes spoken lines: voice-over markers, timed or numbered line prefixes, "角色说", or a
    /// short speaker name followed by 说.
    /// </summary>
    private static bool IsDialogueLine(string line)
    {
        if (line.StartsWith("·口播", StringComparison.Ordinal))
            return true;
        // Accepts prefixes like "台词 3 ｜", "0-3s|" or "12秒｜": up to three digits, an optional range
        // and unit, then a pipe.
        if (Regex.IsMatch(line, "^(?:台词\\s*)?\\d{1,3}(?:\\.\\d+)?(?:\\s*[-–~]\\s*\\d+(?:\\.\\d+)?)?\\s*(?:s|秒)?\\s*[｜|]"))
            return true;
        if (line.Contains("角色说", StringComparison.Ordinal))
            return true;
        // A name of 1 to 12 characters with no space, colon or parenthesis, then 说 and a
        // parenthesis or colon, e.g. "妈妈说（急）：".
        return Regex.IsMatch(line, "^[^\\s：:（(]{1,12}\\s*说\\s*[（(：:]");
    }

    /// <summary>
    /// Scans dialogue lines only. Each banned word and each currency term is reported once for the
    /// whole output.
    /// </summary>
    public static IReadOnlyList<string> ComplianceWarnings(string? output)
    {
        var warnings = new List<string>();
        var source = output ?? string.Empty;
        if (source.Length == 0)
            return warnings;
        var seen = new List<string>();
        foreach (var raw in source.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || !IsDialogueLine(line))
                continue;

            // 面料成分里的「100%」不算极限词
            var checkedLine = Regex.Replace(line, "100\\s*%\\s*(?:桑蚕丝|蚕丝|纯棉|棉|羊毛|羊绒|真丝|亚克力|涤纶|锦纶|腈纶|氨纶)", "");
            // Words are matched against the line with fabric percentages removed, but the quoted
            // snippet shows the original line.
            foreach (var word in ComplianceWords)
            {
                if (!checkedLine.Contains(word, StringComparison.OrdinalIgnoreCase) || seen.Contains(word, StringComparer.OrdinalIgnoreCase))
                    continue;
                seen.Add(word);
                var snippet = line.Length > 52 ? line.Substring(0, 52) + "…" : line;
                warnings.Add($"出现违禁/极限词「{word}」（{snippet}）——抖音这类词会被限流甚至判违规，" + "换成相对表达（「洗后没明显缩水」这种）。");
            }

            // The 元旦 exemption applies only when the line has no ASCII digit at all.
            foreach (Match m in Regex.Matches(line, CurrencyPattern))
            {
                // 「元旦」里的「元」且整行没有数字时不算货币
                if (m.Value.EndsWith("元", StringComparison.Ordinal) && line.Contains("元旦", StringComparison.Ordinal) && !Regex.IsMatch(line, "\\d"))
                    continue;
                // Currency hits are deduplicated by matched text, so "两块" and "三块" are reported
                // separately.
                var term = "货币单位「" + m.Value.Trim() + "」";
                if (seen.Contains(term, StringComparer.OrdinalIgnoreCase))
                    continue;
                seen.Add(term);
                var snippet = line.Length > 52 ? line.Substring(0, 52) + "…" : line;
                warnings.Add($"出现{term}（{snippet}）——不许提人民币/元/块，价格只说量级（大几百、大几千），" + "不带货币单位。");
            }
        }
        return warnings;
    }

    // ---------- 数据 ----------

    private static readonly (string Scene, string Family, string Sketch)[] StoryCores =
    {
        ("laundry", "family", "故事核：母女 · 反向囤货（本片只演这一件事，不许换成别的关系）\r\n角色：妈妈（55 岁上下，穿羊绒大衣，手里攥一只空瓶，语速快、爱念叨，但精气神很好）；女儿（28 岁上下，坐在梳妆台前化妆，头都没回，语气懒懒的，被管惯了的那种无奈）\r\n开场就有事：妈妈不是来夸东西，是来派活——「你再帮我买几瓶」；观众一进来事情已经进行到一半，没有报幕\r\n顶上去：女儿先嫌——「上回那两瓶你还没用完呢」；妈妈立刻拿身上那件大衣当证据顶回去\r\n翻过来：女儿嘴上还在嫌，手已经点开了购买页——她自己也一直在买（信息差反转：嫌的人和囤的人是同一个人）\r\n落下来：一句生活话收尾，落在动作上（手指点下单，或者把瓶子塞回妈妈手里），不喊口号\r\n情绪曲线：急（妈妈）→ 顶（女儿）→ 松（两个人都笑）→ 落（下单那一下）"),
        ("laundry", "family", "故事核：夫妻 · 嘴硬手软（本片只演这一件事，不许换成别的关系）\r\n角色：老婆（32 岁上下，正蹲在洗衣机前往里头放衣服，语气不急、有理有据）；老公（34 岁上下，只出声不出镜，嗓门大、心疼钱，说话冲）\r\n开场就有事：老公的画外音先砸过来——「你疯了，囤这么多，钱大风刮来的？」；第一句就是冲突，没有铺垫\r\n顶上去：老婆不吵，一句一句算给他听（活动价多少、一瓶能洗几件、干洗一次多少钱），越算越稳\r\n翻过来：老公说着说着自己走进画面，身上穿的正是老婆买的那套——嘴上骂，身体早就用上了（态度反转）\r\n落下来：老婆抬眼看他一眼，不说话，就那一眼；老公咳一声，把话题岔开\r\n情绪曲线：冲（老公）→ 稳（老婆）→ 绷（算账那段）→ 笑（老公入镜被戳穿）→ 松（那一眼）"),
        ("laundry", "service", "故事核：干洗店 · 退钱乌龙（本片只演这一件事，不许换成别的关系）\r\n角色：C 位女士（35 岁上下，抱着叠好的羊绒衫，气冲冲、语速极快）；营业员（28 岁上下，穿工服，先懵后稳）；另外三到四位女士（群像，负责齐声喊、负责围观反应）\r\n开场就有事：一群人快步冲进前台，齐声喊「退钱退钱退钱」；观众不知道发生了什么，这就是钩子\r\n顶上去：营业员抬手做「停」的动作，接过羊绒衫展开看——「这不是上周刚送来洗的那件吗？洗得多蓬松啊」\r\n翻过来：C 位女士一句反问把局面掀翻——「这是我在家自己洗的」；不是干洗店洗坏了，是她自己洗得太好，好到别人以为送洗过（信息差反转，⚠\uFE0F 绝不贬低干洗店，只能写误会）\r\n落下来：一群人愣了半秒，然后围上来问她在哪买的；营业员也凑过来看瓶子；定格收尾\r\n情绪曲线：怒（群像齐喊）→ 懵（营业员）→ 顶（C 位反问）→ 静（全场愣住）→ 热（围上来问链接）"),
        ("laundry", "friend", "故事核：合租 · 谁动了我的毛衣（本片只演这一件事，不许换成别的关系）\r\n角色：室友 A（26 岁上下，抱着一件毛衣翻来覆去看，一脸不敢相信）；室友 B（27 岁上下，靠在门框上，抱着手臂，语气很欠但人很好）\r\n开场就有事：A 举着毛衣拦住 B——「你动我衣服了对不对」；第一句就是质问\r\n顶上去：B 不承认也不否认，反问「你自己摸摸」；A 真的上手摸，手停在那儿\r\n翻过来：B 才说「我顺手扔洗衣机了」；A 以为会被洗废，结果比送洗还软（恐惧反转：以为要完蛋，结果更好）\r\n落下来：A 立刻问「你那瓶还有吗」，B 说「最后一瓶，你别想」；两个人抢瓶子\r\n情绪曲线：疑（A 质问）→ 绷（上手摸的那两秒）→ 惊（A 反应）→ 抢（两个人抢瓶子，轻喜剧）"),
        ("laundry", "family", "故事核：婆媳 · 手洗派遇上机洗派（本片只演这一件事，不许换成别的关系）\r\n角色：婆婆（58 岁上下，手里拿着洗衣盆，固执但体面、说话有分量）；媳妇（30 岁上下，站在洗衣机旁，不顶嘴、只做事）\r\n开场就有事：婆婆把盆往台面上一放——「羊毛的哪能机洗」；这不是科普，这是拦人\r\n顶上去：媳妇不争，只把一件洗好的毛衣递过去让她摸；婆婆嘴上还在说「肯定硬了」，手已经捏上了\r\n翻过来：婆婆捏了两下不说话了，把毛衣贴到脸上蹭了蹭；隔了两秒才问「这个在哪买的」（打脸反转：反对的人先服）\r\n落下来：媳妇说「柜子里还有一瓶」，婆婆说「那瓶我拿走了」，转身就走\r\n情绪曲线：拦（婆婆）→ 稳（媳妇）→ 卡（婆婆捏衣服不说话的那两秒）→ 服（那句「哪买的」）→ 笑（拿走那瓶）"),
        ("laundry", "friend", "故事核：闺蜜 · 衣柜翻车（本片只演这一件事，不许换成别的关系）\r\n角色：主人（29 岁上下，正在叠衣服）；闺蜜（29 岁上下，随手从衣柜里抽出一件，翻看，语气直白）\r\n开场就有事：闺蜜抽出一件旧毛衣——「这件你还留着？」；一句话就把人架住了\r\n顶上去：主人不解释，说「你穿上试试」；闺蜜半信半疑地套上\r\n翻过来：闺蜜对着镜子照了半天，说「这不像旧的啊」；主人这才说这件洗过多少次（身份反转：旧衣被当成新买）\r\n落下来：闺蜜掏手机，「链接发我」；主人说「你自己搜，我记不住名字」，把瓶子推过去让她拍\r\n情绪曲线：直（闺蜜那句「还留着」）→ 疑（套上衣服）→ 惊（照镜子）→ 服（掏手机）"),
        ("laundry", "neighbor", "故事核：邻居 · 楼道追问（本片只演这一件事，不许换成别的关系）\r\n角色：邻居（40 岁上下，拎着垃圾袋正要出门，热络、嗓门亮）；主人（31 岁上下，抱着刚收的衣服，被拦在门口）\r\n开场就有事：邻居在楼道里把人拦下——「你家阳台天天飘这个味儿，用的什么」；问得很直接\r\n顶上去：主人含糊，说「就普通的」；邻居不信，凑近闻了一下怀里的衣服\r\n翻过来：邻居以为她天天送干洗（「这一个月得花多少钱」），主人说「就家里洗衣机洗的」（价格反转：以为贵，其实便宜）\r\n落下来：邻居当场要去看她家洗衣机怎么用；主人笑着让她进门\r\n情绪曲线：热（邻居追问）→ 含糊（主人躲）→ 惊（听到价格）→ 热（要进门看）"),
        ("kitchen", "family", "故事核：婆媳 · 厨房对峙（本片只演这一件事，不许换成别的关系）\r\n角色：婆婆（58 岁上下，围着围裙，手里拿着钢丝球，坚信「油就得使劲搓」）；媳妇（30 岁上下，站在灶台另一侧，手里拿着瓶，不争只做）\r\n开场就有事：婆婆把钢丝球往灶台上一拍——「你这玩意儿不管用」；一句话就是否定\r\n顶上去：媳妇不接话，把瓶递过去，让她自己喷；婆婆嘴上说「喷了也白喷」，手已经按下去了\r\n翻过来：油污自己化开往下流，婆婆拿抹布一擦就掉了，钢丝球还晾在旁边没用上（打脸反转：工具被淘汰）\r\n落下来：婆婆把钢丝球扔进垃圾桶，说「这个给我留一瓶」\r\n情绪曲线：否（婆婆）→ 僵（递瓶子那一下）→ 愣（油化开）→ 服（扔钢丝球）"),
        ("kitchen", "family", "故事核：老公 · 第一次下厨（本片只演这一件事，不许换成别的关系）\r\n角色：老公（33 岁上下，围裙系得歪歪扭扭，灶台上锅糊了一层，人在冒汗）；老婆（31 岁上下，站在门口，忍着笑）\r\n开场就有事：老公回头喊——「你别进来！」；观众一进来就闻到糊味，这就是钩子\r\n顶上去：老婆偏要进来，看了一眼锅，什么也没说，只把瓶子放在台面上\r\n翻过来：老公以为要挨骂，结果老婆说「泡十分钟」；他照做，锅底那层东西一冲就掉（预期反转：等着被骂，得到的是办法）\r\n落下来：老公松一口气，说「那我明天还做」；老婆的表情说明了一切\r\n情绪曲线：慌（老公）→ 忍笑（老婆）→ 松（冲掉那一下）→ 笑（「明天还做」）"),
        ("bath", "family", "故事核：一家三口 · 早起抢卫生间（本片只演这一件事，不许换成别的关系）\r\n角色：妈妈（34 岁上下，头发还没梳，手里拿着牙刷）；女儿（10 岁上下，抱着洗漱包站在门口）；爸爸（36 岁上下，画外音催）\r\n开场就有事：门被敲得咚咚响，爸爸在外面喊「还有多久」；一开场就是抢\r\n顶上去：妈妈不慌，一边擦一边说「你昨晚上干嘛去了」；女儿在旁边补刀\r\n翻过来：爸爸推门进来想发火，看见台面干干净净、镜子没有一点水渍，火没了（情绪反转：来吵架的人自己消气）\r\n落下来：爸爸默默退出去，说「你们先」；门带上\r\n情绪曲线：急（敲门）→ 稳（妈妈擦台面）→ 顶（女儿补刀）→ 泄（爸爸看见干净台面）"),
        ("bath", "friend", "故事核：闺蜜留宿 · 卫生间惊叹（本片只演这一件事，不许换成别的关系）\r\n角色：主人（28 岁上下，靠在门边）；闺蜜（28 岁上下，刚洗完澡，头发还湿着，站在镜子前）\r\n开场就有事：闺蜜指着镜子喊——「你家镜子怎么不起雾」；第一句是个具体到反常的细节\r\n顶上去：主人说「你再看地上」；闺蜜低头，脚边一点水痕都没有\r\n翻过来：闺蜜以为她请了保洁，主人说自己每天顺手擦（身份反转：被当成有钱请人，其实是自己动手）\r\n落下来：闺蜜蹲下去摸地面，抬头问「你用什么」；主人把瓶子从柜子里拿出来\r\n情绪曲线：惊（不起雾）→ 奇（低头看地）→ 服（知道是自己擦的）→ 要（问用什么）"),
        ("home", "family", "故事核：姐弟 · 收拾房间（本片只演这一件事，不许换成别的关系）\r\n角色：姐姐（30 岁上下，站在门口，手里拎着袋子）；弟弟（24 岁上下，坐在电脑前，耳机挂一边，一脸不耐烦）\r\n开场就有事：姐姐把袋子往他桌上一放——「你这屋还能住人吗」；一开口就是嫌弃\r\n顶上去：弟弟不服——「我这是有序的乱」；姐姐不接，直接指地板上一块印子\r\n翻过来：弟弟以为要被念叨半小时，结果姐姐蹲下去两下弄干净了，还顺手把他那件发黄的领口处理了（预期反转）\r\n落下来：弟弟凑过来看「你怎么弄的」；姐姐把瓶子扔给他，「自己弄」\r\n情绪曲线：嫌（姐姐）→ 犟（弟弟）→ 愣（两下就干净）→ 服（凑过来问）"),
        ("home", "employer", "故事核：雇主 · 家政阿姨（本片只演这一件事，不许换成别的关系）\r\n角色：雇主（36 岁上下，刚下班，包还挂在肩上）；阿姨（50 岁上下，围裙口袋插着抹布，说话很实在）\r\n开场就有事：阿姨拦在玄关——「东家，你家这个我得问一下」；一进门就被拦，观众立刻想知道是什么事\r\n顶上去：雇主以为自己哪里做得不对，站住了；阿姨从口袋里掏出那只瓶子\r\n翻过来：阿姨不是嫌不好用，是问在哪买、想带两瓶回老家（反向反转：以为要投诉，其实是打听）\r\n落下来：雇主说「我直接给你下单」；阿姨连忙摆手说不用，手却把瓶子往口袋里塞\r\n情绪曲线：紧（被拦）→ 松（掏出瓶子）→ 笑（要带回家）→ 暖（塞口袋）"),
        ("store", "service", "故事核：超市货架 · 顾客转身要走（本片只演这一件事，不许换成别的关系）\r\n角色：促销员（30 岁上下，门店工服 + 工牌，手里拿着一瓶，站姿挺拔，嗓子亮但不吵）；顾客（40 岁上下，推着购物车，车里已经有别家的同类产品，一脸「我就看看」）\r\n开场就有事：顾客把手里的瓶子放回货架，转身要走——「这个我用过，不行」；第一句就是拒绝，没有寒暄\r\n顶上去：促销员不拦人，只问一句「姐，您是不是凉水洗的」；顾客脚停住，回头看她（被说中）\r\n翻过来：促销员当场拆一瓶，倒在瓶盖里加水晃开，顺手擦在顾客手背的袖口黄印上，一擦就淡（打脸反转：最不信任的人先停住脚）\r\n落下来：顾客把货架上那瓶拿下来放进车里，嘴上还在嘴硬「我先拿一瓶试试」；促销员笑着帮她装袋\r\n情绪曲线：拒（转身要走）→ 顿（那一句说中）→ 盯（看她当场做）→ 服（自己伸手拿）"),
        ("store", "service", "故事核：超市堆头 · 顾客反过来带货（本片只演这一件事，不许换成别的关系）\r\n角色：促销员（28 岁上下，工服工牌，正蹲着补货，手里还拿着一瓶）；顾客（45 岁上下，拎着购物袋，嗓门大、很热情）\r\n开场就有事：顾客拍她肩膀——「你们这个还有吗，我楼上让我带三瓶」；促销员愣了一下（意外反转，不是来投诉）\r\n顶上去：促销员起身说「就剩这几瓶了」，顾客自己伸手往袋子里装，一边数一边说家里几口人用\r\n翻过来：旁边另一位顾客听见了也走过来拿，两个人抢最后两瓶，促销员连忙从堆头后面搬一箱出来（从众效应）\r\n落下来：促销员说「明天还有一批」，顾客说「那我明天再来」，走出两步还回头摆手\r\n情绪曲线：惊（被拍肩）→ 忙（就剩几瓶）→ 热（围过来拿）→ 暖（明天再来）"),
        ("store", "service", "故事核：门店柜台 · 售货员被问住了（本片只演这一件事，不许换成别的关系）\r\n角色：售货员（26 岁上下，工服工牌，站在柜台内侧）；顾客（50 岁上下，戴着老花镜看配料表，问得很细）\r\n开场就有事：顾客把瓶子举到眼前——「你跟我说实话，这个跟那个贵的差在哪」；第一句就把人架住了\r\n顶上去：售货员不背话术，直接把两瓶都倒一点在纸杯里，兑水晃给顾客看（一个起泡快一个发浑）\r\n翻过来：顾客以为贵的那瓶更好，结果售货员说贵的多了香精，泡沫多是加了起泡剂（认知反转）\r\n落下来：顾客把便宜那瓶放进篮子，说「早这么说不就完了」；售货员松一口气，笑了一下\r\n情绪曲线：逼（顾客追问）→ 稳（做对比）→ 转（说破香精）→ 松（放进篮子）"),
        ("home", "solo", "故事核：一个人对镜头 · 被一句难听的问住（本片只演这一件事，不许换成别的关系）\r\n角色：主角按【角色方向（人设）】指定的职业与年龄，正面对着镜头，手里拿着产品；画外一个人不出镜（助理/同行/家里人），只出声，专门拆台\r\n开场就有事：画外先砸一句——「你这不就是换个包装吗」；主角正在拧盖的手停了一下，抬眼看镜头\r\n顶上去：主角不接这句话，直接把产品放到台面上，当场做给镜头看（倒、兑、揉、冲），边做边报手上动作\r\n翻过来：做出来的结果和对方说的相反——画外没声了，隔两秒才咳一声（打脸反转：抬杠的人自己闭嘴）\r\n落下来：主角拿起成品对镜头说一句生活话收尾，手还在整理台面；⛔ 不许喊「赶紧下单」\r\n情绪曲线：噎（被问住那一秒）→ 稳（手上做）→ 转（结果说话）→ 松（收尾那句）"),
        ("home", "solo", "故事核：一个人对镜头 · 边做边被追问细节（本片只演这一件事，不许换成别的关系）\r\n角色：主角按【角色方向（人设）】指定的职业与年龄，正在做手上的活（整理/清洁/演示），画外一个人不出镜，负责一步步追问\r\n开场就有事：画外直接问「你这弄完能管几天」；主角手上没停，先回一句「你先看这儿」（不正面答，用画面顶回去）\r\n顶上去：画外继续追（「贵不贵」「伤不伤手」），主角一个问题一个动作，答得越来越短\r\n翻过来：画外最后问「那你为什么不用别的」，主角停手，说了一句实话（不是夸产品，是说自己嫌麻烦）——反向反转：不是产品好，是省事\r\n落下来：主角把东西归位，对镜头说「行了，就这样」，收了\r\n情绪曲线：追（画外连问）→ 稳（边做边答）→ 卡（那句实话前的停顿）→ 松（收工）"),
        ("costume", "costume", "故事核：古装绣坊 · 客人抱着衣服来讨说法（本片只演这一件事，不许换成别的关系）\r\n角色：掌柜（30 岁上下，素色棉麻古装，发髻利落，说话文雅但不拽文）；客人（同龄女子，抱着叠好的衣物，进门时脸色不好）\r\n开场就有事：客人把衣服往柜台上一放——「掌柜的，这料子还能救吗」；一进门就是难事\r\n顶上去：掌柜不急着答，先抖开看，指尖顺着纹理摸过去，说「不是坏了，是洗错了」（不贬低客人，只指方法）\r\n翻过来：客人以为要重新做一件，掌柜端来一盆水当场过一遍，晾开之后颜色回来了（预期反转：以为报废，其实能救）\r\n落下来：客人抚着衣料说「早该来问你」；掌柜把一小罐东西塞进她手里，「回去这么用」\r\n情绪曲线：急（抱着衣服进门）→ 稳（抖开看）→ 惊（颜色回来）→ 服（早该来问）"),
    };

    /// <summary>
    /// Luxury place lists are used when the 45% roll hits and no role scene overrides them. Which
    /// list is used follows the same product keywords as the plain lists.
    /// </summary>
    private static readonly string[] LuxuryLaundryPlaces =
    {
        "大平层的独立家政间，洗衣机烘干机嵌在一整面浅色柜里，台面是哑光石英石",
        "落地窗旁的洗衣区，窗外是城市天际线，洗衣机上方是原木搁板和一排藤编篮",
        "别墅二层的洗衣房，白色柜体通顶，中间一张大理石台面的叠衣台",
        "主卧套房的观景阳台，洗衣机藏在推拉柜内，阳台摆着藤椅与绿植",
        "轻奢公寓的家政角落，深色柜体配黄铜把手，台面只放一瓶洗衣液和一只藤篮",
    };

    private static readonly string[] LuxuryKitchenPlaces =
    {
        "大平层的中西厨，白色大理石中岛台，台面只摆一只水晶果盘",
        "落地窗旁的开放式厨房，深色岩板台面配黄铜龙头，窗外是城市景观",
        "别墅厨房的大理石岛台，上方三盏黄铜吊灯，台面光可鉴人",
        "轻奢风厨房的备餐台，哑光深绿橱柜，台面一束鲜花",
        "带中岛的现代厨房，整面嵌入式电器，台面是浅色岩板，干净得反光",
    };

    private static readonly string[] LuxuryBathroomPlaces =
    {
        "主卧套房的大理石卫生间，双台盆，镜前一圈暖光",
        "轻奢卫生间干区，岩板台面配黄铜配件，台上一瓶香氛",
        "带独立浴缸的卫生间，落地窗透进阳光，毛巾叠得整整齐齐",
        "精品酒店式卫生间，浅灰微水泥墙面，壁龛里摆着香薰和卷好的毛巾",
    };

    private static readonly string[] LuxuryHomePlaces =
    {
        "大平层客厅的浅色大理石地面，落地窗外是城市景观，沙发是米色布艺",
        "别墅客厅的木地板，落地窗边一株高大的绿植，光线通透",
        "主卧的浅色木地板，落地窗前一层薄纱窗帘，床品是白色亚麻",
        "顶层公寓的客厅，整墙落地窗，地面铺着浅色羊毛地毯",
    };

    private static readonly string[] LaundryPlaces =
    {
        "家里朝南的阳台洗衣区，洗衣机嵌在原木柜里，窗外是满树绿荫",
        "明亮的家政阳台，白色收纳柜整齐，台面上一小盆绿植",
        "卧室飘窗旁的叠衣区，浅木叠衣板，窗外阳光正好",
        "独立衣帽间，衣物按色系挂好，中间铺着浅色地毯",
        "朝南的小书房兼家政角，阳光落在木地板上，旁边一盆龟背竹",
        "客厅旁的开放式家政柜，柜内收纳整齐，台面干净",
    };

    private static readonly string[] KitchenPlaces =
    {
        "明亮的开放式厨房，白色石英石台面，木色橱柜，窗台一盆香草",
        "朝东的厨房水槽前，晨光打在台面上，锅具整齐挂在置物架",
        "现代简约厨房的中岛台，台面清爽，只摆一只陶罐和一块砧板",
        "带落地窗的厨房操作台，窗外是小区绿化，台面干净反光",
        "厨房靠窗的备餐区，浅色瓷砖，台面上一篮水果",
    };

    private static readonly string[] BathroomPlaces =
    {
        "明亮的卫生间干区，白色台面，镜边一圈暖光",
        "淋浴房外的干区，浅灰微水泥墙面，地面干净有光泽",
        "卫生间洗手台前，台上只有一瓶洗手液和一小束干花",
        "采光很好的卫生间，窗子开着，光线通透，毛巾叠得整齐",
    };

    private static readonly string[] HomePlaces =
    {
        "客厅浅木地板中央，地毯干净，沙发上靠着两只抱枕",
        "落地窗边的地板，阳光铺成一条光带，窗帘被风轻轻带起",
        "玄关的浅色地砖，鞋柜上一小盆绿植，地垫摆得整齐",
        "卧室床边，浅色地板，窗帘半开，晨光落在床尾",
    };

    /// <summary>
    /// Store, studio and costume places are used only through a role's SceneFamily, never through
    /// product keywords.
    /// </summary>
    private static readonly string[] StorePlaces =
    {
        "大型商超的日化货架通道，两侧货架齐到胸口，末端是促销堆头，地面浅灰防滑砖",
        "社区超市的洗护区，货架灯偏冷白，旁边是购物篮堆叠处和收银台",
        "连锁门店的体验柜台，柜台上一字排开试用装，身后是整面产品陈列墙",
        "卖场中央的促销堆头，四周围着价签与试用装，人流从背后经过",
        "日化区端头货架，正对主通道，背景有顾客走动的虚影",
    };

    private static readonly string[] StudioPlaces =
    {
        "家里的拍摄角，白墙前一张木桌，桌上只有产品和一块背景布，旁边立着一支柔光灯",
        "客厅靠窗处布置的拍摄位，浅色桌面上产品一字排开，窗外是小区绿化",
        "小型直播间，背景是浅色展示架，桌面放着环形灯和几支产品",
        "厨房岛台前的拍摄位，台面擦得干净，背景是挂得整齐的厨具",
    };

    private static readonly string[] CostumePlaces =
    {
        "古色古香的绣坊内景，木格窗棂透进天光，柜台是深色木料，墙上挂着叠好的布料",
        "临街布庄的柜台，木柜上码着素色棉麻，案头一盏青瓷灯",
        "绣架旁的厢房内景，窗外竹影摇动，案上摊着一件半成品衣物",
    };

    /// <summary>
    /// Each of these words found in the product text becomes a ranking key alongside the bigrams.
    /// </summary>
    private static readonly string[] ProductCategoryWords =
    {
        "洗衣液", "洗衣", "洗涤", "清洁", "去污", "除菌", "柔顺", "羊毛", "羊绒", "衣物", "厨房",
        "马桶", "管道", "油污", "泡沫", "喷雾", "香氛", "护肤", "面膜", "洗发", "家清",
    };

    /// <summary>
    /// Checked against the whole output in ValidateCompliance. The larger ComplianceWords list is
    /// checked only in dialogue lines.
    /// </summary>
    private static readonly string[] BannedOutputTerms =
    {
        "最好", "最佳", "最强", "销量第一", "全国第一", "全球第一", "唯一", "绝对", "完美", "无敌", "万能",
        "永久", "永远", "100%", "百分百", "彻底去除", "彻底清除", "完全去除", "零残留", "无残留", "一次搞定",
        "一擦就掉", "一喷就掉", "一喷全没", "立马干净", "保证去除", "神器", "震惊", "克星", "杀菌", "除菌",
        "抗菌", "抑菌", "消毒", "治疗", "治愈", "根治", "无效退款", "无效包退",
    };

    /// <summary>
    /// Ordinal phrases that ask for on-screen text, which the repair prompt's fixed rules forbid.
    /// </summary>
    private static readonly string[] SubtitleConflictTerms =
    {
        "添加字幕", "显示字幕", "配上字幕", "字幕条", "屏幕大字", "文字贴片", "标题贴纸",
    };

    /// <summary>
    /// Keys match platform labels exactly; DefaultPlatform is one of them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PlatformDescriptions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["抖音"] = "3秒强钩子 + 痛点 + 解决方案 + 效果快感 + 小黄车",
        ["视频号"] = "生活化、信任感、适合家庭/中老年场景",
        ["小红书"] = "种草、避坑、真实体验、前后对比",
        ["快手"] = "口语直接、实惠感、强转化",
        ["淘宝/天猫"] = "商品卖点、使用场景、购买理由",
        ["拼多多"] = "价格感、刚需、限时转化",
        ["豆包视频"] = "直接生成每10秒一条的豆包提示词",
    };

    /// <summary>
    /// Keys must equal the season strings produced by MonthContext, or it returns no angles.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SeasonalAngles = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["春季"] = new[] { "回南天/梅雨季潮湿重，墙面瓷砖易发霉→主打除霉除味、防潮防霉", "换季衣物清洗、除味需求上升", "春节后全屋大扫除、厨房重油污清洁", "花粉/尘螨季→除螨、空气净化相关清洁" },
        ["夏季"] = new[] { "高温厨房重油污、油烟机积油→强力去油卖点", "卫生间异味、地漏反味→除臭除味", "空调/风扇久置积灰需清洗", "蟑螂蚊虫活跃→杀虫驱虫", "生鲜冰箱异味→除味、冷藏清洁" },
        ["秋季"] = new[] { "开学季校服/书包/运动鞋清洁", "换季衣物收纳前护理", "窗帘/地毯/沙发换洗", "秋冬衣物预处理（防染色/去渍）" },
        ["冬季"] = new[] { "年终大扫除、春节备货", "羽绒服/厚冬装清洗护理", "取暖设备（暖风机/加湿器/空调）清洁", "门窗紧闭室内除味" },
    };

    /// <summary>
    /// Matched ignoring case in dialogue lines; a word found several times is reported once.
    /// </summary>
    private static readonly string[] ComplianceWords =
    {
        "最好", "最佳", "最强", "最便宜", "最划算", "最有效", "最专业", "最安全", "最省", "首选", "第一品牌",
        "销量第一", "全国第一", "行业第一", "排名第一", "排行第一", "NO.1", "TOP1", "顶级", "国家级", "独家",
        "唯一", "万能", "绝对", "百分百", "100%", "彻底", "永久", "永不", "根治", "根除", "包治", "神效", "特效",
        "速效", "杀菌", "消毒", "除菌率", "抑菌", "抗菌", "治愈", "治疗", "医用", "抗炎", "消炎", "秒杀",
        "全网最低", "最低价", "无效退款", "限时抢购", "最后一天", "仅此一天", "手慢无", "抢完即止", "点击购买",
        "立即下单", "央视", "专家推荐", "明星同款", "纯天然", "零添加", "无毒无害", "食品级", "不伤手", "不伤材质",
    };
}
