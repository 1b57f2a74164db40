namespace ObneTec.Client.Services;

/// <summary>Pieces shared by the product-replace prompts.</summary>
internal static class ProductReplaceCore
{
    /// <summary>
    /// The opening block that says which input image plays which role. spec is "roles|kept": the
    /// roles of the images, then what the first image keeps. Without allowRedraw the product is
    /// copied in as photographed.
    /// </summary>
    internal static string Lead(string spec, bool allowRedraw)
    {
        var parts = spec.Split('|', 2);
        var lead = "【图片分工】" + parts[0];
        if (parts.Length > 1 && parts[1].Length > 0)
            lead += "\n第一张图的" + parts[1] + "全部照原样保留，只换产品。";
        return lead + (allowRedraw
            ? "\n产品可以按场景光影重新绘制，但外形、颜色与标签必须与产品图一致。"
            : "\n产品按产品图原样复制进画面，不许重画。");
    }
}
