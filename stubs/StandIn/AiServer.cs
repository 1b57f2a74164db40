namespace StandIn;

/// <summary>The AI service's endpoints (client_config, llm_proxy), under /ai.</summary>
public static class AiServer
{
    public static void Map(RouteGroupBuilder group, Store store)
    {
    }
}
