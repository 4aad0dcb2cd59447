/*
 * Shows the signed-in user's pending room invitations as cards and lets the user accept or reject
 * each one. On load or refresh, LoadInvitationsAsync fetches the list with the session token and
 * records a local notification for each new invitation. It then rebuilds the card panel. Accepting
 * runs a chain of steps: accept on the server, look up the room, ask for a password if the room
 * needs one, join, then show the lobby modally while this window is hidden. Rejecting asks the
 * server and then reloads. Each action disables the buttons involved while it runs and re-enables
 * them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using MessageBox = System.Windows.MessageBox;

namespace GalmeLin.APP;

/// <summary>
/// پنجره نمایش و مدیریت دعوت‌نامه‌های اتاق.
/// </summary>
public partial class RoomInvitationsWindow : Window
{
    /// <summary>
    /// Trimmed in the constructor, with null turned into an empty string. Every path that calls the
    /// server checks it for blank first and stops with a message, so no request is sent without a
    /// token.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// Created once per window and kept for its lifetime. The auth client handles fetching,
    /// accepting and rejecting invitations, the room client looks up and joins rooms, and the
    /// notification service stores local notification records.
    /// </summary>
    private readonly AuthClient _authClient;
    private readonly RoomClient _roomClient;
    private readonly NotificationService _notificationService;

    public RoomInvitationsWindow(string token)
    {
        InitializeComponent();
        // Cards are added at runtime, so the right-to-left layout for Persian text is set on the
        // panel itself.
        InvitationsPanel.FlowDirection = FlowDirection.RightToLeft;

        _token = token?.Trim() ?? string.Empty;
        _authClient = new AuthClient();
        _roomClient = new RoomClient();
        _notificationService = new NotificationService();

        // Loading waits for the Loaded event, so the status text and message boxes appear over a
        // window that is already shown, not during construction.
        Loaded += RoomInvitationsWindow_Loaded;
    }

    /// <summary>
    /// This is an async void event handler, but LoadInvitationsAsync catches every exception
    /// itself, so nothing escapes to the dispatcher from here.
    /// </summary>
    private async void RoomInvitationsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadInvitationsAsync();
    }

    /// <summary>
    /// Clears and refills InvitationsPanel from the server. Three outcomes are possible: a failure
    /// warning, a single empty card, or one card per invitation with a count in the status line.
    /// Accept and reject also call it after they succeed, so the list follows the server state.
    /// </summary>
    private async Task LoadInvitationsAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_token))
            {
                StatusText.Text = "نشست کاربر معتبر نیست.";
                return;
            }

            // Refresh is disabled so a second click cannot start an overlapping load that clears
            // and fills the same panel. The finally block re-enables it on every exit path,
            // including the early returns.
            RefreshButton.IsEnabled = false;
            StatusText.Text = "در حال دریافت دعوت‌نامه‌ها...";
            // The panel is cleared before the request, so old cards disappear even when the fetch
            // then fails.
            InvitationsPanel.Children.Clear();

            RoomInvitationsClientResult result = await _authClient.GetRoomInvitationsAsync(_token);

            if (!result.IsSuccess)
            {
                StatusText.Text = "دریافت دعوت‌نامه‌ها ناموفق بود.";
                MessageBox.Show(
                    Bidi(string.IsNullOrWhiteSpace(result.Error) ? "دریافت دعوت‌نامه‌ها ناموفق بود." : result.Error),
                    "دعوت‌نامه‌های اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Notifications are synced before the empty check, but an empty list adds nothing.
            // Sync failures are logged inside the method, so they never stop the cards from being
            // built.
            await SyncInvitationNotificationsAsync(result.Invitations);

            if (result.Invitations.Count == 0)
            {
                InvitationsPanel.Children.Add(CreateEmptyCard());
                StatusText.Text = "در حال حاضر دعوت‌نامه‌ای ندارید.";
                return;
            }

            foreach (RoomInvitationClient invitation in result.Invitations)
            {
                InvitationsPanel.Children.Add(CreateInvitationCard(invitation));
            }

            // For example, three returned invitations give the status line "3" followed by the
            // Persian "invitations waiting for you".
            StatusText.Text = $"{result.Invitations.Count} دعوت‌نامه در انتظار شماست.";
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged under the SOCIAL category, then shown with the
            // formatted exception text under a fixed Persian heading.
            AppLogger.Error("Could not load room invitations.", "SOCIAL", ex);

            StatusText.Text = "دریافت دعوت‌نامه‌ها با خطا مواجه شد.";
            MessageBox.Show(
                Bidi(
                    "دریافت دعوت‌نامه‌های اتاق ناموفق بود." +
                    Environment.NewLine +
                    Environment.NewLine +
                    TechnicalMessage(ex.Message)),
                "دعوت‌نامه‌های اتاق",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Adds one RoomInvitation notification for each invitation that has no notification yet. It
    /// matches on a RelatedId key built from the invitation Id, so repeated loads do not duplicate
    /// entries.
    /// </summary>
    private async Task SyncInvitationNotificationsAsync(List<RoomInvitationClient> invitations)
    {
        try
        {
            List<NotificationItem> existingNotifications = await _notificationService.GetAllAsync();
            // Only RoomInvitation notifications with a non-blank RelatedId form the lookup set.
            // Matching ignores case.
            HashSet<string> existingRelatedIds = new HashSet<string>(
                existingNotifications
                    .Where(x => x.Type == NotificationType.RoomInvitation &&
                                !string.IsNullOrWhiteSpace(x.RelatedId))
                    .Select(x => x.RelatedId),
                StringComparer.OrdinalIgnoreCase);

            foreach (RoomInvitationClient invitation in invitations)
            {
                // An Id of zero or below cannot form a meaningful key, so that invitation is
                // skipped and gets no notification.
                if (invitation.Id <= 0)
                {
                    continue;
                }

                // For example, invitation Id 42 produces the key "room-invite:42", which later
                // loads will find in the set and skip.
                string relatedId = $"room-invite:{invitation.Id}";

                if (existingRelatedIds.Contains(relatedId))
                {
                    continue;
                }

                // These fallbacks only change the message text. The raw RoomId, possibly blank, is
                // still passed to the service as the related room.
                string senderName = string.IsNullOrWhiteSpace(invitation.SenderUsername)
                    ? "یک کاربر"
                    : invitation.SenderUsername;

                string roomId = string.IsNullOrWhiteSpace(invitation.RoomId)
                    ? "-"
                    : invitation.RoomId;

                await _notificationService.AddAsync(
                    NotificationType.RoomInvitation,
                    "دعوت‌نامه اتاق",
                    $"کاربر «{senderName}» شما را به اتاق «{roomId}» دعوت کرده است.",
                    relatedId,
                    invitation.SenderPublicUserId,
                    invitation.RoomId);

                // Adding the key right away also skips a second invitation with the same Id inside
                // this same batch.
                existingRelatedIds.Add(relatedId);
            }
        }
        catch (Exception ex)
        {
            // Errors here are logged under NOTIFICATIONS but not shown, because the notification
            // record is secondary to displaying the list.
            AppLogger.Error("Could not synchronize room invitation notifications.", "NOTIFICATIONS", ex);
        }
    }

    /// <summary>
    /// Builds one dark, rounded card for an invitation: a header, five label/value lines, and
    /// accept and reject buttons wired to this invitation.
    /// </summary>
    private Border CreateInvitationCard(RoomInvitationClient invitation)
    {
        Border card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(16),
            Background = new SolidColorBrush(Color.FromRgb(11, 18, 32)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };

        StackPanel stack = new StackPanel
        {
            FlowDirection = FlowDirection.RightToLeft
        };

        // The header names the sender when a username exists; otherwise it shows a generic "room
        // invitation" title.
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(invitation.SenderUsername)
                ? "دعوت‌نامه اتاق"
                : $"دعوت از {invitation.SenderUsername}",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 10),
            TextAlignment = TextAlignment.Right
        });

        stack.Children.Add(CreateInfoText("بازیکن دعوت‌کننده", invitation.SenderUsername));
        // A public user id of zero or below is shown as "-", not as a number.
        stack.Children.Add(CreateInfoText(
            "شناسه عمومی فرستنده",
            invitation.SenderPublicUserId > 0 ? invitation.SenderPublicUserId.ToString() : "-"));
        stack.Children.Add(CreateInfoText("شناسه اتاق", invitation.RoomId));
        // A blank status is shown as "Pending". The server value is not interpreted any further.
        stack.Children.Add(CreateInfoText("وضعیت", string.IsNullOrWhiteSpace(invitation.Status) ? "Pending" : invitation.Status));
        // A CreatedAt equal to default(DateTime) is shown as "unknown". Any other value is
        // converted to local time, for example 2024/03/05 18:30.
        stack.Children.Add(CreateInfoText(
            "زمان دریافت",
            invitation.CreatedAt == default
                ? "نامشخص"
                : invitation.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm")));

        StackPanel actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Thickness(0, 16, 0, 0)
        };

        Button acceptButton = new Button
        {
            Content = "پذیرش",
            Width = 100,
            Height = 36,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(22, 163, 74)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        Button rejectButton = new Button
        {
            Content = "رد",
            Width = 85,
            Height = 36,
            Background = new SolidColorBrush(Color.FromRgb(127, 29, 29)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // Each handler captures this card's invitation and both of its buttons, so an action
        // disables only this card's buttons plus the shared Refresh button.
        acceptButton.Click += async (_, _) =>
        {
            await AcceptInvitationAsync(invitation, acceptButton, rejectButton);
        };

        rejectButton.Click += async (_, _) =>
        {
            await RejectInvitationAsync(invitation, acceptButton, rejectButton);
        };

        // در RTL ترتیب Children باعث می‌شود «رد» سمت چپ و «پذیرش» سمت راست دیده شود.
        actions.Children.Add(acceptButton);
        actions.Children.Add(rejectButton);

        stack.Children.Add(actions);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Accepts an invitation and then joins the room as the current user. Each failed step shows a
    /// warning, sets the status and returns without going on. After a successful join the lobby is
    /// shown modally, and the list reloads once the lobby closes.
    /// </summary>
    private async Task AcceptInvitationAsync(
        RoomInvitationClient invitation,
        Button acceptButton,
        Button rejectButton)
    {
        try
        {
            // Both checks run before any button is disabled, and the finally block re-enables the
            // buttons on these early returns as well.
            if (invitation.Id <= 0)
            {
                MessageBox.Show(
                    Bidi("شناسه دعوت‌نامه نامعتبر است."),
                    "دعوت‌نامه‌های اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(_token))
            {
                MessageBox.Show(
                    Bidi("نشست کاربر معتبر نیست."),
                    "دعوت‌نامه‌های اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            acceptButton.IsEnabled = false;
            rejectButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            StatusText.Text = "در حال پذیرش دعوت‌نامه...";

            RoomInvitationActionClientResult result =
                await _authClient.AcceptRoomInvitationAsync(_token, invitation.Id);

            if (!result.IsSuccess)
            {
                MessageBox.Show(
                    Bidi(string.IsNullOrWhiteSpace(result.Error) ? "پذیرش دعوت‌نامه ناموفق بود." : result.Error),
                    "دعوت‌نامه‌های اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                StatusText.Text = "پذیرش دعوت‌نامه ناموفق بود.";
                return;
            }

            // The room id from the accept response takes priority. The invitation's own RoomId is
            // used only when the response has none.
            string roomId = string.IsNullOrWhiteSpace(result.RoomId)
                ? invitation.RoomId
                : result.RoomId;

            if (string.IsNullOrWhiteSpace(roomId))
            {
                MessageBox.Show(
                    Bidi("دعوت‌نامه پذیرفته شد اما شناسه اتاق دریافت نشد."),
                    "دعوت‌نامه‌های اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                StatusText.Text = "شناسه اتاق دریافت نشد.";
                return;
            }

            StatusText.Text = "در حال دریافت اطلاعات اتاق...";

            // The result is a tuple. A false Item1 or a null Item2 counts as failure, and Item3
            // holds an optional error message shown to the user.
            var roomSnapshot = await _roomClient.GetRoomAsync(roomId);

            if (!roomSnapshot.Item1 || roomSnapshot.Item2 == null)
            {
                MessageBox.Show(
                    Bidi(string.IsNullOrWhiteSpace(roomSnapshot.Item3)
                        ? "اتاق پس از پذیرش دعوت در دسترس نیست."
                        : roomSnapshot.Item3),
                    "ورود به اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                StatusText.Text = "دریافت اطلاعات اتاق ناموفق بود.";
                return;
            }

            string? password = null;

            // A password is requested only for protected rooms. A null from the dialog means the
            // user cancelled, so the join is abandoned after the server has already accepted the
            // invitation.
            if (roomSnapshot.Item2.IsPasswordProtected)
            {
                password = ShowPasswordDialog();

                if (password == null)
                {
                    StatusText.Text = "ورود به اتاق لغو شد.";
                    return;
                }
            }

            // The join needs a player name, which comes from the running App and not from the
            // token.
            string playerName = GetCurrentUsername();

            if (string.IsNullOrWhiteSpace(playerName))
            {
                MessageBox.Show(
                    Bidi("نام کاربری فعلی برای ورود به اتاق در دسترس نیست."),
                    "ورود به اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                StatusText.Text = "نام کاربری فعلی در دسترس نیست.";
                return;
            }

            StatusText.Text = "در حال ورود به اتاق...";

            var joinResult = await _roomClient.JoinRoomAsync(
                roomId,
                playerName,
                password);

            if (!joinResult.Item1 || joinResult.Item2 == null)
            {
                MessageBox.Show(
                    Bidi(string.IsNullOrWhiteSpace(joinResult.Item3)
                        ? "ورود به اتاق ناموفق بود."
                        : joinResult.Item3),
                    "ورود به اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                StatusText.Text = "ورود به اتاق ناموفق بود.";
                return;
            }

            StatusText.Text = "ورود به اتاق با موفقیت انجام شد.";
            // This window is hidden while the lobby is open. The lobby's ShowDialog blocks this
            // method until the lobby closes.
            Hide();

            try
            {
                var lobby = new LobbyWindow(joinResult.Item2, playerName)
                {
                    Owner = this
                };

                // This window is set as Owner so the modal lobby stays tied to it. The finally
                // block shows this window again even if the lobby throws.
                lobby.ShowDialog();
            }
            finally
            {
                // پس از خروج از اتاق، فهرست دعوت‌نامه‌ها دوباره بارگذاری می‌شود.
                Show();
            }

            // Runs only after the lobby has closed, and rebuilds the cards from the server.
            await LoadInvitationsAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"Could not accept and join room from invitation. InvitationId={invitation.Id}",
                "SOCIAL",
                ex);

            StatusText.Text = "ورود از طریق دعوت‌نامه با خطا مواجه شد.";
            MessageBox.Show(
                Bidi(
                    "ورود به اتاق از طریق دعوت‌نامه ناموفق بود." +
                    Environment.NewLine +
                    Environment.NewLine +
                    TechnicalMessage(ex.Message)),
                "ورود به اتاق",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // These buttons belong to the card rendered before the reload. They are re-enabled
            // whatever the outcome.
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same guards and button handling as accept. On success it shows the server's message, or a
    /// default one, and then reloads the list.
    /// </summary>
    private async Task RejectInvitationAsync(
        RoomInvitationClient invitation,
        Button acceptButton,
        Button rejectButton)
    {
        try
        {
            if (invitation.Id <= 0)
            {
                MessageBox.Show(
                    Bidi("شناسه دعوت‌نامه نامعتبر است."),
                    "دعوت‌نامه‌های اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(_token))
            {
                MessageBox.Show(
                    Bidi("نشست کاربر معتبر نیست."),
                    "دعوت‌نامه‌های اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            acceptButton.IsEnabled = false;
            rejectButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            StatusText.Text = "در حال رد دعوت‌نامه...";

            RoomInvitationActionClientResult result =
                await _authClient.RejectRoomInvitationAsync(_token, invitation.Id);

            if (!result.IsSuccess)
            {
                MessageBox.Show(
                    Bidi(string.IsNullOrWhiteSpace(result.Error) ? "رد دعوت‌نامه ناموفق بود." : result.Error),
                    "دعوت‌نامه‌های اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                StatusText.Text = "رد دعوت‌نامه ناموفق بود.";
                return;
            }

            // Unlike accept, a successful reject shows an information box, so the user sees
            // confirmation before the list changes.
            MessageBox.Show(
                Bidi(string.IsNullOrWhiteSpace(result.Message) ? "دعوت‌نامه با موفقیت رد شد." : result.Message),
                "دعوت‌نامه‌های اتاق",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            await LoadInvitationsAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"Could not reject room invitation. InvitationId={invitation.Id}",
                "SOCIAL",
                ex);

            StatusText.Text = "رد دعوت‌نامه با خطا مواجه شد.";
            MessageBox.Show(
                Bidi(
                    "رد دعوت‌نامه ناموفق بود." +
                    Environment.NewLine +
                    Environment.NewLine +
                    TechnicalMessage(ex.Message)),
                "دعوت‌نامه‌های اتاق",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the trimmed CurrentUsername from the running App instance, or an empty string when
    /// the application is not that type or the name is blank.
    /// </summary>
    private string GetCurrentUsername()
    {
        if (Application.Current is App app && !string.IsNullOrWhiteSpace(app.CurrentUsername))
        {
            return app.CurrentUsername.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Shows a modal password prompt owned by this window. It returns the trimmed password, or null
    /// when the dialog is closed in any way other than the OK button.
    /// </summary>
    private string? ShowPasswordDialog()
    {
        Window dialog = new Window
        {
            Title = "رمز اتاق",
            Width = 390,
            Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 34)),
            ResizeMode = ResizeMode.NoResize,
            FlowDirection = FlowDirection.LeftToRight
        };

        StackPanel panel = new StackPanel
        {
            Margin = new Thickness(24),
            FlowDirection = FlowDirection.RightToLeft
        };

        panel.Children.Add(new TextBlock
        {
            Text = "این اتاق خصوصی است. رمز ورود را وارد کنید.",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 12),
            TextAlignment = TextAlignment.Right
        });

        // The password box is kept left-to-right so typed characters run in the usual order inside
        // the right-to-left panel.
        PasswordBox passwordBox = new PasswordBox
        {
            Height = 40,
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(36, 50, 72)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 0, 10, 0),
            FlowDirection = FlowDirection.LeftToRight
        };

        panel.Children.Add(passwordBox);

        StackPanel buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Thickness(0, 16, 0, 0)
        };

        Button okButton = new Button
        {
            Content = "ورود",
            Width = 95,
            Height = 36,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold
        };

        Button cancelButton = new Button
        {
            Content = "لغو",
            Width = 85,
            Height = 36,
            Background = new SolidColorBrush(Color.FromRgb(11, 18, 32)),
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderThickness = new Thickness(1)
        };

        // Setting DialogResult closes a modal window, and ShowDialog then returns that value.
        okButton.Click += (_, _) => dialog.DialogResult = true;
        cancelButton.Click += (_, _) => dialog.DialogResult = false;

        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        panel.Children.Add(buttons);

        dialog.Content = panel;

        // Focus is set on Loaded because the box cannot take keyboard focus before the dialog is
        // shown.
        dialog.Loaded += (_, _) => passwordBox.Focus();

        bool? result = dialog.ShowDialog();

        // Cancel and the title-bar close both give a result other than true, which maps to null.
        if (result != true)
        {
            return null;
        }

        // A password that is all whitespace trims to empty. The user is warned and the dialog
        // opens again, so this loops until the user enters something or cancels.
        string password = passwordBox.Password.Trim();

        if (string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show(
                Bidi("رمز اتاق را وارد کنید."),
                "ورود به اتاق",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return ShowPasswordDialog();
        }

        return password;
    }

    /// <summary>
    /// Formats a "label: value" line, using "-" when the value is null or whitespace, for example
    /// "Room ID: -".
    /// </summary>
    private static TextBlock CreateInfoText(string label, string value)
    {
        return new TextBlock
        {
            Text = $"{label}: {(string.IsNullOrWhiteSpace(value) ? "-" : value)}",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Right
        };
    }

    /// <summary>
    /// The placeholder card shown when the server returns zero invitations.
    /// </summary>
    private static Border CreateEmptyCard()
    {
        Border border = new Border
        {
            Padding = new Thickness(24),
            Background = new SolidColorBrush(Color.FromRgb(11, 18, 32)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };

        border.Child = new TextBlock
        {
            Text = "هیچ دعوت‌نامه فعالی برای اتاق‌ها وجود ندارد.",
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
            TextWrapping = System.Windows.TextWrapping.Wrap
        };

        return border;
    }

    /// <summary>
    /// Wired to the Refresh button. The button is disabled while a load runs, so clicks cannot
    /// overlap.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadInvitationsAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Wraps the text in the Unicode right-to-left mark on both sides so message boxes lay out
    /// Persian text right to left. Null is treated as an empty string.
    /// </summary>
    private static string Bidi(string text)
    {
        return "\u200F" + (text ?? string.Empty) + "\u200F";
    }

    /// <summary>
    /// Prepares exception text for a message box. Blank text becomes a single period; otherwise
    /// line breaks are replaced with Environment.NewLine.
    /// </summary>
    private static string TechnicalMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return ".";
        }

        return text
            .Replace("\r\n", Environment.NewLine)
            .Replace("\n", Environment.NewLine);
    }
}
