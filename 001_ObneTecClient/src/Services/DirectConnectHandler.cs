/*
 * Builds SocketsHttpHandler instances that connect each mapped host to a fixed IP instead of
 * resolving it, while TLS still uses the host name for SNI and certificate checks. Create looks
 * the host up in the static map. Its connect callback and certificate callback both capture that
 * host and its IP. GetDirectIp and SupportedHosts read the same map.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ObneTec.Client.Services;

/// <summary>
/// 按已知主机直连固定 IP 的 HttpClient 处理器：连接阶段不走 DNS，直接连配置好的 IP，
/// TLS 仍以原主机名做 SNI 和证书校验。
/// </summary>
internal static class DirectConnectHandler
{
    /// <summary>
    /// Uses the default string comparer, so host lookups are ordinal and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> DirectIpMap = new()
    {
        ["api.shop-toolbox.example"] = "203.0.113.10"
    };

    /// <summary>
    /// A snapshot of the keys taken once when the type initializes.
    /// </summary>
    public static IReadOnlyList<string> SupportedHosts { get; } = DirectIpMap.Keys.ToArray();

    public static SocketsHttpHandler Create(string targetHost)
    {
        // An unmapped host throws instead of falling back to normal DNS resolution.
        if (!DirectIpMap.TryGetValue(targetHost, out var directIp))
            throw new ArgumentException("未配置 " + targetHost + " 的直连 IP", nameof(targetHost));

        return new SocketsHttpHandler
        {
            UseProxy = false,
            Proxy = null,
            UseCookies = false,
            AllowAutoRedirect = false,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromSeconds(110),
            SslOptions = new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                CertificateRevocationCheckMode = X509RevocationMode.Online,
                RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(Uri.UriSchemeHttps, targetHost).Uri);
                    return RequestSigner.ValidateServerCertificate(
                        request,
                        cert != null ? new X509Certificate2(cert) : null,
                        chain,
                        errors);
                }
            },
            // 连接时绕开 DNS，直接连该主机配置的 IP，并给连接加 10s 超时。
            ConnectCallback = async (context, ct) =>
            {
                // Parsed on every new connection, so a malformed map entry throws here at connect
                // time, not in Create.
                var address = IPAddress.Parse(directIp);
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                try
                {
                    using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await socket.ConnectAsync(address, context.DnsEndPoint.Port, connectTimeout.Token).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
    }

    public static string? GetDirectIp(string host)
    {
        // Returns null for unmapped hosts, whereas Create throws for them.
        if (!DirectIpMap.TryGetValue(host, out var ip)) return null;
        return ip;
    }
}
