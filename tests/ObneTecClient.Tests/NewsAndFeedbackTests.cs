using ObneTec.Client;
using ObneTec.Client.Services;
using Xunit;
using static ObneTecClient.Tests.AccountCentreTests;

namespace ObneTecClient.Tests;

/// <summary>Site news and a feedback thread through OnlineApi against the account stand-in.</summary>
public class NewsAndFeedbackTests
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    [Fact]
    public async Task TheNewsListOpensIntoHeadingParagraphAndImageBlocks()
    {
        var (_, token) = await SignInTests.SignUpAsync();
        using var list = await OnlineApi.GetSiteNewsAsync(token);
        var row = list!.RootElement.GetProperty("rows")[0];
        using var detail = await OnlineApi.GetSiteNewsDetailAsync(token, row.GetProperty("id").GetInt32());
        var article = detail!.RootElement.GetProperty("row");
        Assert.Equal(row.GetProperty("title").GetString(), article.GetProperty("title").GetString());
        var blocks = article.GetProperty("blocks").EnumerateArray().ToList();
        Assert.Contains(blocks, b => b.GetProperty("t").GetString() == "p");
        Assert.Contains(blocks, b => b.GetProperty("t").GetString() == "img");
        using var missing = await OnlineApi.GetSiteNewsDetailAsync(token, 9999);
        Assert.False(Ok(missing));
    }

    [Fact]
    public async Task AFeedbackThreadRunsFromSubmitToDelete()
    {
        var (_, token) = await SignInTests.SignUpAsync();
        var file = Path.Combine(StandInHost.DataRoot, "shot.png");
        File.WriteAllBytes(file, PngSignature);
        using var upload = await OnlineApi.UploadFeedbackImageAsync(token, file);
        var url = Str(upload, "url");
        using var submit = await OnlineApi.SubmitFeedbackAsync(token, "无法保存", "<p>点保存没有反应</p>", [url]);
        var id = int.Parse(Str(submit, "id"));

        // The desk's receipt waits unread until the session is opened.
        using var unread = await OnlineApi.GetFeedbackUnreadAsync(token);
        Assert.Equal("1", Str(unread, "count"));
        using var sessions = await OnlineApi.GetFeedbackSessionsAsync(token);
        Assert.Contains("#" + id, FeedbackHtml.ToPlainText(sessions!.RootElement.GetProperty("rows")[0].GetProperty("last").GetString()!));
        using var thread = await OnlineApi.GetFeedbackSessionAsync(token, id);
        var first = thread!.RootElement.GetProperty("row").GetProperty("messages")[0];
        Assert.Equal(url, first.GetProperty("images")[0].GetString());
        using var read = await OnlineApi.GetFeedbackUnreadAsync(token);
        Assert.Equal("0", Str(read, "count"));

        using var append = await OnlineApi.AppendFeedbackAsync(token, id, "<p>补充：重启后也一样</p>", null);
        Assert.True(Ok(append));
        using var resolve = await OnlineApi.ResolveFeedbackAsync(token, id);
        Assert.True(Ok(resolve));
        using var late = await OnlineApi.AppendFeedbackAsync(token, id, "<p>还有一个问题</p>", null);
        Assert.False(Ok(late));
        using var delete = await OnlineApi.DeleteFeedbackSessionAsync(token, id);
        Assert.True(Ok(delete));
        using var none = await OnlineApi.GetFeedbackSessionsAsync(token);
        Assert.Equal(0, none!.RootElement.GetProperty("rows").GetArrayLength());
    }
}
