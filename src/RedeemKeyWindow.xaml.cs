using GalmeLin.APP.Services;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalmeLin.APP;

public partial class RedeemKeyWindow : Window
{
    // ═══════════════════════════════════════════════════════════════════════
    // 📝 فرمت کلید: CBZ-PREM-XXXX-XXXX
    // ═══════════════════════════════════════════════════════════════════════
    private static readonly Regex ValidKeyRegex = new(
        @"^CBZ-PREM-[A-Z0-9]{4}-[A-Z0-9]{4}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// This strips everything except ASCII letters, digits and hyphens, so spaces and other
    /// separators in typed or pasted keys disappear.
    /// </summary>
    private static readonly Regex CleanupRegex = new(
        @"[^A-Za-z0-9\-]",
        RegexOptions.Compiled);

    // Brushes ثابت و فریز شده
    private static readonly SolidColorBrush ErrorBrush = CreateFrozenBrush(239, 68, 68);   // #EF4444
    private static readonly SolidColorBrush SuccessBrush = CreateFrozenBrush(16, 185, 129);  // #10B981

    private bool _isProcessing;

    public RedeemKeyWindow()
    {
        InitializeComponent();

        // Event Handlers
        KeyInput.TextChanged += KeyInput_TextChanged;
        KeyInput.KeyDown += KeyInput_KeyDown;

        // Paste Handler
        DataObject.AddPastingHandler(KeyInput, KeyInput_OnPaste);

        // فوکوس و حرکت پنجره
        Loaded += (_, _) =>
        {
            KeyInput.Focus();
            KeyInput.CaretIndex = KeyInput.Text?.Length ?? 0;
            UpdateActivateButtonState();
        };

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws if the left button is no longer down when it runs, so that
                // failure is swallowed.
                try { DragMove(); } catch { }
            }
        };
    }

    // ═══════════════════════════════════════════════════════════════════════
    // 📝 خودکار کردن فرمت کلید
    // ═══════════════════════════════════════════════════════════════════════
    private void KeyInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            ErrorBox.Visibility = Visibility.Collapsed;
            InfoBox.Visibility = Visibility.Collapsed;

            string raw = KeyInput.Text ?? string.Empty;
            // The text is uppercased first so that the ordinal "CBZPREM" check and the uppercase
            // output do not depend on how the key was typed.
            string clean = CleanupRegex.Replace(raw.ToUpperInvariant(), string.Empty);

            // 8 کاراکتر خالی → فرمت کامل با جداکننده
            if (clean.Length == 8 && !clean.Contains('-'))
                clean = $"CBZ-PREM-{clean[..4]}-{clean[4..]}";
            // شامل prefix بدون خط تیره
            else if (clean.StartsWith("CBZPREM", StringComparison.Ordinal) &&
                     clean.Length == 15 && !clean.Contains('-'))
            {
                // For example, 15 characters "CBZPREMA3K9M7P2" lose the 7-character prefix,
                // leaving "A3K9M7P2" to split 4+4.
                string suffix = clean[7..]; // حذف CBZPREM
                clean = $"CBZ-PREM-{suffix[..4]}-{suffix[4..]}";
            }

            // محدود به 18 کاراکتر
            if (clean.Length > 18) clean = clean[..18];

            // Assigning Text raises TextChanged again. The second pass produces the same string
            // and stops here, which prevents endless recursion.
            if (!string.Equals(KeyInput.Text, clean, StringComparison.Ordinal))
            {
                int savedCaret = KeyInput.CaretIndex;
                KeyInput.Text = clean;
                // The caret keeps its position but is clamped, because the new text may be
                // shorter.
                KeyInput.CaretIndex = Math.Min(savedCaret, clean.Length);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"KeyInput formatting failed: {ex.Message}", "SUBSCRIPTION");
        }
        finally
        {
            // This runs in finally so the button follows the text even when formatting throws.
            UpdateActivateButtonState();
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // 📋 هندلینگ Paste
    // ═══════════════════════════════════════════════════════════════════════
    private void KeyInput_OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        try
        {
            if (!e.DataObject.GetDataPresent(typeof(string))) return;

            string? pasted = e.DataObject.GetData(typeof(string)) as string;
            if (string.IsNullOrEmpty(pasted)) return;

            string clean = CleanupRegex.Replace(pasted.ToUpperInvariant(), string.Empty);

            // فرمت کردن مشابه TextChanged
            if (clean.Length == 8 && !clean.Contains('-'))
                clean = $"CBZ-PREM-{clean[..4]}-{clean[4..]}";
            else if (clean.StartsWith("CBZPREM", StringComparison.Ordinal) &&
                     clean.Length == 15 && !clean.Contains('-'))
            {
                string suffix = clean[7..];
                clean = $"CBZ-PREM-{suffix[..4]}-{suffix[4..]}";
            }

            if (clean.Length > 18) clean = clean[..18];
            // Only the pasted fragment is normalized here. TextChanged then reformats and trims
            // the combined text.
            e.DataObject = new DataObject(DataFormats.Text, clean);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Paste normalization failed: {ex.Message}", "SUBSCRIPTION");
        }
        finally
        {
            // The paste is not applied yet when this handler runs, so the button check is deferred
            // until the new text is in place.
            Dispatcher.BeginInvoke(
                (Action)UpdateActivateButtonState,
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // ✅ اعتبارسنجی
    // ═══════════════════════════════════════════════════════════════════════
    private static bool IsValidKeyFormat(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        try { return ValidKeyRegex.IsMatch(key.Trim()); }
        catch { return false; }
    }

    private void UpdateActivateButtonState()
    {
        try
        {
            bool ok = IsValidKeyFormat((KeyInput.Text ?? string.Empty).Trim()) && !_isProcessing;
            ActivateButton.IsEnabled = ok;
        }
        catch { ActivateButton.IsEnabled = false; }
    }

    private void KeyInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter with an invalid key is left unhandled and does nothing here.
        if (e.Key == Key.Enter && !_isProcessing)
        {
            if (IsValidKeyFormat(KeyInput.Text))
            {
                e.Handled = true;
                ProcessRedeemAsync(); // ✅ بدون await — چون handled شده
                return;
            }
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        await ProcessRedeemAsync();
    }

    // ═══════════════════════════════════════════════════════════════════════
    // 🔄 فرآیند فعال‌سازی
    // ═══════════════════════════════════════════════════════════════════════
    private async System.Threading.Tasks.Task ProcessRedeemAsync()
    {
        // Enter and the button can both start a redeem, and this guard lets only one run at a
        // time.
        if (_isProcessing) return;

        string key = (KeyInput.Text ?? string.Empty).Trim();
        if (!IsValidKeyFormat(key))
        {
            ShowError("فرمت کد نامعتبر است. مثال: CBZ-PREM-A3K9-M7P2");
            return;
        }

        // The flag is set before the first await so that a second trigger during the request
        // returns early.
        _isProcessing = true;
        SetBusyState(true);

        try
        {
            var result = await SubscriptionManager.RedeemAsync(key);
            if (result.Success)
            {
                ShowInfo($"✅ {result.Message}\n" +
                         $"تیر: {result.Tier}\n" +
                         $"انقضا: {result.EndDate:yyyy/MM/dd}");

                ActivateIcon.Text = "✅";
                ActivateText.Text = "فعال شد!";

                // The pause leaves the tier and expiry visible before the dialog closes.
                await System.Threading.Tasks.Task.Delay(1500);
                // Setting DialogResult is only valid when the window was opened with ShowDialog.
                // The caller receives true.
                DialogResult = true;
                Close();
            }
            else
            {
                ShowError(result.Error ?? "خطا در فعال‌سازی کد.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Redeem failed", "SUBSCRIPTION", ex);
            ShowError("خطای غیرمنتظره در فعال‌سازی.");
        }
        finally
        {
            // The flag must be cleared before SetBusyState, because SetBusyState re-checks the
            // button state and would keep it disabled while the flag is still set.
            _isProcessing = false;
            SetBusyState(false);
        }
    }

    /// <summary>
    /// ✅ فعال/غیرفعال کردن ورودی کلید و دکمه فعال‌سازی + نمایش وضعیت loading.
    /// بعد از آزاد شدن، فوکوس و UI به حالت اولیه برمی‌گردد.
    /// </summary>
    private void SetBusyState(bool busy)
    {
        // فعال/غیرفعال کردن ورودی کلید
        KeyInput.IsEnabled = !busy;

        // While busy the button is forced off. When the request ends, it is re-enabled only if the
        // current text is still a valid key.
        if (busy)
        {
            ActivateButton.IsEnabled = false;
            ActivateText.Text = "در حال بررسی...";
            ActivateIcon.Text = "⏳";
        }
        else
        {
            ActivateText.Text = "فعال‌سازی";
            ActivateIcon.Text = "✅";

            // اول ActivateButton رو فعال کن، بعد فوکوس
            UpdateActivateButtonState();

            try
            {
                KeyInput.Focus();
                KeyInput.CaretIndex = KeyInput.Text?.Length ?? 0;
            }
            catch { /* بعضی مواقع فوکوس ممکنه نیاد، اشکالی نداره */ }
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // 🎨 Brush ها
    // ═══════════════════════════════════════════════════════════════════════
    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        // Frozen brushes are immutable, so the two static instances are shared on every error or
        // success display.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
        InfoBox.Visibility = Visibility.Collapsed;
        // ✅ فریز شده — بدون allocate
        InputBorder.BorderBrush = ErrorBrush;
    }

    private void ShowInfo(string message)
    {
        InfoText.Text = message;
        InfoBox.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        InputBorder.BorderBrush = SuccessBrush;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
