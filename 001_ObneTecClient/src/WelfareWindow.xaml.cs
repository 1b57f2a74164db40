/*
 * Shows a user's welfare state from the server: point balance, daily check-in, a consecutive-day
 * streak with 15- and 30-day milestones, a month calendar where makeup cards fill missed days, and
 * a prize wheel. LoadAsync fetches the welfare JSON, copies its fields into the private fields,
 * and then calls the Render methods, which rebuild their panels from those fields. Check-in,
 * makeup and wheel draws each send their request through Gated, so only one server call runs at a
 * time. After a request succeeds, they re-read state from the server instead of deriving it
 * locally. A wheel draw first animates the wheel to the sector the server chose and only then
 * shows the result, all under a 25-second cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ObneTec.Client.Services;

namespace ObneTec.Client
{
    public partial class WelfareWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Ordered by ascending days, and the last entry sets the full length of the streak bar, so
        /// the 15-day mark lands at half width. The amount strings are only labels; the reward
        /// actually granted comes from the server's rewards array.
        /// </summary>
        static readonly (int Days, string Amount)[] Milestones = { (15, "3000积分"), (30, "7000积分") };
        /// <summary>
        /// Sectors take these colours by index modulo six, so with seven prizes the seventh sector
        /// repeats the first colour.
        /// </summary>
        static readonly Color[] WheelSectorColors = { Color.FromRgb(46,184,120), Color.FromRgb(22,118,93), Color.FromRgb(53,196,138), Color.FromRgb(27,134,108), Color.FromRgb(42,168,112), Color.FromRgb(18,102,82) };
        readonly UserContext _user;
        int _points;
        bool _checkedToday;
        int _streak;
        int _makeupCards;
        /// <summary>
        /// Today's draw count as the server reports it. A successful draw adds one locally, and the
        /// next refresh overwrites it.
        /// </summary>
        int _wheelDrawnToday;
        /// <summary>
        /// True for the whole draw flow. RenderWheel and UpdateWheelQuotaUi check it so that a
        /// reload during a spin neither rebuilds the wheel nor re-enables the button.
        /// </summary>
        bool _wheelSpinning;
        /// <summary>
        /// Cumulative rotation in degrees, never wrapped back to 0..360, so each spin continues
        /// from where the last one stopped. RenderWheel seeds each new transform with it.
        /// </summary>
        double _wheelAngle;
        /// <summary>
        /// Rotation of the wheel currently on screen, which SpinToAsync animates. It is null until
        /// a wheel with prizes has been drawn.
        /// </summary>
        RotateTransform _wheelTransform;
        readonly List<int> _claimedMilestones = new();
        readonly List<string> _monthDays = new();
        /// <summary>
        /// Product and prize elements are cloned so that they outlive the JsonDocument that
        /// LoadAsync disposes when it returns.
        /// </summary>
        readonly List<JsonElement> _products = new();
        readonly List<JsonElement> _wheelPrizes = new();
        /// <summary>
        /// Defaults that apply until a response supplies wheel.cost_points or wheel.daily_limit. A
        /// daily limit of 0 means unlimited (see WheelRemainToday).
        /// </summary>
        int _wheelCost = 10;
        int _wheelDailyLimit = 20;
        /// <summary>
        /// One-slot semaphore that every server call in this window passes through.
        /// </summary>
        readonly SemaphoreSlim _apiGate = new(1, 1);

        // 福利窗的所有请求经本闸门串行发出，排队超过 40 秒即报超时。
        private async Task<JsonDocument> Gated(Func<Task<JsonDocument>> call)
        {
            // WaitAsync returns false on timeout instead of throwing. The 40 seconds covers only
            // the wait in the queue, not the call itself. ConfigureAwait(true) resumes on the UI
            // thread, which callers need because they touch controls after awaiting.
            if (!await _apiGate.WaitAsync(TimeSpan.FromSeconds(40)).ConfigureAwait(true))
                throw new TimeoutException("福利窗请求排队超时");
            // Release sits in finally so that a throwing call cannot keep the slot and block every
            // later request.
            try { return await call().ConfigureAwait(true); }
            finally { _apiGate.Release(); }
        }

        public WelfareWindow(UserContext user)
        {
            InitializeComponent();
            _user = user;
            // LoadAsync catches its own exceptions, so this async lambda handler does not let them
            // escape to the dispatcher.
            Loaded += async (_, _) => await LoadAsync();
        }

        async Task LoadAsync()
        {
            // Disabled during loading. The finally block re-enables it from _checkedToday, which
            // keeps its previous value if the load fails.
            BtnCheckin.IsEnabled = false;
            TxtCheckinState.Text = "加载中…";
            try
            {
                using var doc = await Gated(() => OnlineApi.GetWelfareAsync(_user.SessionToken));
                // A null document gives a default element whose ValueKind is Undefined. It fails
                // the Object test below, so a null response and a malformed one both show the
                // failure text.
                var root = doc?.RootElement ?? default;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("ok", out var ok)
                    || ok.ValueKind != JsonValueKind.True)
                {
                    TxtCheckinState.Text = "加载失败，请刷新重试";
                    return;
                }
                // Fields that are missing or of the wrong kind fall back to 0 or false. The ok
                // flag must be the JSON literal true.
                _points = root.TryGetProperty("points", out var p) && p.ValueKind == JsonValueKind.Number
                    ? p.GetInt32() : 0;
                // 福利窗加载也是一次「拿最新积分」——顺手刷新菜单栏余额显示。
                App.ApplyServerPoints(root);
                _checkedToday = root.TryGetProperty("checked_today", out var ct) && ct.ValueKind == JsonValueKind.True;
                _streak = root.TryGetProperty("streak", out var str) && str.ValueKind == JsonValueKind.Number
                    ? str.GetInt32() : 0;
                // Each list is cleared before it is refilled, so a repeated load replaces the data
                // rather than appending to it.
                _claimedMilestones.Clear();
                if (root.TryGetProperty("milestones_claimed", out var ms) && ms.ValueKind == JsonValueKind.Array)
                    foreach (var m in ms.EnumerateArray())
                        if (m.ValueKind == JsonValueKind.Number) _claimedMilestones.Add(m.GetInt32());
                _monthDays.Clear();
                if (root.TryGetProperty("month_days", out var md) && md.ValueKind == JsonValueKind.Array)
                    foreach (var day in md.EnumerateArray())
                        _monthDays.Add(day.GetString() ?? "");
                _products.Clear();
                if (root.TryGetProperty("products", out var pr) && pr.ValueKind == JsonValueKind.Array)
                    foreach (var item in pr.EnumerateArray())
                        _products.Add(item.Clone());
                _makeupCards = root.TryGetProperty("makeup_cards", out var mcard) && mcard.ValueKind == JsonValueKind.Number
                    ? mcard.GetInt32() : 0;
                _wheelPrizes.Clear();
                // If the response has no wheel object, the previous cost, limit and draw count
                // stay in place, but the prize list stays empty, so the wheel shows as closed.
                if (root.TryGetProperty("wheel", out var wh) && wh.ValueKind == JsonValueKind.Object)
                {
                    if (wh.TryGetProperty("cost_points", out var wc) && wc.ValueKind == JsonValueKind.Number)
                        _wheelCost = Math.Max(1, wc.GetInt32());
                    if (wh.TryGetProperty("daily_limit", out var wd) && wd.ValueKind == JsonValueKind.Number)
                        _wheelDailyLimit = Math.Max(0, Math.Min(999, wd.GetInt32()));
                    if (wh.TryGetProperty("drawn_today", out var wdr) && wdr.ValueKind == JsonValueKind.Number)
                        _wheelDrawnToday = Math.Max(0, wdr.GetInt32());
                    if (wh.TryGetProperty("prizes", out var wp) && wp.ValueKind == JsonValueKind.Array)
                        foreach (var prize in wp.EnumerateArray())
                            _wheelPrizes.Add(prize.Clone());
                }
                // Rendering starts only after every field is set, because each renderer reads
                // several fields. RenderWheel only refreshes its quota text while a spin is
                // running.
                RenderPoints();
                RenderStreak();
                RenderMonth();
                RenderWheel();
                RenderShop();
            }
            catch (Exception ex)
            {
                // Caught here because this method runs from async void handlers, where an escaping
                // exception would reach the dispatcher.
                AppLog.Exception("welfare load", ex);
                TxtCheckinState.Text = "加载失败，请重试";
            }
            finally
            {
                // Also runs after the early return on a failed response, so the button never stays
                // disabled from the loading step.
                BtnCheckin.IsEnabled = !_checkedToday;
                if (_checkedToday)
                {
                    // The button's busy or result look is cleared first, then the checked-in label
                    // and colour are applied on top.
                    BtnFx.Restore(BtnCheckin);
                    BtnCheckin.Content = "✓ 已签到";
                    BtnCheckin.Foreground = (Brush)FindResource("TechGreen");
                }
            }
        }

        void RenderPoints()
        {
            // N0 with the invariant culture groups thousands with commas, so 12345 becomes
            // "12,345".
            TxtPoints.Text = _points.ToString("N0", CultureInfo.InvariantCulture);
            TxtCheckinState.Text = _checkedToday ? "今日已签到，明天再来吧" : "今日还没签到";
        }

        void RenderStreak()
        {
            // The streak panel is fully rebuilt on each call, including the text line and the bar
            // canvas.
            StreakHost.Children.Clear();
            var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left };
            line.Children.Add(new TextBlock { Text = "当前连续签到 ", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TechText"), VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(new TextBlock { Text = _streak.ToString(CultureInfo.InvariantCulture), FontSize = 21, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("TechCyan"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2,0,2,0) });
            line.Children.Add(new TextBlock { Text = " 天", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TechText"), VerticalAlignment = VerticalAlignment.Center });
            StreakHost.Children.Add(line);
            StreakHost.Children.Add(new TextBlock { Text = "15 天送 3000 积分 · 30 天送 7000 积分（30 天一轮，签完从零开始；断签清零重计）", FontSize = 11, Foreground = (Brush)FindResource("TechSubText"), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,4,0,0) });
            var bar = new Canvas { Height = 52, Margin = new Thickness(0, 8, 0, 0) };
            StreakHost.Children.Add(bar);
            // Marker positions depend on StreakHost.ActualWidth, so the bar is laid out again on
            // resize. The direct call below covers the first pass, before any resize happens.
            StreakHost.SizeChanged += (_, _) => LayoutStreakBar(bar);
            LayoutStreakBar(bar);
        }

        void LayoutStreakBar(Canvas bar)
        {
            bar.Children.Clear();
            // The width is at least 280, so the bar still has room before layout, when ActualWidth
            // is still 0. The 8 subtracted leaves a margin.
            var width = Math.Max(280, StreakHost.ActualWidth - 8);
            var streak = _streak;
            var maxDays = Milestones[^1].Days;
            // Fraction of a full 30-day round: a streak of 12 gives 0.4, and a streak of 45 is
            // clamped to 1.
            var progress = Math.Clamp((double)streak / maxDays, 0, 1);
            var track = new Border { Width = width, Height = 6, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Color.FromRgb(228,235,231)), VerticalAlignment = VerticalAlignment.Top };
            Canvas.SetLeft(track, 0);
            Canvas.SetTop(track, 14);
            bar.Children.Add(track);
            if (progress > 0)
            {
                var fill = new Border { Width = Math.Max(6, width * progress), Height = 6, CornerRadius = new CornerRadius(3), Background = new LinearGradientBrush(Color.FromRgb(46,184,120), Color.FromRgb(22,118,93), 0), VerticalAlignment = VerticalAlignment.Top };
                Canvas.SetLeft(fill, 0);
                Canvas.SetTop(fill, 14);
                bar.Children.Add(fill);
            }
            // The starting mark is always lit. Each milestone is lit once the streak reaches its
            // day count.
            var marks = new List<(double X, string Day, string Label, bool Lit)> { (0, "今天", "起点", true) };
            foreach (var (days, amount) in Milestones)
                marks.Add((width * days / Milestones[^1].Days, $"{days}天", $"送{amount}", streak >= days));

            foreach (var (x, dayText, labelText, lit) in marks)
            {
                var dot = new Ellipse { Width = 16, Height = 16, Fill = lit ? (Brush)FindResource("TechCyan") : new SolidColorBrush(Color.FromRgb(211,222,216)), Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 2 };
                // Subtracting half the dot's 16-pixel width centres it on x.
                Canvas.SetLeft(dot, x - 8);
                Canvas.SetTop(dot, 9);
                bar.Children.Add(dot);
                var day = new TextBlock { Text = dayText, FontSize = lit ? 12.5 : 11.5, FontWeight = lit ? FontWeights.Bold : FontWeights.Normal, Foreground = lit ? (Brush)FindResource("TechText") : (Brush)FindResource("TechSubText"), TextAlignment = TextAlignment.Center, Width = 52 };
                // The 52-wide day text is centred on x, then clamped into 0..width−52. So the
                // 30-day text at x = width is pulled left to width−52 instead of overflowing.
                Canvas.SetLeft(day, Math.Clamp(x - 26, 0, Math.Max(0, width - 52)));
                Canvas.SetTop(day, 28);
                bar.Children.Add(day);
                var label = new TextBlock { Text = labelText, FontSize = 10, Foreground = lit ? (Brush)FindResource("TechCyan") : (Brush)FindResource("TechSubText"), TextAlignment = TextAlignment.Center, Width = 52 };
                // Width is reset to auto so that Measure reports the text's natural width, not the
                // 52 set above.
                label.Width = double.NaN;
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var dpiScale = VisualTreeHelper.GetDpi(StreakHost).DpiScaleX;
                // At least 52 wide, rounded up to whole device pixels. At 150% DPI, a desired 60.3
                // becomes ceil(90.45) = 91 pixels, which is about 60.67 DIPs, so the text is not
                // cut by a fractional width.
                var labelWidth = Math.Ceiling(Math.Max(52, label.DesiredSize.Width) * dpiScale) / dpiScale;
                label.Width = labelWidth;
                // Clamped the same way as the day text, so wide labels stay inside the bar.
                Canvas.SetLeft(label, Math.Clamp(x - labelWidth / 2, 0, Math.Max(0, width - labelWidth)));
                Canvas.SetTop(label, 45);
                bar.Children.Add(label);
            }
        }

        void RenderMonth()
        {
            MonthHost.Children.Clear();
            // The month and "today" come from the local machine clock, not from the server.
            var now = DateTime.Now;
            TxtMonthTitle.Text = $"{now:yyyy年M月}签到记录";
            TxtMakeupCards.Text = _makeupCards > 0 ? $"补签卡 ×{_makeupCards}" : "";
            TxtMakeupHint.Text = _makeupCards > 0
                ? "点击月历上的灰色日期可用补签卡补签，补上漏签让连签延续（不发当日积分）。"
                : "有补签卡时，点击月历上漏签的日期即可补签。";
            int days = DateTime.DaysInMonth(now.Year, now.Month);
            var checkedSet = new HashSet<string>(_monthDays);
            var today = now.ToString("yyyy-MM-dd");
            for (int d = 1; d <= days; d++)
            {
                // Dates are built as zero-padded "yyyy-MM-dd" in the current month, the same form
                // used for the server's month_days.
                var date = now.ToString("yyyy-MM-") + d.ToString("00");
                bool isChecked = checkedSet.Contains(date);
                // Zero-padded, fixed-width dates sort as text in calendar order (day 09 before day
                // 10), so an ordinal compare is enough to tell future days.
                bool isFuture = string.CompareOrdinal(date, today) > 0;
                // Today also counts as missed while it has no check-in.
                bool isMissed = !isChecked && !isFuture; // 可补签：过去漏签日
                var day = new Border
                {
                    Width = 40, Height = 40, Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(8),
                    Background = isChecked ? new SolidColorBrush(Color.FromRgb(22,118,93)) : (isFuture ? new SolidColorBrush(Color.FromRgb(245,247,246)) : new SolidColorBrush(Color.FromRgb(255,255,255))),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(217,237,230)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = d.ToString(), FontSize = 12.5,
                        Foreground = isChecked ? Brushes.White : (isFuture ? (Brush)FindResource("TechSubText") : (Brush)FindResource("TechText")),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    },
                    ToolTip = isChecked ? $"{date} 已签到" : $"{date} 未签到"
                };
                // Days become clickable only while cards remain. Each load rebuilds the calendar,
                // so this is re-evaluated whenever the card count changes.
                if (isMissed && _makeupCards > 0)
                {
                    day.Cursor = Cursors.Hand;
                    day.BorderBrush = new SolidColorBrush(Color.FromRgb(143,199,180));
                    var makeupDate = date;
                    // The returned Task is discarded; MakeupAsync catches and reports its own
                    // errors.
                    day.MouseLeftButtonUp += (_, _) => MakeupAsync(makeupDate);
                }
                MonthHost.Children.Add(day);
            }
        }

        async Task MakeupAsync(string date)
        {
            // Checked again on each click, because the calendar may have been drawn while cards
            // remained.
            if (_makeupCards <= 0)
            {
                new BottomToastWindow("没有补签卡，无法补签", 4).Show();
                return;
            }
            // Returns false when the user cancels, and then nothing is sent.
            if (!TechConfirmWindow.Confirm(this, "补签", $"确定用 1 张补签卡补签 {date}？\n补签延续连签但不发当日积分。", null, "补签", "取消"))
                return;
            try
            {
                using var doc = await Gated(() => OnlineApi.CheckinMakeupAsync(_user.SessionToken, date));
                var root = doc?.RootElement ?? default;
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    if (root.TryGetProperty("makeup_cards", out var mc) && mc.ValueKind == JsonValueKind.Number)
                        _makeupCards = mc.GetInt32();
                    // 补签也可能跨过里程碑（如从 14 补到 15）——弹同一张奖励弹窗。
                    var makeupRewards = ParseRewards(root);
                    // ShowRewardPopup is modal, so the reload below waits until the user closes
                    // the popup.
                    if (makeupRewards.Count > 0)
                        ShowRewardPopup(makeupRewards);
                    else
                        new BottomToastWindow("补签成功，连签已延续", 4).Show();
                    // A full reload refreshes the streak, calendar, points and cards from the
                    // server.
                    await LoadAsync();
                }
                else
                {
                    // Uses the server's error string when present. A null or non-object response
                    // gets the network-error text.
                    var err = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var em) && em.ValueKind == JsonValueKind.String
                        ? em.GetString() ?? "补签失败" : "补签失败（网络异常）";
                    new BottomToastWindow("补签失败：" + err, 4).Show();
                }
            }
            catch (Exception ex)
            {
                AppLog.Exception("welfare makeup", ex);
                new BottomToastWindow("补签失败：网络异常，请重试", 4).Show();
            }
        }

        void RenderWheel()
        {
            // Rebuilding mid-spin would replace _wheelTransform and drop the running animation, so
            // only the quota text is updated.
            if (_wheelSpinning)
            {
                UpdateWheelQuotaUi();
                return;
            }
            WheelHost.Children.Clear();
            UpdateWheelQuotaUi();
            // Recent wins are cleared here and filled again by LoadWheelRefreshAsync.
            TxtWheelRecent.Text = "";
            if (_wheelPrizes.Count == 0)
            {
                WheelHost.Children.Add(new TextBlock { Text = "转盘暂未开放", FontSize = 13, Foreground = (Brush)FindResource("TechSubText"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                BtnWheel.IsEnabled = false;
                return;
            }
            const double size = 260;
            double cx = size / 2, cy = size / 2;
            int n = _wheelPrizes.Count;
            // Each prize gets an equal slice; six prizes give 60° each.
            double sweep = 360.0 / n;
            var rotate = new RotateTransform(_wheelAngle) { CenterX = cx, CenterY = cy };
            var wheel = new Grid { Width = size, Height = size, RenderTransform = rotate };
            var disc = new Canvas { Width = size, Height = size };
            for (int i = 0; i < n; i++)
            {
                // The −90 shift starts sector 0 at 12 o'clock. Screen y points down, so angles
                // grow clockwise: with 60° slices, sector 0 runs from 12 to 2 o'clock.
                double startAngle = (i * sweep - 90) * Math.PI / 180.0;
                double endAngle = ((i + 1) * sweep - 90) * Math.PI / 180.0;
                var path = new Path
                {
                    Fill = new SolidColorBrush(WheelSectorColors[i % WheelSectorColors.Length]),
                    Stroke = Brushes.White, StrokeThickness = 1.2,
                    Data = System.Windows.Media.Geometry.Parse(
                        $"M {cx},{cy} L {cx + cx * Math.Cos(startAngle)},{cy + cy * Math.Sin(startAngle)} " +
                        $"A {cx},{cy} 0 0 1 {cx + cx * Math.Cos(endAngle)},{cy + cy * Math.Sin(endAngle)} Z")
                };
                disc.Children.Add(path);
                double midAngle = (i * sweep + sweep / 2 - 90) * Math.PI / 180.0;
                string pname = Prop(_wheelPrizes[i], "name").GetString() ?? "";
                var label = new TextBlock
                {
                    Text = pname, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White, Width = 52, TextAlignment = TextAlignment.Center,
                    RenderTransform = new RotateTransform(i * sweep + sweep / 2) { CenterX = 26, CenterY = 8 }
                };
                // Labels sit at 62% of the radius, about 80.6 pixels out on a 260 wheel.
                // Subtracting 26 and 8 centres the label box on that point.
                Canvas.SetLeft(label, cx + cx * 0.62 * Math.Cos(midAngle) - 26);
                Canvas.SetTop(label, cy + cy * 0.62 * Math.Sin(midAngle) - 8);
                disc.Children.Add(label);
            }
            wheel.Children.Add(disc);
            // Added after the disc so the hub circle is drawn on top of the sector tips.
            wheel.Children.Add(new Ellipse { Width = 54, Height = 54, Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromRgb(22,118,93)), StrokeThickness = 3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            // 指针（朝上，转盘顺时针转动后停到对应扇区）
            var host = new Grid { Width = size, Height = size };
            host.Children.Add(wheel);
            host.Children.Add(new Polygon
            {
                Points = new PointCollection { new Point(cx - 8, 4), new Point(cx + 8, 4), new Point(cx, 24) },
                Fill = new SolidColorBrush(Color.FromRgb(232,138,51)), Stroke = Brushes.White, StrokeThickness = 1.2,
                VerticalAlignment = VerticalAlignment.Top
            });
            WheelHost.Children.Add(host);
            // Stored so that SpinToAsync animates the rotation of the wheel now on screen.
            _wheelTransform = rotate;
        }

        /// <summary>
        /// A limit of 0 or less means unlimited and returns int.MaxValue. With limit 20 and 23
        /// drawn, the result is 0, never negative.
        /// </summary>
        int WheelRemainToday => _wheelDailyLimit <= 0 ? int.MaxValue : Math.Max(0, _wheelDailyLimit - _wheelDrawnToday);

        void UpdateWheelQuotaUi()
        {
            if (_wheelPrizes.Count == 0)
            {
                TxtWheelCost.Text = "";
                return;
            }
            // In unlimited mode the text leaves out the remaining count.
            var quota = _wheelDailyLimit <= 0
                ? $"每次抽奖消耗 {_wheelCost} 积分，奖品随机发放"
                : $"每次抽奖消耗 {_wheelCost} 积分，奖品随机发放；今日剩余 {WheelRemainToday} 次（每天 {_wheelDailyLimit} 次）";
            TxtWheelCost.Text = quota;
            // While spinning, BtnWheel_Click owns the button state, so it is left untouched here.
            if (!_wheelSpinning)
            {
                var dayDone = _wheelDailyLimit > 0 && WheelRemainToday <= 0;
                BtnWheel.IsEnabled = !dayDone;
                // When no draws remain, the busy or result look is cleared before the button shows
                // disabled.
                if (dayDone) BtnFx.Restore(BtnWheel);
            }
        }

        /// <summary>
        /// Adds a bracketed detail only for duration prizes and negative point prizes. Type
        /// "points" with 50 gives ""; with −20 gives "（-20 积分）".
        /// </summary>
        static string WheelResultDetail(string prizeType, int prizePoints, string desc)
        {
            if (prizeType == "duration" || prizePoints < 0) return "（" + desc + "）";
            return "";
        }

        async void BtnWheel_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard for clicks that arrive while a draw is already running.
            if (_wheelSpinning) return;
            if (_wheelPrizes.Count == 0) { new BottomToastWindow("转盘暂未开放", 4).Show(); return; }
            // Client-side quota check only; the server can still refuse with the wheel_daily_limit
            // code handled below.
            if (_wheelDailyLimit > 0 && WheelRemainToday <= 0)
            {
                TxtWheelResult.Text = $"今日 {_wheelDailyLimit} 次抽奖已用完，明天再来";
                new BottomToastWindow($"今日 {_wheelDailyLimit} 次抽奖已用完，明天再来", 4).Show();
                return;
            }
            _wheelSpinning = true;
            BtnFx.Busy(BtnWheel, "抽奖中…");
            TxtWheelResult.Text = "转盘转动中…";
            // 整条抽奖流程限时 25 秒，超时即释放按钮。
            using var flowCts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            try
            {
                using var doc = await Gated(() => OnlineApi.WheelDrawAsync(_user.SessionToken, flowCts.Token));
                var root = doc?.RootElement ?? default;
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    var prize = root.TryGetProperty("prize", out var pz) && pz.ValueKind == JsonValueKind.Object ? pz : default;
                    int prizeId = Prop(prize, "id").ValueKind == JsonValueKind.Number ? Prop(prize, "id").GetInt32() : 0;
                    string prizeName = Prop(prize, "name").GetString() ?? "奖品";
                    string prizeType = Prop(prize, "type").GetString() ?? "";
                    // Numeric prize fields that are absent or not numbers count as 0.
                    int prizePoints = Prop(prize, "points").ValueKind == JsonValueKind.Number ? Prop(prize, "points").GetInt32() : 0;
                    int durMinutes = Prop(prize, "duration_minutes").ValueKind == JsonValueKind.Number ? Prop(prize, "duration_minutes").GetInt32() : 0;
                    // 1440 minutes or more are shown in whole days by integer division: 4320 gives
                    // "3 天 VIP", 2000 gives "1 天 VIP", and 90 gives "90 分钟 VIP".
                    var prizeDesc = prizeType == "duration" ? (durMinutes >= 1440 ? $"{durMinutes / 1440} 天 VIP" : $"{durMinutes} 分钟 VIP")
                        : prizeType == "none" ? "未中奖"
                        : prizePoints < 0 ? $"{prizePoints} 积分" : $"+{prizePoints} 积分";
                    var prizeDetail = WheelResultDetail(prizeType, prizePoints, prizeDesc);
                    // The spin runs before any result text, so the outcome appears when the wheel
                    // stops.
                    await SpinToAsync(prizeId);
                    TxtWheelResult.Text = prizeType == "none"
                        ? "很遗憾，未中奖"
                        : (prizePoints < 0
                            ? $"「{prizeName}」{prizeDetail}"
                            : $"🎉 恭喜获得「{prizeName}」{prizeDetail}！");
                    // The server's balance replaces the local one, and the menu bar is updated
                    // only when the response carries points.
                    if (root.TryGetProperty("points", out var wp) && wp.ValueKind == JsonValueKind.Number)
                    {
                        _points = wp.GetInt32();
                        App.ApplyServerPoints(root);
                    }
                    TxtPoints.Text = _points.ToString("N0", CultureInfo.InvariantCulture);
                    new BottomToastWindow(prizeType == "none"
                        ? "很遗憾，未中奖"
                        : (prizePoints < 0
                            ? $"大转盘结果：{prizeName}{prizeDetail}"
                            : $"大转盘中奖：{prizeName}{prizeDetail}已到账"), 4).Show();
                    // Shows the success look. The finally block clears it again if this draw used
                    // up the day's quota.
                    BtnFx.Ok(BtnWheel, "再抽一次");
                    if (_wheelDailyLimit > 0)
                    {
                        // A local bump so the quota text changes at once. The refresh below
                        // overwrites it with the server's drawn_today.
                        _wheelDrawnToday++;
                        UpdateWheelQuotaUi();
                    }
                    await LoadWheelRefreshAsync(flowCts.Token);
                }
                else
                {
                    var err = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var em) && em.ValueKind == JsonValueKind.String
                        ? em.GetString() ?? "抽奖失败" : "抽奖失败（网络异常）";
                    TxtWheelResult.Text = "抽奖失败：" + err;
                    new BottomToastWindow("抽奖失败：" + err, 4).Show();
                    BtnFx.Fail(BtnWheel, "重试");
                    // Only the daily-limit error triggers a re-sync, so the counters match the
                    // server and the finally block can disable the button.
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("code", out var errCode) && errCode.ValueKind == JsonValueKind.String && errCode.GetString() == "wheel_daily_limit")
                        await LoadWheelRefreshAsync(flowCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // 总时限到而抽奖请求未完：结果未知，释放按钮并提示稍后刷新查看。
                AppLog.Write("welfare wheel", "抽奖链路超时（总时限 25s），已释放按钮");
                TxtWheelResult.Text = "抽奖结果未确定，请点右上角刷新查看";
                new BottomToastWindow("抽奖结果未确定：网络超时，请稍后刷新查看，先别重复点", 4).Show();
                BtnFx.Fail(BtnWheel, "刷新查看");
            }
            catch (Exception ex)
            {
                AppLog.Exception("welfare wheel", ex);
                TxtWheelResult.Text = "抽奖失败：网络异常，请重试";
                new BottomToastWindow("抽奖失败：网络异常，请重试", 4).Show();
                BtnFx.Fail(BtnWheel, "重试");
            }
            finally
            {
                // Cleared first so that the quota checks below and later UpdateWheelQuotaUi calls
                // are not suppressed.
                _wheelSpinning = false;
                // Restores the button if it still shows busy, meaning no success or failure look
                // was set. It also restores it if the quota ran out after a success, so a disabled
                // button never reads "再抽一次".
                if (BtnWheel.Content as string == "抽奖中…" || (_wheelDailyLimit > 0 && WheelRemainToday <= 0 && BtnWheel.Content as string == "再抽一次"))
                    BtnFx.Restore(BtnWheel);
                var dayDone = _wheelDailyLimit > 0 && WheelRemainToday <= 0;
                // Enablement depends only on the quota, so after a failure or timeout the button
                // can be clicked again.
                BtnWheel.IsEnabled = !dayDone;
            }
        }

        async Task SpinToAsync(int prizeId)
        {
            int n = _wheelPrizes.Count;
            // Finds the sector whose id matches the server's prize. An unknown id lands on sector
            // 0.
            int index = _wheelPrizes.FindIndex(p => Prop(p, "id").ValueKind == JsonValueKind.Number && Prop(p, "id").GetInt32() == prizeId);
            if (index < 0) index = 0;
            double sweep = 360.0 / n;
            // With 6 prizes and index 2, the sector centre is 150° clockwise from the top, so a
            // clockwise turn of 210° brings it under the pointer. With _wheelAngle = 100, the turn
            // is (210 − 100 + 360) % 360 + 1800 = 1910, and the final angle 2010 leaves 2010 % 360
            // = 210.
            double targetMod = ((360.0 - (index * sweep + sweep / 2)) % 360 - (_wheelAngle % 360) + 360) % 360 + 1800; // 至少转 5 圈
            double final = _wheelAngle + targetMod;
            // With no wheel on screen, the angle is only recorded so the next RenderWheel draws
            // the wheel at its end position.
            if (_wheelTransform == null) { _wheelAngle = final; return; }
            var tcs = new TaskCompletionSource<bool>();
            // Only the end value is given, so the animation starts from the current angle. HoldEnd
            // keeps the wheel at the final angle after it finishes.
            var anim = new DoubleAnimation(final, TimeSpan.FromSeconds(3.2)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.HoldEnd };
            anim.Completed += (_, _) => { _wheelAngle = final; tcs.TrySetResult(true); };
            _wheelTransform.BeginAnimation(RotateTransform.AngleProperty, anim);
            // 兜底：动画 Completed 未触发时按目标角收尾，避免一直等待。
            var toArrival = Task.Delay(TimeSpan.FromSeconds(4.4)); // 动画 3.2s + 余量
            // Waits at most 4.4 seconds, whether or not Completed fires.
            if (await Task.WhenAny(tcs.Task, toArrival) != tcs.Task)
            {
                _wheelAngle = final;
                AppLog.Write("welfare wheel", "转盘动画回调丢失，已按兜底时长收尾（不卡按钮）");
            }
        }

        /// <summary>
        /// Fetches the welfare data again but updates only points, recent wins and the wheel quota.
        /// The wheel and the other panels are not rebuilt.
        /// </summary>
        async Task LoadWheelRefreshAsync(CancellationToken ct = default)
        {
            try
            {
                using var doc = await Gated(() => OnlineApi.GetWelfareAsync(_user.SessionToken, ct));
                var root = doc?.RootElement ?? default;
                // A failed or malformed response leaves everything as it was, without a message.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return;
                // Only the field is updated here; the points text keeps what the caller last set.
                if (root.TryGetProperty("points", out var p) && p.ValueKind == JsonValueKind.Number) _points = p.GetInt32();
                var recent = new List<string>();
                if (root.TryGetProperty("wheel", out var wh) && wh.ValueKind == JsonValueKind.Object && wh.TryGetProperty("recent", out var rc) && rc.ValueKind == JsonValueKind.Array)
                    foreach (var item in rc.EnumerateArray())
                    {
                        string pname = item.TryGetProperty("prize_name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                        string at = item.TryGetProperty("created_at", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
                        // Entries without a prize name are skipped. The others read "created_at
                        // name", and the first five in server order are shown.
                        if (pname.Length > 0) recent.Add(at + " " + pname);
                    }
                TxtWheelRecent.Text = recent.Count > 0 ? "最近中奖：\n" + string.Join("\n", recent.Take(5)) : "";
                if (root.TryGetProperty("wheel", out var wh2) && wh2.ValueKind == JsonValueKind.Object)
                {
                    if (wh2.TryGetProperty("daily_limit", out var wd) && wd.ValueKind == JsonValueKind.Number)
                        _wheelDailyLimit = Math.Max(0, Math.Min(999, wd.GetInt32()));
                    if (wh2.TryGetProperty("drawn_today", out var wdr) && wdr.ValueKind == JsonValueKind.Number)
                        _wheelDrawnToday = Math.Max(0, wdr.GetInt32());
                    UpdateWheelQuotaUi();
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the draw result stays on screen. A cancellation from
                // the token is also caught here, so the caller's timeout message does not appear
                // for a slow refresh.
                AppLog.Exception("welfare wheel refresh", ex);
            }
        }

        void RenderShop()
        {
        }

        /// <summary>
        /// Returns a default element (ValueKind Undefined) when the property is missing, which is
        /// why callers test ValueKind before reading.
        /// </summary>
        static JsonElement Prop(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v : default;

        async void BtnCheckin_Click(object sender, RoutedEventArgs e)
        {
            if (_checkedToday)
            {
                new BottomToastWindow("今日已签到，明天再来吧", 4).Show();
                return;
            }
            BtnCheckin.IsEnabled = false;
            BtnFx.Busy(BtnCheckin, "签到中…");
            // Greyed text while the request runs; LoadAsync or BtnFx.Restore sets the colour again
            // afterwards.
            BtnCheckin.Foreground = (Brush)FindResource("TechDisabledText");
            try
            {
                using var doc = await Gated(() => OnlineApi.CheckinAsync(_user.SessionToken));
                var root = doc?.RootElement ?? default;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("ok", out var ok)
                    && ok.ValueKind == JsonValueKind.True)
                {
                    // The points field holds the new balance from the server, not an increment.
                    _checkedToday = true;
                    if (root.TryGetProperty("points", out var added) && added.ValueKind == JsonValueKind.Number)
                        _points = added.GetInt32();
                    if (root.TryGetProperty("streak", out var st) && st.ValueKind == JsonValueKind.Number)
                        _streak = st.GetInt32();
                    var rewards = ParseRewards(root);
                    if (rewards.Count > 0)
                    {
                        // Milestones are recorded locally without duplicates. The reload that
                        // follows replaces the list from the server anyway.
                        foreach (var (days, _, _) in rewards)
                            if (!_claimedMilestones.Contains(days))
                                _claimedMilestones.Add(days);
                        // The popup is modal, so the reload below runs after the user closes it.
                        ShowRewardPopup(rewards);
                    }
                    else
                        new BottomToastWindow("签到成功：积分 +100 已到账", 4).Show();
                    BtnFx.Ok(BtnCheckin, "");
                }
                else
                {
                    var err = root.ValueKind == JsonValueKind.Object
                              && root.TryGetProperty("error", out var em) && em.ValueKind == JsonValueKind.String
                        ? em.GetString() ?? "签到失败"
                        : "签到失败（网络异常）";
                    new BottomToastWindow("签到失败：" + err, 4).Show();
                    // A server error containing "已经签到" is treated as a check-in already done, so
                    // the window switches to the checked state and reloads.
                    if (err.Contains("已经签到")) { _checkedToday = true; BtnFx.Ok(BtnCheckin, ""); }
                    else BtnFx.Fail(BtnCheckin, "重试");
                }
                if (_checkedToday)
                {
                    // LoadAsync's finally sets the final enabled state, label and colour of the
                    // button.
                    await LoadAsync();
                }
                else
                {
                    BtnCheckin.IsEnabled = true;
                    BtnFx.Restore(BtnCheckin);
                }
            }
            catch (Exception ex)
            {
                AppLog.Exception("welfare checkin", ex);
                new BottomToastWindow("签到失败：网络异常，请重试", 4).Show();
                BtnCheckin.IsEnabled = true;
                BtnFx.Restore(BtnCheckin);
            }
        }

        void BtnPointsLog_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally with this window as owner, so focus returns here when it closes.
            var log = new PointsLogWindow(_user.SessionToken) { Owner = this };
            log.ShowDialog();
        }

        /// <summary>
        /// Turns each rewards entry into (milestone, kind, amount). The kind defaults to "points",
        /// and the amount key depends on it: makeup_card reads cards, duration reads days, anything
        /// else reads points. For example, {milestone:15, kind:"makeup_card", cards:1} gives (15,
        /// "makeup_card", 1). Entries whose milestone or amount is not positive are dropped, and a
        /// missing array gives an empty list.
        /// </summary>
        static List<(int Milestone, string Kind, int Amount)> ParseRewards(JsonElement root)
        {
            var list = new List<(int, string, int)>();
            if (root.TryGetProperty("rewards", out var rw) && rw.ValueKind == JsonValueKind.Array)
                foreach (var item in rw.EnumerateArray())
                {
                    int ms = item.TryGetProperty("milestone", out var mv) && mv.ValueKind == JsonValueKind.Number ? mv.GetInt32() : 0;
                    string kind = item.TryGetProperty("kind", out var kv) && kv.ValueKind == JsonValueKind.String ? kv.GetString() ?? "points" : "points";
                    string amountKey = kind == "makeup_card" ? "cards" : kind == "duration" ? "days" : "points";
                    int amount = item.TryGetProperty(amountKey, out var av) && av.ValueKind == JsonValueKind.Number ? av.GetInt32() : 0;
                    if (ms > 0 && amount > 0) list.Add((ms, kind, amount));
                }
            return list;
        }

        void ShowRewardPopup(List<(int Days, string Kind, int Amount)> rewards)
        {
            // One line per reward, with the wording chosen by kind. Point amounts use N0 grouping,
            // so 7000 becomes "7,000" in the current culture.
            var parts = rewards.Select(r => r.Kind switch
            {
                "makeup_card" => $"恭喜连续签到 {r.Days} 天，获得补签卡 {r.Amount} 张！",
                "duration" => $"恭喜连续签到 {r.Days} 天，获得赠送时长 {r.Amount} 天！",
                _ => $"恭喜连续签到 {r.Days} 天，获得积分奖励 {r.Amount:N0} 积分！"
            });
            var text = string.Join("\n", parts);
            var win = new HandyControl.Controls.Window
            {
                Title = "签到奖励", Width = 400, Height = 268,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = (Brush)FindResource("TechBg")
            };
            var card = new Border
            {
                Margin = new Thickness(18), CornerRadius = new CornerRadius(14),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(46, 184, 120)),
                BorderThickness = new Thickness(1.5),
                Effect = (System.Windows.Media.Effects.Effect)FindResource("TechCardShadow")
            };
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 12, 24, 16) };
            panel.Children.Add(new TextBlock { Text = "🎉", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = "连签里程碑达成", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("TechText"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,6,0,8) });
            panel.Children.Add(new TextBlock
            {
                Text = text, FontSize = 14, TextAlignment = TextAlignment.Center, LineHeight = 26,
                Foreground = new SolidColorBrush(Color.FromRgb(22,118,93)), FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // The duration hint is shown for every reward kind, not only duration rewards.
            panel.Children.Add(new TextBlock { Text = "赠送时长已自动到账，可在「我的」查看最新到期时间", FontSize = 11.5, Foreground = (Brush)FindResource("TechSubText"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,8,0,12) });
            var ok = new Button { Content = "收下啦", Width = 150, Height = 36, FontSize = 13.5, Style = (Style)FindResource("TechBtnGrad"), HorizontalAlignment = HorizontalAlignment.Center };
            ok.Click += (_, _) => win.Close();
            panel.Children.Add(ok);
            card.Child = panel;
            win.Content = card;
            // ShowDialog blocks until "收下啦" closes the popup, which holds up the caller's next
            // step.
            win.ShowDialog();
        }
    }
}
