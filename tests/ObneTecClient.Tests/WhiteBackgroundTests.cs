using System.Diagnostics;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

public class WhiteBackgroundTests
{
    [Fact]
    public async Task WrongSizeModelIsNotReadyAndTheStoreDownloadsTheCheckedOne()
    {
        // Without its folder on disk, .NET gives no local application data folder on Linux.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!);
        var model = Path.Combine(WhiteBackgroundModelStore.ModelDirectory, "RMBG-2.0.onnx");
        Directory.CreateDirectory(WhiteBackgroundModelStore.ModelDirectory);
        await File.WriteAllBytesAsync(model, new byte[1024]);
        try
        {
            Assert.Null(WhiteBackgroundModelStore.ResolveLocal(null));
            double last = 0;
            var path = await WhiteBackgroundModelStore.EnsureAsync(null, p => last = p, default);
            Assert.Equal(model, path);
            Assert.Equal(366_913_548L, new FileInfo(model).Length);
            Assert.Equal(100, last);
            Assert.False(File.Exists(model + ".part"));
            Assert.Equal(model, WhiteBackgroundModelStore.ResolveLocal(null));
        }
        finally
        {
            File.Delete(model);
        }
    }

    [Fact]
    public void WorkerRelaysItsLogLinesAndFailsTheParentOnItsExitCode()
    {
        // The test assembly runs the client's parent side with itself as the worker exe (WorkerProgram). This host has
        // no WPF, so the worker fails at inference: its [L] line reaches the parent's log and exit code 2 its error.
        var image = Path.Combine(StandInHost.DataRoot, "worker.png");
        File.WriteAllBytes(image, [1]);
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ObneTecClient.Tests.exe" : "ObneTecClient.Tests"))
        { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(StandInHost.DataRoot, "worker-out"), image }) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Contains("log [FAIL] 推理进程异常：", output);
        Assert.Contains("error 抠图引擎（独立进程）异常退出（代码 2）", output);
    }
}
