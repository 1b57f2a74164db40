using System.Collections.Generic;
using System.Linq;

namespace ObneTec.Client.Services;

/// <summary>
/// 分时走势序列：一只指数/自选股/自选板块的当日全量点。
/// </summary>
/// <param name="Name"> 指数/标的名 </param>
/// <param name="PreClose">昨收价（基准线）</param>
/// <param name="Points">分时序列（允许为空）</param>
/// <param name="SessionDate">交易日</param>
public sealed record TrendSeries(
    string Name,
    double PreClose,
    IReadOnlyList<TrendPoint> Points,
    string SessionDate = "")
{
    /// <summary>最新价（序列末尾）；空序列返回 <see cref="PreClose"/>。</summary>
    public double Last => Points.Count > 0 ? Points[^1].Price : PreClose;

    /// <summary>当日最高价；空序列返回 <see cref="PreClose"/>。</summary>
    public double High => Points.Count > 0 ? Points.Max(p => p.Price) : PreClose;

    /// <summary>当日最低价；空序列返回 <see cref="PreClose"/>。</summary>
    public double Low => Points.Count > 0 ? Points.Min(p => p.Price) : PreClose;

    /// <summary>涨跌幅（%）；昨收不大于 0 时返回 0 避免除零。</summary>
    public double ChangePercent => PreClose > 0 ? (Last - PreClose) / PreClose * 100 : 0;

    /// <summary>涨/跌判定（Last ≥ PreClose 视为涨）。</summary>
    public bool Up => Last >= PreClose;
}
