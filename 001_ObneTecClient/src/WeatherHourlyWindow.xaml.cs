using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ObneTec.Client.Services;

namespace ObneTec.Client
{
    /// <summary>
    /// 某个城市某一天的 24 个整点：当天气温曲线 + 逐小时天气与降水概率。
    /// 数据来自 DashboardFeedService.GetHourlyAsync；取不到只影响这一页，
    /// 中国天气网的一周预报不受影响。
    /// </summary>
    public partial class WeatherHourlyWindow : Window
    {
        /// <summary>
        /// The window creates and owns this service and disposes it in the Closed handler. Its
        /// token is the only one passed to GetHourlyAsync, so closing the window cancels a pending
        /// request.
        /// </summary>
        private readonly DashboardFeedService _service = new();
        private readonly CancellationTokenSource _lifetime = new();
        private readonly string _cityName;
        private readonly string _cityCode;
        private readonly DateTime _date;
        /// <summary>
        /// Starts as an empty list, so a SizeChanged that fires before loading finishes reaches
        /// DrawChart, finds zero hours and draws nothing.
        /// </summary>
        private IReadOnlyList<DashboardFeedService.HourForecast> _hours = Array.Empty<DashboardFeedService.HourForecast>();
        /// <summary>
        /// Stops a second LoadAsync from starting while one is still waiting on the service.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set when the window closes, so code resuming after an await can tell the controls and
        /// the service are no longer usable.
        /// </summary>
        private bool _closed;

        public WeatherHourlyWindow(string cityName, string cityCode, DateTime date)
        {
            InitializeComponent();
            _cityName = string.IsNullOrWhiteSpace(cityName) ? "本地" : cityName;
            _cityCode = cityCode ?? string.Empty;
            // Drops the time of day, so the request and the title both use midnight of the chosen
            // day.
            _date = date.Date;

            // The weekday name always comes from zh-CN, whatever the current UI culture is.
            string dayName = CultureInfo.GetCultureInfo("zh-CN").DateTimeFormat.GetDayName(_date.DayOfWeek);
            string title = $"{_cityName} · {_date:MM 月 dd 日} {dayName} · 逐小时";
            TxtTitle.Text = title;
            Title = title;
            TxtRange.Text = "—";
            TxtSub.Text = "正在取这一天的 24 个整点…";
            TxtEmpty.Text = "正在获取逐小时数据…";

            // Loading starts only after Loaded, once the controls exist. The canvas may still have
            // zero size at that point; the SizeChanged handlers cover that case.
            Loaded += async (_, _) => await LoadAsync();
            // 窗口或画布尺寸一变就重画。
            SizeChanged += (_, _) => DrawChart();
            ChartCanvas.SizeChanged += (_, _) => DrawChart();
            // The flag is set before cancelling, so a continuation woken by the cancellation sees
            // the window as closed. Cancel must run before the token source is disposed, because
            // cancelling a disposed source throws.
            Closed += (_, _) =>
            {
                _closed = true;
                _lifetime.Cancel();
                _service.Dispose();
                _lifetime.Dispose();
            };
        }

