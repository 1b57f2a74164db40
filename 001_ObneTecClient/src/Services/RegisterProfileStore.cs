/*
 * Stores registration profile fields in one indented JSON file under roaming app data. Save and
 * Load use a default profile at the top level, and the ...ForAccount methods use per-account
 * copies under an "Accounts" object keyed by username and phone. Writes edit the parsed JSON tree
 * so that keys a method does not own survive. Errors are logged through AppLog and turned into
 * defaults, null or false.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObneTec.Client.Services;

/// <summary>
/// Unset fields default to empty strings, and Gender to "男".
/// </summary>
public sealed record RegisterProfile(string RealName = "", string Gender = "男", string AvatarFile = "", string AvatarValue = "");

public static class RegisterProfileStore
{
    /// <summary>
    /// When set, replaces the real profile path.
    /// </summary>
    internal static string? TestFilePath { get; set; }
    private static string FilePath => TestFilePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱", "v2_profile.json");
    /// <summary>
    /// Relaxed escaping writes non-ASCII text such as Chinese names unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static RegisterProfile Load()
    {
        // Deserializes the top-level fields only; a missing file or JSON null yields a default
        // profile.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<RegisterProfile>(File.ReadAllText(FilePath)) ?? new RegisterProfile() : new RegisterProfile(); }
        catch (Exception ex)
        {
            AppLog.Exception("v2_profile load", ex);
            return new RegisterProfile();
        }
    }

    /// <summary>
    /// Tries the phone key before the username, skipping blanks; the first match wins. Returns null
    /// when neither exists or on error.
    /// </summary>
    public static RegisterProfile? LoadForAccount(string username, string phone = "")
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var root = JsonNode.Parse(File.ReadAllText(FilePath))?["Accounts"]?.AsObject();
            foreach (string key in new[] { phone, username }.Where(k => !string.IsNullOrWhiteSpace(k)))
            {
                var node = root?[key];
                if (node != null) return JsonSerializer.Deserialize<RegisterProfile>(node, Options);
            }
        }
        catch (Exception ex)
        {
            AppLog.Exception("v2_profile account load", ex);
        }
        return null;
    }

    public static void SaveForAccount(string username, string phone, RegisterProfile profile)
    {
        try
        {
            var root = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath))?.AsObject() : null;
            root ??= new JsonObject();
            // A missing or non-object "Accounts" value is replaced with a new object.
            if (root["Accounts"] is not JsonObject accounts)
            {
                accounts = new JsonObject();
                root["Accounts"] = accounts;
            }
            // Writes the same profile under both username and phone. Distinct avoids a duplicate
            // write when they are equal.
            foreach (string key in new[] { username, phone }.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct())
                accounts[key] = JsonSerializer.SerializeToNode(profile, Options);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, root.ToJsonString(Options));
        }
        catch (Exception ex)
        {
            AppLog.Exception("v2_profile account save", ex);
        }
    }

    /// <summary>
    /// Returns true when no entry remains for either key. A file without an "Accounts" object is
    /// deleted whole, top-level profile included, and so is a file whose last account is removed.
    /// </summary>
    public static bool ClearForAccount(string username, string phone = "")
    {
        try
        {
            if (!File.Exists(FilePath)) return true;
            var root = JsonNode.Parse(File.ReadAllText(FilePath))?.AsObject();
            var accounts = root?["Accounts"]?.AsObject();
            if (accounts == null) { File.Delete(FilePath); return true; }
            foreach (string key in new[] { phone, username }.Where(k => !string.IsNullOrWhiteSpace(k))) accounts.Remove(key);
            if (accounts.Count == 0) { File.Delete(FilePath); return true; }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, root!.ToJsonString(Options));
            // Reloads to confirm that neither key still resolves to a profile.
            return LoadForAccount(username, phone) is null;
        }
        catch (Exception ex)
        {
            AppLog.Exception("v2_profile account clear", ex);
            return false;
        }
    }

    public static void Save(RegisterProfile profile)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Only the four top-level fields are overwritten, so the "Accounts" section is
            // preserved.
            var root = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath))?.AsObject() : null;
            root ??= new JsonObject();
            root["RealName"] = profile.RealName;
            root["Gender"] = profile.Gender;
            root["AvatarFile"] = profile.AvatarFile;
            root["AvatarValue"] = profile.AvatarValue;
            File.WriteAllText(FilePath, root.ToJsonString(Options));
        }
        catch (Exception ex)
        {
            AppLog.Exception("v2_profile save", ex);
        }
    }
}
