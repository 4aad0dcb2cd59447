/*
 * Runs the client side of an online two-player mini-game on a WPF canvas. Server messages feed in
 * from outside: they spawn particles, remove a particle with a colored burst when it is hit,
 * launch the opponent's arrow, and end the match. A 16 ms DispatcherTimer moves particles and both
 * arrows locally on each tick, and each arrow leaves fading trail segments. When the local arrow
 * touches a particle, the arrow is dropped at once and a hit claim goes to the server. Fields such
 * as _onlineParticles, the arrow position/velocity/flying fields and _onlineGameOver carry the
 * shared state between these steps. A sound button on the mini-game page cycles the volume through
 * GameSoundService.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

/// <summary>
/// Online two-player mini-game: particles, arrows, trails, game-over panel,
/// and the sound toggle button.
/// </summary>
public partial class MainWindow
{
    #region Spawning & Despawning

    /// <summary>
    /// Builds the ellipse for a server-announced particle and registers it under its id; any
    /// exception is logged rather than thrown.
    /// </summary>
    private void SpawnOnlineParticle(MgParticleInfo info)
    {
        try
        {
            // A repeated spawn message for an id already present is ignored, so no second,
            // untracked ellipse lands on the canvas.
            if (_onlineParticles.ContainsKey(info.Id)) return;
            Brush fill;
            Color glow;
            // The kind chooses a gradient fill and glow color; any other kind, null included,
            // falls to the solid-brush default.
            switch (info.Kind)
            {
                case "golden": fill = new RadialGradientBrush(Color.FromRgb(0xfb, 0xbf, 0x24), Color.FromRgb(0xb4, 0x53, 0x09)); glow = Color.FromRgb(0xfb, 0xbf, 0x24); break;
                case "bomb": fill = new RadialGradientBrush(Color.FromRgb(0xef, 0x44, 0x44), Color.FromRgb(0x7f, 0x1d, 0x1d)); glow = Color.FromRgb(0xef, 0x44, 0x44); break;
                case "ice": fill = new RadialGradientBrush(Color.FromRgb(0x38, 0xbd, 0xf8), Color.FromRgb(0x03, 0x69, 0xa1)); glow = Color.FromRgb(0x38, 0xbd, 0xf8); break;
                case "spaceship": fill = new RadialGradientBrush(Color.FromRgb(0x6e, 0xe7, 0xb7), Color.FromRgb(0x04, 0x4f, 0x35)); glow = Color.FromRgb(0x10, 0xb9, 0x81); break;
                default: fill = new SolidColorBrush(Color.FromRgb(0x38, 0xbd, 0xf8)); glow = Color.FromRgb(0x38, 0xbd, 0xf8); break;
            }

            // Hit testing is off so the ellipse never takes mouse input meant for the canvas
            // beneath it.
            var visual = new Ellipse
            {
                Width = info.Radius * 2, Height = info.Radius * 2,
                Fill = fill,
                IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 0, Opacity = 0.8, Color = glow }
            };
            // Info coordinates are the center while Canvas Left/Top is the top-left corner; e.g.
            // center (100,80) with radius 10 places the ellipse at (90,70).
            Canvas.SetLeft(visual, info.X - info.Radius);
            Canvas.SetTop(visual, info.Y - info.Radius);
            GameCanvas!.Children.Add(visual);

            // Position and velocity are kept apart from the visual because UpdateOnlineParticles
            // integrates these fields and only then writes the canvas position.
            _onlineParticles[info.Id] = new OnlineParticle
            {
                View = visual,
                Id = info.Id,
                Radius = info.Radius,
                Position = new Point(info.X, info.Y),
                Velocity = new Vector(info.Vx, info.Vy)
            };
        }
        catch (Exception ex) { AppLogger.Warning($"[ONLINE] SpawnParticle failed: {ex.Message}", "GAME"); }
    }

    /// <summary>
    /// Removes a particle the server reports as hit; the burst uses this player's color when slot
    /// equals _mySlot, and the enemy color for any other slot.
    /// </summary>
    private void DespawnOnlineParticle(string id, int slot, int pts)
    {
        try
        {
            // An unknown id (already removed or never spawned) returns without a burst.
            if (!_onlineParticles.TryGetValue(id, out var entry)) return;
            // The last locally simulated position is captured before removal so the burst appears
            // where the particle was drawn.
            var pos = entry.Position;
            try { GameCanvas!.Children.Remove(entry.View); } catch { }
            _onlineParticles.Remove(id);
            bool hitByMe = slot == _mySlot;
            CreateOnlineHitBurst(pos, hitByMe ? _myColor : _enemyColor);
        }
        catch (Exception ex) { AppLogger.Warning($"[ONLINE] DespawnParticle failed: {ex.Message}", "GAME"); }
    }

    /// <summary>
    /// Spawns eight sparks at 45-degree steps (i·π/4), each travelling 25–50 px over 350 ms while
    /// fading; i = 2 gives π/2, straight down, since canvas Y grows downward. An unparsable color
    /// string is swallowed and no burst is shown.
    /// </summary>
    private void CreateOnlineHitBurst(Point center, string colorHex)
    {
        try
        {
            var c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
            for (int i = 0; i < 8; i++)
            {
                var spark = new Ellipse { Width = 5, Height = 5, Fill = new SolidColorBrush(c), IsHitTestVisible = false };
                Canvas.SetLeft(spark, center.X);
                Canvas.SetTop(spark, center.Y);
                GameCanvas!.Children.Add(spark);
                double angle = i * (Math.PI / 4);
                double dist = 25 + Random.Shared.NextDouble() * 25;
                var ax = new System.Windows.Media.Animation.DoubleAnimation(center.X, center.X + Math.Cos(angle) * dist, TimeSpan.FromMilliseconds(350));
                var ay = new System.Windows.Media.Animation.DoubleAnimation(center.Y, center.Y + Math.Sin(angle) * dist, TimeSpan.FromMilliseconds(350));
                var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350));
                // Each spark removes itself when its fade ends, so bursts do not pile up on the
                // canvas.
                fade.Completed += (_, __) => { try { GameCanvas!.Children.Remove(spark); } catch { } };
                spark.BeginAnimation(Canvas.LeftProperty, ax);
                spark.BeginAnimation(Canvas.TopProperty, ay);
                spark.BeginAnimation(OpacityProperty, fade);
            }
        }
        catch { }
    }

    #endregion

    #region Arrow Visuals & Spawning

    /// <summary>
    /// Builds a 12×40 arrow that points up in local coordinates, with the head at y 0–10, the shaft
    /// at y 10–38 and the fletching at y 30–38. The tip sits at x 6, which callers rely on when
    /// they offset Left by 6 and rotate about (0.5, 0). An invalid color string throws here, and
    /// the callers catch it.
    /// </summary>
    private FrameworkElement CreateOnlineArrowVisual(string colorHex)
    {
        var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex);

        var container = new Canvas { Width = 12, Height = 40, IsHitTestVisible = false };

        // Arrow shaft (stick)
        var shaft = new Rectangle
        {
            Width = 2.5,
            Height = 28,
            Fill = new System.Windows.Media.LinearGradientBrush(
                Color.FromRgb(0x4A, 0x32, 0x1E),
                Color.FromRgb(0xB8, 0x8B, 0x5A),
                new Point(0, 0), new Point(1, 0))
        };
        // 4.75 plus half of the 2.5 width is 6, which centers the shaft under the head's tip.
        Canvas.SetLeft(shaft, 4.75);
        Canvas.SetTop(shaft, 10);

        // Arrowhead (player-colored section at FRONT/TOP of arrow)
        var head = new Polygon
        {
            Points = new PointCollection { new(6, 0), new(9.5, 10), new(6, 7), new(2.5, 10) },
            Fill = new SolidColorBrush(color),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.8, Color = color }
        };

        // Fletching (bottom wing)
        var fin = new Polygon
        {
            Points = new PointCollection { new(4.75, 30), new(1, 38), new(7.5, 38) },
            Fill = new SolidColorBrush(color)
        };

        // Child order sets drawing order, so the head and fin are painted over the shaft.
        container.Children.Add(shaft);
        container.Children.Add(head);
        container.Children.Add(fin);
        return container;
    }

    /// <summary>
    /// Starts the opponent's shot from server data; only one enemy arrow is tracked, so any arrow
    /// still on screen is replaced.
    /// </summary>
    private void SpawnEnemyOnlineArrow(MgShotInfo shot)
    {
        try
        {
            var pos = new Point(shot.X, shot.Y);
            _enemyOnlineArrowVel = new Vector(shot.Vx, shot.Vy);
            _enemyOnlineArrowPos = pos;
            _enemyOnlineArrowFlying = true;

            if (_enemyOnlineArrow is not null)
            {
                try { GameCanvas!.Children.Remove(_enemyOnlineArrow); } catch { }
                _enemyOnlineArrow = null;
            }
            _enemyOnlineArrow = CreateOnlineArrowVisual(_enemyColor);
            _enemyOnlineArrow.RenderTransformOrigin = new Point(0.5, 0);
            // The visual points up (−Y) at zero rotation while Atan2 measures from +X, so 90
            // degrees is added. Velocity (0,−5) gives −90+90 = 0 (no turn), and (5,0) gives 90,
            // pointing right.
            double angle = Math.Atan2(_enemyOnlineArrowVel.Y, _enemyOnlineArrowVel.X) * 180 / Math.PI + 90;
            _enemyOnlineArrow.RenderTransform = new RotateTransform(angle);

            // Shifting Left by 6 puts the tip (local 6,0) exactly on the arrow position, which is
            // also the rotation origin.
            Canvas.SetLeft(_enemyOnlineArrow, _enemyOnlineArrowPos.X - 6);
            Canvas.SetTop(_enemyOnlineArrow, _enemyOnlineArrowPos.Y);
            GameCanvas!.Children.Add(_enemyOnlineArrow);
            AppLogger.Info($"[ONLINE] Enemy arrow spawned at ({shot.X:F0},{shot.Y:F0})", "GAME");
        }
        catch (Exception ex) { AppLogger.Warning($"[ONLINE] SpawnEnemyArrow failed: {ex.Message}", "GAME"); }
    }

    #endregion

    #region Online Game Loop

    /// <summary>
    /// The old timer is stopped before a new one is made, so two loops never tick together.
    /// Movement is applied per tick rather than per elapsed time, so on-screen speed follows the
    /// real tick rate.
    /// </summary>
    private void StartOnlineGameLoop()
    {
        _onlineTimer?.Stop();
        _onlineTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _onlineTimer.Tick += OnlineTick;
        _onlineTimer.Start();
    }

    private void OnlineTick(object? sender, EventArgs e)
    {
        try
        {
            // Once the game is over or online mode is left, ticks do nothing even if the timer
            // still fires.
            if (!_isOnlineMode || _onlineGameOver) return;

            // The countdown uses wall-clock seconds truncated to whole numbers; duration 60 with
            // 12.7 s elapsed shows 48. It is clamped at 0, and reaching 0 ends nothing here.
            int remaining = _onlineDurationSec - (int)(System.DateTime.UtcNow - _onlineStartTime).TotalSeconds;
            if (remaining < 0) remaining = 0;
            if (_onlineTimerText is not null) _onlineTimerText.Text = remaining.ToString();

            // Move locally (smooth) — the server is authoritative for hit resolution only.
            UpdateOnlineParticles();
            if (_myOnlineArrowFlying) UpdateMyOnlineArrow();
            if (_enemyOnlineArrowFlying) UpdateEnemyOnlineArrow();
        }
        catch (Exception ex) { AppLogger.Warning($"[ONLINE] Tick error: {ex.Message}", "GAME"); }
    }

    /// <summary>
    /// Moves each particle one velocity step per tick and keeps the whole circle inside the canvas.
    /// It skips the work until the canvas has a laid-out size, since a zero size would clamp every
    /// particle to negative bounds.
    /// </summary>
    private void UpdateOnlineParticles()
    {
        double w = GameCanvas!.ActualWidth, h = GameCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;
        foreach (var op in _onlineParticles.Values)
        {
            var pos = op.Position;
            var vel = op.Velocity;
            // A NaN velocity would corrupt the position for good, so it is replaced with a small
            // diagonal drift.
            if (double.IsNaN(vel.X) || double.IsNaN(vel.Y)) vel = new Vector(0.5, 0.5);
            pos.X += vel.X;
            pos.Y += vel.Y;
            // Abs instead of a sign flip keeps the velocity pointing inward even if a particle
            // stays outside for several ticks; with radius 10 and x at 7, x becomes 10 and vx
            // becomes positive.
            if (pos.X < op.Radius) { pos.X = op.Radius; vel.X = Math.Abs(vel.X); }
            else if (pos.X > w - op.Radius) { pos.X = w - op.Radius; vel.X = -Math.Abs(vel.X); }
            if (pos.Y < op.Radius) { pos.Y = op.Radius; vel.Y = Math.Abs(vel.Y); }
            else if (pos.Y > h - op.Radius) { pos.Y = h - op.Radius; vel.Y = -Math.Abs(vel.Y); }
            // Point and Vector are structs, so the changed copies must be written back to the
            // particle.
            op.Position = pos;
            op.Velocity = vel;
            Canvas.SetLeft(op.View, pos.X - op.Radius);
            Canvas.SetTop(op.View, pos.Y - op.Radius);
        }
    }

    /// <summary>
    /// Advances the local arrow one velocity step, draws a trail segment from the old position to
    /// the new one, turns the visual to match the velocity, and then checks for hits and for
    /// leaving the canvas.
    /// </summary>
    private void UpdateMyOnlineArrow()
    {
        var oldPos = _myOnlineArrowPos;
        _myOnlineArrowPos = new Point(_myOnlineArrowPos.X + _myOnlineArrowVel.X, _myOnlineArrowPos.Y + _myOnlineArrowVel.Y);
        AddOnlineTrail(oldPos, _myOnlineArrowPos, _myColor);

        if (_myOnlineArrow is not null)
        {
            Canvas.SetLeft(_myOnlineArrow, _myOnlineArrowPos.X - 6);
            Canvas.SetTop(_myOnlineArrow, _myOnlineArrowPos.Y);
            if (_myOnlineArrow.RenderTransform is RotateTransform rt)
                rt.Angle = Math.Atan2(_myOnlineArrowVel.Y, _myOnlineArrowVel.X) * 180 / Math.PI + 90;
        }

        // Hit detection — when a hit is found we immediately stop the arrow and ask the server to claim.
        foreach (var kv in _onlineParticles.ToList())
        {
            var op = kv.Value;
            double dx = _myOnlineArrowPos.X - op.Position.X;
            double dy = _myOnlineArrowPos.Y - op.Position.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            const double hitRadius = 15;
            // The arrow's 15 px reach is added to the particle's radius; with a radius of 12, any
            // distance under 27 counts as a hit.
            if (dist < hitRadius + op.Radius)
            {
                // The claim task is discarded on purpose; its exceptions are logged inside
                // ClaimOnlineHitAsync. Stopping the arrow right after means each shot claims at
                // most one particle.
                _ = ClaimOnlineHitAsync(kv.Key);
                StopMyOnlineArrow();
                return;
            }
        }

        // The arrow is kept until it is 50 px past any canvas edge, so it leaves the view before
        // it is dropped.
        if (_myOnlineArrowPos.X < -50 || _myOnlineArrowPos.X > GameCanvas!.ActualWidth + 50 ||
            _myOnlineArrowPos.Y < -50 || _myOnlineArrowPos.Y > GameCanvas.ActualHeight + 50)
        {
            StopMyOnlineArrow();
        }
    }

    /// <summary>
    /// Clearing the flag makes the next tick skip UpdateMyOnlineArrow; if there is no visual, a
    /// call only clears the flag.
    /// </summary>
    private void StopMyOnlineArrow()
    {
        _myOnlineArrowFlying = false;
        if (_myOnlineArrow is not null)
        {
            try { GameCanvas!.Children.Remove(_myOnlineArrow); } catch { }
            _myOnlineArrow = null;
        }
    }

    /// <summary>
    /// Sends the particle id with this player's slot, does nothing without a client, and logs
    /// failures; the outcome is not read here.
    /// </summary>
    private async Task ClaimOnlineHitAsync(string particleId)
    {
        try
        {
            if (_onlineClient is not null) await _onlineClient.ClaimHitAsync(particleId, _mySlot);
        }
        catch (Exception ex) { AppLogger.Warning($"[ONLINE] ClaimHit failed: {ex.Message}", "GAME"); }
    }

    /// <summary>
    /// Animates the enemy arrow the same way as the local one but does no hit detection, since
    /// enemy hits arrive from the server.
    /// </summary>
    private void UpdateEnemyOnlineArrow()
    {
        var oldPos = _enemyOnlineArrowPos;
        _enemyOnlineArrowPos = new Point(_enemyOnlineArrowPos.X + _enemyOnlineArrowVel.X, _enemyOnlineArrowPos.Y + _enemyOnlineArrowVel.Y);
        AddOnlineTrail(oldPos, _enemyOnlineArrowPos, _enemyColor);

        if (_enemyOnlineArrow is not null)
        {
            Canvas.SetLeft(_enemyOnlineArrow, _enemyOnlineArrowPos.X - 6);
            Canvas.SetTop(_enemyOnlineArrow, _enemyOnlineArrowPos.Y);
            if (_enemyOnlineArrow.RenderTransform is RotateTransform rt)
                rt.Angle = Math.Atan2(_enemyOnlineArrowVel.Y, _enemyOnlineArrowVel.X) * 180 / Math.PI + 90;
        }

        // Uses the same 50 px margin as the local arrow before the enemy arrow is dropped and its
        // visual removed.
        if (_enemyOnlineArrowPos.X < -50 || _enemyOnlineArrowPos.X > GameCanvas!.ActualWidth + 50 ||
            _enemyOnlineArrowPos.Y < -50 || _enemyOnlineArrowPos.Y > GameCanvas.ActualHeight + 50)
        {
            _enemyOnlineArrowFlying = false;
            if (_enemyOnlineArrow is not null)
            {
                try { GameCanvas.Children.Remove(_enemyOnlineArrow); } catch { }
                _enemyOnlineArrow = null;
            }
        }
    }

    /// <summary>
    /// Each call adds a segment that fades from 0.8 to 0 over 300 ms and then removes itself. At 16
    /// ms ticks, an arrow trails about 18 segments.
    /// </summary>
    private void AddOnlineTrail(Point from, Point to, string colorHex)
    {
        try
        {
            var seg = new System.Windows.Shapes.Line
            {
                X1 = from.X,
                Y1 = from.Y,
                X2 = to.X,
                Y2 = to.Y,
                Stroke = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex)),
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
                Opacity = 0.8
            };
            GameCanvas!.Children.Add(seg);
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0.8, 0, TimeSpan.FromMilliseconds(300));
            fade.Completed += (_, __) => { try { GameCanvas!.Children.Remove(seg); } catch { } };
            seg.BeginAnimation(OpacityProperty, fade);
        }
        catch { }
    }

    /// <summary>
    /// Authoritative game over from server. Shows a modal panel with the
    /// final scores and a "back to home" button.
    /// </summary>
    private void ShowOnlineGameOver(MgGameOverInfo info)
    {
        try
        {
            // The guard shows the panel only once if game-over arrives twice; setting the flag
            // also makes OnlineTick return early.
            if (_onlineGameOver) return;
            _onlineGameOver = true;
            _onlineTimer?.Stop();
            // Clears any drag in progress and releases mouse capture so input does not stay bound
            // to the canvas behind the panel.
            _onlineDragging = false;
            try { GameCanvas!.ReleaseMouseCapture(); } catch { }

            // Slot 1 maps to P1, and any other slot value is read as P2.
            int myScore = _mySlot == 1 ? info.P1Score : info.P2Score;
            int enemyScore = _mySlot == 1 ? info.P2Score : info.P1Score;
            int? winner = info.WinnerUserId;

            string verdict;
            Color verColor;
            // A null winner means a draw. If the signed-in user id is unknown, any non-null winner
            // shows as a loss.
            long? me = _onlineClient?.Me?.UserId;
            if (winner is null) { verdict = "🤝 مساوی!"; verColor = Color.FromRgb(0xf9, 0x73, 0x16); }
            else if (me.HasValue && winner.Value == me.Value) { verdict = "🏆 بردی!"; verColor = Color.FromRgb(0x10, 0xb9, 0x81); }
            else { verdict = "😢 باختی"; verColor = Color.FromRgb(0xef, 0x44, 0x44); }

            // The overlay is 80% opaque black (alpha 204 of 255) and is bound to the canvas's
            // actual size, so it follows resizes. A z-index of 200 keeps it above canvas children
            // that have no z-index set.
            var overlay = new System.Windows.Controls.Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0))
            };
            overlay.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = GameCanvas });
            overlay.SetBinding(FrameworkElement.HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = GameCanvas });
            Panel.SetZIndex(overlay, 200);

            var box = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x16, 0x11, 0x24)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x8b, 0x5c, 0xf6)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(40),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 350,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 0.7,
                    Color = Color.FromRgb(0x8b, 0x5c, 0xf6)
                }
            };

            var sp = new StackPanel();
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "پایان بازی",
                FontSize = 26,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = verdict,
                FontSize = 32,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(verColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 15, 0, 20)
            });
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"امتیاز تو: {myScore}    |    امتیاز حریف: {enemyScore}",
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(0xcb, 0xd5, 0xe1)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 25)
            });
            var btn = new System.Windows.Controls.Button
            {
                Content = "بازگشت به خانه",
                Width = 200,
                Height = 46,
                Background = new SolidColorBrush(Color.FromRgb(0x8b, 0x5c, 0xf6)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The online session is exited before the page switches to Home.
            btn.Click += (_, _) =>
            {
                ExitOnlineMiniGame();
                ShowPage("Home");
            };
            sp.Children.Add(btn);

            box.Child = sp;
            overlay.Children.Add(box);
            GameCanvas!.Children.Add(overlay);
            AppLogger.Info($"[ONLINE] Game over: my={myScore}, enemy={enemyScore}, winner={winner}", "GAME");
        }
        catch (Exception ex) { AppLogger.Error($"[ONLINE] ShowGameOver failed: {ex.Message}", "GAME", ex); }
    }

    #endregion

    #region Sound Toggle

    /// <summary>
    /// Any existing button is destroyed first, so repeated calls never stack buttons. It returns
    /// early while GameCanvas is null, even though the button goes on MiniGamePagePanel.
    /// </summary>
    private void CreateSoundButton()
    {
        if (GameCanvas is null) return;
        DestroySoundButton();

        _soundButtonBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 22, 17, 36)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(128, 139, 92, 246)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 0, Opacity = 0.5, Color = Color.FromRgb(0x8b, 0x5c, 0xf6) }
        };

        _soundButtonText = new TextBlock
        {
            Text = GameSoundService.CurrentLabel,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8b, 0x5c, 0xf6)),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new System.Windows.Media.FontFamily("Vazirmatn, Segoe UI")
        };

        _soundButtonBorder.Child = _soundButtonText;
        // A Border has no Click event, so MouseLeftButtonUp serves as the click.
        _soundButtonBorder.MouseLeftButtonUp += SoundButton_Click;

        _soundButtonBorder.HorizontalAlignment = HorizontalAlignment.Right;
        _soundButtonBorder.VerticalAlignment = VerticalAlignment.Top;
        // push it below the header so it stays visible
        _soundButtonBorder.Margin = new Thickness(0, 352, 20, 0);

        // The high z-index keeps the button above its siblings in MiniGamePagePanel.
        Panel.SetZIndex(_soundButtonBorder, 500);
        MiniGamePagePanel?.Children.Add(_soundButtonBorder);
    }

    /// <summary>
    /// The label is re-read from the service after cycling so the text matches the new volume;
    /// marking the event handled stops it bubbling to parent elements.
    /// </summary>
    private void SoundButton_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            GameSoundService.CycleVolume();
            if (_soundButtonText is not null)
                _soundButtonText.Text = GameSoundService.CurrentLabel;
            e.Handled = true;
        }
        catch (Exception ex) { AppLogger.Warning($"Sound button click failed: {ex.Message}", "AUDIO"); }
    }

    /// <summary>
    /// Both references are cleared so later clicks and rebuilds never touch a detached visual; with
    /// no button present, nothing happens.
    /// </summary>
    private void DestroySoundButton()
    {
        if (_soundButtonBorder is not null)
        {
            try { MiniGamePagePanel?.Children.Remove(_soundButtonBorder); } catch { }
            _soundButtonBorder = null;
            _soundButtonText = null;
        }
    }

    #endregion
}
