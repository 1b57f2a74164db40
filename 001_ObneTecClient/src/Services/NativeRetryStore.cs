/*
 * Keeps a per-kind snapshot of the form fields from a failed run in pending_retry.json, so a page
 * can offer to rerun them, and falls back to the run journal when no snapshot exists. Remember and
 * Clear both read the whole file, change one entry and write it back, under Gate. TryLoad tries
 * LoadSnapshot first and then LoadFromJournal. MarkRedone uses the Source of the PendingRun that
 * was loaded to decide where the run is marked done: in the journal, in retry_done.json, or by
 * clearing the snapshot. The public methods catch their own exceptions, so IO failures never reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObneTec.Client.Services;

/// <summary>
/// 本机重试入口：记录失败运行的表单字段，供下次重跑。
///
/// <see cref="Remember"/>：Run 完成且失败≥1 时，把字段快照写入 <c>pending_retry.json</c>。
/// <see cref="TryLoad"/> 优先读本机快照，其次读运行账本（<see cref="NativeRunJournal"/>）。
/// <see cref="MarkRedone"/> 按来源（账本 / 历史输出目录 / 本机快照）标记已处理。
///
/// 线程安全：快照文件读写都在 <see cref="Gate"/> 内。
/// </summary>
public static class NativeRetryStore
{
    /// <summary>
    /// Makes each read-modify-write of pending_retry.json happen one at a time within the process,
    /// so one Remember or Clear cannot overwrite an entry that another one just wrote.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// 旧签名兼容正则：匹配末尾形如"_20251202_084800_32位hex"的时间戳后缀。
    /// </summary>
    private static readonly Regex LegacyRunSuffix =
        new(@"_\d{8}_\d{6}_[0-9a-fA-F]{32}$", RegexOptions.Compiled);

    /// <summary>集成测试钩子：把存储目录临时指向临时目录，断言后还原。</summary>
    internal static string? RootOverride { get; set; }

    /// <summary>
    /// (TestOnly) 测试钩子；当前没有需要清理的进程内缓存。
    /// </summary>
    internal static void ResetHistoryCache()
    {
    }

    /// <summary>
    /// RootOverride is used whenever it is set; otherwise the folder sits under the roaming
    /// application data folder.
    /// </summary>
    private static string StorageRoot =>
        RootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱");

    private static string FilePath => Path.Combine(StorageRoot, "pending_retry.json");

    /// <summary>
    /// 已完成重跑的历史目录记录（<c>retry_done.json</c>），见 <see cref="MarkRedone"/>。
    /// </summary>
    private static string HistoryDonePath => Path.Combine(StorageRoot, "retry_done.json");

    /// <summary>
    /// 记录一次失败运行。<paramref name="failureCount"/> ≤ 0 视为没失败，不写入。
    /// <paramref name="fields"/> 是 Run 当时的表单字段快照。
    /// 文件 IO 包在 try 里——Run 已落盘后异常不能再冒泡。
    /// </summary>
    public static void Remember(
        string kind,
        IReadOnlyDictionary<string, string> fields,
        int failureCount,
        string summary)
    {
        if (string.IsNullOrWhiteSpace(kind)) return;
        // A count of zero or less leaves any existing entry for this kind as it is; removing it is
        // done by Clear, not here.
        if (failureCount <= 0 || fields is null) return;
        try
        {
            lock (Gate)
            {
                // The newest failed run replaces any earlier entry for the same kind. Null field
                // values are stored as "". SavedAt uses the round-trip "o" format so that
                // LoadSnapshot can parse it back.
                var all = ReadAll();
                all[kind] = new Entry
                {
                    SavedAt = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture),
                    FailureCount = failureCount,
                    Summary = Trim(summary, 300),
                    Fields = fields.ToDictionary(p => p.Key, p => p.Value ?? "",
                        StringComparer.OrdinalIgnoreCase),
                };
                WriteAll(all);
            }
        }
        catch { /* 写失败别挡住界面——下次 Run 会重写 */ }
    }

    /// <summary>
    /// 本次运行 0 失败时清掉本 kind 的条目。"本次全成功"= 之前的残留状态都过期了。
    /// </summary>
    public static void Clear(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return;
        try
        {
            lock (Gate)
            {
                var all = ReadAll();
                // If the kind is not in the file, nothing is written, so a missing file is not
                // created just to store an empty object.
                if (!all.Remove(kind)) return;
                WriteAll(all);
            }
        }
        catch { /* 同上 */ }
    }

    /// <summary>
    /// 读出本 kind 的待重跑快照；不存在 / 文件损坏 都返回 null。
    /// 页面 LoadInto 时调用，决定是否显示「已读取上次待重跑结果」。
    /// </summary>
    public static PendingRun? TryLoad(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return null;
        var snap = LoadSnapshot(kind);
        // A snapshot with no fields counts as absent, so in that case the journal is tried next.
        if (snap is not null) return snap;
        // 本机快照缺失时，用运行账本（runs.jsonl）兜底恢复上次待重跑。
        // 账本兜底也失败（无账本/无匹配）才返回 null。
        var journal = LoadFromJournal(kind);
        if (journal is not null) return journal;
        return null;
    }

    /// <summary>
    /// 首页待重跑数量：取 <see cref="TryLoad"/> 结果的失败数，无待重跑时为 0。
    /// </summary>
    public static int PendingItemCount(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return 0;
        // A snapshot is clamped to at least 1 in LoadSnapshot, but a journal result passes
        // PendingCount through unchanged.
        return TryLoad(kind)?.FailureCount ?? 0;
    }

    /// <summary>
    /// Counts redoable journal runs beyond the one TryLoad would show. Example: 3 redoable runs and
    /// a current pending run gives 2; 0 runs with a local snapshot gives max(0, -1) = 0.
    /// </summary>
    public static int OlderUnresolvedCount(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return 0;
        try
        {
            var withUnfinished = NativeRunJournal.RedoableRunCount(kind);
            var current = LoadSnapshot(kind) ?? LoadFromJournal(kind);
            return current is null ? withUnfinished : Math.Max(0, withUnfinished - 1);
        }
        catch { return 0; }
    }

    public static void MarkRedone(string kind, PendingRun? redoSource)
    {
        if (string.IsNullOrWhiteSpace(kind)) return;
        try
        {
            // A null redoSource has no Source and falls into the default case, which clears the
            // local snapshot.
            switch (redoSource?.Source)
            {
                case "运行账本":
                    NativeRunJournal.MarkResolved(kind, redoSource.RunId);
                    break;
                case "历史输出目录":
                    // A history source with an empty Origin (the record's default) records
                    // nothing.
                    if (redoSource.Origin.Length > 0)
                        MarkHistoryDone(redoSource.Origin);
                    break;
                default:
                    Clear(kind);
                    break;
            }
        }
        catch { /* 重跑已发起后，日志异常不能阻断页面交互 */ }
    }

    /// <summary>
    /// A missing, blank or unparsable file all give an empty set. Directory names are compared
    /// ignoring case.
    /// </summary>
    private static HashSet<string> ReadHistoryDone()
    {
        try
        {
            if (!File.Exists(HistoryDonePath))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var json = File.ReadAllText(HistoryDonePath);
            if (string.IsNullOrWhiteSpace(json))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            return new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    private static void MarkHistoryDone(string directory)
    {
        var set = ReadHistoryDone();
        // Add returns false for a directory already recorded (ignoring case), so nothing is
        // rewritten.
        if (!set.Add(directory)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(HistoryDonePath)!);
        // Writes to a temp file with a unique name and then replaces the target. The finally block
        // deletes the temp file if the Move never happened.
        var tmp = HistoryDonePath + ".tmp_" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(set.ToList()));
            if (File.Exists(HistoryDonePath)) File.Delete(HistoryDonePath);
            File.Move(tmp, HistoryDonePath);
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    private static PendingRun? LoadSnapshot(string kind)
    {
        try
        {
            lock (Gate)
            {
                if (!ReadAll().TryGetValue(kind, out var entry) || entry is null) return null;
                if (entry.Fields is null || entry.Fields.Count == 0) return null;
                // If SavedAt cannot be parsed, DateTimeOffset.MinValue is used instead of failing
                // the load.
                var ts = DateTimeOffset.TryParse(entry.SavedAt, CultureInfo.InvariantCulture,
                         DateTimeStyles.RoundtripKind, out var p) ? p : DateTimeOffset.MinValue;
                // The fields are copied into an OrdinalIgnoreCase dictionary, so field lookups
                // ignore case no matter which comparer deserialization produced.
                return new PendingRun(kind, ts, Math.Max(1, entry.FailureCount), entry.Summary ?? "",
                    new Dictionary<string, string>(entry.Fields, StringComparer.OrdinalIgnoreCase))
                {
                    Source = "本机快照",
                };
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// 从运行账本（runs.jsonl）复原最近一次可重跑的运行。
    /// 失败数取账本的未完成项数；摘要优先用账本记录的失败摘要。<br/>
    /// 这是"优先快照，其次账本"兜底：快照被清、被手工删时，用户仍能重跑。
    /// </summary>
    private static PendingRun? LoadFromJournal(string kind)
    {
        try
        {
            var journalRun = NativeRunJournal.LatestRedoable(kind);
            if (journalRun is null) return null;
            // Example: an empty FailureSummary with PendingCount 4 produces a generated message
            // that states 4 items are unfinished.
            var summary = journalRun.FailureSummary.Length > 0
                ? journalRun.FailureSummary
                : $"最近一次运行有 {journalRun.PendingCount} 项未完成";
            return new PendingRun(
                kind,
                journalRun.Finished,
                journalRun.PendingCount,
                summary,
                journalRun.Input)
            {
                Source = "运行账本",
                RunId = journalRun.Id,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing or blank file gives an empty dictionary, while malformed JSON throws and the
    /// caller's catch absorbs it. Callers hold Gate while calling this.
    /// </summary>
    private static Dictionary<string, Entry> ReadAll()
    {
        if (!File.Exists(FilePath)) return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var json = File.ReadAllText(FilePath);
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        return JsonSerializer.Deserialize<Dictionary<string, Entry>>(json)
               ?? new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteAll(Dictionary<string, Entry> all)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Uses the same temp-then-replace pattern as MarkHistoryDone, so a write that fails
        // part-way never leaves a half-written pending_retry.json.
        var tmp = path + ".tmp_" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Null or empty gives "". Example: a 350-character summary with max 300 keeps its first 300
    /// characters.
    /// </summary>
    private static string Trim(string value, int max) =>
        string.IsNullOrEmpty(value) ? "" : value.Length <= max ? value : value[..max];

    /// <summary>读出来的"上次待重跑"快照。带 <see cref="Source"/> 标注快照/账本二选一。</summary>
    public sealed record PendingRun(
        string Kind,
        DateTimeOffset SavedAt,
        int FailureCount,
        string Summary,
        IReadOnlyDictionary<string, string> Fields)
    {
        /// <summary>此快照来自哪（调试/提示）："本机快照" / "运行账本"。</summary>
        public string Source { get; init; } = "本机快照";

        /// <summary>来源是账本时的 run_id，重跑解决时用于 MarkResolved。</summary>
        public string? RunId { get; init; }

        /// <summary>来源是历史旧成功态目录时的目录名，成功重跑后写入已处理记录。</summary>
        public string Origin { get; init; } = "";
    }

    /// <summary>
    /// The shape stored on disk for each kind. LoadSnapshot turns it into a PendingRun and ignores
    /// entries whose Fields is null or empty.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// Written in round-trip "o" format by Remember.
        /// </summary>
        public string SavedAt { get; set; } = "";
        /// <summary>
        /// Can be 0 or negative when read from the file; LoadSnapshot raises it to at least 1.
        /// </summary>
        public int FailureCount { get; set; }
        public string Summary { get; set; } = "";
        public Dictionary<string, string> Fields { get; set; } = new();
    }
}
