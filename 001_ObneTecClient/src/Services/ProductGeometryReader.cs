using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services;

/// <summary>
/// Measures <see cref="ProductGeometry"/> from the product image's pixels, and words the product's
/// footprint in the scene for the prompt.
/// </summary>
internal static class ProductGeometryReader
{
    /// <summary>
    /// A cut-out (any clear pixel) is measured by its alpha; a solid image by its distance from
    /// the corner colour, and then its hole is not measured. Returns null when nothing reliable is
    /// found; never throws.
    /// </summary>
    internal static ProductGeometry? Measure(string productPath, Action<string>? log = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(productPath) || !File.Exists(productPath)) return null;
            var decoder = BitmapDecoder.Create(new Uri(Path.GetFullPath(productPath)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;
            var source = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
            int w = source.PixelWidth, h = source.PixelHeight;
            if (w < 32 || h < 32) return null;
            var px = new byte[w * h * 4];
            source.CopyPixels(px, w * 4, 0);

            var alpha = false;
            for (var i = 3; i < px.Length; i += 28) if (px[i] < 64) { alpha = true; break; }
            int cb = 0, cg = 0, cr = 0;
            foreach (var (x, y) in new[] { (0, 0), (w - 1, 0), (0, h - 1), (w - 1, h - 1) })
            {
                var i = (y * w + x) * 4;
                cb += px[i] / 4; cg += px[i + 1] / 4; cr += px[i + 2] / 4;
            }
            bool Solid(int x, int y)
            {
                var i = (y * w + x) * 4;
                return alpha ? px[i + 3] >= 220 : Math.Abs(px[i] - cb) + Math.Abs(px[i + 1] - cg) + Math.Abs(px[i + 2] - cr) > 60;
            }

            var rowLeft = new int[h];
            var rowRight = new int[h];
            int left = w, top = h, right = -1, bottom = -1;
            for (var y = 0; y < h; y++)
            {
                rowLeft[y] = -1;
                for (var x = 0; x < w; x++)
                {
                    if (!Solid(x, y)) continue;
                    if (rowLeft[y] < 0) rowLeft[y] = x;
                    rowRight[y] = x;
                }
                if (rowLeft[y] < 0) continue;
                left = Math.Min(left, rowLeft[y]);
                right = Math.Max(right, rowRight[y]);
                top = Math.Min(top, y);
                bottom = y;
            }
            if (right < 0) return null;
            int bw = right - left + 1, bh = bottom - top + 1;
            if (bw < 16 || bh < 16 || (bw >= w - 1 && bh >= h - 1)) return null;

            // The widest row of each tenth of the height, in percent of the box width.
            var profile = new int[10];
            for (var y = top; y <= bottom; y++)
                if (rowLeft[y] >= 0)
                    profile[Math.Min(9, (y - top) * 10 / bh)] = Math.Max(profile[Math.Min(9, (y - top) * 10 / bh)], (rowRight[y] - rowLeft[y] + 1) * 100 / bw);

            // A neck: the top 5% of the height is on average under 60% of the box width.
            int neckRows = Math.Max(1, bh / 20), neckSum = 0, neckCount = 0;
            for (var y = top; y < top + neckRows; y++)
                if (rowLeft[y] >= 0) { neckSum += rowRight[y] - rowLeft[y] + 1; neckCount++; }
            var neckPercent = neckCount == 0 ? 100 : neckSum * 100 / neckCount / bw;

            // Each side's lean: the least-squares slope of its edge over the middle 60% of the height.
            double Lean(int[] edge)
            {
                double n = 0, sy = 0, sx = 0, syy = 0, sxy = 0;
                for (var y = top + bh / 5; y <= top + bh * 4 / 5; y++)
                {
                    if (rowLeft[y] < 0) continue;
                    n++; sy += y; sx += edge[y]; syy += (double)y * y; sxy += (double)y * edge[y];
                }
                var variance = n * syy - sy * sy;
                return n < 2 || variance <= 0 ? 0 : Math.Atan((n * sxy - sy * sx) / variance) * 180 / Math.PI;
            }

            // A handle hole (cut-outs only): clear pixels between solid ones in the upper half.
            int hx0 = w, hy0 = h, hx1 = -1, hy1 = -1;
            if (alpha)
                for (var y = top; y < top + bh / 2; y++)
                    for (var x = rowLeft[y] + 1; rowLeft[y] >= 0 && x < rowRight[y]; x++)
                        if (!Solid(x, y)) { hx0 = Math.Min(hx0, x); hx1 = Math.Max(hx1, x); hy0 = Math.Min(hy0, y); hy1 = Math.Max(hy1, y); }
            var hole = hx1 >= 0 && hx1 - hx0 + 1 >= bw * 0.08 && hy1 - hy0 + 1 >= bh * 0.04;
            // Closed when the body runs above the hole at its centre column; otherwise it opens at the top.
            var closed = false;
            for (var y = top; hole && y < hy0; y++) closed |= Solid((hx0 + hx1) / 2, y);

            var geometry = new ProductGeometry(
                bw, bh, hole,
                hole ? (hx0 - left) * 100 / bw : 0, hole ? (hy0 - top) * 100 / bh : 0,
                hole ? (hx1 - hx0 + 1) * 100 / bw : 0, hole ? (hy1 - hy0 + 1) * 100 / bh : 0,
                hole ? (hx1 - hx0 + 1) / (double)(hy1 - hy0 + 1) : 0, closed,
                neckPercent < 60, neckPercent, Lean(rowLeft), Lean(rowRight), true, profile, alpha);
            log?.Invoke($"几何实测：瓶体 {bw}x{bh}px，宽÷高 = {geometry.Aspect.ToString("0.000", CultureInfo.InvariantCulture)}"
                + (hole ? "，有提手孔" : "") + (geometry.HasNarrowNeck ? "，有窄颈" : "") + "。");
            return geometry;
        }
        catch (Exception ex)
        {
            log?.Invoke($"几何实测失败（{ex.GetType().Name}），改用文字约束，不影响出图。");
            return null;
        }
    }

    /// <summary>The footprint rule when the original bottle's box is unknown.</summary>
    internal static string Occupancy(ProductGeometry geometry) =>
        "【占位·按实测比例】新产品沿用原瓶的位置与高度，宽度 = 高度 × "
        + geometry.Aspect.ToString("0.000", CultureInfo.InvariantCulture)
        + "（实测宽高比）；原瓶更宽时两侧空出的地方用原场景补齐，不许把新产品拉宽去填。";

    /// <summary>The footprint rule inside the original bottle's measured box (percent of the scene: left, top, right, bottom).</summary>
    internal static string OccupancyWithBox(ProductGeometry geometry, int[] sceneBox)
    {
        int x0 = Math.Min(sceneBox[0], sceneBox[2]), x1 = Math.Max(sceneBox[0], sceneBox[2]);
        int y0 = Math.Min(sceneBox[1], sceneBox[3]), y1 = Math.Max(sceneBox[1], sceneBox[3]);
        return $"【占位·原瓶实测框】原瓶占横向 {x0}%~{x1}%、纵向 {y0}%~{y1}%。新产品高度不超过画面高的 {y1 - y0}%，"
            + "宽度 = 高度 × " + geometry.Aspect.ToString("0.000", CultureInfo.InvariantCulture)
            + $"（实测宽高比），水平中心落在 {(x0 + x1) / 2}%，底边落在 {y1}%；装不进框就整体等比缩小，不许单向拉伸。";
    }
}
