using System.IO.Compression;
using System.Security.Cryptography;

namespace StandIn;

/// <summary>
/// The shop mover's runtime download, under /update/pdd_move: runner.json names the version (the content's hash)
/// and the zip, which is packed from the stand-in runtime (stubs/PddRuntime, copied beside the stand-in).
/// </summary>
public static partial class UpdateServer
{
    private static void MapPddRuntime(RouteGroupBuilder group)
    {
        group.MapGet("/pdd_move/runner.json", () =>
        {
            var zip = PackRuntime();
            var hash = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
            return Results.Json(new { version = hash[..12], url = "runner.zip", sha256 = hash, size = zip.Length });
        });
        group.MapGet("/pdd_move/runner.zip", () => Results.File(PackRuntime(), "application/zip", "runner.zip"));
    }

    // Entries in a fixed order with a fixed time, so the same scripts always pack to the same bytes.
    private static byte[] PackRuntime()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "PddRuntime");
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(f => !f.Contains("__pycache__")).OrderBy(f => f, StringComparer.Ordinal))
            {
                var entry = archive.CreateEntry(Path.GetRelativePath(folder, file).Replace('\\', '/'));
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var output = entry.Open();
                using var input = File.OpenRead(file);
                input.CopyTo(output);
            }
        return buffer.ToArray();
    }
}
