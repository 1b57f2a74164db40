/*
 * Builds China-local calendar data for a dashboard: the current Beijing time, the Monday that
 * starts a week, day countdowns, a date-sorted list of one year's Gregorian and lunar festivals
 * plus Qingming, and the next Gregorian or lunar birthday. LunarToGregorian and NextLunarBirthday
 * convert a non-leap lunar month 1–12 to ChineseLunisolarCalendar's underlying month index, moving
 * it up one slot at or after the leap month. ParseBirthday turns stored text into a Gregorian
 * date, sending "L"-prefixed values through LunarToGregorian. No state is shared; each method
 * creates its own calendar.
 */
using System.Globalization;

namespace ObneTec.Client.Services;

/// <summary>
/// 本地日历规则：生日按月日循环，倒计时按下一次日期计算；节日是
/// 明确标注的提醒，不代表法定放假或调休安排。
/// </summary>
public static class DashboardCalendar
{
    public const string BirthdayRule =
        "公历或农历月日（L 前缀 = 农历）。只保存月日对应的完整日期；公历 2 月 29 日在非闰年按 2 月 28 日；农历月只有 29/30 天时按该月最后一天；跨年取下一次生日。";
    public const string CalendarLimits =
        "按北京时间当前自然年；列举常见节日，不代表法定假期/调休。农历支持 1901–2100；清明为 2000–2099 简式估算，范围外不显示。";

