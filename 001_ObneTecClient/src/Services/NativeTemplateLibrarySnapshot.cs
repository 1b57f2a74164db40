/*
 * Immutable results of a template load: single references, per-style counts and executability, and
 * the snapshot that Load assembles.
 */
namespace ObneTec.Client.Services;

public sealed record NativeTemplateReference(
    string Name,
    string Style,
    string SamplePath,
    IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>
    /// Joins every field value with spaces, in the dictionary's enumeration order.
    /// </summary>
    public string Text => string.Join(" ", Fields.Values);
}

public sealed record NativeTemplateStyleStatus(
    string Style,
    int MainCount,
    int DetailCount,
    bool IsExecutable,
    string Message);

public sealed record NativeTemplateLibrarySnapshot(
    IReadOnlyList<NativeTemplateReference> MainTemplates,
    IReadOnlyList<NativeTemplateReference> DetailReferences,
    IReadOnlyList<string> Styles,
    bool Encrypted,
    string Source,
    IReadOnlyList<string> MigrationGaps)
{
    /// <summary>
    /// Load fills Styles only with executable styles, so this is true only when some style has both
    /// main and detail references.
    /// </summary>
    public bool IsUsable => Styles.Count > 0;
    /// <summary>
    /// Sums only executable statuses, so it is zero when StyleStatuses keeps its empty default, as
    /// in the failure snapshot.
    /// </summary>
    public int ExecutableMainCount => StyleStatuses.Where(s => s.IsExecutable).Sum(s => s.MainCount);
    public int ExecutableDetailCount => StyleStatuses.Where(s => s.IsExecutable).Sum(s => s.DetailCount);
    public IReadOnlyList<string> ErrorMessages => MigrationGaps;
    public IReadOnlyList<NativeTemplateStyleStatus> StyleStatuses { get; init; } = Array.Empty<NativeTemplateStyleStatus>();
}
