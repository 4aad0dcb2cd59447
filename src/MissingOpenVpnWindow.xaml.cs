/*
 * Shows a modal prompt that lets the user install the OpenVPN runtime or skip it, and reports the
 * outcome through two flags and DialogResult. The install handler calls
 * OpenVpnProvider.TryInstallAsync with both buttons locked and progress shown in StatusText. On
 * success it sets both flags, shows a success message, then closes with DialogResult true. On a
 * failed result or an exception it logs, shows an error, and unlocks the buttons with a retry
 * label. Skip clears both flags and closes with false.
 */
using System;
using System.Windows;
using System.Windows.Media;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class MissingOpenVpnWindow : Window
{
    private readonly OpenVpnProvider _openVpnProvider;
    /// <summary>
    /// Re-entrancy guard for the async void click handler, so a second click while TryInstallAsync
    /// is pending does nothing.
    /// </summary>
    private bool _installing;

    /// <summary>
    /// Set to true only on the success path and reset to false by Skip.
    /// </summary>
    public bool InstallRequested { get; private set; }

    public bool InstallSucceeded { get; private set; }

    public MissingOpenVpnWindow()
    {
        InitializeComponent();
        _openVpnProvider = new OpenVpnProvider();
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_installing)
        {
            return;
        }

        _installing = true;
        InstallButton.IsEnabled = false;
        SkipButton.IsEnabled = false;
        InstallButton.Content = "در حال نصب...";
        StatusText.Foreground = Brush("#93C5FD");
        StatusText.Text = "لطفاً منتظر بمانید...";

        try
        {
            var result = await _openVpnProvider.TryInstallAsync();

            if (result.Success)
            {
                InstallSucceeded = true;
                InstallRequested = true;
                StatusText.Foreground = Brush("#6EE7B7");
                StatusText.Text = "OpenVPN با موفقیت نصب شد.";

                // Keeps the success message on screen for 700 ms before the dialog closes.
                await System.Threading.Tasks.Task.Delay(700);

                DialogResult = true;
                Close();
                // The finally block still runs after this return, so the buttons are re-enabled on
                // a window that is already closing.
                return;
            }

            StatusText.Foreground = Brush("#FCA5A5");
            // Falls back to a generic message when the provider returns no error text.
            StatusText.Text = string.IsNullOrWhiteSpace(result.Error)
                ? "نصب OpenVPN ناموفق بود."
                : result.Error;

            AppLogger.Warning(
                "OpenVPN runtime installation failed. Error='" + (result.Error ?? "") + "'",
                "NETWORK");
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                "OpenVPN runtime installation threw an exception.",
                "NETWORK",
                ex);

            StatusText.Foreground = Brush("#FCA5A5");
            StatusText.Text = "خطای غیرمنتظره در نصب OpenVPN.";
        }
        finally
        {
            _installing = false;
            InstallButton.IsEnabled = true;
            SkipButton.IsEnabled = true;
            InstallButton.Content = "تلاش مجدد";
        }
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        InstallRequested = false;
        InstallSucceeded = false;
        DialogResult = false;
        Close();
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so WPF skips change tracking for it.
        brush.Freeze();
        return brush;
    }
}
