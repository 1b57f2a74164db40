using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandIn;

/// <summary>
/// The share-link proxy, under /share: POST /share/doubao_wm {url, session_token} resolves a share link to a
/// watermark-free video that the stand-in itself generates and serves under /share/media. Its media links point at
/// this loopback server, so the client's own check (external HTTPS only) refuses them.
/// </summary>
public static class ShareProxy
{
    // The price the client shows for doubao_wm when client_config names none.
    private const long Price = 10;

    public static void Map(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/doubao_wm", async (HttpContext http) =>
        {
            using var body = await JsonDocument.ParseAsync(http.Request.Body);
            string Str(string name) => body.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            if (store.BySession(Str("session_token")) is not { } user)
                return Results.Json(new { ok = false, error = "登录已失效" }, statusCode: 401);
            if (!Uri.TryCreate(Str("url"), UriKind.Absolute, out var share) || share.Scheme is not ("http" or "https"))
                return Results.Json(new { ok = false, error = "分享链接无效" });
            if (!store.TryCharge(user, Price, "豆包去水印"))
                return Results.Json(new { ok = false, error = "积分不足", code = "insufficient_points" });
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(share.AbsoluteUri)))[..16].ToLowerInvariant();
            var video = $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}/share/media/{id}.mp4";
            return Results.Json(new { ok = true, video_url = video, points = user.Points, raw = new { source = share.AbsoluteUri } });
        });
        // A minimal MP4: an ftyp box and a free box that names the media.
        group.MapGet("/media/{name}", (string name) =>
        {
            var free = Encoding.UTF8.GetBytes(name);
            var bytes = new List<byte>();
            void Box(string type, byte[] payload)
            {
                var size = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(size, 8 + payload.Length);
                bytes.AddRange(size);
                bytes.AddRange(Encoding.ASCII.GetBytes(type));
                bytes.AddRange(payload);
            }
            Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\u0002\0isommp42"));
            Box("free", free);
            return Results.Bytes(bytes.ToArray(), "video/mp4");
        });
    }
}
