using System.Security.Cryptography;
using System.Text;

namespace StandIn;

/// <summary>
/// Stand-in for the dashboard's weather, news and market feeds, under /feeds. It is no weather or market source:
/// every value is worked out from the request (the caller's address, city code, date, hour, page, security id)
/// and the clock, the same input always giving the same answer. Field names are snake_case.
/// </summary>
public static class FeedsServer
{
    private static readonly TimeSpan Beijing = TimeSpan.FromHours(8);

    private sealed record City(string Code, string Name, string Province, double Mean, double Swing);

    private static readonly City[] Cities =
    [
        new("101010100", "北京", "北京", 12.5, 15), new("101020100", "上海", "上海", 17, 11),
        new("101280101", "广州", "广东", 22.5, 7), new("101280601", "深圳", "广东", 23, 6.5),
        new("101210101", "杭州", "浙江", 17, 11.5), new("101270101", "成都", "四川", 16.5, 9),
        new("101200101", "武汉", "湖北", 17, 13), new("101110101", "西安", "陕西", 14, 13),
    ];

    private static readonly string[] Conditions = ["晴", "多云", "阴", "小雨", "中雨", "雷阵雨"];
    private static readonly string[] Winds = ["北风", "东北风", "东风", "东南风", "南风", "西南风", "西风", "西北风"];

    private static readonly (string SecId, string Name, double Level)[] Indices =
    [
        ("1.000001", "上证指数", 3200), ("0.399001", "深证成指", 10200), ("0.399006", "创业板指", 2100),
        ("1.000300", "沪深300", 3800), ("1.000688", "科创50", 950), ("1.000016", "上证50", 2600),
    ];

    private static readonly (string SecId, string Name)[] Sectors =
    [
        ("90.BK0447", "互联网服务"), ("90.BK0459", "电子元件"), ("90.BK0465", "化学制药"), ("90.BK0438", "食品饮料"),
        ("90.BK0475", "银行"), ("90.BK0473", "证券"), ("90.BK0478", "有色金属"), ("90.BK0481", "汽车零部件"),
        ("90.BK0437", "煤炭行业"), ("90.BK0428", "电力行业"), ("90.BK0456", "家电行业"), ("90.BK0727", "医疗服务"),
    ];

    public static void Map(RouteGroupBuilder group)
    {
        group.MapGet("/location", (HttpContext http) =>
        {
            var city = CityOf(http);
            return Results.Json(new { city = new { name = city.Name, code = city.Code }, note = "按网络位置定位" });
        });

        group.MapGet("/weather", (string? city) =>
        {
            if (Cities.FirstOrDefault(c => c.Code == city) is not { } c) return Results.NotFound();
            var today = Now().Date;
            var days = Enumerable.Range(0, 7).Select(i => today.AddDays(i)).Select(d =>
            {
                var (low, high, condition) = Day(c, d);
                return new { date = d.ToString("yyyy-MM-dd"), temperature = $"{low:0}~{high:0}℃", condition, wind = $"{Winds[Pick(c.Code, d, "wind") % 8]} {1 + Pick(c.Code, d, "force") % 4}级" };
            });
            // The forecast is issued at 07:30, 11:30 and 18:00; before the first issue, yesterday's last one stands.
            var issued = new[] { 18.0, 11.5, 7.5 }.Select(h => today.AddHours(h)).FirstOrDefault(t => t <= Now().DateTime, today.AddHours(-6));
            return Results.Json(new { city_name = c.Name, city_code = c.Code, published_at = new DateTimeOffset(issued, Beijing), days });
        });

        group.MapGet("/weather/hourly", (string? city, DateTime? date) =>
        {
            if (Cities.FirstOrDefault(c => c.Code == city) is not { } c || date is not { } d) return Results.NotFound();
            var (low, high, condition) = Day(c, d.Date);
            bool wet = condition.Contains('雨');
            var hours = Enumerable.Range(0, 24).Select(h =>
            {
                // Coolest near 02:00, warmest near 14:00.
                double temperature = Math.Round((low + high) / 2 - (high - low) / 2 * Math.Cos((h - 2) * Math.PI / 12), 1);
                int rain = wet ? 40 + Pick(c.Code, d, "rain" + h) % 55 : Pick(c.Code, d, "rain" + h) % 20;
                return new { hour = h, temperature, precipitation = rain, condition = rain >= 50 ? condition : wet ? "阴" : condition };
            });
            return Results.Json(new { hours });
        });

        group.MapGet("/news", (HttpContext http, string? kind, int? page) =>
        {
            bool finance = kind == "finance";
            int p = Math.Max(1, page ?? 1);
            var now = Now();
            string[] topics = finance
                ? ["社零数据", "跨境电商出口", "快递业务量", "消费电子需求", "农产品价格", "物流运价"]
                : ["城市夜经济", "新品发布会", "高铁新线路", "博物馆特展", "全民健身赛事", "科技创新大赛"];
            // Three pages a kind; items get older down the list and from page to page.
            var items = Enumerable.Range(0, p > 3 ? 0 : 10).Select(i =>
            {
                int n = (p - 1) * 10 + i;
                var at = now.AddMinutes(-17 * n - now.Minute % 17);
                string topic = topics[(n + now.Hour) % topics.Length];
                return new
                {
                    kind_label = finance ? "财经" : "资讯",
                    title = $"{at:M月d日}{topic}动态（{n + 1}）",
                    url = $"{http.Request.Scheme}://{http.Request.Host}/feeds/article/{(finance ? "finance" : "hot")}/{at:yyyyMMddHHmm}/{n + 1}",
                    source_time = at.ToString("MM-dd HH:mm"),
                    summary = $"{topic}最新进展：第 {n + 1} 条，{at:HH:mm} 更新。",
                };
            }).ToArray();
            return Results.Json(new { items });
        });

        group.MapGet("/article/{kind}/{stamp}/{n:int}", (string kind, string stamp, int n) =>
            Results.Text($"{(kind == "finance" ? "财经" : "资讯")} {stamp} 第 {n} 条：本条为演示服务生成的正文。", "text/plain; charset=utf-8"));

        group.MapGet("/market", (HttpContext http) =>
        {
            var indices = Indices.Select(i => (i, s: Series(i.SecId, i.Level))).Select(x => new
            {
                name = x.i.Name, value = Math.Round(x.s.Last, 2), change_percent = Math.Round((x.s.Last / x.s.PreClose - 1) * 100, 2),
                change_amount = Math.Round(x.s.Last - x.s.PreClose, 2), sec_id = x.i.SecId,
            }).ToArray();
            var sectors = Sectors.Select(s => (s, t: Series(s.SecId, 1000)))
                .Select(x => new { name = x.s.Name, change_percent = Math.Round((x.t.Last / x.t.PreClose - 1) * 100, 2), sec_id = x.s.SecId }).ToArray();
            var city = CityOf(http);
            // Prices move at each ten-day adjustment window.
            var window = new DateTime(Now().Year, Now().Month, Math.Min(21, (Now().Day - 1) / 10 * 10 + 1));
            double petrol92 = 7.2 + Pick(city.Province, window, "oil") % 60 / 100.0;
            double Price(double add) => Math.Round(petrol92 + add, 2);
            return Results.Json(new
            {
                indices,
                gainers = sectors.Where(s => s.change_percent >= 0).OrderByDescending(s => s.change_percent),
                losers = sectors.Where(s => s.change_percent < 0).OrderBy(s => s.change_percent),
                oil = new { province = city.Province, petrol92 = Price(0), petrol95 = Price(0.53), petrol98 = Price(1.23), diesel0 = Price(-0.37), update_date = window.ToString("yyyy-MM-dd") },
            });
        });

        group.MapGet("/trend", (string? secid) =>
        {
            var index = Indices.FirstOrDefault(i => i.SecId == secid);
            var sector = Sectors.FirstOrDefault(s => s.SecId == secid);
            if (index.SecId is null && sector.SecId is null) return Results.NotFound();
            var s = Series(secid!, index.SecId is null ? 1000 : index.Level);
            return Results.Json(new
            {
                name = index.Name ?? sector.Name, pre_close = s.PreClose, session_date = s.Date.ToString("yyyy-MM-dd"),
                points = s.Points.Select(p => new { time = p.Time, price = p.Price }),
            });
        });
    }

