/*
 * Runs the login dialog of a WPF client, with three modes in one window (log in, register, reset
 * password) chosen by _mode and submitted through the shared BtnGo button. On Loaded it restores
 * the saved login preference, fetches a captcha, tries an automatic login and shows any server
 * announcement. BtnGo_Click checks the inputs, calls OnlineApi and, when the server answers with
 * code "ip_verify_required", runs a modal SMS check and then logs in again. A successful reply
 * goes to FinishLogin, which builds App.CurrentUser, saves the login preference and sets
 * DialogResult to true to close the window. _submitBusy, set through SetSubmissionBusy, keeps the
 * handlers from starting a second request while one is running. _suppressAccountFill stops the
 * phone box's TextChanged lookup from undoing values the code fills in itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObneTec.Client.Services;

namespace ObneTec.Client;

public partial class LoginWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// True only while TryAutoLogin runs; together with _submitBusy it stops a second automatic
    /// login from starting.
    /// </summary>
    private bool _autoLogging;
    /// <summary>
    /// Set and cleared only by SetSubmissionBusy; tab clicks, Enter, recharge, the send-code
    /// buttons and the update check all return early while it is true.
    /// </summary>
    private bool _submitBusy;
    /// <summary>
    /// Guards BtnGetLatest_Click against overlapping update checks; cleared in its finally block.
    /// </summary>
    private bool _checkingUpdate;
    /// <summary>
    /// Bare avatar file name; it is joined to AvatarImages.PackPrefix before use, and
    /// BuildAvatarPicker replaces it with a gender default.
    /// </summary>
    private string? _selectedAvatarFile = "";
    /// <summary>
    /// While true, TxtLoginPhone_TextChanged does nothing, so filling the phone box from code does
    /// not start the saved-account lookup.
    /// </summary>
    private bool _suppressAccountFill;
    /// <summary>
    /// The value is also the grid column of the tab highlight in SetMode, so it must match the tab
    /// order.
    /// </summary>
    private int _mode; // 0=登录 1=注册 2=找回密码
    /// <summary>
    /// Token from the last captcha that decoded successfully; it stays null until one does, and
    /// sending an SMS code or registering is refused while it is empty.
    /// </summary>
    private string? _captchaToken;
    /// <summary>
    /// Set while PrefillRegisterProfile sets the radio buttons, so Gender_Checked does not react to
    /// those changes.
    /// </summary>
    private bool _loadingRegisterUi;
    /// <summary>
    /// Set only after a successful registration; FinishLogin writes these over the gender and
    /// avatar sent back by the server.
    /// </summary>
    private string? _pendingGender;
    private string? _pendingAvatarUri;
    /// <summary>
    /// Re-entry guard: a captcha refresh requested while one is in flight is dropped, not queued.
    /// </summary>
    private bool _captchaRefreshing;

    public LoginWindow()
    {
        InitializeComponent();
        // ToString(3) gives major.minor.build, e.g. 2.1.0; a dash is shown when the assembly has
        // no version.
        TxtVersion.Text = "版本 " + (typeof(App).Assembly.GetName().Version?.ToString(3) ?? "—");
        // The order matters: TryAutoLogin reads the phone, password and auto-login box that
        // LoadLoginPref fills in first.
        Loaded += (_, _) =>
        {
            LoadLoginPref();
            // Not awaited, so the captcha loads while the auto-login attempt runs.
            RefreshCaptchaAsync();
            TryAutoLogin();
            _ = ShowAnnouncementAsync();
        };
    }

    /// <summary>登录页公告横幅：服务端有公告文字才显示。</summary>
    private async Task ShowAnnouncementAsync()
    {
        try
        {
            using var doc = await OnlineApi.GetAnnouncementAsync();
            // Only a string "text" property counts; a null reply, a missing property or whitespace
            // leaves the banner hidden.
            var text = doc is not null && doc.RootElement.TryGetProperty("text", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String
                ? t.GetString() : null;
            if (string.IsNullOrWhiteSpace(text)) return;
            TxtAnnouncement.Text = text;
            TxtAnnouncement.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { AppLog.Exception("announcement", ex); }
    }

    private void SetSubmissionBusy(bool busy)
    {
        _submitBusy = busy;
        BtnGo.IsEnabled = !busy;
        // Locks tabs and input panels so the mode and fields cannot change under a running
        // request.
        TabLogin.IsEnabled = TabRegister.IsEnabled = TabForgot.IsEnabled = !busy;
        PnlLogin.IsEnabled = PnlConfirm.IsEnabled = PnlForgot.IsEnabled = PnlRemember.IsEnabled = !busy;
        BtnRecharge.IsEnabled = !busy;
        BtnDeviceClear.IsEnabled = !busy;
        // Submit paths overwrite the button with progress text such as "登录中…", so the mode label
        // is restored when the window stops being busy.
        if (!busy)
            BtnGo.Content = _mode == 1 ? "注 册" : _mode == 2 ? "重置密码" : "登 录";
    }

    /// <summary>加载登录偏好。</summary>
    private void LoadLoginPref()
    {
        try
        {
            var pref = UserContext.LoadLoginPref();
            if (pref is null) return;
            // Without the flag the TextChanged lookup would run for the restored phone and could
            // clear or replace the password restored below.
            _suppressAccountFill = true;
            TxtLoginPhone.Text = pref.Value.Phone;
            _suppressAccountFill = false;
            if (!string.IsNullOrEmpty(pref.Value.Password))
                TxtPwd.Password = pref.Value.Password;
            // "Remember" counts as on when a password was stored or auto-login was on, since
            // auto-login needs a stored password.
            CbRemember.IsChecked = !string.IsNullOrEmpty(pref.Value.Password) || pref.Value.Auto;
            CbAutoLogin.IsChecked = pref.Value.Auto;
        }
        catch (Exception ex) { AppLog.Exception("LoadLoginPref", ex); }
    }

    private void TxtLoginPhone_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressAccountFill) return;
        if (PnlLogin == null || TxtPwd == null) return; // InitializeComponent 期间为 null
        var user = TxtLoginPhone.Text.Trim();
        // FirstOrDefault on a tuple list returns a default tuple whose user is null; the Length
        // check stops an empty box from matching anything.
        var acct = UserContext.LoadSavedAccounts().FirstOrDefault(a => a.user == user && user.Length > 0);
        // A real match has the same user string; the default tuple's null user never equals the
        // trimmed text.
        if (acct.user == user)
        {
            _suppressAccountFill = true;
            TxtPwd.Password = acct.pwd;
            _suppressAccountFill = false;
            CbRemember.IsChecked = !string.IsNullOrEmpty(acct.pwd) || acct.auto;
            CbAutoLogin.IsChecked = acct.auto;
        }
        else if (TxtPwd.Password.Length > 0)
        {
            TxtPwd.Clear();
            CbAutoLogin.IsChecked = false;
        }
    }

    private void BtnAccountDropdown_Click(object sender, RoutedEventArgs e)
    {
        var saved = UserContext.LoadSavedAccounts();
        // With no saved accounts a hint is shown and the popup stays closed.
        if (saved.Count == 0)
        {
            Show("本机暂无记住的账号，登录成功并勾选「记住密码」后会保存在这里", false);
            return;
        }
        BuildAccountList(saved);
        PupAccounts.IsOpen = true;
    }

    /// <summary>下拉列表：逐行列出本机记住的账号，每行自带删除入口。</summary>
    private void BuildAccountList(List<(string user, string pwd, bool auto)> saved)
    {
        // Cleared first because the delete handler calls this method again to rebuild the list.
        PnlAccountList.Children.Clear();
        foreach (var a in saved)
        {
            var rowGrid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            // Star column for the account name, auto-sized column for the delete button.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var btn = new System.Windows.Controls.Button
            {
                Content = a.user,
                FontSize = 13,
                Padding = new Thickness(10, 8, 6, 8),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Picking a row fills phone and password under the suppress flag so the TextChanged
            // lookup does not run again, then copies the saved checkbox states.
            btn.Click += (_, _) =>
            {
                PupAccounts.IsOpen = false;
                _suppressAccountFill = true;
                TxtLoginPhone.Text = a.user;
                TxtPwd.Password = a.pwd;
                _suppressAccountFill = false;
                CbRemember.IsChecked = !string.IsNullOrEmpty(a.pwd) || a.auto;
                CbAutoLogin.IsChecked = a.auto;
            };
            // A local style gives the button a transparent base and a light tint on mouse-over.
            var hover = new System.Windows.Style(typeof(System.Windows.Controls.Button));
            hover.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            var tg = new Trigger { Property = IsMouseOverProperty, Value = true };
            tg.Setters.Add(new Setter(BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 250, 247))));
            hover.Triggers.Add(tg);
            btn.Style = hover;
            Grid.SetColumn(btn, 0);
            rowGrid.Children.Add(btn);

            var del = new System.Windows.Controls.Button
            {
                Content = "✕", Width = 22, Height = 22, FontSize = 11, Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(152, 162, 160)),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "删除记住的该账号",
            };
            // The delete glyph stays gray and turns red on hover; its background stays transparent
            // in both states.
            var delHover = new System.Windows.Style(typeof(System.Windows.Controls.Button));
            delHover.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            delHover.Setters.Add(new Setter(ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(152, 162, 160))));
            var dtg = new Trigger { Property = IsMouseOverProperty, Value = true };
            dtg.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            dtg.Setters.Add(new Setter(ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 62, 75))));
            delHover.Triggers.Add(dtg);
            del.Style = delHover;
            // The account is removed from storage and the list is read again; the popup closes
            // once the last one is gone, otherwise the rows are rebuilt.
            del.Click += (_, _) =>
            {
                UserContext.RemoveSavedAccount(a.user);
                new BottomToastWindow("已删除该账号的记住信息", 4).Show();
                var saved2 = UserContext.LoadSavedAccounts();
                if (saved2.Count == 0) { PupAccounts.IsOpen = false; return; }
                BuildAccountList(saved2);
            };
            Grid.SetColumn(del, 1);
            rowGrid.Children.Add(del);

            PnlAccountList.Children.Add(rowGrid);
        }
    }

    /// <summary>保存登录偏好；<paramref name="keepSavedAt"/> 为 true 时保留首次记住时间。</summary>
    private void SaveLoginPref(bool keepSavedAt = false)
    {
        var remember = CbRemember.IsChecked == true;
        var auto = CbAutoLogin.IsChecked == true;
        // Reads the boxes as they are at call time, so FinishLogin must fill the login fields
        // before calling it.
        UserContext.SaveLoginPref(TxtLoginPhone.Text.Trim(), TxtPwd.Password, remember, auto, keepSavedAt);
    }

    private async void TryAutoLogin()
    {
        // 用户刚登出时跳过一次自动登录
        if (App.SuppressAutoLoginOnce)
        {
            // Consumed here, so only the first login window after a logout skips auto-login.
            App.SuppressAutoLoginOnce = false;
            AppLog.Write("login", "auto login suppressed (user just logged out)");
            return;
        }
        // 重入保护
        if (_autoLogging || _submitBusy) return;
        // Runs only when auto-login is ticked and the stored values look usable: at least 2
        // characters of user and 6 of password.
        if (CbAutoLogin.IsChecked != true) return;
        var user = TxtLoginPhone.Text.Trim();
        var pwd = TxtPwd.Password;
        if (user.Length < 2 || pwd.Length < 6) return;

        _autoLogging = true;
        SetSubmissionBusy(true);
        AppLog.Write("login", "auto login start");
        // Overwritten text; SetSubmissionBusy(false) in the finally block puts the mode label
        // back.
        BtnGo.Content = "自动登录中…";
        try
        {
            // 本机保存的会话仍被服务端认可时沿用它（退出登录会清掉它）；否则照常用账号密码登录。
            if (UserContext.Load() is { SessionToken.Length: > 0 } saved && (saved.Phone == user || saved.Username == user))
            {
                using var profile = await OnlineApi.GetProfileAsync(saved.SessionToken);
                // If the profile request fails or is not ok, control falls through to a normal
                // password login.
                if (profile is not null && IsOk(profile))
                {
                    // The licence is taken from the server's reply only, never from the local file.
                    saved.License = profile.RootElement.TryGetProperty("license", out var lic) && lic.ValueKind == System.Text.Json.JsonValueKind.Object ? lic.Clone() : default;
                    App.CurrentUser = saved;
                    // Points come from the profile reply as well, not from the saved file.
                    App.ApplyServerPoints(profile.RootElement);
                    AppLog.Write("login", "saved session restored, user=" + saved.Username);
                    OnlineApi.PrefetchConfigAsync();
                    // Setting DialogResult closes the dialog; the finally block still runs
                    // afterwards.
                    DialogResult = true;
                    return;
                }
            }
            var doc = await OnlineApi.LoginAsync(user, pwd);
            if (doc is not null && !IsOk(doc) && CodeOf(doc) == "ip_verify_required")
            {
                Show("检测到新设备在新网络环境登录，请完成短信验证", false);
                // A cancelled check gives null, which reaches the final else branch below.
                doc = await VerifyIpThenRetryLoginAsync(user, pwd, doc);
            }
            if (doc is not null && IsOk(doc))
            {
                // fromAutoLogin makes SaveLoginPref keep the first remembered time.
                FinishLogin(doc.RootElement, user, fromAutoLogin: true);
                return;
            }
            if (doc is not null)
            {
                var err = ErrOf(doc);
                Show("自动登录失败：" + err + "，请手动登录", false);
            }
            else
                Show("自动登录失败：网络异常，服务器不可达，请手动登录", false);
        }
        catch (Exception ex)
        {
            // Failures here are only logged; the user can still log in by hand.
            AppLog.Exception("TryAutoLogin", ex);
        }
        finally
        {
            _autoLogging = false;
            SetSubmissionBusy(false);
        }
    }

    /// <summary>
    /// GetBoolean throws when "ok" is not true or false; the callers' try blocks catch that.
    /// </summary>
    private static bool IsOk(System.Text.Json.JsonDocument doc)
        => doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();

    /// <summary>
    /// Returns an empty string when "code" is missing or not a string, so comparisons never see
    /// null.
    /// </summary>
    private static string CodeOf(System.Text.Json.JsonDocument doc)
        => doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String ? c.GetString() ?? "" : "";

    /// <summary>弹安全验证窗，验证成功后重试登录。</summary>
    private async Task<System.Text.Json.JsonDocument?> VerifyIpThenRetryLoginAsync(string user, string pwd, System.Text.Json.JsonDocument firstResp)
    {
        // The masked phone from the first reply is shown in the check window; it is empty when
        // missing.
        var masked = firstResp.RootElement.TryGetProperty("masked_phone", out var m) ? m.GetString() ?? "" : "";
        var win = new SecurityVerifyWindow(user, masked) { Owner = this };
        var ok = win.ShowDialog() == true;
        // Only a window result of true triggers the second login with the same credentials;
        // closing or cancelling gives null.
        return ok ? await OnlineApi.LoginAsync(user, pwd) : null;
    }

    /// <summary>
    /// A missing, non-string or empty "error" all fall back to the generic "操作失败".
    /// </summary>
    private static string ErrOf(System.Text.Json.JsonDocument doc)
        => doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
            ? (e.GetString() is { Length: > 0 } s ? s : "操作失败") : "操作失败";

    private void TabLogin_Click(object sender, MouseButtonEventArgs e)
    {
        // Mode changes are ignored during a request, because BtnGo_Click reads _mode and the
        // mode's fields after each await.
        if (_submitBusy) return;
        SetMode(0);
    }
    private void TabRegister_Click(object sender, MouseButtonEventArgs e)
    {
        if (_submitBusy) return;
        SetMode(1);
    }
    private void TabForgot_Click(object sender, MouseButtonEventArgs e)
    {
        if (_submitBusy) return;
        SetMode(2);
    }

    private void SetMode(int mode)
    {
        _mode = mode;
        PnlLogin.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        PnlConfirm.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
        PnlForgot.Visibility = mode == 2 ? Visibility.Visible : Visibility.Collapsed;
        PnlRemember.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        BtnGo.Content = mode == 1 ? "注 册" : mode == 2 ? "重置密码" : "登 录";
        BtnRecharge.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtModeTitle.Text = mode == 1 ? "注册新账号" : mode == 2 ? "找回密码" : "登录";
        TxtModeHint.Text = mode == 1 ? "注册后即可使用全部创作功能" : mode == 2 ? "用注册手机号重置登录密码" : "登录后使用云端模型能力";

        // Every switch to register resets gender to male and the avatar to its default.
        if (mode == 1) PrefillRegisterProfile();

        // Moves the tab highlight to the column equal to the mode number.
        Grid.SetColumn(TabPillLogin, mode);
        // 登录态 600、找回密码 700、注册态 780：切模式时按内容调整窗口高度并保持居中
        var nh = mode == 2 ? 700.0 : mode == 0 ? 600.0 : 780.0;
        // The 0.5 tolerance skips resizing when the height already matches.
        if (Math.Abs(Height - nh) > 0.5)
        {
            var oh = Height;
            Height = nh;
            // Keeps the centre fixed: going from 600 to 780 with Top 100 gives 100 + (600 − 780) /
            // 2 = 10; a result below 0 is clamped to 0.
            Top = Math.Max(0, Top + (oh - nh) / 2);
        }

        var brush = (System.Windows.Media.Brush)FindResource("AccentBrush");
        var gray = (System.Windows.Media.Brush)FindResource("TechSubText");
        TabLogin.Foreground = mode == 0 ? brush : gray;
        TabRegister.Foreground = mode == 1 ? brush : gray;
        TabForgot.Foreground = mode == 2 ? brush : gray;
        // Clears the last message so an error from one mode does not show up in another.
        TxtMsg.Text = "";

        // Register and reset need a fresh captcha for their SMS request; login mode does not
        // refresh it.
        if (mode == 2 || mode == 1)
            RefreshCaptchaAsync();
    }

    private void Enter_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the Enter key is not processed further once it has started a submit.
        e.Handled = true;
        if (!_submitBusy) BtnGo_Click(sender, e);
    }

    private static bool IsChineseName(string text)
    {
        // Only the basic CJK range U+4E00–U+9FA5 is accepted, so a name with a separator dot or a
        // letter returns false.
        if (text.Length == 0) return false;
        foreach (var ch in text)
            if (ch < '\u4E00' || ch > '\u9FA5') return false;
        return true;
    }

    /// <summary>
    /// Matches exactly eleven digits starting with 1; callers trim outer whitespace, but inner
    /// spaces still fail.
    /// </summary>
    private static bool IsPhone(string text) => System.Text.RegularExpressions.Regex.IsMatch(text, @"^1\d{10}$");

    private void TxtRealName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var tb = (System.Windows.Controls.TextBox)sender;
        // Removes every character outside the range used by IsChineseName, whether it was typed or
        // pasted.
        var sb = new System.Text.StringBuilder(tb.Text.Length);
        foreach (var ch in tb.Text)
            if (ch >= '\u4E00' && ch <= '\u9FA5')
                sb.Append(ch);
        var filtered = sb.ToString();
        // Setting tb.Text below raises TextChanged again; on that second pass nothing is stripped,
        // so this return ends the cycle.
        if (filtered.Length == tb.Text.Length) return;
        // Clamped to the new length: "张a三" with the caret at 2 becomes "张三" with the caret at 2.
        var caret = Math.Min(tb.CaretIndex, filtered.Length);
        tb.Text = filtered;
        tb.CaretIndex = caret;
    }

    private void Gender_Checked(object sender, RoutedEventArgs e)
    {
        // Also skips events raised during InitializeComponent, when the buttons are still null.
        if (_loadingRegisterUi || RbGenderMale == null || RbGenderFemale == null) return;
        // Clears the other option by hand so only one gender is ever checked.
        if (sender == RbGenderMale && RbGenderMale.IsChecked == true)
            RbGenderFemale.IsChecked = false;
        else if (sender == RbGenderFemale && RbGenderFemale.IsChecked == true)
            RbGenderMale.IsChecked = false;

        // 性别改变时强制重建头像默认，避免上次选女忘了改回男仍传错默认
        BuildAvatarPicker(null);
    }

    /// <summary>
    /// Anything but a checked female option counts as male, including neither being checked.
    /// </summary>
    private string SelectedGender =>
        RbGenderFemale.IsChecked == true ? "女" : "男";

    private void BuildAvatarPicker(string? preferFile = null)
    {
        var gender = SelectedGender;
        // A preferred file is kept only if its prefix matches the gender: "female…" for 女,
        // otherwise "male…"; "female…" does not start with "male", so the check stays exact.
        _selectedAvatarFile = preferFile is { Length: > 0 } && preferFile.StartsWith(gender == "女" ? "female" : "male")
            ? preferFile
            : AvatarImages.DefaultFileName(gender);
    }

    private void PrefillRegisterProfile()
    {
        // The flag keeps Gender_Checked from rebuilding the avatar twice; it is rebuilt once
        // below.
        _loadingRegisterUi = true;
        RbGenderMale.IsChecked = true;
        RbGenderFemale.IsChecked = false;
        _loadingRegisterUi = false;
        BuildAvatarPicker();
    }

    private async Task UploadRegisteredProfileAsync(string sessionToken)
    {
        try
        {
            // The packed avatar resource is turned into a data URI for the upload.
            var avatar = AvatarImages.ToUploadDataUri(AvatarImages.PackPrefix + _selectedAvatarFile);
            using var doc = await OnlineApi.UpdateProfileAsync(
                sessionToken, null, SelectedGender, avatar, TxtRealName.Text.Trim());
            // Success requires an object reply whose "ok" is literally true; anything else is
            // logged and the local profile is left unsaved here.
            if (doc is null || doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True)
            {
                AppLog.Write("register-profile-upload", "failed: " + (doc?.RootElement.ToString() ?? "empty response"));
                return;
            }
            // Name and gender are written to the local user, and saved, only after the server
            // accepts them.
            if (App.CurrentUser is not null)
            {
                App.CurrentUser.RealName = TxtRealName.Text.Trim();
                App.CurrentUser.Gender = SelectedGender;
                App.CurrentUser.Save();
            }
        }
        catch (Exception ex)
        {
            // Upload failures do not block the finished registration; they are only logged.
            AppLog.Exception("register-profile-upload", ex);
        }
    }

    private async void BtnGo_Click(object sender, RoutedEventArgs e)
    {
        if (_submitBusy) return;
        SetSubmissionBusy(true);
        try
        {
        // Reset mode has its own checks and request; the return still runs the finally block that
        // clears the busy state.
        if (_mode == 2) { await DoResetPasswordAsync(); return; }

        // Register mode takes its password from TxtRegPwd, login mode from TxtPwd.
        var pwd = _mode == 1 ? TxtRegPwd.Password : TxtPwd.Password;
        if (pwd.Length < 6) { Show("密码至少 6 位", false); return; }
        if (_mode == 0 && !IsPhone(TxtLoginPhone.Text.Trim())) { Show("请输入 11 位手机号", false); return; }
        if (_mode == 1)
        {
            if (!IsPhone(TxtRegPhone.Text.Trim())) { Show("请输入 11 位手机号", false); return; }
            if (pwd != TxtPwd2.Password) { Show("两次输入的密码不一致", false); return; }
            var realName = TxtRealName.Text.Trim();
            // An empty real name is allowed; a name that is given must pass IsChineseName.
            if (realName.Length > 0 && !IsChineseName(realName)) { Show("真实姓名必须为中文汉字", false); return; }
            if (string.IsNullOrEmpty(TxtRegCaptcha.Text.Trim()) || string.IsNullOrEmpty(_captchaToken))
            {
                Show("请先输入图形验证码", false);
                return;
            }
            // At least 4 characters are needed for the SMS code.
            if (TxtRegCode.Text.Trim().Length < 4) { Show("请输入短信验证码", false); return; }
        }

        BtnGo.Content = _mode == 1 ? "注册中…" : "登录中…";

        if (_mode == 1)
        {
            var regDoc = await OnlineApi.PhoneRegisterAsync(
                TxtRegPhone.Text.Trim(), TxtRegCode.Text.Trim(), pwd, inviteCode: TxtRegInvite?.Text?.Trim());
            if (regDoc is null) { Show("网络异常：服务器不可达，请检查网络后重试", false); return; }
            // A failed registration refreshes the captcha, since the next SMS request needs a new
            // one.
            if (!IsOk(regDoc)) { Show(ErrOf(regDoc), false); RefreshCaptchaAsync(); return; }
            // Captured before FinishLogin, which writes them over the server's gender and avatar.
            _pendingGender = SelectedGender;
            _pendingAvatarUri = AvatarImages.PackPrefix + _selectedAvatarFile;
            // The registered phone is both the fallback username and the explicit phone.
            FinishLogin(regDoc.RootElement, TxtRegPhone.Text.Trim(), TxtRegPhone.Text.Trim());
            return;
        }

        var doc = await OnlineApi.LoginAsync(TxtLoginPhone.Text.Trim(), pwd);
        if (doc is null) { Show("网络异常：服务器不可达，请检查网络后重试", false); return; }
        if (!IsOk(doc))
        {
            if (CodeOf(doc) == "ip_verify_required")
            {
                Show("检测到新设备在新网络环境登录，请完成短信验证", false);
                doc = await VerifyIpThenRetryLoginAsync(TxtLoginPhone.Text.Trim(), pwd, doc);
                // Null after the check means the window was cancelled or the second login got no
                // reply.
                if (doc is null) { Show("已取消验证，可稍后重新登录", false); return; }
                if (!IsOk(doc)) { Show(ErrOf(doc), false); return; }
            }
            else
            {
                Show(ErrOf(doc), false);
                return;
            }
        }
        FinishLogin(doc.RootElement, TxtLoginPhone.Text.Trim());
        }
        catch (Exception ex)
        {
            AppLog.Exception("BtnGo_Click", ex);
            Show("操作异常：" + ex.Message, false);
        }
        finally
        {
            // Runs after FinishLogin has set DialogResult as well, restoring the controls as the
            // window closes.
            SetSubmissionBusy(false);
        }
    }

    private void FinishLogin(System.Text.Json.JsonElement r, string fallbackUser, string phone = "", bool fromAutoLogin = false)
    {
        // Missing fields become empty strings, gender defaults to "保密" and username falls back to
        // the typed account.
        App.CurrentUser = new UserContext
        {
            Username = r.TryGetProperty("username", out var un) && un.ValueKind == System.Text.Json.JsonValueKind.String
                ? (un.GetString() ?? fallbackUser) : fallbackUser,
            SessionToken = r.TryGetProperty("session_token", out var tok) ? (tok.GetString() ?? "") : "",
            RealName = r.TryGetProperty("realname", out var rn) ? (rn.GetString() ?? "") : "",
            Gender = r.TryGetProperty("gender", out var g) ? (g.GetString() ?? "保密") : "保密",
            Avatar = r.TryGetProperty("avatar", out var av) ? (av.GetString() ?? "") : "",
            Phone = !string.IsNullOrEmpty(phone) ? phone
                : (IsPhone(fallbackUser) ? fallbackUser : ""),
            License = r.TryGetProperty("license", out var lic) && lic.ValueKind == System.Text.Json.JsonValueKind.Object ? lic.Clone() : default,
        };
        // Points are set only when the reply has a numeric "points" value.
        if (r.TryGetProperty("points", out var pt) && pt.ValueKind == System.Text.Json.JsonValueKind.Number)
            App.CurrentUser.Points = pt.GetInt64();
        if (_pendingGender is not null) App.CurrentUser.Gender = _pendingGender;
        if (_pendingAvatarUri is not null) App.CurrentUser.Avatar = _pendingAvatarUri;
        // After registration with a session token, saving happens in UploadRegisteredProfileAsync
        // once the server accepts the profile; without a token it is saved now.
        if (_mode == 1)
        {
            App.CurrentUser.RealName = TxtRealName.Text.Trim();
            if (App.CurrentUser.SessionToken.Length > 0)
                _ = UploadRegisteredProfileAsync(App.CurrentUser.SessionToken);
            else
                App.CurrentUser.Save();
        }
        else
            App.CurrentUser.Save();

        if (_mode == 1)
        {
            // The new account's phone and password go into the login fields so SaveLoginPref below
            // remembers them.
            TxtLoginPhone.Text = App.CurrentUser.Phone;
            TxtPwd.Password = TxtRegPwd.Password;
        }

        SaveLoginPref(fromAutoLogin); // 自动登录时保留首次保存时间
        AppLog.Write("login", "login ok, closing dialog, user=" + App.CurrentUser.Username);
        // 登录后预取公共配置
        OnlineApi.PrefetchConfigAsync();
        // Closes the dialog with a positive result.
        DialogResult = true;
    }

    private async Task RefreshCaptchaAsync()
    {
        if (_captchaRefreshing) return;
        _captchaRefreshing = true;
        try
        {
            using var doc = await OnlineApi.GetCaptchaAsync();
            if (doc is null) return;
            var root = doc.RootElement;
            var token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
            var img = root.TryGetProperty("image_base64", out var i) ? i.GetString() : null;
            // On a missing token or image the old picture and token stay in place.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(img)) return;
            var bytes = Convert.FromBase64String(img);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            using var ms = new System.IO.MemoryStream(bytes);
            bmp.BeginInit();
            // OnLoad decodes the image in EndInit, so the stream can be disposed when the method
            // returns.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            ImgCaptcha.Source = bmp;
            // One bitmap serves both captcha images; the register one may be null.
            if (ImgCaptchaReg != null) ImgCaptchaReg.Source = bmp;
            // The token is stored only after the image decoded, so the token always belongs to the
            // picture shown.
            _captchaToken = token;
        }
        catch (Exception ex)
        {
            AppLog.Exception("captcha", ex);
        }
        finally
        {
            _captchaRefreshing = false;
        }
    }

    private void CaptchaImage_Click(object sender, MouseButtonEventArgs e) => RefreshCaptchaAsync();

    private async void BtnSendCode_Click(object sender, RoutedEventArgs e)
    {
        await SendCodeAsync(TxtFpPhone, TxtFpCaptcha, BtnSendCode, "reset");
    }

    private async void BtnRegSendCode_Click(object sender, RoutedEventArgs e)
    {
        await SendCodeAsync(TxtRegPhone, TxtRegCaptcha, BtnRegSendCode, "register");
    }

    private async Task SendCodeAsync(System.Windows.Controls.TextBox phoneBox, System.Windows.Controls.TextBox captchaBox,
        System.Windows.Controls.Button btn, string purpose)
    {
        // The button's disabled state doubles as an in-flight guard for this purpose.
        if (_submitBusy || !btn.IsEnabled) return;
        var phone = phoneBox.Text.Trim();
        if (!IsPhone(phone)) { Show("请输入 11 位手机号", false); return; }
        if (string.IsNullOrEmpty(captchaBox.Text.Trim()) || string.IsNullOrEmpty(_captchaToken))
        {
            Show("请先输入图形验证码", false);
            return;
        }

        btn.IsEnabled = false;
        try
        {
            // purpose is "reset" or "register", matching the two buttons that call this method.
            using var doc = await OnlineApi.SendCodeAsync(phone, purpose, _captchaToken, captchaBox.Text.Trim());
            if (doc is not null && IsOk(doc)) { Show("短信验证码已发送，请查收", true); return; }
            Show(doc is null ? "发送失败：服务器不可达" : ErrOf(doc), false);
            // A failed send refreshes the captcha so the user can try again with a new one.
            RefreshCaptchaAsync();
        }
        catch (Exception ex)
        {
            AppLog.Exception("SendCodeAsync", ex);
            Show("发送失败：" + ex.Message, false);
        }
        finally
        {
            // The button is enabled again whatever the outcome.
            btn.IsEnabled = true;
        }
    }

    private async Task DoResetPasswordAsync()
    {
        // Runs inside BtnGo_Click's busy window, so the button label is restored there.
        var phone = TxtFpPhone.Text.Trim();
        var code = TxtFpCode.Text.Trim();
        var newPwd = TxtFpNewPwd.Password;
        if (!IsPhone(phone)) { Show("请输入 11 位手机号", false); return; }
        if (code.Length < 4) { Show("请输入短信验证码", false); return; }
        if (newPwd.Length < 6) { Show("新密码至少 6 位", false); return; }

        BtnGo.Content = "提交中…";
        try
        {
            var doc = await OnlineApi.ResetPasswordAsync(phone, code, newPwd);
            if (doc is not null && IsOk(doc))
            {
                // The mode switch comes first; setting the phone then runs the saved-account
                // lookup, which may fill a stored password, so the password is cleared after it.
                SetMode(0);
                TxtLoginPhone.Text = phone;
                TxtPwd.Clear();
                Show("密码重置成功，请用新密码登录", true);
            }
            else Show(doc is null ? "重置失败：服务器不可达" : ErrOf(doc), false);
        }
        catch (Exception ex) { AppLog.Exception("DoResetPasswordAsync", ex); Show("重置失败：" + ex.Message, false); }
    }

    private void BtnRecharge_Click(object sender, RoutedEventArgs e)
    {
        // Recharge is blocked while a request runs.
        if (_submitBusy) return;
        var w = new GuestRechargeWindow { Owner = this };
        w.ShowDialog();
    }

    private void BtnDeviceClear_Click(object sender, RoutedEventArgs e)
    {
        var w = new DeviceClearWindow { Owner = this };
        w.ShowDialog();
    }

    /// <summary>未登录也能检查并下载更新；无新版时静默。</summary>
    private async void BtnGetLatest_Click(object sender, RoutedEventArgs e)
    {
        if (_checkingUpdate || _submitBusy) return;
        _checkingUpdate = true;
        // The original content is kept so the finally block can restore it after the "检查中…" text.
        var original = BtnGetLatest.Content;
        BtnGetLatest.IsEnabled = false;
        BtnGetLatest.Content = "检查中…";
        try
        {
            var result = await ClientUpdater.CheckAndPromptAsync(this, preferToast: true);
            AppLog.Write("login-update", "登录窗点「下载最新版本」→ " + result);
            // When the result says an update exists, the updater has handled it and nothing more
            // happens here.
            if (ClientUpdater.ResultIndicatesUpdate(result)) return;
            // A failure is recognized only by "失败" in the result text; other results, such as no
            // new version, stay silent.
            if (result.Contains("失败", StringComparison.Ordinal))
            {
                BottomToastWindow.Show(this, "检查更新失败，正在打开下载页", 4);
                OpenDownloadPage();
            }
        }
        catch (Exception ex)
        {
            AppLog.Exception("login-update", ex);
            BottomToastWindow.Show(this, "检查更新失败，正在打开下载页", 4);
            OpenDownloadPage();
        }
        finally
        {
            BtnGetLatest.Content = original;
            BtnGetLatest.IsEnabled = true;
            _checkingUpdate = false;
        }
    }

    /// <summary>
    /// Read once per process; a base from the environment variable loses any trailing slash before
    /// "/index.html" is added, otherwise a fixed address is used.
    /// </summary>
    private static readonly string DownloadPageUrl = Environment.GetEnvironmentVariable("OBNETEC_UPDATE_BASE") is { Length: > 0 } updateBase
        ? updateBase.TrimEnd('/') + "/index.html" : "https://updates.example/update/index.html";

    private void OpenDownloadPage()
    {
        try
        {
            // UseShellExecute hands the address to the system shell, which opens it in the default
            // browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DownloadPageUrl) { UseShellExecute = true });
            BottomToastWindow.Show(this, "已打开浏览器下载页，下载后覆盖安装即可", 4);
        }
        catch (Exception ex)
        {
            AppLog.Exception("login-download-page", ex);
            // If the browser cannot start, the address is copied to the clipboard; if that also
            // fails, it is shown in the toast.
            var copied = ClipboardWriter.Write(DownloadPageUrl);
            BottomToastWindow.Show(this, copied ? "浏览器打不开，下载链接已复制，粘贴到浏览器即可" : "浏览器打不开，请手动访问 " + DownloadPageUrl, 4);
        }
    }

    /// <summary>切到注册页并预填手机号，引导用户完成注册。</summary>
    public void SwitchToRegister(string phone)
    {
        // Ignored while a request is running, like the tab clicks.
        if (_submitBusy) return;
        SetMode(1);
        // An empty phone leaves whatever is already in the register box.
        if (!string.IsNullOrEmpty(phone)) TxtRegPhone.Text = phone;
        Show("该手机号未注册，请先完成注册（注册即登录）", false);
        TxtRegPhone.Focus();
    }

    private void Show(string msg, bool ok = false)
    {
        TxtMsg.Text = msg;
        // Success messages are green; errors use the DangerBrush resource, which FindResource must
        // be able to find.
        TxtMsg.Foreground = ok
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0xA3, 0x7C))
            : (System.Windows.Media.Brush)FindResource("DangerBrush");
    }

}
