/*
 * Lets the user edit the display name, status message, bio and avatar of a profile passed in by
 * the caller, then saves the changes through ProfileApiClient with the given token. The form is
 * filled from the original profile on Loaded. Avatar choices are only recorded in
 * _pendingAvatarPath and _avatarMarkedForDeletion and shown in the preview, and no avatar request
 * is sent until Save. Save uploads or deletes the avatar first, then sends the trimmed text
 * fields, and closes with DialogResult true only when the profile update succeeds.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class ProfileEditWindow
{
    private readonly string _token;
    private readonly ProfileApiClient _profileClient;
    /// <summary>
    /// Profile as it was when the window opened; it fills the form, supplies the initial-letter
    /// fallback and decides whether a delete request is needed, and is never modified here.
    /// </summary>
    private readonly UserProfile _original;

    /// <summary>
    /// Non-null only after the chosen file decoded into a preview; in Save it takes precedence over
    /// deletion.
    /// </summary>
    private string? _pendingAvatarPath;   // Local file picked by user
    /// <summary>
    /// Set by Remove and cleared by choosing a new image, so whichever of the two the user did last
    /// wins.
    /// </summary>
    private bool _avatarMarkedForDeletion;

    public ProfileEditWindow(string token, UserProfile profile)
    {
        InitializeComponent();

        _token = token;
        _profileClient = new ProfileApiClient();
        _original = profile;

        Loaded += ProfileEditWindow_Loaded;
        BioBox.TextChanged += BioBox_TextChanged;
    }

    private void ProfileEditWindow_Loaded(object sender, RoutedEventArgs e)
    {
        DisplayNameBox.Text = _original.DisplayName ?? string.Empty;
        StatusMessageBox.Text = _original.StatusMessage ?? string.Empty;
        BioBox.Text = _original.Bio ?? string.Empty;
        UpdateBioCounter();
        LoadExistingAvatar();
    }

    private void LoadExistingAvatar()
    {
        // An empty or whitespace URL means the profile has no avatar, so the initial letter is
        // shown instead.
        string absoluteUrl = _original.GetAbsoluteAvatarUrl(_profileClient.BaseUrl);
        if (string.IsNullOrWhiteSpace(absoluteUrl))
        {
            ShowInitial();
            return;
        }

        // A failure while building the bitmap, such as a malformed URI, falls back to the initial
        // letter.
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(absoluteUrl, UriKind.Absolute);
            // A remote image is still downloading after EndInit and cannot be frozen then.
            // IgnoreImageCache makes WPF fetch this URL again instead of reusing a cached bitmap,
            // so a replaced avatar shows up.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bmp.EndInit();
            if (!bmp.IsDownloading)
            {
                bmp.Freeze();
            }

            AvatarPreviewImage.Source = bmp;
            AvatarPreviewImage.Visibility = Visibility.Visible;
            AvatarPreviewInitial.Visibility = Visibility.Collapsed;
        }
        catch
        {
            ShowInitial();
        }
    }

    private void ShowInitial()
    {
        // The letter comes from the original profile, so after Remove it reflects the saved name,
        // not text typed into the form.
        AvatarPreviewInitial.Text = _original.Initial;
        AvatarPreviewInitial.Visibility = Visibility.Visible;
        AvatarPreviewImage.Visibility = Visibility.Collapsed;
        AvatarPreviewImage.Source = null;
    }

    private void BioBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateBioCounter();
    }

    private void UpdateBioCounter()
    {
        // Counts UTF-16 chars, the same unit Normalize truncates by, so the counter matches the
        // 200-character limit applied on save.
        int len = BioBox.Text?.Length ?? 0;
        BioCounterText.Text = ToPersianDigits(len) + " / ۲۰۰";
    }

    /// <summary>
    /// Maps each ASCII digit to the Extended Arabic-Indic digit at the same offset from U+06F0; for
    /// example 57 becomes ۵۷, and any other character passes through unchanged.
    /// </summary>
    private static string ToPersianDigits(int value)
    {
        char[] chars = value.ToString().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] >= '0' && chars[i] <= '9')
            {
                chars[i] = (char)('۰' + (chars[i] - '0'));
            }
        }
        return new string(chars);
    }

    private void ChooseAvatarButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "انتخاب تصویر پروفایل",
            Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        string path = dialog.FileName;
        var info = new FileInfo(path);
        // Files over 500,000 bytes are rejected before decoding, leaving the current preview and
        // pending path as they were.
        if (info.Length > 500_000)
        {
            ShowError("حجم تصویر باید کمتر از ۵۰۰ کیلوبایت باشد.");
            return;
        }

        // Preview without locking the file
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, which is also what lets Freeze succeed
            // right after it.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at 256 pixels wide keeps preview memory small, with height scaled to the
            // aspect ratio; the upload later sends the original file from path.
            bmp.DecodePixelWidth = 256;
            bmp.EndInit();
            bmp.Freeze();

            AvatarPreviewImage.Source = bmp;
            AvatarPreviewImage.Visibility = Visibility.Visible;
            AvatarPreviewInitial.Visibility = Visibility.Collapsed;

            // Pending state is only updated after the image decodes, so a file that fails to load
            // is never uploaded.
            _pendingAvatarPath = path;
            _avatarMarkedForDeletion = false;
            ClearError();
        }
        catch (Exception ex)
        {
            ShowError("خطا در بارگذاری تصویر: " + ex.Message);
        }
    }

    private void RemoveAvatarButton_Click(object sender, RoutedEventArgs e)
    {
        _pendingAvatarPath = null;
        // Deletion is marked even when the original has no avatar; Save then skips the request
        // because AvatarUrl is empty.
        _avatarMarkedForDeletion = true;

        AvatarPreviewImage.Source = null;
        AvatarPreviewImage.Visibility = Visibility.Collapsed;
        ShowInitial();
        ClearError();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across all awaits so a second click cannot start a parallel
        // save; every failure path re-enables it.
        SaveButton.IsEnabled = false;
        StatusText.Text = "در حال ذخیره...";
        ClearError();

        try
        {
            // Normalize text fields
            string? displayName = Normalize(DisplayNameBox.Text, 40);
            // Limits are 40, 200 and 80 characters; an all-whitespace box yields an empty string
            // rather than null.
            string? bio = Normalize(BioBox.Text, 200);
            string? statusMessage = Normalize(StatusMessageBox.Text, 80);

            // Avatar handling: upload only on explicit user selection.
            if (_pendingAvatarPath != null)
            {
                StatusText.Text = "در حال آپلود تصویر...";
                // A failed upload stops before the text fields are sent; if the later profile
                // update fails instead, this upload has already completed.
                AvatarUploadResponse? uploadRes = await _profileClient.UploadAvatarAsync(_token, _pendingAvatarPath);
                if (uploadRes == null || !uploadRes.Success)
                {
                    ShowError("آپلود تصویر ناموفق بود.");
                    SaveButton.IsEnabled = true;
                    StatusText.Text = string.Empty;
                    return;
                }
            }
            else if (_avatarMarkedForDeletion && !string.IsNullOrWhiteSpace(_original.AvatarUrl))
            {
                StatusText.Text = "در حال حذف تصویر...";
                // A failed delete is only logged, so the text fields are still saved and the
                // window can close with DialogResult true.
                bool ok = await _profileClient.DeleteAvatarAsync(_token);
                if (!ok)
                {
                    AppLogger.Warning("Avatar delete failed (non-fatal).", "PROFILE");
                }
            }

            StatusText.Text = "در حال ذخیره اطلاعات...";
            bool profileOk = await _profileClient.UpdateMyProfileAsync(_token, displayName, bio, statusMessage);
            if (!profileOk)
            {
                ShowError("ذخیره اطلاعات ناموفق بود.");
                SaveButton.IsEnabled = true;
                StatusText.Text = string.Empty;
                return;
            }

            // A true DialogResult tells the owner the changes were saved; ProfileWindow reloads
            // the profile when it sees it.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Exceptions from any of the requests land here and the window stays open so the user
            // can retry.
            AppLogger.Error("Profile edit save failed.", "PROFILE", ex);
            ShowError("خطا در ذخیره: " + ex.Message);
            SaveButton.IsEnabled = true;
            StatusText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Returns null only for null input, an empty string for whitespace-only input, and otherwise
    /// the trimmed text cut to maxLength; for example "  abc  " gives "abc", and a 45-character
    /// name with a limit of 40 gives its first 40 characters.
    /// </summary>
    private static string? Normalize(string? raw, int maxLength)
    {
        if (raw == null)
        {
            return null;
        }

        string trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (trimmed.Length > maxLength)
        {
            return trimmed.Substring(0, maxLength);
        }

        return trimmed;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorText.Text = string.Empty;
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
