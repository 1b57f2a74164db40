using System;
using System.IO;
using System.Text.Json;

namespace ObneTec.Client.Services
{
    /// <summary>
    /// 「跳过此版本」偏好：点「以后再说」即跳过该版本弹窗。
    /// 进程内缓存优先，缺失时首次惰性从磁盘加载；跳过时写回磁盘。
    /// </summary>
    public static class UpdatePref
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱");
        private static readonly string Path2 = Path.Combine(Dir, "update_pref.json");

        private sealed record Data(string Skipped, string? Fingerprint = null);
        private static string? _skipped;
        /// <summary>跳过时锁定的包指纹；缺失时仅按版本号跳过。</summary>
        private static string? _fingerprint;
        private static bool _loaded;

        public static void Skip(string version) => Skip(version, "");

        public static void Skip(string version, string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(version)) return;
            _skipped = version.Trim();
            _fingerprint = fingerprint?.Trim() ?? "";
            _loaded = true;
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(Path2, JsonSerializer.Serialize(new Data(_skipped, _fingerprint)));
            }
            catch { /* 尽力而为 */ }
        }

        public static bool IsSkipped(string version) => IsSkipped(version, "");

        public static bool IsSkipped(string version, string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(version)) return false;
            if (!_loaded) Load();
            if (_skipped is null || !string.Equals(_skipped, version.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            // 锁定了指纹且两边都知道 → 同版本必须同包：指纹不同则跳过失效。
            if (string.IsNullOrWhiteSpace(_fingerprint) || string.IsNullOrWhiteSpace(fingerprint)) return true;
            return string.Equals(_fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase);
        }

        private static void Load()
        {
            _loaded = true;
            try
            {
                if (!File.Exists(Path2)) return;
                var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path2));
                _skipped = d?.Skipped;
                _fingerprint = d?.Fingerprint ?? "";
            }
            catch { _skipped = null; _fingerprint = null; }
        }
    }
}
