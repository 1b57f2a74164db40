/*
 * Removes the background from a batch of images with an RMBG-2.0 ONNX model on the CPU and writes
 * each result as a transparent PNG. RunAsync checks the options and hands the work to Run on a
 * worker thread. Run collects the input files, checks and loads the model once, then handles each
 * file in turn: Read decodes it, ApplyRegion can crop it, Infer predicts an alpha mask at
 * 1024×1024, and NativeImageMath post-processes that mask. OutputBounds can crop the result, and
 * the image is packed as BGRA and written through a staging file. A file that fails is logged and
 * skipped; cancellation stops the whole batch.
 */
using System.IO;
using System.Windows;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ObneTec.Client.Services;

/// <summary>
/// Native RMBG-2.0 matting service. Runs the ONNX model on the CPU, optionally
/// keeps the product components, refines, feathers and decontaminates the mask,
/// and writes RGBA PNG output.
/// </summary>
public static class NativeWhiteBackground
{
    /// <summary>
    /// Side of the square model input; Run checks the model's input shape against it, and Infer
    /// checks the output shape against it.
    /// </summary>
    private const int Size = 1024;
    public static Task<IReadOnlyList<string>> RunAsync(
        IReadOnlyList<string> inputFiles, string outDir,
        NativeWhiteBackgroundOptions options, Action<string>? log,
        Action<double>? progress, CancellationToken ct)
    {
        // Checks run before the task is created, so bad arguments throw straight to the caller
        // instead of faulting the returned task.
        ArgumentNullException.ThrowIfNull(inputFiles);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(outDir);
        Validate(options);
        // The input list is copied, so changes the caller makes to it after this call do not
        // affect the running batch.
        string[] inputs = inputFiles.ToArray();
        return Task.Run(() => Run(inputs, outDir, options, log, progress, ct), ct);
    }

