using System.Text.Json;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The account centre's jobs (profile, password, recharge, guest or signed in) through OnlineApi against the account stand-in.</summary>
public class AccountCentreTests
{
    internal static bool Ok(JsonDocument? doc) => doc!.RootElement.GetProperty("ok").GetBoolean();

    internal static string Str(JsonDocument? doc, string name) => doc!.RootElement.GetProperty(name).ToString();

    [Fact]
    public async Task ProfileSaveIsReadBack()
    {
        var (phone, token) = await SignInTests.SignUpAsync();
        var name = "店主" + phone[^4..];
        const string avatar = "data:image/png;base64,iVBORw0KGgo=";
        using var saved = await OnlineApi.UpdateProfileAsync(token, name, "女", avatar, "王小明", "L1990-08-15");
        Assert.True(Ok(saved), saved!.RootElement.ToString());

        using var profile = await OnlineApi.GetProfileAsync(token);
        Assert.Equal((name, "王小明", "女", avatar, "L1990-08-15"),
            (Str(profile, "username"), Str(profile, "realname"), Str(profile, "gender"), Str(profile, "avatar"), Str(profile, "birthday")));
    }

    [Fact]
    public async Task ChangePasswordWithAWrongOldPasswordChangesNothing()
    {
        var (phone, token) = await SignInTests.SignUpAsync();
        using var wrong = await OnlineApi.ChangePasswordAsync(token, "secret0", "secret2");
        Assert.False(Ok(wrong));
        Assert.Equal("原密码错误", Str(wrong, "error"));
        using var login = await OnlineApi.LoginAsync(phone, "secret1");
        Assert.True(Ok(login));
    }

    [Fact]
    public async Task OrdersStayUnpaidAndTheLicenceIsRefused()
    {
        var (phone, token) = await SignInTests.SignUpAsync();
        using var cards = await OnlineApi.GetCardTypesAsync();
        // RechargeWindow orders with the session, the login window's guest recharge with the phone alone.
        using var order = await OnlineApi.CreateOrderAsync(OnlineApi.ParseRechargeTiers(cards!.RootElement).First().Type, "wxpay", "", token);
        using var guest = await OnlineApi.CreateOrderAsync(OnlineApi.ParseCardTypes(cards.RootElement).First().Type, "wxpay", phone);
        Assert.NotEmpty(Str(guest, "qr_code"));
        using var status = await OnlineApi.GetOrderStatusAsync(Str(order, "out_trade_no"), token);
        using var guestStatus = await OnlineApi.GetOrderStatusAsync(Str(guest, "out_trade_no"));
        Assert.Equal(("unpaid", "unpaid"), (Str(status, "status"), Str(guestStatus, "status")));
        using var license = await OnlineApi.GetLicenseInfoAsync(token);
        Assert.False(Ok(license));
        using var profile = await OnlineApi.GetProfileAsync(token);
        Assert.Equal("100", Str(profile, "points"));
    }
}
