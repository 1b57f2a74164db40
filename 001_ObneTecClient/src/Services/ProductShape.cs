using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services;

/// <summary>
/// 新产品的瓶型：实体外接框的宽高比，以及由它划出的包装类（与 <see cref="PasteFitStrategy"/> 的旧场景包装类同一套叫法）。
/// 罐、袋看轮廓分不出，只由识图给出，这里只分细高瓶 / 常规瓶 / 宽桶。
/// </summary>
public static class ProductShape
{
    public sealed record Profile(string ShapeClass, double Aspect);

    /// <summary>Width over height of the solid box; example: 0.3 is 细高瓶, 0.5 常规瓶, 0.8 宽桶.</summary>
    public static Profile FromAspect(double aspect) =>
        new(aspect < 0.38 ? "细高瓶" : aspect < 0.62 ? "常规瓶" : "宽桶", aspect);

    /// <summary>
    /// Measures the product's solid box: opaque pixels when the image has transparency, otherwise
    /// pixels that differ from the top-left corner colour. Returns null when nothing usable is
    /// found; like the other measurements it never throws.
    /// </summary>
    public static Profile? Measure(string productPath, Action<string>? log = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(productPath) || !File.Exists(productPath)) return null;
            var decoder = BitmapDecoder.Create(new Uri(Path.GetFullPath(productPath)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var source = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
            int width = source.PixelWidth, height = source.PixelHeight;
            var pixels = new byte[width * height * 4];
            source.CopyPixels(pixels, width * 4, 0);
            var alpha = false;
            for (var i = 3; i < pixels.Length && !alpha; i += 4) alpha = pixels[i] < 64;
            int left = width, top = height, right = -1, bottom = -1;
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var p = (y * width + x) * 4;
                    var solid = alpha
                        ? pixels[p + 3] >= 220
                        : Math.Max(Math.Abs(pixels[p] - pixels[0]), Math.Max(Math.Abs(pixels[p + 1] - pixels[1]), Math.Abs(pixels[p + 2] - pixels[2]))) > 34;
                    if (!solid) continue;
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
            if (right < 0) return null;
            var profile = FromAspect((right - left + 1d) / (bottom - top + 1));
            log?.Invoke($"瓶型实测：宽÷高 {profile.Aspect:0.00}，{profile.ShapeClass}。");
            return profile;
        }
        catch (Exception ex)
        {
            log?.Invoke($"瓶型实测失败（{ex.GetType().Name}），按未测定处理，不影响出图。");
            return null;
        }
    }
}
