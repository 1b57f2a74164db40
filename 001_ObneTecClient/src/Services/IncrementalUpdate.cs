using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>
/// Manifest-based update: the manifest lists every file of a release with its SHA-256 and size;
/// only the files that differ from the installed ones are downloaded, checked, then swapped in.
/// </summary>
public static class IncrementalUpdate
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The installed files live beside the executable.</summary>
    public static string AppDirectory => AppContext.BaseDirectory;

    public static async Task<UpdateManifest?> CheckAsync(CancellationToken ct = default, bool beta = false)
    {
        var url = new Uri(OnlineApi.UpdateBaseUrl + (beta ? "/beta/manifest.json" : "/manifest.json"));
        var manifest = await Http.GetFromJsonAsync<UpdateManifest>(url, Json, ct).ConfigureAwait(false);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version)) return null;
        // Relative file URLs are taken from where the manifest came from.
        var files = (manifest.Files ?? new List<UpdateFile>())
            .Where(f => !string.IsNullOrWhiteSpace(f.Path))
            .Select(f => f with { Url = new Uri(url, string.IsNullOrWhiteSpace(f.Url) ? f.Path : f.Url).AbsoluteUri })
            .ToList();
        return manifest with { Notes = manifest.Notes ?? "", Files = files };
    }

    /// <summary>The manifest paths whose installed file is missing or differs in size or SHA-256.</summary>
    public static async Task<List<string>> DiffAsync(UpdateManifest manifest)
    {
        var changed = new List<string>();
        foreach (var file in manifest.Files)
        {
            var local = LocalPath(AppDirectory, file.Path);
            if (!File.Exists(local) || new FileInfo(local).Length != file.Size
                || !string.Equals(await HashAsync(local, CancellationToken.None).ConfigureAwait(false), file.Sha256, StringComparison.OrdinalIgnoreCase))
                changed.Add(file.Path);
        }
        return changed;
    }

    /// <summary>
    /// Downloads the changed files into a staging folder, checks each one's size and SHA-256, and
    /// writes the plan that Launch applies. Returns the plan's path, or null when nothing differs.
    /// </summary>
    public static async Task<string> PrepareAsync(UpdateManifest manifest, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var changed = await DiffAsync(manifest).ConfigureAwait(false);
        if (changed.Count == 0) return null!;
        var staging = Path.Combine(Path.GetTempPath(), "obnetec-update-" + manifest.Version);
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        var files = manifest.Files.Where(f => changed.Contains(f.Path)).ToList();
        long total = Math.Max(1, files.Sum(f => f.Size)), done = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(new UpdateProgress(done * 100.0 / total, "正在下载 " + file.Path));
            var target = LocalPath(staging, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var response = await Http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var output = File.Create(target);
                await response.Content.CopyToAsync(output, ct).ConfigureAwait(false);
            }
            if (new FileInfo(target).Length != file.Size)
                throw new InvalidDataException($"{file.Path} 大小不符，已放弃本次更新。");
            if (!string.Equals(await HashAsync(target, ct).ConfigureAwait(false), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{file.Path} 校验失败，已放弃本次更新。");
            done += file.Size;
        }
        progress.Report(new UpdateProgress(100, "下载完成，正在准备安装"));
        var plan = Path.Combine(staging, "update_plan.json");
        await File.WriteAllTextAsync(plan, JsonSerializer.Serialize(new UpdatePlan(manifest.Version, staging, AppDirectory,
            files.Select(f => f.Path).ToList(), Environment.ProcessPath ?? "", Environment.ProcessId)), ct).ConfigureAwait(false);
        return plan;
    }

    /// <summary>
    /// Starts a helper script that waits for this process to exit, copies the staged files over the
    /// installed ones and starts the client again. A release that ships a full installer
    /// ("*setup.exe") is handed to the installer launcher instead. The caller then shuts the client down.
    /// </summary>
    public static void Launch(string planPath)
    {
        var plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(planPath))
                   ?? throw new InvalidDataException("更新计划无效。");
        if (plan.Files.FirstOrDefault(f => f.EndsWith("setup.exe", StringComparison.OrdinalIgnoreCase)) is { } installer)
        {
            var launcher = Path.Combine(plan.AppDirectory, "InstallerLauncher.exe");
            AppLog.Write("update", $"apply v{plan.Version}: full installer {installer} via {launcher}");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launcher, $"--payload=\"{LocalPath(plan.Staging, installer)}\"")
            {
                UseShellExecute = false,
            });
            return;
        }
        var script = Path.Combine(plan.Staging, "apply_update.cmd");
        var lines = new List<string> { "@echo off", "chcp 65001 >nul", $":wait", $"tasklist /FI \"PID eq {plan.ProcessId}\" | find \"{plan.ProcessId}\" >nul && (timeout /t 1 >nul & goto wait)" };
        foreach (var path in plan.Files)
        {
            var to = LocalPath(plan.AppDirectory, path);
            lines.Add($"if not exist \"{Path.GetDirectoryName(to)}\" mkdir \"{Path.GetDirectoryName(to)}\"");
            lines.Add($"copy /y \"{LocalPath(plan.Staging, path)}\" \"{to}\" >nul");
        }
        if (plan.Executable.Length > 0) lines.Add($"start \"\" \"{plan.Executable}\"");
        File.WriteAllLines(script, lines, new System.Text.UTF8Encoding(false));
        AppLog.Write("update", $"apply v{plan.Version}: {plan.Files.Count} files");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    /// <summary>The package behind a version: "skip this version" holds only while the package stays the same.</summary>
    public static string Fingerprint(UpdateManifest manifest) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("|", manifest.Files.Select(f => f.Path + ":" + f.Sha256.ToLowerInvariant())))))[..16];

    private sealed record UpdatePlan(string Version, string Staging, string AppDirectory, List<string> Files, string Executable, int ProcessId);

    // Manifest paths use '/' and are relative to the install folder.
    private static string LocalPath(string root, string path) =>
        Path.GetFullPath(Path.Combine(root, path.Replace('\\', '/').TrimStart('/')));

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
    }
}
