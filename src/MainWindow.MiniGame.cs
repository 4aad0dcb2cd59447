/*
 * Draws the short-lived visuals of a WPF mini-game on GameCanvas, plus a night sky behind the
 * mini-game page: an aim overlay with a crosshair and power meter, stuck and returning arrows,
 * death sparks and trail dots. Most effects clean up after themselves: each element is added to
 * the canvas, animated with DoubleAnimation, and removed in that animation's Completed handler, so
 * callers just fire them. The aim overlay is built on the first UpdateAimIndicator call and kept
 * in fields until HideAimIndicator removes it. The star field keeps three parallel lists that
 * StartStarField fills, the timer tick reads and StopStarField clears, so their indices must stay
 * aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Controls;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace GalmeLin.APP;

public partial class MainWindow {
    /// <summary>
    /// Takes the current drag vector, with power as its length divided by MaxDragDistance and
    /// capped at 1. A drag of half MaxDragDistance gives power 0.5, a 50 px yellow meter fill and a
    /// crosshair turned 90 degrees.
    /// </summary>
    private void UpdateAimIndicator(Vector shootVec) {
        try {
            // Any non-finite input returns before anything is built or moved, so a bad frame
            // leaves the previous indicator where it was.
            if (!IsFiniteVector(shootVec)) return;
            if (!IsFinitePoint(_currentMousePos)) return;
            if (!IsFinitePoint(_bowPos)) return;

            // Built once per overlay lifetime; later calls skip this block and only reposition and
            // restyle the existing elements.
            if (_aimOverlay is null) {
                _aimOverlay = new Canvas { IsHitTestVisible = false };
                // Z-index 20 draws the overlay over GameCanvas children with a lower z-index, and
                // IsHitTestVisible false keeps it from taking mouse input.
                Panel.SetZIndex(_aimOverlay, 20);
                GameCanvas.Children.Add(_aimOverlay);

                var crosshairCanvas = new Canvas { Width = 40, Height = 40 };
                // Both transforms pivot at (20,20), the centre of the 40x40 crosshair canvas, so
                // spinning and scaling happen about the crosshair's middle; the group applies the
                // scale first, then the rotation.
                _crosshairRotate = new RotateTransform(0, 20, 20);
                _crosshairScale = new ScaleTransform(1, 1, 20, 20);
                var grp = new TransformGroup();
                grp.Children.Add(_crosshairScale);
                grp.Children.Add(_crosshairRotate);
                crosshairCanvas.RenderTransform = grp;

                _aimCrosshair = new Ellipse {
                    Width = 30, Height = 30,
                    Stroke = new SolidColorBrush(Color.FromArgb(221, 251, 191, 36)),
                    StrokeThickness = 2,
                    Effect = new DropShadowEffect {
                        BlurRadius = 12, ShadowDepth = 0,
                        Opacity = 0.9, Color = Color.FromRgb(251, 191, 36)
                    }
                };
                // A 30 px ring offset by 5 on a 40 px canvas sits exactly centred.
                Canvas.SetLeft(_aimCrosshair, 5);
                Canvas.SetTop(_aimCrosshair, 5);
                crosshairCanvas.Children.Add(_aimCrosshair);

                // Each 5 px tick is drawn at the top centre and turned by 0, 90, 180 and 270
                // degrees about the centre, giving marks at the top, right, bottom and left.
                for (var i = 0; i < 4; i++) {
                    var lineH = new System.Windows.Shapes.Line {
                        X1 = 20, Y1 = 0, X2 = 20, Y2 = 5,
                        Stroke = new SolidColorBrush(Color.FromArgb(221, 251, 191, 36)),
                        StrokeThickness = 2,
                        RenderTransform = new RotateTransform(i * 90, 20, 20)
                    };
                    crosshairCanvas.Children.Add(lineH);
                }
                var centerDot = new Ellipse { Width = 4, Height = 4, Fill = Brushes.White };
                // 18 is 20 minus half the 4 px dot, which centres it.
                Canvas.SetLeft(centerDot, 18);
                Canvas.SetTop(centerDot, 18);
                crosshairCanvas.Children.Add(centerDot);

                _aimOverlay.Children.Add(crosshairCanvas);
                // The crosshair's container is kept in the ring's Tag, so later updates reach the
                // whole crosshair canvas through _aimCrosshair without a separate field.
                _aimCrosshair!.Tag = crosshairCanvas;

                // The 100 px track and the fill are placed at the same spot; the fill is added
                // later, so it draws on top, and its width of 0 to 100 shows the power.
                _powerMeterBg = new Border {
                    Width = 100, Height = 6,
                    Background = new SolidColorBrush(Color.FromArgb(85, 139, 92, 246)),
                    CornerRadius = new CornerRadius(3)
                };
                _aimOverlay.Children.Add(_powerMeterBg);

                _powerMeterFill = new Border {
                    Width = 0, Height = 6,
                    Background = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                    CornerRadius = new CornerRadius(3)
                };
                _aimOverlay.Children.Add(_powerMeterFill);
            }

            if (_powerMeterBg is not null) {
                // X minus 50 centres the 100 px meter under the bow, 15 px below it.
                Canvas.SetLeft(_powerMeterBg, _bowPos.X - 50);
                Canvas.SetTop(_powerMeterBg, _bowPos.Y + 15);
            }
            if (_powerMeterFill is not null) {
                Canvas.SetLeft(_powerMeterFill, _bowPos.X - 50);
                Canvas.SetTop(_powerMeterFill, _bowPos.Y + 15);
                var power = Math.Min(shootVec.Length / MaxDragDistance, 1.0);
                // Math.Min passes NaN through (for example zero length over a zero
                // MaxDragDistance), so this check leaves the fill's width and colour unchanged for
                // that frame.
                if (double.IsFinite(power)) {
                    _powerMeterFill.Width = 100 * power;
                    // Colour bands: below 0.5 is green, 0.5 up to 0.85 is yellow, and 0.85 or more
                    // is red; power 0.9 gives a 90 px red fill.
                    if (power < 0.5) _powerMeterFill.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    else if (power < 0.85) _powerMeterFill.Background = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                    else _powerMeterFill.Background = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                }
            }

            if (_aimCrosshair is not null) {
                var crosshairCanvas = _aimCrosshair.Tag as Canvas;
                if (crosshairCanvas is not null && _crosshairRotate is not null && _crosshairScale is not null) {
                    // Subtracting 20 centres the 40 px crosshair canvas on the mouse.
                    Canvas.SetLeft(crosshairCanvas, _currentMousePos.X - 20);
                    Canvas.SetTop(crosshairCanvas, _currentMousePos.Y - 20);
                    var power = Math.Min(shootVec.Length / MaxDragDistance, 1.0);
                    // The crosshair turns from 0 degrees at no power to 180 degrees at full power.
                    _crosshairRotate.Angle = power * 180;
                    var accuracyFactor = _upgradeAccuracyLevel * 0.08;
                    // scale = 0.9 + 0.4·power − 0.08·accuracy level, never below 0.4. Power 1 at
                    // level 3 gives 1.06; power 0 at level 7 gives 0.34, which is raised to 0.4.
                    var scale = Math.Max(0.4, 0.9 + power * 0.4 - accuracyFactor);
                    _crosshairScale.ScaleX = scale;
                    _crosshairScale.ScaleY = scale;
                }
            }
        }
        catch (Exception ex) {
            // Failures are logged as warnings and the game carries on without the indicator
            // update.
            Services.AppLogger.Warning($"UpdateAimIndicator failed: {ex.Message}", "GAME");
        }
    }

    /// <summary>
    /// Removes the whole overlay and nulls its element fields so the next UpdateAimIndicator builds
    /// a new one; the two crosshair transforms are left set and are replaced during that rebuild.
    /// </summary>
    private void HideAimIndicator() {
        if (_aimOverlay is null) return;
        try {
            GameCanvas.Children.Remove(_aimOverlay);
        }
        catch {
        }
        _aimOverlay = null;
        _aimCrosshair = null;
        _powerMeterBg = null;
        _powerMeterFill = null;
    }

    /// <summary>
    /// Leaves an arrow at the hit point, pivoted at its top middle so the rotation angle swings it
    /// about pos. It stays fully visible for 250 ms, fades over 400 ms and is removed about 650 ms
    /// after the hit.
    /// </summary>
    private void StickArrowOnHit(Point pos, double angle) {
        try {
            var stuck = CreateArrowShape();
            stuck.RenderTransformOrigin = new Point(0.5, 0.0);
            stuck.RenderTransform = new RotateTransform(angle);
            Canvas.SetLeft(stuck, pos.X - 6);
            Canvas.SetTop(stuck, pos.Y);
            GameCanvas.Children.Add(stuck);
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400)) {
                BeginTime = TimeSpan.FromMilliseconds(250)
            };
            // Removal runs when the fade completes; any error there is ignored.
            fadeOut.Completed += (_, _) => {
                try {
                    GameCanvas.Children.Remove(stuck);
                }
                catch {
                }
            };
            stuck.BeginAnimation(OpacityProperty, fadeOut);
        }
        catch {
        }
    }

    /// <summary>
    /// Flies a ghost arrow from the hit point to 60 px above the bow in 280 ms. Ease-in makes it
    /// speed up toward the bow, and it fades only to 0.3 before it is removed on completion.
    /// </summary>
    private void AnimateArrowReturn(Point hitPos) {
        try {
            var ghost = CreateArrowShape();
            ghost.RenderTransformOrigin = new Point(0.5, 0.5);
            Canvas.SetLeft(ghost, hitPos.X - 6);
            Canvas.SetTop(ghost, hitPos.Y - 24);
            GameCanvas.Children.Add(ghost);
            var returnDur = TimeSpan.FromMilliseconds(280);
            var tx = new DoubleAnimation(hitPos.X - 6, _bowPos.X - 6, returnDur) {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            var ty = new DoubleAnimation(hitPos.Y - 24, _bowPos.Y - 60, returnDur) {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            var fadeBack = new DoubleAnimation(1, 0.3, returnDur);
            fadeBack.Completed += (_, _) => {
                try {
                    GameCanvas.Children.Remove(ghost);
                }
                catch {
                }
            };
            ghost.BeginAnimation(Canvas.LeftProperty, tx);
            ghost.BeginAnimation(Canvas.TopProperty, ty);
            ghost.BeginAnimation(OpacityProperty, fadeBack);
            // It spins a half turn only if CreateArrowShape already gave the shape a
            // RotateTransform; otherwise it flies without turning.
            if (ghost.RenderTransform is RotateTransform rot) {
                var spin = new DoubleAnimation(rot.Angle, rot.Angle + 180, returnDur);
                rot.BeginAnimation(RotateTransform.AngleProperty, spin);
            }
        }
        catch {
        }
    }

    // --- Night Sky Helpers ---

    private void StartStarField() {
        // Needs MiniGamePagePanel. The sky canvas is inserted at index 0 with z-index −1 so it
        // sits behind the page content, and it is reused on later starts.
        try {
            if (MiniGamePagePanel is null) return;
            if (_nightSkyCanvas is null) {
                _nightSkyCanvas = new Canvas {
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                Panel.SetZIndex(_nightSkyCanvas, -1);
                MiniGamePagePanel.Children.Insert(0, _nightSkyCanvas);
            }
            // Clearing the canvas and all three lists together keeps star i, its base opacity and
            // its speed at the same index for the tick.
            _nightSkyCanvas.Children.Clear();
            _stars.Clear();
            _starBaseOpacity.Clear();
            _starTwinkleSpeeds.Clear();

            // Uses the panel size but never less than 800x600; a panel that has no layout yet
            // (size 0) is treated as 800x600.
            var w = Math.Max(800, MiniGamePagePanel.ActualWidth > 0 ? MiniGamePagePanel.ActualWidth : 800);
            var h = Math.Max(600, MiniGamePagePanel.ActualHeight > 0 ? MiniGamePagePanel.ActualHeight : 600);

            var nightGrad = new LinearGradientBrush {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1)
            };
            nightGrad.GradientStops.Add(new GradientStop(Color.FromRgb(8, 6, 26), 0));
            nightGrad.GradientStops.Add(new GradientStop(Color.FromRgb(21, 8, 46), 0.5));
            nightGrad.GradientStops.Add(new GradientStop(Color.FromRgb(31, 15, 61), 1));
            _nightSkyCanvas.Background = nightGrad;

            for (var i = 0; i < 90; i++) {
                // Each star gets a size of 1 to 3.5 px, a base opacity of 0.3 to 1.0 and a twinkle
                // speed of 0.5 to 2.0.
                var size = 1.0 + _gameRandom.NextDouble() * 2.5;
                var star = new Ellipse {
                    Width = size,
                    Height = size,
                    Fill = Brushes.White,
                    Opacity = 0.3 + _gameRandom.NextDouble() * 0.7
                };
                var x = _gameRandom.NextDouble() * w;
                var y = _gameRandom.NextDouble() * h;
                Canvas.SetLeft(star, x);
                Canvas.SetTop(star, y);
                _nightSkyCanvas.Children.Add(star);
                _stars.Add(star);
                _starBaseOpacity.Add(star.Opacity);
                _starTwinkleSpeeds.Add(0.5 + _gameRandom.NextDouble() * 1.5);
            }

            // About 16 ticks per second drive the twinkle; the tick reads the lists filled above.
            _starTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _starTimer.Tick += StarTimer_Tick;
            _starTimer.Start();
            StartBackgroundDecor();
            Services.AppLogger.Info("[MiniGame] Night sky started (90 stars)", "GAME");
        }
        catch (Exception ex) {
            Services.AppLogger.Warning($"StartStarField failed: {ex.Message}", "GAME");
        }
    }

    /// <summary>
    /// Phase is seconds into the UTC day times the star's speed, plus its index, so stars twinkle
    /// out of step. Opacity runs from 40% to 100% of the base: a base of 0.5 moves between 0.2 and
    /// 0.5.
    /// </summary>
    private void StarTimer_Tick(object? sender, EventArgs e) {
        try {
            var now = DateTime.UtcNow;
            for (var i = 0; i < _stars.Count; i++) {
                var star = _stars[i];
                var phase = (now.TimeOfDay.TotalMilliseconds / 1000.0) * _starTwinkleSpeeds[i] + i;
                star.Opacity = _starBaseOpacity[i] * (0.4 + 0.6 * Math.Abs(Math.Sin(phase)));
            }
        }
        catch {
        }
    }

    /// <summary>
    /// Unsubscribes the tick before dropping the timer and empties the lists and the sky canvas.
    /// The canvas stays in the panel with its gradient, and the next StartStarField reuses it.
    /// </summary>
    private void StopStarField() {
        try {
            _starTimer?.Stop();
            if (_starTimer is not null) _starTimer.Tick -= StarTimer_Tick;
            _starTimer = null;
            _stars.Clear();
            _starBaseOpacity.Clear();
            _starTwinkleSpeeds.Clear();
            _nightSkyCanvas?.Children.Clear();
            StopBackgroundDecor();
            StopAmbientParticles();
        }
        catch {
        }
    }

    // --- Death Particles ---

    private void CreateDeathParticles(Point center, ParticleType type, bool isCritical) {
        // Picks a spark count, scatter distance and three-colour palette by type; any type not
        // named here, such as Spaceship, uses the default set.
        try {
            int count;
            Color[] colors;
            double scatterDist;
            switch (type) {
                case ParticleType.Bomb:
                    count = 14; scatterDist = 70; colors = [
                        Color.FromRgb(255, 69, 0), Color.FromRgb(255, 165, 0), Color.FromRgb(255, 215, 0)
                    ];
                    break;
                case ParticleType.Ice:
                    count = 12; scatterDist = 60; colors = [
                        Color.FromRgb(186, 230, 253), Color.FromRgb(56, 189, 248), Color.FromRgb(255, 255, 255)
                    ];
                    break;
                case ParticleType.Golden:
                    count = 16; scatterDist = 80; colors = [
                        Color.FromRgb(251, 191, 36), Color.FromRgb(255, 251, 235), Color.FromRgb(180, 83, 9)
                    ];
                    break;
                default:
                    count = 10; scatterDist = 55; colors = [
                        Color.FromRgb(249, 115, 22), Color.FromRgb(253, 186, 116), Color.FromRgb(124, 45, 18)
                    ];
                    break;
            }
            // A critical hit multiplies the count by 1.5, with the fraction dropped: 10 becomes
            // 15, 14 becomes 21, 12 becomes 18 and 16 becomes 24.
            if (isCritical) count = (int)(count * 1.5);
            for (var i = 0; i < count; i++) {
                var c = colors[_gameRandom.Next(colors.Length)];
                var spark = new Ellipse {
                    Width = 3 + _gameRandom.NextDouble() * 4,
                    Height = 3 + _gameRandom.NextDouble() * 4,
                    Fill = new SolidColorBrush(c),
                    IsHitTestVisible = false,
                    Effect = new DropShadowEffect {
                        BlurRadius = 8, ShadowDepth = 0, Opacity = 0.85, Color = c
                    }
                };
                Canvas.SetLeft(spark, center.X - 2);
                Canvas.SetTop(spark, center.Y - 2);
                GameCanvas.Children.Add(spark);
                // Each spark flies in a random direction for 25 px plus up to scatterDist; a bomb
                // spark goes 25 to 95 px.
                var angle = _gameRandom.NextDouble() * Math.PI * 2;
                var dist = 25 + _gameRandom.NextDouble() * scatterDist;
                var tx = center.X + Math.Cos(angle) * dist;
                var ty = center.Y + Math.Sin(angle) * dist;
                // Next(250) yields 0 to 249, so each spark lasts 450 to 699 ms.
                var dur = TimeSpan.FromMilliseconds(450 + _gameRandom.Next(250));
                // One ease object is shared by all three animations, so movement and fading slow
                // down together.
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var dx = new DoubleAnimation(center.X, tx, dur) {
                    EasingFunction = ease
                };
                var dy = new DoubleAnimation(center.Y, ty, dur) {
                    EasingFunction = ease
                };
                var fade = new DoubleAnimation(1, 0, dur) { EasingFunction = ease };
                // Each spark removes itself when its fade completes, so nothing needs to track the
                // sparks.
                fade.Completed += (_, _) => {
                    try {
                        GameCanvas.Children.Remove(spark);
                    }
                    catch {
                    }
                };
                spark.BeginAnimation(Canvas.LeftProperty, dx);
                spark.BeginAnimation(Canvas.TopProperty, dy);
                spark.BeginAnimation(OpacityProperty, fade);
            }
            // On a critical hit, a 60 px white flash centred on the kill fades out over 200 ms and
            // is then removed.
            if (isCritical) {
                var flash = new Ellipse {
                    Width = 60, Height = 60,
                    Fill = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(flash, center.X - 30);
                Canvas.SetTop(flash, center.Y - 30);
                GameCanvas.Children.Add(flash);
                var flashFade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
                flashFade.Completed += (_, _) => {
                    try {
                        GameCanvas.Children.Remove(flash);
                    }
                    catch {
                    }
                };
                flash.BeginAnimation(OpacityProperty, flashFade);
            }
        }
        catch {
        }
    }

    // --- Particle Trail ---

    private void AddParticleTrail(Ellipse sourceShape, ParticleType type) {
        // Drops one fading dot at the current centre of sourceShape, styled by type; the default
        // style covers types without their own case.
        try {
            Color dotColor;
            double dotSize, duration;
            bool addGlow;
            switch (type) {
                case ParticleType.Golden:
                    dotColor = Color.FromRgb(251, 191, 36);
                    dotSize = 5;
                    duration = 380;
                    addGlow = true;
                    break;
                case ParticleType.Ice:
                    dotColor = Color.FromRgb(186, 230, 253);
                    dotSize = 4;
                    duration = 320;
                    addGlow = true;
                    break;
                case ParticleType.Spaceship:
                    dotColor = Color.FromRgb(52, 211, 153);
                    dotSize = 8;
                    duration = 480;
                    addGlow = true;
                    break;
                case ParticleType.Bomb:
                    dotColor = Color.FromRgb(102, 102, 102);
                    dotSize = 6;
                    duration = 420;
                    addGlow = false;
                    break;
                default:
                    dotColor = Color.FromRgb(249, 115, 22);
                    dotSize = 4;
                    duration = 300;
                    addGlow = false;
                    break;
            }
            // The size varies from 0.7 to 1.3 times the base: a Spaceship dot (base 8) is 5.6 to
            // 10.4 px.
            var sizeVariation = 0.7 + _gameRandom.NextDouble() * 0.6;
            var actualSize = dotSize * sizeVariation;
            // The centre comes from the shape's canvas position plus half its Width and Height.
            var centerX = Canvas.GetLeft(sourceShape) + sourceShape.Width / 2;
            var centerY = Canvas.GetTop(sourceShape) + sourceShape.Height / 2;
            var dot = new Ellipse {
                Width = actualSize, Height = actualSize,
                Fill = new SolidColorBrush(dotColor),
                IsHitTestVisible = false,
                Opacity = 0.8
            };
            if (addGlow) {
                // Glow blur is twice the dot size, so bigger dots glow wider.
                dot.Effect = new DropShadowEffect {
                    BlurRadius = actualSize * 2,
                    ShadowDepth = 0,
                    Opacity = 0.85,
                    Color = dotColor
                };
            }
            Canvas.SetLeft(dot, centerX - actualSize / 2);
            Canvas.SetTop(dot, centerY - actualSize / 2);
            GameCanvas.Children.Add(dot);
            var fade = new DoubleAnimation(0.8, 0, TimeSpan.FromMilliseconds(duration)) {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // The dot shrinks to 20% of its size while its left and top stay fixed, so it shrinks
            // toward its top-left corner rather than its centre.
            var shrink = new DoubleAnimation(actualSize, actualSize * 0.2, TimeSpan.FromMilliseconds(duration)) {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // Only the fade removes the dot; the shrink has the same duration, so both end
            // together.
            fade.Completed += (_, _) => {
                try {
                    GameCanvas.Children.Remove(dot);
                }
                catch {
                }
            };
            dot.BeginAnimation(OpacityProperty, fade);
            dot.BeginAnimation(WidthProperty, shrink);
            dot.BeginAnimation(HeightProperty, shrink);
        }
        catch {
        }
    }
}
