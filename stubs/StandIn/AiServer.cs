using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandIn;

/// <summary>
/// Stand-in for the AI service, under /ai. client_config answers from ai_config.json beside the stand-in (the prompt
/// keys and option lists the client reads). llm_proxy answers at once (no task polling): chat text is computed from
/// the request's messages, images are derived from the request's reference images (the prompt written into the
/// image file). Each call is charged from the account store's balance; a short balance is refused. call_stat takes the
/// free call reports.
/// </summary>
public static class AiServer
{
    // The client's own defaults for what a call costs (PointCosts).
    private const long ImageCost = 100, ChatCost = 50, AnalysisCost = 100;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> Calls = new();

    public static void Map(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/client_config", () =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "ai_config.json");
            var config = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!;
            config["ok"] = JsonSerializer.SerializeToElement(true);
            return Results.Json(config);
        });

        group.MapPost("/llm_proxy", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            var user = store.BySession(AccountServer.Str(body, "session_token"));
            var kind = AccountServer.Str(body, "kind");
            var func = AccountServer.Str(body, "func");
            // One console line per call, so a resend can be seen.
            Console.WriteLine($"llm_proxy user={user?.Username ?? "-"} call={Calls.AddOrUpdate(user?.Username ?? "-", 1, (_, n) => n + 1)} kind={kind} func={func}");
            if (user is null) return Results.Json(new { ok = false, code = "unauthorized", error = "登录已失效，请重新登录" }, statusCode: 401);
            if (kind is "text" or "multimodal" or "多模态")
            {
                if (!body.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array || messages.GetArrayLength() == 0)
                    return Results.Json(new { ok = false, code = "invalid_messages", error = "消息为空" }, statusCode: 400);
                var cost = func == "product_analysis" ? AnalysisCost : ChatCost;
                if (!store.TryCharge(user, cost, "AI " + func)) return Short(user, cost);
                return Results.Json(new { ok = true, content = Reply(messages, kind, func), model_used = "standin-chat", model_id = 1, points = user.Points });
            }
            if (kind == "image")
            {
                var prompt = AccountServer.Str(body, "prompt");
                var references = body.TryGetProperty("image_paths", out var paths) && paths.ValueKind == JsonValueKind.Array
                    ? paths.EnumerateArray().Select(p => p.GetString() ?? "").Where(p => p.StartsWith("data:", StringComparison.Ordinal)).ToList()
                    : new List<string>();
                var images = references.Count == 0 ? new List<byte[]> { SolidPng(prompt) } : references.Take(1).Select(r => Derive(Convert.FromBase64String(r[(r.IndexOf(',') + 1)..]), prompt)).ToList();
                if (!store.TryCharge(user, ImageCost * images.Count, "AI 出图")) return Short(user, ImageCost * images.Count);
                return Results.Json(new { ok = true, urls = images.Select(i => (i[0] == 0xFF ? "data:image/jpeg;base64," : "data:image/png;base64,") + Convert.ToBase64String(i)).ToArray(), model_used = "standin-image", model_id = 2, points = user.Points });
            }
            return Results.Json(new { ok = false, code = "invalid_kind", error = "不支持的任务类型：" + kind }, statusCode: 400);
        });

        // The call statistics the label pages report (free): one console line per call.
        group.MapPost("/call_stat", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            if (store.BySession(AccountServer.Str(body, "session_token")) is not { } user) return Results.Json(new { ok = false, code = "unauthorized", error = "登录已失效，请重新登录" }, statusCode: 401);
            if (AccountServer.Str(body, "func_key").Length == 0) return Results.Json(new { ok = false, code = "invalid_function", error = "缺少 func_key" }, statusCode: 400);
            Console.WriteLine($"call_stat user={user.Username} func={AccountServer.Str(body, "func_key")} name={AccountServer.Str(body, "func_name")} date={AccountServer.Str(body, "date")}");
            return Results.Json(new { ok = true });
        });
    }

    private static IResult Short(User user, long cost) =>
        Results.Json(new { ok = false, code = "insufficient_points", error = $"积分余额不足：本次需要 {cost} 积分，当前 {user.Points} 积分。", points = user.Points }, statusCode: 402);

    /// <summary>The reply: what was asked (message and image count), then the last user turn's text.</summary>
    private static string Reply(JsonElement messages, string kind, string func)
    {
        var images = 0;
        var lastUser = "";
        foreach (var m in messages.EnumerateArray())
        {
            var text = new StringBuilder();
            if (m.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String) text.Append(c.GetString());
            else if (c.ValueKind == JsonValueKind.Array)
                foreach (var part in c.EnumerateArray())
                    if (AccountServer.Str(part, "type") == "image_url") images++;
                    else text.Append(AccountServer.Str(part, "text"));
            if (AccountServer.Str(m, "role") == "user") lastUser = text.ToString();
        }
        return $"【{func}·{kind}】收到 {messages.GetArrayLength()} 条消息" + (images > 0 ? $"、{images} 张图片" : "") + "。\n" + lastUser.Trim();
    }

    /// <summary>The reference image with the prompt written into it (a PNG text chunk, or a JPEG comment).</summary>
    private static byte[] Derive(byte[] image, string prompt)
    {
        var note = Encoding.UTF8.GetBytes("prompt\0" + prompt);
        if (image.Length > 33 && image[0] == 0x89 && image[1] == 'P')
            return [.. image[..33], .. Png.Chunk("tEXt", note), .. image[33..]];
        if (image.Length > 2 && image[0] == 0xFF && image[1] == 0xD8)
        {
            var length = (ushort)Math.Min(note.Length + 2, ushort.MaxValue);
            return [0xFF, 0xD8, 0xFF, 0xFE, (byte)(length >> 8), (byte)length, .. note[..(length - 2)], .. image[2..]];
        }
        return SolidPng(prompt);
    }

    /// <summary>A 64×64 PNG in a colour taken from the prompt, for a request without a reference image.</summary>
    private static byte[] SolidPng(string prompt)
    {
        var rgb = SHA256.HashData(Encoding.UTF8.GetBytes(prompt));
        return Png.Solid(64, 64, rgb[0], rgb[1], rgb[2]);
    }
}
