/*
 * Defines the result record a native task hands back, with a shortcut for building failures, and
 * the enum that says whether the task ran or was held back at the application boundary.
 */
namespace ObneTec.Client.Services;

public sealed record NativeTaskResult(
    string Text,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> ReviewFiles,
    string OutDir,
    bool Failed,
    bool Cancelled = false,
    bool OutcomeUnknown = false,
    IReadOnlyList<string>? Candidates = null,
    string? ErrorCode = null,
    string? TaskId = null)
{
    /// <summary>
    /// Redeclares the positional Candidates so a null argument becomes an empty array, and readers
    /// of Candidates never get null.
    /// </summary>
    public IReadOnlyList<string> Candidates { get; init; } = Candidates ?? Array.Empty<string>();
    /// <summary>Executed unless the application boundary kept the kind from running.</summary>
    public NativeTaskOutcome Outcome { get; set; }
    /// <summary>Why the kind did not run; empty when it ran.</summary>
    public string BlockingReason { get; set; } = "";
    public NativeTaskSemantics Semantics { get; init; }
    public IReadOnlyList<string> FinalFiles { get; init; } = Array.Empty<string>();
    public int FailureItemCount { get; init; } = 0;
    public string FailureSummary { get; init; } = "";
    public int UncertainItemCount { get; init; } = 0;
    /// <summary>
    /// Sets Failed with empty Files, ReviewFiles and Candidates, while FinalFiles, counts and
    /// Outcome keep their defaults.
    /// </summary>
    public static NativeTaskResult Failure(string text, string outDir, bool cancelled = false, bool unknown = false, string? code = null, string? taskId = null)
        => new(text, Array.Empty<string>(), Array.Empty<string>(), outDir, true, cancelled, unknown, Array.Empty<string>(), code, taskId);
}

public enum NativeTaskOutcome
{
    /// <summary>
    /// Zero is the default, so any result whose Outcome is never assigned reads as Executed.
    /// </summary>
    Executed = 0,
    BlockedByApplicationBoundary = 1,
}
