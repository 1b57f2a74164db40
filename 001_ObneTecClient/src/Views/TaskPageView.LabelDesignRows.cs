/*
 * Builds compact form rows for label-design pages by taking the label, text box, combo box or drop
 * zone from existing FieldEditor objects and placing them into new grids, stack panels and cards.
 * LabelCell and CompactPathBox restyle those parts, and BuildFileButtons adds browse and clear
 * buttons bound to an editor's text box. The spec-mode radios and the separate count combo push
 * their choices into the backing combos of the "规格模式" and "规格数量" editors, and _syncingMultiCount
 * stops the count combo and SyncLabelMultiCount from echoing each other. Elements held in fields,
 * such as the reference-degree slider and caption, are reused across rebuilds, so each one is
 * removed from an old Panel parent before it is added again. Texture drop zones start at a fixed
 * size and are then resized from the grid's SizeChanged event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneTec.Client.Views;

public partial class TaskPageView
{
    /// <summary>
    /// Reuses the editor's own Label TextBlock instead of creating a new one, so any later change
    /// to the editor's label shows up here. DetachLabelPart runs before the label is given a new
    /// grid column, and the caller then adds it to a new panel.
    /// </summary>
    private static TextBlock LabelCell(FieldEditor ed, int column)
    {
        var label = ed.Label;
        DetachLabelPart(label);
        label.HorizontalAlignment = HorizontalAlignment.Right;
        label.TextAlignment = TextAlignment.Right;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.FontWeight = FontWeights.Normal;
        label.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(label, column);
        return label;
    }

    /// <summary>统一路径框样式：紧凑尺寸，支持拖拽落点。</summary>
    private void CompactPathBox(TextBox box)
    {
        DetachLabelPart(box);
        box.MinHeight = 26;
        // NaN means auto height, so the box sizes to its content and MinHeight 26 acts only as a
        // floor.
        box.Height = double.NaN;
        box.Padding = new Thickness(8, 2, 8, 2);
        box.FontSize = 11.5;
        box.Margin = new Thickness(0);
        box.AllowDrop = true;
        // Preview (tunneling) events let the drag handlers see file drags before the TextBox's own
        // text drag handling does.
        box.PreviewDragOver += FileBox_DragOver;
        box.PreviewDrop += FileBox_Drop;
    }

    /// <summary>「选择 / 浏览 / 清空」按钮组：风格参考图字段为「选择」，其余为「浏览」。</summary>
    private (Button Browse, Button Clear) BuildFileButtons(FieldEditor ed)
    {
        var field = ed.Definition;
        var box = ed.TextBox;
        // Only an exact match on this field label switches the button to the gradient "选择" style
        // with a wider minimum width. Every other file field gets the ghost "浏览" style.
        var chooseLike = field.Label == "风格参考图路径多行";
        var browse = new Button
        {
            Content = chooseLike ? "选择" : "浏览",
            Style = (Style)FindResource(chooseLike ? "TechBtnGrad" : "TechBtnGhost"),
            MinWidth = chooseLike ? 50 : 46,
            MinHeight = 25,
            FontSize = 11,
            Padding = new Thickness(7, 1, 7, 1),
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = (field.AllowMultiple ? "添加文件并去重：" : "选择文件：") + field.Label
        };
        // Gives screen readers the field-specific name, because the visible content is only a
        // generic word.
        AutomationProperties.SetName(browse, "浏览 · " + field.Label);
        ToolTipService.SetShowOnDisabled(browse, true);
        // With no text box, the browse button is still returned and placed, but it has no click
        // action.
        if (box != null) browse.Click += (_, _) => Browse(field, box);
        var clear = new Button
        {
            Content = "清空",
            Style = (Style)FindResource("TechBtnDanger"),
            MinWidth = 46,
            MinHeight = 25,
            FontSize = 11,
            Padding = new Thickness(7, 1, 7, 1),
            Margin = new Thickness(4, 0, 0, 0)
        };
        // Clear behaviour comes from ConfigureUploadClearButton, and only when there is a text box
        // to clear.
        if (box != null) ConfigureUploadClearButton(clear, field, box);
        // 紧凑路径行里「浏览 / 清空」落在右侧按钮组，不再展示移除 chip。
        ed.UploadActions = null;
        return (browse, clear);
    }

    /// <summary>标签1-5 / 多标签：主图路径独占一行（浏览 / 清空归同行按钮组）。</summary>
    private FrameworkElement BuildCompactFileRow(FieldEditor ed)
    {
        // The four columns are the shared label column, a stretching path box, then auto-sized
        // browse and clear buttons.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(FieldLabelColumn());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(LabelCell(ed, 0));
        var box = ed.TextBox;
        if (box != null)
        {
            CompactPathBox(box);
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);
        }
        var (browse, clear) = BuildFileButtons(ed);
        Grid.SetColumn(browse, 2);
        grid.Children.Add(browse);
        Grid.SetColumn(clear, 3);
        grid.Children.Add(clear);
        return grid;
    }

    /// <summary>标签1-5 规格模式行：模式单选逐行排列，第一项右侧内嵌「瓶数」下拉框。</summary>
    private FrameworkElement BuildSpecModeRow()
    {
        // Editors are found by exact definition label, and either may be missing. A missing mode
        // editor leaves options empty, so the loop adds no radios and only the empty card is
        // returned.
        var modeEd = _editors.FirstOrDefault(e => e.Definition.Label == "规格模式");
        var countEd = _editors.FirstOrDefault(e => e.Definition.Label == "规格数量");
        var panel = new StackPanel();
        var options = modeEd?.Definition.Options ?? Array.Empty<string>();
        for (var i = 0; i < options.Length; i++)
        {
            var option = options[i];
            var radio = new RadioButton
            {
                Content = option,
                GroupName = "label-spec-mode",
                Tag = option,
                IsChecked = string.Equals(modeEd?.ComboBox?.SelectedItem as string, option, StringComparison.Ordinal),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5,
                Foreground = (Brush)FindResource("TechText"),
                Margin = i == 0 ? new Thickness(0, 0, 12, 0) : new Thickness(0)
            };
            // modeEd cannot be null here, because options are non-empty only when modeEd was
            // found. The handler writes to the combo only when the value differs, so a radio
            // checked by syncing code does not raise a redundant selection change.
            radio.Checked += (_, _) =>
            {
                var combo = modeEd!.ComboBox;
                if (combo != null && !string.Equals(combo.SelectedItem as string, option, StringComparison.Ordinal))
                    combo.SelectedItem = option;
            };
            // The radio is also recorded in _labelSpecModeRadios, so code elsewhere in the class
            // can reach these radios after the row is built.
            _labelSpecModeRadios.Add(radio);
            if (i == 0)
            {
                // 「瓶数 [2]」内嵌在第一个单选右侧，同一行横向排列
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                row.Children.Add(radio);
                if (countEd != null)
                {
                    // Uses the count editor's own label, rewritten to "瓶数：" and left-aligned so it
                    // reads as an inline caption after the first radio.
                    var numLabel = LabelCell(countEd, 0);
                    numLabel.Text = "瓶数：";
                    numLabel.HorizontalAlignment = HorizontalAlignment.Left;
                    numLabel.TextAlignment = TextAlignment.Left;
                    numLabel.Margin = new Thickness(0, 0, 4, 0);
                    var numWrap = new StackPanel { Orientation = Orientation.Horizontal };
                    numWrap.Children.Add(numLabel);
                    if (countEd.ComboBox is { } singleCountCombo)
                    {
                        // Shrinks the shared count combo to the 26-pixel height used by the
                        // compact path boxes.
                        singleCountCombo.Height = 26;
                        singleCountCombo.FontSize = 11.5;
                        singleCountCombo.Padding = new Thickness(8, 2, 8, 2);
                        singleCountCombo.MinWidth = 0;
                    }
                    if (countEd.Container is FrameworkElement countFe)
                    {
                        DetachLabelPart(countFe);
                        // Width and height are set through SetValue because Container is handled
                        // here only as a FrameworkElement.
                        countFe.SetValue(WidthProperty, 78d);
                        countFe.SetValue(HeightProperty, 26d);
                        numWrap.Children.Add(countFe);
                    }
                    // The inline bottle count shows unless the mode is "不同容量多规格". For that mode,
                    // BuildLabelMultiCountRow makes its row visible instead, so only one count
                    // control is shown at a time.
                    bool specVisible = string.Equals(modeEd!.ComboBox?.SelectedItem as string, "不同容量多规格", StringComparison.Ordinal);
                    numWrap.Visibility = specVisible ? Visibility.Collapsed : Visibility.Visible;
                    // Kept in a field so its visibility can be changed later without rebuilding
                    // the row.
                    _labelSingleCountInline = numWrap;
                    row.Children.Add(numWrap);
                }
                panel.Children.Add(row);
            }
            else
            {
                panel.Children.Add(radio);
            }
        }
        // 规格模式块整体包在一块底色卡片里
        var card = new Border
        {
            Background = (Brush)FindResource("TechSurfaceMuted"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = panel
        };
        return card;
    }

    /// <summary>标签1-5 多规格数量行：仅「不同容量多规格」模式展示。</summary>
    private FrameworkElement BuildLabelMultiCountRow()
    {
        var countEd = _editors.FirstOrDefault(e => e.Definition.Label == "规格数量");
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(24, 0, 0, 6)
        };
        row.Children.Add(new TextBlock
        {
            Text = "容量数：",
            Style = (Style)FindResource("TechFieldLabel"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });
        // 独立的 2-5 下拉框，选择结果同步到「规格数量」字段的下拉框
        var combo = new ComboBox
        {
            Style = (Style)FindResource("TechCombo"),
            FontSize = 11.5,
            Height = 26,
            MinWidth = 78,
            Padding = new Thickness(8, 2, 8, 2),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The separate combo offers only 2 to 5, whatever the options of the backing field are.
        foreach (var n in new[] { "2", "3", "4", "5" }) combo.Items.Add(n);
        var backing = countEd?.ComboBox;
        if (backing != null)
        {
            var current = ValueOf("规格数量");
            // An out-of-list value falls back to "2". For example, "7" becomes "2" here, while
            // SyncLabelMultiCount clamps the same "7" to "5".
            combo.SelectedItem = new[] { "2", "3", "4", "5" }.Contains(current) ? current : "2";
            combo.SelectionChanged += (_, _) =>
            {
                // Returns early while SyncLabelMultiCount is setting this combo, so a value coming
                // from the backing field is not written straight back to it.
                if (_syncingMultiCount) return;
                if (combo.SelectedItem is not string next) return;
                if (!string.Equals(backing.SelectedItem as string, next, StringComparison.Ordinal))
                    backing.SelectedItem = next;
            };
        }
        else
        {
            combo.SelectedItem = "2";
        }
        _labelMultiCountCombo = combo;
        row.Children.Add(combo);
        // Built with the visibility for the current mode. The field reference allows it to be
        // shown or hidden later.
        row.Visibility = ValueOf("规格模式") == "不同容量多规格" ? Visibility.Visible : Visibility.Collapsed;
        _labelMultiCountRow = row;
        return row;
    }

    /// <summary>把「规格数量」字段的值（限定 2-5）同步到多规格数量框。</summary>
    private void SyncLabelMultiCount()
    {
        if (_syncingMultiCount || _labelMultiCountCombo == null) return;
        var raw = ValueOf("规格数量");
        // Parsed values are clamped to 2 to 5, and unparsable text becomes "2". For example, "1"
        // becomes "2", "9" becomes "5", "abc" becomes "2" and "3" stays "3".
        var normalized = int.TryParse(raw, out var count) ? Math.Clamp(count, 2, 5).ToString() : "2";
        // The flag makes the combo's SelectionChanged handler return early. The finally block
        // clears it even if setting the selection throws.
        _syncingMultiCount = true;
        try
        {
            if (!string.Equals(_labelMultiCountCombo.SelectedItem as string, normalized, StringComparison.Ordinal))
                _labelMultiCountCombo.SelectedItem = normalized;
        }
        finally
        {
            _syncingMultiCount = false;
        }
    }

    /// <summary>双瓶老标签：品牌名+品牌logo合并到一行；logo 补上「浏览 / 清空」。</summary>
    private FrameworkElement BuildBrandRow()
    {
        var brand = _editors.FirstOrDefault(e => e.Definition.Label == "品牌名");
        var logo = _editors.FirstOrDefault(e => e.Definition.Label == "品牌logo");
        // The six columns are brand label, stretching brand box, auto logo label, stretching logo
        // path box, browse and clear. The two star columns share the free width equally.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(FieldLabelColumn());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (brand != null)
        {
            grid.Children.Add(LabelCell(brand, 0));
            var box = brand.TextBox;
            if (box != null)
            {
                CompactPathBox(box);
                // The placeholder wrapper, not the bare text box, is what goes into column 1.
                var host = WithPlaceholder(box, "不填则不展示品牌名");
                Grid.SetColumn(host, 1);
                grid.Children.Add(host);
            }
        }
        if (logo != null)
        {
            var labelL = LabelCell(logo, 2);
            // The extra 12-pixel left margin separates the logo caption from the brand box that
            // sits before it in the same row.
            labelL.Margin = new Thickness(12, 0, 10, 0);
            grid.Children.Add(labelL);
            var box = logo.TextBox;
            if (box != null)
            {
                CompactPathBox(box);
                Grid.SetColumn(box, 3);
                grid.Children.Add(box);
            }
            var (browse, clear) = BuildFileButtons(logo);
            Grid.SetColumn(browse, 4);
            grid.Children.Add(browse);
            Grid.SetColumn(clear, 5);
            grid.Children.Add(clear);
        }
        return grid;
    }

    /// <summary>双瓶老标签：参考原标签度（数值 + 滑块卡片）。</summary>
    private FrameworkElement BuildRefDegreeRow()
    {
        var degreeEd = _editors.FirstOrDefault(e => e.Definition.Label == "参考度");
        // If the editor or the pre-built slider and value text are missing, an empty panel is
        // returned so callers always receive an element.
        if (degreeEd == null || _refDegreeSlider == null || _refDegreeValueText == null)
            return new StackPanel();

        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(FieldLabelColumn());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The caption is created once and reused on later rebuilds.
        _refDegreeCaption ??= new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = (Brush)FindResource("TechSubText"),
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        SetLabelCaption(_refDegreeCaption, "参考原标签度：", false);
        Grid.SetColumn(_refDegreeCaption, 0);
        // A reused caption may still sit in the row from an earlier build. It is removed there
        // first, because WPF refuses to add an element that already has a parent panel.
        if (_refDegreeCaption.Parent is Panel oldCaptionPanel)
            oldCaptionPanel.Children.Remove(_refDegreeCaption);
        row.Children.Add(_refDegreeCaption);

        var card = new Border
        {
            Background = (Brush)FindResource("TechSurfaceMuted"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 8),
            Width = 288,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var stack = new StackPanel();
        _refDegreeValueText.HorizontalAlignment = HorizontalAlignment.Center;
        _refDegreeValueText.TextAlignment = TextAlignment.Center;
        if (_refDegreeValueText.Parent is Panel oldValuePanel)
            oldValuePanel.Children.Remove(_refDegreeValueText);
        if (_refDegreeSlider.Parent is Panel oldSliderPanel)
            oldSliderPanel.Children.Remove(_refDegreeSlider);
        stack.Children.Add(_refDegreeValueText);
        _refDegreeSlider.MinWidth = 0;
        // Clears width limits possibly set by another layout, so the fixed 268 width fits inside
        // the 288-wide card after its 10-pixel side padding.
        _refDegreeSlider.MaxWidth = double.PositiveInfinity;
        _refDegreeSlider.Width = 268;
        _refDegreeSlider.HorizontalAlignment = HorizontalAlignment.Center;
        _refDegreeSlider.Margin = new Thickness(0);
        _refDegreeSlider.ToolTip = "参考原标相似度：仅「自定义相似度」策略按此档位执行——低于55 大胆原创，55-80 中度升级，80以上 高度保留。";
        // The row is recorded before the slider is placed, so code elsewhere in the class can
        // reach the whole row.
        _refDegreeRow = row;
        stack.Children.Add(_refDegreeSlider);
        card.Child = stack;
        Grid.SetColumn(card, 1);
        row.Children.Add(card);
        return row;
    }

    /// <summary>双瓶老标签：两个方形瓶型参考图区左右并排。</summary>
    private FrameworkElement BuildTextureUploadRow()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A fixed-width spacer column of TextureZoneGap sits between the two auto-width zones.
        // ResizeTextureZones subtracts the same gap.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TextureZoneGap) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Either zone can be null when its editor or drop zone is missing. The resize code skips
        // null zones.
        var left = AddTextureZone(grid, "老瓶或标签路径", "瓶型图（原图）*：", 0);
        var right = AddTextureZone(grid, "参考瓶型图路径", "参考瓶型图（效果参考）*：", 2);
        _textureUploadGrid = grid;
        _textureZoneLeft = left;
        _textureZoneRight = right;
        grid.SizeChanged += (_, _) =>
        {
            // Resizes only while the grid sits in a Panel. Otherwise TextureRowWidth returns 0 and
            // no resize happens.
            if (grid.Parent is Panel) ResizeTextureZones(TextureRowWidth());
        };
        return grid;
    }

    /// <summary>取瓶型行可用总宽（扣外边距）。</summary>
    private double TextureRowWidth()
    {
        if (_textureUploadGrid?.Parent is not Panel parent) return 0;
        // Subtracts 8 for outer margins and never returns a negative width.
        return Math.Max(0, parent.ActualWidth - 8);
    }

    /// <summary>按可用总宽自适应两个方形区，并重置缩略图高度。</summary>
    private void ResizeTextureZones(double available)
    {
        if (available <= 0) return;
        // 边长限定在 96-200 之间。
        var sq = Math.Min(200, Math.Max(96, (available - TextureZoneGap) / 2));
        foreach (var zone in new[] { _textureZoneLeft, _textureZoneRight })
        {
            // Zones already within half a pixel of the target are skipped, so repeated size events
            // with the same width change nothing.
            if (zone == null || Math.Abs(zone.Width - sq) < 0.5) continue;
            zone.Width = sq;
            zone.Height = sq;
            // Only zones built as a Border holding a StackPanel have their thumbnail scrollers
            // resized. The scrollers are kept 14 pixels shorter than the square, with a floor of
            // 48.
            if (zone is Border { Child: StackPanel sp })
                foreach (var sv in sp.Children.OfType<ScrollViewer>())
                    sv.Height = Math.Max(48, sq - 14);
        }
    }

    /// <summary>
    /// Returns the drop zone itself, not the wrapping stack, so ResizeTextureZones changes the
    /// zone's size directly. Returns null when there is no editor or no drop zone.
    /// </summary>
    private FrameworkElement? AddTextureZone(Grid grid, string label, string caption, int column)
    {
        var editor = _editors.FirstOrDefault(e => e.Definition.Label == label);
        var zone = editor?.DropZone;
        if (zone == null) return null;
        var stack = new StackPanel { Margin = new Thickness(0) };
        // The editor is non-null here, because a null editor would have made zone null and
        // returned early.
        var title = LabelCell(editor!, 0);
        title.Text = caption;
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.TextAlignment = TextAlignment.Left;
        title.Margin = new Thickness(0, 0, 0, 6);
        stack.Children.Add(title);
        DetachLabelPart(zone);
        // Starts at the 200 maximum. ResizeTextureZones shrinks it once the grid has a parent and
        // a measured width.
        zone.Width = 200;
        zone.Height = 200;
        zone.HorizontalAlignment = HorizontalAlignment.Left;
        zone.Padding = new Thickness(6);
        // 隐藏内层提示面板，缩略图区固定高度。
        if (zone.Child is StackPanel inner)
        {
            foreach (var child in inner.Children.OfType<FrameworkElement>().ToArray())
            {
                // Nested StackPanels inside the zone are collapsed, leaving the thumbnail
                // ScrollViewer as the visible content.
                if (child is StackPanel)
                    child.Visibility = Visibility.Collapsed;
                if (child is ScrollViewer sv)
                {
                    sv.MinHeight = 0;
                    sv.MaxHeight = double.PositiveInfinity;
                    // Limits are cleared so the fixed 186 height takes effect. ResizeTextureZones
                    // later replaces this value based on the square size.
                    sv.Height = 186;
                }
            }
        }
        stack.Children.Add(zone);
        Grid.SetColumn(stack, column);
        grid.Children.Add(stack);
        return zone;
    }
}
