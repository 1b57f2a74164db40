/*
 * Adjusts the task page layout at runtime for the current mode. It sets which fields of the
 * "fakeimg" form show and where their notes sit, draws the single-image upload tiles, places the
 * log, and sizes the preview and the candidate gallery. The methods share fields such as _uiKind,
 * _fixedMode and _compactLayout, and use them to pick sizes, for example 30 versus 38 minimum
 * height. Square preview hooks SizeChanged and LayoutUpdated so UpdateSquarePreviewHeight reruns
 * as layout changes. EnsureCandidateSidebar moves the candidate group between rows, and
 * BindSidebarHeight can tie its height to the preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using HandyControl.Controls;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataObjectPasteEventArgs = System.Windows.DataObjectPastingEventArgs;
using Grid = System.Windows.Controls.Grid;
using GroupBox = System.Windows.Controls.GroupBox;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using Panel = System.Windows.Controls.Panel;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using StackPanel = System.Windows.Controls.StackPanel;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;
using WrapPanel = System.Windows.Controls.WrapPanel;
using MessageBox = System.Windows.MessageBox;

namespace ObneTec.Client.Views
{
    public partial class TaskPageView : UserControl
    {
        /// <summary>
        /// Returns at once unless _uiKind is "fakeimg" and _fakeV1Ready is set. Otherwise it walks
        /// every editor and sets visibility, notes and sizes, then rearranges the upload grid.
        /// </summary>
        private void ApplyFakeImageV1Visibility()
        {
            if (_uiKind != "fakeimg" || !_fakeV1Ready)
            {
                return;
            }

            // In "variant" and "pain" modes the size and quantity inputs stay visible with a short
            // unit note. In any other mode those inputs are collapsed and disabled, and a fixed
            // explanatory note takes their place.
            bool compact = _fixedMode == "variant" || _fixedMode == "pain";
            foreach (var e in _editors)
            {
                string l = e.Definition.Label;
                // "参考图路径" shows in every mode except "pain". The other five labels always show,
                // and every other field is collapsed.
                bool visible =
                    (_fixedMode != "pain" && l == "参考图路径") ||
                    l == "产品名" || l == "产品图路径" || l == "尺寸" || l == "数量" || l == "保存位置";
                bool compactField = (l == "尺寸" || l == "数量") && !compact;
                if (e.Block != null) e.Block.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                e.Label.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                e.Label.Opacity = 1;
                e.Container.Visibility = visible && !compactField ? Visibility.Visible : Visibility.Collapsed;
                e.Container.IsEnabled = visible && !compactField;
                if (e.CompactWrapper != null) e.CompactWrapper.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // Hints and option status lines are collapsed for every field, whether or not the
                // field is visible.
                if (e.Hint != null) e.Hint.Visibility = Visibility.Collapsed;
                if (e.OptionsStatus != null) e.OptionsStatus.Visibility = Visibility.Collapsed;
                // Only labels with an entry in _fakeFieldNotes get a note. Labels other than "尺寸"
                // and "数量" get empty text, so the length check collapses their note.
                if (_fakeFieldNotes.TryGetValue(l, out var note))
                {
                    note.Text = l switch
                    {
                        "尺寸" when compact => "默认1:1方形主图",
                        "尺寸" => "自动按爆款原图比例出图（不可改）",
                        "数量" when compact => "张",
                        "数量" => "固定出 1 张（无需设置）",
                        _ => ""
                    };
                    note.Visibility = visible && note.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    // Example: outside "variant"/"pain", "尺寸" is a compactField, so its note moves
                    // to column 1, spans two columns and has no left margin, filling the space of
                    // the hidden input. In "variant" the note stays in column 2, 8 pixels after
                    // the input.
                    Grid.SetColumn(note, compactField ? 1 : 2);
                    Grid.SetColumnSpan(note, compactField ? 2 : 1);
                    note.Margin = new Thickness(compactField ? 0 : 8, 0, 0, 0);
                }
                if (e.Control is Control fakeControl)
                {
                    // Compact layout uses a 30 minimum height and 3 pixels of vertical padding;
                    // otherwise 38 and 5.
                    fakeControl.MinHeight = _compactLayout ? 30 : 38;
                    if (fakeControl is TextBox fakeBox)
                    {
                        fakeBox.Padding = new Thickness(8, _compactLayout ? 3 : 5, 8, _compactLayout ? 3 : 5);
                    }
                }
                if (l == "保存位置")
                {
                    if (e.TextBox != null)
                    {
                        e.TextBox.MinHeight = _compactLayout ? 30 : 38;
                        e.TextBox.Padding = new Thickness(8, _compactLayout ? 3 : 5, 8, _compactLayout ? 3 : 5);
                    }
                    // The drop zone is matched only as a Border whose child is a StackPanel.
                    // Buttons placed directly inside that panel's Grid rows are resized to match
                    // the text box height.
                    if (e.DropZone is Border { Child: StackPanel sp })
                    {
                        foreach (var btn in sp.Children.OfType<Grid>().SelectMany(row => row.Children.OfType<Button>()))
                        {
                            btn.MinHeight = _compactLayout ? 30 : 38;
                        }
                    }
                }
            }
            // In "pain" mode the upload grid's second column shrinks to zero and the product image
            // block moves into column 0, taking the reference image's slot. Otherwise column 1
            // gets star width and the product block sits there.
            if (_fakeUploadGrid != null)
            {
                bool withoutReference = _fixedMode == "pain";
                _fakeUploadGrid.ColumnDefinitions[1].Width = withoutReference ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                if (_editors.FirstOrDefault(e => e.Definition.Label == "产品图路径")?.Block is { } productBlock)
                    Grid.SetColumn(productBlock, withoutReference ? 0 : 1);
            }
        }

        /// <summary>
        /// Returns without change if the editor lacks a thumbnail panel or a text box. Otherwise it
        /// hides the add button and rebuilds the tile, showing either a 136-pixel image or a
        /// prompt.
        /// </summary>
        private void RefreshFakeImageV1Upload(FieldEditor editor)
        {
            if (editor.ThumbnailPanel is not { } panel || editor.TextBox is not { } textBox) return;
            if (editor.UploadAddButton != null) editor.UploadAddButton.Visibility = Visibility.Collapsed;
            // Clearing first means repeated refreshes never stack several thumbnails.
            panel.Children.Clear();
            panel.HorizontalAlignment = HorizontalAlignment.Center;
            panel.VerticalAlignment = VerticalAlignment.Center;
            // Only the first path from SplitPaths is shown; any further paths are ignored.
            string? path = SplitPaths(textBox.Text).FirstOrDefault();
            if (path != null && File.Exists(path) && IsImage(path))
            {
                try
                {
                    // LoadBitmap is passed 300. Any exception during loading is swallowed, leaving
                    // the panel empty so the prompt below appears instead.
                    panel.Children.Add(new Image { Width = 136, Height = 136, Stretch = Stretch.Uniform, Source = LoadBitmap(path, 300), ToolTip = path });
                }
                catch { }
            }
            if (panel.Children.Count == 0)
            {
                // The label "参考图路径" gets the reference prompt and every other label gets the
                // product prompt. A top padding of 54 inside the 136-pixel height keeps the text
                // near the middle of the tile.
                panel.Children.Add(new TextBlock
                {
                    Text = editor.Definition.Label == "参考图路径" ? "点击选择爆款原图" : "点击选择本产品图",
                    Width = 136,
                    Height = 136,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Padding = new Thickness(0, 54, 0, 0),
                    FontSize = 12,
                    Foreground = (Brush)FindResource("TechSubText")
                });
            }
        }

        /// <summary>
        /// Shows exactly one of the left log host or LogGroup and collapses the other. It does
        /// nothing if either element is null.
        /// </summary>
        private void ApplyLogPlacement()
        {
            if (LogHostLeft == null || LogGroup == null)
                return;

            if (_logOnLeft)
            {
                LogHostLeft.Visibility = Visibility.Visible;
                LogHostLeft.MaxHeight = _compactLayout ? 150 : 220;
                LogListLeft.MaxHeight = _compactLayout ? 110 : 180;
                LogGroup.Visibility = Visibility.Collapsed;

                // For "main_image", when the form scroller's parent grid has at least two rows,
                // the form row becomes Auto and the log row takes the remaining star height. The
                // MaxHeight caps set just above are lifted to infinity so the log can fill that
                // space, with a minimum of 120 or 170.
                if (_uiKind == "main_image" &&
                    FormScroller.Parent is Grid splitGrid &&
                    splitGrid.RowDefinitions.Count >= 2)
                {
                    // 左侧底部日志：填满剩余高度
                    splitGrid.RowDefinitions[0].Height = GridLength.Auto;
                    splitGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                    LogHostLeft.MaxHeight = double.PositiveInfinity;
                    LogHostLeft.MinHeight = _compactLayout ? 120 : 170;
                    LogHostLeft.Margin = new Thickness(0, 10, 0, 0);
                    LogListLeft.MaxHeight = double.PositiveInfinity;
                }
            }
            else
            {
                LogHostLeft.Visibility = Visibility.Collapsed;
                LogGroup.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The handler field also marks whether square mode is subscribed, so repeated "on" calls
        /// add no duplicate handlers. "Off" unsubscribes both events and clears the explicit size
        /// so the preview stretches again; if square mode was never on, "off" changes nothing.
        /// </summary>
        private void ApplySquarePreview(bool on)
        {
            if (on)
            {
                if (_squarePreviewHandler == null)
                {
                    _squarePreviewHandler = (_, _) => UpdateSquarePreviewHeight();
                    PreviewHost.SizeChanged += _squarePreviewHandler;
                    // LayoutUpdated is hooked as well because the values read in the calculation,
                    // such as viewport and button zone heights, can change without PreviewHost
                    // itself resizing.
                    LayoutUpdated += OnSquareLayoutUpdated;
                }
                PreviewHost.VerticalAlignment = VerticalAlignment.Top;
                PreviewHost.HorizontalAlignment = HorizontalAlignment.Center;
                UpdateSquarePreviewHeight();
            }
            else
            {
                if (_squarePreviewHandler != null)
                {
                    PreviewHost.SizeChanged -= _squarePreviewHandler;
                    LayoutUpdated -= OnSquareLayoutUpdated;
                    _squarePreviewHandler = null;
                    PreviewHost.ClearValue(FrameworkElement.HeightProperty);
                    PreviewHost.ClearValue(FrameworkElement.WidthProperty);
                    PreviewHost.HorizontalAlignment = HorizontalAlignment.Stretch;
                }
            }
        }

        private void OnSquareLayoutUpdated(object? sender, EventArgs e)
        {
            UpdateSquarePreviewHeight();
        }

        /// <summary>
        /// 爆款主图：预览区为正方形，边长在「预览行 + 候选行 + 底部主按钮」之间取较小值，
        /// 确保预览、按钮一屏可见、互不挤占。
        /// </summary>
        private void UpdateSquarePreviewHeight()
        {
            // Even though square mode is toggled generally, a size is computed only when _uiKind
            // is "prod_replace".
            if (_uiKind != "prod_replace" || PreviewHost == null) return;

            // Width comes from ManualPreviewGroup, falling back to PreviewHost. If both are still
            // zero, before layout, nothing is set.
            double panelW = ManualPreviewGroup.ActualWidth;
            if (panelW <= 0) panelW = PreviewHost.ActualWidth;
            if (panelW <= 0) return;

            // Uses the result scroller's viewport height once it exceeds 120. Otherwise it
            // estimates ActualHeight minus 380, with a floor of 160.
            double viewport = ResultScroller is { ViewportHeight: > 120 } scroller
                ? scroller.ViewportHeight
                : Math.Max(160, ActualHeight - 380);

            // 候选行高度，未设置固定值时按 150 计
            var galleryRow = GalleryRow;
            // The gallery height is taken from the row's first definition only when that height is
            // absolute and positive; otherwise 150 is assumed.
            double galleryH = galleryRow.RowDefinitions[0].Height.IsAbsolute && galleryRow.RowDefinitions[0].Height.Value > 0
                ? galleryRow.RowDefinitions[0].Height.Value : 150;

            double buttonsZone;
            // The buttons zone is the actual height of ProdButtonsHost's parent grid when that
            // height exceeds TextureZoneGap; otherwise it is 174.
            if (ProdButtonsHost?.Parent is Grid zoneGrid && zoneGrid.ActualHeight > TextureZoneGap)
                buttonsZone = zoneGrid.ActualHeight;
            else
                buttonsZone = 174;

            double ownChrome = ManualPreviewGroup.Padding.Left + ManualPreviewGroup.Padding.Right
                + ManualPreviewGroup.BorderThickness.Left + ManualPreviewGroup.BorderThickness.Right;
            double ownVert = ManualPreviewGroup.Padding.Top + ManualPreviewGroup.Padding.Bottom
                + ManualPreviewGroup.BorderThickness.Top + ManualPreviewGroup.BorderThickness.Bottom;
            double textureGap = TextureZoneGap;
            ownVert += textureGap;

            // Example: viewport 900, gallery 150, buttons 174 and ownVert 20 (gap included) give
            // 900-150-174-24-20 = 532, inside the 168–560 clamp. With panelW 400 and ownChrome 20,
            // side = min(380, 532) = 380.
            double maxSide = viewport - galleryH - buttonsZone - 24 - ownVert;
            if (maxSide < 168) maxSide = 168;
            if (maxSide > 560) maxSide = 560;

            double side = Math.Min(panelW - ownChrome, maxSide);
            // The side is never below 168, even when the panel is narrower than that.
            if (side < 168)
                side = 168;

            // Width and Height are written only when unset (NaN) or off by more than 0.5. This
            // runs on every LayoutUpdated, and each write would start another layout pass.
            if (double.IsNaN(PreviewHost.Width) || Math.Abs(PreviewHost.Width - side) > 0.5)
                PreviewHost.Width = side;
            if (double.IsNaN(PreviewHost.Height) || Math.Abs(PreviewHost.Height - side) > 0.5)
                PreviewHost.Height = side;
        }

        /// <summary>
        /// Frameless mode strips the header, border, padding and background. Otherwise the caption
        /// is chosen by _uiKind, and the local border, padding and background values are cleared so
        /// the style's values apply again.
        /// </summary>
        private void ApplyPreviewChrome(bool frameless)
        {
            if (frameless)
            {
                ManualPreviewGroup.Header = null;
                ManualPreviewGroup.BorderThickness = new Thickness(0);
                ManualPreviewGroup.Padding = new Thickness(0);
                ManualPreviewGroup.Background = Brushes.Transparent;
            }
            else
            {
                // "whitebg", "fakeimg" and "prod_replace" share WhiteBackgroundPreviewCaption,
                // "detail_replace" gets a fixed caption, and every other kind gets
                // PreviewGroupCaption.
                ManualPreviewGroup.Header = _uiKind switch
                {
                    "whitebg" => WhiteBackgroundPreviewCaption,
                    "detail_replace" => "实时详情",
                    "fakeimg" or "prod_replace" => WhiteBackgroundPreviewCaption,
                    _ => PreviewGroupCaption
                };
                ManualPreviewGroup.ClearValue(Control.BorderThicknessProperty);
                ManualPreviewGroup.ClearValue(Control.PaddingProperty);
                ManualPreviewGroup.ClearValue(Control.BackgroundProperty);
            }
        }

        private void CandidatePanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateGalleryItemWidths();
        }

        /// <summary>
        /// Moves CandidateGroup to column 2 of PreviewRow (on) or to the front of GalleryRow in
        /// column 0 (off). It returns early if the group is already there. The group is removed
        /// from its current panel first because a WPF element can have only one parent.
        /// </summary>
        private void EnsureCandidateSidebar(bool on)
        {
            if (on)
            {
                if (CandidateGroup.Parent == PreviewRow)
                    return;
                (CandidateGroup.Parent as Panel)?.Children.Remove(CandidateGroup);
                Grid.SetRow(CandidateGroup, 0);
                Grid.SetColumn(CandidateGroup, 2);
                PreviewRow.Children.Add(CandidateGroup);
            }
            else
            {
                if (CandidateGroup.Parent == GalleryRow)
                    return;
                (CandidateGroup.Parent as Panel)?.Children.Remove(CandidateGroup);
                Grid.SetRow(CandidateGroup, 0);
                Grid.SetColumn(CandidateGroup, 0);
                GalleryRow.Children.Insert(0, CandidateGroup);
            }
        }

        /// <summary>
        /// Any height binding and local height are cleared first, so false restores stretch
        /// alignment. With true, the group is top-aligned and its height follows
        /// PreviewHost.ActualHeight, matching the square preview.
        /// </summary>
        private void BindSidebarHeight(bool on)
        {
            BindingOperations.ClearBinding(CandidateGroup, FrameworkElement.HeightProperty);
            CandidateGroup.ClearValue(FrameworkElement.HeightProperty);
            CandidateGroup.VerticalAlignment = on ? VerticalAlignment.Top : VerticalAlignment.Stretch;
            if (!on)
                return;
            CandidateGroup.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(ActualHeight))
            {
                Source = PreviewHost
            });
        }

        /// <summary>
        /// Returns if the column count or panel width is not positive. Example: a width of 400 with
        /// 4 columns gives 400/4-12 = 88 per button and 76 inside; with 3 columns it gives 400/3-8
        /// ≈ 125.3 and 113.3. The floors are 72 and 64.
        /// </summary>
        private void UpdateGalleryItemWidths()
        {
            if (_galleryColumns <= 0 || CandidatePanel.ActualWidth <= 0)
                return;

            double itemWidth = _galleryColumns == 4
                ? Math.Max(72, CandidatePanel.ActualWidth / _galleryColumns - 12)
                : Math.Max(72, CandidatePanel.ActualWidth / _galleryColumns - 8);
            double innerWidth = Math.Max(64, itemWidth - 12);

            foreach (var child in CandidatePanel.Children.OfType<Button>())
            {
                child.Width = itemWidth;
                // A button whose content is not a StackPanel gets only the width change.
                if (child.Content is not StackPanel panel)
                    continue;
                foreach (var item in panel.Children)
                {
                    if (item is Image img)
                    {
                        img.Width = innerWidth;
                        // Image heights are 58 for one column, 70 for four, 78 for five or more,
                        // and 96 for two or three.
                        img.Height = _galleryColumns == 1 ? 58 : (_galleryColumns == 4 ? 70 : (_galleryColumns >= 5 ? 78 : 96));
                    }
                    else if (item is TextBlock text)
                    {
                        text.Width = innerWidth;
                    }
                }
            }
        }
    }
}
