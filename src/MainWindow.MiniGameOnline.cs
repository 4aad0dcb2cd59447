/*
 * Runs the client side of a two-player online archery mini game inside the main window.
 * EnterOnlineMiniGameAsync reconnects the network client if needed, resets score and arrow fields
 * and builds a slot-aware HUD, then defers bow creation, the switch to online mouse handlers,
 * event subscription and StartOnlineGameLoop until layout has run. The local player aims by
 * dragging away from their bow, and on release the capped drag becomes a velocity that both
 * launches a local arrow and is sent to the server. Server events for particles, enemy shots,
 * scores and game over are queued onto the UI thread before they touch the canvas or score fields.
 * ExitOnlineMiniGame undoes all of this: it sets the flags, stops the timer and input,
 * unsubscribes, clears the canvas and fields, shows the offline HUD again and disposes the client
 * on a background task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class MainWindow
    {
        // ═══════════════════════════════════════════════════════
        //  Online multiplayer MiniGame
        // ═══════════════════════════════════════════════════════

        // ═══════════════════════════════════════════════════════
        //  PUBLIC ENTRY POINT
        // ═══════════════════════════════════════════════════════

        public async Task EnterOnlineMiniGameAsync(MiniGameNetworkClient client, MgGameStartInfo info)
        {
            // Every failure while entering is logged and shown in a message box; nothing is
            // rethrown to the caller.
            try
            {
                StopMiniGame();      // stop offline
                // The client is stored before the reconnect attempt, so a failed reconnect has to
                // clear it again.
                _onlineClient = client;
                
                // Reconnect if disconnected
                if (!client.IsConnected)
                {
                    AppLogger.Warning("[ONLINE] Client disconnected — reconnecting...", "GAME");
                    try
                    {
                        // Only a client that reports itself disconnected is reconnected; a
                        // connected client is used as is.
                        await client.ConnectAsync();
                        AppLogger.Info("[ONLINE] Reconnected successfully", "GAME");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error($"[ONLINE] Reconnect failed: {ex.Message}", "GAME", ex);
                        MessageBox.Show($"خطا در اتصال به سرور: {ex.Message}", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                        // Returning here leaves _isOnlineMode unset and the offline game already
                        // stopped, with no online state built.
                        _onlineClient = null;
                        return;
                    }
                }
                
                _isOnlineMode = true;
                // When the client has no Me record the player is treated as slot 1, which also
                // picks the colors, bow side and HUD mapping below.
                _mySlot = client.Me?.Slot ?? 1;

                // Color assignment based on my slot
                _myColor    = _mySlot == 1 ? "#FBBF24" : "#38BDF8";
                // The two colors are swapped between slots, so each client draws itself and its
                // opponent in opposite colors, and both clients show slot 1 in the same color.
                _enemyColor = _mySlot == 1 ? "#38BDF8" : "#FBBF24";

                // Log Me status
                if (client.Me == null)
                {
                    AppLogger.Error($"[ONLINE] ❌ Me is NULL — defaulting to slot 1 (BUG!)", "GAME");
                }
                else
                {
                    AppLogger.Info($"[ONLINE] ✅ Me detected: slot={client.Me.Slot}, userId={client.Me.UserId}", "GAME");
                }

                // Reset
                _onlineDurationSec = info.DurationSeconds;
                _onlineStartTime   = DateTime.UtcNow;
                _onlineGameOver    = false;
                // The chained assignment sets all four score and combo fields to 0.
                _myScore = _enemyScore = _myCombo = _enemyCombo = 0;

                // show/hide pages
                if (HomePagePanel   != null) HomePagePanel.Visibility   = Visibility.Collapsed;
                if (GamesPagePanel  != null) GamesPagePanel.Visibility  = Visibility.Collapsed;
                if (MiniGamePagePanel != null) MiniGamePagePanel.Visibility = Visibility.Visible;

                // Clearing the canvas drops every leftover child, including offline visuals, so
                // the HUD and bows added afterwards are the only children at the start.
                GameCanvas.Children.Clear();
                _onlineParticles.Clear();
                _onlineTrajectory = null;
                _myOnlineArrow = null;
                _enemyOnlineArrow = null;
                _myOnlineArrowFlying = false;
                _enemyOnlineArrowFlying = false;

                // HUD
                CreateOnlineHud(info);

                // Defer bow/input setup until canvas is properly measured by WPF
                Dispatcher.InvokeAsync(() =>
                {
                    // Running at Loaded priority lets WPF measure GameCanvas first;
                    // CreateOnlineBows reads ActualWidth and ActualHeight to place the bows.
                    CreateOnlineBows();
                    AttachOnlineInput();
                    SubscribeOnlineEvents();
                    // This lambda is not awaited, so the method returns and logs below before the
                    // bows, input and event handlers exist.
                    StartOnlineGameLoop();
                }, System.Windows.Threading.DispatcherPriority.Loaded);

                // The opponent name is picked from the other slot: slot 1 shows Player2's username
                // and slot 2 shows Player1's.
                AppLogger.Info($"[ONLINE] Entered. MySlot={_mySlot}, Opponent={(_mySlot == 1 ? info.Player2.Username : info.Player1.Username)}", "GAME");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[ONLINE] Enter failed: {ex.Message}", "GAME", ex);
                MessageBox.Show($"خطا در شروع بازی آنلاین: {ex.Message}", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Safe to call more than once: every field it touches is null-checked or simply reset, and
        /// removing event handlers that are not attached does nothing.
        /// </summary>
        public void ExitOnlineMiniGame()
        {
            try
            {
                // Immediately kill game state to prevent zombie callbacks from firing
                _isOnlineMode = false;
                // The flags are changed first so the mouse handlers, which check _onlineGameOver,
                // ignore input arriving during teardown.
                _onlineGameOver = true;
                _onlineTimer?.Stop();
                _onlineTimer = null;
                DetachOnlineInput();

                // Unsubscribe events
                if (_onlineClient != null)
                {
                    // The client is taken out of _onlineClient only after these handlers are
                    // removed, so the same instance that was subscribed is unsubscribed.
                    _onlineClient.OnParticleSpawn -= HandleOnlineParticleSpawn;
                    _onlineClient.OnParticleDespawn -= HandleOnlineParticleDespawn;
                    _onlineClient.OnScoreUpdate -= HandleOnlineScoreUpdate;
                    _onlineClient.OnEnemyShot -= HandleOnlineEnemyShot;
                    _onlineClient.OnGameOver -= HandleOnlineGameOver;
                }
                // The local copy keeps the client reachable for disposal after the field is
                // cleared, so later code reading _onlineClient sees null at once.
                var clientToDispose = _onlineClient;
                _onlineClient = null;

                GameCanvas.Children.Clear();
                _onlineParticles.Clear();
                _myOnlineArrow = null;
                _enemyOnlineArrow = null;
                _myOnlineArrowFlying = false;
                _enemyOnlineArrowFlying = false;
                _myOnlineBowCanvas = null;
                _enemyOnlineBowCanvas = null;
                _onlineTimerText = null;
                _onlineMyScoreText = null;
                // Nulling the HUD and bow references makes the score handler and trajectory code
                // skip their updates if they run after exit.
                _onlineEnemyScoreText = null;

                // Restore offline HUD if it was hidden
                if (_offlineHudBorderCached != null)
                    _offlineHudBorderCached.Visibility = Visibility.Visible;

                // Disconnect SignalR asynchronously (don't block UI thread)
                if (clientToDispose != null)
                {
                    _ = Task.Run(async () =>
                    {
                        // Disposal runs on a thread-pool task and any exception from it is
                        // discarded, so exit never waits on or fails because of the network.
                        try { await clientToDispose.DisposeAsync(); } catch { }
                    });
                }

                AppLogger.Info("[ONLINE] Exited", "GAME");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[ONLINE] Exit failed: {ex.Message}", "GAME", ex);
            }
        }

        // ═══════════════════════════════════════════════════════
        //  HUD (top center)
        // ═══════════════════════════════════════════════════════

        private void CreateOnlineHud(MgGameStartInfo info)
        {
            try
            {
                // Hide offline HUD — store reference for restoration later
                _offlineHudBorderCached = FindOfflineHudBorder();
                // The offline HUD is hidden rather than removed; the cached reference is what
                // ExitOnlineMiniGame uses to show it again.
                if (_offlineHudBorderCached != null) _offlineHudBorderCached.Visibility = Visibility.Collapsed;

                var border = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x16, 0x11, 0x24)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x8B, 0x5C, 0xF6)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(20),
                    Padding = new Thickness(20, 10, 20, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 10, 0, 0),
                    IsHitTestVisible = false
                };
                // Z-index 100 keeps the HUD above the bows (z 5) and other canvas children, and
                // IsHitTestVisible false lets mouse presses pass through it to the canvas.
                Panel.SetZIndex(border, 100);

                // With right-to-left flow the first child added appears rightmost, so slot 1's
                // half is on the right and slot 2's half on the left.
                var stack = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.RightToLeft };

                // Slot 1's half (displayed right since RTL)
                string slot1Name = _mySlot == 1 ? "تو" : info.Player1.Username;
                string slot1Color  = _mySlot == 1 ? _myColor : _enemyColor;
                stack.Children.Add(new TextBlock { Text = $"🏹 {slot1Name}: ", FontSize = 14, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(slot1Color)), VerticalAlignment = VerticalAlignment.Center });
                var slot1ScoreText = new TextBlock { Text = "0", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(slot1Color)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 15, 0) };
                stack.Children.Add(slot1ScoreText);

                stack.Children.Add(new Border { Width = 1, Background = new SolidColorBrush(Color.FromRgb(0x3D, 0x2E, 0x5F)), Margin = new Thickness(15, 0, 15, 0) });

                // Timer
                stack.Children.Add(new TextBlock { Text = "⏱ ", FontSize = 16, Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)), VerticalAlignment = VerticalAlignment.Center });
                // The timer starts at the full duration given by the server start info.
                _onlineTimerText = new TextBlock { Text = _onlineDurationSec.ToString(), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 15, 0) };
                stack.Children.Add(_onlineTimerText);

                stack.Children.Add(new Border { Width = 1, Background = new SolidColorBrush(Color.FromRgb(0x3D, 0x2E, 0x5F)), Margin = new Thickness(15, 0, 15, 0) });

                // Slot 2's half
                string slot2Name = _mySlot == 2 ? "تو" : info.Player2.Username;
                string slot2Color  = _mySlot == 2 ? _myColor : _enemyColor;
                // Slot 2's score is added before its name so that, under right-to-left flow, the
                // score sits next to the timer just as slot 1's score does.
                var slot2ScoreText = new TextBlock { Text = "0", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(slot2Color)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 15, 0) };
                stack.Children.Add(slot2ScoreText);
                stack.Children.Add(new TextBlock { Text = $"🏹 {slot2Name}", FontSize = 14, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(slot2Color)), VerticalAlignment = VerticalAlignment.Center });

                // Assign TextBlock references correctly
                _onlineMyScoreText = _mySlot == 1 ? slot1ScoreText : slot2ScoreText;
                // The score handler writes through these two fields, so my score always lands in
                // my slot's TextBlock whichever side it is on.
                _onlineEnemyScoreText = _mySlot == 1 ? slot2ScoreText : slot1ScoreText;

                border.Child = stack;
                GameCanvas.Children.Add(border);
            }
            catch (Exception ex)
            {
                // A HUD failure is only logged; the game still continues, and the score handler
                // then finds null text fields and skips them.
                AppLogger.Warning($"[ONLINE] CreateHud failed: {ex.Message}", "GAME");
            }
        }

        /// <summary>Walk up visual tree from MiniGameScoreText to find the HUD Border with score/timer StackPanel.</summary>
        private Border? FindOfflineHudBorder()
        {
            try
            {
                // Walks up from the offline score text and returns the first ancestor Border whose
                // child is a StackPanel, or null if none is found or the walk throws.
                if (MiniGameScoreText == null) return null;
                DependencyObject? parent = MiniGameScoreText;
                while (parent != null)
                {
                    parent = VisualTreeHelper.GetParent(parent);
                    if (parent is Border border && border.Child is StackPanel)
                        return border;
                }
            }
            catch { }
            return null;
        }

        // ═══════════════════════════════════════════════════════
        //  BOWS — both sides, each styled with own team color
        // ═══════════════════════════════════════════════════════

        private void CreateOnlineBows()
        {
            // Failures are logged as warnings, which leaves the game running without bows.
            try
            {
                // Canvas must be measured before we can position bows
                if (GameCanvas.ActualWidth <= 0 || GameCanvas.ActualHeight <= 0)
                {
                    AppLogger.Warning("[ONLINE] Canvas size 0, deferring bows", "GAME");
                    // When the canvas is still unmeasured the method schedules itself again at
                    // Loaded priority and returns; there is no retry limit.
                    Dispatcher.InvokeAsync(() => CreateOnlineBows(), System.Windows.Threading.DispatcherPriority.Loaded);
                    return;
                }

                // My bow on MY side, enemy bow on opponent's side
                if (_mySlot == 1)
                {
                    // Slot 1 sits on the left and slot 2 on the right, both 80 px above the
                    // bottom; on an 800 by 600 canvas slot 1 is at (90, 520) and slot 2 at (710,
                    // 520).
                    _myOnlineBowPos    = new Point(90, GameCanvas.ActualHeight - 80);
                    _enemyOnlineBowPos = new Point(GameCanvas.ActualWidth - 90, GameCanvas.ActualHeight - 80);
                }
                else
                {
                    _myOnlineBowPos    = new Point(GameCanvas.ActualWidth - 90, GameCanvas.ActualHeight - 80);
                    _enemyOnlineBowPos = new Point(90, GameCanvas.ActualHeight - 80);
                }

                _myOnlineBowCanvas    = CreateOnlineBowGraphic(_myOnlineBowPos, _myColor, isMy: true);
                _enemyOnlineBowCanvas = CreateOnlineBowGraphic(_enemyOnlineBowPos, _enemyColor, isMy: false);
                GameCanvas.Children.Add(_enemyOnlineBowCanvas);
                // The enemy bow is added first, so with equal z-index my bow is drawn on top if
                // they overlap.
                GameCanvas.Children.Add(_myOnlineBowCanvas);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"[ONLINE] CreateBows failed: {ex.Message}", "GAME");
            }
        }

        /// <summary>
        /// Builds a 70 by 100 bow graphic whose local point (35, 60) is placed on pos, between the
        /// string at y 20 and the grip at y 85.
        /// </summary>
        private Canvas CreateOnlineBowGraphic(Point pos, string colorHex, bool isMy)
        {
            var canvas = new Canvas { Width = 70, Height = 100, IsHitTestVisible = false };
            var color = (Color)ColorConverter.ConvertFromString(colorHex);
            var strokeBrush = new SolidColorBrush(color);

            // Classic curved bow arms
            var arm1 = new Path
            {
                Stroke = strokeBrush,
                StrokeThickness = 5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 35,85 Q 10,60 10,20"),
                Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.7, Color = color }
            };
            // The two arms mirror each other around x 35 and both end at (10, 20) and (60, 20),
            // where the string is attached.
            var arm2 = new Path
            {
                Stroke = strokeBrush,
                StrokeThickness = 5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 35,85 Q 60,60 60,20"),
                Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.7, Color = color }
            };

            // Single taut string
            var string1 = new Path
            {
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.5,
                Data = Geometry.Parse("M 10,20 L 35,20 L 60,20")
            };

            var nockLine = new Rectangle
            {
                Width = 12,
                Height = 20,
                RadiusX = 3,
                RadiusY = 3,
                Fill = new SolidColorBrush(Color.FromRgb(0x3E, 0x27, 0x17))
            };
            Canvas.SetLeft(nockLine, 29); // Base is 35, half width is 6
            Canvas.SetTop(nockLine, 75); // Base is 85, minus height 20

            canvas.Children.Add(arm1);
            canvas.Children.Add(arm2);
            canvas.Children.Add(nockLine);
            // The string is added last so it is drawn over the arms and the nock.
            canvas.Children.Add(string1);

            // Only my bow keeps its string in Tag; the enemy bow's Tag stays null, so the
            // trajectory code never bends the enemy string.
            if (isMy) canvas.Tag = string1; // Reference string for deformation

            // For a bow at (90, 520) the graphic's top-left corner is (55, 460).
            Canvas.SetLeft(canvas, pos.X - 35);
            Canvas.SetTop(canvas,  pos.Y - 60);
            Panel.SetZIndex(canvas, 5);
            return canvas;
        }

        // ═══════════════════════════════════════════════════════
        //  MY BOW INPUT (uses same canvas mouse events as offline)
        // ═══════════════════════════════════════════════════════

        private void AttachOnlineInput()
        {
            // The offline handlers are removed first so that a press on the canvas does not
            // trigger both the offline and the online shooting logic.
            GameCanvas.MouseDown -= GameCanvas_MouseDown;
            GameCanvas.MouseMove -= GameCanvas_MouseMove;
            GameCanvas.MouseUp   -= GameCanvas_MouseUp;

            GameCanvas.MouseDown += OnlineMouseDown;
            GameCanvas.MouseMove += OnlineMouseMove;
            GameCanvas.MouseUp   += OnlineMouseUp;
        }

        /// <summary>
        /// Only the online handlers are removed here; this method does not add back the offline
        /// handlers that AttachOnlineInput removed.
        /// </summary>
        private void DetachOnlineInput()
        {
            GameCanvas.MouseDown -= OnlineMouseDown;
            GameCanvas.MouseMove -= OnlineMouseMove;
            GameCanvas.MouseUp   -= OnlineMouseUp;
        }

        private void OnlineMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A new drag is refused while my arrow is still flying, so only one local arrow
                // exists at a time.
                if (_onlineGameOver || _myOnlineArrowFlying) return;
                _onlineDragging = true;
                _onlineMousePos = e.GetPosition(GameCanvas);
                // Capturing the mouse means the move and release events still reach the canvas
                // when the pointer leaves it while dragging.
                GameCanvas.CaptureMouse();
                UpdateOnlineTrajectory();
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[ONLINE] MouseDown crash: {ex.Message}", "GAME", ex);
                MessageBox.Show($"خطا: {ex.Message}", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnlineMouseMove(object sender, MouseEventArgs e)
        {
            // Moves are ignored unless a drag started on this canvas and the game is still
            // running.
            if (!_onlineDragging || _onlineGameOver) return;
            _onlineMousePos = e.GetPosition(GameCanvas);
            UpdateOnlineTrajectory();
        }

        private void OnlineMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!_onlineDragging || _onlineGameOver) return;
                _onlineDragging = false;
                // Capture is released and the aim line cleared before the length check, so a
                // cancelled short drag also leaves no trace.
                GameCanvas.ReleaseMouseCapture();
                ClearOnlineTrajectory();

                var dir = _onlineMousePos - _myOnlineBowPos;
                // A drag shorter than 10 px is treated as a cancel: no arrow is made and nothing
                // is sent.
                if (dir.Length < 10) return;

                // Cap drag distance so force saturates after 150px (like offline)
                if (dir.Length > MaxDragDistance)
                {
                    dir.Normalize();
                    dir *= MaxDragDistance;
                }

                // The arrow flies opposite to the pull; for a bow at (90, 520) and a release at
                // (40, 570), dir is (-50, 50) and vel is (50, -50), up and to the right.
                Vector vel = -dir;
                // Scale drag into launch velocity
                _myOnlineArrowVel = vel * ArrowSpeedMultiplier;

                // Spawn arrow at bow position
                _myOnlineArrowPos = _myOnlineBowPos;
                // The flag blocks new presses in OnlineMouseDown until something else clears it.
                _myOnlineArrowFlying = true;

                // Remove old arrow
                if (_myOnlineArrow != null) { try { GameCanvas.Children.Remove(_myOnlineArrow); } catch { } }
                _myOnlineArrow = CreateOnlineArrowVisual(_myColor);
                _myOnlineArrow.RenderTransformOrigin = new Point(0.5, 0);  // spin around TAIL tip
                // The arrow is turned to face its velocity: a straight-up velocity (0, -5) gives
                // atan2 of -90 degrees, and adding 90 leaves 0, so an upward shot keeps the visual
                // unrotated.
                _myOnlineArrow.RenderTransform = new RotateTransform(Math.Atan2(_myOnlineArrowVel.Y, _myOnlineArrowVel.X) * 180 / Math.PI + 90);
                // The 6 px offset centres the visual on the bow's x, and its top edge is set at
                // the bow's y.
                Canvas.SetLeft(_myOnlineArrow, _myOnlineArrowPos.X - 6);
                Canvas.SetTop(_myOnlineArrow,  _myOnlineArrowPos.Y);
                GameCanvas.Children.Add(_myOnlineArrow);

                // Send to server
                _ = SendOnlineShotAsync(_myOnlineBowPos.X, _myOnlineBowPos.Y, _myOnlineArrowVel.X, _myOnlineArrowVel.Y);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[ONLINE] MouseUp crash: {ex.Message}", "GAME", ex);
                MessageBox.Show($"خطا در شلیک: {ex.Message}", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The shot sent carries the bow position and the already scaled velocity, the same values
        /// used for the local arrow.
        /// </summary>
        private async Task SendOnlineShotAsync(double x, double y, double vx, double vy)
        {
            try
            {
                // After exit the client field is null, so a late shot is silently dropped.
                if (_onlineClient != null)
                {
                    AppLogger.Info($"[ONLINE] → Shooting: vx={vx:F1}, vy={vy:F1}", "GAME");
                    await _onlineClient.ShootAsync(x, y, vx, vy);
                    AppLogger.Info($"[ONLINE] Shot sent v=({vx:F1},{vy:F1})", "GAME");
                }
            }
            catch (Exception ex)
            {
                // A failed send is only logged; the local arrow still flies even though the server
                // never got the shot.
                AppLogger.Warning($"[ONLINE] SendShot failed: {ex.Message}", "GAME");
            }
        }

        private void UpdateOnlineTrajectory()
        {
            // The previous aim line is removed on every call so only one is ever on the canvas.
            ClearOnlineTrajectory();
            // A default bow position means the bows are not placed yet, so there is nothing to aim
            // from.
            if (_myOnlineBowPos == default) return;

            var dir = _onlineMousePos - _myOnlineBowPos;
            if (dir.Length < 10) return;

            // Cap visualization to match actual force — trajectory shows what you'll get
            if (dir.Length > MaxDragDistance)
            {
                dir.Normalize();
                dir *= MaxDragDistance;
            }

            var shootDir = -dir;
            shootDir.Normalize();
            // Twice the larger canvas side makes the dashed line run past the canvas edge in any
            // direction.
            double reach = Math.Max(GameCanvas.ActualWidth, GameCanvas.ActualHeight) * 2;
            var end = _myOnlineBowPos + shootDir * reach;

            // Deform the string (pull amount scales with capped dir.Length)
            if (_myOnlineBowCanvas?.Tag is Path string1Tag)
            {
                // The pull uses the capped length; at half of MaxDragDistance, pull is 0.5 and
                // controlY is 20 + 27.5 = 47.5, so the middle point drops to (35, 47.5).
                double pull = Math.Min(dir.Length / MaxDragDistance, 1.0); // 0 to 1
                double controlY = 20 + (pull * 55.0); // Bows down from Top (20) to (75)
                // Invariant culture keeps a dot as the decimal separator, which Geometry.Parse
                // needs, even when the system culture uses a comma.
                string yStr = controlY.ToString("0.##", CultureInfo.InvariantCulture);
                
                string curveData = $"M 10,20 L 35,{yStr} L 60,20";
                string1Tag.Data = Geometry.Parse(curveData);
            }

            _onlineTrajectory = new Path
            {
                Data = new LineGeometry(_myOnlineBowPos, end),
                Stroke = new SolidColorBrush(Color.FromArgb(0xAA, 0x8B, 0x5C, 0xF6)),
                StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 3, 5 },
                IsHitTestVisible = false
            };
            GameCanvas.Children.Add(_onlineTrajectory);
        }

        /// <summary>
        /// Removing an element that is not on the canvas is caught and ignored, and the field is
        /// nulled either way.
        /// </summary>
        private void ClearOnlineTrajectory()
        {
            if (_onlineTrajectory != null) { try { GameCanvas.Children.Remove(_onlineTrajectory); } catch { } _onlineTrajectory = null; }
            
            // Reset string curve back to straight
            if (_myOnlineBowCanvas?.Tag is Path string1Tag)
            {
                // Restores the same straight string the bow was drawn with, so releasing or
                // cancelling always snaps the string back.
                string1Tag.Data = Geometry.Parse("M 10,20 L 35,20 L 60,20");
            }
        }

        // ═══════════════════════════════════════════════════════
        //  CLIENT RENDER: Particles via server events
        // ═══════════════════════════════════════════════════════

        private void SubscribeOnlineEvents()
        {
            // Does nothing if the client is already gone, for example if exit ran before the
            // deferred setup.
            if (_onlineClient == null) return;
            _onlineClient.OnParticleSpawn   += HandleOnlineParticleSpawn;
            _onlineClient.OnParticleDespawn += HandleOnlineParticleDespawn;
            _onlineClient.OnScoreUpdate     += HandleOnlineScoreUpdate;
            _onlineClient.OnEnemyShot       += HandleOnlineEnemyShot;
            _onlineClient.OnGameOver        += HandleOnlineGameOver;
        }

        /// <summary>
        /// The client may raise these events on another thread, so each handler only queues its
        /// work onto the UI thread, where canvas children and fields can be touched.
        /// </summary>
        private void HandleOnlineParticleSpawn(MgParticleInfo info)
            => Dispatcher.BeginInvoke(() => SpawnOnlineParticle(info));

        private void HandleOnlineParticleDespawn(string id, int slot, int pts)
            => Dispatcher.BeginInvoke(() => DespawnOnlineParticle(id, slot, pts));

        private void HandleOnlineEnemyShot(MgShotInfo shot)
            => Dispatcher.BeginInvoke(() => SpawnEnemyOnlineArrow(shot));
        
        private void HandleOnlineGameOver(MgGameOverInfo info)
            => Dispatcher.BeginInvoke(() => ShowOnlineGameOver(info));

        private void HandleOnlineScoreUpdate(MgScoreUpdate s)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The server reports by slot; for slot 2, P2Score becomes my score and P1Score the
                // enemy's, and the combo fields are mapped the same way.
                if (_mySlot == 1) { _myScore = s.P1Score; _enemyScore = s.P2Score; _myCombo = s.P1Combo; _enemyCombo = s.P2Combo; }
                else              { _myScore = s.P2Score; _enemyScore = s.P1Score; _myCombo = s.P2Combo; _enemyCombo = s.P1Combo; }
                
                // Only the scores are shown here; the combo values are stored but not displayed by
                // this handler.
                if (_onlineMyScoreText != null) _onlineMyScoreText.Text = _myScore.ToString();
                if (_onlineEnemyScoreText != null) _onlineEnemyScoreText.Text = _enemyScore.ToString();
            });
        }
    }
}
