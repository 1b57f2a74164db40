using System.Text;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>
/// Label design through NativeTaskExecutor against the /ai stand-in. Its images are saved through WPF, which does not
/// run here, so a run is followed up to the generated image that is kept as evidence.
/// </summary>
public class LabelDesignTests
{
    // A 1×1 PNG, the selected candidate.
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>The page's 确认选稿并贴瓶 step for a transparent label, with the selected candidate.</summary>
    private static async Task<(NativeTaskResult Result, string[] Generated)> FinalizeTransparentAsync(Dictionary<string, string> fields)
    {
        await SignInTests.SignInAsync();
        var root = Directory.CreateDirectory(Path.Combine(StandInHost.DataRoot, "label-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        fields["已选标签路径"] = Path.Combine(root, "设计稿_1_承袭原调.png");
        File.WriteAllBytes(fields["已选标签路径"], Png);
        fields["处理模式"] = "AI生成标签";
        fields["动作"] = "透明标签";
        fields["保存位置"] = root;
        var result = await new NativeTaskExecutor().ExecuteAsync("label_design", fields, null, null, default);
        var generated = Path.Combine(root, "原始出图");
        return (result, Directory.Exists(generated) ? Directory.GetFiles(generated) : []);
    }

    [Fact]
    public async Task TheSelectedCandidateGoesOutWithTheCapacity()
    {
        var (result, generated) = await FinalizeTransparentAsync(new() { ["产品名称"] = "羽绒服洗涤剂", ["规格多行"] = "500ml" });

        Assert.StartsWith("Transparent：", result.Text);
        // WPF can't save the label here, so the generated image is kept for review.
        Assert.Equal(generated, result.ReviewFiles);
        var bytes = File.ReadAllBytes(Assert.Single(generated));
        // The stand-in derives its image from the first reference and writes the prompt into it.
        Assert.Equal(Png[..33], bytes[..33]);
        Assert.Contains("容量「500ml」", Encoding.UTF8.GetString(bytes));
    }

    [Fact]
    public async Task RunningOutOfPointsStopsTheRestOfTheBatchUnsent()
    {
        // 100 points pay for one image; five capacities make five images.
        var (result, generated) = await FinalizeTransparentAsync(new()
        {
            ["产品名称"] = "羽绒服洗涤剂", ["规格模式"] = "不同容量多规格", ["规格数量"] = "5", ["规格多行"] = "100ml,200ml,300ml,500ml,1000ml",
        });

        Assert.Single(generated);
        Assert.True(result.Failed);
        Assert.Equal(4, result.Text.Split("[insufficient_points]").Length - 1);
        // Items already in flight may be refused by the service; the rest are not sent.
        Assert.True(result.Text.Split("积分余额不足，本批已自动停止；本项未提交、未扣费。").Length - 1 >= 2, result.Text);
    }

    [Fact]
    public void SellingPointsKeepOnlyPrintableOnesOfTheProductsCategory()
    {
        var printable = NativeLabelDesign.FilterSellingPoints(
            ["柔顺留香", "持久留香。", "彻底去污", "500ml大容量", "一瓶多用", "柔顺留香", "温和不伤手护色亮丽", "厨房重油克星"], null);
        Assert.Equal(["柔顺留香", "持久留香", "温和不伤手护", "厨房重油克星"], printable);

        Assert.Equal(["柔顺留香", "持久留香", "温和不伤手护"], NativeLabelDesign.FilterCrossCategorySelling(printable, "羽绒服洗涤剂", null));
        Assert.Equal(["温和不伤手护", "厨房重油克星"], NativeLabelDesign.FilterCrossCategorySelling(printable, "厨房重油清洁剂", null));
        Assert.Equal(printable, NativeLabelDesign.FilterCrossCategorySelling(printable, "多功能喷雾", null));
    }
}
