using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ObneTec.Client.Services;

/// <summary>Checks a media download address before any byte is fetched.</summary>
public static class NativeMediaService
{
    /// <summary>
    /// Resolves the address's host and refuses it unless every address it resolves to is public, so a
    /// DNS name can't lead the download to this machine or the local network. Returns the host and
    /// the first address.
    /// </summary>
    public static (string Host, string Ip) EnsureDownloadText(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            throw new NativeMediaException("视频地址不是安全 HTTPS 外部地址。", "unsafe_video_url");
        IPAddress[] addresses;
        try { addresses = IPAddress.TryParse(uri.IdnHost.Trim('[', ']'), out var literal) ? [literal] : Dns.GetHostAddresses(uri.IdnHost); }
        catch (SocketException) { throw new NativeMediaException("视频地址的域名无法解析。", "video_http_error"); }
        if (addresses.Length == 0 || addresses.Any(a => !IsPublic(a)))
            throw new NativeMediaException("视频地址不是安全 HTTPS 外部地址。", "unsafe_video_url");
        return (uri.IdnHost, addresses[0].ToString());
    }

    private static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var b = address.GetAddressBytes();
        if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast || address.Equals(IPAddress.IPv6Any)) return false;
        if (b.Length == 16) return (b[0] & 0xfe) != 0xfc;
        return !(b[0] is 0 or 10 or 127 || b[0] >= 224 || (b[0] == 169 && b[1] == 254) || (b[0] == 192 && b[1] == 168)
            || (b[0] == 172 && b[1] is >= 16 and <= 31) || (b[0] == 100 && b[1] is >= 64 and <= 127));
    }
}

/// <summary>Diagnostics text that is safe to log or show.</summary>
public static class NativeDiagnostics
{
    private static readonly Regex Query = new(@"(https?://[^\s?#""']+)[?#][^\s""']*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Secret = new(@"\b(token|session_token|key|api_key|sig|signature|password|pwd)(\s*[=:]\s*)[^\s&,;""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Drops URL queries and fragments and masks key=value secrets; signed media links carry their credentials there.</summary>
    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return Secret.Replace(Query.Replace(text, "$1?…"), "$1$2***");
    }
}

/// <summary>Deletes a temporary file when the scope ends, unless it was moved away first.</summary>
public sealed class DeleteOnExitHandle(string path) : IDisposable
{
    public void Dispose()
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Write("media", "临时文件未能删除：" + Path.GetFileName(path)); }
    }
}
