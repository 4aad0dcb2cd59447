/*
 * Builds the short-lived visual effects and the shapes used on the game canvas: a screen shake, a
 * bomb blast that clears and scores nearby particles, an ice slow-motion timer, radial spark
 * bursts, and the arrow and bow graphics. Each effect adds elements to GameCanvas and removes them
 * in the Completed handler of its fade animation, so nothing stays behind once it has faded.
 * TriggerBombExplosion updates the score and plays its sound, then calls CreateExplosion in golden
 * mode. CreateBowGraphic also builds the arrow held in the bow, stores it in _arrowInBow, and puts
 * the string path in the bow's Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace GalmeLin.APP
{
    public partial class MainWindow
    {
        /// <summary>
        /// Moves the canvas diagonally by intensity pixels and back. Each 50 ms leg auto-reverses
        /// and repeats three times, so the shake lasts 300 ms and, because an animation holds its
        /// end value by default, it finishes at offset 0. A new call replaces any shake still
        /// running on the same transform.
        /// </summary>
        private void ShakeScreen(double intensity)
        {
            // The shake only works when the canvas already has a TranslateTransform; with any
            // other render transform the method does nothing.
            if (GameCanvas.RenderTransform is not TranslateTransform translateTransform) return;

            var xAnim = new DoubleAnimation(0, intensity, TimeSpan.FromMilliseconds(50)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(3) };
            var yAnim = new DoubleAnimation(0, intensity, TimeSpan.FromMilliseconds(50)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(3) };

            translateTransform.BeginAnimation(TranslateTransform.XProperty, xAnim);
            translateTransform.BeginAnimation(TranslateTransform.YProperty, yAnim);
        }

        /// <summary>
        /// Removes every particle whose center lies within 180 px of center and adds 20 points for
        /// each one. It then refreshes the score, plays the bomb sound, draws a golden spark burst
        /// and calls TriggerRainCheck.
        /// </summary>
        private void TriggerBombExplosion(Point center)
        {
            double blastRadius = 180;
            // The loop walks the list backwards so that RemoveAt cannot shift an unvisited
            // particle into the current index and cause it to be skipped.
            for (int i = _gameParticles.Count - 1; i >= 0; i--)
            {
                var other = _gameParticles[i];
                // The center is the shape's top-left canvas position plus Radius. For example,
                // Left 100, Top 50 and Radius 10 give (110, 60).
                var otherCenter = new Point(Canvas.GetLeft(other.Shape) + other.Radius, Canvas.GetTop(other.Shape) + other.Radius);
                if ((otherCenter - center).Length < blastRadius)
                {
                    _currentScore += 20;
                    // Removal from the canvas is best-effort: even if this throws, the particle
                    // still leaves _gameParticles on the next line.
                    try { GameCanvas.Children.Remove(other.Shape); } catch { }
                    _gameParticles.RemoveAt(i);
                }
            }

            UpdateScoreDisplay();
            GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.HitBomb);
            CreateExplosion(center, true);
            TriggerRainCheck();
        }

        /// <summary>
        /// Only records the state: it sets the slow-motion flag and an end time two seconds from
        /// now in UTC, then plays the ice sound. This method never clears the flag itself.
        /// </summary>
        private void TriggerIceSlowMotion()
        {
            _isSlowMotion = true;
            _slowMotionEndTime = DateTime.UtcNow.AddSeconds(2);
            GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.HitIce);
        }

        /// <summary>
        /// Fires count sparks outward at evenly spaced angles. Golden mode uses 12 gold sparks 30
        /// degrees apart; otherwise 8 orange sparks go out 45 degrees apart.
        /// </summary>
        private void CreateExplosion(Point center, bool isGolden)
        {
            int count = isGolden ? 12 : 8;
            for (int i = 0; i < count; i++)
            {
                var spark = new Ellipse
                {
                    Width = 4, Height = 4
                };
                spark.Fill = isGolden ? Brushes.Gold : Brushes.Orange;
                spark.IsHitTestVisible = false;
                // The spark's top-left corner starts at center, so the 4 px dot sits slightly
                // right of and below the exact point.
                Canvas.SetLeft(spark, center.X);
                Canvas.SetTop(spark, center.Y);
                GameCanvas.Children.Add(spark);

                double angle = (2 * Math.PI / count) * i;
                // Each spark travels a random 30 to 60 px, because NextDouble returns a value in
                // [0, 1).
                double distance = 30 + _gameRandom.NextDouble() * 30;
                double targetX = center.X + Math.Cos(angle) * distance;
                double targetY = center.Y + Math.Sin(angle) * distance;

                var duration = TimeSpan.FromMilliseconds(400);
                var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
                var xAnim = new DoubleAnimation(center.X, targetX, duration) { EasingFunction = easing };
                var yAnim = new DoubleAnimation(center.Y, targetY, duration) { EasingFunction = easing };
                var opacityAnim = new DoubleAnimation(1, 0, duration) { EasingFunction = easing };

                // The fade lasts as long as the move, so the spark is removed once it is
                // invisible. Without this handler, dead sparks would pile up on the canvas.
                opacityAnim.Completed += (_, _) =>
                {
                    try { GameCanvas.Children.Remove(spark); } catch { }
                };

                spark.BeginAnimation(Canvas.LeftProperty, xAnim);
                spark.BeginAnimation(Canvas.TopProperty, yAnim);
                spark.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            }
        }

        /// <summary>
        /// Builds a 12 by 62 arrow pointing up, with its tip at (6, 0). The head covers y 0 to 15,
        /// the shaft is centred on x = 6 from y 15 to 53, and red fletching flanks the shaft from y
        /// 44 to 60. Hit testing is off so the arrow never intercepts mouse input.
        /// </summary>
        private FrameworkElement CreateArrowShape()
        {
            Canvas arrow = new()
            {
                Width = 12,
                Height = 62,
                IsHitTestVisible = false
            };

            Rectangle shaft = new()
            {
                Width = 3,
                Height = 38,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Fill = new LinearGradientBrush(
                    Color.FromRgb(74, 50, 30),
                    Color.FromRgb(216, 171, 106),
                    new Point(0, 0), new Point(1, 0)
                )
            };
            Canvas.SetLeft(shaft, 4.5);
            Canvas.SetTop(shaft, 15);

            Polygon head = new()
            {
                Points = new PointCollection
                {
                    new Point(6, 0),
                    new Point(11, 15),
                    new Point(6, 11),
                    new Point(1, 15)
                },
                Fill = new LinearGradientBrush(
                    Color.FromRgb(255, 224, 123),
                    Color.FromRgb(180, 83, 9),
                    new Point(0, 0), new Point(0, 1)
                ),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 8,
                    ShadowDepth = 0,
                    Opacity = 0.85,
                    Color = Color.FromRgb(251, 191, 36)
                }
            };

            Polygon leftFletching = new()
            {
                Points = new PointCollection
                {
                    new Point(4.5, 44),
                    new Point(0, 57),
                    new Point(4.5, 60)
                },
                Fill = new SolidColorBrush(Color.FromRgb(220, 38, 38))
            };

            Polygon rightFletching = new()
            {
                Points = new PointCollection
                {
                    new Point(7.5, 44),
                    new Point(12, 57),
                    new Point(7.5, 60)
                },
                Fill = new SolidColorBrush(Color.FromRgb(185, 28, 28))
            };

            // Children draw in the order they are added, so the head is layered over the top end
            // of the shaft.
            arrow.Children.Add(shaft);
            arrow.Children.Add(head);
            arrow.Children.Add(leftFletching);
            arrow.Children.Add(rightFletching);

            return arrow;
        }

        /// <summary>
        /// Builds a 90 by 120 bow. Two quadratic curves run from the grip point (45, 100) out to
        /// tips at (10, 25) and (80, 25), the string is a straight line between those tips, and a
        /// nock sits on each tip.
        /// </summary>
        private Canvas CreateBowGraphic()
        {
            Canvas bow = new()
            {
                Width = 90,
                Height = 120,
                IsHitTestVisible = false
            };

            var upperBow = new Path
            {
                Stroke = new LinearGradientBrush(Color.FromRgb(139, 90, 43), Color.FromRgb(62, 39, 23), new Point(0, 0), new Point(1, 0)),
                StrokeThickness = 5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 45,100 Q 15,70 10,25"),
                Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black }
            };

            var lowerBow = new Path
            {
                Stroke = new LinearGradientBrush(Color.FromRgb(139, 90, 43), Color.FromRgb(62, 39, 23), new Point(1, 0), new Point(0, 0)),
                StrokeThickness = 5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 45,100 Q 75,70 80,25"),
                Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black }
            };

            var grip = new Rectangle
            {
                Width = 16, Height = 26, RadiusX = 4, RadiusY = 4,
                Fill = new LinearGradientBrush(Color.FromRgb(62, 39, 23), Color.FromRgb(26, 15, 8), new Point(0, 0), new Point(0, 1)),
                Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 2, Opacity = 0.7, Color = Colors.Black }
            };
            // The 16 by 26 grip at (37, 88) is centred on x = 45 and spans y 88 to 114, which
            // covers the point where the two limbs meet.
            Canvas.SetLeft(grip, 37);
            Canvas.SetTop(grip, 88);

            var upperNock = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36)), Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.8, Color = Color.FromRgb(251, 191, 36) } };
            // The 6 px nock placed at (7, 22) is centred on (10, 25), the upper limb's tip; the
            // lower nock at (77, 22) is centred on (80, 25).
            Canvas.SetLeft(upperNock, 7);
            Canvas.SetTop(upperNock, 22);

            var lowerNock = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36)), Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.8, Color = Color.FromRgb(251, 191, 36) } };
            Canvas.SetLeft(lowerNock, 77);
            Canvas.SetTop(lowerNock, 22);

            var bowString = new Path
            {
                Stroke = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 10,25 L 45,25 L 80,25"),
                Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 0, Opacity = 0.5, Color = Colors.White }
            };

            bow.Children.Add(upperBow);
            bow.Children.Add(lowerBow);
            bow.Children.Add(grip);
            bow.Children.Add(upperNock);
            bow.Children.Add(lowerNock);
            bow.Children.Add(bowString);

            // The arrow is added last so it draws above the string. It starts hidden and rotates
            // about its own center, and its RotateTransform is kept so the angle can be changed
            // later.
            _arrowInBow = CreateArrowShape();
            _arrowInBow.Visibility = Visibility.Hidden;
            _arrowInBow.RenderTransformOrigin = new Point(0.5, 0.5);
            _arrowInBow.RenderTransform = new RotateTransform(0);
            bow.Children.Add(_arrowInBow);

            // Tag carries the string path so that code holding only the bow canvas can still reach
            // the string.
            bow.Tag = bowString;

            return bow;
        }
    }
}
