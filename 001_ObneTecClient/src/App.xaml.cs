using System.Text.Json;
using System.Windows;
using ObneTec.Client.Services;

namespace ObneTec.Client;

public partial class App : Application
{
    /// <summary>The signed-in user; null while the login window is up.</summary>
    public static UserContext? CurrentUser { get; set; }

    // Set by AccountWindow before it closes the main window; they send the loop back to login.
    public static bool LogoutRequested { get; set; }
    public static bool SwitchAccountRequested { get; set; }
    public static bool SuppressAutoLoginOnce { get; set; }

    /// <summary>The heartbeat hands a newer server version here; MainWindow shows it.</summary>
    public static Action<string>? ServerUpdateNotify { get; set; }

    /// <summary>Raised on the UI thread after the balance changed.</summary>
    public static event Action<long>? PointsChanged;

    private static readonly SemaphoreSlim RecoverGate = new(1, 1);

    protected override void OnStartup(StartupEventArgs e)
    {
        // The worker child runs the white-background model and exits before any window exists.
        if (WhiteBackgroundWorker.TryRunWorker(e.Args)) return;
        base.OnStartup(e);
        if (AppLog.PreviousUncleanStep() is { } step) AppLog.Write("app", "previous run ended unclean at: " + step);
        AppLog.EnableLocalDumps();
        AppLog.Step("startup");
        BusinessApi.SessionRecovery = TryRecoverSessionAsync;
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
        if (login.ShowDialog() != true || CurrentUser is null)
        {
            Shutdown();
            return;
        }
        LogoutRequested = false;
        SwitchAccountRequested = false;
        HeartbeatService.Start();
        AppLog.Step("main");
        var main = new MainWindow();
        MainWindow = main;
        main.Closed += (_, _) =>
        {
            HeartbeatService.Stop();
            if (LogoutRequested)
                Dispatcher.BeginInvoke(ShowLogin);
            else
                Shutdown();
        };
        main.Show();
    }

    /// <summary>Takes the balance from a server reply that carries "points".</summary>
    public static void ApplyServerPoints(JsonElement reply)
    {
        if (reply.ValueKind != JsonValueKind.Object
            || !reply.TryGetProperty("points", out var p)
            || p.ValueKind != JsonValueKind.Number
            || !p.TryGetInt64(out var points)
            || CurrentUser is not { } user) return;
        user.Points = points;
        if (Current?.Dispatcher is { } dispatcher)
            dispatcher.BeginInvoke(() => PointsChanged?.Invoke(points));
    }

    /// <summary>
    /// Signs in again silently with the saved login preference, after the server dropped the session.
    /// </summary>
    public static async Task<bool> TryRecoverSessionAsync(CancellationToken ct)
    {
        await RecoverGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (CurrentUser is not { } user || UserContext.LoadLoginPref() is not { } pref) return false;
            if (pref.Password.Length == 0 || !string.Equals(pref.Phone, user.Username, StringComparison.Ordinal)
                && !string.Equals(pref.Phone, user.Phone, StringComparison.Ordinal)) return false;
            using var doc = await OnlineApi.LoginAsync(pref.Phone, pref.Password, ct).ConfigureAwait(false);
            var r = doc?.RootElement ?? default;
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True
                || !r.TryGetProperty("session_token", out var tok) || tok.GetString() is not { Length: > 0 } token) return false;
            user.SessionToken = token;
            ApplyServerPoints(r);
            user.Save();
            AppLog.Write("session", "recovered by silent re-login");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Exception("TryRecoverSession", ex);
            return false;
        }
        finally
        {
            RecoverGate.Release();
        }
    }
}
