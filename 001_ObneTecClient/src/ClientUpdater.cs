/*
 * Runs update checks through IncrementalUpdate and decides how to tell the user, offering a silent
 * check whose task is cached for startup, a manual check and a beta-channel check. The manual and
 * beta checks share one busy flag and one semaphore and compare the local assembly version with
 * the manifest version. They route results to the sidebar card callback, to a single update toast
 * tracked in _toast, to a bottom toast, or to a modal UpdateWindow. The manual and beta checks
 * return a user-facing status string, which ResultIndicatesUpdate later inspects by substring.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using ObneTec.Client.Services;

namespace ObneTec.Client;

public static class ClientUpdater
{
    private static readonly SemaphoreSlim CheckGate = new(1, 1);
    /// <summary>
    /// Set to 1 by Interlocked.Exchange while a manual or beta check runs, so a second caller gets
    /// the busy message at once instead of queuing on CheckGate.
    /// </summary>
    private static int _checkInProgress;
    private static Task<SilentUpdateCheck>? _startupCheck;
    public static string LocalVersion => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "2.1.0";

    // 侧栏更新卡片：注册后优先用它提示更新。
    public static Action<UpdateManifest, string, List<string>>? OnSidebarCard;

    /// <summary>
    /// Result of a silent check: when the check failed, Manifest is null and Error holds the
    /// exception message.
    /// </summary>
    public sealed record SilentUpdateCheck(UpdateManifest? Manifest, string Local, string? Error);

    /// <summary>
    /// The first call starts the check and stores its task; later calls get that same task, so the
    /// startup check runs once and its result can be awaited repeatedly.
    /// </summary>
    public static Task<SilentUpdateCheck> EnsureStartupCheck() => _startupCheck ??= CheckSilentAsync();

    /// <summary>
    /// Never throws, because any failure is logged and returned inside the record;
    /// ConfigureAwait(false) lets the continuation run off the UI thread.
    /// </summary>
    public static async Task<SilentUpdateCheck> CheckSilentAsync()
    {
        var local = LocalVersion;
        try
        {
            var manifest = await IncrementalUpdate.CheckAsync(CancellationToken.None).ConfigureAwait(false);
            return new SilentUpdateCheck(manifest, local, null);
        }
        catch (Exception exception)
        {
            AppLog.Exception("silent-check-update", exception);
            return new SilentUpdateCheck(null, local, exception.Message);
        }
    }

    public static async Task<string> CheckAndPromptAsync(Window? owner = null, bool preferToast = false)
    {
        if (Interlocked.Exchange(ref _checkInProgress, 1) != 0)
            return "更新检查已在进行中。";

        try
        {
            // Continuations stay on the captured context here and on the CheckAsync await, because
            // the later steps create and show WPF windows.
            await CheckGate.WaitAsync().ConfigureAwait(true);
            try
            {
                var local = LocalVersion;
                UpdateManifest? manifest;
                try
                {
                    manifest = await IncrementalUpdate.CheckAsync();
                }
                catch (Exception exception)
                {
                    AppLog.Exception("check-update", exception);
                    return await ShowFailureAsync(owner, local, "检查更新失败：" + exception.Message);
                }

                if (manifest is null)
                    return await ShowFailureAsync(owner, local, "检查更新失败：更新服务器没有返回有效清单。");
                // HasNewVersion is false when the remote version is equal or lower and also when
                // either version fails to parse, so all of those cases enter this branch.
                if (!HasNewVersion(local, manifest.Version))
                {
                    // 线上版本号比本机还小：直接提示当前版本已是最新。
                    if (Version.TryParse(local, out var lv) && Version.TryParse(manifest.Version, out var rv) && rv < lv)
                    {
                        BottomToastWindow.Show(owner, $"当前版本 v{local} 已是最新", 4);
                        return $"当前版本 v{local} 已是最新";
                    }

                    // 版本号没变：比对清单与本机文件，看内容是否有变更。
                    var changes = await IncrementalUpdate.DiffAsync(manifest).ConfigureAwait(true);
                    if (changes.Count > 0)
                    {
                        AppLog.Write("check-update", $"同版本号内容更新：local={local} remote={manifest.Version} 变更文件={changes.Count}");
                        return NotifyUpdate(manifest, local, changes, preferToast);
                    }
                    if (preferToast)
                    {
                        BottomToastWindow.Show(owner, "没有更新", 4);
                        return "没有更新";
                    }
                    BottomToastWindow.Show(owner, $"已是最新版本 v{local}", 4);
                    return $"已是最新版本 v{local}";
                }
                // 版本号涨了但文件清单为空：走传统更新窗口。
                if (manifest.Files.Count == 0)
                    return await ShowWindowAsync(owner, manifest, local, UpdateWindowState.Legacy);
                return NotifyUpdate(manifest, local, null, preferToast);
            }
            finally
            {
                CheckGate.Release();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _checkInProgress, 0);
        }
    }

    /// <summary>
    /// 内测通道：检查最新预发布版，发现新版本时弹出更新气泡。
    /// </summary>
    public static async Task<string> CheckBetaAsync(Window? owner = null)
    {
        if (Interlocked.Exchange(ref _checkInProgress, 1) != 0)
            return "更新检查已在进行中。";
        try
        {
            await CheckGate.WaitAsync().ConfigureAwait(true);
            try
            {
                var local = LocalVersion;
                UpdateManifest? manifest;
                try
                {
                    manifest = await IncrementalUpdate.CheckAsync(CancellationToken.None, beta: true);
                }
                catch (Exception exception)
                {
                    AppLog.Exception("check-beta-update", exception);
                    // Only socket and HTTP failures get the extra network and proxy hint appended;
                    // other exceptions show the bare message.
                    var offline = exception is System.Net.Sockets.SocketException or HttpRequestException ? "（网络没连上。如果开着代理或加速器，确认它正在运行；不确定就先关掉代理再试一次）" : "";
                    BottomToastWindow.Show(owner, "内测通道检查失败：" + exception.Message + offline, 4);
                    return "内测通道检查失败：" + exception.Message + offline;
                }

                // An empty file list here means no beta build rather than a legacy update, and
                // equal versions are not diffed on this channel.
                if (manifest is null || manifest.Files.Count == 0)
                {
                    BottomToastWindow.Show(owner, "内测通道暂无可用版本", 4);
                    return "内测通道暂无可用版本";
                }
                if (!HasNewVersion(local, manifest.Version))
                {
                    BottomToastWindow.Show(owner, $"内测通道无新版本（当前 v{local}）", 4);
                    return $"内测通道无新版本（当前 v{local}）";
                }

                // 发现新版本：弹出更新气泡。
                try { _toast?.Close(); } catch { }
                var toast = new UpdateToastWindow(manifest, local, true);
                _toast = toast;
                // The handler clears _toast only if it still points at this toast, so closing an
                // older toast cannot drop the reference to a newer one.
                toast.Closed += (_, _) => { if (ReferenceEquals(_toast, toast)) _toast = null; };
                toast.Show();
                AppLog.Write("check-beta-update", $"内测通道发现 v{manifest.Version}（本机 v{local}），已弹出更新气泡");
                return $"内测通道发现 v{manifest.Version}，已弹出更新气泡";
            }
            finally
            {
                CheckGate.Release();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _checkInProgress, 0);
        }
    }

    static async Task<string> ShowFailureAsync(Window? owner, string local, string message)
    {
        // Opens the window in the Error state with no manifest; its retry handler logs a failure,
        // shows the new error text and returns null instead of throwing.
        var window = new UpdateWindow(null, local, UpdateWindowState.Error, owner, message);
        window.SetRetryHandler(async () =>
        {
            try
            {
                var result = await IncrementalUpdate.CheckAsync() ?? throw new InvalidDataException("更新服务器没有返回有效清单。");
                return result;
            }
            catch (Exception exception)
            {
                AppLog.Exception("retry-check-update", exception);
                window.SetError("检查更新失败：" + exception.Message);
                return null;
            }
        });
        return await ShowWindowCoreAsync(window);
    }

    /// <summary>统计需要更新的文件数：版本号更高时算全部文件，同版本号时比对内容。</summary>
    public static async Task<int> CountContentChangesAsync(string local, UpdateManifest manifest)
    {
        try
        {
            // Example with local 2.1.0: remote 2.2.0 or an unparsable version returns Files.Count,
            // remote 2.0.0 returns 0, and remote 2.1.0 returns the number of differing files from
            // DiffAsync; any exception also yields 0.
            if (manifest.Files.Count == 0) return 0;
            if (!Version.TryParse(local, out var lv) || !Version.TryParse(manifest.Version, out var rv) || rv > lv)
                return manifest.Files.Count;
            if (rv < lv) return 0;
            return (await IncrementalUpdate.DiffAsync(manifest).ConfigureAwait(false)).Count;
        }
        catch (Exception exception)
        {
            AppLog.Exception("check-update-diff", exception);
            return 0;
        }
    }

    /// <summary>
    /// Holds the single open update toast, which NotifyUpdate and CheckBetaAsync close before
    /// showing a new one.
    /// </summary>
    static UpdateToastWindow? _toast;

    /// <summary>
    /// Matches phrases that appear in NotifyUpdate's returned messages, so changing that wording
    /// changes what counts as an update here.
    /// </summary>
    public static bool ResultIndicatesUpdate(string? result) =>
        result is not null && (result.Contains("发现新版本") || result.Contains("有可用更新"));

    /// <summary>
    /// 发现新版本/内容变更的统一通知入口：
    /// 优先交给侧栏更新卡片，没有注册或出错时弹出更新气泡。
    /// </summary>
    static string NotifyUpdate(UpdateManifest manifest, string local, List<string>? changes, bool preferToast = false)
    {
        // preferToast 时直接弹气泡，不走侧栏卡片。
        if (!preferToast && OnSidebarCard is { } sidebar)
        {
            // If the sidebar callback throws, the exception is logged and control falls through to
            // the toast below, so the user is still notified.
            try
            {
                sidebar(manifest, local, changes);
                AppLog.Write("check-update", $"手动检查更新：侧栏更新卡片 v{local} -> v{manifest.Version}{((changes is not null && changes.Count > 0) ? $"（同版本内容更新 {changes.Count} 个文件）" : "")}");
                return changes is not null && changes.Count > 0
                    ? $"有可用更新（{changes.Count} 个文件），已在侧栏提示"
                    : $"发现新版本 v{manifest.Version}，已在侧栏提示";
            }
            catch (Exception exception)
            {
                AppLog.Exception("check-update-card", exception);
            }
        }

        try { _toast?.Close(); } catch { }
        var toast = new UpdateToastWindow(manifest, local, false);
        _toast = toast;
        toast.Closed += (_, _) => { if (ReferenceEquals(_toast, toast)) _toast = null; };
        toast.Show();
        AppLog.Write("check-update", $"手动检查更新（气泡）v{local} -> v{manifest.Version}");
        return changes is not null && changes.Count > 0
            ? $"有可用更新（{changes.Count} 个文件），已弹出更新气泡"
            : $"发现新版本 v{manifest.Version}，已弹出更新气泡";
    }

    static async Task<string> ShowWindowAsync(
        Window? owner,
        UpdateManifest manifest,
        string local,
        UpdateWindowState state,
        int contentChanges = 0)
    {
        var window = new UpdateWindow(manifest, local, state, owner);
        if (contentChanges > 0)
            window.SetContentUpdate(contentChanges);
        window.SetRetryHandler(async () =>
        {
            // Unlike the retry in ShowFailureAsync, a failed retry here lets the exception
            // propagate to UpdateWindow.
            return await IncrementalUpdate.CheckAsync() ?? throw new InvalidDataException("更新服务器没有返回有效清单。");
        });
        if (state == UpdateWindowState.Error)
            window.SetError("检查更新失败。");
        return await ShowWindowCoreAsync(window);
    }

    static async Task<string> ShowWindowCoreAsync(UpdateWindow window)
    {
        // The dialog opens directly when the owner's dispatcher is the current thread; otherwise
        // it is marshalled to the application dispatcher, and with neither it is shown on the
        // calling thread.
        var canOpenDialog = window.Owner is { Dispatcher: { } ownerDispatcher }
            && ownerDispatcher.CheckAccess();
        if (!canOpenDialog && Application.Current?.Dispatcher is { } applicationDispatcher)
        {
            await applicationDispatcher.InvokeAsync(window.ShowDialog);
        }
        else
        {
            window.ShowDialog();
        }
        // Read after the modal dialog has closed, since both ShowDialog paths above complete only
        // then.
        return window.ResultMessage;
    }

    /// <summary>
    /// Example: local 2.1.0 and remote 2.1.1 gives true; 2.1.0 against 2.1.0, or a remote that does
    /// not parse, gives false.
    /// </summary>
    static bool HasNewVersion(string local, string remote) => Version.TryParse(local, out var localVersion) && Version.TryParse(remote, out var remoteVersion) && remoteVersion > localVersion;
}
