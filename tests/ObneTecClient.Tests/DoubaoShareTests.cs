using ObneTec.Client;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

public class DoubaoShareTests
{
    [Fact]
    public async Task TheShareLinkGoesToTheProxyOnlySignedInAndLoopbackMediaIsRefusedBeforeAnyDownload()
    {
        var fields = new Dictionary<string, string>
        {
            ["分享链接"] = "看看这个视频 https://www.doubao.com/thread/w8Xk2?from=share。复制打开豆包", ["保存位置"] = Path.Combine(StandInHost.DataRoot, "doubao"),
        };
        Assert.Equal("https://www.doubao.com/thread/w8Xk2?from=share", NativeShareResolver.ExtractShareUrl(fields["分享链接"]));
        Assert.Equal("https://v.douyin.com/AbC12/", NativeShareResolver.ExtractShareUrl("复制此链接 v.douyin.com/AbC12/，打开抖音"));

        App.CurrentUser = null;
        var unsigned = await Assert.ThrowsAnyAsync<Exception>(() => new NativeTaskExecutor().ExecuteAsync("doubao_wm", fields, null, null, default));
        Assert.Equal("豆包去水印需要登录后使用；请先登录再试。", unsigned.Message);

        // Signed in, the proxy's reply is parsed; its media sits on the loopback stand-in, which the resolver refuses.
        await SignInTests.SignInAsync();
        var progress = new List<double>();
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new NativeTaskExecutor().ExecuteAsync("doubao_wm", fields, null, progress.Add, default));
        Assert.Equal("分享、解析服务或媒体地址不是无凭据的外部 HTTPS 域名；未发送或下载。", error.Message);
        Assert.Equal([0.12], progress);
        Assert.Empty(Directory.EnumerateFileSystemEntries(fields["保存位置"]));
    }
}
