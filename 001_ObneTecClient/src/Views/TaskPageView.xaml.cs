/*
 * Rearranges the task page's XAML-built tree at runtime for text-output modes by walking up Parent
 * links from named controls and changing spans, row and column sizes and visibility.
 * ConfigureTextResultLayout hides the preview and candidate panels so the result text box fills
 * the form area. ApplyPromptOptWideLayout acts only for "prompt_opt" with a fixed mode, moving the
 * result group into its own stretching row below a fixed-height form row.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    private void ConfigureTextResultLayout()
    {
        // These casts assume a fixed nesting (text box in a GroupBox in a Grid in a Grid); other
        // XAML nesting throws InvalidCastException.
        var formCard = (GroupBox)TxtResult.Parent;
        var leftColumn = (Grid)formCard.Parent;
        var parametersRow = (Grid)leftColumn.Parent;
        var previewCard = (GroupBox)PreviewHost.Parent;
        previewCard.Visibility = Visibility.Collapsed;

        // The form card spans both columns and column 1 shrinks to zero, so the card takes the
        // space freed by the collapsed preview.
        Grid.SetColumnSpan(formCard, 2);
        formCard.Margin = new Thickness(0);
        formCard.VerticalContentAlignment = VerticalAlignment.Stretch;
        leftColumn.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        leftColumn.ColumnDefinitions[1].Width = new GridLength(0);
        // Row 1 takes all remaining height but never less than 280.
        parametersRow.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
        parametersRow.RowDefinitions[1].MinHeight = 280;
        parametersRow.RowDefinitions[2].Height = GridLength.Auto;
        TxtResult.MaxHeight = double.PositiveInfinity;
        TxtResult.MinHeight = 260;
        TxtResult.VerticalAlignment = VerticalAlignment.Stretch;

        TxtBoundary.Text = _uiKind == "prompt_opt"
            ? "三种优化均输出文本 · 图像提示词不是生图"
            : "输出提示词文本";

        var candidateScroll = (ScrollViewer)CandidatePanel.Parent;
        var candidateGroup = (GroupBox)candidateScroll.Parent;
        var logGroup = (GroupBox)LogList.Parent;
        var rightColumn = (Grid)logGroup.Parent;
        candidateGroup.Visibility = Visibility.Collapsed;
        // With the candidates collapsed and row 0 at zero, the log row takes only its content
        // height, capped at 120.
        rightColumn.RowDefinitions[0].Height = new GridLength(0);
        rightColumn.RowDefinitions[0].MinHeight = 0;
        rightColumn.RowDefinitions[1].Height = GridLength.Auto;
        rightColumn.RowDefinitions[1].MinHeight = 0;
        logGroup.MaxHeight = 120;
        logGroup.Margin = new Thickness(0, 4, 0, 0);
        LogList.MaxHeight = 90;
    }

    private void ApplyPromptOptWideLayout()
    {
        // Other kinds, and prompt_opt without a fixed mode, keep the default layout.
        if (_uiKind != "prompt_opt" || string.IsNullOrEmpty(_fixedMode))
        {
            return;
        }

        // Compact gives a 168 form row and a 120 result minimum; otherwise 196 and 150.
        var formMin = _compactLayout ? 168.0 : 196.0;
        var resultMin = _compactLayout ? 120.0 : 150.0;

        // Adds rows until two exist, so indexing rows[1] cannot throw.
        var rows = TaskContent.RowDefinitions;
        while (rows.Count < 2) rows.Add(new RowDefinition());

        rows[0].Height = new GridLength(formMin);
        rows[0].MinHeight = formMin;
        rows[1].Height = new GridLength(1, GridUnitType.Star);
        rows[1].MinHeight = resultMin;

        var formCard = (FrameworkElement)((FrameworkElement)FormScroller.Parent).Parent!;
        var resultScroll = (FrameworkElement)ResultScroller.Parent!;
        // Both go in row 0, leaving row 1 for the result group.
        Grid.SetRow(formCard, 0);
        Grid.SetRow(resultScroll, 0);

        // This check lets repeat calls skip moving the group, and detaching first is needed
        // because a WPF element can have only one parent.
        if (!ReferenceEquals(ResultTextGroup.Parent, TaskContent))
        {
            DetachFromParent(ResultTextGroup);
            TaskContent.Children.Add(ResultTextGroup);
        }

        Grid.SetRow(ResultTextGroup, 1);
        Grid.SetColumn(ResultTextGroup, 0);
        Grid.SetColumnSpan(ResultTextGroup, 3);
        ResultTextGroup.Margin = new Thickness(0, 6, 0, 0);
        ResultTextGroup.VerticalContentAlignment = VerticalAlignment.Stretch;
        ResultTextGroup.MaxHeight = double.PositiveInfinity;

        if (!ReferenceEquals(TxtResult.Style, FindResource("TechInputMultiLine")))
        {
            TxtResult.Style = (Style)FindResource("TechInputMultiLine");
        }

        TxtResult.VerticalContentAlignment = VerticalAlignment.Top;
        TxtResult.MinHeight = resultMin;
        TxtResult.MaxHeight = double.PositiveInfinity;
        TxtResult.VerticalAlignment = VerticalAlignment.Stretch;

        var parametersRow = (Grid)PreviewRow.Parent;
        // Row 2 collapses to zero so row 1 takes the freed height.
        parametersRow.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
        parametersRow.RowDefinitions[1].MinHeight = 0;
        parametersRow.RowDefinitions[2].Height = new GridLength(0);
        parametersRow.RowDefinitions[2].MinHeight = 0;
    }
}
