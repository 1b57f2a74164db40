/*
 * Decides locally whether a new product bottle differs enough from the old scene's packaging that
 * the image model should redraw the placeholder rather than fit the bottle into it, and turns that
 * decision into prompt text. Evaluate cleans the old shape class against a fixed set, compares it
 * with the new profile's class, and gets a capacity ratio through CapacityRatio, ParseCapacity and
 * Normalize, which map volumes to ML and weights to G. The resulting Verdict feeds RedrawRule,
 * which returns an empty string unless Redraw is set. CapacityFromText reuses the same regex and
 * unit mapping for display text.
 */
namespace ObneTec.Client.Services;

using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// 穿模重绘策略判定。
///
/// 默认沿用「不穿模」；但新旧瓶型 / 净含量级别差异巨大时（旧 500ml 细高瓶 → 新 2L 宽桶饮料桶等场景），
/// 让模型把新瓶套进旧占位会让产品被切掉一半。本策略由程序本地判定，满足任一条件即走换瓶重绘：
/// <list type="bullet">
///   <item>旧场景包装瓶型已知，且与新产品瓶型类不同；</item>
///   <item>新产品是宽桶类，且旧瓶型未测定；</item>
///   <item>净含量相差 ≥ 2 倍（或 ≤ 0.5 倍），且两者量纲可比。</item>
/// </list>
/// 命中时可通过 <see cref="RedrawRule"/> 生成追加到 user 段尾的「大差异换瓶重绘规则」，显式授权
/// 模型按商品真实大小重绘占位。
/// </summary>
public static class PasteFitStrategy
{
    /// <summary>净含量解析正则：数字 + ML / L / g / G / kg / KG / 斤 / 两，忽略大小写与空格。</summary>
    private static readonly Regex Capacity = new(
        @"(\d+(?:\.\d+)?)\s*(ML|L|KG|G|斤|两)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>旧场景包装类的已知取值。不在其中（含空）⇒ 视为瓶型未测定。</summary>
    private static readonly HashSet<string> KnownOld = new(StringComparer.Ordinal)
    {
        "细高瓶", "常规瓶", "宽桶", "罐", "袋",
    };

    /// <summary>
    /// 本地判定是否要走换瓶重绘策略。newShape 为 null 时新瓶型按「未测定」处理。
    /// </summary>
    /// <param name="newShape">新产品瓶型（可为 null）。</param>
    /// <param name="oldShapeClass">旧场景包装类（可为 ""）。</param>
    /// <param name="oldCapacity">旧场景净含量（可为 ""）。</param>
    /// <param name="newCapacity">新产品净含量（可为 ""）。</param>
    public static Verdict Evaluate(ProductShape.Profile newShape, string oldShapeClass, string oldCapacity, string newCapacity)
    {
        var oldClass = NormalizeClass(oldShapeClass);
        var newClass = newShape?.ShapeClass ?? "未测定";

        var ratio = CapacityRatio(oldCapacity, newCapacity);
        // A class difference needs a known old class and a non-null new profile, so an unknown old
        // class (empty after NormalizeClass) never counts here.
        var classDiff = oldClass.Length > 0 && newShape != null && oldClass != newClass;
        // Example: old "500ml" and new "2L" give 2000 / 500 = 4.0, which meets the 2.0 threshold;
        // a null ratio (unparsable input, or ml against g) never triggers.
        var capDiff = ratio is { } r && (r >= 2.0 || r <= 0.5);
        // 旧瓶型未测定 + 新产品是宽桶 → 也走策略，避免模型按字面 prompt 拉伸。
        var wideNewUnknownOld = newClass == "宽桶" && oldClass.Length == 0;
        var redraw = classDiff || capDiff || wideNewUnknownOld;

        // The reason follows a fixed priority of class, then capacity, then the wide-bucket case,
        // so only one cause is reported even when several hold.
        var reason = redraw
            ? (classDiff ? $"瓶型类不同（旧{oldClass}/新{newClass}）"
                : capDiff ? $"净含量相差 {ratio:0.0} 倍（旧{oldCapacity}/新{newCapacity}）"
                : "旧瓶型未测定且新产品为宽桶类")
            : "差异在常规范围";
        return new Verdict(
            Redraw: redraw,
            NewClass: newClass,
            NewAspect: newShape?.Aspect ?? 0,
            OldClass: oldClass,
            OldCapacity: oldCapacity ?? "",
            NewCapacity: newCapacity ?? "",
            CapacityRatio: ratio,
            Reason: reason);
    }

    /// <summary>
    /// 把判定结果拼成可追加到 user prompt 尾段的「大差异换瓶重绘」规范；未命中重绘时返回空字符串。
    /// </summary>
    public static string RedrawRule(Verdict verdict)
    {
        if (!verdict.Redraw) return "";
        var sb = new StringBuilder();
        sb.Append("【大差异换瓶重绘规则（程序测定新旧瓶型/尺寸差异大 · 换瓶布局唯一标准 · ")
            .Append("与「占位严格保持原样」「只对齐宽度」「整件产品等比置入旧占位」类指令冲突时以本段为准）】\n");
        sb.Append($"程序本地测定：旧场景包装瓶型={Describe(verdict.OldClass)}，新产品瓶型={verdict.NewClass}（宽高比约 {verdict.NewAspect:0.00}）");
        // The capacity clause is appended only when a ratio exists; CapacityRatio returns null
        // instead of a non-positive value.
        if (verdict.CapacityRatio is { } r && r > 0)
        {
            sb.Append($"；净含量旧 {Describe(verdict.OldCapacity)} / 新 {Describe(verdict.NewCapacity)}（相差 {r:0.0} 倍）");
        }
        sb.Append("。两者瓶型与尺寸级别差异大，不得把新瓶套进旧瓶轮廓或占位，按下列规则合理重绘：\n");
        sb.Append("- 形状保真：新瓶整体（瓶身、瓶盖、提手、肩部、底部、标签、logo）严格按新产品图原样放置，宽高比例与部件关系 100% 保持；严禁拉伸、压扁、扭曲、倾斜或裁掉瓶盖/提手来适应旧占位。\n");
        sb.Append("- 位置重绘：以旧瓶占位的中心为锚点水平居中，底部与旧瓶原落地线（地面/台面沿）对齐，不悬空、不穿入台面；新瓶自然宽度宽于旧占位时允许向两侧适度扩展占地，与相邻产品、文字、装饰保持间距，不得重叠遮挡任何原可见文案与元素。\n");
        sb.Append("- 尺寸合理：按场景构图与相邻元素的比例取合理大小，不被旧占位的宽度或高度绑架——新瓶明显小于旧占位时不得放大填充，明显大于旧占位时不得缩小将就；以画面协调、产品完整清晰为准。\n");
        sb.Append("- 场景复原：旧瓶占位处按相邻区域恢复为连续真实的背景/台面/投影；被新瓶占地波及的原背景自然重绘补全，不留旧瓶轮廓、残片、幽灵边缘或双重阴影。\n");
        sb.Append("- 范围收敛：除新瓶自身占地外，标题、文案、徽章、装饰、其他产品一律保持原位置、原大小、原内容，布局零漂移；随机页未提供产品B的右瓶仍按原样保留，不得按本规则移动或重绘。\n");
        return sb.ToString();
    }

    /// <summary>
    /// Holds the inputs as Evaluate cleaned them: null capacities become empty strings, and
    /// NewAspect is 0 when no profile was given.
    /// </summary>
    public sealed record Verdict(
        bool Redraw,
        string NewClass,
        double NewAspect,
        string OldClass,
        string OldCapacity,
        string NewCapacity,
        double? CapacityRatio,
        string Reason);

    // -- 内部工具 ----------------------------------------------------------

    /// <summary>
    /// 把 "300ml" / "1.5L" / "750g" / "3kg" / "1斤" / "1两" 统一到 ml / g 两个量纲后求新/旧之比。
    /// 任一无法解析、单位不可比（ml vs g）或数值不为正时返回 null，不做跨量纲换算。
    /// </summary>
    public static double? CapacityRatio(string oldCapacity, string newCapacity)
    {
        var o = ParseCapacity(oldCapacity);
        var n = ParseCapacity(newCapacity);
        if (o is null || n is null) return null;
        // Units are compared after Normalize, so "1.5L" against "750ml" becomes 1500 ML against
        // 750 ML (ratio 2.0), while "500ml" against "500g" returns null.
        if (o.Value.Unit != n.Value.Unit) return null;
        if (o.Value.N <= 0 || n.Value.N <= 0) return null;
        // The ratio is new over old, so a value of 0.5 or below means the new product is at most
        // half the old size.
        return n.Value.N / o.Value.N;
    }

    /// <summary>渲染 UI 用净含量文本（旧/新 chip 共用同一规范化）。空白输入或解析失败时返回空字符串。</summary>
    public static string CapacityFromText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var m = Capacity.Match(text);
        if (!m.Success) return "";
        // Example: "净含量 1.5L装" matches "1.5L" and renders as "1500ML"; only the first match in the
        // text is used.
        return NormalizeUnit(m.Groups[1].Value, m.Groups[2].Value);
    }

