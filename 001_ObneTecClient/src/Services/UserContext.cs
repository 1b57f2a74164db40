using System;
using System.Linq;
using System.Text.Json;

namespace ObneTec.Client.Services
{
    /// <summary>
    /// 持久化登录会话（dpapi 加密 session_token）与会员信息。
    /// </summary>
    public sealed class UserContext
    {
        public string Username { get; set; } = "";
        /// <summary>真实姓名。</summary>
        public string RealName { get; set; } = "";
        public string Phone { get; set; } = "";
        /// <summary>登录会话 Token（接口调用凭据）。</summary>
        public string SessionToken { get; set; } = "";
        /// <summary>性别（保密/男/女），「我的信息」卡展示。</summary>
        public string Gender { get; set; } = "保密";
        /// <summary>头像地址，「我的信息」卡展示。</summary>
        public string Avatar { get; set; } = "";
        /// <summary>会员积分余额；-1 = 未知。</summary>
        public long Points { get; set; } = -1;
        /// <summary>套餐 License 快照（JSON 对象）。</summary>
        public JsonElement License { get; set; }

        private static string Path()
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "v2_session.json");
        }

        // 本机安全存储保护会话令牌（dpapi），不再把登录凭据以明文写进本地文件。
        private const string TokenPrefix = "dpapi:";
        private static string ProtectToken(string token) =>
            ProtectTokenCore(token, bytes =>
                System.Security.Cryptography.ProtectedData.Protect(bytes, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));

        // 加密操作可注入：保护失败时宁可丢失本机登录继续，也不能让 Save 被上浮为全局异常。
        private static string ProtectTokenCore(string token, Func<byte[], byte[]> protect)
        {
            if (string.IsNullOrEmpty(token)) return "";
            try
            {
                var p = protect(System.Text.Encoding.UTF8.GetBytes(token));
                if (p.Length == 0) throw new System.Security.Cryptography.CryptographicException();
                return TokenPrefix + Convert.ToBase64String(p);
            }
            catch
            {
                AppLog.Write("session", "Session persistence encryption failed; token remains memory-only.");
                return "";
            }
        }

        private static string UnprotectToken(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            if (stored.StartsWith(TokenPrefix))
            {
                try
                {
                    var compact = stored.Substring(TokenPrefix.Length);
                    var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(compact), null,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return System.Text.Encoding.UTF8.GetString(bytes);
                }
                catch { return ""; }
            }
            return "";
        }

        public void Save()
        {
            try
            {
                var payload = new
                {
                    username = Username,
                    phone = Phone,
                    real_name = RealName,
                    session_token = ProtectToken(SessionToken),
                    gender = Gender,
                    avatar = Avatar,
                    points = Points,
                    license = License.ValueKind is not JsonValueKind.Undefined ? License : (JsonElement?)null,
                };
                System.IO.File.WriteAllText(Path(), JsonSerializer.Serialize(payload));
            }
            catch { /* 忽略 */ }
        }

        public static UserContext? Load()
        {
            try
            {
                if (!System.IO.File.Exists(Path())) return null;
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(Path()));
                var r = doc.RootElement;
                if (!r.TryGetProperty("username", out var un) || string.IsNullOrEmpty(un.GetString())) return null;
                return new UserContext
                {
                    Username = un.GetString() ?? "",
                    Phone = r.TryGetProperty("phone", out var ph) ? ph.GetString() ?? "" : "",
                    RealName = r.TryGetProperty("real_name", out var rn) ? rn.GetString() ?? "" : "",
                    SessionToken = r.TryGetProperty("session_token", out var st) ? UnprotectToken(st.GetString() ?? "") : "",
                    Gender = r.TryGetProperty("gender", out var gd) ? gd.GetString() ?? "保密" : "保密",
                    Avatar = r.TryGetProperty("avatar", out var av) ? av.GetString() ?? "" : "",
                    Points = r.TryGetProperty("points", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : -1,
                    License = r.TryGetProperty("license", out var l) && l.ValueKind == JsonValueKind.Object ? l.Clone() : default,
                };
            }
            catch { return null; }
        }

        public static void Clear()
        {
            try { if (System.IO.File.Exists(Path())) System.IO.File.Delete(Path()); } catch { /* 忽略 */ }
        }

        // --- 记住密码 / 自动登录偏好（独立于 token，退出登录不清除）---
        // 密码存本机安全存储（dpapi，仅当前 Windows 账户可解），不再明文写进配置文件。

        private static string PrefPath()
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "v2_login_pref.json");
        }

        private sealed class AccountEntry
        {
            public string Username { get; set; } = "";
            public string PwdEnc { get; set; } = "";
            public bool AutoLogin { get; set; }
            public string SavedAt { get; set; } = "";
        }

        private sealed class AccountsFile
        {
            public string LastUsername { get; set; } = "";
            public System.Collections.Generic.List<AccountEntry> Accounts { get; set; }
                = new();
        }

        private static string AccountsPath()
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "v2_login_accounts.json");
        }

        private static AccountsFile? ReadAccountsFile()
        {
            try
            {
                var accounts = AccountsPath();
                // 多账号存储
                if (System.IO.File.Exists(accounts))
                    return JsonSerializer.Deserialize<AccountsFile>(System.IO.File.ReadAllText(accounts));
                // 兼容旧单账号文件：读一份，保存为新格式。
                if (!System.IO.File.Exists(PrefPath())) return null;
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(PrefPath()));
                var r = doc.RootElement;
                var u = r.TryGetProperty("username", out var uEl) ? uEl.GetString() ?? "" : "";
                if (u == "") return null;
                var f = new AccountsFile
                {
                    LastUsername = u,
                    Accounts = new()
                    {
                        new AccountEntry
                        {
                            Username = u,
                            PwdEnc = r.TryGetProperty("pwd_enc", out var p) ? p.GetString() ?? "" : "",
                            AutoLogin = r.TryGetProperty("auto_login", out var a) && a.GetBoolean(),
                            SavedAt = r.TryGetProperty("saved_at", out var s) ? s.GetString() ?? "" : ""
                        }
                    }
                };
                System.IO.File.WriteAllText(accounts, JsonSerializer.Serialize(f));
                return f;
            }
            catch { return null; }
        }

        private static void WriteAccountsFile(AccountsFile file)
        {
            try { System.IO.File.WriteAllText(AccountsPath(), JsonSerializer.Serialize(file)); }
            catch { AppLog.Exception("WriteAccountsFile", new Exception("save failed")); }
        }

        /// <summary>清除登录偏好（主动点「立即退出」时调用）：下次启动不再自动登录，也不预填上次登录的账号。</summary>
        public static void ClearLoginPref()
        {
            try
            {
                // 退出登录不再清空已保存账号（退出后保留已保存账号，需「忘记账号」才移除）
                var file = ReadAccountsFile();
                if (file is null)
                {
                    if (System.IO.File.Exists(PrefPath())) System.IO.File.Delete(PrefPath());
                    return;
                }
                foreach (var a in file.Accounts) a.AutoLogin = false;
                file.LastUsername = "";
                WriteAccountsFile(file);
            }
            catch { /* 忽略 */ }
        }

        /// <summary>保存「记住密码 / 自动登录」偏好。username 为空则不做任何事。
        /// keepSavedAt：只刷新登录态时保留记住密码的首次保存时间。</summary>
        public static void SaveLoginPref(string username, string password, bool remember, bool autoLogin, bool keepSavedAt = false)
        {
            try
            {
                if (string.IsNullOrEmpty(username)) return;
                var file = ReadAccountsFile() ?? new AccountsFile();
                var pwdEnc = string.IsNullOrEmpty(password) ? "" : Convert.ToBase64String(
                    System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(password), null,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser));
                var existing = file.Accounts.FirstOrDefault(a => a.Username == username);
                if (!remember)
                {
                    // 不记住：移除该账号条目，并清掉「最近登录」标记。
                    if (existing != null) file.Accounts.Remove(existing);
                    if (file.LastUsername == username) file.LastUsername = "";
                    WriteAccountsFile(file);
                    return;
                }
                if (existing == null)
                {
                    existing = new AccountEntry { Username = username };
                    file.Accounts.Add(existing);
                }
                existing.PwdEnc = pwdEnc;
                existing.AutoLogin = autoLogin;
                existing.SavedAt = keepSavedAt ? existing.SavedAt
                    : DashboardCalendar.BeijingNow.ToString("yyyy-MM-dd HH:mm:ss+08:00");
                file.LastUsername = username;
                WriteAccountsFile(file);
            }
            catch { AppLog.Exception("SaveLoginPref", new Exception("save failed")); }
        }

        /// <summary>记住密码 / 自动登录的过期依据：保存时间。</summary>
        private static string ReadSavedAt()
        {
            try
            {
                if (!System.IO.File.Exists(PrefPath())) return "";
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(PrefPath()));
                return doc.RootElement.TryGetProperty("saved_at", out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() ?? "" : "";
            }
            catch { return ""; }
        }

        /// <summary>北京时间保存后第 30 天 03:00 起过期；缺失或解析失败按已过期处理。</summary>
        private static bool IsPrefExpired(string savedAt) => IsPrefExpiredAt(savedAt, DashboardCalendar.BeijingNow);

        /// <summary>可测点：用注入现在检查保存时间（北京时间）。</summary>
        private static bool IsPrefExpiredAt(string savedAt, DateTimeOffset now)
        {
            if (string.IsNullOrWhiteSpace(savedAt)) return true;
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            if (!DateTimeOffset.TryParseExact(savedAt, new[] { "yyyy-MM-dd HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:sszzz" },
                                              culture, System.Globalization.DateTimeStyles.None, out var parsed))
            {
                // 兼容旧无时区字段：当北京时间。
                if (!DateTime.TryParseExact(savedAt, "yyyy-MM-dd HH:mm:ss", culture,
                                            System.Globalization.DateTimeStyles.None, out var legacy)) return true;
                parsed = new DateTimeOffset(DateTime.SpecifyKind(legacy, DateTimeKind.Unspecified),
                                            TimeSpan.FromHours(8));
            }
            var beijingSaved = parsed.ToOffset(TimeSpan.FromHours(8));
            if (parsed > now) return true;
            var expiry = beijingSaved.Date.AddDays(29).AddHours(3);
            var expiresAt = new DateTimeOffset(expiry, TimeSpan.FromHours(8));
            return now >= expiresAt;
        }

        /// <summary>从「已保存账号」中移除一个账号（其对应的记住密码/自动登录也一并清除）。</summary>
        public static void RemoveSavedAccount(string username)
        {
            try
            {
                if (string.IsNullOrEmpty(username)) return;
                var file = ReadAccountsFile();
                if (file is null) return;
                var e = file.Accounts.FirstOrDefault(a => a.Username == username);
                if (e is null) return;
                file.Accounts.Remove(e);
                if (file.LastUsername == username) file.LastUsername = "";
                WriteAccountsFile(file);
            }
            catch { AppLog.Exception("RemoveSavedAccount", new Exception("remove saved account failed")); }
        }

        /// <summary>账号改名后若登录凭据仍按旧名记录，会让记住密码对改名账号失效；
        /// 把旧名条目改为新名。</summary>
        public static void RenameLoginPrefUsername(string oldUsername, string newUsername)
        {
            try
            {
                if (string.IsNullOrEmpty(oldUsername) || string.IsNullOrEmpty(newUsername)) return;
                var file = ReadAccountsFile();          // 统一兼容读取（多账号 + 旧格式迁移）
                if (file is null) return;
                var e = file.Accounts.FirstOrDefault(a => a.Username == oldUsername);
                if (e is null) return;
                e.Username = newUsername;
                // 旧名是「最近登录」标记时同步改名，否则记住密码/自动登录回填会扫描不到新名条目。
                if (file.LastUsername == oldUsername) file.LastUsername = newUsername;
                WriteAccountsFile(file);
            }
            catch { AppLog.Exception("RenameLoginPrefUsername", new Exception("rename pref failed")); }
        }

        /// <summary>读取登录偏好；<c>null</c> 表示没有已保存账号。</summary>
        public static (string Phone, string Password, bool Auto)? LoadLoginPref()
        {
            try
            {
                var file = ReadAccountsFile();   // 统一兼容读取
                if (file is null) return null;
                // 优先「最近一次登录」的账号，否则取最后保存的账号。
                AccountEntry? e = file.Accounts.FirstOrDefault(a => a.Username == file.LastUsername)
                                  ?? file.Accounts.LastOrDefault();
                if (e is null) return null;
                var u = e.Username;
                var p = "";
                if (!string.IsNullOrEmpty(e.PwdEnc))
                    p = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(e.PwdEnc), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));

                // 记住密码 / 自动登录 保存后 30 天过期。
                if (!string.IsNullOrEmpty(p) || e.AutoLogin)
                {
                    if (IsPrefExpired(e.SavedAt))
                    {
                        AppLog.Write("login", $"remember-password expired (saved_at={e.SavedAt}), requiring re-login");
                        SaveLoginPref(u, "", true, false, keepSavedAt: true);
                        return (u, "", false);
                    }
                }
                return (u, p, e.AutoLogin);
            }
            catch { return null; }
        }

        /// <summary>读取「已保存账号」列表：(用户名, 密码, 自动登录)，顺序与存储一致。</summary>
        public static System.Collections.Generic.List<(string user, string pwd, bool auto)> LoadSavedAccounts()
        {
            var list = new System.Collections.Generic.List<(string, string, bool)>();
            try
            {
                var file = ReadAccountsFile();   // 统一兼容读取
                if (file is null) return list;

                bool mutated = false;
                foreach (var a in file.Accounts)
                {
                    var pwd = "";
                    if (!string.IsNullOrEmpty(a.PwdEnc))
                        pwd = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                            Convert.FromBase64String(a.PwdEnc), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                    if ((!string.IsNullOrEmpty(pwd) || a.AutoLogin) && IsPrefExpired(a.SavedAt))
                    {
                        a.PwdEnc = "";
                        a.AutoLogin = false;
                        mutated = true;
                        pwd = "";
                    }
                    list.Add((a.Username, pwd, a.AutoLogin));
                }
                if (mutated) WriteAccountsFile(file);
            }
            catch { }
            return list;
        }
    }
}
