/*
 * Shows an available update and drives its download through the shared UpdateDownloadManager
 * instance, mirroring the manager's progress and phase events in the window's controls. The
 * constructor fills in the release details, subscribes to ProgressChanged and PhaseChanged, and
 * starts a 250 ms timer that re-sizes the progress fill from the manager's LastProgress between
 * events. Both event handlers wrap their work in Dispatcher.Invoke, so control updates run on the
 * window's thread whatever thread raises them. When the Completed phase arrives with a downloaded
 * file path, the window launches the updater after a short delay and shuts the application down.
 * OnClosing blocks closing for a mandatory update or while the manager is busy, and OnClosed stops
 * the timer and detaches the handlers.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class UpdateAvailableWindow : Window
    {
        /// <summary>
        /// Release details shown in the window and handed to the manager when the download starts;
        /// its Mandatory flag also decides whether the window may close.
        /// </summary>
        private readonly UpdateCheckResponse _updateInfo;
        /// <summary>
        /// Shared manager instance; the handlers attached to it in the constructor are removed in
        /// OnClosed so a closed window stops receiving its events.
        /// </summary>
        private readonly UpdateDownloadManager _manager;
        private readonly DispatcherTimer _uiTimer;
        /// <summary>
        /// Set only after the updater launches, so OnClosing no longer cancels the close that
        /// Shutdown triggers; ResetUI clears it again.
        /// </summary>
        private bool _updateCompleted;
        /// <summary>
        /// Lets StartVisualEffects run its body once, so the endless animations are not stacked if
        /// Loaded fires more than once.
        /// </summary>
        private bool _effectsStarted;

        // ── Constructor ───────────────────────────────────────────────────────────

        public UpdateAvailableWindow(UpdateCheckResponse updateInfo)
        {
            // Must run first because FillInfo and the handlers below write to named controls that
            // the XAML creates.
            InitializeComponent();

            _updateInfo = updateInfo;
            _manager    = UpdateDownloadManager.Instance;

            FillInfo();

            _manager.ProgressChanged += Manager_ProgressChanged;
            _manager.PhaseChanged    += Manager_PhaseChanged;

            // Re-reading LastProgress every 250 ms keeps the fill in step with the track's current
            // width even when no progress event arrives; it starts before any download and changes
            // nothing until a total size is known.
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _uiTimer.Tick += (_, _) => UpdateProgressBarWidth();
            _uiTimer.Start();

            Loaded += UpdateAvailableWindow_Loaded;
        }

        private void UpdateAvailableWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartVisualEffects();
        }

        private void StartVisualEffects()
        {
            if (_effectsStarted) return;
            _effectsStarted = true;

            StartCardBorderRotate();
            StartIconPulse();
            StartShimmer();
        }

        private void StartCardBorderRotate()
        {
            try
            {
                // Each effect returns quietly when its named transform is absent and swallows any
                // exception, so a failed animation never stops the window from opening.
                if (CardBorderRotate is null) return;
                // One full turn every 8 seconds, repeated forever.
                DoubleAnimation rotate = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(8))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                CardBorderRotate.BeginAnimation(RotateTransform.AngleProperty, rotate);
            }
            catch
            {
            }
        }

        private void StartIconPulse()
        {
            try
            {
                if (IconScale is null) return;
                
                // Both axes share the same ease and the 2.2 s duration so they stay in step; with
                // AutoReverse the icon grows from 100% to 105% and back in 4.4 s.
                SineEase pulse = new SineEase { EasingMode = EasingMode.EaseInOut };
                var pulseDuration = TimeSpan.FromSeconds(2.2);
                
                DoubleAnimation scaleX = new DoubleAnimation(1.0, 1.05, pulseDuration)
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = pulse
                };
                DoubleAnimation scaleY = new DoubleAnimation(1.0, 1.05, pulseDuration)
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = pulse
                };
                
                IconScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
                IconScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
            }
            catch
            {
            }
        }

        private void StartShimmer()
        {
            try
            {
                if (ProgressShimmerTransform is null) return;
                
                // Sweeps the shimmer's X offset from -80 to 600 every 2.5 s, starting just left of
                // the track; CubicEase slows it at both ends of each pass.
                DoubleAnimation shimmer = new DoubleAnimation(-80, 600, TimeSpan.FromSeconds(2.5))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };
                ProgressShimmerTransform.BeginAnimation(TranslateTransform.XProperty, shimmer);
            }
            catch
            {
            }
        }

        private void FillInfo()
        {
            // Blank or whitespace-only fields show a dash placeholder instead of empty text, and
            // missing release notes get a fallback message.
            CurrentVersionText.Text = string.IsNullOrWhiteSpace(_updateInfo.CurrentVersion) ? "—" : _updateInfo.CurrentVersion;
            LatestVersionText.Text  = string.IsNullOrWhiteSpace(_updateInfo.LatestVersion)  ? "—" : _updateInfo.LatestVersion;
            // FormatSize also yields the dash for a zero or negative size.
            SizeText.Text           = FormatSize(_updateInfo.SizeBytes);
            DateText.Text           = string.IsNullOrWhiteSpace(_updateInfo.ReleaseDate)    ? "—" : _updateInfo.ReleaseDate;
            ReleaseNotesText.Text   = string.IsNullOrWhiteSpace(_updateInfo.ReleaseNotes)   ? "توضیحات برای این نسخه ثبت نشده." : _updateInfo.ReleaseNotes;

            SubtitleText.Text = _updateInfo.Mandatory
                ? "این به‌روزرسانی اجباری است و تا نصب کامل آن نمی‌توانید از برنامه استفاده کنید."
                : "این به‌روزرسانی اختیاری است و می‌توانید نصب آن را بعداً انجام دهید.";
            // Only an optional update can be put off; OnClosing still refuses while downloading.
            LaterButton.Visibility = _updateInfo.Mandatory ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateProgressBarWidth()
        {
            // The fill width is a fraction of its parent Grid's ActualWidth, which is 0 before
            // layout, so nothing is set then; for example, 40% on a 500-wide track gives a fill
            // 200 wide.
            if (ProgressFill.Parent is Grid track && track.ActualWidth > 0)
            {
                var progress = _manager.LastProgress;
                // Progress with an unknown or zero total is skipped, and Math.Max keeps a negative
                // percentage from giving a negative width.
                if (progress?.TotalBytes is > 0)
                    ProgressFill.Width = Math.Max(0, (progress.PercentComplete / 100.0) * track.ActualWidth);
            }
        }

        // ── Progress events ───────────────────────────────────────────────────────

        private void Manager_ProgressChanged(object sender, DownloadProgress p)
        {
            Dispatcher.Invoke(() =>
            {
                if (ProgressFill.Parent is Grid track && track.ActualWidth > 0 && p.TotalBytes is > 0)
                    ProgressFill.Width = Math.Max(0, (p.PercentComplete / 100.0) * track.ActualWidth);

                // The "0" format rounds to a whole number, so 37.6 shows as 38%.
                PercentText.Text = $"{p.PercentComplete:0}%";

                // Any state not listed falls back to the downloading label.
                ProgressText.Text = p.State switch
                {
                    DownloadState.Connecting  => "در حال اتصال...",
                    DownloadState.Downloading => "در حال دانلود...",
                    DownloadState.Resuming    => "ادامه دانلود...",
                    DownloadState.Retrying    => $"تلاش مجدد ({p.AttemptNumber}/{p.MaxAttempts})...",
                    DownloadState.Completed   => "دانلود کامل شد",
                    DownloadState.Failed      => "دانلود ناموفق",
                    _                         => "در حال دانلود..."
                };

                var received = p.BytesReceived;
                var total    = p.TotalBytes;
                // With no known total, only the received amount is shown; for example, 5,242,880
                // of 10,485,760 bytes reads "5.0 MB / 10.0 MB".
                SizeProgressText.Text = total is not null
                    ? $"{FormatSize(received)} / {FormatSize(total.Value)}"
                    : FormatSize(received);

                // A zero or negative speed shows the dash instead of "0 KB/s".
                SpeedText.Text = p.SpeedKBps > 0 ? FormatSpeed(p.SpeedKBps) : "—";

                // The badge takes this event's speed but decides visibility from the manager's
                // LastProgress.
                UpdateHealthBadge(p.SpeedKBps);

                // States not matched here, Completed and Failed among them, keep the current
                // status text, so messages set elsewhere are left in place.
                StatusText.Text = p.State switch
                {
                    DownloadState.Downloading or DownloadState.Resuming =>
                        $"سرعت: {FormatSpeed(p.SpeedKBps)}  •  زمان باقی‌مانده: {FormatEta(p.Eta)}",
                    DownloadState.Retrying =>
                        $"اتصال قطع شد. تلاش {p.AttemptNumber} از {p.MaxAttempts} — {FormatEta(p.Eta)} دیگر",
                    DownloadState.Connecting =>
                        "اتصال به سرور...",
                    _ => StatusText.Text
                };

                // Only retries get the warning colour; every other state returns the text to the
                // neutral colour.
                StatusText.Foreground = p.State == DownloadState.Retrying
                    ? Brush("#FBBF24")
                    : Brush("#64748B");
            });
        }

        /// <summary>
        /// Hidden until some bytes have arrived, then tiered by KB/s at 5000, 1000 and 300; for
        /// example, 1200 KB/s lands in the second tier and 250 KB/s in the last.
        /// </summary>
        private void UpdateHealthBadge(double speedKBps)
        {
            var progress = _manager.LastProgress;
            if (progress is null || progress.BytesReceived == 0)
            {
                HealthBadge.Visibility = Visibility.Collapsed;
                return;
            }

            HealthBadge.Visibility = Visibility.Visible;

            if (speedKBps >= 5000)
            {
                HealthDot.Fill        = Brush("#10B981");
                HealthText.Text       = "اتصال عالی";
                HealthText.Foreground = Brush("#10B981");
            }
            else if (speedKBps >= 1000)
            {
                HealthDot.Fill        = Brush("#3B82F6");
                HealthText.Text       = "اتصال خوب";
                HealthText.Foreground = Brush("#3B82F6");
            }
            else if (speedKBps >= 300)
            {
                HealthDot.Fill        = Brush("#FBBF24");
                HealthText.Text       = "اتصال متوسط";
                HealthText.Foreground = Brush("#FBBF24");
            }
            else
            {
                HealthDot.Fill        = Brush("#F87171");
                HealthText.Text       = "اتصال ضعیف";
                HealthText.Foreground = Brush("#F87171");
            }
        }

        // ── Phase events ──────────────────────────────────────────────────────────

        private void Manager_PhaseChanged(object sender, DownloadPhase phase)
        {
            Dispatcher.Invoke(() =>
            {
                switch (phase)
                {
                    case DownloadPhase.Completed:
                        ProgressText.Text = "دانلود کامل شد — در حال راه‌اندازی...";
                        StatusText.Text   = "برنامه بسته می‌شود و نسخه جدید راه‌اندازی می‌شود.";
                        StatusText.Foreground = Brush("#4ADE80");
                        PauseResumeButton.IsEnabled = false;

                        // With an empty path nothing is launched and the window stays on the
                        // completed message with pause disabled.
                        var exePath = _manager.DownloadedExePath;
                        if (!string.IsNullOrWhiteSpace(exePath))
                        {
                            // After a 600 ms delay the continuation runs off the UI thread, which
                            // is why it re-enters the dispatcher before touching controls or
                            // calling Shutdown.
                            Task.Delay(600).ContinueWith(_ =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    // The service is disposed as soon as LaunchUpdater returns,
                                    // whether or not the launch worked.
                                    using var service = new UpdateService();
                                    if (service.LaunchUpdater(exePath))
                                    {
                                        // Set before Shutdown so OnClosing treats the update as
                                        // finished and stops cancelling the close.
                                        _updateCompleted = true;
                                        System.Windows.Application.Current.Shutdown();
                                    }
                                    else
                                    {
                                        ProgressText.Text     = "راه‌اندازی ناموفق بود";
                                        StatusText.Text       = "لطفاً برنامه را دستی ببندید و دوباره باز کنید.";
                                        StatusText.Foreground = Brush("#F87171");
                                    }
                                });
                            });
                        }
                        break;

                    case DownloadPhase.Failed:
                        ProgressText.Text     = "دانلود ناموفق";
                        // When the manager recorded no error text, the translator's message for a
                        // null exception is shown.
                        StatusText.Text       = _manager.LastError ?? ExceptionTranslator.Translate(null);
                        StatusText.Foreground = Brush("#F87171");
                        PauseResumeButton.IsEnabled = false;
                        // Only the update button is re-enabled here, whereas Cancelled uses
                        // ResetUI, which also clears the completed flag and relabels the pause
                        // button.
                        ResetUpdateButton();
                        break;

                    case DownloadPhase.Cancelled:
                        ProgressText.Text     = "دانلود لغو شد";
                        StatusText.Text       = "می‌توانید دوباره تلاش کنید.";
                        StatusText.Foreground = Brush("#FBBF24");
                        ResetUI();
                        break;

                    // The button label follows the manager's phase, so pausing and resuming from
                    // anywhere keep it correct.
                    case DownloadPhase.Paused:
                        PauseResumeButton.Content = "▶  ادامه دانلود";
                        ProgressText.Text         = "دانلود متوقف شد";
                        break;

                    case DownloadPhase.Downloading:
                    case DownloadPhase.Resuming:
                        PauseResumeButton.Content = "⏸  توقف دانلود";
                        break;
                }
            });
        }

        // ── Button handlers ───────────────────────────────────────────────────────

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while the manager is already running, which also absorbs repeated clicks.
            if (_manager.IsBusy) return;

            UpdateButton.IsEnabled     = false;
            ProgressSection.Visibility = Visibility.Visible;
            StatusText.Text            = "";
            StatusText.Foreground      = Brush("#64748B");
            PauseResumeButton.Content  = "⏸  توقف دانلود";
            PauseResumeButton.IsEnabled = true;
            PercentText.Text           = "0%";
            ProgressFill.Width         = 0;

            // The controls are reset before Start so the first progress event lands on a clean
            // display.
            _manager.Start(_updateInfo);
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e) => Close();

        private void PauseResumeButton_Click(object sender, RoutedEventArgs e)
        {
            // The toggle is chosen from the manager's IsPaused state, not from the button's
            // current label.
            if (_manager.IsPaused)
                _manager.Resume();
            else
                _manager.Pause();
        }

        // ── UI state ──────────────────────────────────────────────────────────────

        private void ResetUI()
        {
            _updateCompleted            = false;
            UpdateButton.IsEnabled      = true;
            PauseResumeButton.IsEnabled = false;
            PauseResumeButton.Content   = "⏸  توقف دانلود";
        }

        private void ResetUpdateButton()
        {
            UpdateButton.IsEnabled = true;
        }

        // ── Closing ───────────────────────────────────────────────────────────────

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused until the update has launched if it is mandatory or a download is
            // running; an idle optional update, for example closed through Later, closes normally.
            if (!_updateCompleted && (_updateInfo.Mandatory || _manager.IsBusy))
                e.Cancel = true;

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _uiTimer.Stop();
            _manager.ProgressChanged -= Manager_ProgressChanged;
            _manager.PhaseChanged    -= Manager_PhaseChanged;
            base.OnClosed(e);
        }

        // ── Formatters ────────────────────────────────────────────────────────────

        private static string FormatSize(long bytes)
        {
            // Sizes of at least 1,048,576 bytes show in MB with one decimal and smaller ones in
            // whole KB; for example, 1,572,864 bytes gives "1.5 MB" and 512,000 gives "500 KB".
            if (bytes <= 0) return "—";
            double mb = bytes / (1024.0 * 1024.0);
            if (mb >= 1) return $"{mb:0.0} MB";
            double kb = bytes / 1024.0;
            return $"{kb:0} KB";
        }

        private static string FormatSpeed(double kbPerSec)
        {
            // 1024 KB/s and above switch to MB/s; for example, 2048 gives "2.0 MB/s" and 800 gives
            // "800 KB/s".
            if (kbPerSec >= 1024)
                return $"{kbPerSec / 1024.0:0.0} MB/s";
            return $"{kbPerSec:0} KB/s";
        }

        private static string FormatEta(TimeSpan? eta)
        {
            // A missing ETA shows the dash; otherwise it is cut down to the largest whole unit, so
            // 90 seconds reads as 1 minute and 3 h 50 min as 3 hours.
            if (eta is null) return "—";
            var t = eta.Value;
            if (t.TotalSeconds < 1)  return "کمتر از ۱ ثانیه";
            if (t.TotalSeconds < 60) return $"{(int)t.TotalSeconds} ثانیه";
            if (t.TotalMinutes < 60) return $"{(int)t.TotalMinutes} دقیقه";
            return $"{(int)t.TotalHours} ساعت";
        }

        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            // Each call parses the hex string into a new brush and freezes it, which makes it
            // read-only and usable from any thread.
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!);
            brush.Freeze();
            return brush;
        }
    }
}
