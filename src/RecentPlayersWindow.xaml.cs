using GalmeLin.APP.Services;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalmeLin.APP;

public partial class RecentPlayersWindow : Window
{
    private readonly RecentPlayersClient _client;
    private bool _refreshing;

    public RecentPlayersWindow()
    {
        InitializeComponent();
        _client = new RecentPlayersClient();
        Loaded += RecentPlayersWindow_Loaded;
    }

    private async void RecentPlayersWindow_Loaded(object sender, RoutedEventArgs e) => await RefreshAsync();
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async Task RefreshAsync()
    {
        // Loaded and the refresh button both call this, so the flag stops a second refresh from
        // starting while one is still awaiting. Everything runs on the UI thread, so a plain bool
        // is enough.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            RefreshButton.IsEnabled = false;
            RefreshButton.Content = "در حال دریافت...";
            // Cards are cleared before the session check so that no earlier list stays on screen
            // under an error status.
            PlayersPanel.Children.Clear();

            // Without a token no request is made. The early return still runs the finally block,
            // which re-enables the button.
            if (Application.Current is not App app || string.IsNullOrWhiteSpace(app.AuthToken))
            {
                StatusText.Text = "نشست کاربر معتبر نیست.";
                StatusText.Foreground = Brush("#F87171");
                return;
            }

            var result = await _client.GetRecentPlayersAsync(app.AuthToken);
            if (!result.IsSuccess)
            {
                StatusText.Text = result.Error;
                StatusText.Foreground = Brush("#F87171");
                PlayersPanel.Children.Add(CreateEmptyCard("امکان دریافت اطلاعات وجود ندارد."));
                return;
            }

            // Zero players is a success and gets its own hint card instead of an empty panel.
            var players = result.Players;
            SummaryText.Text = $"{players.Count} بازیکن";
            StatusText.Text = players.Count == 0 ? "هنوز با کسی بازی نکرده‌اید." : "بازیکنان اخیر با موفقیت بارگذاری شدند.";
            StatusText.Foreground = Brush("#94A3B8");

            if (players.Count == 0)
            {
                PlayersPanel.Children.Add(CreateEmptyCard(
                    "هنوز کسی در فهرست بازیکنان اخیر نیست. بعد از اولین بازی، اینجا پر می‌شود."));
                return;
            }

            foreach (var player in players)
                PlayersPanel.Children.Add(CreatePlayerCard(player));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Recent players window refresh failed.", "SOCIAL", ex);
            StatusText.Text = "خطایی هنگام دریافت بازیکنان اخیر رخ داد.";
            StatusText.Foreground = Brush("#F87171");
        }
        finally
        {
            // This runs on every exit path, including the early returns and the catch, so the
            // button always comes back enabled and the flag is always cleared.
            RefreshButton.IsEnabled = true;
            RefreshButton.Content = "⟳  تازه‌سازی";
            _refreshing = false;
        }
    }

    private Border CreatePlayerCard(RecentPlayerClient player)
    {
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
        // Column 0 takes the remaining width for the text. Column 1 sizes to the 10-pixel activity
        // dot.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var content = new StackPanel { FlowDirection = FlowDirection.RightToLeft, HorizontalAlignment = HorizontalAlignment.Right };
        content.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(player.Username) ? "(بدون نام)" : player.Username,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Right
        });
        content.Children.Add(new TextBlock
        {
            Text = $"شناسه عمومی: {player.PublicUserId}",
            FontSize = 11,
            Margin = new Thickness(0, 5, 0, 0),
            Foreground = Brush("#64748B"),
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Right
        });

        if (!string.IsNullOrWhiteSpace(player.GameName))
        {
            content.Children.Add(new TextBlock
            {
                Text = "🎮 آخرین بازی: " + player.GameName,
                FontSize = 11,
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = Brush("#CBD5E1"),
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });
        }

        content.Children.Add(new TextBlock
        {
            Text = "🕐 " + FormatRelativeTime(player.LastPlayedAt),
            FontSize = 10,
            Margin = new Thickness(0, 5, 0, 0),
            Foreground = Brush("#94A3B8"),
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Right
        });

        if (player.IsFriend)
        {
            var badge = new Border
            {
                Background = Brush("#064E3B"),
                BorderBrush = Brush("#10B981"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = new TextBlock { Text = "✓ دوست شما", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush("#6EE7B7") }
            };
            content.Children.Add(badge);
        }

        Grid.SetColumn(content, 0);
        grid.Children.Add(content);

        // Active friends get green, other active players get blue, and inactive players get grey
        // whatever their friend status.
        var statusColor = player.IsActive ? (player.IsFriend ? Brush("#34D399") : Brush("#60A5FA")) : Brush("#64748B");
        var indicator = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = statusColor, Margin = new Thickness(12, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(indicator, 1);
        grid.Children.Add(indicator);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Buckets are truncated, not rounded. For example, 90 minutes ago shows as 1 hour and 47 hours
    /// ago as 1 day. A future time gives a negative difference and falls into the "just now" case.
    /// </summary>
    private static string FormatRelativeTime(DateTime utcTime)
    {
        try
        {
            // Only a Utc value is converted. Local and Unspecified values are treated as already
            // local.
            var local = utcTime.Kind == DateTimeKind.Utc ? utcTime.ToLocalTime() : utcTime;
            var diff = DateTime.Now - local;
            if (diff.TotalSeconds < 60) return "همین حالا";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} دقیقه پیش";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} ساعت پیش";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays} روز پیش";
            // Invariant culture keeps the Gregorian yyyy/MM/dd form even when the user's culture
            // uses a different calendar.
            return local.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }
        catch { return "—"; }
    }

    private static Border CreateEmptyCard(string message) => new Border
    {
        Background = Brush("#0F172A"),
        BorderBrush = Brush("#1E293B"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(20),
        Margin = new Thickness(0, 20, 0, 0),
        Child = new TextBlock { Text = message, FontSize = 13, Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch, FlowDirection = FlowDirection.RightToLeft }
    };

    /// <summary>
    /// Each call parses the hex string into a new brush, and an invalid string throws. Freezing
    /// makes the brush read-only and cheaper for WPF to render.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
