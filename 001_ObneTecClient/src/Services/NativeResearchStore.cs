using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>
/// 产品分析的本机历史（独立原生库）：一个 JSON 文件。分析页保存、搜索、载入和删除报告；提示词生成按同名产品读取最新一份。
/// </summary>
public sealed class NativeResearchStore
{
    /// <summary>One saved analysis, without its report text (loaded on demand by <see cref="GetReport"/>).</summary>
    public sealed record AnalysisRecord(long Id, string Product, string Category, string Channel, DateTime CreatedAt, bool IsLegacy = false)
    {
        public string SourceText => (IsLegacy ? "旧库" : "原生库") + " · " + CreatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    private sealed class Row
    {
        public long Id { get; set; }
        public string Product { get; set; } = "";
        public string Category { get; set; } = "";
        public string Channel { get; set; } = "";
        public string Report { get; set; } = "";
        public DateTime CreatedAt { get; set; }
    }

    // "仅显示近期" keeps the last 30 days.
    private static readonly TimeSpan Recent = TimeSpan.FromDays(30);
    private static readonly object Gate = new();

    public NativeResearchStore(string? path = null)
    {
        NativeDatabasePath = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "native", "research.json");
    }

    public string NativeDatabasePath { get; }

    /// <summary>The old kernel's history database is not read by the native client, so there is none to show.</summary>
    public bool LegacyDatabaseExists => false;

    /// <summary>Newest first; the keyword matches product, category, channel or report text.</summary>
    public IReadOnlyList<AnalysisRecord> Search(string? keyword, bool recent)
    {
        var word = keyword?.Trim() ?? "";
        var since = DateTime.Now - Recent;
        return Read()
            .Where(r => !recent || r.CreatedAt >= since)
            .Where(r => word.Length == 0 || new[] { r.Product, r.Category, r.Channel, r.Report }.Any(v => v.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(r => r.CreatedAt).ThenByDescending(r => r.Id)
            .Select(ToRecord)
            .ToList();
    }

    public AnalysisRecord SaveAnalysis(string product, string category, string channel, string report)
    {
        if (string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(report)) throw new ArgumentException("产品名和报告不能为空。");
        lock (Gate)
        {
            var rows = Read();
            var row = new Row { Id = rows.Count == 0 ? 1 : rows.Max(r => r.Id) + 1, Product = product.Trim(), Category = category ?? "", Channel = channel ?? "", Report = report, CreatedAt = DateTime.Now };
            rows.Add(row);
            Write(rows);
            return ToRecord(row);
        }
    }

    public string GetReport(AnalysisRecord record)
        => Read().FirstOrDefault(r => r.Id == record.Id)?.Report ?? throw new InvalidOperationException("这条记录已不存在。");

    /// <summary>The newest report saved under the same product name, or "" when there is none.</summary>
    public string GetLatestReport(string product)
    {
        var name = product?.Trim() ?? "";
        if (name.Length == 0) return "";
        return Read().Where(r => string.Equals(r.Product, name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.CreatedAt).ThenByDescending(r => r.Id).FirstOrDefault()?.Report ?? "";
    }

    public void Delete(AnalysisRecord record, bool confirmed)
    {
        if (!confirmed || record.IsLegacy) return;
        lock (Gate)
        {
            var rows = Read();
            if (rows.RemoveAll(r => r.Id == record.Id) > 0) Write(rows);
        }
    }

    public void ClearNativeHistory(bool confirmed)
    {
        if (!confirmed) return;
        lock (Gate) Write(new List<Row>());
    }

    private static AnalysisRecord ToRecord(Row r) => new(r.Id, r.Product, r.Category, r.Channel, r.CreatedAt);

    private List<Row> Read()
    {
        lock (Gate)
        {
            if (!File.Exists(NativeDatabasePath)) return new List<Row>();
            // A damaged file is reported rather than overwritten, so no saved report is lost silently.
            try { return JsonSerializer.Deserialize<List<Row>>(File.ReadAllText(NativeDatabasePath)) ?? new List<Row>(); }
            catch (JsonException ex) { throw new InvalidDataException("分析历史文件已损坏：" + NativeDatabasePath, ex); }
        }
    }

    private void Write(List<Row> rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(NativeDatabasePath)!);
        var tmp = NativeDatabasePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
        File.Move(tmp, NativeDatabasePath, true);
    }
}
