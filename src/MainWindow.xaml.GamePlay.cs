/*
 * Handles a successful hit on a particle. OnParticleHit advances the combo and hit statistics,
 * then scores the hit as a base value for the particle type times the combo, doubled on a random
 * critical. It then drives the feedback (score and combo display, achievements, screen shake,
 * shockwave, damage number, sounds) and finally the effects for each type. Bombs set off the area
 * blast, ice starts slow motion, every non-bomb hit leaves a stuck arrow, and spaceships get the
 * green and gold CreateUfoExplosion burst instead of the usual death particles.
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
        private void OnParticleHit(GameParticle particle, Point pos)
        {
            _comboCount++;
            CheckKillStreak();

            // The first hit of a new chain resets _lastMilestoneShown, so the banners for combos
            // 5, 10, 20, 30 and 50 can show again.
            if (_comboCount == 1) _lastMilestoneShown = 0;
            if (_comboCount == 5 || _comboCount == 10 || _comboCount == 20 || _comboCount == 30 || _comboCount == 50)
                ShowMilestoneBanner(_comboCount);

            _shotsHit++;
            _lastHitTime = DateTime.UtcNow;

            if (_comboCount > _maxCombo) _maxCombo = _comboCount;

            // Every fifth combo hit adds one armor, capped at 3. Starting from zero, combos 5, 10
            // and 15 raise it to 3, and combo 20 leaves it at 3.
            if (_comboCount > 0 && _comboCount % 5 == 0)
            {
                _comboArmor = Math.Min(_comboArmor + 1, 3);
            }

            int baseScore = particle.Type switch
            {
                ParticleType.Spaceship => 100,
                ParticleType.Golden => 50,
                ParticleType.Bomb => 30,
                _ => 10
            };

            // The combo multiplies the base score: a golden particle at combo 4 earns 50 * 4 =
            // 200, or 400 if critical. GetEffectiveScore is applied only when adding to the total,
            // so SpawnDamageNumber receives the value from before that call.
            int earned = baseScore * _comboCount;

            // A single random draw decides whether the hit is critical, and a critical also sets
            // an 80 ms freeze-frame deadline.
            var isCritical = _gameRandom.NextDouble() < GetEffectiveCriticalChance();
            if (isCritical)
            {
                _freezeFrameUntil = DateTime.UtcNow.AddMilliseconds(80);
            }
            if (isCritical)
            {
                earned *= 2;
                _criticalHits++;
                ShowCriticalText(pos);
            }

            _currentScore += GetEffectiveScore(earned);

            // The record celebration fires at most once, guarded by _recordCelebrated, and only
            // when an earlier high score above 0 exists and is now beaten.
            if (!_recordCelebrated && _highScore > 0 && _currentScore > _highScore)
            {
                _recordCelebrated = true;
                TriggerRecordCelebration();
            }

            UpdateScoreDisplay();
            UpdateComboDisplay();

            if (particle.Type == ParticleType.Golden) _goldenKillsCount++;
            if (particle.Type == ParticleType.Spaceship) _ufoKillsCount++;
            CheckAchievementsOnHit(particle.Type, isCritical);

            // Critical hits shake by 12 px; golden, spaceship or combo 3+ hits by 8 px; all other
            // hits by 3 px.
            double shakeIntensity = isCritical ? 12
                : particle.Type == ParticleType.Golden || particle.Type == ParticleType.Spaceship || _comboCount >= 3 ? 8
                : 3;
            ShakeScreen(shakeIntensity);

            SpawnShockwave(pos, particle.Type, isCritical);

            // Floating damage number
            SpawnDamageNumber(pos, earned, isCritical);

            // Critical slow-motion
            if (isCritical) TriggerCriticalSlowMo();

            // Sound effects
            switch (particle.Type)
            {
                // Spaceships share the golden hit sound. Bomb and ice play nothing here because
                // TriggerBombExplosion and TriggerIceSlowMotion play their own sounds.
                case ParticleType.Spaceship:
                    GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.HitGolden);
                    break;
                case ParticleType.Golden:
                    GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.HitGolden);
                    break;
                case ParticleType.Bomb:
                    break; // plays its own sound below
                case ParticleType.Ice:
                    break; // plays its own sound below
                default:
                    GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.HitNormal);
                    break;
            }
            if (isCritical) GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.Critical);
            if (_comboCount == 3 || _comboCount == 5 || _comboCount == 10)
                GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.Combo);

            // Special effects after score
            if (particle.Type == ParticleType.Bomb)
            {
                TriggerBombExplosion(pos);
            }
            if (particle.Type == ParticleType.Ice)
            {
                TriggerIceSlowMotion();
            }
            if (particle.Type != ParticleType.Bomb)
            {
                // Stick visible arrow at impact point
                double angle = Math.Atan2(_arrowVelocity.Y, _arrowVelocity.X) * 180 / Math.PI + 90;
                // The arrow graphic points up, so 90 degrees is added to the direction of the
                // velocity. For example, velocity (1, 0) gives 0 + 90 = 90, which turns the arrow
                // clockwise to face right. The check skips sticking the arrow when the angle comes
                // out NaN because a velocity component is NaN.
                if (double.IsFinite(angle))
                {
                    StickArrowOnHit(pos, angle);
                }
            }

            // Spaceships get their own burst; every other type, bombs included, gets the regular
            // death particles.
            if (particle.Type == ParticleType.Spaceship)
            {
                CreateUfoExplosion(pos);
            }
            else
            {
                CreateDeathParticles(pos, particle.Type, isCritical);
            }
        }

        /// <summary>
        /// Sends 16 glowing sparks outward in 22.5 degree steps (pi / 8), alternating green and
        /// gold. Each travels a random 40 to 80 px over 500 ms and is removed from the canvas when
        /// its fade ends.
        /// </summary>
        private void CreateUfoExplosion(Point center)
        {
            for (int i = 0; i < 16; i++)
            {
                var spark = new Ellipse
                {
                    Width = 5, Height = 5
                };
                spark.Fill = i % 2 == 0 ? new SolidColorBrush(Color.FromRgb(52, 211, 153)) : Brushes.Gold;
                spark.IsHitTestVisible = false;
                spark.Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(52, 211, 153) };
                Canvas.SetLeft(spark, center.X);
                Canvas.SetTop(spark, center.Y);
                GameCanvas.Children.Add(spark);

                double angle = (Math.PI / 8) * i;
                double distance = 40 + _gameRandom.NextDouble() * 40;
                double targetX = center.X + Math.Cos(angle) * distance;
                double targetY = center.Y + Math.Sin(angle) * distance;

                var duration = TimeSpan.FromMilliseconds(500);
                var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
                var xAnim = new DoubleAnimation(center.X, targetX, duration) { EasingFunction = easing };
                var yAnim = new DoubleAnimation(center.Y, targetY, duration) { EasingFunction = easing };
                var opacityAnim = new DoubleAnimation(1, 0, duration) { EasingFunction = easing };

                opacityAnim.Completed += (_, _) =>
                {
                    try { GameCanvas.Children.Remove(spark); } catch { }
                };

                spark.BeginAnimation(Canvas.LeftProperty, xAnim);
                spark.BeginAnimation(Canvas.TopProperty, yAnim);
                spark.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            }
        }

        /// <summary>Shows a floating "CRITICAL" text above the hit point.</summary>
        private void ShowCriticalText(Point pos)
        {
            // Any exception while building or animating the label is swallowed, so a failed effect
            // never interrupts the hit handling.
            try
            {
                var text = new TextBlock
                {
                    Text = "⚡ CRITICAL!",
                    FontSize = 22, FontWeight = FontWeights.Black,
                    FontFamily = new FontFamily("Segoe UI"),
                    Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                    IsHitTestVisible = false,
                    Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Opacity = 1, Color = Color.FromRgb(251, 191, 36) }
                };
                // The label is shifted 45 px left and 10 px up to sit roughly over the hit. It
                // then floats up 60 px while fading over 750 ms, and the fade's Completed handler
                // removes it.
                Canvas.SetLeft(text, pos.X - 45);
                Canvas.SetTop(text, pos.Y - 10);
                GameCanvas.Children.Add(text);

                var floatAnim = new DoubleAnimation(pos.Y - 10, pos.Y - 70, TimeSpan.FromMilliseconds(750))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                var fadeAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(750))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                fadeAnim.Completed += (_, _) => { try { GameCanvas.Children.Remove(text); } catch { } };
                text.BeginAnimation(Canvas.TopProperty, floatAnim);
                text.BeginAnimation(UIElement.OpacityProperty, fadeAnim);

                // Scale pop
                var scale = new ScaleTransform(0.6, 0.6);
                text.RenderTransform = scale;
                text.RenderTransformOrigin = new Point(0.5, 0.5);
                // The pop grows from 0.6 to 1.15 in 200 ms and auto-reverses, so after 400 ms the
                // scale is back at 0.6 while the label keeps fading. One animation instance drives
                // both axes, so they stay equal.
                var scaleAnim = new DoubleAnimation(0.6, 1.15, TimeSpan.FromMilliseconds(200))
                { AutoReverse = true, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
            }
            catch { }
        }
    }
}
