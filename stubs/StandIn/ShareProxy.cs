namespace StandIn;

/// <summary>The share-link proxy, under /share.</summary>
public static class ShareProxy
{
    public static void Map(RouteGroupBuilder group, Store store)
    {
    }
}
