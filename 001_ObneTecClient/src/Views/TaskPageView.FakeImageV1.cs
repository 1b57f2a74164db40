/*
 * Rebuilds the task page into a two-column image-generation layout, but only when the UI kind is
 * "fakeimg" and a fixed mode is set. The first call builds the structure once, guarded by
 * _fakeV1Ready: the two image-path editors go side by side, four named fields become
 * label/control/note rows, and the result column gains a title, a progress bar, a status stack,
 * the log and a tools bar. Every call then reapplies sizes, captions, visibility and
 * preview/gallery flags, and many of these depend on _compactLayout. The method also calls
 * ApplyFakeImageV1Visibility, ApplyFormColumns and ApplyPreviewChrome, and it records each field's
 * note TextBlock in _fakeFieldNotes, keyed by the field label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneTec.Client.Views
{
    public partial class TaskPageView
    {
        private void ApplyFakeImageV1Form()
        {
            // For any other UI kind, or when no fixed mode is set, nothing is changed and the
            // existing layout stays.
            if (_uiKind != "fakeimg" || _fixedMode == null)
            {
                return;
            }

            // The moves, new elements and event handlers below must run only once. A second pass
            // would attach the TextChanged and click handlers again and add duplicate note keys.
            if (!_fakeV1Ready)
            {
                _fakeFormGrid = new Grid();
                _fakeUploadGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                _fakeUploadGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                _fakeUploadGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                _fakeFormGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _fakeFormGrid.Children.Add(_fakeUploadGrid);
                // Only the two image-path editors are picked out here. Each is shrunk to a 142x142
                // upload tile, then placed in column 0 (reference image) or column 1 (product
                // image) of the upload grid, which sits in row 0 of the form grid.
                foreach (var editor in _editors.Where(e => e.Definition.Label == "参考图路径" || e.Definition.Label == "产品图路径"))
                {
                    CompactUpload(editor, 142, 142, false, false);
                    // An editor whose Block is not a StackPanel is not moved and stays where it
                    // was.
                    if (editor.Block is StackPanel uploadBlock)
                    {
                        DetachFromParent(uploadBlock);
                        // A NaN width clears any fixed width, so the block takes the width of its
                        // star column.
                        uploadBlock.Width = double.NaN;
                        uploadBlock.Margin = new Thickness(3, 0, 3, 0);
                        editor.Label.Text = editor.Definition.Label == "参考图路径" ? "爆款原图（参考）" : "本产品图（PNG）";
                        editor.Label.Margin = new Thickness(0, 0, 0, 2);
                        editor.Label.FontSize = 12;
                        if (editor.CompactWrapper is FrameworkElement wrapper)
                        {
                            wrapper.HorizontalAlignment = HorizontalAlignment.Center;
                            if (wrapper is StackPanel wrapperPanel)
                            {
                                foreach (var child in wrapperPanel.Children.OfType<StackPanel>())
                                {
                                    child.HorizontalAlignment = HorizontalAlignment.Center;
                                }
                            }
                        }
                        Grid.SetColumn(uploadBlock, editor.Definition.Label == "参考图路径" ? 0 : 1);
                        _fakeUploadGrid.Children.Add(uploadBlock);
                        var textBox = editor.TextBox;
                        if (textBox != null)
                        {
                            // This keeps the upload tile in step with every edit to the path text.
                            // The direct call after it covers a value that is already present when
                            // the form is built.
                            textBox.TextChanged += (_, _) => RefreshFakeImageV1Upload(editor);
                        }
                        RefreshFakeImageV1Upload(editor);
                    }
                }
                // Row 0 holds the upload grid, so the fields start at row 1. The row counter grows
                // only for fields that are actually placed, so a missing editor leaves no empty
                // row.
                int row = 1;
                foreach (var key in new[] { "产品名", "尺寸", "数量", "保存位置" })
                {
                    var editor = _editors.FirstOrDefault(e => e.Definition.Label == key);
                    // A field is skipped when its editor is missing, its Block is not a
                    // StackPanel, or its Container is not a FrameworkElement.
                    if (editor?.Block is not StackPanel block)
                    {
                        continue;
                    }
                    if (editor.Container is not FrameworkElement control)
                    {
                        continue;
                    }
                    DetachFromParent(block);
                    DetachFromParent(editor.Label);
                    DetachFromParent(control);
                    // The block is emptied and refilled with one three-column grid: a fixed-width
                    // label column, the input control, and a note column.
                    block.Children.Clear();
                    block.Width = double.NaN;
                    block.Margin = new Thickness(0, 2, 0, 2);
                    var row2 = new Grid();
                    row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(V1LabelColumnWidth) });
                    // For "尺寸" and "数量" the control column sizes to its content and the note takes
                    // the rest of the width. For the other fields the control stretches and the
                    // note only takes what it needs. For example, the size control is 130 wide and
                    // left-aligned, with its note filling the space to its right.
                    row2.ColumnDefinitions.Add(new ColumnDefinition { Width = key is "尺寸" or "数量" ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
                    row2.ColumnDefinitions.Add(new ColumnDefinition { Width = key is "尺寸" or "数量" ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
                    if (key == "产品名")
                    {
                        // The product-name caption is set through SetLabelCaption rather than by
                        // assigning Text directly. It carries a line break and an asterisk.
                        SetLabelCaption(editor.Label, "产品名称\n*：", true);
                    }
                    else
                    {
                        editor.Label.Text = key + "：";
                    }
                    editor.Label.TextAlignment = TextAlignment.Right;
                    editor.Label.VerticalAlignment = VerticalAlignment.Center;
                    editor.Label.Margin = new Thickness(0, 0, 10, 0);
                    row2.Children.Add(editor.Label);
                    Grid.SetColumn(control, 1);
                    // Only the size and quantity controls get fixed widths, 130 and 64. NaN lets
                    // every other control stretch across its star column.
                    control.Width = key == "尺寸" ? 130 : key == "数量" ? 64 : double.NaN;
                    control.HorizontalAlignment = key is "尺寸" or "数量" ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
                    row2.Children.Add(control);
                    var note = new TextBlock
                    {
                        Foreground = (Brush)FindResource("TechSubText"),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 0, 0)
                    };
                    Grid.SetColumn(note, 2);
                    row2.Children.Add(note);
                    // Each field's note TextBlock is stored under its field key, so that text can
                    // be written into it later.
                    _fakeFieldNotes.Add(key, note);
                    block.Children.Add(row2);
                    _fakeFormGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(block, row++);
                    _fakeFormGrid.Children.Add(block);
                }
                FormPanel.Children.Clear();
                FormPanel.Children.Add(_fakeFormGrid);
                FormPanel.Margin = new Thickness(0);

                // An auto row for the title and a star row for the content are added. Every Border
                // child moves to row 1, so the title stays alone in row 0 and spans all three
                // columns.
                TaskContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TaskContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                foreach (var panel in TaskContent.Children.OfType<Border>())
                {
                    Grid.SetRow(panel, 1);
                }
                var title = new TextBlock
                {
                    Text = FakeImageV1ModeName(_fixedMode),
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 6)
                };
                Grid.SetColumnSpan(title, 3);
                TaskContent.Children.Add(title);

                // PreviewRow's parent must be a Grid, otherwise this cast throws. Its rows are
                // padded to seven because rows 0 through 6 are assigned on every call below.
                _fakeResultRows = (Grid)PreviewRow.Parent;
                while (_fakeResultRows.RowDefinitions.Count < 7)
                {
                    _fakeResultRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                _fakeResultTitle = new TextBlock
                {
                    Text = "生成结果",
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                _fakeResultRows.Children.Add(_fakeResultTitle);
                _fakeProgress = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Height = 8,
                    Margin = new Thickness(0, 4, 0, 2)
                };
                // A one-way binding makes the new bar mirror the existing Progress control's
                // Value. The original bar's container is collapsed further down, so only this copy
                // is seen.
                _fakeProgress.SetBinding(ProgressBar.ValueProperty, new System.Windows.Data.Binding("Value") { Source = Progress, Mode = System.Windows.Data.BindingMode.OneWay });
                _fakeResultRows.Children.Add(_fakeProgress);

                _fakeStatus = new StackPanel();
                DetachFromParent(TxtStatus);
                DetachFromParent(TxtResultSummary);
                _fakeStatus.Children.Add(TxtStatus);
                _fakeStatus.Children.Add(TxtResultSummary);
                _fakeResultRows.Children.Add(_fakeStatus);

                DetachFromParent(LogGroup);
                _fakeResultRows.Children.Add(LogGroup);

                _fakeTools = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                _fakeTools.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _fakeTools.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                DetachFromParent(PreviewButtonBar);
                Grid.SetRow(PreviewButtonBar, 0);
                _fakeTools.Children.Add(PreviewButtonBar);
                // The save button is removed first, so that IndexOf finds the enlarge button's
                // position without it. It then goes back in directly before the enlarge button.
                PreviewButtons.Children.Remove(BtnSaveImage);
                PreviewButtons.Children.Insert(PreviewButtons.Children.IndexOf(BtnEnlargeImage), BtnSaveImage);
                DetachFromParent(BtnPreviewOpenOut);
                Grid.SetRow(BtnPreviewOpenOut, 1);
                _fakeTools.Children.Add(BtnPreviewOpenOut);
                _fakeResultRows.Children.Add(_fakeTools);

                // The grid that held the run button is hidden, because both buttons move into
                // LeftActionHost and are split across two equal columns.
                if (BtnRun.Parent is Grid oldActions)
                {
                    oldActions.Visibility = Visibility.Collapsed;
                }
                foreach (var button in new[] { BtnRun, BtnCancel })
                {
                    DetachFromParent(button);
                    LeftActionHost.Children.Add(button);
                }
                LeftActionHost.ColumnDefinitions.Clear();
                LeftActionHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                LeftActionHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(BtnRun, 0);
                Grid.SetColumn(BtnCancel, 1);

                // The placeholder is collapsed by default through the style. A DataTrigger shows
                // it only while PreviewImage.Source is null. Hit testing is off, so clicks pass
                // through to PreviewHost's click handler.
                var placeholder = new TextBlock
                {
                    Text = "生成后在此显示\n（点击放大）",
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("TechSubText"),
                    FontSize = 12,
                    IsHitTestVisible = false
                };
                var placeholderStyle = new Style(typeof(TextBlock));
                placeholderStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
                var waitingTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Source") { Source = PreviewImage }, Value = null };
                waitingTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
                placeholderStyle.Triggers.Add(waitingTrigger);
                placeholder.Style = placeholderStyle;
                PreviewHost.Children.Add(placeholder);
                // Any existing "等待生成..." text is hidden so that two placeholders never show at
                // once. ToArray takes a copy of the matches before their properties are changed.
                foreach (var staleText in PreviewHost.Children.OfType<TextBlock>().Where(t => t.Text == "等待生成...").ToArray())
                {
                    staleText.Visibility = Visibility.Collapsed;
                }
                // A click opens _previewPath only when it is set and the file exists on disk. The
                // event is marked handled even when nothing is opened.
                PreviewHost.MouseLeftButtonUp += (_, args) =>
                {
                    var currentPath = _previewPath;
                    if (currentPath != null && File.Exists(currentPath))
                    {
                        OpenImage(currentPath);
                    }
                    args.Handled = true;
                };
                _fakeV1Ready = true;
            }

            // Everything from here runs on every call. The form column takes 3 parts and the
            // result column 2, and the gap between them is 10 or 12 px depending on
            // _compactLayout.
            TaskContent.ColumnDefinitions[0].Width = new GridLength(3, GridUnitType.Star);
            TaskContent.ColumnDefinitions[0].MinWidth = 0;
            TaskContent.ColumnDefinitions[1].Width = new GridLength(_compactLayout ? 10 : 12);
            TaskContent.ColumnDefinitions[2].Width = new GridLength(2, GridUnitType.Star);
            TaskContent.ColumnDefinitions[2].MinWidth = 0;
            LeftActionHost.Margin = new Thickness(0, 6, 0, 0);
            foreach (var button in new[] { BtnRun, BtnCancel })
            {
                button.Width = double.NaN;
                button.MinWidth = 0;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.Margin = new Thickness(2, 0, 2, 0);
                button.MinHeight = _compactLayout ? 32 : 38;
                button.Padding = new Thickness(8, _compactLayout ? 4 : 6, 8, _compactLayout ? 4 : 6);
            }
            BtnRun.Content = "开始出图";
            BtnCancel.Content = "停止";
            // The log now lives in the result column, so the left-side log host is turned off.
            _logOnLeft = false;
            LogHostLeft.Visibility = Visibility.Collapsed;
            ApplyFakeImageV1Visibility();
            ApplyFormColumns();

            var results = _fakeResultRows;
            // Binding the height to ResultScroller.ActualHeight makes the star rows share out the
            // visible scroller height instead of growing with their content.
            results.SetBinding(FrameworkElement.HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = ResultScroller });
            // Every row is first reset to auto with no limits, and then only rows 1, 2 and 5 are
            // given sizes. For example, with 400 px left after the auto rows, the preview (3*)
            // gets 240 and the log (2*) gets 160. Their minimums are 220 and 90, or 100 and 54 in
            // compact mode, and the gallery row is fixed at 86 or 72.
            foreach (var row in results.RowDefinitions)
            {
                row.Height = GridLength.Auto;
                row.MinHeight = 0;
                row.MaxHeight = double.PositiveInfinity;
            }
            results.RowDefinitions[1].Height = new GridLength(3, GridUnitType.Star);
            results.RowDefinitions[1].MinHeight = _compactLayout ? 100 : 220;
            results.RowDefinitions[2].Height = new GridLength(_compactLayout ? 72 : 86);
            results.RowDefinitions[5].Height = new GridLength(2, GridUnitType.Star);
            results.RowDefinitions[5].MinHeight = _compactLayout ? 54 : 90;
            Grid.SetRow(_fakeResultTitle, 0);
            Grid.SetRow(PreviewRow, 1);
            Grid.SetRow(GalleryRow, 2);
            Grid.SetRow(_fakeProgress, 3);
            Grid.SetRow(_fakeStatus, 4);
            Grid.SetRow(LogGroup, 5);
            Grid.SetRow(_fakeTools, 6);
            if (Progress.Parent is Grid progressContainer)
            {
                progressContainer.Visibility = Visibility.Collapsed;
            }
            HeaderActions.Visibility = Visibility.Collapsed;
            TxtResultSummary.Visibility = Visibility.Visible;
            TxtResultSummary.FontSize = 11;
            TxtResultSummary.LineHeight = 16;
            TxtBoundary.Visibility = Visibility.Collapsed;
            ResultTextGroup.Visibility = Visibility.Collapsed;
            ProdButtonsHost.Visibility = Visibility.Collapsed;
            DetailButtonsHost.Visibility = Visibility.Collapsed;
            SelectionCanvas.Visibility = Visibility.Collapsed;
            ManualPreviewGroup.Visibility = Visibility.Visible;
            ApplyPreviewChrome(false);
            ManualPreviewGroup.Margin = new Thickness(0);
            ManualPreviewGroup.VerticalContentAlignment = VerticalAlignment.Stretch;
            PreviewRow.Margin = new Thickness(0, 0, 0, 4);
            // The side columns are set to zero width, so the preview fills only the middle column.
            PreviewRow.ColumnDefinitions[0].Width = new GridLength(0);
            PreviewRow.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            PreviewRow.ColumnDefinitions[2].Width = new GridLength(0);
            PreviewHost.Height = double.NaN;
            PreviewHost.MinHeight = 0;
            PreviewHost.VerticalAlignment = VerticalAlignment.Stretch;
            // These flags switch the shared preview and gallery code to a horizontal strip with no
            // fixed column count. Unhooking CandidatePanel_SizeChanged does nothing if the handler
            // is not attached, so repeated calls need no check.
            _flexPreview = true;
            _useCandidateSidebar = false;
            _previewEnabled = true;
            _galleryLayout = GalleryLayout.Strip;
            _galleryColumns = 0;
            CandidatePanel.SizeChanged -= CandidatePanel_SizeChanged;
            GalleryRow.Visibility = Visibility.Visible;
            GalleryRow.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            GalleryRow.RowDefinitions[0].MinHeight = 0;
            GalleryRow.RowDefinitions[1].Height = new GridLength(0);
            GalleryRow.RowDefinitions[1].MinHeight = 0;
            CandidateGroup.Header = null;
            CandidateGroup.Padding = new Thickness(0);
            CandidateGroup.BorderThickness = new Thickness(0);
            CandidateGroup.Margin = new Thickness(0);
            CandidateGroup.Visibility = Visibility.Visible;
            CandidateScroller.MaxHeight = double.PositiveInfinity;
            CandidateScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            CandidateScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // CandidatePanel is wrapped in a horizontal StackPanel only once. Content is cleared
            // first, so the panel leaves the scroller before it is added as a child, because a WPF
            // element can have only one logical parent.
            if (CandidateScroller.Content is not StackPanel)
            {
                CandidateScroller.Content = null;
                CandidateScroller.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { CandidatePanel } };
            }
            LogGroup.Visibility = Visibility.Visible;
            LogGroup.Header = "生成日志";
            LogGroup.Margin = new Thickness(0, 4, 0, 0);
            LogGroup.MinHeight = 0;
            LogGroup.MaxHeight = double.PositiveInfinity;
            LogGroup.VerticalContentAlignment = VerticalAlignment.Stretch;
            LogList.MaxHeight = double.PositiveInfinity;
            TxtStatus.Margin = new Thickness(0, 2, 0, 2);
            TxtStatus.FontSize = _compactLayout ? 12 : 13;
            TxtStatus.LineHeight = _compactLayout ? 17 : 20;
            PreviewButtonBar.Background = Brushes.Transparent;
            PreviewButtonBar.Padding = new Thickness(0);
            PreviewButtonBar.VerticalAlignment = VerticalAlignment.Top;
            PreviewButtons.HorizontalAlignment = HorizontalAlignment.Left;
            // Only the previous, next, save, enlarge and clear-gallery buttons stay visible. Every
            // button in the bar gets the same compact size.
            foreach (var button in PreviewButtons.Children.OfType<Button>())
            {
                button.Visibility = button == BtnPrevImage || button == BtnNextImage || button == BtnSaveImage ||
                    button == BtnEnlargeImage || button == BtnClearGallery ? Visibility.Visible : Visibility.Collapsed;
                button.MinWidth = 0;
                button.MinHeight = 0;
                button.Height = 26;
                button.FontSize = 11;
                button.Padding = new Thickness(4, 2, 4, 2);
                button.Margin = new Thickness(0, 0, 4, 0);
            }
            // The captions are set again on every call, so they always show the labels this layout
            // uses.
            BtnEnlargeImage.Content = "打开当前图";
            BtnSaveImage.Content = "下载当前图";
            BtnPreviewOpenOut.Content = "打开输出文件夹";
            BtnPreviewOpenOut.Visibility = Visibility.Visible;
            BtnPreviewOpenOut.HorizontalAlignment = HorizontalAlignment.Left;
            BtnPreviewOpenOut.Margin = new Thickness(0, 2, 0, 0);
        }
    }
}
