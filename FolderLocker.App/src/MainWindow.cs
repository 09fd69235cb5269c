/*
 * Shows the protected entries and first checks that the person at the window is the owner of the
 * Windows account. On Loaded, an overlay covers the window while IdentityGate prompts for the
 * account. A cancel shuts the app down, and a failure keeps the overlay up with retry and close
 * buttons. Only AfterGatePassed fills the list from the shared LockService, sorted by whichever
 * column header was clicked last. Licence changes and language switches redraw the plan badge, the
 * upgrade button and the quota subtitle, but they refill the list only once _gatePassed is set.
 * The other handlers open the lock, unlock, recovery-code, activation and upgrade dialogs, manage
 * the shell menu and set the icon.
 */
using System;
#nullable disable

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using FolderLocker.Core;
using FolderLocker.Core.Licensing;
using FolderLocker.App.Licensing;
using FolderLocker.App.Localization;
using FolderLocker.Core.Model;
using FolderLocker.Core.Security;
using Microsoft.Win32;

namespace FolderLocker.App;

/// <summary>主窗口：列出受此程序保护的对象，并提供锁定 / 解锁 / 恢复码 / 排序 / 语言。</summary>
public partial class MainWindow : Window
{
    /// <summary>身份门禁结果：通过并继续 / 用户取消直接退出 / 留在窗口内重试。</summary>
    private enum GateResult
    {
        Passed,
        Cancelled,
        StayOnGate
    }

    /// <summary>
    /// Shared service taken from App.Service; its Entries fill the list, its LockedEntries feed the
    /// subtitle, and its Store supplies load errors and manual reloads.
    /// </summary>
    private readonly LockService _svc;
    /// <summary>
    /// Set as the ListView ItemsSource once, in the constructor; Refresh clears and refills this
    /// same collection, so the binding is never replaced.
    /// </summary>
    private readonly ObservableCollection<EntryRow> _rows = new ObservableCollection<EntryRow>();
    /// <summary>
    /// Stays false until the constructor has set the initial LanguageBox selection, so the
    /// SelectionChanged raised by that assignment does not trigger a language switch.
    /// </summary>
    private bool _languageReady;
    /// <summary>
    /// Lets WarnStoreFailureOnce show the store load error at most once for this window.
    /// </summary>
    private bool _storeWarningShown;
    // 运行环境问题：本机根本无法做“我是机主”验证时 = true（区别于用户自己操作失败），
    // 用来改提示文案——见 RunIdentityGateAsync。
    private bool _gateUnavailable;
    /// <summary>
    /// Set only in AfterGatePassed; the licence Changed handler and the language switch check it,
    /// so they do not fill the list before the owner check succeeds.
    /// </summary>
    private bool _gatePassed;
    /// <summary>
    /// Stays null until LoadPriceAsync gets non-blank text, and LoadPriceAsync also uses it as its
    /// already-fetched marker.
    /// </summary>
    private string _priceText;

    /// <summary>
    /// Together with _sortAsc starting false, the first view sorts newest first by creation time.
    /// </summary>
    private string _sortKey = "Time";   // Name / Kind / Path / Mode / Time
    private bool _sortAsc;

