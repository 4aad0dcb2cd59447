/*
 * Builds the mini-game's visual and audio extras as parts of the main window: a night-sky weather
 * layer, kill-streak and combo banners, a ring that shrinks around the countdown text, a mode
 * picker that sets the time limit and lives, and looping background music. Weather runs on two
 * DispatcherTimers that share the `_weatherLayer` canvas and the `_clouds` list.
 * StartWeatherEffects always tears down the previous run first, and StopWeatherEffects empties the
 * shared state. Banners and labels are added to MiniGamePagePanel and remove themselves when their
 * fade animation completes. The music is a short tune synthesised into an in-memory WAV and looped
 * by SoundPlayer.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;
using Microsoft.AspNetCore.SignalR.Client;

namespace GalmeLin.APP;

public partial class MainWindow
{
    /// <summary>
    /// Fires every 6 seconds while weather runs. Each bolt is a jagged white path plus a pale
    /// full-width flash. Both are added to the weather layer and removed again by their own fade
    /// animations, so bolts do not pile up.
    /// </summary>
    private void Lightning_Tick(object? sender, EventArgs e)
    {
        try
        {
            // The layer is null after StopWeatherEffects, so a tick that arrives after stopping
            // draws nothing.
            if (_weatherLayer is null) return;
            var canvasW = Math.Max(800, MiniGamePagePanel?.ActualWidth ?? 800);
            // The bolt starts between 15% and 85% of the width. With the 800 px minimum, that is
            // somewhere from x = 120 to x = 680.
            var x = canvasW * (0.15 + _gameRandom.NextDouble() * 0.7);
            var startY = 20d;
            // The bolt ends between 180 and 280 px down.
            var endY = 180d + _gameRandom.NextDouble() * 100;
            var path = new System.Windows.Shapes.Path
            {
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 2.5,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 20,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = System.Windows.Media.Color.FromRgb(0xBA, 0xE6, 0xFD)
                }
            };
            var geo = new System.Windows.Media.PathGeometry();
            var fig = new System.Windows.Media.PathFigure { StartPoint = new Point(x, startY) };
            double curX = x, curY = startY;
            int segments = 5;
            // Each of the 5 segments drifts up to ±40 px sideways and steps down evenly. With endY
            // = 230, the steps are (230 − 20) / 5 = 42 px, giving y = 62, 104, 146, 188 and 230.
            for (int i = 0; i < segments; i++)
            {
                curX += (_gameRandom.NextDouble() - 0.5) * 80;
                curY = startY + (endY - startY) * (i + 1) / segments;
                fig.Segments.Add(new LineSegment(new Point(curX, curY), true));
            }
            geo.Figures.Add(fig);
            path.Data = geo;
            // Z-index 2 keeps the bolt above the flash rectangle, which is placed at 1.
            Panel.SetZIndex(path, 2);
            _weatherLayer.Children.Add(path);
            var flash = new Rectangle
            {
                Width = canvasW,
                Height = 250,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 0xBA, 0xE6, 0xFD)),
                IsHitTestVisible = false
            };
            System.Windows.Controls.Canvas.SetLeft(flash, 0);
            System.Windows.Controls.Canvas.SetTop(flash, 0);
            Panel.SetZIndex(flash, 1);
            _weatherLayer.Children.Add(flash);
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            fade.Completed += (_, _) =>
            {
                // The handler runs 400 ms later, possibly after the layer was detached. The
                // removal is wrapped so a late completion cannot throw.
                try { _weatherLayer.Children.Remove(path); } catch { }
            };
            path.BeginAnimation(UIElement.OpacityProperty, fade);
            // The flash animates opacity from 0.3 to 0 over 250 ms. It is gone before the bolt,
            // which fades over 400 ms.
            var flashFade = new DoubleAnimation(0.3, 0, TimeSpan.FromMilliseconds(250));
            flashFade.Completed += (_, _) =>
            {
                try { _weatherLayer.Children.Remove(flash); } catch { }
            };
            flash.BeginAnimation(UIElement.OpacityProperty, flashFade);
        }
        catch { }
    }

    /// <summary>
    /// Counterpart of StopWeatherEffects: a weather layer on the night sky with an aurora band,
    /// drifting clouds and low fog, lightning every few seconds and the cloud drift.
    /// </summary>
    private void StartWeatherEffects()
    {
        try
        {
            // Weather needs the night-sky canvas as its parent. Without it, nothing is created and
            // no timers start.
            if (_nightSkyCanvas is null) return;
            // Stopping first means a repeated start replaces the layer and timers instead of
            // adding a second set.
            StopWeatherEffects();

            // Sizes are floored at 800×600 so the effects still cover a reasonable area before the
            // panel has been laid out.
            var w = Math.Max(800, MiniGamePagePanel?.ActualWidth ?? 800);
            var h = Math.Max(600, MiniGamePagePanel?.ActualHeight ?? 600);
            _weatherLayer = new Canvas { IsHitTestVisible = false };
            _nightSkyCanvas.Children.Add(_weatherLayer);

            // The aurora is 120% of the width and shifted left by 10%, so it overhangs both edges
            // by 10% of the width.
            _auroraBand = new Ellipse
            {
                Width = w * 1.2,
                Height = 140,
                Opacity = 0.25,
                Fill = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(16, 185, 129), System.Windows.Media.Color.FromRgb(139, 92, 246), 0)
            };
            System.Windows.Controls.Canvas.SetLeft(_auroraBand, -w * 0.1);
            System.Windows.Controls.Canvas.SetTop(_auroraBand, 30);
            _weatherLayer.Children.Add(_auroraBand);

            for (int i = 0; i < 5; i++)
            {
                // Each of the five clouds gets a random size, position and speed. They are
                // recorded in `_clouds` so CloudDrift_Tick can move them.
                var cloud = new Ellipse
                {
                    Width = 140 + _gameRandom.NextDouble() * 120,
                    Height = 40 + _gameRandom.NextDouble() * 30,
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 203, 213, 225))
                };
                System.Windows.Controls.Canvas.SetLeft(cloud, _gameRandom.NextDouble() * w);
                System.Windows.Controls.Canvas.SetTop(cloud, 20 + _gameRandom.NextDouble() * 160);
                _weatherLayer.Children.Add(cloud);
                // Each cloud keeps its own speed in pixels per tick.
                _clouds.Add((cloud, 0.2 + _gameRandom.NextDouble() * 0.6));
            }

            // The fog fades vertically from transparent at the top to a faint grey at the bottom
            // edge, where it sits at h − 120.
            _fogOverlay = new Border
            {
                Width = w,
                Height = 120,
                Background = new LinearGradientBrush(System.Windows.Media.Color.FromArgb(0, 148, 163, 184), System.Windows.Media.Color.FromArgb(50, 148, 163, 184), 90)
            };
            System.Windows.Controls.Canvas.SetTop(_fogOverlay, h - 120);
            _weatherLayer.Children.Add(_fogOverlay);

            _lightningTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _lightningTimer.Tick += Lightning_Tick;
            _lightningTimer.Start();
            // A 33 ms interval is about 30 ticks per second. Cloud speeds of 0.2 to 0.8 px per
            // tick therefore drift about 6 to 24 px per second.
            _cloudTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _cloudTimer.Tick += CloudDrift_Tick;
            _cloudTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// Moves every recorded cloud right by its own speed on each tick.
    /// </summary>
    private void CloudDrift_Tick(object? sender, EventArgs e)
    {
        try
        {
            if (_weatherLayer is null) return;
            // The width is re-read on each tick, so the wrap point follows the panel if it is
            // resized.
            var w = Math.Max(800, MiniGamePagePanel?.ActualWidth ?? 800);
            foreach (var (cloud, speed) in _clouds)
            {
                // A cloud that has drifted off the right edge comes back in from the left.
                var x = System.Windows.Controls.Canvas.GetLeft(cloud) + speed;
                // Resetting to −Width lets the cloud slide back in fully from off-screen. For
                // example, with w = 800, a cloud at 799.9 moving 0.5 px reaches 800.4 and jumps to
                // −Width.
                System.Windows.Controls.Canvas.SetLeft(cloud, x > w ? -cloud.Width : x);
            }
        }
        catch { }
    }

    /// <summary>
    /// Each step checks for null, so this can run when weather was never started.
    /// StartWeatherEffects relies on that when it calls this first.
    /// </summary>
    private void StopWeatherEffects()
    {
        try
        {
            if (_lightningTimer != null)
            {
                _lightningTimer.Stop();
                // Unsubscribing the tick handlers stops a stopped timer from keeping the window's
                // handlers referenced.
                _lightningTimer.Tick -= Lightning_Tick;
                _lightningTimer = null;
            }
            if (_cloudTimer != null)
            {
                _cloudTimer.Stop();
                _cloudTimer.Tick -= CloudDrift_Tick;
                _cloudTimer = null;
            }
            // The cloud list is cleared before the layer is dropped. A new start then does not
            // also move the old cloud shapes.
            _clouds.Clear();
            if (_weatherLayer != null && _nightSkyCanvas != null)
            {
                try { _nightSkyCanvas.Children.Remove(_weatherLayer); } catch { }
                _weatherLayer = null;
            }
            _auroraBand = null;
            _fogOverlay = null;
        }
        catch { }
    }

    // ===== Kill Streak System =====
    private void CheckKillStreak()
    {
        try
        {
            // Each call counts one kill and stamps the time of the latest kill in UTC.
            _killStreakCount++;
            _killStreakLastTime = DateTime.UtcNow;

            // Show kill streak banner at 3, 5, 10, 20
            if (_killStreakCount == 3 && _lastKillStreakShown < 3)
            {
                _lastKillStreakShown = 3;
                ShowKillStreakBanner(3);
            }
            else if (_killStreakCount == 5 && _lastKillStreakShown < 5)
            {
                _lastKillStreakShown = 5;
                ShowKillStreakBanner(5);
            }
            else if (_killStreakCount == 10 && _lastKillStreakShown < 10)
            {
                _lastKillStreakShown = 10;
                ShowKillStreakBanner(10);
            }
            else if (_killStreakCount == 20 && _lastKillStreakShown < 20)
            {
                _lastKillStreakShown = 20;
                ShowKillStreakBanner(20);
            }
        }
        catch { }
    }

    private void ShowKillStreakBanner(int count)
    {
        try
        {
            if (MiniGamePagePanel is null) return;

            // There are three tiers: 20 and above is red at 32 pt, 10 to 19 is amber at 28 pt, and
            // anything lower is blue at 22 pt. The same comparisons pick the text, the colour and
            // the font size.
            var text = count >= 20 ? $"⚔️⚔️ KILL STREAK x{count}!" : count >= 10 ? $"⚔️ KILL STREAK x{count}!" : $"🔥 KILL STREAK x{count}";
            var color = count >= 20
                ? System.Windows.Media.Color.FromRgb(255, 32, 32)
                : count >= 10
                    ? System.Windows.Media.Color.FromRgb(251, 191, 36)
                    : System.Windows.Media.Color.FromRgb(56, 189, 248);

            var banner = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(238, 22, 17, 36)),
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(3),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(24, 12, 24, 12),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 100, 0, 0),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = color
                }
            };
            var tb = new TextBlock
            {
                Text = text,
                FontSize = count >= 20 ? 32 : count >= 10 ? 28 : 22,
                FontWeight = System.Windows.FontWeights.Black,
                Foreground = new SolidColorBrush(color),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            banner.Child = tb;
            // The scale origin is set to the centre so the pop-in grows outward from the middle
            // rather than from the top-left corner.
            banner.RenderTransformOrigin = new Point(0.5, 0.5);
            var scale = new ScaleTransform(0.3, 0.3);
            banner.RenderTransform = scale;
            Panel.SetZIndex(banner, 1450);
            MiniGamePagePanel?.Children.Add(banner);

            // BackEase overshoots slightly on the way to 1.1. The animation then holds 1.1, so the
            // banner stays a little enlarged while visible.
            var animIn = new DoubleAnimation(0.3, 1.1, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, animIn);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, animIn);

            // The fade waits 1.2 s and then runs for 0.5 s. The banner is removed about 1.7 s
            // after it appears.
            var animOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500))
            {
                BeginTime = TimeSpan.FromMilliseconds(1200)
            };
            animOut.Completed += (_, _) =>
            {
                try { MiniGamePagePanel?.Children.Remove(banner); }
                catch { }
            };
            banner.BeginAnimation(UIElement.OpacityProperty, animOut);
        }
        catch { }
    }

    /// <summary>
    /// Combo banner at 5, 10, 20, 30 and 50 hits, drawn and faded like the kill-streak banner.
    /// _lastMilestoneShown keeps one banner per milestone; a new chain resets it.
    /// </summary>
    private void ShowMilestoneBanner(int combo)
    {
        try
        {
            // Any combo greater than the last one shown draws a banner. Equal or lower values
            // return early, so calling twice with the same count draws only once.
            if (MiniGamePagePanel is null || combo <= _lastMilestoneShown) return;
            _lastMilestoneShown = combo;

            // Combos of 30 and above are red and larger (34 pt). Lower combos are orange at 26 pt.
            var color = combo >= 30
                ? System.Windows.Media.Color.FromRgb(239, 68, 68)
                : System.Windows.Media.Color.FromRgb(249, 115, 22);
            var banner = new TextBlock
            {
                Text = $"🔥 COMBO x{combo}!",
                FontSize = combo >= 30 ? 34 : 26,
                FontWeight = System.Windows.FontWeights.Black,
                Foreground = new SolidColorBrush(color),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 170, 0, 0),
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Color = color }
            };
            Panel.SetZIndex(banner, 1450);
            MiniGamePagePanel.Children.Add(banner);

            // The banner is fully visible for 1 s, fades for 0.5 s, and then removes itself.
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500)) { BeginTime = TimeSpan.FromMilliseconds(1000) };
            fade.Completed += (_, _) =>
            {
                try { MiniGamePagePanel?.Children.Remove(banner); }
                catch { }
            };
            banner.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        catch { }
    }

    // ===== Circular Timer (Hades-style) =====
    private void CreateCircularTimer()
    {
        try
        {
            if (MiniGameTimeText is null || MiniGamePagePanel is null) return;
            // Before layout the text has no width and the ring cannot be placed. Returning leaves
            // `_timerRing` null, so the next UpdateCircularTimer call tries again.
            if (MiniGameTimeText.ActualWidth <= 0) return;

            // Remove old ring if exists
            if (_timerRing != null)
            {
                try { MiniGamePagePanel?.Children.Remove(_timerRing); } catch { }
                _timerRing = null;
            }

            // This finds where the time text sits inside the panel, so the ring can be positioned
            // over it with margins.
            var pos = MiniGameTimeText.TransformToVisual(MiniGamePagePanel).Transform(new Point(0, 0));
            var w = MiniGameTimeText.ActualWidth;
            var h = MiniGameTimeText.ActualHeight;
            // The ring is 16 px larger than the text's larger side. The −8 px margins below move
            // its corner up and left by half that amount.
            var diameter = Math.Max(w, h) + 16;
            _timerRing = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x38, 0xBD, 0xF8)),
                StrokeThickness = 3,
                Fill = System.Windows.Media.Brushes.Transparent,
                IsHitTestVisible = false
            };
            _timerRingSize = diameter;
            // The radius is taken 2 px inside the outer edge. UpdateCircularTimer repeats exactly
            // this radius and circumference calculation from `_timerRingSize`.
            var r = diameter / 2 - 2;
            var circumference = 2 * Math.PI * r;
            _timerRing.StrokeDashArray = new DoubleCollection { circumference, circumference };
            _timerRing.StrokeDashCap = PenLineCap.Round;
            _timerRing.StrokeStartLineCap = PenLineCap.Round;
            _timerRing.StrokeEndLineCap = PenLineCap.Round;
            // The ring is rotated −90° about its centre, so the dash starts at the top and the arc
            // runs clockwise from there.
            _timerRing.RenderTransform = new RotateTransform(-90, diameter / 2, diameter / 2);
            _timerRing.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _timerRing.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            _timerRing.Margin = new Thickness(pos.X - 8, pos.Y - 8, 0, 0);
            // Z-index 400 keeps the ring above the page content but below the banners (1450) and
            // the mode overlay (2000).
            Panel.SetZIndex(_timerRing, 400);
            MiniGamePagePanel?.Children.Add(_timerRing);
        }
        catch { }
    }

    private void UpdateCircularTimer(int timeLeft)
    {
        try
        {
            // If the ring is missing, the call only attempts to create it. Progress is drawn from
            // the next call onward.
            if (_timerRing is null) { CreateCircularTimer(); return; }
            if (_timerRingSize <= 0) return;

            // Progress: full at start, empty at end
            var progress = (double)timeLeft / _timeLimitSeconds;
            if (progress < 0) progress = 0;
            if (progress > 1) progress = 1;
            var r = _timerRingSize / 2 - 2;
            var circumference = 2 * Math.PI * r;
            var offset = circumference * progress;

            // Color changes based on time left
            var color = timeLeft <= 5
                ? System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)  // Red (urgent!)
                : timeLeft <= DangerZoneSeconds
                    ? System.Windows.Media.Color.FromRgb(0xF9, 0x73, 0x16)  // Orange (danger zone)
                    : System.Windows.Media.Color.FromRgb(0x38, 0xBD, 0xF8); // Blue (normal)

            _timerRing.Stroke = new SolidColorBrush(color);
            // Falling back to 1 avoids dividing by a zero thickness.
            var thickness = _timerRing.StrokeThickness > 0 ? _timerRing.StrokeThickness : 1;
            // WPF measures dash lengths in multiples of StrokeThickness, so pixel lengths are
            // divided by it. Example: diameter 60 gives r = 28 and circumference ≈ 175.9. At 30 of
            // 60 s the offset is ≈ 88 px, and with thickness 3 the dash array becomes {29.3,
            // 58.6}. The result is an 88 px arc followed by a gap longer than the circle.
            _timerRing.StrokeDashArray = new DoubleCollection { offset / thickness, circumference / thickness };
        }
        catch { }
    }

    // ===== Game Mode Select Modal =====
    private void ShowModeSelect()
    {
        try
        {
            if (MiniGamePagePanel is null) return;
            // Any overlay that is already open is removed first. Reopening the picker therefore
            // never stacks two overlays.
            if (_modeSelectOverlay != null)
            {
                try { MiniGamePagePanel?.Children.Remove(_modeSelectOverlay); } catch { }
            }
            _modeSelectOverlay = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(238, 0, 0, 0)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };
            // Z-index 2000 puts the dimmed overlay above the timer ring and every banner.
            Panel.SetZIndex(_modeSelectOverlay, 2000);

            var card = new Border
            {
                Width = 460,
                Padding = new Thickness(24),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 17, 36)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 191, 36)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(20),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 40,
                    ShadowDepth = 0,
                    Opacity = 0.9,
                    Color = System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24)
                }
            };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "🎮 حالت بازی را انتخاب کن",
                FontSize = 24,
                FontWeight = System.Windows.FontWeights.Black,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 191, 36)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // Labels, modes and colours are three parallel arrays read with the same index. All
            // three must keep the same order and length of four, matching the loop bound.
            var modes = new[]
            {
                ("🎯", "معمولی", "۶۰ ثانیه، همه ذرات، همه امتیازها"),
                ("💀", "بقا", "بدون تایمر، ۳ جان. هر خطا = -۱ جان"),
                ("🧘", "ذن", "بدون امتیاز، فقط تمرین آرام"),
                ("⚔️", "نبرد باس", "فقط UFO و الماس. چالش سخت")
            };
            var gameModes = new[] { GameMode.Normal, GameMode.Survival, GameMode.Zen, GameMode.BossRush };
            var colors = new[]
            {
                System.Windows.Media.Color.FromRgb(56, 189, 248),
                System.Windows.Media.Color.FromRgb(239, 68, 68),
                System.Windows.Media.Color.FromRgb(16, 185, 129),
                System.Windows.Media.Color.FromRgb(245, 158, 11)
            };

            for (int i = 0; i < 4; i++)
            {
                // The copy is needed because the C# for-loop variable is shared across iterations.
                // Without it, every click handler would read the final value, 4, and index past
                // the arrays.
                var idx = i;
                var btnBorder = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 42, 31, 69)),
                    BorderBrush = new SolidColorBrush(colors[i]),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 10),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                var btnPanel = new StackPanel();
                btnPanel.Children.Add(new TextBlock
                {
                    Text = $"{modes[i].Item1} {modes[i].Item2}",
                    FontSize = 16,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new SolidColorBrush(colors[i])
                });
                btnPanel.Children.Add(new TextBlock
                {
                    Text = modes[i].Item3,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                    Margin = new Thickness(0, 2, 0, 0)
                });
                btnBorder.Child = btnPanel;
                btnBorder.MouseLeftButtonUp += (s, e) =>
                {
                    // A click sets the mode and marks it as chosen, then applies its limits. The
                    // picker closes only after the settings are in place.
                    _gameMode = gameModes[idx];
                    _modeHasBeenChosen = true;
                    ApplyGameMode();
                    CloseModeSelect();
                };
                panel.Children.Add(btnBorder);
            }

            card.Child = panel;
            _modeSelectOverlay.Child = card;
            MiniGamePagePanel?.Children.Add(_modeSelectOverlay);
        }
        catch (Exception ex)
        {
            // Unlike most methods here, a failure is logged rather than silently ignored.
            AppLogger.Warning("ShowModeSelect failed: " + ex.Message, "GAME");
        }
    }

    /// <summary>
    /// Clearing the field after removal lets ShowModeSelect and later checks treat the picker as
    /// closed.
    /// </summary>
    private void CloseModeSelect()
    {
        if (_modeSelectOverlay != null)
        {
            try { MiniGamePagePanel?.Children.Remove(_modeSelectOverlay); } catch { }
            _modeSelectOverlay = null;
        }
    }

    private void ApplyGameMode()
    {
        try
        {
            // Normal and BossRush both get 60 s and 3 lives. Survival gets 9999 s and 3 lives, and
            // Zen gets 9999 s and 999 lives. Any other value leaves the previous limits unchanged.
            switch (_gameMode)
            {
                case GameMode.Normal:
                    _timeLimitSeconds = 60;
                    _survivalLives = 3;
                    break;
                case GameMode.Survival:
                    _timeLimitSeconds = 9999;
                    _survivalLives = 3;
                    break;
                case GameMode.Zen:
                    _timeLimitSeconds = 9999;
                    _survivalLives = 999;
                    break;
                case GameMode.BossRush:
                    _timeLimitSeconds = 60;
                    _survivalLives = 3;
                    break;
            }
            // Zen collapses the score and combo texts. Every other mode makes them visible again,
            // so switching out of Zen restores them.
            var isZen = _gameMode == GameMode.Zen;
            if (MiniGameScoreText != null) MiniGameScoreText.Visibility = isZen ? Visibility.Collapsed : Visibility.Visible;
            if (MiniGameComboText != null) MiniGameComboText.Visibility = isZen ? Visibility.Collapsed : Visibility.Visible;
            AppLogger.Info($"[MiniGame] Mode applied: {_gameMode}", "GAME");
        }
        catch { }
    }

    private void RecordSurvivalMiss()
    {
        try
        {
            // Misses cost lives only in Survival. In every other mode this returns at once.
            if (_gameMode != GameMode.Survival) return;
            _survivalLives--;
            // With 3 lives, the first two misses show "2" and then "1". The third miss reaches 0,
            // clamps there, ends the game and skips the label.
            if (_survivalLives <= 0)
            {
                _survivalLives = 0;
                EndGame();
                return;
            }
            if (MiniGamePagePanel is null) return;
            var lives = new TextBlock
            {
                Text = $"💀 {_survivalLives} جان باقی\u200Cمانده",
                FontSize = 22,
                FontWeight = System.Windows.FontWeights.Black,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 140, 0, 0),
                Effect = new DropShadowEffect { BlurRadius = 15, ShadowDepth = 0, Opacity = 1, Color = System.Windows.Media.Color.FromRgb(239, 68, 68) }
            };
            Panel.SetZIndex(lives, 1500);
            MiniGamePagePanel?.Children.Add(lives);
            // The lives label fades over 1.5 s and then removes itself from the panel.
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.5));
            anim.Completed += (_, _) =>
            {
                try { MiniGamePagePanel?.Children.Remove(lives); } catch { }
            };
            lives.BeginAnimation(UIElement.OpacityProperty, anim);
        }
        catch { }
    }

    private void StartBackgroundMusic()
    {
        try
        {
            // A player that already exists means music is playing, so a second call does not start
            // a second loop.
            if (_musicPlayer != null) return;
            var musicData = GenerateMusicWav();
            // The WAV bytes are wrapped in a memory stream that SoundPlayer reads from. The
            // synthesis runs again each time music starts after a stop.
            var stream = new MemoryStream(musicData);
            _musicPlayer = new System.Media.SoundPlayer(stream);
            _musicPlayer.PlayLooping();
            AppLogger.Info("[MiniGame] Background music started", "GAME");
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Music failed: " + ex.Message, "GAME");
        }
    }

    private void StopBackgroundMusic()
    {
        try
        {
            _musicPlayer?.Stop();
            // Clearing the field allows StartBackgroundMusic to create a new player later.
            _musicPlayer = null;
        }
        catch { }
    }

    private byte[] GenerateMusicWav()
    {
        int sampleRate = 22050;
        double duration = 8.0;
        // 22050 samples per second for 8 s gives 176400 samples. Split over 16 notes, that is
        // 11025 samples, or 0.5 s, per note.
        int samples = (int)(sampleRate * duration);
        double[] notes = { 293.66, 329.63, 349.23, 392.00, 440.00, 392.00, 349.23, 329.63, 293.66, 261.63, 293.66, 329.63, 349.23, 329.63, 293.66, 261.63 };
        int samplesPerNote = samples / notes.Length;
        var data = new short[samples];
        for (int i = 0; i < samples; i++)
        {
            int noteIdx = i / samplesPerNote;
            // The clamp only matters when the sample count does not divide evenly by the note
            // count. It keeps the last partial note on the final frequency.
            if (noteIdx >= notes.Length) noteIdx = notes.Length - 1;
            double freq = notes[noteIdx];
            // Time restarts at zero for each note, so every note begins at phase 0.
            double t = (double)(i % samplesPerNote) / sampleRate;
            double phase = (double)(i % samplesPerNote) / samplesPerNote;
            // A half-sine envelope rises from 0 to 1 and back to 0 across each note. Each note
            // therefore starts and ends silent, with no jump between notes. The phase stays in [0,
            // 1), so the envelope is never negative.
            double envelope = Math.Sin(Math.PI * phase);
            if (envelope < 0) envelope = 0;
            // The fundamental (0.12) is mixed with the octave above (0.04) and the octave below
            // (0.06). The peak is at most 0.22 × 32767 ≈ 7200, well inside the short range.
            double noteSample = Math.Sin(2 * Math.PI * freq * t) * envelope * 0.12;
            noteSample += Math.Sin(2 * Math.PI * freq * 2 * t) * envelope * 0.04;
            noteSample += Math.Sin(2 * Math.PI * freq * 0.5 * t) * envelope * 0.06;
            data[i] = (short)(noteSample * 32767);
        }
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // Each 16-bit mono sample takes 2 bytes, so the data is 352800 bytes.
        int dataSize = samples * 2;
        // The RIFF size field counts everything after itself: 36 header bytes plus the data.
        // BinaryWriter writes integers little-endian, as WAV expects, and these ASCII tags as one
        // byte per char.
        bw.Write(new char[] { 'R', 'I', 'F', 'F' });
        bw.Write(36 + dataSize);
        bw.Write(new char[] { 'W', 'A', 'V', 'E' });
        bw.Write(new char[] { 'f', 'm', 't', ' ' });
        // This is a 16-byte fmt chunk describing PCM (format 1) with 1 channel.
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(sampleRate);
        // The byte rate is sample rate × 2 bytes per frame, and the block align is 2, both
        // matching 16-bit mono.
        bw.Write(sampleRate * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write(new char[] { 'd', 'a', 't', 'a' });
        bw.Write(dataSize);
        foreach (var d in data) bw.Write(d);
        return ms.ToArray();
    }
}
