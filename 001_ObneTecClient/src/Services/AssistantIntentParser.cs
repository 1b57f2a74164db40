/*
 * Sorts a user's chat sentence into chat, copy, image edit or on-image text edit using regular
 * expressions only, and pulls out the details a text edit needs. Parse runs its checks in a fixed
 * priority: empty input and rollback first, then batch-generation signals, then explicit text
 * actions, then the two "change X to Y" forms, then copy, then image edit. Whether a picture is
 * attached decides most branches, and without one the result is never a text or image edit. The
 * extraction helpers supply the target, new-text, color and size-hint arguments, and Describe
 * turns a result back into a short label.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ObneTec.Client.Models;

namespace ObneTec.Client.Services;

/// <summary>把用户原话分到四类，不调用模型，避免每句先多花一次钱。</summary>
public static class AssistantIntentParser
{
    // 撤销/回滚：用户常常就说一个字
    private static readonly Regex RollbackRegex = new("回滚|回退|退回上一|上一版|撤销上一步|还原到上一", RegexOptions.Compiled);

    // 文字/排版
    private static readonly Regex TextActionRegex = new(
        "改字|换字|文字改|标题改|标题换|把.{0,12}(改成|换成|变为|变成).{0,8}(字|标题)|字体|字号|加粗|描边|字色|文字颜色|这几个字|这行字|那行字|大字",
        RegexOptions.Compiled);

    // 文案
    private static readonly Regex CopyRegex = new(
        "文案|话术|口播|描述|卖点|写一段|写一句|起个标题|润色|口语化|通顺|改写一下|短一点|长一点",
        RegexOptions.Compiled);

    // 图像修改
    private static readonly Regex ImageRegex = new(
        "背景|换背景|去掉|移除|删掉|擦掉|加上|添加|替换|抠掉|抠出来|放大|缩小|调亮|调暗|换色|改成.{0,6}色|局部|重绘|修图|变形|换个位置|挪",
        RegexOptions.Compiled);

    // 「把X改成Y」
    private static readonly Regex ReplaceClauseRegex = new(
        "(?<old>[^，。；,;：:!！?？\\s][^，。；,;：:!！?？]{0,23}?)\\s*(?:改成|换成|改为|换为|变成|变更为)\\s*(?<new>[^，。；,;!！?？]{1,24})",
        RegexOptions.Compiled);

    // 以下看起来像「原字=摄影词/画面对象」，不当成原图里的可编辑文本
    private static readonly Regex PhotoObjectRegex = new(
        "背景|底色|背景色|颜色|主色|配色|色调|画面|整体|风格|光影|光线|尺寸|比例|分辨率|水印|标志|人物|模特|场景|产品|瓶身|瓶子|包装|容器|图案|元素|排版|版式",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 带引号的片段：「颜值 高」"top"
    private static readonly Regex QuotedRegex = new(
        "[「“\"'『《]([^」”\"'』》]{1,40})[」”\"'』》]",
        RegexOptions.Compiled);

    // 否定/约束信号：片段里出现它，就说明这是限制条件，不是要编辑的文字
    private static readonly Regex ConstraintRegex = new(
        "不要|不许|不准|别|严禁|禁止|保持|不变|无需|不能|不可|勿",
        RegexOptions.Compiled);

    // 真正的编辑动词：有它的片段（如「不要改成纯白」）不算约束
    private static readonly Regex RealEditVerbRegex = new(
        "改成|换成|改为|换为|变成|变为|加粗|放大|缩小|上调|下调",
        RegexOptions.Compiled);

    // 批量出图信号：一句话命中多个 → 走出图接口而不是改图接口
    private static readonly (string pat, string tag)[] BatchImageSignals =
    {
        ("参考图", "参考图"), ("图\\s*[0-9０-９一二三四五六七八九十]", "图N"),
        ("共\\s*[0-9一二三四五六七八九十]+\\s*张", "共N张"), ("[0-9一二三四五六七八九十]+\\s*张(图|图片)", "N张图"),
        ("[0-9]+\\s*(像素|px|PX)", "像素"), ("每屏|每张|逐屏|逐张", "每屏/每张"),
        ("裂变", "裂变"),
    };

    /// <summary>
    /// An edit verb followed within 8 characters by an opening quote, such as 改成「新品」, marks an
    /// ordinary text swap and vetoes the batch-job check.
    /// </summary>
    private static readonly Regex QuotedReplaceRegex = new(
        "(?:改成|换成|改为|换为|变成|变为)[^，。；,;]{0,8}[「“\"'『《]",
        RegexOptions.Compiled);

    /// <summary>
    /// List order is the priority, because ExtractColor returns the first entry found anywhere in
    /// the text. Compounds like 深蓝 therefore sit before their single-character stems. 红底改成蓝色 yields
    /// #D93025, since 红 is listed before 蓝.
    /// </summary>
    private static readonly (string word, string hex)[] ColorWords =
    {
        ("大红", "#D93025"),
        ("红色", "#D93025"), ("红", "#D93025"),
        ("橙色", "#F2711C"), ("橙", "#F2711C"),
        ("金黄", "#E3A008"), ("黄色", "#F5B301"), ("黄", "#F5B301"),
        ("绿色", "#2E9E44"), ("绿", "#2E9E44"),
        ("深蓝", "#123E7C"), ("蓝色", "#1A73E8"), ("蓝", "#1A73E8"),
        ("紫色", "#7B3FE4"), ("紫", "#7B3FE4"),
        ("粉色", "#E9508F"), ("粉", "#E9508F"),
        ("黑色", "#1A1A1A"), ("黑", "#1A1A1A"),
        ("白色", "#FFFFFF"), ("白", "#FFFFFF"),
        ("金色", "#C9A227"), ("金", "#C9A227"),
        ("咖啡", "#6B4A2B"), ("棕色", "#6B4A2B"), ("棕", "#6B4A2B"),
    };

    /// <summary>
    /// Needs 字 or 标题 no more than 6 characters before the size word, so 图片放大 alone gives no size
    /// hint.
    /// </summary>
    private static readonly Regex FontSizeRegex = new("(字|标题).{0,6}(大一点|小一点|大些|小些|放大|缩小)", RegexOptions.Compiled);

    /// <summary>是否「撤销上一步」说法</summary>
    public static bool IsRollback(string? text) => RollbackRegex.IsMatch(text ?? "");

    /// <summary>根据用户原话和是否带图，解析出要走哪条路</summary>
    public static AssistantIntent Parse(string? text, bool hasImage)
    {
        var raw = (text ?? "").Trim();
        // Empty or whitespace-only input becomes a Chat intent with every field empty.
        if (raw.Length == 0) return new AssistantIntent(AssistantEditKind.Chat, "", "", "", "", "");

        // Rollback is checked before anything else, so 撤销上一步 stays chat even when an image is
        // attached.
        if (RollbackRegex.IsMatch(raw))
            return new AssistantIntent(AssistantEditKind.Chat, raw, "", "", "", "");

        // Text wording that appears only inside a restriction, such as 保持字体不变, does not count as a
        // text action.
        var looksTextAction = TextActionRegex.IsMatch(raw) && !IsTextConstraintOnly(raw);
        var looksCopy = CopyRegex.IsMatch(raw);
        var looksImage = ImageRegex.IsMatch(raw);

        // 一句话里已经说「参考图/图3/N张/像素」这类生成词，是批量出图，别当成单次改图
        if (hasImage && IsBatchImageJob(raw))
            return new AssistantIntent(AssistantEditKind.Image, raw, "", "", "", "") { IsBatchJob = true };

        // 在传图的前提下：只要明确说了改字，就走改图上文字
        if (looksTextAction && hasImage)
            return new AssistantIntent(AssistantEditKind.Text, raw, GuessTarget(raw), ExtractNewText(raw), ExtractColor(raw), ExtractSizeHint(raw));

        // 「把X改成Y」这种一刀切语法：在传图且没说写文案时，就按原图里已有文字换写
        if (hasImage && !looksCopy && LooksLikeTextReplace(raw, out var replaceTarget))
            return new AssistantIntent(AssistantEditKind.Text, raw, replaceTarget, ExtractNewText(raw), ExtractColor(raw), ExtractSizeHint(raw));

        // 「有个字没改、改成政治的政」这类说法不带引号：明确带标题/字/标头这类词也放行
        if (hasImage && !looksCopy && LooksLikeTextReplaceVague(raw))
            return new AssistantIntent(AssistantEditKind.Text, raw, GuessTarget(raw), ExtractNewText(raw), ExtractColor(raw), ExtractSizeHint(raw));

        // 没带图却说了改字，或明确是文案需求 → 文案
        if (looksTextAction || looksCopy)
            return new AssistantIntent(AssistantEditKind.Copy, raw, "", ExtractNewText(raw), "", "");

        // 带了图但是在描述画面修改 → 改图
        if (hasImage && (looksImage || !looksCopy))
            return new AssistantIntent(AssistantEditKind.Image, raw, "", "", "", "");

        // Only reachable without an image: an image-edit sentence with no picture attached becomes
        // chat.
        return new AssistantIntent(AssistantEditKind.Chat, raw, "", "", "", "");
    }

    // 改字类词只出现在「不要/保持」这类约束里（附近没有真正的编辑动词）时，视为限制条件而不是改字要求
    private static bool IsTextConstraintOnly(string raw)
    {
        // A window of 12 characters on each side of every match is checked. The result is true
        // only if every window has a constraint word and no real edit verb.
        var stems = TextActionRegex.Matches(raw);
        if (stems.Count == 0) return false;
        foreach (Match s in stems)
        {
            // The window bounds are clamped to the string, so a match near either end still gets a
            // valid slice.
            var start = Math.Max(0, s.Index - 12);
            var end = Math.Min(raw.Length, s.Index + s.Length + 12);
            var window = raw[start..end];
            // A real edit verb anywhere near a match makes the whole sentence a text action, for
            // example 不要改成纯白.
            if (RealEditVerbRegex.IsMatch(window)) return false;
            // One match with no constraint word nearby is enough to treat the sentence as a real
            // text request.
            if (!ConstraintRegex.IsMatch(window)) return false;
        }
        return true;
    }

    private static bool IsBatchImageJob(string raw)
    {
        // 「改成」后面跟引号的换字说法保守按改图，避免把常规说法误判成出图
        if (QuotedReplaceRegex.IsMatch(raw)) return false;
        var n = 0;
        // Each signal counts once however often it matches. 参考图做共5张 hits 参考图 and 共N张, so n is 2
        // and the result is true.
        foreach (var (pat, _) in BatchImageSignals) if (Regex.IsMatch(raw, pat)) n++;
        return n >= 2;
    }

    /// <summary>
    /// Only the first "X改成Y" clause is examined, and source stays empty whenever the result is
    /// false.
    /// </summary>
    private static bool LooksLikeTextReplace(string raw, out string source)
    {
        source = "";
        var m = ReplaceClauseRegex.Match(raw);
        if (!m.Success) return false;
        // The old group is lazy, at most 24 characters, and cannot start with punctuation or
        // whitespace. In 帮我把促销价改成限时价 it captures 帮我把促销价.
        var clause = m.Groups["old"].Value.Trim();
        // The + strips stacked fillers, so 帮我把促销价 becomes 促销价.
        clause = Regex.Replace(clause, "^(麻烦|请|帮我|帮忙|给我|把|将|这张图里|这张图的|图里的|图里|图上|上面|其中|这个|那个)+", "").Trim();
        clause = clause.Trim('「', '」', '“', '”', '"', '\'', '『', '』', '《', '》', ' ', '：', ':' );
        // A single leftover character is too little to identify existing text.
        if (clause.Length < 2) return false;
        // 原字是摄影/背景/颜色等词而非文本：归到改图，走局部编辑而不是改文字
        if (PhotoObjectRegex.IsMatch(clause)) return false;
        // 原字只是「标题/大字」这类泛称而不是具体文字，拦掉
        if (clause is "标题" or "大字" or "这几个字" or "这行字" or "那行字" or "副标题") return false;
        source = clause;
        return true;
    }

    /// <summary>
    /// Both checks scan the whole sentence independently. Because 字 alone satisfies the second one,
    /// this catches unquoted requests that the strict clause check rejected.
    /// </summary>
    private static bool LooksLikeTextReplaceVague(string raw)
        => Regex.IsMatch(raw, "改成|换成|改为|换为|变成|变更为") && Regex.IsMatch(raw, "字|标题|大字|标头");

    /// <summary>「副标题」必须先于「标题」，否则会选错</summary>
    public static string GuessTarget(string text)
    {
        // 副 anywhere in a sentence that also mentions 标题 selects the subtitle, for example 副的那行标题.
        if (text.Contains("标题", StringComparison.Ordinal) && text.Contains("副", StringComparison.Ordinal)) return "副标题";
        if (text.Contains("标题", StringComparison.Ordinal) || text.Contains("大字", StringComparison.Ordinal)) return "标题";
        // Only reached without 标题, for example 副标改成新款.
        if (text.Contains("副标", StringComparison.Ordinal)) return "副标题";
        if (text.Contains("按钮", StringComparison.Ordinal)) return "按钮文字";
        if (text.Contains("角标", StringComparison.Ordinal) || text.Contains("标签", StringComparison.Ordinal)) return "角标文字";
        if (text.Contains("价格", StringComparison.Ordinal)) return "价格";
        if (text.Contains("容量", StringComparison.Ordinal) || text.Contains("规格", StringComparison.Ordinal)) return "规格文字";
        // Headline is the default when no known target word appears.
        return "标题";
    }

    // ---------- 解析「改成 X」 ----------

    /// <summary>「改成」后面接的新文字；说法不明确时返回空串（宁可留空也不要把改向词当新文案）</summary>
    public static string ExtractNewText(string text)
    {
        // 「改成」后面紧跟引号时最准，优先取引号里的片段
        var quoted = Regex.Match(text, "(?:改成|换成|改为|换为|变成|变更为|写成)\\s*[「“\"'『《]([^」”\"'』》]{1,40})[」”\"'』》]", RegexOptions.Compiled);
        // A quote directly after the edit verb is the most precise source and wins over every
        // later rule.
        if (quoted.Success) return quoted.Groups[1].Value.Trim();

        // 两个引号时，第二个才是目标文本（第一个是原文）
        var matches = QuotedRegex.Matches(text);
        // With two or more quoted fragments, the last one is taken as the new text, as in 「旧」→「新」.
        if (matches.Count > 1) return matches[^1].Groups[1].Value.Trim();
        // A single quote with an edit verb elsewhere in the sentence is ambiguous, so it falls
        // through to the unquoted pattern.
        if (matches.Count == 1 && !Regex.IsMatch(text, "改成|换成|改为|换为|变成|变更为|写成"))
            return matches[0].Groups[1].Value.Trim();

        var m = Regex.Match(text, "(?:改成|换成|变成|改为|换为|写成)\\s*([^，。,.；;、\\s]{1,20})", RegexOptions.Compiled);
        if (m.Success)
        {
            // 的 and 字 are trimmed from both ends, so 改成新品字 gives 新品.
            var candidate = m.Groups[1].Value.Trim().Trim('的', '字');
            // A color result is not new text. 改成红色 gives 红色, which ends with 色, so the method
            // returns an empty string and the color is left to ExtractColor.
            if (candidate.EndsWith('色') || ColorWords.Any(c => c.word == candidate)) return "";
            return candidate;
        }
        return "";
    }

    public static string ExtractColor(string text)
    {
        foreach (var (word, hex) in ColorWords)
            if (text.Contains(word, StringComparison.Ordinal)) return hex;
        return "";
    }

    private static string ExtractSizeHint(string text)
    {
        var m = FontSizeRegex.Match(text);
        if (!m.Success) return "";
        // 大一点, 大些 and 放大 contain 大 and give "up". 小一点, 小些 and 缩小 give "down".
        return m.Groups[2].Value.Contains("大", StringComparison.Ordinal) ? "up" : "down";
    }

    /// <summary>一句话描述，放在助手回复下面当折叠小标签</summary>
    public static string Describe(AssistantIntent intent) => intent.Kind switch
    {
        AssistantEditKind.Text => "改图上文字" + (intent.Target.Length > 0 ? "·" + intent.Target : "") + (intent.NewText.Length > 0 ? " →「" + intent.NewText + "」" : "") + (intent.Color.Length > 0 ? "（颜色 " + intent.Color + "）" : ""),
        AssistantEditKind.Copy => "改文案" + (intent.NewText.Length > 0 ? "·方向「" + intent.NewText + "」" : ""),
        AssistantEditKind.Image => "改图",
        _ => "对话"
    };

    /// <summary>版本名里用的 6 位时间</summary>
    public static string Stamp(DateTime when) => when.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
}
