/*
 * Lists support tickets and per-state counts through AdminApiClient. RefreshAsync requests
 * statistics and the filtered list in parallel. A version counter ensures that only the most
 * recent refresh writes to the UI. Refreshes come from LoadAsync, the refresh button, filter
 * changes, search typing, a 30-second timer while the page is loaded, and a detail dialog that
 * returns true. Silent refreshes skip the loading message and leave StatusText unchanged on
 * failure.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    /// <summary>لیست و مدیریت تیکت‌های پشتیبانی مشتری.</summary>
    public partial class AdminTicketsPage : UserControl
    {
        private readonly AdminApiClient _client;
        /// <summary>
        /// The grid is bound to this collection once, and refreshes replace its contents in place.
        /// </summary>
        private readonly ObservableCollection<SupportTicketInfo> _items = new();
        private readonly System.Windows.Threading.DispatcherTimer _autoRefresh;
        /// <summary>
        /// Each refresh increments this counter, and only the refresh holding the latest value may
        /// update the UI.
        /// </summary>
        private int _refreshVersion;

        /// <summary>سازنده‌ی صفحه تیکت‌ها.</summary>
        public AdminTicketsPage(AdminApiClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            InitializeComponent();
            TicketsGrid.ItemsSource = _items;

            _autoRefresh = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            _autoRefresh.Tick += async (_, __) => await RefreshAsync(silent: true);

            // Loaded only starts the timer, so the first fill depends on LoadAsync, a filter or
            // search change, the button, or the first tick.
            Loaded += (_, __) => _autoRefresh.Start();
            Unloaded += (_, __) => _autoRefresh.Stop();
        }

        /// <summary>بارگذاری اولیه داده‌ها.</summary>
        public async Task LoadAsync() => await RefreshAsync();

        private async Task RefreshAsync(bool silent = false)
        {
            // Example: refresh A takes version 1, then a keystroke starts B with version 2. When A
            // finishes, 1 != 2, so A returns without touching the page.
            var version = ++_refreshVersion;
            try
            {
                if (!silent) StatusText.Text = "در حال بارگذاری...";

                var statsTask = _client.GetSupportTicketStatsAsync();
                var listTask = _client.GetSupportTicketsAsync(
                    status: GetSelectedTag(StatusFilter),
                    priority: GetSelectedTag(PriorityFilter),
                    category: GetSelectedTag(CategoryFilter),
                    search: string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim());
                // If either request throws, control goes to the catch block and neither the stats
                // nor the list is applied.
                await Task.WhenAll(statsTask, listTask);
                // A newer refresh has started since this one; its results take precedence.
                if (version != _refreshVersion) return;

                // Both tasks are already complete here, so these awaits only unwrap their results.
                var stats = await statsTask;
                if (stats.IsSuccess && stats.Data is not null)
                {
                    OpenStat.Text = stats.Data.OpenTickets.ToString();
                    InProgressStat.Text = stats.Data.InProgressTickets.ToString();
                    ResolvedStat.Text = stats.Data.ResolvedTickets.ToString();
                    UrgentStat.Text = stats.Data.UrgentTickets.ToString();
                }

                var list = await listTask;
                // On a failed list, the current rows stay as they were.
                if (list.IsSuccess && list.Data is not null)
                {
                    _items.Clear();
                    foreach (var t in list.Data)
                        _items.Add(t);
                    StatusText.Text = $"{_items.Count} تیکت";
                }
                else if (!silent)
                {
                    StatusText.Text = "خطا: " + (list.Error ?? "نامشخص");
                }
            }
            catch (Exception ex)
            {
                // The version check stops a stale failure from overwriting the status of a newer
                // refresh.
                if (!silent && version == _refreshVersion) StatusText.Text = "خطا: " + ex.Message;
            }
        }

        private static string? GetSelectedTag(ComboBox cb)
        {
            // A missing, non-string or empty Tag yields null, which sends no filter for that
            // field.
            if (cb.SelectedItem is ComboBoxItem item && item.Tag is string tag && !string.IsNullOrEmpty(tag))
                return tag;
            return null;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while XAML sets the initial selections, before the page is
            // loaded. This guard skips those events.
            if (!IsLoaded) return;
            await RefreshAsync();
        }

        private async void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // Every keystroke starts a silent refresh, and the version check discards the results
            // of earlier keystrokes.
            await RefreshAsync(silent: true);
        }

        private async void ViewTicket_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the row's ticket. Any other sender is ignored.
            if (sender is not Button btn || btn.Tag is not SupportTicketInfo ticket) return;
            var detail = new TicketDetailDialog(_client, ticket.Id)
            {
                Owner = Window.GetWindow(this)
            };
            // The list reloads only when the dialog returns true.
            if (detail.ShowDialog() == true)
                await RefreshAsync(silent: true);
        }
    }
}
