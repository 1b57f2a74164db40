/*
 * Runs one task through the executor and shows its outcome on this page. It first locks the form
 * and action buttons and clears the previous output. Log, progress, field backfill and live result
 * file callbacks are sent to the UI thread, and each one is dropped unless its run is still
 * current. A points-rejection error and any other failure each get their own message. A finally
 * block restores the controls and clears the run state, whatever the outcome.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObneTec.Client.Services;
using Brush = System.Windows.Media.Brush;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using UserControl = System.Windows.Controls.UserControl;

namespace ObneTec.Client.Views;

public partial class TaskPageView
{
    private async Task RunAsync(IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        // Run and Cancel swap enabled state for the duration of the run; the finally block swaps
        // them back.
        BtnRun.IsEnabled = false;
        BtnCancel.IsEnabled = true;
        // For label_design the status shows the chosen action, so fields must contain the "动作" key
        // in that mode.
        _statusPrefix = _uiKind == "label_design" ? $"执行中 · {fields["动作"]}" : "正在处理…";
        TxtStatus.Text = _statusPrefix;
        TxtStatus.Foreground = (Brush)FindResource("TechText");
        _genDelivered = 0;
        _genPending = -1;
        _genCompletedJobs = -1;
        if (_genStatsText is not null)
        {
            _genStatsText.Text = "";
            _genStatsText.Visibility = Visibility.Collapsed;
        }
        StartProgressTicker();
        FormPanel.IsEnabled = false;
        foreach (var button in _labelActionButtons)
            button.IsEnabled = false;
        if (_labelPasteButton is not null)
            _labelPasteButton.IsEnabled = false;
        if (_uiKind == "label_design")
        {
            // Copies the fields into a case-insensitive read-only snapshot. The executor receives
            // this snapshot instead of fields, and the finally block clears it.
            _activeLabelFields = new ReadOnlyDictionary<string, string>(fields.ToDictionary(
                pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase));
            // Candidate bookkeeping from the previous label run is cleared so this run tracks its
            // own completions and auto-selection.
            _completedCandidateNames.Clear();
            _autoSelectedCandidate = false;
        }
        // 改参数重跑会清掉本次旧输出；不要把旧文件继续当成点击参数的预览对象。
        TxtResult.Text = "";
        TxtResultSummary.Text = "";
        _lastText = "";
        _lastOutDir = "";
        BtnViewResult.Visibility = Visibility.Collapsed;
        if (!_openOutPersistent)
            BtnOpenOut.Visibility = Visibility.Collapsed;
        // The segment area is emptied, and its placeholder text depends on whether the kind is
        // prompt_reverse.
        if (_useResultTabs)
            RenderSegments([], _uiKind == "prompt_reverse"
                ? "暂无分段内容。反推完成后会按 10 秒一段显示「画面提示词 + 口播」，每段一张卡片，可单独复制到豆包。"
                : "暂无分段提示词。生成后若文本含多个分段，会自动按「分段一、分段二…」逐段展示，每段一个独立框，可单独复制。");
        // Other kinds reset the live preview entirely. label_design keeps earlier candidates but
        // prunes paths whose files are gone, iterating a snapshot so removal is allowed mid-loop.
        if (_uiKind != "label_design")
        {
            ResetLivePreviewContext();
        }
        else
        {
            foreach (var path in _candidatePaths.ToArray())
                if (!File.Exists(path))
                    _candidatePaths.Remove(path);
        }
        _logs.Clear();
        if (_uiKind == "label_design")
            Log($"开始执行：{fields["动作"]}。参数与选稿已锁定，处理阶段请看下方日志。");
        try
        {
            _receivingLabelFeedback = true;
            AppLog.Step($"task:run {_def.Kind}");
            // Each callback compares this captured generation with the current one, so late
            // callbacks from a superseded run change nothing.
            var runGeneration = _activeRunGeneration;
            var result = await _executor.ExecuteAsync(
                _def.Kind,
                _activeLabelFields ?? fields,
                message => LogForRun(runGeneration, message),
                value =>
                {
                    // Dispatcher.Invoke runs the update on the UI thread and blocks the calling
                    // thread until it finishes.
                    Dispatcher.Invoke(() =>
                    {
                        if (_running && runGeneration == _activeRunGeneration)
                            ReportExecutorProgress(value);
                    });
                },
                ct,
                (label, value) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (!_running || runGeneration != _activeRunGeneration)
                            return;
                        var textBox = _editors.FirstOrDefault(e => e.Definition.Label == label)?.TextBox;
                        // Only an empty editor with the matching label is filled, so user-typed
                        // text is never overwritten.
                        if (textBox is null || !string.IsNullOrWhiteSpace(textBox.Text)) return;
                        textBox.Text = value;
                        // The count is the number of lines, e.g. "a\nb\nc" gives 3.
                        LogForRun(runGeneration, $"已将调研卖点回填到「{label}」（{value.Split('\n').Length} 条）。");
                    });
                },
                path =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (!_running || runGeneration != _activeRunGeneration)
                            return;
                        PushLiveResultFile(path);
                    });
                });
            _receivingLabelFeedback = false;
            // The ticker is told the run succeeded only when it was neither cancelled nor failed.
            StopProgressTicker(!result.Cancelled && !result.Failed);
                _lastOutcomeUnknown = result.OutcomeUnknown;
                // The key combines kind and action, e.g. kind "x" with action "生成" gives "x:生成",
                // and a missing action gives "x:".
                _unknownOutcomeAction = result.OutcomeUnknown
                    ? $"{_def.Kind}:{(fields.TryGetValue("动作", out var af) ? af : "")}"
                    : "";
            var redoAnchor = _redoSource;
            // The redo source is marked redone only on a definite success, not on an unknown
            // outcome.
            if (redoAnchor is not null && !result.Failed && !result.Cancelled && !result.OutcomeUnknown)
                NativeRetryStore.MarkRedone(_def.Kind, redoAnchor);
            AppLog.Step($"task:render {_def.Kind}");
            ShowResult(result);
            AppLog.Step($"task:render-done {_def.Kind}");
        }
        catch (BusinessApiException bizEx) when (string.Equals(bizEx.Code, "insufficient_points", StringComparison.Ordinal))
        {
            // Matches only the exact, case-sensitive "insufficient_points" code. Choosing the
            // first button opens recharge, but only when the host window is a MainWindow.
            StopProgressTicker(false);
            TxtStatus.Text = "积分不足";
            TxtResult.Text = bizEx.Message;
            Log($"失败：{bizEx.Message}");
            AppLog.Exception("task", bizEx);
            if (TechConfirmWindow.Confirm(Window.GetWindow(this), "任务被拒绝", bizEx.Message, "请根据提示处理后重试。", "前往充值", "关闭"))
                (Window.GetWindow(this) as MainWindow)?.OpenRechargeDialog();
        }
        catch (Exception ex)
        {
            StopProgressTicker(false);
            TxtStatus.Text = "执行失败";
            // The user sees a friendly message with a fallback text, while the full exception goes
            // to the app log.
            var msg = AppLog.UserMessage(ex, "操作失败，请稍后重试。");
                TxtResult.Text = msg;
            Log($"失败：{msg}");
            AppLog.Exception("task", ex);
        }
        finally
        {
            // Runs after success, rejection or any other failure alike.
            AppLog.Step("task:idle");
            _running = false;
            _logScrollTimer.Stop();
            _progressTimer.Stop();
            _runningTask = null;
            // The token source is disposed and nulled so a later run starts with a fresh one.
            _cts?.Dispose();
            _cts = null;
            BtnRun.IsEnabled = true;
            BtnCancel.IsEnabled = false;
            FormPanel.IsEnabled = true;
            foreach (var button in _labelActionButtons)
                button.IsEnabled = true;
            // Applied after every action button is re-enabled, so this call decides each button's
            // final state.
            ApplyLabelActionState();
            _activeLabelFields = null;
            _receivingLabelFeedback = false;
            RefreshRedoButton();
        }
    }
}
