/*
 * Admin screen that generates, lists and revokes license keys, and lists, extends and revokes user
 * subscriptions, all through one SubscriptionAdminClient that sends the bearer token passed to the
 * constructor. Each button handler reads its inputs from the controls, awaits the client, reports
 * the outcome in one shared status border through ShowError or ShowSuccess, and on success reloads
 * the list it changed. The constructor loads nothing, so the host calls LoadAsync to fill both
 * lists. The refresh methods hide the status border only when it currently shows an error, so a
 * success message survives the reload that follows it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    /// <summary>
    /// Admin subscriptions page — generate and manage license keys.
    /// </summary>
    public partial class AdminSubscriptionsPage : UserControl
    {
        /// <summary>
        /// Created in the constructor and disposed when the control unloads; every request on this
        /// page goes through it.
        /// </summary>
        private readonly SubscriptionAdminClient _client;

        public AdminSubscriptionsPage(string token)
        {
            InitializeComponent();
            // The lambda captures the constructor's token, so every request sends that same token
            // for the life of the page.
            _client = new SubscriptionAdminClient(bearerTokenProvider: () => token);

            // Disposal errors are swallowed so unloading the control never throws from this
            // handler.
            Unloaded += (_, _) =>
            {
                try { _client.Dispose(); } catch { }
            };
        }

        /// <summary>
        /// Keys load before subscriptions. RefreshKeysAsync catches its own exceptions, so a failed
        /// key load still lets the subscription load run.
        /// </summary>
        public async Task LoadAsync()
        {
            try
            {
                await RefreshKeysAsync();
                await RefreshSubsAsync();
            }
            catch (Exception ex) { AppLogger.Error("AdminSubscriptionsPage load failed", "ADMIN", ex); }
        }

        // ═══════════ CRUD ═══════════

        private async void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no tier selected, "Premium" is sent.
                string tier = (TierCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Premium";

                // Validation runs before the button is disabled. Duration must be positive, count
                // must be 1–100 and max uses 1–1000; for example, a count of 150 or "abc" stops
                // here with an error. The finally block still runs after an early return and
                // resets the button.
                if (!int.TryParse(DurationBox.Text?.Trim(), out int durationDays) || durationDays <= 0)
                {
                    ShowError("مدت زمان نامعتبر است."); return;
                }
                if (!int.TryParse(CountBox.Text?.Trim(), out int generateCount) || generateCount <= 0 || generateCount > 100)
                {
                    ShowError("تعداد باید بین ۱ تا ۱۰۰ باشد."); return;
                }
                if (!int.TryParse(MaxUsesBox.Text?.Trim(), out int maxUses) || maxUses <= 0 || maxUses > 1000)
                {
                    ShowError("حداکثر استفاده باید بین ۱ تا ۱۰۰۰ باشد."); return;
                }

                // With no type selected, "Gift" is sent. Blank notes become null rather than an
                // empty string.
                string keyType = (TypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Gift";
                string? notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();

                // Disabling the button blocks a second submission while the request is pending.
                // The finally block restores the button's state and label on every path, including
                // exceptions.
                GenerateButton.IsEnabled = false;
                GenerateButton.Content = "⏳ در حال تولید...";

                var result = await _client.GenerateKeysAsync(
                    plan: tier, durationDays: durationDays,
                    count: generateCount, type: keyType,
                    maxUses: maxUses, notes: notes);

                // A null or empty result counts as failure. The client's base URL is shown so a
                // misconfigured endpoint is visible.
                if (result is null || result.Count == 0)
                {
                    ShowError("تولید کد ناموفق بود. URL: " + _client.BaseUrl); return;
                }

                // The newly generated keys appear in their own list. The full key list is then
                // reloaded with the current filters, and because ShowSuccess adds no ❌ prefix,
                // this success message stays visible through that reload.
                GeneratedKeysList.ItemsSource = result;
                GeneratedLabel.Visibility = Visibility.Visible;
                ShowSuccess($"✅ {result.Count} کد با موفقیت تولید شد. مدت: {durationDays} روز");
                AppLogger.Info($"Generated {result.Count} license keys (tier={tier}, days={durationDays})", "ADMIN");
                await RefreshKeysAsync();
            }
            catch (Exception ex) { AppLogger.Error("Generate keys failed", "ADMIN", ex); ShowError("خطا: " + ex.Message); }
            finally { GenerateButton.IsEnabled = true; GenerateButton.Content = "🎁 تولید کد"; }
        }

        private void CopyKeyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The copy button's Tag carries the key text. A missing or blank Tag does nothing.
                if (sender is Button btn && btn.Tag is string key && !string.IsNullOrWhiteSpace(key))
                {
                    Clipboard.SetText(key);
                    ShowSuccess($"📋 کد کپی شد: {key}");
                }
            }
            catch (Exception ex) { AppLogger.Warning($"Copy key failed: {ex.Message}", "ADMIN"); }
        }

        /// <summary>
        /// Nothing escapes this async void handler because RefreshKeysAsync catches its own
        /// exceptions.
        /// </summary>
        private async void RefreshKeysButton_Click(object sender, RoutedEventArgs e) => await RefreshKeysAsync();

        private async Task RefreshKeysAsync()
        {
            try
            {
                // A null filter means no filtering on that field, as GetFilterValue returns.
                string? statusFilter = GetFilterValue(KeyStatusFilter);
                string? tierFilter = GetFilterValue(KeyTierFilter);
                var data = await _client.ListKeysAsync(statusFilter, tierFilter);
                if (data is null)
                {
                    ShowError("خطا در دریافت لیست کدها. URL: " + _client.BaseUrl + " — جزئیات در لاگ");
                    return;
                }
                // When the client returns null, the previous list stays on screen unchanged.
                KeysList.ItemsSource = data;
                KeysCountText.Text = $"تعداد: {data.Count}";
                // Only a stale error is cleared. A success message such as the one from
                // generation, which lacks the ❌ prefix, is left in place.
                if (GenerateStatusText.Text.StartsWith("❌"))
                    GenerateStatusBorder.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshKeys failed", "ADMIN", ex);
                ShowError("خطا: " + ex.Message + " — URL: " + _client.BaseUrl);
            }
        }

        private async void RevokeKeyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The row button's DataContext is the key DTO. Any other context is ignored
                // without a message.
                var item = (sender as Button)?.DataContext as AdminLicenseKeyDto;
                if (item is not null)
                {
                    var confirm = MessageBox.Show($"آیا از ابطال کد «{item.KeyCode}» مطمئن هستید؟",
                        "ابطال کد", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (confirm == MessageBoxResult.Yes)
                    {
                        // The key is revoked by Id with a fixed reason string. On false, the list
                        // is not reloaded.
                        bool ok = await _client.RevokeKeyAsync(item.Id, "revoked by admin");
                        if (ok)
                        {
                            ShowSuccess($"✅ کد {item.KeyCode} ابطال شد.");
                            await RefreshKeysAsync();
                        }
                        else
                        {
                            ShowError($"ابطال کد ناموفق بود.");
                        }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Error("RevokeKey failed", "ADMIN", ex); ShowError("خطا: " + ex.Message); }
        }

        private async void RefreshSubsButton_Click(object sender, RoutedEventArgs e) => await RefreshSubsAsync();

        private async Task RefreshSubsAsync()
        {
            try
            {
                // Same pattern as RefreshKeysAsync, with its own filter combos and list.
                string? statusFilter = GetFilterValue(SubStatusFilter);
                string? tierFilter = GetFilterValue(SubTierFilter);
                var data = await _client.ListSubscriptionsAsync(statusFilter, tierFilter);
                if (data is null)
                {
                    ShowError("خطا در دریافت لیست اشتراک\u200cها. URL: " + _client.BaseUrl + " — جزئیات در لاگ");
                    return;
                }
                SubsList.ItemsSource = data;
                SubsCountText.Text = $"تعداد: {data.Count}";
                // As with keys, only an error message is hidden after a successful reload.
                if (GenerateStatusText.Text.StartsWith("❌"))
                    GenerateStatusBorder.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshSubs failed", "ADMIN", ex);
                ShowError("خطا: " + ex.Message + " — URL: " + _client.BaseUrl);
            }
        }

        private async void ExtendSubButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The row's DataContext is the subscription DTO. The action is keyed by UserId,
                // and Username is used only for display.
                var item = (sender as Button)?.DataContext as AdminSubscriptionDto;
                if (item is not null)
                {
                    var confirm = MessageBox.Show($"تمدید ۳۰ روزه اشتراک «{item.Username}»؟",
                        "تمدید", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (confirm == MessageBoxResult.Yes)
                    {
                        // The extension is always 30 days with a fixed reason; the dialog and the
                        // success text state the same 30.
                        bool ok = await _client.ExtendAsync(item.UserId, 30, "extended by admin");
                        if (ok)
                        {
                            ShowSuccess($"✅ ۳۰ روز به {item.Username} اضافه شد.");
                            await RefreshSubsAsync();
                        }
                        else
                        {
                            ShowError($"تمدید ناموفق بود.");
                        }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Error("ExtendSub failed", "ADMIN", ex); ShowError("خطا: " + ex.Message); }
        }

        private async void RevokeSubButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same DataContext pattern as the extend handler.
                var item = (sender as Button)?.DataContext as AdminSubscriptionDto;
                if (item is not null)
                {
                    // Per the confirmation text, revoking returns the subscription to the Free
                    // tier.
                    var confirm = MessageBox.Show(
                        $"لغو کامل اشتراک «{item.Username}»؟\nاین عملیات اشتراک را به Free برمی\u200cگرداند.",
                        "لغو اشتراک", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (confirm == MessageBoxResult.Yes)
                    {
                        // Revocation uses UserId and a fixed reason. The list is reloaded only on
                        // success.
                        bool ok = await _client.RevokeAsync(item.UserId, "revoked by admin");
                        if (ok)
                        {
                            ShowSuccess($"✅ اشتراک {item.Username} لغو شد.");
                            await RefreshSubsAsync();
                        }
                        else
                        {
                            ShowError($"لغو اشتراک ناموفق بود.");
                        }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Error("RevokeSub failed", "ADMIN", ex); ShowError("خطا: " + ex.Message); }
        }

        // ═══════════ HELPERS ═══════════

        private static string? GetFilterValue(ComboBox combo)
        {
            // Returns the selected item's text as the filter value, or null when nothing is
            // selected, the text is blank, or the "همه" (all) entry is chosen.
            var item = combo.SelectedItem as ComboBoxItem;
            var text = item?.Content?.ToString();
            if (string.IsNullOrWhiteSpace(text) || text == "همه") return null;
            return text;
        }

        private void ShowError(string message)
        {
            try
            {
                // Colours are parsed into new brushes on every call. Each call overwrites whatever
                // message was shown before.
                GenerateStatusBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3F1212"));
                GenerateStatusBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                GenerateStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5"));
                // The ❌ prefix is how RefreshKeysAsync and RefreshSubsAsync recognise an error
                // they may hide, so changing it breaks that check.
                GenerateStatusText.Text = "❌ " + message;
                GenerateStatusBorder.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void ShowSuccess(string message)
        {
            try
            {
                // Same border and text as ShowError, in success colours and without the ❌ prefix,
                // so the refresh methods leave this message visible.
                GenerateStatusBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F2E22"));
                GenerateStatusBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                GenerateStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6EE7B7"));
                GenerateStatusText.Text = message;
                GenerateStatusBorder.Visibility = Visibility.Visible;
            }
            catch { }
        }
    }
}
