using System.Text.Json;

namespace StandIn;

/// <summary>The points log (/points_log), ten entries a page, newest first.</summary>
public static partial class AccountServer
{
    private const string Stamp = "yyyy-MM-dd HH:mm:ss";

    /// <summary>The signed-in caller of a request that carries session_token in its body, or null.</summary>
    private static User? Caller(HttpContext http, Store store, out JsonElement body)
    {
        body = Signing.Json(http);
        return store.BySession(Str(body, "session_token"));
    }

    private static void MapPoints(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/points_log", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            const int size = 10;
            List<PointsEntry> log;
            lock (store.Gate) log = user.Log.AsEnumerable().Reverse().ToList();
            var pages = Math.Max(1, (log.Count + size - 1) / size);
            var page = Math.Clamp(body.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : 1, 1, pages);
            var since = DateTime.Now.AddDays(-30);
            return Results.Json(new
            {
                ok = true,
                page,
                total = log.Count,
                month_used = -log.Where(e => e.At >= since && e.Change < 0).Sum(e => e.Change),
                logs = log.Skip((page - 1) * size).Take(size).Select(e => new
                {
                    delta = e.Change, balance = e.Balance, remark = "", reason = e.Reason, created_at = e.At.ToString(Stamp),
                }),
            });
        });
    }
}
