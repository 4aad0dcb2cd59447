/*
 * A WPF panel for moderating game reviews. It loads up to 200 reviews for the status picked in a
 * combo box into a grid and shows the selected review in an editor area. UpdateEditor is the one
 * place that records the selected id and sets which actions are allowed. The approve, reject and
 * reply handlers each call the API client and then refresh silently, reselecting the same review
 * by id. LoadAsync fills the grid after construction.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

public partial class AdminReviewsPage : UserControl
{
    private readonly AdminApiClient _client;
    private readonly ObservableCollection<AdminGameReviewInfo> _items = new();
    /// <summary>
    /// Id of the review shown in the editor; only UpdateEditor writes it. It is used to find the
    /// same review again after a refresh, because the grid is refilled with new objects.
    /// </summary>
    private long? _selectedReviewId;

    public AdminReviewsPage(AdminApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        InitializeComponent();
        ReviewsGrid.ItemsSource = _items;
        // Starts the editor in its empty state, so every action button is disabled until a review
        // is selected.
        UpdateEditor(null);
    }

    public async Task LoadAsync()
    {
        await RefreshAsync(silent: false, preserveId: _selectedReviewId);
    }

    /// <summary>
    /// When silent, the loading and error messages are skipped, but a successful load still writes
    /// the count. On failure the current list is left as it was.
    /// </summary>
    private async Task RefreshAsync(bool silent, long? preserveId = null)
    {
        try
        {
            if (!silent)
                StatusText.Text = "در حال دریافت نظرات...";

            var status = GetSelectedStatus();
            // Requests only the first page, with at most 200 items from offset 0, for the chosen
            // status.
            var result = await _client.GetGameReviewsAsync(status, 200, 0);

            if (!result.IsSuccess || result.Data is null)
            {
                if (!silent)
                    StatusText.Text = "خطا: " + (result.Error ?? "دریافت نظرات ناموفق بود.");
                return;
            }

            // Clearing the list can change the grid selection, and with it _selectedReviewId.
            // preserveId arrives as a parameter, so the id to restore is not lost.
            _items.Clear();
            foreach (var item in result.Data)
                _items.Add(item);

            // If the preserved id is no longer in the list, the first item is selected instead.
            // For example, a review approved under the Pending filter drops out of the reload, so
            // the first remaining pending review is picked. An empty list leaves nothing selected.
            var selected = preserveId.HasValue
                ? _items.FirstOrDefault(x => x.Id == preserveId.Value)
                : null;

            ReviewsGrid.SelectedItem = selected ?? _items.FirstOrDefault();
            // The editor is synced here as well, so it matches the new selection or is cleared
            // when the list is empty.
            if (ReviewsGrid.SelectedItem is AdminGameReviewInfo review)
                UpdateEditor(review);
            else
                UpdateEditor(null);

            StatusText.Text = $"تعداد نظرات دریافت‌شده: {_items.Count}";
        }
        catch (Exception ex)
        {
            if (!silent)
                StatusText.Text = "خطا: " + ex.Message;
            AppLogger.Error("AdminReviewsPage.RefreshAsync failed", "ADMIN", ex);
        }
    }

    private string GetSelectedStatus()
    {
        // The chosen ComboBoxItem's Tag is the status string sent to the server. It falls back to
        // Pending when nothing is selected or the Tag is not a string.
        if (StatusFilter.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            return tag;
        return "Pending";
    }

    private void UpdateEditor(AdminGameReviewInfo? review)
    {
        _selectedReviewId = review?.Id;
        SelectedReviewTitle.Text = review is null ? "یک نظر را انتخاب کنید" : $"نظر شماره {review.Id} — {review.Username}";
        ReviewMetaText.Text = review is null
            ? "جزئیات نظر انتخاب‌شده در این قسمت نمایش داده می‌شود."
            : $"بازی: {review.GameId}    |    امتیاز: {review.Rating} از ۵    |    وضعیت: {review.ModerationStatusFa}    |    کاربر: {review.UserStateText}";
        CommentBox.Text = review?.Comment ?? string.Empty;
        ReplyBox.Text = review?.AdminReply ?? string.Empty;
        // The reject reason is cleared on every selection change, so a reason typed for one review
        // is never sent for another.
        RejectReasonBox.Text = string.Empty;
        // These flags check the status without regard to case. For a Pending review, approve and
        // reject are enabled and reply is not. For an Approved review, only reject and reply are
        // enabled.
        ApproveButton.IsEnabled = review is not null && !string.Equals(review.ModerationStatus, "Approved", StringComparison.OrdinalIgnoreCase);
        RejectButton.IsEnabled = review is not null && !string.Equals(review.ModerationStatus, "Rejected", StringComparison.OrdinalIgnoreCase);
        ReplyButton.IsEnabled = review is not null && string.Equals(review.ModerationStatus, "Approved", StringComparison.OrdinalIgnoreCase);
        ReplyBox.IsEnabled = ReplyButton.IsEnabled;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(false, _selectedReviewId);
    }

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes raised before the control is loaded. A real filter change passes
        // no preserveId, so the first matching review is selected.
        if (!IsLoaded)
            return;
        await RefreshAsync(false);
    }

    private void ReviewsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateEditor(ReviewsGrid.SelectedItem as AdminGameReviewInfo);
    }

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        // The action works on the grid's current selection, not on _selectedReviewId.
        if (ReviewsGrid.SelectedItem is not AdminGameReviewInfo review)
            return;

        var msgResult = MessageBox.Show(
            $"نظر شماره {review.Id} تأیید و در بخش عمومی منتشر شود؟",
            "تأیید نظر",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (msgResult != MessageBoxResult.Yes)
            return;

        // The button stays disabled during the request to block a double submit. On failure it is
        // re-enabled, and on success the refresh sets it again through UpdateEditor.
        ApproveButton.IsEnabled = false;
        var result = await _client.ApproveGameReviewAsync(review.Id);
        if (!result.IsSuccess)
        {
            StatusText.Text = "خطا: " + result.Error;
            ApproveButton.IsEnabled = true;
            return;
        }

        StatusText.Text = "نظر با موفقیت تأیید شد.";
        await RefreshAsync(silent: true, preserveId: review.Id);
    }

    private async void Reject_Click(object sender, RoutedEventArgs e)
    {
        if (ReviewsGrid.SelectedItem is not AdminGameReviewInfo review)
            return;

        // A rejection needs a reason that is non-empty after trimming.
        var reason = RejectReasonBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(reason))
        {
            StatusText.Text = "برای رد نظر، درج دلیل الزامی است.";
            RejectReasonBox.Focus();
            return;
        }

        var msgResult = MessageBox.Show(
            $"نظر شماره {review.Id} رد شود؟ پاسخ مدیریت نیز از انتشار عمومی خارج می‌شود.",
            "رد نظر",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (msgResult != MessageBoxResult.Yes)
            return;

        RejectButton.IsEnabled = false;
        var result = await _client.RejectGameReviewAsync(review.Id, reason);
        if (!result.IsSuccess)
        {
            StatusText.Text = "خطا: " + result.Error;
            RejectButton.IsEnabled = true;
            return;
        }

        StatusText.Text = "نظر با موفقیت رد شد.";
        await RefreshAsync(silent: true, preserveId: review.Id);
    }

    private async void Reply_Click(object sender, RoutedEventArgs e)
    {
        if (ReviewsGrid.SelectedItem is not AdminGameReviewInfo review)
            return;

        var reply = ReplyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(reply))
        {
            StatusText.Text = "متن پاسخ مدیریت را وارد کنید.";
            ReplyBox.Focus();
            return;
        }

        // The 1000-character limit is checked on the trimmed text.
        if (reply.Length > 1000)
        {
            StatusText.Text = "پاسخ نمی‌تواند بیشتر از ۱۰۰۰ کاراکتر باشد.";
            return;
        }

        ReplyButton.IsEnabled = false;
        var result = await _client.ReplyToGameReviewAsync(review.Id, reply);
        if (!result.IsSuccess)
        {
            StatusText.Text = "خطا: " + result.Error;
            ReplyButton.IsEnabled = true;
            return;
        }

        // review.AdminReply holds the value from before this call, so it tells whether this reply
        // was the first one or an edit.
        StatusText.Text = string.IsNullOrWhiteSpace(review.AdminReply)
            ? "پاسخ مدیریت ثبت شد."
            : "پاسخ مدیریت ویرایش شد.";
        await RefreshAsync(silent: true, preserveId: review.Id);
    }
}
