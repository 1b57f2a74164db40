/*
 * Image and text helpers for label design. They pull a product name out of model material, tidy
 * prompt copy, and decode images under a size budget with EXIF orientation applied. From those
 * images they pad bottle photos to squares, sample colour anchors and write normalised PNGs. Load
 * is the common decoder, so the padding, colour sampling, normalising and stamping methods all
 * inherit its 64 MB and 40 MP limits and its Bgra32 pixel layout. Logo work runs in two stages:
 * LocateLogoAsync asks a vision model for a per-mille box and caches the outcome per image/logo
 * pair in LogoRegionCache. NormalizePngAsync accepts such a region and hands it to StampLogo,
 * which may recolour a single-colour logo through DesignTint before alpha-blending it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services;

public sealed partial class NativeLabelDesign {
    /// <summary>
    /// Whole-string placeholder answers such as "N/A" or "none" become "", matched
    /// case-insensitively. Otherwise every quantity-with-unit fragment is removed and the result is
    /// capped at 80 characters; for example "Soy Sauce 500ml" becomes "Soy Sauce".
    /// </summary>
    static string CleanName(string name) {
        if (name.Length == 0 || Regex.IsMatch(name, @"^(无|none|null|未知|不可辨|看不清|无法识别|n/a|-)$", RegexOptions.IgnoreCase)) return "";
        var clean = Regex.Replace(name, @"\d+(?:\.\d+)?\s*(ml|l|kg|g|斤|两)", "", RegexOptions.IgnoreCase).Trim();
        return clean.Length <= 80 ? clean : clean[..80];
    }
    public static string ProductNameFromMaterial(string material) {
        if (string.IsNullOrWhiteSpace(material)) return "";
        var text = material.Trim();
        // The JSON route is tried only when the text opens with an object or a code fence. A parse
        // failure, or a product value that cleans to empty, falls through to the labelled-line
        // search below.
        if (text.StartsWith("{", StringComparison.Ordinal) || text.StartsWith("```", StringComparison.Ordinal)) {
            try { using var doc = JsonDocument.Parse(JsonObject(text));
                var name = CleanName(JsonText(doc.RootElement, "product")); if (name.Length > 0) return name; }
            catch (JsonException) {}
        }
        // Finds the first line whose key is one of the product-name labels. Bullet, quote and
        // markdown prefixes, bold asterisks, a bracketed note after the key and any of ":", "：" or
        // "=" are allowed, so "- **产品名称（中文）**：酱油" matches. Group 1 captures the value up to
        // trailing whitespace.
        var match = Regex.Match(text, @"(?m)^[\s\-*#>·•]*(?:完整产品品名|完整品名|产品品名|产品名称|商品名称|品名)\s*\**\s*(?:（[^）]*）|\([^)]*\))?\s*\**\s*[:：=]\s*(.+?)\s*$");
        if (match.Success) {
            var name = match.Groups[1].Value.Trim().Trim('"', '“', '”', '。', '，', ',', '*', ' ', '\t');
            // A trailing bracket is dropped only when what remains after a "label:" prefix or an
            // English marker is plain Latin text. For example, "酱油（English: Soy Sauce）" leaves
            // "Soy Sauce", which matches, so the result is "酱油". "酱油（特级）" keeps its bracket
            // because the content is not Latin.
            name = Regex.Replace(name, @"\s*[（(]([^（）()]*)[）)]\s*$", m => {
                var content = m.Groups[1].Value.Trim();
                var colon = content.IndexOfAny(new[] { '：', ':' });
                if (colon >= 0) content = content[(colon + 1)..].Trim();
                else content = Regex.Replace(content, @"(?:英文名?称?标注?|English|EN)", "", RegexOptions.IgnoreCase).Trim();
                return content.Length > 0 && Regex.IsMatch(content, @"^[A-Za-z0-9 ,.&'\-/]+$") ? "" : m.Value;
            });
            name = CleanName(name); if (name.Length > 0) return name;
        }
        return "";
    }

    /// <summary>
    /// With white set, brand lines are removed before deduplication. The trailing compliance line
    /// adds the logo exception only when hasLogo is true.
    /// </summary>
    static string PrepareCopy(string text, bool white, bool hasLogo = false) {
        if (white) text = Regex.Replace(text, @"(?m)^\s*品牌(?:名)?\s*(?:[:：=]\s*|\s+).*$", "");
        // seen spans the whole text, so a sentence repeated on a later line is dropped as well.
        // Comparison ignores all whitespace.
        HashSet<string> seen = new(StringComparer.Ordinal); List<string> lines = [];
        foreach (var line in text.Split('\n')) {
            // Sentence terminators are split away and survivors are rejoined with "。". For
            // example, "好！好！" yields only "好", and a line whose sentences were all seen before
            // disappears entirely.
            var sentences = Regex.Split(line.Trim(), "[。；;！!?？]").Select(sentence => sentence.Trim())
                .Where(sentence => sentence.Length > 0).Where(sentence => seen.Add(Regex.Replace(sentence, @"\s+", ""))).ToArray();
            if (sentences.Length > 0) lines.Add(string.Join("。", sentences));
        }
        return string.Join("\n", lines) + (white ? "\n【合规】素材内任何品牌、logo、公司名均不得印到标签" + (hasLogo ? "；唯一例外是用户提供的品牌logo。" : "。") : "");
    }
    /// <summary>
    /// Decoding runs on the thread pool; the token can also cancel the task before it starts.
    /// </summary>
    static Task<BitmapSource> LoadAsync(string path, CancellationToken ct) => Task.Run(() => Load(path, ct), ct);

    /// <summary>
    /// The folder is created on every call, which is harmless when it already exists.
    /// </summary>
    static string CanvasCacheDir() {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "cache", "canvas");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// 底图预处理：把非方形的底图居中衬成方形画布（长宽之差平分到两侧）。
    /// 原图完全不透明时衬白底，含透明像素时衬边保持透明。
    static Task<string> PadBottleSquareAsync(string bottle, CancellationToken ct) => Task.Run(() => {
        BitmapSource src = Load(bottle, ct);
        // An already-square image returns its original path and writes nothing.
        if (src.PixelWidth == src.PixelHeight) return bottle;
        int size = Math.Max(src.PixelWidth, src.PixelHeight);
        // A padded size above the pixel budget also returns the original path, so callers must
        // accept an unpadded image.
        if ((long)size * size > 40_000_000L) return bottle; // 与单图像素预算一致
        byte[] bg = new byte[src.PixelWidth * src.PixelHeight * 4];
        src.CopyPixels(bg, src.PixelWidth * 4, 0);
        bool visible = false;
        // Any alpha below 250 marks the image as having transparency. The border is then left as
        // zero bytes, which is fully transparent; otherwise it is filled with opaque white.
        for (int i = 3; i < bg.Length; i += 4) if (bg[i] < 250) { visible = true; break; }
        byte[] pixels = new byte[size * size * 4];
        if (!visible) for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = 255; pixels[i + 1] = 255; pixels[i + 2] = 255; pixels[i + 3] = 255; }
        // The offsets centre the source. An 800×600 image gives size 800, ox 0 and oy 100, so
        // there are 100 padding rows above and below. With an odd difference, floor division puts
        // the extra pixel on the bottom or right.
        int ox = (size - src.PixelWidth) / 2, oy = (size - src.PixelHeight) / 2;
        int rowBytes = src.PixelWidth * 4;
        for (int row = 0; row < src.PixelHeight; row++) {
            Buffer.BlockCopy(bg, row * rowBytes, pixels, ((row + oy) * size + ox) * 4, rowBytes);
        }
        BitmapSource boardCanvas = BitmapSource.Create(size, size, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, size * 4);
        boardCanvas.Freeze();
        // 缓存键：路径+源文件时间戳
        long writeTicks = 0;
        // If the timestamp cannot be read it stays 0, and the key then depends on the path alone.
        try { writeTicks = File.GetLastWriteTimeUtc(bottle).Ticks; } catch { }
        // The key is the first 12 hex characters of a SHA-256 of path and ticks. An unchanged
        // source maps to the same file, which FileMode.Create overwrites; an edited source gets a
        // new name.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bottle + "|" + writeTicks)))[..12];
        // 衬边稿写入缓存目录，不写到用户素材旁边
        string dir = CanvasCacheDir();
        string dest = Path.Combine(dir, "pad_" + SafeToken(Path.GetFileNameWithoutExtension(bottle)) + "_" + key + ".png");
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(boardCanvas));
        using FileStream stream = new(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
        return dest;
    }, ct);

    /// 清理旧版写进产出目录的底图方形画布稿
    static void CleanLegacyCanvasDumps(string output) {
        // Cleanup is best-effort. An empty or missing folder returns at once, and every
        // enumeration or delete failure is swallowed so it cannot fail the caller. Only the top
        // directory is searched.
        try {
            if (output.Length == 0 || !Directory.Exists(output)) return;
            foreach (string stale in Directory.EnumerateFiles(output, "_底图方形画布_*.png", SearchOption.TopDirectoryOnly)) {
                try { File.Delete(stale); } catch { }
            }
        } catch { }
    }
    static BitmapSource Load(string path, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file size is checked before any decoding work starts.
        if (fs.Length > 64L * 1024 * 1024) throw BusinessApi.NotSent("图片超过64MB解码预算。", "image_input_limit");
        // OnLoad reads the pixels during creation, so the frame stays usable after the stream is
        // disposed at method exit.
        BitmapDecoder decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0) throw BusinessApi.NotSent("素材没有可解码图像。", "image_decode_failed");
        var frame = decoder.Frames[0];
        // Each side must lie between 1 and 32768 and the area must not exceed 40,000,000. An
        // 8000×6000 image (48 MP) is rejected even though both sides are within range.
        if (frame.PixelWidth < 1 || frame.PixelHeight < 1 || frame.PixelWidth > 32768 || frame.PixelHeight > 32768 ||
            (long)frame.PixelWidth * frame.PixelHeight > 40_000_000L) throw BusinessApi.NotSent("图片像素超出40MP解码预算。", "image_pixel_limit");
        BitmapSource image = frame;
        int orientation = 1;
        // The orientation tag is read from the JPEG APP1 path or the plain IFD path, and the first
        // one present wins. Unsupported or unreadable metadata leaves 1, meaning no transform.
        if (frame.Metadata is BitmapMetadata metadata) {
            foreach (string query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" }) {
                try { if (metadata.ContainsQuery(query)) { orientation = Convert.ToInt32(metadata.GetQuery(query), CultureInfo.InvariantCulture); break; } }
                catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException) { }
            }
        }
        var transforms = new TransformGroup();
        // Orientations 2, 5 and 7 mirror horizontally; 4 flips vertically.
        if (orientation is 2 or 5 or 7) transforms.Children.Add(new ScaleTransform(-1, 1));
        if (orientation == 4) transforms.Children.Add(new ScaleTransform(1, -1));
        // EXIF orientation 3 rotates 180°, 6 rotates 90° and 8 rotates 270°; 5 and 7 are mirrored
        // first and then rotated 270° or 90°. The group applies children in order, so the flip
        // happens before the rotation.
        if (orientation is 3 or (>= 5 and <= 8)) transforms.Children.Add(new RotateTransform(orientation == 3 ? 180 : orientation is 6 or 7 ? 90 : 270));
        if (transforms.Children.Count > 0) image = new TransformedBitmap(image, transforms);
        // The output is always Bgra32, so every caller can copy 4 bytes per pixel in B, G, R, A
        // order with stride width×4.
        var converted = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var raster = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(raster, converted.PixelWidth * 4, 0);
        converted.Freeze();
        ct.ThrowIfCancellationRequested();
        return converted;
    }

    /// 从底图采集实际颜色（logo渐变/主题配色/贴边配件的硬约束）：缩到 120px 的方形网格上聚类，
    /// 过滤近白背景与半透明边缘，返回占比前 3 的颜色——告诉模型"复用哪些色"，杜绝自选无关调色板
    static Task<string> ExtractColorsAsync(string path, CancellationToken ct, bool label = true) => Task.Run(() => {
        BitmapSource source = Load(path, ct);
        int scale = 120;
        // The image is scaled to exactly 120×120 whatever its aspect ratio, so each source region
        // is weighted by area share rather than pixel count.
        var small = new TransformedBitmap(source, new ScaleTransform((double)scale / source.PixelWidth, (double)scale / source.PixelHeight));
        var raster = new byte[small.PixelWidth * small.PixelHeight * 4];
        small.CopyPixels(raster, small.PixelWidth * 4, 0);
        Dictionary<int, (int count, long r, long g, long b)> clusters = new();
        int significant = 0;
        for (int i = 0; i < raster.Length; i += 4) {
            int b = raster[i], g = raster[i + 1], r = raster[i + 2], a = raster[i + 3];
            // Pixels with alpha of 40 or less, and near-white pixels, never count toward clusters
            // or the significance threshold.
            if (a <= 40) continue;
            if (r > 235 && g > 235 && b > 235) continue; // 顶白背景
            significant++;
            // Each channel is cut into 8 levels and packed into a 9-bit key. For example, r=200,
            // g=40, b=90 gives levels 6, 1 and 2, so the key is 384+8+2=394. Channel sums are kept
            // so each cluster can later report its mean colour.
            int key = (r / 32) << 6 | (g / 32) << 3 | (b / 32);
            clusters.TryGetValue(key, out var acc);
            clusters[key] = (acc.count + 1, acc.r + r, acc.g + g, acc.b + b);
        }
        // Fewer than 30 significant pixels out of 14,400 gives a text fallback instead of colour
        // values.
        if (significant < 30) return "颜色采样不足：只按瓶图主色关系协调，不猜测具体色值。";
        // From the nine largest clusters, those with at least 8 pixels are formatted as #RRGGBB
        // means, and at most three are kept.
        string[] top = [.. clusters.Values.OrderByDescending(cluster => cluster.count).Take(9)
            .Where(cluster => cluster.count >= 8)
            .Select(cluster => $"#{cluster.r / cluster.count:X2}{cluster.g / cluster.count:X2}{cluster.b / cluster.count:X2}").Take(3)];
        // With a single colour the auxiliary list repeats the main colour. The label flag only
        // chooses which trailing instruction is appended.
        return top.Length == 0 ? "" : "【实际颜色锚点】主色" + top[0] +
            "，辅助色" + string.Join("、", top.Skip(1).DefaultIfEmpty(top[0])) +
            (label ? "；新瓶优先，无新瓶用老图；围绕实际主色协调配色，风格图不覆盖此取色职责。只取色，不把瓶子画进标签。"
                : "；以上为第1张原产品取色。是否跟色以本次最终材质契约为准，不改标签或配件颜色。");
    }, ct);

    /// 归一化为 PNG：透明任务先验收 alpha，有画布参考时等比放入 1024×1024，
    /// 有 logo 区域时盖上用户 logo，最后写成待审文件。
    static Task<string> NormalizePngAsync(string sourcePath, Job job, string output, CancellationToken ct, string logoPath = null, LogoRegion logoRegion = null) => Task.Run(() => {
        BitmapSource source = Load(sourcePath, ct);
        // For a transparent job, alpha below 16 counts as transparent and alpha above 128 as
        // visible. At least 1% of pixels must be transparent and at least 16 visible; a 1000×1000
        // image needs 10,000 transparent pixels.
        if (job.Transparent) {
            // 只验真透明 alpha，不用去白色/亮度伪装成透明。
            byte[] alpha = new byte[source.PixelWidth * source.PixelHeight * 4];
            source.CopyPixels(alpha, source.PixelWidth * 4, 0);
            // 每 4096 像素检查一次取消
            long transparent = 0, visible = 0;
            for (int i = 3; i < alpha.Length; i += 4) {
                if ((i & 0x3FFF) == 3) ct.ThrowIfCancellationRequested();
                if (alpha[i] < 16) transparent++;
                if (alpha[i] > 128) visible++;
            }
            if (transparent < (long)source.PixelWidth * source.PixelHeight / 100 || visible < 16)
                throw BusinessApi.NotSent("透明标签没有有效透明背景或可见标签，保留原图待审；不会用去白色伪装抠图。", "alpha_acceptance_failed");
        }
        if (job.CanvasReference is not null) {
            // 等比放入 1024×1024，不直接拉伸
            source = ContainLanczos(source, 1024, 1024, ct);
        }
        // 用户提供的原始 logo 按定位区域合成到成品上
        if (logoPath is not null && logoRegion is not null) source = StampLogo(source, logoPath, logoRegion, ct);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using MemoryStream encoded = new();
        encoder.Save(encoded);
        ct.ThrowIfCancellationRequested();
        // A fresh GUID name with CreateNew never overwrites an existing file. Flush(true) pushes
        // the bytes through to disk before the path is returned.
        string result = Path.Combine(output, "待审_规范化_" + Guid.NewGuid().ToString("N") + ".png");
        using (FileStream stream = new(result, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            encoded.Position = 0; encoded.CopyTo(stream); stream.Flush(true);
        }
        return result;
    }, ct);

    /// 视觉定位：第1张是标签或成品图，第2张是用户 logo 原图，返回 logo 在第1张中占据的区域（整图比例）。
    /// 按两张输入的路径缓存，定位失败的结果也缓存。
    static async Task<LogoRegion> LocateLogoAsync(string image, string logo, BusinessApi api, BusinessConfiguration config, Action<string> log, CancellationToken ct) {
        string key = image + "\n" + logo;
        // A stored null also counts as a hit, so a pair that failed once is not sent to the vision
        // model again.
        if (LogoRegionCache.TryGetValue(key, out var cached)) return cached;
        LogoRegion found = null;
        // 没定位到时最多重试 2 次
        for (int attempt = 0; ; attempt++) {
            found = await LocateLogoOnceAsync(image, logo, api, config, log, ct).ConfigureAwait(false);
            if (found is not null || attempt >= 2 || ct.IsCancellationRequested) break;
            log($"logo 区域第 {attempt + 1} 次没定位到，重试 {attempt + 2}/3（视觉偶发答非所问，多试不额外扣积分）。");
        }
        LogoRegionCache[key] = found; // 缓存「定位失败」的结果：同组 job 不会每张图都重试视觉
        return found;
    }

    static async Task<LogoRegion> LocateLogoOnceAsync(string image, string logo, BusinessApi api, BusinessConfiguration config, Action<string> log, CancellationToken ct) {
        const string prompt = "第1张是产品标签或成品图，第2张是用户提供的品牌logo原图。请找出第1张中品牌logo图形所在的区域（该位置可能印着近似或错误的logo，找的是logo应占据的位置；有多个logo时只找与第2张最接近的那个）。只输出JSON：{\"x\":0,\"y\":0,\"w\":0,\"h\":0}，取值0-1000，为相对整图的千分比，紧包logo图形本身（含logo自带底色块），不含大片背景。确实找不到任何logo区域时输出 {\"x\":-1,\"y\":-1,\"w\":-1,\"h\":-1}。";
        // Operational failures are logged and treated as not found unless cancellation was
        // requested. Any other exception, or one raised after cancellation, propagates to the
        // caller.
        try { return ParseLogoRegion(await VisionAsync(api, config, prompt, [image, logo], 60, ct).ConfigureAwait(false)); }
        catch (Exception ex) when (Operational(ex) && !ct.IsCancellationRequested) {
            log("logo定位不可用 [" + Failure("Logo", "定位", ex).Code + "]，按未找到处理。"); return null;
        }
    }

    /// 容错解析：fence 剥离（JsonObject）后扫首个 JSON 对象，任一字段缺失/非数/<0 即未找到
    static LogoRegion ParseLogoRegion(string answer) {
        try {
            using JsonDocument document = JsonDocument.Parse(JsonObject(answer));
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Number returns -1 for a missing or non-numeric field, which the check below rejects.
            double x = Number(root, "x"), y = Number(root, "y"), w = Number(root, "w"), h = Number(root, "h");
            if (x < 0 || y < 0 || w <= 0 || h <= 0) return null;
            // Per-mille values become fractions, and width and height are clamped so the box stays
            // inside the image. For example, x=900 and w=300 give x 0.9 and w 0.1.
            x = Math.Clamp(x / 1000, 0, 1); y = Math.Clamp(y / 1000, 0, 1);
            w = Math.Clamp(w / 1000, 0, 1 - x); h = Math.Clamp(h / 1000, 0, 1 - y);
            // A box narrower or shorter than 15/1000 of the image is rejected.
            if (w < 0.015 || h < 0.015) return null; // 不足 15px 的退化区域不是 logo
            return new LogoRegion(x, y, w, h);
        } catch (JsonException) { return null; } catch (InvalidOperationException) { return null; }
    }
    static double Number(JsonElement root, string key) {
        if (!root.TryGetProperty(key, out JsonElement value)) return -1;
        if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
        // 有的模型把数值输出成字符串（"6.5"），InvariantCulture 解析，十进制点/小数不随系统语言走
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return parsed;
        return -1;
    }

    /// 把用户原始 logo 等比缩放居中放进区域（绝不变形），能取到单一印色时着色，
    /// 再按 alpha 合成到画布。
    static BitmapSource StampLogo(BitmapSource canvas, string logoPath, LogoRegion region, CancellationToken ct) {
        int cw = canvas.PixelWidth, ch = canvas.PixelHeight;
        BitmapSource rawLogo = Load(logoPath, ct);
        int lw = rawLogo.PixelWidth, lh = rawLogo.PixelHeight;
        // 换算后区域仍 ≥1px
        int bx = Math.Clamp((int)Math.Round(region.X * cw), 0, Math.Max(0, cw - 1));
        int by = Math.Clamp((int)Math.Round(region.Y * ch), 0, Math.Max(0, ch - 1));
        int bw = Math.Clamp((int)Math.Round(region.W * cw), 1, Math.Max(1, cw - bx));
        int bh = Math.Clamp((int)Math.Round(region.H * ch), 1, Math.Max(1, ch - by));
        // The smaller ratio keeps the aspect ratio. A 500×250 logo in that 300×200 box gets scale
        // min(0.6, 0.8)=0.6, so it becomes 300×150 and is centred at tx 100, ty 185.
        double scale = Math.Min((double)bw / lw, (double)bh / lh);
        int tw = Math.Max(1, Math.Min((int)Math.Round(lw * scale), bw)), th = Math.Max(1, Math.Min((int)Math.Round(lh * scale), bh));
        int tx = bx + (bw - tw) / 2, ty = by + (bh - th) / 2;
        // 尺寸变了才缩放；不缩放时直接取原图
        BitmapSource stampSource = tw == lw && th == lh ? rawLogo
            : new TransformedBitmap(rawLogo, new ScaleTransform((double)tw / lw, (double)th / lh));
        byte[] stamp = new byte[tw * th * 4];
        stampSource.CopyPixels(stamp, tw * 4, 0);
        byte[] top = new byte[cw * ch * 4];
        canvas.CopyPixels(top, cw * 4, 0);
        // The tint is computed from the canvas copy before any pixel is overwritten, so the logo's
        // own pixels cannot influence the chosen ink.
        byte[] tint = DesignTint(stamp, tw, th, top, cw, ch, bx, by, bw, bh);
        for (int row = 0; row < th; row++) {
            ct.ThrowIfCancellationRequested();
            int topY = ty + row;
            if (topY < 0 || topY >= ch) continue;
            for (int col = 0; col < tw; col++) {
                int topX = tx + col;
                if (topX < 0 || topX >= cw) continue;
                int src = (row * tw + col) * 4, dst = (topY * cw + topX) * 4;
                int a = stamp[src + 3];
                // Tinting replaces only the colour channels; the logo's own alpha is kept, so
                // antialiased edges still blend. Fully transparent pixels leave the canvas
                // untouched.
                if (a == 0) continue;
                byte br = tint is null ? stamp[src] : tint[0], bg = tint is null ? stamp[src + 1] : tint[1], bb = tint is null ? stamp[src + 2] : tint[2];
                if (a == 255) {
                    top[dst] = br; top[dst + 1] = bg; top[dst + 2] = bb; top[dst + 3] = 255;
                } else {
                    // This is source-over blending with out alpha = a + dst·(1−a). For example,
                    // a=128 black over opaque white gives about 127 per channel and alpha 255.
                    float af = a / 255f, ib = 1f - af;
                    top[dst] = (byte)Math.Round(br * af + top[dst] * ib);
                    top[dst + 1] = (byte)Math.Round(bg * af + top[dst + 1] * ib);
                    top[dst + 2] = (byte)Math.Round(bb * af + top[dst + 2] * ib);
                    top[dst + 3] = (byte)Math.Round(a + top[dst + 3] * ib);
                }
            }
        }
        BitmapSource stamped = BitmapSource.Create(cw, ch, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, top, cw * 4);
        stamped.Freeze();
        return stamped;
    }

    /// 跟随画面取色：只对单色 logo（≥85% 不透明像素落在同一色 bin）着色。
    /// 以整张画布的众数 bin 为背景色，取 logo 区域内偏离背景色的像素里的众数 bin 均值作为印色；
    /// logo 不是单色或区域内偏离背景的像素不足 5% 时返回 null，保留 logo 原色。
    static byte[] DesignTint(byte[] logoPx, int lw, int lh, byte[] canvasPx, int cw, int ch, int bx, int by, int bw, int bh) {
        // Only logo pixels with alpha of at least 250 are binned, using 16 levels per channel
        // (4096 bins). At least 16 such pixels are required.
        int lc = 0; int[] lbins = new int[16 * 16 * 16];
        for (int j = 3; j < logoPx.Length; j += 4) if (logoPx[j] >= 250) { lc++; lbins[Bin(logoPx[j - 3], logoPx[j - 2], logoPx[j - 1])]++; }
        if (lc < 16) return null;
        int lm = 0; for (int k = 0; k < lbins.Length; k++) if (lbins[k] > lm) lm = lbins[k];
        // With 1000 opaque pixels, a largest bin of 900 passes the single-colour test and 800
        // fails it.
        if (lm < lc * 0.85) return null;

        // 整张画布的众数 bin 视为背景色
        int[] canvasBins = new int[16 * 16 * 16];
        for (int k = 0; k < canvasPx.Length; k += 4) canvasBins[Bin(canvasPx[k], canvasPx[k + 1], canvasPx[k + 2])]++;
        int backgroundBin = 0, backgroundCount = -1;
        // The strict comparison means a tie keeps the lower bin index. Every canvas pixel is
        // counted whatever its alpha.
        for (int k = 0; k < canvasBins.Length; k++) if (canvasBins[k] > backgroundCount) { backgroundCount = canvasBins[k]; backgroundBin = k; }
        // BinChannel returns a level's lower bound. A channel byte of 0x9C falls in level 9 and is
        // compared as 144.
        int backB = BinChannel(backgroundBin, 0), backG = BinChannel(backgroundBin, 1), backR = BinChannel(backgroundBin, 2);

        // logo 区域内偏离背景色的像素
        int[] bins = new int[16 * 16 * 16];
        long sb = 0, sg = 0, sr = 0; int cnt = 0, differing = 0;
        for (int row = by; row < by + bh && row < ch; row++) {
            if (row < 0) continue;
            for (int col = bx; col < bx + bw && col < cw; col++) {
                if (col < 0) continue;
                int off = (row * cw + col) * 4;
                cnt++;
                // Pixels within a summed channel distance of 40 from the background are treated as
                // background and excluded.
                if (Math.Abs(canvasPx[off] - backB) + Math.Abs(canvasPx[off + 1] - backG) + Math.Abs(canvasPx[off + 2] - backR) <= 40) continue;
                differing++;
                bins[Bin(canvasPx[off], canvasPx[off + 1], canvasPx[off + 2])]++;
                sb += canvasPx[off]; sg += canvasPx[off + 1]; sr += canvasPx[off + 2];
            }
        }
        // At least 5% of the region's pixels must differ from the background, otherwise the logo
        // keeps its own colours.
        if (cnt == 0 || differing < cnt * 0.05) return null;

        int inkBin = 0, inkMax = 0;
        // The ink bin is the most common bin among differing pixels, and the second pass averages
        // only the exact pixels in that bin.
        for (int k = 0; k < bins.Length; k++) if (bins[k] > inkMax) { inkMax = bins[k]; inkBin = k; }
        long ib = 0, ig = 0, ir = 0; int inkCount = 0;
        for (int row = by; row < by + bh && row < ch; row++) {
            if (row < 0) continue;
            for (int col = bx; col < bx + bw && col < cw; col++) {
                if (col < 0) continue;
                int off = (row * cw + col) * 4;
                if (Math.Abs(canvasPx[off] - backB) + Math.Abs(canvasPx[off + 1] - backG) + Math.Abs(canvasPx[off + 2] - backR) <= 40) continue;
                if (Bin(canvasPx[off], canvasPx[off + 1], canvasPx[off + 2]) != inkBin) continue;
                ib += canvasPx[off]; ig += canvasPx[off + 1]; ir += canvasPx[off + 2];
                inkCount++;
            }
        }
        if (inkCount == 0) return new[] { (byte)Math.Round((double)sb / differing), (byte)Math.Round((double)sg / differing), (byte)Math.Round((double)sr / differing) };
        // The tint is returned in B, G, R order, matching the byte positions StampLogo writes it
        // to.
        return new[] { (byte)Math.Round((double)ib / inkCount), (byte)Math.Round((double)ig / inkCount), (byte)Math.Round((double)ir / inkCount) };
    }

    /// 分 bin 取色：每通道 16 档
    static int Bin(byte b, byte g, byte r) => ((b >> 4) << 8) | ((g >> 4) << 4) | (r >> 4);

    /// bin 中某通道的档位下限值（0 = b，1 = g，2 = r）
    static int BinChannel(int bin, int index) => ((bin >> (8 - index * 4)) & 15) << 4;
}
