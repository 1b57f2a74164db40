using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace InstallerLauncher;

public partial class App : Application
{
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "obnetec_installer.log");
    internal static readonly string StepPath = Path.Combine(Path.GetTempPath(), "obnetec_installer_step.txt");

    internal static void Log(string tag, string message)
    {
        try
        {
            File.AppendAllText(LogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{tag}] {message}{Environment.NewLine}",
                Encoding.UTF8);
        }
        catch { }
    }

    internal static void Step(string step)
    {
        try
        {
            File.WriteAllText(StepPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {step}",
                Encoding.UTF8);
        }
        catch { }
        Log("step", step);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            var ex = a.ExceptionObject as Exception ?? new Exception("unknown");
            Log("fatal", ex.ToString());
            SafeMessage(ex);
        };
        Log("app", "=== launcher startup === " + Environment.CommandLine);
        base.OnStartup(e);

        var payload = ExtractPayload(Environment.GetCommandLineArgs());
        try
        {
            Step("launcher:stage-payload");
            Log("app", "payload=" + (payload ?? "<null>"));
            Step("launcher:create-window");
            var win = new MainWindow(payload);
            MainWindow = win;
            win.Show();
            Step("launcher:window-shown");
        }
        catch (Exception ex)
        {
            Log("fatal", ex.ToString());
            SafeMessage(ex);
            Shutdown(1);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log("dispatcher", e.Exception.ToString());
        SafeMessage(e.Exception);
        e.Handled = true;
        Shutdown(1);
    }

    private static void SafeMessage(Exception ex)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("安装器遇到问题，已停止。");
            sb.AppendLine();
            sb.AppendLine(ex.GetType().Name + "：" + ex.Message);
            if (ex.InnerException != null)
                sb.AppendLine("（" + ex.InnerException.GetType().Name + "：" + ex.InnerException.Message + "）");
            sb.AppendLine();
            sb.AppendLine("日志：" + LogPath);
            MessageBox.Show(sb.ToString(), "电商工具箱 安装", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { }
    }

    private static string? ExtractPayload(string[] args)
    {
        foreach (var a in args)
        {
            foreach (var k in new[] { "--payload=", "/payload=", "-payload=" })
            {
                if (a.StartsWith(k, StringComparison.OrdinalIgnoreCase))
                    return a[k.Length..].Trim().Trim('"');
            }
        }
        return null;
    }
}
