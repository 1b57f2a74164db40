using System.Text.Json;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>
/// The signed-in session that every window and service shares. It holds no WPF type, so the
/// services that call it also run where WPF does not (the tests).
/// </summary>
public static class App
{
    /// <summary>The signed-in user; null while the login window is up.</summary>
    public static UserContext? CurrentUser { get; set; }

    // Set by AccountWindow before it closes the main window; they send the loop back to login.
    public static bool LogoutRequested { get; set; }
    public static bool SwitchAccountRequested { get; set; }
    public static bool SuppressAutoLoginOnce { get; set; }

    /// <summary>The heartbeat hands a newer server version here; MainWindow shows it.</summary>
    public static Action<string>? ServerUpdateNotify { get; set; }

    /// <summary>Raised after the balance changed, on whichever thread applied it.</summary>
    public static event Action<long>? PointsChanged;

    private static readonly SemaphoreSlim RecoverGate = new(1, 1);

    /// <summary>Takes the balance from a server reply that carries "points".</summary>
    public static void ApplyServerPoints(JsonElement reply)
    {
        if (reply.ValueKind != JsonValueKind.Object
            || !reply.TryGetProperty("points", out var p)
            || p.ValueKind != JsonValueKind.Number
            || !p.TryGetInt64(out var points)
            || CurrentUser is not { } user) return;
        user.Points = points;
        PointsChanged?.Invoke(points);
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
