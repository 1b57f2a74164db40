/*
 * Resamples, blurs and cleans image planes and alpha mattes for product cutouts. Resize and Box
 * are separable two-pass filters, and Morph turns Box into binary dilation and erosion, which
 * KeepProducts and Refine build on. KeepProducts drops alpha regions judged not to be the subject,
 * Refine re-derives the edge band with a guided filter, Feather Gaussian-blurs the matte and
 * Decontaminate removes background color bleed. Planes are row-major, indexed (y * w + x) *
 * channels.
 */
namespace ObneTec.Client.Services;

internal static class NativeImageMath
{
    /// <summary>
    /// Truncates toward zero, then clamps: 254.9 becomes 254 and −3 becomes 0.
    /// </summary>
    internal static byte Byte(float v) => (byte)Math.Clamp((int)v, 0, 255);

    internal static float[] Resize(float[] src, int sw, int sh, int dw, int dh, int channels, bool lanczos, CancellationToken ct)
    {
        // Equal sizes still return a copy, never src itself.
        if (sw == dw && sh == dh) return (float[])src.Clone();
        // Rows are resampled horizontally into tmp (dw × sh), then tmp columns vertically into
        // dst; both passes round and clamp to 0–255.
        Weights[] xw = MakeWeights(sw, dw, lanczos), yw = MakeWeights(sh, dh, lanczos);
        float[] tmp = new float[checked(dw * sh * channels)], dst = new float[checked(dw * dh * channels)];
        for (int y = 0; y < sh; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (int x = 0; x < dw; x++)
            for (int c = 0; c < channels; c++)
            {
                var e = xw[x]; float sum = 0; for (int i = 0; i < e.Values.Length; i++) sum += src[(y * sw + e.Start + i) * channels + c] * e.Values[i];
                tmp[(y * dw + x) * channels + c] = Math.Clamp(MathF.Round(sum), 0, 255);
            }
        }
        for (int y = 0; y < dh; y++)
        {
            ct.ThrowIfCancellationRequested();
            var e = yw[y];
            for (int x = 0; x < dw; x++)
            for (int c = 0; c < channels; c++)
            {
                float sum = 0; for (int i = 0; i < e.Values.Length; i++) sum += tmp[((e.Start + i) * dw + x) * channels + c] * e.Values[i];
                dst[(y * dw + x) * channels + c] = Math.Clamp(MathF.Round(sum), 0, 255);
            }
        }
        return dst;
    }
    /// <summary>
    /// Gives each output sample its first input index and normalized weights. Shrinking stretches
    /// the kernel by step: 400 → 100 gives step 4 and cubic radius 8, so output 0 (center 2.0)
    /// reads inputs 0 to 9 after clipping at the edge.
    /// </summary>
    private static Weights[] MakeWeights(int input, int output, bool lanczos)
    {
        var result = new Weights[output];
        double step = (double)input / output, radiusScale = Math.Max(1, step), radius = (lanczos ? 3 : 2) * radiusScale;
        for (int o = 0; o < output; o++)
        {
            double center = (o + .5) * step;
            int start = Math.Max(0, (int)Math.Floor(center - radius + .5));
            var values = new float[Math.Min(input, (int)Math.Floor(center + radius + .5)) - start];
            double sum = 0;
            for (int i = 0; i < values.Length; i++)
            {
                double x = Math.Abs((start + i + .5 - center) / radiusScale);
                // Three-lobe Lanczos, or the cubic convolution kernel with a = −0.5.
                double w = lanczos ? x < 1e-10 ? 1 : x >= 3 ? 0 : Math.Sin(Math.PI * x) * Math.Sin(Math.PI * x / 3) / (Math.PI * Math.PI * x * x / 3) : x < 1 ? (1.5 * x - 2.5) * x * x + 1 : x < 2 ? ((-.5 * x + 2.5) * x - 4) * x + 2 : 0;
                values[i] = (float)w; sum += w;
            }
            // The weights then sum to 1, which also makes up for taps clipped at the image edges.
            for (int i = 0; i < values.Length; i++) values[i] = (float)(values[i] / sum);
            result[o] = new(start, values);
        }
        return result;
    }

