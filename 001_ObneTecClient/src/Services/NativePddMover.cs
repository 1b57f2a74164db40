using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services;

/// <summary>One run of a runtime script: its exit code, whether it was stopped, and every line it printed.</summary>
public sealed record NativePddRun(int ExitCode, bool Cancelled, IReadOnlyList<string> Lines);

/// <summary>What the task executor's 拼上拼搬家 run hands back.</summary>
public sealed record NativePddMoveResult(string Text, IReadOnlyList<string> Files, IReadOnlyList<string> DeferredFiles);

/// <summary>
/// The shop mover's runner: it fetches the 拼上拼搬家运行体 (Python scripts) from the update server
/// into %LOCALAPPDATA%\AI工具箱\pdd_move\tool, keeps it current, and runs its scripts, passing on
/// the source profile, publish mode and freight template.
/// </summary>
public sealed class NativePddMover
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly Regex Ansi = new(@"\x1B\[[0-9;]*[A-Za-z]");
    private static readonly Regex LevelTag = new(@"^\s*\[?(DEBUG|INFO|WARN|WARNING|ERROR)\]?:?\s+");

    // Settings of the next script run; the API sets them just before it starts one.
    public static string SourceProfile { get; set; } = NativePddMoverApi.LegacySourceProfile;
    public static string PublishMode { get; set; } = "on";
    public static string Freight { get; set; } = "";
    /// <summary>A runtime folder to use as it is, with no download (admin use).</summary>
    public static string? ToolDirectoryOverride { get; set; }

    // What the last readiness check and script run left behind, for the page's messages.
    public static string LastRunnerStatus { get; private set; } = "";
    public static string LastRunnerPendingVersion { get; private set; } = "";
    public static string LastRunError { get; private set; } = "";
    public static string LastRunLogPath { get; private set; } = "";
    public static bool BrowserMissingDetected { get; private set; }

    private static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "pdd_move", "tool");

    private static string CurrentRoot => string.IsNullOrWhiteSpace(ToolDirectoryOverride) ? DefaultRoot : ToolDirectoryOverride;

    /// <summary>The override folder, or null for the default one.</summary>
    public string? ToolRoot => string.IsNullOrWhiteSpace(ToolDirectoryOverride) ? null : ToolDirectoryOverride;

    /// <summary>The runtime writes the login QR code here.</summary>
    public static string QrPath => Path.Combine(CurrentRoot, "data", "qr.png");

    /// <summary>A runtime line as the log shows it: colour codes and the level tag taken off.</summary>
    public static string UiLine(string line) => LevelTag.Replace(Ansi.Replace(line ?? "", ""), "").TrimEnd();

    public static BitmapSource? TryLoadQrImage(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(File.ReadAllBytes(path));
            image.EndInit();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private sealed record RunnerManifest(string Version, string Url, string Sha256, long Size);

    /// <summary>
    /// Makes sure the runtime is there and current: a newer one is downloaded, checked and unpacked
    /// over the program files (data/ and logs/ stay). When files are in use it waits beside the
    /// runtime and is swapped in next time. A failed check keeps a runtime that is already there.
    /// </summary>
    public async Task<bool> EnsureToolAsync(Action<string>? log, CancellationToken ct)
    {
        if (ToolRoot is { } fixedRoot)
        {
            var complete = File.Exists(Path.Combine(fixedRoot, "migrate_full.py"));
            LastRunnerStatus = complete ? "up-to-date" : "failed:运行体目录不完整";
            return complete;
        }
        var root = DefaultRoot;
        var pending = root + ".pending";
        if (Directory.Exists(pending) && TryCopyOver(pending, root)) Directory.Delete(pending, true);
        var versionFile = Path.Combine(root, "runner_version.txt");
        var local = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "";
        var present = File.Exists(Path.Combine(root, "migrate_full.py"));
        try
        {
            var manifest = await Http.GetFromJsonAsync<RunnerManifest>(OnlineApi.UpdateBaseUrl + "/pdd_move/runner.json",
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("运行体清单为空");
            if (present && manifest.Version == local && !BrowserMissingDetected)
            {
                LastRunnerStatus = "up-to-date";
                return true;
            }
            log?.Invoke($"正在下载搬家运行体 {manifest.Version}…");
            var bytes = await Http.GetByteArrayAsync(new Uri(new Uri(OnlineApi.UpdateBaseUrl + "/pdd_move/"), manifest.Url), ct).ConfigureAwait(false);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("运行体校验失败");
            var staged = root + ".new";
            if (Directory.Exists(staged)) Directory.Delete(staged, true);
            ZipFile.ExtractToDirectory(new MemoryStream(bytes), staged);
            File.WriteAllText(Path.Combine(staged, "runner_version.txt"), manifest.Version);
            BrowserMissingDetected = false;
            if (TryCopyOver(staged, root))
            {
                Directory.Delete(staged, true);
                LastRunnerStatus = "updated";
                return true;
            }
            // A running script holds the files: the new runtime waits and the current one runs on.
            if (Directory.Exists(pending)) Directory.Delete(pending, true);
            Directory.Move(staged, pending);
            LastRunnerPendingVersion = manifest.Version;
            LastRunnerStatus = "busy";
            return present;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            AppLog.Exception("pdd-runner", ex);
            LastRunnerStatus = "failed:" + (ex is HttpRequestException or TaskCanceledException ? "连不上更新服务器" : ex.Message);
            return present;
        }
    }

    // Copies every file over the target; false (and the target as it was for the files not yet
    // reached) when one of them is in use.
    private static bool TryCopyOver(string from, string to)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one runtime script in the runtime folder and collects its output; every line also goes to
    /// <paramref name="log"/> and to a run log file. Cancelling stops the script and its browser.
    /// </summary>
    public async Task<NativePddRun> RunScriptAsync(string script, string[] args, Action<string>? log, CancellationToken ct)
    {
        var root = CurrentRoot;
        var bundled = Path.Combine(root, "python", "python.exe");
        var info = new ProcessStartInfo(File.Exists(bundled) ? bundled : OperatingSystem.IsWindows() ? "python" : "python3")
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add(Path.Combine(root, script));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["PDD_SOURCE_PROFILE"] = SourceProfile;
        info.Environment["PDD_PUBLISH_MODE"] = PublishMode;
        info.Environment["PDD_FREIGHT"] = Freight;
        info.Environment["PYTHONIOENCODING"] = "utf-8";
        info.Environment["PYTHONUNBUFFERED"] = "1";

        var lines = new List<string>();
        var logDir = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
        LastRunLogPath = Path.Combine(logDir, $"{Path.GetFileNameWithoutExtension(script)}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        LastRunError = "";
        await using var runLog = new StreamWriter(LastRunLogPath, false, new UTF8Encoding(false)) { AutoFlush = true };
        void Take(string? line)
        {
            if (line is null) return;
            lock (lines)
            {
                lines.Add(line);
                runLog.WriteLine(line);
                if (line.Contains("Executable doesn't exist", StringComparison.OrdinalIgnoreCase) || line.Contains("浏览器组件缺失"))
                    BrowserMissingDetected = true;
                if (LevelTag.Match(line) is { Success: true } tag && tag.Groups[1].Value == "ERROR")
                    LastRunError = UiLine(line);
            }
            log?.Invoke(line);
        }

        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => Take(e.Data);
        process.ErrorDataReceived += (_, e) => Take(e.Data);
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            LastRunError = "找不到 Python 运行环境：" + ex.Message;
            Take("[ERROR] " + LastRunError);
            return new NativePddRun(-1, false, lines.ToList());
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var cancelled = false;
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            try { process.Kill(true); } catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        // The exit is seen before the last output lines are read; this waits for the streams to end.
        process.WaitForExit();
        lock (lines)
        {
            // A Python crash ends with its exception line, which is the error to show.
            if (LastRunError.Length == 0 && process.ExitCode != 0 && lines.Any(l => l.StartsWith("Traceback", StringComparison.Ordinal)))
                LastRunError = lines[^1];
            return new NativePddRun(cancelled ? -1 : process.ExitCode, cancelled, lines.ToList());
        }
    }

    /// <summary>
    /// The task page's 拼上拼搬家 run: moves the goods already collected (and paid) in this runtime to
    /// the target shop. Collecting, which is charged per item, is done on the shop mover page.
    /// </summary>
    public async Task<NativePddMoveResult> ExecuteAsync(IReadOnlyDictionary<string, string> fields, string outDir, Action<string>? log, Action<double>? progress, CancellationToken ct)
    {
        var api = new NativePddMoverApi();
        progress?.Invoke(0.05);
        var pending = api.LoadPendingMigrate();
        if (pending.Count == 0)
            return new NativePddMoveResult("没有已采集待搬家的商品；请先在「拼上拼搬家」页采集商品。", Array.Empty<string>(), Array.Empty<string>());
        var (run, saved) = await api.MigrateAsync(pending.ToList(), log, ct).ConfigureAwait(false);
        foreach (var gid in saved) api.MarkMigrated(gid);
        progress?.Invoke(1);
        var logFile = Path.Combine(api.ToolRoot, "data", "migrate_log.json");
        return new NativePddMoveResult($"{run.Summary}：成功 {saved.Count}/{pending.Count}",
            File.Exists(logFile) ? new[] { logFile } : Array.Empty<string>(), Array.Empty<string>());
    }
}
