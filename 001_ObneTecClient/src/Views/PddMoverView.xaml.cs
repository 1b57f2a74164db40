/*
 * Drives a WPF page that moves products from an authorized source store to a logged-in target
 * store. The user picks a source store, reads its product list page by page or all at once, and
 * selects items. Each item is then collected, with points charged per item, and the collected IDs
 * are handed to a runner that publishes them. All file, login and runner work goes through the
 * single _api instance. Every runner output line goes through Log, which shows it and also parses
 * login markers and publish steps that drive the status bar and the progress card.
 * BeginTask/EndTask share one CancellationTokenSource, and SetBusy keeps the _busy flag, so login,
 * listing, freight fetch and move tasks run one at a time, with each entry point checking _busy
 * first.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views;

/// <summary>拼多多搬家助手：店铺授权采集 → 抓列表 → 搜ID采集 → 用运行体搬到铺货店。界面：店铺授权 / 采集商品 / 运行日志。</summary>
public partial class PddMoverView : UserControl
{
    /// <summary>
    /// The single facade for runner preparation, store lists, login state, freight cache and
    /// collect/migrate records. Most handlers read paths such as ToolRoot from it, so they rely on
    /// EnsureReadyAsync having prepared it.
    /// </summary>
    private readonly NativePddMoverApi _api = new();
    /// <summary>
    /// Newest-first log lines bound to LstLog. Log inserts at index 0 and trims the tail to 800, so
    /// index 0 holds the latest line.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<string> _logs = new();
    /// <summary>
    /// Rows read from the source store, in fetch order. MergeItems and the next-page fetch append
    /// only Gids not already present; LoadLinksAsync rebuilds the list from scratch.
    /// </summary>
    private readonly List<PddSourceItem> _items = [];
    /// <summary>
    /// Gids with a local collected record, seeded from LoadCollectState and grown when a scrape
    /// succeeds. BtnForget removes entries and the wipe button empties it. RunMoveAsync uses it to
    /// decide which items move without a new charge.
    /// </summary>
    private readonly HashSet<string> _collected = new(StringComparer.Ordinal);   // 已采集档案
    /// <summary>
    /// Cancellation for whichever task is running. BeginTask replaces it, EndTask disposes and
    /// nulls it, and the Stop button and the QR overlay close button cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Local grid page size, separate from the platform's 10-item pages: 45 visible rows render as
    /// three pages of 20, 20 and 5.
    /// </summary>
    private const int PerPage = 20;

    /// <summary>
    /// 1-based local page index. RenderPage clamps it to the current page count, so callers can
    /// reset it to 1 or increment it without range checks.
    /// </summary>
    private int _page = 1;
    // 最近一次读取的「平台页」累计数（一页 10 个，与本地页大小无关）。
    private int _loadedPlatformPages;
    // 采集店商品已经到底（再也读不出新的了）
    private bool _listEnd;
    /// <summary>
    /// True while a list fetch is running; UpdateListEmpty then shows the loading placeholder
    /// instead of a "nothing found" message.
    /// </summary>
    private bool _listLoading;
    /// <summary>
    /// Written only through SetBusy. Task entry points refuse to start while it is set, and
    /// WaitIdleAsync and RecoverIfStuckAsync poll it.
    /// </summary>
    private bool _busy;
    // 正在等采集店扫码；运行体报登录成功时把这家店加入列表
    private bool _pendingSourceLogin;
    // 运行体报铺货店会话失效，任务结束后提示重新扫码
    private bool _needTargetRelogin;
    /// <summary>
    /// Polls the runner's QR image file every 800 ms on the dispatcher. BeginTask starts it and
    /// EndTask stops it, so a QR code can appear only while a task is running.
    /// </summary>
    private readonly DispatcherTimer _qrTimer;
    /// <summary>
    /// Last-write time of the QR file already handled. A tick reloads only when the file is newer,
    /// so each new code is processed once.
    /// </summary>
    private DateTime _qrStamp = DateTime.MinValue;
    /// <summary>
    /// Progress-card counters: total items in the current phase, items started, and ok/fail counts.
    /// MigCardSet clamps them to zero or more and MigCardRender reads them.
    /// </summary>
    private int _migTotal;
    private int _migStarted;
    private int _migOk;
    private int _migFail;
    private bool _migCardOn;
    /// <summary>
    /// Phase label in the card head. The exact value 采集 also switches the ok/fail captions to the
    /// collect wording.
    /// </summary>
    private string _migPhase = "";
    private string _migStep = "准备中";
    /// <summary>
    /// Gid of the item the runner is publishing, taken from its "[id] title | 类目" line. Step lines
    /// are ignored until it is set, and RunMoveAsync resets it before each phase.
    /// </summary>
    private string _curGid = "";
    /// <summary>
    /// Final outcome per Gid during publishing. Because it is keyed by Gid, a second result line
    /// for the same item overwrites the first, and the card totals are recounted from this map each
    /// time.
    /// </summary>
    private readonly Dictionary<string, bool> _migResults = new(StringComparer.Ordinal);
    // 只有当前这次 LoginTargetAsync/LoginSourceAsync 真引导二维码时，
    // 运行体发出的 need_login 才会弹出二维码（避免登录前拿其他操作的结果乱弹）。
    private bool _qrExpectLogin;
    /// <summary>二维码浮层主文案用的店铺称呼（铺货店登录时设为「铺货店」），
    /// 采集店登录保持「拼多多商家版」。</summary>
    private string _qrStoreLabel = "拼多多商家版";
    // 搜索ID的结果列表（独立于 _items，避免污染已加载的列表）
    private readonly List<PddSourceItem> _searchExtra = [];
    /// <summary>
    /// When non-null, CurrentView shows exactly these Gids in this order, taken from _items and
    /// _searchExtra together. The ID search and the pending-migrate filter set it; a fresh list
    /// load or "clear search" resets it.
    /// </summary>
    private List<string>? _searchIds;        // 非空 = 正在搜索/采集 指定ID
    /// <summary>
    /// Checked both before and inside the dispatched sync, so a batch change made by
    /// SetPageSelection does not re-enter through RowCheck_Changed.
    /// </summary>
    private bool _syncingPageSelect;          // 防止「全选本页」与「单行勾选」互相触发
    // 页面重建后（切页 / 筛选 / 搜索 / 追加）WPF 会把缺失行的 CheckBox 重置为 false，
    // 触发 Changed 事件；重建瞬间的这类事件不是「用户真的取消了勾选」，不该弹误导横幅。
    private bool _suppressRowStatus;
    // ---- 运费模板：真相源是 _api（本地缓存/所选模板），界面只是它的展示 ----
    private bool _freightSetting;   // 正在程序回填下拉，抑制它的 SelectionChanged 写回去

    /// <summary>
    /// Sets up what must exist before the control is shown: the log binding, the QR timer, a
    /// dispatcher exception guard and the freight combo handlers. Runner preparation, store listing
    /// and freight restore wait for Loaded because they read _api paths and update the visual tree.
    /// </summary>
    public PddMoverView()
    {
        InitializeComponent();
        LstLog.ItemsSource = _logs;

        // Background priority lets QR polling yield to input and rendering on the UI thread.
        _qrTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(800) };
        _qrTimer.Tick += QrTimer_Tick;

        // Attached to this control's Dispatcher, so it sees every unhandled exception raised on
        // that UI thread, not only those from this page. Setting Handled stops the process from
        // terminating.
        Dispatcher.UnhandledException += (_, e) =>
        {
            // 兜底拦截 UI 线程异常：控件回调里若再抛未处理异常会直接闪退进程，
            // 这里接住后记日志并提示，此页以外的界面（授权页、日志）照常可用。
            e.Handled = true;
            try
            {
                // The logging and status calls are wrapped because an exception thrown inside this
                // handler would have nowhere left to go.
                AppLog.Exception("pdd-dispatcher", e.Exception);
                SetStatus("界面异常已拦截", e.Exception.Message);
            }
            catch
            {
                // 连日志都写不了就静默吞掉：绝不能让这个兜底本身再抛异常
            }
        };

        // 进入本页时准备运行体；失败不影响其它模块。
        Loaded += async (_, _) =>
        {
            // Runs first because it downloads or updates the runner and refreshes ToolRoot, which
            // the store list, the freight cache and the data-directory label below all read.
            await EnsureReadyAsync();

            // 把旧版单一登录恢复成采集店账号。
            var adopted = _api.AdoptLegacySourceLogin();
            // AdoptLegacySourceLogin returns the recovered store name, or null when there was
            // nothing to adopt.
            if (adopted is not null)
            {
                Log($"已找回之前扫码登录过的采集店：{adopted}");
            }
            // Store rows appear right away with "检测中..."; the session check per store finishes in
            // the background.
            RefreshStores();

            // Also drops the freight combo to the default template when the target store is not
            // logged in.
            RefreshTargetState();
            TxtToolRoot.Text = $"数据目录：{_api.ToolRoot}";

            // 自动清理 3 天前的采集缓存，之后每 30 分钟再清一次。
            RunStaleSweep();
            // The local timer keeps ticking after this handler returns because the dispatcher
            // holds a reference to any started DispatcherTimer.
            var sweepTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
            sweepTimer.Tick += (_, _) => RunStaleSweep();
            sweepTimer.Start();

            // Restores the cached templates only when the target store is logged in; otherwise the
            // combo shows just the default template.
            RestoreFreight();
            RefreshMigrateButton();
            // Points charged per collected item; a value of zero or less is shown as free.
            var perGoods = await NativePddMoverApi.CollectCostAsync();
            TxtCostHint.Text = perGoods > 0
                ? $"每采集 1 个商品扣 {perGoods} 积分（采集失败不扣，已采集的不重复扣）"
                : "采集商品当前免费";

            // 启动体检：本地票据还没到期，但会话可能已被服务端踢掉；
            // 一次轻量校核，让坏登录及时暴露，而不是等搬家进来才踩坑。
            _ = VerifyTargetLoginOnOpenAsync();
        };

        // Unchecking and checking both just re-filter the loaded rows. CurrentView ignores this
        // box while a search is active.
        ChkOnlyNew.Checked += (_, _) => RenderPage();
        ChkOnlyNew.Unchecked += (_, _) => RenderPage();

        // 运费模板的真相源是 _api（缓存 + 所选），下拉/编辑框只是它的展示；
        // 离开控件（LostFocus）再真正落盘，避免键入中抓到半截文字。
        CmbFreight.SelectionChanged += (_, _) => SaveFreightPick();
        CmbFreight.LostFocus += (_, _) => SaveFreightPick();
        // 可编辑 ComboBox 点编辑区只聚焦，不弹下拉；这里点一下就弹开。
        CmbFreight.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // Opens the list only when it is closed, so a click on an already open list does not
            // toggle it shut.
            if (!CmbFreight.IsDropDownOpen) CmbFreight.IsDropDownOpen = true;
        };
    }

    /// <summary>把当前选着的运费模板落盘（缓存 + 所选）。铺货店没登录时只提示，不落盘。</summary>
    private void SaveFreightPick()
    {
        // True only inside SetFreightList, so programmatic fills never write back to disk.
        if (_freightSetting) return;
        var name = (CmbFreight.Text ?? "").Trim();
        // An empty box is ignored, so clearing the text keeps the previously saved pick.
        if (name.Length == 0) return;
        // When logged out, nothing is written. ApplyPublishMode still reads the combo text when a
        // move starts, so the typed choice applies to the next move anyway.
        if (!TargetLoggedIn())
        {
            var picked = name;
            SetStatus($"✓ 运费模板已切换", $"搬家将使用：{picked}（铺货店未登录，店铺模板登录后自动抓取）");
            Toast($"运费模板：{picked}");
            return;
        }
        // The whole current item list is saved together with the pick, so the cache and the
        // selection stay consistent. If ItemsSource is not a string sequence, an empty list is
        // saved with the pick.
        var names = CmbFreight.ItemsSource as IEnumerable<string> ?? Array.Empty<string>();
        _api.SaveFreight(names.ToList(), name);
        SetStatus($"✓ 运费模板已切换", $"搬家将使用：{name}");
        Toast($"运费模板：{name}");
    }

    // ---------- UI helpers ----------
    /// <summary>统一的主线程派发兜底：窗口已经关掉时 Dispatcher 可能抛异常。</summary>
    private void Ui(Action action)
    {
        // Invoke runs synchronously, inline when already on the UI thread. Any exception is
        // swallowed, including one thrown by the action itself, so callers get no failure signal.
        try { Dispatcher.Invoke(action); }
        catch { /* 窗口已关闭，可安全忽略 */ }
    }

    /// <summary>
    /// Returns default(T) when the dispatch throws. Callers treat null as "could not read":
    /// FreightIsDefaultOnly then answers false and ReadLoadPages falls back to 3.
    /// </summary>
    private T? UiGet<T>(Func<T> getter)
    {
        T? value = default;
        try { Dispatcher.Invoke(() => value = getter()); }
        catch { value = default; }
        return value;
    }

    /// <summary>状态栏/提示气泡里的路径、商品标题通常很长，原样显示会把「状态」那行全撑满、
    /// 压成一竖条看不清；截断显示，完整信息仍在日志里。</summary>
    private static string ShortLine(string? text, int max)
        => string.IsNullOrEmpty(text) || text!.Length <= max
            ? text ?? ""
            : text[..max] + "…";

    /// <summary>
    /// Long text is trimmed to 120 and 160 characters. An empty detail leaves the second line
    /// unchanged, so a status-only call keeps the previous explanation visible.
    /// </summary>
    private void SetStatus(string text, string detail = "")   // 主状态置顶;说明分成第二行,不再挤成一条长字符串
    {
        Dispatcher.Invoke(() =>
        {
            TxtStatus.Text = ShortLine(text, 120);
            if (detail.Length > 0) TxtStatusDetail.Text = ShortLine(detail, 160);
        });
    }

    /// <summary>
    /// GetWindow may return null before the control is attached; whatever happens then inside Show
    /// is swallowed with the other exceptions here.
    /// </summary>
    private void Toast(string message)
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                var window = Window.GetWindow(this);
                BottomToastWindow.Show(window, message, 4);
            });
        }
        catch
        {
            // 窗口未就绪时忽略，避免影响主流程。
        }
    }

    /// <summary>
    /// _busy flips first, then all nine task buttons are enabled or disabled together. BtnStop is
    /// handled separately by BeginTask and EndTask.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        // 操作按钮用 IsEnabled 禁用
        Dispatcher.Invoke(() =>
        {
            BtnLoginTarget.IsEnabled = !busy;
            BtnLoginSource.IsEnabled = !busy;
            BtnReloginTarget.IsEnabled = !busy;
            BtnReloginSource.IsEnabled = !busy;
            BtnLoadLinks.IsEnabled = !busy;
            BtnCollect.IsEnabled = !busy;
            BtnCollectLink.IsEnabled = !busy;
            BtnMigrate.IsEnabled = !busy;
            BtnFetchFreight.IsEnabled = !busy;
            if (busy && status is not null)
                TxtStatus.Text = status;
        });
        // Clearing busy recounts pending items, since the finished task may have marked items as
        // collected or migrated.
        if (!busy)
        {
            // 操作完成后按最新累计状态刷新「未搬家」数
            RefreshMigrateButton();
        }
    }

    /// <summary>更新进度条与进度文字。</summary>
    /// <param name="value">进度 0-100；传 -1 隐藏进度条；text 为空则不改文字。</param>
    private void SetProgress(double value, string? text = null)
    {
        // Values are clamped to 0..100 and rounded for the label, so 79.6 shows as 80%. Any
        // negative value hides the whole row instead.
        Ui(() =>
        {
            if (value < 0)
            {
                ProgressRow.Visibility = Visibility.Collapsed;
                return;
            }
            var pct = Math.Clamp(value, 0, 100);
            ProgressRow.Visibility = Visibility.Visible;
            PbProgress.Value = pct;
            TxtProgressPct.Text = ((int)Math.Round(pct)) + "%";
            if (text is not null) TxtProgress.Text = text;   // 传 null 就保留原文字
        });
    }

    /// <summary>打开页面时用一次轻量校核确认铺货店登录真的有效（见
    /// NativePddMoverApi.VerifyLoginAsync）：本地票据没到期，但会话可能已被服务端踢掉。
    /// 确定查到「不认了」才清掉本地标记，让①页显示「已失效，请重新扫码」。
    /// 校核本身没结论（网络、环境）就按本地票据走。</summary>
    private async Task VerifyTargetLoginOnOpenAsync()
    {
        try
        {
            // Runs only when the local flag says the target store is logged in; otherwise there is
            // nothing to verify.
            if (!TargetLoggedIn()) return;
            Log("启动体检：正在核实铺货店登录是否仍然有效（本地票据没到期也可能被服务端踢掉）…");
            // Tri-state result: false means the server rejected the session, true confirms it, and
            // null means no verdict. Only false changes local state.
            bool? ok = await _api.VerifyLoginAsync("1001");
            if (ok == false)
            {
                // Clearing the flag, dropping freight to the default template and refreshing the
                // header keeps the first tab consistent with the rejected session.
                _api.ClearTargetLoginFlag();
                ShowDefaultFreightOnly();
                RefreshTargetState();
                SetStatus("✗ 铺货店登录已在服务端失效（本地票据还没到期），请重新扫码",
                          "点「重新扫码」用铺货店的商家版 App 扫一次即可，不必重新配置其他东西");
                Toast("铺货店登录已失效，请重新扫码");
                Log("启动体检：铺货店本地票据未到期，但服务端已不认（已清掉本地标记，①页显示同步更新）。");
            }
            else if (ok == true)
            {
                Log("启动体检：铺货店登录有效，可以直接搬家。");
            }
            else
            {
                Log("启动体检：没拿到结论（网络或环境原因），按本地票据继续。");
            }
        }
        catch (Exception ex)
        {
            // Any exception only skips the check; the page keeps working on the local ticket.
            Log($"启动体检跳过：{ex.Message}");
        }
    }

    /// <summary>搬运按钮：按「当前选中的采集店」统计未搬家数。</summary>
    private void RefreshMigrateButton()
    {
        // Counts items collected but not migrated for the current source store, read on the
        // calling thread. Only the button update is dispatched, and the button is hidden at zero.
        var pending = _api.LoadPendingMigrate(_api.LoadCurrentStore()).Count;
        Ui(() =>
        {
            BtnMigrate.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnMigrate.Content = $"查看未搬完的（{pending} 个）";
            BtnMigrate.ToolTip = "点一下会切到「② 采集商品」并只显示这些未搬完的商品，可逐个取消勾选";
        });
    }

    /// <summary>右下角进度卡设置。<paramref name="total"/> 为总商品数；
    /// <paramref name="cursor"/> 为当前游标（已开始搬的个数）。</summary>
    private void MigCardSet(int total, int cursor, string phase, string step, int ok, int fail)
    {
        // Every progress update goes through here. Counters are clamped to zero or more, a blank
        // step becomes 准备中, and the card is turned on and re-rendered.
        _migTotal = Math.Max(0, total);
        _migStarted = Math.Max(0, cursor);
        _migPhase = phase ?? "";
        _migStep = string.IsNullOrWhiteSpace(step) ? "准备中" : step;
        _migOk = Math.Max(0, ok);
        _migFail = Math.Max(0, fail);
        _migCardOn = true;
        MigCardRender();
    }

    /// <summary>
    /// Records one item's final outcome and recounts from the map. For example, results {a: ok, b:
    /// fail, c: ok} show 2 ok and 1 fail. An empty gid is ignored, and the phase defaults to 正在搬
    /// when none is set.
    /// </summary>
    private void MigCardSetResult(string gid, bool ok, string step)
    {
        if (gid.Length == 0) return;
        _migResults[gid] = ok;
        int okCount = 0;
        foreach (var v in _migResults.Values)
            if (v) okCount++;
        MigCardSet(_migTotal, _migStarted,
            _migPhase.Length > 0 ? _migPhase : "正在搬", step, okCount, _migResults.Count - okCount);
    }

    /// <summary>
    /// Only hides the card; the counters keep their values until the next MigCardSet.
    /// </summary>
    private void MigCardHide()
    {
        _migCardOn = false;
        Ui(() => MigCard.Visibility = Visibility.Collapsed);
    }

    /// <summary>渲染右下角进度卡：只显示商品数 + 当前步骤 + 成功/失败计。</summary>
    private void MigCardRender()
    {
        // Started items are capped at the total, so an extra start line cannot produce "11 / 10".
        // With no phase set, only the total is shown.
        var denom = Math.Min(_migStarted, _migTotal);
        var head = _migPhase.Length > 0
            ? $"{_migPhase} {denom} / {_migTotal} 个"
            : $"共 {_migTotal} 个";
        var step = ShortLine(_migStep, 120);
        // The collect phase uses "collected/failed" captions; every other phase uses "success/not
        // moved".
        var isCollect = _migPhase == "采集";
        var okLabel = isCollect ? "✓ 已采集" : "✓ 成功";
        var failLabel = isCollect ? "✗ 失败" : "✗ 未搬";
        var ok = _migOk;
        var fail = _migFail;

        // Values are copied into locals first, so the dispatched update shows one consistent
        // snapshot of the counters.
        Ui(() =>
        {
            MigCard.Visibility = _migCardOn ? Visibility.Visible : Visibility.Collapsed;
            TxtMigHead.Text = head;
            TxtMigStep.Text = step;
            TxtMigOkLabel.Text = okLabel;
            TxtMigFailLabel.Text = failLabel;
            TxtMigOk.Text = ok.ToString();
            TxtMigFail.Text = fail.ToString();
        });
    }

    /// <summary>从运行体输出里抠出当前步骤，喂给进度卡「当前步骤」那一行，
    /// 改写成店家看得懂的进度话。</summary>
    private void ParseMigProgress(string text)
    {
        // Does nothing while the card is off, so runner output outside a move task never changes
        // the counters.
        if (!_migCardOn || string.IsNullOrWhiteSpace(text)) return;
        try
        {
            var trim = text.TrimStart();

            // 「[商品ID] 标题 | 类目…」是进详情页发布流程的分界，
            // 商品标题本身也可能出现「[123456789012345]」这种形态，所以必须看
            // 行尾带的「| 类目」才认。
            var mG = System.Text.RegularExpressions.Regex.Match(
                trim, @"^\[(\d{6,})\]\s+\S");
            // The line must start with a bracketed ID of at least six digits followed by text, and
            // it must end with the category marker. For example, "[123456789012] Blue cup | 类目
            // home" starts item 123456789012, increments the started count and resets the step to
            // image download.
            if (mG.Success && text.TrimEnd().Contains("| 类目"))
            {
                _curGid = mG.Groups[1].Value;
                _migStarted++;
                _migPhase = "正在搬";
                MigCardSet(_migTotal, _migStarted, "正在搬", "下载源图", _migOk, _migFail);
            }
            else if (_curGid.Length > 0)
            {
                // Markers are tested in this order and only the first match applies. Step lines
                // update only the step text; result lines go through MigCardSetResult.
                if (text.Contains("图: 主"))
                    MigCardSet(_migTotal, _migStarted, "正在搬", "下载源图完成，开始发布", _migOk, _migFail);
                else if (trim.StartsWith("类目:"))
                    MigCardSet(_migTotal, _migStarted, "正在搬", "类目已选，进入商品编辑页", _migOk, _migFail);
                else if (text.Contains("主图: OK") || text.Contains("主图: FAIL"))
                    MigCardSet(_migTotal, _migStarted, "正在搬", "主图已投，填标题/详情/规格", _migOk, _migFail);
                else if (text.Contains("上架: 成功"))
                    MigCardSetResult(_curGid, true, "已提交上架");
                else if (text.Contains("上架: 不确定"))
                    MigCardSetResult(_curGid, true, "上架结果不确定（已提交，请到商品列表核对）");
                else if (text.Contains("保存: True"))
                    MigCardSetResult(_curGid, true, "已保存到草稿箱");
                else if (text.Contains("保存: False"))
                    MigCardSetResult(_curGid, false, "保存失败，这个没搬成");
                else if (text.Contains("x 异常（步骤="))
                    MigCardSetResult(_curGid, false, "出错，这个没搬成");
            }
        }
        catch
        {
            // 解析不到就算了，别因为进度卡的解析挂掉影响日志输出本身。
        }
    }

    /// <summary>
    /// Every runner line comes through here, possibly from a background thread. It first feeds the
    /// progress parser, then cleans the text for display, and in one UI dispatch updates the list,
    /// the status detail and login-related state. Marker tests use the raw text, not the cleaned
    /// copy.
    /// </summary>
    private void Log(string text)
    {
        bool loginOk = false;
        ParseMigProgress(text);
        // 运行体输出里的动作标记（[!NEED_LOGIN:…]）只用于判定，显示前去掉。
        var uiText = NativePddMover.UiLine(text);
        // Removes each marker together with its trailing space, so the shown line starts at the
        // message.
        uiText = uiText.Replace("[!NEED_LOGIN:target] ", "").Replace("[!NEED_LOGIN:source] ", "");
        var shown = ShortLine(uiText, 300);
        try
        {
            Dispatcher.Invoke(() =>
            {
                _logs.Insert(0, $"{DateTime.Now:HH:mm:ss}  {shown}");
                // Keeps at most 800 lines by dropping the oldest, which sits at the end.
                if (_logs.Count > 800) _logs.RemoveAt(_logs.Count - 1);

                // 页面活跃时尽量能看到新日志
                if (Tabs.SelectedIndex == 2) LstLog.ScrollIntoView(_logs[0]);

                // The detail line gets the cleaned text, so action markers are never shown to the
                // user.
                TxtStatusDetail.Text = ShortLine(uiText, 160);   // 只放清洗后的文字

                if (text.Contains("登录成功"))
                {
                    // 只代表运行体打印了登录成功；本机登录是否就位由
                    // NativePddMoverApi.LoginTargetAsync / LoginSourceAsync 核对。
                    loginOk = true;
                    PddQrHost.Visibility = Visibility.Collapsed;
                    RefreshTargetState();
                    TxtStatus.Text = "运行体已报告登录成功，正在核对本机登录票据…";
                    // StartSourceLoginAsync sets this flag. The first success line consumes it, so
                    // the store is registered once even if more success lines follow.
                    if (_pendingSourceLogin)
                    {
                        _pendingSourceLogin = false;
                        AddCurrentSourceStore();
                    }
                }

                // 运行体发现会话失效时打出的标记：target = 铺货店，source = 采集店
                if (text.Contains("[!NEED_LOGIN:target]"))
                {
                    // 铺货店登录失效：界面立即和运行体对齐，任务结束后提示重新扫码
                    _needTargetRelogin = true;
                    // The target session was rejected. The local flag and freight list are cleared
                    // at once, and _needTargetRelogin makes RunMoveAsync or TryFetchFreightAsync
                    // offer a rescan once their task ends.
                    _api.ClearTargetLoginFlag();
                    ShowDefaultFreightOnly();
                    RefreshTargetState();
                    TxtStatus.Text = "✗ 铺货店登录已在服务端失效（本地票据还没到期），请重新扫码";
                }
                if (text.Contains("[!NEED_LOGIN:source]"))
                {
                    TxtStatus.Text = "✗ 采集店登录已失效，请重新扫码";
                }

                // 其余的 need_login 归采集店，铺货店不受影响
                if (text.Contains("need_login") && !text.Contains("[!NEED_LOGIN:target]"))
                {
                    // Lines with lowercase need_login that are not target markers are treated as
                    // source-store failures; the current store name is added when known.
                    var store = _api.LoadCurrentStore();
                    TxtStatus.Text = "✗ 采集店"
                        + (store.Length > 0 ? $"「{store}」" : "")
                        + "登录已失效（铺货店不受影响）：点「重新扫码」用这家采集店的商家版 App 扫一次";
                }

            });
        }
        catch (Exception ex)
        {
            // UI failures are only recorded. Log is passed as the output callback to every runner
            // call, so throwing here would break those calls.
            try { AppLog.Exception("pdd-log-ui", ex); }
            catch { /* 即使日志本身出错也不能再抛，否则主界面就死了 */ }
        }
        // Raised after the dispatch and outside the try, because Toast does its own dispatch and
        // error handling.
        if (loginOk) Toast("运行体报告登录成功，正在核对…");
    }

    private void BtnClearLog_Click(object sender, RoutedEventArgs e) => _logs.Clear();

    /// <summary>自动清理 3 天前的采集缓存，避免老缓存越积越多。
    /// 只在后台线程跑，绝不阻塞界面。</summary>
    private void RunStaleSweep()
    {
        // Runs on a pool thread. Log, SetStatus and Toast each dispatch to the UI themselves, so
        // calling them from here is fine.
        Task.Run(() =>
        {
            try
            {
                // Returns the number of files removed and their total bytes; nothing is reported
                // when no file was removed.
                var (n, bytes) = _api.CleanupOldData(3);
                if (n <= 0) return;
                // 3,500,000 bytes shows as 3.3 MB. 500 bytes divides to 0 KB and is raised to the
                // 1 KB minimum.
                var sizeText = bytes >= 1048576
                    ? $"{bytes / 1048576.0:F1} MB"
                    : $"{Math.Max(1, bytes / 1024)} KB";
                Log($"已自动清理 3 天前的采集缓存：{n} 个文件，释放 {sizeText}。");
                SetStatus("已清理 3 天前的采集缓存", $"{n} 个文件 / {sizeText}");
                Toast($"已自动清理 3 天前缓存 {n} 个文件（{sizeText}）");
            }
            catch (Exception ex)
            {
                AppLog.Exception("pdd-cleanup", ex);
            }
        });
    }

    private void BtnOpenDataDir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dir = _api.ToolRoot;
            // ToolRoot is empty until the runner has been prepared, so there is no folder to open
            // yet.
            if (dir.Length == 0)
            {
                SetStatus("✗ 运行体尚未就绪");
                Toast("运行体尚未就绪");
                return;
            }
            // UseShellExecute opens the folder with the shell's default handler instead of trying
            // to start it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir)
            {
                UseShellExecute = true
            });
            SetStatus($"已打开数据目录：{dir}");
        }
        catch (Exception ex)
        {
            SetStatus($"✗ 打开数据目录失败：{ex.Message}");
            Toast("打开数据目录失败");
            Log($"打开数据目录失败：{ex.Message}");
        }
    }

    private void BtnWipeCollected_Click(object sender, RoutedEventArgs e)
    {
        // Blocked while a task is running, so records are not deleted in the middle of a collect
        // or move.
        if (_busy)
        {
            Toast("有任务在跑，先停止再清理");
            Log("点了「清理采集数据」但有任务在跑，已拦下。");
            return;
        }

        var window = Window.GetWindow(this);
        // A missing owner window counts as cancel, so the wipe runs only after an explicit
        // confirmation.
        if (window is null || !ConfirmDialog.Show(window,
            "清理历史采集数据",
            "将**立即删除全部**历史采集数据：\n\n" +
            "· 采集的商品档案（source_products）\n" +
            "· 搬家源图缓存（migrate_imgs）\n" +
            "· 诊断截图（shots）与采集导出物（source_export）\n" +
            "· 「已采集」标记（清空后可重新采集同名商品）\n\n" +
            "登录状态与铺货店数据**不受影响**。删除不可恢复，确定清理？",
            "立即清理"))
        {
            Toast("已取消清理");
            Log("「清理采集数据」已取消。");
            return;
        }

        try
        {
            var (files, bytes) = _api.WipeCollectedData();
            // After the files are gone, in-memory state is brought in line: the collected set is
            // emptied and every loaded or placeholder row loses its collected flag. Migrated flags
            // are kept.
            _collected.Clear();
            foreach (var it in _items.Concat(_searchExtra)) it.Collected = false;
            RenderPage();
            // Same size formatting as the stale sweep: values of 1 MB or more are shown with one
            // decimal, smaller values in whole KB with a 1 KB minimum.
            var sizeText = bytes >= 1048576
                ? $"{bytes / 1048576.0:F1} MB"
                : $"{Math.Max(1, bytes / 1024)} KB";
            // Rebuilt because the store rows may depend on the data that was just removed.
            RefreshStores();
            if (files > 0)
            {
                SetStatus("✓ 已清理历史采集数据", $"{files} 个文件 / 释放 {sizeText}");
                Toast($"已清理 {files} 个文件（{sizeText}）");
                Log($"一键清理历史采集数据：删除 {files} 个文件，释放 {sizeText}。");
            }
            else
            {
                SetStatus("✓ 没有可清理的采集数据", "采集档案本来就是空的");
                Toast("没有可清理的采集数据");
                Log("一键清理历史采集数据：目录本来就是空的，未删除任何文件。");
            }
        }
        catch (Exception ex)
        {
            SetStatus($"✗ 清理失败：{ex.Message}");
            Toast("清理失败");
            Log($"清理历史采集数据失败：{ex.Message}");
        }
    }

    /// <summary>准备运行体（需要时从服务器下载），并按结果给出提示。</summary>
    private async Task<bool> EnsureReadyAsync()
    {
        SetStatus("正在准备运行体…");
        // Uses the running task's token when there is one; otherwise preparation cannot be
        // cancelled.
        var ready = await _api.EnsureReadyAsync(Log, _cts?.Token ?? CancellationToken.None);
        if (ready)
            Ui(() => TxtToolRoot.Text = $"数据目录：{_api.ToolRoot}");   // 重装后把数据目录显示刷新到当前版本

        // A static status from the last preparation. "busy" means a newer runner was downloaded
        // but the one in use could not be replaced; "failed:<reason>" shows the text after the
        // prefix. Any other value shows nothing.
        switch (NativePddMover.LastRunnerStatus)
        {
            case "updated":
                Toast("搬家运行体已下载完成");
                Log("搬家运行体已就绪（本次从服务器下载）。");
                break;
            case "up-to-date":
                SetStatus("✓ 运行体已是最新，可以直接搬家", "首次使用才会下载，之后不再重复下载。");
                break;
            case "busy":
                var pendingTag = NativePddMover.LastRunnerPendingVersion;
                var pendingSuffix = pendingTag.Length > 0 ? $"（{pendingTag}）" : "";
                SetStatus($"新运行体{pendingSuffix}已下载，下次打开搬家页自动换上",
                          "当前这份正在跑任务、文件被占用换不了；本次搬家不受影响。");
                break;
            default:
                if (NativePddMover.LastRunnerStatus.StartsWith("failed:", StringComparison.Ordinal))
                {
                    var reason = NativePddMover.LastRunnerStatus["failed:".Length..];
                    SetStatus($"✗ 运行体未就绪：{reason}", "检查网络后重开本页；本机已有的版本仍可继续使用。");
                    Toast($"运行体未就绪：{reason}");
                }
                break;
        }
        // The result is returned whatever message was shown; callers decide whether to stop.
        return ready;
    }

    /// <summary>任务（登录 / 采集 / 搬家）共用同一个取消，中途点「停止」会一并停浏览器子进程。
    /// 启动任务前先取消上一个任务，二维码计时器随任务开/停。</summary>
    private CancellationTokenSource BeginTask()
    {
        // The previous token is cancelled before a new one is created, so an older task still
        // running sees cancellation. The QR timer and Stop button stay active until EndTask.
        _cts?.Cancel(); _cts = new CancellationTokenSource();
        _qrTimer.Start();
        Ui(() => BtnStop.IsEnabled = true);
        return _cts;
    }
    private void EndTask()
    {
        // Order matters. The timer stops and _qrExpectLogin clears before the overlay hides, so no
        // later tick reopens it. Then the token is disposed and nulled, and finally SetBusy(false)
        // re-enables the buttons and recounts pending items.
        _qrTimer.Stop();
        _qrExpectLogin = false;
        // 任务结束时把二维码浮层一并收起
        Dispatcher.Invoke(() =>
        {
            BtnStop.IsEnabled = false;
            PddQrHost.Visibility = Visibility.Collapsed;
        });
        _cts?.Dispose(); _cts = null;
        SetBusy(false);
    }

    private void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation. The running task does its own cleanup through EndTask, and
        // RecoverIfStuckAsync forces it if that has not happened in time.
        try { _cts?.Cancel(); }
        catch { /* 已取消或已释放，忽略 */ }
        SetStatus($"已请求停止…");
        Toast("已请求停止");
        Log("已请求停止（浏览器子进程会一并结束）。");
        _ = RecoverIfStuckAsync();
    }

    /// <summary>停止后兜底恢复按钮：若任务 8 秒后仍未收尾（例如运行体卡住），
    /// 就强制恢复按钮，让用户可以重新操作。</summary>
    private async Task RecoverIfStuckAsync()
    {
        // Polls _busy once per second, at most eight times, and stops waiting as soon as the task
        // finishes on its own.
        for (var i = 0; i < 8 && _busy; i++) await Task.Delay(1000).ConfigureAwait(false);
        if (!_busy) return;
        try
        {
            Log("停止请求 8 秒后仍未收尾，强制恢复按钮（后台进程可能还在退出）。");
            // Forces the same cleanup the task would do, so the buttons come back even if the
            // runner is still exiting.
            EndTask();
            SetStatus($"已停止（按钮已恢复）", "可以重新操作了；若提示运行体被占用，等几秒再试");
            Toast("已停止，按钮已恢复");
        }
        catch (Exception ex)
        {
            Log($"强制恢复按钮失败：{ex.Message}");
        }
    }

    // ---------- target login state / store visibility ----------
    // 铺货店登录状态 → ①页顶部提示（店名 + 手机号 + 有效期）。
    private void RefreshTargetState()
    {
        // Store name and phone are read only when the login is known. DescribeTargetState turns
        // the values into a header text, a tip and a resource key, and FindResource resolves that
        // key to a brush.
        var (known, lastUsed, sessionUntil) = _api.TargetLoginState();
        var (name, phone) = known ? _api.ReadTargetStoreInfo() : ("", "");
        var (stateText, tipText, brushKey) = NativePddMoverApi.DescribeTargetState(known, lastUsed, sessionUntil, name, phone, DateTime.Now);
        // FindResource throws when the key is missing; it runs outside the dispatch because this
        // control's resources are reachable from the calling code.
        var brush = (System.Windows.Media.Brush)FindResource(brushKey);
        Dispatcher.Invoke(() =>
        {
            TxtTargetState.Text = stateText;
            TxtTargetState.Foreground = brush;
            TxtTargetTip.Text = tipText;
        });

        // 铺货店未登录时运费模板下拉只显示缺省模板
        if (!known && !FreightIsDefaultOnly())
            ShowDefaultFreightOnly();
    }

    // ---------- 已授权店铺：列出/刷新/选中/取消授权 ----------
    /// <summary>判断下拉当前是否只剩缺省模板（铺货店失效时界面回落）。</summary>
    private bool FreightIsDefaultOnly()
    {
        // True only for a one-item list holding exactly the default template name. A null
        // ItemsSource or a failed read gives false.
        var names = UiGet(() =>
            CmbFreight?.ItemsSource as IEnumerable<string> is { } src ? src.ToList() : null);
        return names != null && names.Count == 1 && names[0] == "新疆西藏不配送默认模板";
    }

    private async Task RefreshStoresAsync()
    {
        // Awaits on the UI context so RefreshStores continues where it can touch the list
        // directly.
        await EnsureReadyAsync().ConfigureAwait(true);   // RefreshStores 依赖 _api 路径
        RefreshStores();
    }

    // 先列出店铺，再在后台逐家检测登录状态并刷新列表。
    private void RefreshStores()
    {
        // Rows are built right away with a placeholder status. A pool task then checks each
        // store's session one by one and refreshes the list after each check.
        var stores = _api.LoadStores();
        var current = _api.LoadCurrentStore();
        var rows = stores.Select(s => new StoreRow
        {
            Name = s,
            Display = s == current ? $"{s}   ◀ 当前" : s,
            LoginStatus = "检测中..."
        }).ToList();
        Dispatcher.Invoke(() =>
        {
            LstStores.ItemsSource = rows;
            TxtCurStore.Text = "当前采集店：" + (current.Length > 0 ? current : "（未选择）");
        });

        _ = Task.Run(() =>
        {
            foreach (var row in rows)
            {
                var (alive, until) = _api.SourceLoginState(row.Name);
                // A live session with a known end shows month-day, a live session without an end
                // date shows a plain check, and a dead session shows the expired text.
                row.LoginStatus = !alive ? "✗ 登录已失效"
                    : until is { } d ? $"✓ 已登录（至 {d:MM-dd}）"
                    : "✓ 已登录";
                Dispatcher.Invoke(() =>
                {
                    // Skips the refresh if a newer RefreshStores has replaced ItemsSource in the
                    // meantime, so a stale pass cannot touch the new list.
                    if (ReferenceEquals(LstStores.ItemsSource, rows))
                        LstStores.Items.Refresh();
                });
            }
        });
    }

    private async void BtnLoginTarget_Click(object sender, RoutedEventArgs e) => await StartTargetLoginAsync();

    /// <summary>①页「扫码登录铺货店」入口：清旧登录信息，开二维码，用【铺货店】的商家版 App 扫；
    /// 登录成功后自动准备运费模板。</summary>
    private async Task StartTargetLoginAsync()
    {
        // A QR scan cannot run alongside another task; the user is told to press Stop first.
        if (_busy)
        {
            Toast("还有任务在跑（可能正在等扫码），请先点「停止」");
            Log("点了「扫码登录铺货店」但有任务在跑，已拦下。");
            return;
        }
        // Shown in the QR overlay prompt so the user scans with the right store's app.
        _qrStoreLabel = "铺货店（上架目标）";
        // Only a task that sets this flag may show a QR code; EndTask clears it again.
        _qrExpectLogin = true;
        SetBusy(true, $"正在准备铺货店扫码…");
        Toast("正在打开铺货店扫码…");
        try
        {
            var cts = BeginTask();
            // False means old credential files could not be removed. Returning here still passes
            // through finally, so EndTask restores the buttons.
            if (!await ClearLoginStateAsync("1001")) return;
            Log("正在打开铺货店扫码窗口（用【铺货店】的商家版 App 扫，二维码在页面正中）…");
            var login = await _api.LoginTargetAsync(Log, cts.Token);
            RefreshTargetState();
            // Success is judged from local login state after the runner returns, not from the
            // runner's own success line.
            var (logged, _, untilMid) = _api.TargetLoginState();

            // 浏览器组件缺失时运行体一启动就失败，登录必然不成；自动补齐一次，装好后请用户再点一次。
            if (!logged && NativePddMover.BrowserMissingDetected)
            {
                SetStatus("缺少浏览器组件，正在自动下载补齐…", "首次约 118MB，装好后请再点一次扫码登录");
                Toast("缺少浏览器组件，正在自动下载");
                Log("检测到浏览器组件缺失（运行体启动浏览器的瞬间失败），正在自动下载补齐…");
                await EnsureReadyAsync();
                return;
            }

            // A null session end means the login lasts for this session only; otherwise its expiry
            // time is shown.
            var stateDesc = untilMid is null
                ? "登录本次会话有效，可直接上架；要换店请点「重新扫码」"
                : $"登录有效至 {untilMid:MM-dd HH:mm}，期间不用再扫码；要换店请点「重新扫码」";
            var reported = login.Lines.Any(l => l.Contains("登录成功"));
            // 取消不是失败，不能写成「未完成扫码」
            var cancelled = login.Summary == "已取消";
            // Four outcomes, in priority order: logged in; cancelled; runner reported success but
            // no local ticket exists; otherwise timeout or unfinished scan, with the runner
            // summary as detail.
            SetStatus(
                logged ? "✓ 铺货店已登录，可以上架了"
                : cancelled ? "已取消本次扫码，按钮已恢复"
                : reported ? "✗ 运行体说登录成功，但本机没拿到有效票据"
                : "✗ 铺货店未登录（超时或未完成扫码）",
                logged ? stateDesc
                : cancelled ? "想扫随时再点「扫码登录铺货店」或「重新扫码」"
                : reported ? "点「重新扫码」再扫一次；若反复出现，请把「③ 日志」最后几行发给我们"
                : login.Summary);

            // 没登录上时把运行体自己报的错和完整日志位置一并给出
            if (!logged)
            {
                // A runner error overrides the status set above. The toast shows at most 90
                // characters followed by an ellipsis.
                var runnerErr = NativePddMover.LastRunError;
                if (!string.IsNullOrWhiteSpace(runnerErr))
                {
                    var shortErr = runnerErr.Length > 90 ? runnerErr[..90] + "…" : runnerErr;
                    SetStatus("✗ 铺货店登录失败：运行体报错", runnerErr);
                    Toast("登录失败：" + shortErr);
                    Log("运行体报错：" + runnerErr);
                }
                if (!string.IsNullOrWhiteSpace(NativePddMover.LastRunLogPath))
                    Log("完整运行日志：" + NativePddMover.LastRunLogPath);
            }
            Toast(logged
                ? "铺货店登录成功"
                : cancelled ? "已取消扫码，可随时重来" : "铺货店未登录，可点「重新扫码」重试");
            // Only after a confirmed local login does the page log the expiry and try to prepare
            // freight templates.
            if (logged)
            {
                Log($"铺货店已登录，{stateDesc}。要换店请点「重新扫码」。");
                await EnsureFreightAsync();
            }
        }
        catch (Exception ex)
        {
            SetStatus($"✗ 铺货店登录失败：{ex.Message}");
            Toast("铺货店登录失败");
            Log($"登录失败：{ex.Message}");
        }
        finally { EndTask(); }
    }

    private async void BtnLoginSource_Click(object sender, RoutedEventArgs e) => await StartSourceLoginAsync();

    /// <summary>①页「扫码登录新的采集店」入口：清掉旧的采集店信息 → 开二维码
    /// （用【要采集的店铺】的商家版 App 扫） → 登录成功后自动读取该店商品列表。</summary>
    private async Task StartSourceLoginAsync()
    {
        if (_busy)
        {
            Toast("还有任务在跑（可能正在等扫码），请先点「停止」");
            Log("点了「扫码登录采集店」但有任务在跑，已拦下。");
            return;
        }
        try
        {
            // Deletes the previous store info file so a name left by an earlier login is not
            // reused. IO and permission failures are logged and the scan continues.
            var stale = Path.Combine(_api.ToolRoot, "data", "source_export", "store_info.json");
            if (File.Exists(stale)) File.Delete(stale);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"清除采集店信息文件失败: {ex.Message}");
        }
        // The overlay label includes the current store's name when one is selected.
        _qrStoreLabel = "采集店" + (string.IsNullOrWhiteSpace(_api.LoadCurrentStore()) ? "" : $"：{_api.LoadCurrentStore()}");
        _qrExpectLogin = true;
        SetBusy(true, $"正在扫码登录采集店…（二维码会出现在页面正中）");
        Toast("正在打开采集店扫码…");
        try
        {
            var cts = BeginTask();
            // Log consumes this on the runner's first success line and registers the store.
            _pendingSourceLogin = true;
            Log("打开采集店扫码窗口（用【要采集的店铺】的商家版 App 扫，二维码在页面正中）…");
            var login = await _api.LoginSourceAsync(Log, cts.Token);
            if (login.Ok)
            {
                var storeName = _api.LoadCurrentStore();   // LoginSourceAsync 已提取并记住了店名
                Log($"采集店授权成功：{storeName}");
                RefreshStores();   // 列表里出现这家店
                SetStatus($"✓ 采集店已授权：{storeName}", "正在拉取该店商品列表…");
                Toast($"采集店授权成功：{storeName}");
                // Switches to the product tab before loading. LoadLinksAsync starts its own task
                // through BeginTask, which cancels this login's token before creating a new one.
                Ui(() => Tabs.SelectedIndex = 1);   // 跳到「② 采集商品」
                await LoadLinksAsync();   // 自动读取该采集店的商品列表
            }
            else
            {
                // 取消不是失败，不能写成「未完成扫码」
                if (login.Summary == "已取消")
                {
                    SetStatus("已取消本次扫码，按钮已恢复",
                              "想扫随时再点「＋ 扫码登录新的采集店」或「重新扫码」");
                    Toast("已取消扫码，可随时重来");
                }
                else
                {
                    SetStatus($"✗ 采集店未登录（超时或未完成扫码）", login.Summary);
                    Toast("采集店未登录，可点「重新扫码」重试");
                }
            }
        }
        catch (Exception ex)
        {
            SetStatus($"✗ 采集店登录失败：{ex.Message}");
            Toast("采集店登录失败");
            Log($"登录失败：{ex.Message}");
        }
        finally { EndTask(); }
    }

    /// <summary>运行体报告采集店登录成功后，把这家采集店加入店铺列表并设为当前店。</summary>
    private void AddCurrentSourceStore()
    {
        // The store is registered under the name read from the runner's store info, together with
        // the profile of the last login. The returned name is the one actually stored, which may
        // differ from the raw input.
        var storeName = _api.RegisterSourceStore(_api.ReadSourceStoreName(), _api.LastLoginProfile);
        RefreshStores();   // 列表里出现新店，当前店也会变成它
        SetStatus($"✓ 采集店已授权：{storeName}", "点这家店后面的「用它搬商品」即可开始采集");
    }

    /// <summary>点某行的「用它搬商品」时直接按这一行切换采集店。</summary>
    private async void BtnUseStoreRow_Click(object sender, RoutedEventArgs e)
    {
        // The row button carries the store name in Tag. A missing or non-string Tag gives an empty
        // name, which is reported instead of acted on.
        var name = (sender as FrameworkElement)?.Tag as string ?? "";
        if (name.Length == 0)
        {
            SetStatus("✗ 没能识别是哪一家店，请点「⟳ 刷新列表」后重试");
            return;
        }
        await UseStoreAsync(name);
    }

    /// <summary>点某行的「取消授权」时直接按这一行删，不受「先选中哪一行」影响。</summary>
    private void BtnRevokeStoreRow_Click(object sender, RoutedEventArgs e)
    {
        var name = (sender as FrameworkElement)?.Tag as string ?? "";
        if (name.Length == 0)
        {
            SetStatus("✗ 没能识别是哪一家店，请点「⟳ 刷新列表」后重试");
            return;
        }
        RevokeStore(name);
    }

    private async void BtnRefreshStores_Click(object sender, RoutedEventArgs e)
    {
        await EnsureReadyAsync().ConfigureAwait(true);   // RefreshStores 依赖 _api 路径
        RefreshStores();
        // Counted after the refresh so the message matches what the list shows.
        var n = _api.LoadStores().Count;
        SetStatus($"已刷新：已授权采集店 {n} 家",
                  n == 0 ? "还没有采集店，点「＋ 扫码登录新的采集店」" : "");
        Toast(n == 0 ? "还没有已授权的采集店" : $"已刷新：{n} 家采集店");
    }

    /// <summary>清掉本地运费模板缓存，下拉回落到缺省模板。</summary>
    private void DropFreightCache()
    {
        // Clears the cache on disk and in the combo, so templates from a previous target store are
        // not offered after a relogin.
        _api.ClearFreight();
        ShowDefaultFreightOnly();
    }

    /// <summary>剥掉登录档案里的账号凭据文件，返回被剥的文件数。</summary>
    private static int StripCredentialFiles(string profileDir)
        => NativePddMoverApi.StripCredentialFiles(profileDir);

    /// <summary>删除本地记录的铺货店信息（target_store_info.json）。</summary>
    private void TryDeleteTargetStoreInfo()
    {
        // File.Delete does not throw for a missing file. A missing folder or a locked file raises
        // an IO or permission exception, which is ignored.
        try { File.Delete(Path.Combine(_api.ToolRoot, "data", "target_store_info.json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// 扫码前清掉该登录档的本机登录态：结束占着它的浏览器，剥掉凭证文件，删掉铺货店信息与运费缓存。
    /// 凭证还删不掉（文件被占用）时返回 false，不出二维码。
    /// </summary>
    private async Task<bool> ClearLoginStateAsync(string profile)
    {
        // Killing processes and stripping files run on the pool because they can block. Afterwards
        // the two marker files are checked, and true is returned only when both are gone.
        var dir = Path.Combine(_api.ToolRoot, "data", "profiles", profile);
        await Task.Run(() =>
        {
            NativePddMoverApi.KillProcessesUsingProfile(dir);
            StripCredentialFiles(dir);
        });
        TryDeleteTargetStoreInfo();
        DropFreightCache();
        RefreshTargetState();
        // Either marker surviving means the profile is still locked, so no QR code is requested.
        if (!File.Exists(Path.Combine(dir, ".pdd_auth_state.json")) && !File.Exists(Path.Combine(dir, "LOGGED_IN.flag"))) return true;
        SetStatus("✗ 旧的登录信息清不掉（文件被占用）", "关掉正在运行的浏览器窗口后再点一次");
        Log("旧的铺货店登录信息清不掉（文件被占用），未出二维码。");
        return false;
    }

    /// <summary>铺货店「重新扫码」：准备好运行体后清掉本机登录态，再出二维码。</summary>
    private async void BtnReloginTarget_Click(object sender, RoutedEventArgs e)
    {
        // Checked before preparation so a running task is not disturbed by a runner update.
        if (_busy) { Toast("有任务正在运行，请先点「停止」"); return; }
        // Stops if the runner is not ready; EnsureReadyAsync has already shown why.
        if (!await EnsureReadyAsync()) return;      // 失败时 EnsureReadyAsync 内部已给出明确提示
        Toast("正在清除铺货店登录信息…");
        Log("铺货店「重新扫码」：先清掉本机登录态（含浏览器 cookie），再出二维码。");
        await StartTargetLoginAsync();
    }

    /// <summary>
    /// Rescanning a source store runs the same flow as adding a new one.
    /// </summary>
    private void BtnReloginSource_Click(object sender, RoutedEventArgs e) => BtnLoginSource_Click(sender, e);

    private async void BtnUseStore_Click(object sender, RoutedEventArgs e)
    {
        // Works on the list's current selection; the row button variant uses its Tag instead.
        if (LstStores.SelectedItem is not StoreRow row)
        {
            SetStatus($"✗ 先在上面的列表里选中一家采集店", "也可以直接点某家店后面的「用它搬商品」");
            Toast("先选中一家已授权的采集店");
            Log("先选中一家已授权的采集店");
            return;
        }
        await UseStoreAsync(row.Name);
    }

    // ---------- switch sources/targets ----------
    /// <summary>「用它搬商品」：切到这家采集店并读取它的商品列表。
    /// 铺货店没登录或采集店登录已失效时先拦下，采集店失效可直接扫码重新登录。</summary>
    private async Task UseStoreAsync(string name)
    {
        // Order: wait until idle, require the target login, verify this store's session, then save
        // it as current and load its list. Every failed check returns without changing the current
        // store.
        if (string.IsNullOrWhiteSpace(name)) return;
        // Gives a task that is finishing up a chance to end instead of refusing outright.
        if (!await WaitIdleAsync("切换采集店")) return;

        SetStatus($"正在切换到「{name}」…（检查登录 → 读取商品 → 运费模板）", "这个过程是一次性的，走完就会自动跳到「② 采集商品」");
        // 铺货店没登录时无法上架，先拦下
        if (!TargetLoggedIn())
        {
            SetStatus($"✗ 铺货店未登录（这是「上架到哪」的那家店）",
                      "先在「① 店铺授权」扫码登录铺货店，再点「用它搬商品」。采集店「" + name + "」本身没问题，只差铺货店。");
            Toast("铺货店未登录，请先扫码登录铺货店");
            Log("采集店切换被拦：铺货店未登录,无法上架");
            return;
        }
        // Probes this store's own session. On failure, the list is refreshed to show the expired
        // state, and the dialog can start a source scan directly.
        if (!_api.CheckSourceLogin(name))
        {
            SetStatus($"✗ 采集店「{name}」登录已失效，需要重新扫码",
                                   "点「重新扫码」用这家店的拼多多商家版 App 扫码；登录成功后会自动拉取该店商品列表");
            Toast($"采集店「{name}」登录已失效，请重新扫码");
            Log($"采集店「{name}」登录已失效，已拦下（未进入采集页）");
            RefreshStores();   // 刷新列表里「登录已失效」那列
            var failWindow = Window.GetWindow(this);
            if (failWindow is not null && ConfirmDialog.Show(
                failWindow,
                "采集店登录已失效",
                $"**采集店「{name}」**（从哪搬货的那家店）的登录已失效 —— 隔夜过期，或在这家店的后台被退出登录。\n\n铺货店不受影响，不用重扫。\n\n现在用【采集店「{name}」】的拼多多商家版 App 扫码登录？\n扫码成功后会自动读取该店商品列表。",
                "扫码登录这家采集店"))
            {
                Log($"开始重新扫码登录采集店：{name}");
                await StartSourceLoginAsync();
            }
            return;
        }
        // 记住当前采集店
        _api.SaveStores(_api.LoadStores().ToList(), name);
        Log($"切换到采集店：{name}");
        RefreshStores();

        Ui(() => Tabs.SelectedIndex = 1);   // 跳到「② 采集商品」
        SetStatus($"✓ 当前采集店：{name}", "正在拉取该店商品列表…");
        Toast($"已切换到采集店：{name}");
        await LoadLinksAsync();   // 自动读这家商品列表
    }

    /// <summary>「取消授权」：把列表里选中的采集店去掉
    /// <para>（这家店以后必须重新扫码才能用）。</para></summary>
    private void BtnRevokeStore_Click(object sender, RoutedEventArgs e)
    {
        if (LstStores.SelectedItem is not StoreRow row)
        {
            SetStatus($"✗ 先选中一家要取消授权的采集店", "也可以直接点某家店后面的「取消授权」");
            Toast("先选中一家采集店");
            return;
        }
        RevokeStore(row.Name);
    }

    private void RevokeStore(string name)
    {
        // Removed only from the local list; using this store again needs a new scan.
        _api.RemoveStore(name);
        Log($"已取消授权：{name}");
        RefreshStores();
        SetStatus($"✓ 已取消授权：{name}");
        Toast($"已取消授权：{name}");
    }

    /// <summary>双击店铺行 = 「用它搬商品」快捷操作。</summary>
    private void LstStores_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => BtnUseStore_Click(sender, new RoutedEventArgs());

    // ---------- load & render ----------
    /// <summary>从输入框读取要拉的平台页数，夹到 1~50（无效输入按 3），并回写到输入框。</summary>
    private int ReadLoadPages()
    {
        // "7" gives 7, "80" gives 50, and "abc" or an empty box gives 3. The value actually used
        // is written back so the box shows it.
        var raw = UiGet(() => TxtLoadPages.Text) ?? "";
        var n = int.TryParse(raw.Trim(), out var v) ? Math.Clamp(v, 1, 50) : 3;
        Ui(() => TxtLoadPages.Text = n.ToString());
        return n;
    }

    /// <summary>读取采集店最新的若干平台页商品（页数取自输入框，默认 3），
    /// 替换当前列表并标出已采集/已搬家；读完顺带准备运费模板。</summary>
    private async Task LoadLinksAsync()
    {
        // Replaces the whole list: fetches the newest pages from offset 0, rebuilds _items and
        // _collected from disk records, clears any search and returns to page 1.
        if (!await EnsureReadyAsync()) { SetStatus($"✗ 运行体未就绪"); Toast("运行体未就绪"); return; }
        var cts = BeginTask();
        SetBusy(true, $"正在拉取采集店商品列表…");
        SetListLoading(true);
        try
        {
            var want = ReadLoadPages();
            Log($"读取采集店最新 {want} 页商品（平台每页 10 个，按上架时间倒序）…");
            // Arguments are the page count and the number of pages to skip. Recording the count
            // lets the next-page button continue from the right platform page.
            var batch = await _api.FetchSourcePagesAsync(want, 0, Log, cts.Token);
            var fetched = batch.Items;
            _loadedPlatformPages = want;
            // The runner's end flag stops the next-page button from fetching again.
            _listEnd = batch.End;
            var (collectedGids, migratedGids) = _api.LoadCollectState();

            // Both collections are rebuilt, not merged, so rows and flags from a previously
            // selected store disappear.
            _collected.Clear();
            foreach (var g in collectedGids) _collected.Add(g);
            _items.Clear();
            foreach (var it in fetched)
            {
                it.Collected = collectedGids.Contains(it.Gid);
                it.Migrated = migratedGids.Contains(it.Gid);
                _items.Add(it);
            }

            _searchIds = null;
            _searchExtra.Clear();
            _page = 1;
            RenderPage();
            // An empty result usually means an expired source session or an empty store, and the
            // message says so.
            if (fetched.Count > 0)
            {
                SetStatus($"✓ 取到 {fetched.Count} 个商品", $"勾选要采集的商品 → 点「🚚 一键搬家」");
                Toast($"取到 {fetched.Count} 个商品");
            }
            else
            {
                SetStatus($"✗ 没取到商品", "可能采集店未登录，或该店没有商品");
                Toast("没取到商品，请检查采集店登录状态");
            }
        }
        catch (Exception ex)
        {
            SetStatus($"✗ 获取商品列表失败：{ex.Message}", $"{ex}");
            Toast("获取商品列表失败");
            Log($"获取商品列表失败：{ex.Message} | {ex.StackTrace}");
        }
        finally { SetListLoading(false); EndTask(); }

        // Runs after EndTask has cleared _busy, because EnsureFreightAsync returns early while a
        // task is marked busy.
        await EnsureFreightAsync();
    }

    private async void BtnLoadLinks_Click(object sender, RoutedEventArgs e) => await LoadLinksAsync();

    /// <summary>有任务在跑时先等它收尾（最多约 30 秒）；等不到就提示先点「停止」并返回 false。</summary>
    private async Task<bool> WaitIdleAsync(string what)
    {
        // Polls every 300 ms up to 100 times, about 30 seconds, and returns true as soon as _busy
        // clears.
        if (!_busy) return true;
        SetStatus($"正在等上一个任务收尾…", $"{what} 会在它结束后自动继续，请稍候");
        Log($"「{what}」：后台还有任务在跑，先等它收尾再继续（不打断它，避免数据读半截）。");
        for (var i = 0; i < 100 && _busy; i++)        // 最多再等约 30s（任务已在收尾，通常几秒）
            await Task.Delay(300).ConfigureAwait(true);
        if (!_busy) return true;
        SetStatus("✗ 还有任务没结束，先点「停止」再切换", "等它跑完通常只需要几秒；一直不停就点「停止」");
        Toast("还有任务在跑，先点「停止」");
        return false;
    }


    private async Task EnsureFreightAsync()
    {
        // Returns early while busy or logged out. The cache counts as present only if it holds
        // some template other than the default name; otherwise a fetch runs.
        if (_busy) return;
        if (!TargetLoggedIn()) return;       // 铺货店没登录拉不到模板
        var (names, saved) = _api.LoadFreight();
        var templates = names.Where(n => n != "新疆西藏不配送默认模板").ToList();
        if (templates.Count > 0)
        {
            // 本地已有缓存：优先当前输入，其次上次所选，再次缺省模板
            var typed = SelectedFreight();
            // Pick order: typed text if it is cached, then the last saved pick, then the default
            // name, then the first entry. For example, cache [A, B], saved B and an empty box
            // gives B, since an empty box reads as the default name, which is not cached.
            var pick = names.Contains(typed) ? typed
                     : names.Contains(saved) ? saved
                     : names.Contains("新疆西藏不配送默认模板") ? "新疆西藏不配送默认模板"
                     : names[0];
            SetFreightList(names, pick);
            Log($"运费模板已有本地缓存（{names.Count} 个），跳过抓取；"
                + $"要刷新请点「抓取铺货店模板」。");
            return;
        }

        Log($"本地还没有运费模板，随商品列表一起抓一次…");
        await TryFetchFreightAsync();
    }

    /// <summary>当前要显示的商品：搜索模式按粘贴的 ID 顺序取，否则按「只看没搬过的」筛选。</summary>
    private List<PddSourceItem> CurrentView()
    {
        // In search mode, the first row per Gid wins, with loaded rows before placeholders. For
        // example, pasted [x, y, z] with y loaded and a placeholder for x gives [x, y], and z is
        // dropped because it has no row.
        if (_searchIds is not null)
        {
            // 搜索模式下：把已加载的 + 新搜到的合并，按用户粘贴的 ID 顺序取出存在的
            // （gid 相同视为同一商品；优先取已加载结果，其次取搜索新增的）
            var byGid = _items.Concat(_searchExtra).GroupBy(i => i.Gid)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            return _searchIds.Where(byGid.ContainsKey).Select(g => byGid[g]).ToList();
        }
        // Read through UiGet so the method works from any caller. The filter hides rows marked
        // Collected.
        var only = UiGet(() => ChkOnlyNew.IsChecked == true);
        IEnumerable<PddSourceItem> src = only ? _items.Where(i => !i.Collected) : _items;
        return src.ToList();
    }

    /// <summary>
    /// Everything runs in one UI dispatch: compute the view, clamp the page, bind the slice, update
    /// labels and placeholder, start thumbnail loading, then mute row events for this layout pass
    /// and resync the page checkbox.
    /// </summary>
    private void RenderPage()
    {
        Dispatcher.Invoke(() =>
        {
            var view = CurrentView();
            // Ceiling of count over 20, at least 1: 41 rows give 3 pages and 0 rows give 1.
            var pages = Math.Max(1, (view.Count + PerPage - 1) / PerPage);
            _page = Math.Clamp(_page, 1, pages);

            var pageItems = view.Skip((_page - 1) * PerPage).Take(PerPage).ToList();

            var shownPage = _page;
            var shownCount = view.Count;
            var loadedCount = _items.Count;
            var searching = _searchIds is not null;

            GridItems.ItemsSource = pageItems;
            TxtPage.Text = $"第 {shownPage}/{pages} 页（共 {shownCount} 个）";
            TxtListHint.Text = searching
                ? $"搜索结果 {shownCount} 个（已加载 {loadedCount} 个，点「清除搜索」恢复）"
                : $"已加载 {loadedCount} 个商品";
            // The filter state is passed in so the placeholder can say whether the filter hid
            // every row.
            UpdateListEmpty(pageItems.Count, loadedCount, searching, ChkOnlyNew.IsChecked == true);

            // 加载本页缩略图
            ThumbLoader.LoadAsync(pageItems);
            // Rebinding recreates the row checkboxes, which fire Changed. Muting first keeps those
            // events from posting misleading status messages.
            SuppressRowStatusForThisLayout();
            SyncPageSelectBox();
        });
    }

    /// <summary>列表为空时显示占位提示（加载中 / 没选采集店 / 搜索无结果 / 都搬过了 / 没读到商品）。</summary>
    private void UpdateListEmpty(int pageCount, int loaded, bool searching, bool onlyNew)
    {
        try
        {
            // The placeholder stays hidden when the page has rows, or when rows are loaded and no
            // fetch is running.
            if (pageCount > 0) { PnlListEmpty.Visibility = Visibility.Collapsed; return; }
            if (!_listLoading && loaded > 0) { PnlListEmpty.Visibility = Visibility.Collapsed; return; }

            // 区分「根本没选店」与「读取失败/没商品」
            var store = UiGet(() => _api.ReadSourceStoreName()) ?? "";

            string icon, title, sub;
            // Priority: loading, then no source store, then a search without matches, then the
            // filter, then nothing read.
            if (_listLoading)
            {
                icon = "⏳"; title = "正在拉取商品列表…"; sub = "正在从采集店读取商品，请稍等";
            }
            else if (string.IsNullOrWhiteSpace(store))
            {
                icon = "🏬"; title = "还没有选择采集店";
                sub = "到「① 店铺授权」点「用它搬商品」，选好采集店后这里会自动读取商品列表";
            }
            else if (searching)
            {
                icon = "🔍"; title = "没有匹配到商品";
                sub = "这些 ID / 链接在已加载的商品里找不到；点「清除搜索」可恢复显示全部";
            }
            else if (onlyNew)
            {
                icon = "✅"; title = "已加载的商品都搬过了";
                sub = "取消勾选「只看没搬过的」可以看到全部商品；或点「刷新商品列表」读最新的";
            }
            else
            {
                icon = "📦"; title = "这家采集店没有读到商品";
                sub = "点左上角「⟳ 刷新商品列表」重试一次；若一直为空，检查采集店登录是否失效";
            }

            TxtListEmptyIcon.Text = icon;
            TxtListEmptyTitle.Text = title;
            TxtListEmptySub.Text = sub;
            PnlListEmpty.Visibility = Visibility.Visible;
        }
        catch
        {
            // 占位提示绝不能影响主流程
        }
    }

    /// <summary>切换「正在加载列表」状态并重绘当前页。</summary>
    private void SetListLoading(bool loading)
    {
        // Re-renders right away so the placeholder switches between the loading text and the final
        // state.
        _listLoading = loading;
        RenderPage();
    }

    /// <summary>把新读到的商品行去重并入列表，标出已采集/已搬家，返回新增个数。</summary>
    private int MergeItems(IEnumerable<PddSourceItem> rows)
    {
        // Collected Gids from disk are added to _collected without removing any. Only rows with
        // new Gids are appended; existing rows keep their own flags. Returns the number appended.
        var (collectedGids, migratedGids) = _api.LoadCollectState();
        foreach (var g in collectedGids) _collected.Add(g);
        var existing = new HashSet<string>(_items.Select(i => i.Gid), StringComparer.Ordinal);
        var added = 0;
        foreach (var it in rows)
        {
            if (existing.Add(it.Gid))
            {
                it.Collected = collectedGids.Contains(it.Gid);
                it.Migrated = migratedGids.Contains(it.Gid);
                _items.Add(it);
                added++;
            }
        }
        return added;
    }

    // ---------- 选商品页：全店采集 / 搜索 / 翻页 ----------

    private async void BtnCollectAll_Click(object sender, RoutedEventArgs e)
    {
        // Flow: check busy, target login and runner; read every product as a task of its own that
        // ends before confirmation; merge into the list; then ask the user and run the move as a
        // separate task.
        if (_busy) { Toast("上一个任务还在进行中"); return; }
        if (!TargetLoggedIn())
        {
            SetStatus($"✗ 铺货店未登录，无法搬家", "到「① 店铺授权」扫码登录铺货店");
            Toast("铺货店未登录，请先扫码登录");
            return;
        }
        if (!await EnsureReadyAsync()) { SetStatus($"✗ 运行体未就绪"); Toast("运行体未就绪"); return; }

        // 先读全店商品，确认后再搬
        var cts = BeginTask();
        SetBusy(true, $"正在读取全店商品（商品多时需要几分钟）…");
        Toast("开始读取全店商品");
        SetListLoading(true);
        PddSourceBatch listing;
        int collectCost;
        string hint;
        try
        {
            Log($"全店采集：读取采集店全部商品（平台每页 10 个，按店内总数自动翻页）…");
            // May read many platform pages; the runner pages through until the store's total is
            // reached.
            listing = await _api.FetchAllSourceAsync(Log, cts.Token);
        }
        catch (Exception ex)
        {
            SetStatus($"✗ 读取全店商品失败：{ex.Message}");
            Toast("读取全店商品失败");
            Log($"读取全店商品失败：{ex.Message}");
            SetListLoading(false);
            EndTask();
            return;
        }
        SetListLoading(false);
        EndTask();

        // A Stop pressed during listing ends here, before anything is merged into the list.
        if (cts.IsCancellationRequested)
        {
            SetStatus("已停止");
            Toast("已停止");
            return;
        }
        if (listing.Items.Count == 0)
        {
            SetStatus($"✗ 没读到商品", "可能采集店未登录，或该店没有商品");
            Toast("没读到商品，请检查采集店登录状态");
            return;
        }

        var added = MergeItems(listing.Items);
        // A full read reaches the end, so next page stops fetching. Platform pages are estimated
        // at 10 rows per page, so 95 rows give 10.
        _listEnd = true;
        _loadedPlatformPages = Math.Max(_loadedPlatformPages, (_items.Count + 9) / 10);
        _searchIds = null;

        _page = 1;
        RenderPage();

        // 已搬家的商品跳过，不重复搬
        var all = listing.Items.Select(b => _items.First(i => i.Gid == b.Gid)).ToList();
        var migratedN = all.Count(i => i.Migrated);
        var todo = all.Where(i => !i.Migrated).ToList();
        // Only items without a collect record need a new charge; collected ones may still be
        // charged if marked unpaid.
        var needCollect = todo.Count(i => !_collected.Contains(i.Gid));
        Log($"全店共 {all.Count} 个：已搬家 {migratedN} 个（跳过），待搬 {todo.Count} 个（其中需新采集 {needCollect} 个）");

        if (todo.Count == 0)
        {
            SetStatus($"✓ 全店 {all.Count} 个商品都已搬家", "不会重复搬，也不会重复扣积分");
            Toast("全店商品都已搬家");
            return;
        }

        collectCost = await NativePddMoverApi.CollectCostAsync();
        // Worst-case charge is new collects times the unit cost: 12 items at 5 points each shows
        // 60.
        hint = collectCost > 0
            ? $"预计最多扣 {needCollect * collectCost} 积分（每个 {collectCost} 积分，采集或搬运失败都会退回）"
            : "采集当前免费";
        if (!TechConfirmWindow.Confirm(this, "全店采集",
            $"这家采集店共 {all.Count} 个商品。\n已搬家 {migratedN} 个（自动跳过），本次要搬 {todo.Count} 个，其中需新采集 {needCollect} 个。\n{hint}。",
            "商品多时耗时较长，中途可点「停止」；没搬成的积分会自动退回，已采集的可点「补搬未完成的」继续。",
            $"开始搬 {todo.Count} 个", "取消"))
        {
            SetStatus($"已读取全店 {all.Count} 个商品，未开始搬家", "可在表格里勾选部分商品再点「一键搬家」");
            Toast("已取消全店采集");
            return;
        }

        // The migrated count is passed as skipped so the final summary reports it.
        await RunMoveAsync(todo.Select(i => new MoveJob(i.Gid, i.Title, i)).ToList(), migratedN);
    }

    // ---------- 「② 采集商品」搜索商品 ----------

    private void BtnSearchIds_Click(object sender, RoutedEventArgs e)
    {
        // Accepts links or raw numeric IDs; nothing is searched when none are found.
        var ids = NativePddMoverApi.ParseGoodsIds(TxtLink.Text);
        if (ids.Count == 0)
        {
            SetStatus($"✗ 没识别到商品ID", "粘贴商品链接（含 goods_id=）或 12 位以上商品 ID，多个用空格/换行分隔");
            Toast("没识别到商品ID");
            return;
        }

        var gidSet = new HashSet<string>(_items.Select(i => i.Gid), StringComparer.Ordinal);
        var migrated = _api.LoadMigrated();   // 已搬家的不勾选

        // 去掉上一轮搜索留下、这次没粘贴的占位行；
        // 不在已加载列表里的 ID 补成占位行，照常勾选，搬家时从采集店直接拉取。
        _searchExtra.RemoveAll(x => !ids.Contains(x.Gid));
        // IDs already loaded use their real rows. Every other ID gets one placeholder row, reused
        // if an earlier search created it, with flags from _collected and the migrated record.
        foreach (var g in ids)
        {
            if (gidSet.Contains(g)) continue;
            if (_searchExtra.Any(x => x.Gid == g)) continue;
            _searchExtra.Add(new PddSourceItem(g, "（不在已加载列表里，可直接采集）", "", "", "")
            {
                Collected = _collected.Contains(g),
                Migrated = migrated.Contains(g)
            });
        }

        _searchIds = [.. ids];
        // 搜索结果里没搬家的自动勾选
        var selected = 0;
        // Pre-selects every non-migrated row of the new view, so pasted IDs are ready for the move
        // button.
        foreach (var it in CurrentView())
        {
            it.Selected = !it.Migrated;
            if (it.Selected) selected++;
        }
        _page = 1;
        RenderPage();

        // Counts how many of the pasted IDs were already in the loaded list.
        var inList = ids.Count(gidSet.Contains);
        SetStatus($"✓ 搜到 {ids.Count} 个商品ID（已加载列表里 {inList} 个），已勾选未搬家的 {selected} 个",
                  "点「🚚 一键搬家」或「采集这些」开始搬；点「清除搜索」恢复全部");
        Toast($"搜到 {ids.Count} 个，已勾选 {selected} 个");
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Leaves the current list untouched when no search is active.
        if (_searchIds is null) { Toast("当前没有搜索"); return; }
        _searchIds = null;
        _searchExtra.Clear();
        _page = 1;
        RenderPage();
        SetStatus($"已清除搜索，显示全部已加载商品");
        Toast("已清除搜索");
    }

    /// <summary>删除勾选商品的本地「已采集」记录（连同本地采集档案）；采集店、铺货店里的商品不动。</summary>
    private void BtnForget_Click(object sender, RoutedEventArgs e)
    {
        // Uses CurrentView rather than the grid, so selected rows on other pages are included.
        var chosen = CurrentView().Where(x => x.Selected).ToList();
        if (chosen.Count == 0)
        {
            SetStatus($"✗ 先勾选要删除的商品", "只删本地「已采集」记录，不会动采集店 / 铺货店里的商品");
            Toast("先勾选要删除的商品");
            return;
        }


        var window = Window.GetWindow(this);
        // Without an owner window no dialog is shown and the records are removed directly.
        if (window is not null)
        {
            var ok = ConfirmDialog.Show(
                window,
                "删除这些记录？",
                "将从「已采集」记录里删除 " + chosen.Count + " 个商品（连同本地采集档案）。\n\n"
                + "· 采集店、铺货店里的商品一概不动\n"
                + "· 删除后不再出现在「查看未搬完的」里\n"
                + "· 以后想搬需要重新采集（会重新扣积分）",
                "删除");
            if (!ok) return;
        }

        var gids = chosen.Select(x => x.Gid).ToList();
        // Returns how many records were actually removed, which may differ from the number
        // selected.
        var n = _api.ForgetCollected(gids);

        // Clears the flags on the rows and in memory to match disk; Selected is reset so the rows
        // do not stay queued for a move.
        foreach (var it in chosen)
        {
            _collected.Remove(it.Gid);
            it.Collected = false;
            it.Selected = false;
        }

        // 搜索模式下同步剪枝已没有的 ID
        if (_searchIds is not null)
        {
            _searchIds = _searchIds.Where(g => _collected.Contains(g)).ToList();
            _searchExtra.RemoveAll(x => !_searchIds.Contains(x.Gid));
            if (_searchIds.Count == 0) { _searchIds = null; _searchExtra.Clear(); }
        }

        RenderPage();
        RefreshMigrateButton();
        SetStatus($"✓ 已删除 {n} 个记录", "不再计入未搬完；要重新搬请重新采集");
        Toast($"已删除 {n} 个记录");
    }

    private void ChkSelectPage_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Handling the click in preview skips the checkbox's own three-state cycle. Any state
        // other than fully checked means "select all".
        if (!ChkSelectPage.IsEnabled) return;
        // 自己处理点击，不让 CheckBox 走默认的三态切换
        e.Handled = true;
        // 已全选时再点就是取消全选
        SetPageSelection(ChkSelectPage.IsChecked != true);
    }

    private void ChkSelectPage_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter and Space do the same as a click, so the keyboard cannot trigger the default
        // three-state cycle either.
        if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space)
        {
            e.Handled = true;
            SetPageSelection(ChkSelectPage.IsChecked != true);
        }
    }

    private void RowCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingPageSelect) return;    // 「全选本页」自己批量改时避免互相触发
        SyncPageSelectBox();               // 逐行改时保持「全选本页」同步（全选 → 变「本页已全选」）
        if (_suppressRowStatus) return;    // 切页 / 筛选 / 搜索重建列表时的事件不报

        // 逐行勾选/取消也播报当前页状态
        var total = GridItems.Items.OfType<PddSourceItem>().Count();
        var chosen = GridItems.Items.OfType<PddSourceItem>().Count(i => i.Selected);
        SetStatus($"本页已勾选 {chosen} / {total} 个", "点「🚚 一键搬家」开始采集与搬运");
    }

    /// <summary>列表重建期间暂停逐行勾选的状态播报，布局完成后自动恢复。</summary>
    private void SuppressRowStatusForThisLayout()
    {
        // Cleared by a Loaded-priority callback, which runs after pending layout and render work,
        // so row events raised while the grid rebuilds stay muted.
        _suppressRowStatus = true;
        Dispatcher.BeginInvoke(() => _suppressRowStatus = false, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void SetPageSelection(bool select)
    {
        // Takes the rows of the current page only; other pages keep their selection.
        var rows = UiGet(() => GridItems.Items.OfType<PddSourceItem>().ToList());
        if (rows is null || rows.Count == 0)
        {
            SyncPageSelectBox();
            SetStatus("本页没有可勾选的商品", "先点「刷新商品列表」把商品读出来，再勾选");
            Toast("本页没有商品");
            return;
        }

        // Each row's Selected is set directly, then the items are refreshed so the checkboxes
        // reread their values. The guard flag is restored even if this fails.
        _syncingPageSelect = true;
        SuppressRowStatusForThisLayout();
        try
        {
            foreach (var it in rows)
                it.Selected = select;
            Ui(() => GridItems.Items.Refresh());
        }
        finally
        {
            _syncingPageSelect = false;
        }

        // Runs after the guard is cleared, so the header box reflects the new selection.
        SyncPageSelectBox();
        // 批量勾选/取消后给出反馈
        if (select)
        {
            SetStatus($"✓ 已勾选本页 {rows.Count} 个商品", "点「🚚 一键搬家」开始采集与搬运（再点一下「全选本页」即可取消）");
            Toast($"已勾选 {rows.Count} 个");
        }
        else
        {
            SetStatus($"✓ 已取消本页 {rows.Count} 个商品的勾选", "想再勾上就再点一下「全选本页」，也可以逐行勾");
            Toast($"已取消勾选 {rows.Count} 个");
        }
    }

    /// <summary>按本页勾选情况同步「全选本页」的三态：全勾 = 勾，部分 = 半勾，没有 = 不勾。</summary>
    private void SyncPageSelectBox()
    {
        if (_syncingPageSelect) return;
        Ui(() =>
        {
            if (_syncingPageSelect) return;
            var rows = GridItems.Items.OfType<PddSourceItem>().ToList();
            var chosen = rows.Count(i => i.Selected);
            // 20 rows with 7 selected gives null (indeterminate), all 20 gives checked, and 0 rows
            // gives unchecked.
            bool? state = rows.Count == 0 || chosen == 0 ? false
                : chosen == rows.Count ? true
                : null;
            if (ChkSelectPage.IsChecked != state) ChkSelectPage.IsChecked = state;   // 状态没变就不写，免得触发事件
        });
    }

    private void BtnPrevPage_Click(object sender, RoutedEventArgs e)
    {
        // The first page is the lower bound; nothing is re-rendered.
        if (_page <= 1) { SetStatus($"已经是第 1 页"); Toast("已经是第 1 页"); return; }
        _page--; RenderPage();
        SetStatus($"第 {_page} 页");
    }

    /// <summary>
    /// Three stages: move forward within loaded rows; otherwise stop for a search or the list end;
    /// otherwise fetch two more platform pages after the ones already read and append new Gids.
    /// </summary>
    private async void BtnNextPage_Click(object sender, RoutedEventArgs e)
    {
        // 本地页：已读过的下一页直接看
        if (_page < LocalPageCount()) { _page++; RenderPage(); SetStatus($"第 {_page} 页"); return; }

        // 搜索结果就是结果本身，不去拉更多（否则「下一页」会把搜索结果又冲掉）
        if (_searchIds is not null)
        {
            SetStatus($"已是搜索结果最后一页", "点「清除搜索」恢复全部商品");
            Toast("已是搜索结果最后一页");
            return;
        }
        if (_listEnd) { SetStatus($"✓ 已到采集店最后一页"); Toast("已经是最后一页了"); return; }
        if (_busy) { Toast("上一个任务还在进行中"); return; }
        if (_loadedPlatformPages <= 0) { SetStatus($"请先点「刷新商品列表」"); Toast("请先点「刷新商品列表」"); return; }
        if (!await EnsureReadyAsync()) { SetStatus($"✗ 运行体未就绪"); Toast("运行体未就绪"); return; }

        var cts = BeginTask();
        SetBusy(true, $"正在读取更早的商品…");
        SetListLoading(true);
        try
        {
            // 接着已读过的平台页再读 2 页
            var skipPages = _loadedPlatformPages;
            var want = 2;
            Log($"继续读取采集店第 {skipPages + 1}~{skipPages + want} 页…");
            var batch = await _api.FetchSourcePagesAsync(want, skipPages, Log, cts.Token);
            var (collectedGids, migratedGids) = _api.LoadCollectState();
            var existing = new HashSet<string>(_items.Select(i => i.Gid), StringComparer.Ordinal);
            var added = 0;
            // 去重后追加到列表末尾
            foreach (var it in batch.Items)
            {
                if (existing.Add(it.Gid))
                {
                    it.Collected = collectedGids.Contains(it.Gid);
                    it.Migrated = migratedGids.Contains(it.Gid);
                    _items.Add(it);
                    added++;
                }
            }

            // 读到商品才推进平台页计数；读空即视为到底
            if (batch.Items.Count > 0) _loadedPlatformPages += want;
            // An empty batch also marks the end, even if the runner did not report it.
            _listEnd = batch.End || batch.Items.Count == 0;

            var before = _page;
            // Moves to the next local page only if the new rows created one; with the filter on,
            // they may all be hidden.
            if (_page < LocalPageCount()) _page++;
            RenderPage();

            if (added > 0)
            {
                SetStatus($"✓ 又读取了 {added} 个商品（第 {_page} 页）",
                          _listEnd ? "已到采集店最后一页" : "");
                Toast(_page > before ? $"第 {_page} 页" : $"又读取了 {added} 个（已搬过的被隐藏）");
            }
            else
            {
                SetStatus($"✓ 已到采集店最后一页", "没有更早的商品了");
                Toast("已经是最后一页了");
            }
        }
        catch (Exception ex)
        {
            SetStatus($"✗ 读取下一页失败：{ex.Message}");
            Toast("读取下一页失败");
            Log($"读取下一页失败：{ex.Message}");
        }
        finally { SetListLoading(false); EndTask(); }
    }

    /// <summary>
    /// Same ceiling formula as RenderPage, applied to the current view.
    /// </summary>
    private int LocalPageCount()
        => Math.Max(1, (CurrentView().Count + PerPage - 1) / PerPage);

    // ---------- 「② 采集商品」勾选与搬家 ----------

    private async void BtnCollect_Click(object sender, RoutedEventArgs e)
    {
        // Reads GridItems, so only selected rows on the current page are moved, unlike BtnForget,
        // which works on the whole view.
        var selected = GridItems.Items.OfType<PddSourceItem>().Where(i => i.Selected).ToList();
        if (selected.Count == 0)
        {
            SetStatus($"✗ 先勾选要搬家的商品", "点行首 ☐ 变 ☑，或点「全选本页」");
            Toast("先勾选要搬家的商品");
            Log($"先勾选要搬家的商品（点行首 ☐ 变 ☑，或点「全选本页」）");
            return;
        }
        // 已搬家的直接跳过，不重复搬
        var jobs = selected.Where(i => !i.Migrated)
            .Select(i => new MoveJob(i.Gid, i.Title, i)).ToList();
        // The number of selected rows left out because they are already migrated; it is passed on
        // for the summary.
        var skipped = selected.Count - jobs.Count;
        if (jobs.Count == 0)
        {
            SetStatus($"✓ 勾选的 {selected.Count} 个商品都已搬家", "不会重复搬，也不会重复扣积分");
            Toast("勾选的商品都已搬家");
            return;
        }
        await RunMoveAsync(jobs, skipped);
    }

    private async void BtnCollectLink_Click(object sender, RoutedEventArgs e)
    {
        var ids = NativePddMoverApi.ParseGoodsIds(TxtLink.Text);
        if (ids.Count == 0)
        {
            SetStatus($"✗ 没识别到商品ID", "粘贴拼多多商品链接，或直接粘贴商品ID（多个用空格/换行分隔）");
            Toast("没识别到商品ID");
            return;
        }

        // 已加载的商品带上标题和行对象，搬完就地更新状态
        var migrated = _api.LoadMigrated();
        // First row per Gid wins, with loaded rows before placeholders.
        var byGid = _items.Concat(_searchExtra).GroupBy(i => i.Gid)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var jobs = new List<MoveJob>();
        int skipped = 0;
        foreach (var gid in ids)
        {
            // 本地已标记搬家过的直接跳过，防止重复搬家扣积分
            byGid.TryGetValue(gid, out var known);
            // Skipped when either the row flag or the on-disk migrated record says so, so a
            // migrated ID that is not loaded is still skipped.
            if (known?.Migrated == true || migrated.Contains(gid)) { skipped++; continue; }
            // An unknown ID uses the ID itself as its title and carries no row.
            jobs.Add(new MoveJob(gid, known?.Title ?? gid, known));   // Item 一并传入，搬完就地改「已采集」
        }
        if (jobs.Count == 0)
        {
            SetStatus(ids.Count == 1 ? $"✓ 商品 {ids[0]} 已搬家" : $"✓ 这 {ids.Count} 个商品都已搬家",
                      "不会重复搬，也不会重复扣积分");
            Toast(ids.Count == 1 ? "该商品已搬家" : "这些商品都已搬家");
            return;
        }
        Log($"搜索ID采集：共 {ids.Count} 个，跳过已搬家 {skipped} 个，开始搬 {jobs.Count} 个");
        await RunMoveAsync(jobs, skipped);
    }

    /// <summary>搬家主流程：先逐个采集（扣积分，采集失败自动退回；已采集的不再扣），
    /// 再把已采集的商品搬到铺货店；确认没搬成的退回积分，中途停止或出错也会退回在途积分。</summary>
    private async Task RunMoveAsync(IReadOnlyList<MoveJob> jobs, int skipped)
    {
        // Rechecks busy, target login and the source store's session, because callers may have
        // passed their own checks earlier. Each failure switches to the first tab.
        if (_busy) { Toast("上一个任务还在进行中"); return; }
        if (!TargetLoggedIn())
        {
            SetStatus($"✗ 铺货店未登录，无法搬家", "到「① 店铺授权」扫码登录铺货店");
            Toast("铺货店未登录，请先扫码登录");
            Ui(() => Tabs.SelectedIndex = 0);
            return;
        }

        // 采集店必须已选且登录有效
        var source = _api.LoadCurrentStore();
        if (string.IsNullOrEmpty(source))
        {
            SetStatus($"✗ 未选择采集店", "请先在「① 店铺授权」选择一家采集店");
            Toast("请先选择采集店");
            Ui(() => Tabs.SelectedIndex = 0);
            return;
        }
        if (!_api.CheckSourceLogin(source))
        {
            SetStatus($"✗ 采集店「{source}」授权已失效", "请到「① 店铺授权」重新登录该采集店");
            Toast($"采集店「{source}」授权已失效，请重新登录");
            Ui(() => Tabs.SelectedIndex = 0);
            return;
        }

        // Shows the log tab, where the runner's lines appear during the move.
        Ui(() => Tabs.SelectedIndex = 2);   // 切到「③ 日志」看完整过程

        // Copies the publish mode and the freight text into _api before the task starts, and
        // returns the label used in messages.
        var where = ApplyPublishMode();
        var cts = BeginTask();
        var ct = cts.Token;
        var total = jobs.Count;

        SetBusy(true, $"正在搬家 {total} 个商品…");
        // Collecting spans 0 to 80%, publishing starts at 80%, and the end sets 100%.
        var overall = 0.0;                     // 0% → 100% 走全过程
        SetProgress(overall, $"准备搬家 {total} 个商品");

        _migResults.Clear();
        _curGid = "";
        MigCardSet(total, 0, "采集", "准备开始", 0, 0);
        Toast($"开始搬家 {total} 个商品");
        // ===================== 第一步·采集 =====================
        var toMigrate = new List<string>();
        // Gids charged in this run, used to decide which failed or interrupted items get refunds.
        // It is emptied once publishing has been settled, so a later interruption does not refund
        // again.
        var chargedThisRun = new HashSet<string>(StringComparer.Ordinal);
        int collectFail = 0, billFail = 0;
        int chargedSum = 0, refundedSum = 0, refundFail = 0;
        int migrateRefund = 0, migrateRefundFail = 0;
        string? stopReason = null;
        // Lower bound for reading the runner's saved and failed records. It is reset to just
        // before publishing, minus 2 seconds.
        var migSince = DateTime.UtcNow;
        string? pendingBilled = null;   // 已扣积分、正在采集的商品，中断时要退回

        try
        {
            // 先补退上次没送达的退款
            try
            {
                // Refunds that failed in earlier runs are retried first. Errors are ignored so a
                // refund outage does not block moving.
                var didRefunds = await NativePddMoverApi.FlushPendingRefundsAsync(Log);
                if (didRefunds > 0) Log($"已补退上次采集失败的 {didRefunds} 积分");
            }
            catch { }

            for (int i = 0; i < total; i++)
            {
                var job = jobs[i];
                if (ct.IsCancellationRequested) { stopReason = "已停止"; break; }

                // With 4 jobs, the third item (index 2) shows 40%.
                var pct = 80.0 * i / total;
                SetProgress(pct, $"采集中 {i + 1}/{total}");
                MigCardSet(total, i + 1, "采集", $"采集商品并下载图片：{job.Title}", toMigrate.Count, collectFail);

                // Collected and not marked unpaid means the item moves without a new charge.
                // Collected but unpaid means an earlier publish failure was refunded.
                if (_collected.Contains(job.Gid) && !_api.IsUnpaid(job.Gid))     // 上次采集过且已付费，直接搬
                {
                    Log($"[{job.Gid}] 之前已采集，直接搬运（不再扣积分）");
                    toMigrate.Add(job.Gid);
                    continue;
                }

                // 已采集但上次搬运失败退过款的，要重新计费
                bool reBilling = _collected.Contains(job.Gid);
                if (reBilling) Log($"[{job.Gid}] 上次搬运失败积分已退回，这次重新计费后再搬");

                // The precheck runs before any charge. A failed precheck stops the whole run with
                // its message.
                var pre = await NativePddMoverApi.BillAsync(job.Gid, "precheck", ct);
                if (!pre.Ok) { stopReason = pre.Message; Log($"[{job.Gid}] ⛔ {pre.Message}"); break; }

                SetStatus($"正在采集 {i + 1}/{total}：{job.Title}", job.Gid);

                // 扣积分；网络错误时重试一次
                var bill = await NativePddMoverApi.BillAsync(job.Gid, "charge", ct);
                if (!bill.Ok && bill.Code == "network")
                    bill = await NativePddMoverApi.BillAsync(job.Gid, "charge", ct);
                if (!bill.Ok)
                {
                    billFail++;
                    Log($"[{job.Gid}] ❌ 扣积分失败：{bill.Message}（本商品未采集、未扣积分）");
                    // 积分不够 / 授权无效时，没必要继续采集，直接停
                    if (bill.Code is "insufficient_points" or "unauthorized")
                    {
                        // Running out of points or losing authorization stops the loop; any other
                        // billing failure skips only this item.
                        stopReason = bill.Message;
                        break;
                    }
                    continue;
                }
                chargedSum += bill.Charged;
                chargedThisRun.Add(job.Gid);

                // The collected files are reused: the item is marked paid again and queued for
                // publishing without scraping.
                if (reBilling)
                {
                    // 采集文件还在，重新计费后直接搬
                    _api.MarkPaid(job.Gid);
                    toMigrate.Add(job.Gid);
                    Log($"[{job.Gid}] ✅ 已重新计费 {bill.Charged} 积分（采集文件还在，直接搬）");
                }
                else
                {
                    // Set before the scrape so an exception or cancellation during it refunds this
                    // item through RefundInFlightAsync; cleared after either result.
                    pendingBilled = job.Gid;
                    Log($"[{job.Gid}] 开始采集…");
                    var collect = await _api.ScrapeAsync(job.Gid, Log, ct);
                    if (!collect.Ok)
                    {
                        collectFail++;
                        // 采集失败退回积分；退不成就记账，下次补退
                        var refund = await NativePddMoverApi.RefundAsync(job.Gid);
                        pendingBilled = null;
                        if (refund.Ok)
                        {
                            refundedSum += refund.Charged;
                            Log($"[{job.Gid}] ❌ 采集失败（已退回 {refund.Charged} 积分）");
                        }
                        else
                        {
                            refundFail++;
                            NativePddMoverApi.EnqueueRefund(job.Gid);
                            Log($"[{job.Gid}] ❌ 采集失败；积分退款暂未送达（{refund.Message}），已记账，下次跑搬家自动补退。");
                        }
                    }
                    else
                    {
                        pendingBilled = null;
                        // A successful scrape is recorded in memory, on disk and on the visible
                        // row before the item is queued for publishing.
                        _collected.Add(job.Gid);
                        _api.MarkCollected(job.Gid);
                        if (job.Item != null) job.Item.Collected = true;
                        toMigrate.Add(job.Gid);
                        Log($"[{job.Gid}] ✅ 已采集（扣 {bill.Charged} 积分）");
                    }
                }
            }
            // ===================== 第二步·搬运 =====================
            IReadOnlyList<string> saved = Array.Empty<string>();
            string migrateSummary = "";
            bool migrateRan = false;
            // All queued Gids are published in one runner call, and only if something was
            // collected and Stop was not pressed.
            if (toMigrate.Count > 0 && !ct.IsCancellationRequested)
            {
                var p1 = 80.0;
                SetProgress(p1, $"搬运到铺货店（{where}） {toMigrate.Count} 个…");
                SetStatus($"正在搬运 {toMigrate.Count} 个商品到铺货店（{where}）…", "运费模板：" + _api.Freight);
                // The result map and the card restart for publishing, so their counts cover only
                // the queued items.
                _migResults.Clear();
                _curGid = "";
                MigCardSet(toMigrate.Count, 0, "正在搬", "准备开始", 0, 0);
                Log($"开始搬运 {toMigrate.Count} 个（运费模板：{_api.Freight}；上架方式：{where}）");
                migSince = DateTime.UtcNow.AddSeconds(-2);
                // Returns the runner result and the Gids confirmed saved. Only those are marked
                // migrated, on disk and on every row carrying that Gid.
                var (migrate, savedGids) = await _api.MigrateAsync(toMigrate, Log, ct);
                migrateRan = true;
                saved = savedGids;
                migrateSummary = migrate.Summary;
                Log(migrate.Summary);

                // 把验证成功的标 Migrated
                var byGid = _items.Concat(_searchExtra).GroupBy(x => x.Gid)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
                foreach (var gid in saved)
                {
                    _api.MarkMigrated(gid);
                    if (byGid.TryGetValue(gid, out var rows))
                        foreach (var row in rows) row.Migrated = true;
                }
            }
            if (ct.IsCancellationRequested && stopReason is null) stopReason = "已停止";
            int done = saved.Count;
            // 10 queued with 7 saved gives 3 failed.
            var migrateFail = toMigrate.Count - done;
            int migrateUnknownNum = 0;
            // Refunds go only to items charged in this run whose failure the runner confirmed
            // since migSince. Other charged items count as unknown and are not refunded. The whole
            // block is skipped when Stop was pressed.
            if (migrateFail > 0 && !ct.IsCancellationRequested)
            {
                // 只退确认失败的；没看到保存结果的先不退
                var savedSet = new HashSet<string>(saved, StringComparer.Ordinal);
                var sureFail = toMigrate.Where(g => !savedSet.Contains(g)).ToList();
                var confirmed = _api.ReadMigrateConfirmedFailed(migSince, sureFail)
                    .ToHashSet(StringComparer.Ordinal);

                var refundable = sureFail.Where(g => chargedThisRun.Contains(g) && confirmed.Contains(g)).ToList();
                migrateUnknownNum = sureFail.Count(g => chargedThisRun.Contains(g) && !confirmed.Contains(g));

                if (refundable.Count > 0)
                {
                    SetStatus($"搬运失败的 {refundable.Count} 个正在退回积分…", "没上架成功的不收费");
                    foreach (var gid in refundable)
                    {
                        var r = await NativePddMoverApi.RefundAsync(gid);
                        // Marked unpaid whether or not the refund reached the server, so the next
                        // move of this item charges again.
                        _api.MarkUnpaid(gid);
                        if (r.Ok)
                        {
                            migrateRefund += r.Charged;
                            Log($"[{gid}] ❌ 搬运失败，已退回 {r.Charged} 积分");
                        }
                        else
                        {
                            migrateRefundFail++;
                            NativePddMoverApi.EnqueueRefund(gid);
                            Log($"[{gid}] ❌ 搬运失败；积分退款暂未送达（{r.Message}），已记账，下次跑搬家自动补退。");
                        }
                    }
                }
            }
            // Publishing has been settled, so the interruption handlers below find nothing left to
            // refund for this run.
            if (migrateRan) chargedThisRun.Clear();   // 搬运阶段已结算完，之后不再按中断退款
            double p2 = 100;
            SetProgress(p2, $"搬家结束 成功 {done}/{total}");

            // ---------- 小结 ----------
            var okDen = toMigrate.Count > 0 ? toMigrate.Count : total;
            var okNum = done + migrateFail;
            // A stop reason replaces the outcome text; otherwise the text distinguishes clean,
            // collect-failed and publish-failed runs.
            MigCardSet(okDen, okNum, "搬家结束",
                       stopReason ?? (migrateFail <= 0
                           ? (collectFail <= 0 ? "全部成功" : $"全部搬完（另有 {collectFail} 个采集失败）")
                           : (migrateRefund <= 0
                               ? $"未搬 {migrateFail} 个，可点「补搬未完成的」重试"
                               : $"未搬 {migrateFail} 个（积分已退回），可点「补搬未完成的」重试")),
                       done, migrateFail);

            var parts = new List<string>();
            if (chargedSum > 0) parts.Add($"共扣 {chargedSum} 积分");
            if (refundedSum > 0) parts.Add($"采集失败已退回 {refundedSum} 积分");
            if (collectFail > 0) parts.Add($"采集失败 {collectFail} 个" + (refundFail > 0 ? $"（其中 {refundFail} 个退款待补，下次跑搬家自动补退）" : "（积分已退回）"));
            if (billFail > 0) parts.Add($"扣积分失败 {billFail} 个（未搬运）");
            if (migrateFail > 0)
            {
                if (migrateRefund > 0) parts.Add($"搬运失败 {migrateFail} 个（已退回 {migrateRefund} 积分）");
                else if (migrateRefundFail > 0) parts.Add($"搬运失败 {migrateFail} 个（{migrateRefundFail} 个退款待补，下次跑搬家自动补退）");
                else parts.Add($"搬运失败 {migrateFail} 个");
            }
            if (migrateRefund > 0 || migrateRefundFail > 0) parts.Add("退过款的补搬时会重新计费，成功才最终收钱");
            if (migrateUnknownNum > 0) parts.Add($"另有 {migrateUnknownNum} 个没看到保存结果，请到铺货店商品列表核对（这类先不退款）");
            if (skipped > 0) parts.Add($"跳过已搬家 {skipped} 个");
            if (stopReason is not null) parts.Add("中途停止：" + stopReason);
            // The part of the runner summary between the first opening and last closing full-width
            // bracket is placed first in the detail.
            var outcome = ExtractOutcome(migrateSummary);
            if (outcome.Length > 0) parts.Insert(0, outcome);

            var done2 = parts.Count > 0 ? string.Join("；", parts) : where;
            // Complete only when every job was saved and nothing stopped the run; skipped items
            // are not part of total.
            var allDone = done == total && stopReason is null;
            SetStatus(allDone ? $"✓ 搬家完成 {done}/{total}（{(outcome.Length > 0 ? outcome : where)}）" : $"⚠ 搬家结束：成功 {done}/{total}", done2);
            Toast(allDone ? $"搬家完成 {done} 个" : (stopReason is not null && done == 0 ? stopReason : $"搬家成功 {done}/{total}，详情看状态栏"));
            Log($"搬家结束：成功 {done}/{total}；{done2}");
            RenderPage();
        }
        catch (OperationCanceledException)
        {
            // 中断时退回在途积分：正在采集的那个，以及已扣积分但没搬成的
            await RefundInFlightAsync();
            // The item being collected is refunded first, then charged items not seen as saved
            // since migSince. Both add to the totals shown below.
            await RefundUnmigratedAsync();
            SetProgress(-1);
            // Tells the user whether points were charged and that a resumed move charges again.
            var keep = chargedSum <= 0 ? "未扣积分" : $"已采集的商品已扣 {chargedSum} 积分，可点「补搬未完成的」继续搬（补搬会重新计费）";
            var refundTail = refundedSum > 0 ? $"；中断的那个已退回 {refundedSum} 积分" : "";
            if (migrateRefund > 0) refundTail += $"；没搬成的已退回 {migrateRefund} 积分";
            SetStatus("已停止", keep + refundTail);
            MigCardSet(_migTotal, _migStarted, "已停止", "中途停止，可点「补搬未完成的」继续", _migOk, _migFail);
            Toast("已停止");
            RenderPage();
        }
        catch (Exception ex)
        {
            await RefundInFlightAsync();
            await RefundUnmigratedAsync();
            // Mirrors the cancellation path, but shows the exception message and keeps the card's
            // last counters.
            var migTail = migrateRefund > 0 ? $"没搬成的已退回 {migrateRefund} 积分；" : "";
            var inFlightTail = refundedSum > 0 ? $"中断的那个已退回 {refundedSum} 积分；" : "";
            SetStatus($"✗ 搬家异常：{ex.Message}", migTail + inFlightTail + "已采集的商品可点「补搬未完成的」继续搬");
            MigCardSet(_migTotal, _migStarted, "搬家异常", $"出错停下：{ex.Message}", _migOk, _migFail);
            Toast("搬家异常");
            Log($"搬家异常：{ex.Message}");
        }
        finally { EndTask(); }

        // Runs after EndTask, so the rescan, which starts its own task, is not blocked by _busy.
        if (_needTargetRelogin)
        {
            _needTargetRelogin = false;
            await AskReloginTargetAsync();
        }

        // 中断时退回正在采集那一个已扣的积分
        async Task RefundInFlightAsync()
        {
            // pendingBilled is cleared before awaiting, so a second call finds nothing and cannot
            // refund the same item twice.
            if (pendingBilled is null) return;
            var inFlight = pendingBilled;
            pendingBilled = null;
            var res = await NativePddMoverApi.RefundAsync(inFlight);
            if (res.Ok)
            {
                refundedSum += res.Charged;
                Log($"[{inFlight}] 采集中断，已退回 {res.Charged} 积分");
            }
            else
            {
                refundFail++;
                NativePddMoverApi.EnqueueRefund(inFlight);
                Log($"[{inFlight}] 采集中断；积分退款暂未送达（{res.Message}），已记账，下次跑搬家自动补退。");
            }
        }

        // 中断时退回本轮已扣积分、但没看到保存结果的商品
        async Task RefundUnmigratedAsync()
        {
            if (chargedThisRun.Count == 0) return;
            HashSet<string> savedNow;
            // If the saved record cannot be read, every charged item is treated as unsaved and
            // refunded.
            try { savedNow = new HashSet<string>(_api.ReadMigrateSaved(migSince), StringComparer.Ordinal); }
            catch { savedNow = new HashSet<string>(StringComparer.Ordinal); }
            foreach (var charged in chargedThisRun.ToList())
            {
                // Each entry is removed before its refund call, so a repeated call skips entries
                // already handled.
                chargedThisRun.Remove(charged);
                if (savedNow.Contains(charged)) continue;
                var res = await NativePddMoverApi.RefundAsync(charged);
                _api.MarkUnpaid(charged);
                if (res.Ok)
                {
                    migrateRefund += res.Charged;
                    Log($"[{charged}] 中断未搬成，已退回 {res.Charged} 积分");
                }
                else
                {
                    migrateRefundFail++;
                    NativePddMoverApi.EnqueueRefund(charged);
                    Log($"[{charged}] 中断未搬成；积分退款暂未送达（{res.Message}），已记账，下次跑搬家自动补退。");
                }
            }
        }
    }

    // ---------- 抓取铺货店运费模板 ----------
    private async void BtnFetchFreight_Click(object sender, RoutedEventArgs e) => await TryFetchFreightAsync();

    /// <summary>抓取铺货店的运费模板列表，填进下拉并写入本地缓存；
    /// 发现铺货店未登录时，任务结束后提示重新扫码。</summary>
    private async Task TryFetchFreightAsync()
    {
        // Logged out: falls back to the default template and sets _needTargetRelogin instead of
        // starting a fetch.
        if (!TargetLoggedIn())
        {
            ShowDefaultFreightOnly();
            SetStatus("✗ 铺货店未登录", "先在「① 店铺授权」里登录铺货店,运费模板才能拉取");
            Toast("铺货店未登录,无法拉运费模板");
            _needTargetRelogin = true;
            return;
        }
        if (_busy)
        {
            Toast("还有任务在跑，请先点「停止」再抓取运费模板");
            Log("点了「抓取铺货店模板」但有任务在跑，已拦下。");
            return;
        }

        var cts = BeginTask();
        SetBusy(true, $"正在抓取铺货店运费模板…");
        try
        {
            var (ok, names, err) = await _api.FetchFreightTemplatesAsync(ReadLoadPages(), Log, cts.Token);
            if (!ok)
            {
                // An error that mentions not being logged in clears the target flag, refreshes
                // both tabs and schedules the rescan prompt in finally.
                if (err.Contains("未登录"))
                {
                    _api.ClearTargetLoginFlag();
                    RefreshTargetState();
                    RefreshStores();
                    _needTargetRelogin = true;
                }
                Log($"抓取运费模板失败：{err}");
                SetStatus($"✗ 抓取运费模板失败：{err}", $"搬家仍按当前下拉所选模板：{SelectedFreight()}");
                Toast($"抓取运费模板失败：{err}");
                return;
            }

            // 优先保留当前输入，其次缺省模板，再次第一个
            var typed = SelectedFreight();
            // Pick order: the typed text if it is in the fetched list, then the default name, then
            // the first entry. The choice is saved together with the list.
            var pick = names.Contains(typed) ? typed
                     : names.Contains("新疆西藏不配送默认模板") ? "新疆西藏不配送默认模板"
                     : names[0];
            SetFreightList(names, pick);
            _api.SaveFreight(names, pick);
            Log($"运费模板 {names.Count} 个，当前选择：{pick}");
            SetStatus($"✓ 已抓取铺货店运费模板 {names.Count} 个", $"搬家将使用：{pick}");
            Toast($"已抓取运费模板 {names.Count} 个");
        }
        catch (Exception ex)
        {
            SetStatus($"✗ 抓取运费模板失败：{ex.Message}");
            Toast("抓取运费模板失败");
            Log($"抓取运费模板失败：{ex.Message}");
        }
        finally
        {
            // EndTask runs before the prompt, so a confirmed rescan can start a new task.
            EndTask();
            if (_needTargetRelogin)
            {
                _needTargetRelogin = false;
                await AskReloginTargetAsync();
            }
        }
    }

    /// <summary>提示「铺货店登录已失效，要重新扫码吗」；确认才重新扫码。</summary>
    private async Task AskReloginTargetAsync()
    {
        // Without an owner window no dialog is shown, and the rescan is skipped as if declined.
        var window = Window.GetWindow(this);
        if (window is not null && ConfirmDialog.Show(
            window,
            "铺货店登录已失效",
            "运行体打开商家后台时被登录页/登录浮层拦住了，说明这次登录已经不能用了（本地票据看着还没到期，常见原因是新电脑首次使用、账号在别处登录被挤掉、或平台提前作废）。\n\n现在用【铺货店】的拼多多商家版 App 重新扫码登录？\n登录成功后会自动重新抓取运费模板。",
            "重新扫码"))
        {
            await StartTargetLoginAsync();
        }
        else
        {
            Log($"用户暂不重新扫码登录铺货店");
        }
    }

    // 按界面所选的上架方式和运费模板设置本次搬家，返回上架方式的说明。
    private string ApplyPublishMode()
    {
        // 「下架状态」暂不支持，按直接上架处理
        var draft = UiGet(() => RadDraft.IsChecked == true);
        if (!draft && UiGet(() => RadOff.IsChecked == true) == true)
        {
            Log("提示：「下架状态」暂不支持，本次按「直接上架」执行。");
        }
        // Only draft or on is ever written; the off option is reported and handled as on.
        _api.PublishMode = draft ? "draft" : "on";
        // The freight name is taken from the combo text at this moment, including typed names that
        // are not in the list.
        _api.Freight = SelectedFreight();
        return draft ? "放草稿箱" : "直接上架";
    }

    /// <summary>当前选择（没选则默认用「新疆西藏不配送默认模板」）。</summary>
    private string SelectedFreight()
    {
        // Blank text or a failed read gives the default template name.
        var typed = UiGet(() => CmbFreight?.Text?.Trim()) ?? "";
        return !string.IsNullOrWhiteSpace(typed) ? typed.Trim() : "新疆西藏不配送默认模板";
    }

    /// <summary>把本地缓存的运费模板填回下拉；铺货店未登录时只显示缺省模板。</summary>
    private void RestoreFreight()
    {
        // FreightChoices decides the list and the pick from the login state and the cache.
        var (names, freight) = _api.LoadFreight();
        var loggedIn = TargetLoggedIn();
        var (choices, pick) = NativePddMoverApi.FreightChoices(loggedIn, names, freight);
        SetFreightList(choices, pick);
        if (!loggedIn && names.Count > 0)
        {
            Log($"铺货店未登录：运费模板下拉只显示缺省模板「{pick}」"
                + $"（本地缓存的 {names.Count} 个是上一家店的模板，登录后自动恢复）。");
        }
    }

    /// <summary>下拉只显示缺省模板，搬家也改用缺省模板。</summary>
    private void ShowDefaultFreightOnly()
    {
        // Updates the combo and _api together, so a move started now uses the default template
        // too.
        SetFreightList(new[] { "新疆西藏不配送默认模板" }, "新疆西藏不配送默认模板");
        _api.Freight = "新疆西藏不配送默认模板";
    }

    /// <summary>由程序回填下拉的选项和当前文字，期间不触发落盘。</summary>
    private void SetFreightList(IReadOnlyList<string> names, string pick)
    {
        Ui(() =>
        {
            // The flag is set and cleared inside the same UI dispatch, so any SelectionChanged
            // raised by these assignments sees it and SaveFreightPick returns early. SelectedItem
            // is set only when pick is in the list; otherwise only the text is shown.
            _freightSetting = true;
            try { CmbFreight.ItemsSource = names; CmbFreight.Text = pick; CmbFreight.SelectedItem = names.Contains(pick) ? pick : null; }
            finally { _freightSetting = false; }
        });
    }

    /// <summary>取出摘要里第一个「（」到最后一个「）」之间的结果说明。</summary>
    private static string ExtractOutcome(string summary)
    {
        // "完成（2 个已保存）" returns "2 个已保存". Missing brackets, or a closing bracket before the opening
        // one, give an empty string.
        if (string.IsNullOrEmpty(summary)) return "";
        var open = summary.IndexOf('（');
        var close = summary.LastIndexOf('）');
        if (open < 0 || close <= open) return "";
        return summary[(open + 1)..close];
    }

    /// <summary>「补搬未完成的」：把当前采集店下已采集但没搬成的商品筛出来并勾选，
    /// 确认后点一键搬家即可，已采集的不重复采集。</summary>
    private void BtnMigrate_Click(object sender, RoutedEventArgs e)
    {
        // An empty current store is passed on as an empty name, and the label then says "all
        // source stores".
        var source = _api.LoadCurrentStore();
        var store = source.Length > 0 ? $"当前采集店「{source}」" : "全部采集店";
        var pendingIds = _api.LoadPendingMigrate(source);

        if (pendingIds.Count == 0)
        {
            SetStatus($"✗ {store}没有待搬运的商品", "已采集的都搬过了；要搬新的先在「② 采集商品」采集");
            Toast("没有待搬运的商品");
            return;
        }

        // 不在已加载列表里的补成占位行
        var gidSet = new HashSet<string>(_items.Select(i => i.Gid), StringComparer.Ordinal);
        var migrated = _api.LoadMigrated();
        // Placeholders from an earlier search that are not pending are dropped, and the remaining
        // ones are reused.
        _searchExtra.RemoveAll(x => !pendingIds.Contains(x.Gid));
        foreach (var g in pendingIds)
        {
            if (gidSet.Contains(g)) continue;
            if (_searchExtra.Any(x => x.Gid == g)) continue;
            _searchExtra.Add(new PddSourceItem(g, "（未搬完，不在已加载列表里）", "", "", "")
            {
                Collected = _collected.Contains(g),
                Migrated = migrated.Contains(g)
            });
        }
        // Reuses search mode: the view becomes exactly the pending IDs, and every non-migrated row
        // is pre-selected for the move button.
        _searchIds = [.. pendingIds];
        foreach (var it in CurrentView())
            it.Selected = !it.Migrated;
        _page = 1;
        Ui(() => Tabs.SelectedIndex = 1);
        RenderPage();
        SetStatus($"已筛出 {pendingIds.Count} 个未搬完的商品（{store}）", "看清单里哪些要搬：不要的取消勾选，再点「🚚 一键搬家」");
        Toast($"已筛出 {pendingIds.Count} 个未搬完的商品，确认后点一键搬家");
    }

    /// <summary>
    /// Reads only the local known flag from TargetLoginState; the server is not contacted.
    /// </summary>
    private bool TargetLoggedIn() => _api.TargetLoginState().Item1;

    // ---------- 二维码 overlay ----------
    /// <summary>浮层上的关闭按钮：关闭浮层并取消当前扫码任务。</summary>
    private void BtnCloseQr_Click(object sender, RoutedEventArgs e) => CloseQrOverlay();

    /// <summary>二维码浮层上的点击关闭；卡片内的点击已做 Handled 阻断。</summary>
    private void PddQrOverlay_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e) => CloseQrOverlay();

    /// <summary>关闭二维码浮层；有任务在等扫码就一并取消它。</summary>
    private void CloseQrOverlay()
    {
        // Hides the overlay first. If a task is running, it is cancelled like Stop, with the same
        // forced recovery after about 8 seconds.
        PddQrHost.Visibility = Visibility.Collapsed;
        if (!_busy) return;
        try { _cts?.Cancel(); }
        catch { /* 已取消或已释放，忽略 */ }
        SetStatus("已取消本次扫码", "按钮马上恢复，可重新点「扫码登录」或「重新扫码」");
        Toast("已取消扫码");
        Log("关闭二维码浮层 → 取消本次扫码任务（不再等 15 分钟超时）。");
        _ = RecoverIfStuckAsync();
    }

    /// <summary>二维码卡片内的点击不关闭浮层。</summary>
    private void PddQrCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => e.Handled = true;   // 阻止冒泡到浮层

    /// <summary>点「② 采集商品」行首主图：打开本页所有已加载主图的大图浏览，
    /// 已采集过的用高清轮播图，其余按 CDN 原图取，取不到就用缩略图。</summary>
    private async void ProductThumb_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the click handled so it does not bubble further up the row.
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not PddSourceItem row) return;
        try
        {
            // 只在主图已加载的商品之间翻页
            var all = GridItems.Items.OfType<PddSourceItem>().ToList();
            // Only rows whose thumbnail has loaded take part, and idx is the clicked row's
            // position among them.
            var withImg = all.Where(x => x.MainImageSource is BitmapSource).ToList();
            var idx = withImg.FindIndex(x => ReferenceEquals(x, row));
            if (idx < 0 || withImg.Count == 0)
            {
                SetStatus("主图还没加载出来，稍等一下再点");
                Toast("主图还没加载出来，稍等一下再点");
                return;
            }
            SetStatus("正在加载原图…");
            // For each row: the high-res image from a collect record, else an upsized version of
            // the thumbnail URL, else the raw thumbnail URL.
            var bigUrls = withImg.Select(x =>
            {
                var hi = _api.BigImageFor(x.Gid);
                if (!string.IsNullOrWhiteSpace(hi)) return hi!;
                var fallback = NativePddMoverApi.UpsizeThumbUrl(x.MainImage);
                return fallback.Length > 0 ? fallback : (x.MainImage ?? "");
            }).ToList();
            // The note is logged only when none of the rows has a collected high-res image.
            if (withImg.Count(x => _api.BigImageFor(x.Gid) is null) == withImg.Count)
                Log($"这些商品还没采集过高清轮播图，已按 CDN 原图取（实测 800×800，不糊）。"
                    + $"个别老图源头本身只有 200px，采集一次就能拿到 800×800 轮播图。");
            // Returns one entry per URL, in order; a null entry falls back to the thumbnail
            // already loaded.
            var urls = await ThumbLoader.LoadFullManyAsync(bigUrls).ConfigureAwait(true);
            var list = new List<BitmapSource>(withImg.Count);
            for (var i = 0; i < withImg.Count; i++)
            {
                var full = urls[i];
                list.Add(full ?? (BitmapSource)withImg[i].MainImageSource!);
            }
            SetStatus("已打开大图", row.Title);
            var preview = new ImageViewerWindow(list, idx, row.Title);
            var wnd = Window.GetWindow(this);
            if (wnd is not null) preview.Owner = wnd;
            // ShowDialog is modal, so the page waits here until the viewer is closed.
            preview.ShowDialog();
        }
        catch (Exception ex)
        {
            SetStatus($"打开大图失败：{ex.Message}");
            Toast("打开大图失败");
            try { AppLog.Exception("pdd-thumb-view", ex); } catch { }
        }
    }

    private void QrTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            // 运行体把二维码写成图片文件；文件更新了才重新显示
            var path = NativePddMover.QrPath;
            // The runner writes the QR code to this file; no file means no code yet.
            if (!File.Exists(path)) return;
            var fi = new FileInfo(path);
            // A file is used only when it is newer than the last one handled and at least 1000
            // bytes. The stamp is updated before the expect-login check, so a code written outside
            // a scan task is logged once and not shown later.
            if (fi.LastWriteTimeUtc <= _qrStamp) return;
            if (fi.Length < 1000) return;            // 文件可能还没写完，下次再读
            _qrStamp = fi.LastWriteTimeUtc;
            // 不是扫码任务时不弹二维码，只提示用户去重新扫码
            if (!_qrExpectLogin)
            {
                Log("运行体在本次任务里检测到需要登录，但这不是扫码任务，未弹出二维码；请按上方提示重新扫码（点「重新扫码」或「扫码登录」）。");
                return;
            }

            var bmp = NativePddMover.TryLoadQrImage(path);
            if (bmp is null) return;       // 读不出来就等下一次

            // A frozen bitmap is read-only and can be assigned to the Image without tying it to
            // the thread that loaded it.
            if (!bmp.IsFrozen)
            {
                try { bmp.Freeze(); }
                catch { return; }   // 冻结失败，下次再试
            }

            ImgPddQr.Source = bmp;
            PddQrHost.Visibility = Visibility.Visible;
            // Forces layout so the overlay is measured with the new image before the prompt text
            // changes.
            UpdateLayout();
            // The label set by the login task tells the user which store's app to scan with.
            PddQrHint.Text = "请用【" + _qrStoreLabel + "】的拼多多商家版 App 扫码登录（浏览器不弹窗）";
            SetStatus("二维码已就绪，请扫页面正中的码", "扫码后无需再点按钮，会自动识别登录");
            Toast("二维码已就绪，请扫码");
        }
        catch (IOException) { /* 文件正在写，下次再试 */ }
        catch (UnauthorizedAccessException) { /* 暂时没权限读，下次再试 */ }
        catch (NotSupportedException) { /* 图片格式不支持，下次再试 */ }
        catch (Exception ex)
        {
            // 其他异常：停掉计时器，记日志并收起浮层
            _qrTimer.Stop();
            try
            {
                AppLog.Exception("pdd-qr-crash", ex);
            }
            catch { }

            try
            {
                // Each step is wrapped, so this handler cannot throw on the UI thread. The timer
                // stays stopped until the next BeginTask starts it again.
                PddQrHost.Visibility = Visibility.Collapsed;
                SetStatus("二维码加载失败", ex.Message);
                Toast($"二维码加载失败：{ex.Message}");
            }
            catch { }
        }
    }

    /// <summary>
    /// Row model for the store list. LoginStatus is settable because RefreshStores fills it from a
    /// background task; the class raises no change notifications, so the list view is refreshed
    /// explicitly afterwards.
    /// </summary>
    private sealed class StoreRow
    {
        public string Name { get; init; } = "";
        public string Display { get; init; } = "";
        public string LoginStatus { get; set; } = "检测中...";
    }

    /// <summary>
    /// One item to move: the Gid, a display title (the Gid itself when unknown), and the visible
    /// row to update, or null when the ID has no row.
    /// </summary>
    private sealed record MoveJob(string Gid, string Title, PddSourceItem? Item);
}
