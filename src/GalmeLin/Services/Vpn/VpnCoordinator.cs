/*
 * Keeps PPTP and OpenVPN mutually exclusive: each switch refuses to connect while the other tunnel
 * is up. After a successful or already existing connection, it records the chosen type through
 * VpnPreferenceService. PPTP is driven through PptpProvider directly, while OpenVPN is reached
 * only through three callbacks that the owner assigns after construction; if the status callback
 * is unset, OpenVPN reads as disconnected. Every public method turns exceptions into a failed
 * result instead of throwing.
 */
using System;
using System.Threading.Tasks;

namespace GalmeLin.Services.Vpn
{
    /// <summary>
    /// BlockedOtherConnected means the other tunnel was up and nothing was attempted; Failed covers
    /// missing configuration, connect failures and exceptions.
    /// </summary>
    public enum VpnSwitchResult
    {
        Success,
        BlockedOtherConnected,
        Failed
    }

    public sealed class VpnCoordinator
    {
        public const string MsgBlockedByOpenVpn =
            "شما در حال حاضر به سرور آتشین متصل هستید.\n" +
            "ابتدا از این سرور قطع شوید، سپس می‌توانید به سرور یخی متصل شوید.";

        public const string MsgBlockedByPptp =
            "شما در حال حاضر به سرور یخی متصل هستید.\n" +
            "ابتدا از این سرور قطع شوید، سپس می‌توانید به سرور آتشین متصل شوید.";

        private readonly PptpProvider _pptp;
        private readonly VpnPreferenceService _prefs;

        /// <summary>
        /// These are set after construction. SwitchToOpenVpnAsync needs the status and connect
        /// callbacks, while DisconnectCurrentAsync needs the disconnect callback only when OpenVPN
        /// is up.
        /// </summary>
        public Func<Task<bool>> IsOpenVpnConnectedAsyncCallback { get; set; }
        public Func<Task<(bool Success, string Message)>> OpenVpnConnectAsyncCallback { get; set; }
        public Func<Task<(bool Success, string Message)>> OpenVpnDisconnectAsyncCallback { get; set; }

        public VpnCoordinator(PptpProvider pptp, VpnPreferenceService prefs)
        {
            _pptp = pptp ?? throw new ArgumentNullException(nameof(pptp));
            _prefs = prefs ?? throw new ArgumentNullException(nameof(prefs));
        }

        public async Task<(VpnSwitchResult Result, string Message)> SwitchToOpenVpnAsync()
        {
            try
            {
                // The block check runs before the callback check, so a connected PPTP tunnel is
                // reported even when OpenVPN is not configured.
                if (await IsPptpConnectedAsync().ConfigureAwait(false))
                {
                    return (VpnSwitchResult.BlockedOtherConnected, MsgBlockedByPptp);
                }

                if (IsOpenVpnConnectedAsyncCallback == null ||
                    OpenVpnConnectAsyncCallback == null)
                {
                    return (VpnSwitchResult.Failed, "تنظیمات سرور آتشین کامل نیست.");
                }

                // Being already connected still counts as success and saves the preference again.
                if (await IsOpenVpnConnectedAsync().ConfigureAwait(false))
                {
                    await _prefs.SaveAsync(VpnType.OpenVpn).ConfigureAwait(false);
                    return (VpnSwitchResult.Success, "قبلاً به سرور آتشین متصل هستید.");
                }

                var (ok, msg) = await OpenVpnConnectAsyncCallback().ConfigureAwait(false);
                if (ok)
                {
                    await _prefs.SaveAsync(VpnType.OpenVpn).ConfigureAwait(false);
                    return (VpnSwitchResult.Success,
                        string.IsNullOrWhiteSpace(msg) ? "اتصال به سرور آتشین برقرار شد." : msg);
                }

                // The callback's own message is passed through when it is not blank; otherwise a
                // fixed message is used.
                return (VpnSwitchResult.Failed, string.IsNullOrWhiteSpace(msg) ? "اتصال به سرور آتشین ناموفق بود." : msg);
            }
            catch (Exception ex)
            {
                return (VpnSwitchResult.Failed, "خطا در جابجایی به سرور آتشین: " + ex.Message);
            }
        }

