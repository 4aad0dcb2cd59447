/*
 * Shows one game's details and lets the user pick what happens to it next. Once the window loads,
 * it resolves the executable path through GameManager and fills in the text, the cover, the file
 * facts and a status card that depends on whether that file exists. The Start, Edit and Delete
 * buttons do not act on the game themselves: each sets its flag and closes, and the caller reads
 * the flag afterward. Repair is the one action done here: it saves a newly chosen executable and
 * refills the view. Each handler resolves the path again rather than caching it, so a repair is
 * seen by later clicks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Catalog.Views
{
    public partial class GameDetailsWindow : Window
    {
        private readonly GameInfo _game;
        private readonly GameManager _gameManager;

        /// <summary>
        /// These flags start false and each handler sets at most one. Closing through CloseButton
        /// or the window frame leaves all three false.
        /// </summary>
        public bool StartRequested { get; private set; }
        public bool EditRequested { get; private set; }
        public bool DeleteRequested { get; private set; }

        public GameDetailsWindow(GameInfo game, GameManager gameManager)
        {
            InitializeComponent();
            _game = game;
            _gameManager = gameManager;
            // Filling waits until the window is shown. RepairPathButton_Click calls FillInfo again
            // after a successful save.
            Loaded += (_, _) => FillInfo();
        }

        private void FillInfo()
        {
            // Any exception is logged, and the fields not yet reached keep whatever they had
            // before.
            try
            {
                GameNameText.Text = string.IsNullOrWhiteSpace(_game.Name) ? "بازی بدون نام" : _game.Name;
                GameDescriptionText.Text = string.IsNullOrWhiteSpace(_game.Description)
                    ? "بازی LAN کافه‌بازی" : _game.Description;

                // Cover image next to the executable, else a gradient placeholder.
                ImageSource? cover = LoadCover();
                if (cover != null)
                {
                    CoverImage.Source = cover;
                }
                else
                {
                    CoverImageBorder.Background = new LinearGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#1E3A8A"),
                        (Color)ColorConverter.ConvertFromString("#0F172A"), 135);
                }

                string resolved = _gameManager.ResolveExecutablePath(_game);
                // exeOk needs a non-blank path that names an existing file. It drives both the
                // file-facts block and the status card.
                bool exeOk = !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved);

                ExecutablePathText.Text = string.IsNullOrWhiteSpace(resolved) ? "تنظیم نشده" : resolved;

                if (exeOk)
                {
                    try
                    {
                        var info = FileVersionInfo.GetVersionInfo(resolved);
                        // The ?? falls back to FileVersion only when ProductVersion is null. A
                        // blank ProductVersion trims to an empty string, so the unknown label is
                        // shown instead.
                        string? version = info.ProductVersion?.Trim() ?? info.FileVersion?.Trim();
                        VersionValueText.Text = string.IsNullOrWhiteSpace(version) ? "نامشخص" : version;
                    }
                    catch { VersionValueText.Text = "نامشخص"; }

                    try
                    {
                        var fi = new FileInfo(resolved);
                        // 1048576 is 1024 × 1024. For example, 3,221,225,472 bytes is 3072 MB,
                        // which is at least 1024 and shows as "3.00 GB", while 524,288,000 bytes
                        // shows as "500.0 MB".
                        double mb = fi.Length / 1048576.0;
                        SizeValueText.Text = mb >= 1024 ? $"{mb / 1024:0.00} GB" : $"{mb:0.0} MB";
                        // The "last played" value is the file's last access time. In this custom
                        // format, "/" is replaced by the current culture's date separator.
                        LastPlayedText.Text = fi.LastAccessTime.ToString("yyyy/MM/dd");
                    }
                    catch { SizeValueText.Text = "—"; LastPlayedText.Text = "—"; }
                }
                else
                {
                    VersionValueText.Text = "—";
                    SizeValueText.Text = "—";
                    LastPlayedText.Text = "—";
                }

                // Status card + action row.
                if (exeOk)
                {
                    StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                    StatusText.Text = "آماده اجرا";
                    StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6EE7B7"));
                    RepairPathButton.Visibility = Visibility.Collapsed;
                    PlayButton.IsEnabled = true;
                    PlayButton.Content = "▶  شروع بازی";
                }
                else
                {
                    // In the broken case IsEnabled is left as it was, and PlayButton_Click sends
                    // the click to the repair dialog.
                    StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                    StatusText.Text = "نیاز به اصلاح مسیر";
                    StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5"));
                    RepairPathButton.Visibility = Visibility.Visible;
                    PlayButton.Content = "اصلاح مسیر";
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("FillInfo failed in GameDetailsWindow.", "UI", ex);
            }
        }

        /// <summary>
        /// LoadCover looks in the executable's folder and tries the names in a fixed order; the
        /// first file that exists wins. Any failure, including a bad image, returns null, and the
        /// caller then uses the gradient placeholder.
        /// </summary>
        private ImageSource? LoadCover()
        {
            try
            {
                string resolved = _gameManager.ResolveExecutablePath(_game);
                string? dir = !string.IsNullOrWhiteSpace(resolved)
                    ? Path.GetDirectoryName(resolved)
                    : null;

                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    // Windows file names are case-insensitive, so the capitalized entries match
                    // the same files as the lowercase ones.
                    string[] candidates = { "cover.jpg", "cover.jpeg", "cover.png", "Cover.jpg", "Cover.png",
                                            "poster.jpg", "poster.png", "banner.jpg", "banner.png" };
                    foreach (string name in candidates)
                    {
                        string p = Path.Combine(dir, name);
                        if (File.Exists(p))
                        {
                            var bmp = new System.Windows.Media.Imaging.BitmapImage();
                            bmp.BeginInit();
                            bmp.UriSource = new Uri(p, UriKind.Absolute);
                            // OnLoad reads the whole file at EndInit, so the file is not held open
                            // afterward. Freeze makes the bitmap immutable.
                            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            // Only the width is set, so the image decodes at 920 pixels wide with
                            // its aspect ratio kept, which limits memory use for large posters.
                            bmp.DecodePixelWidth = 920;
                            bmp.EndInit();
                            bmp.Freeze();
                            return bmp;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            string resolved = _gameManager.ResolveExecutablePath(_game);
            // The path is checked again at click time because the file may have moved or been
            // deleted since the window loaded.
            bool broken = string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved);

            if (broken)
            {
                // A broken path opens the repair dialog instead of closing, and StartRequested
                // stays false.
                RepairPathButton_Click(sender, e);
                return;
            }

            StartRequested = true;
            Close();
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            EditRequested = true;
            Close();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteRequested = true;
            Close();
        }

        private void RepairPathButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "فایل اجرایی «" + _game.Name + "» را انتخاب کنید",
                Filter = "Executable files (*.exe)|*.exe",
                CheckFileExists = true,
                Multiselect = false
            };
            // If the dialog is cancelled, the game is left unchanged.
            if (dialog.ShowDialog() != true) return;

            try
            {
                _game.ExecutablePath = dialog.FileName;
                // The working directory becomes the chosen executable's folder, or an empty string
                // if none can be derived.
                _game.WorkingDirectory = Path.GetDirectoryName(dialog.FileName) ?? "";
                if (!_gameManager.SaveGame(_game, out string error))
                {
                    MessageBox.Show("ذخیره‌سازی ناموفق: " + error, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Refilling the view updates the status card, the play label and the file facts
                // for the new path.
                FillInfo();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطا: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string resolved = _gameManager.ResolveExecutablePath(_game);
                string? dir = !string.IsNullOrWhiteSpace(resolved)
                    ? Path.GetDirectoryName(resolved)
                    : null;
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    // The folder is wrapped in quotes so that a path with spaces reaches
                    // explorer.exe as one argument.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + dir + "\"",
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("پوشه‌ی بازی پیدا نشد.", "کافه‌بازی",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // A launch failure is only logged; the user sees no message.
                AppLogger.Warning("Open folder failed: " + ex.Message, "UI");
            }
        }
    }
}
