/*
 * Loads template references from encrypted zip packs and from plaintext JSON or folder sources,
 * merges them, and reports which styles have both main and detail references. LoadAsync runs Load
 * on a thread-pool task and turns local I/O, format and crypto exceptions into an empty snapshot
 * with one message. Load picks the pack files, gets a 32-byte key, and hands each pack to
 * ReadPack. ReadPack decrypts the pack's manifest and images with AES-GCM and writes the images to
 * a cache folder named after the pack's SHA-256. Plaintext sources are added after the packs, and
 * references are deduplicated by full path. Local failures caught along the way become warnings
 * instead of ending the load.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>Encrypted + plaintext template reader. It never invokes Python and never returns a blank reference.</summary>
public sealed class NativeTemplateLibrary
{
    /// <summary>
    /// ReadEmbeddedKey reads this resource only when neither a key provider nor a protected key
    /// file is configured.
    /// </summary>
    private const string EmbeddedKeyResourceName = "ObneTec.Client.Assets.template_pack.key";
    /// <summary>
    /// Read cap of 16 MiB, used both for the encrypted manifest text and for a plaintext
    /// templates.json.
    /// </summary>
    private const int ManifestLimit = 16 * 1024 * 1024;
    /// <summary>
    /// Cap of 64 MiB for each image entry read from a pack, before decryption.
    /// </summary>
    private const int ImageLimit = 64 * 1024 * 1024;
    /// <summary>
    /// 512 MiB budget used twice: for the sum of declared entry sizes in a pack, and for the
    /// running total of image bytes extracted from it.
    /// </summary>
    private const long PackLimit = 512L * 1024 * 1024;
    public const string AutomaticStyle = "自动匹配（按产品名）";

    private readonly NativeTemplateLibraryOptions _options;

    public NativeTemplateLibrary(NativeTemplateLibraryOptions? options = null)
    {
        // With no options, only the default candidate roots and the embedded key are used.
        _options = options ?? new NativeTemplateLibraryOptions();
    }

    /// <summary>
    /// The token is passed both to Task.Run and into Load, and OperationCanceledException is not
    /// treated as local by IsLocal. Cancellation therefore ends the task as cancelled instead of
    /// producing the fallback snapshot.
    /// </summary>
    public Task<NativeTemplateLibrarySnapshot> LoadAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            try
            {
                return Load(ct);
            }
            catch (Exception ex) when (IsLocal(ex))
            {
                // Fallback snapshot: nothing is marked decrypted, and StyleStatuses keeps its
                // empty default, so the executable counts are zero.
                return new NativeTemplateLibrarySnapshot(
                    Array.Empty<NativeTemplateReference>(),
                    Array.Empty<NativeTemplateReference>(),
                    Array.Empty<string>(),
                    false,
                    "模板加载失败",
                    new[] { SafeMessage(ex) });
            }
        }, ct);

    /// <summary>
    /// Missing keys become "" rather than null, and Load treats whitespace as unset. Values are
    /// trimmed, then stripped of surrounding quotes: `  "D:\t.fgpack" ` becomes D:\t.fgpack. No key
    /// provider is set here.
    /// </summary>
    public static NativeTemplateLibraryOptions OptionsFromFields(IReadOnlyDictionary<string, string> fields)
    {
        string Value(string name) =>
            fields.TryGetValue(name, out var raw) ? raw?.Trim().Trim('"') ?? "" : "";

        return new NativeTemplateLibraryOptions
        {
            RootDirectory = Value("模板库目录"),
            TemplatesPackPath = Value("templates.fgpack"),
            StylePackPath = Value("style_lib.fgpack"),
            PlainTemplateJsonPath = Value("templates.json"),
            PlainStyleDirectory = Value("明文风格目录"),
            ProtectedKeyFilePath = Value("旧钥保护文件")
        };
    }

    private NativeTemplateLibrarySnapshot Load(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var warnings = new List<string>();
        // These checks only add warnings. A missing explicit file also makes FirstExisting return
        // null without trying the default roots.
        foreach (var explicitFile in new[] { _options.TemplatesPackPath, _options.StylePackPath, _options.PlainTemplateJsonPath }.OfType<string>().Where(p => !string.IsNullOrWhiteSpace(p)))
            if (!File.Exists(explicitFile)) warnings.Add("指定模板文件不存在：" + Path.GetFileName(explicitFile));
        if (!string.IsNullOrWhiteSpace(_options.RootDirectory) && !Directory.Exists(_options.RootDirectory))
            warnings.Add("指定模板库目录不存在。");
        if (!string.IsNullOrWhiteSpace(_options.PlainStyleDirectory) && !Directory.Exists(_options.PlainStyleDirectory))
            warnings.Add("指定明文风格目录不存在。");

        // Distinct keeps first-seen order, so an explicit root stays ahead of the built-in
        // locations.
        var roots = CandidateRoots().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An explicit path wins outright; otherwise the first non-empty file found under the roots
        // is used.
        var templatesPack = FirstExisting(_options.TemplatesPackPath,
            roots.Select(r => Path.Combine(r, "templates.fgpack")));
        var stylePack = FirstExisting(_options.StylePackPath,
            roots.Select(r => Path.Combine(r, "style_lib.fgpack")));

        var main = new List<NativeTemplateReference>();
        var detail = new List<NativeTemplateReference>();
        var styles = new List<string>();
        var sourceNames = new List<string>();
        var decrypted = false;
        // Whatever key is obtained is zeroed in the finally block once both packs have been tried.
        byte[]? key = null;
        try
        {
            if (stylePack is not null || templatesPack is not null)
            {
                try
                {
                    // Key sources are tried in order: provider, then DPAPI file, then embedded
                    // resource. The provider's result is copied by ToArray, so zeroing the key
                    // later does not touch the caller's array.
                    if (_options.ProtectedKeyProvider is not null)
                        key = _options.ProtectedKeyProvider()?.ToArray();
                    else if (!string.IsNullOrWhiteSpace(_options.ProtectedKeyFilePath))
                    {
                        using var stream = File.OpenRead(_options.ProtectedKeyFilePath);
                        // The protected blob is read with a 64 KiB cap. CurrentUser scope means
                        // only the same Windows user can unprotect it.
                        var protectedKey = ReadAll(stream, 64 * 1024, ct);
                        try { key = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser); }
                        finally { CryptographicOperations.ZeroMemory(protectedKey); }
                    }
                    else
                        key = ReadEmbeddedKey(ct);
                }
                catch (Exception ex) when (IsLocal(ex)) { warnings.Add("本地模板钥匙读取失败：" + SafeMessage(ex)); }

                // AesGcm needs a 16, 24 or 32 byte key; anything other than 32 bytes skips every
                // pack with a single warning.
                if (key is null || key.Length != 32)
                    warnings.Add("发现 fgpack，但没有可用的32字节内嵌模板资源、key provider 或 CurrentUser DPAPI 文件。不会读取旧 Python 内核、获取私钥或管理API；请检查原生发布资源或显式提供器。");
                else
                {
                    // The style pack is read before the templates pack. decrypted becomes true
                    // once any pack reads without throwing, even if that pack reported per-image
                    // errors.
                    foreach (var pack in new[] { stylePack, templatesPack }.OfType<string>())
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            var data = ReadPack(pack, key, ct);
                            main.AddRange(data.Main);
                            detail.AddRange(data.Detail);
                            styles.AddRange(data.Styles);
                            warnings.AddRange(data.Errors.Select(e => Path.GetFileName(pack) + "：" + e));
                            decrypted = true;
                            sourceNames.Add(Path.GetFileName(pack));
                        }
                        catch (Exception ex) when (IsLocal(ex)) { warnings.Add(Path.GetFileName(pack) + " 解密/解包失败：" + SafeMessage(ex)); }
                    }
                }
            }
        }
        finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }

        // Lookup order is the explicit path, then <root>/03_主图模板库/templates.json for every root,
        // then <root>/templates.json for every root.
        var plainTemplateJson = FirstExisting(_options.PlainTemplateJsonPath,
            roots.Select(r => Path.Combine(r, "03_主图模板库", "templates.json")),
            roots.Select(r => Path.Combine(r, "templates.json")));
        // FirstDirectory only needs the directory to exist; an empty folder is still chosen.
        var plainStyleDirectory = FirstDirectory(_options.PlainStyleDirectory,
            roots.Select(r => Path.Combine(r, "02_风格库", "按风格")),
            roots.Select(r => Path.Combine(r, "按风格")));
        if (plainTemplateJson is not null)
        {
            try
            {
                var tpls = ReadPlainTemplates(plainTemplateJson, ct);
                main.AddRange(tpls);
                styles.AddRange(tpls.Select(t => t.Style));
                sourceNames.Add("明文 templates.json");
            }
            catch (Exception ex) when (IsLocal(ex)) { warnings.Add("明文主图模板库读取失败：" + SafeMessage(ex)); }
        }
        if (plainStyleDirectory is not null)
        {
            try
            {
                var details = ReadPlainDetails(plainStyleDirectory, ct);
                detail.AddRange(details);
                styles.AddRange(details.Select(t => t.Style));
                sourceNames.Add("明文风格目录");
            }
            catch (Exception ex) when (IsLocal(ex)) { warnings.Add("明文详情图目录读取失败：" + SafeMessage(ex)); }
        }

        // Deduplication drops references whose file no longer exists and keeps the first reference
        // for each full path, so pack entries win over later plaintext duplicates.
        main = DistinctReferences(main);
        detail = DistinctReferences(detail);
        // Styles are also collected from the references themselves. A style named only in a pack's
        // "styles" list therefore still gets a status, with zero counts.
        styles.AddRange(main.Concat(detail).Select(t => t.Style));
        if (main.Count == 0) warnings.Add("没有可用主图模板；不会用空参考替代。");
        if (detail.Count == 0) warnings.Add("没有可用独立详情图参考；不会拿主图冒充详情模板。");

        // Style names are compared case-insensitively, both when deduplicating and when counting.
        // Example: a style with 2 main and 0 detail references gets status (2, 0, false) with the
        // missing-detail reason.
        var statuses = styles
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(s =>
            {
                var mainCount = main.Count(t => t.Style.Equals(s, StringComparison.OrdinalIgnoreCase));
                var detailCount = detail.Count(t => t.Style.Equals(s, StringComparison.OrdinalIgnoreCase));
                var executable = mainCount > 0 && detailCount > 0;
                var reason = mainCount == 0 && detailCount == 0
                    ? "缺主图和详情参考"
                    : mainCount == 0 ? "缺主图参考"
                    : detailCount == 0 ? "缺独立详情参考"
                    : "可执行";
                return new NativeTemplateStyleStatus(s, mainCount, detailCount, executable, reason);
            })
            .ToArray();
        if (!statuses.Any(s => s.IsExecutable))
            warnings.Add("没有同时具备真实主图与独立详情参考的可执行风格。");

        // Styles in the snapshot holds only executable styles, while StyleStatuses keeps every
        // style. Source joins the distinct source names with " + ", and duplicate warnings are
        // removed.
        return new(
            main.AsReadOnly(),
            detail.AsReadOnly(),
            Array.AsReadOnly(statuses.Where(s => s.IsExecutable).Select(s => s.Style).ToArray()),
            decrypted,
            sourceNames.Count == 0 ? "未找到合法模板来源" : string.Join(" + ", sourceNames.Distinct()),
            Array.AsReadOnly(warnings.Distinct().ToArray()))
        {
            StyleStatuses = Array.AsReadOnly(statuses)
        };
    }

    /// <summary>
    /// Any exception in the checks before the per-image loop aborts the whole pack, and Load
    /// catches it as one warning. Those checks cover unsafe or duplicate entry names, a missing
    /// manifest, bad base64 and failed decryption. Individual image failures only add to Errors.
    /// </summary>
    private static PackData ReadPack(string packPath, byte[] key, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(packPath);
        // The check uses the uncompressed sizes declared in the archive, so an oversized pack is
        // rejected before anything is extracted.
        if (archive.Entries.Count > 10_000 || archive.Entries.Sum(e => e.Length) > PackLimit)
            throw new InvalidDataException("模板包超过本地解包预算。");

        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // ArchiveName throws on unsafe names, and a case-insensitive duplicate name also
            // throws; either rejects the whole pack.
            var name = ArchiveName(entry.FullName);
            if (!entries.TryAdd(name, entry)) throw new InvalidDataException("模板包存在重复路径。");
        }

        if (!entries.TryGetValue("manifest.enc", out var manifestEntry))
            throw new InvalidDataException("fgpack 缺少 manifest.enc。");
        using var manifestBytes = manifestEntry.Open();
        // manifest.enc holds base64 text of the encrypted blob. A BOM and surrounding whitespace
        // are trimmed before decoding.
        var manifestBase64 = Encoding.UTF8.GetString(ReadAll(manifestBytes, ManifestLimit, ct))
            .Trim('\uFEFF', ' ', '\r', '\n', '\t');
        using var document = ParseAndClear(Decrypt(Convert.FromBase64String(manifestBase64), key));
        var root = document.RootElement;
        using var packStream = File.OpenRead(packPath);
        // The cache folder is named after the hash of the whole pack file. A changed pack extracts
        // into a new folder, and an unchanged one reuses its earlier files.
        var signature = Convert.ToHexString(SHA256.HashData(packStream));
        ct.ThrowIfCancellationRequested();
        var cacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AI工具箱", "native_templates", signature);
        // Running total of decrypted image bytes for this pack, checked against PackLimit.
        long extracted = 0;
        var errors = new List<string>();
        // Maps a relative image name to its extracted path, so an image referenced several times
        // is extracted once.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var main = new List<NativeTemplateReference>();
        var detail = new List<NativeTemplateReference>();

        // An optional "images/" prefix is stripped, so "images/a/b.png" and "a/b.png" both look up
        // "images/a/b.png.enc" first and then the unencrypted "images/a/b.png". Only successes are
        // cached.
        string Resolve(string image)
        {
            ct.ThrowIfCancellationRequested();
            var relative = ArchiveName(image);
            if (relative.StartsWith("images/", StringComparison.OrdinalIgnoreCase))
                relative = relative[7..];
            if (paths.TryGetValue(relative, out var cached)) return cached;
            var packName = "images/" + relative;
            byte[] bytes;
            if (entries.TryGetValue(packName + ".enc", out var encrypted))
            {
                using var stream = encrypted.Open(); bytes = Decrypt(ReadAll(stream, ImageLimit, ct), key);
            }
            else if (entries.TryGetValue(packName, out var legacy))
            {
                using var stream = legacy.Open(); bytes = ReadAll(stream, ImageLimit, ct);
            }
            else { errors.Add("清单图片缺失：" + relative); return ""; }

            // The plaintext image bytes are zeroed in the finally block whether writing succeeds
            // or not.
            try
            {
                // checked makes an overflow throw OverflowException, which IsLocal treats like the
                // budget error.
                extracted = checked(extracted + bytes.Length);
                if (extracted > PackLimit) throw new InvalidDataException("图片解包超过本地预算。");
                var target = SafeArchivePath(cacheRoot, relative);
                // The extension is checked on the resolved cache path, and zero-length content is
                // rejected. Neither case is cached, so the same bad image is reported again each
                // time it is referenced.
                if (!IsImageExtension(target) || bytes.Length == 0)
                { errors.Add("清单图片类型或内容无效：" + relative); return ""; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                ct.ThrowIfCancellationRequested();
                var same = false;
                // An existing cache file is reused when its length and SHA-256 match the decrypted
                // bytes.
                if (File.Exists(target) && new FileInfo(target).Length == bytes.Length)
                {
                    using var scan = File.OpenRead(target);
                    same = CryptographicOperations.FixedTimeEquals(SHA256.HashData(scan), SHA256.HashData(bytes));
                }
                if (!same)
                {
                    // Bytes go to a uniquely named temp file that is flushed to disk and then
                    // moved over the target, so the target never holds a half-written image. The
                    // finally block removes the temp file if the move did not happen.
                    var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        { output.Write(bytes); output.Flush(true); }
                        ct.ThrowIfCancellationRequested(); File.Move(temp, target, true);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                paths.Add(relative, target);
                return target;
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }

        // Local exceptions from one image become a single error entry, so the remaining templates
        // still load. Once the extraction budget is exceeded, every later new image fails in the
        // same way.
        string ResolveReference(string image)
        {
            try { return Resolve(image); }
            catch (Exception ex) when (IsLocal(ex)) { errors.Add("清单图片不可用：" + SafeMessage(ex)); return ""; }
        }

        // A detail_files entry is either a plain string path or an object with "image". Its style
        // is the entry's own "style", falling back to the inherited one.
        void AddDetails(JsonElement incomingRoot, string inheritedStyle)
        {
            foreach (var file in Elements(incomingRoot, "detail_files"))
            {
                ct.ThrowIfCancellationRequested();
                var image = file.ValueKind == JsonValueKind.String ? file.GetString() ?? "" : StringValue(file, "image");
                if (image.Length == 0) continue;
                var resolved = ResolveReference(image);
                if (resolved.Length == 0) continue;
                var fields = ObjectFields(file);
                var style = StringValue(file, "style", inheritedStyle);
                fields["sample"] = resolved; fields["style"] = style;
                detail.Add(new(Path.GetFileName(image), style, resolved, fields));
            }
        }

        // The image comes from "image", falling back to "image_file", and the name defaults to
        // that image path. Entries whose image cannot be resolved are skipped.
        foreach (var t in Elements(root, "templates"))
        {
            ct.ThrowIfCancellationRequested();
            var image = StringValue(t, "image", StringValue(t, "image_file"));
            if (image.Length == 0) continue;
            var resolved = ResolveReference(image);
            if (resolved.Length == 0) continue;
            var fields = ObjectFields(t);
            fields["sample"] = resolved;
            main.Add(new(StringValue(t, "name", image), StringValue(t, "style"), resolved, fields));
        }
        // Top-level detail_files get an empty inherited style; each detail_styles section passes
        // its own "style".
        AddDetails(root, "");
        foreach (var section in Elements(root, "detail_styles"))
            AddDetails(section, StringValue(section, "style"));

        // Only string items of the "styles" array are kept.
        return new(
            main,
            detail,
            Elements(root, "styles").Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "").ToArray(),
            errors);
    }

    /// <summary>
    /// The decrypted bytes are zeroed whether or not parsing succeeds.
    /// </summary>
    private static JsonDocument ParseAndClear(byte[] bytes)
    {
        try { return JsonDocument.Parse(Encoding.UTF8.GetString(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// "sample" is preferred over "image". Relative paths resolve against the JSON file's folder.
    /// Entries whose file is missing or lacks an image extension are skipped without a warning.
    /// </summary>
    private static IReadOnlyList<NativeTemplateReference> ReadPlainTemplates(string path, CancellationToken ct)
    {
        using var stream = File.OpenRead(path);
        using var document = JsonDocument.Parse(Encoding.UTF8.GetString(ReadAll(stream, ManifestLimit, ct)).TrimStart('\uFEFF'));
        var values = new List<NativeTemplateReference>();
        foreach (var item in Elements(document.RootElement, "templates"))
        {
            ct.ThrowIfCancellationRequested();
            var image = StringValue(item, "sample", StringValue(item, "image"));
            if (image.Length == 0) continue;
            var resolved = Path.GetFullPath(Path.IsPathRooted(image) ? image : Path.Combine(Path.GetDirectoryName(path)!, image));
            if (!File.Exists(resolved) || !IsImageExtension(resolved)) continue;
            var fields = ObjectFields(item);
            fields["sample"] = resolved;
            values.Add(new(StringValue(item, "name", Path.GetFileName(resolved)), StringValue(item, "style"), resolved, fields));
        }
        return values;
    }

    /// <summary>
    /// Each immediate subfolder name is a style. Only files directly inside its 详情图 subfolder are
    /// read, in case-insensitive name order.
    /// </summary>
    private static IReadOnlyList<NativeTemplateReference> ReadPlainDetails(string directory, CancellationToken ct)
    {
        var values = new List<NativeTemplateReference>();
        foreach (var styleDirectory in Directory.EnumerateDirectories(directory).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var style = Path.GetFileName(styleDirectory);
            var detailDirectory = Path.Combine(styleDirectory, "详情图");
            if (!Directory.Exists(detailDirectory)) continue;
            foreach (var file in Directory.EnumerateFiles(detailDirectory).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                if (IsImageExtension(file))
                    values.Add(new(Path.GetFileName(file), style, file, new Dictionary<string, string> { ["style"] = style, ["sample"] = file }));
            }
        }
        return values;
    }

    /// <summary>
    /// ReadAll with a limit of 32 throws for a longer resource, and the length check throws for a
    /// shorter one. A copy is returned, and the read buffer is zeroed.
    /// </summary>
    private static byte[]? ReadEmbeddedKey(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var resource = typeof(NativeTemplateLibrary).Assembly.GetManifestResourceStream(EmbeddedKeyResourceName);
        if (resource is null) return null;
        var key = ReadAll(resource, 32, ct);
        try
        {
            if (key.Length != 32) throw new InvalidDataException("内嵌模板资源长度无效。");
            return key.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Roots in search order: the explicit root, the roaming app-data folder, four folders under
    /// the app base directory, then the base directory itself.
    /// </summary>
    private IEnumerable<string> CandidateRoots()
    {
        if (!string.IsNullOrWhiteSpace(_options.RootDirectory))
            yield return Path.GetFullPath(_options.RootDirectory);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱", "templates");
        yield return Path.Combine(AppContext.BaseDirectory, "templates");
        yield return Path.Combine(AppContext.BaseDirectory, "native", "templates");
        yield return Path.Combine(AppContext.BaseDirectory, "resources", "templates");
        yield return Path.Combine(AppContext.BaseDirectory, "Resources", "templates");
        yield return AppContext.BaseDirectory;
    }

    /// <summary>
    /// An explicit path never falls back to the candidates. Candidates are tried group by group, in
    /// order, and must be non-empty files.
    /// </summary>
    private static string? FirstExisting(string? explicitPath, params IEnumerable<string>[] candidates)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return File.Exists(explicitPath) ? Path.GetFullPath(explicitPath) : null;
        return candidates.SelectMany(g => g).FirstOrDefault(p => File.Exists(p) && new FileInfo(p).Length > 0);
    }

    private static string? FirstDirectory(string? explicitPath, params IEnumerable<string>[] candidates)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return Directory.Exists(explicitPath) ? Path.GetFullPath(explicitPath) : null;
        return candidates.SelectMany(g => g).FirstOrDefault(Directory.Exists);
    }

    private static List<NativeTemplateReference> DistinctReferences(IEnumerable<NativeTemplateReference> values) =>
        values.Where(v => File.Exists(v.SamplePath))
            .GroupBy(v => Path.GetFullPath(v.SamplePath), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();

    /// <summary>
    /// Returns an empty sequence when the element is not an object or the property is missing or
    /// not an array.
    /// </summary>
    private static IEnumerable<JsonElement> Elements(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Array)
            return Array.Empty<JsonElement>();
        return value.EnumerateArray().ToArray();
    }

    /// <summary>
    /// Nested objects and arrays are stored as raw JSON text; other values use
    /// JsonElement.ToString, so the number 3 becomes "3". Keys are case-insensitive, so a later
    /// property overwrites an earlier one that differs only in case.
    /// </summary>
    private static Dictionary<string, string> ObjectFields(JsonElement value)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (value.ValueKind != JsonValueKind.Object) return result;
        foreach (var property in value.EnumerateObject())
            result[property.Name] = property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                ? property.Value.GetRawText() : property.Value.ToString();
        return result;
    }

    /// <summary>
    /// A missing or non-string property returns the fallback; a number does not count as a string.
    /// </summary>
    private static string StringValue(JsonElement value, string name, string fallback = "")
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var found) ||
            found.ValueKind != JsonValueKind.String)
            return fallback;
        return found.GetString() ?? fallback;
    }

    /// <summary>
    /// Backslashes become slashes and a trailing slash is dropped, so "img\x.png" becomes
    /// "img/x.png". Empty names, absolute names, names with a colon, and names with ".", ".." or
    /// empty segments (such as "a//b") throw.
    /// </summary>
    private static string ArchiveName(string entry)
    {
        var native = entry.Replace('\\', '/').TrimEnd('/');
        if (native.Length == 0 || native.StartsWith('/') || native.Contains(':') ||
            native.Split('/').Any(p => p is ".." or "." or ""))
            throw new InvalidDataException("模板包包含不安全路径。");
        return native;
    }

    /// <summary>
    /// A separator is appended to the root before the prefix test, so a sibling such as
    /// "&lt;root&gt;X" cannot pass as being inside the root.
    /// </summary>
    private static string SafeArchivePath(string root, string entry)
    {
        var rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(root, ArchiveName(entry)));
        if (!target.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("模板包包含越界路径。");
        return target;
    }

    /// <summary>
    /// The blob layout is a 12-byte nonce, then the ciphertext, then a 16-byte tag. A 100-byte blob
    /// yields 72 plaintext bytes. A tag mismatch throws CryptographicException after the output is
    /// zeroed.
    /// </summary>
    private static byte[] Decrypt(byte[] raw, byte[] key)
    {
        if (raw.Length < 28) throw new InvalidDataException("加密资源长度无效。");
        var output = new byte[raw.Length - 28];
        using var gcm = new AesGcm(key, 16);
        try
        {
            gcm.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(12, raw.Length - 28), raw.AsSpan(raw.Length - 16), output);
            return output;
        }
        catch { CryptographicOperations.ZeroMemory(output); throw; }
    }

    /// <summary>
    /// Throws as soon as the total would exceed the limit. On every exit, the copy buffer and the
    /// MemoryStream's internal buffer are zeroed; the array from ToArray is a separate copy.
    /// </summary>
    private static byte[] ReadAll(Stream stream, int limit, CancellationToken ct)
    {
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        try
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                if (output.Length + read > limit) throw new InvalidDataException("模板资源超过本地读取预算。");
                output.Write(buffer, 0, read);
            }
            ct.ThrowIfCancellationRequested();
            return output.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            if (output.TryGetBuffer(out var segment))
                CryptographicOperations.ZeroMemory(segment);
        }
    }

    /// <summary>
    /// Case-insensitive allowlist of image file extensions.
    /// </summary>
    private static bool IsImageExtension(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".gif" or ".tif" or ".tiff";

    /// <summary>
    /// Exceptions listed here become warnings; any other exception, including cancellation,
    /// propagates to the caller.
    /// </summary>
    private static bool IsLocal(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException or JsonException
            or CryptographicException or NotSupportedException or FormatException or OverflowException or InvalidDataException;

    /// <summary>
    /// Messages are fixed strings, and the fallback adds only the exception type name, so paths and
    /// exception text are not shown.
    /// </summary>
    private static string SafeMessage(Exception ex) =>
        ex switch
        {
            CryptographicException => "旧钥匙不匹配、DPAPI用户不匹配或包内容损坏",
            UnauthorizedAccessException => "本地资源无访问权限",
            JsonException => "模板清单格式无效",
            _ => "本地模板资源无效（" + ex.GetType().Name + "）"
        };

    /// <summary>
    /// Results of one pack. Errors holds per-image problems, which Load prefixes with the pack's
    /// file name.
    /// </summary>
    private sealed record PackData(
        IReadOnlyList<NativeTemplateReference> Main,
        IReadOnlyList<NativeTemplateReference> Detail,
        IReadOnlyList<string> Styles,
        IReadOnlyList<string> Errors);
}
