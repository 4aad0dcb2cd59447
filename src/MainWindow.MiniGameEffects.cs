/*
 * Draws the mini-game's background scenery and its hit feedback. StartBackgroundDecor puts a moon
 * and three random mountain layers on a decor canvas inside the night-sky canvas, and starts a
 * timer that adds a shooting star every 15 seconds. StopBackgroundDecor undoes both, and all three
 * share the _bgDecorCanvas field. On the game canvas, the shockwave, floating score and
 * slow-motion flash each add a short-lived element that removes itself when its animation
 * completes. UpdateScoreDisplay counts the shown score up toward _currentScore on a timer, and the
 * vignette helpers keep one edge-darkening overlay sized to the game canvas.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;
using NAudio.Wave;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        #region Background Decor (Mountains, Moon, Shooting Stars)
        /// <summary>Builds the moon and mountain decor and starts the shooting star timer.</summary>
        private void StartBackgroundDecor()
        {
            // Any failure is only logged as a warning under the "GAME" tag, so a decor problem
            // does not escape to the caller.
            try
            {
                // Without the night-sky canvas there is nothing to host the decor, so nothing is
                // built and the star timer is not started.
                if (_nightSkyCanvas == null) return;

                // Remove any existing decor canvas first.
                if (_bgDecorCanvas != null)
                {
                    // Removal errors are ignored, and the field is overwritten just below either
                    // way.
                    try { _nightSkyCanvas.Children.Remove(_bgDecorCanvas); } catch { }
                }

                // Hit testing is off so the decor never takes mouse input meant for the game
                // underneath.
                _bgDecorCanvas = new Canvas { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                Panel.SetZIndex(_bgDecorCanvas, 0);
                _nightSkyCanvas.Children.Add(_bgDecorCanvas);

                // Both sizes are floored at 800 x 600, so a panel that is null or not yet laid out
                // (ActualWidth 0) still gets an 800 x 600 scene; a 1200 px wide panel gives w =
                // 1200.
                double w = Math.Max(800, MiniGamePagePanel?.ActualWidth ?? 800);
                double h = Math.Max(600, MiniGamePagePanel?.ActualHeight ?? 600);

                // The moon's left edge sits 160 px from the right edge, so with w = 1200 the 80 px
                // disc spans x = 1040 to 1120.
                double moonX = w - 160;
                double moonY = 70;

                // Moon glow (soft halo behind)
                var moonGlow = new Ellipse
                {
                    Width = 140, Height = 140,
                    Fill = new RadialGradientBrush(new GradientStopCollection
                    {
                        new GradientStop(System.Windows.Media.Color.FromArgb(85, 251, 243, 192), 0),
                        new GradientStop(System.Windows.Media.Color.FromArgb(0, 251, 243, 192), 1)
                    })
                };
                // The 140 px halo starts 35 px up and left of the moon's corner, so it reaches
                // past the 80 px disc on every side.
                Canvas.SetLeft(moonGlow, moonX - 35);
                Canvas.SetTop(moonGlow, moonY - 35);
                _bgDecorCanvas.Children.Add(moonGlow);

                // Moon core (cream-yellow with glow)
                var moon = new Ellipse
                {
                    Width = 80, Height = 80,
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 243, 192))
                };
                // A shadow depth of zero centres the blur on the disc, which makes it a glow
                // rather than an offset shadow.
                moon.Effect = new DropShadowEffect
                {
                    BlurRadius = 25, ShadowDepth = 0,
                    Opacity = 0.9,
                    Color = System.Windows.Media.Color.FromRgb(251, 238, 176)
                };
                Canvas.SetLeft(moon, moonX);
                Canvas.SetTop(moon, moonY);
                _bgDecorCanvas.Children.Add(moon);

                // Moon craters (very subtle circles)
                var crater1 = new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 180, 143, 80)) };
                // Crater offsets are relative to the moon's top-left corner, and all three stay
                // inside the 80 px disc.
                Canvas.SetLeft(crater1, moonX + 15); Canvas.SetTop(crater1, moonY + 20);
                _bgDecorCanvas.Children.Add(crater1);
                var crater2 = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 180, 143, 80)) };
                Canvas.SetLeft(crater2, moonX + 45); Canvas.SetTop(crater2, moonY + 40);
                _bgDecorCanvas.Children.Add(crater2);
                var crater3 = new Ellipse { Width = 7, Height = 7, Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 180, 143, 80)) };
                Canvas.SetLeft(crater3, moonX + 30); Canvas.SetTop(crater3, moonY + 58);
                _bgDecorCanvas.Children.Add(crater3);

                // Layered mountains back-to-front
                AddMountainLayer(w, h, h * 0.62, System.Windows.Media.Color.FromRgb(26, 16, 46), 0.70);  // far
                // All layers use z-index 0, so insertion order decides stacking and each later
                // call paints over the earlier ones. Baselines at 62%, 75% and 88% of h put nearer
                // layers lower; h = 600 gives 372, 450 and 528.
                AddMountainLayer(w, h, h * 0.75, System.Windows.Media.Color.FromRgb(42, 21, 63), 0.90);  // mid
                AddMountainLayer(w, h, h * 0.88, System.Windows.Media.Color.FromRgb(15, 5, 26), 1.0);    // front

                // Shooting star timer (continuous sporadic — rare to not disturb focus)
                if (_decorStarTimer == null)
                {
                    // The null check creates the timer only once, so repeated Start calls do not
                    // stack ticks. The first star appears 15 s after start.
                    _decorStarTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                    _decorStarTimer.Tick += DecorShootingStar_Tick;
                    _decorStarTimer.Start();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"StartBackgroundDecor failed: {ex.Message}", "GAME");
            }
        }

        /// <summary>
        /// Builds one clipped canvas of triangular peaks plus a solid band from baselineY to the
        /// bottom, all sharing one brush whose Opacity sets the layer's transparency. It needs
        /// _bgDecorCanvas to exist, which StartBackgroundDecor sets before calling it.
        /// </summary>
        private void AddMountainLayer(double w, double h, double baselineY, System.Windows.Media.Color color, double opacity)
        {
            // ClipToBounds trims any part of a peak whose base runs up to 30 px past the edges.
            var layer = new Canvas { IsHitTestVisible = false, Width = w, Height = h, ClipToBounds = true };
            Panel.SetZIndex(layer, 0);
            var fillBrush = new SolidColorBrush(color) { Opacity = opacity };

            // Random peak count 5-6 per layer, random X spacing
            int peakCount = 5 + _gameRandom.Next(2);
            // Next(2) returns 0 or 1, giving 5 or 6 peaks per layer.
            for (int i = 0; i < peakCount; i++)
            {
                // Peaks are spread evenly from 0 to w with up to ±40 px of jitter; w = 800 with 5
                // peaks gives unjittered positions 0, 200, 400, 600 and 800. Heights run from 80
                // to 180 px above the baseline.
                double peakX = (w / (peakCount - 1)) * i + (_gameRandom.NextDouble() - 0.5) * 80;
                double peakHeight = 80 + _gameRandom.NextDouble() * 100;
                // The full base width is baseWidth, 120 to 200 px, with baseWidth / 2 on each side
                // of the peak.
                double baseWidth = 120 + _gameRandom.NextDouble() * 80;
                double baseX1 = peakX - baseWidth / 2;
                double baseX2 = peakX + baseWidth / 2;
                // A base that runs more than 30 px past an edge is moved back by sliding the whole
                // triangle inward, keeping its width. For example, peakX = -20 with baseWidth 160
                // gives baseX1 = -100 and a shift of 70, so the peak moves to 50 and the base
                // spans -30 to 130.
                if (baseX1 < -30) { double shift = -30 - baseX1; peakX += shift; baseX1 = -30; baseX2 = peakX + baseWidth / 2; }
                if (baseX2 > w + 30) { double shift = baseX2 - (w + 30); peakX -= shift; baseX2 = w + 30; baseX1 = peakX - baseWidth / 2; }

                var poly = new Polygon
                {
                    Fill = fillBrush,
                    Points = new PointCollection
                    {
                        new System.Windows.Point(baseX1, baselineY),
                        new System.Windows.Point(peakX, baselineY - peakHeight),
                        new System.Windows.Point(baseX2, baselineY)
                    }
                };
                layer.Children.Add(poly);
            }

            // Solid fill region below mountain base line (fills to canvas bottom)
            var baseRect = new Rectangle
            {
                Width = w,
                Height = Math.Max(0, h - baselineY),
                Fill = fillBrush
            };
            // The band fills from the baseline down so peak bases merge into solid ground, and its
            // height is clamped to 0 if baselineY is below h.
            Canvas.SetLeft(baseRect, 0);
            Canvas.SetTop(baseRect, baselineY);
            layer.Children.Add(baseRect);

            // The null-forgiving access depends on StartBackgroundDecor having created the decor
            // canvas first.
            _bgDecorCanvas!.Children.Add(layer);
        }

        /// <summary>
        /// Returns early once StopBackgroundDecor has cleared the decor canvas, and swallows any
        /// exception so a failed star does not surface to the dispatcher.
        /// </summary>
        private void DecorShootingStar_Tick(object? sender, EventArgs e)
        {
            try
            {
                if (_bgDecorCanvas == null) return;
                double w = Math.Max(800, MiniGamePagePanel?.ActualWidth ?? 800);

                // The streak starts in the left 60% of the width, 30 to 110 px from the top, as a
                // 40 by 15 px segment rising to the right.
                double startX = _gameRandom.NextDouble() * w * 0.6;
                double startY = 30 + _gameRandom.NextDouble() * 80;
                var line = new Line
                {
                    X1 = startX,
                    Y1 = startY,
                    X2 = startX + 40,
                    Y2 = startY - 15,
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Opacity = 1.0
                };
                Panel.SetZIndex(line, 1);
                _bgDecorCanvas.Children.Add(line);

                // Over 1 s the translate carries the streak 400 px right and 200 px down. Ease-out
                // slows the motion toward the end, while ease-in makes the fade speed up at the
                // end.
                var animX = new DoubleAnimation(0, 400, TimeSpan.FromMilliseconds(1000)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                var animY = new DoubleAnimation(0, 200, TimeSpan.FromMilliseconds(1000)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                var animOp = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(1000)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                var translate = new TranslateTransform();
                line.RenderTransform = translate;
                // The streak is removed when the fade ends, and the try/catch absorbs any failure
                // at that point.
                animOp.Completed += (_, _) => { try { _bgDecorCanvas.Children.Remove(line); } catch { } };
                translate.BeginAnimation(TranslateTransform.XProperty, animX);
                translate.BeginAnimation(TranslateTransform.YProperty, animY);
                line.BeginAnimation(System.Windows.UIElement.OpacityProperty, animOp);
            }
            catch { }
        }

        /// <summary>
        /// Unhooks and drops the timer so a later Start builds a fresh one, then detaches the decor
        /// canvas; the canvas is only cleared when the night-sky canvas exists.
        /// </summary>
        private void StopBackgroundDecor()
        {
            try
            {
                if (_decorStarTimer != null)
                {
                    _decorStarTimer.Stop();
                    _decorStarTimer.Tick -= DecorShootingStar_Tick;
                    _decorStarTimer = null;
                }
                if (_bgDecorCanvas != null && _nightSkyCanvas != null)
                {
                    try { _nightSkyCanvas.Children.Remove(_bgDecorCanvas); } catch { }
                    _bgDecorCanvas = null;
                }
            }
            catch { }
        }
        #endregion

        #region Tap Shockwave FX
        /// <summary>
        /// Draws an expanding ring at the point, coloured by particle type, with orange for any
        /// type not listed. Critical hits get a larger, thicker ring.
        /// </summary>
        private void SpawnShockwave(System.Windows.Point center, ParticleType type, bool isCritical)
        {
            try
            {
                var c = type switch
                {
                    ParticleType.Bomb => System.Windows.Media.Color.FromRgb(255, 69, 0),
                    ParticleType.Ice => System.Windows.Media.Color.FromRgb(56, 189, 248),
                    ParticleType.Golden => System.Windows.Media.Color.FromRgb(251, 191, 36),
                    ParticleType.Spaceship => System.Windows.Media.Color.FromRgb(16, 185, 129),
                    _ => System.Windows.Media.Color.FromRgb(249, 115, 22)
                };

                // The final diameter is maxSize * 2: 80 px for a normal hit and 140 px for a
                // critical one.
                double maxSize = isCritical ? 70 : 40;
                var ring = new Ellipse
                {
                    Width = 10, Height = 10,
                    Stroke = new SolidColorBrush(c),
                    StrokeThickness = isCritical ? 3 : 2,
                    Fill = System.Windows.Media.Brushes.Transparent,
                    IsHitTestVisible = false,
                    Opacity = 1.0,
                    Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = 0.9, Color = c }
                };
                // The 10 px ring starts centred on the point by offsetting it half its size.
                Canvas.SetLeft(ring, center.X - 5);
                Canvas.SetTop(ring, center.Y - 5);
                GameCanvas.Children.Add(ring);

                var sizeAnim = new DoubleAnimation(10, maxSize * 2, TimeSpan.FromMilliseconds(320))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                var opacityAnim = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(320))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                // Removal is tied to the fade, which has the same 320 ms length as every other
                // animation on the ring.
                opacityAnim.Completed += (_, _) => { try { GameCanvas.Children.Remove(ring); } catch { } };

                // Size and position animate with the same duration and easing, so the ring stays
                // centred. At the end left = center.X - maxSize and width = 2 * maxSize; a normal
                // hit at x = 300 ends at left 260, width 80.
                ring.BeginAnimation(FrameworkElement.WidthProperty, sizeAnim);
                ring.BeginAnimation(FrameworkElement.HeightProperty, sizeAnim);
                ring.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(center.X - 5, center.X - maxSize, TimeSpan.FromMilliseconds(320)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                ring.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(center.Y - 5, center.Y - maxSize, TimeSpan.FromMilliseconds(320)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                ring.BeginAnimation(System.Windows.UIElement.OpacityProperty, opacityAnim);
            }
            catch { }
        }
        #endregion

        #region Floating Damage Numbers
        /// <summary>
        /// Shows "+score" near the point, rising 60 px and fading out. Critical hits use gold and a
        /// 26 px font instead of white 18 px.
        /// </summary>
        private void SpawnDamageNumber(System.Windows.Point center, int score, bool isCritical)
        {
            try
            {
                var scoreColor = isCritical ? System.Windows.Media.Color.FromRgb(251, 191, 36) : System.Windows.Media.Color.FromRgb(255, 255, 255);
                string scoreText = "+" + score.ToString();
                double fontSize = isCritical ? 26 : 18;

                var tb = new TextBlock
                {
                    Text = scoreText,
                    FontSize = fontSize,
                    FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(scoreColor),
                    IsHitTestVisible = false,
                    Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 1.0, Color = scoreColor }
                };

                Canvas.SetLeft(tb, center.X - 20);
                Canvas.SetTop(tb, center.Y - 10);
                // A z-index of 60 keeps the number above the vignette, which uses 5.
                Panel.SetZIndex(tb, 60);
                GameCanvas.Children.Add(tb);

                double startY = center.Y - 10;

                var moveUp = new DoubleAnimation(startY, startY - 60, TimeSpan.FromMilliseconds(700)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                // The fade starts 100 ms in and ends at 800 ms, after the 700 ms rise. Removal is
                // tied to the fade, so the text leaves only once it is invisible.
                var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(700)) { BeginTime = TimeSpan.FromMilliseconds(100), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
                fadeOut.Completed += (_, _) => { try { GameCanvas.Children.Remove(tb); } catch { } };

                tb.BeginAnimation(Canvas.TopProperty, moveUp);
                tb.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeOut);

                var scaleT = new ScaleTransform(0.5, 0.5);
                tb.RenderTransform = scaleT;
                tb.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                // Scale pops from 0.5 to 1.2 in 180 ms, then AutoReverse returns it to 0.5 over
                // another 180 ms, around the centre origin. One animation drives both axes so the
                // scaling stays uniform.
                var scaleX = new DoubleAnimation(0.5, 1.2, TimeSpan.FromMilliseconds(180)) { AutoReverse = true, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                scaleT.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
                scaleT.BeginAnimation(ScaleTransform.ScaleYProperty, scaleX);
            }
            catch { }
        }
        #endregion

        #region Critical Slow Motion
        /// <summary>
        /// Sets the slow-motion flag with an end time 0.3 s from now in UTC. It then flashes a 30
        /// px translucent circle at the canvas centre, fading from 0.8 to 0 in 180 ms before
        /// removing it.
        /// </summary>
        private void TriggerCriticalSlowMo()
        {
            try
            {
                _isSlowMotion = true;
                _slowMotionEndTime = DateTime.UtcNow.AddSeconds(0.3);

                var flash = new Ellipse { Width = 30, Height = 30, Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 255, 255, 255)), IsHitTestVisible = false };
                // The 15 px offsets centre the 30 px flash on the canvas's current size.
                Canvas.SetLeft(flash, GameCanvas.ActualWidth / 2 - 15);
                Canvas.SetTop(flash, GameCanvas.ActualHeight / 2 - 15);
                GameCanvas.Children.Add(flash);

                var flashAnim = new DoubleAnimation(0.8, 0, TimeSpan.FromMilliseconds(180));
                flashAnim.Completed += (_, _) => { try { GameCanvas.Children.Remove(flash); } catch { } };
                flash.BeginAnimation(System.Windows.UIElement.OpacityProperty, flashAnim);
            }
            catch { }
        }
        #endregion

        #region Score & Vignette Helpers
        /// <summary>
        /// Refreshes the sky first and cancels any running roll. If the score did not rise, the
        /// text is set at once; otherwise it counts up every 20 ms.
        /// </summary>
        private void UpdateScoreDisplay()
        {
            CheckAndUpdateSky();
            // Stopping the previous timer first ensures only one roll writes _displayedScore at a
            // time.
            if (_scoreRollTimer != null) { _scoreRollTimer.Stop(); _scoreRollTimer = null; }

            int diff = _currentScore - _displayedScore;
            if (diff <= 0)
            {
                _displayedScore = _currentScore;
                MiniGameScoreText.Text = _currentScore.ToString();
                return;
            }

            // The step is one eighth of the gap, at least 1. For diff = 50 the step is 6, reaching
            // 48 after 8 ticks and being clamped to the final value on the 9th; a gap under 8
            // rolls one point per tick.
            int step = Math.Max(1, diff / 8);
            _scoreRollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            _scoreRollTimer.Tick += (s, e) =>
            {
                _displayedScore += step;
                // Clamping removes the overshoot of the last step and ends the roll.
                if (_displayedScore >= _currentScore)
                {
                    _displayedScore = _currentScore;
                    _scoreRollTimer?.Stop();
                    _scoreRollTimer = null;
                }
                MiniGameScoreText.Text = _displayedScore.ToString();
            };
            _scoreRollTimer.Start();
        }

        /// <summary>
        /// Adds one full-size overlay that darkens the edges, and returns early while the current
        /// one is still on the canvas so repeated calls do not stack overlays.
        /// </summary>
        private void AddVignette()
        {
            try
            {
                if (GameCanvas == null) return;
                if (_vignette != null && GameCanvas.Children.Contains(_vignette)) return;

                _vignette = new Rectangle { IsHitTestVisible = false };
                var vignetteBrush = new RadialGradientBrush();
                // Two transparent stops leave everything inside 75% of the radius clear. With a
                // radius of 0.85 in relative units, the side midpoints sit at offset about 0.59
                // and stay clear. Corners reach about 0.83, about a third of the way to the
                // alpha-170 edge stop.
                vignetteBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 0.55));
                vignetteBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 0.75));
                vignetteBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(170, 0, 0, 0), 1.0));
                vignetteBrush.RadiusX = 0.85; vignetteBrush.RadiusY = 0.85;
                vignetteBrush.Center = new System.Windows.Point(0.5, 0.5);
                vignetteBrush.GradientOrigin = new System.Windows.Point(0.5, 0.5);
                _vignette.Fill = vignetteBrush;
                // The size is read from ActualWidth and ActualHeight at call time, which are 0
                // before layout; UpdateVignetteSize brings them up to date later.
                _vignette.Width = GameCanvas.ActualWidth;
                _vignette.Height = GameCanvas.ActualHeight;

                // A z-index of 5 puts the overlay above children left at 0 and below the damage
                // numbers at 60.
                Panel.SetZIndex(_vignette, 5);
                GameCanvas.Children.Add(_vignette);
            }
            catch { }
        }

        /// <summary>
        /// Re-applies the canvas's current size to the overlay, and does nothing when no vignette
        /// exists.
        /// </summary>
        private void UpdateVignetteSize()
        {
            try
            {
                if (_vignette != null && GameCanvas != null)
                {
                    _vignette.Width = GameCanvas.ActualWidth;
                    _vignette.Height = GameCanvas.ActualHeight;
                }
            }
            catch { }
        }
        #endregion
    }
}
