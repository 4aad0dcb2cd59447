/*
 * Drives the main window's VPN controls, the notification bell and the game library lists.
 * Switching and disconnecting go through the VPN coordinator under the _vpnSwitchInProgress guard,
 * and both end by calling RefreshCurrentVpnIpAsync. A 2-second dispatcher timer also runs that
 * refresh, which rewrites _pptpConnected and _ovpnConnected; the button-enabling and IP lookup
 * code then reads those fields. Server notifications are pulled at load and every 15 seconds,
 * deduplicated against the local store by a prefixed id, stored and shown as toasts. The unread
 * badge pulses, and the bell shakes when the count rises. LoadGames rebuilds the game cards on two
 * panels from the game manager.
 */
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using GalmeLin.Services.Vpn;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalmeLin.APP;

public partial class MainWindow : Window
{
    // ────────────────────────────────
    // VPN — Liquid Click
    // ────────────────────────────────

    // Switch into an OpenVPN ("آتشین") or PPTP ("یخی") session through
    // VpnCoordinator.
    private async Task TrySwitchVpnAsync(VpnType target)
    {
        // This guard and the flag set below run with no await between them on the UI thread, so a
        // second click cannot get past the check before the flag is set. The finally block always
        // clears it.
        if (_vpnSwitchInProgress) return;

        // isFire picks both the coordinator call and the card; any target other than OpenVpn takes
        // the PPTP path and updates the ice card.
        bool isFire = target == VpnType.OpenVpn;
        string serverName = isFire ? "آتشین" : "یخی";

        try
        {
            _vpnSwitchInProgress = true;
            SetVpnButtonsEnabled(false);
            // Because the card is now in Connecting, the 2-second poll leaves it alone until this
            // method sets its final state in one of the branches below.
            UpdateServerCardUI(isFire, "Connecting", null, null, serverName);

            var result = isFire
                ? await _vpnCoordinator.SwitchToOpenVpnAsync()
                : await _vpnCoordinator.SwitchToPptpAsync();

            // Item1 picks the branch, and Item2 carries the coordinator's message, which is logged
            // on success and shown to the user when blocked or failed.
            switch (result.Item1)
            {
                case VpnSwitchResult.Success:
                    AppLogger.Info($"VPN switch succeeded. Target={target}, Msg='{result.Item2}'", "VPN");
                    await Task.Delay(800);
                    // This refresh must run before the IP read because it rewrites _pptpConnected,
                    // which the next statement uses to choose the session; the card is still
                    // Connecting, so the refresh does not touch it.
                    await RefreshCurrentVpnIpAsync();
                    // Read the IP from whichever VPN session is actually up.
                    // For OpenVPN that means scanning the adapter; for PPTP
                    // we go through GetCurrentIpAsync.
                    string? confirmedIp = _pptpConnected
                        ? await _vpnCoordinator.GetCurrentIpAsync()
                        : TryFindOpenVpnAdapterIp();
                    // RTT is measured on the session chosen just above; a failed ping yields null,
                    // which is passed to the card as is.
                    string rtt = await GetRttAsync(_pptpConnected);
                    UpdateServerCardUI(isFire, "Connected", confirmedIp, rtt, serverName);
                    break;

                // Another session is already up; the coordinator's message is shown unchanged in
                // an information box instead of being wrapped as a technical error.
                case VpnSwitchResult.BlockedOtherConnected:
                    UpdateServerCardUI(isFire, "Failed", null, null, serverName);
                    MessageBox.Show(
                        Bidi(result.Item2),
                        "کافه بازی ها — تغییر سرور",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    break;

                case VpnSwitchResult.Failed:
                    UpdateServerCardUI(isFire, "Failed", null, null, serverName);
                    MessageBox.Show(
                        Bidi("اتصال به سرور ناموفق بود." + Environment.NewLine + Environment.NewLine
                            + TechnicalMessage(result.Item2)),
                        "کافه بازی ها — سرور",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception marks the card Failed; if that VPN is down, the next poll turns a
            // Failed card back to Idle.
            AppLogger.Error($"VPN switch failed. Target={target}", "VPN", ex);
            UpdateServerCardUI(isFire, "Failed", null, null, serverName);
            MessageBox.Show(
                Bidi("عملیات سرور با خطا مواجه شد." + Environment.NewLine + Environment.NewLine
                    + TechnicalMessage(ex.Message)),
                "کافه بازی ها",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _vpnSwitchInProgress = false;
            // The refresh runs before the buttons are re-enabled, so SetVpnButtonsEnabled(true)
            // reads connection fields that are current rather than from the last tick.
            await RefreshCurrentVpnIpAsync();
            SetVpnButtonsEnabled(true);
        }
    }

    // Fire (orange) card and the server page's button: OpenVPN.
    private async void VpnLinuxButton_Click(object sender, RoutedEventArgs e) => await TrySwitchVpnAsync(VpnType.OpenVpn);

    // Ice (blue) card and the server page's button: PPTP.
    private async void VpnMicrosoftButton_Click(object sender, RoutedEventArgs e) => await TrySwitchVpnAsync(VpnType.Pptp);

    // The poll leaves a card in "Disconnecting" alone, so this handler itself moves each card it
    // put there on to Idle or Failed.
    private async void VpnDisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        // This is the same re-entry guard as the switch flow; a click while a switch or disconnect
        // is running is ignored.
        if (_vpnSwitchInProgress) return;

        // The fields hold the last poll's state, taken before the call, and decide which cards
        // this handler moves; a session that came up after that poll gets no Disconnecting state
        // here.
        bool fire = _ovpnConnected;
        bool ice = _pptpConnected;
        try
        {
            _vpnSwitchInProgress = true;
            SetVpnButtonsEnabled(false);
            if (fire) UpdateServerCardUI(true, "Disconnecting");
            if (ice) UpdateServerCardUI(false, "Disconnecting");

            // ok decides both each touched card's final state and whether the failure message box
            // appears.
            var (ok, message) = await _vpnCoordinator.DisconnectCurrentAsync();
            if (fire) UpdateServerCardUI(true, ok ? "Idle" : "Failed");
            if (ice) UpdateServerCardUI(false, ok ? "Idle" : "Failed");
            AppLogger.Info($"VPN disconnect. Success={ok}, Msg='{message}'", "VPN");

            if (!ok)
            {
                MessageBox.Show(
                    Bidi("قطع اتصال ناموفق بود." + Environment.NewLine + Environment.NewLine + TechnicalMessage(message)),
                    "کافه بازی ها — سرور",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("VPN disconnect failed.", "VPN", ex);
            // On an exception, only the cards that were put into Disconnecting are marked Failed,
            // so the poll can take over them again.
            if (fire) UpdateServerCardUI(true, "Failed");
            if (ice) UpdateServerCardUI(false, "Failed");
        }
        finally
        {
            _vpnSwitchInProgress = false;
            // As in the switch flow, the state is refreshed first so the re-enabled buttons match
            // the real connection state.
            await RefreshCurrentVpnIpAsync();
            SetVpnButtonsEnabled(true);
        }
    }

    // Greys out both legacy buttons and both home-page mode cards while a VPN
    // switch is in flight.
    private void SetVpnButtonsEnabled(bool enabled)
    {
        try
        {
            // Disable everything when not enabled (used by switch flow).
            if (!enabled)
            {
                if (VpnLinuxButton != null) VpnLinuxButton.IsEnabled = false;
                if (VpnMicrosoftButton != null) VpnMicrosoftButton.IsEnabled = false;
                if (VpnDisconnectButton != null) VpnDisconnectButton.IsEnabled = false;
                if (HomeVpnOrangeButton != null) HomeVpnOrangeButton.IsEnabled = false;
                if (HomeVpnBlueButton != null) HomeVpnBlueButton.IsEnabled = false;
                if (HomeVpnDisconnectButton != null) HomeVpnDisconnectButton.IsEnabled = false;
                if (HomeVpnBlueDisconnectButton != null) HomeVpnBlueDisconnectButton.IsEnabled = false;
                return;
            }

            // Worked example: with only PPTP up, both connect buttons on each page are disabled
            // and the disconnect buttons enabled; with nothing up, the reverse.
            bool anyVpnUp = _pptpConnected || _ovpnConnected;

            // "Connect" buttons are disabled when any VPN is up.
            if (VpnLinuxButton != null) VpnLinuxButton.IsEnabled = !anyVpnUp;
            if (VpnMicrosoftButton != null) VpnMicrosoftButton.IsEnabled = !anyVpnUp;
            if (VpnDisconnectButton != null) VpnDisconnectButton.IsEnabled = anyVpnUp;

            if (HomeVpnOrangeButton != null) HomeVpnOrangeButton.IsEnabled = !anyVpnUp;
            if (HomeVpnBlueButton != null) HomeVpnBlueButton.IsEnabled = !anyVpnUp;
            if (HomeVpnDisconnectButton != null) HomeVpnDisconnectButton.IsEnabled = anyVpnUp;
            if (HomeVpnBlueDisconnectButton != null) HomeVpnBlueDisconnectButton.IsEnabled = anyVpnUp;
        }
        catch { /* ignore */ }
    }

    // ────────────────────────────────
    // Current VPN IP read — Liquid Click
    // ────────────────────────────────

    private void StartVpnIpRefreshTimer()
    {
        // A second call while a timer exists does nothing, so this method never attaches a second
        // Tick handler.
        if (_vpnIpRefreshTimer != null) return;

        // A DispatcherTimer raises Tick on the UI thread, so the refresh can set control
        // properties directly.
        _vpnIpRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };

        _vpnIpRefreshTimer.Tick += VpnIpRefreshTimer_Tick;
        _vpnIpRefreshTimer.Start();

        AppLogger.Info($"VPN IP refresh timer started. Interval={_vpnIpRefreshTimer.Interval.TotalSeconds}s", "VPN");
    }

    private async void VpnIpRefreshTimer_Tick(object? sender, EventArgs e)
    {
        // After shutdown cleanup each tick returns at once; the timer itself is not stopped here.
        if (_shutdownCleanupDone)
            return;

        await RefreshCurrentVpnIpAsync();
    }

    // Reads current PPTP / OpenVPN state and refreshes every VPN UI surface:
    //   1) admin VPN page (CurrentVpnIpText / CurrentVpnRttText),
    //   2) admin server page (ServerPage_IpText / ServerPage_RttText / signal bars),
    //   3) main home page (HomeVpnIpText / Home RTT / HomeVpnServerText / signal bars),
    //   4) the legacy server cards (only updated when state isn't mid-transition),
    //   5) VpnManager badge + theme environment.
    // The legacy server cards are SKIPPED while _fireConnectionState /
    // _iceConnectionState is "Connecting" or "Disconnecting" — otherwise the
    // 2-second poll would race with an in-flight switch and the cards would
    // flip back mid-click.
    private async Task RefreshCurrentVpnIpAsync()
    {
        try
        {
            string? ip = null;
            bool pptpOn = false;
            bool ovpnOn = false;

            // Each probe has its own catch, so one check that throws counts as off without losing
            // the other check's answer.
            try { pptpOn = await _vpnCoordinator.IsPptpConnectedAsync(); } catch { pptpOn = false; }
            try { ovpnOn = await _vpnCoordinator.IsOpenVpnConnectedAsync(); } catch { ovpnOn = false; }

            // These two fields are the shared connection state read by SetVpnButtonsEnabled, the
            // disconnect handler and the switch flow's IP lookup.
            _pptpConnected = pptpOn;
            _ovpnConnected = ovpnOn;

            // When both sessions report up, the PPTP address wins; the OpenVPN adapter is scanned
            // only when PPTP is down.
            if (pptpOn)
            {
                try { ip = await _vpnCoordinator.GetCurrentIpAsync(); }
                catch { ip = null; }
            }
            else if (ovpnOn)
            {
                ip = TryFindOpenVpnAdapterIp();
            }

            string? rtt = null;
            if (pptpOn || ovpnOn)
            {
                // With both sessions up, pptpOn is true, so the PPTP host is pinged and its
                // latency is what every page shows.
                rtt = await GetRttAsync(pptpOn);
            }

            // RTT history → bar chart.
            if (!string.IsNullOrWhiteSpace(rtt))
            {
                // Takes the first run of digits from the formatted text; for example "23 ms" gives
                // 23, which is pushed as one history sample.
                var m = System.Text.RegularExpressions.Regex.Match(rtt, @"(\d+)");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int rttMs))
                    PushLatencySample(rttMs);
            }
            else if (!pptpOn && !ovpnOn)
            {
                // History is cleared only when both sessions are down; a failed ping while
                // connected keeps the earlier samples.
                ClearLatencyHistory();
            }

            // ──────── Admin → VPN page ────────
            if (CurrentVpnIpText != null)
            {
                // There are three display cases: a known address, a session that is up with no
                // address yet (waiting text), or no session (dash). The server and home pages
                // below repeat this pattern.
                if (!string.IsNullOrWhiteSpace(ip))
                {
                    CurrentVpnIpText.Text = ip;
                    CurrentVpnIpText.Foreground = Brush("#6EE7B7");
                }
                else if (pptpOn || ovpnOn)
                {
                    CurrentVpnIpText.Text = "در انتظار...";
                    CurrentVpnIpText.Foreground = Brush("#FCD34D");
                }
                else
                {
                    CurrentVpnIpText.Text = "—";
                    CurrentVpnIpText.Foreground = Brush("#64748B");
                }
            }

            if (CurrentVpnRttText != null)
            {
                if (!string.IsNullOrWhiteSpace(rtt))
                {
                    CurrentVpnRttText.Text = rtt;
                    CurrentVpnRttText.Foreground = Brush("#6EE7B7");
                }
                else
                {
                    CurrentVpnRttText.Text = "—";
                    // With no RTT, the dash colour depends on whether a session is up, so a failed
                    // ping while connected looks different from being offline.
                    CurrentVpnRttText.Foreground = (pptpOn || ovpnOn) ? Brush("#FCD34D") : Brush("#64748B");
                }
            }

            // ──────── Admin → Server peek page ────────
            if (ServerPage_IpText != null)
            {
                if (!string.IsNullOrWhiteSpace(ip))
                {
                    ServerPage_IpText.Text = ip;
                    ServerPage_IpText.Foreground = Brush("#6EE7B7");
                }
                else if (pptpOn || ovpnOn)
                {
                    ServerPage_IpText.Text = "در انتظار...";
                    ServerPage_IpText.Foreground = Brush("#FCD34D");
                }
                else
                {
                    ServerPage_IpText.Text = "—";
                    ServerPage_IpText.Foreground = Brush("#64748B");
                }
            }

            if (ServerPage_RttText != null)
            {
                if (!string.IsNullOrWhiteSpace(rtt))
                {
                    ServerPage_RttText.Text = rtt;
                    ServerPage_RttText.Foreground = Brush("#6EE7B7");
                }
                else
                {
                    ServerPage_RttText.Text = "—";
                    ServerPage_RttText.Foreground = (pptpOn || ovpnOn) ? Brush("#FCD34D") : Brush("#64748B");
                }
            }

            // The bars get the text just written rather than the raw rtt, and get null if the text
            // element is absent.
            UpdateSignalBars(ServerPage_RttText?.Text,
                ServerSignal1, ServerSignal2, ServerSignal3, ServerSignal4);

            // ──────── Home → VPN page ────────
            string? vpnServerLabel = null;
            // Label order is both up first, then OpenVPN alone, then PPTP alone; with neither up
            // it stays null and the page shows a dash.
            if (pptpOn && ovpnOn) vpnServerLabel = "هر دو";
            else if (ovpnOn) vpnServerLabel = "آتشین";
            else if (pptpOn) vpnServerLabel = "یخی";

            if (HomeVpnIpText != null)
            {
                if (!string.IsNullOrWhiteSpace(ip))
                    HomeVpnIpText.Text = ip;
                else if (pptpOn || ovpnOn)
                    HomeVpnIpText.Text = "در انتظار...";
                else
                    HomeVpnIpText.Text = "—";
            }

            if (HomeVpnRttText != null)
            {
                if (!string.IsNullOrWhiteSpace(rtt))
                    HomeVpnRttText.Text = rtt;
                else if (pptpOn || ovpnOn)
                    HomeVpnRttText.Text = "—";
                else
                    HomeVpnRttText.Text = "—";
            }

            if (HomeVpnServerText != null)
                HomeVpnServerText.Text = vpnServerLabel ?? "—";

            UpdateSignalBars(HomeVpnRttText?.Text,
                HomeSignal1, HomeSignal2, HomeSignal3, HomeSignal4);

            // ──────── Legacy server cards (with race protection) ────────
            if (_fireConnectionState != "Connecting" &&
                _fireConnectionState != "Disconnecting")
            {
                // Only transitions are applied: an up session moves a card that isn't Connected to
                // Connected, and a down session returns a Connected or Failed card to Idle, while
                // an Idle card is left as is. So a card the switch marked Failed becomes Idle on
                // the next tick if that VPN is down.
                if (ovpnOn)
                {
                    if (_fireConnectionState != "Connected")
                        UpdateServerCardUI(true, "Connected", ip, rtt, "آتشین");
                }
                else if (_fireConnectionState == "Connected" ||
                         _fireConnectionState == "Failed")
                {
                    UpdateServerCardUI(true, "Idle", null, null, null);
                }
            }

            if (_iceConnectionState != "Connecting" &&
                _iceConnectionState != "Disconnecting")
            {
                // This is the same transition rule as the fire card, driven by pptpOn instead of
                // ovpnOn.
                if (pptpOn)
                {
                    if (_iceConnectionState != "Connected")
                        UpdateServerCardUI(false, "Connected", ip, rtt, "یخی");
                }
                else if (_iceConnectionState == "Connected" ||
                         _iceConnectionState == "Failed")
                {
                    UpdateServerCardUI(false, "Idle", null, null, null);
                }
            }

            // ──────── VPN badge in top bar + theme ────────
            if (MainVpnBadge != null)
            {
                // From here the badge only ever gets Connected or Disconnected; the switch's
                // in-between states are shown on the cards, not on the badge.
                if (pptpOn || ovpnOn)
                {
                    MainVpnBadge.SetState(VpnManager.VpnConnectionState.Connected);
                }
                else
                {
                    MainVpnBadge.SetState(VpnManager.VpnConnectionState.Disconnected);
                }
            }

            // This has its own try, so a theme failure is logged under ENV and does not count as a
            // failed VPN refresh.
            try
            {
                // OpenVPN takes precedence when both sessions are up, and each tick passes the
                // same 1.8 argument whatever the state.
                if (ovpnOn) SetEnvironment(EnvironmentState.Fire, 1.8);
                else if (pptpOn) SetEnvironment(EnvironmentState.Ice, 1.8);
                else SetEnvironment(EnvironmentState.Neutral, 1.8);
            }
            catch (Exception envEx)
            {
                AppLogger.Warning($"SetEnvironment failed: {envEx.Message}", "ENV");
            }
        }
        catch (Exception ex)
        {
            // Any other failure only logs a warning; the next tick tries again from scratch.
            AppLogger.Warning($"Could not refresh VPN IP. Error='{ex.Message}'", "VPN");
        }
    }

    /// <summary>
    /// Pings one fixed host for PPTP and another for OpenVPN with a 1000 ms timeout and formats a
    /// success as, for example, "23 ms". A timeout, any other status or an exception all give null.
    /// The method reads no window state: the caller picks the host through pptpOn.
    /// </summary>
    private static async Task<string?> GetRttAsync(bool pptpOn)
    {
        try
        {
            string targetIp = pptpOn ? "10.0.0.7" : "10.0.0.39";
            // The Ping instance is disposed when the method returns, on success or failure.
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(targetIp, 1000);
            return reply.Status == IPStatus.Success
                ? $"{reply.RoundtripTime} ms"
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first IPv4 address starting with the fixed prefix, taken from the first up
    /// adapter whose name or description contains TAP or OpenVPN in any case. Adapters are visited
    /// in the order the OS lists them, and null comes back when none match or enumeration throws.
    /// </summary>
    private static string? TryFindOpenVpnAdapterIp()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are not up are skipped, so an address left on a down adapter is
                // not reported.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;

                string name = nic.Name ?? string.Empty;
                string desc = nic.Description ?? string.Empty;

                bool isOpenVpnAdapter =
                    name.IndexOf("TAP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    desc.IndexOf("TAP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("OpenVPN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    desc.IndexOf("OpenVPN", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isOpenVpnAdapter) continue;

                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    // IPv6 addresses are skipped; only InterNetwork (IPv4) addresses are compared
                    // against the prefix.
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    string ip = addr.Address.ToString();
                    if (ip.StartsWith("10.0.0.", StringComparison.Ordinal))
                        return ip;
                }
            }
        }
        catch { /* ignore */ }

        return null;
    }

    // ────────────────────────────────
    // Notifications
    // ────────────────────────────────

    // Opens the per-user notification center as a modal dialog.
    private async void NotificationsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The sync runs first so newly arrived server rows are stored before the dialog opens;
            // it has its own running guard and catches its own errors.
            await RunNotificationRealtimeSyncAsync();

            // Lock the bell while the dialog is open so a second click can't
            // race with sync. Restored in finally.
            NotificationsButton.IsEnabled = false;

            var dlg = new NotificationsWindow
            {
                Owner = this
            };

            // ShowDialog blocks until the dialog closes, so the badge refresh below runs only
            // after the user has finished with it.
            dlg.ShowDialog();

            // The dialog may change the local store, so refresh the bell
            // badge to keep the unread count in step.
            await RefreshNotificationBadgeAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not open NotificationsWindow.", "NOTIFICATIONS", ex);

            MessageBox.Show(
                Bidi("باز کردن اعلان‌ها با خطا مواجه شد."
                    + Environment.NewLine + Environment.NewLine
                    + TechnicalMessage(ex.Message)),
                "کافه بازی ها",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // This runs on every path, including when the sync or the dialog threw, so the bell
            // never stays disabled.
            NotificationsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Persist + surface server-sent notification rows (FriendRequest,
    /// FriendAccepted, PrivateMessage, etc.) into the local notification store
    /// and present a toast for each newly-arrived row.
    ///
    /// Idempotency: each server notification carries its server-side row id
    /// in <see cref="Models.NotificationItem.RelatedId"/> prefixed with
    /// <c>"server-notification:"</c>. We dedupe against the local store using
    /// that prefix so rows already stored don't trigger a duplicate toast.
    /// </summary>
    private async Task HandleServerNotificationsAsync(List<ServerNotificationItem> serverNotifications)
    {
        // An empty batch returns before the local store is read.
        if (serverNotifications.Count == 0) return;

        try
        {
            // One read of the whole local store builds the set of ids already bridged, compared
            // case-insensitively like the prefix check.
            var localItems = await _notificationService.GetAllAsync();
            var existingServerIds = localItems
                .Where(item => !string.IsNullOrWhiteSpace(item.RelatedId)
                               && item.RelatedId!.StartsWith(
                                   "server-notification:",
                                   StringComparison.OrdinalIgnoreCase))
                .Select(item => item.RelatedId!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var serverNotification in serverNotifications)
            {
                // Rows without a positive server id cannot form a stable key, so they are skipped
                // without being stored or shown.
                if (serverNotification.Id <= 0) continue;

                string relatedId =
                    $"server-notification:{serverNotification.Id}";

                // Each new id is added to the set below, so duplicates inside one batch are
                // skipped too: for ids 5, 5, 0, only the first 5 is stored and toasted.
                if (existingServerIds.Contains(relatedId))
                    continue;

                // Type strings the parser doesn't know become System, which is stored but gets no
                // toast.
                NotificationType type = ParseNotificationType(serverNotification.Type);

                await _notificationService.AddAsync(
                    type,
                    serverNotification.Title,
                    serverNotification.Message,
                    relatedId,
                    serverNotification.RelatedPublicUserId,
                    serverNotification.RelatedRoomId);

                // Mark this server row as bridged BEFORE showing the toast so
                // a re-entrant refresh during toast display doesn't re-fire.
                existingServerIds.Add(relatedId);

                ShowToastForNotification(
                    type,
                    serverNotification.Title,
                    serverNotification.Message);

                AppLogger.Info(
                    $"Server notification received (realtime). ServerId={serverNotification.Id}, Type={serverNotification.Type}",
                    "NOTIFICATIONS");
            }

            // The badge is refreshed once per batch. An exception part-way through stops the rest
            // of the batch, but rows already added stay in the store.
            await RefreshNotificationBadgeAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warning(
                $"HandleServerNotifications failed. Error='{ex.Message}'",
                "NOTIFICATIONS");
        }
    }

    /// <summary>
    /// Toast surfaced by <see cref="ToastNotificationService"/>.
    /// Mapped per <see cref="Models.NotificationType"/>: emoji glyph, accent
    /// color, and a per-type auto-close timer.
    /// </summary>
    private static void ShowToastForNotification(NotificationType type, string title, string message)
    {
        try
        {
            string emoji;
            string accentColor;
            TimeSpan autoClose;

            // Only these five types get a toast; each case sets the glyph, the accent colour and
            // how long the toast stays open.
            switch (type)
            {
                case NotificationType.FriendOnline:
                    emoji = "\U0001F7E2";        // 🟢 green circle
                    accentColor = "#10B981";
                    autoClose = TimeSpan.FromSeconds(5);
                    break;
                case NotificationType.FriendInGame:
                    emoji = "\U0001F3AE";        // 🎮 game controller
                    accentColor = "#F97316";
                    autoClose = TimeSpan.FromSeconds(6);
                    break;
                case NotificationType.FriendRequest:
                    emoji = "\U0001F91D";        // 🤝 handshake
                    accentColor = "#3B82F6";
                    autoClose = TimeSpan.FromSeconds(6);
                    break;
                case NotificationType.FriendAccepted:
                    emoji = "\u2705";            // ✅ check mark
                    accentColor = "#10B981";
                    autoClose = TimeSpan.FromSeconds(5);
                    break;
                case NotificationType.PrivateMessage:
                    emoji = "\U0001F4AC";        // 💬 speech balloon
                    accentColor = "#8B5CF6";
                    autoClose = TimeSpan.FromSeconds(6);
                    break;
                default:
                    // Skip toasts for other types — they still show up in the
                    // notification list.
                    return;
            }

            // A null title falls back to a fixed caption, and a null message to empty text.
            ToastNotificationService.Instance.Show(
                emoji,
                title ?? "اعلان جدید",
                message ?? string.Empty,
                accentColor,
                autoClose);
        }
        catch (Exception ex)
        {
            // The exception is caught here so a toast failure does not abort the caller's loop
            // over the batch.
            AppLogger.Warning($"ShowToastForNotification failed: {ex.Message}", "NOTIFICATIONS");
        }
    }

    // Wired to Loaded and also called from MainWindow_Loaded, so the flag lets only the first call
    // through. The first sync runs at once, then one every 15 seconds until the window closes.
    private async void NotificationRealtimeUi_Loaded(object sender, RoutedEventArgs e)
    {
        if (_notificationRealtimeInitialized) return;
        _notificationRealtimeInitialized = true;
        // Cancelling this token source ends the wait below with OperationCanceledException, which
        // the first catch absorbs.
        _notificationWaitCts = new System.Threading.CancellationTokenSource();

        try
        {
            await RunNotificationRealtimeSyncAsync();
            // PeriodicTimer does not queue missed ticks, so a sync that takes longer than 15
            // seconds delays the next one rather than causing a burst.
            using var timer = new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(15));
            // The shutdown flag is checked before each wait; cancelling the token also ends the
            // loop.
            while (!_shutdownCleanupDone && await timer.WaitForNextTickAsync(_notificationWaitCts.Token))
            {
                await RunNotificationRealtimeSyncAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // The window closed.
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Notification realtime loop stopped. Error='{ex.Message}'", "NOTIFICATIONS");
        }
    }

    private async Task RunNotificationRealtimeSyncAsync()
    {
        // Returns when a sync is already running, for example when a bell click overlaps the
        // 15-second loop.
        if (_notificationRealtimeSyncRunning)
            return;

        if (_shutdownCleanupDone)
            return;

        var app = System.Windows.Application.Current as App;

        // There is nothing to sync without an App instance, a non-blank token and a positive user
        // id. These returns happen before the running flag is set, so they cannot leave it stuck.
        if (app is null || string.IsNullOrWhiteSpace(app.AuthToken))
            return;

        long? currentPublicUserId = app.CurrentPublicUserId;

        if (currentPublicUserId is null || currentPublicUserId.Value <= 0)
            return;

        _notificationRealtimeSyncRunning = true;

        try
        {
            // The token is trimmed before use, so surrounding whitespace is not sent to the server
            // client.
            string authToken = app.AuthToken.Trim();
            long publicUserId = currentPublicUserId.Value;

            var serverNotifications = await _serverNotificationClient.GetNewAsync(authToken, publicUserId);

            if (serverNotifications.Count > 0)
            {
                await HandleServerNotificationsAsync(serverNotifications);
            }

            // The badge is refreshed even when no new rows arrived, so the count follows the local
            // store on every cycle.
            await RefreshNotificationBadgeAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warning(
                $"Server notification sync failed. Error='{ex.Message}'",
                "NOTIFICATIONS");
        }
        finally
        {
            // Cleared on every path so the next tick or bell click can sync again.
            _notificationRealtimeSyncRunning = false;
        }
    }

    private static NotificationType ParseNotificationType(string? type)
    {
        // Matching is exact and case-sensitive after trimming: " PrivateMessage " maps to
        // PrivateMessage, but "privatemessage", null or an unknown name maps to System.
        return type?.Trim() switch
        {
            "FriendRequest" => NotificationType.FriendRequest,
            "FriendAccepted" => NotificationType.FriendAccepted,
            "FriendRejected" => NotificationType.FriendRejected,
            "RoomInvitation" => NotificationType.RoomInvitation,
            "RoomInvitationAccepted" => NotificationType.RoomInvitationAccepted,
            "RoomInvitationRejected" => NotificationType.RoomInvitationRejected,
            "RoomEvent" => NotificationType.RoomEvent,
            "PrivateMessage" => NotificationType.PrivateMessage,
            "FriendOnline" => NotificationType.FriendOnline,
            "FriendInGame" => NotificationType.FriendInGame,
            _ => NotificationType.System
        };
    }

    // ────────────────────────────────
    // Notification badge animations
    // ────────────────────────────────

    private void StartBadgePulse()
    {
        try
        {
            if (NotificationUnreadBadge == null) return;

            // FindResource throws when the resource is missing; that is caught and logged below.
            // The target is set again on every call before Begin.
            var storyboard = (Storyboard)FindResource("BadgePulseAnimation");
            Storyboard.SetTarget(storyboard, NotificationUnreadBadge);
            storyboard.Begin();
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"StartBadgePulse failed: {ex.Message}", "UI");
        }
    }

    private void StopBadgePulse()
    {
        try
        {
            if (NotificationUnreadBadge == null) return;

            // Stop acts on the same shared storyboard resource that StartBadgePulse began,
            // targeted at the same badge.
            var storyboard = (Storyboard)FindResource("BadgePulseAnimation");
            Storyboard.SetTarget(storyboard, NotificationUnreadBadge);
            storyboard.Stop();
            // The opacity is set to fully opaque after stopping, so the badge does not keep
            // whatever value the pulse was at.
            NotificationUnreadBadge.Opacity = 1.0;
        }
        catch { /* ignore */ }
    }

    private void ShakeNotificationBell()
    {
        try
        {
            if (NotificationsButton == null) return;

            // Reuse the existing TranslateTransform or create one.
            var transform = (NotificationsButton.RenderTransform as TranslateTransform)
                            ?? new TranslateTransform(0, 0);

            // If RenderTransform held some other transform type, it is replaced by the new
            // TranslateTransform, and later shakes reuse it.
            NotificationsButton.RenderTransform = transform;

            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromMilliseconds(550)
            };

            // The offsets damp down through 0, -8, 8, -6, 6, -3, 0 in 80 ms steps, reach rest at
            // 480 ms and hold there until the 550 ms duration ends.
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0,    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-8,   KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(8,    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-6,   KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(6,    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-3,   KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0,    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(480))));

            // BeginAnimation on X replaces any shake still running, so quick successive increases
            // restart the shake instead of stacking offsets.
            transform.BeginAnimation(TranslateTransform.XProperty, anim);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"ShakeNotificationBell failed: {ex.Message}", "UI");
        }
    }

