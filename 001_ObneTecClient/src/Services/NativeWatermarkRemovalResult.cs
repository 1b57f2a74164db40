namespace ObneTec.Client.Services;

/// <summary>Saved images, one message per image that was not written, the run summary and the folder used.</summary>
public sealed record NativeWatermarkRemovalResult(IReadOnlyList<string> Files, IReadOnlyList<string> Failures, string Text, string OutputDirectory)
{
    public bool HasFailures => Failures.Count > 0;
}
