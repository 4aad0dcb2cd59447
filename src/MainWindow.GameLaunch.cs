/*
 * Builds the visual parts of a game card and runs the actions behind it: hover motion and
 * lighting, a cover taken from an image file or a fallback icon, and the launch, VPN and
 * path-repair flows. Cover and icon lookups both start from paths that _gameManager resolves, and
 * every image they return is frozen and decoded at a capped size. Starting a game goes through
 * StartGameWithVpnAsync, which makes sure the game's VPN is up and only then calls LaunchGame.
 * Path repair searches candidate folders on a background thread and hands over to
 * ManualRepairGamePath when nothing is found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using GalmeLin.Services.Vpn;
using MessageBox = System.Windows.MessageBox;

namespace GalmeLin.APP;

public partial class MainWindow
{
    /// <summary>
    /// Gives a card a hover effect made of a scale and a skew transform plus a radial light layer
    /// that follows the pointer. The three event lambdas capture these objects, so each card keeps
    /// its own animation state. Calling this twice on one card replaces the RenderTransform while
    /// the earlier handlers keep animating the old transforms.
    /// </summary>
    private static void AttachCardHoverAnimation(Border card, System.Windows.Media.Effects.DropShadowEffect shadow)
    {
        var scale = new System.Windows.Media.ScaleTransform(1, 1);
        var skew = new System.Windows.Media.SkewTransform(0, 0);
        // The group applies its children in order, so scale comes before skew, and both pivot on
        // the card center set below.
        var tg = new System.Windows.Media.TransformGroup();
        tg.Children.Add(scale);
        tg.Children.Add(skew);
        card.RenderTransform = tg;
        card.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

        // The overlay ignores hit testing so it never takes mouse events from the content beneath
        // it. It starts invisible and only shows through the enter animation.
        var lightOverlay = new Border
        {
            IsHitTestVisible = false,
            Opacity = 0,
            CornerRadius = new CornerRadius(14)
        };
        // A radius of 0.8 in relative units spreads the light over most of the card. White fades
        // from full alpha at the center to fully transparent at the rim.
        lightOverlay.Background = new System.Windows.Media.RadialGradientBrush
        {
            RadiusX = 0.8,
            RadiusY = 0.8,
            GradientStops = new System.Windows.Media.GradientStopCollection
            {
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(255, 255, 255, 255), 0.0),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 1.0),
            }
        };
        // The overlay is placed only when the card's child is a Grid. With any other child the
        // opacity animations still run on an overlay that is not in the visual tree.
        if (card.Child is Grid innerGrid)
        {
            // A row span of 100 lets the overlay cover every row of the grid, for any row count up
            // to that number.
            Grid.SetRowSpan(lightOverlay, 100);
            innerGrid.Children.Add(lightOverlay);
        }

        card.MouseMove += (_, ev) =>
        {
            try
            {
                var pos = ev.GetPosition(card);
                var w = card.ActualWidth;
                var h = card.ActualHeight;
                // Returns before any division while the card has not been laid out yet.
                if (w <= 0 || h <= 0) return;

                // Pointer position as a fraction of the card: 0 at the left or top edge and 1 at
                // the right or bottom. This is the relative coordinate system the brush center
                // uses by default.
                var mx = pos.X / w;
                var my = pos.Y / h;

                // نور → ماوس
                if (lightOverlay.Background is System.Windows.Media.RadialGradientBrush rgb)
                {
                    rgb.Center = new System.Windows.Point(mx, my);
                    rgb.GradientOrigin = new System.Windows.Point(mx, my);
                }

                // Offset from the center scaled to -1..1. For a card 200 wide with the pointer at
                // X=150, tiltX = (150-100)/100 = 0.5. Y is negated so the top half gives a
                // positive tilt.
                var tiltX = (pos.X - w / 2) / (w / 2);
                var tiltY = -((pos.Y - h / 2) / (h / 2));

                // تکان از جهت حرکت ماوس
                const double TiltAmplitude = 8.0;
                // The clamp keeps the skew within ±8 degrees even when the reported position lies
                // just outside the card. A tiltX of 0.5 gives 4 degrees.
                var targetSkewX = Math.Max(-1, Math.Min(1, tiltX)) * TiltAmplitude;
                var targetSkewY = Math.Max(-1, Math.Min(1, tiltY)) * TiltAmplitude;

                // The axes cross over: vertical tilt drives AngleX and horizontal tilt drives
                // AngleY. Each move starts a new 90 ms animation from the current animated value,
                // so rapid moves are smoothed instead of jumping.
                var rx = new System.Windows.Media.Animation.DoubleAnimation(targetSkewY, TimeSpan.FromMilliseconds(90))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                };
                var ry = new System.Windows.Media.Animation.DoubleAnimation(targetSkewX, TimeSpan.FromMilliseconds(90))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                };
                skew.BeginAnimation(System.Windows.Media.SkewTransform.AngleXProperty, rx);
                skew.BeginAnimation(System.Windows.Media.SkewTransform.AngleYProperty, ry);
            }
            catch { }
        };

        // مقیاس بزرگ‌تر + نور قوی‌تر
        card.MouseEnter += (_, _) =>
        {
            // On enter, the card grows 4 percent, the shadow widens and darkens, and the light
            // layer rises to 30 percent opacity.
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var sx = new System.Windows.Media.Animation.DoubleAnimation(1.04, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease };
            var sy = new System.Windows.Media.Animation.DoubleAnimation(1.04, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease };
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, sx);
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, sy);

            var blur = new System.Windows.Media.Animation.DoubleAnimation(34, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease };
            var op = new System.Windows.Media.Animation.DoubleAnimation(0.38, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease };
            shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, blur);
            shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, op);

            // نور قوی‌تر
            var lightOpacity = new System.Windows.Media.Animation.DoubleAnimation(0.30, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease };
            lightOverlay.BeginAnimation(UIElement.OpacityProperty, lightOpacity);

            // Background and border switch to hover colors, and MouseLeave sets the resting pair,
            // so the two handlers have to be changed together.
            card.Background = Brush("#111D31");
            card.BorderBrush = Brush("#334155");
        };
        // Leave reverses every enter change. It also eases the skew back to zero, because
        // MouseMove leaves it at the last tilt.
        card.MouseLeave += (_, _) =>
        {
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var sx = new System.Windows.Media.Animation.DoubleAnimation(1.0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            var sy = new System.Windows.Media.Animation.DoubleAnimation(1.0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, sx);
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, sy);

            var skewXAnim = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(300)) { EasingFunction = ease };
            var skewYAnim = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(300)) { EasingFunction = ease };
            skew.BeginAnimation(System.Windows.Media.SkewTransform.AngleXProperty, skewXAnim);
            skew.BeginAnimation(System.Windows.Media.SkewTransform.AngleYProperty, skewYAnim);

            // After the first hover these shadow values become the resting state, whatever the
            // shadow was set to before this method ran.
            var blur = new System.Windows.Media.Animation.DoubleAnimation(20, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            var op = new System.Windows.Media.Animation.DoubleAnimation(0.20, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, blur);
            shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, op);

            var lightOpacity = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            lightOverlay.BeginAnimation(UIElement.OpacityProperty, lightOpacity);

            card.Background = Brush("#0D1626");
            card.BorderBrush = Brush("#1A2438");
        };
    }

    // ============================================================
    // Game Cover — تصویر بزرگ بازی با fallback
    // ============================================================
    private Border CreateGameCover(GameInfo game, bool executableExists)
    {
        // Only the top corners are rounded, so the cover sits flush on the card body. ClipToBounds
        // trims the cropped image and the fallback rings that overflow the edges. The gradient
        // backdrop shows wherever nothing covers it.
        var coverContainer = new Border
        {
            CornerRadius = new CornerRadius(14, 14, 0, 0),
            ClipToBounds = true,
            Background = new System.Windows.Media.LinearGradientBrush(CreateColor("#1E3A8A"), CreateColor("#0F172A"), 135)
        };

        var coverGrid = new Grid();

        // A non-null cover selects the image layout. Further down it also decides whether the name
        // is drawn over the cover.
        var coverImage = LoadGameCoverImage(game);
        if (coverImage != null)
        {
            // UniformToFill fills the whole area and crops the overflow, so covers of any aspect
            // ratio keep the same card height.
            var imgControl = new Image
            {
                Source = coverImage,
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            coverGrid.Children.Add(imgControl);

            // Overlay تار پایین برای خوانایی متن
            var gradOverlay = new Border
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Height = 60
            };
            // The 60-pixel strip fades from transparent at the top to black at alpha 180 of 255 at
            // the bottom, so the white title stays readable over light images.
            var gradBrush = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1)
            };
            gradBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 0));
            gradBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(180, 0, 0, 0), 1));
            gradOverlay.Background = gradBrush;
            coverGrid.Children.Add(gradOverlay);
        }
        else
        {
            // fallback: gradient card با حلقه‌های تزئینی + آیکن
            // حلقه بزرگ چپ-بالا
            var ring1 = new System.Windows.Shapes.Ellipse
            {
                Width = 140, Height = 140,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(35, 96, 165, 250)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(-55, -60, 0, 0)
            };
            // The 140-wide ring is pulled 55 left and 60 up, so about 85 by 80 pixels of its box
            // stay inside the clipped cover. The 110-wide ring below shows about 65 by 65 at the
            // opposite corner.
            coverGrid.Children.Add(ring1);

            // حلقه کوچک راست-پایین
            var ring2 = new System.Windows.Shapes.Ellipse
            {
                Width = 110, Height = 110,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(28, 59, 130, 246)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -45, -45)
            };
            coverGrid.Children.Add(ring2);

            // کانتینر آیکن/ایموجی
            var iconImage = LoadGameIcon(game);
            // Taking a 1-pixel border and 10 pixels of padding from each side of 70 leaves 48 by
            // 48 for the icon or glyph.
            var iconBg = new Border
            {
                Width = 70, Height = 70,
                CornerRadius = new CornerRadius(16),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(155, 8, 13, 24)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // The game icon is used when one can be loaded; otherwise a text glyph fills the box.
            if (iconImage != null)
            {
                iconBg.Child = new Image { Source = iconImage, Stretch = System.Windows.Media.Stretch.Uniform };
            }
            else
            {
                iconBg.Child = new TextBlock
                {
                    Text = "🎮",
                    FontSize = 32,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
            }

            coverGrid.Children.Add(iconBg);
        }

        // نام بازی روی cover (فقط وقتی تصویر داریم)
        if (coverImage != null)
        {
            var titleOverlay = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(12, 0, 12, 10)
            };
            // A blank or missing name shows a fixed placeholder word instead. Long names are cut
            // with an ellipsis rather than wrapped.
            titleOverlay.Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(game.Name) ? "بازی" : game.Name,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9, Color = System.Windows.Media.Colors.Black
                }
            };
            coverGrid.Children.Add(titleOverlay);
        }

        coverContainer.Child = coverGrid;
        return coverContainer;
    }

    private ImageSource? LoadGameCoverImage(GameInfo game)
    {
        try
        {
            // Path resolution goes through _gameManager, so covers are looked up next to the same
            // executable the launcher would start.
            var exePath = _gameManager.ResolveExecutablePath(game);
            var exeDir = !string.IsNullOrWhiteSpace(exePath) ? Path.GetDirectoryName(exePath) : null;

            // ۱. cover در کنار exe بازی
            if (!string.IsNullOrWhiteSpace(exeDir) && Directory.Exists(exeDir))
            {
                // Names are tried in this order, and the first file that both exists and decodes
                // wins. A file that fails to decode is skipped and the search goes on.
                var coverNames = new[] { "cover.jpg", "cover.jpeg", "cover.png", "Cover.jpg", "Cover.png", "poster.jpg", "poster.png", "banner.jpg", "banner.png" };
                foreach (var cn in coverNames)
                {
                    var candidate = Path.Combine(exeDir, cn);
                    if (File.Exists(candidate))
                    {
                        var bmp = LoadBitmap(candidate);
                        if (bmp != null)
                        {
                            AppLogger.Info($"Cover loaded from exe dir: {candidate}", "UI");
                            return bmp;
                        }
                    }
                }
            }

            // ۲. cover در AppData (دانلود شده)
            var appDataCovers = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalmeLin", "Covers");
            // The second source is a per-user folder keyed by game Id, and without an Id this step
            // is skipped. An Id of abc looks for abc.jpg, abc.jpeg, then abc.png.
            if (Directory.Exists(appDataCovers) && !string.IsNullOrWhiteSpace(game.Id))
            {
                foreach (var ext in new[] { ".jpg", ".jpeg", ".png" })
                {
                    var candidate = Path.Combine(appDataCovers, $"{game.Id}{ext}");
                    if (File.Exists(candidate))
                    {
                        var bmp = LoadBitmap(candidate);
                        if (bmp != null)
                        {
                            AppLogger.Info($"Cover loaded from AppData: {candidate}", "UI");
                            return bmp;
                        }
                    }
                }
            }
        }
        catch (Exception cex)
        {
            // Any exception, including one from path resolution, is logged. The caller then gets
            // null, which selects the fallback cover.
            AppLogger.Warning($"Cover load failed for '{game.Name}': {cex.Message}", "UI");
        }
        return null;
    }

    private static ImageSource? LoadBitmap(string path)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is capped, so the height follows the aspect ratio: a 1920 by 1080
            // file decodes to 480 by 270.
            bmp.DecodePixelWidth = 480;
            bmp.EndInit();
            // Freezing makes the bitmap immutable and usable from any thread.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private ImageSource? LoadGameIcon(GameInfo game)
    {
        try
        {
            // An explicit icon file takes priority over the executable's own shell icon.
            var iconPath = _gameManager.ResolveIconPath(game);
            if (!string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath))
            {
                var imgBitmap = new System.Windows.Media.Imaging.BitmapImage();
                imgBitmap.BeginInit();
                imgBitmap.UriSource = new Uri(iconPath, UriKind.Absolute);
                imgBitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // Both dimensions are set, so the icon is decoded to exactly 128 by 128 and a
                // non-square source is stretched.
                imgBitmap.DecodePixelWidth = 128;
                imgBitmap.DecodePixelHeight = 128;
                imgBitmap.EndInit();
                imgBitmap.Freeze();
                return imgBitmap;
            }

            var executablePath = _gameManager.ResolveExecutablePath(game);
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) return null;

            var shellInfo = new SHFILEINFO();
            var shellInfoSize = (uint)Marshal.SizeOf<SHFILEINFO>();
            // The shell lookup fills shellInfo with an icon handle. If the default request yields
            // no handle, the retry adds the small-icon flag.
            var iconResult = SHGetFileInfo(executablePath, 0, out shellInfo, shellInfoSize, SHGFI_ICON);
            if (iconResult == IntPtr.Zero || shellInfo.hIcon == IntPtr.Zero)
            {
                iconResult = SHGetFileInfo(executablePath, 0, out shellInfo, shellInfoSize, SHGFI_ICON | SHGFI_SMALLICON);
            }
            if (iconResult == IntPtr.Zero || shellInfo.hIcon == IntPtr.Zero) return null;

            // The finally block releases the handle that SHGetFileInfo handed over, even when the
            // conversion throws.
            try
            {
                // The icon is copied into a 128 by 128 BitmapSource, so the handle is no longer
                // needed afterwards.
                var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    shellInfo.hIcon, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(128, 128));
                bitmapSource.Freeze();
                return bitmapSource;
            }
            finally { DestroyIcon(shellInfo.hIcon); }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Could not load game icon. Game='{game.Name}', Error='{ex.Message}'", "UI");
            return null;
        }
    }

    private Process? LaunchGame(GameInfo game)
    {
        try
        {
            var executable = _gameManager.ResolveExecutablePath(game);
            // A missing file is reported to the user here, so callers only need to check for null.
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
            {
                MessageBox.Show(Bidi("فایل بازی پیدا نشد."), "کافه بازی ها", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            var workingDirectory = _gameManager.ResolveWorkingDirectory(game);
            // Without a configured working directory the executable's own folder is used, so
            // relative paths inside the game resolve next to it.
            if (string.IsNullOrWhiteSpace(workingDirectory)) workingDirectory = Path.GetDirectoryName(executable) ?? string.Empty;
            // A null argument list becomes empty. With shell execution Process.Start can return
            // null when no new process is started, and that null is passed through unchanged.
            var startInfo = new ProcessStartInfo { FileName = executable, WorkingDirectory = workingDirectory, Arguments = game.Arguments ?? string.Empty, UseShellExecute = true };
            AppLogger.Info($"Launching game. Name='{game.Name}', Exe='{executable}', WorkingDirectory='{workingDirectory}', Arguments='{game.Arguments}'", "GAME");
            return Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // Errors are logged with the exception and shown to the user, and null is returned
            // instead of rethrowing.
            AppLogger.Error($"LaunchGame failed. Game='{game.Name}'", "GAME", ex);
            MessageBox.Show(Bidi("خطا هنگام اجرای بازی." + Environment.NewLine + Environment.NewLine + TechnicalMessage(ex.Message)),
                "کافه بازی ها", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>
    /// Brings up the VPN the game is set to (PPTP, else OpenVPN) unless it is already up, then
    /// launches the game. When the switch fails, TrySwitchVpnAsync has told the user why and the
    /// game is not started. The details window calls this without a button.
    /// </summary>
    private async Task StartGameWithVpnAsync(GameInfo game, Button? playButton)
    {
        // The button stays disabled through the whole await chain, so a second click cannot start
        // another VPN switch or launch. The finally block re-enables it on every exit path,
        // including the early return.
        if (playButton != null) playButton.IsEnabled = false;
        try
        {
            // PPTP is chosen only when the trimmed value matches "PPTP" ignoring case; null, empty
            // or any other value means OpenVPN. For example, " pptp " gives Pptp and "L2TP" gives
            // OpenVpn.
            var target = string.Equals(game.VpnProtocol?.Trim(), "PPTP", StringComparison.OrdinalIgnoreCase)
                ? VpnType.Pptp
                : VpnType.OpenVpn;
            bool connected = target == VpnType.Pptp
                ? await _vpnCoordinator.IsPptpConnectedAsync()
                : await _vpnCoordinator.IsOpenVpnConnectedAsync();

            // A switch is attempted only when the live check reports the target as down, so an
            // existing tunnel is reused.
            if (!connected)
            {
                await TrySwitchVpnAsync(target);
                // TrySwitchVpnAsync ends with a refresh of both flags.
                connected = target == VpnType.Pptp ? _pptpConnected : _ovpnConnected;
            }

            if (!connected)
            {
                AppLogger.Warning($"Game not started: VPN is not connected. Game='{game.Name}', Vpn={target}", "GAME");
                return;
            }

            // The returned Process is not kept, because LaunchGame has already shown any launch
            // error.
            LaunchGame(game);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"StartGameWithVpn failed. Game='{game.Name}'", "GAME", ex);
            MessageBox.Show(Bidi("خطا هنگام اجرای بازی." + Environment.NewLine + Environment.NewLine + TechnicalMessage(ex.Message)),
                "کافه بازی ها", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (playButton != null) playButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The details window only records what the user asked for; the action runs here once it has
    /// closed.
    /// </summary>
    private async Task OpenGameDetailsWindowAsync(GameInfo game)
    {
        try
        {
            // Owner keeps the dialog tied to this window, and ShowDialog blocks until the user
            // closes it.
            var window = new GalmeLin.APP.Catalog.Views.GameDetailsWindow(game, _gameManager) { Owner = this };
            window.ShowDialog();

            // Flags are checked in a fixed order, so if several were set only one runs: start
            // first, then edit, then delete. When no flag is set, the cards are reloaded.
            if (window.StartRequested) await StartGameWithVpnAsync(game, null);
            else if (window.EditRequested) EditGame(game);
            else if (window.DeleteRequested) DeleteGame(game);
            // A path repaired in the window was saved there; the cards are rebuilt to show it.
            else LoadGames();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Could not open GameDetailsWindow. Game='{game.Name}'", "GAME", ex);
            MessageBox.Show(Bidi("باز کردن جزئیات بازی با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(ex.Message)),
                "کافه بازی ها", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task RepairGamePathAsync(GameInfo game)
    {
        try
        {
            // The file name comes from the resolved path when there is one, else from the stored
            // path; for example, D:\Games\Title\game.exe gives game.exe. With neither, only manual
            // repair is possible.
            var oldExecutablePath = _gameManager.ResolveExecutablePath(game);
            var executableName = string.IsNullOrWhiteSpace(oldExecutablePath) ? Path.GetFileName(game.ExecutablePath) : Path.GetFileName(oldExecutablePath);
            if (string.IsNullOrWhiteSpace(executableName)) { ManualRepairGamePath(game); return; }

            AppLogger.Info($"Attempting automatic game path repair. Game='{game.Name}', Executable='{executableName}'", "GAME");

            // The previous cursor is restored in finally, so a failing search never leaves the
            // window showing busy.
            var previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            string? foundPath = null;
            // The directory walk runs on the thread pool, so the window keeps responding during a
            // search that may visit many folders.
            try { foundPath = await Task.Run(() => FindGameExecutable(oldExecutablePath, executableName)); }
            finally { Mouse.OverrideCursor = previousCursor; }

            // The result is checked again before it is saved, since an empty or vanished path must
            // not be stored.
            if (!string.IsNullOrWhiteSpace(foundPath) && File.Exists(foundPath))
            {
                // The new path is stored first. Then the cards are rebuilt so they pick it up, and
                // only then is the user told.
                ApplyRepairedGamePath(game, foundPath);
                AppLogger.Info($"Game path repaired automatically. Game='{game.Name}', Path='{foundPath}'", "GAME");
                LoadGames();
                MessageBox.Show(Bidi($"مسیر بازی «{Isolate(game.Name)}» به\u200Cصورت خودکار پیدا و اصلاح شد."), "کافه بازی ها", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AppLogger.Info($"Automatic game path repair did not find the executable. Game='{game.Name}', Executable='{executableName}'", "GAME");
            ManualRepairGamePath(game);
        }
        catch (Exception ex) { AppLogger.Error("Automatic game path repair failed. Game='" + game.Name + "'", "GAME", ex); ManualRepairGamePath(game); }
    }

    private static string FindGameExecutable(string oldExecutablePath, string executableName)
    {
        try
        {
            // Candidates are searched in insertion order and the first hit wins. Places near the
            // old location therefore come before broad system and user folders.
            var candidateDirectories = new System.Collections.Generic.List<string>();
            var oldDirectory = Path.GetDirectoryName(oldExecutablePath);
            if (!string.IsNullOrWhiteSpace(oldDirectory) && Directory.Exists(oldDirectory))
            {
                candidateDirectories.Add(oldDirectory);
                var parent = Directory.GetParent(oldDirectory);
                // Adds up to two ancestors. For D:\Games\Studio\Title these are D:\Games\Studio
                // and D:\Games.
                for (var i = 0; i < 2 && parent != null; i++, parent = parent.Parent) candidateDirectories.Add(parent.FullName);
            }
            // The drive root comes from the old path even when the old folder is gone, so a game
            // moved elsewhere on the same drive can still be reached.
            var driveRoot = Path.GetPathRoot(oldExecutablePath);
            if (!string.IsNullOrWhiteSpace(driveRoot) && Directory.Exists(driveRoot)) candidateDirectories.Add(driveRoot);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            AddIfDirectoryExists(candidateDirectories, localAppData);
            AddIfDirectoryExists(candidateDirectories, programFiles);
            AddIfDirectoryExists(candidateDirectories, programFilesX86);
            AddIfDirectoryExists(candidateDirectories, Path.Combine(userProfile, "Desktop"));
            AddIfDirectoryExists(candidateDirectories, Path.Combine(userProfile, "Downloads"));
            AddIfDirectoryExists(candidateDirectories, Path.Combine(userProfile, "Documents"));
            AddIfDirectoryExists(candidateDirectories, Path.Combine(userProfile, "Games"));

            // Duplicates are removed ignoring case, so a folder reached both as an ancestor and as
            // the drive root is walked once.
            foreach (var directory in candidateDirectories.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                // Every candidate gets the same limits, depth 4 and 12000 folders, whether it is a
                // small game folder or a whole drive.
                var found = SearchDirectoryTree(directory, executableName, maxDepth: 4, maxVisitedDirectories: 12000);
                if (!string.IsNullOrWhiteSpace(found)) return found;
            }
        }
        catch { }
        // Getting here through no match or a swallowed exception makes RepairGamePathAsync fall
        // back to manual repair.
        return null;
    }
}
