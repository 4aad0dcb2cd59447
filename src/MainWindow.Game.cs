/*
 * Runs the arrow-shooting mini game on GameCanvas: it moves the flying arrow frame by frame, tests
 * it against each live particle, and builds the particle formations and their vector shapes.
 * UpdateArrow moves the arrow, records a trail segment, turns the arrow shape along its velocity,
 * and on a hit hands off to OnParticleHit and AnimateArrowReturn. If the arrow leaves the canvas
 * it calls BreakCombo and RecordSurvivalMiss instead. SpawnFormation sets the shared
 * _formationDirection and then places a row through SpawnParticleAt, which reads that direction
 * for each particle's velocity. The UI element and the _gameParticles entry for each particle are
 * added together, and a hit removes both.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using Microsoft.AspNetCore.SignalR.Client;

namespace GalmeLin.APP;

public partial class MainWindow
{
    // ==================== ARROW PHYSICS ====================
    // Simple kinematics with a forward propulsion. No gravity — arrow follows
    // a straight line from bottom-center toward the player's mouse position.

    private void UpdateArrow()
    {
        // The pre-move position is kept so the trail segment for this frame runs from where the
        // arrow was to where it ends up.
        Point prevPos = _arrowPos;
        // Each frame the vertical velocity grows by Gravity before wind is applied and before the
        // position moves. The step is velocity first, then position.
        _arrowVelocity.Y += Gravity; // constant forward velocity, no arc
        ApplyWindToArrow();
        _arrowPos.X += _arrowVelocity.X;
        _arrowPos.Y += _arrowVelocity.Y;

        // Record trail segment for this frame (prev → new position)
        AddTrailSegment(prevPos, _arrowPos);

        if (_arrowShape != null)
        {
            // The arrow is drawn 6 px left of _arrowPos.X, so _arrowPos is treated as the arrow's
            // horizontal centre. The top edge sits at _arrowPos.Y.
            Canvas.SetLeft(_arrowShape, _arrowPos.X - 6);
            Canvas.SetTop(_arrowShape, _arrowPos.Y);
            // Guard against a non-finite angle
            if (_arrowShape.RenderTransform is RotateTransform rotT)
            {
                // Atan2 gives the travel direction in degrees, and +90 turns an upward-drawn arrow
                // to match it. Example: velocity (0, -5) gives -90°, and +90 gives 0, so the arrow
                // points straight up.
                double newAngle = Math.Atan2(_arrowVelocity.Y, _arrowVelocity.X) * 180 / Math.PI + 90;
                // A NaN or infinite velocity component makes Atan2 non-finite. In that case the
                // previous angle is kept rather than written into the transform.
                if (double.IsFinite(newAngle))
                    rotT.Angle = newAngle;
            }
        }

        // ==================== COLLISION DETECTION ====================
        double hitRadius = 15; // generous hit box for the flying arrow (~30px diameter)
        // The loop walks backwards, so removing the hit particle from _gameParticles cannot shift
        // an index that is still to be visited. It also returns at the first hit, so one arrow
        // scores at most one particle per frame.
        for (int i = _gameParticles.Count - 1; i >= 0; i--)
        {
            var particle = _gameParticles[i];
            var particlePos = new Point(Canvas.GetLeft(particle.Shape), Canvas.GetTop(particle.Shape));
            // The particle centre is estimated as its Canvas top-left plus its radius in each
            // axis.
            double dx = _arrowPos.X - (particlePos.X + particle.Radius);
            double dy = _arrowPos.Y - (particlePos.Y + particle.Radius);
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // A hit happens when the centre distance is below 15 plus the particle radius.
            // Example: a normal particle with radius 11 is hit within 26 px, and a spaceship with
            // radius 22 within 37 px.
            if (dist < hitRadius + particle.Radius)
            {
                // ==================== HIT! ====================
                OnParticleHit(particle, particlePos);
                // OnParticleHit has already run with the particle and its position, so removing
                // the shape now comes after any hit handling. A failed removal is swallowed so the
                // rest of the hit sequence still runs.
                try { GameCanvas.Children.Remove(particle.Shape); } catch { }
                // The Contains guard skips Remove when the particle is no longer in the list at
                // this point.
                if (_gameParticles.Contains(particle)) _gameParticles.Remove(particle);
                _isArrowFlying = false;
                if (_arrowShape != null) { try { GameCanvas.Children.Remove(_arrowShape); } catch { } }
                // The return animation starts from the hit particle's top-left, and the arrow
                // shape has already been taken off the canvas.
                AnimateArrowReturn(particlePos);
                // The early return skips the miss check, so a hit frame never also counts as a
                // miss.
                return;
            }
        }

        // ==================== MISS DETECTION ====================
        if (_arrowPos.X < -50 || _arrowPos.X > GameCanvas.ActualWidth + 50 || _arrowPos.Y < -50 || _arrowPos.Y > GameCanvas.ActualHeight + 50)
        {
            // The arrow counts as missed once it is more than 50 px past any canvas edge. The
            // flight stops, the arrow shape is removed, and the combo and survival miss
            // bookkeeping run.
            _isArrowFlying = false;
            if (_arrowShape != null) { try { GameCanvas.Children.Remove(_arrowShape); } catch { } }
            BreakCombo();
            RecordSurvivalMiss();
        }
    }

    // ==================== MINI GAME ====================
    private void SpawnFormation()
    {
        try
        {
            // Spawning is skipped before the canvas exists or before layout has given it a size.
            // Without the size check, spacing would be computed from zero or negative widths.
            if (GameCanvas == null) return;
            double width = GameCanvas.ActualWidth;
            double height = GameCanvas.ActualHeight;
            if (width <= 0 || height <= 0) return;

            // Compact row (3-6) near the top of the screen
            int count = _gameMode == GameMode.BossRush ? 2 + _gameRandom.Next(2) : 3 + _gameRandom.Next(4);
            // Boss rush spawns 2 or 3 particles, because Next(2) yields 0 or 1. Other modes spawn
            // 3 to 6, and each row keeps a 70 px margin at both sides.
            double margin = 70;
            // The row's top edge is a random value from 30 to 59 px.
            double y = 30 + _gameRandom.Next(30);

            // The particles spread evenly between the two margins. Example: width 800 and count 4
            // give spacing (800 − 140) / 3 = 220, so x = 70, 290, 510, 730.
            double spacing = count > 1 ? (width - 2 * margin) / (count - 1) : 0;

            // Random horizontal direction per wave: 1 = left-to-right, -1 = right-to-left
            _formationDirection = (_gameRandom.Next(2) == 0) ? 1 : -1;

            // _formationDirection is set above before this loop because SpawnParticleAt reads it
            // when giving each particle its horizontal velocity. All particles in one row
            // therefore drift the same way.
            for (int i = 0; i < count; i++)
            {
                // x is the particle shape's left edge, not its centre.
                double x = count == 1 ? width / 2 : margin + i * spacing;
                SpawnParticleAt(x, y);
            }
            AppLogger.Info($"[MiniGame] Formation: {count} particles, dir={_formationDirection}", "GAME");
        }
        catch (Exception ex)
        {
            AppLogger.Warning("SpawnFormation failed: " + ex.Message, "GAME");
        }
    }

    private void SpawnParticleAt(double x, double y)
    {
        try
        {
            if (GameCanvas == null) return;
            // One roll is taken per particle, and the classic branch buckets it by cumulative
            // thresholds.
            double r = _gameRandom.NextDouble();
            ParticleType type = ParticleType.Normal;
            // In boss rush each particle is a Bomb with probability 0.55, otherwise Normal. In
            // classic mode the thresholds below give 5% Spaceship, 10% Golden, 5% Bomb and 5% Ice,
            // leaving 75% Normal.
            if (_gameMode == GameMode.BossRush)
            {
                // Boss rush: more violent waves
                type = (_gameRandom.NextDouble() < 0.55) ? ParticleType.Bomb : ParticleType.Normal;
            }
            else
            {
                // Classic spawn rates: Spaceship 5%, Golden 10%, Bomb 5%, Ice 5%
                if (r < 0.05) type = ParticleType.Spaceship;
                else if (r < 0.15) type = ParticleType.Golden;
                else if (r < 0.20) type = ParticleType.Bomb;
                else if (r < 0.25) type = ParticleType.Ice;
            }

            // Build shape based on type
            FrameworkElement shape;
            // radius is both the collision radius used in UpdateArrow and the drawing scale for
            // the shape.
            double radius;
            double rotSpeed = 0;

            if (type == ParticleType.Spaceship)
            {
                radius = 22;
                shape = CreateSpaceshipShape();
                // The spin rate is uniform in [-2, 2), so a spaceship turns either way. It is the
                // only type given a nonzero rotation speed.
                rotSpeed = (_gameRandom.NextDouble() - 0.5) * 4;
                // Only the spaceship gets a RotateTransform, centred on the shape so it spins in
                // place.
                shape.RenderTransformOrigin = new Point(0.5, 0.5);
                shape.RenderTransform = new RotateTransform(0);
            }
            else
            {
                // Golden and Bomb use radius 16, while Ice and Normal use 11.
                radius = type == ParticleType.Golden || type == ParticleType.Bomb ? 16 : 11;
                shape = CreateBallShape(type, radius);
            }

            // Position
            Canvas.SetLeft(shape, x);
            Canvas.SetTop(shape, y);
            // The shape is put on the canvas before it is registered in _gameParticles. If the Add
            // throws, the catch means no list entry refers to a shape that is missing.
            GameCanvas.Children.Add(shape);

            // Every particle gets the same speed, FormationHorizontalSpeed sideways in the row's
            // direction plus FormationDescendSpeed downward.
            _gameParticles.Add(new GameParticle
            {
                Shape = shape,
                Velocity = new Vector(_formationDirection * FormationHorizontalSpeed, FormationDescendSpeed),
                Type = type,
                Radius = radius,
                RotationSpeed = rotSpeed,
                CurrentRotation = 0
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warning("SpawnParticleAt failed: " + ex.Message, "GAME");
        }
    }

    /// <summary>
    /// Bomb, Ice and Golden map to their own builders, and any other type falls through to the
    /// meteor shape.
    /// </summary>
    private FrameworkElement CreateBallShape(ParticleType type, double radius)
    {
        if (type == ParticleType.Bomb) return CreateBombShape(radius);
        if (type == ParticleType.Ice) return CreateIceShape(radius);
        if (type == ParticleType.Golden) return CreateDiamondShape(radius);
        return CreateMeteorShape(radius);
    }

    private FrameworkElement CreateMeteorShape(double radius)
    {
        // The meteor is sized exactly 2r by 2r, so its top-left plus r is the true centre used by
        // collision.
        var canvas = new Canvas { Width = radius * 2, Height = radius * 2 };
        var body = new Ellipse { Width = radius * 2, Height = radius * 2 };
        var meteorGrad = new GradientStopCollection();
        meteorGrad.Add(new GradientStop(Color.FromRgb(253, 186, 116), 0));
        meteorGrad.Add(new GradientStop(Color.FromRgb(249, 115, 22), 0.4));
        meteorGrad.Add(new GradientStop(Color.FromRgb(124, 45, 18), 1));
        body.Fill = new RadialGradientBrush(meteorGrad) { GradientOrigin = new Point(0.3, 0.3) };
        body.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(249, 115, 22) };
        canvas.Children.Add(body);

        // A translucent dark spot, off-centre towards the lower right, is drawn over the body.
        var crater = new Ellipse { Width = radius * 0.4, Height = radius * 0.4, Fill = new SolidColorBrush(Color.FromArgb(0x55, 0x00, 0x00, 0x00)) };
        Canvas.SetLeft(crater, radius * 0.8);
        Canvas.SetTop(crater, radius * 0.6);
        canvas.Children.Add(crater);

        return canvas;
    }

    private FrameworkElement CreateBombShape(double radius)
    {
        // The bomb canvas is 2.5r square. Its sphere is pushed down by 0.5r, leaving the strip
        // above for the fuse and spark.
        var canvas = new Canvas { Width = radius * 2.5, Height = radius * 2.5 };
        var sphere = new Ellipse { Width = radius * 2, Height = radius * 2 };
        var bombGrad = new GradientStopCollection();
        bombGrad.Add(new GradientStop(Color.FromRgb(85, 85, 85), 0));
        bombGrad.Add(new GradientStop(Color.FromRgb(26, 26, 26), 0.6));
        bombGrad.Add(new GradientStop(Color.FromRgb(0, 0, 0), 1));
        sphere.Fill = new RadialGradientBrush(bombGrad) { GradientOrigin = new Point(0.3, 0.3) };
        sphere.Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9, Color = Colors.Black };
        Canvas.SetLeft(sphere, 0);
        Canvas.SetTop(sphere, radius * 0.5);
        canvas.Children.Add(sphere);

        var reflection = new Ellipse { Width = radius * 0.5, Height = radius * 0.5, Fill = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)) };
        Canvas.SetLeft(reflection, radius * 0.4);
        Canvas.SetTop(reflection, radius * 0.9);
        canvas.Children.Add(reflection);

        // The fuse starts at the sphere's top centre (r, 0.5r) and leans 4 px right as it rises to
        // 0.1r.
        var fuse = new Line { X1 = radius, Y1 = radius * 0.5, X2 = radius + 4, Y2 = radius * 0.10, Stroke = new SolidColorBrush(Color.FromRgb(139, 90, 43)), StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round };
        canvas.Children.Add(fuse);

        var spark = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36)), Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Color = Color.FromRgb(251, 191, 36) } };
        Canvas.SetLeft(spark, radius + 2);
        Canvas.SetTop(spark, radius * 0.05);
        canvas.Children.Add(spark);
        // The spark's opacity swings from 0.4 to 1 over 300 ms and back, so one flicker cycle
        // takes 600 ms and repeats for as long as the shape exists.
        spark.BeginAnimation(OpacityProperty, new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(300)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });

        return canvas;
    }

    private FrameworkElement CreateIceShape(double radius)
    {
        // The canvas is 2.5r square, and the hexagon inside is offset by 0.25r on both axes.
        var canvas = new Canvas { Width = radius * 2.5, Height = radius * 2.5 };

        // Crystal hexagon
        var hexagon = new Polygon();
        var points = new PointCollection();
        // The six points trace a hexagon 1.6r wide and 2r tall, starting at the top vertex (r, 0)
        // and going clockwise.
        points.Add(new Point(radius, 0));
        points.Add(new Point(radius * 1.8, radius * 0.5));
        points.Add(new Point(radius * 1.8, radius * 1.5));
        points.Add(new Point(radius, radius * 2));
        points.Add(new Point(radius * 0.2, radius * 1.5));
        points.Add(new Point(radius * 0.2, radius * 0.5));
        hexagon.Points = points;
        // The fill is a two-colour radial gradient, light at the centre and dark at the edge.
        hexagon.Fill = new RadialGradientBrush(Color.FromRgb(186, 230, 253), Color.FromRgb(3, 105, 161));
        hexagon.Stroke = new SolidColorBrush(Color.FromRgb(186, 230, 253));
        hexagon.StrokeThickness = 1.5;
        hexagon.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(56, 189, 248) };
        Canvas.SetLeft(hexagon, radius * 0.25);
        Canvas.SetTop(hexagon, radius * 0.25);
        canvas.Children.Add(hexagon);

        // Center
        var center = new Ellipse { Width = radius * 0.5, Height = radius * 0.5, Fill = new SolidColorBrush(Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF)) };
        Canvas.SetLeft(center, radius * 0.5);
        Canvas.SetTop(center, radius * 0.5);
        canvas.Children.Add(center);

        return canvas;
    }

    private FrameworkElement CreateDiamondShape(double radius)
    {
        // The canvas is 2.5r square with the same 0.25r offset used for the ice shape.
        var canvas = new Canvas { Width = radius * 2.5, Height = radius * 2.5 };

        var diamond = new Polygon();
        var points = new PointCollection();
        // Four points make a rhombus with top (r, 0), right (1.7r, r), bottom (r, 2r) and left
        // (0.3r, r), so it is 1.4r wide and 2r tall.
        points.Add(new Point(radius, 0));
        points.Add(new Point(radius * 1.7, radius));
        points.Add(new Point(radius, radius * 2));
        points.Add(new Point(radius * 0.3, radius));
        diamond.Points = points;

        var grad = new GradientStopCollection();
        grad.Add(new GradientStop(Color.FromRgb(255, 251, 235), 0));
        grad.Add(new GradientStop(Color.FromRgb(251, 191, 36), 0.5));
        grad.Add(new GradientStop(Color.FromRgb(180, 83, 9), 1));
        diamond.Fill = new LinearGradientBrush(grad, new Point(0.3, 0.3), new Point(0.7, 0.7));
        diamond.Stroke = new SolidColorBrush(Color.FromRgb(255, 251, 235));
        diamond.StrokeThickness = 1;
        diamond.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(251, 191, 36) };
        Canvas.SetLeft(diamond, radius * 0.25);
        Canvas.SetTop(diamond, radius * 0.25);
        canvas.Children.Add(diamond);

        var center = new Ellipse { Width = radius * 0.4, Height = radius * 0.4, Fill = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)) };
        Canvas.SetLeft(center, radius * 0.7);
        Canvas.SetTop(center, radius * 0.6);
        canvas.Children.Add(center);

        return canvas;
    }

    private FrameworkElement CreateSpaceshipShape()
    {
        // The 44 by 44 canvas matches the spaceship radius of 22 set in SpawnParticleAt, so its
        // top-left plus 22 is its centre.
        var canvas = new Canvas { Width = 44, Height = 44 };
        // Mouse hit testing ignores the ship, so it does not capture input over the canvas.
        canvas.IsHitTestVisible = false;
        var hull = new Ellipse { Width = 44, Height = 18 };
        var hullGrad = new GradientStopCollection();
        hullGrad.Add(new GradientStop(Color.FromRgb(110, 231, 183), 0));
        hullGrad.Add(new GradientStop(Color.FromRgb(16, 155, 111), 0.6));
        hullGrad.Add(new GradientStop(Color.FromRgb(4, 79, 53), 1));
        hull.Fill = new RadialGradientBrush { GradientStops = hullGrad };
        hull.Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(16, 185, 129) };
        // The hull fills the lower half of the canvas, from y = 22 down to 40.
        Canvas.SetLeft(hull, 0); Canvas.SetTop(hull, 22);

        var wing = new Ellipse { Width = 32, Height = 10 };
        wing.Fill = new LinearGradientBrush(Color.FromRgb(167, 243, 208), Color.FromRgb(52, 211, 153),
            new Point(0, 0), new Point(0, 1));
        Canvas.SetLeft(wing, 6); Canvas.SetTop(wing, 20);

        var cockpit = new Ellipse { Width = 20, Height = 20 };
        var cockpitGrad = new GradientStopCollection();
        cockpitGrad.Add(new GradientStop(Color.FromArgb(0xFF, 0xBA, 0xE6, 0xFD), 0));
        cockpitGrad.Add(new GradientStop(Color.FromArgb(0xFF, 0x38, 0xBD, 0xF8), 0.5));
        cockpitGrad.Add(new GradientStop(Color.FromArgb(0xFF, 0x03, 0x69, 0xA1), 1));
        cockpit.Fill = new RadialGradientBrush { GradientStops = cockpitGrad };
        cockpit.Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.85, Color = Color.FromRgb(56, 189, 248) };
        Canvas.SetLeft(cockpit, 12); Canvas.SetTop(cockpit, 8);

        var light1 = new Ellipse { Width = 5, Height = 5, Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36)), Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(251, 191, 36) } };
        Canvas.SetLeft(light1, 6); Canvas.SetTop(light1, 28);

        var light2 = new Ellipse { Width = 5, Height = 5, Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36)), Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(251, 191, 36) } };
        Canvas.SetLeft(light2, 33); Canvas.SetTop(light2, 28);

        var light3 = new Ellipse { Width = 4, Height = 4, Fill = new SolidColorBrush(Color.FromRgb(52, 211, 153)), Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(52, 211, 153) } };
        Canvas.SetLeft(light3, 20); Canvas.SetTop(light3, 32);

        // The children are added after all positions are set, and later children are drawn on top:
        // lights over cockpit, over wing, over hull.
        canvas.Children.Add(hull);
        canvas.Children.Add(wing);
        canvas.Children.Add(cockpit);
        canvas.Children.Add(light1);
        canvas.Children.Add(light2);
        canvas.Children.Add(light3);
        return canvas;
    }
}
