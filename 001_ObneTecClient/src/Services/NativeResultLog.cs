/*
 * Keeps a small JSON log of run results in one file under the user's application data folder, or
 * under RootOverride when set. Record turns a run's image paths and text into items, appends an
 * entry, prunes it by age and count, and rewrites the whole file. List reads the same file and
 * returns recent entries newest first. Both hold Gate around their file access, and both swallow
 * any failure: Record returns an empty id and List returns an empty list.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>本地结果日志：记录每次运行的结果（图像与文本），保留最近 7 天。</summary>
public static class NativeResultLog
{
    public const string CompletedOutcome = "completed";
    public const string PartialOutcome = "partial";
    public const string FailedOutcome = "failed";
    public const string CancelledOutcome = "cancelled";
    public const string UnknownOutcome = "unknown";
    public const int RetentionDays = 7;

    private const int MaxEntries = 400;
    private const int MaxItemsPerRun = 40;
    private const int MaxTextChars = 8000;

    private static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>
    /// Held around each read-modify-write of the log file, so two Record calls in this process
    /// can't both read the old list and lose each other's entry.
    /// </summary>
    private static readonly object Gate = new();

    internal static string? RootOverride { get; set; }

    /// <summary>
    /// Replaces the clock used for pruning and for the List cutoff; the stored Time of an entry
    /// comes from the caller's time argument instead.
    /// </summary>
    internal static DateTimeOffset? NowOverride { get; set; }

    private static DateTimeOffset Now => NowOverride ?? DateTimeOffset.Now;

    private static string StorageRoot =>
        RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱");

    private static string FilePath => Path.Combine(StorageRoot, "result_log.json");

    /// <summary>
    /// Flags are checked in priority order: unknown beats cancelled, which beats failed. For
    /// example, failed and cancelled both true gives "cancelled"; no flag set with failureItems 3
    /// gives "partial".
    /// </summary>
    private static string OutcomeOf(bool failed, bool cancelled, bool unknown, int failureItems)
    {
        if (unknown)
            return UnknownOutcome;
        if (cancelled)
            return CancelledOutcome;
        if (failed)
            return FailedOutcome;
        return failureItems > 0 ? PartialOutcome : CompletedOutcome;
    }

    public static string Record(
        string kind,
        string title,
        bool failed,
        bool cancelled,
        bool unknown,
        int failureItemCount,
        string failureSummary,
        IReadOnlyList<string> imageFiles,
        string text,
        DateTimeOffset time,
        int pointsSpent = -1)
    {
        // A blank kind writes nothing and returns an empty id, the same value returned when
        // anything below throws.
        if (string.IsNullOrWhiteSpace(kind))
            return "";

        var id = Guid.NewGuid().ToString("N");
        try
        {
            var items = new List<ResultLogItem>();
            if (imageFiles != null)
            {
                foreach (var file in imageFiles)
                {
                    if (string.IsNullOrWhiteSpace(file))
                        continue;
                    // GetExtension keeps the dot and the result is lowercased, so "shot.PNG"
                    // matches ".png"; files without a listed extension are skipped.
                    var extension = Path.GetExtension(file).ToLowerInvariant();
                    if (!ImageExtensions.Contains(extension))
                        continue;
                    items.Add(new ResultLogItem("image", file));
                    if (items.Count >= MaxItemsPerRun)
                        break;
                }
            }

            var body = (text ?? "").Trim();
            // Text is added only if the images left room, so 40 images drop the text entirely;
            // longer text is cut to its first 8000 characters.
            if (body.Length > 0 && items.Count < MaxItemsPerRun)
                items.Add(new ResultLogItem("text", body.Length > MaxTextChars ? body[..MaxTextChars] : body));

            lock (Gate)
            {
                var all = ReadAll();
                all.Add(new Entry
                {
                    Id = id,
                    Time = time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Kind = kind,
                    Title = string.IsNullOrWhiteSpace(title) ? kind : title,
                    Outcome = OutcomeOf(failed, cancelled, unknown, failureItemCount),
                    Summary = Trim(failureSummary ?? "", 300),
                    Items = items,
                    Points = pointsSpent
                });

                var cutoff = Now.AddDays(-RetentionDays);
                // Entries older than seven days before Now are dropped; an entry whose Time fails
                // to parse is kept here, though List never returns it.
                all.RemoveAll(e =>
                    DateTimeOffset.TryParseExact(e.Time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var entryTime) && entryTime < cutoff);
                // New entries are appended at the end, so removing from index 0 drops the
                // earliest-added ones; with 405 entries the first 5 go.
                if (all.Count > MaxEntries)
                    all.RemoveRange(0, all.Count - MaxEntries);

                WriteAll(all);
            }

            return id;
        }
        catch
        {
            return "";
        }
    }

    public static List<ResultLogEntry> List(int days = RetentionDays)
    {
        try
        {
            lock (Gate)
            {
                // Values of days below 1 are treated as 1, so List(0) still returns the last day.
                var cutoff = Now.AddDays(-Math.Max(1, days));
                return ReadAll()
                    .Where(e => DateTimeOffset.TryParseExact(e.Time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var entryTime) && entryTime >= cutoff)
                    .OrderByDescending(e => e.Time)
                    .Select(e => new ResultLogEntry(
                        e.Id ?? "",
                        e.Time ?? "",
                        e.Kind ?? "",
                        e.Title ?? "",
                        e.Outcome ?? "",
                        e.Summary ?? "",
                        (e.Items ?? new List<ResultLogItem>()).AsReadOnly(),
                        e.Points))
                    .ToList();
            }
        }
        catch
        {
            return new List<ResultLogEntry>();
        }
    }

    public static bool ImageExists(string path) => File.Exists(path);

    private static List<Entry> ReadAll()
    {
        if (!File.Exists(FilePath))
            return new List<Entry>();
        var json = File.ReadAllText(FilePath);
        if (string.IsNullOrWhiteSpace(json))
            return new List<Entry>();
        return JsonSerializer.Deserialize<List<Entry>>(json) ?? new List<Entry>();
    }

    private static void WriteAll(List<Entry> all)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a uniquely named temporary file first and only then replaces the log, so a
        // failed serialization or write leaves the previous file in place.
        var tempPath = path + ".tmp_" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(all));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tempPath, path);
        }
        finally
        {
            // Removes the temporary file when the move did not happen; errors here are ignored so
            // they don't replace the exception already in flight.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    private static string Trim(string value, int max)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        return value.Length > max ? value[..max] : value;
    }

    /// <summary>
    /// On-disk shape of one entry; its property names are the JSON field names.
    /// </summary>
    private sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Time { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Outcome { get; set; } = "";
        public string Summary { get; set; } = "";
        public List<ResultLogItem> Items { get; set; } = [];
        /// <summary>
        /// -1 is kept when the caller gave no points value.
        /// </summary>
        public int Points { get; set; } = -1;
    }
}

/// <summary>原生结果日志面板展示的一条记录（最近 7 天保留上限）。</summary>
public sealed record ResultLogEntry(
    string Id,
    string Time,
    string Kind,
    string Title,
    string Outcome,
    string Summary,
    IReadOnlyList<ResultLogItem> Items,
    int PointsSpent = -1)
{
    /// <summary>
    /// True when the run logged at least one image or text item.
    /// </summary>
    public bool HasResults => Items.Count > 0;
}

/// <summary>One result of a run: <c>image</c> with a file path, or <c>text</c> with the text itself.</summary>
public sealed record ResultLogItem(string Kind, string Value);
