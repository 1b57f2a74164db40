namespace StandIn;

/// <summary>The dashboard's weather, news and market feeds, under /feeds.</summary>
public static class FeedsServer
{
    public static void Map(RouteGroupBuilder group)
    {
    }
}
