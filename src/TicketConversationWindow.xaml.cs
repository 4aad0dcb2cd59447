/*
 * Displays one ticket's header and message thread and lets the user reply unless the ticket is
 * closed. LoadAsync fetches the ticket detail through the shared client, fills the header,
 * rebuilds the message bubbles in code, and then sets the reply controls from the fetched ticket.
 * It runs on load, on refresh and after each successful send. A failed fetch shows an error and
 * closes the window. Colors taken from the ticket data go through ToBrush, which falls back to
 * gray.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class TicketConversationWindow : Window
{
    private readonly SupportTicketClient _client;
    private readonly long _ticketId;
    /// <summary>
    /// Last fetched ticket; it stays null until a load succeeds, and UpdateReplyBox does nothing
    /// while it is null.
    /// </summary>
    private SupportTicketInfo? _current;

    public TicketConversationWindow(SupportTicketClient client, long ticketId)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _ticketId = ticketId;
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var result = await _client.GetMyTicketDetailAsync(_ticketId);
        if (!result.IsSuccess || result.Data == null)
        {
            MessageBox.Show("خطا در دریافت تیکت: " + (result.Error ?? "نامشخص"),
                "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            // This path also runs when a refresh or a post-send reload fails, not only on the
            // first load.
            Close();
            return;
        }
        _current = result.Data.Ticket;
        ApplyHeader(_current);
        RenderMessages(result.Data.Messages);
        UpdateReplyBox();
    }

    private void ApplyHeader(SupportTicketInfo t)
    {
        TitleText.Text = $"#{t.Id} — {t.Title}";
        StatusText.Text = t.StatusFa;
        StatusBadge.Background = ToBrush(t.StatusColor);
        PriorityText.Text = t.PriorityFa;
        PriorityBadge.Background = ToBrush(t.PriorityColor);
        CategoryText.Text = t.CategoryFa;
    }

    private void RenderMessages(List<SupportTicketMessageInfo> msgs)
    {
        // Every bubble is rebuilt on each load, so a reload never duplicates messages.
        MessagesPanel.Children.Clear();
        foreach (var m in msgs)
        {
            var bubble = new Border
            {
                Background = ToBrush(m.BubbleColor),
                BorderBrush = ToBrush(m.BorderColor),
                BorderThickness = new Thickness(0, 0, 3, 0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var sp = new StackPanel();
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Three columns: the sender sits in the first auto column, the timestamp in the last,
            // and the star column between them pushes the two apart.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBlock
            {
                Text = m.SenderLabel,
                Foreground = ToBrush(m.SenderColor),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12
            };
            Grid.SetColumn(name, 0);
            headerGrid.Children.Add(name);
            var when = new TextBlock
            {
                Text = m.CreatedAtLocal,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B")),
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(when, 2);
            headerGrid.Children.Add(when);
            sp.Children.Add(headerGrid);

            var body = new TextBlock
            {
                Text = m.Body,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F1F5F9")),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            sp.Children.Add(body);

            bubble.Child = sp;
            MessagesPanel.Children.Add(bubble);
        }
        // Keeps the newest message in view after each rebuild.
        MessagesScroll.ScrollToEnd();
    }

    private void UpdateReplyBox()
    {
        if (_current == null) return;
        // Exact, case-sensitive match; any other status value leaves replying enabled.
        var closed = _current.Status == "Closed";
        ReplyBox.IsEnabled = !closed;
        SendBtn.IsEnabled = !closed;
        ReplyHint.Text = closed ? "این تیکت بسته شده. برای ادامه مکالمه، تیکت جدید باز کنید." : "پاسخ شما:";
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var txt = ReplyBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(txt))
        {
            MessageBox.Show("متن پاسخ خالی است.", "توجه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Disabling the button while the request is pending stops a second click from sending the
        // same text twice. It is re-enabled once the call returns, whatever the result.
        SendBtn.IsEnabled = false;
        var result = await _client.SendMessageAsync(_ticketId, txt);
        SendBtn.IsEnabled = true;
        if (!result.IsSuccess)
        {
            MessageBox.Show("خطا: " + (result.Error ?? "نامشخص"), "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Cleared only after success, so a failed send keeps the user's draft.
        ReplyBox.Text = "";
        await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Any conversion exception gives a gray brush, so bad color data never stops the header or
    /// bubbles from rendering.
    /// </summary>
    private static SolidColorBrush ToBrush(string hex)
    {
        try { return (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex); }
        catch { return new SolidColorBrush(System.Windows.Media.Colors.Gray); }
    }
}
