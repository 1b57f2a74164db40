/*
 * Handles field-level events on the task page: committing boxes from the enlarged image window,
 * routing dropped files, choosing option lists, and keeping combos, option chips, the
 * random-delivery checkbox and the dependent fields' visibility in step. Most change handlers end
 * in RefreshDependencies. The _applyingOptions, _refreshingDependencies and _running flags keep
 * programmatic updates from re-entering that refresh or from marking fields as user-modified.
 * _syncingRandomDelivery is held around code-driven checkbox and visibility changes so the
 * Checked/Unchecked handlers ignore them. Boxes from the viewer are fractions of the image and are
 * mapped onto _imageDisplayRect for the preview canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using ObneTec.Client.Services;
using HC = HandyControl.Controls;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using TimeSpan = System.TimeSpan;

namespace ObneTec.Client.Views;

public partial class TaskPageView
{
    /// <summary>
    /// Shows the box picker modally and, only when it was committed with at least one box, puts
    /// those boxes into the selection. ClearSelectionVisuals runs before the new boxes are added.
    /// </summary>
    private void OpenSelectableImage(string path)
    {
        var viewer = new ImageSelectWindow(path, SupportsMultiBox, ResolveViewerList(path))
        {
            Owner = Window.GetWindow(this),
        };
        viewer.ShowDialog();
        // A cancelled window or an empty commit leaves the current boxes and the field text
        // untouched.
        if (!viewer.Committed || viewer.NormalizedBoxes.Count == 0)
        {
            return;
        }

        ClearSelectionVisuals();
        // The display rect is recomputed before mapping, because the boxes are fractions of it; an
        // empty rect means no preview image is laid out yet.
        UpdateImageDisplayRect();
        if (_imageDisplayRect.IsEmpty)
        {
            // 预览还没加载成图片：把归一化框直接写进字段，下一次「开始执行」会原样带上。
            var target = SelectionTarget();
            if (target is not null && !_running && !_confirmingRun)
            {
                // Each box becomes one line "x,y,right,bottom" with up to six decimals in
                // invariant culture. For example, X=0.1, Y=0.2, W=0.3, H=0.4 gives
                // "0.1,0.2,0.4,0.6". The field is written only when no run is active or being
                // confirmed.
                target.Text = string.Join("\n", viewer.NormalizedBoxes.Select(
                    n => string.Join(",", new[] { n.X, n.Y, n.Right, n.Bottom }
                        .Select(v => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)))));
            }

            Log("放大窗的框已写入框选字段；主预览暂未加载图片，预览上暂不显示框。");
            return;
        }

        foreach (var n in viewer.NormalizedBoxes)
        {
            // Maps a fractional box to canvas pixels. With the display rect at (10,20) and a size
            // of 200x100, X=0.25, Y=0.5, W=0.5, H=0.2 gives Rect(60,70,100,20).
            var rect = new Rect(
                _imageDisplayRect.Left + n.X * _imageDisplayRect.Width,
                _imageDisplayRect.Top + n.Y * _imageDisplayRect.Height,
                n.Width * _imageDisplayRect.Width,
                n.Height * _imageDisplayRect.Height);
            // The rectangle, its mark and the canvas child are appended together here, so the
            // three lists grow in step.
            _selections.Add(rect);
            var mark = NewSelectionMark(rect);
            _selectionMarks.Add(mark);
            SelectionCanvas.Children.Add(mark);
        }

        // The field text is rebuilt from the canvas rectangles once, after every box has been
        // added.
        WriteSelectionToField();
        UpdateSelectionHint();
        Log($"已从放大窗提交 {viewer.NormalizedBoxes.Count} 个框到「{(SupportsMultiBox ? "框选区域" : "产品框选")}」，可直接开始执行。");
    }

    /// <summary>
    /// A page-level fallback that sends dropped files to the single file field able to take them.
    /// </summary>
    private void Root_Drop(object sender, DragEventArgs e)
    {
        if (e.Handled || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }
        // During a run, during run confirmation or on a text-only page, the drop is swallowed
        // without effect.
        if (_running || _confirmingRun || IsTextOnlyPage)
        {
            e.Handled = true;
            return;
        }

        var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
        // A field qualifies if it is a file field with a text box, is enabled and active, is
        // visible once the label studio is ready, and matches at least one dropped path by its
        // filter or as an allowed folder.
        var eligible = _editors
            .Where(editor => editor.Definition.IsFile
                && editor.TextBox is not null
                && editor.Container.IsEnabled
                && IsFieldActive(editor)
                // 模板库 Tab 等场景里编辑器被 Collapsed（IsVisible=false），此时页头拖放不能偷偷兜底写入不可见字段
                && (!_labelStudioReady || editor.Container.IsVisible)
                && paths.Any(path => MatchesFileFilter(path, editor.Definition)
                    || (editor.Definition.AllowFolder && Directory.Exists(path))))
            .ToArray();
        // With exactly one candidate, the whole dropped list goes to AddPaths. With none, nothing
        // happens. With several, the handler only logs and does not guess a field.
        if (eligible.Length == 1)
        {
            AddPaths(eligible[0].Definition, eligible[0].TextBox!, paths);
        }
        else if (eligible.Length > 1)
        {
            Log("本页有多个可用上传区，请将文件拖入对应的具体输入区；未自动添加。");
        }
        // Every branch that reaches here marks the drop handled, so no other handler processes it
        // again.
        e.Handled = true;
    }

    /// <summary>
    /// Picks a field's options in priority order: the "关"/"开" pair gives an empty list, then the
    /// template-style key, any other options key, the static options, and finally the default.
    /// </summary>
    private IReadOnlyList<string> ResolveOptions(FieldDef field)
    {
        if (field.Options.SequenceEqual(new[] { "关", "开" }))
        {
            return Array.Empty<string>();
        }

        if (field.OptionsKey == "template_styles")
        {
            // The auto-match entry comes first, followed by the snapshot's styles. Ordinal
            // Distinct keeps a repeated entry only once. A null snapshot yields only the
            // auto-match entry.
            return new[] { "自动匹配（按产品名）" }
                .Concat(_templateSnapshot?.Styles ?? Array.Empty<string>())
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        if (field.OptionsKey.Length > 0)
        {
            // Only remote keys get labels. The cached remote snapshot is used first, with
            // OnlineApi as the fallback when the snapshot or its result is null. A non-remote key
            // yields an empty list even if static Options exist.
            return IsRemoteOptionsKey(field.OptionsKey)
                ? _remoteSnapshot?.OptionLabels(field.OptionsKey)
                    ?? OnlineApi.OptionLabels(field.OptionsKey)
                : Array.Empty<string>();
        }
        if (field.Options.Length > 0)
        {
            return field.Options;
        }
        // As a last resort, a non-blank default becomes a one-item list; otherwise the list is
        // empty.
        return string.IsNullOrWhiteSpace(field.Default) ? Array.Empty<string>() : new[] { field.Default };
    }

    private void BooleanField_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped while a refresh is already running, so the refresh does not re-enter itself, and
        // skipped during a run.
        if (!_refreshingDependencies && !_running)
        {
            RefreshDependencies();
        }
    }

    // 随机发货 开：副图框出现；关 → 自动藏起来（用户反馈的对偶交互）。
    private void RandomDelivery_Checked(object sender, RoutedEventArgs e)
    {
        // Ignored while the checkbox is being set in code, during a run, and before the view has
        // loaded.
        if (_syncingRandomDelivery || _running || !IsLoaded)
        {
            return;
        }

        // Visibility is applied first; dependencies then refresh unless a refresh is already under
        // way.
        SetRandomDeliveryExpanded(expanded: true);
        if (!_refreshingDependencies)
        {
            RefreshDependencies();
        }
    }

    private void RandomDelivery_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_syncingRandomDelivery || _running)
        {
            return;
        }

        SetRandomDeliveryExpanded(expanded: false);
        if (!_refreshingDependencies)
        {
            RefreshDependencies();
        }
    }

    /// <summary>
    /// Shows or hides the two random-delivery fields. A field is shown only when expanded is true
    /// and the mode allows it. The flag is cleared in finally, so an exception cannot leave the
    /// checkbox handlers muted.
    /// </summary>
    private void SetRandomDeliveryExpanded(bool expanded)
    {
        _syncingRandomDelivery = true;
        try
        {
            foreach (var label in new[] { "产品图B路径", "随机发货模板" })
            {
                // A label with no editor on this page is skipped.
                var editor = _editors.FirstOrDefault(e => e.Definition.Label == label);
                if (editor is null)
                {
                    continue;
                }

                var show = expanded && IsRandomDeliveryFieldEnabled(editor);
                // In the detail v1 layout, product image B has its own row. The row, container and
                // wrapper follow the show state, while the label, hint and options status stay
                // collapsed either way.
                if (label == "产品图B路径" && _detailV1Ready && _detailProductBRow is not null)
                {
                    _detailProductBRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    editor.Container.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    if (editor.CompactWrapper is not null)
                    {
                        editor.CompactWrapper.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    }

                    editor.Label.Visibility = Visibility.Collapsed;
                    if (editor.Hint is not null)
                    {
                        editor.Hint.Visibility = Visibility.Collapsed;
                    }

                    if (editor.OptionsStatus is not null)
                    {
                        editor.OptionsStatus.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // In other layouts, the block, container, wrapper, label, hint and status all
                    // get the same visibility.
                    var vis = show ? Visibility.Visible : Visibility.Collapsed;
                    if (editor.Block is not null)
                    {
                        editor.Block.Visibility = vis;
                    }

                    editor.Container.Visibility = vis;
                    if (editor.CompactWrapper is not null)
                    {
                        editor.CompactWrapper.Visibility = vis;
                    }

                    editor.Label.Visibility = vis;
                    if (editor.Hint is not null)
                    {
                        editor.Hint.Visibility = vis;
                    }

                    if (editor.OptionsStatus is not null)
                    {
                        editor.OptionsStatus.Visibility = vis;
                    }
                }
            }

            // Columns are reapplied once, after both fields have changed.
            ApplyFormColumns();
        }
        finally
        {
            _syncingRandomDelivery = false;
        }
    }

    private bool IsRandomDeliveryFieldEnabled(FieldEditor editor)
    {
        // Returns the same result for both fields: enabled unless the effective mode (_fixedMode
        // if set, otherwise the current "处理模式" value) is "仅复制全部".
        return (_fixedMode ?? ValueOf("处理模式")) != "仅复制全部";
    }

    private void SyncRandomDeliveryState()
    {
        // Applies only to the detail_replace and detail_design page kinds.
        if (_uiKind is not ("detail_replace" or "detail_design"))
        {
            return;
        }

        var wantsRandomDelivery = ValueOf("随机发货") == "开";
        var checkbox = _editors.FirstOrDefault(e => e.Definition.Label == "随机发货")?.CheckBox;
        // The checkbox is set under the sync flag, so its handlers return early; the expansion is
        // then applied explicitly just once.
        if (checkbox is not null && checkbox.IsChecked != wantsRandomDelivery)
        {
            _syncingRandomDelivery = true;
            try
            {
                checkbox.IsChecked = wantsRandomDelivery;
            }
            finally
            {
                _syncingRandomDelivery = false;
            }
        }

        SetRandomDeliveryExpanded(wantsRandomDelivery);
    }

    private void Field_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_applyingOptions && !_refreshingDependencies && !_running)
        {
            if (sender is ComboBox comboBox)
            {
                // A real user pick on a remote-options combo sets UserModified. Changes made while
                // options are applied, dependencies refresh or a run is active do not set it.
                var empty = _editors.FirstOrDefault(ed => ReferenceEquals(ed.ComboBox, comboBox));
                if (empty is not null && IsRemoteOptionsKey(empty.Definition.OptionsKey))
                {
                    empty.UserModified = true;
                }
            }
        }

        // This handler suppresses the refresh only while options are being applied, not during a
        // run or an ongoing refresh.
        if (!_applyingOptions)
        {
            RefreshDependencies();
        }

        if (!_applyingOptions && !_refreshingDependencies && !_running && !_confirmingRun
            && sender is ComboBox modeCombo)
        {
            // 兜底：被卡死折叠的手动框选区改回别的模式时，撤掉"框选中"标记
            var modeEditor = _editors.FirstOrDefault(ed => ReferenceEquals(ed.ComboBox, modeCombo));
            // Framing changes only on a real user change of the "检测模式" combo, on a page that has a
            // selection target.
            if (modeEditor?.Definition.Label == "检测模式" && SelectionTarget() is not null)
            {
                if (ValueOf("检测模式") == "手动框选")
                {
                    // 只换模式不重绘预览时，用户看不出「手动框选」已接管画框；
                    // 进模式就把当前图铺上，让预览明确是交互画框的画布。
                    var srcText = _editors
                        .FirstOrDefault(ed => ed.Definition.Label is "图片路径" or "产品图路径")
                        ?.TextBox?.Text.Trim();
                    // The image is loaded only if no preview is shown and the trimmed path points
                    // to an existing image file; a preview already shown is kept.
                    if (PreviewImage.Source is null && !string.IsNullOrEmpty(srcText) && File.Exists(srcText) && IsImage(srcText))
                    {
                        SetPreview(srcText);
                    }

                    Log("手动框选：在右侧预览图上按住拖出要去除的水印区域（可画多个框）；"
                        + "「撤销上一框 / 清空全部框」可修正，画完点「开始去水印」。");
                    SetFramingActive(true);
                }
                else if (_framingActive)
                {
                    SetFramingActive(false);
                }
            }
        }
    }

    private void Chip_Checked(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb)
        {
            return;
        }
        if (!_applyingOptions && !_refreshingDependencies && !_running
            && rb.Tag is FieldDef)
        {
            // 标记用户主动选中
            var container = rb.Parent;
            var editor = _editors.FirstOrDefault(ed => ReferenceEquals(ed.ChipPanel, container));
            if (editor is not null && IsRemoteOptionsKey(editor.Definition.OptionsKey))
            {
                editor.UserModified = true;
            }
        }
        // Uses the same refresh rule as combos: only option application suppresses it.
        if (!_applyingOptions)
        {
            RefreshDependencies();
        }
    }

    private static bool IsModeField(FieldDef field)
    {
        return field.Label is "处理模式" or "模式" or "优化模式";
    }

    private WrapPanel BuildChipPanel(FieldDef field, string[] options, string selected)
    {
        var panel = new WrapPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 1, 0, 3),
        };
        // A fresh GUID suffix gives each build its own radio group. This stops chips of different
        // panels, or of earlier builds, from unchecking each other.
        var groupName = field.Label + "_" + Guid.NewGuid().ToString("N");
        foreach (var option in options)
        {
            var chip = new RadioButton
            {
                Content = option,
                GroupName = groupName,
                Style = (Style)FindResource("TechOptionChip"),
                IsChecked = option == selected,
                Tag = field,
                Margin = new Thickness(0, 0, 6, 6),
            };
            // The handler is attached after IsChecked is set in the initializer, so the initially
            // selected chip does not raise Chip_Checked. If selected matches no option, no chip
            // starts checked.
            chip.Checked += Chip_Checked;
            panel.Children.Add(chip);
        }

        return panel;
    }

    private static string? GetChipSelection(WrapPanel? panel)
    {
        // Returns the text of the first checked chip, or null when the panel is null or nothing is
        // checked.
        return panel?.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.IsChecked == true)?.Content as string;
    }

    private static void SetChipSelection(WrapPanel panel, string selected)
    {
        foreach (var rb in panel.Children.OfType<RadioButton>())
        {
            var shouldBeOn = (rb.Content as string) == selected;
            // Writes only the chips that differ, since each true assignment raises Checked and so
            // triggers Chip_Checked.
            if (rb.IsChecked != shouldBeOn)
            {
                rb.IsChecked = shouldBeOn;
            }
        }
    }

    private static string GetEditorSelection(FieldEditor editor)
    {
        // Combo selection first, then the chip selection, then an empty string.
        return (editor.ComboBox?.SelectedItem as string)
               ?? GetChipSelection(editor.ChipPanel)
               ?? "";
    }

    /// <summary>
    /// Rebuilds the chips under a new group name, as BuildChipPanel does; editors without a chip
    /// panel are left alone.
    /// </summary>
    private void RefreshChipPanel(FieldEditor editor, string[] options, string selected)
    {
        if (editor.ChipPanel is null)
        {
            return;
        }

        editor.ChipPanel.Children.Clear();
        var groupName = editor.Definition.Label + "_" + Guid.NewGuid().ToString("N");
        foreach (var option in options)
        {
            var chip = new RadioButton
            {
                Content = option,
                GroupName = groupName,
                Style = (Style)FindResource("TechOptionChip"),
                IsChecked = option == selected,
                Tag = editor.Definition,
                Margin = new Thickness(0, 0, 6, 6),
            };
            chip.Checked += Chip_Checked;
            editor.ChipPanel.Children.Add(chip);
        }
    }

    private void ApplyLogHeader(bool textOnly)
    {
        // Applies only to text-only pages, and only once: after the first call the header is a
        // Grid, not a string.
        if (!textOnly || LogGroup.Header is not string)
        {
            return;
        }

        var clearButton = new Button
        {
            Content = "清空日志",
            Style = (Style)FindResource("TechBtnGhost"),
            Height = 24,
            FontSize = 11,
            Padding = new Thickness(8, 1, 8, 1),
            ToolTip = "清空本页实时日志",
        };
        clearButton.Click += (_, _) => _logs.Clear();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The middle star column takes the spare width, pushing the clear button to the right
        // edge.
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = "实时日志",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TechText"),
        });
        Grid.SetColumn(clearButton, 2);
        header.Children.Add(clearButton);
        LogGroup.Header = header;
    }

    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Unlike the other handlers, every text edit refreshes dependencies unconditionally.
        RefreshDependencies();
    }

    private static bool IsTemplateInput(string label)
    {
        return label is "模板库目录" or "templates.fgpack" or "style_lib.fgpack" or "templates.json" or "明文风格目录" or "旧钥保护文件";
    }

}
