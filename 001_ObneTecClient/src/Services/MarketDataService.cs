/*
 * Defines immutable records for market index quotes, sector rankings, provincial fuel prices,
 * intraday trend points and a snapshot bundling one refresh of them. The text properties format
 * with the invariant culture, so decimals always use "." whatever the user's locale. Zero and
 * positive changes get a "+" prefix and count as up.
 */
using System;
using System.Collections.Generic;

namespace ObneTec.Client.Services
{
    /// <summary>一条市场指数/板块行情。</summary>
    public sealed record MarketQuote(
        string Name,            // 上证指数 / 半导体
        double Value,           // 点位
        double ChangePercent,   // 涨跌幅 %
        double ChangeAmount,    // 涨跌额
        string Group,           // indices | gainers | losers
        string SecId = "")
    {
        /// <summary>
        /// N2 gives group separators and two decimals, e.g. 3050.5 becomes "3,050.50".
        /// </summary>
        public string ValueText => Value.ToString(Value >= 1000 ? "N2" : "N2",
            System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// A negative value already carries "-" from ToString, so only non-negatives need a sign,
        /// e.g. 0 gives "+0.00%" and -1.234 gives "-1.23%".
        /// </summary>
        public string ChangeText => (ChangePercent >= 0 ? "+" : "") + ChangePercent.ToString("F2",
            System.Globalization.CultureInfo.InvariantCulture) + "%";
        public string AmountText => (ChangeAmount >= 0 ? "+" : "") + ChangeAmount.ToString("N2",
            System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Zero counts as up, matching the "+" prefix used in ChangeText and AmountText.
        /// </summary>
        public bool Up => ChangePercent >= 0;
    }

    /// <summary>板块（仅名称 + 涨跌幅，用于涨幅 / 跌幅榜）。</summary>
    public sealed record SectorQuote(string Name, double ChangePercent, string SecId = "")
    {
        public string ChangeText => (ChangePercent >= 0 ? "+" : "") + ChangePercent.ToString("F2",
            System.Globalization.CultureInfo.InvariantCulture) + "%";
        public bool Up => ChangePercent >= 0;
    }

    /// <summary>一省汽柴油牌价（人民币/升）。</summary>
    public sealed record OilQuote(
        string Province,
        double Petrol92, double Petrol95, double Petrol98, double Diesel0,
        System.DateTimeOffset RefreshedAt,
        string UpdateDate = "")
    {
        /// <summary>
        /// Prices must lie strictly between 3 and 20; 92 and 95 are required, while 98 and diesel
        /// are checked separately as optional.
        /// </summary>
        public bool Valid => Province.Length > 0 && Petrol92 > 3 && Petrol92 < 20 && Petrol95 > 3 && Petrol95 < 20;
        public bool HasPetrol98 => Petrol98 > 3 && Petrol98 < 20;
        public bool HasDiesel0 => Diesel0 > 3 && Diesel0 < 20;
        public string Petrol92Text => Petrol92.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        public string Petrol95Text => Petrol95.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// A 98 price outside that range displays as a dash instead of a number.
        /// </summary>
        public string Petrol98Text => HasPetrol98 ? Petrol98.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "—";
        public string Diesel0Text => HasDiesel0 ? Diesel0.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "—";
    }

    /// <summary>
    /// Oil stays null when a refresh produced no fuel quote.
    /// </summary>
    public sealed record MarketSnapshot(
        IReadOnlyList<MarketQuote> Indices,
        IReadOnlyList<SectorQuote> Gainers,
        IReadOnlyList<SectorQuote> Losers,
        DateTimeOffset RefreshedAt,
        OilQuote? Oil = null);

    /// <summary>分时走势采样点。</summary>
    public sealed record TrendPoint(string Time, double Price);
}