        public async Task<(VpnSwitchResult Result, string Message)> SwitchToPptpAsync()
        {
            try
            {
                if (await IsOpenVpnConnectedAsync().ConfigureAwait(false))
                {
                    return (VpnSwitchResult.BlockedOtherConnected, MsgBlockedByOpenVpn);
                }

                if (await IsPptpConnectedAsync().ConfigureAwait(false))
                {
                    await _prefs.SaveAsync(VpnType.Pptp).ConfigureAwait(false);
                    return (VpnSwitchResult.Success, "قبلاً به سرور یخی متصل هستید.");
                }

                // PptpProvider.ConnectAsync reports failures as a tuple rather than throwing, so
                // its message reaches the caller unless it is blank.
                var (ok, msg) = await _pptp.ConnectAsync().ConfigureAwait(false);
                if (ok)
                {
                    await _prefs.SaveAsync(VpnType.Pptp).ConfigureAwait(false);
                    return (VpnSwitchResult.Success,
                        string.IsNullOrWhiteSpace(msg) ? "اتصال به سرور یخی برقرار شد." : msg);
                }

                return (VpnSwitchResult.Failed, string.IsNullOrWhiteSpace(msg) ? "اتصال به سرور یخی ناموفق بود." : msg);
            }
            catch (Exception ex)
            {
                return (VpnSwitchResult.Failed, "خطا در جابجایی به سرور یخی: " + ex.Message);
            }
        }

        public async Task<(bool Success, string Message)> DisconnectCurrentAsync()
        {
            try
            {
                // PPTP is checked first, and only one tunnel is disconnected per call. With
                // neither tunnel up, the result is success.
                if (await IsPptpConnectedAsync().ConfigureAwait(false))
                {
                    return await _pptp.DisconnectAsync().ConfigureAwait(false);
                }

                if (await IsOpenVpnConnectedAsync().ConfigureAwait(false))
                {
                    if (OpenVpnDisconnectAsyncCallback == null)
                    {
                        return (false, "تنظیمات سرور آتشین کامل نیست.");
                    }

                    return await OpenVpnDisconnectAsyncCallback().ConfigureAwait(false);
                }

                return (true, "در حال حاضر به هیچ سروری متصل نیستید.");
            }
            catch (Exception ex)
            {
                return (false, "خطا در قطع اتصال: " + ex.Message);
            }
        }

        public async Task<bool> IsOpenVpnConnectedAsync()
        {
            // A missing callback and a throwing callback both read as disconnected, which lets
            // SwitchToPptpAsync go ahead.
            if (IsOpenVpnConnectedAsyncCallback == null) return false;
            try { return await IsOpenVpnConnectedAsyncCallback().ConfigureAwait(false); }
            catch { return false; }
        }

        /// <summary>
        /// This goes through PptpProvider's 15-second cache, so a change made outside PptpProvider
        /// may show only after the cache expires. ConnectAsync and DisconnectAsync clear the cache
        /// themselves.
        /// </summary>
        public async Task<bool> IsPptpConnectedAsync()
        {
            try { return await _pptp.IsConnectedAsync().ConfigureAwait(false); }
            catch { return false; }
        }

        public async Task<string> GetCurrentIpAsync()
        {
            try
            {
                // Only the PPTP address is looked up, so null is returned when PPTP is down, even
                // if OpenVPN is connected.
                if (await IsPptpConnectedAsync().ConfigureAwait(false))
                {
                    return await _pptp.GetPptpAddressAsync().ConfigureAwait(false);
                }
                return null;
            }
            catch { return null; }
        }
    }
}
