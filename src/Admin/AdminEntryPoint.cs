/*
 * Adds an admin-panel button to the main window's header at runtime and keeps its visibility
 * matched to the user's permissions. AttachIfAdmin tries to inject it immediately, on each Loaded
 * event and once more at dispatcher Loaded priority; TryInjectButton stays idempotent by first
 * looking for an existing button by name or tag. Permission refreshes ask PermissionManager to
 * load from a list of candidate servers, each with a two-second timeout, then set visibility on
 * the UI thread. The App's cached IsAdmin flag is used while PermissionManager has not loaded.
 * Clicking the button re-checks access, opens AdminWindow modally and refreshes permissions again
 * after it closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

public static class AdminEntryPoint
{
    private const string ButtonName = "AdminPanelButton";
    /// <summary>
    /// Fallback marker: a Name assigned in code is not registered in the window's name scope, so
    /// the tree walk by this Tag is what reliably finds the injected button.
    /// </summary>
    private const string AdminButtonTag = "AdminButtonInjected";
    /// <summary>
    /// Static and shared by every window: while one refresh runs, further calls return at once
    /// without refreshing or touching the button.
    /// </summary>
    private static bool _refreshInProgress = false;

    /// <summary>
    /// Called from MainWindow after the visual tree is ready.
    /// Injects the admin button now and on Loaded, and starts a permission refresh.
    /// </summary>
    public static void AttachIfAdmin(Window mainWindow)
    {
        if (mainWindow == null) return;
        if (Application.Current is not App app) return;

        AppLogger.Info(
            $"AdminEntryPoint.AttachIfAdmin called. IsAdmin={app.IsAdmin}, Role='{app.CurrentRole}'",
            "ADMIN");

        // If already Loaded → inject immediately
        if (mainWindow.IsLoaded)
        {
            TryInjectButton(mainWindow);
        }

        // Also hook Loaded for early-reload / subsequent shows
        mainWindow.Loaded -= OnMainWindowLoaded;
        // Removing before adding keeps the handler from being attached twice when AttachIfAdmin is
        // called more than once.
        mainWindow.Loaded += OnMainWindowLoaded;

        // Defensive: retry once the dispatcher reaches Loaded priority
        mainWindow.Dispatcher.BeginInvoke(new Action(() => TryInjectButton(mainWindow)),
            System.Windows.Threading.DispatcherPriority.Loaded);

        // Kick off live permission refresh (non-blocking)
        _ = RefreshPermissionsAndUpdateAsync(mainWindow);
    }

    private static void OnMainWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Window win)
        {
            TryInjectButton(win);
            _ = RefreshPermissionsAndUpdateAsync(win);
        }
    }

    /// <summary>
    /// Fetch live permissions from server and update button visibility.
    /// </summary>
    public static async Task RefreshPermissionsAndUpdateAsync(Window? mainWindow)
    {
        if (_refreshInProgress) return;

        var app = Application.Current as App;
        if (app == null) return;

        // Without a token nothing is fetched and the button keeps its current visibility.
        if (string.IsNullOrWhiteSpace(app.AuthToken)) return;

        _refreshInProgress = true;
        try
        {
            var pm = PermissionManager.Instance;

            // Candidates are tried in order and the first one whose RefreshAsync returns true
            // wins.
            var baseUrls = ServerEndpointProvider.Candidates("http://10.0.0.3:5050", "http://127.0.0.1:5050", "http://203.0.113.10:5050");
            bool refreshed = false;
            foreach (var url in baseUrls)
            {
                try
                {
                    // Each attempt gets its own two-second timeout; a timeout is swallowed
                    // silently and a false result or other exception just moves on to the next
                    // candidate.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    if (await pm.RefreshAsync(url, app.AuthToken, cts.Token))
                    {
                        refreshed = true;
                        AppLogger.Info($"AdminEntryPoint: permissions refreshed from {url}", "RBAC");
                        break;
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    AppLogger.Warning($"AdminEntryPoint: refresh from {url} failed: {ex.Message}", "RBAC");
                }
            }

            // PermissionManager is left as it was, so UpdateButtonVisibility decides from whatever
            // state it already holds, or from IsAdmin if it never loaded.
            if (!refreshed)
            {
                // Fallback: legacy IsAdmin flag is used
                AppLogger.Warning("AdminEntryPoint: could not refresh permissions from any URL — using legacy IsAdmin fallback", "RBAC");
            }

            // Update button on UI thread
            if (mainWindow != null)
            {
                // Marshals the lookup and Visibility change onto the window's dispatcher, whatever
                // thread reaches this point.
                await mainWindow.Dispatcher.InvokeAsync(() =>
                {
                    var btn = FindAdminButton(mainWindow);
                    if (btn != null)
                        UpdateButtonVisibility(btn);
                });
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"AdminEntryPoint: RefreshPermissionsAndUpdateAsync failed: {ex.Message}", "RBAC");
        }
        finally
        {
            // Cleared even after a failure, so a later call can refresh again.
            _refreshInProgress = false;
        }
    }

    /// <summary>
    /// Update a specific button's visibility based on current PermissionManager state.
    /// </summary>
    public static void UpdateButtonVisibility(Button btn)
    {
        if (btn == null) return;
        try
        {
            var pm = PermissionManager.Instance;
            var app = Application.Current as App;

            bool shouldShow;
            if (pm.IsLoaded)
            {
                // Once permissions are loaded they decide alone, even if the cached IsAdmin flag
                // says otherwise.
                shouldShow = pm.HasAnyAdminAccess();
                AppLogger.Info($"[RBAC] Admin button: HasAdmin={shouldShow}, IsLoaded=True, Perms={pm.Permissions.Count}", "RBAC");
            }
            else
            {
                // Fallback: use cached IsAdmin
                shouldShow = app?.IsAdmin ?? false;
                AppLogger.Info($"[RBAC] Admin button (fallback): HasAdmin={shouldShow}, IsLoaded=False", "RBAC");
            }

            // Collapsed also removes the button from the header's layout, so neighbouring buttons
            // close the gap.
            btn.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"UpdateButtonVisibility failed: {ex.Message}", "RBAC");
        }
    }

    public static Button? FindAdminButton(Window mainWindow)
    {
        try
        {
            // Primary: lookup by name
            if (mainWindow.FindName(ButtonName) is Button byName)
                return byName;
            // Fallback: tree walk by Tag
            return FindInTree(mainWindow, el => el is Button b && b.Tag as string == AdminButtonTag) as Button;
        }
        catch { return null; }
    }

    /// <summary>
    /// Depth-first pre-order walk: each child is tested before its descendants, and the first match
    /// ends the search.
    /// </summary>
    private static FrameworkElement? FindInTree(DependencyObject parent, Func<FrameworkElement, bool> predicate)
    {
        try
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && predicate(fe))
                    return fe;
                var found = FindInTree(child, predicate);
                if (found != null) return found;
            }
        }
        catch {}
        return null;
    }

    private static void TryInjectButton(Window mainWindow)
    {
        try
        {
            // Makes injection idempotent across the several attempts AttachIfAdmin schedules.
            if (FindAdminButton(mainWindow) != null) return;

            var host = FindHeaderHost(mainWindow);
            if (host == null)
            {
                AppLogger.Warning("AdminEntryPoint: header host not found", "ADMIN");
                return;
            }

            var btn = CreateAdminButton(mainWindow);
            // Goes in third position, or at the end of a shorter header; with one child the index
            // is 1.
            int insertIdx = Math.Min(2, host.Children.Count);
            host.Children.Insert(insertIdx, btn);

            // Update visibility based on live permissions
            UpdateButtonVisibility(btn);

            AppLogger.Info("AdminEntryPoint: button injected", "ADMIN");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"TryInjectButton failed: {ex.Message}", "ADMIN");
        }
    }

    private static StackPanel? FindHeaderHost(Window mainWindow)
    {
        // Find the header host: the first horizontal StackPanel in the visual tree
        // that contains NotificationsButton, FriendsButton, SupportButton, etc.
        var root = FindInTree(mainWindow, el =>
        {
            // Matches the first horizontal StackPanel that directly contains a button with one of
            // these names.
            if (el is StackPanel sp && sp.Orientation == Orientation.Horizontal)
            {
                foreach (var child in sp.Children)
                {
                    if (child is Button b && (
                        b.Name == "NotificationsButton" ||
                        b.Name == "FriendsButton" ||
                        b.Name == "UserSearchButton" ||
                        b.Name == "RoomInvitationsButton" ||
                        b.Name == "SupportButton"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }) as StackPanel;

        return root;
    }

    private static Button CreateAdminButton(Window mainWindow)
    {
        var btn = new Button
        {
            Name = ButtonName,
            Tag = AdminButtonTag,
            Width = 42,
            Height = 42,
            Margin = new Thickness(0, 0, 10, 0),
            Background = new SolidColorBrush(Color.FromRgb(28, 21, 48)),
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(61, 46, 95)),
            BorderThickness = new Thickness(1),
            FontSize = 16,
            Content = "🛡",
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "پنل مدیریت",
            Visibility = Visibility.Collapsed // Hidden until permissions confirm admin
        };

        // Template with rounded corners for consistent look
        var template = new ControlTemplate(typeof(Button));
        // The custom template is a Border whose background, brush and thickness are template-bound
        // to the button, so the hover handlers' colour changes show. It replaces the default
        // chrome's own hover visuals.
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.BackgroundProperty,
            new TemplateBindingExtension(Button.BackgroundProperty));
        borderFactory.SetValue(Border.BorderBrushProperty,
            new TemplateBindingExtension(Button.BorderBrushProperty));
        borderFactory.SetValue(Border.BorderThicknessProperty,
            new TemplateBindingExtension(Button.BorderThicknessProperty));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(contentFactory);
        template.VisualTree = borderFactory;
        btn.Template = template;

        btn.MouseEnter += (_, _) =>
        {
            btn.Background = new SolidColorBrush(Color.FromRgb(42, 31, 69));
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(139, 92, 246));
        };
        btn.MouseLeave += (_, _) =>
        {
            // Restores the colours set in the initializer; change both places together.
            btn.Background = new SolidColorBrush(Color.FromRgb(28, 21, 48));
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(61, 46, 95));
        };

        // Captures this button so a denied click can hide it.
        btn.Click += (_, _) => OpenAdminWindow(mainWindow, btn);

        return btn;
    }

    /// <summary>
    /// async void from a Click handler: the outer catch is what keeps failures from escaping onto
    /// the dispatcher unlogged.
    /// </summary>
    private static async void OpenAdminWindow(Window owner, Button btn)
    {
        try
        {
            if (Application.Current is not App app)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(app.AuthToken))
            {
                MessageBox.Show("نشست معتبر نیست. لطفاً دوباره وارد شوید.", "پنل مدیریت",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check admin access; refresh permissions if not granted yet
            var pm = PermissionManager.Instance;
            // Same rule as UpdateButtonVisibility: loaded server permissions first, cached IsAdmin
            // otherwise.
            var hasAdmin = pm.IsLoaded ? pm.HasAnyAdminAccess() : app.IsAdmin;

            if (!hasAdmin)
            {
                // Retries only when access looks missing; same candidates and timeout as the
                // background refresh, but failures here are dropped without logging.
                bool refreshed = false;
                var urls = ServerEndpointProvider.Candidates("http://10.0.0.3:5050", "http://127.0.0.1:5050", "http://203.0.113.10:5050");
                foreach (var url in urls)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        refreshed = await pm.RefreshAsync(url, app.AuthToken, cts.Token);
                        if (refreshed) break;
                    }
                    catch { }
                }
                hasAdmin = pm.IsLoaded ? pm.HasAnyAdminAccess() : app.IsAdmin;
                AppLogger.Info($"[RBAC] OpenAdminWindow fallback: refreshed={refreshed}, isAdmin={hasAdmin}", "RBAC");
            }

            if (!hasAdmin)
            {
                MessageBox.Show("شما دسترسی به پنل مدیریت ندارید.", "پنل مدیریت",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // Hides the button so the denied user is not offered it again until a later
                // refresh shows it.
                btn.Visibility = Visibility.Collapsed;
                return;
            }

            var win = new AdminWindow(
                app.AuthToken,
                app.CurrentUsername ?? "کاربر",
                app.CurrentRole,
                app.CurrentPermissions
            );
            win.Owner = owner;

            // Refresh permissions in the background before showing the admin panel
            _ = pm.RefreshAsync(ServerEndpointProvider.Pick("http://10.0.0.3:5050"), app.AuthToken, CancellationToken.None);

            win.ShowDialog();

            // Re-check permissions after admin window closes (admin might have granted new perms)
            try
            {
                // Runs after ShowDialog returns; visibility is re-evaluated unless this refresh
                // throws, in which case the button stays as it was.
                await pm.RefreshAsync(ServerEndpointProvider.Pick("http://10.0.0.3:5050"), app.AuthToken, CancellationToken.None);
                UpdateButtonVisibility(btn);
            }
            catch { }
        }
        catch (Exception ex)
        {
            AppLogger.Error("OpenAdminWindow failed.", "ADMIN", ex);
            MessageBox.Show($"خطا: {ex.Message}", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Exposed for MainWindow to re-check visibility after permissions refresh.
    /// </summary>
    public static void UpdateAdminButtonVisibility(FrameworkElement? adminButton)
    {
        // Anything that is not a Button, including null, is ignored.
        if (adminButton is Button btn)
            UpdateButtonVisibility(btn);
    }
}
