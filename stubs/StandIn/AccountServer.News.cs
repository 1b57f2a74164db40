using System.Text.Json;

namespace StandIn;

/// <summary>
/// Site news (/site_news, /site_news_detail) from the stand-in's own small set of articles, and the unsigned media
/// path (/media) that serves their pictures and the feedback uploads.
/// </summary>
public static partial class AccountServer
{
    private sealed record Article(int Id, string Title, string Summary, DateTime Published, (string T, string Text)[] Blocks);

    private static readonly DateTime Started = DateTime.Now;

    // Image blocks name a picture of the media path; their URL is made absolute from the request's host.
    private static readonly Article[] Articles =
    [
        new(1, "欢迎使用电商工具箱", "新用户必读：积分、签到与反馈", Started.AddDays(-3),
            [("h", "积分怎么用"), ("p", "每次生成图片或文本会按页面标注扣除积分，余额显示在窗口右上角。"),
             ("img", "news-1.png"), ("h", "每日福利"), ("p", "福利中心每天可签到一次，连续签到 15 天、30 天另有奖励。")]),
        new(2, "反馈通道上线", "遇到问题可在「反馈」里提交并附截图", Started.AddDays(-1),
            [("p", "在主窗口顶部点「反馈」即可新建会话，客服回复后会显示未读数。"), ("img", "news-2.png")]),
    ];

    private static string MediaUrl(HttpContext http, string name) => $"{http.Request.Scheme}://{http.Request.Host}/media/{name}";

    private static void MapNews(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/site_news", (HttpContext http) =>
        {
            if (Caller(http, store, out _) is null) return Unauthorized();
            return Results.Json(new
            {
                ok = true,
                rows = Articles.OrderByDescending(a => a.Published)
                    .Select(a => new { id = a.Id, title = a.Title, summary = a.Summary, published_at = a.Published.ToString(Stamp) }),
            });
        });

        group.MapPost("/site_news_detail", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is null) return Unauthorized();
            var id = body.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.TryGetInt32(out var n) ? n : 0;
            if (Articles.FirstOrDefault(a => a.Id == id) is not { } article) return Fail("文章不存在或未发布", "not_found");
            return Results.Json(new
            {
                ok = true,
                row = new
                {
                    title = article.Title,
                    published_at = article.Published.ToString(Stamp),
                    blocks = article.Blocks.Select(b => b.T == "img"
                        ? (object)new { t = b.T, url = MediaUrl(http, b.Text) }
                        : new { t = b.T, text = b.Text }),
                },
            });
        });
    }

    /// <summary>Unsigned GETs of the news pictures (drawn here) and of the feedback uploads.</summary>
    public static void MapMedia(RouteGroupBuilder media, Store store)
    {
        media.MapGet("/{name}", (string name) =>
        {
            if (name.StartsWith("news-") && name.EndsWith(".png") && int.TryParse(name[5..^4], out var id) && Articles.Any(a => a.Id == id))
                return Results.Bytes(Png.Solid(320, 180, (byte)(40 + 60 * id), 150, 200), "image/png");
            lock (store.Gate)
                return store.Uploads.TryGetValue(name, out var file) ? Results.Bytes(file.Bytes, file.Type) : Results.NotFound();
        });
    }
}
