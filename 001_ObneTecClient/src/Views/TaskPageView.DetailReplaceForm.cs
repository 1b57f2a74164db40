/*
 * Rearranges an already-built task form and result area into the v1 detail-replace layout by
 * moving, restyling, hiding and wrapping existing WPF elements that are found in FormPanel and the
 * _editors list. The left-column steps resize the upload cards, relabel and trim fields, then
 * gather the random-delivery options, the product-B upload, a processing-mode combo and a
 * concurrency row into one tagged Border placed before the save-location block. The bottom and
 * right-column steps rebuild the action buttons and the preview area. Created rows, the title and
 * the combo are cached in fields, and most steps check whether their element is already in place,
 * so repeated calls reuse them instead of adding duplicates. Mode changes go to a host callback
 * set through ConfigureDetailModeSwitch, and the concurrency row can only be placed once the
 * random-delivery Border exists.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace ObneTec.Client.Views;

// 任务页：v1 详情改图布局的左栏 / 右栏排版。
public partial class TaskPageView : UserControl
{
    private void ApplyDetailReplaceV1LeftColumn()
    {
        // The heading is matched by its exact text "任务参数"; if no TextBlock carries it, nothing is
        // hidden.
        var titleBlock = FormPanel.Children.OfType<TextBlock>().FirstOrDefault(t => t.Text == "任务参数");
        if (titleBlock != null) titleBlock.Visibility = Visibility.Collapsed;
        // 左侧「新产品图路径 / 场景图路径」两张上传卡片统一为详情改图的尺寸。
        CompactUpload(_editors.FirstOrDefault(e => e.Definition.Label == "新产品图路径"),
            140, 140, true, true);
        CompactUpload(_editors.FirstOrDefault(e => e.Definition.Label == "场景图路径"),
            340, 130, true, true);
        // 场景图卡片内的滚动区解除最小高度，让卡片贴合内容。
        var sceneStack = _editors.FirstOrDefault(e => e.Definition.Label == "场景图路径")?
            .DropZone?.Child as StackPanel;
        // Only ScrollViewers that are direct children of the drop zone's StackPanel are reset; a
        // missing editor or a Child of another type leaves sceneStack null and skips the loop.
        if (sceneStack != null)
            foreach (var sv in sceneStack.Children.OfType<ScrollViewer>())
                sv.MinHeight = 0;
        // 品牌名 / 横空间 / 纵空间 / 主图内容 / 产品类别 / 产品名 / 材质 / 场景总描述 8 字段：换成带编号的左对齐标签。
        foreach (var (label, text) in DetailReplaceV1Labels) LeftAlignFieldLabel(_editors.FirstOrDefault(e => e.Definition.Label == label), text, true);
        // 这些字段的说明行移除。
        foreach (var ed in _editors.Where(e => DetailReplaceV1Labels.Any(x => x.Item1 == e.Definition.Label)))
            if (ed.Hint != null) DetachFromParent(ed.Hint);
        // _v1Hidden 中的字段整块隐藏。
        foreach (var ed in _editors.Where(e => _v1Hidden.Contains(e.Definition.Label))) if (ed.Block != null) ed.Block.Visibility = Visibility.Collapsed;

        // 「品牌名 / 保存位置」两行：收紧块间距、压低输入框高度与内边距、收窄标签边距。
        foreach (var key in new[] { "品牌名", "保存位置" })
        {
            // Each key is resolved on its own; a missing editor leaves f null, and every
            // null-conditional check below then skips it.
            var f = _editors.FirstOrDefault(e => e.Definition.Label == key);
            if (f?.Block != null) f.Block.Margin = new Thickness(0, 0, 0, 2);
            // Pattern matching skips Control or TextBox when it is null or of another type, so
            // each gets height 30 and padding 6/3 only if present.
            if (f?.Control is Control ctrl) { ctrl.MinHeight = 30; ctrl.Padding = new Thickness(6, 3, 6, 3); }
            if (f?.TextBox is TextBox tb) { tb.MinHeight = 30; tb.Padding = new Thickness(6, 3, 6, 3); }
            if (f?.Label is TextBlock lbl) lbl.Margin = new Thickness(0, 3, 10, 0);
        }
    }

    // v1「随机发货图上传」区域：插在「保存位置」之前，收纳开关选项、包装B 上传框与处理模式下拉。
    private void ApplyDetailReplaceV1RdBox()
    {
        // Without the "随机发货" editor, no box, mode combo or product-B row is built or updated by
        // this call.
        var rdEd = _editors.FirstOrDefault(e => e.Definition.Label == "随机发货");
        if (rdEd == null) return;
        StackPanel inner;
        // Reusing a Border found by its Tag keeps repeated calls from stacking boxes; a reused box
        // must hold a StackPanel, or the cast in the else branch throws.
        var box = FindDetailRdBox();
        if (box == null)
        {
            inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = DetailRdBoxTitle, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TechSubText"), Margin = new Thickness(0, 0, 0, 4)
            });
            // DetailRdBoxTag is the marker FindDetailRdBox searches for, so it must stay on this
            // Border.
            box = new Border
            {
                Tag = DetailRdBoxTag,
                BorderBrush = (Brush)FindResource("TechLine"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 8),
                Child = inner
            };
        }
        else inner = (StackPanel)box.Child;

        var saveEd = _editors.FirstOrDefault(e => e.Definition.Label == "保存位置");
        // The box goes just before the save block: if that block sits at index 7, the box takes 7
        // and the save block moves to 8; without a save block in FormPanel, the box is appended.
        if (box.Parent != FormPanel)
        {
            DetachFromParent(box);
            var saveBlock = saveEd?.Block as StackPanel;
            var insertAt = saveBlock != null && FormPanel.Children.Contains(saveBlock)
                ? FormPanel.Children.IndexOf(saveBlock) : FormPanel.Children.Count;
            FormPanel.Children.Insert(insertAt, box);
        }
        // Padding is set again on each call, so a change of _compactLayout takes effect the next
        // time this runs.
        box.Padding = _compactLayout ? new Thickness(8, 3, 8, 4) : new Thickness(10, 6, 10, 8);
        box.Margin = new Thickness(0, 0, 0, 8);

        // 开关选项行并入区域内部；没有选项面板时退回「随机发货」自身的控件。
        var opts = _boolOptionsPanel;
        // The options panel is moved into the box only when it is elsewhere; its margin is cleared
        // and it is forced visible. The fallback branch runs only when no options panel exists at
        // all.
        if (opts != null && opts.Parent != inner)
        {
            DetachFromParent(opts);
            opts.Margin = new Thickness(0);
            opts.Visibility = Visibility.Visible;
            inner.Children.Add(opts);
        }
        else if (_boolOptionsPanel == null)
        {
            if (rdEd.Container is FrameworkElement rdContainer && rdContainer.Parent != inner)
            {
                DetachFromParent(rdContainer);
                inner.Children.Add(rdContainer);
            }
        }

        // 「产品图B路径」上传框挂到「随机发货图（包装B）：」标签行下。
        var productB = _editors.FirstOrDefault(e => e.Definition.Label == "产品图B路径");
        if (productB?.Block is StackPanel productBBlock)
        {
            // Setting Width to NaN returns the block to auto width so it fits inside the new row.
            CompactUpload(productB, 120, 120, true, false);
            productBBlock.Width = double.NaN;
            productB.Label.Visibility = Visibility.Collapsed;
            // The field's own label and hint are removed; the row's caption text replaces them.
            DetachFromParent(productB.Label);
            if (productB.Hint != null) DetachFromParent(productB.Hint);
            // The row is built once, and productBBlock is moved into it only then; later calls
            // reuse the cached row and just re-add it if it was taken out of the box.
            if (_detailProductBRow == null)
            {
                var row = new StackPanel { Tag = DetailRdProductBTag, Margin = new Thickness(0, 4, 0, 0) };
                row.Children.Add(new TextBlock
                {
                    Text = "随机发货图（包装B）：", FontSize = 11.5,
                    Foreground = (Brush)FindResource("TechSubText"), Margin = new Thickness(0, 0, 0, 2)
                });
                DetachFromParent(productBBlock);
                row.Children.Add(productBBlock);
                _detailProductBRow = row;
            }
            if (!inner.Children.Contains(_detailProductBRow)) inner.Children.Add(_detailProductBRow);
        }

        // 「处理模式：[下拉]」一行。
        if (_detailModeRow == null)
        {
            // The combo and the row are cached separately; a row is rebuilt around an existing
            // combo if only the row is missing.
            if (_detailModeCombo == null)
            {
                _detailModeCombo = new ComboBox
                {
                    Style = (Style)FindResource("TechCombo"),
                    Width = 272,
                    MinHeight = 32,
                    FontSize = 12,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                    Tag = DetailRdBoxTag
                };
                // The combo lists display texts (Item2); the handler and the refill map between
                // Item2 and the stored mode value Item1 by lookup.
                _detailModeCombo.ItemsSource = DetailModeItems.Select(i => i.Item2).ToArray();
                // Subscribed only when the combo is created, so the handler runs once per
                // selection change.
                _detailModeCombo.SelectionChanged += DetailModeCombo_SelectionChanged;
            }
            _detailModeRow = new StackPanel { Orientation = Orientation.Horizontal, Tag = DetailRdBoxTag, Margin = new Thickness(0, 4, 0, 0) };
            _detailModeRow.Children.Add(new TextBlock
            {
                Text = "处理模式：", FontSize = 12,
                Foreground = (Brush)FindResource("TechSubText"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            _detailModeRow.Children.Add(_detailModeCombo);
        }
        if (!inner.Children.Contains(_detailModeRow)) inner.Children.Add(_detailModeRow);
        // Refilled after placement so the combo always shows the current mode.
        ApplyDetailReplaceV1ModeCombo();

        if (_detailProductBRow != null)
        {
            // The row shows only if "随机发货" is "开" and the effective mode is not "仅复制全部";
            // _fixedMode overrides the form value, so with a form value of "仅复制全部" but any other
            // _fixedMode set, the row is shown.
            var show = ValueOf("随机发货") == "开" && (_fixedMode ?? ValueOf("处理模式")) != "仅复制全部";
            _detailProductBRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // 在表单里查找「随机发货图上传」区域（先查直接子项，再递归逻辑树）。
    private Border? FindDetailRdBox()
    {
        // Direct children are checked first; the recursive pass then walks FormPanel's whole
        // logical tree, including those children again.
        var direct = FormPanel.Children.OfType<Border>().FirstOrDefault(b => Equals(b.Tag, DetailRdBoxTag));
        if (direct != null) return direct;
        foreach (var child in LogicalTreeHelper.GetChildren(FormPanel).OfType<DependencyObject>())
        {
            var found = FindDetailRdBoxIn(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Depth-first, returning the first Border carrying the tag, so a box nested in another panel
    /// is still found.
    /// </summary>
    private static Border? FindDetailRdBoxIn(DependencyObject node)
    {
        if (node is Border border && Equals(border.Tag, DetailRdBoxTag)) return border;
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
        {
            var found = FindDetailRdBoxIn(child);
            if (found != null) return found;
        }
        return null;
    }

    // v1「并发：[框] 路」同行容器，插到处理模式行之后。
    private void ApplyDetailReplaceV1Concurrency()
    {
        // Needs the random-delivery Border, so this must run after ApplyDetailReplaceV1RdBox has
        // placed it.
        if (FindDetailRdBox()?.Child is not StackPanel inner) return;
        if (_detailConcurrencyRow == null)
        {
            var conc = _editors.FirstOrDefault(e => e.Definition.Label == "并发");
            if (conc == null) return;
            // The field's original block is taken out of FormPanel before its label and input are
            // moved, so no empty block is left behind.
            if (conc.Block is StackPanel concBlock && concBlock.Parent == FormPanel)
                FormPanel.Children.Remove(concBlock);
            // Returning here leaves _detailConcurrencyRow null, so a later call looks up the
            // editor again.
            if (conc.Container is not FrameworkElement concBox) return;
            DetachFromParent(conc.Label);
            DetachFromParent(concBox);
            conc.Label.Text = "并发：";
            conc.Label.TextAlignment = TextAlignment.Left;
            conc.Label.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            conc.Label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            conc.Label.Margin = new Thickness(0, 0, 6, 0);
            concBox.Width = 64;
            concBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _detailConcurrencyRow = new StackPanel { Orientation = Orientation.Horizontal, Tag = DetailConcurrencyRowTag, Margin = new Thickness(0, 4, 0, 0) };
            _detailConcurrencyRow.Children.Add(conc.Label);
            _detailConcurrencyRow.Children.Add(concBox);
            _detailConcurrencyRow.Children.Add(new TextBlock
            {
                Text = "路", FontSize = 12,
                Foreground = (Brush)FindResource("TechSubText"),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
        }
        // Once the row is inside the box, nothing is re-inserted or reordered.
        if (inner.Children.Contains(_detailConcurrencyRow)) return;
        // If the mode row sits at index 2, the concurrency row goes to 3; without the mode row, it
        // is appended.
        var at = _detailModeRow != null && inner.Children.Contains(_detailModeRow)
            ? inner.Children.IndexOf(_detailModeRow) + 1 : inner.Children.Count;
        inner.Children.Insert(at, _detailConcurrencyRow);
    }

    // 宿主注入「处理模式」切换回调与本会话当前模式。
    public void ConfigureDetailModeSwitch(Action<string> switchTo, string current)
    {
        // Both values are stored before the refill, because ApplyDetailReplaceV1ModeCombo reads
        // _detailCurrentMode.
        _detailModeSwitch = switchTo;
        _detailCurrentMode = current;
        ApplyDetailReplaceV1ModeCombo();
        RefreshDependencies();
        SyncRandomDeliveryState();
    }

    // 按当前模式回填处理模式下拉（回填期间不触发切换）。
    private void ApplyDetailReplaceV1ModeCombo()
    {
        if (_detailModeCombo == null) return;
        // Precedence is _fixedMode, then the host's current mode, then the form's "处理模式" value.
        var current = _fixedMode ?? _detailCurrentMode ?? ValueOf("处理模式");
        // With no match, FirstOrDefault yields a default tuple whose Item2 is null, so an unknown
        // mode such as "xyz" falls back to the first item's text.
        var display = DetailModeItems.FirstOrDefault(i => i.Item1 == current).Item2;
        if (string.IsNullOrEmpty(display)) display = DetailModeItems[0].Item2;
        // The flag makes the SelectionChanged raised by this assignment return at once, and
        // finally clears it even if the assignment throws.
        _syncingDetailMode = true;
        try { _detailModeCombo.SelectedItem = display; }
        finally { _syncingDetailMode = false; }
    }
    // 处理模式下拉切换：运行中或无切换回调时回填当前值，否则交给宿主切换模式。
    private void DetailModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingDetailMode) return;
        // While running, or with no host callback, the user's pick is reverted to the current
        // mode.
        if (_running || _detailModeSwitch == null) { ApplyDetailReplaceV1ModeCombo(); return; }
        if (_detailModeCombo?.SelectedItem is not string display) return;
        var selValue = DetailModeItems.FirstOrDefault(i => i.Item2 == display).Item1;
        // An unmapped text or reselecting the active mode does not call the host.
        if (string.IsNullOrEmpty(selValue) || selValue == (_fixedMode ?? _detailCurrentMode)) return;
        // The finally refill makes the combo show whatever mode is current after the callback,
        // reverting the pick if the callback left the mode unchanged or threw.
        try { _detailModeSwitch(selValue); }
        finally { ApplyDetailReplaceV1ModeCombo(); }
    }
    // 左栏底部：隐藏日志，「开始生成 / 取消生成 / 打开输出文件夹」三按钮并排成一行。
    private void ApplyDetailReplaceV1LeftBottom()
    {
        Grid.SetRow(LeftActionHost, 1);
        Grid.SetRow(LogHostLeft, 2); LogHostLeft.Visibility = Visibility.Collapsed;
        var actionCol = LeftActionHost.Children.OfType<StackPanel>().FirstOrDefault(); if (actionCol == null) return;
        Grid.SetRow(actionCol, 0);
        // Without the inline open-output button, the buttons keep their existing layout.
        var out_ = _inlineOpenOut; if (out_ == null) return;
        // A Grid tagged DetailActionRowTag means the row was already built, which makes repeated
        // calls no-ops.
        var rowGrid = actionCol.Children.OfType<Grid>().FirstOrDefault(r => Equals(r.Tag, DetailActionRowTag));
        if (rowGrid != null) return;
        var run0Row = actionCol.Children.OfType<WrapPanel>().FirstOrDefault(); if (run0Row == null) return;
        var g = new Grid { Tag = DetailActionRowTag };
        // Three equal star columns give each button a third of the width; buttons two and three
        // also lose 6 to their left margin.
        for (int i = 0; i < 3; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each button is detached from its old panel, stretched, given MinWidth 0, height 36 and
        // font 13, and placed in its column.
        foreach (var (b, i) in new[] { (BtnRun, 0), (BtnCancel, 1), (out_, 2) })
        { DetachFromParent(b); b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch; b.MinWidth = 0; b.SetValue(FrameworkElement.MinHeightProperty, 36.0); b.SetValue(Control.FontSizeProperty, 13.0); b.Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0); Grid.SetColumn(b, i); g.Children.Add(b); }
        // The grid takes the WrapPanel's index, and the WrapPanel is removed along with anything
        // still in it.
        var rIdx = actionCol.Children.IndexOf(run0Row); actionCol.Children.Remove(run0Row); actionCol.Children.Insert(Math.Max(0, rIdx), g);
    }
    // 右栏：「生成结果预览（竖版）」标题 + 状态行居中，预览按钮条移入 DetailButtonsHost，预览区铺满。
    private void ApplyDetailReplaceV1RightColumn()
    {
        Progress.Visibility = Visibility.Collapsed; TxtResultSummary.Visibility = Visibility.Collapsed; HeaderActions.Visibility = Visibility.Collapsed;
        TxtStatus.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; TxtStatus.TextAlignment = TextAlignment.Center;
        TxtStatus.Foreground = (Brush)FindResource("TechCyan"); TxtStatus.FontSize = 13; TxtStatus.FontWeight = FontWeights.Normal;
        if (TxtStatus.Parent is StackPanel statusParent)
        {
            statusParent.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            statusParent.Margin = new Thickness(0);
            // The title is created once and inserted at index 0 of the status panel, and only when
            // TxtStatus sits in a StackPanel.
            if (_detailResultTitle == null)
                _detailResultTitle = new TextBlock
                {
                    Text = "生成结果预览（竖版）",
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("TechText"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 4)
                };
            if (!statusParent.Children.Contains(_detailResultTitle))
                statusParent.Children.Insert(0, _detailResultTitle);
        }

        // The bar is moved only when its parent is a Panel other than DetailButtonsHost, so a bar
        // already moved is left alone.
        if (PreviewButtonBar.Parent is Panel barParent && barParent != DetailButtonsHost)
        {
            barParent.Children.Remove(PreviewButtonBar);
            Grid.SetRow(PreviewButtonBar, 0);
            PreviewButtonBar.Background = Brushes.Transparent;
            PreviewButtonBar.Padding = new Thickness(0);
            PreviewButtonBar.Margin = new Thickness(0);
            PreviewButtonBar.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            if (!DetailButtonsHost.Children.Contains(PreviewButtonBar))
                DetailButtonsHost.Children.Add(PreviewButtonBar);
        }
        DetailButtonsHost.Visibility = Visibility.Visible;
        PreviewButtons.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        AttachGenStats();
        ReorderDetailButtons();
        // The handler is stored so it is subscribed only once; SizeDetailButtons is also called
        // directly because SizeChanged fires only on later size changes.
        if (_detailButtonsSizer == null)
        {
            _detailButtonsSizer = (_, _) => SizeDetailButtons();
            DetailButtonsHost.SizeChanged += _detailButtonsSizer;
        }
        SizeDetailButtons();

        // Clearing local Height and Width lets the Stretch alignments below fill the available
        // space.
        PreviewHost.ClearValue(FrameworkElement.HeightProperty);
        PreviewHost.ClearValue(FrameworkElement.WidthProperty);
        PreviewHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        PreviewHost.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        ManualPreviewGroup.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
        ManualPreviewGroup.Margin = new Thickness(0);
    }
}
