using System.Diagnostics;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>Prompt reverse through NativeTaskExecutor on a small video made by ffmpeg here, with ffmpeg found where the client looks for it.</summary>
public class PromptReverseTests
{
    [Fact]
    public async Task AVideoIsReversedIntoOneLinePerTenSeconds()
    {
        // The client looks for ffmpeg_bin/ffmpeg.exe beside the program: Debian's ffmpeg is linked there.
        var ffmpeg = new[] { "/usr/bin/ffmpeg", "/usr/local/bin/ffmpeg" }.First(File.Exists);
        var bundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg_bin", "ffmpeg.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(bundled)!);
        if (!File.Exists(bundled)) File.CreateSymbolicLink(bundled, ffmpeg);

        var dir = Directory.CreateDirectory(Path.Combine(StandInHost.DataRoot, "reverse-" + Guid.NewGuid().ToString("N"))).FullName;
        var video = Path.Combine(dir, "原片.mp4");
        using (var make = Process.Start(ffmpeg, ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=12:size=160x120:rate=5", "-pix_fmt", "yuv420p", "-y", video]))
            await make.WaitForExitAsync();

        // The product name reuses the newest same-named analysis, as prompt generation does.
        new NativeResearchStore().SaveAnalysis("油烟机清洗剂", "家清/清洁", "抖音", "调研：泡沫挂壁十分钟");
        await SignInTests.SignInAsync();
        var fields = new Dictionary<string, string> { ["视频路径"] = video, ["产品名称"] = "油烟机清洗剂", ["液体倒出方式"] = "按压喷出", ["保存位置"] = dir };
        var delivered = new List<string>();
        var result = await new NativeTaskExecutor().ExecuteAsync("prompt_reverse", fields, null, null, default, onFile: delivered.Add);

        Assert.False(result.Failed, result.Text);
        Assert.Equal(result.Files, delivered);
        var text = File.ReadAllText(Assert.Single(result.Files));
        Assert.Contains("2 张图片", text);
        Assert.Contains("第2段（10-12秒）", text);
        Assert.Contains("按压喷出（按压喷头喷出细雾", text);
        Assert.Contains("调研：泡沫挂壁十分钟", text);
    }
}
