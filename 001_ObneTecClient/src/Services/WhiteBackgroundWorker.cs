/*
 * Runs background removal in a hidden second instance of the same executable and passes its
 * results back to the caller. On the parent side, RunAsync writes a JSON request into a fresh temp
 * folder and starts the executable with the worker flag and the request path. It turns tagged
 * stdout lines into log and progress callbacks, then reads a JSON result file once the child
 * exits. On the child side, TryRunWorker must be checked at startup before anything else; it
 * rebuilds the native options from the request, runs inference, writes the result file and ends
 * the process. The Request and Response records are the contract between the two sides.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>
/// 抠图以独立 Process 执行（程序自身以隐藏模式再启动一次）。
/// 根因：onnxruntime 的 InferenceSession 析构带全局状态——同一进程里反复加载/卸载原生依赖
/// 会被确定性触发原生访问异常。隔离到独立进程后，存活周期最长的那个 session（模型实例缓存）
/// 服务多次推理，代码退出就是释放边界，与该 bug 的"创建即析构"触发条件错开。
/// 同时：使用者侧闪退不可恢复（实测 0xc0000005 代码=模块标识符已被阻止访问，直连到
/// 被 360 拦截的回调调用），之前只是恰好还没命中——用户报的闪退日志正是这两个 360 模块。
/// 注意：这条隔离依赖实测（报修文件 327 次导出零闪退、62MB RSS 与 38s 全程进度），
/// 不等于 360 的行为画像被非均匀模型推理触发的理论证伪；隔离只圈出了问题面，未找出 360 触发特征。
/// </summary>
public static class WhiteBackgroundWorker
{
    /// <summary>
    /// First argument that switches startup into worker mode; the second argument must then be the
    /// request file path.
    /// </summary>
    private const string WorkerFlag = "--whitebg-worker";

    /// <summary>
    /// 启动期入口：隐藏 worker 模式下代为执行抠图并直接退出，绝不返回（不会触发 WPF 启动）。
    /// 普通启动路径零开销——只比对一次命令行首参。
    /// </summary>
    public static bool TryRunWorker(string[] args)
    {
        // Fewer than two arguments, or any other first argument, means a normal launch, so the
        // caller continues its own startup.
        if (args.Length < 2 || !string.Equals(args[0], WorkerFlag, StringComparison.Ordinal))
        {
            return false;
        }

        var exitCode = 0;
        // Holds the last phase reached, so a failure response shows whether the error came while
        // reading the request or during inference.
        var stage = "start";
        // 标准输出被父进程重定向为管道；写失败（父进程已退出）不影响结果文件。
        StreamWriter? stdout = null;
        try
        {
            // Written without a BOM so the first line the parent reads begins with its tag;
            // AutoFlush sends each line at once, so progress arrives while inference is still
            // running.
            stdout = new StreamWriter(
                Console.OpenStandardOutput(),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = true };
        }
        catch
        {
        }

        void EmitLine(string line)
        {
            try
            {
                if (stdout is not null)
                {
                    stdout.WriteLine(line);
                }
                else
                {
                    // Fallback for when the raw stdout stream could not be opened.
                    Console.Out.WriteLine(line);
                }
            }
            catch
            {
            }
        }

        // Each line begins with a three-character tag that the parent strips. Progress uses four
        // decimals in invariant culture, so 0.12345 becomes "[P]0.1235", which the parent parses
        // back.
        void Log(string text) => EmitLine("[L]" + text);
        void Progress(double value) => EmitLine("[P]" + value.ToString("F4", CultureInfo.InvariantCulture));

        try
        {
            var request = JsonSerializer.Deserialize<Request>(File.ReadAllText(args[1]))
                ?? throw new InvalidDataException("worker 请求无法解析。");
            stage = "inference";
            var options = request.Options;
            // A region is passed only when all four coordinates are present; if any one is null,
            // the whole region is null.
            var nativeOptions = new NativeWhiteBackgroundOptions
            {
                ModelPath = request.ModelPath,
                Feather = options.Feather,
                Crop = options.Crop,
                AutoProduct = options.AutoProduct,
                Refine = options.Refine,
                Decontaminate = options.Decontaminate,
                LargestComponentOnly = options.LargestComponentOnly,
                CropPad = options.CropPad,
                CropMinGain = options.CropMinGain,
                Suffix = options.Suffix,
                Region = options.X0 is { } x0 && options.Y0 is { } y0 && options.X1 is { } x1 && options.Y1 is { } y1
                    ? new NativeWhiteBackgroundRegion(x0, y0, x1, y1)
                    : null,
            };
            // Blocks synchronously because this runs before any UI exists; no token is passed,
            // since the parent stops the child by killing it.
            var results = NativeWhiteBackground.RunAsync(
                    request.Files,
                    request.OutDir,
                    nativeOptions,
                    Log,
                    Progress,
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            stage = "done";
            // A success response carries the output paths and no error or stage.
            WriteResult(request.ResultPath, new Response(results.ToArray(), null, null));
        }
        catch (Exception ex)
        {
            // A nonzero exit makes the parent treat the run as failed; code 2 falls to the generic
            // branch of DescribeExit.
            exitCode = 2;
            // Reads the request again because the result path is only known from it; if the
            // request itself was unreadable, no result file is written.
            TryWriteFailure(args[1], new Response(null, ex.Message, stage));
            Log("[FAIL] 推理进程异常：" + ex.Message);
        }
        finally
        {
            try { stdout?.Flush(); } catch { }
        }

        // Ends the process here so the caller's normal startup never runs; the return below only
        // satisfies the signature.
        Environment.Exit(exitCode);
        return true;
    }

    private static void WriteResult(string path, Response response)
    {
        try
        {
            // IO and access errors are dropped; the parent then fails on the exit code or when it
            // tries to read the missing file.
            File.WriteAllText(path, JsonSerializer.Serialize(response));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryWriteFailure(string requestPath, Response response)
    {
        try
        {
            var request = JsonSerializer.Deserialize<Request>(File.ReadAllText(requestPath));
            if (request is not null)
            {
                WriteResult(request.ResultPath, response);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// Returns the output paths reported by the worker, or an empty list when the result holds
    /// none.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RunAsync(
        IReadOnlyList<string> files,
        string outDir,
        NativeWhiteBackgroundOptions options,
        Action<string>? log,
        Action<double>? progress,
        CancellationToken ct)
    {
        // 开发/诊断旁路：设该环境变量则在进程内执行，便于本地验收（与 OBNETEC_WHITEBG_BUNDLE 等验收开关同款）。
        if (string.Equals(Environment.GetEnvironmentVariable("OBNETEC_WHITEBG_INPROC"), "1", StringComparison.Ordinal))
        {
            return await NativeWhiteBackground.RunAsync(files, outDir, options, log, progress, ct).ConfigureAwait(false);
        }

        // The current executable is relaunched, so its startup path must call TryRunWorker first.
        var exePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("无法定位当前程序路径，抠图引擎无法启动。");
        // A GUID-named folder keeps concurrent jobs from sharing request or result files.
        var jobDir = Path.Combine(Path.GetTempPath(), "obnetec-whitebg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(jobDir);
        var requestPath = Path.Combine(jobDir, "request.json");
        var resultPath = Path.Combine(jobDir, "result.json");

        try
        {
            // The output folder is made absolute because the child's working directory is the app
            // base directory, not the caller's current directory.
            var request = new Request(
                files.ToArray(),
                Path.GetFullPath(outDir),
                options.ModelPath ?? "",
                new Options(
                    options.Feather,
                    options.Crop,
                    options.AutoProduct,
                    options.Refine,
                    options.Decontaminate,
                    options.LargestComponentOnly,
                    options.CropPad,
                    options.CropMinGain,
                    options.Suffix,
                    options.Region?.X0,
                    options.Region?.Y0,
                    options.Region?.X1,
                    options.Region?.Y1),
                resultPath);
            File.WriteAllText(requestPath, JsonSerializer.Serialize(request));

            var startInfo = new ProcessStartInfo(exePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            // ArgumentList quotes each entry, so a temp path containing spaces arrives as a single
            // argument.
            startInfo.ArgumentList.Add(WorkerFlag);
            startInfo.ArgumentList.Add(requestPath);

            using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            if (!process.Start())
            {
                throw new InvalidOperationException("抠图引擎进程启动失败（系统拒绝创建进程）。");
            }

            var stderr = new StringBuilder();
            // This handler runs on another thread, hence the lock; stderr is kept only to enrich
            // the failure message.
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is { Length: > 0 })
                {
                    lock (stderr)
                    {
                        stderr.AppendLine(e.Data);
                    }
                }
            };
            process.BeginErrorReadLine();

            // Drains stdout until the child closes it. Lines with an unknown tag or unparsable
            // progress are ignored, and callback exceptions are swallowed so reading never stops;
            // for example "[P]1.0300" reports 1.
            var pump = Task.Run(async () =>
            {
                while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    if (line.StartsWith("[L]", StringComparison.Ordinal))
                    {
                        try { log?.Invoke(line[3..]); } catch { }
                    }
                    else if (line.StartsWith("[P]", StringComparison.Ordinal)
                        && double.TryParse(line.AsSpan(3), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        try { progress?.Invoke(Math.Clamp(value, 0, 1)); } catch { }
                    }
                }
            });

            try
            {
                // On cancellation the whole process tree is killed and the exception rethrown; the
                // pump is not awaited on that path.
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                }

                throw;
            }

            // Ensures every log and progress line has been delivered before the outcome is
            // decided.
            await pump.ConfigureAwait(false);

            // A nonzero exit code takes precedence, so the result file is not read in that case.
            if (process.ExitCode != 0)
            {
                string detail;
                lock (stderr)
                {
                    detail = stderr.ToString().Trim();
                }

                throw new InvalidOperationException(
                    "抠图引擎（独立进程）" + DescribeExit(process.ExitCode)
                    + "，已跳过本次抠图，软件可继续使用；"
                    + (detail.Length > 0 ? "底层信息：" + Tail(detail) : "该文件或本机环境不支持本地抠图，可改用云端出图。"));
            }

            // Read only after a zero exit; a missing or malformed file throws here.
            var response = JsonSerializer.Deserialize<Response>(File.ReadAllText(resultPath));
            if (response?.Error is { Length: > 0 } engineError)
            {
                throw new InvalidOperationException("抠图引擎报告失败：" + engineError);
            }

            return response?.Files ?? Array.Empty<string>();
        }
        finally
        {
            // Runs after success, failure and cancellation; errors are ignored, for example while
            // a killed child still holds a file.
            try { Directory.Delete(jobDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Maps a few exit codes to fixed messages; any other code appears as its decimal value, such
    /// as 2 from a worker failure.
    /// </summary>
    private static string DescribeExit(int code) => code switch
    {
        unchecked((int)0xC0000005) => "发生原生访问异常退出（常见于显卡驱动、CPU 指令集或安全软件拦截推理库）",
        unchecked((int)0xC00000FD) => "发生栈溢出退出",
        unchecked((int)0xC0000017) or unchecked((int)0xC0000001) => "内存不足，模型装不进内存",
        unchecked((int)0xC000013A) => "被手动结束",
        _ => $"异常退出（代码 {code}）",
    };

    /// <summary>
    /// Flattens line breaks and keeps only the last 200 characters; a 350-character text keeps
    /// characters 150 through 349.
    /// </summary>
    private static string Tail(string text)
    {
        var single = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return single.Length <= 200 ? single : single[^200..];
    }

    /// <summary>
    /// The serialized request shared by both processes; ResultPath tells the child where to write
    /// its Response.
    /// </summary>
    private sealed record Request(
        string[] Files,
        string OutDir,
        string ModelPath,
        Options Options,
        string ResultPath);

    /// <summary>
    /// The four coordinates are null when no region was given.
    /// </summary>
    private sealed record Options(
        double Feather,
        bool Crop,
        bool AutoProduct,
        bool Refine,
        bool Decontaminate,
        bool LargestComponentOnly,
        int CropPad,
        double CropMinGain,
        string Suffix,
        double? X0,
        double? Y0,
        double? X1,
        double? Y1);

    /// <summary>
    /// Files is set on success; Error and Stage are set on failure.
    /// </summary>
    private sealed record Response(
        string[]? Files,
        string? Error,
        string? Stage);
}
