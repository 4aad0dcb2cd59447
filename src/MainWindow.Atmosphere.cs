/*
 * Runs the mini-game's decorative atmosphere and its gold rewards on the WPF window. Embers,
 * fireflies and raindrops are shapes added to _nightSkyCanvas, and DispatcherTimers move them on
 * each tick; tuple lists hold each shape with its velocity or phase. The sky gradient switches
 * among four phases chosen by thresholds on _currentScore, and it is rebuilt only when the phase
 * index changes. A record celebration combines a gold flash, a scaling banner, an archer glow and
 * a sound, and each visual removes itself through an animation's Completed event or a one-shot
 * timer. Gold is stored in a text file as an invariant-culture integer, added to at the end of a
 * run, and shown in a top-right badge beside the gem count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;
using Microsoft.AspNetCore.SignalR.Client;

namespace GalmeLin.APP
{
    public partial class MainWindow
    {
        /// <summary>
        /// Hands all the work to StartWeatherEffects.
        /// </summary>
        private void TriggerWeatherStart()
        {
            StartWeatherEffects();
        }

        /// <summary>
        /// Calls StopAmbientParticles first, so a repeated call replaces the 28 shapes instead of
        /// doubling them. That call also nulls _ambientTimer, so the null check further down always
        /// creates a fresh timer here.
        /// </summary>
        private void StartAmbientParticles()
        {
            try
            {
                if (_nightSkyCanvas == null) return;
                StopAmbientParticles();

                // Takes the size from MiniGamePagePanel and raises it to at least 800x600, so
                // particles spread out even before layout, when ActualWidth is 0. With a 640-wide
                // panel, w becomes 800, so some embers start past the visible edge and wrap into
                // view later.
                double w = MiniGamePagePanel?.ActualWidth ?? 800;
                double h = MiniGamePagePanel?.ActualHeight ?? 600;
                if (w < 800) w = 800;
                if (h < 600) h = 600;

                // ===== 20 ORANGE EMBERS (bigger, rising up) =====
                for (int i = 0; i < 20; i++)
                {
                    // Each ember is 3 to 6 px across, with an opacity between 0.5 and 0.9.
                    double size = 3 + _gameRandom.NextDouble() * 3;
                    var dot = new Ellipse
                    {
                        Width = size,
                        Height = size,
                        Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x1F)), // #FF6B1F orange
                        Opacity = 0.5 + _gameRandom.NextDouble() * 0.4,
                        IsHitTestVisible = false,
                        Effect = new DropShadowEffect
                        {
                            BlurRadius = 8, ShadowDepth = 0,
                            Opacity = 0.8,
                            Color = Color.FromRgb(0xFF, 0x6B, 0x1F)
                        }
                    };

                    double startX = _gameRandom.NextDouble() * w;
                    // Embers start in the bottom 30% of the area. With h = 600, startY falls
                    // between 420 and 600.
                    double startY = h - _gameRandom.NextDouble() * h * 0.3;
                    Canvas.SetLeft(dot, startX);
                    Canvas.SetTop(dot, startY);
                    Panel.SetZIndex(dot, 2);
                    _nightSkyCanvas.Children.Add(dot);

                    // Stores the shape with a horizontal drift in [-0.25, 0.25) and a vertical
                    // step from -0.5 to -1.3 px per tick. A negative Canvas y moves upward, so at
                    // 50 ms per tick the fastest ember climbs 26 px per second.
                    _embers.Add((dot, (_gameRandom.NextDouble() - 0.5) * 0.5, -(0.5 + _gameRandom.NextDouble() * 0.8)));
                }

                // ===== 8 PALE GREEN FIREFLIES (float randomly) =====
                for (int i = 0; i < 8; i++)
                {
                    double size = 4 + _gameRandom.NextDouble() * 2;
                    var dot = new Ellipse
                    {
                        Width = size,
                        Height = size,
                        Fill = new SolidColorBrush(Color.FromRgb(0xC8, 0xFF, 0x50)), // pale green
                        Opacity = 0.7,
                        IsHitTestVisible = false,
                        Effect = new DropShadowEffect
                        {
                            BlurRadius = 12, ShadowDepth = 0,
                            Opacity = 1.0,
                            Color = Color.FromRgb(0xC8, 0xFF, 0x50)
                        }
                    };

                    double startX = _gameRandom.NextDouble() * w;
                    // Fireflies start in the middle band, from 0.3h to 0.8h. With h = 600, that is
                    // 180 to 480.
                    double startY = h * 0.3 + _gameRandom.NextDouble() * h * 0.5;
                    Canvas.SetLeft(dot, startX);
                    Canvas.SetTop(dot, startY);
                    Panel.SetZIndex(dot, 2);
                    _nightSkyCanvas.Children.Add(dot);

                    // Only a random phase in [0, 2π) is stored. The tick derives the motion from
                    // the clock plus this phase, so the fireflies move out of step with each
                    // other.
                    _fireflies.Add((dot, _gameRandom.NextDouble() * Math.PI * 2));
                }

                // Ambient particle timer - 50ms
                if (_ambientTimer == null)
                {
                    // A 50 ms interval gives about 20 ticks a second. DispatcherTimer ticks run on
                    // the UI thread, so the handler can move the shapes directly.
                    _ambientTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(50)
                    };
                    _ambientTimer.Tick += AmbientParticles_Tick;
                    _ambientTimer.Start();
                }

                AppLogger.Info("[MiniGame] Ambient particles started (20 embers + 8 fireflies)", "GAME");
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"StartAmbientParticles failed: {ex.Message}", "GAME");
            }
        }

        /// <summary>
        /// Reads the canvas's own ActualWidth and ActualHeight and uses 800x600 only when they are
        /// 0. This differs from the start method, which uses the panel size with a minimum clamp.
        /// Any exception is swallowed, so one bad frame does not stop the timer.
        /// </summary>
        private void AmbientParticles_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_nightSkyCanvas == null) return;
                double w = _nightSkyCanvas.ActualWidth > 0 ? _nightSkyCanvas.ActualWidth : 800;
                double h = _nightSkyCanvas.ActualHeight > 0 ? _nightSkyCanvas.ActualHeight : 600;

                // Orange embers: rise up
                for (int i = _embers.Count - 1; i >= 0; i--)
                {
                    // The list is walked from the end, so RemoveAt(i) can drop an ember whose
                    // shape has left the canvas without shifting the entries still to visit.
                    var (dot, vx, vy) = _embers[i];
                    if (dot == null || !_nightSkyCanvas.Children.Contains(dot)) { _embers.RemoveAt(i); continue; }
                    // Adds the drift plus a sine sway of amplitude 0.3 driven by wall-clock
                    // seconds. The index i offsets each ember's sway, so embers do not swing
                    // together.
                    double x = Canvas.GetLeft(dot) + vx + Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds + i) * 0.3;
                    double y = Canvas.GetTop(dot) + vy;
                    // Once an ember is 20 px above the top, it respawns 10 px below the bottom at
                    // a random x, so the same embers recycle forever. The x checks wrap it across
                    // the sides with a 10 px margin.
                    if (y < -20) { y = h + 10; x = _gameRandom.NextDouble() * w; }
                    if (x < -10) x = w + 10;
                    if (x > w + 10) x = -10;
                    Canvas.SetLeft(dot, x); Canvas.SetTop(dot, y);
                }

                // Pale green fireflies: float randomly
                for (int i = 0; i < _fireflies.Count; i++)
                {
                    var (dot, phase) = _fireflies[i];
                    // A firefly whose shape is gone is only skipped, not removed. Its entry stays
                    // in the list until StopAmbientParticles clears it.
                    if (dot == null || !_nightSkyCanvas.Children.Contains(dot)) continue;
                    double t = DateTime.Now.TimeOfDay.TotalSeconds + phase;
                    // Each tick moves a firefly at most 0.6 px on each axis. The x and y
                    // frequencies differ (0.7 and 0.5), so the path wanders in slow loops rather
                    // than along a line.
                    double x = Canvas.GetLeft(dot) + Math.Sin(t * 0.7 + i) * 0.6;
                    double y = Canvas.GetTop(dot) + Math.Cos(t * 0.5 + i) * 0.6;
                    if (x < -10) x = w + 10;
                    if (x > w + 10) x = -10;
                    // Vertical position is clamped to [20, h - 20] rather than wrapped, which
                    // keeps fireflies off the top and bottom edges. Horizontal position wraps like
                    // the embers.
                    if (y < 20) y = 20;
                    if (y > h - 20) y = h - 20;
                    Canvas.SetLeft(dot, x); Canvas.SetTop(dot, y);
                    // Opacity pulses between 0.4 and 0.9. The absolute sine repeats every π/1.5
                    // seconds, about 2.1 s.
                    dot.Opacity = 0.4 + 0.5 * Math.Abs(Math.Sin(t * 1.5));
                }
            }
            catch { }
        }

        /// <summary>
        /// Detaches the handler and nulls the timer, so the next start builds a new timer. Each
        /// shape is removed inside its own try, so one failure does not leave the rest on screen.
        /// Both lists are cleared even when the canvas is null.
        /// </summary>
        private void StopAmbientParticles()
        {
            try
            {
                if (_ambientTimer != null)
                {
                    _ambientTimer.Stop();
                    _ambientTimer.Tick -= AmbientParticles_Tick;
                    _ambientTimer = null;
                }
                if (_nightSkyCanvas != null)
                {
                    foreach (var (dot, _, _) in _embers) { try { _nightSkyCanvas.Children.Remove(dot); } catch { } }
                    foreach (var (dot, _) in _fireflies) { try { _nightSkyCanvas.Children.Remove(dot); } catch { } }
                }
                _embers.Clear();
                _fireflies.Clear();
            }
            catch { }
        }

        // Every third bomb hit starts the rain
        private void TriggerRainCheck()
        {
            // The counter is never reset in this code, so rain starts on hits 3, 6, 9 and so on.
            // During active rain, StartRain only extends the end time.
            _bombHitCount++;
            if (_bombHitCount % 3 == 0)
                StartRain();
        }

        // ============= DYNAMIC SKY CHANGE =============

        // Returns the phase index for a given score
        private int GetSkyPhaseForScore(int score)
        {
            // Thresholds are checked from highest to lowest. A score of 3200 gives 3, 1500 gives
            // 2, 499 gives 0, and a negative score also gives 0.
            if (score >= 3000) return 3; // Daylight
            if (score >= 1500) return 2; // Sunset
            if (score >= 500) return 1;  // Dawn
            return 0; // Night
        }

        // Triggers a sky change when the phase changes
        private void CheckAndUpdateSky()
        {
            try
            {
                int newPhase = GetSkyPhaseForScore(_currentScore);
                // This early exit means the brush is rebuilt only when the phase changes, not on
                // every score update.
                if (newPhase == _currentSkyPhase) return;

                _currentSkyPhase = newPhase;
                ApplySkyForPhase(newPhase);
            }
            catch { }
        }

        /// <summary>
        /// Builds a new top-to-bottom gradient and replaces the canvas background. Any phase other
        /// than 1, 2 or 3 falls to the night colours.
        /// </summary>
        private void ApplySkyForPhase(int phase)
        {
            if (_nightSkyCanvas == null) return;

            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1)
            };

            switch (phase)
            {
                case 1: // Dawn
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x1E, 0x1B, 0x4B), 0.0));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x4A, 0x2D, 0x5C), 0.4));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xC7, 0x63, 0x3B), 0.85));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x8B, 0x3D, 0x3D), 1.0));
                    break;
                case 2: // Sunset
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x4A, 0x0F, 0x2D), 0.0));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xA8, 0x35, 0x4C), 0.5));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xF5, 0x8B, 0x3D), 0.85));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0xB4, 0x55), 1.0));
                    break;
                case 3: // Daylight
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x05, 0x1A, 0x2E), 0.0));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x0F, 0x3D, 0x4A), 0.4));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x1B, 0x6B, 0x5A), 0.7));
                    // The last daylight stop sits at 0.95, so the bottom 5% is filled with that
                    // stop's colour.
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x8B, 0xC3, 0x4A), 0.95));
                    break;
                default: // 0 = Night
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x08, 0x06, 0x1A), 0.0));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x15, 0x08, 0x2E), 0.5));
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x1F, 0x0F, 0x3D), 1.0));
                    break;
            }

            _nightSkyCanvas.Background = brush;
        }

        // ============= RAIN SYSTEM =============

        private void StartRain()
        {
            try
            {
                // When there is no canvas, the method returns before the end time is set, so no
                // rain state changes.
                if (_nightSkyCanvas == null) return;

                // Only a call made while rain is inactive creates the 30 drops. Later calls skip
                // straight to the end-time reset, so each third hit during rain pushes the finish
                // back to 5 s from that moment.
                if (!_rainActive)
                {
                    _rainActive = true;
                    _rainDrops.Clear();

                    double w = MiniGamePagePanel?.ActualWidth ?? 800;
                    if (w < 800) w = 800;
                    double h = MiniGamePagePanel?.ActualHeight ?? 600;
                    if (h < 600) h = 600;

                    for (int i = 0; i < 30; i++)
                    {
                        double len = 8 + _gameRandom.NextDouble() * 12;
                        double x = _gameRandom.NextDouble() * w;
                        // Drops start between -h and 0, above the visible area, and fall into
                        // view. With h = 600, the start is between -600 and 0.
                        double y = _gameRandom.NextDouble() * h - h;

                        var line = new Line
                        {
                            X1 = x,
                            Y1 = y,
                            X2 = x,
                            Y2 = y + len,
                            Stroke = new SolidColorBrush(Color.FromArgb(136, 168, 200, 232)),
                            StrokeThickness = 1.5,
                            StrokeStartLineCap = PenLineCap.Round,
                            StrokeEndLineCap = PenLineCap.Round,
                            IsHitTestVisible = false
                        };
                        Panel.SetZIndex(line, 3);
                        _nightSkyCanvas.Children.Add(line);
                        // Each drop falls 8 to 14 px per tick. At 30 ms per tick, that is roughly
                        // 267 to 467 px per second.
                        _rainDrops.Add((line, 8 + _gameRandom.NextDouble() * 6));
                    }

                    // Start rain tick timer
                    if (_rainTimer == null)
                    {
                        // StopRain nulls this timer, so each new rain gets its own timer.
                        _rainTimer = new DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(30)
                        };
                        _rainTimer.Tick += RainTimer_Tick;
                        _rainTimer.Start();
                    }

                    AppLogger.Info("[MiniGame] Rain started (30 drops)", "GAME");
                }

                // (Re)set the rain end time - always reset
                _rainEndTime = DateTime.UtcNow.AddSeconds(5);
            }
            catch { }
        }

        /// <summary>
        /// Ends the rain from within the tick, once the active flag is cleared or _rainEndTime has
        /// passed. The comparison uses UtcNow to match how the end time is set.
        /// </summary>
        private void RainTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!_rainActive) { StopRain(); return; }

                if (DateTime.UtcNow > _rainEndTime)
                {
                    StopRain();
                    return;
                }

                if (_nightSkyCanvas == null) return;

                double h = _nightSkyCanvas.ActualHeight > 0 ? _nightSkyCanvas.ActualHeight : 600;
                double w = (_nightSkyCanvas.ActualWidth > 0 ? _nightSkyCanvas.ActualWidth : 800);

                for (int i = 0; i < _rainDrops.Count; i++)
                {
                    var (line, speed) = _rainDrops[i];
                    if (line == null || !_nightSkyCanvas.Children.Contains(line)) continue;

                    // Both endpoints move by the same speed, so a drop keeps its length.
                    double newY1 = line.Y1 + speed;
                    double newY2 = line.Y2 + speed;

                    // Recycle to top if drop has moved off screen
                    if (newY1 > h + 20)
                    {
                        // Once the top endpoint passes h + 20, the drop moves above the screen
                        // with the same length, at a new random x. For a 15 px drop with h = 600,
                        // Y1 goes from 621 to -25 and Y2 to -10.
                        double x = _gameRandom.NextDouble() * w;
                        double lineLen = line.Y2 - line.Y1;
                        newY1 = -lineLen - 10;
                        newY2 = -10;
                        line.X1 = x;
                        line.X2 = x;
                    }

                    line.Y1 = newY1;
                    line.Y2 = newY2;
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the active flag and sets the end time to MinValue first, so the next StartRain
        /// rebuilds the drops instead of only extending the time.
        /// </summary>
        private void StopRain()
        {
            try
            {
                _rainActive = false;
                _rainEndTime = DateTime.MinValue;

                if (_rainTimer != null)
                {
                    _rainTimer.Stop();
                    _rainTimer.Tick -= RainTimer_Tick;
                    _rainTimer = null;
                }

                if (_nightSkyCanvas != null)
                {
                    foreach (var (line, _) in _rainDrops)
                    {
                        try { _nightSkyCanvas.Children.Remove(line); } catch { }
                    }
                }
                _rainDrops.Clear();
            }
            catch { }
        }

        // ============= RECORD CELEBRATION =============

        /// <summary>
        /// Triggers the full record celebration: slow-motion, gold flash,
        /// RECORD BANNER overlay, archer glow, and fanfare sound.
        /// </summary>
        private void TriggerRecordCelebration()
        {
            // Sets _isSlowMotion with an end time two seconds ahead. Each helper below catches its
            // own exceptions, so one failed effect does not stop the others. The sound call has
            // its own try, so a sound failure still lets the log line run.
            try
            {
                _isSlowMotion = true;
                _slowMotionEndTime = DateTime.UtcNow.AddSeconds(2);

                // 1. Gold screen flash
                ShowGoldFlash();

                // 2. Big crowd banner
                ShowRecordBanner();

                // 3. Archer image glow
                GlowArcher();

                // 4. Special fanfare
                try { GameSoundService.Play(GameSoundType.NewRecord); } catch { }

                AppLogger.Info($"[MiniGame] RECORD CELEBRATION! score={_currentScore}", "GAME");
            }
            catch { }
        }

        /// <summary>
        /// The rectangle takes GameCanvas's size at the time of the call and is not resized
        /// afterwards. Its opacity animates from 0.8 to 0 on top of the fill's alpha of 136, and
        /// the Completed handler removes it. A Z-index of 800 puts it above the game content.
        /// </summary>
        private void ShowGoldFlash()
        {
            try
            {
                if (GameCanvas == null) return;
                var flash = new Rectangle
                {
                    Width = GameCanvas.ActualWidth,
                    Height = GameCanvas.ActualHeight,
                    Fill = new SolidColorBrush(Color.FromArgb(136, 0xFB, 0xBF, 0x24)),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(flash, 0);
                Canvas.SetTop(flash, 0);
                Panel.SetZIndex(flash, 800);
                GameCanvas.Children.Add(flash);

                var anim = new DoubleAnimation(0.8, 0, TimeSpan.FromMilliseconds(700))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                anim.Completed += (_, _) =>
                {
                    try { GameCanvas.Children.Remove(flash); } catch { }
                };
                flash.BeginAnimation(OpacityProperty, anim);
            }
            catch { }
        }

        /// <summary>
        /// Each call adds its own banner, so overlapping records stack. The hold timer starts
        /// together with the 350 ms scale-in, so the banner is shown for 2 s in total before its
        /// 400 ms fade. It is then removed from the panel.
        /// </summary>
        private void ShowRecordBanner()
        {
            try
            {
                if (MiniGamePagePanel == null) return;

                // Create banner — NO x:Name, tracked by direct reference
                var banner = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1F, 0x1A, 0x3D)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    BorderThickness = new Thickness(3),
                    CornerRadius = new CornerRadius(20),
                    Padding = new Thickness(30, 20, 30, 20),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 40, ShadowDepth = 0, Opacity = 1,
                        Color = Color.FromRgb(0xFB, 0xBF, 0x24)
                    }
                };

                var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                stack.Children.Add(new TextBlock
                {
                    Text = "\U0001F3C6",
                    FontSize = 56,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                stack.Children.Add(new TextBlock
                {
                    Text = "رکورد جدید!",
                    FontSize = 40,
                    FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                banner.Child = stack;

                // A centre origin makes the scale grow outward from the middle of the banner.
                banner.RenderTransformOrigin = new Point(0.5, 0.5);
                var scale = new ScaleTransform(0.3, 0.3);
                banner.RenderTransform = scale;

                MiniGamePagePanel?.Children?.Add(banner);
                Panel.SetZIndex(banner, 900);

                // Scale-in animation
                var scaleAnim = new DoubleAnimation(0.3, 1.1, TimeSpan.FromMilliseconds(350))
                {
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
                };
                // One animation drives both ScaleX and ScaleY, so the axes stay in step. BackEase
                // overshoots on the way, and the banner holds at the 1.1 end value.
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);

                // Hold then fade out
                var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                // The timer stops on its first tick, so the fade starts only once.
                hold.Tick += (s, e) =>
                {
                    hold.Stop();
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
                    fadeOut.Completed += (_, _) =>
                    {
                        try { MiniGamePagePanel?.Children?.Remove(banner); } catch { }
                    };
                    banner.BeginAnimation(OpacityProperty, fadeOut);
                };
                hold.Start();
            }
            catch { }
        }

        /// <summary>
        /// Replaces any existing Effect on _archerCanvas and sets it to null after 2.5 s. With
        /// overlapping calls, the earlier timer clears the newer glow early.
        /// </summary>
        private void GlowArcher()
        {
            try
            {
                if (_archerCanvas == null) return;

                _archerCanvas.Effect = new DropShadowEffect
                {
                    BlurRadius = 50,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = Color.FromRgb(0xFB, 0xBF, 0x24)
                };

                var clearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                clearTimer.Tick += (s, e) =>
                {
                    clearTimer.Stop();
                    if (_archerCanvas != null)
                        _archerCanvas.Effect = null;
                };
                clearTimer.Start();
            }
            catch { }
        }

        // ============= GOLD/DIAMOND CURRENCY =============

        private string GetGoldFilePath()
        {
            // The path resolves to LocalApplicationData\GalmeLin\Data\minigame_gold.txt, and the
            // folder is created on every call if missing.
            string dataDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalmeLin", "Data");
            if (!System.IO.Directory.Exists(dataDir))
                System.IO.Directory.CreateDirectory(dataDir);
            return System.IO.Path.Combine(dataDir, "minigame_gold.txt");
        }

        /// <summary>
        /// Keeps the current _totalGold when the file is missing, cannot be parsed, or holds a
        /// negative number. Trim drops a trailing newline, and InvariantCulture matches the format
        /// SaveGold writes.
        /// </summary>
        private void LoadGold()
        {
            try
            {
                string path = GetGoldFilePath();
                if (System.IO.File.Exists(path))
                {
                    string raw = System.IO.File.ReadAllText(path).Trim();
                    if (int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out int gold) && gold >= 0)
                        _totalGold = gold;
                }
            }
            catch (Exception ex) { AppLogger.Warning($"Could not load gold: {ex.Message}", "GAME"); }
        }

        /// <summary>
        /// Overwrites the whole file with one invariant-culture integer.
        /// </summary>
        private void SaveGold()
        {
            try
            {
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                System.IO.File.WriteAllText(GetGoldFilePath(), _totalGold.ToString(culture));
            }
            catch (Exception ex) { AppLogger.Warning($"Could not save gold: {ex.Message}", "GAME"); }
        }

        private void AwardGoldFromRun()
        {
            // Uses integer division. A score of 1250 with 7 critical hits gives 12 + 5 + 2 = 19
            // gold.
            int goldEarned = _currentScore / 100;      // 1 gold per 100 pts
            goldEarned += 5;                           // survival bonus
            goldEarned += _criticalHits / 3;           // streak retention bonus
            if (goldEarned > 0)
            {
                _totalGold += goldEarned;
                // Achievements are checked after the total is updated, so they see the new total;
                // the file is saved after that. _goldThisRun is set only inside this branch.
                CheckAchievementsOnGold();
                _goldThisRun = goldEarned;
                SaveGold();
                AppLogger.Info($"[MiniGame] Gold earned: +{goldEarned} (total: {_totalGold})", "GAME");
            }
        }

        // ============= GOLD DISPLAY (Live Updates) =============
        private void CreateGoldDisplay()
        {
            // Removes the previous border before building a new one, so repeated calls leave a
            // single badge. _goldDisplayText keeps a reference to the live TextBlock.
            try
            {
                if (MiniGamePagePanel == null) return;

                // Remove existing display if any
                if (_goldDisplayBorder != null)
                {
                    try { MiniGamePagePanel?.Children.Remove(_goldDisplayBorder); } catch { }
                }

                _goldDisplayBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x16, 0x11, 0x24)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(20),
                    Padding = new Thickness(14, 8, 14, 8),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 20, 20, 0),
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 15, ShadowDepth = 0, Opacity = 0.7,
                        Color = Color.FromRgb(0xFB, 0xBF, 0x24)
                    }
                };

                // The text captures _totalGold and _totalGems when the badge is built and does not
                // update itself.
                _goldDisplayText = new TextBlock
                {
                    Text = $"\uD83D\uDCB0 {_totalGold}  \uD83D\uDC8E {_totalGems}",
                    FontSize = 18,
                    FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24))
                };

                _goldDisplayBorder.Child = _goldDisplayText;
                Panel.SetZIndex(_goldDisplayBorder, 500);

                MiniGamePagePanel?.Children.Add(_goldDisplayBorder);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"CreateGoldDisplay failed: {ex.Message}", "GAME");
            }
        }

    }
}