        /// <summary>无边框窗口，按住鼠标左键即可拖动。</summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private async Task LoadAsync()
        {
            // A repeated call returns at once instead of starting a parallel request.
            if (_loading)
            {
                return;
            }

            _loading = true;
            try
            {
                IReadOnlyList<DashboardFeedService.HourForecast> hours =
                    await _service.GetHourlyAsync(_cityCode, _date, _lifetime.Token).ConfigureAwait(true);
                // The window may have closed during the await; returning here avoids writing
                // results into a closed window.
                if (_closed)
                {
                    return;
                }

                _hours = hours;
                HourList.ItemsSource = hours;
                ApplyHeader(hours);
                // 先把数字换上，再画图：画布可能尚未布局（ActualWidth 为 0），SizeChanged 会接着画一次。
                DrawChart();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is caught separately above and ends quietly. Any other failure
                // after close is also dropped, and is not logged.
                if (_closed)
                {
                    return;
                }

                AppLog.Exception("weather hourly", ex);
                // An InvalidDataException shows its own message to the user. Timeouts, other I/O
                // errors and everything else each map to a fixed hint.
                string hint = ex switch
                {
                    InvalidDataException => ex.Message,
                    TimeoutException => "逐小时数据源读取超时。",
                    IOException => "逐小时数据源连不上（公开源可能被当前网络限制）。",
                    _ => "逐小时数据获取失败。",
                };
                TxtSub.Text = "逐小时暂时取不到";
                TxtEmpty.Text = $"{hint}\n上方一周预报来自中国天气网，不受影响；可以稍后再点一次。";
                TxtRange.Text = "—";
                // Clears rows that may be left over from an earlier load, so the failure text is
                // not shown beside old data.
                HourList.ItemsSource = null;
            }
            finally
            {
                // Reset in finally, so another load can run after either success or failure.
                _loading = false;
            }
        }

        #region 头部

        /// <summary>头部：今日气温区间 + 最高/最低/降水最高那一句话。</summary>
        private void ApplyHeader(IReadOnlyList<DashboardFeedService.HourForecast> hours)
        {
            // The null-forgiving operators assume hours holds at least one entry. When several
            // hours share the top temperature, MaxBy returns the earliest of them.
            DashboardFeedService.HourForecast warmest = hours.MaxBy(h => h.Temperature)!;
            DashboardFeedService.HourForecast coolest = hours.MinBy(h => h.Temperature)!;
            DashboardFeedService.HourForecast rainiest = hours.MaxBy(h => h.Precipitation)!;

            // The "0" format rounds to whole degrees, so 12.6 shows as 13°.
            TxtRange.Text = $"{coolest.Temperature:0}° ~ {warmest.Temperature:0}°";
            TxtSummary.Text = $"最高 {warmest.TimeText} {warmest.TemperatureText}（{warmest.Condition}）" +
                              $" · 最低 {coolest.TimeText} {coolest.TemperatureText}" +
                              $" · 降水概率最高 {rainiest.PrecipitationText}（{rainiest.TimeText}）";

            // 图标取 09–17 点之间第一个整点的天气。
            string midday = hours
                .Where(h => h.Hour is >= 9 and <= 17)
                .Select(h => h.Condition)
                .FirstOrDefault() ?? string.Empty;
            // If no hour falls between 9 and 17, midday is the empty string, which IconFor maps to
            // the default sun.
            TxtIcon.Text = IconFor(midday);
            TxtSub.Text = $"{_cityName} · 共 {hours.Count} 个整点 · 中国天气网一周预报之外的补充数据";
            TxtEmpty.Text = string.Empty;
        }

        /// <summary>按天气描述选一个 emoji 图标。</summary>
        private static string IconFor(string condition) => condition switch
        {
            "晴" or "大部晴" => "☀",
            "多云" => "⛅",
            "阴" => "☁",
            "雾" or "冻雨" or "冻毛毛雨" => "≋",
            var c when c.Contains("雪", StringComparison.Ordinal) => "❄",
            var c when c.Contains("雷", StringComparison.Ordinal) => "⚡",
            var c when c.Contains("雨", StringComparison.Ordinal) || c.Contains("毛雨", StringComparison.Ordinal) => "☂",
            _ => "☀",
        };

        #endregion

        #region 气温曲线

        /// <summary>曲线图用到的几支画刷。</summary>
        private static readonly Brush LineBrush = new SolidColorBrush(Color.FromRgb(0x16, 0x76, 0x5D));   // 气温曲线、普通整点
        private static readonly Brush HighBrush = new SolidColorBrush(Color.FromRgb(0xC2, 0x6B, 0x18));   // 最高点
        private static readonly Brush LowBrush = new SolidColorBrush(Color.FromRgb(0x2B, 0x6C, 0xB0));    // 最低点
        private static readonly Brush GridBrush = new SolidColorBrush(Color.FromRgb(0xDE, 0xE7, 0xE3));   // 横向参考线

