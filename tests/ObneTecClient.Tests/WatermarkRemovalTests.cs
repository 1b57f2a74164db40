using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

public class WatermarkRemovalTests
{
    [Fact]
    public async Task ManualModeTakesTheLocalRouteWhichNeedsABox()
    {
        // The AI mode's cloud route and its result: TaskRunTests.AFailedItemIsWaitingForRedoUntilARedoSucceeds.
        var outDir = Path.Combine(StandInHost.DataRoot, "wmrm");
        var fields = new Dictionary<string, string> { ["图片路径"] = Path.Combine(outDir, "none.png"), ["检测模式"] = "手动框选", ["保存位置"] = outDir };
        // The local manual route needs a box before it touches any file.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => new NativeTaskExecutor().ExecuteAsync("wmrm", fields, null, null, default));
        Assert.Equal("框选区域", error.ParamName);
    }
}
