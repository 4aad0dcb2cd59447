/*
 * Runs a wind effect for a mini-game and a few window-wide visual effects, and opens the online
 * lobby and room invitations. InitializeWind sets things up and starts a timer that picks a new
 * random wind target every five to eight seconds. UpdateWind is meant to run every frame: it moves
 * _windStrength toward that target, drifts the dust and refreshes the indicator, while
 * ApplyWindToArrow and ApplyWindToParticles push game objects by the same _windStrength. StopWind
 * tears all of this down and zeroes the wind. The background particle field, one-shot splash burst
 * and logo colour cycle run independently on their own timer or animations.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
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
        /// <summary>
        /// Resets the wind to calm, builds fresh dust and a fresh indicator, and starts the timer
        /// that changes the wind target. Any failure is logged as a warning and does not propagate.
        /// </summary>
        private void InitializeWind()
        {
            try
            {
                _windStrength = 0.0;
                _windTarget = 0.0;
                _windDust.Clear();

                CreateWindIndicator();
                CreateWindDust();

                // Stops a timer left from an earlier run before replacing it, so the old instance
                // stops raising ticks.
                _windChangeTimer?.Stop();
                _windChangeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _windChangeTimer.Tick += WindChangeTimer_Tick;
                _windChangeTimer.Start();

                // Picks a first target right away instead of waiting for the first tick, so the
                // wind can start easing in from zero at once.
                PickNewWindTarget();

                AppLogger.Info("Wind system initialized.", "GAME");
            }
            catch (Exception ex)
            {
                AppLogger.Warning("InitializeWind failed: " + ex.Message, "GAME");
            }
        }

        /// <summary>
        /// Undoes InitializeWind: stops the timer, removes the dust from GameCanvas and the
        /// indicator from MiniGamePagePanel, and sets the wind back to zero.
        /// </summary>
        private void StopWind()
        {
            try
            {
                if (_windChangeTimer != null)
                {
                    _windChangeTimer.Stop();
                    // Detaching the handler and dropping the reference lets a later InitializeWind
                    // start over with a new timer.
                    _windChangeTimer.Tick -= WindChangeTimer_Tick;
                    _windChangeTimer = null;
                }

                foreach (var d in _windDust)
                {
                    try { GameCanvas.Children.Remove(d.Shape); } catch { }
                }
                _windDust.Clear();

                if (_windIndicatorBorder != null)
                {
                    try { MiniGamePagePanel?.Children.Remove(_windIndicatorBorder); } catch { }
                    _windIndicatorBorder = null;
                }

                // With both values at zero, ApplyWindToArrow and ApplyWindToParticles fall under
                // their 0.01 threshold and do nothing, and UpdateWind keeps the strength at zero.
                _windStrength = 0.0;
                _windTarget = 0.0;
            }
            catch (Exception ex)
            {
                AppLogger.Warning("StopWind failed: " + ex.Message, "GAME");
            }
        }

        /// <summary>
        /// Rebuilds the dust and the indicator for the canvas's current size, for example after a
        /// resize. CreateWindDust skips its work while the canvas has no size, so this method can
        /// fill the dust in later.
        /// </summary>
        private void RecreateWindDust()
        {
            try
            {
                if (GameCanvas == null) return;

                var w = GameCanvas.ActualWidth;
                var h = GameCanvas.ActualHeight;
                // Returns before anything is removed, so the existing dust stays when the canvas
                // is not yet measured.
                if (w <= 0 || h <= 0) return;

                foreach (var d in _windDust)
                {
                    try { GameCanvas.Children.Remove(d.Shape); } catch { }
                }
                _windDust.Clear();
                CreateWindDust();

                if (_windIndicatorBorder != null)
                {
                    try { MiniGamePagePanel?.Children.Remove(_windIndicatorBorder); } catch { }
                    _windIndicatorBorder = null;
                }
                CreateWindIndicator();
            }
            catch (Exception ex)
            {
                AppLogger.Warning("RecreateWindDust failed: " + ex.Message, "GAME");
            }
        }

        /// <summary>
        /// Each tick picks a new target and sets a random delay for the next change.
        /// </summary>
        private void WindChangeTimer_Tick(object sender, EventArgs e)
        {
            PickNewWindTarget();
            // NextDouble is in [0, 1), so the next interval falls between 5 and just under 8
            // seconds. The null check covers a tick that arrives after StopWind has cleared the
            // timer.
            if (_windChangeTimer != null)
                _windChangeTimer.Interval = TimeSpan.FromSeconds(5 + _gameRandom.NextDouble() * 3);
        }

        /// <summary>
        /// Gives a calm target 40% of the time. Otherwise it gives a light breeze in [0.05, 0.25)
        /// with probability 0.7, or a strong wind in [0.25, 0.55) with probability 0.3, blowing
        /// left or right with equal odds. Overall that is 40% calm, 42% light and 18% strong, and
        /// |target| never reaches 0.55.
        /// </summary>
        private void PickNewWindTarget()
        {
            if (_gameRandom.NextDouble() < 0.4)
            {
                _windTarget = 0.0;
                return;
            }

            double strength;
            if (_gameRandom.NextDouble() < 0.7)
                strength = 0.05 + _gameRandom.NextDouble() * 0.2;
            else
                strength = 0.25 + _gameRandom.NextDouble() * 0.3;

            // A negative sign means wind blowing left and a positive sign wind blowing right.
            // UpdateWindIndicator and the dust drift both read it that way.
            var sign = _gameRandom.NextDouble() < 0.5 ? -1.0 : 1.0;
            _windTarget = strength * sign;
        }

        /// <summary>
        /// Moves _windStrength toward _windTarget by at most WindTransitionSpeed per call, so the
        /// wind ramps up instead of jumping. Then it refreshes the dust and the indicator. Errors
        /// are swallowed so a per-frame call cannot break the game loop.
        /// </summary>
        private void UpdateWind()
        {
            try
            {
                var diff = _windTarget - _windStrength;
                // Snaps to the target once the gap is smaller than one step, so the value settles
                // exactly and does not swing past it. For example, with a step of 0.01, going from
                // 0 to 0.3 takes 30 calls.
                if (Math.Abs(diff) < WindTransitionSpeed)
                    _windStrength = _windTarget;
                else
                    _windStrength += Math.Sign(diff) * WindTransitionSpeed;

                UpdateWindDust();
                UpdateWindIndicator();
            }
            catch { }
        }

        /// <summary>
        /// Each call adds the current wind to the arrow's horizontal velocity, so repeated calls
        /// build up sideways drift while the wind lasts.
        /// </summary>
        private void ApplyWindToArrow()
        {
            // A dead zone that ignores near-calm wind, including the tail of a ramp down toward
            // zero.
            if (Math.Abs(_windStrength) < 0.01) return;
            _arrowVelocity.X += _windStrength * WindArrowInfluence;
        }

        /// <summary>
        /// Applies the same sideways push to every live game particle, scaled by its own influence
        /// constant.
        /// </summary>
        private void ApplyWindToParticles()
        {
            if (Math.Abs(_windStrength) < 0.01) return;
            var effect = _windStrength * WindParticleInfluence;
            foreach (var p in _gameParticles)
                p.Velocity.X += effect;
        }

        /// <summary>
        /// Scatters WindDustCount faint dots at random spots across GameCanvas and records each
        /// dot's shape, speed and size for UpdateWindDust. It needs the canvas laid out, so before
        /// the first layout it adds nothing.
        /// </summary>
        private void CreateWindDust()
        {
            if (GameCanvas == null) return;

            var w = GameCanvas.ActualWidth;
            var h = GameCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;

            for (int i = 0; i < WindDustCount; i++)
            {
                // Dots are 1.5 to 4 px across. Next(0, 60) gives an alpha of 40 to 99, so each dot
                // is mostly transparent.
                var size = 1.5 + _gameRandom.NextDouble() * 2.5;
                var d = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = new SolidColorBrush(Color.FromArgb(
                        (byte)(40 + _gameRandom.Next(0, 60)),
                        203, 213, 225
                    )),
                    IsHitTestVisible = false
                };

                var x = _gameRandom.NextDouble() * w;
                var y = _gameRandom.NextDouble() * h;

                Canvas.SetLeft(d, x);
                Canvas.SetTop(d, y);
                // A Z-index of -1 keeps the dust behind the canvas's other children, and
                // IsHitTestVisible = false keeps it from catching mouse input.
                Panel.SetZIndex(d, -1);
                GameCanvas.Children.Add(d);

                // Speed is in [0.4, 1.4). It scales both the horizontal drift and the vertical
                // bobbing frequency of this dot.
                _windDust.Add(new WindDust
                {
                    Shape = d,
                    Speed = 0.4 + _gameRandom.NextDouble() * 1.0,
                    Size = size
                });
            }
        }

        /// <summary>
        /// Moves every dot each frame: a constant drift plus the wind drift horizontally, a small
        /// sine bob vertically, and a wrap past any edge to the opposite side.
        /// </summary>
        private void UpdateWindDust()
        {
            if (GameCanvas == null || _windDust.Count == 0) return;

            var w = GameCanvas.ActualWidth;
            var h = GameCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;

            // The base drift of 0.12 is cancelled by the wind term at strength -0.1, so the dust
            // hangs still. At -0.55 the total is 0.12 - 0.66 = -0.54, so the dust streams left. At
            // +0.55 it is 0.78 to the right.
            var baseDrift = 0.12;
            var windEffect = _windStrength * 1.2;
            var totalDrift = baseDrift + windEffect;

            // Wall-clock seconds drive the bob, so each dot's phase follows real time rather than
            // the frame count.
            var timeSeconds = Environment.TickCount64 / 1000.0;

            foreach (var d in _windDust)
            {
                var x = Canvas.GetLeft(d.Shape);
                var y = Canvas.GetTop(d.Shape);

                if (double.IsNaN(x)) x = 0;
                if (double.IsNaN(y)) y = 0;

                x += totalDrift * d.Speed;
                // This adds at most 0.2 px per frame. Dots with different speeds oscillate at
                // different rates, so they do not move in step.
                y += Math.Sin(timeSeconds * d.Speed * 2.5) * 0.2;

                // Dots wrap with a 10 px margin beyond each edge, so they leave the view fully
                // before they reappear on the other side.
                if (x < -10) x = w + 10;
                if (x > w + 10) x = -10;

                if (y < -10) y = h + 10;
                if (y > h + 10) y = -10;

                Canvas.SetLeft(d.Shape, x);
                Canvas.SetTop(d.Shape, y);

                // Stronger wind makes the dust more visible. Opacity goes from 0.25 when calm to
                // about 0.44 at the 0.55 maximum.
                var dustOpacity = 0.25 + Math.Abs(_windStrength) * 0.35;
                d.Shape.Opacity = dustOpacity;
            }
        }

        /// <summary>
        /// Builds the wind badge: an icon text, a label and a numeric readout inside a rounded,
        /// glowing border. It is pinned top-right on MiniGamePagePanel, and the fields it creates
        /// are what UpdateWindIndicator changes.
        /// </summary>
        private void CreateWindIndicator()
        {
            if (GameCanvas == null) return;

            _windIndicatorBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 22, 17, 36)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(128, 56, 189, 248)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 6, 12, 6),
                IsHitTestVisible = false,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 0,
                    Opacity = 0.6,
                    Color = Color.FromRgb(56, 189, 248)
                }
            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            _windArrowText = new TextBlock
            {
                Text = "🌬",
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var label = new TextBlock
            {
                Text = "باد",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            _windIndicatorText = new TextBlock
            {
                Text = "0.0",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas")
            };

            panel.Children.Add(_windArrowText);
            panel.Children.Add(label);
            panel.Children.Add(_windIndicatorText);
            _windIndicatorBorder.Child = panel;

            _windIndicatorBorder.HorizontalAlignment = HorizontalAlignment.Right;
            _windIndicatorBorder.VerticalAlignment = VerticalAlignment.Top;
            // Uses a fixed 420 px top margin, so the badge's vertical position does not follow the
            // page's size.
            _windIndicatorBorder.Margin = new Thickness(0, 420, 20, 0);

            // Z-index 150 keeps the badge above the page's other children.
            Panel.SetZIndex(_windIndicatorBorder, 150);

            MiniGamePagePanel?.Children.Add(_windIndicatorBorder);
        }

        /// <summary>
        /// Shows the smoothed wind, not the target: an arrow for direction, the magnitude to two
        /// decimals, and a colour band that tints both the number and the border.
        /// </summary>
        private void UpdateWindIndicator()
        {
            if (_windIndicatorText == null || _windArrowText == null || _windIndicatorBorder == null)
                return;

            try
            {
                var strength = _windStrength;
                var absStrength = Math.Abs(strength);
                string arrow;

                // Below 0.05 the wind counts as calm and shows a dot instead of a direction, using
                // the same cut-off as the grey colour band.
                if (absStrength < 0.05)
                    arrow = "·";
                else if (strength > 0)
                    arrow = "→";
                else
                    arrow = "←";

                _windArrowText.Text = arrow;

                // Shows only the magnitude; the direction is carried by the arrow.
                _windIndicatorText.Text = absStrength.ToString("0.00");

                Color textColor;
                // Colour bands: below 0.05 is grey, below 0.2 is blue, below 0.38 is amber, and
                // from 0.38 up to the 0.55 maximum is red.
                if (absStrength < 0.05)
                    textColor = Color.FromRgb(148, 163, 184);
                else if (absStrength < 0.2)
                    textColor = Color.FromRgb(56, 189, 248);
                else if (absStrength < 0.38)
                    textColor = Color.FromRgb(251, 191, 36);
                else
                    textColor = Color.FromRgb(239, 68, 68);

                _windIndicatorText.Foreground = new SolidColorBrush(textColor);

                // Border alpha rises with strength. At 0.3, 0.3 × 192 = 57.6, which truncates to
                // 57, so the alpha is 96 + 57 = 153. At the 0.55 maximum it is 96 + 105 = 201,
                // which stays within a byte.
                _windIndicatorBorder.BorderBrush = new SolidColorBrush(
                    Color.FromArgb((byte)(96 + (byte)(absStrength * 192)), textColor.R, textColor.G, textColor.B)
                );
            }
            catch { }
        }

        /// <summary>
        /// Exposes the current smoothed strength, which lags behind _windTarget while the wind is
        /// ramping.
        /// </summary>
        public double CurrentWind => _windStrength;

        private void OnlineMiniGameButton_Click(object sender, RoutedEventArgs e)
        {
            OpenOnlineMinigameLobby();
        }

        /// <summary>
        /// Opens the online lobby as a modal dialog owned by this window, passing it the backend
        /// base URL and the login token. Without a token it shows a warning and stops. Any
        /// exception is shown to the user in an error box.
        /// </summary>
        private void OpenOnlineMinigameLobby()
        {
            try
            {
                var apiBase = GetOnlineApiBaseUrl();
                var token = GetCurrentAuthToken();

                // GetCurrentAuthToken returns null for a blank token, so this covers both no app
                // and no login.
                if (string.IsNullOrEmpty(token))
                {
                    MessageBox.Show(
                        "توکن ورود یافت نشد.\n\nلطفاً ابتدا از حساب خود خارج و دوباره وارد شوید.",
                        "نیاز به ورود",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var lobby = new MiniGameOnlineLobby(apiBase, token)
                {
                    Owner = this
                };

                lobby.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "خطا: " + ex.Message,
                    "خطا",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resolves the backend base URL. It first defers to ServerEndpointProvider when an
        /// override is set, then tries the "baseUrl" property of Data/server.json beside the
        /// executable, and otherwise uses a hard-coded default.
        /// </summary>
        private string GetOnlineApiBaseUrl()
        {
            // The GALMELIN_SERVER_URL setting, when set, is the one backend.
            if (ServerEndpointProvider.Override is not null) return ServerEndpointProvider.Pick("http://10.0.0.3:5050");
            try
            {
                var dataPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "server.json");
                if (File.Exists(dataPath))
                {
                    var json = File.ReadAllText(dataPath);
                    using var doc = JsonDocument.Parse(json);
                    // A missing property, a blank value, malformed JSON or a non-string value all
                    // end up at the default. GetString throws on a non-string value, and the empty
                    // catch absorbs it.
                    if (doc.RootElement.TryGetProperty("baseUrl", out var baseUrlElement))
                    {
                        var baseUrl = baseUrlElement.GetString();
                        if (!string.IsNullOrWhiteSpace(baseUrl))
                            return baseUrl;
                    }
                }
            }
            catch { }

            return "http://10.0.0.3:5050";
        }

        /// <summary>
        /// Returns null, not an empty string, when there is no app instance or the token is blank,
        /// so callers need only one check.
        /// </summary>
        private string GetCurrentAuthToken()
        {
            var app = Application.Current as App;
            if (app != null && !string.IsNullOrWhiteSpace(app.AuthToken))
                return app.AuthToken;

            return null;
        }

        /// <summary>
        /// Opens the room invitations dialog and then refreshes the count on the button. The button
        /// is disabled while the dialog is open so it cannot be opened twice.
        /// </summary>
        private async void RoomInvitationsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                if (app == null || string.IsNullOrWhiteSpace(app.AuthToken))
                {
                    MessageBox.Show(
                        Bidi("نشست کاربر معتبر نیست. لطفاً دوباره وارد شوید."),
                        "کافه‌بازی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The finally block re-enables the button on every path, including the early
                // return above and any exception.
                RoomInvitationsButton.IsEnabled = false;

                var window = new RoomInvitationsWindow(app.AuthToken)
                {
                    Owner = this
                };

                window.ShowDialog();
                // Runs after the modal dialog closes, so the badge reflects any invitations
                // accepted or declined in it.
                await RefreshRoomInvitationCountAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not open RoomInvitationsWindow.", "SOCIAL", ex);

                MessageBox.Show(
                    Bidi("باز کردن دعوت‌نامه‌های اتاق با خطا مواجه شد."
                    + Environment.NewLine
                    + Environment.NewLine
                    + TechnicalMessage(ex.Message)),
                    "کافه‌بازی",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                RoomInvitationsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sets the button caption to the plain label with the invitation count in parentheses when
        /// there are any. It falls back to the plain label with no session, on a failed result or
        /// on an exception, so a stale count is never left on the button.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshRoomInvitationCountAsync()
        {
            try
            {
                var app = Application.Current as App;
                if (app == null || string.IsNullOrWhiteSpace(app.AuthToken))
                {
                    RoomInvitationsButton.Content = "دعوت‌ها";
                    return;
                }

                var authClient = new AuthClient();
                var result = await authClient.GetRoomInvitationsAsync(app.AuthToken);

                if (!result.IsSuccess)
                {
                    AppLogger.Warning(
                        "Could not refresh room invitation count. Error='" + result.Error + "'",
                        "SOCIAL");

                    RoomInvitationsButton.Content = "دعوت‌ها";
                    return;
                }

                var count = result.Invitations.Count;
                RoomInvitationsButton.Content = count > 0
                    ? "دعوت‌ها (" + count + ")"
                    : "دعوت‌ها";
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    "Room invitation count refresh failed: " + ex.Message,
                    "SOCIAL");

                RoomInvitationsButton.Content = "دعوت‌ها";
            }
        }

        /// <summary>
        /// Fills ParticleCanvas with 55 slowly drifting coloured dots and starts the timer that
        /// moves them. Because a non-null _particleTimer makes it return at once, repeated calls do
        /// not stack fields until StopParticleField clears the timer.
        /// </summary>
        private void StartParticleField()
        {
            try
            {
                if (ParticleCanvas == null || _particleTimer != null)
                    return;

                ParticleCanvas.Children.Clear();
                _particles.Clear();

                var rng = new Random();
                var colorHexes = new[] { "#8B5CF6", "#C4B5FD", "#A78BFA", "#F97316", "#38BDF8" };

                // Uses at least 600 × 400 so the dots still spread out if this runs before the
                // window has a real size.
                var w = Math.Max(600, ActualWidth);
                var h = Math.Max(400, ActualHeight);

                for (int i = 0; i < 55; i++)
                {
                    var dot = new Ellipse
                    {
                        Width = 2 + rng.NextDouble() * 3,
                        Height = 2 + rng.NextDouble() * 3,
                        Fill = Brush(colorHexes[rng.Next(colorHexes.Length)]),
                        IsHitTestVisible = false,
                        Opacity = 0.3 + rng.NextDouble() * 0.45
                    };

                    Canvas.SetLeft(dot, rng.NextDouble() * w);
                    Canvas.SetTop(dot, rng.NextDouble() * h);

                    ParticleCanvas.Children.Add(dot);
                    // Each velocity component is in [-0.3, 0.3) px per tick, in any direction.
                    _particles.Add(new ParticleDot
                    {
                        Shape = dot,
                        VX = (rng.NextDouble() - 0.5) * 0.6,
                        VY = (rng.NextDouble() - 0.5) * 0.6
                    });
                }

                _particleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ParticleIntervalMs) };
                _particleTimer.Tick += ParticleTimer_Tick;
                _particleTimer.Start();

                AppLogger.Info($"Particle field started. Count={_particles.Count}", "UI");
            }
            catch (Exception ex)
            {
                AppLogger.Warning("StartParticleField failed: " + ex.Message, "UI");
            }
        }

        /// <summary>
        /// Moves each dot by its velocity, pushes it away from the mouse when the pointer is over
        /// the canvas, and wraps it past any edge.
        /// </summary>
        private void ParticleTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (ParticleCanvas == null) return;

                var cw = ParticleCanvas.ActualWidth;
                var ch = ParticleCanvas.ActualHeight;
                if (cw <= 0 || ch <= 0) return;

                var mousePos = Mouse.GetPosition(ParticleCanvas);
                // The repulsion applies only when the pointer lies within the canvas bounds, since
                // Mouse.GetPosition also reports points outside the element.
                bool mouseInside = mousePos.X >= 0 && mousePos.X <= cw && mousePos.Y >= 0 && mousePos.Y <= ch;

                foreach (var p in _particles)
                {
                    if (p.Shape == null) continue;

                    var x = Canvas.GetLeft(p.Shape);
                    var y = Canvas.GetTop(p.Shape);
                    if (double.IsNaN(x)) x = 0;
                    if (double.IsNaN(y)) y = 0;

                    x += p.VX;
                    y += p.VY;

                    if (mouseInside)
                    {
                        var dx = x - mousePos.X;
                        var dy = y - mousePos.Y;
                        var distSq = dx * dx + dy * dy;
                        // 14400 is 120 squared, so only dots within 120 px are pushed. The lower
                        // bound of 1 avoids dividing by a near-zero distance when the dot sits
                        // under the cursor.
                        if (distSq < 14400 && distSq > 1)
                        {
                            var dist = Math.Sqrt(distSq);
                            // The push falls off linearly from 1.5 px at the cursor to 0 at 120
                            // px. At 60 px it is (1 - 0.5) × 1.5 = 0.75 px, along the direction
                            // from the mouse to the dot.
                            var strength = (1 - dist / 120) * 1.5;
                            x += (dx / dist) * strength;
                            y += (dy / dist) * strength;
                        }
                    }

                    // Dots wrap with a 10 px margin, matching the wind dust.
                    if (x < -10) x = cw + 10;
                    if (x > cw + 10) x = -10;
                    if (y < -10) y = ch + 10;
                    if (y > ch + 10) y = -10;

                    Canvas.SetLeft(p.Shape, x);
                    Canvas.SetTop(p.Shape, y);
                }
            }
            catch { }
        }

        /// <summary>
        /// Stops and releases the particle timer so the dots freeze in place. It also lets
        /// StartParticleField run again, which clears the canvas first.
        /// </summary>
        private void StopParticleField()
        {
            try
            {
                if (_particleTimer != null)
                {
                    _particleTimer.Stop();
                    _particleTimer.Tick -= ParticleTimer_Tick;
                    _particleTimer = null;
                    AppLogger.Info("Shutdown: Particle timer stopped.", "UI");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning("StopParticleField failed: " + ex.Message, "UI");
            }
        }

        /// <summary>
        /// Fires a one-time burst of 40 dots from just above the splash centre. Each dot flies
        /// outward in a random direction while fading out.
        /// </summary>
        private void SpawnSplashBurst()
        {
            try
            {
                if (SplashParticleCanvas == null || _splashBurstDone)
                    return;

                // Set before any dot is created, so a repeat call or a failure partway through
                // never produces a second burst.
                _splashBurstDone = true;

                var rng = new Random();
                var colors = new[] { "#8B5CF6", "#C4B5FD", "#A78BFA", "#F97316", "#38BDF8" };

                var w = SplashParticleCanvas.ActualWidth;
                var h = SplashParticleCanvas.ActualHeight;
                // Falls back to the window's size when the splash canvas has not been measured
                // yet.
                if (w <= 0) w = ActualWidth;
                if (h <= 0) h = ActualHeight;
                var cx = w / 2;
                var cy = h / 2 - 30;

                for (int i = 0; i < 40; i++)
                {
                    var dot = new Ellipse
                    {
                        Width = 3 + rng.NextDouble() * 5,
                        Height = 3 + rng.NextDouble() * 5,
                        Fill = Brush(colors[rng.Next(colors.Length)]),
                        IsHitTestVisible = false
                    };

                    var angle = rng.NextDouble() * Math.PI * 2;
                    // Each dot travels 100 to 500 px from the centre, with angle and distance
                    // picked independently.
                    var dist = 100 + rng.NextDouble() * 400;
                    var targetX = Math.Cos(angle) * dist;
                    var targetY = Math.Sin(angle) * dist;

                    Canvas.SetLeft(dot, cx);
                    Canvas.SetTop(dot, cy);
                    SplashParticleCanvas.Children.Add(dot);

                    // Next(500) gives 0 to 499, so each flight lasts 700 to 1199 ms. The ease-out
                    // makes dots fast at first and slow near the end.
                    var dur = TimeSpan.FromMilliseconds(700 + rng.Next(500));
                    var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

                    dot.BeginAnimation(Canvas.LeftProperty,
                        new DoubleAnimation(cx, cx + targetX, dur) { EasingFunction = ease });
                    dot.BeginAnimation(Canvas.TopProperty,
                        new DoubleAnimation(cy, cy + targetY, dur) { EasingFunction = ease });
                    // The fade uses the same duration, so each dot becomes invisible exactly as it
                    // reaches its end point.
                    dot.BeginAnimation(OpacityProperty,
                        new DoubleAnimation(1, 0, dur));
                }
            }
            catch { }
        }

        /// <summary>
        /// Cycles the logo gradient by animating its first and third stops in opposite directions
        /// between two purples, 2.5 s each way, forever. The middle stop stays fixed.
        /// </summary>
        private void StartLogoGradientAnimation()
        {
            try
            {
                // Index 2 is animated below, so a brush with fewer than three stops is left as it
                // is.
                if (LogoGradientBrush == null || LogoGradientBrush.GradientStops.Count < 3)
                    return;

                var colorEase = new SineEase { EasingMode = EasingMode.EaseInOut };
                var colorDur = TimeSpan.FromSeconds(2.5);

                var s0 = new ColorAnimation(
                    Color.FromRgb(139, 92, 246),
                    Color.FromRgb(167, 139, 250),
                    colorDur
                )
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = colorEase,
                };

                var s2 = new ColorAnimation(
                    Color.FromRgb(167, 139, 250),
                    Color.FromRgb(139, 92, 246),
                    colorDur
                )
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = colorEase,
                };

                // Starting both from opposite ends keeps the two stops always on different
                // colours, so the gradient shifts rather than going flat.
                LogoGradientBrush.GradientStops[0].BeginAnimation(GradientStop.ColorProperty, s0);
                LogoGradientBrush.GradientStops[2].BeginAnimation(GradientStop.ColorProperty, s2);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("StartLogoGradientAnimation failed: " + ex.Message, "UI");
            }
        }
    }
}
