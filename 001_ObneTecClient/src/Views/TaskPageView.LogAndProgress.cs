/*
 * Collects task log lines and turns them into on-screen feedback: the log list, the live result
 * previews, the "delivered / pending" counter and a progress ring. Messages enter through Log or
 * LogForRun and always reach LogCore on the UI thread. LogCore raises the progress phase floor,
 * updates the image counters and pushes saved files to the previews, then prepends the line to
 * _logs. The progress ring is driven by StartProgressTicker, the timer and UpdateProgressDisplay,
 * and StopProgressTicker ends it. The same partial class also routes mouse-wheel scrolling between
 * nested viewers, validates fields before a run, and estimates its points cost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views
{
    public partial class TaskPageView : UserControl
    {
        private void Log(string message)
        {
            // The property pattern also matches a null Dispatcher, so a control with no
            // dispatcher, or one that is shutting down, drops the message quietly.
            if (base.Dispatcher is not { HasShutdownStarted: false, HasShutdownFinished: false })
                return;
            try
            {
                // LogCore marshals itself to the UI thread with a blocking Invoke, so calling it
                // from a worker thread waits until the line is shown.
                LogCore(message);
            }
            catch (Exception ex) when (ex is TaskCanceledException or InvalidOperationException)
            {
                // 界面关闭/切页：通知路径不报错
            }
        }

        /// <summary>任务相关日志：带执行代次投递，任务已结束/已切页则丢弃（不串扰其它页）</summary>
        private void LogForRun(long runGeneration, string message)
        {
            // The dispatcher is read once, so the null and shutdown checks apply to the same
            // instance that is used below.
            var dispatcher = base.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;
            try
            {
                // On the UI thread the run-generation check runs at once. Otherwise it runs inside
                // the queued delegate, so a message posted before a run ended or restarted is
                // dropped when it finally executes, not when it was sent.
                if (dispatcher.CheckAccess())
                {
                    if (_running && runGeneration == _activeRunGeneration)
                        LogCore(message);
                    return;
                }
                // The DispatcherOperation is discarded and not awaited, so this method returns
                // without waiting for the line to appear.
                _ = dispatcher.InvokeAsync(() =>
                {
                    if (_running && runGeneration == _activeRunGeneration)
                        LogCore(message);
                });
            }
            catch (Exception ex) when (ex is TaskCanceledException or InvalidOperationException)
            {
                // A failed post is not lost entirely: the text goes to the application log
                // together with the exception type name.
                AppLog.Write("ui-log", $"日志投递失败[{ex.GetType().Name}]：{message}");
            }
        }

        private void LogCore(string message)
        {
            // The recursive Invoke re-enters this method on the UI thread, where CheckAccess is
            // true, so the recursion stops after one level.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => LogCore(message));
                return;
            }

            // The phase floor only moves while a task runs, but the image counters below are
            // parsed from every message.
            if (_running)
                ApplyLogPhaseBoost(message);
            UpdateGenStatsFromLog(message);

            // Live result pushing is skipped for label design, which has its own candidate
            // handling below, and when results are shown in tabs.
            if (_running && _uiKind != "label_design" && !_useResultTabs)
            {
                var livePath = ExtractSavedImagePath(message);
                if (livePath is not null)
                    PushLiveResultFile(livePath);
                else if (_uiKind == "detail_replace")
                {
                    // For detail_replace, a message with no saved image path is first resolved to
                    // a delivered file. If that fails, the output folder is swept for new files.
                    var deliveredPath = ResolveDetailDeliveredPath(message);
                    if (deliveredPath is not null) PushLiveResultFile(deliveredPath);
                    else SweepDetailOutputForNewDelivery(message);
                }
            }

            // The newest line goes to index 0 with an HH:mm:ss stamp. The list is later trimmed to
            // 800 entries by dropping the oldest items from the end.
            _logs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
            // Label feedback is applied only when every one of these holds: label design, a task
            // running, active fields present and feedback reception switched on.
            if (_uiKind == "label_design" && _running && _activeLabelFields is not null && _receivingLabelFeedback)
            {
                TxtResultSummary.Text = "实际执行反馈：" + message;
                if (_activeLabelFields["动作"] == "生成候选")
                {
                    // 候选完成提示 + 实时预览：每出一张候选就刷新界面，不等整批跑完
                    var savedAt = message.IndexOf("：已保存 ", StringComparison.Ordinal);
                    // A line such as "候选 2：已保存 a.png" records "a.png", the trimmed text after the
                    // marker, as a completed candidate name.
                    if (message.StartsWith("候选 ", StringComparison.Ordinal) && savedAt >= 0)
                        _completedCandidateNames.Add(message[(savedAt + "：已保存 ".Length)..].Trim());
                    if (message.StartsWith("候选完成：", StringComparison.Ordinal))
                    {
                        // "候选完成：" must be followed by a fully qualified path to an existing image
                        // file. Otherwise the line only updates the summary and the log.
                        var result = message["候选完成：".Length..].Trim();
                        if (Path.IsPathFullyQualified(result) && File.Exists(result) && IsImage(result))
                        {
                            _completedCandidateNames.Add(Path.GetFileName(result));
                            RecordCandidateCapacity(result);
                            _candidatePaths.Add(result);
                            // Append returns a new sequence, so _resultImages itself is unchanged.
                            // The rendered set is the existing results plus this file,
                            // de-duplicated without regard to case.
                            RenderCandidates(_resultImages.Append(result).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
                            SetPreview(result);
                            // A candidate is selected automatically only while
                            // _autoSelectedCandidate is false.
                            if (!_autoSelectedCandidate)
                                SelectLabelCandidate(result, true);
                        }
                    }
                }
                else
                {
                    var savedAt = message.IndexOf("：已保存 ", StringComparison.Ordinal);
                    // savedAt must be greater than 0, so the marker has to be preceded by some
                    // text.
                    if (savedAt > 0)
                    {
                        var saved = message[(savedAt + "：已保存 ".Length)..].Trim();
                        // Relative names are joined to the 保存位置 field after trimming spaces and
                        // quotes. For example, "x.png" with "\"C:\out\" " becomes C:\out\x.png.
                        var savedPath = Path.IsPathRooted(saved)
                            ? saved
                            : Path.Combine(ValueOf("保存位置").Trim().Trim('"'), saved);
                        if (saved.Length > 0 && File.Exists(savedPath) && IsImage(savedPath))
                        {
                            RenderCandidates(_resultImages.Append(savedPath)
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
                            SetPreview(savedPath);
                        }
                    }
                }
            }
            while (_logs.Count > 800) _logs.RemoveAt(_logs.Count - 1);
            // Following the newest line happens only while the user has not scrolled away from the
            // top.
            if (_logAutoScroll)
                ScrollLogToNewest();
        }

        private void LogScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Staying within 4 units of the top counts as "at newest", so small rounding offsets
            // do not turn following off.
            if (sender is not ScrollViewer sv) return;
            // 停在顶部（最新）= 继续跟随；向上看历史则暂停（不抢滚动）
            _logAutoScroll = sv.VerticalOffset <= 4;
        }

        private void AttachWheelRouting(ScrollViewer outer)
        {
            // PreviewMouseWheel tunnels from the outer viewer downward, so this handler sees each
            // wheel notch before any inner control. It can then decide which viewer scrolls.
            outer.AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(OuterScroller_PreviewMouseWheel), true);
        }

        /// <summary>内层列表/文本框先于外层收滚轮；不可滚时再交给页面滚动</summary>
        private void OuterScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled || sender is not ScrollViewer outer || Math.Abs(e.Delta) < 1) return;
            var scrollDown = e.Delta < 0;
            // The walk goes upward from the element under the cursor and stops at the outer
            // viewer. The first inner ScrollViewer that has scrollable height and can still move
            // in the wheel's direction takes the step.
            for (var node = e.OriginalSource as DependencyObject;
                 node is not null;
                 node = VisualTreeHelper.GetParent(node))
            {
                if (ReferenceEquals(node, outer))
                    break;
                if (node is not ScrollViewer inner || inner.ScrollableHeight <= 0) continue;
                if (!CanScrollBy(inner, scrollDown)) continue;
                ScrollWheelStep(inner, e.Delta);
                e.Handled = true;
                return;
            }
            // When the outer viewer is already at its edge, the event stays unhandled and default
            // processing continues.
            if (!CanScrollBy(outer, scrollDown)) return;
            ScrollWheelStep(outer, e.Delta);
            e.Handled = true;
        }

        private static bool CanScrollBy(ScrollViewer sv, bool down)
        {
            // The 0.5 tolerance treats offsets within half a unit of either end as already at that
            // end.
            if (!down) return sv.VerticalOffset > 0.5;
            return sv.VerticalOffset < sv.ScrollableHeight - 0.5;
        }

        private static void ScrollWheelStep(ScrollViewer sv, int delta)
        {
            // CanContentScroll=True 时偏移按条目计，步长取小值
            var dir = -Math.Sign(delta);
            // Only the sign of delta is used. With item-based scrolling a notch moves 12 units.
            // With pixel scrolling it moves 35% of the viewport, clamped to 90–320: a 600 viewport
            // gives 210, a 200 viewport gives 90, and a zero viewport uses 320, which gives 112.
            var step = sv.CanContentScroll
                ? 12 * dir
                : dir * Math.Clamp((sv.ViewportHeight > 0 ? sv.ViewportHeight : 320) * 0.35, 90, 320);
            // The target is clamped to the range [0, ScrollableHeight], so a step never overshoots
            // either end.
            var target = Math.Max(0, Math.Min(sv.ScrollableHeight, sv.VerticalOffset + step));
            sv.ScrollToVerticalOffset(target);
        }

        /// <summary>
        /// The log list shown depends on the layout flag, and scrolling always targets the visible
        /// one.
        /// </summary>
        private ListBox ActiveLogList => _logOnLeft ? LogListLeft : LogList;

        // 最新消息插在 0，滚动容器顶端即「最新」
        private void ScrollLogToNewest()
        {
            if (_logs.Count == 0) return;
            // The ListBox's own ScrollViewer comes from its template, so it is found by searching
            // downward from the list.
            var sv = GetDescendantScrollViewer(ActiveLogList);
            sv?.ScrollToVerticalOffset(0);
        }

        private void LogScrollTimer_Tick(object? sender, EventArgs e)
        {
            // The timer keeps pinning the view to the newest line only during a run, with
            // following on and at least one entry present.
            if (!_running || !_logAutoScroll || _logs.Count == 0) return;
            ScrollLogToNewest();
        }

        /// <summary>
        /// The node itself is returned if it is a ScrollViewer. Otherwise the search climbs logical
        /// parents first and falls back to visual parents when there is no logical parent.
        /// </summary>
        private static ScrollViewer? AncestorScrollViewer(DependencyObject? node)
        {
            DependencyObject? current = node;
            while (current is not null)
            {
                if (current is ScrollViewer sv) return sv;
                current = current is FrameworkElement fe && fe.Parent is not null ? fe.Parent : VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// The search is depth-first in child order and returns the first ScrollViewer met; the
        /// root counts if it is one.
        /// </summary>
        private static ScrollViewer? GetDescendantScrollViewer(DependencyObject? root)
        {
            if (root is null) return null;
            if (root is ScrollViewer directSv) return directSv;
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is null) continue;
                var found = GetDescendantScrollViewer(child);
                if (found is not null) return found;
            }
            return null;
        }

        private async void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            // For label design, the processing mode picks the action: manual upload maps to
            // PasteStepAction, "瓶子优化" keeps its own name, and any other mode generates candidates.
            // Other page kinds pass null.
            string? labelAction = _uiKind == "label_design"
                ? ValueOf("处理模式") switch
                {
                    "手动上传标签" => PasteStepAction,
                    "瓶子优化" => "瓶子优化",
                    _ => "生成候选",
                }
                : null;
            await SubmitAsync(labelAction);
        }

        private bool ValidateRequired(IReadOnlyDictionary<string, string> fields)
        {
            // Two exemptions skip required fields that the current mode does not need. Every other
            // required field must be present and not blank.
            foreach (var f in _def.Fields.Where(f => f.Required))
            {
                // In fakeimg, the reference-image path is not required in pain mode, meaning the
                // mode equals "pain" (any case) or contains "痛点".
                var adminLibraryName = _uiKind == "fakeimg" && f.Label == "参考图路径" && (ValueOf("模式").Equals("pain", StringComparison.OrdinalIgnoreCase) || ValueOf("模式").Contains("痛点", StringComparison.OrdinalIgnoreCase));
                // In label design, the product name is not required for manual upload or bottle
                // optimization.
                var nameFromImages = _uiKind == "label_design" && f.Label == "产品名称" && ValueOf("处理模式") is "手动上传标签" or "瓶子优化";
                if (adminLibraryName || nameFromImages) continue;
                if (!fields.TryGetValue(f.Label, out var value) || string.IsNullOrWhiteSpace(value))
                {
                    // In fakeimg, the field labelled 产品名 is named 产品名称 in the prompt to the user.
                    var label = _uiKind == "fakeimg" && f.Label == "产品名" ? "产品名称" : f.Label;
                    TxtStatus.Text = "缺少必填参数";
                    TxtResultSummary.Text = "请填写：" + label;
                    return false;
                }
            }
            // Get returns "" for missing keys. Require tests only Length, so a whitespace-only
            // value counts as filled here.
            string Get(string key) => fields.TryGetValue(key, out var v) ? v : "";
            bool Require(string key, string message)
            {
                if (Get(key).Length > 0) return true;
                TxtStatus.Text = "缺少任务参数";
                TxtResultSummary.Text = message;
                return false;
            }

            // 详情页设计：没有参考图不能开工
            if (_uiKind == "detail_design" && string.IsNullOrWhiteSpace(
                    fields.TryGetValue("详情页参考图", out var dctx) ? dctx : ""))
            {
                TxtStatus.Text = "还差参考图";
                TxtResultSummary.Text = "请先上传「详情页参考图」：这一页是照参考页的版式与文案重画的，没有参考图就没有版式和文案可依。";
                return false;
            }
            // These label rules run in order, and several return at once. The extract, research
            // and bottle-optimization paths never reach the capacity check or the missing-file
            // check below.
            if (_uiKind == "label_design")
            {
                if (Get("动作") == "自动提取素材")
                    return Require("老瓶或标签路径", "请选择老瓶或标签图片，用于提取素材；此动作不要求容量。");
                if (Get("动作") == "调研品类卖点")
                {
                    // Research accepts any one of product name, old bottle/label image or new
                    // bottle image.
                    if (Get("产品名称").Length > 0 || Get("老瓶或标签路径").Length > 0 || Get("新瓶路径").Length > 0) return true;
                    return Require("产品名称", "请填写产品名称/品类，或提供产品图片；此动作不要求容量。");
                }
                if (Get("处理模式") == "瓶子优化")
                    return Require("老瓶或标签路径", "请选择原瓶图片。")
                        && Require("参考瓶型图路径", "请选择材质参考瓶图片。");
                if (Get("动作") == "生成候选" && Get("处理模式") == "AI生成标签" && !Require("老瓶或标签路径", "请选择老瓶或标签图片。")) return false;
                // The paste step needs a selected label. Manual mode also needs a new bottle, and
                // AI mode without a new bottle falls back to the old bottle image.
                if (Get("动作") == PasteStepAction)
                {
                    if (!Require("已选标签路径", "请先生成并选择候选稿，或上传标签。")) return false;
                    if (Get("处理模式") == "手动上传标签" && !Require("新瓶路径", "手动贴瓶需要新瓶图片。")) return false;
                    if (Get("处理模式") == "AI生成标签" && Get("新瓶路径").Length == 0
                        && !Require("老瓶或标签路径", "请选择新瓶底图；未提供新瓶时使用原瓶。")) return false;
                }
                // 容量：至少填写一个，且不能含换行
                var caps = Get("规格模式") == "不同容量多规格"
                    ? _labelCapacityBoxes.Take(LabelCapacityCount()).Select(box => box.Text.Trim()).ToArray()
                    : new[] { _labelSingleCapacity?.Text.Trim() ?? "" };
                // In multi-spec mode, the first LabelCapacityCount boxes are read; otherwise only
                // the single box is read. The check fails when every value is blank or any value
                // contains a line break.
                if (caps.All(string.IsNullOrWhiteSpace) || caps.Any(cap => cap.Contains('\r') || cap.Contains('\n')))
                {
                    TxtStatus.Text = "请填写容量";
                    TxtResultSummary.Text = "至少填写一个真实容量（含单位）；不同容量模式跳过空框，相同容量合并处理。";
                    return false;
                }
            }

            // 路径指向的文件已不存在时，提前给出明确提示
            if (MissingFileField(fields, NotConsumedByAction(fields)) is { } missing)
            {
                // This message names only the file and not its full path. The selected-label field
                // gets a hint to pick or regenerate a design instead.
                TxtStatus.Text = "文件已不存在";
                TxtResultSummary.Text = $"「{missing.Label}」指向的文件已经不存在（可能被删除或移动）：{Path.GetFileName(missing.Path)}。"
                    + (missing.Label == "已选标签路径"
                        ? "请在右侧「标签选择」里重新点选一张设计稿，或直接点「① 生成设计稿」重新生成一批。"
                        : "请点该行右侧「清空」后重新选择。");
                return false;
            }
            return true;
        }

        /// <summary>当前动作不会用到的路径：非贴瓶动作不需要已选标签。</summary>
        private HashSet<string> NotConsumedByAction(IReadOnlyDictionary<string, string> fields)
        {
            // The set is always empty outside label design, so every file field is checked there.
            var skip = new HashSet<string>(StringComparer.Ordinal);
            if (_uiKind != "label_design") return skip;
            // The action comes from the submitted fields when present, otherwise from the current
            // form value.
            var action = fields.TryGetValue("动作", out var act) ? act : ValueOf("动作");
            // 只有贴瓶动作才用已选标签路径
            if (action != PasteStepAction)
                skip.Add("已选标签路径");
            return skip;
        }

        /// <summary>返回第一个指向不存在的图片/视频文件的文件字段（标签名, 路径）；目录字段不检查。</summary>
        private (string Label, string Path)? MissingFileField(IReadOnlyDictionary<string, string> fields, ISet<string>? skip = null)
        {
            // Only file fields that are not directories are checked. Hidden and skipped labels are
            // ignored, and the value falls back to ValueOf when the field is absent from the
            // submitted fields.
            foreach (var f in _def.Fields.Where(f => f.IsFile && !f.IsDir))
            {
                if (_v1Hidden.Contains(f.Label)) continue;   // 隐藏字段不参与校验
                if (skip is not null && skip.Contains(f.Label)) continue;
                var raw = fields.TryGetValue(f.Label, out var v) ? v : ValueOf(f.Label);
                foreach (var x in SplitPaths(raw))
                    if (x.Length > 0 && !Directory.Exists(x) && (IsImage(x) || IsVideoFile(x)) && !File.Exists(x))
                        return (f.Label, x);
            }
            return null;
        }

        private static long EstimatePointsCost(string kind, IReadOnlyDictionary<string, string> fields)
        {
            // Unit prices are read once per call from OnlineApi.PointCosts for the primary
            // channel.
            var pc = OnlineApi.PointCosts(null, BusinessChannel.Primary);
            var img = pc.Image; var txt = pc.Text; var an = pc.Analysis;
            var count = 1;
            // Quantity comes from the first listed key that holds a positive integer and defaults
            // to 1. For example, {"张数":"4"} gives a count of 4.
            foreach (var key in new[] { "稿数", "张数", "图片数量", "生成张数", "套数", "数量", "图片数", "瓶数", "生成数量", "规格数量" })
                if (fields.TryGetValue(key, out var raw) && int.TryParse(raw.Trim(), out var n) && n > 0)
                { count = n; break; }
            // Analysis and text kinds cost one flat unit regardless of quantity.
            if (kind == "_analysis" || kind == "product_analysis") return an;
            if (kind == "prompt_gen" || kind == "prompt_opt" || kind == "prompt_reverse" || kind == "ai_chat") return txt;
            if (kind == "whitebg") return 0;
            // The doubao_wm kind is free when the local config channel is chosen or a config path
            // is given. Otherwise it costs the DoubaoWm price.
            if (kind == "doubao_wm")
            {
                var useCfg = (fields.TryGetValue("解析通道", out var ch) && ch.Trim() == "本机配置")
                          || (fields.TryGetValue("解析配置路径", out var pth) && pth.Trim().Length > 0);
                return useCfg ? 0 : pc.DoubaoWm;
            }
            var total = count * img;
            // Replace kinds add one analysis and one text charge to the image cost. For example,
            // image 10, analysis 5, text 2 and a count of 3 give 30 + 7 = 37.
            if (kind == "prod_replace" || kind == "detail_replace") total += an + txt;
            return total;
        }

        // ===== 实时进度 =====

        /// <summary>开始任务时启动按已用时增长的进度环（上限 90%），完成时再置 100。</summary>
        private void StartProgressTicker()
        {
            // A value of -1 means no executor value has been reported yet, and Math.Max in
            // UpdateProgressDisplay then ignores it.
            _explicitProgress = -1;
            _phaseFloor = 0;
            // A fresh stopwatch restarts the time curve at 0 seconds for every run.
            _progressClock = Stopwatch.StartNew();
            Progress.Value = 0;
            Progress.Foreground = (System.Windows.Media.Brush)FindResource("TechCyan");
            UpdateProgressDisplay(false);
            _progressTimer.Start();
        }

        /// <summary>任务入口共用的停表收尾；完成时把环推到 100。</summary>
        private void StopProgressTicker(bool completed)
        {
            // Without completion the ring keeps its last value; only a completed run jumps to 100.
            _progressTimer.Stop();
            _progressClock?.Stop();
            if (completed)
            {
                _explicitProgress = 100;
                UpdateProgressDisplay(true);
            }
        }

        /// <summary>脚本/API 上报准确百分比时，环随阶段推进而不过度夸大。</summary>
        private void ReportExecutorProgress(double value)
        {
            // NativeTaskExecutor reports 0..1; the ring reads percent.
            _explicitProgress = Math.Clamp(value * 100, 0, 100);
            // For example, 0.37 becomes 37 and 1.2 becomes 100. The display still stays at 90 or
            // below until StopProgressTicker(true) runs.
            UpdateProgressDisplay(false);
        }

        // ---- 出图进度：按「已完成 / 未完成」口径显示 ----

        private void AttachGenStats()
        {
            // The stats block exists only when TxtStatus sits in a StackPanel. Without it,
            // UpdateGenStatsFromLog still tracks the counts but shows nothing.
            if (TxtStatus.Parent is not StackPanel p) return;
            if (_genStatsText is null)
            {
                _genStatsText = new TextBlock
                {
                    FontSize = 12,
                    Foreground = (System.Windows.Media.Brush)FindResource("TechSubText"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 8, 0),
                    Visibility = Visibility.Collapsed,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
            }
            // 提示块不在状态面板里时补回去
            if (!p.Children.Contains(_genStatsText)) p.Children.Add(_genStatsText);
        }

        /// <summary>只处理「【出图进度】已出图 x · 未完成 y」。若带「批次已结 n」则只接受不小于已记录值的 n，
        /// 防止迟到的小计数覆盖更完整的结果。</summary>
        private void UpdateGenStatsFromLog(string message)
        {
            // All three numbers are searched from the marker onward, so digits earlier in the
            // message are ignored.
            var m = message.IndexOf("【出图进度】", StringComparison.Ordinal);
            if (m < 0) return;

            var done = ReadIntAfter(message, m, "已出图 ");
            var rem = ReadIntAfter(message, m, "未完成 ");
            var batches = ReadIntAfter(message, m, "批次已结 ");
            // Both the delivered and the pending number must parse; the batch count is optional
            // (-1).
            if (done < 0 || rem < 0) return;

            // 并行任务的进度块到达顺序不等于实际进度 —— 跨 job 只向上取
            if (batches >= 0 && batches < _genCompletedJobs) return;
            // With recorded batches 2, delivered 5 and pending 3: a message with batches 1 is
            // dropped, and batches 2 with done 4 is dropped. Batches 3 with done 4 and remaining 6
            // is accepted but keeps delivered 5 and pending 3. A message without a batch count
            // skips both comparisons whenever the recorded count is non-negative.
            if (batches == _genCompletedJobs && (done < _genDelivered || (_genPending >= 0 && rem > _genPending))) return;
            _genCompletedJobs = Math.Max(_genCompletedJobs, batches);
            _genDelivered = Math.Max(_genDelivered, done);
            // Pending takes the first reported value, then can only fall, just as delivered can
            // only rise.
            _genPending = _genPending < 0 ? rem : Math.Min(_genPending, rem);

            if (_genStatsText is null) return;
            // The shown numbers are the accumulated maximum and minimum, not the values in this
            // particular message.
            _genStatsText.Text = batches >= 0
                ? $"已完成 {_genDelivered} 张 · 未完成 {_genPending} 张"
                : $"已完成 {_genDelivered} 张 · 未完成 {_genPending} 张";
            _genStatsText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The function reads the run of digits right after key. For "已出图 12 · 未完成 3" with key "已出图
        /// " it returns 12. It returns -1 when the key is missing or no digit follows it.
        /// </summary>
        private static int ReadIntAfter(string text, int start, string key)
        {
            var i = text.IndexOf(key, start, StringComparison.Ordinal);
            if (i < 0) return -1;
            var p = i + key.Length;
            var n = 0;
            while (p < text.Length && char.IsDigit(text[p])) { n = n * 10 + (text[p] - '0'); p++; }
            return p > i + key.Length ? n : -1;
        }

        /// <summary>
        /// The checks run in order and the first match returns, so "等待下载" sets 48, not 72. The
        /// floor never decreases within a run.
        /// </summary>
        private void ApplyLogPhaseBoost(string message)
        {
            if (message.Contains("请求模型", StringComparison.Ordinal)
                || message.Contains("本地合规", StringComparison.Ordinal)
                || message.Contains("研究报告", StringComparison.Ordinal))
            {
                _phaseFloor = Math.Max(_phaseFloor, 15);
                return;
            }
            if (message.Contains("提交", StringComparison.Ordinal)
                || message.Contains("送达", StringComparison.Ordinal)
                || message.Contains("已受理", StringComparison.Ordinal))
            {
                _phaseFloor = Math.Max(_phaseFloor, 32);
                return;
            }
            if (message.Contains("等待", StringComparison.Ordinal))
            {
                _phaseFloor = Math.Max(_phaseFloor, 48);
                return;
            }
            if (message.Contains("下载", StringComparison.Ordinal)
                || message.Contains("生成图", StringComparison.Ordinal))
            {
                _phaseFloor = Math.Max(_phaseFloor, 72);
                return;
            }
            if (message.Contains("已保存", StringComparison.Ordinal)
                || message.Contains("候选完成", StringComparison.Ordinal))
                _phaseFloor = Math.Max(_phaseFloor, 85);
        }

        private void UpdateProgressDisplay(bool completed = false)
        {
            if (completed)
            {
                Progress.Value = 100;
                return;
            }
            if (_progressClock is null) return;
            // 用时进度曲线：时间常数 45 秒，标签设计趋近 62%，其它趋近 90%
            var cap = _uiKind == "label_design" ? 62 : 90;
            // At 45 seconds, a non-label page gives 8 + 82 × 0.632 ≈ 59.8, and label design gives
            // 8 + 54 × 0.632 ≈ 42.1.
            var curve = 8 + (cap - 8) * (1 - Math.Exp(-_progressClock.Elapsed.TotalSeconds / 45));
            // 阶段进度与执行器汇报值只作下限，但显示值不超过 90%，完成时才置 100
            var value = Math.Max(curve, Math.Max(_phaseFloor, _explicitProgress));
            // An executor value of 100 still shows as 90 here, because only the completed path
            // sets 100.
            Progress.Value = Math.Clamp(value, 0, 90);
            if (_running)
            {
                var elapsed = (int)_progressClock.Elapsed.TotalSeconds;
                // Elapsed seconds are added to the status line only from the eighth second on.
                TxtStatus.Text = elapsed >= 8 ? $"{_statusPrefix} · 已用时 {elapsed} 秒" : _statusPrefix;
            }
        }
    }
}
