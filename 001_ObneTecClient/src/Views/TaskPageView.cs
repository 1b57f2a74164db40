/*
 * Holds the state of a WPF page that runs the task described by a PageDef through a KernelClient.
 * The state covers run control (a cancellation source, the running Task, two generation counters),
 * two dispatcher timers and a stopwatch for log scrolling and progress, preview and selection
 * geometry, and references to controls for several layout variants. Two native imports are
 * declared: the shell's SHCreateItemFromParsingName, which yields an IShellItemImageFactory for a
 * path, and GDI's DeleteObject, which frees GDI handles such as the bitmaps that factory returns.
 * LatestErrorLine turns the log into one short line for display by finding the first entry that
 * contains a failure keyword.
 */
using ObneTec.Client.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using System.Text.Json;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using HandyControl.Controls;
using Clipboard = System.Windows.Clipboard;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Slider = System.Windows.Controls.Slider;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace ObneTec.Client.Views
{
    public partial class TaskPageView : UserControl
    {
        /// <summary>
        /// Readonly, so it is set only in a constructor and the page keeps the same definition for
        /// its whole lifetime.
        /// </summary>
        private readonly PageDef _def;
        private readonly string _uiKind;
        private KernelClient? _kernel;
        private CancellationTokenSource? _cts;
        private Task? _runningTask;
        private bool _running;
        private bool _confirmingRun;
        private long _runGeneration;
        private long _activeRunGeneration;
        /// <summary>
        /// Both timers are readonly, so the timer objects themselves are created once, in a
        /// constructor, and never replaced.
        /// </summary>
        private readonly DispatcherTimer _logScrollTimer;
        private readonly DispatcherTimer _progressTimer;
        private Stopwatch? _progressClock;
        private double _phaseFloor;
        private bool _compactLayout;
        private bool _flexPreview;
        private bool _previewStretches;
        private bool _useCandidateSidebar;
        private const double SidebarWidth = 138;
        private const string PreviewGroupCaption = "手动预览 / 框选";
        private const string WhiteBackgroundPreviewCaption = "手动预览";
        private string? _previewPath;
        private Point? _selectionStart;
        /// <summary>
        /// Until it is assigned, this holds the zero-size rect at (0,0), not Rect.Empty, whose
        /// width is negative infinity.
        /// </summary>
        private Rect _imageDisplayRect;
        private Rectangle? _selectionShape;
        private Button? _labelPasteButton;
        private bool _labelPasteTurn;
        private const string PasteStepCaption = "贴瓶出成品";
        private const string PasteStepAction = "确认选稿并贴瓶";
        private TextBox? _labelSingleCapacity;
        private FrameworkElement? _labelSingleCapacityHost;
        private Grid? _labelCapacityGrid;
        private bool _refreshingDependencies;
        private bool _syncingLabelCapacities;
        private IReadOnlyDictionary<string, string>? _activeLabelFields;
        private bool _autoSelectedCandidate;
        private TextBlock? _labelExplanation;
        private TextBlock? _labelSelectionHint;
        private Grid? _textureUploadGrid;
        private FrameworkElement? _textureZoneLeft;
        private FrameworkElement? _textureZoneRight;
        private TextBlock? _labelLiveStatus;
        private bool _labelStudioReady;
        private CancellationTokenSource? _labelAutoDetectCts;
        private int _labelAutoDetectRunningFlag;
        private Slider? _refDegreeSlider;
        private TextBlock? _refDegreeValueText;
        private TextBlock? _refDegreeCaption;
        private FrameworkElement? _refDegreeRow;
        private FrameworkElement? _labelSingleCountInline;
        private ComboBox? _labelMultiCountCombo;
        private FrameworkElement? _labelMultiCountRow;
        private bool _syncingMultiCount;
        private bool _labelPreviewButtonsWired;
        private const string LabelSelectionCardHeader = "标签选择（点选要贴瓶的标签）";
        private bool _syncingRefDegree;
        private bool _syncingRandomDelivery;
        private WrapPanel? _boolOptionsPanel;
        private bool _receivingLabelFeedback;
        private bool _logOnLeft;
        private SizeChangedEventHandler? _squarePreviewHandler;
        private bool _refreshingOptions;
        private bool _applyingOptions;
        private TextBlock? _optionsRefreshStatus;
        private Button? _inlineOpenOut;
        private Button? _inlineRedoFailed;
        private IReadOnlyDictionary<string, string>? _pendingFieldsOverride;
        private NativeRetryStore.PendingRun? _redoSource;
        private BusinessConfiguration? _remoteSnapshot;
        private NativeTemplateLibrarySnapshot? _templateSnapshot;
        private NativeTemplateLibraryOptions? _templateOptions;
        private long _templateLoadedAt;
        private int _galleryColumns;
        private bool _openOutPersistent;
        private bool _useResultTabs;
        private bool _logFixed;
        private TabControl? _resultTabs;
        private StackPanel? _segmentHost;
        private TextBlock? _prodReplaceTitle;
        private SizeChangedEventHandler? _prodButtonsSizer;
        private const double V1LabelColumnWidth = 84;
        private const string LabelLeftRowTag = "label-left-row";
        private TextBlock? _genStatsText; private int _genDelivered; private string? _fixedMode;
        private TextBlock? _mainImageTitle; private SizeChangedEventHandler? _mainButtonsSizer; private string? _livePreviewPath;
        private bool _fakeV1Ready;
        private Grid? _fakeModeGrid;
        private Grid? _fakeFormGrid;
        private Grid? _fakeUploadGrid;
        private Grid? _fakeResultRows;
        private Grid? _fakeTools;
        private StackPanel? _fakeStatus;
        private TextBlock? _fakeResultTitle;
        private ProgressBar? _fakeProgress;
        private bool _prodV1Ready;
        private bool _detailV1Ready;
        private bool _detailDesignV1Ready;
        private TextBlock? _detailResultTitle;
        private SizeChangedEventHandler? _detailButtonsSizer;
        private ComboBox? _detailModeCombo;
        private StackPanel? _detailModeRow;
        private Action<string>? _detailModeSwitch;
        private string? _detailCurrentMode;
        private bool _syncingDetailMode;
        private FrameworkElement? _detailProductBRow;
        private StackPanel? _detailConcurrencyRow;
        private const string DetailReplaceV1Title = "详情页生成（批量换瓶 · 原图尺寸 1:1）";
        private const string DetailReplaceV1Description = "选品牌 + 产品图 + 一批详情页场景图，批量换瓶；默认按原图尺寸 1:1\n输出，导出文件名沿用场景图原名（不改名）";
        private const string DetailRdBoxTitle = "随机发货图上传";
        private const string DetailDesignTitle = "详情页设计（按参考页重画 · 原图比例）";
        private const double DetailDescWrapWidth = 720;
        private const string DetailRdBoxTag = "detail-v1-rd-box";
        private const string DetailActionRowTag = "detail-v1-action-row";
        private const string DetailConcurrencyRowTag = "detail-v1-concurrency";
        private const string FormBlockTag = "field-block";
        private const string StudioCardTag = "studio-card";
        private bool _applyingFormColumns;
        /// <summary>
        /// WPF accepts a SharedSizeGroup name only if it uses letters, digits and underscores and
        /// does not start with a digit. This value meets that rule.
        /// </summary>
        private const string FieldLabelSharedSizeGroup = "TaskFieldLabel";
        private const double TextureZoneGap = 40;
        private const string ProdReplaceV1Title = "产品图替换（图生图 · 高质量）";
        private const string ProdReplaceV1Description = "点击下方虚线框选择产品透明图与场景主图，一键换瓶出图；上传图与结果图均可点击放大查看，结果图下方带下载按钮";
        private const string ProdActionRowTag = "prod-v1-action-row";
        private const string ProdConcurrencyRowTag = "prod-v1-concurrency";
        private bool _doubaoV1Ready;
        private const string DoubaoRowTag = "doubao-v1-row";
        private StackPanel? _doubaoResultTools;
        private const string DoubaoV1Title = "豆包分享链接去水印下载";
        private const string DoubaoV1Description = "豆包里点「分享 → 复制链接」，整段粘贴进来即可（自动从中提取链接，带中文文案也没关系）";
        private const string DetailRdProductBTag = "detail-v1-rd-productb";
        private const double CapacityColumnWidth = 240;
        private bool _lastOutcomeUnknown;
        /// <summary>
        /// An upper bound of 256 entries.
        /// </summary>
        private const int ThumbCacheLimit = 256;
        private const long InlineThumbBudgetMs = 60;
        /// <summary>
        /// 262144 bytes is 256 × 1024, so the limit is 256 KiB.
        /// </summary>
        private const long InlineThumbMaxBytes = 262144;
        private bool _framingActive;
        private Brush? _previewBorderBrushBackup;
        /// <summary>
        /// The default Thickness is zero on all four sides until a value is stored here.
        /// </summary>
        private Thickness _previewBorderThicknessBackup;

        /// <summary>
        /// With PreserveSig = false, a failing HRESULT is raised as an exception rather than
        /// returned. CharSet.Unicode marshals the path as a UTF-16 string. riid names the interface
        /// being requested, and pbc is a bind-context pointer that may be zero for none.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string pszPath, nint pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

        /// <summary>
        /// A GDI handle is released once with this call. After that the handle is invalid and must
        /// not be used or deleted again.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(nint hObject);

        /// <summary>
        /// Returns the first log entry that matches a failure keyword, trimmed and capped for
        /// display, or an empty string when nothing matches.
        /// </summary>
        private string LatestErrorLine()
        {
            // Only the first 80 entries, in _logs enumeration order, are searched. A matching
            // entry beyond that point is never reported.
            foreach (var line in _logs.Take(80))
            {
                // string.Contains is ordinal and case-sensitive, so each keyword must appear
                // exactly as written. "HTTP " carries a trailing space, so it matches text like
                // "HTTP 500" but not "HTTPS". The chain of || stops at the first keyword found.
                if (line.Contains("失败") || line.Contains("错误") || line.Contains("异常") || line.Contains("未登录") || line.Contains("超时") || line.Contains("拒绝") || line.Contains("尚未退出") || line.Contains("不可用") || line.Contains("HTTP ") || line.Contains("不会自动重发") || line.Contains("非 JSON") || line.Contains("网络连接失败") || line.Contains("结果未知"))
                {
                    // Trimming happens before the length check, so leading and trailing whitespace
                    // does not count toward the cap.
                    var t = line.Trim();
                    // Example: a trimmed line of 200 characters keeps its first 140, plus "…",
                    // giving 141 characters. A line of exactly 140 characters is returned
                    // unchanged.
                    return t.Length > 140 ? t[..140] + "…" : t;
                }
            }
            // Returned both for an empty log and when none of the scanned entries matches, so
            // callers get "" rather than null.
            return "";
        }

        /// <summary>
        /// True while either flag is set, so a pending confirmation counts as busy just like a run
        /// in progress.
        /// </summary>
        private bool IsBusy => _running || _confirmingRun;
        /// <summary>
        /// The `is ... or ...` pattern compares exact, case-sensitive string constants. A null key
        /// matches none of them and yields false.
        /// </summary>
        private static bool IsRemoteOptionsKey(string? key) => key is "formulas" or "dialect_options" or "liquid_options" or "role_options";
        /// <summary>
        /// True as soon as any field uses one of the four remote option keys or "template_styles".
        /// A page with no fields gives false.
        /// </summary>
        private bool HasDynamicOptions => _def.Fields.Any(f => IsRemoteOptionsKey(f.OptionsKey) || f.OptionsKey == "template_styles");

        /// <summary>
        /// MainWindow's form; a null mode builds the page itself, with its sub-pages where the kind has them.
        /// </summary>
        public TaskPageView(KernelClient kernel, PageDef def) : this(kernel, def, null) { }
    }
}
