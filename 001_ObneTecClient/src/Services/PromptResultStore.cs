/*
 * Keeps a per-account log of completed prompt results in one JSON file, holding only the last 24
 * hours. Record and Load both hash the identity into an account key, take the in-process Gate and
 * then a named mutex for that key, and read and validate the file. They then prune expired rows
 * and, when anything changed, write the file back through a temp file that replaces the original.
 * I/O, access and argument failures are swallowed: Record drops the row, and Load returns an empty
 * list.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObneTec.Client.Models;

namespace ObneTec.Client.Services;

public static class PromptResultStore
{
    /// <summary>
    /// Read discards a whole file whose Version differs from this, and a new Store is stamped with
    /// it.
    /// </summary>
    private const int CurrentVersion = 1;
    /// <summary>
    /// Prune drops rows whose completion time is earlier than now minus this span.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    /// <summary>
    /// Serializes threads of this process before the named mutex coordinates with other processes.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// When non-empty, its full path replaces the local app data folder as the store directory.
    /// </summary>
    public static string? StorageDirectoryOverride { get; set; }

    public static void Record(string product, string platform, int seconds, string text)
    {
        // Resolves the identity from DashboardPreferences and delegates to the overload below.
        Record(DashboardPreferences.CurrentIdentity(), product, platform, seconds, text);
    }

    public static void Record(string? identity, string product, string platform, int seconds, string text)
    {
        // A null or blank identity records nothing.
        if (string.IsNullOrWhiteSpace(identity)) return;
        var now = DateTimeOffset.UtcNow;
        // The key is a SHA-256 hex digest, so the raw identity is never written to the file.
        var account = AccountKey(identity);
        lock (Gate)
        {
            // The mutex name carries the account key, so each account gets its own mutex; the
            // Local\ prefix scopes it to the current session.
            using var mutex = new Mutex(false, @"Local\ObneTec.PromptRecords." + account);
            bool entered = TryEnter(mutex);
            // If the mutex is not acquired within 10 seconds, the row is silently dropped.
            if (!entered) return;
            try
            {
                var path = StorePath();
                var store = Read(path);
                if (!store.Accounts.TryGetValue(account, out var rows) || rows == null)
                {
                    rows = new List<Row>();
                    store.Accounts[account] = rows;
                }
                // Product is trimmed and cut to 120 chars and platform to 40. A null text becomes
                // "", which Read removes on the next load.
                rows.Add(new Row
                {
                    CompletedAtUtc = now,
                    Product = TrimTo(product, 120),
                    Platform = TrimTo(platform, 40),
                    Seconds = seconds,
                    Text = text ?? ""
                });
                // Each write also drops expired rows and emptied accounts before saving.
                Prune(store);
                Save(path, store);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
            }
            finally { if (entered) mutex.ReleaseMutex(); }
        }
    }

    public static IReadOnlyList<PromptRecord> Load()
    {
        return Load(DashboardPreferences.CurrentIdentity());
    }

    /// <summary>
    /// Returns the account's rows newest first, with times converted from UTC to local time.
    /// </summary>
    public static IReadOnlyList<PromptRecord> Load(string? identity)
    {
        if (string.IsNullOrWhiteSpace(identity)) return Array.Empty<PromptRecord>();
        var account = AccountKey(identity);
        lock (Gate)
        {
            using var mutex = new Mutex(false, @"Local\ObneTec.PromptRecords." + account);
            // A mutex timeout yields an empty list instead of an error.
            if (!TryEnter(mutex)) return Array.Empty<PromptRecord>();
            try
            {
                var path = StorePath();
                var store = Read(path);
                // The file is rewritten only when Prune removed something, so plain reads of fresh
                // data do not touch the disk.
                if (Prune(store)) Save(path, store);
                return store.Accounts.TryGetValue(account, out var rows) && rows != null
                    ? rows.OrderByDescending(r => r.CompletedAtUtc).Select(r => new PromptRecord(r.CompletedAtUtc.ToLocalTime(), r.Product, r.Platform, r.Seconds, r.Text)).ToArray()
                    : Array.Empty<PromptRecord>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                // File or access failures give an empty list.
                return Array.Empty<PromptRecord>();
            }
            finally { mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Hashes "prompt-records:v1:" plus the trimmed identity into 64 uppercase hex chars, the shape
    /// Read accepts for keys. Identities differing only in outer whitespace share a key.
    /// </summary>
    private static string AccountKey(string identity)
    {
        var salt = Encoding.UTF8.GetBytes("prompt-records:v1:" + identity.Trim());
        return Convert.ToHexString(SHA256.HashData(salt));
    }

    private static string StorePath()
    {
        string dir = StorageDirectoryOverride is { Length: > 0 } ovr
            ? Path.GetFullPath(ovr)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "native");
        return Path.Combine(dir, "prompt_records.json");
    }

    private static Store Read(string path)
    {
        try
        {
            // A missing file starts an empty store.
            if (!File.Exists(path)) return new Store();
            var store = JsonSerializer.Deserialize<Store>(File.ReadAllBytes(path));
            // A null store, wrong version or missing Accounts map resets to an empty store.
            if (store is null || store.Version != CurrentVersion || store.Accounts is null) return new Store();
            // JSON is tamper data: reject wrong account-key shapes and malformed
            // rows before they become part of the active cache. No-op otherwise.
            foreach (var key in store.Accounts
                .Where(p => p.Key.Length != 64 || !p.Key.All(Uri.IsHexDigit) || p.Value is null)
                .Select(p => p.Key).ToArray())
                store.Accounts.Remove(key);
            // Drops null rows, rows with a default timestamp, empty text or negative seconds.
            foreach (var rows in store.Accounts.Values)
                rows.RemoveAll(r => r is null || r.CompletedAtUtc == default || string.IsNullOrEmpty(r.Text) || r.Seconds < 0);
            return store;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // 损坏:返回空。下一次 Record() 会写入干净文件。
            return new Store();
        }
    }

    /// <summary>
    /// Returns true if any row or account was removed. Example: a row completed 25 hours ago falls
    /// before the cutoff and is removed; if it was the account's only row, the account key goes
    /// too.
    /// </summary>
    private static bool Prune(Store store)
    {
        // 数据只保存 24 小时，读取和写入时都会删除过期记录和空账号缓冲。
        var cutoff = DateTimeOffset.UtcNow - Retention;
        bool changed = false;
        // Keys are copied first because accounts are removed from the dictionary inside the loop.
        foreach (var key in store.Accounts.Keys.ToArray())
        {
            var rows = store.Accounts[key];
            if (rows.RemoveAll(r => r.CompletedAtUtc < cutoff) > 0) changed = true;
            if (rows.Count == 0)
            {
                store.Accounts.Remove(key);
                changed = true;
            }
        }
        return changed;
    }

    private static void Save(string path, Store store)
    {
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);

        // 原子写:写到 .tmp 后 rename —— 防止机器卡死或进程 kill
        // 在 WriteAllText 中途把 prompt_records.json 砸成半截缓冲,
        // 下一次 Load() 解析失败把过去所有记录吞掉。tmp + replace 把过去
        // 写入中途断电/kill 的窗口压到几乎为零。
        // 临时文件固定为 CreateNew，避免预先放置符号链接或 FIFO 时被事后替换。
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, store);
                // Flushing to disk before the swap makes the replaced file hold complete JSON.
                stream.Flush(flushToDisk: true);
            }
            // File.Replace needs an existing destination, so the first save moves the temp file
            // instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally
        {
            // Removes the temp file when serialization or the swap failed and left it behind.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Waits up to 10 seconds. An abandoned mutex (owner exited without releasing) still counts as
    /// acquired, and an IOException counts as not acquired.
    /// </summary>
    private static bool TryEnter(Mutex mutex)
    {
        try { return mutex.WaitOne(TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { return true; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Null becomes "", the value is trimmed, then cut to max chars; "  abcd  " with max 2 gives
    /// "ab".
    /// </summary>
    private static string TrimTo(string value, int max)
    {
        var text = (value ?? "").Trim();
        return text.Length <= max ? text : text[..max];
    }

    /// <summary>
    /// Serialized file shape: account key to row list, compared ordinally.
    /// </summary>
    private sealed class Store
    {
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, List<Row>> Accounts { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed class Row
    {
        /// <summary>
        /// Stored in UTC; Load converts to local time only on output.
        /// </summary>
        public DateTimeOffset CompletedAtUtc { get; set; }
        public string Product { get; set; } = "";
        public string Platform { get; set; } = "";
        public int Seconds { get; set; }
        public string Text { get; set; } = "";
    }
}
