using System.Windows;
using System.Windows.Controls;
using ObneTec.Client.Models;

namespace ObneTec.Client;

/// <summary>Prompt history: the saved prompt generations, newest first, each readable and copyable.</summary>
public sealed class PromptRecordWindow : Window
{
    public PromptRecordWindow(IReadOnlyList<PromptRecord> records)
    {
        Title = $"提示词记录（{records.Count} 条）";
        Width = 900;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var list = new ListBox { Margin = new Thickness(0, 0, 8, 0) };
        foreach (var r in records.OrderByDescending(r => r.CompletedAt))
            list.Items.Add(new ListBoxItem
            {
                Tag = r,
                Content = $"{r.CompletedAt.LocalDateTime:MM-dd HH:mm}  {r.Product}" + (r.Platform.Length > 0 ? $" · {r.Platform}" : "")
                    + (r.Seconds > 0 ? $" · {r.Seconds} 秒" : ""),
            });
        var body = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = records.Count == 0 ? "暂无提示词记录。生成提示词后会自动保存在这里。" : "",
        };
        list.SelectionChanged += (_, _) => body.Text = (list.SelectedItem as ListBoxItem)?.Tag is PromptRecord r ? r.Text : "";
        var copy = new Button { Content = "复制", MinWidth = 80, Margin = new Thickness(4) };
        var close = new Button { Content = "关闭", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
        copy.Click += (_, _) =>
        {
            if (body.Text.Length == 0) return;
            BottomToastWindow.Show(this, ClipboardWriter.Write(body.Text) ? "已复制到剪贴板。" : "复制失败：剪贴板被其它程序占用，请重试。", 3);
        };
        close.Click += (_, _) => Close();
        var grid = new Grid { Margin = new Thickness(10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(body, 1);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { copy, close } };
        Grid.SetRow(bar, 1);
        Grid.SetColumnSpan(bar, 2);
        grid.Children.Add(list);
        grid.Children.Add(body);
        grid.Children.Add(bar);
        Content = grid;
        if (list.Items.Count > 0) list.SelectedIndex = 0;
    }
}
