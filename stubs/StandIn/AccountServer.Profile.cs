using System.Text.Json;

namespace StandIn;

/// <summary>The account centre's writes: /profile_update (any of username, realname, gender, birthday, avatar) and /change_password.</summary>
public static partial class AccountServer
{
    private static bool IsBirthday(string s)
        => s.Length == 0 || DateOnly.TryParseExact(s.StartsWith('L') ? s[1..] : s, "yyyy-MM-dd", out _);

    private static void MapProfile(RouteGroupBuilder group, Store store)
    {
        group.MapPost("/profile_update", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            string? Field(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : null;
            var (username, realname, gender, birthday, avatar) = (Field("username"), Field("realname"), Field("gender"), Field("birthday"), Field("avatar"));
            if (username is not null && username.Length is < 2 or > 12) return Fail("用户名称需 2–12 个字符");
            if (gender is not (null or "男" or "女" or "保密")) return Fail("性别只能是男、女或保密");
            if (birthday is not null && !IsBirthday(birthday)) return Fail("生日格式不正确");
            if (avatar is { Length: > 0 } && !avatar.StartsWith("data:image/", StringComparison.Ordinal)) return Fail("头像需为图片");
            lock (store.Gate)
            {
                if (username is not null && username != user.Username)
                {
                    if (store.Users.ContainsKey(username)) return Fail("该用户名称已被占用", "username_taken");
                    // The account keeps its sessions under the new name.
                    store.Users.Remove(user.Username);
                    foreach (var token in store.Sessions.Where(s => s.Value == user.Username).Select(s => s.Key).ToList()) store.Sessions[token] = username;
                    user.Username = username;
                    store.Users[username] = user;
                }
                if (realname is not null) user.RealName = realname;
                if (gender is not null) user.Gender = gender;
                if (birthday is not null) user.Birthday = birthday;
                if (avatar is not null) user.Avatar = avatar;
                return Results.Json(new { ok = true, birthday = user.Birthday });
            }
        });

        group.MapPost("/change_password", (HttpContext http) =>
        {
            if (Caller(http, store, out var body) is not { } user) return Unauthorized();
            var password = Str(body, "new_pwd");
            lock (store.Gate)
            {
                if (user.Password != Str(body, "old_pwd")) return Fail("原密码错误", "bad_password");
                if (password.Length < 6) return Fail("新密码至少 6 位");
                user.Password = password;
            }
            return Results.Json(new { ok = true });
        });
    }
}
