/*
 * Builds the games page from the server game catalogue. A catalogue client is created on first use
 * and refreshed. The panel then gets either one status card or one card per entry, and the two
 * game counters are updated. Status and game cards share one frame, so they line up in the wrap
 * panel. The class also declares state for an archery mini-game (shop, gems, prestige, combos), an
 * online duel, weather and particle effects, VPN and presence services, and update checks; the
 * catalogue methods touch none of it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Security.Principal;
using NAudio.Wave;
using GalmeLin.APP.Controls;
using GalmeLin.APP.Catalog.Models;
using GalmeLin.APP.Catalog.Services;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using GalmeLin.APP.Shahnameh;
using GalmeLin.APP.PahlevananDefense;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using Vector = System.Windows.Vector;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until CatalogService is first read, which creates it. Read the property, not
        /// this field, to get a client.
        /// </summary>
        private GalmeLin.APP.Catalog.Services.GameCatalogClient? _catalogService;
        private EnvironmentState _currentEnv;
        private DispatcherTimer _envTimer;
        private DispatcherTimer _tempBadgeTimer;
        private DispatcherTimer _emberTimer;
        private DispatcherTimer _frostTimer;
        private bool _cosmicParticlesPaused;
        private int _fpsFrameCount;
        private bool _fpsMonitorStarted;
        private bool _reducedQualityMode;
        /// <summary>
        /// A 33 ms tick gives roughly 30 particle updates per second (1000 / 33 ≈ 30.3).
        /// </summary>
        private const double ParticleIntervalMs = 33d;
        private static readonly EnvironmentProfile NeutralEnv;
        private static readonly EnvironmentProfile FireEnv;
        private static readonly EnvironmentProfile IceEnv;
        private DispatcherTimer _gameTimer;
        private bool _isGameRunning;
        private int _currentScore;
        private int _currentSkyPhase;
        private int _displayedScore;
        private DispatcherTimer _scoreRollTimer;
        private Rectangle _vignette;
        private int _highScore;
        private int _totalGold;
        private int _goldThisRun;
        private int _totalGems;
        private int _prestigeLevel;
        private Border _achOverlay;
        private Button _achButton;
        private TextBlock _achCountText;
        private TextBlock _prestigeInfoText;
        private Button _prestigeBtn;
        private bool _gemUpgTripleShot;
        private bool _gemUpgDoubleSpeed;
        private bool _gemUpgCrit30;
        private bool _gemUpgGoldenTheme;
        private Border _gemShopOverlay;
        private Button _gemShopBtn;
        private Border _leaderboardOverlay;
        private SoundPlayer _musicPlayer;
        private Button _leaderboardBtn;
        private TextBox _playerNameBox;
        private int _upgradeArrowSpeedLevel;
        private int _upgradeAccuracyLevel;
        private int _upgradeScoreMultLevel;
        private int _upgradeComboStabilityLevel;
        private Border _shopOverlay;
        private Button _shopButton;
        private TextBlock _shopGoldText;
        private TextBlock[] _upgradeLevelTexts;
        private TextBlock[] _upgradeCostTexts;
        private Button[] _upgradeBuyButtons;
        private TextBlock _goldDisplayText;
        private Border _goldDisplayBorder;
        private int _comboCount;
        private const int ComboTimeoutMs = 2500;
        private int _shotsFired;
        private int _shotsHit;
        private int _maxCombo;
        private int _criticalHits;
        private bool _isNewRecord;
        private bool _recordCelebrated;
        private int _lastDifficultyLevel;
        private int _comboArmor;
        private bool _isGameOver;
        private bool _isInDangerZone;
        private Border _dangerPulseBorder;
        private bool _isDragging;
        private Point _bowPos;
        private Point _currentMousePos;
        private FrameworkElement _arrowShape;
        private FrameworkElement _arrowInBow;
        private Point _arrowPos;
        private Vector _arrowVelocity;
        private bool _isArrowFlying;
        private Canvas _nightSkyCanvas;
        private DispatcherTimer _starTimer;
        private DispatcherTimer _decorStarTimer;
        private Canvas _bgDecorCanvas;
        private Canvas _weatherLayer;
        private DispatcherTimer _lightningTimer;
        private DispatcherTimer _cloudTimer;
        private Ellipse _auroraBand;
        private Border _fogOverlay;
        private DispatcherTimer _ambientTimer;
        private int _bombHitCount;
        private bool _rainActive;
        private DispatcherTimer _rainTimer;
        private const double Gravity = 0d;
        private const double MaxDragDistance = 150d;
        private const double ArrowSpeedMultiplier = 0.06;
        private const double CriticalChance = 0.1;
        private const int DangerZoneSeconds = 10;
        private static readonly SolidColorBrush ArrowTrailBrush;
        private static readonly Color ArrowTrailColor;
        private bool _isSlowMotion;
        private int _lastMilestoneShown;
        private int _killStreakCount;
        private int _goldenKillsCount;
        private int _ufoKillsCount;
        private const double FormationSpawnIntervalSec = 4d;
        private const double FormationHorizontalSpeed = 90d;
        private const double FormationDescendSpeed = 12d;
        private GameMode _gameMode;
        private bool _modeHasBeenChosen;
        private Border _modeSelectOverlay;
        private int _lastKillStreakShown;
        private Ellipse _timerRing;
        private double _timerRingSize;
        private System.Windows.Shapes.Path _trajectoryPath;
        private Canvas _aimOverlay;
        private Ellipse _aimCrosshair;
        private Border _powerMeterBg;
        private Border _powerMeterFill;
        private Canvas _bowCanvas;
        private Canvas _archerCanvas;
        private TextBlock _archerLabel;
        private TextBlock _archerQuoteLabel;
        private Line _archerRightArm;
        private Line _archerLeftArm;
        private Ellipse _archerRightHand;
        private Ellipse _archerLeftHand;
        private Rectangle _archerBody;
        private RotateTransform _crosshairRotate;
        private ScaleTransform _crosshairScale;
        private GalmeLin.APP.Services.MiniGameNetworkClient _onlineClient;
        private bool _isOnlineMode;
        private Canvas _myOnlineBowCanvas;
        private Canvas _enemyOnlineBowCanvas;
        private Point _myOnlineBowPos;
        private Point _enemyOnlineBowPos;
        private FrameworkElement _myOnlineArrow;
        private Point _myOnlineArrowPos;
        private Vector _myOnlineArrowVel;
        private bool _myOnlineArrowFlying;
        private FrameworkElement _enemyOnlineArrow;
        private Point _enemyOnlineArrowPos;
        private Vector _enemyOnlineArrowVel;
        private bool _enemyOnlineArrowFlying;
        private int _myScore;
        private int _enemyScore;
        private int _myCombo;
        private int _enemyCombo;
        private bool _onlineDragging;
        private Point _onlineMousePos;
        private System.Windows.Shapes.Path _onlineTrajectory;
        private DateTime _onlineStartTime;
        private DispatcherTimer _onlineTimer;
        private bool _onlineGameOver;
        private TextBlock _onlineTimerText;
        private TextBlock _onlineMyScoreText;
        private TextBlock _onlineEnemyScoreText;
        private Border _offlineHudBorderCached;
        private Border _soundButtonBorder;
        private TextBlock _soundButtonText;
        private double _windStrength;
        private double _windTarget;
        private const double WindArrowInfluence = 0.015;
        private const double WindParticleInfluence = 0.06;
        private const double WindTransitionSpeed = 0.008;
        private DispatcherTimer _windChangeTimer;
        private const int WindDustCount = 25;
        private Border _windIndicatorBorder;
        private TextBlock _windIndicatorText;
        private TextBlock _windArrowText;
        private DispatcherTimer _particleTimer;
        private const int LatencyHistorySize = 30;
        private bool _splashBurstDone;
        private readonly GalmeLin.APP.Services.GameManager _gameManager;
        private readonly GalmeLin.APP.Services.VpnManager _vpnManager;
        private readonly GalmeLin.Services.Vpn.PptpProvider _pptpProvider;
        private readonly GalmeLin.Services.Vpn.VpnPreferenceService _vpnPreferenceService;
        private readonly GalmeLin.Services.Vpn.VpnCoordinator _vpnCoordinator;
        private readonly GalmeLin.APP.Services.GameCompatibilityService _gameCompatibilityService;
        private readonly GalmeLin.APP.Services.GameProfileService _gameProfileService;
        private GalmeLin.APP.Services.PresenceClient _presenceClient;
        private GalmeLin.APP.Services.PresenceHeartbeatService _presenceHeartbeat;
        private DispatcherTimer _vpnIpRefreshTimer;
        private bool _vpnSwitchInProgress;
        private static readonly TimeSpan LoadGamesThrottle;
        private bool _pptpConnected;
        private bool _ovpnConnected;
        private bool _shutdownCleanupDone;
        private bool _notificationRealtimeInitialized;
        private bool _notificationRealtimeSyncRunning;
        private CancellationTokenSource _notificationWaitCts;
        private bool _updateCheckDone;
        private DispatcherTimer _updateCheckTimer;
        private bool _updateDialogShownThisSession;
        private const int UpdateCheckIntervalMinutes = 20;
        private GalmeLin.APP.Shahnameh.ShahnamehGamePanel _shahnamehPanel;
        private GalmeLin.APP.PahlevananDefense.PahlevanGamePanel _pahlevananPanel;
        private Brush _connectedStatusGradient;
        private Brush _iceConnectedStatusGradient;
        private int _lastGamesCount;
        private int _lastRoomsCount;
        /// <summary>
        /// Flag values for SHGetFileInfo's uFlags. 256 (0x100) asks the shell to return an icon
        /// handle in the struct. Large icon is 0, so a large icon is what you get unless the small
        /// flag (1) is OR-ed in.
        /// </summary>
        private const uint SHGFI_ICON = 256u;
        private const uint SHGFI_LARGEICON = 0u;
        private const uint SHGFI_SMALLICON = 1u;

        /// <summary>
        /// With SHGFI_ICON set, the hIcon returned in SHFILEINFO is a handle the caller owns and
        /// must release with DestroyIcon, or GDI handles leak.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
        private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// SetLastError is on, so after a false return Marshal.GetLastWin32Error reports why the
        /// handle could not be destroyed.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        private static extern bool DestroyIcon(nint hIcon);

        /// <summary>
        /// The ??= builds the client on the first read and hands back the same instance afterwards,
        /// so every refresh and every read of Games goes through one client. The endpoint is
        /// whatever ServerEndpointProvider.Pick returns for the literal URL passed in.
        /// </summary>
        private GalmeLin.APP.Catalog.Services.GameCatalogClient CatalogService =>
            _catalogService ??= new GalmeLin.APP.Catalog.Services.GameCatalogClient(ServerEndpointProvider.Pick("http://10.0.0.3:5050"));

        /// <summary>
        /// Shows a loading card, awaits a catalogue refresh, and then swaps in either a status card
        /// or the game cards. Any exception is logged and swallowed, so callers never see a failure
        /// and the page keeps whatever it showed at that moment.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCatalogGamesAsync()
        {
            try
            {
                // When the panel field is null, the method returns before touching anything, so
                // the counters keep their old values too.
                if (GamesPagePanel_Wrap == null) return;

                // The loading card goes in before the await so it stays visible for the whole
                // network round trip.
                GamesPagePanel_Wrap.Children.Clear();
                GamesPagePanel_Wrap.Children.Add(CreateCatalogStatusCard("⏳", "در حال بارگذاری کاتالوگ..."));

                var service = CatalogService;
                // The bool result is kept only to pick the empty-state wording and for the log
                // line. When this is called from the UI thread, the await resumes on the
                // dispatcher, so the panel can be changed after it.
                var online = await service.RefreshAsync();
                // Games is read after the refresh completes, so the cards and both counters all
                // reflect the same snapshot.
                var games = service.Games;

                // Removes the loading card. If RefreshAsync threw, execution never gets here, and
                // the loading card stays up with only the error log.
                GamesPagePanel_Wrap.Children.Clear();

                // An empty list shows one of two messages. If the refresh reported online, the
                // server simply has no active games. If not, the text asks the user to check the
                // server connection.
                if (games.Count == 0)
                {
                    GamesPagePanel_Wrap.Children.Add(CreateCatalogStatusCard(
                        "📭",
                        online
                            ? "هیچ بازی‌ای در کاتالوگ سرور فعال نیست."
                            : "کاتالوگ در دسترس نیست. لطفاً اتصال به سرور را بررسی کنید."));
                }

                // With zero games this loop adds nothing, so the status card above is the only
                // child.
                foreach (var game in games)
                {
                    GamesPagePanel_Wrap.Children.Add(CreateCatalogCard(game));
                }

                // Exactly one game gives the literal "1 بازی". Any other count is interpolated,
                // for example 0 gives "0 بازی" and 7 gives "7 بازی".
                if (GameCountText != null)
                    GameCountText.Text = games.Count == 1 ? "1 بازی" : $"{games.Count} بازی";

                if (HeroGamesCount != null)
                    HeroGamesCount.Text = games.Count.ToString();

                // Logging sits in its own empty catch so that a logging failure cannot reach the
                // outer catch, where it would be reported as a catalogue failure.
                try
                {
                    GalmeLin.APP.Services.AppLogger.Info(
                        $"Catalog loaded. Online={online}, Count={games.Count}",
                        "MAIN");
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Guarded for the same reason: if the logger itself throws here, nothing escapes
                // this async method.
                try
                {
                    GalmeLin.APP.Services.AppLogger.Error("LoadCatalogGamesAsync failed.", "MAIN", ex);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A card the size of a game card holding one line of state (loading, empty, offline).
        /// </summary>
        private UIElement CreateCatalogStatusCard(string icon, string message)
        {
            // Centring the stack vertically keeps the short icon and message in the middle of the
            // fixed 340-pixel frame.
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = icon, FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center });
            // The message wraps and is centred, right to left, so long Persian text fits the
            // card's 260-pixel width.
            stack.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 14,
                Margin = new Thickness(0, 12, 0, 0),
                Foreground = Brush("#94A3B8"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                FlowDirection = FlowDirection.RightToLeft
            });
            // Wrapping in the shared frame gives status cards the same footprint as game cards.
            return CatalogCardFrame(stack);
        }

        /// <summary>
        /// One server catalogue entry: genre icon, Persian and Latin names, genre and year, and the
        /// description.
        /// </summary>
        private UIElement CreateCatalogCard(GameCatalogEntry game)
        {
            // Right to left for the whole stack, so the Persian names and genre line read
            // correctly and align to the right edge.
            var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
            stack.Children.Add(new TextBlock { Text = game.GenreEmoji, FontSize = 40, Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(new TextBlock { Text = game.DisplayName, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
            // The property pattern binds secondaryName only when it is non-null. Entries without a
            // second name get no empty line.
            if (game.SecondaryName is { } secondaryName)
                stack.Children.Add(new TextBlock { Text = secondaryName, FontSize = 12, Foreground = Brush("#64748B") });
            stack.Children.Add(new TextBlock
            {
                Text = game.Year > 0 ? $"{game.GenreFa ?? game.Genre} · {game.Year}" : game.GenreFa ?? game.Genre ?? string.Empty,
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 10),
                Foreground = Brush("#60A5FA")
            });
            // A null description becomes an empty TextBlock, which keeps the stack layout the same
            // for every entry.
            stack.Children.Add(new TextBlock { Text = game.Description ?? string.Empty, FontSize = 12, Foreground = Brush("#94A3B8"), TextWrapping = TextWrapping.Wrap });
            // CatalogCardFrame returns a Border rather than a UIElement, which lets the next line
            // change the border colour.
            var card = CatalogCardFrame(stack);
            // Featured entries swap the default dark border for an amber one. Everything else
            // about the frame stays the same.
            if (game.Featured) card.BorderBrush = Brush("#F59E0B");
            return card;
        }

        // The size and look of a game card (CreateGameCard), so catalogue and library cards line up.
        private static Border CatalogCardFrame(UIElement child) => new Border
        {
            Width = 260,
            Height = 340,
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(14),
            Background = Brush("#0D1626"),
            BorderBrush = Brush("#1A2438"),
            BorderThickness = new Thickness(1),
            Child = child
        };
    }
}
