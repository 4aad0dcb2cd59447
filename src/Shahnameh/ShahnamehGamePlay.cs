/*
 * Runs one arcade match: the player sits at the bottom centre of GameCanvas and clicks to fire
 * upward at falling meteors, and Earth loses HP when a meteor lands. The match is won by
 * outlasting five 20-second waves and lost at zero HP once the single revival is spent. A 16 ms
 * DispatcherTimer drives GameLoop_Tick, which spawns, moves, collides and redraws in a fixed
 * order. Meteors, projectiles and power-ups sit in lists whose entries each own a shape on
 * GameCanvas. Timed effects are UTC deadlines that resuming from pause pushes forward. EndGame
 * stops the timer, saves the profile and shows the overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;
using GalmeLin.APP.Shahnameh.Engine;
using GalmeLin.APP.Shahnameh.Models;
using GalmeLin.APP.Shahnameh.UI;

namespace GalmeLin.APP.Shahnameh
{
    public partial class ShahnamehGamePlay : UserControl
    {
        /// <summary>
        /// _cfg supplies the per-character tuning (shot cooldown, spread, projectile size and
        /// speed, pierce, ability cooldown) read throughout; _profile is loaded once here and
        /// written back only by EndGame.
        /// </summary>
        private readonly ShahnamehCharacter _character;
        private readonly ShahnamehCharacterConfig _cfg;
        private readonly ShahnamehPlayerProfile _profile;

        // ── Game state ──
        private readonly Random _rng = new();
        /// <summary>
        /// Every entry in these lists owns a shape on GameCanvas, so removal always pairs RemoveAt
        /// with Children.Remove; the update loops walk backwards so that removing index i does not
        /// skip the entry that would slide into it.
        /// </summary>
        private readonly List<ShahnamehMeteor> _meteors = new();
        private readonly List<ShahnamehProjectile> _projectiles = new();
        /// <summary>
        /// Runs on the UI thread, so every tick may touch WPF elements directly without locking.
        /// </summary>
        private readonly DispatcherTimer _gameTimer;
        /// <summary>
        /// Holds the player's grid once CreatePlayerVisual has built it; StartGame clears
        /// GameCanvas and then rebuilds it.
        /// </summary>
        private FrameworkElement? _playerVisual;
        /// <summary>
        /// Stays at (0,0) until CreatePlayerVisual finds a laid-out canvas; shots, beams,
        /// explosions and power-up pickup are all measured from this point.
        /// </summary>
        private Point _playerPos;

        private const double EarthHpMax = 100.0;
        /// <summary>
        /// Heals cap it at EarthHpMax with Math.Min; it can drop below zero for a moment inside
        /// ApplyDamage before the revival or EndGame handles it.
        /// </summary>
        private double _earthHp = EarthHpMax;
        /// <summary>
        /// Raised only through AddScore, which also refreshes the HUD.
        /// </summary>
        private int _score;
        private int _meteorsDestroyed;
        /// <summary>
        /// Runs from 1 to TotalWaves; UpdateWave ends the match with a win instead of going past
        /// TotalWaves.
        /// </summary>
        private int _currentWave = 1;
        /// <summary>
        /// Five waves of 20 s give a 100 s match if Earth survives.
        /// </summary>
        private const int TotalWaves = 5;
        private const double WaveDurationSeconds = 20.0;
        private DateTime _gameStartTime;
        /// <summary>
        /// UpdateWave and UpdateTimerLabel both measure the current wave from this instant;
        /// resuming from pause shifts it forward by the paused time.
        /// </summary>
        private DateTime _waveStartTime;
        /// <summary>
        /// Frame clock used only to work out dt between ticks.
        /// </summary>
        private DateTime _lastFrameTime;
        /// <summary>
        /// MinValue means the first click passes the cooldown check and the first spawn check fires
        /// at once.
        /// </summary>
        private DateTime _lastShotTime = DateTime.MinValue;
        private DateTime _lastSpawnTime = DateTime.MinValue;
        private bool _isGameOver;
        private bool _isPaused;
        /// <summary>
        /// Set when pausing; the resume branch of PauseButton_Click uses it to measure how long the
        /// pause lasted.
        /// </summary>
        private DateTime _pausedAt;
        /// <summary>
        /// Allows one automatic restore to 50 HP; collecting a Simorgh feather power-up grants it
        /// again.
        /// </summary>
        private bool _hasRevival = true;
        /// <summary>
        /// Keeps TrySpawnMeteor from summoning a second boss in the same wave; UpdateWave clears it
        /// when a new wave starts.
        /// </summary>
        private bool _bossSpawnedThisWave;
        /// <summary>
        /// Pixel width of the HP bar fill at full HP; UpdateHud scales it by the HP fraction.
        /// </summary>
        private const double EarthHpBarWidth = 300.0;

        // ── Power-up state ──
        private readonly List<ShahnamehPowerUp> _powerUps = new();
        /// <summary>
        /// Null means no boost is running. The Kaveh and Jamshid abilities also set it, so they
        /// share the power-up panel and expiry logic with collected power-ups.
        /// </summary>
        private PowerUpType? _activePowerUp;
        /// <summary>
        /// UpdatePowerUpActive clears the boost once the current time reaches this deadline.
        /// </summary>
        private DateTime _powerUpEndTime = DateTime.MinValue;
        /// <summary>
        /// Read by CreateProjectile when each shot is made, so changing it does not alter
        /// projectiles already in flight.
        /// </summary>
        private double _damageMultiplier = 1.0;
        /// <summary>
        /// Gates TrySpawnPowerUp to one roll every 8 s.
        /// </summary>
        private DateTime _lastPowerUpSpawnTime = DateTime.MinValue;

        // ── Power-up drop state ──
        private DateTime _lastPowerUpDropTime = DateTime.MinValue;

        // ── Combo state ──
        private int _comboCount;
        /// <summary>
        /// Time of the last meteor kill; UpdateCombo drops the combo once more than
        /// ComboTimeoutSeconds pass without another.
        /// </summary>
        private DateTime _lastHitTime = DateTime.MinValue;
        /// <summary>
        /// After this instant UpdateCombo hides the combo text; ShowComboDisplay sets it 1.5 s
        /// ahead.
        /// </summary>
        private DateTime _comboDisplayEndTime = DateTime.MinValue;
        private const double ComboTimeoutSeconds = 3.0;
        private int _maxCombo;

        // ── Arena helpers ──
        private DateTime _lastShootingStarTime = DateTime.MinValue;

        // ── Ability state ──
        private DateTime _abilityCooldownEnd = DateTime.MinValue;
        /// <summary>
        /// ApplyDamage ignores all Earth damage while the current time is before this deadline.
        /// </summary>
        private DateTime _invulnerableUntil = DateTime.MinValue;
        /// <summary>
        /// While the current time is before this deadline, UpdateMeteors halves dt for every meteor
        /// and boss.
        /// </summary>
        private DateTime _slowMeteorsUntil = DateTime.MinValue;

        /// <summary>
        /// Raised only by the exit and back buttons; EndGame shows the overlay but does not raise
        /// this event.
        /// </summary>
        public event Action<ShahnamehGameResult>? GameEnded;

        /// <summary>
        /// Sets up the timer and the lifecycle hooks only; no match runs until Loaded calls
        /// StartGame.
        /// </summary>
        public ShahnamehGamePlay(ShahnamehCharacter character)
        {
            InitializeComponent();
            _character = character;
            _cfg = ShahnamehCharacterRegistry.Get(character);
            _profile = ShahnamehPlayerProfile.Load();

            // 16 ms gives roughly 60 ticks per second; the real gap between ticks varies, which is
            // why GameLoop_Tick measures dt itself.
            _gameTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _gameTimer.Tick += GameLoop_Tick;

            // Each Loaded event starts a fresh match and each Unloaded stops the timer and clears
            // the canvases.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            StartGame();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopGame();
        }

        /// <summary>
        /// Also used by the restart button. It resets every counter, list and deadline, rebuilds
        /// the arena and the player, and starts the timer last. An exception is logged and
        /// swallowed, which can leave the timer stopped.
        /// </summary>
        public void StartGame()
        {
            try
            {
                _isGameOver = false;
                _isPaused = false;
                _earthHp = EarthHpMax;
                _score = 0;
                _meteorsDestroyed = 0;
                _currentWave = 1;
                _hasRevival = true;
                _bossSpawnedThisWave = false;
                // Clearing the lists here and the canvas below keeps each list in step with the
                // shapes on screen.
                _meteors.Clear();
                _projectiles.Clear();
                _powerUps.Clear();
                _comboCount = _maxCombo = 0;
                // The first tick ends a boost left from the last match and hides its panel.
                _powerUpEndTime = _abilityCooldownEnd = _invulnerableUntil = _slowMeteorsUntil = DateTime.MinValue;
                // This also removes the player visual and any boss labels, so CreatePlayerVisual
                // below has to build the player again.
                GameCanvas.Children.Clear();

                // Render arena background
                CreateArena();

                // Hides the result overlay left by a previous EndGame when the match restarts.
                GameOverOverlay.Visibility = Visibility.Collapsed;

                // All three clocks start from the same instant, so the first dt is about zero and
                // wave 1 gets its full 20 s.
                _gameStartTime = DateTime.UtcNow;
                _waveStartTime = _gameStartTime;
                _lastFrameTime = _gameStartTime;
                // MinValue makes the first tick spawn a meteor straight away.
                _lastSpawnTime = DateTime.MinValue;
                _lastShotTime = DateTime.MinValue;

                // Can defer itself until layout; until then _playerPos stays at (0,0).
                CreatePlayerVisual();
                UpdateHud();
                UpdateWaveLabel();

                // Setup ability panel
                if (AbilityNameText != null)
                    AbilityNameText.Text = _cfg.AbilityNameFa;
                if (AbilityEmojiText != null)
                    AbilityEmojiText.Text = _cfg.AbilityEmoji;

                // Started only after all state is reset, so the first tick never sees values left
                // from a previous match.
                _gameTimer.Start();

                AppLogger.Info($"[SHAHNAMEH-PLAY] Started with {_cfg.NameFa}", "GAME");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[SHAHNAMEH-PLAY] StartGame failed: {ex.Message}", "GAME", ex);
            }
        }

        /// <summary>
        /// Stops the loop and clears both canvases; the power-up list is left for StartGame to
        /// clear.
        /// </summary>
        public void StopGame()
        {
            _gameTimer.Stop();
            _meteors.Clear();
            _projectiles.Clear();
            if (GameCanvas != null)
                GameCanvas.Children.Clear();
            if (ArenaCanvas != null)
                ArenaCanvas.Children.Clear();

            AppLogger.Info("[SHAHNAMEH-PLAY] Stopped", "GAME");
        }

        // ══════════════════════════════════════════════════════════════════
        // CREATE PLAYER VISUAL (the shooter at the bottom center)
        // ══════════════════════════════════════════════════════════════════
        private void CreatePlayerVisual()
        {
            // The canvas has no size before layout, so the method queues itself again at Loaded
            // priority and repeats until ActualWidth and ActualHeight are positive.
            if (GameCanvas.ActualWidth <= 0 || GameCanvas.ActualHeight <= 0)
            {
                Dispatcher.InvokeAsync(CreatePlayerVisual, DispatcherPriority.Loaded);
                return;
            }

            // Position at bottom center, just above earth bar
            _playerPos = new Point(GameCanvas.ActualWidth / 2, GameCanvas.ActualHeight - 90);

            // Build visual: a glowing emoji orb
            var grid = new Grid { Width = 70, Height = 70 };

            // Glow circle behind
            var glow = new Ellipse
            {
                Width = 64,
                Height = 64,
                Fill = new RadialGradientBrush(
                    Color.FromArgb(120, 251, 191, 36),
                    Color.FromArgb(0, 251, 191, 36)),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 0.9,
                    Color = Color.FromRgb(251, 191, 36)
                }
            };
            // Glow first, emoji second, so the emoji draws on top of the glow within the grid.
            grid.Children.Add(glow);

            // Emoji text
            var emojiText = new TextBlock
            {
                Text = _cfg.Emoji,
                FontSize = 48,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(emojiText);

            // Character name label below
            var nameText = new TextBlock
            {
                Text = _cfg.NameFa,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, -18)
            };
            // The negative bottom margin pushes the name 18 px below the 70 px grid.
            grid.Children.Add(nameText);

            // Position at player location
            Canvas.SetLeft(grid, _playerPos.X - 35);
            Canvas.SetTop(grid, _playerPos.Y - 35);
            // Z-index 50 keeps the player above projectiles (40), power-ups (30) and ordinary
            // meteors (20).
            Panel.SetZIndex(grid, 50);

            GameCanvas.Children.Add(grid);
            _playerVisual = grid;
        }

        // ══════════════════════════════════════════════════════════════════
        // INPUT — Click on canvas to shoot
        // ══════════════════════════════════════════════════════════════════
        private void GameCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks do nothing once the match has ended or while it is paused.
            if (_isGameOver || _isPaused) return;

            // Respect the character's shot cooldown
            if ((DateTime.UtcNow - _lastShotTime).TotalMilliseconds < _cfg.CooldownMs) return;

            var mouse = e.GetPosition(GameCanvas);
            // The aim vector runs from the player's centre to the click point, in canvas
            // coordinates.
            var dir = mouse - _playerPos;

            // Only shoot upward
            if (dir.Y > -10) return;

            ShootAt(dir);
            // The cooldown clock is set only after a shot is actually fired, so rejected clicks do
            // not reset it.
            _lastShotTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Fires ShotsPerAction projectiles fanned evenly around the aim direction. Each shot gets
        /// the same speed and plays one release sound.
        /// </summary>
        private void ShootAt(Vector baseDir)
        {
            baseDir.Normalize();

            // Clamped so a config of 0 or less still fires one shot.
            int shots = Math.Max(1, _cfg.ShotsPerAction);
            double spreadRad = _cfg.SpreadDegrees * Math.PI / 180.0;

            for (int i = 0; i < shots; i++)
            {
                Vector dir = baseDir;
                if (shots > 1)
                {
                    // Spread shots evenly across the spread angle
                    double offsetRad = (i - (shots - 1) / 2.0) * (spreadRad / Math.Max(1, shots - 1));
                    dir = RotateVector(baseDir, offsetRad);
                }

                // Velocity is in pixels per 1/60 s because UpdateProjectiles multiplies by dt·60;
                // at ProjectileSpeed 1 this is 8 px per frame, about 480 px/s.
                double speed = 8.0 * _cfg.ProjectileSpeed;
                CreateProjectile(_playerPos, new Vector(dir.X * speed, dir.Y * speed));
            }

            // Play sound
            try { GameSoundService.Play(GameSoundType.BowRelease); } catch { }
        }

        /// <summary>
        /// Standard 2D rotation; because WPF's y axis points down, a positive angle turns the
        /// vector clockwise on screen.
        /// </summary>
        private static Vector RotateVector(Vector v, double radians)
        {
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            return new Vector(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }

        /// <summary>
        /// Creates a glowing circle on GameCanvas and adds a matching list entry with its damage
        /// fixed at this moment.
        /// </summary>
        private void CreateProjectile(Point from, Vector velocity)
        {
            double radius = _cfg.ProjectileRadius;
            var color = GetCharacterColor(_character);

            var shape = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = new RadialGradientBrush(color, Darken(color, 0.5)),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 0,
                    Opacity = 0.9,
                    Color = color
                }
            };

            // The ellipse's top-left corner is offset by the radius so that its centre sits on the
            // spawn point used for hit tests.
            Canvas.SetLeft(shape, from.X - radius);
            Canvas.SetTop(shape, from.Y - radius);
            Panel.SetZIndex(shape, 40);
            GameCanvas.Children.Add(shape);

            // For example, DamageMultiplier 1.5 under a ×2 boost gives (int)(10·1.5·2) = 30; the
            // value is truncated, not rounded.
            int damage = (int)(10 * _cfg.DamageMultiplier * _damageMultiplier);

            // PierceRemaining counts the extra hits the projectile survives; at 0 the next hit
            // removes it.
            _projectiles.Add(new ShahnamehProjectile
            {
                Shape = shape,
                X = from.X,
                Y = from.Y,
                Vx = velocity.X,
                Vy = velocity.Y,
                Radius = radius,
                Damage = damage,
                PierceRemaining = _cfg.PierceCount
            });
        }

        /// <summary>
        /// Characters with no case here get the violet default.
        /// </summary>
        private static Color GetCharacterColor(ShahnamehCharacter c) => c switch
        {
            ShahnamehCharacter.Arash => Color.FromRgb(251, 191, 36),
            ShahnamehCharacter.Rostam => Color.FromRgb(249, 115, 22),
            ShahnamehCharacter.Kiumars => Color.FromRgb(148, 163, 184),
            ShahnamehCharacter.Esfandiar => Color.FromRgb(167, 243, 208),
            ShahnamehCharacter.Bahram => Color.FromRgb(239, 68, 68),
            ShahnamehCharacter.Siavash => Color.FromRgb(186, 230, 253),
            _ => Color.FromRgb(196, 181, 253)
        };

        /// <summary>
        /// Scales each channel and truncates; (251,191,36) at 0.5 becomes (125,95,18). Used for the
        /// dark outer stop of the projectile gradient.
        /// </summary>
        private static Color Darken(Color c, double factor) => Color.FromRgb(
            (byte)(c.R * factor), (byte)(c.G * factor), (byte)(c.B * factor));

        // ══════════════════════════════════════════════════════════════════
        // GAME LOOP — 60fps tick
        // ══════════════════════════════════════════════════════════════════
        private void GameLoop_Tick(object? sender, EventArgs e)
        {
            // Runs the whole frame inside one try so a failure in any step skips the rest of that
            // frame but not later frames.
            try
            {
                // While paused the timer keeps ticking but returns here without touching
                // _lastFrameTime, so the first tick after resuming measures the whole pause as dt.
                if (_isGameOver || _isPaused) return;

                var now = DateTime.UtcNow;
                double dt = (now - _lastFrameTime).TotalSeconds;
                _lastFrameTime = now;
                // Caps each step at 0.1 s: a 250 ms stall or the tick after a pause advances
                // objects only 0.1 s, so nothing jumps through a collision.
                if (dt > 0.1) dt = 0.1;

                // Waves advance first; if UpdateWave ends the match, the remaining steps of this
                // tick still run and only later ticks are stopped by _isGameOver.
                UpdateWave(now);
                TrySpawnMeteor(now);
                TrySpawnPowerUp(now);
                // Meteors and projectiles both move before CheckCollisions, so hits are tested on
                // this frame's positions.
                UpdateMeteors(dt);
                UpdatePowerUps(dt);
                UpdateProjectiles(dt);
                CheckCollisions();
                CheckPowerUpCollection();
                UpdatePowerUpActive(now);
                UpdateCombo(now);
                UpdateAbilityUI();
                UpdateTimerLabel(now);
                UpdateShootingStars(now);
            }
            catch (Exception ex)
            {
                // Logged as a warning only; the timer keeps running and the next tick tries again.
                AppLogger.Warning($"[SHAHNAMEH-PLAY] Tick error: {ex.Message}", "GAME");
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // WAVES — 20s each, total 100s, then victory
        // ══════════════════════════════════════════════════════════════════
        private void UpdateWave(DateTime now)
        {
            // Checks the wave clock and either starts the next wave or, after the last one, ends
            // the match as a win.
            double waveElapsed = (now - _waveStartTime).TotalSeconds;
            if (waveElapsed >= WaveDurationSeconds)
            {
                if (_currentWave >= TotalWaves)
                {
                    // Reached when wave 5 has run its 20 s; EndGame's own guard makes a repeat
                    // call harmless.
                    EndGame(victory: true);
                    return;
                }
                _currentWave++;
                // The new wave is timed from this tick, so any tick lateness is not carried into
                // the next wave.
                _waveStartTime = now;
                _bossSpawnedThisWave = false;
                UpdateWaveLabel();
                AppLogger.Info($"[SHAHNAMEH-PLAY] Wave {_currentWave}", "GAME");
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // METEOR SPAWNING
        // ══════════════════════════════════════════════════════════════════
        private void TrySpawnMeteor(DateTime now)
        {
            // Difficulty: spawn interval decreases with wave
            double intervalSec = GetSpawnInterval();
            // The first call after StartGame always passes because _lastSpawnTime starts at
            // MinValue.
            if ((now - _lastSpawnTime).TotalSeconds < intervalSec) return;
            _lastSpawnTime = now;

            // Boss waves: spawn boss once at the start
            if (IsBossWave() && !_bossSpawnedThisWave)
            {
                // The boss takes the wave's first spawn slot, and the return means no ordinary
                // meteor appears in that slot; later slots in the wave spawn ordinary meteors
                // alongside the boss.
                SpawnBoss();
                _bossSpawnedThisWave = true;
                ShowBossWarning();
                return;
            }

            // Normal spawn — type may bump up later in the round
            double roll = _rng.NextDouble();
            // Rolls below 0.10 give Golden; from wave 3, rolls from 0.10 up to 0.18 give Large. So
            // waves 1–2 are 10% Golden and 90% Normal, and later waves are 10% Golden, 8% Large
            // and 82% Normal.
            MeteorType type = MeteorType.Normal;
            if (roll < 0.10) type = MeteorType.Golden;
            else if (roll < 0.18 && _currentWave >= 3) type = MeteorType.Large;

            SpawnMeteor(type);
        }

        /// <summary>
        /// TrySpawnMeteor asks this to decide whether to spawn a boss once in the current wave.
        /// </summary>
        private bool IsBossWave() =>
            _currentWave == 5 || _currentWave == 10 || _currentWave == 15 || _currentWave == 20;

        /// <summary>
        /// Seconds between spawns per wave; waves 1–4 go from 2.5 down to 1.8, and wave 5 returns
        /// to 2.0.
        /// </summary>
        private double GetSpawnInterval() => _currentWave switch
        {
            1 => 2.5, 2 => 2.2, 3 => 2.0, 4 => 1.8, 5 => 2.0, // Boss wave slower to give boss space
            6 => 1.8, 7 => 1.6, 8 => 1.5, 9 => 1.3, 10 => 1.5, // Boss wave
            _ => 2.0
        };

        /// <summary>
        /// Builds one falling meteor of the given type at a random x above the top edge. Its size,
        /// HP, Earth damage, score and colours are chosen from the type.
        /// </summary>
        private void SpawnMeteor(MeteorType type)
        {
            // Without a laid-out width no x position can be chosen, so the spawn is dropped.
            if (GameCanvas.ActualWidth <= 0) return;

            // Normal: 15 px, 1 HP, 10 Earth damage, 10 points. Golden: 18 px, 1 HP, 15 damage, 50
            // points. Large: 25 px, 3 HP, 20 damage, 30 points.
            double radius = type switch
            {
                MeteorType.Golden => 18,
                MeteorType.Large => 25,
                MeteorType.Boss => 42,
                _ => 15
            };
            int hp = type switch
            {
                MeteorType.Golden => 1,
                MeteorType.Large => 3,
                MeteorType.Boss => 25,
                _ => 1
            };
            int dmg = type switch
            {
                MeteorType.Golden => 15,
                MeteorType.Large => 20,
                MeteorType.Boss => 30,
                _ => 10
            };
            int scoreValue = type switch
            {
                MeteorType.Golden => 50,
                MeteorType.Large => 30,
                MeteorType.Boss => 200,
                _ => 10
            };

            Color color;
            Brush gradient;
            switch (type)
            {
                case MeteorType.Golden:
                    color = Color.FromRgb(251, 191, 36);
                    gradient = new RadialGradientBrush(
                        Color.FromRgb(255, 224, 123), Color.FromRgb(180, 83, 9));
                    break;
                case MeteorType.Large:
                    color = Color.FromRgb(239, 68, 68);
                    gradient = new RadialGradientBrush(
                        Color.FromRgb(239, 68, 68), Color.FromRgb(92, 15, 15));
                    break;
                case MeteorType.Boss:
                    color = Color.FromRgb(139, 92, 246);  // violet
                    gradient = new RadialGradientBrush(
                        Color.FromRgb(196, 181, 253), Color.FromRgb(76, 29, 149));
                    break;
                default:
                    color = Color.FromRgb(249, 115, 22);
                    gradient = new RadialGradientBrush(
                        Color.FromRgb(251, 191, 36), Color.FromRgb(124, 45, 18));
                    break;
            }

            // Keeps the centre at least radius + 20 px from either side; on an 800 px canvas a 15
            // px meteor lands between x = 35 and x = 765.
            double x = radius + 20 + _rng.NextDouble() * (GameCanvas.ActualWidth - radius * 2 - 40);
            // Base speed rises 8 px/s per wave and is scaled by a random factor from 0.9 to 1.1;
            // in wave 3 that is 84 px/s, giving about 75.6 to 92.4 px/s.
            double fallSpeed = (60 + _currentWave * 8) * (0.9 + _rng.NextDouble() * 0.2);
            // Horizontal drift of up to ±10 px/s, which UpdateMeteors bounces off the side walls.
            double hSpeed = (_rng.NextDouble() - 0.5) * 20;

            var shape = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = gradient,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 20,
                    ShadowDepth = 0,
                    Opacity = 0.9,
                    Color = color
                }
            };

            Canvas.SetLeft(shape, x - radius);
            // The shape's top is set to −2·radius, matching the logical centre Y = −radius below,
            // so the meteor starts just out of view.
            Canvas.SetTop(shape, -radius * 2);
            Panel.SetZIndex(shape, 20);
            GameCanvas.Children.Add(shape);

            var meteor = new ShahnamehMeteor
            {
                Shape = shape,
                Type = type,
                X = x,
                Y = -radius,
                Vx = hSpeed,
                Vy = fallSpeed,
                Radius = radius,
                Hp = hp,
                Damage = dmg,
                ScoreValue = scoreValue,
                RotationSpeed = (_rng.NextDouble() - 0.5) * 90
            };

            // From here UpdateMeteors moves it and CheckCollisions can hit it.
            _meteors.Add(meteor);
        }

        /// <summary>
        /// Moves every non-boss meteor by its velocity, bounces it off the side walls and lands it
        /// at the bottom. Living bosses go to UpdateBoss.
        /// </summary>
        private void UpdateMeteors(double dt)
        {
            // Clean up boss label textblocks whose meteor is gone
            CleanupBossLabels();
            // Jamshid's ability: meteors and bosses move at half speed until it ends.
            if (DateTime.UtcNow < _slowMeteorsUntil) dt *= 0.5;

            // Walks backwards because landed meteors are removed in place.
            for (int i = _meteors.Count - 1; i >= 0; i--)
            {
                var m = _meteors[i];

                // Boss AI (only when boss is alive)
                if (m.Type == MeteorType.Boss && m.BossKind != BossType.None)
                {
                    // Bosses do not fall; a boss whose HP has run out is left alone here, and
                    // CheckCollisions removes it from the list in the same step that kills it.
                    if (m.Hp > 0)
                        UpdateBoss(m, dt);
                    continue; // Boss has no fall — skip normal movement
                }

                // Velocities are in px/s, so multiplying by the clamped (and possibly halved) dt
                // gives this frame's step.
                m.Y += m.Vy * dt;
                m.X += m.Vx * dt;

                // Bounce horizontally
                if (m.X < m.Radius) { m.X = m.Radius; m.Vx = Math.Abs(m.Vx); }
                else if (m.X > GameCanvas.ActualWidth - m.Radius)
                {
                    // The meteor is clamped to the wall and the sign is set with Math.Abs rather
                    // than flipped, so it heads back inward even if it touches the wall on two
                    // ticks in a row.
                    m.X = GameCanvas.ActualWidth - m.Radius;
                    m.Vx = -Math.Abs(m.Vx);
                }

                // Update visual position
                Canvas.SetLeft(m.Shape, m.X - m.Radius);
                Canvas.SetTop(m.Shape, m.Y - m.Radius);

                // Check if reached bottom
                if (m.Y >= GameCanvas.ActualHeight - m.Radius)
                {
                    // Damage is applied before removal, and it may end the match. During
                    // Esfandiar's invulnerability ApplyDamage does nothing, but the meteor is
                    // still removed.
                    ApplyDamage(m.Damage);
                    DestroyMeteor(m, hitGround: true);
                    _meteors.RemoveAt(i);
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // PROJECTILES
        // ══════════════════════════════════════════════════════════════════
        private void UpdateProjectiles(double dt)
        {
            // Advances every projectile, lays a trail segment, and drops those that have left the
            // canvas by more than 50 px.
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                var p = _projectiles[i];
                double oldX = p.X, oldY = p.Y;
                // dt·60 turns per-frame velocities into this tick's step; at dt = 0.016 a velocity
                // of −8 moves about 7.7 px up.
                p.X += p.Vx * dt * 60;
                p.Y += p.Vy * dt * 60;

                // Add trail
                AddProjectileTrail(p, oldX, oldY);

                Canvas.SetLeft(p.Shape, p.X - p.Radius);
                Canvas.SetTop(p.Shape, p.Y - p.Radius);

                // Remove if off-screen
                if (p.Y < -50 || p.X < -50 || p.X > GameCanvas.ActualWidth + 50 || p.Y > GameCanvas.ActualHeight + 50)
                {
                    // The 50 px margin lets a projectile clear the edge visibly before it is
                    // dropped.
                    p.IsAlive = false;
                }

                // This also catches projectiles marked dead elsewhere; trail segments already
                // drawn are not removed here and fade out on their own timers.
                if (!p.IsAlive)
                {
                    try { GameCanvas.Children.Remove(p.Shape); } catch { }
                    _projectiles.RemoveAt(i);
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // COLLISIONS
        // ══════════════════════════════════════════════════════════════════
        private void CheckCollisions()
        {
            // Tests every live projectile against every meteor, bosses included. It applies
            // damage, scores kills, feeds the combo and uses up pierce.
            for (int pi = _projectiles.Count - 1; pi >= 0; pi--)
            {
                var p = _projectiles[pi];
                if (!p.IsAlive) continue;

                for (int mi = _meteors.Count - 1; mi >= 0; mi--)
                {
                    var m = _meteors[mi];
                    double dx = p.X - m.X;
                    double dy = p.Y - m.Y;
                    // The shapes are treated as circles: with a 6 px projectile and a 15 px
                    // meteor, a hit needs the centres to be less than 21 px apart.
                    double dist = Math.Sqrt(dx * dx + dy * dy);

                    if (dist < p.Radius + m.Radius)
                    {
                        // Hit!
                        m.Hp -= p.Damage;

                        // Fires for any meteor type once its HP reaches zero or below; boss labels
                        // tied to a removed boss are cleared on the next UpdateMeteors call.
                        if (m.Hp <= 0)
                        {
                            AddScore(m.ScoreValue);
                            _meteorsDestroyed++;
                            // Each kill within 3 s of the last one (UpdateCombo) adds to the combo;
                            // from 3 it is shown with the current damage multiplier.
                            _lastHitTime = DateTime.UtcNow;
                            // The combo grows by one per kill; _maxCombo keeps the best run for
                            // the result screen.
                            _maxCombo = Math.Max(_maxCombo, ++_comboCount);
                            if (_comboCount >= 3) ShowComboDisplay(_comboCount, _damageMultiplier);
                            DestroyMeteor(m, hitGround: false);
                            _meteors.RemoveAt(mi);
                        }

                        // Projectile loses pierce count
                        if (p.PierceRemaining > 0)
                        {
                            // Every hit uses up one pierce, lethal or not; pierce 2 means the
                            // projectile survives two hits and is removed on the third. If it
                            // still overlaps a surviving meteor on the next tick, that counts as
                            // another hit.
                            p.PierceRemaining--;
                        }
                        else
                        {
                            p.IsAlive = false;
                            try { GameCanvas.Children.Remove(p.Shape); } catch { }
                            // The projectile is gone, so the inner loop must stop; the outer index
                            // stays valid because it counts down.
                            _projectiles.RemoveAt(pi);
                            // Without this break the removed projectile would keep hitting the
                            // meteors after it.
                            break;
                        }
                    }
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // DESTROY METEOR (visual effect)
        // ══════════════════════════════════════════════════════════════════
        private void DestroyMeteor(ShahnamehMeteor m, bool hitGround)
        {
            // Removes only the shape and plays effects; each caller removes the meteor from
            // _meteors itself.
            try { GameCanvas.Children.Remove(m.Shape); } catch { }

            // Spawn spark particles
            var color = m.Type switch
            {
                MeteorType.Golden => Color.FromRgb(251, 191, 36),
                MeteorType.Large => Color.FromRgb(239, 68, 68),
                MeteorType.Boss => Color.FromRgb(139, 92, 246),
                _ => Color.FromRgb(249, 115, 22)
            };

            // Sparks are spread evenly around the circle: 8 sparks are 45° apart and a boss's 20
            // are 18° apart.
            int sparkCount = m.Type == MeteorType.Boss ? 20 : 8;
            for (int i = 0; i < sparkCount; i++)
            {
                double angle = (2 * Math.PI / sparkCount) * i;
                // Each spark flies 20 to 60 px outward over 400 ms.
                double speed = 20 + _rng.NextDouble() * 40;

                var spark = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new SolidColorBrush(color),
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(spark, m.X - 3);
                Canvas.SetTop(spark, m.Y - 3);
                GameCanvas.Children.Add(spark);

                // Animate outward then fade
                var animX = new DoubleAnimation(m.X - 3, m.X - 3 + Math.Cos(angle) * speed,
                    TimeSpan.FromMilliseconds(400));
                var animY = new DoubleAnimation(m.Y - 3, m.Y - 3 + Math.Sin(angle) * speed,
                    TimeSpan.FromMilliseconds(400));
                var animOpacity = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(400));

                // All three animations last 400 ms, so removing the spark when the fade ends also
                // ends its motion.
                animOpacity.Completed += (_, _) =>
                {
                    try { GameCanvas.Children.Remove(spark); } catch { }
                };

                spark.BeginAnimation(Canvas.LeftProperty, animX);
                spark.BeginAnimation(Canvas.TopProperty, animY);
                spark.BeginAnimation(UIElement.OpacityProperty, animOpacity);
            }

            // Play hit sound
            try
            {
                // Golden and boss kills get their own sounds and every other type uses the normal
                // hit sound; a sound failure is swallowed.
                if (m.Type == MeteorType.Golden)
                    GameSoundService.Play(GameSoundType.HitGolden);
                else if (m.Type == MeteorType.Boss)
                    GameSoundService.Play(GameSoundType.HitBomb);
                else
                    GameSoundService.Play(GameSoundType.HitNormal);
            }
            catch { }
        }

        // ══════════════════════════════════════════════════════════════════
        // EARTH DAMAGE
        // ══════════════════════════════════════════════════════════════════
        private void ApplyDamage(int amount)
        {
            // Esfandiar's ability: Earth takes no damage until it ends.
            if (DateTime.UtcNow < _invulnerableUntil) return;
            // Subtracts first and refreshes the bar; meteors of 20 damage or more shake the screen
            // harder (12 px instead of 6).
            _earthHp -= amount;
            UpdateHud();

            // Shake the screen
            try { ShakeScreen(amount >= 20 ? 12 : 6); } catch { }

            if (_earthHp <= 0)
            {
                // From 5 HP, a Large meteor (20) takes Earth to −15, which spends the revival and
                // resets HP to 50; with no revival left the match is lost.
                if (_hasRevival)
                {
                    _hasRevival = false;
                    _earthHp = 50;
                    UpdateHud();
                    ShowRevivalEffect();
                    AppLogger.Info("[SHAHNAMEH-PLAY] Revival used (Earth restored to 50 HP)", "GAME");
                }
                else
                {
                    EndGame(victory: false);
                }
            }
        }

        /// <summary>
        /// Shows a large message across RootGrid for the revival; it stays for an 800 ms delay,
        /// then runs a 0→1→0 opacity flash over 600 ms and removes itself.
        /// </summary>
        private void ShowRevivalEffect()
        {
            var text = new TextBlock
            {
                Text = "🪶 پر سیمرغ!",
                FontSize = 48,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1.0,
                    Color = Color.FromRgb(251, 191, 36)
                }
            };
            // Without RootGrid there is nowhere to show the message, so it is skipped.
            if (RootGrid == null) return;
            // Spanning 10 rows lets the text cover every row of RootGrid instead of sitting in the
            // first row.
            Grid.SetRowSpan(text, 10);
            RootGrid.Children.Add(text);

            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            {
                AutoReverse = true,
                BeginTime = TimeSpan.FromMilliseconds(800)
            };
            anim.Completed += (_, _) =>
            {
                try { RootGrid.Children.Remove(text); } catch { }
            };
            text.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void ShakeScreen(double intensity)
        {
            // Reuses the canvas's TranslateTransform between shakes; if the canvas carries any
            // other kind of transform, that transform is replaced.
            var transform = GameCanvas.RenderTransform as TranslateTransform;
            if (transform == null)
            {
                transform = new TranslateTransform();
                GameCanvas.RenderTransform = transform;
            }

            // Each axis moves out and back in 50 ms, three times, about 300 ms in total; both axes
            // use the same offset, so the canvas shakes diagonally.
            var animX = new DoubleAnimation(0, intensity, TimeSpan.FromMilliseconds(50))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3)
            };
            var animY = new DoubleAnimation(0, intensity, TimeSpan.FromMilliseconds(50))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3)
            };

            transform.BeginAnimation(TranslateTransform.XProperty, animX);
            transform.BeginAnimation(TranslateTransform.YProperty, animY);
        }

        // ══════════════════════════════════════════════════════════════════
        // SCORE & UI
        // ══════════════════════════════════════════════════════════════════
        private void AddScore(int points)
        {
            // Every score change goes through here so the HUD stays current.
            _score += points;
            UpdateHud();
        }

        private void UpdateHud()
        {
            // Returns early when EarthHpBarFill is null, before any HUD element is touched.
            if (EarthHpBarFill == null) return;

            // At 45 HP the fraction is 0.45, so the bar is 135 px wide and amber; above 0.6 it is
            // green, and 0.3 or below is red.
            double pct = Math.Max(0, _earthHp / EarthHpMax);
            EarthHpBarFill.Width = EarthHpBarWidth * pct;

            Color hpColor = pct > 0.6
                ? Color.FromRgb(16, 185, 129)
                : pct > 0.3
                    ? Color.FromRgb(251, 191, 36)
                    : Color.FromRgb(239, 68, 68);
            EarthHpBarFill.Background = new SolidColorBrush(hpColor);
            // HP is truncated to int and floored at 0, so a brief negative value never shows.
            EarthHpLabel.Text = $"🌍 زمین: {Math.Max(0, (int)_earthHp)}";
            EarthHpLabel.Foreground = new SolidColorBrush(hpColor);

            ScoreText.Text = _score.ToString();
            DestroyedText.Text = _meteorsDestroyed.ToString();
        }

        private void UpdateWaveLabel()
        {
            WaveText.Text = $"{_currentWave}/{TotalWaves}";
        }

        private void UpdateTimerLabel(DateTime now)
        {
            // With 15.2 s elapsed, 4.8 s remain; Ceiling shows 5 and the text turns red because
            // 4.8 ≤ 5.
            double waveElapsed = (now - _waveStartTime).TotalSeconds;
            double waveRemaining = WaveDurationSeconds - waveElapsed;
            if (waveRemaining < 0) waveRemaining = 0;

            TimerText.Text = ((int)Math.Ceiling(waveRemaining)).ToString();

            // Warning color when < 5s
            if (waveRemaining <= 5)
            {
                TimerText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            }
            else
            {
                TimerText.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            }
        }

        /// <summary>
        /// Flashes the boss warning: 300 ms up and 300 ms down, three times, about 1.8 s, ending at
        /// opacity 0.
        /// </summary>
        private void ShowBossWarning()
        {
            if (BossWarningText == null) return;
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3)
            };
            BossWarningText.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        // ══════════════════════════════════════════════════════════════════
        // BUTTONS
        // ══════════════════════════════════════════════════════════════════
        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            // The timer keeps running while paused; GameLoop_Tick, clicks and abilities check
            // _isPaused and do nothing.
            _isPaused = !_isPaused;
            PauseButton.Content = _isPaused ? "▶" : "⏸";
            // The wave clock, boosts, combo and cooldown stand still while paused: resuming moves
            // them on by the pause.
            if (_isPaused) _pausedAt = DateTime.UtcNow;
            else
            {
                // Paused for 10 s at 12 s into a wave, the wave clock shows 12 s again on resume.
                // Spawn clocks and the combo display time are not shifted, so a spawn due during
                // the pause can fire on the first tick after.
                var paused = DateTime.UtcNow - _pausedAt;
                _waveStartTime += paused;
                _powerUpEndTime += paused;
                _invulnerableUntil += paused;
                _slowMeteorsUntil += paused;
                _abilityCooldownEnd += paused;
                _lastHitTime += paused;
            }
        }

        /// <summary>
        /// Stops the loop and reports a loss without saving the profile. It passes Earth HP as it
        /// stands and leaves MaxCombo unset.
        /// </summary>
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            _gameTimer.Stop();
            GameEnded?.Invoke(new ShahnamehGameResult
            {
                Victory = false,
                FinalScore = _score,
                FinalWave = _currentWave,
                EarthHpRemaining = _earthHp,
                MeteorsDestroyed = _meteorsDestroyed,
                UsedRevival = !_hasRevival
            });
        }

        // ══════════════════════════════════════════════════════════════════
        // END GAME
        // ══════════════════════════════════════════════════════════════════
        private void EndGame(bool victory)
        {
            // Guards against a second call, for example a wave win and a fatal landing in the same
            // tick.
            if (_isGameOver) return;
            _isGameOver = true;
            // The timer is stopped before saving and showing the overlay, so no further ticks
            // change the numbers being saved.
            _gameTimer.Stop();

            // Save stats
            try
            {
                // Counts the game, counts a win, keeps the best score and saves; any failure is
                // swallowed so the overlay still appears.
                _profile.TotalGames++;
                if (victory) _profile.TotalWins++;
                if (_score > _profile.HighScore) _profile.HighScore = _score;
                _profile.Save();
            }
            catch { }

            // EarthHpRemaining is floored at 0, and UsedRevival is true once the revival was spent
            // and not restored by a Simorgh feather power-up.
            var result = new ShahnamehGameResult
            {
                Victory = victory,
                FinalScore = _score,
                FinalWave = _currentWave,
                EarthHpRemaining = Math.Max(0, _earthHp),
                MeteorsDestroyed = _meteorsDestroyed,
                UsedRevival = !_hasRevival,
                MaxCombo = _maxCombo
            };

            ShowGameOverOverlay(result);

            // Play end sound
            try
            {
                if (victory) GameSoundService.Play(GameSoundType.NewRecord);
                else GameSoundService.Play(GameSoundType.GameOver);
            }
            catch { }

            AppLogger.Info($"[SHAHNAMEH-PLAY] Game over. Victory={victory}, Score={_score}, Wave={_currentWave}", "GAME");
        }

        /// <summary>
        /// Fills the result overlay with a win or loss title and the stats; the wave shows as
        /// reached/total, for example 3/5.
        /// </summary>
        private void ShowGameOverOverlay(ShahnamehGameResult r)
        {
            if (GameOverOverlay == null) return;
            GameOverOverlay.Visibility = Visibility.Visible;

            if (r.Victory)
            {
                ResultTitleText.Text = "🏆 پیروزی!";
                ResultTitleText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                ResultEmojiText.Text = "🌍✨";
                ResultSubtitleText.Text = $"زمین نجات یافت!\n{_cfg.NameFa}، تو یه قهرمان واقعی هستی!";
            }
            else
            {
                ResultTitleText.Text = "💥 شکست";
                ResultTitleText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                ResultEmojiText.Text = "🌍💔";
                ResultSubtitleText.Text = "زمین به دست اهریمن افتاد...\nدوباره تلاش کن، پهلوان!";
            }

            ResultStatsText.Text =
                $"🏆 امتیاز نهایی: {r.FinalScore}\n" +
                $"🌊 موج: {r.FinalWave}/{TotalWaves}\n" +
                $"🪨 شهاب\u200Cسنگ نابود شده: {r.MeteorsDestroyed}\n" +
                $"🔥 حداکثر کمبو: ×{r.MaxCombo}\n" +
                $"🌍 HP باقی\u200Cمانده: {(int)r.EarthHpRemaining}\n" +
                $"{(r.UsedRevival ? "🪶 پر سیمرغ استفاده شد" : "✨ پر سیمرغ استفاده نشد")}";
        }

        /// <summary>
        /// StartGame resets everything, including the overlay visibility.
        /// </summary>
        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            StartGame();
        }

        /// <summary>
        /// Same as the exit button except that Earth HP is floored at 0.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _gameTimer.Stop();
            GameEnded?.Invoke(new ShahnamehGameResult
            {
                Victory = false,
                FinalScore = _score,
                FinalWave = _currentWave,
                EarthHpRemaining = Math.Max(0, _earthHp),
                MeteorsDestroyed = _meteorsDestroyed,
                UsedRevival = !_hasRevival
            });
        }

        // ══════════════════════════════════════════════════════════════════
        // POWER-UP SYSTEM (spawn + collection)
        // ══════════════════════════════════════════════════════════════════
        private void TrySpawnPowerUp(DateTime now)
        {
            // Spawn check at most every 8s
            if ((now - _lastPowerUpSpawnTime).TotalSeconds < 8.0) return;
            _lastPowerUpSpawnTime = now;
            // After the 8 s gate, 60% of rolls spawn nothing, so a power-up appears on about 40%
            // of the checks.
            if (_rng.NextDouble() > 0.4) return;

            // On an 800 px canvas x runs from 60 to 740; the Math.Max keeps the range at least 60
            // px wide on narrow canvases.
            double x = 60 + _rng.NextDouble() * Math.Max(60, GameCanvas.ActualWidth - 120);
            double y = -30;
            // Two separate rolls: 40% Jamshid cup; otherwise 70% of the remainder is Kaveh banner
            // (42% overall) and the rest is Simorgh feather (18%).
            var type = _rng.NextDouble() < 0.4 ? PowerUpType.JamshidCup
                     : _rng.NextDouble() < 0.7 ? PowerUpType.KavehBanner
                     : PowerUpType.SimorghFeather;

            // Falls at 80 px/s with up to ±20 px/s drift, starting 30 px above the top edge.
            var pu = new ShahnamehPowerUp
            {
                Type = type,
                X = x,
                Y = y,
                Vx = (_rng.NextDouble() - 0.5) * 40,
                Vy = 80,
                Radius = 20
            };

            // Glowing orb with the power-up emoji
            var visual = new Canvas { Width = 60, Height = 60 };

            // The 50 px glow is offset 5 px inside the 60 px canvas so it sits centred.
            var glow = new Ellipse
            {
                Width = 50,
                Height = 50,
                Fill = new RadialGradientBrush(
                    Color.FromArgb(120, 251, 191, 36),
                    Color.FromArgb(0, 251, 191, 36)),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1.0,
                    Color = Color.FromRgb(251, 191, 36)
                }
            };
            Canvas.SetLeft(glow, 5);
            Canvas.SetTop(glow, 5);
            visual.Children.Add(glow);

            var emojiText = new TextBlock
            {
                Text = pu.GetEmoji(),
                FontSize = 30,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Canvas.SetLeft(emojiText, 15);
            Canvas.SetTop(emojiText, 10);
            visual.Children.Add(emojiText);

            pu.Shape = visual;

            // Offsetting by half of 60 px centres the visual on the power-up's logical position.
            Canvas.SetLeft(visual, x - 30);
            Canvas.SetTop(visual, y - 30);
            // Z-index 30 draws power-ups above meteors (20) and below projectiles (40) and the
            // player (50).
            Panel.SetZIndex(visual, 30);

            GameCanvas.Children.Add(visual);
            _powerUps.Add(pu);
        }

        /// <summary>
        /// Moves power-ups and removes those already collected or fallen past the bottom.
        /// </summary>
        private void UpdatePowerUps(double dt)
        {
            for (int i = _powerUps.Count - 1; i >= 0; i--)
            {
                var pu = _powerUps[i];
                // Collected entries are only flagged in CollectPowerUp; the list entry is dropped
                // here on a later tick.
                if (pu.IsCollected)
                {
                    if (pu.Shape != null)
                    {
                        try { GameCanvas.Children.Remove(pu.Shape); } catch { }
                    }
                    _powerUps.RemoveAt(i);
                    continue;
                }

                pu.Y += pu.Vy * dt;
                pu.X += pu.Vx * dt;

                // The 30 px margin is half the visual's width, so the orb bounces with its edge at
                // the wall.
                if (pu.X < 30) { pu.X = 30; pu.Vx = Math.Abs(pu.Vx); }
                else if (pu.X > GameCanvas.ActualWidth - 30)
                {
                    pu.X = GameCanvas.ActualWidth - 30;
                    pu.Vx = -Math.Abs(pu.Vx);
                }

                Canvas.SetLeft(pu.Shape, pu.X - 30);
                Canvas.SetTop(pu.Shape, pu.Y - 30);

                // A power-up that was never collected is removed once it is 50 px below the
                // canvas.
                if (pu.Y > GameCanvas.ActualHeight + 50)
                {
                    try { GameCanvas.Children.Remove(pu.Shape); } catch { }
                    _powerUps.RemoveAt(i);
                }
            }
        }

        private void CheckPowerUpCollection()
        {
            // Before the player is placed _playerPos is (0,0), which would let power-ups near the
            // top-left corner be collected.
            if (_playerPos == default) return;

            for (int i = _powerUps.Count - 1; i >= 0; i--)
            {
                var pu = _powerUps[i];
                if (pu.IsCollected) continue;

                double dx = _playerPos.X - pu.X;
                double dy = _playerPos.Y - pu.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);

                // Pickup is automatic: any power-up whose centre comes within 70 px of the
                // player's centre is taken, such as one falling past x = 400 ± 70 for a player at
                // x = 400.
                if (dist < 70)
                {
                    CollectPowerUp(pu);
                }
            }
        }

        /// <summary>
        /// Applies a power-up at once; a new one replaces whatever boost is running, including its
        /// end time and multiplier.
        /// </summary>
        private void CollectPowerUp(ShahnamehPowerUp pu)
        {
            pu.IsCollected = true;
            try { GameCanvas.Children.Remove(pu.Shape); } catch { }

            var now = DateTime.UtcNow;
            _activePowerUp = pu.Type;
            switch (pu.Type)
            {
                case PowerUpType.JamshidCup:
                    // Jamshid cup: ×2 damage for 3 s; Kaveh banner below gives the same for 5 s.
                    _powerUpEndTime = now.AddSeconds(3);
                    _damageMultiplier = 2.0;
                    ShowPowerUpToast("🏆 جام جم فعال شد! دمیج ×۲");
                    break;
                case PowerUpType.KavehBanner:
                    _powerUpEndTime = now.AddSeconds(5);
                    _damageMultiplier = 2.0;
                    ShowPowerUpToast("🚩 درفش کاویانی! دمیج ×۲");
                    break;
                case PowerUpType.SimorghFeather:
                    // Heals 50 without going over the cap, so 80 HP becomes 100. It also gives
                    // back the revival.
                    _earthHp = Math.Min(EarthHpMax, _earthHp + 50);
                    _hasRevival = true;
                    UpdateHud();
                    _powerUpEndTime = now.AddSeconds(2);
                    // Resets the multiplier, so this power-up ends a running ×2 boost early; the 2
                    // s deadline only keeps the panel visible.
                    _damageMultiplier = 1.0;
                    ShowPowerUpToast("🪶 پر سیمرغ! HP+50");
                    break;
            }

            try { GameSoundService.Play(GameSoundType.HitGolden); } catch { }
            AppLogger.Info($"[SHAHNAMEH-PLAY] Power-up collected: {pu.GetNameFa()}", "GAME");
        }

        /// <summary>
        /// Runs each tick: it expires the boost at its deadline, or keeps the panel showing the
        /// time left and the boost's name.
        /// </summary>
        private void UpdatePowerUpActive(DateTime now)
        {
            if (_activePowerUp == null) return;
            if (now >= _powerUpEndTime)
            {
                // Expiry resets the multiplier to 1 whatever set it, whether a collected power-up
                // or the Kaveh or Jamshid ability.
                _activePowerUp = null;
                _damageMultiplier = 1.0;
                if (ActivePowerUpPanel != null)
                    ActivePowerUpPanel.Visibility = Visibility.Collapsed;
                return;
            }
            if (ActivePowerUpPanel != null)
            {
                ActivePowerUpPanel.Visibility = Visibility.Visible;
                // Shown to one decimal, for example 2.35 s left shows as 2.4s.
                double remaining = (_powerUpEndTime - now).TotalSeconds;
                if (ActivePowerUpTimer != null)
                    ActivePowerUpTimer.Text = $"{remaining:F1}s";
                if (ActivePowerUpEmoji != null && ActivePowerUpName != null)
                {
                    switch (_activePowerUp)
                    {
                        case PowerUpType.JamshidCup:
                            ActivePowerUpEmoji.Text = "🏆";
                            ActivePowerUpName.Text = "جام جم";
                            break;
                        case PowerUpType.KavehBanner:
                            ActivePowerUpEmoji.Text = "🚩";
                            ActivePowerUpName.Text = "درفش کاویانی";
                            break;
                        case PowerUpType.SimorghFeather:
                            ActivePowerUpEmoji.Text = "🪶";
                            ActivePowerUpName.Text = "پر سیمرغ";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows a centred toast across RootGrid; it stays for the 1.2 s delay, then runs a 0→1→0
        /// opacity flash over 500 ms and removes itself.
        /// </summary>
        private void ShowPowerUpToast(string message)
        {
            if (RootGrid == null) return;
            var text = new TextBlock
            {
                Text = message,
                FontSize = 22,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 25,
                    ShadowDepth = 0,
                    Opacity = 1.0,
                    Color = Color.FromRgb(251, 191, 36)
                }
            };
            // Spanning 10 rows lets the toast cover every row of RootGrid.
            Grid.SetRowSpan(text, 10);
            RootGrid.Children.Add(text);

            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
            {
                AutoReverse = true,
                BeginTime = TimeSpan.FromMilliseconds(1200)
            };
            anim.Completed += (_, _) =>
            {
                try { RootGrid.Children.Remove(text); } catch { }
            };
            text.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        // ══════════════════════════════════════════════════════════════════
        // COMBO SYSTEM
        // ══════════════════════════════════════════════════════════════════
        private void UpdateCombo(DateTime now)
        {
            // The combo resets only after more than ComboTimeoutSeconds (3 s) pass with no kill; a
            // kill at 2.9 s keeps it going.
            if (_comboCount > 0)
            {
                if ((now - _lastHitTime).TotalSeconds > ComboTimeoutSeconds)
                {
                    _comboCount = 0;
                    if (ComboDisplayText != null)
                        ComboDisplayText.Opacity = 0;
                }
            }
            // Hides the combo text once its 1.5 s display window has passed, even while the combo
            // itself is still alive.
            if (ComboDisplayText != null && now > _comboDisplayEndTime)
            {
                if (ComboDisplayText.Opacity > 0)
                    ComboDisplayText.Opacity = 0;
            }
        }

        /// <summary>
        /// Shows, for example, "×5  🔥  ×2" for a 5-kill combo under a ×2 boost; the "0" format
        /// prints the multiplier with no decimals.
        /// </summary>
        private void ShowComboDisplay(int combo, double multiplier)
        {
            if (ComboDisplayText == null) return;
            ComboDisplayText.Text = $"×{combo}  🔥  ×{multiplier:0}";
            _comboDisplayEndTime = DateTime.UtcNow.AddSeconds(1.5);

            // 10 or more kills show violet, 5 to 9 amber, and 3 or 4 red.
            Color comboColor = combo >= 10
                ? Color.FromRgb(139, 92, 246)
                : combo >= 5
                    ? Color.FromRgb(251, 191, 36)
                    : Color.FromRgb(239, 68, 68);
            ComboDisplayText.Foreground = new SolidColorBrush(comboColor);

            // Two 200 ms up-and-down pulses take about 800 ms and end at opacity 0.
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2)
            };
            ComboDisplayText.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        // ══════════════════════════════════════════════════════════════════
        // PROJECTILE TRAIL
        // ══════════════════════════════════════════════════════════════════
        private void AddProjectileTrail(ShahnamehProjectile p, double oldX, double oldY)
        {
            // Draws one line segment from the projectile's previous position to its new one; each
            // segment fades out over 300 ms.
            try
            {
                var seg = new Line
                {
                    X1 = oldX,
                    Y1 = oldY,
                    X2 = p.X,
                    Y2 = p.Y,
                    Stroke = new SolidColorBrush(p.TrailColor),
                    StrokeThickness = Math.Max(2, p.Radius * 0.6),
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false,
                    Opacity = 0.8
                };
                GameCanvas.Children.Add(seg);
                p.TrailSegments.Add(seg);

                // Each segment removes itself from the canvas when its fade ends.
                var fade = new DoubleAnimation(0.8, 0, TimeSpan.FromMilliseconds(300));
                fade.Completed += (_, _) =>
                {
                    try { GameCanvas.Children.Remove(seg); } catch { }
                };
                seg.BeginAnimation(UIElement.OpacityProperty, fade);

                // At about 60 ticks per second a 300 ms fade would leave about 18 segments alive;
                // keeping 8 in the list removes the oldest early, so the trail stays short.
                if (p.TrailSegments.Count > 8)
                {
                    var old = p.TrailSegments[0];
                    try { GameCanvas.Children.Remove(old); } catch { }
                    p.TrailSegments.RemoveAt(0);
                }
            }
            catch { }
        }

        // ══════════════════════════════════════════════════════════════════
        // ARENA — Background rendering
        // ══════════════════════════════════════════════════════════════════
        private void CreateArena()
        {
            // ArenaCanvas comes from the XAML; if it doesn't exist,
            // skip arena (graceful fallback)
            if (ArenaCanvas == null) return;

            // Wait for layout
            if (ArenaCanvas.ActualWidth <= 0 || ArenaCanvas.ActualHeight <= 0)
            {
                // As with the player visual, rendering waits for layout by re-queuing at Loaded
                // priority until the canvas has a size.
                Dispatcher.InvokeAsync(CreateArena, DispatcherPriority.Loaded);
                return;
            }

            try
            {
                // Render star field, planets, ground glow based on profile
                ShahnamehArenaRenderer.Render(ArenaCanvas, _profile.ArenaPreference, _rng);
                // Logged on success; a failed render is logged as a warning, and the match runs
                // without a background.
                AppLogger.Info($"[SHAHNAMEH-PLAY] Arena rendered: {_profile.ArenaPreference}", "GAME");
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"[SHAHNAMEH-PLAY] CreateArena failed: {ex.Message}", "GAME");
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // SHOOTING STARS — occasional ambient effect
        // ══════════════════════════════════════════════════════════════════
        private void UpdateShootingStars(DateTime now)
        {
            // Checked every 8 s; only half of these checks produce a star.
            if ((now - _lastShootingStarTime).TotalSeconds < 8.0) return;
            _lastShootingStarTime = now;

            if (_rng.NextDouble() > 0.5) return;  // 50% chance

            SpawnShootingStar();
        }

        private void SpawnShootingStar()
        {
            // Stars go on ArenaCanvas, not GameCanvas, so they never take part in collisions.
            if (ArenaCanvas == null || ArenaCanvas.ActualWidth <= 0) return;
            try
            {
                double w = ArenaCanvas.ActualWidth;

                var star = new Ellipse
                {
                    Width = 4,
                    Height = 4,
                    Fill = Brushes.White,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 15,
                        ShadowDepth = 0,
                        Opacity = 1,
                        Color = Colors.White
                    }
                };

                // Starts in the left 60% of the width and 20 to 80 px from the top.
                double startX = _rng.NextDouble() * w * 0.6;  // Left/middle screen
                double startY = 20 + _rng.NextDouble() * 60;  // Top area
                Canvas.SetLeft(star, startX);
                Canvas.SetTop(star, startY);
                ArenaCanvas.Children.Add(star);

                var dur = TimeSpan.FromMilliseconds(700);
                // Each star travels 350 px right and 280 px down in 700 ms while fading, then
                // removes itself.
                var moveX = new DoubleAnimation(startX, startX + 350, dur);
                var moveY = new DoubleAnimation(startY, startY + 280, dur);
                var fade = new DoubleAnimation(1, 0, dur);

                fade.Completed += (_, _) =>
                {
                    try { ArenaCanvas.Children.Remove(star); } catch { }
                };

                star.BeginAnimation(Canvas.LeftProperty, moveX);
                star.BeginAnimation(Canvas.TopProperty, moveY);
                star.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            catch { }
        }

        // ══════════════════════════════════════════════════════════════════
        // ABILITY ULTIMATE — tap ability button to activate special power
        // ══════════════════════════════════════════════════════════════════
        private void AbilityButton_Click(object sender, RoutedEventArgs e)
        {
            TryActivateAbility();
        }

        /// <summary>
        /// Uses the character's ultimate once its cooldown has passed; while it has not, a toast
        /// shows the seconds left, such as "2.4s".
        /// </summary>
        private void TryActivateAbility()
        {
            if (_isGameOver || _isPaused) return;
            if (DateTime.UtcNow < _abilityCooldownEnd)
            {
                ShowAbilityToast($"⏳ {(_abilityCooldownEnd - DateTime.UtcNow).TotalSeconds:F1}s صبر کن");
                return;
            }

            try
            {
                // The cooldown starts before the effect runs, so an ability that throws is still
                // spent. A character with no case below only starts the cooldown and plays the
                // sound.
                _abilityCooldownEnd = DateTime.UtcNow.AddMilliseconds(_cfg.AbilityCooldownMs);
                AppLogger.Info($"[SHAHNAMEH-PLAY] Ability: {_cfg.AbilityNameFa}", "GAME");

                switch (_character)
                {
                    case ShahnamehCharacter.Arash: AbilityArash(); break;
                    case ShahnamehCharacter.Rostam: AbilityRostam(); break;
                    case ShahnamehCharacter.Kiumars: AbilityKiumars(); break;
                    case ShahnamehCharacter.Kaveh: AbilityKaveh(); break;
                    case ShahnamehCharacter.Gordafarid: AbilityGordafarid(); break;
                    case ShahnamehCharacter.Esfandiar: AbilityEsfandiar(); break;
                    case ShahnamehCharacter.Bahram: AbilityBahram(); break;
                    case ShahnamehCharacter.Fereydoun: AbilityFereydoun(); break;
                    case ShahnamehCharacter.Sohrab: AbilitySohrab(); break;
                    case ShahnamehCharacter.Siavash: AbilitySiavash(); break;
                    case ShahnamehCharacter.Zal: AbilityZal(); break;
                    case ShahnamehCharacter.Jamshid: AbilityJamshid(); break;
                    case ShahnamehCharacter.Simorgh: AbilitySimorgh(); break;
                    case ShahnamehCharacter.Zahhak: AbilityZahhak(); break;
                }

                // The same sound plays for every ability.
                try { GameSoundService.Play(GameSoundType.NewRecord); } catch { }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"[SHAHNAMEH-PLAY] Ability failed: {ex.Message}", "GAME");
            }
        }

        /// <summary>
        /// Runs every tick: it shows the remaining cooldown to one decimal and dims the ability
        /// emoji to 0.3 until the cooldown is over.
        /// </summary>
        private void UpdateAbilityUI()
        {
            if (AbilityCooldownText == null) return;
            double remaining = (_abilityCooldownEnd - DateTime.UtcNow).TotalSeconds;
            if (remaining > 0)
            {
                AbilityCooldownText.Text = $"{remaining:F1}";
                AbilityCooldownText.Visibility = Visibility.Visible;
            }
            else
            {
                AbilityCooldownText.Text = "";
                AbilityCooldownText.Visibility = Visibility.Collapsed;
            }
            if (AbilityEmojiText != null)
            {
                AbilityEmojiText.Opacity = remaining > 0 ? 0.3 : 1.0;
            }
        }

        /// <summary>
        /// Shows a short centred toast across RootGrid; it stays for an 800 ms delay, then flashes
        /// 0→1→0 over 400 ms and removes itself.
        /// </summary>
        private void ShowAbilityToast(string msg)
        {
            if (RootGrid == null) return;
            var t = new TextBlock
            {
                Text = msg,
                FontSize = 20,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 20,
                    ShadowDepth = 0,
                    Opacity = 1.0,
                    Color = Color.FromRgb(251, 191, 36)
                }
            };
            Grid.SetRowSpan(t, 10);
            RootGrid.Children.Add(t);
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
            {
                AutoReverse = true,
                BeginTime = TimeSpan.FromMilliseconds(800)
            };
            anim.Completed += (_, _) => { try { RootGrid.Children.Remove(t); } catch { } };
            t.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        // ── Ability implementations ──
        private void AbilityArash()
        {
            // Draws a 30 px vertical beam from the top of the canvas down to the player. It
            // destroys every meteor whose centre is within 40 px horizontally, whatever its height
            // or HP, bosses included, for double score.
            ShowAbilityToast("🏹 تیر آرش!");
            var beam = new Rectangle
            {
                Width = 30,
                Height = _playerPos.Y,
                Fill = new LinearGradientBrush(
                    Color.FromArgb(255, 251, 191, 36),
                    Color.FromArgb(51, 251, 191, 36),
                    new Point(0.5, 1), new Point(0.5, 0)),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = Color.FromRgb(251, 191, 36)
                }
            };
            Canvas.SetLeft(beam, _playerPos.X - 15);
            Canvas.SetTop(beam, 0);
            Panel.SetZIndex(beam, 100);
            GameCanvas.Children.Add(beam);

            // Destroy all meteors in vertical line
            for (int i = _meteors.Count - 1; i >= 0; i--)
            {
                var m = _meteors[i];
                // Kills here add score and the destroyed count but not the combo, which only
                // CheckCollisions feeds.
                if (Math.Abs(m.X - _playerPos.X) < 40)
                {
                    AddScore(m.ScoreValue * 2);
                    _meteorsDestroyed++;
                    DestroyMeteor(m, false);
                    _meteors.RemoveAt(i);
                }
            }

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500));
            fade.Completed += (_, _) => { try { GameCanvas.Children.Remove(beam); } catch { } };
            beam.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Destroys everything within 220 px of the player for double score.
        /// </summary>
        private void AbilityRostam()
        {
            ShowAbilityToast("🔨 گرز گاوسر!");
            AbilityAoeExplosion(220, Color.FromRgb(249, 115, 22));
        }

        /// <summary>
        /// Fires two projectiles at each of the three meteors nearest the player, measured by
        /// Manhattan distance; with fewer meteors fewer shots go out.
        /// </summary>
        private void AbilityKiumars()
        {
            ShowAbilityToast("🔥 کشف آتش!");
            // Two shots at each of the three nearest meteors
            var targets = _meteors.OrderBy(m => Math.Abs(m.X - _playerPos.X) + Math.Abs(m.Y - _playerPos.Y)).Take(3).ToList();
            foreach (var t in targets)
            {
                var dir = new Point(t.X, t.Y) - _playerPos;
                // A target sitting right on the player would give a near-zero vector that cannot
                // be normalised, so the shot goes straight up instead.
                if (dir.Length < 1) dir = new Vector(0, -1);
                dir.Normalize();
                // Speeds of 12 and 10 px per frame split each pair so the second shot arrives just
                // behind the first; both use the current damage multiplier.
                CreateProjectile(_playerPos, new Vector(dir.X * 12, dir.Y * 12));
                CreateProjectile(_playerPos, new Vector(dir.X * 10, dir.Y * 10));
            }
        }

        /// <summary>
        /// Same effect as the Kaveh banner power-up: ×2 damage for 5 s, shown on the power-up panel
        /// and ended by UpdatePowerUpActive.
        /// </summary>
        private void AbilityKaveh()
        {
            ShowAbilityToast("🚩 قیام کاوه! دمیج ×۲");
            _damageMultiplier = 2.0;
            _activePowerUp = PowerUpType.KavehBanner;
            _powerUpEndTime = DateTime.UtcNow.AddSeconds(5);
        }

        /// <summary>
        /// Two fast shots angled about 21° left and right of vertical, each able to pass through
        /// three extra meteors.
        /// </summary>
        private void AbilityGordafarid()
        {
            ShowAbilityToast("⚔\uFE0F نبرد دوسویه!");
            // Two fast piercing shots forward
            CreateProjectile(_playerPos, new Vector(-5, -13));
            CreateProjectile(_playerPos, new Vector(5, -13));
            // CreateProjectile appends to the list, so the last two entries are the two shots just
            // created.
            if (_projectiles.Count >= 2)
            {
                _projectiles[^1].PierceRemaining = 3;
                _projectiles[^2].PierceRemaining = 3;
            }
        }

        /// <summary>
        /// Blocks all Earth damage for 3 s; meteors that land in that time are still removed.
        /// </summary>
        private void AbilityEsfandiar()
        {
            ShowAbilityToast("🛡\uFE0F رویین\u200Cتن! ۳ ثانیه");
            _invulnerableUntil = DateTime.UtcNow.AddSeconds(3);
        }

        /// <summary>
        /// Five shots in a fan: x offsets −6 to +6 against −12, about −26.6°, −14°, 0°, +14° and
        /// +26.6° from vertical, each at 10 px per frame.
        /// </summary>
        private void AbilityBahram()
        {
            ShowAbilityToast("🎯 شکار سلطنتی!");
            // Quick rapid shots
            for (int i = -2; i <= 2; i++)
            {
                var v = new Vector(i * 3, -12);
                v.Normalize();
                CreateProjectile(_playerPos, new Vector(v.X * 10, v.Y * 10));
            }
        }

        /// <summary>
        /// Destroys everything within 280 px of the player, the largest explosion.
        /// </summary>
        private void AbilityFereydoun()
        {
            ShowAbilityToast("🪓 شکست ضحاک!");
            AbilityAoeExplosion(280, Color.FromRgb(139, 92, 246));
        }

        /// <summary>
        /// Three fast shots at about −9.5°, 0° and +9.5° from vertical, each at 14 px per frame and
        /// able to pass through five extra meteors.
        /// </summary>
        private void AbilitySohrab()
        {
            ShowAbilityToast("🗡\uFE0F نیزه طوفانی!");
            for (int i = -1; i <= 1; i++)
            {
                var v = new Vector(i * 2, -12);
                v.Normalize();
                CreateProjectile(_playerPos, new Vector(v.X * 14, v.Y * 14));
                if (_projectiles.Count > 0)
                    _projectiles[^1].PierceRemaining = 5;
            }
        }

        /// <summary>
        /// Draws a full-width horizontal beam at the player's height and destroys meteors whose
        /// centre is within 30 px of it vertically, for double score.
        /// </summary>
        private void AbilitySiavash()
        {
            ShowAbilityToast("✨ آزمون آتش!");
            // Horizontal white-hot beam at player Y
            var beam = new Rectangle
            {
                Width = GameCanvas.ActualWidth,
                Height = 30,
                Fill = new LinearGradientBrush(
                    Color.FromArgb(255, 186, 230, 253),
                    Color.FromArgb(51, 186, 230, 253),
                    new Point(0, 0.5), new Point(1, 0.5)),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = Color.FromRgb(186, 230, 253)
                }
            };
            Canvas.SetLeft(beam, 0);
            Canvas.SetTop(beam, _playerPos.Y - 15);
            Panel.SetZIndex(beam, 100);
            GameCanvas.Children.Add(beam);

            for (int i = _meteors.Count - 1; i >= 0; i--)
            {
                var m = _meteors[i];
                // Only meteors that have fallen to the player's height are hit; bosses near the
                // top are reached only if the player sits near the top.
                if (Math.Abs(m.Y - _playerPos.Y) < 30)
                {
                    AddScore(m.ScoreValue * 2);
                    _meteorsDestroyed++;
                    DestroyMeteor(m, false);
                    _meteors.RemoveAt(i);
                }
            }

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500));
            fade.Completed += (_, _) => { try { GameCanvas.Children.Remove(beam); } catch { } };
            beam.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Heals 30 HP up to the cap, then destroys the five meteors nearest the player for double
        /// score, bosses included.
        /// </summary>
        private void AbilityZal()
        {
            ShowAbilityToast("🪶 پر سیمرغ! +۳۰ HP");
            _earthHp = Math.Min(EarthHpMax, _earthHp + 30);
            UpdateHud();
            // Heal, then destroy the 5 nearest meteors
            var targets = _meteors.OrderBy(m => Math.Abs(m.X - _playerPos.X) + Math.Abs(m.Y - _playerPos.Y)).Take(5).ToList();
            foreach (var t in targets)
            {
                AddScore(t.ScoreValue * 2);
                _meteorsDestroyed++;
                DestroyMeteor(t, false);
                // Remove by reference is used here because the targets come from a separate list,
                // not from an index into _meteors.
                _meteors.Remove(t);
            }
        }

        /// <summary>
        /// For 3 s meteors move at half speed and damage is ×2; the panel shows the Jamshid cup,
        /// and the boost ends with it.
        /// </summary>
        private void AbilityJamshid()
        {
            ShowAbilityToast("🏆 جام جهان\u200Cنما! کندی + دمیج ×۲");
            _slowMeteorsUntil = DateTime.UtcNow.AddSeconds(3);
            _damageMultiplier = 2.0;
            _activePowerUp = PowerUpType.JamshidCup;
            _powerUpEndTime = DateTime.UtcNow.AddSeconds(3);
        }

        /// <summary>
        /// Heals 50 HP up to the cap and then destroys everything within 180 px of the player.
        /// </summary>
        private void AbilitySimorgh()
        {
            ShowAbilityToast("🦅 شفای زال! +۵۰ HP");
            _earthHp = Math.Min(EarthHpMax, _earthHp + 50);
            UpdateHud();
            AbilityAoeExplosion(180, Color.FromRgb(16, 185, 129));
        }

        /// <summary>
        /// Takes 3 HP from each of the ten meteors nearest the player: Normal, Golden and Large
        /// meteors die, and a boss only loses 3 HP.
        /// </summary>
        private void AbilityZahhak()
        {
            ShowAbilityToast("🐍 مارهای شانه! ۱۰ شهاب");
            // Weaken: damage the 10 nearest meteors by 3
            var targets = _meteors.OrderBy(m => Math.Abs(m.X - _playerPos.X) + Math.Abs(m.Y - _playerPos.Y)).Take(10).ToList();
            foreach (var t in targets)
            {
                // Kills here score the plain value, unlike the other abilities, which give double
                // score.
                t.Hp -= 3;
                if (t.Hp <= 0)
                {
                    AddScore(t.ScoreValue);
                    _meteorsDestroyed++;
                    DestroyMeteor(t, false);
                    _meteors.Remove(t);
                }
            }
        }

        // Generic AOE explosion visual + effect
        private void AbilityAoeExplosion(double radius, Color color)
        {
            // Shows an expanding ring and destroys every meteor whose centre lies within radius of
            // the player, bosses included, for double score.
            var circle = new Ellipse
            {
                Width = 10,
                Height = 10,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 4,
                Fill = new SolidColorBrush(Color.FromArgb(51, color.R, color.G, color.B)),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 40,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = color
                }
            };
            Canvas.SetLeft(circle, _playerPos.X - 5);
            Canvas.SetTop(circle, _playerPos.Y - 5);
            Panel.SetZIndex(circle, 100);
            GameCanvas.Children.Add(circle);

            // The ring's width and height grow from 10 px to twice the radius over 400 ms while it
            // fades out.
            var grow = new DoubleAnimation(10, radius * 2, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            fade.Completed += (_, _) => { try { GameCanvas.Children.Remove(circle); } catch { } };

            circle.BeginAnimation(FrameworkElement.WidthProperty, grow);
            circle.BeginAnimation(FrameworkElement.HeightProperty, grow);
            circle.BeginAnimation(UIElement.OpacityProperty, fade);

            // Damage in AOE
            for (int i = _meteors.Count - 1; i >= 0; i--)
            {
                var m = _meteors[i];
                double dx = m.X - _playerPos.X;
                double dy = m.Y - _playerPos.Y;
                // A plain Euclidean distance check: with radius 220, a meteor 150 px left and 160
                // px up (about 219 px away) is destroyed.
                if (Math.Sqrt(dx * dx + dy * dy) < radius)
                {
                    AddScore(m.ScoreValue * 2);
                    _meteorsDestroyed++;
                    DestroyMeteor(m, false);
                    _meteors.RemoveAt(i);
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // BOSSES — Spawn and AI logic
        // ══════════════════════════════════════════════════════════════════
        private void CleanupBossLabels()
        {
            // Remove HP label TextBlocks whose meteor is gone
            for (int i = GameCanvas.Children.Count - 1; i >= 0; i--)
            {
                // Boss HP labels are the only TextBlocks tagged with a meteor; every other child
                // is skipped.
                if (GameCanvas.Children[i] is not TextBlock tb) continue;
                if (!(tb.Tag is ShahnamehMeteor m)) continue;
                // A label is removed once its boss has no HP left or has left _meteors, which
                // covers both collision kills and ability kills.
                if (m.Hp <= 0 || !_meteors.Contains(m))
                {
                    try { GameCanvas.Children.RemoveAt(i); } catch { }
                }
            }
        }

        /// <summary>
        /// Creates the boss for the current wave with its HP, score and colours, plus a floating HP
        /// label tied to it through Tag. Bosses then move only through UpdateBoss.
        /// </summary>
        private void SpawnBoss()
        {
            // Determine boss type by wave
            BossType boss = _currentWave switch
            {
                5 => BossType.WhiteDiv,
                10 => BossType.Dragon,
                15 => BossType.Zahhak,
                20 => BossType.Ahriman,
                _ => BossType.None
            };
            // A wave with no boss mapping gets nothing.
            if (boss == BossType.None) return;

            // Stats by boss
            int hp = boss switch
            {
                BossType.WhiteDiv => 25,
                BossType.Dragon => 40,
                BossType.Zahhak => 50,
                BossType.Ahriman => 80,
                _ => 25
            };
            int scoreValue = boss switch
            {
                BossType.WhiteDiv => 200,
                BossType.Dragon => 500,
                BossType.Zahhak => 800,
                BossType.Ahriman => 1500,
                _ => 200
            };

            Color color = boss switch
            {
                BossType.WhiteDiv => Color.FromRgb(229, 231, 235), // white
                BossType.Dragon => Color.FromRgb(16, 185, 129),    // emerald
                BossType.Zahhak => Color.FromRgb(124, 58, 237),    // purple
                BossType.Ahriman => Color.FromRgb(239, 68, 68),    // red
                _ => Colors.White
            };
            string bossName = boss switch
            {
                BossType.WhiteDiv => "دیو سپید",
                BossType.Dragon => "اژدها",
                BossType.Zahhak => "ضحاک",
                BossType.Ahriman => "اهریمن",
                _ => "?"
            };
            string emoji = boss switch
            {
                BossType.WhiteDiv => "👹",
                BossType.Dragon => "🐉",
                BossType.Zahhak => "🐍",
                BossType.Ahriman => "😈",
                _ => "👾"
            };

            // Spawn near the top center
            double startX = GameCanvas.ActualWidth > 0 ? GameCanvas.ActualWidth / 2 : 400;
            // Bosses use a 40 px radius and a fixed starting height of 80 px, near the top centre
            // of the canvas.
            double radius = 40;
            double startY = 80;

            var shape = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = new SolidColorBrush(Color.FromArgb(204, color.R, color.G, color.B)),
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 4,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = color
                }
            };

            Canvas.SetLeft(shape, startX - radius);
            Canvas.SetTop(shape, startY - radius);
            Panel.SetZIndex(shape, 50);
            GameCanvas.Children.Add(shape);

            // BaseX is the centre of the boss's sway, and CurrentPhase starts at 1 for the phase
            // logic in each boss's update method.
            var m = new ShahnamehMeteor
            {
                Type = MeteorType.Boss,
                BossKind = boss,
                Shape = shape,
                X = startX,
                Y = startY,
                BaseX = startX,
                Vx = 0,
                Vy = 0,
                Radius = radius,
                Hp = hp,
                MaxHp = hp,
                Damage = 30,
                ScoreValue = scoreValue,
                CurrentPhase = 1
            };

            // Boss HP label
            var label = new TextBlock
            {
                Text = $"{emoji} {bossName}  HP {hp}/{hp}",
                FontSize = 16,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(color),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 15, ShadowDepth = 0, Opacity = 1, Color = color
                }
            };
            // The Tag links the label to its boss so CleanupBossLabels can tell when to remove it.
            label.Tag = m;
            Panel.SetZIndex(label, 200);
            GameCanvas.Children.Add(label);
            Canvas.SetLeft(label, startX - 100);
            Canvas.SetTop(label, 20);

            // UpdateBoss moves and rewrites the label through this reference each tick.
            m.HpLabel = label;
            // Joining _meteors makes the boss a target for projectiles and abilities.
            _meteors.Add(m);

            // Boss enters dramatically
            ShowAbilityToast($"{emoji} {bossName} ظاهر شد!");
            AppLogger.Info($"[SHAHNAMEH-PLAY] Boss spawned: {bossName} (wave {_currentWave}, hp {hp})", "GAME");
        }

        /// <summary>
        /// Refreshes the boss's HP label, runs the behaviour for its kind, and moves its shape to
        /// the new position.
        /// </summary>
        private void UpdateBoss(ShahnamehMeteor m, double dt)
        {
            // Update HP label
            if (m.HpLabel != null)
            {
                // Replaces the spawn text, which had the emoji and name, with HP and phase only;
                // the label sits 100 px left of the boss centre and 30 px above its top.
                m.HpLabel.Text = $"HP {m.Hp}/{m.MaxHp}  (فاز {m.CurrentPhase})";
                Canvas.SetLeft(m.HpLabel, m.X - 100);
                Canvas.SetTop(m.HpLabel, m.Y - m.Radius - 30);
            }

            switch (m.BossKind)
            {
                case BossType.WhiteDiv:
                    UpdateWhiteDiv(m, dt);
                    break;
                case BossType.Dragon:
                    UpdateDragon(m, dt);
                    break;
                case BossType.Zahhak:
                    UpdateZahhak(m, dt);
                    break;
                case BossType.Ahriman:
                    UpdateAhriman(m, dt);
                    break;
            }

            // Update visual position
            Canvas.SetLeft(m.Shape, m.X - m.Radius);
            Canvas.SetTop(m.Shape, m.Y - m.Radius);
        }

        // Boss 1: White Div — swoops side to side, spawns more sub-meteors each phase
        private void UpdateWhiteDiv(ShahnamehMeteor m, double dt)
        {
            // Phase by remaining HP thirds
            int phase = m.Hp > m.MaxHp * 2 / 3 ? 1 : m.Hp > m.MaxHp / 3 ? 2 : 3;
            // With MaxHp 25, the integer thresholds are 16 and 8: HP 17 to 25 is phase 1, 9 to 16
            // is phase 2, and 8 or below is phase 3.
            if (phase != m.CurrentPhase)
            {
                m.CurrentPhase = phase;
                ShowAbilityToast($"⚠\uFE0F دیو سپید — فاز {phase}!");
            }

            // Horizontal swoop (sine wave)
            m.CurrentRotation += dt;
            // CurrentRotation works as both the sway angle clock and the volley timer; resetting
            // it after each volley also restarts the sway from BaseX.
            double t = m.CurrentRotation;
            // Sways ±40 px around BaseX at 0.9 rad/s and holds at y = 80.
            m.X = m.BaseX + (Math.Sin(t * 0.9) * 40); // swoop ±40
            m.Y = 80; // never descends

            // One sub-meteor per interval, plus one more for each phase after the first
            double interval = phase == 1 ? 2.0 : phase == 2 ? 1.5 : 1.0;
            // One sub-meteor every 2 s in phase 1, two every 1.5 s in phase 2, and three every 1 s
            // in phase 3, 60 px apart.
            if (t > interval)
            {
                m.CurrentRotation = 0;
                SpawnSubMeteor(m.X, m.Y + 40);
                if (phase >= 2) SpawnSubMeteor(m.X - 60, m.Y + 40);
                if (phase >= 3) SpawnSubMeteor(m.X + 60, m.Y + 40);
            }
        }

        // Boss 2: Dragon — wide sweep, one sub-meteor per head, heads drop as HP falls
        private void UpdateDragon(ShahnamehMeteor m, double dt)
        {
            m.CurrentRotation += dt;
            double t = m.CurrentRotation;
            m.X = m.BaseX + (Math.Sin(t * 1.5) * 120); // wide horizontal sweep
            m.Y = 100;

            // Spawn volleys: 1 sub-meteor per 13 HP remaining
            int heads = Math.Max(1, (m.Hp + 12) / 13);
            // The head count is HP divided by 13, rounded up, with a minimum of 1: 40 HP gives 4,
            // 27 gives 3, 14 gives 2 and 13 gives 1. CurrentPhase changes only when the head count
            // drops below it.
            if (heads < m.CurrentPhase)
            {
                m.CurrentPhase = heads;
                ShowAbilityToast($"🐉 یک سر اژدها قطع شد! ({heads} سر باقی)");
            }

            if (t > 1.8)
            {
                m.CurrentRotation = 0;
                for (int i = 0; i < heads; i++)
                {
                    // One sub-meteor per head every 1.8 s, spaced 60 px apart around the dragon: 4
                    // heads fire at offsets −90, −30, +30 and +90.
                    SpawnSubMeteor(m.X + (i - (heads - 1) / 2.0) * 60, m.Y + 40);
                }
            }
        }

        // Boss 3: Zahhak — serpent sweep, constant snake shots
        private void UpdateZahhak(ShahnamehMeteor m, double dt)
        {
            // Sways slowly, ±30 px at 0.6 rad/s, and fires two sub-meteors 60 px either side every
            // 1.5 s, whatever its HP.
            m.CurrentRotation += dt;
            double t = m.CurrentRotation;

            // Snake-like sinusoid movement
            m.X = m.BaseX + (Math.Sin(t * 0.6) * 30);
            m.Y = 100;

            // Spawn 2 sub-meteors every 1.5 s (constant pressure)
            if (t > 1.5)
            {
                m.CurrentRotation = 0;
                SpawnSubMeteor(m.X - 60, m.Y + 30);
                SpawnSubMeteor(m.X + 60, m.Y + 30);
            }
        }

        // Boss 4: Ahriman — three-shot fan, faster with an extra shot below 50% HP
        private void UpdateAhriman(ShahnamehMeteor m, double dt)
        {
            // Phase 2 trigger: at 50% HP, fires every 0.6s and adds a shot below the fan
            int phase = m.Hp > m.MaxHp / 2 ? 1 : 2;
            // With MaxHp 80, HP above 40 is phase 1 and 40 or below is phase 2; the toast shows
            // once, when the phase changes.
            if (phase != m.CurrentPhase)
            {
                m.CurrentPhase = phase;
                ShowAbilityToast("😈 اهریمن خشمگین شد!");
            }

            // Slow horizontal sweep
            m.CurrentRotation += dt;
            double t = m.CurrentRotation;
            m.X = m.BaseX + (Math.Sin(t * 0.7) * 50); // ±50 sweep
            m.Y = 100; // never descends

            // Fan every 1.2s in phase 1, 0.6s in phase 2
            double interval = phase == 1 ? 1.2 : 0.6;
            // A three-shot fan 80 px apart every 1.2 s, or every 0.6 s in phase 2 with a fourth
            // shot 80 px below the centre.
            if (t > interval)
            {
                m.CurrentRotation = 0;
                SpawnSubMeteor(m.X - 80, m.Y + 40);
                SpawnSubMeteor(m.X, m.Y + 40);
                SpawnSubMeteor(m.X + 80, m.Y + 40);
                if (phase == 2)
                {
                    SpawnSubMeteor(m.X, m.Y + 80); // extra center shot
                }
            }
        }

        // Spawn a normal shadow meteor (boss basic attack)
        private void SpawnSubMeteor(double x, double y)
        {
            // Adds a 12 px, 1 HP Normal meteor at the given point, so bosses attack from
            // mid-screen rather than from above the top edge.
            double radius = 12;
            var shape = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = new SolidColorBrush(Color.FromRgb(249, 115, 22)),
                Stroke = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                StrokeThickness = 2,
            };
            Canvas.SetLeft(shape, x - radius);
            Canvas.SetTop(shape, y - radius);
            Panel.SetZIndex(shape, 20);
            GameCanvas.Children.Add(shape);

            // As a Normal meteor it falls through UpdateMeteors at 120 px/s with up to ±40 px/s
            // drift, hurts Earth by 10 on landing and is worth 10 points.
            var child = new ShahnamehMeteor
            {
                Type = MeteorType.Normal,
                Shape = shape,
                X = x,
                Y = y,
                Vx = (_rng.NextDouble() - 0.5) * 80,
                Vy = 120,
                Radius = radius,
                Hp = 1,
                Damage = 10,
                ScoreValue = 10
            };
            _meteors.Add(child);
        }
    }
}