    /// <summary>
    /// A fixed +8 offset, so no daylight-saving adjustment is ever applied.
    /// </summary>
    public static DateTimeOffset BeijingNow
        => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8));

    public static DateTimeOffset WeekStart(DateTimeOffset now)
    {
        var beijingDate = now.ToOffset(TimeSpan.FromHours(8)).Date;
        // Maps Sunday (0) to 6 and Monday (1) to 0, so a Wednesday (3) steps back 2 days to
        // Monday.
        var monday = beijingDate.AddDays(-(((int)beijingDate.DayOfWeek + 6) % 7));
        return new DateTimeOffset(monday, TimeSpan.FromHours(8));
    }

    public static string Countdown(DateTime date, DateTime today)
    {
        // Only calendar days count, so 23:59 yesterday versus 00:01 today gives -1 and the text
        // "已过 1 天".
        var days = (date.Date - today.Date).Days;
        return days == 0 ? "就是今天" : days > 0 ? $"还有 {days} 天" : $"已过 {-days} 天";
    }
    public sealed record CalendarItem(string Name, DateTime Date, string Basis, string Countdown)
    {
        public string DateText => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>公历固定节日 + 农历节日（由农历月日转换得到公历日期）。</summary>
    public static IReadOnlyList<CalendarItem> GetYear(int year, DateTime today)
    {
        var result = new List<CalendarItem>();
        void Add(string name, DateTime date, string basis) =>
            result.Add(new(name, date, basis, Countdown(date, today)));

        foreach (var (name, month, day) in new[]
        {
            ("元旦", 1, 1), ("情人节", 2, 14), ("妇女节", 3, 8), ("植树节", 3, 12),
            ("劳动节", 5, 1), ("儿童节", 6, 1), ("教师节", 9, 10), ("国庆节", 10, 1),
            ("万圣节", 10, 31), ("圣诞节", 12, 25)
        })
            Add(name, new DateTime(year, month, day), "公历节日；非调休/放假日历");

        var chinese = new ChineseLunisolarCalendar();
        // Events from the previous lunar year can land early in this Gregorian year, such as its
        // eve in late January or February. Those dates are kept only if they fall in the requested
        // year.
        for (var lunarYear = year - 1; lunarYear <= year; lunarYear++)
        {
            if (lunarYear is < 1901 or > 2100) continue;
            foreach (var (name, month, day) in new[]
            {
                ("春节", 1, 1), ("元宵节", 1, 15), ("端午节", 5, 5),
                ("七夕", 7, 7), ("中秋节", 8, 15), ("重阳节", 9, 9)
            })
            {
                var date = LunarToGregorian(lunarYear, month, day);
                if (date.Year == year)
                    Add(name, date, "ChineseLunisolarCalendar · 正月/非闰月");
            }
            // The month count includes any leap month, so the last month index is always the
            // twelfth lunar month.
            var months = chinese.GetMonthsInYear(lunarYear);
            var eveDate = chinese.ToDateTime(lunarYear, months, chinese.GetDaysInMonth(lunarYear, months), 0, 0, 0, 0);
            if (eveDate.Year == year)
                Add("除夕", eveDate, "农历该年最后一天；兼容腊月大小月");
        }
        if (year is >= 2000 and <= 2099)
            Add("清明", QingmingDate(year), "寿星节气简式估算（2000–2099，世纪系数 4.81）；非官方历书");

        // The ordinal name tie-break keeps the order of same-day items stable regardless of
        // culture.
        return result.OrderBy(item => item.Date).ThenBy(item => item.Name, StringComparer.Ordinal).ToArray();
    }
    /// <summary>非闰农历月日转换为公历日期；闰月之后的月份按底层月序后移一位。</summary>
    public static DateTime LunarToGregorian(int lunarYear, int month, int day)
    {
        if (lunarYear is < 1901 or > 2100 || month is < 1 or > 12)
            throw new ArgumentOutOfRangeException(nameof(lunarYear), "农历转换支持 1901–2100 年，月份为非闰月的 1–12 月。");
        var chinese = new ChineseLunisolarCalendar();
        var leap = chinese.GetLeapMonth(lunarYear);
        // GetLeapMonth returns the leap month's underlying index. For example, when it returns 5,
        // lunar month 5 maps to index 6.
        var underlyingMonth = leap > 0 && month >= leap ? month + 1 : month;
        return chinese.ToDateTime(lunarYear, underlyingMonth, day, 0, 0, 0, 0).Date;
    }

    /// <summary>
    /// 寿星公式的简式清明日期（4 月），仅覆盖 2000–2099 年；2000 年取 4 月 4 日。
    /// </summary>
    public static DateTime QingmingDate(int year)
    {
        if (year is < 2000 or > 2099)
            throw new ArgumentOutOfRangeException(nameof(year), "清明简式仅覆盖 2000–2099 年，范围外不推测。");
        var yy = year % 100;
        // Worked example for 2024: yy = 24, so floor(24 × 0.2422 + 4.81) = floor(10.6228) = 10.
        // Integer 24 / 4 = 6, giving April 4.
        var day = year == 2000 ? 4 : (int)Math.Floor(yy * 0.2422 + 4.81) - yy / 4;
        return new DateTime(year, 4, day);
    }

    public static DateTime NextBirthday(int month, int day, DateTime today)
    {
        // Clamps the day to the month's length, so a 29 February birthday becomes 28 February in a
        // non-leap year.
        DateTime Occurrence(int year)
            => new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));

        var monthDayAnchor = new DateTime(2000, month, day);
        _ = monthDayAnchor;
        var thisYear = Occurrence(today.Year);
        // A birthday that falls today counts as this year's. For example, on 2023-03-01 the 29
        // February birthday gives 2023-02-28, which has passed, so the result is 2024-02-29.
        return thisYear >= today.Date ? thisYear : Occurrence(today.Year + 1);
    }

    /// <summary>下一次农历生日：从上一农历年起逐年尝试同一农历月日，当月天数不足时取该月最后一天。</summary>
    public static DateTime NextLunarBirthday(int lunarMonth, int lunarDay, DateTime today)
    {
        if (lunarMonth is < 1 or > 12)
            throw new ArgumentOutOfRangeException(nameof(lunarMonth), "农历月为非闰月序号 1-12。");
        if (lunarDay is < 1 or > 30)
            throw new ArgumentOutOfRangeException(nameof(lunarDay), "农历日为 1-30。");
        var calendar = new ChineseLunisolarCalendar();

        DateTime Occurrence(int lunarYear)
        {
            // 月份按非闰月序号换算，不解释为闰月日期。
            var leapMonth = calendar.GetLeapMonth(lunarYear);
            var underlyingMonth = leapMonth > 0 && lunarMonth >= leapMonth ? lunarMonth + 1 : lunarMonth;
            // A day-30 birthday falls on day 29 in a lunar month that has only 29 days.
            var validDay = Math.Min(lunarDay, calendar.GetDaysInMonth(lunarYear, underlyingMonth));
            return calendar.ToDateTime(lunarYear, underlyingMonth, validDay, 0, 0, 0, 0).Date;
        }

        // In January and February the running lunar year is today.Year - 1, whose date can still
        // be ahead; a lunar date can also be past, or fall early in the next Gregorian year.
        // Trying four lunar years always finds a date on or after today.
        for (var year = today.Year - 1; year <= today.Year + 2; year++)
        {
            var candidate = Occurrence(year);
            if (candidate >= today.Date) return candidate;
        }
        return Occurrence(today.Year + 2);
    }

    public static DateTime? ParseBirthday(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var raw = value.Trim();
        try
        {
            // An "L" prefix marks the digits as a lunar year, month and day, and the result is the
            // Gregorian date that matches them. Because the digits are parsed with the Gregorian
            // yyyy-MM-dd pattern, they must also form a valid Gregorian date.
            if (raw.StartsWith("L", StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.TryParseExact(raw[1..], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lunar)
                    ? lunar.Year is >= 1901 and <= 2100 && lunar.Month is >= 1 and <= 12
                        ? LunarToGregorian(lunar.Year, lunar.Month, lunar.Day)
                        : null
                    : null;
            }
            // Plain values keep their full Gregorian year, month and day.
            return DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date : null;
        }
        catch { return null; }
    }
}
