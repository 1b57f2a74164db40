/*
 * Builds one task page for a PageDef. The constructor first wires the named XAML controls: preview
 * placeholders and bindings, log lists, timers, and mouse and keyboard handlers. It then takes one
 * of two paths. For a top-level page whose kind has sub-modes, BuildSubPages turns the page into a
 * tabbed host. Otherwise the page builds its own form and applies layout for its kind. Sub-pages
 * are further TaskPageView instances built with a fixed mode, cached by mode and swapped into a
 * ContentControl that takes TaskContent's place. SetKernel pushes a new kernel down to every
 * cached sub-page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using ObneTec.Client.Services;
using System.Text.Json;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    /// <summary>
    /// Each page instance, including each cached sub-page, gets its own executor.
    /// </summary>
    private readonly NativeTaskExecutor _executor = new();
    private readonly List<FieldEditor> _editors = new();
    private readonly ObservableCollection<string> _logs = new();
    private bool _logAutoScroll = true;
    private double _explicitProgress = -1;
    private string _statusPrefix = "正在处理…";
    private string _lastText = "";
    private string _lastOutDir = "";

    /// <summary>
    /// Starts as an empty array rather than null, so code reading it can skip null checks.
    /// </summary>
    private string[] _resultImages = Array.Empty<string>();
    private readonly List<ImageViewerWindow> _resultViewers = new();
    private readonly List<string> _liveResultImages = new();
    private string _detailTaskDir = "";   // 当次详情换瓶的输出子目录
    private DateTime _detailRunStartUtc = DateTime.MinValue;
    /// <summary>
    /// Keys are case-insensitive, so candidate names that differ only in letter case share one
    /// capacity entry.
    /// </summary>
    private readonly Dictionary<string, string> _candidateCapacities = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _completedCandidateNames = new();
    // ── prompt_gen 拼接式 Prompt Gen ──
    private readonly List<PromptSegment> _segments = new();
    private int _genPending = -1;
    private int _genCompletedJobs = -1;
    /// <summary>
    /// Keys are compared ordinally, so notes are looked up by exact, case-sensitive name.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _fakeFieldNotes = new(StringComparer.Ordinal);

    private readonly List<Rect> _selections = new();
    private readonly List<Rectangle> _selectionMarks = new();
    private List<Button> _labelActionButtons = new();
    private List<TextBox> _labelCapacityBoxes = new();
    private List<FrameworkElement> _labelCapacityRows = new();
    private readonly List<WrapPanel> _labelStudioSections = new();
    private readonly List<RadioButton> _labelSpecModeRadios = new();
    /// <summary>
    /// Path membership ignores case, while the set on the next line matches keys exactly.
    /// </summary>
    private HashSet<string> _candidatePaths = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _v1Hidden = new(StringComparer.Ordinal);
    private bool _templateOptionsDirty = true;
    private GalleryLayout _galleryLayout = GalleryLayout.Wrap;
    private bool _previewEnabled = true;                        // 预览模块开关
    private double _previewFixedHeight = double.NaN;            // 固定预览高度（NaN=随窗口）

    private string _unknownOutcomeAction = "";
    private DateTime _lastBrowseCloseUtc = DateTime.MinValue;
    /// <summary>
    /// Sub-page cache keyed by mode key. SelectSubMode in BuildSubPages fills it lazily, and
    /// SetKernel walks it.
    /// </summary>
    private readonly Dictionary<string, TaskPageView> _subPagesByMode = new();

    /// <summary>
    /// fixedMode is null for a top-level page. SelectSubMode passes a mode here, which makes the
    /// new instance skip BuildSubPages and build its own form.
    /// </summary>
    private TaskPageView(KernelClient kernel, PageDef def, string? fixedMode)
    {
        // Must run before anything below touches a named control such as PreviewButtonBar or
        // PreviewHost.
        InitializeComponent();
        // PreviewButtonBar - IsVisibleChanged/SizeChanged 监听 + 初始调用。
        // 必须在 InitializeComponent() 之后 wire（名字才可解析）。
        PreviewButtonBar.IsVisibleChanged += (_, _) => SyncPreviewButtonBarClearance();
        PreviewButtonBar.SizeChanged += (_, _) => SyncPreviewButtonBarClearance();
        // Runs once up front so the clearance is right before any visibility or size event has
        // fired.
        SyncPreviewButtonBarClearance();
        // "等待生成…" 占位文字：按预览图 Source 切换显示。
        var emptyHint = new TextBlock
        {
            Text = "等待生成...",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(131, 153, 143)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // The converter turns PreviewImage.Source into a visibility for the hint. The hint is
        // inserted at index 0 so it is drawn beneath the image. It is not hit-testable, so it
        // never takes the drag that draws a selection.
        emptyHint.SetBinding(UIElement.VisibilityProperty,
            new Binding("Source") { Source = PreviewImage, Converter = new LabelEmptyPreviewConverter() });
        PreviewHost.Children.Insert(0, emptyHint);
        // Live预览空图占位
        LivePreviewEmpty.SetBinding(UIElement.VisibilityProperty,
            new Binding("Source") { Source = LivePreviewImage, Converter = new LabelEmptyPreviewConverter() });
        FormPanel.SizeChanged += (_, _) => { ApplyFormColumns(); };
        // Recomputes the preview image's MaxHeight whenever either the row's ActualHeight or the
        // image's Margin changes.
        var multiMax = new MultiBinding { Converter = new PreviewMaxHeightConverter() };
        multiMax.Bindings.Add(new Binding { Source = PreviewImageRow, Path = new PropertyPath(nameof(System.Windows.FrameworkElement.ActualHeight)) });
        multiMax.Bindings.Add(new Binding { Source = PreviewImage, Path = new PropertyPath(nameof(System.Windows.FrameworkElement.Margin)) });
        PreviewImage.SetBinding(FrameworkElement.MaxHeightProperty, multiMax);
        _kernel = kernel;
        _def = def;
        _uiKind = def.Kind;
        BtnRefreshOptions.Visibility = HasDynamicOptions ? Visibility.Visible : Visibility.Collapsed;
        // label_design：拓宽右栏，左右两栏宽度接近
        if (def.Kind == "label_design" && TaskContent != null)
        {
            // Columns 0 and 2 get star widths of 1.08 to 1, so the two side columns come out
            // almost equal. The MinWidth values stop either one from collapsing.
            TaskContent.ColumnDefinitions[0].Width = new GridLength(1.08, GridUnitType.Star);
            TaskContent.ColumnDefinitions[0].MinWidth = 360;
            TaskContent.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            TaskContent.ColumnDefinitions[2].MinWidth = 380;
        }
        // prompt_gen：右栏宽度为左栏两倍
        if (def.Kind == "prompt_gen" && TaskContent != null)
        {
            // A star ratio of 1 to 2. For example, 900 px shared by the two columns gives 300 px
            // on the left and 600 px on the right.
            TaskContent.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            TaskContent.ColumnDefinitions[2].Width = new GridLength(2, GridUnitType.Star);
            TaskContent.ColumnDefinitions[2].MinWidth = 380;
        }

        TxtIcon.Text = def.Icon;
        TxtTitle.Text = def.Title;
        TxtDesc.Text = PageDescription;
        // Both log lists share the one _logs collection, so every log line appears in both places.
        LogList.ItemsSource = _logs;
        LogListLeft.ItemsSource = _logs;
        // Both timers are created disabled at Background priority, so they tick only after code
        // elsewhere starts them.
        _logScrollTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5), IsEnabled = false };
        _logScrollTimer.Tick += LogScrollTimer_Tick;
        _progressTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500), IsEnabled = false };
        _progressTimer.Tick += (_, _) => UpdateProgressDisplay(false);
        // The inner ScrollViewer comes from the list's template and can only be found once the
        // list has loaded, which is why the handler is attached in Loaded. Both lists share one
        // scroll handler.
        LogList.Loaded += (_, _) => { var sv = GetDescendantScrollViewer(LogList); if (sv != null) sv.ScrollChanged += LogScrollViewer_ScrollChanged; };
        LogListLeft.Loaded += (_, _) => { var sv = GetDescendantScrollViewer(LogListLeft); if (sv != null) sv.ScrollChanged += LogScrollViewer_ScrollChanged; };
        // A host page returns here. It never builds a form, selection handlers, a SizeChanged
        // layout handler, run-button text or the Loaded refresh below; each sub-page does all of
        // that for itself.
        if (fixedMode == null && BuildSubPages(def))
            return;                      // Kind has a submenu - sub-pages handle their own form
        _fixedMode = fixedMode;
        // _fixedMode is assigned just before this call so the form is built knowing its mode.
        BuildForm();
        // 只读参数（坐标框选等）：引导用户在预览图上框选。
        foreach (var e in _editors)
            if (e.Definition.Label is "框选区域" or "产品框选" && e.TextBox != null)
            {
                // These two fields only hold coordinates, which are filled in by dragging on the
                // preview, so typing into them is blocked.
                e.TextBox.IsReadOnly = true;
                e.TextBox.ToolTip = "无需手动填写：选图后在右侧预览图上拖拽画框，坐标自动生成。";
            }
        // 运行/确认提交期间的保护：清理按钮 + 画框按钮跟面板 IsEnabled 连动。
        foreach (var b in new[] { BtnClearResult, BtnClearGallery, BtnClearSelection, BtnUndoSelection })
        {
            // The clear and selection buttons follow FormPanel.IsEnabled through a binding.
            // ShowOnDisabled keeps the tooltip visible, so it can explain why a button is greyed
            // out.
            b.SetBinding(IsEnabledProperty, new Binding("IsEnabled") { Source = FormPanel });
            b.ToolTip = "运行或确认提交期间不可清空 / 修改；不删除原文件。";
            ToolTipService.SetShowOnDisabled(b, true);
        }
        SelectionCanvas.SetBinding(IsEnabledProperty, new Binding("IsEnabled") { Source = FormPanel });

        // 选择态：PreviewHost 鼠标事件
        PreviewHost.PreviewMouseLeftButtonDown += PreviewHost_SelectionMouseDown;
        PreviewHost.PreviewMouseMove += PreviewHost_SelectionMouseMove;
        PreviewHost.PreviewMouseLeftButtonUp += PreviewHost_SelectionMouseUp;

        // 表单 + 结果区都可能是可滚动容器，滚轮先给自己，滚到边界再传给外层。
        AttachWheelRouting(FormScroller);
        AttachWheelRouting(ResultScroller);

        // 文本工作流（prompt_opt / prompt_gen）：结果区改为文本布局。
        if (IsTextOnlyPage)
            ConfigureTextResultLayout();
        else
        {
        // 窗口高度变化时切换紧凑布局。
        SizeChanged += (_, args) =>
        {
            // Once the fake-image V1 form is ready, this path takes over. It uses a fixed 650 px
            // threshold and re-applies that form on every resize.
            if (_fakeV1Ready)
            {
                _compactLayout = args.NewSize.Height < 650;
                ApplyFakeImageV1Form();
                return;
            }
            // detail_replace turns compact below 650 px and every other kind below 700 px. For
            // example, a whitebg page at 680 px tall wants compact, while a detail_replace page at
            // the same height does not.
            bool wantCompact = args.NewSize.Height < (_uiKind == "detail_replace" ? 650 : 700);
            if (_logOnLeft)
            {
                // With the log on the left, the result layout is rebuilt only when the compact
                // state flips. Otherwise only the detail V1 form is refreshed, if it is ready.
                if (wantCompact == _compactLayout)
                {
                    if (_detailV1Ready) ApplyDetailReplaceV1Form();
                    return;
                }
                _compactLayout = wantCompact;
                ApplyResultLayout();
                return;
            }
            PreviewHost.Height = _previewStretches ? double.NaN
                : (double.IsNaN(_previewFixedHeight)
                    ? (args.NewSize.Height < 760 ? 240 : 320)
                    : (_compactLayout ? 200 : _previewFixedHeight));
            if (wantCompact == _compactLayout) return;
            _compactLayout = wantCompact;
            ApplyResultLayout();
        };
        }

        // 选择态：点击预览区后聚焦，以接收按键
        PreviewHost.Focusable = true;
        // Added after the selection handler on the same event, so it runs second. Focus lets
        // PreviewHost receive the KeyDown events handled on the next line.
        PreviewHost.PreviewMouseLeftButtonDown += (_, _) => PreviewHost.Focus();
        PreviewHost.KeyDown += PreviewHost_KeyDown;

        // The button text is chosen by page kind. For detail_replace, the copy-only mode gets its
        // own label.
        BtnRun.Content = _uiKind switch
        {
            "whitebg" => "开始抠图",
            "wmrm" => "开始去除水印",
            "detail_replace" => fixedMode == "仅复制全部" ? "复制全部" : "开始批量换瓶",
            "detail_design" => "开始设计详情页",
            "label_design" => "执行当前步骤",
            "prod_replace" => "开始替换出图",
            "fakeimg" => "开始出图",
            "pdd_move" => "开始搬家",
            "prompt_gen" => "生成",
            "prompt_reverse" => "开始反推",
            "prompt_opt" => "开始优化",
            "doubao_wm" => "解析并下载",
            _ => "执行任务",
        };
        BtnCancel.Content = "停止";

        if (fixedMode != null)
        {
            // 固定处理模式：隐藏标题整行（TxtIcon → 外层面板），
            // 并选定、隐藏处理模式字段。
            ((System.Windows.FrameworkElement)((System.Windows.FrameworkElement)TxtIcon.Parent).Parent).Visibility = System.Windows.Visibility.Collapsed;
            // The mode field's label depends on the kind. fixedMode must equal one of that combo
            // box's items for the selection to take. If no editor carries the label, nothing is
            // selected or hidden.
            var modeLabel = _uiKind switch { "fakeimg" => "模式", "prompt_opt" => "优化模式", _ => "处理模式" };
            var modeEd = System.Linq.Enumerable.FirstOrDefault(_editors, e => e.Definition.Label == modeLabel);
            if (modeEd != null)
            {
                if (modeEd.ComboBox != null) modeEd.ComboBox.SelectedItem = fixedMode;
                modeEd.Container.Visibility = System.Windows.Visibility.Collapsed;
                modeEd.Label.Visibility = System.Windows.Visibility.Collapsed;
                if (modeEd.Hint != null) modeEd.Hint.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        // The general result layout comes first, then any kind-specific form. RefreshDependencies
        // runs between them, and the fake-image, detail_replace and detail_design forms are
        // applied after it.
        ApplyResultLayout();
        if (_uiKind == "label_design") { BuildLabelActions(); LayoutLabelDesignForm(); }
        else if (_uiKind != "fakeimg") ApplyV1Layout(_uiKind, _fixedMode);
        if (_uiKind == "prod_replace") ApplyProdReplaceV1Form();
        if (_uiKind == "doubao_wm") ApplyDoubaoV1Form();
        RefreshDependencies();
        if (_uiKind == "fakeimg") ApplyFakeImageV1Form();
        if (_uiKind == "detail_replace")
        {
            ApplyDetailReplaceV1Form();
            SyncRandomDeliveryState();
        }
        if (_uiKind == "detail_design")
        {
            ApplyDetailDesignV1Form();
            SyncRandomDeliveryState();
        }
        ApplyPromptOptWideLayout();
        // WPF raises Loaded each time the control enters the visual tree again. So when a cached
        // sub-page is swapped back into the host, dependencies, mode state and remote options are
        // refreshed once more.
        Loaded += async (_, _) =>
        {
            RefreshDependencies();
            if (_uiKind == "detail_replace")
            {
                ApplyDetailReplaceV1ModeCombo();
                SyncRandomDeliveryState();
            }
            if (_uiKind == "detail_design")
            {
                ApplyDetailDesignV1Form();
                SyncRandomDeliveryState();
            }
            if (HasDynamicOptions) await RefreshRemoteOptionsAsync(false);
        };
    }

    /// <summary>
    /// Returns false, leaving the layout untouched, when the kind has no sub-modes. Otherwise it
    /// builds the host and its tab buttons and returns true. In each pair, the first item is the
    /// mode key passed to the sub-page and the second is the button text. For prompt_opt the button
    /// text is longer than the key.
    /// </summary>
    private bool BuildSubPages(PageDef def)
    {
        // Tag-set pages reuse their submenu row: one sub-page per tag, swapped into a content host.
        var subsets = def.Kind switch
        {
            "fakeimg" => new[] { ("hitcopy", "爆款图模仿"), ("variant", "差异化裂变"), ("pain", "痛点放大高点击"), ("o2o", "一比一模仿爆款图") },
            "label_design" => new[] { ("AI生成标签", "AI生成标签"), ("手动上传标签", "手动上传标签"), ("瓶子优化", "瓶子优化") },
            "detail_replace" => new[] { ("智能换瓶", "智能换瓶"), ("全部换瓶", "全部换瓶"), ("仅复制全部", "仅复制全部") },
            "prompt_opt" => new[] { ("用户提示词", "用户提示词（单次任务/对话/报告）"), ("系统提示词", "系统提示词（Agent/角色底座）"), ("图像提示词", "图像提示词（文生图/图生图 · 中英双语）") },
            _ => Array.Empty<(string, string)>(),
        };
        if (subsets.Length == 0)
            return false;
        var host = new ContentControl();
        // The cast requires TaskContent's parent to be a Panel. Removing TaskContent means the
        // host page's own form area is never shown; the host takes its place in row 1.
        var hostParent = (Panel)TaskContent.Parent;
        hostParent.Children.Remove(TaskContent);
        Grid.SetRow(host, 1);
        hostParent.Children.Add(host);
        SubMenuPanel.Visibility = Visibility.Visible;
        var pages = _subPagesByMode;
        var buttons = new Dictionary<string, Button>();

        // Creates the page for a mode on first use and reuses it afterwards, then restyles every
        // button so only the chosen one is active. A TryFindResource miss gives a null style.
        void SelectSubMode(string mode)
        {
            if (!pages.TryGetValue(mode, out var page))
            {
                // The new page receives the host's current _kernel, the same def and the mode.
                // Because its mode is non-null, its constructor does not recurse into
                // BuildSubPages.
                pages[mode] = page = new TaskPageView(_kernel, def, mode);
                // detail_replace hides this menu; its in-form mode box switches pages through the host.
                if (def.Kind == "detail_replace") page.ConfigureDetailModeSwitch(SelectSubMode, mode);
            }
            host.Content = page;
            foreach (var (m, b) in buttons)
                b.Style = TryFindResource(m == mode ? "TechChipTabActive" : "TechChipTab") as Style;
        }

        foreach (var (mode, label) in subsets)
        {
            var btn = new Button
            {
                Content = label,
                MinWidth = 120,
                Height = 36,
                Margin = new Thickness(0, 0, 8, 6),
                FontSize = 13,
                Padding = new Thickness(10, 4, 10, 4),
                Style = (Style)FindResource("TechChipTab"),
            };
            var m = mode;
            btn.Click += (_, _) => SelectSubMode(m);
            buttons[mode] = btn;
            SubMenuPanel.Children.Add(btn);
        }
        // 仿图出图 V1：子菜单按钮移入一个 Grid 容器，按钮拉伸、文字居中换行。
        if (_def.Kind == "fakeimg")
        {
            ApplyFakeImageV1Header("仿图出图");
            _fakeModeGrid = new Grid { Name = "FakeImageModeGrid" };
            var modeButtons = SubMenuPanel.Children.OfType<Button>().ToArray();
            SubMenuPanel.Children.Clear();
            foreach (var btn in modeButtons)
            {
                btn.MinWidth = 0;
                btn.HorizontalAlignment = HorizontalAlignment.Stretch;
                btn.Margin = new Thickness(3, 2, 3, 2);
                btn.Content = new TextBlock
                {
                    Text = btn.Content as string ?? "",
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                };
                _fakeModeGrid.Children.Add(btn);
            }
            SubMenuPanel.Children.Add(_fakeModeGrid);
            SubMenuPanel.SizeChanged += (_, _) => SizeFakeImageV1Modes();
            SizeChanged += (_, _) => SizeFakeImageV1Modes();
            SizeFakeImageV1Modes();
        }
        // Runs after every button exists, so the first mode's button gets the active style and its
        // page becomes the initial content.
        SelectSubMode(subsets[0].Item1);
        // detail_replace：V1 风格的顶部标题，隐藏图标、子菜单与简介。
        if (_def.Kind == "detail_replace")
        {
            TxtIcon.Visibility = System.Windows.Visibility.Collapsed;
            SubMenuPanel.Visibility = System.Windows.Visibility.Collapsed;
            TxtTitle.Text = DetailReplaceV1Title;
            if (TxtTitle.Parent is FrameworkElement titleContainer)
            {
                titleContainer.HorizontalAlignment = HorizontalAlignment.Center;
                titleContainer.Margin = new Thickness(0);
            }
            TxtDesc.Text = DetailReplaceV1Description;
            TxtDesc.Visibility = System.Windows.Visibility.Collapsed;
        }
        // label_design：标题与模式按钮合并为一行，下方加分隔线。
        if (_def.Kind == "label_design")
        {
            var titleContainer = TxtIcon.Parent as StackPanel;
            // Only when the title sits in a StackPanel inside another StackPanel is anything
            // rearranged; otherwise the icon and description stay visible.
            if (titleContainer != null && titleContainer.Parent is StackPanel outerPanel)
            {
                // 隐藏图标与简介
                TxtIcon.Visibility = System.Windows.Visibility.Collapsed;
                TxtDesc.Visibility = System.Windows.Visibility.Collapsed;
                outerPanel.Children.Remove(titleContainer);
                outerPanel.Children.Remove(SubMenuPanel);
                outerPanel.Margin = new Thickness(0, 0, 0, 10);
                titleContainer.HorizontalAlignment = HorizontalAlignment.Center;
                titleContainer.VerticalAlignment = VerticalAlignment.Center;
                titleContainer.Margin = new Thickness(0, 0, 0, 0);
                var modeLabel = new System.Windows.Controls.TextBlock
                {
                    Text = "模式：",
                    Style = (System.Windows.Style)FindResource("TechFieldLabel"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                // The "mode" label becomes the first child of the sub-menu, so it is counted in
                // the spacer's width sum below.
                SubMenuPanel.Children.Insert(0, modeLabel);
                SubMenuPanel.HorizontalAlignment = HorizontalAlignment.Right;
                SubMenuPanel.VerticalAlignment = VerticalAlignment.Center;
                SubMenuPanel.Margin = new Thickness(0, 0, 0, 0);
                // 紧凑的模式按钮
                foreach (var b in SubMenuPanel.Children.OfType<System.Windows.Controls.Button>())
                {
                    b.MinWidth = 0;
                    b.Height = 32;
                    b.FontSize = 12.5;
                    b.Padding = new Thickness(12, 4, 12, 4);
                    b.Margin = new Thickness(0, 0, 8, 0);
                }
                // 新建容器
                var dockGrid = new System.Windows.Controls.Grid();
                dockGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                dockGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                dockGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                dockGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                dockGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                var spacer = new System.Windows.Controls.Border { Width = 0 };
                SubMenuPanel.SizeChanged += (_, _) =>
                {
                    // The spacer width is the sub-menu's spare width: its ActualWidth minus its
                    // children's desired widths, floored at 0. For example, 400 px of width
                    // holding 360 px of content gives a 40 px spacer.
                    spacer.Width = System.Math.Max(0, (SubMenuPanel.ActualWidth - System.Linq.Enumerable.Sum(SubMenuPanel.Children.OfType<System.Windows.UIElement>(), e => e.DesiredSize.Width)));
                };
                // The spacer sits in auto column 0, the title in the star column 1 and the
                // sub-menu in auto column 2.
                System.Windows.Controls.Grid.SetColumn(spacer, 0);
                System.Windows.Controls.Grid.SetColumn(titleContainer, 1);
                System.Windows.Controls.Grid.SetColumn(SubMenuPanel, 2);
                dockGrid.Children.Add(spacer);
                dockGrid.Children.Add(titleContainer);
                dockGrid.Children.Add(SubMenuPanel);
                // 底部分隔线
                var br = new System.Windows.Controls.Border { Height = 1, Background = (System.Windows.Media.Brush)FindResource("TechLine"), Margin = new Thickness(0, 10, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
                // The separator line sits in row 1 and spans all three columns beneath the title
                // and the buttons.
                System.Windows.Controls.Grid.SetRow(br, 1);
                System.Windows.Controls.Grid.SetColumn(br, 0);
                System.Windows.Controls.Grid.SetColumnSpan(br, 3);
                dockGrid.Children.Add(br);
                // 插入原标题所在位置（index 0）
                outerPanel.Children.Insert(0, dockGrid);
            }
        }
        return true;
    }

    /// <summary>
    /// Pages already in the cache get the kernel recursively. Pages not yet created pick it up at
    /// creation, because SelectSubMode passes _kernel.
    /// </summary>
    public void SetKernel(KernelClient kernel)
    {
        _kernel = kernel;
        foreach (var subPage in _subPagesByMode.Values)
            subPage.SetKernel(kernel);
        TxtDesc.Text = PageDescription;
    }

    /// <summary>
    /// These two kinds take the text-result layout in the constructor instead of the image preview
    /// layout.
    /// </summary>
    private bool IsTextOnlyPage => _uiKind is "prompt_opt" or "prompt_gen";
    /// <summary>
    /// prompt_opt always shows this fixed description, describing its three modes. Every other kind
    /// shows its PageDef's Desc.
    /// </summary>
    private string PageDescription => _uiKind == "prompt_opt"
        ? "用户提示词：单次任务、对话与报告；系统提示词：Agent与角色底座；图像提示词：文生图/图生图的中英双语描述。三种优化均输出文本，不生成图片。"
        : _def.Desc;
}
