/*
 * Creates, dials, hangs up and inspects a single Windows PPTP VPN entry by running PowerShell VPN
 * cmdlets and rasdial.exe, then finds the tunnel's IPv4 address. Every external command goes
 * through RunPowerShellAsync or RunProcessAsync, which capture output, enforce a timeout and
 * record child process ids in SpawnedPids while the child runs. ConnectAsync drives the main path:
 * a live status check, then EnsureVpnEntryExistsAsync (services, entry, extra settings), then
 * rasdial, then adapter routing. IsConnectedAsync caches the connection state for 15 seconds
 * behind _cacheLock, and connect and disconnect clear that cache so the next read queries Windows
 * again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalmeLin.APP.Services;

namespace GalmeLin.Services.Vpn
{
    /// <summary>
    /// Manages native Windows PPTP VPN connections using RAS (Remote Access Service).
    /// </summary>
    public sealed class PptpProvider
    {
        /// <summary>
        /// Every PowerShell script and rasdial call below uses this name, so the entry is checked,
        /// created, dialed and hung up by it.
        /// </summary>
        public const string VpnEntryName = "GalmeLin-PPTP";
        public const string ServerAddress = "203.0.113.10";
        public const string Username = "vpn-user";
        public const string Password = "<PPTP_PASSWORD>";

        /// <summary>
        /// Timeouts in milliseconds passed to RunProcessAsync; when one expires, the child is
        /// killed and the call returns exit code -1 instead of throwing.
        /// </summary>
        private const int RasdialTimeoutMs = 45_000;
        private const int PowerShellTimeoutMs = 25_000;
        private const int AdapterConfigTimeoutMs = 20_000;

        /// <summary>
        /// Holds the ids of child processes currently running through RunProcessAsync. Each id is
        /// added right after Start and removed in a finally block, so only live runs appear; the
        /// byte value is unused and the dictionary works as a concurrent set.
        /// </summary>
        public static readonly ConcurrentDictionary<int, byte> SpawnedPids
            = new ConcurrentDictionary<int, byte>();

        /// <summary>
        /// A value stored at _cacheTimestamp is reused while it is younger than this duration. A
        /// null _cachedConnectedState means no value is cached, and _cacheLock guards all of these
        /// fields.
        /// </summary>
        private static readonly TimeSpan ConnectedStateCacheDuration = TimeSpan.FromSeconds(15);
        private DateTime _cacheTimestamp = DateTime.MinValue;
        private readonly object _cacheLock = new object();
        private bool? _cachedConnectedState;

        /// <summary>
        /// Addresses that IsInGalmeLinRange rejects even though they carry the accepted prefix. The
        /// script in FindIpFromPowerShellAsync repeats this list, but its output is still filtered
        /// through this set, so this set decides the result.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> InfrastructureIps
            = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "10.0.0.1", "10.0.0.2", "10.0.0.7", "10.0.0.8", "10.0.0.10", "10.0.0.38", "10.0.0.39",
            };

        // ============================================================
        // ENTRY MANAGEMENT
        // ============================================================

        public async Task<bool> EnsureVpnEntryExistsAsync()
        {
            try
            {
                // Services are prepared first. EnsureRasServicesRunningAsync swallows its own
                // errors, so a failure there does not stop the attempt.
                await EnsureRasServicesRunningAsync().ConfigureAwait(false);

                // An existing entry is reused as it is, and ApplyVpnEntryExtrasAsync runs only for
                // a newly created one.
                if (await CheckVpnEntryExistsAsync().ConfigureAwait(false))
                {
                    AppLogger.Info(
                        $"PPTP entry '{VpnEntryName}' already exists. Reusing.",
                        "VPN");
                    return true;
                }

                // This removal runs only when the check above found no entry. Its errors are
                // silenced, so it cannot fail the call.
                await RunPowerShellAsync(
                    "$ErrorActionPreference = 'SilentlyContinue'\r\n" +
                    "Remove-VpnConnection -Name '" + VpnEntryName + "' -Force -ErrorAction SilentlyContinue",
                    PowerShellTimeoutMs).ConfigureAwait(false);

                // The script catches its own errors and still exits 0, so success needs both exit
                // code 0 and the ENTRY-OK marker in stdout; a timeout gives -1 and also fails.
                var (exitCode, stdout, stderr) = await RunPowerShellAsync(
                    @"
$ErrorActionPreference = 'Stop'
try {
    Add-VpnConnection -Name """ + VpnEntryName + @""" -ServerAddress """ + ServerAddress + @""" -TunnelType Pptp -Force -ErrorAction Stop | Out-Null
    Write-Output 'ENTRY-OK'
} catch {
    Write-Output ('ENTRY-FAIL: ' + $_.Exception.Message)
}",
                    PowerShellTimeoutMs).ConfigureAwait(false);

                bool ok = exitCode == 0 && stdout.IndexOf("ENTRY-OK", StringComparison.OrdinalIgnoreCase) >= 0;
                AppLogger.Info(
                    $"PPTP entry create. Ok={ok}, Output='{stdout.Trim()}', Err='{stderr.Trim()}'",
                    "VPN");

                // The extra settings are applied only after a successful create. Their failure is
                // logged but does not change the returned result.
                if (ok)
                {
                    await ApplyVpnEntryExtrasAsync().ConfigureAwait(false);
                }

                return ok;
            }
            catch (Exception ex)
            {
                // Any thrown exception becomes false, so callers only ever see the boolean;
                // ConnectAsync then returns its entry-creation failure message.
                AppLogger.Error("EnsureVpnEntryExistsAsync failed.", "VPN", ex);
                return false;
            }
        }

        /// <summary>
        /// If a service is Disabled, the script sets it to Manual, then starts it if it is not
        /// running; services that do not exist are skipped. The printed statuses are only logged
        /// and never checked.
        /// </summary>
        private async Task EnsureRasServicesRunningAsync()
        {
            try
            {
                var (code, stdout, _) = await RunPowerShellAsync(
                    @"
$ErrorActionPreference = 'SilentlyContinue'
$services = @('RasMan', 'SstpSvc', 'TapiSrv', 'RasAuto')
foreach ($name in $services) {
    $svc = Get-Service -Name $name -ErrorAction SilentlyContinue
    if ($null -eq $svc) { continue }
    if ($svc.StartType -eq 'Disabled') {
        Set-Service -Name $name -StartupType Manual -ErrorAction SilentlyContinue
    }
    if ($svc.Status -ne 'Running') {
        Start-Service -Name $name -ErrorAction SilentlyContinue
    }
    $svc2 = Get-Service -Name $name -ErrorAction SilentlyContinue
    Write-Output ""SERVICE $name = $($svc2.Status)""
}
",
                    PowerShellTimeoutMs).ConfigureAwait(false);

                AppLogger.Info($"RAS services: {stdout.Trim()}", "VPN");
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"EnsureRasServicesRunningAsync: {ex.Message}", "VPN");
            }
        }

        /// <summary>
        /// Returns true only when the script exits 0 and prints YES. A timeout (exit -1) or an
        /// exception reads as no entry, which makes EnsureVpnEntryExistsAsync remove and recreate
        /// it.
        /// </summary>
        private async Task<bool> CheckVpnEntryExistsAsync()
        {
            try
            {
                var (code, stdout, _) = await RunPowerShellAsync(
                    @"
$ErrorActionPreference = 'SilentlyContinue'
$c = Get-VpnConnection -Name '" + VpnEntryName + @"' -ErrorAction SilentlyContinue
if ($null -eq $c) { 'NO' } else { 'YES' }
",
                    PowerShellTimeoutMs).ConfigureAwait(false);

                return code == 0 && stdout.Trim().IndexOf("YES", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets split tunneling, optional encryption and MS-CHAPv2 on the entry. Each setting has
        /// its own try so one rejected setting does not skip the others; nothing here reaches
        /// callers beyond a log line.
        /// </summary>
        private async Task ApplyVpnEntryExtrasAsync()
        {
            try
            {
                await RunPowerShellAsync(
                    @"
$ErrorActionPreference = 'SilentlyContinue'
try { Set-VpnConnection -Name '" + VpnEntryName + @"' -SplitTunneling $true -ErrorAction SilentlyContinue } catch {}
try { Set-VpnConnection -Name '" + VpnEntryName + @"' -EncryptionLevel Optional -ErrorAction SilentlyContinue } catch {}
try { Set-VpnConnection -Name '" + VpnEntryName + @"' -AuthenticationMethod MSChapv2 -ErrorAction SilentlyContinue } catch {}
",
                    PowerShellTimeoutMs).ConfigureAwait(false);

                AppLogger.Info("VPN entry extras applied (non-critical).", "VPN");
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"ApplyVpnEntryExtrasAsync (non-critical): {ex.Message}", "VPN");
            }
        }

        // ============================================================
        // CONNECT / DISCONNECT
        // ============================================================

        public async Task<(bool Success, string Message)> ConnectAsync()
        {
            try
            {
                // Windows is queried directly here rather than through the 15-second cache, so a
                // stale cached value cannot skip a needed dial or repeat one.
                if (await CheckConnectedViaPowerShellAsync().ConfigureAwait(false))
                {
                    return (true, "PPTP already connected.");
                }

                // Dialing is not attempted when the entry cannot be ensured; the caller gets a
                // fixed user-facing message instead.
                if (!await EnsureVpnEntryExistsAsync().ConfigureAwait(false))
                {
                    return (false, "ایجاد اتصال سرور مایکروسافتی ناموفق بود. لطفاً برنامه را ببندید و مجدداً باز کنید.");
                }

                AppLogger.Info(
                    $"Connecting PPTP. Server={ServerAddress}, User={Username}",
                    "VPN");

                // The entry name is quoted so it stays one argument. The user name and password
                // follow as separate space-delimited arguments, the form rasdial takes for dialing
                // with credentials.
                string dialArgs = "\"" + VpnEntryName + "\" " + Username + " " + Password;
                var (exitCode, stdout, stderr) = await RunProcessAsync(
                    "rasdial.exe",
                    dialArgs,
                    RasdialTimeoutMs).ConfigureAwait(false);

                AppLogger.Info(
                    $"rasdial exit={exitCode}. stdout='{stdout.Trim()}' stderr='{stderr.Trim()}'",
                    "VPN");

                // Any nonzero exit, including -1 from a timeout, counts as failure. stderr is
                // preferred for the detail, and stdout is used when stderr is blank.
                if (exitCode != 0)
                {
                    string detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                    InvalidateConnectionStateCache();
                    return (false, $"rasdial exit={exitCode}. {detail}".Trim());
                }

                // Adapter routing runs only after a successful dial. Its errors are logged and not
                // returned, so a working tunnel still reports success.
                await ConfigurePptpAdapterAsync().ConfigureAwait(false);
                // The cache is cleared on every outcome so the next IsConnectedAsync asks Windows
                // instead of returning the state from before the dial.
                InvalidateConnectionStateCache();
                return (true, "PPTP connected.");
            }
            catch (Exception ex)
            {
                InvalidateConnectionStateCache();
                return (false, "PPTP connect error: " + ex.Message);
            }
        }

        public async Task<(bool Success, string Message)> DisconnectAsync()
        {
            try
            {
                // Being already disconnected counts as success, so calling this twice does no
                // harm.
                if (!await CheckConnectedViaPowerShellAsync().ConfigureAwait(false))
                {
                    return (true, "PPTP already disconnected.");
                }

                string args = "\"" + VpnEntryName + "\" /disconnect";
                var (exitCode, stdout, stderr) = await RunProcessAsync(
                    "rasdial.exe", args, RasdialTimeoutMs).ConfigureAwait(false);
                // The cache is cleared before the exit code is checked, so even a failed hang-up
                // forces a fresh status read.
                InvalidateConnectionStateCache();

                if (exitCode == 0)
                {
                    return (true, "PPTP disconnected.");
                }

                string detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                return (false, $"rasdial /disconnect exit={exitCode}. {detail}".Trim());
            }
            catch (Exception ex)
            {
                InvalidateConnectionStateCache();
                return (false, "PPTP disconnect error: " + ex.Message);
            }
        }

        public async Task<bool> IsConnectedAsync()
        {
            // Fast path: a value stored at time t is returned without starting PowerShell until t
            // plus 15 s. After that, the cache is refreshed.
            lock (_cacheLock)
            {
                if (_cachedConnectedState.HasValue && DateTime.UtcNow - _cacheTimestamp < ConnectedStateCacheDuration)
                {
                    return _cachedConnectedState.Value;
                }
            }

            // The lock is not held across the await. Concurrent callers whose cache has expired
            // may each run the query, and whichever finishes last writes the cache.
            bool result = await CheckConnectedViaPowerShellAsync().ConfigureAwait(false);

            lock (_cacheLock)
            {
                _cachedConnectedState = result;
                _cacheTimestamp = DateTime.UtcNow;
            }

            return result;
        }

        private async Task<bool> CheckConnectedViaPowerShellAsync()
        {
            try
            {
                var (code, stdout, _) = await RunPowerShellAsync(
                    @"
$ErrorActionPreference = 'SilentlyContinue'
$conn = Get-VpnConnection -Name '" + VpnEntryName + @"' -ErrorAction SilentlyContinue
if ($null -eq $conn) { Write-Output 'NONE'; exit 0 }
Write-Output $conn.ConnectionStatus
",
                    PowerShellTimeoutMs).ConfigureAwait(false);

                // A failed or timed-out script (exit -1) reads as disconnected.
                if (code != 0) return false;
                // A case-insensitive search for Connected also matches inside Disconnected, so the
                // second token is checked too. Output Disconnected gives true and true, so the
                // result is false; Connected gives true; NONE gives false.
                bool hasConnected = stdout.IndexOf("Connected", StringComparison.OrdinalIgnoreCase) >= 0;
                bool disconnectedToken = stdout.IndexOf("Disconnected", StringComparison.OrdinalIgnoreCase) >= 0;
                return hasConnected && !disconnectedToken;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resets both fields so the HasValue test in IsConnectedAsync fails and the next call
        /// queries Windows again.
        /// </summary>
        private void InvalidateConnectionStateCache()
        {
            lock (_cacheLock)
            {
                _cachedConnectedState = null;
                _cacheTimestamp = DateTime.MinValue;
            }
        }

        // ============================================================
        // PPTP ADAPTER CONFIGURATION
        // ============================================================

        private async Task ConfigurePptpAdapterAsync()
        {
            try
            {
                // The script waits two seconds, then picks the first adapter whose name or
                // description matches the entry name or PPP/PPTP text. It sets MTU 1400, removes
                // that interface's default route, adds a metric-1 route for its subnet only when
                // none exists, and sets the interface metric to 1.
                var (code, stdout, stderr) = await RunPowerShellAsync(
                    @"
$ErrorActionPreference = 'SilentlyContinue'

Start-Sleep -Seconds 2

$pptp = Get-NetAdapter -ErrorAction SilentlyContinue | Where-Object { 
    $_.Name -eq '" + VpnEntryName + @"' -or 
    $_.Name -like '*PPTP*' -or
    $_.InterfaceDescription -like '*PPP*' -or 
    $_.InterfaceDescription -like '*PPTP*'
} | Select-Object -First 1

if ($null -eq $pptp) {
    Write-Output 'NO-PPP-ADAPTER-FOUND'
    exit
}

$pptpIndex = $pptp.ifIndex
$pptpName  = $pptp.Name

$pptpIp = (Get-NetIPAddress -InterfaceIndex $pptpIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue | Select-Object -First 1).IPAddress

Write-Output ""PPTP-ADAPTER: $pptpName (ifIndex=$pptpIndex) IP=$pptpIp""

netsh interface ipv4 set subinterface ""$pptpName"" mtu=1400 store=persistent 2>&1 | Out-Null
Write-Output 'MTU-SET-1400'

Remove-NetRoute -InterfaceIndex $pptpIndex -DestinationPrefix '0.0.0.0/0' -Confirm:$false -ErrorAction SilentlyContinue
Write-Output 'DEFAULT-ROUTE-REMOVED'

$subnet = '10.0.0.0/24'
$existing = Get-NetRoute -DestinationPrefix $subnet -InterfaceIndex $pptpIndex -ErrorAction SilentlyContinue
if ($null -eq $existing) {
    New-NetRoute -DestinationPrefix $subnet -InterfaceIndex $pptpIndex -NextHop '0.0.0.0' -RouteMetric 1 -ErrorAction SilentlyContinue | Out-Null
    Write-Output ""ROUTE-ADDED: $subnet via PPTP""
} else {
    Write-Output ""ROUTE-EXISTS: $subnet""
}

Set-NetIPInterface -InterfaceIndex $pptpIndex -InterfaceMetric 1 -AutomaticMetric Disabled -ErrorAction SilentlyContinue
Write-Output 'PPP-METRIC-SET-1'

Write-Output 'DONE'",
                    AdapterConfigTimeoutMs).ConfigureAwait(false);

                // The exit code and the step markers are logged but not checked.
                // NO-PPP-ADAPTER-FOUND means the script stopped before changing anything.
                AppLogger.Info($"PPTP adapter post-config. Exit={code}, Output='{stdout.Trim()}', Err='{stderr.Trim()}'", "VPN");
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"ConfigurePptpAdapterAsync failed (non-fatal): {ex.Message}", "VPN");
            }
        }

        // ============================================================
        // IP FINDING
        // ============================================================

        public async Task<string> GetPptpAddressAsync()
        {
            try
            {
                // Polls the .NET interface list up to 8 times with 700 ms pauses between attempts,
                // which is 7 pauses or about 4.9 s at most. PowerShell is then tried once as a
                // fallback.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    string ip = FindIpFromNetworkInterfaces();
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        AppLogger.Info($"PPTP IP found via NetworkInterface. IP={ip}, Attempt={attempt + 1}", "VPN");
                        return ip;
                    }

                    // No pause follows the last attempt, so the PowerShell fallback starts right
                    // away.
                    if (attempt < 7)
                    {
                        await Task.Delay(700).ConfigureAwait(false);
                    }
                }

                string psIp = await FindIpFromPowerShellAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(psIp))
                {
                    AppLogger.Info($"PPTP IP found via PowerShell. IP={psIp}", "VPN");
                    return psIp;
                }

                AppLogger.Warning("PPTP IP not found after all strategies.", "VPN");
                // Null means no in-range address was found; VpnCoordinator.GetCurrentIpAsync
                // passes this null on to its caller.
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"GetPptpAddressAsync failed: {ex.Message}", "VPN");
                return null;
            }
        }

        /// <summary>
        /// Makes three passes from strict to loose: PPP or tunnel adapters that are up, then the
        /// same types in any state, then any up adapter whose name or description contains WAN,
        /// VPN, PPP or MINIPORT. The first in-range IPv4 address wins, and enumeration errors give
        /// null.
        /// </summary>
        private static string FindIpFromNetworkInterfaces()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    var type = nic.NetworkInterfaceType;
                    if (type == NetworkInterfaceType.Ppp || type == NetworkInterfaceType.Tunnel)
                    {
                        string result = FindIpv4InRange(nic);
                        if (result != null) return result;
                    }
                }

                // This pass drops the Up check, so an adapter of the right type is still examined
                // whatever status it reports.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var type = nic.NetworkInterfaceType;
                    if (type == NetworkInterfaceType.Ppp || type == NetworkInterfaceType.Tunnel)
                    {
                        string result = FindIpv4InRange(nic);
                        if (result != null) return result;
                    }
                }

                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    string name = (nic.Name + " " + nic.Description).ToUpperInvariant();
                    if (name.Contains("WAN") || name.Contains("VPN") || name.Contains("PPP") || name.Contains("MINIPORT"))
                    {
                        string result = FindIpv4InRange(nic);
                        if (result != null) return result;
                    }
                }
            }
            catch { }
            return null;
        }

        private static async Task<string> FindIpFromPowerShellAsync()
        {
            try
            {
                // The script pre-filters with the same prefix and exclusions as IsInGalmeLinRange.
                // It uses a fixed 10 s timeout instead of PowerShellTimeoutMs.
                var (code, stdout, _) = await RunPowerShellAsync(
                    @"
$ErrorActionPreference = 'SilentlyContinue'
Get-NetIPAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue |
    Where-Object { 
        $_.IPAddress -like '10.0.0.*' -and
        $_.IPAddress -ne '10.0.0.1' -and
        $_.IPAddress -ne '10.0.0.2' -and
        $_.IPAddress -ne '10.0.0.7' -and
        $_.IPAddress -ne '10.0.0.8' -and
        $_.IPAddress -ne '10.0.0.10' -and
        $_.IPAddress -ne '10.0.0.38' -and
        $_.IPAddress -ne '10.0.0.39'
    } |
    Select-Object -ExpandProperty IPAddress -First 1
",
                    10000).ConfigureAwait(false);

                // A nonzero exit, including -1 on timeout, gives null without parsing any output.
                if (code != 0) return null;

                // Every output line is checked again with IsInGalmeLinRange, so stray text from the
                // script is never returned as an address.
                foreach (string line in stdout.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = line.Trim();
                    if (!string.IsNullOrWhiteSpace(t) && IsInGalmeLinRange(t))
                    {
                        return t;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the adapter's first IPv4 unicast address that passes IsInGalmeLinRange and skips
        /// IPv6 addresses. It returns null when none match or the properties cannot be read.
        /// </summary>
        private static string FindIpv4InRange(NetworkInterface nic)
        {
            try
            {
                var props = nic.GetIPProperties();
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = ua.Address.ToString();
                    if (IsInGalmeLinRange(ip))
                    {
                        return ip;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// This is a plain string test, not a subnet calculation: the text must start with the
        /// fixed prefix (ordinal comparison) and must not be in InfrastructureIps. For example, the
        /// prefix followed by 5 passes, while any address listed in InfrastructureIps fails.
        /// </summary>
        private static bool IsInGalmeLinRange(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;
            if (!ip.StartsWith("10.0.0.", StringComparison.Ordinal)) return false;
            if (InfrastructureIps.Contains(ip)) return false;
            return true;
        }

        // ============================================================
        // PRIVATE PROCESS RUNNER
        // ============================================================

        private static async Task<(int ExitCode, string Stdout, string Stderr)> RunPowerShellAsync(
            string script, int timeoutMs)
        {
            // -EncodedCommand takes base64 of the UTF-16LE script text, which is what
            // Encoding.Unicode produces. Encoding the script avoids quoting a multi-line script
            // and its embedded quotes on the command line.
            byte[] scriptBytes = Encoding.Unicode.GetBytes(script);
            string encoded = Convert.ToBase64String(scriptBytes);
            // NoProfile and NonInteractive keep profile scripts and prompts out of the run, so
            // stdout carries only what the script writes for the marker checks.
            string args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded;
            return await RunProcessAsync("powershell.exe", args, timeoutMs).ConfigureAwait(false);
        }

        private static async Task<(int ExitCode, string Stdout, string Stderr)> RunProcessAsync(
            string fileName, string arguments, int timeoutMs)
        {
            // Redirecting stdout and stderr requires UseShellExecute to be false.
            const bool useShellExecute = false;

            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = useShellExecute,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            using (var process = new Process { StartInfo = psi })
            {
                var stdout = new StringBuilder();
                var stderr = new StringBuilder();

                // Handlers run as lines arrive; a null Data marks the end of a stream and is
                // skipped.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

                // The id is recorded only after Start succeeds. If Start throws, nothing is added
                // and the exception reaches the caller's catch.
                process.Start();
                int trackedPid = process.Id;
                SpawnedPids.TryAdd(trackedPid, 0);

                // Both streams are read asynchronously once the handlers are attached, so a full
                // pipe buffer cannot block the child while this method waits.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                try
                {
                    using (var cts = new CancellationTokenSource(timeoutMs))
                    {
                        try
                        {
                            // The token cancels after timeoutMs, which ends the wait with
                            // OperationCanceledException.
                            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // Kills the whole process tree, waits up to 2 s, and returns -1 with
                            // the output captured so far plus a [TIMEOUT] marker on stderr.
                            try { process.Kill(entireProcessTree: true); } catch { }
                            try { process.WaitForExit(2000); } catch { }
                            return (-1, stdout.ToString(), stderr.ToString() + " [TIMEOUT]");
                        }

                        // The parameterless WaitForExit also waits for the asynchronous output
                        // handlers to drain, so both builders are complete before they are read.
                        try { process.WaitForExit(); } catch { }
                        return (process.ExitCode, stdout.ToString(), stderr.ToString());
                    }
                }
                finally
                {
                    // This runs on every return path, timeout included, so SpawnedPids holds only
                    // children still running.
                    SpawnedPids.TryRemove(trackedPid, out _);
                }
            }
        }
    }
}
