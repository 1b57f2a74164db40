/*
 * Handles the page's file-path inputs: drag-and-drop checks, filtering paths against each field's
 * filter, merging accepted paths into the field's newline-separated text box, drawing thumbnail
 * tiles, and opening images in a viewer. Drops go through FindEditor to the owning FieldEditor,
 * are screened cheaply by extension during drag-over, and are checked again against the disk in
 * AddPaths before the text is written. RefreshThumbnails rebuilds a panel from that text, and each
 * tile's buttons either edit the text or call SetPreview and OpenImage. The shared flags _running
 * and _confirmingRun block every edit path here, and _resultImages/_resultViewers link result
 * images to the open viewer windows.
 */
namespace ObneTec.Client.Views;

using ObneTec.Client.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

public partial class TaskPageView : UserControl
{
    /// <summary>
    /// Runs on every drag movement, so it checks only extensions and never touches the disk;
    /// e.Handled is set on every path that reaches the end, so outer handlers cannot override the
    /// effect.
    /// </summary>
    private void FileBox_DragOver(object sender, DragEventArgs e)
    {
        // An inner element that already decided the effect wins; this handler leaves its choice
        // alone.
        if (e.Handled) return;
        var owner = sender as FrameworkElement;
        var editor = owner is null ? null : FindEditor(owner);
        var paths = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
        // One matching path is enough to show the Copy cursor; the per-path disk check happens
        // later in AddPaths, which may still reject all of them.
        var enabled = !_running && !_confirmingRun && editor?.Container.IsEnabled == true && IsFieldActive(editor) && paths?.Any(path => MatchesFileFilterFast(path, editor.Definition)) == true;
        e.Effects = enabled ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Repeats the drag-over gating because the drop is what actually writes to the text box.
    /// </summary>
    private void FileBox_Drop(object sender, DragEventArgs e)
    {
        if (e.Handled || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Marked handled before the gating checks, so a rejected drop still stops bubbling.
        e.Handled = true;
        var owner = sender as FrameworkElement;
        var editor = owner is null ? null : FindEditor(owner);
        if (_running || _confirmingRun || editor?.Container.IsEnabled != true || !IsFieldActive(editor)) return;
        if (editor.TextBox is null) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(editor.Definition, editor.TextBox, paths);
    }

    /// <summary>
    /// Matches the element itself or any visual descendant of a drop zone; the first editor in
    /// _editors order wins if several could match.
    /// </summary>
    private FieldEditor? FindEditor(FrameworkElement element)
        => _editors.FirstOrDefault(e => ReferenceEquals(e.TextBox, element) || ReferenceEquals(e.Control, element) || ReferenceEquals(e.DropZone, element) || e.DropZone is not null && IsDescendantOf(element, e.DropZone));

    private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
    {
        // The walk starts at the child itself, so an element counts as its own descendant.
        for (var current = child; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor)) return true;
        }
        return false;
    }

    /// <summary>
    /// Path.GetExtension includes the leading dot, so the entries must too; the comparison ignores
    /// case, so "A.PNG" counts as an image.
    /// </summary>
    private static bool IsImage(string path) => new[] { ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif", ".tif", ".tiff" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static bool IsVideoFile(string path) => new[] { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".wmv", ".flv", ".ts" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each line is trimmed of whitespace and then of quotes, so a line like  "C:\a b.png"  yields
    /// C:\a b.png; blank lines are dropped.
    /// </summary>
    private static IEnumerable<string> SplitPaths(string text) => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim().Trim('"')).Where(p => p.Length > 0);

    /// <summary>
    /// The disk-checked counterpart of MatchesFileFilterFast: directory fields need an existing
    /// directory, file fields need an existing file that also fits the pattern.
    /// </summary>
    private static bool MatchesFileFilter(string path, FieldDef field)
    {
        if (field.IsDir) return Directory.Exists(path);
        if (!File.Exists(path)) return false;
        return MatchesFilePattern(path, field);
    }

