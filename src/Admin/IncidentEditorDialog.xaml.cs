/*
 * Collects an incident's title, description, type, status and start time, plus an optional end
 * time, and sends them as one create request through the supplied AdminApiClient. Dates come from
 * date pickers and times from free text parsed by TryParseTime. The date and time are joined into
 * local DateTime values and converted to UTC before sending. On success DialogResult is set true
 * and the window closes; any failure leaves the dialog open with the message in ErrorText.
 */
using System;
using System.Globalization;
using System.Windows;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

public partial class IncidentEditorDialog : Window
{
    private readonly AdminApiClient _client;

    public IncidentEditorDialog(AdminApiClient client)
    {
        // The client is checked before InitializeComponent, so a null argument throws before the
        // window is built.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        InitializeComponent();

        // Default both dates to today
        StartDatePicker.SelectedDate = DateTime.Today;
        EndDatePicker.SelectedDate = DateTime.Today;
    }

    private void HasEndTimeCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Only IsChecked true shows the end fields; false and the indeterminate null both hide
        // them, and Save reads the same flag to decide whether an end time is sent.
        EndTimePanel.Visibility = HasEndTimeCheck.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clears the previous message so a stale error is not left beside a new attempt.
            ErrorText.Text = "";

            // === Validation ===
            var title = TitleBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(title))
            {
                ErrorText.Text = "عنوان حادثه الزامی است.";
                return;
            }

            if (StartDatePicker.SelectedDate == null)
            {
                ErrorText.Text = "تاریخ شروع را انتخاب کنید.";
                return;
            }

            if (!TryParseTime(StartTimeBox.Text, out var startTs))
            {
                ErrorText.Text = "ساعت شروع معتبر نیست (مثلاً 14:30).";
                return;
            }

            // Combine date + time → DateTime (Local)
            var startTime = StartDatePicker.SelectedDate.Value.Date + startTs;

            DateTime? endDateTime = null;
            if (HasEndTimeCheck.IsChecked == true)
            {
                if (EndDatePicker.SelectedDate == null)
                {
                    ErrorText.Text = "تاریخ پایان را انتخاب کنید.";
                    return;
                }
                if (!TryParseTime(EndTimeBox.Text, out var endTs))
                {
                    ErrorText.Text = "ساعت پایان معتبر نیست.";
                    return;
                }
                endDateTime = EndDatePicker.SelectedDate.Value.Date + endTs;

                // Equal times are rejected too, so an end of 14:30 against a start of 14:30 on the
                // same date fails.
                if (endDateTime <= startTime)
                {
                    ErrorText.Text = "زمان پایان باید بعد از زمان شروع باشد.";
                    return;
                }
            }

            // A combo with no selection, or whose item has no string Tag, falls back to these
            // defaults.
            var type = GetComboTag(TypeCombo, "Outage");
            var status = GetComboTag(StatusCombo, "Scheduled");

            // Show progress
            SaveBtn.IsEnabled = false;
            SaveBtn.Content = "در حال ثبت...";

            // Build request — times are sent as UTC
            var request = new IncidentCreateRequest
            {
                Title = title,
                Description = string.IsNullOrWhiteSpace(DescBox.Text) ? null : DescBox.Text.Trim(),
                Type = type,
                Status = status,
                StartTime = DateTime.SpecifyKind(startTime, DateTimeKind.Local).ToUniversalTime(),
                EndTime = endDateTime == null ? null
                    : DateTime.SpecifyKind(endDateTime.Value, DateTimeKind.Local).ToUniversalTime()
            };

            var result = await _client.CreateIncidentAsync(request);

            if (result.IsSuccess)
            {
                // DialogResult true tells a caller that used ShowDialog that an incident was
                // created.
                DialogResult = true;
                Close();
            }
            else
            {
                ErrorText.Text = "خطا: " + (result.Error ?? "ثبت ناموفق بود.");
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = "خطای غیرمنتظره: " + ex.Message;
        }
        finally
        {
            // Runs on every exit, including validation returns that happen before the button was
            // disabled, so the button and its label are restored each time.
            SaveBtn.IsEnabled = true;
            SaveBtn.Content = "ثبت حادثه";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static string GetComboTag(System.Windows.Controls.ComboBox combo, string fallback)
    {
        // If either cast fails the expression becomes null and the fallback is returned.
        return (combo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? fallback;
    }

    private static bool TryParseTime(string text, out TimeSpan result)
    {
        result = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Accept "14:30" and also "14.30" / "14٫30"
        text = text.Trim().Replace('٫', ':').Replace('.', ':');

        // hh needs two hour digits and h allows one, so "09:05" and "9:05" both parse; minutes
        // need two digits and hours must be 0 to 23, so "9:5" and "24:00" fail.
        if (TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out result))
            return true;
        if (TimeSpan.TryParseExact(text, @"h\:mm", CultureInfo.InvariantCulture, out result))
            return true;

        return false;
    }
}
