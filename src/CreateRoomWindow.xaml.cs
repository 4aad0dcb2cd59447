/*
 * A dialog that collects a room name, player name, game, player limit and optional password,
 * checks them, and asks a RoomClient to create the room. The games passed in fill the game list.
 * On success it stores the new room and player name in CreatedRoom and PlayerName and sets
 * DialogResult to true, so a caller using ShowDialog reads those properties after a true result.
 * Every problem is shown as a warning message box, wrapped in Unicode direction marks so the
 * Persian text reads right to left.
 */
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GalmeLin.APP;

public partial class CreateRoomWindow : Window
{
    private readonly RoomClient _roomClient;
    private readonly List<GameInfo> _games;

    /// <summary>
    /// Set only after a successful create, so it stays null when the dialog is cancelled or
    /// creation fails.
    /// </summary>
    public RoomInfo? CreatedRoom { get; private set; }
    public string PlayerName { get; private set; } = string.Empty;

    public CreateRoomWindow(List<GameInfo> games)
    {
        InitializeComponent();

        _roomClient = new RoomClient();
        // A null list becomes empty, which leaves the game box without items; pressing Create then
        // stops at the check asking the user to choose a game.
        _games = games ?? new List<GameInfo>();

        foreach (var game in _games)
            GameComboBox.Items.Add(game);

        if (GameComboBox.Items.Count > 0)
            GameComboBox.SelectedIndex = 0;

        // Focus is requested once the window has loaded, not in the constructor.
        Loaded += (_, _) => RoomNameTextBox.Focus();
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var roomName = RoomNameTextBox.Text.Trim();
        var playerName = PlayerNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(roomName))
        {
            ShowError("نام اتاق را وارد کنید.");
            RoomNameTextBox.Focus();
            return;
        }

        // The limit applies to the trimmed text, so surrounding spaces don't count toward the 40
        // characters.
        if (roomName.Length > 40)
        {
            ShowError("نام اتاق نباید بیشتر از 40 کاراکتر باشد.");
            RoomNameTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(playerName))
        {
            ShowError("نام بازیکن را وارد کنید.");
            PlayerNameTextBox.Focus();
            return;
        }

        if (playerName.Length > 24)
        {
            ShowError("نام بازیکن نباید بیشتر از 24 کاراکتر باشد.");
            PlayerNameTextBox.Focus();
            return;
        }

        if (GameComboBox.SelectedItem is not GameInfo selectedGame)
        {
            ShowError("بازی را انتخاب کنید.");
            GameComboBox.Focus();
            return;
        }

        // Stays 8 when no limit is selected or the selected item's Tag doesn't parse as an
        // integer.
        var maxPlayers = 8;

        if (MaxPlayersComboBox.SelectedItem is ComboBoxItem item &&
            int.TryParse(item.Tag?.ToString(), out var parsedMaxPlayers))
        {
            maxPlayers = parsedMaxPlayers;
        }

        var password = PasswordBox.Password.Trim();
        // An empty or whitespace-only password is sent as null, not as an empty string.
        var passwordToSend = string.IsNullOrWhiteSpace(password) ? null : password;

        try
        {
            // The button is disabled while the request is awaited so extra clicks can't start a
            // second create. The finally block restores it on every path, including the early
            // return after a failed result.
            CreateButton.IsEnabled = false;
            CreateButton.Content = "در حال ساخت...";

            var result = await _roomClient.CreateRoomAsync(
                roomName,
                selectedGame.Id,
                selectedGame.Name,
                playerName,
                maxPlayers,
                passwordToSend);

            if (!result.Success || result.Room == null)
            {
                // The server's message is used when present, passed through EnsureSentenceEnd.
                // CreateRtlMessage applies it again, which changes nothing because the text
                // already ends in a period.
                ShowError(string.IsNullOrWhiteSpace(result.Message)
                    ? "ساخت اتاق ناموفق بود."
                    : EnsureSentenceEnd(result.Message));

                return;
            }

            CreatedRoom = result.Room;
            PlayerName = playerName;

            DialogResult = true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Create room failed.", "ROOM", ex);
            ShowError(CreateMixedMessage("خطا هنگام ساخت اتاق:", ex.Message));
        }
        finally
        {
            CreateButton.IsEnabled = true;
            CreateButton.Content = "ساخت اتاق";
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(
            CreateRtlMessage(message),
            "کافه\u200Cبازی",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private static string CreateRtlMessage(string message)
    {
        // Right-to-left marks at both ends keep the line right to left even when the message
        // starts or ends with Latin letters or digits.
        return "\u200F" + EnsureSentenceEnd(message) + "\u200F";
    }

    private static string CreateMixedMessage(string sentence, string dynamicText)
    {
        var safeSentence = EnsureSentenceEnd(sentence);
        var safeDynamicText = EnsureSentenceEnd(dynamicText);

        // The fixed sentence and the dynamic text are split by a blank line. The dynamic text sits
        // between first-strong-isolate and pop-isolate marks, so its direction is worked out apart
        // from the Persian around it.
        return
            "\u200F" +
            safeSentence +
            Environment.NewLine +
            Environment.NewLine +
            "\u2068" +
            safeDynamicText +
            "\u2069" +
            "\u200F";
    }

    private static string EnsureSentenceEnd(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "خطایی رخ داد.";

        var value = text.Trim();

        // Ordinal checks for closing punctuation, so "Timeout" becomes "Timeout." while "Error:"
        // is returned unchanged.
        if (value.EndsWith(".", StringComparison.Ordinal) ||
            value.EndsWith("؟", StringComparison.Ordinal) ||
            value.EndsWith("!", StringComparison.Ordinal) ||
            value.EndsWith(":", StringComparison.Ordinal) ||
            value.EndsWith("۔", StringComparison.Ordinal) ||
            value.EndsWith("。", StringComparison.Ordinal))
        {
            return value;
        }

        return value + ".";
    }
}
