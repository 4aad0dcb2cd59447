/*
 * Runs one tower-defense match inside a WPF user control: enemies picked from the stage's pool
 * fall down a canvas toward a base strip at its bottom, and heroes dragged from a card panel into
 * four slots shoot the nearest enemy in range. A 16 ms DispatcherTimer drives GameLoop_Tick, which
 * spawns, moves, settles base hits, runs hero combat and advances waves, while drag handlers and
 * overlay buttons share the same fields for gold, HP, wave, pause and game-over state. Player
 * progress is read once from PahlevanPlayerData and written back at unload, game over, exit, each
 * upgrade, offline claim and prestige. Effects are short WPF animations whose Completed handlers
 * remove their own elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.PahlevananDefense.Engine;
using GalmeLin.APP.PahlevananDefense.Models;

namespace GalmeLin.APP.PahlevananDefense;

public partial class PahlevanGamePlay : UserControl
{
    /// <summary>
    /// Persistent progress loaded once in the constructor; its upgrade levels and prestige level
    /// are read on every attack and reward, while its Gold and Gems lag behind the live _gold and
    /// _gems until one of the save points copies them back.
    /// </summary>
    private readonly PahlevanPlayerData _data;
    private readonly PahlevanStageConfig _stage;
    /// <summary>
    /// Shared by enemy-type choice, spawn x jitter, damage-text jitter and particle directions.
    /// </summary>
    private readonly Random _rng = new();
    private readonly DispatcherTimer _gameTimer;
    /// <summary>
    /// Live enemies in spawn order; the game loop walks it backwards because enemies are removed by
    /// index while iterating.
    /// </summary>
    private readonly List<PahlevanEnemyUnit> _enemies = new();
    /// <summary>
    /// Index matches _slotBorders; null means the slot is empty, and every non-null entry attacks
    /// once its cooldown ends on each tick.
    /// </summary>
    private readonly PahlevanHeroUnit?[] _slots = new PahlevanHeroUnit?[4];
    /// <summary>
    /// Filled in the constructor from the named Slot1 to Slot4 borders so a slot index means the
    /// same thing here and in _slots.
    /// </summary>
    private readonly Border[] _slotBorders = new Border[4];
    /// <summary>
    /// Exists only while a drag is past its start threshold; it is added to RootGrid and removed on
    /// mouse up.
    /// </summary>
    private Border? _dragGhost;
    private PahlevanHeroId? _draggingHero;
    /// <summary>
    /// Pointer position at mouse down, in RootGrid coordinates, against which the 8 px drag
    /// threshold is measured.
    /// </summary>
    private Point _mouseStartPoint;
    /// <summary>
    /// False between mouse down and the first move past the threshold, so a plain click on a card
    /// never places a hero.
    /// </summary>
    private bool _isDragging;

    /// <summary>
    /// Guards RenderBase so the moon icon and base strip are added once; neither RestartGame nor
    /// prestige clears it, so those decorations stay across restarts.
    /// </summary>
    private bool _baseRendered;

    /// <summary>
    /// Current and maximum base HP; the maximum is the stage value plus 20% per BaseHpLevel above
    /// 1, so a stage value of 1000 at level 3 gives 1000 × 1.4 = 1400.
    /// </summary>
    private double _baseHp;
    private double _baseHpMax;
    /// <summary>
    /// Wave in progress, starting at 1; it also becomes HighestWave at game over if larger.
    /// </summary>
    private int _wave = 1;
    private int _gold;
    private int _gems;
    private int _enemiesKilled;
    /// <summary>
    /// Counts spawn attempts in the current wave up to EnemiesPerWave; the wave ends only when this
    /// is full and no enemy remains.
    /// </summary>
    private int _spawnedThisWave;
    /// <summary>
    /// MinValue makes the first spawn check in a match pass at once.
    /// </summary>
    private DateTime _lastSpawnTime = DateTime.MinValue;
    /// <summary>
    /// Basis for the per-tick dt; it is reset right before each timer start so the first frame does
    /// not measure time spent loading or in an overlay.
    /// </summary>
    private DateTime _lastFrameTime = DateTime.UtcNow;
    /// <summary>
    /// With eight enemies per wave, the first spawns at once and the last about 7 × 1.8 = 12.6 s
    /// later.
    /// </summary>
    private readonly TimeSpan _spawnInterval = TimeSpan.FromSeconds(1.8);
    private const int EnemiesPerWave = 8;
    /// <summary>
    /// Set by GameOver; stops the loop body and blocks new drags until restart or prestige clears
    /// it.
    /// </summary>
    private bool _isGameOver;

    /// <summary>
    /// Only makes the tick return early; the timer itself keeps firing unless something stops it.
    /// </summary>
    private bool _isPaused;
    /// <summary>
    /// Gold from kills in this match only, shown on the game-over screen; offline income and
    /// upgrades do not touch it.
    /// </summary>
    private int _sessionGoldEarned;

    /// <summary>
    /// Named XAML elements exist only after InitializeComponent, so it must run before the slot
    /// array is filled.
    /// </summary>
    public PahlevanGamePlay()
    {
        InitializeComponent();

        // The stage is looked up from the saved LastStage, so progress must be loaded first.
        _data = PahlevanPlayerData.Load();
        _stage = PahlevanStageRegistry.Get(_data.LastStage);

        _gold = _data.Gold;
        _gems = _data.Gems;
        // Same formula as RestartGame and UpgBaseHpBtn_Click; at BaseHpLevel 1 the factor is
        // exactly 1.
        _baseHpMax = _stage.BaseHp * (1.0 + (_data.BaseHpLevel - 1) * 0.2);
        _baseHp = _baseHpMax;

        _slotBorders[0] = Slot1;
        _slotBorders[1] = Slot2;
        _slotBorders[2] = Slot3;
        _slotBorders[3] = Slot4;

        // About 60 ticks per second; the timer is only started once the canvas has a size, in
        // OnLoaded.
        _gameTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _gameTimer.Tick += GameLoop_Tick;

        // Loading work and saving on unload are tied to the control's lifetime rather than done in
        // the constructor.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Shows offline income and the hero cards, fills the HUD, then defers base drawing and the
    /// timer start until layout has given the canvas a size.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            ComputeOfflineIncome();
            RenderHeroSlots();
            UpdateHud();

            // رندر دژ بعد از اینکه Canvas ارتفاع گرفت
            Dispatcher.InvokeAsync(() =>
            {
                // Queued at Loaded priority so the canvas has been measured; the frame clock is
                // reset immediately before Start so the first dt is near zero.
                RenderBase();
                _lastFrameTime = DateTime.UtcNow;
                _gameTimer.Start();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            // Only the synchronous setup above is covered; the queued lambda runs later, outside
            // this try.
            MessageBox.Show("خطا: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saving LastClosed here is what lets ComputeOfflineIncome measure the time away on the next
    /// load; both use local time.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _gameTimer.Stop();
        _data.Gold = _gold;
        _data.Gems = _gems;
        _data.LastClosed = DateTime.Now;
        _data.Save();
    }

    // ===== رندر دژ =====
    private void RenderBase()
    {
        // Draws a moon icon at the top centre and a 30 px base strip across the bottom of the
        // canvas, once per control.
        if (BattleCanvas == null) return;

        // اگه قبلاً رندر شده، دوباره رندرش نکن
        if (_baseRendered) return;

        // Actual sizes are zero until layout has run, which is why the method reschedules itself
        // below.
        double w = BattleCanvas.ActualWidth;
        double h = BattleCanvas.ActualHeight;

        // اگه ابعاد هنوز صفر هستن، یه بار دیگه امتحان کن
        if (w <= 0 || h <= 0)
        {
            // Retries through the dispatcher queue at Loaded priority until the canvas has a
            // positive width and height.
            Dispatcher.InvokeAsync(RenderBase, System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        // Set only after the size check, so a retry still draws when the size arrives.
        _baseRendered = true;

        // ماه نشان بالای دژ
        var moonIcon = new TextBlock
        {
            Text = "🌑",
            FontSize = 40,
            Opacity = 0.8
        };
        // The 40 px glyph is shifted left by half its size to sit roughly centred.
        Canvas.SetLeft(moonIcon, w / 2 - 20);
        Canvas.SetTop(moonIcon, 10);
        Canvas.SetZIndex(moonIcon, 5);
        BattleCanvas.Children.Add(moonIcon);

        // دژ پایین
        var baseBorder = new Border
        {
            Width = w,
            Height = 30,
            Background = new SolidColorBrush(Color.FromRgb(42, 31, 69)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(139, 92, 246)),
            BorderThickness = new Thickness(2, 2, 2, 0)
        };
        Canvas.SetLeft(baseBorder, 0);
        // The strip covers the bottom 30 px; enemies count as reaching the base at 40 px above the
        // bottom, 10 px before its top edge.
        Canvas.SetTop(baseBorder, h - 30);
        Canvas.SetZIndex(baseBorder, 2);
        BattleCanvas.Children.Add(baseBorder);
    }

    // ===== دشمن =====
    private void SpawnEnemy()
    {
        // Picks a random enemy type from the stage pool and adds it near the top centre; with no
        // pool or canvas it adds nothing, yet the loop still counts the attempt toward the wave.
        if (_stage.BasicPool == null || _stage.BasicPool.Length == 0 || BattleCanvas == null) return;

        // Uniform pick over the array, so a type listed twice is twice as likely.
        var enemyType = _stage.BasicPool[_rng.Next(_stage.BasicPool.Length)];
        var enCfg = PahlevanEnemyRegistry.Get(enemyType);

        var visual = new TextBlock
        {
            Text = enCfg.Emoji,
            FontSize = 36
        };
        Panel.SetZIndex(visual, 10);
        BattleCanvas.Children.Add(visual);

        // Centre plus up to ±50 px; on a 400 px wide canvas the x lies in [150, 250).
        double startX = BattleCanvas.ActualWidth / 2 + ((_rng.NextDouble() - 0.5) * 100.0);

        // Position is the centre of the visual and is what hero range checks and effects use; HP
        // starts full.
        var en = new PahlevanEnemyUnit
        {
            Config = enCfg,
            Visual = visual,
            Position = new Point(startX, 50),
            PathIndex = 0,
            CurrentHp = enCfg.BaseHp,
            MaxHp = enCfg.BaseHp
        };
        // 18 is half of the 36 px font size, centring the glyph on Position.
        Canvas.SetLeft(visual, en.Position.X - 18);
        Canvas.SetTop(visual, en.Position.Y - 18);

        // انیمیشن درجا
        StartIdleAnimation(visual);
        // Added after its visual is on the canvas, so any enemy in the list has something to
        // remove.
        _enemies.Add(en);
    }

    private void GameLoop_Tick(object? sender, EventArgs e)
    {
        if (_isGameOver || _isPaused) return;
        if (BattleCanvas == null) return;

        // Exceptions inside a tick are swallowed so one bad frame does not stop the timer.
        try
        {
            var now = DateTime.UtcNow;
            // Seconds since the previous processed tick; paused ticks return before updating the
            // clock, so the first tick after a resume sees the whole pause.
            double dt = (now - _lastFrameTime).TotalSeconds;
            // Clamping to 0.1 s limits how far enemies jump after a pause or a stall.
            if (dt > 0.1) dt = 0.1;
            _lastFrameTime = now;

            // Spawn
            if (_spawnedThisWave < EnemiesPerWave && (now - _lastSpawnTime) > _spawnInterval)
            {
                // Time is stamped before spawning so the next spawn waits a full interval.
                _lastSpawnTime = now;
                SpawnEnemy();
                // Incremented even if SpawnEnemy added nothing, so an empty pool still lets the
                // wave finish.
                _spawnedThisWave++;
            }

            // حرکت دشمن
            for (int i = _enemies.Count - 1; i >= 0; i--)
            {
                // Backward iteration keeps indices valid after TryRemoveEnemyAt; this extra check
                // keeps i in range.
                if (i >= _enemies.Count) continue;
                var en = _enemies[i];

                // Enemies fall straight down at Speed pixels per second; at speed 60 and dt 0.016
                // they move about 0.96 px, and x never changes.
                en.Position = new Point(en.Position.X, en.Position.Y + (en.Config.Speed * dt));
                Canvas.SetTop(en.Visual, en.Position.Y - 18);

                // Reaching 40 px above the canvas bottom costs the base that enemy's damage,
                // shakes the screen and removes the enemy.
                if (en.Position.Y >= BattleCanvas.ActualHeight - 40)
                {
                    _baseHp -= en.Config.DamageToBase;
                    ShakeScreen(8, 200);
                    TryRemoveEnemyAt(i);
                    // Game over returns immediately, so hero combat and the wave check are skipped
                    // for this tick.
                    if (_baseHp <= 0)
                    {
                        _baseHp = 0;
                        UpdateHud();
                        GameOver();
                        return;
                    }
                }
            }

            // پهلوان‌ها جنگ می‌کنن
            foreach (var hero in _slots)
            {
                // Empty slots are skipped; each hero fires at most once per tick because of its
                // cooldown.
                if (hero != null)
                    UpdateHeroCombat(hero, now);
            }

            // Wave complete
            if (_spawnedThisWave >= EnemiesPerWave && _enemies.Count == 0 && !_isGameOver)
            {
                // A wave ends when all its enemies were spawned and none remain, whether killed or
                // having reached the base.
                _wave++;
                _spawnedThisWave = 0;
                // Stamping now makes the next wave's first enemy wait a full spawn interval,
                // giving the banner time to show.
                _lastSpawnTime = now;
                ShowWaveBanner();
            }

            UpdateHud();
        }
        catch { }
    }

    // ===== ترکیب پهلوانان در باتل =====
    private void UpdateHeroCombat(PahlevanHeroUnit hero, DateTime now)
    {
        // Finds the nearest enemy inside range, applies scaled damage at once, starts the shot
        // effects, sets the next cooldown and kills the target if its HP drops to zero or below.
        if (now < hero.CooldownEnd) return;

        PahlevanEnemyUnit? target = null;
        double best = double.MaxValue;
        // Range and distances are compared squared to avoid square roots; a range of 150 gives
        // 22500.
        double rangeSq = hero.Config.BaseRange * hero.Config.BaseRange;

        foreach (var en in _enemies)
        {
            var dx = en.Position.X - hero.Position.X;
            var dy = en.Position.Y - hero.Position.Y;
            var distSq = dx * dx + dy * dy;

            // Strict less-than keeps the earlier enemy in the list when two are equally near.
            if (distSq <= rangeSq && distSq < best)
            {
                best = distSq;
                target = en;
            }
        }

        if (target == null) return;

        // Damage gets +10% per HeroDamageLevel above 1 and +20% per prestige level; base 20 at
        // level 3 with prestige 1 gives 20 × 1.2 × 1.2 = 28.8, shown as -28.
        double damageLevelFactor = 1.0 + (_data.HeroDamageLevel - 1) * 0.1;
        double prestigeMult = 1.0 + _data.PrestigeLevel * 0.2;
        double finalDmg = hero.Config.BaseDamage * damageLevelFactor * prestigeMult;
        target.CurrentHp -= finalDmg;
        AnimateHeroShoot(hero, target.Position);
        ShowFloatingDamage($"-{(int)finalDmg}", target.Position);
        FlashEnemyRed(target);
        double attackSpeedLevelFactor = 1.0 + (_data.HeroAttackSpeedLevel - 1) * 0.05;
        // Cooldown is one over the scaled attack speed, with the divisor floored at 0.1 so it
        // never exceeds 10 s; speed 1.5 at level 5 gives 1.5 × 1.2 = 1.8, about 0.56 s.
        hero.CooldownEnd = now.AddSeconds(1.0 / Math.Max(0.1, hero.Config.BaseAttackSpeed * attackSpeedLevelFactor));

        // Damage lands before the arrow animation finishes, so the arrow is only a visual.
        if (target.CurrentHp <= 0)
            KillEnemy(target);
    }

    /// <summary>
    /// Fallback shot effect for heroes whose visual is not a Canvas: a line that fades over 180 ms
    /// and then removes itself.
    /// </summary>
    private void DrawAttackLine(Point from, Point to)
    {
        var line = new Line
        {
            X1 = from.X,
            Y1 = from.Y,
            X2 = to.X,
            Y2 = to.Y,
            Stroke = new SolidColorBrush(Color.FromArgb(0xDD, 0xFB, 0xBF, 0x24)),
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        Panel.SetZIndex(line, 20);
        BattleCanvas.Children.Add(line);

        var anim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180));
        // The line removes itself once faded, so no other code needs to track it.
        anim.Completed += (_, _) => { try { BattleCanvas.Children.Remove(line); } catch { } };
        line.BeginAnimation(OpacityProperty, anim);
    }

    /// <summary>
    /// Removes the enemy if it is still listed, pays its gold reward and counts the kill.
    /// </summary>
    private void KillEnemy(PahlevanEnemyUnit en)
    {
        // IndexOf guards against an enemy already taken out of the list.
        int idx = _enemies.IndexOf(en);
        if (idx >= 0) TryRemoveEnemyAt(idx);

        // Gold gets +10% per GoldRateLevel above 1 and +10% per prestige level, truncated; a
        // 10-gold enemy at level 2 with prestige 1 pays 10 × 1.1 × 1.1 = 12.1, so 12.
        double goldRateFactor = 1.0 + (_data.GoldRateLevel - 1) * 0.1;
        double prestigeMult = 1.0 + _data.PrestigeLevel * 0.1;
        var reward = (int)(en.Config.GoldReward * goldRateFactor * prestigeMult);
        _gold += reward;
        _sessionGoldEarned += reward;
        _enemiesKilled++;

        SpawnParticleExplosion(en.Position);
        ShowFloatingText($"+{reward} طلا", en.Position, "#FBBF24");
    }

    // متن شناور
    private void ShowFloatingText(string text, Point pos, string colorHex)
    {
        // Text placed 20 px above pos that rises a further 40 px and fades over 800 ms, then
        // removes itself; colorHex must parse with ColorConverter.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeights.Black,
            Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex)!)
        };
        Canvas.SetLeft(tb, pos.X);
        Canvas.SetTop(tb, pos.Y - 20);
        Panel.SetZIndex(tb, 30);
        BattleCanvas.Children.Add(tb);

        // Both animations share the 800 ms duration, so the fade's Completed also marks the end of
        // the rise.
        var moveAnim = new System.Windows.Media.Animation.DoubleAnimation(pos.Y - 20, pos.Y - 60, TimeSpan.FromMilliseconds(800));
        var fadeAnim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(800));
        fadeAnim.Completed += (_, _) => { try { BattleCanvas.Children.Remove(tb); } catch { } };

        tb.BeginAnimation(Canvas.TopProperty, moveAnim);
        tb.BeginAnimation(OpacityProperty, fadeAnim);
    }

    private void ShowWaveBanner()
    {
        // Placed on RootGrid rather than the canvas so Grid alignment can centre it over the whole
        // control.
        var txt = new TextBlock
        {
            Text = $"موج {_wave}",
            FontSize = 44,
            FontWeight = FontWeights.Black,
            Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        RootGrid.Children.Add(txt);
        Panel.SetZIndex(txt, 500);

        // The banner stays fully visible for 600 ms, then fades over 500 ms and removes itself.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500))
        {
            BeginTime = TimeSpan.FromMilliseconds(600)
        };
        anim.Completed += (_, _) => { try { RootGrid.Children.Remove(txt); } catch { } };
        txt.BeginAnimation(OpacityProperty, anim);
    }

    private void TryRemoveEnemyAt(int index)
    {
        // Out-of-range indices are ignored rather than thrown, so callers may pass a stale index.
        if (index < 0 || index >= _enemies.Count) return;
        var en = _enemies[index];
        // The visual is removed before the list entry, so a visual is never left behind by an
        // enemy taken from the list.
        try { BattleCanvas.Children.Remove(en.Visual); } catch { }
        _enemies.RemoveAt(index);
    }

    /// <summary>
    /// Stops the timer, saves gold, gems and records, then fills and shows the game-over overlay.
    /// </summary>
    private void GameOver()
    {
        _isGameOver = true;
        _gameTimer.Stop();

        _data.Gold = _gold;
        _data.Gems = _gems;
        // HighScore holds the kill count of the best match; HighestWave holds the wave in progress
        // when the base fell.
        if (_enemiesKilled > _data.HighScore)
            _data.HighScore = _enemiesKilled;
        if (_wave > _data.HighestWave)
            _data.HighestWave = _wave;
        _data.Save();

        // نمایش نتایج باخت
        if (GoWaveText != null) GoWaveText.Text = _wave.ToString();
        if (GoKillsText != null) GoKillsText.Text = _enemiesKilled.ToString();
        if (GoGoldText != null) GoGoldText.Text = _sessionGoldEarned.ToString();
        if (GoRecordText != null) GoRecordText.Text = _data.HighScore.ToString();

        if (GameOverOverlay != null)
            GameOverOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clears enemies and placed heroes, reloads gold and gems from _data and resets match counters
    /// before starting the timer again.
    /// </summary>
    private void RestartGame()
    {
        _gameTimer.Stop();

        // پاک کردن دشمنان
        foreach (var en in _enemies.ToList())
        {
            try { BattleCanvas.Children.Remove(en.Visual); } catch { }
        }
        _enemies.Clear();

        // ریست اسلات‌ها
        for (int i = 0; i < 4; i++)
        {
            if (_slots[i] != null)
            {
                try
                {
                    var heroVisual = _slots[i]!.Visual;
                    if (heroVisual != null) BattleCanvas?.Children.Remove(heroVisual);
                }
                catch { }
            }
            _slots[i] = null;
            // Same empty-slot colours as the prestige reset.
            _slotBorders[i].Background = new SolidColorBrush(Color.FromRgb(26, 16, 37));
            _slotBorders[i].BorderBrush = new SolidColorBrush(Color.FromRgb(75, 85, 99));
        }
        // Rebuilding the cards re-enables those dimmed when their hero was placed.
        RenderHeroSlots();

        // ریست متغیرها
        _gold = _data.Gold;
        // _data holds the amounts saved at game over or at upgrades, so gold from the lost match
        // carries into the new one.
        _gems = _data.Gems;
        _baseHpMax = _stage.BaseHp * (1.0 + (_data.BaseHpLevel - 1) * 0.2);
        _baseHp = _baseHpMax;
        _wave = 1;
        _enemiesKilled = 0;
        _spawnedThisWave = 0;
        _isGameOver = false;
        _isPaused = false;
        if (PauseButton != null) PauseButton.Content = "⏸";
        // MinValue again lets the first enemy of the new match spawn on the first tick.
        _lastSpawnTime = DateTime.MinValue;
        _lastFrameTime = DateTime.UtcNow;
        _sessionGoldEarned = 0;

        if (GameOverOverlay != null)
            GameOverOverlay.Visibility = Visibility.Collapsed;

        UpdateHud();
        _gameTimer.Start();
    }

    // ===== HERO SLOTS PANEL =====
    private void RenderHeroSlots()
    {
        // Rebuilds the card panel from the first four heroes in registry order, ignoring any
        // further ones.
        if (HeroSlotsPanel == null) return;
        HeroSlotsPanel.Children.Clear();

        // فقط Top 4
        var displayHeroes = PahlevanHeroRegistry.All.Take(4).ToList();
        // Each card reflects the hero's saved unlock state from _data.
        foreach (var cfg in displayHeroes)
        {
            var prog = _data.GetHero(cfg.Id);
            HeroSlotsPanel.Children.Add(CreateHeroCard(cfg, prog));
        }
    }

    /// <summary>
    /// Unlocked cards show the hero's name and can be dragged; locked ones show a lock and
    /// UnlockCost and get no Tag and no handlers.
    /// </summary>
    private Border CreateHeroCard(PahlevanHeroConfig cfg, PahlevanHeroProgress prog)
    {
        var card = new Border
        {
            Width = 70,
            Height = 70,
            Background = new SolidColorBrush(prog.Unlocked ? Color.FromRgb(42, 31, 69) : Color.FromRgb(15, 10, 26)),
            BorderBrush = new SolidColorBrush(prog.Unlocked ? Color.FromRgb(251, 191, 36) : Color.FromRgb(75, 85, 99)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(4),
            Cursor = prog.Unlocked ? Cursors.Hand : Cursors.Arrow
        };

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        // ایموجی
        stack.Children.Add(new TextBlock
        {
            Text = cfg.Emoji,
            FontSize = 24,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        // اسم یا قفل
        stack.Children.Add(new TextBlock
        {
            Text = prog.Unlocked ? cfg.NameFa ?? "" : $"🔒 {cfg.UnlockCost}",
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(prog.Unlocked ? Color.FromRgb(251, 191, 36) : Color.FromRgb(239, 68, 68)),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        card.Child = stack;

        // فقط پهلوانان آنلاک شده امکان درگ کردن دارن
        if (prog.Unlocked)
        {
            // The hero id in Tag is what the drag handlers and PlaceHeroInSlot use to identify and
            // later dim the card.
            card.Tag = cfg.Id;
            // Preview events reach the card before its child text blocks, so presses on the emoji
            // or name still start a drag.
            card.PreviewMouseLeftButtonDown += HeroCard_MouseDown;
            card.PreviewMouseMove += HeroCard_MouseMove;
            card.PreviewMouseLeftButtonUp += HeroCard_MouseUp;
        }

        return card;
    }

    private void HeroCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Ignores cards without a hero id and any press while paused or after game over.
        if (sender is not Border b || b.Tag is not PahlevanHeroId id) return;
        if (_isPaused || _isGameOver) return;

        _draggingHero = id;
        // Recorded in RootGrid coordinates, the same space used for the ghost and the slot hit
        // test.
        _mouseStartPoint = e.GetPosition(RootGrid);
        _isDragging = false;

        // Capturing the mouse keeps move and up events on this card while the pointer travels over
        // the slots.
        try { b.CaptureMouse(); } catch { }
        e.Handled = true;
    }

    private void HeroCard_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggingHero == null) return;
        var currentPos = e.GetPosition(RootGrid);

        if (!_isDragging)
        {
            // Manhattan distance; moving 5 px right and 4 px down gives 9, enough to start a drag.
            double dist = Math.Abs(currentPos.X - _mouseStartPoint.X) + Math.Abs(currentPos.Y - _mouseStartPoint.Y);
            if (dist < 8) return;

            _isDragging = true;
            var cfg = PahlevanHeroRegistry.Get(_draggingHero.Value);

            // The ghost is created once per drag; IsHitTestVisible false keeps it from
            // intercepting mouse input.
            _dragGhost = new Border
            {
                Width = 56,
                Height = 56,
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0xFB, 0xBF, 0x24)),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(28),
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = cfg.Emoji,
                    FontSize = 28,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // Spanning three rows and aligning top-left lets Margin act as an absolute offset
            // inside RootGrid.
            Grid.SetRow(_dragGhost, 0);
            Grid.SetRowSpan(_dragGhost, 3);
            RootGrid.Children.Add(_dragGhost);
            Panel.SetZIndex(_dragGhost, 999);
        }

        if (_dragGhost != null)
        {
            // 28 is half the ghost's 56 px size, centring it on the pointer.
            _dragGhost.Margin = new Thickness(currentPos.X - 28, currentPos.Y - 28, 0, 0);
        }
    }

    private void HeroCard_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging && _draggingHero != null)
        {
            var currentPos = e.GetPosition(RootGrid);

            // Each slot's top-left is mapped into RootGrid space and its rendered size forms the
            // drop rectangle; the first slot containing the pointer wins.
            for (int i = 0; i < 4; i++)
            {
                var slotBorder = _slotBorders[i];
                var topLeft = slotBorder.TranslatePoint(new Point(0, 0), RootGrid);
                var slotRect = new Rect(topLeft, slotBorder.RenderSize);

                if (slotRect.Contains(currentPos))
                {
                    PlaceHeroInSlot(_draggingHero.Value, i);
                    break;
                }
            }
        }

        // Ghost, drag state and capture are cleared on every release, whether or not a hero was
        // placed.
        if (_dragGhost != null)
        {
            try { RootGrid.Children.Remove(_dragGhost); } catch { }
            _dragGhost = null;
        }
        _isDragging = false;
        _draggingHero = null;

        // Release mouse capture
        if (sender is Border b)
        {
            try { b.ReleaseMouseCapture(); } catch { }
        }
    }

    private void PlaceHeroInSlot(PahlevanHeroId id, int slotIdx)
    {
        // Invalid or already occupied slots are ignored without a message.
        if (slotIdx < 0 || slotIdx >= 4) return;
        if (_slots[slotIdx] != null) return;

        // A hero can stand in one slot only; a second drop of the same hero shows a warning and
        // does nothing.
        for (int i = 0; i < 4; i++)
        {
            if (_slots[i] != null && _slots[i]!.Config.Id == id)
            {
                MessageBox.Show("این پهلوان قبلاً در میدان قرار گرفته است!", "توجه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        var cfg = PahlevanHeroRegistry.Get(id);
        var slotBorder = _slotBorders[slotIdx];

        if (BattleCanvas == null) return;

        // The slot centre mapped into canvas space becomes the hero's position; y is clamped 30 px
        // above the canvas bottom.
        var slotCenter = slotBorder.TranslatePoint(new Point(slotBorder.ActualWidth / 2, slotBorder.ActualHeight / 2), BattleCanvas);

        double posY = slotCenter.Y;
        if (posY > BattleCanvas.ActualHeight - 30) posY = BattleCanvas.ActualHeight - 30;

        FrameworkElement? visualElem;

        // Arash and Bahram get the drawn archer Canvas, which AnimateHeroShoot animates; every
        // other hero is an emoji and gets the line effect.
        if (cfg.Id == PahlevanHeroId.Arash || cfg.Id == PahlevanHeroId.Bahram)
        {
            string color = cfg.Id == PahlevanHeroId.Arash ? "#FBBF24" : "#F97316";
            visualElem = CreateArcherVisual(color);
            Canvas.SetLeft(visualElem, slotCenter.X - 30);
            Canvas.SetTop(visualElem, posY - 50);
        }
        else
        {
            var visual = new TextBlock
            {
                Text = cfg.Emoji,
                FontSize = 36
            };
            Canvas.SetLeft(visual, slotCenter.X - 18);
            Canvas.SetTop(visual, posY - 18);
            visualElem = visual;
        }

        // Heroes draw above enemies and the base strip but below floating texts and particles.
        Panel.SetZIndex(visualElem, 15);
        BattleCanvas.Children.Add(visualElem);

        StartIdleAnimation(visualElem);

        // Position drives range checks and shot origins; a MinValue cooldown lets the hero fire on
        // the first tick an enemy is in range.
        _slots[slotIdx] = new PahlevanHeroUnit
        {
            Config = cfg,
            Visual = visualElem,
            Position = new Point(slotCenter.X, posY),
            CooldownEnd = DateTime.MinValue
        };

        // Highlights the slot as occupied until a restart or prestige repaints it.
        slotBorder.Background = new SolidColorBrush(Color.FromArgb(0x44, 0xFB, 0xBF, 0x24));
        slotBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36));

        ShowFloatingText(cfg.NameFa, new Point(slotCenter.X - 30, posY - 40), "#10B981");

        // Dims and disables the matching card so it cannot be dragged again until the panel is
        // rebuilt.
        if (HeroSlotsPanel != null)
        {
            foreach (var child in HeroSlotsPanel.Children)
            {
                if (child is Border b && b.Tag is PahlevanHeroId tagId && tagId == id)
                {
                    b.Opacity = 0.4;
                    b.IsEnabled = false;
                    break;
                }
            }
        }
    }

    private void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        // Opening upgrades pauses the loop; closing the overlay does not resume it, the pause
        // button does.
        _isPaused = true;
        if (PauseButton != null) PauseButton.Content = "▶";

        // Refreshed before showing so costs and prestige state match current gold and levels.
        UpdateUpgradeUI();
        if (UpgradeOverlay != null)
            UpgradeOverlay.Visibility = Visibility.Visible;
    }

    private void CloseUpgradeBtn_Click(object sender, RoutedEventArgs e)
    {
        if (UpgradeOverlay != null)
            UpgradeOverlay.Visibility = Visibility.Collapsed;
        // Upgrades opened from the game-over screen return to it, where the match can restart.
        if (_isGameOver && GameOverOverlay != null) GameOverOverlay.Visibility = Visibility.Visible;
    }

    private void UpdateUpgradeUI()
    {
        if (UpgradeGoldText != null) UpgradeGoldText.Text = $"طلا: {_gold} | گوهر: {_gems} | تجدید: {_data.PrestigeLevel}";

        if (PrestigeBtnText != null)
        {
            // Prestige gems are HighestWave divided by 10, truncated; wave 27 gives 2 gems.
            int newGems = _data.HighestWave / 10;
            if (_data.HighestWave >= 10)
            {
                PrestigeBtnText.Text = $"👑 تجدید قوا (+{newGems} گوهر)";
                if (PrestigeBtn != null) PrestigeBtn.IsEnabled = true;
            }
            else
            {
                PrestigeBtnText.Text = $"🔒 تجدید قوا (نیاز به موج 10 - الان: {_data.HighestWave})";
                if (PrestigeBtn != null) PrestigeBtn.IsEnabled = false;
            }
        }

        // Each cost grows linearly with its level; damage level 3 costs 300, HP level 2 costs 400.
        int costDmg = 100 * _data.HeroDamageLevel;
        int costSpd = 150 * _data.HeroAttackSpeedLevel;
        int costHp = 200 * _data.BaseHpLevel;
        int costRate = 250 * _data.GoldRateLevel;

        if (UpgDamageText != null) UpgDamageText.Text = $"⚔️ دمیج پهلوان (سطح {_data.HeroDamageLevel}) - {costDmg}";
        if (UpgAtkSpeedText != null) UpgAtkSpeedText.Text = $"⚡ سرعت حمله (سطح {_data.HeroAttackSpeedLevel}) - {costSpd}";
        if (UpgBaseHpText != null) UpgBaseHpText.Text = $"🏰 HP دژ (سطح {_data.BaseHpLevel}) - {costHp}";
        if (UpgGoldRateText != null) UpgGoldRateText.Text = $"💰 نرخ طلا (سطح {_data.GoldRateLevel}) - {costRate}";
    }

    private void UpgDamageBtn_Click(object sender, RoutedEventArgs e)
    {
        int cost = 100 * _data.HeroDamageLevel;
        if (_gold >= cost)
        {
            _gold -= cost;
            // The new level counts from the next attack, since UpdateHeroCombat reads it on every
            // shot.
            _data.HeroDamageLevel++;
            _data.Gold = _gold;
            _data.Save();
            UpdateUpgradeUI();
            UpdateHud();
        }
        else
        {
            MessageBox.Show("طلا کافی نیست!", "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpgAtkSpeedBtn_Click(object sender, RoutedEventArgs e)
    {
        int cost = 150 * _data.HeroAttackSpeedLevel;
        if (_gold >= cost)
        {
            _gold -= cost;
            // Attack speed feeds the cooldown computed after each shot, so it shows from the
            // hero's next shot.
            _data.HeroAttackSpeedLevel++;
            _data.Gold = _gold;
            _data.Save();
            UpdateUpgradeUI();
            UpdateHud();
        }
        else
        {
            MessageBox.Show("طلا کافی نیست!", "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpgBaseHpBtn_Click(object sender, RoutedEventArgs e)
    {
        int cost = 200 * _data.BaseHpLevel;
        if (_gold >= cost)
        {
            _gold -= cost;
            _data.BaseHpLevel++;
            _data.Gold = _gold;
            _data.Save();
            // The base keeps its HP fraction across the new maximum; with a stage value of 1000,
            // going from level 1 to 2 raises the maximum from 1000 to 1200 and 500 HP becomes 600.
            double oldMax = _baseHpMax;
            double newMax = _stage.BaseHp * (1.0 + (_data.BaseHpLevel - 1) * 0.2);
            // Guards the division when the old maximum is zero, treating the base as full.
            double ratio = oldMax > 0 ? _baseHp / oldMax : 1.0;
            _baseHpMax = newMax;
            _baseHp = _baseHpMax * ratio;
            UpdateUpgradeUI();
            UpdateHud();
        }
        else
        {
            MessageBox.Show("طلا کافی نیست!", "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpgGoldRateBtn_Click(object sender, RoutedEventArgs e)
    {
        int cost = 250 * _data.GoldRateLevel;
        if (_gold >= cost)
        {
            _gold -= cost;
            // The new level raises later kill rewards and offline income.
            _data.GoldRateLevel++;
            _data.Gold = _gold;
            _data.Save();
            UpdateUpgradeUI();
            UpdateHud();
        }
        else
        {
            MessageBox.Show("طلا کافی نیست!", "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateHud()
    {
        // Called on every tick, so these values track the live fields.
        if (GoldText != null) GoldText.Text = _gold.ToString();
        if (GemsText != null) GemsText.Text = _gems.ToString();
        if (WaveText != null) WaveText.Text = _wave.ToString();
        if (StageEmoji != null) StageEmoji.Text = _stage.Emoji;
        if (StageName != null) StageName.Text = _stage.NameFa;

        if (BaseHpText != null) BaseHpText.Text = $"{(int)_baseHp} / {(int)_baseHpMax}";
        if (BaseHpBarFill != null)
        {
            // Zero maximum yields an empty bar instead of dividing by zero.
            double ratio = _baseHpMax > 0 ? _baseHp / _baseHpMax : 0;
            // The bar is 300 px at full HP; above 50% it is green, above 25% orange, else red, so
            // 30% shows orange.
            BaseHpBarFill.Width = 300 * ratio;
            BaseHpBarFill.Background = new SolidColorBrush(
                ratio > 0.5 ? Color.FromRgb(16, 185, 129) :
                ratio > 0.25 ? Color.FromRgb(249, 115, 22) :
                Color.FromRgb(239, 68, 68));
        }
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        // Pausing leaves the timer running; ticks simply return early.
        _isPaused = !_isPaused;
        if (PauseButton != null) PauseButton.Content = _isPaused ? "▶" : "⏸";
        // Exit stops the timer, so resuming starts it again.
        if (!_isPaused) _gameTimer.Start();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops the timer and saves gold and gems, then marks the match paused so the pause button
        // can start it again.
        _gameTimer.Stop();
        _data.Gold = _gold;
        _data.Gems = _gems;
        _data.Save();
        _isPaused = true;
        if (PauseButton != null) PauseButton.Content = "▶";
    }

    // ===== آفلاین =====
    private void ComputeOfflineIncome()
    {
        // Converts time since LastClosed into gold held in OfflineGold and shows the offline
        // overlay; nothing is added to _gold until the claim button.
        try
        {
            var lastClosed = _data.LastClosed;
            // MinValue means no earlier close was saved, so there is no income.
            if (lastClosed == DateTime.MinValue) return;

            var gap = DateTime.Now - lastClosed;
            double hours = gap.TotalHours;
            // Gaps under 0.05 h, 3 minutes, give nothing, and anything past 8 h pays as 8.
            if (hours < 0.05) return;
            if (hours > 8) hours = 8;

            double goldRateFactor = 1.0 + (_data.GoldRateLevel - 1) * 0.1;
            double prestigeMult = 1.0 + _data.PrestigeLevel * 0.1;
            // 600 gold per hour times the same gold-rate and prestige factors as kills; 2.5 h at
            // GoldRateLevel 3 with no prestige gives 2.5 × 600 × 1.2 = 1800.
            int gained = (int)(hours * 600 * goldRateFactor * prestigeMult);
            if (gained > 0)
            {
                _data.OfflineGold = gained;
                if (OfflineAmountText != null) OfflineAmountText.Text = $"+{gained} طلا";
                if (OfflineTimeText != null)
                {
                    // The text uses the real gap, so 12 h away reads as 12 hours while gold is
                    // capped at 8.
                    if (gap.TotalHours >= 1)
                        OfflineTimeText.Text = $"مدت غیبت: {(int)gap.TotalHours} ساعت و {gap.Minutes} دقیقه";
                    else
                        OfflineTimeText.Text = $"مدت غیبت: {gap.Minutes} دقیقه";
                }
                if (OfflineOverlay != null)
                    OfflineOverlay.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    private void ClaimOfflineGold_Click(object sender, RoutedEventArgs e)
    {
        // Adds the stored amount once, clears it and saves, so a second click adds nothing.
        if (_data.OfflineGold > 0)
        {
            _gold += _data.OfflineGold;
            _data.Gold = _gold;
            _data.OfflineGold = 0;
            _data.LastOfflineClaim = DateTime.Now;
            _data.Save();
            UpdateHud();
        }
        if (OfflineOverlay != null)
            OfflineOverlay.Visibility = Visibility.Collapsed;
    }

    private void GoRestart_Click(object sender, RoutedEventArgs e)
    {
        // Hiding the overlay first; RestartGame hides it too and does the full reset.
        if (GameOverOverlay != null)
            GameOverOverlay.Visibility = Visibility.Collapsed;
        RestartGame();
    }

    private void GoUpgrade_Click(object sender, RoutedEventArgs e)
    {
        if (GameOverOverlay != null)
            GameOverOverlay.Visibility = Visibility.Collapsed;
        // Like UpgradeButton_Click but entered from the game-over screen, which
        // CloseUpgradeBtn_Click shows again while _isGameOver holds.
        _isPaused = true;
        if (PauseButton != null) PauseButton.Content = "▶";
        UpdateUpgradeUI();
        if (UpgradeOverlay != null)
            UpgradeOverlay.Visibility = Visibility.Visible;
    }

    private void PrestigeBtn_Click(object sender, RoutedEventArgs e)
    {
        // Requires a recorded best of at least wave 10, matching the button state set in
        // UpdateUpgradeUI.
        if (_data.HighestWave < 10)
        {
            MessageBox.Show("برای تجدید قوا باید حداقل به موج ۱۰ برسی!", "توجه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Computed before HighestWave is reset below, so the reward reflects the old record.
        int gemsGained = _data.HighestWave / 10;
        var confirm = MessageBox.Show(
            $"آیا مطمئنی می‌خوای تجدید قوا کنی؟\n\n" +
            $"👑 سطح تجدید: {_data.PrestigeLevel} → {_data.PrestigeLevel + 1}\n" +
            $"💎 گوهر دریافتی: +{gemsGained}\n" +
            $"⚔️ ضریب دمیج جدید: +{(_data.PrestigeLevel + 1) * 20}%\n\n" +
            $"⚠️ طلا، آپگریدها و موج‌ها ریست می‌شن!",
            "تجدید قوا", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        // Prestige raises the permanent damage bonus by 20% and the gold bonus by 10%, while all
        // four upgrade levels return to 1.
        _data.PrestigeLevel++;
        _data.Gems += gemsGained;
        _data.HeroDamageLevel = 1;
        _data.HeroAttackSpeedLevel = 1;
        _data.BaseHpLevel = 1;
        _data.GoldRateLevel = 1;
        // Gold restarts at 100 and HighestWave at 0, so the next prestige needs a fresh wave 10.
        _data.Gold = 100;
        _data.HighestWave = 0;
        _data.Save();

        _gold = _data.Gold;
        _gems = _data.Gems;
        // With BaseHpLevel back at 1 the usual formula equals the stage value, so it is used
        // directly.
        _baseHpMax = _stage.BaseHp;
        _baseHp = _baseHpMax;
        _wave = 1;
        _enemiesKilled = 0;
        _spawnedThisWave = 0;
        _isGameOver = false;
        _isPaused = false;
        if (PauseButton != null) PauseButton.Content = "⏸";
        _lastSpawnTime = DateTime.MinValue;
        _lastFrameTime = DateTime.UtcNow;
        _sessionGoldEarned = 0;

        if (UpgradeOverlay != null) UpgradeOverlay.Visibility = Visibility.Collapsed;
        if (GameOverOverlay != null) GameOverOverlay.Visibility = Visibility.Collapsed;

        // Then the field is cleared the same way RestartGame does, so the match starts anew on the
        // spot.
        foreach (var en in _enemies.ToList())
        {
            try { BattleCanvas.Children.Remove(en.Visual); } catch { }
        }
        _enemies.Clear();

        for (int i = 0; i < 4; i++)
        {
            if (_slots[i] != null)
            {
                try { BattleCanvas?.Children.Remove(_slots[i]!.Visual); } catch { }
            }
            _slots[i] = null;
            _slotBorders[i].Background = new SolidColorBrush(Color.FromRgb(26, 16, 37));
            _slotBorders[i].BorderBrush = new SolidColorBrush(Color.FromRgb(75, 85, 99));
        }
        RenderHeroSlots();
        UpdateHud();
        // The timer restarts before the modal message, so the message box appears with the new
        // match already set up.
        _gameTimer.Start();

        MessageBox.Show($"👑 تجدید قوا انجام شد!\n\nسطح جدید: {_data.PrestigeLevel}\nضریب دمیج: +{_data.PrestigeLevel * 20}%\nگوهرها: {_gems}", "موفق", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ===== ASSET BUILDERS =====

    private void ShakeScreen(double intensity, int durationMs)
    {
        // Shakes the whole root grid by animating its translate X and Y together; it does nothing
        // if the XAML has no RootGridTransform.
        if (RootGridTransform == null) return;

        // Each cycle is 50 ms out and 50 ms back, repeated durationMs / 100 times; 200 ms gives
        // two cycles.
        var animX = new System.Windows.Media.Animation.DoubleAnimation(0, intensity, TimeSpan.FromMilliseconds(50))
        {
            AutoReverse = true,
            RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(durationMs / 100.0)
        };
        var animY = new System.Windows.Media.Animation.DoubleAnimation(0, intensity, TimeSpan.FromMilliseconds(50))
        {
            AutoReverse = true,
            RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(durationMs / 100.0)
        };

        // A new shake replaces any running one on the same properties.
        RootGridTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animX);
        RootGridTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, animY);
    }

    private void FlashEnemyRed(PahlevanEnemyUnit en)
    {
        // Only TextBlock visuals can flash; a 100 ms one-shot timer then sets the foreground to
        // white.
        var visual = en.Visual;
        if (visual is TextBlock tb)
        {
            tb.Foreground = System.Windows.Media.Brushes.Red;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += (s, e) =>
            {
                tb.Foreground = System.Windows.Media.Brushes.White;
                timer.Stop();
            };
            timer.Start();
        }
    }

    private void ShowFloatingDamage(string text, Point pos)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 18,
            FontWeight = FontWeights.Black,
            Foreground = System.Windows.Media.Brushes.Red,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 3, ShadowDepth = 1 }
        };
        // Random ±10 px horizontal jitter keeps quick repeated hits from stacking exactly.
        Canvas.SetLeft(tb, pos.X + (_rng.NextDouble() * 20 - 10));
        Canvas.SetTop(tb, pos.Y - 10);
        Panel.SetZIndex(tb, 50);
        BattleCanvas.Children.Add(tb);

        var moveAnim = new System.Windows.Media.Animation.DoubleAnimation(pos.Y - 10, pos.Y - 50, TimeSpan.FromMilliseconds(600));
        // The fade starts 200 ms after the rise and ends at 800 ms, when the text removes itself.
        var fadeAnim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600))
        {
            BeginTime = TimeSpan.FromMilliseconds(200)
        };
        fadeAnim.Completed += (_, _) => { try { BattleCanvas.Children.Remove(tb); } catch { } };

        tb.BeginAnimation(Canvas.TopProperty, moveAnim);
        tb.BeginAnimation(OpacityProperty, fadeAnim);
    }

    private void SpawnParticleExplosion(Point pos)
    {
        // Eight gold dots fly up to ±40 px on each axis over 400 ms, fading out and removing
        // themselves.
        for (int i = 0; i < 8; i++)
        {
            var particle = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36))
            };
            Canvas.SetLeft(particle, pos.X);
            Canvas.SetTop(particle, pos.Y);
            Panel.SetZIndex(particle, 40);
            BattleCanvas.Children.Add(particle);

            double dx = (_rng.NextDouble() - 0.5) * 80;
            double dy = (_rng.NextDouble() - 0.5) * 80;

            var animX = new System.Windows.Media.Animation.DoubleAnimation(pos.X, pos.X + dx, TimeSpan.FromMilliseconds(400));
            var animY = new System.Windows.Media.Animation.DoubleAnimation(pos.Y, pos.Y + dy, TimeSpan.FromMilliseconds(400));
            var animOp = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            animOp.Completed += (_, _) => { try { BattleCanvas.Children.Remove(particle); } catch { } };

            particle.BeginAnimation(Canvas.LeftProperty, animX);
            particle.BeginAnimation(Canvas.TopProperty, animY);
            particle.BeginAnimation(OpacityProperty, animOp);
        }
    }

    private void StartIdleAnimation(FrameworkElement visual)
    {
        // Reuses an existing TranslateTransform or installs one, so the bob moves the render
        // position while Canvas.Top set elsewhere still applies.
        if (visual.RenderTransform is not System.Windows.Media.TranslateTransform tt)
        {
            tt = new System.Windows.Media.TranslateTransform();
            visual.RenderTransform = tt;
        }

        // Rises 5 px over 1.2 s and returns, forever, with sine easing.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(0, -5, TimeSpan.FromMilliseconds(1200))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
        };
        tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, anim);
    }

    private Canvas CreateArcherVisual(string bodyColorHex)
    {
        // Draws a 60 × 80 stick archer in the given colour with a bow, two string halves and a
        // nocked arrow.
        var c = new Canvas { Width = 60, Height = 80 };
        var brush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(bodyColorHex)!);

        // پاها
        var legL = new Line { X1 = 26, Y1 = 52, X2 = 20, Y2 = 74, Stroke = brush, StrokeThickness = 5, StrokeStartLineCap = PenLineCap.Round };
        // Lines, body, head and bow all share one brush parsed from bodyColorHex.
        var legR = new Line { X1 = 34, Y1 = 52, X2 = 40, Y2 = 74, Stroke = brush, StrokeThickness = 5, StrokeStartLineCap = PenLineCap.Round };
        c.Children.Add(legL);
        c.Children.Add(legR);

        // بدن
        var body = new Rectangle { Width = 10, Height = 28, Fill = brush, RadiusX = 5, RadiusY = 5 };
        Canvas.SetLeft(body, 25);
        Canvas.SetTop(body, 26);
        c.Children.Add(body);

        // دست‌ها
        var armL = new Line { X1 = 27, Y1 = 32, X2 = 16, Y2 = 22, Stroke = brush, StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round };
        var armR = new Line { X1 = 33, Y1 = 32, X2 = 44, Y2 = 22, Stroke = brush, StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round };
        c.Children.Add(armL);
        c.Children.Add(armR);

        // سر
        var head = new Ellipse { Width = 14, Height = 14, Fill = brush };
        Canvas.SetLeft(head, 23);
        Canvas.SetTop(head, 10);
        c.Children.Add(head);

        // کمان
        var bow = new Path { Data = System.Windows.Media.Geometry.Parse("M 15,22 Q 30,2 45,22"), Stroke = brush, StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round };
        c.Children.Add(bow);

        // زه کمان
        var stringL = new Line { X1 = 15, Y1 = 22, X2 = 30, Y2 = 15, Stroke = Brushes.White, StrokeThickness = 1.5, Name = "BowStringL" };
        // The string and arrow Names are what AnimateHeroShoot searches for, so they must stay as
        // they are.
        var stringR = new Line { X1 = 45, Y1 = 22, X2 = 30, Y2 = 15, Stroke = Brushes.White, StrokeThickness = 1.5, Name = "BowStringR" };
        c.Children.Add(stringL);
        c.Children.Add(stringR);

        // تیر داخل کمان
        var arrowInBow = new Line { X1 = 30, Y1 = 0, X2 = 30, Y2 = 15, Stroke = Brushes.Gold, StrokeThickness = 2, Name = "ArrowInBow" };
        // The arrow runs from the top of the canvas down to the string apex at y 15.
        c.Children.Add(arrowInBow);

        return c;
    }

    private void AnimateHeroShoot(PahlevanHeroUnit hero, Point targetPos)
    {
        // Non-archer visuals get a straight line; archers get a bow pull, a delayed release with a
        // flying arrow, and a small recoil.
        if (hero.Visual is not Canvas hCanvas)
        {
            DrawAttackLine(hero.Position, targetPos);
            return;
        }

        // Parts are found by Name among the canvas's Line children.
        var stringL = hCanvas.Children.OfType<Line>().FirstOrDefault(x => x.Name == "BowStringL");
        var stringR = hCanvas.Children.OfType<Line>().FirstOrDefault(x => x.Name == "BowStringR");
        var arrow = hCanvas.Children.OfType<Line>().FirstOrDefault(x => x.Name == "ArrowInBow");

        // Without all three named lines no shot effect is drawn, though damage was already
        // applied.
        if (stringL == null || stringR == null || arrow == null) return;

        // ⬇️ زه کمان کشیده شد
        var pullAnim = new System.Windows.Media.Animation.DoubleAnimation(15, 25, TimeSpan.FromMilliseconds(120));
        // One animation pulls both string halves and the nocked arrow from y 15 to 25 over 120 ms.
        stringL.BeginAnimation(Line.Y2Property, pullAnim);
        stringR.BeginAnimation(Line.Y2Property, pullAnim);
        arrow.BeginAnimation(Line.Y2Property, pullAnim);
        arrow.Opacity = 1;

        // ⬇️ زه کمان رها شد + تیر شلیک شد بعد از 120ms
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        // After 120 ms the strings return to 15 over 50 ms, the nocked arrow hides and a flying
        // arrow starts 40 px above the hero's position.
        timer.Tick += (s, e) =>
        {
            timer.Stop();

            var returnAnim = new System.Windows.Media.Animation.DoubleAnimation(25, 15, TimeSpan.FromMilliseconds(50));
            stringL.BeginAnimation(Line.Y2Property, returnAnim);
            stringR.BeginAnimation(Line.Y2Property, returnAnim);
            arrow.Opacity = 0;

            Point start = new Point(hero.Position.X, hero.Position.Y - 40);
            SpawnFlyingArrow(start, targetPos);
        };
        timer.Start();

        // ⬇️ تکان کوچک بدن
        if (hCanvas.RenderTransform is not System.Windows.Media.TranslateTransform tt)
        {
            // Created only if the visual has no TranslateTransform yet.
            tt = new System.Windows.Media.TranslateTransform();
            hCanvas.RenderTransform = tt;
        }
        // Starting this on the same translate Y replaces the idle bob that StartIdleAnimation
        // began.
        var recoilAnim = new System.Windows.Media.Animation.DoubleAnimation(0, 4, TimeSpan.FromMilliseconds(60)) { AutoReverse = true };
        tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, recoilAnim);
    }

    private FrameworkElement CreateArrowShape()
    {
        // A 12 × 48 arrow pointing up, tip at y 0 and fletching at the bottom.
        var arrow = new Canvas { Width = 12, Height = 48, IsHitTestVisible = false };
        
        // ⬇️ چوبه تیر (قهوه‌ای)
        var shaft = new Rectangle { Width = 3, Height = 30, Fill = new SolidColorBrush(Color.FromRgb(184, 139, 90)) };
        // The 3 px shaft is centred in the 12 px width at x 4.5.
        Canvas.SetLeft(shaft, 4.5);
        Canvas.SetTop(shaft, 12);

        // ⬇️ نوک تیر طلایی (Top)
        var headTop = new Polygon { Points = new PointCollection { new Point(6, 0), new Point(10, 12), new Point(6, 9), new Point(2, 12) }, Fill = Brushes.Gold, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.8, Color = System.Windows.Media.Colors.Gold } };

        // ⬇️ پر تیر قرمز (Rear)
        var tailL = new Polygon { Points = new PointCollection { new Point(4.5, 34), new Point(0, 44), new Point(4.5, 47) }, Fill = Brushes.Crimson };
        var tailR = new Polygon { Points = new PointCollection { new Point(7.5, 34), new Point(12, 44), new Point(7.5, 47) }, Fill = Brushes.DarkRed };

        arrow.Children.Add(shaft);
        arrow.Children.Add(headTop);
        arrow.Children.Add(tailL);
        arrow.Children.Add(tailR);

        return arrow;
    }

    private void SpawnFlyingArrow(Point start, Point end)
    {
        var arrow = CreateArrowShape();
        // Atan2 measures from the +x axis and the shape points up, so 90° is added; a target
        // straight below gives 90 + 90 = 180, pointing down.
        double angle = Math.Atan2(end.Y - start.Y, end.X - start.X) * 180.0 / Math.PI + 90.0;
        arrow.RenderTransformOrigin = new Point(0.5, 0.5);
        arrow.RenderTransform = new System.Windows.Media.RotateTransform(angle);

        // نقطه شروع تیر در بدن پهلوان
        Canvas.SetLeft(arrow, start.X - 6);
        // Offsets of 6 and 24 are half the arrow's size, centring it on start.
        Canvas.SetTop(arrow, start.Y - 24);
        Panel.SetZIndex(arrow, 30);
        BattleCanvas.Children.Add(arrow);

        // Straight-line distance sets the flight time.
        double dist = Math.Sqrt(Math.Pow(end.X - start.X, 2) + Math.Pow(end.Y - start.Y, 2));
        // 0.8 ms per pixel with a 250 ms floor; 500 px takes 400 ms, 200 px is raised to 250 ms.
        double durationMs = Math.Max(250, dist * 0.8);

        var flyLeft = new System.Windows.Media.Animation.DoubleAnimation(start.X - 6, end.X - 6, TimeSpan.FromMilliseconds(durationMs));
        var flyTop = new System.Windows.Media.Animation.DoubleAnimation(start.Y - 24, end.Y - 24, TimeSpan.FromMilliseconds(durationMs));

        // Both flights share the same duration, so removing the arrow when the horizontal one ends
        // removes it on arrival.
        flyLeft.Completed += (_, _) => { try { BattleCanvas.Children.Remove(arrow); } catch { } };

        arrow.BeginAnimation(Canvas.LeftProperty, flyLeft);
        arrow.BeginAnimation(Canvas.TopProperty, flyTop);
    }

    // ساخت ظاهر دشمن بر اساس نوعش
    private Canvas CreateEnemyVisual(PahlevanEnemyConfig cfg)
    {
        // Builds a 40 × 40 enemy drawing coloured by type: a snake gets an oval body with two
        // eyes, every other type gets horns, a round body and eyes, and bosses also get a gold
        // crown.
        var c = new Canvas { Width = 40, Height = 40, IsHitTestVisible = false };
        Brush bodyCol = Brushes.Red;
        Brush accentCol = Brushes.Red;
        Brush hornCol = Brushes.Black;

        // Each case sets the body colour; the accent and horn colours fall back to red and black
        // unless the case sets them.
        switch (cfg.Type)
        {
            case PahlevanEnemyType.PoisonSnake:
                bodyCol = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                accentCol = Brushes.Yellow;
                break;
            case PahlevanEnemyType.WhiteDiv:
                bodyCol = Brushes.White;
                accentCol = Brushes.Red;
                hornCol = Brushes.LightGray;
                break;
            case PahlevanEnemyType.GreenDiv:
            case PahlevanEnemyType.DivJadugeri:
            case PahlevanEnemyType.BlackDiv:
                bodyCol = new SolidColorBrush(Color.FromRgb(124, 58, 237));
                accentCol = Brushes.Red;
                hornCol = Brushes.Gold;
                break;
            case PahlevanEnemyType.DivSefeed:
            case PahlevanEnemyType.AhripaneKhoshnood:
            case PahlevanEnemyType.AhripaneBadkhim:
            // These types and any other share the default red body with the fallback accent and
            // horn colours.
            default:
                bodyCol = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                break;
        }

        // Only the poison snake uses the oval shape; the type switch above only picks colours.
        if (cfg.Type == PahlevanEnemyType.PoisonSnake)
        {
            // مار خزنده روی زمین
            var body = new Ellipse { Width = 20, Height = 30, Fill = bodyCol };
            Canvas.SetLeft(body, 10); Canvas.SetTop(body, 5);
            var eye1 = new Ellipse { Width = 4, Height = 4, Fill = accentCol };
            Canvas.SetLeft(eye1, 15); Canvas.SetTop(eye1, 10);
            var eye2 = new Ellipse { Width = 4, Height = 4, Fill = accentCol };
            Canvas.SetLeft(eye2, 22); Canvas.SetTop(eye2, 10);
            c.Children.Add(body);
            c.Children.Add(eye1);
            c.Children.Add(eye2);
        }
        else
        {
            // بدن دیو
            var body = new Ellipse { Width = 30, Height = 30, Fill = bodyCol };
            Canvas.SetLeft(body, 5); Canvas.SetTop(body, 10);
            var horn1 = new Polygon { Points = new PointCollection { new Point(10, 15), new Point(5, 0), new Point(15, 10) }, Fill = hornCol };
            var horn2 = new Polygon { Points = new PointCollection { new Point(30, 15), new Point(35, 0), new Point(25, 10) }, Fill = hornCol };
            var eye1 = new Ellipse { Width = 6, Height = 6, Fill = accentCol };
            Canvas.SetLeft(eye1, 12); Canvas.SetTop(eye1, 18);
            var eye2 = new Ellipse { Width = 6, Height = 6, Fill = accentCol };
            Canvas.SetLeft(eye2, 22); Canvas.SetTop(eye2, 18);
            // Horns are added before the body so the body draws over their bases.
            c.Children.Add(horn1);
            c.Children.Add(horn2);
            c.Children.Add(body);
            c.Children.Add(eye1);
            c.Children.Add(eye2);

            // The crown spans the top of the head between the horns.
            if (cfg.IsBoss)
            {
                var crown = new Polygon
                {
                    Points = new PointCollection { new Point(10, 10), new Point(15, 2), new Point(20, 8), new Point(25, 2), new Point(30, 10) },
                    Fill = Brushes.Gold
                };
                c.Children.Add(crown);
            }
        }
        return c;
    }

    /// <summary>
    /// Same transform handling as StartIdleAnimation but a quicker, shallower bob.
    /// </summary>
    private void StartWalkAnimation(FrameworkElement visual)
    {
        if (visual.RenderTransform is not System.Windows.Media.TranslateTransform tt)
        {
            tt = new System.Windows.Media.TranslateTransform();
            visual.RenderTransform = tt;
        }

        // Rises 4 px over 300 ms and returns, forever, with sine easing.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(0, -4, TimeSpan.FromMilliseconds(300))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
        };
        tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, anim);
    }
}
