/*
 * Keeps a per-account ledger of completed tasks as a JSON file on the local machine and answers
 * weekly and monthly usage questions using UTC+8 calendar boundaries. Every public read or write
 * takes the process-wide Gate lock and then a named mutex for the account, reads the ledger, drops
 * events older than 90 days and writes the file back through a temporary file. An unreadable or
 * invalid ledger file is replaced by an empty one. Image tasks store SHA-256 keys of distinct
 * image paths, so image counts are per distinct file, while each text task counts as one.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObneTec.Client.Services;

public sealed class NativeUsageStore
{
    /// <summary>
    /// Gate serializes threads inside this process; the per-account named mutex taken in each
    /// public method serializes processes that share the same ledger file.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// A fixed UTC+8 offset with no daylight saving, used only for the week and month boundaries.
    /// </summary>
    private static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);
    private readonly string? _optionalStorageRoot;
    public NativeUsageStore(string? optionalStorageRoot=null)
    {
        // A relative root is resolved once, against the current directory at construction time.
        _optionalStorageRoot=optionalStorageRoot is null ? null : Path.GetFullPath(optionalStorageRoot);
    }

    public void RecordCompletedTask(string identity,string kind,IEnumerable<string> files,DateTimeOffset completedAtUtc)
    {
        // A blank identity silently records nothing, whereas a null file list or a bad kind
        // throws.
        if(string.IsNullOrWhiteSpace(identity)) return;
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        kind=kind.Trim().ToLowerInvariant();
        if(!KnownKind(kind))throw new ArgumentException("未知统计任务类型。",nameof(kind));
        completedAtUtc=completedAtUtc.ToUniversalTime();
        var utcNow=DateTimeOffset.UtcNow;
        // Non-image kinds store an empty key list, and Read treats a non-image event that carries
        // keys as corruption.
        var keys=IsImageKind(kind) ? FinalImageKeys(files) : [];
        var account=AccountKey(identity);
        lock(Gate){
            using var mutex=new Mutex(false,@"Local\ObneTec.NativeUsage."+account);
            Enter(mutex);
            try{
                var path=LedgerPath(account);
                var ledger=Read(path,utcNow);
                var pruned=Prune(ledger,utcNow);
                // An event this old would be removed by the next prune, so it is not added; the
                // file is written only if pruning changed it.
                if(completedAtUtc<utcNow.AddDays(-90)){
                    if(pruned)Save(path,ledger);
                    return;
                }
                // RecordedSince only ever moves back to the earliest completion seen, so it can be
                // earlier than the ledger file itself.
                ledger.RecordedSince=ledger.RecordedSince<=completedAtUtc ? ledger.RecordedSince : completedAtUtc;
                ledger.Events.Add(new CompletedEvent{Kind=kind,CompletedAtUtc=completedAtUtc,FinalImageKeys=keys});
                Save(path,ledger);
            }finally{mutex.ReleaseMutex();}
        }
    }

    public UsageSnapshot GetCurrentWeek(string identity,DateTimeOffset nowUtc)
    {
        nowUtc=nowUtc.ToUniversalTime();
        var local=nowUtc.ToOffset(BeijingOffset);
        // Steps back to Monday: Sunday (0) gives (0+6)%7 = 6 days back, and Wednesday (3) gives 2.
        var start=new DateTimeOffset(local.Date.AddDays(-(((int)local.DayOfWeek+6)%7)),BeijingOffset);
        var end=start.AddDays(7);
        // With no identity the snapshot is all zeros, and its RecordedSince is nowUtc.
        if(string.IsNullOrWhiteSpace(identity))return new UsageSnapshot(start,end,nowUtc,0,0,0,Array.Empty<UsageEntry>());
        var account=AccountKey(identity);
        lock(Gate){
            using var mutex=new Mutex(false,@"Local\ObneTec.NativeUsage."+account);
            Enter(mutex);
            try{
                var path=LedgerPath(account);
                var ledger=Read(path,nowUtc);
                // Pruning uses the real clock rather than nowUtc, so a past nowUtc cannot stop old
                // events from being removed.
                if(Prune(ledger,DateTimeOffset.UtcNow))Save(path,ledger);
                // Events dated after nowUtc are left out even when they fall inside the current
                // week.
                var entries=ledger.Events.Where(e=>e.CompletedAtUtc>=start&&e.CompletedAtUtc<end&&e.CompletedAtUtc<=nowUtc)
                    .OrderByDescending(e=>e.CompletedAtUtc)
                    .Select(e=>new UsageEntry(
                        e.Kind,
                        e.CompletedAtUtc,
                        e.FinalImageKeys.Count,
                        IsTextKind(e.Kind)?1:0))
                    .ToArray();
                return new UsageSnapshot(
                    start,
                    end,
                    ledger.RecordedSince,
                    entries.Sum(e=>e.ImageCount),
                    entries.Sum(e=>e.TextCount),
                    entries.Length,
                    Array.AsReadOnly(entries));
            }finally{mutex.ReleaseMutex();}
        }
    }
    public long GetMonthImageTotal(string identity,DateTimeOffset nowUtc)
    {
        nowUtc=nowUtc.ToUniversalTime();
        if(string.IsNullOrWhiteSpace(identity))return 0;
        var local=nowUtc.ToOffset(BeijingOffset);
        // The first day of the month at midnight in UTC+8, so end is midnight on the first day of
        // the next month.
        var start=new DateTimeOffset(new DateTime(local.Year,local.Month,1),BeijingOffset);
        var end=start.AddMonths(1);
        var account=AccountKey(identity);
        lock(Gate){
            using var mutex=new Mutex(false,@"Local\ObneTec.NativeUsage."+account);
            Enter(mutex);
            try{
                var path=LedgerPath(account);
                var ledger=Read(path,nowUtc);
                if(Prune(ledger,DateTimeOffset.UtcNow))Save(path,ledger);
                // Only image keys are summed, so text and video_gen tasks add nothing to this
                // total.
                return ledger.Events
                    .Where(e=>e.CompletedAtUtc>=start && e.CompletedAtUtc<end && e.CompletedAtUtc<=nowUtc)
                    .Sum(e=>(long)e.FinalImageKeys.Count);
            }finally{mutex.ReleaseMutex();}
        }
    }
    private static bool IsTextKind(string kind)=>kind is "text" or "analysis" or "prompt_gen" or "prompt_opt" or "prompt_reverse" or "label_materials" or "label_research";
    private static bool IsImageKind(string kind)=>kind is "image" or "fakeimg" or "whitebg" or "wmrm" or "prod_replace"
        or "label_design" or "detail_replace" or "detail_design" or "random_delivery" or "doubao_wm" or "label_candidates" or "img_design";
    /// <summary>
    /// video_gen is accepted and stored but counts toward neither images nor texts.
    /// </summary>
    private static bool KnownKind(string kind)=>IsTextKind(kind)||IsImageKind(kind)||kind=="video_gen";

    /// <summary>
    /// Applies the same counting rules as the ledger without touching disk; an unknown kind returns
    /// (0,0) instead of throwing.
    /// </summary>
    public static (long Images,long Texts) CountForReport(string kind,IEnumerable<string> files)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        kind=kind.Trim().ToLowerInvariant();
        if(!KnownKind(kind))return (0,0);
        return (IsImageKind(kind)?FinalImageKeys(files).Count:0,IsTextKind(kind)?1:0);
    }

    private static List<string> FinalImageKeys(IEnumerable<string> files)
    {
        var keys=new HashSet<string>(StringComparer.Ordinal);
        foreach(var raw in files)
        {
            if(string.IsNullOrWhiteSpace(raw))continue;
            // Surrounding whitespace is trimmed first, then quote characters, so a quoted path
            // keeps its inner spaces.
            var path=raw.Trim().Trim('"');
            if(!Path.IsPathFullyQualified(path))continue;
            var extension=Path.GetExtension(path).ToLowerInvariant();
            if(extension is not(".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".tif" or ".tiff" or ".gif"))continue;
            // Separators are unified and case is folded, so spellings of one file that differ only
            // in case or slash style share a key; the ledger holds the hashes, not the paths.
            path=Path.GetFullPath(path).Replace('/', '\\').ToUpperInvariant();
            keys.Add(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))));
        }
        // Sorting makes the stored key order deterministic.
        return keys.OrderBy(k=>k,StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The result is 64 hex characters and names both the ledger file and the mutex, so the raw
    /// identity never appears in either.
    /// </summary>
    private static string AccountKey(string identity)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("native-usage:v1:"+identity)));

    private string LedgerPath(string key)
    {
        if(_optionalStorageRoot!=null)return Path.Combine(_optionalStorageRoot,key+".json");
        var root=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if(string.IsNullOrWhiteSpace(root))throw new IOException("本地应用数据目录不可用。");
        return Path.Combine(root,"AI工具箱","native","usage",key+".json");
    }

    private static void Enter(Mutex mutex)
    {
        // A wait longer than 10 seconds raises IOException; an abandoned mutex still passes
        // ownership to this thread, so the method carries on.
        try{if(!mutex.WaitOne(TimeSpan.FromSeconds(10)))throw new IOException("本地统计账本正忙。");}
        catch(AbandonedMutexException){}
    }

    private static Ledger Read(string path,DateTimeOffset now)
    {
        if(!File.Exists(path))return new Ledger{RecordedSince=now};
        try{
            var ledger=JsonSerializer.Deserialize<Ledger>(File.ReadAllBytes(path))
                ?? throw new InvalidDataException("统计账本损坏。");
            // Any rule broken here is handled like malformed JSON: the caller gets an empty
            // ledger, and the next save overwrites the old events.
            if(ledger.Version!=1||ledger.RecordedSince==default||ledger.Events is null
                || ledger.Events.Any(e=>e is null||!KnownKind(e.Kind)
                    ||e.CompletedAtUtc==default||e.FinalImageKeys is null
                    ||e.FinalImageKeys.Any(k=>k is null||k.Length!=64||!k.All(Uri.IsHexDigit))
                    ||e.FinalImageKeys.Count!=e.FinalImageKeys.Distinct(StringComparer.Ordinal).Count()
                    ||(!IsImageKind(e.Kind)&&e.FinalImageKeys.Count!=0))) throw new InvalidDataException("统计账本损坏。");
            return ledger;
        }catch(Exception ex) when(ex is JsonException or InvalidDataException){ return new Ledger{RecordedSince=now}; }
    }

    /// <summary>
    /// Returns true only when something was removed, so callers write the file only after a real
    /// change.
    /// </summary>
    private static bool Prune(Ledger ledger,DateTimeOffset now)=>ledger.Events.RemoveAll(e=>e.CompletedAtUtc<now.AddDays(-90))>0;

    private static void Save(string path,Ledger ledger)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The unique temporary name sits next to the target, so Replace or Move stays on the same
        // volume.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                JsonSerializer.Serialize(stream,ledger);
                stream.Flush(flushToDisk:true);
            }
            // The finally block deletes the temporary file if serializing or replacing fails
            // before the move.
            if(File.Exists(path))File.Replace(temporary,path,null);
            else File.Move(temporary,path);
        }finally{ if(File.Exists(temporary))File.Delete(temporary); }
    }

    /// <summary>
    /// Read rejects any Version other than 1.
    /// </summary>
    private sealed class Ledger
    {
        public int Version{get;set;}=1;
        public DateTimeOffset RecordedSince{get;set;}
        public List<CompletedEvent> Events{get;set;}=[];
    }

    private sealed class CompletedEvent
    {
        public string Kind{get;set;}="";
        public DateTimeOffset CompletedAtUtc{get;set;}
        public List<string> FinalImageKeys{get;set;}=[];
    }
}

/// <summary>本机账本里一周（北京时间周一起）的成功任务：合计与逐条记录（新的在前）。</summary>
public sealed record UsageSnapshot(DateTimeOffset WeekStart, DateTimeOffset WeekEnd, DateTimeOffset RecordedSince,
    long ImageCount, long TextCount, long SuccessfulTasks, IReadOnlyList<UsageEntry> SuccessfulRows);

public sealed record UsageEntry(string Kind, DateTimeOffset CompletedAtUtc, long ImageCount, long TextCount);
