/*
 * Shows uptime for the 24-hour, 7-day and 30-day windows, plus recent downtime, from UptimeClient.
 * It refreshes on load, every 30 seconds while loaded, and on click. Each window's text, colour
 * string and sub-line are copied into fixed controls, and the colour string is converted into a
 * brush.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    public partial class AdminUptimePage : UserControl
    {
        private readonly UptimeClient _client;
        private readonly DispatcherTimer _timer;

        public AdminUptimePage(UptimeClient client)
        {
            InitializeComponent();
            _client = client;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _timer.Tick += async (_, _) => await RefreshAsync();

            // The timer starts after the first refresh completes and stops on unload.
            Loaded += async (_, _) => { await RefreshAsync(); _timer.Start(); };
            Unloaded += (_, _) => _timer.Stop();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async Task RefreshAsync()
        {
            try
            {
                var summary = await _client.GetSummaryAsync();
                // A null summary leaves every field showing its previous values.
                if (summary is null) return;

                Uptime24Text.Text = summary.Window24h.UptimeDisplay;
                // ConvertFromString throws on an unrecognised colour string. The catch then
                // swallows it, and the fields after this line keep their old values.
                Uptime24Text.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(summary.Window24h.UptimeColor));
                Uptime24Sub.Text = summary.Window24h.SubLine;

                Uptime7Text.Text = summary.Window7d.UptimeDisplay;
                Uptime7Text.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(summary.Window7d.UptimeColor));
                Uptime7Sub.Text = summary.Window7d.SubLine;

                Uptime30Text.Text = summary.Window30d.UptimeDisplay;
                Uptime30Text.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(summary.Window30d.UptimeColor));
                Uptime30Sub.Text = summary.Window30d.SubLine;

                // The downtime grid is bound directly to the summary's list, which is replaced on
                // each successful refresh.
                DowntimeGrid.ItemsSource = summary.RecentDowntime;
            }
            catch (Exception ex)
            {
                // Errors are written to debug output only, and nothing is shown to the user.
                System.Diagnostics.Debug.WriteLine($"AdminUptimePage.RefreshAsync: {ex}");
            }
        }
    }
}
