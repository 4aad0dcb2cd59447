/*
 * Drives the main window's custom chrome, its decorative motion effects and its startup and
 * shutdown. The constructor builds the game and VPN services and wires the coordinator's OpenVPN
 * callbacks to the window's VpnManager. Loading wires the hover tilt, the ripple and the breathing
 * pulses onto named XAML elements. Ping samples pushed into _latencyHistory are redrawn each time
 * as a tinted sparkline. Closing stops timers, animations, the heartbeat and the games once,
 * guarded by _shutdownCleanupDone, and Closed then shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;
using GalmeLin.Services.Vpn;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        /// <summary>Card lift on hover plus a light 3D tilt that follows the mouse.</summary>
        private void AttachServerCardTilt(Border? card)
        {
            if (card is null)
            {
                return;
            }

            // Scale and skew share one group and the origin is the card's centre, so the hover
            // lift and the tilt grow outward from the middle rather than from the top-left corner.
            var scale = new ScaleTransform(1.0, 1.0);
            var skew = new SkewTransform(0.0, 0.0);
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(skew);
            card.RenderTransform = group;
            card.RenderTransformOrigin = new Point(0.5, 0.5);

            // The lambdas capture scale and skew, so every card gets its own transforms, and the
            // handlers for one card never touch another card.
            card.MouseMove += (_, ev) =>
            {
                try
                {
                    var p = ev.GetPosition(card);
                    var w = card.ActualWidth;
                    var h = card.ActualHeight;
                    // Before layout, ActualWidth and ActualHeight are zero, and dividing by cx or
                    // cy below would give infinities.
                    if (w <= 0 || h <= 0)
                    {
                        return;
                    }
                    var cx = w / 2.0;
                    var cy = h / 2.0;
                    // dx and dy are the pointer's offset from the centre as a fraction of the
                    // half-size, clamped to −1..1 so the tilt never passes 6 degrees. A pointer at
                    // three quarters of a 200px width gives (150 − 100) / 100 = 0.5, so AngleY
                    // becomes 3 degrees.
                    var dx = Math.Max(-1.0, Math.Min(1.0, (p.X - cx) / cx));
                    var dy = Math.Max(-1.0, Math.Min(1.0, (p.Y - cy) / cy));
                    var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                    var duration = TimeSpan.FromMilliseconds(100);
                    // Each move starts a fresh 100 ms animation from the current angle, so the
                    // tilt trails the pointer smoothly instead of jumping. The vertical offset is
                    // negated so the edge under the pointer leans toward the viewer.
                    skew.BeginAnimation(
                        SkewTransform.AngleXProperty,
                        new DoubleAnimation(-dy * 6.0, duration) { EasingFunction = ease });
                    skew.BeginAnimation(
                        SkewTransform.AngleYProperty,
                        new DoubleAnimation(dx * 6.0, duration) { EasingFunction = ease });
                }
                catch
                {
                    // Ignore tilt failures – never block UX.
                }
            };

            card.MouseEnter += (_, __) =>
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // The card grows to 102% over 200 ms on enter. The leave handler shrinks it over a
                // slightly longer 240 ms.
                scale.BeginAnimation(
                    ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1.02, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
                scale.BeginAnimation(
                    ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1.02, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            };
            card.MouseLeave += (_, __) =>
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                scale.BeginAnimation(
                    ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
                scale.BeginAnimation(
                    ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
                // One frozen-able animation object serves both skew axes, and both settle back to
                // zero over 300 ms after the pointer leaves.
                var skewEase = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(300))
                {
                    EasingFunction = ease
                };
                skew.BeginAnimation(SkewTransform.AngleXProperty, skewEase);
                skew.BeginAnimation(SkewTransform.AngleYProperty, skewEase);
            };
        }

        /// <summary>Smoothly push a new ping sample into the live latency history.</summary>
        private void PushLatencySample(int rtt)
        {
            // Negative round-trip values are dropped without touching the history or redrawing.
            if (rtt < 0)
            {
                return;
            }
            _latencyHistory.Add(rtt);
            // The list is trimmed from the front, oldest first, so it keeps at most
            // LatencyHistorySize samples as a sliding window of the newest ones.
            while (_latencyHistory.Count > LatencyHistorySize)
            {
                _latencyHistory.RemoveAt(0);
            }
            RedrawLatencySparklines();
        }

        /// <summary>Clear history — e.g. when we lose connection.</summary>
        private void ClearLatencyHistory()
        {
            // An empty history skips the redraw, so repeated clears while disconnected cost
            // nothing.
            if (_latencyHistory.Count == 0)
            {
                return;
            }
            _latencyHistory.Clear();
            RedrawLatencySparklines();
        }

        /// <summary>Rebuild the sparkline on every visible Canvas.</summary>
        private void RedrawLatencySparklines()
        {
            try
            {
                // Every failure of the drawing is swallowed here, so a bad sample or a missing
                // canvas never throws into the caller that pushed the ping.
                DrawSparkline(HomeLatencySparkline);
            }
            catch
            {
                // Silent – UI visuals are decoration only.
            }
        }

        private void DrawSparkline(Canvas? canvas)
        {
            if (canvas is null)
            {
                return;
            }
            // The canvas is emptied first, so with fewer than two samples it ends up blank rather
            // than showing a stale line.
            canvas.Children.Clear();
            if (_latencyHistory.Count < 2)
            {
                return;
            }

            // An unset Width is NaN, which fails the > 0 test, so a canvas without an explicit
            // size is drawn as 200 by 22.
            var width = canvas.Width > 0 ? canvas.Width : 200.0;
            var height = canvas.Height > 0 ? canvas.Height : 22.0;
            var max = _latencyHistory.Max();
            var min = _latencyHistory.Min();
            // A flat history, where every sample is equal, would give a zero range. Clamping to 1
            // gives normalized 0 for every point, and the line lies along the bottom of the plot.
            var range = Math.Max(1, max - min);
            var polyline = new Polyline
            {
                StrokeThickness = 2.0,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            var count = _latencyHistory.Count;
            // Points span the full width: with width 200 and 5 samples, stepX is 50, and x runs 0,
            // 50, 100, 150, 200.
            var stepX = width / Math.Max(1, count - 1);
            var plotHeight = height - 6.0; // 3px top/bottom
            for (var i = 0; i < count; i++)
            {
                // For example, min 20, max 120 and sample 70 give range 100 and normalized 0.5.
                // With height 22, plotHeight is 16, so y = 3 + (1 − 0.5) × 16 = 11.
                var normalized = (double)(_latencyHistory[i] - min) / range;
                var x = i * stepX;
                // Y is inverted (0 = top). We also flip normalized so high ping = high pixel.
                var y = 3.0 + (1.0 - normalized) * plotHeight;
                polyline.Points.Add(new Point(x, y));
            }

            // Tint the line by the latest RTT tier for instant visual cue.
            var latest = _latencyHistory[^1];
            // The colour is set by the newest sample only. Below 50 it is green, below 100 sky
            // blue, below 180 amber, and anything else is red, so a latest value of 120 draws
            // amber.
            var lineBrush = new SolidColorBrush(
                latest < 50 ? Color.FromRgb(16, 185, 129) :
                latest < 100 ? Color.FromRgb(56, 189, 248) :
                latest < 180 ? Color.FromRgb(245, 158, 11) :
                               Color.FromRgb(239, 68, 68));
            // Freezing lets the same brush serve both the line and the tip dot without change
            // notifications.
            lineBrush.Freeze();
            polyline.Stroke = lineBrush;

            canvas.Children.Add(polyline);

            // Highlight the most recent point with a small bright dot.
            var tip = new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = lineBrush,
                IsHitTestVisible = false,
            };
            // The 2.5 offsets are half the dot's 5px size, so the dot is centred on the last
            // polyline point.
            Canvas.SetLeft(tip, (count - 1) * stepX - 2.5);
            var latestNormalized = (double)(latest - min) / range;
            Canvas.SetTop(tip, 3.0 + (1.0 - latestNormalized) * plotHeight - 2.5);
            canvas.Children.Add(tip);
        }

        /// <summary>Subtle pulsing on the top-nav circle; adds "alive" feel to the UI.</summary>
        private void StartStatusCircleBreathing()
        {
            try
            {
                // The named scale transform may be absent, and then the method returns without
                // logging.
                if (HomeStatusCircleScale is null)
                {
                    return;
                }

                var breathe = new SineEase { EasingMode = EasingMode.EaseInOut };
                var period = TimeSpan.FromSeconds(2.8);
                // Each axis goes from 100% to 107% over 2.8 s and back, so one full breath takes
                // 5.6 s and never stops.
                var animX = new DoubleAnimation(1.0, 1.07, period)
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = breathe
                };
                var animY = new DoubleAnimation(1.0, 1.07, period)
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = breathe
                };
                HomeStatusCircleScale.BeginAnimation(ScaleTransform.ScaleXProperty, animX);
                HomeStatusCircleScale.BeginAnimation(ScaleTransform.ScaleYProperty, animY);
                AppLogger.Info("Status circle breathing started.", "UI");
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"StartStatusCircleBreathing failed: {ex.Message}", "UI");
            }
        }

        /// <summary>
        /// Adds a soft breathing pulse to a server card's background glow.
        /// </summary>
        private void StartCardGlowBreathing(Border? glow, double peakOpacity = 0.35, double secondsPerBreath = 3.2)
        {
            try
            {
                if (glow is null)
                {
                    return;
                }
                // Opacity rises from 0 to peakOpacity and falls back forever. With the default 3.2
                // s each way, one full pulse takes 6.4 s.
                var animation = new DoubleAnimation(0.0, peakOpacity, TimeSpan.FromSeconds(secondsPerBreath))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                // BeginAnimation replaces any animation already running on the glow's Opacity, so
                // a second call restarts the pulse rather than stacking a second one.
                glow.BeginAnimation(OpacityProperty, animation);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"StartCardGlowBreathing failed: {ex.Message}", "UI");
            }
        }

        private readonly List<EnvParticle> _envParticles = new();
        private double _currentTemperature = 22;
        private readonly Random _envRandom = new();
        private double _lastMouseX = double.NaN;
        private double _lastMouseY = double.NaN;
        private DateTime _fpsLastCheck = DateTime.UtcNow;
        private double _currentFps = 60;
        /// <summary>
        /// Index i of _achievementUnlocked pairs with the same index in _achNames and _achDescs.
        /// All three hold 20 entries and must stay in step.
        /// </summary>
        private bool[] _achievementUnlocked = new bool[20];

        private readonly string[] _achNames =
        {
            "🎯 اولین ۱۰۰",
            "🎯 اولین ۵۰۰",
            "🎯 اولین ۱۰۰۰",
            "🔥 Combo ×۵",
            "🔥 Combo ×۱۰",
            "🔥 Combo ×۲۰",
            "⚡ اولین Critical",
            "⚡ ۱۰ Critical",
            "💎 اولین الماس",
            "💎 ۱۰ الماس",
            "🛸 اولین UFO",
            "🛸 ۳ UFO",
            "💥 اولین بمب",
            "❄\uFE0F اولین یخ",
            "💰 اولین ۱۰ طلا",
            "💰 ۱۰۰ طلا",
            "⚡ اولین ارتقا",
            "⚡ همه ارتقاها",
            "👑 اولین Prestige",
            "🏆 امتیاز ۲۰۰۰",
        };

        private readonly string[] _achDescs =
        {
            "در یک بازی ۱۰۰ امتیاز بگیر",
            "در یک بازی ۵۰۰ امتیاز بگیر",
            "در یک بازی ۱۰۰۰ امتیاز بگیر",
            "به Combo ×۵ برس",
            "به Combo ×۱۰ برس",
            "به Combo ×۲۰ برس",
            "اولین Critical بزن",
            "در یک بازی ۱۰ Critical بزن",
            "اولین الماس را بزن",
            "در یک بازی ۱۰ الماس بزن",
            "اولین UFO را بزن",
            "در یک بازی ۳ UFO بزن",
            "اولین بمب را بزن",
            "اولین یخ را بزن",
            "۱۰ طلا جمع کن",
            "۱۰۰ طلا جمع کن",
            "اولین ارتقا را بخر",
            "همه ارتقاها را به ۵ برسان",
            "اولین بار Prestige کن",
            "به امتیاز ۲۰۰۰ برس",
        };

        /// <summary>
        /// Four gem upgrade costs, which rise from 2 to 5.
        /// </summary>
        private readonly int[] _gemUpgCosts = { 2, 3, 4, 5 };
        /// <summary>
        /// Each leaderboard entry holds a name, a score, a date string and a flag for a new record.
        /// </summary>
        private readonly List<(string Name, int Score, string Date, bool IsNewRecord)> _leaderboard = new();
        private string _playerName = "پهلوان";
        private DateTime _lastHitTime = DateTime.MinValue;
        private double _difficultySpeedMultiplier = 1.0;
        private int _maxParticles = 20;
        private Stopwatch _gameStopwatch = new();
        private int _timeLimitSeconds = 60;
        private readonly List<(Ellipse, double)> _clouds = new();
        private readonly List<(Ellipse, double, double)> _embers = new();
        private readonly List<(Ellipse, double)> _fireflies = new();
        private DateTime _rainEndTime = DateTime.MinValue;
        /// <summary>
        /// Each raindrop line is kept with its own fall speed.
        /// </summary>
        private readonly List<(Line Element, double Speed)> _rainDrops = new List<(Line, double)>();
        private readonly List<Ellipse> _stars = new();
        /// <summary>
        /// _stars, _starBaseOpacity and _starTwinkleSpeeds are parallel lists, so the same index
        /// describes one star.
        /// </summary>
        private readonly List<double> _starBaseOpacity = new();
        private readonly List<double> _starTwinkleSpeeds = new();
        private readonly List<Line> _arrowTrail = new();
        private DateTime _freezeFrameUntil = DateTime.MinValue;
        private int _formationDirection = 1;
        private DateTime _lastFormationSpawn = DateTime.MinValue;
        private int _survivalLives = 3;
        private DateTime _killStreakLastTime = DateTime.MinValue;
        private DateTime _slowMotionEndTime = DateTime.MinValue;
        private readonly List<GameParticle> _gameParticles = new();
        private readonly Random _gameRandom = new();
        private int _mySlot = 1;
        private string _myColor = "#FBBF24";
        private string _enemyColor = "#38BDF8";
        private readonly Dictionary<string, OnlineParticle> _onlineParticles = new();
        private int _onlineDurationSec = 60;
        private readonly List<WindDust> _windDust = new();
        private readonly List<ParticleDot> _particles = new();
        /// <summary>
        /// Newest sample last. PushLatencySample and ClearLatencyHistory are the only code here
        /// that changes it, and both then redraw the sparkline.
        /// </summary>
        private readonly List<int> _latencyHistory = new();
        private readonly NotificationService _notificationService = new();
        private readonly ServerNotificationClient _serverNotificationClient = new();
        private DateTime _lastLoadGamesUtc = DateTime.MinValue;
        private int _lastRealtimeUnreadCount = -1;
        private string _currentPage = "Home";
        private string _fireConnectionState = "Idle";
        private string _iceConnectionState = "Idle";
        /// <summary>
        /// Each TextBlock is mapped to the DispatcherTimer currently animating it.
        /// </summary>
        private readonly Dictionary<TextBlock, DispatcherTimer> _activeCounters = new();

        public MainWindow()
        {
            // InitializeComponent must run first so that the named XAML elements exist before any
            // handler or effect uses them.
            InitializeComponent();
            _gameManager = new GameManager();
            _vpnManager = new VpnManager();
            _pptpProvider = new PptpProvider();
            _vpnPreferenceService = new VpnPreferenceService();
            // The coordinator receives the PPTP provider and the preference service directly. It
            // reaches OpenVPN only through the callbacks wired next, which need both
            // _vpnCoordinator and _vpnManager to exist already.
            _vpnCoordinator = new VpnCoordinator(_pptpProvider, _vpnPreferenceService);
            _gameCompatibilityService = new GameCompatibilityService();
            _gameProfileService = new GameProfileService();
            WireOpenVpnBridgeCallbacks();
            Loaded += MainWindow_Loaded;
            Activated += MainWindow_Activated;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// The coordinator reaches OpenVPN ("آتشین") only through these callbacks; they go to the
        /// window's VpnManager and its default GalmeLin connection.
        /// </summary>
        private void WireOpenVpnBridgeCallbacks()
        {
            // Each callback is a lambda, so it reads _vpnManager when it is invoked, not when it
            // is assigned.
            _vpnCoordinator.IsOpenVpnConnectedAsyncCallback = () => _vpnManager.IsDefaultConnectedAsync();
            _vpnCoordinator.OpenVpnConnectAsyncCallback = () => _vpnManager.ConnectDefaultWithRetryAsync();
            _vpnCoordinator.OpenVpnDisconnectAsyncCallback = () => _vpnManager.DisconnectDefaultAsync();
        }

        /// <summary>
        /// Stops everything the window started. _shutdownCleanupDone is set first, so a poll or a
        /// notification sync that is still awaiting does nothing once it resumes.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing can be raised more than once, for example when a close is cancelled and
            // retried, and the flag makes the teardown run a single time.
            if (_shutdownCleanupDone) return;
            _shutdownCleanupDone = true;
            try
            {
                // The null-conditional calls allow for timers and tokens that were never created
                // because a feature was not started.
                _vpnIpRefreshTimer?.Stop();
                _updateCheckTimer?.Stop();
                _envTimer?.Stop();
                _tempBadgeTimer?.Stop();
                StopEmberStreakTimer();
                StopFrostCrystalTimer();
                StopParticleField();
                _notificationWaitCts?.Cancel();
                _presenceHeartbeat?.Dispose();
                _presenceHeartbeat = null;
                // Unsubscribing from the static event stops SubscriptionManager from keeping this
                // window alive and calling into it after it has closed.
                SubscriptionManager.SubscriptionChanged -= OnSubscriptionChanged;
                // The online session is left first, and only then is the local mini game stopped.
                if (_isOnlineMode) ExitOnlineMiniGame();
                StopMiniGame();
                _shahnamehPanel?.StopGame();
                GameSoundService.Shutdown();
            }
            catch (Exception ex)
            {
                // A failure anywhere in the sequence is logged and the window still closes,
                // because Closing is never cancelled here.
                AppLogger.Warning($"Shutdown cleanup failed: {ex.Message}", "MAIN");
            }
        }

        /// <summary>
        /// The main window is the program: closing it ends the application, and App.OnExit then
        /// disconnects the VPN and stops the helper processes.
        /// </summary>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            Application.Current?.Shutdown();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A double click toggles maximize and is marked handled. It returns before
                // DragMove, which would otherwise start a drag on the second click.
                if (e.ClickCount == 2)
                {
                    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                    e.Handled = true;
                    return;
                }
                // DragMove throws unless the left button is down, so the check guards against
                // events that arrive after release.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"TitleBar drag failed: {ex.Message}", "UI");
            }
        }

        private void TitleBarMinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Minimize failed: {ex.Message}", "UI");
            }
        }

        private void TitleBarMaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Maximize failed: {ex.Message}", "UI");
            }
        }

        private void TitleBarCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Close failed: {ex.Message}", "UI");
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // The base call runs first so that StateChanged subscribers see the new state before
            // the size limits change.
            base.OnStateChanged(e);
            try
            {
                // Keep the borderless window from covering the taskbar when maximized.
                if (WindowState == WindowState.Maximized)
                {
                    // WorkArea is the desktop area not covered by the taskbar. Capping MaxWidth
                    // and MaxHeight to it keeps the maximized window inside that area.
                    var workArea = SystemParameters.WorkArea;
                    MaxHeight = workArea.Height;
                    MaxWidth = workArea.Width;
                }
                else
                {
                    // Leaving maximized removes the caps, so the user can resize the window freely
                    // again.
                    MaxHeight = double.PositiveInfinity;
                    MaxWidth = double.PositiveInfinity;
                }
            }
            catch
            {
                // Sizing limits are best effort.
            }
            try
            {
                // The icons live inside the button's control template, so they are found through
                // the template and not by field. Before the template is applied, FindName gives
                // nothing and the swap is skipped.
                var template = TitleBarMaximizeButton?.Template;
                if (template is not null && TitleBarMaximizeButton is not null)
                {
                    var maxIcon = template.FindName("MaxIcon", TitleBarMaximizeButton) as FrameworkElement;
                    var restoreIcon = template.FindName("RestoreIcon", TitleBarMaximizeButton) as FrameworkElement;
                    var maximized = WindowState == WindowState.Maximized;
                    if (maxIcon is not null)
                    {
                        maxIcon.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
                    }
                    if (restoreIcon is not null)
                    {
                        restoreIcon.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            catch
            {
                // Icon swap is cosmetic.
            }
        }

        private void MainWindow_Loaded_SetupEffects()
        {
            try
            {
                // Keeps the border brushes that XAML gave the two status circles in these fields.
                _connectedStatusGradient = HomeStatusCircle.BorderBrush;
                _iceConnectedStatusGradient = IceStatusCircle.BorderBrush;
                // Only the two home VPN buttons get the ripple, and only the two home server cards
                // get the tilt.
                AttachRippleEffect(HomeVpnOrangeButton);
                AttachRippleEffect(HomeVpnBlueButton);
                AttachServerCardTilt(HomeServerCardBorder);
                AttachServerCardTilt(HomeServerCardTeal);
                BreathScale(HomeStatusCircleScale);
                BreathScale(IceStatusCircleScale);
                // Different breath lengths, 3.2 s and 3.8 s, keep the two card glows from pulsing
                // in unison.
                StartCardGlowBreathing(HomeServerCardGlow, peakOpacity: 0.35, secondsPerBreath: 3.2);
                StartCardGlowBreathing(HomeServerCardTealGlow, peakOpacity: 0.35, secondsPerBreath: 3.8);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"SetupEffects failed: {ex.Message}", "UI");
            }
        }

        /// <summary>
        /// Gentle pulse on a scale transform so the eye is drawn to the
        /// connection status circle. Runs forever, easy-in-out sine.
        /// </summary>
        private void BreathScale(System.Windows.Media.ScaleTransform? scale)
        {
            if (scale is null)
            {
                return;
            }
            try
            {
                var ease = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                };
                // Separate X and Y animations carry the same timing and the same easing instance,
                // so the circle grows uniformly by 7% at the peak of each 5.6 s cycle.
                var sx = new System.Windows.Media.Animation.DoubleAnimation(
                    fromValue: 1.0,
                    toValue: 1.07,
                    duration: TimeSpan.FromSeconds(2.8))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = ease,
                };
                var sy = new System.Windows.Media.Animation.DoubleAnimation(
                    fromValue: 1.0,
                    toValue: 1.07,
                    duration: TimeSpan.FromSeconds(2.8))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = ease,
                };
                // Starting an animation on a property that is already animated replaces it, so
                // calling this again on the same transform does not stack pulses.
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, sx);
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, sy);
            }
            catch
            {
                // Pulse breath is decorative.
            }
        }
    }
}
