using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

public class DetailReplaceTests
{
    [Fact]
    public async Task CopyAllCopiesEveryPageWithoutTheServiceAndAnUnknownModeFailsEveryPage()
    {
        var root = Path.Combine(StandInHost.DataRoot, "detail-copy");
        var pages = Directory.CreateDirectory(Path.Combine(root, "pages")).FullName;
        File.WriteAllBytes(Path.Combine(pages, "01.png"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(pages, "02.jpg"), new byte[] { 4, 5 });
        File.WriteAllText(Path.Combine(pages, "notes.txt"), "not a page");
        var output = Path.Combine(root, "out");
        var fields = new Dictionary<string, string> { ["处理模式"] = "仅复制全部", ["详情页目录"] = pages, ["保存位置"] = output };

        var result = await new NativeTaskExecutor().ExecuteAsync("detail_replace", fields, null, null, default);

        Assert.False(result.Failed, result.Text);
        Assert.Equal(new[] { "01.png", "02.jpg" }, result.Files.Select(Path.GetFileName));
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(output, "02.jpg")));

        fields["处理模式"] = "智能配色";
        var refused = await new NativeTaskExecutor().ExecuteAsync("detail_replace", fields, null, null, default);
        Assert.Equal(2, refused.FailureItemCount);
        Assert.Contains("智能配色已取消", refused.FailureSummary);
        Assert.Empty(refused.Files);
    }

    [Fact]
    public async Task RandomDeliveryWithoutATemplateAddsTheBundledTemplatePage()
    {
        // A page that can't be read skips the random-layout probe, so the template page is added.
        var missing = Path.Combine(StandInHost.DataRoot, "detail-random", "01.png");
        var fields = new Dictionary<string, string> { ["场景图路径"] = missing, ["保存位置"] = Path.Combine(StandInHost.DataRoot, "detail-random", "out"), ["随机发货"] = "开" };
        var log = new List<string>();

        await new NativeTaskExecutor().ExecuteAsync("detail_replace", fields, log.Add, null, default);

        Assert.Contains(log, l => l.Contains("使用随包内置的默认模板"));
        Assert.Contains(log, l => l.Contains("追加 1 张内置模板图"));
    }

    // A page 100 px wide and 4 rows high whose background alternates between two greys row by row,
    // with a dark package between the given columns.
    private static byte[] Rows(int left, int right, byte even = 255, byte odd = 205)
    {
        var pixels = new byte[100 * 4 * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            int x = i / 4 % 100, y = i / 400;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = x >= left && x < right ? (byte)40 : y % 2 == 0 ? even : odd;
            pixels[i + 3] = 255;
        }
        return pixels;
    }

    [Fact]
    public void SeamsJoinOnlyContinuousAlignedPackages()
    {
        var upper = Rows(30, 70);
        var join = DetailSeam.TryJoin(upper, 100, 4, Rows(31, 71), 4);
        Assert.NotNull(join);
        Assert.Contains("本图底部边缘", DetailSeam.PromptHint(true, join!));
        Assert.Contains("横向 30% 至 70% 之间，该处包装宽度约为画面宽度的 40%", DetailSeam.PromptHint(true, join!));

        Assert.Null(DetailSeam.TryJoin(upper, 100, 4, Rows(35, 75), 4));            // edges 5% apart
        Assert.Null(DetailSeam.TryJoin(Rows(30, 38), 100, 4, Rows(30, 38), 4));     // package under 12% wide
        Assert.Null(DetailSeam.TryJoin(upper, 100, 4, Rows(30, 70, 120, 120), 4));  // a break across the cut
    }
}
