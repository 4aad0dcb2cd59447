/*
 * Holds the main window's library and account actions: it searches folder trees for a game
 * executable and saves a repaired path, and it opens modal dialogs for adding, editing and
 * deleting games and for catalog, rooms, social, profile and support windows. It also runs the
 * logout and re-login sequence. Each dialog is owned by this window, and failures are logged
 * through AppLogger and shown in a right-to-left message box whose technical text passes through
 * TechnicalMessage, Isolate and Bidi. After a change to the game list, LoadGames runs and the
 * server status badge is refreshed without waiting. The button factories at the end set colors and
 * size, then ApplyRoundedTemplate and AddButtonHoverEffect add a rounded template, a press-scale
 * animation and background swaps, all using frozen brushes from Brush.
 */
using GalmeLin.APP.Catalog.Services;
using GalmeLin.APP.Catalog.Views;
using GalmeLin.APP.Models;
using GalmeLin.APP.Controls;
using GalmeLin.APP.Services;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Breadth-first search under root for a file named executableName. Returns the first full
        /// path found, or null when root is missing, nothing matches, a limit is hit or an
        /// unexpected exception occurs. Shallower folders are checked before deeper ones, so the
        /// match nearest root wins. Example with maxDepth 2: root (depth 0) and its children (depth
        /// 1) are checked and expanded, and grandchildren (depth 2) are checked but not expanded.
        /// </summary>
        private static string SearchDirectoryTree(string root, string executableName, int maxDepth, int maxVisitedDirectories)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    return null;
                }

                var queue = new Queue<(string Path, int Depth)>();
                // Case-insensitive, so two queued paths that differ only in letter case count as
                // one directory.
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                queue.Enqueue((root, 0));

                // The visited cap counts directories actually checked. With maxVisitedDirectories
                // 500, the search stops after 500 distinct folders even if the queue still holds
                // more.
                while (queue.Count > 0 && visited.Count < maxVisitedDirectories)
                {
                    var item = queue.Dequeue();
                    // A path that is already visited is dropped before any file check. This keeps
                    // duplicate queue entries from being checked twice.
                    if (!visited.Add(item.Path))
                    {
                        continue;
                    }

                    // A failure building or probing the candidate path only skips this folder's
                    // file check; the folder can still be expanded below.
                    try
                    {
                        var candidate = Path.Combine(item.Path, executableName);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                    catch
                    {
                    }

                    // Folders at the depth limit are checked for the file, but their children are
                    // not queued.
                    if (item.Depth >= maxDepth)
                    {
                        continue;
                    }

                    string[] subdirectories;
                    try
                    {
                        // An unreadable folder, for example one denied by permissions, is skipped,
                        // and the search goes on with the rest of the queue.
                        subdirectories = Directory.GetDirectories(item.Path);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var subdirectory in subdirectories)
                    {
                        // System and tooling folders are filtered before they are queued, so they
                        // never use up the visited budget.
                        if (ShouldSkipDiscoveryDirectory(subdirectory))
                        {
                            continue;
                        }

                        queue.Enqueue((subdirectory, item.Depth + 1));
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Decides by the last folder name, ignoring case, whether the tree search should leave a
        /// folder out. Blank names and any exception count as skip, so doubtful entries are never
        /// searched.
        /// </summary>
        private static bool ShouldSkipDiscoveryDirectory(string directory)
        {
            try
            {
                // Trailing separators are trimmed first, because GetFileName of a path ending in a
                // separator would return an empty name. With the trim, "D:\Games\" gives "Games".
                var name = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(name))
                {
                    return true;
                }

                var normalized = name.ToLowerInvariant();
                // The match is exact on the whole folder name, so "Windows" is skipped but
                // "WindowsApps" is not.
                return normalized switch
                {
                    "windows" or "winnt" or "system32" or "syswow64" or "recovery" or
                    "$recycle.bin" or "node_modules" or "system volume information" or ".git" => true,
                    _ => false
                };
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Adds the path only when it is non-blank and exists on disk at call time. Whether
        /// duplicates are kept depends on the collection passed in.
        /// </summary>
        private static void AddIfDirectoryExists(ICollection<string> roots, string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                roots.Add(path);
            }
        }

        /// <summary>
        /// Sets the executable and working directory on the game, then saves it. A failed save is
        /// turned into an InvalidOperationException carrying the manager's error text, so callers
        /// handle it in their normal catch block.
        /// </summary>
        private void ApplyRepairedGamePath(GameInfo game, string executablePath)
        {
            game.ExecutablePath = executablePath;
            // The working directory is the executable's folder. GetDirectoryName returns null for
            // a root path, and that case stores an empty string instead.
            game.WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty;

            if (!_gameManager.SaveGame(game, out var error))
            {
                throw new InvalidOperationException(error);
            }
        }

        /// <summary>
        /// Lets the user pick the executable by hand. On success the game is saved, the library
        /// reloaded and a confirmation shown; on failure the error is logged and shown, and the
        /// list is not reloaded.
        /// </summary>
        private void ManualRepairGamePath(GameInfo game)
        {
            // The dialog title includes the game name, the filter shows only .exe files, and
            // CheckFileExists makes the dialog reject a typed path that does not exist.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = $"فایل اجرایی «{game.Name}» را انتخاب کنید",
                Filter = "Executable files (*.exe)|*.exe",
                CheckFileExists = true,
                Multiselect = false
            };

            // ShowDialog returns a nullable bool, so both cancel (false) and null leave the game
            // unchanged.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                ApplyRepairedGamePath(game, dialog.FileName);
                LoadGames();

                MessageBox.Show(
                    Bidi("مسیر بازی با موفقیت اصلاح شد."),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                AppLogger.Error($"Manual game path repair failed. Game='{game.Name}'", "GAME", exception);

                MessageBox.Show(
                    Bidi("اصلاح مسیر ناموفق بود." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the add-game dialog with no game, which is its create mode.
        /// </summary>
        private void AddGameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new AddGameWindow { Owner = this };
                var result = window.ShowDialog();

                // Only an explicit true result, meaning the dialog saved, triggers the reload.
                // Cancel or close leaves the list as it is.
                if (result == true)
                {
                    LoadGames();
                    // The task is discarded because UpdateGlobalVpnStatusAsync catches and logs
                    // its own errors.
                    _ = UpdateGlobalVpnStatusAsync();
                }
            }
            catch (Exception exception)
            {
                AppLogger.Error("Add game window failed.", "UI", exception);

                MessageBox.Show(
                    Bidi("افزودن بازی با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as adding, but the dialog is given the existing game so it edits that entry.
        /// </summary>
        private void EditGame(GameInfo game)
        {
            try
            {
                var window = new AddGameWindow(game) { Owner = this };
                var result = window.ShowDialog();

                if (result == true)
                {
                    LoadGames();
                    _ = UpdateGlobalVpnStatusAsync();
                }
            }
            catch (Exception exception)
            {
                AppLogger.Error($"Edit game failed. Game='{game.Name}'", "UI", exception);

                MessageBox.Show(
                    Bidi("ویرایش بازی با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation, then removes the game from the library by Id. The message tells
        /// the user that game files on disk are kept. The game name and the English word are
        /// wrapped by Isolate so they don't reorder the surrounding right-to-left sentence.
        /// </summary>
        private void DeleteGame(GameInfo game)
        {
            var result = MessageBox.Show(
                Bidi("آیا مطمئن هستید که می‌خواهید بازی «" + Isolate(game.Name) + "» را از " + Isolate("Library") + " حذف کنید؟" + Environment.NewLine + Environment.NewLine +
                "فایل‌های بازی حذف نخواهند شد."),
                "حذف بازی",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // On failure the manager's error text is shown and the method returns before
            // LoadGames, so the list still shows the game.
            if (!_gameManager.DeleteGame(game.Id, out var error))
            {
                MessageBox.Show(
                    Bidi("حذف بازی ناموفق بود." + Environment.NewLine + Environment.NewLine + TechnicalMessage(error)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            LoadGames();
            _ = UpdateGlobalVpnStatusAsync();
        }

        private void OpenRoomsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The rooms window gets the game list as returned by the manager at the moment it
                // opens.
                var window = new GalmeLin.APP.RoomWindow(_gameManager.GetGames()) { Owner = this };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not open RoomWindow.", "ROOM", exception);
                MessageBox.Show(
                    Bidi("باز کردن اتاق‌های بازی با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A new catalog client is created each time the window opens, pointed at the endpoint
        /// ServerEndpointProvider.Pick returns for the given default.
        /// </summary>
        private void OpenGameCatalogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var catalogClient = new GameCatalogClient(ServerEndpointProvider.Pick("http://10.0.0.3:5050"));
                var window = new GameCatalogWindow(catalogClient) { Owner = this };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not open GameCatalogWindow.", "CATALOG", exception);
                MessageBox.Show(
                    Bidi("باز کردن کاتالوگ بازی‌ها با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OpenRecentPlayersButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new RecentPlayersWindow { Owner = this };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not open RecentPlayersWindow.", "SOCIAL", exception);
                MessageBox.Show(
                    Bidi("باز کردن بازیکنان اخیر با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OpenActivityFeedButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new ActivityFeedWindow { Owner = this };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not open ActivityFeedWindow.", "SOCIAL", exception);
                MessageBox.Show(
                    Bidi("باز کردن فعالیت‌های دوستان با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// "نظرات بازی‌ها" toolbar button → opens the catalog window.
        /// </summary>
        private void OpenGameReviewsButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds the same kind of client and window as the catalog button. The log category
            // and the error text are different.
            try
            {
                var catalogClient = new GameCatalogClient(ServerEndpointProvider.Pick("http://10.0.0.3:5050"));
                var window = new GalmeLin.APP.Catalog.Views.GameCatalogWindow(catalogClient) { Owner = this };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not open GameCatalogWindow (reviews).", "GAME", exception);
                MessageBox.Show(
                    Bidi("باز کردن نظرات بازی‌ها با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the profile only when the running App has a non-blank auth token. That token is
        /// passed to the window, and without it a warning is shown instead.
        /// </summary>
        private void ProfileButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;

                if (app == null || string.IsNullOrWhiteSpace(app.AuthToken))
                {
                    MessageBox.Show(
                        Bidi("نشست کاربر معتبر نیست. لطفاً دوباره وارد شوید."),
                        "کافه بازی ها",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                var window = new ProfileWindow(app.AuthToken) { Owner = this };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not open ProfileWindow.", "AUTH", exception);

                MessageBox.Show(
                    Bidi("باز کردن پروفایل با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same token check as the profile button, and the token is handed to the support window.
        /// </summary>
        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;

                if (app == null || string.IsNullOrWhiteSpace(app.AuthToken))
                {
                    MessageBox.Show(
                        Bidi("نشست کاربر معتبر نیست. لطفاً دوباره وارد شوید."),
                        "کافه بازی ها",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                var window = new SupportWindow(app.AuthToken) { Owner = this };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not open SupportWindow.", "SUPPORT", exception);

                MessageBox.Show(
                    Bidi("باز کردن پشتیبانی با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Async void because it is an event handler; its own try/catch is the only place errors
        /// from the awaited calls are caught. After confirmation it clears local permissions and
        /// asks App to log out on the server. It then hides this window and shows a login dialog. A
        /// successful new login refreshes role, admin icon, subscription, user name and presence; a
        /// cancelled login shuts the application down.
        /// </summary>
        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialogResult = MessageBox.Show(
                    Bidi("آیا می‌خواهید از حساب کاربری خود خارج شوید؟"),
                    "خروج از حساب",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (dialogResult != MessageBoxResult.Yes)
                {
                    return;
                }

                AppLogger.Info("User requested logout.", "AUTH");

                // Permissions are cleared before the server call, and a failure here is ignored so
                // logout still goes ahead.
                try
                {
                    PermissionManager.Instance.Clear();
                }
                catch
                {
                }

                var app = Application.Current as App;

                // If there is no App or the server logout fails, a warning is shown and the main
                // window stays visible. The permissions cleared above stay cleared.
                if (app == null || !await app.LogoutAsync())
                {
                    MessageBox.Show(
                        Bidi("ارتباط با سرور برای خروج ناموفق بود."),
                        "کافه بازی ها",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                AppLogger.Info("Local authentication cleared after logout.", "AUTH");

                // The main window is hidden, not closed, so the same instance can be shown again
                // after the user logs in.
                Hide();

                var loginWindow = new LoginWindow();
                var loginResult = loginWindow.ShowDialog();

                if (loginResult == true)
                {
                    // As at the first start: the role is read again from the server, and the admin
                    // button follows the new account's permissions.
                    await app.RefreshRoleAsync();
                    // The admin icon is refreshed only after RefreshRoleAsync finishes, so it
                    // reflects the role just read.
                    await RefreshAdminIconAsync();
                    // The new account's subscription replaces the old one's, as at start-up.
                    _ = GalmeLin.APP.Services.SubscriptionManager.RefreshAsync(true);
                    LoadCurrentUser();
                    Show();
                    Activate();
                    // The old heartbeat timer is stopped and disposed, and the timer and client
                    // fields are set to null before StartPresenceHeartbeat runs for the new
                    // account. Errors during teardown are ignored.
                    try
                    {
                        _presenceHeartbeat?.Stop();
                        _presenceHeartbeat?.Dispose();
                        _presenceHeartbeat = null;
                        _presenceClient = null;
                    }
                    catch
                    {
                    }

                    StartPresenceHeartbeat();
                }
                else
                {
                    // Closing or cancelling the login dialog after a logout ends the whole
                    // application.
                    Application.Current.Shutdown();
                }
            }
            catch (Exception exception)
            {
                AppLogger.Error("Logout operation failed.", "AUTH", exception);

                MessageBox.Show(
                    Bidi("خروج از حساب با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each click toggles the profile popup between open and closed.
        /// </summary>
        private void UserChipButton_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = !ProfilePopup.IsOpen;
        }

        /// <summary>
        /// The four profile menu items carry their action in Tag (set in InitializeComponent).
        /// </summary>
        private void ProfileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The popup is closed first so it doesn't stay open behind the modal window the chosen
            // action opens.
            ProfilePopup.IsOpen = false;
            try
            {
                // A Tag that is missing, not a string or not one of the four values matches no
                // case, and nothing happens.
                switch ((sender as FrameworkElement)?.Tag as string)
                {
                    case "Subscription":
                        new PremiumPopup { Owner = this }.ShowDialog();
                        break;
                    case "Profile":
                        ProfileButton_Click(sender, e);
                        break;
                    case "RedeemKey":
                        new RedeemKeyWindow { Owner = this }.ShowDialog();
                        break;
                    case "Logout":
                        // LogoutButton_Click is async void and catches its own errors, so this
                        // catch only sees failures from its synchronous start.
                        LogoutButton_Click(sender, e);
                        break;
                }
            }
            catch (Exception exception)
            {
                AppLogger.Error("Profile menu action failed.", "UI", exception);

                MessageBox.Show(
                    Bidi("باز کردن این بخش با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void UserSearchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new UserSearchWindow { Owner = this };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not open UserSearchWindow.", "AUTH", exception);

                MessageBox.Show(
                    Bidi("باز کردن جستجوی بازیکن با خطا مواجه شد." + Environment.NewLine + Environment.NewLine + TechnicalMessage(exception.Message)),
                    "کافه بازی ها",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the current username, or a default label when there is no App or the name is
        /// blank.
        /// </summary>
        private void LoadCurrentUser()
        {
            var app = Application.Current as App;

            if (app == null)
            {
                CurrentUsernameText.Text = "کاربر";
                return;
            }

            CurrentUsernameText.Text = string.IsNullOrWhiteSpace(app.CurrentUsername)
                ? "کاربر"
                : app.CurrentUsername;
        }

        /// <summary>
        /// Refreshes the server status badge if it exists. Exceptions are logged as warnings and
        /// never rethrown, which lets callers discard the returned task.
        /// </summary>
        private async Task UpdateGlobalVpnStatusAsync()
        {
            try
            {
                if (MainVpnBadge != null)
                {
                    await MainVpnBadge.RefreshAsync();
                }
            }
            catch (Exception exception)
            {
                AppLogger.Warning(
                    $"GalmeLin server status update failed: {exception.Message}",
                    "VPN");
            }
        }

        /// <summary>
        /// Puts a right-to-left mark (U+200F) at both ends so the message box lays out the Persian
        /// text right to left, even when it starts or ends with Latin text or digits.
        /// </summary>
        private static string Bidi(string text)
        {
            return "\u200F" + text + "\u200F";
        }

        /// <summary>
        /// Wraps text in a first-strong isolate (U+2068) and a pop directional isolate (U+2069).
        /// Its direction is then taken from its own first strong character without reordering the
        /// text around it. Null becomes an empty isolated span.
        /// </summary>
        private static string Isolate(string text)
        {
            return "\u2068" + (text ?? string.Empty) + "\u2069";
        }

        /// <summary>
        /// Trims the text and makes sure it ends with sentence punctuation. Blank input becomes
        /// ".". For example, "Access denied" becomes "Access denied.", and "Done!" is returned
        /// unchanged.
        /// </summary>
        private static string EnsurePeriod(string text)
        {
            var value = (text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(value))
            {
                return ".";
            }

            var last = value[^1];

            // Latin and Arabic question marks, the ellipsis character and the exclamation mark all
            // count as an ending, so no period is added after them.
            if (last == '.' || last == '?' || last == '؟' || last == '…' || last == '!')
            {
                return value;
            }

            return value + ".";
        }

        /// <summary>
        /// Formats an error text for a message box. Each non-blank line is given ending punctuation
        /// by EnsurePeriod and wrapped by Isolate, so English errors stay readable inside
        /// right-to-left text. Blank input gives an isolated ".".
        /// </summary>
        private static string TechnicalMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Isolate(".");
            }

            // CRLF is changed to LF before splitting, so Windows line endings don't leave a stray
            // carriage return on each line.
            var lines = text
                .Replace("\r\n", "\n")
                .Split('\n');

            // Blank lines become empty strings instead of being dropped, which keeps paragraph
            // breaks. For example, "Line one\r\n\r\nLine two?" gives three lines: isolated "Line
            // one.", an empty line, and isolated "Line two?".
            return string.Join(
                Environment.NewLine,
                lines.Select(line => string.IsNullOrWhiteSpace(line)
                    ? string.Empty
                    : Isolate(EnsurePeriod(line))));
        }

        /// <summary>
        /// Creates a blue filled button with rounded corners of radius 10 and blue hover and press
        /// shades.
        /// </summary>
        private static Button CreatePrimaryButton(string content, double width, double height)
        {
            var button = new Button
            {
                Content = content,
                Height = height,
                Background = Brush("#2563EB"),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            // A width of zero or less leaves Width unset, so the button sizes to its content or
            // layout.
            if (width > 0)
            {
                button.Width = width;
            }

            ApplyRoundedTemplate(button, 10);
            AddButtonHoverEffect(button, "#2563EB", "#3B82F6", "#1D4ED8");

            return button;
        }

        /// <summary>
        /// Creates a dark outlined button. Unlike the primary button, Width is always set from the
        /// argument.
        /// </summary>
        private static Button CreateSecondaryButton(string content, double width, double height)
        {
            var button = new Button
            {
                Content = content,
                Width = width,
                Height = height,
                Background = Brush("#0B1220"),
                Foreground = Brush("#CBD5E1"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            ApplyRoundedTemplate(button, 10);
            AddButtonHoverEffect(button, "#0B1220", "#172033", "#0F172A");

            return button;
        }

        /// <summary>
        /// Creates a compact outlined button, 31 high with corner radius 8. It has no width set, so
        /// it sizes to its content.
        /// </summary>
        private static Button CreateSmallButton(string content)
        {
            var button = new Button
            {
                Content = content,
                Height = 31,
                Background = Brush("#111827"),
                Foreground = Brush("#CBD5E1"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                FontSize = 10,
                Cursor = Cursors.Hand
            };

            ApplyRoundedTemplate(button, 8);
            AddButtonHoverEffect(button, "#111827", "#172033", "#0F172A");

            return button;
        }

        /// <summary>
        /// Same size and shape as the small button, but with red-toned colors and hover shades.
        /// </summary>
        private static Button CreateDangerButton(string content)
        {
            var button = new Button
            {
                Content = content,
                Height = 31,
                Background = Brush("#1A1014"),
                Foreground = Brush("#FCA5A5"),
                BorderBrush = Brush("#3F1D26"),
                BorderThickness = new Thickness(1),
                FontSize = 10,
                Cursor = Cursors.Hand
            };

            ApplyRoundedTemplate(button, 8);
            AddButtonHoverEffect(button, "#1A1014", "#32131A", "#240E14");

            return button;
        }

        /// <summary>
        /// Replaces the button's default template with a single rounded Border holding a centered
        /// ContentPresenter. It also adds a press animation that shrinks the button a little and
        /// springs it back.
        /// </summary>
        private static void ApplyRoundedTemplate(Button button, double radius)
        {
            var template = new ControlTemplate(typeof(Button));

            var border = new FrameworkElementFactory(typeof(Border));

            // Background, border brush and thickness are template-bound to the button. Because of
            // this, the background changes made by AddButtonHoverEffect show up. The corner radius
            // is fixed when the template is built.
            border.SetValue(
                Border.BackgroundProperty,
                new TemplateBindingExtension(Button.BackgroundProperty));

            border.SetValue(
                Border.BorderBrushProperty,
                new TemplateBindingExtension(Button.BorderBrushProperty));

            border.SetValue(
                Border.BorderThicknessProperty,
                new TemplateBindingExtension(Button.BorderThicknessProperty));

            border.SetValue(
                Border.CornerRadiusProperty,
                new CornerRadius(radius));

            // The presenter is centered in both directions; the template binds no Padding or
            // content alignment from the button.
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));

            contentPresenter.SetValue(
                HorizontalAlignmentProperty,
                HorizontalAlignment.Center);

            contentPresenter.SetValue(
                VerticalAlignmentProperty,
                VerticalAlignment.Center);

            border.AppendChild(contentPresenter);

            template.VisualTree = border;
            button.Template = template;

            // One ScaleTransform instance is shared by the three handlers below. The origin of
            // 0.5, 0.5 makes the button shrink toward its center.
            var scale = new ScaleTransform(1, 1);
            button.RenderTransform = scale;
            button.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            // Pressing scales both axes to 0.97 over 80 ms. Each BeginAnimation replaces any
            // running animation on that property, so quick repeated clicks don't stack.
            button.PreviewMouseDown += (_, _) =>
            {
                var animation = new DoubleAnimation(
                    0.97,
                    TimeSpan.FromMilliseconds(80));

                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            };

            // Releasing returns to full size over 120 ms with an ease-out curve.
            button.PreviewMouseUp += (_, _) =>
            {
                var animation = new DoubleAnimation(
                    1,
                    TimeSpan.FromMilliseconds(120))
                {
                    EasingFunction = new CubicEase
                    {
                        EasingMode = EasingMode.EaseOut
                    }
                };

                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            };

            // Leaving the button also resets the scale. Without this, pressing and then dragging
            // off before release would leave it shrunk.
            button.MouseLeave += (_, _) =>
            {
                var animation = new DoubleAnimation(
                    1,
                    TimeSpan.FromMilliseconds(120));

                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            };
        }

        /// <summary>
        /// Swaps the background between the normal, hover and pressed colors as the mouse moves and
        /// clicks. Every swap builds a new frozen brush through Brush.
        /// </summary>
        private static void AddButtonHoverEffect(Button button, string normal, string hover, string pressed)
        {
            button.MouseEnter += (_, _) =>
            {
                button.Background = Brush(hover);
            };

            button.MouseLeave += (_, _) =>
            {
                button.Background = Brush(normal);
            };

            button.PreviewMouseDown += (_, _) =>
            {
                button.Background = Brush(pressed);
            };

            // On release the background returns to the hover color while the pointer is still over
            // the button, and to the normal color otherwise.
            button.PreviewMouseUp += (_, _) =>
            {
                button.Background = button.IsMouseOver
                    ? Brush(hover)
                    : Brush(normal);
            };
        }

        /// <summary>
        /// Parses a color string such as "#2563EB" with ColorConverter; a string it can't parse
        /// throws. The brush is frozen, so it can't be changed later and can be used from any
        /// thread.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));

            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Parses a color string the same way as Brush, but returns the Color itself without a
        /// brush.
        /// </summary>
        private static Color CreateColor(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
    }
}
