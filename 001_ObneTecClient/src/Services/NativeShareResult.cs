/*
 * Result of a native share: produced files, text and failure count.
 */
namespace ObneTec.Client.Services;

public sealed record NativeShareResult(IReadOnlyList<string> Files, string Text, int FailureCount);
