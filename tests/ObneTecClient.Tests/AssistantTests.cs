using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The AI assistant page's path: an edit request parsed without the model, redrawn by the image service into a new version, then rolled back.</summary>
public class AssistantTests
{
    // A 1×1 PNG.
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    [Fact]
    public async Task AnImageEditBecomesANewVersionAndRollbackReturnsToTheOriginal()
    {
        var (_, token) = await SignInTests.SignUpAsync();
        var root = Path.Combine(StandInHost.DataRoot, "assistant-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(StandInHost.DataRoot, "assistant-source.png");
        File.WriteAllBytes(source, Png);
        var workspace = AssistantWorkspace.CreateAt(root);
        var original = workspace.AddImage(source, "原图");

        const string Ask = "把背景换成浅蓝色";
        var intent = AssistantIntentParser.Parse(Ask, hasImage: true);
        Assert.Equal(AssistantEditKind.Image, intent.Kind);
        Assert.True(intent.IsEdit);
        using var api = new BusinessApi(() => token);
        var batch = await api.GenerateAndDownloadImagesAsync(AssistantPrompts.BuildImagePrompt(Ask), Path.Combine(root, "incoming"), [workspace.CurrentPath!]);
        var edited = workspace.AdoptTempFile(Assert.Single(batch.Items).FilePath!, intent.KindLabel);
        Assert.Equal(2, edited!.No);
        Assert.Equal(edited, workspace.Current);
        Assert.NotEqual(Png, File.ReadAllBytes(edited.Path));
        Assert.Equal(Png, File.ReadAllBytes(original.Path));

        Assert.True(AssistantIntentParser.IsRollback("回滚"));
        Assert.Equal(original, workspace.Rollback());
        Assert.Null(workspace.Rollback());
        Assert.Equal(2, workspace.Versions.Count);
    }
}
