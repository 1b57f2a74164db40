/*
 * Lays out and wires the upload areas, preview buttons and label-design capacity inputs of the
 * task page, and opens file and folder pickers for path fields. The upload-zone click handler and
 * the compact wrapper's folder button both feed picked paths into the field's TextBox, through
 * Browse or AddPaths. The label-design helpers keep the single-capacity box, the per-capacity
 * boxes and the hidden 规格多行 text field in step, reading the 规格模式 and 规格数量 values through ValueOf.
 * The _running and _confirmingRun flags block path edits and dialogs while a run is in progress.
 * AutoDetectProductName runs off the UI thread and reaches controls only through the dispatcher.
 */
using ObneTec.Client.Models;
using ObneTec.Client.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneTec.Client.Views;

public partial class TaskPageView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Puts the five preview buttons first in a fixed order and keeps any other children after
    /// them, in their existing relative order.
    /// </summary>
    private void ReorderDetailButtons()
    {
        var order = new[] { BtnPrevImage, BtnNextImage, BtnSaveImage, BtnEnlargeImage, BtnClearGallery };
        var current = PreviewButtons.Children.OfType<UIElement>().ToArray();
        // If the first five children already match the fixed order, it returns without touching
        // the panel, so repeated calls are cheap and trailing extras are left alone.
        if (current.Length >= order.Length && order.Select((b, i) => ReferenceEquals(current[i], b)).All(x => x)) return;
        var extras = current.Where(c => !order.Any(o => ReferenceEquals(o, c))).ToList();
        PreviewButtons.Children.Clear();
        foreach (var b in order) PreviewButtons.Children.Add(b);
        foreach (var e in extras) PreviewButtons.Children.Add(e);
    }

    private void SizeDetailButtons()
    {
        // Splits the host width into three columns after reserving 18 for margins. For example, a
        // width of 300 gives floor(282/3) = 94 per button, while 150 gives 44, which is raised to
        // the 60 minimum. Only visible buttons are resized.
        var w = DetailButtonsHost.ActualWidth;
        if (w <= 60) return;
        var visible = PreviewButtons.Children.OfType<Button>().Where(b => b.Visibility == Visibility.Visible).ToArray();
        if (visible.Length == 0) return;
        var btnWidth = Math.Max(60, Math.Floor((w - 18) / 3d));
        foreach (var b in visible) { b.Width = btnWidth; b.Height = 32; b.FontSize = 12.5; b.Padding = new Thickness(4, 2, 4, 2); b.Margin = new Thickness(0, 0, 6, 6); }
    }

    /// <summary>单图本地工具：上传区的紧凑排版，操作按钮放在图片右侧或下方。</summary>
    private void CompactUpload(FieldEditor editor, double width, double height, bool buttonsRight, bool pushRight = false)
    {
        // Once an editor has a CompactWrapper, a second call returns, so the zone is never wrapped
        // twice.
        if (editor?.CompactWrapper != null) return;
        if (editor?.DropZone is not Border zone || zone.Child is not StackPanel inner) return;
        if (zone.Parent is not StackPanel parent) return;
        // The zone is made 8 larger than the requested image area in each direction. The thumbnail
        // ScrollViewer inside it gets height - 4, and its scrollbar is hidden.
        zone.Width = width + 8; zone.Height = height + 8;
        zone.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        zone.Padding = new Thickness(3);
        foreach (var el in inner.Children.OfType<FrameworkElement>().ToArray())
        {
            switch (el)
            {
                case ScrollViewer sv:
                    sv.MinHeight = 0; sv.MaxHeight = double.PositiveInfinity; sv.Height = height - 4;
                    sv.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                    if (sv.Content is WrapPanel tp) tp.VerticalAlignment = VerticalAlignment.Center;
                    break;
                case Grid g: g.Visibility = Visibility.Collapsed; break;
                // The binding is cleared first; otherwise the bound Visibility could override the
                // Collapsed value. UploadActions is set to null because this panel is no longer
                // used as the action area.
                case StackPanel sp: System.Windows.Data.BindingOperations.ClearBinding(sp, UIElement.VisibilityProperty); sp.Visibility = Visibility.Collapsed; editor.UploadActions = null; break;
                case Button b: b.Visibility = Visibility.Collapsed; break;
            }
        }
        var prev = new StackPanel
        {
            Margin = buttonsRight ? new Thickness(6, 0, 0, 0) : new Thickness(0, 4, 0, 0),
            VerticalAlignment = buttonsRight && pushRight ? VerticalAlignment.Center : VerticalAlignment.Top
        };
        // The compact layout replaces the zone's own buttons with a small side panel. It always
        // holds a clear button, and it also gets a folder picker when the field allows folders.
        var clear = new Button { Content = "清空", Style = (Style)FindResource("TechBtnGhost"), MinWidth = 52, MinHeight = 28, FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
        var clearTarget = editor!.TextBox;
        if (clearTarget != null) ConfigureUploadClearButton(clear, editor.Definition, clearTarget);
        if (editor!.Definition.AllowFolder)
        {
            var folder = new Button { Content = "选文件夹", Style = (Style)FindResource("TechBtnGhost"), MinWidth = 64, MinHeight = 28, FontSize = 11, Padding = new Thickness(8, 2, 8, 2),
                Margin = buttonsRight ? new Thickness(0,0,0,4) : new Thickness(0,0,6,0) };
            var fieldRef = editor!.Definition;
            folder.ToolTip = "添加文件夹并去重：" + fieldRef.Label;
            System.Windows.Automation.AutomationProperties.SetName(folder, "添加文件夹 · " + fieldRef.Label);
            ToolTipService.SetShowOnDisabled(folder, true);
            folder.Click += (_, _) =>
            {
                // The folder button does nothing while a run is active or the field's TextBox is
                // disabled. A chosen folder goes through AddPaths, whose tooltip says it adds and
                // removes duplicates.
                if (_running || editor!.TextBox is not TextBox t || !t.IsEnabled) return;
                var d = new OpenFolderDialog();
                if (d.ShowDialog() == true) AddPaths(editor!.Definition, t, new[] { d.FolderName });
            };
            prev.Children.Add(folder);
        }
        else if (buttonsRight) clear.Margin = new Thickness(0);
        // The side panel follows the zone's IsEnabled, so disabling the upload zone also disables
        // its clear and folder buttons.
        prev.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = zone });
        prev.Children.Add(clear);
        // The zone is removed from its parent and put back at the same index inside the new
        // wrapper. Math.Min keeps the index within range after the removal.
        var idx = parent.Children.IndexOf(zone);
        parent.Children.Remove(zone);
        if (buttonsRight)
        {
            // 清空/选文件夹纵向堆在图片右侧
            prev.Orientation = Orientation.Vertical;
            var panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // With pushRight, the middle column takes all spare width, so the buttons sit in a
            // third column at the far right. Without it, they sit directly next to the image.
            if (pushRight)
            {
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                panel.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(prev, 2);
            }
            else
            {
                Grid.SetColumn(prev, 1);
            }
            Grid.SetColumn(zone, 0);
            panel.Children.Add(zone); panel.Children.Add(prev);
            parent.Children.Insert(Math.Min(idx, parent.Children.Count), panel);
            editor!.CompactWrapper = panel;
        }
        else
        {
            prev.Orientation = Orientation.Horizontal;
            var panel = new StackPanel(); panel.Children.Add(zone); panel.Children.Add(prev);
            parent.Children.Insert(Math.Min(idx, parent.Children.Count), panel);
            editor!.CompactWrapper = panel;
        }
    }

    /// <summary>
    /// Returns 1 unless the mode is 不同容量多规格. In that mode the count is 规格数量, or 2 if it does not
    /// parse, clamped to 2–5. For example, "7" gives 5 and "abc" gives 2.
    /// </summary>
    private int LabelCapacityCount() => ValueOf("规格模式") == "不同容量多规格"
        ? Math.Clamp(int.TryParse(ValueOf("规格数量"), out var n) ? n : 2, 2, 5) : 1;

    /// <summary>
    /// Swaps between the single-capacity inputs and the per-capacity rows depending on the mode. It
    /// shows only the first LabelCapacityCount() rows, then pushes the values into the hidden field
    /// and refreshes the hint text.
    /// </summary>
    private void RefreshLabelCapacities()
    {
        if (_labelSingleCapacity == null) return;
        var multi = ValueOf("规格模式") == "不同容量多规格";
        if (_labelSingleCountInline != null) _labelSingleCountInline.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        if (_labelMultiCountRow != null) _labelMultiCountRow.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        SyncLabelMultiCount();
        _labelSingleCapacity.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        if (_labelSingleCapacityHost != null) _labelSingleCapacityHost.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        var count = LabelCapacityCount();
        for (var i = 0; i < _labelCapacityRows.Count; i++) _labelCapacityRows[i].Visibility = multi && i < count ? Visibility.Visible : Visibility.Collapsed;
        SyncLabelCapacities(); UpdateLabelExplanation();
    }

    private async void AutoDetectProductName(string imagePath)
    {
        // Each call cancels the previous pending call's token. The 800 ms delay therefore works as
        // a debounce: only the last image chosen within that window goes on to extraction.
        var dispatcher = Application.Current?.Dispatcher ?? this.Dispatcher;
        _labelAutoDetectCts?.Cancel();
        _labelAutoDetectCts = new CancellationTokenSource();
        var ct = _labelAutoDetectCts.Token;
        try
        {
            // ConfigureAwait(false) lets the code after this await run off the UI thread. That is
            // why every read of controls or ValueOf below goes through dispatcher.Invoke.
            await Task.Delay(800, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return;
            var shouldSkip = true;
            TaskPageView.FieldEditor? productEditor = null;
            dispatcher.Invoke(() =>
            {
                productEditor = _editors.FirstOrDefault(e => e.Definition.Label == "产品名称");
                if (productEditor?.TextBox is TextBox pt && !string.IsNullOrWhiteSpace(pt.Text))
                    shouldSkip = true;
                else
                    shouldSkip = false;
            });
            // Detection is skipped when there is no 产品名称 editor or its text box already has text,
            // so a name the user typed is never overwritten.
            if (shouldSkip || productEditor == null) return;
            if (ct.IsCancellationRequested) return;
            // The interlocked flag allows only one extraction at a time. A call that arrives while
            // one is running returns here without starting another request.
            if (Interlocked.CompareExchange(ref _labelAutoDetectRunningFlag, 1, 0) != 0)
                return;
            try
            {
                dispatcher.Invoke(() =>
                {
                    if (_labelLiveStatus != null) _labelLiveStatus.Text = "正在识别产品信息…";
                });
                var brand = ""; dispatcher.Invoke(() => brand = ValueOf("品牌名") ?? "");
                var req = new Dictionary<string, string> { ["老瓶或标签路径"] = imagePath, ["产品名称"] = "", ["品牌名"] = brand };
                var svc = new NativeLabelDesign();
                var api = new BusinessApi(() => App.CurrentUser?.SessionToken ?? "");
                var mat = await svc.ExtractMaterialsAsync(req, api, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                // The recognized name is only reported in the status line and is not written into
                // the 产品名称 box, as the status text itself says.
                var name = NativeLabelDesign.ProductNameFromMaterial(mat);
                dispatcher.Invoke(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    if (_labelLiveStatus != null)
                        _labelLiveStatus.Text = name.Length > 0 ? "已识别产品：" + name + "（未填入输入框，空着即用此名称调研）" : "产品信息识别完成，未能确认品名";
                });
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                try { dispatcher.Invoke(() => { if (_labelLiveStatus != null && !ct.IsCancellationRequested) _labelLiveStatus.Text = "产品识别暂不可用：" + ex.Message; }); }
                catch { }
            }
            finally
            {
                // The finally block resets the running flag on success, cancellation or error. It
                // also clears the status only while it still shows the in-progress message, so a
                // result or error message stays visible.
                Interlocked.Exchange(ref _labelAutoDetectRunningFlag, 0);
                try { dispatcher.Invoke(() => { if (_labelLiveStatus != null && _labelLiveStatus.Text.Contains("正在识别")) _labelLiveStatus.Text = ""; }); }
                catch { }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void UpdateLabelExplanation()
    {
        if (_labelExplanation == null) return;
        var multi = ValueOf("规格模式") == "不同容量多规格"; var count = LabelCapacityCount();
        // The main text and the tooltip are both chosen by 处理模式. The default tooltip ends with the
        // multi-capacity count, or the single-capacity range of 1 to 规格数量 bottles.
        _labelExplanation.Text = ValueOf("处理模式") switch
        {
            "瓶子优化" => "就绪：上传［瓶型图］+［参考瓶型图］→ 点［开始生成］（出 1 版）",
            "手动上传标签" => "手动贴图：上传标签 + 瓶子图片 + 填容量规格 → 点［② 贴瓶出成品］",
            _ => "就绪"
        };
        _labelExplanation.ToolTip = ValueOf("处理模式") switch
        {
            "瓶子优化" => "只优化原瓶材质、光泽与表面细节；跟色开启时仅瓶身跟随参考色，瓶型、配件与标签保持。保存后仍需核对同款。",
            "手动上传标签" => "直接使用上传原稿，不生成候选、不重绘容量标签；贴瓶仅允许替换或添加容量文字，其他版式与内容保持。",
            _ => "① 生成首容量平面候选，首个完成稿自动选用，可点击其他候选换稿。" +
            "② 手动点底部［贴瓶出成品］：所有容量直接使用选稿不重绘设计稿，" +
            "容量数字由贴瓶阶段原位替换/添加；原容量未知须人工核对。" +
            "辅助提取/调研不要求容量，素材需人工核对。" +
            (multi ? $" 当前填写{count}个容量，每个容量输出单瓶。" : $" 当前同一容量分别输出1至{ValueOf("规格数量")}瓶。")
        };
    }

    private void SyncLabelCapacities()
    {
        // _syncingLabelCapacities stops this method and ReadLabelCapacities from running while the
        // other is writing, so text updates do not bounce back and forth between the boxes and the
        // hidden field.
        if (_syncingLabelCapacities || _labelSingleCapacity == null) return;
        if (!(_editors.FirstOrDefault(e => e.Definition.Label == "规格多行")?.TextBox is TextBox multi)) return;
        _syncingLabelCapacities = true;
        // In multi mode, the first LabelCapacityCount() boxes are trimmed and joined with
        // newlines, for example "500ml" and "1L" become two lines. Otherwise the trimmed
        // single-capacity text is used.
        try { multi.Text = ValueOf("规格模式") == "不同容量多规格" ? string.Join(Environment.NewLine, _labelCapacityBoxes.Take(LabelCapacityCount()).Select(box => box.Text.Trim())) : _labelSingleCapacity.Text.Trim(); }
        finally { _syncingLabelCapacities = false; }
    }

    private void ReadLabelCapacities(string? text)
    {
        if (_syncingLabelCapacities || _labelSingleCapacity == null) return;
        _syncingLabelCapacities = true;
        try
        {
            // Outside multi mode, the whole text goes into the single-capacity box unchanged.
            if (ValueOf("规格模式") != "不同容量多规格") { _labelSingleCapacity.Text = text ?? ""; return; }
            // Carriage returns are stripped before splitting on newlines. For example,
            // "500ml\r\n1L" fills box 0 with "500ml" and box 1 with "1L", and every later box is
            // blanked.
            var parts = (text ?? "").Replace("\r", "").Split('\n');
            for (var i = 0; i < _labelCapacityBoxes.Count; i++) _labelCapacityBoxes[i].Text = i < parts.Length ? parts[i] : "";
        }
        finally { _syncingLabelCapacities = false; }
    }

    private void BooleanPanel_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        var panel = (WrapPanel)sender; var width = panel.ActualWidth; if (width <= 0) return;
        // 标签设计每行一个字段，复选框内嵌单行；其他页可双列/三列
        int cols = _uiKind == "label_design" ? 1 : (width >= 480 ? 3 : 2);
        var itemWidth = Math.Max(1, Math.Floor(width / cols));
        foreach (var item in panel.Children.OfType<Border>())
        {
            item.Width = itemWidth;
            if (item.Child is CheckBox c && c.Content is TextBlock t) t.MaxWidth = Math.Min(180, Math.Max(1, itemWidth - 42));
        }
    }

    private void UploadZone_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks that are already handled, happen during a run, or land on a disabled zone do not
        // open a picker.
        if (e.Handled || _running || sender is not Border border || !border.IsEnabled) return;
        var editor = FindEditor(border);
        if (editor?.TextBox is not TextBox target) return;
        // The walk goes up from the clicked element toward the zone, using the logical Parent for
        // content elements, which are not visuals. A click inside an Expander, any button or a
        // TextBox is left to that control rather than opening the picker.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && !ReferenceEquals(d, border); d = d is FrameworkContentElement fe ? fe.Parent : System.Windows.Media.VisualTreeHelper.GetParent(d))
            if (d is Expander or System.Windows.Controls.Primitives.ButtonBase or TextBox) return;
        e.Handled = true;
        Browse(editor.Definition, target);
    }

    /// <summary>
    /// Derives a role label and an icon glyph from the field's filter. It reads only the pattern
    /// part of the first description|pattern pair, lower-cased and split on ';'.
    /// </summary>
    private static (string Label, string Glyph) UploadRole(FieldDef field)
    {
        var filters = (field.FileFilter.Split('|').Length > 1 ? field.FileFilter.Split('|')[1] : "").ToLowerInvariant().Split(';');
        if (filters.Any(f => new[] { "*.png","*.jpg","*.jpeg","*.webp","*.bmp","*.gif","*.tif","*.tiff" }.Contains(f))) return ("图片", "\uEB9F");
        if (filters.Any(f => new[] { "*.mp4","*.mov","*.mkv","*.avi","*.webm","*.m4v" }.Contains(f))) return ("视频", "\uE714");
        if (filters.Any(f => new[] { "*.mp3","*.wav","*.m4a","*.aac","*.ogg","*.flac" }.Contains(f))) return ("音频", "\uE8D6");
        if (filters.Contains("*.onnx")) return ("模型文件", "\uE8A5");
        // For unrecognized patterns, the first filter description becomes the label. The fallback
        // 文件 is used when there is no pattern part or the pattern includes *.*.
        return (field.FileFilter.Split('|').Length > 1 && !filters.Contains("*.*") ? field.FileFilter.Split('|')[0] : "文件", "\uE8A5");
    }

    private void ConfigureUploadButton(Button button, FieldDef field, TextBox target, bool compact = false)
    {
        void RefreshVisibility()
        {
            // In compact mode the button stays collapsed. Otherwise it is shown at a fixed large
            // size only while the field is empty or whitespace, and hidden once a path is present.
            if (compact) { button.Visibility = Visibility.Collapsed; return; }
            if (target.Text.Trim().Length == 0)
            {
                button.Visibility = Visibility.Visible;
                button.Width = 176; button.Height = 40; button.FontSize = 12.5;
                button.BorderBrush = (Brush)FindResource("BorderPrimary");
                button.Opacity = 1;
                return;
            }
            button.Visibility = Visibility.Collapsed;
        }
        // Visibility is re-evaluated on every text change, and once right away so the initial
        // state matches any value already filled in.
        target.TextChanged += (_, _) => RefreshVisibility();
        RefreshVisibility();
        ToolTipService.SetShowOnDisabled(button, true);
    }

    /// <summary>
    /// The checks run in order: empty field, active or confirming run, disabled field. Each case
    /// only shows feedback and leaves the text unchanged.
    /// </summary>
    private void ConfigureUploadClearButton(Button button, FieldDef field, TextBox target)
    {
        button.ToolTip = "清空已选文件：" + field.Label + "（不删除原文件）";
        System.Windows.Automation.AutomationProperties.SetName(button, "清空 · " + field.Label);
        ToolTipService.SetShowOnDisabled(button, true);
        button.Click += (_, _) =>
        {
            if (target.Text.Trim().Length == 0) { PreviewFeedback("「" + field.Label + "」还没有选择文件，无需清空。"); return; }
            if (_running || _confirmingRun) { PreviewFeedback("正在生成中，暂时不能修改「" + field.Label + "」；本次结束后点「清空」即可移除。"); return; }
            if (!target.IsEnabled) { PreviewFeedback("当前状态下不能修改「" + field.Label + "」。"); return; }
            // Clearing empties only the TextBox. The thumbnails are rebuilt afterwards so the
            // preview does not keep showing the removed files.
            target.Clear();
            var thumbPanel = FindEditor(target)?.ThumbnailPanel;
            if (thumbPanel != null) RefreshThumbnails(target, thumbPanel);
            PreviewFeedback("已清空「" + field.Label + "」，可以重新选择文件。");
        };
    }

    /// <summary>
    /// A field counts as active only if its label is not in _v1Hidden and its container is
    /// currently visible.
    /// </summary>
    private bool IsFieldActive(FieldEditor editor) => !_v1Hidden.Contains(editor.Definition.Label) && editor.Container.Visibility == Visibility.Visible;

    private void Browse(FieldDef field, TextBox target)
    {
        // The message differs depending on whether a run is in progress or the field is merely
        // disabled. Neither case opens a dialog.
        if (_running || _confirmingRun || !target.IsEnabled) { ToastAction(_running || _confirmingRun ? "任务处理中，暂不能修改路径；需要先点「停止」。" : "该字段当前不可用。"); return; }
        // 抑制：关闭对话框的冒泡点击与折叠区 RaiseToggleEvent（最易重弹）；
        // 800ms 覆盖 modal 模态窗口关闭后的残留合成鼠标事件。
        if ((DateTime.UtcNow - _lastBrowseCloseUtc).TotalMilliseconds < 800)
            return;
        if (field.IsDir)
        {
            var dlg = new OpenFolderDialog();
            // The close time is recorded whether or not the user confirmed, so the 800 ms
            // suppression also applies after a cancelled dialog.
            var ok = dlg.ShowDialog(); _lastBrowseCloseUtc = DateTime.UtcNow;
            if (ok == true) target.Text = dlg.FolderName;
            return;
        }
        // With no filter, all files are allowed. Multi-selection follows AllowMultiple, and the
        // chosen files are added through AddPaths rather than assigned directly as folders are.
        var file = new OpenFileDialog { Filter = string.IsNullOrWhiteSpace(field.FileFilter) ? "所有文件|*.*" : field.FileFilter, Multiselect = field.AllowMultiple };
        var res = file.ShowDialog(); _lastBrowseCloseUtc = DateTime.UtcNow;
        if (res == true) AddPaths(field, target, file.FileNames);
    }
}
