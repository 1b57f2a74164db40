/*
 * Rebuilds the label-design tool's form into card groups by reusing the field editors in _editors,
 * and reshapes the result and log cards around picking a generated design. BuildLabelActions runs
 * first: it sets the run button caption, inserts an explanation line and the AI-mode action
 * buttons, and creates the paste button. LayoutLabelDesignForm then clears FormPanel and rebuilds
 * it by mode. Each field passes through MakeLabelFieldRow into a two-column grid, and
 * DetachLabelPart frees an element from its old parent before it is re-added. ApplyFormColumns
 * resizes children whenever the panel width changes, and the selection-hint methods keep the
 * "当前选用" text in step with CandidatePanel.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ObneTec.Client.Models;
using ObneTec.Client.Services;
using Microsoft.Win32;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    /// <summary>
    /// 标签设计卡片区：字段标签与输入控件分两列（Grid: Column 0 Auto / Column 1 *），
    /// 标签 TextAlignment 固定 Right 便于视线横扫；SharedSizeGroup 让左列宽度在所有卡片/行间统一。
    /// 非卡片化的常规表单（其他工具）此方法不会被调用，保持原排版。
    /// </summary>
    private ColumnDefinition FieldLabelColumn()
    {
        // Auto width sizes the column to its widest label. With SharedSizeGroup set, every grid
        // using this column agrees on one width, provided an ancestor sets Grid.IsSharedSizeScope.
        var column = new ColumnDefinition { Width = GridLength.Auto };
        column.SharedSizeGroup = FieldLabelSharedSizeGroup;
        return column;
    }
    /// <summary>
    /// Returns the block unchanged when there is no editor or the block is not a StackPanel, so
    /// headings and custom rows pass through as they are.
    /// </summary>
    private FrameworkElement MakeLabelFieldRow(FrameworkElement block, FieldEditor? ed)
    {
        if (ed == null || block is not StackPanel root) return block;
        var label = ed.Label;
        var container = ed.Container;
        var hint = ed.Hint;
        // Children other than the label, container and hint, such as extra buttons, are kept in
        // their original order so they can be stacked under the container in column 1.
        var afterChildren = root.Children.OfType<UIElement>()
            .Where(c => !ReferenceEquals(c, label) && !ReferenceEquals(c, container) && !ReferenceEquals(c, hint))
            .ToList();
        // A WPF element can have only one logical parent, so each part must be cleared out of root
        // and detached before the new grid adopts it. Adding a still-parented element throws
        // InvalidOperationException.
        root.Children.Clear();
        DetachLabelPart(label);
        if (container is FrameworkElement containerEl) DetachLabelPart(containerEl);
        DetachLabelPart(hint);
        foreach (var c in afterChildren)
        {
            if (c is FrameworkElement el) DetachLabelPart(el);
        }
        // The new row copies root's Tag, so code that sizes or styles by Tag treats the row like
        // the block it replaces.
        var row = new Grid
        {
            Tag = root.Tag,
            Margin = new Thickness(0, 0, 0, 6)
        };
        row.ColumnDefinitions.Add(FieldLabelColumn());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Right-aligned label text with a 10-pixel right margin puts every label flush against its
        // input across the shared-width column.
        label.HorizontalAlignment = HorizontalAlignment.Right;
        label.TextAlignment = TextAlignment.Right;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetRow(label, 0);
        Grid.SetColumn(label, 0);
        row.Children.Add(label);
        // With extra children, the container and the extras share one vertical StackPanel in
        // column 1; otherwise the container sits directly in the cell.
        if (afterChildren.Count > 0)
        {
            var stack = new StackPanel();
            stack.Children.Add(container);
            foreach (var c in afterChildren) stack.Children.Add(c);
            Grid.SetRow(stack, 0);
            Grid.SetColumn(stack, 1);
            row.Children.Add(stack);
        }
        else
        {
            Grid.SetRow(container, 0);
            Grid.SetColumn(container, 1);
            row.Children.Add(container);
        }
        // The hint TextBlock is not re-added to the row. Its text becomes the container's tooltip
        // instead, but only when no tooltip is already set.
        if (hint != null && container is FrameworkElement ctl && ctl.ToolTip == null)
            ctl.ToolTip = hint.Text;
        return row;
    }
    /// <summary>
    /// Handles the three parent kinds a part can have: a Panel child, a ContentControl's Content,
    /// or a Decorator's Child. Null is ignored, and any other parent leaves the element attached.
    /// </summary>
    private static void DetachLabelPart(FrameworkElement? el)
    {
        if (el == null) return;
        switch (el.Parent)
        {
            case Panel panel:
                panel.Children.Remove(el);
                break;
            // The ReferenceEquals guard clears Content only when it really is this element, so
            // unrelated content is never dropped.
            case ContentControl cc when ReferenceEquals(cc.Content, el):
                cc.Content = null;
                break;
            case System.Windows.Controls.Decorator dec when ReferenceEquals(dec.Child, el):
                dec.Child = null;
                break;
        }
        // Grid.Row and Grid.Column values left over from an earlier layout are reset so they
        // cannot misplace the element in its next grid.
        el.ClearValue(Grid.RowProperty);
        el.ClearValue(Grid.ColumnProperty);
    }
    private static Border Card(UIElement body)
    {
        // The Tag marks the border as a studio card for code that inspects tags.
        var border = new Border
        {
            Tag = StudioCardTag,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xED, 0xE8)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = body,
        };
        return border;
    }

        /// <summary>
        /// Setting Width raises SizeChanged, and primary.SizeChanged calls back into this method.
        /// The _applyingFormColumns flag stops that re-entry. A width of 0 means the panel has not
        /// been measured yet, so nothing happens.
        /// </summary>
        private void ApplyFormColumns()
    {
        if (FormPanel == null || _applyingFormColumns) return;
        var width = FormPanel.ActualWidth;
        if (width <= 0) return;
        _applyingFormColumns = true;
        try
        {
            // Studio layout: every card gets the full width minus 2, and the column split is left
            // to ApplyLabelStudioColumns. The finally block still clears the flag after this
            // return.
            if (_labelStudioSections.Count > 0)
            {
                foreach (FrameworkElement child in FormPanel.Children)
                    child.Width = Math.Max(1, width - 2);
                ApplyLabelStudioColumns();
                return;
            }
            // Example: at width 600 a FormBlockTag child gets 600/2−6 = 294 and other children get
            // 598. At width 500 there is one column, so every child gets 498.
            var columns = width >= 520 ? 2 : 1;
            if (_uiKind is "prod_replace" or "detail_replace" or "detail_design" or "prompt_opt" or "doubao_wm") columns = 1; // 上传按钮 / 参数少 → 整行
            foreach (FrameworkElement child in FormPanel.Children)
            {
                var isBlock = Equals(child.Tag, FormBlockTag);
                double target = columns == 1
                    ? (child is Button { HorizontalAlignment: HorizontalAlignment.Left } ? double.NaN : width - 2)
                    : (isBlock ? width / columns - 6 : width - 2);
                // NaN never equals itself, so the NaN-to-NaN case needs its own check. The 0.5
                // tolerance skips sub-pixel changes that would only trigger another layout pass.
                if (double.IsNaN(child.Width) && double.IsNaN(target)) continue;
                if (Math.Abs(child.Width - target) < 0.5) continue;
                child.Width = target;
            }
        }
        finally
        {
            _applyingFormColumns = false;
        }
    }
    private void BuildLabelActions()
    {
        var mode = ValueOf("处理模式");
        // The caption follows the processing mode. Any mode other than the two named falls to the
        // default "① 生成设计稿".
        BtnRun.Content = mode switch { "手动上传标签" => "② 贴瓶出成品", "瓶子优化" => "开始生成", _ => "① 生成设计稿" };
        _labelExplanation = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("TechCyan"),
            FontSize = 12.5,
            Margin = new Thickness(2, 0, 0, 7),
        };
        // Index 1 places the explanation right after FormPanel's first child. Insert throws
        // ArgumentOutOfRangeException if FormPanel is empty.
        FormPanel.Children.Insert(1, _labelExplanation);

        // Only "AI生成标签" mode gets the extra action row and the paste button.
        if (mode == "AI生成标签")
        {
            var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
            foreach (var action in new[] { "自动提取素材", "调研品类卖点" })
            {
                var button = new Button
                {
                    Content = action == "自动提取素材" ? "自动提取" : action,
                    Style = (Style)FindResource(action == "自动提取素材" ? "TechBtnGrad" : "TechBtnGhost"),
                    MinHeight = 30,
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(10, 3, 10, 3),
                    FontSize = 12.5
                };
                // Each handler captures its own action string, because a foreach variable is
                // scoped per iteration.
                button.Click += async (_, _) => await SubmitAsync(action);
                actions.Children.Add(button);
                // LayoutLabelDesignForm later finds this whole action row through the first
                // recorded button's Parent.
                _labelActionButtons.Add(button);
            }
            var clearBtn = new Button
            {
                Content = "清空素材",
                Style = (Style)FindResource("TechBtnDanger"),
                MinHeight = 30,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 12.5,
                ToolTip = "清空「产品卖点」文本框（不删除任何文件）",
            };
            clearBtn.Click += (_, _) =>
            {
                // The handler does nothing while a run is active or a confirmation is pending. It
                // clears only the "卖点多行" text box, and only when that box is enabled.
                if (_running || _confirmingRun) return;
                var box = _editors.FirstOrDefault(e => e.Definition.Label == "卖点多行")?.TextBox;
                if (box != null && box.IsEnabled) box.Clear();
            };
            actions.Children.Add(clearBtn);
            // Index 2 puts the action row directly under the explanation line inserted above.
            FormPanel.Children.Insert(2, actions);

            // The paste button is created here but left without a parent. LayoutLabelDesignForm
            // adds it to the form if it is still unparented.
            _labelPasteButton = new Button
            {
                Content = "② 贴瓶出成品",
                Style = (Style)FindResource("TechBtnGhost"),
                MinWidth = 92,
                Margin = new Thickness(10, 0, 0, 0)
            };
            _labelPasteButton.Click += async (_, _) => await SubmitAsync(PasteStepAction);
        }

        // 结果卡：标题改成「生成结果列表」（选择务必点结果卡里的稿子，防混淆）+ 右栏空状态引导
        CandidateGroup.Header = "生成结果列表";
        // In AI mode the log card takes over the selection role, so its header changes here and
        // HostLabelSelectionInLogCard moves the candidate list into it.
        LogGroup.Header = mode == "AI生成标签" ? LabelSelectionCardHeader : "实时日志（生成进度）";
        // This call must come first, because HostLabelSelectionInLogCard acts only when
        // CandidateGroup already holds the Grid built there.
        EnsureLabelSelectionHint();
        if (mode == "AI生成标签")
            HostLabelSelectionInLogCard();
    }

    private void EnsureLabelSelectionHint()
    {
        // The hint is built once, and later calls return immediately. On the first call, a
        // ScrollViewer in CandidateGroup is wrapped with the hint in an Auto/Star two-row grid.
        if (_labelSelectionHint != null) return;
        _labelSelectionHint = new TextBlock
        {
            Text = "当前选用：无（生成后在下方点选一张设计稿）",
            Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 2, 0, 4),
        };
        if (CandidateGroup.Content is ScrollViewer sv)
        {
            // Content is cleared first so the ScrollViewer has no parent when the new grid adds
            // it.
            CandidateGroup.Content = null;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(_labelSelectionHint, 0);
            Grid.SetRow(sv, 1);
            grid.Children.Add(_labelSelectionHint);
            grid.Children.Add(sv);
            CandidateGroup.Content = grid;
        }
        UpdateLabelSelectionHint();
    }

    /// <summary>
    /// Picks one of four texts. With no selection and no candidates, it prompts to generate. With
    /// no selection, it prompts to pick a design. A selection whose path matches a candidate
    /// button's Tag (case-insensitive) shows the 1-based position and file name. Any other
    /// selection shows only the file name.
    /// </summary>
    private void UpdateLabelSelectionHint(string? selected = null)
    {
        if (_labelSelectionHint == null) return;
        selected ??= ValueOf("已选标签路径");
        if (string.IsNullOrWhiteSpace(selected) && CandidatePanel.Children.Count == 0)
        {
            _labelSelectionHint.Text = "还没有候选稿：点左下「① 生成设计稿」，生成后在这里点选要贴瓶的标签。";
            return;
        }
        if (string.IsNullOrWhiteSpace(selected))
        {
            _labelSelectionHint.Text = "当前选用：无（在下方点选一张设计稿，再点「② 贴瓶出成品」）";
            return;
        }
        var index = 0;
        // Only Button children are counted. Example: a selected "out\b.png" matching the third
        // button shows "第3张 / b.png".
        foreach (var child in CandidatePanel.Children.OfType<Button>())
        {
            index++;
            if (child.Tag is string path && path.Equals(selected, StringComparison.OrdinalIgnoreCase))
            {
                _labelSelectionHint.Text = $"当前选用：第{index}张 / {Path.GetFileName(selected)}";
                return;
            }
        }
        _labelSelectionHint.Text = $"当前选用：{Path.GetFileName(selected)}";
    }

    /// <summary>
    /// Moves the candidate grid into the log card in place of the log ListBox. After one move the
    /// log card no longer holds a ListBox, so a repeat call changes nothing.
    /// </summary>
    private void HostLabelSelectionInLogCard()
    {
        if (LogGroup.Content is not ListBox)
            return;
        if (CandidateGroup.Content is not Grid grid)
            return;
        // Both contents are cleared before the grid is reassigned, so it is parentless when
        // LogGroup adopts it.
        LogGroup.Content = null;
        CandidateGroup.Content = null;
        LogGroup.Content = grid;
    }

    // ═══════════ 标签设计·工具箱式表单 ═══════════
    // 复用已建的字段编辑器（_editors），按处理模式重排为卡片分组表单。
    private void LayoutLabelDesignForm()
    {
        // Without a fixed mode the form is left exactly as built.
        if (_fixedMode == null) return;

        // ① 参考度字段 → 展示值 + 滑块，与文本框双向同步
        var refEd = _editors.FirstOrDefault(e => e.Definition.Label == "参考度");
        // Keeps a slider and the "参考度" text box in sync. Text is parsed as an int and clamped to
        // 0–100. Slider values are rounded back into the text. Example: typing 150 moves the
        // slider to 100, whose ValueChanged then rewrites the box to "100". Non-numeric text
        // leaves the slider where it is.
        var refBox = refEd?.TextBox;
        if (refBox != null)
        {
            _refDegreeValueText = new TextBlock
            {
                Text = refBox.Text,
                FontSize = 12,
                Foreground = (Brush)FindResource("TechText"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2),
            };
            _refDegreeSlider = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                MinWidth = 0,
                MaxWidth = double.PositiveInfinity,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Visible,
            };
            if (int.TryParse(refBox.Text, out var refInit))
                _refDegreeSlider.Value = Math.Clamp(refInit, 0, 100);
            _refDegreeSlider.ValueChanged += (_, _) =>
            {
                _refDegreeValueText.Text = ((int)Math.Round(_refDegreeSlider.Value)).ToString();
                refBox.Text = _refDegreeValueText.Text;
            };
            refBox.TextChanged += (_, _) =>
            {
                _refDegreeValueText.Text = refBox.Text;
                if (_refDegreeSlider != null && int.TryParse(refBox.Text, out var v))
                    _refDegreeSlider.Value = Math.Clamp(v, 0, 100);
            };
            // 参考度原字段块从表单拆出，控件保留在缓存里供滑块 ↔ 文本框双向同步。
            if (refEd?.Block is StackPanel refRow)
            {
                // The original block is emptied and removed from the form, but refBox stays
                // referenced by refEd and by the handlers above, so syncing keeps working.
                if (refRow.Parent is Panel refParent) refParent.Children.Remove(refRow);
                refRow.Children.Clear();
            }
        }

        // ② 字段容器分类映射
        var blocks = _editors.ToDictionary(e => e.Definition.Label, e => new[] { e.Block }, StringComparer.Ordinal);

        // ③ 动作按钮行：取消固定宽、靠左
        if (_labelActionButtons.FirstOrDefault()?.Parent is WrapPanel actionsContainer)
        {
            actionsContainer.Width = double.NaN;
            actionsContainer.HorizontalAlignment = HorizontalAlignment.Left;
        }

        var mode = ValueOf("处理模式");
        var textureMode = mode == "瓶子优化";
        var manualLabel = mode == "手动上传标签";

        // ④ 清场，重置表单分组与动态控件引用
        FormPanel.Children.Clear();
        _labelStudioSections.Clear();
        _labelSpecModeRadios.Clear();
        _labelSingleCountInline = null;
        _labelMultiCountRow = null;
        _labelMultiCountCombo = null;
        _textureUploadGrid = null;
        _textureZoneLeft = null;
        _textureZoneRight = null;

        // ⑤ 统一字段样式
        StyleLabelStudioFields();

        // ⑥ 主网格（Wrap 双列流式）；列数切换 + 列宽变化时重排
        var primary = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        _labelStudioSections.Add(primary);
        // The primary panel's resizes feed ApplyFormColumns. Its re-entry flag keeps the widths it
        // sets from looping back.
        primary.SizeChanged += (_, _) => ApplyFormColumns();

        // Every primary child goes through MakeLabelFieldRow. Children passed without an editor
        // are added as they are.
        void AddPrimary(FrameworkElement child, FieldEditor? ed = null) => primary.Children.Add(MakeLabelFieldRow(child, ed));
        FieldEditor? FieldEd(string label) => _editors.FirstOrDefault(e => e.Definition.Label == label);

        // Three layouts follow: bottle optimisation ("瓶子优化"), manual upload ("手动上传标签"), and the
        // default AI generation.
        if (textureMode)
        {
            AddPrimary(new TextBlock { Text = "瓶子优化", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TechText"), Margin = new Thickness(0, 0, 0, 6) });
            AddPrimary(BuildTextureUploadRow(), FieldEd("老瓶或标签路径"));
            AddPrimary(BuildTextureSwitchRow());
            AddPrimary(BuildFormControl(DefOf("保存位置")), FieldEd("保存位置"));
        }
        else
        {
            // 规格标题 + 规格模式切换
            AddPrimary(new TextBlock { Text = "规格 *：", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0xD6, 0x30, 0x31)), Margin = new Thickness(0, 0, 0, 4) });
            AddPrimary(BuildSpecModeRow());

            // 紧跟规格之后放「张数」
            AddPrimary(BuildLabelMultiCountRow());

            // 规格多行
            AddPrimary(BuildFormControl(DefOf("规格多行")), FieldEd("规格多行"));

            if (manualLabel)
            {
                AddPrimary(BuildFormControl(DefOf("新瓶路径")), FieldEd("新瓶路径"));
                AddPrimary(BuildFormControl(DefOf("老瓶或标签路径")), FieldEd("老瓶或标签路径"));
                AddPrimary(BuildFormControl(DefOf("保存位置")), FieldEd("保存位置"));
            }
            else
            {
                AddPrimary(BuildFormControl(DefOf("产品名称")), FieldEd("产品名称"));
                AddPrimary(BuildFormControl(DefOf("老瓶或标签路径")), FieldEd("老瓶或标签路径"));
                var oldBottleEd = FieldEd("老瓶或标签路径");
                var oldBottleBox = oldBottleEd?.TextBox;
                if (oldBottleBox != null) oldBottleBox.TextChanged += (_, _) => UpdateDetectedContainerHint();
                AddPrimary(BuildFormControl(DefOf("新瓶路径")), FieldEd("新瓶路径"));
                AddPrimary(BuildFormControl(DefOf("风格参考图路径多行")), FieldEd("风格参考图路径多行"));
                AddPrimary(BuildBrandRow(), FieldEd("品牌名"));
                // 参考度滑块行
                AddPrimary(BuildRefDegreeRow());
            }
        }

        FormPanel.Children.Add(Card(primary));

        // ⑦ 卖点 / 参考素材（AI生成标签，跳过手动上传）
        if (LabelSellingCardVisible && !manualLabel && !textureMode)
        {
            var sellingPanel = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            _labelStudioSections.Add(sellingPanel);
            sellingPanel.SizeChanged += (_, _) => ApplyLabelStudioColumns();
            void AddSellingChild(FrameworkElement child, FieldEditor? ed = null) => sellingPanel.Children.Add(MakeLabelFieldRow(child, ed));
            var sellingEd = BuildFormControl(DefOf("卖点多行"));
            sellingEd.Tag = "studio-wide";
            var sellingFieldEd = FieldEd("卖点多行");
            // Binding Visibility to the original editor container makes the rebuilt control hide
            // whenever the original field is hidden.
            if (sellingFieldEd != null) sellingEd.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = sellingFieldEd.Container });
            AddSellingChild(sellingEd);
            if (_labelActionButtons.FirstOrDefault()?.Parent is WrapPanel sellBtnRow)
            {
                sellBtnRow.Margin = new Thickness(0, 6, 0, 0);
                sellingPanel.Children.Add(sellBtnRow);
            }
            var sellingCard = new StackPanel();
            sellingCard.Children.Add(new TextBlock { Text = "卖点 / 参考素材（可选，留空自动提取）", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TechText"), Margin = new Thickness(0, 0, 0, 6) });
            sellingCard.Children.Add(sellingPanel);
            FormPanel.Children.Add(Card(sellingCard));
        }
        else if (_labelActionButtons.FirstOrDefault()?.Parent is WrapPanel sellBtnRowOrphan)
        {
            if (sellBtnRowOrphan.Parent is Panel p) p.Children.Remove(sellBtnRowOrphan);
        }

        // ⑧ 输出设置（风格方向 + 保存位置），仅 AI 生成标签
        if (!manualLabel && !textureMode)
        {
            var outputPanel = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            _labelStudioSections.Add(outputPanel);
            outputPanel.SizeChanged += (_, _) => ApplyLabelStudioColumns();
            var styleRow = BuildOutputSettingsRow();
            styleRow.Tag = FormBlockTag;
            var styleFieldEd = FieldEd("风格方向");
            if (styleFieldEd != null) styleRow.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = styleFieldEd.Container });
            outputPanel.Children.Add(styleRow);
            var savePathRow = BuildFormControl(DefOf("保存位置"));
            savePathRow.Tag = FormBlockTag;
            var saveFieldEd = FieldEd("保存位置");
            if (saveFieldEd != null) savePathRow.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = saveFieldEd.Container });
            outputPanel.Children.Add(savePathRow);
            var outputCard = new StackPanel();
            outputCard.Children.Add(outputPanel);
            FormPanel.Children.Add(Card(outputCard));
        }

        // 瓶子优化：开关选项面板并入表单
        if (_boolOptionsPanel != null && textureMode && _boolOptionsPanel.Parent == null)
            FormPanel.Children.Add(_boolOptionsPanel);

        // ⑨ 模式/动作分组（旧「处理模式 / 动作」标题保留在卡片外）
        if (blocks.TryGetValue("处理模式", out var modeBlocks))
            foreach (var c in modeBlocks) { DetachLabelPart(c as FrameworkElement); FormPanel.Children.Add(c); }
        if (blocks.TryGetValue("动作", out var actionBlocks))
            foreach (var c in actionBlocks) { DetachLabelPart(c as FrameworkElement); FormPanel.Children.Add(c); }

        // The spec hint text is set on every layout, after the row's tooltip was already taken
        // from it.
        var specHint = _editors.FirstOrDefault(e => e.Definition.Label == "规格多行")?.Hint;
        if (specHint != null) specHint.Text = "如 1500ML（含单位；不同容量按行分别填写）";

        // ⑩ 开关选项面板跟随首个复选框字段的可见性
        var displayShowEd = _editors.FirstOrDefault(e => e.CheckBox != null);
        if (_boolOptionsPanel != null && displayShowEd != null)
            _boolOptionsPanel.Visibility = displayShowEd.Container.Visibility == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;

        // 运行按钮移到左侧表单；贴瓶按钮补进表单。
        ReparentRunButtonsToLeftForm();
        // The paste button is added only when unparented, so a repeat layout never adds it twice.
        if (_labelPasteButton != null && _labelPasteButton.Parent == null)
            FormPanel.Children.Add(_labelPasteButton);

        // The ready flag is set before the three calls below, so chrome, column sizing and button
        // state all run against the finished studio layout.
        _labelStudioReady = true;
        ApplyLabelStudioChrome();
        ApplyFormColumns();
        ApplyLabelActionState();
    }

}
