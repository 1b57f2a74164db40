/*
 * Turns path fields into a numbered list of image jobs, then does the pixel work around a
 * replacement pipeline. That work covers measuring and cropping the right-hand package of a scene
 * onto white, cropping product reference images, scoring how much a generated image differs from
 * the scene, and fitting a returned image onto the target canvas. ReadBitmap is the decode entry
 * for all pixel work, so its file and pixel limits apply everywhere. Bgra turns its frame into a
 * packed 4-byte-per-pixel array, which the (y*width+x)*4 indexing relies on. MeasureRightPackage
 * feeds CropRightPackage, and NormalizeImage calls FitToCanvas, which calls ResizeBgra. The
 * reference and diff helpers turn other failures into a fallback value ("", the original path, -1
 * or false) but let cancellation propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services;

public sealed partial class NativeDetailReplace
{
    /// <summary>
    /// Each job's index is jobs.Count at the moment it is added, so indices stay consecutive across
    /// both fields and all expanded directories. A job's third argument is a blocking message, or
    /// null when the file is usable.
    /// </summary>
    private static void CollectJobs(
        IReadOnlyDictionary<string, string> fields,
        List<Job> jobs)
    {
        // Shared by both fields, so a file named directly and also found through its folder
        // produces one job; comparison ignores case, so C:\A.png and c:\a.png count once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 详情页目录是批量交付主入口；场景图路径仍兼容旧任务里的单图字段。
        foreach (var source in new[] { Field(fields, "详情页目录"), Field(fields, "场景图路径") })
        foreach (var lineRaw in source.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var item = CleanPath(lineRaw);
            // Blank lines, or lines that CleanPath reduces to nothing, are skipped silently rather
            // than reported.
            if (item.Length == 0) continue;
            try
            {
                // Relative paths resolve against the current directory; invalid path text throws
                // here and lands in the catch below.
                var full = Path.GetFullPath(item);
                if (Directory.Exists(full))
                {
                    // Only the top level is scanned, and the case-insensitive sort makes job order
                    // stable between runs.
                    var files = Directory.EnumerateFiles(full, "*", SearchOption.TopDirectoryOnly)
                        .Where(file => ImageExtensions.Contains(Path.GetExtension(file)))
                        .OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray();
                    // An empty folder becomes one blocking job for the folder itself, and only the
                    // first time that folder is seen.
                    if (files.Length == 0 && visited.Add(full))
                        jobs.Add(new Job(jobs.Count, full, "目录中没有可处理的图片文件。"));
                    foreach (var file in files)
                        if (visited.Add(file)) jobs.Add(new Job(jobs.Count, file, null));
                    continue;
                }

                // A repeated single path is dropped before any existence check, so it never
                // produces a second error job.
                if (!visited.Add(full)) continue;
                jobs.Add(new Job(
                    jobs.Count,
                    full,
                    !File.Exists(full) ? "上传路径不存在。" :
                    !ImageExtensions.Contains(Path.GetExtension(full)) ? "上传文件不是支持的图片类型。" : null));
            }
            // 坏路径只记录为硬阻断；不能让一个非法字符串中断整批目录任务。
            catch (Exception ex) when (IsOperational(ex))
            {
                // Uses item rather than full, because full may be the very value whose computation
                // failed.
                jobs.Add(new Job(jobs.Count, item, "无法读取上传路径或目录：" + ex.GetType().Name));
            }
        }
    }

    /// <summary>只靠文件名里的显式词触发例外；不会根据图片像素推断"两种包装"。</summary>
    private static bool RandomByName(string path)
    {
        // Joins the file name with its parent folder's name, so a keyword in the folder name marks
        // every file inside it.
        var hay = Path.GetFileName(path) + " " + Path.GetFileName(Path.GetDirectoryName(path));
        return new[] { "随机发货", "随机发", "两种包装", "两款包装", "两款随机", "双瓶", "包装A", "包装B" }
            .Any(word => hay.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Performs a full decode just to get the size, so the same 64 MB and pixel limits as
    /// ReadBitmap apply.
    /// </summary>
    private static Dimensions ReadDimensions(string path, CancellationToken ct)
    {
        var bitmap = ReadBitmap(path, ct);
        return new Dimensions(bitmap.PixelWidth, bitmap.PixelHeight);
    }

    /// <summary>
    /// Returns only the first frame. The OnLoad cache option loads pixels before the stream is
    /// disposed, and Freeze makes the frame usable from other threads.
    /// </summary>
    private static BitmapSource ReadBitmap(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 67108864 bytes is 64 MiB, checked before any decoding starts.
        if (stream.Length > 67108864L)
            throw Local("图片超过64MB解码预算，未提交出图。", "image_input_limit");
        var decoder = BitmapDecoder.Create(
            stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        var width = frame.PixelWidth;
        var height = frame.PixelHeight;
        // Each side must be 1..32768 and the area at most 40,000,000 pixels: 8000x5000 passes
        // exactly, while 8001x5000 is rejected.
        if (width < 1 || height < 1 || width > 32768 ||
            height > 32768 ||
            (long)width * height > 40000000L)
            throw Local("图片超过原生像素解码预算，未提交出图。", "image_pixel_limit");
        frame.Freeze();
        ct.ThrowIfCancellationRequested();
        return frame;
    }

    /// <summary>
    /// 右瓶参考图：把第 1 张场景图右侧那只包装单独裁出来、抠到白底，作为第 3 张参考图发出去。
    /// 量不出包装、框过小或裁切失败时返回空串，调用方按整页发送。
    /// </summary>
    private static string CropRightPackage(
        string scene, string work, Action<string> log, CancellationToken ct)
    {
        try
        {
            // MeasureRightPackage decodes the scene itself, so the image is decoded twice here.
            var box = MeasureRightPackage(scene, ct);
            if (box is null)
            {
                log("右瓶参考：没能在右侧单独量出那一只包装 → 本次按整页发送（右瓶靠提示词锁定）。");
                return "";
            }
            var image = ReadBitmap(scene, ct);
            // 四周各扩出框宽高的 1/14，连瓶盖和底座边缘一起拿全。
            var pad = Math.Max(4, (box.Value.Right - box.Value.Left) / 14);
            var padY = Math.Max(4, (box.Value.Bottom - box.Value.Top) / 14);
            // The clamps keep the crop inside the image and guarantee right > x and bottom > y, so
            // width and height are at least 1.
            var x = Math.Clamp(box.Value.Left - pad, 0, image.PixelWidth - 1);
            var y = Math.Clamp(box.Value.Top - padY, 0, image.PixelHeight - 1);
            var right = Math.Clamp(box.Value.Right + pad, x + 1, image.PixelWidth);
            var bottom = Math.Clamp(box.Value.Bottom + padY, y + 1, image.PixelHeight);
            var width = right - x;
            var height = bottom - y;
            // 框过小说明没量准：不给右瓶参考，错的参考图比不给更糟。
            if (width < 32 || height < 32 || (long)width * height < 4096)
            {
                log($"右瓶参考：量到的框过小（{width}x{height}）→ 本次按整页发送。");
                return "";
            }
            Directory.CreateDirectory(work);
            var path = Path.Combine(work, "右瓶真值_" + Guid.NewGuid().ToString("N") + ".png");
            var pixels = Bgra(image);
            var output = new byte[width * height * 4];
            // Every byte starts at 255, so untouched pixels come out opaque white.
            for (var i = 0; i < output.Length; i++) output[i] = 255;
            // 先取框内的主导背景色，再只保留明显偏离它的像素（包装本身的高光/文字/阴影），其余留白。
            BgColor(pixels, image.PixelWidth, image.PixelHeight, x, y, width, height,
                out var bgB, out var bgG, out var bgR);
            for (var row = 0; row < height; row++)
            for (var column = 0; column < width; column++)
            {
                var source = ((y + row) * image.PixelWidth + (x + column)) * 4;
                // A pixel is kept when its summed channel difference from the background is at
                // least 40: with background (200,200,200), a pixel at (215,215,215) sums to 45 and
                // is kept.
                if (Math.Abs(pixels[source] - bgB) + Math.Abs(pixels[source + 1] - bgG) +
                    Math.Abs(pixels[source + 2] - bgR) >= 40)
                {
                    var target = (row * width + column) * 4;
                    output[target] = pixels[source];
                    output[target + 1] = pixels[source + 1];
                    output[target + 2] = pixels[source + 2];
                    output[target + 3] = 255;
                }
            }
            var frame = BitmapSource.Create(
                width, height, 96, 96, PixelFormats.Bgra32, null, output, width * 4);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            // CreateNew fails rather than overwriting; the GUID in the name keeps repeated runs
            // from colliding.
            using (var output2 = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { encoder.Save(output2); output2.Flush(true); }
            ct.ThrowIfCancellationRequested();
            log($"右瓶参考：已从第1张右侧裁出那只包装并抠到白底（{width}x{height}，" +
                $"x {x * 100 / image.PixelWidth}%~{right * 100 / image.PixelWidth}%，" +
                $"y {y * 100 / image.PixelHeight}%~{bottom * 100 / image.PixelHeight}%），作为第3张发给模型。");
            return path;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is not swallowed by the general catch below as an
            // ordinary fallback.
            throw;
        }
        catch (Exception ex)
        {
            log("右瓶参考：裁切失败（" + ex.GetType().Name + "）→ 本次按整页发送。");
            return "";
        }
    }

    /// <summary>框内（隔 2 像素采样）出现最多的颜色，即主导背景色。计数时把色彩量化到高 4 位，
    /// 相近的背景色不会被拆成两份。返回 BGR。</summary>
    private static void BgColor(
        byte[] px, int width, int height, int left, int top, int w, int h,
        out int b, out int g, out int r)
    {
        // Keys pack the top 4 bits of B, G and R into 12 bits, giving at most 4096 buckets.
        var counts = new Dictionary<int, int>();
        for (var row = 0; row < h; row += 2)
        for (var column = 0; column < w; column += 2)
        {
            // The clamps keep sampling inside the image even if the given box runs past its edges.
            var sx = Math.Clamp(left + column, 0, width - 1);
            var sy = Math.Clamp(top + row, 0, height - 1);
            var s = (sy * width + sx) * 4;
            // 高 4 位一格（16³），压缩噪点下相近的背景色落在同一格。
            var key = (px[s] >> 4) | ((px[s + 1] >> 4) << 4) | ((px[s + 2] >> 4) << 8);
            counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        var best = 0;
        var bestCount = -1;
        foreach (var pair in counts)
            if (pair.Value > bestCount) { bestCount = pair.Value; best = pair.Key; }
        // Returns the centre of the winning bucket: a B byte of 203 falls in bucket 12, which maps
        // back to 12*16+8 = 200.
        b = ((best & 0x0F) << 4) + 8;
        g = (((best >> 4) & 0x0F) << 4) + 8;
        r = (((best >> 8) & 0x0F) << 4) + 8;
    }

    /// <summary>在右侧区域量出一只包装的像素框（左、上、右、下）。
    /// 先取右侧区域的主导背景色，再找与它差异明显的前景像素：取前景列的最长连续段，
    /// 再在这些列里取前景行的最长连续段。框过小、过大或贴着区域左缘时返回 null。</summary>
    private static (int Left, int Top, int Right, int Bottom)? MeasureRightPackage(string scene, CancellationToken ct)
    {
        var image = ReadBitmap(scene, ct);
        var width = image.PixelWidth;
        var height = image.PixelHeight;
        // Images under 160 px on either side are too small to measure.
        if (width < 160 || height < 160) return null;
        var pixels = Bgra(image);
        // 左 52% 只能包含左瓶的残片，不参与右瓶量框。
        var minX = (int)(width * 0.52);
        var top = (int)(height * 0.06);
        if (width - minX < 48 || height - top < 48) return null;
        var counts = new Dictionary<int, int>();
        // Background estimation samples every third pixel in both directions; the column and row
        // counts below use every pixel.
        for (var y = top; y < height; y += 3)
        for (var x = minX; x < width; x += 3)
        {
            var source = (y * width + x) * 4;
            var key = (pixels[source] >> 4) | ((pixels[source + 1] >> 4) << 4) | ((pixels[source + 2] >> 4) << 8);
            counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;
        }
        if (counts.Count == 0) return null;
        var best = 0;
        var bestCount = -1;
        foreach (var pair in counts)
            if (pair.Value > bestCount) { bestCount = pair.Value; best = pair.Key; }
        var bgB = ((best & 0x0F) << 4) + 8;
        var bgG = (((best >> 4) & 0x0F) << 4) + 8;
        var bgR = (((best >> 8) & 0x0F) << 4) + 8;
        // The threshold here (>72) is stricter than the 40 used when cutting out, so measuring
        // needs clearer foreground than keeping.
        bool Foreground(int x, int y)
        {
            var s = (y * width + x) * 4;
            return Math.Abs(pixels[s] - bgB) + Math.Abs(pixels[s + 1] - bgG) + Math.Abs(pixels[s + 2] - bgR) > 72;
        }
        var regionW = width - minX;
        var regionH = height - top;
        var columns = new int[regionW];
        for (var cx = 0; cx < regionW; cx++)
        {
            var n = 0;
            for (var cy = top; cy < height; cy++) if (Foreground(minX + cx, cy)) n++;
            columns[cx] = n;
        }
        // A column counts as package when at least 12% of the region height is foreground (minimum
        // 8): with height 1000, regionH is 940 and the threshold is 112.
        var columnThreshold = Math.Max(8, (int)(regionH * 0.12));
        var (runStart, runEnd) = LongestRun(columns, columnThreshold);
        // A negative run start from LongestRun means no column reached the threshold.
        if (runStart < 0) return null;
        // right is exclusive, one past the last qualifying column.
        int left = minX + runStart, right = minX + runEnd + 1;
        // Sized to the full height and indexed by absolute y; rows above top stay 0 and are never
        // visited.
        var rows = new int[height];
        for (var cy = top; cy < height; cy++)
        {
            var n = 0;
            for (var cx = left; cx < right; cx++) if (Foreground(cx, cy)) n++;
            rows[cy] = n;
        }
        var rowThreshold = Math.Max(8, (int)((right - left) * 0.12));
        int bestStart = -1, bestEnd = -1, start = -1;
        // Runs to cy == height inclusive, treating that extra step as empty so a run touching the
        // bottom edge is still closed.
        for (var cy = top; cy <= height; cy++)
        {
            var packed = cy < height && rows[cy] >= rowThreshold;
            if (packed && start < 0) start = cy;
            if (!packed && start >= 0)
            {
                var end = cy - 1;
                // Only a strictly longer run replaces the best one, so among equal lengths the
                // topmost wins.
                if (bestStart < 0 || end - start > bestEnd - bestStart) { bestStart = start; bestEnd = end; }
                start = -1;
            }
        }
        var bottom = bestStart < 0 ? -1 : bestEnd + 1;
        if (bestStart < 0) return null;
        var candidateW = right - left;
        var candidateH = bottom - bestStart;
        // For a 1000x1000 scene the box must be 100..480 px wide, 120..950 px tall and, below,
        // cover at least 20,000 px².
        if (candidateW < width * 0.10 || candidateH < height * 0.12) return null;
        if (candidateW > width * 0.48 || candidateH > height * 0.95) return null;
        // A band starting within 2 px of the 52% cut may continue to its left, so only part of the
        // package would be boxed.
        if (left <= minX + 2) return null;
        if ((long)candidateW * candidateH < (long)width * height * 0.02) return null;
        return (left, Math.Max(0, bestStart), right, Math.Min(height, bottom));
    }

    /// <summary>右侧区域（x ≥ 55%、y ≥ 30%）里与场景图差异明显的采样点占比。
    /// 尺寸不一致、图太小或无法读取时返回 -1。</summary>
    private static double RightBandDiffRatio(string scene, string output, CancellationToken ct)
    {
        try
        {
            var sceneImage = ReadBitmap(scene, ct);
            var outputImage = ReadBitmap(output, ct);
            if (sceneImage.PixelWidth != outputImage.PixelWidth ||
                sceneImage.PixelHeight != outputImage.PixelHeight) return -1;
            var width = sceneImage.PixelWidth;
            var height = sceneImage.PixelHeight;
            if (width < 64 || height < 64) return -1;
            var scenePixels = Bgra(sceneImage);
            var outputPixels = Bgra(outputImage);
            // Only the lower-right area is compared: x from 55% and y from 30%.
            var left = (int)(width * 0.55);
            var top = (int)(height * 0.3);
            // Roughly 80 samples per axis: width 1000 gives left 550 and stepX 450/80 = 5, which
            // is 90 columns.
            var stepX = Math.Max(1, (width - left) / 80);
            var stepY = Math.Max(1, (height - top) / 80);
            var changed = 0;
            var sampled = 0;
            for (var y = top; y < height; y += stepY)
            for (var x = left; x < width; x += stepX)
            {
                var offset = (y * width + x) * 4;
                // A sample counts as changed when the mean absolute channel difference exceeds 40.
                var diff = (Math.Abs(scenePixels[offset] - outputPixels[offset]) +
                            Math.Abs(scenePixels[offset + 1] - outputPixels[offset + 1]) +
                            Math.Abs(scenePixels[offset + 2] - outputPixels[offset + 2])) / 3;
                sampled++;
                if (diff > 40) changed++;
            }
            return sampled == 0 ? -1 : (double)changed / sampled;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any other failure, including the decode limits in ReadBitmap, becomes -1, the same
            // value as a size mismatch.
            return -1;
        }
    }

    /// <summary>整图与场景图差异明显的采样点占比（约 140×140 个采样点）。
    /// 尺寸不一致、图太小或无法读取时返回 -1。</summary>
    private static double WholeDiffRatio(string scene, string output, CancellationToken ct)
    {
        try
        {
            var sceneImage = ReadBitmap(scene, ct);
            var outputImage = ReadBitmap(output, ct);
            if (sceneImage.PixelWidth != outputImage.PixelWidth ||
                sceneImage.PixelHeight != outputImage.PixelHeight) return -1;
            var width = sceneImage.PixelWidth;
            var height = sceneImage.PixelHeight;
            if (width < 64 || height < 64) return -1;
            var scenePixels = Bgra(sceneImage);
            var outputPixels = Bgra(outputImage);
            // width 1000 gives step 7 and 143 columns; below 140 px the step stays 1 and every
            // pixel is sampled.
            var stepX = Math.Max(1, width / 140);
            var stepY = Math.Max(1, height / 140);
            var changed = 0;
            var sampled = 0;
            for (var y = 0; y < height; y += stepY)
            for (var x = 0; x < width; x += stepX)
            {
                var offset = (y * width + x) * 4;
                var diff = (Math.Abs(scenePixels[offset] - outputPixels[offset]) +
                            Math.Abs(scenePixels[offset + 1] - outputPixels[offset + 1]) +
                            Math.Abs(scenePixels[offset + 2] - outputPixels[offset + 2])) / 3;
                sampled++;
                if (diff > 40) changed++;
            }
            return sampled == 0 ? -1 : (double)changed / sampled;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// With restoreOriginal, the scene supplies only the target size; its pixels are not used.
    /// Otherwise the generated image keeps its own size.
    /// </summary>
    private static void NormalizeImage(
        string generated, string scene, string output, bool restoreOriginal,
        CancellationToken ct, Action<string>? log = null)
    {
        var generatedImage = ReadBitmap(generated, ct);
        var sceneImage = restoreOriginal ? ReadBitmap(scene, ct) : null;
        var width = restoreOriginal ? sceneImage!.PixelWidth : generatedImage.PixelWidth;
        var height = restoreOriginal ? sceneImage!.PixelHeight : generatedImage.PixelHeight;
        // Sums pixel counts for the source, the intermediate of width x source height, and the
        // final canvas, at 32 bytes each against 256 MiB: a 1000x1000 source to a 1000x1000 canvas
        // is 3,000,000 x 32 = 96 MB and passes.
        var canvasBytes = (long)generatedImage.PixelWidth * generatedImage.PixelHeight + (long)width * generatedImage.PixelHeight + (long)width * height;
        if (canvasBytes * 32 > 268435456L) throw Local("尺寸回贴/右侧保护超过256MB工作预算，候选仅供复核；不以简化替换交付。", "image_working_limit");
        var generatedPixels = Bgra(generatedImage);
        // Resampling happens only when the sizes differ; a matching image is re-encoded as it is.
        if (generatedImage.PixelWidth != width || generatedImage.PixelHeight != height)
            generatedPixels = FitToCanvas(
                generatedPixels, generatedImage.PixelWidth, generatedImage.PixelHeight,
                width, height, ct, log);
        var frame = BitmapSource.Create(
            width, height, 96, 96, PixelFormats.Bgra32, null, generatedPixels,
            width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { encoder.Save(stream); stream.Flush(true); }
        ct.ThrowIfCancellationRequested();
        // The written file is decoded again so the delivered PNG is checked, not just the
        // in-memory frame.
        var saved = ReadBitmap(output, ct);
        if (saved.PixelWidth != width || saved.PixelHeight != height) throw Local("保存后的尺寸不符；不交付候选。", "output_size_verification_failed");
    }

    // ---------------- 云端调用 ----------------

    /// <summary>产品参考图：透明底或包装本来就占满画面时按原图发送；整张海报则请云端量出包装框，
    /// 在本机裁出那一块再发送，海报里的人物/背景/标题不再发给模型。任何失败都退回原图。</summary>
    private static async Task<string> PrepareProductReferenceAsync(
        string product, string work, string tag, BusinessApi api,
        Action<string> log, CancellationToken ct)
    {
        try
        {
            // An empty or missing path is returned unchanged, with no log.
            if (product.Length == 0 || !File.Exists(product)) return product;
            var bitmap = ReadBitmap(product, ct);
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            var transparent = TransparentRatio(bitmap);
            // At least 10% transparent samples is taken as a cut-out single product that needs no
            // cropping.
            if (transparent >= 0.10)
            {
                log($"产品参考图[{tag}]：透明底单瓶（透明像素 {transparent:P0}），不量框、按原图发送。");
                return product;
            }
            (int Left, int Top, int Right, int Bottom)? geometry = await DetailSeam.PackageBoxAsync(
                product, api, ct, log, ProductOnlyBoxQuestion, null).ConfigureAwait(false);
            if (geometry is null) { log($"产品参考图[{tag}]：没量到包装框，按原图发送。"); return product; }
            // Box coordinates are percentages, so this product is the covered fraction: an 80x70
            // box gives 0.56, which is at least 0.55, so the original is sent.
            var px = (geometry.Value.Right - geometry.Value.Left) * (double)(geometry.Value.Bottom - geometry.Value.Top) / 10000.0;
            if (px >= 0.55) { log($"产品参考图[{tag}]：包装占画面 {px:P0}（本来就是产品图），按原图发送。"); return product; }
            // 边距取包装跨度的 8%（至少画面的 2%、6 像素），把网格切掉的瓶口和边缘补回来。
            var marginX = Math.Max(6, (int)Math.Round(width * Math.Max(0.02, (geometry.Value.Right - geometry.Value.Left) * 0.08 / 100.0)));
            var marginY = Math.Max(6, (int)Math.Round(height * Math.Max(0.02, (geometry.Value.Bottom - geometry.Value.Top) * 0.08 / 100.0)));
            // Integer division converts percent to pixels, and the clamps keep the crop inside the
            // image with at least 1 px extent.
            var left = Math.Clamp(geometry.Value.Left * width / 100 - marginX, 0, width - 1);
            var top = Math.Clamp(geometry.Value.Top * height / 100 - marginY, 0, height - 1);
            var right = Math.Clamp(geometry.Value.Right * width / 100 + marginX, left + 1, width);
            var bottom = Math.Clamp(geometry.Value.Bottom * height / 100 + marginY, top + 1, height);
            var cropW = right - left;
            var cropH = bottom - top;
            if (cropW < 32 || cropH < 32)
            { log($"产品参考图[{tag}]：量到的框过小（{cropW}x{cropH}），按原图发送。"); return product; }
            var crop = new CroppedBitmap(bitmap, new Int32Rect(left, top, cropW, cropH));
            crop.Freeze();
            Directory.CreateDirectory(work);
            var path = Path.Combine(work, $"产品参考_{tag}_{Guid.NewGuid():N}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(crop));
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { encoder.Save(stream); stream.Flush(true); }
            log($"产品参考图[{tag}]：检测到整张海报 → 只取包装那一块 [{left},{top},{cropW}x{cropH}]（原图 {width}x{height}），" +
                "海报里的人物/背景/标题不再发给模型。");
            return path;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // Every non-cancellation failure, including a failed box request, falls back to the
            // original path.
            log($"产品参考图[{tag}]：裁切不可用（{ex.GetType().Name}），按原图发送。");
            return product;
        }
    }

    /// <summary>采样约 4 万点，统计 alpha &lt; 8 的透明像素比例；图为空时返回 0。</summary>
    private static double TransparentRatio(BitmapSource bitmap)
    {
        // Conversion to Bgra32 puts alpha at byte 3 of every pixel, whatever the source format.
        var source = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        if (width <= 0 || height <= 0) return 0;
        var pixels = new byte[checked(width * height * 4)];
        source.CopyPixels(pixels, width * 4, 0);
        // Samples every step-th pixel in linear order, not on a grid: 2000x2000 gives step 100 and
        // 40,000 samples.
        var step = Math.Max(1, (int)((long)width * height / 40000));
        var sampled = 0;
        var transparent = 0;
        for (long index = 0; index < (long)width * height; index += step)
        {
            sampled++;
            if (pixels[index * 4 + 3] < 8) transparent++;
        }
        return sampled != 0 ? (double)transparent / sampled : 0;
    }

    /// <summary>
    /// Treats an image as a white page when at least 55% of about 40,000 samples have B, G and R
    /// all at or above 236; alpha is ignored.
    /// </summary>
    private static bool IsWhiteInfoPage(string path, CancellationToken ct)
    {
        try
        {
            var bitmap = new FormatConvertedBitmap(ReadBitmap(path, ct), PixelFormats.Bgra32, null, 0);
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            if (width <= 0 || height <= 0) return false;
            var pixels = new byte[checked(width * height * 4)];
            bitmap.CopyPixels(pixels, width * 4, 0);
            var step = Math.Max(1, (int)((long)width * height / 40000));
            var sampled = 0;
            var white = 0;
            for (long index = 0; index < (long)width * height; index += step)
            {
                sampled++;
                var offset = (int)(index * 4);
                if (pixels[offset] >= 236 && pixels[offset + 1] >= 236 &&
                    pixels[offset + 2] >= 236) white++;
            }
            return sampled > 0 && (double)white / sampled >= 0.55;
        }
        // 无人值守：任何不可判定（不可解码、格式差异）一律按"非空白"处理。
        catch (Exception ex) when (!(ex is OperationCanceledException)) { return false; }
    }

    /// <summary>统一转为 Bgra32 + 打包布局读像素；不依赖调色板透明。</summary>
    private static byte[] Bgra(BitmapSource bitmap)
    {
        // The stride is exactly width*4 with no row padding, which all index arithmetic in this
        // file assumes.
        var source = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        return pixels;
    }

    /// <summary>归一到目标画布：等比漂移很小时直接缩放；否则等比完整放入、居中并用边缘像素补边，不裁切。</summary>
    private static byte[] FitToCanvas(
        byte[] pixels, int sw, int sh, int width, int height,
        CancellationToken ct, Action<string>? log)
    {
        // 云端回图常有 1px 级的等比漂移：漂移很小时直接缩放回目标尺寸，其余情况居中补边。
        var scaledHeight = sh * ((double)width / sw);
        var drift = (scaledHeight - height) / height;
        if (Math.Abs(drift) <= 0.005)
        {
            log?.Invoke($"尺寸归一：云端回图 {sw}x{sh} → {width}x{height}（等比漂移仅 {Math.Abs(drift) * 100:0.##}%，未做裁切/补边）。");
            return ResizeBgra(pixels, sw, sh, width, height, ct);
        }
        // Catches small canvases where drift exceeds 0.5% yet rounds to the target: height 80 with
        // scaledHeight 80.45 drifts 0.56% but rounds to 80.
        if (Math.Max(1, (int)Math.Round(scaledHeight)) == height)
            return ResizeBgra(pixels, sw, sh, width, height, ct);
        // 1024x1024 onto 1000x1500 gives scale min(0.977, 1.465): the image is drawn at 1000x1000
        // with yOffset 250.
        var scale = Math.Min((double)width / sw, (double)height / sh);
        var drawW = Math.Max(1, (int)Math.Round(sw * scale));
        var drawH = Math.Max(1, (int)Math.Round(sh * scale));
        var scaled = ResizeBgra(pixels, sw, sh, drawW, drawH, ct);
        var output = new byte[checked(width * height * 4)];
        var xOffset = (width - drawW) / 2;
        var yOffset = (height - drawH) / 2;
        for (var y = 0; y < height; y++)
        {
            // 只在块边界探测取消，保持热路径低开销。
            if ((y & 255) == 0) ct.ThrowIfCancellationRequested();
            // Clamping the source coordinate repeats the outermost rows and columns into the
            // padding instead of leaving blank bands.
            var sy = Math.Clamp(y - yOffset, 0, drawH - 1);
            for (var x = 0; x < width; x++)
            {
                var sx = Math.Clamp(x - xOffset, 0, drawW - 1);
                var target = (y * width + x) * 4;
                var source = (sy * drawW + sx) * 4;
                output[target] = scaled[source];
                output[target + 1] = scaled[source + 1];
                output[target + 2] = scaled[source + 2];
                output[target + 3] = scaled[source + 3];
            }
        }
        log?.Invoke($"尺寸归一：云端回图 {sw}x{sh} → 完整放入 {drawW}x{drawH} 居中，" +
            $"四周用边缘像素补齐（上下 {Math.Abs(height - drawH) / 2}px / 左右 {Math.Abs(width - drawW) / 2}px）；" +
            "⛔ 不裁切画面，避免标题/文字被切掉。");
        return output;
    }

    /// <summary>
    /// Separable two-pass resample on premultiplied colour, so colour from transparent pixels does
    /// not bleed into neighbours. ResizeWeights gives each output column or row a start index and a
    /// list of tap weights.
    /// </summary>
    private static byte[] ResizeBgra(
        byte[] pixels, int sw, int sh, int width, int height, CancellationToken ct)
    {
        var premultiplied = new float[pixels.Length];
        for (var index = 0; index < pixels.Length; index += 4)
        {
            // Checks cancellation every 16,384 pixels, when the byte index is a multiple of
            // 65,536.
            if ((index & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            var alpha = pixels[index + 3] / 255f;
            for (var channel = 0; channel < 3; channel++)
                premultiplied[index + channel] = pixels[index + channel] * alpha;
            premultiplied[index + 3] = pixels[index + 3];
        }
        var columns = ResizeWeights(sw, width);
        var rows = ResizeWeights(sh, height);
        // The first pass changes only width, giving width x sh; the second pass then resamples
        // rows of this buffer.
        var horizontal = new float[checked(width * sh * 4)];
        for (var y = 0; y < sh; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var weights = columns[x];
                for (var tap = 0; tap < weights.Values.Length; tap++)
                for (var channel = 0; channel < 4; channel++)
                    horizontal[(y * width + x) * 4 + channel] +=
                        premultiplied[(y * sw + weights.Start + tap) * 4 + channel] * weights.Values[tap];
            }
        }
        var vertical = new float[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            var weights = rows[y];
            for (var x = 0; x < width; x++)
            for (var tap = 0; tap < weights.Values.Length; tap++)
            for (var channel = 0; channel < 4; channel++)
                vertical[(y * width + x) * 4 + channel] +=
                    horizontal[((weights.Start + tap) * width + x) * 4 + channel] * weights.Values[tap];
        }
        var output = new byte[vertical.Length];
        for (var index = 0; index < output.Length; index += 4)
        {
            if ((index & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            // Undoes premultiplication; where alpha ends at 0 the colour channels are set to 0.
            var alpha = Math.Clamp(vertical[index + 3] / 255f, 0f, 1f);
            for (var channel = 0; channel < 3; channel++)
            {
                var value = alpha > 0 ? vertical[index + channel] / alpha : 0f;
                output[index + channel] = (byte)Math.Clamp((int)Math.Round((double)value), 0, 255);
            }
            output[index + 3] = (byte)Math.Clamp((int)Math.Round((double)vertical[index + 3]), 0, 255);
        }
        return output;
    }
}
