/*
 * Shows one instrument's intraday price trend in a draggable floating window, drawn by hand on a
 * Canvas. On Loaded, LoadAsync fetches a TrendSeries from the market service, stores it in
 * _series, fills the header through ApplyHeader and then calls DrawChart; later size changes only
 * redraw from the stored _series. Instruments whose secId starts with "1.", "0." or "90." are
 * placed on a fixed 240-minute trading axis through AShareOffset, while all others are spread
 * evenly by sample index. The service is owned by the window and disposed when it closes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>
/// 分时走势浮窗。
/// Canvas 自绘曲线 + 昨收基准线 + 按涨跌着色（向上红、向下绿）。
/// </summary>
public partial class MarketTrendWindow : Window
{
    /// <summary>
    /// Owned by this window alone and disposed in the Closed handler, so it must not be shared with
    /// other windows.
    /// </summary>
    private readonly DashboardMarketService _service = new();
    private readonly string                _secId;
    /// <summary>
    /// Stays null until a load succeeds; DrawChart draws nothing while it is null, so early resize
    /// events are harmless.
    /// </summary>
    private TrendSeries?                   _series;
    /// <summary>
    /// Re-entry guard for LoadAsync; it is cleared in the finally block, so early returns and
    /// exceptions both release it.
    /// </summary>
    private bool                           _loading;

    /// <summary>A 股全天 09:30-11:30、13:00-15:00 共 240 个交易分钟；x 轴上的是"交易分钟序号"，不是绝对时间。</summary>
    private const double AShareMinutes = 240.0;

    /// <summary>
    /// These static brushes are shared by every window instance; UpBrush and DownBrush are cast
    /// back to SolidColorBrush in DrawChart to build the translucent fill, so they must stay solid
    /// brushes.
    /// </summary>
    private static readonly Brush UpBrush   = new SolidColorBrush(Color.FromRgb(0xE5, 0x32, 0x2D));
    private static readonly Brush DownBrush = new SolidColorBrush(Color.FromRgb(0x1F, 0xB9, 0x6B));
    private static readonly Brush GridBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xE5));
    private static readonly Brush AxisTextBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x9A, 0x94));

    public MarketTrendWindow(string name, string secId)
    {
        InitializeComponent();
        // A null secId becomes empty, which LoadAsync reports as "no data" and IsAShareSession
        // treats as a non-A-share instrument, so nothing later needs a null check.
        _secId        = secId ?? string.Empty;
        TxtName.Text  = string.IsNullOrWhiteSpace(name) ? "分时走势" : name;
        Title         = TxtName.Text + " · 分时走势";

        Loaded      += async (_, _) => await LoadAsync();
        // Both the window and the canvas trigger a redraw, and DrawChart clears the canvas first,
        // so repeated calls never stack shapes.
        SizeChanged += (_, _) => DrawChart();
        ChartCanvas.SizeChanged += (_, _) => DrawChart();
        Closed      += (_, _) => _service.Dispose();
    }

    /// <summary>A 股品种（secid 前缀 1. / 0. / 90.）交易时段固定 09:30-11:30、13:00-15:00。</summary>
    private bool IsAShareSession =>
        _secId.StartsWith("1.", StringComparison.Ordinal) ||
        _secId.StartsWith("0.", StringComparison.Ordinal) ||
        _secId.StartsWith("90.", StringComparison.Ordinal);

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held down, so the state is checked
        // before calling it.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>拉取分时数据并刷新表头与图表。</summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        // A second call while a fetch is in flight returns at once and leaves the first call's
        // texts in place.
        if (_loading) return;
        _loading = true;
        TxtSub.Text = "加载中…";
        TxtEmpty.Text = "正在获取分时数据…";

        try
        {
            if (_secId.Length == 0)
            {
                TxtSub.Text = "暂无分时数据";
                TxtEmpty.Text = "这个标的没有对应的分时行情（部分汇率/外盘品种不提供分钟线）。";
                return;
            }
            var series = await _service.GetTrendAsync(_secId, CancellationToken.None);
            // A null result keeps any earlier _series and only changes the status texts.
            if (series is null)
            {
                TxtSub.Text = "暂无分时数据";
                TxtEmpty.Text = "该标的暂时取不到分时数据（部分外盘、外汇品种不提供分钟线）。\n可以稍后再打开看看。";
                return;
            }
            // _series must be assigned before DrawChart, which reads the field rather than a
            // parameter. If the series has no points, ApplyHeader's Points[^1] throws and the
            // catch block shows the failure text.
            _series = series;
            ApplyHeader(series);
            DrawChart();
        }
        catch (Exception ex)
        {
            AppLog.Exception("market trend", ex);
            TxtSub.Text = "获取失败";
            TxtEmpty.Text = "分时数据获取失败，请检查网络后重试。";
        }
        finally { _loading = false; }
    }

    /// <summary>时间串（"09:30"/"10:00"）→ 相对 A 股交易时段"开盘"的偏移分钟。
    /// 上午 09:30-11:30 → [0,120]；午休不占轴。下午自 13:00 起接在 120 之后，钉死在 [120,240]。</summary>
    private static double AShareOffset(string time)
    {
        // Returns -1 for any text whose first two colon-separated parts are not integers. For
        // example, "10:00" gives 600 - 570 = 30, "12:00" (lunch) gives 120, "14:30" gives 120 + 90
        // = 210, and "09:25" clamps to 0. Any seconds part after the minutes is ignored.
        if (time.Length < 4) return -1;
        var parts = time.Split(':');
        if (parts.Length < 2
            || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
        {
            return -1;
        }
        int total = h * 60 + m;
        const int openAm   = 9 * 60 + 30;  // 570
        const int closeAm  = 11 * 60 + 30; // 690
        const int openPm   = 13 * 60;      // 780
        if (total <= closeAm) return Math.Clamp(total - openAm, 0, 120);
        if (total <  openPm)  return 120;   // 午休占 90 分钟、轴上不占据点
        return Math.Clamp(120 + (total - openPm), 120, AShareMinutes);
    }

    private void ApplyHeader(TrendSeries series)
    {
        // The colour follows series.Up, while the "+" sign follows ChangePercent, so the two are
        // decided separately.
        var changeBrush = series.Up ? UpBrush : DownBrush;
        TxtPrice.Text = series.Last.ToString("N2", CultureInfo.InvariantCulture);
        TxtPrice.Foreground = changeBrush;
        TxtChange.Text = (series.ChangePercent >= 0 ? "+" : "") + series.ChangePercent.ToString("F2", CultureInfo.InvariantCulture) + "%";
        TxtChange.Foreground = changeBrush;
        TxtStats.Text =
            "昨收 " + series.PreClose.ToString("N2", CultureInfo.InvariantCulture)
            + "   最高 " + series.High.ToString("N2", CultureInfo.InvariantCulture)
            + "   最低 " + series.Low.ToString("N2", CultureInfo.InvariantCulture);
        // 当前数据止于最后一个采样分钟；盘中等于"现在"，盘外就是收盘价分时收尾。
        // 副标题说明这个时间点到底是不是实时的，不让用户把"收盘后截屏"当成"实时画面"。
        var lastTime = series.Points[^1].Time;
        // The session is taken as closed when the last sample maps to offset 239.5 or more, which
        // under AShareOffset means 15:00 or later. Otherwise it shows the lunch-break text if the
        // UTC+8 clock is strictly between 11:30 and 13:00, and "trading up to the last sample
        // time" in every other case.
        if (IsAShareSession)
        {
            // 以北京时间判断当前是否处于午休。
            var nowCst    = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8));
            // This is compared as a plain string with SessionDate, so SessionDate only matches
            // when it uses the same yyyy-MM-dd form; an empty SessionDate counts as today.
            var todayCst  = nowCst.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var nowTotal  = nowCst.Hour * 60 + nowCst.Minute;
            var lunchIn   = nowTotal > (11 * 60 + 30) && nowTotal < (13 * 60);
            var lunchOver = AShareOffset(lastTime) >= AShareMinutes - 0.5;
            // 实际展示的是不是「今天」：当前交易日还没开盘时返回的是「最近一个交易日」的分时。
            var isToday = series.SessionDate.Length == 0 || series.SessionDate == todayCst;
            TxtSub.Text = lunchOver
                ? (isToday ? "分时 · 已收盘（全天 240 分钟）" : "分时 · " + series.SessionDate + " 收盘（最近一个交易日）")
                : (lunchIn ? "分时 · 上午收盘（11:30）· 13:00 继续" : "分时 · 截至 " + lastTime + " · 交易中");
            TxtTimeAxis.Text = "交易时段 09:30-11:30 · 13:00-15:00";
        }
        else
        {
            // 非 A 股品种（港股/美股/外汇/期货）的交易时段各不相同；数据有几个点就显示几个点，
            // 不硬套 A 股的 240 刻。
            TxtSub.Text = "分时 · 截至 " + lastTime + " · " + series.Points.Count + " 个采样点";
            // Here the subtitle shows the sample count instead of a session state, because no
            // trading hours are known for these markets.
            TxtTimeAxis.Text = "该市场交易时段与 A 股不同，横轴按已返回数据铺满";
        }
        TxtEmpty.Text = "";
    }

    /// <summary>按最新数据重绘：参考线（昨收为虚线基准）+ 面积填充 + 折线。A 股品种的采样点落在
    /// "交易分钟序号[0,240]"横轴上各自的分钟刻，午休（11:30-13:00）不占据横轴刻度；其他品种按样本序号铺满横轴。</summary>
    private void DrawChart()
    {
        // Clearing comes first, so a series that is null or empty leaves a blank canvas rather
        // than a stale chart.
        ChartCanvas.Children.Clear();
        var s = _series;
        if (s is null || s.Points.Count == 0) return;

        double w = ChartCanvas.ActualWidth;
        double h = ChartCanvas.ActualHeight;
        // Skips drawing until layout gives the canvas more than 60 px in both directions;
        // ActualWidth is 0 before the first layout pass.
        if (w <= 60 || h <= 60) return;

        const double padTop    = 10;
        const double padBottom = 22;
        double plotHeight = Math.Max(10, h - padTop - padBottom);

        var changeBrush = s.Up ? UpBrush : DownBrush;

        // y 轴范围：昨收为中心、向上下各扩 12%，让数据不贴边
        double halfRange = Math.Max(Math.Abs(s.High - s.PreClose), Math.Abs(s.Low - s.PreClose));
        if (halfRange <= s.PreClose * 0.0002) halfRange = s.PreClose * 0.002;
        double yMax = s.PreClose + halfRange * 1.12;
        double yMin = s.PreClose - halfRange * 1.12;
        // 两侧标签按字号量出来，避免较长的价格和涨跌幅被挤掉。
        double padLeft = Math.Max(46, MeasureWidth(PriceText(yMax)) + 10);
        double padRight = Math.Max(44, MeasureWidth(PercentText(yMax, s.PreClose)) + 10);
        double plotWidth = Math.Max(10, w - padLeft - padRight);

        // Y maps yMax to the top of the plot and yMin to its bottom. X maps trading-minute offsets
        // 0–240 across the plot width and clamps values outside that range, including -1, to the
        // edges.
        double Y(double price) => padTop + (yMax - price) / (yMax - yMin) * plotHeight;
        double X(double offset) => padLeft + Math.Clamp(offset / AShareMinutes, 0.0, 1.0) * plotWidth;

        // ---------- 水平参考线（金额 + 涨跌幅），昨收为中间那条虚线 ----------
        double[] refPoints = { 1.0, 0.5, 0.0, -0.5, -1.0 };
        foreach (var frac in refPoints)
        {
            double price = s.PreClose + halfRange * frac;
            double y = Y(price);
            bool isPreClose = Math.Abs(frac) < 0.001;
            ChartCanvas.Children.Add(new Line
            {
                X1 = padLeft, Y1 = y,
                X2 = padLeft + plotWidth, Y2 = y,
                Stroke = isPreClose ? new SolidColorBrush(Color.FromRgb(0x9A, 0xA6, 0xA0)) : GridBrush,
                StrokeThickness = 1,
                StrokeDashArray = isPreClose ? new System.Windows.Media.DoubleCollection { 4, 4 } : new System.Windows.Media.DoubleCollection { 2, 4 },
            });
            // Price labels end 6 px left of the plot and percent labels start 6 px right of it,
            // both vertically centred on the line.
            AddAxisText(PriceText(price),              padLeft  - 6, y, alignRight: true);
            AddAxisText(PercentText(price, s.PreClose), padLeft + plotWidth + 6, y, alignRight: false);
        }

        // ---------- 数据折线 ----------
        // A 股会话内：横轴 09:30 起，按交易分钟换算刻度（1 分钟=1 刻，午休 90 分钟不占刻）；
        // 非 A 股（商品/外汇/港美股）按 i/(n-1) 线性占位。
        var xs = new double[s.Points.Count];
        for (int i = 0; i < s.Points.Count; i++)
        {
            // For non-A-share data with 5 points, x falls at 0, 25, 50, 75 and 100 % of the width;
            // a single point sits at the left edge.
            xs[i] = IsAShareSession
                ? X(AShareOffset(s.Points[i].Time))
                : padLeft + (s.Points.Count == 1 ? 0 : plotWidth * (double)i / (s.Points.Count - 1));
        }

        // 最后一个采样点所在的交易分钟（非 A 股视为已铺满）
        double endOffset = IsAShareSession ? AShareOffset(s.Points[^1].Time) : AShareMinutes;

        // 面积填充：折线下方到底
        var fill = new Polygon
        {
            Fill = new SolidColorBrush(Color.FromArgb(30, ((SolidColorBrush)changeBrush).Color.R, ((SolidColorBrush)changeBrush).Color.G, ((SolidColorBrush)changeBrush).Color.B))
        };
        for (int i = 0; i < s.Points.Count; i++)
        {
            fill.Points.Add(new Point(xs[i], Y(s.Points[i].Price)));
        }
        // 封闭到底部：先到 (xs[^1], padTop+plotHeight)，再到 (xs[0], padTop+plotHeight)
        fill.Points.Add(new Point(xs[^1], padTop + plotHeight));
        fill.Points.Add(new Point(xs[0],  padTop + plotHeight));
        ChartCanvas.Children.Add(fill);

        var polyline = new Polyline
        {
            Stroke = changeBrush,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        for (int i = 0; i < s.Points.Count; i++)
        {
            polyline.Points.Add(new Point(xs[i], Y(s.Points[i].Price)));
        }
        ChartCanvas.Children.Add(polyline);

        if (IsAShareSession)
        {
            // 时轴 09:30 / 10:30 / 11:30 / 13:00 / 14:00 / 15:00 —— A 股全天 240 交易分钟在 [0,240] 轴上按均匀刻度落点
            var timeTicks = new[]
            {
                (Offset: 0.0,    Label: "09:30"),
                (Offset: 60.0,   Label: "10:30"),
                (Offset: 120.0,  Label: "11:30 / 13:00"),
                (Offset: 180.0,  Label: "14:00"),
                (Offset: AShareMinutes, Label: "15:00"),
            };
            // Offset 120 carries both 11:30 and 13:00 because the lunch break takes up no width on
            // the axis.
            foreach (var (off, lab) in timeTicks)
            {
                double tx = X(off);
                var txt = new TextBlock
                {
                    Text = lab,
                    FontSize = 9.5,
                    Foreground = AxisTextBrush,
                };
                txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double x = tx - txt.DesiredSize.Width / 2;
                // 刻度文字限制在画布内，避免两端的标签被裁掉一半
                Canvas.SetLeft(txt, Math.Min(Math.Max(x, padLeft - 8), w - txt.DesiredSize.Width - 2));
                Canvas.SetTop(txt,  padTop + plotHeight + 5);
                ChartCanvas.Children.Add(txt);
            }
        }
        else if (s.Points.Count > 1)
        {
            // 非 A 股品种没有交易分钟刻度，只标首中末三个真实样本时间
            foreach (int pos in new[] { 0, s.Points.Count / 2, s.Points.Count - 1 })
            {
                var txt = new TextBlock { Text = s.Points[pos].Time, FontSize = 9.5, Foreground = AxisTextBrush };
                txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double tx = xs[pos] - txt.DesiredSize.Width / 2;
                Canvas.SetLeft(txt, Math.Min(Math.Max(tx, padLeft - 8), w - txt.DesiredSize.Width - 2));
                Canvas.SetTop(txt, padTop + plotHeight + 5);
                ChartCanvas.Children.Add(txt);
            }
        }

        // 盘中：当前点画一条竖向虚线 + 时间气泡（x 轴是交易分钟序号）。
        // 最后一点已到 15:00 时视为收盘，不画盘中竖线。
        bool isIntradayLive = IsAShareSession && endOffset < 239.5;
        if (isIntradayLive)
        {
            double dotX = X(endOffset);
            ChartCanvas.Children.Add(new Line
            {
                X1 = dotX, Y1 = padTop, X2 = dotX, Y2 = padTop + plotHeight,
                Stroke = new SolidColorBrush(Color.FromRgb(0x5F, 0x6F, 0x69)),
                StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 3 },
            });
            var dot = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x33, 0x3D, 0x39)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Child = new TextBlock
                {
                    Text = s.Points[^1].Time,
                    FontSize = 9.5,
                    Foreground = Brushes.White,
                },
            };
            dot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The time bubble is centred on the marker line but kept between padLeft and 2 px
            // short of the right edge, and it sits just above the plot bottom.
            Canvas.SetLeft(dot, Math.Min(Math.Max(dotX - dot.DesiredSize.Width / 2, padLeft), w - dot.DesiredSize.Width - 2));
            Canvas.SetTop(dot, padTop + plotHeight - dot.DesiredSize.Height - 2);
            ChartCanvas.Children.Add(dot);
        }
    }

    private void AddAxisText(string text, double x, double centerY, bool alignRight)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 9.5,
            Foreground = AxisTextBrush,
        };
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(tb, alignRight ? x - tb.DesiredSize.Width : x);
        // The label is centred on centerY but clamped so it never goes above the canvas top or
        // below its bottom.
        Canvas.SetTop(tb, Math.Min(Math.Max(centerY - tb.DesiredSize.Height / 2, 0), Math.Max(0, ChartCanvas.ActualHeight - tb.DesiredSize.Height)));
        ChartCanvas.Children.Add(tb);
    }

    private static string PriceText(double price) => price.ToString("N2", CultureInfo.InvariantCulture);

    private static string PercentText(double price, double preClose)
    {
        // A PreClose of zero or less gives "+0.00%" instead of dividing by zero.
        double pct = preClose > 0 ? (price - preClose) / preClose * 100 : 0;
        return (pct >= 0 ? "+" : "") + pct.ToString("F2", CultureInfo.InvariantCulture) + "%";
    }

    private static double MeasureWidth(string text)
    {
        // Uses the same 9.5 font size as the axis labels, so the measured padding matches the
        // rendered text.
        var tb = new TextBlock { Text = text, FontSize = 9.5 };
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return tb.DesiredSize.Width;
    }
}
