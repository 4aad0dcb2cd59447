/*
 * Builds MainWindow's whole visual tree in code and switches between its pages. The static
 * constructor prepares three shared EnvironmentProfile themes and their frozen particle brushes.
 * InitializeComponent creates each control, wires its events and stores it in the internal fields
 * declared here, which the other parts of MainWindow use. ShowPage is where the page panels are
 * hidden, the active nav button is marked and the header text is set. It hands off to
 * ShowShahnamehPage and ShowPahlevananPage, which create their panels on first use inside the grid
 * that FindContentGrid finds. The small classes at the end hold per-particle state for the
 * animated effects.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Controls;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using GalmeLin.APP.PahlevananDefense;
using GalmeLin.APP.Shahnameh;
using NAudio.Wave;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every control field stays null until InitializeComponent assigns it, so code that may
        /// run earlier has to check for null.
        /// </summary>
        internal Grid RootGrid;
        internal Canvas ParticleCanvas;
        internal Border EnvBackgroundOverlay;
        /// <summary>
        /// EnvBgGradient runs top to bottom, and its only stops are the three below, at offsets 0,
        /// 0.5 and 1.
        /// </summary>
        internal LinearGradientBrush EnvBgGradient;
        internal GradientStop EnvBgTopStop;
        internal GradientStop EnvBgMidStop;
        internal GradientStop EnvBgBottomStop;
        internal Border EnvBottomGlow;
        internal Border EnvTopGlow;
        internal Canvas EnvironmentCanvas;
        internal Grid CustomTitleBar;
        internal TextBlock TitleBarVersionText;
        internal Button TitleBarMinimizeButton;
        internal Button TitleBarMaximizeButton;
        internal Button TitleBarCloseButton;
        internal Button NavHomeButton;
        internal TextBlock IconHome;
        /// <summary>
        /// IconHomeScale and IconGamesRotate are the render transforms of the two nav icons.
        /// InitializeComponent also registers both by name in the window's name scope.
        /// </summary>
        internal ScaleTransform IconHomeScale;
        internal Button NavGamesButton;
        internal TextBlock IconGames;
        internal RotateTransform IconGamesRotate;
        internal Button NavMiniGameButton;
        internal Button NavShahnamehButton;
        internal Button NavPahlevananButton;
        internal Button NavSupportButton;
        internal Button NavAboutButton;
        internal VpnStatusBadge MainVpnBadge;
        internal Button VersionButton;
        internal TextBlock VersionText;
        internal TextBlock PageTitleText;
        internal TextBlock PageSubtitleText;
        internal TextBox GameSearchBox;
        internal Button UserChipButton;
        internal TextBlock CurrentUsernameText;
        internal Border PremiumBadge;
        internal Popup ProfilePopup;
        internal TextBlock SubscriptionMenuText;
        internal Button NotificationsButton;
        internal Border NotificationUnreadBadge;
        /// <summary>
        /// The unread badge's RenderTransform, centred on the badge by its 0.5, 0.5 origin.
        /// </summary>
        internal ScaleTransform NotificationUnreadBadgeScale;
        internal TextBlock NotificationUnreadCountText;
        internal Button UserSearchButton;
        internal Button FriendsButton;
        internal Button RoomInvitationsButton;
        internal Grid HomePagePanel;
        internal Border TemperatureBadge;
        internal TextBlock TempIcon;
        internal TextBlock TempText;
        internal TextBlock HeroGamesCount;
        internal TextBlock HeroOnlineCount;
        internal TextBlock HeroRoomsCount;
        internal Border IceCardBleed;
        internal Border HomeServerCardTeal;
        /// <summary>
        /// Each card and status circle has a rotate transform inside its border brush's
        /// RelativeTransform, centred at 0.5, 0.5, so changing its angle turns the gradient about
        /// the middle of the border.
        /// </summary>
        internal LinearGradientBrush IceServerCardBorderBrush;
        internal RotateTransform IceServerCardBorderRotate;
        internal Border HomeServerCardTealGlow;
        internal Border IceStatusCircle;
        internal ScaleTransform IceStatusCircleScale;
        internal LinearGradientBrush IceStatusBorderBrush;
        internal RotateTransform IceStatusBorderRotate;
        internal Ellipse IceStatusPulse;
        internal Ellipse IceStatusDot;
        internal TextBlock IceStatusSpinner;
        internal TextBlock IceServerTitleText;
        internal Ellipse IceStatusMiniDot;
        internal TextBlock IceServerStatusText;
        internal Button HomeVpnBlueButton;
        internal Button HomeVpnBlueDisconnectButton;
        internal Border FireCardBleed;
        internal Border HomeServerCardBorder;
        internal LinearGradientBrush HomeServerCardBorderBrush;
        internal RotateTransform HomeServerCardBorderRotate;
        internal Border HomeServerCardGlow;
        internal Border HomeStatusCircle;
        internal ScaleTransform HomeStatusCircleScale;
        internal LinearGradientBrush HomeStatusBorderBrush;
        internal RotateTransform HomeStatusBorderRotate;
        internal Ellipse HomeStatusPulse;
        internal Ellipse HomeStatusDot;
        internal TextBlock HomeStatusSpinner;
        internal TextBlock HomeServerTitleText;
        internal Ellipse HomeStatusMiniDot;
        internal TextBlock HomeServerStatusText;
        internal Button HomeVpnOrangeButton;
        internal Button HomeVpnDisconnectButton;
        internal Border HomeConnectionInfoGrid;
        internal TextBlock HomeVpnIpText;
        internal TextBlock HomeVpnRttText;
        internal Rectangle HomeSignal1;
        internal Rectangle HomeSignal2;
        internal Rectangle HomeSignal3;
        internal Rectangle HomeSignal4;
        internal Canvas HomeLatencySparkline;
        internal TextBlock HomeVpnServerText;
        internal TextBlock GameCountText;
        internal WrapPanel GamesPanel;
        internal Grid GamesPagePanel;
        /// <summary>
        /// The wrap panel inside the games page's scroll viewer, in the page's second row.
        /// </summary>
        internal WrapPanel GamesPagePanel_Wrap;
        internal Grid MiniGamePagePanel;
        internal Canvas GameCanvas;
        internal TextBlock MiniGameTimeText;
        internal TextBlock MiniGameScoreText;
        internal TextBlock MiniGameComboText;
        internal TextBlock MiniGameHighScoreText;
        internal Button MiniGameResetButton;
        internal Button OnlineMiniGameButton;
        internal TextBlock MiniGameHintText;
        internal Grid EndGameOverlay;
        internal TextBlock EndGameScoreText;
        internal TextBlock EndGameRecordText;
        internal TextBlock EndGameStatsText;
        internal Button EndGameRestartButton;
        internal TextBlock CurrentVpnIpText;
        internal TextBlock CurrentVpnRttText;
        internal TextBlock ServerPage_IpText;
        internal TextBlock ServerPage_RttText;
        internal Rectangle ServerSignal1;
        internal Rectangle ServerSignal2;
        internal Rectangle ServerSignal3;
        internal Rectangle ServerSignal4;
        internal Button VpnDisconnectButton;
        internal Button VpnLinuxButton;
        internal Button VpnMicrosoftButton;
        internal Border EdgeGlowRing;
        /// <summary>
        /// The edge ring's border brush and zero-depth drop shadow are kept, so their colour can be
        /// set without replacing them.
        /// </summary>
        internal SolidColorBrush EdgeGlowBrush;
        internal DropShadowEffect EdgeGlowEffect;
        internal Grid SplashOverlay;
        internal LinearGradientBrush LogoGradientBrush;
        internal Border SplashProgressBar;
        internal TranslateTransform SplashProgressTransform;
        internal Canvas SplashParticleCanvas;

        /// <summary>
        /// Builds the three theme profiles once for all windows. Brushes are cached per profile so
        /// particles share them rather than creating one each.
        /// </summary>
        static MainWindow()
        {
            // No particles, so no particle colours or cached brushes are set here.
            NeutralEnv = new EnvironmentProfile
            {
                Name = "Cosmic",
                BgTop = Color.FromRgb(10, 7, 16),
                BgMid = Color.FromRgb(15, 8, 32),
                BgBottom = Color.FromRgb(10, 7, 16),
                GlowColor = Color.FromRgb(139, 92, 246),
                GlowPosition = "None",
                EdgeGlowColor = Color.FromRgb(139, 92, 246),
                Temperature = 22,
                TemperatureIcon = "🌌",
                TemperatureColor = "#C4B5FD",
                ParticleCount = 0,
                ParticleSpeedMin = 0,
                ParticleSpeedMax = 0,
                IsFire = false
            };

            // The three cached brushes are built in the same order as ParticleColor1 to
            // ParticleColor3, so index 0 matches colour 1, index 1 matches colour 2 and index 2
            // matches colour 3. The ice profile keeps the same order.
            FireEnv = new EnvironmentProfile
            {
                Name = "Inferno",
                BgTop = Color.FromRgb(26, 10, 5),
                BgMid = Color.FromRgb(42, 16, 5),
                BgBottom = Color.FromRgb(61, 15, 5),
                GlowColor = Color.FromRgb(249, 115, 22),
                GlowPosition = "Bottom",
                EdgeGlowColor = Color.FromRgb(249, 115, 22),
                Temperature = 32,
                TemperatureIcon = "🔥",
                TemperatureColor = "#F97316",
                ParticleCount = 30,
                ParticleColor1 = Color.FromRgb(249, 115, 22),
                ParticleColor2 = Color.FromRgb(239, 68, 68),
                ParticleColor3 = Color.FromRgb(251, 191, 36),
                ParticleSpeedMin = 0.8,
                ParticleSpeedMax = 2.2,
                IsFire = true,
                CachedBrushes = new Brush[]
                {
                    CreateGlowBrush(Color.FromRgb(249, 115, 22)),
                    CreateGlowBrush(Color.FromRgb(239, 68, 68)),
                    CreateGlowBrush(Color.FromRgb(251, 191, 36))
                }
            };

            // Temperature is negative here, so any display of it must allow a sign.
            IceEnv = new EnvironmentProfile
            {
                Name = "Glacier",
                BgTop = Color.FromRgb(10, 25, 41),
                BgMid = Color.FromRgb(15, 31, 46),
                BgBottom = Color.FromRgb(12, 27, 46),
                GlowColor = Color.FromRgb(56, 189, 248),
                GlowPosition = "Top",
                EdgeGlowColor = Color.FromRgb(56, 189, 248),
                Temperature = -3,
                TemperatureIcon = "❄\uFE0F",
                TemperatureColor = "#38BDF8",
                ParticleCount = 35,
                ParticleColor1 = Color.FromRgb(255, 255, 255),
                ParticleColor2 = Color.FromRgb(186, 230, 253),
                ParticleColor3 = Color.FromRgb(125, 211, 252),
                ParticleSpeedMin = 0.4,
                ParticleSpeedMax = 1.4,
                IsFire = false,
                CachedBrushes = new Brush[]
                {
                    CreateSnowBrush(Color.FromRgb(255, 255, 255)),
                    CreateSnowBrush(Color.FromRgb(186, 230, 253)),
                    CreateSnowBrush(Color.FromRgb(125, 211, 252))
                }
            };

            // These use the same RGB values as the neutral theme's glow colour.
            ArrowTrailBrush = CreateFrozenBrush(139, 92, 246);
            ArrowTrailColor = Color.FromRgb(139, 92, 246);
            // Thirty seconds between game-list loads.
            LoadGamesThrottle = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// An ember: the colour at the centre fading out to the edge. Frozen, since the profiles
        /// share it between all windows.
        /// </summary>
        private static Brush CreateGlowBrush(Color c)
        {
            // Two-stop radial gradient from c at the centre to c with zero alpha at the rim. The
            // RGB stays the same, so the fade only loses opacity and does not darken.
            var brush = new RadialGradientBrush(c, Color.FromArgb(0, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A snowflake: a soft, mostly solid core with a short fade at the rim. Frozen and shared.
        /// </summary>
        private static Brush CreateSnowBrush(Color c)
        {
            // Alpha falls from 230 at the centre to 160 at 60% of the radius, then to 0 at the
            // rim.
            var brush = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(230, c.R, c.G, c.B), 0),
                    new GradientStop(Color.FromArgb(160, c.R, c.G, c.B), 0.6),
                    new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1),
                }
            };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds the visual tree in code. Children added to the same Grid cell stack in insertion
        /// order, so later layers draw over earlier ones.
        /// </summary>
        public void InitializeComponent()
        {
            Loaded += NotificationRealtimeUi_Loaded;
            // App.xaml's storyboards are frozen (an application's resources are sealed). The three
            // that are retargeted with Storyboard.SetTarget are held here as unfrozen copies.
            foreach (var key in new[] { "PulseAnimation", "SpinAnimation", "BadgePulseAnimation" })
                Resources[key] = ((Storyboard)FindResource(key)).Clone();
            Title = "کافه بازی ها";
            Width = 1280;
            Height = 800;

            RootGrid = new Grid();
            Content = RootGrid;

            // Environment background layers
            ParticleCanvas = new Canvas { IsHitTestVisible = false };
            RootGrid.Children.Add(ParticleCanvas);

            EnvBgTopStop = new GradientStop { Offset = 0 };
            EnvBgMidStop = new GradientStop { Offset = 0.5 };
            EnvBgBottomStop = new GradientStop { Offset = 1 };
            EnvBgGradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            EnvBgGradient.GradientStops.Add(EnvBgTopStop);
            EnvBgGradient.GradientStops.Add(EnvBgMidStop);
            EnvBgGradient.GradientStops.Add(EnvBgBottomStop);
            EnvBackgroundOverlay = new Border { Background = EnvBgGradient, IsHitTestVisible = false };
            RootGrid.Children.Add(EnvBackgroundOverlay);

            EnvBottomGlow = new Border { VerticalAlignment = VerticalAlignment.Bottom, Height = 240, IsHitTestVisible = false };
            RootGrid.Children.Add(EnvBottomGlow);
            EnvTopGlow = new Border { VerticalAlignment = VerticalAlignment.Top, Height = 240, IsHitTestVisible = false };
            RootGrid.Children.Add(EnvTopGlow);

            EnvironmentCanvas = new Canvas { IsHitTestVisible = false };
            RootGrid.Children.Add(EnvironmentCanvas);

            // Main layout: title bar, header and content beside the side navigation
            var layoutGrid = new Grid();
            layoutGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layoutGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            RootGrid.Children.Add(layoutGrid);

            // Title bar
            CustomTitleBar = new Grid();
            CustomTitleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;
            Grid.SetRow(CustomTitleBar, 0);
            Grid.SetColumnSpan(CustomTitleBar, 2);
            layoutGrid.Children.Add(CustomTitleBar);

            TitleBarVersionText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            CustomTitleBar.Children.Add(TitleBarVersionText);

            var titleButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            TitleBarMinimizeButton = new Button { Content = "کوچک" };
            TitleBarMinimizeButton.Click += TitleBarMinimizeButton_Click;
            titleButtons.Children.Add(TitleBarMinimizeButton);
            TitleBarMaximizeButton = new Button { Content = "بزرگ" };
            TitleBarMaximizeButton.Click += TitleBarMaximizeButton_Click;
            titleButtons.Children.Add(TitleBarMaximizeButton);
            TitleBarCloseButton = new Button { Content = "بستن" };
            TitleBarCloseButton.Click += TitleBarCloseButton_Click;
            titleButtons.Children.Add(TitleBarCloseButton);
            CustomTitleBar.Children.Add(titleButtons);

            // Side navigation
            var sidebar = new StackPanel();
            Grid.SetRow(sidebar, 1);
            Grid.SetRowSpan(sidebar, 2);
            Grid.SetColumn(sidebar, 0);
            layoutGrid.Children.Add(sidebar);

            IconHomeScale = new ScaleTransform();
            IconHome = new TextBlock { Text = "خانه", RenderTransform = IconHomeScale, RenderTransformOrigin = new Point(0.5, 0.5) };
            NavHomeButton = new Button { Content = IconHome };
            NavHomeButton.Click += NavHomeButton_Click;
            sidebar.Children.Add(NavHomeButton);

            IconGamesRotate = new RotateTransform();
            IconGames = new TextBlock { Text = "بازی‌ها", RenderTransform = IconGamesRotate, RenderTransformOrigin = new Point(0.5, 0.5) };
            // NavBounceAnimation and NavWiggleAnimation (App.xaml) find these transforms by name.
            NameScope.SetNameScope(this, new NameScope());
            RegisterName(nameof(IconHomeScale), IconHomeScale);
            RegisterName(nameof(IconGamesRotate), IconGamesRotate);
            NavGamesButton = new Button { Content = IconGames };
            NavGamesButton.Click += NavGamesButton_Click;
            sidebar.Children.Add(NavGamesButton);

            NavMiniGameButton = new Button { Content = "آرش کمانگیر" };
            NavMiniGameButton.Click += NavMiniGameButton_Click;
            sidebar.Children.Add(NavMiniGameButton);

            NavShahnamehButton = new Button { Content = "پهلوانان شاهنامه" };
            NavShahnamehButton.Click += NavShahnamehButton_Click;
            sidebar.Children.Add(NavShahnamehButton);

            NavPahlevananButton = new Button { Content = "دفاع پهلوانان" };
            NavPahlevananButton.Click += NavPahlevananButton_Click;
            sidebar.Children.Add(NavPahlevananButton);

            NavSupportButton = new Button { Name = "SupportButton", Content = "پشتیبانی" };
            NavSupportButton.Click += SupportButton_Click;
            sidebar.Children.Add(NavSupportButton);

            NavAboutButton = new Button { Content = "درباره" };
            NavAboutButton.Click += NavAboutButton_Click;
            sidebar.Children.Add(NavAboutButton);

            MainVpnBadge = new VpnStatusBadge();
            sidebar.Children.Add(MainVpnBadge);

            VersionText = new TextBlock();
            VersionButton = new Button { Content = VersionText };
            VersionButton.Click += VersionButton_Click;
            sidebar.Children.Add(VersionButton);

            // Header
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(header, 1);
            Grid.SetColumn(header, 1);
            layoutGrid.Children.Add(header);

            var titleStack = new StackPanel();
            PageTitleText = new TextBlock();
            titleStack.Children.Add(PageTitleText);
            PageSubtitleText = new TextBlock();
            titleStack.Children.Add(PageSubtitleText);
            header.Children.Add(titleStack);

            var headerTools = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(headerTools, 1);
            header.Children.Add(headerTools);

            GameSearchBox = new TextBox();
            GameSearchBox.TextChanged += GameSearchBox_TextChanged;
            headerTools.Children.Add(GameSearchBox);

            var userChipContent = new StackPanel { Orientation = Orientation.Horizontal };
            CurrentUsernameText = new TextBlock();
            userChipContent.Children.Add(CurrentUsernameText);
            PremiumBadge = new Border { Child = new TextBlock { Text = "👑" }, Visibility = Visibility.Collapsed };
            userChipContent.Children.Add(PremiumBadge);
            UserChipButton = new Button { Content = userChipContent };
            UserChipButton.Click += UserChipButton_Click;
            headerTools.Children.Add(UserChipButton);

            var profileMenu = new StackPanel();
            SubscriptionMenuText = new TextBlock { Text = "اشتراک" };
            var subscriptionMenuButton = new Button { Content = SubscriptionMenuText, Tag = "Subscription" };
            subscriptionMenuButton.Click += ProfileMenuItem_Click;
            profileMenu.Children.Add(subscriptionMenuButton);
            var profileMenuButton = new Button { Content = "پروفایل", Tag = "Profile" };
            profileMenuButton.Click += ProfileMenuItem_Click;
            profileMenu.Children.Add(profileMenuButton);
            var redeemKeyMenuButton = new Button { Content = "فعال‌سازی کلید", Tag = "RedeemKey" };
            redeemKeyMenuButton.Click += ProfileMenuItem_Click;
            profileMenu.Children.Add(redeemKeyMenuButton);
            var logoutMenuButton = new Button { Content = "خروج از حساب", Tag = "Logout" };
            logoutMenuButton.Click += ProfileMenuItem_Click;
            profileMenu.Children.Add(logoutMenuButton);
            ProfilePopup = new Popup
            {
                PlacementTarget = UserChipButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = new Border { Child = profileMenu }
            };
            headerTools.Children.Add(ProfilePopup);

            var notificationsContent = new Grid();
            notificationsContent.Children.Add(new TextBlock { Text = "اعلان‌ها" });
            NotificationUnreadCountText = new TextBlock();
            NotificationUnreadBadgeScale = new ScaleTransform();
            NotificationUnreadBadge = new Border
            {
                Child = NotificationUnreadCountText,
                RenderTransform = NotificationUnreadBadgeScale,
                RenderTransformOrigin = new Point(0.5, 0.5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            notificationsContent.Children.Add(NotificationUnreadBadge);
            NotificationsButton = new Button { Name = "NotificationsButton", Content = notificationsContent };
            NotificationsButton.Click += NotificationsButton_Click;
            headerTools.Children.Add(NotificationsButton);

            UserSearchButton = new Button { Name = "UserSearchButton", Content = "جستجوی بازیکن" };
            UserSearchButton.Click += UserSearchButton_Click;
            headerTools.Children.Add(UserSearchButton);

            FriendsButton = new Button { Name = "FriendsButton", Content = "دوستان" };
            FriendsButton.Click += OpenFriendsButton_Click;
            headerTools.Children.Add(FriendsButton);

            RoomInvitationsButton = new Button { Name = "RoomInvitationsButton", Content = "دعوت‌ها" };
            RoomInvitationsButton.Click += RoomInvitationsButton_Click;
            headerTools.Children.Add(RoomInvitationsButton);

            // Page content
            var contentGrid = new Grid();
            Grid.SetRow(contentGrid, 2);
            Grid.SetColumn(contentGrid, 1);
            layoutGrid.Children.Add(contentGrid);

            // Home page
            HomePagePanel = new Grid();
            contentGrid.Children.Add(HomePagePanel);
            var homeStack = new StackPanel();
            HomePagePanel.Children.Add(new ScrollViewer { Content = homeStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var temperatureContent = new StackPanel { Orientation = Orientation.Horizontal };
            TempIcon = new TextBlock();
            temperatureContent.Children.Add(TempIcon);
            TempText = new TextBlock();
            temperatureContent.Children.Add(TempText);
            TemperatureBadge = new Border { Child = temperatureContent, HorizontalAlignment = HorizontalAlignment.Left };
            homeStack.Children.Add(TemperatureBadge);

            var heroStats = new StackPanel { Orientation = Orientation.Horizontal };
            HeroGamesCount = new TextBlock();
            heroStats.Children.Add(HeroGamesCount);
            HeroOnlineCount = new TextBlock();
            heroStats.Children.Add(HeroOnlineCount);
            HeroRoomsCount = new TextBlock();
            heroStats.Children.Add(HeroRoomsCount);
            homeStack.Children.Add(heroStats);

            var serverCards = new UniformGrid { Columns = 2 };
            homeStack.Children.Add(serverCards);

            // Ice server card
            var iceCard = new Grid();
            serverCards.Children.Add(iceCard);
            IceCardBleed = new Border { IsHitTestVisible = false };
            iceCard.Children.Add(IceCardBleed);
            IceServerCardBorderRotate = new RotateTransform { CenterX = 0.5, CenterY = 0.5 };
            IceServerCardBorderBrush = new LinearGradientBrush { RelativeTransform = IceServerCardBorderRotate };
            var iceCardContent = new Grid();
            HomeServerCardTeal = new Border { BorderBrush = IceServerCardBorderBrush, BorderThickness = new Thickness(1), Child = iceCardContent };
            iceCard.Children.Add(HomeServerCardTeal);
            HomeServerCardTealGlow = new Border { IsHitTestVisible = false };
            iceCardContent.Children.Add(HomeServerCardTealGlow);
            var iceCardStack = new StackPanel();
            iceCardContent.Children.Add(iceCardStack);

            IceStatusCircleScale = new ScaleTransform();
            IceStatusBorderRotate = new RotateTransform { CenterX = 0.5, CenterY = 0.5 };
            IceStatusBorderBrush = new LinearGradientBrush { RelativeTransform = IceStatusBorderRotate };
            var iceCircleContent = new Grid();
            IceStatusPulse = new Ellipse();
            iceCircleContent.Children.Add(IceStatusPulse);
            IceStatusDot = new Ellipse();
            iceCircleContent.Children.Add(IceStatusDot);
            IceStatusSpinner = new TextBlock { Text = "⟳", RenderTransform = new RotateTransform(), RenderTransformOrigin = new Point(0.5, 0.5), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            iceCircleContent.Children.Add(IceStatusSpinner);
            IceStatusCircle = new Border
            {
                BorderBrush = IceStatusBorderBrush,
                BorderThickness = new Thickness(2),
                RenderTransform = IceStatusCircleScale,
                RenderTransformOrigin = new Point(0.5, 0.5),
                Child = iceCircleContent
            };
            iceCardStack.Children.Add(IceStatusCircle);

            IceServerTitleText = new TextBlock();
            iceCardStack.Children.Add(IceServerTitleText);
            var iceStatusLine = new StackPanel { Orientation = Orientation.Horizontal };
            IceStatusMiniDot = new Ellipse();
            iceStatusLine.Children.Add(IceStatusMiniDot);
            IceServerStatusText = new TextBlock();
            iceStatusLine.Children.Add(IceServerStatusText);
            iceCardStack.Children.Add(iceStatusLine);

            HomeVpnBlueButton = new Button { Content = "اتصال" };
            HomeVpnBlueButton.Click += VpnMicrosoftButton_Click;
            iceCardStack.Children.Add(HomeVpnBlueButton);
            HomeVpnBlueDisconnectButton = new Button { Content = "قطع اتصال" };
            HomeVpnBlueDisconnectButton.Click += VpnDisconnectButton_Click;
            iceCardStack.Children.Add(HomeVpnBlueDisconnectButton);

            // Fire server card
            var fireCard = new Grid();
            serverCards.Children.Add(fireCard);
            FireCardBleed = new Border { IsHitTestVisible = false };
            fireCard.Children.Add(FireCardBleed);
            HomeServerCardBorderRotate = new RotateTransform { CenterX = 0.5, CenterY = 0.5 };
            HomeServerCardBorderBrush = new LinearGradientBrush { RelativeTransform = HomeServerCardBorderRotate };
            var fireCardContent = new Grid();
            HomeServerCardBorder = new Border { BorderBrush = HomeServerCardBorderBrush, BorderThickness = new Thickness(1), Child = fireCardContent };
            fireCard.Children.Add(HomeServerCardBorder);
            HomeServerCardGlow = new Border { IsHitTestVisible = false };
            fireCardContent.Children.Add(HomeServerCardGlow);
            var fireCardStack = new StackPanel();
            fireCardContent.Children.Add(fireCardStack);

            HomeStatusCircleScale = new ScaleTransform();
            HomeStatusBorderRotate = new RotateTransform { CenterX = 0.5, CenterY = 0.5 };
            HomeStatusBorderBrush = new LinearGradientBrush { RelativeTransform = HomeStatusBorderRotate };
            var fireCircleContent = new Grid();
            HomeStatusPulse = new Ellipse();
            fireCircleContent.Children.Add(HomeStatusPulse);
            HomeStatusDot = new Ellipse();
            fireCircleContent.Children.Add(HomeStatusDot);
            HomeStatusSpinner = new TextBlock { Text = "⟳", RenderTransform = new RotateTransform(), RenderTransformOrigin = new Point(0.5, 0.5), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            fireCircleContent.Children.Add(HomeStatusSpinner);
            HomeStatusCircle = new Border
            {
                BorderBrush = HomeStatusBorderBrush,
                BorderThickness = new Thickness(2),
                RenderTransform = HomeStatusCircleScale,
                RenderTransformOrigin = new Point(0.5, 0.5),
                Child = fireCircleContent
            };
            fireCardStack.Children.Add(HomeStatusCircle);

            HomeServerTitleText = new TextBlock();
            fireCardStack.Children.Add(HomeServerTitleText);
            var fireStatusLine = new StackPanel { Orientation = Orientation.Horizontal };
            HomeStatusMiniDot = new Ellipse();
            fireStatusLine.Children.Add(HomeStatusMiniDot);
            HomeServerStatusText = new TextBlock();
            fireStatusLine.Children.Add(HomeServerStatusText);
            fireCardStack.Children.Add(fireStatusLine);

            HomeVpnOrangeButton = new Button { Content = "اتصال" };
            HomeVpnOrangeButton.Click += VpnLinuxButton_Click;
            fireCardStack.Children.Add(HomeVpnOrangeButton);
            HomeVpnDisconnectButton = new Button { Content = "قطع اتصال" };
            HomeVpnDisconnectButton.Click += VpnDisconnectButton_Click;
            fireCardStack.Children.Add(HomeVpnDisconnectButton);

            // Connection info
            var connectionStack = new StackPanel();
            HomeConnectionInfoGrid = new Border { Child = connectionStack };
            homeStack.Children.Add(HomeConnectionInfoGrid);
            HomeVpnIpText = new TextBlock();
            connectionStack.Children.Add(HomeVpnIpText);
            HomeVpnRttText = new TextBlock();
            connectionStack.Children.Add(HomeVpnRttText);
            var homeSignals = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            HomeSignal1 = new Rectangle();
            homeSignals.Children.Add(HomeSignal1);
            HomeSignal2 = new Rectangle();
            homeSignals.Children.Add(HomeSignal2);
            HomeSignal3 = new Rectangle();
            homeSignals.Children.Add(HomeSignal3);
            HomeSignal4 = new Rectangle();
            homeSignals.Children.Add(HomeSignal4);
            connectionStack.Children.Add(homeSignals);
            HomeLatencySparkline = new Canvas();
            connectionStack.Children.Add(HomeLatencySparkline);
            HomeVpnServerText = new TextBlock();
            connectionStack.Children.Add(HomeVpnServerText);

            GameCountText = new TextBlock();
            homeStack.Children.Add(GameCountText);
            GamesPanel = new WrapPanel();
            homeStack.Children.Add(GamesPanel);

            // Games page
            GamesPagePanel = new Grid { Visibility = Visibility.Collapsed };
            GamesPagePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GamesPagePanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            contentGrid.Children.Add(GamesPagePanel);

            var gamesToolbar = new StackPanel { Orientation = Orientation.Horizontal };
            GamesPagePanel.Children.Add(gamesToolbar);
            var addGameButton = new Button { Content = "افزودن بازی" };
            addGameButton.Click += AddGameButton_Click;
            gamesToolbar.Children.Add(addGameButton);
            var gameCatalogButton = new Button { Content = "کاتالوگ بازی‌ها" };
            gameCatalogButton.Click += OpenGameCatalogButton_Click;
            gamesToolbar.Children.Add(gameCatalogButton);
            var roomsButton = new Button { Content = "اتاق‌ها" };
            roomsButton.Click += OpenRoomsButton_Click;
            gamesToolbar.Children.Add(roomsButton);
            var recentPlayersButton = new Button { Content = "بازیکنان اخیر" };
            recentPlayersButton.Click += OpenRecentPlayersButton_Click;
            gamesToolbar.Children.Add(recentPlayersButton);
            var activityFeedButton = new Button { Content = "فعالیت دوستان" };
            activityFeedButton.Click += OpenActivityFeedButton_Click;
            gamesToolbar.Children.Add(activityFeedButton);

            GamesPagePanel_Wrap = new WrapPanel();
            var gamesScroll = new ScrollViewer { Content = GamesPagePanel_Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(gamesScroll, 1);
            GamesPagePanel.Children.Add(gamesScroll);

            // Mini game page
            MiniGamePagePanel = new Grid { Visibility = Visibility.Collapsed };
            MiniGamePagePanel.IsVisibleChanged += MiniGamePagePanel_IsVisibleChanged;
            contentGrid.Children.Add(MiniGamePagePanel);

            GameCanvas = new Canvas { ClipToBounds = true };
            GameCanvas.SizeChanged += GameCanvas_SizeChanged;
            MiniGamePagePanel.Children.Add(GameCanvas);

            var miniGameHud = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            MiniGamePagePanel.Children.Add(miniGameHud);
            MiniGameTimeText = new TextBlock();
            miniGameHud.Children.Add(MiniGameTimeText);
            MiniGameScoreText = new TextBlock();
            miniGameHud.Children.Add(MiniGameScoreText);
            MiniGameComboText = new TextBlock();
            miniGameHud.Children.Add(MiniGameComboText);
            MiniGameHighScoreText = new TextBlock();
            miniGameHud.Children.Add(MiniGameHighScoreText);
            MiniGameResetButton = new Button { Content = "شروع دوباره" };
            MiniGameResetButton.Click += MiniGameResetButton_Click;
            miniGameHud.Children.Add(MiniGameResetButton);
            OnlineMiniGameButton = new Button { Content = "بازی آنلاین" };
            OnlineMiniGameButton.Click += OnlineMiniGameButton_Click;
            miniGameHud.Children.Add(OnlineMiniGameButton);

            MiniGameHintText = new TextBlock { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center };
            MiniGamePagePanel.Children.Add(MiniGameHintText);

            EndGameOverlay = new Grid { Visibility = Visibility.Collapsed };
            MiniGamePagePanel.Children.Add(EndGameOverlay);
            var endGameStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            EndGameOverlay.Children.Add(endGameStack);
            EndGameScoreText = new TextBlock();
            endGameStack.Children.Add(EndGameScoreText);
            EndGameRecordText = new TextBlock();
            endGameStack.Children.Add(EndGameRecordText);
            EndGameStatsText = new TextBlock();
            endGameStack.Children.Add(EndGameStatsText);
            EndGameRestartButton = new Button { Content = "دوباره" };
            EndGameRestartButton.Click += EndGameRestartButton_Click;
            endGameStack.Children.Add(EndGameRestartButton);

            // Server page
            var serverPage = new StackPanel { Visibility = Visibility.Collapsed };
            contentGrid.Children.Add(serverPage);
            CurrentVpnIpText = new TextBlock();
            serverPage.Children.Add(CurrentVpnIpText);
            CurrentVpnRttText = new TextBlock();
            serverPage.Children.Add(CurrentVpnRttText);
            ServerPage_IpText = new TextBlock();
            serverPage.Children.Add(ServerPage_IpText);
            ServerPage_RttText = new TextBlock();
            serverPage.Children.Add(ServerPage_RttText);
            var serverSignals = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            ServerSignal1 = new Rectangle();
            serverSignals.Children.Add(ServerSignal1);
            ServerSignal2 = new Rectangle();
            serverSignals.Children.Add(ServerSignal2);
            ServerSignal3 = new Rectangle();
            serverSignals.Children.Add(ServerSignal3);
            ServerSignal4 = new Rectangle();
            serverSignals.Children.Add(ServerSignal4);
            serverPage.Children.Add(serverSignals);
            VpnDisconnectButton = new Button { Content = "قطع اتصال" };
            VpnDisconnectButton.Click += VpnDisconnectButton_Click;
            serverPage.Children.Add(VpnDisconnectButton);
            VpnLinuxButton = new Button { Content = "سرور آتشین" };
            VpnLinuxButton.Click += VpnLinuxButton_Click;
            serverPage.Children.Add(VpnLinuxButton);
            VpnMicrosoftButton = new Button { Content = "سرور یخی" };
            VpnMicrosoftButton.Click += VpnMicrosoftButton_Click;
            serverPage.Children.Add(VpnMicrosoftButton);

            // Edge glow
            EdgeGlowBrush = new SolidColorBrush();
            EdgeGlowEffect = new DropShadowEffect { ShadowDepth = 0 };
            EdgeGlowRing = new Border
            {
                BorderBrush = EdgeGlowBrush,
                BorderThickness = new Thickness(2),
                Effect = EdgeGlowEffect,
                IsHitTestVisible = false
            };
            RootGrid.Children.Add(EdgeGlowRing);

            // Splash
            SplashOverlay = new Grid();
            RootGrid.Children.Add(SplashOverlay);
            var splashStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            SplashOverlay.Children.Add(splashStack);
            LogoGradientBrush = new LinearGradientBrush();
            splashStack.Children.Add(new TextBlock { Foreground = LogoGradientBrush });
            SplashProgressTransform = new TranslateTransform();
            SplashProgressBar = new Border { RenderTransform = SplashProgressTransform };
            splashStack.Children.Add(new Border { ClipToBounds = true, Child = SplashProgressBar });
            SplashParticleCanvas = new Canvas { IsHitTestVisible = false };
            SplashOverlay.Children.Add(SplashParticleCanvas);
        }

        /// <summary>
        /// Shows one page of the content cell and marks its nav button. Hidden panels raise no
        /// Unloaded, so leaving the mini-game or Shahnameh stops them here.
        /// </summary>
        private void ShowPage(string page)
        {
            try
            {
                // The old page is read before _currentPage is replaced, so the two checks below
                // compare the old page with the new one.
                var leaving = _currentPage;
                _currentPage = page;
                // Choosing the page already shown does not stop it first. MiniGame is started
                // again further down, and Shahnameh is restarted by ShowShahnamehPage.
                if (leaving == "MiniGame" && page != "MiniGame") StopMiniGame();
                if (leaving == "Shahnameh" && page != "Shahnameh") _shahnamehPanel?.StopGame();

                // The lazily created panels may still be null and are skipped.
                foreach (var panel in new UIElement?[] { HomePagePanel, GamesPagePanel, MiniGamePagePanel, _shahnamehPanel, _pahlevananPanel })
                {
                    if (panel != null) panel.Visibility = Visibility.Collapsed;
                }

                // Pairs each page name with its nav button: the matching button gets the Tag
                // "Active" and the rest get null. The support and about buttons are not in this
                // list, so their Tags are never touched.
                var navButtons = new[]
                {
                    ("Home", NavHomeButton), ("Games", NavGamesButton), ("MiniGame", NavMiniGameButton),
                    ("Shahnameh", NavShahnamehButton), ("Pahlevanan", NavPahlevananButton),
                };
                foreach (var (name, button) in navButtons)
                {
                    if (button != null) button.Tag = name == page ? "Active" : null;
                }

                (PageTitleText.Text, PageSubtitleText.Text) = page switch
                {
                    "Games" => ("بازی‌ها", "کتابخانه بازی‌های شما"),
                    "MiniGame" => ("آرش کمانگیر", "نشانه بگیر و رها کن"),
                    "Shahnameh" => ("پهلوانان شاهنامه", "نبرد پهلوانان"),
                    "Pahlevanan" => ("دفاع پهلوانان", "از دژ دفاع کن"),
                    _ => ("خانه", "اتصال به سرور و بازی‌های شما"),
                };

                // Shahnameh and Pahlevanan go through their own methods, which also create their
                // panels on first use. An unknown page name falls to the home page.
                switch (page)
                {
                    case "Games":
                        GamesPagePanel.Visibility = Visibility.Visible;
                        break;
                    case "MiniGame":
                        MiniGamePagePanel.Visibility = Visibility.Visible;
                        StartMiniGame();
                        break;
                    case "Shahnameh":
                        ShowShahnamehPage();
                        break;
                    case "Pahlevanan":
                        ShowPahlevananPage();
                        break;
                    default:
                        HomePagePanel.Visibility = Visibility.Visible;
                        break;
                }

                // Runs for every page once it is shown, the home page included.
                PlayNavIconAnimation(page);
            }
            catch (Exception ex)
            {
                // The failure is only logged. _currentPage already holds the new name, even if
                // that page never appeared.
                AppLogger.Error($"ShowPage failed. Page='{page}'", "UI", ex);
            }
        }

        /// <summary>
        /// Hides the other pages, then shows the Pahlevanan panel in the same content cell. Any
        /// failure is logged and shown to the user rather than thrown.
        /// </summary>
        private void ShowPahlevananPage()
        {
            try
            {
                // When called from ShowPage, these hides and Tag resets repeat work already done
                // there.
                if (HomePagePanel != null) HomePagePanel.Visibility = Visibility.Collapsed;
                if (GamesPagePanel != null) GamesPagePanel.Visibility = Visibility.Collapsed;
                if (MiniGamePagePanel != null) MiniGamePagePanel.Visibility = Visibility.Collapsed;
                if (_shahnamehPanel != null) _shahnamehPanel.Visibility = Visibility.Collapsed;

                // Clears the Tag on all four nav buttons, the Shahnameh button included.
                if (NavHomeButton != null) NavHomeButton.Tag = null;
                if (NavGamesButton != null) NavGamesButton.Tag = null;
                if (NavMiniGameButton != null) NavMiniGameButton.Tag = null;
                if (NavShahnamehButton != null) NavShahnamehButton.Tag = null;

                // Returns early with only a warning, leaving every page hidden.
                var contentGrid = FindContentGrid();
                if (contentGrid == null) { AppLogger.Warning("[PAHLEVANAN] Content grid not found", "UI"); return; }

                // Created once on first use and added to the content grid. Later calls reuse it,
                // so its state persists between visits.
                if (_pahlevananPanel == null)
                {
                    // Added last to the content grid, so it draws over the other pages in that
                    // cell, though only one is visible at a time.
                    _pahlevananPanel = new PahlevanGamePanel();
                    contentGrid.Children.Add(_pahlevananPanel);
                }
                _pahlevananPanel.Visibility = Visibility.Visible;
                AppLogger.Info("[PAHLEVANAN] Page shown", "UI");
            }
            catch (Exception ex)
            {
                AppLogger.Error("[PAHLEVANAN] ShowPage failed: " + ex.Message, "UI", ex);
                // The exception text is shown to the user as part of the message.
                MessageBox.Show("خطا در باز کردن دفاع پهلوانان: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as the Pahlevanan page, but it clears only three nav Tags.
        /// </summary>
        private void ShowShahnamehPage()
        {
            try
            {
                if (HomePagePanel != null) HomePagePanel.Visibility = Visibility.Collapsed;
                if (GamesPagePanel != null) GamesPagePanel.Visibility = Visibility.Collapsed;
                if (MiniGamePagePanel != null) MiniGamePagePanel.Visibility = Visibility.Collapsed;
                // The counterpart of ShowPahlevananPage: here the Pahlevanan panel is hidden
                // instead of the Shahnameh one.
                if (_pahlevananPanel != null) _pahlevananPanel.Visibility = Visibility.Collapsed;

                // The Shahnameh button's own Tag is left as it was. When ShowPage calls this
                // method, ShowPage has already set that Tag to "Active".
                if (NavHomeButton != null) NavHomeButton.Tag = null;
                if (NavGamesButton != null) NavGamesButton.Tag = null;
                if (NavMiniGameButton != null) NavMiniGameButton.Tag = null;

                var contentGrid = FindContentGrid();
                if (contentGrid == null) { AppLogger.Warning("[SHAHNAMEH] Content grid not found", "UI"); return; }

                // Created once and then reused; the panel stays in the content grid.
                if (_shahnamehPanel == null)
                {
                    _shahnamehPanel = new ShahnamehGamePanel();
                    contentGrid.Children.Add(_shahnamehPanel);
                }
                _shahnamehPanel.Visibility = Visibility.Visible;
                // Runs on every show, not only when the panel is created.
                _shahnamehPanel.StartGame();
                AppLogger.Info("[SHAHNAMEH] Page shown", "UI");
            }
            catch (Exception ex)
            {
                AppLogger.Error("[SHAHNAMEH] ShowPage failed: " + ex.Message, "UI", ex);
                MessageBox.Show("خطا در باز کردن پهلوانان شاهنامه: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Finds the Grid that hosts the pages. The direct path uses HomePagePanel's parent. The
        /// fallback searches only two levels below RootGrid, matching the layout grid that holds
        /// the content grid. If HomePagePanel is null or sits deeper, both paths yield null.
        /// </summary>
        private Grid FindContentGrid()
        {
            // The normal case: InitializeComponent adds HomePagePanel straight into the content
            // grid, so its parent is that grid.
            var contentGrid = HomePagePanel?.Parent as Grid;
            if (contentGrid != null) return contentGrid;
            // Only reached if HomePagePanel is null or its parent is not a Grid.
            if (RootGrid == null) return null;
            foreach (var child in RootGrid.Children)
            {
                if (child is not Grid container) continue;
                foreach (var sub in container.Children)
                {
                    if (sub is not Grid grid) continue;
                    // Contains compares by reference, so only the exact HomePagePanel instance
                    // matches.
                    if (grid.Children.Contains(HomePagePanel)) return grid;
                }
            }
            return null;
        }

        /// <summary>
        /// A particle of the theme background. Phase and WobbleAmp give the side-to-side sway.
        /// </summary>
        private sealed class EnvParticle
        {
            public Ellipse Shape;
            public double VX;
            public double VY;
            public double Phase;
            public double WobbleAmp;
        }

        private class GameParticle
        {
            /// <summary>
            /// Typed as FrameworkElement rather than Ellipse, so any element can act as this
            /// particle's visual.
            /// </summary>
            public FrameworkElement Shape;
            public Vector Velocity;
            public ParticleType Type;
            public double Radius;
            public double RotationSpeed;
            public double CurrentRotation;
        }

        /// <summary>
        /// Id defaults to empty so it is never null.
        /// </summary>
        private sealed class OnlineParticle
        {
            public FrameworkElement View;
            public double Radius;
            public Point Position;
            public Vector Velocity;
            public string Id = "";
        }

        /// <summary>
        /// Defaults of speed 1 and size 2 apply until they are set.
        /// </summary>
        private class WindDust
        {
            public Ellipse Shape;
            public double Speed = 1;
            public double Size = 2;
        }
    }
}
