using System.Net.Http;
using System.Text.Json;
using ObneTec.Client;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The sign-in jobs of the login window, through OnlineApi against the account stand-in.</summary>
public class SignInTests
{
    private static int _next;

    private static string NewPhone() => "139" + (Environment.ProcessId % 10_000).ToString("D4") + Interlocked.Increment(ref _next).ToString("D4");

    private static bool Ok(JsonDocument? doc) => doc!.RootElement.GetProperty("ok").GetBoolean();

    private static string Field(JsonDocument? doc, string name) => doc!.RootElement.GetProperty(name).GetString() ?? "";

    /// <summary>Solves a captcha from the stand-in's console, asks for an SMS code and reads it there too.</summary>
    internal static async Task<string> SmsCodeAsync(string phone, string purpose, string username = "")
    {
        using var captcha = await OnlineApi.GetCaptchaAsync();
        var token = Field(captcha, "token");
        var answer = StandInHost.WaitForLine("token=" + token).Split("code=")[1];
        using var sent = await OnlineApi.SendCodeAsync(phone, purpose, token, answer, username: username);
        Assert.True(Ok(sent), sent!.RootElement.ToString());
        return StandInHost.WaitForLine("purpose=" + purpose, "phone=" + (phone.Length > 0 ? phone : username)).Split("code=")[1];
    }

    /// <summary>A new account on this machine; the reply is the register's login reply.</summary>
    internal static async Task<JsonDocument> RegisterAsync(string phone, string password)
    {
        var doc = await OnlineApi.PhoneRegisterAsync(phone, await SmsCodeAsync(phone, "register"), password);
        Assert.True(Ok(doc), doc!.RootElement.ToString());
        return doc;
    }

    /// <summary>A new account (100 points from registering), signed in: its phone and session token.</summary>
    internal static async Task<(string Phone, string Token)> SignUpAsync()
    {
        var phone = NewPhone();
        using var doc = await RegisterAsync(phone, "secret1");
        return (phone, Field(doc, "session_token"));
    }

    /// <summary>A new account that App holds as the signed-in user, as after login.</summary>
    internal static async Task<(string Phone, string Token)> SignInAsync()
    {
        var (phone, token) = await SignUpAsync();
        App.CurrentUser = new UserContext { Username = phone, SessionToken = token, Points = -1 };
        return (phone, token);
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordAndHandsBackAnUnpaidLicence()
    {
        var phone = NewPhone();
        (await RegisterAsync(phone, "secret1")).Dispose();
        using var wrong = await OnlineApi.LoginAsync(phone, "secret2");
        Assert.False(Ok(wrong));
        Assert.Equal("账号或密码错误", Field(wrong, "error"));
        using var right = await OnlineApi.LoginAsync(phone, "secret1");
        Assert.True(Ok(right));
        Assert.NotEmpty(Field(right, "session_token"));
        Assert.False(LicenseInfo.IsPaid(right!.RootElement.GetProperty("license")));
    }

    [Fact]
    public async Task RegisterWithAWrongSmsCodeMakesNoAccount()
    {
        var phone = NewPhone();
        var code = await SmsCodeAsync(phone, "register");
        using var doc = await OnlineApi.PhoneRegisterAsync(phone, code == "000000" ? "111111" : "000000", "secret1");
        Assert.False(Ok(doc));
        using var login = await OnlineApi.LoginAsync(phone, "secret1");
        Assert.False(Ok(login));
    }

    [Fact]
    public async Task ResetPasswordTakesTheSmsCodeAndReplacesThePassword()
    {
        var phone = NewPhone();
        (await RegisterAsync(phone, "secret1")).Dispose();
        using var reset = await OnlineApi.ResetPasswordAsync(phone, await SmsCodeAsync(phone, "reset"), "secret9");
        Assert.True(Ok(reset));
        using var old = await OnlineApi.LoginAsync(phone, "secret1");
        Assert.False(Ok(old));
        using var fresh = await OnlineApi.LoginAsync(phone, "secret9");
        Assert.True(Ok(fresh));
    }

    [Fact]
    public async Task LoginFromANewDeviceNeedsTheSmsCheckThenSucceeds()
    {
        // The account is registered from another machine, so this one is new to it.
        var phone = NewPhone();
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            phone, code = await SmsCodeAsync(phone, "register"), password = "secret1", machine_code = "OTHERDEVICE00001", device_sig = "", username = "",
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, StandInHost.BaseUrl + "/account/phone_register") { Content = new ByteArrayContent(body) };
        RequestSigner.Sign(req, body);
        using var http = new HttpClient();
        Assert.Contains("\"ok\":true", await (await http.SendAsync(req)).Content.ReadAsStringAsync());

        using var first = await OnlineApi.LoginAsync(phone, "secret1");
        Assert.Equal("ip_verify_required", Field(first, "code"));
        Assert.Equal(phone[..3] + "****" + phone[7..], Field(first, "masked_phone"));
        // The security window sends no phone, only the account name.
        using var verify = await OnlineApi.LoginVerifyAsync(phone, await SmsCodeAsync("", "ip_verify", phone));
        Assert.True(Ok(verify));
        using var again = await OnlineApi.LoginAsync(phone, "secret1");
        Assert.True(Ok(again));
    }

    [Fact]
    public async Task DeviceClearIsRefusedWhenThePointsAreShort()
    {
        var phone = NewPhone();
        (await RegisterAsync(phone, "secret1")).Dispose();
        using var doc = await OnlineApi.DeviceClearSmsAsync(phone, await SmsCodeAsync(phone, "device_clear"));
        Assert.False(Ok(doc));
        Assert.Contains("积分", Field(doc, "error"));
    }

    [Fact]
    public async Task AHeartbeatAfterAnotherLoginFindsTheSessionLost()
    {
        var phone = NewPhone();
        using var registered = await RegisterAsync(phone, "secret1");
        using var other = await OnlineApi.LoginAsync(phone, "secret1");
        using var beat = await OnlineApi.HeartbeatAsync(Field(registered, "session_token"));
        Assert.False(Ok(beat));
        Assert.True(HeartbeatService.IsSessionLost(Field(beat, "error")));
        using var current = await OnlineApi.HeartbeatAsync(Field(other, "session_token"));
        Assert.True(Ok(current));
    }
}
