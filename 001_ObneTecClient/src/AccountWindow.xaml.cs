/*
 * Code-behind for the account center window. The constructor first shows the cached `UserContext`
 * and any locally stored `RegisterProfile`. On `Loaded` it fetches the server profile, applying
 * only fields the user has not touched, then pushes leftover local-only data to the server. The
 * dirty flags record real user edits, while `_applyingUi` marks changes the code makes itself.
 * `_profileRevision` and reference checks against `App.CurrentUser` discard async results that
 * arrive after a save started or the account changed. Saving validates the inputs, sends the
 * profile, and only then changes the password; the window also handles avatar choice and upload,
 * Gregorian or lunar birthdays, logout and account switching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ObneTec.Client.Services;

namespace ObneTec.Client;

public partial class AccountWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Shared context object, mutated in place and persisted with `Save()`; it is also compared by
    /// reference with `App.CurrentUser` after every await to detect that another account took over.
    /// </summary>
    private readonly UserContext _user;
    /// <summary>
    /// Prefix of the built-in avatar images; a value starting with it is split so the remainder
    /// becomes the profile's avatar file name.
    /// </summary>
    private static readonly string PackPrefix = AvatarImages.PackPrefix;
    /// <summary>
    /// Current avatar candidate: a built-in pack URI, an uploaded data URI, or whatever the server
    /// returned; only written to `_user` after a successful save.
    /// </summary>
    private string _avatarValue = "";
    /// <summary>
    /// Locally stored profile awaiting migration; set to null once migration or a save succeeds so
    /// it is not reapplied.
    /// </summary>
    private RegisterProfile? _localProfile;
    /// <summary>
    /// Dirty flags are raised only by user actions; `_applyingUi` is set while code writes to
    /// controls so change handlers ignore those writes.
    /// </summary>
    private bool _avatarDirty, _genderDirty, _nameDirty, _applyingUi;
    /// <summary>
    /// True while an uploaded image is being read; it blocks saving and the avatar popup, and stops
    /// the server load from replacing the name or avatar.
    /// </summary>
    private bool _avatarLoading;
    /// <summary>
    /// Incremented on each save; the server load captures it before awaiting and drops its result
    /// if the number changed meanwhile.
    /// </summary>
    private int _profileRevision;
    /// <summary>
    /// Raw birthday string as stored: "yyyy-MM-dd", with a leading "L" for lunar dates; feeds the
    /// age line.
    /// </summary>
    private string _birthday = "";
    private bool _birthdayDirty;
    /// <summary>
    /// Becomes true only after a successful server load; until then `ComposeBirthdayForSave`
    /// returns null so no birthday is sent.
    /// </summary>
    private bool _birthdayLoaded;
    /// <summary>
    /// Guards against re-entering the save handler while a save is still awaiting.
    /// </summary>
    private bool _saving;

    public AccountWindow(UserContext user)
    {
        InitializeComponent();
        _user = user;
        // The local profile is looked up by both username and phone, matching the keys used later
        // to clear it.
        _localProfile = RegisterProfileStore.LoadForAccount(user.Username, user.Phone);
        // UI 先乐观展示本机缓存，随后以服务器资料覆盖：换设备/重装均能看到常住账号信息。
        _nameDirty = false;
        // Both the editable name box and the header start from the same fallback chain: real name,
        // then username, then a placeholder.
        TxtRealName.Text = DisplayAccountName();
        TxtName.Text = DisplayAccountName();
        UpdateAgeGenderLine();
        // A negative point count is shown as a dash instead of a number.
        TxtPoints.Text = (_user.Points >= 0 ? _user.Points.ToString("N0") : "-") + " 积分";
        TxtLicense.Text = LicenseInfo.IsPaid(_user.License) ? "" : "充值积分即可解锁全部创作功能";
        // With no stored avatar, the gender-specific default image is used.
        _avatarValue = string.IsNullOrWhiteSpace(user.Avatar)
            ? AvatarImages.DefaultUri(user.Gender)
            : user.Avatar;
        SetAvatarVisual(_avatarValue, DefaultAvatarUri(user));

        // Runs under `_applyingUi`, and the radio handlers are attached only afterwards, so the
        // initial selection never marks gender dirty.
        SetGenderRadio(user.Gender);
        // Mirrors the name box into the header as the user types; an empty box falls back to the
        // username, then to the placeholder.
        TxtRealName.TextChanged += (_, _) =>
        {
            if (_applyingUi) return;
            _nameDirty = true;
            TxtName.Text = string.IsNullOrWhiteSpace(TxtRealName.Text)
                ? (string.IsNullOrWhiteSpace(_user.Username) ? "未填写姓名" : _user.Username)
                : TxtRealName.Text;
        };
        BuildAvatarLibrary();
        BuildBirthdayCombos();
        // Selecting the calendar above ran BirthCalendar_SelectionChanged; the user has edited nothing yet.
        _birthdayDirty = false;
        RbM.Checked += Gender_Checked;
        RbF.Checked += Gender_Checked;
        RbU.Checked += Gender_Checked;

        // Sequential awaits: the remote load runs first, then migration fills only fields the
        // server still has empty.
        Loaded += async (_, _) =>
        {
            await LoadRemoteProfileAsync();
            await MigrateLocalProfileAsync();
        };
    }

    /// <summary>
    /// The default image depends only on the gender currently held in the context.
    /// </summary>
    private static string DefaultAvatarUri(UserContext u) => AvatarImages.DefaultUri(u.Gender);

    private string DisplayAccountName()
    {
        if (!string.IsNullOrWhiteSpace(_user.RealName))
            return _user.RealName;
        if (!string.IsNullOrWhiteSpace(_user.Username))
            return _user.Username;
        return "未填写姓名";
    }

    /// <summary>
    /// Returns the named property as text when `License` is a JSON object containing the key; any
    /// other shape or any exception yields the fallback.
    /// </summary>
    private string LicenseField(string key, string fallback)
    {
        try
        {
            if (_user.License.ValueKind == System.Text.Json.JsonValueKind.Object
                && _user.License.TryGetProperty(key, out var el))
                return el.ToString();
        }
        catch { }
        return fallback;
    }

    private void BtnBilling_Click(object sender, RoutedEventArgs e)
    {
        // Modal dialog owned by this window, given the session token for its own requests.
        new PointsLogWindow(_user.SessionToken) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The button is disabled during the check and restored in `finally`, even when the check
    /// throws.
    /// </summary>
    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckUpdate.IsEnabled = false;
        BtnCheckUpdate.Content = "检查中…";
        TxtUpdateResult.Text = "正在连接更新服务器…";
        try
        {
            var result = await ClientUpdater.CheckAndPromptAsync(this, true);
            TxtUpdateResult.Text = result;
            if (ClientUpdater.ResultIndicatesUpdate(result))
                Close(); // 退出，以便安装流程替换程序文件
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
            BtnCheckUpdate.Content = "检查更新";
        }
    }

    private void Gender_Checked(object sender, RoutedEventArgs e)
    {
        // Only user-driven checks count as edits; programmatic selections happen under
        // `_applyingUi`.
        if (!_applyingUi) _genderDirty = true;
    }

    /// <summary>
    /// Any value other than the two explicit genders, including null or empty, selects the third
    /// radio.
    /// </summary>
    private void SetGenderRadio(string gender)
    {
        _applyingUi = true;
        try
        {
            RbM.IsChecked = gender == "男";
            RbF.IsChecked = gender == "女";
            RbU.IsChecked = gender != "男" && gender != "女";
        }
        finally { _applyingUi = false; }
    }

    internal static DateTime? ParseBirthdayToGregorian(string? value)
        => DashboardCalendar.ParseBirthday(value);

    /// <summary>
    /// Age counts whole years. For a birthday in June and today in March, 24 calendar years later,
    /// the year difference is 24; the birthday falls after today minus 24 years, so the result is
    /// 23. Future dates and ages outside 0–199 show no age.
    /// </summary>
    private void UpdateAgeGenderLine()
    {
        var ageText = "";
        if (ParseBirthdayToGregorian(_birthday) is DateTime d
            && d <= DateTime.Today)
        {
            var age = DateTime.Today.Year - d.Year;
            if (d.Date > DateTime.Today.AddYears(-age)) age--;
            if (age is >= 0 and < 200)
                ageText = "年龄：" + age + "　";
        }
        // The gender shown comes from `_user`, not from the radios, so an unsaved radio change
        // does not alter this line.
        TxtAgeGender.Text = ageText + "性别：" + _user.Gender;
    }

    /// <summary>
    /// An empty value falls back to the default URI; any exception while resolving leaves the
    /// previous image in place.
    /// </summary>
    private void SetAvatarVisual(string avatarValue, string defaultUri)
    {
        try
        {
            AvatarBrush.ImageSource = AvatarImages.Resolve(
                string.IsNullOrEmpty(avatarValue) ? defaultUri : avatarValue,
                _user.Gender);
        }
        catch { }
    }

    /// <summary>
    /// Builds 40 tiles: female 01–20, then male 01–20, with a two-digit index such as
    /// "female-07.png". Clicking a tile only changes the candidate and marks it dirty; nothing is
    /// sent until Save.
    /// </summary>
    private void BuildAvatarLibrary()
    {
        AvatarPanel.Children.Clear();
        foreach (var group in new[] { "female", "male" })
        {
            for (var i = 1; i <= 20; i++)
            {
                var file = PackPrefix + $"{group}-{i:00}.png";
                var border = new Border
                {
                    Width = 58, Height = 58, Margin = new Thickness(4),
                    CornerRadius = new CornerRadius(10),
                    BorderBrush = (Brush)FindResource("TechLine"), BorderThickness = new Thickness(1),
                    Background = new ImageBrush(new BitmapImage(new Uri(file))),
                    Cursor = Cursors.Hand,
                    ToolTip = (group == "female" ? "女款 " : "男款 ") + i
                };
                var capturedFile = file;
                border.MouseLeftButtonUp += (_, _) =>
                {
                    _avatarValue = capturedFile;
                    _avatarDirty = true;
                    SetAvatarVisual(_avatarValue, DefaultAvatarUri(_user));
                    AvatarPopup.IsOpen = false;
                };
                AvatarPanel.Children.Add(border);
            }
        }
    }

    private void BuildBirthdayCombos()
    {
        var years = new List<int>();
        // Years run from the current year down to 1950, the same range `SetBirthday` accepts.
        for (var y = DateTime.Now.Year; y >= 1950; y--) years.Add(y);
        // Index 0 is Gregorian and index 1 is lunar; other methods test `SelectedIndex == 1` for
        // lunar.
        CmbBirthCalendar.ItemsSource = new List<string> { "公历", "农历" };
        CmbBirthCalendar.SelectedIndex = 0;
        CmbBirthYear.ItemsSource = years;
        CmbBirthMonth.ItemsSource = Enumerable.Range(1, 12).ToList();
        CmbBirthDay.ItemsSource = Enumerable.Range(1, 31).ToList();
    }

    /// <summary>某年某月在生日所选历法下的实际天数（农历要考虑闰月使月份变长）。</summary>
    private static int BirthMonthDays(int y, int m, bool lunar)
    {
        // For Gregorian dates this is the plain month length, including February in leap years.
        if (!lunar) return DateTime.DaysInMonth(y, m);
        var cal = new System.Globalization.ChineseLunisolarCalendar();
        var leap = cal.GetLeapMonth(y);
        // `ChineseLunisolarCalendar` numbers months 1–13 in a year with a leap month, and
        // `GetLeapMonth` gives the leap month's position. With a leap position of 7, a chosen
        // month 7 maps to 8 and month 6 stays 6. The leap month itself cannot be chosen.
        var month = leap != 0 && m >= leap ? m + 1 : m;
        return cal.GetDaysInMonth(y, month);
    }

    /// <summary>切换历法后清空月、日选择，并按新历法重置日数。</summary>
    private void BirthCalendar_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips calendar changes made by `SetBirthday`, which sets the calendar itself under
        // `_applyingUi`.
        if (_applyingUi) return;
        _applyingUi = true;
        try
        {
            CmbBirthMonth.SelectedIndex = -1;
            var lunar = CmbBirthCalendar.SelectedIndex == 1;
            // Lunar months have at most 30 days, so the day list shrinks to 30 until a month is
            // chosen; the year selection is kept.
            CmbBirthDay.ItemsSource = Enumerable.Range(1, lunar ? 30 : 31).ToList();
            CmbBirthDay.SelectedIndex = -1;
        }
        finally { _applyingUi = false; }
        // Set after the guard is released, so a real calendar switch counts as a birthday edit.
        _birthdayDirty = true;
    }

    /// <summary>
    /// Shared handler for the year, month and day combos. A year or month change with both chosen
    /// rebuilds the day list to the exact length. For example, day 31 selected and then February of
    /// a non-leap year gives 28 days, so the day becomes 28.
    /// </summary>
    private void Birthday_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_applyingUi) return;
        // A change to the day itself needs no recount.
        if (!ReferenceEquals(sender, CmbBirthDay)
            && CmbBirthYear.SelectedItem is int y
            && CmbBirthMonth.SelectedItem is int m)
        {
            var days = BirthMonthDays(y, m, CmbBirthCalendar.SelectedIndex == 1);
            var previous = CmbBirthDay.SelectedItem as int? ?? 0;
            // Guards the list swap so the day combo's own selection events are not treated as
            // edits.
            _applyingUi = true;
            CmbBirthDay.ItemsSource = Enumerable.Range(1, days).ToList();
            if (previous > days) CmbBirthDay.SelectedItem = days;
            _applyingUi = false;
        }
        _birthdayDirty = true;
    }

    /// <summary>
    /// Accepts only "yyyy-MM-dd", optionally prefixed "L" for lunar, with a year from 1950 to the
    /// current year; anything else, including empty input, resets to an unselected Gregorian state.
    /// </summary>
    private void SetBirthday(string value)
    {
        _applyingUi = true;
        try
        {
            var lunar = !string.IsNullOrWhiteSpace(value)
                        && value.TrimStart()!.StartsWith("L", StringComparison.OrdinalIgnoreCase);
            // Drops the "L" after trimming, leaving the date part to parse.
            var core = lunar ? value!.Trim()[1..] : value;
            if (DateTime.TryParseExact(core, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var b)
                && b.Year >= 1950 && b.Year <= DateTime.Now.Year
                && (!lunar || (b.Month >= 1 && b.Month <= 12)))
            {
                CmbBirthCalendar.SelectedIndex = lunar ? 1 : 0;
                CmbBirthYear.SelectedItem = b.Year;
                // The month list is reassigned before selecting, since a calendar switch may have
                // cleared the month.
                CmbBirthMonth.ItemsSource = Enumerable.Range(1, 12).ToList();
                CmbBirthMonth.SelectedItem = b.Month;
                // The day list is sized for the parsed calendar, so a lunar month gets its real
                // length.
                CmbBirthDay.ItemsSource = Enumerable.Range(1, BirthMonthDays(b.Year, b.Month, lunar)).ToList();
                CmbBirthDay.SelectedItem = b.Day;
            }
            else
            {
                CmbBirthCalendar.SelectedIndex = 0;
                CmbBirthYear.SelectedIndex = -1;
                CmbBirthMonth.SelectedIndex = -1;
                CmbBirthDay.ItemsSource = Enumerable.Range(1, 31).ToList();
                CmbBirthDay.SelectedIndex = -1;
            }
        }
        finally { _applyingUi = false; }
    }

    /// <summary>
    /// Three outcomes: null means send no birthday (not loaded yet, or validation failed with a
    /// message shown); "" means year, month or day is unselected, which clears the birthday;
    /// otherwise the formatted date.
    /// </summary>
    private string? ComposeBirthdayForSave()
    {
        if (!_birthdayLoaded) return null; // 从未加载资料，不要写入生日。
        if (CmbBirthYear.SelectedItem is not int y
            || CmbBirthMonth.SelectedItem is not int m
            || CmbBirthDay.SelectedItem is not int d)
            return "";
        var lunar = CmbBirthCalendar.SelectedIndex == 1;
        // For example, a Gregorian date of February 30 exceeds 28 or 29 days, so a message is
        // shown and null is returned.
        if (d > BirthMonthDays(y, m, lunar))
        {
            Show(lunar ? "农历生日日期无效，请检查年月日" : "生日日期无效，请检查年月日");
            return null;
        }
        if (lunar && (y < 1901 || y > 2100))
        {
            Show("农历生日仅支持 1901–2100 年");
            return null;
        }
        // Lunar values keep their lunar month and day numbers and only borrow `DateTime` for
        // formatting, prefixed with "L".
        return (lunar ? "L" : "") + new DateTime(y, m, d).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>优先展示服务器的常住资料：换设备、重装均以此为准；覆盖本机缓存。</summary>
    private async Task LoadRemoteProfileAsync()
    {
        // Snapshot taken before the await, used to detect a rename or a save that happens while
        // the request is in flight.
        var expectedUsername = _user.Username;
        var expectedRevision = _profileRevision;
        try
        {
            using var doc = await OnlineApi.GetProfileAsync(_user.SessionToken);
            // Drops the response if a save started or another account became current during the
            // request.
            if (expectedRevision != _profileRevision || !ReferenceEquals(App.CurrentUser, _user)) return;
            if (doc == null
                || doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True)
            {
                Show("从服务器加载资料失败，已显示本机上次缓存");
                return;
            }
            var root = doc.RootElement;
            // Only string-typed properties count; a missing or non-string property gives null, so
            // an empty string from the server still counts as present.
            string? G(string key) => root.TryGetProperty(key, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String
                ? el.GetString() : null;
            var rn = G("realname");
            var gender = G("gender");
            var avatar = G("avatar");
            var username = G("username");
            // 仅当用户在此期间没有手动编辑时才覆盖界面。
            var localEditing = _genderDirty || _avatarDirty || _avatarLoading || _nameDirty;
            // The name is replaced only if no field at all is being edited; an empty server name
            // puts the username back in the box.
            if (rn != null && !localEditing)
            {
                _user.RealName = rn;
                _applyingUi = true;
                try
                {
                    TxtRealName.Text = string.IsNullOrWhiteSpace(rn) ? _user.Username : rn;
                    TxtName.Text = DisplayAccountName();
                }
                finally { _applyingUi = false; }
            }
            // A server-side rename is applied only if the local username has not changed during
            // the request; the alias from the old to the new name is recorded before the switch.
            if (!string.IsNullOrEmpty(username) && username != _user.Username
                && _user.Username == expectedUsername)
            {
                var aliasSaved = TrySaveUsernameAlias(expectedUsername, username, out var aliasNote);
                _user.Username = username;
                if (!aliasSaved) Show(aliasNote);
            }
            // Only the three known gender values are applied; anything else from the server is
            // ignored.
            if (!_genderDirty && gender is "男" or "女" or "保密")
            {
                _user.Gender = gender;
                SetGenderRadio(gender);
                UpdateAgeGenderLine();
            }
            var birthday = G("birthday");
            // The birthday is applied only when not edited locally; a missing birthday leaves the
            // combos as they are.
            if (!_birthdayDirty && birthday != null) { _birthday = birthday; SetBirthday(birthday); UpdateAgeGenderLine(); }
            // Set even when the server sent no birthday, so later saves send whatever the combos
            // hold, with "" when they are empty.
            _birthdayLoaded = true;
            if (!_avatarDirty && !_avatarLoading && !string.IsNullOrWhiteSpace(avatar))
            {
                _user.Avatar = avatar;
                _avatarValue = avatar;
                SetAvatarVisual(avatar, DefaultAvatarUri(_user));
            }
            // Persists the values applied above to the local user context.
            _user.Save();
        }
        catch (Exception ex)
        {
            AppLog.Exception("account profile load", ex);
            // The failure message is shown only if this load is still current.
            if (expectedRevision == _profileRevision && ReferenceEquals(App.CurrentUser, _user))
                Show("从服务器加载资料失败，已显示本机上次缓存");
        }
    }

    /// <summary>一次性迁移：旧版本资料仅保存在本地时，在线成功后写入服务器。</summary>
    private async Task MigrateLocalProfileAsync()
    {
        // Nothing to do without local data, or when the window's user is no longer the current
        // account.
        var profile = _localProfile;
        if (profile == null || !ReferenceEquals(App.CurrentUser, _user)) return;
        try
        {
            // Fetches the profile again on its own, independent of the load above.
            using var doc = await OnlineApi.GetProfileAsync(_user.SessionToken);
            if (doc == null
                || doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("ok", out var ok)
                || ok.ValueKind != System.Text.Json.JsonValueKind.True)
                return;
            string GetStr(string key) => doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String
                ? el.GetString() ?? "" : "";
            // A field is migrated only when the server's value is blank and the local one is not;
            // gender migrates only as one of the two explicit values.
            var realName = string.IsNullOrWhiteSpace(GetStr("realname")) && !string.IsNullOrWhiteSpace(profile.RealName) ? profile.RealName : null;
            var gender = string.IsNullOrWhiteSpace(GetStr("gender")) && profile.Gender is "男" or "女" ? profile.Gender : null;
            string? avatar = null;
            if (string.IsNullOrWhiteSpace(GetStr("avatar")))
            {
                // A stored `AvatarValue` takes precedence; otherwise a built-in file name is
                // turned into a pack URI and converted. Only `data:` URIs are kept, so anything
                // that does not convert migrates no avatar.
                var avatarValue = string.IsNullOrWhiteSpace(profile.AvatarValue)
                    ? AvatarImages.ToUploadDataUri(string.IsNullOrWhiteSpace(profile.AvatarFile) ? null : PackPrefix + profile.AvatarFile)
                    : profile.AvatarValue;
                avatar = avatarValue?.StartsWith("data:", StringComparison.Ordinal) == true
                    ? avatarValue
                    : null;
            }
            if (realName == null && gender == null && avatar == null)
            {
                // 没有任何可迁移的资料，无需调用服务端。
                RegisterProfileStore.ClearForAccount(_user.Username, _user.Phone);
                _localProfile = null;
                return;
            }
            // Username and birthday are passed as null; only the three migrated fields are sent.
            using var migrated = await OnlineApi.UpdateProfileAsync(_user.SessionToken, null, gender, avatar, realName, null);
            if (migrated != null
                && migrated.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && migrated.RootElement.TryGetProperty("ok", out var migratedOk)
                && migratedOk.ValueKind == System.Text.Json.JsonValueKind.True)
            {
                if (realName != null)
                {
                    _user.RealName = realName;
                    // `_user` always takes the migrated value, but on-screen fields change only
                    // where the user has not edited them.
                    if (!_nameDirty)
                    {
                        _applyingUi = true;
                        try { TxtRealName.Text = realName; TxtName.Text = realName; }
                        finally { _applyingUi = false; }
                    }
                }
                if (gender != null)
                {
                    _user.Gender = gender;
                    if (!_genderDirty) SetGenderRadio(gender);
                }
                if (avatar != null && !_avatarDirty)
                {
                    _user.Avatar = avatar;
                    _avatarValue = avatar;
                    SetAvatarVisual(avatar, DefaultAvatarUri(_user));
                }
                _user.Save();
                // The local copy is cleared only after the server confirms; on failure it stays
                // for the next open.
                RegisterProfileStore.ClearForAccount(_user.Username, _user.Phone);
                _localProfile = null;
            }
        }
        catch (Exception ex)
        {
            AppLog.Exception("account profile migrate", ex);
        }
    }

    /// <summary>
    /// When another account is current, no alias is written; a warning is logged and returned for
    /// display.
    /// </summary>
    private bool TrySaveUsernameAlias(string oldUsername, string newUsername, out string warning)
    {
        if (!ReferenceEquals(App.CurrentUser, _user))
        {
            warning = "服务器用户名已更新，但当前登录账号已改变；未关联本地生日偏好和使用统计。";
            AppLog.Write("dashboard-rename-alias", warning);
            return false;
        }
        return DashboardPreferences.SaveUsernameAlias(oldUsername, newUsername, out warning);
    }

    /// <summary>保存到服务器；失败即保留本地资料，稍后可重试。</summary>
    private async Task<(bool ok, string note)> SaveProfileAsync(RegisterProfile profile, string? newUsername)
    {
        // Captured before the request so the alias and the login-preference rename can refer to
        // the previous name.
        var oldUsername = _user.Username;
        // Converts the candidate avatar to the form used for upload.
        var uploadAvatar = AvatarImages.ToUploadDataUri(profile.AvatarValue);
        var birthday = ComposeBirthdayForSave();
        // Null while the birthday is dirty means validation failed (or data was never loaded), so
        // the save stops without calling the server; null while not dirty just omits the birthday.
        if (birthday == null && _birthdayDirty) return (false, "");
        using var result = await OnlineApi.UpdateProfileAsync(
            _user.SessionToken, newUsername, profile.Gender, uploadAvatar, profile.RealName, birthday);
        // Checked after the await; if the account changed, no local state is touched.
        if (!ReferenceEquals(App.CurrentUser, _user))
        {
            Show("当前登录账号已改变，未保存资料；请重新打开账号中心");
            return (false, "");
        }
        if (result != null
            && result.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            && result.RootElement.TryGetProperty("ok", out var ok)
            && ok.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            var note = "";
            if (!string.IsNullOrEmpty(newUsername))
            {
                var aliasSaved = TrySaveUsernameAlias(oldUsername, newUsername, out var aliasNote);
                _user.Username = newUsername;
                // Updates saved login preferences under the new name, in addition to the alias
                // record.
                UserContext.RenameLoginPrefUsername(oldUsername, newUsername);
                note = aliasSaved
                    ? "登录账号名已同步更新，本机生日偏好及使用统计继续使用原身份。"
                    : aliasNote;
            }
            // An empty avatar is stored as the default for the saved gender.
            var avatarValue = string.IsNullOrWhiteSpace(profile.AvatarValue)
                ? AvatarImages.DefaultUri(profile.Gender)
                : profile.AvatarValue;
            _user.Gender = profile.Gender;
            _user.Avatar = avatarValue;
            _user.RealName = profile.RealName;
            _applyingUi = true;
            try { TxtName.Text = DisplayAccountName(); }
            finally { _applyingUi = false; }
            SetGenderRadio(profile.Gender);
            UpdateAgeGenderLine();
            // If the response carries a birthday string, it replaces the combos; otherwise they
            // stay as the user left them.
            if (result.RootElement.TryGetProperty("birthday", out var bd)
                && bd.ValueKind == System.Text.Json.JsonValueKind.String)
            { _birthday = bd.GetString() ?? ""; SetBirthday(_birthday); }
            _user.Save();
            // All dirty flags are cleared only here, after the server confirmed the save.
            _avatarDirty = false; _genderDirty = false; _nameDirty = false; _birthdayDirty = false;
            RegisterProfileStore.ClearForAccount(_user.Username, _user.Phone);
            _localProfile = null;
            return (true, note);
        }
        // On failure the server's `error` string is shown when present; otherwise a generic
        // message is shown.
        var err = result != null && result.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                  && result.RootElement.TryGetProperty("error", out var e)
                  && e.ValueKind == System.Text.Json.JsonValueKind.String
            ? e.GetString()
            : null;
        Show(string.IsNullOrEmpty(err) ? "保存失败，未保存的资料已保留，可重试" : err);
        return (false, "");
    }

    /// <summary>
    /// Allowed characters: CJK ideographs U+4E00–U+9FA5, ASCII letters and digits, two middle-dot
    /// forms, a full-width and an ASCII period, space and hyphen.
    /// </summary>
    private static bool IsNameChar(char c) =>
        c >= '\u4e00' && c <= '\u9fa5' || c is >= 'A' and <= 'Z' || c is >= 'a' and <= 'z'
        || c is >= '0' and <= '9' || c == '·' || c == '．' || c == '.' || c == ' ' || c == '-';

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_saving) return;
        if (_avatarLoading)
        {
            Show("头像读取中，请完成后再保存");
            return;
        }
        if (!ReferenceEquals(App.CurrentUser, _user))
        {
            Show("当前登录账号已改变，请重新打开账号中心");
            return;
        }
        var realName = TxtRealName.Text.Trim();
        // Checked after trimming; at most 12 characters, and an empty name is allowed.
        if (realName.Length > 12 || realName.Any(c => !IsNameChar(c)))
        {
            Show("用户名称最多 12 个字符，支持中文、字母、数字与间隔号（·）；可留空");
            return;
        }
        // A non-empty name that differs from the username becomes the new username; an empty or
        // unchanged name requests no rename.
        var newUsername = realName.Length > 0 && realName != _user.Username ? realName : null;
        if (newUsername != null && newUsername.Length < 2)
        {
            Show("用户名称至少 2 个字符（保存后即登录账号名）");
            return;
        }
        var gender = RbM.IsChecked == true ? "男" : RbF.IsChecked == true ? "女" : "保密";
        var oldPwd = TxtOldPwd.Password;
        var newPwd = TxtNewPwd.Password;
        // Filling either password box starts a change, which then requires both the old password
        // and a new one of at least 6 characters.
        var changePwd = oldPwd.Length > 0 || newPwd.Length > 0;
        if (changePwd && (oldPwd.Length == 0 || newPwd.Length < 6))
        {
            Show("修改密码需填写原密码，且新密码至少 6 位");
            return;
        }
        var avatarValue = string.IsNullOrWhiteSpace(_avatarValue)
            ? AvatarImages.DefaultUri(gender)
            : _avatarValue;
        // The third argument is the file name relative to the pack prefix for built-in images, or
        // "" for uploads and other values.
        var profile = new RegisterProfile(
            realName, gender,
            avatarValue.StartsWith(PackPrefix, StringComparison.Ordinal)
                ? avatarValue[PackPrefix.Length..]
                : "",
            avatarValue);

        _saving = true;
        // Bumping the revision makes any in-flight server load discard its result, so it cannot
        // overwrite what is being saved.
        _profileRevision++;
        ProfileEditor.IsEnabled = false;
        AvatarHost.IsEnabled = false;
        AvatarPopup.IsOpen = false;
        BtnSave.Content = "保存中…";
        var profileSaved = false;
        try
        {
            var (okProfile, note) = await SaveProfileAsync(profile, newUsername);
            profileSaved = okProfile;

            // Short-circuits: the password request is made only after the profile save succeeded.
            var okPwd = !changePwd || (okProfile && await ChangePasswordCore(oldPwd, newPwd));
            if (okProfile && okPwd)
            {
                // 两步均为服务端确认后才显示成功。
                var msg = changePwd ? "资料与密码已保存到服务器" : "资料已保存到服务器";
                Show(note.Length > 0 ? msg + "。" + note : msg, ok: true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Exception("account profile save", ex);
            // `profileSaved` tells which step threw, so the message reports whether the profile
            // went through.
            Show(profileSaved ? "资料已保存，但密码修改未确认成功，请重试" : "资料保存未确认成功，已保留输入，请重试");
        }
        finally
        {
            _saving = false;
            ProfileEditor.IsEnabled = true;
            AvatarHost.IsEnabled = true;
            BtnSave.Content = "保存资料";
        }
    }

    /// <summary>资料保存成功后链式改密；显式判定 JSON ok/失败体，避免非 JSON 或残缺体被误报成功。</summary>
    private async Task<bool> ChangePasswordCore(string oldPwd, string newPwd)
    {
        // The profile may already be saved, but the password is never changed for a different
        // current account.
        if (!ReferenceEquals(App.CurrentUser, _user))
        {
            Show("资料已保存，但当前账号已改变，未修改密码");
            return false;
        }
        using var result = await OnlineApi.ChangePasswordAsync(_user.SessionToken, oldPwd, newPwd);
        if (result != null && result.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            && result.RootElement.TryGetProperty("ok", out var ok)
            && ok.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            // The password boxes are cleared only on confirmed success, so a failed change can be
            // retried.
            TxtOldPwd.Clear();
            TxtNewPwd.Clear();
            return true;
        }
        var err = result != null && result.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                  && result.RootElement.TryGetProperty("error", out var e)
                  && e.ValueKind == System.Text.Json.JsonValueKind.String
            ? e.GetString()
            : null;
        Show("资料已保存，但密码修改失败：" + (string.IsNullOrEmpty(err) ? "网络异常" : err));
        return false;
    }

    private void AvatarHead_Click(object sender, RoutedEventArgs e)
    {
        // The popup toggles only when no save or upload is running.
        if (!_saving && !_avatarLoading) AvatarPopup.IsOpen = !AvatarPopup.IsOpen;
    }

    private async void BtnUploadAvatar_Click(object sender, RoutedEventArgs e)
    {
        if (_saving || _avatarLoading) return;
        var dlg = new OpenFileDialog
        {
            Title = "选择头像图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
        };
        if (dlg.ShowDialog(this) != true) return;
        _avatarLoading = true;
        AvatarPopup.IsOpen = false;
        AvatarHost.IsEnabled = false;
        try
        {
            var fileInfo = new FileInfo(dlg.FileName);
            // The 300 KB limit is checked on file metadata first and again on the bytes actually
            // read, since the file can change between the two.
            const int maxAvatarBytes = 300 * 1024;
            // 先看元数据再读字节，避免选到超大图时占用内存。
            if (fileInfo.Length > maxAvatarBytes)
            {
                Show("图片过大（限 300KB），请先压缩");
                return;
            }
            var bytes = await File.ReadAllBytesAsync(dlg.FileName);
            if (bytes.Length == 0 || bytes.Length > maxAvatarBytes)
            {
                Show("图片为空或过大（限 300KB），请重新选择");
                return;
            }
            // The MIME type comes only from the extension; an unrecognized extension gives "",
            // which is rejected.
            var mime = Path.GetExtension(dlg.FileName).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => ""
            };
            if (mime.Length == 0)
            {
                Show("请选择 PNG、JPG、WEBP 或 BMP 图片");
                return;
            }
            var dataUri = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            // 预先在此解析：不合法则不改动现有头像，合法才纳入编辑候选。
            var image = AvatarImages.Resolve(dataUri, _user.Gender);
            // A null result counts as undecodable, and the current avatar stays unchanged.
            if (image == null)
            {
                Show("图片无法解码，请重新选择");
                return;
            }
            // Reading the file awaited, so the account is checked again before the candidate is
            // accepted.
            if (!ReferenceEquals(App.CurrentUser, _user))
            {
                Show("当前登录账号已改变，请重新打开账号中心");
                return;
            }
            _avatarValue = dataUri;
            _avatarDirty = true;
            // Reuses the already decoded image rather than resolving the data URI a second time.
            AvatarBrush.ImageSource = image;
            Show("已选择自定义头像，点「保存资料」后生效", ok: true);
        }
        catch (Exception ex)
        {
            AppLog.Exception("account avatar upload", ex);
            Show("读取图片失败，已保留原头像");
        }
        finally
        {
            _avatarLoading = false;
            // Re-enabled only if no save is running, because saving disables the same host.
            AvatarHost.IsEnabled = !_saving;
        }
    }

    private async void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Show(this, "退出登录", "确定退出登录？退出后回到登录页。", "退出登录")) return;
        // The server logout is awaited before local state is cleared and the windows close.
        await OnlineApi.LogoutAsync(_user.SessionToken);
        UserContext.Clear();
        App.CurrentUser = null;
        App.LogoutRequested = true;
        // 退出应留在登录页：抑制本次启动的自动登录，避免以旧 token 重新登入。
        App.SuppressAutoLoginOnce = true;
        Application.Current.MainWindow?.Close();
        Close();
    }

    private async void BtnSwitchAccount_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Show(this, "切换账号",
                "确定切换到其他账号？当前账号将退出登录；本机记住的账号密码会保留。",
                "继续切换")) return;
        await OnlineApi.LogoutAsync(_user.SessionToken);
        UserContext.Clear();
        App.CurrentUser = null;
        // Unlike logout, this also sets the switch flag while suppressing auto-login in the same
        // way.
        App.SwitchAccountRequested = true;
        App.LogoutRequested = true;
        App.SuppressAutoLoginOnce = true;
        Application.Current.MainWindow?.Close();
        Close();
    }

    /// <summary>
    /// Success messages use a fixed green; errors use the `DangerBrush` resource.
    /// </summary>
    private void Show(string msg, bool ok = false)
    {
        TxtMsg.Text = msg;
        TxtMsg.Foreground = ok
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(47, 163, 124))
            : (Brush)FindResource("DangerBrush");
    }
}
