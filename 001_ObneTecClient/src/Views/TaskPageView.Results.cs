using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views;

/// <summary>The result side of the page: the finished run, the gallery, live delivery, the preview buttons and the thumbnail cache.</summary>
public partial class TaskPageView
{
    private static readonly Regex SavedImagePath = new(
        @"(?:[A-Za-z]:\\|/)[^\r\n""「」『』，,；;（）()]+?\.(?:png|jpe?g|webp|bmp|gif|tiff?)\b", RegexOptions.IgnoreCase);

    // ----- the finished run -----

    private void ShowResult(NativeTaskResult result)
    {
        _lastText = result.Text ?? "";
        _lastOutDir = result.OutDir ?? "";
        TxtResult.Text = _lastText;
        var images = result.Files.Concat(result.ReviewFiles).Where(p => IsImage(p) && File.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var blocked = result.Outcome == NativeTaskOutcome.BlockedByApplicationBoundary;
        (TxtStatus.Text, TxtStatus.Foreground) = blocked ? ("未执行", TechBrush("TechSubText"))
            : result.Cancelled ? ("已停止", TechBrush("TechSubText"))
            : result.OutcomeUnknown ? ("结果未知", TechBrush("TechDanger"))
            : result.Failed ? (images.Length > 0 ? "部分完成" : "执行失败", TechBrush("TechDanger"))
            : ("已完成", TechBrush("TechGreen"));

        var notes = new List<string>();
        if (blocked) notes.Add(result.BlockingReason);
        if (images.Length > 0) notes.Add($"已输出 {images.Length} 张图片");
        if (result.ReviewFiles.Count > 0) notes.Add($"其中 {result.ReviewFiles.Count} 个文件待人工复核");
        if (result.FailureItemCount > 0) notes.Add($"失败 {result.FailureItemCount} 项" + (result.FailureSummary.Length > 0 ? "：" + result.FailureSummary : ""));
        if (result.OutcomeUnknown) notes.Add("云端请求结果未知，可能已扣费；再次执行前请先核对输出目录");
        if (result.Failed && !blocked && result.FailureItemCount == 0 && LatestErrorLine() is { Length: > 0 } error) notes.Add(error);
        TxtResultSummary.Text = string.Join("；", notes);

        if (_useResultTabs)
            RenderSegments(PromptSegments(_lastText), _uiKind == "prompt_reverse" ? SegmentEmptyMessage.Reverse : SegmentEmptyMessage.Prompt);
        if (images.Length > 0)
        {
            if (_uiKind == "label_design" && result.Semantics == NativeTaskSemantics.Candidates)
                _candidatePaths.UnionWith(images.Intersect(result.Files));
            RenderCandidates(_resultImages.Concat(images).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            if (_uiKind != "label_design") SetResultPreview(images[0]);
        }
        if (_uiKind == "label_design")
        {
            // The first finished candidate is taken when nothing is chosen yet, as during the run; a
            // failed candidate's evidence (a review file) is never taken.
            if (result.Semantics == NativeTaskSemantics.Candidates && string.IsNullOrWhiteSpace(ValueOf("已选标签路径")) && images.Intersect(result.Files).FirstOrDefault() is { } finished)
                SelectLabelCandidate(finished, true);
            UpdateLabelStepTurn(result);
        }
        if (_uiKind == "main_image") EnsureMainImageLivePreview();

        BtnViewResult.Visibility = _lastText.Length > 0 && TxtActions.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        if (Directory.Exists(_lastOutDir) && (result.Files.Count > 0 || _openOutPersistent))
            BtnOpenOut.Visibility = Visibility.Visible;
        Log(TxtStatus.Text + (TxtResultSummary.Text.Length > 0 ? "：" + TxtResultSummary.Text : "") + (_lastOutDir.Length > 0 ? "（输出目录：" + _lastOutDir + "）" : ""));
    }

    /// <summary>Prompt cards: reverse results by their timed segments; generated prompts by @@SEG@@ blocks, segment headings or blank-line groups.</summary>
    private static List<PromptSegment> PromptSegments(string text, bool reverse)
    {
        if (reverse) return ParseReverseSegments(text);
        var blocks = text.Contains("@@SEG@@", StringComparison.Ordinal) ? SplitSegmentBlocks(text) : SplitBySegmentPrefix(text);
        if (blocks.Count < 2) blocks = SplitByBlankLines(text);
        if (blocks.Count < 2) return new();
        return blocks.Select((body, i) => new PromptSegment("分段" + (i + 1 < ChineseNumbers.Length ? ChineseNumbers[i + 1] : (i + 1).ToString()), "", body)).ToList();
    }

    private List<PromptSegment> PromptSegments(string text) => PromptSegments(text, _uiKind == "prompt_reverse");

    /// <summary>The text pages' result area: segment cards first, the whole text on the second tab.</summary>
    private void BuildResultTabs(string emptyText)
    {
        if (_resultTabs is null)
        {
            DetachFromParent(TxtResult);
            _segmentHost = new StackPanel { Margin = new Thickness(2) };
            _resultTabs = new TabControl();
            _resultTabs.Items.Add(new TabItem { Header = "分段卡片", Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _segmentHost } });
            _resultTabs.Items.Add(new TabItem { Header = "完整结果", Content = TxtResult });
            ResultTextGroup.Content = _resultTabs;
        }
        RenderSegments(_segments.ToArray(), emptyText);
    }

    private void RenderSegments(IReadOnlyList<PromptSegment> segments, string emptyText)
    {
        var cards = segments.ToArray();
        _segments.Clear();
        _segments.AddRange(cards);
        if (_segmentHost is null) return;
        _segmentHost.Children.Clear();
        if (cards.Length == 0)
        {
            _segmentHost.Children.Add(new TextBlock { Text = emptyText, TextWrapping = TextWrapping.Wrap, Foreground = TechBrush("TechSubText"), Margin = new Thickness(4) });
            return;
        }
        foreach (var segment in cards)
        {
            var copy = new Button { Content = "复制本段", Style = (Style)FindResource("TechBtnGhost"), FontSize = 11, Padding = new Thickness(8, 1, 8, 1) };
            copy.Click += (_, _) => ToastAction(TryCopy(segment.Body) ? $"已复制「{segment.Title}」。" : "复制失败：剪贴板被其它程序占用，请重试。");
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(copy, Dock.Right);
            head.Children.Add(copy);
            head.Children.Add(new TextBlock
            {
                Text = segment.Title + (segment.Note.Length > 0 ? "　" + segment.Note : ""),
                FontWeight = FontWeights.SemiBold,
                Foreground = TechBrush("TechText"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var body = new TextBox { Text = segment.Body, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
            _segmentHost.Children.Add(new Border
            {
                BorderBrush = TechBrush("TechLine"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = new StackPanel { Children = { head, body } },
            });
        }
    }

    /// <summary>The gallery: one thumbnail button per image; a click previews it, on label pages it also chooses the design, a double click opens it large.</summary>
    private void RenderCandidates(string[] paths)
    {
        _resultImages = paths;
        CandidatePanel.Children.Clear();
        foreach (var path in paths.Where(p => File.Exists(p) && IsImage(p)))
        {
            var thumb = new Image { Width = 96, Height = 96, Stretch = Stretch.Uniform, Tag = path };
            if (TryGetThumb(path, out var cached)) thumb.Source = cached;
            else QueueThumbLoad(thumb, path, 160);
            var name = new TextBlock { Text = Path.GetFileName(path), FontSize = 11, Width = 96, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center };
            var button = new Button
            {
                Tag = path,
                Style = (Style)FindResource("TechBtnGhost"),
                Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 6, 6),
                ToolTip = path,
                Content = new StackPanel { Children = { thumb, name } },
            };
            button.Click += (_, _) =>
            {
                if (_uiKind == "label_design" && !_running && !_confirmingRun) SelectLabelCandidate(path, false);
                SetResultPreview(path);
            };
            button.MouseDoubleClick += (_, _) => OpenImage(path);
            CandidatePanel.Children.Add(button);
        }
        UpdateGalleryItemWidths();
        RenderMainThumbs();
        if (_uiKind == "label_design") HighlightLabelSelection();
    }

    /// <summary>A new run starts with an empty live preview and gallery, so earlier files are not taken for this run's output.</summary>
    private void ResetLivePreviewContext()
    {
        _liveResultImages.Clear();
        _livePreviewPath = null;
        LivePreviewImage.Source = null;
        RenderCandidates(Array.Empty<string>());
    }

    /// <summary>Before a scene batch: the plan in the log, and the folder and start time that the live delivery watch uses.</summary>
    private void AnnouncePlannedSceneBatch(IReadOnlyDictionary<string, string> fields)
    {
        if (_uiKind is not ("prod_replace" or "detail_replace" or "detail_design")) return;
        _detailRunStartUtc = DateTime.UtcNow;
        var save = fields.TryGetValue("保存位置", out var s) ? s.Trim().Trim('"') : "";
        try { _detailTaskDir = save.Length > 0 ? Path.GetFullPath(save) : NativeTaskExecutor.DefaultOutputDirectory(_def.Kind); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { _detailTaskDir = ""; }
        var scenes = SplitPaths(fields.TryGetValue("场景图路径", out var list) || fields.TryGetValue("详情页参考图", out list) ? list : "").Count(p => File.Exists(p.Trim('"')));
        if (scenes > 0) Log($"本次计划处理 {scenes} 张场景图，成品会陆续出现在右侧预览。");
    }

    // ----- live delivery, read from the log -----

    private static string? ExtractSavedImagePath(string message)
    {
        // A failed or skipped item's line names its input, not a written file.
        if (message.StartsWith("[FAIL]", StringComparison.Ordinal) || message.StartsWith("[SKIP]", StringComparison.Ordinal)) return null;
        foreach (Match m in SavedImagePath.Matches(message))
            if (File.Exists(m.Value)) return m.Value;
        return null;
    }

    /// <summary>"第 N 项：已交付 name（…）": the delivered file under this run's output folder.</summary>
    private string? ResolveDetailDeliveredPath(string message)
    {
        var at = message.IndexOf("已交付 ", StringComparison.Ordinal);
        if (at < 0 || !Directory.Exists(_detailTaskDir)) return null;
        var name = message[(at + 4)..];
        var end = name.IndexOfAny(new[] { '（', '(' });
        name = (end >= 0 ? name[..end] : name).Trim();
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        return Directory.EnumerateFiles(_detailTaskDir, name, SearchOption.AllDirectories)
            .FirstOrDefault(p => File.GetLastWriteTimeUtc(p) >= _detailRunStartUtc);
    }

    /// <summary>A delivery line without a file name: every image written to the output folder since the run began joins the live results.</summary>
    private void SweepDetailOutputForNewDelivery(string message)
    {
        if (!message.Contains("交付", StringComparison.Ordinal) || !Directory.Exists(_detailTaskDir)) return;
        foreach (var path in Directory.EnumerateFiles(_detailTaskDir, "*", SearchOption.AllDirectories)
                     .Where(p => IsImage(p) && File.GetLastWriteTimeUtc(p) >= _detailRunStartUtc)
                     .Where(p => !_resultImages.Contains(p, StringComparer.OrdinalIgnoreCase)).ToArray())
            PushLiveResultFile(path);
    }

    // ----- preview and its buttons -----

    /// <summary>The button bar overlays the bottom of the preview; the image keeps clear of it on both edges so it stays centred for box selection.</summary>
    private void SyncPreviewButtonBarClearance()
    {
        var clearance = PreviewButtonBar.IsVisible && ReferenceEquals(PreviewButtonBar.Parent, PreviewHost) ? PreviewButtonBar.ActualHeight : 0;
        PreviewImage.Margin = new Thickness(6, 6 + clearance, 6, 6 + clearance);
        UpdateImageDisplayRect();
    }

    private void PreviewHost_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Left or Key.Right) StepPreview(e.Key == Key.Left ? -1 : 1);
        else if (e.Key == Key.Escape && _framingActive) SetFramingActive(false);
        else if (e.Key is Key.Delete or Key.Back && _selections.Count > 0 && !_running && !_confirmingRun) UndoSelection();
        else return;
        e.Handled = true;
    }

    private void StepPreview(int delta)
    {
        var list = _resultImages.Where(File.Exists).ToArray();
        if (list.Length == 0) { PreviewFeedback("暂无结果图可切换。"); return; }
        var at = _previewPath is null ? -1 : Array.FindIndex(list, p => string.Equals(p, _previewPath, StringComparison.OrdinalIgnoreCase));
        var next = at < 0 ? 0 : (at + delta + list.Length) % list.Length;
        SetResultPreview(list[next]);
        HighlightMainThumbs();
        PreviewFeedback($"第 {next + 1} / {list.Length} 张：{Path.GetFileName(list[next])}");
    }

    private void BtnPrevImage_Click(object sender, RoutedEventArgs e) => StepPreview(-1);

    private void BtnNextImage_Click(object sender, RoutedEventArgs e) => StepPreview(1);

    private void BtnEnlargeImage_Click(object sender, RoutedEventArgs e)
    {
        if (_previewPath is null) { PreviewFeedback("预览区还没有图片。"); return; }
        OpenImage(_previewPath);
    }

    private void BtnSaveImage_Click(object sender, RoutedEventArgs e)
    {
        if (_previewPath is null || !File.Exists(_previewPath)) { PreviewFeedback("预览区还没有可保存的图片。"); return; }
        var dialog = new SaveFileDialog { FileName = Path.GetFileName(_previewPath), Filter = "图片文件|*" + Path.GetExtension(_previewPath) + "|所有文件|*.*" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            File.Copy(_previewPath, dialog.FileName, true);
            PreviewFeedback("已保存：" + dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PreviewFeedback("保存失败：" + ex.Message);
        }
    }

    private void BtnOpenOut_Click(object sender, RoutedEventArgs e)
    {
        var dir = Directory.Exists(_lastOutDir) ? _lastOutDir : ValueOf("保存位置").Trim('"');
        if (!Directory.Exists(dir)) dir = NativeTaskExecutor.DefaultOutputDirectory(_def.Kind);
        if (!Directory.Exists(dir)) { PreviewFeedback("输出文件夹还不存在：执行一次任务后会自动创建。"); return; }
        Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
    }

    private void BtnViewResult_Click(object sender, RoutedEventArgs e)
        => new ResultWindow(_def.Title + " · 结果", _lastText) { Owner = Window.GetWindow(this) }.ShowDialog();

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_cts is null || _cts.IsCancellationRequested) return;
        _cts.Cancel();
        BtnCancel.IsEnabled = false;
        _statusPrefix = "正在停止…";
        TxtStatus.Text = _statusPrefix;
        Log("已请求停止：进行中的请求返回后结束，不再提交新的请求。");
    }

    // ----- bitmaps and the thumbnail cache -----

    /// <summary>A frozen bitmap read fully into memory, so the file stays free; a width above 0 decodes smaller.</summary>
    private static BitmapSource LoadBitmap(string path, int decodeWidth)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
        bitmap.UriSource = new Uri(Path.GetFullPath(path));
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    // A rewritten file gets a new key, so its old thumbnail is not shown.
    private static string ThumbKey(string path) => path + "|" + File.GetLastWriteTimeUtc(path).Ticks;

    private static bool TryGetThumb(string path, out BitmapSource? thumb)
    {
        lock (_thumbCacheLock) return _thumbCache.TryGetValue(ThumbKey(path), out thumb);
    }

    private static void RememberThumb(string path, BitmapSource thumb)
    {
        lock (_thumbCacheLock)
        {
            if (_thumbCache.Count >= ThumbCacheLimit) _thumbCache.Clear();
            _thumbCache[ThumbKey(path)] = thumb;
        }
    }

    private static bool SmallFile(string path) => new FileInfo(path).Length <= InlineThumbMaxBytes;

    /// <summary>Decodes off the UI thread, three at a time; the image gets the bitmap only if it still shows the same path.</summary>
    private static bool QueueThumbLoad(Image image, string path, int size)
    {
        _ = Task.Run(async () =>
        {
            await _thumbGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var bitmap = LoadBitmap(path, size);
                RememberThumb(path, bitmap);
                await image.Dispatcher.InvokeAsync(() => { if (Equals(image.Tag, path)) image.Source = bitmap; });
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // A broken file keeps its empty tile.
            }
            finally
            {
                _thumbGate.Release();
            }
        });
        return true;
    }

    /// <summary>
    /// The shell's thumbnail (a video's first frame); when the shell has none, its icon for the
    /// extension, kept per extension.
    /// </summary>
    private static BitmapSource? GetShellThumbnail(string path, int size)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return ShellImage(path, size, 0) ?? CachedIcon();

        BitmapSource? CachedIcon()
        {
            lock (_shellThumbLock)
            {
                if (_shellThumbCache.TryGetValue(extension, out var icon)) return icon;
                icon = ShellImage(path, size, 0x4);
                if (icon is not null) _shellThumbCache[extension] = icon;
                return icon;
            }
        }
    }

    private static BitmapSource? ShellImage(string path, int size, int flags)
    {
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            SHCreateItemFromParsingName(path, 0, ref iid, out var factory);
            if (factory.GetImage(new NativeSize { Width = size, Height = size }, flags, out var bitmap) != 0 || bitmap == 0) return null;
            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                DeleteObject(bitmap);
            }
        }
        catch (Exception ex) when (ex is COMException or FileNotFoundException or ArgumentException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
