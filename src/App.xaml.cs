/*
 * Runs the WPF application's startup and shutdown and holds the signed-in user's identity for the
 * rest of the program. OnStartup installs crash reporting, takes a named mutex so only one copy
 * runs, checks the launcher against the server, makes sure a VPN runtime is present, then either
 * restores a saved session or shows the login dialog before opening the main window. The auth
 * properties change only through SetAuthentication, ClearAuthentication and the restore and
 * refresh methods, and each change also writes or deletes a per-user session file encrypted with
 * Windows DPAPI. OnExit disconnects the VPN, kills leftover VPN and helper processes, releases the
 * mutex and forces the process to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using GalmeLin.APP.Admin;
using GalmeLin.APP.Security;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class App : Application
    {
        /// <summary>
        /// Created only after the integrity check passes; OnExit disconnects through it only if it
        /// was set.
        /// </summary>
        private VpnManager? _vpnManager;
        private const string SessionFileName = "session.dat";
        /// <summary>
        /// AuthToken and the three Current* identity values are set and cleared together;
        /// SaveSession writes nothing unless all four are present.
        /// </summary>
        public string? AuthToken { get; private set; }
        public long? CurrentUserId { get; private set; }
        public long? CurrentPublicUserId { get; private set; }
        public string? CurrentUsername { get; private set; }

        /// <summary>
        /// Current access role, as reported by /auth/me. Anything other than
        /// "Player" counts as admin.
        /// </summary>
        public string CurrentRole { get; private set; } = "Player";
        /// <summary>
        /// Filled from /auth/me or from SetAuthentication and never null; it falls back to an empty
        /// list or array.
        /// </summary>
        public IReadOnlyList<string> CurrentPermissions { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Every setter turns a blank role into "Player", so a role such as "Moderator" gives true,
        /// while "player" gives false because the comparison ignores case.
        /// </summary>
        public bool IsAdmin =>
            !string.IsNullOrWhiteSpace(CurrentRole) &&
            !CurrentRole.Equals("Player", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A blank permission name always gives false. Any other name is matched ignoring case, so
        /// "users.edit" matches a stored "Users.Edit".
        /// </summary>
        public bool HasPermission(string permission) =>
            !string.IsNullOrWhiteSpace(permission) &&
            CurrentPermissions.Any(p => p.Equals(permission, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns the in-memory token only and never reads the session file.
        /// </summary>
        private string? GetAuthToken() => AuthToken;

        /// <summary>
        /// The folder sits under the current user's local application data, so each Windows profile
        /// has its own session file, which fits the per-user DPAPI scope used to encrypt it.
        /// </summary>
        private static string SessionDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeLin",
            "Data");

        private static string SessionFilePath => Path.Combine(SessionDirectory, SessionFileName);

        // Single-instance enforcement via a named mutex held for the whole
        // process lifetime.
        private static System.Threading.Mutex? _singleInstanceMutex;

        /// <summary>
        /// The order of steps matters: crash capture first, then the single-instance mutex, then
        /// integrity, then the VPN runtime, then auth. No window is created until one of the auth
        /// branches builds it, and any exception in those branches is caught below and shuts the
        /// app down.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Crash reporting is installed before anything else so a crash anywhere,
            // including startup, is captured. Reads AuthToken lazily via provider.
            CrashReporter.Install();
            CrashReporter.AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            // Before login and after logout the provider returns null, so crash reports sent then
            // carry no token.
            CrashReporter.TokenProvider = () => AuthToken;

            // Marking the exception handled keeps the app running after a UI-thread exception. The
            // message box sits in its own try so that a failure to show it cannot raise a second
            // exception from inside the handler.
            DispatcherUnhandledException += (_, args) =>
            {
                CrashReporter.Send(args.Exception, "Dispatcher");
                args.Handled = true;
                try
                {
                    MessageBox.Show(
                        "خطایی غیرمنتظره رخ داد. گزارش برای تیم فنی ارسال شد.",
                        "کافه\u200Cبازی\u200Cها",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch { }
            };

            // Enforce single instance before any window is created.
            _singleInstanceMutex = new System.Threading.Mutex(
                initiallyOwned: true,
                name: @"GalmeLin.APP.SingleInstance.Mutex",
                out bool createdNew);
            // createdNew is false when another process already holds this name. This process then
            // exits before any logging, integrity check or window.
            if (!createdNew)
            {
                System.Windows.MessageBox.Show(
                    "کافه\u200Cبازی از قبل باز است.\n\nلطفاً پنجره فعلی را ببندید یا از نوار وظیفه استفاده کنید.",
                    "کافه\u200Cبازی",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Shutdown only queues the exit, so the return is needed to stop the rest of
                // startup from running.
                Shutdown();
                return;
            }

            base.OnStartup(e);

            try
            {
                // Logger setup failures are swallowed so startup continues without logging. The
                // later AppLogger calls in this class are mostly wrapped in their own try for the
                // same reason.
                AppLogger.Initialize();
                AppLogger.RegisterGlobalHandlers();
            }
            catch { }

            // A completed background download surfaces as one short toast line, never a modal.
            try
            {
                // OnExit removes this subscription again, so the app keeps no handler on the
                // manager after it closes.
                UpdateDownloadManager.Instance.PhaseChanged += OnUpdateDownloadPhaseChanged;
            }
            catch { }

            // Verify the launcher hash against the server. If the server confirms a
            // different hash, we refuse to run. When the server can't vouch for this
            // version, we log and let the launcher run.
            try
            {
                // A false result means RunIntegrityCheckAsync has already called Shutdown, so
                // startup just stops here.
                if (!await RunIntegrityCheckAsync()) return;
            }
            catch { /* never let an integrity-check exception block startup */ }

            // Restore the session BEFORE deciding which window to open, so the right
            // window is built directly from the restored session.
            try
            {
                _vpnManager = new VpnManager();

                // Runs before the session is restored, so any install prompt appears before the
                // login or main window.
                await EnsureOpenVpnRuntimeAsync();

                if (await TryRestoreSessionAsync())
                {
                    AppLogger.Info($"Session restored. Username='{CurrentUsername}', Role='{CurrentRole}', IsAdmin={IsAdmin}", "AUTH");
                    // The restore has already loaded the role from the server, so AttachIfAdmin
                    // sees the real admin state. ShutdownMode is set only once the main window
                    // exists, so closing that window ends the process.
                    var restoredWindow = new MainWindow();
                    AdminEntryPoint.AttachIfAdmin(restoredWindow);
                    MainWindow = restoredWindow;
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    restoredWindow.Show();
                    return;
                }

                // Clears any partial in-memory state and removes the session file, so a rejected
                // or unreadable stored session is never retried.
                ClearAuthentication();
                var loginWindow = new LoginWindow();
                // ShowDialog blocks until the login dialog closes. Only a true result continues;
                // false, or null when the window is simply closed, shuts the app down.
                var loginResult = loginWindow.ShowDialog();

                if (loginResult == true)
                {
                    // Refresh the role before building the main window.
                    await RefreshRoleAsync();

                    // The log line records the role after the refresh, which is the value
                    // AttachIfAdmin will use below.
                    AppLogger.Info($"After manual login. Username='{CurrentUsername}', Role='{CurrentRole}', IsAdmin={IsAdmin}", "AUTH");

                    var main = new MainWindow();
                    AdminEntryPoint.AttachIfAdmin(main);
                    MainWindow = main;
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    main.Show();
                }
                else
                {
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                // Logging, crash reporting and the message box each have their own try, so a
                // failure in one still lets the others run and Shutdown is always reached.
                try { AppLogger.Error("Application startup failed.", "STARTUP", ex); } catch { }
                try { CrashReporter.Send(ex, "Startup"); } catch { }

                try
                {
                    MessageBox.Show(
                        "برنامه کافه\u200Cبازی هنگام شروع با خطای غیرمنتظره مواجه شد.",
                        "کافه\u200Cبازی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch { }

                Shutdown();
            }
        }

        // An update download finished in the background.
        // One short toast line only; never a modal.
        private void OnUpdateDownloadPhaseChanged(object? sender, DownloadPhase phase)
        {
            try
            {
                // Invoke runs the switch on the UI thread whatever thread raised the event, so the
                // toast is shown from the dispatcher.
                Dispatcher.Invoke(() =>
                {
                    // Only Completed and Failed show anything; every other phase is ignored.
                    switch (phase)
                    {
                        case DownloadPhase.Completed:
                            AppLogger.Info("Background update download completed.", "UPDATER");
                            ToastNotificationService.Instance.Show(
                                "✅",
                                "به\u200Cروزرسانی آماده است",
                                "نسخه جدید دانلود شد. برای نصب، برنامه را دوباره باز کنید.",
                                accentColor: "#10B981",
                                duration: TimeSpan.FromSeconds(10));
                            break;

                        case DownloadPhase.Failed:
                            AppLogger.Warning("Background update download failed.", "UPDATER");
                            // A null LastError falls back to a generic retry message, so the toast
                            // body is never empty.
                            ToastNotificationService.Instance.Show(
                                "⚠",
                                "دانلود به\u200Cروزرسانی ناموفق",
                                UpdateDownloadManager.Instance.LastError ?? "لطفاً دوباره تلاش کنید.",
                                accentColor: "#EF4444",
                                duration: TimeSpan.FromSeconds(8));
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                try { AppLogger.Warning($"OnUpdateDownloadPhaseChanged failed: {ex.Message}", "UPDATER"); } catch { }
            }
        }

        // Integrity check.
        // Returns true if launch is allowed (valid OR unverified). Returns false only when the
        // server explicitly returned a different hash AND admitted knowing this version's hash.
        private async Task<bool> RunIntegrityCheckAsync()
        {
            // Uses the same three-part format as the crash reporter version, e.g. 2.0.1, so the
            // server is asked about the version the user sees.
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

            // When no server endpoint resolves, the launch is allowed rather than blocked.
            var apiBase = await ServerEndpointProvider.ResolveAsync();
            if (string.IsNullOrWhiteSpace(apiBase))
            {
                try { AppLogger.Info("Integrity check skipped (no server reachable).", "SECURITY"); } catch { }
                return true;
            }

            // A trailing slash is trimmed, so a base ending in "/api/" is passed as ending in
            // "/api".
            var result = await IntegrityChecker.VerifyAsync(apiBase.TrimEnd('/'), version);

            // Both conditions must hold. A mismatch that the server could not vouch for
            // (ServerVerified false) still falls through to the success log and is allowed to
            // launch.
            if (!result.IsValid && result.ServerVerified)
            {
                // The server confirmed a different hash for this version — refuse to run.
                try
                {
                    // Short is used so the log shows shortened hashes instead of full digests.
                    AppLogger.Warning(
                        $"Integrity check FAILED. " +
                        $"Actual={IntegrityChecker.Short(result.ActualHash)} " +
                        $"Expected={IntegrityChecker.Short(result.ExpectedHash)}",
                        "SECURITY");
                }
                catch { }
                try
                {
                    // Shows the shortened current and expected hashes so the user can compare
                    // them. The dialog sits in its own try so that Shutdown is still reached if it
                    // fails.
                    MessageBox.Show(
                        "⚠\uFE0F فایل لانچر تغییر یافته است.\n\n" +
                        "این نسخه توسط سرور رسمی تأیید نشد.\n" +
                        "لطفاً نسخه اصلی را از سایت رسمی دانلود کنید:\n\n" +
                        "http://203.0.113.10/\n\n" +
                        "Hash فعلی:  " + IntegrityChecker.Short(result.ActualHash) + "\n" +
                        "Hash اصلی: " + IntegrityChecker.Short(result.ExpectedHash),
                        "خطای امنیتی — GalmeLin",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch { }

                // Ends the app with a distinct non-zero exit code; OnExit passes
                // e.ApplicationExitCode on to Environment.Exit.
                Shutdown(3588);
                return false;
            }

            try
            {
                // A null Reason is logged as "ok".
                AppLogger.Info(
                    $"Integrity check OK. ServerVerified={result.ServerVerified} Reason='{result.Reason ?? "ok"}'",
                    "SECURITY");
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Never blocks startup. A detected runtime returns at once, while declining, a failed
        /// install or any exception is only logged.
        /// </summary>
        private async Task EnsureOpenVpnRuntimeAsync()
        {
            try
            {
                var openVpn = new OpenVpnProvider();
                if (openVpn.IsInstalled)
                {
                    AppLogger.Info("OpenVPN runtime detected. No installation required.", "NETWORK");
                    return;
                }

                AppLogger.Info("OpenVPN runtime not detected. Prompting user.", "NETWORK");

                var window = new MissingOpenVpnWindow();
                var result = window.ShowDialog();

                // An install counts only when the dialog returns true and also reports
                // InstallSucceeded; any other outcome is logged as skipped.
                if (result == true && window.InstallSucceeded)
                {
                    AppLogger.Info("OpenVPN runtime installed.", "NETWORK");
                }
                else
                {
                    AppLogger.Info("OpenVPN runtime installation skipped.", "NETWORK");
                }
            }
            catch (Exception ex)
            {
                try { AppLogger.Warning($"OpenVPN runtime check failed. Error='{ex.Message}'", "NETWORK"); } catch { }
            }

            // Nothing else in this method is awaited; this line only satisfies the async
            // signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// A blank role defaults to "Player" and null permissions to an empty array, then the
        /// session is persisted. The file stores neither role nor permissions, so a later restore
        /// re-reads them from /auth/me.
        /// </summary>
        public void SetAuthentication(
            string token,
            long userId,
            long publicUserId,
            string username,
            string? role = null,
            IReadOnlyList<string>? permissions = null)
        {
            AuthToken = token;
            CurrentUserId = userId;
            CurrentPublicUserId = publicUserId;
            CurrentUsername = username;
            CurrentRole = string.IsNullOrWhiteSpace(role) ? "Player" : role!;
            CurrentPermissions = permissions ?? Array.Empty<string>();
            SaveSession();
        }

        /// <summary>
        /// Resets every value to the same defaults the properties start with and deletes the
        /// session file, so the next launch shows the login dialog.
        /// </summary>
        public void ClearAuthentication()
        {
            AuthToken = null;
            CurrentUserId = null;
            CurrentPublicUserId = null;
            CurrentUsername = null;
            CurrentRole = "Player";
            CurrentPermissions = Array.Empty<string>();
            DeleteSessionFile();
        }

        /// <summary>
        /// Local state is always cleared. With no token it returns true without calling the server,
        /// after a call it returns the server's result, and if the call throws it returns false.
        /// </summary>
        public async Task<bool> LogoutAsync()
        {
            // The token is captured before anything can clear AuthToken, so the server is asked to
            // end the session that was actually active.
            var tokenToLogout = AuthToken;

            if (string.IsNullOrWhiteSpace(tokenToLogout))
            {
                ClearAuthentication();
                return true;
            }

            try
            {
                var authClient = new AuthClient();
                var result = await authClient.LogoutAsync(tokenToLogout);

                ClearAuthentication();
                return result;
            }
            catch (Exception ex)
            {
                try { AppLogger.Error("Application logout failed.", "AUTH", ex); } catch { }

                ClearAuthentication();
                return false;
            }
        }

        /// <summary>
        /// Changes only role and permissions; the token and identity stay as they are, and the
        /// session file is not rewritten because it holds neither. With no token, a failed call or
        /// an exception, it returns false and changes nothing.
        /// </summary>
        public async Task<bool> RefreshRoleAsync()
        {
            if (string.IsNullOrWhiteSpace(AuthToken))
            {
                AppLogger.Warning("RefreshRoleAsync: no AuthToken.", "AUTH");
                return false;
            }

            try
            {
                var authClient = new AuthClient();
                var profile = await authClient.GetCurrentUserAsync(AuthToken);

                if (!profile.IsSuccess)
                {
                    AppLogger.Warning($"RefreshRoleAsync: /auth/me failed. Error='{profile.Error}'", "AUTH");
                    return false;
                }

                CurrentRole = string.IsNullOrWhiteSpace(profile.Role) ? "Player" : profile.Role!;
                // Null permissions become an empty list, so callers of CurrentPermissions never
                // see null.
                CurrentPermissions = profile.Permissions ?? new List<string>();
                AppLogger.Info($"Role refreshed. Role='{CurrentRole}', Permissions={CurrentPermissions.Count} [{string.Join(",", CurrentPermissions)}]", "AUTH");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warning("RefreshRoleAsync failed: " + ex.Message, "AUTH");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the stored token is accepted by /auth/me for an active user.
        /// Every rejection path deletes the session file, so a bad file is tried once and then
        /// dropped.
        /// </summary>
        private async Task<bool> TryRestoreSessionAsync()
        {
            try
            {
                var storedSession = LoadSession();
                if (storedSession == null)
                {
                    return false;
                }

                // Any blank field or non-positive id, e.g. UserId 0, counts as a corrupt file; it
                // is deleted without any server call.
                if (string.IsNullOrWhiteSpace(storedSession.Token) ||
                    storedSession.UserId <= 0 ||
                    storedSession.PublicUserId <= 0 ||
                    string.IsNullOrWhiteSpace(storedSession.Username))
                {
                    DeleteSessionFile();
                    return false;
                }

                var authClient = new AuthClient();
                // Validates the stored token against the server instead of trusting the file's
                // contents.
                var profile = await authClient.GetCurrentUserAsync(storedSession.Token);

                // An inactive account or a profile with a missing id or username is treated the
                // same as a rejected token.
                if (!profile.IsSuccess || !profile.IsActive || profile.UserId <= 0 || profile.PublicUserId <= 0 || string.IsNullOrWhiteSpace(profile.Username))
                {
                    AppLogger.Info("Stored session is invalid. Falling back to login.", "AUTH");
                    DeleteSessionFile();
                    return false;
                }

                // Only the token comes from the file; the ids, username, role and permissions come
                // from the server profile, so a renamed user gets the new username.
                AuthToken = storedSession.Token;
                CurrentUserId = profile.UserId;
                CurrentPublicUserId = profile.PublicUserId;
                CurrentUsername = profile.Username;
                // Restore the real role/permissions from /auth/me.
                CurrentRole = string.IsNullOrWhiteSpace(profile.Role) ? "Player" : profile.Role!;
                CurrentPermissions = profile.Permissions ?? new List<string>();

                // Rewrites the file with the server's identity and a fresh SavedAtUtc.
                SaveSession();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a network failure while calling /auth/me, deletes the
                // file, so a launch with no connection falls back to the login dialog.
                try { AppLogger.Warning($"Session restore failed. Error='{ex.Message}'", "AUTH"); } catch { }
                DeleteSessionFile();
                return false;
            }
        }

        /// <summary>
        /// A missing file gives null. An empty file or one that cannot be decrypted or parsed is
        /// deleted and also gives null. Deserialize can still return null when the JSON text itself
        /// is the literal null.
        /// </summary>
        private static SessionState? LoadSession()
        {
            try
            {
                if (!File.Exists(SessionFilePath))
                {
                    return null;
                }

                var encryptedBytes = File.ReadAllBytes(SessionFilePath);
                if (encryptedBytes.Length == 0)
                {
                    DeleteSessionFile();
                    return null;
                }

                // DPAPI decryption throws for a file written under a different Windows user or
                // machine; the catch below then deletes the file.
                var plainBytes = UnprotectData(encryptedBytes);
                var json = Encoding.UTF8.GetString(plainBytes);

                return JsonSerializer.Deserialize<SessionState>(json);
            }
            catch (Exception ex)
            {
                try { AppLogger.Warning($"Stored session unreadable. Error='{ex.Message}'", "AUTH"); } catch { }
                DeleteSessionFile();
                return null;
            }
        }

        /// <summary>
        /// Quietly does nothing when any identity value is missing, and a write failure is only
        /// logged, so the in-memory login still stands.
        /// </summary>
        private void SaveSession()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(AuthToken) ||
                    CurrentUserId == null ||
                    CurrentPublicUserId == null ||
                    string.IsNullOrWhiteSpace(CurrentUsername))
                {
                    return;
                }

                Directory.CreateDirectory(SessionDirectory);

                var state = new SessionState
                {
                    Token = AuthToken,
                    UserId = CurrentUserId.Value,
                    PublicUserId = CurrentPublicUserId.Value,
                    Username = CurrentUsername,
                    SavedAtUtc = DateTime.UtcNow
                };

                var json = JsonSerializer.Serialize(state);
                var plainBytes = Encoding.UTF8.GetBytes(json);
                var encryptedBytes = ProtectData(plainBytes);

                // Writing to a temporary file and then moving it over the real one with overwrite
                // keeps a failed write from leaving a half-written session file.
                var tempPath = SessionFilePath + ".tmp";
                File.WriteAllBytes(tempPath, encryptedBytes);
                File.Move(tempPath, SessionFilePath, true);
            }
            catch (Exception ex)
            {
                try { AppLogger.Warning($"Session persistence failed. Error='{ex.Message}'", "AUTH"); } catch { }
            }
        }

        /// <summary>
        /// A missing file is a no-op, and a delete failure is only logged, so callers never see an
        /// exception from here.
        /// </summary>
        private static void DeleteSessionFile()
        {
            try
            {
                if (File.Exists(SessionFilePath))
                {
                    File.Delete(SessionFilePath);
                }
            }
            catch (Exception ex)
            {
                try { AppLogger.Warning($"Could not remove session. Error='{ex.Message}'", "AUTH"); } catch { }
            }
        }

        /// <summary>
        /// Encrypts with no extra entropy; UnprotectData likewise passes none, so the two must stay
        /// matched.
        /// </summary>
        private static byte[] ProtectData(byte[] data)
        {
            // DPAPI via crypt32, scoped to the current user profile.
            return CryptProtect(data);
        }

        private static byte[] UnprotectData(byte[] data)
        {
            return CryptUnprotect(data);
        }

        /// <summary>
        /// Copies the managed bytes into unmanaged memory for the native call. The input buffer is
        /// freed with FreeHGlobal and the buffer DPAPI returns is freed with LocalFree, each in its
        /// own finally so neither leaks when an exception is thrown.
        /// </summary>
        private static byte[] CryptProtect(byte[] data)
        {
            // Empty input returns empty output without calling DPAPI.
            if (data.Length == 0)
            {
                return Array.Empty<byte>();
            }

            var unmanagedMemory = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, unmanagedMemory, data.Length);

                var dataBlobIn = new DATA_BLOB
                {
                    cbData = data.Length,
                    pbData = unmanagedMemory
                };

                var dataBlobOut = new DATA_BLOB();

                // The description string is stored inside the encrypted blob; the remaining
                // pointers pass no entropy, reserved value or prompt.
                var success = CryptProtectData(
                    ref dataBlobIn,
                    "GalmeLin Session",
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    0,// no special flags: user-profile scoped
                    ref dataBlobOut);

                // GetLastWin32Error is meaningful here because the import sets SetLastError =
                // true.
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(),
                        "DPAPI encryption failed.");
                }

                try
                {
                    // cbData gives the length of the encrypted output, which is longer than the
                    // input because DPAPI adds its own header.
                    var encrypted = new byte[dataBlobOut.cbData];
                    Marshal.Copy(dataBlobOut.pbData, encrypted, 0, dataBlobOut.cbData);
                    return encrypted;
                }
                finally
                {
                    if (dataBlobOut.pbData != IntPtr.Zero)
                    {
                        _ = LocalFree(dataBlobOut.pbData);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(unmanagedMemory);
            }
        }

        /// <summary>
        /// Mirrors CryptProtect step for step, including an empty result for empty input and the
        /// same two-allocator cleanup.
        /// </summary>
        private static byte[] CryptUnprotect(byte[] data)
        {
            if (data.Length == 0)
            {
                return Array.Empty<byte>();
            }

            var unmanagedMemory = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, unmanagedMemory, data.Length);

                var dataBlobIn = new DATA_BLOB
                {
                    cbData = data.Length,
                    pbData = unmanagedMemory
                };

                var dataBlobOut = new DATA_BLOB();

                // The first IntPtr.Zero skips reading back the stored description; the entropy
                // passed is null, matching the encrypt side.
                var success = CryptUnprotectData(
                    ref dataBlobIn,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    0,
                    ref dataBlobOut);

                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(),
                        "DPAPI decryption failed.");
                }

                try
                {
                    var decrypted = new byte[dataBlobOut.cbData];
                    Marshal.Copy(dataBlobOut.pbData, decrypted, 0, dataBlobOut.cbData);
                    return decrypted;
                }
                finally
                {
                    if (dataBlobOut.pbData != IntPtr.Zero)
                    {
                        _ = LocalFree(dataBlobOut.pbData);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(unmanagedMemory);
            }
        }


        /// <summary>
        /// CharSet.Unicode marshals the description as a wide string, which is what
        /// CryptProtectData expects.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string szDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            IntPtr ppszDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        /// <summary>
        /// Needed to release the output buffer that the DPAPI calls allocate.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Sequential layout matches the native blob: a 32-bit byte count followed by a pointer to
        /// the bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Shape of the JSON stored in the session file. It has no role or permissions, so those
        /// always come from the server.
        /// </summary>
        private sealed class SessionState
        {
            public long UserId { get; set; }
            public long PublicUserId { get; set; }
            /// <summary>
            /// Written on every save but not read anywhere in this class.
            /// </summary>
            public DateTime SavedAtUtc { get; set; }
            public string Token { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
        }


        /// <summary>
        /// Runs in a fixed order: unhook the update event, disconnect the VPN, kill leftover
        /// processes, release the mutex, then force the process to exit.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try { UpdateDownloadManager.Instance.PhaseChanged -= OnUpdateDownloadPhaseChanged; } catch { }

            try
            {
                if (_vpnManager != null)
                {
                    // The disconnect runs on the thread pool and the UI thread blocks on it, so
                    // its continuations do not need the blocked dispatcher to finish.
                    Task.Run(_vpnManager.DisconnectDefaultAsync).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                try { AppLogger.Error("Failed to disconnect VPN on exit.", "VPN", ex); } catch { }
            }

            // Runs after the disconnect attempt, whether that attempt succeeded or threw.
            KillChildProcesses();

            // Release the single-instance mutex. On the duplicate-launch path this
            // process never owned it; the resulting exception is swallowed.
            try
            {
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
            }
            catch { }

            base.OnExit(e);
            // Ends the process with the same exit code even if foreground threads are still
            // running, such as 3588 after a failed integrity check.
            Environment.Exit(e.ApplicationExitCode);
        }

        /// <summary>
        /// Last-resort cleanup for any VPN client processes (openvpn.exe, openvpnserv.exe)
        /// that DisconnectDefaultAsync didn't manage to terminate.
        /// </summary>
        private static void KillChildProcesses()
        {
            // Names are given without ".exe", as GetProcessesByName expects. Any process with
            // these names is killed, whether or not this app started it.
            var names = new[] { "openvpn", "openvpnserv", "openvpn-gui" };
            foreach (var name in names)
            {
                try
                {
                    foreach (var proc in System.Diagnostics.Process.GetProcessesByName(name))
                    {
                        try
                        {
                            if (!proc.HasExited)
                            {
                                // Kills each process's whole tree, then waits up to 2 seconds; an
                                // access error is skipped and the handle is still disposed.
                                proc.Kill(entireProcessTree: true);
                            }
                            proc.WaitForExit(2000);
                        }
                        catch { }
                        finally { try { proc.Dispose(); } catch { } }
                    }
                }
                catch { }
            }

            // Processes the PPTP and OpenVPN providers recorded as spawned.
            KillPids(System.Linq.Enumerable.ToArray(global::GalmeLin.Services.Vpn.PptpProvider.SpawnedPids.Keys));
            // The keys were copied to an array before killing. Clear runs even for PIDs that
            // failed to die, so a second call will not retry them.
            global::GalmeLin.Services.Vpn.PptpProvider.SpawnedPids.Clear();

            KillPids(System.Linq.Enumerable.ToArray(global::GalmeLin.APP.Services.OpenVpnProvider.SpawnedPids.Keys));
            global::GalmeLin.APP.Services.OpenVpnProvider.SpawnedPids.Clear();

            // Each helper cleanup has its own try, so a failure in one still lets the other run.
            try { GameCompatibilityService.KillAllActivePowerShellHelpers(); } catch { }
            try { GameProfileService.KillAllActivePowerShellHelpers(); } catch { }
        }

        /// <summary>
        /// A PID whose process has already ended makes GetProcessById throw; that PID is skipped.
        /// Each live one is killed with its tree and given up to 1.5 seconds to exit.
        /// </summary>
        private static void KillPids(int[] pids)
        {
            foreach (var pid in pids)
            {
                try
                {
                    using var proc = System.Diagnostics.Process.GetProcessById(pid);
                    if (!proc.HasExited) proc.Kill(entireProcessTree: true);
                    proc.WaitForExit(1500);
                }
                catch { }
            }
        }
    }
}
