namespace ObneTec.Client.Services;

/// <summary>
/// 本地辅助调用 / OSS 清理统一的等待上限工具。
/// 自动化继续走程序化规则，绝不弹窗等人。
/// </summary>
internal static class AsyncCaps
{
    internal static async Task<T?> CapAsync<T>(Task<T> task, int seconds, Action<string>? log, string label, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(task);
        // A finished task is awaited straight away, so its result or exception passes through
        // without starting a timer.
        if (task.IsCompleted)
            return await task.ConfigureAwait(false);
        // A zero or negative limit means wait with no cap.
        if (seconds <= 0)
            return await task.ConfigureAwait(false);

        // Cancelling the token ends the delay, so WhenAny returns and the check below throws
        // instead of waiting out the full time.
        var delay = Task.Delay(TimeSpan.FromSeconds(seconds), ct);
        var completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
        if (completed == task)
            return await task.ConfigureAwait(false);

        // The delay won, either by timing out or by cancellation; only a timeout goes on to log
        // and give up.
        ct.ThrowIfCancellationRequested();
        log?.Invoke($"{label}超过 {seconds} 秒未返回，本次不等它，直接按默认规则继续。");
        // Reads the exception of the abandoned task if it later fails, so the fault is observed
        // rather than left unobserved.
        _ = task.ContinueWith(
            t => _ = t.Exception,
            TaskContinuationOptions.OnlyOnFaulted);

        // On timeout the result is default, null for reference types, so callers cannot tell a
        // timeout from a real null result.
        return default;
    }

    internal static async Task<bool> CapAsync(Task task, int seconds, Action<string>? log, string label, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.IsCompleted)
        {
            await task.ConfigureAwait(false);
            return true;
        }
        if (seconds <= 0)
        {
            await task.ConfigureAwait(false);
            return true;
        }

        var delay = Task.Delay(TimeSpan.FromSeconds(seconds), ct);
        var completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
        if (completed == task)
        {
            await task.ConfigureAwait(false);
            return true;
        }

        ct.ThrowIfCancellationRequested();
        log?.Invoke($"{label}超过 {seconds} 秒未返回，本次不等它，直接按默认规则继续。");
        _ = task.ContinueWith(
            t => _ = t.Exception,
            TaskContinuationOptions.OnlyOnFaulted);

        // false means the wait timed out and the task may still be running.
        return false;
    }
}
