/*
 * Runs the main window's startup and keeps the two VPN server cards and the header in step with
 * the app's state. The Loaded handler works in order under a splash overlay: it loads the user and
 * games, starts the visual effects, sets both cards to Idle, waits for the VPN IP and status,
 * starts the presence heartbeat and the subscription manager, and schedules update checks. The
 * splash is dismissed in a finally block, no sooner than 1500 ms after Loaded began.
 * UpdateServerCardUI maps a state string onto one card's elements and its buttons, using the
 * border-rotation helpers further down. The remaining members are the activation refresh, the
 * ripple and navigation animations, the version text and the page buttons.
 */
using GalmeLin.APP.Admin;
using GalmeLin.APP.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaPath = System.Windows.Shapes.Path;
using WinButton = System.Windows.Controls.Button;
using WinImage = System.Windows.Controls.Image;
using WinProgressBar = System.Windows.Controls.ProgressBar;
using WpfClipboard = System.Windows.Clipboard;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace GalmeLin.APP;

public partial class MainWindow
{
    // ==================== HELPER FUNCTIONS ====================

    /// <summary>
    /// New VPN Server Card Status UI Update.
    /// isFire: true for the Fire server, false for the Ice server.
    /// </summary>
    private void UpdateServerCardUI(bool isFire, string state, string? ip = null, string? rtt = null, string? serverName = null)
    {
        // Callers may be on background threads, so the call is re-run on the UI thread and this
        // one returns. Invoke is synchronous, so the caller waits until the card has been updated.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateServerCardUI(isFire, state, ip, rtt, serverName));
            return;
        }

