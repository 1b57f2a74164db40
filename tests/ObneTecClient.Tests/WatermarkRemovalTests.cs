using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

public class WatermarkRemovalTests
{
    [Fact]
    public async Task DetectionModeRoutesBetweenTheLocalAndTheCloudRoute()
    {
        var outDir = Path.Combine(StandInHost.DataRoot, "wmrm");
        var fields = new Dictionary<string, string> { ["图片路径"] = Path.Combine(outDir, "none.png"), ["检测模式"] = "手动框选" };
        var wm = new NativeWatermarkRemoval();
        using var api = new BusinessApi(() => "");
        // The local manual route needs a box before it touches any file.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => wm.RemoveAsync(fields, outDir, api, 120, null, null, default));
        Assert.Equal("框选区域", error.ParamName);

        fields["检测模式"] = "AI模型修复";
        var progress = new List<double>();
        var result = await wm.RemoveAsync(fields, outDir, api, 120, null, progress.Add, default);
        // The cloud route takes the image and fails on it alone, before anything is uploaded.
        Assert.Equal("完成：AI模型修复成功保存 0/1 张；另有 1 张未出图。", result.Text);
        Assert.Empty(result.Files);
        Assert.True(result.HasFailures);
        Assert.StartsWith(fields["图片路径"], Assert.Single(result.Failures));
        Assert.Equal(Path.GetFullPath(outDir), result.OutputDirectory);
        Assert.Equal([0, 100], progress);
    }
}
