namespace ObneTec.Client.Services;

/// <summary>
/// 给一次商家工作台候选级图片调用打上幂等引用。
/// 只在「收款门禁前面」的调用方开启：一对多的每个候选各自开一个作用域，只有
/// 真正发出的候选才会带引用；被复用、被终态跳过的候选本来就不发请求，自然不计费。
/// 已经有引用的调用一律尊重原值，不覆盖。
/// </summary>
public static class BillingScope
{
    /// <summary>
    /// AsyncLocal makes the reference follow the async flow, so candidates running at the same time
    /// each keep their own reference.
    /// </summary>
    private static readonly AsyncLocal<string?> Current = new();

    /// <summary>图片类任务请求体的 task 取值；文本对话不属于这里。</summary>
    private static readonly HashSet<string> ImageTaskKinds = new(StringComparer.Ordinal)
    {
        "fakeimg", "whitebg", "wmrm", "doubao_wm", "prod_replace", "detail_replace", "detail_design"
    };

    public static string CurrentRef => Current.Value ?? "";

    /// <summary>非图片类请求返回空壳；对话、复图计费场景不会被打上引用。</summary>
    public static IDisposable Begin(string kind)
    {
        if (!ImageTaskKinds.Contains(kind))
            return new NullScope();
        // A fresh 32-character hex reference per scope; it replaces any value already set in this
        // flow.
        Current.Value = Guid.NewGuid().ToString("N");
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// Disposing clears the reference rather than restoring an outer value, so nested scopes
        /// are not supported.
        /// </summary>
        public void Dispose() => Current.Value = null;
    }

    private sealed class NullScope : IDisposable
    {
        public void Dispose() { }
    }
}
