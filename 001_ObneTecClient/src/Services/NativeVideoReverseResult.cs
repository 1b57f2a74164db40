/*
 * Holds the outcome of a native video reverse run, with a success flag derived from the data and
 * alias properties.
 */
namespace ObneTec.Client.Services;

public sealed record NativeVideoReverseResult(
    string Text,
    IReadOnlyList<string> Files,
    string OutDirectory,
    double DurationSeconds,
    int SegmentCount,
    bool Cancelled,
    string Status="completed",
    string? ErrorCode=null,
    BusinessRequestState? RequestState=null,
    string? TaskId=null,
    string? VideoPath=null)
{
    /// <summary>
    /// Success needs status "completed", no cancellation and at least one output file.
    /// </summary>
    public bool Succeeded=>Status=="completed" && !Cancelled && Files.Count>0;
    /// <summary>
    /// Always true, whatever the outcome.
    /// </summary>
    public bool NoAutoRetry=>true;
    public string OutputDirectory=>OutDirectory;
    public string? Error{get;init;}
    public IReadOnlyList<string> ReviewFiles{get;init;}=[];
}
