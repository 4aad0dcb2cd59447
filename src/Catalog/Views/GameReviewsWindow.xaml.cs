/*
 * A WPF window that shows the reviews for one game and lets the signed-in user rate it, comment on
 * it, and edit or delete their own review. RefreshAsync fetches the summary, the user's own review
 * and the review list through GameReviewClient. It then rebuilds the rating bars and review cards
 * and syncs _myRating, _hasExistingReview and the form from the result. RefreshAsync runs on
 * Loaded, on the refresh button, and after a successful submit or delete. Five star TextBlocks,
 * built once in the constructor, hold the chosen rating: hovering previews a rating, clicking sets
 * it, and leaving restores it. The auth token is read from App on each action; submit and delete
 * stop without it, while refresh goes ahead with null.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalmeLin.APP.Catalog.Services;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Catalog.Views;

public partial class GameReviewsWindow : Window
{
    private readonly string _gameId;
    private readonly string _gameName;
    private readonly GameReviewClient _client;

    /// <summary>
    /// Holds the selected star count, from 1 to 5, or 0 when nothing is chosen; clicks and each
    /// refresh set it, and SubmitButton_Click rejects any value outside 1 to 5.
    /// </summary>
    private int _myRating;
    private bool _hasExistingReview;
    /// <summary>
    /// Blocks overlapping refreshes, for example a click on the refresh button while the initial
    /// load is still running; a second call returns at once and is not queued.
    /// </summary>
    private bool _refreshing;

    public GameReviewsWindow(string gameId, string gameName)
    {
        InitializeComponent();

        _gameId = gameId ?? string.Empty;
        // A blank name falls back to the id, so the header and title show something whenever an id
        // exists.
        _gameName = string.IsNullOrWhiteSpace(gameName) ? _gameId : gameName;
        _client = new GameReviewClient();

        GameNameText.Text = _gameName;
        Title = "نظرات بازی — " + _gameName;

        // Built before any data arrives, so the stars are clickable even if the first refresh
        // fails.
        BuildMyStarsPanel();
        Loaded += GameReviewsWindow_Loaded;
    }

    private async void GameReviewsWindow_Loaded(object sender, RoutedEventArgs e)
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

    private void BuildMyStarsPanel()
    {
        MyStarsPanel.Children.Clear();
        for (int i = 1; i <= 5; i++)
        {
            // The loop variable is copied because all closures in a C# for loop share one i;
            // without the copy, every star would see 6 once the loop ends.
            int starValue = i;
            var star = new TextBlock
            {
                Text = "★",
                FontSize = 30,
                Foreground = Brush("#475569"),
                Margin = new Thickness(4, 0, 4, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            star.MouseLeftButtonDown += (_, _) =>
            {
                _myRating = starValue;
                UpdateMyStarsVisual();
            };
            star.MouseEnter += (_, _) => PreviewStars(starValue);
            // Leaving a star undoes the hover preview and shows the committed _myRating again.
            star.MouseLeave += (_, _) => UpdateMyStarsVisual();
            MyStarsPanel.Children.Add(star);
        }
    }

    private void PreviewStars(int upTo)
    {
        for (int i = 0; i < MyStarsPanel.Children.Count; i++)
        {
            if (MyStarsPanel.Children[i] is TextBlock tb)
            {
                // Index i starts at zero and star values start at one, so i < upTo lights the
                // first upTo stars; upTo 3 colors indices 0, 1 and 2.
                tb.Foreground = i < upTo ? Brush("#FCD34D") : Brush("#475569");
            }
        }
    }

    private void UpdateMyStarsVisual()
    {
        for (int i = 0; i < MyStarsPanel.Children.Count; i++)
        {
            if (MyStarsPanel.Children[i] is TextBlock tb)
            {
                tb.Foreground = i < _myRating ? Brush("#FCD34D") : Brush("#475569");
            }
        }
    }

    private async Task RefreshAsync()
    {
        if (_refreshing)
        {
            return;
        }

        // The flag is checked and set before the first await, and both handlers run on the UI
        // thread, so no two refreshes pass the guard together.
        _refreshing = true;
        try
        {
            RefreshButton.IsEnabled = false;
            RefreshButton.Content = "در حال دریافت...";
            // Both panels are cleared before the request so that stale cards never sit next to a
            // fresh error message.
            ReviewsPanel.Children.Clear();
            RatingBarsPanel.Children.Clear();

            // This is null when there is no session; unlike submit and delete, refresh still sends
            // the request.
            string? token = GetAuthToken();
            var result = await _client.GetReviewsAsync(_gameId, token);

            if (!result.IsSuccess)
            {
                StatusText.Text = result.Error;
                StatusText.Foreground = Brush("#F87171");
                ReviewsPanel.Children.Add(CreateEmptyCard("امکان دریافت نظرات وجود ندارد."));
                return;
            }

            var summary = result.Summary;
            // With zero reviews a dash is shown instead of an average of 0.0.
            AverageRatingText.Text = summary.ReviewCount > 0
                ? summary.AverageRating.ToString("0.0", CultureInfo.InvariantCulture)
                : "—";
            AverageStarsText.Text = summary.ReviewCount > 0
                ? BuildStarsString(summary.AverageRating)
                : "";
            CountText.Text = summary.ReviewCount == 1
                ? "1 نظر"
                : $"{summary.ReviewCount} نظر";
            SummaryText.Text = summary.ReviewCount == 0
                ? "هنوز نظری ثبت نشده"
                : $"میانگین {summary.AverageRating:0.0} از ۵";

            BuildRatingBars(summary);

            // Each refresh overwrites the stars and comment box with the server copy, so any
            // unsaved edits in the form are lost.
            if (result.MyReview != null)
            {
                _hasExistingReview = true;
                _myRating = result.MyReview.Rating;
                CommentBox.Text = result.MyReview.Comment ?? string.Empty;
                SubmitButton.Content = "✓  ویرایش نظر";
                DeleteButton.Visibility = Visibility.Visible;
            }
            else
            {
                _hasExistingReview = false;
                _myRating = 0;
                CommentBox.Text = string.Empty;
                SubmitButton.Content = "✓  ثبت نظر";
                DeleteButton.Visibility = Visibility.Collapsed;
            }
            UpdateMyStarsVisual();

            if (result.Reviews.Count == 0)
            {
                ReviewsPanel.Children.Add(CreateEmptyCard("هنوز کسی برای این بازی نظر نداده."));
            }
            else
            {
                foreach (var review in result.Reviews)
                {
                    ReviewsPanel.Children.Add(CreateReviewCard(review));
                }
            }

            StatusText.Text = "اطلاعات با موفقیت بارگذاری شد.";
            StatusText.Foreground = Brush("#94A3B8");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Game reviews refresh failed.", "GAME", ex);
            StatusText.Text = "خطایی هنگام دریافت نظرات رخ داد.";
            StatusText.Foreground = Brush("#F87171");
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            RefreshButton.Content = "⟳  تازه\u200Cسازی";
            // This is done in finally so that an early return or an exception still frees the
            // guard for the next refresh.
            _refreshing = false;
        }
    }

    private void BuildRatingBars(GameReviewSummaryClient s)
    {
        RatingBarsPanel.Children.Clear();
        // The counts are ordered from 5 down to 1, so counts[5 - star] maps star 5 to index 0 and
        // star 1 to index 4.
        int[] counts = { s.Rating5Count, s.Rating4Count, s.Rating3Count, s.Rating2Count, s.Rating1Count };
        // Clamping to 1 avoids division by zero when there are no reviews; every bar then gets
        // width 0.
        int totalReviews = Math.Max(1, s.ReviewCount);

        for (int star = 5; star >= 1; star--)
        {
            int count = counts[5 - star];
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = $"{star} ★",
                FontSize = 11,
                Foreground = Brush("#FCD34D"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Width = 30
            };
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            var track = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = Brush("#1E293B"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(track, 1);

            // The ratio scales a fixed 300 pixels, not the track's real width: 3 of 12 reviews
            // gives 0.25, which is 75 pixels, drawn from the left of the track.
            var ratio = (double)count / totalReviews;
            var bar = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = Brush("#FCD34D"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(0, ratio * 300)
            };
            track.Child = bar;
            row.Children.Add(track);

            var countText = new TextBlock
            {
                Text = count.ToString(),
                FontSize = 10,
                Foreground = Brush("#94A3B8"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Width = 25,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(countText, 2);
            row.Children.Add(countText);

            RatingBarsPanel.Children.Add(row);
        }
    }

    private Border CreateReviewCard(GameReviewItemClient review)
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

        // Right-to-left flow puts column 0, the username, on the right and the stars in column 1
        // on the left.
        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var usernameText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(review.Username) ? "(بدون نام)" : review.Username,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            FlowDirection = FlowDirection.RightToLeft
        };
        Grid.SetColumn(usernameText, 0);
        header.Children.Add(usernameText);

        var starsText = new TextBlock
        {
            Text = BuildStarsString(review.Rating),
            FontSize = 14,
            Foreground = Brush("#FCD34D"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(starsText, 1);
        header.Children.Add(starsText);

        stack.Children.Add(header);

        var timeText = new TextBlock
        {
            Text = FormatRelativeTime(review.UpdatedAtUtc),
            FontSize = 10,
            Foreground = Brush("#64748B"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        stack.Children.Add(timeText);

        // Reviews given only as a rating get no comment line, which keeps the card compact.
        if (!string.IsNullOrWhiteSpace(review.Comment))
        {
            stack.Children.Add(new TextBlock
            {
                Text = review.Comment,
                FontSize = 12,
                Foreground = Brush("#CBD5E1"),
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });
        }

        card.Child = stack;
        return card;
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // A value of 0 means no star has been clicked and no existing review was loaded.
        if (_myRating < 1 || _myRating > 5)
        {
            StatusText.Text = "لطفاً ابتدا امتیاز خود را انتخاب کنید (روی ستاره\u200Cها کلیک کنید).";
            StatusText.Foreground = Brush("#FCD34D");
            return;
        }

        string? token = GetAuthToken();
        // A missing or blank token stops the submit before any network call.
        if (string.IsNullOrWhiteSpace(token))
        {
            StatusText.Text = "نشست کاربر معتبر نیست.";
            StatusText.Foreground = Brush("#F87171");
            return;
        }

        try
        {
            SubmitButton.IsEnabled = false;
            SubmitButton.Content = "در حال ثبت...";

            var result = await _client.SubmitReviewAsync(_gameId, token, _myRating, CommentBox.Text);

            if (!result.IsSuccess)
            {
                StatusText.Text = result.Error;
                StatusText.Foreground = Brush("#F87171");
                return;
            }

            StatusText.Text = _hasExistingReview ? "نظر شما ویرایش شد." : "نظر شما ثبت شد.";
            StatusText.Foreground = Brush("#6EE7B7");
            // The refresh reloads the list and summary and switches the button label and delete
            // visibility to match the saved review.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Submit review failed.", "GAME", ex);
            StatusText.Text = "خطایی هنگام ثبت نظر رخ داد.";
            StatusText.Foreground = Brush("#F87171");
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards the case where no existing review was loaded; the button is also collapsed in
        // that state.
        if (!_hasExistingReview)
        {
            return;
        }

        // The user must confirm before anything is sent; any answer other than Yes stops the
        // delete.
        MessageBoxResult confirm = MessageBox.Show(
            "آیا مطمئن هستید که می\u200Cخواهید نظر خود را حذف کنید؟",
            "حذف نظر",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        string? token = GetAuthToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            StatusText.Text = "نشست کاربر معتبر نیست.";
            StatusText.Foreground = Brush("#F87171");
            return;
        }

        try
        {
            DeleteButton.IsEnabled = false;
            var result = await _client.DeleteMyReviewAsync(_gameId, token);
            if (!result.IsSuccess)
            {
                StatusText.Text = result.Error;
                StatusText.Foreground = Brush("#F87171");
                return;
            }

            StatusText.Text = "نظر شما حذف شد.";
            StatusText.Foreground = Brush("#6EE7B7");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Delete review failed.", "GAME", ex);
            StatusText.Text = "خطایی هنگام حذف نظر رخ داد.";
            StatusText.Foreground = Brush("#F87171");
        }
        finally
        {
            DeleteButton.IsEnabled = true;
        }
    }

    private static string? GetAuthToken()
    {
        // A token is returned only when the application object is App and its token is not blank;
        // a blank token counts as missing.
        if (Application.Current is App app && !string.IsNullOrWhiteSpace(app.AuthToken))
        {
            return app.AuthToken;
        }
        return null;
    }

    private static string BuildStarsString(double rating)
    {
        // Math.Round uses round-half-to-even by default, so 2.5 gives 2 and 3.5 gives 4; 4.3
        // becomes 4 and yields "★★★★☆". The clamp then keeps the count within 0 to 5.
        int filled = (int)Math.Round(rating);
        if (filled < 0) filled = 0;
        if (filled > 5) filled = 5;

        var sb = new StringBuilder();
        for (int i = 0; i < 5; i++)
        {
            sb.Append(i < filled ? '★' : '☆');
        }
        return sb.ToString();
    }

    private static string FormatRelativeTime(DateTime utcTime)
    {
        try
        {
            // Only Utc values are converted; Local and Unspecified values are treated as already
            // in local time.
            DateTime local = utcTime.Kind == DateTimeKind.Utc ? utcTime.ToLocalTime() : utcTime;
            // A time in the future gives a negative diff, which falls under 60 seconds and shows
            // as "just now".
            TimeSpan diff = DateTime.Now - local;

            if (diff.TotalSeconds < 60) return "همین حالا";
            // Each branch truncates the value: 90 minutes fails the minutes test, has TotalHours
            // of 1.5, and so shows 1 hour ago.
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} دقیقه پیش";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} ساعت پیش";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays} روز پیش";
            // Seven days or older shows an invariant-culture yyyy/MM/dd date instead of a relative
            // one.
            return local.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }
        catch { return "—"; }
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
            Margin = new Thickness(0, 10, 0, 0)
        };
        card.Child = new TextBlock
        {
            Text = message,
            FontSize = 12,
            Foreground = Brush("#64748B"),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };
        return card;
    }

    private static System.Windows.Media.SolidColorBrush Brush(string hex)
    {
        // ConvertFromString throws on an unparsable hex string; a new brush is made on every call,
        // with nothing cached.
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, which WPF can share and render more cheaply.
        brush.Freeze();
        return brush;
    }
}
