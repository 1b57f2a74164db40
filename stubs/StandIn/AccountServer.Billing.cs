using System.Security.Cryptography;

namespace StandIn;

/// <summary>
/// The account stand-in's billing: the card table, orders that no one pays (their status stays "unpaid"), and a licence
/// server that always refuses.
/// </summary>
public static partial class AccountServer
{
    private sealed record Card(string Name, decimal Price, long Points, double BonusPct, int Days, string Desc);

    // Day cards are sold to guests; point tiers inside the client. "rebind" is a server-side item that the client skips.
    private static readonly Dictionary<string, Card> Cards = new()
    {
        ["month"] = new("月卡", 29.9m, 0, 0, 30, "30 天使用时长"),
        ["year"] = new("年卡", 268m, 0, 0, 365, "365 天使用时长"),
        ["points_1000"] = new("1,000 积分", 10m, 1000, 0, 0, ""),
        ["points_5000"] = new("5,000 积分", 45m, 5000, 10, 0, ""),
        ["rebind"] = new("换绑设备", 9.9m, 0, 0, 0, ""),
    };

    private static void MapBilling(RouteGroupBuilder group, Store store)
    {
        group.MapGet("/card_types", () => Results.Json(new
        {
            ok = true,
            cards = Cards.ToDictionary(c => c.Key, c => new
            {
                name = c.Value.Name, price = c.Value.Price, points = c.Value.Points,
                bonus_pct = c.Value.BonusPct, days = c.Value.Days, desc = c.Value.Desc,
            }),
        }));

        group.MapPost("/create_order", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            if (!Cards.TryGetValue(Str(body, "card_type"), out var card)) return Fail("未知的充值档位");
            var token = Str(body, "session_token");
            var user = token.Length > 0 ? store.BySession(token) : store.FindUser(Str(body, "phone"));
            if (user is null) return token.Length > 0 ? Unauthorized() : Fail("该手机号未注册", "phone_not_registered");
            var order = new Order
            {
                OutTradeNo = "SI" + DateTime.Now.ToString("yyyyMMddHHmmss") + RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
                CardType = Str(body, "card_type"),
                Username = user.Username,
                Amount = card.Price,
            };
            lock (store.Gate) store.Orders[order.OutTradeNo] = order;
            return Results.Json(new
            {
                ok = true,
                out_trade_no = order.OutTradeNo,
                card_name = card.Name,
                amount = order.Amount.ToString("0.00"),
                // A pay link of the stand-in: there is no payment behind it.
                qr_code = "weixin://wxpay/bizpayurl?pr=" + order.OutTradeNo,
            });
        });

        group.MapGet("/order_status", (string? out_trade_no) =>
        {
            Order? order;
            lock (store.Gate) store.Orders.TryGetValue(out_trade_no ?? "", out order);
            return order is null ? Fail("订单不存在") : Results.Json(new { ok = true, out_trade_no = order.OutTradeNo, status = order.Status });
        });

        group.MapGet("/license_info", () => Fail("授权已过期", "license_expired"));
    }
}
