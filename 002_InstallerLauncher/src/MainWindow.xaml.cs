using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace InstallerLauncher;

public partial class MainWindow : Window
{
    private readonly string? _payload;
    private readonly string _installDir = @"D:\电商工具箱";
    private volatile bool _done;
    private CancellationTokenSource? _cts;
    private string _version = "2.1.39";

    public MainWindow(string? payload)
    {
        InitializeComponent();
        _payload = payload;
        TxtFoot.Text = "电商工具箱 v" + _version;
        Loaded += async (_, _) => await BeginInstallAsync();
    }

    private void BrandBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        catch (Exception ex)
        {
            App.Log("drag", ex.Message);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        Close();
    }

    private void BtnLaunch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var exe = Path.Combine(_installDir, "电商工具箱.exe");
            if (File.Exists(exe))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetStatus("无法启动：" + ex.Message);
        }
        Close();
    }

    private async Task BeginInstallAsync()
    {
        if (string.IsNullOrWhiteSpace(_payload) || !File.Exists(_payload))
        {
            SetStatus("安装资源缺失：未找到安装负载");
            SetSub("请重新下载完整的安装包后重试");
            return;
        }

        App.Step("install:start");
        SetStatus("正在安装组件…");
        SetSub("解压模型与依赖，请稍候");

        // Smooth progress animation (pseudo-progress while payload runs)
        _cts = new CancellationTokenSource();
        var uiToken = _cts.Token;
        _ = Task.Run(async () =>
        {
            int p = 0;
            while (!_done && p < 92)
            {
                p++;
                UpdatePercent(p);
                try { await Task.Delay(110, uiToken); }
                catch (TaskCanceledException) { break; }
            }
        }, uiToken);

        try
        {
            var psi = new ProcessStartInfo(_payload,
                $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"{_installDir}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            App.Log("install", "launching payload: " + _payload);
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                _done = true;
                SetStatus("安装程序无法启动");
                return;
            }
            App.Step("install:payload-launched");
            await Task.Run(() => proc.WaitForExit());
            _done = true;
            App.Step("install:payload-exit " + proc.ExitCode);

            if (proc.ExitCode == 0)
            {
                UpdatePercent(100);
                SetStatus("安装完成！");
                SetSub("现在可以启动电商工具箱");
                TryDeleteStagedPayload();
                OnUi(() => BtnLaunch.Visibility = Visibility.Visible);
                App.Step("install:done");
            }
            else
            {
                SetStatus($"安装未完成（退出码 {proc.ExitCode}）");
                SetSub("请重试，或右键安装包以管理员身份运行");
            }
        }
        catch (Exception ex)
        {
            _done = true;
            App.Log("install", "failed: " + ex);
            SetStatus("安装出错：" + ex.Message);
            SetSub("请重新下载安装包或联系支持");
        }
    }

    /// <summary>
    /// Guard against running UI updates after the window is closed (Dispatcher already shut down).
    /// </summary>
    private void OnUi(Action action)
    {
        var d = Dispatcher;
        if (d == null || d.HasShutdownStarted || d.HasShutdownFinished)
            return;
        try
        {
            d.Invoke(action);
        }
        catch (TaskCanceledException) { }
        catch (InvalidOperationException) { }
    }

    private void UpdatePercent(int p)
    {
        OnUi(() =>
        {
            TxtPercent.Text = p + "%";
        });
    }

    private void SetStatus(string text) => OnUi(() => TxtStatus.Text = text);
    private void SetSub(string text) => OnUi(() => TxtSub.Text = text);

    private void TryDeleteStagedPayload()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_payload) && File.Exists(_payload) &&
                _payload.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(_payload);
            }
        }
        catch { }
    }
}
