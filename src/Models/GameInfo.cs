namespace GalmeLin.APP.Models;

/// <summary>
/// مدل اطلاعات یک بازی
/// </summary>
public class GameInfo
{
    /// <summary>
    /// شناسه یکتای بازی (مثلاً: CS2, ValorantID)
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// نام بازی
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// توضیحات بازی
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// مسیر فایل اجرایی بازی
    /// </summary>
    public string ExecutablePath { get; set; } = string.Empty;

    /// <summary>
    /// آرگومان‌های اجرایی
    /// </summary>
    public string Arguments { get; set; } = string.Empty;

    /// <summary>
    /// مسیر کاری بازی
    /// </summary>
    public string WorkingDirectory { get; set; } = string.Empty;

    /// <summary>
    /// مسیر آیکون بازی
    /// </summary>
    public string IconPath { get; set; } = string.Empty;

    /// <summary>
    /// نام VPN مورد استفاده
    /// </summary>
    public string VpnConnectionName { get; set; } = string.Empty;

    /// <summary>
    /// آدرس سرور VPN
    /// </summary>
    public string VpnServerAddress { get; set; } = string.Empty;

    /// <summary>
    /// پروتکل VPN
    /// </summary>
    public string VpnProtocol { get; set; } = "OpenVPN";
}
