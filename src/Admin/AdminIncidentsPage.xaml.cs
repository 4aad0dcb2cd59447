/*
 * Lists incidents from AdminApiClient in a bound grid and lets an admin add one through
 * IncidentEditorDialog or mark one Completed. Every change is followed by RefreshAsync, which
 * refills the shared _items collection from the server.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

public partial class AdminIncidentsPage : UserControl
{
    private readonly AdminApiClient _client;
    private readonly ObservableCollection<IncidentInfo> _items = new ObservableCollection<IncidentInfo>();

    public AdminIncidentsPage(AdminApiClient client)
    {
        _client = client;
        InitializeComponent();
        IncidentsGrid.ItemsSource = _items;
    }

    public async Task LoadAsync()
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            this.StatusText.Text = "در حال بارگذاری...";
            Services.AdminResult<System.Collections.Generic.List<Models.IncidentInfo>> result = await _client.GetIncidentsAsync();
            // On failure or null data the grid keeps its previous rows, and only the status line
            // shows the error.
            if (result.IsSuccess && result.Data != null)
            {
                _items.Clear();
                foreach (Models.IncidentInfo item in result.Data)
                {
                    _items.Add(item);
                }
                this.StatusText.Text = $"{_items.Count} حادثه ثبت شده است.";
            }
            else
            {
                this.StatusText.Text = "خطا: " + (result.Error ?? "نامشخص");
            }
        }
        catch (Exception ex)
        {
            this.StatusText.Text = "خطا: " + ex.Message;
        }
    }

    private void AddNew_Click(object sender, RoutedEventArgs e)
    {
        IncidentEditorDialog dlg = new IncidentEditorDialog(_client);
        dlg.Owner = Window.GetWindow(this);
        if (dlg.ShowDialog() == true)
        {
            // The task is not awaited; RefreshAsync catches its own exceptions and reports them in
            // the status text.
            _ = RefreshAsync();
        }
    }

    private async void Complete_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries the bound IncidentInfo; with any other sender there is
        // nothing to do.
        IncidentInfo? incident = (sender as Button)?.Tag as IncidentInfo;
        if (incident == null)
            return;

        // Incidents already marked Completed are skipped without asking.
        if (incident.Status == "Completed")
            return;

        if (MessageBox.Show("آیا از اتمام حادثه «" + incident.Title + "» مطمئن هستید؟", "تایید", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
            return;

        Services.AdminResult<bool> result = await _client.UpdateIncidentStatusAsync(incident.Id, "Completed");
        if (!result.IsSuccess)
        {
            _ = MessageBox.Show(result.Error, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Reloads whether or not the update succeeded, so the grid shows the server's current
        // status either way.
        await RefreshAsync();
    }
}