    private async Task RefreshNotificationBadgeAsync()
    {
        try
        {
            int unreadCount = await _notificationService.GetUnreadCountAsync();

            // The stored count changes only when the value differs. Example: a stored 2 followed
            // by 5 shakes the bell; 5 followed by 3 only updates the stored value.
            if (unreadCount != _lastRealtimeUnreadCount)
            {
                AppLogger.Debug($"Notification unread count changed. Previous={_lastRealtimeUnreadCount}, Current={unreadCount}", "NOTIFICATIONS");

                int previous = _lastRealtimeUnreadCount;
                _lastRealtimeUnreadCount = unreadCount;

                // Shake the bell when count increases (something new arrived).
                // Skip the very first read (previous < 0).
                if (previous >= 0 && unreadCount > previous)
                {
                    ShakeNotificationBell();
                }
            }

            // Zero or fewer unread items hides the badge, stops its pulse and resets the text.
            if (unreadCount <= 0)
            {
                StopBadgePulse();
                NotificationUnreadBadge.Visibility = Visibility.Collapsed;
                NotificationUnreadCountText.Text = "0";
                return;
            }

            // Counts above 99 are capped in the text, so 150 shows as "99+". The pulse is started
            // again on every refresh that finds unread items.
            NotificationUnreadCountText.Text = unreadCount > 99 ? "99+" : unreadCount.ToString();
            NotificationUnreadBadge.Visibility = Visibility.Visible;
            StartBadgePulse();
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Could not refresh notification badge. Error='{ex.Message}'", "NOTIFICATIONS");
        }
    }

