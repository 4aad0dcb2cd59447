/*
 * Shows the signed-in user's friends and incoming friend requests in cards built in code. When
 * opened with a room id, the window lets the user invite a friend to that room instead. Each
 * refresh fetches friends and pending requests through the auth client and syncs local
 * notifications for new requests and for outgoing requests that now appear as friends. It then
 * reloads presence and rebuilds both card panels. A 30-second dispatcher timer, started after the
 * first load and stopped on close, refetches presence and redraws the cached friend list. Card
 * building reads presence from a dictionary keyed by public user id.
 */
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace GalmeLin.APP
{
    public partial class FriendsWindow : Window
    {
        /// <summary>
        /// Serves the friends list, pending requests, accept and reject actions, and room
        /// invitations; every call passes the App's auth token.
        /// </summary>
        private readonly AuthClient _authClient = new AuthClient();
        /// <summary>
        /// Local notification store; this window only reads it to find existing related ids and
        /// adds friend-request or friend-accepted entries.
        /// </summary>
        private readonly NotificationService _notificationService = new NotificationService();
        /// <summary>
        /// Local record of requests this user sent; an entry is removed once an accepted
        /// notification exists or has just been written for it.
        /// </summary>
        private readonly OutgoingFriendRequestStateService _outgoingFriendRequestStateService = new OutgoingFriendRequestStateService();
        private readonly PresenceClient _presenceClient = new PresenceClient();
        /// <summary>
        /// Null until the first load completes, and set back to null on stop so a later start can
        /// create a fresh timer.
        /// </summary>
        private DispatcherTimer? _presenceRefreshTimer;
        /// <summary>
        /// Set by the Closed handler and read by the Loaded handler after its awaited refresh.
        /// </summary>
        private bool _isClosed;

        /// <summary>
        /// Rebuilt on every successful presence fetch; a failed fetch leaves the previous entries
        /// in place, and card building treats an id with no entry as offline.
        /// </summary>
        private readonly Dictionary<long, FriendPresenceClient> _presenceByPublicUserId =
            new Dictionary<long, FriendPresenceClient>();

        /// <summary>
        /// Trimmed room id, or null when the constructor got null, empty or whitespace.
        /// </summary>
        private readonly string? _inviteRoomId;
        /// <summary>
        /// True only for a non-blank room id; it swaps message buttons for invite buttons and
        /// replaces the request list with a note.
        /// </summary>
        private readonly bool _inviteMode;
        /// <summary>
        /// The list last passed to RenderFriends, so timer ticks can redraw cards with fresh
        /// presence without refetching friends.
        /// </summary>
        private List<FriendListItemClient>? _lastFriendsList;

        public FriendsWindow(string? inviteRoomId = null)
        {
            InitializeComponent();
            // Example: " room-7 " becomes "room-7" and turns invite mode on, while "   " leaves
            // the id null and the window in normal mode.
            _inviteRoomId = string.IsNullOrWhiteSpace(inviteRoomId)
                ? null
                : inviteRoomId.Trim();
            _inviteMode = !string.IsNullOrWhiteSpace(_inviteRoomId);

            if (_inviteMode)
            {
                // Set before any fetch so the invite-mode title and texts are visible while the
                // first load is still running.
                Title = "دعوت دوستان به اتاق";
                SummaryText.Text = "دعوت به اتاق: " + _inviteRoomId;
                StatusText.Text = "یکی از دوستان را برای ارسال دعوت‌نامه انتخاب کنید.";
            }

            Loaded += FriendsWindow_Loaded;
            Closed += FriendsWindow_Closed;
        }

        /// <summary>
        /// Starts the presence timer only after the first full refresh, so the first tick never
        /// runs before friends are drawn.
        /// </summary>
        private async void FriendsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
            // The window may have closed while the first fetch was awaited; starting the timer
            // then would leave it ticking for a closed window.
            if (_isClosed) return;
            StartPresenceRefreshTimer();
        }

        /// <summary>
        /// Stopping here ends the 30-second presence calls; the flag covers a close that lands
        /// before Loaded has finished.
        /// </summary>
        private void FriendsWindow_Closed(object? sender, EventArgs e)
        {
            _isClosed = true;
            StopPresenceRefreshTimer();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        /// <summary>
        /// Fetches friends, then pending requests, syncs notifications, loads presence, renders
        /// both panels and writes the summary. A friends failure returns with both panels empty. A
        /// requests failure still draws friends with presence, but it leaves requests empty and
        /// skips the notification sync.
        /// </summary>
        private async Task RefreshAsync()
        {
            // Without an App instance or a non-blank token it returns before touching the button,
            // so the button keeps its current state and label.
            if (Application.Current is not App app || string.IsNullOrWhiteSpace(app.AuthToken))
            {
                StatusText.Text = "نشست کاربر معتبر نیست. لطفاً دوباره وارد شوید.";
                StatusText.Foreground = Brushes.IndianRed;
                return;
            }

            try
            {
                // Disabled for the whole fetch so repeated clicks cannot start overlapping
                // refreshes that clear and fill the same panels.
                RefreshButton.IsEnabled = false;
                RefreshButton.Content = "در حال دریافت...";
                StatusText.Text = "در حال دریافت فهرست دوستان...";
                StatusText.Foreground = Brushes.SteelBlue;

                // Cleared before the server calls so stale cards disappear even when a fetch fails
                // and the method returns early.
                FriendsPanel.Children.Clear();
                RequestsPanel.Children.Clear();

                FriendsListClientResult friendsResult = await _authClient.GetFriendsAsync(app.AuthToken);
                if (!friendsResult.IsSuccess)
                {
                    StatusText.Text = friendsResult.Error;
                    StatusText.Foreground = Brushes.IndianRed;
                    return;
                }

                PendingFriendRequestsClientResult requestsResult =
                    await _authClient.GetPendingFriendRequestsAsync(app.AuthToken);

                if (!requestsResult.IsSuccess)
                {
                    StatusText.Text = requestsResult.Error;
                    StatusText.Foreground = Brushes.IndianRed;
                    // در صورت خطا در درخواست‌ها، ادامه‌ی اصلی را متوقف نکنیم ولی دوست‌ها را رسم کنیم.
                    await RefreshPresenceAsync();
                    RenderFriends(friendsResult.Friends);
                    return;
                }

                // Both sync methods catch and log their own exceptions, so a notification store
                // failure never blocks rendering.
                await SyncFriendRequestNotificationsAsync(requestsResult.Requests);
                await SyncFriendAcceptedNotificationsAsync(friendsResult.Friends);

                // Presence is loaded before rendering because CreateFriendCard reads the
                // dictionary at build time; RefreshPresenceAsync swallows its own failures.
                await RefreshPresenceAsync();
                RenderFriends(friendsResult.Friends);
                RenderRequests(requestsResult.Requests);

                // The invite-mode summary shows the room and friend count only, because the
                // request panel is replaced by a note in that mode.
                if (_inviteMode)
                {
                    SummaryText.Text =
                        $"اتاق: {_inviteRoomId}   •   دوستان: {friendsResult.Friends.Count}";

                    StatusText.Text = "یکی از دوستان را برای ارسال دعوت‌نامه انتخاب کنید.";
                }
                else
                {
                    SummaryText.Text =
                        $"دوستان: {friendsResult.Friends.Count}   •   درخواست‌های جدید: {requestsResult.Requests.Count}";

                    StatusText.Text = "اطلاعات دوستان با موفقیت به‌روزرسانی شد.";
                }

                // Only the fully successful path reaches this colour; each failure branch leaves
                // its own red status.
                StatusText.Foreground = Brushes.LightGreen;
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including one thrown while building cards, is logged
                // under SOCIAL and shown as a generic error, and panels may be left partly filled.
                AppLogger.Error(
                    "Friends window refresh failed.",
                    "SOCIAL",
                    ex);

                StatusText.Text = "خطایی هنگام دریافت اطلاعات دوستان رخ داد.";
                StatusText.Foreground = Brushes.IndianRed;
            }
            finally
            {
                // Runs after the early returns inside the try as well, so the button is restored
                // after API failures too.
                RefreshButton.IsEnabled = true;
                RefreshButton.Content = "⟳  تازه‌سازی";
            }
        }

        private void StartPresenceRefreshTimer()
        {
            // Returning when a timer exists means repeated calls never stack several timers on the
            // same window.
            if (_presenceRefreshTimer is not null) return;

            // هر 30 ثانیه، وضعیت آنلاین دوستان را تازه می‌کنیم.
            _presenceRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            // A DispatcherTimer raises Tick on the UI thread, so the handler can redraw panels
            // directly; the try keeps an exception from escaping the async void lambda.
            _presenceRefreshTimer.Tick += async (_, _) =>
            {
                try
                {
                    await RefreshPresenceAsync();
                    // Redraws from the cached friend list rather than refetching friends, so only
                    // the presence parts of each card change.
                    ReRenderFriendsWithPresence();
                }
                catch (Exception ex)
                {
                    AppLogger.Warning(
                        $"Presence timer tick failed: {ex.Message}",
                        "PRESENCE");
                }
            };
            _presenceRefreshTimer.Start();
            AppLogger.Info("FriendsWindow presence refresh timer started (30s).", "PRESENCE");
        }

        private void StopPresenceRefreshTimer()
        {
            // Nothing to stop before the first load has completed or after a previous stop.
            if (_presenceRefreshTimer is null) return;
            try
            {
                _presenceRefreshTimer.Stop();
                // Clearing the field lets StartPresenceRefreshTimer create a new timer if it is
                // called again.
                _presenceRefreshTimer = null;
            }
            catch { }
            AppLogger.Info("FriendsWindow presence refresh timer stopped.", "PRESENCE");
        }

        /// <summary>
        /// Returns quietly without a token. On a failed result or an exception the dictionary is
        /// left untouched, so cards keep the last known presence.
        /// </summary>
        private async Task RefreshPresenceAsync()
        {
            if (Application.Current is not App app || string.IsNullOrWhiteSpace(app.AuthToken))
            {
                return;
            }

            try
            {
                FriendsPresenceClientResult presenceResult =
                    await _presenceClient.GetFriendsPresenceAsync(app.AuthToken);

                if (!presenceResult.IsSuccess)
                {
                    // در صورت خطا دوستان را بدون وضعیت آنلاین نمایش می‌دهیم.
                    return;
                }

                // Clearing first means friends missing from the newest response lose their old
                // status; if an id repeats in the response, the last entry wins.
                _presenceByPublicUserId.Clear();
                foreach (var presence in presenceResult.Friends)
                {
                    _presenceByPublicUserId[presence.PublicUserId] = presence;
                }

                AppLogger.Debug(
                    $"Presence refreshed. Count={presenceResult.Friends.Count}",
                    "PRESENCE");
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    $"Presence refresh failed: {ex.Message}",
                    "PRESENCE");
            }
        }

        private void ReRenderFriendsWithPresence()
        {
            // اگر داده‌ای موجود است، فقط دوستان را دوباره رسم می‌کنیم تا وضعیت آنلاین تازه نمایش داده شود.
            if (_lastFriendsList is null || _lastFriendsList.Count == 0) return;
            // RenderFriends stores this same list back into the cache and rebuilds every friend
            // card from the current dictionary.
            RenderFriends(_lastFriendsList);
        }

        // برای هر درخواست دوستی دریافتی که هنوز اعلانی برایش ساخته نشده، اعلان می‌سازیم.
        private async Task SyncFriendRequestNotificationsAsync(List<PendingFriendRequestClient> requests)
        {
            // Any exception is logged under NOTIFICATIONS; notifications added before the failure
            // stay in the store.
            try
            {
                // An empty batch returns before the notification store is read.
                if (requests.Count == 0)
                {
                    return;
                }

                List<NotificationItem> existingNotifications = await _notificationService.GetAllAsync();
                // Only FriendRequest entries with a non-blank related id count as existing, and
                // ids are compared with ordinal, case-sensitive matching.
                HashSet<string> existingRelatedIds = existingNotifications
                    .Where(notification =>
                        notification.Type == NotificationType.FriendRequest &&
                        !string.IsNullOrWhiteSpace(notification.RelatedId))
                    .Select(notification => notification.RelatedId!)
                    .ToHashSet(StringComparer.Ordinal);

                foreach (PendingFriendRequestClient request in requests)
                {
                    // The key combines sender and creation time, so a later request from the same
                    // sender gets its own notification while re-fetching the same request does
                    // not.
                    string relatedId = BuildFriendRequestNotificationKey(request);
                    if (existingRelatedIds.Contains(relatedId))
                    {
                        continue;
                    }

                    await _notificationService.AddAsync(
                        type: NotificationType.FriendRequest,
                        title: "درخواست دوستی",
                        message: $"کاربر «{request.Username}» برای شما درخواست دوستی فرستاده است.",
                        relatedId: relatedId,
                        relatedPublicUserId: request.PublicUserId);

                    // Adding the new key to the set stops a second request with the same sender
                    // and timestamp in this batch from producing a duplicate.
                    existingRelatedIds.Add(relatedId);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Could not synchronize friend request notifications.",
                    "NOTIFICATIONS",
                    ex);
            }
        }

        // کلید پایدار اعلان درخواست دوستی تا از تولید اعلان تکراری جلوگیری شود.
        private static string BuildFriendRequestNotificationKey(PendingFriendRequestClient request)
        {
            // The round-trip "O" format is culture-independent and keeps fractional seconds, so
            // the same request gives the same key on every refresh; for public id 42 the key
            // begins with friend-request:42:.
            return $"friend-request:{request.PublicUserId}:{request.CreatedAt.ToString("O")}";
        }

        // برای هر درخواست دوستی خروجی محلی که در فهرست دوستان حالا دیده می‌شود، اعلان قبول درخواست را می‌سازیم.
        private async Task SyncFriendAcceptedNotificationsAsync(List<FriendListItemClient> friends)
        {
            // Errors are logged under NOTIFICATIONS; outgoing entries already removed stay
            // removed, and the rest are retried on the next refresh.
            try
            {
                // With no friends no outgoing request can have been accepted, so both local stores
                // are left unread.
                if (friends.Count == 0)
                {
                    return;
                }

                List<OutgoingFriendRequestState> outgoingRequests = await _outgoingFriendRequestStateService.GetAllAsync();
                if (outgoingRequests.Count == 0)
                {
                    return;
                }

                List<NotificationItem> existingNotifications = await _notificationService.GetAllAsync();
                HashSet<string> existingRelatedIds = existingNotifications
                    .Where(notification =>
                        notification.Type == NotificationType.FriendAccepted &&
                        !string.IsNullOrWhiteSpace(notification.RelatedId))
                    .Select(notification => notification.RelatedId!)
                    .ToHashSet(StringComparer.Ordinal);

                // Grouping keeps the first friend per public id, so a repeated id in the server
                // list cannot make ToDictionary throw.
                Dictionary<long, FriendListItemClient> friendsByPublicUserId = friends
                    .GroupBy(friend => friend.PublicUserId)
                    .ToDictionary(group => group.Key, group => group.First());

                foreach (OutgoingFriendRequestState outgoingRequest in outgoingRequests)
                {
                    // An outgoing request whose target is not yet a friend stays stored and is
                    // checked again on the next refresh.
                    if (!friendsByPublicUserId.TryGetValue(outgoingRequest.PublicUserId, out FriendListItemClient? friend))
                    {
                        continue;
                    }

                    string relatedId = BuildFriendAcceptedNotificationKey(outgoingRequest);
                    // Already notified: the outgoing entry is dropped so it is not matched again
                    // on later refreshes.
                    if (existingRelatedIds.Contains(relatedId))
                    {
                        await _outgoingFriendRequestStateService.RemoveAsync(outgoingRequest.PublicUserId);
                        continue;
                    }

                    // Prefers the current server username and falls back to the name saved with
                    // the outgoing request when that is blank.
                    string acceptedUsername = string.IsNullOrWhiteSpace(friend.Username)
                        ? outgoingRequest.Username
                        : friend.Username;

                    await _notificationService.AddAsync(
                        type: NotificationType.FriendAccepted,
                        title: "قبول درخواست دوستی",
                        message: $"کاربر «{acceptedUsername}» درخواست دوستی شما را پذیرفت.",
                        relatedId: relatedId,
                        relatedPublicUserId: friend.PublicUserId);

                    existingRelatedIds.Add(relatedId);
                    // Removal happens after the notification is added; if AddAsync throws, the
                    // entry survives and the next refresh tries again.
                    await _outgoingFriendRequestStateService.RemoveAsync(outgoingRequest.PublicUserId);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Could not synchronize friend accepted notifications.",
                    "NOTIFICATIONS",
                    ex);
            }
        }

        private static string BuildFriendAcceptedNotificationKey(OutgoingFriendRequestState request)
        {
            // Uses the outgoing request's stored UTC creation time in round-trip format, so the
            // key stays the same for one stored request across refreshes.
            return $"friend-accepted:{request.PublicUserId}:{request.CreatedAtUtc.ToString("O")}";
        }

        /// <summary>
        /// Caches the list for timer redraws and rebuilds the panel; an empty list produces a
        /// single placeholder card instead of friend cards.
        /// </summary>
        private void RenderFriends(List<FriendListItemClient> friends)
        {
            _lastFriendsList = friends;
            FriendsPanel.Children.Clear();

            if (friends.Count == 0)
            {
                FriendsPanel.Children.Add(CreateEmptyCard(
                    "هنوز دوستی در فهرست شما وجود ندارد."));
                return;
            }

            foreach (FriendListItemClient friend in friends)
            {
                FriendsPanel.Children.Add(CreateFriendCard(friend));
            }
        }

        private void RenderRequests(List<PendingFriendRequestClient> requests)
        {
            RequestsPanel.Children.Clear();

            // In invite mode a fixed note replaces the request cards, even when pending requests
            // exist.
            if (_inviteMode)
            {
                RequestsPanel.Children.Add(CreateEmptyCard(
                    "در حالت دعوت به اتاق، فقط فهرست دوستان برای دعوت استفاده می‌شود."));

                return;
            }

            if (requests.Count == 0)
            {
                RequestsPanel.Children.Add(CreateEmptyCard(
                    "درخواست دوستی جدیدی ندارید."));
                return;
            }

            foreach (PendingFriendRequestClient request in requests)
            {
                RequestsPanel.Children.Add(CreateRequestCard(request));
            }
        }

        /// <summary>
        /// Builds a two-column card with a stretching text stack and an auto-sized status dot.
        /// Presence is read from the dictionary at build time, so the card reflects the last
        /// successful presence fetch.
        /// </summary>
        private FrameworkElement CreateFriendCard(FriendListItemClient friend)
        {
            var border = new Border
            {
                Background = Brush("#0F172A"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            var infoPanel = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            infoPanel.Children.Add(new TextBlock
            {
                Text = friend.Username,
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            infoPanel.Children.Add(new TextBlock
            {
                Text = $"شناسه عمومی: {friend.PublicUserId}",
                FontSize = 11,
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = Brush("#64748B"),
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            // A friend with no presence entry leaves presence null, and the branches below show
            // that friend as offline.
            _presenceByPublicUserId.TryGetValue(friend.PublicUserId, out FriendPresenceClient? presence);

            string statusText;
            Brush statusBrush;

            // Precedence is: inactive account, then no presence entry, then in game, then online,
            // then offline. For example, an active friend with IsInGame true and a blank
            // CurrentGame shows the plain in-game text in orange, even if IsOnline is also true.
            if (!friend.IsActive)
            {
                statusText = "⚫ آفلاین";
                statusBrush = Brush("#64748B");
            }
            else if (presence is null)
            {
                statusText = "⚫ آفلاین";
                statusBrush = Brush("#64748B");
            }
            else if (presence.IsInGame)
            {
                statusText = string.IsNullOrWhiteSpace(presence.CurrentGame)
                    ? "🎮 در حال بازی"
                    : "🎮 در حال بازی: " + presence.CurrentGame;
                statusBrush = Brush("#F97316");
            }
            else if (presence.IsOnline)
            {
                statusText = "🟢 آنلاین";
                statusBrush = Brush("#34D399");
            }
            else
            {
                statusText = "⚫ آفلاین";
                statusBrush = Brush("#64748B");
            }

            infoPanel.Children.Add(new TextBlock
            {
                Text = statusText,
                FontSize = 11,
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = statusBrush,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right,
                TextWrapping = TextWrapping.Wrap
            });

            // For an inactive friend, either button is created disabled, with muted colours and an
            // arrow cursor, so it cannot be clicked.
            if (_inviteMode)
            {
                Button inviteButton = new Button
                {
                    Content = "دعوت به اتاق",
                    Height = 34,
                    Margin = new Thickness(0, 10, 0, 0),
                    Background = friend.IsActive
                        ? Brush("#2563EB")
                        : Brush("#1E293B"),
                    Foreground = friend.IsActive
                        ? System.Windows.Media.Brushes.White
                        : Brush("#64748B"),
                    BorderThickness = new Thickness(0),
                    FontSize = 11,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Cursor = friend.IsActive ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                    IsEnabled = friend.IsActive
                };

                // The lambda captures this card's friend and button, so a send disables and
                // relabels only this button.
                inviteButton.Click += async (_, _) =>
                {
                    await SendRoomInvitationAsync(friend, inviteButton);
                };

                infoPanel.Children.Add(inviteButton);
            }
            else
            {
                Button messageButton = new Button
                {
                    Content = "پیام خصوصی",
                    Height = 34,
                    Margin = new Thickness(0, 10, 0, 0),
                    Background = friend.IsActive
                        ? Brush("#1D4ED8")
                        : Brush("#1E293B"),
                    Foreground = friend.IsActive
                        ? System.Windows.Media.Brushes.White
                        : Brush("#64748B"),
                    BorderThickness = new Thickness(0),
                    FontSize = 11,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Cursor = friend.IsActive ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                    IsEnabled = friend.IsActive
                };

                messageButton.Click += (_, _) =>
                {
                    OpenPrivateMessageWindow(friend);
                };

                infoPanel.Children.Add(messageButton);
            }

            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            // The dot follows the same precedence as the status text, so the two always show the
            // same state colour.
            Brush presenceBrush;
            if (!friend.IsActive)
            {
                presenceBrush = Brush("#64748B");
            }
            else if (presence is not null && presence.IsInGame)
            {
                presenceBrush = Brush("#F97316");
            }
            else if (presence is not null && presence.IsOnline)
            {
                presenceBrush = Brush("#34D399");
            }
            else
            {
                presenceBrush = Brush("#64748B");
            }

            // Placed in the auto-sized second column; the top margin lines the dot up with the
            // username line.
            Ellipse statusDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = presenceBrush,
                Margin = new Thickness(12, 2, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };

            Grid.SetColumn(statusDot, 1);
            grid.Children.Add(statusDot);

            border.Child = grid;
            return border;
        }

        private void OpenPrivateMessageWindow(FriendListItemClient friend)
        {
            // Ids of zero or below are rejected before any window is built.
            if (friend.PublicUserId <= 0)
            {
                StatusText.Text = "شناسه عمومی دوست معتبر نیست.";
                StatusText.Foreground = Brushes.IndianRed;
                return;
            }

            if (!friend.IsActive)
            {
                StatusText.Text = "حساب این دوست فعال نیست.";
                StatusText.Foreground = Brushes.IndianRed;
                return;
            }

            try
            {
                // Owner keeps the dialog above this window, and ShowDialog blocks this handler
                // until the private message window closes.
                PrivateMessageWindow privateMessageWindow = new PrivateMessageWindow(
                    friend.PublicUserId,
                    friend.Username)
                {
                    Owner = this
                };

                privateMessageWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Private message window open failed.",
                    "SOCIAL",
                    ex);

                StatusText.Text = "خطایی هنگام باز کردن پیام خصوصی رخ داد.";
                StatusText.Foreground = Brushes.IndianRed;
            }
        }

        /// <summary>
        /// Does nothing outside invite mode. The button is disabled during the send and restored in
        /// finally on every outcome, so the same friend can be invited again.
        /// </summary>
        private async Task SendRoomInvitationAsync(
            FriendListItemClient friend,
            Button inviteButton)
        {
            if (!_inviteMode || string.IsNullOrWhiteSpace(_inviteRoomId))
            {
                return;
            }

            if (Application.Current is not App app || string.IsNullOrWhiteSpace(app.AuthToken))
            {
                StatusText.Text = "نشست کاربر معتبر نیست.";
                StatusText.Foreground = Brushes.IndianRed;
                return;
            }

            try
            {
                inviteButton.IsEnabled = false;
                inviteButton.Content = "در حال ارسال...";

                RoomInvitationClientResult result =
                    await _authClient.SendRoomInvitationAsync(
                        app.AuthToken,
                        friend.PublicUserId,
                        _inviteRoomId);

                if (!result.IsSuccess)
                {
                    // Shows the server error when there is one, otherwise a fixed failure text.
                    StatusText.Text = string.IsNullOrWhiteSpace(result.Error)
                        ? "ارسال دعوت‌نامه اتاق ناموفق بود."
                        : result.Error;

                    StatusText.Foreground = Brushes.IndianRed;
                    return;
                }

                StatusText.Text =
                    "دعوت‌نامه برای " +
                    friend.Username +
                    " ارسال شد.";

                StatusText.Foreground = Brushes.LightGreen;

                // The success dialog comes after the green status line; its text is wrapped by
                // CreateRtlMessage.
                MessageBox.Show(
                    CreateRtlMessage(
                        "دعوت‌نامه اتاق برای «" +
                        friend.Username +
                        "» با موفقیت ارسال شد."),
                    "دعوت به اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Room invitation send from FriendsWindow failed.",
                    "SOCIAL",
                    ex);

                StatusText.Text = "خطایی هنگام ارسال دعوت‌نامه رخ داد.";
                StatusText.Foreground = Brushes.IndianRed;
            }
            finally
            {
                inviteButton.IsEnabled = true;
                inviteButton.Content = "دعوت به اتاق";
            }
        }

        /// <summary>
        /// Reject sits in the left column and accept in the right; both handlers pass both buttons,
        /// so one click locks the pair.
        /// </summary>
        private FrameworkElement CreateRequestCard(PendingFriendRequestClient request)
        {
            var border = new Border
            {
                Background = Brush("#0F172A"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = request.Username,
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            panel.Children.Add(new TextBlock
            {
                Text = $"شناسه عمومی: {request.PublicUserId}",
                FontSize = 11,
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = Brush("#64748B"),
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            panel.Children.Add(new TextBlock
            {
                Text = "برای شما درخواست دوستی فرستاده است.",
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = Brush("#CBD5E1"),
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            var buttonGrid = new Grid
            {
                Margin = new Thickness(0, 12, 0, 0)
            };

            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            Button rejectButton = new Button
            {
                Content = "رد",
                Height = 34,
                Margin = new Thickness(0, 0, 4, 0),
                Background = Brush("#1A1014"),
                Foreground = Brush("#FCA5A5"),
                BorderBrush = Brush("#3F1D26"),
                BorderThickness = new Thickness(1),
                FontSize = 11,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            Button acceptButton = new Button
            {
                Content = "قبول",
                Height = 34,
                Margin = new Thickness(4, 0, 0, 0),
                Background = Brush("#166534"),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            Grid.SetColumn(rejectButton, 0);
            Grid.SetColumn(acceptButton, 1);

            buttonGrid.Children.Add(rejectButton);
            buttonGrid.Children.Add(acceptButton);

            rejectButton.Click += async (_, _) =>
            {
                await ProcessRequestAsync(
                    request.PublicUserId,
                    false,
                    acceptButton,
                    rejectButton);
            };

            acceptButton.Click += async (_, _) =>
            {
                await ProcessRequestAsync(
                    request.PublicUserId,
                    true,
                    acceptButton,
                    rejectButton);
            };

            panel.Children.Add(buttonGrid);
            border.Child = panel;
            return border;
        }

        /// <summary>
        /// On success the server message is shown, and RefreshAsync then rebuilds both panels and
        /// writes its own status over it. The old buttons are discarded rather than re-enabled.
        /// </summary>
        private async Task ProcessRequestAsync(
            long publicUserId,
            bool accept,
            Button acceptButton,
            Button rejectButton)
        {
            if (Application.Current is not App app || string.IsNullOrWhiteSpace(app.AuthToken))
            {
                StatusText.Text = "نشست کاربر معتبر نیست.";
                StatusText.Foreground = Brushes.IndianRed;
                return;
            }

            try
            {
                // Both buttons are locked so a second click cannot send a conflicting accept or
                // reject while the call is in flight.
                acceptButton.IsEnabled = false;
                rejectButton.IsEnabled = false;

                FriendRequestActionClientResult result = accept
                    ? await _authClient.AcceptFriendRequestAsync(app.AuthToken, publicUserId)
                    : await _authClient.RejectFriendRequestAsync(app.AuthToken, publicUserId);

                if (!result.IsSuccess)
                {
                    StatusText.Text = result.Error;
                    StatusText.Foreground = Brushes.IndianRed;

                    // A failed action leaves the card in place, so both buttons are unlocked for
                    // another try.
                    acceptButton.IsEnabled = true;
                    rejectButton.IsEnabled = true;
                    return;
                }

                StatusText.Text = result.Message;
                StatusText.Foreground = Brushes.LightGreen;

                await RefreshAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Friend request action failed.",
                    "SOCIAL",
                    ex);

                StatusText.Text = "خطایی هنگام انجام عملیات رخ داد.";
                StatusText.Foreground = Brushes.IndianRed;

                acceptButton.IsEnabled = true;
                rejectButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses the same framing as the real cards, with wrapping text, so a long placeholder fits
        /// the panel width.
        /// </summary>
        private static Border CreateEmptyCard(string text)
        {
            var border = new Border
            {
                Background = Brush("#0F172A"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    Foreground = Brush("#64748B"),
                    FlowDirection = System.Windows.FlowDirection.RightToLeft,
                    TextAlignment = TextAlignment.Right,
                    TextWrapping = TextWrapping.Wrap
                }
            };

            return border;
        }

        private static string CreateRtlMessage(string message)
        {
            // U+200F is the Unicode right-to-left mark; placing it at both ends helps the message
            // box keep right-to-left order when a Latin username sits inside Persian text.
            return "\u200F" + message + "\u200F";
        }

        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            // Parses a colour string through ColorConverter, which throws on an unparsable value;
            // each call creates a new brush.
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

            // Freezing makes the brush immutable, so WPF can skip change tracking and share it
            // between elements.
            brush.Freeze();
            return brush;
        }
    }
}
