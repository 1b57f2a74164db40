using ObneTec.Client;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>
/// The shop mover through NativePddMoverApi: the runtime comes from the stand-in's update server (stubs/PddRuntime),
/// the per-item billing from the account stand-in.
/// </summary>
public class PddMoverTests
{
    private readonly NativePddMoverApi _api = new();

    private async Task<string> ReadySourceAsync()
    {
        Assert.True(await _api.EnsureReadyAsync(null, CancellationToken.None), NativePddMover.LastRunnerStatus);
        var login = await _api.LoginSourceAsync(null, CancellationToken.None);
        Assert.True(login.Ok, string.Join("\n", login.Lines));
        return _api.LoadCurrentStore();
    }

    [Fact]
    public async Task ListsTheSourceShopPageByPage()
    {
        Assert.Equal("示例家居旗舰店", await ReadySourceAsync());
        var first = await _api.FetchSourcePagesAsync(1, 0, null, CancellationToken.None);
        Assert.Equal(5, first.Items.Count);
        Assert.False(first.End);
        var rest = await _api.FetchSourcePagesAsync(1, 1, null, CancellationToken.None);
        Assert.Equal(new[] { "100000000006", "100000000007" }, rest.Items.Select(i => i.Gid));
        Assert.True(rest.End);
    }

    [Fact]
    public async Task CollectingIsChargedAndAFailedItemIsRefunded()
    {
        await SignInTests.SignInAsync();
        await ReadySourceAsync();
        var pre = await NativePddMoverApi.BillAsync("100000000001", "precheck", CancellationToken.None);
        Assert.True(pre.Ok, pre.Message);
        var bill = await NativePddMoverApi.BillAsync("100000000001", "charge", CancellationToken.None);
        Assert.Equal(20, bill.Charged);
        Assert.True((await _api.ScrapeAsync("100000000001", null, CancellationToken.None)).Ok);
        Assert.Equal(80, App.CurrentUser!.Points);

        // This item's page is gone: the collect fails and its charge comes back, once.
        Assert.Equal(20, (await NativePddMoverApi.BillAsync("100000000004", "charge", CancellationToken.None)).Charged);
        Assert.False((await _api.ScrapeAsync("100000000004", null, CancellationToken.None)).Ok);
        var refund = await NativePddMoverApi.RefundAsync("100000000004");
        Assert.Equal(20, refund.Charged);
        Assert.Equal(80, App.CurrentUser!.Points);
        Assert.False((await NativePddMoverApi.RefundAsync("100000000004")).Ok);
    }

    [Fact]
    public async Task TheBatchStopsWhenPointsRunOut()
    {
        await SignInTests.SignInAsync();
        var charged = 0;
        var last = "";
        foreach (var gid in Enumerable.Range(1, 7).Select(i => "1000000000" + i.ToString("D2")))
        {
            var bill = await NativePddMoverApi.BillAsync(gid, "charge", CancellationToken.None);
            if (!bill.Ok) { last = bill.Code; break; }
            charged++;
        }
        Assert.Equal(5, charged);
        Assert.Equal("insufficient_points", last);
        Assert.Equal(0, App.CurrentUser!.Points);
    }

    [Fact]
    public async Task AMoveLeavesTheRefundedGoodsPendingAndMovesOnlyItsOwn()
    {
        await ReadySourceAsync();
        Assert.True((await _api.LoginTargetAsync(null, CancellationToken.None)).Ok);
        _api.ForgetCollected(_api.LoadCollected().Keys.ToList());
        foreach (var gid in new[] { "100000000005", "100000000007" })
        {
            Assert.True((await _api.ScrapeAsync(gid, null, CancellationToken.None)).Ok);
            _api.MarkCollected(gid);
        }

        // 05 fails to publish; the page refunds it and marks it unpaid.
        var (_, saved) = await _api.MigrateAsync(new[] { "100000000005" }, null, CancellationToken.None);
        Assert.Empty(saved);
        _api.MarkUnpaid("100000000005");

        (_, saved) = await _api.MigrateAsync(new[] { "100000000007" }, null, CancellationToken.None);
        Assert.Equal(new[] { "100000000007" }, saved);
    }

    [Fact]
    public async Task TargetLoginStateIsReadFromTheProfileFiles()
    {
        Assert.True(await _api.EnsureReadyAsync(null, CancellationToken.None));
        var login = await _api.LoginTargetAsync(null, CancellationToken.None);
        Assert.True(login.Ok, string.Join("\n", login.Lines));
        var (logged, loginAt, expiresAt) = _api.TargetLoginState();
        Assert.True(logged);
        Assert.NotNull(loginAt);
        Assert.InRange((expiresAt!.Value - DateTime.Now).TotalHours, 71, 73);
        Assert.Equal(("示例铺货店", "pdd_seller_01"), _api.ReadTargetStoreInfo());
        Assert.True(await _api.VerifyLoginAsync("1001"));
        _api.ClearTargetLoginFlag();
        Assert.False(_api.TargetLoginState().Logged);
    }
}
