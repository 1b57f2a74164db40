/*
 * Declares the form schema for the client's feature pages: FieldDef describes one input (single or
 * multiline text, dropdown, file or folder picker), PageDef groups fields under a title, glyph,
 * description and task kind, and Pages.All holds the fixed table of fifteen pages. A dropdown gets
 * its values from one of three places: a static Options array, a runtime-filled list named by
 * OptionsKey, or OptionsByValue keyed by the current value of the sibling field whose Label is
 * given in OptionsDependsOn. TitleOf maps a task kind back to a display title by searching All
 * first and then a small table of kinds that have no page here. The shared option arrays are
 * static fields placed above All because static field initializers run in textual order.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObneTec.Client.Services;

/// <summary>字段定义。Multiline=多行文本；IsFile=文件选择；IsDir=目录选择。</summary>
public sealed class FieldDef
{
    /// <summary>
    /// Label is also the key that another field names in OptionsDependsOn, so renaming a label
    /// means updating every dependent field on the same page; in label_design, 动作 depends on 处理模式
    /// and 规格数量 depends on 规格模式.
    /// </summary>
    public string Label { get; init; } = "";
    public string Placeholder { get; init; } = "";
    public bool Multiline { get; init; }
    /// <summary>
    /// Lines defaults to 3, and pages override it only on some Multiline fields (4, 5 or 8).
    /// Multiline path lists such as 图片路径 in wmrm keep the default 3.
    /// </summary>
    public int Lines { get; init; } = 3;
    /// <summary>
    /// Required is only a flag on the definition. Fields that are needed only in some modes, such
    /// as 新产品图路径 in detail_replace or 产品图B路径 when 随机发货 is on, stay unflagged and state the
    /// condition in their placeholder text.
    /// </summary>
    public bool Required { get; init; }
    /// <summary>
    /// Default is always text, even for numeric inputs such as 羽化 "1", 裁剪留白 "8" or 参考度 "75". Static
    /// dropdowns write it as one of their option strings, for example "20秒" from Durations; nothing
    /// here holds an index.
    /// </summary>
    public string Default { get; init; } = "";

    /// <summary>
    /// 下拉选项来源：静态 Options；或 OptionsKey（如 "formulas" / "dialect_options"）由运行时动态填充。
    /// </summary>
    public string[] Options { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// When OptionsKey is set, the field's Options stays the empty default, so the choice list has
    /// no entries until it is filled at runtime. Besides the keys in the summary, this table also
    /// uses liquid_options and role_options.
    /// </summary>
    public string OptionsKey { get; init; } = "";

    /// <summary>联动下拉：本字段选项随同一任务另一个下拉的值变化（填被依赖字段的 Label）。留空=固定 Options。</summary>
    public string OptionsDependsOn { get; init; } = "";
    /// <summary>联动下拉映射：依赖字段当前值 → 本字段可选项。</summary>
    public IReadOnlyDictionary<string, string[]> OptionsByValue { get; init; } = new Dictionary<string, string[]>();

    /// <summary>文件选择器过滤；目录选择忽略此项。</summary>
    public string FileFilter { get; init; } = "所有文件|*.*";

    /// <summary>
    /// IsFile and IsDir are separate flags, and no field in All sets both. A file field reads
    /// FileFilter, which uses the standard file-dialog format of alternating description and
    /// pattern separated by '|'. For example, "ONNX 模型|*.onnx|所有文件|*.*" yields two filter entries,
    /// and each entry may list several patterns joined by ';'.
    /// </summary>
    public bool IsFile { get; init; }
    /// <summary>
    /// None of the IsDir fields in All sets a FileFilter, which matches the summary note that
    /// folder selection ignores it. Most pages end with a 保存位置 folder field, and its placeholder
    /// says what an empty value means.
    /// </summary>
    public bool IsDir { get; init; }
    /// <summary>允许选择多张文件。</summary>
    public bool AllowMultiple { get; init; }
    /// <summary>选择时是否允许直接选择文件夹本身。</summary>
    public bool AllowFolder { get; init; }
}

/// <summary>
/// Describes one feature page. Its Fields array is kept in declaration order, and in All each field
/// named by OptionsDependsOn is declared before the field that depends on it.
/// </summary>
public sealed class PageDef
{
    /// <summary>
    /// Title is the string TitleOf returns when a kind matches this page, so changing it also
    /// changes what TitleOf reports for that kind.
    /// </summary>
    public string Title { get; init; } = "";
    /// <summary>
    /// Icon holds a one-character glyph string, and pages may share one: prompt_opt and
    /// prod_replace use the same glyph, as do detail_replace and detail_design.
    /// </summary>
    public string Icon { get; init; } = "";
    /// <summary>
    /// Desc is free display text shown with the page. It carries usage notes, such as which modes
    /// upload images, but nothing in this file parses it.
    /// </summary>
    public string Desc { get; init; } = "";
    /// <summary>任务标识，如 "prompt_gen"、"fakeimg"。</summary>
    public string Kind { get; init; } = "simulate";
    /// <summary>
    /// Fields defaults to an empty array rather than null. pdd_move and ai_chat set it to an empty
    /// array explicitly because those pages define no form inputs.
    /// </summary>
    public FieldDef[] Fields { get; init; } = System.Array.Empty<FieldDef>();
}

/// <summary>全部 15 个功能页（任务标识用下划线）。</summary>
public static class Pages
{
    /// <summary>按任务标识返回中文标题；不在此表的保留 kind 名。</summary>
    public static string TitleOf(string kind)
    {
        // A null, empty or whitespace-only kind returns the generic title "任务" before any lookup,
        // so the code below never sees such input.
        if (string.IsNullOrWhiteSpace(kind)) return "任务";
        // Trimming happens once, before both lookups, so " fakeimg " matches its page. When
        // nothing matches, the trimmed text is what the fallback returns.
        kind = kind.Trim();
        // The match is ordinal and ignores case, and FirstOrDefault takes the first page whose
        // Kind matches. Because every Kind in All is distinct, the order of pages does not change
        // the result. Example: "FAKEIMG" matches Kind "fakeimg" and returns "仿图出图".
        var page = All.FirstOrDefault(item => string.Equals(item.Kind, kind, System.StringComparison.OrdinalIgnoreCase));
        if (page is not null) return page.Title;
        // This switch is reached only when no page matches, and unlike the lookup above it is
        // case-sensitive. So "text" returns "文本处理", but "Text" falls through and comes back
        // unchanged as "Text". Similarly, "product_analysis" is not a Kind in All (that page uses
        // "_analysis"), so it reaches this table and returns "产品分析".
        return kind switch
        {
            "label_materials" => "标签素材提取",
            "label_research" => "标签品类分析",
            "label_candidates" => "标签候选生成",
            "img_design_bottle" => "图片设计 · 产品换瓶",
            "product_analysis" => "产品分析",
            "text" => "文本处理",
            "image" => "图片处理",
            _ => kind
        };
    }

    /// <summary>
    /// Several fields share this same array instance as their Options. Switch defaults are written
    /// as the text "开" or "关", so reordering these two entries changes the display order but no
    /// field's default.
    /// </summary>
    private static readonly string[] Switches = { "关", "开" };
    /// <summary>
    /// Only prompt_gen uses this list, and its Default "抖音" must stay spelled exactly like an entry
    /// here.
    /// </summary>
    private static readonly string[] Platforms = { "抖音", "视频号", "小红书", "快手", "淘宝/天猫", "拼多多", "豆包视频" };
    /// <summary>
    /// Ratio labels carry both the ratio and a description. main_image defines its own inline list
    /// with the same four strings in a different order instead of reusing this array.
    /// </summary>
    private static readonly string[] Ratios = { "9:16 竖屏", "16:9 横屏", "1:1 方屏", "3:4 竖方" };
    /// <summary>
    /// Sizes is shared by fakeimg and prod_replace, and both default to "1:1". The first entry is
    /// not a ratio; it names keeping the original size.
    /// </summary>
    private static readonly string[] Sizes = { "原图尺寸", "1:1", "16:9", "9:16", "3:4" };
    /// <summary>
    /// prompt_gen refers to duration values by their full text, so its Default is "20秒" and not a
    /// bare number.
    /// </summary>
    private static readonly string[] Durations = { "10秒", "20秒", "30秒", "40秒", "50秒", "60秒" };
    /// <summary>
    /// The label_design field 版本策略 takes LabelVersions[0] as its default, so whatever sits first
    /// here becomes the preselected strategy. The last entry is the mode that the 参考度 placeholder
    /// refers to.
    /// </summary>
    private static readonly string[] LabelVersions = {
        "十套全部生成","① 承袭原调","② 清冽水感","③ 创新·自由","④ 创新·突破",
        "⑤ 米白深棕·实物高级","⑥ 橙黄卡通·童趣","⑦ 薰衣草紫·插画柔和",
        "⑧ 放射圈注·真人萌娃","⑨ 紫色潮玩·萌趣","⑩ 焦糖棕·实物专业",
        "自定义相似度（用参考度）" };

    /// <summary>
    /// All must stay below the shared arrays above. Static initializers run top to bottom, so if
    /// All were moved above them, fields would capture null Options, and LabelVersions[0] would
    /// throw while the type initializes, which makes every use of Pages fail, TitleOf included.
    /// TitleOf reads All on each call and reflects any edit to this table.
    /// </summary>
    public static readonly PageDef[] All = new PageDef[]
    {
        new PageDef {
            // This page's only field is a search keyword whose label says that leaving it empty
            // means all. Its kind "_analysis" is found in All, so TitleOf returns this page's
            // Title.
            Title = "产品分析", Icon = "\uE9D9", Kind = "_analysis",
            Desc = "输入产品名，一键整理卖点、用户购买动机与当月热点；结果自动保存在本机，可随时导出。",
            Fields = new[] { new FieldDef { Label = "搜索关键词（留空=全部）", Placeholder = "输入产品名/关键词…" } },
        },
        new PageDef {
            Title = "提示词生成", Icon = "\uE70F", Kind = "prompt_gen",
            Desc = "按产品、平台与爆款公式生成短视频脚本；可选豆包分段、方言、液体卖点与角色方向。",
            Fields = new[] {
                new FieldDef { Label = "产品名", Required = true, Placeholder = "例：厨房重油污清洁剂" },
                new FieldDef { Label = "平台", Options = Platforms, Default = "抖音" },
                new FieldDef { Label = "视频比例", Options = Ratios, Default = "9:16 竖屏" },
                new FieldDef { Label = "时长", Options = Durations, Default = "20秒" },
                new FieldDef { Label = "豆包分段", Options = Switches, Default = "开" },
                new FieldDef { Label = "条数", Options = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" }, Default = "1" },
                new FieldDef { Label = "爆款公式", OptionsKey = "formulas", Default = "（不指定公式 · 自由生成）" },
                new FieldDef { Label = "口播框架", Options = new[] { "走现有规则（默认）", "家清九段口播（新框架）" }, Default = "走现有规则（默认）" },
                new FieldDef { Label = "方言", OptionsKey = "dialect_options", Default = "随机方言（根据提示词场景）" },
                new FieldDef { Label = "液体倒出方式", OptionsKey = "liquid_options", Default = "不指定" },
                new FieldDef { Label = "角色方向", OptionsKey = "role_options", Default = "随机" },
                new FieldDef { Label = "卖点 / 痛点素材", Multiline = true, Lines = 5, Placeholder = "粘贴真实卖点、痛点、正确用法和场景；留空使用同名调研或保守品类推导。" },
                new FieldDef { Label = "知识库", Options = Switches, Default = "开" },
            },
        },
        new PageDef {
            Title = "提示词优化", Icon = "\uE8C8", Kind = "prompt_opt",
            Desc = "把原始提示词改写得更清晰、更易执行；支持用户、系统、图像三种优化方向。",
            Fields = new[] {
                new FieldDef { Label = "原始提示词", Required = true, Multiline = true, Lines = 8, Placeholder = "粘贴要优化的提示词…" },
                new FieldDef { Label = "优化模式", Options = new[] { "用户提示词", "系统提示词", "图像提示词" }, Default = "用户提示词" },
            },
        },
        new PageDef {
            Title = "仿图出图", Icon = "\uEB9F", Kind = "fakeimg",
            Desc = "上传参考图与产品图，按模仿、裂变、痛点、一比一等模式批量出图。",
            Fields = new[] {
                new FieldDef { Label = "参考图路径", Required = true, IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "选择版式/构图参考图" },
                new FieldDef { Label = "产品图路径", Required = true, IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "选择完整真实产品图" },
                new FieldDef { Label = "模式", Options = new[] { "hitcopy", "variant", "pain", "o2o" }, Default = "hitcopy" },
                new FieldDef { Label = "数量", Default = "1", Placeholder = "每次生成数量" },
                new FieldDef { Label = "产品名", Required = true, Placeholder = "必填：如「厨房重油污清洁剂」；卖点与痛点调研、o2o 身份锁都以它为准" },
                new FieldDef { Label = "尺寸", Options = Sizes, Default = "1:1", Placeholder = "留空按模式自动选择" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
            },
        },
        new PageDef {
            Title = "提示词反推", Icon = "\uE721", Kind = "prompt_reverse",
            Desc = "上传视频提取原片口播，按新产品裂变重写真人分段提示词（不产出分帧图）。",
            Fields = new[] {
                new FieldDef { Label = "视频路径", Required = true, IsFile = true, FileFilter = "视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v|所有文件|*.*", Placeholder = "本地原视频（不超过20分钟、512MB）" },
                new FieldDef { Label = "产品名称", Required = true, Placeholder = "完整产品名称，用于复用同名调研" },
                new FieldDef { Label = "液体倒出方式", Required = true, OptionsKey = "liquid_options", Default = "不指定" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
            },
        },
        new PageDef {
            Title = "图片去水印", Icon = "\uE8EC", Kind = "wmrm",
            Desc = "自动识别并去除图片水印；OCR / 手动框选本机处理不上传原图，AI模型修复调用云端 gpt-image 去得更干净（会上传所选图片）。仅处理你拥有修改权的素材。",
            Fields = new[] {
                new FieldDef { Label = "图片路径", Required = true, IsFile = true, AllowMultiple = true, AllowFolder = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Multiline = true, Placeholder = "一行一张图片，或选择目录批量处理" },
                new FieldDef { Label = "检测模式", Options = new[] { "OCR自动", "手动框选", "AI模型修复" }, Default = "OCR自动" },
                new FieldDef { Label = "只清边缘", Options = Switches, Default = "开" },
                new FieldDef { Label = "框选区域", Multiline = true, Placeholder = "画框自动生成（0~1 坐标），无需手动填写；选图后在右侧预览图拖拽画框" },
                new FieldDef { Label = "模型路径", IsFile = true, FileFilter = "ONNX 模型|*.onnx|所有文件|*.*", Placeholder = "可选：手动指定识别模型；留空自动使用已下载的模型" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
            },
        },
        new PageDef {
            Title = "白底抠图", Icon = "\uE787", Kind = "whitebg",
            Desc = "一键抠出产品主体并保存为透明底 PNG；支持框选、边缘精修与整目录批量处理。",
            Fields = new[] {
                new FieldDef { Label = "产品图路径", Required = true, IsFile = true, AllowMultiple = true, AllowFolder = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Multiline = true, Placeholder = "一行一张图片，或选择目录批量处理" },
                new FieldDef { Label = "羽化", Default = "1", Placeholder = "0..6" },
                new FieldDef { Label = "自动裁剪", Options = Switches, Default = "开" },
                new FieldDef { Label = "自动识别产品", Options = Switches, Default = "开" },
                new FieldDef { Label = "边缘精修", Options = Switches, Default = "开" },
                new FieldDef { Label = "边缘去色污染", Options = Switches, Default = "开" },
                new FieldDef { Label = "仅保留最大连通区域", Options = Switches, Default = "关" },
                new FieldDef { Label = "裁剪留白", Default = "8", Placeholder = "像素" },
                new FieldDef { Label = "裁剪最小收益", Default = "0.06", Placeholder = "保持默认即可" },
                new FieldDef { Label = "文件后缀", Default = "_透明" },
                new FieldDef { Label = "模型路径", IsFile = true, FileFilter = "ONNX 模型|*.onnx|所有文件|*.*", Placeholder = "可选：手动指定抠图模型；留空自动使用已下载的模型" },
                new FieldDef { Label = "产品框选", Placeholder = "可选；每行 x0,y0,x1,y1（0~1），留空处理整图" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
            },
        },
        new PageDef {
            Title = "产品图替换", Icon = "\uE8C8", Kind = "prod_replace",
            Desc = "把产品放进真实场景图，自动匹配光线与角度，输出可直接使用的商品图。",
            Fields = new[] {
                new FieldDef { Label = "产品图路径", Required = true, IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "完整产品图，透明 PNG 最佳" },
                new FieldDef { Label = "场景图路径", Required = true, IsFile = true, AllowMultiple = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Multiline = true, Placeholder = "一行一个场景图路径" },
                new FieldDef { Label = "提示词", Multiline = true, Lines = 4, Placeholder = "可选：补充替换要求，不会改动原场景文字" },
                new FieldDef { Label = "尺寸", Options = Sizes, Default = "1:1" },
                new FieldDef { Label = "并发", Options = new[] { "1", "2", "3", "4" }, Default = "3" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
            },
        },
        new PageDef {
            Title = "详情页替换", Icon = "\uE8F1", Kind = "detail_replace",
            Desc = "详情页换瓶：自动识别原瓶位置并替换为新产品，支持随机发货双瓶场景。",
            Fields = new FieldDef[]
            {
                new FieldDef { Label = "新产品图路径", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "换瓶模式必填：完整新产品图" },
                new FieldDef { Label = "品牌名", Placeholder = "新品牌名，用于清理旧品牌残留" },
                new FieldDef { Label = "详情页目录", IsDir = true, Placeholder = "目录与场景图路径至少提供一项" },
                new FieldDef { Label = "场景图路径", IsFile = true, AllowMultiple = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Multiline = true, Placeholder = "可选多张详情图，一行一个路径" },
                new FieldDef { Label = "处理模式", Options = new[] { "智能换瓶", "全部换瓶", "仅复制全部" }, Default = "智能换瓶" },
                new FieldDef { Label = "提示词", Multiline = true, Lines = 4, Placeholder = "可选：补充换瓶要求（使用云端模板）" },
                new FieldDef { Label = "并发", Options = new[] { "1", "2", "3", "4" }, Default = "3" },
                new FieldDef { Label = "随机发货", Options = Switches, Default = "关" },
                new FieldDef { Label = "产品图B路径", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "随机发货包装B；开关关闭时不使用" },
                new FieldDef { Label = "随机发货模板", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "可选：留空＝自动用内置默认模板；想换版式才需要上传" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
            },
        },
        new PageDef {
            Title = "详情页设计", Icon = "\uE8F1", Kind = "detail_design",
            Desc = "上传详情页参考图：逐张读出文案与元素，按你的产品与配色重画同样张数的详情页。",
            Fields = new FieldDef[]
            {
                new FieldDef { Label = "产品名称", Required = true, Placeholder = "必填：如「羽绒服清洁剂」；品类、使用场景与卖点调研都以它为准" },
                new FieldDef { Label = "品牌名", Placeholder = "填了=品牌位换成你的品牌；留空=去掉原品牌" },
                new FieldDef { Label = "容量", Placeholder = "如 2500ml；留空=从产品包装读取" },
                new FieldDef { Label = "新产品图路径", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Required = true, Placeholder = "必填：要放进详情页的完整产品图" },
                new FieldDef { Label = "详情页参考图", IsFile = true, AllowMultiple = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Multiline = true, Required = true, Placeholder = "必填：一行一张参考详情页，几张就出几张（没有参考图做不了）" },
                new FieldDef { Label = "随机发货", Options = Switches, Default = "关" },
                new FieldDef { Label = "产品图B路径", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "勾选随机发货时填第二只包装；不勾不用填" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
                new FieldDef { Label = "并发", Options = new[] { "1", "2", "3", "4" }, Default = "3" },
            },
        },
        new PageDef {
            Title = "产品主图设计", Icon = "\uE9C8", Kind = "main_image",
            Desc = "上传产品图、写清方向、选张数(1~10)：按产品品类与已确认卖点设计场景，再排主标、副标和可选事实标签。当前带字排版支持 1:1 方屏；成图核验通过后保存，无法确认的图片提示人工检查。",
            Fields = new FieldDef[]
            {
                new FieldDef { Label = "产品图路径", Required = true, IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "必填：一张完整真实产品图（作为参考锁商品身份）" },
                new FieldDef { Label = "产品名称", Required = true, Placeholder = "必填：如「羽绒服清洁剂」；卖点调研、场景与品类判定都以它为准" },
                new FieldDef { Label = "想要的方向", Multiline = true, Lines = 3, Placeholder = "例：突出瓶身标签、想用在洗衣房场景、想强调不伤手；只写方向，不写虚构价格/认证（棚拍/纯色背景会自动忽略）" },
                new FieldDef { Label = "生成数量", Options = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" }, Default = "5" },
                new FieldDef { Label = "画面比例", Options = new[] { "1:1 方屏", "3:4 竖方", "9:16 竖屏", "16:9 横屏" }, Default = "1:1 方屏" },
                new FieldDef { Label = "模板库自动出图", Options = Switches, Default = "开", Placeholder = "开=自动调研卖点、随机套一个模板一次成图（推荐，默认已开）" },
                new FieldDef { Label = "端到端提示词文件", IsFile = true, FileFilter = "提示词文本|*.txt|所有文件|*.*", Placeholder = "备用：直接选一个成品提示词 txt 一次成图；留空=走上面开关或原两段式" },
                new FieldDef { Label = "模板库目录", IsDir = true, Placeholder = "内置已随包，留空即自动加载；无需手动指定" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出\\产品主图设计」" },
            },
        },
        new PageDef {
            Title = "豆包去水印", Icon = "\uE74D", Kind = "doubao_wm",
            Desc = "粘贴豆包分享链接，把无水印视频或图片保存到本机。",
            Fields = new[] {
                new FieldDef { Label = "分享链接", Required = true, Multiline = true, Lines = 4, Placeholder = "仅处理本人或获授权素材：粘贴豆包分享链接，可带中文文案" },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
            },
        },
        new PageDef {
            Title = "产品标签设计", Icon = "\uE8F4", Kind = "label_design",
            Desc = "三个独立工作区：AI先生成候选、首个完成稿自动选用，可换稿后贴瓶；结果需人工核对。",
            Fields = new[] {
                new FieldDef { Label = "处理模式", Options = new[] { "AI生成标签", "手动上传标签", "瓶子优化" }, Default = "AI生成标签" },
                new FieldDef { Label = "动作", Default = "生成候选", OptionsDependsOn = "处理模式", Options = new[] { "生成候选", "确认选稿并贴瓶", "自动提取素材", "调研品类卖点" },
                    OptionsByValue = new Dictionary<string, string[]>
                    {
                        ["AI生成标签"] = new[] { "生成候选", "确认选稿并贴瓶", "自动提取素材", "调研品类卖点" },
                        ["手动上传标签"] = new[] { "确认选稿并贴瓶" },
                        ["瓶子优化"] = new[] { "瓶子优化" },
                    } },
                new FieldDef { Label = "老瓶或标签路径", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "按模式：AI 作参考 / 手动传标签 / 优化用原瓶" },
                new FieldDef { Label = "新瓶路径", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "贴瓶底图；手动上传并贴瓶时必填" },
                new FieldDef { Label = "风格参考图路径多行", IsFile = true, AllowMultiple = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Multiline = true, Placeholder = "可选多张风格参考，一行一个路径" },
                new FieldDef { Label = "参考瓶型图路径", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "仅参考材质与光泽，不改变原瓶形状" },
                new FieldDef { Label = "是否模仿参考瓶颜色", Options = Switches, Default = "关" },
                new FieldDef { Label = "品牌logo", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "可选；上传后logo将融入标签设计，留空不添加" },
                new FieldDef { Label = "产品名称", Required = true, Placeholder = "必填：如「开荒保洁清洁剂」；品类判定与卖点调研都以它为准" },
                new FieldDef { Label = "品牌名", Placeholder = "不填则不展示品牌名" },
                new FieldDef { Label = "卖点多行", Multiline = true, Lines = 4, Placeholder = "每行一条真实卖点" },
                new FieldDef { Label = "风格方向", Default = "随机原创", Options = new[] { "随机原创", "原色升级", "黑金高级", "橙红热力", "蓝绿清爽", "莫兰迪灰", "漫画·美式复古", "漫画·日系", "漫画·夸张", "手绘笔触", "水彩", "水墨", "版画素描", "写实", "涂鸦", "多巴胺", "孟菲斯", "大胆撞色几何", "极简留白", "扁平插画", "线描单色", "复古怀旧", "复古版画", "轻国潮", "赛博朋克", "酸性设计", "超现实奇幻", "工业标签", "国潮插画", "日式淡雅", "弥散渐变" } },
                new FieldDef { Label = "规格模式", Options = new[] { "单容量多规格", "不同容量多规格" }, Default = "单容量多规格" },
                new FieldDef { Label = "规格数量", Options = new[] { "1", "2", "3" }, Default = "1", OptionsDependsOn = "规格模式",
                    OptionsByValue = new Dictionary<string, string[]>
                    {
                        ["单容量多规格"] = new[] { "1", "2", "3" },
                        ["不同容量多规格"] = new[] { "2", "3", "4", "5" },
                    },
                    Placeholder = "单容量：分别输出1至N瓶；不同容量：填写N个容量，每个容量只输出单瓶。" },
                new FieldDef { Label = "规格多行", Placeholder = "真实容量（含单位，如500ml）；不同容量按顺序填 2~5 个" },
                new FieldDef { Label = "参考度", Default = "75", Placeholder = "0-100；仅自定义相似度策略按此档位执行" },
                new FieldDef { Label = "已选标签路径", IsFile = true, FileFilter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*", Placeholder = "候选完成后自动选用；可换稿或上传已有标签" },
                new FieldDef { Label = "版本策略", Options = LabelVersions, Default = LabelVersions[0] },
                new FieldDef { Label = "保存位置", IsDir = true, Placeholder = "留空=保存到桌面「素材输出」" },
            },
        },
        new PageDef { Title="拼上拼搬家",Icon="\uE8AB",Kind="pdd_move",Desc="拼多多 A 店商品搬到 B 店：扫码授权 → 勾选商品并采集 → 搬运发布到铺货店草稿箱。",Fields=System.Array.Empty<FieldDef>() },
        new PageDef{Title="AI助理",Icon="\uE8CA",Kind="ai_chat",Desc="对话式编辑工作台：上传图片、说清要改什么，按意图分派到改文案 / 改字 / 改图；每轮保留版本，可预览、下载、回滚。",Fields=System.Array.Empty<FieldDef>()},
    };
}
