/*
 * Carries a main-image design run's outcome: produced files, analysis and text, output folder,
 * cancellation flag and failure messages.
 */
using System.Net.Http.Json;
using System.Windows;
using ObneTec.Client.Models;

namespace ObneTec.Client.Services;

public sealed record NativeMainImageDesignResult(
    IReadOnlyList<string> Files,
    string AnalysisText,
    bool Cancelled,
    string OutputDirectory,
    string Text,
    IReadOnlyList<string> FailureMessages)
{
    public IReadOnlyList<string> Files { get; init; } = Files;
    public string AnalysisText { get; init; } = AnalysisText;
    public bool Cancelled { get; init; } = Cancelled;
    public string OutputDirectory { get; init; } = OutputDirectory;
    public string Text { get; init; } = Text;
    public IReadOnlyList<string> FailureMessages { get; init; } = FailureMessages;
    /// <summary>
    /// Computed from the list, so it cannot drift from the messages it counts.
    /// </summary>
    public int FailureCount => FailureMessages.Count;
    public IReadOnlyList<string> UnknownMessages { get; init; } = [];
    /// <summary>
    /// True only when an initializer supplies messages, since the list defaults to empty.
    /// </summary>
    public bool OutcomeUnknown => UnknownMessages.Count > 0;
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer.
    /// </summary>
    public string TaskId { get; init; }
}
