/*
 * Runs the lobby for one room and one player as a WPF window. Three dispatcher timers poll the
 * room every 2 s, the chat every 2 s and peer pings every 3 s, and redraw the player and chat
 * panels from each result. Each room poll compares player names with the previous poll to raise
 * join, leave and game-start notifications, and reports this machine's VPN address as presence.
 * When the server marks the game started, a one-time launch waits for the VPN connect begun on
 * load, makes sure the VPN is up, starts the game executable and waits for it to exit. Voice clips
 * are recorded, checked and uploaded. Bool flags keep each async path from running twice at once,
 * and `_leavingRoom` and `_gameStarted` stop polling and lock the controls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class LobbyWindow : Window
    {
        /// <summary>
        /// Service objects are created in the constructor and live as long as the window;
        /// `_voiceMessageService` is built on the same `_roomClient` instance, so both share one
        /// client.
        /// </summary>
        private readonly RoomClient _roomClient;
        private readonly GameManager _gameManager;
        private readonly VpnManager _vpnManager;

        private readonly string _roomId;
        private readonly string _playerName;
        /// <summary>
        /// Dispatcher timers tick on the UI thread, so their handlers may touch controls directly.
        /// An async tick can still overlap the previous one, which is why each refresh method has
        /// its own busy flag.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        private readonly DispatcherTimer _chatRefreshTimer;
        private readonly DispatcherTimer _pingRefreshTimer;
        private readonly NotificationService _notificationService;
        private readonly VoiceRecorderService _voiceRecorder;
        private readonly VoiceMessageService _voiceMessageService;

        /// <summary>
        /// Exists only while an upload runs. `CleanupVoiceAsync` cancels it when the window closes
        /// or the player leaves, and the `finally` in `StopAndUploadVoiceAsync` disposes it and
        /// sets it back to null.
        /// </summary>
        private CancellationTokenSource? _voiceUploadCancellationTokenSource;
        private bool _voiceUploading;
        /// <summary>
        /// Player names from the last room poll, trimmed and compared case-insensitively.
        /// `SyncRoomEventNotificationsAsync` diffs the next poll against this set to find who
        /// joined or left.
        /// </summary>
        private readonly HashSet<string> _knownRoomPlayers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays false until the first snapshot is taken. Players who are already in the room when
        /// the lobby opens therefore never produce a join notification.
        /// </summary>
        private bool _roomEventBaselineInitialized;

        /// <summary>
        /// Set by the Leave button before it cleans up. Every refresh, send and voice path checks
        /// it so they stop early, and the Closed handler checks it so the room is not left a second
        /// time.
        /// </summary>
        private bool _leavingRoom;
        private bool _isHost;
        private bool _isReady;
        private bool _gameStarted;
        /// <summary>
        /// Makes the game launch happen once per window, even though both a room poll and the Start
        /// button can see `GameStarted` become true.
        /// </summary>
        private bool _gameLaunchTriggered;

        private string _vpnConnectionName = string.Empty;
        private string _vpnServerAddress = string.Empty;
        private string _vpnProtocol = "OpenVPN";
        private string _executablePath = string.Empty;
        private string _workingDirectory = string.Empty;
        private string _gameArguments = string.Empty;
        private bool _vpnWasAlreadyConnected;
        /// <summary>
        /// True only when `ConnectVpnOnLobbyJoinAsync` made the connection itself. Only then does
        /// closing the window disconnect the VPN; a connection that already existed is left as it
        /// is.
        /// </summary>
        private bool _vpnConnectedByLobby;
        /// <summary>
        /// The connect attempt started on load. The game launch and the disconnect on close both
        /// await it first, so they never act while a connect is still in progress.
        /// </summary>
        private Task? _vpnJoinTask;

        private bool _chatRefreshing;
        private bool _sendingChat;
        private bool _roomRefreshing;
        /// <summary>
        /// Turned on by a failed or throwing room poll and off by the next poll that succeeds.
        /// While it is on, the status line shows the attempt count and voice recording is blocked.
        /// </summary>
        private bool _roomRecoveryActive;
        /// <summary>
        /// Counts room polls during recovery. The first failure sets it to 1, and each later poll
        /// adds one before it calls the server. Example: fail → 1, next tick → 2, then success →
        /// logged as "after 2 attempt(s)" and reset to 0.
        /// </summary>
        private int _roomRecoveryAttempt;
        private bool _pingRefreshing;
        /// <summary>
        /// The server's `GameStarted` value from the previous notification sync. The game-started
        /// notification is raised only when this value goes from false to true.
        /// </summary>
        private bool _lastObservedGameStarted;

        // نتیجه آخرین پینگ هر بازیکن — کلید: نام بازیکن
        private readonly ConcurrentDictionary<string, PingResult> _pingResults = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One measurement: `RttMs` is null when the ping failed or timed out. `MeasuredAt` is in
        /// UTC and is used to age out stale results when badges are drawn.
        /// </summary>
        private sealed class PingResult
        {
            public int? RttMs;
            public DateTime MeasuredAt;
        }

        /// <summary>
        /// Builds the services, hooks the recorder events, draws the room passed in (which also
        /// looks up the game settings and VPN details), and sets up the timers. The timers start
        /// later, on Loaded, and only if the game has not already started. The Closed handler tears
        /// everything down in order: timers, voice, VPN, then leaving the room.
        /// </summary>
        public LobbyWindow(RoomInfo room, string playerName)
        {
            InitializeComponent();

            _roomClient = new RoomClient();
            _gameManager = new GameManager();
            _vpnManager = new VpnManager();
            _notificationService = new NotificationService();
            _voiceRecorder = new VoiceRecorderService();
            _voiceMessageService = new VoiceMessageService(_roomClient);
            _voiceRecorder.DurationChanged += VoiceRecorder_DurationChanged;
            _voiceRecorder.RecordingError += VoiceRecorder_RecordingError;
            _voiceRecorder.RecordingStopped += VoiceRecorder_RecordingStopped;

            _roomId = room.Id;
            _playerName = playerName;

            // Each timer's tick handler awaits its refresh method. A tick that fires while the
            // previous refresh is still awaiting returns straight away because of that method's
            // busy flag.
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };

            _refreshTimer.Tick += async (_, _) =>
            {
                await RefreshRoomAsync(showError: false);
            };

            _chatRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };

            _chatRefreshTimer.Tick += async (_, _) =>
            {
                await RefreshChatAsync(showError: false);
            };

            _pingRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };

            _pingRefreshTimer.Tick += async (_, _) =>
            {
                await RefreshPingsAsync();
            };

            // Draws the starting room state right away, before any polling. This also sets
            // `_vpnConnectionName` through `CacheGameInfo`, which the VPN connect started on
            // Loaded depends on.
            ApplyRoomInfo(room);

            // Gets fresh room and chat data once first. Only after that, and only if that data
            // does not show a running game, are the periodic timers started and the VPN connect
            // begun.
            Loaded += async (_, _) =>
            {
                await RefreshRoomAsync(showError: false);
                await RefreshChatAsync(showError: false);

                // If the first poll already shows the game running, `ApplyRoomInfo` has set
                // `_gameStarted` and the timers are never started.
                if (!_gameStarted)
                {
                    _refreshTimer.Start();
                    _chatRefreshTimer.Start();
                    _pingRefreshTimer.Start();
                }

                // اتصال VPN بلافاصله موقع ورود به Lobby انجام می‌شود —
                // نه موقع اجرای بازی — تا قبل از شروع بازی VPN آماده باشد
                if (!_gameStarted)
                {
                    // The task is stored rather than awaited, so the window stays responsive while
                    // the VPN connects.
                    _vpnJoinTask = ConnectVpnOnLobbyJoinAsync();
                }
            };

            // Runs on every close, including a close after Leave. Voice work is cancelled before
            // the VPN is torn down, and the VPN is torn down before the server is told the player
            // left.
            Closed += async (_, _) =>
            {
                _refreshTimer.Stop();
                _chatRefreshTimer.Stop();
                _pingRefreshTimer.Stop();

                await CleanupVoiceAsync();

                // DISCONNECT VPN if lobby was the one that connected it
                await DisconnectVpnOnLobbyLeaveAsync();

                // Leave has already told the server when `_leavingRoom` is set; any other kind of
                // close, such as the window's close box, leaves the room here.
                if (!_leavingRoom)
                {
                    await LeaveRoomInternalAsync();
                }
            };
        }

        /// <summary>
        /// Makes its own `GetRoomAsync` call to learn the current peer VPN addresses, pings them
        /// all at once, stores each result by player name, and then redraws the player cards so the
        /// badges pick up the new values. Exceptions are only logged, because pings are purely
        /// informational.
        /// </summary>
        private async Task RefreshPingsAsync()
        {
            // Also skipped once a game has started or the player is leaving, so no pings are sent
            // while the game runs.
            if (_pingRefreshing || _gameStarted || _leavingRoom)
                return;

            _pingRefreshing = true;
            try
            {
                var (ok, room, _) = await _roomClient.GetRoomAsync(_roomId);
                if (!ok || room == null)
                    return;

                // بازیکنان دیگر با IP VPN
                var targets = room.Players
                    .Where(p => !p.Name.Equals(_playerName, StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(p.VpnIp))
                    .Select(p => (p.Name, p.VpnIp))
                    .ToList();

                // ping موازی با timeout 1.5 ثانیه — هر IP جداگانه
                await Task.WhenAll(targets.Select(async target =>
                {
                    // Each result replaces the previous entry for that name. A failed ping is
                    // stored with a null RTT, so its badge shows a dash, not an old number.
                    var rtt = await PingHostAsync(target.VpnIp, timeoutMs: 1500);
                    _pingResults[target.Name] = new PingResult { RttMs = rtt, MeasuredAt = DateTime.UtcNow };
                }));

                // The redraw is queued with the dispatcher and not awaited, and it is skipped if
                // the dispatcher is already shutting down while the window closes.
                if (!Dispatcher.HasShutdownStarted)
                {
                    _ = Dispatcher.InvokeAsync(() => RenderPlayers(room));
                }
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"RefreshPings exception: {ex.Message}");
            }
            finally
            {
                _pingRefreshing = false;
            }
        }

        /// <summary>
        /// Returns the round-trip time in milliseconds, or null for any status other than Success
        /// and for any exception (for example a malformed address). Because of this, callers never
        /// need a try/catch of their own.
        /// </summary>
        private static async Task<int?> PingHostAsync(string ip, int timeoutMs)
        {
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                var reply = await ping.SendPingAsync(ip, timeoutMs);

                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    return (int)reply.RoundtripTime;

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static string? TryGetOwnVpnIp()
        {
            const string vpnSubnetPrefix = "10.0.0.";

            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;

                    // Name and description are joined and upper-cased once, so a single
                    // case-insensitive substring test covers both.
                    var combined = (nic.Name + " " + nic.Description).ToUpperInvariant();
                    if (!combined.Contains("TAP")
                        && !combined.Contains("OPENVPN")
                        && !combined.Contains("WAN MINIPORT")
                        && !combined.Contains("PPP")
                        && !combined.Contains("VPN"))
                        continue;

                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        var ip = ua.Address.ToString();
                        if (!ip.StartsWith(vpnSubnetPrefix, StringComparison.Ordinal))
                            continue;

                        // The part after the prefix must parse as an integer; an address with a
                        // non-numeric tail is skipped, not returned.
                        if (int.TryParse(ip.Substring(vpnSubnetPrefix.Length), out var last)
                            && last != 1
                            && last != 2
                            && last != 7
                            && last != 8
                            && last != 39)
                        {
                            return ip;
                        }
                    }
                }
            }
            catch
            {
                // silently fail — IP اختیاری است
            }

            return null;
        }

        /// <summary>
        /// Connects the game's VPN when the lobby opens so the network is ready before the game
        /// starts. It does nothing when no connection name was found, and it leaves an existing
        /// connection alone without marking it as lobby-owned. Every outcome shows up on the VPN
        /// badge and in the log.
        /// </summary>
        private async Task ConnectVpnOnLobbyJoinAsync()
        {
            if (string.IsNullOrWhiteSpace(_vpnConnectionName))
            {
                WriteLobbyLog("VPN pre-connect skipped: no connection name cached.");
                return;
            }

            try
            {
                // An existing connection is left untouched and `_vpnConnectedByLobby` stays false,
                // so closing the window will not disconnect it.
                var alreadyConnected = await _vpnManager.IsConnectedAsync(_vpnConnectionName);
                if (alreadyConnected)
                {
                    _vpnConnectedByLobby = false;
                    WriteLobbyLog($"VPN already connected on lobby join. RoomId='{_roomId}'");
                    return;
                }

                // نمایش آبی «در حال اتصال» فوری موقع ورود به Lobby
                try
                {
                    LobbyVpnBadge?.BeginExternalUpdate();
                    LobbyVpnBadge?.SetState(VpnManager.VpnConnectionState.Connecting);
                }
                catch { }

                WriteLobbyLog(
                    $"VPN pre-connect starting. " +
                    $"RoomId='{_roomId}', " +
                    $"Connection='{_vpnConnectionName}'");

                // Username and password are passed as empty strings.
                var (ok, message) = await _vpnManager.ConnectAsync(
                    _vpnConnectionName, _vpnServerAddress, _vpnProtocol, "", "");

                if (ok)
                {
                    _vpnConnectedByLobby = true;
                    try { LobbyVpnBadge?.SetState(VpnManager.VpnConnectionState.Connected); } catch { }
                    WriteLobbyLog($"VPN pre-connect succeeded. RoomId='{_roomId}'");
                }
                else
                {
                    _vpnConnectedByLobby = false;
                    try { LobbyVpnBadge?.SetState(VpnManager.VpnConnectionState.Failed); } catch { }
                    WriteLobbyLog(
                        $"VPN pre-connect failed. " +
                        $"RoomId='{_roomId}', " +
                        $"Error='{message}'");
                }
            }
            catch (Exception ex)
            {
                _vpnConnectedByLobby = false;
                try { LobbyVpnBadge?.SetState(VpnManager.VpnConnectionState.Failed); } catch { }
                WriteLobbyLog(
                    $"VPN pre-connect exception. " +
                    $"RoomId='{_roomId}', " +
                    $"Error='{ex}'");
            }
            finally
            {
                // In `finally`, so the badge's external-update mode is ended however the attempt
                // finishes. Badge calls are wrapped in try/catch, so a UI failure cannot change
                // the connect result.
                try { LobbyVpnBadge?.EndExternalUpdate(); } catch { }
            }
        }

        /// <summary>
        /// Disconnects the VPN when the window closes, but only if this lobby made the connection.
        /// The flag is cleared in `finally` whatever happens, so a second call does nothing.
        /// </summary>
        private async Task DisconnectVpnOnLobbyLeaveAsync()
        {
            // If the connect is still running, wait for it so `_vpnConnectedByLobby` holds its
            // final value before it is read; otherwise a connection finishing later would be left
            // open.
            if (_vpnJoinTask != null && !_vpnJoinTask.IsCompleted)
            {
                try { await _vpnJoinTask; } catch { }
            }

            if (!_vpnConnectedByLobby)
                return;

            try
            {
                WriteLobbyLog(
                    $"VPN disconnect on lobby leave. " +
                    $"RoomId='{_roomId}', " +
                    $"Connection='{_vpnConnectionName}'");

                try { LobbyVpnBadge?.SetState(VpnManager.VpnConnectionState.Disconnected); } catch { }

                var (ok, message) = await _vpnManager.DisconnectAsync(_vpnConnectionName);

                if (!ok)
                {
                    WriteLobbyLog($"VPN disconnect on lobby leave failed. Error='{message}'");
                }
                else
                {
                    WriteLobbyLog($"VPN disconnect on lobby leave succeeded. RoomId='{_roomId}'");
                }
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"VPN disconnect on lobby leave exception: {ex}");
            }
            finally
            {
                _vpnConnectedByLobby = false;
            }
        }

        /// <summary>
        /// Copies a server room snapshot into the window: header texts, host and ready flags for
        /// this player, cached game settings, player cards and button states. It is called for the
        /// initial room, after every successful poll and after the Ready and Start calls.
        /// </summary>
        private void ApplyRoomInfo(RoomInfo room)
        {
            GameNameText.Text = string.IsNullOrWhiteSpace(room.GameName)
                ? "بازی"
                : room.GameName;

            // The room name and the player count are wrapped in directional isolates so Latin or
            // numeric text does not reorder the surrounding right-to-left label.
            RoomNameText.Text = $"اتاق: {CreateIsolatedText(room.Name)}";
            RoomCodeText.Text = room.Id;
            PlayersStatusText.Text = "بازیکنان: " + CreateIsolatedText($"{room.PlayerCount} / {room.MaxPlayers}");

            // ✅ اولین رسم: RoomEvent موجود را انتشار نده، فقط پایه وضعیت را ذخیره کن
            if (!_roomEventBaselineInitialized)
            {
                InitializeRoomEventSnapshot(room);
            }

            // Once this is true, every timer-driven refresh returns early, so the room snapshot
            // stops updating until the window closes.
            _gameStarted = room.GameStarted;

            // Looks this player up by name, ignoring case. If the name is not in the list, the
            // player counts as neither host nor ready.
            var me = room.Players.Find(x =>
                x.Name.Equals(_playerName, StringComparison.OrdinalIgnoreCase));

            _isHost = me?.IsHost ?? false;
            _isReady = me?.Ready ?? false;

            // The game lookup runs on every apply. If the game is missing from the local library,
            // the earlier cached VPN and executable values are kept.
            CacheGameInfo(room.GameId);
            RenderPlayers(room);
            UpdateButtons(room);
        }

        /// <summary>
        /// Replaces the known-player set with the trimmed, non-blank names in the snapshot and
        /// marks the baseline as taken; it raises no notifications.
        /// </summary>
        private void InitializeRoomEventSnapshot(RoomInfo room)
        {
            _knownRoomPlayers.Clear();

            foreach (var player in room.Players)
            {
                var name = NormalizePlayerName(player.Name);

                if (!string.IsNullOrWhiteSpace(name))
                    _knownRoomPlayers.Add(name);
            }

            _roomEventBaselineInitialized = true;
        }

        /// <summary>
        /// Raises notifications by comparing this poll's player names with the previous poll.
        /// Example: known {A, B}, current {B, C} gives joined {C} and left {A}. This player's own
        /// name is skipped. Afterwards the known set and the game-started flag move forward to this
        /// poll. Errors are logged, and the baseline is not updated when one happens.
        /// </summary>
        private async Task SyncRoomEventNotificationsAsync(RoomInfo room)
        {
            try
            {
                if (!_roomEventBaselineInitialized)
                {
                    InitializeRoomEventSnapshot(room);
                    return;
                }

                var currentPlayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var player in room.Players)
                {
                    var name = NormalizePlayerName(player.Name);

                    if (!string.IsNullOrWhiteSpace(name))
                        currentPlayers.Add(name);
                }

                var joinedPlayers = new HashSet<string>(
                    currentPlayers,
                    StringComparer.OrdinalIgnoreCase);

                // Set differences on copies, so `_knownRoomPlayers` stays as it was until both
                // sets have been worked out.
                joinedPlayers.ExceptWith(_knownRoomPlayers);

                var leftPlayers = new HashSet<string>(
                    _knownRoomPlayers,
                    StringComparer.OrdinalIgnoreCase);

                leftPlayers.ExceptWith(currentPlayers);

                foreach (var joinedPlayer in joinedPlayers)
                {
                    // Compared against the trimmed own name, so surrounding spaces in the
                    // configured name still match.
                    if (joinedPlayer.Equals(
                            NormalizePlayerName(_playerName),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    await AddRoomEventNotificationIfMissingAsync(
                        $"room-event:{_roomId}:join:{joinedPlayer}",
                        "بازیکن وارد اتاق شد",
                        $"بازیکن «{joinedPlayer}» وارد اتاق «{room.Name}» شد.");
                }

                foreach (var leftPlayer in leftPlayers)
                {
                    if (leftPlayer.Equals(
                            NormalizePlayerName(_playerName),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    await AddRoomEventNotificationIfMissingAsync(
                        $"room-event:{_roomId}:leave:{leftPlayer}",
                        "بازیکن از اتاق خارج شد",
                        $"بازیکن «{leftPlayer}» از اتاق «{room.Name}» خارج شد.");
                }

                // Only a false-to-true change raises this. The related id has no timestamp, so the
                // store holds at most one game-started notification per room.
                if (room.GameStarted && !_lastObservedGameStarted)
                {
                    await AddRoomEventNotificationIfMissingAsync(
                        $"room-event:{_roomId}:game-started",
                        "بازی شروع شد",
                        $"بازی اتاق «{room.Name}» شروع شد.");
                }

                // Updated only after all notifications were attempted. An exception part way
                // through leaves the old baseline, and the next poll tries the same differences
                // again.
                _knownRoomPlayers.Clear();
                _knownRoomPlayers.UnionWith(currentPlayers);
                _lastObservedGameStarted = room.GameStarted;
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    $"Could not synchronize room event notifications. RoomId={_roomId}",
                    "NOTIFICATIONS",
                    ex);
            }
        }

        /// <summary>
        /// Adds a room-event notification unless one with the same related id already exists
        /// (case-insensitive), so repeated polls or repeated joins by the same name do not create
        /// duplicates.
        /// </summary>
        private async Task AddRoomEventNotificationIfMissingAsync(
            string relatedId,
            string title,
            string message)
        {
            var all = await _notificationService.GetAllAsync();

            // Reads the whole notification list on each call, so every joined or left player costs
            // one full read.
            var exists = all.Exists(notification =>
                notification.Type == NotificationType.RoomEvent &&
                string.Equals(notification.RelatedId, relatedId, StringComparison.OrdinalIgnoreCase));

            if (exists)
                return;

            await _notificationService.AddAsync(
                NotificationType.RoomEvent,
                title,
                message,
                relatedId,
                relatedPublicUserId: 0,
                relatedRoomId: _roomId);
        }

        /// <summary>
        /// Treats null as empty and trims spaces, so " Ali " and "Ali" are treated as the same
        /// player.
        /// </summary>
        private static string NormalizePlayerName(string? playerName)
        {
            return (playerName ?? string.Empty).Trim();
        }

        /// <summary>
        /// Finds the room's game in the local library by id, ignoring case, and caches its VPN
        /// connection name, server address, protocol, resolved executable path, working directory
        /// and arguments. Blank VPN fields fall back to fixed defaults. If the game is not found,
        /// it only logs and leaves the previous cache unchanged.
        /// </summary>
        private void CacheGameInfo(string gameId)
        {
            var game = _gameManager
                .GetGames()
                .Find(x => x.Id.Equals(gameId, StringComparison.OrdinalIgnoreCase));

            if (game == null)
            {
                WriteLobbyLog($"Game not found in local library. GameId='{gameId}'");
                return;
            }

            _vpnConnectionName = string.IsNullOrWhiteSpace(game.VpnConnectionName)
                ? "GalmeLin-OpenVPN"
                : game.VpnConnectionName;

            _vpnServerAddress = string.IsNullOrWhiteSpace(game.VpnServerAddress)
                ? "203.0.113.10"
                : game.VpnServerAddress;

            _vpnProtocol = string.IsNullOrWhiteSpace(game.VpnProtocol)
                ? "OpenVPN"
                : game.VpnProtocol;

            // Path resolution is left to `GameManager`; the result can still be blank or point to
            // a missing file, which `StartGameClientAsync` and `LaunchGameProcess` check.
            _executablePath = _gameManager.ResolveExecutablePath(game);
            _workingDirectory = _gameManager.ResolveWorkingDirectory(game);
            _gameArguments = game.Arguments ?? string.Empty;

            WriteLobbyLog(
                $"Game cached. " +
                $"GameId='{game.Id}', " +
                $"Executable='{_executablePath}', " +
                $"WorkingDirectory='{_workingDirectory}'");
        }

        /// <summary>
        /// Rebuilds the whole player panel from the snapshot each time, with one card per player,
        /// or a placeholder line when the room is empty.
        /// </summary>
        private void RenderPlayers(RoomInfo room)
        {
            PlayersPanel.Children.Clear();

            foreach (var player in room.Players)
            {
                PlayersPanel.Children.Add(CreatePlayerCard(player));
            }

            if (room.Players.Count == 0)
            {
                PlayersPanel.Children.Add(new TextBlock
                {
                    Text = "هنوز بازیکنی در اتاق نیست.",
                    FontSize = 15,
                    Foreground = Brush("#64748B"),
                    Margin = new Thickness(4, 8, 4, 8),
                    FlowDirection = FlowDirection.RightToLeft,
                    TextAlignment = TextAlignment.Right
                });
            }
        }

        /// <summary>
        /// Builds one player card: a grid with a star-width info column (name, "you" badge, host
        /// line, presence) followed by auto-width ping and ready badges. The current player's card
        /// gets its own background and border colours.
        /// </summary>
        private Border CreatePlayerCard(RoomPlayerInfo player)
        {
            bool isCurrentPlayer = player.Name.Equals(_playerName, StringComparison.OrdinalIgnoreCase);

            var border = new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(15),
                CornerRadius = new CornerRadius(12),
                Background = Brush(isCurrentPlayer ? "#111D31" : "#0F172A"),
                BorderBrush = Brush(isCurrentPlayer ? "#334155" : "#1E293B"),
                BorderThickness = new Thickness(1)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel
            {
                FlowDirection = FlowDirection.RightToLeft
            };

            var nameRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                FlowDirection = FlowDirection.RightToLeft
            };

            nameRow.Children.Add(new TextBlock
            {
                Text = player.Name,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            if (isCurrentPlayer)
            {
                nameRow.Children.Add(CreateBadge("شما", "#172033", "#93C5FD"));
            }

            info.Children.Add(nameRow);

            if (player.IsHost)
            {
                info.Children.Add(new TextBlock
                {
                    Text = "میزبان اتاق",
                    Margin = new Thickness(0, 5, 0, 0),
                    FontSize = 11,
                    Foreground = Brush("#FBBF24"),
                    FlowDirection = FlowDirection.RightToLeft,
                    TextAlignment = TextAlignment.Right
                });
            }

            // ✅ نشانگر حضور
            var presenceText = GetPresenceText(player.Status);
            var presenceColor = GetPresenceColor(player.Status);

            info.Children.Add(new TextBlock
            {
                Text = presenceText,
                Margin = new Thickness(0, 5, 0, 0),
                FontSize = 11,
                Foreground = Brush(presenceColor),
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            // The badge reads the latest stored ping for this name, so a redraw after a ping
            // refresh shows the new RTT without the card doing any measuring itself.
            var pingBadge = CreatePingBadge(player.Name, isCurrentPlayer, player.VpnIp);
            pingBadge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(pingBadge, 1);
            grid.Children.Add(pingBadge);

            var readyBadge = CreateBadge(
                text: player.Ready ? "● آماده" : "● آماده نیست",
                backgroundHex: player.Ready ? "#064E3B" : "#3F1D2B",
                foregroundHex: player.Ready ? "#6EE7B7" : "#FDA4AF"
            );
            readyBadge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(readyBadge, 2);
            grid.Children.Add(readyBadge);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Picks the badge text and colours. The own card always shows 0 ms. A peer without a VPN
        /// address shows a grey dash. A fresh RTT shows a value coloured by band. A missing, failed
        /// or stale result shows a red dash.
        /// </summary>
        private Border CreatePingBadge(string playerName, bool isCurrentPlayer, string? vpnIp)
        {
            int? rtt = null;

            // The current player is never looked up, and any result older than the age limit is
            // treated the same as having none.
            if (!isCurrentPlayer && _pingResults.TryGetValue(playerName, out var result))
            {
                // نتیجه pingهای قدیمی‌تر از 15 ثانیه نادیده گرفته می‌شوند
                if ((DateTime.UtcNow - result.MeasuredAt).TotalSeconds < 15)
                    rtt = result.RttMs;
            }

            string text;
            string bgHex;
            string fgHex;

            if (isCurrentPlayer)
            {
                text = "📶 0 ms";
                bgHex = "#172554";
                fgHex = "#93C5FD";
            }
            else if (string.IsNullOrWhiteSpace(vpnIp))
            {
                // هنوز VPN IP گزارش نشده
                text = "📶 —";
                bgHex = "#1E293B";
                fgHex = "#64748B";
            }
            else if (rtt.HasValue)
            {
                text = $"📶 {rtt.Value} ms";

                // Colour bands are below 60 ms, 60–119 ms and 120 ms or more. Example: 45 → green,
                // 90 → amber, 150 → red.
                if (rtt.Value < 60)
                {
                    bgHex = "#064E3B";
                    fgHex = "#6EE7B7";
                }
                else if (rtt.Value < 120)
                {
                    bgHex = "#422006";
                    fgHex = "#FCD34D";
                }
                else
                {
                    bgHex = "#3F1212";
                    fgHex = "#FCA5A5";
                }
            }
            else
            {
                text = "📶 —";
                bgHex = "#3F1212";
                fgHex = "#FCA5A5";
            }

            var badge = new Border
            {
                Background = Brush(bgHex),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 78
            };

            badge.Child = new TextBlock
            {
                Text = text,
                Foreground = Brush(fgHex),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.LeftToRight, // ms همیشه LTR
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            return badge;
        }

        /// <summary>
        /// Unknown statuses, including null, fall to the offline text; `GetPresenceColor` below
        /// uses the same three cases, so text and colour always agree.
        /// </summary>
        private static string GetPresenceText(string status) => status switch
        {
            "Online" => "● آنلاین",
            "InGame" => "● در حال بازی",
            _ => "● آفلاین"
        };

        private static string GetPresenceColor(string status) => status switch
        {
            "Online" => "#6EE7B7",
            "InGame" => "#93C5FD",
            _ => "#64748B"
        };

        /// <summary>
        /// Sets buttons and the status line from the snapshot. Once a game has started, everything
        /// is hidden. Otherwise Ready is shown to non-hosts, Start is shown to the host, and voice
        /// and invite controls are visible. During recovery the status line shows the attempt count
        /// instead of readiness.
        /// </summary>
        private void UpdateButtons(RoomInfo room)
        {
            if (_gameStarted)
            {
                ReadyButton.Visibility = Visibility.Collapsed;
                StartButton.Visibility = Visibility.Collapsed;
                InviteFriendsButton.Visibility = Visibility.Collapsed;
                InviteFriendsButton.IsEnabled = false;
                StartVoiceButton.Visibility = Visibility.Collapsed;
                StopVoiceButton.Visibility = Visibility.Collapsed;
                CancelVoiceButton.Visibility = Visibility.Collapsed;

                ConnectionStatusText.Text = "بازی در حال شروع است...";
                ConnectionStatusText.Foreground = Brush("#6EE7B7");
                return;
            }

            ReadyButton.Visibility = _isHost ? Visibility.Collapsed : Visibility.Visible;
            ReadyButton.Content = _isReady ? "لغو آمادگی" : "آماده‌ام";

            StartButton.Visibility = _isHost ? Visibility.Visible : Visibility.Collapsed;

            // Start needs at least two players, and every entry must be Ready, including the
            // host's own entry. Example: three players with one not ready → Start is disabled.
            bool enoughPlayers = room.Players.Count >= 2;
            bool allReady = enoughPlayers && room.Players.TrueForAll(x => x.Ready);

            StartButton.IsEnabled = _isHost && enoughPlayers && allReady;
            InviteFriendsButton.Visibility = Visibility.Visible;
            InviteFriendsButton.IsEnabled = !_leavingRoom;
            StartVoiceButton.Visibility = Visibility.Visible;
            StopVoiceButton.Visibility = Visibility.Visible;
            CancelVoiceButton.Visibility = Visibility.Visible;

            if (_roomRecoveryActive)
            {
                ConnectionStatusText.Text = $"در حال بازیابی ارتباط... تلاش {_roomRecoveryAttempt}";
                ConnectionStatusText.Foreground = Brush("#FBBF24");
            }
            else
            {
                ConnectionStatusText.Text = allReady
                    ? "همه بازیکنان آماده‌اند."
                    : "منتظر آماده‌شدن بازیکنان.";

                ConnectionStatusText.Foreground = Brush(allReady ? "#6EE7B7" : "#94A3B8");
            }
        }

        /// <summary>
        /// Polls the room once. On failure it switches to recovery mode and stops. On success it
        /// leaves recovery, syncs notifications, applies the snapshot, sends presence with this
        /// machine's VPN address and, the first time `GameStarted` is seen, launches the game. The
        /// message box appears only when `showError` is set, which happens on the manual Refresh
        /// button, not on timer ticks.
        /// </summary>
        private async Task RefreshRoomAsync(bool showError)
        {
            if (_roomRefreshing || _leavingRoom || _gameStarted)
                return;

            _roomRefreshing = true;

            try
            {
                // In recovery the counter is raised before the call, so each retry shows its
                // attempt number while it waits.
                if (_roomRecoveryActive)
                {
                    _roomRecoveryAttempt++;
                    ConnectionStatusText.Text = $"در حال بازیابی ارتباط... تلاش {_roomRecoveryAttempt}";
                    ConnectionStatusText.Foreground = Brush("#FBBF24");
                }
                else
                {
                    ConnectionStatusText.Text = "در حال بروزرسانی...";
                    ConnectionStatusText.Foreground = Brush("#93C5FD");
                }

                var (ok, room, error) = await _roomClient.GetRoomAsync(_roomId);

                if (!ok || room == null)
                {
                    _roomRecoveryActive = true;

                    // Guarantees the count is at least 1 after a failure; it does not raise an
                    // existing count, because that is already done at the top of the method.
                    if (_roomRecoveryAttempt == 0)
                        _roomRecoveryAttempt = 1;

                    ConnectionStatusText.Text = $"ارتباط با اتاق قطع شده؛ در حال بازیابی... تلاش {_roomRecoveryAttempt}";
                    ConnectionStatusText.Foreground = Brush("#FBBF24");

                    InviteFriendsButton.IsEnabled = false;
                    UpdateVoiceUi("ارتباط با اتاق در حال بازیابی است.", "#FBBF24");

                    WriteLobbyLog(
                        $"Room recovery attempt {_roomRecoveryAttempt} failed. Error='{error}'");

                    if (showError)
                    {
                        MessageBox.Show(
                            string.IsNullOrWhiteSpace(error)
                                ? "ارتباط با اتاق برقرار نشد. برنامه در حال تلاش برای بازیابی ارتباط است."
                                : CreateRtlMessage(error),
                            "کافه‌بازی",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }

                    return;
                }

                if (_roomRecoveryActive)
                {
                    WriteLobbyLog(
                        $"Room connectivity recovered after {_roomRecoveryAttempt} attempt(s).");
                }

                _roomRecoveryActive = false;
                _roomRecoveryAttempt = 0;

                // Decided before the snapshot is applied, from the server value and the once-only
                // flag, so the decision does not depend on what `ApplyRoomInfo` changes.
                var shouldLaunchGame = room.GameStarted && !_gameLaunchTriggered;

                // Notifications are synced before applying, because the sync still needs the
                // previous `_lastObservedGameStarted` and known-player set.
                await SyncRoomEventNotificationsAsync(room);
                ApplyRoomInfo(room);

                // Presence is sent after every successful poll, with a null address when no
                // matching VPN adapter is found.
                var ownVpnIp = TryGetOwnVpnIp();
                await _roomClient.SendPresenceAsync(_roomId, _playerName, ownVpnIp);

                // The launch is awaited inside the refresh, so `_roomRefreshing` stays true until
                // the game exits; the timers are stopped by then anyway.
                if (shouldLaunchGame)
                {
                    _gameLaunchTriggered = true;
                    await StartGameClientAsync();
                }
            }
            catch (Exception ex)
            {
                // A thrown exception enters recovery the same way a failed response does, but it
                // does not disable the invite button or the voice controls here.
                _roomRecoveryActive = true;

                if (_roomRecoveryAttempt == 0)
                    _roomRecoveryAttempt = 1;

                ConnectionStatusText.Text = $"خطا در ارتباط؛ در حال بازیابی... تلاش {_roomRecoveryAttempt}";
                ConnectionStatusText.Foreground = Brush("#FBBF24");

                WriteLobbyLog(
                    $"RefreshRoom exception during recovery attempt {_roomRecoveryAttempt}: {ex}");

                if (showError)
                {
                    MessageBox.Show(
                        CreateRtlMessage(ex.Message),
                        "کافه‌بازی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            finally
            {
                _roomRefreshing = false;
            }
        }

        /// <summary>
        /// Fetches the room's chat, updates the status line and redraws all messages. Failures show
        /// a red status and, only when `showError` is set, a message box.
        /// </summary>
        private async Task RefreshChatAsync(bool showError)
        {
            if (_chatRefreshing || _gameStarted || _leavingRoom)
                return;

            _chatRefreshing = true;

            try
            {
                var (ok, messages, error) = await _roomClient.GetChatMessagesAsync(_roomId);

                if (!ok)
                {
                    ChatStatusText.Text = "اتصال چت برقرار نیست.";
                    ChatStatusText.Foreground = Brush("#F87171");

                    if (showError)
                    {
                        MessageBox.Show(
                            CreateRtlMessage(error),
                            "چت",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }

                    return;
                }

                // The count shown is the number of messages returned by the server, not a running
                // total.
                ChatStatusText.Text = messages.Count == 0
                    ? "هنوز پیامی ارسال نشده است."
                    : $"{messages.Count} پیام اخیر";

                ChatStatusText.Foreground = Brush("#64748B");

                RenderChatMessages(messages);
            }
            catch (Exception ex)
            {
                ChatStatusText.Text = "خطا در چت";
                ChatStatusText.Foreground = Brush("#F87171");

                WriteLobbyLog($"RefreshChat exception: {ex}");

                if (showError)
                {
                    MessageBox.Show(
                        CreateRtlMessage(ex.Message),
                        "چت",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            finally
            {
                _chatRefreshing = false;
            }
        }

        /// <summary>
        /// Clears and rebuilds the chat panel. It keeps the view pinned to the bottom only if the
        /// reader was already within 80 px of the end. Example: scrollable height 500 and offset
        /// 430 → 430 ≥ 420, so it scrolls to the end after redrawing.
        /// </summary>
        private void RenderChatMessages(List<ChatMessage> messages)
        {
            ChatMessagesPanel.Children.Clear();

            if (messages.Count == 0)
            {
                ChatMessagesPanel.Children.Add(new TextBlock
                {
                    Text = "هنوز پیامی در این اتاق ارسال نشده است.",
                    Foreground = Brush("#64748B"),
                    FontSize = 13,
                    Margin = new Thickness(8, 12, 8, 12),
                    FlowDirection = FlowDirection.RightToLeft,
                    TextAlignment = TextAlignment.Center
                });

                return;
            }

            // The offset is read before the panel is refilled, because the new content changes the
            // scrollable height.
            var shouldScrollToEnd =
                ChatScrollViewer.VerticalOffset >= ChatScrollViewer.ScrollableHeight - 80;

            foreach (var message in messages)
            {
                ChatMessagesPanel.Children.Add(CreateChatMessageCard(message));
            }

            // Scrolling is queued at Background priority so it runs after layout has measured the
            // new cards; otherwise `ScrollToEnd` would use the old height.
            if (shouldScrollToEnd)
            {
                Dispatcher.BeginInvoke(
                    new Action(() => ChatScrollViewer.ScrollToEnd()),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            else if (ChatScrollViewer.ScrollableHeight == 0)
            {
                // Also scrolls when nothing was scrollable before, so the first overflow after a
                // redraw starts at the newest message.
                Dispatcher.BeginInvoke(
                    new Action(() => ChatScrollViewer.ScrollToEnd()),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Builds one chat card: a header with the sender (shown as "you" for this player) and the
        /// local time as HH:mm, then the wrapped message body. Sent times are converted with
        /// `ToLocalTime`.
        /// </summary>
        private Border CreateChatMessageCard(ChatMessage message)
        {
            var isCurrentPlayer = message.PlayerName.Equals(
                _playerName,
                StringComparison.OrdinalIgnoreCase);

            var border = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(11),
                CornerRadius = new CornerRadius(10),
                Background = Brush(isCurrentPlayer ? "#111D31" : "#0F172A"),
                BorderBrush = Brush(isCurrentPlayer ? "#243E63" : "#1E293B"),
                BorderThickness = new Thickness(1)
            };

            var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            header.Children.Add(new TextBlock
            {
                Text = isCurrentPlayer ? "شما" : message.PlayerName,
                Foreground = Brush(isCurrentPlayer ? "#93C5FD" : "#CBD5E1"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            var time = new TextBlock
            {
                Text = message.SentAt.ToLocalTime().ToString("HH:mm"),
                Foreground = Brush("#475569"),
                FontSize = 10,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(10, 0, 0, 0)
            };

            Grid.SetColumn(time, 1);
            header.Children.Add(time);

            stack.Children.Add(header);

            stack.Children.Add(new TextBlock
            {
                Text = message.Message,
                Foreground = Brush("#E2E8F0"),
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            });

            border.Child = stack;
            return border;
        }

        /// <summary>
        /// Sends the input box text as a chat message. Blank text and texts over 300 characters
        /// after trimming are rejected without a network call. While the send runs, input is
        /// disabled. On success the box is cleared and the chat is refreshed.
        /// </summary>
        private async Task SendChatMessageAsync()
        {
            if (_sendingChat || _gameStarted || _leavingRoom)
                return;

            var text = ChatInputTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(text))
                return;

            if (text.Length > 300)
            {
                MessageBox.Show(
                    CreateRtlMessage("پیام نمی‌تواند بیشتر از 300 کاراکتر باشد."),
                    "چت",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                _sendingChat = true;
                ChatInputTextBox.IsEnabled = false;
                SendChatButton.IsEnabled = false;

                var (ok, sentMessage, error) = await _roomClient.SendChatMessageAsync(
                    _roomId,
                    _playerName,
                    text);

                if (!ok || sentMessage == null)
                {
                    MessageBox.Show(
                        string.IsNullOrWhiteSpace(error)
                            ? "ارسال پیام ناموفق بود."
                            : CreateRtlMessage(error),
                        "چت",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                ChatInputTextBox.Clear();

                // If a timer refresh is already in flight, this refresh returns at once because of
                // `_chatRefreshing`, and the new message appears on the next tick.
                await RefreshChatAsync(showError: false);

                ChatInputTextBox.Focus();
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"SendChatMessage exception: {ex}");

                MessageBox.Show(
                    CreateRtlMessage(ex.Message),
                    "چت",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                _sendingChat = false;

                // Input is not re-enabled when the player is leaving or a game has started, so
                // those states keep chat locked.
                if (!_leavingRoom && !_gameStarted)
                {
                    ChatInputTextBox.IsEnabled = true;
                    SendChatButton.IsEnabled = true;
                }
            }
        }

        private async void SendChatButton_Click(object sender, RoutedEventArgs e)
        {
            await SendChatMessageAsync();
        }

        /// <summary>
        /// Only Enter sends. Marking the key as handled stops the TextBox from processing Enter
        /// itself.
        /// </summary>
        private async void ChatInputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
                return;

            e.Handled = true;

            await SendChatMessageAsync();
        }

        /// <summary>
        /// Sets the voice status line and then recomputes which voice buttons are enabled from the
        /// current flags and recorder state; every voice state change passes through here.
        /// </summary>
        private void UpdateVoiceUi(string status, string colorHex)
        {
            VoiceStatusText.Text = status;
            VoiceStatusText.Foreground = Brush(colorHex);

            // Recording can start only when idle and the room connection is healthy. Stop and
            // Cancel apply to a running recording or a clip the 60 s limit stopped, and are
            // locked during an upload.
            var voiceControlsEnabled = !_leavingRoom
                && !_gameStarted
                && !_voiceRecorder.HasPendingRecording
                && !_voiceUploading
                && !_roomRecoveryActive;

            StartVoiceButton.IsEnabled = voiceControlsEnabled;
            StopVoiceButton.IsEnabled = !_voiceUploading && _voiceRecorder.HasPendingRecording;
            CancelVoiceButton.IsEnabled = !_voiceUploading && _voiceRecorder.HasPendingRecording;
        }

        /// <summary>
        /// Shows whole elapsed seconds clamped to 0–60. Example: 7.9 s → "07/60 …", and 75 s →
        /// "60/60 …".
        /// </summary>
        private static string FormatVoiceDuration(TimeSpan duration)
        {
            var seconds = Math.Clamp((int)Math.Floor(duration.TotalSeconds), 0, 60);
            return $"{seconds:00}/60 ثانیه";
        }

        /// <summary>
        /// Recorder events are moved onto the UI thread with `InvokeAsync`, so the handlers work
        /// whichever thread raises them; they are dropped once the dispatcher has begun shutting
        /// down.
        /// </summary>
        private void VoiceRecorder_DurationChanged(object? sender, TimeSpan duration)
        {
            if (Dispatcher.HasShutdownStarted)
                return;

            _ = Dispatcher.InvokeAsync(() =>
            {
                VoiceDurationText.Text = FormatVoiceDuration(duration);
            });
        }

        /// <summary>
        /// After an error the duration is reset to zero and the controls are recomputed, so Start
        /// becomes available again when nothing is pending.
        /// </summary>
        private void VoiceRecorder_RecordingError(object? sender, Exception exception)
        {
            if (Dispatcher.HasShutdownStarted)
                return;

            _ = Dispatcher.InvokeAsync(() =>
            {
                VoiceStatusText.Text = "خطا در ضبط صوت";
                VoiceStatusText.Foreground = Brush("#F87171");
                VoiceDurationText.Text = FormatVoiceDuration(TimeSpan.Zero);
                WriteLobbyLog(
                    $"Voice recorder error. RoomId='{_roomId}', Error='{exception}'");
                UpdateVoiceUi("ضبط صوت با خطا متوقف شد.", "#F87171");
            });
        }

        private void VoiceRecorder_RecordingStopped(object? sender, string filePath)
        {
            if (Dispatcher.HasShutdownStarted)
                return;

            _ = Dispatcher.InvokeAsync(() =>
            {
                // Only a clip the 60 s limit stopped waits to be sent; a stop from
                // StopAndUploadVoiceAsync or a cancel leaves the status to its own handler.
                if (!_voiceUploading && !_leavingRoom && _voiceRecorder.HasPendingRecording)
                    UpdateVoiceUi("ضبط متوقف شد؛ آماده ارسال.", "#FBBF24");
            });
        }

        /// <summary>
        /// Starts a recording when the player is not leaving, no game is running, the room
        /// connection is healthy and no upload is in progress. If starting fails, it logs, warns
        /// the player and returns the UI to the idle state.
        /// </summary>
        private void StartVoiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_leavingRoom || _gameStarted || _roomRecoveryActive || _voiceUploading)
                return;

            if (string.IsNullOrWhiteSpace(_roomId) || string.IsNullOrWhiteSpace(_playerName))
            {
                UpdateVoiceUi("عضویت معتبر در اتاق لازم است.", "#F87171");
                return;
            }

            try
            {
                // The recorder returns the temp file path it will write to; here it is used only
                // for logging.
                var filePath = _voiceRecorder.StartRecording();
                VoiceDurationText.Text = FormatVoiceDuration(TimeSpan.Zero);
                UpdateVoiceUi("در حال ضبط... برای پایان توقف را بزنید.", "#FBBF24");
                WriteLobbyLog($"Voice recording started in room '{_roomId}'. File='{filePath}'");
            }
            catch (Exception ex)
            {
                VoiceDurationText.Text = FormatVoiceDuration(TimeSpan.Zero);
                WriteLobbyLog(
                    $"Voice recording start failed. RoomId='{_roomId}', Error='{ex}'");

                MessageBox.Show(
                    CreateRtlMessage("شروع ضبط صدا ناموفق بود. میکروفون و دسترسی ضبط صدا را بررسی کنید."),
                    "پیام صوتی",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                UpdateVoiceUi("ضبط آماده است.", "#94A3B8");
            }
        }

        private async void StopVoiceButton_Click(object sender, RoutedEventArgs e)
        {
            await StopAndUploadVoiceAsync();
        }

        /// <summary>
        /// Throws away the pending or running recording and returns the UI to idle; a failure is
        /// logged and shown on the status line only.
        /// </summary>
        private async void CancelVoiceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _voiceRecorder.CancelRecordingAsync();
                VoiceDurationText.Text = FormatVoiceDuration(TimeSpan.Zero);
                UpdateVoiceUi("ضبط لغو شد.", "#94A3B8");
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"Voice cancel failed. RoomId='{_roomId}', Error='{ex}'");
                UpdateVoiceUi("لغو ضبط با خطا مواجه شد.", "#F87171");
            }
        }

        /// <summary>
        /// Stops the recording, checks the file, then uploads it with the app's auth token and a
        /// token that can be cancelled. Every way out goes through `finally`, which deletes the
        /// temp file and returns the UI to a ready state. It returns early if an upload is already
        /// running, the player is leaving, a game has started or the room is in recovery.
        /// </summary>
        private async Task StopAndUploadVoiceAsync()
        {
            if (_voiceUploading || _leavingRoom || _gameStarted || _roomRecoveryActive)
                return;

            string? filePath = null;

            try
            {
                // `filePath` is assigned as soon as the recording stops, so the temp file is
                // removed even when a later check returns early.
                filePath = await _voiceRecorder.StopRecordingAsync();

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    UpdateVoiceUi("فایل ضبط‌شده پیدا نشد.", "#F87171");
                    return;
                }

                if (!_voiceRecorder.ValidateRecording(
                        filePath,
                        out var duration,
                        out var fileSize,
                        out var validationError))
                {
                    MessageBox.Show(
                        CreateRtlMessage(string.IsNullOrWhiteSpace(validationError)
                            ? "فایل صوتی معتبر نیست."
                            : validationError),
                        "پیام صوتی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    UpdateVoiceUi("فایل صوتی معتبر نیست.", "#F87171");
                    return;
                }

                // This duration check and the size check below run after the recorder's own
                // validation has passed. Duration must be greater than zero and at most 60 s.
                if (duration <= TimeSpan.Zero || duration > TimeSpan.FromSeconds(60))
                {
                    UpdateVoiceUi("مدت ضبط صوت معتبر نیست.", "#F87171");
                    return;
                }

                // Size must be over 44 bytes and at most 5 MiB (5 × 1024 × 1024 = 5,242,880
                // bytes).
                if (fileSize <= 44 || fileSize > 5L * 1024 * 1024)
                {
                    UpdateVoiceUi("حجم فایل صوتی معتبر نیست.", "#F87171");
                    return;
                }

                // Without an app session token the upload is not attempted.
                if (Application.Current is not App app || string.IsNullOrWhiteSpace(app.AuthToken))
                {
                    UpdateVoiceUi("نشست کاربر معتبر نیست.", "#F87171");
                    return;
                }

                // `_voiceUploading` is set before `UpdateVoiceUi` runs, so Stop and Cancel are
                // disabled for the whole upload.
                _voiceUploading = true;
                _voiceUploadCancellationTokenSource = new CancellationTokenSource();
                VoiceDurationText.Text = FormatVoiceDuration(duration);
                UpdateVoiceUi("در حال ارسال پیام صوتی...", "#93C5FD");

                var uploadResult = await _voiceMessageService.UploadAsync(
                    filePath,
                    app.AuthToken,
                    null,
                    _roomId,
                    _voiceUploadCancellationTokenSource.Token);

                if (!uploadResult.Success)
                {
                    MessageBox.Show(
                        string.IsNullOrWhiteSpace(uploadResult.Error)
                            ? CreateRtlMessage("ارسال پیام صوتی ناموفق بود.")
                            : CreateRtlMessage(uploadResult.Error),
                        "پیام صوتی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    UpdateVoiceUi("ارسال پیام صوتی ناموفق بود.", "#F87171");
                    return;
                }

                WriteLobbyLog(
                    $"Voice message uploaded successfully. " +
                    $"RoomId='{_roomId}', " +
                    $"VoiceMessageId={uploadResult.VoiceMessageId}, " +
                    $"DurationMs={uploadResult.DurationMs}, " +
                    $"FileSize={uploadResult.FileSize}");

                UpdateVoiceUi("پیام صوتی با موفقیت ارسال شد.", "#6EE7B7");
            }
            catch (OperationCanceledException)
            {
                // Happens when `CleanupVoiceAsync` cancels the token because the window closes or
                // the player leaves.
                UpdateVoiceUi("ارسال پیام صوتی لغو شد.", "#94A3B8");
            }
            catch (Exception ex)
            {
                WriteLobbyLog(
                    $"Voice upload exception. RoomId='{_roomId}', Error='{ex}'");

                MessageBox.Show(
                    CreateRtlMessage("ارسال پیام صوتی با خطای غیرمنتظره مواجه شد."),
                    "پیام صوتی",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                UpdateVoiceUi("خطا در ارسال پیام صوتی.", "#F87171");
            }
            finally
            {
                // The token source is disposed and cleared here, so a later cancel from
                // `CleanupVoiceAsync` finds it null.
                _voiceUploading = false;
                _voiceUploadCancellationTokenSource?.Dispose();
                _voiceUploadCancellationTokenSource = null;

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    _voiceRecorder.CleanupTemporaryFile(filePath);
                }

                // Chooses the idle message from the status the method ended with. After a success
                // it shows "ready for next" in grey. After a failure it keeps the error colour.
                // `Color.ToString()` gives `#AARRGGBB`, which `Brush` accepts.
                if (!_leavingRoom && !_gameStarted)
                {
                    UpdateVoiceUi(
                        VoiceStatusText.Text == "پیام صوتی با موفقیت ارسال شد."
                            ? "آماده ضبط پیام صوتی بعدی."
                            : "آماده ضبط.",
                        VoiceStatusText.Text == "پیام صوتی با موفقیت ارسال شد."
                            ? "#94A3B8"
                            : (VoiceStatusText.Foreground is SolidColorBrush brush
                                ? brush.Color.ToString()
                                : "#94A3B8"));
                }
            }
        }

        /// <summary>
        /// Cancels a running recording and signals the upload token. Both the Leave button and the
        /// Closed handler call it; failures are only logged.
        /// </summary>
        private async Task CleanupVoiceAsync()
        {
            try
            {
                if (_voiceRecorder.IsRecording)
                    await _voiceRecorder.CancelRecordingAsync();

                _voiceUploadCancellationTokenSource?.Cancel();
            }
            catch (Exception ex)
            {
                WriteLobbyLog(
                    $"Voice cleanup failed. RoomId='{_roomId}', Error='{ex}'");
            }
        }

        /// <summary>
        /// Launches the game once the server reports it started. It waits for the VPN connect begun
        /// on load, checks the VPN name, executable and working directory, stops all polling,
        /// connects the VPN if it is not already up, starts the process, and minimises the lobby
        /// until the process exits. Each failure shows an error box; an exception also restores the
        /// window.
        /// </summary>
        private async Task StartGameClientAsync()
        {
            try
            {
                // صبر کردن تا اتصال VPN هنگام ورود به Lobby تمام شود
                if (_vpnJoinTask != null && !_vpnJoinTask.IsCompleted)
                {
                    // Exceptions from the connect task are swallowed here; the state of the
                    // connection is checked again below with `IsConnectedAsync`.
                    try { await _vpnJoinTask; } catch { }
                }

                if (string.IsNullOrWhiteSpace(_vpnConnectionName))
                {
                    ShowGameError("اطلاعات شبکه برای این بازی تنظیم نشده است.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_executablePath))
                {
                    ShowGameError("مسیر فایل اجرایی بازی تنظیم نشده است.");
                    return;
                }

                // A working directory that is set must exist, while a blank one is allowed,
                // because `LaunchGameProcess` falls back to the executable's folder.
                if (!File.Exists(_executablePath))
                {
                    ShowGameError(CreateMixedMessage("فایل بازی پیدا نشد:", _executablePath));
                    return;
                }

                if (!string.IsNullOrWhiteSpace(_workingDirectory) &&
                    !Directory.Exists(_workingDirectory))
                {
                    ShowGameError(CreateMixedMessage("پوشه اجرای بازی پیدا نشد:", _workingDirectory));
                    return;
                }

                // Polling stops before networking and launch. `_gameStarted` is already true, so
                // the refresh methods would return early anyway.
                _refreshTimer.Stop();
                _chatRefreshTimer.Stop();
                _pingRefreshTimer.Stop();

                ReadyButton.Visibility = Visibility.Collapsed;
                StartButton.Visibility = Visibility.Collapsed;

                ConnectionStatusText.Text = "در حال آماده‌سازی شبکه...";
                ConnectionStatusText.Foreground = Brush("#93C5FD");

                // A connection made here does not set `_vpnConnectedByLobby`, so the disconnect
                // when the window closes applies only to a connection made on load.
                _vpnWasAlreadyConnected =
                    await _vpnManager.IsConnectedAsync(_vpnConnectionName);

                if (!_vpnWasAlreadyConnected)
                {
                    var (connected, message) = await _vpnManager.ConnectAsync(
                        _vpnConnectionName,
                        _vpnServerAddress,
                        _vpnProtocol,
                        username: "",
                        password: "");

                    if (!connected)
                    {
                        WriteLobbyLog(
                            $"VPN connect for game launch failed. " +
                            $"RoomId='{_roomId}', " +
                            $"Error='{message}'");

                        ShowGameError(
                            "اتصال شبکه برقرار نشد و بازی اجرا نشد. لطفاً دوباره تلاش کنید.");
                        return;
                    }
                }

                ConnectionStatusText.Text = "شبکه آماده است. در حال اجرای بازی...";
                ConnectionStatusText.Foreground = Brush("#6EE7B7");

                // A short pause after the network reports ready, before the executable is started.
                await Task.Delay(500);

                var gameProcess = LaunchGameProcess();

                // A null process means launching failed (already reported by `LaunchGameProcess`)
                // or no new process was returned. In that case the window is not minimised and
                // nothing waits.
                if (gameProcess == null)
                    return;

                WindowState = WindowState.Minimized;

                // The lobby stays minimised for the whole game session; the process handle is
                // disposed after exit.
                await gameProcess.WaitForExitAsync();
                gameProcess.Dispose();

                WindowState = WindowState.Normal;

                ConnectionStatusText.Text = "بازی به پایان رسید.";
                ConnectionStatusText.Foreground = Brush("#94A3B8");
            }
            catch (Exception ex)
            {
                WindowState = WindowState.Normal;

                WriteLobbyLog($"StartGameClient exception: {ex}");

                ShowGameError(
                    "مشکلی در اتصال شبکه یا اجرای بازی پیش آمد. لطفاً دوباره تلاش کنید.");
            }
        }

        /// <summary>
        /// Checks the path again, uses the executable's own folder when no working directory is
        /// configured, and starts the game through the shell with the cached arguments. It returns
        /// null after showing an error when anything fails.
        /// </summary>
        private Process? LaunchGameProcess()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_executablePath))
                {
                    ShowGameError("مسیر بازی مشخص نشده است.");
                    return null;
                }

                if (!File.Exists(_executablePath))
                {
                    ShowGameError(CreateMixedMessage("فایل بازی پیدا نشد:", _executablePath));
                    return null;
                }

                var workingDirectory = _workingDirectory;

                if (string.IsNullOrWhiteSpace(workingDirectory))
                {
                    workingDirectory = Path.GetDirectoryName(_executablePath) ?? string.Empty;
                }

                if (string.IsNullOrWhiteSpace(workingDirectory))
                {
                    ShowGameError("پوشه اجرای بازی قابل تشخیص نیست.");
                    return null;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = _executablePath,
                    WorkingDirectory = workingDirectory,
                    Arguments = _gameArguments,
                    UseShellExecute = true
                };

                WriteLobbyLog(
                    $"Launching game. " +
                    $"Executable='{_executablePath}', " +
                    $"WorkingDirectory='{workingDirectory}'");

                // With `UseShellExecute` set, `Process.Start` can return null when no new process
                // is started.
                return Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"LaunchGameProcess exception: {ex}");

                ShowGameError(CreateMixedMessage("خطا هنگام اجرای بازی:", ex.Message));
                return null;
            }
        }

        /// <summary>
        /// All launch errors go through here, so they share one RTL formatting and one title.
        /// </summary>
        private static void ShowGameError(string message)
        {
            MessageBox.Show(
                CreateRtlMessage(message),
                "شروع بازی",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Asks the server to flip this player's ready flag and applies the room it returns. The
        /// button is disabled during the call and enabled again afterwards unless a game has
        /// started.
        /// </summary>
        private async void ReadyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ReadyButton.IsEnabled = false;

                // Sends the opposite of the locally known state. If that state is behind the
                // server, the toggle follows the local value until the next poll corrects it.
                var (ok, room, error) = await _roomClient.SetReadyAsync(
                    _roomId,
                    _playerName,
                    !_isReady);

                if (!ok || room == null)
                {
                    MessageBox.Show(
                        string.IsNullOrWhiteSpace(error)
                            ? "تغییر وضعیت آمادگی ناموفق بود."
                            : CreateRtlMessage(error),
                        "کافه‌بازی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                ApplyRoomInfo(room);
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"ReadyButton exception: {ex}");

                MessageBox.Show(
                    CreateRtlMessage(ex.Message),
                    "کافه‌بازی",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                if (!_gameStarted)
                    ReadyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks the server to start the game as this player and applies the returned room. If the
        /// game is now started and has not been launched yet, it launches here directly instead of
        /// waiting for the next poll.
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StartButton.IsEnabled = false;
                StartButton.Content = "در حال شروع...";

                var (ok, room, error) = await _roomClient.StartGameAsync(_roomId, _playerName);

                if (!ok || room == null)
                {
                    MessageBox.Show(
                        string.IsNullOrWhiteSpace(error)
                            ? "شروع بازی ناموفق بود."
                            : CreateRtlMessage(error),
                        "شروع بازی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Checked before `ApplyRoomInfo`, like the check in `RefreshRoomAsync`;
                // `_gameLaunchTriggered` makes sure only one of the two paths launches.
                var shouldLaunchGame = room.GameStarted && !_gameLaunchTriggered;

                ApplyRoomInfo(room);

                if (shouldLaunchGame)
                {
                    _gameLaunchTriggered = true;
                    await StartGameClientAsync();
                }
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"StartButton exception: {ex}");

                MessageBox.Show(
                    CreateRtlMessage(ex.Message),
                    "شروع بازی",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                StartButton.Content = "شروع بازی";

                // `ApplyRoomInfo` has set `_gameStarted` after a successful start, so the button
                // stays disabled then; after a failure it is enabled again only for the host.
                if (!_gameStarted)
                    StartButton.IsEnabled = _isHost;
            }
        }

        /// <summary>
        /// Opens the friends window modally for this room, owned by the lobby. It does nothing
        /// after a game has started or while leaving, and reports failures to open.
        /// </summary>
        private void InviteFriendsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_gameStarted || _leavingRoom)
                    return;

                var inviteWindow = new FriendsWindow(_roomId)
                {
                    Owner = this
                };

                inviteWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"Open invite friends window failed: {ex}");

                MessageBox.Show(
                    CreateRtlMessage("باز کردن فهرست دوستان برای دعوت ناموفق بود."),
                    "دعوت دوستان",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The only caller that passes `showError: true`, so problems show up as message boxes on a
        /// manual refresh.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshRoomAsync(showError: true);
            await RefreshChatAsync(showError: true);
        }

        /// <summary>
        /// Leaves the room after a Yes confirmation. It sets the leaving flag first so every
        /// polling and voice path stops, cancels voice work, tells the server, then closes the
        /// window; the Closed handler skips the second leave because the flag is set.
        /// </summary>
        private async void LeaveButton_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                CreateRtlMessage("آیا می‌خواهید از این اتاق خارج شوید؟"),
                "خروج از اتاق",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            _leavingRoom = true;
            // Clearing recovery first hides the retry status from any refresh that is still
            // finishing.
            _roomRecoveryActive = false;
            await CleanupVoiceAsync();
            _roomRecoveryAttempt = 0;

            await LeaveRoomInternalAsync();

            // Sets a true dialog result for the code that opened the lobby before closing it.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Stops all three timers and tells the server this player left. Errors are logged and not
        /// shown, so closing always continues.
        /// </summary>
        private async Task LeaveRoomInternalAsync()
        {
            try
            {
                _refreshTimer.Stop();
                _chatRefreshTimer.Stop();
                _pingRefreshTimer.Stop();

                await _roomClient.LeaveRoomAsync(_roomId, _playerName);
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"LeaveRoom exception: {ex}");
            }
        }

        /// <summary>
        /// Detaches the three recorder handlers before disposing the recorder, so no queued
        /// recorder callback reaches this window afterwards, then disposes any upload token source.
        /// Failures are logged so `base.OnClosed` still runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _voiceRecorder.DurationChanged -= VoiceRecorder_DurationChanged;
                _voiceRecorder.RecordingError -= VoiceRecorder_RecordingError;
                _voiceRecorder.RecordingStopped -= VoiceRecorder_RecordingStopped;
                _voiceRecorder.Dispose();
                _voiceUploadCancellationTokenSource?.Dispose();
                _voiceUploadCancellationTokenSource = null;
            }
            catch (Exception ex)
            {
                WriteLobbyLog($"Voice recorder disposal failed: {ex}");
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Builds the small rounded label used for the "you" and ready badges, with right-to-left
        /// text and a leading margin.
        /// </summary>
        private static Border CreateBadge(string text, string backgroundHex, string foregroundHex)
        {
            var badge = new Border
            {
                Background = Brush(backgroundHex),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            badge.Child = new TextBlock
            {
                Text = text,
                Foreground = Brush(foregroundHex),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right
            };

            return badge;
        }

        /// <summary>
        /// Adds a right-to-left mark at both ends so a message box lays out Persian text, and any
        /// Latin inside it, from the right. The text is first passed through `EnsureSentenceEnd`.
        /// </summary>
        private static string CreateRtlMessage(string message)
        {
            return $"\u200F{EnsureSentenceEnd(message)}\u200F";
        }

        /// <summary>
        /// Puts the sentence, a blank line, then the dynamic text such as a path inside a
        /// first-strong isolate. A left-to-right path keeps its own order inside the right-to-left
        /// message.
        /// </summary>
        private static string CreateMixedMessage(string sentence, string dynamicText)
        {
            var safeSentence = EnsureSentenceEnd(sentence);
            var safeDynamicText = EnsureSentenceEnd(dynamicText);

            return $"\u200F{safeSentence}{Environment.NewLine}{Environment.NewLine}\u2068{safeDynamicText}\u2069\u200F";
        }

        private static string CreateIsolatedText(string text)
        {
            return $"\u2068{text}\u2069";
        }

        /// <summary>
        /// Returns a fixed fallback sentence for blank input. Otherwise it trims and adds a period
        /// unless the text already ends with one of the listed marks. Example: "File missing" →
        /// "File missing.", while "Path:" stays as it is.
        /// </summary>
        private static string EnsureSentenceEnd(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "خطایی رخ داد.";

            var trimmed = text.Trim();

            if (trimmed.EndsWith(".", StringComparison.Ordinal) ||
                trimmed.EndsWith("؟", StringComparison.Ordinal) ||
                trimmed.EndsWith("!", StringComparison.Ordinal) ||
                trimmed.EndsWith(":", StringComparison.Ordinal) ||
                trimmed.EndsWith("۔", StringComparison.Ordinal) ||
                trimmed.EndsWith("。", StringComparison.Ordinal))
            {
                return trimmed;
            }

            return $"{trimmed}.";
        }

        /// <summary>
        /// Parses a hex colour with `ColorConverter` (so `#RRGGBB` and `#AARRGGBB` both work) and
        /// freezes the brush. A frozen brush cannot be changed and can be shared freely. An invalid
        /// string throws.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Every lobby log line goes to the app logger at Info level under the "LOBBY" category.
        /// </summary>
        private static void WriteLobbyLog(string message)
        {
            AppLogger.Info(message, "LOBBY");
        }
    }
}
