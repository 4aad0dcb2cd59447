/*
 * Shows the service health status. RefreshAsync fetches a status report and sets the label,
 * colour, icon, latency, 24-hour uptime and last-check time, then replaces the history grid rows.
 * The refresh button is disabled while a fetch runs and re-enabled in finally. On failure the
 * previously shown values stay in place and only the error text changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Services;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Admin;

public partial class AdminStatusPage : UserControl
{
    private readonly AdminApiClient _client;
    private readonly ObservableCollection<HealthCheckDto> _history = new();

    public AdminStatusPage(AdminApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        InitializeComponent();
        HistoryGrid.ItemsSource = _history;
    }

    public async Task LoadAsync()
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Clears any error from the previous attempt before fetching.
            ErrorText.Text = "";
            RefreshBtn.IsEnabled = false;
            
            var result = await _client.GetStatusReportAsync();
            if (result.IsSuccess && result.Data is { } report)
            {
                StatusText.Text = report.StatusLabel;
                // The report's colour string is parsed with BrushConverter. A value it cannot
                // parse throws, and the catch below reports it as an unexpected error.
                StatusText.Foreground = (Brush)new BrushConverter().ConvertFromString(report.StatusColor)!;
                // Only the exact lowercase value "up" gets the success icon. Every other status
                // shows the warning icon.
                StatusIcon.Text = report.CurrentStatus == "up" ? "✅" : "⚠️";
                
                LatencyText.Text = $"{report.CurrentLatencyMs} ms";
                // Formats to one decimal place, so 99.46 shows as 99.5%.
                UptimeText.Text = $"{report.Uptime24hPercentage:0.0}%";
                LastUpdatedText.Text = $"آخرین بروزرسانی: {report.LastCheckedAt.ToLocalTime():HH:mm:ss}";
                
                // History is replaced only after a successful fetch.
                _history.Clear();
                foreach (var h in report.History)
                {
                    _history.Add(h);
                }
            }
            else
            {
                ErrorText.Text = "خطا در دریافت اطلاعات: " + result.Error;
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = "خطای غیرمنتظره: " + ex.Message;
        }
        finally
        {
            RefreshBtn.IsEnabled = true;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }
}