    private static (double N, string Unit)? ParseCapacity(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = Capacity.Match(text);
        if (!m.Success) return null;
        return Normalize(m.Groups[1].Value, m.Groups[2].Value);
    }

    /// <summary>统一规范：ml / g 量纲；斤/两/L/kg 折算。</summary>
    private static (double N, string Unit) Normalize(string number, string unit)
    {
        // The regex only captures digits with an optional decimal part, so invariant-culture
        // parsing of the group succeeds.
        var n = double.Parse(number, CultureInfo.InvariantCulture);
        return unit.ToUpperInvariant() switch
        {
            "ML" => (n, "ML"),
            "L" => (n * 1000, "ML"),
            "G" => (n, "G"),
            "KG" => (n * 1000, "G"),
            "斤" => (n * 500, "G"),
            "两" => (n * 50, "G"),
            _ => (n, unit.ToUpperInvariant()),
        };
    }

    private static string NormalizeUnit(string number, string unit)
    {
        var (n, u) = Normalize(number, unit);
        // The "0.##" format drops trailing zeros, so "2.5kg" renders as "2500G".
        return $"{n.ToString("0.##", CultureInfo.InvariantCulture)}{u}";
    }

    private static string NormalizeClass(string shapeClass)
    {
        var v = (shapeClass ?? "").Trim();
        // Any value outside the five known classes, including null or blank input, becomes empty,
        // which Evaluate treats as an unmeasured old shape.
        return KnownOld.Contains(v) ? v : "";
    }

    /// <summary>
    /// Empty class or capacity strings are shown as the unmeasured label in the prompt text.
    /// </summary>
    private static string Describe(string s) => s.Length == 0 ? "未测定" : s;
}
