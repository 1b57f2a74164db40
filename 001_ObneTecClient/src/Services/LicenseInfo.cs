/*
 * Reads the is_paid and is_expired flags of a license JSON element. Only a JSON literal true
 * counts, so a string "true", the number 1, a missing key or a non-object element all read as
 * false or as the free-user label.
 */
using System;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>把内核返回的会话 license 解码成摘要文本。</summary>
public static class LicenseInfo
{
    /// <summary>返回「免费用户」或「VIP用户」。</summary>
    public static string Summary(JsonElement license)
    {
        if (license.ValueKind != JsonValueKind.Object)
            return "免费用户";

        bool isPaid = license.TryGetProperty("is_paid", out var ip)
                      && ip.ValueKind == JsonValueKind.True;
        if (!isPaid)
            return "免费用户";

        return "VIP用户";
    }

    public static bool IsPaid(JsonElement license) =>
        license.ValueKind == JsonValueKind.Object
        && license.TryGetProperty("is_paid", out var ip)
        && ip.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Independent of is_paid: an unpaid license can still report expired.
    /// </summary>
    public static bool IsExpired(JsonElement license) =>
        license.ValueKind == JsonValueKind.Object
        && license.TryGetProperty("is_expired", out var ex)
        && ex.ValueKind == JsonValueKind.True;
}
