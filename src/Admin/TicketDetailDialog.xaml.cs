/*
 * Shows one support ticket to an admin and lets them reply, change its status or delete it through
 * AdminApiClient. LoadAsync runs when the window loads and again after every successful reply or
 * status change, so the view is rebuilt from the server after each edit. Each action sets _changed
 * only when the client reports success. The Closing handler turns that flag into the dialog
 * result. Client errors appear in a message box and leave the dialog open; only a failed load
 * closes it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    /// <summary>
    /// A support ticket seen by an admin: its messages, a reply, a status change and delete.
    /// ShowDialog returns true when any of these changed the ticket, so the tickets page reloads.
    /// </summary>
    public partial class TicketDetailDialog : Window
    {
        private readonly AdminApiClient _client;
        private readonly long _ticketId;
        private bool _changed;

        public TicketDetailDialog(AdminApiClient client, long ticketId)
        {
            // A null client is rejected here, so the handlers below call it without checking.
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _ticketId = ticketId;
            InitializeComponent();
            // Loading waits for Loaded, by which time InitializeComponent has created the controls
            // that LoadAsync fills.
            Loaded += async (_, _) => await LoadAsync();
            // Every way out (the close button, the title bar, a delete, a failed load) reports a change.
            Closing += (_, _) => { if (_changed) DialogResult = true; };
        }

        /// <summary>A failed load closes the dialog, as in the user's TicketConversationWindow.</summary>
        private async Task LoadAsync()
        {
            var result = await _client.GetSupportTicketDetailAsync(_ticketId);
            // A success that carries no data counts as a failure, because the header and the list
            // below need both Ticket and Messages.
            if (!result.IsSuccess || result.Data == null)
            {
                MessageBox.Show("خطا در دریافت تیکت: " + (result.Error ?? "نامشخص"),
                    "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                // Closing here still runs the Closing handler. If a reply or status change already
                // set _changed, a failed reload closes the dialog and still reports the change.
                Close();
                return;
            }

            var t = result.Data.Ticket;
            TitleText.Text = $"#{t.Id} — {t.Title}";
            InfoText.Text = $"{t.Username} (#{t.PublicUserId}) | {t.StatusFa} | {t.PriorityFa} | {t.CategoryFa} | {t.CreatedAtLocal}";
            // Selects the combo item whose Tag string equals the ticket's Status. If no item
            // matches, FirstOrDefault yields null and the combo shows no selection.
            StatusCombo.SelectedItem = StatusCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == t.Status);
            MessagesList.ItemsSource = result.Data.Messages;
            // Runs on every load, including the reloads after a reply, so the list is always
            // scrolled to its bottom.
            MessagesScroll.ScrollToEnd();
        }

        private async void Reply_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed before sending, so outer whitespace never reaches the server.
            // Whitespace-only text becomes empty and is stopped by the check below.
            var body = ReplyBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(body))
            {
                MessageBox.Show("متن پاسخ خالی است.", "توجه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled while the request runs, so a second click cannot send the same reply again.
            // It is re-enabled once a result returns, whether it succeeded or failed.
            ReplyButton.IsEnabled = false;
            var result = await _client.ReplyToTicketAsync(_ticketId, body);
            ReplyButton.IsEnabled = true;
            if (!result.IsSuccess)
            {
                MessageBox.Show("خطا: " + (result.Error ?? "نامشخص"), "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Cleared only after success, so a failed reply keeps the typed text for another try.
            ReplyBox.Text = "";
            _changed = true;
            await LoadAsync();
        }

        private async void ChangeStatus_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent when no item is selected or the selected item's Tag is not a string.
            if (StatusCombo.SelectedItem is not ComboBoxItem { Tag: string status }) return;
            var result = await _client.UpdateTicketStatusAsync(_ticketId, status);
            if (!result.IsSuccess)
            {
                MessageBox.Show("خطا: " + (result.Error ?? "نامشخص"), "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _changed = true;
            await LoadAsync();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Any answer but Yes, including closing the confirmation box, cancels the delete.
            if (MessageBox.Show("این تیکت حذف شود؟\n\n⚠️ این عملیات قابل بازگشت نیست.", "تأیید حذف",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            var result = await _client.DeleteTicketAsync(_ticketId);
            if (!result.IsSuccess)
            {
                MessageBox.Show("خطا: " + (result.Error ?? "نامشخص"), "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Setting the flag before Close lets the Closing handler return true, so the caller
            // reloads a list that no longer holds this ticket.
            _changed = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
