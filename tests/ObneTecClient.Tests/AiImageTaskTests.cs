using System.IO.Compression;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>
/// The AI image kinds (fakeimg, prod_replace, main_image, detail_design) through their runners, in the form
/// NativeTaskExecutor calls them, as far as each runs without WPF.
/// </summary>
public class AiImageTaskTests
{
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    private static string NewDir()
    {
        var dir = Path.Combine(StandInHost.DataRoot, "images-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string Image(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Png);
        return path;
    }

    [Fact]
    public async Task FakeImageRefusesAModeWithoutItsReferenceBeforeSending()
    {
        var dir = NewDir();
        using var api = new BusinessApi(() => "");
        var fields = new Dictionary<string, string> { ["模式"] = "hitcopy", ["产品图路径"] = Image(dir, "瓶.png"), ["参考图路径"] = "" };
        var result = await new NativeFakeImage().GenerateAsync(fields, dir, api, 3, 120, false, null, null, CancellationToken.None);
        var failure = Assert.Single(result.Failures);
        Assert.Equal("missing_reference", failure.Code);
        Assert.Equal(BusinessRequestState.NotSent, failure.RequestState);
        Assert.Empty(result.Files);
    }

    [Fact]
    public async Task ProductReplaceRefusesAMissingSceneImageBeforeSending()
    {
        var dir = NewDir();
        using var api = new BusinessApi(() => "");
        var fields = new Dictionary<string, string> { ["产品图路径"] = Image(dir, "瓶.png"), ["场景图路径"] = Path.Combine(dir, "没有这张.png") };
        var refused = await Assert.ThrowsAsync<BusinessApiException>(() =>
            new NativePictureDesign().ReplaceProductAsync(fields, dir, api, 1, 120, null, null, CancellationToken.None));
        Assert.Equal("scene_not_found", refused.Code);
        Assert.Equal(BusinessRequestState.NotSent, refused.RequestState);
    }

    [Fact]
    public async Task TemplateLibraryReportsAPackItHasNoKeyFor()
    {
        var root = NewDir();
        using (var pack = ZipFile.Open(Path.Combine(root, "templates.fgpack"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(pack.CreateEntry("manifest.enc").Open()))
            writer.Write(Convert.ToBase64String(new byte[64]));
        var snapshot = await new NativeTemplateLibrary(NativeTemplateLibrary.OptionsFromFields(
            new Dictionary<string, string> { ["模板库目录"] = root })).LoadAsync();
        Assert.False(snapshot.Encrypted);
        Assert.False(snapshot.IsUsable);
        Assert.Contains(snapshot.ErrorMessages, m => m.StartsWith("发现 fgpack，但没有可用的32字节"));
    }
}
