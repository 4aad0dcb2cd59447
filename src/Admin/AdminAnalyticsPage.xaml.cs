/*
 * Loads admin analytics through an API client and shows them as totals, retention figures, a
 * ranked user list and three bar charts drawn as rectangles on canvases. LoadAsync starts six
 * requests together, waits for all of them, then copies each successful result into fields and
 * text blocks, and falls back to dashes or empty lists when a result is unsuccessful. The daily
 * and hourly series kept in fields are what RedrawCharts reads, so a resize redraws the charts
 * without fetching again. A loading flag and the disabled refresh button stop a second load from
 * starting while one is running, and the day-range combo changes the window and reloads.
 * TopUserRowVm turns each ranked user into display properties with rank and role colors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    /// <summary>
    /// Admin analytics dashboard.
    /// Pulls six analytics endpoints of the server and renders
    /// simple bar charts via WPF rectangles + canvas, plus retention
    /// cohorts and the top 10 most active users.
    /// </summary>
    public partial class AdminAnalyticsPage : UserControl
    {
        /// <summary>
        /// Null when the parameterless constructor is used; LoadAsync then returns at once and
        /// nothing is fetched.
        /// </summary>
        private readonly AdminApiClient? _client;
        /// <summary>
        /// Bound to TopUsersList once in the constructor; each load clears and refills it, so the
        /// list updates without rebinding.
        /// </summary>
        private readonly ObservableCollection<TopUserRowVm> _topUsers = new();

        /// <summary>
        /// True for the whole of LoadAsync, so a refresh click or a combo change that arrives
        /// during a load is ignored rather than starting overlapping requests.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// The chart series are kept between loads so that ChartCanvas_SizeChanged can redraw them;
        /// a failed request replaces a series with an empty list, which clears that chart.
        /// </summary>
        private List<DailyCount> _registrations = new();
        private List<DailyCount> _dau = new();
        private List<HourlyCount> _peakHours = new();
        /// <summary>
        /// Window in days used for the registrations, DAU and peak-hour requests; MAU always asks
        /// for 6 and retention takes no window.
        /// </summary>
        private int _days = 30;

        public AdminAnalyticsPage()
        {
            InitializeComponent();
            TopUsersList.ItemsSource = _topUsers;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so InitializeComponent and the list binding run
        /// before the client is stored.
        /// </summary>
        public AdminAnalyticsPage(AdminApiClient client) : this()
        {
            _client = client;
        }

        public async Task LoadAsync()
        {
            if (_client == null || _isLoading) return;

            try
            {
                _isLoading = true;
                RefreshButton.IsEnabled = false;
                StatusText.Text = "در حال بارگذاری...";

                // All six requests are started before any await, so they run at the same time.
                var regTask = _client.GetRegistrationsAsync(_days);
                var dauTask = _client.GetDauAsync(_days);
                var mauTask = _client.GetMauAsync(6);
                var peakTask = _client.GetPeakHoursAsync(_days);
                var retTask = _client.GetRetentionAsync();
                var topTask = _client.GetTopUsersAsync(10);

                // If any request throws, WhenAll rethrows and the catch block runs before any
                // result is applied, so the fallback branches below only handle results that
                // report IsSuccess as false.
                await Task.WhenAll(regTask, dauTask, mauTask, peakTask, retTask, topTask);

                // Reading Result here does not block, because WhenAll has already completed every
                // task.
                var regResult = regTask.Result;
                if (regResult.IsSuccess && regResult.Data != null)
                {
                    _registrations = regResult.Data.Data ?? new List<DailyCount>();
                    TotalRegistrationsText.Text = regResult.Data.Total.ToString();
                }
                else
                {
                    TotalRegistrationsText.Text = "—";
                    _registrations = new List<DailyCount>();
                }

                var dauResult = dauTask.Result;
                if (dauResult.IsSuccess && dauResult.Data != null)
                {
                    _dau = dauResult.Data.Data ?? new List<DailyCount>();
                    DauPeakText.Text = dauResult.Data.Peak.ToString();
                    DauAvgText.Text = $"میانگین: {dauResult.Data.Avg:F2}";
                }
                else
                {
                    DauPeakText.Text = "—";
                    DauAvgText.Text = "";
                    _dau = new List<DailyCount>();
                }

                var mauResult = mauTask.Result;
                // The count check guards Last(), which would throw on an empty series; the card
                // shows the count of the series' last entry.
                if (mauResult.IsSuccess && mauResult.Data != null && mauResult.Data.Data.Count > 0)
                {
                    var last = mauResult.Data.Data.Last();
                    MauText.Text = last.Count.ToString();
                }
                else
                {
                    MauText.Text = "—";
                }

                var peakResult = peakTask.Result;
                if (peakResult.IsSuccess && peakResult.Data != null)
                {
                    _peakHours = peakResult.Data.Data ?? new List<HourlyCount>();
                    var peakHour = peakResult.Data.PeakHour;
                    // The 00 format pads the hour, so a peak hour of 7 shows as "07:00".
                    PeakHourText.Text = $"پیک: {peakHour:00}:00";
                }
                else
                {
                    PeakHourText.Text = "";
                    _peakHours = new List<HourlyCount>();
                }

                var retResult = retTask.Result;
                if (retResult.IsSuccess && retResult.Data != null)
                {
                    SetRetention(RetentionD1Text, RetentionD1Sub, retResult.Data.D1);
                    SetRetention(RetentionD7Text, RetentionD7Sub, retResult.Data.D7);
                    SetRetention(RetentionD30Text, RetentionD30Sub, retResult.Data.D30);
                }
                else
                {
                    RetentionD1Text.Text = "—";
                    RetentionD7Text.Text = "—";
                    RetentionD30Text.Text = "—";
                }

                var topResult = topTask.Result;
                // Cleared before the success check, so a failed or empty result leaves no stale
                // rows and shows the empty-state text instead.
                _topUsers.Clear();
                if (topResult.IsSuccess && topResult.Data != null && topResult.Data.Count > 0)
                {
                    // Rank follows the order in which the server returned the users, starting at
                    // 1.
                    int rank = 1;
                    foreach (var u in topResult.Data)
                    {
                        _topUsers.Add(TopUserRowVm.From(u, rank++));
                    }
                    EmptyTopUsersText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyTopUsersText.Visibility = Visibility.Visible;
                }

                // Runs after every series field has been replaced, so all three charts reflect
                // this load.
                RedrawCharts();
                StatusText.Text = $"آخرین به\u200Cروزرسانی: {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex)
            {
                AppLogger.Error("AdminAnalyticsPage.LoadAsync failed.", "ADMIN", ex);
                StatusText.Text = "خطای غیرمنتظره در بارگذاری.";
            }
            finally
            {
                // Runs after an exception as well, so the page never stays locked out of further
                // loads.
                _isLoading = false;
                RefreshButton.IsEnabled = true;
            }
        }

        private void SetRetention(TextBlock text, TextBlock sub, RetentionSlice? slice)
        {
            // A zero cohort means there is no rate to show, so the tile shows a dash instead of
            // 0%.
            if (slice == null || slice.CohortSize == 0)
            {
                text.Text = "—";
                sub.Text = "بدون داده";
                return;
            }

            // Rate is a fraction; for example 0.456 becomes 45.6 and rounds to 46, shown as "46%"
            // with the returned count over the cohort size beneath it.
            var pct = (int)Math.Round(slice.Rate * 100);
            text.Text = $"{pct}%";
            sub.Text = $"{slice.ReturnedCount}/{slice.CohortSize}";
        }

        private void RedrawCharts()
        {
            DrawBarChart(RegistrationsChart, _registrations.Select(x => x.Count).ToList(), "#3B82F6");
            DrawBarChart(DauChart, _dau.Select(x => x.Count).ToList(), "#10B981");
            DrawBarChart(PeakHoursChart, _peakHours.Select(x => x.Count).ToList(), "#F59E0B");
        }

        /// <summary>
        /// Each value gets an equal horizontal slot scaled to the canvas width, and bar heights are
        /// scaled against the largest value. For example, with 30 values on a 600 px canvas each
        /// slot is 20, padding is 3, the bar is 17 wide and starts at i*20+1.5; with a max of 50, a
        /// value of 25 fills half the drawable height.
        /// </summary>
        private void DrawBarChart(Canvas canvas, List<int> values, string colorHex)
        {
            canvas.Children.Clear();
            if (values.Count == 0) return;

            double w = canvas.ActualWidth;
            // Before layout ActualWidth is 0, so a fixed width stands in to keep slot widths
            // positive.
            if (w <= 0) w = 600;
            // Keeps 5 px of headroom at the top, so the tallest bar stays clear of the canvas
            // edge.
            double h = canvas.ActualHeight - 5;
            var max = values.Max();
            // Guards the division below when every value is zero.
            if (max == 0) max = 1;

            double barSlot = w / values.Count;
            double padding = Math.Max(1, barSlot * 0.15);

            var color = (Color)ColorConverter.ConvertFromString(colorHex);

            for (int i = 0; i < values.Count; i++)
            {
                var v = values[i];
                // Zero values draw nothing and leave their slot empty; nonzero bars get at least 2
                // px of height so they stay visible.
                if (v == 0) continue;
                var barH = (v / (double)max) * h;

                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(1, barSlot - padding),
                    Height = Math.Max(2, barH),
                    Fill = new SolidColorBrush(color),
                    RadiusX = 2,
                    RadiusY = 2
                };

                Canvas.SetLeft(rect, i * barSlot + padding / 2);
                // Canvas y grows downward, so bars are placed at h minus their height to sit on a
                // common baseline.
                Canvas.SetTop(rect, h - barH);
                canvas.Children.Add(rect);
            }
        }

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RedrawCharts();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async void DaysCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored until the control is loaded, so a selection set while the page is being
            // built does not trigger a load.
            if (!IsLoaded) return;
            // The item's Tag holds the number of days; a tag that is not a number leaves the
            // window unchanged and does not reload.
            if (DaysCombo.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out var days))
            {
                _days = days;
                await LoadAsync();
            }
        }
    }

    /// <summary>
    /// Row model for the top-users list, with display strings and brushes computed from a TopUser
    /// and its rank.
    /// </summary>
    public sealed class TopUserRowVm
    {
        public int Rank { get; set; }
        public string RankDisplay => Rank.ToString();
        public long PublicUserId { get; set; }
        public string PublicUserIdDisplay => $"#{PublicUserId}";
        public string Username { get; set; } = string.Empty;
        public string Role { get; set; } = "Player";
        public int SessionCount { get; set; }
        /// <summary>
        /// These defaults apply to ranks above 3 and to any role that is not matched in From.
        /// </summary>
        public Brush RankColor { get; set; } = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        public Brush RoleColorBg { get; set; } = new SolidColorBrush(Color.FromRgb(30, 41, 59));
        public Brush RoleColorFg { get; set; } = new SolidColorBrush(Color.FromRgb(203, 213, 225));

        public static TopUserRowVm From(TopUser u, int rank)
        {
            var vm = new TopUserRowVm
            {
                Rank = rank,
                PublicUserId = u.PublicUserId,
                Username = u.Username,
                Role = u.Role,
                SessionCount = u.SessionCount
            };

            // The first three ranks get their own colors; every other rank gets the same color as
            // the default.
            switch (rank)
            {
                case 1: vm.RankColor = new SolidColorBrush(Color.FromRgb(251, 191, 36)); break;
                case 2: vm.RankColor = new SolidColorBrush(Color.FromRgb(203, 213, 225)); break;
                case 3: vm.RankColor = new SolidColorBrush(Color.FromRgb(217, 119, 79)); break;
                default: vm.RankColor = new SolidColorBrush(Color.FromRgb(100, 116, 139)); break;
            }

            // Roles are matched as exact, case-sensitive strings; any other value keeps the
            // default background and foreground brushes.
            switch (u.Role)
            {
                case "SuperAdmin":
                    vm.RoleColorBg = new SolidColorBrush(Color.FromRgb(42, 27, 77));
                    vm.RoleColorFg = new SolidColorBrush(Color.FromRgb(196, 181, 253));
                    break;
                case "Admin":
                    vm.RoleColorBg = new SolidColorBrush(Color.FromRgb(42, 20, 5));
                    vm.RoleColorFg = new SolidColorBrush(Color.FromRgb(253, 186, 116));
                    break;
                case "Moderator":
                    vm.RoleColorBg = new SolidColorBrush(Color.FromRgb(15, 41, 71));
                    vm.RoleColorFg = new SolidColorBrush(Color.FromRgb(147, 197, 253));
                    break;
            }

            return vm;
        }
    }
}
