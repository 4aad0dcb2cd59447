/*
 * Builds the game-library parts of the main window: an eased number counter, signal bars driven by
 * a ping string, a room-count refresh, shimmering placeholder cards, an empty-library card and the
 * game cards themselves. A game card resolves its executable path once through GetGameStatus and
 * reuses that path for the cover, the status pill, the version line and the play button.
 * Placeholders use the same 260×340 size and margin as real cards, so swapping them in does not
 * shift the layout. The counter keeps at most one running timer per TextBlock in _activeCounters,
 * and a later call on the same target cancels the earlier one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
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
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using Microsoft.AspNetCore.SignalR.Client;
namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Counts a TextBlock from fromValue to toValue with a 30 ms DispatcherTimer. The timer
        /// ticks on the UI thread, so the handler can set Text directly. A new call starts again
        /// from fromValue, not from whatever value an interrupted animation had reached.
        /// </summary>
        private void AnimateNumberCounter(TextBlock target, int fromValue, int toValue, int durationMs = 900)
        {
            if (target is null)
                return;

            // Stop previous animation if one is active on this target
            if (_activeCounters.TryGetValue(target, out var oldTimer))
            {
                // Stopping the previous timer keeps two animations from writing to the same
                // TextBlock in turn.
                oldTimer.Stop();
                _activeCounters.Remove(target);
            }

            // Equal values need no animation, so the text is set at once and no timer is
            // registered.
            if (fromValue == toValue)
            {
                target.Text = toValue.ToString();
                return;
            }

            int startValue = fromValue;
            int endValue = toValue;
            // With the default 900 ms this gives 900 / 30 = 30 steps. Any durationMs under 30
            // divides to 0 and is clamped to 1, so the first tick jumps straight to the end value.
            int steps = Math.Max(1, durationMs / 30); // 30ms intervals
            int currentStep = 0;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            timer.Tick += (_, _) =>
            {
                // The last tick writes endValue exactly, because the eased values in between are
                // truncated by the int cast and can fall short of the target.
                currentStep++;
                if (currentStep >= steps)
                {
                    target.Text = endValue.ToString();
                    timer.Stop();
                    _activeCounters.Remove(target);
                    return;
                }

                // Worked example: with 30 steps, tick 15 gives progress 0.5 and eased 1 − 0.5³ =
                // 0.875. Counting from 0 to 100, that tick shows 87.
                double progress = (double)currentStep / steps;
                // Ease-out cubic for smooth deceleration
                double easedProgress = 1 - Math.Pow(1 - progress, 3);
                int currentValue = (int)(startValue + (endValue - startValue) * easedProgress);
                target.Text = currentValue.ToString();
            };

            // Registering the timer lets a later call cancel it, and the tick handler removes the
            // entry again when the count finishes.
            _activeCounters[target] = timer;
            timer.Start();
        }

        /// <summary>
        /// Turns a round-trip text into four bars. The first run of digits is read as the value, so
        /// "87 ms" gives 87, and "12.7" reads as 12. Below 50 lights all four bars, below 100
        /// lights three, below 180 lights two with the fair brush, and anything higher lights one
        /// with the poor brush. Null, blank or digit-free text, or a digit run too large for an
        /// int, leaves all bars empty.
        /// </summary>
        private void UpdateSignalBars(
            string rttText,
            Rectangle bar1,
            Rectangle bar2,
            Rectangle bar3,
            Rectangle bar4)
        {
            // If any bar is missing, none of them is touched, so the four never show a mixed
            // state.
            if (bar1 is null || bar2 is null || bar3 is null || bar4 is null)
                return;

            var empty = Brush("#334155");
            var excellent = Brush("#10B981");
            var fair = Brush("#F59E0B");
            var poor = Brush("#EF4444");

            int? ping = null;
            if (!string.IsNullOrWhiteSpace(rttText))
            {
                var match = Regex.Match(rttText, @"(\d+)");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int parsed))
                    ping = parsed;
            }

            // Any parse failure ends here with every bar set to the empty brush, which clears a
            // reading left from an earlier call.
            if (ping is null)
            {
                bar1.Fill = empty;
                bar2.Fill = empty;
                bar3.Fill = empty;
                bar4.Fill = empty;
                return;
            }

            if (ping.Value < 50)
            {
                bar1.Fill = excellent;
                bar2.Fill = excellent;
                bar3.Fill = excellent;
                bar4.Fill = excellent;
            }
            else if (ping.Value < 100)
            {
                bar1.Fill = excellent;
                bar2.Fill = excellent;
                bar3.Fill = excellent;
                bar4.Fill = empty;
            }
            else if (ping.Value < 180)
            {
                bar1.Fill = fair;
                bar2.Fill = fair;
                bar3.Fill = empty;
                bar4.Fill = empty;
            }
            else
            {
                bar1.Fill = poor;
                bar2.Fill = empty;
                bar3.Fill = empty;
                bar4.Fill = empty;
            }
        }

        /// <summary>
        /// Fetches the room list and animates the hero counter from the count shown last to the new
        /// count. If the fetch fails, the counter shows a dash and _lastRoomsCount keeps its old
        /// value, so the next successful refresh animates from the last known count.
        /// </summary>
        private async Task RefreshHeroStatsAsync()
        {
            try
            {
                // Fetch actual rooms count from API
                try
                {
                    // A new RoomClient is created for each refresh.
                    var client = new RoomClient();
                    var rooms = await client.GetRoomsAsync();
                    if (HeroRoomsCount is not null)
                    {
                        // The old count is read before the field is overwritten, so the counter
                        // starts from the previously shown number. On the first call that is the
                        // field's starting value.
                        int oldValue = _lastRoomsCount;
                        _lastRoomsCount = rooms.Count;
                        AnimateNumberCounter(HeroRoomsCount, oldValue, rooms.Count);
                    }
                }
                catch
                {
                    if (HeroRoomsCount is not null)
                        HeroRoomsCount.Text = "—";
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"RefreshHeroStats failed: {ex.Message}", "UI");
            }
        }

        /// <summary>
        /// Builds a loading placeholder with the same size, margin, corner radius and background as
        /// CreateGameCard. It has a cover block, a title bar and status and button bars, with a
        /// light band sweeping across them.
        /// </summary>
        private Border CreateSkeletonCard()
        {
            var border = new Border
            {
                Width = 260,
                Height = 340,
                Margin = new Thickness(0, 0, 14, 14),
                CornerRadius = new CornerRadius(14),
                Background = Brush("#0D1626"),
                BorderBrush = Brush("#1A2438"),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 0 matches the 150-unit cover row of a real card. The star row holds both the
            // status bar and the button bar.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var coverSkeleton = new Border
            {
                Background = Brush("#172033"),
                CornerRadius = new CornerRadius(14, 14, 0, 0),
            };
            Grid.SetRow(coverSkeleton, 0);
            grid.Children.Add(coverSkeleton);

            var titleSkeleton = new Border
            {
                Height = 16,
                Width = 140,
                Background = Brush("#1A2438"),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(14, 14, 14, 0),
            };
            Grid.SetRow(titleSkeleton, 1);
            grid.Children.Add(titleSkeleton);

            var statusSkeleton = new Border
            {
                Height = 10,
                Width = 90,
                Background = Brush("#152035"),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(14, 6, 14, 12),
            };
            Grid.SetRow(statusSkeleton, 2);
            grid.Children.Add(statusSkeleton);

            var buttonSkeleton = new Border
            {
                Height = 36,
                Background = Brush("#152035"),
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(14, 0, 14, 12),
            };
            // The status bar and the button bar share row 2. The button's bottom alignment pins it
            // to the card's foot while the status bar stays at the top of the row.
            Grid.SetRow(buttonSkeleton, 2);
            grid.Children.Add(buttonSkeleton);

            // The shimmer is a 200-wide band at low opacity. It does not take hit tests, so it
            // never intercepts clicks meant for the card.
            var shimmer = new Rectangle
            {
                Width = 200,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                Opacity = 0.12,
                IsHitTestVisible = false,
            };

            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
            };
            // The gradient is transparent at both ends and opaque white in the middle, so the band
            // has soft edges instead of hard ones.
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 255), 0.5));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
            shimmer.Fill = gradient;

            // The band starts at −220, fully left of the card, and the animation moves it to 280,
            // past the 260-wide card. It enters and leaves unseen, and the border's ClipToBounds
            // hides it while it is outside.
            var translateTransform = new TranslateTransform(-220, 0);
            shimmer.RenderTransform = translateTransform;
            grid.Children.Add(shimmer);

            var slideAnimation = new DoubleAnimation
            {
                From = -220,
                To = 280,
                Duration = TimeSpan.FromSeconds(1.4),
                RepeatBehavior = RepeatBehavior.Forever,
            };

            // The animation runs on the transform directly, with no storyboard, and repeats
            // without end for as long as the card is shown.
            translateTransform.BeginAnimation(TranslateTransform.XProperty, slideAnimation);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Clears the home games panel and, if it exists, the games-page panel, then adds four
        /// placeholders to each. Failures are logged instead of thrown, so the caller's loading
        /// flow continues.
        /// </summary>
        private void ShowGamesSkeleton()
        {
            try
            {
                if (GamesPanel is null) return;
                GamesPanel.Children.Clear();
                GamesPagePanel_Wrap?.Children.Clear();
                
                const int skeletonCount = 4;
                for (int i = 0; i < skeletonCount; i++)
                {
                    var skeleton = CreateSkeletonCard();
                    GamesPanel.Children.Add(skeleton);
                    
                    // Also show on GamesPagePanel_Wrap if it exists
                    if (GamesPagePanel_Wrap is not null)
                    {
                        // Each panel needs its own card instance, because a WPF element can have
                        // only one visual parent.
                        var pageSkeleton = CreateSkeletonCard();
                        GamesPagePanel_Wrap.Children.Add(pageSkeleton);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"ShowGamesSkeleton failed: {ex.Message}", "UI");
            }
        }

        /// <summary>
        /// Builds the card shown when the library holds no games. Its button is wired to the same
        /// AddGameButton_Click handler as the window's add-game button.
        /// </summary>
        private Border CreateEmptyLibraryCard()
        {
            var border = new Border
            {
                Width = 600,
                MinHeight = 235,
                Margin = new Thickness(0, 0, 20, 20),
                Padding = new Thickness(28),
                CornerRadius = new CornerRadius(16),
                Background = Brush("#0F172A"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.18,
                },
            };

            var stack = new StackPanel();

            var iconContainer = new Border
            {
                Width = 60,
                Height = 60,
                CornerRadius = new CornerRadius(16),
                Background = Brush("#172554"),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 15),
            };
            iconContainer.Child = new TextBlock
            {
                Text = "🎮",
                FontSize = 30,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            stack.Children.Add(iconContainer);

            // Right-to-left flow with right text alignment keeps the right-to-left text in its
            // natural order and aligned to the card's right edge.
            var title = new TextBlock
            {
                Text = "کتابخانه شما هنوز خالی است",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            };
            stack.Children.Add(title);

            var description = new TextBlock
            {
                Text = "برای شروع، یکی از بازی‌های نصب‌شده روی سیستم را به کافه بازی ها اضافه کنید.",
                FontSize = 13,
                Margin = new Thickness(0, 8, 0, 20),
                Foreground = Brush("#94A3B8"),
                TextWrapping = TextWrapping.Wrap,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            };
            stack.Children.Add(description);

            // The button is 175 wide and 42 high and is aligned right to match the text above it.
            var addFirstButton = CreatePrimaryButton("+  افزودن اولین بازی", 175, 42);
            addFirstButton.HorizontalAlignment = HorizontalAlignment.Right;
            addFirstButton.Click += AddGameButton_Click;
            stack.Children.Add(addFirstButton);
            border.Child = stack;
            return border;
        }
        #region Game Card

        /// <summary>
        /// A card's two states: Ready when the executable was found on disk, RepairRequired
        /// otherwise.
        /// </summary>
        private enum GameStatus
        {
            Ready,
            RepairRequired,
        }

        /// <summary>
        /// Returns RepairRequired when _gameManager resolves a blank path or a path with no file.
        /// The resolved path is handed back through the out parameter in every case, so callers can
        /// reuse it without resolving again. The check runs only when called, so a card built
        /// earlier does not update if the file appears or disappears later.
        /// </summary>
        private GameStatus GetGameStatus(GameInfo game, out string executablePath)
        {
            executablePath = _gameManager.ResolveExecutablePath(game);
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return GameStatus.RepairRequired;
            }

            if (!File.Exists(executablePath))
            {
                return GameStatus.RepairRequired;
            }

            return GameStatus.Ready;
        }

        /// <summary>
        /// Maps a status to its label. Any value other than Ready falls to the repair label.
        /// </summary>
        private static string GetGameStatusTitle(GameStatus status)
        {
            return status switch
            {
                GameStatus.Ready => "● آماده",
                _ => "● نیاز به اصلاح",
            };
        }

        /// <summary>
        /// Maps a status to its text brush. Any value other than Ready falls to the repair brush.
        /// </summary>
        private static SolidColorBrush GetGameStatusForeground(GameStatus status)
        {
            return status switch
            {
                GameStatus.Ready => Brush("#6EE7B7"),
                _ => Brush("#FCA5A5"),
            };
        }

        /// <summary>
        /// Prefers the file's ProductVersion and falls back to FileVersion, trimming both. A blank
        /// path, a missing file, empty version resources or an exception from reading them all
        /// produce the same unknown-version label.
        /// </summary>
        private static string GetGameVersion(GameInfo game, string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return "نسخه: نامشخص";
            }

            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                var productVersion = versionInfo.ProductVersion?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(productVersion))
                {
                    productVersion = versionInfo.FileVersion?.Trim() ?? string.Empty;
                }

                return string.IsNullOrWhiteSpace(productVersion) ? "نسخه: نامشخص" : $"نسخه: {productVersion}";
            }
            catch
            {
                return "نسخه: نامشخص";
            }
        }

        /// <summary>
        /// Builds one library card. The status is resolved once, and the executableExists flag is
        /// captured by the play button's handler, so the button's label and action stay fixed for
        /// the life of the card. A rebuilt card is needed to reflect a repaired path.
        /// </summary>
        private Border CreateGameCard(GameInfo game)
        {
            var status = GetGameStatus(game, out var executablePath);
            var executableExists = status == GameStatus.Ready;

            // The outer border does not clip, so its drop shadow and scale transform can spread
            // past the card's edge. The inner grid does the clipping instead. The scale origin is
            // the card's centre.
            var border = new Border
            {
                Width = 260,
                Height = 340,
                Margin = new Thickness(0, 0, 14, 14),
                CornerRadius = new CornerRadius(14),
                Background = Brush("#0D1626"),
                BorderBrush = Brush("#1A2438"),
                BorderThickness = new Thickness(1),
                ClipToBounds = false,
                RenderTransform = new ScaleTransform(1, 1),
                RenderTransformOrigin = new Point(0.5, 0.5),
                Cursor = System.Windows.Input.Cursors.Hand,
            };

            var shadow = new DropShadowEffect
            {
                BlurRadius = 20,
                ShadowDepth = 0,
                Opacity = 0.2,
                Color = Colors.Black,
            };
            // The same shadow instance is passed to AttachCardHoverAnimation together with the
            // border.
            border.Effect = shadow;

            // Rows: a 150-unit cover, the title and status line, the description and version
            // block, then a star row whose bottom-aligned footer holds the button.
            var grid = new Grid { ClipToBounds = true };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var cover = CreateGameCover(game, executableExists);
            Grid.SetRow(cover, 0);
            grid.Children.Add(cover);

            var titleStatusRow = new Grid
            {
                Margin = new Thickness(14, 10, 14, 0),
            };
            // The title column takes the leftover width, so a long name is trimmed with an
            // ellipsis while the auto-width status pill keeps its full size.
            titleStatusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleStatusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titlePanel = new StackPanel();
            var title = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(game.Name) ? "بازی بدون نام" : game.Name,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            titlePanel.Children.Add(title);
            Grid.SetColumn(titlePanel, 0);
            titleStatusRow.Children.Add(titlePanel);

            var statusPill = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 3, 6, 3),
                Background = executableExists ? Brush("#062E24") : Brush("#3F1212"),
                BorderBrush = executableExists ? Brush("#14532D") : Brush("#7F1D1D"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
            };

            var statusPillPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            var statusDot = new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = executableExists ? Brush("#10B981") : Brush("#EF4444"),
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 6,
                    ShadowDepth = 0,
                    Opacity = 1,
                    Color = executableExists ? CreateColor("#10B981") : CreateColor("#EF4444"),
                }
            };
            statusPillPanel.Children.Add(statusDot);

            var statusText = new TextBlock
            {
                Text = executableExists ? "آماده" : "نیاز به اصلاح",
                FontSize = 8.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = executableExists ? Brush("#6EE7B7") : Brush("#FCA5A5"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
            };
            statusPillPanel.Children.Add(statusText);

            statusPill.Child = statusPillPanel;
            Grid.SetColumn(statusPill, 1);
            titleStatusRow.Children.Add(statusPill);

            Grid.SetRow(titleStatusRow, 1);
            grid.Children.Add(titleStatusRow);

            var configStack = new StackPanel { Margin = new Thickness(14, 6, 14, 8) };

            if (!string.IsNullOrWhiteSpace(game.Description))
            {
                configStack.Children.Add(new TextBlock
                {
                    Text = game.Description,
                    FontSize = 10,
                    Foreground = Brush("#94A3B8"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 26,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 4),
                });
            }

            // Left-to-right flow is forced here, so the icon always comes before the version text
            // whatever flow direction the card inherits.
            var versionRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, FlowDirection = System.Windows.FlowDirection.LeftToRight };
            versionRow.Children.Add(new TextBlock
            {
                Text = "🏷",
                FontSize = 9,
                Foreground = Brush("#60A5FA"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            });
            versionRow.Children.Add(new TextBlock
            {
                Text = GetGameVersion(game, executablePath),
                FontSize = 9,
                Foreground = Brush("#64748B"),
                VerticalAlignment = VerticalAlignment.Center
            });

            configStack.Children.Add(versionRow);
            Grid.SetRow(configStack, 2);
            grid.Children.Add(configStack);

            var footerPanel = new StackPanel { Margin = new Thickness(14, 0, 14, 12), VerticalAlignment = VerticalAlignment.Bottom };
            // The label and the click action both follow the status found when the card was built.
            var playButton = CreatePrimaryButton(executableExists ? "▶  اجرا" : "🔧  اصلاح مسیر", width: 0, height: 36);
            playButton.IsEnabled = true;
            playButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            playButton.FontSize = 12;
            // A missing executable sends the click to the path repair. Otherwise the game starts
            // through StartGameWithVpnAsync, which is also given the button.
            playButton.Click += async (_, _) =>
            {
                if (!executableExists)
                {
                    await RepairGamePathAsync(game);
                    return;
                }

                await StartGameWithVpnAsync(game, playButton);
            };

            footerPanel.Children.Add(playButton);
            Grid.SetRow(footerPanel, 3);
            grid.Children.Add(footerPanel);

            border.Child = grid;
            // The card's Tag holds the GameInfo it was built from.
            border.Tag = game;

            // Hover animation
            AttachCardHoverAnimation(border, shadow);

            // Click to view details
            border.MouseLeftButtonUp += async (_, ev) =>
            {
                // Don't open details if clicking the Play Button
                DependencyObject? parent = ev.OriginalSource as DependencyObject;
                // The loop walks up the visual tree from the clicked element. If any ancestor is a
                // Button, the click belonged to the play button, and the details window is not
                // opened as well.
                while (parent != null)
                {
                    if (parent is Button)
                        return;
                    parent = VisualTreeHelper.GetParent(parent);
                }

                // A click anywhere else on the card opens the details window for this game.
                await OpenGameDetailsWindowAsync(game);
            };

            return border;
        }
        #endregion
    }
}
