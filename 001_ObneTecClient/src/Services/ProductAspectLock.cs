using System;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services
{
    /// <summary>
    /// Computes the product's OPAQUE bounding-box aspect ratio (width/height) by scanning the
    /// cut-out's alpha channel directly in code, and turns it into a numeric constraint for the
    /// prompt. If the image has no usable mask (white background / never matted) we return
    /// <c>null</c> and the caller falls back to the legacy aspect line.
    /// </summary>
    public static class ProductAspectLock
    {
        /// <summary>Minimum alpha for a pixel to count as part of the solid silhouette.</summary>
        private const int SolidAlpha = 220;

        /// <summary>
        /// A bounding box that covers nearly the whole frame, or a sliver of it, almost certainly
        /// means the cut-out failed rather than a legitimately square/wide product.
        /// </summary>
        private const double MinCoverage = 0.02;
        private const double MaxCoverage = 0.995;

        /// <summary>±3% tolerance band quoted back to the model.</summary>
        private const double Tolerance = 0.03;

        /// <summary>
        /// Returns a lock sentence built from the MEASURED bounding-box ratio, or <c>null</c> when
        /// no reliable bounding box can be determined (caller keeps the legacy aspect line).
        /// Never throws: any decoding error degrades to <c>null</c>.
        /// </summary>
        public static string? Build(string? productPath, Action<string>? log = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(productPath) || !File.Exists(productPath)) return null;

                // OnLoad reads the whole file during Create, so the file handle is not held after
                // decoding.
                var decoder = BitmapDecoder.Create(new Uri(Path.GetFullPath(productPath)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0) return null;

                // Converting to Bgra32 puts alpha at byte offset 3 of every pixel, whatever the
                // source format, which both scans below rely on.
                var pixels = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
                int width = pixels.PixelWidth, height = pixels.PixelHeight;
                // Images under 32 pixels on a side are too small to give a stable ratio and return
                // null.
                if (width < 32 || height < 32) return null;

                var buffer = new byte[width * height * 4];
                pixels.CopyPixels(buffer, width * 4, 0);

                // No transparency at all => the product was never matted (solid background) and
                // the aspect ratio is not recoverable from the file. Bail out rather than lock on
                // an unreliable bounding box. Every 7th pixel is sampled.
                bool hasAlpha = false;
                // Stride 28 is seven BGRA pixels of 4 bytes, and starting at index 3 keeps every
                // probe on an alpha byte; an image whose only transparent pixels fall between
                // probes is treated as unmatted.
                for (var i = 3; i < buffer.Length; i += 28)
                {
                    // Below 64 counts as transparent for this probe, while the silhouette scan
                    // uses 220, so semi-transparent edge pixels count for neither test.
                    if (buffer[i] < 64) { hasAlpha = true; break; }
                }
                if (!hasAlpha)
                {
                    log?.Invoke("宽高比实测：产品图没有透明通道（白底/实底），跳过数字注入，改用文字约束。");
                    return null;
                }

                // Left and top start past the frame and right and bottom start at -1, so any solid
                // pixel pulls them inward; if none is found, right stays negative.
                int left = width, top = height, right = -1, bottom = -1;
                long solid = 0;
                for (var y = 0; y < height; y++)
                {
                    var row = y * width * 4;
                    for (var x = 0; x < width; x++)
                    {
                        // Pixels below SolidAlpha, such as soft shadows and anti-aliased fringes,
                        // stay out of both the box and the solid count.
                        if (buffer[row + x * 4 + 3] < SolidAlpha) continue;
                        solid++;
                        if (x < left) left = x;
                        if (x > right) right = x;
                        if (y < top) top = y;
                        if (y > bottom) bottom = y;
                    }
                }

                // No pixel reached SolidAlpha, so there is no box to measure.
                if (right < 0 || bottom < 0) return null;

                // Coverage sanity: a mask that is (nearly) empty or (nearly) full of the frame is
                // the signature of a failed/empty alpha plane, and the "bounding box" derived from
                // it is noise. Don't hand the model a number generated from noise.
                var coverage = (double)solid / (width * height);
                if (coverage < MinCoverage || coverage > MaxCoverage)
                {
                    log?.Invoke($"宽高比实测：实体像素占比 {coverage:P1} 不可信（阈值 {MinCoverage:P0}~{MaxCoverage:P0}），跳过数字注入。");
                    return null;
                }

                // Right and left are inclusive pixel indices, hence the +1; a box from x=10 to
                // x=109 is 100 pixels wide.
                var boxWidth = right - left + 1;
                var boxHeight = bottom - top + 1;
                // This is a second size floor, applied to the opaque box rather than the frame.
                if (boxWidth < 24 || boxHeight < 24) return null;

                // Example: a 300×900 box gives 0.333, and the band below becomes 0.323 to 0.343.
                var aspect = (double)boxWidth / boxHeight;

                // A degenerate line (effectively infinitely thin) carries no usable constraint.
                if (aspect < 0.15 || aspect > 6.5) return null;

                var min = aspect * (1.0 - Tolerance);
                var max = aspect * (1.0 + Tolerance);

                var inv = CultureInfo.InvariantCulture;
                log?.Invoke($"宽高比实测：瓶体外接框 {boxWidth}x{boxHeight}px，宽÷高 = {aspect.ToString("0.000", inv)}（允许 {min.ToString("0.000", inv)}~{max.ToString("0.000", inv)}）");

                return $"【宽高比实测 · 数字硬约束（优先于任何构图考虑）】\n" +
                       $"产品图里这只瓶（含瓶盖与提手，只算不透明实体像素，不含投影）的外接框是 {boxWidth}×{boxHeight} 像素，\n" +
                       $"**宽 ÷ 高 = {aspect.ToString("0.000", inv)}**。\n" +
                       $"成品里这只瓶的「宽 ÷ 高」必须落在 **{min.ToString("0.000", inv)} ~ {max.ToString("0.000", inv)}** 之间（±3%）。\n" +
                       $"⛔ 画成窄长条（比例偏小）或压扁变宽（比例偏大）都判废稿。\n" +
                       $"📐 尺寸算法（必须按这个算）：原瓶框宽 W、高 H；产品图宽 w0、高 h0；\n" +
                       $"   算 k1 = W÷w0、k2 = H÷h0，**取 k = min(k1, k2)**，\n" +
                       $"   新瓶尺寸 = (w0×k, h0×k)。这样新瓶会**尽量装满原瓶框**，且必然整只落在框内。\n" +
                       $"   比例不同时只有**一边**会留少量空白，这是正确的，⛔ 不许拉伸那一边去补。\n" +
                       $"📍 落位：新瓶**中心点**与原瓶框中心点重合。\n" +
                       $"   ⛔ 不许按原瓶高度定尺寸、⛔ 不许按原瓶宽度定尺寸、\n" +
                       $"   ⛔ 不许上沿对齐上沿/下沿对齐下沿/底边压底边 —— 这几种对齐必然把瓶子拉长。\n" +
                       $"⛔ 也不许把瓶子缩得明显比框小（只占六七成）—— 按 k 算它应该接近装满。\n" +
                       $"Aspect: {aspect.ToString("0.000", inv)} (width ÷ height). Keep it within ±3%.\n" +
                       $"Scale both axes by the SAME factor. Never squeeze width alone; never stretch height alone.";
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and the caller gets null, so Build never
                // throws.
                log?.Invoke($"宽高比实测失败（{ex.GetType().Name}），改用文字约束，不影响出图。");
                return null;
            }
        }
    }
}
