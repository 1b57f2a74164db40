using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The analysis page's job: a paid analysis, saved in the native history, then searched, loaded and deleted.</summary>
public class ProductAnalysisTests
{
    [Fact]
    public async Task AnAnalysisIsSavedAndFoundByItsKeyword()
    {
        var (_, token) = await SignInTests.SignUpAsync();
        using var api = new BusinessApi(() => token);
        var report = await new NativeProductAnalysis().AnalyzeAsync("羽绒服清洁剂", "家清/清洁", "抖音", "深度", api);
        Assert.Contains("产品名：羽绒服清洁剂", report);

        var store = new NativeResearchStore(Path.Combine(StandInHost.DataRoot, "analysis-" + Guid.NewGuid().ToString("N") + ".json"));
        store.SaveAnalysis("羽绒服清洁剂", "家清/清洁", "抖音", report);
        store.SaveAnalysis("厨房重油污清洁剂", "家清/清洁", "淘宝/天猫", "另一份报告");
        var found = Assert.Single(store.Search("羽绒", recent: true));
        Assert.Equal(report, store.GetReport(found));
        Assert.Equal(report, store.GetLatestReport("羽绒服清洁剂"));

        store.Delete(found, true);
        Assert.Empty(store.Search("羽绒", recent: false));
        Assert.Single(store.Search("", recent: false));
    }
}
