/*
 * Lists the user's notifications as cards that are built in code, with actions to mark one or all
 * as read and to delete one. RefreshAsync is the single reload path: it clears the panel, fetches
 * everything from NotificationService, updates the summary and status line, then adds one card per
 * item, or one message card if the list is empty or loading fails. Every action handler calls the
 * service, writes its own status text, and then calls RefreshAsync. Because a refresh overwrites
 * the status text on success, an action's message stays visible only when that refresh fails or is
 * skipped. A _refreshing flag keeps reloads from overlapping.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class NotificationsWindow : Window
{
    private readonly NotificationService _notificationService;
    /// <summary>
    /// True while RefreshAsync is running; overlapping calls return at once instead of running in
    /// parallel and adding duplicate cards to the panel.
    /// </summary>
    private bool _refreshing;

    public NotificationsWindow()
    {
        InitializeComponent();

        // Right-to-left layout for the panel; cards and their inner panels also set their own
        // direction explicitly.
        NotificationsPanel.FlowDirection = FlowDirection.RightToLeft;

        _notificationService = new NotificationService();
        // The first load runs when the window is shown, not in the constructor, because it is
        // async.
        Loaded += NotificationsWindow_Loaded;
    }

    private async void NotificationsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void MarkAllReadButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabled during the call so it cannot be sent twice; the finally block enables it
            // again.
            MarkAllReadButton.IsEnabled = false;

            var updated = await _notificationService.MarkAllAsReadAsync();
            // The service returns how many items changed; zero means nothing was unread, which
            // gets a neutral message instead of the success message.
            StatusText.Text = updated == 0
                ? "همه اعلان‌ها قبلاً خوانده شده بودند."
                : $"{updated} اعلان به‌عنوان خوانده‌شده ثبت شد.";

            StatusText.Foreground = updated == 0
                ? Brush("#94A3B8")
                : Brush("#6EE7B7");

            // If another refresh is already running, this call returns immediately and the list is
            // updated only by that other refresh.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Mark all notifications as read failed.", "NOTIFICATIONS", ex);
            StatusText.Text = "خواندن همه اعلان‌ها با خطا مواجه شد.";
            StatusText.Foreground = Brush("#F87171");
        }
        finally
        {
            MarkAllReadButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rebuilds the whole list from the service on every call instead of updating cards in place,
    /// so every action shows up through one full reload.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;

        try
        {
            RefreshButton.IsEnabled = false;
            RefreshButton.Content = "در حال دریافت...";
            // Clears the panel before fetching, so on error it holds only the error card and none
            // of the old items.
            NotificationsPanel.Children.Clear();

            var notifications = await _notificationService.GetAllAsync();
            // notifications is a List, so FindAll builds a filtered copy just to count it; for
            // example, 5 items with 2 unread shows 5 and 2 in the summary.
            var unreadCount = notifications.FindAll(x => !x.IsRead).Count;

            SummaryText.Text = $"{notifications.Count} اعلان  •  {unreadCount} خوانده‌نشده";
            // With no unread items the mark-all button is disabled, since it would have nothing to
            // change.
            MarkAllReadButton.IsEnabled = unreadCount > 0;
            StatusText.Text = notifications.Count == 0
                ? "اعلانی برای نمایش وجود ندارد."
                : "اعلان‌ها با موفقیت بارگذاری شدند.";
            StatusText.Foreground = notifications.Count == 0
                ? Brush("#64748B")
                : Brush("#94A3B8");

            // An empty result gets a single placeholder card and returns early; the finally block
            // still resets the button and the flag.
            if (notifications.Count == 0)
            {
                NotificationsPanel.Children.Add(CreateEmptyCard());
                return;
            }

            foreach (var notification in notifications)
            {
                NotificationsPanel.Children.Add(CreateNotificationCard(notification));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Notifications window refresh failed.", "NOTIFICATIONS", ex);
            SummaryText.Text = "اعلان‌ها";
            StatusText.Text = "خطایی هنگام دریافت اعلان‌ها رخ داد.";
            StatusText.Foreground = Brush("#F87171");
            NotificationsPanel.Children.Add(CreateMessageCard("امکان دریافت اعلان‌ها وجود ندارد.", "#F87171"));
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            RefreshButton.Content = "⟳  تازه‌سازی";
            // Cleared last, inside finally, so an exception cannot leave future refreshes blocked.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Builds one card: a title row with a type label, the title, the local timestamp and a read or
    /// new badge, then the message, then action buttons. Unread items get a brighter background and
    /// border and a bold title.
    /// </summary>
    private Border CreateNotificationCard(NotificationItem notification)
    {
        var root = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(15),
            CornerRadius = new CornerRadius(14),
            Background = Brush(notification.IsRead ? "#0B1220" : "#111D31"),
            BorderBrush = Brush(notification.IsRead ? "#1E293B" : "#2C4A7A"),
            BorderThickness = new Thickness(1)
        };

        var content = new StackPanel
        {
            FlowDirection = FlowDirection.RightToLeft
        };

        var titleRow = new Grid();
        // Star column for the title so long text wraps within the remaining width, plus an Auto
        // column that sizes the badge to its text.
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel
        {
            FlowDirection = FlowDirection.RightToLeft
        };

        var titleLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.RightToLeft
        };

        titleLine.Children.Add(new TextBlock
        {
            Text = GetNotificationTypeTitle(notification.Type),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush(GetNotificationTypeColor(notification.Type)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });

        // A blank title falls back to a generic label, so the card never shows an empty heading.
        titleLine.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(notification.Title) ? "اعلان" : notification.Title,
            FontSize = 16,
            FontWeight = notification.IsRead ? FontWeights.SemiBold : FontWeights.Bold,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap
        });

        titleStack.Children.Add(titleLine);
        // Left-to-right flow keeps the digits and separators of the date in order inside the
        // right-to-left card.
        titleStack.Children.Add(new TextBlock
        {
            Text = FormatCreatedAt(notification.CreatedAtUtc),
            FontSize = 10,
            Foreground = Brush("#475569"),
            Margin = new Thickness(0, 5, 0, 0),
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Right
        });

        Grid.SetColumn(titleStack, 0);
        titleRow.Children.Add(titleStack);

        var statusText = new TextBlock
        {
            Text = notification.IsRead ? "خوانده‌شده" : "جدید",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush(notification.IsRead ? "#64748B" : "#93C5FD"),
            Background = Brush(notification.IsRead ? "#111827" : "#172554"),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        Grid.SetColumn(statusText, 1);
        titleRow.Children.Add(statusText);

        content.Children.Add(titleRow);

        content.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(notification.Message) ? "" : notification.Message,
            FontSize = 13,
            Foreground = Brush("#CBD5E1"),
            Margin = new Thickness(0, 9, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Right,
            FlowDirection = FlowDirection.RightToLeft
        });

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0)
        };

        // The mark-as-read button appears only on unread items; every card gets a delete button.
        if (!notification.IsRead)
        {
            var btnMarkRead = CreateActionButton("✓  علامت به‌عنوان خوانده‌شده", "#162A57", "#263E6B", "#E2E8F0");
            // The lambda captures this notification's Id; the awaited method catches its own
            // exceptions, so none escape this async void handler.
            btnMarkRead.Click += async (_, _) => await MarkSingleAsReadAsync(notification.Id);
            actionPanel.Children.Add(btnMarkRead);
        }

        var btnDelete = CreateActionButton("حذف", "#1A1014", "#3F1D26", "#FCA5A5");
        btnDelete.Margin = new Thickness(0, 0, 8, 0);
        btnDelete.Click += async (_, _) => await RemoveNotificationAsync(notification.Id);
        actionPanel.Children.Add(btnDelete);

        content.Children.Add(actionPanel);
        root.Child = content;

        return root;
    }

    /// <summary>
    /// Marks one item as read and reloads. A false result from the service changes no status text,
    /// and the reload that follows overwrites the text anyway.
    /// </summary>
    private async Task MarkSingleAsReadAsync(Guid notificationId)
    {
        try
        {
            var updated = await _notificationService.MarkAsReadAsync(notificationId);

            if (updated)
            {
                StatusText.Text = "اعلان به‌عنوان خوانده‌شده ثبت شد.";
                StatusText.Foreground = Brush("#6EE7B7");
            }

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Mark notification as read failed. Id={notificationId}", "NOTIFICATIONS", ex);
            StatusText.Text = "تغییر وضعیت اعلان با خطا مواجه شد.";
            StatusText.Foreground = Brush("#F87171");
        }
    }

    /// <summary>
    /// Deletes one item and reloads. A false result from the service shows a not-found message
    /// instead of success, and the list is still reloaded.
    /// </summary>
    private async Task RemoveNotificationAsync(Guid notificationId)
    {
        try
        {
            var removed = await _notificationService.RemoveAsync(notificationId);

            StatusText.Text = removed
                ? "اعلان حذف شد."
                : "اعلان موردنظر پیدا نشد.";
            StatusText.Foreground = removed ? Brush("#6EE7B7") : Brush("#FBBF24");

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Remove notification failed. Id={notificationId}", "NOTIFICATIONS", ex);
            StatusText.Text = "حذف اعلان با خطا مواجه شد.";
            StatusText.Foreground = Brush("#F87171");
        }
    }

    /// <summary>
    /// Shared style for card action buttons; only the label and the three color strings differ
    /// between callers.
    /// </summary>
    private static Button CreateActionButton(
        string content,
        string background,
        string borderBrush,
        string foreground)
    {
        var button = new Button
        {
            Content = content,
            Height = 32,
            Padding = new Thickness(10, 4, 10, 4),
            Background = Brush(background),
            Foreground = Brush(foreground),
            BorderBrush = Brush(borderBrush),
            BorderThickness = new Thickness(1),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        return button;
    }

    private static Border CreateEmptyCard()
    {
        return CreateMessageCard("هنوز هیچ اعلانی برای شما ثبت نشده است.", "#64748B");
    }

    /// <summary>
    /// Centered, wrapping text in a card styled like a read notification; used for the empty list
    /// and for load errors.
    /// </summary>
    private static Border CreateMessageCard(string message, string foreground)
    {
        var border = new Border
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(14),
            Background = Brush("#0B1220"),
            BorderBrush = Brush("#1E293B"),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = message,
                Foreground = Brush(foreground),
                FontSize = 13,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FlowDirection = FlowDirection.RightToLeft,
                TextWrapping = TextWrapping.Wrap
            }
        };

        return border;
    }

    /// <summary>
    /// Several types share one label; for example, FriendAccepted and FriendRejected both show the
    /// friendship label and differ only by color. Enum values not listed fall through to a generic
    /// label.
    /// </summary>
    private static string GetNotificationTypeTitle(NotificationType type)
    {
        return type switch
        {
            NotificationType.FriendRequest => "دوستی",
            NotificationType.FriendAccepted => "دوستی",
            NotificationType.FriendRejected => "دوستی",
            NotificationType.RoomInvitation => "دعوت اتاق",
            NotificationType.RoomInvitationAccepted => "دعوت اتاق",
            NotificationType.RoomInvitationRejected => "دعوت اتاق",
            NotificationType.RoomEvent => "رویداد اتاق",
            NotificationType.PrivateMessage => "پیام خصوصی",
            NotificationType.FriendOnline => "آنلاین",
            NotificationType.FriendInGame => "بازی",
            NotificationType.System => "سیستم",
            _ => "اعلان"
        };
    }

    /// <summary>
    /// Gives each type its own color, and any value not listed gets the default.
    /// </summary>
    private static string GetNotificationTypeColor(NotificationType type)
    {
        return type switch
        {
            NotificationType.FriendRequest => "#93C5FD",
            NotificationType.FriendAccepted => "#6EE7B7",
            NotificationType.FriendRejected => "#FCA5A5",
            NotificationType.RoomInvitation => "#C4B5FD",
            NotificationType.RoomInvitationAccepted => "#A7F3D0",
            NotificationType.RoomInvitationRejected => "#FCA5A5",
            NotificationType.RoomEvent => "#FBBF24",
            NotificationType.PrivateMessage => "#F0ABFC",
            NotificationType.FriendOnline => "#34D399",
            NotificationType.FriendInGame => "#F97316",
            NotificationType.System => "#CBD5E1",
            _ => "#94A3B8"
        };
    }

    /// <summary>
    /// DateTime.ToLocalTime treats an Unspecified Kind as UTC. InvariantCulture fixes the Gregorian
    /// calendar and the "/" and ":" separators whatever the current culture is.
    /// </summary>
    private static string FormatCreatedAt(DateTime createdAtUtc)
    {
        return createdAtUtc
            .ToLocalTime()
            .ToString("yyyy/MM/dd  HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unlike the card brushes elsewhere, these are not frozen, and each call creates a new brush;
    /// ConvertFromString throws if the string is not a valid color.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
