/*
 * Shows system log statistics and a filtered list of log entries fetched through LogClient. Every
 * trigger (page load, a 15-second timer, the refresh, apply and clear buttons, and a finished
 * cleanup) ends in RefreshAsync. RefreshAsync loads statistics first, then reads the three filter
 * controls and queries the entries. The timer starts only after the first load refresh has
 * finished, and it stops when the page unloads.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    public partial class AdminSystemLogsPage : UserControl
    {
        private readonly LogClient _client;
        private readonly DispatcherTimer _timer;

        public AdminSystemLogsPage(LogClient client)
        {
            InitializeComponent();
            _client = client;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _timer.Tick += async (_, _) => await RefreshAsync();

            // The timer starts only after the first refresh completes, so the first tick comes 15
            // seconds after that refresh.
            Loaded += async (_, _) => { await RefreshAsync(); _timer.Start(); };
            Unloaded += (_, _) => _timer.Stop();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void ApplyFilter_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
        private async void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // RefreshAsync treats index 0 as no filter, so resetting both combos to 0 removes the
            // level and category filters.
            LevelFilter.SelectedIndex = 0;
            CategoryFilter.SelectedIndex = 0;
            SearchBox.Text = "";
            await RefreshAsync();
        }

        private async void Cleanup_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("حذف لاگ‌های قدیمی‌تر از ۳۰ روز؟", "پاک‌سازی",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The returned count is shown as-is, and the grid is reloaded afterwards so the
            // deleted rows drop out of it.
            var count = await _client.CleanupAsync(30);
            MessageBox.Show($"{count} لاگ حذف شد.", "پاک‌سازی",
                MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            try
            {
                var stats = await _client.GetStatsAsync();
                // When stats is null, the four stat fields keep their previous text.
                if (stats != null)
                {
                    StatTotal.Text = stats.TotalLast24h.ToString();
                    StatErrors.Text = stats.ErrorsLast24h.ToString();
                    StatWarns.Text = stats.WarnsLast24h.ToString();
                    StatLast.Text = stats.LastLogTime ?? "—";
                }

                // The visible Content text of the selected item becomes the level value, unlike
                // the tickets page, which reads Tag.
                string? level = LevelFilter.SelectedIndex > 0
                    ? (LevelFilter.SelectedItem as ComboBoxItem)?.Content?.ToString()
                    : null;

                string? category = CategoryFilter.SelectedIndex > 0
                    ? (CategoryFilter.SelectedItem as ComboBoxItem)?.Content?.ToString()
                    : null;

                string? search = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();

                // Only the first 200 matches are fetched, with offset 0 and no time bounds.
                var page = await _client.QueryAsync(
                    level: level, category: category, search: search, from: null, to: null, limit: 200, offset: 0);

                // A null page leaves the grid empty.
                LogsGrid.ItemsSource = page?.Items;
            }
            catch (Exception ex)
            {
                // Failures only reach debug output, and any fields already updated in this pass
                // keep their new values.
                System.Diagnostics.Debug.WriteLine($"AdminSystemLogsPage.RefreshAsync: {ex}");
            }
        }
    }
}
