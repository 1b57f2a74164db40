using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StandIn;

/// <summary>
/// The account stand-in's sign-in core: captcha, SMS codes (written to the console), register, login with a check of new
/// devices by SMS, password reset, device clear, logout, heartbeat, profile and the login page's announcement.
/// </summary>
public static partial class AccountServer
{
    private const long RegisterBonus = 100;
    private const long DeviceClearCost = 500;

    public static string Str(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public static IResult Fail(string error, string code = "") => Results.Json(new { ok = false, code, error });

    /// <summary>The reply the client takes for a lost session (HeartbeatService, BusinessApi: "unauthorized").</summary>
    public static IResult Unauthorized() => Fail("登录已失效，请重新登录", "unauthorized");

    private static bool IsPhone(string s) => Regex.IsMatch(s, @"^1\d{10}$");

    private static string Masked(string phone) => phone.Length == 11 ? phone[..3] + "****" + phone[7..] : "";

    private static object License() => new { is_paid = false, is_expired = true };

    /// <summary>The login reply: a new session (any older one of the user ends) and the user's fields.</summary>
    private static IResult SignedIn(Store store, User user) => Results.Json(new
    {
        ok = true,
        username = user.Username,
        session_token = store.OpenSession(user),
        realname = user.RealName,
        gender = user.Gender,
        avatar = user.Avatar,
        points = user.Points,
        license = License(),
    });

    private static void MapAuth(RouteGroupBuilder group, Store store)
    {
        group.MapGet("/captcha", () =>
        {
            var code = RandomNumberGenerator.GetInt32(0, 10_000).ToString("D4");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (store.Gate) store.Captchas[token] = code;
            Console.WriteLine($"[captcha] token={token} code={code}");
            return Results.Json(new { ok = true, token, image_base64 = Convert.ToBase64String(CaptchaImage(code)) });
        });

        group.MapPost("/send_code", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            var purpose = Str(body, "purpose");
            if (purpose is not ("register" or "reset" or "device_clear" or "ip_verify")) return Fail("未知的验证码用途");
            if (!store.TakeCaptcha(Str(body, "captcha_token"), Str(body, "captcha_code"))) return Fail("图形验证码错误或已过期", "bad_captcha");
            // The IP check sends no phone: the code goes to the account's own phone.
            var user = purpose == "ip_verify" ? store.FindUser(Str(body, "username")) : store.FindUser(Str(body, "phone"));
            var phone = purpose == "ip_verify" ? user?.Phone ?? "" : Str(body, "phone");
            if (!IsPhone(phone)) return Fail(purpose == "ip_verify" ? "账号不存在" : "手机号格式不正确");
            if (purpose == "register" && user is not null) return Fail("该手机号已注册，请直接登录", "phone_registered");
            if (purpose is "reset" or "device_clear" or "ip_verify" && user is null) return Fail("该手机号未注册", "phone_not_registered");
            Console.WriteLine($"[sms] purpose={purpose} phone={phone} code={store.NewSmsCode(purpose, phone)}");
            return Results.Json(new { ok = true });
        });

        group.MapPost("/phone_register", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            var phone = Str(body, "phone");
            var password = Str(body, "password");
            var username = Str(body, "username") is { Length: > 0 } u ? u : phone;
            var invite = Str(body, "invite_code");
            if (!IsPhone(phone)) return Fail("手机号格式不正确");
            if (password.Length < 6) return Fail("密码至少 6 位");
            if (invite.Length > 0 && store.FindUser(invite) is null) return Fail("邀请码无效", "bad_invite");
            if (!store.TakeSmsCode("register", phone, Str(body, "code"))) return Fail("短信验证码错误或已过期", "bad_code");
            var user = new User { Username = username, Password = password, Phone = phone };
            user.Devices.Add(Str(body, "machine_code"));
            lock (store.Gate)
            {
                if (store.Users.ContainsKey(username) || store.Users.Values.Any(x => x.Phone == phone))
                    return Fail("该手机号已注册，请直接登录", "phone_registered");
                store.Users[username] = user;
            }
            store.Credit(user, RegisterBonus, "reg_bonus");
            return SignedIn(store, user);
        });

