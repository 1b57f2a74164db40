using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services;

/// <summary>换瓶前的场景探测：画布尺寸，以及旧瓶是否为可按颜色定位的橙/琥珀色系。</summary>
public static class NativeBottleSwap
{
    /// <summary>Null when the scene can't be read or decoded.</summary>
    public static (int Width, int Height, bool Amber)? ProbeCanvas(string scene)
    {
        try
        {
            using var stream = new FileStream(scene, FileMode.Open, FileAccess.Read, FileShare.Read);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var pixels = new byte[checked(w * h * 4)];
            bgra.CopyPixels(pixels, w * 4, 0);
            long amber = 0;
            for (var i = 0; i < pixels.Length; i += 4)
            {
                int b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                // Orange to amber: red leads, green at a third to four fifths of it, little blue.
                if (r >= 120 && g >= r * 0.33 && g <= r * 0.8 && b <= r * 0.45) amber++;
            }
            // A bottle is a sizeable patch (2% of the canvas), not a few warm pixels.
            return (w, h, amber * 50 >= (long)w * h);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or ArgumentException or FileFormatException or OverflowException)
        {
            return null;
        }
    }
}
