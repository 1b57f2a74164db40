namespace StandIn;

/// <summary>The update server (manifest, files, model download), under /update.</summary>
public static partial class UpdateServer
{
    public static void Map(RouteGroupBuilder group)
    {
        MapModels(group);
    }
}
