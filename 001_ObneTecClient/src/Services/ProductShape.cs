namespace ObneTec.Client.Services;

/// <summary>产品瓶型实测结果：PasteFitStrategy 按瓶型类与宽高比判定是否走换瓶重绘。</summary>
public static class ProductShape
{
    /// <summary>ShapeClass is one of 细高瓶 / 常规瓶 / 宽桶 / 罐 / 袋; Aspect is width over height.</summary>
    public sealed record Profile(string ShapeClass, double Aspect);
}
