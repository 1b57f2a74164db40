using System.IO;
using System.Net.Http;
using ObneTec.Client.Services;

namespace ObneTec.Client.Tools;

/// <summary>
/// 云端模板包的本机副本：本机用户模板目录（<see cref="NativeTemplateLibrary"/> 的候选根之一）还没有
/// templates.fgpack / style_lib.fgpack 时，从更新服务器的 templates/ 取回。包是加密的，这里只下载、不解读；
/// 取不到只记日志，本机已有的模板来源照常加载。
/// </summary>
public static class NativeTemplateRemote
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string LocalDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱", "templates");

    public static async Task EnsureLocalAsync(Action<string>? log, CancellationToken ct)
    {
        foreach (var name in new[] { "templates.fgpack", "style_lib.fgpack" })
        {
            var target = Path.Combine(LocalDirectory, name);
            if (File.Exists(target) && new FileInfo(target).Length > 0) continue;
            try
            {
                var bytes = await Http.GetByteArrayAsync(OnlineApi.UpdateBaseUrl + "/templates/" + name, ct).ConfigureAwait(false);
                Directory.CreateDirectory(LocalDirectory);
                // Written beside the target first, so a broken download never leaves a half pack.
                await File.WriteAllBytesAsync(target + ".part", bytes, ct).ConfigureAwait(false);
                File.Move(target + ".part", target, true);
                log?.Invoke("已取回云端模板包：" + name);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                or TaskCanceledException && !ct.IsCancellationRequested)
            {
                log?.Invoke("云端模板包暂不可取（" + name + "），使用本机已有的模板来源。");
            }
        }
    }
}
