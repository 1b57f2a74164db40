/*
 * Writes timestamped lines to client.log in a per-user log directory, turns exceptions into fixed
 * user-facing messages, and keeps a last_step.txt marker to detect whether the previous run exited
 * uncleanly. Step overwrites the marker and also logs the step, and MarkClean deletes it.
 * PreviousUncleanStep reads whatever marker remains, so it has to run before the first Step of a
 * new run to see the earlier run's step. EnableLocalDumps registers Windows Error Reporting local
 * crash dumps for the running executable. The writing methods swallow their own exceptions, so
 * logging failures never reach callers.
 */
using System.IO;
using Microsoft.Win32;

namespace ObneTec.Client.Services
{
    public static class AppLog
    {
        public static string LogDir
        {
            get
            {
                // OBNETEC_LOG_DIR takes precedence over the default. A relative value is resolved
                // against the current directory.
                var overridePath = Environment.GetEnvironmentVariable("OBNETEC_LOG_DIR");
                var dir = string.IsNullOrWhiteSpace(overridePath)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI工具箱", "logs")
                    : Path.GetFullPath(overridePath);
                // Runs on every access, so a log folder deleted while the app runs is recreated
                // before the next Write or StepPath use.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static void Write(string tag, string msg)
        {
            try
            {
                // Serializes appends from threads in this process so lines do not interleave. It
                // does nothing for other processes writing the same file.
                lock (_lock)
                {
                    // Local time with milliseconds, then the tag in brackets, then the message,
                    // one line per call.
                    var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{tag}] {msg}";
                    File.AppendAllText(Path.Combine(LogDir, "client.log"), line + Environment.NewLine, System.Text.Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>异常详情只进本地脱敏日志，不作为用户可读正文返回。</summary>
        public static void Exception(string tag, Exception ex)
        {
            try
            {
                // Only the exception type name is recorded. The message and stack trace are never
                // written.
                var typeName = ex.GetType().Name;
                Write(tag, $"异常类型={typeName}；详细内容已隐藏");
            }
            catch { }
        }

        /// <summary>生成可直接向用户展示的脱敏错误文案；原始异常信息不在可见路径中拼接。</summary>
        public static string UserMessage(Exception ex, string fallback = "操作失败，请稍后重试。")
        {
            // Arms are tested top to bottom, and DirectoryNotFoundException and
            // FileNotFoundException derive from IOException, so they must stay above it. A
            // BusinessApiException shows its own Message unchanged.
            return ex switch
            {
                BusinessApiException business => business.Message,
                UnauthorizedAccessException => "没有权限完成此操作，请更换保存位置后重试。",
                DirectoryNotFoundException => "目标目录不存在，请检查保存位置后重试。",
                FileNotFoundException => "所需文件不存在，请重新选择素材后重试。",
                IOException => "本地文件读写失败，请检查文件占用和磁盘空间后重试。",
                ArgumentException => "输入内容或路径格式不正确，请检查后重试。",
                InvalidDataException => "返回数据格式异常，请稍后重试。",
                OperationCanceledException => "操作已取消。",
                _ => fallback
            };
        }

        // —— 启动/退出标记：判断上次是不是崩溃退出 ——
        // 只落盘最后一个步骤，成败与否读 last_step.txt 是否还在就知道（正常退出会 MarkClean 删掉它）。
        private static string StepPath => Path.Combine(LogDir, "last_step.txt");

        public static void Step(string step)
        {
            // WriteAllText replaces the file, so only the latest step survives. If the marker
            // write fails, the step is still logged.
            try { File.WriteAllText(StepPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {step}", System.Text.Encoding.UTF8); } catch { }
            Write("step", step);
        }

        /// <summary>上次运行若没有走到 MarkClean（崩溃/被强杀），返回最后一个步骤；否则 null。</summary>
        public static string? PreviousUncleanStep()
        {
            try
            {
                if (!File.Exists(StepPath)) return null;
                var s = File.ReadAllText(StepPath, System.Text.Encoding.UTF8).Trim();
                // A marker that is empty or only whitespace counts as a clean exit.
                return s.Length == 0 ? null : s;
            }
            catch { return null; }
        }

        public static void MarkClean()
        {
            // File.Delete does not throw when the marker is already gone, so repeated calls are
            // harmless.
            try { File.Delete(StepPath); } catch { }
            Write("app", "clean exit");
        }

        /// <summary>
        /// 为本程序开启 Windows 错误报告的本地崩溃转储（写入日志目录下 dumps，保留最近 3 份）。
        /// </summary>
        public static void EnableLocalDumps()
        {
            try
            {
                // The fixed name is used only when the process path is unavailable. The registry
                // key is keyed by the executable's file name.
                var exeName = Path.GetFileName(Environment.ProcessPath ?? "电商工具箱.exe");
                var dumpDir = Path.Combine(LogDir, "dumps");
                // HKCU is written first. A failure on HKLM, which usually needs elevation, is
                // caught per root, so the HKCU setting still stands.
                foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    try
                    {
                        using var key = root.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\" + exeName);
                        if (key is null) continue;
                        key.SetValue("DumpFolder", dumpDir, RegistryValueKind.ExpandString);
                        // Per the WER LocalDumps settings, DumpType 2 requests full dumps.
                        key.SetValue("DumpType", 2, RegistryValueKind.DWord);
                        key.SetValue("DumpCount", 3, RegistryValueKind.DWord);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shared by every Write call, including those made through Step, MarkClean and Exception.
        /// </summary>
        private static readonly object _lock = new();
    }
}
