using System;
using System.Threading.Tasks;

namespace ObneTec.Client.Services
{
    /// <summary>
    /// 流程完成后把用量（图片张数/文本条数）回报网站。
    /// 异步发出、绝不阻断主流程。
    /// </summary>
    public static class UsageReporter
    {
        /// <summary>测试钩子：非空时替代真实网络发送（捕获调用参数）。</summary>
        public static Func<string, string, long, long, DateTimeOffset, Task>? SinkOverride { get; set; }

        /// <summary>
        /// 后台回报一次用量。sessionToken 为空则无登录、静默跳过。
        /// </summary>
        /// <param name="sessionToken">登录会话 Token，随请求带上归属会员。</param>
        /// <param name="kind">用量品类：image（图片）/ text（文本）。</param>
        /// <param name="imageCount">图片张数。</param>
        /// <param name="textCount">文本条数。</param>
        /// <param name="completedAtUtc">本地完成时间。</param>
        public static void Report(string sessionToken, string kind, long imageCount, long textCount,
                                  DateTimeOffset completedAtUtc)
        {
            if (string.IsNullOrWhiteSpace(sessionToken)) return;   // 未登录不归属
            if (string.IsNullOrWhiteSpace(kind)) return;
            _ = ReportCoreAsync(sessionToken, kind, imageCount, textCount, completedAtUtc);
        }

        private static async Task ReportCoreAsync(string sessionToken, string kind, long imageCount, long textCount,
                                                  DateTimeOffset completedAtUtc)
        {
            try
            {
                if (SinkOverride is not null)
                {
                    await SinkOverride.Invoke(sessionToken, kind, imageCount, textCount, completedAtUtc).ConfigureAwait(false);
                    return;
                }
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                await OnlineApi.ReportUsageAsync(sessionToken, kind, imageCount, textCount, completedAtUtc, cts.Token)
                               .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                try { AppLog.Exception("usage-report", e); } catch { /* 尽力而为 */ }
            }
        }
    }
}
