/*
 * Collects a support ticket and submits it through the injected SupportTicketClient. Create trims
 * and validates the title and body, then reads category and priority from the selected combo
 * items' Tag strings. Validation failures and server errors appear in ErrorText and leave the
 * dialog open. Only a successful create closes it with DialogResult true, and Cancel closes it
 * with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class NewTicketDialog : Window
{
    private readonly SupportTicketClient _client;

    public NewTicketDialog(SupportTicketClient client)
    {
        // The null check runs before InitializeComponent, so a null client throws before any UI is
        // built.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        InitializeComponent();
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clears the previous attempt's error so stale text does not linger after a
            // correction.
            ErrorText.Text = "";

            var title = TitleBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(title))
            {
                ErrorText.Text = "عنوان تیکت الزامی است.";
                return;
            }

            // The limit applies to the trimmed title, so surrounding spaces do not count toward
            // the 120 characters.
            if (title.Length > 120)
            {
                ErrorText.Text = "عنوان نباید بیشتر از ۱۲۰ کاراکتر باشد.";
                return;
            }

            var body = BodyBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(body))
            {
                ErrorText.Text = "متن تیکت الزامی است.";
                return;
            }

            var categoryStr = GetComboTag(CategoryBox, "Other");
            var priorityStr = GetComboTag(PriorityBox, "Normal");

            // The button is disabled only after validation passes; the early returns above still
            // reach the finally block, which resets it.
            CreateBtn.IsEnabled = false;
            CreateBtn.Content = "در حال ثبت...";

            var result = await _client.CreateTicketAsync(
                title, categoryStr, priorityStr, body);

            if (result.IsSuccess)
            {
                DialogResult = true;
                Close();
                return;
            }

            // Keeps the dialog open so the user can edit and submit again.
            ErrorText.Text = "خطا: " + (result.Error ?? "ثبت ناموفق بود.");
        }
        catch (Exception ex)
        {
            ErrorText.Text = "خطای غیرمنتظره: " + ex.Message;
        }
        finally
        {
            CreateBtn.IsEnabled = true;
            CreateBtn.Content = "✅ ثبت تیکت";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static string GetComboTag(ComboBox cb, string fallback)
    {
        // Returns the fallback when nothing is selected, when the item is not a ComboBoxItem, or
        // when its Tag is not a string; for example, no selection in PriorityBox yields "Normal".
        return (cb.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;
    }
}
