/*
 * Shows the details of one crash record in a dialog and lets the admin mark it resolved, with an
 * optional note and fixed-in version, or mark it unresolved again. Bind fills all fields once from
 * the CrashInfo passed in. It also puts placeholder text into the two input boxes, and
 * Resolve_Click treats that text as empty. Either action closes the dialog only when the API call
 * succeeds; otherwise it shows the error and stays open.
 */
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    /// <summary>Crash detail dialog</summary>
    public partial class AdminCrashDetailDialog : Window
    {
        private readonly AdminApiClient _client;
        private readonly CrashInfo _crash;

        public AdminCrashDetailDialog(AdminApiClient client, CrashInfo crash)
        {
            _client = client;
            _crash = crash;
            InitializeComponent();
            Bind();
        }

        /// <summary>
        /// Shows the resolve inputs only for unresolved crashes and the unresolve button only for
        /// resolved ones, so just one action is offered.
        /// </summary>
        private void Bind()
        {
            HeaderText.Text = $"#{_crash.Id} — {_crash.ExceptionTypeShort}";
            VersionText.Text = $"نسخه: {_crash.Version ?? "—"}";
            OsText.Text = $"OS: {_crash.OsVersion ?? "—"}";
            MachineText.Text = $"دستگاه: {_crash.MachineName ?? "—"}";
            OccurrenceText.Text = $"تعداد وقوع: {_crash.OccurrenceCount}";
            FirstSeenText.Text = $"اولین: {_crash.CreatedAt:yyyy-MM-dd HH:mm}";
            LastSeenText.Text = $"آخرین: {_crash.LastSeenAt:yyyy-MM-dd HH:mm}";
            UserText.Text = _crash.PublicUserId.HasValue ? $"کاربر: #{_crash.PublicUserId}" : "کاربر: ناشناس";
            IpText.Text = $"IP: {_crash.IpAddress ?? "—"}";
            StackTraceText.Text = _crash.StackTrace ?? "(stack trace موجود نیست)";
            ResolvePanel.Visibility = _crash.IsResolved ? Visibility.Collapsed : Visibility.Visible;
            UnresolveBtn.Visibility = _crash.IsResolved ? Visibility.Visible : Visibility.Collapsed;
            // These placeholder strings must match the comparisons in Resolve_Click; if they
            // change here, the placeholder would be sent as a real note or version.
            NoteBox.Text = "یادداشت...";
            FixedInVersionBox.Text = "نسخه اصلاح";
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are swallowed, so a failed copy simply does nothing.
            try { Clipboard.SetText(StackTraceText.Text ?? ""); } catch { }
        }

        private async void Resolve_Click(object sender, RoutedEventArgs e)
        {
            // Blank input or unchanged placeholder text becomes null; any other text is trimmed
            // before sending.
            var note = string.IsNullOrWhiteSpace(NoteBox.Text) || NoteBox.Text == "یادداشت..." ? null : NoteBox.Text.Trim();
            var version = string.IsNullOrWhiteSpace(FixedInVersionBox.Text) || FixedInVersionBox.Text == "نسخه اصلاح" ? null : FixedInVersionBox.Text.Trim();

            var r = await _client.ResolveCrashAsync(_crash.Id, note, version);
            if (!r.IsSuccess)
            {
                MessageBox.Show(r.Error, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Close();
        }

        private async void Unresolve_Click(object sender, RoutedEventArgs e)
        {
            var r = await _client.UnresolveCrashAsync(_crash.Id);
            if (!r.IsSuccess)
            {
                MessageBox.Show(r.Error, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
