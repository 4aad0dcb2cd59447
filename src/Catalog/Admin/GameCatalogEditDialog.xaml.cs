/*
 * Creates or edits a game catalog entry, along with an optional cover image. The constructor fills
 * the controls from an existing entry and starts a background download of its cover for preview.
 * The cover buttons only record a pending upload or delete in fields; Save_Click sends the entry
 * through UpsertAsync first, then applies that pending cover change to the id the server returns,
 * and closes with DialogResult true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GalmeLin.APP.Catalog.Models;
using GalmeLin.APP.Catalog.Services;
using Microsoft.Win32;

namespace GalmeLin.APP.Catalog.Admin
{
    public partial class GameCatalogEditDialog : Window
    {
        /// <summary>
        /// Null means a new entry is being created; its Id is then sent as an empty string.
        /// </summary>
        private readonly GameCatalogEntry? _existing;
        private readonly GameCatalogAdminClient _client;
        /// <summary>
        /// The cover bytes and file path are set together by SelectCover_Click and held until save;
        /// DeleteCover_Click clears both.
        /// </summary>
        private byte[]? _pendingCoverBytes;
        private string? _pendingCoverFileName;
        /// <summary>
        /// True only when a cover already saved on the server should be removed at save; picking a
        /// new file resets it.
        /// </summary>
        private bool _deleteCoverRequested;
        /// <summary>
        /// Set only when the existing entry has a CoverUrl. This lets a delete tell removing a
        /// saved cover apart from discarding a file picked in this session.
        /// </summary>
        private bool _hasExistingCover;

        /// <summary>
        /// 2 MiB, which is 2,097,152 bytes, checked against the file length before the file is
        /// read.
        /// </summary>
        private const int MaxCoverBytes = 2 * 1024 * 1024;

        public GameCatalogEditDialog(GameCatalogEntry? existing, GameCatalogAdminClient client)
        {
            InitializeComponent();
            _existing = existing;
            _client = client;

            if (existing != null)
            {
                TitleText.Text = "ویرایش: " + existing.Name;
                NameBox.Text = existing.Name;
                NameFaBox.Text = existing.NameFa ?? "";
                // The genre is matched by exact equality with the item's Content. If nothing
                // matches, no item is selected, and saving then writes a null Genre.
                GenreBox.SelectedItem = GenreBox.Items
                    .OfType<ComboBoxItem>()
                    .FirstOrDefault(i => (string?)i.Content == existing.Genre);
                GenreFaBox.Text = existing.GenreFa ?? "";
                // A year of 0 or less shows as empty, and an empty box saves back as 0.
                YearBox.Text = existing.Year > 0 ? existing.Year.ToString() : "";
                PlayersBox.Text = existing.Players ?? "";
                PublisherBox.Text = existing.Publisher ?? "";
                DownloadUrlBox.Text = existing.DownloadUrl ?? "";
                DescriptionBox.Text = existing.Description ?? "";
                NotesBox.Text = existing.Notes ?? "";
                SortOrderBox.Text = existing.SortOrder.ToString();
                PptpBox.IsChecked = existing.VpnSupport.Pptp;
                OpenVpnBox.IsChecked = existing.VpnSupport.OpenVpn;
                FeaturedBox.IsChecked = existing.Featured;

                if (!string.IsNullOrWhiteSpace(existing.CoverUrl))
                {
                    _hasExistingCover = true;
                    DeleteCoverButton.Visibility = Visibility.Visible;
                    CoverHint.Text = "عکس موجود است";
                    // Fire-and-forget: the constructor does not wait for it, and
                    // LoadExistingCoverAsync catches all exceptions so none go unobserved.
                    _ = LoadExistingCoverAsync(existing.CoverUrl!);
                }
                else
                {
                    CoverHint.Text = "بدون عکس — از پلیس‌هولدر استفاده می‌شود";
                }
            }
            else
            {
                SortOrderBox.Text = "0";
                CoverHint.Text = "بدون عکس — از پلیس‌هولدر استفاده می‌شود";
            }
        }

        private async Task LoadExistingCoverAsync(string coverUrl)
        {
            try
            {
                var bytes = await _client.DownloadCoverAsync(coverUrl);
                // A null or empty download leaves the placeholder icon showing.
                if (bytes != null && bytes.Length > 0)
                    SetPreview(bytes);
            }
            catch { /* ignore */ }
        }

        private void SetPreview(byte[] bytes)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(bytes);
                // OnLoad decodes the whole stream during EndInit, so the image no longer needs the
                // stream afterwards. Freeze makes it read-only.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                CoverPreviewImage.Source = image;
                CoverPlaceholderIcon.Visibility = Visibility.Collapsed;
            }
            catch { /* ignore */ }
        }

        private void ClearPreview()
        {
            CoverPreviewImage.Source = null;
            CoverPlaceholderIcon.Visibility = Visibility.Visible;
        }

        private void SelectCover_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "انتخاب عکس بازی",
                Filter = "Images (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() != true) return;

            var fi = new FileInfo(dialog.FileName);
            // Oversized files are rejected before reading, so a 3 MB pick leaves any earlier
            // pending cover untouched.
            if (fi.Length > MaxCoverBytes)
            {
                MessageBox.Show("حداکثر ۲ مگابایت", "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                _pendingCoverBytes = File.ReadAllBytes(dialog.FileName);
                _pendingCoverFileName = dialog.FileName;
                // Choosing a file cancels an earlier delete request, because the upload replaces
                // the cover instead.
                _deleteCoverRequested = false;
                SetPreview(_pendingCoverBytes);
                DeleteCoverButton.Visibility = Visibility.Visible;
                // Integer division, so 1,536,000 bytes shows as 1500 KB.
                CoverHint.Text = $"عکس جدید انتخاب شد ({fi.Length / 1024} KB)";
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطا در خواندن فایل: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteCover_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("حذف عکس این بازی؟", "تایید", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _pendingCoverBytes = null;
            _pendingCoverFileName = null;
            // When there was no saved cover, this only discards the picked file, and no server
            // call is made at save.
            _deleteCoverRequested = _hasExistingCover;
            ClearPreview();
            DeleteCoverButton.Visibility = Visibility.Collapsed;
            CoverHint.Text = "حذف خواهد شد";
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                MessageBox.Show("نام بازی اجباری است", "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Blank text fields become null. TestedOn and CoverUrl are copied from the existing
            // entry unchanged, because cover changes go through separate calls after the upsert.
            var entry = new GameCatalogEntry
            {
                Id = _existing?.Id ?? "",
                Name = NameBox.Text.Trim(),
                NameFa = string.IsNullOrWhiteSpace(NameFaBox.Text) ? null : NameFaBox.Text.Trim(),
                Genre = (GenreBox.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                GenreFa = string.IsNullOrWhiteSpace(GenreFaBox.Text) ? null : GenreFaBox.Text.Trim(),
                Year = int.TryParse(YearBox.Text, out var y) ? y : 0,
                Players = string.IsNullOrWhiteSpace(PlayersBox.Text) ? null : PlayersBox.Text.Trim(),
                Publisher = string.IsNullOrWhiteSpace(PublisherBox.Text) ? null : PublisherBox.Text.Trim(),
                DownloadUrl = string.IsNullOrWhiteSpace(DownloadUrlBox.Text) ? null : DownloadUrlBox.Text.Trim(),
                Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim(),
                Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                SortOrder = int.TryParse(SortOrderBox.Text, out var so) ? so : 0,
                VpnSupport = new VpnSupport { Pptp = PptpBox.IsChecked == true, OpenVpn = OpenVpnBox.IsChecked == true },
                Featured = FeaturedBox.IsChecked == true,
                TestedOn = _existing?.TestedOn,
                CoverUrl = _existing?.CoverUrl
            };

            var saved = await _client.UpsertAsync(entry);
            // A null result keeps the dialog open with all edits and pending cover changes intact.
            if (saved == null)
            {
                MessageBox.Show("ذخیره ناموفق", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // For a new entry, entry.Id is empty, so the server-assigned saved.Id is needed before
            // a cover can be uploaded.
            var targetId = !string.IsNullOrWhiteSpace(saved.Id) ? saved.Id : entry.Id;

            // Upload and delete cannot both be pending, since selecting a file clears the delete
            // flag and deleting clears the bytes.
            if (_pendingCoverBytes != null && !string.IsNullOrWhiteSpace(_pendingCoverFileName))
            {
                var ok = await _client.UploadCoverAsync(targetId!, _pendingCoverBytes, _pendingCoverFileName);
                // A failed upload only warns; the entry is already saved, and the dialog still
                // closes with true.
                if (!ok)
                    MessageBox.Show("بازی ذخیره شد ولی آپلود عکس ناموفق بود.", "هشدار", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (_deleteCoverRequested)
            {
                await _client.DeleteCoverAsync(targetId!);
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling sends nothing, so pending cover changes are dropped.
            DialogResult = false;
            Close();
        }
    }
}
