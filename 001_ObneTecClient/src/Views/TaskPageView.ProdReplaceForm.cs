/*
 * Rearranges the task page's already-built controls into fixed layouts: the product-replace
 * left-bottom area and right column, the detail-replace form, and the detail-design form. Each
 * step moves existing elements to a new place and restyles them. Elements are first detached with
 * DetachFromParent, because a WPF element can have only one logical parent. Editors are found in
 * _editors by their label text. When a needed element is missing, a method returns early and skips
 * its remaining steps. The two detail methods set their ready flags only when they run to the end.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    /// <summary>
    /// Lays out the product-replace left-bottom area: the log box sizing, a two-column run/cancel
    /// row in place of the wrap panel, and a separate concurrency row in the form.
    /// </summary>
    private void ApplyProdReplaceV1LeftBottom()
    {
        LogHostLeft.Header = "执行日志";
        LogHostLeft.Margin = new Thickness(0, 6, 0, 0);
        // Compact layout pins the log box to 56 px. Otherwise a NaN height means auto height,
        // capped at 220.
        if (_compactLayout)
        {
            LogHostLeft.Height = 56;
            LogHostLeft.MaxHeight = 56;
            LogListLeft.MaxHeight = 28;
        }
        else
        {
            LogHostLeft.Height = double.NaN;
            LogHostLeft.MaxHeight = 220;
            LogListLeft.MaxHeight = 180;
        }

        // 底部操作区的 StackPanel 置于第 0 行；执行 / 取消两个按钮等分一行。
        StackPanel? actionPanel = LeftActionHost.Children.OfType<StackPanel>().FirstOrDefault();
        // Without a StackPanel under LeftActionHost the method stops here, so the concurrency row
        // below is not built either.
        if (actionPanel is null)
        {
            return;
        }
        Grid.SetRow(actionPanel, 0);

        WrapPanel? actionWrap = actionPanel.Children.OfType<WrapPanel>().FirstOrDefault();
        if (actionWrap is not null)
        {
            // Taken out of the wrap before the wrap itself is removed from actionPanel below, so
            // the element does not stay parented to the discarded wrap.
            if (_inlineOpenOut is not null && actionWrap.Children.Contains(_inlineOpenOut))
            {
                actionWrap.Children.Remove(_inlineOpenOut);
            }
            var two = new Grid { Tag = ProdActionRowTag };
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Each button is detached first, because adding an element that still has a logical
            // parent to another panel throws.
            foreach (Button b in new[] { BtnRun, BtnCancel })
            {
                DetachFromParent(b);
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                // MinWidth 0 lets the star columns narrow the buttons below any earlier minimum
                // width.
                b.MinWidth = 0;
                b.SetValue(MinHeightProperty, 36.0);
                b.SetValue(Control.FontSizeProperty, 13.0);
            }
            BtnRun.Margin = new Thickness(0, 0, 5, 0);
            BtnCancel.Margin = new Thickness(5, 0, 0, 0);
            Grid.SetColumn(BtnRun, 0);
            Grid.SetColumn(BtnCancel, 1);
            two.Children.Add(BtnRun);
            two.Children.Add(BtnCancel);
            // The new grid takes the wrap's former slot in actionPanel.
            int insertIndex = actionPanel.Children.IndexOf(actionWrap);
            actionPanel.Children.Remove(actionWrap);
            actionPanel.Children.Insert(Math.Max(0, insertIndex), two);
        }

        // 并发：单独一行，放在「保存位置」之后
        FieldEditor? concurrency = _editors.FirstOrDefault(e => e.Definition.Label == "并发");
        if (concurrency is null)
        {
            return;
        }
        // The editor's own block row is removed so the field does not appear twice in FormPanel.
        if (concurrency.Block is StackPanel blockRow && blockRow.Parent == FormPanel)
        {
            FormPanel.Children.Remove(blockRow);
        }
        // A concurrency row left by an earlier call is removed, so repeated calls rebuild the row
        // instead of stacking copies.
        var detached = FormPanel.Children.OfType<Grid>()
            .FirstOrDefault(g => Equals(g.Tag, ProdConcurrencyRowTag));
        if (detached is not null)
        {
            FormPanel.Children.Remove(detached);
        }
        // If Container is not a FrameworkElement the method stops here, after the old block and
        // any earlier row have already left FormPanel.
        if (concurrency.Container is not FrameworkElement combo)
        {
            return;
        }
        DetachFromParent(concurrency.Label);
        DetachFromParent(combo);
        concurrency.Label.Text = "并发：";
        concurrency.Label.TextAlignment = TextAlignment.Right;
        concurrency.Label.HorizontalAlignment = HorizontalAlignment.Right;
        concurrency.Label.VerticalAlignment = VerticalAlignment.Center;
        concurrency.Label.Margin = new Thickness(0, 0, 10, 0);
        combo.Width = 64;
        combo.HorizontalAlignment = HorizontalAlignment.Left;
        combo.Margin = new Thickness(0, 0, 0, 2);

        // The combo box and a small unit caption sit side by side in the right-hand cell.
        var notePanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        notePanel.Children.Add(combo);
        notePanel.Children.Add(new TextBlock
        {
            Text = "路",
            FontSize = 12,
            Foreground = (Brush)FindResource("TechSubText"),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        // The tag is what the lookup above uses to find and remove this row on the next call.
        var row = new Grid
        {
            Tag = ProdConcurrencyRowTag,
            Margin = new Thickness(0, 2, 0, 2)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(V1LabelColumnWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(concurrency.Label, 0);
        Grid.SetColumn(notePanel, 1);
        row.Children.Add(concurrency.Label);
        row.Children.Add(notePanel);

        // The default is to append. If the 保存位置 block is at index 5, insertAt becomes 6; a block
        // that is not in FormPanel (index -1) leaves the default.
        int insertAt = FormPanel.Children.Count;
        FrameworkElement? savePath =
            _editors.FirstOrDefault(e => e.Definition.Label == "保存位置")?.Block;
        if (savePath is not null)
        {
            int idx = FormPanel.Children.IndexOf(savePath);
            if (idx >= 0)
            {
                insertAt = idx + 1;
            }
        }
        FormPanel.Children.Insert(Math.Min(insertAt, FormPanel.Children.Count), row);
    }

    /// <summary>
    /// Restyles the product-replace right column: it shows the status text centred under a title,
    /// moves the preview buttons into ProdButtonsHost, and puts the gallery above a square preview
    /// that fills the rest of the height.
    /// </summary>
    private void ApplyProdReplaceV1RightColumn()
    {
        // 状态块：状态文字居中；进度条、结果摘要与顶部操作收起
        Progress.Visibility = Visibility.Collapsed;
        TxtResultSummary.Visibility = Visibility.Collapsed;
        HeaderActions.Visibility = Visibility.Collapsed;
        TxtStatus.HorizontalAlignment = HorizontalAlignment.Center;
        TxtStatus.TextAlignment = TextAlignment.Center;
        TxtStatus.Foreground = (Brush)FindResource("TechCyan");
        TxtStatus.FontSize = 13;
        TxtStatus.FontWeight = FontWeights.Normal;
        if (TxtStatus.Parent is StackPanel statePanel)
        {
            statePanel.HorizontalAlignment = HorizontalAlignment.Center;
            statePanel.Margin = new Thickness(0);
            // ??= builds the title once and reuses it. The Contains check keeps repeated calls
            // from inserting it twice.
            _prodReplaceTitle ??= new TextBlock
            {
                Text = "生成结果",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TechText"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            if (!statePanel.Children.Contains(_prodReplaceTitle))
            {
                statePanel.Children.Insert(0, _prodReplaceTitle);
            }
        }

        // 预览按钮栏移入 ProdButtonsHost
        if (PreviewButtonBar.Parent is Panel previewContainer && previewContainer != ProdButtonsHost)
        {
            previewContainer.Children.Remove(PreviewButtonBar);
            Grid.SetRow(PreviewButtonBar, 0);
            PreviewButtonBar.Background = Brushes.Transparent;
            PreviewButtonBar.Padding = new Thickness(0);
            PreviewButtonBar.Margin = new Thickness(0, 0, 0, 6);
            PreviewButtonBar.VerticalAlignment = VerticalAlignment.Center;
            if (!ProdButtonsHost.Children.Contains(PreviewButtonBar))
            {
                ProdButtonsHost.Children.Add(PreviewButtonBar);
            }
        }
        ProdButtonsHost.Visibility = Visibility.Visible;
        PreviewButtons.HorizontalAlignment = HorizontalAlignment.Left;
        AttachGenStats();
        // 预览按钮随 ProdButtonsHost 宽度等分一行
        _prodButtonsSizer ??= (_, _) => SizeProdReplaceButtons();
        ProdButtonsHost.SizeChanged -= _prodButtonsSizer;
        ProdButtonsHost.SizeChanged += _prodButtonsSizer;
        SizeProdReplaceButtons();

        // 去掉候选区标题与边距
        CandidateGroup.Header = null;
        CandidateGroup.Margin = new Thickness(0);

        // 右侧主展示区：生成结果缩略图在上，预览占用剩余高度
        var previewGrid = (Grid)PreviewRow.Parent;
        Grid.SetRow(GalleryRow, 1);
        Grid.SetRow(PreviewRow, 2);
        // Row 1 (gallery) sizes to its content; row 2 (preview) takes the remaining star height,
        // never less than 200.
        previewGrid.RowDefinitions[1].Height = GridLength.Auto;
        previewGrid.RowDefinitions[1].MinHeight = 0;
        previewGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
        previewGrid.RowDefinitions[2].MinHeight = 200;

        GalleryRow.Visibility = Visibility.Visible;
        GalleryRow.Margin = new Thickness(0, 0, 0, 8);

        ManualPreviewGroup.Header = "实时预览";
        ManualPreviewGroup.VerticalContentAlignment = VerticalAlignment.Stretch;
        ManualPreviewGroup.Margin = new Thickness(0);
        ApplySquarePreview(true);
        SyncPreviewButtonBarClearance();
    }

    /// <summary>预览按钮条：按可用宽度的约 1/3 设定每个可见按钮的宽度。</summary>
    private void SizeProdReplaceButtons()
    {
        // A width of 60 or less, such as 0 before the first layout pass, is skipped; the
        // SizeChanged handler runs this method again later.
        double width = ProdButtonsHost.ActualWidth;
        if (width <= 60)
        {
            return;
        }
        Button[] visibleButtons = PreviewButtons.Children
            .OfType<Button>()
            .Where(b => b.Visibility == Visibility.Visible)
            .ToArray();
        if (visibleButtons.Length == 0)
        {
            return;
        }
        // The 18 matches three 6 px right margins. Width 300 gives floor(282/3) = 94. Width 200
        // gives floor(60.67) = 60, which is raised to the 72 minimum.
        double cellWidth = Math.Max(72, Math.Floor((width - 18) / 3.0));
        foreach (Button button in visibleButtons)
        {
            button.Width = cellWidth;
            button.Height = 32;
            button.FontSize = 12.5;
            button.Padding = new Thickness(4, 2, 4, 2);
            button.Margin = new Thickness(0, 0, 6, 6);
        }
    }

    /// <summary>
    /// Detaches only from a Panel, or from a ContentControl or Decorator that holds the element
    /// directly. Any other kind of parent leaves the element attached.
    /// </summary>
    private static void DetachFromParent(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case ContentControl cc when ReferenceEquals(cc.Content, element):
                cc.Content = null;
                break;
            case Decorator dec when ReferenceEquals(dec.Child, element):
                dec.Child = null;
                break;
        }
    }

    /// <summary>
    /// Does nothing unless _uiKind is exactly "detail_replace".
    /// </summary>
    private void ApplyDetailReplaceV1Form()
    {
        if (_uiKind != "detail_replace")
        {
            return;
        }
        // v1 形态：单图工作流，不暴露「提示词 / 详情页目录 / 处理模式」。
        // 「详情页目录」若有值，每次执行都会把整个目录一起跑一遍，必须清空隐藏。
        HideField("提示词");
        HideField("详情页目录");
        FieldEditor? sceneDir = _editors.FirstOrDefault(e => e.Definition.Label == "详情页目录");
        // Yields an empty string when the editor or its TextBox is missing. A whitespace-only path
        // also counts as empty, so nothing is cleared or logged.
        string scenePath = sceneDir?.TextBox?.Text.Trim() ?? "";
        if (scenePath.Length > 0)
        {
            sceneDir!.TextBox.Clear();
            Log("v1 形态只用「场景图」，已清空隐藏的「详情页目录」（原值：" + scenePath + "）；否则每次执行都会把这个目录里的图一起跑一遍。");
        }
        HideField("处理模式");
        ApplyFormColumns();
        ApplyDetailReplaceV1LeftColumn();
        ApplyDetailReplaceV1RdBox();
        ApplyDetailReplaceV1Concurrency();
        ApplyDetailReplaceV1LeftBottom();
        ApplyDetailReplaceV1RightColumn();
        if (FormScroller.Parent is Grid root)
        {
            // Compact layout scales to 0.7. Otherwise a laid-out height under 760 (for example
            // 700) gives 0.88, and a height of 0 (not yet measured) or 760 and above gives 1.0.
            // LayoutTransform shrinks the layout size, not only the rendering.
            double scale = _compactLayout
                ? 0.7
                : (ActualHeight > 0 && ActualHeight < 760 ? 0.88 : 1.0);
            root.LayoutTransform = new ScaleTransform(scale, scale);
            if (root.Parent is Border rootCard)
            {
                rootCard.Padding = new Thickness(10, 8, 10, 8);
            }
        }
        // Set even when FormScroller's parent is not a Grid and no scaling was applied.
        _detailV1Ready = true;
    }

    /// <summary>
    /// Does nothing unless _uiKind is exactly "detail_design".
    /// </summary>
    private void ApplyDetailDesignV1Form()
    {
        if (_uiKind != "detail_design")
        {
            return;
        }
        // 表单内不再重复「任务参数」标题
        if (FormPanel.Children.OfType<TextBlock>()
                .FirstOrDefault(t => t.Text == "任务参数") is { } paramHeading)
        {
            paramHeading.Visibility = Visibility.Collapsed;
        }
        ApplyFormColumns();
        CompactUpload(_editors.FirstOrDefault(e => e.Definition.Label == "新产品图路径"), 140, 140, true, true);
        CompactUpload(_editors.FirstOrDefault(e => e.Definition.Label == "详情页参考图"), 340, 130, true, true);
        // Clearing MinHeight lets the reference zone's scroll viewers shrink to the compact height
        // given to that upload.
        if (_editors.FirstOrDefault(e => e.Definition.Label == "详情页参考图")?.DropZone?.Child is StackPanel refPanel)
        {
            foreach (var scroller in refPanel.Children.OfType<ScrollViewer>())
            {
                scroller.MinHeight = 0;
            }
        }

        // 字段标签左对齐
        foreach ((string label, string? hint) in DetailDesignV1Labels)
        {
            FieldEditor? field = _editors.FirstOrDefault(e => e.Definition.Label == label);
            LeftAlignFieldLabel(field, hint, true);
        }
        FieldEditor? productName = _editors.FirstOrDefault(e => e.Definition.Label == "产品名称");
        if (productName is not null)
        {
            SetLabelCaption(productName.Label, "产品名称*：", true);
        }
        // 摘掉这些字段的提示标签
        foreach (FieldEditor field in _editors.Where(e => DetailDesignV1Labels.Any(x => x.Item1 == e.Definition.Label)))
        {
            if (field.Hint is not null)
            {
                DetachFromParent(field.Hint);
            }
        }
        PairBrandAndCapacity();
        // 「随机发货」为「开」时才展开相关项
        SetRandomDeliveryExpanded(ValueOf("随机发货") == "开");

        // 统一输入框的行距、最小高度与内边距
        foreach (string key in new[] { "产品名称", "品牌名", "容量", "保存位置" })
        {
            FieldEditor? f = _editors.FirstOrDefault(e => e.Definition.Label == key);
            if (f?.Block is { } block)
            {
                block.Margin = new Thickness(0, 0, 0, 2);
            }
            if (f?.Control is Control control)
            {
                control.MinHeight = 30;
                control.Padding = new Thickness(6, 3, 6, 3);
            }
            if (f?.TextBox is { } tb)
            {
                tb.MinHeight = 30;
                tb.Padding = new Thickness(6, 3, 6, 3);
            }
        }
        TxtTitle.Text = DetailDesignTitle;

        if (TxtTitle.Parent is FrameworkElement titleHost)
        {
            titleHost.HorizontalAlignment = HorizontalAlignment.Center;
            titleHost.Margin = new Thickness(0);
        }
        _detailDesignV1Ready = true;
    }

    /// <summary>「品牌名」与「容量」同行：Grid 三列（品牌名 1* / 12px 间隙 / 容量固定宽度）。</summary>
    private void PairBrandAndCapacity()
    {
        // Both blocks must be StackPanels, or nothing is paired.
        FieldEditor? brand = _editors.FirstOrDefault(e => e.Definition.Label == "品牌名");
        FieldEditor? capacity = _editors.FirstOrDefault(e => e.Definition.Label == "容量");
        if (brand?.Block is not StackPanel brandRow || capacity?.Block is not StackPanel capacityRow)
        {
            return;
        }
        // 已经在 Grid 里说明配上过了，避免重复嵌
        if (brandRow.Parent is Grid otherRow && otherRow.Parent == FormPanel)
        {
            return;
        }
        // Both rows must still be direct children of FormPanel, so a field moved elsewhere is left
        // alone.
        if (brandRow.Parent != FormPanel || capacityRow.Parent != FormPanel)
        {
            return;
        }
        // The grid goes where the earlier of the two rows was. With brand at index 4 and capacity
        // at 5, both are removed and the grid is inserted at 4.
        int insertAt = Math.Min(FormPanel.Children.IndexOf(brandRow), FormPanel.Children.IndexOf(capacityRow));
        if (insertAt < 0)
        {
            return;
        }
        FormPanel.Children.Remove(brandRow);
        FormPanel.Children.Remove(capacityRow);
        // A NaN width lets the brand block fill the star column. The capacity block is fixed to
        // the same width as the third column.
        brandRow.Width = double.NaN;
        capacityRow.Width = CapacityColumnWidth;
        var row = new Grid { Tag = "detail-design-brand-row" };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CapacityColumnWidth) });
        Grid.SetColumn(brandRow, 0);
        Grid.SetColumn(capacityRow, 2);
        row.Children.Add(brandRow);
        row.Children.Add(capacityRow);
        FormPanel.Children.Insert(Math.Min(insertAt, FormPanel.Children.Count), row);
    }
}