    private static bool MatchesFileFilterFast(string path, FieldDef field)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Trailing separators are removed first so that "C:\photos\" gives an empty extension and
        // is treated as a folder.
        var trimmed = path.TrimEnd('\\', '/');
        var extension = Path.GetExtension(trimmed);
        // A directory field takes any path without an extension; a file field takes a pattern
        // match, or an extensionless path when AllowFolder is set.
        if (field.IsDir) return extension.Length == 0;
        if (MatchesFilePattern(trimmed, field)) return true;
        return field.AllowFolder && extension.Length == 0;
    }

    private static bool MatchesFilePattern(string path, FieldDef field)
    {
        if (field.IsDir) return true;
        // FileFilter uses the "Description|*.png;*.jpg" form and only the segment after the first
        // bar is read; with no bar the filter means all files.
        var parts = field.FileFilter.Split('|');
        var patterns = (parts.Length > 1 ? parts[1] : "*.*").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim().ToLowerInvariant()).ToArray();
        // Example: "Images|*.PNG; *.jpg" gives ["*.png","*.jpg"], and "x.Jpg" has extension
        // ".jpg", which equals "*.jpg"[1..]; a bare ".jpg" or "*" pattern also matches.
        if (patterns.Length == 0 || patterns.Contains("*.*")) return true;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return patterns.Any(pattern => pattern is "*" || pattern == extension || pattern.StartsWith("*.", StringComparison.Ordinal) && pattern[1..] == extension);
    }

    private void AddPaths(FieldDef field, TextBox target, IEnumerable<string> paths)
    {
        if (_running || _confirmingRun || !target.IsEnabled) return;
        // Directory fields keep only existing directories; file fields keep existing matching
        // files, plus existing folders when AllowFolder is set. Every kept path is made absolute.
        var accepted = paths.Where(path => field.IsDir ? Directory.Exists(path) : MatchesFileFilter(path, field) || field.AllowFolder && Directory.Exists(path)).Select(Path.GetFullPath).ToArray();
        // If nothing is accepted the text is left as it was and only a log line explains why.
        if (accepted.Length == 0)
        {
            Log("未添加文件：格式不符合该输入区要求。");
            return;
        }

        // In multi mode, existing entries that still exist are made absolute, while missing ones
        // stay as typed; new paths are appended and duplicates are dropped case-insensitively,
        // keeping the first. Example: "C:\a.png" plus a drop of "c:\A.PNG" and "C:\b.png" gives
        // "C:\a.png" and "C:\b.png". In single mode the text is replaced by the first accepted
        // path.
        target.Text = string.Join(Environment.NewLine, field.AllowMultiple
            ? SplitPaths(target.Text).Select(path => File.Exists(path) || Directory.Exists(path) ? Path.GetFullPath(path) : path).Concat(accepted).Distinct(StringComparer.OrdinalIgnoreCase)
            : accepted.Take(1));
        // Only the two image-path fields feed the preview, and only when a selection target
        // exists; the first accepted existing image becomes the preview.
        if (SelectionTarget() is not null && !_running && !_confirmingRun && field.Label is "图片路径" or "产品图路径")
        {
            var selectedImage = accepted.FirstOrDefault(p => File.Exists(p) && IsImage(p));
            if (selectedImage is not null) SetPreview(selectedImage);
        }
    }

    /// <summary>
    /// 输入图被清空时同步移除右侧预览与已画框。
    /// </summary>
    private void ClearPreviewIfInputEmptied(TextBox target)
    {
        if (_running || _confirmingRun)
        {
            return;
        }

        if (SelectionTarget() is not { })
        {
            return;
        }

        var editor = FindEditor(target);
        if (editor is null || editor.Definition.Label is not ("图片路径" or "产品图路径"))
        {
            return;
        }

        if (target.Text.Trim().Length > 0)
        {
            return;
        }

        // With no preview loaded there is nothing to clear, which also prevents the log line from
        // repeating on every edit of an already empty box.
        if (PreviewImage.Source is null)
        {
            return;
        }

        // Resetting _previewPath means a later SyncViewerPath call for the same file will load it
        // again instead of skipping it.
        _previewPath = null;
        PreviewImage.Source = null;
        ClearSelection();
        Log("输入图已清空：右侧预览与已画框同步清除。");
    }

    /// <summary>
    /// Colours the text box red and lists every missing path in its tooltip; empty strings are
    /// ignored, and the normal brush and empty tooltip return once all paths exist.
    /// </summary>
    private void MarkPathState(FieldEditor? editor, string[] paths)
    {
        var t = editor?.TextBox;
        if (t is null) return;
        var missing = paths.Where(p => p.Length > 0 && !File.Exists(p) && !Directory.Exists(p)).ToArray();
        if (missing.Length == 0)
        {
            t.Foreground = (Brush)FindResource("TechText");
            t.ToolTip = null;
        }
        else
        {
            t.Foreground = (Brush)FindResource("TechDanger");
            t.ToolTip = "文件已不存在（可能被删除或移动）：\n" + string.Join("\n", missing) + "\n点右侧「清空」移除后可重新选择。";
        }
    }

    /// <summary>
    /// Rebuilds the whole panel from the current text on each call, so the tiles always mirror the
    /// text box rather than holding state of their own.
    /// </summary>
    private void RefreshThumbnails(TextBox target, WrapPanel panel)
    {
        panel.Children.Clear();
        var editor = FindEditor(target);
        var paths = SplitPaths(target.Text).ToArray();
        MarkPathState(editor, paths);
        // The add button and upload actions appear only once a path exists; while the box is empty
        // the placeholder takes their place.
        if (editor?.UploadAddButton is not null) editor.UploadAddButton.Visibility = paths.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
        if (editor?.UploadActions is not null) editor.UploadActions.Visibility = paths.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
        panel.HorizontalAlignment = paths.Length == 0 ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left;
        if (paths.Length == 0 && editor is not null)
        {
            var (unit, icon) = UploadRole(editor.Definition);
            // The "prod_replace" and "label_design" kinds use a compact placeholder with auto
            // height, smaller icon and text, and hints specific to each field label.
            var descriptor = _uiKind is "prod_replace" or "label_design";
            var placeholder = new StackPanel { Height = descriptor ? double.NaN : 82, VerticalAlignment = VerticalAlignment.Center, ToolTip = editor.Definition.Label };
            placeholder.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = descriptor ? 18 : 24, Foreground = (Brush)FindResource("TechCyan"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, descriptor ? 6 : 12, 0, descriptor ? 4 : 8) });
            var hintText = !descriptor
                ? "点击或拖入" + unit
                : _uiKind == "label_design" ? "点击 / 拖入图片"
                : _uiKind == "prod_replace" && editor.Definition.Label == "产品图路径" ? "点击选择产品图"
                : _uiKind == "prod_replace" && editor.Definition.Label == "场景图路径" ? "拖拽场景主图到此处"
                : "点击或拖入图片";
            placeholder.Children.Add(new TextBlock { Text = hintText, FontSize = descriptor ? 11 : 12, Foreground = (Brush)FindResource("TechSubText"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            if (_uiKind == "prod_replace" && editor.Definition.Label == "场景图路径")
            {
                placeholder.Children.Add(new TextBlock { Text = "或点「浏览」添加（可多张）", FontSize = descriptor ? 11 : 12, Foreground = (Brush)FindResource("TechSubText"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            }

            // WrapPanel 在面板父级为 ScrollViewer 时无法继承外层高度，
            // 把占位包在撑满面板的容器里可水平+垂直居中。
            var fillHost = panel.Parent is ScrollViewer hostScroller
                ? hostScroller.Height is not (0 or double.NaN) && hostScroller.Height > 0 ? hostScroller.Height
                : hostScroller.MinHeight is not (0 or double.NaN) && hostScroller.MinHeight > 0 ? hostScroller.MinHeight
                : 0
            : 0;
            // The wrapper cell binds to the scroller's actual size so the placeholder can centre
            // both ways. Its MinHeight is the scroller's fixed Height or MinHeight, raised to the
            // placeholder height if that is larger. Example: Height NaN, MinHeight 120,
            // placeholder 82 gives 120.
            if (fillHost > 0 && panel.Parent is ScrollViewer wrapHostScroller)
            {
                fillHost = Math.Max(fillHost, double.IsNaN(placeholder.Height) ? 0 : placeholder.Height);
                var fillCell = new Grid
                {
                    MinHeight = fillHost,
                    Tag = "upload-placeholder-host"
                };
                fillCell.Children.Add(placeholder);
                fillCell.SetBinding(FrameworkElement.HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = wrapHostScroller, Mode = System.Windows.Data.BindingMode.OneWay });
                fillCell.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = wrapHostScroller, Mode = System.Windows.Data.BindingMode.OneWay });
                panel.Children.Add(fillCell);
            }
            else
            {
                panel.Children.Add(placeholder);
            }
        }

        var dropZone = editor?.DropZone;
        // Fill layouts need an explicit, finite drop-zone size larger than TextureZoneGap; an
        // auto-sized zone falls back to the standard 80x88 tiles.
        var zoneReady = dropZone is not null && !double.IsNaN(dropZone.Width) && dropZone.Width > TextureZoneGap && !double.IsNaN(dropZone.Height) && dropZone.Height > TextureZoneGap;
        // A single product image fills the zone, while scene images form a four-column grid.
        // Example: a width of 400 gives floor(392/4) - 6 = 92 per tile, and the 6 of horizontal
        // margin brings each cell back to 98.
        var fillProduct = editor?.Definition.Label.Contains("产品图") == true && paths.Length == 1 && zoneReady;
        var fillScene = editor?.Definition.Label == "场景图路径" && zoneReady;
        var sceneGridTileSide = fillScene ? Math.Floor((dropZone!.Width - 8) / 4) - 6 : double.NaN;

        // 缩略图不逐张同步解码原图：小图在时间预算内直接解码，其余排队异步加载。
        var thumbBudget = Stopwatch.StartNew();
        foreach (var path in paths)
        {
            var productTile = fillProduct;
            double tileW = productTile ? Math.Max(60, dropZone!.Width - 8) : !double.IsNaN(sceneGridTileSide) ? Math.Max(56, sceneGridTileSide) : 80;
            double tileH = productTile ? Math.Max(60, dropZone!.Height - 8) : 88;
            var grid = new Grid
            {
                Width = tileW,
                Height = tileH,
                Margin = productTile ? new Thickness(0) : new Thickness(3, 2, 3, 5),
                ToolTip = path
            };
            var thumbFrame = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = (Brush)FindResource("TechCard"),
                BorderBrush = (Brush)FindResource("TechLine"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4)
            };
            var missingPath = !File.Exists(path) && !Directory.Exists(path);
            if (missingPath) thumbFrame.BorderBrush = (Brush)FindResource("TechDanger");
            var inner = new StackPanel();
            var thumb = new Image { Width = productTile ? tileW - 10 : tileW - 12, Height = productTile ? tileH - 10 : 50, Stretch = Stretch.Uniform };
            var thumbClip = new Border { CornerRadius = new CornerRadius(7), Background = (Brush)FindResource("TechBg"), ClipToBounds = true, Child = thumb };
            Border displayThumb = thumbClip;
            var loadingThumb = false;
            try
            {
                if (File.Exists(path))
                {
                    if (IsImage(path))
                    {
                        thumb.Tag = path;
                        // A cached thumbnail is reused first; inline decoding applies only to
                        // small files while the budget lasts.
                        if (TryGetThumb(path, out var remembered)) thumb.Source = remembered;
                        else if (SmallFile(path) && thumbBudget.ElapsedMilliseconds < InlineThumbBudgetMs)
                        {
                            var small = LoadBitmap(path, 160); RememberThumb(path, small); thumb.Source = small;
                        }
                        else
                        {
                            // A pending queued load keeps the Image element in place instead of
                            // swapping in the filename text.
                            loadingThumb = QueueThumbLoad(thumb, path, 160);
                        }
                    }
                    else if (IsVideoFile(path))
                    {
                        // 视频取系统缩略图；失败时回退为文件名文字。
                        thumb.Source = GetShellThumbnail(path, 160);
                    }
                }
            }
            catch
            {
                // 缩略图为装饰性内容，坏文件不应影响结果提交。
            }

            // Falls back to the filename when there is no image and no pending load, and marks
            // missing files in the danger colour.
            if (thumb.Source is null && !loadingThumb)
            {
                displayThumb.Child = new TextBlock { Text = Path.GetFileName(path) + (missingPath ? "\n文件已不存在" : ""), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 10, Foreground = (Brush)FindResource(missingPath ? "TechDanger" : "TechSubText"), Margin = new Thickness(4) };
            }

            inner.Children.Add(displayThumb);
            // 产品图放大显示时隐藏文件名。
            if (!productTile)
                inner.Children.Add(new TextBlock { Text = Path.GetFileName(path), Foreground = (Brush)FindResource("TechSubText"), FontSize = 10, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            thumbFrame.Child = inner;
            var openButton = new System.Windows.Controls.Button { Content = thumbFrame, Style = (Style)FindResource("TechBtnGhost"), Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, ToolTip = "点击查看大图" };
            // Non-image tiles and missing files do nothing on click; images are both previewed and
            // opened.
            openButton.Click += (_, _) =>
            {
                if (File.Exists(path) && IsImage(path))
                {
                    SetPreview(path);
                    OpenImage(path);
                }
            };
            grid.Children.Add(openButton);

            // 只删列表项，不删原文件。
            var remove = new System.Windows.Controls.Button
            {
                Content = "×",
                Width = 18,
                Height = 18,
                FontSize = 12,
                Padding = new Thickness(0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -5, -5, 0),
                Background = (Brush)FindResource("TechLine"),
                Foreground = (Brush)FindResource("TechText"),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "移除文件（不删除原文件）：" + Path.GetFileName(path),
                Opacity = 0.85,
                Style = (Style)FindResource("TechBtnGhost")
            };
            AutomationProperties.SetName(openButton, "预览文件 · " + Path.GetFileName(path));
            AutomationProperties.SetName(remove, "移除文件 · " + Path.GetFileName(path));
            ToolTipService.SetShowOnDisabled(remove, true);
            // Removes every case-insensitive match of this path from the text; it does nothing
            // while running or when the box is disabled.
            remove.Click += (_, _) =>
            {
                if (!_running && target.IsEnabled) target.Text = string.Join(Environment.NewLine, SplitPaths(target.Text).Where(p => !p.Equals(path, StringComparison.OrdinalIgnoreCase)));
            };
            // Hover colours are fixed brushes; on leave they are restored from the theme
            // resources.
            remove.MouseEnter += (_, _) =>
            {
                remove.Background = System.Windows.Media.Brushes.IndianRed;
                remove.Foreground = System.Windows.Media.Brushes.White;
            };
            remove.MouseLeave += (_, _) =>
            {
                remove.Background = (Brush)FindResource("TechLine");
                remove.Foreground = (Brush)FindResource("TechText");
            };
            grid.Children.Add(remove);
            panel.Children.Add(grid);
        }
    }

    private void OpenImage(string path)
    {
        try
        {
            if (!File.Exists(path) || !IsImage(path))
            {
                PreviewFeedback("图片不存在或格式不支持，无法打开：" + path);
                return;
            }

            // When a selection target is available outside a run, the image opens for selection
            // instead of in the plain viewer.
            if (!_running && !_confirmingRun && SelectionTarget() is not null && File.Exists(path) && IsImage(path))
            {
                OpenSelectableImage(path);
                return;
            }

            var list = ResolveViewerList(path);
            var startIndex = Array.FindIndex(list, p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            // If the clicked path is not in the resolved list, the viewer starts at the first
            // item.
            if (startIndex < 0) startIndex = 0;
            // Declared before it is built so the navigation callback can read viewer.CurrentPath
            // and keep the side preview in step.
            ImageViewerWindow? viewer = null;
            viewer = new ImageViewerWindow(
                list,
                startIndex,
                Path.GetFileName(path),
                _ => SyncViewerPath(viewer?.CurrentPath),
                null)
            {
                Owner = Window.GetWindow(this)
            };
            // Viewers showing result images are tracked only while the modal dialog is open;
            // finally removes the entry even if ShowDialog throws.
            var isResultImage = _resultImages.Contains(path, StringComparer.OrdinalIgnoreCase);
            if (isResultImage)
            {
                _resultViewers.Add(viewer);
            }

            try
            {
                viewer.ShowDialog();
            }
            finally
            {
                if (isResultImage)
                {
                    _resultViewers.Remove(viewer);
                }
            }
        }
        catch (Exception ex)
        {
            PreviewFeedback($"图片浏览失败：{ex.Message}");
        }
    }

    /// <summary>
    /// The list is chosen in order: existing result images, then images from file fields whose
    /// filter mentions ".png", then the path alone. The first list that contains the path wins,
    /// case-insensitively.
    /// </summary>
    private string[] ResolveViewerList(string path)
    {
        var results = _resultImages.Where(p => File.Exists(p) && IsImage(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (results.Contains(path, StringComparer.OrdinalIgnoreCase)) return results;
        var inputs = _editors.Where(e => e.TextBox is not null && e.Definition.IsFile && e.Definition.FileFilter.Contains(".png", StringComparison.OrdinalIgnoreCase))
            .SelectMany(e => SplitPaths(e.TextBox!.Text)).Where(p => File.Exists(p) && IsImage(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (inputs.Contains(path, StringComparer.OrdinalIgnoreCase)) return inputs;
        return [path];
    }

    private void SyncViewerPath(string? path)
    {
        // Skips when preview is disabled or the path is unchanged, which avoids reloading the same
        // image on each navigation event.
        if (!_previewEnabled || path is null) return;
        if (string.Equals(_previewPath, path, StringComparison.OrdinalIgnoreCase)) return;
        SetPreview(path);
    }

    private void PreviewFeedback(string message)
    {
        Log(message);
        // The toast sits over the most recently opened visible result viewer if there is one,
        // otherwise over this page's window.
        BottomToastWindow.Show(_resultViewers.LastOrDefault(v => v.IsVisible) ?? Window.GetWindow(this), message, 4);
    }
}
