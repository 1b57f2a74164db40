using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

public class LabelDesignTests
{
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