        /// <summary>
        /// 当天 24 个整点气温的曲线：横轴是时刻，竖轴是温度，深绿曲线，下方铺一层淡绿渐变填充，
        /// 最高/最低两个点单独上色并标注温度。坐标直接落在 Canvas 原生坐标系上，尺寸一变就重画。
        /// </summary>
        private void DrawChart()
        {
            // Every redraw starts from an empty canvas; without this, each resize would stack
            // another copy of the chart.
            ChartCanvas.Children.Clear();
            IReadOnlyList<DashboardFeedService.HourForecast> hours = _hours;
            if (hours.Count == 0)
            {
                return;
            }

            double canvasW = ChartCanvas.ActualWidth;
            double canvasH = ChartCanvas.ActualHeight;
            // Also catches ActualWidth or ActualHeight of 0 before layout. The later SizeChanged
            // then draws the chart.
            if (canvasW < 60 || canvasH < 50)
            {
                return;
            }

            const double left = 30;
            const double right = 14;
            const double top = 18;
            const double bottom = 20;
            // The left margin leaves room for the degree tags and the bottom margin for the hour
            // labels.
            double plotW = canvasW - left - right;
            double plotH = canvasH - top - bottom;
            if (plotW <= 10 || plotH <= 10)
            {
                return;
            }

            // 温差至少按 2 度算，上下各留出 15% 的余量
            double min = hours.Min(h => h.Temperature);
            double max = hours.Max(h => h.Temperature);
            // With min 20 and max 20.5, span becomes 2, so hi is 20.8 and lo is 19.7. This also
            // keeps hi − lo above zero, so Y never divides by zero.
            double span = Math.Max(2, max - min);
            double hi = max + span * 0.15;
            double lo = min - span * 0.15;

            // Points are spaced by list position, not by their Hour value. With 24 entries, index
            // 0 sits at the left edge and index 23 at left + plotW; a single entry is centred.
            double X(int i) => left + (hours.Count <= 1 ? plotW / 2 : plotW * i / (hours.Count - 1.0));
            // Canvas y grows downward, so the value is flipped: a temperature of hi maps to top,
            // and lo maps to top + plotH.
            double Y(double temp) => top + plotH * (1 - (temp - lo) / (hi - lo));

            // 横向参考线：最高 / 中位 / 最低 三根，中位那根画虚线
            foreach ((double v, int i) in new[] { hi, (hi + lo) / 2, lo }.Select((v, i) => (v, i)))
            {
                double y = Y(v);
                var line = new Line
                {
                    X1 = left,
                    Y1 = y,
                    X2 = left + plotW,
                    Y2 = y,
                    Stroke = GridBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = i == 1 ? new DoubleCollection { 3, 3 } : null,
                };
                ChartCanvas.Children.Add(line);

                var tag = new TextBlock
                {
                    Text = v.ToString("0", CultureInfo.InvariantCulture) + "°",
                    FontSize = 9.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x9A, 0x94)),
                };
                // An element not yet in the tree has no DesiredSize until it is measured, and the
                // placement below depends on that size.
                tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // 标签放在纵轴左侧、垂直居中到那根参考线，并夹在画布内，免得顶出窗口
                Canvas.SetLeft(tag, left - tag.DesiredSize.Width - 4);
                Canvas.SetTop(tag, Math.Min(Math.Max(y - tag.DesiredSize.Height / 2, 0), Math.Max(0, canvasH - tag.DesiredSize.Height)));
                ChartCanvas.Children.Add(tag);
            }

