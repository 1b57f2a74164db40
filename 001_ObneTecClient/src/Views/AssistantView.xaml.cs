using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views;

/// <summary>
/// AI助理：对话式编辑工作台。每句话先由 <see cref="AssistantIntentParser"/> 分到对话 / 改文案 / 改图上文字 / 改图（不调用模型），
/// 再走 <see cref="BusinessApi"/>；改图的结果进 <see cref="AssistantWorkspace"/> 成为新版本，可预览、跳转、下载和回滚，原图只读。
/// </summary>
public partial class AssistantView : UserControl
{
    private readonly ObservableCollection<string> _chat = new();
    // Plain chat keeps its recent turns, so a follow-up question has its context.
    private readonly List<BusinessChatMessage> _history = new();
    private AssistantWorkspace? _workspace;
    private bool _busy;
    private bool _syncing;

    public AssistantView()
    {
        InitializeComponent();
        ChatList.ItemsSource = _chat;
        ShowCurrent();
    }

    private void UpdateActions()
    {
        BtnSend.IsEnabled = !_busy;
        BtnRollback.IsEnabled = !_busy && _workspace?.Current is { } current && current != _workspace.Versions[0];
        BtnSaveAs.IsEnabled = _workspace?.CurrentPath is not null;
        VersionList.IsEnabled = !_busy;
    }

    private void ShowCurrent()
    {
        _syncing = true;
        VersionList.ItemsSource = _workspace?.Versions.ToList();
        VersionList.SelectedItem = _workspace?.Current;
        _syncing = false;
        var path = _workspace?.CurrentPath;
        PreviewImage.Source = path is null ? null : Load(path);
        TxtNoImage.Visibility = path is null ? Visibility.Visible : Visibility.Collapsed;
        UpdateActions();
    }

    // Loaded into memory, so the version file stays free to copy or move.
    private static BitmapImage Load(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void BtnUpload_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dialog = new OpenFileDialog { Title = "选择要编辑的图片", Filter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp|所有文件|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Each upload starts a new workspace; the chosen file is copied in and never changed.
            _workspace = AssistantWorkspace.Create();
            var version = _workspace.AddImage(dialog.FileName, "原图");
            _chat.Add($"已上传：{Path.GetFileName(dialog.FileName)}（{version.Label}）");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _chat.Add("上传失败：" + ex.Message);
        }
        ShowCurrent();
    }

    private void BtnRollback_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) Rollback();
    }

    private void Rollback()
    {
        var version = _workspace?.Rollback();
        _chat.Add(version is null ? "助手：已经是最早的一版，无法再回滚。" : "助手：已回滚到 " + version.Label);
        ShowCurrent();
    }

    private void VersionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || _workspace is null || VersionList.SelectedItem is not AssistantVersion version) return;
        _workspace.JumpTo(version.No);
        ShowCurrent();
    }

    private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace?.Current is not { } current) return;
        var ext = Path.GetExtension(current.Path);
        var dialog = new SaveFileDialog { Title = "下载当前版本", FileName = $"AI助理_v{current.No}{ext}", Filter = $"图片|*{ext}|所有文件|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            File.Copy(current.Path, dialog.FileName, true);
            TxtStatus.Text = "已保存：" + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TxtStatus.Text = "保存失败：" + ex.Message;
        }
    }

    private void TxtInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        BtnSend_Click(sender, e);
    }

    private async void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        var text = TxtInput.Text.Trim();
        if (_busy || text.Length == 0) return;
        if (App.CurrentUser is null || string.IsNullOrWhiteSpace(App.CurrentUser.SessionToken)) { TxtStatus.Text = "请先登录后再使用 AI助理。"; return; }
        TxtInput.Clear();
        _chat.Add("我：" + text);
        if (AssistantIntentParser.IsRollback(text)) { Rollback(); return; }

        var image = _workspace?.CurrentPath;
        var intent = AssistantIntentParser.Parse(text, image is not null);
        _busy = true;
        UpdateActions();
        TxtStatus.Text = "处理中：" + AssistantIntentParser.Describe(intent) + "…";
        var progress = new Progress<string>(message => TxtStatus.Text = message);
        try
        {
            using var api = new BusinessApi(() => App.CurrentUser?.SessionToken ?? "");
            if (intent.Kind is AssistantEditKind.Image or AssistantEditKind.Text && image is not null && _workspace is not null)
            {
                // A text edit is redrawn by the image model too: the parsed target and new words lead the instruction.
                var prompt = intent.IsBatchJob
                    ? AssistantPrompts.BuildRebuildPrompt(text)
                    : AssistantPrompts.BuildImagePrompt(intent.Kind == AssistantEditKind.Text ? AssistantIntentParser.Describe(intent) + "；" + text : text);
                var batch = await api.GenerateAndDownloadImagesAsync(prompt, Path.Combine(_workspace.Root, "incoming"), new[] { image }, progress: progress);
                var done = batch.Items.FirstOrDefault(i => i.Succeeded)?.FilePath
                    ?? throw new InvalidOperationException("出图未能保存：" + (batch.Items.FirstOrDefault()?.Error ?? "没有返回图片"));
                var version = _workspace.AdoptTempFile(done, intent.KindLabel + " " + AssistantIntentParser.Stamp(DateTime.Now));
                _chat.Add("助手：已生成新版本 " + version?.Label);
                ShowCurrent();
            }
            else if (intent.Kind == AssistantEditKind.Copy)
            {
                var request = AssistantPrompts.BuildCopyRequest(text, image is not null);
                var user = image is null ? BusinessChatMessage.Text("user", request) : await BusinessChatMessage.VisionAsync(request, new[] { image });
                var reply = await api.ChatAsync(new[] { BusinessChatMessage.Text("system", AssistantPrompts.CopySystem), user }, image is null ? "text" : "multimodal", progress: progress);
                _chat.Add("助手：" + reply.Content.Trim());
            }
            else
            {
                var turn = BusinessChatMessage.Text("user", text);
                var reply = await api.ChatAsync(_history.TakeLast(10).Append(turn).ToList(), progress: progress);
                _history.Add(turn);
                _history.Add(BusinessChatMessage.Text("assistant", reply.Content));
                _chat.Add("助手：" + reply.Content.Trim());
            }
            TxtStatus.Text = "完成：" + AssistantIntentParser.Describe(intent);
        }
        catch (BusinessApiCancellationException ex)
        {
            TxtStatus.Text = ex.Message;
        }
        catch (BusinessApiException ex)
        {
            _chat.Add("助手：" + ex.Message);
            TxtStatus.Text = ex.RequestState == BusinessRequestState.OutcomeUnknown ? "结果未知，请勿重复提交：" + ex.Message : ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _chat.Add("助手：处理失败：" + ex.Message);
            TxtStatus.Text = "处理失败";
        }
        finally
        {
            _busy = false;
            UpdateActions();
            ChatList.ScrollIntoView(_chat.LastOrDefault());
        }
    }
}
