using System.Collections.Concurrent;

namespace ObneTec.Client.Services;

/// <summary>标签设计的模式名、固定提示词段落与品类/风格数据。</summary>
public sealed partial class NativeLabelDesign
{
    // The page's 处理模式 options.
    private const string AiMode = "AI生成标签";
    private const string UploadMode = "手动上传标签";
    private const string TextureMode = "瓶子优化";

    // Candidates all go out at once (ten for "auto"); the same figure caps the selling-point lists.
    private const int CandidateConcurrent = 10;
    // The service budget of a short vision question, in seconds.
    private const int HttpReserveSeconds = 60;

    private static readonly SemaphoreSlim WorkSlots = new(2, 2);
    private static readonly SemaphoreSlim CandidateSlots = new(CandidateConcurrent, CandidateConcurrent);
    private static readonly ModeLocks MaterialLocks = new();
    private static readonly object NameLock = new();
    private static readonly ConcurrentDictionary<string, LogoRegion?> LogoRegionCache = new();
    private static int _styleSalt = Random.Shared.Next();
    private static readonly (int W, int H)[] RatioBuckets = [(1024, 1536), (1024, 1024), (1536, 1024), (1536, 864), (1792, 1024)];

    private const string MigrationDifferences = "标签设计：候选、选稿贴瓶与瓶子优化都走云端出图，云端规则（client_config）缺失即停止；候选与瓶子优化直出不核对，贴瓶成品核对品名、瓶数与贴合，未通过的留待人工审核；积分不足时整批停止，未提交项不扣费。";

    // ---- 固定提示词段落 ----

    private const string ComplianceRule = "【合规】不印绝对化用语（最、第一、顶级、100%、彻底、永久）、医疗功效、虚假数据、价格与促销字样；卖点只写可验证的事实。";
    private const string ContainerBan = "【禁画容器】标签上不许画瓶子、桶、罐、喷壶等包装实物或产品剪影；标签只是一张平面印刷品。";
    private const string DesignFramework = "【设计总纲】先定信息层级（品名 > 容量 > 卖点 > 其它），再定版式分区与图形母题，最后定配色与工艺；风格图只提供气质与工艺，不提供内容。";
    private const string DesignQualityRule = "【设计质量】主次分明、留白充足、对齐统一；字体不超过两种，图形完整清晰，可直接印刷。";
    private const string InnovationFirst = "【创新优先·本批总纲】①每张都是新设计，不复刻原稿画面；②创新只发生在版式与表现层；③与底线冲突时，版式与表现层边界可以让步，品名、容量与合规底线不让步。";
    private const string LineageAnchor = "【血统锚点】新标签要能看出与原标签同源：沿用原标签的主图形母题与品类气质，不做成另一款产品的标签。";
    private const string LogoIdentity = "【品牌logo】品牌位只用用户提供的logo原图（参考图最后一张），图形与文字原样，不改字、不变形、不另造品牌；原标签上的旧logo一律去掉。";
    private const string SellingBan = "。卖点里不许出现容量、规格、材质、成分百分比、认证、销量或检测数据。";
    private const string WhiteLabelBan = "【白牌】本单没有品牌：标签上不印任何品牌名、商标、logo图形或公司名，原稿的品牌位取消。";

    private const string SingleBottleScopeLock = "【范围锁·单瓶】本单只改第2张瓶身上的贴标区域：瓶子位置、大小、角度、瓶盖、背景、光影一律不动，不重新构图、不加瓶、不减瓶。";
    private const string BottleFixed = "【瓶体固定最终契约】第2张瓶底图的瓶型、瓶盖、材质、颜色、角度、光影与背景全部保持原样；只改贴标区域，不许重画、变形、缩放或换角度。";
    private const string CanvasFit = "【画布·单瓶】画布就是第2张底图的画布：瓶子的位置、大小与占比不变，不裁切、不补画、不重新居中。";
    private const string MultiBottleCanvasFit = "【画布·多瓶】画布保持1:1正方形：几只瓶子大小与第2张原瓶一致、等距并排、整体居中，空间不足只延展背景。";
    private const string SurfaceFit = "【曲面贴合】标签随瓶身曲面弯曲，明暗、高光与反光和瓶身同一光源；边缘贴实，不翘边、不悬浮、不留白边。";
    private const string JugGeometry = "【方壶专项】本瓶是带侧握把手的方壶：标签只贴在正面平整区，不跨过把手、不盖住把手孔，把手与把手孔保持原样。";

