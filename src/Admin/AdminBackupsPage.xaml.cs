/*
 * Shows a list of server-side backups in a grid with totals, and lets an admin create,
 * test-restore, clean up, download and delete backups through the injected BackupClient. Every
 * load goes through SafeRefreshAsync, which is called on load, on a 30-second timer, on a filter
 * change and after most actions. A single _isBusy flag serializes all this work. Action handlers
 * set it, then clear it just before their follow-up refresh, because the refresh returns early
 * while the flag is set. The outcome of the last test restore is kept in the page and shown on
 * each refresh.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin
{
    /// <summary>Backups management page</summary>
    public partial class AdminBackupsPage : UserControl
    {
        private readonly BackupClient _client;
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
        /// <summary>
        /// Set while any load or action is in progress; every entry point checks it first, so
        /// overlapping clicks or timer ticks are dropped rather than queued.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Null until a test restore has run in this page instance, then true or false from the
        /// last attempt; the refresh turns it into the restore-status text.
        /// </summary>
        private bool? _lastRestoreOk;

        public AdminBackupsPage(BackupClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            InitializeComponent();

            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            // Timer refreshes run without the loading and done status messages, so they do not
            // overwrite a result message from a recent action.
            _refreshTimer.Tick += async (_, _) => await SafeRefreshAsync(showStatus: false);
            _refreshTimer.Start();

            Loaded += async (_, _) => await SafeRefreshAsync(showStatus: true);
            // Stops the timer so ticks do not keep calling the server while the page is off
            // screen.
            Unloaded += (_, _) => _refreshTimer.Stop();
        }

        /// <summary>
        /// Reads the type filter, fetches up to 200 backups and fills the grid and summary texts.
        /// It does nothing if another operation holds _isBusy. Errors are reported in the status
        /// line rather than thrown.
        /// </summary>
        private async System.Threading.Tasks.Task SafeRefreshAsync(bool showStatus = true)
        {
            if (_isBusy) return;
            _isBusy = true;
            if (showStatus) SetStatus("در حال بارگذاری...", "#F59E0B");
            try
            {
                var typeTag = (CmbType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                // An empty tag or the "All" tag becomes null, which is passed as the type so the
                // list is not narrowed.
                if (string.IsNullOrWhiteSpace(typeTag) || typeTag == "All") typeTag = null;

                var r = await _client.ListAsync(type: typeTag, limit: 200);
                // A null response is treated as an empty list, so the counts show 0 and the
                // last-backup text shows the dash.
                var backups = r?.Backups ?? [];

                DgBackups.ItemsSource = backups;
                TxtTotalCount.Text = backups.Count.ToString();
                var totalBytes = backups.Sum(b => b.SizeBytes);
                // Sizes under 1 MiB are shown in KB and larger ones in MB. For example, 524288
                // bytes gives "512.0 KB" and 3145728 bytes gives "3.00 MB".
                TxtTotalSize.Text = totalBytes < 1024 * 1024
                    ? $"{(totalBytes / 1024.0):0.0} KB"
                    : $"{(totalBytes / 1024.0 / 1024.0):0.00} MB";
                // The newest backup is chosen by CreatedAt, but its pre-formatted CreatedAtLocal
                // string is what gets displayed.
                var lastBackup = backups.OrderByDescending(b => b.CreatedAt).FirstOrDefault();
                TxtLastBackup.Text = lastBackup?.CreatedAtLocal ?? "—";
                TxtRestoreStatus.Text = _lastRestoreOk switch
                {
                    true => "✅ سالم",
                    false => "❌ خراب",
                    _ => "—"
                };

                if (showStatus)
                    SetStatus($"آخرین بروزرسانی: {DateTime.Now:HH:mm:ss}", "#10B981");
            }
            catch (Exception ex)
            {
                SetStatus($"خطا: {ex.Message}", "#EF4444");
            }
            finally { _isBusy = false; }
        }

        private void SetStatus(string msg, string colorHex)
        {
            TxtStatus.Text = msg;
            // If the color string cannot be parsed, the exception is swallowed and the text keeps
            // its previous brush.
            try { TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)); } catch { }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await SafeRefreshAsync(true);
        }

        private async void CmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised before the page has loaded are skipped; the Loaded handler
            // does the first refresh.
            if (!IsLoaded) return;
            await SafeRefreshAsync(false);
        }

        private async void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            var confirm = MessageBox.Show(
                "یک بک‌آپ دستی جدید ساخته شود؟\n\n(بسته به حجم DB و updates ممکن است ۱۰-۶۰ ثانیه طول بکشد)",
                "بک‌آپ دستی", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _isBusy = true;
            SetStatus("در حال ساخت بک‌آپ...", "#F59E0B");
            BtnCreate.IsEnabled = false;

            try
            {
                var r = await _client.CreateAsync("Manual");
                if (r?.Success == true && r.Data != null)
                {
                    SetStatus($"✅ بک‌آپ ساخته شد: {r.Data.Filename} ({r.Data.SizeDisplay})", "#10B981");
                    // _isBusy is cleared early so the following refresh is not rejected by its own
                    // busy check; the finally block clears it again either way.
                    _isBusy = false;
                    await SafeRefreshAsync(false);
                }
                else
                {
                    SetStatus($"❌ خطا: {r?.Error ?? "پاسخ نامعتبر"}", "#EF4444");
                }
            }
            catch (Exception ex)
            {
                SetStatus($"❌ خطا: {ex.Message}", "#EF4444");
            }
            finally
            {
                _isBusy = false;
                BtnCreate.IsEnabled = true;
            }
        }

        private async void BtnTestRestore_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            _isBusy = true;
            SetStatus("در حال تست بازیابی...", "#F59E0B");
            BtnTestRestore.IsEnabled = false;

            try
            {
                var r = await _client.TestRestoreAsync();
                // Both a successful call and a true RestoreOk are required. A null response or a
                // failed call counts as a failed restore.
                if (r?.Success == true && r.RestoreOk)
                {
                    _lastRestoreOk = true;
                    SetStatus("✅ تست بازیابی موفق — یکپارچگی DB سالم است", "#10B981");
                }
                else
                {
                    _lastRestoreOk = false;
                    SetStatus($"❌ تست بازیابی ناموفق: {r?.Error ?? "خطای نامشخص"}", "#EF4444");
                }
                // The refresh runs after both outcomes so the restore-status summary shows the new
                // _lastRestoreOk value.
                _isBusy = false;
                await SafeRefreshAsync(false);
            }
            catch (Exception ex)
            {
                _lastRestoreOk = false;
                SetStatus($"❌ خطا: {ex.Message}", "#EF4444");
            }
            finally
            {
                _isBusy = false;
                BtnTestRestore.IsEnabled = true;
            }
        }

        private async void BtnCleanup_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            var confirm = MessageBox.Show(
                "بک‌آپ‌های قدیمی بر اساس retention (۷ روزانه / ۴ هفتگی / ۳ ماهانه) پاک شوند؟",
                "پاک‌سازی", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            _isBusy = true;
            SetStatus("در حال پاک‌سازی...", "#F59E0B");
            BtnCleanup.IsEnabled = false;

            try
            {
                var r = await _client.CleanupAsync();
                if (r?.Success == true)
                {
                    SetStatus($"✅ {r.Deleted} بک‌آپ پاک شد (D={r.Daily} W={r.Weekly} M={r.Monthly})", "#10B981");
                    _isBusy = false;
                    await SafeRefreshAsync(false);
                }
                else
                {
                    SetStatus("⚠️ پاک‌سازی انجام نشد", "#F59E0B");
                }
            }
            catch (Exception ex)
            {
                SetStatus($"❌ خطا: {ex.Message}", "#EF4444");
            }
            finally
            {
                _isBusy = false;
                BtnCleanup.IsEnabled = true;
            }
        }

        private async void RowDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            // The row's button carries its BackupDto in Tag; clicks from anything else are
            // ignored.
            if (sender is not Button btn || btn.Tag is not BackupDto backup) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = backup.Filename,
                Filter = "Zip files (*.zip)|*.zip|All files (*.*)|*.*",
                Title = "ذخیره بک‌آپ",
                DefaultExt = ".zip"
            };
            if (dlg.ShowDialog() != true) return;

            _isBusy = true;
            SetStatus($"در حال دانلود {backup.Filename}...", "#F59E0B");
            try
            {
                var progress = new Progress<long>(p =>
                {
                    // Only reported values of 100 or less update the status as a percentage;
                    // larger values leave the message unchanged.
                    if (p <= 100)
                        SetStatus($"دانلود... {p}%", "#F59E0B");
                });
                await _client.DownloadAsync(backup.Id, dlg.FileName, progress);
                SetStatus($"✅ دانلود شد: {dlg.FileName}", "#10B981");
                MessageBox.Show($"فایل ذخیره شد:\n{dlg.FileName}", "دانلود موفق",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus($"❌ دانلود ناموفق: {ex.Message}", "#EF4444");
            }
            finally
            {
                _isBusy = false;
            }
        }

        private async void RowDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            if (sender is not Button btn || btn.Tag is not BackupDto backup) return;

            var confirm = MessageBox.Show(
                $"بک‌آپ حذف شود؟\n\n{backup.Filename}\n({backup.SizeDisplay})",
                "تایید حذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            _isBusy = true;
            try
            {
                var ok = await _client.DeleteAsync(backup.Id);
                SetStatus(ok ? $"✅ حذف شد: {backup.Filename}" : "❌ حذف ناموفق",
                    ok ? "#10B981" : "#EF4444");
                // The list is refreshed whether or not the delete succeeded, so the grid shows the
                // server's current state.
                _isBusy = false;
                await SafeRefreshAsync(false);
            }
            catch (Exception ex)
            {
                SetStatus($"❌ خطا: {ex.Message}", "#EF4444");
            }
            finally { _isBusy = false; }
        }
    }
}
