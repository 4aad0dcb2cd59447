/*
 * Displays live server resource usage and a history table, refreshed every 10 seconds while the
 * control is loaded. RefreshAsync fetches the current snapshot and passes it to ApplySnapshot,
 * which fills the value labels and calls UpdateAlerts for the threshold banner; RefreshAsync then
 * reloads the history grid. The shared _isLoading flag blocks overlapping refreshes, and silent
 * mode, used by the timer, leaves ErrorText untouched.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    public partial class AdminPerformancePage : UserControl
    {
        private readonly AdminApiClient _client;
        private readonly DispatcherTimer _autoRefreshTimer;
        private bool _isLoading;
        /// <summary>
        /// Bound to HistoryGrid in the constructor and refilled in place on each refresh, so the
        /// binding stays valid.
        /// </summary>
        private readonly ObservableCollection<PerformanceSnapshotDto> _history = new();

        public AdminPerformancePage(AdminApiClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            InitializeComponent();
            HistoryGrid.ItemsSource = _history;

            _autoRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10),
            };
            _autoRefreshTimer.Tick += async (_, __) => await RefreshAsync(silent: true);

            Loaded += (_, __) => _autoRefreshTimer.Start();
            Unloaded += (_, __) => _autoRefreshTimer.Stop();
        }

        public async Task LoadAsync()
        {
            await RefreshAsync(silent: false);
        }

        private async Task RefreshAsync(bool silent)
        {
            if (_isLoading) return;
            _isLoading = true;

            try
            {
                if (!silent) ErrorText.Text = "";

                var current = await _client.GetCurrentPerformanceAsync();
                if (current.IsSuccess && current.Data != null)
                {
                    ApplySnapshot(current.Data);
                    if (!silent) ErrorText.Text = "";
                }
                else if (!silent)
                {
                    ErrorText.Text = "خطا در دریافت وضعیت: " + (current.Error ?? "نامشخص");
                }

                // A failed or null history result leaves the previous rows in place and sets no
                // error text.
                var history = await _client.GetPerformanceHistoryAsync(1);
                if (history.IsSuccess && history.Data != null)
                {
                    _history.Clear();
                    // Walks the returned list from its last element backwards and stops after 100
                    // rows: with 250 items, indices 249 down to 150 are shown in that order.
                    for (int i = history.Data.Count - 1; i >= 0; i--)
                    {
                        _history.Add(history.Data[i]);
                        if (_history.Count >= 100) break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!silent) ErrorText.Text = "خطای غیرمنتظره: " + ex.Message;
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Display and color strings come precomputed on the snapshot; this method copies them and
        /// converts each color through ToBrush, so an invalid color shows as gray.
        /// </summary>
        private void ApplySnapshot(PerformanceSnapshotDto s)
        {
            CpuValue.Text = s.CpuDisplay;
            CpuValue.Foreground = ToBrush(s.CpuColor);

            RamValue.Text = s.RamDisplay;
            RamValue.Foreground = ToBrush(s.RamColor);

            DiskValue.Text = s.DiskDisplay;
            DiskValue.Foreground = ToBrush(s.DiskColor);

            ProcessValue.Text = s.ProcessMemoryDisplay;
            ProcessValue.Foreground = ToBrush(s.ProcessMemoryColor);

            DbSizeValue.Text = s.DbSizeDisplay;
            SessionsValue.Text = s.ActiveSessions.ToString();
            RoomsValue.Text = s.ActiveRooms.ToString();
            LastSampleValue.Text = s.TimestampLocal;
            LastUpdatedText.Text = "آخرین: " + s.TimestampLocal;

            UpdateAlerts(s);
        }

        /// <summary>
        /// Builds one banner line from every metric at or above its threshold: 90 percent for CPU,
        /// RAM and disk, and 1000 MB for process memory. For example, CPU 92.34 and RAM 95 give
        /// "CPU = 92.3% | RAM = 95.0%"; with nothing over a threshold the banner collapses.
        /// </summary>
        private void UpdateAlerts(PerformanceSnapshotDto s)
        {
            var messages = new List<string>();
            if (s.CpuPercent >= 90) messages.Add($"CPU = {s.CpuPercent:0.0}%");
            if (s.RamPercent >= 90) messages.Add($"RAM = {s.RamPercent:0.0}%");
            if (s.DiskUsedPercent >= 90) messages.Add($"Disk = {s.DiskUsedPercent:0.0}%");
            if (s.ProcessMemoryMb >= 1000) messages.Add($"Process Memory = {s.ProcessMemoryMb} MB");

            if (messages.Count > 0)
            {
                AlertText.Text = "⚠️ هشدار: " + string.Join(" | ", messages);
                AlertBanner.Visibility = Visibility.Visible;
            }
            else
            {
                AlertBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns an unfrozen brush; a parse failure falls back to gray rather than throwing.
        /// </summary>
        private static SolidColorBrush ToBrush(string hex)
        {
            try
            {
                return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            }
            catch
            {
                return new SolidColorBrush(Colors.Gray);
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync(silent: false);
        }
    }
}
