/*
 * Shows a short-lived notification window. ShowToast sets the text, optionally applies an accent
 * color, positions and shows the window, slides it in from the right and starts an auto-close
 * timer. Every close path (timer tick, a click on the toast body, the × button) goes through
 * StartClose. StartClose slides the window out and closes it when that animation completes, and
 * the _closing flag turns any later trigger into a no-op. A click on the body raises Clicked
 * before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GalmeLin.APP
{
    /// <summary>
    /// یک پنجره‌ی شناور که یک اعلان را به صورت انیمیشنی (اسلاید از سمت راست) نمایش می‌دهد.
    /// </summary>
    public partial class ToastNotificationWindow : Window
    {
        private DispatcherTimer? _autoCloseTimer;
        /// <summary>
        /// Set once closing begins, so the timer and a click arriving together still start only one
        /// slide-out.
        /// </summary>
        private bool _closing;

        public ToastNotificationWindow()
        {
            InitializeComponent();
            MouseLeftButtonDown += Toast_MouseLeftButtonDown;
        }

        /// <summary>
        /// نمایش اعلان با آیکون، عنوان و پیام و یک رنگ تأکیدی (هگز) که روی حاشیه و
        /// پس‌زمینه‌ی گرادیانی اعلان اِعمال می‌شود.
        /// </summary>
        public void ShowToast(string icon, string title, string message, string accentColor,
                              TimeSpan duration, double targetLeft, double targetTop)
        {
            IconText.Text = icon;
            TitleText.Text = title;
            MessageText.Text = message;

            // An empty or whitespace accent skips coloring and leaves the XAML defaults.
            if (!string.IsNullOrWhiteSpace(accentColor))
            {
                try
                {
                    var c = (Color)ColorConverter.ConvertFromString(accentColor);
                    RootBorder.BorderBrush = new SolidColorBrush(c);
                    // The gradient is applied only when the root's child is a Grid whose first
                    // child is a Border; otherwise only the border brush changes.
                    if (RootBorder.Child is Grid g && g.Children.Count > 0 && g.Children[0] is Border tint)
                    {
                        var grad = new LinearGradientBrush
                        {
                            StartPoint = new Point(0, 0),
                            EndPoint = new Point(1, 1)
                        };
                        grad.GradientStops.Add(new GradientStop(c, 0.0));
                        // The gradient runs from the accent at top-left to a color 40% darker at
                        // bottom-right.
                        grad.GradientStops.Add(new GradientStop(DarkenColor(c, 0.40), 1.0));
                        tint.Background = grad;
                    }
                }
                catch { /* اگر رنگ نامعتبر باشد، همان رنگ پایه‌ی XAML می‌ماند */ }
            }

            Left = targetLeft;
            Top = targetTop;
            Show();

            // Moves from 420 units right of the resting position to 0 over 340 ms, slowing as it
            // lands.
            var slideIn = new DoubleAnimation
            {
                From = 420,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(340),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            SlideTransform.BeginAnimation(TranslateTransform.XProperty, slideIn);

            // A zero or negative duration falls back to 5 seconds.
            _autoCloseTimer = new DispatcherTimer { Interval = duration <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : duration };
            _autoCloseTimer.Tick += (_, _) =>
            {
                _autoCloseTimer?.Stop();
                StartClose();
            };
            _autoCloseTimer.Start();
        }

        /// <summary>رخداد کلیک روی خود نوتیفیکیشن.</summary>
        public event EventHandler? Clicked;

        private void Toast_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // اگر روی دگمه‌ی × کلیک شده، بگذار Button خودش عمل کند (Click خواهد خورد).
            if (CloseButton.IsMouseOver) return;
            // Clicked is raised before closing starts, so its handlers run while the toast is
            // still on screen.
            Clicked?.Invoke(this, EventArgs.Empty);
            StartClose();
        }

        private void StartClose()
        {
            if (_closing) return;
            _closing = true;
            // Stops the timer so it cannot tick again during the slide-out.
            try { _autoCloseTimer?.Stop(); } catch { }

            var slideOut = new DoubleAnimation
            {
                From = 0,
                To = 420,
                Duration = TimeSpan.FromMilliseconds(240),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            // The window closes only after the slide-out finishes, so the animation is visible.
            slideOut.Completed += (_, _) =>
            {
                try { Close(); } catch { }
            };
            SlideTransform.BeginAnimation(TranslateTransform.XProperty, slideOut);
        }

        /// <summary>تیره کردن یک رنگ با ضریب مشخص.</summary>
        private static Color DarkenColor(Color c, double amount)
        {
            // Each channel is scaled by (1 − amount): red 200 with 0.40 gives 200 − 80 = 120. Max
            // keeps an amount above 1 from going below zero, and FromRgb returns an opaque color.
            var r = (byte)Math.Max(0, c.R - c.R * amount);
            var g = (byte)Math.Max(0, c.G - c.G * amount);
            var b = (byte)Math.Max(0, c.B - c.B * amount);
            return Color.FromRgb(r, g, b);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            StartClose();
        }

        protected override void OnClosed(EventArgs e)
        {
            try { _autoCloseTimer?.Stop(); } catch { }
            // Dropping the reference means the closed window no longer holds its timer.
            _autoCloseTimer = null;
            base.OnClosed(e);
        }
    }
}
