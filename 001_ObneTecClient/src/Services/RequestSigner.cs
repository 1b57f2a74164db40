/*
 * Signs outgoing HTTP requests and checks signed responses with HMAC-SHA256 under one shared key,
 * and pins server public keys for listed hosts. Sign must run on the request before sending,
 * because VerifyResponse rebuilds the expected signature from the timestamp and nonce headers on
 * resp.RequestMessage. ValidateServerCertificate has the shape of an HttpClientHandler server
 * certificate callback and adds SPKI hash checks only for pinned hosts.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ObneTec.Client.Services;

// Request signing + cert pinning:
//   signature = HMAC_SHA256( "v1|{METHOD}|{ts}|{nonce}|{sha256hex(body)}" )
internal static class RequestSigner
{
    public const long TsWindowSeconds = 300;

    /// <summary>
    /// The HMAC key, used for both request signing and response verification.
    /// </summary>
    private static readonly byte[] SecretBytes = Encoding.UTF8.GetBytes("<request-signing-secret>");

    /// <summary>
    /// Each pinned host lists lowercase hex SHA-256 hashes of accepted SubjectPublicKeyInfo blobs;
    /// a certificate passes if any chain element matches one.
    /// </summary>
    private static readonly (string Host, string[] Pins)[] PinnedHosts =
    {
        ("www.shop-tools.example", new[]
        {
            "a3c4fb04129300569ca66d1e137c42c33627d0ef1d90318e33a03efef62915cc",
            "5add990be204dc2a5fea145f9689079f1c9947e643f364ea1648f5fdf9989dd7"
        }),
        ("gpt.shop-tools.example", new[]
        {
            "bdc7e9f5ed856d8af39a520223485a9e5587ed829e3c3db8028aee53d7616bb4",
            "6ebcefb4210b088654a38b03fea3d7d1c711b4fb1ddc363a45f9b1a4e53da01e"
        }),
        ("api.shop-tools.example", new[]
        {
            "6f1cbef3f0a8cbd158cae3c1433a6d87542be7aa412047462536643023914bc9",
            "b3fb5d00e994cddf2cc9a4eea9f806bc5727e83cc0e4299bf956f2d524fe5376"
        })
    };

    private static string Sha256Hex(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static string HmacHex(string message)
    {
        using var h = new HMACSHA256(SecretBytes);
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }

    /// <summary>Attach X-Sig-Ts / X-Sig-Nonce / X-Sig to an outgoing request.</summary>
    public static void Sign(HttpRequestMessage req, byte[] bodyBytes)
    {
        // Unix seconds as a decimal string; the same text goes into the header and the signed
        // message.
        string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        Span<byte> nb = stackalloc byte[16];
        RandomNumberGenerator.Fill(nb);
        // 16 random bytes become a 32-char lowercase hex nonce.
        string nonce = Convert.ToHexString(nb).ToLowerInvariant();
        // A null body is hashed as empty, matching the handling in VerifyResponse.
        string sha = Sha256Hex(bodyBytes ?? Array.Empty<byte>());
        // Example message: "v1|POST|{ts}|{32 hex nonce}|{64 hex body hash}", whose HMAC is sent as
        // 64 lowercase hex chars.
        string sig = HmacHex($"v1|{req.Method}|{ts}|{nonce}|{sha}");
        req.Headers.TryAddWithoutValidation("X-Sig-Ts", ts);
        req.Headers.TryAddWithoutValidation("X-Sig-Nonce", nonce);
        req.Headers.TryAddWithoutValidation("X-Sig", sig);
    }

    /// <summary>
    /// 服务器响应签名校验。防止中链被嗅探 token 后伪造 data 返回值(例如
    /// "ip_banned":false 让客户端放行)。校验串:
    /// HMAC("resp|{sha256hex(body)}|{xSigTs}|{xSigNonce}").
    /// 响应不带签名或签名为空 -> 放行(兼容旧接口);请求缺少 ts/nonce 或校验失败 -> 校验失败.
    /// </summary>
    public static bool VerifyResponse(HttpResponseMessage resp, byte[] bodyBytes)
    {
        // A missing or empty X-Resp-Sig header passes, per the summary above.
        if (!resp.Headers.TryGetValues("X-Resp-Sig", out var sigVals)) return true;
        string sig = string.Join(",", sigVals ?? Array.Empty<string>());
        if (string.IsNullOrEmpty(sig)) return true;

        string tsIn = "";
        string nonceIn = "";
        // The timestamp and nonce come from the request this response answers, joined with commas
        // if the header has several values.
        if (resp.RequestMessage?.Headers.TryGetValues("X-Sig-Ts", out var tsVals) == true)
            tsIn = string.Join(",", tsVals ?? Array.Empty<string>());
        if (resp.RequestMessage?.Headers.TryGetValues("X-Sig-Nonce", out var nVals) == true)
            nonceIn = string.Join(",", nVals ?? Array.Empty<string>());
        // A signed response to a request without ts or nonce fails.
        if (tsIn.Length == 0 || nonceIn.Length == 0) return false;

        string sha = Sha256Hex(bodyBytes ?? Array.Empty<byte>());
        string need = HmacHex($"resp|{sha}|{tsIn}|{nonceIn}");
        // Comparison is case-sensitive, so the server must send lowercase hex.
        return FixedTimeEqualsHex(need, sig);
    }

    private static bool FixedTimeEqualsHex(string a, string b)
    {
        if (a.Length != b.Length) return false;
        int diff = 0;
        // ORing every XOR keeps the loop length independent of where the first mismatch is; only a
        // length mismatch returns early.
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    private static string? SpkiSha256(X509Certificate2 cert)
    {
        // Any export or hash failure yields null, which never matches a pin.
        try { return Convert.ToHexString(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant(); }
        catch { return null; }
    }

    /// <summary>
    /// Certificate + public-key pinning on top of the normal chain validation.
    /// Policy errors -> reject.
    /// </summary>
    public static bool ValidateServerCertificate(HttpRequestMessage req,
                                                 X509Certificate2? cert,
                                                 X509Chain? chain,
                                                 SslPolicyErrors errors)
    {
        string? host = req.RequestUri?.Host;
        // With no host to look up, only standard chain validation decides.
        if (string.IsNullOrEmpty(host)) return errors == SslPolicyErrors.None;

        string[]? pins = null;
        foreach (var (h, p) in PinnedHosts)
        {
            if (string.Equals(h, host, StringComparison.OrdinalIgnoreCase)) { pins = p; break; }
        }
        // Hosts outside the pin list get standard validation only.
        if (pins == null) return errors == SslPolicyErrors.None;

        // A pinned host must also pass standard validation and supply both certificate and chain.
        if (errors != SslPolicyErrors.None || cert == null || chain == null) return false;

        string? leaf = SpkiSha256(cert);
        if (leaf != null && Array.IndexOf(pins, leaf) >= 0) return true;

        // Falls back to every chain element, so a matching intermediate or root pin also passes.
        foreach (var e in chain.ChainElements)
        {
            string? pub = SpkiSha256(e.Certificate);
            if (pub != null && Array.IndexOf(pins, pub) >= 0) return true;
        }
        return false;
    }
}
