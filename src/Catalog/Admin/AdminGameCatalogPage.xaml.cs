/*
 * Lists the server's game catalogue in a grid and lets an admin add, edit and delete entries
 * through a GameCatalogAdminClient that this page builds with the given base URL and token. Every
 * path that can change the catalogue ends in LoadAsync: the refresh button, an edit dialog closed
 * with a true result, and a successful delete. The _isLoading flag makes overlapping triggers
 * harmless, for example the page becoming visible while a refresh is running.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.Catalog.Models;
using GalmeLin.APP.Catalog.Services;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Catalog.Admin
{
    /// <summary>
    /// The admin page of the server game catalogue: list, add and edit (GameCatalogEditDialog),
    /// delete. AdminWindow calls no load on it, so it loads itself each time it is shown.
    /// </summary>
    public partial class AdminGameCatalogPage : UserControl
    {
        private readonly GameCatalogAdminClient _client;
        private bool _isLoading;

        public AdminGameCatalogPage(string apiBaseUrl, string token)
        {
            InitializeComponent();
            _client = new GameCatalogAdminClient(apiBaseUrl);
            _client.SetToken(token);
            // NewValue is true each time the page becomes visible, so every return to it
            // refetches; becoming hidden does nothing.
            IsVisibleChanged += async (_, e) => { if ((bool)e.NewValue) await LoadAsync(); };
        }

        /// <summary>The client throws on network errors and timeouts; they are shown, not rethrown.</summary>
        private async Task LoadAsync()
        {
            // A call made while a load runs returns at once rather than queueing, so that refresh
            // is simply dropped.
            if (_isLoading) return;
            try
            {
                _isLoading = true;
                RefreshButton.IsEnabled = false;
                StatusText.Text = "در حال بارگذاری...";

                var doc = await _client.GetCatalogAsync();
                // A null document means the fetch failed. The grid and the empty-state text keep
                // whatever they showed before.
                if (doc == null)
                {
                    StatusText.Text = "دریافت کاتالوگ ناموفق بود.";
                    return;
                }

                GamesGrid.ItemsSource = doc.Games;
                // The empty-state text appears only for a catalogue with zero games.
                EmptyText.Visibility = doc.Games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                StatusText.Text = $"آخرین به‌روزرسانی: {DateTime.Now:HH:mm:ss} | {doc.Games.Count} بازی";
            }
            catch (Exception ex)
            {
                AppLogger.Error("AdminGameCatalogPage.LoadAsync failed.", "ADMIN", ex);
                StatusText.Text = "ارتباط با سرور برقرار نشد.";
            }
            finally
            {
                // Runs on every exit, including the early return for a null document and caught
                // exceptions, so the guard and the button are never left stuck.
                _isLoading = false;
                RefreshButton.IsEnabled = true;
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        private async void Add_Click(object sender, RoutedEventArgs e) => await EditAsync(null);

        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its entry in Tag. A button without a GameCatalogEntry tag
            // is ignored.
            if (sender is Button { Tag: GameCatalogEntry entry }) await EditAsync(entry);
        }

        private async Task EditAsync(GameCatalogEntry? entry)
        {
            // Add passes a null entry. The dialog gets this page's client, so its save uses the
            // same token. Owner ties the dialog to the window hosting this page.
            var dialog = new GameCatalogEditDialog(entry, _client) { Owner = Window.GetWindow(this) };
            // Only an explicit true result reloads; a false or null result from cancelling or
            // closing the dialog skips it.
            if (dialog.ShowDialog() == true) await LoadAsync();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: GameCatalogEntry entry }) return;
            if (MessageBox.Show($"بازی «{entry.DisplayName}» از کاتالوگ حذف شود؟", "تأیید حذف",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // A false return and an exception are reported differently: the first as a failed
                // delete, the second as no connection to the server.
                if (!await _client.DeleteAsync(entry.Id))
                {
                    MessageBox.Show("حذف ناموفق بود.", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"AdminGameCatalogPage delete '{entry.Id}' failed.", "ADMIN", ex);
                MessageBox.Show("ارتباط با سرور برقرار نشد.", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Reached only after a successful delete.
            await LoadAsync();
        }
    }
}
