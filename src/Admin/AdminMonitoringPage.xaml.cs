/*
 * Shows alert rules and recent alert history fetched through AdminApiClient, with summary counts
 * and a banner for active alerts. The constructor binds both grids to observable collections, and
 * RefreshAsync clears and refills them. A 15-second timer runs quiet refreshes only while the
 * control is loaded. Each button handler calls the client first and then refreshes, so the grids
 * follow the server after an action. The shared _isLoading flag keeps refreshes from overlapping,
 * and the silent flag decides whether failures are written to ErrorText.
 */
using System;
using System.Collections.ObjectModel;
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
    public partial class AdminMonitoringPage : UserControl
    {
        private readonly AdminApiClient _client;
        private readonly DispatcherTimer _autoRefreshTimer;
        /// <summary>
        /// Set for the whole of RefreshAsync; a refresh requested while it is true returns at once
        /// without fetching anything.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Bound once as grid ItemsSource, so refreshes must mutate these instances; assigning a
        /// new collection to the field would not reach the grids.
        /// </summary>
        private readonly ObservableCollection<AlertRuleDto> _rules = new();
        private readonly ObservableCollection<AlertHistoryDto> _alerts = new();

        public AdminMonitoringPage(AdminApiClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            InitializeComponent();

            RulesGrid.ItemsSource = _rules;
            AlertsGrid.ItemsSource = _alerts;

            _autoRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15),
            };
            // DispatcherTimer raises Tick on the UI thread, so RefreshAsync can touch controls
            // directly; the async lambda is not awaited by anyone, and RefreshAsync catches its
            // own exceptions.
            _autoRefreshTimer.Tick += async (_, __) => await RefreshAsync(silent: true);

            // Polling starts on Loaded and stops on Unloaded rather than in the constructor, so it
            // runs only while the control is in the visual tree.
            Loaded += (_, __) => _autoRefreshTimer.Start();
            Unloaded += (_, __) => _autoRefreshTimer.Stop();
        }

        public async Task LoadAsync()
        {
            await RefreshAsync(silent: false);
        }

        /// <summary>
        /// Fetches the rules, then up to 200 history entries, then recomputes counters and the
        /// banner from whatever the collections hold. A failed fetch therefore keeps the previous
        /// data on screen. Silent mode is used by the timer and after actions and leaves ErrorText
        /// untouched.
        /// </summary>
        private async Task RefreshAsync(bool silent)
        {
            if (_isLoading) return;
            _isLoading = true;

            try
            {
                // Clearing only on visible refreshes lets an earlier error message stay up through
                // background ticks.
                if (!silent) ErrorText.Text = "";

                var rulesResult = await _client.GetAlertRulesAsync();
                if (rulesResult.IsSuccess && rulesResult.Data != null)
                {
                    _rules.Clear();
                    foreach (var r in rulesResult.Data) _rules.Add(r);
                }
                else if (!silent)
                {
                    ErrorText.Text = "خطا در دریافت قوانین: " + (rulesResult.Error ?? "نامشخص");
                }

                // A failed or null history result keeps the old list and, unlike the rules fetch,
                // writes no error text even on a visible refresh.
                var alertsResult = await _client.GetAlertHistoryAsync(200);
                if (alertsResult.IsSuccess && alertsResult.Data != null)
                {
                    _alerts.Clear();
                    foreach (var a in alertsResult.Data) _alerts.Add(a);
                }

                TotalRulesValue.Text = _rules.Count.ToString();
                // Counts come from the local collections, so after a failed fetch they still
                // describe the last good data.
                EnabledRulesValue.Text = _rules.Count(r => r.IsEnabled).ToString();
                // Status is matched by exact, case-sensitive comparison; an entry whose status is
                // "active" would not be counted.
                var active = _alerts.Where(a => a.Status == "Active").ToList();
                ActiveAlertsValue.Text = active.Count.ToString();
                TotalAlertsValue.Text = _alerts.Count.ToString();

                UpdateAlertBanner(active);
                LastUpdatedText.Text = $"آخرین: {DateTime.Now:HH:mm:ss}";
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
        /// Hides the banner when nothing is active. Otherwise it uses critical styling if any
        /// active alert is Critical, and warning styling if none is. Severities other than the two
        /// exact strings count as active but appear in neither number: with one Critical, one
        /// Warning and one Info alert, the text reports 1 and 1.
        /// </summary>
        private void UpdateAlertBanner(System.Collections.Generic.List<AlertHistoryDto> activeAlerts)
        {
            if (activeAlerts.Count == 0)
            {
                AlertBanner.Visibility = Visibility.Collapsed;
                return;
            }

            var critical = activeAlerts.Count(a => a.Severity == "Critical");
            var warning = activeAlerts.Count(a => a.Severity == "Warning");

            if (critical > 0)
            {
                AlertBanner.Background = ToBrush("#3F1D26");
                AlertBanner.BorderBrush = ToBrush("#EF4444");
                AlertText.Foreground = ToBrush("#FCA5A5");
                AlertText.Text = $"🔴 {critical} alert بحرانی و {warning} alert هشدار فعال هستند. لطفاً بررسی کنید.";
            }
            else
            {
                AlertBanner.Background = ToBrush("#3F2A0F");
                AlertBanner.BorderBrush = ToBrush("#F59E0B");
                AlertText.Foreground = ToBrush("#FCD34D");
                AlertText.Text = $"🟠 {warning} alert هشدار فعال.";
            }
            AlertBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Parses a color string into a brush and freezes it, which makes it immutable; an
        /// unparsable string yields gray instead of throwing.
        /// </summary>
        private static SolidColorBrush ToBrush(string hex)
        {
            try
            {
                var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                brush.Freeze();
                return brush;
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

        private async void ToggleRule_Click(object sender, RoutedEventArgs e)
        {
            // The clicked row's DataContext supplies the rule; a sender that is not a Button bound
            // to an AlertRuleDto is ignored.
            if (sender is not Button btn || btn.DataContext is not AlertRuleDto rule) return;
            // The new state is the opposite of the locally held value, which is only as current as
            // the last refresh.
            var newEnabled = !rule.IsEnabled;
            var result = await _client.ToggleAlertRuleAsync(rule.Id, newEnabled);
            // On failure the server message is shown and no refresh follows, so the grid keeps its
            // old state.
            if (!result.IsSuccess) { ErrorText.Text = result.Error; return; }
            await RefreshAsync(silent: true);
        }

        private async void TestRule_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not AlertRuleDto rule) return;
            var result = await _client.TestAlertRuleAsync(rule.Id);
            if (!result.IsSuccess) { ErrorText.Text = result.Error; return; }
            await RefreshAsync(silent: true);
        }

        private async void DeleteAlert_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not AlertHistoryDto alert) return;
            // Deletion needs an explicit Yes; choosing No or closing the dialog returns without
            // calling the client.
            if (System.Windows.MessageBox.Show(
                    $"حذف alert #{alert.Id} ({alert.RuleName})؟",
                    "تایید حذف",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var result = await _client.DeleteAlertAsync(alert.Id);
            if (!result.IsSuccess) { ErrorText.Text = result.Error; return; }
            await RefreshAsync(silent: true);
        }

        private async void TestTelegram_Click(object sender, RoutedEventArgs e)
        {
            var result = await _client.SendTestTelegramAsync();
            if (!result.IsSuccess)
            {
                ErrorText.Text = result.Error;
                return;
            }
            // A successful call whose Data is false is treated as Telegram not being set up, and
            // the dialog names the environment variables to set and asks for a service restart.
            if (result.Data)
            {
                System.Windows.MessageBox.Show(
                    "پیام تست به Telegram ارسال شد.\n\nاگر پیام را دریافت نکردید، چت را در ربات باز کنید (/start).",
                    "موفق", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Telegram تنظیم نشده است.\n\nمتغیرهای محیطی NSSM را تنظیم کنید:\nGALMELIN_TELEGRAM_BOT_TOKEN\nGALMELIN_TELEGRAM_CHAT_ID\n\nسپس service را restart کنید.",
                    "توجه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void ClearAlerts_Click(object sender, RoutedEventArgs e)
        {
            // The check uses the local list from the last refresh, not the server, before any
            // confirmation is asked.
            if (_alerts.Count == 0)
            {
                System.Windows.MessageBox.Show("تاریخچه alert خالی است.", "توجه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (System.Windows.MessageBox.Show(
                    $"حذف تمام {_alerts.Count} alert از تاریخچه؟\n\nاین عملیات قابل بازگشت نیست.",
                    "تایید پاک\u200Cسازی",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            int deleted = 0;
            // Iterates a copy because a timer tick during the awaits can run RefreshAsync, which
            // clears and refills _alerts; enumerating the live collection at that point would
            // throw.
            foreach (var alert in _alerts.ToList())
            {
                // Deletes one alert at a time; failures are only left out of the count, so with 10
                // alerts and 2 failures the dialog reports 8.
                var r = await _client.DeleteAlertAsync(alert.Id);
                if (r.IsSuccess) deleted++;
            }
            System.Windows.MessageBox.Show($"{deleted} alert حذف شد.", "پاک\u200Cسازی کامل", MessageBoxButton.OK, MessageBoxImage.Information);
            // A visible refresh follows, so any fetch error is shown along with the updated list.
            await RefreshAsync(silent: false);
        }
    }
}
