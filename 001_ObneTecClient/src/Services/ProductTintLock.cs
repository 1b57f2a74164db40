/*
 * Measures the product image's own body color with fixed pixel statistics and turns it into a
 * hard-constraint prompt section, returning null whenever the measurement cannot proceed. Build
 * decodes the first frame to BGRA and separates product from background either by alpha or by a
 * per-row edge backdrop from TryRowBackdrop. It then finds the product's bounding box and samples
 * only the left and right side strips of it. From the brighter samples it takes median saturation,
 * a 20th–80th percentile lightness range and a circular-mean hue, which Section and Core wrap into
 * prompt text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services
{
    /// <summary>
    /// 出图前给「产品图」做一次事实测量，把固有色写进提示词。
    /// 根因：成品瓶身的固有色没有任何地方写死，模型会被背景色带偏。
    /// 改法：shell 先用确定性的颜色统计算出产品固有色的实测事实，再作为硬性约束
    /// 拼进提示词。只做加法：测量失败就返回 null，绝不阻断出图。
    /// </summary>
    public static class ProductTintLock
    {
        /// <summary>
        /// A pixel whose alpha is at or below this counts as transparent background; above it, the
        /// pixel belongs to the product in alpha mode.
        /// </summary>
        private const int AlphaFloor = 32;
        /// <summary>
        /// Sampled pixels need at least this alpha, so semi-transparent edge pixels do not dilute
        /// the measured color.
        /// </summary>
        private const int SolidAlpha = 220;
        /// <summary>
        /// Without alpha, a pixel is product when any channel differs from its row's backdrop by
        /// more than 34.
        /// </summary>
        private const int BackdropDiff = 34;
        private const double LitPercentile = 0.4;
        private const double NeutralSat = 0.12;

        /// <summary>
        /// Fixed constraint text carrying no measured numbers; Build returns null on failure rather
        /// than this text.
        /// </summary>
        public const string Fallback =
            "【产品固有色·颜色只来自第二张图（硬性）】\n" +
            "⛔ 成品里瓶身的颜色、材质、明暗，**全部来自第二张产品图**，与第一张图里原来那只瓶无关。\n" +
            "① 第一张图里原来那只瓶只提供**位置、占地面积、被谁挡住**这三件事；\n" +
            "   它的瓶身颜色/材质/图案一律作废，即使它看起来和场景很搭，也不许沿用。\n" +
            "② 「与场景自然融合」只允许作用于**接触阴影**与**边缘反光**这两处；⛔ 严禁把场景的主色调\n" +
            "   （不管场景整体偏什么色）刷到产品本体上、给产品铺环境色、套色调滤镜、整体调色。\n" +
            "③ 透明/半透明材质只允许透出**它自己背后的场景内容**，绝不允许把瓶身自身染成场景的颜色。\n" +
            "自检：把成品里那只产品的瓶身材质区（避开标签）单独取色，与第二张图同区比较 ——\n" +
            "色相差 ≤ 10°、饱和度差 ≤ 0.06、明度差 ≤ 0.10；任一超出即整张重做。";

        public static string? Build(string productPath, Action<string>? log = null)
        {
            try
            {
                // The Uri constructor below needs an absolute path, hence GetFullPath; OnLoad
                // reads the whole image at creation.
                if (string.IsNullOrWhiteSpace(productPath) || !File.Exists(productPath)) return null;
                var decoder = BitmapDecoder.Create(
                    new Uri(Path.GetFullPath(productPath)),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0) return null;
                // Bgra32 fixes the byte order per pixel as B, G, R, A at offsets 0 to 3, which all
                // indexing below assumes.
                var source = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
                int W = source.PixelWidth, H = source.PixelHeight;
                if (W < 16 || H < 16) return null;
                var pixels = new byte[W * H * 4];
                source.CopyPixels(pixels, W * 4, 0);

                bool hasAlpha = false;
                // Checks the alpha byte of every fifth pixel (20 bytes apart); one pixel at or
                // below AlphaFloor switches the whole image to alpha mode.
                for (int i = 3; i < pixels.Length; i += 20)
                    if (pixels[i] <= AlphaFloor) { hasAlpha = true; break; }

                byte bgR = 255, bgG = 255, bgB = 255;
                var backdrop = new (byte R, byte G, byte B)[H];
                // 每行用左右边缘估一条背板基准
                bool Belongs(int x, int y)
                {
                    // Belongs reads backdrop, so it must only be called after TryRowBackdrop has
                    // filled that array.
                    int idx = (y * W + x) * 4;
                    if (hasAlpha) return pixels[idx + 3] > AlphaFloor;
                    var b = backdrop[y];
                    int dB = Math.Abs(pixels[idx] - b.B);
                    int dG = Math.Abs(pixels[idx + 1] - b.G);
                    int dR = Math.Abs(pixels[idx + 2] - b.R);
                    return Math.Max(dB, Math.Max(dG, dR)) > BackdropDiff;
                }
                // In alpha mode the backdrop stays white and is never consulted.
                if (!hasAlpha && !TryRowBackdrop(pixels, W, H, backdrop, out bgR, out bgG, out bgB)) return null;
                // 背板为暗色时，通道差法分不开产品暗部，明度不可靠，只锁饱和度。
                double bgLit = Math.Max(bgG, Math.Max(bgR, bgB)) / 255.0;
                // Dark means the corner backdrop's brightest channel is below 0.25, i.e. at most
                // 63 of 255.
                bool darkBackdrop = !hasAlpha && bgLit < 0.25;

                int minX = W, minY = H, maxX = -1, maxY = -1;
                // The bounding box is found on a 2-pixel grid, so it can be off by one pixel at
                // each edge.
                for (int y = 0; y < H; y += 2)
                    for (int x = 0; x < W; x += 2)
                        if (Belongs(x, y))
                        {
                            if (x < minX) minX = x; if (x > maxX) maxX = x;
                            if (y < minY) minY = y; if (y > maxY) maxY = y;
                        }
                if (maxX < 0 || maxY < 0) return null;
                int fw = maxX - minX + 1, fh = maxY - minY + 1;
                // A box narrower or shorter than 24 pixels is treated as too small to measure.
                if (fw < 24 || fh < 24) return null;

                var sats = new List<double>(); var lits = new List<double>(); var strongHues = new List<double>();
                // Step sizes keep sample counts bounded: a 1000-pixel-tall box gives a row step of
                // 5, and any box under 400 wide is sampled at every column.
                int rows = Math.Max(1, fh / 200), cols = Math.Max(1, fw / 400);
                // 只在产品框左右两侧的竖条（避开中央标签带）、纵向 10%~90% 内取样：
                // 测量只取瓶身材质，不取商标与印刷图案。
                int yLo = minY + (int)(fh * 0.10), yHi = minY + (int)(fh * 0.90);
                for (int y = yLo; y < yHi; y += rows)
                    for (int side = 0; side < 2; side++)
                    {
                        // Left strip spans 2%–15% of the box width, right strip 84%–98%; with fw
                        // 500 and minX 0 that is x 10–74 and 420–489.
                        int xLo = side == 0
                            ? minX + (int)(fw * 0.02)
                            : minX + (int)(fw * 0.84);
                        int xHi = side == 0
                            ? minX + (int)(fw * 0.15)
                            : minX + (int)(fw * 0.98);
                        for (int x = xLo; x < xHi; x += cols)
                        {
                            int idx = (y * W + x) * 4;
                            if (hasAlpha && pixels[idx + 3] < SolidAlpha) continue;
                            if (!Belongs(x, y)) continue;
                            double r = pixels[idx + 2] / 255.0, g = pixels[idx + 1] / 255.0, b = pixels[idx] / 255.0;
                            ToHsv(r, g, b, out var h, out var s, out var v);
                            sats.Add(s); lits.Add(v);
                            // Hues from all sufficiently saturated samples are kept, not only the
                            // bright ones, for the hue average below.
                            if (s >= NeutralSat) strongHues.Add(h);
                        }
                    }
                // Fewer than 150 samples is treated as too little evidence.
                if (sats.Count < 150) return null;

                var sortedLit = new List<double>(lits); sortedLit.Sort();
                // Cut at the 40th percentile: with 200 samples it is the 81st smallest lightness,
                // so roughly the brightest 60% (ties included) are kept to avoid shadowed pixels.
                double litCut = sortedLit[Math.Min(sortedLit.Count - 1, (int)(sortedLit.Count * LitPercentile))];
                var litSats = new List<double>(); var litVals = new List<double>();
                for (int i = 0; i < lits.Count; i++)
                    if (lits[i] >= litCut) { litSats.Add(sats[i]); litVals.Add(lits[i]); }
                if (litSats.Count == 0) { litSats = sats; litVals = lits; }

                double sat = Median(litSats);
                // 实测亮度区间（第20~80分位）：量的是「桶身主体现在有多亮」，给成品定明暗上下限。
                var sortedVal = new List<double>(litVals); sortedVal.Sort();
                double litLo = sortedVal[Math.Min(sortedVal.Count - 1, (int)(sortedVal.Count * 0.2))];
                double litHi = sortedVal[Math.Min(sortedVal.Count - 1, (int)(sortedVal.Count * 0.8))];
                bool neutral = sat < NeutralSat;
                double strongSector = 0;
                // A neutral median saturation (below 0.12) skips hue entirely and leaves
                // strongSector at 0.
                if (!neutral)
                {
                    double sx = 0, sy = 0;
                    // Hue is averaged as unit vectors so that 350° and 10° average to 0°, not
                    // 180°.
                    foreach (var th in strongHues) { sx += Math.Cos(th * Math.PI / 180.0); sy += Math.Sin(th * Math.PI / 180.0); }
                    // Zero sums mean no saturated samples or hues that cancel out, so no hue can
                    // be stated.
                    if (Math.Abs(sx) + Math.Abs(sy) < 1e-9) return null;
                    strongSector = Math.Atan2(sy, sx) * 180.0 / Math.PI;
                    if (strongSector < 0) strongSector += 360;
                }

                // Invariant culture keeps the decimal point as '.' regardless of system locale.
                string satS = sat.ToString("0.00", CultureInfo.InvariantCulture);
                string litS = litLo.ToString("0.00", CultureInfo.InvariantCulture) + "~" + litHi.ToString("0.00", CultureInfo.InvariantCulture);
                string hueS = strongSector.ToString("0", CultureInfo.InvariantCulture);
                log?.Invoke("产品固有色：瓶身材质实测 " + (neutral ? "中性色（黑/白/灰），饱和度 " + satS + "、明度区间 " + litS : $"色相 {hueS}°、饱和度 {satS}、明度区间 {litS}") + $"，取样 {sats.Count} 点（产品框 {fw}x{fh}{(hasAlpha ? "，透明底" : "，背板估色")}{(darkBackdrop ? "；⚠ 背板为暗色（通道差法分不开桶身暗部），明度不可靠 → 本次只锁饱和度、不写明度数字" : "")}）→ 已写入提示词，禁止场景上色。");
                return Section(neutral, satS, litS, hueS, darkBackdrop, sat);
            }
            catch (Exception ex)
            {
                log?.Invoke("产品固有色：测量失败（" + ex.GetType().Name + "），本次不注入固有色锁，按原提示词出图。");
                return null;
            }
        }

        private static string Section(bool neutral, string sat, string val, string hue, bool darkBackdrop = false, double satValue = 0)
        {
            // On a dark backdrop the lightness range is left out of both the fact and the guard
            // text.
            string valPart = darkBackdrop ? "" : "，明度区间 " + val;
            string fact = neutral
                ? "产品图瓶身材质区实测：饱和度 " + sat + valPart + " → 这是**中性色**（黑/白/灰），不含任何彩色倾向。"
                : $"产品图瓶身材质区实测：色相 {hue}°、饱和度 {sat}{valPart} → 这就是本产品的固有色。";
            // 饱和度硬线：实测值 + 0.06，限制在 0.10~0.90 之间。
            double hard = Math.Max(0.10, Math.Min(0.9, satValue + 0.06));
            string hardS = hard.ToString("0.00", CultureInfo.InvariantCulture);
            string litSpill = "⛔ **本任务不追求物理正确的环境光**。产品在自己原有的光下呈现：场景是暖光、冷光、还是品红/玫红/紫/蓝这类彩色光，一律**不许**改变瓶身的色相与饱和度。成品里瓶身看起来「光照和场景不完全融在一起」，是**预期的、正确的**，不算融合失败。"
                + $"⛔ 硬指标：成品瓶身**任意位置**的饱和度不得超过 {hardS}（产品图实测 {sat}）。"
                + "⛔ 场景的光只允许落在产品**外面**（台面上的投影、瓶底的接触阴影），⛔ 不许刷到瓶身正面、侧面、背光面、桶底、提手上；⛔ 瓶身上出现成片的粉色/紫色/暖橙色调 = 被环境光洗了，本张判废稿。";
            string guard = neutral
                ? "⛔ 这只产品**没有彩色**。成品里瓶身的饱和度必须仍然接近 " + sat + "（不超过 0.16）；一旦瓶身泛出任何色相（粉红、玫红、紫、蓝、绿、黄），哪怕很淡，都说明它被场景「染」了，本张判废稿。"
                + litSpill
                + (darkBackdrop ? "" : "⛔ 瓶身明度的**分布**也必须保持 " + val + "：该暗的地方（背光面、桶底、桶身下半）要暗下去，⛔ 不许把整只瓶身统一提亮、磨平成一片均匀的浅灰或亮白——那就不是这张产品图了。")
                : "⛔ 成品里瓶身的色相必须是 " + hue + "° 附近（±10°）、饱和度必须是 " + sat + " 附近（±0.06）；"
                + "被场景色调带偏（更偏红/更偏紫/更偏黄）即判废稿。"
                + litSpill
                + (darkBackdrop ? "" : $"⛔ 瓶身明度分布必须保持 {val}，不许整体提亮或压暗。");
            return Core(fact, guard);
        }

        /// <summary>
        /// 拼出固有色段落：实测事实在前，约束在后。
        /// </summary>
        private static string Core(string fact, string guard) =>
            $"【产品固有色·实测（硬性·与第二张图取色一致）】\n{fact}（只取瓶身材质，已排除中央标签与印刷图案）\n" +
            "⛔ 这是产品自己的颜色事实，不是按场景氛围去调的：\n" +
            "① 成品瓶身颜色必须与第二张图**完全一致**：更艳、更淡、更亮、更暗、更偏某个色相，都算错。\n" +
            "②「与场景自然融合」只作用于**接触阴影**与**边缘反光**；⛔ 严禁把场景主色调刷到产品本体、\n" +
            "   铺环境色、套色调滤镜、整体调色。\n" +
            "③ ⛔ 场景里原来那只瓶的颜色一律作废——它只提供位置与遮挡关系，不是本产品的颜色。\n" +
            "④ 透明/半透明材质只允许透出背后的场景内容，不许把瓶身自身染成场景色。\n" +
            guard + "\n" +
            "自检：瓶身材质区（避开标签）取色与第二张图同区比 —— 色相差 ≤ 10°、饱和度差 ≤ 0.06、\n" +
            "明度差 ≤ 0.10；任一超出即整张重做。";

        /// <summary>
        /// Per row, the backdrop is the per-channel median of that row's 6 leftmost and 6 rightmost
        /// pixels, 12 samples, averaging the 6th and 7th.
        /// </summary>
        private static bool TryRowBackdrop(byte[] pixels, int width, int height, (byte R, byte G, byte B)[] backdrop, out byte bgR, out byte bgG, out byte bgB)
        {
            bgB = bgG = bgR = 255;
            var bs = new List<double>();
            var gs = new List<double>();
            var rs = new List<double>();
            for (int y = 0; y < height; y++)
            {
                bs.Clear();
                gs.Clear();
                rs.Clear();
                for (int x = 0; x < 6 && x < width; x++)
                {
                    int idx = (y * width + x) * 4;
                    int ridx = (y * width + (width - 1 - x)) * 4;
                    bs.Add(pixels[idx]);
                    gs.Add(pixels[idx + 1]);
                    rs.Add(pixels[idx + 2]);
                    bs.Add(pixels[ridx]);
                    gs.Add(pixels[ridx + 1]);
                    rs.Add(pixels[ridx + 2]);
                }
                // The byte cast truncates, so a median of 200.5 becomes 200.
                backdrop[y] = ((byte)Median(rs), (byte)Median(gs), (byte)Median(bs));
            }
            bs.Clear();
            gs.Clear();
            rs.Clear();
            // The overall backdrop is the median of the 6 leftmost and 6 rightmost pixels of the
            // top and bottom rows, 24 samples each channel.
            for (int x = 0; x < Math.Min(6, width); x++)
                foreach (int y in new[] { 0, Math.Max(0, height - 1) })
                {
                    int idx = (y * width + x) * 4;
                    int ridx = (y * width + (width - 1 - x)) * 4;
                    bs.Add(pixels[idx]);
                    gs.Add(pixels[idx + 1]);
                    rs.Add(pixels[idx + 2]);
                    bs.Add(pixels[ridx]);
                    gs.Add(pixels[ridx + 1]);
                    rs.Add(pixels[ridx + 2]);
                }
            // This only fails when width is zero, since the loop then adds nothing.
            if (bs.Count == 0) return false;
            bgB = (byte)Median(bs);
            bgG = (byte)Median(gs);
            bgR = (byte)Median(rs);
            return true;
        }

        private static void ToHsv(double r, double g, double b, out double h, out double s, out double v)
        {
            double mx = Math.Max(r, Math.Max(g, b));
            double mn = Math.Min(r, Math.Min(g, b));
            v = mx;
            double d = mx - mn;
            // Saturation is chroma over the maximum channel; black gets 0 instead of dividing by
            // zero.
            s = mx <= 0 ? 0 : d / mx;
            if (d <= 1e-9) { h = 0; return; }
            if (mx == r) h = 60.0 * (((g - b) / d) % 6.0);
            else if (mx == g) h = 60.0 * (((b - r) / d) + 2.0);
            else h = 60.0 * (((r - g) / d) + 4.0);
            if (h < 0) h += 360.0;
        }

        private static double Median(List<double> values)
        {
            // An empty list yields 0 rather than throwing.
            if (values.Count == 0) return 0;
            var sorted = new List<double>(values); sorted.Sort();
            int n = sorted.Count;
            return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
        }
    }
}