        group.MapPost("/login", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            var user = store.FindUser(Str(body, "username"));
            if (user is null || user.Password != Str(body, "password")) return Fail("账号或密码错误", "bad_credentials");
            var machine = Str(body, "machine_code");
            lock (store.Gate)
            {
                // A device the account has not signed in from needs an SMS check first; after a device clear
                // the next device is taken as it is.
                if (user.Devices.Count > 0 && !user.Devices.Contains(machine))
                    return Results.Json(new { ok = false, code = "ip_verify_required", error = "检测到新设备登录，请完成短信验证", masked_phone = Masked(user.Phone) });
                user.Devices.Add(machine);
            }
            return SignedIn(store, user);
        });

        group.MapPost("/login_verify", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            var user = store.FindUser(Str(body, "username"));
            if (user is null) return Fail("账号不存在");
            if (!store.TakeSmsCode("ip_verify", user.Phone, Str(body, "code"))) return Fail("短信验证码错误或已过期", "bad_code");
            lock (store.Gate) user.Devices.Add(Str(body, "machine_code"));
            return Results.Json(new { ok = true });
        });

        group.MapPost("/reset_password", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            var phone = Str(body, "phone");
            var password = Str(body, "new_pwd");
            if (password.Length < 6) return Fail("新密码至少 6 位");
            if (store.FindUser(phone) is not { } user) return Fail("该手机号未注册", "phone_not_registered");
            if (!store.TakeSmsCode("reset", phone, Str(body, "code"))) return Fail("短信验证码错误或已过期", "bad_code");
            lock (store.Gate) user.Password = password;
            store.CloseSessions(user);
            return Results.Json(new { ok = true });
        });

        group.MapPost("/device_clear_sms", (HttpContext http) =>
        {
            var body = Signing.Json(http);
            var phone = Str(body, "phone");
            if (store.FindUser(phone) is not { } user) return Fail("该手机号未注册", "phone_not_registered");
            if (!store.TakeSmsCode("device_clear", phone, Str(body, "code"))) return Fail("短信验证码错误或已过期", "bad_code");
            if (!store.TryCharge(user, DeviceClearCost, "device_clear")) return Fail($"积分余额不足，清除设备码需要 {DeviceClearCost} 积分", "insufficient_points");
            lock (store.Gate) user.Devices.Clear();
            store.CloseSessions(user);
            return Results.Json(new { ok = true, points = user.Points });
        });

        group.MapPost("/logout", (HttpContext http) =>
        {
            lock (store.Gate) store.Sessions.Remove(Str(Signing.Json(http), "session_token"));
            return Results.Json(new { ok = true });
        });

        group.MapPost("/heartbeat", (HttpContext http) =>
            store.BySession(Str(Signing.Json(http), "session_token")) is { } user
                ? Results.Json(new { ok = true, points = user.Points })
                : Unauthorized());

        group.MapPost("/profile", (HttpContext http) =>
            store.BySession(Str(Signing.Json(http), "session_token")) is { } user
                ? Results.Json(new
                {
                    ok = true,
                    username = user.Username,
                    realname = user.RealName,
                    gender = user.Gender,
                    avatar = user.Avatar,
                    birthday = user.Birthday,
                    points = user.Points,
                    license = License(),
                })
                : Unauthorized());

        // The text comes from the stand-in's settings (--Announcement "…" or the Announcement variable); empty hides it.
        group.MapGet("/announcement", (IConfiguration config) => Results.Json(new { ok = true, text = config["Announcement"] ?? "" }));
    }

    // 5×7 digit glyphs, row by row.
    private static readonly string[] Glyphs =
    {
        "01110100011001110101110011000101110", "00100011000010000100001000010001110", "01110100010000100010001000100011111",
        "11110000010000101110000010000111110", "00010001100101010010111110001000010", "11111100001111000001000011000101110",
        "00110010001000011110100011000101110", "11111000010001000100010000100001000", "01110100011000101110100011000101110",
        "01110100011000101111000010001001100",
    };

    /// <summary>The code drawn as a 100×36 24-bit BMP, which WPF decodes.</summary>
    private static byte[] CaptchaImage(string code)
    {
        const int w = 100, h = 36, scale = 3, size = 54 + w * 3 * h;
        var bmp = new byte[size];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        BitConverter.GetBytes(size).CopyTo(bmp, 2);
        BitConverter.GetBytes(54).CopyTo(bmp, 10);
        BitConverter.GetBytes(40).CopyTo(bmp, 14);
        BitConverter.GetBytes(w).CopyTo(bmp, 18);
        BitConverter.GetBytes(h).CopyTo(bmp, 22);
        BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
        BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
        Array.Fill(bmp, (byte)0xF0, 54, w * 3 * h);
        for (var i = 0; i < code.Length; i++)
        for (var y = 0; y < 7 * scale; y++)
        for (var x = 0; x < 5 * scale; x++)
        {
            if (Glyphs[code[i] - '0'][y / scale * 5 + x / scale] != '1') continue;
            // BMP rows run bottom-up.
            var at = 54 + ((h - 8 - y) * w + 10 + i * 22 + x) * 3;
            bmp[at] = 0x80; bmp[at + 1] = 0x40; bmp[at + 2] = 0x20;
        }
        return bmp;
    }
}