            // 填充区域：曲线下方、图表底线以上整片铺一层淡绿渐变
            var fill = new Polygon
            {
                Fill = new LinearGradientBrush(
                    Color.FromArgb(0x38, 0x16, 0x76, 0x5D),
                    Color.FromArgb(0x00, 0x16, 0x76, 0x5D),
                    angle: 90),
            };
            var points = new PointCollection();
            for (int i = 0; i < hours.Count; i++)
            {
                points.Add(new Point(X(i), Y(hours[i].Temperature)));
            }
            foreach (Point p in points)
            {
                fill.Points.Add(p);
            }
            // Two corners on the plot baseline close the polygon under the curve, running from the
            // last point back to the first.
            fill.Points.Add(new Point(X(hours.Count - 1), top + plotH));
            fill.Points.Add(new Point(X(0), top + plotH));
            // Added before the polyline and the dots, so those are drawn on top of the fill.
            ChartCanvas.Children.Add(fill);

            var line24 = new Polyline
            {
                Stroke = LineBrush,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
            };
            foreach (Point p in points)
            {
                line24.Points.Add(p);
            }
            ChartCanvas.Children.Add(line24);

            // 最高点与最低点：圆点放大并换色，各带一个温度标注
            int maxIndex = 0;
            int minIndex = 0;
            // Strict comparisons keep the earliest hour when temperatures tie. If every hour has
            // the same temperature, index 0 is both maximum and minimum and gets the high colour
            // with its tag above.
            for (int i = 1; i < hours.Count; i++)
            {
                if (hours[i].Temperature > hours[maxIndex].Temperature) maxIndex = i;
                if (hours[i].Temperature < hours[minIndex].Temperature) minIndex = i;
            }

            for (int i = 0; i < hours.Count; i++)
            {
                var h = hours[i];
                bool isMax = i == maxIndex;
                bool isMin = i == minIndex;
                var dot = new Ellipse
                {
                    Width = isMax || isMin ? 7 : 4,
                    Height = isMax || isMin ? 7 : 4,
                    Fill = isMax ? HighBrush : isMin ? LowBrush : LineBrush,
                };
                Canvas.SetLeft(dot, X(i) - dot.Width / 2);
                Canvas.SetTop(dot, Y(h.Temperature) - dot.Height / 2);
                ChartCanvas.Children.Add(dot);

                if (isMax || isMin)
                {
                    var tag = new TextBlock
                    {
                        Text = h.TemperatureText,
                        FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = isMax ? HighBrush : LowBrush,
                    };
                    tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // 最高点的标注放在点的上方，最低点的放在点的下方，水平方向夹在绘图区内
                    double tagLeft = X(i) - tag.DesiredSize.Width / 2;
                    // The tag is centred on the dot but clamped inside the plot area. The outer
                    // Max pins it to the left edge if it is wider than plotW.
                    Canvas.SetLeft(tag, Math.Min(Math.Max(tagLeft, left), Math.Max(left, left + plotW - tag.DesiredSize.Width)));
                    // The offsets keep the tag clear of the enlarged 7-pixel dot.
                    Canvas.SetTop(tag, isMax
                        ? Y(h.Temperature) - tag.DesiredSize.Height - 7
                        : Y(h.Temperature) + 6);
                    ChartCanvas.Children.Add(tag);
                }
            }

            // 横坐标只标 0/6/12/18/23 几个整点，不必每小时都写
            foreach (int hour in new[] { 0, 6, 12, 18, 23 })
            {
                // The label is found by Hour value and placed at that entry's index, so an hour
                // missing from the data simply gets no label. ToList builds a fresh copy on every
                // pass.
                int idx = hours.ToList().FindIndex(h => h.Hour == hour);
                if (idx < 0)
                {
                    continue;
                }

                var label = new TextBlock
                {
                    Text = hour.ToString("00", CultureInfo.InvariantCulture) + ":00",
                    FontSize = 9.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x9A, 0x94)),
                };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double labelLeft = X(idx);
                // Centred under the point and clamped so that labels for hour 0 and hour 23 stay
                // within the plot width.
                Canvas.SetLeft(label, Math.Min(Math.Max(labelLeft - label.DesiredSize.Width / 2, left), Math.Max(left, left + plotW - label.DesiredSize.Width)));
                Canvas.SetTop(label, top + plotH + 4);
                ChartCanvas.Children.Add(label);
            }
        }

        #endregion
    }
}
