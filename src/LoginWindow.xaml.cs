/*
 * A sign-in and registration dialog that starts decorative animations on load, focuses the
 * username box and asks the server whether it is reachable, showing the answer as a status line
 * and dot. One action button either logs in or registers, depending on _isRegisterMode, which the
 * switch button toggles while relabelling the form and showing or hiding the confirm-password
 * field. Both flows check input locally, then lock the form with SetBusyState around the
 * AuthClient call. On success they hand the returned token and identity to App.SetAuthentication
 * and set DialogResult to true. Every error message goes through ShowError into StatusText, and
 * closing the window stops the particle timers.
 */
using GalmeLin.APP.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GalmeLin.APP
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// One client instance is shared by the server check, the login call and the registration
        /// call for the lifetime of the window.
        /// </summary>
        private readonly AuthClient _authClient;
        /// <summary>
        /// False means login mode. Only SwitchModeButton_Click flips it; LoginButton_Click and
        /// SetBusyState read it to pick the action and the button caption.
        /// </summary>
        private bool _isRegisterMode;

        public LoginWindow()
        {
            InitializeComponent();

            _authClient = new AuthClient();

            // The handlers are wired here so the effects and the server probe run once the window
            // is shown, and cleanup runs when it closes.
            Loaded += LoginWindow_Loaded;
            Closed += LoginWindow_Closed;
        }

        // ==================================================
        // 📌 اجرای افکت‌ها و چک سرور
        // ==================================================
        private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // An exception escaping an async void handler would be rethrown on the dispatcher, so
            // everything is caught here, including failures from CheckServerAsync, which has no
            // catch of its own.
            try
            {
                // شروع افکت‌های بصری
                StartVisualEffects();

                // فوکوس روی نام کاربری
                UsernameTextBox.Focus();

                // چک کردن سرور
                await CheckServerAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Login window startup failed.", "AUTH", ex);

                // This shows the same text colour and dot brush as the unreachable branch of
                // CheckServerAsync, so a startup failure looks like an unavailable server.
                ServerStatusText.Text = "آماده‌سازی اتصال به سرور با مشکل مواجه شد.";
                ServerStatusText.Foreground = Brush("#FCA5A5");
                // The dot is null-checked wherever it is touched, while ServerStatusText is used
                // without a check.
                if (ServerStatusDot != null)
                {
                    ServerStatusDot.Fill = Brush("#EF4444");
                }
            }
        }

        // ==================================================
        // 🔥 افکت‌های آتش و یخ
        // ==================================================
        private DispatcherTimer? _fireTimer;
        private DispatcherTimer? _iceTimer;
        /// <summary>
        /// WPF can raise Loaded more than once for the same window, so this flag keeps
        /// StartVisualEffects from stacking a second set of animations.
        /// </summary>
        private bool _effectsStarted;

        /// <summary>ذره‌های متحرک برای هر طرف</summary>
        private readonly List<ParticleDot> _fireParticles = new();
        /// <summary>
        /// Both lists are cleared and refilled whenever their particle batch is built, alongside
        /// the canvas children.
        /// </summary>
        private readonly List<ParticleDot> _iceParticles = new();
        /// <summary>
        /// Wraps one particle ellipse. Shape is assigned in the same initializer that creates the
        /// wrapper, which is why the null-forgiving default is used.
        /// </summary>
        private sealed class ParticleDot
        {
            public System.Windows.Shapes.Ellipse Shape = null!;
        }

        private void LoginWindow_Closed(object? sender, EventArgs e)
        {
            // Cleanup swallows any exception so that closing the window can never fail here.
            // Nulling the timers also resets the markers the particle starters check.
            try
            {
                // توقف و آزاد‌سازی تایمرها برای جلوگیری از نشت حافظه
                _fireTimer?.Stop();
                _iceTimer?.Stop();
                _fireTimer = null;
                _iceTimer = null;
            }
            catch { }
        }

        private void StartVisualEffects()
        {
            if (_effectsStarted)
            {
                return;
            }
            _effectsStarted = true;

            StartLogoBreathing();
            StartCardBorderRotate();
            StartFireParticles();
            StartIceParticles();
        }

        /// <summary>
        /// نفس کشیدن آرام لوگو (Scale 1.0 → 1.06 → 1.0) رفت‌وبرگشتی، حلقه بی‌نهایت.
        /// </summary>
        private void StartLogoBreathing()
        {
            try
            {
                // LogoScale is a named ScaleTransform; if it is absent the effect is skipped
                // without an error.
                if (LogoScale == null)
                {
                    return;
                }

                // Both axes use the same easing, duration and range (1.0 to 1.06), so the logo
                // scales uniformly. With AutoReverse, one full grow-and-shrink cycle takes 5.6
                // seconds.
                var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
                var duration = TimeSpan.FromSeconds(2.8);

                var scaleX = new DoubleAnimation(1.0, 1.06, duration)
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = ease
                };
                var scaleY = new DoubleAnimation(1.0, 1.06, duration)
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = ease
                };

                LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
                LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("StartLogoBreathing failed: " + ex.Message, "AUTH");
            }
        }

        /// <summary>
        /// چرخش آرام حاشیه‌ی گرادیانی کارت ورود، دور بی‌نهایت.
        /// </summary>
        private void StartCardBorderRotate()
        {
            try
            {
                if (CardBorderRotate == null)
                {
                    return;
                }

                // The animation runs 0 to 360 degrees in 6 seconds with no easing or reversal.
                // Each repeat restarts at 0, which looks the same as 360, so the rotation appears
                // continuous.
                var rotate = new DoubleAnimation(0.0, 360.0, TimeSpan.FromSeconds(6))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };

                CardBorderRotate.BeginAnimation(RotateTransform.AngleProperty, rotate);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("StartCardBorderRotate failed: " + ex.Message, "AUTH");
            }
        }

        private void StartFireParticles()
        {
            try
            {
                // A non-null _fireTimer means this batch was already built, so a second call
                // returns without adding another 14 dots.
                if (FireParticleCanvas == null || _fireTimer != null)
                {
                    return;
                }

                // The canvas and the list are emptied first so a rebuild never leaves old dots
                // behind.
                FireParticleCanvas.Children.Clear();
                _fireParticles.Clear();

                var rnd = new Random();
                string[] colors = { "#F97316", "#EF4444", "#FBBF24", "#FB923C", "#DC2626", "#F59E0B" };

                // Each of the 14 dots gets its width and height drawn separately in [4, 10), so
                // dots can be slightly oval. Its starting opacity falls in [0.4, 0.9).
                for (int i = 0; i < 14; i++)
                {
                    var dot = new System.Windows.Shapes.Ellipse
                    {
                        Width = 4 + rnd.NextDouble() * 6,
                        Height = 4 + rnd.NextDouble() * 6,
                        Fill = Brush(colors[rnd.Next(colors.Length)]),
                        IsHitTestVisible = false,
                        Opacity = 0.4 + rnd.NextDouble() * 0.5
                    };

                    // Dots spawn in a band 180 wide and 220 to 270 down, i.e. near the canvas
                    // bottom, and then move upward.
                    double left = rnd.NextDouble() * 180;
                    double top = 220 + rnd.NextDouble() * 50;
                    Canvas.SetLeft(dot, left);
                    Canvas.SetTop(dot, top);

                    FireParticleCanvas.Children.Add(dot);
                    _fireParticles.Add(new ParticleDot { Shape = dot });

                    // The rise is 80 to 210 units and each leg lasts 1.5 to 3.5 seconds. For
                    // example, top 240 with rise 100 swings between 240 and 140. A start delay of
                    // 0 to 1999 ms staggers the dots so they do not pulse together.
                    double riseDistance = 80 + rnd.NextDouble() * 130;
                    var duration = TimeSpan.FromSeconds(1.5 + rnd.NextDouble() * 2.0);
                    var beginTime = TimeSpan.FromMilliseconds(rnd.Next(2000));
                    var ease = new SineEase { EasingMode = EasingMode.EaseInOut };

                    // Position and opacity share the same duration, delay and easing, so each dot
                    // reaches full opacity at the top of its swing and fades as it returns.
                    var riseAnim = new DoubleAnimation(top, top - riseDistance, duration)
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = beginTime,
                        EasingFunction = ease
                    };
                    var opacityAnim = new DoubleAnimation(0.2, 1.0, duration)
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = beginTime,
                        EasingFunction = ease
                    };

                    // SetTop above provides the base value, and this animation then drives
                    // Canvas.Top relative to that same starting point.
                    dot.BeginAnimation(Canvas.TopProperty, riseAnim);
                    dot.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
                }

                // Once started, this timer's non-null state is what the guard above checks.
                _fireTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                _fireTimer.Tick += (_, _) => { };
                _fireTimer.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Warning("StartFireParticles failed: " + ex.Message, "AUTH");
            }
        }

        private void StartIceParticles()
        {
            try
            {
                if (IceParticleCanvas == null || _iceTimer != null)
                {
                    return;
                }

                IceParticleCanvas.Children.Clear();
                _iceParticles.Clear();

                var rnd = new Random();
                // This mirrors the fire setup with smaller dots: width and height in [3, 8) and
                // starting opacity in [0.35, 0.8).
                string[] colors = { "#38BDF8", "#7DD3FC", "#BAE6FD", "#E0F2FE", "#0EA5E9", "#FFFFFF" };

                for (int i = 0; i < 14; i++)
                {
                    var dot = new System.Windows.Shapes.Ellipse
                    {
                        Width = 3 + rnd.NextDouble() * 5,
                        Height = 3 + rnd.NextDouble() * 5,
                        Fill = Brush(colors[rnd.Next(colors.Length)]),
                        IsHitTestVisible = false,
                        Opacity = 0.35 + rnd.NextDouble() * 0.45
                    };

                    double left = rnd.NextDouble() * 180;
                    // Ice dots spawn 15 to 115 down and move downward by 80 to 230, with each leg
                    // lasting 1.7 to 3.9 seconds. For example, top 50 with fall 100 swings between
                    // 50 and 150.
                    double top = 15 + rnd.NextDouble() * 100;
                    Canvas.SetLeft(dot, left);
                    Canvas.SetTop(dot, top);

                    IceParticleCanvas.Children.Add(dot);
                    _iceParticles.Add(new ParticleDot { Shape = dot });

                    double fallDistance = 80 + rnd.NextDouble() * 150;
                    var duration = TimeSpan.FromSeconds(1.7 + rnd.NextDouble() * 2.2);
                    var beginTime = TimeSpan.FromMilliseconds(rnd.Next(2000));
                    var ease = new SineEase { EasingMode = EasingMode.EaseInOut };

                    var fallAnim = new DoubleAnimation(top, top + fallDistance, duration)
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = beginTime,
                        EasingFunction = ease
                    };
                    var opacityAnim = new DoubleAnimation(0.2, 1.0, duration)
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = beginTime,
                        EasingFunction = ease
                    };

                    dot.BeginAnimation(Canvas.TopProperty, fallAnim);
                    dot.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
                }

                // A non-null _iceTimer is what blocks a second ice batch in the guard above.
                _iceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                _iceTimer.Tick += (_, _) => { };
                _iceTimer.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Warning("StartIceParticles failed: " + ex.Message, "AUTH");
            }
        }

        // ==================================================
        // 📌 چک کردن سرور
        // ==================================================
        private async Task CheckServerAsync()
        {
            // The pending state is set before the await so the user sees the check in progress.
            // Any exception from the client propagates to the Loaded handler.
            ServerStatusText.Text = "در حال بررسی اتصال به سرور...";
            ServerStatusText.Foreground = Brush("#94A3B8");
            if (ServerStatusDot != null)
            {
                ServerStatusDot.Fill = Brush("#FBBF24");
            }

            // The boolean result maps directly to one of two states: available or unreachable.
            bool available = await _authClient.CheckServerAvailabilityAsync();

            if (available)
            {
                ServerStatusText.Text = "سرور کافه‌بازی آماده است.";
                ServerStatusText.Foreground = Brush("#6EE7B7");
                if (ServerStatusDot != null)
                {
                    ServerStatusDot.Fill = Brush("#10B981");
                }
            }
            else
            {
                ServerStatusText.Text = "سرور کافه‌بازی در دسترس نیست.";
                ServerStatusText.Foreground = Brush("#FCA5A5");
                if (ServerStatusDot != null)
                {
                    ServerStatusDot.Fill = Brush("#EF4444");
                }
            }
        }

        // ==================================================
        // 📌 کلیک روی دکمه ورود/ثبت‌نام
        // ==================================================
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // LoginAsync and RegisterAsync catch exceptions inside their own try blocks. This
            // outer catch covers anything thrown outside them and always unlocks the form.
            try
            {
                if (_isRegisterMode)
                {
                    await RegisterAsync();
                }
                else
                {
                    await LoginAsync();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Login button handler failed.", "AUTH", ex);
                ShowError("خطایی در پردازش درخواست ورود رخ داد.");
                SetBusyState(false);
            }
        }

        // ==================================================
        // 📌 تعویض حالت (ورود ↔ ثبت‌نام)
        // ==================================================
        private void SwitchModeButton_Click(object sender, RoutedEventArgs e)
        {
            // Both password fields and the status line are cleared so input from one mode does not
            // carry over, while the username is kept. RegisterAsync also calls this method
            // directly to return to login mode.
            _isRegisterMode = !_isRegisterMode;

            StatusText.Text = string.Empty;
            PasswordTextBox.Clear();
            ConfirmPasswordTextBox.Clear();

            if (_isRegisterMode)
            {
                ModeTitleText.Text = "ساخت حساب کاربری";
                ModeDescriptionText.Text = "حساب خود را برای استفاده از کافه‌بازی بسازید.";

                LoginButton.Content = "ثبت‌نام در کافه‌بازی";
                SwitchModeButton.Content = "قبلاً حساب دارم";

                // The confirm field is visible only in register mode, and RegisterAsync is its
                // only reader.
                ConfirmPasswordLabel.Visibility = Visibility.Visible;
                ConfirmPasswordTextBox.Visibility = Visibility.Visible;
            }
            else
            {
                ModeTitleText.Text = "ورود به کافه‌بازی";
                ModeDescriptionText.Text = "وارد حساب کاربری خود شوید.";

                LoginButton.Content = "ورود به کافه‌بازی";
                SwitchModeButton.Content = "ساخت حساب جدید";

                ConfirmPasswordLabel.Visibility = Visibility.Collapsed;
                ConfirmPasswordTextBox.Visibility = Visibility.Collapsed;
            }

            UsernameTextBox.Focus();
        }

        // ==================================================
        // 📌 ورود
        // ==================================================
        private async Task LoginAsync()
        {
            // The username is trimmed but the password is used exactly as typed, so surrounding
            // spaces count. A password made only of spaces is still rejected by the check below.
            string username = UsernameTextBox.Text.Trim();
            string password = PasswordTextBox.Password;

            // This clears any message left from an earlier attempt before validation starts.
            StatusText.Text = string.Empty;

            if (string.IsNullOrWhiteSpace(username))
            {
                ShowError("نام کاربری را وارد کنید.");
                UsernameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError("رمز عبور را وارد کنید.");
                PasswordTextBox.Focus();
                return;
            }

            try
            {
                // The form is locked before the await. The finally block unlocks it on every path,
                // including the early return after a failed login.
                SetBusyState(true);

                StatusText.Foreground = Brush("#94A3B8");
                StatusText.Text = "در حال ورود به حساب...";

                var result = await _authClient.LoginAsync(username, password);

                // The client's own error text is shown. Only the password is cleared, so the user
                // can retry with the same username.
                if (!result.IsSuccess)
                {
                    ShowError(result.Error);
                    PasswordTextBox.Clear();
                    PasswordTextBox.Focus();
                    return;
                }

                // If the running application is not App, no credentials are stored, yet the dialog
                // still closes with a true result.
                if (Application.Current is App app)
                {
                    app.SetAuthentication(
                        token: result.Token,
                        userId: result.UserId,
                        publicUserId: result.PublicUserId,
                        username: result.Username,
                        role: result.Role,
                        permissions: result.Permissions
                    );
                }

                AppLogger.Info(
                    $"Login successful. Username='{result.Username}', PublicUserId={result.PublicUserId}",
                    "AUTH");

                // Setting DialogResult closes the window when it was opened with ShowDialog.
                // Otherwise WPF throws InvalidOperationException, which lands in the catch below.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Login window failed.", "AUTH", ex);
                ShowError("خطایی در ورود به حساب رخ داد.");
            }
            finally
            {
                // This runs even after DialogResult is set. It matters because
                // Mouse.OverrideCursor is application-wide and would otherwise stay a wait cursor.
                SetBusyState(false);
            }
        }

        // ==================================================
        // 📌 ثبت‌نام
        // ==================================================
        private async Task RegisterAsync()
        {
            string username = UsernameTextBox.Text.Trim();
            string password = PasswordTextBox.Password;
            string confirm = ConfirmPasswordTextBox.Password;

            StatusText.Text = string.Empty;

            if (string.IsNullOrWhiteSpace(username))
            {
                ShowError("نام کاربری را وارد کنید.");
                UsernameTextBox.Focus();
                return;
            }

            // Lengths are measured after trimming and in UTF-16 units. For example, "  ab  "
            // becomes "ab" (length 2) and is rejected; the accepted range is 3 to 24.
            if (username.Length < 3)
            {
                ShowError("نام کاربری باید حداقل 3 کاراکتر باشد.");
                UsernameTextBox.Focus();
                return;
            }

            if (username.Length > 24)
            {
                ShowError("نام کاربری نمی‌تواند بیشتر از 24 کاراکتر باشد.");
                UsernameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError("رمز عبور را وارد کنید.");
                PasswordTextBox.Focus();
                return;
            }

            // The minimum is 6 characters. The equality check below is ordinal and case-sensitive,
            // and on a mismatch only the confirm field is cleared.
            if (password.Length < 6)
            {
                ShowError("رمز عبور باید حداقل 6 کاراکتر باشد.");
                PasswordTextBox.Focus();
                return;
            }

            if (password != confirm)
            {
                ShowError("تکرار رمز عبور با رمز عبور یکسان نیست.");
                ConfirmPasswordTextBox.Clear();
                ConfirmPasswordTextBox.Focus();
                return;
            }

            try
            {
                SetBusyState(true);

                StatusText.Foreground = Brush("#94A3B8");
                StatusText.Text = "در حال ساخت حساب کاربری...";

                var registerResult = await _authClient.RegisterAsync(username, password);

                // On a registration failure all fields are kept, so the user can correct the input
                // and submit again.
                if (!registerResult.IsSuccess)
                {
                    ShowError(registerResult.Error);
                    return;
                }

                AppLogger.Info(
                    $"Registration successful. Username='{registerResult.Username}', PublicUserId={registerResult.PublicUserId}",
                    "AUTH");

                StatusText.Foreground = Brush("#6EE7B7");
                StatusText.Text = "حساب با موفقیت ساخته شد. در حال ورود...";

                // The half-second pause keeps the success message visible before the automatic
                // login starts.
                await Task.Delay(500);

                // This logs in with the exact credentials that were just registered.
                var loginResult = await _authClient.LoginAsync(username, password);

                if (!loginResult.IsSuccess)
                {
                    ShowError("حساب ساخته شد اما ورود خودکار انجام نشد. دوباره وارد شوید.");
                    // Because the form is in register mode at this point, toggling switches it
                    // back to login mode and clears both password fields, so the user can sign in
                    // manually.
                    SwitchModeButton_Click(this, new RoutedEventArgs());
                    UsernameTextBox.Text = username;
                    return;
                }

                if (Application.Current is App app)
                {
                    app.SetAuthentication(
                        token: loginResult.Token,
                        userId: loginResult.UserId,
                        publicUserId: loginResult.PublicUserId,
                        username: loginResult.Username,
                        role: loginResult.Role,
                        permissions: loginResult.Permissions
                    );
                }

                AppLogger.Info(
                    $"Auto-login after registration successful. Username='{loginResult.Username}', PublicUserId={loginResult.PublicUserId}",
                    "AUTH");

                DialogResult = true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Registration failed in login window.", "AUTH", ex);
                ShowError("خطایی در ثبت‌نام رخ داد.");
            }
            finally
            {
                SetBusyState(false);
            }
        }

        // ==================================================
        // 📌 حالت busy
        // ==================================================
        private void SetBusyState(bool busy)
        {
            // Every input, including the mode switch, is disabled while busy, so _isRegisterMode
            // cannot change between the request and the caption restore.
            LoginButton.IsEnabled = !busy;
            SwitchModeButton.IsEnabled = !busy;

            UsernameTextBox.IsEnabled = !busy;
            PasswordTextBox.IsEnabled = !busy;
            ConfirmPasswordTextBox.IsEnabled = !busy;

            if (!busy)
            {
                // These captions must match the ones set in SwitchModeButton_Click, because this
                // line overwrites the button text after every request.
                LoginButton.Content = _isRegisterMode
                    ? "ثبت‌نام در کافه‌بازی"
                    : "ورود به کافه‌بازی";
            }
            else
            {
                LoginButton.Content = _isRegisterMode
                    ? "در حال ثبت‌نام..."
                    : "در حال ورود...";
            }

            // Setting the override to null hands cursor control back to the individual elements.
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        }

        // ==================================================
        // 📌 نمایش خطا
        // ==================================================
        private void ShowError(string message)
        {
            // All errors share one brush. Progress and success messages set their own Foreground
            // before writing text, so each path leaves a consistent colour.
            StatusText.Foreground = Brush("#FCA5A5");
            StatusText.Text = message;
        }

        // ==================================================
        // 📌 ابزار
        // ==================================================
        private static SolidColorBrush Brush(string hex)
        {
            // ColorConverter parses the hex string and throws FormatException if it is invalid.
            // Freezing makes the new brush immutable, so WPF can share it cheaply. A fresh brush
            // is created on every call.
            var brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex)
            );

            brush.Freeze();

            return brush;
        }
    }
}
