using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views;

/// <summary>The form's building blocks that the card layouts share, the run row, and the label studio's choice of design.</summary>
public partial class TaskPageView
{
    private FieldDef? DefOf(string label) => _def.Fields.FirstOrDefault(f => f.Label == label);

    /// <summary>The block that BuildForm made for the field, taken from where it sat; a field the page lacks gives a collapsed placeholder.</summary>
    private FrameworkElement BuildFormControl(FieldDef? field)
    {
        var block = field is null ? null : _editors.FirstOrDefault(e => ReferenceEquals(e.Definition, field))?.Block;
        if (block is null) return new Border { Visibility = Visibility.Collapsed };
        DetachFromParent(block);
        return block;
    }

    /// <summary>The caption with its required mark: the "*" in it shows red when the field is required and is dropped otherwise.</summary>
    private void SetLabelCaption(TextBlock label, string caption, bool required)
    {
        var star = caption.IndexOf('*');
        if (star < 0)
        {
            label.Text = caption;
            return;
        }
        label.Inlines.Clear();
        label.Inlines.Add(new Run(caption[..star]));
        if (required) label.Inlines.Add(new Run("*") { Foreground = TechBrush("TechDanger") });
        label.Inlines.Add(new Run(caption[(star + 1)..]));
    }

    private static FrameworkElement WithPlaceholder(TextBox box, string text)
    {
        HandyControl.Controls.InfoElement.SetPlaceholder(box, text);
        return box;
    }

    /// <summary>The studio cards' common field look; the shared label column needs a size scope around the cards.</summary>
    private void StyleLabelStudioFields()
    {
        Grid.SetIsSharedSizeScope(FormPanel, true);
        foreach (var e in _editors)
        {
            e.Label.FontSize = 12.5;
            e.Label.FontWeight = FontWeights.Normal;
            if (!e.Definition.Multiline && e.Control is Control control) control.MinHeight = 34;
        }
    }

    /// <summary>Studio sections: two columns from 620 wide; headings, wide fields and button rows take the whole row.</summary>
    private void ApplyLabelStudioColumns()
    {
        foreach (var section in _labelStudioSections)
        {
            var width = section.ActualWidth;
            if (width <= 0) continue;
            var columns = width >= 620 ? 2 : 1;
            foreach (FrameworkElement child in section.Children)
            {
                var whole = columns == 1 || child is TextBlock or WrapPanel || Equals(child.Tag, "studio-wide");
                var target = whole ? width - 2 : Math.Floor(width / columns) - 6;
                if (double.IsNaN(child.Width) || Math.Abs(child.Width - target) >= 0.5) child.Width = target;
            }
        }
    }

    private void ApplyLabelStudioChrome()
    {
        if (_uiKind != "label_design") return;
        TxtBoundary.Text = ValueOf("处理模式") switch
        {
            "瓶子优化" => "输出优化后的瓶型图",
            "手动上传标签" => "上传标签直接贴瓶",
            _ => "先出设计稿，选稿后贴瓶",
        };
    }

    /// <summary>
    /// The run row at the foot of the left column: run, the label paste step, stop, open output
    /// folder and redo unfinished.
    /// </summary>
    private void ReparentRunButtonsToLeftForm()
    {
        var row = LeftActionHost.Children.OfType<StackPanel>().FirstOrDefault()?.Children.OfType<WrapPanel>().FirstOrDefault();
        if (row is null) return;
        if (_inlineOpenOut is null)
        {
            _inlineOpenOut = new Button { Content = "打开输出文件夹", Style = (Style)FindResource("TechBtnGhost"), MinHeight = 34, Margin = new Thickness(0, 0, 8, 6) };
            _inlineOpenOut.Click += BtnOpenOut_Click;
        }
        var redo = EnsureInlineRedoFailed();
        redo.Margin = new Thickness(0, 0, 8, 6);
        var order = new[] { BtnRun, _labelPasteButton, BtnCancel, _inlineOpenOut, redo };
        var at = 0;
        foreach (var button in order)
        {
            if (button is null) continue;
            if (!ReferenceEquals(button.Parent, row))
            {
                DetachFromParent(button);
                row.Children.Insert(Math.Min(at, row.Children.Count), button);
            }
            at = row.Children.IndexOf(button) + 1;
        }
    }

    /// <summary>Output settings of the AI label: style direction and version strategy.</summary>
    private FrameworkElement BuildOutputSettingsRow()
    {
        var panel = new StackPanel();
        foreach (var label in new[] { "风格方向", "版本策略" })
            panel.Children.Add(MakeLabelFieldRow(BuildFormControl(DefOf(label)), _editors.FirstOrDefault(e => e.Definition.Label == label)));
        return panel;
    }

    /// <summary>瓶子优化: the switches (follow the reference bottle's colour) under the two bottle zones.</summary>
    private FrameworkElement BuildTextureSwitchRow()
    {
        if (_boolOptionsPanel is null) return new StackPanel();
        DetachFromParent(_boolOptionsPanel);
        return _boolOptionsPanel;
    }

    /// <summary>A new product/label upload: recognise the product while 产品名称 is empty; the result shows under the form.</summary>
    private void UpdateDetectedContainerHint()
    {
        if (_labelLiveStatus is null)
        {
            _labelLiveStatus = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = TechBrush("TechCyan"), Margin = new Thickness(2, 0, 0, 6) };
            FormPanel.Children.Add(_labelLiveStatus);
        }
        var path = ValueOf("老瓶或标签路径").Split('\n')[0].Trim().Trim('"');
        if (path.Length > 0 && File.Exists(path) && string.IsNullOrWhiteSpace(ValueOf("产品名称")))
            AutoDetectProductName(path);
        else if (path.Length == 0)
            _labelLiveStatus.Text = "";
    }

    /// <summary>The chosen design is framed in the gallery.</summary>
    private void HighlightLabelSelection()
    {
        var selected = ValueOf("已选标签路径").Trim('"');
        foreach (var button in CandidatePanel.Children.OfType<Button>())
        {
            var chosen = button.Tag is string p && p.Equals(selected, StringComparison.OrdinalIgnoreCase);
            button.BorderBrush = chosen ? TechBrush("TechCyan") : TechBrush("TechLine");
            button.BorderThickness = new Thickness(chosen ? 2 : 1);
        }
        UpdateLabelSelectionHint(selected);
    }

    /// <summary>Chooses a design for pasting. A choice by hand opens the paste step again; the automatic first pick only fills the field.</summary>
    private void SelectLabelCandidate(string path, bool automatic)
    {
        var box = _editors.FirstOrDefault(e => e.Definition.Label == "已选标签路径")?.TextBox;
        if (box is null) return;
        box.Text = path;
        if (automatic)
        {
            _autoSelectedCandidate = true;
            Log("已自动选用首个完成的设计稿：" + Path.GetFileName(path));
        }
        else
        {
            _labelPasteTurn = true;
            Log("已选用设计稿：" + Path.GetFileName(path));
        }
        HighlightLabelSelection();
        ApplyLabelActionState();
    }

    /// <summary>Candidates are drawn for the first capacity; the paste step is told that capacity as 选稿原容量.</summary>
    private void RecordCandidateCapacity(string path)
    {
        var specs = _activeLabelFields?.GetValueOrDefault("规格多行") ?? ValueOf("规格多行");
        var first = specs.Replace("\r", "").Split('\n')[0].Trim();
        if (first.Length > 0) _candidateCapacities[path] = first;
    }
}
