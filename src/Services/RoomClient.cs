/*
 * Talks to a room server over HTTP to list, create, join, ready, start and leave rooms, to send
 * presence pings and to handle room chat. Before any request, EnsureServerSelectedAsync picks a
 * base address by probing an override first, then the loopback server, then the LAN server (only
 * when a local address matches the LAN prefix), then the public server, and it rebinds the shared
 * _httpClient to the winner. GETs go through GetWithRetryAsync and create/join go through
 * SendAuthenticatedAsync; both retry once and re-run selection between attempts. The public
 * methods turn failures into a flag plus a message, and network errors clear the selection so the
 * next call probes again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalmeLin.APP.Helpers;

namespace GalmeLin.APP.Services
{
    /// <summary>
    /// One instance keeps one current server choice and one HttpClient bound to it, so every call
    /// on the instance goes to the same server until a failure clears that choice.
    /// </summary>
    public class RoomClient
    {
        /// <summary>
        /// Per-request limit on the main client; a request that exceeds it surfaces as
        /// TaskCanceledException, which the retry loops treat as a retryable failure.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Probe limit used by IsServerReachableAsync; it is kept short because one selection pass
        /// may probe loopback, LAN and public in a row, so a pass where all three time out costs
        /// about six seconds.
        /// </summary>
        private static readonly TimeSpan ServerCheckTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Pause inside PrepareRetryAsync before re-selecting a server and sending the second
        /// attempt.
        /// </summary>
        private static readonly TimeSpan RequestRetryDelay = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Candidate base addresses, tried by EnsureServerSelectedAsync in the order loopback, LAN,
        /// public; PublicServerUrl is also the fallback binding when nothing answers and the
        /// default in NormalizeServerUrl.
        /// </summary>
        private const string LoopbackServerUrl = "http://127.0.0.1:5050/";
        private const string LanServerPrimary = "http://10.0.0.3:5050/";
        private const string PublicServerUrl = "http://203.0.113.10:5050/";
        /// <summary>
        /// Compared with StartsWith against each local IPv4 address to decide whether the LAN
        /// server is worth probing at all.
        /// </summary>
        private const string GalmeLinLanPrefix = "10.0.0.";
        /// <summary>
        /// Number of extra attempts, so each request is tried at most twice: attempt 0 and attempt
        /// 1.
        /// </summary>
        private const int RequestRetryCount = 1;

        /// <summary>
        /// Replaced by SetSelectedServer on every selection; the constructor's instance has no
        /// BaseAddress, so relative URLs only work after selection has run. Senders read the field
        /// at send time, so a retry after reselection may go to a different server.
        /// </summary>
        private HttpClient _httpClient;

        /// <summary>
        /// Read without the lock as a fast path and again under it; cleared by ResetServerSelection
        /// so that the next request probes again.
        /// </summary>
        private bool _serverSelected = false;


        /// <summary>
        /// Serializes probing so that concurrent calls don't each run the whole probe sequence; a
        /// waiter that gets the lock after another caller finished sees _serverSelected set and
        /// returns early.
        /// </summary>
        private readonly SemaphoreSlim _serverSelectionLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Normalized URL of the current target; starts as the public server before any probing.
        /// </summary>
        private string _selectedServerUrl = PublicServerUrl;


        /// <summary>
        /// Starts with an unbound client; the first request replaces it through selection.
        /// </summary>
        public RoomClient()
        {
            _httpClient = new HttpClient
            {
                Timeout = RequestTimeout
            };
        }

        /// <summary>
        /// Returns true when a server answered the probe. With forceRefresh it probes again even if
        /// a choice exists. When nothing answers, it still binds to the public server and marks
        /// selection done but returns false, so the caller reports the server as unavailable; a
        /// later call without forceRefresh then returns true at once until something resets the
        /// selection.
        /// </summary>
        private async Task<bool> EnsureServerSelectedAsync(bool forceRefresh = false)
        {
            if (_serverSelected && forceRefresh == false)
            {
                return true;
            }

            // Check, lock, check again: another caller may have completed selection while this one
            // was waiting.
            await _serverSelectionLock.WaitAsync();
            try
            {
                if (_serverSelected && forceRefresh == false)
                {
                    return true;
                }

                // An override wins outright: it is bound even if unreachable, and its probe result
                // is returned as is, without trying the built-in servers.
                if (ServerEndpointProvider.Override is { } overrideUrl) { SetSelectedServer(overrideUrl); return await IsServerReachableAsync(overrideUrl); }

                // Loopback comes first, so a server running on this machine is preferred over
                // network ones.
                if (await IsServerReachableAsync(LoopbackServerUrl))
                {
                    SetSelectedServer(LoopbackServerUrl);
                    return true;
                }

                // The LAN server is probed only when a local IPv4 address starts with the LAN
                // prefix, which saves a two-second timeout on other networks.
                if (IsMachineInsideGalmeLinLan())
                {
                    if (await IsServerReachableAsync(LanServerPrimary))
                    {
                        SetSelectedServer(LanServerPrimary);
                        return true;
                    }
                }

                if (await IsServerReachableAsync(PublicServerUrl))
                {
                    SetSelectedServer(PublicServerUrl);
                    return true;
                }

                // Fallback binding so that _httpClient always has a base address, even though
                // false tells the caller that no server answered.
                SetSelectedServer(PublicServerUrl);
                return false;
            }
            finally
            {
                // Released in finally so that a throwing probe or setter can't leave later callers
                // waiting forever.
                _serverSelectionLock.Release();
            }
        }

        /// <summary>
        /// Scans active, non-loopback interfaces for an IPv4 unicast address beginning with
        /// GalmeLinLanPrefix, and the first match returns true. Any failure yields false, which
        /// only means the LAN probe is skipped.
        /// </summary>
        private static bool IsMachineInsideGalmeLinLan()
        {
            try
            {
                foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        continue;
                    }

                    if (networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    try
                    {
                        var properties = networkInterface.GetIPProperties();

                        foreach (var addressInfo in properties.UnicastAddresses)
                        {
                            // Only IPv4 is compared, because the prefix is a dotted IPv4 fragment.
                            if (addressInfo.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                continue;
                            }

                            var ipText = addressInfo.Address.ToString();

                            // Har interface i ke IP-e LAN-e cafe darad, app dar shabake cafe ast.
                            if (ipText.StartsWith(GalmeLinLanPrefix, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                    catch
                    {
                        // Baraye adapter haye virtuali/vpni ke IPProperties layghesh nist, hich.
                    }
                }
            }
            catch
            {
                // Age detection shekast khord, masir public hanooz rah darad.
            }

            return false;
        }

        /// <summary>
        /// Uses a throwaway client with the short probe timeout instead of _httpClient, so probing
        /// neither depends on nor changes the current binding. Any 2xx from GET rooms counts as
        /// reachable; error statuses, timeouts and exceptions all give false.
        /// </summary>
        private async Task<bool> IsServerReachableAsync(string serverUrl)
        {
            try
            {
                using var probeClient = new HttpClient
                {
                    BaseAddress = new Uri(NormalizeServerUrl(serverUrl)),
                    Timeout = ServerCheckTimeout
                };

                // The relative "rooms" resolves under the normalized base, which always ends with
                // a slash.
                using var response = await probeClient.GetAsync("rooms");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Normalizes first so that the base always ends with "/", then puts a new client bound to
        /// it in the field and marks selection as done.
        /// </summary>
        private void SetSelectedServer(string serverUrl)
        {
            _selectedServerUrl = NormalizeServerUrl(serverUrl);
            _httpClient = new HttpClient { BaseAddress = new Uri(_selectedServerUrl), Timeout = RequestTimeout };
            _serverSelected = true;
        }

        /// <summary>
        /// Only clears the flag; the current client and URL stay in place until the next
        /// EnsureServerSelectedAsync rebinds them.
        /// </summary>
        private void ResetServerSelection()
        {
            _serverSelected = false;
        }

        /// <summary>
        /// Reports whether GET rooms succeeds, with one retry. Any exception, including "not
        /// available" from GetWithRetryAsync, clears the selection and yields false.
        /// </summary>
        public async Task<bool> IsServerOnlineAsync()
        {
            try
            {
                using var response = await GetWithRetryAsync("rooms");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                ResetServerSelection();
                return false;
            }
        }

        /// <summary>
        /// Never throws: every failure path returns an empty list, so the result alone can't tell
        /// an empty server from an unreachable one.
        /// </summary>
        public async Task<List<RoomSummary>> GetRoomsAsync()
        {
            try
            {
                using var response = await GetWithRetryAsync("rooms");
                if (!response.IsSuccessStatusCode)
                {
                    return new List<RoomSummary>();
                }

                // A JSON null body also becomes an empty list.
                return await response.Content.ReadFromJsonAsync<List<RoomSummary>>() ?? new List<RoomSummary>();
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return new List<RoomSummary>();
            }
            catch (TaskCanceledException)
            {
                ResetServerSelection();
                return new List<RoomSummary>();
            }
            catch
            {
                return new List<RoomSummary>();
            }
        }

        /// <summary>
        /// Returns (Success, Room, Message). Message is empty on success; otherwise it is a
        /// user-facing text, taken either from the server's error body or from a fixed text for
        /// each kind of failure.
        /// </summary>
        public async Task<(bool Success, RoomInfo? Room, string Message)> GetRoomAsync(string roomId)
        {
            // The emptiness check runs on the cleaned value, so an id that cleans to blank is
            // rejected without any network call.
            roomId = TextHelper.Clean(roomId);

            if (string.IsNullOrWhiteSpace(roomId))
            {
                return (false, null, "شناسه اتاق معتبر نیست.");
            }

            try
            {
                // EscapeDataString keeps an id that contains "/" or spaces inside one path
                // segment; for example, "a b" is sent as "a%20b".
                using var response = await GetWithRetryAsync($"rooms/{Uri.EscapeDataString(roomId)}");
                if (!response.IsSuccessStatusCode)
                {
                    var message = await ReadErrorAsync(response);
                    return (false, null, message);
                }

                var room = await response.Content.ReadFromJsonAsync<RoomInfo>();
                if (room == null)
                {
                    return (false, null, "اطلاعات اتاق دریافت نشد.");
                }

                return (true, room, string.Empty);
            }
            catch (TaskCanceledException)
            {
                ResetServerSelection();
                return (false, null, "ارتباط با سرور اتاق زمان زیادی طول کشید.");
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return (false, null, "ارتباط با سرور اتاق برقرار نشد.");
            }
            catch
            {
                return (false, null, "خطایی هنگام دریافت اطلاعات اتاق رخ داد.");
            }
        }

        /// <summary>
        /// Validates locally, selects a server, then POSTs to rooms with the signed-in user's
        /// bearer token through SendAuthenticatedAsync. Only name, gameId and playerName must be
        /// non-blank; gameName may be empty and password may be null.
        /// </summary>
        public async Task<(bool Success, RoomInfo? Room, string Message)> CreateRoomAsync(
            string name,
            string gameId,
            string gameName,
            string playerName,
            int maxPlayers,
            string? password)
        {
            name = TextHelper.Clean(name);
            gameId = TextHelper.Clean(gameId);
            gameName = TextHelper.Clean(gameName);
            playerName = TextHelper.Clean(playerName);

            if (string.IsNullOrWhiteSpace(name))
            {
                return (false, null, "نام اتاق را وارد کنید.");
            }

            if (string.IsNullOrWhiteSpace(gameId))
            {
                return (false, null, "بازی اتاق مشخص نشده است.");
            }

            if (string.IsNullOrWhiteSpace(playerName))
            {
                return (false, null, "نام بازیکن را وارد کنید.");
            }

            // Clamps only from below, so 0 or -3 becomes 1; no upper bound is applied here.
            if (maxPlayers < 1)
            {
                maxPlayers = 1;
            }

            try
            {
                // Selection runs before the token check, so an unreachable server is reported even
                // when the user is also signed out.
                if (!await EnsureServerSelectedAsync())
                {
                    return (false, null, "سرور اتاق در دسترس نیست.");
                }

                // The token comes from the running App; without one the call stops before any
                // request is sent.
                var authToken = GetCurrentAuthToken();
                if (string.IsNullOrWhiteSpace(authToken))
                {
                    return (false, null, "جلسه کاربر معتبر نیست. دوباره وارد حساب شوید.");
                }

                var request = new CreateRoomRequest
                {
                    Name = name,
                    GameId = gameId,
                    GameName = gameName,
                    PlayerName = playerName,
                    MaxPlayers = maxPlayers,
                    Password = password
                };

                // SendAuthenticatedAsync reads this content into bytes so that it can be resent on
                // retry; the using disposes it once the response is back.
                using var requestContent = JsonContent.Create(request);
                // The response returns after its headers only (ResponseHeadersRead), and the body
                // is read below while the response is still undisposed.
                using var response = await SendAuthenticatedAsync(HttpMethod.Post, "rooms", authToken, requestContent);
                if (!response.IsSuccessStatusCode)
                {
                    var message = await ReadErrorAsync(response);
                    return (false, null, message);
                }

                var room = await response.Content.ReadFromJsonAsync<RoomInfo>();
                if (room == null)
                {
                    return (false, null, "اطلاعات اتاق دریافت نشد.");
                }

                return (true, room, string.Empty);
            }
            catch (TaskCanceledException)
            {
                return (false, null, "ارتباط با سرور اتاق زمان زیادی طول کشید.");
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return (false, null, "ارتباط با سرور اتاق برقرار نشد.");
            }
            catch
            {
                return (false, null, "خطایی هنگام ساخت اتاق رخ داد.");
            }
        }

        /// <summary>
        /// Same flow as CreateRoomAsync, against rooms/join: local checks, server selection, token
        /// lookup, authenticated POST, and RoomInfo on success.
        /// </summary>
        public async Task<(bool Success, RoomInfo? Room, string Message)> JoinRoomAsync(
            string roomId,
            string playerName,
            string? password)
        {
            roomId = TextHelper.Clean(roomId);
            playerName = TextHelper.Clean(playerName);

            if (string.IsNullOrWhiteSpace(roomId))
            {
                return (false, null, "شناسه اتاق معتبر نیست.");
            }

            if (string.IsNullOrWhiteSpace(playerName))
            {
                return (false, null, "نام بازیکن را وارد کنید.");
            }

            try
            {
                if (!await EnsureServerSelectedAsync())
                {
                    return (false, null, "سرور اتاق در دسترس نیست.");
                }

                var authToken = GetCurrentAuthToken();
                if (string.IsNullOrWhiteSpace(authToken))
                {
                    return (false, null, "جلسه کاربر معتبر نیست. دوباره وارد حساب شوید.");
                }

                var request = new JoinRoomRequest
                {
                    RoomId = roomId,
                    PlayerName = playerName,
                    Password = password
                };

                using var requestContent = JsonContent.Create(request);
                using var response = await SendAuthenticatedAsync(HttpMethod.Post, "rooms/join", authToken, requestContent);
                if (!response.IsSuccessStatusCode)
                {
                    var message = await ReadErrorAsync(response);
                    return (false, null, message);
                }

                var room = await response.Content.ReadFromJsonAsync<RoomInfo>();
                if (room == null)
                {
                    return (false, null, "اطلاعات اتاق دریافت نشد.");
                }

                return (true, room, string.Empty);
            }
            catch (TaskCanceledException)
            {
                return (false, null, "ارتباط با سرور اتاق زمان زیادی طول کشید.");
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return (false, null, "ارتباط با سرور اتاق برقرار نشد.");
            }
            catch
            {
                return (false, null, "خطایی هنگام ورود به اتاق رخ داد.");
            }
        }

        /// <summary>
        /// Posts the ready flag for one player and returns the updated room. It goes straight
        /// through _httpClient with no Authorization header and no retry loop, so a single failed
        /// attempt is reported as is.
        /// </summary>
        public async Task<(bool Success, RoomInfo? Room, string Message)> SetReadyAsync(
            string roomId,
            string playerName,
            bool ready)
        {
            roomId = TextHelper.Clean(roomId);
            playerName = TextHelper.Clean(playerName);

            if (string.IsNullOrWhiteSpace(roomId))
            {
                return (false, null, "شناسه اتاق معتبر نیست.");
            }

            if (string.IsNullOrWhiteSpace(playerName))
            {
                return (false, null, "نام بازیکن معتبر نیست.");
            }

            try
            {
                if (!await EnsureServerSelectedAsync())
                {
                    return (false, null, "سرور اتاق در دسترس نیست.");
                }

                var request = new ReadyRoomRequest
                {
                    RoomId = roomId,
                    PlayerName = playerName,
                    Ready = ready
                };

                using var response = await _httpClient.PostAsJsonAsync("rooms/ready", request);
                if (!response.IsSuccessStatusCode)
                {
                    var message = await ReadErrorAsync(response);
                    return (false, null, message);
                }

                var room = await response.Content.ReadFromJsonAsync<RoomInfo>();
                if (room == null)
                {
                    return (false, null, "اطلاعات اتاق دریافت نشد.");
                }

                return (true, room, string.Empty);
            }
            catch (TaskCanceledException)
            {
                return (false, null, "ارتباط با سرور اتاق زمان زیادی طول کشید.");
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return (false, null, "ارتباط با سرور اتاق برقرار نشد.");
            }
            catch
            {
                return (false, null, "خطایی هنگام تغییر وضعیت بازیکن رخ داد.");
            }
        }

        /// <summary>
        /// Asks the server to start the room on behalf of playerName, using the same single-attempt
        /// POST pattern as SetReadyAsync, and returns the room state the server sends back.
        /// </summary>
        public async Task<(bool Success, RoomInfo? Room, string Message)> StartGameAsync(
            string roomId,
            string playerName)
        {
            roomId = TextHelper.Clean(roomId);
            playerName = TextHelper.Clean(playerName);

            if (string.IsNullOrWhiteSpace(roomId))
            {
                return (false, null, "شناسه اتاق معتبر نیست.");
            }

            if (string.IsNullOrWhiteSpace(playerName))
            {
                return (false, null, "نام بازیکن معتبر نیست.");
            }

            try
            {
                if (!await EnsureServerSelectedAsync())
                {
                    return (false, null, "سرور اتاق در دسترس نیست.");
                }

                var request = new StartRoomRequest
                {
                    RoomId = roomId,
                    PlayerName = playerName
                };

                using var response = await _httpClient.PostAsJsonAsync("rooms/start", request);
                if (!response.IsSuccessStatusCode)
                {
                    var message = await ReadErrorAsync(response);
                    return (false, null, message);
                }

                var room = await response.Content.ReadFromJsonAsync<RoomInfo>();
                if (room == null)
                {
                    return (false, null, "اطلاعات اتاق دریافت نشد.");
                }

                return (true, room, string.Empty);
            }
            catch (TaskCanceledException)
            {
                return (false, null, "ارتباط با سرور اتاق زمان زیادی طول کشید.");
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return (false, null, "ارتباط با سرور اتاق برقرار نشد.");
            }
            catch
            {
                return (false, null, "خطایی هنگام شروع بازی رخ داد.");
            }
        }

        /// <summary>
        /// Tells the server that a player is still present, optionally with a VPN address, and
        /// returns only whether the server accepted it. Invalid input, no server, timeouts and
        /// other failures all give false; only HttpRequestException also clears the selection.
        /// </summary>
        public async Task<bool> SendPresenceAsync(string roomId, string playerName, string? vpnIp = null)
        {
            roomId = TextHelper.Clean(roomId);
            playerName = TextHelper.Clean(playerName);

            if (string.IsNullOrWhiteSpace(roomId) || string.IsNullOrWhiteSpace(playerName))
            {
                return false;
            }

            try
            {
                if (!await EnsureServerSelectedAsync())
                {
                    return false;
                }

                var request = new PresenceRequest
                {
                    RoomId = roomId,
                    PlayerName = playerName,
                    VpnIp = vpnIp ?? string.Empty
                };

                using var response = await _httpClient.PostAsJsonAsync("rooms/presence", request);
                return response.IsSuccessStatusCode;
            }
            catch (TaskCanceledException)
            {
                return false;
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches a room's chat through the retrying GET. Every failure still returns a non-null
        /// empty list, so callers can use the list without null checks.
        /// </summary>
        public async Task<(bool Success, List<ChatMessage> Messages, string Message)> GetChatMessagesAsync(string roomId)
        {
            roomId = TextHelper.Clean(roomId);

            if (string.IsNullOrWhiteSpace(roomId))
            {
                return (false, new List<ChatMessage>(), "شناسه اتاق معتبر نیست.");
            }

            try
            {
                using var response = await GetWithRetryAsync($"rooms/{Uri.EscapeDataString(roomId)}/chat");
                if (!response.IsSuccessStatusCode)
                {
                    var message = await ReadErrorAsync(response);
                    return (false, new List<ChatMessage>(), message);
                }

                var messages = await response.Content.ReadFromJsonAsync<List<ChatMessage>>();
                // A JSON null body counts as success with no messages.
                return (true, messages ?? new List<ChatMessage>(), string.Empty);
            }
            catch (TaskCanceledException)
            {
                ResetServerSelection();
                return (false, new List<ChatMessage>(), "دریافت پیام‌های چت زمان زیادی طول کشید.");
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return (false, new List<ChatMessage>(), "ارتباط با سرور چت برقرار نشد.");
            }
            catch
            {
                return (false, new List<ChatMessage>(), "خطایی هنگام دریافت پیام‌های چت رخ داد.");
            }
        }

        /// <summary>
        /// Posts one chat line and returns the message object that the server sent back for it.
        /// </summary>
        public async Task<(bool Success, ChatMessage? ChatMessage, string Message)> SendChatMessageAsync(
            string roomId,
            string playerName,
            string message)
        {
            roomId = TextHelper.Clean(roomId);
            playerName = TextHelper.Clean(playerName);
            // The message is only trimmed, with null becoming empty, while the ids go through
            // TextHelper.Clean. The length limit applies after trimming, so "  hi  " counts as 2
            // characters.
            message = message?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(roomId))
            {
                return (false, null, "شناسه اتاق معتبر نیست.");
            }

            if (string.IsNullOrWhiteSpace(playerName))
            {
                return (false, null, "نام بازیکن معتبر نیست.");
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                return (false, null, "پیام خالی است.");
            }

            // Checked locally: 300 characters pass, and 301 are rejected before any request.
            if (message.Length > 300)
            {
                return (false, null, "پیام نمی‌تواند بیشتر از 300 کاراکتر باشد.");
            }

            try
            {
                if (!await EnsureServerSelectedAsync())
                {
                    return (false, null, "سرور اتاق در دسترس نیست.");
                }

                var request = new SendChatMessageRequest
                {
                    RoomId = roomId,
                    PlayerName = playerName,
                    Message = message
                };

                using var response = await _httpClient.PostAsJsonAsync("rooms/chat", request);
                if (!response.IsSuccessStatusCode)
                {
                    var text = await ReadErrorAsync(response);
                    return (false, null, text);
                }

                var chatMessage = await response.Content.ReadFromJsonAsync<ChatMessage>();
                // A success status with a null JSON body is reported as a failure whose message
                // says the send went through but the reply couldn't be read.
                if (chatMessage == null)
                {
                    return (false, null, "پیام ارسال شد اما پاسخ سرور قابل دریافت نبود.");
                }

                return (true, chatMessage, string.Empty);
            }
            catch (TaskCanceledException)
            {
                return (false, null, "ارسال پیام زمان زیادی طول کشید.");
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return (false, null, "ارتباط با سرور چت برقرار نشد.");
            }
            catch
            {
                return (false, null, "خطایی هنگام ارسال پیام رخ داد.");
            }
        }

        /// <summary>
        /// Posts a leave request; success is judged by the status code alone, and no body is read.
        /// </summary>
        public async Task<(bool Success, string Message)> LeaveRoomAsync(string roomId, string playerName)
        {
            roomId = TextHelper.Clean(roomId);
            playerName = TextHelper.Clean(playerName);

            if (string.IsNullOrWhiteSpace(roomId))
            {
                return (false, "شناسه اتاق معتبر نیست.");
            }

            if (string.IsNullOrWhiteSpace(playerName))
            {
                return (false, "نام بازیکن معتبر نیست.");
            }

            try
            {
                if (!await EnsureServerSelectedAsync())
                {
                    return (false, "سرور اتاق در دسترس نیست.");
                }

                var request = new LeaveRoomRequest
                {
                    RoomId = roomId,
                    PlayerName = playerName
                };

                using var response = await _httpClient.PostAsJsonAsync("rooms/leave", request);
                if (!response.IsSuccessStatusCode)
                {
                    var message = await ReadErrorAsync(response);
                    return (false, message);
                }

                return (true, string.Empty);
            }
            catch (TaskCanceledException)
            {
                return (false, "ارتباط با سرور اتاق زمان زیادی طول کشید.");
            }
            catch (HttpRequestException)
            {
                ResetServerSelection();
                return (false, "ارتباط با سرور اتاق برقرار نشد.");
            }
            catch
            {
                return (false, "خطایی هنگام خروج از اتاق رخ داد.");
            }
        }



        /// <summary>
        /// Sends a request with a bearer token and retries once on transient statuses, timeouts and
        /// HttpRequestException. Unlike the room methods it throws: InvalidOperationException for a
        /// missing token, argument exceptions for bad input, and HttpRequestException when no
        /// server can be selected. The caller owns and must dispose the returned response, which
        /// may carry any status, including a transient one from the last attempt.
        /// </summary>
        public async Task<HttpResponseMessage> SendAuthenticatedAsync(
            HttpMethod method,
            string relativeUrl,
            string authToken,
            HttpContent? content = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new InvalidOperationException("Authentication token is required.");
            }

            if (method is null)
            {
                throw new ArgumentNullException(nameof(method));
            }

            if (string.IsNullOrWhiteSpace(relativeUrl))
            {
                throw new ArgumentException("Relative URL is required.", nameof(relativeUrl));
            }

            if (!await EnsureServerSelectedAsync())
            {
                throw new HttpRequestException("Room server is not available.");
            }

            // Each attempt builds a new HttpRequestMessage, because a message can't be sent twice,
            // so the content is read into bytes once and replayed onto a fresh ByteArrayContent
            // with the same content type on every attempt.
            byte[]? bufferedContent = null;
            string? contentType = null;

            if (content != null)
            {
                // The caller's content is read before any attempt, so a cancelled token can stop
                // the call before anything is sent.
                bufferedContent = await content.ReadAsByteArrayAsync(cancellationToken);
                contentType = content.Headers.ContentType?.ToString();
            }

            for (var attempt = 0; attempt <= RequestRetryCount; attempt++)
            {
                using var request = new HttpRequestMessage(method, relativeUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);

                ByteArrayContent? requestContent = null;

                if (bufferedContent != null)
                {
                    requestContent = new ByteArrayContent(bufferedContent);

                    if (!string.IsNullOrWhiteSpace(contentType))
                    {
                        // TryAddWithoutValidation copies the header string as is, including
                        // parameters such as charset.
                        requestContent.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }

                    request.Content = requestContent;
                }

                try
                {
                    // ResponseHeadersRead returns once the headers arrive; the body stays on the
                    // connection until the caller reads or disposes the response.
                    var response = await _httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken);

                    // Only attempt 0 retries a transient status; on the last attempt even a 503 is
                    // returned for the caller to handle. The response is disposed first so that
                    // its connection is freed.
                    if (attempt < RequestRetryCount && IsTransientStatusCode(response.StatusCode))
                    {
                        response.Dispose();
                        await PrepareRetryAsync();
                        continue;
                    }

                    return response;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    if (attempt >= RequestRetryCount)
                    {
                        throw;
                    }

                    // PrepareRetryAsync may itself throw HttpRequestException when reselection
                    // finds no server, which ends the loop from inside this catch.
                    await PrepareRetryAsync();
                }
                catch (HttpRequestException)
                {
                    if (attempt >= RequestRetryCount)
                    {
                        throw;
                    }

                    await PrepareRetryAsync();
                }
            }

            throw new HttpRequestException("Authenticated RoomServer request failed after retry.");
        }

        /// <summary>
        /// Reads AuthToken from the WPF Application when that application is of type App. Returns
        /// null when there is no current application, when it is another type, or when reading
        /// throws.
        /// </summary>
        private string? GetCurrentAuthToken()
        {
            try
            {
                if (Application.Current is App app)
                {
                    return app.AuthToken;
                }
            }
            catch
            {
            }

            return null;
        }


        /// <summary>
        /// A GET with the same retry rules as SendAuthenticatedAsync but with no token and no
        /// cancellation token, so every TaskCanceledException here is a timeout and is retried
        /// once. Throws HttpRequestException when no server can be selected, and the public callers
        /// catch it.
        /// </summary>
        private async Task<HttpResponseMessage> GetWithRetryAsync(string relativeUrl)
        {
            if (!await EnsureServerSelectedAsync())
            {
                throw new HttpRequestException("Room server is not available.");
            }

            for (var attempt = 0; attempt <= RequestRetryCount; attempt++)
            {
                try
                {
                    var response = await _httpClient.GetAsync(relativeUrl);

                    // For example, when attempt 0 gets a 502, the response is disposed, selection
                    // runs again after 500 ms, and attempt 1's response is returned whatever its
                    // status.
                    if (attempt < RequestRetryCount && IsTransientStatusCode(response.StatusCode))
                    {
                        response.Dispose();
                        await PrepareRetryAsync();
                        continue;
                    }

                    return response;
                }
                catch (TaskCanceledException)
                {
                    if (attempt >= RequestRetryCount)
                    {
                        throw;
                    }

                    await PrepareRetryAsync();
                }
                catch (HttpRequestException)
                {
                    if (attempt >= RequestRetryCount)
                    {
                        throw;
                    }

                    await PrepareRetryAsync();
                }
            }

            throw new HttpRequestException("Room server request failed after retry.");
        }

        /// <summary>
        /// Clears the choice, waits RequestRetryDelay, then probes again with forceRefresh, so the
        /// retry can land on a different server, for example the public one when the LAN server
        /// stopped answering. Clearing the flag first also sends other calls made during the delay
        /// through a fresh selection instead of the fast path.
        /// </summary>
        private async Task PrepareRetryAsync()
        {

            ResetServerSelection();

            if (RequestRetryDelay > TimeSpan.Zero)
            {
                await Task.Delay(RequestRetryDelay);
            }


            // When no server answers, the binding falls back to the public server, but this
            // throws, so the caller gets a failure instead of a retry against a server that did
            // not respond.
            if (!await EnsureServerSelectedAsync(true))
            {
                throw new HttpRequestException("Room server is not available after retry.");
            }
        }

        /// <summary>
        /// Only these statuses (408, 429, 500, 502, 503, 504) earn a retry; client errors such as
        /// 400, 401 or 404 come back on the first attempt.
        /// </summary>
        private static bool IsTransientStatusCode(HttpStatusCode statusCode)
        {
            return statusCode is HttpStatusCode.RequestTimeout
                or HttpStatusCode.TooManyRequests
                or HttpStatusCode.InternalServerError
                or HttpStatusCode.BadGateway
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout;
        }

        /// <summary>
        /// Prefers the Error field of a JSON body. If the body is missing, isn't JSON, or has a
        /// blank field, it returns a fixed prefix followed by the numeric status; a 404, for
        /// example, yields the prefix followed by "404".
        /// </summary>
        private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
        {
            try
            {
                var error = await response.Content.ReadFromJsonAsync<RoomClientErrorResponse>();
                if (!string.IsNullOrWhiteSpace(error?.Error))
                {
                    return error.Error;
                }
            }
            catch
            {
                // Agar JSON dorost nabud, payin ham mojud ast.
            }

            return $"خطای سرور: {(int)response.StatusCode}";
        }


        /// <summary>
        /// Null or blank input falls back to PublicServerUrl. Otherwise the value is trimmed and
        /// given a trailing slash, so relative paths such as "rooms" resolve under the base instead
        /// of replacing its last path segment.
        /// </summary>
        private static string NormalizeServerUrl(string? serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return PublicServerUrl;
            }

            serverUrl = serverUrl.Trim();

            if (!serverUrl.EndsWith("/"))
            {
                serverUrl += "/";
            }

            return serverUrl;
        }

    }
}
