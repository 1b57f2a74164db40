using System.Security.Cryptography;

namespace StandIn;

/// <summary>
/// The update server, under /update: the manifest (version, notes, files with SHA-256 and size) and version.json are
/// computed from a folder of releases, and its files are served. The folder (STANDIN_UPDATE_DIR, else
/// STANDIN_DATA/update) holds one subfolder per version, beta ones under beta/; "&lt;version&gt;.notes.txt" beside a
/// version folder gives its notes.
/// </summary>
public static partial class UpdateServer
{
    private static string Root => Environment.GetEnvironmentVariable("STANDIN_UPDATE_DIR")
        ?? Path.Combine(Environment.GetEnvironmentVariable("STANDIN_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data"), "update");

    public static void Map(RouteGroupBuilder group)
    {
        group.MapGet("/manifest.json", (HttpRequest req) => Manifest(req, ""));
        group.MapGet("/beta/manifest.json", (HttpRequest req) => Manifest(req, "beta"));
        group.MapGet("/version.json", (HttpRequest req) =>
        {
            var newest = Newest(Root);
            return newest is null
                ? Results.NotFound()
                : Results.Json(new { version = newest.Name, notes = Notes(newest), url = $"{Base(req)}/index.html" });
        });
        group.MapGet("/index.html", () => Results.Content(
            "<html><body><h1>下载</h1>" + string.Join("", (Newest(Root) is { } v ? new[] { v.Name } : []).Select(n => $"<p>v{n}</p>")) + "</body></html>",
            "text/html; charset=utf-8"));
        group.MapGet("/files/{**path}", (string path) =>
        {
            var full = Path.GetFullPath(Path.Combine(Root, path));
            return full.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)
                ? Results.File(full, "application/octet-stream")
                : Results.NotFound();
        });
        MapModels(group);
        MapPddRuntime(group);
    }

    static partial void MapModels(RouteGroupBuilder group);

    private static string Base(HttpRequest req) => $"{req.Scheme}://{req.Host}{req.PathBase}/update";

    private static IResult Manifest(HttpRequest req, string channel)
    {
        var newest = Newest(Path.Combine(Root, channel));
        if (newest is null) return Results.NotFound();
        var files = newest.EnumerateFiles("*", SearchOption.AllDirectories)
            .OrderBy(f => f.FullName, StringComparer.Ordinal)
            .Select(f =>
            {
                var rel = Path.GetRelativePath(newest.FullName, f.FullName).Replace('\\', '/');
                var served = Path.GetRelativePath(Root, f.FullName).Replace('\\', '/');
                using var stream = f.OpenRead();
                return new
                {
                    path = rel,
                    url = $"{Base(req)}/files/{string.Join('/', served.Split('/').Select(Uri.EscapeDataString))}",
                    sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                    size = f.Length,
                };
            })
            .ToList();
        return Results.Json(new { version = newest.Name, notes = Notes(newest), files });
    }

    // The highest version folder; names that are no version are passed over.
    private static DirectoryInfo? Newest(string dir) =>
        Directory.Exists(dir)
            ? new DirectoryInfo(dir).EnumerateDirectories()
                .Where(d => Version.TryParse(d.Name, out _))
                .MaxBy(d => Version.Parse(d.Name))
            : null;

    private static string Notes(DirectoryInfo version)
    {
        var file = Path.Combine(version.Parent!.FullName, version.Name + ".notes.txt");
        return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
    }
}
