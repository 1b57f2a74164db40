using System.Text.Json;
using ObneTec.Client.Services;
using Xunit;
using static ObneTecClient.Tests.AccountCentreTests;

namespace ObneTecClient.Tests;

/// <summary>The points log and the welfare centre's check-in and wheel through OnlineApi against the account stand-in.</summary>
public class WelfareTests
{
    /// <summary>Checks in (100 points), then spins the wheel ten times, its daily limit.</summary>
    private static async Task CheckinAndSpinAsync(string token)
    {
        using var checkin = await OnlineApi.CheckinAsync(token);
        Assert.True(Ok(checkin));
        for (var i = 0; i < 10; i++)
        {
            using var draw = await OnlineApi.WheelDrawAsync(token);
            Assert.True(Ok(draw), draw!.RootElement.ToString());
        }
    }

    private static int Count(JsonDocument? doc) => doc!.RootElement.GetProperty("logs").GetArrayLength();

    [Fact]
    public async Task ThePointsLogIsPagedTenAtATimeNewestFirst()
    {
        var (_, token) = await SignInTests.SignUpAsync();
        await CheckinAndSpinAsync(token);
        using var first = await OnlineApi.PointsLogAsync(token, 1);
        var total = int.Parse(Str(first, "total"));
        Assert.True(total > 10);
        Assert.Equal(10, Count(first));
        Assert.Equal("100", Str(first, "month_used"));
        using var profile = await OnlineApi.GetProfileAsync(token);
        Assert.Equal(Str(profile, "points"), first!.RootElement.GetProperty("logs")[0].GetProperty("balance").ToString());
        using var second = await OnlineApi.PointsLogAsync(token, 2);
        Assert.Equal("2", Str(second, "page"));
        Assert.Equal(Math.Min(10, total - 10), Count(second));
    }

    [Fact]
    public async Task ASecondCheckinTheSameDayIsRefusedAndPaysNothing()
    {
        var (_, token) = await SignInTests.SignUpAsync();
        using var first = await OnlineApi.CheckinAsync(token);
        Assert.Equal(("True", "200", "1"), (Str(first, "ok"), Str(first, "points"), Str(first, "streak")));
        using var second = await OnlineApi.CheckinAsync(token);
        Assert.False(Ok(second));
        // The welfare window reads "已经签到" as checked already.
        Assert.Contains("已经签到", Str(second, "error"));
        using var welfare = await OnlineApi.GetWelfareAsync(token);
        Assert.Equal(("200", "True"), (Str(welfare, "points"), Str(welfare, "checked_today")));
    }

    [Fact]
    public async Task TheWheelStopsAtItsDailyLimit()
    {
        var (_, token) = await SignInTests.SignUpAsync();
        await CheckinAndSpinAsync(token);
        using var before = await OnlineApi.GetWelfareAsync(token);
        Assert.Equal("10", before!.RootElement.GetProperty("wheel").GetProperty("drawn_today").ToString());
        using var over = await OnlineApi.WheelDrawAsync(token);
        Assert.False(Ok(over));
        Assert.Equal("wheel_daily_limit", Str(over, "code"));
        using var after = await OnlineApi.GetWelfareAsync(token);
        Assert.Equal(Str(before, "points"), Str(after, "points"));
    }
}
