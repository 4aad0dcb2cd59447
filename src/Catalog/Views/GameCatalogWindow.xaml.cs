/*
 * Builds a searchable, filterable grid of game cards in a WPF window from the catalog client's
 * game list and overlays rating badges taken from review summaries. When the window loads or
 * reload is clicked, the catalog is refreshed and `RefreshView` rebuilds every card. Review
 * summaries are then fetched, and a successful fetch triggers a second rebuild. `RefreshView`
 * reads the VPN filter and search text kept in two fields, while `BuildGameCard` composes each
 * card and starts a background cover download that replaces an emoji placeholder. Card buttons
 * open the download URL through the shell or open a modal reviews window; summaries are reloaded
 * after that window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using GalmeLin.APP.Catalog.Models;
using GalmeLin.APP.Catalog.Services;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Catalog.Views
{
    public partial class GameCatalogWindow : Window
    {
        private readonly GameCatalogClient      _catalogService;
        private readonly GameReviewClient       _reviewClient;
        /// <summary>
        /// Maps a trimmed game name to its review summary. The case-insensitive comparer set here
        /// applies only until the first successful load, because that load replaces the whole
        /// dictionary.
        /// </summary>
        private Dictionary<string, GameReviewSummaryClient> _reviewSummaries
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The filter and search fields are the only inputs `RefreshView` uses besides the catalog,
        /// so every change to them must be followed by a `RefreshView` call.
        /// </summary>
        private VpnFilter _currentFilter = VpnFilter.All;
        private string    _currentSearch = string.Empty;
        /// <summary>
        /// Set while a summary fetch is running so that overlapping calls to
        /// `LoadReviewSummariesAsync` return at once.
        /// </summary>
        private bool      _reviewsLoadInProgress;

        /// <summary>
        /// The image row takes 300 of the card's 450 pixels, leaving 150 for the text body and the
        /// button row.
        /// </summary>
        private const int CardWidth  = 240;
        private const int CardHeight = 450;
        private const int ImageHeight = 300;

        public GameCatalogWindow(GameCatalogClient catalogClient)
        {
            InitializeComponent();
            _catalogService = catalogClient;
            // The catalog client is passed in by the caller, but the review client is created and
            // owned by this window.
            _reviewClient   = new GameReviewClient();
            // Fetching is deferred to `Loaded`, so the window is already on screen while the
            // catalog refreshes.
            Loaded += GameCatalogWindow_Loaded;
        }

        /// <summary>
        /// Renders as soon as the catalog is refreshed and only then awaits the summaries, so cards
        /// appear first without stars. The stars are added by the second render inside
        /// `LoadReviewSummariesAsync`.
        /// </summary>
        private async void GameCatalogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // بارگذاری کاتالوگ (re-fetch آخر هر باز شدن پنجره)
            await _catalogService.RefreshAsync();
            RefreshView();
            // summary رو بعد از نمایش اولیه لود می\u200Cکنیم تا UI منتظر نماند
            await LoadReviewSummariesAsync();
        }

        /// <summary>
        /// The guard flag is set and cleared on the UI thread, because the awaits resume on the WPF
        /// dispatcher context. A call made while a fetch is running is skipped rather than queued.
        /// If the result is unsuccessful, the previous summaries stay in place and the view is not
        /// rebuilt. Exceptions are logged as warnings and never reach the caller.
        /// </summary>
        private async Task LoadReviewSummariesAsync()
        {
            if (_reviewsLoadInProgress) return;
            _reviewsLoadInProgress = true;
            try
            {
                var result = await _reviewClient.GetAllSummariesAsync();
                if (result.IsSuccess)
                {
                    _reviewSummaries = result.Summaries;
                    RefreshView();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Reviews load failed: {ex.Message}", "CATALOG");
            }
            finally
            {
                _reviewsLoadInProgress = false;
            }
        }

        /// <summary>
        /// Filters, searches, sorts and then rebuilds every card from scratch, and also updates the
        /// count, the last-updated text and the filter button highlights. Any exception is logged,
        /// and the grid may then be left partly built.
        /// </summary>
        private void RefreshView()
        {
            try
            {
                // Each filter is exclusive: `PptpOnly` drops games that also support OpenVPN, and
                // `Both` requires both protocols. A game supporting neither protocol appears only
                // under `All`.
                IEnumerable<GameCatalogEntry> games = _catalogService.Games.AsEnumerable();

                // فیلتر VPN
                games = _currentFilter switch
                {
                    VpnFilter.PptpOnly     => games.Where(g => g.VpnSupport.Pptp && !g.VpnSupport.OpenVpn),
                    VpnFilter.OpenVpnOnly  => games.Where(g => g.VpnSupport.OpenVpn && !g.VpnSupport.Pptp),
                    VpnFilter.Both         => games.Where(g => g.VpnSupport.Pptp && g.VpnSupport.OpenVpn),
                    _                      => games
                };

                // جستجو روی Name/NameFa/Publisher/Genre
                if (!string.IsNullOrWhiteSpace(_currentSearch))
                {
                    // The query is trimmed and lowercased, so "  FPS " becomes "fps" and matches a
                    // Genre of "FPS". `Name`, `Publisher` and `Genre` are lowercased before
                    // matching, while `NameFa` and `GenreFa` are compared without case folding. A
                    // null field counts as no match.
                    var q = _currentSearch.Trim().ToLowerInvariant();
                    games = games.Where(g =>
                        (g.Name      ?.ToLowerInvariant().Contains(q) ?? false) ||
                        (g.NameFa    ?.Contains(q)                     ?? false) ||
                        (g.Publisher ?.ToLowerInvariant().Contains(q) ?? false) ||
                        (g.Genre     ?.ToLowerInvariant().Contains(q) ?? false) ||
                        (g.GenreFa   ?.Contains(q)                     ?? false));
                }

                // Orders by `SortOrder`, breaking ties by `Name` with the default string comparer.
                // `ToList` evaluates the query once, so the count and the loop see the same set.
                var sorted = games
                    .OrderBy(g => g.SortOrder)
                    .ThenBy(g => g.Name)
                    .ToList();

                // Old cards and their event handlers are discarded on every refresh, including
                // each search keystroke.
                GamesContainer.Children.Clear();
                if (sorted.Count == 0)
                {
                    EmptyStateText.Text = "بازی\u200Cای پیدا نشد";
                    EmptyStateOverlay.Visibility = Visibility.Visible;
                }
                else
                {
                    EmptyStateOverlay.Visibility = Visibility.Collapsed;
                    foreach (var game in sorted)
                        GamesContainer.Children.Add(BuildGameCard(game));
                }

                // The count reflects the filtered list, not the full catalog.
                GameCountText.Text = $"{sorted.Count} بازی";
                LastUpdatedText.Text = $"آخرین: {_catalogService.Updated}";
                // Keeps the four filter buttons' highlight in step with `_currentFilter`.
                ApplyFilterButtonStyles();
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshView failed.", "CATALOG", ex);
            }
        }

        /// <summary>
        /// Builds one card as a fixed-size `Border` wrapping three grid rows: the cover, the text,
        /// and the buttons. A fresh `ScaleTransform` is assigned to each card so its hover handlers
        /// can animate it. The centred transform origin makes the card grow evenly on all sides.
        /// </summary>
        private Border BuildGameCard(GameCatalogEntry game)
        {
            var card = new Border
            {
                Width           = CardWidth,
                Height          = CardHeight,
                Margin          = new Thickness(0, 0, 16, 16),
                CornerRadius    = new CornerRadius(14),
                Background      = Brush("#0C1424"),
                BorderBrush     = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                RenderTransform = new ScaleTransform(1, 1),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.28,
                    Color = System.Windows.Media.Colors.Black
                }
            };

            var grid = new Grid();
            // Row 0 is fixed at `ImageHeight`, row 1 takes the remaining space, and row 2 sizes to
            // the buttons.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ImageHeight) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ── تصویر کاور ──
            var coverHost = new Border
            {
                CornerRadius = new CornerRadius(14, 14, 0, 0),
                Background   = CreateGenreGradient(game.Genre),
                ClipToBounds = true
            };

            // Children are layered in the order they are added: placeholder, cover image, rating
            // badge, then VPN badges. Later children draw on top, so the badges stay visible over
            // a loaded cover.
            var imgGrid = new Grid();

            // fallback با ایموجی ژانر
            var placeholderEmoji = new TextBlock
            {
                Text       = string.IsNullOrWhiteSpace(game.GenreEmoji) ? "🎮" : game.GenreEmoji,
                FontSize   = 72,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                Opacity    = 0.70
            };
            // The placeholder stays visible unless `LoadCoverAsync` succeeds.
            imgGrid.Children.Add(placeholderEmoji);

            // تصویر واقعی (در صورت لود بعداً جایگزین می\u200Cشه)
            var coverImage = new Image
            {
                Stretch             = System.Windows.Media.Stretch.UniformToFill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Top,
                Visibility          = Visibility.Collapsed
            };
            // The image starts collapsed and is shown only by `LoadCoverAsync`.
            imgGrid.Children.Add(coverImage);

            // ── سطر امتیاز (بالا-راست) ──
            var normName = (game.Name ?? "").Trim();
            // The same trimmed name is used for the summary lookup and as the id for the reviews
            // window, so the star shown and the reviews opened refer to the same key. The badge
            // appears only when at least one review exists.
            if (!string.IsNullOrEmpty(normName)
                && _reviewSummaries.TryGetValue(normName, out var s)
                && s.ReviewCount > 0)
            {
                var badge = new Border
                {
                    Background      = new SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 15, 23, 42)),
                    BorderBrush     = Brush("#FCD34D"),
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(10),
                    Padding         = new Thickness(8, 4, 8, 4),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(0, 10, 10, 0)
                };
                var rating = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                rating.Children.Add(new TextBlock
                {
                    Text     = "⭐",
                    FontSize = 11,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin   = new Thickness(0, 0, 4, 0)
                });
                rating.Children.Add(new TextBlock
                {
                    Text       = s.AverageRating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                    FontSize   = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brush("#FCD34D"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                badge.Child = rating;
                imgGrid.Children.Add(badge);
            }

            // ── نشان VPN (پایین) ──
            var badgesPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment   = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(10)
            };
            // A game supporting both protocols gets two badges, with PPTP first.
            if (game.VpnSupport.Pptp)
                badgesPanel.Children.Add(CreateVpnBadge("یخی", "#1E40AF"));
            if (game.VpnSupport.OpenVpn)
                badgesPanel.Children.Add(CreateVpnBadge("آتشین", "#9A3412"));
            imgGrid.Children.Add(badgesPanel);

            coverHost.Child = imgGrid;
            Grid.SetRow(coverHost, 0);
            grid.Children.Add(coverHost);

            // اگر URL دارد، async بارگذاری کن
            if (!string.IsNullOrWhiteSpace(game.CoverUrl))
            {
                // Fire-and-forget: `LoadCoverAsync` catches its own exceptions, and the card is
                // returned without waiting for the image.
                _ = LoadCoverAsync(coverImage, placeholderEmoji, game.CoverUrl);
            }

            // ── بدنه کارت ──
            var body = new Border { Padding = new Thickness(12, 10, 12, 12) };
            var bodyStack = new StackPanel();
            bodyStack.Children.Add(new TextBlock
            {
                Text          = game.DisplayName,
                FontSize      = 14,
                FontWeight    = FontWeights.Bold,
                Foreground    = System.Windows.Media.Brushes.White,
                TextTrimming  = TextTrimming.CharacterEllipsis,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = System.Windows.TextAlignment.Right
            });

            // The secondary name line is added only when the value is not blank.
            if (!string.IsNullOrWhiteSpace(game.SecondaryName))
            {
                bodyStack.Children.Add(new TextBlock
                {
                    Text          = game.SecondaryName,
                    FontSize      = 10,
                    Foreground    = Brush("#64748B"),
                    TextTrimming  = TextTrimming.CharacterEllipsis,
                    Margin        = new Thickness(0, 2, 0, 0)
                });
            }

            // متا خط
            var meta = new System.Collections.Generic.List<string>();
            // Prefers `GenreFa` over `Genre`, skips a zero year, and adds a suffix to `Players`.
            // For example, an empty `GenreFa`, a `Genre` of "FPS", a `Year` of 2004 and `Players`
            // of "2-10" give "FPS . 2004 . 2-10" plus that suffix.
            var genreHere = !string.IsNullOrWhiteSpace(game.GenreFa) ? game.GenreFa : game.Genre;
            if (!string.IsNullOrWhiteSpace(genreHere)) meta.Add(genreHere);
            if (game.Year > 0)                          meta.Add(game.Year.ToString());
            if (!string.IsNullOrWhiteSpace(game.Players)) meta.Add($"{game.Players} نفر");
            if (meta.Count > 0)
            {
                bodyStack.Children.Add(new TextBlock
                {
                    Text       = string.Join(" . ", meta),
                    FontSize   = 10,
                    Foreground = Brush("#94A3B8"),
                    Margin     = new Thickness(0, 6, 0, 0),
                    FlowDirection = System.Windows.FlowDirection.RightToLeft
                });
            }
            body.Child = bodyStack;
            Grid.SetRow(body, 1);
            grid.Children.Add(body);

            // ── دکمه‌های زیر کارت ──
            var btnRow = new Grid { Margin = new Thickness(12, 4, 12, 12) };
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The download button exists only when there is a URL; otherwise the star-width column
            // 0 stays empty.
            if (!string.IsNullOrWhiteSpace(game.DownloadUrl))
            {
                var downloadBtn = new System.Windows.Controls.Button
                {
                    Content = BuildDownloadButtonLabel(game.DownloadUrl),
                    FlowDirection = System.Windows.FlowDirection.RightToLeft,
                    Height    = 34,
                    FontSize  = 11,
                    FontWeight = FontWeights.SemiBold,
                    Background = Brush("#10B981"),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    ToolTip = game.DownloadUrl
                };
                // A minimal template replaces the default button chrome with a rounded `Border`.
                // The `TemplateBinding` keeps the button's `Background` property in effect.
                var downloadTemplate  = new ControlTemplate(typeof(System.Windows.Controls.Button));
                var downloadBorder    = new FrameworkElementFactory(typeof(Border));
                downloadBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                downloadBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                var downloadPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
                downloadPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                downloadPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                downloadBorder.AppendChild(downloadPresenter);
                downloadTemplate.VisualTree = downloadBorder;
                downloadBtn.Template = downloadTemplate;
                {
                    // The URL is copied into a local so the handler holds its own string.
                    var capturedUrl = game.DownloadUrl;
                    downloadBtn.Click += (_, _) => OpenDownloadUrl(capturedUrl);
                }
                Grid.SetColumn(downloadBtn, 0);
                btnRow.Children.Add(downloadBtn);
            }

            var reviewBtn = new System.Windows.Controls.Button
            {
                Content = "📝",
                Width   = 34,
                Height  = 34,
                FontSize   = 14,
                Background = Brush("#1E293B"),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0)
            };
            var reviewTemplate  = new ControlTemplate(typeof(System.Windows.Controls.Button));
            var reviewBorder    = new FrameworkElementFactory(typeof(Border));
            reviewBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            // A radius of 17 is half the 34-pixel size, which makes the button a circle.
            reviewBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(17));
            var reviewPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            reviewPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            reviewPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            reviewBorder.AppendChild(reviewPresenter);
            reviewTemplate.VisualTree = reviewBorder;
            reviewBtn.Template = reviewTemplate;
            {
                // `capturedId` may be empty when the game has no name; `OpenReviewsWindow` then
                // does nothing.
                var capturedId   = normName;
                var capturedName = game.DisplayName;
                reviewBtn.Click += (_, _) => OpenReviewsWindow(capturedId, capturedName);
            }

            Grid.SetColumn(reviewBtn, 1);
            btnRow.Children.Add(reviewBtn);
            Grid.SetRow(btnRow, 2);
            grid.Children.Add(btnRow);

            card.Child = grid;

            // انیمیشن شناور
            card.MouseEnter += (_, _) =>
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                if (card.RenderTransform is ScaleTransform st)
                {
                    st.BeginAnimation(ScaleTransform.ScaleXProperty,
                        new DoubleAnimation(1.03, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                    st.BeginAnimation(ScaleTransform.ScaleYProperty,
                        new DoubleAnimation(1.03, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                }
                card.BorderBrush = Brush("#3B82F6");
            };
            card.MouseLeave += (_, _) =>
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                if (card.RenderTransform is ScaleTransform st)
                {
                    st.BeginAnimation(ScaleTransform.ScaleXProperty,
                        new DoubleAnimation(1.00, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
                    st.BeginAnimation(ScaleTransform.ScaleYProperty,
                        new DoubleAnimation(1.00, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
                }
                card.BorderBrush = Brush("#1E293B");
            };

            return card;
        }

        /// <summary>
        /// Downloads the cover bytes; null or empty data leaves the placeholder in place. The UI
        /// change is marshalled through the application dispatcher, so it happens on the UI thread.
        /// </summary>
        private async Task LoadCoverAsync(Image targetImage, TextBlock placeholderEmoji, string coverUrl)
        {
            try
            {
                var bytes = await _catalogService.DownloadCoverAsync(coverUrl);
                if (bytes == null || bytes.Length == 0) return;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(bytes);
                // `OnLoad` decodes the whole image at `EndInit`, so the bitmap no longer depends
                // on the stream afterwards.
                bmp.CacheOption  = BitmapCacheOption.OnLoad;
                // 480 pixels is twice `CardWidth`, which limits the size of the decoded bitmap.
                bmp.DecodePixelWidth = 480; // محدود کردن حافظه
                bmp.EndInit();
                // Freezing makes the bitmap immutable, so it can be passed into the dispatcher
                // callback regardless of which thread this code runs on.
                bmp.Freeze();

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    targetImage.Source     = bmp;
                    targetImage.Visibility = Visibility.Visible;
                    placeholderEmoji.Visibility = Visibility.Collapsed;
                });
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Cover load failed: {ex.Message}", "CATALOG");
            }
        }

        /// <summary>
        /// Builds a label naming the URL's host, falling back to the base label if the URI cannot
        /// be parsed.
        /// </summary>
        private static string BuildDownloadButtonLabel(string url)
        {
            const string baseLabel = "📥 دانلود";
            try
            {
                var host = new Uri(url).Host;
                if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                    host = host.Substring(4);
                if (host.Length > 22) host = host.Substring(0, 19) + "...";
                // Unicode embedding controls wrap the label right-to-left and isolate the host
                // left-to-right, so the host's dots and hyphens do not reorder within the
                // right-to-left text.
                return $"\u202B{baseLabel} از \u2066{host}\u2069\u202C";
            }
            catch { return baseLabel; }
        }

        private static void OpenDownloadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("URL باید با http:// یا https:// شروع شود",
                        "URL نامعتبر", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // `UseShellExecute` is needed for a URL to be handed to the system's default
                // browser under .NET Core.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Open download URL failed: {ex.Message}", "CATALOG");
            }
        }

        /// <summary>
        /// `ShowDialog` blocks until the reviews window closes, and only then are summaries
        /// reloaded so the star reflects any new review. The reload is skipped if a fetch is
        /// already running.
        /// </summary>
        private void OpenReviewsWindow(string gameId, string gameName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gameId)) return;
                var win = new GameReviewsWindow(gameId, gameName) { Owner = this };
                win.ShowDialog();
                // بعد از بسته شدن پنجره، summary رو دوباره بخوان تا ستاره به‌روز بشه
                _ = LoadReviewSummariesAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenReviews failed.", "CATALOG", ex);
            }
        }

        /// <summary>
        /// Parses the hex colour into a new brush for each badge. The brushes are not frozen,
        /// unlike those returned by `Brush`.
        /// </summary>
        private Border CreateVpnBadge(string text, string bgColor)
        {
            var border = new Border
            {
                Background   = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgColor)!),
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(6, 2, 6, 2),
                Margin       = new Thickness(0, 0, 4, 0)
            };
            border.Child = new TextBlock
            {
                Text       = text,
                FontSize   = 9,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White
            };
            return border;
        }

        /// <summary>
        /// Matches the genre case-insensitively, so "fps" and "FPS" share a gradient. A null or
        /// unrecognised genre gets the default pair. The gradient runs diagonally from the top-left
        /// to the bottom-right.
        /// </summary>
        private System.Windows.Media.Brush CreateGenreGradient(string? genre)
        {
            (System.Windows.Media.Color A, System.Windows.Media.Color B) = (genre ?? "").ToUpperInvariant() switch
            {
                "RTS"     => (System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06), System.Windows.Media.Color.FromRgb(0xEA, 0x58, 0x0C)),
                "FPS"     => (System.Windows.Media.Color.FromRgb(0x1E, 0x40, 0xAF), System.Windows.Media.Color.FromRgb(0x0E, 0xA5, 0xE9)),
                "MOBA"    => (System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED), System.Windows.Media.Color.FromRgb(0xDB, 0x27, 0x77)),
                "RACING"  => (System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26), System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)),
                "SPORTS"  => (System.Windows.Media.Color.FromRgb(0x05, 0x96, 0x69), System.Windows.Media.Color.FromRgb(0x84, 0xCC, 0x16)),
                "SANDBOX" => (System.Windows.Media.Color.FromRgb(0x0E, 0x74, 0x90), System.Windows.Media.Color.FromRgb(0x15, 0x53, 0x50)),
                _         => (System.Windows.Media.Color.FromRgb(0x1E, 0x29, 0x3B), System.Windows.Media.Color.FromRgb(0x33, 0x41, 0x55))
            };
            return new LinearGradientBrush(A, B, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        }

        /// <summary>
        /// Exactly one of the four buttons is highlighted at a time, matching `_currentFilter`.
        /// </summary>
        private void ApplyFilterButtonStyles()
        {
            var active   = Brush("#2563EB");
            var inactive = Brush("#101827");
            FilterAllButton .Background = _currentFilter == VpnFilter.All         ? active : inactive;
            FilterPptpButton.Background = _currentFilter == VpnFilter.PptpOnly    ? active : inactive;
            FilterOvpnButton.Background = _currentFilter == VpnFilter.OpenVpnOnly ? active : inactive;
            FilterBothButton.Background = _currentFilter == VpnFilter.Both        ? active : inactive;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke rebuilds all cards, and there is no debounce.
            _currentSearch = SearchBox.Text ?? "";
            RefreshView();
        }

        /// <summary>
        /// Maps the button's string `Tag` to a filter; "All" and any unrecognised tag select `All`.
        /// A sender that is not a button, or has no string tag, changes nothing.
        /// </summary>
        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag)
            {
                _currentFilter = tag switch
                {
                    "PptpOnly"    => VpnFilter.PptpOnly,
                    "OpenVpnOnly" => VpnFilter.OpenVpnOnly,
                    "Both"        => VpnFilter.Both,
                    _             => VpnFilter.All
                };
                RefreshView();
            }
        }

        /// <summary>
        /// Follows the same refresh-then-render order as `Loaded`, but the summary fetch is not
        /// awaited.
        /// </summary>
        private async void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            await _catalogService.RefreshAsync();
            RefreshView();
            _ = LoadReviewSummariesAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Wraps the text in right-to-left marks on both sides.
        /// </summary>
        private static string Bidi(string text) => "\u200F" + text + "\u200F";

        /// <summary>
        /// Parses a hex colour and freezes the result. A new brush is created on every call, so
        /// callers do not share instances.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var b = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!);
            b.Freeze();
            return b;
        }
    }
}