    private static DateTimeOffset Now() => DateTimeOffset.UtcNow.ToOffset(Beijing);

    /// <summary>A stable number from the parts (the same parts always give the same number).</summary>
    private static int Pick(string key, DateTime date, string what) =>
        (int)(BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes($"{key}|{date:yyyy-MM-dd}|{what}"))) & 0x7fffffff);

    /// <summary>The caller's city, from its address.</summary>
    private static City CityOf(HttpContext http) =>
        Cities[Pick(http.Connection.RemoteIpAddress?.ToString() ?? "", DateTime.MinValue, "city") % Cities.Length];

    /// <summary>A day's low, high and weather: the season's mean (coldest mid-January) and the day's own swing.</summary>
    private static (double Low, double High, string Condition) Day(City city, DateTime date)
    {
        double mean = city.Mean - city.Swing * Math.Cos((date.DayOfYear - 15) * 2 * Math.PI / 365) + Pick(city.Code, date, "t") % 7 - 3;
        double low = Math.Round(mean - 4 - Pick(city.Code, date, "low") % 3), high = Math.Round(mean + 4 + Pick(city.Code, date, "high") % 3);
        string condition = Conditions[Pick(city.Code, date, "sky") % Conditions.Length];
        return (low, high, high <= 4 && condition.Contains('雨') ? "小雪" : condition);
    }

    private sealed record Trend(DateTime Date, double PreClose, List<(string Time, double Price)> Points)
    {
        public double Last => Points.Count > 0 ? Points[^1].Price : PreClose;
    }

    /// <summary>
    /// One security's minutes for the last session: today once 09:30 has passed on a weekday (up to now), else
    /// the whole of the last weekday before. A walk from the previous close, seeded by the id and the date.
    /// </summary>
    private static Trend Series(string secId, double level)
    {
        var now = Now().DateTime;
        var date = now.Date;
        bool open = date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && now.TimeOfDay >= new TimeSpan(9, 30, 0);
        if (!open) do date = date.AddDays(-1); while (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday);
        var end = date == now.Date ? now : date.AddHours(15);
        double price = level * (1 + (Pick(secId, date, "pre") % 2001 - 1000) / 50000.0);
        double preClose = Math.Round(price, 2);
        var random = new Random(Pick(secId, date, "walk"));
        var points = new List<(string, double)>();
        for (var t = date.AddHours(9.5); t <= end && t <= date.AddHours(15); t = t.AddMinutes(1))
        {
            if (t > date.AddHours(11.5) && t <= date.AddHours(13)) continue;
            price *= 1 + (random.NextDouble() - 0.5) / 500;
            points.Add((t.ToString("HH:mm"), Math.Round(price, 2)));
        }
        return new Trend(date, preClose, points);
    }
}
