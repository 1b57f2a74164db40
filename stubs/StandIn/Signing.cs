using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandIn;

/// <summary>
/// The client's request signature: X-Sig = HMAC-SHA256("v1|METHOD|ts|nonce|sha256hex(body)"), within five minutes.
/// A request without a valid signature is refused; replies carry X-Resp-Sig, which the client checks.
/// </summary>
public static class Signing
{
    private static readonly byte[] Secret = Encoding.UTF8.GetBytes("<request-signing-secret>");

    private static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();

    private static string Hmac(string message) => Hex(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(message)));

    /// <summary>Reads the body once, checks the signature and keeps the body for the handler (<see cref="Json"/>).</summary>
    public static async ValueTask<object?> Filter(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        var body = buffer.ToArray();
        http.Items["body"] = body;
        var ts = http.Request.Headers["X-Sig-Ts"].ToString();
        var nonce = http.Request.Headers["X-Sig-Nonce"].ToString();
        var sig = http.Request.Headers["X-Sig"].ToString();
        var fresh = long.TryParse(ts, out var seconds) && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) <= 300;
        var expected = Hmac($"v1|{http.Request.Method}|{ts}|{nonce}|{Hex(SHA256.HashData(body))}");
        if (!fresh || nonce.Length == 0 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(sig)))
            return Results.Json(new { ok = false, code = "bad_signature", error = "请求签名无效" }, statusCode: 401);
        var result = await next(context);
        // Signs the reply body the way the client checks it: HMAC("resp|sha256hex(body)|ts|nonce").
        return result is IResult reply ? new SignedResult(reply, ts, nonce) : result;
    }

    /// <summary>The request's JSON body (an empty object when there is none).</summary>
    public static JsonElement Json(HttpContext http)
    {
        var body = http.Items["body"] as byte[] ?? Array.Empty<byte>();
        if (body.Length == 0) return JsonDocument.Parse("{}").RootElement;
        try { return JsonDocument.Parse(body).RootElement; }
        catch (JsonException) { return JsonDocument.Parse("{}").RootElement; }
    }

    private sealed class SignedResult(IResult inner, string ts, string nonce) : IResult
    {
        public async Task ExecuteAsync(HttpContext http)
        {
            var original = http.Response.Body;
            using var buffer = new MemoryStream();
            http.Response.Body = buffer;
            await inner.ExecuteAsync(http);
            http.Response.Body = original;
            var bytes = buffer.ToArray();
            http.Response.Headers["X-Resp-Sig"] = Hmac($"resp|{Hex(SHA256.HashData(bytes))}|{ts}|{nonce}");
            http.Response.ContentLength = bytes.Length;
            await original.WriteAsync(bytes);
        }
    }
}
