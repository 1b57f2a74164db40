/*
 * Lays out the live preview area of the task page for the "main_image", "detail_design" and
 * "fakeimg" UI kinds. During a run PushLiveResultFile adds a new image to _resultImages, refreshes
 * candidates and the result preview, then calls UpdateLivePreview, which loads the bitmap into
 * LivePreviewImage and, for main_image, makes it square. The square size depends on whether the
 * thumbnail strip is visible and how tall it is, and it is recomputed whenever LivePreviewHost is
 * resized. Thumbnail buttons carry their file path in Tag, which the click and highlight code
 * compare case-insensitively with _previewPath. The fakeimg helpers restyle the header and place
 * the mode buttons in four or two columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Threading;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace ObneTec.Client.Views
{
    public partial class TaskPageView : UserControl
    {
        /// <summary>
        /// Undoes the main-image layout: shows the preview row, hides the button host and the
        /// thumbnail strip, puts the button bar back into PreviewHost, and clears the fixed image
        /// size so layout sizes the image again.
        /// </summary>
        private void RestoreMainImageLayout()
        {
            if (PreviewRow.Visibility != Visibility.Visible) PreviewRow.Visibility = Visibility.Visible;
            if (MainButtonsHost.Visibility != Visibility.Collapsed) MainButtonsHost.Visibility = Visibility.Collapsed;
            if (MainThumbHost.Visibility != Visibility.Collapsed) MainThumbHost.Visibility = Visibility.Collapsed;
            // 按钮条挪回预览栏
            if (MainButtonsHost.Children.Contains(PreviewButtonBar))
            {
                // A WPF element can have only one parent, so the bar must be removed from
                // MainButtonsHost before PreviewHost can take it.
                MainButtonsHost.Children.Remove(PreviewButtonBar);
                Grid.SetRow(PreviewButtonBar, 1);
                PreviewButtonBar.Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255));
                PreviewButtonBar.Padding = new Thickness(4, 2, 4, 2);
                PreviewButtonBar.Margin = new Thickness(0);
                PreviewButtonBar.VerticalAlignment = VerticalAlignment.Top;
                if (!PreviewHost.Children.Contains(PreviewButtonBar))
                    PreviewHost.Children.Add(PreviewButtonBar);
            }
            // 取消图片宽高限制。
            if (!double.IsNaN(LivePreviewImage.Width)) LivePreviewImage.Width = double.NaN;
            if (!double.IsNaN(LivePreviewImage.Height)) LivePreviewImage.Height = double.NaN;
        }

        /// <summary>
        /// Edge = min(host width − horizontal margins, host height − strip height − vertical
        /// margins). For example, a 600×500 host with 10 px margins on each side and a visible 66
        /// px strip gives min(580, 414) = 414, so the image becomes 414×414.
        /// </summary>
        private void SizeLivePreviewSquare()
        {
            if (_uiKind != "main_image") return;
            var horizontalMargin = LivePreviewImage.Margin.Left + LivePreviewImage.Margin.Right;
            var verticalMargin = LivePreviewImage.Margin.Top + LivePreviewImage.Margin.Bottom;
            var thumbsHeight = MainThumbHost.Visibility == Visibility.Visible ? MainThumbHost.ActualHeight : 0;
            var widthLimit = LivePreviewHost.ActualWidth - horizontalMargin;
            var heightLimit = LivePreviewHost.ActualHeight - thumbsHeight - verticalMargin;
            var edge = Math.Min(widthLimit, heightLimit);
            // Before layout runs, ActualWidth/ActualHeight are 0 and the edge is negative; the
            // early return keeps the previous size until SizeChanged calls this again.
            if (!double.IsFinite(edge) || edge <= TextureZoneGap) return;
            var size = Math.Floor(edge);
            LivePreviewImage.Width = size;
            LivePreviewImage.Height = size;
        }

        private void LivePreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SizeLivePreviewSquare();
        }

        /// <summary>
        /// Affects only the first StackPanel in LeftActionHost, with its WrapPanel rows and the
        /// buttons directly inside them; deeper buttons keep their own alignment.
        /// </summary>
        private void CenterMainImageActions()
        {
            if (_uiKind != "main_image") return;
            RightActionRow.Visibility = Visibility.Collapsed;
            var actions = LeftActionHost.Children.OfType<StackPanel>().FirstOrDefault();
            if (actions == null) return;
            actions.HorizontalAlignment = HorizontalAlignment.Center;
            actions.Margin = new Thickness(0, 10, 0, 0);
            foreach (var row in actions.Children.OfType<WrapPanel>())
            {
                row.HorizontalAlignment = HorizontalAlignment.Center;
                row.Margin = new Thickness(0);
                foreach (var button in row.Children.OfType<Button>())
                {
                    button.HorizontalAlignment = HorizontalAlignment.Center;
                    button.MinWidth = 108;
                    button.Margin = new Thickness(5, 0, 5, 0);
                }
            }
        }

        private void SizeMainImageButtons()
        {
            var width = MainButtonsHost.ActualWidth;
            if (width <= 60) return;
            // Hidden buttons are left out, so they keep whatever size they had before.
            var buttons = PreviewButtons.Children.OfType<Button>().Where(b => b.Visibility == Visibility.Visible).ToArray();
            if (buttons.Length == 0) return;
            // Three buttons per row, and 18 covers the three 6 px right margins. For example,
            // width 330 gives floor(312/3) = 104, while width 200 gives 60, so the 72 floor
            // applies.
            var buttonWidth = Math.Max(72, Math.Floor((width - 18) / 3));
            foreach (var btn in buttons)
            {
                btn.Width = buttonWidth;
                btn.Height = 32;
                btn.FontSize = 12.5;
                btn.Padding = new Thickness(4, 2, 4, 2);
                btn.Margin = new Thickness(0, 0, 6, 6);
            }
        }

        private void LivePreviewImage_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            if (_confirmingRun) return;
            var path = _livePreviewPath;
            // The stored path can point to a file deleted since the preview loaded, so it is
            // checked again before opening.
            if (path == null || !File.Exists(path)) return;
            OpenImage(path);
        }

        /// <summary>主图策划：结果超过 1 张时显示多图切换条。</summary>
        private void EnsureMainThumbStrip()
        {
            if (_uiKind != "main_image") { MainThumbHost.Visibility = Visibility.Collapsed; return; }
            // Visibility follows the number of entries in _resultImages, not the number of
            // thumbnails RenderMainThumbs actually built.
            var multi = _resultImages.Length >= 2;
            MainThumbHost.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
            if (multi) HighlightMainThumbs();
        }

        private void RenderMainThumbs()
        {
            if (_uiKind != "main_image") { MainThumbHost.Visibility = Visibility.Collapsed; return; }
            // The panel is rebuilt from scratch on each call; the old buttons and their Click
            // handlers go with Clear.
            MainThumbPanel.Children.Clear();
            // Thumbs are 46 or 56 px; each button is 8 px larger and the scroller allows 10 px
            // extra for the border and scrollbar room.
            double s = _compactLayout ? 46 : 56;
            MainThumbScroller.MaxHeight = s + 10;
            foreach (var path in _resultImages)
            {
                // Missing or non-image files are skipped silently, and a file that fails to load
                // is logged and skipped, so the strip can hold fewer buttons than _resultImages
                // has entries.
                if (!File.Exists(path) || !IsImage(path)) continue;
                try
                {
                    var img = new Image { Width = s, Height = s, Stretch = Stretch.UniformToFill, Source = LoadBitmap(path, 160) };
                    var btn = new Button { Content = img, Tag = path, Width = s + 8, Height = s + 8,
                        Padding = new Thickness(0), Margin = new Thickness(3, 0, 3, 0),
                        Style = (Style)FindResource("TechBtnGhost"),
                        ToolTip = Path.GetFileName(path) + "（点击切换到这张）" };
                    btn.Click += MainThumb_Click;
                    MainThumbPanel.Children.Add(btn);
                }
                catch (Exception ex) { Log("缩略图读取失败：" + ex.Message); }
            }
            EnsureMainThumbStrip();
        }

        private void MainThumb_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string path }) return;
            SetPreview(path);   // 不改 _resultImages 顺序
            HighlightMainThumbs();
            // If the path is no longer in _resultImages, FindIndex returns -1 and the message
            // shows position 0.
            var idx = Array.FindIndex(_resultImages, p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            PreviewFeedback($"已切换到第 {idx + 1} / {_resultImages.Length} 张：{Path.GetFileName(path)}");
        }

        /// <summary>当前图描青边，其余白边。</summary>
        private void HighlightMainThumbs()
        {
            foreach (var btn in MainThumbPanel.Children.OfType<Button>())
            {
                // Compares against _previewPath, the result preview path, not _livePreviewPath;
                // when it is null no thumbnail is marked current.
                var isCurrent = btn.Tag is string p && _previewPath != null
                    && string.Equals(p, _previewPath, StringComparison.OrdinalIgnoreCase);
                btn.Background = isCurrent ? new SolidColorBrush(Color.FromArgb(70, 79, 195, 161)) : Brushes.Transparent;
                btn.BorderBrush = isCurrent ? (Brush)FindResource("TechCyan") : new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
                btn.BorderThickness = new Thickness(isCurrent ? 2 : 1);
            }
        }

        /// <summary>主图/详情设计：任务进行中把“本轮已生成的最新图”实时填进中间大图，可以边出边看。</summary>
        private void UpdateLivePreview(string path)
        {
            if (_uiKind != "main_image" && _uiKind != "detail_design") return;
            try
            {
                // Source and _livePreviewPath change only after LoadBitmap succeeds, so a failed
                // load leaves the previous image and its click target in place.
                LivePreviewImage.Source = LoadBitmap(path, 0);
                _livePreviewPath = path;
                if (_uiKind == "main_image")
                {
                    SizeLivePreviewSquare();
                }
                else
                {
                    // 详情设计不限制方形比例，宽高交给 Uniform 由图片自然比例决定。
                    LivePreviewImage.Width = double.NaN;
                    LivePreviewImage.Height = double.NaN;
                    LivePreviewImage.Stretch = Stretch.Uniform;
                }
            }
            catch (Exception ex) { PreviewFeedback("实时预览加载失败：" + ex.Message); }
        }

        /// <summary>
        /// 实时主预览同时进入结果集：同一路径不重复收。
        /// </summary>
        private void PushLiveResultFile(string path)
        {
            // Blank, missing or non-image paths are ignored entirely, with no refresh and no log.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !IsImage(path)) return;
            // A duplicate path (case-insensitive) is not added again, but the refresh steps below
            // still run and show it.
            if (!_resultImages.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                _resultImages = _resultImages.Append(path).ToArray();
            // The order matters: candidates first, then the result preview, then the large live
            // image, so all three show the same new file.
            RenderCandidates(_resultImages);
            SetResultPreview(path);
            UpdateLivePreview(path);
            Log($"实时预览已更新：{Path.GetFileName(path)}（已出 {_resultImages.Length} 张）");
        }

        /// <summary>
        /// Sizing can bail out here if layout has not run yet; LivePreviewHost_SizeChanged applies
        /// the square size once real sizes exist.
        /// </summary>
        private void EnsureMainImageLivePreview()
        {
            if (_uiKind != "main_image") return;
            LivePreviewGroup.Visibility = Visibility.Visible;
            SizeLivePreviewSquare();
        }

        /// <summary>
        /// Any mode not listed, including null, falls to the default name.
        /// </summary>
        private static string FakeImageV1ModeName(string mode) => mode switch
        {
            "variant" => "差异化裂变",
            "pain" => "痛点放大高点击",
            "o2o" => "一比一模仿爆款图",
            _ => "爆款图模仿",
        };

        private void ApplyFakeImageV1Header(string title)
        {
            if (_uiKind != "fakeimg") return;

            TxtIcon.Visibility = Visibility.Collapsed;
            TxtDesc.Visibility = Visibility.Collapsed;

            TxtTitle.Text = title;
            // The title's parent is re-centered only when it is a FrameworkElement; otherwise only
            // the text changes.
            if (TxtTitle.Parent is FrameworkElement stack)
            {
                stack.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Margin = new Thickness(0);
            }

            SubMenuPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            SubMenuPanel.Margin = new Thickness(0, 4, 0, 0);
            if (SubMenuPanel.Parent is FrameworkElement header)
                header.Margin = new Thickness(0, 0, 0, 6);
        }

        // 爆款图模式说明要完整显示，不能因为宽度不够被截成“与你的商品…”。
        private void SizeFakeImageV1Modes()
        {
            if (_fakeModeGrid == null) return;
            // Uses the view's own width minus 8 when it has been measured, and falls back to
            // SubMenuPanel's width otherwise.
            double availableWidth = ActualWidth > 0
                ? Math.Max(0, ActualWidth - 8)
                : SubMenuPanel.ActualWidth;
            if (availableWidth <= 0) return;

            _fakeModeGrid.Width = availableWidth;
            var modes = _fakeModeGrid.Children.OfType<Button>().ToArray();
            // Natural width is the sum of each button's Width, or its MinWidth when Width is
            // unset. For example, four buttons with MinWidth 150 need 600: 700 px available gives
            // 4 columns, and 500 px gives 2.
            var naturalWidth = modes.Sum(b => double.IsNaN(b.Width) ? b.MinWidth : b.Width);
            int columns = availableWidth >= naturalWidth ? 4 : 2;
            // Column and row definitions are rebuilt only when the column count changes; the row
            // count 4 / columns gives one row for four columns and two rows for two.
            if (_fakeModeGrid.ColumnDefinitions.Count != columns)
            {
                _fakeModeGrid.ColumnDefinitions.Clear();
                _fakeModeGrid.RowDefinitions.Clear();
                for (int i = 0; i < columns; i++)
                {
                    _fakeModeGrid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    });
                }
                for (int i = 0; i < 4 / columns; i++)
                    _fakeModeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (int i = 0; i < modes.Length; i++)
            {
                // Buttons fill row by row. With 2 columns, index 2 goes to row 1, column 0, and
                // index 3 to row 1, column 1.
                Grid.SetRow(modes[i], i / columns);
                Grid.SetColumn(modes[i], i % columns);
            }
        }
    }
}
