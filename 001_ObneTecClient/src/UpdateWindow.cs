/*
 * Shows the result of an update check and drives the download and application of an incremental
 * update. The constructor and the setters store State, the manifest and a content count, and
 * ApplyState redraws every label and button from those plus the download and apply flags.
 * UpdateButton_Click moves Ready to Downloading, awaits the prepare handler under its own
 * cancellation source, then ApplyPlanAsync runs the apply handler and shuts the application down.
 * The close button, the later button, Escape and OnClosing all go through RequestClose, which
 * cancels a running download instead of closing and refuses to act once applying has begun.
 * ResultMessage is left holding the outcome text for whoever opened the window.
 */
using ObneTec.Client.Services;
using System;
using System.CodeDom.Compiler;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObneTec.Client
{
    /// <summary>Window that checks for, downloads and applies incremental updates.</summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Replaced by a successful retry; while null the update button click does nothing.
        /// </summary>
        private UpdateManifest? _manifest;
        private readonly string _localVersion;
        /// <summary>
        /// Identifies the current download; callbacks and the finally block compare against it by
        /// reference so a finished download cannot reset a newer one's state.
        /// </summary>
        private CancellationTokenSource? _downloadCancellation;
        private Func<Task<UpdateManifest?>>? _retryHandler;
        /// <summary>
        /// Once set, closing is refused and the close buttons stay disabled; it is cleared only
        /// when applying fails.
        /// </summary>
        private bool _applyStarted;
        private bool _downloadStarted;
        /// <summary>
        /// Set while a close is in progress and cleared again if the close is cancelled; it
        /// suppresses progress updates, redraws and the automatic close.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// When above zero in the Ready state, the title and version line show this file count
        /// instead of the version arrow.
        /// </summary>
        private int _contentChanges;

        public UpdateWindowState State { get; private set; }
        public string ResultMessage { get; private set; } = "已取消更新。";
        public bool HasRetryHandler => _retryHandler != null;
        /// <summary>
        /// The prepare handler returns a plan path, or null when local files need nothing; both
        /// handlers can be swapped through the internal setters.
        /// </summary>
        private Func<UpdateManifest, IProgress<UpdateProgress>, CancellationToken, Task<string>> _prepareHandler = IncrementalUpdate.PrepareAsync;
        private Action<string> _applyHandler = IncrementalUpdate.Launch;

        public UpdateWindow(UpdateManifest? manifest, string localVersion,
            UpdateWindowState state, Window? owner = null, string? error = null)
        {
            InitializeComponent();
            _manifest = manifest;
            _localVersion = localVersion;
            State = state;
            Owner = owner;
            if (owner != null) WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Must follow InitializeComponent because ApplyState writes to the named controls it
            // creates.
            ApplyState(error);
            // Deferred to SourceInitialized, when the window has a presentation source and a size
            // to clamp.
            SourceInitialized += (_, _) => EnsureOnScreen();
        }

        public void SetRetryHandler(Func<Task<UpdateManifest?>> retryHandler)
            => _retryHandler = retryHandler;

        internal void SetPrepareHandler(
            Func<UpdateManifest, IProgress<UpdateProgress>, CancellationToken, Task<string>> prepareHandler)
            => _prepareHandler = prepareHandler;

        internal void SetApplyHandler(Action<string> applyHandler)
            => _applyHandler = applyHandler;

        public void SetContentUpdate(int fileCount)
        {
            // Negative counts clamp to zero, so -3 behaves like no content update.
            _contentChanges = Math.Max(0, fileCount);
            ApplyState();
        }

        public void SetError(string message)
        {
            State = UpdateWindowState.Error;
            ApplyState(message);
        }

        private void ApplyState(string? error = null)
        {
            var version = _manifest?.Version ?? "—";
            // Example: local version 1.2.0, 5 changed files, state Ready gives the
            // available-update title and a version line of v1.2.0 followed by the count 5.
            var contentPayload = _contentChanges > 0 && State == UpdateWindowState.Ready;
            TitleText.Text = State == UpdateWindowState.Latest ? "已是最新版本"
                : contentPayload ? "有可用更新" : "发现新版本";
            VersionText.Text = contentPayload
                ? $"v{_localVersion} · {_contentChanges} 个文件需要更新"
                : State switch
                {
                    UpdateWindowState.Ready or UpdateWindowState.Legacy => $"v{_localVersion}  →  v{version}",
                    UpdateWindowState.Latest => $"v{_localVersion}  ·  最新",
                    _ => $"当前 v{_localVersion}",
                };
            // In Ready, blank manifest notes fall back to a default; in Error the caller's message
            // wins over the generic text.
            NotesText.Text = State switch
            {
                UpdateWindowState.Ready => string.IsNullOrWhiteSpace(_manifest?.Notes) ? "本次更新包含已校验的增量文件。" : _manifest.Notes,
                UpdateWindowState.Latest => "当前已是最新版本，无需下载。",
                UpdateWindowState.Legacy => "该版本尚未准备内置更新文件，暂不能在客户端内完成更新。",
                UpdateWindowState.Error => error ?? "检查更新失败，请确认网络后重试。",
                _ => "",
            };
            StateText.Text = State switch
            {
                UpdateWindowState.Ready => "可下载并自动安装",
                UpdateWindowState.Latest => "当前已是最新版本",
                UpdateWindowState.Legacy => "版本尚未准备内置更新",
                UpdateWindowState.Error => "连接或校验失败",
                UpdateWindowState.Downloading => "正在下载并校验",
                _ => "",
            };
            SubtitleText.Text = State switch
            {
                UpdateWindowState.Error => "更新服务暂时不可用",
                UpdateWindowState.Latest => "当前版本无需更新",
                _ => "安全、轻量、自动完成",
            };
            // Closing is blocked only during apply; the update button needs Ready with no download
            // running, and retry is blocked during either phase.
            CloseButton.IsEnabled = !_applyStarted;
            LaterButton.IsEnabled = !_applyStarted;
            UpdateButton.IsEnabled = State == UpdateWindowState.Ready && !_downloadStarted;
            RetryButton.IsEnabled = !_downloadStarted && !_applyStarted;
            UpdateButton.Visibility = State == UpdateWindowState.Ready ? Visibility.Visible : Visibility.Collapsed;
            RetryButton.Visibility = State == UpdateWindowState.Error ? Visibility.Visible : Visibility.Collapsed;
            LaterButton.Visibility = State == UpdateWindowState.Ready ? Visibility.Collapsed : Visibility.Visible;
            ProgressPanel.Visibility = State == UpdateWindowState.Downloading ? Visibility.Visible : Visibility.Collapsed;
            if (State == UpdateWindowState.Downloading) ProgressPanel.Height = 22;
            InfoText.Visibility = State == UpdateWindowState.Downloading ? Visibility.Collapsed : Visibility.Visible;
            // While downloading, the later button becomes the cancel button; its click reaches
            // RequestClose, which cancels rather than closes.
            LaterButton.Content = State == UpdateWindowState.Downloading ? "取消下载" : "关闭";
            UpdateButton.Content = State == UpdateWindowState.Downloading ? "下载中…" : "立即更新";
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against double clicks and clicks after a close, an apply or a missing
            // manifest.
            if (_closing || _applyStarted || _downloadStarted || _manifest == null || State != UpdateWindowState.Ready) return;
            _downloadStarted = true;
            State = UpdateWindowState.Downloading;
            // A fresh source per download; the local copy lets the progress callback and finally
            // check whether this download still owns the field.
            var cancellation = new CancellationTokenSource();
            _downloadCancellation = cancellation;
            var downloadToken = cancellation.Token;
            ApplyState();
            string? error = null;
            var closeWhenFinished = false;
            try
            {
                // Reports after closing, after cancellation, or from a superseded download are
                // dropped; a percent of 130 shows as 100.
                var progress = new Progress<UpdateProgress>(p => Ui(() =>
                {
                    if (_closing || downloadToken.IsCancellationRequested || !ReferenceEquals(_downloadCancellation, cancellation)) return;
                    ProgressBar.Value = Math.Clamp(p.Percent, 0, 100);
                    ProgressText.Text = $"{p.Message}  {p.Percent:0}%";
                }));
                var planPath = await _prepareHandler(_manifest, progress, downloadToken);
                // Stops quietly if the window is closing, the token was cancelled or the state
                // changed meanwhile; the finally block still resets the flags.
                if (_closing || downloadToken.IsCancellationRequested || State != UpdateWindowState.Downloading) return;
                // A null plan means nothing to download: the state becomes Latest and the window
                // closes after the finally block.
                if (planPath == null)
                {
                    ResultMessage = "本地文件已是最新。";
                    State = UpdateWindowState.Latest;
                    closeWhenFinished = true;
                    return;
                }
                // On success this shuts the application down; on failure it rethrows into the
                // generic catch below, which sets Error.
                await ApplyPlanAsync(planPath);
            }
            catch (OperationCanceledException)
            {
                ResultMessage = "已取消下载。";
                // Returning to Ready lets the user start the download again.
                State = UpdateWindowState.Ready;
            }
            catch (Exception ex)
            {
                AppLog.Exception("download-update", ex);
                ResultMessage = "更新失败：" + ex.Message;
                State = UpdateWindowState.Error;
                // Reopens closing, since ApplyPlanAsync may have set the flag before failing.
                _applyStarted = false;
                error = ex.Message;
            }
            finally
            {
                // Only the download that still owns the field resets shared state; the source is
                // disposed either way.
                if (ReferenceEquals(_downloadCancellation, cancellation))
                {
                    _downloadCancellation = null;
                    _downloadStarted = false;
                    // Covers a cancellation that ended through the early return above rather than
                    // an exception, so Ready is still restored.
                    if (downloadToken.IsCancellationRequested && !_applyStarted)
                    {
                        ResultMessage = "已取消下载。";
                        State = UpdateWindowState.Ready;
                    }
                    // No redraw during apply, which keeps the texts ApplyPlanAsync wrote.
                    if (!_closing && !_applyStarted) ApplyState(error);
                }
                cancellation.Dispose();
                // Runs after _downloadStarted is cleared, so OnClosing does not cancel this close.
                if (closeWhenFinished && !_closing) Close();
            }
        }

        private async Task ApplyPlanAsync(string planPath)
        {
            // Set first so every close path refuses from this point on.
            _applyStarted = true;
            UpdateButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            StateText.Text = "正在启动更新事务，请勿关闭软件";
            ProgressText.Text = "已完成下载和校验，准备应用更新…";
            try
            {
                // The apply handler runs on the thread pool so the window keeps responding while
                // it works.
                await Task.Run(() => _applyHandler(planPath));
                ResultMessage = "更新已应用，正在重新启动。";
                // Shutdown asks the application to exit; the delayed Environment.Exit ends the
                // process three seconds later whether or not shutdown has finished.
                Task.Delay(3000).ContinueWith(_ => Environment.Exit(0));
                Application.Current?.Shutdown();
            }
            catch
            {
                _applyStarted = false;
                State = UpdateWindowState.Error;
                throw;
            }
        }

        /// <summary>
        /// Runs the action directly on the UI thread, otherwise blocks on Dispatcher.Invoke until
        /// it has run there.
        /// </summary>
        private void Ui(Action action)
        {
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.Invoke(action);
        }

        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button below doubles as a guard against repeated clicks while the
            // check is awaited.
            if (_retryHandler == null || _downloadStarted || _applyStarted || !RetryButton.IsEnabled) return;
            RetryButton.IsEnabled = false;
            StateText.Text = "正在重新检查…";
            try
            {
                try
                {
                    var manifest = await _retryHandler();
                    if (manifest == null)
                    {
                        if (State != UpdateWindowState.Error) Ui(() => ApplyState("检查更新失败，请重试。"));
                        return;
                    }
                    _manifest = manifest;
                    Ui(() =>
                    {
                        // A newer version needs both strings to parse and the manifest to be
                        // greater: local 1.2.0 with manifest 1.3.0 gives Ready, or Legacy if it
                        // lists no files; an unparsable version gives Latest.
                        var newer = Version.TryParse(_localVersion, out var current)
                            && Version.TryParse(manifest.Version, out var available)
                            && available > current;
                        if (!newer) State = UpdateWindowState.Latest;
                        else State = manifest.Files.Count == 0 ? UpdateWindowState.Legacy : UpdateWindowState.Ready;
                        ApplyState();
                    });
                }
                catch (Exception ex)
                {
                    AppLog.Exception("retry-check-update-ui", ex);
                    State = UpdateWindowState.Error;
                    Ui(() => ApplyState("检查更新失败：" + ex.Message));
                }
            }
            finally
            {
                // Re-enabled on every path, including failures and a null manifest.
                Ui(() => RetryButton.IsEnabled = true);
            }
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e) => RequestClose();

        private void RequestClose()
        {
            // During a download the first request only cancels; the window stays open and returns
            // to Ready when the download's finally block runs.
            if (_applyStarted) return;
            if (_downloadStarted)
            {
                ResultMessage = "已取消下载。";
                if (_downloadCancellation is { IsCancellationRequested: false }) _downloadCancellation.Cancel();
                StateText.Text = "正在取消下载…";
                return;
            }
            ResultMessage = State == UpdateWindowState.Error ? "检查更新失败。" : "已取消更新。";
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => RequestClose();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down at the moment of the call.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape acts like the close button but is ignored while an update is being applied.
            if (e.Key == Key.Escape && !_applyStarted)
            {
                e.Handled = true;
                RequestClose();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Set before anything else so in-flight progress callbacks stop at once; the finally
            // block clears it if the close gets cancelled.
            _closing = true;
            var keepAlive = _applyStarted || _downloadStarted;
            try
            {
                if (_downloadStarted && !_applyStarted) RequestClose();
                // Cancel is set before and after the base call so Closing handlers see it and
                // cannot clear it while a download or apply runs.
                if (keepAlive) e.Cancel = true;
                base.OnClosing(e);
                if (keepAlive) e.Cancel = true;
            }
            finally
            {
                if (e.Cancel) _closing = false;
            }
        }

        private void EnsureOnScreen()
        {
            var area = SystemParameters.WorkArea;
            var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.M11 ?? 1.0;
            // The size is clamped to the window limits, then the position is pulled into the work
            // area: area 0 to 1920, width 400 and Left 1700 gives Left 1520.
            var width = Math.Min(MaxWidth, Math.Max(MinWidth, ActualWidth));
            var height = Math.Min(MaxHeight, Math.Max(MinHeight, ActualHeight));
            Left = Math.Max(area.Left, Math.Min(Left, area.Right - width));
            Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - height));
        }
    }
}
