/*
 * Shows the signed-in user's support tickets in a list bound to an observable collection. The list
 * reloads from the ticket client when the window opens, on refresh, after the new-ticket dialog
 * returns true, and after a conversation window closes. The client is built once from the token
 * and handed to every dialog and conversation window opened from here. The status text reports
 * loading, an error, or the ticket count.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class SupportWindow : Window
{
    private readonly SupportTicketClient _client;
    private readonly ObservableCollection<SupportTicketInfo> _items = new();

    public SupportWindow(string token)
    {
        _client = new SupportTicketClient(token);
        InitializeComponent();
        // The collection is bound once, so later Clear and Add calls update the list in place
        // without resetting ItemsSource.
        TicketsList.ItemsSource = _items;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            StatusText.Text = "در حال بارگذاری...";
            var result = await _client.GetMyTicketsAsync();
            // On failure the previous items stay in the list and only the status text changes.
            if (!result.IsSuccess || result.Data == null)
            {
                StatusText.Text = "خطا: " + (result.Error ?? "نامشخص");
                return;
            }
            // Clearing first makes a reload replace the list: a result of 3 tickets shows 3, not 3
            // plus the earlier rows.
            _items.Clear();
            foreach (var t in result.Data) _items.Add(t);
            if (_items.Count == 0)
            {
                EmptyText.Visibility = Visibility.Visible;
                StatusText.Text = "هنوز تیکتی ندارید.";
            }
            else
            {
                EmptyText.Visibility = Visibility.Collapsed;
                StatusText.Text = $"{_items.Count} تیکت";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "خطا: " + ex.Message;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void NewTicket_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NewTicketDialog(_client) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            await LoadAsync();
        }
    }

    private async void TicketRow_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked row's DataContext is its bound ticket; a click on anything not bound to a
        // ticket is ignored.
        var t = (sender as FrameworkElement)?.DataContext as SupportTicketInfo;
        if (t == null) return;
        var conv = new TicketConversationWindow(_client, t.Id) { Owner = this };
        conv.ShowDialog();
        // Runs after the modal conversation closes, so changes made there show up in the list.
        await LoadAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
