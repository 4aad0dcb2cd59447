/*
 * Modal WPF dialog that collects a feature flag's name, initial enabled state and optional
 * description. SaveButton_Click validates the name and sets the three public properties only when
 * every check passes, then closes with DialogResult true, so callers should read them only after
 * ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Input;

namespace GalmeLin.APP.Admin;

public partial class AddFeatureFlagDialog : Window
{
    /// <summary>نام نهایی Flag (فقط حروف و اعداد و . و - و _)</summary>
    public string FlagName { get; private set; } = string.Empty;

    /// <summary>فعال یا غیرفعال به‌صورت اولیه</summary>
    public bool IsFlagEnabled { get; private set; } = true;

    /// <summary>توضیحات (اختیاری)</summary>
    public string? Description { get; private set; }

    public AddFeatureFlagDialog()
    {
        InitializeComponent();
        // Focus is set once the window has loaded, so the name box can take keyboard focus as the
        // dialog appears.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
        };
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the state check and the empty catch
        // keep a stray click from raising.
        try { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); } catch { /* ignore */ }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is trimmed first, so surrounding spaces count toward neither the length limit
        // nor the character check.
        var name = NameBox.Text?.Trim() ?? string.Empty;

        // ---- Validation ----
        if (string.IsNullOrWhiteSpace(name))
        {
            ErrorText.Text = "نام Flag الزامی است.";
            NameBox.Focus();
            return;
        }

        if (name.Length > 100)
        {
            ErrorText.Text = "نام Flag حداکثر ۱۰۰ کاراکتر.";
            return;
        }

        // فقط حروف + اعداد + . - _
        foreach (var ch in name)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. For
            // example, "beta.v2" passes and "my flag" fails at the space.
            if (!(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_'))
            {
                ErrorText.Text = "نام فقط می‌تواند شامل حروف، اعداد، . و - و _ باشد.";
                return;
            }
        }

        FlagName      = name;
        IsFlagEnabled = EnabledCheck.IsChecked == true;

        var desc = DescBox.Text?.Trim();
        // A blank or whitespace-only description is stored as null.
        Description = string.IsNullOrWhiteSpace(desc) ? null : desc;

        DialogResult = true;
        Close();
    }
}
