/*
 * A dialog for adding a new game entry or editing an existing one, which hands the result to
 * GameManager.SaveGame. Passing a GameInfo to the constructor selects edit mode. Its name,
 * description and path then prefill the fields, and its id, icon path, arguments and connection
 * settings are reused on save, with defaults where they are blank. Browsing for an executable
 * fills the name from the file's version resources, but fills the description only when that box
 * is empty. Save_Click normalizes and checks the path, fills a blank name or description from
 * metadata or a default, and builds the GameInfo. It closes with DialogResult true only when the
 * save succeeds.
 */
using System;
using System.IO;
using System.Text;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using Microsoft.Win32;

namespace GalmeLin.APP
{
    public partial class AddGameWindow
    {
        /// <summary>
        /// Used when neither the user nor the executable's version resources provide a description.
        /// </summary>
        private const string DefaultDescription = "بازی نصب شده در کافه\u200Cبازی";

        private readonly GameManager _gameManager;
        /// <summary>
        /// Null in add mode; in edit mode it provides the id and the fields that this dialog does
        /// not show.
        /// </summary>
        private readonly GameInfo? _editingGame;

        public AddGameWindow(GameInfo? game = null)
        {
            InitializeComponent();

            _gameManager = new GameManager();
            _editingGame = game;

            if (game != null)
            {
                Title = "ویرایش بازی";
                WindowTitleText.Text = "ویرایش بازی";

                GameNameTextBox.Text = game.Name?.Trim() ?? string.Empty;
                DescriptionTextBox.Text = game.Description?.Trim() ?? string.Empty;
                ExecutablePathTextBox.Text =
                    ResolveExecutablePathForUi(game.ExecutablePath);
            }
        }

        private void BrowseExecutable_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "فایل اجرایی بازی را انتخاب کنید",
                Filter = "Executable files (*.exe)|*.exe",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The chosen file is turned into a full path before it is shown, the same form that
            // Save_Click will store.
            var executablePath = NormalizeExecutablePathForSave(dialog.FileName);

            ExecutablePathTextBox.Text = executablePath;

            var detectedName = DetectGameName(executablePath);

            if (!string.IsNullOrWhiteSpace(detectedName))
            {
                // A detected name replaces whatever the user typed, while the description below is
                // filled only if its box is blank.
                GameNameTextBox.Text = detectedName;
            }

            if (string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
            {
                var detectedDescription = DetectGameDescription(executablePath);

                if (!string.IsNullOrWhiteSpace(detectedDescription))
                {
                    DescriptionTextBox.Text = detectedDescription;
                }
            }
        }
        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The box may have been edited by hand, so it is normalized again; a path that cannot
            // be parsed becomes empty and is reported as no file chosen.
            var executablePath =
                NormalizeExecutablePathForSave(ExecutablePathTextBox.Text);

            if (string.IsNullOrWhiteSpace(executablePath))
            {
                ShowError("فایل اجرایی بازی را انتخاب کنید.");
                return;
            }

            if (!File.Exists(executablePath))
            {
                ShowError("فایل اجرایی انتخاب\u200Cشده پیدا نشد.");
                return;
            }

            var gameName = NormalizeMetadataText(GameNameTextBox.Text);

            if (string.IsNullOrWhiteSpace(gameName))
            {
                // Version resources come first, then the bare file name; DetectGameName already
                // ends with the file name, so the second fallback matters only when that call
                // returned blank.
                gameName = DetectGameName(executablePath);

                if (string.IsNullOrWhiteSpace(gameName))
                {
                    gameName = Path.GetFileNameWithoutExtension(executablePath);
                }
            }

            if (string.IsNullOrWhiteSpace(gameName))
            {
                ShowError("نام بازی قابل تشخیص نیست.");
                return;
            }

            var description = NormalizeMetadataText(DescriptionTextBox.Text);

            if (string.IsNullOrWhiteSpace(description))
            {
                description = DetectGameDescription(executablePath);
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                description = DefaultDescription;
            }

            // The executable's own folder is stored as the working directory, replacing any value
            // the edited game had.
            var workingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty;

            if (string.IsNullOrWhiteSpace(workingDirectory) ||
                !Directory.Exists(workingDirectory))
            {
                ShowError("پوشه اجرای بازی پیدا نشد.");
                return;
            }

            var iconPath =
                NormalizeOptionalPathForSave(_editingGame?.IconPath);

            var arguments =
                _editingGame?.Arguments?.Trim() ?? string.Empty;

            // Connection settings that are blank or missing on the edited game, and all of them in
            // add mode, fall back to fixed defaults; values that are set are only trimmed.
            var vpnConnectionName =
                string.IsNullOrWhiteSpace(_editingGame?.VpnConnectionName)
                    ? "GalmeLin-OpenVPN"
                    : _editingGame.VpnConnectionName.Trim();

