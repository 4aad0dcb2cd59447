/*
 * Runs the archery mini-game inside the main window. A mouse press and drag aims the bow and
 * previews the shot, and releasing fires an arrow whose velocity comes from the drag vector. A
 * dispatcher tick then advances the countdown, the enemy formation, the flying arrow and the combo
 * timeout until time runs out. The flags _isDragging, _isArrowFlying and _isGameOver are shared
 * between the input handlers and the tick, and they decide which of them may act. EndGame stops
 * the loop, clears the visuals, stores the score and shows the results card; the danger-zone and
 * trail helpers only change how things look.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using Microsoft.AspNetCore.SignalR.Client;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using Ellipse = System.Windows.Shapes.Ellipse;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using System.Windows.Threading;

namespace GalmeLin.APP
{
    public partial class MainWindow
    {
        /// <summary>
        /// Switches the HUD into its low-time state: red timer digits, a pulsing red frame and a
        /// warning sound. Because _isInDangerZone is set first and checked on entry, repeated calls
        /// from every tick do nothing until ExitDangerZone clears the flag.
        /// </summary>
        private void EnterDangerZone()
        {
            if (_isInDangerZone) return;
            _isInDangerZone = true;
            // A failure here is logged as a warning instead of being thrown, so the game loop tick
            // that called this keeps running.
            try
            {
                // Flip the timer digits to red instantly.
                MiniGameTimeText.Foreground = Brush("#EF4444");

                // Lazily build the pulsing red border around the gameplay panel.
                if (_dangerPulseBorder == null && MiniGamePagePanel != null)
                {
                    // The border is built once and then reused by later entries, which only
                    // restart its animation. It starts at opacity zero and ignores hit testing, so
                    // it never takes aiming clicks from the canvas beneath it.
                    _dangerPulseBorder = new Border
                    {
                        BorderBrush = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
                        BorderThickness = new Thickness(5),
                        IsHitTestVisible = false,
                        Opacity = 0,
                        CornerRadius = new CornerRadius(8),
                        Margin = new Thickness(6),
                        Effect = new DropShadowEffect
                        {
                            BlurRadius = 20,
                            ShadowDepth = 0,
                            Opacity = 0.9,
                            Color = Color.FromRgb(0xEF, 0x44, 0x44)
                        }
                    };
                    Panel.SetZIndex(_dangerPulseBorder, 50);
                    // Index 1 puts it after the panel's first child in the child list, and the
                    // ZIndex of 50 draws it above siblings that have a lower ZIndex.
                    MiniGamePagePanel.Children.Insert(1, _dangerPulseBorder);
                }

                if (_dangerPulseBorder != null)
                {
                    // Each half-cycle goes from 0.15 to 0.85 in 450 ms and then reverses, so one
                    // full pulse takes 900 ms. It repeats until ExitDangerZone detaches it.
                    var pulse = new DoubleAnimation(0.15, 0.85, TimeSpan.FromMilliseconds(450))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    _dangerPulseBorder.BeginAnimation(OpacityProperty, pulse);
                }

                GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.Danger);
            }
            catch (Exception ex)
            {
                GalmeLin.APP.Services.AppLogger.Warning($"EnterDangerZone failed: {ex.Message}", source: "GAME");
            }
        }

        /// <summary>
        /// Undoes EnterDangerZone: it restores the amber timer colour and hides the frame, leaving
        /// the border object in place for the next entry.
        /// </summary>
        private void ExitDangerZone()
        {
            // Reset so the next danger-zone transition triggers the entry effects again.
            _isInDangerZone = false;
            try
            {
                if (MiniGameTimeText != null)
                    MiniGameTimeText.Foreground = Brush("#FBBF24");
                if (_dangerPulseBorder != null)
                {
                    // Passing null detaches the running animation. Otherwise the animated value
                    // would keep overriding the local Opacity that is set on the next line.
                    _dangerPulseBorder.BeginAnimation(OpacityProperty, null);
                    _dangerPulseBorder.Opacity = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws one short glowing piece of the arrow trail between two points, and sometimes a
        /// sparkle beside it. Each piece fades out and removes itself, and it is also listed in
        /// _arrowTrail so ClearArrowTrail can drop every live piece at once.
        /// </summary>
        private void AddTrailSegment(Point from, Point to)
        {
            try
            {
                // The segment gets thicker the longer the drag step is. Tiny steps are skipped.
                double dx = to.X - from.X;
                double dy = to.Y - from.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // Steps shorter than one pixel, or with non-finite coordinates, draw nothing. This
                // also keeps dist above zero for the division in the sparkle normal below.
                if (!double.IsFinite(dist) || dist < 1) return;
                // Longer steps draw thicker lines. For example, a 10-pixel step gives 1.5 + 1.8 =
                // 3.3, and any step of about 19.4 pixels or more reaches the 5.0 cap.
                double thickness = Math.Min(5.0, 1.5 + dist * 0.18);

                var segment = new Line
                {
                    X1 = from.X,
                    Y1 = from.Y,
                    X2 = to.X,
                    Y2 = to.Y,
                    Stroke = ArrowTrailBrush,
                    StrokeThickness = thickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false,
                    Opacity = 0.95,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 10,
                        ShadowDepth = 0,
                        Opacity = 0.9,
                        Color = ArrowTrailColor
                    }
                };
                GameCanvas.Children.Add(segment);
                _arrowTrail.Add(segment);

                // Fade-then-delete so the on-screen trail size stays bounded.
                // Cancellation-safe: if ClearArrowTrail already removed us, the
                // Completed handler quietly no-ops.
                var fade = new DoubleAnimation(0.95, 0, TimeSpan.FromMilliseconds(340))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                // When the 340 ms fade ends, the segment takes itself off both the canvas and the
                // list. If ClearArrowTrail removed it first, these removals find nothing to take
                // out.
                fade.Completed += (_, _) =>
                {
                    try
                    {
                        GameCanvas.Children.Remove(segment);
                        _arrowTrail.Remove(segment);
                    }
                    catch { }
                };
                segment.BeginAnimation(OpacityProperty, fade);

                // Occasionally drop a tiny sparkle off the trail for that "magic arrow" feel.
                // Probability gate keeps the pool small even through long sustained drags.
                if (_gameRandom.NextDouble() < 0.35)
                {
                    // (nx, ny) is the unit normal to the step, so the sparkle is pushed sideways
                    // off the line. For example, a step of (3, 4) has dist 5 and the normal (-0.8,
                    // 0.6).
                    double nx = -dy / dist, ny = dx / dist;
                    // The offset along that normal lies between -4 and just under +4 pixels, and
                    // the sparkle diameter lies between 2 and 5 pixels.
                    double spread = (_gameRandom.NextDouble() - 0.5) * 8.0;
                    double sparkleSize = 2.0 + _gameRandom.NextDouble() * 3.0;
                    var sparkle = new Ellipse
                    {
                        Width = sparkleSize,
                        Height = sparkleSize,
                        Fill = Brushes.White,
                        IsHitTestVisible = false,
                        Opacity = 1.0,
                        Effect = new DropShadowEffect
                        {
                            BlurRadius = 6,
                            ShadowDepth = 0,
                            Opacity = 1.0,
                            Color = ArrowTrailColor
                        }
                    };
                    // Subtracting half the size centres the sparkle on the offset point, because
                    // Canvas.Left and Canvas.Top place its top-left corner.
                    Canvas.SetLeft(sparkle, from.X + nx * spread - sparkleSize / 2);
                    Canvas.SetTop(sparkle, from.Y + ny * spread - sparkleSize / 2);
                    // Sparkles are not added to _arrowTrail. Only their own 220 ms fade removes
                    // them, so ClearArrowTrail leaves them on the canvas.
                    GameCanvas.Children.Add(sparkle);

                    var sparkleFade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    sparkleFade.Completed += (_, _) =>
                    {
                        try { GameCanvas.Children.Remove(sparkle); } catch { }
                    };
                    sparkle.BeginAnimation(OpacityProperty, sparkleFade);
                }
            }
            catch
            {
                // Trail is purely cosmetic — never let it crash an interaction.
            }
        }

        /// <summary>
        /// Removes every tracked trail segment from the canvas and empties the list. The fade
        /// handlers of those segments later find nothing left to remove.
        /// </summary>
        private void ClearArrowTrail()
        {
            try
            {
                foreach (var segment in _arrowTrail)
                {
                    GameCanvas.Children.Remove(segment);
                }
                _arrowTrail.Clear();
            }
            catch { }
        }

        // ====================== Game Events ======================

        private void GameCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The handler body runs inside SafeMiniGameAction.
            SafeMiniGameAction(nameof(GameCanvas_MouseDown), () =>
            {
                // Presses are ignored while an arrow is flying or after the game has ended, so
                // only one shot can be aimed at a time.
                if (_isArrowFlying || _isGameOver)
                {
                    return;
                }

                // Points with non-finite coordinates are dropped before they can reach the stored
                // pointer position or the aim maths.
                Point pointerPosition = e.GetPosition(GameCanvas);
                if (!IsFinitePoint(pointerPosition))
                {
                    return;
                }

                _currentMousePos = pointerPosition;
                _isDragging = true;
                // Capturing the mouse keeps MouseMove and MouseUp coming to the canvas even when
                // the pointer leaves it during a drag.
                try { GameCanvas.CaptureMouse(); } catch { }
                try { GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.BowDraw); } catch { }

                // The aim vector runs from the bow to the pointer; its direction is the shot
                // direction and its length is the shot power.
                Vector pendingShot = _currentMousePos - _bowPos;
                if (!IsFiniteVector(pendingShot))
                {
                    return;
                }

                // Longer drags are scaled down along the same direction, so a drag twice the limit
                // becomes exactly MaxDragDistance long.
                if (pendingShot.Length > MaxDragDistance)
                {
                    pendingShot.Normalize();
                    pendingShot *= MaxDragDistance;
                }

                // The preview of the clamped shot is drawn right away on the press, so aiming
                // feedback shows up before the first mouse move.
                UpdateBowVisual(pendingShot);
                DrawTrajectory(pendingShot);
                UpdateAimIndicator(pendingShot);
            });
        }

        /// <summary>
        /// Repeats the same aim steps as the press for each move of an active drag, and stores the
        /// latest pointer position for the release.
        /// </summary>
        private void GameCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            SafeMiniGameAction(nameof(GameCanvas_MouseMove), () =>
            {
                // Moves are ignored unless a drag was started by MouseDown and no arrow is flying.
                if (!_isDragging || _isArrowFlying || _isGameOver)
                {
                    return;
                }

                Point pointerPosition = e.GetPosition(GameCanvas);
                if (!IsFinitePoint(pointerPosition))
                {
                    return;
                }

                _currentMousePos = pointerPosition;

                Vector pendingShot = _currentMousePos - _bowPos;
                if (!IsFiniteVector(pendingShot))
                {
                    return;
                }

                if (pendingShot.Length > MaxDragDistance)
                {
                    pendingShot.Normalize();
                    pendingShot *= MaxDragDistance;
                }

                UpdateBowVisual(pendingShot);
                DrawTrajectory(pendingShot);
                UpdateAimIndicator(pendingShot);
            });
        }

        /// <summary>
        /// Ends the drag and, if the pull was long enough, launches the main arrow. At a 3x combo
        /// with the triple-shot upgrade, it also sends out a cosmetic split arrow.
        /// </summary>
        private void GameCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            SafeMiniGameAction(nameof(GameCanvas_MouseUp), () =>
            {
                if (!_isDragging || _isArrowFlying || _isGameOver)
                {
                    return;
                }

                // Drag state, mouse capture and the preview visuals are cleared before the shot is
                // decided, so a release that is too short still leaves a clean canvas.
                _isDragging = false;
                try { GameCanvas.ReleaseMouseCapture(); } catch { }
                ResetBowVisual();
                ClearTrajectory();
                HideAimIndicator();

                // The shot comes from the last stored pointer position from MouseDown or
                // MouseMove, not from the position in this release event.
                Vector pendingShot = _currentMousePos - _bowPos;
                if (!IsFiniteVector(pendingShot))
                {
                    return;
                }

                // Releases of 10 pixels or less cancel the shot: there is no sound, no arrow and
                // no change to _shotsFired.
                if (pendingShot.Length > 10) // Minimum drag to shoot
                {
                    try { GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.BowRelease); } catch { }
                    try { GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.ArrowFly); } catch { }
                    // Move toward the cursor, not opposite it — compute the aim vector in the
                    // correct direction so the arrow actually intercepts the enemy ahead of it.
                    _arrowVelocity = pendingShot * GetEffectiveArrowSpeedMultiplier();

                    // Gem upgrade: at 3x combo, add a cosmetic split arrow that flies
                    // from the bow position on a slightly offset path.
                    if (_gemUpgTripleShot && _comboCount >= 3)
                    {
                        try
                        {
                            // The split arrow uses 95% of the drag, nudged 1.5 to the left. For
                            // example, a drag of (100, -200) gives (93.5, -190).
                            var splitVel = new Vector(pendingShot.X * 0.95 - 1.5, pendingShot.Y * 0.95);

                            var splitShape = CreateArrowShape();
                            splitShape.RenderTransformOrigin = new Point(0.5, 0);
                            // Atan2 in degrees plus 90, turned about the top centre of the shape.
                            // A shot straight up, (0, -1), gives -90 + 90 = 0, so the shape is not
                            // rotated.
                            double splitAngle = Math.Atan2(splitVel.Y, splitVel.X) * 180 / Math.PI + 90;
                            splitShape.RenderTransform = new RotateTransform(splitAngle);
                            Canvas.SetLeft(splitShape, _bowPos.X - 6);
                            Canvas.SetTop(splitShape, _bowPos.Y);
                            GameCanvas.Children.Add(splitShape);

                            // The split arrow moves 40 times its velocity over two fixed seconds
                            // as a plain animation, separate from the game loop. The Y animation's
                            // Completed handler takes it off the canvas.
                            var splitMoveX = new DoubleAnimation(_bowPos.X - 6, _bowPos.X + splitVel.X * 40, TimeSpan.FromSeconds(2));
                            var splitMoveY = new DoubleAnimation(_bowPos.Y, _bowPos.Y + splitVel.Y * 40, TimeSpan.FromSeconds(2));
                            splitMoveY.Completed += (_, _) => { try { GameCanvas.Children.Remove(splitShape); } catch { } };
                            splitShape.BeginAnimation(Canvas.LeftProperty, splitMoveX);
                            splitShape.BeginAnimation(Canvas.TopProperty, splitMoveY);
                        }
                        catch { }
                    }
                    // The main arrow starts at the bow. Setting _isArrowFlying hands it to
                    // UpdateArrow on each tick and blocks new presses until the flag is cleared.
                    _arrowPos = _bowPos;
                    _isArrowFlying = true;
                    // Only shots that passed the 10-pixel check are counted, and this count is the
                    // divisor for accuracy on the results card.
                    _shotsFired++;

                    // Archer recoil: push the archer canvas backwards on release so the
                    // bow motion FEELS physical.
                    if (_archerCanvas != null)
                    {
                        // Recoil plays only if the archer canvas already has a TranslateTransform.
                        // It moves 10 pixels down over 80 ms and springs back over the same time.
                        var recoil = _archerCanvas.RenderTransform as TranslateTransform;
                        if (recoil != null)
                        {
                            var kick = new DoubleAnimation(0, 10, TimeSpan.FromMilliseconds(80))
                            {
                                AutoReverse = true,
                                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                            };
                            recoil.BeginAnimation(TranslateTransform.YProperty, kick);
                        }
                    }

                    // Remove existing arrow if any - CRITICAL: must remove first
                    if (_arrowShape != null)
                    {
                        // The previous arrow visual is removed before a new one is made, so the
                        // canvas holds no more than one main arrow at a time.
                        try { GameCanvas.Children.Remove(_arrowShape); } catch { }
                        _arrowShape = null;
                    }
                    
                    _arrowShape = CreateArrowShape();
                    if (_arrowShape == null)
                    {
                        return;
                    }
                    _arrowShape.RenderTransformOrigin = new Point(0.5, 0);
                    // The same Atan2-plus-90 rotation as the split arrow, but taken from the real
                    // velocity after the speed multiplier.
                    double angle = Math.Atan2(_arrowVelocity.Y, _arrowVelocity.X) * 180 / Math.PI + 90;
                    // A non-finite angle falls back to 0, so the RotateTransform never gets NaN.
                    if (!double.IsFinite(angle))
                    {
                        angle = 0;
                    }
                    _arrowShape.RenderTransform = new RotateTransform(angle);
                    // The arrow is placed 6 pixels left of the bow point, the same offset the
                    // split arrow uses.
                    Canvas.SetLeft(_arrowShape, _arrowPos.X - 6);
                    Canvas.SetTop(_arrowShape, _arrowPos.Y);
                    
                    GameCanvas.Children.Add(_arrowShape);
                }
            });
        }

        /// <summary>
        /// Runs once per game timer tick. In order, it updates the clock and streak, the danger
        /// visuals, difficulty, wind, enemies and the flying arrow, and then checks the combo
        /// timeout. Any exception is logged so the next tick can still run.
        /// </summary>
        private void GameLoop_Tick(object? sender, EventArgs e)
        {
            try
            {
                if (!_isGameRunning || _isGameOver) return;

                // Elapsed seconds are cut down to whole numbers. For example, a 60-second limit
                // after 12.7 s gives 60 - 12 = 48 seconds left.
                int timeLeft = _timeLimitSeconds - (int)_gameStopwatch.Elapsed.TotalSeconds;
                // The return after EndGame keeps the rest of the tick from touching state that
                // EndGame has just torn down.
                if (timeLeft <= 0)
                {
                    MiniGameTimeText.Text = "0";
                    EndGame();
                    return;
                }

                // Reset streak after 2.5s gap
                if (_killStreakCount > 0 && (DateTime.UtcNow - _killStreakLastTime).TotalSeconds > 2.5)
                {
                    // Both streak counters are reset together, so a new streak starts from zero.
                    _killStreakCount = 0;
                    _lastKillStreakShown = 0;
                }

                MiniGameTimeText.Text = timeLeft.ToString();

                // |sin(8t)| repeats about every 0.39 s, so the timer swells between 1.0x and 1.3x
                // scale about two and a half times per second. It uses the local clock, not the
                // game stopwatch.
                if (timeLeft <= DangerZoneSeconds)
                {
                    // Add urgent scale pulse animation when time is low
                    double scale = 1.0 + 0.3 * Math.Abs(Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds * 8));
                    // The existing ScaleTransform is reused. A new one is set, centred on the
                    // text, only when the current RenderTransform is not a ScaleTransform.
                    var scaleTransform = MiniGameTimeText.RenderTransform as System.Windows.Media.ScaleTransform;
                    if (scaleTransform == null)
                    {
                        scaleTransform = new System.Windows.Media.ScaleTransform(scale, scale);
                        MiniGameTimeText.RenderTransform = scaleTransform;
                        MiniGameTimeText.RenderTransformOrigin = new Point(0.5, 0.5);
                    }
                    scaleTransform.ScaleX = scale;
                    scaleTransform.ScaleY = scale;
                }
                else
                {
                    // Outside the danger window the scale is reset to 1 but the transform object
                    // is kept, so the next danger phase reuses it.
                    var scaleTransform = MiniGameTimeText.RenderTransform as System.Windows.Media.ScaleTransform;
                    if (scaleTransform != null)
                    {
                        scaleTransform.ScaleX = 1.0;
                        scaleTransform.ScaleY = 1.0;
                    }
                }

                // Danger zone: flip everything to red. _isInDangerZone is sticky so
                // pulse / red render only happens once per transition.
                if (timeLeft <= DangerZoneSeconds && !_isInDangerZone)
                {
                    EnterDangerZone();
                }

                // Progressive difficulty: speed up enemies every 1000 points
                UpdateDifficultyIfNeeded();

                // Wind is updated before the enemies and the arrow, so both work with this tick's
                // wind state.
                UpdateWind();
                UpdateParticles();

                if (_isArrowFlying)
                {
                    UpdateArrow();
                }

                // Combo timeout check
                if (_comboCount > 0 && (DateTime.UtcNow - _lastHitTime).TotalMilliseconds > GetEffectiveComboTimeoutMs())
                {
                    // A combo left idle past the timeout is handed to BreakCombo, which may use up
                    // armor instead of resetting the count.
                    BreakCombo();
                }
            }
            catch (Exception ex)
            {
                GalmeLin.APP.Services.AppLogger.Warning($"GameLoop error (recoverable): {ex.Message}", source: "GAME");
            }
        }

        /// <summary>Increase game speed based on score milestones</summary>
        private void UpdateDifficultyIfNeeded()
        {
            // Integer division sets the level. For example, 2499 points gives milestone 2, a speed
            // multiplier of 1.3 and a cap of 26 enemies.
            int milestone = _currentScore / 1000; // Every 1000 points
            // Values are recalculated only when the milestone changes. Speed reaches its 2.5 cap
            // at milestone 10, and the enemy cap reaches 40 at milestone 7 (20 + 21 = 41 is
            // clamped to 40).
            if (milestone == _lastDifficultyLevel) return;
            _lastDifficultyLevel = milestone;
            _difficultySpeedMultiplier = Math.Min(2.5, 1.0 + milestone * 0.15);
            _maxParticles = Math.Min(40, 20 + milestone * 3);
        }

        /// <summary>Break combo, using armor if available</summary>
        private void BreakCombo()
        {
            // One armor point absorbs one break, and resetting _lastHitTime gives the combo a full
            // new timeout window before the next check.
            if (_comboArmor > 0)
            {
                _comboArmor--;
                _lastHitTime = DateTime.UtcNow; // Reset timer with armor
            }
            else
            {
                _comboCount = 0;
            }
            UpdateComboDisplay();
        }

        /// <summary>Update combo display with armor indicator</summary>
        private void UpdateComboDisplay()
        {
            string armorSuffix = _comboArmor > 0 ? " 🛡" : "";
            // The count is shown as at least x1, so a broken combo reads x1 rather than x0.
            MiniGameComboText.Text = $"x{Math.Max(1, _comboCount)}" + armorSuffix;
            // Colour priority: red at 3 or more outranks the armor blue, which outranks the
            // default orange.
            if (_comboCount >= 3)
                MiniGameComboText.Foreground = Brush("#EF4444"); // Red for high combo
            else if (_comboArmor > 0)
                MiniGameComboText.Foreground = Brush("#38BDF8"); // Blue when armored
            else
                MiniGameComboText.Foreground = Brush("#F97316");

            // Fire effect and elastic pop for high combo
            if (_comboCount >= 5)
            {
                // A new glow effect is created on every update while the combo is 5 or more, and
                // it is cleared as soon as the combo falls below 5.
                MiniGameComboText.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = Color.FromRgb(0xFF, 0x6B, 0x1F)
                };
            }
            else
            {
                MiniGameComboText.Effect = null;
            }

            // Elastic scale pop on combo increase
            if (_comboCount >= 5)
            {
                // The existing ScaleTransform is reused. A new one is set, centred on the text,
                // only when the current RenderTransform is not a ScaleTransform.
                var st = MiniGameComboText.RenderTransform as System.Windows.Media.ScaleTransform;
                if (st == null)
                {
                    st = new System.Windows.Media.ScaleTransform(1.0, 1.0);
                    MiniGameComboText.RenderTransform = st;
                    MiniGameComboText.RenderTransformOrigin = new Point(0.5, 0.5);
                }
                // The pop goes from 1.0 to 1.3 and back over 240 ms. It plays on every display
                // update at 5 or more, including an update after armor absorbs a break.
                var popX = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.3, TimeSpan.FromMilliseconds(120))
                {
                    AutoReverse = true
                };
                var popY = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.3, TimeSpan.FromMilliseconds(120))
                {
                    AutoReverse = true
                };
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, popX);
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, popY);
            }
        }

        /// <summary>
        /// The state flags are cleared first, so the mouse handlers and any tick already queued
        /// ignore input from this point. The timer is then stopped and unhooked before the visuals
        /// are torn down and the score is stored.
        /// </summary>
        private void EndGame()
        {
            _isGameOver = true;
            _isGameRunning = false;
            _isArrowFlying = false;
            _isDragging = false;
            try { GameCanvas.ReleaseMouseCapture(); } catch { }
            _gameStopwatch.Stop();
            if (_gameTimer != null)
            {
                _gameTimer.Stop();
                // Detaching Tick and dropping the timer means this timer can no longer call
                // GameLoop_Tick.
                _gameTimer.Tick -= GameLoop_Tick;
                _gameTimer = null;
            }
            if (_arrowShape != null)
            {
                try { GameCanvas.Children.Remove(_arrowShape); } catch { }
                _arrowShape = null;
            }
            ExitDangerZone();
            StopWind();
            ClearTrajectory();
            HideAimIndicator();

            // Only a strictly higher score counts as a record, so equalling the high score plays
            // the game-over sound.
            if (_currentScore > _highScore)
            {
                _highScore = _currentScore;
                _isNewRecord = true;
                SaveHighScore();
            }
            // The high-score label is refreshed whether or not a record was set.
            MiniGameHighScoreText.Text = _highScore.ToString();
            if (_isNewRecord)
                GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.NewRecord);
            else
                GalmeLin.APP.Services.GameSoundService.Play(GalmeLin.APP.Services.GameSoundType.GameOver);

            // Gold reward for this run
            AwardGoldFromRun();

            // Submit to Online Leaderboard
            AddLeaderboardEntry(_currentScore, _isNewRecord);

            // Show the "GAME OVER" card.
            ShowEndGameScreen();
        }

        /// <summary>
        /// Beautiful end-game modal with fade-in entrance
        /// and per-stat display.
        /// </summary>
        private void ShowEndGameScreen()
        {
            // Fills the results card with the score, the record line and the run statistics, then
            // fades the card in while the gameplay behind it dims.
            EndGameScoreText.Text = _currentScore.ToString();
            if (_isNewRecord)
            {
                EndGameRecordText.Text = "🎉 رکورد جدید!";
                EndGameRecordText.Foreground = Brush("#10B981");
            }
            else
            {
                EndGameRecordText.Text = $"رکورد شما: {_highScore}";
                EndGameRecordText.Foreground = Brush("#94A3B8");
            }

            // Build stats block.
            double accuracy = _shotsFired == 0 ? 0 : _shotsHit * 100.0 / _shotsFired;
            // Accuracy is hits over shots as a percentage with one decimal. For example, 8 hits
            // from 12 shots shows 66.7%; with zero shots it shows 0 instead of dividing by zero.
            EndGameStatsText.Text =
                $"🎯 تعداد شلیک: {_shotsFired}\n" +
                $"💥 برخورد: {_shotsHit}\n" +
                $"📊 دقت: {accuracy:0.0}%\n" +
                $"🔥 حداکثر کمبو: x{_maxCombo}\n" +
                $"⚡ کریتیکال: {_criticalHits}";

            // The overlay is made visible at opacity zero, so the fade below starts from fully
            // transparent.
            EndGameOverlay.Visibility = Visibility.Visible;
            EndGameOverlay.Opacity = 0;

            // Dim the gameplay behind the modal.
            if (GameCanvas is not null)
            {
                // The animation holds its end value; StartMiniGame removes it for the next round.
                var dim = new DoubleAnimation(1.0, 0.3, TimeSpan.FromMilliseconds(500))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                // The canvas dims to 30% over 500 ms.
                GameCanvas.BeginAnimation(OpacityProperty, dim);
            }

            // Entrance animation on the card itself.
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600))
            {
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // The card waits 200 ms and then fades in over 600 ms. The stats wait 500 ms and fade
            // in over another 500 ms, so they appear after the card is mostly visible.
            EndGameOverlay.BeginAnimation(OpacityProperty, fade);

            if (EndGameStatsText is not null)
            {
                EndGameStatsText.Opacity = 0;
                var statsFade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500))
                {
                    BeginTime = TimeSpan.FromMilliseconds(500),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                EndGameStatsText.BeginAnimation(OpacityProperty, statsFade);
            }
        }

        /// <summary>
        /// Hides the results card, then starts a new round through StartMiniGame.
        /// </summary>
        private void EndGameRestartButton_Click(object sender, RoutedEventArgs e)
        {
            EndGameOverlay.Visibility = Visibility.Collapsed;
            StartMiniGame();
        }

        /// <summary>
        /// Moves the enemy formation one step, handles enemies that reach the bottom, and spawns
        /// new formations on a timer. Slow motion, freeze-frame and difficulty all feed one
        /// timeScale factor.
        /// </summary>
        private void UpdateParticles()
        {
            try
            {
                if (GameCanvas == null)
                {
                    return;
                }

                double width = GameCanvas.ActualWidth;
                double height = GameCanvas.ActualHeight;

                // Nothing happens before the canvas has a layout size, because the edge and bottom
                // checks depend on it.
                if (width <= 0 || height <= 0)
                {
                    return;
                }

                // --- Slow-motion decays automatically once the timer expires ---
                double timeScale = 1.0;
                // Slow motion runs at 0.30 until _slowMotionEndTime and is switched off on the
                // first tick after that. An active freeze-frame then replaces the factor with 0.02
                // instead of multiplying it, and the difficulty multiplier applies on top of
                // either.
                if (_isSlowMotion)
                {
                    if (DateTime.UtcNow > _slowMotionEndTime)
                        _isSlowMotion = false;
                    else
                        timeScale = 0.30;
                }

                // --- Freeze-frame on critical hits (simulates impact) -- use almost-zero so formation doesn't bounce back ---
                if (DateTime.UtcNow < _freezeFrameUntil)
                    timeScale = 0.02;

                // Apply progressive difficulty
                timeScale *= _difficultySpeedMultiplier;

                // Ladder formation: all go together, zigzag when hitting left/right edge
                bool hitEdge = false;
                // The edge test uses positions from before this tick's move. One enemy at or
                // beyond 20 or width - 30 is enough to reverse the whole formation.
                foreach (var p in _gameParticles)
                {
                    double left = Canvas.GetLeft(p.Shape);
                    if (double.IsNaN(left)) continue;
                    if (left <= 20 || left >= width - 30)
                    {
                        hitEdge = true;
                        break;
                    }
                }
                if (hitEdge)
                {
                    _formationDirection *= -1;
                }

                // The step is a fixed 0.016 s, whatever the real timer interval is. For example,
                // slow motion at difficulty 1.3 moves each enemy 0.39 times its normal distance
                // per tick.
                double dt = 0.016; // 60 FPS
                // Walking backwards lets RemoveAt drop an enemy without skipping the one after it.
                for (int i = _gameParticles.Count - 1; i >= 0; i--)
                {
                    var p = _gameParticles[i];
                    double left = Canvas.GetLeft(p.Shape);
                    double top = Canvas.GetTop(p.Shape);
                    if (double.IsNaN(left) || double.IsNaN(top)) continue;

                    // Horizontal zigzag, slow downward descend (slow motion gives time to react)
                    left += _formationDirection * FormationHorizontalSpeed * timeScale * dt;
                    top += FormationDescendSpeed * timeScale * dt;
                    // Clamping to the same band that the edge test uses makes an enemy pushed onto
                    // the edge reverse the formation on the next tick.
                    left = Math.Max(20, Math.Min(width - 30, left));

                    // Remove if reached bottom (miss!)
                    if (top >= height - 80)
                    {
                        // An enemy that reaches height - 80 is a miss: it is removed, the combo
                        // breaks or loses armor, and a survival miss is recorded.
                        _gameParticles.RemoveAt(i);
                        try { GameCanvas.Children.Remove(p.Shape); } catch { }
                        BreakCombo();
                        RecordSurvivalMiss();
                    }
                    else
                    {
                        Canvas.SetLeft(p.Shape, left);
                        Canvas.SetTop(p.Shape, top);

                        // Spaceship rotation
                        if (p.Type == ParticleType.Spaceship)
                        {
                            var rot = p.Shape.RenderTransform as System.Windows.Media.RotateTransform;
                            if (rot != null)
                            {
                                // Rotation grows by RotationSpeed times timeScale per tick,
                                // without the 0.016 step, so it follows slow motion but not the
                                // frame time.
                                p.CurrentRotation += p.RotationSpeed * timeScale;
                                rot.Angle = p.CurrentRotation;
                            }
                        }

                        // Spawn trail particles for spaceships and occasionally for missiles
                        if (p.Type == ParticleType.Spaceship || _gameRandom.NextDouble() < 0.15)
                        {
                            // Trails are drawn only for enemies whose shape is an Ellipse.
                            // Spaceships get one on every tick, and other enemies on about 15% of
                            // ticks.
                            if (p.Shape is Ellipse e)
                            {
                                AddParticleTrail(e, p.Type);
                            }
                        }
                    }
                }

                // Spawn new formation every 4 seconds (slower now, enemies descend slower)
                if ((DateTime.UtcNow - _lastFormationSpawn).TotalSeconds > FormationSpawnIntervalSec && _gameParticles.Count < _maxParticles)
                {
                    // A formation spawns only when both the interval has passed and the enemy
                    // count is under _maxParticles. The timestamp is reset only after a spawn, so
                    // a full board spawns again on the first tick with room.
                    SpawnFormation();
                    _lastFormationSpawn = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                GalmeLin.APP.Services.AppLogger.Warning($"UpdateParticles failed: {ex.Message}", source: "GAME");
            }
        }
    }
}
