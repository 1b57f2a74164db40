/*
 * Declares the static tables and helper types behind the TaskPageView control. V1Layout groups
 * each task's field labels into titled or untitled sections, keyed by task name or by "task|mode".
 * V1Specs adds, per key, labels to hide, label pairs and list-preview sizes. Thumbnail decoding
 * shares two caches, each guarded by its own lock, and a semaphore that limits concurrent decodes.
 * The small helpers detach elements from their parents and find a field's visible unit in
 * FormPanel. FieldEditor bundles one field's controls and state, and two one-way converters drive
 * the label preview.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.IO.Packaging;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using ObneTec.Client.Services;
using WpfPath = System.Windows.Shapes.Path;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DragEventArgs = System.Windows.DragEventArgs;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using RoutedEventArgs = global::System.Windows.RoutedEventArgs;
using UriKind = global::System.UriKind;

namespace ObneTec.Client.Views;

public partial class TaskPageView : System.Windows.Controls.UserControl
{
   
    /// <summary>
    /// Rebuilds the rect so X and Y are the smaller of the opposite edges and the size is
    /// non-negative; for Left 10 and Right 50, X becomes 10 and Width 40.
    /// </summary>
    private static Rect NormalizeRect(Rect rect)
    {
        return new Rect(
            Math.Min(rect.Left, rect.Right), Math.Min(rect.Top, rect.Bottom),
            Math.Abs(rect.Width), Math.Abs(rect.Height));
    }
    
    /// <summary>保存后触发后端修复的 kind（防线 B）。</summary>
    private static readonly HashSet<string> RedoFailedKinds = new(StringComparer.Ordinal)
    {
        "whitebg", "wmrm"
    };


    // 详情设计 V1 排版(源码 ui.ts DETAIL_DESIGN_V1_LAYOUT):产品名称 / 品牌名 / 容量 / 产品图 / 参考图 / 保存位置。
    private static readonly (string Label, string RealKey)[] DetailDesignV1Labels =
    {
        ("产品名称", "产品名称："),
        ("品牌名", "品牌名："),
        ("容量", "容量："),
        ("新产品图路径", "产品图："),
        ("详情页参考图", "参考图："),
        ("保存位置", "保存位置：")
    };
    // 详情设计 V1 的执行方法(后端无工具开关 detail_design_no_tools,源码 TASK_RUNTIME detail_design.method)。
    private static readonly (string Value, string Text)[] DetailModeItems =
    {
        ("智能换瓶", "智能换瓶（有瓶贴瓶·无瓶跳过）"),
        ("全部换瓶", "全部换瓶"),
        ("仅复制全部", "仅复制全部（不调用AI）")
    };

    /// <summary>
    /// Maps detail_replace field labels to the colon-suffixed keys; only four of the ten fields in
    /// V1Layout["detail_replace"] have an entry here.
    /// </summary>
    private static readonly (string Label, string RealKey)[] DetailReplaceV1Labels =
    {
        ("品牌名", "品牌名："),
        ("新产品图路径", "产品图："),
        ("场景图路径", "场景图："),
        ("保存位置", "保存位置：")
    };
    // 标签爆款卖点卡(标签设计页底部 kw-wrap,由后端继续开发;前端同源占位保留以便整块如实隐藏)。
    public static readonly bool LabelSellingCardVisible = false;


    // V1 真实分组与标签来自网页 TASK_RUNTIME.form + APP_TASKS_V1 的 grp（逐任务）。
    // commonOptions 需要查看/换选项，保留为可操作选择器；作为批量生产入口未实现的 bnp 持久化项隐藏。
    // 注意：三个模板选择器后端出站时静默丢弃 template（pickTemplate 先于 task !== 'bnp'），故本地永不隐藏。

    private static readonly Dictionary<string, (string Title, string[] Fields)[]> V1Layout = new()
    {
        ["prompt_gen"] = new (string, string[])[]
        {
            ("基础设置", new[] { "产品名", "平台", "视频比例" }),
            ("生成参数", new[] { "豆包分段", "时长", "条数" }),
            ("策略选择（爆款公式）", new[] { "爆款公式" }),
            ("后端调用配置（方言 / 液体倒出方式 / 角色方向）", new[] { "方言", "液体倒出方式", "角色方向" }),
            ("内容素材（卖点 / 痛点）", new[] { "卖点 / 痛点素材", "知识库" })
        },
        ["prompt_opt"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "优化模式", "原始提示词" })
        },
        ["prompt_reverse"] = new (string? Title, string[] Fields)[]
        {
            ("爆款视频反推", new[] { "产品名称", "液体倒出方式", "视频路径", "保存位置" })
        },
        ["fakeimg"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "模式", "参考图路径", "产品图路径", "产品名", "尺寸", "数量", "保存位置" })
        },
        ["fakeimg|hitcopy"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "参考图路径", "产品图路径", "产品名", "尺寸", "数量", "保存位置" })
        },
        ["fakeimg|variant"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "参考图路径", "产品图路径", "产品名", "尺寸", "数量", "保存位置" })
        },
        ["fakeimg|pain"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "产品图路径", "产品名", "尺寸", "数量", "保存位置" })
        },
        ["fakeimg|o2o"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "参考图路径", "产品图路径", "产品名", "尺寸", "数量", "保存位置" })
        },
        ["wmrm"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "图片路径", "检测模式", "只清边缘", "框选区域", "模型路径", "保存位置" })
        },
        ["whitebg"] = new (string? Title, string[] Fields)[]
        {
            ("输入", new[] { "产品图路径" }),
            ("参数", new[] { "羽化", "模型路径", "产品框选", "自动裁剪", "自动识别产品", "边缘精修", "边缘去色污染", "仅保留最大连通区域", "产品描述" }),
            ("裁剪", new[] { "裁剪留白", "裁剪最小收益" }),
            ("输出", new[] { "文件后缀", "保存位置" })
        },
        ["prod_replace"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "产品图路径", "场景图路径", "提示词", "尺寸", "保存位置", "并发" })
        },
        ["detail_replace"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "品牌名", "详情页目录", "新产品图路径", "场景图路径", "提示词", "尺寸", "保存位置", "并发", "随机发货", "产品图B路径" })
        },
        ["detail_design"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "产品名称", "品牌名", "容量", "新产品图路径", "详情页参考图", "随机发货", "产品图B路径", "保存位置", "并发" })
        },
        ["doubao_wm"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "分享链接", "保存位置" })
        },
        ["main_image"] = new (string? Title, string[] Fields)[]
        {
            (null, new[] { "产品图路径", "产品名称", "想要的方向", "生成数量", "画面比例", "模板库自动出图", "保存位置" })
        }
    };

    // 通用 V1 呈现规格：真实字段名、图片模式、显式排除项、任务表单内选择器、主图列表预览。
    private sealed record V1FormSpec(
        string[] HiddenLabels,
        (string Left, string Right)[] OptionPairs,
        (string Field, double Width, double Height, bool Inline)[] ListPreviews);

    /// <summary>
    /// Shared spec with no hidden labels, no pairs and no previews, reused by several V1Specs
    /// entries.
    /// </summary>
    private static readonly V1FormSpec EmptySpec = new(Array.Empty<string>(), Array.Empty<(string, string)>(), Array.Empty<(string, double, double, bool)>());

    /// <summary>
    /// ListPreviews tuples are (field, width, height, inline); for example, detail_design shows
    /// 详情页参考图 at 340×130 inline. HiddenLabels can name fields that V1Layout lists, such as 模型路径 and
    /// 框选区域 for wmrm. There is no plain "fakeimg" key here, although V1Layout has one.
    /// </summary>
    private static readonly Dictionary<string, V1FormSpec> V1Specs = new()
    {
        ["prompt_gen"] = new V1FormSpec(
            Array.Empty<string>(),
            new[] { ("平台", "视频比例"), ("时长", "条数") },
            Array.Empty<(string, double, double, bool)>()),
        ["prompt_reverse"] = new V1FormSpec(
            new[] { "保存位置" },
            Array.Empty<(string, string)>(),
            new[] { ("视频路径", 300d, 96d, false) }),
        ["fakeimg|hitcopy"] = new V1FormSpec(
            Array.Empty<string>(),
            Array.Empty<(string, string)>(),
            new[] { ("参考图路径", 124d, 124d, false), ("产品图路径", 124d, 124d, false) }),
        ["fakeimg|variant"] = new V1FormSpec(
            Array.Empty<string>(),
            Array.Empty<(string, string)>(),
            new[] { ("参考图路径", 124d, 124d, false), ("产品图路径", 124d, 124d, false) }),
        ["fakeimg|pain"] = new V1FormSpec(
            Array.Empty<string>(),
            Array.Empty<(string, string)>(),
            new[] { ("产品图路径", 124d, 124d, false) }),
        ["fakeimg|o2o"] = new V1FormSpec(
            Array.Empty<string>(),
            Array.Empty<(string, string)>(),
            new[] { ("参考图路径", 124d, 124d, false), ("产品图路径", 124d, 124d, false) }),
        ["detail_design"] = new V1FormSpec(
            Array.Empty<string>(),
            Array.Empty<(string, string)>(),
            new[] { ("新产品图路径", 140d, 140d, true), ("详情页参考图", 340d, 130d, true) }),
        ["detail_replace"] = EmptySpec,
        ["whitebg"] = new V1FormSpec(
            new[] { "模型路径" },
            Array.Empty<(string, string)>(),
            new[] { ("产品图路径", 124d, 124d, false) }),
        ["wmrm"] = new V1FormSpec(
            new[] { "模型路径", "框选区域" },
            Array.Empty<(string, string)>(),
            new[] { ("图片路径", 300d, 120d, false) }),
        ["main_image"] = new V1FormSpec(
            new[] { "画面比例", "端到端提示词文件", "模板库目录" },
            Array.Empty<(string, string)>(),
            new[] { ("产品图路径", 124d, 124d, false) }),
        ["prod_replace"] = EmptySpec,
        ["doubao_wm"] = EmptySpec,
        ["prompt_opt"] = EmptySpec
    };

    // 产品替换 V1 排版(源码 ui.ts PROD_REPLACE_V1_LAYOUT,main 节纵向堆叠)。
    private static readonly (string Label, string RealKey)[] ProdReplaceV1Labels =
    {
        ("产品图路径", "产品图："),
        ("场景图路径", "场景主图："),
        ("尺寸", "尺寸："),
        ("保存位置", "保存位置：")
    };

    // ===== 拖拽/选择候选图的内存缩略缓存，避免大图卡 UI =====
    private static readonly Dictionary<string, BitmapSource> _thumbCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lock for _thumbCache; that cache compares keys case-insensitively.
    /// </summary>
    private static readonly object _thumbCacheLock = new();
    // 同时最多解码 3 张,后续自动排队(卡片立即出现白底)
    private static readonly System.Threading.SemaphoreSlim _thumbGate = new(3, 3);
    // Shell 系统缓存图标缓存(按扩展名,OLE 视频等无可读缩略时走资源管理器同款空白播放帧)
    private static readonly Dictionary<string, BitmapSource> _shellThumbCache = [];
    /// <summary>
    /// Lock for _shellThumbCache, whose keys use the default comparer and so are case-sensitive,
    /// unlike _thumbCache.
    /// </summary>
    private static readonly object _shellThumbLock = new();

    /// <summary>
    /// Indices 1 to 10 give the numeral for that number; any index above 10 throws.
    /// </summary>
    private static readonly string[] ChineseNumbers = ["", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十"];
    /// <summary>
    /// Anchored per line by Multiline and matches an optional indent followed by one marker: a bare
    /// 分段, 第N段, 镜头N, 场景N, Part N, [N], (N) in full- or half-width brackets, or digits followed by 、
    /// . or ．. The N may be digits or repeated Chinese numerals, so 第十一段 matches. For example, "第3段
    /// 开场" matches "第3段", and IgnoreCase lets "part 2" match.
    /// </summary>
    private static readonly Regex SegPrefix = new(
        @"^\s*(?:分段|第\s*[一二三四五六七八九十\d]+\s*段|镜头\s*[一二三四五六七八九十\d]+|场景\s*[一二三四五六七八九十\d]+|Part\s*\d+|\[\d+\]|（\d+）|\(\d+\)|\d+[、.．])",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    // ===== 导入批次操作方法（与 V1 的 bag / bai / bam 对应）=====

    // bag:把元素从它当前父容器摘出来(升级=MAIN_BUTTONS 间的 FormPanel<->_RowHost 搬移)。
    // 顺带清行列附加属性(避免搬回去错位)。
    internal static void bag(FrameworkElement el)
    {
        // Only three parent kinds are handled; with a null or other parent the element stays where
        // it is, but its grid row and column are still cleared.
        switch (el.Parent)
        {
            // Any Panel (Grid, StackPanel, WrapPanel…) holds the element in Children.
            case Panel panel:
                panel.Children.Remove(el);
                break;
            // Content is cleared only when it is this exact element, so a control showing
            // something else is left alone.
            case ContentControl cc when cc.Content == el:
                cc.Content = null;
                break;
            // Covers Border and other single-child decorators, again only when the child is this
            // element.
            case Decorator d when d.Child == el:
                d.Child = null;
                break;
        }
        // Only Row and Column are reset; RowSpan, ColumnSpan and other attached properties stay on
        // the element.
        el.ClearValue(Grid.RowProperty);
        el.ClearValue(Grid.ColumnProperty);
    }

    // bai:字段的"细节将显示"单元(独立行则 Block,合并行则 WrapPanel;父不是 FormPanel 则无)。
    // 多选开关的终稿预览语义是"选中哪个就显示哪个"；独立 CheckBox 保留旧无边框样式。
    private FrameworkElement[] bai(FieldEditor ed)
    {
        // A field with a CheckBox has no block of its own; its visible unit is the shared
        // _boolOptionsPanel.
        if (ed.CheckBox != null)
        {
            var wrap = _boolOptionsPanel;
            // The shared panel counts only while it is a direct child of FormPanel; otherwise the
            // result is an empty array.
            return wrap != null && ReferenceEquals(wrap.Parent, FormPanel)
                ? new[] { (FrameworkElement)wrap }
                : [];
        }
        // A null Block gives null here, and so an empty result below.
        var el = ed.Block as FrameworkElement;
        // The result has at most one element, and never one whose parent is not FormPanel.
        return el != null && ReferenceEquals(el.Parent, FormPanel) ? new[] { el } : [];
    }

    // bam:字段是否被显式标注禁用(commonOptions 未实现项；模板静默丢弃项不隐藏)。
    private bool bam(FieldEditor e) => _v1Hidden.Contains(e.Definition.Label);

    /// <summary>
    /// Immutable value with title, note and body; as a record, two instances are equal when all
    /// three strings match.
    /// </summary>
    private sealed record PromptSegment(string Title, string Note, string Body);

    // 任务详情前端编辑器；MainWindow 只负责从 RuntimeTask 构建字段定义。
    private sealed class FieldEditor
    {
        /// <summary>
        /// The required members must be set in the object initializer, or construction does not
        /// compile.
        /// </summary>
        public required FieldDef Definition { get; init; }
        public required FrameworkElement Control { get; init; }
        /// <summary>
        /// Every editor carries both a TextBox and a ComboBox reference, because both are required.
        /// </summary>
        public required TextBox TextBox { get; init; }
        public required ComboBox ComboBox { get; init; }
        /// <summary>
        /// Settable after construction, unlike the init-only controls, so it can be attached later.
        /// </summary>
        public WrapPanel? ChipPanel { get; set; }
        public CheckBox? CheckBox { get; init; }
        public required TextBlock Label { get; init; }
        /// <summary>
        /// Required, and separate from Block, which is optional and settable.
        /// </summary>
        public required UIElement Container { get; init; }
        /// <summary>
        /// bai reads this to decide whether the field shows directly inside FormPanel.
        /// </summary>
        public FrameworkElement? Block { get; set; }
        /// <summary>
        /// Optional upload-related parts; these stay null unless supplied at construction.
        /// </summary>
        public WrapPanel? ThumbnailPanel { get; init; }
        public Border? DropZone { get; init; }
        public Button? UploadAddButton { get; init; }
        /// <summary>
        /// Settable after construction, like ChipPanel, Block and CompactWrapper.
        /// </summary>
        public StackPanel? UploadActions { get; set; }
        /// <summary>折叠态行容器(上传按钮条目),null=无复选行。</summary>
        public FrameworkElement? CompactWrapper { get; set; }
        /// <summary>
        /// Optional text parts, fixed at construction because they are init-only.
        /// </summary>
        public TextBlock? Hint { get; init; }
        public TextBlock? OptionsStatus { get; init; }
        /// <summary>true=用户已触碰此字段(下拉选/输入/上传);false=仍是构建期默认值。决定折叠行是否待选空态。</summary>
        public bool UserModified { get; set; }
        /// <summary>值可用性：切走模式后同题框先保留给用户复制；真提交前清理失效值。
        /// 为 true 时下拉回退显示"当前值未知"(不读 SelectedIndex.Max(0),杜绝默认 0 首项被点亮)。</summary>
        public bool HasValidSelection { get; set; }
    }

    // 预览尺寸换算：值减去参数，最小为 1。
    private sealed class LabelPreviewSizeConverter : IValueConverter
    {
        /// <summary>
        /// Returns value minus parameter, but never below 1; for 200 and 36 it gives 164, and for
        /// 20 and 36 it gives 1.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-double value counts as 0.
            double top = value is double d ? d : 0;
            // A parameter that is not a boxed double counts as 0; a plain XAML string parameter
            // falls here too, and the value is then only clamped at 1.
            double bottom = parameter is double p ? p : 0;
            return Math.Max(1, top - bottom);
        }

        /// <summary>
        /// One-way only: target edits are never pushed back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // DoNothing leaves the source value unchanged.
            return Binding.DoNothing;
        }
    }

    // ===== 标签设计主图预览（复刻源码 label-preview.ts，原生右侧上下分区）=====
    // 模式与文件名为当前页前端预览状态；活动模式贯穿右侧、预览大图、点击替换和拖拽注册，switcher 仅做视觉切换。
    private sealed partial class LabelEmptyPreviewConverter : IValueConverter
    {
        /// <summary>
        /// Shows the empty-state placeholder only while the bound value is null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any non-null value, whatever its type, collapses the placeholder.
            return value == null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One-way like the size converter; visibility changes never write back to the bound value.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returning DoNothing keeps the source untouched.
            return Binding.DoNothing;
        }
    }
}
