using System.IO.Compression;
using System.Text;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>
/// The AI image kinds (fakeimg, prod_replace, main_image, detail_design) through NativeTaskExecutor, as far as each
/// runs without WPF.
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
        var fields = new Dictionary<string, string> { ["模式"] = "hitcopy", ["产品图路径"] = Image(dir, "瓶.png"), ["参考图路径"] = "", ["保存位置"] = dir };
        var result = await new NativeTaskExecutor().ExecuteAsync("fakeimg", fields, null, null, default);
        Assert.Equal(1, result.FailureItemCount);
        Assert.Contains("预检 [missing_reference]：此模式需要爆款原图作参考。", result.Text);
        Assert.EndsWith("（NotSent）", result.Text);
        Assert.Empty(result.Files);
    }

    [Fact]
    public async Task ProductReplaceRefusesAMissingSceneImageBeforeSending()
    {
        var dir = NewDir();
        var fields = new Dictionary<string, string> { ["产品图路径"] = Image(dir, "瓶.png"), ["场景图路径"] = Path.Combine(dir, "没有这张.png"), ["保存位置"] = dir };
        var refused = await Assert.ThrowsAsync<BusinessApiException>(() => new NativeTaskExecutor().ExecuteAsync("prod_replace", fields, null, null, default));
        Assert.Equal("scene_not_found", refused.Code);
        Assert.Equal(BusinessRequestState.NotSent, refused.RequestState);
    }

    /// <summary>The stand-in writes the prompt it was given into the image it returns.</summary>
    private static string PromptIn(string file) => Encoding.UTF8.GetString(File.ReadAllBytes(file));

    [Fact]
    public async Task DetailDesignRedrawsEachReferencePageForTheBrand()
    {
        await SignInTests.SignInAsync();
        var dir = NewDir();
        var fields = new Dictionary<string, string>
        {
            ["产品名称"] = "羽绒服清洁剂", ["品牌名"] = "洁净家", ["新产品图路径"] = Image(dir, "瓶.png"), ["详情页参考图"] = Image(dir, "参考.png"),
            ["保存位置"] = Path.Combine(dir, "out"),
        };
        var result = await new NativeTaskExecutor().ExecuteAsync("detail_design", fields, null, null, default);
        Assert.False(result.Failed, result.Text);
        var file = Assert.Single(result.Files);
        Assert.Equal("详情页_01.png", Path.GetFileName(file));
        Assert.Contains("换成「洁净家」", PromptIn(file));
    }

    [Fact]
    public async Task MainImageFromAPromptFileIsOneImageOfThatPrompt()
    {
        await SignInTests.SignInAsync();
        var dir = NewDir();
        var promptFile = Path.Combine(dir, "成品提示词.txt");
        File.WriteAllText(promptFile, "洗衣房场景主图，主标「一泡就净」");
        var fields = new Dictionary<string, string>
        {
            ["产品图路径"] = Image(dir, "瓶.png"), ["产品名称"] = "洗衣液", ["端到端提示词文件"] = promptFile, ["保存位置"] = Path.Combine(dir, "out"),
        };
        var result = await new NativeTaskExecutor().ExecuteAsync("main_image", fields, null, null, default);
        var file = Assert.Single(result.Files);
        Assert.StartsWith("主图_端到端_", Path.GetFileName(file));
        Assert.Contains("主标「一泡就净」", PromptIn(file));
        Assert.Equal(0, result.FailureItemCount);
    }

    [Fact]
    public async Task MainImageTakesATemplateFromAPlainTemplateFolder()
    {
        var (_, token) = await SignInTests.SignInAsync();
        // Research and one image cost 150 points: the day's check-in tops up the 100 of registering.
        using (var checkin = await OnlineApi.CheckinAsync(token)) Assert.True(checkin!.RootElement.GetProperty("ok").GetBoolean());
        var dir = NewDir();
        Image(dir, "模板库/03_主图模板库/清爽.png");
        File.WriteAllText(Path.Combine(dir, "模板库/03_主图模板库/templates.json"), """{"templates":[{"name":"清爽","style":"清新","sample":"清爽.png"}]}""");
        var fields = new Dictionary<string, string>
        {
            ["产品图路径"] = Image(dir, "瓶.png"), ["产品名称"] = "洗衣液", ["生成数量"] = "1", ["模板库目录"] = Path.Combine(dir, "模板库"),
            ["保存位置"] = Path.Combine(dir, "out"),
        };
        var result = await new NativeTaskExecutor().ExecuteAsync("main_image", fields, null, null, default);
        var file = Assert.Single(result.Files);
        Assert.Equal("主图_01.png", Path.GetFileName(file));
        Assert.Contains("套用模板「清爽」", PromptIn(file));
    }

    [Fact]
    public async Task TemplateLibraryReadsATemplatesJsonSavedWithAByteOrderMark()
    {
        // Windows editors often save UTF-8 with a byte order mark.
        var root = NewDir();
        Image(root, "03_主图模板库/清爽.png");
        File.WriteAllText(Path.Combine(root, "03_主图模板库/templates.json"), """{"templates":[{"name":"清爽","style":"清新","sample":"清爽.png"}]}""", new UTF8Encoding(true));
        var snapshot = await new NativeTemplateLibrary(NativeTemplateLibrary.OptionsFromFields(
            new Dictionary<string, string> { ["模板库目录"] = root })).LoadAsync();
        Assert.Equal("清爽", Assert.Single(snapshot.MainTemplates).Name);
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
