namespace GalmeLin.APP.Helpers;

public static class TextHelper
{
    // Trims and turns null into "". Case is kept: the results are compared as ids.
    public static string Clean(string? value) => value?.Trim() ?? string.Empty;

    // Message text for the right-to-left message box.
    public static string PrepareMessage(string? message) => Clean(message).Replace("\r\n", "\n");
}