        // The whole update is wrapped so that a missing element or a bad brush is logged as a
        // warning and is never thrown back to the connection code that reported the state.
        try
        {
            // --- Update connection state cache (used by StatsUpdated for per-server stats display) ---
            if (isFire)
                _fireConnectionState = state;
            else
                _iceConnectionState = state;

            // --- Color palette ---
            var green = Brush("#10B981");
            var yellow = Brush("#FBBF24");
            var red = Brush("#EF4444");
            var gray = Brush("#64748B");
            var greenBg = Brush("#0F2E22");
            var yellowBg = Brush("#2A1D05");
            var redBg = Brush("#2A0E14");
            var grayBg = Brush("#0A1424");
            var accent = isFire ? Brush("#F97316") : Brush("#38BDF8");
            var accentBg = isFire ? Brush("#2A0E0A") : Brush("#0C1B2E");

            // --- Card elements ---
            var title = isFire ? HomeServerTitleText : IceServerTitleText;
            // Each element is picked by isFire, so one switch drives either card. The
            // HomeVpnIpText, HomeVpnRttText and HomeVpnServerText fields are not picked, so both
            // cards write to the same three texts and the last call wins.
            var status = isFire ? HomeServerStatusText : IceServerStatusText;
            var circle = isFire ? HomeStatusCircle : IceStatusCircle;
            var dot = isFire ? HomeStatusDot : IceStatusDot;
            var miniDot = isFire ? HomeStatusMiniDot : IceStatusMiniDot;
            var pulse = isFire ? HomeStatusPulse : IceStatusPulse;
            var spinner = isFire ? HomeStatusSpinner : IceStatusSpinner;
            var borderRotate = isFire ? HomeStatusBorderRotate : IceStatusBorderRotate;
            // The gradient fields may be null. They are read only in the Connected case, which
            // falls back to the previous border brush when the gradient is null.
            var gradBrush = isFire ? _connectedStatusGradient : _iceConnectedStatusGradient;

            // --- VPN panel elements (server IN card) ---
            var connectBtn = isFire ? HomeVpnOrangeButton : HomeVpnBlueButton;
            var disconnectBtn = isFire ? HomeVpnDisconnectButton : HomeVpnBlueDisconnectButton;

            // ALWAYS stop rotation FIRST to prevent leaks from desync.
            StopBorderRotate(borderRotate);
            // Also remove any server-card border animation AND revert BorderThickness.
            RemoveConnectedServerCardBorder(isFire);

            // The state is matched exactly and is case-sensitive. "Disconnected", a misspelled
            // state and null all land in the default branch, which shows the gray disconnected
            // look.
            switch (state)
            {
                case "Idle":
                    title.Text = isFire ? "سرور آتشین" : "سرور یخی";
                    status.Text = "آماده — یک سرور انتخاب کنید";
                    circle.Background = accentBg;
                    circle.BorderBrush = accent;
                    dot.Fill = accent;
                    miniDot.Fill = accent;
                    pulse.Opacity = 0;
                    spinner.Visibility = Visibility.Collapsed;
                    connectBtn.Visibility = Visibility.Visible;
                    disconnectBtn.Visibility = Visibility.Collapsed;
                    connectBtn.IsEnabled = true;
                    connectBtn.Tag = "اتصال به سرور";
                    if (HomeVpnIpText is not null) HomeVpnIpText.Text = "—";
                    if (HomeVpnRttText is not null) HomeVpnRttText.Text = "—";
                    if (HomeVpnServerText is not null) HomeVpnServerText.Text = "—";
                    break;

                case "Connecting":
                    title.Text = "در حال اتصال...";
                    // With a null or empty serverName the generic connecting text is shown;
                    // otherwise the name is put into the message.
                    status.Text = string.IsNullOrEmpty(serverName)
                        ? "در حال اتصال..."
                        : $"اتصال به {serverName}...";
                    circle.Background = yellowBg;
                    circle.BorderBrush = yellow;
                    dot.Fill = yellow;
                    miniDot.Fill = yellow;
                    spinner.Visibility = Visibility.Visible;
                    try
                    {
                        pulse.Fill = yellow;
                        // FindResource throws if the key is missing, and the cast throws if the
                        // resource is not a Storyboard. The empty catch keeps that from skipping
                        // the button updates below. The shared storyboard resource is retargeted
                        // at this card's element before each Begin.
                        var pulseSb = (Storyboard)FindResource("PulseAnimation");
                        Storyboard.SetTarget(pulseSb, pulse);
                        pulseSb?.Begin();
                        var spinSb = (Storyboard)FindResource("SpinAnimation");
                        Storyboard.SetTarget(spinSb, spinner);
                        spinSb?.Begin();
                    }
                    catch { }
                    // During CONNECTING: SHOW Connect button (disabled) so it stays visible;
                    // HIDE Disconnect button (no server to disconnect from yet).
                    connectBtn.Visibility = Visibility.Visible;
                    disconnectBtn.Visibility = Visibility.Collapsed;
                    // The Connect button stays visible but is disabled, so it cannot be clicked a
                    // second time while a connection is being set up.
                    connectBtn.IsEnabled = false;
                    if (HomeVpnIpText is not null) HomeVpnIpText.Text = "در انتظار...";
                    if (HomeVpnRttText is not null) HomeVpnRttText.Text = "در انتظار...";
                    if (HomeVpnServerText is not null) HomeVpnServerText.Text = serverName ?? "—";
                    break;

                case "Connected":
                    // The top of the method has just reset the card border to thickness 2 with no
                    // rotation. This sets it to 3 and starts a 4-second turn on the card's own
                    // transform, separate from the 3-second status-circle turn started below.
                    ApplyConnectedServerCardBorder(isFire);
                    title.Text = isFire ? "سرور آتشین" : "سرور یخی";
                    status.Text = "اتصال برقرار است";
                    circle.Background = greenBg;
                    dot.Fill = green;
                    miniDot.Fill = green;
                    pulse.Opacity = 0;
                    spinner.Visibility = Visibility.Collapsed;
                    // If the gradient field is null, the circle keeps whatever border brush the
                    // previous state left on it.
                    if (gradBrush is not null)
                        circle.BorderBrush = gradBrush;
                    StartBorderRotate(borderRotate);
                    // When CONNECTED: SHOW the connect button (enabled, tagged "اتصال برقرار")
                    // AND SHOW the disconnect button.
                    connectBtn.Visibility = Visibility.Visible;
                    disconnectBtn.Visibility = Visibility.Visible;
                    connectBtn.IsEnabled = true;
                    connectBtn.Tag = "اتصال برقرار";
                    // An empty or null IP or RTT is shown as a dash. The server text uses a dash
                    // only when serverName is null, so an empty name shows as empty.
                    if (HomeVpnIpText is not null) HomeVpnIpText.Text = string.IsNullOrEmpty(ip) ? "—" : ip;
                    if (HomeVpnRttText is not null) HomeVpnRttText.Text = string.IsNullOrEmpty(rtt) ? "—" : rtt;
                    if (HomeVpnServerText is not null) HomeVpnServerText.Text = serverName ?? "—";
                    break;

                case "Disconnecting":
                    title.Text = "در حال قطع...";
                    status.Text = "اتصال در حال بسته شدن";
                    circle.Background = yellowBg;
                    circle.BorderBrush = yellow;
                    dot.Fill = yellow;
                    miniDot.Fill = yellow;
                    pulse.Opacity = 0;
                    spinner.Visibility = Visibility.Visible;
                    try
                    {
                        pulse.Fill = yellow;
                        var pulseSb2 = (Storyboard)FindResource("PulseAnimation");
                        Storyboard.SetTarget(pulseSb2, pulse);
                        pulseSb2?.Begin();
                        var spinSb2 = (Storyboard)FindResource("SpinAnimation");
                        Storyboard.SetTarget(spinSb2, spinner);
                        spinSb2?.Begin();
                    }
                    catch { }
                    // Both buttons are hidden while disconnecting, so the card offers no action
                    // until the next state arrives. Unlike the other branches, this one leaves the
                    // shared IP, RTT and server texts as they were.
                    connectBtn.Visibility = Visibility.Collapsed;
                    disconnectBtn.Visibility = Visibility.Collapsed;
                    break;

                case "Failed":
                    title.Text = "اتصال ناموفق";
                    status.Text = "دوباره تلاش کنید";
                    circle.Background = redBg;
                    circle.BorderBrush = red;
                    dot.Fill = red;
                    miniDot.Fill = red;
                    pulse.Opacity = 0;
                    spinner.Visibility = Visibility.Collapsed;
                    connectBtn.Visibility = Visibility.Visible;
                    disconnectBtn.Visibility = Visibility.Collapsed;
                    connectBtn.IsEnabled = true;
                    connectBtn.Tag = "اتصال";
                    if (HomeVpnIpText is not null) HomeVpnIpText.Text = "—";
                    if (HomeVpnRttText is not null) HomeVpnRttText.Text = "—";
                    if (HomeVpnServerText is not null) HomeVpnServerText.Text = serverName ?? "—";
                    break;

                // Disconnected shares its branch with every unrecognized state.
                case "Disconnected":
                default:
                    title.Text = isFire ? "سرور آتشین" : "سرور یخی";
                    status.Text = "قطع — یک سرور انتخاب کنید";
                    circle.Background = grayBg;
                    circle.BorderBrush = gray;
                    dot.Fill = gray;
                    miniDot.Fill = gray;
                    pulse.Opacity = 0;
                    spinner.Visibility = Visibility.Collapsed;
                    connectBtn.Visibility = Visibility.Visible;
                    disconnectBtn.Visibility = Visibility.Collapsed;
                    connectBtn.IsEnabled = true;
                    connectBtn.Tag = "اتصال";
                    if (HomeVpnIpText is not null) HomeVpnIpText.Text = "—";
                    if (HomeVpnRttText is not null) HomeVpnRttText.Text = "—";
                    if (HomeVpnServerText is not null) HomeVpnServerText.Text = "—";
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. The card may be left partly updated if the
            // failure happened halfway through the switch.
            AppLogger.Warning($"UpdateServerCardUI failed: {ex.Message}", "UI");
        }
    }



