/*
 * Shows one modal form for three moderation actions. The icon, title, submit label and visibility
 * of the duration picker follow the mode given at construction. Submit checks the trimmed reason
 * and, for Mute only, parses the minutes from the selected duration item's Tag. It then stores the
 * results in Reason and DurationMinutes and closes with DialogResult true. The caller reads those
 * properties after ShowDialog returns true; Cancel and the title-bar close both return false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalmeLin.APP.Admin;

/// <summary>
/// Modal dialog used by the admin user-management actions: warn, mute, kick.
/// Asks for a reason (required, non-empty) and, in mute mode, a duration.
/// </summary>
public partial class ModerationDialog : Window
{
    public ModerationMode Mode { get; }
    /// <summary>
    /// The target identity is kept only for the caller to read back; the dialog itself just shows
    /// it in TargetUserText.
    /// </summary>
    public long TargetPublicUserId { get; }
    public string TargetUsername { get; }

    /// <summary>Reason text — trimmed and guaranteed non-empty after dialog closes OK.</summary>
    public string Reason { get; private set; } = string.Empty;

    /// <summary>Mute duration in minutes — only meaningful when <see cref="Mode"/> == Mute.</summary>
    public int DurationMinutes { get; private set; }

    public ModerationDialog(ModerationMode mode, long publicUserId, string username)
    {
        InitializeComponent();

        Mode = mode;
        TargetPublicUserId = publicUserId;
        TargetUsername = username;

        TargetUserText.Text = $"{username} (شناسه: {publicUserId})";

        // A mode outside these three cases leaves the labels and the duration panel as defined in
        // XAML.
        switch (mode)
        {
            case ModerationMode.Warn:
                IconText.Text = "⚠️";
                TitleText.Text = "اخطار دادن";
                SubmitText.Text = "اخطار بده";
                SubmitIcon.Text = "⚠️";
                DurationPanel.Visibility = Visibility.Collapsed;
                break;
            case ModerationMode.Mute:
                IconText.Text = "🔇";
                TitleText.Text = "سکوت کردن";
                SubmitText.Text = "سکوت کن";
                SubmitIcon.Text = "🔇";
                DurationPanel.Visibility = Visibility.Visible;
                break;
            case ModerationMode.Kick:
                IconText.Text = "🚪";
                TitleText.Text = "اخراج از اتاق";
                SubmitText.Text = "اخراج کن";
                SubmitIcon.Text = "🚪";
                DurationPanel.Visibility = Visibility.Collapsed;
                break;
        }

        ReasonBox.TextChanged += (_, _) =>
        {
            // The counter shows the raw length with spaces included, while submit measures the
            // trimmed text against the same 300 limit.
            CharCounter.Text = $"{ReasonBox.Text.Length} / 300";
        };

        // Wire focus on open
        Loaded += (_, _) => ReasonBox.Focus();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
        catch { }
    }

    private void TitleBarCloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string reason = ReasonBox.Text?.Trim() ?? string.Empty;
            // Trimming first means a reason made only of spaces counts as empty.
            if (string.IsNullOrWhiteSpace(reason))
            {
                ShowError("لطفاً دلیل را وارد کنید.");
                ReasonBox.Focus();
                return;
            }
            if (reason.Length > 300)
            {
                ShowError("دلیل نمی\u200Cتواند بیش از ۳۰۰ کاراکتر باشد.");
                return;
            }

            Reason = reason;

            if (Mode == ModerationMode.Mute)
            {
                // int.TryParse fails on a null string, so no selection, a missing Tag or a
                // non-numeric Tag all give the duration error.
                if (!int.TryParse(
                        (DurationCombo.SelectedItem as ComboBoxItem)?.Tag as string,
                        out int minutes))
                {
                    ShowError("مدت زمان معتبر نیست.");
                    return;
                }
                DurationMinutes = minutes;
            }

            // Both properties are assigned before DialogResult, so they are set by the time
            // ShowDialog returns to the caller.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ShowError("خطا: " + ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
    }
}