    // ────────────────────────────────
    // Games
    // ────────────────────────────────

    private void LoadGames()
    {
        try
        {
            // The home panel is cleared first; the games page panel is cleared in its own block
            // below.
            if (GamesPanel != null)
                GamesPanel.Children.Clear();

            // The list is fetched once and used for the count text, the hero counter and both
            // panels.
            var games = _gameManager.GetGames();

            if (GameCountText != null)
            {
                GameCountText.Text = games.Count == 1
                    ? "1 بازی"
                    : $"{games.Count} بازی";
            }

            if (HeroGamesCount != null)
            {
                // _lastGamesCount advances only when the hero counter exists, and the counter is
                // given the previous count and the new one.
                int previousCount = _lastGamesCount;
                _lastGamesCount = games.Count;
                AnimateNumberCounter(HeroGamesCount, previousCount, games.Count, 900);
            }

            if (GamesPanel != null)
            {
                if (games.Count == 0)
                {
                    // An empty library gets a single placeholder card instead of an empty panel.
                    GamesPanel.Children.Add(CreateEmptyLibraryCard());
                }
                else
                {
                    foreach (var game in games)
                        GamesPanel.Children.Add(CreateGameCard(game));
                }
            }

            // Games page — wrap-panel cards built the same way as on the
            // home page.
            if (GamesPagePanel_Wrap != null)
            {
                GamesPagePanel_Wrap.Children.Clear();

                if (games.Count == 0)
                {
                    GamesPagePanel_Wrap.Children.Add(CreateEmptyLibraryCard());
                }
                else
                {
                    foreach (var game in games)
                    {
                        // A new card is built for this panel rather than sharing the home panel's,
                        // since a WPF element can have only one visual parent.
                        GamesPagePanel_Wrap.Children.Add(CreateGameCard(game));
                    }
                }
            }

            // The rebuilt cards all start visible, so a search still in the box is applied again.
            FilterLocalLibraryGames(GameSearchBox?.Text);
            AppLogger.Info($"Game library loaded. Count={games.Count}", "MAIN");
        }
        catch (Exception ex)
        {
            // Any failure, including one while building cards or reapplying the filter, is logged
            // and then shown to the user with the technical message.
            AppLogger.Error("Could not load game library.", "MAIN", ex);

            MessageBox.Show(
                Bidi("بارگذاری کتابخانه بازی‌ها با خطا مواجه شد."
                    + Environment.NewLine + Environment.NewLine
                    + TechnicalMessage(ex.Message)),
                "کافه بازی ها",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
