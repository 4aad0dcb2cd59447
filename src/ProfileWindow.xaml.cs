/*
 * Shows the signed-in user's profile, fetched with the token through ProfileApiClient, and opens
 * the edit and change-password dialogs from it. Each load, on window Loaded, on Refresh and after
 * a saved edit, runs LoadProfileAsync, which stores the result in _currentProfile and pushes it to
 * the controls through ApplyProfile and LoadAvatar. A failed load shows a message and leaves the
 * previously shown values and _currentProfile in place.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class ProfileWindow
{
    private readonly string _token;
    private readonly ProfileApiClient _profileClient;
    /// <summary>
    /// Null until the first successful load; Edit does nothing while it is null.
    /// </summary>
    private UserProfile? _currentProfile;

    public ProfileWindow(string token)
    {
        InitializeComponent();

        _token = token;
        _profileClient = new ProfileApiClient();

        Loaded += ProfileWindow_Loaded;
    }

    private async void ProfileWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadProfileAsync();
    }

    private async Task LoadProfileAsync()
    {
        try
        {
            // Hides any earlier error at the start of each attempt so a successful reload clears
            // it.
            ErrorText.Visibility = Visibility.Collapsed;

            UserProfile? profile = await _profileClient.GetMyProfileAsync(_token);
            if (profile == null)
            {
                ErrorText.Text = "دریافت اطلاعات پروفایل ناموفق بود.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            _currentProfile = profile;
            ApplyProfile(profile);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Profile window load failed.", "PROFILE", ex);
            ErrorText.Text = "خطا در بارگذاری پروفایل.";
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void ApplyProfile(UserProfile profile)
    {
        DisplayNameText.Text = profile.EffectiveDisplayName;
        UsernameText.Text = "@" + profile.Username;
        StatusMessageText.Text = profile.EffectiveStatus;
        AccountStatusText.Text = profile.IsActive ? "فعال" : "غیرفعال";
        AccountStatusText.Foreground = profile.IsActive
            ? Brush("#A7F3D0")
            : Brush("#FCA5A5");

        // Mirror status into the details card for readability
        AccountStateValueText.Text = profile.IsActive ? "فعال" : "غیرفعال";
        // The details card uses a different green than the header but the same red.
        AccountStateValueText.Foreground = profile.IsActive
            ? Brush("#6EE7B7")
            : Brush("#FCA5A5");

        BioText.Text = profile.EffectiveBio;
        PublicUserIdText.Text = profile.PublicUserId.ToString();

        // Format join date if backend provided it
        if (!string.IsNullOrWhiteSpace(profile.CreatedAtRaw)
            && DateTime.TryParse(profile.CreatedAtRaw, out DateTime created))
        {
            // DateTime.TryParse uses the current culture; a value with an offset or Z is parsed as
            // local time, while one without is Unspecified and ToLocalTime treats it as UTC. The
            // slash in the format is the culture's date separator.
            CreatedAtText.Text = created.ToLocalTime().ToString("yyyy/MM/dd");
        }
        else
        {
            // Missing or unparsable dates show a dash instead of a date.
            CreatedAtText.Text = "—";
        }

        LoadAvatar(profile);
    }

    private void LoadAvatar(UserProfile profile)
    {
        string absoluteUrl = profile.GetAbsoluteAvatarUrl(_profileClient.BaseUrl);

        if (string.IsNullOrWhiteSpace(absoluteUrl))
        {
            // Initial letter fallback
            AvatarInitialText.Text = profile.Initial;
            AvatarInitialText.Visibility = Visibility.Visible;
            AvatarImage.Visibility = Visibility.Collapsed;
            AvatarImage.Source = null;
            return;
        }

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(absoluteUrl, UriKind.Absolute);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bmp.EndInit();
            // A remote bitmap that is still downloading cannot be frozen, so it is only frozen
            // when already complete.
            if (!bmp.IsDownloading)
            {
                bmp.Freeze();
            }

            AvatarImage.Source = bmp;
            AvatarImage.Visibility = Visibility.Visible;
            AvatarInitialText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Unlike the edit window, a failure here is logged before falling back to the initial
            // letter.
            AppLogger.Warning("Avatar load failed: " + ex.Message, "PROFILE");
            AvatarInitialText.Text = profile.Initial;
            AvatarInitialText.Visibility = Visibility.Visible;
            AvatarImage.Visibility = Visibility.Collapsed;
            AvatarImage.Source = null;
        }
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProfile == null)
        {
            return;
        }

        // Passes the same profile object this window shows; the edit dialog reads it to fill its
        // form.
        var editWindow = new ProfileEditWindow(_token, _currentProfile)
        {
            Owner = this
        };

        // ShowDialog blocks until the edit window closes; only a true result, set after a
        // successful save, triggers a reload.
        bool? result = editWindow.ShowDialog();
        if (result == true)
        {
            await LoadProfileAsync();
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadProfileAsync();
    }

    private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty or whitespace token shows a warning and skips opening the dialog.
            if (string.IsNullOrWhiteSpace(_token))
            {
                System.Windows.MessageBox.Show(
                    "نشست کاربر معتبر نیست. لطفاً دوباره وارد شوید.",
                    "تغییر پسورد",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            var changePasswordWindow = new GalmeLin.APP.Admin.ChangePasswordWindow(_token)
            {
                Owner = this
            };
            changePasswordWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            AppLogger.Error("ChangePasswordWindow open failed.", "PROFILE", ex);
            // The error message box gets its own try so a failure while showing it does not escape
            // the click handler.
            try
            {
                System.Windows.MessageBox.Show(
                    "باز کردن پنجره تغییر پسورد ناموفق بود.\n\n" + ex.Message,
                    "تغییر پسورد",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            catch
            {
                // UI already unavailable
            }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static System.Windows.Media.SolidColorBrush Brush(string hex)
    {
        // ConvertFromString accepts strings such as "#A7F3D0" and returns an object, hence the
        // cast to Color; the brush is frozen so it cannot be changed afterwards.
        var c = System.Windows.Media.ColorConverter.ConvertFromString(hex);
        var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)c);
        b.Freeze();
        return b;
    }
}
