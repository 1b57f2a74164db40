namespace StandIn;

/// <summary>The shop mover's per-item billing, /pdd_collect_charge: precheck, charge once per goods item, refund once.</summary>
public static partial class AccountServer
{
    private const int PddCollectCost = 20;

    private static void MapPdd(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/pdd_collect_charge", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            if (store.BySession(Str(body, "session_token")) is not { } user) return Unauthorized();
            var gid = Str(body, "gid");
            if (gid.Length == 0) return Fail("缺少商品 ID", "invalid_gid");
            lock (store.Gate)
            {
                var charged = user.PddCharged.Contains(gid);
                switch (Str(body, "phase"))
                {
                    case "precheck":
                        return user.Points >= PddCollectCost || charged
                            ? Results.Json(new { ok = true, points = user.Points, cost = PddCollectCost })
                            : Results.Json(new { ok = false, code = "insufficient_points", error = $"积分不足：采集一件需 {PddCollectCost} 积分", points = user.Points });
                    case "charge":
                        if (charged) return Results.Json(new { ok = true, points = user.Points, points_charged = 0 });
                        if (!store.TryCharge(user, PddCollectCost, "拼上拼搬家采集 " + gid))
                            return Results.Json(new { ok = false, code = "insufficient_points", error = $"积分不足：采集一件需 {PddCollectCost} 积分", points = user.Points });
                        user.PddCharged.Add(gid);
                        return Results.Json(new { ok = true, points = user.Points, points_charged = PddCollectCost });
                    case "refund":
                        if (!charged) return Results.Json(new { ok = false, code = "not_charged", error = "该商品没有待退的采集费", points = user.Points });
                        user.PddCharged.Remove(gid);
                        store.Credit(user, PddCollectCost, "拼上拼搬家退款 " + gid);
                        return Results.Json(new { ok = true, points = user.Points, refunded = PddCollectCost });
                    default:
                        return Fail("未知的计费阶段", "invalid_phase");
                }
            }
        });
    }
}

public sealed partial class User
{
    /// <summary>Goods items charged and not refunded.</summary>
    public HashSet<string> PddCharged { get; } = new(StringComparer.Ordinal);
}
