using System.Text.Json;

namespace StandIn;

/// <summary>
/// Welfare (/welfare, /checkin, /checkin_makeup, /wheel_draw) by the stand-in's own rules: a check-in gives 100 points
/// once a day; a 30-day streak cycle pays 3000 points at day 15 and 7000 at day 30; each month brings two make-up cards
/// for missed days of that month; the wheel costs 10 points a turn, ten turns a day, and pays points or nothing.
/// </summary>
public static partial class AccountServer
{
    private const int CheckinPoints = 100, WheelCost = 10, WheelDailyLimit = 10, CardsPerMonth = 2;
    private static readonly (int Days, long Points)[] Milestones = [(15, 3000), (30, 7000)];
    private static readonly (int Id, string Name, long Points)[] Prizes =
        [(1, "5积分", 5), (2, "谢谢参与", 0), (3, "20积分", 20), (4, "50积分", 50), (5, "谢谢参与", 0), (6, "100积分", 100)];

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>The streak within its 30-day cycle, and the day that cycle began.</summary>
    private static (int Streak, DateOnly CycleStart) Streak(User user)
    {
        var end = user.CheckinDays.Contains(Today) ? Today : Today.AddDays(-1);
        var raw = 0;
        while (user.CheckinDays.Contains(end.AddDays(-raw))) raw++;
        var streak = raw == 0 ? 0 : (raw - 1) % 30 + 1;
        return (streak, end.AddDays(1 - Math.Max(streak, 1)));
    }

    /// <summary>Pays the milestones the current cycle has reached and not yet paid.</summary>
    private static List<object> PayMilestones(Store store, User user)
    {
        var (streak, start) = Streak(user);
        var rewards = new List<object>();
        foreach (var (days, points) in Milestones)
            if (streak >= days && user.ClaimedMilestones.Add($"{start:yyyy-MM-dd}:{days}"))
            {
                store.Credit(user, points, "checkin_milestone");
                rewards.Add(new { milestone = days, kind = "points", points });
            }
        return rewards;
    }

    private static int MakeupCards(User user)
        => CardsPerMonth - user.MakeupUsed.Count(d => d.Year == Today.Year && d.Month == Today.Month);

    private static void MapWelfare(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/welfare", (HttpContext http) =>
        {
            if (Caller(http, store, out _) is not { } user) return Unauthorized();
            lock (store.Gate)
            {
                var (streak, start) = Streak(user);
                return Results.Json(new
                {
                    ok = true,
                    points = user.Points,
                    checked_today = user.CheckinDays.Contains(Today),
                    streak,
                    milestones_claimed = Milestones.Select(m => m.Days).Where(d => user.ClaimedMilestones.Contains($"{start:yyyy-MM-dd}:{d}")),
                    month_days = user.CheckinDays.Where(d => d.Year == Today.Year && d.Month == Today.Month).Select(d => d.ToString("yyyy-MM-dd")),
                    products = Array.Empty<object>(),
                    makeup_cards = MakeupCards(user),
                    wheel = new
                    {
                        cost_points = WheelCost,
                        daily_limit = WheelDailyLimit,
                        drawn_today = user.WheelDraws.Count(d => DateOnly.FromDateTime(d.At) == Today),
                        prizes = Prizes.Select(p => new { id = p.Id, name = p.Name }),
                        recent = user.WheelDraws.Where(d => d.Points > 0).TakeLast(5).Reverse()
                            .Select(d => new { prize_name = d.Name, created_at = d.At.ToString(Stamp) }),
                    },
                });
            }
        });

        group.MapPost("/checkin", (HttpContext http) =>
        {
            if (Caller(http, store, out _) is not { } user) return Unauthorized();
            lock (store.Gate)
            {
                if (!user.CheckinDays.Add(Today)) return Fail("今天已经签到过了", "already_checked");
                store.Credit(user, CheckinPoints, "checkin");
                var rewards = PayMilestones(store, user);
                return Results.Json(new { ok = true, points = user.Points, streak = Streak(user).Streak, rewards });
            }
        });

        group.MapPost("/checkin_makeup", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            var text = body.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", out var date)) return Fail("日期格式不正确");
            lock (store.Gate)
            {
                if (date >= Today || date.Year != Today.Year || date.Month != Today.Month) return Fail("只能补签本月已过去的日期");
                if (user.CheckinDays.Contains(date)) return Fail("这一天已经签到过了");
                if (MakeupCards(user) <= 0) return Fail("本月补签卡已用完", "no_makeup_card");
                user.CheckinDays.Add(date);
                user.MakeupUsed.Add(date);
                var rewards = PayMilestones(store, user);
                return Results.Json(new { ok = true, makeup_cards = MakeupCards(user), points = user.Points, streak = Streak(user).Streak, rewards });
            }
        });

        group.MapPost("/wheel_draw", (HttpContext http) =>
        {
            if (Caller(http, store, out _) is not { } user) return Unauthorized();
            lock (store.Gate)
            {
                if (user.WheelDraws.Count(d => DateOnly.FromDateTime(d.At) == Today) >= WheelDailyLimit)
                    return Fail($"今日 {WheelDailyLimit} 次抽奖已用完，明天再来", "wheel_daily_limit");
                if (!store.TryCharge(user, WheelCost, "wheel_cost")) return Fail("积分不足，无法抽奖", "insufficient_points");
                var prize = Prizes[Random.Shared.Next(Prizes.Length)];
                if (prize.Points > 0) store.Credit(user, prize.Points, "wheel_prize");
                user.WheelDraws.Add(new WheelDraw(DateTime.Now, prize.Name, prize.Points));
                return Results.Json(new
                {
                    ok = true,
                    points = user.Points,
                    prize = new { id = prize.Id, name = prize.Name, type = prize.Points > 0 ? "points" : "none", points = prize.Points },
                });
            }
        });
    }
}

public sealed partial class User
{
    public HashSet<DateOnly> CheckinDays { get; } = new();
    public HashSet<string> ClaimedMilestones { get; } = new();
    public List<DateOnly> MakeupUsed { get; } = new();
    public List<WheelDraw> WheelDraws { get; } = new();
}

public sealed record WheelDraw(DateTime At, string Name, long Points);
