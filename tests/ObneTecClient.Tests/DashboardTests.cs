using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The dashboard's jobs (weather, hourly weather, news, market, usage, calendar) through its services.</summary>
public class DashboardTests
{
    [Fact]
    public async Task Weather_ForTheDetectedCity_IsCachedAndReusedInsideItsTtl()
    {
        using var feeds = new DashboardFeedService();
        var location = await feeds.DetectLocationAsync(default);
        var feed = await feeds.GetWeatherAsync(location!.City.Code, default);
        Assert.Equal(location.City.Code, feed.CityCode);
        Assert.Equal(DashboardCalendar.BeijingNow.Date, feed.Days[0].Date);

        var savedAt = DateTimeOffset.UtcNow.AddMinutes(-5);
        DashboardFeedService.SaveWeatherCache(feed, savedAt);
        var cached = DashboardFeedService.TryLoadWeatherCache(location.City.Code);
        Assert.Equal(savedAt, cached!.SavedAt);
        Assert.Equal(feed.Days, cached.Feed.Days);
        Assert.True(DashboardCalendar.BeijingNow - cached.SavedAt < DashboardFeedService.WeatherCacheTtl);
        // An unknown city is bad data, which sends the dashboard to detect the city again.
        await Assert.ThrowsAsync<InvalidDataException>(() => feeds.GetWeatherAsync("000", default));
    }

    [Fact]
    public async Task HourlyWeather_GivesTheDaysTwentyFourHours()
    {
        using var feeds = new DashboardFeedService();
        var hours = await feeds.GetHourlyAsync("101020100", DateTime.Today.AddDays(1), default);
        Assert.Equal(Enumerable.Range(0, 24), hours.Select(h => h.Hour));
        Assert.Equal("13:00", hours[13].TimeText);
    }

    [Fact]
    public async Task News_ForFiltering_ReadsTheNextPageToo()
    {
        using var feeds = new DashboardFeedService();
        var first = await feeds.GetNewsAsync(finance: true, default);
        var more = await feeds.GetNewsAsync(finance: false, default, moreForFiltering: true);
        Assert.All(first.Items, item => Assert.Equal("财经", item.KindLabel));
        Assert.Equal(2 * first.Items.Count, more.Items.Select(item => item.Url).Distinct().Count());
    }

    [Fact]
    public async Task Market_SnapshotAndTrend()
    {
        using var market = new DashboardMarketService();
        var snapshot = await market.GetAsync(default);
        Assert.NotEmpty(snapshot.Indices);
        Assert.NotEmpty(snapshot.Gainers.Concat(snapshot.Losers));
        Assert.True(snapshot.Oil!.Valid);

        var index = snapshot.Indices[0];
        var trend = await market.GetTrendAsync(index.SecId, default);
        Assert.Equal(index.Name, trend!.Name);
        Assert.NotEmpty(trend.Points);
        // A security the source doesn't carry has no trend; the window then says so.
        Assert.Null(await market.GetTrendAsync("100.NDX", default));
    }

    [Fact]
    public async Task Usage_TheServersWeekCountsTheReportedCalls()
    {
        var (_, token) = await SignInTests.SignUpAsync();
        (await OnlineApi.ReportUsageAsync(token, "gpt_image", 2, 0, DateTimeOffset.UtcNow))!.Dispose();
        using var stat = await OnlineApi.GetMyUsageStatAsync(token);
        // The dashboard shows the server's numbers only for the current Beijing week, else it reads the local ledger.
        Assert.Equal(DashboardCalendar.WeekStart(DashboardCalendar.BeijingNow).ToString("yyyy-MM-dd"), stat!.RootElement.GetProperty("week_start").GetString());
        Assert.Equal(2, stat.RootElement.GetProperty("image_count").GetInt64());
        var calls = await CallStatService.LoadAsync(token, default);
        Assert.Equal((7, 1L), (calls!.WeekDays.Count, calls.ImageSuccessToday));
        Assert.Null(await CallStatService.LoadAsync("no-such-session", default));
    }

    [Fact]
    public void Usage_TheLocalLedgerFallback_PassesTheDashboardsWeekCheck()
    {
        // Monday 00:30 in Beijing is still Sunday in UTC: the ledger must count it in the Beijing week, which is
        // the week the dashboard checks every snapshot against.
        var store = new NativeUsageStore(Path.Combine(StandInHost.DataRoot, "usage"));
        var monday = DashboardCalendar.WeekStart(DashboardCalendar.BeijingNow).AddDays(-7);
        store.RecordCompletedTask("ledger-user", "fakeimg", [Path.Combine(StandInHost.DataRoot, "a.png"), Path.Combine(StandInHost.DataRoot, "b.png")], monday.AddMinutes(30));
        var week = store.GetCurrentWeek("ledger-user", monday.AddHours(1));
        Assert.Equal(DashboardCalendar.WeekStart(monday.AddHours(1)), week.WeekStart);
        Assert.Equal((2L, 1L), (week.ImageCount, week.SuccessfulTasks));
    }

    [Fact]
    public void Calendar_BirthdayOnFebruary29_CountsDownToFebruary28InACommonYear()
    {
        var today = new DateTime(2026, 2, 1);
        var next = DashboardCalendar.NextBirthday(2, 29, today);
        Assert.Equal(new DateTime(2026, 2, 28), next);
        Assert.Equal("还有 27 天", DashboardCalendar.Countdown(next, today));
        Assert.Equal(new DateTime(2027, 1, 31), DashboardCalendar.NextBirthday(1, 31, today));
    }

    [Fact]
    public void Calendar_LunarBirthdayInJanuary_IsTheRunningLunarYears()
    {
        // 腊月二十 of lunar year 2026 is 2027-01-27.
        Assert.Equal(new DateTime(2027, 1, 27), DashboardCalendar.NextLunarBirthday(12, 20, new DateTime(2027, 1, 10)));
    }
}