    // ---- 卖点词表 ----

    // Quantity phrases are not selling points.
    private static readonly string[] SellingMeasureWords = ["一杯", "一瓶", "一桶", "一包", "一袋", "一盖", "毫升", "ml", "ML", "mL", "公斤", "千克"];

    // Drafts that get no fixed points rotate through these angles.
    private static readonly string[] SellingAngles = ["直击痛点", "使用场景", "效果对比", "省心省力", "温和安心", "专业可信"];

    // Words the selling-point research must not bring back (the bans its question lists).
    private static readonly string[] BannedSellingWords =
    [
        "一喷即净", "一喷既净", "一擦净", "一抹净", "立刻", "瞬间", "彻底", "根治", "永久", "100%", "无毒无害", "零添加",
        "最", "第一", "顶级", "国家级", "唯一", "独家", "万能", "神效", "特效", "专家推荐", "央视推荐",
        "秒杀", "全网最低", "无效退款", "限时抢购", "不锈钢", "铝", "不挑材质", "所有材质", "所有表面",
        "容量", "净含量", "规格", "认证", "销量",
    ];

    // ---- 品类 ----

    // Plain cleaning words that put an otherwise unknown product into the default category.
    private static readonly string[] GenericCleanKeywords = ["清洁", "清洗", "去污", "去渍", "洗涤"];

    private static readonly CategoryPool DefaultCategory = new("家居清洁", [], "居家清洁的家庭用户",
        ["整理家务的年轻主妇", "周末打扫的上班族"], ["明亮整洁的客厅", "收拾干净的厨房台面"]);

    private static readonly CategoryPool[] CategoryPools =
    [
        new("织物·羽绒羊毛精细洗护", ["羽绒", "羊毛", "羊绒", "真丝", "丝毛"], "注重衣物护理的家庭",
            ["抱着羽绒服的年轻妈妈", "整理毛衣的都市女性"], ["冬日阳台晾晒的蓬松羽绒服", "叠放整齐的羊毛衫"]),
        new("衣物洗护", ["洗衣", "衣物", "衣服", "内衣", "柔顺", "留香", "护色"], "家庭洗衣用户",
            ["晾衣服的家庭主妇", "抱着干净衣物的孩子"], ["阳光下的晾衣架", "整洁的洗衣房"]),
        new("硬质表面清洁", ["厨房", "油污", "重油", "油烟", "灶台", "饭店", "后厨", "去油", "开荒"], "家庭厨房与保洁人员",
            ["系围裙的家庭主妇", "穿工装的保洁师傅"], ["擦得发亮的灶台", "干净的抽油烟机"]),
        new("卫浴清洁", ["马桶", "洁厕", "卫浴", "浴室", "水垢"], "注重卫生的家庭",
            ["戴手套打扫浴室的主妇"], ["洁白的马桶与洗手台", "明亮的淋浴间玻璃"]),
        new("地板 / 地面清洁", ["地板", "拖地", "地面", "瓷砖"], "居家打扫的家庭",
            ["拿着拖把的年轻人", "光脚玩耍的孩子"], ["光洁的木地板客厅", "反光的瓷砖地面"]),
        new("管道 / 疏通", ["管道", "疏通", "下水道", "地漏"], "家庭维修用户",
            ["检查水槽的男主人"], ["通畅的厨房水槽", "干净的浴室地漏"]),
        new("织物 / 家居护理", ["除螨", "床品", "沙发", "地毯", "布艺"], "有孩子和宠物的家庭",
            ["趴在沙发上的孩子", "整理床铺的主妇"], ["铺好的干净床品", "清爽的布艺沙发"]),
    ];

    // Product names that narrow the fabric categories' people and scenes.
    private static readonly (string[] Keys, string[] Persons, string[] Scenes)[] FabricFocus =
    [
        (["羽绒"], ["穿羽绒服的年轻妈妈", "冬天出门的学生"], ["阳台上晾干蓬松的羽绒服", "雪天门口的羽绒服"]),
        (["羊毛", "羊绒"], ["穿羊毛衫的都市女性"], ["衣柜里叠好的羊毛衫", "柔软的羊绒围巾特写"]),
        (["内衣"], ["整理衣物的年轻女性"], ["叠放整齐的贴身衣物"]),
    ];

