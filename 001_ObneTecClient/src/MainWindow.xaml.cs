using System.Windows;
using System.Windows.Controls;
using ObneTec.Client.Services;

namespace ObneTec.Client;

/// <summary>The shell: the page list on the left, the chosen page on the right, balance and menu on top.</summary>
public partial class MainWindow : Window
{
    // The home entry sits above the task pages; its Kind matches no page of Pages.All.
    private static readonly PageDef Home = new() { Title = "首页", Icon = "\uE80F", Kind = "_home" };

    private readonly KernelClient _kernel = new(EndpointInfo.Load() ?? new EndpointInfo { Base = "http://127.0.0.1/" });
    private readonly Dictionary<string, FrameworkElement> _views = new();
    // The release the update card offers; null when only the heartbeat named a version.
    private UpdateManifest? _update;

    public MainWindow()
    {
        InitializeComponent();
        NavList.ItemsSource = new[] { Home }.Concat(Pages.All).ToList();
        ShowPoints();
        App.PointsChanged += OnPointsChanged;
        ClientUpdater.OnSidebarCard = ShowUpdateCard;
        App.ServerUpdateNotify = version => Dispatcher.BeginInvoke(() =>
        {
            if (_update is not null) return;
            TxtUpdateCard.Text = "发现新版本 " + version;
            UpdateCard.Visibility = Visibility.Visible;
        });
        _ = ShowStartupUpdateAsync();
        Closed += (_, _) =>
        {
            App.PointsChanged -= OnPointsChanged;
            ClientUpdater.OnSidebarCard = null;
            App.ServerUpdateNotify = null;
            _kernel.Dispose();
        };
        NavList.SelectedIndex = 0;
    }

    private void OnPointsChanged(long _) => Dispatcher.BeginInvoke(ShowPoints);

    private void ShowPoints()
    {
        var user = App.CurrentUser;
        TxtUser.Text = user?.Username ?? "";
        TxtPoints.Text = user is null || user.Points < 0 ? "积分 —" : "积分 " + user.Points.ToString("N0");
    }

    private void ShowUpdateCard(UpdateManifest manifest, string local, List<string>? changed)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _update = manifest;
            TxtUpdateCard.Text = changed is { Count: > 0 }
                ? $"有可用更新（{changed.Count} 个文件）"
                : $"发现新版本 v{manifest.Version}（当前 v{local}）";
            UpdateCard.Visibility = Visibility.Visible;
        });
    }

    /// <summary>The silent check started with the app: a newer, not skipped release shows the card.</summary>
    private async Task ShowStartupUpdateAsync()
    {
        var check = await ClientUpdater.EnsureStartupCheck();
        if (check.Manifest is not { } manifest
            || UpdatePref.IsSkipped(manifest.Version, IncrementalUpdate.Fingerprint(manifest))
            || await ClientUpdater.CountContentChangesAsync(check.Local, manifest) == 0) return;
        ShowUpdateCard(manifest, check.Local, null);
    }

    private async void UpdateCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_update is { } manifest)
            new UpdateWindow(manifest, ClientUpdater.LocalVersion,
                manifest.Files.Count == 0 ? UpdateWindowState.Legacy : UpdateWindowState.Ready, this).ShowDialog();
        else
            await ClientUpdater.CheckAndPromptAsync(this, preferToast: true);
    }

    private async void MenuCheckUpdate_Click(object sender, RoutedEventArgs e) => await ClientUpdater.CheckAndPromptAsync(this);

    private async void MenuCheckBeta_Click(object sender, RoutedEventArgs e) => await ClientUpdater.CheckBetaAsync(this);

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavList.SelectedItem is not PageDef def) return;
        // Views are kept per page, so switching away and back keeps each page's form and results.
        if (!_views.TryGetValue(def.Kind, out var view))
            _views[def.Kind] = view = CreateView(def);
        PageHost.Content = view;
    }

    /// <summary>The view for a page; the task kinds share the task page.</summary>
    private FrameworkElement CreateView(PageDef def) => def.Kind switch
    {
        // The dashboard takes a reconnect callback but never calls it.
        "_home" => new Views.DashboardView(_kernel, () => { }),
        "_analysis" => new Views.AnalysisView(_kernel),
        "ai_chat" => new Views.AssistantView(),
        "pdd_move" => new Views.PddMoverView(),
        _ => new Views.TaskPageView(_kernel, def),
    };

    private void BtnRecharge_Click(object sender, RoutedEventArgs e) => OpenRechargeDialog();

    private void BtnAccount_Click(object sender, RoutedEventArgs e) => OpenForUser(user => new AccountWindow(user));
    private void BtnWelfare_Click(object sender, RoutedEventArgs e) => OpenForUser(user => new WelfareWindow(user));
    private void BtnNews_Click(object sender, RoutedEventArgs e) => OpenForUser(user => new NewsWindow(user));
    private void BtnFeedback_Click(object sender, RoutedEventArgs e) => OpenForUser(user => new FeedbackWindow(user));

    /// <summary>Opens a signed-in user's window; the top bar is refreshed when it closes (rename, points).</summary>
    private void OpenForUser(Func<UserContext, Window> create)
    {
        if (App.CurrentUser is not { } user) return;
        var window = create(user);
        window.Owner = this;
        window.Closed += (_, _) => ShowPoints();
        window.Show();
    }

    /// <summary>The signed-in recharge: the server's point tiers, then the pay window.</summary>
    public async void OpenRechargeDialog()
    {
        try
        {
            using var doc = await OnlineApi.GetCardTypesAsync();
            if (doc is null)
            {
                BottomToastWindow.Show(this, "获取充值档位失败，请检查网络后重试", 3);
                return;
            }
            var tiers = OnlineApi.ParseRechargeTiers(doc.RootElement);
            new RechargeWindow(tiers) { Owner = this }.ShowDialog();
            ShowPoints();
        }
        catch (Exception ex)
        {
            AppLog.Exception("OpenRechargeDialog", ex);
            BottomToastWindow.Show(this, AppLog.UserMessage(ex), 3);
        }
    }
}
