/*
 * Turns generated text into per-segment cards, runs the result buttons (copy, export, clear,
 * history), and manages the image preview with drag-and-drop and box selection. Loading a preview
 * sets _previewPath and recomputes _imageDisplayRect, the area the image actually fills inside the
 * preview host. The mouse handlers clamp points to that area and keep each finished box in
 * _selections, with a matching canvas shape in _selectionMarks. WriteSelectionToField turns the
 * boxes into 0–1 coordinate lines in the selection editor. Most actions return early while
 * _running or _confirmingRun is set, so the editor fields stay as they are during a task or its
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ObneTec.Client.Models;
using ObneTec.Client.Services;
using Microsoft.Win32;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    // 「第N段」分段：遇到段首标记行就另起一块，过短的块丢弃。
    private static List<string> SplitBySegmentPrefix(string text)
    {
        // Normalizes CRLF and lone CR to LF first, so text from any source splits into the same
        // lines.
        string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        var result = new List<string>();
        var cur = new StringBuilder();
        foreach (string raw in lines)
        {
            // A prefix line closes the buffered block only when something is already buffered, so
            // a leading marker never produces an empty block; the marker line itself then opens
            // the next block.
            if (SegPrefix.IsMatch(raw) && cur.Length > 0)
            {
                result.Add(cur.ToString().Trim());
                cur.Clear();
            }
            cur.AppendLine(raw);
        }
        // Flushes the last block, which no later marker line closes.
        if (cur.Length > 0) result.Add(cur.ToString().Trim());
        // Blocks shorter than 4 characters after trimming are discarded, e.g. "abc" is dropped
        // while "abcd" is kept.
        return result.Where(b => b.Length >= 4).ToList();
    }

    private static List<string> SplitByBlankLines(string text)
    {
        // A split needs at least two blank or whitespace-only lines (three newlines); a single
        // blank line stays inside its block. Because \s* also eats newlines, a longer run of blank
        // lines still counts as one separator.
        return Regex.Split(text.Replace("\r\n", "\n").Replace("\r", "\n"), @"\n\s*\n\s*\n")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>「提取剧本」：按 <c>@@SEG@@</c> 切出各段正文（剥掉标记本身）。</summary>
    private static List<string> SplitSegmentBlocks(string script)
    {
        // The lazy capture runs to the next marker or to the end of the text. Text before the
        // first marker is ignored, and two adjacent markers yield an empty capture that the filter
        // removes.
        return Regex.Matches(script, @"@@SEG@@\s*([\s\S]*?)(?=@@SEG@@|\Z)")
            .Select(m => m.Groups[1].Value.Trim())
            .Where(v => v.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Each header "第N段" with a time range starts a card, and the non-empty lines after it become
    /// the card body. A header counts only when N is greater than the last accepted N. A repeated
    /// or lower header is treated as an ordinary line: it joins the current body, or is dropped if
    /// no header has been seen yet.
    /// </summary>
    private static List<PromptSegment> ParseReverseSegments(string text)
    {
        var cards = new List<PromptSegment>();
        if (string.IsNullOrWhiteSpace(text)) return cards;
        // Seconds form, e.g. "第2段（10-20秒）": the bracket and unit are optional, and the separator
        // may be an ASCII or full-width hyphen, a dash or a tilde.
        var secRe = new Regex(@"^\s*第\s*(\d+)\s*段\s*[（(]?\s*(\d{1,3})\s*(?:秒|s|S)?\s*[-—–~～－]\s*(\d{1,3})");
        // Minutes:seconds form, e.g. "第2段 0:10-0:20", whose ends are converted to total seconds.
        var timeRe = new Regex(@"^\s*第\s*(\d+)\s*段\s*[（(]?\s*(\d{1,2}):(\d{2})\s*[-—–~～－]\s*(\d{1,2}):(\d{2})");
        string? title = null;
        var seen = 0; var start = 0; var end = 0; var bodyLines = new List<string>();
        // Builds a card from the current header. Any text after the first full-width bar ｜ is
        // split on further bars into leading lines, followed by the body lines. A header with no
        // bar text and no body produces no card. Cards are numbered by cards.Count + 1, so they
        // stay consecutive whatever N the headers used.
        void Flush()
        {
            if (title is null) return;
            var lines = new List<string>();
            var idx = title.IndexOf('｜');
            if (idx >= 0)
                foreach (var p in title[(idx + 1)..].Split('｜'))
                {
                    var t = p.Trim(); if (t.Length > 0) lines.Add(t);
                }
            lines.AddRange(bodyLines);
            if (lines.Count > 0)
                cards.Add(new PromptSegment($"第 {cards.Count + 1} 段", $"{start}—{end} 秒", string.Join("\n", lines)));
            // Resets state so the next header starts with an empty body.
            bodyLines.Clear(); title = null;
        }
        foreach (var raw in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
        {
            var line = raw.Trim();
            var tm = timeRe.Match(line);
            // The mm:ss pattern is tried first. For example, "第3段 1:05-1:15" gives start = 1*60+5
            // = 65 and end = 75.
            if (tm.Success && int.Parse(tm.Groups[1].Value, CultureInfo.InvariantCulture) > seen)
            {
                Flush(); title = line;
                seen = int.Parse(tm.Groups[1].Value, CultureInfo.InvariantCulture);
                start = (int.Parse(tm.Groups[2].Value, CultureInfo.InvariantCulture) * 60) + int.Parse(tm.Groups[3].Value, CultureInfo.InvariantCulture);
                end = (int.Parse(tm.Groups[4].Value, CultureInfo.InvariantCulture) * 60) + int.Parse(tm.Groups[5].Value, CultureInfo.InvariantCulture);
                continue;
            }
            var sm = secRe.Match(line);
            if (sm.Success && int.Parse(sm.Groups[1].Value, CultureInfo.InvariantCulture) > seen)
            {
                Flush(); title = line;
                seen = int.Parse(sm.Groups[1].Value, CultureInfo.InvariantCulture);
                start = int.Parse(sm.Groups[2].Value, CultureInfo.InvariantCulture);
                end = int.Parse(sm.Groups[3].Value, CultureInfo.InvariantCulture);
                continue;
            }
            // Lines before the first accepted header, and blank lines, never reach a card.
            if (title is not null && line.Length > 0) bodyLines.Add(line);
        }
        // Emits the final card, which no later header flushed.
        Flush();
        return cards;
    }

    // ------------------------------------------------------------------ 操作

    private void ToastAction(string message)
    {
        // Shows the message in three places: the summary line, the log and a bottom toast near the
        // owning window.
        TxtResultSummary.Text = message;
        Log(message);
        BottomToastWindow.Show(Window.GetWindow(this), message, 4);
    }

    private void BtnCopyResult_Click(object sender, RoutedEventArgs e)
    {
        if (_lastText.Length == 0) { ToastAction("暂无内容可复制。"); return; }
        // TryCopy returning false gives a retry message instead of the success text.
        ToastAction(TryCopy(_lastText) ? "已复制完整结果到剪贴板。" : "复制失败：剪贴板被其它程序占用，请重试。");
    }

    private void BtnExportTxt_Click(object sender, RoutedEventArgs e)
    {
        if (_lastText.Length == 0) { ToastAction("暂无内容可导出。"); return; }
        var dialog = new SaveFileDialog
        {
            Filter = "文本文件|*.txt|所有文件|*.*",
            FileName = "提示词_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"
        };
        // Closing the dialog without saving writes nothing and shows no message.
        if (dialog.ShowDialog() != true) return;

        // 导出完整结果，再附上分段卡片（每段独立，方便后续单独复制）
        var export = new StringBuilder(_lastText);
        if (_segments.Count > 0)
        {
            // The segment summary is appended only when cards exist; otherwise the file holds just
            // the raw result.
            export.AppendLine().AppendLine().AppendLine("===== 分段提示词汇总（剧本N第M段 · 可直接复制） =====").AppendLine();
            foreach (var seg in _segments)
            {
                export.AppendLine("--- " + seg.Title + " ---");
                export.AppendLine(seg.Body);
                export.AppendLine();
            }
        }
        try
        {
            // Writes UTF-8 without a byte-order mark and overwrites any existing file.
            File.WriteAllText(dialog.FileName, export.ToString(), new UTF8Encoding(false));
            ToastAction("已导出：" + dialog.FileName);
        }
        catch (Exception ex)
        {
            // A write failure is logged and shown to the user; the exception is not rethrown.
            AppLog.Exception("export-prompt", ex);
            ToastAction("导出失败：" + ex.Message);
        }
    }

    private void BtnClearResult_Click(object sender, RoutedEventArgs e)
    {
        // Ignored without feedback while a task runs or awaits confirmation.
        if (_running || _confirmingRun) return;
        _lastText = "";
        _lastOutDir = "";
        TxtResult.Text = "";
        // The placeholder text depends on _uiKind: prompt-reverse pages describe 10-second cards,
        // all other pages describe the numbered segments.
        RenderSegments(Array.Empty<PromptSegment>(),
            _uiKind == "prompt_reverse"
                ? "暂无分段内容。反推完成后会按 10 秒一段显示「画面提示词 + 口播」，每段一张卡片，可单独复制到豆包。"
                : "暂无分段提示词。生成后若文本含多个分段，会自动按「分段一、分段二…」逐段展示，每段一个独立框，可单独复制。");
        // The open-output button survives the clear only when _openOutPersistent is set.
        BtnOpenOut.Visibility = _openOutPersistent ? Visibility.Visible : Visibility.Collapsed;
        BtnViewResult.Visibility = Visibility.Collapsed;
        TxtResultSummary.Text = "已清空结果文本与分段卡片。";
    }

    // 记录在后台线程加载，加载完成后再打开记录窗口。
    private async void BtnPromptRecords_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while loading so it cannot be clicked again. The await resumes on
        // the UI thread, where it is re-enabled. If loading fails, the window opens with an empty
        // list.
        BtnPromptRecords.IsEnabled = false;
        IReadOnlyList<PromptRecord> records;
        try { records = await Task.Run(() => PromptResultStore.Load()); }
        catch (Exception ex) { Services.AppLog.Exception("prompt-records", ex); records = Array.Empty<PromptRecord>(); }
        BtnPromptRecords.IsEnabled = true;
        var win = new PromptRecordWindow(records) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    /// <summary>手动清空结果画廊、候选状态与预览。</summary>
    private void BtnClearGallery_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _confirmingRun)
        {
            PreviewFeedback("任务执行或确认中，暂不能清空结果；仍可翻页查看。");
            return;
        }
        RenderCandidates(Array.Empty<string>());
        _liveResultImages.Clear();
        // When the chosen label is one of the gallery candidates being removed, its field is
        // emptied too. This check must run before _candidatePaths is cleared below.
        if (_uiKind == "label_design" && _candidatePaths.Contains(ValueOf("已选标签路径").Trim('"')))
            _editors.FirstOrDefault(x => x.Definition.Label == "已选标签路径")?.TextBox?.Clear();
        _candidatePaths.Clear();
        _candidateCapacities.Clear();
        _completedCandidateNames.Clear();
        _autoSelectedCandidate = false;
        if (_uiKind == "label_design")
        {
            // Label paste mode stays on only if it was on and the selected label file still exists
            // on disk.
            _labelPasteTurn = _labelPasteTurn && File.Exists(ValueOf("已选标签路径").Trim('"'));
            ApplyLabelActionState();
            UpdateLabelSelectionHint(null);
        }
        _previewPath = null;
        PreviewImage.Source = null;
        ClearSelection();
        PreviewFeedback("已清空结果画廊与预览。");
    }

    // ------------------------------------------------------------------ 工具

    private static bool TryCopy(string text) => ClipboardWriter.Write(text);

    /// <summary>
    /// Looks up a brush in the application resources. A missing resource, a missing application or
    /// an exception during lookup all fall back to a built-in brush.
    /// </summary>
    private static Brush TechBrush(string key)
    {
        try
        {
            return Application.Current?.TryFindResource(key) as Brush ?? FallbackBrush(key);
        }
        catch
        {
            return FallbackBrush(key);
        }
    }

    /// <summary>
    /// Only the two known keys have fixed colors; every other key gets DimGray.
    /// </summary>
    private static Brush FallbackBrush(string key) => key switch
    {
        "TechText" => new SolidColorBrush(Color.FromRgb(47, 62, 58)),
        "TechCyan" => new SolidColorBrush(Color.FromRgb(79, 195, 161)),
        _ => Brushes.DimGray
    };

    /// <summary>拖到预览图区：有文件时允许复制。</summary>
    private void Preview_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void Preview_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Only the first dropped path that exists is used. A non-image is ignored without any
        // message, but the drop is still marked handled.
        string? path = ((string[])e.Data.GetData(DataFormats.FileDrop))
            .FirstOrDefault(File.Exists);
        if (path is not null && IsImage(path)) SetPreview(path);
        e.Handled = true;
    }

    private void SetPreview(string path)
    {
        // During a run or confirmation the selection field keeps its text; only the boxes drawn on
        // the preview are removed.
        SetPreviewCore(path, clearSelectionField: !_running && !_confirmingRun);
    }

    /// <summary>
    /// Result previews always empty the selection field.
    /// </summary>
    private void SetResultPreview(string path) => SetPreviewCore(path, clearSelectionField: true);

    private void SetPreviewCore(string path, bool clearSelectionField)
    {
        if (!_previewEnabled) return;
        try
        {
            // Source and _previewPath are set only after LoadBitmap succeeds, so a failed load
            // leaves the previous preview in place.
            PreviewImage.Source = LoadBitmap(path, 0);
            _previewPath = path;
            // Old boxes are removed because their positions were measured against the previous
            // image.
            ClearSelectionVisuals();
            if (clearSelectionField && SelectionTarget() is { } target) target.Text = "";
            // 先强制排版刷新、再计算图片显示区，否则 ActualWidth/Height 可能还是 0，
            // 框选坐标会全部 fallback 成「原点＋右下角」，导致位置与实际画面错位。
            PreviewHost.UpdateLayout();
            UpdateImageDisplayRect();
            if (_uiKind == "main_image")
            {
                UpdateLivePreview(path);
                HighlightMainThumbs();
            }
            Log("预览已加载：" + System.IO.Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            // 拖入非图片/损坏文件：只报错
            PreviewFeedback("预览加载失败：" + ex.Message);
        }
    }

    /// <summary>计算等比裁进预览区后的图片显示矩形（框选坐标换算的基准）。</summary>
    private void UpdateImageDisplayRect()
    {
        // With no bitmap, or before layout has sized the host, the rectangle is empty. Callers
        // treat an empty rectangle as "no mapping".
        if (PreviewImage.Source is not BitmapSource source ||
            PreviewHost.ActualWidth <= 0 || PreviewHost.ActualHeight <= 0)
        {
            _imageDisplayRect = Rect.Empty;
            return;
        }

        double availW = Math.Max(0, PreviewHost.ActualWidth - PreviewImage.Margin.Left - PreviewImage.Margin.Right);
        double availH = Math.Max(0, PreviewHost.ActualHeight - PreviewImage.Margin.Top - PreviewImage.Margin.Bottom);
        // Uniform fit. Example: host 400×300 with no margins and an 800×400 image gives scale
        // min(0.5, 0.75) = 0.5. The image then shows at 400×200, centered at (0, 50).
        double scale = Math.Min(availW / source.PixelWidth, availH / source.PixelHeight);
        // A zero pixel size or a zero available size yields an infinite, NaN or zero scale, which
        // is rejected here.
        if (!double.IsFinite(scale) || scale <= 0)
        {
            _imageDisplayRect = Rect.Empty;
            return;
        }
        double displayW = source.PixelWidth * scale;
        double displayH = source.PixelHeight * scale;
        _imageDisplayRect = new Rect(
            (PreviewHost.ActualWidth - displayW) / 2d,
            (PreviewHost.ActualHeight - displayH) / 2d,
            displayW,
            displayH);
    }

    private void StartSelection_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _confirmingRun) return;
        // The same button toggles framing on and off.
        SetFramingActive(!_framingActive);
    }

    private void SetFramingActive(bool active)
    {
        // Pages with no selection editor never enter framing mode.
        if (SelectionTarget() is null) return;
        _framingActive = active;
        BtnStartSelection.Content = active ? "完成框选" : "开始框选";
        SelectionCanvas.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        SelectionCanvas.Cursor = active ? Cursors.Cross : null;
        // The original border is saved only once, on the first activation, so later toggles cannot
        // overwrite it with the highlight border.
        if (active && _previewBorderBrushBackup is null)
        {
            _previewBorderBrushBackup = ManualPreviewGroup.BorderBrush;
            _previewBorderThicknessBackup = ManualPreviewGroup.BorderThickness;
        }
        ManualPreviewGroup.BorderBrush = active ? (Brush)FindResource("TechCyan") : _previewBorderBrushBackup;
        ManualPreviewGroup.BorderThickness = active ? new Thickness(2) : _previewBorderThicknessBackup;
        Log(active
            ? "框选模式已开启：在右侧预览图上按住拖出要" + (_uiKind == "whitebg" ? "保留的产品区域" : "去除的水印区域") + (_uiKind == "whitebg" ? "（只认一个框，重拖即替换），画完点「完成框选」或直接点「开始抠图」。" : "（可画多个框），画完点「完成框选」或直接点「开始去水印」。")
            : "已退出框选模式（已画的框保留，可点「" + (_uiKind == "whitebg" ? "开始抠图" : "开始去水印") + "」执行，或点「清框」清除后重选）。");
        UpdateSelectionHint();
    }

    /// <summary>右上角浮层提示当前模式状态，让用户随时知道现在是什么状态可操作。</summary>
    private void UpdateSelectionHint()
    {
        // The hint is hidden when there is nothing to select on or while a task is busy.
        if (SelectionTarget() is null || PreviewImage.Source is null || _running || _confirmingRun)
        {
            SelectionHintHost.Visibility = Visibility.Collapsed;
            return;
        }
        if (_framingActive)
        {
            SelectionHintText.Text = "🖱 框选模式：在图片上按住拖拽画框（可画多个）；画完点「完成框选」";
            SelectionHintHost.Visibility = Visibility.Visible;
        }
        else if (_selections.Count > 0)
        {
            string runButton = _uiKind == "whitebg" ? "开始抠图" : "开始去水印";
            // Multi-box pages offer undo and clear-all; single-box pages say a new drag replaces
            // the box.
            SelectionHintText.Text = SupportsMultiBox
                ? $"已画 {_selections.Count} 框：可继续拖拽添加，或「撤销上一框 / 清空全部框」修正；点「{runButton}」执行"
                : "已选区域：可重新拖拽替换，或点「清框」取消后重选；点「" + runButton + "」执行";
            SelectionHintHost.Visibility = Visibility.Visible;
        }
        else
        {
            SelectionHintHost.Visibility = Visibility.Collapsed;
        }
    }

    private void PreviewHost_SelectionMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_framingActive || _running || _confirmingRun || PreviewImage.Source is null) return;
        // Clicks on the overlay button bar or on the hint are left to those controls.
        if (e.Source is FrameworkElement clickSource && (
            PreviewButtonBar.IsAncestorOf(clickSource) || SelectionHintHost.IsAncestorOf(clickSource))) return;
        if (!SelectionCanvas.IsEnabled) return;
        UpdateImageDisplayRect();
        Point p = e.GetPosition(SelectionCanvas);
        // A drag must start inside the displayed image; clicks on the empty margin are ignored.
        if (!_imageDisplayRect.Contains(p)) return;
        _selectionStart = ClampToImage(p);
        // Captures the mouse so move and up events still arrive when the pointer leaves the
        // canvas.
        SelectionCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void PreviewHost_SelectionMouseMove(object sender, MouseEventArgs e)
    {
        if (!_framingActive || _selectionStart is null || e.LeftButton != MouseButtonState.Pressed) return;
        if (!SelectionCanvas.IsEnabled) return;
        DrawSelection(new Rect(_selectionStart.Value, ClampToImage(e.GetPosition(SelectionCanvas))));
        e.Handled = true;
    }

    private void PreviewHost_SelectionMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_framingActive || _selectionStart is null) return;
        if (!SelectionCanvas.IsEnabled) return;
        // Shares the finishing logic with the canvas-level handler.
        Selection_MouseUp(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Same drawing as the host handler, but without the framing and enabled checks.
    /// </summary>
    private void Selection_MouseMove(object sender, MouseEventArgs e)
    {
        if (_selectionStart is null || e.LeftButton != MouseButtonState.Pressed) return;
        DrawSelection(new Rect(_selectionStart.Value, ClampToImage(e.GetPosition(SelectionCanvas))));
    }

    private void Selection_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_selectionStart is null) return;
        // The end point is clamped to the image, so the box never extends past the picture.
        Rect rect = NormalizeRect(new Rect(_selectionStart.Value, ClampToImage(e.GetPosition(SelectionCanvas))));
        _selectionStart = null;
        SelectionCanvas.ReleaseMouseCapture();

        if (_selectionShape is not null)
        {
            SelectionCanvas.Children.Remove(_selectionShape);
            _selectionShape = null;
        }
        // A box under 2 units wide or high counts as a click, and a click opens the current
        // preview image, if it still exists, in its own window.
        if (rect.Width < 2 || rect.Height < 2)
        {
            // 视为单击（没产生拖拽区域）：点一下图片弹出大图窗口看原图细节。
            if (!_running && !_confirmingRun && _previewPath is not null && File.Exists(_previewPath) && IsImage(_previewPath))
                OpenImage(_previewPath);
            return;
        }

        // Single-box mode replaces the previous box and its mark instead of adding another.
        if (!SupportsMultiBox)
        {
            _selections.Clear();
            foreach (var old in _selectionMarks) SelectionCanvas.Children.Remove(old);
            _selectionMarks.Clear();
        }
        _selections.Add(rect);
        var mark = NewSelectionMark(rect);
        _selectionMarks.Add(mark);
        SelectionCanvas.Children.Add(mark);
        // The field is rewritten before the hint so both reflect the new box count.
        WriteSelectionToField();
        UpdateSelectionHint();
    }

    /// <summary>
    /// Reuses one live rectangle for the whole drag and only moves or resizes it.
    /// </summary>
    private void DrawSelection(Rect rect)
    {
        rect = NormalizeRect(rect);
        if (_selectionShape is null)
        {
            _selectionShape = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(79, 195, 161)),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(45, 79, 195, 161))
            };
            SelectionCanvas.Children.Add(_selectionShape);
        }
        _selectionShape.Width = rect.Width;
        _selectionShape.Height = rect.Height;
        Canvas.SetLeft(_selectionShape, rect.Left);
        Canvas.SetTop(_selectionShape, rect.Top);
    }

    /// <summary>画一个已确定的框（含半透明填充），不依赖拖拽状态。</summary>
    private static Rectangle NewSelectionMark(Rect rect)
    {
        // Uses the same colors as the live drag rectangle, so a finished box looks the same as it
        // did while dragging.
        Rectangle rectangle = new()
        {
            Stroke = new SolidColorBrush(Color.FromRgb(79, 195, 161)),
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(45, 79, 195, 161)),
            Width = rect.Width,
            Height = rect.Height
        };
        Canvas.SetLeft(rectangle, rect.Left);
        Canvas.SetTop(rectangle, rect.Top);
        return rectangle;
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        if (!_running && !_confirmingRun) ClearSelection();
    }

    private void UndoSelection_Click(object sender, RoutedEventArgs e)
    {
        if (!_running && !_confirmingRun) UndoSelection();
    }

    /// <summary>
    /// Multi-box only when a "框选区域" editor exists; a page with only "产品框选" is single-box.
    /// </summary>
    private bool SupportsMultiBox => _editors.Any(x => x.Definition.Label == "框选区域");

    private TextBox? SelectionTarget() =>
        _editors.FirstOrDefault(x => x.Definition.Label is "框选区域" or "产品框选")?.TextBox;

    private void ClearSelection()
    {
        ClearSelectionVisuals();
        var target = SelectionTarget();
        // Visuals are always cleared, but the field text is emptied only when no task is running
        // or awaiting confirmation.
        if (!_running && !_confirmingRun && target is not null)
            target.Text = "";
        UpdateSelectionHint();
    }

    private void ClearSelectionVisuals()
    {
        _selectionStart = null;
        // Releasing any capture stops an unfinished drag from going on after the clear.
        if (SelectionCanvas.IsMouseCaptured) SelectionCanvas.ReleaseMouseCapture();
        _selections.Clear();
        foreach (var rect in _selectionMarks) SelectionCanvas.Children.Remove(rect);
        _selectionMarks.Clear();
        if (_selectionShape is not null)
        {
            SelectionCanvas.Children.Remove(_selectionShape);
            _selectionShape = null;
        }
    }

    /// <summary>撤销最后一个已完成的框（不清空其它框）。</summary>
    private void UndoSelection()
    {
        if (_selections.Count == 0) return;
        _selections.RemoveAt(_selections.Count - 1);
        // Marks are checked separately from boxes, so the two lists are trimmed independently.
        if (_selectionMarks.Count > 0)
        {
            SelectionCanvas.Children.Remove(_selectionMarks[^1]);
            _selectionMarks.RemoveAt(_selectionMarks.Count - 1);
        }
        WriteSelectionToField();
        UpdateSelectionHint();
    }

    /// <summary>把内部框写成 框选区域 字段的归一化行（坐标 0~1，随图片大小自适应）。多框换行，去水印按行逐框处理。</summary>
    private void WriteSelectionToField()
    {
        var target = SelectionTarget();
        // The field is left unchanged during a run or confirmation.
        if (_running || _confirmingRun || target is null) return;
        if (_selections.Count == 0)
        {
            target.Text = "";
            return;
        }
        // Without a display rectangle no coordinates can be computed, so the field keeps its
        // previous text.
        if (_imageDisplayRect.IsEmpty) return;

        // 单框格式只认最后一个框。
        var selectedRects = SupportsMultiBox
            ? _selections.AsEnumerable()
            : _selections.Skip(Math.Max(0, _selections.Count - 1)).ToList();
        // Zero-sized boxes are skipped; if none remain, the field becomes empty.
        var lines = (from r in selectedRects
                     where r.Width > 0 && r.Height > 0
                     select ToNormalizedLine(r)).ToArray();
        target.Text = lines.Length == 0 ? "" : string.Join("\n", lines);
    }

    private string ToNormalizedLine(Rect rect)
    {
        // Example: display rectangle (0, 50, 400, 200) and a box from (100, 100) to (300, 150)
        // give 0.25, 0.25, 0.75 and 0.5. Values are clamped to 0–1.
        double x1 = Math.Clamp((rect.Left - _imageDisplayRect.Left) / _imageDisplayRect.Width, 0d, 1d);
        double y1 = Math.Clamp((rect.Top - _imageDisplayRect.Top) / _imageDisplayRect.Height, 0d, 1d);
        double x2 = Math.Clamp((rect.Right - _imageDisplayRect.Left) / _imageDisplayRect.Width, 0d, 1d);
        double y2 = Math.Clamp((rect.Bottom - _imageDisplayRect.Top) / _imageDisplayRect.Height, 0d, 1d);
        // Invariant culture keeps the decimal point a dot. At most six decimals are written, and
        // trailing zeros are dropped.
        return string.Join(",", new[] { x1, y1, x2, y2 }.Select(v => v.ToString("0.######", CultureInfo.InvariantCulture)));
    }

    private Point ClampToImage(Point point)
    {
        // The display rectangle is recomputed on every call. If it is empty, the point is returned
        // unchanged.
        UpdateImageDisplayRect();
        if (_imageDisplayRect.IsEmpty) return point;
        return new Point(
            Math.Clamp(point.X, _imageDisplayRect.Left, _imageDisplayRect.Right),
            Math.Clamp(point.Y, _imageDisplayRect.Top, _imageDisplayRect.Bottom));
    }
}
