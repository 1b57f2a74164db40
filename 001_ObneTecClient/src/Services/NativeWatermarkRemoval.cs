/*
 * Removes watermarks from a batch of images, either by sending each image to a cloud image model
 * or by repairing it on this machine. RemoveAsync picks the route from the 检测模式 field. Both routes
 * read the output folder and input paths from the same field dictionary, expand folders into image
 * files and process files one at a time. Each file's failure is recorded and the batch carries on,
 * and progress is reported as the fraction of files finished. The local route finds text with an
 * ONNX detector, or takes user-drawn normalized boxes, then merges the boxes, paints a padded
 * mask, fills it with Telea inpainting and writes a new PNG whose name never collides with an
 * existing file or any input of the batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ObneTec.Client.Services
{
    /// <summary>
    /// Has no instance fields; the public methods only validate and copy the fields, then hand off
    /// to static helpers.
    /// </summary>
    public sealed class NativeWatermarkRemoval
    {
        /// <summary>
        /// Used by IsImage only when a folder is expanded; a path named directly is taken whatever
        /// its extension.
        /// </summary>
        private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tif", ".tiff"];
        /// <summary>
        /// Output sizes the cloud model may be asked for; NearestAiRatio picks the one whose
        /// width/height ratio is closest to the input's.
        /// </summary>
        private static readonly (int Width, int Height)[] AiRatioBuckets = [(1024, 1536), (1024, 1024), (1536, 1024), (1536, 864), (1792, 1024)];
        /// <summary>
        /// The detector input's longer side is capped at 960, and both sides are rounded to
        /// multiples of 32; e.g. 1920x1080 scales by 0.5 to 960x540, and 540/32=16.875 rounds to
        /// 17, giving 960x544.
        /// </summary>
        private const int DetectorMaxSide = 960, DetectorStride = 32;
        /// <summary>
        /// Cut-offs on the detector's probability map: 0.3 for the whole image, and a stricter 0.5
        /// for the upscaled corner crops.
        /// </summary>
        private const float FullThreshold = 0.3f, CornerThreshold = 0.5f;
        /// <summary>
        /// Neighbourhood radius passed to the Telea fill.
        /// </summary>
        private const int InpaintRadius = 5;

        /// <summary>
        /// The page's 检测模式 picks the route: AI模型修复 goes to the cloud, OCR自动 and 手动框选 stay on this machine.
        /// The executor reads progress as 0..100, the routes report 0..1.
        /// </summary>
        public Task<NativeWatermarkRemovalResult> RemoveAsync(
            IReadOnlyDictionary<string, string> fields,
            string outDir,
            BusinessApi api,
            int timeoutSeconds,
            Action<string>? log,
            Action<double>? progress,
            CancellationToken ct)
        {
            // The routes report 0..1 and this wrapper scales by 100; e.g. 3 of 4 files done is
            // 0.75, sent as 75.
            Action<double>? percent = progress is null ? null : p => progress(p * 100);
            // Only an exact match goes to the cloud; any other value, including empty, goes to the
            // local route, where Run then chooses between OCR and manual boxes.
            return Field(fields, "检测模式") == "AI模型修复"
                ? RunAiAsync(api, fields, outDir, log, percent, ct)
                : RunAsync(fields, outDir, log, percent, ct);
        }

        /// <summary>
        /// Validates the arguments, then runs the whole CPU-bound batch on a thread-pool task.
        /// </summary>
        public Task<NativeWatermarkRemovalResult> RunAsync(
            IReadOnlyDictionary<string, string> fields,
            string outDir,
            Action<string>? log,
            Action<double>? progress,
            CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(fields);
            ArgumentException.ThrowIfNullOrWhiteSpace(outDir);
            // Copying into a case-insensitive dictionary means field lookups ignore case, and
            // later changes to the caller's dictionary do not reach the background run.
            var copied = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);
            // Because ct is passed to Task.Run, a token already cancelled before start yields a
            // cancelled task without running the batch.
            return Task.Run(() => Run(copied, outDir, log, progress, ct), ct);
        }

        public async Task<NativeWatermarkRemovalResult> RunAiAsync(
            BusinessApi api,
            IReadOnlyDictionary<string, string> fields,
            string outDir,
            Action<string>? log,
            Action<double>? progress,
            CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(api);
            ArgumentNullException.ThrowIfNull(fields);
            ArgumentException.ThrowIfNullOrWhiteSpace(outDir);
            var copied = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);
            // ConfigureAwait(false) lets the batch continue without returning to the caller's
            // synchronization context after each await.
            return await RunAi(api, copied, outDir, log, progress, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends each image in turn to the cloud model with the same prompt, downloads the first
        /// returned image into the output folder and renames it next to the original's name.
        /// Returns the saved paths, the per-file failures and a summary.
        /// </summary>
        private static async Task<NativeWatermarkRemovalResult> RunAi(
            BusinessApi api,
            IReadOnlyDictionary<string, string> fields,
            string outDir,
            Action<string>? log,
            Action<double>? progress,
            CancellationToken ct)
        {
            // The 保存位置 field wins over outDir; the result is made absolute and created before
            // inputs are gathered, so even an empty batch reports an existing folder.
            var outputDirectory = Field(fields, "保存位置"); if (outputDirectory.Length == 0) outputDirectory = outDir;
            outputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(outputDirectory);
            // 图片路径 is preferred; 目标图 is read only when it is empty.
            var source = Field(fields, "图片路径"); if (source.Length == 0) source = Field(fields, "目标图");
            var inputs = Collect(Paths(source), ct);
            Report(progress, 0);
            if (inputs.Count == 0)
            {
                const string missing = "未找到图片，未修改任何图像。";
                Log(log, "[DONE] " + missing);
                Report(progress, 1);
                return new NativeWatermarkRemovalResult([], [], missing, outputDirectory);
            }
            // This runs outside the per-file try, so a FormatException from a bad region line ends
            // the call before any upload.
            var regions = ParseRegions(Field(fields, "框选区域"));
            // The edge-only option is only acknowledged in the log here; the prompt ignores it.
            if (IsOn(Field(fields, "只清边缘"))) Log(log, "「只清边缘」是本机 OCR 模式的选项，AI模型修复不使用该设置。");
            var prompt = BuildAiPrompt(regions);
            Log(log, $"AI模型修复：共 {inputs.Count} 张，调用云端图像模型去水印；此模式会上传原图。");
            if (regions.Count > 0) Log(log, $"已带 {regions.Count} 个框选区域：模型只允许修改框内画面，框外保持原样。");
            var files = new List<string>();
            var failures = new List<string>();
            // Outputs must never take the name of any input, even when inputs live in the output
            // folder.
            var protectedInputs = new HashSet<string>(inputs, StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < inputs.Count; index++)
            {
                // Cancellation is checked before each file; a cancelled token is rethrown by the
                // first catch below rather than recorded as a failure.
                ct.ThrowIfCancellationRequested();
                var path = inputs[index];
                try
                {
                    Log(log, $"处理第 {index + 1}/{inputs.Count} 张：{Path.GetFileName(path)}");
                    // Only the pixel size is needed, to choose a ratio bucket; the decode also
                    // applies the 128 MiB file limit.
                    var (width, height) = Dimensions(path, ct);
                    var ratio = NearestAiRatio(width, height);
                    // The scope opened here lasts until the end of this try block, covering both
                    // the generate and the download calls.
                    using var billing = BillingScope.Begin("wmrm");
                    var generation = await api.GenerateImagesAsync(
                        prompt, [path], ratio, "replace", 300, TimeSpan.FromSeconds(420), null, ct).ConfigureAwait(false);
                    // An empty result is thrown so that the catch below records it as this file's
                    // failure.
                    if (generation.Images.Count == 0) throw new InvalidOperationException("云端未返回图片；本张未修改，不自动重提。");
                    // Only the first returned image is downloaded, even if more came back.
                    var downloaded = await BusinessImages.DownloadAsync(
                        generation.Images.Take(1), outputDirectory, TimeSpan.FromSeconds(300), ct).ConfigureAwait(false);
                    // A missing file path means the download did not produce a file; the throw
                    // turns that into this file's failure.
                    var saved = downloaded.Items.FirstOrDefault()?.FilePath
                        ?? throw new InvalidOperationException("云端已返回出图，但下载/保存失败；本张未交付，不自动重提出图。");
                    // 去水印输出命名为 `原名_去水印AI`。
                    var extension = Path.GetExtension(saved);
                    // Falls back to .png when the downloaded file has no extension.
                    if (string.IsNullOrEmpty(extension)) extension = ".png";
                    // E.g. input photo.jpg with a downloaded .png becomes photo_去水印AI.png, or
                    // photo_去水印AI_2.png if that name is taken.
                    var destination = UniqueDestination(outputDirectory,
                        Path.GetFileNameWithoutExtension(path) + "_去水印AI", extension, protectedInputs);
                    // 模型输出已在保存目录，直接改名为最终目标。
                    File.Move(saved, destination);
                    files.Add(destination);
                    Log(log, $"[OK] AI去水印完成：{destination}");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                catch (BusinessApiException p) when (p.Code == "insufficient_points")
                {
                    // 积分不足终止整批（余量必然同样失败），不再每张都打 API。
                    var message = path + ": " + p.Message;
                    // Only this file is added to failures; files after it are neither attempted
                    // nor listed, and only the log line below counts them.
                    failures.Add(message);
                    Log(log, "[FAIL] " + message);
                    Log(log, $"积分余额不足，剩余 {inputs.Count - index - 1} 张自动停止（未提交、未扣费）。请充值后重跑未完成项。");
                    // Leaving the loop here also skips the progress report at the bottom of the
                    // loop.
                    break;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
                    or InvalidDataException or NotSupportedException or InvalidOperationException or FileFormatException or BusinessApiException)
                {
                    // Any of the listed exception types fails only this file and the batch
                    // continues; other exceptions propagate and end the batch.
                    var message = path + ": " + error.Message;
                    failures.Add(message);
                    Log(log, "[FAIL] " + message);
                }
                // Reported after each file, whether it succeeded or failed; e.g. the second of
                // five reports 0.4.
                Report(progress, (index + 1) / (double)inputs.Count);
            }
            // files.Count counts saved outputs and failures.Count counts recorded failures; after
            // an early stop for points, the two need not add up to inputs.Count.
            var summary = failures.Count == 0
                ? $"完成：AI模型修复成功保存 {files.Count}/{inputs.Count} 张。"
                : $"完成：AI模型修复成功保存 {files.Count}/{inputs.Count} 张；另有 {failures.Count} 张未出图。";
            Log(log, "[DONE] " + summary);
            return new NativeWatermarkRemovalResult(files.AsReadOnly(), failures.AsReadOnly(), summary, outputDirectory);
        }

        /// <summary>
        /// Builds a fixed instruction. When regions exist, it appends one line per region in the
        /// coordinates' given order, e.g. Region(0.1, 0.2, 0.35, 0.5) is written as
        /// "0.1,0.2,0.35,0.5".
        /// </summary>
        private static string BuildAiPrompt(List<Region> regions)
        {
            var instruction = new StringBuilder();
            instruction.Append("这是图片去水印任务。请去除图片中的水印、logo、招牌大字、电话、二维码、链接、时间戳等所有后期叠加物，并用周围画面自然补全被遮挡的区域。");
            instruction.Append("严格保持画面其余内容完全不变：产品主体、人物、构图、颜色、光照、清晰度以及商品包装上的原有文字与标签都必须保持原样；");
            instruction.Append("不要新增任何元素，不要改变画幅比例，不要重绘整个画面。");
            if (regions.Count > 0)
            {
                instruction.Append("\n\n只允许修改以下矩形区域内的画面（每行格式 x0,y0,x1,y1，均为 0~1 归一化坐标，左上角为原点）：\n");
                foreach (var region in regions)
                {
                    // "0.######" drops trailing zeros and keeps at most six decimals; the
                    // invariant culture keeps '.' as the separator whatever the system locale.
                    instruction.Append(string.Join(",", new[] { region.X0, region.Y0, region.X1, region.Y1 }
                        .Select(v => v.ToString("0.######", CultureInfo.InvariantCulture)))).Append('\n');
                }
                instruction.Append("这些区域之外的画面必须与原图逐像素一致，禁止改动。");
            }
            return instruction.ToString();
        }

        /// <summary>
        /// Reads the pixel size of the first frame only.
        /// </summary>
        private static (int Width, int Height) Dimensions(string path, CancellationToken ct)
        {
            // ImageSource 尺寸是设备无关单位，会按照 DPI 缩放；必须从 PixelWidth/PixelHeight 读取真正的像素尺寸。
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files over 128 MiB are rejected before any decoding starts.
            if (input.Length > 128L * 1024 * 1024)
                throw new InvalidDataException("图片超过 128 MiB 解码预算。");
            // OnLoad makes the decoder read the whole image before the stream is disposed at the
            // end of the method.
            var frame = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            ct.ThrowIfCancellationRequested();
            if (frame.PixelWidth < 1 || frame.PixelHeight < 1) throw new InvalidDataException("图片尺寸无效。");
            return (frame.PixelWidth, frame.PixelHeight);
        }

        /// <summary>
        /// E.g. 1920x1080 has ratio 1.778; the buckets give 0.667, 1, 1.5, 1.778 and 1.75, so
        /// 1536x864 wins. On a tie, the earlier bucket wins because OrderBy is stable.
        /// </summary>
        private static string NearestAiRatio(int width, int height)
        {
            var ratio = width / (double)height;
            var nearest = AiRatioBuckets.OrderBy(b => Math.Abs(b.Width / (double)b.Height - ratio)).First();
            return $"{nearest.Width}x{nearest.Height}";
        }

        /// <summary>
        /// Local route. It loads the detector once when OCR is used, then for each file decodes to
        /// RGB, gets boxes from the detector or the user's regions, masks and inpaints them, and
        /// saves a PNG.
        /// </summary>
        private static NativeWatermarkRemovalResult Run(
            IReadOnlyDictionary<string, string> fields,
            string outDir,
            Action<string>? log,
            Action<double>? progress,
            CancellationToken ct)
        {
            var outputDirectory = Field(fields, "保存位置");
            if (outputDirectory.Length == 0)
            {
                outputDirectory = outDir;
            }

            outputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(outputDirectory);
            var source = Field(fields, "图片路径");
            if (source.Length == 0)
            {
                source = Field(fields, "目标图");
            }

            var inputs = Collect(Paths(source), ct);
            // E.g. "手动框选" matches both tests and "OCR自动" matches neither, so the latter runs the
            // detector.
            var manual = Field(fields, "检测模式").StartsWith("手动", StringComparison.OrdinalIgnoreCase)
                || Field(fields, "检测模式").Contains("框选", StringComparison.OrdinalIgnoreCase);
            var edgeOnly = IsOn(Field(fields, "只清边缘"));
            var regions = ParseRegions(Field(fields, "框选区域"));
            // Thrown before progress starts, even when there are no inputs.
            if (manual && regions.Count == 0)
            {
                throw new ArgumentException("手动框选模式需要至少一个归一化框选区域。", "框选区域");
            }

            Report(progress, 0);
            if (inputs.Count == 0)
            {
                const string missing = "未找到图片，未修改任何图像。";
                Log(log, "[DONE] " + missing);
                Report(progress, 1);
                return new NativeWatermarkRemovalResult([], [], missing, outputDirectory);
            }

            Directory.CreateDirectory(outputDirectory);
            InferenceSession? session = null;
            // The model is loaded once per batch, only in OCR mode and only when there is at least
            // one input.
            if (!manual)
            {
                try
                {
                    // Both catches end the whole batch before any file is processed. A missing
                    // model gets a reinstall hint; any other load error, including the input-shape
                    // check, is wrapped with a shortened message.
                    session = CreateSession(ResolveModelPath(Field(fields, "模型路径")), m => Log(log, m));
                }
                catch (FileNotFoundException)
                {
                    throw new InvalidOperationException("本地 OCR 识别模型缺失（models/ppocr_det.onnx），无法自动检测水印。请重新安装客户端补齐模型，或改用「手动框选」模式框出水印位置。");
                }
                catch (Exception error)
                {
                    throw new InvalidOperationException($"本机推理运行时加载失败（onnxruntime：{Truncate(error.Message)}）。通常是安装被安全软件破坏或运行文件不全，请重新安装客户端；期间可用「手动框选」模式。");
                }
            }
            // The model's single input name; null in manual mode, where it is never used.
            var inputName = session?.InputMetadata.Keys.Single();
            var files = new List<string>();
            var failures = new List<string>();
            var protectedInputs = new HashSet<string>(inputs, StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < inputs.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var path = inputs[index];
                try
                {
                    Log(log, $"处理第 {index + 1}/{inputs.Count} 张：{Path.GetFileName(path)}");
                    var image = Read(path, ct);
                    List<Box> boxes;
                    int detected;
                    int written;
                    if (manual)
                    {
                        // Regions are mapped to pixels separately for each image, since images
                        // differ in size; boxes under 2 px wide or tall are dropped.
                        boxes = regions.Select(r => r.ToPixels(image.Width, image.Height)).Where(b => b.Width >= 2 && b.Height >= 2).ToList();
                        detected = boxes.Count;
                        written = boxes.Count;
                    }
                    else
                    {
                        (boxes, detected, written) = DetectBoxes(session!, inputName!, image, edgeOnly, m => Log(log, m), ct);
                    }
                    // With nothing to repair, no file is written and the input is counted among
                    // failures with a hint.
                    if (written == 0)
                    {
                        // Edge-only with detections but nothing written means every detection had
                        // its centre in the protected middle.
                        var hint = manual
                            ? "框选区域为空，未修改图像；请在预览图上拖出水印所在的框。"
                            : edgeOnly && detected > 0
                                ? "检测到的文字都在中央保护区（正文/标签），未修改图像；如需清除中央文字，请把「只清边缘」设为「关」后重试。"
                                : "未检测到文字水印，未修改图像；logo / 半透明水印请用「手动框选」模式框出水印位置。";
                        Log(log, "[SKIP] " + hint);
                        failures.Add(path + ": " + hint);
                    }
                    else
                    {
                        // The mask reaches 8 px beyond each box, so the fill starts from untouched
                        // pixels around the text.
                        var mask = MakeMask(boxes, image.Width, image.Height, 8, ct);
                        var clean = NativeInpaint.Telea(image.Rgb, mask, image.Width, image.Height, InpaintRadius, ct);
                        // The local route always writes PNG, whatever the input format.
                        var destination = UniqueDestination(outputDirectory, Path.GetFileNameWithoutExtension(path) + "_去水印", ".png", protectedInputs);
                        SavePng(clean, image.Width, image.Height, destination, ct);
                        files.Add(destination);
                        Log(log, $"[OK] 检测到 {detected} 处文字，合并修复 {written} 处：{destination}");
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
                    or InvalidDataException or NotSupportedException or InvalidOperationException or FileFormatException or OnnxRuntimeException)
                {
                    var message = path + ": " + error.Message;
                    failures.Add(message);
                    Log(log, "[FAIL] " + message);
                }
                Report(progress, (index + 1) / (double)inputs.Count);
            }
            var summary = failures.Count == 0 ? $"完成：成功保存 {files.Count}/{inputs.Count} 张。"
                : $"完成：成功保存 {files.Count}/{inputs.Count} 张；另有 {failures.Count} 张未出图。";
            Log(log, "[DONE] " + summary);
            return new NativeWatermarkRemovalResult(files.AsReadOnly(), failures.AsReadOnly(), summary, outputDirectory);
        }

        /// <summary>
        /// Opens the model with error-level logging, full graph optimization and 1 to 8 intra-op
        /// threads (e.g. 16 cores give 8). It then checks that the model has one 4-D float input;
        /// Single throws when the model has more or fewer inputs.
        /// </summary>
        private static InferenceSession CreateSession(string modelPath, Action<string> log)
        {
            var options = new SessionOptions { LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, IntraOpNumThreads = Math.Max(1, Math.Min(8, Environment.ProcessorCount)), InterOpNumThreads = 1 };
            var session = new InferenceSession(modelPath, options);
            var input = session.InputMetadata.Single();
            // The session is disposed before throwing so its native resources are released.
            if (input.Value.ElementType != typeof(float) || input.Value.Dimensions.Length != 4) { session.Dispose(); throw new InvalidDataException("ppocr_det.onnx 输入必须是 float32 NCHW。 "); }
            log("本地模型已加载：" + modelPath + " | Microsoft.ML.OnnxRuntime CPU");
            return session;
        }

        /// <summary>
        /// Flattens the message to one line and keeps 160 characters plus an ellipsis.
        /// </summary>
        private static string Truncate(string message)
        {
            var single = message.Replace("\r", " ").Replace("\n", " ").Trim();
            return single.Length > 160 ? single[..160] + "…" : single;
        }

        /// <summary>
        /// Candidate order: the explicit field, the PPOCR_DET_MODEL variable, fixed folders under
        /// the application base, then models/ppocr_det.onnx in every ancestor of the base and
        /// current directories. Duplicates are removed case-insensitively, the first existing file
        /// wins, and a relative candidate resolves against the current directory.
        /// </summary>
        private static string ResolveModelPath(string explicitPath)
        {
            var candidates = new List<string>();
            if (explicitPath.Length > 0) candidates.Add(explicitPath);
            var environment = Environment.GetEnvironmentVariable("PPOCR_DET_MODEL");
            if (!string.IsNullOrWhiteSpace(environment)) candidates.Add(environment);
            candidates.Add(Path.Combine(AppContext.BaseDirectory, "models", "ppocr_det.onnx"));
            candidates.Add(Path.Combine(AppContext.BaseDirectory, "native", "models", "ppocr_det.onnx"));
            candidates.Add(Path.Combine(AppContext.BaseDirectory, "_internal", "models", "ppocr_det.onnx"));
            candidates.Add(Path.Combine(AppContext.BaseDirectory, "kernel", "AI工具箱内核", "_internal", "models", "ppocr_det.onnx"));
            foreach (var anchor in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                // Walks up to the drive root; Parent is null there, which ends the loop.
                for (var directory = new DirectoryInfo(anchor); directory is not null; directory = directory.Parent)
                    candidates.Add(Path.Combine(directory.FullName, "models", "ppocr_det.onnx"));
            }
            foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            throw new FileNotFoundException("本地识别模型缺失（ppocr_det.onnx），请重新安装客户端或触发增量更新修复；该模型已随客户端内置。", "ppocr_det.onnx");
        }

        /// <summary>
        /// Runs the detector on the whole image and again on four corner crops, each half the width
        /// and 28% of the height, upscaled 2x with the stricter threshold, so small corner text is
        /// caught. E.g. 1000x800 gives 500x224 crops at (0,0), (500,0), (0,576) and (500,576).
        /// </summary>
        private static (List<Box> Boxes, int Detected, int Written) DetectBoxes(InferenceSession session, string inputName, Image image, bool edgeOnly, Action<string> log, CancellationToken ct)
        {
            var boxes = Detect(image, session, inputName, FullThreshold, ct);
            var combined = new List<Box>(boxes);
            // The floor of 32 keeps crops of very small images at least one stride wide; the Min
            // below clamps them back to the image.
            int w = Math.Max(DetectorStride, (int)(image.Width * 0.5)), h = Math.Max(DetectorStride, (int)(image.Height * 0.28));
            foreach (var origin in new[] { (0, 0), (image.Width - w, 0), (0, image.Height - h), (image.Width - w, image.Height - h) })
            {
                // For images narrower or shorter than 32 px the origin goes negative, so it is
                // clamped to 0 along with the size.
                var crop = Crop(image, Math.Max(0, origin.Item1), Math.Max(0, origin.Item2), Math.Min(w, image.Width), Math.Min(h, image.Height), ct);
                foreach (var b in Detect(Resize(crop, crop.Width * 2, crop.Height * 2, ct), session, inputName, CornerThreshold, ct))
                {
                    // Halving undoes the 2x upscale and adding the origin moves the box back to
                    // full-image coordinates. Corner boxes are only compared with full-image
                    // boxes; Merge joins corner boxes with each other.
                    Box mapped = new Box(origin.Item1 + b.X0 / 2, origin.Item2 + b.Y0 / 2, origin.Item1 + b.X1 / 2, origin.Item2 + b.Y1 / 2);
                    if (!boxes.Any(f => Overlap(mapped, f, 10))) combined.Add(mapped);
                }
            }
            // Counted before the edge filter and merging, so it can exceed the written count.
            var detected = combined.Count;
            // Edge-only keeps boxes whose centre lies in the outer quarter on either axis; in
            // 1000x800 a centre at (500,400) is dropped and one at (100,400) is kept. Survivors
            // are merged with 24 px padding.
            var merged = Merge(combined.Where(b => !edgeOnly || b.CenterX <= image.Width * 0.25 || b.CenterX >= image.Width * 0.75 || b.CenterY <= image.Height * 0.25 || b.CenterY >= image.Height * 0.75).ToList(), 24);
            log($"OCR 检测：{detected} 处，合并后 {merged.Count} 处{(edgeOnly ? "；中央 50% 保护" : "")}");
            return (merged, detected, merged.Count);
        }

        /// <summary>
        /// The resized pixels fill a 1x3xHxW tensor with the channels in B,G,R order, each scaled
        /// to 0..1 and normalized with the given mean and deviation. The output map is thresholded,
        /// dilated and split into components, and each kept component is scaled back to a padded
        /// source-pixel box.
        /// </summary>
        private static List<Box> Detect(Image image, InferenceSession session, string inputName, float threshold, CancellationToken ct)
        {
            var scale = Math.Min(1.0, DetectorMaxSide / (double)Math.Max(image.Width, image.Height));
            var width = Math.Max(DetectorStride, (int)Math.Round(image.Width * scale / DetectorStride) * DetectorStride);
            var height = Math.Max(DetectorStride, (int)Math.Round(image.Height * scale / DetectorStride) * DetectorStride);
            var resized = Resize(image, width, height, ct);
            var input = new DenseTensor<float>([1, 3, height, width]);
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
            {
                var source = (y * width + x) * 3;
                input[0, 0, y, x] = (resized.Rgb[source + 2] / 255f - 0.485f) / 0.229f;
                input[0, 1, y, x] = (resized.Rgb[source + 1] / 255f - 0.456f) / 0.224f;
                input[0, 2, y, x] = (resized.Rgb[source] / 255f - 0.406f) / 0.225f;
            }
            using var runOptions = new RunOptions();
            // Cancelling sets Terminate so that an inference already running stops.
            using var registration = ct.Register(() => runOptions.Terminate = true);
            using var result = session.Run([NamedOnnxValue.CreateFromTensor(inputName, input)], session.OutputNames, runOptions);
            var tensor = result.First().AsTensor<float>();
            var outputHeight = tensor.Dimensions[^2];
            var outputWidth = tensor.Dimensions[^1];
            // The last two output dimensions must equal the input size, since mask indexes are
            // used directly as detector pixels.
            if (outputHeight != height || outputWidth != width) throw new InvalidDataException($"ppocr_det 输出尺寸 {outputWidth}x{outputHeight} 与输入 {width}x{height} 不一致。");
            // Only the first width*height values are read, which is the first map of the output.
            var values = tensor.ToArray(); var mask = new bool[width * height];
            for (var i = 0; i < mask.Length; i++) mask[i] = values[i] > threshold;
            // A 3x3 dilation joins neighbouring character strokes into one component.
            mask = Dilate(mask, width, height);
            var components = Components(mask, width, height, ct);
            // Factors from detector pixels back to source pixels.
            var sx = image.Width / (double)width; var sy = image.Height / (double)height;
            // Components under 4x4 or with fewer than 12 pixels are dropped, and kept ones grow by
            // 6 detector pixels per side before scaling; e.g. x 100..140 at sx 2 becomes 188..292.
            return components.Where(c => c.Width >= 4 && c.Height >= 4 && c.Area >= 12)
                .Select(c => new Box(Math.Max(0, (int)((c.X0 - 6) * sx)), Math.Max(0, (int)((c.Y0 - 6) * sy)), Math.Min(image.Width, (int)((c.X1 + 6) * sx)), Math.Min(image.Height, (int)((c.Y1 + 6) * sy)))).ToList();
        }

        /// <summary>
        /// A pixel becomes set when any pixel in its clamped 3x3 neighbourhood is set. The break
        /// ends the inner loop, and the outer loop's test on target ends the search.
        /// </summary>
        private static bool[] Dilate(bool[] source, int width, int height)
        {
            var target = new bool[source.Length];
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
            {
                for (var yy = Math.Max(0, y - 1); yy <= Math.Min(height - 1, y + 1) && !target[y * width + x]; yy++)
                for (var xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++) if (source[yy * width + xx]) { target[y * width + x] = true; break; }
            }
            return target;
        }

        /// <summary>
        /// Groups set pixels into 4-connected regions by breadth-first search, recording each
        /// region's bounding box (X1, Y1 exclusive) and pixel count. Cancellation is checked every
        /// 16384 start pixels.
        /// </summary>
        private static List<Component> Components(bool[] source, int width, int height, CancellationToken ct)
        {
            var visited = new bool[source.Length]; var result = new List<Component>(); var queue = new Queue<int>();
            for (var start = 0; start < source.Length; start++)
            {
                if ((start & 0x3fff) == 0) ct.ThrowIfCancellationRequested();
                if (!source[start] || visited[start]) continue;
                visited[start] = true; queue.Enqueue(start); var x0 = start % width; var x1 = x0 + 1; var y0 = start / width; var y1 = y0 + 1; var area = 0;
                while (queue.Count > 0)
                {
                    var index = queue.Dequeue(); var x = index % width; var y = index / width; area++;
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x + 1); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y + 1);
                    foreach (var next in new[] { x > 0 ? index - 1 : -1, x + 1 < width ? index + 1 : -1, y > 0 ? index - width : -1, y + 1 < height ? index + width : -1 })
                    {
                        if (next >= 0 && source[next] && !visited[next]) { visited[next] = true; queue.Enqueue(next); }
                    }
                }
                result.Add(new Component(x0, y0, x1, y1, area));
            }
            return result;
        }

        /// <summary>
        /// Each incoming box absorbs any merged box within the padding and rescans until nothing
        /// overlaps. Merged boxes therefore never overlap each other within the padding, and their
        /// order depends on the input order.
        /// </summary>
        private static List<Box> Merge(List<Box> boxes, int padding)
        {
            var merged = new List<Box>();
            foreach (var box in boxes)
            {
                var current = box; bool changed;
                do
                {
                    changed = false;
                    for (var i = 0; i < merged.Count; i++) if (Overlap(current, merged[i], padding))
                        { current = Union(current, merged[i]); merged.RemoveAt(i); changed = true; break; }
                } while (changed);
                merged.Add(current);
            }
            return merged;
        }

        /// <summary>
        /// Boxes count as touching when the gap is at most the padding on both axes; with padding
        /// 24, X1=100 touches X0=124 but not X0=125.
        /// </summary>
        private static bool Overlap(Box a, Box b, int padding)
            => a.X1 + padding >= b.X0 && b.X1 + padding >= a.X0 && a.Y1 + padding >= b.Y0 && b.Y1 + padding >= a.Y0;
        private static Box Union(Box a, Box b) => new(Math.Min(a.X0, b.X0), Math.Min(a.Y0, b.Y0), Math.Max(a.X1, b.X1), Math.Max(a.Y1, b.Y1));

        /// <summary>
        /// Each non-empty line must hold four invariant-culture numbers in 0..1, and any bad line
        /// fails the whole parse. An empty value gives no regions, and reversed corners are allowed
        /// because ToPixels sorts them.
        /// </summary>
        private static List<Region> ParseRegions(string value)
        {
            var list = new List<Region>();
            foreach (var line in value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(',', StringSplitOptions.TrimEntries);
                // Testing with TryParse first gives a non-number the same message as a wrong count
                // of parts.
                if (parts.Length != 4 || !parts.Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)).All(v => v)) throw new FormatException("框选区域必须每行是 x0,y0,x1,y1 的 0..1 归一化坐标。");
                var values = parts.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                if (values.Any(v => !double.IsFinite(v) || v < 0 || v > 1)) throw new FormatException("框选区域坐标必须是 0..1。");
                list.Add(new Region(values[0], values[1], values[2], values[3]));
            }
            return list;
        }

        /// <summary>
        /// Returns one byte per pixel: 255 inside each box grown by the padding and clamped to the
        /// image, 0 elsewhere.
        /// </summary>
        private static byte[] MakeMask(List<Box> boxes, int width, int height, int padding, CancellationToken ct)
        {
            var result = new byte[checked(width * height)];
            foreach (var box in boxes)
            {
                var left = Math.Max(0, box.X0 - padding); var right = Math.Min(width, box.X1 + padding);
                var top = Math.Max(0, box.Y0 - padding); var bottom = Math.Min(height, box.Y1 + padding);
                for (var y = top; y < bottom; y++) { ct.ThrowIfCancellationRequested(); Array.Fill(result, (byte)255, y * width + left, right - left); }
            }
            return result;
        }

        /// <summary>
        /// Limits: files up to 128 MiB, sides up to 32768 and at most 40,000,000 pixels. Any pixel
        /// format is converted to BGRA32, then reordered to R,G,B and the alpha is dropped.
        /// </summary>
        private static Image Read(string path, CancellationToken ct)
        {
            // 直接交给 WIC 解码到 BGRA。
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (input.Length > 128L * 1024 * 1024)
                throw new InvalidDataException("图片超过 128 MiB 解码预算。");
            var frame = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var width = frame.PixelWidth; var height = frame.PixelHeight;
            if (width < 1 || height < 1 || width > 32768 || height > 32768 || (long)width * height > 40_000_000)
                throw new InvalidDataException("图片超过原生解码预算。");
            var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            var bgra = new byte[checked(width * height * 4)];
            converted.CopyPixels(bgra, width * 4, 0);
            var rgb = new byte[checked(width * height * 3)];
            // Cancellation is checked every 16384 pixels rather than on each one.
            for (var i = 0; i < width * height; i++) { if ((i & 0x3fff) == 0) ct.ThrowIfCancellationRequested(); rgb[i * 3] = bgra[i * 4 + 2]; rgb[i * 3 + 1] = bgra[i * 4 + 1]; rgb[i * 3 + 2] = bgra[i * 4]; }
            return new Image(rgb, width, height);
        }

        /// <summary>
        /// Copies whole rows; the caller must keep the rectangle inside the source.
        /// </summary>
        private static Image Crop(Image source, int x, int y, int width, int height, CancellationToken ct)
        {
            var result = new byte[checked(width * height * 3)];
            for (var row = 0; row < height; row++) { ct.ThrowIfCancellationRequested(); Buffer.BlockCopy(source.Rgb, ((y + row) * source.Width + x) * 3, result, row * width * 3, width * 3); }
            return new Image(result, width, height);
        }

        /// <summary>
        /// Resizes through floats with Lanczos via NativeImageMath; results are rounded and passed
        /// through NativeImageMath.Byte.
        /// </summary>
        private static Image Resize(Image source, int width, int height, CancellationToken ct)
            => new(Array.ConvertAll(NativeImageMath.Resize(Array.ConvertAll(source.Rgb, b => (float)b), source.Width, source.Height, width, height, 3, lanczos: true, ct), f => NativeImageMath.Byte(MathF.Round(f))), width, height);

        /// <summary>
        /// Encodes into memory first, then writes a uniquely named temp file beside the
        /// destination, flushes it to disk and moves it without overwriting. The finally removes
        /// the temp file whenever the move did not happen; a destination that appeared meanwhile
        /// makes Move throw IOException, which fails only this file.
        /// </summary>
        private static void SavePng(byte[] rgb, int width, int height, string destination, CancellationToken ct)
        {
            var bgra = new byte[checked(width * height * 4)];
            for (var i = 0; i < width * height; i++) { bgra[i * 4] = rgb[i * 3 + 2]; bgra[i * 4 + 1] = rgb[i * 3 + 1]; bgra[i * 4 + 2] = rgb[i * 3]; bgra[i * 4 + 3] = 255; }
            // 96 DPI and a fully opaque alpha channel.
            var frame = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4); frame.Freeze();
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(frame)); using var memory = new MemoryStream(); encoder.Save(memory);
            ct.ThrowIfCancellationRequested();
            var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { memory.Position = 0; memory.CopyTo(output); output.Flush(true); } ct.ThrowIfCancellationRequested(); File.Move(temporary, destination, false); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// A folder expands to its own image files (not subfolders), sorted case-insensitively. Any
        /// other path is kept as a file with no extension or existence check, so a missing file
        /// fails later when opened. Repeated full paths keep only their first occurrence.
        /// </summary>
        private static List<string> Collect(IEnumerable<string> paths, CancellationToken ct)
        {
            var result = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in paths) { ct.ThrowIfCancellationRequested(); var path = Path.GetFullPath(raw); foreach (var file in Directory.Exists(path) ? Directory.EnumerateFiles(path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Where(IsImage) : [path]) if (seen.Add(file)) result.Add(file); }
            return result;
        }
        private static bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One path per line, trimmed of spaces and surrounding double quotes; blank lines and
        /// case-insensitive repeats are dropped.
        /// </summary>
        private static IEnumerable<string> Paths(string value) => value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim().Trim('"')).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A missing key or null value reads as an empty string; other values are trimmed.
        /// </summary>
        private static string Field(IReadOnlyDictionary<string, string> fields, string name) => fields.TryGetValue(name, out var value) ? value?.Trim() ?? string.Empty : string.Empty;
        /// <summary>
        /// Only 开, 是, true and on count as on, ignoring case; anything else, including empty, is
        /// off.
        /// </summary>
        private static bool IsOn(string value) => value.Equals("开", StringComparison.OrdinalIgnoreCase) || value.Equals("是", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Tries stem+extension, then stem_2, stem_3 and so on, skipping names that exist on disk
        /// or match an input of the batch.
        /// </summary>
        private static string UniqueDestination(string directory, string stem, string extension, HashSet<string> protectedInputs)
        {
            var path = Path.Combine(directory, stem + extension); var number = 2; while (File.Exists(path) || protectedInputs.Contains(path)) { path = Path.Combine(directory, $"{stem}_{number}{extension}"); number++; }
            return path;
        }

        /// <summary>
        /// Pixel rectangle with X1 and Y1 exclusive, so Width is X1 - X0.
        /// </summary>
        private readonly record struct Box(int X0, int Y0, int X1, int Y1)
        {
            public int Width => X1 - X0; public int Height => Y1 - Y0; public double CenterX => (X0 + X1) / 2.0; public double CenterY => (Y0 + Y1) / 2.0;
        }
        /// <summary>
        /// Rgb holds 3 bytes per pixel in R,G,B order, row by row with no padding.
        /// </summary>
        private sealed record Image(byte[] Rgb, int Width, int Height);
        /// <summary>
        /// Normalized corners in any order; ToPixels sorts and rounds them, e.g. (0.9, 0.1, 0.5,
        /// 0.3) on 1000x500 gives (500, 50, 900, 150).
        /// </summary>
        private readonly record struct Region(double X0, double Y0, double X1, double Y1)
        {
            public Box ToPixels(int width, int height) => new((int)Math.Round(Math.Min(X0, X1) * width), (int)Math.Round(Math.Min(Y0, Y1) * height), (int)Math.Round(Math.Max(X0, X1) * width), (int)Math.Round(Math.Max(Y0, Y1) * height));
        }
        /// <summary>
        /// Bounding box in detector pixels, X1 and Y1 exclusive, plus the pixel count.
        /// </summary>
        private sealed record Component(int X0, int Y0, int X1, int Y1, int Area)
        {
            public int Width => X1 - X0; public int Height => Y1 - Y0;
        }

        /// <summary>
        /// Callback exceptions are swallowed, so logging never interrupts processing.
        /// </summary>
        private static void Log(Action<string>? log, string message) { try { log?.Invoke(message); } catch { } }
        /// <summary>
        /// As with Log, an exception from the progress callback is ignored.
        /// </summary>
        private static void Report(Action<double>? progress, double value) { try { progress?.Invoke(value); } catch { } }
    }
}
