using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>Prompt generation and optimisation against the AI stand-in, with the templates and options of its client_config.</summary>
public class PromptJobTests
{
    [Fact]
    public async Task GenerationTakesTheLatestSameNamedResearch()
    {
        var store = new NativeResearchStore(Path.Combine(StandInHost.DataRoot, "research-" + Guid.NewGuid().ToString("N") + ".json"));
        store.SaveAnalysis("厨房重油污清洁剂", "家清/清洁", "抖音", "旧报告：卖点未定");
        store.SaveAnalysis("厨房重油污清洁剂", "家清/清洁", "抖音", "新报告：喷完静置三十秒再擦");
        // As the executor does: the newest report under the product's name goes into the prompt.
        var report = store.GetLatestReport("厨房重油污清洁剂");

        var (_, token) = await AiServiceTests.SignedInAsync();
        using var api = new BusinessApi(() => token);
        var fields = new Dictionary<string, string>
        {
            ["产品名"] = "厨房重油污清洁剂", ["平台"] = "抖音", ["时长"] = "20秒", ["豆包分段"] = "开", ["条数"] = "1",
            ["爆款公式"] = "痛点-演示-对比", ["方言"] = "四川话", ["液体倒出方式"] = "按压喷出", ["角色方向"] = "宝妈", ["知识库"] = "关",
        };
        var logs = new List<string>();
        var text = await new NativePromptService().GenerateAsync(fields, report, api, logs.Add);

        Assert.Contains("新报告：喷完静置三十秒再擦", text);
        Assert.DoesNotContain("旧报告", text);
        Assert.Contains("第一段讲痛点", text);
        Assert.Contains("按压喷头喷出细雾", text);
        Assert.Contains("正在请求模型", logs);
    }

    [Fact]
    public async Task OptimisationSendsTheModesTemplateAsTheSystemTurn()
    {
        var (_, token) = await AiServiceTests.SignedInAsync();
        using var api = new BusinessApi(() => token);
        // The executor's prompt_opt: the 优化模式 picks the template key, one "optimizer" chat.
        var system = (await api.GetClientConfigAsync(false)).Prompt("optimizer_image");
        Assert.StartsWith("你是图像提示词优化助手", system);
        var reply = await api.ChatAsync([BusinessChatMessage.Text("system", system), BusinessChatMessage.Text("user", "请优化以下原始提示词：\n\n```text\n一瓶清洁剂\n```")], "text", "optimizer");
        Assert.Contains("【optimizer·text】收到 2 条消息", reply.Content);
        Assert.Contains("一瓶清洁剂", reply.Content);
    }
}
