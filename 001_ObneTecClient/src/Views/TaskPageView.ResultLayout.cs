/*
 * Lays out a task page's result area from `_uiKind`, resetting the per-call flags and then
 * choosing preview visibility, gallery mode, gallery and log heights, and which preview buttons
 * are visible. Those choices are written onto the preview/text columns, the `promptStudio` rows,
 * the gallery `ScrollViewer`, the log group and the preview button bar. Later steps deliberately
 * overwrite row heights set by earlier ones (text-only, sidebar, `detail_replace`,
 * `whitebg`/`wmrm`/`label_design`), so the order of blocks matters. The per-kind form appliers run
 * afterwards, and `ApplyMainImageV1Form` runs last on every call, either rebuilding the
 * `main_image` layout or restoring it.
 */
using System.Collections.Concurrent;
using ObneTec.Client.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    /// <summary>按各功能截图还原三列布局：按钮 / 预览图 / 执行日志。</summary>
    private void ApplyResultLayout()
    {
        // Defaults apply to any `_uiKind` the switch does not match: preview shown, gallery
        // wrapped, `detailWait` (used later as the log group's maximum height) at 180,
        // `detailMinWait` (the gallery row's minimum height) at 110, and `detailHeight` left as
        // NaN so the gallery row falls back to star sizing.
        var showPreview = true;
        var isDarkPromptLayout = false;
        var detailWait = 180d;
        var detailHeight = double.NaN;
        var detailMinWait = 110d;
        var layoutMode = GalleryLayout.Wrap;
        var isTextOnlyLayout = false;
        var hasPersistentButtons = false;
        var resultOnly = false;
        var isFakeImage = false;
        var buttonLabels = new[] { "上一张", "下一张", "放大", "另存为", "清框" };

        // These instance flags are cleared on each call so one kind's settings never carry into
        // the next; the switch then sets only the ones its case needs.
        _openOutPersistent = false;
        _flexPreview = false;
        _logFixed = false;
        _previewFixedHeight = double.NaN;
        _logOnLeft = false;

        // Text-oriented kinds (the prompt kinds, analysis, `doubao_wm`) hide both gallery and
        // preview, while image kinds set `resultOnly`, which collapses the text result group
        // further down.
        switch (_uiKind)
        {
            case "prompt_gen":
                isDarkPromptLayout = true;
                layoutMode = GalleryLayout.Hidden;
                showPreview = false;
                detailWait = 120;
                // An empty label list means the visibility loop near the end leaves every preview
                // button collapsed.
                buttonLabels = [];
                isTextOnlyLayout = true;
                hasPersistentButtons = true;
                break;
            case "prompt_opt":
                isDarkPromptLayout = true;
                layoutMode = GalleryLayout.Hidden;
                showPreview = false;
                detailWait = 120;
                buttonLabels = [];
                break;
            case "prompt_reverse":
                isDarkPromptLayout = true;
                layoutMode = GalleryLayout.Hidden;
                showPreview = false;
                detailWait = 160;
                buttonLabels = [];
                isTextOnlyLayout = true;
                break;
            case "product_analysis":
            // `_analysis` takes exactly the same settings as `product_analysis`.
            case "_analysis":
                isDarkPromptLayout = true;
                layoutMode = GalleryLayout.Hidden;
                showPreview = false;
                detailWait = 90;
                buttonLabels = [];
                break;
            case "doubao_wm":
                isDarkPromptLayout = true;
                layoutMode = GalleryLayout.Hidden;
                showPreview = false;
                detailWait = 150;
                buttonLabels = [];
                // `_openOutPersistent` makes `BtnOpenOut` visible near the end of this method
                // regardless of the button label list.
                _openOutPersistent = true;
                _logOnLeft = true;
                break;
            case "fakeimg":
                resultOnly = true;
                isFakeImage = true;
                layoutMode = GalleryLayout.Strip;
                // A non-NaN `detailHeight` gives the gallery row a fixed pixel height, and
                // `detailMinWait` of 0 lets that row shrink below it.
                detailHeight = 92;
                detailMinWait = 0;
                detailWait = 220;
                buttonLabels = ["上一张", "下一张", "下载当前图", "打开当前图"];
                break;
            case "prod_replace":
                resultOnly = true;
                isFakeImage = false;
                _logOnLeft = true;
                layoutMode = GalleryLayout.Strip;
                detailHeight = 120;
                detailMinWait = 0;
                detailWait = 150;
                buttonLabels = ["上一张", "下一张", "下载当前图", "打开当前图", "清空结果", "打开输出文件夹"];
                break;
            case "detail_design":
                resultOnly = true;
                isFakeImage = false;
                layoutMode = GalleryLayout.Strip;
                detailHeight = 110;
                detailMinWait = 0;
                detailWait = 150;
                buttonLabels = ["上一张", "下一张", "下载当前图", "打开当前图", "清空结果", "打开输出文件夹"];
                break;
            case "detail_replace":
                resultOnly = true;
                isFakeImage = false;
                layoutMode = GalleryLayout.Hidden;
                buttonLabels = ["上一张", "下一张", "下载当前图", "打开当前图", "清空结果"];
                break;
            case "whitebg":
                resultOnly = true;
                layoutMode = GalleryLayout.Hidden;
                detailWait = 180;
                buttonLabels = ["清框"];
                // Renames the label of the region editor for this kind; if no editor has that
                // definition label, `FirstOrDefault` returns null and nothing changes.
                var regionEditor = _editors.FirstOrDefault(e => e.Definition.Label == "产品框选");
                if (regionEditor != null)
                    regionEditor.Label.Text = "产品区域";
                break;
            case "wmrm":
                resultOnly = true;
                layoutMode = GalleryLayout.Grid2;
                detailHeight = 190;
                detailMinWait = 150;
                detailWait = 180;
                buttonLabels = ["放大"];
                break;
            case "label_design":
                resultOnly = true;
                layoutMode = GalleryLayout.Hidden;
                detailWait = 180;
                buttonLabels = ["上一张", "下一张", "打开当前图", "清空结果", "打开输出文件夹"];
                break;
            case "main_image":
                resultOnly = true;
                layoutMode = GalleryLayout.Hidden;
                detailWait = 150;
                _logOnLeft = true;
                buttonLabels = ["上一张", "下一张", "打开当前图", "下载当前图", "清空结果", "打开输出文件夹"];
                break;
        }

        // Compact mode caps heights. For example, `wmrm` goes from `detailHeight` 190 to 130,
        // `detailMinWait` 150 to 110 and `detailWait` 180 to 110. A Grid2/Grid5 layout with a NaN
        // height gets 130.
        if (_compactLayout)
        {
            if (layoutMode is GalleryLayout.Grid2 or GalleryLayout.Grid5)
                detailHeight = Math.Min(double.IsNaN(detailHeight) ? 130 : detailHeight, 130);
            detailMinWait = Math.Min(detailMinWait, 110);
            detailWait = Math.Min(detailWait, 110);
        }

        _previewEnabled = showPreview;
        // True only when the gallery is hidden and the preview is off, which covers the prompt
        // kinds, the analysis kinds and `doubao_wm`.
        var textOnly = layoutMode == GalleryLayout.Hidden && !showPreview;

        ManualPreviewGroup.Visibility = showPreview ? Visibility.Visible : Visibility.Collapsed;
        ApplyPreviewChrome(isFakeImage);
        ResultTextGroup.Visibility = resultOnly ? Visibility.Collapsed : Visibility.Visible;
        // Button contents are reset on every call because the visibility loop below finds buttons
        // by exact `Content` text, so the strings in `buttonLabels` only take effect when they
        // equal one of these contents.
        BtnPrevImage.Content = "上一张";
        BtnNextImage.Content = "下一张";
        BtnEnlargeImage.Content = _uiKind == "whitebg" || _uiKind == "wmrm" ? "放大" : "打开当前图";
        BtnSaveImage.Content = "下载当前图";
        BtnClearGallery.Content = "清空结果";
        BtnPreviewOpenOut.Content = "打开输出文件夹";
        BtnClearSelection.Content = _uiKind == "wmrm" ? "清空全部框" : "清框";

        // Column 0 holds the text result and column 1 the preview. `resultOnly` gives the whole
        // row to the preview; otherwise the split is 0.7:1.3 with a preview, or all to text
        // without one.
        PreviewRow.ColumnDefinitions[0].Width = resultOnly
            ? new GridLength(0)
            : showPreview ? new GridLength(0.7, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        PreviewRow.ColumnDefinitions[1].Width = resultOnly
            ? new GridLength(1, GridUnitType.Star)
            : showPreview ? new GridLength(1.3, GridUnitType.Star) : new GridLength(0);
        // Without a preview, the text group spans both columns and drops its right gap.
        Grid.SetColumnSpan(ResultTextGroup, showPreview ? 1 : 2);
        ResultTextGroup.Margin = showPreview ? new Thickness(0, 0, 6, 0) : new Thickness(0);
        ResultTextGroup.VerticalContentAlignment = VerticalAlignment.Stretch;
        // Dark prompt layouts let the text grow freely; other layouts cap the group at 124 and the
        // text box at 90.
        ResultTextGroup.MaxHeight = isDarkPromptLayout ? double.PositiveInfinity : 124;
        TxtResult.MaxHeight = isDarkPromptLayout ? double.PositiveInfinity : 90;
        TxtResult.MinHeight = isDarkPromptLayout ? (_compactLayout ? 150 : 280) : 0;
        TxtResult.VerticalAlignment = VerticalAlignment.Stretch;

        // The cast assumes `PreviewRow` sits directly in a `Grid`; any other parent throws
        // `InvalidCastException` here.
        var promptStudio = (Grid)PreviewRow.Parent;
        promptStudio.RowDefinitions[1].Height = isDarkPromptLayout ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        promptStudio.RowDefinitions[1].MinHeight = isDarkPromptLayout ? (_compactLayout ? 150 : 280) : 0;

        _galleryLayout = layoutMode;
        // Only Grid2, Grid5 and Sidebar produce a column count; Wrap, Strip and Hidden give 0,
        // which also keeps the `SizeChanged` handler detached below.
        _galleryColumns = layoutMode switch
        {
            GalleryLayout.Grid2 => 2,
            GalleryLayout.Grid5 => 5,
            GalleryLayout.Sidebar => 1,
            _ => 0
        };
        // A count of 4 is what marks the dense grid further down, capping the gallery scroll
        // height at 130.
        if (_uiKind == "label_design" && ValueOf("处理模式") == "AI生成标签")
            _galleryColumns = 4;
        var useGallery = layoutMode != GalleryLayout.Hidden;
        var sidebar = layoutMode == GalleryLayout.Sidebar;
        _useCandidateSidebar = sidebar;
        EnsureCandidateSidebar(sidebar);
        BindSidebarHeight(sidebar);
        // The third preview column appears only in sidebar mode, at the fixed `SidebarWidth`.
        PreviewRow.ColumnDefinitions[2].Width = sidebar ? new GridLength(SidebarWidth) : new GridLength(0);
        TaskContent.ColumnDefinitions[2].MinWidth = sidebar ? 430 : 380;

        // The two prompt kinds widen the right column to a 1:2 ratio; every other kind uses 1.6:1.
        var promptWide = _uiKind is "prompt_reverse" or "prompt_gen";
        TaskContent.ColumnDefinitions[0].Width = new GridLength(promptWide ? 1.0 : 1.6, GridUnitType.Star);
        TaskContent.ColumnDefinitions[2].Width = promptWide ? new GridLength(2.0, GridUnitType.Star) : new GridLength(1.0, GridUnitType.Star);

        CandidateGroup.Margin = sidebar ? new Thickness(8, 0, 0, 0) : new Thickness(0, 0, 0, 6);
        CandidateGroup.Header = _uiKind == "label_design"
            ? "生成结果列表"
            : _uiKind == "prod_replace"
                ? "生成结果"
                : sidebar
                ? "生成结果"
                : "图片结果 / 候选稿（点击缩略图预览）";
        CandidateGroup.Visibility = useGallery ? Visibility.Visible : Visibility.Collapsed;

        // True when the gallery is shown with a pixel height, e.g. `fakeimg` at 92. In that case
        // row 2 sizes to content instead of taking star space.
        var hasFixedGalleryHeight = useGallery && !double.IsNaN(detailHeight);
        // Text-only layouts swap the rows so the gallery row sits above the preview row, splitting
        // the space 1:2 with a 96 minimum on the upper row.
        if (textOnly)
        {
            Grid.SetRow(GalleryRow, 1);
            Grid.SetRow(PreviewRow, 2);
            promptStudio.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            promptStudio.RowDefinitions[1].MinHeight = 96;
            promptStudio.RowDefinitions[2].Height = new GridLength(2, GridUnitType.Star);
            promptStudio.RowDefinitions[2].MinHeight = 0;
        }
        else
        {
            Grid.SetRow(PreviewRow, 1);
            Grid.SetRow(GalleryRow, 2);
            promptStudio.RowDefinitions[2].Height = (!useGallery || hasFixedGalleryHeight)
                ? GridLength.Auto
                : new GridLength(1, GridUnitType.Star);
        }

        // Gallery row 0 is zero when the gallery is hidden or in the sidebar, star when no height
        // was chosen, and otherwise the chosen pixel height.
        GalleryRow.RowDefinitions[0].Height = !useGallery || sidebar
            ? new GridLength(0)
            : double.IsNaN(detailHeight)
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(detailHeight);
        GalleryRow.RowDefinitions[0].MinHeight = useGallery && !sidebar ? detailMinWait : 0;
        // With no ancestor `ScrollViewer`, the method returns here, skipping the log sizing,
        // button visibility and form appliers that follow.
        var galleryScroll = AncestorScrollViewer(CandidatePanel);
        if (galleryScroll == null)
            return;
        // Leaving Strip mode detaches `CandidatePanel` from the horizontal wrapper, since a WPF
        // element can have only one logical parent and it is set as direct content below.
        if (layoutMode != GalleryLayout.Strip && galleryScroll.Content is StackPanel oldStrip)
            oldStrip.Children.Remove(CandidatePanel);

        // The sidebar scrolls vertically only and has no height cap, with `CandidatePanel` as the
        // direct content.
        if (sidebar)
        {
            galleryScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            galleryScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            galleryScroll.MaxHeight = double.PositiveInfinity;
            if (galleryScroll.Content != CandidatePanel)
            {
                // Content is set to null before `CandidatePanel` is attached, so the previous
                // content is released first.
                galleryScroll.Content = null;
                galleryScroll.Content = CandidatePanel;
            }
        }
        else
        {
            var denseGrid = _galleryColumns == 4;
            galleryScroll.HorizontalScrollBarVisibility = layoutMode == GalleryLayout.Strip
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Disabled;
            galleryScroll.VerticalScrollBarVisibility = layoutMode == GalleryLayout.Strip
                ? ScrollBarVisibility.Disabled
                : ScrollBarVisibility.Auto;
            // A fixed gallery height reserves 34 for the header, with a floor of 60. For example,
            // 92 gives 60, 120 gives 86, and compact `wmrm` at 130 gives 96.
            galleryScroll.MaxHeight = useGallery && !double.IsNaN(detailHeight)
                ? Math.Max(60, detailHeight - 34)
                : denseGrid ? 130 : double.PositiveInfinity;
            if (layoutMode == GalleryLayout.Strip)
            {
                // Strip mode wraps `CandidatePanel` in a horizontal `StackPanel` so the horizontal
                // scrollbar can scroll it. The wrapper is only created when the content is not
                // already a `StackPanel`, so repeated calls reuse it.
                if (galleryScroll.Content is not StackPanel)
                {
                    galleryScroll.Content = null;
                    galleryScroll.Content = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Children = { CandidatePanel }
                    };
                }
            }
            else if (denseGrid)
            {
                if (galleryScroll.Content != CandidatePanel)
                {
                    galleryScroll.Content = null;
                    galleryScroll.Content = CandidatePanel;
                }
            }
            else if (galleryScroll.Content != CandidatePanel)
            {
                galleryScroll.Content = null;
                galleryScroll.Content = CandidatePanel;
            }
        }
        // Detaching before attaching keeps the handler subscribed at most once across repeated
        // calls.
        CandidatePanel.SizeChanged -= CandidatePanel_SizeChanged;
        if (_galleryColumns > 0)
            CandidatePanel.SizeChanged += CandidatePanel_SizeChanged;
        GalleryRow.RowDefinitions[1].Height = GridLength.Auto;
        GalleryRow.RowDefinitions[1].MinHeight = 0;

        // The log list keeps 34 for the header, with a 48 floor. For example, `detailWait` 150
        // gives 116, 220 gives 186, and compact 110 gives 76.
        LogGroup.MaxHeight = detailWait;
        LogGroup.Margin = sidebar ? new Thickness(0) : useGallery ? new Thickness(0, 6, 0, 0) : new Thickness(0, 4, 0, 0);
        LogList.MaxHeight = Math.Max(48, detailWait - 34);
        // A fixed log pins height, min and max to one value: 140 in compact mode, otherwise
        // `detailWait`.
        if (_logFixed)
        {
            var logHeight = _compactLayout ? 140.0 : detailWait;
            LogGroup.Height = logHeight;
            LogGroup.MaxHeight = logHeight;
            LogGroup.MinHeight = logHeight;
            LogList.MaxHeight = Math.Max(48, logHeight - 34);
        }

        // `_previewStretches` is read here before it is recomputed further down, so this check
        // sees the value from the previous call.
        if (!double.IsNaN(_previewFixedHeight) && !_previewStretches)
        {
            PreviewHost.Height = _compactLayout ? 200 : _previewFixedHeight;
            PreviewHost.VerticalAlignment = VerticalAlignment.Top;
        }

        // `prompt_reverse` keeps a fixed 190 (140 compact) log with a minimum 200 row. Other text
        // kinds let the log row take star space. Both then lift the log height caps.
        if (textOnly)
        {
            if (_uiKind == "prompt_reverse")
            {
                GalleryRow.RowDefinitions[1].Height = GridLength.Auto;
                LogGroup.Height = _compactLayout ? 140 : 190;
                promptStudio.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                promptStudio.RowDefinitions[2].MinHeight = _compactLayout ? 150 : 200;
            }
            else
            {
                GalleryRow.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                promptStudio.RowDefinitions[2].Height = new GridLength(2, GridUnitType.Star);
                promptStudio.RowDefinitions[2].MinHeight = 0;
            }
            LogGroup.MaxHeight = double.PositiveInfinity;
            LogList.MaxHeight = double.PositiveInfinity;
            ApplyLogHeader(true);
        }
        else if (LogGroup.Header is not string)
        {
            LogGroup.Header = "执行日志";
        }

        // The sidebar layout makes the preview row stretch with a 240 minimum (170 compact) and
        // clears any fixed preview height.
        if (sidebar)
        {
            promptStudio.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            promptStudio.RowDefinitions[1].MinHeight = _compactLayout ? 170 : 240;
            promptStudio.RowDefinitions[1].MaxHeight = double.PositiveInfinity;
            PreviewHost.Height = double.NaN;
            PreviewHost.VerticalAlignment = VerticalAlignment.Stretch;
            ManualPreviewGroup.VerticalContentAlignment = VerticalAlignment.Stretch;
        }
        // These flags are consumed by the steps above and cleared so the next call starts fresh.
        _flexPreview = false;
        _logFixed = false;

        _previewFixedHeight = double.NaN;
        // `_previewStretches` is only true outside text-only layouts, for the sidebar, the three
        // listed image kinds, or the shown-preview kinds. It is read at the start of the next
        // call.
        _previewStretches = !textOnly
            && (_useCandidateSidebar || _uiKind is "fakeimg" or "prod_replace" or "detail_replace"
                || (showPreview && _uiKind is "whitebg" or "wmrm" or "label_design"));

        // `detail_replace` collapses the gallery row completely and gives the stretching preview
        // row a 200 minimum.
        if (_uiKind == "detail_replace")
        {
            promptStudio.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            promptStudio.RowDefinitions[1].MinHeight = 200;
            promptStudio.RowDefinitions[1].MaxHeight = double.PositiveInfinity;
            promptStudio.RowDefinitions[2].Height = GridLength.Auto;
            promptStudio.RowDefinitions[2].MinHeight = 0;
            GalleryRow.Visibility = Visibility.Collapsed;
            PreviewHost.Height = double.NaN;
            PreviewHost.VerticalAlignment = VerticalAlignment.Stretch;
            ManualPreviewGroup.VerticalContentAlignment = VerticalAlignment.Stretch;
        }

        // For these kinds with a preview shown, the preview fills its row and drops any minimum
        // height on the host.
        if (showPreview && _uiKind is "whitebg" or "wmrm" or "label_design")
        {
            promptStudio.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            promptStudio.RowDefinitions[1].MinHeight = _compactLayout ? 170 : 240;
            promptStudio.RowDefinitions[1].MaxHeight = double.PositiveInfinity;
            PreviewHost.Height = double.NaN;
            PreviewHost.MinHeight = 0;
            PreviewHost.VerticalAlignment = VerticalAlignment.Stretch;
            ManualPreviewGroup.VerticalContentAlignment = VerticalAlignment.Stretch;
        }

        // All preview buttons are hidden, then only those whose `Content` exactly matches an entry
        // in `buttonLabels` are shown. Labels with no matching button are ignored.
        foreach (var b in PreviewButtons.Children.OfType<Button>())
            b.Visibility = Visibility.Collapsed;

        foreach (var label in buttonLabels)
        {
            var b = PreviewButtons.Children.OfType<Button>().FirstOrDefault(x => x.Content as string == label);
            if (b != null)
                b.Visibility = Visibility.Visible;
        }

        BtnClearSelection.Content = _uiKind == "wmrm" ? "清空全部框" : "清框";
        // `wmrm` shows the clear and undo buttons whatever its label list says; every other kind
        // hides undo.
        if (_uiKind == "wmrm")
        {
            BtnClearSelection.Visibility = Visibility.Visible;
            BtnUndoSelection.Visibility = Visibility.Visible;
        }
        else
        {
            BtnUndoSelection.Visibility = Visibility.Collapsed;
        }
        if (_uiKind is "wmrm" or "whitebg")
            BtnStartSelection.Visibility = Visibility.Visible;
        // For `whitebg`, the whole button bar is collapsed when no button in it ended up visible.
        if (_uiKind == "whitebg")
        {
            PreviewButtonBar.Visibility = PreviewButtons.Children.OfType<Button>().Any(b => b.Visibility == Visibility.Visible)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Only text-only kinds get result tabs, built with a kind-specific placeholder message.
        _useResultTabs = isTextOnlyLayout;
        if (isTextOnlyLayout)
        {
            ResultTextGroup.Header = _uiKind == "prompt_reverse" ? "反推结果" : "提示词结果";
            BuildResultTabs(_uiKind == "prompt_reverse"
                ? "暂无分段内容。反推完成后会按 10 秒一段显示「画面提示词 + 口播」，每段一张卡片，可单独复制到豆包。"
                : "暂无分段提示词。生成后若文本含多个分段，会自动按「分段一、分段二…」逐段展示，每段一个独立框，可单独复制。");
        }
        // Only `prompt_gen` sets `hasPersistentButtons`, so it alone shows `TxtActions` and hides
        // `BtnViewResult`.
        TxtActions.Visibility = hasPersistentButtons ? Visibility.Visible : Visibility.Collapsed;
        BtnPromptRecords.Visibility = _uiKind == "prompt_gen" ? Visibility.Visible : Visibility.Collapsed;

        if (hasPersistentButtons)
            BtnViewResult.Visibility = Visibility.Collapsed;
        if (_openOutPersistent)
            BtnOpenOut.Visibility = Visibility.Visible;
        // The per-kind appliers run after the generic layout so their settings override it. Each
        // `_...V1Ready` flag gates one of them.
        if (_uiKind == "label_design")
            ApplyLabelStudioChrome();
        ApplyLogPlacement();
        ApplySquarePreview(false);
        if (_prodV1Ready)
            ApplyProdReplaceV1Form();
        if (_doubaoV1Ready)
            ApplyDoubaoV1Form();
        if (_detailV1Ready)
            ApplyDetailReplaceV1Form();
        if (_detailDesignV1Ready)
            ApplyDetailDesignV1Form();
        if (_fakeV1Ready)
            ApplyFakeImageV1Form();
        // This runs for every kind, so a page leaving `main_image` gets its layout restored.
        ApplyMainImageV1Form();
    }


    private void ApplyMainImageV1Form()
    {
        // Any other kind restores the layout and skips all changes below.
        if (_uiKind != "main_image")
        {
            RestoreMainImageLayout();
            return;
        }
        TxtStatus.HorizontalAlignment = HorizontalAlignment.Center;
        TxtStatus.TextAlignment = TextAlignment.Center;
        if (TxtStatus.Parent is StackPanel statusPanel)
        {
            statusPanel.HorizontalAlignment = HorizontalAlignment.Center;
            statusPanel.Margin = new Thickness(8, 0, 8, 0);
            // The title is created once (`??=`) and inserted at index 0 only if absent, so
            // repeated calls never duplicate it. `FindResource` throws if the `TechText` brush is
            // not found.
            _mainImageTitle ??= new TextBlock
            {
                Text = "生成结果",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TechText"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
            };
            if (!statusPanel.Children.Contains(_mainImageTitle))
                statusPanel.Children.Insert(0, _mainImageTitle);
        }

        // The preview row is hidden and its row in the parent grid is zeroed, so the space goes to
        // the gallery row.
        PreviewRow.Visibility = Visibility.Collapsed;
        var studio = (Grid)PreviewRow.Parent;
        studio.RowDefinitions[1].Height = new GridLength(0);
        studio.RowDefinitions[1].MinHeight = 0;

        // Moves `PreviewButtonBar` out of its current panel into `MainButtonsHost`. It is removed
        // first because an element can have only one parent. If the parent is not a `Panel` or is
        // already `MainButtonsHost`, nothing moves.
        if (PreviewButtonBar.Parent is Panel op && op != MainButtonsHost)
        {
            op.Children.Remove(PreviewButtonBar);
            Grid.SetRow(PreviewButtonBar, 0);
            PreviewButtonBar.Background = Brushes.Transparent;
            PreviewButtonBar.Padding = new Thickness(0);
            PreviewButtonBar.Margin = new Thickness(0);
            PreviewButtonBar.VerticalAlignment = VerticalAlignment.Center;
            if (!MainButtonsHost.Children.Contains(PreviewButtonBar))
                MainButtonsHost.Children.Add(PreviewButtonBar);
        }
        ProdButtonsHost.Visibility = Visibility.Collapsed;
        MainButtonsHost.Visibility = Visibility.Visible;
        PreviewButtons.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The resize handler is stored in a field and attached only once, so it keeps resizing the
        // buttons on later size changes without being added again.
        if (_mainButtonsSizer == null)
        {
            _mainButtonsSizer = (_, _) => SizeMainImageButtons();
            MainButtonsHost.SizeChanged += _mainButtonsSizer;
        }
        SizeMainImageButtons();

        CandidateGroup.Visibility = Visibility.Collapsed;
        LivePreviewGroup.Visibility = Visibility.Visible;
        LivePreviewGroup.Margin = new Thickness(0);
        // Gallery row 0 takes star space with a 300 minimum (190 compact), row 1 is zeroed and row
        // 2 sizes to content for the thumbnail strip.
        GalleryRow.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
        GalleryRow.RowDefinitions[0].MinHeight = _compactLayout ? 190 : 300;
        GalleryRow.RowDefinitions[1].Height = new GridLength(0);
        GalleryRow.RowDefinitions[1].MinHeight = 0;
        GalleryRow.RowDefinitions[2].Height = GridLength.Auto;
        // The thumbnail strip is ensured before the square preview is sized and the actions are
        // centered.
        EnsureMainThumbStrip();
        SizeLivePreviewSquare();
        CenterMainImageActions();
    }
}
