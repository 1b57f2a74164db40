/*
 * Runs product analyses through a business API and keeps a local history of the reports. A submit
 * reads the form, runs NativeProductAnalysis.AnalyzeAsync on a background task and shows the
 * report. It then saves the report to NativeResearchStore and reloads the history list. The flags
 * _running, _historyBusy, _recordBusy and _waitingForBackend decide which controls are enabled,
 * and UpdateActions must run after each flag change so the buttons match them. A cancel or an
 * uncertain failure sets _outcomeUnknown, so the next submit needs an explicit confirmation. The
 * progress bar is a time-based estimate and is not reported by the backend.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views;

public partial class AnalysisView : UserControl
{
    public void SetKernel(KernelClient kernel) { /* unused in native mode */ }

    private readonly NativeResearchStore _store = new();
    private readonly NativeProductAnalysis _analysis = new();
    private readonly ObservableCollection<NativeResearchStore.AnalysisRecord> _rows = new();
    /// <summary>
    /// Exists only while an analysis is running and is nulled in the finally block. The progress
    /// callback compares this reference with its own source, so status messages from an earlier run
    /// are ignored.
    /// </summary>
    private CancellationTokenSource? _analysisCancellation;
    private bool _running;
    private bool _historyBusy;
    private bool _recordBusy;
    private bool _waitingForBackend;
    private bool _initialized;
    /// <summary>
    /// Set by UnknownOutcome and cleared when a new analysis starts. While it is set,
    /// BtnAnalyze_Click asks for confirmation before submitting, and clearing the report does not
    /// overwrite the warning in TxtStatus.
    /// </summary>
    private bool _outcomeUnknown;
    /// <summary>
    /// Each LoadAsync call increments this counter and remembers its own value. Only the call whose
    /// value is still current may write the list or clear _historyBusy.
    /// </summary>
    private int _historyVersion;
    private readonly System.Windows.Threading.DispatcherTimer _progressTimer;
    private Stopwatch? _progressClock;
    private string _reportProduct = "";
    /// <summary>
    /// Status text without the elapsed-time suffix. The timer tick appends the seconds to it, so
    /// progress messages update this field rather than only TxtStatus.
    /// </summary>
    private string _statusBase = "就绪";

    public AnalysisView(KernelClient kernel)
    {
        InitializeComponent();
        CmbCategory.ItemsSource = NativeProductAnalysis.Categories;
        CmbChannel.ItemsSource = NativeProductAnalysis.Channels;
        CmbDepth.ItemsSource = NativeProductAnalysis.Depths;
        CmbCategory.SelectedIndex = CmbChannel.SelectedIndex = CmbDepth.SelectedIndex = 0;
        RecordList.ItemsSource = _rows;
        _progressTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _progressTimer.Tick += (_, _) =>
        {
            var clock = _progressClock;
            if (clock is null) return;
            // The estimate rises toward 90 but never reaches it: at 0 s it is 8, at 45 s it is 8 +
            // 82 × (1 − e⁻¹) ≈ 59.8, and at 135 s it is about 85.9. Only a completed analysis sets
            // the bar to 100.
            Progress.Value = Math.Clamp(8 + 82 * (1 - Math.Exp(-clock.Elapsed.TotalSeconds / 45)), 0, 90);
            if (_running && _waitingForBackend)
            {
                var seconds = (int)clock.Elapsed.TotalSeconds;
                // The elapsed time is shown only from 8 seconds on, so short requests show just
                // the base status.
                TxtStatus.Text = seconds >= 8 ? $"{_statusBase} · 已用时 {seconds} 秒" : _statusBase;
            }
        };
        TxtPaths.Text = "历史报告保存在本机：" + Path.GetDirectoryName(_store.NativeDatabasePath);
        // Set only after the combo boxes and list are bound. SelectionChanged, the recent filter
        // and LoadAsync all check this flag, so events raised during InitializeComponent do
        // nothing.
        _initialized = true;
        Loaded += async (_, _) => await LoadAsync();
        Unloaded += (_, _) =>
        {
            // Cancelling here only stops the client from waiting. Because the control is no longer
            // loaded, UnknownOutcome skips its dialog and only the status text records the unknown
            // result.
            if (_waitingForBackend && _analysisCancellation is not null)
            {
                TxtStatus.Text = "页面已离开，取消等待；任务可能仍在执行，请勿重复提交。";
                _analysisCancellation.Cancel();
            }
        };
    }

    /// <summary>
    /// The form stays editable during a history search but not during an analysis or a record
    /// operation. Analyze, load, delete and clear are blocked while any of the three busy flags is
    /// set.
    /// </summary>
    private void UpdateActions()
    {
        AnalysisForm.IsEnabled = !_running && !_recordBusy;
        BtnAnalyze.IsEnabled = !_running && !_historyBusy && !_recordBusy;
        BtnAnalyze.Content = _running ? "分析中…" : "开始分析";
        // Cancel is available only while waiting for the backend. Once the report arrives,
        // _waitingForBackend is false, so the local save step cannot be cancelled.
        BtnCancel.IsEnabled = _waitingForBackend && _analysisCancellation is not null && !_analysisCancellation.IsCancellationRequested;
        BtnClearReport.IsEnabled = !_running;
        if (RecordList.SelectedItem is not NativeResearchStore.AnalysisRecord selected)
        {
            BtnLoadHistory.IsEnabled = false;
            BtnDeleteHistory.IsEnabled = false;
            BtnClearHistory.IsEnabled = !_running && !_historyBusy && !_recordBusy;
            return;
        }
        BtnLoadHistory.IsEnabled = !_running && !_historyBusy && !_recordBusy;
        BtnDeleteHistory.IsEnabled = !selected.IsLegacy && !_running && !_historyBusy && !_recordBusy;
        BtnClearHistory.IsEnabled = !_running && !_historyBusy && !_recordBusy;
    }

    private async Task LoadAsync()
    {
        if (!_initialized) return;
        var version = ++_historyVersion;
        // The UI values are read here on the dispatcher thread, because the background search must
        // not touch the controls.
        var keyword = TxtSearch.Text.Trim();
        var recent = ChkRecent.IsChecked == true;
        _historyBusy = true;
        TxtCount.Text = "加载中…";
        TxtEmpty.Visibility = Visibility.Collapsed;
        UpdateActions();
        try
        {
            var rows = await Task.Run(() => _store.Search(keyword, recent));
            // Example: search A (version 1) and search B (version 2) overlap, and A finishes last.
            // A returns here without replacing B's rows.
            if (version != _historyVersion) return;
            _rows.Clear();
            foreach (var row in rows) _rows.Add(row);
            TxtCount.Text = $"共 {_rows.Count} 条";
            TxtEmpty.Text = _store.LegacyDatabaseExists ? "暂无符合筛选条件的记录" : "旧库文件不存在；暂无符合筛选条件的原生记录";
            TxtEmpty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            if (version != _historyVersion) return;
            _rows.Clear();
            TxtCount.Text = "历史读取失败";
            TxtEmpty.Text = "历史读取失败：" + ex.Message;
            TxtEmpty.Visibility = Visibility.Visible;
        }
        finally
        {
            // An outdated call leaves _historyBusy set, because the newest load still owns it and
            // clears it when it finishes.
            if (version == _historyVersion)
            {
                _historyBusy = false;
                UpdateActions();
            }
        }
    }

    private async void BtnAnalyze_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the button-state checks, because an async void handler can still be invoked
        // while another operation is running.
        if (_running || _historyBusy || _recordBusy) return;
        var product = TxtProduct.Text.Trim();
        if (product.Length == 0) { Notify("请先填写你要分析的产品和需求。"); return; }
        if (App.CurrentUser is null || string.IsNullOrWhiteSpace(App.CurrentUser.SessionToken))
        { Notify("请先登录后再开始分析。"); return; }
        if (_outcomeUnknown && !Confirm("上一次请求的执行结果未知，任务可能仍在运行或已经计费。\n请先核对记录。仍要手动提交新的分析请求吗？", "确认新请求"))
            return;
        // Captured before any await so the usage is recorded for the user who started the request.
        var usageIdentity = DashboardPreferences.CurrentIdentity();

        // If a combo box has no selection, the first built-in value is used instead of sending
        // null.
        var category = CmbCategory.SelectedItem as string ?? NativeProductAnalysis.Categories[0];
        var channel = CmbChannel.SelectedItem as string ?? NativeProductAnalysis.Channels[0];
        var depth = CmbDepth.SelectedItem as string ?? NativeProductAnalysis.Depths[0];
        using var cancellation = new CancellationTokenSource();
        _analysisCancellation = cancellation;
        _running = true;
        _waitingForBackend = true;
        _outcomeUnknown = false;
        UpdateActions();
        _statusBase = "正在分析「" + product + "」…";
        TxtStatus.Text = _statusBase;
        Progress.Value = 0;
        _progressClock = Stopwatch.StartNew();
        _progressTimer.Start();
        // The Progress instance is created on the UI thread, so its callbacks run there. Messages
        // are dropped once waiting ends, once this run is replaced or once cancellation has been
        // requested.
        var progress = new Progress<string>(message =>
        {
            if (_waitingForBackend && ReferenceEquals(_analysisCancellation, cancellation) && !cancellation.IsCancellationRequested)
            {
                _statusBase = "分析中… " + message;
                TxtStatus.Text = _statusBase;
            }
        });

        try
        {
            using var api = new BusinessApi(() => App.CurrentUser?.SessionToken ?? "", BusinessChannel.Primary);
            var report = await Task.Run(() => _analysis.AnalyzeAsync(product, category, channel, depth, api, progress, cancellation.Token));
            // Cleared as soon as the report exists. From this point, the Cancel button and the
            // Unloaded handler can no longer cancel this run, and the timer stops adding elapsed
            // seconds.
            _waitingForBackend = false;
            // Only the listed I/O and argument errors from the usage record are logged and
            // swallowed here.
            try { new NativeUsageStore().RecordCompletedTask(usageIdentity, "analysis", [], DateTimeOffset.UtcNow); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            { AppLog.Exception("analysis-usage-save", ex); }
            TxtReport.Text = report;
            _reportProduct = product;
            TxtReport.ScrollToHome();
            BtnCancel.IsEnabled = false;
            TxtStatus.Text = "分析已完成，正在保存到独立原生库…";
            Progress.Value = 100;
            try
            {
                // If saving fails, the report stays on screen and the analysis is not requested
                // again.
                await Task.Run(() => _store.SaveAnalysis(product, category, channel, report));
                TxtStatus.Text = $"分析完成并已保存（{product} · {category} · {channel} · {depth}）";
                // Reloads the history so the newly saved record appears.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "分析完成，但本地保存失败；报告仍完整保留，请复制或导出。不会重新请求。";
                Notify("本地保存失败：" + ex.Message + "\n请复制或导出当前报告。", MessageBoxImage.Warning);
            }
        }
        catch (BusinessApiCancellationException ex)
        {
            UnknownOutcome("已取消等待；任务可能仍在执行，不会自动重提。", ex.TaskId);
        }
        catch (BusinessApiException ex) when (ex.RequestState == BusinessRequestState.OutcomeUnknown)
        {
            UnknownOutcome(ex.Message, ex.TaskId);
        }
        catch (BusinessApiException ex)
        {
            // NotSent is reported as "not sent"; any other state is reported as a rejection.
            TxtStatus.Text = (ex.RequestState == BusinessRequestState.NotSent ? "请求未发送：" : "请求被拒绝：") + ex.Message;
            Notify(TxtStatus.Text, MessageBoxImage.Warning);
        }
        catch (OperationCanceledException)
        {
            TxtStatus.Text = "已取消，请求尚未进入生成阶段；保留原报告。";
        }
        catch (Exception ex)
        {
            UnknownOutcome("分析异常：" + ex.Message + "\n无法确认执行结果，不会自动重提。", null);
        }
        finally
        {
            // Runs on every path so the flags, timer and buttons return to idle. The
            // CancellationTokenSource itself is disposed by its using declaration when the method
            // exits.
            _running = false;
            _waitingForBackend = false;
            _analysisCancellation = null;
            _progressTimer.Stop();
            _progressClock?.Stop();
            UpdateActions();
        }
    }

    /// <summary>
    /// Records an uncertain result instead of retrying. The optional task id is shown so the user
    /// can check the record.
    /// </summary>
    private void UnknownOutcome(string message, string? taskId)
    {
        _waitingForBackend = false;
        BtnCancel.IsEnabled = false;
        _outcomeUnknown = true;
        TxtStatus.Text = message + (string.IsNullOrWhiteSpace(taskId) ? "" : "\n任务 ID：" + taskId) + "\n执行结果未知，请核对记录，避免重复计费。";
        // No dialog is shown while the control is unloaded.
        if (IsLoaded) Notify(TxtStatus.Text, MessageBoxImage.Warning);
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_running || _analysisCancellation is null) return;
        TxtStatus.Text = "正在取消等待；不会撤销任务，执行结果可能未知。";
        // This only cancels the client token; the status text warns that the task itself is not
        // revoked.
        _analysisCancellation.Cancel();
        BtnCancel.IsEnabled = false;
    }

    private bool SelectHistoryValue(ComboBox combo, string? value)
    {
        // Returns true only when the saved value exists in the built-in list; the caller uses
        // false to report the value as not restored.
        if (!string.IsNullOrWhiteSpace(value) && combo.Items.Contains(value))
        {
            combo.SelectedItem = value;
            return true;
        }
        // The saved record intentionally preserves its original taxonomy. The new-analysis
        // controls remain a closed built-in list, so an absent historical value keeps the
        // current selection rather than coercing the record or leaving a blank ComboBox.
        if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
        return false;
    }

    private void RecordList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initialized) UpdateActions();
    }

    private async void BtnLoadHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _historyBusy || _recordBusy || RecordList.SelectedItem is not NativeResearchStore.AnalysisRecord record) return;
        _recordBusy = true;
        UpdateActions();
        try
        {
            // The report is read on a background thread; the record fields below are applied only
            // if that read succeeds.
            var report = await Task.Run(() => _store.GetReport(record));
            TxtProduct.Text = record.Product;
            // Preserve the exact current selections. Historical categories/channels can reflect
            // a newer taxonomy than this build contains; writing them directly would create a
            // blank ComboBox or corrupt the next new-analysis request.
            List<string> unrestored = [];
            if (!SelectHistoryValue(CmbCategory, record.Category)) unrestored.Add($"类目「{record.Category}」");
            if (!SelectHistoryValue(CmbChannel, record.Channel)) unrestored.Add($"渠道「{record.Channel}」");
            // Depth is transient request state, not stored on completed histories. Reset this
            // shared control and label it explicitly as the default for the reloaded record.
            CmbDepth.SelectedIndex = 0;
            TxtReport.Text = report;
            _reportProduct = record.Product;
            TxtReport.ScrollToHome();
            // The status names the record and lists any category or channel that was not restored.
            TxtStatus.Text = $"已载入「{record.Product}」· {record.SourceText} · #{record.Id}（历史未保存分析深度，当前默认标准）"
                + (unrestored.Count == 0 ? "" : "；历史" + string.Join("、", unrestored) + "不在当前选项中，已保留当前选择");
        }
        catch (Exception ex) { Notify("载入失败：" + ex.Message, MessageBoxImage.Error); }
        finally { _recordBusy = false; UpdateActions(); }
    }

    private async void BtnDeleteHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _historyBusy || _recordBusy || RecordList.SelectedItem is not NativeResearchStore.AnalysisRecord record) return;
        // Checked here too, even though the delete button is already disabled for legacy records.
        if (record.IsLegacy) { Notify("这条历史记录不可删除。"); return; }
        if (!Confirm($"删除原生库记录 #{record.Id}（{record.Product}）？\n此操作不可恢复，不影响旧库。", "确认删除")) return;
        _recordBusy = true;
        UpdateActions();
        try
        {
            // After deleting, LoadAsync runs while _recordBusy is still set, so the buttons stay
            // locked until both steps finish.
            await Task.Run(() => _store.Delete(record, true));
            await LoadAsync();
        }
        catch (Exception ex) { Notify("删除失败：" + ex.Message, MessageBoxImage.Error); }
        finally { _recordBusy = false; UpdateActions(); }
    }

    private async void BtnClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _historyBusy || _recordBusy) return;
        if (!Confirm("清空独立原生库的全部历史（包括筛选范围外的记录）？\n不可恢复；旧库及当前报告均不受影响。", "确认清空原生历史")) return;
        _recordBusy = true;
        UpdateActions();
        try
        {
            // The whole native history is cleared, including records outside the current filter.
            await Task.Run(() => _store.ClearNativeHistory(true));
            await LoadAsync();
        }
        catch (Exception ex) { Notify("清空失败：" + ex.Message, MessageBoxImage.Error); }
        finally { _recordBusy = false; UpdateActions(); }
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtReport.Text)) { Notify("暂无报告可复制。"); return; }
        // ClipboardWriter.Write returns false when the clipboard is unavailable.
        if (!ClipboardWriter.Write(TxtReport.Text))
            Notify("复制失败：剪贴板被其它程序占用，请稍后重试或改用「导出 txt」。", MessageBoxImage.Warning);
    }

    private async void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        var report = TxtReport.Text;
        if (string.IsNullOrWhiteSpace(report)) { Notify("暂无报告可导出。"); return; }
        // Characters that are not allowed in file names become '_', so "A/B:C" becomes "A_B_C".
        // The name then has at most 80 characters. It uses the product of the displayed report,
        // not the current text box.
        var safe = new string(_reportProduct.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        if (safe.Length > 80) safe = safe[..80];
        var dialog = new SaveFileDialog
        {
            Title = "导出完整分析报告",
            Filter = "文本报告 (*.txt)|*.txt",
            DefaultExt = ".txt",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"产品分析_{safe}_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // The file is written as UTF-8 without a byte-order mark.
        try { await File.WriteAllTextAsync(dialog.FileName, report, new System.Text.UTF8Encoding(false)); }
        catch (Exception ex) { Notify("导出失败：" + ex.Message, MessageBoxImage.Error); }
    }

    private void BtnClearReport_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;
        TxtReport.Clear();
        _reportProduct = "";
        // The unknown-outcome warning is kept so clearing the report cannot hide it.
        if (!_outcomeUnknown) TxtStatus.Text = "已清空当前报告（不删除历史记录）";
    }

    private async void BtnSearch_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private async void TxtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter as handled stops the key from also being processed elsewhere.
        e.Handled = true;
        await LoadAsync();
    }
    /// <summary>
    /// Checked boxes raise this event during InitializeComponent, before the view is ready.
    /// </summary>
    private async void RecentFilter_Changed(object sender, RoutedEventArgs e) { if (_initialized) await LoadAsync(); }

    private bool Confirm(string message, string title)
        => TechConfirmWindow.Confirm(this, title, message, cancelText: "取消");

    private void Notify(string message, MessageBoxImage image = MessageBoxImage.Information)
    {
        // Maps Error to Danger and Warning to Warning; any other image value shows the Info icon.
        var icon = image == MessageBoxImage.Error ? TechConfirmWindow.DialogIcon.Danger
            : image == MessageBoxImage.Warning ? TechConfirmWindow.DialogIcon.Warning
            : TechConfirmWindow.DialogIcon.Info;
        TechConfirmWindow.Alert(this, "产品分析", message, icon: icon);
    }
}
