/*
 * Pages through the admin audit log PageSize rows at a time and shows each entry as an
 * AdminLogRowVm. LoadAsync fetches one page at an offset, refills the bound _rows collection, and
 * sets the range text and the Prev and Next buttons from _offset and the row count. Refresh
 * returns to offset 0, while Prev and Next move one page, and all three share the _isLoading
 * guard. AdminLogRowVm.FromModel turns each server record into display text, an action label and a
 * colour pair.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

public partial class AdminLogsPage : UserControl
{
    /// <summary>
    /// Null when the page is built with the parameterless constructor, which makes LoadAsync a
    /// no-op.
    /// </summary>
    private readonly AdminApiClient? _client;
    private const int PageSize = 50;
    private readonly ObservableCollection<AdminLogRowVm> _rows = new ObservableCollection<AdminLogRowVm>();
    private int _offset;
    /// <summary>
    /// Guards LoadAsync, so a click while a page is loading returns without sending a second
    /// request.
    /// </summary>
    private bool _isLoading;

    public AdminLogsPage()
    {
        InitializeComponent();
        LogsList.ItemsSource = _rows;
    }

    public AdminLogsPage(AdminApiClient client)
        : this()
    {
        _client = client;
    }

    /// <summary>
    /// Loads the page at offset, or the current page when none is given. _offset moves only when
    /// the page has loaded, so a failed or refused load leaves it on the rows shown.
    /// </summary>
    public async Task LoadAsync(int? offset = null)
    {
        if (_client == null || _isLoading)
            return;

        try
        {
            _isLoading = true;
            StatusText.Text = "در حال بارگذاری...";

            AdminResult<System.Collections.Generic.List<AdminAuditLogInfo>> result = await _client.GetLogsAsync(PageSize, offset ?? _offset);
            if (!result.IsSuccess)
            {
                AppLogger.Warning("AdminLogsPage load failed: " + result.Error, "ADMIN");
                // On failure the rows, the offset and the buttons are left as they were; only the
                // status line changes.
                StatusText.Text = result.Error!;
                return;
            }

            _rows.Clear();
            // Committed only here, after success, so Prev and Next always step from the page
            // actually shown.
            _offset = offset ?? _offset;
            foreach (AdminAuditLogInfo log in result.Data!)
            {
                _rows.Add(AdminLogRowVm.FromModel(log));
            }

            EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The range text is one-based: at _offset 50 with 50 rows it reads 51 to 100.
            int from = _offset + 1;
            int to = _offset + _rows.Count;
            StatusText.Text = _rows.Count == 0 ? "بدون لاگ" : $"نمایش {from} تا {to}";
            PrevButton.IsEnabled = _offset > 0;
            // Next is offered only after a full page, since a short page means the end was
            // reached; if the total is an exact multiple of PageSize, Next can lead to an empty
            // page.
            NextButton.IsEnabled = _rows.Count == PageSize;
        }
        catch (Exception ex)
        {
            AppLogger.Error("AdminLogsPage.LoadAsync failed.", "ADMIN", ex);
            StatusText.Text = "خطای غیرمنتظره در بارگذاری لاگ‌ها.";
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync(0);
    }

    private async void PrevButton_Click(object sender, RoutedEventArgs e)
    {
        // Clamped at 0: from _offset 50, Prev goes to 0; from 0 the step would give -50, which is
        // clamped to 0.
        await LoadAsync(System.Math.Max(0, _offset - PageSize));
    }

    private async void NextButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync(_offset + PageSize);
    }
}

/// <summary>
/// Plain display record built once per log entry; it raises no change notifications.
/// </summary>
public sealed class AdminLogRowVm
{
    public long Id { get; set; }
    public string Actor { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string ActionLabel { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string CreatedAtDisplay { get; set; } = string.Empty;
    public System.Windows.Media.Brush ActionColorBg { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
    public System.Windows.Media.Brush ActionColorFg { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));

    public static AdminLogRowVm FromModel(AdminAuditLogInfo l)
    {
        // A blank username falls back to '#' plus the numeric actor id, so actor id 7 shows as #7.
        // A blank target shows a dash, and null details become empty.
        AdminLogRowVm vm = new AdminLogRowVm
        {
            Id = l.Id,
            Actor = string.IsNullOrWhiteSpace(l.ActorUsername) ? $"#{l.ActorUserId}" : l.ActorUsername,
            Action = l.Action,
            Details = l.Details ?? string.Empty,
            Target = string.IsNullOrWhiteSpace(l.TargetId) ? "—" : l.TargetId
        };

        // Four known action codes each get their own label and colour pair; any other code is
        // shown as it is, with the neutral colours that match the property defaults.
        switch (l.Action)
        {
            case "user.ban":
                vm.ActionLabel = "بن";
                vm.ActionColorBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 14, 20));
                vm.ActionColorFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
                break;
            case "user.unban":
                vm.ActionLabel = "آنبن";
                vm.ActionColorBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 36, 26));
                vm.ActionColorFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 231, 183));
                break;
            case "user.role.change":
                vm.ActionLabel = "تغییر نقش";
                vm.ActionColorBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 41, 71));
                vm.ActionColorFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(147, 197, 253));
                break;
            case "notification.send":
                vm.ActionLabel = "اعلان";
                vm.ActionColorBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 27, 77));
                vm.ActionColorFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(196, 181, 253));
                break;
            default:
                vm.ActionLabel = l.Action;
                vm.ActionColorBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
                vm.ActionColorFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
                break;
        }

        try
        {
            // Converted to local time and formatted as year/month/day hour:minute; any exception
            // in this step leaves a dash instead of failing the whole page.
            vm.CreatedAtDisplay = l.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
        }
        catch
        {
            vm.CreatedAtDisplay = "—";
        }

        return vm;
    }
}
