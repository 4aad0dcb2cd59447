/*
 * Shows friends' activity for the signed-in user's token as a list of cards, rebuilt each time the
 * window loads or the refresh button is pressed. RefreshAsync is the single path for this. It
 * rejects overlapping runs, clears the panel, asks ActivityFeedClient for the feed, and then
 * renders an error card, an empty-state card or one card per entry. CreateEntryCard picks an icon
 * and accent from the entry type and formats the timestamp with FormatRelativeTime. All colours
 * come from frozen brushes built by Brush.
 */
using System;
using System.Globalization;
using GalmeLin.APP.Services;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalmeLin.APP
{
    public partial class ActivityFeedWindow : Window
    {
        /// <summary>
        /// Created once per window and reused by every refresh.
        /// </summary>
        private readonly ActivityFeedClient _client;
        /// <summary>
        /// Both Loaded and the button call RefreshAsync from async void handlers, so a second call
        /// made while the fetch is being awaited returns at once instead of clearing the panel
        /// under a render that is still running.
        /// </summary>
        private bool _refreshing;

        public ActivityFeedWindow()
        {
            InitializeComponent();
            _client = new ActivityFeedClient();
            Loaded += ActivityFeedWindow_Loaded;
        }

        private async void ActivityFeedWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async Task RefreshAsync()
        {
            if (_refreshing)
            {
                return;
            }

            _refreshing = true;

            try
            {
                // The button stays disabled and relabelled while the refresh runs; the finally
                // block restores it on every exit, including the early returns below.
                RefreshButton.IsEnabled = false;
                RefreshButton.Content = "در حال دریافت...";
                // Old cards are removed before the token check, so a failed refresh never leaves
                // stale entries next to the new status.
                FeedPanel.Children.Clear();

                var app = Application.Current as App;

                // Without an App instance or a non-blank token nothing is requested; only the
                // status line changes and the panel stays empty.
                if (app == null || string.IsNullOrWhiteSpace(app.AuthToken))
                {
                    StatusText.Text = "نشست کاربر معتبر نیست.";
                    StatusText.Foreground = Brush("#F87171");
                    return;
                }

                var result = await _client.GetFeedAsync(app.AuthToken);

                // On failure the client's error text is shown as it is and a placeholder card
                // fills the panel; SummaryText keeps its previous value on this path.
                if (!result.IsSuccess)
                {
                    StatusText.Text = result.Error;
                    StatusText.Foreground = Brush("#F87171");
                    FeedPanel.Children.Add(CreateEmptyCard("امکان دریافت اطلاعات وجود ندارد."));
                    return;
                }

                var entries = result.Entries;

                SummaryText.Text = $"{entries.Count} رویداد";
                StatusText.Text = entries.Count == 0
                    ? "هنوز فعالیتی از دوستانت ثبت نشده."
                    : "فعالیت\u200Cها با موفقیت بارگذاری شدند.";
                StatusText.Foreground = Brush("#94A3B8");

                if (entries.Count == 0)
                {
                    FeedPanel.Children.Add(CreateEmptyCard(
                        "وقتی دوستانت آنلاین بشن یا وارد بازی بشن، اینجا نمایش داده می\u200Cشه."));
                    return;
                }

                foreach (var entry in entries)
                {
                    FeedPanel.Children.Add(CreateEntryCard(entry));
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the client or from building cards are logged and reported in the
                // status line; any cards added before the throw remain in the panel.
                AppLogger.Error("Activity feed window refresh failed.", "SOCIAL", ex);
                StatusText.Text = "خطایی هنگام دریافت فعالیت\u200Cها رخ داد.";
                StatusText.Foreground = Brush("#F87171");
            }
            finally
            {
                RefreshButton.IsEnabled = true;
                RefreshButton.Content = "⟳  تازه\u200Cسازی";
                _refreshing = false;
            }
        }

        private Border CreateEntryCard(ActivityFeedItemClient entry)
        {
            string icon;
            string accent;

            // Types are matched as exact, case-sensitive strings; any other value, null included,
            // gets the generic bell icon and grey accent.
            switch (entry.Type)
            {
                case "FriendOnline":
                    icon = "🟢";
                    accent = "#10B981";
                    break;
                case "FriendInGame":
                    icon = "🎮";
                    accent = "#F97316";
                    break;
                case "FriendAccepted":
                    icon = "🤝";
                    accent = "#8B5CF6";
                    break;
                default:
                    icon = "🔔";
                    accent = "#64748B";
                    break;
            }

            var card = new Border
            {
                Background = Brush("#0F172A"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var grid = new Grid();
            // Auto width fits the fixed 44 pixel icon tile, and star width gives the rest of the
            // card to the text, so long messages wrap inside the card.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var iconBorder = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(12),
                Background = Brush(accent),
                Opacity = 0.85,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };

            iconBorder.Child = new TextBlock
            {
                Text = icon,
                FontSize = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            // The text column is laid out right to left and right-aligned to match the
            // right-to-left text it holds.
            var content = new StackPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            content.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(entry.ActorUsername) ? "(بدون نام)" : entry.ActorUsername,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            content.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(entry.Message) ? "—" : entry.Message,
                FontSize = 12,
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = Brush("#CBD5E1"),
                TextWrapping = TextWrapping.Wrap,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            // The game line appears only for FriendInGame entries that have a non-blank game name;
            // other types ignore GameName even when it is set.
            if (!string.IsNullOrWhiteSpace(entry.GameName) &&
                entry.Type == "FriendInGame")
            {
                content.Children.Add(new TextBlock
                {
                    Text = $"🎮 {entry.GameName}",
                    FontSize = 11,
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = Brush("#FDBA74"),
                    FlowDirection = FlowDirection.RightToLeft,
                    TextAlignment = TextAlignment.Right
                });
            }

            content.Children.Add(new TextBlock
            {
                Text = "🕐 " + FormatRelativeTime(entry.CreatedAtUtc),
                FontSize = 10,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = Brush("#94A3B8"),
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            Grid.SetColumn(content, 1);
            grid.Children.Add(content);

            card.Child = grid;

            return card;
        }

        private static string FormatRelativeTime(DateTime utcTime)
        {
            try
            {
                // Only values marked Utc are converted; values marked Local or Unspecified are
                // used unchanged.
                var localTime =
                    utcTime.Kind == DateTimeKind.Utc
                        ? utcTime.ToLocalTime()
                        : utcTime;

                // Thresholds are checked in rising order and each value is truncated: 59 seconds
                // gives the just-now text, 125 minutes gives 2 hours, 6.9 days gives 6 days, and
                // from 7 days on an invariant yyyy/MM/dd HH:mm stamp is shown. A future time gives
                // a negative diff and falls into the first branch.
                var diff = DateTime.Now - localTime;

                if (diff.TotalSeconds < 60)
                {
                    return "همین حالا";
                }

                if (diff.TotalMinutes < 60)
                {
                    return $"{(int)diff.TotalMinutes} دقیقه پیش";
                }

                if (diff.TotalHours < 24)
                {
                    return $"{(int)diff.TotalHours} ساعت پیش";
                }

                if (diff.TotalDays < 7)
                {
                    return $"{(int)diff.TotalDays} روز پیش";
                }

                return localTime.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch
            {
                // A dash is returned if conversion or formatting throws.
                return "—";
            }
        }

        private static Border CreateEmptyCard(string message)
        {
            var card = new Border
            {
                Background = Brush("#0F172A"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 20, 0, 0)
            };

            card.Child = new TextBlock
            {
                Text = message,
                FontSize = 13,
                Foreground = Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FlowDirection = FlowDirection.RightToLeft
            };

            return card;
        }

        /// <summary>
        /// Parses a hex colour string and freezes the brush, which makes it read-only and shareable
        /// without change tracking; an unparsable string throws from ConvertFromString.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));

            brush.Freeze();

            return brush;
        }
    }
}
