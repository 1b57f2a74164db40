/*
 * Wraps a script runtime that collects goods from a source store and moves them to a target store,
 * and keeps that work's local state in files under DataDir. Each script run goes through
 * RunStepAsync, which makes sure the runtime is ready and sets the static source-profile,
 * publish-mode and freight settings that the runner reads. The source-store list, the current
 * selection and the store-to-profile map live only in memory, guarded by one lock. Per-goods flags
 * live in collect_state.json and per-run results in migrate_log.json, and every call rereads these
 * files instead of caching them. Points are charged and refunded through OnlineApi, and a refund
 * that fails is kept in a small on-disk queue to be retried later.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>
/// The only shared instance state is the store list under _storeGate; the file helpers keep nothing
/// cached, so two instances with the same ToolRoot see the same files.
/// </summary>
public sealed class NativePddMoverApi
{
    /// <summary>
    /// Charged holds points_charged for BillAsync but the refunded count for RefundAsync; Code is
    /// the server's code, or a local "unauthorized" or "network" when no usable reply came back.
    /// </summary>
    public sealed record PddBillingResult(bool Ok, string Message, int Charged, string Code);
    /// <summary>
    /// Readiness checks and script runs share this one runner; RunStepAsync calls EnsureToolAsync
    /// on it before every script.
    /// </summary>
    private readonly NativePddMover _runner = new();

    /// <summary>
    /// Guards _sessionStores, _sessionCurrent and _sessionProfiles together, so a reader never sees
    /// a list from one save paired with a map from another.
    /// </summary>
    private readonly object _storeGate = new();
    /// <summary>
    /// WriteStores replaces this list with a fresh copy instead of changing it in place, and
    /// readers return copies, so a snapshot a caller holds does not change under it.
    /// </summary>
    private List<string> _sessionStores = new();
    /// <summary>
    /// An empty string means no store is selected; ProfileFor("") then falls back to
    /// LegacySourceProfile.
    /// </summary>
    private string _sessionCurrent = "";
    /// <summary>
    /// Maps a store name to its profile folder name under data/profiles; ordinal comparison, so
    /// names that differ only in case count as two stores.
    /// </summary>
    private readonly Dictionary<string, string> _sessionProfiles = new(StringComparer.Ordinal);
    /// <summary>
    /// LoginSourceAsync sets this before the login script runs, to "src_" plus a 17-digit local
    /// timestamp down to milliseconds, and it keeps that value even when the login fails.
    /// </summary>
    public string LastLoginProfile { get; private set; } = "";   // 最近一次源店登录用的 profile 目录名（src_ + 时间戳）

    /// <summary>
    /// MigrateAsync copies this to NativePddMover.PublishMode just before running; here only the
    /// value "draft" changes the wording of the summary.
    /// </summary>
    public string PublishMode { get; set; } = "on";   // "on" 上架 | "draft" 草稿箱
    /// <summary>
    /// Copied to NativePddMover.Freight just before each migration, the same way PublishMode is.
    /// </summary>
    public string Freight { get; set; } = "";

    /// <summary>工具箱运行体根目录。</summary>
    public string ToolRoot => _runner.ToolRoot ?? DefaultToolRoot;
    /// <summary>
    /// Used when the runner reports no ToolRoot; RefundQueueFile is built from this path directly,
    /// so the refund queue stays here even when ToolRoot points somewhere else.
    /// </summary>
    private static string DefaultToolRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "pdd_move", "tool");
    /// <summary>
    /// Worked out again on each access, so changing the runner's root sends every later file
    /// operation to the new data folder.
    /// </summary>
    private string DataDir => Path.Combine(ToolRoot, "data");
    private string StoresFile => Path.Combine(DataDir, "stores.json");
    private string StateFile => Path.Combine(DataDir, "collect_state.json");

    // 店铺列表只保存在本次会话的内存中
    public IReadOnlyList<string> LoadStores()
    {
        // Hands back a copy made under the lock, so the caller can enumerate it while another
        // thread saves a new list.
        lock (_storeGate)
            return _sessionStores.ToList();
    }

    public string LoadCurrentStore()
    {
        lock (_storeGate)
            return _sessionCurrent;
    }

    // 店铺名 → 该店独立 profile 目录名；缺省时用旧名单店的 source
    private Dictionary<string, string> LoadProfileMap()
    {
        // A copy, so RegisterSourceStore and RemoveStore can edit it freely before handing it to
        // WriteStores.
        lock (_storeGate)
            return new Dictionary<string, string>(_sessionProfiles, StringComparer.Ordinal);
    }

    public string ProfileFor(string store)
    {
        // An empty name, or a store with no recorded profile, resolves to "source"; a store
        // registered with profile "src_X" resolves to "src_X".
        if (string.IsNullOrEmpty(store) || !LoadProfileMap().TryGetValue(store, out string? d))
            return LegacySourceProfile;
        return d;
    }

    public const string LegacySourceProfile = "source";

    // 把店名映成 src_ + SHA1 前 5 字节的十六进制
    public static string ProfileDirName(string store)
    {
        // SHA-1 of the UTF-8 name, of which only the first 5 bytes are kept, giving 10 lowercase
        // hex characters; the same name always gives the same 14-character folder name.
        byte[] h = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(store));
        return "src_" + Convert.ToHexString(h, 0, 5).ToLowerInvariant();
    }

    /// <summary>
    /// Does not check dir itself; TryDeleteProfile filters out blank names, ".." and the target
    /// profile before using this path.
    /// </summary>
    private string ProfilePath(string dir) => Path.Combine(DataDir, "profiles", dir);

    // 旧 source 目录不再收养
    public string? AdoptLegacySourceLogin() => null;


    // 采集器当前读的页面（source_export/store_info.json）的店名
    public string ReadSourceStoreName()
    {
        try
        {
            // store_info.json is written by the collector scripts; this method only reads it.
            string file = Path.Combine(DataDir, "source_export", "store_info.json");
            // A missing file, an unreadable file or malformed JSON all give "", the same as a file
            // with no "store" key.
            if (!File.Exists(file)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            // The name is trimmed, so a value of spaces only counts as unrecognized, as an empty
            // one does.
            return doc.RootElement.TryGetProperty("store", out JsonElement s) ? (s.GetString() ?? "").Trim() : "";
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return ""; }
    }

    // 目标店条幅的数据源：target_store_info.json（店铺名 + 绑定账号）
    public (string Store, string Account) ReadTargetStoreInfo()
    {
        try
        {
            string file = Path.Combine(DataDir, "target_store_info.json");
            // Without the file, both parts are empty, which DescribeTargetState shows as a store
            // whose name was not recognized.
            if (!File.Exists(file)) return ("", "");
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            // Only string values count; a missing key or a key holding a number or null gives ""
            // for that part alone.
            string Get(string k) => doc.RootElement.TryGetProperty(k, out JsonElement v)
                                    && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Trim() : "";
            return (Get("store"), Get("account"));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return ("", ""); }
    }

    // 保存名单与当前选中店，沿用现有的店铺 → profile 映射
    public void SaveStores(IReadOnlyList<string> stores, string current)
    {
        // The current map is passed on, but WriteStores drops every entry whose store is no longer
        // in the new list.
        WriteStores(stores, current, LoadProfileMap());
    }

    // 一次性替换内存中的名单+选中名+映射（映射只保留名单内的店）
    private void WriteStores(IReadOnlyList<string> stores, string current, Dictionary<string, string> map)
    {
        lock (_storeGate)
        {
            // Copies the caller's list, so later changes to that list do not reach the session
            // state.
            _sessionStores = stores.ToList();
            // A null current becomes "", so LoadCurrentStore never returns null.
            _sessionCurrent = current ?? "";
            _sessionProfiles.Clear();
            // Only mappings for stores still in the list survive; for example, saving ["A"] over a
            // map {A→p1, B→p2} keeps only A→p1.
            foreach (var kv in map)
                if (_sessionStores.Contains(kv.Key)) _sessionProfiles[kv.Key] = kv.Value;
        }
    }

    // -------------------- 源店登录状态（仅本机当前可见） --------------------
    private static readonly string[] LoginCookieNames = { "PASS_ID", "_rp_sid", "ETag", "rec_token" };

    /// <summary>
    /// Depends only on whether the store's profile holds a live login cookie; the browser is not
    /// asked.
    /// </summary>
    public bool CheckSourceLogin(string storeName) => SourceLoginState(storeName).Logged;

    public (bool Logged, DateTime? ExpiresAt) SourceLoginState(string storeName)
    {
        try
        {
            // Stores with no recorded profile read the legacy "source" folder.
            string dir = ProfileFor(storeName);
            // A missing file, unreadable JSON or an IO error all give (false, null), so the caller
            // sees "not logged in" rather than an exception.
            var st = ReadAuthState(Path.Combine(ProfilePath(dir), ".pdd_auth_state.json"));
            return (st.Alive, st.ExpiresAt);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { return (false, null); }
    }

    /// <summary>
    /// ExpiresAt is null either when nothing is alive or when only session cookies without an
    /// expiry keep the login alive.
    /// </summary>
    private readonly record struct AuthStateInfo(bool Alive, DateTime? ExpiresAt);

    private static AuthStateInfo ReadAuthState(string authFile)
    {
        // Without the auth file there is no login at all, which is different from a file whose
        // cookies have all expired; both give the same result here.
        if (!File.Exists(authFile)) return new AuthStateInfo(false, null);
        using var doc = JsonDocument.Parse(File.ReadAllText(authFile, Encoding.UTF8));
        // A root with no "cookies" array is treated as logged out.
        if (!doc.RootElement.TryGetProperty("cookies", out JsonElement cookies)
            || cookies.ValueKind != JsonValueKind.Array)
            return new AuthStateInfo(false, null);
        // Expiry values are compared as Unix seconds, and "expires_utc" is read on the same scale
        // as "expires".
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        DateTime? latest = null;
        bool hasSessionCookie = false;                     // 无过期时间的登录 cookie
        foreach (JsonElement c in cookies.EnumerateArray())
        {
            if (!c.TryGetProperty("name", out JsonElement nm) || nm.ValueKind != JsonValueKind.String) continue;
            // Only cookies named in LoginCookieNames count; every other cookie is ignored, however
            // long it lasts.
            if (Array.IndexOf(LoginCookieNames, nm.GetString() ?? "") < 0) continue;
            double exp = 0;
            // "expires" is used first; "expires_utc" is used only when "expires" is missing or not
            // a number.
            if (c.TryGetProperty("expires", out JsonElement ex) && ex.ValueKind == JsonValueKind.Number)
                exp = ex.GetDouble();
            else if (c.TryGetProperty("expires_utc", out JsonElement eu) && eu.ValueKind == JsonValueKind.Number)
                exp = eu.GetDouble();
            // A value of zero or less, or no numeric expiry at all, marks a session cookie that
            // ends only with the browser session.
            if (exp <= 0) { hasSessionCookie = true; continue; }          // 会话 cookie：视为仍在登录
            // Expired persistent cookies do not count; if every listed cookie has expired and
            // there is no session cookie, the result is logged out.
            if (exp <= now) continue;                                      // 已过期
            var dt = DateTimeOffset.FromUnixTimeSeconds((long)exp).LocalDateTime;
            // Keeps the latest expiry; with login cookies ending one hour and two hours from now,
            // ExpiresAt is the two-hour one, shown in local time.
            if (latest == null || dt > latest.Value) latest = dt;
        }
        // 有未过期的持久登录 cookie 或会话 cookie 即算在线，过期时间取最晚的那个
        return new AuthStateInfo(latest != null || hasSessionCookie, latest);
    }


    // -------------------- 目标店登录状态（LOGGED_IN.flag + 会话文件） --------------------
    public (bool Logged, DateTime? LoginAt, DateTime? ExpiresAt) TargetLoginState()
    {
        // The target store always uses the fixed profile folder "1001", unlike source stores,
        // which get one folder each.
        string profile = Path.Combine(DataDir, "profiles", "1001");
        string flag = Path.Combine(profile, "LOGGED_IN.flag");
        // Without the flag the target store counts as never logged in, even if an auth file is
        // still on disk.
        if (!File.Exists(flag)) return (false, null, null);
        // The flag file's last write time, in local time, is taken as the moment of the last
        // successful target login.
        DateTime loginAt = File.GetLastWriteTime(flag);
        try
        {
            string authFile = Path.Combine(profile, ".pdd_auth_state.json");
            // The flag is there but the session file is gone: logged out, but loginAt is still
            // returned so the banner can name the failed login.
            if (!File.Exists(authFile)) return (false, loginAt, null);
            var st = ReadAuthState(authFile);
            return (st.Alive, loginAt, st.ExpiresAt);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { return (false, loginAt, null); }
    }

    // 条幅文案纯函数（可单测）：与源站条同一口径
    public static (string Text, string Hint, string Tone) DescribeTargetState(
        bool logged, DateTime? loginAt, DateTime? expiresAt,
        string store, string account, DateTime now)
    {
        // The identity suffix is empty when no store name is known, and the account appears only
        // when it is not empty.
        string identity = store.Length == 0 ? ""
            : account.Length > 0 ? $"　铺货店：{store}（账号：{account}）" : $"　铺货店：{store}";
        // Logged out gives the danger tone; the text names the time of the failed login when
        // loginAt is known and otherwise asks for a first scan.
        if (!logged)
            return (loginAt.HasValue
                    ? $"✗ 未登录（{loginAt.Value:MM-dd HH:mm} 那次登录已失效），请重新扫码"
                    : "✗ 未登录，请点「扫码登录铺货店」",
                "先扫码登录铺货店，之后商品直接上架到这家店", "TechDanger");
        // Remaining hours are rounded up: 90 minutes left gives 2, 30 minutes gives 1, and a time
        // already past gives 0 or less.
        int hours = expiresAt is { } e ? (int)Math.Ceiling((e - now).TotalHours) : 0;
        // Anything within 24 hours counts as short term; 30 hours left does not, and shows "valid
        // until" instead.
        bool shortTerm = expiresAt is { } v && hours <= 24;
        // With no expiry known, only session cookies keep the login alive, so the tail says it
        // lasts for this session; Math.Max keeps the hour count from showing 0 or less.
        string tail = expiresAt is not { } t ? "本次会话有效"
            : shortTerm ? $"{Math.Max(hours, 1)} 小时后过期（{t:MM-dd HH:mm}）" : $"有效至 {t:MM-dd HH:mm}";
        // An empty store name adds a note that the name was not recognized but publishing can go
        // ahead; otherwise the identity suffix follows the tail.
        return (
            (shortTerm ? "⚠ 已登录，" : "✓ 已登录 ✅，") + tail + (store.Length == 0 ? "（店名未识别，可直接上架）" : identity),
            shortTerm ? "登录票据快到期了，建议现在点「重新扫码」换新的，避免搬到一半断掉"
                      : "✓ 已登录：商品会直接上架到这家店（无需再勾选）",
            shortTerm ? "TechPurple" : "TechCyan");
    }

    /// <summary>
    /// Removes only the flag, leaving the auth file; TargetLoginState then reports logged out
    /// because it checks the flag first.
    /// </summary>
    public void ClearTargetLoginFlag()
    {
        try
        {
            string flag = Path.Combine(DataDir, "profiles", "1001", "LOGGED_IN.flag");
            if (File.Exists(flag)) File.Delete(flag);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // -------------------- 登录档：退出即全清 --------------------
    // 每次运行只清一次
    private static int _loginPurgedThisRun;

    /// <summary>
    /// The counter is static, so the purge runs once per process across all instances; later calls
    /// return 0 without touching the disk.
    /// </summary>
    public int PurgeSavedLoginsOnce()
    {
        // CompareExchange sets the counter from 0 to 1 atomically, so two threads calling at once
        // still run only one purge.
        if (Interlocked.CompareExchange(ref _loginPurgedThisRun, 1, 0) != 0) return 0;
        return PurgeSavedLogins();
    }

    // 整目录删不掉时的兜底：只删登录凭证文件（会话状态、登录标记、Chromium 的 Cookies 与本地存储）
    internal static int StripCredentialFiles(string profileDir)
    {
        // Counts each listed entry that was actually removed, whether it was a file or a folder;
        // entries that are missing or locked are not counted.
        int n = 0;
        foreach (string rel in new[] {
            ".pdd_auth_state.json", ".pdd_auth_state.json.tmp", "LOGGED_IN.flag",
            // Chromium 登录档
            "Default/Network/Cookies", "Default/Network/Cookies-journal", "Default/Cookies", "Default/Cookies-journal",
            "Default/Network/Network Persistent State", "Default/Local Storage", "Default/Session Storage" })
        {
            // The relative paths are written with forward slashes and converted to the platform
            // separator here.
            string f = Path.Combine(profileDir, rel.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // Some of these names are folders, such as Local Storage, so folders are checked
                // first and removed with their contents.
                if (Directory.Exists(f)) { Directory.Delete(f, true); n++; }
                else if (File.Exists(f)) { File.Delete(f); n++; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return n;
    }

    // 结束占着 profile 目录的浏览器进程树：靠命令行里的目录路径全文匹配，不看父子关系。
    internal static int KillProcessesUsingProfile(string profileDir)
    {
        // Returns how many processes were killed; 0 also covers a missing folder or a failed WMI
        // query.
        int killed = 0;
        try
        {
            if (!Directory.Exists(profileDir)) return 0;
            // The trailing separator is trimmed so a command line naming the folder without one
            // still matches.
            string full = Path.GetFullPath(profileDir).TrimEnd(Path.DirectorySeparatorChar);
            string forward = full.Replace('\\', '/');   // 正斜杠与反斜杠两种写法都要认
            int self = Environment.ProcessId;
            // Uses the WMI Win32_Process class through System.Management to read every process's
            // command line; processes whose command line cannot be read come back empty and are
            // skipped.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process");
            foreach (System.Management.ManagementBaseObject mo in searcher.Get())
            {
                try
                {
                    string cmd = mo["CommandLine"] as string ?? "";
                    if (cmd.Length == 0) continue;
                    // A case-insensitive substring match, with backslashes or with forward
                    // slashes, picks out the processes started with this profile path.
                    if (cmd.IndexOf(full, StringComparison.OrdinalIgnoreCase) < 0
                        && cmd.IndexOf(forward, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    int pid = System.Convert.ToInt32(mo["ProcessId"]);
                    // Skips this process, so the app never kills itself even if its own command
                    // line mentions the folder.
                    if (pid <= 0 || pid == self) continue;
                    try
                    {
                        using var p = System.Diagnostics.Process.GetProcessById(pid);
                        // Kill(true) ends the whole process tree, so helper processes that hold
                        // files open in the profile go too.
                        p.Kill(true);          // 连子进程一起结束
                        // A process that exited between the query and the kill throws and is
                        // skipped without being counted.
                        killed++;
                    }
                    catch (Exception ex) when (ex is ArgumentException
                        or InvalidOperationException or System.ComponentModel.Win32Exception
                        or NotSupportedException) { }
                }
                catch (Exception ex) when (ex is ArgumentException or System.InvalidCastException
                    or OverflowException) { }
                finally { mo.Dispose(); }
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
            or UnauthorizedAccessException or InvalidOperationException) { }
        return killed;
    }

    // 递归摘掉只读/隐藏/系统属性，便于随后递归删除
    internal static void ClearReadOnlyAttributes(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            // Only files have their attributes reset; folder attributes are left as they are.
            foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    FileAttributes a = File.GetAttributes(f);
                    // The whole attribute set is replaced with Normal, so other flags such as
                    // Archive are cleared as well.
                    if ((a & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                        File.SetAttributes(f, FileAttributes.Normal);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // 顽固删除：先摘只读 + 重试几次。
    internal static bool TryForceDeleteDirectory(string dir, int tries = 4, int delayMs = 300)
    {
        // With the defaults, up to 4 attempts and at most 3 pauses of 300 ms, about 0.9 seconds of
        // waiting in all.
        for (int i = 0; i < tries; i++)
        {
            // A folder that is already gone counts as success, including one that vanished between
            // attempts.
            if (!Directory.Exists(dir)) return true;
            // Attributes are cleared again before each attempt, so files written since the last
            // attempt do not block the delete.
            ClearReadOnlyAttributes(dir);
            try { Directory.Delete(dir, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // After the last failed attempt there is no sleep; the result is whether the
                // folder is gone anyway.
                if (i == tries - 1) return !Directory.Exists(dir);
                Thread.Sleep(delayMs);
            }
        }
        // Checked again at the end, since a delete that did not throw is still confirmed by
        // looking.
        return !Directory.Exists(dir);
    }

    /// <summary>
    /// PurgeSavedLogins skips folders with this prefix, and PurgeTrashDirs removes them on a later
    /// run.
    /// </summary>
    internal const string TrashPrefix = "_trash_";

    // 删不掉就换名隔离：在同一父目录下改名为 _trash_ 前缀的目录。改名失败返回 null。
    internal static string? QuarantineDirectory(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return null;
            // A path with no parent, such as a drive root, is never renamed.
            string? parent = Path.GetDirectoryName(dir);
            if (string.IsNullOrEmpty(parent)) return null;
            // Trailing separators are trimmed first, so both "…\\src_a" and "…\\src_a\\" end in
            // the name "src_a".
            string name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Each candidate name is _trash_, a 14-digit local timestamp, "_i" from the second try
            // on, then "_" and the original name; up to 20 names are tried when they clash.
            for (int i = 0; i < 20; i++)
            {
                string dest = Path.Combine(parent, TrashPrefix + stamp + (i == 0 ? "" : "_" + i) + "_" + name);
                if (Directory.Exists(dest) || File.Exists(dest)) continue;
                // The first Move that throws ends the search with null; only a name that is
                // already taken moves on to the next candidate.
                try { Directory.Move(dir, dest); return dest; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or ArgumentException) { return null; }   // 改名失败即放弃
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    // 清掉隔离区历史遗留
    internal static int PurgeTrashDirs(string profilesDir)
    {
        // Counts only the quarantined folders that really went away.
        int removed = 0;
        try
        {
            if (!Directory.Exists(profilesDir)) return 0;
            // Each trash folder gets a short force delete of 2 tries with 150 ms between them, so
            // one locked leftover does not hold up the purge for long.
            foreach (string d in Directory.EnumerateDirectories(profilesDir))
                if (Path.GetFileName(d).StartsWith(TrashPrefix, StringComparison.OrdinalIgnoreCase)
                    && TryForceDeleteDirectory(d, 2, 150)) removed++;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return removed;
    }

    // 退出即全清：逐个删除 profiles 下的目录（含登录档）；删不掉时结束占用进程再删，
    // 仍不行就改名隔离，改名也失败才只剥凭证文件。最后删除目标店信息文件。
    public int PurgeSavedLogins()
    {
        // Returns the number of profile folders handled by any of the steps, not the number of
        // files.
        int removed = 0;
        try
        {
            // Every folder under profiles goes, including the target profile "1001" and every
            // source-store profile.
            string profilesDir = Path.Combine(DataDir, "profiles");
            if (!Directory.Exists(profilesDir)) return 0;
            // Leftovers quarantined on a previous run are cleared first, so they do not pile up.
            PurgeTrashDirs(profilesDir);                              // 上一轮没删掉的，这趟顺手清
            foreach (string d in Directory.EnumerateDirectories(profilesDir))
            {
                // Trash folders that are still present after PurgeTrashDirs are left for a later
                // run instead of being retried here.
                if (Path.GetFileName(d).StartsWith(TrashPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                bool counted = false;
                // Up to 5 plain deletes with 200 ms pauses; the loop ends as soon as the folder is
                // gone.
                for (int retry = 0; retry < 5 && Directory.Exists(d); retry++)   // 进程刚结束文件句柄释放有延迟
                {
                    try { Directory.Delete(d, true); counted = true; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        if (retry < 4) Thread.Sleep(200);
                    }
                }
                // 还在：结束占着这个目录的进程树再删
                if (Directory.Exists(d) && KillProcessesUsingProfile(d) > 0
                    && TryForceDeleteDirectory(d)) counted = true;
                // 整目录删不掉就改名隔离，不在这里等
                if (Directory.Exists(d))
                {
                    // Renaming moves the credentials out of the profile path the login checks use,
                    // so the store shows as logged out even though the files still exist.
                    if (QuarantineDirectory(d) != null) counted = true;
                    else if (StripCredentialFiles(d) > 0) counted = true;   // 改名也失败才退而求其次
                }
                // A folder on which every step failed is not counted.
                if (counted) removed++;
            }
            // 目标店信息（下次扫码重写）
            string targetOut = Path.Combine(DataDir, "target_store_info.json");
            // Deleted so the target banner shows no store or account until the next target login
            // writes this file again.
            try { if (File.Exists(targetOut)) File.Delete(targetOut); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // An IO error at the top level ends the loop early and returns the count reached so far.
        return removed;
    }

    // -------------------- 磁盘清理 --------------------
    // 按修改时间回收采集产生的过期文件，同步剔除孤儿状态，避免 state 无限膨胀。
    public (int Files, long Bytes) CleanupOldData(int days = 3)
    {
        // days is raised to at least 1, so 0 or a negative value still keeps one day; with the
        // default of 3, files last written more than three days before now are removed.
        DateTime cutoff = DateTime.Now.AddDays(-Math.Max(1, days));
        int files = 0; long bytes = 0;

        // Local functions so the counters are shared across all four folders without extra
        // parameters.
        void SweepFile(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // Files written on or after the cutoff are kept; the age comes from LastWriteTime,
                // not the creation time.
                if (fi.LastWriteTime >= cutoff) return;
                // The length is read before the delete, and the counters change only after the
                // delete succeeds.
                long len = fi.Length;
                fi.Delete();
                files++; bytes += len;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        void SweepDir(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Files in every subfolder are checked one by one, so new files deep in a tree
                // keep their folders alive.
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    SweepFile(f);
                // 再收回空目录
                foreach (string d in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories)
                            .OrderByDescending(x => x.Length))
                {
                    try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        SweepDir(Path.Combine(DataDir, "source_products"));
        SweepDir(Path.Combine(DataDir, "migrate_imgs"));
        SweepDir(Path.Combine(DataDir, "shots"));
        SweepDir(Path.Combine(DataDir, "source_export"));

        // Runs after the sweep, so state entries whose product JSON was just deleted are dropped
        // too.
        PruneOrphanCollected();
        return (files, bytes);
    }

    // 清空采集数据：
    // source_products + migrate_imgs + shots + source_export 全删，并剔除孤儿 collect_state 条目。
    public (int Files, long Bytes) WipeCollectedData()
    {
        // Unlike CleanupOldData, there is no age check; every file in the four folders is removed.
        int files = 0; long bytes = 0;
        void WipeDir(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // The byte count is added before the delete, and the file count only after it
                    // succeeds.
                    try { var fi = new FileInfo(f); bytes += fi.Length; fi.Delete(); files++; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                // Empty folders are removed deepest first, as in CleanupOldData.
                foreach (string d in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories)
                            .OrderByDescending(x => x.Length))
                {
                    try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        WipeDir(Path.Combine(DataDir, "source_products"));
        WipeDir(Path.Combine(DataDir, "migrate_imgs"));
        WipeDir(Path.Combine(DataDir, "shots"));
        WipeDir(Path.Combine(DataDir, "source_export"));
        // With source_products emptied, this drops every state entry whose product JSON is gone,
        // which here is all of them.
        PruneOrphanCollected();
        // Deletes only the file on disk; the in-memory session store list is not cleared.
        try { if (File.Exists(StoresFile)) File.Delete(StoresFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return (files, bytes);
    }

    private void PruneOrphanCollected()
    {
        try
        {
            // With no state file there is nothing to prune, and no file is created.
            if (!File.Exists(StateFile)) return;
            var kept = new List<string>();
            int removed = 0;
            using var doc = JsonDocument.Parse(File.ReadAllText(StateFile, Encoding.UTF8));
            // A root that is not an object is left as it is.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                // An entry survives only while source_products/<gid>.json exists; the entry's
                // flags play no part in the check.
                string jf = Path.Combine(DataDir, "source_products", p.Name + ".json");
                if (!File.Exists(jf)) { removed++; continue; }   // JSON 已被清理 → 孤儿，丢弃
                // Names are serialized again for correct escaping, and values are copied as raw
                // JSON text, so kept entries are written back unchanged.
                kept.Add(JsonSerializer.Serialize(p.Name) + ":" + p.Value.GetRawText());
            }
            // The file is rewritten only when at least one entry was dropped, as compact JSON
            // without a BOM.
            if (removed > 0)
                File.WriteAllText(StateFile, "{" + string.Join(",", kept) + "}",
                    new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    // -------------------- 采集/搬家状态（collect_state.json） --------------------

    public IReadOnlyDictionary<string, bool> LoadCollected()
    {
        // Only true values are stored, so this works as a set of collected ids; ids without the
        // flag are absent rather than false.
        var collected = new Dictionary<string, bool>(StringComparer.Ordinal);
        try
        {
            // With no state file, or one that cannot be read or parsed, the result is empty, so
            // every goods item looks uncollected.
            if (!File.Exists(StateFile)) return collected;
            using var doc = JsonDocument.Parse(File.ReadAllText(StateFile, Encoding.UTF8));
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                if (p.Value.TryGetProperty("collected", out JsonElement c) && c.ValueKind == JsonValueKind.True)
                    collected[p.Name] = true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return collected;
    }

    /// <summary>
    /// Gives both sets from a single read of the file; an id can be in both at once.
    /// </summary>
    public (IReadOnlySet<string> Collected, IReadOnlySet<string> Migrated) LoadCollectState()
    {
        var collected = new HashSet<string>(StringComparer.Ordinal);
        var migrated = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(StateFile)) return (collected, migrated);
            using var doc = JsonDocument.Parse(File.ReadAllText(StateFile, Encoding.UTF8));
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                bool isCollected = p.Value.TryGetProperty("collected", out JsonElement c) && c.ValueKind == JsonValueKind.True;
                bool isMigrated = p.Value.TryGetProperty("migrated", out JsonElement m) && m.ValueKind == JsonValueKind.True;
                if (isCollected) collected.Add(p.Name);
                if (isMigrated) migrated.Add(p.Name);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return (collected, migrated);
    }

    public IReadOnlySet<string> LoadMigrated()
    {
        var migrated = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(StateFile)) return migrated;
            using var doc = JsonDocument.Parse(File.ReadAllText(StateFile, Encoding.UTF8));
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                // Entries that are not JSON objects are skipped here instead of being probed.
                if (p.Value.ValueKind != JsonValueKind.Object) continue;
                if (p.Value.TryGetProperty("migrated", out JsonElement m) && m.ValueKind == JsonValueKind.True)
                    migrated.Add(p.Name);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return migrated;
    }

    /// <summary>
    /// Each Mark call rewrites the whole state file through MutateState, so many calls in a row
    /// each reread and rewrite it.
    /// </summary>
    public void MarkCollected(string gid) => MutateState(gid, "collected", true);

    public void MarkMigrated(string gid) => MutateState(gid, "migrated", true);

    /// <summary>
    /// The unpaid flag is set and cleared separately from collected and migrated, and IsUnpaid
    /// reads it back.
    /// </summary>
    public void MarkUnpaid(string gid) => MutateState(gid, "unpaid", true);

    /// <summary>
    /// Writes unpaid as false; the next MutateState drops false values, so the key then vanishes,
    /// which IsUnpaid reads the same way.
    /// </summary>
    public void MarkPaid(string gid) => MutateState(gid, "unpaid", false);

    /// <summary>
    /// True only when the entry for gid exists and holds unpaid true; a missing file, missing entry
    /// or read error gives false.
    /// </summary>
    public bool IsUnpaid(string gid)
    {
        try
        {
            if (!File.Exists(StateFile)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(StateFile, Encoding.UTF8));
            return doc.RootElement.TryGetProperty(gid, out JsonElement g)
                && g.TryGetProperty("unpaid", out JsonElement u) && u.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Passes null, so no store filter is applied and all pending ids come back.
    /// </summary>
    public IReadOnlyList<string> LoadPendingMigrate() => LoadPendingMigrate(null);

    // 已采集未搬家的商品；给了当前店时只留来源是该店（或来源未知）的
    public IReadOnlyList<string> LoadPendingMigrate(string? currentStore)
    {
        var pending = LoadPendingMigrateCore();
        // With no store given, or nothing pending, the unfiltered list is returned as it is.
        if (string.IsNullOrWhiteSpace(currentStore) || pending.Count == 0) return pending;
        var list = new List<string>(pending.Count);
        foreach (string gid in pending)
        {
            string store = SourceStoreOf(gid);
            // Items of unknown source are kept for every store: with current store "Y", an item
            // from "X" is dropped, while one whose product JSON is missing or has no source_store
            // stays.
            if (string.IsNullOrEmpty(store) || store == currentStore) list.Add(gid);
        }
        return list;
    }

    /// <summary>
    /// Returns "" for a missing or unreadable product file or a missing key; the caller reads "" as
    /// unknown source.
    /// </summary>
    private string SourceStoreOf(string gid)
    {
        try
        {
            string file = Path.Combine(DataDir, "source_products", gid + ".json");
            if (!File.Exists(file)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            return doc.RootElement.TryGetProperty("source_store", out JsonElement s) ? s.GetString() ?? "" : "";
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return ""; }
    }

    private IReadOnlyList<string> LoadPendingMigrateCore()
    {
        var pending = new List<string>();
        try
        {
            if (!File.Exists(StateFile)) return pending;
            using var doc = JsonDocument.Parse(File.ReadAllText(StateFile, Encoding.UTF8));
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                bool isCollected = p.Value.TryGetProperty("collected", out JsonElement c) && c.ValueKind == JsonValueKind.True;
                bool isMigrated = p.Value.TryGetProperty("migrated", out JsonElement m) && m.ValueKind == JsonValueKind.True;
                // Pending means collected and not yet migrated; an entry with migrated true is
                // never pending, whatever else it holds.
                if (isCollected && !isMigrated) pending.Add(p.Name);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return pending;
    }

    // 从状态表里剔除这些商品，并删掉它们的采集 JSON；返回剔除的状态条目数
    public int ForgetCollected(IReadOnlyList<string> ids)
    {
        // An empty list changes nothing on disk and returns 0.
        if (ids.Count == 0) return 0;
        // Duplicate ids are folded together, so each one is dropped once and counted once.
        var drop = new HashSet<string>(ids, StringComparer.Ordinal);
        int removed = 0;
        try
        {
            if (File.Exists(StateFile))
            {
                var kept = new List<string>();
                using (var doc = JsonDocument.Parse(File.ReadAllText(StateFile, Encoding.UTF8)))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        {
                            // removed counts only ids that had a state entry; ids that were never
                            // collected add nothing.
                            if (drop.Contains(p.Name)) { removed++; continue; }
                            kept.Add(JsonSerializer.Serialize(p.Name) + ":" + p.Value.GetRawText());
                        }
                }
                // Written back as compact JSON without a BOM, copying each kept entry's raw value.
                File.WriteAllText(StateFile, "{" + string.Join(",", kept) + "}", new UTF8Encoding(false));
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // The product JSON is deleted for every requested id, whether or not it had a state entry,
        // and even if rewriting the state file failed.
        foreach (string gid in drop)
        {
            try
            {
                string jf = Path.Combine(DataDir, "source_products", gid + ".json");
                if (File.Exists(jf)) File.Delete(jf);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    // 缩略图地址去掉图片处理参数（imageMogr2 / imageView2）得到原图
    public static string UpsizeThumbUrl(string url)
    {
        // A null or whitespace URL gives "", and any other URL is trimmed first.
        if (string.IsNullOrWhiteSpace(url)) return "";
        string u = url.Trim();
        int q = u.IndexOf('?');
        // A URL with no query string is returned as it is.
        if (q < 0) return u;
        string query = u[(q + 1)..];
        // Only queries naming imageMogr2 or imageView2, in any case, are stripped; other queries
        // are left alone.
        if (!query.Contains("imageMogr2", StringComparison.OrdinalIgnoreCase)
            && !query.Contains("imageView2", StringComparison.OrdinalIgnoreCase)) return u;
        // The whole query is dropped, so "…/a.jpg?imageMogr2/thumbnail/200x" becomes "…/a.jpg",
        // along with any other parameters in it.
        return u[..q];
    }

    // 采集 JSON 里轮播图的第一张
    public string? BigImageFor(string gid)
    {
        try
        {
            string file = Path.Combine(DataDir, "source_products", gid + ".json");
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            // Without a carousel array, or with only blank entries, the result is null, the same
            // as a missing product file.
            if (doc.RootElement.TryGetProperty("carousel", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (JsonElement e in arr.EnumerateArray())
                {
                    string? img = e.GetString();
                    // Blank strings are skipped, so the first non-blank carousel URL is returned.
                    if (!string.IsNullOrWhiteSpace(img)) return img;
                }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return null;
    }

    // -------------------- 搬家日志（migrate_log.json） --------------------

    public IReadOnlyList<string> ReadMigrateSaved(DateTime sinceUtc)
    {
        var saved = new List<string>();
        try
        {
            string file = Path.Combine(DataDir, "migrate_log.json");
            // A log last written before sinceUtc belongs to an earlier run and is ignored, giving
            // an empty list.
            if (!File.Exists(file) || File.GetLastWriteTimeUtc(file) < sinceUtc) return saved;
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            // The log must be a JSON array of entries; any other root counts as no results.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return saved;
            foreach (JsonElement e in doc.RootElement.EnumerateArray())
            {
                string gid = e.TryGetProperty("goods_id", out JsonElement g) ? g.GetString() ?? "" : "";
                // Only entries with saved true and a non-empty goods_id count; the same id can
                // appear twice, and MigrateAsync removes repeats.
                if (e.TryGetProperty("saved", out JsonElement s) && s.ValueKind == JsonValueKind.True && gid.Length > 0)
                    saved.Add(gid);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return saved;
    }

    // 明确失败：未保存，且带有提示（toast）或原因（why）
    public IReadOnlyList<string> ReadMigrateConfirmedFailed(DateTime sinceUtc, IReadOnlyCollection<string> gids)
    {
        var failed = new List<string>();
        try
        {
            string file = Path.Combine(DataDir, "migrate_log.json");
            // The same staleness rule as ReadMigrateSaved applies: a log older than sinceUtc
            // yields nothing.
            if (!File.Exists(file) || File.GetLastWriteTimeUtc(file) < sinceUtc) return failed;
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return failed;
            foreach (JsonElement e in doc.RootElement.EnumerateArray())
            {
                string gid = e.TryGetProperty("goods_id", out JsonElement g) ? g.GetString() ?? "" : "";
                // Only ids the caller asked about are considered, and each one is added at most
                // once.
                if (gid.Length == 0 || !gids.Contains(gid) || failed.Contains(gid)) continue;
                // An entry marked saved is never reported as failed.
                if (e.TryGetProperty("saved", out JsonElement s) && s.ValueKind == JsonValueKind.True) continue;
                string toast = (e.TryGetProperty("toast", out JsonElement t) ? t.GetString() ?? "" : "").Trim();
                string why = (e.TryGetProperty("why", out JsonElement w) ? w.GetString() ?? "" : "").Trim();
                // An entry that was not saved and gives no toast or why is neither saved nor
                // confirmed failed, so the caller can treat it as unknown.
                if (toast.Length > 0 || why.Length > 0) failed.Add(gid);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return failed;
    }

    // 已保存的商品按上架结果计数：已上架 / 上架结果未知 / 回落为草稿
    public (int Published, int Unknown, int FallbackDraft) ReadMigrateOutcome(DateTime sinceUtc, IReadOnlyCollection<string> gids)
    {
        int published = 0, unknown = 0, fallbackDraft = 0;
        try
        {
            string file = Path.Combine(DataDir, "migrate_log.json");
            // A stale log gives all three counts as zero.
            if (!File.Exists(file) || File.GetLastWriteTimeUtc(file) < sinceUtc) return (0, 0, 0);
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return (0, 0, 0);
            foreach (JsonElement e in doc.RootElement.EnumerateArray())
            {
                string gid = e.TryGetProperty("goods_id", out JsonElement g) ? g.GetString() ?? "" : "";
                // Entries are counted per log line, not per distinct id, so an id logged twice is
                // counted twice.
                if (gid.Length == 0 || !gids.Contains(gid)) continue;
                // Only saved entries with a "published" key count; saved entries without that key
                // are in none of the three numbers.
                if (!e.TryGetProperty("saved", out JsonElement s) || s.ValueKind != JsonValueKind.True
                    || !e.TryGetProperty("published", out JsonElement p)) continue;
                // published true counts as published and null as unknown; any other value counts
                // as a draft only when fallback_draft is true, and otherwise is not counted at
                // all.
                if (p.ValueKind == JsonValueKind.True) published++;
                else if (p.ValueKind == JsonValueKind.Null) unknown++;
                else if (e.TryGetProperty("fallback_draft", out JsonElement f) && f.ValueKind == JsonValueKind.True)
                    fallbackDraft++;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return (published, unknown, fallbackDraft);
    }

    private void MutateState(string gid, string key, bool value)
    {
        try
        {
            // The whole file is loaded into nested dictionaries, changed in memory and written
            // back in full.
            var all = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
            if (File.Exists(StateFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(StateFile, Encoding.UTF8));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    var inner = new Dictionary<string, bool>(StringComparer.Ordinal);
                    foreach (JsonProperty q in p.Value.EnumerateObject())
                        if (q.Value.ValueKind == JsonValueKind.True) inner[q.Name] = true;
                    all[p.Name] = inner;
                }
            }
            // An id not yet in the file gets a new, empty entry.
            if (!all.TryGetValue(gid, out var cur)) { cur = new Dictionary<string, bool>(StringComparer.Ordinal); all[gid] = cur; }
            cur[key] = value;
            // The data folder is created if needed, so the first Mark call works on a fresh
            // install.
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(StateFile,
                JsonSerializer.Serialize(all, new JsonSerializerOptions
                { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }
    // -------------------- 计费（HTTP API） --------------------

    public static async Task<PddBillingResult> BillAsync(string gid, string phase, CancellationToken ct)   // phase: claim | refund | commit
    {
        // At most two tries; the second happens only after an "unauthorized" reply and a
        // successful session recovery.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The token is read again on each try, so the retry uses the token
            // TryRecoverSessionAsync just restored.
            string token = App.CurrentUser?.SessionToken ?? "";
            if (token.Length == 0) return new PddBillingResult(false, "未登录工具箱账号，无法计费", 0, "unauthorized");
            using JsonDocument? doc = await OnlineApi.PddCollectChargeAsync(token, gid, phase, ct).ConfigureAwait(false);
            // No reply means a network failure; it is not retried, and the message tells the user
            // nothing was collected or charged.
            if (doc is null) return new PddBillingResult(false, "计费服务连接失败，请检查网络后重试（本次未采集、未扣积分）", 0, "network");
            var root = doc.RootElement;
            // The server's points are applied from every reply, failed ones included, before the
            // result is judged.
            App.ApplyServerPoints(root);
            bool ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            string code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            if (!ok && code == "unauthorized" && attempt == 0 && await App.TryRecoverSessionAsync(ct).ConfigureAwait(false))
                continue;                                              // 会话失效，换新令牌重试一次
            // points_charged defaults to 0 when missing or not a number.
            int charged = root.TryGetProperty("points_charged", out var ch) && ch.ValueKind == JsonValueKind.Number ? ch.GetInt32() : 0;
            string err = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
            // On failure the server's error text is used, or a generic failure message when it is
            // empty.
            return new PddBillingResult(ok, ok ? "" : (err.Length > 0 ? err : "计费失败"), charged, code);
        }
        return new PddBillingResult(false, "登录已失效，请重新登录工具箱", 0, "unauthorized");
    }
    /// <summary>
    /// Static, and built from DefaultToolRoot rather than ToolRoot, so the static refund methods
    /// can find the queue without an instance.
    /// </summary>
    private static string RefundQueueFile =>
        Path.Combine(DefaultToolRoot, "data", "pending_refunds.json");

    // 上架/下载失败后退款（只退一次，服务端校验）
    public static async Task<PddBillingResult> RefundAsync(string gid)
    {
        // Up to 3 tries, waiting 1.2 s before the second and 2.4 s before the third.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0) { try { await Task.Delay(1200 * attempt).ConfigureAwait(false); } catch { } }
            string token = App.CurrentUser?.SessionToken ?? "";
            if (token.Length == 0) return new PddBillingResult(false, "未登录工具箱账号，无法退款", 0, "unauthorized");
            // CancellationToken.None is used, so a refund that has started is not cut short by the
            // caller cancelling.
            using var doc = await OnlineApi.PddCollectChargeAsync(token, gid, "refund", CancellationToken.None).ConfigureAwait(false);
            // No reply leads to another try; all three tries failing this way gives the "network"
            // result after the loop.
            if (doc is null) continue;                               // 网络抖动 → 延迟重试，服务端幂等
            var root = doc.RootElement;
            App.ApplyServerPoints(root);
            bool ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            string code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            // A recovered session also uses up one of the three tries.
            if (!ok && code == "unauthorized" && await App.TryRecoverSessionAsync(CancellationToken.None).ConfigureAwait(false)) continue;
            // The refunded count travels in the result's Charged field.
            int refunded = root.TryGetProperty("refunded", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt32() : 0;
            string err = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
            return new PddBillingResult(ok, ok ? "" : (err.Length > 0 ? err : "退款失败"), refunded, code);
        }
        return new PddBillingResult(false, "退款服务连接失败", 0, "network");
    }

    public static void EnqueueRefund(string gid)
    {
        // Reads, adds the id only if it is absent, and writes the whole queue back, so queuing an
        // id twice leaves one entry.
        try { var q = ReadRefundQueue(); if (!q.Contains(gid)) q.Add(gid); WriteRefundQueue(q); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Returns the total points refunded in this pass; log, when given, gets one line per
    /// successful refund.
    /// </summary>
    public static async Task<int> FlushPendingRefundsAsync(Action<string>? log)
    {
        var q = ReadRefundQueue();
        // An empty or missing queue returns 0 without writing the file.
        if (q.Count == 0) return 0;
        int total = 0; var left = new List<string>();
        foreach (string gid in q)
        {
            var r = await RefundAsync(gid).ConfigureAwait(false);
            // Only successful refunds leave the queue; failed ids stay for the next flush.
            if (r.Ok) { total += r.Charged; log?.Invoke($"[{gid}] 补退上次采集失败的 {r.Charged} 积分"); }
            else left.Add(gid);
        }
        // The queue file is overwritten with only the ids that failed this time.
        WriteRefundQueue(left);
        return total;
    }

    private static List<string> ReadRefundQueue()
    {
        // A missing, unreadable or malformed queue file reads as an empty queue.
        try { return File.Exists(RefundQueueFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RefundQueueFile)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
    private static void WriteRefundQueue(List<string> list)
    {
        // Creates the data folder first, since the queue may be written before anything else
        // exists there.
        try { string? dir = Path.GetDirectoryName(RefundQueueFile); if (dir is not null) Directory.CreateDirectory(dir); File.WriteAllText(RefundQueueFile, JsonSerializer.Serialize(list), new UTF8Encoding(false)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    // 单次采集价格（上架+下载合计）
    public static async Task<int> CollectCostAsync()
    {
        try
        {
            // The price comes from the server's client config at point_costs.pdd_collect.
            using var doc = await OnlineApi.GetClientConfigAsync().ConfigureAwait(false);
            if (doc is not null && doc.RootElement.TryGetProperty("point_costs", out var costs)
                && costs.TryGetProperty("pdd_collect", out var cost) && cost.ValueKind == JsonValueKind.Number)
                return cost.GetInt32();
        }
        catch
        {
        }
        // When the config cannot be fetched or has no numeric price, the cost falls back to 20.
        return 20;
    }

    // -------------------- 运行体目录 / 准备 --------------------

    public void SetToolDirectory(string directory) => NativePddMover.ToolDirectoryOverride = directory;

    /// <summary>确保运行体已解压并可执行（用于管理后台「打开」等）。</summary>
    public async Task<bool> EnsureReadyAsync(Action<string>? log, CancellationToken ct)
        => await _runner.EnsureToolAsync(log, ct).ConfigureAwait(false);

    // -------------------- 登录 --------------------

    public Task<PddStepResult> LoginTargetAsync(Action<string>? log, CancellationToken ct)
        => RunStepAsync("target_mms_login.py", Array.Empty<string>(), log, ct,
            ok => ok ? "铺货店登录成功" : "铺货店未登录（超时或未完成扫码）");

    // -------------------- 店铺登录校验与注册 --------------------
    public async Task<bool?> VerifyLoginAsync(string profile, Action<string>? log = null, CancellationToken ct = default)
    {
        // The profile is passed to the script as an argument, while RunStepAsync still sets
        // NativePddMover.SourceProfile from the current store.
        var r = await RunStepAsync("verify_login.py", new[] { profile }, log, ct,
            _ => "检查店铺登录状态").ConfigureAwait(false);
        // 只采纳真正的验票输出行，别被混进来的无关 JSON 行误判
        foreach (string line in r.Lines)
        {
            // The JSON is parsed from the first brace on, so a line with a log prefix before the
            // object still parses.
            int i = line.IndexOf('{');
            // Only lines that contain "logged_in" are tried, so other JSON in the output cannot
            // decide the answer.
            if (i < 0 || !line.Contains("logged_in")) continue;
            try
            {
                using var doc = JsonDocument.Parse(line[i..]);
                // The first line that parses and holds the key decides: true only for a JSON true,
                // false for any other value.
                if (doc.RootElement.TryGetProperty("logged_in", out var v))
                    return v.ValueKind == JsonValueKind.True;
            }
            catch (JsonException) { }
        }
        // null means no usable answer, which is different from an answer of not logged in.
        return null;
    }
    public async Task<PddStepResult> LoginSourceAsync(Action<string>? log, CancellationToken ct)
    {
        // Each login gets a new timestamped profile folder, so a fresh login never reuses an old
        // session's files.
        string dir = "src_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        LastLoginProfile = dir;
        // The new folder is passed as the explicit profile, so the login script writes into it
        // instead of the current store's profile.
        var r = await RunStepAsync("source_mms_login.py", Array.Empty<string>(), log, ct,
            ok => ok ? "采集店登录成功" : "采集店未登录（超时或未完成扫码）", dir).ConfigureAwait(false);
        // On success the store name is read from the collector's store_info.json and linked to the
        // new profile; on failure the unused folder is deleted in the background.
        if (r.Ok) RegisterSourceStore(ReadSourceStoreName(), dir);
        else TryDeleteProfile(dir);
        return r;
    }

    // 登记采集店并设为当前选中；同名店换了新 profile 时删掉旧 profile
    public string RegisterSourceStore(string name, string profileDir)
    {
        var names = LoadStores().ToList();
        // A blank name becomes a numbered placeholder from the current count: with 2 stores saved,
        // the new one is number 3.
        if (string.IsNullOrWhiteSpace(name)) name = "采集店-" + (names.Count + 1);
        var map = LoadProfileMap();
        // When a store logs in again into a new folder, its old folder is deleted, except the
        // shared legacy "source" folder.
        if (map.TryGetValue(name, out string? old) && old != profileDir && old != LegacySourceProfile)
            TryDeleteProfile(old);
        // An empty profileDir keeps any existing mapping for the name.
        if (!string.IsNullOrEmpty(profileDir)) map[name] = profileDir;
        if (!names.Contains(name)) names.Add(name);
        // The registered store also becomes the current selection.
        WriteStores(names, name, map);
        return name;
    }

    public void RemoveStore(string name)
    {
        var map = LoadProfileMap();
        // The store's own profile folder is deleted, but never the legacy "source" one.
        if (map.TryGetValue(name, out string? d) && d != LegacySourceProfile) TryDeleteProfile(d);
        var next = LoadStores().Where(s => s != name).ToList();
        var cur = LoadCurrentStore();
        // The old map is passed as it is; WriteStores drops the removed name because it is no
        // longer in the list, and a selection that pointed at it is cleared.
        WriteStores(next, cur == name ? "" : cur, map);
    }

    // 删除档还在持续占用时会抛 IO 异常，后台重试几次（进程刚结束句柄释放有延迟）
    private void TryDeleteProfile(string dir)
    {
        // Refuses blank names, any name containing "..", and the target profile "1001", so this
        // delete stays inside profiles and never removes the target login.
        if (string.IsNullOrWhiteSpace(dir) || dir.Contains("..") || dir == "1001") return;
        string path = ProfilePath(dir);
        // Runs in the background without being awaited; the caller returns before the folder is
        // gone.
        _ = Task.Run(async () =>
        {
            // Up to 5 attempts with 800 ms pauses, stopping as soon as the folder no longer
            // exists.
            for (int i = 0; i < 5 && Directory.Exists(path); i++)
            {
                try { Directory.Delete(path, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { await Task.Delay(800).ConfigureAwait(false); }
            }
        });
    }

    // -------------------- 采集 --------------------

    public async Task<IReadOnlyList<PddSourceItem>> FetchSourceListAsync(int pages, Action<string>? log, CancellationToken ct)
        => (await FetchSourcePagesAsync(pages, 0, log, ct).ConfigureAwait(false)).Items;

    public async Task<PddSourceBatch> FetchSourcePagesAsync(int pages, int skip, Action<string>? log, CancellationToken ct)
    {
        // pages is held to 1..50 and skip to 0..500; for example, 0 pages becomes 1 and 80 becomes
        // 50.
        pages = Math.Clamp(pages, 1, 50);
        skip = Math.Clamp(skip, 0, 500);
        var r = await RunStepAsync("source_list_json.py", new[] { pages.ToString(), skip.ToString() }, log, ct,
            ok => ok ? $"获取 {pages} 页商品列表" : "拉取商品列表失败").ConfigureAwait(false);
        // The end of the list is detected only from the script's log text.
        bool done = r.Lines.Any(l => l.Contains("已到最后一页") || l.Contains("找不到下一页按钮"));
        return new PddSourceBatch(ParseSourceList(r), done);
    }

    public async Task<PddSourceBatch> FetchAllSourceAsync(Action<string>? log, CancellationToken ct)
    {
        // 到底由脚本自判；这里仅取足以装下整店的安全上界
        var r = await RunStepAsync("source_list_json.py", new[] { AllPagesCap.ToString(), "0" }, log, ct,
            ok => ok ? "读取全店商品" : "读取全店商品失败").ConfigureAwait(false);
        // done is always true here, since the whole store was requested in one run.
        return new PddSourceBatch(ParseSourceList(r), true);
    }

    /// <summary>
    /// FetchAllSourceAsync passes this as the page count; the script is expected to stop at the
    /// last page before reaching it.
    /// </summary>
    public const int AllPagesCap = 1000;   // 整店读取的页数上界
    /// <summary>
    /// FreightChoices falls back to this template name when nothing else is available.
    /// </summary>
    public const string DefaultFreight = "新疆西藏不配送默认模板";

    public static IReadOnlyList<string> ParseGoodsIds(string input)
    {
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Splits on whitespace, ASCII and full-width commas and semicolons, and the enumeration
        // comma.
        foreach (string tok in System.Text.RegularExpressions.Regex.Split(input ?? "", @"[\s,，;；、]+"))
        {
            if (tok.Length == 0) continue;
            // goods_id=digits is tried first; otherwise the first run of at least 12 digits is
            // used.
            var m = System.Text.RegularExpressions.Regex.Match(tok, @"goods_id=(\d+)");
            if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(tok, @"(\d{12,})");
            // Repeats are dropped but the order is kept: "…?goods_id=123, 456789012345 123" gives
            // ["123", "456789012345"], and the final "123" matches neither pattern.
            if (m.Success && seen.Add(m.Groups[1].Value)) ids.Add(m.Groups[1].Value);
        }
        return ids;
    }

    private static IReadOnlyList<PddSourceItem> ParseSourceList(PddStepResult run)
    {
        // A failed run gives an empty list even if it printed an array.
        if (!run.Ok) return Array.Empty<PddSourceItem>();
        // The last output line that starts with '[' is taken as the result, so earlier arrays in
        // the log are ignored.
        string? arr = run.Lines.LastOrDefault(l => l.TrimStart().StartsWith('['));
        if (arr is null) return Array.Empty<PddSourceItem>();
        try
        {
            using var doc = JsonDocument.Parse(arr);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<PddSourceItem>();
            var list = new List<PddSourceItem>();
            foreach (JsonElement e in doc.RootElement.EnumerateArray())
            {
                string gid = e.TryGetProperty("gid", out var g) ? g.GetString() ?? "" : "";
                string title = e.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                string copied = e.TryGetProperty("copied", out var c) ? c.GetString() ?? "" : "";
                string created = e.TryGetProperty("created", out var d) ? d.GetString() ?? "" : "";
                string thumb = e.TryGetProperty("mainImage", out var m) ? m.GetString() ?? "" : "";
                // Items without a gid are left out; missing text fields become "".
                if (gid.Length > 0) list.Add(new PddSourceItem(gid, title, copied, created, thumb));
            }
            return list;
        }
        catch (JsonException) { return Array.Empty<PddSourceItem>(); }
    }

    public Task<PddStepResult> ScrapeAsync(string gid, Action<string>? log, CancellationToken ct)
        => RunStepAsync("scrape_one.py", new[] { gid }, log, ct, ok => ok ? $"商品 {gid} 采集完成" : $"商品 {gid} 采集失败");

    /// <summary>
    /// A negative limit goes to the script as 0, while the summary still shows the value that was
    /// passed in.
    /// </summary>
    public Task<PddStepResult> ScrapeAllAsync(int limit, Action<string>? log, CancellationToken ct)
        => RunStepAsync("source_scraper.py", new[] { Math.Max(0, limit).ToString() }, log, ct,
            ok => ok ? $"整店采集完成（{limit} 个）" : "整店采集失败");

    // -------------------- 搬家 --------------------

    public Task<PddStepResult> MigrateAsync(int limit, Action<string>? log, CancellationToken ct)
    {
        // These are static runner settings, so they are set just before the run for the script to
        // pick up.
        NativePddMover.PublishMode = PublishMode;
        NativePddMover.Freight = Freight;
        return RunStepAsync("migrate_full.py", new[] { Math.Max(0, limit).ToString() }, log, ct,
            ok => ok ? $"搬运完成 {limit} 个（{(PublishMode == "draft" ? "草稿" : "上架")}）" : "搬运未全部完成");
    }

    /// <summary>Moves these collected goods; the saved ones are those the runtime's log reports saved.</summary>
    public async Task<(PddStepResult Result, IReadOnlyList<string> Saved)> MigrateAsync(IReadOnlyList<string> gids, Action<string>? log, CancellationToken ct)
    {
        // The log must have been written no earlier than two seconds before the run started, so a
        // log left from an older run is ignored.
        var since = DateTime.UtcNow.AddSeconds(-2);
        // Only the number of ids reaches the script, as its limit; the ids themselves are used
        // only to filter the log afterwards.
        var result = await MigrateAsync(gids.Count, log, ct).ConfigureAwait(false);
        // Saved ids are kept only if they were requested, and each appears once.
        return (result, ReadMigrateSaved(since).Where(gids.Contains).Distinct().ToList());
    }

    // -------------------- 运费模板 --------------------
    // 名单保存在本机 data/freight_templates.json；未登录或名单为空时只给默认模板。

    public static (IReadOnlyList<string> Names, string Selected) FreightChoices(bool logged, IReadOnlyList<string> cached, string selected)
    {
        // Logged out, or with no cached list, the default template is the only choice and is
        // selected.
        if (!logged || cached.Count == 0) return (new[] { DefaultFreight }, DefaultFreight);
        // The saved choice is kept if it is still listed, then the default if listed, then the
        // first name; with cached ["A"] and selected "B", the result is "A".
        string sel = cached.Contains(selected) ? selected : cached.Contains(DefaultFreight) ? DefaultFreight : cached[0];
        return (cached, sel);
    }

    public async Task<(bool Ok, IReadOnlyList<string> Names, string Error)> FetchFreightTemplatesAsync(int pages, Action<string>? log, CancellationToken ct)
    {
        // pages is held to 1..50, like FetchSourcePagesAsync.
        int n = Math.Clamp(pages, 1, 50);
        // Templates belong to the target store, so its fixed "1001" profile is passed to the
        // script.
        string profile = Path.Combine(DataDir, "profiles", "1001");
        log?.Invoke($"运费模板：读取最新 {n} 页…");
        var r = await RunStepAsync("freight_templates.py", new[] { profile, n.ToString() }, log, ct,
            _ => "运费模板").ConfigureAwait(false);
        var names = ParseFreightNames(r.Lines);
        // Any names found count as success, whatever the script's exit code.
        if (names.Count > 0) return (true, names, "");
        // The error is chosen from the output: a not-logged-in line first, then cancellation shown
        // by RunStepAsync's summary, then a generic pointer to the log.
        string err = r.Lines.Any(l => l.Contains("未登录")) ? "铺货店未登录，请先在「① 店铺授权」扫码登录铺货店"
                   : r.Summary == "已取消" ? "已取消" : "没读到运费模板（可在运行日志查看原因）";
        return (false, Array.Empty<string>(), err);
    }

    // 子进程 stdout 最后一行 JSON 数组 → 模板名去重有序；解析失败给空
    public static IReadOnlyList<string> ParseFreightNames(IEnumerable<string> lines)
    {
        // Only a line that starts with [" after leading spaces qualifies, so an empty array line
        // is never picked and gives no names.
        string? arr = lines.LastOrDefault(l => l.TrimStart().StartsWith("[\""));
        var names = new List<string>();
        if (arr is null) return names;
        try
        {
            using var doc = JsonDocument.Parse(arr.Trim());
            foreach (JsonElement e in doc.RootElement.EnumerateArray())
            {
                string? n = e.ValueKind == JsonValueKind.String ? e.GetString()?.Trim() : null;
                // Names are trimmed, empty ones are skipped, and repeats are dropped in first-seen
                // order.
                if (!string.IsNullOrEmpty(n) && !names.Contains(n)) names.Add(n);
            }
        }
        catch (JsonException) { }
        return names;
    }

    private string FreightFile => Path.Combine(DataDir, "freight_templates.json");

    // 保存模板名单与选中项
    public void SaveFreight(IReadOnlyList<string> names, string selected)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            // Saved as an object with "names" and "selected"; any failure is ignored, so the
            // choice may simply not persist.
            File.WriteAllText(FreightFile, JsonSerializer.Serialize(new { names, selected }), new UTF8Encoding(false));
        }
        catch { }
    }

    public (IReadOnlyList<string> Names, string Selected) LoadFreight()
    {
        try
        {
            // With no file, an empty list and empty selection come back, which FreightChoices
            // turns into the default template.
            if (!File.Exists(FreightFile)) return (Array.Empty<string>(), "");
            using var doc = JsonDocument.Parse(File.ReadAllText(FreightFile));
            var names = new List<string>();
            if (doc.RootElement.TryGetProperty("names", out var n) && n.ValueKind == JsonValueKind.Array)
                foreach (var e in n.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString())) names.Add(e.GetString()!);
            string sel = doc.RootElement.TryGetProperty("selected", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "";
            return (names, sel);
        }
        catch { return (Array.Empty<string>(), ""); }
    }

    public void ClearFreight()
    {
        // Deletes only the saved list and choice; the next LoadFreight returns empty.
        try { if (File.Exists(FreightFile)) File.Delete(FreightFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // -------------------- 内部 --------------------

    private async Task<PddStepResult> RunStepAsync(string script, string[] args, Action<string>? log, CancellationToken ct, Func<bool, string> summary, string? profile = null)
    {
        // Every script run first makes sure the runtime is unpacked; if it is not, the step fails
        // without running.
        if (!await _runner.EnsureToolAsync(log, ct).ConfigureAwait(false))
            return new PddStepResult(false, "运行体未就绪（找不到拼上拼搬家运行体）", Array.Empty<string>());
        // Uses the explicit profile when given, otherwise the current store's profile, which is
        // the legacy "source" folder when no store is selected.
        NativePddMover.SourceProfile = profile ?? ProfileFor(LoadCurrentStore());
        var run = await _runner.RunScriptAsync(script, args, log, ct).ConfigureAwait(false);
        bool ok = run.ExitCode == 0;
        // A cancelled run reports "已取消" whatever its exit code, and FetchFreightTemplatesAsync
        // looks for that exact text.
        if (run.Cancelled) return new PddStepResult(false, "已取消", run.Lines);
        // Success means exit code 0; the summary function gets that result, and all output lines
        // are passed on for the callers to parse.
        return new PddStepResult(ok, summary(ok), run.Lines);
    }
}
