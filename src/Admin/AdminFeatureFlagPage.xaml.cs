/*
 * Shows the server's feature flags in a list and lets an admin refresh, toggle, delete and add
 * them through AdminApiClient. LoadAsync fetches the full list and rebuilds the _flags collection
 * that FlagsList is bound to, with one FeatureFlagRowVm per flag. A toggle updates a single row in
 * place once the server accepts the new value. Delete and add ask the server first, then call
 * LoadAsync to rebuild the whole list. FeatureFlagRowVm holds each row's text, brushes and
 * toggle-thumb position, and RefreshDisplay derives all of these from IsEnabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Admin;

public partial class AdminFeatureFlagPage : UserControl
{
    /// <summary>
    /// Stays null when the parameterless constructor is used; LoadAsync and every click handler
    /// then return without doing anything.
    /// </summary>
    private readonly AdminApiClient? _client;
    private readonly ObservableCollection<FeatureFlagRowVm> _flags = new ObservableCollection<FeatureFlagRowVm>();
    /// <summary>
    /// Set for the length of one LoadAsync call, so a second call made while one is waiting on the
    /// server returns at once instead of running a second clear-and-fill pass alongside it.
    /// </summary>
    private bool _isLoading;

    public AdminFeatureFlagPage()
    {
        InitializeComponent();
        // The same collection instance stays bound for the page's lifetime; loads change only its
        // contents, so the binding never needs resetting.
        FlagsList.ItemsSource = _flags;
    }

    public AdminFeatureFlagPage(AdminApiClient client)
        : this()
    {
        _client = client;
    }

    public async Task LoadAsync()
    {
        if (_client == null || _isLoading)
            return;

        try
        {
            _isLoading = true;
            // Disabled while loading and re-enabled in finally, so it comes back on after success,
            // failure or an exception alike.
            RefreshButton.IsEnabled = false;
            StatusText.Text = "در حال بارگذاری...";

            AdminResult<List<FeatureFlagInfo>> result = await _client.GetFeatureFlagsAsync();
            if (!result.IsSuccess)
            {
                AppLogger.Warning("AdminFeatureFlagPage load failed: " + result.Error, "ADMIN");
                StatusText.Text = result.Error!;
                // On a failed result the old rows are dropped and the empty message is shown, so
                // stale flags are not left looking current.
                _flags.Clear();
                EmptyText.Visibility = Visibility.Visible;
                return;
            }

            _flags.Clear();
            foreach (FeatureFlagInfo f in result.Data!)
            {
                _flags.Add(FeatureFlagRowVm.From(f));
            }

            EmptyText.Visibility = _flags.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = $"آخرین به‌روزرسانی: {DateTime.Now:HH:mm:ss} | {_flags.Count} flag";
        }
        catch (Exception ex)
        {
            AppLogger.Error("AdminFeatureFlagPage.LoadAsync failed.", "ADMIN", ex);
            StatusText.Text = "خطای غیرمنتظره در بارگذاری.";
        }
        finally
        {
            _isLoading = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void ToggleFlag_Click(object sender, RoutedEventArgs e)
    {
        if (_client == null)
            return;

        // The button's Tag carries the flag name; any other sender or tag type is ignored.
        if (!(sender is Button btn) || !(btn.Tag is string name))
            return;

        // Finds the row by name, ignoring case; if a reload has removed the flag, nothing is sent.
        FeatureFlagRowVm? row = System.Linq.Enumerable.FirstOrDefault(_flags, f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (row == null)
            return;

        // The target value is the inverse of what the row currently shows, not of what the server
        // may hold now.
        bool newValue = !row.IsEnabled;

        try
        {
            AdminResult<bool> result = await _client.SetFeatureFlagAsync(name, newValue);
            if (!result.IsSuccess)
            {
                _ = MessageBox.Show("تغییر Flag ناموفق بود:\n\n" + result.Error, "پنل مدیریت", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The row changes only after the server accepts the value, so a failed result or an
            // exception leaves the switch as it was.
            row.IsEnabled = newValue;
            // Needed because the brushes, texts and ThumbAlign raise no change notification on
            // their own; without it the switch would keep its old look.
            row.RefreshDisplay();
            StatusText.Text = $"Flag «{name}» → {(newValue ? "فعال" : "غیرفعال")} | {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            AppLogger.Error("ToggleFlag failed.", "ADMIN", ex);
            _ = MessageBox.Show("خطا: " + ex.Message, "پنل مدیریت", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DeleteFlag_Click(object sender, RoutedEventArgs e)
    {
        if (_client == null)
            return;

        if (!(sender is Button btn) || !(btn.Tag is string name))
            return;

        MessageBoxResult confirm = MessageBox.Show(
            "آیا از حذف Flag «" + name + "» مطمئن هستید؟\n\n⚠️ این Flag از سیستم حذف می‌شود و کد کاربران ممکن است به آن نیاز داشته باشد.",
            "حذف Flag",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Anything but an explicit Yes, including closing the box, cancels the delete.
        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            AdminResult<bool> result = await _client.DeleteFeatureFlagAsync(name);
            if (!result.IsSuccess)
            {
                _ = MessageBox.Show("حذف Flag ناموفق بود:\n\n" + result.Error, "پنل مدیریت", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A full reload replaces the rows rather than removing one locally, so the list
            // matches what the server now holds.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("DeleteFlag failed.", "ADMIN", ex);
            _ = MessageBox.Show("خطا: " + ex.Message, "پنل مدیریت", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void AddFlagButton_Click(object sender, RoutedEventArgs e)
    {
        if (_client == null)
            return;

        // Setting Owner makes the dialog modal over the window that hosts this page.
        AddFeatureFlagDialog dialog = new AddFeatureFlagDialog { Owner = Window.GetWindow(this) };
        // Only a true result counts as confirmed; false or null means cancelled, and nothing is
        // sent.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            AdminResult<bool> result = await _client.CreateFeatureFlagAsync(dialog.FlagName, dialog.IsFlagEnabled, dialog.Description);
            if (!result.IsSuccess)
            {
                _ = MessageBox.Show("ایجاد Flag ناموفق بود:\n\n" + result.Error, "پنل مدیریت", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            await LoadAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("AddFlag failed.", "ADMIN", ex);
            _ = MessageBox.Show("خطا: " + ex.Message, "پنل مدیریت", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/// <summary>
/// Per-row view model; only IsEnabled and the properties RefreshDisplay announces raise
/// PropertyChanged, and the rest are set once in From.
/// </summary>
public sealed class FeatureFlagRowVm : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isEnabled;
    private System.Windows.HorizontalAlignment _thumbAlign;

    public string Name { get; set; } = string.Empty;
    public bool IsEnabled
    {
        get { return _isEnabled; }
        set
        {
            // Raises only on a real change, so assigning the same value is silent.
            if (_isEnabled == value)
                return;
            _isEnabled = value;
            OnPropertyChanged(nameof(IsEnabled));
        }
    }
    public string Description { get; set; } = string.Empty;
    public string UpdatedAtDisplay { get; set; } = string.Empty;
    public string UpdatedAtRaw { get; set; } = string.Empty;

    public string StatusText { get; set; } = "—";
    public Brush StatusBg { get; set; } = new SolidColorBrush(Color.FromRgb(30, 41, 59));
    public Brush StatusFg { get; set; } = new SolidColorBrush(Color.FromRgb(100, 116, 139));
    public Brush ToggleBg { get; set; } = new SolidColorBrush(Color.FromRgb(59, 130, 246));
    public string ToggleText { get; set; } = "OFF";
    public System.Windows.HorizontalAlignment ThumbAlign
    {
        get { return _thumbAlign; }
        set { _thumbAlign = value; }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Derives the status label, both status brushes, the toggle colour and text, and the thumb
    /// side from IsEnabled. Enabled puts the thumb on the right with ON; disabled puts it on the
    /// left with OFF. Call it after any change to IsEnabled.
    /// </summary>
    public void RefreshDisplay()
    {
        if (IsEnabled)
        {
            StatusText = "فعال";
            StatusBg = new SolidColorBrush(Color.FromRgb(13, 36, 26));
            StatusFg = new SolidColorBrush(Color.FromRgb(110, 231, 183));
            ToggleBg = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            ToggleText = "ON";
            ThumbAlign = System.Windows.HorizontalAlignment.Right;
        }
        else
        {
            StatusText = "غیرفعال";
            StatusBg = new SolidColorBrush(Color.FromRgb(42, 14, 20));
            StatusFg = new SolidColorBrush(Color.FromRgb(252, 165, 165));
            ToggleBg = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            ToggleText = "OFF";
            ThumbAlign = System.Windows.HorizontalAlignment.Left;
        }

        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBg));
        OnPropertyChanged(nameof(StatusFg));
        OnPropertyChanged(nameof(ToggleBg));
        OnPropertyChanged(nameof(ToggleText));
        OnPropertyChanged(nameof(ThumbAlign));
    }

    public static FeatureFlagRowVm From(FeatureFlagInfo info)
    {
        FeatureFlagRowVm vm = new FeatureFlagRowVm
        {
            Name = info.Name,
            IsEnabled = info.IsEnabled,
            Description = info.Description ?? "—",
            UpdatedAtRaw = info.UpdatedAt
        };

        try
        {
            // RoundtripKind keeps a UTC marker or offset from the string so that ToLocalTime
            // converts correctly; blank or unparsable text shows a dash.
            if (!string.IsNullOrWhiteSpace(info.UpdatedAt) && System.DateTime.TryParse(info.UpdatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out System.DateTime parsed))
            {
                vm.UpdatedAtDisplay = $"آخرین تغییر: {parsed.ToLocalTime():yyyy/MM/dd HH:mm}";
            }
            else
            {
                vm.UpdatedAtDisplay = "—";
            }
        }
        catch
        {
            vm.UpdatedAtDisplay = "—";
        }

        // Without this call the row would keep the neutral initializer brushes and the OFF text
        // whatever its state.
        vm.RefreshDisplay();

        return vm;
    }
}
