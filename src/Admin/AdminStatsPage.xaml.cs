/*
 * Shows a dashboard of overall admin statistics. LoadAsync fetches the stats through the API
 * client, writes the user and room counters into text blocks, and rebuilds the role breakdown rows
 * behind a bar chart. A page built with the parameterless constructor has no client, and LoadAsync
 * then does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

/// <summary>Plain data holder for one row of the role breakdown bar chart.</summary>
public sealed class RoleBreakdownRow
{
    public string RoleName { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// Every row gets the same value, so all bars are scaled against one shared maximum.
    /// </summary>
    public int MaxValue { get; set; }
    public Brush ColorBar { get; set; } = Brushes.Gray;
    public Brush ColorFg  { get; set; } = Brushes.White;
}

public partial class AdminStatsPage : UserControl
{
    /// <summary>
    /// This is null when the page is created with the parameterless constructor.
    /// </summary>
    private readonly AdminApiClient? _client;
    private readonly System.Collections.ObjectModel.ObservableCollection<RoleBreakdownRow> _roles = new();

    public AdminStatsPage()
    {
        InitializeComponent();
        RolesBreakdown.ItemsSource = _roles;
    }

    public AdminStatsPage(AdminApiClient client) : this()
    {
        _client = client;
    }

    public async Task LoadAsync()
    {
        if (_client is null) return;
        try
        {
            StatusText.Text = "در حال بارگذاری...";
            var result = await _client.GetStatsAsync();
            if (!result.IsSuccess)
            {
                StatusText.Text = result.Error;
                return;
            }

            var s = result.Data!;
            TotalUsersText.Text    = s.TotalUsers.ToString();
            ActiveUsersText.Text   = s.ActiveUsers.ToString();
            BannedUsersText.Text   = s.BannedUsers.ToString();
            TotalRoomsText.Text    = s.TotalRooms.ToString();
            PlayersInRoomsText.Text = s.PlayersInRooms.ToString();

            BuildRolesBreakdown(s.UsersByRole);
            StatusText.Text = $"آخرین به‌روزرسانی: {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            AppLogger.Error("AdminStatsPage.LoadAsync failed.", "ADMIN", ex);
            StatusText.Text = "خطای غیرمنتظره در بارگذاری آمار.";
        }
    }

    private void BuildRolesBreakdown(Dictionary<string, int> byRole)
    {
        _roles.Clear();
        // The maximum is the largest count in the whole dictionary, including roles that get no
        // row, and it is never below 1. For example, Player 40 and Admin 3 give 40, while an empty
        // dictionary gives 1.
        var maxVal = Math.Max(byRole.Values.DefaultIfEmpty(0).Max(), 1);

        // Always adds exactly these four rows in this fixed order, including roles with a zero
        // count.
        foreach (var roleName in new[] { "SuperAdmin", "Admin", "Moderator", "Player" })
        {
            // A role missing from the dictionary leaves count at 0.
            byRole.TryGetValue(roleName, out var count);
            // Each role gets its own pair of bar and text colours. The fallback branch covers
            // Player.
            var (bar, fg) = roleName switch
            {
                "SuperAdmin" => (System.Windows.Media.Color.FromRgb(0x8B, 0x5C, 0xF6), System.Windows.Media.Color.FromRgb(0xC4, 0xB5, 0xFD)),
                "Admin"      => (System.Windows.Media.Color.FromRgb(0xF9, 0x73, 0x16), System.Windows.Media.Color.FromRgb(0xFD, 0xBA, 0x74)),
                "Moderator"  => (System.Windows.Media.Color.FromRgb(0x3B, 0x82, 0xF6), System.Windows.Media.Color.FromRgb(0x93, 0xC5, 0xFD)),
                _            => (System.Windows.Media.Color.FromRgb(0x64, 0x74, 0x8B), System.Windows.Media.Color.FromRgb(0xCB, 0xD5, 0xE1)),
            };

            _roles.Add(new RoleBreakdownRow
            {
                RoleName  = roleName,
                Count      = count,
                MaxValue   = maxVal,
                ColorBar   = new SolidColorBrush(bar),
                ColorFg    = new SolidColorBrush(fg),
            });
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }
}
