using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ObneTec.Client.Services;

/// <summary>
/// 看板的本机偏好（城市、刷新间隔、本地生日），按登录身份分开保存。
/// 身份是登录用户名；改名后经别名沿用原身份，本机偏好、使用统计和提示词记录不丢失。
/// </summary>
public sealed class DashboardPreferences
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    [JsonPropertyName("city_code")] public string CityCode { get; set; } = "";
    [JsonPropertyName("weather_refresh_minutes")] public int WeatherRefreshMinutes { get; set; } = 30;
    [JsonPropertyName("feed_refresh_minutes")] public int FeedRefreshMinutes { get; set; } = 10;
    [JsonPropertyName("birthday_month")] public int? BirthdayMonth { get; set; }
    [JsonPropertyName("birthday_day")] public int? BirthdayDay { get; set; }

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI工具箱", "native", "dashboard_prefs.json");

    /// <summary>当前登录账号的身份；未登录为 null。</summary>
    public static string? CurrentIdentity()
    {
        var username = App.CurrentUser?.Username?.Trim();
        return string.IsNullOrEmpty(username) ? null : ResolveIdentity(username);
    }

    /// <summary>用户名经别名链得到的原身份（改名前的用户名）。</summary>
    public static string ResolveIdentity(string username)
    {
        lock (Gate)
        {
            try
            {
                var aliases = ReadRoot()["aliases"] as JsonObject;
                return aliases?[username]?.GetValue<string>() is { Length: > 0 } identity ? identity : username;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                return username;
            }
        }
    }

    /// <summary>读取该身份的偏好；文件损坏或不可读时返回默认值并给出提示。</summary>
    public static DashboardPreferences Load(string? identity, out string? warning)
    {
        warning = null;
        if (string.IsNullOrWhiteSpace(identity)) return new DashboardPreferences();
        lock (Gate)
        {
            try
            {
                var node = (ReadRoot()["accounts"] as JsonObject)?[identity];
                return node?.Deserialize<DashboardPreferences>(Options) ?? new DashboardPreferences();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                AppLog.Exception("dashboard prefs load", ex);
                warning = "本机看板偏好读取失败，已使用默认设置。";
                return new DashboardPreferences();
            }
        }
    }

    /// <summary>保存到该身份名下；失败时抛出，由调用方提示。</summary>
    public void Save(string identity)
    {
        if (string.IsNullOrWhiteSpace(identity)) throw new ArgumentException("未登录：无法保存个人设置。");
        lock (Gate)
        {
            var root = ReadRoot();
            if (root["accounts"] is not JsonObject accounts) root["accounts"] = accounts = new JsonObject();
            accounts[identity] = JsonSerializer.SerializeToNode(this, Options);
            WriteRoot(root);
        }
    }

    /// <summary>
    /// 服务器改名后，让新用户名沿用旧用户名的身份。失败时返回 false 并给出提示，改名本身不受影响。
    /// </summary>
    public static bool SaveUsernameAlias(string oldUsername, string newUsername, out string warning)
    {
        warning = "";
        oldUsername = oldUsername.Trim();
        newUsername = newUsername.Trim();
        if (oldUsername.Length == 0 || newUsername.Length == 0 || oldUsername == newUsername) return true;
        lock (Gate)
        {
            try
            {
                var root = ReadRoot();
                if (root["aliases"] is not JsonObject aliases) root["aliases"] = aliases = new JsonObject();
                var identity = aliases[oldUsername]?.GetValue<string>() is { Length: > 0 } known ? known : oldUsername;
                // Changing back to the original name needs no alias.
                if (identity == newUsername) aliases.Remove(newUsername);
                else aliases[newUsername] = identity;
                WriteRoot(root);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                AppLog.Exception("dashboard-rename-alias", ex);
                warning = "服务器用户名已更新，但本机生日偏好和使用统计未能关联到新用户名。";
                return false;
            }
        }
    }

    private static JsonObject ReadRoot()
        => File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject() : new JsonObject();

    private static void WriteRoot(JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, root.ToJsonString(Options));
    }
}