            var vpnServerAddress =
                string.IsNullOrWhiteSpace(_editingGame?.VpnServerAddress)
                    ? "203.0.113.41"
                    : _editingGame.VpnServerAddress.Trim();

            var vpnProtocol =
                string.IsNullOrWhiteSpace(_editingGame?.VpnProtocol)
                    ? "OpenVPN"
                    : _editingGame.VpnProtocol.Trim();

            var game = new GameInfo
            {
                Id = _editingGame?.Id?.Trim() ?? CreateGameId(gameName),
                Name = gameName,
                Description = description,
                ExecutablePath = executablePath,
                WorkingDirectory = workingDirectory,
                Arguments = arguments,
                IconPath = iconPath,
                VpnConnectionName = vpnConnectionName,
                VpnServerAddress = vpnServerAddress,
                VpnProtocol = vpnProtocol
            };

            // A failed save is reported through the return value and the out message, which is
            // shown as a warning while the dialog stays open.
            var saved = _gameManager.SaveGame(game, out var message);

            if (!saved)
            {
                ShowError(message);
                return;
            }

            System.Windows.MessageBox.Show(
                _editingGame == null
                    ? "بازی با موفقیت اضافه شد."
                    : "اطلاعات بازی با موفقیت ویرایش شد.",
                "کافه\u200Cبازی",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            // Tells the caller of ShowDialog that a game was saved; Cancel_Click sets false
            // instead.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// For display only: a path that Path.GetFullPath rejects is still shown, trimmed and
        /// unquoted, rather than blanked, so the user can see it and correct it.
        /// </summary>
        private static string ResolveExecutablePathForUi(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                var cleaned = path.Trim().Trim('"');

                return Path.GetFullPath(cleaned);
            }
            catch
            {
                return path.Trim().Trim('"');
            }
        }

        /// <summary>
        /// Unlike the display variant, an invalid path becomes empty here, and Save_Click treats
        /// that as no file chosen. Relative input is resolved against the current directory.
        /// </summary>
        private static string NormalizeExecutablePathForSave(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path.Trim().Trim('"'));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The optional icon path follows the same rules, so a blank or invalid value is stored as
        /// empty.
        /// </summary>
        private static string NormalizeOptionalPathForSave(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path.Trim().Trim('"'));
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string NormalizeMetadataText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var clean = value.Trim();

            // Runs of spaces are halved on each pass until none remain: four spaces become two,
            // then one. Only the space character is affected, so tabs and other whitespace inside
            // the text stay.
            while (clean.Contains("  ", StringComparison.Ordinal))
            {
                clean = clean.Replace("  ", " ", StringComparison.Ordinal);
            }

            return clean;
        }

        private static string DetectGameName(string executablePath)
        {
            try
            {
                // ProductName is preferred over FileDescription; if both are blank, or reading the
                // resources throws, the file name without its extension is used.
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(executablePath);

                if (!string.IsNullOrWhiteSpace(info.ProductName))
                {
                    return NormalizeMetadataText(info.ProductName);
                }

                if (!string.IsNullOrWhiteSpace(info.FileDescription))
                {
                    return NormalizeMetadataText(info.FileDescription);
                }
            }
            catch
            {
            }

            try
            {
                return NormalizeMetadataText(
                    Path.GetFileNameWithoutExtension(executablePath));
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string DetectGameDescription(string executablePath)
        {
            try
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(executablePath);

                var fileDescription =
                    NormalizeMetadataText(info.FileDescription);

                var productName =
                    NormalizeMetadataText(info.ProductName);

                // The file description is used only when it differs from the product name,
                // compared without regard to case; otherwise the Comments field is returned, which
                // may be empty.
                if (!string.IsNullOrWhiteSpace(fileDescription) &&
                    !string.Equals(fileDescription, productName, StringComparison.OrdinalIgnoreCase))
                {
                    return fileDescription;
                }

                return NormalizeMetadataText(info.Comments);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string CreateGameId(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Game";
            }

            var builder = new StringBuilder();

            // Letters and digits are kept, including non-Latin ones, since char.IsLetterOrDigit
            // covers Unicode. Underscores, hyphens and spaces become underscores, and every other
            // character is dropped. For example, "My Game - 2!" gives "My_Game___2", because
            // consecutive underscores are not collapsed.
            foreach (var ch in name)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(ch);
                    continue;
                }

                if (ch == '_' || ch == '-' || ch == ' ')
                {
                    builder.Append('_');
                }
            }

            var result = builder.ToString().Trim('_');

            // A name with no usable characters, such as "!!!", gets the fixed id "Game".
            return string.IsNullOrWhiteSpace(result)
                ? "Game"
                : result;
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static void ShowError(string message)
        {
            System.Windows.MessageBox.Show(
                message,
                "کافه\u200Cبازی",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }
}
