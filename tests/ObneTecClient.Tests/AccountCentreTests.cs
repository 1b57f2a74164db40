using System.Text.Json;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The account centre's jobs (profile, password, signed-in recharge) through OnlineApi against the account stand-in.</summary>
public class AccountCentreTests
{
    private static int _next;

    /// <summary>A new account, signed in; its phone and session token.</summary>
    internal static async Task<(string Phone, string Token)> SignUpAsync()
    {
        var phone = "138" + (Environment.ProcessId % 10_000).ToString("D4") + Interlocked.Increment(ref _next).ToString("D4");
        using var doc = await SignInTests.RegisterAsync(phone, "secret1");
        return (phone, Str(doc, "session_token"));
    }

    internal static bool Ok(JsonDocument? doc) => doc!.RootElement.GetProperty("ok").GetBoolean();

    internal static string Str(JsonDocument? doc, string name) => doc!.RootElement.GetProperty(name).ToString();

    [Fact]
    public async Task ProfileSaveIsReadBackAndTheRenameKeepsTheLocalIdentity()
    {
        var (phone, token) = await SignUpAsync();
        var name = "店主" + phone[^4..];
        const string avatar = "data:image/png;base64,iVBORw0KGgo=";
        using var saved = await OnlineApi.UpdateProfileAsync(token, name, "女", avatar, "王小明", "L1990-08-15");
        Assert.True(Ok(saved), saved!.RootElement.ToString());
        Assert.Equal("L1990-08-15", Str(saved, "birthday"));
        // What AccountWindow does after a confirmed rename: the new name keeps the dashboard's identity.
        Assert.True(DashboardPreferences.SaveUsernameAlias(phone, name, out _));
        Assert.Equal(phone, DashboardPreferences.ResolveIdentity(name));

        using var profile = await OnlineApi.GetProfileAsync(token);
        Assert.Equal((name, "王小明", "女", avatar, "L1990-08-15"),
            (Str(profile, "username"), Str(profile, "realname"), Str(profile, "gender"), Str(profile, "avatar"), Str(profile, "birthday")));
    }

    [Fact]
    public async Task ChangePasswordWithAWrongOldPasswordChangesNothing()
    {
        var (phone, token) = await SignUpAsync();
        using var wrong = await OnlineApi.ChangePasswordAsync(token, "secret0", "secret2");
        Assert.False(Ok(wrong));
        Assert.Equal("原密码错误", Str(wrong, "error"));
        using var login = await OnlineApi.LoginAsync(phone, "secret1");
        Assert.True(Ok(login));
    }

    [Fact]
    public async Task ASignedInOrderStaysUnpaidAndTheLicenceIsRefused()
    {
        var (_, token) = await SignUpAsync();
        using var cards = await OnlineApi.GetCardTypesAsync();
        var tier = OnlineApi.ParseRechargeTiers(cards!.RootElement).First();
        using var order = await OnlineApi.CreateOrderAsync(tier.Type, "wxpay", "", token);
        Assert.True(Ok(order));
        using var status = await OnlineApi.GetOrderStatusAsync(Str(order, "out_trade_no"), token);
        Assert.Equal("unpaid", Str(status, "status"));
        using var license = await OnlineApi.GetLicenseInfoAsync(token);
        Assert.False(Ok(license));
        using var profile = await OnlineApi.GetProfileAsync(token);
        Assert.Equal("100", Str(profile, "points"));
    }
}
