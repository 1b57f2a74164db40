using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>账号的云端调用统计（/my_call_stat）：本周每天的多模态调用次数与今日作图成功次数。</summary>
public static class CallStatService
{
    public sealed record CallStatDay(string Date, long Multimodal);
    public sealed record CallStat(IReadOnlyList<CallStatDay> WeekDays, long ImageSuccessToday);

    /// <summary>服务端未答复或答复 ok 不为 true 时返回 null。</summary>
    public static async Task<CallStat?> LoadAsync(string sessionToken, CancellationToken ct)
    {
        using var doc = await OnlineApi.GetMyCallStatAsync(sessionToken, ct);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            return null;
        return doc.RootElement.Deserialize<CallStat>(DashboardFeedService.Json);
    }
}
