using ObneTec.Client;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The task page's run pipeline below the page: NativeTaskExecutor.ExecuteAsync and the records it leaves.</summary>
public class TaskRunTests
{
    private static string NewDir() => Path.Combine(StandInHost.DataRoot, "task-" + Guid.NewGuid().ToString("N")[..8]);

    [Fact]
    public async Task AKindWithoutItsInputIsRefusedAndLeavesNothingToRedo()
    {
        var result = await new NativeTaskExecutor().ExecuteAsync("prompt_gen", new Dictionary<string, string> { ["保存位置"] = NewDir() }, null, null, default);
        // prompt_gen is past the application boundary: the runner itself refuses the empty product.
        Assert.Equal(NativeTaskOutcome.Executed, result.Outcome);
        Assert.True(result.Failed);
        Assert.Equal("请填写产品名。", result.Text);
        Assert.Null(NativeRetryStore.TryLoad("prompt_gen"));
    }

    [Fact]
    public async Task TheOutputFolderIsTheSaveFieldOrTheKindsFolderUnderTheMaterialRoot()
    {
        var save = Path.Combine(NewDir(), "白底");
        var result = await new NativeTaskExecutor().ExecuteAsync("whitebg", new Dictionary<string, string> { ["保存位置"] = "\"" + save + "\"" }, null, null, default);
        Assert.Equal("请选择至少一张产品图或图片目录。", result.Text);
        Assert.Equal(save, result.OutDir);
        Assert.True(Directory.Exists(save));
        Assert.Equal(Path.Combine(NativeTaskExecutor.MaterialOutputRoot(), "产品标签设计"), NativeTaskExecutor.DefaultOutputDirectory("label_design"));
        Assert.Equal(Path.Combine(NativeTaskExecutor.MaterialOutputRoot(), "a_b_c"), NativeTaskExecutor.DefaultOutputDirectory("a/b c"));
    }

    [Fact]
    public async Task AFailedItemIsWaitingForRedoUntilARedoSucceeds()
    {
        var dir = NewDir();
        var fields = new Dictionary<string, string> { ["图片路径"] = Path.Combine(dir, "没有这张.png"), ["检测模式"] = "AI模型修复", ["保存位置"] = dir };
        var result = await new NativeTaskExecutor().ExecuteAsync("wmrm", fields, null, null, default);
        // The AI mode takes the cloud route, which fails on the missing image alone, before anything is uploaded.
        Assert.Equal("完成：AI模型修复成功保存 0/1 张；另有 1 张未出图。", result.Text);
        Assert.Equal(1, result.FailureItemCount);

        var pending = NativeRetryStore.TryLoad("wmrm")!;
        Assert.Equal("本机快照", pending.Source);
        Assert.Equal(1, pending.FailureCount);
        Assert.Equal(fields["图片路径"], pending.Fields["图片路径"]);
        // Without the snapshot the page falls back to the run journal, which holds the same input.
        NativeRetryStore.Clear("wmrm");
        var fromJournal = NativeRetryStore.TryLoad("wmrm")!;
        Assert.Equal("运行账本", fromJournal.Source);
        Assert.Equal(fields["检测模式"], fromJournal.Fields["检测模式"]);
        NativeRetryStore.MarkRedone("wmrm", fromJournal);
        Assert.Null(NativeRetryStore.TryLoad("wmrm"));
    }

    [Fact]
    public async Task AFinishedRunIsInTheResultLogAndTheUsageLedger()
    {
        var (phone, token) = await SignInTests.SignInAsync();
        var reported = new TaskCompletionSource<(string Kind, long Texts)>();
        UsageReporter.SinkOverride = (session, kind, images, texts, _) =>
        {
            if (session == token) reported.TrySetResult((kind, texts));
            return Task.CompletedTask;
        };
        try
        {
            var fields = new Dictionary<string, string> { ["原始提示词"] = "写一段洗洁精的卖点", ["优化模式"] = "用户提示词", ["保存位置"] = NewDir() };
            var logs = new List<string>();
            var result = await new NativeTaskExecutor().ExecuteAsync("prompt_opt", fields, logs.Add, null, default);
            // The mode's template from client_config goes out as the system turn, the raw prompt as the user turn.
            Assert.Contains("优化模式：用户提示词，模板：optimizer_user；正在进行一次 chat。", logs);
            Assert.StartsWith("【optimizer·text】收到 2 条消息。", result.Text);
            Assert.Contains("写一段洗洁精的卖点", result.Text);

            var logged = NativeResultLog.List().First(e => e.Kind == "prompt_opt");
            Assert.Equal(("提示词优化", NativeResultLog.CompletedOutcome), (logged.Title, logged.Outcome));
            Assert.Equal(new ResultLogItem("text", result.Text), Assert.Single(logged.Items));

            var week = new NativeUsageStore().GetCurrentWeek(phone, DateTimeOffset.UtcNow);
            Assert.Equal("prompt_opt", Assert.Single(week.SuccessfulRows).Kind);
            Assert.Equal(1, week.TextCount);
            Assert.Equal(("text", 1L), await reported.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            UsageReporter.SinkOverride = null;
            App.CurrentUser = null;
        }
    }
}
