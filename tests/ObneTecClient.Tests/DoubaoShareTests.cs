using ObneTec.Client;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

public class DoubaoShareTests
{
    private static readonly Dictionary<string, string> Fields = new() { ["分享链接"] = "看看这个视频 https://www.doubao.com/thread/w8Xk2?from=share。复制打开豆包" };
    private static readonly string OutDir = Path.Combine(StandInHost.DataRoot, "doubao");

    [Fact]
    public async Task ShareLinkIsTakenFromTheTextAndTheProxyRefusesAnUnsignedRequest()
    {
        Assert.Equal("https://www.doubao.com/thread/w8Xk2?from=share", NativeShareResolver.ExtractShareUrl(Fields["分享链接"]));
        Assert.Equal("https://v.douyin.com/AbC12/", NativeShareResolver.ExtractShareUrl("复制此链接 v.douyin.com/AbC12/，打开抖音"));
        App.CurrentUser = null;
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new NativeShareResolver().ResolveAndDownloadAsync(Fields, OutDir, "", 1, null, null, default));
        Assert.Equal("豆包去水印需要登录后使用；请先登录再试。", error.Message);
    }

    [Fact]
    public async Task ResolvedMediaOnTheLoopbackStandInIsRefusedBeforeAnyDownload()
    {
        using var reply = await SignInTests.RegisterAsync("137" + Random.Shared.Next(10_000_000, 99_999_999), "secret1");
        App.CurrentUser = new UserContext { SessionToken = reply.RootElement.GetProperty("session_token").GetString()! };
        try
        {
            var progress = new List<double>();
            var error = await Assert.ThrowsAnyAsync<Exception>(() => new NativeShareResolver().ResolveAndDownloadAsync(Fields, OutDir, "", 1, null, progress.Add, default));
            Assert.Equal("分享、解析服务或媒体地址不是无凭据的外部 HTTPS 域名；未发送或下载。", error.Message);
            Assert.Equal([12], progress);
            Assert.False(Directory.Exists(OutDir) && Directory.EnumerateFileSystemEntries(OutDir).Any());
        }
        finally
        {
            App.CurrentUser = null;
        }
    }
}