    /// <summary>
    /// Box mean over a (2r+1)² window, done as horizontal then vertical running sums so cost does
    /// not grow with r. Each step adds the pixel at x + r + 1 and drops the one at x − r, and
    /// out-of-range reads repeat the edge pixel.
    /// </summary>
    internal static float[] Box(float[] src, int w, int h, int r, CancellationToken ct)
    {
        float[] tmp = new float[src.Length], dst = new float[src.Length];
        int n = 2 * r + 1;
        for (int y = 0; y < h; y++)
        {
            ct.ThrowIfCancellationRequested();
            double sum = 0;
            for (int x = -r; x <= r; x++) sum += src[y * w + Math.Clamp(x, 0, w - 1)];
            for (int x = 0; x < w; x++) { tmp[y * w + x] = (float)(sum / n); sum += src[y * w + Math.Clamp(x + r + 1, 0, w - 1)] - src[y * w + Math.Clamp(x - r, 0, w - 1)]; }
        }
        for (int x = 0; x < w; x++)
        {
            ct.ThrowIfCancellationRequested();
            double sum = 0;
            for (int y = -r; y <= r; y++) sum += tmp[Math.Clamp(y, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++) { dst[y * w + x] = (float)(sum / n); sum += tmp[Math.Clamp(y + r + 1, 0, h - 1) * w + x] - tmp[Math.Clamp(y - r, 0, h - 1) * w + x]; }
        }
        return dst;
    }

    internal static bool[] Morph(bool[] src, int w, int h, int radius, bool dilate, CancellationToken ct)
    {
        var avg = Box(Array.ConvertAll(src, v => v ? 1f : 0f), w, h, radius, ct);
        // halfPixel is half of one pixel's share of the window: radius 1 gives .5/9 ≈ .056, so
        // dilation needs one set pixel (1/9 ≈ .111) and erosion needs all nine.
        float halfPixel = .5f / ((2 * radius + 1) * (2 * radius + 1));
        return Array.ConvertAll(avg, v => dilate ? v > halfPixel : v > 1f - halfPixel);
    }

    /// <summary>
    /// Thresholds alpha at .5, labels 4-connected regions by breadth-first fill, chooses regions to
    /// keep, dilates them by 2 pixels so soft edges below .5 survive, and zeroes alpha everywhere
    /// else.
    /// </summary>
    internal static float[] KeepProducts(float[] alpha, int w, int h, bool largestOnly, Action<string> log, CancellationToken ct)
    {
        var hard = Array.ConvertAll(alpha, a => a > .5f);
        // Labels are 1-based ids with 0 meaning none, so comps[id − 1] is a region; one queue
        // serves all fills because each pixel is enqueued once.
        var labels = new int[alpha.Length]; var queue = new int[alpha.Length]; var comps = new List<Component>();
        for (int start = 0; start < hard.Length; start++)
        {
            if ((start & 0x3fff) == 0) ct.ThrowIfCancellationRequested();
            if (!hard[start] || labels[start] != 0) continue;
            var c = new Component { Id = comps.Count + 1 }; int head = 0, tail = 1; queue[0] = start; labels[start] = c.Id;
            while (head < tail)
            {
                if ((head & 0x3fff) == 0) ct.ThrowIfCancellationRequested();
                int p = queue[head++], x = p % w, y = p / w; c.Area++;
                c.X0 = Math.Min(c.X0, x); c.Y0 = Math.Min(c.Y0, y); c.X1 = Math.Max(c.X1, x + 1); c.Y1 = Math.Max(c.Y1, y + 1);
                if (x > 0) Visit(p - 1); if (x + 1 < w) Visit(p + 1); if (y > 0) Visit(p - w); if (y + 1 < h) Visit(p + w);
                void Visit(int next) { if (hard[next] && labels[next] == 0) { labels[next] = c.Id; queue[tail++] = next; } }
            }
            comps.Add(c);
        }
        if (comps.Count == 0) return alpha;
        HashSet<int> keep;
        if (largestOnly)
        {
            keep = new HashSet<int> { comps.MaxBy(s => s.Area)!.Id };
        }
        else
        {
            // Thick becomes twice the number of 3×3 erosions the region's deepest pixel survives,
            // capped at 60 rounds.
            var eroded = (bool[])hard.Clone(); var depth = new byte[hard.Length];
            for (int step = 0; step < 60; step++)
            {
                ct.ThrowIfCancellationRequested();
                bool any = false;
                for (int i = 0; i < eroded.Length; i++) if (eroded[i]) { depth[i]++; any = true; }
                if (!any) break;
                eroded = Morph(eroded, w, h, 1, false, ct);
            }
            for (int i = 0; i < labels.Length; i++) if (labels[i] > 0) comps[labels[i] - 1].Thick = Math.Max(comps[labels[i] - 1].Thick, depth[i] * 2);
            var best = comps.MaxBy(s => s.Score)!;
            // Keeps regions of at least 0.4% of the image that score at least 12% of the best,
            // unless long (aspect ≥ 2.2), sparse (fill < .8) and under 34% of the best region's
            // thickness.
            keep = comps.Where(s => s.Area >= .004 * w * h && s.Score >= .12 * best.Score && !(s.Aspect >= 2.2 && s.Fill < .8 && s.Thick < .34 * best.Thick)).Select(s => s.Id).ToHashSet();
            // If kept regions hold under 8% of all labelled area, only the best-scoring region is
            // kept.
            bool fallback = comps.Where(s => keep.Contains(s.Id)).Sum(s => (long)s.Area) < .08 * comps.Sum(s => (long)s.Area);
            if (fallback)
            {
                keep = new() { best.Id }; log("主体优选保守回退：保留最高得分块");
            }
            if (!fallback && comps.Count >= 2)
            {
                var big = comps.MaxBy(s => s.Area)!;
                // A largest region that touches two image sides, is sparse, or covers over 42% of
                // the image is treated as merged scene; tall, solid, thick regions touching at
                // most one side then replace the selection.
                if (big.Touch(w, h) >= 2 || big.Fill < .55 || big.Area > .42 * w * h)
                {
                    var bottles = comps.Where(s => s != big && s.Area >= .02 * w * h && s.Area <= .45 * w * h && s.Height >= 1.4 * s.Width && s.Fill >= .62 && s.Height >= .25 * h && s.Thick >= .05 * h && !(s.Touch(w, h) > 1)).ToArray();
                    if (bottles.Length > 0) { keep = bottles.Select(s => s.Id).ToHashSet(); log("场景粘连：仅保留瓶类主体块"); }
                }
            }
            if (comps.Count == 1 && comps[0].Area > .35 * w * h && comps[0].Fill > .55 && comps[0].Touch(w, h) >= 2) log("满版场景可能粘连；建议框选产品区域后重试");
        }
        var mask = Array.ConvertAll(labels, id => keep.Contains(id));
        mask = Morph(mask, w, h, 2, true, ct); var result = new float[alpha.Length];
        for (int i = 0; i < result.Length; i++) result[i] = mask[i] ? alpha[i] : 0;
        log($"连通域 {comps.Count}，保留 {keep.Count}，剔除 {comps.Count - keep.Count}");
        return result;
    }
    /// <summary>
    /// The core is alpha &gt; .5, closed by a 1-pixel dilate then erode; core pixels become 1, a
    /// band of 2–4 pixels around it takes the filtered value, and the rest becomes 0. Returns alpha
    /// itself when the core is empty or full.
    /// </summary>
    internal static float[] Refine(byte[] rgb, float[] alpha, int w, int h, CancellationToken ct)
    {
        var core = Array.ConvertAll(alpha, a => a > .5f); if (!core.Any(a => a) || core.All(a => a)) return alpha;
        static float Gradient(byte[] image, int a, int b) => (Math.Abs(image[a * 3] - image[b * 3]) + Math.Abs(image[a * 3 + 1] - image[b * 3 + 1]) + Math.Abs(image[a * 3 + 2] - image[b * 3 + 2])) / 765f;
        // For example 640 gives 2, 1280 gives 4, and 1920 gives 6, clamped to 4.
        int band = Math.Clamp((int)Math.Round(Math.Max(w, h) / 320.0), 2, 4);
        core = Morph(Morph(core, w, h, 1, true, ct), w, h, 1, false, ct); var mixed = Morph(core, w, h, band, true, ct);
        var gray = new float[alpha.Length]; var sq = new float[alpha.Length]; var cross = new float[alpha.Length];
        for (int i = 0; i < gray.Length; i++) { gray[i] = MathF.Round(rgb[i * 3] * .299f + rgb[i * 3 + 1] * .587f + rgb[i * 3 + 2] * .114f) / 255f; sq[i] = gray[i] * gray[i]; cross[i] = gray[i] * alpha[i]; }
        int radius = Math.Max(4, band * 2);
        var meanGray = Box(gray, w, h, radius, ct); var meanAlpha = Box(alpha, w, h, radius, ct); var meanSq = Box(sq, w, h, radius, ct); var meanCross = Box(cross, w, h, radius, ct);
        var a = new float[alpha.Length]; var b = new float[alpha.Length];
        // Guided filter on luma: a = cov(gray, alpha) / (var(gray) + 5e-4), the epsilon keeping
        // flat windows finite, and b = mean alpha − a · mean gray; both are box-averaged again
        // before use.
        for (int i = 0; i < a.Length; i++) { a[i] = (meanCross[i] - meanGray[i] * meanAlpha[i]) / (meanSq[i] - meanGray[i] * meanGray[i] + 5e-4f); b[i] = meanAlpha[i] - a[i] * meanGray[i]; }
        a = Box(a, w, h, radius, ct); b = Box(b, w, h, radius, ct);
        var output = new float[alpha.Length];
        for (int y = 0; y < h; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (int x = 0; x < w; x++)
            {
                int p = y * w + x; float grad = 0; if (x > 0) grad = Gradient(rgb, p, p - 1); if (y > 0) grad = Math.Max(grad, Gradient(rgb, p, p - w));
                // A neighbour color difference above about .081 marks a strong edge, where at
                // least 82% of the original alpha is kept.
                float local = Math.Clamp(a[p] * gray[p] + b[p], 0, 1); if ((grad - .025f) / .16f > .35f) local = Math.Max(local, alpha[p] * .82f);
                // Low alpha outside the core is cleared first, so the band cannot bring it back.
                output[p] = alpha[p] < .08f && !core[p] ? 0 : core[p] ? 1 : mixed[p] ? local : 0;
            }
        }
        return output;
    }

    /// <summary>
    /// Uses radius ceil(3σ), so σ = 1.5 gives 11 taps. The first pass reads alpha as truncated
    /// 0–255 levels and the result is a multiple of 1/255. σ ≤ 0 returns alpha itself.
    /// </summary>
    internal static float[] Feather(float[] alpha, int w, int h, double sigma, CancellationToken ct)
    {
        if (sigma <= 0) return alpha;
        int radius = Math.Max(1, (int)Math.Ceiling(sigma * 3)); var kernel = new double[radius * 2 + 1]; double total = 0;
        for (int i = -radius; i <= radius; i++) { kernel[i + radius] = Math.Exp(-i * i / (2 * sigma * sigma)); total += kernel[i + radius]; }
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= total;
        var tmp = new float[alpha.Length]; var dst = new float[alpha.Length];
        for (int y = 0; y < h; y++) { ct.ThrowIfCancellationRequested(); for (int x = 0; x < w; x++) { double sum = 0; for (int i = -radius; i <= radius; i++) sum += Byte(alpha[y * w + Math.Clamp(x + i, 0, w - 1)] * 255) * kernel[i + radius]; tmp[y * w + x] = (float)sum; } }
        for (int y = 0; y < h; y++) { ct.ThrowIfCancellationRequested(); for (int x = 0; x < w; x++) { double sum = 0; for (int i = -radius; i <= radius; i++) sum += tmp[Math.Clamp(y + i, 0, h - 1) * w + x] * kernel[i + radius]; dst[y * w + x] = Math.Clamp(MathF.Round((float)sum), 0, 255) / 255f; } }
        return dst;
    }
    /// <summary>
    /// Solves C = a·F + (1 − a)·B for F, where B is the mean color of clear pixels (alpha &lt; .05)
    /// in a 41×41 window: the masked color mean divided by m, the clear fraction. Fewer than 20
    /// clear pixels returns rgb itself.
    /// </summary>
    internal static byte[] Decontaminate(byte[] rgb, float[] alpha, int w, int h, CancellationToken ct)
    {
        var bg = Array.ConvertAll(alpha, a => a < .05f ? 1f : 0f); if (bg.Sum() < 20) return rgb;
        var m = Box(bg, w, h, 20, ct); var output = (byte[])rgb.Clone();
        for (int c = 0; c < 3; c++)
        {
            var weighted = new float[alpha.Length];
            for (int i = 0; i < weighted.Length; i++) weighted[i] = rgb[i * 3 + c] * bg[i];
            var mean = Box(weighted, w, h, 20, ct);
            for (int i = 0; i < weighted.Length; i++)
            {
                if ((i & 0x3fff) == 0) ct.ThrowIfCancellationRequested();
                float a = alpha[i]; if (a <= .02f || a >= .98f || m[i] <= .08f) continue;
                // Only pixels with .02 < a < .98 and over 8% clear neighbours change, and a is
                // floored at .25. Example: C = 200, a = .5, B = 240 gives (200 − 120)/.5 = 160.
                output[i * 3 + c] = Byte((rgb[i * 3 + c] - (1 - a) * mean[i] / Math.Max(m[i], 1e-6f)) / Math.Max(a, .25f));
            }
        }
        return output;
    }
    private sealed record Weights(int Start, float[] Values);
    /// <summary>
    /// X1 and Y1 are exclusive; X0 and Y0 start at int.MaxValue so the first pixel sets them. Score
    /// favours large, solid, compact regions, and Touch counts image sides the box lies within
    /// about 3 pixels of.
    /// </summary>
    private sealed class Component { internal int Id, Area, X1, Y1; internal int X0 = int.MaxValue, Y0 = int.MaxValue; internal float Thick; internal int Width => X1 - X0; internal int Height => Y1 - Y0; internal double Fill => (double)Area / (Width * Height); internal double Aspect => (double)Math.Max(Width, Height) / Math.Max(1, Math.Min(Width, Height)); internal double Score => Area * Fill * Fill / Aspect; internal int Touch(int w, int h) => (X0 <= 2 ? 1 : 0) + (Y0 <= 2 ? 1 : 0) + (X1 >= w - 3 ? 1 : 0) + (Y1 >= h - 3 ? 1 : 0); }
}
