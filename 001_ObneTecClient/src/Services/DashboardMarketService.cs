using System.Net.Http;

namespace ObneTec.Client.Services;

/// <summary>首页行情：指数、板块涨跌榜与当地油价，以及单个标的的当日分时走势（同一 feeds 地址）。</summary>
public sealed class DashboardMarketService : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public void Dispose() => _http.Dispose();

    public async Task<MarketSnapshot> GetAsync(CancellationToken ct)
    {
        var snapshot = await DashboardFeedService.GetAsync<MarketSnapshot>(_http, "/market", ct)
            ?? throw new System.IO.InvalidDataException("行情源暂无数据。");
        var now = DateTimeOffset.UtcNow;
        // The wire carries prices only; the group and the fetch time are this side's.
        return snapshot with
        {
            Indices = snapshot.Indices.Select(q => q with { Group = "indices" }).ToArray(),
            Gainers = snapshot.Gainers ?? [],
            Losers = snapshot.Losers ?? [],
            RefreshedAt = now,
            Oil = snapshot.Oil is null ? null : snapshot.Oil with { RefreshedAt = now },
        };
    }

    /// <summary>分时走势；数据源没有这个标的时返回 null。</summary>
    public Task<TrendSeries?> GetTrendAsync(string secId, CancellationToken ct)
        => DashboardFeedService.GetAsync<TrendSeries>(_http, "/trend?secid=" + Uri.EscapeDataString(secId), ct);
}
