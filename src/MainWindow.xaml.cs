/*
 * Drives the main window's animated backdrop and the archery mini-game's start and stop.
 * ApplyEnvironment switches to a fire, ice or neutral profile. It animates gradient stops, glow
 * brushes and the temperature badge, rebuilds the drifting particles that EnvTimer_Tick moves on
 * each tick, and starts or stops the timers that spawn ember streaks or frost crystals.
 * StartMiniGame resets the shared score, combo and flag fields, clears the game canvas, defers
 * building the scene to the dispatcher, and wires a 16 ms loop timer and mouse handlers;
 * StopMiniGame removes that wiring and saves the high score. The window also filters the games
 * library by search text and opens the friends dialog.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        // =================================================================
        // ENVIRONMENT PARTICLE SYSTEM
        // =================================================================
        private void InitializeEnvironment()
        {
            // The timer is created once and then reused, so later calls only reapply the neutral
            // profile and the Tick handler is never attached twice.
            if (_envTimer == null)
            {
                // Particle velocities are in pixels per tick, so this interval sets how fast
                // everything drifts: a longer interval slows all motion evenly.
                _envTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ParticleIntervalMs) };
                _envTimer.Tick += EnvTimer_Tick;
            }
            // Applied directly: _currentEnv already reads Neutral, so SetEnvironment would skip it.
            ApplyEnvironment(EnvironmentState.Neutral, 0);
        }

        /// <summary>
        /// Called on every VPN poll (2 s). An unchanged state returns at once, so the running
        /// animations and particles are not rebuilt.
        /// </summary>
        private void SetEnvironment(EnvironmentState state, double seconds)
        {
            if (state == _currentEnv) return;
            ApplyEnvironment(state, seconds);
        }

        /// <summary>
        /// Switches every environment visual to the profile for state, animating over the given
        /// seconds. Unlike SetEnvironment it always rebuilds, so the current particle shapes and
        /// any ember streaks or frost crystals on the canvas are thrown away.
        /// </summary>
        private void ApplyEnvironment(EnvironmentState state, double seconds)
        {
            _currentEnv = state;
            // Any state other than Fire or Ice, including Neutral, falls through to NeutralEnv.
            var profile = state switch
            {
                EnvironmentState.Fire => FireEnv,
                EnvironmentState.Ice => IceEnv,
                _ => NeutralEnv,
            };
            var dur = TimeSpan.FromSeconds(seconds);
            // Every transition below uses the same duration and easing, so background, edge glow
            // and top and bottom glows change together.
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

            AnimateColorStop(EnvBgTopStop, profile.BgTop, dur, ease);
            AnimateColorStop(EnvBgMidStop, profile.BgMid, dur, ease);
            AnimateColorStop(EnvBgBottomStop, profile.BgBottom, dur, ease);
            AnimateBrush(EdgeGlowBrush, profile.EdgeGlowColor, dur, ease);
            // The edge glow colour goes to both the brush and the drop-shadow effect, so both end
            // on the same colour.
            AnimateEffectColor(EdgeGlowEffect, profile.EdgeGlowColor, dur, ease);

            // The glow rises from the bottom for fire and hangs from the top for ice.
            var glow = Color.FromArgb(90, profile.GlowColor.R, profile.GlowColor.G, profile.GlowColor.B);
            // Same RGB as glow with zero alpha, so the gradient fades to transparent without
            // shifting hue.
            var clear = Color.FromArgb(0, glow.R, glow.G, glow.B);
            // A LinearGradientBrush at angle 90 runs from top to bottom. The bottom panel
            // therefore goes from clear to glow and is brightest at its lower edge, while the top
            // panel goes from glow to clear.
            EnvBottomGlow.Background = new LinearGradientBrush(clear, glow, 90);
            EnvTopGlow.Background = new LinearGradientBrush(glow, clear, 90);
            // GlowPosition is compared as an exact string, so a value that is neither Bottom nor
            // Top fades both glows out.
            FadeTo(EnvBottomGlow, profile.GlowPosition == "Bottom" ? 1 : 0, dur, ease);
            FadeTo(EnvTopGlow, profile.GlowPosition == "Top" ? 1 : 0, dur, ease);

            UpdateTemperatureBadge(profile, seconds);
            UpdateCardBleed(profile, seconds);

            // New particles for the new profile: fire rises (VY < 0), snow falls.
            EnvironmentCanvas.Children.Clear();
            // The canvas and the list are cleared together, so the list EnvTimer_Tick walks holds
            // only shapes that are actually on the canvas.
            _envParticles.Clear();
            // Before layout the canvas reports zero size, so a 1200 x 800 area is assumed for the
            // first scatter. Particles placed outside the real bounds are later wrapped sideways
            // or respawned by the tick.
            double w = EnvironmentCanvas.ActualWidth > 0 ? EnvironmentCanvas.ActualWidth : 1200;
            double h = EnvironmentCanvas.ActualHeight > 0 ? EnvironmentCanvas.ActualHeight : 800;
            // The loop also ends when the profile has no cached brushes. A profile with
            // ParticleCount above zero but no brushes yields no particles, which pauses the
            // particle timer below.
            for (int i = 0; i < profile.ParticleCount && profile.CachedBrushes.Length > 0; i++)
            {
                // Diameters fall in [2, 6) pixels and opacity in [0.5, 1).
                double size = 2 + _envRandom.NextDouble() * 4;
                var shape = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = profile.CachedBrushes[i % profile.CachedBrushes.Length],
                    Opacity = 0.5 + _envRandom.NextDouble() * 0.5,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(shape, _envRandom.NextDouble() * w);
                Canvas.SetTop(shape, _envRandom.NextDouble() * h);
                EnvironmentCanvas.Children.Add(shape);

                // Speed is uniform between the profile's min and max. For example, min 0.5, max
                // 1.5 and a draw of 0.25 give 0.75 pixels per tick.
                double speed = profile.ParticleSpeedMin + _envRandom.NextDouble() * (profile.ParticleSpeedMax - profile.ParticleSpeedMin);
                // VX is a small sideways drift in [-0.2, 0.2). Phase and WobbleAmp (1 to 4) feed
                // the sine sway added on each tick.
                _envParticles.Add(new EnvParticle
                {
                    Shape = shape,
                    VX = (_envRandom.NextDouble() - 0.5) * 0.4,
                    VY = profile.IsFire ? -speed : speed,
                    Phase = _envRandom.NextDouble() * Math.PI * 2,
                    WobbleAmp = 1 + _envRandom.NextDouble() * 3
                });
            }

            // The start methods return early when their timer already exists, so reapplying fire
            // or ice keeps a single spawn timer of each kind.
            if (state == EnvironmentState.Fire) StartEmberStreakTimer(); else StopEmberStreakTimer();
            if (state == EnvironmentState.Ice) StartFrostCrystalTimer(); else StopFrostCrystalTimer();

            // The cosmic theme has no particles, so the particle timer rests until fire or ice.
            _cosmicParticlesPaused = _envParticles.Count == 0;
            // The null-conditional calls make this a no-op when the particle timer has not been
            // created yet.
            if (_cosmicParticlesPaused) _envTimer?.Stop(); else _envTimer?.Start();
        }

        /// <summary>
        /// Moves every particle one step: sway plus drift horizontally, fixed velocity vertically,
        /// a push away from the cursor, then a horizontal wrap and a vertical respawn.
        /// </summary>
        private void EnvTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (EnvironmentCanvas == null || _envParticles.Count == 0) return;

                double w = EnvironmentCanvas.ActualWidth;
                double h = EnvironmentCanvas.ActualHeight;
                // A zero size means the canvas has no layout yet. Skipping the tick avoids
                // wrapping every particle against a zero-wide area.
                if (w <= 0 || h <= 0) return;

                // Get mouse position in canvas coordinates
                Point mousePos = new Point(-10000, -10000);
                // The far off-canvas default keeps the repel step inactive unless the cursor moved
                // on this tick.
                bool repelActive = false;
                Point cursor = Mouse.GetPosition(EnvironmentCanvas);
                // Repulsion applies only on ticks where the cursor moved more than 2 pixels on
                // either axis since the last recorded position, or on the first tick while
                // _lastMouseX is NaN. A cursor that stays still stops pushing particles.
                if (double.IsNaN(_lastMouseX) || Math.Abs(cursor.X - _lastMouseX) > 2 || Math.Abs(cursor.Y - _lastMouseY) > 2)
                {
                    _lastMouseX = cursor.X;
                    _lastMouseY = cursor.Y;
                    mousePos = cursor;
                    // A cursor outside the canvas bounds still has its position recorded but does
                    // not repel.
                    repelActive = mousePos.X >= 0 && mousePos.X <= w && mousePos.Y >= 0 && mousePos.Y <= h;
                }

                var rng = _envRandom;

                // Iterating backwards lets RemoveAt drop an entry without skipping the one after
                // it.
                for (int i = _envParticles.Count - 1; i >= 0; i--)
                {
                    var p = _envParticles[i];
                    if (p.Shape == null)
                    {
                        _envParticles.RemoveAt(i);
                        continue;
                    }

                    double x = Canvas.GetLeft(p.Shape);
                    double y = Canvas.GetTop(p.Shape);
                    // An unset Canvas.Left or Canvas.Top reads as NaN; treating it as 0 keeps the
                    // arithmetic finite.
                    if (double.IsNaN(x)) x = 0;
                    if (double.IsNaN(y)) y = 0;

                    // At 0.06 rad per tick, one full sway cycle takes about 105 ticks (2π / 0.06).
                    p.Phase += 0.06;
                    double wobbleOffset = Math.Sin(p.Phase) * p.WobbleAmp;
                    // Only 15% of the wobble reaches x, so a WobbleAmp of 4 sways the particle by
                    // at most 0.6 pixels per tick.
                    x += p.VX + wobbleOffset * 0.15;
                    y += p.VY;

                    if (repelActive)
                    {
                        double dx = x - mousePos.X;
                        double dy = y - mousePos.Y;
                        double dist2 = dx * dx + dy * dy;
                        const double radius = 110.0;
                        const double radius2 = radius * radius;
                        // Within 110 px, the push falls linearly from 2 px per tick at the centre
                        // to 0 at the edge. For example, at 55 px the strength is (1 − 0.5) × 2 =
                        // 1 px, directed away from the cursor. The check dist2 > 1 skips particles
                        // sitting on the cursor, where the direction is undefined.
                        if (dist2 < radius2 && dist2 > 1.0)
                        {
                            double dist = Math.Sqrt(dist2);
                            double strength = (1.0 - dist / radius) * 2.0;
                            x += (dx / dist) * strength;
                            y += (dy / dist) * strength;
                        }
                    }

                    // The horizontal wrap uses a 30 px margin, so a particle leaves the canvas
                    // fully before it reappears on the far side.
                    if (x < -30) x = w + 30;
                    if (x > w + 30) x = -30;

                    // Direction comes from the sign of VY. A rising particle respawns 5 px below
                    // the bottom once it passes above −30, and a falling one respawns 5 px above
                    // the top once it passes below h + 30, each at a fresh random x.
                    bool goingUp = p.VY < 0;
                    if (goingUp ? (y < -30) : (y > h + 30))
                    {
                        x = rng.NextDouble() * w;
                        y = goingUp ? h + 5 : -5;
                    }

                    Canvas.SetLeft(p.Shape, x);
                    Canvas.SetTop(p.Shape, y);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fades the badge in and rolls the shown degrees from the last target to
        /// profile.Temperature over sec seconds. The Cosmic profile instead fades the badge out
        /// over a fixed 0.6 s and leaves _currentTemperature unchanged, so the next roll starts
        /// from the previous temperature.
        /// </summary>
        private void UpdateTemperatureBadge(EnvironmentProfile profile, double sec)
        {
            try
            {
                if (TemperatureBadge == null || TempText == null || TempIcon == null) return;

                var dur = TimeSpan.FromSeconds(sec);
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

                if (profile.Name == "Cosmic")
                {
                    FadeTo(TemperatureBadge, 0, TimeSpan.FromSeconds(0.6), ease);
                    return;
                }

                FadeTo(TemperatureBadge, 1.0, dur, ease);
                TempIcon.Text = profile.TemperatureIcon;
                TempText.Foreground = Brush(profile.TemperatureColor);

                // ANIMATED NUMBER ROLLING (ease-out over the transition duration)
                double from = _currentTemperature;
                double to = profile.Temperature;
                // The target is stored before the roll starts, so if this roll is interrupted, the
                // next one starts from this target rather than from the number on screen.
                _currentTemperature = to;
                // Stopping the previous timer keeps two rolls from writing TempText at the same
                // time.
                _tempBadgeTimer?.Stop();
                _tempBadgeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
                var timer = _tempBadgeTimer;
                
                int current = 0;
                // Ticks of 33 ms give about 30 updates a second, so steps = sec × 30; for example,
                // 1.5 s gives 45 steps. A duration of zero or under 1/30 s gives a single step, so
                // the first tick writes the final value.
                int steps = Math.Max(1, (int)(sec * 30)); // ~30 fps for the roll

                timer.Tick += (_, _) =>
                {
                    current++;
                    if (current >= steps)
                    {
                        TempText.Text = $"{(int)Math.Round(to)}°C";
                        timer.Stop();
                        return;
                    }

                    double t = (double)current / steps;
                    // Cubic ease out
                    double easeT = 1 - Math.Pow(1 - t, 3);
                    double val = from + (to - from) * easeT;
                    
                    TempText.Text = $"{(int)Math.Round(val)}°C";
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                GalmeLin.APP.Services.AppLogger.Warning("UpdateTemperatureBadge failed: " + ex.Message, "ENV");
            }
        }

        /// <summary>
        /// Fades the fire and ice bleed layers by profile name so that at most one is shown. A name
        /// other than Cosmic, Inferno or Glacier leaves both at their current opacity.
        /// </summary>
        private void UpdateCardBleed(EnvironmentProfile profile, double sec)
        {
            try
            {
                var dur = TimeSpan.FromSeconds(sec);
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

                if (profile.Name == "Cosmic")
                {
                    FadeTo(FireCardBleed, 0, dur, ease);
                    FadeTo(IceCardBleed, 0, dur, ease);
                }
                else if (profile.Name == "Inferno")
                {
                    FadeTo(FireCardBleed, 1, dur, ease);
                    FadeTo(IceCardBleed, 0, dur, ease);
                }
                else if (profile.Name == "Glacier")
                {
                    FadeTo(IceCardBleed, 1, dur, ease);
                    FadeTo(FireCardBleed, 0, dur, ease);
                }
            }
            catch (Exception ex)
            {
                GalmeLin.APP.Services.AppLogger.Warning("UpdateCardBleed failed: " + ex.Message, "ENV");
            }
        }

        private void StartEmberStreakTimer()
        {
            // An existing timer is kept as it is, so its randomised interval is not reset by
            // repeated fire applications.
            if (_emberTimer != null) return;
            _emberTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _emberTimer.Tick += EmberTimer_Tick;
            _emberTimer.Start();
        }

        private void StopEmberStreakTimer()
        {
            // Unsubscribing and nulling the field lets the next StartEmberStreakTimer build a
            // fresh timer.
            if (_emberTimer == null) return;
            _emberTimer.Stop();
            _emberTimer.Tick -= EmberTimer_Tick;
            _emberTimer = null;
        }

        private void EmberTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // A tick that arrives after the environment has left Fire spawns nothing.
                if (EnvironmentCanvas == null || _currentEnv != EnvironmentState.Fire) return;
                if (_emberTimer != null)
                {
                    // Each tick re-rolls the next gap to between 5 and 8 s, so bursts come at
                    // irregular times.
                    _emberTimer.Interval = TimeSpan.FromSeconds(5 + _envRandom.NextDouble() * 3);
                }
                // One streak is spawned normally, and two with 40% probability.
                int count = 1 + (_envRandom.NextDouble() < 0.4 ? 1 : 0);
                for (int i = 0; i < count; i++) SpawnEmberStreak();
            }
            catch { }
        }

        /// <summary>
        /// Launches a single streak from below the canvas bottom and animates it past the top while
        /// it fades. It is removed from the canvas when the move ends.
        /// </summary>
        private void SpawnEmberStreak()
        {
            try
            {
                if (EnvironmentCanvas == null) return;
                double w = EnvironmentCanvas.ActualWidth;
                double h = EnvironmentCanvas.ActualHeight;
                if (w <= 0 || h <= 0) return;

                Random rng = _envRandom;
                double streakWidth = 2 + rng.NextDouble() * 2;
                double streakHeight = 15 + rng.NextDouble() * 25;
                
                SolidColorBrush fill = new SolidColorBrush(rng.NextDouble() < 0.5 ? Color.FromRgb(249, 115, 22) : Color.FromRgb(251, 191, 36));
                fill.Opacity = 0.95;
                try { fill.Freeze(); } catch { }

                Rectangle streak = new Rectangle
                {
                    Width = streakWidth,
                    Height = streakHeight,
                    Fill = fill,
                    IsHitTestVisible = false,
                    RadiusX = 2,
                    RadiusY = 2
                };

                double startX = rng.NextDouble() * w;
                Canvas.SetLeft(streak, startX);
                // Starting at h + streakHeight puts the whole streak below the visible area.
                Canvas.SetTop(streak, h + streakHeight);
                EnvironmentCanvas.Children.Add(streak);

                // Each flight lasts between 0.6 and 1.1 s; with ease-out, most of the travel
                // happens early.
                var duration = TimeSpan.FromSeconds(0.6 + rng.NextDouble() * 0.5);
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

                // The end position of −streakHeight − 20 is fully above the top edge before
                // removal.
                var moveAnim = new DoubleAnimation(h + streakHeight, -streakHeight - 20, duration) { EasingFunction = ease };
                var fadeAnim = new DoubleAnimation(0.95, 0, duration) { EasingFunction = ease };

                // Removal is tied to the move animation only; both animations share one duration,
                // so the fade has ended as well.
                moveAnim.Completed += (_, _) =>
                {
                    try { EnvironmentCanvas.Children.Remove(streak); } catch { }
                };

                streak.BeginAnimation(Canvas.TopProperty, moveAnim);
                streak.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
            }
            catch { }
        }

        private void StartFrostCrystalTimer()
        {
            if (_frostTimer != null) return;
            // The first crystal appears 10 s after ice begins; each tick then re-rolls later gaps.
            _frostTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _frostTimer.Tick += FrostTimer_Tick;
            _frostTimer.Start();
        }

        private void StopFrostCrystalTimer()
        {
            if (_frostTimer == null) return;
            _frostTimer.Stop();
            _frostTimer.Tick -= FrostTimer_Tick;
            _frostTimer = null;
        }

        private void FrostTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (EnvironmentCanvas == null || _currentEnv != EnvironmentState.Ice) return;
                if (_frostTimer != null)
                {
                    // Each gap is re-rolled to between 10 and 15 s before the crystal spawns, so
                    // SpawnFrostCrystal reads the new value.
                    _frostTimer.Interval = TimeSpan.FromSeconds(10 + _envRandom.NextDouble() * 5);
                }
                SpawnFrostCrystal();
            }
            catch { }
        }

        /// <summary>
        /// Places a hexagon in a band near the top or bottom of the canvas, fades it in over 1.2 s,
        /// holds it, then fades it out over 1.2 s and removes it.
        /// </summary>
        private void SpawnFrostCrystal()
        {
            try
            {
                if (EnvironmentCanvas == null) return;
                double w = EnvironmentCanvas.ActualWidth;
                double h = EnvironmentCanvas.ActualHeight;
                if (w <= 0 || h <= 0) return;

                Random rng = _envRandom;
                double size = 25 + rng.NextDouble() * 35;
                // isLeft picks the vertical band: true puts the crystal within 50 px of the top,
                // and false within 50 px of the bottom edge.
                bool isLeft = rng.NextDouble() < 0.5;
                double x = rng.NextDouble() * (w - size);
                double y = isLeft ? rng.NextDouble() * 50 : h - size - rng.NextDouble() * 50;

                SolidColorBrush fill = new SolidColorBrush(Color.FromArgb(50, 186, 230, 253));
                SolidColorBrush stroke = new SolidColorBrush(Color.FromArgb(140, 125, 211, 252));
                try { fill.Freeze(); } catch { }
                try { stroke.Freeze(); } catch { }

                Polygon crystal = new Polygon
                {
                    Fill = fill,
                    Stroke = stroke,
                    StrokeThickness = 1.2,
                    IsHitTestVisible = false,
                    Opacity = 0
                };

                for (int i = 0; i < 6; i++)
                {
                    // Vertices sit every 60°, starting at −90° so the first points straight up,
                    // since screen y grows downward. The radius is size/2, so a size of 40 places
                    // the vertices 20 px from the centre.
                    double angle = (Math.PI / 3) * i - (Math.PI / 2);
                    double px = (size / 2) * Math.Cos(angle);
                    double py = (size / 2) * Math.Sin(angle);
                    crystal.Points.Add(new Point(px, py));
                }

                // The polygon's points are centred on (0, 0), so Canvas.Left and Canvas.Top set
                // the hexagon's centre, not its corner.
                Canvas.SetLeft(crystal, x);
                Canvas.SetTop(crystal, y);
                EnvironmentCanvas.Children.Add(crystal);
 
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.2))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };

                // Each crystal stays for about one spawn interval, then fades out and is removed.
                TimeSpan life = _frostTimer != null ? _frostTimer.Interval : TimeSpan.Zero;
                // The interval is read at spawn time, after FrostTimer_Tick has re-rolled it, so
                // the hold matches the gap before the next crystal. With no timer, the fade-out
                // starts at once.
                fadeIn.Completed += (_, _) =>
                {
                    // While fadeOut waits for its BeginTime it does not yet drive the property, so
                    // Opacity shows the local value. Setting that value to 1 keeps the crystal
                    // visible during the hold instead of returning to its initial 0.
                    crystal.Opacity = 1;
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.2)) { BeginTime = life };
                    fadeOut.Completed += (_, _) =>
                    {
                        try { EnvironmentCanvas.Children.Remove(crystal); } catch { }
                    };
                    crystal.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };

                crystal.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            catch { }
        }
        /// <summary>
        /// Each of these helpers starts an animation with no From value, so the motion begins at
        /// the current animated value and replaces any animation already running on that property.
        /// A null target is ignored.
        /// </summary>
        private static void FadeTo(UIElement el, double target, TimeSpan dur, IEasingFunction ease)
        {
            if (el == null) return;
            var anim = new DoubleAnimation(target, dur) { EasingFunction = ease };
            el.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private static void AnimateColorStop(GradientStop stop, Color target, TimeSpan dur, IEasingFunction ease)
        {
            if (stop == null) return;
            // As with FadeTo, leaving out From lets a colour change that is interrupted halfway
            // continue from the colour on screen.
            var anim = new ColorAnimation(target, dur) { EasingFunction = ease };
            stop.BeginAnimation(GradientStop.ColorProperty, anim);
        }

        private static void AnimateBrush(SolidColorBrush brush, Color target, TimeSpan dur, IEasingFunction ease)
        {
            if (brush == null) return;
            var anim = new ColorAnimation(target, dur) { EasingFunction = ease };
            brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }

        private static void AnimateEffectColor(DropShadowEffect effect, Color target, TimeSpan dur, IEasingFunction ease)
        {
            if (effect == null) return;
            var anim = new ColorAnimation(target, dur) { EasingFunction = ease };
            effect.BeginAnimation(DropShadowEffect.ColorProperty, anim);
        }
        /// <summary>
        /// Opens the friends dialog modally only when the running App has a non-blank AuthToken;
        /// otherwise it shows a warning and returns. Failures are logged under SOCIAL and shown to
        /// the user with the technical message.
        /// </summary>
        private void OpenFriendsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = System.Windows.Application.Current as App;
                if (app == null || string.IsNullOrWhiteSpace(app.AuthToken))
                {
                    MessageBox.Show(Bidi("نشست کاربر معتبر نیست. لطفاً دوباره وارد شوید."), "کافه\u200Cبازی",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // FriendsWindow is constructed with null, and Owner ties the dialog to this
                // window.
                var win = new FriendsWindow(null) { Owner = this };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                GalmeLin.APP.Services.AppLogger.Error("Could not open FriendsWindow.", "SOCIAL", ex);
                MessageBox.Show(Bidi("باز کردن پنجره دوستان با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(ex.Message)),
                    "کافه\u200Cبازی", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Only the Games page is filtered, so typing a search opens it.
        /// </summary>
        private void GameSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the box does not leave the Games page; it only shows every card again.
            if (!string.IsNullOrWhiteSpace(GameSearchBox.Text) && _currentPage != "Games") ShowPage("Games");
            FilterLocalLibraryGames(GameSearchBox.Text);
        }

        /// <summary>
        /// Shows or collapses each Border in the games wrap panel whose Tag is a GameInfo, using a
        /// case-insensitive substring match on Name or Description. Other children are left
        /// untouched. An empty, whitespace or null query shows every card.
        /// </summary>
        private void FilterLocalLibraryGames(string query)
        {
            if (GamesPagePanel_Wrap == null) return;
            query = query?.Trim() ?? "";
            bool emptyQuery = string.IsNullOrWhiteSpace(query);

            foreach (var child in GamesPagePanel_Wrap.Children)
            {
                if (child is Border b && b.Tag is GameInfo gi)
                {
                    // For example, the query "war" matches a Name of "Warzone" because
                    // OrdinalIgnoreCase ignores case; a null Name or Description counts as empty.
                    bool show = emptyQuery
                        || (gi.Name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                        || (gi.Description ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                    b.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
        private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            // A frozen brush is read-only and can be shared across elements and threads.
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// Runs action only while the mini-game panel is visible, and logs any exception under the
        /// given tag instead of rethrowing it. The logging call is itself guarded, so a failure in
        /// the logger is ignored.
        /// </summary>
        private void SafeMiniGameAction(string tag, Action action)
        {
            try
            {
                if (MiniGamePagePanel == null || MiniGamePagePanel.Visibility != Visibility.Visible) return;
                action();
            }
            catch (Exception ex)
            {
                try { AppLogger.Error($"[MiniGame-Safe] {tag} failed: {ex.Message}", "GAME", ex); } catch { }
            }
        }

        /// <summary>
        /// True only when both coordinates are finite, which keeps NaN or infinity out of geometry.
        /// </summary>
        private static bool IsFinitePoint(System.Windows.Point p)
            => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y);

        private static bool IsFiniteVector(System.Windows.Vector v)
            => !double.IsNaN(v.X) && !double.IsNaN(v.Y) && !double.IsInfinity(v.X) && !double.IsInfinity(v.Y);
        /// <summary>
        /// Builds the high-score path under the user's local application data folder, creating the
        /// GalmeLin\Data directory on first use. Exceptions from creating it reach the caller.
        /// </summary>
        private string GetHighScoreFilePath()
        {
            string dir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "GalmeLin", "Data");
            if (!System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "minigame_highscore.txt");
        }

        /// <summary>
        /// Leaves _highScore unchanged when the file is missing, cannot be parsed or holds a
        /// negative number; only a non-negative integer in invariant format replaces it.
        /// </summary>
        private void LoadHighScore()
        {
            try
            {
                var path = GetHighScoreFilePath();
                if (System.IO.File.Exists(path))
                {
                    var txt = System.IO.File.ReadAllText(path).Trim();
                    if (int.TryParse(txt, System.Globalization.NumberStyles.Integer,
                                     System.Globalization.CultureInfo.InvariantCulture, out int hs)
                        && hs >= 0)
                        _highScore = hs;
                }
            }
            catch (System.Exception ex) { AppLogger.Warning("Could not load highscore: " + ex.Message, "GAME"); }
        }

        private void SaveHighScore()
        {
            // Writing with the invariant culture matches the parse in LoadHighScore, so the value
            // round-trips regardless of locale.
            try { System.IO.File.WriteAllText(GetHighScoreFilePath(), _highScore.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            catch (System.Exception ex) { AppLogger.Warning("Could not save highscore: " + ex.Message, "GAME"); }
        }

        // =================================================================
        // VISIBILITY USER LEFT THE TAB
        // =================================================================
        private void MiniGamePagePanel_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Only a run that is active and not over reacts. Hiding the panel pauses the stopwatch
            // and loop timer and drops any drag in progress; showing it resumes both. Elapsed time
            // therefore excludes the time the panel was hidden.
            bool isNowVisible = (bool)e.NewValue;

            if (_isGameRunning && !_isGameOver)
            {
                try
                {
                    if (!isNowVisible)
                    {
                        _gameStopwatch.Stop();
                        _gameTimer?.Stop();
                        // Releasing capture and clearing _isDragging together stop a half-finished
                        // aim from resuming when the panel comes back.
                        GameCanvas.ReleaseMouseCapture();
                        _isDragging = false;
                        ClearTrajectory();
                        HideAimIndicator();
                    }
                    else
                    {
                        _gameStopwatch.Start();
                        _gameTimer?.Start();
                    }
                }
                catch (System.Exception ex) { AppLogger.Warning("Visibility toggle failed: " + ex.Message, "GAME"); }
            }
        }

        // =================================================================
        // START MINIGAME
        // =================================================================
        private void StartMiniGame()
        {
            StartBackgroundMusic();

            if (!_modeHasBeenChosen)
            {
                ShowModeSelect();
                // Do NOT return here - let the game initialize completely so the user can play right after selecting
            }
            else
            {
                ApplyGameMode();
            }

            LoadGold();
            LoadUpgrades();
            LoadGems();
            LoadAchievements();
            LoadLeaderboard();
            LoadPlayerName();
            _goldThisRun = 0;
            _recordCelebrated = false;

            // A call made while a run is active stops here, after the music, mode handling, loads
            // and the _goldThisRun and _recordCelebrated resets above have already run.
            if (_isGameRunning) return;

            // Any leftover loop timer is stopped and unhooked, so only one GameLoop_Tick
            // subscription exists after a restart.
            if (_gameTimer != null)
            {
                _gameTimer.Stop();
                _gameTimer.Tick -= GameLoop_Tick;
                _gameTimer = null;
            }

            // Detach ALL mouse handlers
            GameCanvas.MouseDown -= GameCanvas_MouseDown;
            GameCanvas.MouseMove -= GameCanvas_MouseMove;
            GameCanvas.MouseUp -= GameCanvas_MouseUp;

            // Resets every per-run counter and flag; _difficultySpeedMultiplier and _maxParticles
            // return to their starting values of 1.0 and 20.
            _isGameRunning = true;
            _isGameOver = false;
            _isNewRecord = false;
            _currentScore = 0;
            _comboCount = 0;
            _shotsFired = 0;
            _shotsHit = 0;
            _maxCombo = 0;
            _criticalHits = 0;
            _comboArmor = 0;
            _difficultySpeedMultiplier = 1.0;
            _maxParticles = 20;
            _lastDifficultyLevel = 0;
            _isArrowFlying = false;
            _isSlowMotion = false;
            _isDragging = false;
            ExitDangerZone();
            StopWind();
            _arrowTrail.Clear();
            ClearTrajectory();
            HideAimIndicator();
            // Reloading from the file makes the displayed best match what is stored.
            LoadHighScore();

            // Clearing the canvas discards every element, so the cached element references below
            // are nulled to force them to be recreated.
            GameCanvas.Children.Clear();
            // Drops the end screen's dim, which holds the canvas at 0.3.
            GameCanvas.BeginAnimation(OpacityProperty, null);
            _gameParticles.Clear();
            _bowCanvas = null;
            _arrowInBow = null;
            _arrowShape = null;
            _trajectoryPath = null;
            _aimOverlay = null;
            _aimCrosshair = null;
            _powerMeterBg = null;
            _powerMeterFill = null;

            _displayedScore = 0;
            // Stopping the score roll keeps an earlier run's count-up from overwriting the reset
            // text.
            if (_scoreRollTimer != null) { _scoreRollTimer.Stop(); _scoreRollTimer = null; }

            MiniGameScoreText.Text = "0";
            AddVignette();
            MiniGameComboText.Text = "x1";
            MiniGameComboText.Foreground = Brush("#F97316");
            MiniGameHighScoreText.Text = _highScore.ToString();
            MiniGameTimeText.Text = _timeLimitSeconds.ToString();
            MiniGameResetButton.Visibility = Visibility.Collapsed;
            EndGameOverlay.Visibility = Visibility.Collapsed;

            // Restart sets the stopwatch to zero, so elapsed time counts from this moment.
            _gameStopwatch.Restart();

            // Building the scene waits for Loaded priority so it runs after layout, when
            // GameCanvas has its real size for UpdateBowPosition. An exception here is logged, and
            // the timer and handlers below still start.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    UpdateBowPosition();
                    StartStarField();
                    CreateBow();
                    CreateGoldDisplay();
                    CreateShopButton();
                    CreateShopOverlay();
                    CreateAchButton();
                    CreateGemShopButton();
                    CreateLeaderboardButton();
                    SpawnFormation();
                    InitializeWind();
                    CreateSoundButton();
                }
                catch (Exception ex) { GalmeLin.APP.Services.AppLogger.Warning("StartMiniGame init failed: " + ex.Message, "GAME"); }
            }, DispatcherPriority.Loaded);

            _gameTimer = new DispatcherTimer();
            // 16 ms gives about 60 frames a second.
            _gameTimer.Interval = TimeSpan.FromMilliseconds(16);
            _gameTimer.Tick += GameLoop_Tick;
            _gameTimer.Start();

            // The handlers were removed above, so each one is attached exactly once.
            GameCanvas.MouseDown += GameCanvas_MouseDown;
            GameCanvas.MouseMove += GameCanvas_MouseMove;
            GameCanvas.MouseUp += GameCanvas_MouseUp;

            GalmeLin.APP.Services.AppLogger.Info("MiniGame started (Time Attack).", "GAME");
        }

        /// <summary>
        /// Keeps the archer, bow and label anchored to _bowPos after a resize, rebuilds the wind
        /// dust and vignette, and restarts the star field and decor at background priority when the
        /// night sky exists and the panel is visible.
        /// </summary>
        private void GameCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (GameCanvas.ActualWidth > 0 && GameCanvas.ActualHeight > 0)
            {
                UpdateBowPosition();
                if (_archerCanvas != null)
                {
                    // All offsets are taken from _bowPos: the archer and bow share x − 45, and the
                    // bow sits 40 px higher than the archer.
                    Canvas.SetLeft(_archerCanvas, _bowPos.X - 45);
                    Canvas.SetTop(_archerCanvas, _bowPos.Y - 20);
                }
                if (_bowCanvas != null)
                {
                    Canvas.SetLeft(_bowCanvas, _bowPos.X - 45);
                    Canvas.SetTop(_bowCanvas, _bowPos.Y - 60);
                }
                if (_archerLabel != null)
                {
                    Canvas.SetLeft(_archerLabel, _bowPos.X - 70);
                    Canvas.SetTop(_archerLabel, _bowPos.Y - 55);
                }
                RecreateWindDust();
                UpdateVignetteSize();

                if (_nightSkyCanvas != null && MiniGamePagePanel != null && MiniGamePagePanel.Visibility == Visibility.Visible)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        StartStarField();
                        StartBackgroundDecor();
                    }, DispatcherPriority.Background);
                }
            }
        }

        private void UpdateBowPosition()
        {
            // A zero-size canvas leaves _bowPos at its previous value. Otherwise it is centred
            // horizontally and 140 px above the bottom; an 800 x 600 canvas gives (400, 460).
            if (GameCanvas.ActualWidth > 0 && GameCanvas.ActualHeight > 0)
            {
                _bowPos = new System.Windows.Point(
                    GameCanvas.ActualWidth / 2,
                    GameCanvas.ActualHeight - 140
                );
            }
        }

        private void ResetMiniGame()
        {
            // StopMiniGame clears _isGameRunning first, so StartMiniGame gets past its running
            // check and rebuilds the whole run.
            StopMiniGame();
            StartMiniGame();
        }

        private void StopMiniGame()
        {
            // Music stops even when no run is active, before the early return.
            StopBackgroundMusic();
            if (!_isGameRunning) return;
            _isGameRunning = false;
            _gameStopwatch.Stop();
            if (_gameTimer != null)
            {
                _gameTimer.Stop();
                _gameTimer.Tick -= GameLoop_Tick;
                _gameTimer = null;
            }

            GameCanvas.MouseDown -= GameCanvas_MouseDown;
            GameCanvas.MouseMove -= GameCanvas_MouseMove;
            GameCanvas.MouseUp -= GameCanvas_MouseUp;

            // The high score is written only when beaten, so an unchanged best causes no file
            // write.
            if (_currentScore > _highScore)
            {
                _highScore = _currentScore;
                SaveHighScore();
            }
            MiniGameHighScoreText.Text = _highScore.ToString();
            MiniGameResetButton.Visibility = Visibility.Visible;
            
            ExitDangerZone();
            StopWind();
            DestroySoundButton();
            StopStarField();
            ClearArrowTrail();
            ClearTrajectory();
            HideAimIndicator();
            // The archer elements are removed one by one and their fields nulled, so
            // GameCanvas_SizeChanged stops positioning them.
            if (_archerLabel != null)
            {
                try { GameCanvas.Children.Remove(_archerLabel); } catch { }
                _archerLabel = null;
            }
            if (_archerQuoteLabel != null)
            {
                try { GameCanvas.Children.Remove(_archerQuoteLabel); } catch { }
                _archerQuoteLabel = null;
            }
            if (_archerCanvas != null)
            {
                try { GameCanvas.Children.Remove(_archerCanvas); } catch { }
                _archerCanvas = null;
            }
        }
    }
}
