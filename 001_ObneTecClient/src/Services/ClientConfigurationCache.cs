/*
 * Caches one BusinessConfiguration per identity for 30 seconds. Peek returns a fresh snapshot
 * without fetching. GetAsync runs at most one fetch per identity at a time, re-checks the entry
 * after waiting, and uses Revision so that waiting forced callers can reuse a refresh that
 * finished meanwhile. A failed fetch falls back to the previous snapshot unless the error code
 * marks an authorization or ban state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace ObneTec.Client.Services;

internal readonly record struct ClientConfigIdentity(
    string Channel, string SessionHash, string Machine, string Version)
{
    /// <summary>
    /// The session is stored as its SHA-256 hex digest, so raw session values are never held as
    /// dictionary keys.
    /// </summary>
    internal static ClientConfigIdentity Create(string channel, string session, string machine, string version) =>
        new(channel, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(session))), machine, version);
}

internal static class ClientConfigurationCache
{
    /// <summary>
    /// Entries are added per identity and are never removed.
    /// </summary>
    static readonly ConcurrentDictionary<ClientConfigIdentity, Entry> Entries = new();

    sealed class Entry
    {
        /// <summary>
        /// Gate serializes fetches for this entry, while lock(entry) guards the three fields below.
        /// </summary>
        internal readonly SemaphoreSlim Gate = new(1, 1);
        internal BusinessConfiguration? Snapshot;
        internal long FetchedAt;
        internal long Revision;
    }

    /// <summary>
    /// Stopwatch timestamps are monotonic, so changes to the wall clock do not affect freshness.
    /// </summary>
    static bool Fresh(Entry entry) => entry.Snapshot is not null &&
        Stopwatch.GetElapsedTime(entry.FetchedAt) < TimeSpan.FromSeconds(30);

    internal static BusinessConfiguration? Peek(ClientConfigIdentity identity)
    {
        if (!Entries.TryGetValue(identity, out var entry)) return null;
        lock (entry) return Fresh(entry) ? entry.Snapshot : null;
    }

    internal static async Task<BusinessConfiguration> GetAsync(
        ClientConfigIdentity identity, bool force,
        Func<CancellationToken, Task<BusinessConfiguration>> fetch, CancellationToken ct)
    {
        var entry = Entries.GetOrAdd(identity, _ => new Entry());
        long revision;
        lock (entry)
        {
            // The revision is captured before waiting on Gate so the re-check can tell whether
            // another caller refreshed the entry in the meantime.
            revision = entry.Revision;
            if (!force && Fresh(entry)) return entry.Snapshot!;
        }

        await entry.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            BusinessConfiguration? stale;
            lock (entry)
            {
                // For example, two forced callers both read revision 4; the first fetches and
                // bumps it to 5, and the second then sees 5 and returns that snapshot without
                // fetching again.
                if (Fresh(entry) && (!force || entry.Revision != revision)) return entry.Snapshot!;
                stale = entry.Snapshot;
            }

            BusinessConfiguration fresh;
            try
            {
                fresh = await fetch(ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // A response without "ok": true counts as a failed fetch.
                if (!fresh.Values.TryGetProperty("ok", out var ok) ||
                    ok.ValueKind != System.Text.Json.JsonValueKind.True)
                    throw BusinessApi.NotSent("配置未确认成功，请刷新后重试。", "client_config_failed");
            }
            catch (Exception caught) when (caught is not OperationCanceledException)
            {
                if (caught is BusinessApiException api &&
                    api.Code is "unauthorized" or "license_expired" or "device_banned" or "banned")
                    throw;
                // The stale snapshot is returned even if it has expired, and FetchedAt is left
                // unchanged, so the next call retries.
                if (stale is not null) return stale;
                throw;
            }

            lock (entry)
            {
                entry.Snapshot = fresh;
                entry.FetchedAt = Stopwatch.GetTimestamp();
                entry.Revision++;
            }
            return fresh;
        }
        finally
        {
            entry.Gate.Release();
        }
    }
}
