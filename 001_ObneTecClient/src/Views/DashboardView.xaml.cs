/*
 * A WPF dashboard control that shows weather, a rotating mix of news and finance headlines, index
 * and sector quotes with a paged ticker, local oil prices, account usage counts and a countdown to
 * the next holiday or birthday. Loading the control starts a session: it bumps a generation
 * counter, loads per-account preferences, creates the feed services and starts a 30-second timer.
 * Unloading stops the session, cancels every request and blanks account-specific values. Feed and
 * usage refreshes go through RunSectionAsync, which gives each source its own gate, links a
 * timeout to the session token and reports failures on that source's status line. Each callback
 * checks Current before touching the UI, so a result from a stopped session, a cancelled request
 * or a different account is dropped.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Parsed form of the server usage reply. The three nullable month counts stay null unless the
    /// reply flags them as available and each is a non-negative integer (see OptionalCount).
    /// </summary>
    private sealed record UsageStatSnapshot(
        string WeekStart,
        long ImageCount,
        long TextCount,
        long SuccessfulTasks,
        long MonthImages,
        string RecordedSince,
        long? MonthImageCalls,
        long? MonthImageSuccess,
        long? MonthImageFailed);

    /// <summary>
    /// Row shape for usage entries; the local ledger path fills it from completed rows, while the
    /// server path passes an empty array.
    /// </summary>
    public sealed record UsageDisplayRow(string TaskName, string CompletedText, long ImageCount, long TextCount);
    /// <summary>
    /// One entry of the merged carousel; KindLabel is the news item's own label, or the fixed
    /// finance label for finance items.
    /// </summary>
    private sealed record HotFeedRow(string KindLabel, string Title, string Url, string SourceTime);
    /// <summary>
    /// SecId defaults to empty for rows built without it and is handed to the trend window when a
    /// tile is clicked.
    /// </summary>
    public sealed record MarketRow(string Name, string ValueText, string ChangeText, string Detail, Brush ChangeBrush, string SecId = "");
    /// <summary>
    /// Per-source refresh state; one instance each for weather, news, finance, local usage and
    /// market.
    /// </summary>
    private sealed class Section
    {
        // Serializes refreshes of one source at a time while distinct sources run
        // independently.  The stored CTS cancels the running request for that source.
        public SemaphoreSlim Gate { get; } = new(1, 1);
        /// <summary>
        /// The linked token source of the refresh now running for this source. StopSession cancels
        /// it, and RunSectionAsync clears it only while it still points at its own request.
        /// </summary>
        public CancellationTokenSource? Request { get; set; }
        /// <summary>
        /// Set when a refresh actually starts, and OnTick measures each cadence from it. Resetting
        /// it to MinValue at session start makes every source due on the first tick.
        /// </summary>
        public DateTimeOffset AttemptedAt { get; set; } = DateTimeOffset.MinValue;
    }

    private DashboardFeedService? _feeds;
    private DashboardFeedService.WeatherFeed? _weatherNow;   // 今日天气（点击预报行时用）
    private DashboardMarketService? _marketFeed;
    /// <summary>
    /// Session-wide cancellation; every section request is linked to it, so cancelling it in
    /// StopSession aborts all sources at once.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Account identity captured at session start; comparing it with the live identity is how an
    /// account switch is detected.
    /// </summary>
    private string? _identity;
    /// <summary>
    /// Callbacks capture this value before awaiting. StartSession and StopSession both increment
    /// it, so a request begun under generation 3 is ignored once the view stops (4) or restarts
    /// (5).
    /// </summary>
    private long _generation;   // monotonically invalidates every callback from an older logical session
    /// <summary>
    /// Incremented each time an auto-detected city is saved. A weather run captured under an older
    /// revision aborts through stillValid, or drops a result whose city differs from the saved one.
    /// </summary>
    private long _weatherRevision;
    private bool _active;
    /// <summary>
    /// Beijing date the countdown was last computed for; OnTick recomputes it when the date rolls
    /// over.
    /// </summary>
    private DateTime _calendarDate;
    private readonly Section _weather = new(), _news = new(), _finance = new(), _local = new(), _market = new();
    private DashboardPreferences _preferences = new();
    /// <summary>
    /// Location note shown in the weather status line; replaced by the note returned from location
    /// detection.
    /// </summary>
    private string _locationNote = "自动定位";

    // Latest successfully parsed data only. Only local settings are persisted; feed data is runtime only.
    private IReadOnlyList<DashboardFeedService.NewsItem>? _newsPending;
    private IReadOnlyList<DashboardFeedService.NewsItem>? _financePending;
    private DateTimeOffset? _newsRefreshedAt;
    private DateTimeOffset? _financeRefreshedAt;
    /// <summary>
    /// Rows per carousel page; 12 merged rows make 3 pages.
    /// </summary>
    private const int HotFeedLimit = 5;
    private IReadOnlyList<HotFeedRow>? _hotFeedAll;
    /// <summary>
    /// May go negative or past the last page through the buttons or the timer; ShowHotFeedPage
    /// wraps it back into range.
    /// </summary>
    private int _hotFeedPage;
    private DispatcherTimer? _hotFeedTimer;
    // 大盘行情跑马灯：按页轮播，换页时滑出后淡入。
    private int _tickerPageIndex;
    /// <summary>
    /// One preformatted string per ticker page, rebuilt on every successful market fetch.
    /// </summary>
    private readonly List<string> _tickerPages = [];
    private DispatcherTimer? _tickerPageTimer;
    private string? _serverBirthday;   // 服务端生日 YYYY-MM-DD（农历以 L 开头）

    /// <summary>
    /// Only wires Loaded and Unloaded. Services, preferences and timers are created per session in
    /// StartSession, not here.
    /// </summary>
    public DashboardView(KernelClient kernel, Action reconnect)
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public void SetKernel(KernelClient kernel) { }

    /// <summary>
    /// The _active guard keeps a repeated Loaded without an Unloaded from starting a second
    /// session. The first refresh passes wait=true, so it queues behind any gate rather than
    /// skipping.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_active) return;
        StartSession();
        await RefreshAllAsync(true);
    }

    /// <summary>
    /// The generation is bumped first so anything still awaiting from the previous session fails
    /// Current before new state is installed. Preferences, services and the token source are then
    /// created for the identity read here.
    /// </summary>
    private void StartSession()
    {
        _active = true;
        _generation++;
        _identity = DashboardPreferences.CurrentIdentity();
        _preferences = DashboardPreferences.Load(_identity, out string? warning);
        _lifetime = new CancellationTokenSource();
        _feeds = new DashboardFeedService();
        _marketFeed = new DashboardMarketService();
        // Resets the cadence clock so the first tick treats every source as due.
        foreach (var section in Sections()) section.AttemptedAt = DateTimeOffset.MinValue;
        // A load warning from the preferences store is shown; otherwise the action status is
        // cleared.
        TxtActionStatus.Text = warning ?? "";
        ClearFeeds();
        UpdateCalendar();
        // A 30-second timer only polls; each source decides in OnTick whether its own interval has
        // passed.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>
    /// Fixed order used to reset cadence clocks and to cancel running requests.
    /// </summary>
    private IEnumerable<Section> Sections() => [_weather, _news, _finance, _local, _market];

    /// <summary>
    /// Clears the flag and bumps the generation first so in-flight callbacks fail Current. It then
    /// stops the timers, cancels the session token and each section request, and only then disposes
    /// the services those requests were using.
    /// </summary>
    private void StopSession()
    {
        _active = false;
        _generation++;
        if (_timer is not null)
        {
            _timer.Stop();
            _timer.Tick -= OnTick;
            _timer = null;
        }
        _tickerPageTimer?.Stop();
        _tickerPageTimer = null;
        _hotFeedTimer?.Stop(); _hotFeedTimer = null;
        _hotFeedAll = null; _hotFeedPage = 0;
        // Cancelling before disposal lets awaiting requests see the cancellation; RunSectionAsync
        // then skips its status message because Current is already false.
        _lifetime?.Cancel();
        foreach (var section in Sections()) section.Request?.Cancel();
        _feeds?.Dispose();
        _feeds = null;
        _marketFeed?.Dispose();
        _marketFeed = null;
        _lifetime?.Dispose();
        _lifetime = null;
        // Preferences fall back to defaults so nothing from the departing account carries over.
        _preferences = new();
        _identity = null;
        // Never show one account's cached data after switching or signing out.
        TxtTodayImages.Text = TxtImages.Text = TxtTexts.Text = TxtMonthImages.Text = TxtNextHoliday.Text = "—";
        TxtNextHolidayLabel.Text = "下一个节日";
        ClearFeeds();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => StopSession();

    /// <summary>
    /// All four conditions must hold. Identity is compared with the live account, not only the
    /// stored one, so an account change in the middle of a request invalidates it before
    /// EnsureIdentity restarts the session.
    /// </summary>
    private bool Current(long generation, string identity, CancellationToken token)
        => _active && !token.IsCancellationRequested && generation == _generation
           && string.Equals(identity, DashboardPreferences.CurrentIdentity(), StringComparison.Ordinal);

    /// <summary>
    /// Returns false only when no session is active. On an account change it runs a full stop and
    /// start, which bumps the generation twice and loads the new account's preferences, then
    /// returns true.
    /// </summary>
    private bool EnsureIdentity()
    {
        if (!_active) return false;
        if (!string.Equals(_identity, DashboardPreferences.CurrentIdentity(), StringComparison.Ordinal))
        {
            StopSession();
            StartSession();
        }
        return true;
    }

    /// <summary>
    /// Drops the pending feed lists and carousel state so RenderHotFeed cannot merge items from an
    /// earlier session. The oil chip stays hidden until the next market snapshot arrives.
    /// </summary>
    private void ClearFeeds()
    {
        WeatherList.ItemsSource = NewsList.ItemsSource = null;
        _newsPending = _financePending = null; _newsRefreshedAt = _financeRefreshedAt = null;
        _hotFeedAll = null; _hotFeedPage = 0;
        _hotFeedTimer?.Stop();
        MarketList.ItemsSource = SectorUpList.ItemsSource = SectorDownList.ItemsSource = null;
        TxtWeatherTemperature.Text = "—"; TxtWeatherToday.Text = "";
        TxtWeatherStatus.Text = "正在按网络位置自动定位城市…"; TxtNewsStatus.Text = "尚未获取公开源。"; TxtMarketStatus.Text = "尚未获取行情。";
        OilChip.Visibility = Visibility.Collapsed; OilChip.ToolTip = null; TxtOil92.Text = "92# —"; TxtOil95.Text = "95# —"; TxtOilRegion.Text = "";
    }

    /// <summary>
    /// Each source compares the time since its last attempt with its interval. With
    /// FeedRefreshMinutes at 10, a news attempt at 12:00 is due again on the first tick at or after
    /// 12:10. Refreshes here use wait=false, so a source that is still busy is skipped rather than
    /// queued.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        if (!EnsureIdentity()) return;
        if (_calendarDate != DashboardCalendar.BeijingNow.Date) UpdateCalendar();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Per-source cadence; 天气只在实时时段内自动刷新。
        List<Task> work = [];
        // Weather refreshes automatically only inside the live window; outside it the cached
        // forecast stays on screen.
        if (DashboardFeedService.WeatherLiveWindow(DashboardCalendar.BeijingNow) && now - _weather.AttemptedAt >= TimeSpan.FromMinutes(_preferences.WeatherRefreshMinutes)) work.Add(RefreshWeatherAsync());
        if (now - _news.AttemptedAt >= TimeSpan.FromMinutes(_preferences.FeedRefreshMinutes)) work.Add(RefreshNewsAsync(false));
        if (now - _finance.AttemptedAt >= TimeSpan.FromMinutes(_preferences.FeedRefreshMinutes)) work.Add(RefreshNewsAsync(true));
        if (now - _market.AttemptedAt >= TimeSpan.FromMinutes(_preferences.FeedRefreshMinutes)) work.Add(RefreshMarketAsync());
        // 统计数字仍保持独立冷却，减少本机统计访问。
        if (now - _local.AttemptedAt >= TimeSpan.FromMinutes(1)) work.Add(RefreshLocalAsync());
        // 等待全部，捕获任何遗漏的异常（如只 await 了第一个 Task）。
        await Task.WhenAll(work);
    }

    /// <summary>
    /// Public entry point; it does not wait on gates, so any source already running is skipped.
    /// </summary>
    public Task RefreshAsync() => RefreshAllAsync();

    /// <summary>
    /// Refreshes every section together with the server birthday lookup, which runs outside the
    /// section machinery and has no gate or timeout of its own.
    /// </summary>
    private async Task RefreshAllAsync(bool wait = false)
    {
        if (!EnsureIdentity()) return;
        UpdateCalendar();
        await Task.WhenAll(RefreshWeatherAsync(wait), RefreshNewsAsync(false, wait), RefreshNewsAsync(true, wait), RefreshMarketAsync(wait), RefreshLocalAsync(wait), RefreshServerBirthdayAsync());
    }

    /// <summary>
    /// Common wrapper for a section refresh. It captures the generation, identity and session token
    /// before waiting on the gate, so a session change during the wait is caught by Current. With
    /// wait=true it queues on the gate; otherwise it tries once and returns if busy. stillValid
    /// lets a caller abort when its own state has moved on.
    /// </summary>
    private async Task RunSectionAsync(Section section, TimeSpan timeout, TextBlock status,
        Func<long, string, CancellationToken, Task> action, bool wait, Func<bool>? stillValid = null)
    {
        // With no active session there is no token to link to, so nothing runs.
        if (!_active || _lifetime is null) return;
        long generation = _generation;
        string identity = _identity!;
        CancellationToken lifetime = _lifetime.Token;
        bool entered = false;
        CancellationTokenSource? request = null;
        try
        {
            // Each visible source has an independent gate, so 资讯, 财经, 行情 and
            // 天气 refresh without blocking one another.
            if (wait) { await section.Gate.WaitAsync(lifetime); entered = true; }
            else entered = await section.Gate.WaitAsync(0, lifetime);
            // A busy gate, a stale session or a failed stillValid check all return quietly; the
            // finally block releases the gate only if it was acquired.
            if (!entered || !Current(generation, identity, lifetime) || stillValid?.Invoke() == false) return;
            // The linked source fires on either session cancellation or the per-source timeout.
            request = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            request.CancelAfter(timeout);
            section.Request = request;
            // The attempt time is recorded only after the checks pass, so skipped attempts do not
            // delay the cadence. A failed attempt still counts, so automatic retry waits a full
            // interval.
            section.AttemptedAt = DateTimeOffset.UtcNow;
            status.Text = "正在获取…";
            await action(generation, identity, request.Token);
        }
        catch (OperationCanceledException)
        {
            if (Current(generation, identity, lifetime) && (stillValid?.Invoke() ?? true))
                status.Text = "此次刷新已取消或超时；没有新的可用数据，请重试。";
        }
        catch (Exception ex)
        {
            if (Current(generation, identity, lifetime) && (stillValid?.Invoke() ?? true))
            {
                status.Text = FriendlyError(ex);
                AppLog.Exception("dashboard-public-feed", ex);
            }
        }
        finally
        {
            // Clears the slot only if it still holds this run's request, then disposes the
            // request.
            if (ReferenceEquals(section.Request, request)) section.Request = null;
            request?.Dispose();
            // Releases only what was taken. WaitAsync(0) on a busy gate leaves entered false.
            if (entered) section.Gate.Release();
        }
    }

    /// <summary>
    /// Order: clear the display, use the cache if allowed, auto-detect a city if none is saved,
    /// then fetch. If a saved city returns bad data, the city is re-detected once. Any other
    /// non-cancel failure falls back to the cache when one exists.
    /// </summary>
    private Task RefreshWeatherAsync(bool wait = false)
    {
        // Captured before the gate. If a concurrent run saves a new city meanwhile, stillValid
        // turns false and this run aborts.
        long revision = _weatherRevision;
        // Capture the producer before awaiting its section gate, so stop/restart or a late
        // old request can never use the next session's client or overwrite its status.
        DashboardFeedService? feeds = _feeds;
        return RunSectionAsync(_weather, TimeSpan.FromSeconds(30), TxtWeatherStatus, async (generation, identity, token) =>
        {
            WeatherList.ItemsSource = null;
            TxtWeatherTemperature.Text = "—"; TxtWeatherToday.Text = "";
            // An empty city code means no saved city, which triggers IP-based detection below.
            string cityToUse = _preferences.CityCode;
            DateTimeOffset now = DashboardCalendar.BeijingNow;
            DashboardFeedService.WeatherCacheEntry? cached = DashboardFeedService.TryLoadWeatherCache(cityToUse);
            // 实时时段外显示最近一次缓存；实时时段内缓存须属于当天且未超过 TTL 才直接使用。
            bool cacheFresh = cached is not null
                              && cached.Feed.Days.Count > 0
                              && cached.Feed.Days[0].Date == now.Date
                              && (now - cached.SavedAt) < DashboardFeedService.WeatherCacheTtl;
            // The cache is used when it is fresh, or unconditionally outside the live window.
            // Inside the window, a cache from an earlier day or older than the TTL is bypassed and
            // a live fetch is made.
            if (cached is not null && (cacheFresh || !DashboardFeedService.WeatherLiveWindow(now)))
            {
                ShowWeather(cached.Feed, cached.SavedAt, fromCache: "缓存");
                return;
            }
            // 未保存城市：按 IP 自动定位。城市只保存在当前账号的本机偏好中。
            if (cityToUse.Length == 0)
            {
                TxtWeatherStatus.Text = "正在按网络位置自动定位城市…";
                // ConfigureAwait(true) resumes on the UI thread, because the following lines
                // update controls and preferences.
                var loc = await feeds!.DetectLocationAsync(token).ConfigureAwait(true);
                if (!Current(generation, identity, token)) return;
                if (loc is null)
                {
                    TxtWeatherStatus.Text = "自动定位未识别到城市（可能是网络受限）；请稍后重试。";
                    return;
                }
                cityToUse = loc.City.Code;
                _preferences.CityCode = cityToUse;
                _locationNote = loc.Note;
                // Bumping the revision makes any older weather run that is still pending drop a
                // result for a different city.
                _weatherRevision++;
                SavePreferences();
            }
            DashboardFeedService.WeatherFeed result;
            try
            {
                try { result = await feeds!.GetWeatherAsync(cityToUse, token); }
                catch (InvalidDataException) when (_preferences.CityCode.Length > 0)
                {
                    TxtWeatherStatus.Text = "原城市数据不可用，正在重新自动定位…";
                    _preferences.CityCode = "";
                    var loc = await feeds!.DetectLocationAsync(token).ConfigureAwait(true);
                    // Rethrows the original data error; the outer catch then shows the cache if
                    // there is one, or RunSectionAsync reports the message.
                    if (!Current(generation, identity, token) || loc is null) throw;
                    cityToUse = loc.City.Code;
                    _preferences.CityCode = cityToUse;
                    _locationNote = loc.Note;
                    _weatherRevision++;
                    SavePreferences();
                    result = await feeds!.GetWeatherAsync(cityToUse, token);
                }
            }
            catch (Exception) when (cached is not null && !token.IsCancellationRequested)
            { ShowWeather(cached.Feed, cached.SavedAt, fromCache: "兜底"); return; }
            // Drops the result if the session moved on, or if the revision changed and the result
            // is for another city. A result for the currently saved city is kept even after a
            // revision change.
            if (!Current(generation, identity, token) || (revision != _weatherRevision && result.CityCode != _preferences.CityCode)) return;
            // The live result is cached before display, so the next run inside the TTL can skip
            // the network.
            DashboardFeedService.SaveWeatherCache(result, DateTimeOffset.UtcNow);
            ShowWeather(result, DateTimeOffset.UtcNow);
        }, wait,
        stillValid: () => revision == _weatherRevision);
    }

    /// <summary>
    /// Reads Days[0] as today's entry. fromCache is empty for live data; "缓存" gives the
    /// scheduled-cache note, and any other value gives the fallback note saying the live source was
    /// unreachable.
    /// </summary>
    private void ShowWeather(DashboardFeedService.WeatherFeed result, DateTimeOffset fetchedAt, string fromCache = "")
    {
        _weatherNow = result;
        WeatherList.ItemsSource = result.Days;
        var today = result.Days[0];
        TxtWeatherTemperature.Text = TemperatureHeadline(today.Temperature);
        TxtWeatherTemperature.ToolTip = today.Temperature;   // 悬浮看原始完整文本
        TxtWeatherToday.Text = $"{result.CityName} · {today.Condition} · {today.Wind}";
        string why = fromCache.Length == 0 ? "" : (fromCache == "缓存" ? $"\n缓存：{BeijingTime(fetchedAt)} 抓取（17:00 后不实时更新）" : $"\n未能连上公开源，显示 {BeijingTime(fetchedAt)} 抓取的缓存");
        TxtWeatherStatus.Text = $"{result.CityName} · {(_locationNote.Length == 0 ? "自动定位" : _locationNote)} · 中国天气网\n预报发布：{BeijingTime(result.PublishedAt)} · 获取：{BeijingTime(result.RefreshedAt)}{why}";
    }

    /// <summary>
    /// For input without digits: text longer than 8 characters is cut to its first 8; shorter text
    /// is returned as is; null gives "—".
    /// </summary>
    private static string TemperatureHeadline(string raw)
    {
        // Web text: "-5~5℃"; API next days may be "29°～19°". Extract the first integer.
        var m = Regex.Match(raw ?? "", @"-?\d+");
        if (m.Success) return m.Value + "℃";
        return raw is { Length: > 8 } ? raw[..8] : raw ?? "—";
    }

    /// <summary>
    /// News and finance have separate sections and gates but share one status line and one
    /// carousel. Plain news asks for extra items because SelectPublicNews removes some of them.
    /// </summary>
    private Task RefreshNewsAsync(bool finance, bool wait = false)
    {
        DashboardFeedService? feeds = _feeds;
        return RunSectionAsync(finance ? _finance : _news, TimeSpan.FromSeconds(17),
            TxtNewsStatus, async (generation, identity, token) =>
        {
            var result = finance ? await feeds!.GetNewsAsync(finance: true, token) : await feeds!.GetNewsAsync(finance: false, token, moreForFiltering: true);
            if (!Current(generation, identity, token)) return;
            var data = finance ? result.Items : SelectPublicNews(result.Items);
            // An empty result after filtering is reported as a data error with its own message.
            // The previous list of that kind stays in the carousel.
            if (data.Count == 0) throw new InvalidDataException("公开资讯暂未返回可显示内容，请稍后重试。");
            if (finance) { _financePending = data; _financeRefreshedAt = result.RefreshedAt; }
            else { _newsPending = data; _newsRefreshedAt = result.RefreshedAt; }
            // Re-merges both kinds and jumps back to the first page whenever either kind updates.
            RenderHotFeed();
        }, wait);
    }

    /// <summary>
    /// 资讯和财经合并成一批轮播（两类交替混排）；只有一类可用时只显示该类。
    /// </summary>
    private void RenderHotFeed()
    {
        var news = _newsPending;
        var finance = _financePending;
        if (news is null || news.Count == 0) { if (finance is null || finance.Count == 0) return; }
        var merged = new List<HotFeedRow>((news?.Count ?? 0) + (finance?.Count ?? 0));
        int ni = 0, fi = 0;
        while (ni < (news?.Count ?? 0) || fi < (finance?.Count ?? 0))
        {
            if (ni < (news?.Count ?? 0)) { var n = news![ni++]; merged.Add(new HotFeedRow(n.KindLabel, n.Title, n.Url, n.SourceTime)); }
            if (fi < (finance?.Count ?? 0)) { var f = finance![fi++]; merged.Add(new HotFeedRow("财经", f.Title, f.Url, f.SourceTime)); }
        }
        _hotFeedAll = merged;
        _hotFeedPage = 0;
        ShowHotFeedPage();
        // 自动轮播：多于一页时每10秒翻一页；只有一页时不计时。
        EnsureHotFeedTimer();
    }

    private void ShowHotFeedPage()
    {
        var all = _hotFeedAll;
        if (all is null || all.Count == 0) return;
        // 12 rows with a limit of 5 give 3 pages. The double modulo wraps page -1 to 2 and page 3
        // to 0.
        int pages = Math.Max(1, (int)Math.Ceiling(all.Count / (double)HotFeedLimit));
        _hotFeedPage = ((_hotFeedPage % pages) + pages) % pages;
        NewsList.ItemsSource = all.Skip(_hotFeedPage * HotFeedLimit).Take(HotFeedLimit).ToArray();
        var sources = new List<string>();
        if (_newsRefreshedAt is { } nr) sources.Add("资讯更新 " + BeijingTime(nr));
        if (_financeRefreshedAt is { } fr) sources.Add("财经更新 " + BeijingTime(fr));
        // The status line lists the refresh time of each kind that has data, overwriting the
        // in-progress text from RunSectionAsync.
        TxtNewsStatus.Text = string.Join(" · ", sources);
        TxtNewsPage.Text = $"{_hotFeedPage + 1}/{pages}";
        bool more = pages > 1;
        // The buttons are enabled only when there is a second page to move to.
        BtnNewsPrev.IsEnabled = more; BtnNewsNext.IsEnabled = more;
    }

    /// <summary>
    /// One timer is created and reused. It runs only when there is more than one page, and removing
    /// the handler before adding it keeps exactly one subscription.
    /// </summary>
    private void EnsureHotFeedTimer()
    {
        var all = _hotFeedAll;
        if (all is null || all.Count <= HotFeedLimit) { _hotFeedTimer?.Stop(); return; }
        _hotFeedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _hotFeedTimer.Tick -= FlipHotFeedPage;   // 防止订阅多次
        _hotFeedTimer.Tick += FlipHotFeedPage;
        _hotFeedTimer.Start();
    }

    /// <summary>
    /// Ignored for a single page. The timer is restarted so the next automatic flip comes a full 10
    /// seconds after a manual one.
    /// </summary>
    private void ChangeHotFeedPage(int delta)
    {
        var all = _hotFeedAll;
        if (all is null || all.Count <= HotFeedLimit) return;
        _hotFeedPage += delta;
        ShowHotFeedPage();
        _hotFeedTimer?.Stop(); _hotFeedTimer?.Start();   // 手翻后重新计时
    }

    private void BtnNewsPrev_Click(object sender, RoutedEventArgs e) => ChangeHotFeedPage(-1);
    private void BtnNewsNext_Click(object sender, RoutedEventArgs e) => ChangeHotFeedPage(1);

    /// <summary>轮播定时器：翻到下一页（最后一页后回到第1页）。</summary>
    private void FlipHotFeedPage(object? sender, EventArgs e)
    {
        var all = _hotFeedAll;
        if (all is null || all.Count <= HotFeedLimit) return;
        _hotFeedPage++;        // ShowHotFeedPage 内部按页数取模回绕
        ShowHotFeedPage();
    }

    /// <summary>新闻区滚轮：自行滚动列表，不再冒泡到外层。</summary>
    private void FeedScroll_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        double next = sv.VerticalOffset - e.Delta / 3.0;   // Delta 120 ≈ 40px，约两行
        // Clamped to the scrollable range so fast wheel movement cannot go past either end.
        if (next < 0) next = 0; else if (next > sv.ScrollableHeight) next = sv.ScrollableHeight;
        sv.ScrollToVerticalOffset(next);
        e.Handled = true;
    }

    // 涨跌颜色用中国习俗：红涨绿跌。
    private Task RefreshMarketAsync(bool wait = false)
    {
        DashboardMarketService? market = _marketFeed;
        return RunSectionAsync(_market, TimeSpan.FromSeconds(20), TxtMarketStatus, async (generation, identity, token) =>
        {
            MarketList.ItemsSource = null;
            SectorUpList.ItemsSource = SectorDownList.ItemsSource = null;
            TxtMarketTicker.Inlines.Clear();
            var snapshot = await market!.GetAsync(token).ConfigureAwait(true);
            if (!Current(generation, identity, token)) return;
            ApplyOil(snapshot.Oil);
            MarketList.ItemsSource = snapshot.Indices.Select(QuoteRow).ToArray();
            SectorUpList.ItemsSource = snapshot.Gainers.Take(20).Select(SectorRow).ToArray();
            SectorDownList.ItemsSource = snapshot.Losers.Take(20).Select(SectorRow).ToArray();
            BuildTickerPages(snapshot);
            // The status line says when the sector lists are empty, so a snapshot that has only
            // indices is not mistaken for a failure.
            TxtMarketStatus.Text = snapshot.Gainers.Count == 0 && snapshot.Losers.Count == 0
                ? "公开行情 · 获取：" + BeijingTime(snapshot.RefreshedAt) + " · 板块榜暂不可用，仅显示指数 · 不构成投资建议"
                : "公开行情 · 获取：" + BeijingTime(snapshot.RefreshedAt) + " · 仅作参考，不构成投资建议";
        }, wait);
    }

    /// <summary>顶部胶囊油价：有效数据才显示 92/95 今日挂牌价，否则保留胶囊并说明。</summary>
    private void ApplyOil(OilQuote? oil)
    {
        OilChip.Visibility = Visibility.Visible;
        if (oil is null || !oil.Valid)
        {
            TxtOil92.Text = "92# —";
            TxtOil95.Text = "95# —";
            TxtOilRegion.Text = "暂不可用";
            OilChip.ToolTip = "当地今日油价暂未取到（油价源未返回有效数据）；不影响上方的行情与其它统计，稍后刷新会重试。";
            return;
        }
        TxtOil92.Text = "92# " + oil.Petrol92Text;
        TxtOil95.Text = "95# " + oil.Petrol95Text;
        TxtOilRegion.Text = oil.Province;
        // Tooltip lines run from header to prices, then optional 98 and diesel, the adjustment
        // date, the fetch time and a disclaimer.
        var tip = new System.Collections.Generic.List<string>
        {
            oil.Province + " · 今日油价（元/升）",
            "92# 汽油 " + oil.Petrol92Text,
            "95# 汽油 " + oil.Petrol95Text,
        };
        if (oil.HasPetrol98) tip.Add("98# 汽油 " + oil.Petrol98Text);
        if (oil.HasDiesel0) tip.Add("0# 柴油 " + oil.Diesel0Text);
        if (oil.UpdateDate.Length > 0) tip.Add("本轮调价日 " + oil.UpdateDate);
        tip.Add("获取：" + BeijingTime(oil.RefreshedAt));
        tip.Add("公开油价数据，仅供参考；各加油站可能有优惠，以现场挂牌价为准。");
        OilChip.ToolTip = string.Join("\n", tip);
    }

    /// <summary>把行情数据组装成跑马灯分页：指数每页4项，领涨/领跌每页5项。</summary>
    private void BuildTickerPages(MarketSnapshot snapshot)
    {
        _tickerPages.Clear();
        for (int i = 0; i < snapshot.Indices.Count; i += 4)
            _tickerPages.Add(string.Join("    ", snapshot.Indices.Skip(i).Take(4)
                .Select(q => $"{q.Name} {q.ValueText} {q.ChangeText}")));
        if (snapshot.Gainers.Count > 0)
            for (int i = 0; i < snapshot.Gainers.Count; i += 5)
                _tickerPages.Add("领涨  " + string.Join("    ", snapshot.Gainers.Skip(i).Take(5)
                    .Select(s => $"{s.Name} {s.ChangeText}")));
        if (snapshot.Losers.Count > 0)
            for (int i = 0; i < snapshot.Losers.Count; i += 5)
                _tickerPages.Add("领跌  " + string.Join("    ", snapshot.Losers.Skip(i).Take(5)
                    .Select(s => $"{s.Name} {s.ChangeText}")));
        // A rebuild always restarts on page one. The flip timer runs only when there is more than
        // one page.
        _tickerPageIndex = 0;
        ShowTickerPage();
        if (_tickerPages.Count > 1)
        {
            _tickerPageTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _tickerPageTimer.Tick -= FlipTickerPage;   // 防止订阅多次
            _tickerPageTimer.Tick += FlipTickerPage;
            _tickerPageTimer.Start();
        }
        else _tickerPageTimer?.Stop();
    }

    /// <summary>
    /// The index is wrapped again here so a stale index left from a longer page list cannot go out
    /// of range.
    /// </summary>
    private void ShowTickerPage()
    {
        if (_tickerPages.Count == 0) { TxtMarketTicker.Inlines.Clear(); return; }
        string page = _tickerPages[((_tickerPageIndex % _tickerPages.Count) + _tickerPages.Count) % _tickerPages.Count];
        TxtMarketTicker.Inlines.Clear();
        AddTickerColored(page);
    }

    /// <summary>着色追加：带正负号的百分比按涨跌上色，其余文字用次要色。</summary>
    private void AddTickerColored(string text)
    {
        // Falls back to gray when the theme resource is missing.
        if (TryFindResource("TechSubText") is not Brush mute) mute = System.Windows.Media.Brushes.Gray;
        var red = new SolidColorBrush(Color.FromRgb(0xE5, 0x32, 0x2D));
        var green = new SolidColorBrush(Color.FromRgb(0x1F, 0xB9, 0x6B));
        // Only signed percentages are colored. In "X 3000 +1.25%" the "+1.25%" run is red and the
        // rest muted; an unsigned "1.25%" stays muted.
        var matches = Regex.Matches(text, @"[+-]\d+(?:\.\d+)?%");
        int pos = 0;
        foreach (Match m in matches)
        {
            // Text between matches keeps its order as muted runs, so the whole page string is
            // rendered with nothing dropped.
            if (m.Index > pos) TxtMarketTicker.Inlines.Add(new Run(text[pos..m.Index]) { Foreground = mute });
            TxtMarketTicker.Inlines.Add(new Run(m.Value)
            {
                Foreground = m.Value.StartsWith('-') ? green : red,
                FontWeight = FontWeights.SemiBold,
            });
            pos = m.Index + m.Length;
        }
        if (pos < text.Length) TxtMarketTicker.Inlines.Add(new Run(text[pos..]) { Foreground = mute });
    }

    /// <summary>换页动画：向上滑出→替换内容→淡入。</summary>
    private void FlipTickerPage(object? sender, EventArgs e)
    {
        // Does nothing once the session has stopped or when there are no pages.
        if (!_active || _tickerPages.Count == 0) return;
        _tickerPageIndex = (_tickerPageIndex + 1) % _tickerPages.Count;
        var animOut = new DoubleAnimation(2, -18, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // When the slide-out ends, the Top animation is removed so the local value of 0 applies
        // again. The text is then swapped and faded in.
        animOut.Completed += (_, _) =>
        {
            TxtMarketTicker.BeginAnimation(Canvas.TopProperty, null);
            Canvas.SetTop(TxtMarketTicker, 0);
            ShowTickerPage();
            TxtMarketTicker.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        };
        TxtMarketTicker.BeginAnimation(Canvas.TopProperty, animOut);
    }

    // 红涨绿跌
    private static Brush TrendBrush(bool up) => up ? new SolidColorBrush(Color.FromRgb(0xE5, 0x32, 0x2D)) : new SolidColorBrush(Color.FromRgb(0x1F, 0xB9, 0x6B));
    /// <summary>
    /// Index tile row; the detail line joins the group name with the absolute change.
    /// </summary>
    private static MarketRow QuoteRow(MarketQuote quote) => new(quote.Name, quote.ValueText, quote.ChangeText,
        quote.Group + " · 涨跌 " + quote.AmountText, TrendBrush(quote.Up), quote.SecId);

    /// <summary>
    /// Sector rows carry no value or detail text, only the name, change and trend color.
    /// </summary>
    private static MarketRow SectorRow(SectorQuote sector) =>
        new(sector.Name, "", sector.ChangeText, "", TrendBrush(sector.Up), sector.SecId);

    /// <summary>点行情卡片 → 该标的当日分时走势小窗。</summary>
    private void MarketTile_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not MarketRow row) return;
        e.Handled = true;   // 不冒泡到首页（避免触发任何父级点击）
        var win = new MarketTrendWindow(row.Name, row.SecId) { Owner = Window.GetWindow(this) };
        win.Show();
    }

    /// <summary>
    /// Server statistics come first. If there is no session token, the reply does not parse, or any
    /// non-cancel error occurs, the code falls through to the local ledger. Cancellation is
    /// rethrown so RunSectionAsync reports it.
    /// </summary>
    private Task RefreshLocalAsync(bool wait = false)
    {
        return RunSectionAsync(_local, TimeSpan.FromSeconds(10), TxtUsageStatus, async (generation, identity, token) =>
        {
            TxtTodayImages.Text = TxtImages.Text = TxtTexts.Text = TxtMonthImages.Text = "—";
            TxtTodayImages.ToolTip = "登录后显示今日作图统计。";
            // A null identity means no signed-in account, so only the placeholder values are
            // shown.
            if (identity is null)
            {
                TxtUsageStatus.Text = "登录后显示调用统计。";
                return;
            }
            string? sessionToken = App.CurrentUser?.SessionToken;
            bool usedServer = false;
            if (!string.IsNullOrWhiteSpace(sessionToken))
            {
                try
                {
                    using JsonDocument doc = await OnlineApi.GetMyUsageStatAsync(sessionToken, token);
                    var stat = ParseUsageStat(doc);
                    if (stat is not null)
                    {
                        // The week start is read as Beijing midnight so it matches the week check
                        // in ApplyUsageSnapshot. A recorded-since value of at least 10 characters
                        // has its space turned into "T" and a +08:00 offset added; anything
                        // shorter becomes now. A malformed value throws and triggers the local
                        // fallback.
                        var weekStart = DateTimeOffset.Parse(stat.WeekStart + "T00:00:00+08:00", CultureInfo.InvariantCulture);
                        var recordedSince = stat.RecordedSince.Length >= 10
                            ? DateTimeOffset.Parse(stat.RecordedSince.Replace(' ', 'T') + "+08:00", CultureInfo.InvariantCulture)
                            : DateTimeOffset.Now;
                        // When call statistics load, the week's multimodal total replaces the text
                        // count in the display.
                        long? weekMultimodal = null;
                        try
                        {
                            // A failure here is only logged; the weekly numbers from the main
                            // reply are still applied.
                            var calls = await CallStatService.LoadAsync(sessionToken, token);
                            if (calls is not null)
                            {
                                weekMultimodal = calls.WeekDays.Sum(day => day.Multimodal);
                                TxtTodayImages.Text = calls.ImageSuccessToday.ToString(CultureInfo.InvariantCulture);
                                TxtTodayImages.ToolTip = $"今日作图成功 {calls.ImageSuccessToday} 次；云端统计，北京时间自然日，跨设备累计。";
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { AppLog.Exception("my-call-stat", ex); }
                        if (!Current(generation, identity, token)) return;
                        // This call throws ArgumentException if the server week is not the current
                        // Beijing week. The outer catch logs it and the local ledger is used
                        // instead.
                        ApplyUsageSnapshot(generation, identity, weekStart, recordedSince,
                            stat.ImageCount, stat.TextCount, stat.SuccessfulTasks,
                            Array.Empty<UsageDisplayRow>(), true, weekMultimodal);
                        if (!Current(generation, identity, token)) return;
                        TxtMonthImages.Text = stat.MonthImageCalls?.ToString(CultureInfo.InvariantCulture) ?? "—";
                        TxtMonthImages.ToolTip = stat.MonthImageCalls.HasValue
                            ? $"当前账号本月作图调用 {stat.MonthImageCalls} 次；云端统计，北京时间自然月，跨设备累计。"
                            : "本月调用统计暂不可用。";
                        usedServer = true;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { AppLog.Exception("my-usage-stat", ex); }
            }
            if (usedServer) return;
            // Ledger reads run on the thread pool. The token stops the waits, not necessarily the
            // reads already started.
            var store = new NativeUsageStore(null);
            var now = DateTimeOffset.UtcNow;
            var usageTask = Task.Run(() => store.GetCurrentWeek(identity, now), token);
            var monthTask = Task.Run(() => store.GetMonthImageTotal(identity, now), token);
            var usage = await usageTask.WaitAsync(token);
            await monthTask.WaitAsync(token);
            // Checked after the await, so a slow read cannot overwrite a newer session or account.
            if (!Current(generation, identity, token)) return;   // 超时任务不能覆盖新账号/新周期
            ApplyUsageSnapshot(generation, identity, usage.WeekStart, usage.RecordedSince,
                usage.ImageCount, usage.TextCount, usage.SuccessfulTasks,
                usage.SuccessfulRows.Select(row => new UsageDisplayRow(LocalizeUsageKind(row.Kind),
                    BeijingTime(row.CompletedAtUtc), row.ImageCount, row.TextCount)).ToArray(), false, null);
            if (!Current(generation, identity, token)) return;
            DateTime beijingToday = DashboardCalendar.BeijingNow.Date;
            // Counts images from rows whose completion time, shifted to UTC+8, falls on today's
            // Beijing date.
            long todayImages = usage.SuccessfulRows
                .Where(r => r.CompletedAtUtc.ToOffset(TimeSpan.FromHours(8)).Date == beijingToday)
                .Sum(r => r.ImageCount);
            TxtTodayImages.Text = todayImages.ToString(CultureInfo.InvariantCulture);
            TxtTodayImages.ToolTip = "服务器模型调用统计暂不可用，暂按本机账本今日（北京时间）成功任务图片张数显示；不含其他电脑的记录。";
            TxtMonthImages.Text = "—";
            TxtMonthImages.ToolTip = "服务器模型调用统计暂不可用。本机图片产出张数不能代替跨设备模型调用次数。";
        }, wait);
    }

    /// <summary>
    /// Returns null when the root is not an object, ok is not true, or week_start is missing or not
    /// a string. Missing or invalid counts become 0 rather than failing.
    /// </summary>
    private static UsageStatSnapshot? ParseUsageStat(JsonDocument? doc)
    {
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        JsonElement root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
        if (!root.TryGetProperty("week_start", out var week) || week.ValueKind != JsonValueKind.String) return null;
        string weekStart = week.GetString() ?? "";
        long imageCount = LongOf(root, "image_count");
        long textCount = LongOf(root, "text_count");
        long successfulTasks = LongOf(root, "successful_tasks");
        long monthImages = LongOf(root, "month_images");
        string recordedSince = root.TryGetProperty("recorded_since", out var since) && since.ValueKind == JsonValueKind.String
            ? since.GetString() ?? ""
            : "";
        return new UsageStatSnapshot(weekStart, imageCount, textCount, successfulTasks, monthImages, recordedSince,
            OptionalCount(root, "month_image_calls"), OptionalCount(root, "month_image_calls_success"), OptionalCount(root, "month_image_calls_failed"));
    }

    /// <summary>
    /// Returns null unless the availability flag is true and the field is a non-negative integer. A
    /// count of -3, a decimal or a missing field all give null.
    /// </summary>
    private static long? OptionalCount(JsonElement root, string name)
    {
        if (!root.TryGetProperty("month_image_calls_available", out var available) || available.ValueKind != JsonValueKind.True
            || !root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out long count) || count < 0)
            return null;
        return count;
    }

    /// <summary>
    /// Missing, non-numeric and non-integer values such as 1.5 give 0, and negatives are clamped to
    /// 0.
    /// </summary>
    private static long LongOf(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long number))
            return 0;
        return Math.Max(0, number);
    }

    /// <summary>
    /// UI thread only, since VerifyAccess throws elsewhere. Without a session the token is already
    /// cancelled. The returned generation and identity are meant to be passed back to
    /// ApplyUsageSnapshot so a stale caller is ignored.
    /// </summary>
    public bool TryGetUsageContext(out long generation, out string? identity, out DateTimeOffset weekStart, out CancellationToken cancellationToken)
    {
        Dispatcher.VerifyAccess();
        generation = _generation;
        identity = _identity;
        weekStart = DashboardCalendar.WeekStart(DashboardCalendar.BeijingNow);
        cancellationToken = _lifetime?.Token ?? new CancellationToken(true);
        return _active && identity is not null && Current(generation, identity, cancellationToken);
    }

    /// <summary>
    /// Returns silently for a stale generation or identity. Throws ArgumentException when the week
    /// start is not the current Beijing week or any count is negative. The text field shows the
    /// multimodal count when one is given, otherwise textCount.
    /// </summary>
    public void ApplyUsageSnapshot(long generation, string? identity, DateTimeOffset weekStart, DateTimeOffset recordedSince,
        long imageCount, long textCount, long successfulTasks, IReadOnlyList<UsageDisplayRow> successfulRows,
        bool fromServer = false, long? weekMultimodal = null)
    {
        Dispatcher.VerifyAccess();
        if (!Current(generation, identity!, CancellationToken.None) || identity is null) return;
        DateTimeOffset currentWeek = DashboardCalendar.WeekStart(DashboardCalendar.BeijingNow);
        if (weekStart != currentWeek || imageCount < 0 || textCount < 0 || successfulTasks < 0)
            throw new ArgumentException("本周统计必须为北京时间周一开始、非负真实成功记录。");
        if (weekMultimodal is < 0)
            throw new ArgumentException("多模态调用次数不能为负。");
        TxtImages.Text = imageCount.ToString(CultureInfo.InvariantCulture);
        TxtTexts.Text = (weekMultimodal ?? textCount).ToString(CultureInfo.InvariantCulture);
        TxtUsageStatus.Text = "";
    }

    // Political, market and macro stories are excluded before display; at most 8 are kept.
    private static IReadOnlyList<DashboardFeedService.NewsItem> SelectPublicNews(IReadOnlyList<DashboardFeedService.NewsItem> items)
    {
        string[] blocked = ["政治", "选举", "政府", "官员", "政党", "外交", "军事", "战争", "冲突", "制裁",
            "政策", "宏观", "股市", "股票", "证券", "基金", "汇率"];
        return items.Where(item => !blocked.Any(keyword => item.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
            item.Summary.Contains(keyword, StringComparison.OrdinalIgnoreCase))).Take(8).ToArray();
    }

    /// <summary>
    /// A case-insensitive match on a page's Kind takes priority and returns that page's title; then
    /// a fixed map applies, and unknown kinds become a generic label.
    /// </summary>
    private static string LocalizeUsageKind(string kind)
    {
        var page = Pages.All.FirstOrDefault(item => string.Equals(item.Kind, kind, StringComparison.OrdinalIgnoreCase));
        if (page is not null) return page.Title;
        return kind switch
        {
            "label_materials" => "标签素材提取",
            "label_research" => "标签品类分析",
            "label_candidates" => "标签候选生成",
            "text" => "文本处理",
            "image" => "图片处理",
            _ => "其他任务",
        };
    }

    /// <summary>
    /// Converts any offset to UTC+8; 10:30 UTC shows as 18:30.
    /// </summary>
    private static string BeijingTime(DateTimeOffset date) => $"{date.ToOffset(TimeSpan.FromHours(8)):yyyy-MM-dd HH:mm:ss} 北京时间";

    /// <summary>
    /// Data and argument errors carry messages written for display, such as the empty-news message,
    /// so they are shown as written. Network, file and unknown errors get fixed wording.
    /// </summary>
    private static string FriendlyError(Exception ex) => ex switch
    {
        HttpRequestException => "公开源连接失败或拒绝请求，请检查网络并稍后重试；未显示旧数据或伪造内容。",
        InvalidDataException or ArgumentException => ex.Message,
        IOException or UnauthorizedAccessException => "本地数据读取失败，请检查文件访问权限；未使用其他账号资料。",
        _ => "数据获取或解析失败，公开源可能已变更，请稍后重试；没有新的可用数据。"
    };

    /// <summary>按服务端生日（农历以 L 开头）算出下一次生日；无效时返回 null。</summary>
    private DateTime? ResolveNextBirthday(DateTime today)
    {
        var server = _serverBirthday?.Trim();
        if (string.IsNullOrEmpty(server)) return null;
        try
        {
            if (server.StartsWith("L", StringComparison.OrdinalIgnoreCase) &&
                DateTime.TryParseExact(server[1..], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var lunar) &&
                lunar.Month is >= 1 and <= 12)
            {
                return DashboardCalendar.NextLunarBirthday(lunar.Month, lunar.Day, today);
            }
            var date = DashboardCalendar.ParseBirthday(server);
            return date is DateTime d ? DashboardCalendar.NextBirthday(d.Month, d.Day, today) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Skipped without a session token. A blank birthday is stored as null, and the countdown is
    /// recomputed only when the value actually changes. It has no gate, timeout or cancellation
    /// token.
    /// </summary>
    private async Task RefreshServerBirthdayAsync()
    {
        string? token = App.CurrentUser?.SessionToken;
        if (string.IsNullOrWhiteSpace(token)) return;
        try
        {
            using var doc = await OnlineApi.GetProfileAsync(token!);
            if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                && doc.RootElement.TryGetProperty("birthday", out var bd) && bd.ValueKind == JsonValueKind.String)
            {
                string? next = string.IsNullOrWhiteSpace(bd.GetString()) ? null : bd.GetString();
                if (!string.Equals(next, _serverBirthday, StringComparison.Ordinal))
                {
                    _serverBirthday = next;
                    UpdateCalendar();
                }
            }
        }
        catch { /* 网络/登录失效时保留上次展示，不清空也不报错 */ }
    }

    /// <summary>
    /// Collects every calendar entry from today onward across this year and next, adds one birthday
    /// (server value first, then preferences), and picks the earliest. Ties on the same date are
    /// shown together.
    /// </summary>
    private void UpdateCalendar()
    {
        DateTimeOffset bjNow = DashboardCalendar.BeijingNow;
        DateTime today = bjNow.Date;
        _calendarDate = today;
        // Next year's entries too: late in December the next holiday is 元旦.
        var calendar = DashboardCalendar.GetYear(today.Year, today).Concat(DashboardCalendar.GetYear(today.Year + 1, today));
        var candidates = new List<(string Name, DateTime Date)>();
        foreach (var item in calendar)
        {
            if (item.Date.Date < today) continue;   // 过去的日期不参与排序
            candidates.Add((item.Name, item.Date));
        }
        // The server birthday takes priority; the preference month and day are used only when it
        // is missing or invalid.
        DateTime? birthday = ResolveNextBirthday(today);
        if (birthday is DateTime b)
        {
            candidates.Add(("生日", b));
        }
        else if (_preferences.BirthdayMonth is int m && _preferences.BirthdayDay is int d)
        {
            DateTime nextBirthday = DashboardCalendar.NextBirthday(m, d, today);
            candidates.Add(("生日", nextBirthday));
        }
        // With no candidates the default tuple has a null Name, which is the empty case handled
        // next.
        var next = candidates.OrderBy(entry => entry.Date).FirstOrDefault();
        if (next.Name is null)
        {
            TxtNextHoliday.Text = "—";
            TxtNextHolidayLabel.Text = "下一个节日";
            return;
        }
        // 同一天有多项时一并列出：生日当天大字显示“生日快乐”，标签里拼出当天全部节日。
        var sameDay = candidates.Where(entry => entry.Date.Date == next.Date.Date)
            .Select(entry => entry.Name).ToList();
        // A date 3 days away shows "3 天". A date of today shows the joined names, or the birthday
        // greeting if a birthday is among them.
        int days = (next.Date.Date - today).Days;
        TxtNextHoliday.Text = days == 0
            ? (sameDay.Contains("生日") ? "生日快乐" : string.Join(" + ", sameDay))
            : $"{days} 天";
        TxtNextHolidayLabel.Text = days == 0
            ? "今天是 · " + string.Join(" + ", sameDay)
            : "下一个节日 · " + string.Join(" + ", sameDay);
        // Each tooltip line uses the first candidate with that name to give its date and
        // countdown.
        TxtNextHoliday.ToolTip = string.Join("\n",
            sameDay.Select(name => $"{name} {candidates.First(entry => entry.Name == name).Date:yyyy-MM-dd}（{DashboardCalendar.Countdown(candidates.First(entry => entry.Name == name).Date, today)}）"));
    }

    /// <summary>
    /// Returns true when there is no signed-in account, because nothing needs saving; returns false
    /// only when the save itself throws. Argument and state errors show their own message, and
    /// other errors show generic text.
    /// </summary>
    private bool SavePreferences()
    {
        try
        {
            if (_identity is null)
            {
                TxtActionStatus.Text = "未登录：登录后可保存个人设置。";
                return true;
            }
            _preferences.Save(_identity);
            TxtActionStatus.Text = "已保存当前登录账号的本机偏好。";
            return true;
        }
        catch (Exception ex) { TxtActionStatus.Text = ex is ArgumentException or InvalidOperationException ? ex.Message : "本地设置保存失败，请稍后重试。"; return false; }
    }

    /// <summary>
    /// Passes wait=false, so a click while weather is already loading is ignored.
    /// </summary>
    private async void RefreshWeather_Click(object sender, RoutedEventArgs e)
    {
        if (EnsureIdentity()) await RefreshWeatherAsync();
    }

    /// <summary>
    /// Refreshes only plain news; finance updates on its own schedule.
    /// </summary>
    private async void RefreshNews_Click(object sender, RoutedEventArgs e)
    {
        if (EnsureIdentity()) await RefreshNewsAsync(false);
    }

    /// <summary>
    /// Passes wait=true, so a click during a running market fetch queues a fresh fetch after it
    /// finishes.
    /// </summary>
    private async void RefreshMarket_Click(object sender, RoutedEventArgs e)
    {
        if (EnsureIdentity()) await RefreshMarketAsync(true);
    }

    /// <summary>
    /// The reader opens modally, so the dashboard waits until it closes.
    /// </summary>
    private void OpenNewsInternal_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureIdentity()) return;
        if (sender is not Button { DataContext: HotFeedRow row })
        {
            TxtActionStatus.Text = "该条目没有可用的原文信息。";
            return;
        }

        // 站内阅读窗口打开原文。
        var reader = new NewsReaderWindow(row.Title, row.SourceTime, row.Url, "")
        { Owner = Window.GetWindow(this) };
        reader.ShowDialog();
    }

    /// <summary>点击预报中的某一天 → 打开该日逐时天气窗口。</summary>
    private void WeatherDay_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DashboardFeedService.ForecastDay day }) return;
        e.Handled = true;
        // The forecast row may exist before _weatherNow is set, so a toast explains instead of
        // opening an empty window.
        if (_weatherNow is null) { new BottomToastWindow("天气还没加载完成，稍后再点一次。", 4).Show(); return; }
        new WeatherHourlyWindow(_weatherNow.CityName, _weatherNow.CityCode, day.Date)
        { Owner = System.Windows.Window.GetWindow(this) }.Show();
    }
}
