using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>
/// The request signature itself is checked by the stand-in on every call of the other tests; this one covers the reply's
/// signature, which the stand-in always gets right.
/// </summary>
public class RequestSignerTests
{
    private static string Hmac(string message)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes("<request-signing-secret>"));
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }

    private static string Sha(byte[] body) => Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();

    [Fact]
    public void ResponseSignatureIsCheckedAgainstTheRequestNonceAndBody()
    {
        var body = Encoding.UTF8.GetBytes("{\"ok\":true}");
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://x.example/api/profile");
        RequestSigner.Sign(req, Array.Empty<byte>());
        var ts = req.Headers.GetValues("X-Sig-Ts").Single();
        var nonce = req.Headers.GetValues("X-Sig-Nonce").Single();
        using var resp = new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = req };
        // No signature header: older endpoints pass.
        Assert.True(RequestSigner.VerifyResponse(resp, body));
        resp.Headers.Add("X-Resp-Sig", Hmac($"resp|{Sha(body)}|{ts}|{nonce}"));
        Assert.True(RequestSigner.VerifyResponse(resp, body));
        Assert.False(RequestSigner.VerifyResponse(resp, Encoding.UTF8.GetBytes("{\"ok\":false}")));
    }
}