    /// <summary>
    /// Raised each time the window gains focus. The games list reloads at most once per
    /// LoadGamesThrottle, and the notification sync runs on every activation.
    /// </summary>
    private void MainWindow_Activated(object? sender, EventArgs e)
    {
        // Safety: never act during startup before the window is fully loaded.
        if (!IsLoaded) return;
        // Wall-clock UTC is compared to the last load. For example, two activations inside the
        // throttle window reload games only on the first.
        if (DateTime.UtcNow - _lastLoadGamesUtc >= LoadGamesThrottle)
        {
            // The timestamp is stored before LoadGames runs, so a load that throws still counts
            // toward the throttle.
            _lastLoadGamesUtc = DateTime.UtcNow;
            LoadGames();
        }
        RunNotificationRealtimeSyncAsync();
    }

    /// <summary>
    /// Refreshes the admin permissions and the admin icon when a user is signed in.
    /// </summary>
    private async Task RefreshAdminIconAsync()
    {
        try
        {
            // With no App instance or no auth token, the method returns quietly and does not
            // contact the permission service.
            var app = Application.Current as App;
            if (app is null) return;
            if (string.IsNullOrWhiteSpace(app.AuthToken)) return;
            await Admin.AdminEntryPoint.RefreshPermissionsAndUpdateAsync(this);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"RefreshAdminIconAsync failed: {ex.Message}", "RBAC");
        }
    }

    /// <summary>
    /// This is an async void event handler, so all startup work sits inside try, catch and finally
    /// and no exception can escape to the dispatcher. Every await inside the try holds back the
    /// splash dismissal in finally, so slow network calls keep the splash up longer than the 1500
    /// ms minimum.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Record when the splash became interactive so it stays visible
        // a short minimum time — the user actually SEES it, and the
        // startup work continues underneath it.
        var splashStartUtc = DateTime.UtcNow;

        // Start the splash progress sweep (runs while the window is shown).
        try
        {
            if (SplashProgressTransform is not null)
            {
                // A bar offset slides from -60 to 200 over 1400 ms, eased at both ends, and
                // repeats until the splash is hidden.
                var sweep = new DoubleAnimation(-60, 200, TimeSpan.FromMilliseconds(1400))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };
                SplashProgressTransform.BeginAnimation(TranslateTransform.XProperty, sweep);
            }
        }
        catch { /* cosmetic — non-fatal */ }

        try
        {
            // The user is loaded before the games so the rest of the startup can rely on the
            // current-user state.
            LoadCurrentUser();
            // Shimmer cards in while the first games fetch runs, so the area
            // never flashes empty on an instant config-cache hit.
            ShowGamesSkeleton();

            // Small delay so the skeleton frame paints before the data swap.
            await Task.Delay(500);
            // The games are loaded after the 500 ms pause. The throttle timestamp is set
            // afterwards, so an activation right after startup does not trigger another load.
            LoadGames();
            _lastLoadGamesUtc = DateTime.UtcNow;
            try
            {
                // Reading the profile count is only used for logging. It has its own catch so that
                // a broken profile store does not abort the rest of startup.
                int profileCount = _gameProfileService.ProfileCount;
                AppLogger.Info($"Game Profile DB preloaded. Count={profileCount}, Path='{_gameProfileService.ProfilesPath}'", "GAME");
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Game Profile DB preload failed: {ex.Message}", "GAME");
            }

            LoadAppVersion();
            // The Home page is shown before the effects start, so they begin on the visible page.
            ShowPage("Home");
            // ── Wire new FOMO / hero / tab-switch effects ──
            MainWindow_Loaded_SetupEffects();
            StartParticleField();
            StartLogoGradientAnimation();
            // Spawn the splash burst shortly after the effects start.
            _ = Dispatcher.InvokeAsync(async () => { await Task.Delay(400); SpawnSplashBurst(); });
            // Initialize new VPN server card UIs to Idle
            UpdateServerCardUI(isFire: true, state: "Idle");
            // Both cards are set to Idle, one after the other. Because they share the VPN info
            // texts, those texts end up as dashes.
            UpdateServerCardUI(isFire: false, state: "Idle");
            // The environment is set up after the cards are reset, so any state reported during
            // setup overwrites Idle and is not replaced by it.
            InitializeEnvironment();
            // Notifications: initial fetch + realtime.
            NotificationRealtimeUi_Loaded(this, e);
            // Silence the badge's own status poller.
            MainVpnBadge?.DisableAutoRefresh();
            // The badge's own poller is switched off on the line above and this window's timer
            // takes over refreshing the VPN IP.
            StartVpnIpRefreshTimer();
            // This call is not awaited, so the hero stats load alongside the rest of the startup.
            RefreshHeroStatsAsync();
            // Both VPN calls are awaited, so the splash stays up until the current IP and the
            // global status have been fetched or have failed.
            await RefreshCurrentVpnIpAsync();
            await UpdateGlobalVpnStatusAsync();
            // Game sounds are set up only after the VPN checks, so a failure in those checks skips
            // the sound setup and everything after it.
            GalmeLin.APP.Services.GameSoundService.Initialize();

            // Presence heartbeat so the admin "آنلاین" list stays accurate.
            StartPresenceHeartbeat();

            // Subscription icon: initialize at startup so discovery + Apply
            // runs immediately on app launch.
            try
            {
                // The subscription manager is started only when signed in. The change handler is
                // subscribed here once per window load.
                if (Application.Current is App appSvc && !string.IsNullOrWhiteSpace(appSvc.AuthToken))
                {
                    // The event is wired after Initialize and before the first refresh, so the
                    // result of that first fetch reaches OnSubscriptionChanged.
                    GalmeLin.APP.Services.SubscriptionManager.Initialize(null, null);
                    // Wire the manager's event → update header + dropdown UI.
                    GalmeLin.APP.Services.SubscriptionManager.SubscriptionChanged += OnSubscriptionChanged;
                    // Kick the first fetch — startup discovery.
                    _ = GalmeLin.APP.Services.SubscriptionManager.RefreshAsync(true);
                    // The refresh on the line above is started without awaiting, so this log line
                    // does not mean the fetch has finished.
                    GalmeLin.APP.Services.AppLogger.Info("SubscriptionManager initialized & wired.", "SUBSCRIPTION");
                }
                else
                {
                    // Without a token the subscription UI is left as it was, and only a warning is
                    // logged.
                    GalmeLin.APP.Services.AppLogger.Warning("SubscriptionManager not initialized: no auth token.", "SUBSCRIPTION");
                }
            }
            catch (Exception subEx)
            {
                // A failure here is logged, and the update check and timer below still run.
                GalmeLin.APP.Services.AppLogger.Warning("SubscriptionManager init failed: " + subEx.Message, "SUBSCRIPTION");
            }

            // 3-second delay before checking for updates (non-blocking — fire and forget)
            _ = Task.Run(async () =>
            {
                // The 3-second wait runs on a pool thread so startup is not held up. The check is
                // then moved back to the dispatcher, because it may open a window.
                await Task.Delay(3000);
                // Back on UI thread for showing dialog
                await Dispatcher.InvokeAsync(async () =>
                {
                    // This is the same method the timer calls, so the once-per-session flag covers
                    // both paths.
                    await CheckForUpdateOnStartupAsync();
                });
            });

            // Start periodic update check timer
            StartUpdateCheckTimer();
        }
        catch (Exception ex)
        {
            // Any step that throws skips the steps after it. The error is logged with the
            // exception, and a Persian message is then shown with the technical detail.
            AppLogger.Error("MainWindow startup initialization failed.", "MAIN", ex);

            // The message box has its own empty catch, so a failure in the error display cannot
            // stop the finally block from dismissing the splash.
            try
            {
                MessageBox.Show(
                    Bidi("راه‌اندازی صفحه اصلی با خطا مواجه شد." + Environment.NewLine + Environment.NewLine +
                    TechnicalMessage(ex.Message)),
                    "مرکز گیم",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }
        }
        finally
        {
            // Always dismiss the splash — also on failure paths above, so a
            // startup error can never leave the window unusable behind it.
            try
            {
                // Startup time is measured from the first line of this handler. For example, if
                // 400 ms have passed the splash waits 1100 ms more; after 2 s it closes at once.
                var elapsed = DateTime.UtcNow - splashStartUtc;
                var minVisible = TimeSpan.FromMilliseconds(1500);
                if (elapsed < minVisible)
                    await Task.Delay(minVisible - elapsed);
            }
            catch { }
            // This is reached on both the success and the failure path.
            CompleteSplashScreen();
        }
    }

    /// <summary>
    /// Starts the "online" heartbeat for the signed-in token. Without a token, or while one is
    /// already running, it does nothing; logout stops and clears the old one before calling this.
    /// </summary>
    private void StartPresenceHeartbeat()
    {
        try
        {
            // A heartbeat that is already running is reused, so repeated calls do not start a
            // second one.
            if (_presenceHeartbeat != null) return;
            if (Application.Current is not App app || string.IsNullOrWhiteSpace(app.AuthToken)) return;

            // A new client and service are created only when none exists. Both are stored in
            // fields so that other code can stop and clear them.
            _presenceClient = new PresenceClient();
            _presenceHeartbeat = new PresenceHeartbeatService(_presenceClient, app.AuthToken);
            _presenceHeartbeat.Start();
            AppLogger.Info("Presence heartbeat started.", "PRESENCE");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Presence heartbeat could not start: {ex.Message}", "PRESENCE");
        }
    }

    /// <summary>
    /// Shows the subscription in the header (the crown badge) and in the profile menu. The event
    /// may be raised off the UI thread.
    /// </summary>
    private void OnSubscriptionChanged(SubscriptionInfoDto info)
    {
        // BeginInvoke queues the update without blocking the thread that raised the event, unlike
        // the synchronous Invoke used for the server cards.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnSubscriptionChanged(info)));
            return;
        }

        // The crown badge and the menu text both follow IsPremium. Premium text shows the tier,
        // the days remaining and the manager's status name; otherwise it shows the upgrade prompt.
        PremiumBadge.Visibility = info.IsPremium ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionMenuText.Text = info.IsPremium
            ? $"👑 اشتراک {info.Tier} — {info.DaysRemaining} روز ({SubscriptionManager.StatusDisplayName})"
            : "ارتقا به Premium";
    }

    /// <summary>
    /// Asks the update server for a newer version. The update window opens at most once a session,
    /// whether this runs after startup or from the periodic timer.
    /// </summary>
    private async Task CheckForUpdateOnStartupAsync()
    {
        // The flags are checked before the network call so the timer can skip work once the dialog
        // has been shown or shutdown has begun.
        if (_updateDialogShownThisSession || _shutdownCleanupDone) return;

        try
        {
            // The service is disposed when the method ends, after the check and after any dialog
            // has closed.
            using var updateService = new UpdateService();
            var response = await updateService.CheckAsync();
            AppLogger.Info($"Update check. Success={response.IsSuccess}, Available={response.UpdateAvailable}, Latest='{response.LatestVersion}'", "UPDATE");

            // The flags are checked again because, during the awaited request, the other caller
            // may have shown the dialog or shutdown may have started.
            if (!response.IsSuccess || !response.UpdateAvailable || _updateDialogShownThisSession || _shutdownCleanupDone) return;

            // The flag is set before ShowDialog, so a timer tick while the modal window is open
            // returns at the first check.
            _updateDialogShownThisSession = true;
            // ShowDialog blocks this method until the update window closes, but the dispatcher
            // keeps handling input and timers meanwhile.
            new UpdateAvailableWindow(response) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Update check failed: {ex.Message}", "UPDATE");
        }
    }

    private void StartUpdateCheckTimer()
    {
        // Only one timer is created per window. A later call leaves the running timer unchanged.
        if (_updateCheckTimer != null) return;

        // Each tick reruns the same check, which does nothing once the dialog has been shown this
        // session.
        _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(UpdateCheckIntervalMinutes) };
        _updateCheckTimer.Tick += async (_, _) => await CheckForUpdateOnStartupAsync();
        _updateCheckTimer.Start();
    }

    private void CompleteSplashScreen()
    {
        try
        {
            // Visibility changes only when the fade below completes, so this check stops calls
            // made after that point.
            if (SplashOverlay is null) return;
            // Only fade if it's actually visible — guards against double-call.
            if (SplashOverlay.Visibility != Visibility.Visible) return;

            // Opacity goes from 1 to 0 over 400 ms, and the overlay is then collapsed so it no
            // longer takes clicks.
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            fade.Completed += (_, _) =>
            {
                SplashOverlay.Visibility = Visibility.Collapsed;
            };
            SplashOverlay.BeginAnimation(OpacityProperty, fade);
            AppLogger.Info("Splash screen dismissed.", "UI");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"CompleteSplashScreen failed: {ex.Message}", "UI");
        }
    }

    /// <summary>
    /// Each call adds a separate handler, so attaching twice to one button draws two ripples per
    /// press.
    /// </summary>
    private void AttachRippleEffect(WinButton button)
    {
        if (button is null) return;
        // Tunnel phase so the ripple always fires on the button; the canvas
        // is found by name via FindChildCanvas (handles nested controls
        // inside the button template).
        button.PreviewMouseDown += (s, e) =>
        {
            try
            {
                // The canvas is searched on each press rather than once, so it is found even when
                // the button's template was applied after attaching.
                var canvas = FindChildCanvas(button, "PART_RippleCanvas");
                if (canvas is null) return;

                // The 20 px ellipse is shifted by half its size so it is centered on the press.
                // For example, a press at (50, 30) places it at left 40 and top 20.
                var pos = e.GetPosition(button);
                var ripple = new System.Windows.Shapes.Ellipse
                {
                    Width = 20,
                    Height = 20,
                    Fill = new SolidColorBrush(MediaColor.FromArgb(100, 255, 255, 255)),
                    IsHitTestVisible = false,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                System.Windows.Controls.Canvas.SetLeft(ripple, pos.X - 10);
                System.Windows.Controls.Canvas.SetTop(ripple, pos.Y - 10);

                // The scale starts at 0.2 to match the start of the animation below, so the first
                // frame does not flash at full size.
                var scale = new ScaleTransform(0.2, 0.2);
                ripple.RenderTransform = scale;
                canvas.Children.Add(ripple);

                // The ripple grows from 0.2 to 12 times its size, while the fade runs for the
                // same 650 ms. When the fade completes, the ellipse is removed, so ripples do not
                // pile up on the canvas.
                var scaleAnim = new DoubleAnimation(0.2, 12, TimeSpan.FromMilliseconds(650))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                var fadeAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(650));
                fadeAnim.Completed += (_, _) =>
                {
                    // Removal is wrapped in a try so an error while removing the finished ellipse
                    // cannot escape from the animation's completion handler.
                    try { canvas.Children.Remove(ripple); } catch { }
                };
                // One animation instance drives both axes, so the ripple stays round. At scale 12
                // the 20 px circle spans 240 px, clipped by whatever the template does.
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
                ripple.BeginAnimation(OpacityProperty, fadeAnim);
            }
            catch { /* non-fatal */ }
        };
    }

    /// <summary>
    /// Recursively finds a named Canvas inside a DependencyObject tree.
    /// Returns null if nothing matches.
    /// </summary>
    private static System.Windows.Controls.Canvas? FindChildCanvas(System.Windows.DependencyObject parent, string name)
    {
        // The search is depth-first, parent before children, and returns the first element that
        // has both the given name and the Canvas type. If nothing matches, or an exception occurs,
        // it returns null.
        try
        {
            if (parent is System.Windows.FrameworkElement fe && fe.Name == name && fe is System.Windows.Controls.Canvas match)
                return match;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var found = FindChildCanvas(System.Windows.Media.VisualTreeHelper.GetChild(parent, i), name);
                if (found is not null) return found;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Only the Home and Games pages have an animation. Any other page, or null, leaves sb null and
    /// nothing plays.
    /// </summary>
    private void PlayNavIconAnimation(string? page)
    {
        try
        {
            Storyboard? sb = null;
            switch (page)
            {
                case "Home":
                    sb = (Storyboard)FindResource("NavBounceAnimation");
                    break;
                case "Games":
                    sb = (Storyboard)FindResource("NavWiggleAnimation");
                    break;
            }
            // Begin(this) resolves the storyboard's named targets in this window's scope.
            sb?.Begin(this);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"PlayNavIconAnimation failed: {ex.Message}", "UI");
        }
    }

    private void ApplyConnectedServerCardBorder(bool isFire)
    {
        try
        {
            // The Fire card uses HomeServerCardBorder and the Ice card uses HomeServerCardTeal,
            // each with its own rotate transform.
            var border = isFire ? HomeServerCardBorder : HomeServerCardTeal;
            var rotate = isFire ? HomeServerCardBorderRotate : IceServerCardBorderRotate;
            if (border is not null)
                border.BorderThickness = new Thickness(3);

            if (rotate is not null)
            {
                // One full turn every 4 seconds, repeated until RemoveConnectedServerCardBorder
                // clears it.
                var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(4)) { RepeatBehavior = RepeatBehavior.Forever };
                rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"ApplyConnectedServerCardBorder failed: {ex.Message}", "UI");
        }
    }

    private void RemoveConnectedServerCardBorder(bool isFire)
    {
        try
        {
            var border = isFire ? HomeServerCardBorder : HomeServerCardTeal;
            var rotate = isFire ? HomeServerCardBorderRotate : IceServerCardBorderRotate;
            if (rotate is not null)
                rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            if (border is not null)
                border.BorderThickness = new Thickness(2);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"RemoveConnectedServerCardBorder failed: {ex.Message}", "UI");
        }
    }

    private void StartBorderRotate(RotateTransform? rotate)
    {
        // BeginAnimation replaces any running angle animation, so repeated starts do not stack. A
        // null transform is ignored.
        if (rotate is null) return;
        try
        {
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(3)) { RepeatBehavior = RepeatBehavior.Forever };
            rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
        }
        catch { }
    }

    private void StopBorderRotate(RotateTransform? rotate)
    {
        if (rotate is null) return;
        // Clearing with null is harmless when no animation is running, so UpdateServerCardUI can
        // call this on every state change.
        try { rotate.BeginAnimation(RotateTransform.AngleProperty, null); } catch { }
    }

    private void LoadAppVersion()
    {
        try
        {
            // The same version string is shown in the footer and the title bar with a leading "v".
            var version = UpdateService.GetCurrentVersion();
            if (VersionText is not null)
                VersionText.Text = $"v{version}";
            if (TitleBarVersionText is not null)
                TitleBarVersionText.Text = $"v{version}";
            AppLogger.Info($"App version displayed in footer: v{version}", "MAIN");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Could not load app version: {ex.Message}", "MAIN");
            // On failure only the footer shows "v?"; the title bar text is left as it was.
            if (VersionText is not null) VersionText.Text = "v?";
        }
    }

    private void VersionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The About window is modal and owned by this window, so it stays on top and blocks
            // input here until closed.
            var aboutWindow = new AboutWindow
            {
                Owner = this
            };

            aboutWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            // A failure to open is logged with the exception and also shown to the user in Persian
            // with the technical message.
            AppLogger.Error("Could not open AboutWindow.", "UI", ex);

            MessageBox.Show(
                Bidi("باز کردن پنجره درباره با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(ex.Message)),
                "مرکز گیم",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Each navigation button passes a fixed page key to ShowPage; these keys must match the ones
    /// ShowPage expects.
    /// </summary>
    private void NavHomeButton_Click(object sender, RoutedEventArgs e) => ShowPage("Home");
    private void NavGamesButton_Click(object sender, RoutedEventArgs e) => ShowPage("Games");
    private void NavMiniGameButton_Click(object sender, RoutedEventArgs e) => ShowPage("MiniGame");
    private void NavShahnamehButton_Click(object sender, RoutedEventArgs e) => ShowPage("Shahnameh");
    private void NavPahlevananButton_Click(object sender, RoutedEventArgs e) => ShowPage("Pahlevanan");
    /// <summary>
    /// The mini-game reset does not change page; it only resets the game.
    /// </summary>
    private void MiniGameResetButton_Click(object sender, RoutedEventArgs e) => ResetMiniGame();
    /// <summary>
    /// The About nav item reuses the version button handler, so both open the same modal window.
    /// </summary>
    private void NavAboutButton_Click(object sender, RoutedEventArgs e) => VersionButton_Click(sender, e);
}
