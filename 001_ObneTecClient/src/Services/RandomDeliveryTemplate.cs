/*
 * Copies the embedded default JPEG template to a file in the roaming app data folder, or a given
 * directory, and returns its path. It returns null on any failure or when the resource is absent.
 */
using System.IO;
using System.Reflection;

namespace ObneTec.Client.Services;

// 从 embedded resources 释出"默认发货模板"到
// %APPDATA%\AI工具箱\
internal static class RandomDeliveryTemplate
{
    internal static string? ExtractEmbedded(string? targetDirectory = null)
    {
        try
        {
            string dir = targetDirectory
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "AI工具箱");
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, "随机发货默认模板.jpg");
            // An existing file over 10 KB counts as already extracted and is returned as is.
            if (File.Exists(target) && new FileInfo(target).Length > 10 * 1024) return target;
            using var stream = typeof(RandomDeliveryTemplate).Assembly.GetManifestResourceStream("ObneTec.Client.Assets.random_delivery_default.jpg");
            if (stream is null) return null;
            // The resource is written to a uniquely named temp file first and moved into place
            // only after the copy completes.
            string temp = target + ".tmp_" + Guid.NewGuid().ToString("N");
            try
            {
                using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    stream.CopyTo(file);
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
            // Reports the path only if the file actually exists after the move.
            return File.Exists(target) ? target : null;
        }
        catch { return null; }
    }
}
