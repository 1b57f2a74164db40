namespace ObneTec.Client.Services;

/// <summary>
/// 一次生图调用的请求级参考图统计（跨候选累加）。
/// - <see cref="ReferenceBytesTotal"/> / <see cref="ReferenceBytesMax"/>：所有参考图 data URI 的字节数；
/// - <see cref="RequestBodyBytes"/>：整个请求体序列化后的字节数（误报"参考太大"的根因要能直观看到）。
/// </summary>
public sealed record BusinessImageResult(
    IReadOnlyList<string> Images,
    string ModelUsed,
    int ModelId,
    long ReferenceBytesTotal,
    long ReferenceBytesMax,
    int RequestBodyBytes);
