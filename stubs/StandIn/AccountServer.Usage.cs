using System.Globalization;
using System.Text.Json;

namespace StandIn;

/// <summary>
/// The account server's usage statistics: /usage_report keeps what the client reports, /my_usage_stat and
/// /my_call_stat count it by the Beijing week, day and month of the request.
/// </summary>
public static partial class AccountServer
{
    private static readonly TimeSpan UsageZone = TimeSpan.FromHours(8);

    static void MapUsage(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/usage_report", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            if (UsageUser(body, store) is not { } user) return UsageSessionLost();
            if (!body.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return Results.Json(new { ok = false, error = "缺少 items" });
            int accepted = 0;
            foreach (var item in items.EnumerateArray())
            {
                if (!DateTime.TryParseExact(item.GetProperty("completed_at").GetString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)) continue;
                lock (store.Gate)
                    user.Usage.Add(new UsageItem(item.GetProperty("kind").GetString() ?? "", item.GetProperty("image_count").GetInt64(),
                        item.GetProperty("text_count").GetInt64(), new DateTimeOffset(at, TimeSpan.Zero)));
                accepted++;
            }
            return Results.Json(new { ok = true, accepted });
        });

        group.MapPost("/my_usage_stat", (HttpContext http) =>
        {
            if (UsageUser(Signing.Json(http), store) is not { } user) return UsageSessionLost();
            var (week, month, _, items) = UsageWindow(user, store);
            var thisWeek = items.Where(i => i.CompletedAt >= week && i.CompletedAt < week.AddDays(7)).ToList();
            var thisMonth = items.Where(i => i.CompletedAt >= month && i.CompletedAt < month.AddMonths(1)).ToList();
            var since = items.Count == 0 ? DateTimeOffset.UtcNow : items.Min(i => i.CompletedAt);
            return Results.Json(new
            {
                ok = true,
                week_start = week.ToString("yyyy-MM-dd"),
                image_count = thisWeek.Sum(i => i.ImageCount),
                text_count = thisWeek.Sum(i => i.TextCount),
                successful_tasks = thisWeek.Count,
                month_images = thisMonth.Sum(i => i.ImageCount),
                recorded_since = since.ToOffset(UsageZone).ToString("yyyy-MM-dd HH:mm:ss"),
                // Every report is a finished call, so none of them failed.
                month_image_calls_available = true,
                month_image_calls = thisMonth.Count(i => i.ImageCount > 0),
                month_image_calls_success = thisMonth.Count(i => i.ImageCount > 0),
                month_image_calls_failed = 0,
            });
        });

        group.MapPost("/my_call_stat", (HttpContext http) =>
        {
            if (UsageUser(Signing.Json(http), store) is not { } user) return UsageSessionLost();
            var (week, _, today, items) = UsageWindow(user, store);
            return Results.Json(new
            {
                ok = true,
                week_days = Enumerable.Range(0, 7).Select(d => week.AddDays(d)).Select(day => new
                {
                    date = day.ToString("yyyy-MM-dd"),
                    multimodal = items.Where(i => i.CompletedAt >= day && i.CompletedAt < day.AddDays(1)).Sum(i => i.TextCount),
                }),
                image_success_today = items.Count(i => i.ImageCount > 0 && i.CompletedAt >= today && i.CompletedAt < today.AddDays(1)),
            });
        });
    }

    private static User? UsageUser(JsonElement body, Store store) =>
        store.BySession(body.TryGetProperty("session_token", out var token) && token.ValueKind == JsonValueKind.String ? token.GetString() : null);

    private static IResult UsageSessionLost() => Results.Json(new { ok = false, error = "登录已失效，请重新登录" });

    /// <summary>The Beijing week (from Monday), month and day of now, and the user's reports.</summary>
    private static (DateTimeOffset Week, DateTimeOffset Month, DateTimeOffset Today, List<UsageItem> Items) UsageWindow(User user, Store store)
    {
        var now = DateTimeOffset.UtcNow.ToOffset(UsageZone);
        var today = new DateTimeOffset(now.Date, UsageZone);
        lock (store.Gate)
            return (today.AddDays(-(((int)now.DayOfWeek + 6) % 7)), new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, UsageZone), today, user.Usage.ToList());
    }
}

public sealed partial class User
{
    public List<UsageItem> Usage { get; } = new();
}

public sealed record UsageItem(string Kind, long ImageCount, long TextCount, DateTimeOffset CompletedAt);
