/*
 * Keeps a per-kind JSON journal of native operation runs, so a later redo can find the newest
 * failed run that still has pending items. Each public method takes the Gate lock and re-reads the
 * whole file through ReadAll, and methods that change data save it back through WriteAll, so
 * nothing is cached between calls. Record appends an entry and returns its id. The query methods
 * turn stored entries into Run records and test Redoable, and MarkResolved sets the flag so those
 * runs stop counting. An exception inside a public method is swallowed and becomes an empty id,
 * null, zero or no action.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>
/// 原生运行清单：按种类记下每次原生操作的输入、输出目录、成败计数、失败摘要和结果，
/// 「用刚才的输入重做」读它来找出最近一次仍有未成功项的运行。
///
/// 存放在 %APPDATA%\AI工具箱\run_journal.json。
///
/// 每个种类保留最近 30 条，避免无界膨胀。
/// </summary>
public static class NativeRunJournal
{
    /// <summary>
    /// Outcome strings are stored as given, and only FailedOutcome can make a run redoable (see
    /// Run.Redoable).
    /// </summary>
    public const string FailedOutcome = "failed";
    public const string CompletedOutcome = "completed";
    public const string CancelledOutcome = "cancelled";
    public const string UnknownOutcome = "unknown";

    /// <summary>
    /// Per-kind cap: when Record pushes a list past this, the oldest entries at the front are
    /// dropped.
    /// </summary>
    private const int MaxPerKind = 30;
    /// <summary>
    /// FilterInput drops input values longer than this completely rather than truncating them.
    /// </summary>
    private const int MaxFieldChars = 4096;
    /// <summary>
    /// Serialises the read-modify-write of the journal file within this process.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>根目录覆盖（测试注入）；为 null 时用 %APPDATA%。</summary>
    internal static string? RootOverride { get; set; }

    /// <summary>
    /// RootOverride wins when it is set; otherwise the journal lives in a folder under the user's
    /// roaming application data.
    /// </summary>
    private static string StorageRoot =>
        RootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱");

    private static string FilePath => Path.Combine(StorageRoot, "run_journal.json");

    /// <summary>记录一次运行的结果；返回新产生的 RunId（用于 MarkResolved）。</summary>
    public static string Record(
        string kind,
        IReadOnlyDictionary<string, string>? input,
        string? outputDirectory,
        int okCount,
        int pendingCount,
        string? failureSummary,
        string outcome,
        DateTimeOffset started)
    {
        // A blank kind records nothing and returns an empty id, the same value a failure returns.
        if (string.IsNullOrWhiteSpace(kind))
        {
            return "";
        }

        // The "N" format gives 32 hex digits with no dashes.
        var runId = Guid.NewGuid().ToString("N");
        try
        {
            lock (Gate)
            {
                var all = ReadAll();
                // A kind that is missing from the file, or mapped to a null list in the JSON,
                // starts a fresh list.
                if (!all.TryGetValue(kind, out var list) || list is null)
                {
                    all[kind] = list = new List<Entry>();
                }

                // Counts below zero are clamped to 0, the summary is cut to 300 characters, and
                // Finished is the time of recording.
                list.Add(new Entry
                {
                    Id = runId,
                    Started = started.ToString("o", CultureInfo.InvariantCulture),
                    Finished = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture),
                    Input = FilterInput(input),
                    Output = outputDirectory ?? "",
                    Ok = Math.Max(0, okCount),
                    Pending = Math.Max(0, pendingCount),
                    Summary = Trim(failureSummary ?? "", 300),
                    Outcome = outcome ?? "",
                    Resolved = false,
                });
                // Entries are appended in order, so with 31 entries after the add, one is removed
                // from index 0 and the 30 newest remain.
                if (list.Count > MaxPerKind)
                {
                    list.RemoveRange(0, list.Count - MaxPerKind);
                }
                WriteAll(all);
            }
            return runId;
        }
        catch
        {
            // A read, parse or write error loses this entry, and the caller sees an empty id.
            return "";
        }
    }

    /// <summary>该种类最近一次可重做的运行；没有返回 null。</summary>
    public static Run? LatestRedoable(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return null;
        }
        try
        {
            lock (Gate)
            {
                if (!ReadAll().TryGetValue(kind, out var list) || list is null)
                {
                    return null;
                }
                // Walks from the end because Record appends, so the first match is the newest;
                // runs with empty stored input are skipped because there is nothing to redo them
                // with.
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    var run = ToRun(kind, list[i]);
                    if (run is not null && run.Redoable && run.Input.Count > 0)
                    {
                        return run;
                    }
                }
                return null;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>该种类所有可重做运行的待办项总数。</summary>
    public static int PendingItemCount(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return 0;
        }
        try
        {
            lock (Gate)
            {
                if (!ReadAll().TryGetValue(kind, out var list) || list is null)
                {
                    return 0;
                }
                var pending = 0;
                // Sums PendingCount over redoable runs only; for example, two unresolved failed
                // runs with 3 and 2 pending give 5.
                foreach (var e in list)
                {
                    var run = ToRun(kind, e);
                    if (run is not null && run.Redoable)
                    {
                        pending += run.PendingCount;
                    }
                }
                return pending;
            }
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>该种类可重做运行的条数。</summary>
    public static int RedoableRunCount(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return 0;
        }
        try
        {
            lock (Gate)
            {
                if (!ReadAll().TryGetValue(kind, out var list) || list is null)
                {
                    return 0;
                }
                var count = 0;
                // Uses the same Redoable test as PendingItemCount, but counts runs instead of
                // items.
                foreach (var e in list)
                {
                    var run = ToRun(kind, e);
                    if (run is not null && run.Redoable)
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>标记已解决：runId 同 Record 返回值；runId 为空则把该种类所有运行一并标记。</summary>
    public static void MarkResolved(string kind, string? runId)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return;
        }
        try
        {
            lock (Gate)
            {
                var all = ReadAll();
                if (!all.TryGetValue(kind, out var list) || list is null)
                {
                    return;
                }
                var changed = false;
                foreach (var e in list)
                {
                    // A null or empty runId matches every entry; otherwise the stored id must
                    // match exactly (ordinal, case-sensitive); entries that are already resolved
                    // are left alone.
                    if (!e.Resolved && (string.IsNullOrEmpty(runId)
                        || string.Equals(e.Id, runId, StringComparison.Ordinal)))
                    {
                        e.Resolved = true;
                        changed = true;
                    }
                }
                // The file is rewritten only when at least one entry changed.
                if (changed)
                {
                    WriteAll(all);
                }
            }
        }
        catch
        {
        }
    }

    private static Dictionary<string, string> FilterInput(IReadOnlyDictionary<string, string>? input)
    {
        // Keys compare without regard to case, so keys that differ only in case collapse into the
        // last one seen.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (input is null)
        {
            return result;
        }
        foreach (var kv in input)
        {
            // Blank keys are skipped, and null values become empty strings.
            if (string.IsNullOrWhiteSpace(kv.Key))
            {
                continue;
            }
            var v = kv.Value ?? "";
            if (v.Length > MaxFieldChars)
            {
                continue;
            }
            result[kv.Key] = v;
        }
        return result;
    }

    /// <summary>
    /// Copies the stored input into a new case-insensitive dictionary, so the Run does not share
    /// the Entry's dictionary, and clamps counts read from the file to zero or more.
    /// </summary>
    private static Run? ToRun(string kind, Entry? entry)
    {
        if (entry is null)
        {
            return null;
        }
        var input = entry.Input is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(entry.Input, StringComparer.OrdinalIgnoreCase);
        return new Run(
            Id: entry.Id ?? "",
            Kind: kind,
            Started: ParseTime(entry.Started),
            Finished: ParseTime(entry.Finished),
            OutputDirectory: entry.Output ?? "",
            OkCount: Math.Max(0, entry.Ok),
            PendingCount: Math.Max(0, entry.Pending),
            FailureSummary: entry.Summary ?? "",
            Outcome: entry.Outcome ?? "",
            Resolved: entry.Resolved,
            Input: input);
    }

    /// <summary>一次运行的记录。</summary>
    public sealed record Run(
        string Id,
        string Kind,
        DateTimeOffset Started,
        DateTimeOffset Finished,
        string OutputDirectory,
        int OkCount,
        int PendingCount,
        string FailureSummary,
        string Outcome,
        bool Resolved,
        IReadOnlyDictionary<string, string> Input)
    {
        /// <summary>未标记解决、仍有未成功项且结果为失败：可重做。</summary>
        public bool Redoable => !Resolved && PendingCount > 0 && Outcome == NativeRunJournal.FailedOutcome;
    }

    /// <summary>
    /// JSON shape of one journal entry; timestamps are kept as round-trip "o" strings.
    /// </summary>
    private sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Started { get; set; } = "";
        public string Finished { get; set; } = "";
        public Dictionary<string, string> Input { get; set; } = new();
        public string Output { get; set; } = "";
        public int Ok { get; set; }
        public int Pending { get; set; }
        public string Summary { get; set; } = "";
        public string Outcome { get; set; } = "";
        public bool Resolved { get; set; }
    }

    /// <summary>
    /// A missing or unparseable timestamp becomes DateTimeOffset.MinValue instead of throwing.
    /// </summary>
    private static DateTimeOffset ParseTime(string? value)
    {
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var d) ? d : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// A missing or whitespace-only file gives an empty journal; malformed JSON throws and is
    /// caught by the public caller.
    /// </summary>
    private static Dictionary<string, List<Entry>> ReadAll()
    {
        var result = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(FilePath))
        {
            return result;
        }
        var text = File.ReadAllText(FilePath);
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }
        var parsed = JsonSerializer.Deserialize<Dictionary<string, List<Entry>>>(text);
        return parsed ?? new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serialises into a uniquely named temp file next to the journal, then deletes the old file
    /// and moves the temp into place, so a failed write leaves the previous journal as it was.
    /// </summary>
    private static void WriteAll(Dictionary<string, List<Entry>> all)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp_" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(all));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }
        finally
        {
            // Removes the temp file if the move did not happen; cleanup errors are ignored so that
            // any earlier exception still propagates.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Null or empty gives an empty string, and longer strings keep only their first max
    /// characters.
    /// </summary>
    private static string Trim(string value, int max) => string.IsNullOrEmpty(value) ? "" : (value.Length > max ? value[..max] : value);
}
