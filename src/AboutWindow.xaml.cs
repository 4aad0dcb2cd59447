/*
 * Shows an about dialog that displays the running version, lets the borderless window be dragged
 * by its title bar and closed, and runs two endless decorative animations. The version text is
 * filled in the constructor, while the animations wait for the Loaded event and are guarded by a
 * flag so they start at most once per window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Set on the first call to StartVisualEffects, so a repeated Loaded event cannot stack
        /// duplicate animations on the same transforms.
        /// </summary>
        private bool _effectsStarted;

        public AboutWindow()
        {
            InitializeComponent();
            Loaded += AboutWindow_Loaded;
            // Any failure in the version lookup is swallowed, which leaves the text defined in the
            // markup in place.
            LoadAppVersion();
        }
        private void LoadAppVersion()
        {
            try
            {
                var version = UpdateService.GetCurrentVersion();
                if (VersionText != null)
                {
                    VersionText.Text = "نسخه " + version;
                }
            }
            catch
            {
            }
        }

        private void AboutWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartVisualEffects();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left button is down, so the state is checked first;
                // the empty catch absorbs anything that still throws.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch
            {
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch
            {
            }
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
        }

        private void StartLogoBreathing()
        {
            try
            {
                if (LogoScale == null)
                {
                    return;
                }

                // One easing instance is shared by both axes, and the settings are identical, so X
                // and Y stay in step: the logo grows from 1.0 to 1.06 and back, a 5.6 second cycle
                // because AutoReverse adds the 2.8 second return.
                var easing = new SineEase
                {
                    EasingMode = EasingMode.EaseInOut
                };

                var scaleXAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.06,
                    Duration = TimeSpan.FromSeconds(2.8),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = easing
                };

                var scaleYAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.06,
                    Duration = TimeSpan.FromSeconds(2.8),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = easing
                };

                LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
                LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
            }
            catch (Exception ex)
            {
                // A failure is logged, not rethrown, so the window still opens without the effect.
                AppLogger.Warning(
                    $"About StartLogoBreathing failed: {ex.Message}",
                    "UI");
            }
        }
        private void StartCardBorderRotate()
        {
            try
            {
                if (CardBorderRotate == null)
                {
                    return;
                }

                // No AutoReverse here: each 6 second pass runs from 0 to 360 and restarts at 0,
                // which looks continuous because both are the same angle.
                var rotateAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromSeconds(6),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                CardBorderRotate.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    $"About StartCardBorderRotate failed: {ex.Message}",
                    "UI");
            }
        }
    }
}
