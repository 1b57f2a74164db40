using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>
/// 首页的公开数据源：网络定位、天气（一周预报与逐小时）、资讯与财经快讯，以及天气的本机缓存。
/// 数据都取自一个 feeds 地址（OBNETEC_FEEDS_BASE），JSON 字段为蛇形命名。
/// </summary>
public sealed class DashboardFeedService : IDisposable
{
    public sealed record CityInfo(string Name, string Code);
    public sealed record Location(CityInfo City, string Note);
    public sealed record ForecastDay(DateTime Date, string Temperature, string Condition, string Wind);
    public sealed record WeatherFeed(string CityName, string CityCode, IReadOnlyList<ForecastDay> Days,
        DateTimeOffset PublishedAt, DateTimeOffset RefreshedAt);
    public sealed record WeatherCacheEntry(WeatherFeed Feed, DateTimeOffset SavedAt);
    public sealed record HourForecast(int Hour, double Temperature, int Precipitation, string Condition)
    {
        public string TimeText => $"{Hour:00}:00";
        public string TemperatureText => Temperature.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "°";
        public string PrecipitationText => Precipitation + "%";
    }
    public sealed record NewsItem(string KindLabel, string Title, string Url, string SourceTime, string Summary);
    public sealed record NewsFeed(IReadOnlyList<NewsItem> Items, DateTimeOffset RefreshedAt);

    // 缓存内的天气在此时长内直接使用，不再请求数据源。
    public static readonly TimeSpan WeatherCacheTtl = TimeSpan.FromMinutes(30);

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    // The vendor's feed path; OBNETEC_FEEDS_BASE points the dashboard at another server.
    internal static string FeedsBase =>
        (Environment.GetEnvironmentVariable("OBNETEC_FEEDS_BASE") is { Length: > 0 } value
            ? value : "https://www.toolsvc.example/api/feed").TrimEnd('/');

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public void Dispose() => _http.Dispose();

    /// <summary>天气只在北京时间 17:00 前自动刷新；之后沿用最近一次抓取。</summary>
    public static bool WeatherLiveWindow(DateTimeOffset now) => now.ToOffset(TimeSpan.FromHours(8)).Hour < 17;

    /// <summary>按网络位置定位城市；数据源认不出时返回 null。</summary>
    public async Task<Location?> DetectLocationAsync(CancellationToken ct)
    {
        var location = await GetAsync<Location>("/location", ct);
        return location?.City is { Code.Length: > 0 } ? location : null;
    }

    public async Task<WeatherFeed> GetWeatherAsync(string cityCode, CancellationToken ct)
    {
        var feed = await GetAsync<WeatherFeed>("/weather?city=" + Uri.EscapeDataString(cityCode), ct);
        // An unknown city is bad data, not a network fault: the dashboard then detects the city again.
        if (feed is null || feed.Days is not { Count: > 0 })
            throw new InvalidDataException("该城市暂无天气数据。");
        return feed with { RefreshedAt = DateTimeOffset.UtcNow };
    }

    public async Task<IReadOnlyList<HourForecast>> GetHourlyAsync(string cityCode, DateTime date, CancellationToken ct)
    {
        var hours = await GetAsync<HourList>($"/weather/hourly?city={Uri.EscapeDataString(cityCode)}&date={date:yyyy-MM-dd}", ct);
        if (hours?.Hours is not { Count: > 0 }) throw new InvalidDataException("这一天暂无逐小时数据。");
        return hours.Hours;
    }

    /// <summary>
    /// 资讯或财经的第一页；moreForFiltering 时再取第二页，给调用方过滤后留足条目。
    /// </summary>
    public async Task<NewsFeed> GetNewsAsync(bool finance, CancellationToken ct, bool moreForFiltering = false)
    {
        var items = new List<NewsItem>();
        for (int page = 1; page <= (moreForFiltering ? 2 : 1); page++)
        {
            var list = await GetAsync<NewsList>($"/news?kind={(finance ? "finance" : "hot")}&page={page}", ct);
            if (list?.Items is not { Count: > 0 }) break;
            items.AddRange(list.Items);
        }
        return new NewsFeed(items, DateTimeOffset.UtcNow);
    }

    public static WeatherCacheEntry? TryLoadWeatherCache(string cityCode)
    {
        try
        {
            var path = CachePath(cityCode);
            if (path is null || !File.Exists(path)) return null;
            var entry = JsonSerializer.Deserialize<WeatherCacheEntry>(File.ReadAllBytes(path), Json);
            return entry?.Feed?.Days is { Count: > 0 } ? entry : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public static void SaveWeatherCache(WeatherFeed feed, DateTimeOffset savedAt)
    {
        try
        {
            var path = CachePath(feed.CityCode);
            if (path is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new WeatherCacheEntry(feed, savedAt), Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Exception("weather-cache", ex); }
    }

    // One file per city; the code becomes the file name, so only letters and digits are taken.
    private static string? CachePath(string cityCode) =>
        cityCode.Length == 0 || !cityCode.All(char.IsAsciiLetterOrDigit) ? null
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "dashboard", "weather_" + cityCode + ".json");

    /// <summary>GET 一个 feeds 路径；404 视为没有这项数据（null），其他失败抛出。</summary>
    internal static async Task<T?> GetAsync<T>(HttpClient http, string path, CancellationToken ct) where T : class
    {
        using var response = await http.GetAsync(FeedsBase + path, ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        try { return await response.Content.ReadFromJsonAsync<T>(Json, ct); }
        catch (JsonException ex) { throw new InvalidDataException("公开源返回的数据无法解析。", ex); }
    }

    private Task<T?> GetAsync<T>(string path, CancellationToken ct) where T : class => GetAsync<T>(_http, path, ct);

    private sealed record HourList(IReadOnlyList<HourForecast> Hours);
    private sealed record NewsList(IReadOnlyList<NewsItem> Items);
}
