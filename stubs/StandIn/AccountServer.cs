namespace StandIn;

/// <summary>The account server's endpoints (sign-in, points, news, billing), under /account.</summary>
public static partial class AccountServer
{
    public static void Map(RouteGroupBuilder group, Store store)
    {
        MapAuth(group, store);
        MapBilling(group, store);
        MapPdd(group, store);
        MapProfile(group, store);
        MapPoints(group, store);
        MapWelfare(group, store);
        MapNews(group, store);
        MapFeedback(group, store);
        MapUsage(group, store);
    }
}