    public MainWindow()
    {
        StartupTrace.Log("MainWindow ctor: InitializeComponent");
        InitializeComponent();
        WindowFlow.ApplyLanguageFlow(this);

        // 应用商店包的菜单随包注册；包内自带的右键菜单设置项没有意义，一律隐藏。
        if (ShellIntegration.IsPackaged)
        {
            RegisterMenuButton.Visibility = Visibility.Collapsed;
            UnregisterMenuButton.Visibility = Visibility.Collapsed;
            ChangeIconButton.Visibility = Visibility.Collapsed;
            ResetIconButton.Visibility = Visibility.Collapsed;
        }

        App.TrackMainWindow(this);
        _svc = App.Service;
        EntryList.ItemsSource = _rows;
        // Column header clicks bubble up through the ListView as routed ButtonBase clicks, so this
        // one handler covers every column.
        EntryList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
        UpdateHeaderArrows();

        // 套餐状态变化（升级成功 / 停用）时同步标题栏徽章和被锁主体上限提示；门禁通过后还要刷新列表。
        var license = App.License;
        if (license != null)
        {
            // BeginInvoke runs the redraw on this window's dispatcher, whatever thread raises
            // Changed.
            license.Changed += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdatePlanUi();
                if (_gatePassed) Refresh();
            }));
        }
        UpdatePlanUi();

        // 按工作区 70% 定宽度，不小于 MinWidth、不超过工作区。
        Width = Math.Min(Math.Max(SystemParameters.WorkArea.Width * 0.7, MinWidth), SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);

        // Runs again on Loaded; by then ActualWidth is known, and the measured frame replaces the
        // fallback sizes.
        FitWindowToContent();

        LanguageBox.ItemsSource = LocalizationManager.Available;
        LanguageBox.DisplayMemberPath = nameof(LanguageInfo.DisplayName);
        LanguageBox.SelectedValuePath = nameof(LanguageInfo.Code);
        LanguageBox.SelectedValue = LocalizationManager.CurrentCode;
        // If the current code is not in Available, no item matches, SelectedIndex stays -1, and
        // the default code is selected instead.
        if (LanguageBox.SelectedIndex < 0) LanguageBox.SelectedValue = LocalizationManager.DefaultCode;
        _languageReady = true;

        // 门禁页面的按钮文字需要随语言切换变化，提前填好；门禁页要过后续异步流程才会显示。
        GateRetryButton.Content = Loc.T("GateRetry");
        GateCloseButton.Content = Loc.T("BtnClose");

        StartupTrace.Log("MainWindow ctor done");
        // The gate runs after load rather than in the constructor; the window handle passed to the
        // prompt comes from this window.
        Loaded += async (_, _) =>
        {
            StartupTrace.Log("MainWindow Loaded");
            FitWindowToContent();

            // 进窗口先把套餐价格读出来（升级按钮文案要用；失败就显示默认文案）。
            _ = LoadPriceAsync();

            // 主窗口是启动后的第一个落点：在这里确认使用者是这台电脑的账户主人，用户取消就直接关程序。
            var result = await RunIdentityGateAsync();
            StartupTrace.Log("identity gate", result.ToString());
            // StayOnGate needs no action here, because RunIdentityGateAsync has already left the
            // overlay up with retry and close visible.
            if (result == GateResult.Cancelled)
            {
                // 用户手动取消门禁属于用户自己的操作，现场就是主窗口：直接关闭应用即可。
                StartupTrace.Log("gate cancelled -> Shutdown()");
                System.Windows.Application.Current.Shutdown();
            }
            else if (result == GateResult.Passed) AfterGatePassed();
        };
    }

    /// <summary>门禁通过后才加载受保护列表；环境不可用时禁用恢复码按钮并提示。</summary>
    private void AfterGatePassed()
    {
        // Set before Refresh so that any licence or language event arriving afterwards also
        // refreshes the list.
        _gatePassed = true;
        Refresh();
        WarnStoreFailureOnce();
        if (_gateUnavailable)
        {
            // When no owner check could run, the recovery button is disabled, because showing a
            // code depends on ConfirmWindowsAccountAsync.
            RecoveryButton.IsEnabled = false;
            MessageBox.Show(this, Loc.T("GateEnvUnavailableBody"), Loc.T("GateStartupTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>运行门禁；失败时把门禁页换成失败说明和重试 / 关闭按钮。返回 <see cref="GateResult.Passed"/> 表示继续正常流程。</summary>
    private async Task<GateResult> RunIdentityGateAsync()
    {
        // Each run resets the overlay to its waiting text and hides the buttons that a previous
        // failure may have shown.
        GateOverlay.Visibility = Visibility.Visible;
        GateTitleText.Text = Loc.T("GateStartupTitle");
        GateBodyText.Text = Loc.T("GateStartupBody");
        GateRetryButton.Visibility = Visibility.Collapsed;
        GateCloseButton.Visibility = Visibility.Collapsed;

        IdentityOutcome outcome;
        try
        {
            outcome = await IdentityGate.ConfirmAsync(
                new System.Windows.Interop.WindowInteropHelper(this).Handle,
                Loc.Format("GateMessageFormat", Environment.UserName),
                Loc.T("GateCaption"));
        }
        catch (Exception ex)
        {
            // An exception from the prompt is handled like an unavailable environment, which means
            // the Unavailable case below lets the user through.
            outcome = new IdentityOutcome(IdentityStatus.Unavailable, IdentityMethod.None, ex.Message,
                null, null);
        }

        switch (outcome.Status)
        {
            case IdentityStatus.Success:
                GateOverlay.Visibility = Visibility.Collapsed;
                return GateResult.Passed;
            // Unavailable and Success both hide the overlay and pass; only _gateUnavailable tells
            // them apart afterwards.
            case IdentityStatus.Unavailable:
                // 环境本身不可用：放行，但之后禁用恢复码按钮并提示用户。
                _gateUnavailable = true;
                GateOverlay.Visibility = Visibility.Collapsed;
                return GateResult.Passed;
            case IdentityStatus.Cancelled:
                // The overlay stays visible here; both callers shut the application down on this
                // result.
                return GateResult.Cancelled;
            // Any other status keeps the overlay up, shows the reason from BuildGateFailureText,
            // and offers retry and close.
            default:
                GateTitleText.Text = Loc.T("GateFailedTitle");
                GateBodyText.Text = BuildGateFailureText(outcome);
                GateRetryButton.Visibility = Visibility.Visible;
                GateCloseButton.Visibility = Visibility.Visible;
                return GateResult.StayOnGate;
        }
    }

    /// <summary>
    /// Picks a message from the credential result when one is set. Any other credential value, or
    /// none, falls back to the unavailable text with Detail. Example: WrongAccount with an empty
    /// TypedAccount shows "?" next to CurrentAccountName.
    /// </summary>
    private static string BuildGateFailureText(IdentityOutcome outcome)
    {
        if (outcome.Credential is { } credential)
        {
            switch (credential)
            {
                case CredentialGateResult.WrongAccount:
                    return Loc.Format("GateWrongAccountFormat",
                        string.IsNullOrEmpty(outcome.TypedAccount) ? "?" : outcome.TypedAccount!,
                        WindowsCredentialGate.CurrentAccountName);
                case CredentialGateResult.TooManyAttempts:
                    return Loc.T("GateTooMany");
                case CredentialGateResult.WrongPassword:
                    return Loc.Format("GateWrongFormat", outcome.Detail ?? string.Empty);
            }
        }
        return Loc.Format("GateUnavailableFormat", outcome.Detail ?? string.Empty);
    }

    private async void GateRetry_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the prompt is open so that a second click cannot start a parallel gate;
        // the finally block re-enables it whatever the result.
        GateRetryButton.IsEnabled = false;
        try
        {
            var result = await RunIdentityGateAsync();
            if (result == GateResult.Cancelled)
                Application.Current.Shutdown();
            else if (result == GateResult.Passed)
                AfterGatePassed();
        }
        finally
        {
            GateRetryButton.IsEnabled = true;
        }
    }

    private void GateClose_Click(object sender, RoutedEventArgs e)
    {
        // 身份确认失败时不能继续使用，关闭即退出。
        Application.Current.Shutdown();
    }

    /// <summary>尺寸跟随语言变化后的操作按钮自动计算，避免文字溢出。</summary>
    private void FitWindowToContent()
    {
        var area = SystemParameters.WorkArea;
        // Measuring at unlimited width gives each bar's width laid out on a single row; the wider
        // of the two sets the minimum window width.
        ActionBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        OptionBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var contentWidth = Math.Max(ActionBar.DesiredSize.Width, OptionBar.DesiredSize.Width);
        // A width of zero means nothing has been measured yet, so the size is left as it is.
        if (contentWidth <= 0) return;

        var rootMargin = RootGrid.Margin.Left + RootGrid.Margin.Right;
        var rootMarginVertical = RootGrid.Margin.Top + RootGrid.Margin.Bottom;
        // Before the first layout ActualWidth is 0, so fixed frame sizes of 16 and 39 are used;
        // after that, the frame is the window size minus RootGrid's size.
        var hasFrame = ActualWidth > 0 && RootGrid.ActualWidth > 0;
        var horizontalFrame = hasFrame ? Math.Max(ActualWidth - RootGrid.ActualWidth, 0) : 16;
        var verticalFrame = hasFrame ? Math.Max(ActualHeight - RootGrid.ActualHeight, 0) : 39;
        // 额外加两个 DIP 让横向滚动完全消失。
        var requiredWidth = Math.Min(Math.Max(Math.Ceiling(contentWidth + rootMargin + horizontalFrame) + 2, 900), area.Width);
        MinWidth = requiredWidth;
        if (Width < requiredWidth) Width = requiredWidth;

        // ButtonArea wraps its buttons, so measuring it at the chosen inner width gives the height
        // of its rows at that width. The fixed 260, the margins and the frame are added to that
        // height.
        ButtonArea.Measure(new Size(Math.Max(requiredWidth - rootMargin - horizontalFrame, 0), double.PositiveInfinity));
        var requiredHeight = ButtonArea.DesiredSize.Height + 260 + rootMarginVertical + verticalFrame;
        if (Height < requiredHeight) Height = Math.Min(requiredHeight, area.Height);
        // If the wider window now reaches past the work area's right edge, it moves left by the
        // overflow, but never past the area's left edge.
        var overflow = Left + Width - (area.Left + area.Width);
        if (overflow > 0) Left = Math.Max(area.Left, Left - overflow);
    }

    private void WarnStoreFailureOnce()
    {
        if (_storeWarningShown) return;
        var error = _svc.Store.LastLoadError;
        // A null error means the store loaded, and the flag stays unset so that a later call can
        // still warn.
        if (error == null) return;
        _storeWarningShown = true;
        MessageBox.Show(this, Loc.Format("MsgStoreUnreadableFormat", error),
            Loc.T("ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>供外部（例如托盘菜单刷新）引用的公开刷新入口。</summary>
    internal void RefreshFromExternal() => Refresh();

    private void Refresh()
    {
        // A Reconcile failure is ignored, and the list still shows whatever Entries holds.
        try { _svc.Reconcile(); } catch { }
        _rows.Clear();
        // Only entries in the Locked state become rows; the sort below is applied lazily when the
        // foreach runs.
        var rows = _svc.Entries.Where(e => e.State == LockState.Locked).Select(e => new EntryRow(e));
        IEnumerable<EntryRow> ordered;
        var comparer = StringComparer.OrdinalIgnoreCase;
        switch (_sortKey)
        {
            case "Name":
                ordered = _sortAsc
                    ? rows.OrderBy(r => r.DisplayName, comparer)
                    : rows.OrderByDescending(r => r.DisplayName, comparer);
                break;
            case "Kind":
                ordered = _sortAsc
                    ? rows.OrderBy(r => r.KindText, comparer)
                    : rows.OrderByDescending(r => r.KindText, comparer);
                break;
            case "Path":
                ordered = _sortAsc
                    ? rows.OrderBy(r => r.Location, comparer)
                    : rows.OrderByDescending(r => r.Location, comparer);
                break;
            case "Mode":
                ordered = _sortAsc
                    ? rows.OrderBy(r => r.ModeText, comparer)
                    : rows.OrderByDescending(r => r.ModeText, comparer);
                break;
            case "Time":
            default:
                // Entries with equal times are ordered by name ascending, in both directions.
                ordered = _sortAsc
                    ? rows.OrderBy(r => r.Entry.CreatedUtc).ThenBy(r => r.DisplayName, comparer)
                    : rows.OrderByDescending(r => r.Entry.CreatedUtc).ThenBy(r => r.DisplayName, comparer);
                break;
        }
        foreach (var r in ordered) _rows.Add(r);

        UpdateSubtitle();
        EmptyText.Text = Loc.T("MainEmptyHint");
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>按当前套餐调整标题栏徽章的文字与配色（Pro 为金色）；Free 另外显示升级按钮。</summary>
    private void UpdatePlanUi()
    {
        // A missing licence manager counts as Free.
        var pro = App.License?.IsPro ?? false;
        PlanBadgeText.Text = Loc.T(pro ? "PlanPro" : "PlanFree");
        PlanBadge.Background = new System.Windows.Media.SolidColorBrush(pro
            ? System.Windows.Media.Color.FromRgb(0xFA, 0xC7, 0x75) : System.Windows.Media.Color.FromRgb(0xF1, 0xEF, 0xE8));
        PlanBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(pro
            ? System.Windows.Media.Color.FromRgb(0x85, 0x4F, 0x0B) : System.Windows.Media.Color.FromRgb(0xD3, 0xD1, 0xC7));
        PlanBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(pro
            ? System.Windows.Media.Color.FromRgb(0x63, 0x38, 0x06) : System.Windows.Media.Color.FromRgb(0x5F, 0x5E, 0x5A));
        UpgradeButton.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        UpdateUpgradeButtonText();
        // 副标题（被锁主体的上限说明）随套餐一起变
        UpdateSubtitle();
    }

    private void UpdateUpgradeButtonText()
        => UpgradeButton.Content = string.IsNullOrWhiteSpace(_priceText)
            ? Loc.T("PlanUpgrade")
            : Loc.Format("PlanUpgradeFormat", _priceText);

    /// <summary>读取套餐价格；拿到后刷新升级按钮文案。</summary>
    private async Task LoadPriceAsync()
    {
        // The request is skipped when there is no licence, or when a price has already been
        // stored.
        if (_priceText != null || App.License == null) return;   // 已经读过就不重复请求
        string? price;
        try { price = await App.License.GetPriceTextAsync(); }
        catch { return; }   // 拿价格是锦上添花——任何一步出问题按钮就显示默认文案
        if (string.IsNullOrWhiteSpace(price)) return;
        _priceText = price;
        UpdateUpgradeButtonText();
    }

    /// <summary>窗口标题下的说明：把被锁主体的数量与套餐上限讲清楚。</summary>
    private void UpdateSubtitle()
    {
        // The counts come from LockedEntries, not from _rows, so the subtitle is correct even
        // before the gate fills the list.
        var lockedCount = _svc.LockedEntries.Count;
        if (lockedCount == 0)
        {
            SubtitleText.Text = Loc.T("MainSubtitleEmpty");
            return;
        }
        if (App.License?.IsPro == true)
        {
            SubtitleText.Text = Loc.Format("PlanQuotaProFormat", lockedCount);
            return;
        }
        var stealthCount = _svc.LockedEntries.Count(e => e.Mode == LockMode.Stealth);
        // Example: 5 locked entries with 2 stealth give 3 normal, and each count is shown against
        // its free limit.
        var normalCount = lockedCount - stealthCount;
        // On the free plan the format receives the total count, then the normal and the stealth
        // counts, each against its free limit.
        SubtitleText.Text = Loc.Format("PlanQuotaFreeFormat",
            lockedCount, normalCount, LicenseManager.FreeNormalLimit, stealthCount, LicenseManager.FreeStealthLimit);
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e) => ShowUpgrade();

    /// <summary>The portable edition's licence view, where a key is also deactivated.</summary>
    private void PlanBadge_Click(object sender, MouseButtonEventArgs e)
    {
        // In the packaged build a click on the badge does nothing.
        if (!ShellIntegration.IsPackaged) new ActivationWindow { Owner = this }.ShowDialog();
    }

    /// <summary>弹出套餐升级窗口。</summary>
    internal void ShowUpgrade()
    {
        var win = new UpgradeWindow(false) { Owner = this };
        win.ShowDialog();
        // Redrawn after the dialog closes, whatever it returned, in case the plan changed.
        UpdatePlanUi();
    }

    private void ColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader header || header.Column is null) return;
        var column = header.Column;
        var key = column == ColName ? "Name"
                : column == ColKind ? "Kind"
                : column == ColPath ? "Path"
                : column == ColMode ? "Mode"
                : column == ColTime ? "Time"
                : null;
        if (key is null) return;

        // Clicking the current column flips the direction. A new column starts ascending, except
        // Time, which starts newest first.
        if (key == _sortKey) _sortAsc = !_sortAsc;
        else { _sortKey = key; _sortAsc = key != "Time"; }
        UpdateHeaderArrows();
        Refresh();
    }

    private void UpdateHeaderArrows()
    {
        SortArrow.SetArrow(ColName, ArrowFor(key: "Name"));
        SortArrow.SetArrow(ColKind, ArrowFor(key: "Kind"));
        SortArrow.SetArrow(ColPath, ArrowFor(key: "Path"));
        SortArrow.SetArrow(ColMode, ArrowFor(key: "Mode"));
        SortArrow.SetArrow(ColTime, ArrowFor(key: "Time"));
    }

    private string ArrowFor(string key)
    {
        // An empty string clears the arrow on every column except the sorted one.
        if (_sortKey != key) return "";
        return _sortAsc ? "▲" : "▼";
    }

    private void LockNew_Click(object sender, RoutedEventArgs e)
    {
        var win = new LockWindow(null, false) { Owner = this };
        // Refreshes only when the dialog reports true.
        if (win.ShowDialog() == true) Refresh();
    }

    /// <summary>可移除的入口：商店版的菜单随包一起出现和消失。</summary>
    private void RegisterMenu_Click(object sender, RoutedEventArgs e)
    {
        // Checked here as well as hidden in the constructor, so a packaged build never registers
        // the menus.
        if (ShellIntegration.IsPackaged) return;
        try { ShellIntegration.RegisterAll(); }
        catch (Exception ex) { MessageBox.Show(App.Describe(ex), Loc.T("ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        MessageBox.Show(Loc.T("MsgMenuRegistered"), "FolderLocker", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void UnregisterMenu_Click(object sender, RoutedEventArgs e)
    {
        if (ShellIntegration.IsPackaged) return;
        try { ShellIntegration.UnregisterAll(); }
        catch (Exception ex) { MessageBox.Show(App.Describe(ex), Loc.T("ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        MessageBox.Show(Loc.T("MsgMenuUnregistered"), "FolderLocker", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => TryUnlockSelected();
    private void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => TryUnlockSelected();

    private void TryUnlockSelected()
    {
        if (EntryList.SelectedItem is not EntryRow row)
        {
            MessageBox.Show(Loc.T("MsgSelectRowFirst"), Loc.T("ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var entry = row.Entry;
        var win = new UnlockWindow(entry) { Owner = this };
        if (win.ShowDialog() == true)
        {
            Refresh();
            // Opens the original path after unlocking; OpenInExplorer falls back to a stub file or
            // the parent folder when the path is not a folder.
            OpenInExplorer(entry.OriginalPath);
        }
    }

    private void OpenLocation_Click(object sender, RoutedEventArgs e)
    {
        if (EntryList.SelectedItem is not EntryRow row) return;
        OpenInExplorer(row.Entry.OriginalPath);
    }

    private async void ShowRecovery_Click(object sender, RoutedEventArgs e)
    {
        if (EntryList.SelectedItem is not EntryRow row)
        {
            MessageBox.Show(Loc.T("MsgSelectRowFirst"), Loc.T("ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var code = row.Entry.RecoveryCode;
        // Checked before asking the owner, so no prompt appears for an entry that has no code to
        // show.
        if (string.IsNullOrEmpty(code))
        {
            MessageBox.Show(Loc.T("MsgNoRecoveryCode"), Loc.T("ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The code is shown only after a fresh owner confirmation at the moment of the click.
        if (!await ConfirmWindowsAccountAsync(this)) return;
        var win = new RecoveryCodeWindow(row.Entry.DisplayName, code) { Owner = this };
        win.ShowDialog();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // 按用户操作重新读取存储后刷新列表
        App.Service.Store.Load(true);
        Refresh();
    }

    /// <summary>请求本机账户身份确认；取消或验证失败返回 false。</summary>
    internal static async Task<bool> ConfirmWindowsAccountAsync(Window owner)
    {
        // Unlike the startup gate, an unavailable environment here returns false, so the action
        // that asked is refused. Exceptions also end as false, after a message.
        try
        {
            var outcome = await IdentityGate.ConfirmAsync(
                new System.Windows.Interop.WindowInteropHelper(owner).Handle,
                Loc.Format("GateMessageFormat", Environment.UserName),
                Loc.T("GateCaption"));
            switch (outcome.Status)
            {
                case IdentityStatus.Success:
                    return true;
                case IdentityStatus.Cancelled:
                    return false;
                case IdentityStatus.Unavailable:
                    MessageBox.Show(Loc.Format("GateUnavailableFormat", outcome.Detail ?? string.Empty), Loc.T("GateCaption"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                default:
                    // 失败须区分原因告诉用户。
                    MessageBox.Show(BuildGateFailureText(outcome), Loc.T("GateCaption"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.Format("GateUnavailableFormat", ex.Message), Loc.T("GateCaption"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void ChangeIcon_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("BtnChangeIcon"),
            Filter = "PNG (*.png)|*.png|" + Loc.T("IconFilterImages") + "|*.jpg;*.jpeg;*.bmp;*.gif",
            CheckFileExists = true
        };
        if (dlg.ShowDialog(this) != true) return;
        // SetCustom returns an error text on failure and null on success.
        var err = IconService.SetCustom(dlg.FileName);
        if (err != null)
            MessageBox.Show(Loc.Format("MsgIconFailed", err), Loc.T("ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        else
            MessageBox.Show(Loc.T("MsgIconChanged"), "FolderLocker", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ResetIcon_Click(object sender, RoutedEventArgs e)
    {
        IconService.ResetCustom();
        MessageBox.Show(Loc.T("MsgIconReset"), "FolderLocker", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Brand_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute opens the home page with the system's default handler; any failure
            // is ignored.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(AppInfo.HomePage) { UseShellExecute = true });
        }
        catch { }
    }

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_languageReady) return;
        if (LanguageBox.SelectedValue is not string code) return;
        if (code == LocalizationManager.CurrentCode) return;
        // A false from Switch stops the handler before the menus or any text are redrawn.
        if (!LocalizationManager.Switch(code)) return;

        if (!ShellIntegration.IsPackaged)
        {
            // 右键菜单文案随语言变化，切换后重新注册一次；应用商店包里的菜单由包清单决定，不需要重刷。
            try { ShellIntegration.RegisterAll(); } catch { /* 菜单项文案刷新失败不影响主流程，用户可在界面里手动重新注册 */ }
        }

        WindowFlow.ApplyLanguageFlow(this);
        GateRetryButton.Content = Loc.T("GateRetry");
        GateCloseButton.Content = Loc.T("BtnClose");
        UpdatePlanUi();
        // As on a plan change, the list stays empty until the identity gate has passed.
        if (_gatePassed) Refresh();
        // 底部按钮区是自动换行布局，语言变了按钮宽度也会变，这里重新适配一次尺寸
        Dispatcher.BeginInvoke(new Action(FitWindowToContent), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Tries three things in order. An existing folder opens directly. Otherwise, an existing stub
    /// at path plus StubExtension is selected in its folder. Otherwise, the parent folder opens if
    /// it exists. Failures are ignored.
    /// </summary>
    private static void OpenInExplorer(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                return;
            }
            var stub = path + LockService.StubExtension;
            if (File.Exists(stub))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + stub + "\"") { UseShellExecute = true });
                return;
            }
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + parent + "\"") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>绑定到 ListView 的每一行数据：原始条目 + 已格式化的界面文本。</summary>
    public sealed class EntryRow
    {
        public EntryRow(LockEntry entry) { Entry = entry; }
        public LockEntry Entry { get; }
        public string DisplayName => Entry.DisplayName;
        public string Location => Entry.OriginalPath;
        /// <summary>
        /// KindText follows Mode, stealth or normal, while ModeText describes how the entry is
        /// unlocked.
        /// </summary>
        public string KindText => Entry.Mode == LockMode.Stealth ? Loc.T("ModeStealth") : Loc.T("ModeNormal");
        public string ModeText
        {
            get
            {
                // Example: no password with AllowHello gives ModeHello; no password without it
                // gives ModeRecovery; a password with AllowHello gives ModePasswordHello.
                if (!Entry.HasPassword) return Entry.AllowHello ? Loc.T("ModeHello") : Loc.T("ModeRecovery");
                return Entry.AllowHello ? Loc.T("ModePasswordHello") : Loc.T("ModePassword");
            }
        }
        /// <summary>
        /// CreatedUtc is converted to local time before formatting.
        /// </summary>
        public string CreatedText => Entry.CreatedUtc.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
    }
}
