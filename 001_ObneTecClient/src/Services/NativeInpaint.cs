/*
 * Fills masked pixels of an RGB image in order of distance from the mask edge, a fast-marching
 * inpaint in the style of Telea. Telea seeds a priority queue with masked pixels that touch known
 * ones. Each dequeued pixel is filled by FillPixel from known and already filled pixels, then
 * passes distance + 1 to its unknown neighbours. State bytes mean 0 known, 1 unknown, 2 band and 3
 * filled, and FillPixel and CopyNearest test these raw values.
 */
namespace ObneTec.Client.Services;

internal static class NativeInpaint
{
    internal static byte[] Telea(byte[] rgb, byte[] mask, int width, int height, int radius, CancellationToken cancellationToken)
    {
        if (rgb.Length != checked(width * height * 3)) throw new ArgumentException("RGB 缓冲区尺寸不匹配。", nameof(rgb));
        if (mask.Length != checked(width * height)) throw new ArgumentException("修复遮罩尺寸不匹配。", nameof(mask));
        // radius bounds the square source window in FillPixel and CopyNearest.
        if (radius is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(radius));

        // Works on a copy; rgb is never written.
        var image = (byte[])rgb.Clone();
        const byte unknown = 1, band = 2, inside = 3;
        var state = new byte[mask.Length];
        var distance = new float[mask.Length];
        Array.Fill(distance, float.PositiveInfinity);
        var queue = new PriorityQueue<int, float>();
        bool hasMask = false;

        for (int i = 0; i < mask.Length; i++)
        {
            if (mask[i] == 0) continue;
            hasMask = true;
            state[i] = unknown;
        }
        // An empty mask returns the unchanged copy.
        if (!hasMask) return image;

        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                // Band seeds are masked pixels with a known pixel among their 8 neighbours, at
                // distance 0.
                if (state[i] == unknown && HasKnownNeighbour(state, width, height, x, y))
                {
                    state[i] = band;
                    distance[i] = 0;
                    queue.Enqueue(i, 0);
                }
            }
        }

        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int current = queue.Dequeue();
            if (state[current] == inside) continue;
            int cx = current % width, cy = current / width;
            state[current] = inside;
            FillPixel(image, state, width, height, cx, cy, radius);

            for (int yy = Math.Max(0, cy - 1); yy <= Math.Min(height - 1, cy + 1); yy++)
            for (int xx = Math.Max(0, cx - 1); xx <= Math.Min(width - 1, cx + 1); xx++)
            {
                int i = yy * width + xx;
                if (state[i] != unknown) continue;
                // Distances count steps across the 8-neighbourhood, so a diagonal step also adds
                // 1.
                float candidate = distance[current] + 1;
                if (candidate >= distance[i]) continue;
                distance[i] = candidate;
                state[i] = band;
                queue.Enqueue(i, candidate);
            }
        }

        // Masked pixels the march never reached take the nearest source pixel; if none lies within
        // radius, they keep their original color.
        for (int i = 0; i < state.Length; i++)
        {
            if (state[i] != unknown) continue;
            cancellationToken.ThrowIfCancellationRequested();
            CopyNearest(image, state, width, height, i % width, i / width, radius);
        }
        return image;
    }

    /// <summary>
    /// Checks the 8 neighbours for state 0; the pixel itself is unknown, so it never matches.
    /// </summary>
    private static bool HasKnownNeighbour(byte[] state, int width, int height, int x, int y)
    {
        for (int yy = Math.Max(0, y - 1); yy <= Math.Min(height - 1, y + 1); yy++)
        for (int xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++)
            if (state[yy * width + xx] == 0) return true;
        return false;
    }

    /// <summary>
    /// Weighted mean of source pixels in the (2·radius+1)² square, excluding the pixel itself.
    /// </summary>
    private static void FillPixel(byte[] image, byte[] state, int width, int height, int x, int y, int radius)
    {
        double weightSum = 0;
        double r = 0, g = 0, b = 0;
        int xMin = Math.Max(0, x - radius), xMax = Math.Min(width - 1, x + radius);
        int yMin = Math.Max(0, y - radius), yMax = Math.Min(height - 1, y + radius);
        for (int yy = yMin; yy <= yMax; yy++)
        for (int xx = xMin; xx <= xMax; xx++)
        {
            // 仅 KNOWN 与 INSIDE(已修复) 可作为源邻域，BAND 不参与。
            int i = yy * width + xx;
            if (state[i] != 0 && state[i] != 3) continue;
            int dx = xx - x, dy = yy - y;
            // Weight is (1 + |dx|/L + |dy|/L)/L²: offset (1,0) gives 2, (1,1) about 1.21, and
            // (2,0) 0.5, so near pixels dominate.
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 0.5) continue;
            // 几何+方向性双权重
            double weight = (1 + Math.Abs(dx) / length + Math.Abs(dy) / length) / (length * length);
            int offset = i * 3;
            r += image[offset] * weight;
            g += image[offset + 1] * weight;
            b += image[offset + 2] * weight;
            weightSum += weight;
        }

        int destination = (y * width + x) * 3;
        // Weights are positive, so a zero sum means no source pixel in range.
        if (weightSum <= 0)
        {
            CopyNearest(image, state, width, height, x, y, radius);
            return;
        }
        image[destination] = (byte)Math.Clamp((int)Math.Round(r / weightSum), 0, 255);
        image[destination + 1] = (byte)Math.Clamp((int)Math.Round(g / weightSum), 0, 255);
        image[destination + 2] = (byte)Math.Clamp((int)Math.Round(b / weightSum), 0, 255);
    }

    /// <summary>
    /// Copies the RGB of the closest source pixel by Manhattan distance within the square; ties
    /// keep the first in row-major order.
    /// </summary>
    private static void CopyNearest(byte[] image, byte[] state, int width, int height, int x, int y, int radius)
    {
        // 方形搜索 KNOWN / INSIDE。
        int best = -1; int bestDistance = int.MaxValue;
        for (int yy = Math.Max(0, y - radius); yy <= Math.Min(height - 1, y + radius); yy++)
        for (int xx = Math.Max(0, x - radius); xx <= Math.Min(width - 1, x + radius); xx++)
        {
            int i = yy * width + xx;
            if (state[i] is not (0 or 3)) continue;
            int distance = Math.Abs(xx - x) + Math.Abs(yy - y);
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        if (best < 0) return;
        Buffer.BlockCopy(image, best * 3, image, (y * width + x) * 3, 3);
    }
}
