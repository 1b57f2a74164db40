using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace StandIn;

/// <summary>
/// Feedback (/feedback_*): sessions of messages kept per user. A new session gets an automatic receipt from the
/// service desk, which counts as unread until the session is opened; a resolved session takes no more messages.
/// </summary>
public static partial class AccountServer
{
    private static int Id(JsonElement body) => body.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.TryGetInt32(out var n) ? n : 0;

    private static string[] Images(JsonElement body) => body.TryGetProperty("images", out var a) && a.ValueKind == JsonValueKind.Array
        ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToArray() : [];

    private static void MapFeedback(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/feedback_upload", async (HttpContext http) =>
        {
            if (store.BySession(http.Request.Query["session_token"]) is null) return Unauthorized();
            var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(http.Request.ContentType).Boundary).Value;
            var reader = new MultipartReader(boundary ?? "", new MemoryStream((byte[])http.Items["body"]!));
            while (await reader.ReadNextSectionAsync() is { } section)
            {
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition) || disposition.Name.Value?.Trim('"') != "image") continue;
                using var bytes = new MemoryStream();
                await section.Body.CopyToAsync(bytes);
                if (bytes.Length == 0) return Fail("图片为空");
                var name = $"fb-{Guid.NewGuid():N}{Path.GetExtension(disposition.FileName.Value?.Trim('"'))}";
                lock (store.Gate) store.Uploads[name] = (bytes.ToArray(), section.ContentType ?? "application/octet-stream");
                return Results.Json(new { ok = true, url = MediaUrl(http, name) });
            }
            return Fail("缺少图片");
        });

        group.MapPost("/feedback_submit", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            var (title, content) = (Str(body, "title").Trim(), Str(body, "content").Trim());
            if (title.Length == 0 || content.Length == 0) return Fail("标题和内容不能为空");
            lock (store.Gate)
            {
                var session = new FeedbackSession(store.Feedback.Count + 1, user, title);
                session.Messages.Add(new FeedbackMessage("user", content, Images(body), DateTime.Now) { Read = true });
                session.Messages.Add(new FeedbackMessage("staff", $"<p>已收到你的反馈「{System.Net.WebUtility.HtmlEncode(title)}」，编号 #{session.Id}。我们会尽快处理并在这里回复。</p>", [], DateTime.Now));
                store.Feedback.Add(session);
                return Results.Json(new { ok = true, id = session.Id });
            }
        });

        group.MapPost("/feedback_sessions", (HttpContext http) =>
        {
            if (Caller(http, store, out _) is not { } user) return Unauthorized();
            lock (store.Gate)
                return Results.Json(new
                {
                    ok = true,
                    rows = store.Feedback.Where(s => s.Owner == user && !s.Deleted).OrderByDescending(s => s.Messages[^1].At).Select(s => new
                    {
                        id = s.Id, title = s.Title, status = s.Resolved ? "resolved" : "open",
                        unread = s.Messages.Count(m => !m.Read), updated_at = s.Messages[^1].At.ToString(Stamp), last = s.Messages[^1].Content,
                    }),
                });
        });

        group.MapPost("/feedback_session", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            lock (store.Gate)
            {
                if (Own(store, user, Id(body)) is not { } s) return Fail("会话不存在", "not_found");
                var messages = s.Messages.Select(m => new { from = m.From, content = m.Content, images = m.Images, created_at = m.At.ToString(Stamp) }).ToList();
                foreach (var m in s.Messages) m.Read = true;
                return Results.Json(new { ok = true, row = new { id = s.Id, title = s.Title, status = s.Resolved ? "resolved" : "open", messages } });
            }
        });

        group.MapPost("/feedback_append", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            var content = Str(body, "content").Trim();
            if (content.Length == 0) return Fail("内容不能为空");
            lock (store.Gate)
            {
                if (Own(store, user, Id(body)) is not { } s) return Fail("会话不存在", "not_found");
                if (s.Resolved) return Fail("该反馈已解决，如有新问题请新建反馈", "resolved");
                s.Messages.Add(new FeedbackMessage("user", content, Images(body), DateTime.Now) { Read = true });
                return Results.Json(new { ok = true });
            }
        });

        group.MapPost("/feedback_resolve", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            lock (store.Gate)
            {
                if (Own(store, user, Id(body)) is not { } s) return Fail("会话不存在", "not_found");
                s.Resolved = true;
                return Results.Json(new { ok = true });
            }
        });

        group.MapPost("/feedback_session_delete", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            lock (store.Gate)
            {
                if (Own(store, user, Id(body)) is not { } s) return Fail("会话不存在", "not_found");
                s.Deleted = true;
                return Results.Json(new { ok = true });
            }
        });

        group.MapPost("/feedback_unread", (HttpContext http) =>
        {
            if (Caller(http, store, out _) is not { } user) return Unauthorized();
            lock (store.Gate)
                return Results.Json(new { ok = true, count = store.Feedback.Where(s => s.Owner == user && !s.Deleted).Sum(s => s.Messages.Count(m => !m.Read)) });
        });
    }

    private static FeedbackSession? Own(Store store, User user, int id)
        => store.Feedback.FirstOrDefault(s => s.Id == id && s.Owner == user && !s.Deleted);
}

public sealed partial class Store
{
    public readonly List<FeedbackSession> Feedback = new();
    public readonly Dictionary<string, (byte[] Bytes, string Type)> Uploads = new(StringComparer.Ordinal);
}

public sealed class FeedbackSession(int id, User owner, string title)
{
    public int Id { get; } = id;
    public User Owner { get; } = owner;
    public string Title { get; } = title;
    public bool Resolved { get; set; }
    public bool Deleted { get; set; }
    public List<FeedbackMessage> Messages { get; } = new();
}

public sealed record FeedbackMessage(string From, string Content, string[] Images, DateTime At)
{
    public bool Read { get; set; }
}
