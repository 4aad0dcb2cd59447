/*
 * Drives an OpenVPN provider to connect, disconnect, query and health-check a virtual LAN profile
 * while keeping one shared connection state and last error. Caller-facing connection names are
 * first mapped to discovered profile names, either by name resolution or, for default aliases, by
 * a search for whichever matching profile is actually connected. Connect and disconnect are
 * serialized by a one-slot semaphore, and the state and error pair is guarded by a separate lock.
 * Every state change is logged. RecoverConnectionAsync is the retry engine: it runs ConnectAsync
 * and then CheckHealthAsync in a bounded loop, and ConnectWithRetryAsync and the default wrappers
 * funnel into it. VpnRecoveryResult and VpnHealthStatus carry the outcomes back to callers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;

namespace GalmeLin.APP.Services;

public class VpnManager
{
    /// <summary>
    /// All profile discovery, file lookup, process control and adapter address queries go through
    /// this provider; the manager holds no profile data of its own.
    /// </summary>
    private readonly OpenVpnProvider _openVpnProvider;

    /// <summary>
    /// Guards only the state and error fields, so a reader never sees a state paired with another
    /// operation's error.
    /// </summary>
    private readonly object _stateLock = new();

    /// <summary>
    /// A one-slot semaphore, so only one ConnectAsync or DisconnectAsync runs at a time.
    /// IsConnectedAsync and CheckHealthAsync do not take it and can run alongside a connect.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    /// <summary>
    /// Written only through SetConnectionState, which also replaces the last error in the same
    /// locked step.
    /// </summary>
    private VpnConnectionState _connectionState = VpnConnectionState.Disconnected;

    private string _lastConnectionError = string.Empty;

    // Public compatibility names.
    // Internally the active transport is OpenVPN TAP Layer 2.
    public const string DefaultConnectionName = "GalmeLin-OpenVPN";

    public const string DefaultServerAddress = "203.0.113.10";

    /// <summary>
    /// Refers to the constant declared just below; C# constants can be used before their
    /// declaration.
    /// </summary>
    public const string DefaultProtocol = OpenVpnProtocol;

    public const string OpenVpnProtocol = "OpenVPN";

    public const string DefaultUsername = "";

    public const string DefaultPassword = "";

    public const string DefaultDnsServer = "10.0.0.2";

    public const int DefaultHealthCheckPort = 53;

    /// <summary>
    /// With a value of 1, RecoverConnectionAsync runs a single connect-and-health pass and never
    /// reaches its retry delay.
    /// </summary>
    public const int DefaultRetryAttempts = 1;

    public const int DefaultRetryDelayMilliseconds = 500;

    /// <summary>
    /// Fallback ping targets that CheckHealthAsync tries after the caller's host, skipping any that
    /// repeat it.
    /// </summary>
    private static readonly string[] HealthCheckTargets = ["10.0.0.7", "10.0.0.2", "10.0.0.1", "10.0.0.39"];

    public enum VpnConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Failed
    }

    /// <summary>
    /// The lock pairs with SetConnectionState, so the value read is one that was written
    /// completely.
    /// </summary>
    public VpnConnectionState ConnectionState
    {
        get
        {
            lock (_stateLock)
            {
                return _connectionState;
            }
        }
    }

    public string LastConnectionError
    {
        get
        {
            lock (_stateLock)
            {
                return _lastConnectionError;
            }
        }
    }

    public VpnManager()
    {
        // The provider is created before logging starts, so a logging failure cannot leave the
        // manager without a provider.
        _openVpnProvider = new OpenVpnProvider();
        try
        {
            AppLogger.Initialize();
            AppLogger.Info(
                "VpnManager initialized. Transport=OpenVPN TAP Layer2.",
                "VPN");
        }
        catch
        {
            // Logging is best-effort and must never block VPN initialization.
        }
    }

    /// <summary>
    /// Uses the default names and credentials; the default name is an alias that ResolveProfileName
    /// maps to a discovered profile.
    /// </summary>
    public Task<(bool Success, string Error)> ConnectDefaultAsync()
    {
        return ConnectAsync(
            DefaultConnectionName,
            DefaultServerAddress,
            DefaultProtocol,
            DefaultUsername,
            DefaultPassword);
    }

    /// <summary>
    /// Goes through the retry path, so a successful connect is also health-checked before success
    /// is reported.
    /// </summary>
    public Task<(bool Success, string Error)> ConnectDefaultWithRetryAsync()
    {
        return ConnectWithRetryAsync(
            DefaultConnectionName,
            DefaultServerAddress,
            DefaultProtocol,
            DefaultUsername,
            DefaultPassword,
            DefaultRetryAttempts,
            DefaultRetryDelayMilliseconds,
            DefaultDnsServer,
            DefaultHealthCheckPort);
    }

    /// <summary>
    /// The default name makes DisconnectAsync look for whichever matching profile is connected,
    /// rather than resolving by name.
    /// </summary>
    public Task<(bool Success, string Error)> DisconnectDefaultAsync()
    {
        return DisconnectAsync(DefaultConnectionName);
    }

    public Task<bool> IsDefaultConnectedAsync()
    {
        return IsConnectedAsync(DefaultConnectionName);
    }

    /// <summary>
    /// Health-checks whichever matching profile is currently connected, using the default host and
    /// port.
    /// </summary>
    public Task<VpnHealthStatus> CheckDefaultHealthAsync()
    {
        return CheckHealthAsync(
            DefaultConnectionName,
            DefaultDnsServer,
            DefaultHealthCheckPort);
    }

    /// <summary>
    /// This method never connects or reconnects the VPN.
    /// It only validates whether the local OpenVPN profile exists.
    /// </summary>
    public Task<bool> EnsureProfileAsync(
        string connectionName,
        string serverAddress,
        string protocol)
    {
        try
        {
            // A failed lookup at either step puts the manager into the Failed state, even though
            // no connection was attempted.
            var resolvedProfile = ResolveProfileName(connectionName);

            if (string.IsNullOrWhiteSpace(resolvedProfile))
            {
                SetFailedState(
                    "پروفایل OpenVPN ستاره‌نت روی این سیستم پیدا نشد.");

                // The work is synchronous, so completed tasks are returned instead of using async.
                return Task.FromResult(false);
            }

            var profilePath = _openVpnProvider.FindProfilePath(resolvedProfile);

            if (string.IsNullOrWhiteSpace(profilePath))
            {
                SetFailedState(
                    $"فایل پروفایل OpenVPN '{resolvedProfile}' پیدا نشد.");

                return Task.FromResult(false);
            }

            WriteVpnLog(
                $"OpenVPN profile is ready. " +
                $"Requested='{connectionName}', " +
                $"ResolvedProfile='{resolvedProfile}', " +
                $"Path='{profilePath}'");

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            SetFailedState(
                "بررسی پروفایل OpenVPN ناموفق بود." +
                Environment.NewLine +
                ex.Message);

            return Task.FromResult(false);
        }
    }

    public async Task<(bool Success, string Error)> ConnectAsync(
        string connectionName,
        string serverAddress,
        string protocol,
        string? username = null,
        string? password = null)
    {
        // Acquired before any state change, so a second caller waits here until the current
        // connect or disconnect has fully finished.
        await _operationLock.WaitAsync();

        try
        {
            // From here, every exit either sets Connected or passes through SetFailedState, so the
            // Connecting state never outlives this call.
            SetConnectionState(VpnConnectionState.Connecting);

            var profileName = ResolveProfileName(connectionName);

            if (string.IsNullOrWhiteSpace(profileName))
            {
                return (
                    false,
                    SetFailedState(
                        "پروفایل OpenVPN ستاره‌نت روی این سیستم پیدا نشد."));
            }

            if (string.IsNullOrWhiteSpace(
                    _openVpnProvider.FindProfilePath(profileName)))
            {
                return (
                    false,
                    SetFailedState(
                        $"فایل پروفایل OpenVPN '{profileName}' پیدا نشد."));
            }

            WriteVpnLog(
                $"Starting GalmeLin Virtual LAN connection. " +
                $"Requested='{connectionName}', Profile='{profileName}', " +
                $"Transport='{OpenVpnProtocol}'");

            // When the profile is already up, this returns success without asking the provider to
            // connect again.
            if (await _openVpnProvider.IsConnectedAsync(profileName))
            {
                SetConnectionState(VpnConnectionState.Connected);

                WriteVpnLog(
                    $"GalmeLin Virtual LAN is already connected. " +
                    $"Profile='{profileName}'");

                return (true, string.Empty);
            }

            // Only the resolved profile name decides what is connected.
            var connectResult = await _openVpnProvider.ConnectAsync(profileName);

            if (!connectResult.Success)
            {
                // An empty provider message is replaced by a fixed message, so callers always get
                // non-blank error text.
                var error = string.IsNullOrWhiteSpace(connectResult.ErrorMessage)
                    ? "اتصال ستاره‌نت برقرار نشد."
                    : connectResult.ErrorMessage;

                return (false, SetFailedState(error));
            }

            // The provider reporting success is not taken as proof that the tunnel is up, so the
            // connection is checked again before Connected is set.
            if (!await _openVpnProvider.IsConnectedAsync(profileName))
            {
                return (
                    false,
                    SetFailedState(
                        "OpenVPN اجرا شد اما شبکه مجازی ستاره‌نت آماده نشد."));
            }

            SetConnectionState(VpnConnectionState.Connected);

            WriteVpnLog(
                $"GalmeLin Virtual LAN connected successfully. " +
                $"Profile='{profileName}', " +
                $"VirtualLanIP='{_openVpnProvider.GetGalmeLinVirtualLanAddress()?.ToString() ?? "unknown"}'");

            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            return (
                false,
                SetFailedState(
                    "خطا در اتصال به شبکه ستاره‌نت:" +
                    Environment.NewLine +
                    Environment.NewLine +
                    ex.Message));
        }
        finally
        {
            // Released in finally, so an exception cannot leave the semaphore held and block every
            // later connect or disconnect.
            _operationLock.Release();
        }
    }

    public async Task<(bool Success, string Error)> DisconnectAsync(
        string connectionName)
    {
        await _operationLock.WaitAsync();

        try
        {
            string? profileName;

            // For default aliases, the target is the first matching profile that is actually
            // connected. If none is connected, the call succeeds with state Disconnected and
            // nothing is stopped.
            if (IsDefaultAlias(connectionName))
            {
                profileName = await FindConnectedGalmeLinProfileAsync();

                if (string.IsNullOrWhiteSpace(profileName))
                {
                    SetConnectionState(VpnConnectionState.Disconnected);
                    return (true, string.Empty);
                }
            }
            else
            {
                profileName = ResolveProfileName(connectionName);
            }

            // A name that resolves to no profile is treated as already disconnected, which is
            // reported as success.
            if (string.IsNullOrWhiteSpace(profileName))
            {
                SetConnectionState(VpnConnectionState.Disconnected);
                return (true, string.Empty);
            }

            // Disconnecting a profile that is not connected is reported as success without calling
            // the provider.
            if (!await _openVpnProvider.IsConnectedAsync(profileName))
            {
                SetConnectionState(VpnConnectionState.Disconnected);
                return (true, string.Empty);
            }

            WriteVpnLog(
                $"Disconnecting GalmeLin Virtual LAN. " +
                $"Requested='{connectionName}', Profile='{profileName}'");

            var disconnectResult =
                await _openVpnProvider.DisconnectAsync(profileName);

            if (!disconnectResult.Success)
            {
                var error = string.IsNullOrWhiteSpace(disconnectResult.ErrorMessage)
                    ? "قطع اتصال ستاره‌نت ناموفق بود."
                    : disconnectResult.ErrorMessage;

                // A failed disconnect leaves the state at Failed rather than Connected, even if
                // the tunnel may still be up.
                return (false, SetFailedState(error));
            }

            SetConnectionState(VpnConnectionState.Disconnected);

            WriteVpnLog(
                $"GalmeLin Virtual LAN disconnected. " +
                $"Profile='{profileName}'");

            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            return (
                false,
                SetFailedState(
                    "خطا در قطع اتصال ستاره‌نت:" +
                    Environment.NewLine +
                    Environment.NewLine +
                    ex.Message));
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Never lowers the state: a true result promotes it to Connected, but a false result leaves
    /// whatever state was there, including Connected.
    /// </summary>
    public async Task<bool> IsConnectedAsync(string connectionName)
    {
        try
        {
            if (IsDefaultAlias(connectionName))
            {
                var connectedProfile =
                    await FindConnectedGalmeLinProfileAsync();

                if (!string.IsNullOrWhiteSpace(connectedProfile))
                {
                    SetConnectionState(VpnConnectionState.Connected);
                    return true;
                }

                return false;
            }

            var profileName = ResolveProfileName(connectionName);

            if (string.IsNullOrWhiteSpace(profileName))
            {
                return false;
            }

            var isConnected =
                await _openVpnProvider.IsConnectedAsync(profileName);

            if (isConnected)
            {
                SetConnectionState(VpnConnectionState.Connected);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            // Errors are logged and reported as not connected, so callers such as the recovery
            // loop never see an exception from here.
            WriteVpnLog(
                $"OpenVPN connection-state check failed. " +
                $"Connection='{connectionName}', Error='{ex.Message}'");

            return false;
        }
    }

    public async Task<VpnHealthStatus> CheckHealthAsync(
        string connectionName,
        string networkHost,
        int port = DefaultHealthCheckPort)
    {
        // Trimming first makes a null or whitespace name return Failed without touching the
        // provider.
        connectionName = connectionName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(connectionName))
        {
            return VpnHealthStatus.Failed(
                "نام اتصال ستاره‌نت مشخص نشده است.");
        }

        try
        {
            // Resolve to actual connected profile name.
            string? profileName;

            // The default alias is resolved to a profile that is already connected, so a
            // default-alias check with nothing connected fails at the next step.
            if (IsDefaultAlias(connectionName))
            {
                profileName = await FindConnectedGalmeLinProfileAsync();
            }
            else
            {
                profileName = ResolveProfileName(connectionName);
            }

            // This failure also sets the manager state to Failed, unlike the disconnected case
            // below.
            if (string.IsNullOrWhiteSpace(profileName))
            {
                return VpnHealthStatus.Failed(
                    SetFailedState(
                        "پروفایل OpenVPN ستاره‌نت پیدا نشد."));
            }

            // Level 1: Connection state — must be connected
            if (!await _openVpnProvider.IsConnectedAsync(profileName))
            {
                // The manager state becomes Failed with this message, while the returned status
                // carries its own default text, so LastConnectionError and status.Error differ
                // here.
                SetConnectionState(
                    VpnConnectionState.Failed,
                    "شبکه ستاره‌نت متصل نیست.");

                WriteVpnLog(
                    $"GalmeLin Virtual LAN health check: disconnected. Profile='{profileName}'");

                return VpnHealthStatus.Disconnected();
            }

            // Level 1.5: The TAP adapter must have a virtual LAN address
            var virtualLanAddress = _openVpnProvider.GetGalmeLinVirtualLanAddress();

            // A connected tunnel without an adapter address returns Unhealthy, which means
            // VpnConnected true and NetworkReachable false.
            if (virtualLanAddress == null)
            {
                return VpnHealthStatus.Unhealthy(
                    profileName,
                    networkHost,
                    port,
                    SetFailedState(
                        "TAP فعال است اما IP شبکه مجازی ستاره‌نت دریافت نشده است."));
            }

            // Level 2: ICMP reachability — ping the requested host, then the
            // known network addresses, until one of them answers.
            long bestLatency = 0;
            bool anyReachable = false;
            string lastError = string.Empty;

            // The caller's host goes first and each fallback target is added once, ignoring case.
            // With a host not in the list there are 5 targets; each gets up to 2 pings of 2 s, so
            // the worst case is about 20 s.
            var targetsToTry = new List<string> { networkHost };
            foreach (var candidate in HealthCheckTargets)
            {
                if (!targetsToTry.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                    targetsToTry.Add(candidate);
            }

            foreach (var target in targetsToTry)
            {
                // A blank networkHost is skipped instead of being pinged, so the fallback targets
                // still run.
                if (string.IsNullOrWhiteSpace(target)) continue;

                // Up to two pings per target; the loop condition and the break stop at the first
                // reply.
                for (int attempt = 0; attempt < 2 && !anyReachable; attempt++)
                {
                    var (reachable, latency, error) =
                        await CheckIcmpPingAsync(target, TimeSpan.FromSeconds(2));

                    if (reachable)
                    {
                        anyReachable = true;
                        bestLatency = latency;
                        WriteVpnLog($"Health check: {target} reachable (RTT={latency}ms)");
                        break;
                    }

                    // Only the most recent failure is kept, and it is used only in the log line
                    // when nothing answers.
                    lastError = error;
                }

                if (anyReachable) break;
            }

            if (anyReachable)
            {
                SetConnectionState(VpnConnectionState.Connected);

                WriteVpnLog(
                    $"GalmeLin Virtual LAN health check passed. " +
                    $"Profile='{profileName}', VirtualLanIP='{virtualLanAddress}', " +
                    $"LatencyMs={bestLatency}");

                // The status reports the caller's networkHost even when a fallback target was the
                // one that answered.
                return VpnHealthStatus.Healthy(
                    profileName,
                    networkHost,
                    port,
                    bestLatency);
            }

            // No target answered ICMP — do not hard-fail, since ICMP may be
            // blocked. A connected TAP adapter with a valid address is
            // treated as a healthy connection.
            SetConnectionState(VpnConnectionState.Connected);

            WriteVpnLog(
                $"GalmeLin Virtual LAN connected but ICMP unreachable. " +
                $"Profile='{profileName}', VirtualLanIP='{virtualLanAddress}', " +
                $"LastError='{lastError}'. " +
                $"Treating as Connected (ICMP may be blocked).");

            // A latency of 0 marks this path; NetworkReachable is still true because Healthy
            // always sets it.
            return VpnHealthStatus.Healthy(
                profileName,
                networkHost,
                port,
                0);
        }
        catch (Exception ex)
        {
            // Exceptions from the provider become a Failed status and Failed state instead of
            // being thrown.
            return VpnHealthStatus.Failed(
                SetFailedState(
                    "خطا هنگام بررسی سلامت شبکه ستاره‌نت:" +
                    Environment.NewLine +
                    Environment.NewLine +
                    ex.Message));
        }
    }

    /// <summary>
    /// Attempts to restore a dropped VPN connection with bounded retries.
    ///
    /// Flow:
    /// Connect OpenVPN → health check → retry if needed.
    /// </summary>
    public async Task<VpnRecoveryResult> RecoverConnectionAsync(
        string connectionName,
        string serverAddress,
        string protocol,
        string? username = null,
        string? password = null,
        int maxAttempts = DefaultRetryAttempts,
        int retryDelayMilliseconds = DefaultRetryDelayMilliseconds,
        string networkHost = DefaultDnsServer,
        int networkPort = DefaultHealthCheckPort)
    {
        // Out-of-range arguments are clamped: 0 or fewer attempts become 1, and a negative delay
        // becomes 0.
        if (maxAttempts < 1)
        {
            maxAttempts = 1;
        }

        if (retryDelayMilliseconds < 0)
        {
            retryDelayMilliseconds = 0;
        }

        var lastError = "اتصال شبکه ستاره‌نت برقرار نشد.";
        var attemptsPerformed = 0;
        var lastLatencyMs = 0L;
        var vpnConnected = false;
        var networkReachable = false;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Tracked separately from the loop variable so the failure result reports how many
            // attempts actually ran.
            attemptsPerformed = attempt;

            // Passing lastError keeps the previous failure readable through LastConnectionError
            // while the new attempt is in progress.
            SetConnectionState(VpnConnectionState.Connecting, lastError);

            WriteVpnLog(
                $"GalmeLin OpenVPN recovery attempt {attempt}/{maxAttempts}. " +
                $"RequestedConnection='{connectionName}'");

            // ConnectAsync takes the operation lock itself; this loop holds no lock, so another
            // connect or disconnect can run between attempts.
            var connectResult = await ConnectAsync(
                connectionName,
                serverAddress,
                protocol,
                username,
                password);

            if (connectResult.Success)
            {
                // Runs only after a successful connect; its flags and latency overwrite the values
                // that the failure result would report.
                var health = await CheckHealthAsync(
                    connectionName,
                    networkHost,
                    networkPort);

                vpnConnected = health.VpnConnected;
                networkReachable = health.NetworkReachable;
                lastLatencyMs = health.LatencyMs;

                if (health.IsHealthy)
                {
                    SetConnectionState(VpnConnectionState.Connected);

                    var successMessage =
                        $"اتصال شبکه ستاره‌نت پس از {attempt} تلاش برقرار شد.";

                    WriteVpnLog(
                        $"GalmeLin OpenVPN recovery succeeded. " +
                        $"Attempt={attempt}/{maxAttempts}, " +
                        $"Connection='{connectionName}', " +
                        $"LatencyMs={health.LatencyMs}");

                    return VpnRecoveryResult.CreateSuccess(
                        attempt,
                        health,
                        successMessage);
                }

                // A blank health error falls back to a fixed message, so the final failure text
                // always names a cause.
                lastError = string.IsNullOrWhiteSpace(health.Error)
                    ? "OpenVPN متصل شد اما سلامت شبکه تأیید نشد."
                    : health.Error.Trim();

                WriteVpnLog(
                    $"GalmeLin OpenVPN recovery health check failed. " +
                    $"Attempt={attempt}/{maxAttempts}, Error='{lastError}'");
            }
            else
            {
                // A blank connect error keeps the previous lastError instead of clearing it.
                lastError = string.IsNullOrWhiteSpace(connectResult.Error)
                    ? lastError
                    : connectResult.Error.Trim();

                // Even after a failed connect, the real connection status is read so the failure
                // result reports it accurately.
                vpnConnected = await IsConnectedAsync(connectionName);
                networkReachable = false;
                lastLatencyMs = 0;
            }

            // No delay or re-check follows the last attempt; the loop simply ends.
            if (attempt < maxAttempts)
            {
                SetConnectionState(VpnConnectionState.Connecting, lastError);

                WriteVpnLog(
                    $"GalmeLin OpenVPN recovery retry scheduled. " +
                    $"Attempt={attempt}/{maxAttempts}, " +
                    $"DelayMs={retryDelayMilliseconds}, Error='{lastError}'");

                if (retryDelayMilliseconds > 0)
                {
                    await Task.Delay(retryDelayMilliseconds);
                }

                // The tunnel may come up during the delay; if it does and the health check passes,
                // success is returned under the same attempt number without connecting again.
                if (await IsConnectedAsync(connectionName))
                {
                    var postRetryHealth = await CheckHealthAsync(
                        connectionName,
                        networkHost,
                        networkPort);

                    vpnConnected = postRetryHealth.VpnConnected;
                    networkReachable = postRetryHealth.NetworkReachable;
                    lastLatencyMs = postRetryHealth.LatencyMs;

                    if (postRetryHealth.IsHealthy)
                    {
                        SetConnectionState(VpnConnectionState.Connected);

                        var successMessage =
                            "اتصال شبکه ستاره‌نت در بررسی مجدد بازیابی شد.";

                        WriteVpnLog(
                            $"GalmeLin OpenVPN recovery succeeded during " +
                            $"post-retry recheck. Attempt={attempt}/{maxAttempts}, " +
                            $"Connection='{connectionName}', " +
                            $"LatencyMs={postRetryHealth.LatencyMs}");

                        return VpnRecoveryResult.CreateSuccess(
                            attempt,
                            postRetryHealth,
                            successMessage);
                    }

                    // A blank error from the re-check keeps the earlier message.
                    lastError = string.IsNullOrWhiteSpace(postRetryHealth.Error)
                        ? lastError
                        : postRetryHealth.Error.Trim();
                }
            }
        }

        // For example, with 3 attempts all failing, the message states the count of 3 and puts the
        // last error on the next line.
        var finalError = string.Concat(
            $"بازیابی اتصال شبکه ستاره‌نت پس از ",
            $"{attemptsPerformed} تلاش ناموفق بود.",
            Environment.NewLine,
            lastError);

        // The combined message becomes the manager's last error and the returned Error, with state
        // Failed.
        finalError = SetFailedState(finalError);

        return VpnRecoveryResult.CreateFailure(
            attemptsPerformed,
            vpnConnected,
            networkReachable,
            lastLatencyMs,
            finalError);
    }

    public async Task<(bool Success, string Error)> ConnectWithRetryAsync(
        string connectionName,
        string serverAddress,
        string protocol,
        string? username = null,
        string? password = null,
        int maxAttempts = DefaultRetryAttempts,
        int retryDelayMilliseconds = DefaultRetryDelayMilliseconds,
        string networkHost = DefaultDnsServer,
        int networkPort = DefaultHealthCheckPort)
    {
        // Only the success flag and error text are passed back; health details and the attempt
        // count are dropped.
        var result = await RecoverConnectionAsync(
            connectionName,
            serverAddress,
            protocol,
            username,
            password,
            maxAttempts,
            retryDelayMilliseconds,
            networkHost,
            networkPort);

        return (result.Success, result.Error);
    }

    /// <summary>
    /// An exact case-insensitive name match wins. For default aliases it then tries the first name
    /// with the client prefix, then any name containing the substring; any other name without an
    /// exact match gives null. Discovery order decides between several matches.
    /// </summary>
    private string? ResolveProfileName(string connectionName)
    {
        var requested =
            connectionName?.Trim() ?? string.Empty;

        // Discovery runs on every call, so newly added or removed profiles are seen at once.
        var discoveredProfiles = _openVpnProvider.DiscoverProfiles();

        if (!string.IsNullOrWhiteSpace(requested))
        {
            var exactMatch = discoveredProfiles.FirstOrDefault(profile =>
                string.Equals(
                    profile,
                    requested,
                    StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(exactMatch))
            {
                return exactMatch;
            }
        }

        if (IsDefaultAlias(requested))
        {
            var fallbackProfile = discoveredProfiles.FirstOrDefault(profile =>
                profile.StartsWith(
                    "galmelin-client-",
                    StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(fallbackProfile))
            {
                return fallbackProfile;
            }

            return discoveredProfiles.FirstOrDefault(profile =>
                profile.Contains(
                    "galmelin",
                    StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }

    /// <summary>
    /// Returns the first profile in discovery order whose name contains the substring and that the
    /// provider reports as connected. A failure on one profile is logged and skipped, so one bad
    /// profile does not stop the scan.
    /// </summary>
    private async Task<string?> FindConnectedGalmeLinProfileAsync()
    {
        var discoveredProfiles = _openVpnProvider.DiscoverProfiles();

        foreach (var profile in discoveredProfiles)
        {
            if (!profile.Contains(
                    "galmelin",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                var isConnected =
                    await _openVpnProvider.IsConnectedAsync(profile);

                if (isConnected)
                {
                    return profile;
                }
            }
            catch (Exception ex)
            {
                WriteVpnLog(
                    $"Could not inspect OpenVPN profile '{profile}'. " +
                    $"Error='{ex.Message}'");
            }
        }

        return null;
    }

    /// <summary>
    /// Null, empty and whitespace names count as the default alias, so calls that give no name take
    /// the default path.
    /// </summary>
    private static bool IsDefaultAlias(string connectionName)
    {
        return string.IsNullOrWhiteSpace(connectionName) ||
            string.Equals(
                connectionName,
                DefaultConnectionName,
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                connectionName,
                "GalmeLin-PPTP",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                connectionName,
                DefaultConnectionName,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The elapsed time covers the whole call, not only the round trip. The timeout is clamped to
    /// 100–10,000 ms, so 2 s becomes 2000 ms and 50 ms becomes 100 ms. Errors are returned as
    /// values, never thrown.
    /// </summary>
    private static async Task<(bool Success, long LatencyMs, string Error)>
        CheckIcmpPingAsync(
            string host,
            TimeSpan timeout)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var ping = new Ping();

            var timeoutMs = (int)Math.Clamp(
                timeout.TotalMilliseconds,
                100,
                10_000);

            var reply = await ping.SendPingAsync(host, timeoutMs);

            stopwatch.Stop();

            if (reply.Status == IPStatus.Success)
            {
                return (true, stopwatch.ElapsedMilliseconds, string.Empty);
            }

            return (
                false,
                stopwatch.ElapsedMilliseconds,
                $"ICMP ping to {host} failed: {reply.Status}");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            return (
                false,
                stopwatch.ElapsedMilliseconds,
                ex.Message);
        }
    }

    /// <summary>
    /// Races the connect against a delay of the given length; if the delay finishes first, the
    /// result is a timeout failure and the client is disposed by the using statement.
    /// </summary>
    private static async Task<(bool Success, long LatencyMs, string Error)>
        CheckTcpReachabilityAsync(
            string host,
            int port,
            TimeSpan timeout)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var client = new TcpClient();

            var connectTask = client.ConnectAsync(host, port);

            var completedTask = await Task.WhenAny(
                connectTask,
                Task.Delay(timeout));

            if (completedTask != connectTask)
            {
                stopwatch.Stop();

                return (
                    false,
                    stopwatch.ElapsedMilliseconds,
                    "بررسی دسترسی شبکه با Timeout مواجه شد.");
            }

            // Awaited again so a failed connect throws here and is turned into an error result by
            // the catches below.
            await connectTask;

            stopwatch.Stop();

            return (
                client.Connected,
                stopwatch.ElapsedMilliseconds,
                client.Connected
                    ? string.Empty
                    : "اتصال TCP برقرار نشد.");
        }
        catch (SocketException ex)
        {
            stopwatch.Stop();

            return (
                false,
                stopwatch.ElapsedMilliseconds,
                ex.Message);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            return (
                false,
                stopwatch.ElapsedMilliseconds,
                ex.Message);
        }
    }

    private void SetConnectionState(
        VpnConnectionState state,
        string error = "")
    {
        // The state and error are replaced together, so any call that gives no error clears the
        // previous one; setting Connected always leaves an empty error.
        lock (_stateLock)
        {
            _connectionState = state;
            _lastConnectionError = error?.Trim() ?? string.Empty;
        }

        // Logging runs outside the lock, so a slow logger never holds up readers of the state.
        WriteVpnLog(
            $"Connection state changed: {state}" +
            (string.IsNullOrWhiteSpace(error) ? string.Empty : " | Error=" + error));
    }

    /// <summary>
    /// Returns the cleaned message so that callers report the same text they stored as the last
    /// error.
    /// </summary>
    private string SetFailedState(string error)
    {
        var cleanError = string.IsNullOrWhiteSpace(error)
            ? "عملیات شبکه ستاره‌نت ناموفق بود."
            : error.Trim();

        SetConnectionState(
            VpnConnectionState.Failed,
            cleanError);

        return cleanError;
    }

    /// <summary>
    /// Static and exception-free, so it is used everywhere, including inside catch blocks.
    /// </summary>
    private static void WriteVpnLog(string message)
    {
        try
        {
            AppLogger.Info(message, "VPN");
        }
        catch
        {
            // Logging must never break VPN logic.
        }
    }
}

/// <summary>
/// Outcome of RecoverConnectionAsync: success sets Message and leaves Error empty, and failure does
/// the opposite.
/// </summary>
public sealed class VpnRecoveryResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string Error { get; init; } = string.Empty;

    public int Attempts { get; init; }

    public bool VpnConnected { get; init; }

    public bool NetworkReachable { get; init; }

    public long LatencyMs { get; init; }

    /// <summary>
    /// Connection flags and latency are copied from the health status that passed.
    /// </summary>
    public static VpnRecoveryResult CreateSuccess(
        int attempts,
        VpnHealthStatus health,
        string message)
    {
        return new VpnRecoveryResult
        {
            Success = true,
            Attempts = attempts,
            VpnConnected = health.VpnConnected,
            NetworkReachable = health.NetworkReachable,
            LatencyMs = health.LatencyMs,
            Message = message ?? string.Empty,
            Error = string.Empty
        };
    }

    /// <summary>
    /// A blank error is replaced by a fixed message, so a failure never has empty Error text.
    /// </summary>
    public static VpnRecoveryResult CreateFailure(
        int attempts,
        bool vpnConnected,
        bool networkReachable,
        long latencyMs,
        string error)
    {
        return new VpnRecoveryResult
        {
            Success = false,
            Attempts = attempts,
            VpnConnected = vpnConnected,
            NetworkReachable = networkReachable,
            LatencyMs = latencyMs,
            Message = string.Empty,
            Error = string.IsNullOrWhiteSpace(error)
                ? "بازیابی اتصال شبکه ستاره‌نت ناموفق بود."
                : error
        };
    }
}

/// <summary>
/// Health-check outcome built only through the factories below. Healthy has all flags true,
/// Unhealthy means connected but not reachable, and Disconnected and Failed have every flag false
/// and no connection name.
/// </summary>
public sealed class VpnHealthStatus
{
    public bool VpnConnected { get; init; }

    public bool NetworkReachable { get; init; }

    public bool IsHealthy { get; init; }

    public string ConnectionName { get; init; } = string.Empty;

    public string NetworkHost { get; init; } = string.Empty;

    public int Port { get; init; }

    public long LatencyMs { get; init; }

    public string Error { get; init; } = string.Empty;

    /// <summary>
    /// This factory is used both when a ping answered and when none did, so NetworkReachable is
    /// true in both cases.
    /// </summary>
    public static VpnHealthStatus Healthy(
        string connectionName,
        string networkHost,
        int port,
        long latencyMs)
    {
        return new VpnHealthStatus
        {
            VpnConnected = true,
            NetworkReachable = true,
            IsHealthy = true,
            ConnectionName = connectionName ?? string.Empty,
            NetworkHost = networkHost ?? string.Empty,
            Port = port,
            LatencyMs = latencyMs,
            Error = string.Empty
        };
    }

    /// <summary>
    /// Carries no connection name, host or port, only a fixed error.
    /// </summary>
    public static VpnHealthStatus Disconnected()
    {
        return new VpnHealthStatus
        {
            VpnConnected = false,
            NetworkReachable = false,
            IsHealthy = false,
            Error = "VPN متصل نیست."
        };
    }

    /// <summary>
    /// Keeps the name, host and port so callers can tell which profile lacked an address.
    /// </summary>
    public static VpnHealthStatus Unhealthy(
        string connectionName,
        string networkHost,
        int port,
        string error)
    {
        return new VpnHealthStatus
        {
            VpnConnected = true,
            NetworkReachable = false,
            IsHealthy = false,
            ConnectionName = connectionName ?? string.Empty,
            NetworkHost = networkHost ?? string.Empty,
            Port = port,
            Error = string.IsNullOrWhiteSpace(error)
                ? "شبکه VPN قابل دسترسی نیست."
                : error
        };
    }

    /// <summary>
    /// Used for input, lookup and exception failures; a blank error gets a fixed message.
    /// </summary>
    public static VpnHealthStatus Failed(string error)
    {
        return new VpnHealthStatus
        {
            VpnConnected = false,
            NetworkReachable = false,
            IsHealthy = false,
            Error = string.IsNullOrWhiteSpace(error)
                ? "بررسی سلامت VPN ناموفق بود."
                : error
        };
    }
}
