namespace ObneTec.Client.Services;

public sealed class BusinessApiException : Exception
{
    public string Code { get; }
    public BusinessRequestState RequestState { get; }
    public int? StatusCode { get; }
    public string? TaskId { get; }
    /// <summary>
    /// Always true: the request may already have been processed, so callers must not resend it
    /// automatically.
    /// </summary>
    public bool NoAutoRetry => true;

    public BusinessApiException(
        string message,
        string code,
        BusinessRequestState state,
        int? statusCode = null,
        string? taskId = null)
        : base(message)
    {
        Code = code;
        RequestState = state;
        StatusCode = statusCode;
        TaskId = taskId;
    }
}

public sealed class BusinessApiCancellationException : OperationCanceledException
{
    /// <summary>
    /// A cancelled wait does not show whether the server ran the task, so the outcome is always
    /// reported as unknown.
    /// </summary>
    public BusinessRequestState RequestState => BusinessRequestState.OutcomeUnknown;
    public bool NoAutoRetry => true;
    public string? TaskId { get; }

    internal BusinessApiCancellationException(CancellationToken token, string? taskId = null)
        : base("已取消等待；任务可能仍在执行，不自动重提。", token)
    {
        TaskId = taskId;
    }
}
