/*
 * Lets a signed-in user change their own password. As the user types, the new and confirm boxes
 * drive a live strength bar and a mismatch message. Save checks all three boxes locally, then
 * sends the old and new password with the session token to AuthClient.ChangePasswordAsync.
 * StatusText is shared by the live mismatch check, the busy message and every error, so whichever
 * writes last is what shows. The _isBusy flag and the disabled buttons stop a second submit while
 * the request is pending; on success a confirmation box is shown, the change is logged and the
 * window closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

/// <summary>
/// Self-service password change dialog for any logged-in user.
/// Sends the old and new password to the server. On success shows a
/// Persian confirmation and closes.
/// </summary>
public partial class ChangePasswordWindow : Window
{
    private readonly AuthClient _authClient = new();
    /// <summary>
    /// Session token passed in by the opener; it is checked only at Save time, where a null or
    /// whitespace token stops the submit with a warning box.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// True only while the server call is pending; SaveButton_Click checks it first, so repeated
    /// clicks during the await are dropped.
    /// </summary>
    private bool _isBusy;

    public ChangePasswordWindow(string token)
    {
        InitializeComponent();
        _token = token;
    }

    // ------------------------------------------------------------
    // Title bar interactions
    // ------------------------------------------------------------
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws when the left button is not down, so the state is checked first and
            // any remaining failure is swallowed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        catch
        {
            /* ignore — drag can fail if mouse button was released already */
        }
    }

    private void TitleBarCloseButton_Click(object sender, RoutedEventArgs e)
    {
        try { Close(); } catch { /* ignore */ }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        try { Close(); } catch { /* ignore */ }
    }

    // ------------------------------------------------------------
    // Live password strength indicator
    // ------------------------------------------------------------
    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Strength depends only on the new password, but the match check must rerun from both
        // boxes, so this handler does both while the confirm handler only revalidates.
        UpdateStrength();
        ValidateLive();
    }

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        ValidateLive();
    }

    /// <summary>
    /// Updates the strength bar / label based on the new password.
    /// Bar width goes from 4 plus a share of 240 by strength. Color
    /// follows a 4-band scheme.
    /// </summary>
    private void UpdateStrength()
    {
        try
        {
            string pwd = NewPasswordBox.Password ?? string.Empty;
            // An empty box hides the whole indicator instead of showing a bar of minimum width.
            if (string.IsNullOrEmpty(pwd))
            {
                StrengthBorder.Visibility = Visibility.Collapsed;
                return;
            }

            StrengthBorder.Visibility = Visibility.Visible;

            // Worked example: "Abcdef12" scores 2, so percent is 50 and the bar is 4 + 0.5 × 240 =
            // 124 wide; a score of 4 gives the full 244.
            int s = ComputeStrength(pwd);
            int percent = s * 25; // 25 / 50 / 75 / 100

            // The bar is in StrengthBorder which we size by width
            // directly (not via a Style.Width trigger) for simplicity.
            StrengthBar.Width = 4 + (percent / 100.0) * 240;

            // Band-based color shift.
            System.Windows.Media.Color color;
            string label;
            // Scores 0 and 1 share the first band; ComputeStrength returns only 1 to 4, so the
            // default branch is reached only by 4.
            switch (s)
            {
                case 0:
                case 1:
                    color = System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44);
                    label = "ضعیف";
                    break;
                case 2:
                    color = System.Windows.Media.Color.FromRgb(0xF9, 0x73, 0x16);
                    label = "متوسط";
                    break;
                case 3:
                    color = System.Windows.Media.Color.FromRgb(0xEA, 0xB3, 0x08);
                    label = "خوب";
                    break;
                default:
                    color = System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81);
                    label = "قوی";
                    break;
            }

            // New brushes are created on each keystroke, and the bar and label get the same color
            // so they read as one band.
            StrengthBar.Background = new System.Windows.Media.SolidColorBrush(color);
            StrengthText.Text = label;
            StrengthText.Foreground = new System.Windows.Media.SolidColorBrush(color);
        }
        catch
        {
            // visual-only — never break the dialog over the strength bar
        }
    }

    /// <summary>
    /// 1 (weak — under 8 chars or a single class), 2 (medium — 2+ classes),
    /// 3 (good — 10+ chars + 2 classes), 4 (strong — 12+ chars + 3 classes).
    /// </summary>
    private static int ComputeStrength(string pwd)
    {
        // Anything under 8 characters scores 1 whatever its mix of characters, so the class loop
        // runs only for 8 or more.
        if (pwd.Length < 6) return 1;
        if (pwd.Length < 8) return 1;

        bool hasUpper = false, hasLower = false, hasDigit = false, hasSym = false;
        foreach (char c in pwd)
        {
            // The else-if chain puts each character in at most one class; a letter without case,
            // such as a Persian letter, is not upper, lower, digit or symbol and adds no class.
            if (char.IsUpper(c))      hasUpper = true;
            else if (char.IsLower(c)) hasLower = true;
            else if (char.IsDigit(c)) hasDigit = true;
            else if (!char.IsLetterOrDigit(c)) hasSym = true;
        }

        int classes = (hasUpper ? 1 : 0) + (hasLower ? 1 : 0)
                    + (hasDigit ? 1 : 0) + (hasSym ? 1 : 0);

        // Checks run from strongest down and the first match wins: "Abcdefgh1234!" (13 chars, 4
        // classes) gives 4, while "abcdefghij1" (11 chars, 2 classes) fails the 12-character test
        // and gives 3.
        if (pwd.Length >= 12 && classes >= 3) return 4;
        if (pwd.Length >= 10 && classes >= 2) return 3;
        // Reached with two or more classes only when the length is 8 or 9, since 10 or more would
        // already have returned 3 or 4.
        if (classes >= 2) return 2;
        return 1;
    }

    private void ValidateLive()
    {
        try
        {
            string np = NewPasswordBox.Password ?? string.Empty;
            string cp = ConfirmPasswordBox.Password ?? string.Empty;

            // Nothing is reported until the confirm box has text, so typing only the new password
            // raises no mismatch; this path also clears any earlier error in StatusText.
            if (string.IsNullOrEmpty(cp))
            {
                StatusText.Text = string.Empty;
                return;
            }

            // Ordinal comparison matches characters exactly, with no culture or case folding, the
            // same rule Save uses.
            if (!string.Equals(np, cp, StringComparison.Ordinal))
            {
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFC, 0xA5, 0xA5));
                StatusText.Text = "پسورد جدید و تأیید آن مطابقت ندارند.";
            }
            else
            {
                StatusText.Text = string.Empty;
            }
        }
        catch
        {
            // visual-only — never break the dialog over a passwordbox validation
        }
    }

    // ------------------------------------------------------------
    // Save — submit to server and close on success
    // ------------------------------------------------------------
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;

        try
        {
            // The token check runs before any box is read, so a missing session is reported in a
            // message box rather than in StatusText.
            if (string.IsNullOrWhiteSpace(_token))
            {
                MessageBox.Show(
                    "نشست کاربر معتبر نیست. لطفاً دوباره وارد شوید.",
                    "تغییر پسورد",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string oldP = OldPasswordBox.Password ?? string.Empty;
            string newP = NewPasswordBox.Password ?? string.Empty;
            string conf = ConfirmPasswordBox.Password ?? string.Empty;

            // ---------- Client-side validation (Persian messages) ----------
            if (string.IsNullOrWhiteSpace(oldP))
            {
                ShowError("پسورد فعلی را وارد کنید.");
                OldPasswordBox.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(newP))
            {
                ShowError("پسورد جدید را وارد کنید.");
                NewPasswordBox.Focus();
                return;
            }
            // Submit requires only 6 characters, while the strength bar rates anything under 8 as
            // weakest, so a 6- or 7-character password passes here.
            if (newP.Length < 6)
            {
                ShowError("پسورد جدید باید حداقل ۶ کاراکتر باشد.");
                NewPasswordBox.Focus();
                return;
            }
            if (!string.Equals(newP, conf, StringComparison.Ordinal))
            {
                ShowError("پسورد جدید و تأیید آن مطابقت ندارند.");
                ConfirmPasswordBox.Focus();
                return;
            }
            // Runs last, so the more basic errors are reported first; each failed check focuses
            // the box to correct and returns before the busy state is set.
            if (string.Equals(oldP, newP, StringComparison.Ordinal))
            {
                ShowError("پسورد جدید با پسورد فعلی یکسان است.");
                NewPasswordBox.Focus();
                return;
            }

            // Busy state and disabled buttons are set only after every local check passes; the
            // finally block undoes them on every exit, including a server error or an exception.
            _isBusy = true;
            SaveButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x93, 0xC5, 0xFD));
            StatusText.Text = "در حال تغییر پسورد...";

            var result = await _authClient.ChangePasswordAsync(_token, oldP, newP);

            // A failed result leaves the window open with the server's error text in StatusText,
            // so the user can retry.
            if (!result.IsSuccess)
            {
                ShowError(result.Error);
                return;
            }

            // The message box is modal, so logging and closing wait until the user dismisses it.
            MessageBox.Show(
                "✅ پسورد شما با موفقیت تغییر کرد.\n\n" +
                "سایر دستگاه\u200Cهای شما از حساب خارج شدند.\n" +
                "این پنجره بسته می\u200Cشود.",
                "تغییر پسورد",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            AppLogger.Info("User changed own password successfully.", "AUTH");

            try { Close(); } catch { /* ignore */ }
        }
        catch (Exception ex)
        {
            // Any exception from the request or the UI is logged under the AUTH tag and shown with
            // its message; the window stays open.
            AppLogger.Error("ChangePassword failed.", "AUTH", ex);
            ShowError("خطای غیرمنتظره:\n" + ex.Message);
        }
        finally
        {
            _isBusy = false;
            SaveButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shared error display for validation and server failures; it only sets the color and text of
    /// StatusText, leaving focus and busy state to the caller.
    /// </summary>
    private void ShowError(string message)
    {
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xFC, 0xA5, 0xA5));
        StatusText.Text = message;
    }
}
