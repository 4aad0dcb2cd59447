/*
 * Shows a paged, filterable list of crash reports in a grid, with summary counts, all fetched
 * through the injected admin API client. Every user action ends in RefreshAsync: refresh, a filter
 * or sort change, Enter in the search box, paging, closing the details dialog, or deleting. Each
 * action first resets or moves _offset where needed. RefreshAsync reads the current filter, search
 * and sort controls, requests one page of crashes and the stats together, then rewrites the grid,
 * status line, counters and paging buttons.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

public partial class AdminCrashesPage : UserControl
{
    private readonly AdminApiClient _client;
    /// <summary>
    /// Bound to the grid once in the constructor; refreshes clear and refill it in place rather
    /// than assigning a new collection, so the binding stays attached.
    /// </summary>
    private readonly ObservableCollection<CrashInfo> _items = new();
    /// <summary>
    /// Zero-based index of the first row on the current page; only ever moved in steps of PageSize
    /// or reset to zero.
    /// </summary>
    private int _offset = 0;
    private const int PageSize = 50;
    /// <summary>
    /// Total matching crashes from the last successful list call; drives the status range and
    /// whether Next is enabled.
    /// </summary>
    private int _total = 0;

    public AdminCrashesPage(AdminApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        InitializeComponent();
        CrashesGrid.ItemsSource = _items;
    }

    public async System.Threading.Tasks.Task LoadAsync() => await RefreshAsync();

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            StatusText.Text = "در حال بارگذاری...";

            // Both requests start before either is awaited, so they run concurrently; the list
            // request takes whatever filter, search text and sort the controls show right now.
            var listTask = _client.GetCrashesAsync(PageSize, _offset, GetResolvedFilter(), null, GetSearchText(), GetSort());
            var statsTask = _client.GetCrashStatsAsync();

            await System.Threading.Tasks.Task.WhenAll(listTask, statsTask);

            // Both tasks are already complete after WhenAll, so these awaits only unwrap results;
            // an exception from either has already surfaced at WhenAll and lands in the catch
            // below.
            var list = await listTask;
            var stats = await statsTask;

            if (list.IsSuccess && list.Data != null)
            {
                _items.Clear();
                foreach (var c in list.Data.Crashes)
                    _items.Add(c);
                _total = list.Data.Total;
                // Example: with _offset 50 and _total 73 the range shown is 51 to 73, because
                // Math.Min caps the upper bound at the total.
                StatusText.Text = $"نمایش {_offset + 1} تا {Math.Min(_offset + PageSize, _total)} از {_total}";
            }
            else
            {
                // On a failed list call the grid keeps its previous rows and _total keeps its
                // previous value.
                StatusText.Text = $"خطا: {list.Error ?? "نامشخص"}";
            }

            // A failed stats call leaves the four counters showing their previous values.
            if (stats.IsSuccess && stats.Data != null)
            {
                TotalCrashesText.Text = stats.Data.TotalCrashes.ToString();
                UnresolvedText.Text = stats.Data.UnresolvedCrashes.ToString();
                ResolvedText.Text = stats.Data.ResolvedCrashes.ToString();
                TotalOccurrencesText.Text = stats.Data.TotalOccurrences.ToString();
            }

            PrevButton.IsEnabled = _offset > 0;
            // Example: offset 0 and total 50 gives 50 < 50, so Next is disabled; a total of 51
            // enables it.
            NextButton.IsEnabled = _offset + PageSize < _total;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"خطا: {ex.Message}";
        }
    }

    /// <summary>
    /// Maps the status combo's Tag: "unresolved" gives false and "resolved" gives true; any other
    /// tag, or no selection, gives null, meaning no status filter.
    /// </summary>
    private bool? GetResolvedFilter()
    {
        if (StatusFilter.SelectedItem is ComboBoxItem cbi)
        {
            var tag = cbi.Tag as string;
            return tag switch
            {
                "unresolved" => false,
                "resolved" => true,
                _ => null
            };
        }
        return null;
    }

    private string? GetSearchText()
    {
        var txt = SearchBox.Text?.Trim();
        // Whitespace-only input becomes null, so no search term is sent.
        return string.IsNullOrEmpty(txt) ? null : txt;
    }

    private string? GetSort()
    {
        if (SortFilter.SelectedItem is ComboBoxItem cbi)
            return cbi.Tag as string;
        return null;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _offset = 0;
        // SelectionChanged can fire while the XAML is still initialising; the offset is reset, but
        // fetching waits until the page is loaded.
        if (IsLoaded) await RefreshAsync();
    }

    private async void SortFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _offset = 0;
        if (IsLoaded) await RefreshAsync();
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _offset = 0;
            await RefreshAsync();
        }
    }

    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
        _offset = Math.Max(0, _offset - PageSize);
        await RefreshAsync();
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // No upper check here; the button is only enabled while another page exists.
        _offset += PageSize;
        await RefreshAsync();
    }

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        var btn = sender as Button;
        var crash = btn?.Tag as CrashInfo;
        OpenDetails(crash);
    }

    private void CrashesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var crash = CrashesGrid.SelectedItem as CrashInfo;
        if (crash != null) OpenDetails(crash);
    }

    private void OpenDetails(CrashInfo? crash)
    {
        if (crash == null) return;
        var dialog = new AdminCrashDetailDialog(_client, crash)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
        // ShowDialog has returned by now, so this reload picks up changes made in the dialog; it
        // is not awaited, and RefreshAsync catches its own exceptions.
        _ = RefreshAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var btn = sender as Button;
        var crash = btn?.Tag as CrashInfo;
        if (crash == null) return;

        var confirm = MessageBox.Show($"حذف crash #{crash.Id}؟", "تایید", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        var result = await _client.DeleteCrashAsync(crash.Id);
        if (!result.IsSuccess)
            MessageBox.Show(result.Error, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        // Reloads whether or not the delete succeeded, after any error has been shown.
        await RefreshAsync();
    }
}