    /// <summary>
    /// An explicit path must exist, or this throws; it never falls back to the search. Without one,
    /// the candidates are tried in the order they are added, and the first file found wins.
    /// </summary>
    public static string ResolveModelPath(string? explicitPath = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            string explicitFile = Path.GetFullPath(explicitPath);
            if (!File.Exists(explicitFile))
                throw new FileNotFoundException("显式 RMBG 模型不存在。", explicitFile);
            return explicitFile;
        }
        var candidates = new List<string>();
        string? env = Environment.GetEnvironmentVariable("WHITEBG_MODEL");
        // A relative value here is tested against the current directory by File.Exists and made
        // absolute only when it is returned.
        if (!string.IsNullOrWhiteSpace(env)) candidates.Add(env);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "models", "RMBG-2.0.onnx"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "native", "models", "RMBG-2.0.onnx"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "_internal", "models", "RMBG-2.0.onnx"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "kernel", "AI工具箱内核", "_internal", "models", "RMBG-2.0.onnx"));
        // Walks from each start folder up to the drive root, adding a models folder at every
        // level. A base directory of C:\app\bin, for example, adds C:\app\bin\models,
        // C:\app\models and C:\models.
        foreach (string root in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (DirectoryInfo? d = new(root); d is not null; d = d.Parent)
                candidates.Add(Path.Combine(d.FullName, "models", "RMBG-2.0.onnx"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AI工具箱", "models", "RMBG-2.0.onnx"));
        // Distinct keeps the first occurrence of each path, so the search order set above is kept
        // while paths that differ only in letter case are dropped.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        throw new FileNotFoundException(
            "本机还没有抠图模型；请联网后重试，客户端会自动把内置模型下载到本地。");
    }

    /// <summary>Reject requests that this backend would otherwise clamp or truncate.</summary>
    private static void Validate(NativeWhiteBackgroundOptions o)
    {
        // Validate rejects out-of-range values instead of clamping them. NaN and infinity fail the
        // IsFinite check before the range test runs.
        if (!double.IsFinite(o.Feather) || o.Feather is < 0 or > 6)
            throw new ArgumentOutOfRangeException(nameof(o.Feather), "羽化范围为 0..6。");
        if (o.CropPad is < 0 or > 32768 || !double.IsFinite(o.CropMinGain)
            || o.CropMinGain is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(o.CropPad));
        // Any invalid file-name character is rejected, so the suffix cannot carry directory
        // separators into the output path.
        if (o.Suffix is null || o.Suffix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Suffix 必须是文件名后缀，不能包含路径。", nameof(o));
        var r = o.Region;
        // All four corners must be normalized to 0..1. Their order is not checked here, because
        // ApplyRegion sorts them with Min and Max.
        if (r is not null && new[] { r.X0, r.Y0, r.X1, r.Y1 }
                .Any(v => !double.IsFinite(v) || v < 0 || v > 1))
            throw new ArgumentException("Region 坐标必须是有限的 0..1 归一化值。", nameof(o));
    }

    /// <summary>
    /// Runs inference and all synchronous decoding, filtering, sampling and PNG
    /// encoding on the caller's worker thread. Cancellation is polled after each
    /// work boundary.
    /// </summary>
    private static IReadOnlyList<string> Run(
        string[] inputs, string outDir, NativeWhiteBackgroundOptions o,
        Action<string>? log, Action<double>? progress, CancellationToken ct)
    {
        // Exceptions thrown by the caller's log and progress callbacks are swallowed, so a faulty
        // callback cannot stop a batch.
        void Log(string s) { try { log?.Invoke(s); } catch { } }
        void P(double v) { try { progress?.Invoke(v); } catch { } }
        ct.ThrowIfCancellationRequested();
        var files = Collect(inputs, ct);
        P(0);
        // An empty input set still reports progress 1 and returns an empty list instead of
        // throwing.
        if (files.Count == 0) { Log("[DONE] 未找到图片"); P(1); return Array.Empty<string>(); }
        string dir = Path.GetFullPath(outDir);
        Directory.CreateDirectory(dir);
        // The model is resolved and loaded only after at least one input is found, and it is
        // shared by every file in the batch.
        string modelPath = ResolveModelPath(o.ModelPath);
        ct.ThrowIfCancellationRequested();
        // Reject truncated or corrupted model files before the native loader reads them.
        long modelBytes = new FileInfo(modelPath).Length;
        // The model file must match one exact byte count, or it is rejected before ONNX Runtime
        // opens it.
        if (modelBytes != 366913548L)
            throw new InvalidDataException(
                $"抠图模型文件不完整或已损坏（{modelBytes / 1024 / 1024} MB，" +
                "应为精确 349 MB），已被安全拦截。" +
                "请删除 models/RMBG-2.0.onnx 后重新打开抠图功能，客户端会自动重新下载完整模型。");
        // An AVX check runs before the session is created, so unsupported CPUs get a readable
        // error instead of a failure inside the native runtime.
        if (!System.Runtime.Intrinsics.X86.Avx.IsSupported)
            throw new InvalidDataException(
                "本机 CPU 不支持抠图推理所需的 AVX 指令集，无法在本机运行抠图模型；请更换电脑或使用云端出图功能。");
        using SessionOptions session = new()
        {
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_BASIC,
            IntraOpNumThreads = Math.Max(1, Math.Min(8, Environment.ProcessorCount)),
            InterOpNumThreads = 1
        };
        using InferenceSession rmbg = new(modelPath, session);
        ct.ThrowIfCancellationRequested();
        var input = rmbg.InputMetadata.First();
        // A dimension of zero or less is treated as dynamic and accepted. Every fixed dimension
        // must equal the matching value in [1,3,1024,1024].
        if (rmbg.InputMetadata.Count != 1 || input.Value.ElementType != typeof(float) ||
            input.Value.Dimensions.Length != 4 || input.Value.Dimensions
                .Where((d, i) => d > 0 && d != new[] { 1, 3, Size, Size }[i]).Any())
            throw new InvalidDataException("模型输入不是 float32 NCHW [1,3,1024,1024]。");
        Log($"模型已加载：{modelPath} | CPU | input={input.Key} [1,3,1024,1024] RGB/255");
        if (o.Refine)
            Log("边缘精修已启用：对发丝、透明边缘做平滑与去杂色处理。");
        Directory.CreateDirectory(dir);
        // Input paths are reserved as output names, so a result can never overwrite a source
        // image, for example when the suffix is empty and the output folder is the input folder.
        var protectedOutputs = files.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var written = new List<string>();
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            string file = files[i];
            Log($"[PROGRESS] {i + 1}/{files.Count} {file}");
            try
            {
                var image = Read(file, ct);
                Log($"实际输入：{image.Width}x{image.Height}，只读 RGB 解码");
                NativeWhiteBackgroundRegion? region = o.Region;
                if (region is not null) image = ApplyRegion(image, region);
                ct.ThrowIfCancellationRequested();
                float[] alpha = Infer(rmbg, input.Key, image, Log, ct);
                // The mask passes through fixed stages: keeping product components, then refining,
                // then feathering. Each later stage works on the output of the one before it.
                if (o.AutoProduct || o.LargestComponentOnly)
                    alpha = NativeImageMath.KeepProducts(
                        alpha, image.Width, image.Height, o.LargestComponentOnly, Log, ct);
                if (o.Refine) alpha = NativeImageMath.Refine(image.Rgb, alpha, image.Width, image.Height, ct);
                alpha = NativeImageMath.Feather(alpha, image.Width, image.Height, o.Feather, ct);
                byte[] decontaminated = o.Decontaminate
                    ? NativeImageMath.Decontaminate(image.Rgb, alpha, image.Width, image.Height, ct)
                    : image.Rgb;
                // After a region crop, image is the cropped image, so bounds and the source
                // indices below are relative to the crop.
                var bounds = OutputBounds(alpha, image.Width, image.Height, o, ct);
                byte[] rgba = new byte[checked(bounds.Width * bounds.Height * 4)];
                long clearPixels = 0, softPixels = 0, opaquePixels = 0;
                for (int y = 0; y < bounds.Height; y++)
                {
                    ct.ThrowIfCancellationRequested();
                    for (int x = 0; x < bounds.Width; x++)
                    {
                        // source indexes the processed image, and p indexes the cropped output.
                        // Channels are written in B, G, R order because the bitmap format below is
                        // Bgra32.
                        int source = (y + bounds.Y) * image.Width + x + bounds.X;
                        int p = (y * bounds.Width + x) * 4;
                        rgba[p] = decontaminated[source * 3 + 2];
                        rgba[p + 1] = decontaminated[source * 3 + 1];
                        rgba[p + 2] = decontaminated[source * 3];
                        // The alpha is clamped to 0..1 before it becomes a byte, so the three
                        // counts in the [OK] log line always add up to the output pixel count.
                        byte a = NativeImageMath.Byte(Math.Clamp(alpha[source], 0, 1) * 255);
                        rgba[p + 3] = a;
                        if (a == 0) clearPixels++;
                        else if (a == 255) opaquePixels++;
                        else softPixels++;
                    }
                }
                var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                    bounds.Width, bounds.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, rgba, bounds.Width * 4);
                // The bitmap is frozen so it can be encoded on this worker thread. The PNG is
                // built in memory, so nothing reaches the disk until encoding has succeeded.
                bitmap.Freeze();
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var pngMemory = new MemoryStream();
                encoder.Save(pngMemory);
                ct.ThrowIfCancellationRequested();

                string stem = Path.GetFileNameWithoutExtension(file) + o.Suffix;
                string target = Path.Combine(dir, stem + ".png");
                // Appends _2, _3 and so on until the name is free. For example, if photo_x.png
                // exists, the next result becomes photo_x_2.png.
                for (int d = 2; File.Exists(target) || protectedOutputs.Contains(target); d++)
                    target = Path.Combine(dir, stem + "_" + d + ".png");
                // Write under an unpredictable name created exclusively, then
                // move it to the final name; existing files are never replaced.
                string staging = Path.Combine(dir, ".native-whitebg-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // CreateNew fails if the staging name already exists, and the flush makes sure
                    // the bytes are on disk before the file is moved.
                    using (var fs = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        pngMemory.Position = 0;
                        pngMemory.CopyTo(fs);
                        fs.Flush(flushToDisk: true);
                    }
                    ct.ThrowIfCancellationRequested();
                    // Moving with overwrite set to false means that if another process creates the
                    // target after the name check, this file ends with an IOException. That
                    // exception is caught below and logged as a failure.
                    File.Move(staging, target, overwrite: false);
                }
                finally { if (File.Exists(staging)) File.Delete(staging); }
                written.Add(target);
                Log($"[OK] {target} | {bounds.Width}x{bounds.Height} RGBA PNG | alpha=0:{clearPixels}, 1..254:{softPixels}, 255:{opaquePixels}");
            }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                ArgumentException or NotSupportedException or InvalidOperationException or
                FileFormatException or InvalidDataException or OnnxRuntimeException or
                System.Runtime.InteropServices.COMException)
            {
                // Only the listed exception types skip a single file. Any other type ends the
                // whole batch.
                Log("[FAIL] " + file + ": " + ex.Message);
            }
            ct.ThrowIfCancellationRequested();
            // Progress advances after every file, whether it succeeded or failed, reaching 1 after
            // the last one.
            P((double)(i + 1) / files.Count);
            ct.ThrowIfCancellationRequested();
        }
        Log($"[DONE] {written.Count}/{files.Count} -> {dir}");
        // Only the paths that were actually written are returned, so the list can be shorter than
        // the input.
        return written.AsReadOnly();
    }

    /// <summary>
    /// Collect expands each folder into its top-level files with a supported image extension,
    /// sorted by name ignoring case. A path that is not a folder is kept whatever its extension,
    /// and Read will reject it later if it cannot be decoded.
    /// </summary>
    private static List<string> Collect(IEnumerable<string> inputs, CancellationToken ct)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in inputs)
        {
            ct.ThrowIfCancellationRequested();
            ArgumentException.ThrowIfNullOrWhiteSpace(raw, "input");
            string path = Path.GetFullPath(raw);
            IEnumerable<string> candidates = Directory.Exists(path)
                ? Directory.EnumerateFiles(path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Where(p =>
                    Path.GetExtension(p).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp")
                : new[] { path };
            foreach (string candidate in candidates)
            {
                ct.ThrowIfCancellationRequested();
                // Duplicates are removed ignoring case, so a file given directly and also found
                // through its folder is processed only once.
                if (seen.Add(candidate)) result.Add(candidate);
            }
        }
        return result;
    }

    /// <summary>
    /// Holds packed 8-bit RGB, three bytes per pixel in row order with no padding.
    /// </summary>
    private sealed record Image(byte[] Rgb, int Width, int Height);
    private static Image Read(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 解码后复制出托管 RGB，使 Image 与解码帧脱钩。
        if (stream.Length > 134_217_728L) // 128 MiB container budget before WIC expands pixels
            throw new InvalidDataException("图片超过 128 MiB 解码预算。");
        var source = System.Windows.Media.Imaging.BitmapDecoder.Create(
            stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        int w = source.PixelWidth, h = source.PixelHeight;
        // Both sides must be between 1 and 32768, and the total must be at most forty million
        // pixels. This keeps the w*h*4 buffer well inside int range.
        if (w < 1 || h < 1 || w > 32768 || h > 32768 || (long)w * h > 40_000_000L)
            throw new InvalidDataException("图片超过 4000 万像素解码预算。");
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Every source format is converted to Bgra32 so one copy loop handles them all; the alpha
        // channel is then dropped.
        byte[] raw = new byte[checked(w * h * 4)];
        bgra.CopyPixels(raw, w * 4, 0);
        byte[] rgb = new byte[checked(w * h * 3)];
        for (int i = 0; i < w * h; i++)
        {
            // Cancellation is checked every 16384 pixels instead of on every pixel.
            if ((i & 0x3fff) == 0) ct.ThrowIfCancellationRequested();
            rgb[i * 3]     = raw[i * 4 + 2];
            rgb[i * 3 + 1] = raw[i * 4 + 1];
            rgb[i * 3 + 2] = raw[i * 4];
        }
        return new Image(rgb, w, h);
    }
    private static Image ApplyRegion(Image image, NativeWhiteBackgroundRegion r)
    {
        // Corners are sorted with Min and Max and rounded to pixels. With a width of 1000 and
        // X0=0.5, X1=0.1, for example, x0=100 and x1=500, giving a 400-pixel-wide crop.
        int x0 = Math.Clamp((int)Math.Round(Math.Min(r.X0, r.X1) * image.Width), 0, image.Width - 1);
        int y0 = Math.Clamp((int)Math.Round(Math.Min(r.Y0, r.Y1) * image.Height), 0, image.Height - 1);
        int x1 = Math.Clamp((int)Math.Round(Math.Max(r.X0, r.X1) * image.Width), 0, image.Width);
        int y1 = Math.Clamp((int)Math.Round(Math.Max(r.Y0, r.Y1) * image.Height), 0, image.Height);
        if (x1 - x0 < 4 || y1 - y0 < 4) throw new ArgumentException("框选区域宽高必须至少 4 像素。");
        byte[] rgb = new byte[checked((x1 - x0) * (y1 - y0) * 3)];
        for (int y = y0; y < y1; y++) Buffer.BlockCopy(image.Rgb, ((y * image.Width + x0) * 3),
            rgb, ((y - y0) * (x1 - x0) * 3), (x1 - x0) * 3);
        return new Image(rgb, x1 - x0, y1 - y0);
    }
    /// <summary>
    /// Estimates the background colour as the per-channel median of a border band up to eight
    /// pixels wide. A corner pixel lies in two bands and counts twice.
    /// </summary>
    private static byte[] BorderColor(Image image, CancellationToken ct)
    {
        int w = image.Width, h = image.Height;
        // The band is a quarter of the shorter side, kept between 1 and 8. A 20×12 image therefore
        // gets a band of 3.
        int band = Math.Max(1, Math.Min(8, Math.Min(h / 4, w / 4)));
        var hist = new int[3, 256];
        int total = 0;
        for (int y = 0; y < h; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (int x = 0; x < w; x++)
            {
                int weight = (y < band ? 1 : 0) + (y >= h - band ? 1 : 0)
                    + (x < band ? 1 : 0) + (x >= w - band ? 1 : 0);
                total += weight;
                for (int c = 0; c < 3; c++) hist[c, image.Rgb[(y * w + x) * 3 + c]] += weight;
            }
        }
        var result = new byte[3];
        for (int c = 0; c < 3; c++)
        {
            int cumulative = 0, lower = -1, upper = 0;
            for (int v = 0; v < 256; v++)
            {
                cumulative += hist[c, v];
                // Finds both middle values of the weighted histogram and averages them. With four
                // samples 10, 20, 30 and 40, lower is 20, upper is 30, and the result is 25.
                if (lower < 0 && cumulative > (total - 1) / 2) lower = v;
                if (cumulative > total / 2) { upper = v; break; }
            }
            result[c] = (byte)((lower + upper) / 2);
        }
        return result;
    }
    /// <summary>
    /// Score the RMBG mask at 1024. Padding is always the border colour;
    /// no natural input content is ever mirrored.
    /// </summary>
    private static float[] Infer(
        InferenceSession session, string inputName, Image image, Action<string>? log, CancellationToken ct)
    {
        // The longer side is scaled to exactly 1024 and the aspect ratio is kept. A 2000×1000
        // image becomes 1024×512, centred with left=0 and top=256.
        double fit = (double)Size / Math.Max(image.Width, image.Height);
        int resizedWidth = Math.Clamp((int)Math.Round(image.Width * fit), 1, Size);
        int resizedHeight = Math.Clamp((int)Math.Round(image.Height * fit), 1, Size);
        int left = (Size - resizedWidth) / 2;
        int top = (Size - resizedHeight) / 2;
        var background = BorderColor(image, ct);
        float[] floatRgb = Array.ConvertAll(image.Rgb, b => (float)b);
        float[] resized = NativeImageMath.Resize(
            floatRgb, image.Width, image.Height, resizedWidth, resizedHeight, channels: 3,
            lanczos: false, ct: ct);
        // Contain without repetition: only real image pixels are sampled into
        // the 1024 square, and the remaining pixels are flat border colour.
        var tensor = new DenseTensor<float>(new[] { 1, 3, Size, Size });
        for (int y = 0; y < Size; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (int x = 0; x < Size; x++)
                for (int c = 0; c < 3; c++)
                {
                    bool inside = x >= left && x < left + resizedWidth
                        && y >= top && y < top + resizedHeight;
                    float v = inside
                        ? resized[((y - top) * resizedWidth + x - left) * 3 + c]
                        : background[c];
                    // RMBG 输入归一化: RGB/255.
                    tensor[0, c, y, x] = v / 255f;
                }
        }
        log?.Invoke($"预处理：{image.Width}x{image.Height} -> {resizedWidth}x{resizedHeight}，padding ({left},{top})，边缘中位 RGB=({background[0]},{background[1]},{background[2]})");

        using var runOptions = new RunOptions();
        // Cancelling the token sets Terminate on the run options, which asks ONNX Runtime to stop
        // the inference already in progress.
        using var cancellationRegistration = ct.Register(() => runOptions.Terminate = true);
        ct.ThrowIfCancellationRequested();
        using var results = session.Run(
            new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) },
            session.OutputNames, runOptions);
        ct.ThrowIfCancellationRequested();
        var output = results.First().AsTensor<float>();
        var dims = output.Dimensions.ToArray();

        // The output must have rank 2 to 4 and end in 1024×1024, and any leading dimensions must
        // be at least 1. Only the first 1024×1024 plane is read.
        if (dims.Length is < 2 or > 4 ||
            dims[^2] != Size || dims[^1] != Size ||
            dims[..^2].Any(d => d < 1))
            throw new InvalidDataException("模型首个输出不是 1024x1024 掩码。");
        var data = output.ToArray();
        // 只裁有效区域，再还原到原图大小.
        var alpha = new float[resizedWidth * resizedHeight];
        for (int y = 0; y < resizedHeight; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (int x = 0; x < resizedWidth; x++)
            {
                // Only the area that held real pixels is copied back, so the padding is discarded.
                float raw = data[(y + top) * Size + x + left];
                if (!float.IsFinite(raw))
                    throw new InvalidDataException("模型输出包含非有限 alpha。");
                // Each value is quantized to a whole number from 0 to 255 before resizing, and the
                // division below brings it back to the 0..1 scale.
                alpha[y * resizedWidth + x] = NativeImageMath.Byte(Math.Clamp(raw, 0f, 1f) * 255f);
            }
        }
        log?.Invoke($"模型输出 [{string.Join(",", dims)}]，裁去padding后 Bicubic 还原至 {image.Width}x{image.Height}");
        float[] final = NativeImageMath.Resize(
            alpha, resizedWidth, resizedHeight, image.Width, image.Height,
            channels: 1, lanczos: true, ct: ct);
        for (int i = 0; i < final.Length; i++) final[i] /= 255;
        return final;
    }

    private static Int32Rect OutputBounds(
        float[] alpha, int w, int h, NativeWhiteBackgroundOptions o, CancellationToken ct)
    {
        // When cropping is on, the bounds are the box of pixels with alpha above 10/255, widened
        // by CropPad. If no pixel passes the threshold, the whole frame is kept.
        if (!o.Crop) return new Int32Rect(0, 0, w, h);
        int x0 = w, y0 = h, x1 = 0, y1 = 0;
        float threshold = 10 / 255f;
        for (int y = 0; y < h; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (int x = 0; x < w; x++)
                if (alpha[y * w + x] > threshold) { x0 = Math.Min(x0, x); y0 = Math.Min(y0, y);
                    x1 = Math.Max(x1, x + 1); y1 = Math.Max(y1, y + 1); }
        }
        if (x1 == 0) return new Int32Rect(0, 0, w, h);
        x0 = Math.Max(0, x0 - o.CropPad); y0 = Math.Max(0, y0 - o.CropPad);
        x1 = Math.Min(w, x1 + o.CropPad); y1 = Math.Min(h, y1 + o.CropPad);
        // gain is the fraction of the area that cropping would remove. For example, a padded
        // 800×800 box in a 1000×1000 image gives 0.36, so with CropMinGain 0.5 the full frame is
        // kept.
        double gain = 1 - ((double)(x1 - x0) * (y1 - y0)) / ((double)w * h);
        if (gain < o.CropMinGain) return new Int32Rect(0, 0, w, h);
        return new Int32Rect(x0, y0, x1 - x0, y1 - y0);
    }
}
