/*
 * Validates the task form and starts a run, along with small nested helpers: a gallery layout
 * enum, a shell thumbnail COM interface and placeholder texts. SubmitAsync blocks re-entry,
 * collects fields and merges pending overrides, then checks required fields. It estimates the
 * points cost, refreshes the balance from the server when the local one looks short, and asks for
 * confirmation before repeating an action whose last outcome was unknown. Only after these checks
 * does it set the running state and await RunAsync.
 */
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views
{
    public partial class TaskPageView : UserControl
    {
        private async Task SubmitAsync(string? action)
        {
            // _confirmingRun is set during the server balance fetch and the repeat-confirmation
            // dialog, so a second click during those waits returns here.
            if (_running || _confirmingRun) return;
            if (_uiKind == "label_design")
            {
                // Stops any pending label auto-detection before submitting. Exceptions from
                // Cancel, such as on a disposed source, are ignored.
                try { _labelAutoDetectCts?.Cancel(); } catch { }
            }
            if (_refreshingOptions)
            {
                TxtResultSummary.Text = "动态选项正在刷新，请加载完成后再执行。";
                return;
            }
            RefreshDependencies();
            if (_uiKind == "label_design") HealStaleLabelSelection();
            var fields = CollectFields();
            if (_pendingFieldsOverride is { Count: > 0 } pending)
            {
                // Override values replace collected ones. An override keyed 总时长 is written under
                // 时长.
                foreach (var kv in pending) fields[kv.Key == "总时长" ? "时长" : kv.Key] = kv.Value;
            }
            if (_uiKind == "label_design" && action is not null) fields["动作"] = action;
            if (!ValidateRequired(fields)) return;

            // 积分预估与本地校验（任务成功后才真正扣费，失败不扣）。
            var estimated = EstimatePointsCost(_def.Kind, fields);
            // An estimate of zero or less is reported as free.
            TxtResultSummary.Text = estimated <= 0 ? "本次功能免费，不消耗积分" : $"本次预计消耗约 {estimated} 积分（任务成功后扣除，失败不扣）";
            // A balance of -1 means no signed-in user, and any negative balance skips both points
            // checks. Example: with balance 50 and estimate 80, the server is asked. If it returns
            // 100, the run proceeds; if it still says 50, the dialog reports a shortfall of 30.
            var balance = App.CurrentUser?.Points ?? -1;
            // 本地余额不足时先以服务器为准再读一次（失败则退回本地缓存）。
            if (balance >= 0 && balance < estimated)
            {
                _confirmingRun = true;
                try
                {
                    var user = App.CurrentUser;
                    if (user is not null)
                    {
                        using var doc = await OnlineApi.GetProfileAsync(user.SessionToken);
                        // A null document yields a default JsonElement whose kind is Undefined, so
                        // the Object check fails and the local balance stays in use.
                        var root = doc?.RootElement ?? default;
                        if (root.ValueKind == System.Text.Json.JsonValueKind.Object && root.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            App.ApplyServerPoints(root);
                            balance = App.CurrentUser?.Points ?? balance;
                        }
                    }
                }
                catch { /* 取余额失败时退回本地缓存继续检查 */ }
                finally { _confirmingRun = false; }
            }
            if (balance >= 0 && balance < estimated)
            {
                var need = estimated - balance;
                if (TechConfirmWindow.Confirm(Window.GetWindow(this), "积分不足", $"当前积分余额 {balance:N0}，本次预计消耗约 {estimated:N0} 积分（还差 {need:N0}）。", "积分余额不足，暂无法执行。请充值后再试。", "去充值", "取消"))
                {
                    (Window.GetWindow(this) as MainWindow)?.OpenRechargeDialog();
                }
                // Returns whichever button is chosen, so opening recharge never resumes this
                // submission.
                return;
            }

            AnnouncePlannedSceneBatch(fields);

            // The key is the task kind, a colon, and the 动作 field or an empty string. A different
            // action therefore skips the repeat prompt.
            var action2 = _def.Kind + ":" + (fields.TryGetValue("动作", out var actionField) ? actionField : "");
            if (_lastOutcomeUnknown && string.Equals(_unknownOutcomeAction, action2, StringComparison.Ordinal))
            {
                _confirmingRun = true;
                FormPanel.IsEnabled = false;
                ApplyLabelActionState();
                try
                {
                    // Returning inside try still runs finally, which re-enables the form.
                    // _lastOutcomeUnknown stays set, so the next attempt asks again.
                    if (!TechConfirmWindow.Confirm(Window.GetWindow(this), "再次执行生图任务", "是否再次执行生图任务？", "上次云端请求结果未知，可能已扣费；再次执行可能造成双重扣费。", "再次执行", "取消")) { Log("用户拒绝对未知结果再次执行；没有重新提交。"); return; }
                }
                finally
                {
                    _confirmingRun = false;
                    FormPanel.IsEnabled = true;
                    ApplyLabelActionState();
                }
            }

            // Checked again because the awaited profile fetch and the dialog leave time for an
            // option refresh to begin.
            if (_refreshingOptions)
            {
                TxtResultSummary.Text = "动态选项正在刷新，请加载完成后再执行。";
                return;
            }
            _lastOutcomeUnknown = false;
            _running = true;
            // Each run gets a new generation number, stored as the active one.
            _activeRunGeneration = ++_runGeneration;
            // Writes the task kind to the step marker, so a crash during this run is reported by
            // PreviousUncleanStep on the next launch.
            AppLog.Step("task:start " + _def.Kind);
            _logAutoScroll = true;
            _logScrollTimer.Start();
            _cts = new CancellationTokenSource();
            // The task is kept in _runningTask and also awaited here.
            _runningTask = RunAsync(fields, _cts.Token);
            await _runningTask;
        }

        /// <summary>
        /// Values are explicit, and Hidden is 0, so a default-initialized value means Hidden.
        /// </summary>
        private enum GalleryLayout
        {
            Hidden = 0,
            Wrap = 1,
            Strip = 2,
            Grid2 = 3,
            Grid5 = 4,
            Sidebar = 5
        }

        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// With PreserveSig the HRESULT comes back as an int instead of being thrown, so
            /// callers must check it. On success, phbm holds a bitmap handle.
            /// </summary>
            [PreserveSig]
            int GetImage(NativeSize size, int flags, out nint phbm);
        }

        /// <summary>
        /// The field order and the two 32-bit ints must match the native SIZE layout passed to
        /// GetImage.
        /// </summary>
        private struct NativeSize
        {
            public int Width;
            public int Height;
        }

        /// <summary>
        /// Fixed placeholder texts for the segment panels when there is nothing to show.
        /// </summary>
        private static class SegmentEmptyMessage
        {
            public const string Prompt = "暂无分段提示词。生成后若文本含多个分段，会自动按「分段一、分段二…」逐段展示，每段一个独立框，可单独复制。";
            public const string Reverse = "暂无分段内容。反推完成后会按 10 秒一段显示「画面提示词 + 口播」，每段一张卡片，可单独复制到豆包。";
        }
    }
}
