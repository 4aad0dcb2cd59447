/*
 * Wraps the WPF message box so every message passes through TextHelper.PrepareMessage and is
 * always shown right-to-left and right-aligned.
 */
using System.Windows;
using GalmeLin.APP.Helpers;

namespace GalmeLin.APP
{
    internal static class MessageBox
    {
        private const MessageBoxOptions PersianMessageBoxOptions = MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;

        public static MessageBoxResult Show(
            string message,
            string caption = "کافه‌بازی",
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None,
            MessageBoxOptions options = MessageBoxOptions.None)
        {
            var prepared = TextHelper.PrepareMessage(message);
            // Prepared text that is null, empty or whitespace-only is replaced by a fixed fallback
            // message, so the box never opens blank.
            if (string.IsNullOrWhiteSpace(prepared))
            {
                prepared = "خطایی رخ داد.";
            }

            // The bitwise OR keeps any options the caller passed while always adding the RTL
            // flags.
            var finalOptions = options | PersianMessageBoxOptions;

            return System.Windows.MessageBox.Show(prepared, caption, button, icon, defaultResult, finalOptions);
        }
    }
}
