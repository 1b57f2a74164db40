/*
 * Reshapes the task page's form into grouped, paired and two-column layouts, and drives the bottom
 * "redo unfinished" button and the label-design generate/paste turn. ApplyV1Layout rebuilds
 * FormPanel from the V1Layout group table and then hands off to ApplyV1Spec, which hides, pairs
 * and compacts fields and, for some kinds, splits the form into columns or adds a model status
 * line. RedoPendingAsync reads the last unfinished record from NativeRetryStore, sets the override
 * fields for the length of one SubmitAsync call and then refreshes the button. UpdateLabelStepTurn
 * flips _labelPasteTurn after each run. ApplyLabelActionState turns that flag, the busy flags and
 * the existence of the selected file into button states. HealStaleLabelSelection repairs a
 * selected path whose file has gone.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObneTec.Client.Services;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Keyboard = System.Windows.Input.Keyboard;
using KeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    /// <summary>老 UI 底部「重做未完成」：确认 → 读取最近一次记录 → 把字段注入当场任务重跑。</summary>
    private Button EnsureInlineRedoFailed()
    {
        // The button is built once and cached, so the Click handler is attached only once no
        // matmatter how often this is called.
        if (_inlineRedoFailed is null)
        {
            _inlineRedoFailed = new Button
            {
                Style = (Style)FindResource("TechBtnGhost"),
                MinHeight = 32,
                FontSize = 12.5,
            };
            _inlineRedoFailed.Click += async (_, _) => await RedoPendingAsync();
        }
        // Refreshing on every call keeps the caption and visibility in step with the store even
        // when the cached button is returned.
        RefreshRedoButton();
        return _inlineRedoFailed;
    }

    /// <summary>底部小按钮的显隐与数量标注。</summary>
    private void RefreshRedoButton()
    {
        if (_inlineRedoFailed is null)
        {
            return;
        }
        // A null record means nothing is pending for this kind, and the button collapses with no
        // tooltip.
        var pending = NativeRetryStore.TryLoad(_def.Kind);
        _inlineRedoFailed.Content = pending is null ? "重做未完成" : $"重做未完成（{pending.FailureCount} 项）";
        _inlineRedoFailed.Visibility = pending is null ? Visibility.Collapsed : Visibility.Visible;
        if (pending is null)
        {
            _inlineRedoFailed.ToolTip = null;
            return;
        }
        // Older unresolved runs only add a sentence to the tooltip; the button always redoes the
        // record TryLoad returns.
        var olderCount = NativeRetryStore.OlderUnresolvedCount(_def.Kind);
        // SavedAt is shown as month-day and hour:minute. A non-empty Summary follows a colon, and
        // otherwise the sentence simply ends with a period.
        var tip = $"按上次输入重跑一次（来源：{pending.Source}，{pending.SavedAt:MM-dd HH:mm}）"
                  + (pending.Summary.Length > 0 ? $"：{pending.Summary}" : "。");
        if (olderCount > 0)
        {
            tip += $" 另有 {olderCount} 次更早的未完成运行记录，重做完这次后再刷新可继续处理。";
        }
        // An empty Origin counts as no origin, so no directory suffix is added.
        var origin = pending.Origin.Length > 0 ? pending.Origin : null;
        if (origin is not null)
        {
            tip += " 目录：" + origin;
        }
        _inlineRedoFailed.ToolTip = tip;
    }

    /// <summary>老 UI「重做未完成」的真正动作：确认后把上次的字段注入当场任务重跑。</summary>
    private async Task RedoPendingAsync()
    {
        // A redo cannot start while a run is in progress or a run confirmation is still open.
        if (_running || _confirmingRun)
        {
            return;
        }
        var pending = NativeRetryStore.TryLoad(_def.Kind);
        if (pending is null)
        {
            Log("本机没有待重做的未完成任务。");
            // Refreshing here hides a button that was still visible when the record had already
            // disappeared.
            RefreshRedoButton();
            return;
        }
        // Each known Source gets a parenthetical note. Any other value adds nothing to the
        // confirmation text.
        string sourceNote = pending.Source switch
        {
            "运行账本" => "（来自运行记录）",
            "历史输出目录" => "（来自历史输出目录的结果记录）",
            _ => "",
        };
        // Cancelling returns before any redo state is set, so nothing needs to be undone.
        if (!TechConfirmWindow.Confirm(
                Window.GetWindow(this),
                "重做未完成的任务",
                $"上次有 {pending.FailureCount} 项没有完成{sourceNote}，是否按上次的输入重新执行一遍？",
                "会重新提交云端请求，可能产生新的费用；已生成的旧结果不会被删除或覆盖。",
                "重做", "取消"))
        {
            Log("用户取消了「重做未完成」。");
            return;
        }
        // These two fields hold the redo state only while this call runs. The finally block clears
        // them even if SubmitAsync throws, so a later normal run does not pick up the old fields.
        _redoSource = pending;
        _pendingFieldsOverride = pending.Fields;
        try
        {
            await SubmitAsync(null);
        }
        finally
        {
            _pendingFieldsOverride = null;
            _redoSource = null;
            // After the run, the store may hold a different record or none at all, so the caption,
            // count and visibility are recomputed.
            RefreshRedoButton();
        }
    }

    /// <summary>执行按钮等分排程器的单按钮权重——按显示字数排（"▶ 执行"4 字 < "📱 一键提炼爆款"7 字），
    /// 最少为 2，没有文字内容时按 4 计。</summary>
    private static double TextWeight(Button button)
    {
        // Content that is not a string counts as 4. Text is trimmed first, so "X" and
        // whitespace-only text both get the floor of 2.
        var text = (button.Content as string)?.Trim();
        return Math.Max(2, text?.Length ?? 4);
    }

    /// <summary>执行区单行等分的字号/内边距缩档：按行的实际宽度给每个按钮显式设置字号与内边距
    /// （宽度不小于 300 用 12px，否则 11px）。</summary>
    private static void FitOneRowButtons(Grid row, Button[] buttons)
    {
        // ActualWidth is still 0 before the first layout pass, and then the buttons keep whatever
        // font and padding they already have.
        var autoClipWidth = row.ActualWidth;
        if (autoClipWidth <= 0 || buttons.Length == 0)
        {
            return;
        }
        // Only one threshold applies: width 300 gives 12px with padding 4,6; width 299 gives 11px
        // with padding 2,5.
        var fontSize = autoClipWidth >= 300 ? 12.0 : 11.0;
        var padding = autoClipWidth >= 300
            ? new Thickness(4, 6, 4, 6)
            : new Thickness(2, 5, 2, 5);
        foreach (var button in buttons)
        {
            button.FontSize = fontSize;
            button.Padding = padding;
        }
    }

    /// <summary>把当前态的按钮可用性统一落一次：运行中一律锁住；空闲时生成按钮始终可用，
    /// 贴瓶按钮仅在本轮已生成候选且选中的稿仍在磁盘上时可用，不可用时在 Tip 里说清楚原因。</summary>
    private void ApplyLabelActionState()
    {
        // A running task, an options refresh and an open run confirmation each lock every action
        // button.
        var busy = _running || _refreshingOptions || _confirmingRun;
        BtnRun.IsEnabled = !busy;
        foreach (var button in _labelActionButtons)
        {
            button.IsEnabled = !busy;
        }
        if (_labelPasteButton is null)
        {
            return;
        }
        // While busy, the tooltips are left as they were and only the enabled states change.
        if (busy)
        {
            _labelPasteButton.IsEnabled = false;
            return;
        }
        // Pasting needs both the paste turn from UpdateLabelStepTurn and the selected path, with
        // surrounding quotes removed, to exist on disk.
        var hasLabel = _labelPasteTurn && File.Exists(ValueOf("已选标签路径").Trim('"'));
        // 候选批次是自包含的（重新生成不需要任何既有选稿），生成按钮空闲态永远可用；
        // 选稿按钮仍按互斥。
        BtnRun.IsEnabled = true;
        _labelPasteButton.IsEnabled = hasLabel;
        BtnRun.ToolTip = hasLabel
            ? "对这批候选不满意可直接重新生成新一批；运行期间按钮暂锁。"
            : null;
        // The paste tooltip has three cases: a usable selection, no selection at all, or a
        // selection whose file is gone.
        _labelPasteButton.ToolTip = hasLabel
            ? "选好设计稿后点这里贴瓶出成品。"
            : string.IsNullOrWhiteSpace(ValueOf("已选标签路径"))
                ? "本轮还没有可用选稿：生成完成后会自动选用第一张，也可在右下「标签选择」里点选一张。"
                : "选中的设计稿文件已不在原位置，请在右下「标签选择」里重新点选一张。";
    }

    /// <summary>进入老 UI 后检查遗留的选稿文件还在不在：不在时优先改用仍在磁盘上的候选稿，
    /// 否则清除选用；两种情况都记日志并给出提示。</summary>
    private void HealStaleLabelSelection()
    {
        // Only the label-design page is repaired, and never while a run or confirmation is in
        // progress.
        if (_uiKind != "label_design" || _running || _confirmingRun)
        {
            return;
        }

        var pathEditor = _editors.FirstOrDefault(e => e.Definition.Label == "已选标签路径");
        if (pathEditor?.TextBox is null)
        {
            return;
        }

        // Whitespace is trimmed before quotes, so a value like ' "C:\a.png" ' resolves to
        // C:\a.png.
        var selected = pathEditor.TextBox.Text.Trim().Trim('"');
        // An empty selection or a file that still exists needs no repair.
        if (selected.Length == 0 || File.Exists(selected))
        {
            return;
        }

        // 先把候选稿清单里已经不在磁盘上的登记清掉；结果图有缺失时只重渲仍存在的稿。
        foreach (var ghost in _candidatePaths.ToArray())
        {
            // Looping over a ToArray snapshot lets Remove run on the live list without breaking
            // the enumeration.
            if (!File.Exists(ghost))
            {
                _candidatePaths.Remove(ghost);
            }
        }
        var surviving = _resultImages.Where(File.Exists).ToArray();
        // Candidates are redrawn only when at least one result image is missing.
        if (surviving.Length != _resultImages.Length)
        {
            RenderCandidates(surviving);
        }

        var deletedName = Path.GetFileName(selected);
        // After pruning, the first remaining candidate path that still exists becomes the
        // replacement selection.
        var survivor = _candidatePaths.FirstOrDefault(File.Exists);
        if (survivor is not null)
        {
            // 候选稿仍在磁盘上：就地改用它。
            pathEditor.TextBox.Text = survivor;
            // Both the log and the preview show only file names, not full paths.
            Log($"上次选用的设计稿已不在原位置（{deletedName}），已自动改用仍在磁盘上的候选稿：{Path.GetFileName(survivor)}。");
            PreviewFeedback($"上次选用的「{deletedName}」已被删除或移走，已自动改用「{Path.GetFileName(survivor)}」。");
            return;
        }

        // 磁盘上再也没有任何可选稿——重新生成不需要旧选稿，只是下一次贴瓶无从谈起。
        pathEditor.TextBox.Text = string.Empty;
        // The selection is cleared rather than left pointing at a missing file, so
        // ApplyLabelActionState later shows the "no selection yet" tooltip.
        Log($"上次选用的设计稿已不在原位置（{deletedName}），候选稿也已全部不在磁盘上，已清除该选用；重新生成不需要旧选稿。");
        PreviewFeedback($"上次选用的「{deletedName}」已被删除或移走，已清除选用；可以直接重新生成，或重新上传一张标签。");
    }

    /// <summary>老 UI「执行」结束后刷新本轮阶段：生成候选后轮到贴瓶，贴瓶成功后轮到生成；
    /// 取消时维持当前阶段，按钮可用性由 ApplyLabelActionState 统一落。</summary>
    private void UpdateLabelStepTurn(NativeTaskResult result)
    {
        // Without the paste button, the label action row was never built, so there is no turn to
        // track.
        if (_labelPasteButton is null)
        {
            return;
        }

        // The action comes from the fields captured for this run. A missing field dictionary or a
        // missing "动作" key leaves the turn unchanged.
        if (_activeLabelFields?.GetValueOrDefault("动作") is not { } action)
        {
            return; // 本轮没有「动作」字段时不动交棒
        }

        // A cancelled run keeps the current turn; only the button states are reapplied.
        if (result.Cancelled)
        {
            ApplyLabelActionState();
            return;
        }

        // After generating, pasting opens even if the batch had failures, provided a selection
        // exists.
        if (action == "生成候选")
        {
            if (string.IsNullOrWhiteSpace(ValueOf("已选标签路径")))
            {
                ApplyLabelActionState();
                return; // 没有选中的稿，不开放贴瓶
            }
            _labelPasteTurn = true;
            Log("本轮生成结束：底部「贴瓶出成品」已开放；「生成候选新稿」保持可点，不满意可随时重新生成新一批。"
                + (result.Failed ? "（本批有失败项，已交付的候选稿可直接选用贴瓶。）" : ""));
        }
        else if (action == PasteStepAction && !result.Failed)
        {
            // Only a successful paste closes the paste turn. A failed paste matches neither
            // branch, so the turn stays open for a retry.
            _labelPasteTurn = false;
            Log("贴瓶步骤结束：在「标签选择」里点选下一张稿，「贴瓶出成品」会重新开放、可继续贴瓶；也可「生成候选新稿」重新设计。");
        }
        ApplyLabelActionState();
    }

    /// <summary>按 V1Layout 把表单字段重新分组排进 FormPanel；布局表里没列出的字段收进尾部。</summary>
    private void ApplyV1Layout(string kind, string mode)
    {
        // The label-design page keeps its own layout and skips this regrouping.
        if (kind == "label_design")
        {
            return;
        }
        // A "kind|mode" entry overrides the plain kind entry. For example, kind "whitebg" with
        // mode "x" tries "whitebg|x" first and then "whitebg".
        if (!V1Layout.TryGetValue(kind + "|" + mode, out var groups) && !V1Layout.TryGetValue(kind, out groups))
        {
            return;
        }

        // Editor labels must be unique, because ToDictionary throws on a duplicate key.
        var blocksByLabel = _editors.ToDictionary(e => e.Definition.Label, e => bai(e));
        // Labels named anywhere in the group table are left out of the trailing catch-all pass
        // below.
        var listedLabels = new HashSet<string>(groups.SelectMany(g => g.Item2));

        TextBlock GroupHeader(string text) => new TextBlock
        {
            Text = text,
            Style = (Style)FindResource("TechFieldLabel"),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 7, 0, 2),
        };

        // The "任务参数" header is captured before Clear and put back first, so it stays at the top.
        var paramsHeader = FormPanel.Children.OfType<TextBlock>().FirstOrDefault(tb => tb.Text == "任务参数");
        FormPanel.Children.Clear();
        if (paramsHeader is not null)
        {
            FormPanel.Children.Add(paramsHeader);
        }
        if (_optionsRefreshStatus is not null)
        {
            FormPanel.Children.Add(_optionsRefreshStatus);
        }

        // Adding an element that already belongs to the panel throws, so every block is tracked
        // once it is placed.
        var placed = new HashSet<FrameworkElement>();
        var boolPanelPlaced = false;
        foreach (var (group, labels) in groups)
        {
            if (!string.IsNullOrEmpty(group))
            {
                FormPanel.Children.Add(GroupHeader(group));
            }
            foreach (var label in labels)
            {
                if (!blocksByLabel.TryGetValue(label, out var blocks))
                {
                    continue;
                }
                foreach (var block in blocks)
                {
                    // The shared boolean options panel can appear among several labels' blocks. It
                    // is placed at the first listed label only.
                    if (ReferenceEquals(block, _boolOptionsPanel))
                    {
                        if (boolPanelPlaced)
                        {
                            continue;
                        }
                        boolPanelPlaced = true;
                    }
                    if (!placed.Contains(block))
                    {
                        FormPanel.Children.Add(block);
                        placed.Add(block);
                    }
                }
            }
        }

        // Fields missing from the table are appended in the editors' own order after all groups.
        foreach (var editor in _editors)
        {
            if (listedLabels.Contains(editor.Definition.Label) || !blocksByLabel.TryGetValue(editor.Definition.Label, out var blocks))
            {
                continue;
            }
            foreach (var block in blocks)
            {
                if (!placed.Contains(block))
                {
                    FormPanel.Children.Add(block);
                    placed.Add(block);
                }
            }
        }

        // On the fakeimg page, the reference image and product image uploads share one row.
        if (kind == "fakeimg")
        {
            var referenceEditor = _editors.FirstOrDefault(e => e.Definition.Label == "参考图路径");
            var productEditor = _editors.FirstOrDefault(e => e.Definition.Label == "产品图路径");
            var referenceBlock = referenceEditor?.Block;
            var productBlock = productEditor?.Block;
            if (referenceBlock is not null && productBlock is not null
                && ReferenceEquals(referenceBlock.Parent, FormPanel) && ReferenceEquals(productBlock.Parent, FormPanel))
            {
                // The pair grid takes the earlier of the two positions. For example, with the
                // blocks at 5 and 7, both are removed and the grid is inserted at 5.
                var index = Math.Min(FormPanel.Children.IndexOf(referenceBlock), FormPanel.Children.IndexOf(productBlock));
                FormPanel.Children.Remove(referenceBlock);
                FormPanel.Children.Remove(productBlock);
                // A NaN width resets the width to auto, so the star columns can size each block.
                referenceBlock.Width = double.NaN;
                productBlock.Width = double.NaN;
                var pairGrid = new Grid();
                pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(referenceBlock, 0);
                Grid.SetColumn(productBlock, 2);
                pairGrid.Children.Add(referenceBlock);
                pairGrid.Children.Add(productBlock);
                FormPanel.Children.Insert(Math.Min(index, FormPanel.Children.Count), pairGrid);
            }
        }

        // These steps run after regrouping, because pairing and column splitting only act on
        // blocks that are direct children of FormPanel.
        ApplyV1Spec(kind, mode);
        ApplyFormColumns();
        ReparentRunButtonsToLeftForm();
        CenterMainImageActions();
    }

    /// <summary>按 V1Specs 对表单做版式调整：收起字段、两两并排、上传框缩小。</summary>
    private void ApplyV1Spec(string kind, string mode)
    {
        // The lookup order matches ApplyV1Layout: "kind|mode" first, then the plain kind.
        if (!V1Specs.TryGetValue(kind + "|" + mode, out var spec) && !V1Specs.TryGetValue(kind, out spec))
        {
            return;
        }
        // The shared EmptySpec instance means no adjustments for this kind.
        if (ReferenceEquals(spec, EmptySpec))
        {
            return;
        }
        foreach (var label in spec.HiddenLabels)
        {
            HideField(label);
        }
        foreach (var (leftLabel, rightLabel) in spec.OptionPairs)
        {
            PairFields(leftLabel, rightLabel);
        }
        foreach (var (label, width, height, option) in spec.ListPreviews)
        {
            CompactUpload(_editors.FirstOrDefault(e => e.Definition.Label == label), width, height, option, false);
        }
        if (kind == "prod_replace")
        {
            // The cast yields null if the drop zone's child is not a StackPanel, and the height
            // tweak is then skipped.
            var sceneStack = _editors.FirstOrDefault(e => e.Definition.Label == "场景图路径")?.DropZone?.Child as StackPanel;
            if (sceneStack is not null)
            {
                foreach (var viewer in sceneStack.Children.OfType<ScrollViewer>())
                {
                    viewer.MinHeight = 150;
                }
            }
        }
        // The white-background page splits at the "输入" and "裁剪" headers, then appends the status
        // line after the column grid.
        if (kind == "whitebg")
        {
            SplitFormIntoColumns("输入", "裁剪");
            ApplyWhiteBackgroundModelStatusLine();
        }
    }

    /// <summary>白底页表单末尾的抠图模型状态行（已就绪 / 更新中 / 未检测到）。</summary>
    private void ApplyWhiteBackgroundModelStatusLine()
    {
        // The loop runs backwards so RemoveAt does not shift children that are still unvisited.
        // Clearing old tagged lines leaves exactly one status line after repeated calls.
        for (var i = FormPanel.Children.Count - 1; i >= 0; i--)
        {
            if (FormPanel.Children[i] is TextBlock line && Equals(line.Tag, "whitebg-model-status"))
            {
                FormPanel.Children.RemoveAt(i);
            }
        }

        const string modelFile = "RMBG-2.0.onnx";
        // A ".part" file in either the current or the legacy model directory counts as an update
        // in progress.
        var downloading = File.Exists(Path.Combine(WhiteBackgroundModelStore.ModelDirectory, modelFile + ".part"))
                          || File.Exists(Path.Combine(WhiteBackgroundModelStore.LegacyModelDirectory, modelFile + ".part"));
        var localModel = WhiteBackgroundModelStore.ResolveLocal(null);
        const int modelSizeMb = 349;
        string text;
        string brushKey;
        // A resolved local model always shows "ready". Otherwise the text depends on whether an
        // update appears to be in progress.
        if (localModel is null)
        {
            if (!downloading)
            {
                text = $"未检测到最新抠图模型：首次运行会自动更新最新模型（约 {modelSizeMb} MB），请保持联网。";
                brushKey = "TechSubText";
            }
            else
            {
                text = $"正在更新最新模型（约 {modelSizeMb} MB），请保持联网…";
                brushKey = "TechCyan";
            }
        }
        else
        {
            text = "✓ 抠图模型已就绪（本地已加载），可直接使用";
            brushKey = "TechGreen";
        }

        FormPanel.Children.Add(new TextBlock
        {
            Text = text,
            Tag = "whitebg-model-status",
            FontSize = 11.5,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource(brushKey),
        });
    }

    /// <summary>以两个分组标题为界把表单拆成左右两栏：左标题之前的保持原位，左标题起到右标题前进左栏，其余进右栏。</summary>
    private void SplitFormIntoColumns(string leftGroupHeader, string rightGroupHeader)
    {
        // The left header is the first match. The right header must be a later match.
        var leftIndex = -1;
        var rightIndex = -1;
        for (var i = 0; i < FormPanel.Children.Count; i++)
        {
            if (FormPanel.Children[i] is not TextBlock header)
            {
                continue;
            }
            if (leftIndex < 0 && header.Text == leftGroupHeader)
            {
                leftIndex = i;
            }
            else if (leftIndex >= 0 && rightIndex < 0 && header.Text == rightGroupHeader)
            {
                rightIndex = i;
            }
        }
        // Both headers must exist, with the right one after the left, or the form stays unchanged.
        if (leftIndex < 0 || rightIndex < 0 || rightIndex <= leftIndex)
        {
            return;
        }

        // Every child must be a FrameworkElement for this Cast. For example, with [A, H1, B, H2,
        // C] and the headers at 1 and 3: head is [A], left is [H1, B], right is [H2, C].
        var children = FormPanel.Children.Cast<FrameworkElement>().ToList();
        var head = children.Take(leftIndex).ToList();
        var leftItems = children.Skip(leftIndex).Take(rightIndex - leftIndex).ToList();
        var rightItems = children.Skip(rightIndex).ToList();

        // Clearing detaches every child first, so each one can be re-added under its new parent.
        FormPanel.Children.Clear();
        foreach (var element in head)
        {
            FormPanel.Children.Add(element);
        }

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftColumn = new StackPanel();
        foreach (var element in leftItems)
        {
            // Fixed widths are reset to auto so each item fills its star column.
            element.Width = double.NaN;
            leftColumn.Children.Add(element);
        }
        var rightColumn = new StackPanel();
        foreach (var element in rightItems)
        {
            element.Width = double.NaN;
            rightColumn.Children.Add(element);
        }

        Grid.SetColumn(leftColumn, 0);
        Grid.SetColumn(rightColumn, 2);
        columns.Children.Add(leftColumn);
        columns.Children.Add(rightColumn);
        // The column grid becomes the last child, because everything from the right header onward
        // went into the right column.
        FormPanel.Children.Add(columns);
    }

    /// <summary>把两个可见的字段块并排放进同一行（左右等宽）。</summary>
    private void PairFields(string leftLabel, string rightLabel)
    {
        // The first editor carrying each label is used.
        var leftEditor = _editors.FirstOrDefault(e => e.Definition.Label == leftLabel);
        var rightEditor = _editors.FirstOrDefault(e => e.Definition.Label == rightLabel);
        if (leftEditor is null || rightEditor is null)
        {
            return;
        }
        var left = leftEditor.Block;
        var right = rightEditor.Block;
        if (left is null || right is null)
        {
            return;
        }
        // Blocks already moved into a grid, for example by an earlier pairing, are no longer
        // direct children and are skipped.
        if (!ReferenceEquals(left.Parent, FormPanel) || !ReferenceEquals(right.Parent, FormPanel))
        {
            return;
        }
        // Hidden fields are not paired, so HiddenLabels must be applied before OptionPairs, as
        // ApplyV1Spec does.
        if (left.Visibility != Visibility.Visible || right.Visibility != Visibility.Visible)
        {
            return;
        }
        var index = Math.Min(FormPanel.Children.IndexOf(left), FormPanel.Children.IndexOf(right));
        if (index < 0)
        {
            return;
        }

        FormPanel.Children.Remove(left);
        FormPanel.Children.Remove(right);
        left.Width = double.NaN;
        right.Width = double.NaN;
        var pairGrid = new Grid();
        pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        pairGrid.Children.Add(left);
        pairGrid.Children.Add(right);
        // Clamping to Count keeps Insert within range after the two removals.
        FormPanel.Children.Insert(Math.Min(index, FormPanel.Children.Count), pairGrid);
    }

    private void HideField(string labelText)
    {
        // The label is recorded in _v1Hidden, and then its current editor parts are collapsed.
        _v1Hidden.Add(labelText);
        ApplyHiddenState(labelText);
    }

    /// <summary>把字段的标题、编辑区、胶囊外壳、提示与选项状态一并收起。</summary>
    private void ApplyHiddenState(string labelText)
    {
        // A label with no editor is ignored without error.
        var editor = _editors.FirstOrDefault(e => e.Definition.Label == labelText);
        if (editor is null)
        {
            return;
        }
        // The label is always collapsed. The other parts are collapsed only when the editor has
        // them, and the container only when it is a FrameworkElement.
        editor.Label.Visibility = Visibility.Collapsed;
        if (editor.Container is FrameworkElement container)
        {
            container.Visibility = Visibility.Collapsed;
        }
        if (editor.CompactWrapper is not null)
        {
            editor.CompactWrapper.Visibility = Visibility.Collapsed;
        }
        if (editor.Hint is not null)
        {
            editor.Hint.Visibility = Visibility.Collapsed;
        }
        if (editor.OptionsStatus is not null)
        {
            editor.OptionsStatus.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>产品图替换页的专属排版：收起提示词，重排页头与左右两栏。</summary>
    private void ApplyProdReplaceV1Form()
    {
        // Only the product replacement page gets this layout.
        if (_uiKind != "prod_replace")
        {
            return;
        }
        // The prompt field is hidden before the columns are arranged. _prodV1Ready is set only
        // after every step has returned.
        HideField("提示词");
        ApplyProdReplaceV1Header();
        ApplyProdReplaceV1LeftColumn();
        ApplyProdReplaceV1LeftBottom();
        ApplyProdReplaceV1RightColumn();
        _prodV1Ready = true;
    }

    /// <summary>产品图替换页的页头：隐藏图标与二级菜单，标题与说明居中。</summary>
    private void ApplyProdReplaceV1Header()
    {
        TxtIcon.Visibility = Visibility.Collapsed;
        TxtTitle.Text = ProdReplaceV1Title;
        // The title's parent, not just the text, is centered, and its margin is cleared so nothing
        // offsets it.
        if (TxtTitle.Parent is FrameworkElement titleHost)
        {
            titleHost.HorizontalAlignment = HorizontalAlignment.Center;
            titleHost.Margin = new Thickness(0);
        }
        TxtDesc.Text = ProdReplaceV1Description;
        TxtDesc.TextAlignment = TextAlignment.Center;
        TxtDesc.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Hiding the sub-menu panel removes the secondary menu from this page's header.
        SubMenuPanel.Visibility = Visibility.Collapsed;
    }
}
