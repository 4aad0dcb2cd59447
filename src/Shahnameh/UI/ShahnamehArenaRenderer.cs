/*
 * Draws an arena backdrop into a WPF canvas in back-to-front order: the sky gradient as the
 * background, then twinkling stars, a glowing moon, a mountain silhouette with a snow cap, fog at
 * the bottom and, for arenas that have one, floating emoji. Colors and sizes come from the arena
 * registry, while the positions, sizes and timings of stars and particles come from the caller's
 * Random, so the same seed and canvas size redraw the same scene. Shapes added later paint over
 * earlier ones.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using GalmeLin.APP.Shahnameh.Models;

namespace GalmeLin.APP.Shahnameh.UI;

public static class ShahnamehArenaRenderer
{
    public static void Render(Canvas canvas, ArenaType type, Random rng)
    {
        if (canvas is null) return;
        var cfg = ShahnamehArenaRegistry.Get(type);

        var width = canvas.ActualWidth;
        var height = canvas.ActualHeight;
        // Before layout the canvas has zero actual size, and the method returns without clearing,
        // so whatever was drawn earlier stays.
        if (width <= 0 || height <= 0) return;

        // Clearing first lets Render be called again, for example on a resize or an arena change,
        // without stacking a second set of shapes.
        canvas.Children.Clear();

        // ============ 1. Sky gradient ============
        var skyBrush = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0.5, 0),
            EndPoint = new System.Windows.Point(0.5, 1)
        };
        skyBrush.GradientStops.Add(new GradientStop(ParseColor(cfg.SkyTop), 0.0));
        skyBrush.GradientStops.Add(new GradientStop(ParseColor(cfg.SkyMid1), 0.4));
        skyBrush.GradientStops.Add(new GradientStop(ParseColor(cfg.SkyMid2), 0.7));
        skyBrush.GradientStops.Add(new GradientStop(ParseColor(cfg.SkyBottom), 1.0));
        canvas.Background = skyBrush;

        // ============ 2. Stars ============
        var starColor = ParseColor(cfg.StarColor);
        for (int i = 0; i < cfg.StarCount; i++)
        {
            var x = rng.NextDouble() * width;
            // Stars stay in the top 65% of the height and never sit in the bottom band where the
            // fog is drawn.
            var y = rng.NextDouble() * height * 0.65;
            var size = 1.0 + rng.NextDouble() * 2.5;

            var star = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(starColor),
                Opacity = 0.3 + rng.NextDouble() * 0.7
            };
            Canvas.SetLeft(star, x);
            Canvas.SetTop(star, y);
            canvas.Children.Add(star);

            // twinkle animation
            var anim = new DoubleAnimation
            {
                From = star.Opacity,
                To = 0.1,
                Duration = TimeSpan.FromSeconds(1.0 + rng.NextDouble() * 2.0),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            // Each star fades from its own random opacity down to 0.1 and back forever, taking 1
            // to 3 seconds per leg, so the stars twinkle out of step.
            star.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        // ============ 3. Moon ============
        var moonColor = ParseColor(cfg.MoonColor);
        var moonX = width * cfg.MoonXPercent - cfg.MoonSize / 2;

        // glow
        var glow = new Ellipse
        {
            Width = cfg.MoonSize * 1.6,
            Height = cfg.MoonSize * 1.6,
            Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, moonColor.R, moonColor.G, moonColor.B)),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 40, ShadowDepth = 0, Opacity = 0.8, Color = moonColor
            }
        };
        // The glow is 1.6 times the moon's size, so shifting it up and left by 0.3 times the size
        // centers it on the moon: size 80 gives a 128-pixel glow placed 24 pixels before the
        // moon's edge.
        Canvas.SetLeft(glow, moonX - cfg.MoonSize * 0.3);
        Canvas.SetTop(glow, cfg.MoonY - cfg.MoonSize * 0.3);
        canvas.Children.Add(glow);

        // core
        var moon = new Ellipse
        {
            Width = cfg.MoonSize,
            Height = cfg.MoonSize,
            Fill = new SolidColorBrush(moonColor),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 25, ShadowDepth = 0, Opacity = 1.0, Color = moonColor
            }
        };
        Canvas.SetLeft(moon, moonX);
        Canvas.SetTop(moon, cfg.MoonY);
        canvas.Children.Add(moon);

        // ============ 4. Mountains ============
        var midMountain = System.Windows.Media.Geometry.Parse(
            FormattableString.Invariant($"M 0,{height * 0.88} L {width * 0.15},{height * 0.72} L {width * 0.35},{height * 0.55} ") +
            FormattableString.Invariant($"L {width * 0.5},{height * 0.62} L {width * 0.7},{height * 0.42} L {width * 0.85},{height * 0.7} ") +
            FormattableString.Invariant($"L {width},{height * 0.85} L {width},{height} L 0,{height} Z"));
        // Path points are fractions of width and height, so the outline stretches with the canvas;
        // invariant formatting keeps dots as decimal separators, which the geometry path syntax
        // needs under cultures that use commas.
        var midShape = new Path
        {
            Data = midMountain,
            Fill = new SolidColorBrush(ParseColor(cfg.MountainColor)),
            Opacity = 0.9
        };
        canvas.Children.Add(midShape);

        // snow cap on the tallest peak
        var snowCap = System.Windows.Media.Geometry.Parse(
            FormattableString.Invariant($"M {width * 0.65},{height * 0.5} L {width * 0.7},{height * 0.42} L {width * 0.75},{height * 0.5} ") +
            FormattableString.Invariant($"L {width * 0.72},{height * 0.48} L {width * 0.7},{height * 0.51} L {width * 0.68},{height * 0.48} Z"));
        // The cap's apex is the same point as the highest mountain vertex (0.7 of the width, 0.42
        // of the height), and the cap is added after the mountain so it paints on top.
        var snowShape = new Path
        {
            Data = snowCap,
            Fill = new SolidColorBrush(ParseColor(cfg.SnowCapColor)),
            Opacity = 0.95
        };
        canvas.Children.Add(snowShape);

        // ============ 5. Fog at bottom ============
        var fogColor = ParseColor(cfg.FogColor);
        // A fixed 100-pixel band whose gradient runs from fully transparent at its top to alpha
        // 0xCC, about 80% opaque, at the canvas bottom.
        var fog = new Border
        {
            Width = width,
            Height = 100,
            Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(0x00, fogColor.R, fogColor.G, fogColor.B),
                System.Windows.Media.Color.FromArgb(0xCC, fogColor.R, fogColor.G, fogColor.B),
                new System.Windows.Point(0.5, 0),
                new System.Windows.Point(0.5, 1))
        };
        Canvas.SetLeft(fog, 0);
        Canvas.SetTop(fog, height - 100);
        canvas.Children.Add(fog);

        // ============ 6. Particles ============
        if (!string.IsNullOrEmpty(cfg.ParticleEmoji))
        {
            // Exactly twelve particles are made, and only when the arena's particle emoji is
            // non-empty; hit testing is turned off on each so they take no mouse input.
            for (int i = 0; i < 12; i++)
            {
                var p = new TextBlock
                {
                    Text = cfg.ParticleEmoji,
                    FontSize = 18 + rng.NextDouble() * 8,
                    Opacity = 0.5 + rng.NextDouble() * 0.4,
                    IsHitTestVisible = false
                };
                var x = rng.NextDouble() * width;
                var y = rng.NextDouble() * height * 0.7;
                Canvas.SetLeft(p, x);
                Canvas.SetTop(p, y);
                canvas.Children.Add(p);

                // floating animation
                var floatAnim = new DoubleAnimation
                {
                    From = y, To = y - 60,
                    Duration = TimeSpan.FromSeconds(4 + rng.NextDouble() * 4),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                // Animating Canvas.Top moves each particle 60 pixels up from its start and back,
                // over 4 to 8 seconds per leg; while it runs, the animation overrides the value
                // set by SetTop.
                p.BeginAnimation(Canvas.TopProperty, floatAnim);
            }
        }
    }

    /// <summary>
    /// Parses a hex color string through WPF's ColorConverter; a string it cannot parse makes it
    /// throw, which stops Render after the canvas has already been cleared.
    /// </summary>
    private static System.Windows.Media.Color ParseColor(string hex)
        => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
}
