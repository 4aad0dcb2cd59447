/*
 * Looks up another account by its numeric public ID and lets the user send that account a friend
 * request. A successful search fills the result fields and stores the found ID in
 * _searchedPublicUserId. The add-friend handler reads that stored ID, sends the request with the
 * application's auth token, and records the pending request through the state service. Whether the
 * result is the signed-in user is decided from the displayed username, so that field must be
 * filled before the friend button is configured.
 */
using System;
using System.Windows;
using System.Windows.Media;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class UserSearchWindow : Window
{
    private readonly AuthClient _authClient;
    private readonly OutgoingFriendRequestStateService _outgoingFriendRequestStateService;
    /// <summary>
    /// Holds the ID from the last successful search, and null when no result is shown. The
    /// add-friend handler returns at once while it is null.
    /// </summary>
    private long? _searchedPublicUserId;

    public UserSearchWindow()
    {
        InitializeComponent();

        _authClient = new AuthClient();
        _outgoingFriendRequestStateService = new OutgoingFriendRequestStateService();

        // Starts with placeholder fields, a disabled friend button and an empty status line.
        ResetResult();
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // Rejects text that is not a whole number and any ID of zero or below, so "abc", "0" and
        // "-5" all clear the result while keeping the error message.
        if (!long.TryParse(PublicUserIdTextBox.Text.Trim(), out var publicUserId) || publicUserId <= 0)
        {
            StatusText.Text = "شناسه عمومی کاربر معتبر نیست.";
            StatusText.Foreground = Brushes.IndianRed;
            ResetResult(clearStatus: false);
            return;
        }

        try
        {
            // Disabling the button keeps a second search from starting while this one is awaited,
            // and the finally block turns it back on for every path.
            SearchButton.IsEnabled = false;

            StatusText.Text = "در حال جستجوی کاربر...";
            StatusText.Foreground = Brushes.SteelBlue;

            var result = await _authClient.SearchUserAsync(publicUserId);

            if (!result.IsSuccess)
            {
                StatusText.Text = result.Error;
                StatusText.Foreground = Brushes.IndianRed;
                // Passing clearStatus false keeps the error message just written.
                ResetResult(clearStatus: false);
                return;
            }

            _searchedPublicUserId = result.PublicUserId;

            // This must be set before ConfigureFriendButton and IsCurrentUser run, because both
            // compare the signed-in username against this text.
            UsernameText.Text = result.Username;
            PublicUserIdText.Text = $"شناسه عمومی: {result.PublicUserId}";
            CreatedAtText.Text = $"تاریخ عضویت: {result.CreatedAt:yyyy/MM/dd HH:mm}";

            StatusValueText.Text = result.IsActive
                ? "وضعیت: فعال"
                : "وضعیت: غیرفعال";

            StatusValueText.Foreground = result.IsActive
                ? Brushes.LightGreen
                : Brushes.IndianRed;

            ConfigureFriendButton(result.PublicUserId, result.IsActive);

            if (IsCurrentUser())
            {
                StatusText.Text = "این حساب متعلق به شماست.";
                StatusText.Foreground = Brushes.SteelBlue;
            }
            else
            {
                StatusText.Text = "کاربر با موفقیت پیدا شد.";
                StatusText.Foreground = Brushes.LightGreen;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("User search window failed.", "AUTH", ex);

            StatusText.Text = "خطایی هنگام جستجوی کاربر رخ داد.";
            StatusText.Foreground = Brushes.IndianRed;
            ResetResult(clearStatus: false);
        }
        finally
        {
            SearchButton.IsEnabled = true;
        }
    }

    private async void AddFriendButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_searchedPublicUserId.HasValue)
        {
            return;
        }

        // Copied into a local so the failure and catch paths reconfigure the button for the same
        // target.
        var publicUserId = _searchedPublicUserId.Value;

        if (IsCurrentUser())
        {
            StatusText.Text = "نمی‌توانید خودتان را به دوستان اضافه کنید.";
            StatusText.Foreground = Brushes.IndianRed;
            return;
        }

        // A running App with a non-blank auth token is required; otherwise the user is asked to
        // sign in again and nothing is sent.
        if (Application.Current is not App app || string.IsNullOrWhiteSpace(app.AuthToken))
        {
            StatusText.Text = "نشست کاربر معتبر نیست. لطفاً دوباره وارد شوید.";
            StatusText.Foreground = Brushes.IndianRed;
            return;
        }

        try
        {
            // Both buttons stay off while the request is in flight, and finally re-enables only
            // the search button, so after a success the friend button stays disabled.
            AddFriendButton.IsEnabled = false;
            SearchButton.IsEnabled = false;
            AddFriendButton.Content = "در حال ارسال...";

            StatusText.Text = "در حال ارسال درخواست دوستی...";
            StatusText.Foreground = Brushes.SteelBlue;

            var result = await _authClient.SendFriendRequestAsync(
                app.AuthToken,
                publicUserId);

            if (!result.IsSuccess)
            {
                StatusText.Text = result.Error;
                StatusText.Foreground = Brushes.IndianRed;

                AddFriendButton.Content = "افزودن به دوستان";
                // The target is treated as active so the button comes back for a retry, unless the
                // target is the signed-in user.
                ConfigureFriendButton(publicUserId, isActive: true);
                return;
            }

            // Shows the server's message, or a fixed success text when that message is blank.
            StatusText.Text = string.IsNullOrWhiteSpace(result.Message)
                ? "درخواست دوستی با موفقیت ارسال شد."
                : result.Message;

            StatusText.Foreground = Brushes.LightGreen;

            // Records the sent request under the returned public ID and username, stamped with the
            // current UTC time.
            await _outgoingFriendRequestStateService.UpsertAsync(
                result.PublicUserId,
                result.Username,
                DateTime.UtcNow);

            AddFriendButton.Content = "درخواست ارسال شد";
            AddFriendButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Add friend operation failed.", "SOCIAL", ex);

            StatusText.Text = "خطایی هنگام ارسال درخواست دوستی رخ داد.";
            StatusText.Foreground = Brushes.IndianRed;

            AddFriendButton.Content = "افزودن به دوستان";
            ConfigureFriendButton(publicUserId, isActive: true);
        }
        finally
        {
            SearchButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Restores the default label and enables the button only when the account is active and is not
    /// the signed-in user.
    /// </summary>
    private void ConfigureFriendButton(long publicUserId, bool isActive)
    {
        AddFriendButton.Content = "افزودن به دوستان";
        AddFriendButton.IsEnabled = isActive && !IsCurrentUser();
    }

    /// <summary>
    /// Returns false when the application is not an App or its current username is blank; otherwise
    /// it compares the trimmed displayed username, ignoring case.
    /// </summary>
    private bool IsCurrentUser()
    {
        if (Application.Current is not App app)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(app.CurrentUsername) &&
               app.CurrentUsername.Equals(
                   UsernameText.Text.Trim(),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clears the stored ID along with every displayed field, so the add-friend handler has no
    /// target afterwards.
    /// </summary>
    private void ResetResult(bool clearStatus = true)
    {
        _searchedPublicUserId = null;

        UsernameText.Text = "—";
        PublicUserIdText.Text = "شناسه عمومی: —";
        CreatedAtText.Text = "تاریخ عضویت: —";

        StatusValueText.Text = "وضعیت: —";
        StatusValueText.Foreground = Brushes.SlateGray;

        AddFriendButton.Content = "افزودن به دوستان";
        AddFriendButton.IsEnabled = false;

        if (clearStatus)
        {
            StatusText.Text = string.Empty;
        }
    }
}
