/*
 * Rebuilds the task page's form layout in code for two specialised task layouts, moving existing
 * editor controls into new grids instead of recreating them. The product-replace layout hides the
 * section heading, compacts two upload zones and puts each field's caption in a fixed-width column
 * to the left of its input. The single-column layout for ui kind "doubao_wm" folds the right-hand
 * columns to zero width. It then rebuilds the link and save-location rows with an extra button
 * each, and appends progress, result-tool and result-text rows to the form scroller's host grid.
 * Tag checks and parent checks keep most of the moves from being repeated.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ObneTec.Client.Services;
using Microsoft.Win32;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    private void ApplyProdReplaceV1LeftColumn()
    {
        // The heading is found by its exact text, so the lookup yields null and nothing is hidden
        // if no TextBlock carries that text.
        var sectionTitle = FormPanel.Children.OfType<TextBlock>().FirstOrDefault(t => t.Text == "任务参数");
        if (sectionTitle != null) sectionTitle.Visibility = Visibility.Collapsed;

        // Both upload calls pass the editor lookup straight through, so CompactUpload receives
        // null when no editor has the label.
        CompactUpload(_editors.FirstOrDefault(e => e.Definition.Label == "产品图路径"), 120, 120, buttonsRight: true, pushRight: true);
        CompactUpload(_editors.FirstOrDefault(e => e.Definition.Label == "场景图路径"), 300, 120, buttonsRight: true, pushRight: true);

        // The scene zone's inner ScrollViewers lose their minimum height so the 120-high compact
        // box set just above is not pushed taller.
        var vSceneStack = _editors.FirstOrDefault(e => e.Definition.Label == "场景图路径")?.DropZone?.Child as StackPanel;
        if (vSceneStack != null)
        {
            foreach (var child in vSceneStack.Children.OfType<ScrollViewer>())
                child.MinHeight = 0;
        }

        // Local helper: resolves an editor by label and forwards it, possibly null, to
        // LeftAlignFieldLabel, which ignores nulls.
        void LabelLeft(string label, string caption, bool stretch = true)
        {
            var editor = _editors.FirstOrDefault(e => e.Definition.Label == label);
            LeftAlignFieldLabel(editor, caption, stretch);
        }

        // Every field except "尺寸" stretches across the star column; "尺寸" is centred vertically and
        // kept 168 wide.
        foreach (var (label, caption) in ProdReplaceV1Labels)
            LabelLeft(label, caption, stretch: label != "尺寸");
    }

    /// <summary>标签放到文本框/选项卡正左侧（两行独立排列）。</summary>
    private void LeftAlignFieldLabel(FieldEditor? editor, string caption, bool stretch = true)
    {
        // Caption and alignment are reapplied on every call, but the grid is built only once; a
        // repeat call sees the tagged Grid as the block's first Grid and stops.
        if (editor?.Block is not StackPanel block) return;

        editor.Label.Text = caption;
        editor.Label.TextAlignment = TextAlignment.Right;
        editor.Label.HorizontalAlignment = HorizontalAlignment.Right;
        editor.Label.VerticalAlignment = stretch ? VerticalAlignment.Top : VerticalAlignment.Center;
        editor.Label.Margin = new Thickness(0, 7, 10, 0);
        if (editor.Hint != null) editor.Hint.Visibility = Visibility.Collapsed;
        if (editor.OptionsStatus != null) editor.OptionsStatus.Visibility = Visibility.Collapsed;

        var existingRow = block.Children.OfType<Grid>().FirstOrDefault();
        if (existingRow != null && Equals(existingRow.Tag, LabelLeftRowTag))
            return;

        // The compact wrapper is preferred over the raw container, so the element moved into the
        // row is whichever outer element currently holds the input.
        var content = editor.CompactWrapper ?? editor.Container as FrameworkElement;
        if (content == null) return;

        // Label and content are removed before being added to the row, because a WPF element can
        // have only one logical parent.
        block.Children.Remove(editor.Label);
        block.Children.Remove(content);

        var row = new Grid { Tag = LabelLeftRowTag };
        // Column 0 has the fixed width V1LabelColumnWidth so captions line up across rows; column
        // 1 takes the rest.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(V1LabelColumnWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetColumn(editor.Label, 0);
        Grid.SetColumn(content, 1);
        row.Children.Add(editor.Label);
        row.Children.Add(content);

        // Inserting at index 0 keeps the new row ahead of any remaining block children.
        block.Children.Insert(0, row);

        // NaN means auto width, letting Stretch fill column 1; with stretch false the content is
        // fixed at 168 and pinned left.
        content.Width = stretch ? double.NaN : 168;
        content.HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        content.Margin = new Thickness(0, 0, 0, 2);
    }

    /// <summary>豆包专用单栏：上方输入+动作，下方状态与结果（无大块说明卡）。</summary>
    private void ApplyDoubaoV1Form()
    {
        // Any other ui kind leaves the page untouched, and _doubaoV1Ready is not set.
        if (_uiKind != "doubao_wm") return;

        TxtIcon.Visibility = Visibility.Collapsed;
        TxtTitle.Text = DoubaoV1Title;
        if (TxtTitle.Parent is FrameworkElement titlePanel)
        {
            titlePanel.HorizontalAlignment = HorizontalAlignment.Center;
            titlePanel.Margin = new Thickness(0);
        }
        TxtDesc.Text = DoubaoV1Description;
        TxtDesc.TextAlignment = TextAlignment.Center;
        TxtDesc.HorizontalAlignment = HorizontalAlignment.Stretch;
        SubMenuPanel.Visibility = Visibility.Collapsed;

        var sectionTitle = FormPanel.Children.OfType<TextBlock>().FirstOrDefault(t => t.Text == "任务参数");
        if (sectionTitle != null) sectionTitle.Visibility = Visibility.Collapsed;

        // ApplyFormColumns runs first, and the widths below then override its result: column 0
        // takes all space and columns 1 and 2 collapse, including column 2's MinWidth, which would
        // otherwise keep it visible.
        ApplyFormColumns();
        TaskContent.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        TaskContent.ColumnDefinitions[1].Width = new GridLength(0);
        TaskContent.ColumnDefinitions[2].Width = new GridLength(0);
        TaskContent.ColumnDefinitions[2].MinWidth = 0;

        ApplyDoubaoLinkRow();
        ApplyDoubaoSaveRow();

        // The cast throws if the scroller's parent is not a Grid; every later row change happens
        // in this host.
        var host = (Grid)FormScroller.Parent;
        Grid.SetRow(LeftActionHost, 1);
        Grid.SetRow(LogHostLeft, 2);
        LogHostLeft.Margin = new Thickness(0, 6, 0, 0);

        if (_inlineOpenOut != null) _inlineOpenOut.Visibility = Visibility.Collapsed;

        if (host.RowDefinitions.Count > 0)
        {
            host.RowDefinitions[0].Height = GridLength.Auto;
            // The form row sizes to its content but is capped at CapacityColumnWidth, leaving room
            // for the rows appended below.
            host.RowDefinitions[0].MaxHeight = CapacityColumnWidth;
        }

        // The parent check makes this move run once; after the first call the progress host
        // already sits in host, so a repeat call appends no second row.
        if (Progress.Parent is Grid progressHost && progressHost.Parent != host)
        {
            DetachFromParent(progressHost);
            Progress.Visibility = Visibility.Collapsed;
            HeaderActions.Visibility = Visibility.Collapsed;
            TxtStatus.HorizontalAlignment = HorizontalAlignment.Left;
            TxtStatus.TextAlignment = TextAlignment.Left;
            TxtStatus.FontSize = 12.5;
            TxtStatus.FontWeight = FontWeights.Normal;
            TxtStatus.Foreground = (Brush)FindResource("TechCyan");
            progressHost.Margin = new Thickness(0, 2, 0, 2);
            // Each relocated element gets a fresh Auto row at the end, so on the first call the
            // order is progress, result tools, then result text.
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(progressHost, host.RowDefinitions.Count - 1);
            host.Children.Add(progressHost);
        }

        // The tools panel is created only once, and BtnOpenOut is taken from its original parent
        // into it.
        if (_doubaoResultTools == null)
        {
            _doubaoResultTools = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 2),
            };
            _doubaoResultTools.Children.Add(new TextBlock
            {
                Text = "解析结果：",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TechText"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            DetachFromParent(BtnOpenOut);
            BtnOpenOut.Content = "打开文件位置";
            BtnOpenOut.Margin = new Thickness(8, 0, 0, 0);
            _doubaoResultTools.Children.Add(BtnOpenOut);
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(_doubaoResultTools, host.RowDefinitions.Count - 1);
            host.Children.Add(_doubaoResultTools);
        }

        if (BtnOpenOut.Visibility != Visibility.Visible)
            BtnOpenOut.Visibility = Visibility.Visible;

        if (ResultTextGroup.Parent != host)
        {
            DetachFromParent(ResultTextGroup);
            // The result text row is star-sized at 1.4, so it absorbs the remaining height while
            // the Auto rows keep their natural size.
            host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.4, GridUnitType.Star) });
            Grid.SetRow(ResultTextGroup, host.RowDefinitions.Count - 1);
            host.Children.Add(ResultTextGroup);
        }
        ResultTextGroup.Margin = new Thickness(0, 6, 0, 0);
        ResultTextGroup.Header = null;

        _doubaoV1Ready = true;
    }
    private void ApplyDoubaoLinkRow()
    {
        // The single-line settings below are applied before the tag check, so they are reapplied
        // on every call even when the row already exists.
        var linkEditor = _editors.FirstOrDefault(e => e.Definition.Label == "分享链接");
        if (linkEditor?.Block is not StackPanel block) return;

        var link = linkEditor.TextBox;
        if (link != null)
        {
            link.AcceptsReturn = false;
            link.TextWrapping = TextWrapping.NoWrap;
            link.Height = 34;
            link.MinHeight = 34;
            link.MaxHeight = 34;
            link.Padding = new Thickness(8, 4, 8, 4);
            link.VerticalContentAlignment = VerticalAlignment.Center;
            link.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        }
        if (linkEditor.Hint != null) linkEditor.Hint.Visibility = Visibility.Collapsed;

        // DoubaoRowTag marks a row that is already built; without this check a second call would
        // fail to move a label that has already left the block.
        if (block.Children.OfType<Grid>().Any(g => Equals(g.Tag, DoubaoRowTag))) return;

        linkEditor.Label.Text = "分享链接：";
        linkEditor.Label.TextAlignment = TextAlignment.Right;
        linkEditor.Label.HorizontalAlignment = HorizontalAlignment.Right;
        linkEditor.Label.VerticalAlignment = VerticalAlignment.Center;
        linkEditor.Label.Margin = new Thickness(0, 0, 10, 0);

        if (linkEditor.Container is not FrameworkElement content) return;

        block.Children.Remove(linkEditor.Label);
        block.Children.Remove(content);

        var row = new Grid { Tag = DoubaoRowTag };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Three columns: auto-sized caption, star-width text box, auto-sized clear button.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(linkEditor.Label, 0);
        Grid.SetColumn(content, 1);

        var clr = new Button
        {
            Content = "清空",
            Style = (Style)FindResource("TechBtnGrad"),
            MinWidth = 64,
            MinHeight = 30,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Clearing is ignored while a task runs or when the text box is disabled, matching the
        // browse button's guard on the save row.
        clr.Click += (_, _) => { if (!_running && linkEditor.TextBox is { IsEnabled: true } f) f.Text = ""; };
        // Gives the button an automation name, since its visible text alone gives screen readers
        // less context.
        AutomationProperties.SetName(clr, "清空分享链接");
        Grid.SetColumn(clr, 2);

        row.Children.Add(linkEditor.Label);
        row.Children.Add(content);
        row.Children.Add(clr);

        block.Children.Insert(0, row);
        content.Margin = new Thickness(0);
    }

    private void ApplyDoubaoSaveRow()
    {
        var saveEditor = _editors.FirstOrDefault(e => e.Definition.Label == "保存位置");
        if (saveEditor?.Block is not StackPanel block) return;
        // Unlike the link row, the tag check comes first, so a repeat call makes no changes at
        // all.
        if (block.Children.OfType<Grid>().Any(g => Equals(g.Tag, DoubaoRowTag))) return;

        if (saveEditor.Hint != null) saveEditor.Hint.Visibility = Visibility.Collapsed;

        saveEditor.Label.Text = "保存位置：";
        saveEditor.Label.TextAlignment = TextAlignment.Right;
        saveEditor.Label.HorizontalAlignment = HorizontalAlignment.Right;
        saveEditor.Label.VerticalAlignment = VerticalAlignment.Center;
        saveEditor.Label.Margin = new Thickness(0, 0, 10, 0);

        if (saveEditor.Container is not FrameworkElement content) return;

        if (saveEditor.DropZone?.Child is StackPanel saveStack)
        {
            // Hides buttons placed directly in the drop zone's stack and those one level down
            // inside Grid children; the new browse button takes their role.
            foreach (var bs in saveStack.Children.OfType<Grid>().SelectMany(g => g.Children.OfType<Button>())
                         .Concat(saveStack.Children.OfType<Button>()))
                bs.Visibility = Visibility.Collapsed;
        }

        // 保存位置为空时填入默认输出目录
        if (saveEditor.TextBox is { } savePath && string.IsNullOrWhiteSpace(savePath.Text))
        {
            // An exception from the default-directory lookup is swallowed, leaving the path empty
            // rather than aborting the layout.
            try { savePath.Text = NativeTaskExecutor.DefaultOutputDirectory(_def.Kind); }
            catch { }
        }

        block.Children.Remove(saveEditor.Label);
        block.Children.Remove(content);

        var row = new Grid { Tag = DoubaoRowTag };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(saveEditor.Label, 0);
        Grid.SetColumn(content, 1);

        var browse = new Button
        {
            Content = "浏览",
            Style = (Style)FindResource("TechBtnGhost"),
            MinWidth = 64,
            MinHeight = 30,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
        };
        browse.Click += (_, _) =>
        {
            if (_running || saveEditor.TextBox is not { IsEnabled: true } textBox) return;
            // OpenFolderDialog from Microsoft.Win32 returns a nullable bool; only an explicit true
            // (a chosen folder) overwrites the text, and cancel or close keeps the old path.
            var dir = new OpenFolderDialog();
            if (dir.ShowDialog() != true) return;
            textBox.Text = dir.FolderName;
        };
        AutomationProperties.SetName(browse, "浏览保存位置");
        Grid.SetColumn(browse, 2);

        row.Children.Add(saveEditor.Label);
        row.Children.Add(content);
        row.Children.Add(browse);

        block.Children.Insert(0, row);
        content.Margin = new Thickness(0);
    }

}
