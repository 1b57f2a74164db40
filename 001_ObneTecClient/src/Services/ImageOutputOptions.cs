/*
 * Holds product-image compression settings with defaults, and turns the size limit from kilobytes
 * into bytes.
 */
namespace ObneTec.Client.Services;

/// <summary>
/// 商品图输出压缩选项。
/// </summary>
public sealed record ImageOutputOptions(
    bool Enabled = true,
    int MaxKb = 1536,
    int JpegQuality = 95,
    int MinQuality = 85,
    int MaxSide = 2560)
{
    /// <summary>商品图默认口径。</summary>
    public static readonly ImageOutputOptions Default = new();

    /// <summary>
    /// Raises MaxKb to at least 256 before converting, so 100 gives 262144 bytes and the default
    /// 1536 gives 1572864.
    /// </summary>
    public long MaxBytes => Math.Max(256, MaxKb) * 1024L;
}
