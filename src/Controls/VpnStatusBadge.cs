/*
 * Shows the VPN state as a coloured dot and a label, both painted by the one brush that SetState
 * picks. On load a five-second DispatcherTimer drives RefreshAsync. RefreshAsync asks VpnManager
 * whether the default connection is up and can only set Connected or Disconnected. Connecting and
 * Failed appear only when a caller passes them to SetState. The _refreshing flag drops ticks that
 * arrive during a slow check. The timer stops on Unloaded and starts again on the next Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Controls
{
    /// <summary>
    /// A dot and a label for the VPN connection state. While loaded it polls the default
    /// connection itself, unless DisableAutoRefresh was called or a caller drives the state
    /// between BeginExternalUpdate and EndExternalUpdate.
    /// </summary>
    public class VpnStatusBadge : UserControl
    {
        private readonly Ellipse _dot = new() { Width = 10, Height = 10, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _label = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so RefreshAsync and SetState touch the
        /// controls without marshalling.
        /// </summary>
        private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        private readonly VpnManager _vpnManager = new();
        private bool _autoRefresh = true;
        private bool _externalUpdate;
        private bool _refreshing;

        public VpnStatusBadge()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(_dot);
            panel.Children.Add(_label);
            Content = panel;
            // Shown until the first check completes.
            SetState(VpnManager.VpnConnectionState.Disconnected);

            _pollTimer.Tick += async (_, _) => await RefreshAsync();
            Loaded += async (_, _) =>
            {
                // Checked on every Loaded, so once DisableAutoRefresh has run, unloading and
                // reloading the control never restarts polling.
                if (!_autoRefresh)
                    return;

                _pollTimer.Start();
                await RefreshAsync();
            };
            Unloaded += (_, _) => _pollTimer.Stop();
        }

        public void SetState(VpnManager.VpnConnectionState state)
        {
            // Any state not listed, Disconnected included, falls to the default colour and text.
            var (color, text) = state switch
            {
                VpnManager.VpnConnectionState.Connected => ("#22C55E", "VPN متصل"),
                VpnManager.VpnConnectionState.Connecting => ("#3B82F6", "در حال اتصال VPN..."),
                VpnManager.VpnConnectionState.Failed => ("#EF4444", "اتصال VPN ناموفق"),
                _ => ("#64748B", "VPN قطع")
            };

            // The hex strings above are parsed by ColorConverter. The brush is frozen because the
            // dot and the label share it and it never changes.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            _dot.Fill = brush;
            _label.Foreground = brush;
            _label.Text = text;
        }

        public async Task RefreshAsync()
        {
            if (_externalUpdate || _refreshing)
                return;

            _refreshing = true;
            try
            {
                var connected = await _vpnManager.IsDefaultConnectedAsync();
                // Checked again after the await. If BeginExternalUpdate ran while the query was
                // pending, the stale result is dropped rather than overwriting the caller's state.
                if (!_externalUpdate)
                {
                    SetState(connected
                        ? VpnManager.VpnConnectionState.Connected
                        : VpnManager.VpnConnectionState.Disconnected);
                }
            }
            catch (Exception ex)
            {
                // A failed check is logged as a warning and the state already shown stays.
                AppLogger.Warning($"VPN badge refresh failed: {ex.Message}", "VPN");
            }
            finally
            {
                // Cleared in finally, so a failed check never blocks later ticks.
                _refreshing = false;
            }
        }

        public void DisableAutoRefresh()
        {
            _autoRefresh = false;
            // Stops a timer that is already running. The Loaded handler reads the flag, so polling
            // will not start again.
            _pollTimer.Stop();
        }

        public void BeginExternalUpdate()
        {
            // The timer keeps ticking, but each tick returns at once until EndExternalUpdate.
            _externalUpdate = true;
        }

        public void EndExternalUpdate()
        {
            // Polling resumes on the next tick or RefreshAsync call; nothing refreshes
            // immediately.
            _externalUpdate = false;
        }
    }
}
