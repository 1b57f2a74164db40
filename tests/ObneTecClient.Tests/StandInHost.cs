using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// The API classes share one signed-in user (App.CurrentUser), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObneTecClient.Tests;

/// <summary>
/// Starts stubs/StandIn on a free loopback port when the test assembly loads, and points the client's settings at it
/// before any API class reads them. Its console lines (captcha and SMS codes) are kept for the tests.
/// </summary>
public static class StandInHost
{
    public static string BaseUrl { get; private set; } = "";
    public static string DataRoot { get; private set; } = "";
    private static readonly List<string> Lines = new();
    private static Process? _process;

    [ModuleInitializer]
    internal static void Start()
    {
        DataRoot = Path.Combine(Path.GetTempPath(), "obnetec-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(DataRoot);
        // The client keeps its files under the user's folders: these point them into the test's own folder.
        // (GetFolderPath answers "" for a folder that doesn't exist, so they are made first.)
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(DataRoot, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(DataRoot, "data")).FullName);
        Environment.SetEnvironmentVariable("OBNETEC_LOG_DIR", Path.Combine(DataRoot, "logs"));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("OBNETEC_ONLINE_BASE", BaseUrl + "/account");
        Environment.SetEnvironmentVariable("OBNETEC_BUSINESS_BASE", BaseUrl + "/ai/");
        Environment.SetEnvironmentVariable("OBNETEC_SHARE_PROXY", BaseUrl + "/share/doubao_wm");
        Environment.SetEnvironmentVariable("OBNETEC_UPDATE_BASE", BaseUrl + "/update");
        Environment.SetEnvironmentVariable("OBNETEC_FEEDS_BASE", BaseUrl + "/feeds");

        // tests/ObneTecClient.Tests/bin/<Configuration>/<tfm>/ → stubs/StandIn/bin/<Configuration>/net10.0/StandIn.dll
        var here = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var configuration = Path.GetFileName(Path.GetDirectoryName(here)!);
        var root = here;
        while (!File.Exists(Path.Combine(root, "Program.slnx"))) root = Path.GetDirectoryName(root)!;
        var dll = Path.Combine(root, "stubs", "StandIn", "bin", configuration, "net10.0", "StandIn.dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { dll, "--urls", BaseUrl }) info.ArgumentList.Add(arg);
        info.Environment["STANDIN_DATA"] = Path.Combine(DataRoot, "standin");
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (Lines) Lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (Lines) Lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _process.Kill(true); } catch { } };

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var i = 0; i < 150; i++)
        {
            try { if (http.GetStringAsync(BaseUrl + "/health").Result == "ok") return; }
            catch { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("StandIn did not start: " + string.Join("\n", Lines));
    }

    /// <summary>The last console line of the stand-in that contains every one of the given parts, waiting for it a while.</summary>
    public static string WaitForLine(params string[] parts)
    {
        for (var i = 0; i < 100; i++)
        {
            lock (Lines)
            {
                var line = Lines.LastOrDefault(l => parts.All(l.Contains));
                if (line is not null) return line;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("no stand-in line with: " + string.Join(", ", parts));
    }
}
