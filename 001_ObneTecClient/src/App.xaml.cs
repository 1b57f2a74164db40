using System.Windows;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>The WPF application: the worker child, then login, then the main window; back to login on logout.</summary>
public partial class ClientApplication : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The worker child runs the white-background model and exits before any window exists.
        if (WhiteBackgroundWorker.TryRunWorker(e.Args)) return;
        base.OnStartup(e);
        if (AppLog.PreviousUncleanStep() is { } step) AppLog.Write("app", "previous run ended unclean at: " + step);
        AppLog.EnableLocalDumps();
        AppLog.Step("startup");
        BusinessApi.SessionRecovery = App.TryRecoverSessionAsync;
        _ = ClientUpdater.EnsureStartupCheck();
        ShowLogin();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        HeartbeatService.Stop();
        AppLog.MarkClean();
        base.OnExit(e);
    }

    /// <summary>Login first; after a sign-in the main window; back here on logout or account switch.</summary>
    private void ShowLogin()
    {
        AppLog.Step("login");
        var login = new LoginWindow();
        if (login.ShowDialog() != true || App.CurrentUser is null)
        {
            Shutdown();
            return;
        }
        App.LogoutRequested = false;
        App.SwitchAccountRequested = false;
        HeartbeatService.Start();
        AppLog.Step("main");
        var main = new MainWindow();
        MainWindow = main;
        main.Closed += (_, _) =>
        {
            HeartbeatService.Stop();
            if (App.LogoutRequested)
                Dispatcher.BeginInvoke(ShowLogin);
            else
                Shutdown();
        };
        main.Show();
    }
}