    // Product names that narrow the hard-surface category's people, scenes and crowd.
    private static readonly (string[] Keys, string[] Persons, string[] Scenes, string Crowd)[] ScrubFocus =
    [
        (["厨房", "油污", "重油", "油烟"], ["系围裙的家庭主妇", "饭店后厨师傅"], ["擦净的灶台与油烟机", "光亮的不粘锅"], "家庭厨房与餐饮后厨"),
        (["开荒", "保洁"], ["穿工装的保洁师傅"], ["装修后清扫干净的新房", "擦净的窗台与玻璃"], "开荒保洁与家政人员"),
    ];

    // ---- 风格与设计方向 ----

    private static readonly Dictionary<string, string> StyleDescriptions = new()
    {
        ["随机原创"] = "不预设风格，按品类与素材原创一套新设计。",
        ["原色升级"] = "保留原标签主色，提升质感与层次，版式更精致。",
        ["黑金高级"] = "黑底配金色细线与烫金字，克制留白，高级质感。",
        ["橙红热力"] = "橙红暖色大面积铺底，粗体标题，活力醒目。",
        ["蓝绿清爽"] = "蓝绿渐变与水感元素，清新干净。",
        ["莫兰迪灰"] = "低饱和灰调配色，柔和安静，细线分隔。",
        ["漫画·美式复古"] = "美式复古漫画：粗黑描边、网点阴影、对话气泡。",
        ["漫画·日系"] = "日系漫画：干净线条、明亮平涂、可爱人物。",
        ["漫画·夸张"] = "夸张漫画：动态线、爆炸框、夸张表情。",
        ["手绘笔触"] = "手绘笔触：可见的铅笔或马克笔线条，温暖随性。",
        ["水彩"] = "水彩晕染：透明叠色、柔和边缘、纸张纹理。",
        ["水墨"] = "水墨：墨色浓淡与留白，东方意境。",
        ["版画素描"] = "版画素描：刻线与排线表现明暗，复古单色。",
        ["写实"] = "写实摄影：真实光影与质感，主体清晰。",
        ["涂鸦"] = "街头涂鸦：喷漆质感、手写字、随性贴纸。",
        ["多巴胺"] = "多巴胺配色：高饱和糖果色撞色，快乐跳跃。",
        ["孟菲斯"] = "孟菲斯：几何图形、波点与折线，撞色拼贴。",
        ["大胆撞色几何"] = "大块几何色面强烈撞色，构图有力。",
        ["极简留白"] = "极简：大面积留白，少量元素，信息精炼。",
        ["扁平插画"] = "扁平插画：纯色块造型，无渐变，干净利落。",
        ["线描单色"] = "单色线描：一种颜色的细线插画，简洁雅致。",
        ["复古怀旧"] = "复古怀旧：做旧纸色、老式字体、年代感装饰。",
        ["复古版画"] = "复古版画：套色错位、粗颗粒、有限色板。",
        ["轻国潮"] = "轻国潮：传统纹样点缀、现代排版、明快配色。",
        ["赛博朋克"] = "赛博朋克：霓虹光、深色底、科技线条。",
        ["酸性设计"] = "酸性设计：金属渐变、液态形、实验字体。",
        ["超现实奇幻"] = "超现实：比例错位、梦幻场景、奇妙组合。",
        ["工业标签"] = "工业标签：规整网格、编号与警示条、硬朗字体。",
        ["国潮插画"] = "国潮插画：传统元素插画化、浓郁配色、吉祥纹样。",
        ["日式淡雅"] = "日式淡雅：浅淡配色、细字体、大量留白。",
        ["弥散渐变"] = "弥散渐变：柔和色彩渐变晕开，轻盈通透。",
    };

    private static readonly DesignDirection[] DesignDirections =
    [
        new("微距质感", "使用对象或材质的微距特写", "大图占上半幅，文字压在下方实底条", "瓶身主色的深浅层次", "粗黑体标题配细体说明"),
        new("几何拼块", "用几何色块拼出使用对象的抽象形", "不对称分区，色块与文字咬合", "主色加一个对比色", "几何无衬线体"),
        new("手作插画", "线描加平涂的使用场景插画", "插画环绕标题，卖点做成小标签", "柔和低饱和配色", "圆润手写感标题"),
        new("前后对比", "使用前后对比的两格画面", "两格对比，标题居中压线", "前暗后亮的对比配色", "醒目粗体"),
        new("留白极简", "一个放大的主图形母题", "大面积留白，文字小而精", "单色或双色", "细黑体"),
        new("徽章复古", "复古徽章与缎带装饰", "居中对称的徽章式构图", "复古暖色", "衬线标题体"),
    ];
}
