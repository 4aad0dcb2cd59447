/*
 * Code-behind for a WPF admin window that builds every admin page once in the constructor, adds
 * them all to ContentHost, and switches between them by changing Visibility instead of creating a
 * page on each navigation. When the window has loaded, it tries to refresh the shared
 * PermissionManager against candidate servers, hides the sidebar buttons the user may not use,
 * picks a first page and shows it. Permission checks use PermissionManager once it reports
 * IsLoaded. Until then they use the permission list passed to the constructor, and a role-name
 * fallback applies when that list is empty. ShowPageAsync is the one navigation path: it sets page
 * visibility, marks the active button through its Tag, sets the header text, and awaits LoadAsync
 * for most pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using GalmeLin.APP.Catalog.Admin;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    /// <summary>
    /// Admin window — sidebar navigation via permission-gated buttons.
    /// </summary>
    public partial class AdminWindow : Window
    {
        /// <summary>
        /// The twelve pages built from this client share it, and it is created from the login
        /// token; the subscriptions, catalog, backups, system logs and uptime pages get the token
        /// or a client of their own instead.
        /// </summary>
        private readonly AdminApiClient _client;
        private readonly AdminUsersPage _usersPage;
        private readonly AdminStatsPage _statsPage;
        private readonly AdminLogsPage _logsPage;
        private readonly AdminAnalyticsPage _analyticsPage;
        private readonly AdminFeatureFlagPage _featureFlagPage;
        private readonly AdminCrashesPage _crashesPage;
        private readonly AdminStatusPage _statusPage;
        private readonly AdminIncidentsPage _incidentsPage;
        private readonly AdminPerformancePage _performancePage;
        private readonly AdminTicketsPage _ticketsPage;
        private readonly AdminReviewsPage _reviewsPage;
        private readonly AdminMonitoringPage _monitoringPage;
        private readonly AdminSubscriptionsPage _subscriptionsPage;
        private readonly AdminGameCatalogPage _catalogPage;
        private readonly AdminBackupsPage _backupsPage;
        private readonly AdminSystemLogsPage _systemLogsPage;
        private readonly AdminUptimePage _uptimePage;

        /// <summary>
        /// Holds the name last passed to ShowPageAsync; it reads "Users" before any navigation has
        /// run.
        /// </summary>
        private string _currentPage = "Users";
        /// <summary>
        /// Never null after construction, because the constructor replaces null with an empty
        /// array; an empty list means no permissions were granted at login.
        /// </summary>
        private readonly IReadOnlyList<string> _permissions;
        private readonly string _userRole;

        /// <summary>
        /// InitializeComponent must run first, because ContentHost, the text blocks and the Nav
        /// buttons used below are created by it. The token is handed to every client and to pages
        /// that build their own requests.
        /// </summary>
        public AdminWindow(string token, string username, string role, IReadOnlyList<string> permissions)
        {
            InitializeComponent();
            _client = new AdminApiClient(token);
            // Null becomes an empty array so the fallback checks can rely on Count == 0 to mean
            // "nothing granted".
            _permissions = permissions ?? Array.Empty<string>();
            // A null role becomes an empty string, which the role fallbacks later treat the same
            // as having no role at all.
            _userRole = role ?? string.Empty;
            // The users page is the only page that also receives the permission list, alongside
            // the shared client.
            _usersPage = new AdminUsersPage(_client, _permissions);
            _statsPage = new AdminStatsPage(_client);
            _logsPage = new AdminLogsPage(_client);
            _analyticsPage = new AdminAnalyticsPage(_client);
            _featureFlagPage = new AdminFeatureFlagPage(_client);
            _crashesPage = new AdminCrashesPage(_client);
            _statusPage = new AdminStatusPage(_client);
            _incidentsPage = new AdminIncidentsPage(_client);
            _performancePage = new AdminPerformancePage(_client);
            _ticketsPage = new AdminTicketsPage(_client);
            _reviewsPage = new AdminReviewsPage(_client);
            _monitoringPage = new AdminMonitoringPage(_client);
            _subscriptionsPage = new AdminSubscriptionsPage(token);
            // ServerEndpointProvider.Pick supplies the catalog page's base URL from a default
            // address, and this page gets the raw token rather than the shared AdminApiClient.
            _catalogPage = new AdminGameCatalogPage(ServerEndpointProvider.Pick("http://10.0.0.3:5050"), token);
            _backupsPage = new AdminBackupsPage(new BackupClient(token));
            _systemLogsPage = new AdminSystemLogsPage(new LogClient(token));
            _uptimePage = new AdminUptimePage(new UptimeClient(token));

            // Every page is added here and stays in the tree for the window's lifetime; until the
            // first ShowPageAsync call none of them has been collapsed.
            ContentHost.Children.Add(_usersPage);
            ContentHost.Children.Add(_statsPage);
            ContentHost.Children.Add(_logsPage);
            ContentHost.Children.Add(_analyticsPage);
            ContentHost.Children.Add(_featureFlagPage);
            ContentHost.Children.Add(_crashesPage);
            ContentHost.Children.Add(_statusPage);
            ContentHost.Children.Add(_incidentsPage);
            ContentHost.Children.Add(_performancePage);
            ContentHost.Children.Add(_ticketsPage);
            ContentHost.Children.Add(_reviewsPage);
            ContentHost.Children.Add(_monitoringPage);
            ContentHost.Children.Add(_subscriptionsPage);
            ContentHost.Children.Add(_catalogPage);
            ContentHost.Children.Add(_backupsPage);
            ContentHost.Children.Add(_systemLogsPage);
            ContentHost.Children.Add(_uptimePage);

            // A blank username or role shows a fixed placeholder instead of empty text.
            CurrentUserText.Text = string.IsNullOrWhiteSpace(username) ? "کاربر" : username;
            CurrentRoleText.Text = string.IsNullOrWhiteSpace(role) ? "—" : role;

            // Permission filtering and the first page load wait for Loaded, so they run once the
            // named controls exist and can await network calls without blocking construction.
            Loaded += AdminWindow_Loaded;
        }

        /// <summary>
        /// Shows/hides nav buttons based on the admin's permissions.
        /// </summary>
        private void ApplyPermissionVisibility()
        {
            // Any exception is logged and swallowed, so the buttons keep whatever visibility they
            // had before the call.
            try
            {
                var pm = PermissionManager.Instance;

                // Uses PM when it has loaded; otherwise falls back to the login-granted _permissions list.
                bool HasPerm(string permission)
                {
                    // Example: with PermissionManager not loaded and a login list of ["*"], every
                    // check is true; with ["users.view"] only that key is true; with an empty list
                    // every check is false.
                    if (pm.IsLoaded) return pm.Has(permission);
                    return _permissions != null && _permissions.Count > 0 &&
                           (_permissions.Contains("*") || _permissions.Contains(permission));
                }

                // Logs both permission sources and the role so the path taken below can be traced
                // from the log.
                AppLogger.Info(
                    $"[RBAC] ApplyPermissionVisibility: PM.IsLoaded={pm.IsLoaded}, PM.IsSuperAdmin={pm.IsSuperAdmin}, " +
                    $"PM.Perms=[{string.Join(",", pm.Permissions)}], _perms=[{string.Join(",", _permissions ?? Array.Empty<string>())}], _role={_userRole}",
                    "RBAC");

                // There are three paths. If PermissionManager is loaded, the explicit checks run
                // against it. If it is not loaded but the login list is non-empty, the checks run
                // against that list. If it is not loaded and the list is empty, the role-based
                // fallback below is used.
                if (!pm.IsLoaded)
                {
                    // PM has not loaded. If the login gave us permissions, use them directly.
                    // Otherwise show pages based on account role.
                    if (_permissions == null || _permissions.Count == 0)
                    {
                        // The comparison ignores case, so "superadmin" or "SUPERADMIN" also
                        // counts.
                        bool isSuperAdmin = string.Equals(_userRole, "SuperAdmin", StringComparison.OrdinalIgnoreCase);
                        AppLogger.Warning("[RBAC] ApplyPermissionVisibility: role-based fallback (role=" + _userRole + ")", "RBAC");
                        // The reviews button is hidden in both role branches, including for
                        // SuperAdmin, because only the reviews.manage check can show it.
                        SetNavVisibility(NavReviewsButton, false);
                        if (isSuperAdmin)
                        {
                            // SuperAdmin — show everything in fallback
                            SetNavVisibility(NavUsersButton, true);
                            SetNavVisibility(NavStatsButton, true);
                            SetNavVisibility(NavAnalyticsButton, true);
                            SetNavVisibility(NavLogsButton, true);
                            SetNavVisibility(NavFeaturesButton, true);
                            SetNavVisibility(NavCrashesButton, true);
                            SetNavVisibility(NavStatusButton, true);
                            SetNavVisibility(NavIncidentsButton, true);
                            SetNavVisibility(NavPerformanceButton, true);
                            SetNavVisibility(NavTicketsButton, true);
                            SetNavVisibility(NavMonitoringButton, true);
                            SetNavVisibility(NavSubscriptionsButton, true);
                            SetNavVisibility(NavBackupsButton, true);
                            SetNavVisibility(NavSystemLogsButton, true);
                            SetNavVisibility(NavUptimeButton, true);
                            // The catalog button is null-checked inline instead of through
                            // SetNavVisibility, which has the same effect.
                            if (NavCatalogButton != null) NavCatalogButton.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // Staff without explicit perms: show only status + catalog as safe fallback
                            SetNavVisibility(NavUsersButton, false);
                            SetNavVisibility(NavStatsButton, false);
                            SetNavVisibility(NavAnalyticsButton, false);
                            SetNavVisibility(NavLogsButton, false);
                            SetNavVisibility(NavFeaturesButton, false);
                            SetNavVisibility(NavCrashesButton, false);
                            SetNavVisibility(NavStatusButton, true);
                            SetNavVisibility(NavIncidentsButton, false);
                            SetNavVisibility(NavPerformanceButton, false);
                            SetNavVisibility(NavTicketsButton, false);
                            SetNavVisibility(NavMonitoringButton, false);
                            SetNavVisibility(NavSubscriptionsButton, false);
                            SetNavVisibility(NavBackupsButton, false);
                            SetNavVisibility(NavSystemLogsButton, false);
                            SetNavVisibility(NavUptimeButton, false);
                            if (NavCatalogButton != null) NavCatalogButton.Visibility = Visibility.Visible;
                        }
                        // Returning here skips the per-permission checks and the final summary log
                        // line.
                        return;
                    }
                    // If login gave us perms, fall through to the explicit check below
                }

                // Each button maps to exactly one permission key. A key changed here must also
                // change in GetFirstAccessiblePage, or the first page shown could have a hidden
                // button.
                SetNavVisibility(NavUsersButton, HasPerm("users.view"));
                SetNavVisibility(NavStatsButton, HasPerm("stats.view"));
                SetNavVisibility(NavAnalyticsButton, HasPerm("analytics.view"));
                SetNavVisibility(NavLogsButton, HasPerm("logs.view"));
                SetNavVisibility(NavFeaturesButton, HasPerm("flags.view"));
                SetNavVisibility(NavCrashesButton, HasPerm("crashes.view"));
                SetNavVisibility(NavStatusButton, HasPerm("status.view"));
                SetNavVisibility(NavIncidentsButton, HasPerm("incidents.view"));
                SetNavVisibility(NavPerformanceButton, HasPerm("performance.view"));
                SetNavVisibility(NavTicketsButton, HasPerm("tickets.view"));
                SetNavVisibility(NavReviewsButton, HasPerm("reviews.manage"));
                SetNavVisibility(NavMonitoringButton, HasPerm("monitoring.view"));
                SetNavVisibility(NavSubscriptionsButton, HasPerm("subs.view"));
                SetNavVisibility(NavBackupsButton, HasPerm("backups.view"));
                SetNavVisibility(NavSystemLogsButton, HasPerm("syslogs.view"));
                SetNavVisibility(NavUptimeButton, HasPerm("uptime.view"));
                // Catalog visibility is set inline with a null check, the same way as in the
                // fallback branches.
                if (NavCatalogButton != null) NavCatalogButton.Visibility = HasPerm("catalog.view") ? Visibility.Visible : Visibility.Collapsed;

                AppLogger.Info($"[RBAC] Filter applied: PM={pm.IsLoaded}, Role={_userRole}, Perms={_permissions?.Count ?? 0}", "RBAC");
            }
            catch (Exception ex)
            {
                // The category passed is "RBAC", which groups this failure with the filter log
                // lines above.
                AppLogger.Error("ApplyPermissionVisibility failed.", "RBAC", ex);
            }
        }

        /// <summary>
        /// Null buttons are ignored. Collapsed removes a button from layout, so the remaining
        /// sidebar items close the gap; Hidden would keep the space.
        /// </summary>
        private static void SetNavVisibility(UIElement btn, bool visible)
        {
            if (btn == null) return;
            btn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the page name to open first, checked in a fixed priority order. Catalog comes
        /// first, then status, users, tickets and so on. Example: permissions
        /// ["tickets.view","stats.view"] return "Tickets", because tickets is checked before stats.
        /// </summary>
        private string? GetFirstAccessiblePage()
        {
            var pm = PermissionManager.Instance;
            bool HasPerm(string permission)
            {
                // This uses the same rule as the HasPerm in ApplyPermissionVisibility, so the
                // chosen page matches a visible button whenever a permission matched.
                if (pm.IsLoaded) return pm.Has(permission);
                return _permissions != null && _permissions.Count > 0 &&
                       (_permissions.Contains("*") || _permissions.Contains(permission));
            }

            // The returned strings must equal the case labels in ShowPageAsync; a name that does
            // not match falls to its default case and leaves every page collapsed.
            if (HasPerm("catalog.view")) return "Catalog";
            if (HasPerm("status.view")) return "Status";
            if (HasPerm("users.view")) return "Users";
            if (HasPerm("tickets.view")) return "Tickets";
            if (HasPerm("reviews.manage")) return "Reviews";
            if (HasPerm("stats.view")) return "Stats";
            if (HasPerm("analytics.view")) return "Analytics";
            if (HasPerm("logs.view")) return "Logs";
            if (HasPerm("flags.view")) return "Features";
            if (HasPerm("crashes.view")) return "Crashes";
            if (HasPerm("incidents.view")) return "Incidents";
            if (HasPerm("performance.view")) return "Performance";
            if (HasPerm("monitoring.view")) return "Monitoring";
            if (HasPerm("subs.view")) return "Subscriptions";
            if (HasPerm("backups.view")) return "Backups";
            if (HasPerm("syslogs.view")) return "SystemLogs";
            if (HasPerm("uptime.view")) return "Uptime";

            // Fallback: if we're SuperAdmin but no permissions received, show Users
            bool isSuperAdmin = string.Equals(_userRole, "SuperAdmin", StringComparison.OrdinalIgnoreCase);
            // This role fallback runs after every permission check has failed, including when
            // PermissionManager is loaded but grants nothing.
            if (isSuperAdmin) return "Users";

            // Any other staff gets catalog as safe basic page
            if (!string.IsNullOrEmpty(_userRole)) return "Catalog";

            // Null is returned only when no permission matched and the role is empty.
            return null;
        }

        /// <summary>
        /// An async void event handler; the outer try/catch logs failures so no exception escapes
        /// it.
        /// </summary>
        private async void AdminWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var pm = PermissionManager.Instance;

                // Refresh PM before filtering so the nav buttons are shown/hidden
                // according to the loaded permissions.
                if (Application.Current is App app &&
                    !string.IsNullOrWhiteSpace(app.AuthToken) &&
                    !pm.IsLoaded)
                {
                    // The refresh runs only when the application holds a non-blank token and
                    // PermissionManager has not yet loaded.
                    AppLogger.Info("[RBAC] AdminWindow: forcing refresh before filter", "RBAC");
                    // Candidate servers are tried in the order ServerEndpointProvider.Candidates
                    // yields them, and the loop stops at the first RefreshAsync that returns true.
                    // Errors and timeouts are swallowed so the next candidate is tried. If every
                    // attempt fails, PermissionManager stays unloaded and the filtering falls back
                    // to the login list or the role.
                    foreach (var baseUrl in ServerEndpointProvider.Candidates(
                                 "http://127.0.0.1:5050",
                                 "http://10.0.0.3:5050",
                                 "http://203.0.113.10:5050"
                             ))
                    {
                        try
                        {
                            // Each attempt gets its own three-second cancellation source, which
                            // using var disposes at the end of that iteration. One slow server
                            // therefore delays loading by at most about three seconds per
                            // candidate.
                            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                            if (await pm.RefreshAsync(baseUrl, app.AuthToken, cts.Token)) break;
                        }
                        catch { }
                    }
                }

                // This must run after the refresh so the visibility reflects the final
                // PermissionManager state.
                ApplyPermissionVisibility();

                string firstPage = GetFirstAccessiblePage();
                // A null or empty result means that no permission and no role matched.
                if (string.IsNullOrEmpty(firstPage))
                {
                    // Absolute last-ditch: check role directly
                    AppLogger.Warning("[RBAC] No accessible admin page — using role fallback", "RBAC");
                    if (string.Equals(_userRole, "SuperAdmin", StringComparison.OrdinalIgnoreCase))
                        firstPage = "Users";
                    else if (!string.IsNullOrEmpty(_userRole))
                        firstPage = "Catalog";
                    else
                    {
                        // The warning is shown before Close. The return that follows keeps
                        // ShowPageAsync from running on a window that is closing.
                        MessageBox.Show("شما دسترسی به پنل مدیریت ندارید.", "پنل مدیریت", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Close();
                        return;
                    }
                }

                // ShowPageAsync catches its own errors, so a failing LoadAsync is logged there
                // rather than by this handler.
                await ShowPageAsync(firstPage);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AdminWindow_Loaded failed.", "ADMIN", ex);
            }
        }

        /// <summary>
        /// Unknown names collapse every page, clear every button Tag, and leave the header text
        /// unchanged. Exceptions, including those from a page's LoadAsync, are logged, and any
        /// visibility, Tag and header changes made before the exception stay in place.
        /// </summary>
        private async Task ShowPageAsync(string page)
        {
            try
            {
                // This is recorded before any awaited work.
                _currentPage = page;

                // At most one page is visible afterwards, namely the one whose name matches
                // exactly (case-sensitive); all the others collapse.
                _usersPage.Visibility = page == "Users" ? Visibility.Visible : Visibility.Collapsed;
                _statsPage.Visibility = page == "Stats" ? Visibility.Visible : Visibility.Collapsed;
                _logsPage.Visibility = page == "Logs" ? Visibility.Visible : Visibility.Collapsed;
                _analyticsPage.Visibility = page == "Analytics" ? Visibility.Visible : Visibility.Collapsed;
                _featureFlagPage.Visibility = page == "Features" ? Visibility.Visible : Visibility.Collapsed;
                _crashesPage.Visibility = page == "Crashes" ? Visibility.Visible : Visibility.Collapsed;
                _statusPage.Visibility = page == "Status" ? Visibility.Visible : Visibility.Collapsed;
                _incidentsPage.Visibility = page == "Incidents" ? Visibility.Visible : Visibility.Collapsed;
                _performancePage.Visibility = page == "Performance" ? Visibility.Visible : Visibility.Collapsed;
                _ticketsPage.Visibility = page == "Tickets" ? Visibility.Visible : Visibility.Collapsed;
                _reviewsPage.Visibility = page == "Reviews" ? Visibility.Visible : Visibility.Collapsed;
                _monitoringPage.Visibility = page == "Monitoring" ? Visibility.Visible : Visibility.Collapsed;
                _subscriptionsPage.Visibility = page == "Subscriptions" ? Visibility.Visible : Visibility.Collapsed;
                _catalogPage.Visibility = page == "Catalog" ? Visibility.Visible : Visibility.Collapsed;
                _backupsPage.Visibility = page == "Backups" ? Visibility.Visible : Visibility.Collapsed;
                _systemLogsPage.Visibility = page == "SystemLogs" ? Visibility.Visible : Visibility.Collapsed;
                _uptimePage.Visibility = page == "Uptime" ? Visibility.Visible : Visibility.Collapsed;

                // Reset all nav buttons to "idle" state before activating the selected one.
                NavUsersButton.Tag = null;
                NavStatsButton.Tag = null;
                NavAnalyticsButton.Tag = null;
                NavLogsButton.Tag = null;
                NavFeaturesButton.Tag = null;
                NavCrashesButton.Tag = null;
                NavStatusButton.Tag = null;
                NavIncidentsButton.Tag = null;
                NavPerformanceButton.Tag = null;
                NavTicketsButton.Tag = null;
                NavReviewsButton.Tag = null;
                NavMonitoringButton.Tag = null;
                NavSubscriptionsButton.Tag = null;
                NavCatalogButton.Tag = null;
                NavBackupsButton.Tag = null;
                NavSystemLogsButton.Tag = null;
                NavUptimeButton.Tag = null;

                // Each case marks its button "Active" and sets the header before awaiting
                // LoadAsync, so the selection and title change even if loading is slow or throws.
                switch (page)
                {
                    case "Stats":
                        NavStatsButton.Tag = "Active";
                        PageTitleText.Text = "آمار";
                        PageSubtitleText.Text = "آمار کلی سامانه";
                        // Because this awaits, the UI thread stays free, and another nav click can
                        // start a new ShowPageAsync while this load is still running.
                        await _statsPage.LoadAsync();
                        break;

                    case "Analytics":
                        NavAnalyticsButton.Tag = "Active";
                        PageTitleText.Text = "آمار و تحلیل";
                        PageSubtitleText.Text = "نمودارها و آمار کاربران و فعالیت‌ها";
                        await _analyticsPage.LoadAsync();
                        break;

                    case "Incidents":
                        NavIncidentsButton.Tag = "Active";
                        PageTitleText.Text = "گزارش حوادث";
                        PageSubtitleText.Text = "ثبت و مدیریت قطعی‌ها و تعمیرات";
                        await _incidentsPage.LoadAsync();
                        break;

                    case "Logs":
                        NavLogsButton.Tag = "Active";
                        PageTitleText.Text = "لاگ‌ها";
                        PageSubtitleText.Text = "تاریخچه عملیات ادمین‌ها";
                        await _logsPage.LoadAsync();
                        break;

                    case "Features":
                        NavFeaturesButton.Tag = "Active";
                        PageTitleText.Text = "Feature Flags";
                        PageSubtitleText.Text = "فعال/غیرفعال کردن featureها بدون نیاز به publish";
                        await _featureFlagPage.LoadAsync();
                        break;

                    case "Crashes":
                        NavCrashesButton.Tag = "Active";
                        PageTitleText.Text = "Crash Reports";
                        PageSubtitleText.Text = "گزارش‌های خطای ارسالی از Launcher";
                        await _crashesPage.LoadAsync();
                        break;

                    case "Status":
                        NavStatusButton.Tag = "Active";
                        PageTitleText.Text = "وضعیت سرور";
                        PageSubtitleText.Text = "مشاهده سلامت و پایداری سرویس‌ها";
                        await _statusPage.LoadAsync();
                        break;

                    case "Performance":
                        NavPerformanceButton.Tag = "Active";
                        PageTitleText.Text = "عملکرد سرور";
                        PageSubtitleText.Text = "نظارت بر منابع سرور (CPU / RAM / Disk / Sessions)";
                        await _performancePage.LoadAsync();
                        break;

                    case "Tickets":
                        NavTicketsButton.Tag = "Active";
                        PageTitleText.Text = "تیکت‌های پشتیبانی";
                        PageSubtitleText.Text = "مدیریت تیکت‌های ارسالی از کاربران";
                        await _ticketsPage.LoadAsync();
                        break;

                    case "Monitoring":
                        NavMonitoringButton.Tag = "Active";
                        PageTitleText.Text = "نظارت بر سرور";
                        PageSubtitleText.Text = "قوانین هشدار + تاریخچه alertها + تست Telegram";
                        await _monitoringPage.LoadAsync();
                        break;

                    case "Subscriptions":
                        NavSubscriptionsButton.Tag = "Active";
                        PageTitleText.Text = "اشتراک‌ها و لایسنس‌ها";
                        PageSubtitleText.Text = "مدیریت کدهای لایسنس و اشتراک کاربران";
                        await _subscriptionsPage.LoadAsync();
                        break;

                    case "Reviews":
                        NavReviewsButton.Tag = "Active";
                        PageTitleText.Text = "مدیریت نظرات کاربران";
                        PageSubtitleText.Text = "بررسی نظرات، تأیید و پاسخ رسمی مدیریت";
                        await _reviewsPage.LoadAsync();
                        break;

                    // The catalog case sets only the Tag and header; nothing in this method loads
                    // the catalog page's data.
                    case "Catalog":
                        NavCatalogButton.Tag = "Active";
                        PageTitleText.Text = "مدیریت کاتالوگ بازی‌ها";
                        PageSubtitleText.Text = "مدیریت بازی‌های کاتالوگ سرور (PR-06)";
                        break;

                    // These three fetch on their own Loaded event and then poll on their own timers.
                    case "Backups":
                        // No LoadAsync call here; only the button state and header change.
                        NavBackupsButton.Tag = "Active";
                        PageTitleText.Text = "پشتیبان‌گیری";
                        PageSubtitleText.Text = "پشتیبان‌های پایگاه داده، بازیابی آزمایشی و پاک‌سازی";
                        break;

                    // The system logs case sets only the Tag and header, like Backups.
                    case "SystemLogs":
                        NavSystemLogsButton.Tag = "Active";
                        PageTitleText.Text = "لاگ‌های سیستم";
                        PageSubtitleText.Text = "لاگ‌های سرور با فیلتر سطح، دسته و جستجو";
                        break;

                    // The uptime case likewise calls no loader here.
                    case "Uptime":
                        NavUptimeButton.Tag = "Active";
                        PageTitleText.Text = "پایداری سرور";
                        PageSubtitleText.Text = "درصد دسترس‌پذیری و قطعی‌های اخیر";
                        break;

                    // Users is also the page name used by the SuperAdmin fallbacks when no
                    // permission is known.
                    case "Users":
                        NavUsersButton.Tag = "Active";
                        PageTitleText.Text = "کاربران";
                        PageSubtitleText.Text = "مدیریت کاربران، بن/آنبن و تغییر نقش";
                        await _usersPage.LoadAsync();
                        break;

                    // An unknown name keeps the title and subtitle of the previous page, while all
                    // pages and button Tags have already been reset above.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // The page name is included so a failed navigation can be traced to its target.
                AppLogger.Error($"ShowPageAsync('{page}') failed.", "ADMIN", ex);
            }
        }

        /// <summary>
        /// Each sidebar handler passes a fixed page name that must match a case label in
        /// ShowPageAsync; ShowPageAsync already catches its own exceptions.
        /// </summary>
        private async void NavUsersButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Users");
        private async void NavStatsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Stats");
        private async void NavAnalyticsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Analytics");
        private async void NavLogsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Logs");
        private async void NavFeaturesButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Features");
        private async void NavCrashesButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Crashes");
        private async void NavStatusButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Status");
        private async void NavIncidentsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Incidents");
        private async void NavPerformanceButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Performance");
        private async void NavTicketsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Tickets");
        private async void NavReviewsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Reviews");
        private async void NavMonitoringButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Monitoring");
        private async void NavSubscriptionsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Subscriptions");
        private async void NavCatalogButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Catalog");
        private async void NavBackupsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Backups");
        private async void NavSystemLogsButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("SystemLogs");
        private async void NavUptimeButton_Click(object sender, RoutedEventArgs e) => await ShowPageAsync("Uptime");

        /// <summary>
        /// A double click toggles between maximized and normal. It sets Handled and returns, so
        /// DragMove is not started for that click.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount == 2)
                {
                    WindowState = WindowState == System.Windows.WindowState.Maximized
                        ? System.Windows.WindowState.Normal
                        : System.Windows.WindowState.Maximized;
                    e.Handled = true;
                    return;
                }

                // DragMove requires the left button to be down, so it is called only while that
                // button is pressed; any exception is swallowed by the empty catch.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch
            {
            }
        }

        private void TitleBarMinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Minimizes the window; any exception from the state change is swallowed.
            try { WindowState = System.Windows.WindowState.Minimized; } catch { }
        }

        private void TitleBarMaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shares the maximize toggle with the title-bar double click, so both stay
                // consistent.
                WindowState = WindowState == System.Windows.WindowState.Maximized
                    ? System.Windows.WindowState.Normal
                    : System.Windows.WindowState.Maximized;
            }
            catch { }
        }

        private void TitleBarCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing ends the window's lifetime; any exception from Close is swallowed.
            try { Close(); } catch { }
        }
    }
}
