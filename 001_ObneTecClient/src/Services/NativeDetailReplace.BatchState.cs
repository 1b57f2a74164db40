using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObneTec.Client.Services;

public sealed partial class NativeDetailReplace
{
    /// <summary>The core's arguments and outer locals, shared by its workers.</summary>
    private sealed class Scope
    {
        internal IReadOnlyDictionary<string, string> fields = null!;
        internal BusinessApi api = null!;
        internal CancellationToken ct;
        internal object gate = null!;
        internal List<Job> jobs = null!;
        internal List<NativeDetailReplaceItem> items = null!;
        internal string directory = "";
        internal string work = "";
        internal Action<string> Log = null!;
        internal Action<double> Report = null!;

        /// <summary>The log under the name the identify and product steps use.</summary>
        internal void gba(string message) => Log(message);
    }

    /// <summary>One batch's state: the core's settings and the counters and records its workers share.</summary>
    private sealed partial class ReplaceBatch
    {
        internal Scope scope = null!;
        /// <summary>The same scope under the name the identify and product steps use.</summary>
        internal Scope gbd => scope;

        internal string mode = "";
        internal bool randomEnabled;
        internal bool copyOnly;
        internal string size = "";
        internal string brand = "";
        internal string product = "";
        internal string productB = "";
        internal string randomTemplate = "";
        internal IReadOnlyDictionary<int, SeamHint> seams = null!;
        internal Lazy<Task<BusinessConfiguration>> config = null!;
        internal Lazy<ProductGeometry> productGeometry = null!;
        internal Lazy<string> productTint = null!;
        internal Lazy<Task<string>> productReference = null!;
        internal Lazy<Task<string>> productBReference = null!;

        // Shared worker state. next starts at -1, so the first claim yields group 0. done and
        // okImages are reset between rounds.
        internal int next = -1;
        internal int done;
        internal int okImages;
        internal int pointsStopped;
        internal long[] batchMs = new long[2]; // [随机发货判定毫秒, 包装判定与原瓶占位毫秒]
        internal int measuredBoxes; // 识别探针量到展示包装占位的页数
        internal HashSet<int> countedPages = new();
        internal Dictionary<int, int> swapMisses = new();
        internal ConcurrentDictionary<int, byte> swapRetried = new();
        internal object swapMissGate = new();
        internal HashSet<int> pairMergeBanned = new();
        internal List<int[]> groups = new();
        internal Task<IdentifyResult>[] identifyTasks = Array.Empty<Task<IdentifyResult>>();
        internal SemaphoreSlim identifyGate = new(4, 4);
        private Func<int, bool>? gbf;

        internal Task<BusinessConfiguration> LoadConfigurationAsync() => scope.api.GetClientConfigAsync(false, scope.ct);

        internal Task RunAsync() => RunWorkerAsync();
    }

    /// <summary>The job a worker holds and the item it is building.</summary>
    private sealed class JobSlot
    {
        internal ReplaceBatch run = null!;
        internal Job job = null!;
        internal NativeDetailReplaceItem current = null!;

        internal void OnProgress(string message) => run.scope.Log($"第 {job.Index + 1} 项：{message}");

        /// <summary>A returned image of this job, waiting for its download.</summary>
        internal NativeDetailReplaceItem ToItem(string url, int position) =>
            current with { ImageIndex = position, Status = "download_pending", Source = url, Message = "已出图，等待下载。" };
    }

    /// <summary>A two-page group: the slot of the upper page and the lower page's position.</summary>
    private sealed class PairSlot
    {
        internal JobSlot slot = null!;
        internal int pairIndex;

        internal void OnProgress(string message) => slot.run.scope.Log($"第 {slot.job.Index + 1}/{pairIndex + 1} 项：{message}");
    }
}
