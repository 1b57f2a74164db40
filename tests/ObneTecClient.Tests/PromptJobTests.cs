using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>Prompt generation through NativeTaskExecutor against the AI stand-in, with the templates and options of its client_config.</summary>
public class PromptJobTests
{
    [Fact]
    public async Task GenerationTakesTheLatestSameNamedResearch()
    {
        // The analysis page saves its reports in the native history, where the executor looks them up by product name.
        var store = new NativeResearchStore();
        store.SaveAnalysis("厨房重油污清洁剂", "家清/清洁", "抖音", "旧报告：卖点未定");
        store.SaveAnalysis("厨房重油污清洁剂", "家清/清洁", "抖音", "新报告：喷完静置三十秒再擦");

        await SignInTests.SignInAsync();
        var fields = new Dictionary<string, string>
        {
            ["产品名"] = "厨房重油污清洁剂", ["平台"] = "抖音", ["时长"] = "20秒", ["豆包分段"] = "开", ["条数"] = "1",
            ["爆款公式"] = "痛点-演示-对比", ["方言"] = "四川话", ["液体倒出方式"] = "按压喷出", ["角色方向"] = "宝妈", ["知识库"] = "关",
            ["保存位置"] = Path.Combine(StandInHost.DataRoot, "prompt-gen"),
        };
        var logs = new List<string>();
        var result = await new NativeTaskExecutor().ExecuteAsync("prompt_gen", fields, logs.Add, null, default);

        Assert.False(result.Failed, result.Text);
        Assert.Contains("新报告：喷完静置三十秒再擦", result.Text);
        Assert.DoesNotContain("旧报告", result.Text);
        Assert.Contains("第一段讲痛点", result.Text);
        Assert.Contains("按压喷头喷出细雾", result.Text);
        Assert.Contains("已读取同名最新研究报告。", logs);
    }

    [Fact]
    public void ADryCleaningRoleTakesTheDryCleaningStoryCore()
    {
        var role = NativePromptRules.ResolveRole("干洗店");
        Assert.Contains("故事核：干洗店", NativePromptRules.PickStorySeed("羊绒洗护液", role));
    }
}
