/*
 * Wraps the server's admin HTTP API so that every public method either returns a success result or
 * a failure with a message, and never throws. Each call first makes sure a reachable server has
 * been chosen. It then builds a bearer-authorized request relative to that server, sends it, and
 * turns the reply into an AdminResult. Server choice is lazy and shared: EnsureServerSelectedAsync
 * probes candidates in a fixed order under a semaphore and pins the winner as the HttpClient base
 * address. ResetServerAsync drops that choice after a timeout or connection failure, so the next
 * call probes again. Non-2xx replies go through MapErrorAsync, and 2xx bodies are read into
 * private envelope classes whose Success flag is checked before the payload is handed back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Services
{
    /// <summary>
    /// One instance holds one token and at most one selected server at a time. Callers may run
    /// calls concurrently, because selection and reset are serialized by _serverLock. The result
    /// type carries either a value or a message, plus an optional status code from MapErrorAsync.
    /// </summary>
    public sealed class AdminApiClient
    {
        /// <summary>
        /// Shared by every ReadFromJsonAsync call in this class. Case-insensitive matching lets
        /// camelCase reply fields bind to the PascalCase envelope properties. For example,
        /// {"success":true,"total":3} fills EnvelopeUsers.Success and Total. Fields missing from
        /// the reply keep their defaults (false, 0 or null), which is why a body with no success
        /// field counts as invalid.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The local candidate, which is always probed first after any override. Each candidate
        /// ends in a slash, and that matters. Request paths are relative and have no leading slash,
        /// so a base ending in "/" plus "admin/users" appends the path. Without the trailing slash,
        /// URI resolution would replace the last segment of the base.
        /// </summary>
        private const string LocalServerUrl = "http://127.0.0.1:5050/";
        /// <summary>
        /// Probed after the local server and after any extra configured URL, and before the public
        /// one.
        /// </summary>
        private const string LanServerUrl = "http://10.0.0.3:5050/";
        /// <summary>
        /// Last built-in candidate. If it does not answer either, selection fails with
        /// HttpRequestException. A configured URL equal to this constant is not probed separately,
        /// since it would be probed here anyway.
        /// </summary>
        private const string PublicServerUrl = "http://203.0.113.10:5050/";

        /// <summary>
        /// Not readonly, because ResetServerAsync swaps in a fresh instance. HttpClient refuses
        /// property changes such as BaseAddress once it has started a request, so a new client is
        /// the only way the selected server can change. Its 5-second Timeout surfaces as
        /// TaskCanceledException in every public method.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Trimmed once in the constructor and attached by BuildRequest as the Bearer credential on
        /// every request. It never changes for the life of this instance, so a new token needs a
        /// new client.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// Set to true only in the same locked step that assigns BaseAddress. The fast-path check
        /// reads it together with BaseAddress, so if either is missing a new selection runs.
        /// </summary>
        private bool _serverSelected;
        /// <summary>
        /// Single-slot async lock. It makes concurrent first calls run the probe sequence once
        /// instead of each probing and racing to set BaseAddress, and it keeps a reset from
        /// interleaving with a selection.
        /// </summary>
        private readonly SemaphoreSlim _serverLock = new(1, 1);

        /// <summary>
        /// No network work happens here; the first API call picks the server. The only precondition
        /// enforced is a token that is not null, empty or whitespace-only, so every later request
        /// carries a non-blank Authorization header.
        /// </summary>
        public AdminApiClient(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentException("Admin token is required.", nameof(token));
            // Strips whitespace around a pasted token. For example, " abc " is stored and sent as
            // "abc".
            _token = token.Trim();
            // Created without a BaseAddress. The relative paths used by BuildRequest cannot be
            // sent until EnsureServerSelectedAsync fills it in.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
        }

        // ==================== Users ====================

        public async Task<AdminResult<AdminUserListResponse>> GetUsersAsync(
            string? search, string? role, int limit, int offset, CancellationToken ct = default)
        {
            // Every public call has the same shape: select a server, build, send, map errors, then
            // check the envelope. The three catches turn every exception into a failed result, so
            // callers only inspect the returned AdminResult.
            try
            {
                // Must run before the request is sent, because the relative path only resolves
                // once BaseAddress is set. When no candidate answers, it throws
                // HttpRequestException, and that lands in the catch below, which also resets.
                await EnsureServerSelectedAsync(ct);
                // Page size is kept within 1..200 and the offset is floored at 0. For example,
                // limit 0 with offset -5 sends limit=1&offset=0, and limit 1000 sends limit=200.
                var clampedLimit = Math.Clamp(limit, 1, 200);
                var clampedOffset = Math.Max(offset, 0);
                // The paging parameters are always present, so the optional filters below can each
                // be appended with a leading & without checking whether a '?' already exists.
                var path = $"admin/users?limit={clampedLimit}&offset={clampedOffset}";
                // Filters are appended only when non-blank, and are trimmed and then
                // percent-escaped. A search of " x y " becomes &search=x%20y. A whitespace-only
                // role adds nothing, so no role filter is sent.
                if (!string.IsNullOrWhiteSpace(search)) path += "&search=" + Uri.EscapeDataString(search.Trim());
                if (!string.IsNullOrWhiteSpace(role)) path += "&role=" + Uri.EscapeDataString(role.Trim());

                // Both the request and the response are disposed when the try block exits,
                // including on the early returns below.
                using var req = BuildRequest(HttpMethod.Get, path);
                using var resp = await _httpClient.SendAsync(req, ct);
                // Any non-2xx status, including 401 and 403, goes to MapErrorAsync. The body is
                // never parsed as a user list in that case.
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<AdminUserListResponse>(resp, "دریافت فهرست کاربران");

                // A 2xx body that is not valid JSON throws here and ends in the generic catch,
                // where it is logged. A parsed body without a true success flag returns an
                // invalid-response failure instead.
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeUsers>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<AdminUserListResponse>.Failed("پاسخ نامعتبر از سرور.");
                // A missing users array becomes an empty list, so callers can enumerate without a
                // null check. Total and Count are copied as the server reported them.
                return AdminResult<AdminUserListResponse>.Succeeded(new AdminUserListResponse
                {
                    Total = env.Total,
                    Count = env.Count,
                    Users = env.Users ?? new List<AdminUserInfo>()
                });
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException covers both the 5-second client timeout and cancellation
                // through ct. Either way the chosen server is dropped, so the next call probes all
                // candidates again.
                await ResetServerAsync();
                return AdminResult<AdminUserListResponse>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                // Covers refused connections and DNS failures, as well as the no-server exception
                // from EnsureServerSelectedAsync. Each of these resets the selection as well.
                await ResetServerAsync();
                return AdminResult<AdminUserListResponse>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                // Anything else, such as a JSON parse error, is logged under the ADMIN category.
                // The selected server is kept here, because the connection itself worked.
                AppLogger.Error("AdminApiClient.GetUsers failed.", "ADMIN", ex);
                return AdminResult<AdminUserListResponse>.Failed("خطای غیرمنتظره رخ داد.");
            }
        }

        /// <summary>
        /// Fetches one user by public id. Unlike the list calls, a success envelope without a user
        /// object counts as an invalid response, because there is nothing to substitute.
        /// </summary>
        public async Task<AdminResult<AdminUserInfo>> GetUserAsync(long publicUserId, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // The id goes straight into the path as a decimal number; no escaping is needed
                // for a long.
                using var req = BuildRequest(HttpMethod.Get, $"admin/users/{publicUserId}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<AdminUserInfo>(resp, "دریافت کاربر");

                var env = await resp.Content.ReadFromJsonAsync<EnvelopeUser>(JsonOptions, ct);
                // All three conditions must hold before env.User is returned, so the success value
                // is never null.
                if (env == null || !env.Success || env.User == null)
                    return AdminResult<AdminUserInfo>.Failed("پاسخ نامعتبر از سرور.");
                return AdminResult<AdminUserInfo>.Succeeded(env.User);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<AdminUserInfo>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<AdminUserInfo>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                // The id is included in the log text, so a logged failure can be traced to a
                // specific account.
                AppLogger.Error($"GetUser({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<AdminUserInfo>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Reports true on any 2xx and never reads the response body. A 2xx reply that the server
        /// marks as unsuccessful therefore still yields true here.
        /// </summary>
        public async Task<AdminResult<bool>> BanUserAsync(long publicUserId, string reason = "", CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/users/{publicUserId}/ban");
                // A null reason is sent as an empty string, so the JSON always has a string reason
                // field. JsonContent's web defaults give a body such as {"reason":"spam"}.
                req.Content = JsonContent.Create(new { reason = reason ?? string.Empty });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "بن کاربر");
                // Success here means only that the status was 2xx. The moderation calls near the
                // end also check the body's Success flag.
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                // The log text carries the target id; the reason text is not logged.
                AppLogger.Error($"BanUser({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Mirror of BanUserAsync against the unban route, with the same null-to-empty reason
        /// handling. Any 2xx counts as done.
        /// </summary>
        public async Task<AdminResult<bool>> UnbanUserAsync(long publicUserId, string reason = "", CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/users/{publicUserId}/unban");
                // The body has the same shape as the ban request, so the server receives a reason
                // field even when none was given.
                req.Content = JsonContent.Create(new { reason = reason ?? string.Empty });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "آنبن کاربر");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                // A network failure on an unban resets the selection like every other call, so
                // retrying the unban probes the servers again first.
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UnbanUser({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>Deletes the account on the server this client selected (DELETE admin/users/{id}).</summary>
        public async Task<AdminResult<bool>> DeleteUserAsync(long publicUserId, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // DELETE carries no body. Only the status decides the result, and a non-2xx such
                // as 404 goes through MapErrorAsync with the code attached.
                using var req = BuildRequest(HttpMethod.Delete, $"admin/users/{publicUserId}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "حذف کاربر");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"DeleteUser({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Returns the role the server reports back, falling back to the requested role when the
        /// reply does not name one.
        /// </summary>
        public async Task<AdminResult<string>> SetUserRoleAsync(long publicUserId, string newRole, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/users/{publicUserId}/role");
                // The role is sent exactly as given, with no trimming or blank check on this side.
                req.Content = JsonContent.Create(new { role = newRole });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<string>(resp, "تغییر نقش کاربر");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeRole>(JsonOptions, ct);
                // The result is taken from Role alone. A reply of {"success":true} with no role,
                // or a body of JSON null, yields the requested value. For example, asking for
                // "Moderator" returns "Moderator".
                return AdminResult<string>.Succeeded(env?.Role ?? newRole);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<string>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<string>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                // Both the id and the requested role appear in the log text.
                AppLogger.Error($"SetUserRole({publicUserId},{newRole}) failed.", "ADMIN", ex);
                return AdminResult<string>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Asks the server for a new temporary password and returns it. The POST carries no body;
        /// the id in the path is the only input.
        /// </summary>
        public async Task<AdminResult<PasswordResetInfo>> ResetPasswordAsync(long publicUserId, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // No content is attached, so the request goes out with an empty body.
                using var req = BuildRequest(HttpMethod.Post, $"admin/users/{publicUserId}/reset-password");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<PasswordResetInfo>(resp, "بازنشانی پسورد");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopePasswordReset>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<PasswordResetInfo>.Failed("پاسخ نامعتبر از سرور.");
                // Null username or password fields become empty strings, so callers always get
                // non-null text. PublicUserId is whatever the server echoed, and 0 if the field
                // was absent.
                return AdminResult<PasswordResetInfo>.Succeeded(new PasswordResetInfo
                {
                    PublicUserId = env.PublicUserId,
                    Username = env.Username ?? string.Empty,
                    TemporaryPassword = env.TemporaryPassword ?? string.Empty
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<PasswordResetInfo>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<PasswordResetInfo>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"ResetPassword({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<PasswordResetInfo>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Returns the warning count the server reports after recording this warning. If the field
        /// is missing, it deserializes to 0.
        /// </summary>
        public async Task<AdminResult<int>> WarnUserAsync(long publicUserId, string reason, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/users/{publicUserId}/warn");
                // A null reason becomes an empty string. The reason is not otherwise checked here,
                // so an empty reason is still sent.
                req.Content = JsonContent.Create(new { reason = reason ?? string.Empty });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<int>(resp, "اخطار دادن");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeWarn>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<int>.Failed("پاسخ نامعتبر از سرور.");
                // The count is passed through unchanged, so a caller can show it as the user's new
                // total.
                return AdminResult<int>.Succeeded(env.WarnCount);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<int>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<int>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"WarnUser({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<int>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Sends a duration and a reason, and returns the server's mute-until value as text,
        /// unparsed. An absent value becomes an empty string.
        /// </summary>
        public async Task<AdminResult<string>> MuteUserAsync(long publicUserId, int durationMinutes, string reason, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/users/{publicUserId}/mute");
                // The anonymous member name becomes the JSON key, giving a body such as
                // {"durationMinutes":30,"reason":""}. The duration is not range-checked here, so 0
                // or negative values go out unchanged.
                req.Content = JsonContent.Create(new { durationMinutes, reason = reason ?? string.Empty });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<string>(resp, "سکوت کردن");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeMute>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<string>.Failed("پاسخ نامعتبر از سرور.");
                // The string is returned verbatim. Any date parsing or display formatting is up to
                // the caller.
                return AdminResult<string>.Succeeded(env.MutedUntil ?? string.Empty);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<string>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<string>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"MuteUser({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<string>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Lifts a mute. Any 2xx counts as success, and the reply body is not read.
        /// </summary>
        public async Task<AdminResult<bool>> UnmuteUserAsync(long publicUserId, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/users/{publicUserId}/unmute");
                // Sends an empty JSON object {} rather than no content, so the request carries a
                // JSON body and content type.
                req.Content = JsonContent.Create(new { });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "رفع سکوت");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UnmuteUser({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Returns the KickedFrom number from the reply, which is 0 when the field is absent.
        /// </summary>
        public async Task<AdminResult<int>> KickUserAsync(long publicUserId, string reason, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/users/{publicUserId}/kick");
                // Same null-to-empty reason handling as ban and warn, giving a body such as
                // {"reason":""}.
                req.Content = JsonContent.Create(new { reason = reason ?? string.Empty });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<int>(resp, "اخراج از اتاق");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeKick>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<int>.Failed("پاسخ نامعتبر از سرور.");
                // The int is taken as-is from the envelope; no check is made that it is positive.
                return AdminResult<int>.Succeeded(env.KickedFrom);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<int>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<int>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"KickUser({publicUserId}) failed.", "ADMIN", ex);
                return AdminResult<int>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Stats, Notifications, Logs ====================

        public async Task<AdminResult<AdminStats>> GetStatsAsync(CancellationToken ct = default)
        {
            try
            {
                // The stats call takes no parameters, so its only inputs are the selected server
                // and the token.
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Get, "admin/stats");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<AdminStats>(resp, "دریافت آمار");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeStats>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<AdminStats>.Failed("پاسخ نامعتبر.");
                // Copies the counters and substitutes an empty dictionary when the role breakdown
                // is missing, so lookups by role name never hit null.
                return AdminResult<AdminStats>.Succeeded(new AdminStats
                {
                    TotalUsers = env.TotalUsers,
                    ActiveUsers = env.ActiveUsers,
                    BannedUsers = env.BannedUsers,
                    UsersByRole = env.UsersByRole ?? new Dictionary<string, int>(),
                    TotalRooms = env.TotalRooms,
                    PlayersInRooms = env.PlayersInRooms
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<AdminStats>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<AdminStats>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetStats failed.", "ADMIN", ex);
                return AdminResult<AdminStats>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Sends one notification and returns how many recipients the server reports. The target id
        /// is nullable and is passed through as given.
        /// </summary>
        public async Task<AdminResult<int>> SendNotificationAsync(long? targetPublicUserId, string title, string message, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, "admin/notifications/send");
                // A null target is serialized as JSON null, for example
                // {"targetPublicUserId":null,"title":"t","message":"m"}. Null title or message
                // become empty strings.
                req.Content = JsonContent.Create(new
                {
                    targetPublicUserId,
                    title = title ?? string.Empty,
                    message = message ?? string.Empty
                });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<int>(resp, "ارسال اعلان");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeSent>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<int>.Failed("پاسخ نامعتبر.");
                // SentCount comes straight from the reply, and is 0 if the field is absent.
                return AdminResult<int>.Succeeded(env.SentCount);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<int>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<int>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("SendNotification failed.", "ADMIN", ex);
                return AdminResult<int>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Pages through the audit log with the same 1..200 limit and non-negative offset rules as
        /// the user list.
        /// </summary>
        public async Task<AdminResult<List<AdminAuditLogInfo>>> GetLogsAsync(int limit, int offset, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // For example, limit -1 with offset 40 sends limit=1&offset=40; only a negative
                // offset is changed, to 0.
                var clampedLimit = Math.Clamp(limit, 1, 200);
                var clampedOffset = Math.Max(offset, 0);
                using var req = BuildRequest(HttpMethod.Get, $"admin/logs?limit={clampedLimit}&offset={clampedOffset}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<AdminAuditLogInfo>>(resp, "دریافت لاگ‌ها");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeLogs>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<AdminAuditLogInfo>>.Failed("پاسخ نامعتبر.");
                // A missing logs array becomes an empty list, so a success with nothing in it and
                // a page past the end look the same.
                return AdminResult<List<AdminAuditLogInfo>>.Succeeded(env.Logs ?? new List<AdminAuditLogInfo>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<AdminAuditLogInfo>>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<AdminAuditLogInfo>>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetLogs failed.", "ADMIN", ex);
                return AdminResult<List<AdminAuditLogInfo>>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Analytics ====================

        public async Task<AdminResult<RegistrationsResult>> GetRegistrationsAsync(int days, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // The day window is kept within 1..365; 0 becomes 1 and 400 becomes 365. The Days
                // value in the result is the one the server echoes, not this clamped input.
                var clampedDays = Math.Clamp(days, 1, 365);
                using var req = BuildRequest(HttpMethod.Get, $"admin/analytics/registrations?days={clampedDays}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<RegistrationsResult>(resp, "دریافت ثبت‌نام‌ها");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeRegistrations>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<RegistrationsResult>.Failed("پاسخ نامعتبر.");
                // Total and Days are copied, and a missing data series becomes an empty list of
                // DailyCount.
                return AdminResult<RegistrationsResult>.Succeeded(new RegistrationsResult
                {
                    Total = env.Total,
                    Days = env.Days,
                    Data = env.Data ?? new List<DailyCount>()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<RegistrationsResult>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<RegistrationsResult>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetRegistrations failed.", "ADMIN", ex);
                return AdminResult<RegistrationsResult>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Same 1..365 day clamp as registrations. Peak is an int and Avg a double, both taken as
        /// the server reports them.
        /// </summary>
        public async Task<AdminResult<DauResult>> GetDauAsync(int days, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // For example, days 7 sends days=7 and days 0 sends days=1.
                var clampedDays = Math.Clamp(days, 1, 365);
                using var req = BuildRequest(HttpMethod.Get, $"admin/analytics/dau?days={clampedDays}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<DauResult>(resp, "دریافت DAU");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeDau>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<DauResult>.Failed("پاسخ نامعتبر.");
                // A missing series becomes an empty list, so a chart can bind even when the server
                // returns no points.
                return AdminResult<DauResult>.Succeeded(new DauResult
                {
                    Days = env.Days,
                    Peak = env.Peak,
                    Avg = env.Avg,
                    Data = env.Data ?? new List<DailyCount>()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<DauResult>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<DauResult>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetDau failed.", "ADMIN", ex);
                return AdminResult<DauResult>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<MauResult>> GetMauAsync(int months, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // Months are kept within 1..24; 36 becomes 24 and 0 becomes 1.
                var clampedMonths = Math.Clamp(months, 1, 24);
                using var req = BuildRequest(HttpMethod.Get, $"admin/analytics/mau?months={clampedMonths}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<MauResult>(resp, "دریافت MAU");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeMau>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<MauResult>.Failed("پاسخ نامعتبر.");
                // Only Months and the series are carried over, and a missing series becomes an
                // empty MonthlyCount list.
                return AdminResult<MauResult>.Succeeded(new MauResult
                {
                    Months = env.Months,
                    Data = env.Data ?? new List<MonthlyCount>()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<MauResult>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<MauResult>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetMau failed.", "ADMIN", ex);
                return AdminResult<MauResult>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<PeakHoursResult>> GetPeakHoursAsync(int days, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // Same 1..365 day clamp as the other daily analytics calls.
                var clampedDays = Math.Clamp(days, 1, 365);
                using var req = BuildRequest(HttpMethod.Get, $"admin/analytics/peak-hours?days={clampedDays}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<PeakHoursResult>(resp, "دریافت ساعات پیک");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopePeakHours>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<PeakHoursResult>.Failed("پاسخ نامعتبر.");
                // PeakHour and PeakCount are copied as integers, and a missing per-hour series
                // becomes an empty HourlyCount list.
                return AdminResult<PeakHoursResult>.Succeeded(new PeakHoursResult
                {
                    Days = env.Days,
                    PeakHour = env.PeakHour,
                    PeakCount = env.PeakCount,
                    Data = env.Data ?? new List<HourlyCount>()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<PeakHoursResult>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<PeakHoursResult>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetPeakHours failed.", "ADMIN", ex);
                return AdminResult<PeakHoursResult>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Fetches the three retention slices in one call; there are no parameters to clamp.
        /// </summary>
        public async Task<AdminResult<RetentionData>> GetRetentionAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Get, "admin/analytics/retention");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<RetentionData>(resp, "دریافت Retention");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeRetention>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<RetentionData>.Failed("پاسخ نامعتبر.");
                // Each missing slice is replaced with a default RetentionSlice, so D1, D7 and D30
                // are never null in the result.
                return AdminResult<RetentionData>.Succeeded(new RetentionData
                {
                    D1 = env.D1 ?? new RetentionSlice(),
                    D7 = env.D7 ?? new RetentionSlice(),
                    D30 = env.D30 ?? new RetentionSlice()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<RetentionData>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<RetentionData>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetRetention failed.", "ADMIN", ex);
                return AdminResult<RetentionData>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<List<TopUser>>> GetTopUsersAsync(int limit, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // The top-users cap is 50, tighter than the 200 used by the paged lists; limit 75
                // sends limit=50.
                var clampedLimit = Math.Clamp(limit, 1, 50);
                using var req = BuildRequest(HttpMethod.Get, $"admin/analytics/top-users?limit={clampedLimit}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<TopUser>>(resp, "دریافت کاربران برتر");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeTopUsers>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<TopUser>>.Failed("پاسخ نامعتبر.");
                // The server's Count field is not copied. Callers get only the list, which is
                // empty when the array is missing.
                return AdminResult<List<TopUser>>.Succeeded(env.Users ?? new List<TopUser>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<TopUser>>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<TopUser>>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetTopUsers failed.", "ADMIN", ex);
                return AdminResult<List<TopUser>>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Feature Flags ====================

        public async Task<AdminResult<List<FeatureFlagInfo>>> GetFeatureFlagsAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // Lists all flags with no paging or filtering on this side.
                using var req = BuildRequest(HttpMethod.Get, "admin/features");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<FeatureFlagInfo>>(resp, "دریافت Feature Flags");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeFeatureFlags>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<FeatureFlagInfo>>.Failed("پاسخ نامعتبر.");
                // A missing features array becomes an empty list.
                return AdminResult<List<FeatureFlagInfo>>.Succeeded(env.Features ?? new List<FeatureFlagInfo>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<FeatureFlagInfo>>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<FeatureFlagInfo>>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetFeatureFlags failed.", "ADMIN", ex);
                return AdminResult<List<FeatureFlagInfo>>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Sets one existing flag on or off. The flag is addressed by name in the path, not by id.
        /// </summary>
        public async Task<AdminResult<bool>> SetFeatureFlagAsync(string name, bool enabled, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // The name is escaped as a single path segment, so "new ui/beta" becomes
                // new%20ui%2Fbeta instead of adding a segment. A null name throws inside
                // EscapeDataString and ends in the generic catch.
                using var req = BuildRequest(HttpMethod.Post, "admin/features/" + Uri.EscapeDataString(name));
                // The body is just {"enabled":true} or {"enabled":false}.
                req.Content = JsonContent.Create(new { enabled });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "تغییر Feature Flag");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"SetFeatureFlag({name}) failed.", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Creates a flag. Unlike SetFeatureFlagAsync, the name goes in the body rather than the
        /// path.
        /// </summary>
        public async Task<AdminResult<bool>> CreateFeatureFlagAsync(string name, bool enabled, string description, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, "admin/features");
                // Null name and description are sent as empty strings, for example
                // {"name":"","enabled":false,"description":""}. There is no local check for a
                // blank name.
                req.Content = JsonContent.Create(new { name = name ?? string.Empty, enabled, description = description ?? string.Empty });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "ایجاد Feature Flag");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"CreateFeatureFlag({name}) failed.", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> DeleteFeatureFlagAsync(string name, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // Uses the same single-segment escaping as SetFeatureFlagAsync, so the route
                // matches the name a flag was created with.
                using var req = BuildRequest(HttpMethod.Delete, "admin/features/" + Uri.EscapeDataString(name));
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "حذف Feature Flag");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"DeleteFeatureFlag({name}) failed.", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Crashes ====================

        public async Task<AdminResult<CrashListResponse>> GetCrashesAsync(
            int limit, int offset, bool? resolved, string? version, string? search, string? sortBy = null,
            CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // Paging rules match the other lists: limit within 1..200 and offset at least 0.
                var clampedLimit = Math.Clamp(limit, 1, 200);
                var clampedOffset = Math.Max(offset, 0);
                var path = $"admin/crashes?limit={clampedLimit}&offset={clampedOffset}";
                // resolved is tri-state. Null omits the filter, while true and false append
                // lowercase text, which bool.ToString would not produce because it gives "True".
                if (resolved.HasValue) path += "&resolved=" + (resolved.Value ? "true" : "false");
                // Unlike the user search, version and search are escaped but not trimmed, so
                // surrounding spaces reach the server as %20.
                if (!string.IsNullOrWhiteSpace(version)) path += "&version=" + Uri.EscapeDataString(version);
                if (!string.IsNullOrWhiteSpace(search)) path += "&search=" + Uri.EscapeDataString(search);
                // sortBy defaults to null, which omits the parameter entirely.
                if (!string.IsNullOrWhiteSpace(sortBy)) path += "&sortBy=" + Uri.EscapeDataString(sortBy);

                using var req = BuildRequest(HttpMethod.Get, path);
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<CrashListResponse>(resp, "دریافت crash‌ها");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeCrashes>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<CrashListResponse>.Failed("پاسخ نامعتبر.");
                // Total and Count are copied as reported, and a missing crash array becomes an
                // empty list.
                return AdminResult<CrashListResponse>.Succeeded(new CrashListResponse
                {
                    Total = env.Total,
                    Count = env.Count,
                    Crashes = env.Crashes ?? new List<CrashInfo>()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<CrashListResponse>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<CrashListResponse>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetCrashes failed", "ADMIN", ex);
                return AdminResult<CrashListResponse>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<CrashStats>> GetCrashStatsAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // No parameters; the whole summary comes from one GET.
                using var req = BuildRequest(HttpMethod.Get, "admin/crashes/stats");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<CrashStats>(resp, "دریافت آمار crash");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeCrashStats>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<CrashStats>.Failed("پاسخ نامعتبر.");
                // Both breakdown dictionaries default to empty when absent, so lookups by version
                // or OS name never hit null.
                return AdminResult<CrashStats>.Succeeded(new CrashStats
                {
                    TotalCrashes = env.TotalCrashes,
                    UnresolvedCrashes = env.UnresolvedCrashes,
                    ResolvedCrashes = env.ResolvedCrashes,
                    TotalOccurrences = env.TotalOccurrences,
                    CrashesByVersion = env.CrashesByVersion ?? new Dictionary<string, int>(),
                    CrashesByOs = env.CrashesByOs ?? new Dictionary<string, int>()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<CrashStats>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<CrashStats>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetCrashStats failed", "ADMIN", ex);
                return AdminResult<CrashStats>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<CrashInfo>> GetCrashAsync(long id, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Get, $"admin/crashes/{id}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<CrashInfo>(resp, "دریافت crash");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeCrashSingle>(JsonOptions, ct);
                // As with single users, a missing crash object is treated as an invalid reply
                // rather than an empty one.
                if (env == null || !env.Success || env.Crash == null)
                    return AdminResult<CrashInfo>.Failed("پاسخ نامعتبر.");
                return AdminResult<CrashInfo>.Succeeded(env.Crash);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<CrashInfo>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<CrashInfo>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"GetCrash({id}) failed", "ADMIN", ex);
                return AdminResult<CrashInfo>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Marks a crash resolved, optionally recording a note and a version. Nulls for either are
        /// sent as empty strings.
        /// </summary>
        public async Task<AdminResult<bool>> ResolveCrashAsync(long id, string note, string fixedInVersion, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/crashes/{id}/resolve");
                // Produces a body such as {"note":"","fixedInVersion":"1.2"}. Neither value is
                // validated here.
                req.Content = JsonContent.Create(new { note = note ?? "", fixedInVersion = fixedInVersion ?? "" });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "Resolve کردن crash");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"ResolveCrash({id}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> UnresolveCrashAsync(long id, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // The reverse of ResolveCrashAsync. It is a POST with no body, and any 2xx counts
                // as success.
                using var req = BuildRequest(HttpMethod.Post, $"admin/crashes/{id}/unresolve");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "بازگشایی crash");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UnresolveCrash({id}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> DeleteCrashAsync(long id, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // DELETE with no body, as for users and games.
                using var req = BuildRequest(HttpMethod.Delete, $"admin/crashes/{id}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "حذف crash");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"DeleteCrash({id}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Games ====================

        public async Task<AdminResult<GameListResponse>> GetGamesAsync(bool? active, string? genre, string? search, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // Parameters are collected in a list and joined, so the '?' appears only when at
                // least one filter exists. active=false with genre "x y" gives
                // admin/games?active=false&genre=x%20y, and no filters gives plain admin/games.
                var path = "admin/games";
                var qs = new List<string>();
                // The bool is written as lowercase text, following the same pattern as the crash
                // resolved filter.
                if (active.HasValue) qs.Add("active=" + (active.Value ? "true" : "false"));
                if (!string.IsNullOrWhiteSpace(genre)) qs.Add("genre=" + Uri.EscapeDataString(genre));
                if (!string.IsNullOrWhiteSpace(search)) qs.Add("search=" + Uri.EscapeDataString(search));
                if (qs.Count > 0) path += "?" + string.Join("&", qs);

                using var req = BuildRequest(HttpMethod.Get, path);
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<GameListResponse>(resp, "دریافت بازی‌ها");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeGames>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<GameListResponse>.Failed("پاسخ نامعتبر.");
                // Count comes from the reply, and a missing games array becomes an empty list.
                return AdminResult<GameListResponse>.Succeeded(new GameListResponse
                {
                    Count = env.Count,
                    Games = env.Games ?? new List<AdminGameInfo>()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<GameListResponse>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<GameListResponse>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetGames failed", "ADMIN", ex);
                return AdminResult<GameListResponse>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<AdminGameInfo>> GetGameAsync(long id, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Get, $"admin/games/{id}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<AdminGameInfo>(resp, "دریافت بازی");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeGameSingle>(JsonOptions, ct);
                // A missing game object fails the call instead of returning null.
                if (env == null || !env.Success || env.Game == null)
                    return AdminResult<AdminGameInfo>.Failed("پاسخ نامعتبر.");
                return AdminResult<AdminGameInfo>.Succeeded(env.Game);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<AdminGameInfo>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<AdminGameInfo>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"GetGame({id}) failed", "ADMIN", ex);
                return AdminResult<AdminGameInfo>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Creates a game and returns the stored record that the server sends back, rather than
        /// echoing the request.
        /// </summary>
        public async Task<AdminResult<AdminGameInfo>> CreateGameAsync(GameCreateRequest body, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, "admin/games");
                // The request object is serialized whole with JsonContent's web defaults, so its
                // property names go out in camelCase. A null body would be sent as JSON null.
                req.Content = JsonContent.Create(body);
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<AdminGameInfo>(resp, "ایجاد بازی");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeGameSingle>(JsonOptions, ct);
                // The same three checks as GetGameAsync, so a create only succeeds when the server
                // returns the new game.
                if (env == null || !env.Success || env.Game == null)
                    return AdminResult<AdminGameInfo>.Failed("پاسخ نامعتبر.");
                return AdminResult<AdminGameInfo>.Succeeded(env.Game);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<AdminGameInfo>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<AdminGameInfo>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateGame failed", "ADMIN", ex);
                return AdminResult<AdminGameInfo>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<AdminGameInfo>> UpdateGameAsync(long id, GameUpdateRequest body, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // PUT replaces the game at this id with the serialized request object. The updated
                // record is returned from the reply.
                using var req = BuildRequest(HttpMethod.Put, $"admin/games/{id}");
                req.Content = JsonContent.Create(body);
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<AdminGameInfo>(resp, "ویرایش بازی");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeGameSingle>(JsonOptions, ct);
                if (env == null || !env.Success || env.Game == null)
                    return AdminResult<AdminGameInfo>.Failed("پاسخ نامعتبر.");
                return AdminResult<AdminGameInfo>.Succeeded(env.Game);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<AdminGameInfo>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<AdminGameInfo>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UpdateGame({id}) failed", "ADMIN", ex);
                return AdminResult<AdminGameInfo>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> DeleteGameAsync(long id, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // DELETE by id; the reply body is ignored.
                using var req = BuildRequest(HttpMethod.Delete, $"admin/games/{id}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "حذف بازی");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"DeleteGame({id}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Uploads a local image as the game's icon and returns the URL the server reports for it.
        /// </summary>
        public async Task<AdminResult<string>> UploadGameIconAsync(long id, string filePath, CancellationToken ct = default)
        {
            try
            {
                // Server selection happens before the file check, so on a first call a missing
                // file still costs a probe round.
                await EnsureServerSelectedAsync(ct);
                // A missing path fails before any request is built. File.Exists is false for null,
                // empty or inaccessible paths, so those fail here too.
                if (!File.Exists(filePath))
                    return AdminResult<string>.Failed("فایل پیدا نشد.");
                using var req = BuildRequest(HttpMethod.Post, $"admin/games/{id}/icon");
                using var formContent = new MultipartFormDataContent();
                // The whole file is read into memory before the send. ct is passed to the read as
                // well as to the send.
                var bytes = await File.ReadAllBytesAsync(filePath, ct);
                var fileContent = new ByteArrayContent(bytes);
                // The part is labelled as raw bytes whatever the image format is.
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The form field is named "file", and only the file name is sent: a path such as
                // C:\img\icon.png goes out as icon.png.
                formContent.Add(fileContent, "file", Path.GetFileName(filePath));
                // The request takes the form as its content, so the multipart body is written out
                // when SendAsync runs.
                req.Content = formContent;

                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<string>(resp, "آپلود آیکون");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeUploadUrl>(JsonOptions, ct);
                // EnvelopeUploadUrl.Url prefers IconUrl and falls back to CoverUrl, which lets
                // both upload calls share one envelope. A blank URL counts as an invalid reply.
                if (env == null || !env.Success || string.IsNullOrWhiteSpace(env.Url))
                    return AdminResult<string>.Failed("پاسخ نامعتبر.");
                return AdminResult<string>.Succeeded(env.Url);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<string>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<string>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UploadGameIcon({id}) failed", "ADMIN", ex);
                return AdminResult<string>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Same multipart flow as the icon upload, sent to the cover route. The returned URL comes
        /// from the same IconUrl-then-CoverUrl property.
        /// </summary>
        public async Task<AdminResult<string>> UploadGameCoverAsync(long id, string filePath, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                if (!File.Exists(filePath))
                    return AdminResult<string>.Failed("فایل پیدا نشد.");
                // Only the route differs from the icon upload; the part name and content type are
                // the same.
                using var req = BuildRequest(HttpMethod.Post, $"admin/games/{id}/cover");
                using var formContent = new MultipartFormDataContent();
                var bytes = await File.ReadAllBytesAsync(filePath, ct);
                var fileContent = new ByteArrayContent(bytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                formContent.Add(fileContent, "file", Path.GetFileName(filePath));
                req.Content = formContent;

                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<string>(resp, "آپلود کاور");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeUploadUrl>(JsonOptions, ct);
                if (env == null || !env.Success || string.IsNullOrWhiteSpace(env.Url))
                    return AdminResult<string>.Failed("پاسخ نامعتبر.");
                return AdminResult<string>.Succeeded(env.Url);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<string>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<string>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UploadGameCover({id}) failed", "ADMIN", ex);
                return AdminResult<string>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Status & Incidents ====================

        public async Task<AdminResult<StatusReportDto>> GetStatusReportAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // This path sits at the server root, outside the admin/ prefix. It still gets the
                // bearer header, because every request goes through BuildRequest.
                using var req = BuildRequest(HttpMethod.Get, "status.json");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<StatusReportDto>(resp, "دریافت وضعیت سرور");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeStatusReport>(JsonOptions, ct);
                // The report is nested under data, and a missing data object fails the call.
                if (env == null || !env.Success || env.Data == null)
                    return AdminResult<StatusReportDto>.Failed("پاسخ نامعتبر.");
                return AdminResult<StatusReportDto>.Succeeded(env.Data);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<StatusReportDto>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<StatusReportDto>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetStatusReport failed", "ADMIN", ex);
                return AdminResult<StatusReportDto>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<List<IncidentInfo>>> GetIncidentsAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Get, "admin/incidents");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<IncidentInfo>>(resp, "دریافت گزارش حوادث");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeIncidents>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<IncidentInfo>>.Failed("پاسخ نامعتبر.");
                // A missing incidents array becomes an empty list.
                return AdminResult<List<IncidentInfo>>.Succeeded(env.Incidents ?? new List<IncidentInfo>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<IncidentInfo>>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<IncidentInfo>>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetIncidents failed", "ADMIN", ex);
                return AdminResult<List<IncidentInfo>>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<IncidentInfo>> CreateIncidentAsync(IncidentCreateRequest request, CancellationToken ct = default)
        {
            // Validation runs before the try block, so a null request or a blank title fails
            // without selecting a server or touching the network.
            if (request == null || string.IsNullOrWhiteSpace(request.Title))
                return AdminResult<IncidentInfo>.Failed("عنوان حادثه الزامی است.");

            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, "admin/incidents");
                // The request object is serialized whole with camelCase names. Only Title is
                // checked locally.
                req.Content = JsonContent.Create(request);
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<IncidentInfo>(resp, "ثبت حادثه");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeIncidentSingle>(JsonOptions, ct);
                // The created incident must come back in the reply for the call to succeed.
                if (env == null || !env.Success || env.Incident == null)
                    return AdminResult<IncidentInfo>.Failed("پاسخ نامعتبر.");
                return AdminResult<IncidentInfo>.Succeeded(env.Incident);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<IncidentInfo>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<IncidentInfo>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateIncident failed", "ADMIN", ex);
                return AdminResult<IncidentInfo>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> UpdateIncidentStatusAsync(long incidentId, string status, CancellationToken ct = default)
        {
            // Non-positive ids and blank statuses are rejected locally. For example, incidentId 0
            // fails at once, with no request made.
            if (incidentId <= 0)
                return AdminResult<bool>.Failed("شناسه حادثه نامعتبر است.");
            if (string.IsNullOrWhiteSpace(status))
                return AdminResult<bool>.Failed("وضعیت نامعتبر است.");

            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/incidents/{incidentId}/status");
                // The status is sent as given, untrimmed, for example {"status":"resolved"}.
                req.Content = JsonContent.Create(new { status });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "تغییر وضعیت حادثه");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UpdateIncidentStatus({incidentId}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Performance ====================

        public async Task<AdminResult<PerformanceSnapshotDto>> GetCurrentPerformanceAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // A single current snapshot, with no parameters.
                using var req = BuildRequest(HttpMethod.Get, "admin/performance/current");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<PerformanceSnapshotDto>(resp, "دریافت وضعیت عملکرد");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopePerformanceCurrent>(JsonOptions, ct);
                // The snapshot sits under data, and a missing data object fails the call.
                if (env == null || !env.Success || env.Data == null)
                    return AdminResult<PerformanceSnapshotDto>.Failed("پاسخ نامعتبر از سرور.");
                return AdminResult<PerformanceSnapshotDto>.Succeeded(env.Data);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<PerformanceSnapshotDto>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<PerformanceSnapshotDto>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetCurrentPerformanceAsync failed", "ADMIN", ex);
                return AdminResult<PerformanceSnapshotDto>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// hours defaults to 1, so a call with no arguments fetches the last hour's snapshots.
        /// </summary>
        public async Task<AdminResult<List<PerformanceSnapshotDto>>> GetPerformanceHistoryAsync(int hours = 1, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // Hours are kept within 1..168; 200 becomes 168 and 0 becomes 1.
                var clampedHours = Math.Clamp(hours, 1, 168);
                using var req = BuildRequest(HttpMethod.Get, $"admin/performance/history?hours={clampedHours}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<PerformanceSnapshotDto>>(resp, "دریافت تاریخچه عملکرد");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopePerformanceHistory>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<PerformanceSnapshotDto>>.Failed("پاسخ نامعتبر از سرور.");
                // A missing data array becomes an empty list.
                return AdminResult<List<PerformanceSnapshotDto>>.Succeeded(env.Data ?? new List<PerformanceSnapshotDto>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<PerformanceSnapshotDto>>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<PerformanceSnapshotDto>>.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetPerformanceHistoryAsync failed", "ADMIN", ex);
                return AdminResult<List<PerformanceSnapshotDto>>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Support Tickets ====================

        public async Task<AdminResult<List<SupportTicketInfo>>> GetSupportTicketsAsync(
            string? status = null, string? priority = null, string? category = null, string? search = null,
            CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                var qs = new List<string>();
                // All four filters are optional and none is trimmed. Status "open" with priority
                // "high" gives admin/tickets?status=open&priority=high.
                if (!string.IsNullOrWhiteSpace(status)) qs.Add("status=" + Uri.EscapeDataString(status));
                if (!string.IsNullOrWhiteSpace(priority)) qs.Add("priority=" + Uri.EscapeDataString(priority));
                if (!string.IsNullOrWhiteSpace(category)) qs.Add("category=" + Uri.EscapeDataString(category));
                if (!string.IsNullOrWhiteSpace(search)) qs.Add("search=" + Uri.EscapeDataString(search));
                // With no filters the path is plain admin/tickets, with no '?'.
                var path = "admin/tickets" + (qs.Count > 0 ? "?" + string.Join("&", qs) : "");
                using var req = BuildRequest(HttpMethod.Get, path);
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<SupportTicketInfo>>(resp, "دریافت تیکت‌ها");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeTickets>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<SupportTicketInfo>>.Failed("پاسخ نامعتبر از سرور.");
                return AdminResult<List<SupportTicketInfo>>.Succeeded(env.Tickets ?? new List<SupportTicketInfo>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<SupportTicketInfo>>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<SupportTicketInfo>>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetSupportTicketsAsync failed", "ADMIN", ex);
                return AdminResult<List<SupportTicketInfo>>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<SupportTicketStats>> GetSupportTicketStatsAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Get, "admin/tickets/stats");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<SupportTicketStats>(resp, "دریافت آمار تیکت‌ها");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeTicketStats>(JsonOptions, ct);
                // The stats object is nested under stats, and a missing one fails the call.
                if (env == null || !env.Success || env.Stats == null)
                    return AdminResult<SupportTicketStats>.Failed("پاسخ نامعتبر از سرور.");
                return AdminResult<SupportTicketStats>.Succeeded(env.Stats);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<SupportTicketStats>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<SupportTicketStats>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetSupportTicketStatsAsync failed", "ADMIN", ex);
                return AdminResult<SupportTicketStats>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Combines a ticket and its message thread into one result.
        /// </summary>
        public async Task<AdminResult<SupportTicketDetailDto>> GetSupportTicketDetailAsync(long ticketId, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Get, $"admin/tickets/{ticketId}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<SupportTicketDetailDto>(resp, "دریافت جزئیات تیکت");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeTicketDetail>(JsonOptions, ct);
                if (env == null || !env.Success || env.Ticket == null)
                    return AdminResult<SupportTicketDetailDto>.Failed("پاسخ نامعتبر از سرور.");
                // A missing messages array becomes an empty list, but a missing ticket has already
                // failed the call above.
                return AdminResult<SupportTicketDetailDto>.Succeeded(new SupportTicketDetailDto
                {
                    Ticket = env.Ticket,
                    Messages = env.Messages ?? new List<SupportTicketMessageInfo>()
                });
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<SupportTicketDetailDto>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<SupportTicketDetailDto>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"GetSupportTicketDetailAsync({ticketId}) failed", "ADMIN", ex);
                return AdminResult<SupportTicketDetailDto>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<SupportTicketMessageInfo>> ReplyToTicketAsync(
            long ticketId, string body, CancellationToken ct = default)
        {
            // A blank reply fails locally. A non-blank reply is sent untrimmed.
            if (string.IsNullOrWhiteSpace(body))
                return AdminResult<SupportTicketMessageInfo>.Failed("متن پاسخ الزامی است.");

            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/tickets/{ticketId}/reply");
                // The body is {"body":"..."}. The created message object from the reply is
                // returned so the caller can append it to the thread.
                req.Content = JsonContent.Create(new { body });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<SupportTicketMessageInfo>(resp, "ارسال پاسخ");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeTicketReply>(JsonOptions, ct);
                if (env == null || !env.Success || env.Message == null)
                    return AdminResult<SupportTicketMessageInfo>.Failed("پاسخ نامعتبر از سرور.");
                return AdminResult<SupportTicketMessageInfo>.Succeeded(env.Message);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<SupportTicketMessageInfo>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<SupportTicketMessageInfo>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"ReplyToTicketAsync({ticketId}) failed", "ADMIN", ex);
                return AdminResult<SupportTicketMessageInfo>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> UpdateTicketStatusAsync(long ticketId, string status, CancellationToken ct = default)
        {
            // Only a blank status is rejected here; the ticket id is not range-checked, unlike the
            // incident status call.
            if (string.IsNullOrWhiteSpace(status))
                return AdminResult<bool>.Failed("وضعیت نامعتبر است.");

            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/tickets/{ticketId}/status");
                req.Content = JsonContent.Create(new { status });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "تغییر وضعیت تیکت");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UpdateTicketStatusAsync({ticketId}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> DeleteTicketAsync(long ticketId, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // Deletion here is a POST to a delete sub-route, not the DELETE verb used for
                // users, games, crashes and alerts. The reply body is not read.
                using var req = BuildRequest(HttpMethod.Post, $"admin/tickets/{ticketId}/delete");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "حذف تیکت");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"DeleteTicketAsync({ticketId}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Monitoring / Alert Rules ====================

        public async Task<AdminResult<List<AlertRuleDto>>> GetAlertRulesAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // All rules are listed at once, with no paging.
                using var req = BuildRequest(HttpMethod.Get, "admin/monitoring/rules");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<AlertRuleDto>>(resp, "دریافت قوانین نظارت");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeAlertRules>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<AlertRuleDto>>.Failed("پاسخ نامعتبر.");
                // A missing rules array becomes an empty list.
                return AdminResult<List<AlertRuleDto>>.Succeeded(env.Rules ?? new List<AlertRuleDto>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<AlertRuleDto>>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<AlertRuleDto>>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetAlertRulesAsync failed", "ADMIN", ex);
                return AdminResult<List<AlertRuleDto>>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> ToggleAlertRuleAsync(long ruleId, bool enabled, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/monitoring/rules/{ruleId}/toggle");
                // The body is {"enabled":true} or {"enabled":false}. Only the status code decides
                // the result.
                req.Content = JsonContent.Create(new { enabled });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "تغییر وضعیت قانون");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"ToggleAlertRuleAsync({ruleId}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<List<AlertHistoryDto>>> GetAlertHistoryAsync(int limit = 100, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // History allows up to 500 entries per call, with a default of 100; 1000 becomes
                // 500.
                var clampedLimit = Math.Clamp(limit, 1, 500);
                using var req = BuildRequest(HttpMethod.Get, $"admin/monitoring/alerts?limit={clampedLimit}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<AlertHistoryDto>>(resp, "دریافت تاریخچه alertها");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeAlertHistory>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<AlertHistoryDto>>.Failed("پاسخ نامعتبر.");
                // A missing alerts array becomes an empty list.
                return AdminResult<List<AlertHistoryDto>>.Succeeded(env.Alerts ?? new List<AlertHistoryDto>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<AlertHistoryDto>>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<AlertHistoryDto>>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetAlertHistoryAsync failed", "ADMIN", ex);
                return AdminResult<List<AlertHistoryDto>>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Asks the server to send a test alert, and reports whether the server says the message
        /// went out.
        /// </summary>
        public async Task<AdminResult<bool>> SendTestTelegramAsync(CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, "admin/monitoring/test-alert");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "ارسال test alert");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeTestAlert>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<bool>.Failed("پاسخ نامعتبر.");
                // The result is the TelegramSent flag, so a 2xx reply with success true can still
                // yield false when that flag is false or absent.
                return AdminResult<bool>.Succeeded(env.TelegramSent);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("SendTestTelegramAsync failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        /// <summary>
        /// Triggers one rule in test mode and returns the id the server reports for the alert it
        /// recorded.
        /// </summary>
        public async Task<AdminResult<long>> TestAlertRuleAsync(long ruleId, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/monitoring/rules/{ruleId}/test");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<long>(resp, "تست قانون");
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeTestAlertRule>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<long>.Failed("پاسخ نامعتبر.");
                // AlertId is a long and is 0 when the field is absent.
                return AdminResult<long>.Succeeded(env.AlertId);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<long>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<long>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"TestAlertRuleAsync({ruleId}) failed", "ADMIN", ex);
                return AdminResult<long>.Failed("خطای غیرمنتظره.");
            }
        }

        public async Task<AdminResult<bool>> DeleteAlertAsync(long alertId, CancellationToken ct = default)
        {
            try
            {
                await EnsureServerSelectedAsync(ct);
                // DELETE by alert id; the reply body is not read.
                using var req = BuildRequest(HttpMethod.Delete, $"admin/monitoring/alerts/{alertId}");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "حذف alert");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("ارتباط برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"DeleteAlertAsync({alertId}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("خطای غیرمنتظره.");
            }
        }

        // ==================== Game Reviews ====================

        public async Task<AdminResult<List<AdminGameReviewInfo>>> GetGameReviewsAsync(
            string? status = "Pending",
            int limit = 100,
            int offset = 0,
            CancellationToken ct = default)
        {
            try
            {
                // The default status "Pending" applies only when the argument is omitted. Passing
                // null or blank explicitly drops the status filter.
                await EnsureServerSelectedAsync(ct);
                // Same 1..200 limit and non-negative offset as the other paged lists.
                var clampedLimit = Math.Clamp(limit, 1, 200);
                var clampedOffset = Math.Max(offset, 0);
                var path = $"admin/game-reviews?limit={clampedLimit}&offset={clampedOffset}";
                // The status value is trimmed before escaping, so " Pending " is sent as Pending.
                if (!string.IsNullOrWhiteSpace(status))
                    path += "&status=" + Uri.EscapeDataString(status.Trim());

                using var req = BuildRequest(HttpMethod.Get, path);
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<List<AdminGameReviewInfo>>(resp, "Ø¯Ø±ÛŒØ§Ù\u0081Øª Ù†Ø¸Ø±Ø§Øª Ú©Ø§Ø±Ø¨Ø±Ø§Ù†");

                var env = await resp.Content.ReadFromJsonAsync<EnvelopeGameReviews>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<List<AdminGameReviewInfo>>.Failed("Ù¾Ø§Ø³Ø® Ù†Ø§Ù…Ø¹ØªØ¨Ø± Ø§Ø² Ø³Ø±ÙˆØ±.");
                // A missing reviews array becomes an empty list.
                return AdminResult<List<AdminGameReviewInfo>>.Succeeded(
                    env.Reviews ?? new List<AdminGameReviewInfo>());
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<List<AdminGameReviewInfo>>.Failed("Ø²Ù…Ø§Ù† Ø¯Ø±Ø®ÙˆØ§Ø³Øª Ø¨Ù‡ Ù¾Ø§ÛŒØ§Ù† Ø±Ø³ÛŒØ¯.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<List<AdminGameReviewInfo>>.Failed("Ø§Ø±ØªØ¨Ø§Ø· Ø¨Ø§ Ø³Ø±ÙˆØ± Ø¨Ø±Ù‚Ø±Ø§Ø± Ù†Ø´Ø¯.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetGameReviewsAsync failed", "ADMIN", ex);
                return AdminResult<List<AdminGameReviewInfo>>.Failed("Ø®Ø·Ø§ÛŒ ØºÛŒØ±Ù…Ù†ØªØ¸Ø±Ù‡.");
            }
        }

        public async Task<AdminResult<bool>> ApproveGameReviewAsync(long reviewId, CancellationToken ct = default)
        {
            // Non-positive ids are rejected before any server work.
            if (reviewId <= 0)
                return AdminResult<bool>.Failed("Ø´Ù†Ø§Ø³Ù‡ Ù†Ø¸Ø± Ù†Ø§Ù…Ø¹ØªØ¨Ø± Ø§Ø³Øª.");

            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/game-reviews/{reviewId}/approve");
                // Sends an empty JSON object rather than no content, as the unmute call does.
                req.Content = JsonContent.Create(new { });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "ØªØ£ÛŒÛŒØ¯ Ù†Ø¸Ø±");
                // The moderation calls also require a true Success flag in the body. A 2xx reply
                // carrying {"success":false} is therefore a failure, unlike ban or delete.
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeSuccess>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<bool>.Failed("Ù¾Ø§Ø³Ø® Ù†Ø§Ù…Ø¹ØªØ¨Ø± Ø§Ø² Ø³Ø±ÙˆØ±.");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("Ø²Ù…Ø§Ù† Ø¯Ø±Ø®ÙˆØ§Ø³Øª Ø¨Ù‡ Ù¾Ø§ÛŒØ§Ù† Ø±Ø³ÛŒØ¯.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("Ø§Ø±ØªØ¨Ø§Ø· Ø¨Ø§ Ø³Ø±ÙˆØ± Ø¨Ø±Ù‚Ø±Ø§Ø± Ù†Ø´Ø¯.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"ApproveGameReviewAsync({reviewId}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("Ø®Ø·Ø§ÛŒ ØºÛŒØ±Ù…Ù†ØªØ¸Ø±Ù‡.");
            }
        }

        public async Task<AdminResult<bool>> RejectGameReviewAsync(long reviewId, string? reason, CancellationToken ct = default)
        {
            // The id is checked before the reason, so a bad id is the failure reported even when
            // the reason is also missing.
            if (reviewId <= 0)
                return AdminResult<bool>.Failed("Ø´Ù†Ø§Ø³Ù‡ Ù†Ø¸Ø± Ù†Ø§Ù…Ø¹ØªØ¨Ø± Ø§Ø³Øª.");

            // Null becomes empty, and the value is trimmed before both checks. The trimmed text is
            // also what gets sent.
            reason = (reason ?? string.Empty).Trim();
            // A reason made only of spaces is trimmed to empty and fails here.
            if (string.IsNullOrWhiteSpace(reason))
                return AdminResult<bool>.Failed("Ø¯Ù„ÛŒÙ„ Ø±Ø¯ Ù†Ø¸Ø± Ø§Ù„Ø²Ø§Ù…ÛŒ Ø§Ø³Øª.");
            // The limit applies after trimming. "  off topic  " is sent as "off topic" (9
            // characters), while 301 non-space characters fail locally.
            if (reason.Length > 300)
                return AdminResult<bool>.Failed("Ø¯Ù„ÛŒÙ„ Ø±Ø¯ Ø\u00ADØ¯Ø§Ú©Ø«Ø± Û³Û°Û° Ú©Ø§Ø±Ø§Ú©ØªØ± Ø§Ø³Øª.");

            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/game-reviews/{reviewId}/reject");
                // The body is {"reason":"..."}, holding the trimmed text.
                req.Content = JsonContent.Create(new { reason });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "Ø±Ø¯ Ù†Ø¸Ø±");
                // Same body Success check as approve.
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeSuccess>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<bool>.Failed("Ù¾Ø§Ø³Ø® Ù†Ø§Ù…Ø¹ØªØ¨Ø± Ø§Ø² Ø³Ø±ÙˆØ±.");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("Ø²Ù…Ø§Ù† Ø¯Ø±Ø®ÙˆØ§Ø³Øª Ø¨Ù‡ Ù¾Ø§ÛŒØ§Ù† Ø±Ø³ÛŒØ¯.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("Ø§Ø±ØªØ¨Ø§Ø· Ø¨Ø§ Ø³Ø±ÙˆØ± Ø¨Ø±Ù‚Ø±Ø§Ø± Ù†Ø´Ø¯.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"RejectGameReviewAsync({reviewId}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("Ø®Ø·Ø§ÛŒ ØºÛŒØ±Ù…Ù†ØªØ¸Ø±Ù‡.");
            }
        }

        public async Task<AdminResult<bool>> ReplyToGameReviewAsync(long reviewId, string? reply, CancellationToken ct = default)
        {
            if (reviewId <= 0)
                return AdminResult<bool>.Failed("Ø´Ù†Ø§Ø³Ù‡ Ù†Ø¸Ø± Ù†Ø§Ù…Ø¹ØªØ¨Ø± Ø§Ø³Øª.");

            // Same normalization as the reject reason: null becomes empty, then the value is
            // trimmed.
            reply = (reply ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(reply))
                return AdminResult<bool>.Failed("Ù…ØªÙ† Ù¾Ø§Ø³Ø® Ø§Ù„Ø²Ø§Ù…ÛŒ Ø§Ø³Øª.");
            // The reply limit is 1000 characters after trimming, more than the 300 allowed for a
            // rejection reason.
            if (reply.Length > 1000)
                return AdminResult<bool>.Failed("Ù¾Ø§Ø³Ø® Ø\u00ADØ¯Ø§Ú©Ø«Ø± Û±Û°Û°Û° Ú©Ø§Ø±Ø§Ú©ØªØ± Ø§Ø³Øª.");

            try
            {
                await EnsureServerSelectedAsync(ct);
                using var req = BuildRequest(HttpMethod.Post, $"admin/game-reviews/{reviewId}/reply");
                // The body is {"reply":"..."}, holding the trimmed text.
                req.Content = JsonContent.Create(new { reply });
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return await MapErrorAsync<bool>(resp, "Ø«Ø¨Øª Ù¾Ø§Ø³Ø® Ù…Ø¯ÛŒØ±ÛŒØª");
                // A 2xx reply without a true success flag fails the call.
                var env = await resp.Content.ReadFromJsonAsync<EnvelopeSuccess>(JsonOptions, ct);
                if (env == null || !env.Success)
                    return AdminResult<bool>.Failed("Ù¾Ø§Ø³Ø® Ù†Ø§Ù…Ø¹ØªØ¨Ø± Ø§Ø² Ø³Ø±ÙˆØ±.");
                return AdminResult<bool>.Succeeded(true);
            }
            catch (TaskCanceledException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("Ø²Ù…Ø§Ù† Ø¯Ø±Ø®ÙˆØ§Ø³Øª Ø¨Ù‡ Ù¾Ø§ÛŒØ§Ù† Ø±Ø³ÛŒØ¯.");
            }
            catch (HttpRequestException)
            {
                await ResetServerAsync();
                return AdminResult<bool>.Failed("Ø§Ø±ØªØ¨Ø§Ø· Ø¨Ø§ Ø³Ø±ÙˆØ± Ø¨Ø±Ù‚Ø±Ø§Ø± Ù†Ø´Ø¯.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"ReplyToGameReviewAsync({reviewId}) failed", "ADMIN", ex);
                return AdminResult<bool>.Failed("Ø®Ø·Ø§ÛŒ ØºÛŒØ±Ù…Ù†ØªØ¸Ø±Ù‡.");
            }
        }

        // ==================== Helpers ====================

        private HttpRequestMessage BuildRequest(HttpMethod method, string path)
        {
            // The path stays relative and resolves against the client's BaseAddress at send time,
            // so it only works after EnsureServerSelectedAsync. A new message is built per call
            // because an HttpRequestMessage can be sent only once.
            var req = new HttpRequestMessage(method, path);
            // Every request gets the same Bearer credential from _token. No other headers are set
            // here.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            return req;
        }

        /// <summary>
        /// Turns a non-2xx reply into a failed result that carries the status code. For codes other
        /// than 401 and 403, it uses the server's error text when one can be found.
        /// </summary>
        private async Task<AdminResult<T>> MapErrorAsync<T>(HttpResponseMessage resp, string operation)
        {
            // 401 and 403 get fixed messages without reading the body. The code travels along in
            // the result, so callers can, for example, send the user back to sign-in on 401.
            int code = (int)resp.StatusCode;
            if (code == 401)
                return AdminResult<T>.Failed("نشست کاربر منقضی شده است. لطفاً دوباره وارد شوید.", code);
            if (code == 403)
                return AdminResult<T>.Failed("شما دسترسی لازم برای این عملیات را ندارید.", code);

            string body = string.Empty;
            // Reading the body is best effort. A read failure leaves it empty, and the default
            // message is used.
            try { body = await resp.Content.ReadAsStringAsync(); } catch { }
            string msg = "خطای سرور";
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    // Only a top-level object with a string "error" property replaces the default
                    // text. For a 404 with {"error":"not found"}, the result reads as the
                    // operation label, the failure word and "not found", with code 404.
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("error", out var er) &&
                        er.ValueKind == JsonValueKind.String)
                    {
                        // An error field that is JSON null keeps the default. Arrays, plain text
                        // and non-string error values never reach this line and keep it too.
                        msg = er.GetString() ?? msg;
                    }
                }
                catch { }
            }
            // The operation label comes first. For a 500 with an empty body, the message is the
            // label, the failure word and the default server-error text, with code 500.
            return AdminResult<T>.Failed($"{operation} ناموفق: {msg}", code);
        }

        /// <summary>
        /// Picks a base address once and keeps it until ResetServerAsync. It throws
        /// HttpRequestException when nothing answers, and every caller catches that.
        /// </summary>
        private async Task EnsureServerSelectedAsync(CancellationToken ct)
        {
            // Lock-free fast path for the common case once a server has been chosen.
            if (_serverSelected && _httpClient.BaseAddress != null)
                return;

            // Waiting honours ct, so a cancelled caller stops waiting for another caller's probe
            // round.
            await _serverLock.WaitAsync(ct);
            try
            {
                // Checked again after acquiring the lock because another caller may have finished
                // selection while this one waited. This avoids a second probe round.
                if (_serverSelected && _httpClient.BaseAddress != null)
                    return;

                // A non-null override from ServerEndpointProvider takes precedence and has no
                // fallback. If its probe fails, the call throws HttpRequestException, and the
                // caller maps that to a connection failure and resets.
                if (ServerEndpointProvider.Override is { } overrideUrl) { if (!await IsServerAvailableAsync(overrideUrl)) throw new HttpRequestException("The GalmeLin server at GALMELIN_SERVER_URL is not available."); _httpClient.BaseAddress = new Uri(overrideUrl); _serverSelected = true; return; }

                // Probe order is local, then an extra configured URL, then LAN, then public. Each
                // probe can take up to 2 seconds, so with every candidate down a call can wait
                // about 8 seconds before failing.
                if (await IsServerAvailableAsync(LocalServerUrl))
                {
                    _httpClient.BaseAddress = new Uri(LocalServerUrl);
                    _serverSelected = true;
                    // Only the local choice is logged; the other branches select silently.
                    AppLogger.Info("AdminApiClient server: local", "ADMIN");
                    return;
                }

                // Returns empty when the file or value is missing or unusable, and in that case
                // the configured step is skipped.
                string configured = LoadConfiguredServerUrl();
                // The configured URL is probed here only when it differs, ignoring case, from the
                // local and public constants. For example, a file value equal to the public
                // constant is not probed now but is reached in the final step.
                bool configuredIsExtra = !string.IsNullOrWhiteSpace(configured)
                    && !configured.Equals(LocalServerUrl, StringComparison.OrdinalIgnoreCase)
                    && !configured.Equals(PublicServerUrl, StringComparison.OrdinalIgnoreCase);
                if (configuredIsExtra)
                {
                    // The flag is reused to hold the probe result, so only a reachable configured
                    // URL is selected.
                    configuredIsExtra = await IsServerAvailableAsync(configured);
                }
                if (configuredIsExtra)
                {
                    _httpClient.BaseAddress = new Uri(configured);
                    _serverSelected = true;
                    return;
                }

                if (await IsServerAvailableAsync(LanServerUrl))
                {
                    _httpClient.BaseAddress = new Uri(LanServerUrl);
                    _serverSelected = true;
                    return;
                }

                if (await IsServerAvailableAsync(PublicServerUrl))
                {
                    _httpClient.BaseAddress = new Uri(PublicServerUrl);
                    _serverSelected = true;
                    return;
                }

                // On total failure both pieces of state are cleared before the throw. The caller's
                // HttpRequestException handler then also runs ResetServerAsync.
                _serverSelected = false;
                _httpClient.BaseAddress = null;
                throw new HttpRequestException("No admin server available.");
            }
            finally { _serverLock.Release(); }
        }

        /// <summary>
        /// Clears the selection and replaces the HttpClient, since the old one has already started
        /// requests and would reject a new BaseAddress. No token is passed, so a reset always runs
        /// to completion.
        /// </summary>
        private async Task ResetServerAsync()
        {
            await _serverLock.WaitAsync();
            // The new client gets the same 5-second timeout as the one made in the constructor.
            try { _serverSelected = false; _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) }; }
            finally { _serverLock.Release(); }
        }

        /// <summary>
        /// Probing uses its own short-lived client with a 2-second timeout, separate from the
        /// shared client, so the shared client's properties are left untouched. Only a 2xx on a GET
        /// of the base URL counts. Any exception, timeout included, yields false.
        /// </summary>
        private static async Task<bool> IsServerAvailableAsync(string url)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                using var resp = await client.GetAsync(url);
                // Non-success codes such as 404 or 500 count as unavailable, even though a server
                // did answer.
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads Data/server.json under the application base directory. It returns its
        /// RoomServerUrl when that is an absolute http or https URL, and empty otherwise.
        /// </summary>
        private static string LoadConfiguredServerUrl()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "Data", "server.json");
                if (!File.Exists(path)) return string.Empty;
                // The whole file is read and parsed in one step. Malformed JSON throws and ends in
                // the catch below, which returns empty.
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // The property name is matched case-sensitively. A root that is not an object
                // makes TryGetProperty throw, which also ends as empty.
                if (!doc.RootElement.TryGetProperty("RoomServerUrl", out var val)) return string.Empty;
                // A JSON null gives null and is caught by the blank check below. A number or other
                // non-string value makes GetString throw, which ends as empty.
                var raw = val.GetString();
                if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
                raw = raw.Trim();
                // Relative or malformed values are rejected here. A value such as "server:5050"
                // does parse, with scheme "server", and is then rejected by the scheme check.
                if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return string.Empty;
                if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    && !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
                return uri.ToString();
            }
            catch { return string.Empty; }
        }

        // ==================== DTOs ====================

        private sealed class EnvelopeGameReviews
        {
            /// <summary>
            /// Each envelope mirrors one reply shape. Missing fields keep CLR defaults, so an
            /// absent success field reads as false and the calling method reports an invalid reply.
            /// </summary>
            public bool Success { get; set; }
            public int Count { get; set; }
            public string? Status { get; set; }
            /// <summary>
            /// Null when the array is absent; GetGameReviewsAsync swaps in an empty list.
            /// </summary>
            public List<AdminGameReviewInfo>? Reviews { get; set; }
        }

        private sealed class EnvelopeSuccess
        {
            /// <summary>
            /// Used by the review moderation calls, where only the outcome flag matters.
            /// </summary>
            public bool Success { get; set; }
        }

        private sealed class EnvelopeUsers
        {
            public bool Success { get; set; }
            public int Total { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Nullable so that an absent array can be told apart and replaced by an empty list.
            /// </summary>
            public List<AdminUserInfo>? Users { get; set; }
        }

        private sealed class EnvelopeUser
        {
            public bool Success { get; set; }
            /// <summary>
            /// Null when absent, which GetUserAsync treats as an invalid reply.
            /// </summary>
            public AdminUserInfo? User { get; set; }
        }

        private sealed class EnvelopeRole
        {
            public bool Success { get; set; }
            public long PublicUserId { get; set; }
            /// <summary>
            /// Null when absent, in which case SetUserRoleAsync falls back to the requested role.
            /// </summary>
            public string? Role { get; set; }
        }

        private sealed class EnvelopeStats
        {
            public bool Success { get; set; }
            public int TotalUsers { get; set; }
            public int ActiveUsers { get; set; }
            public int BannedUsers { get; set; }
            /// <summary>
            /// Nullable dictionary, replaced by an empty one when missing.
            /// </summary>
            public Dictionary<string, int>? UsersByRole { get; set; }
            public int TotalRooms { get; set; }
            public int PlayersInRooms { get; set; }
        }

        private sealed class EnvelopeSent
        {
            public bool Success { get; set; }
            /// <summary>
            /// 0 when the reply omits it.
            /// </summary>
            public int SentCount { get; set; }
        }

        private sealed class EnvelopeLogs
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            public List<AdminAuditLogInfo>? Logs { get; set; }
        }

        private sealed class EnvelopePasswordReset
        {
            public bool Success { get; set; }
            public long PublicUserId { get; set; }
            public string? Username { get; set; }
            /// <summary>
            /// Null when absent; PasswordResetInfo receives an empty string instead.
            /// </summary>
            public string? TemporaryPassword { get; set; }
        }

        private sealed class EnvelopeWarn
        {
            public bool Success { get; set; }
            /// <summary>
            /// Bound from warnCount in the reply.
            /// </summary>
            public int WarnCount { get; set; }
        }

        private sealed class EnvelopeMute
        {
            public bool Success { get; set; }
            /// <summary>
            /// Kept as text, because the client only passes it on.
            /// </summary>
            public string? MutedUntil { get; set; }
        }

        private sealed class EnvelopeKick
        {
            public bool Success { get; set; }
            /// <summary>
            /// An int, and 0 when absent.
            /// </summary>
            public int KickedFrom { get; set; }
        }

        private sealed class EnvelopeRegistrations
        {
            public bool Success { get; set; }
            public int Days { get; set; }
            public int Total { get; set; }
            /// <summary>
            /// The daily series, which defaults to an empty list in the result.
            /// </summary>
            public List<DailyCount>? Data { get; set; }
        }

        private sealed class EnvelopeDau
        {
            public bool Success { get; set; }
            public int Days { get; set; }
            public int Peak { get; set; }
            /// <summary>
            /// A double, so fractional averages survive deserialization.
            /// </summary>
            public double Avg { get; set; }
            public List<DailyCount>? Data { get; set; }
        }

        private sealed class EnvelopeMau
        {
            public bool Success { get; set; }
            public int Months { get; set; }
            /// <summary>
            /// The monthly series, which defaults to an empty list in the result.
            /// </summary>
            public List<MonthlyCount>? Data { get; set; }
        }

        private sealed class EnvelopePeakHours
        {
            public bool Success { get; set; }
            public int Days { get; set; }
            public int PeakHour { get; set; }
            public int PeakCount { get; set; }
            /// <summary>
            /// The per-hour series, which defaults to an empty list in the result.
            /// </summary>
            public List<HourlyCount>? Data { get; set; }
        }

        private sealed class EnvelopeRetention
        {
            public bool Success { get; set; }
            /// <summary>
            /// Each slice is nullable and is replaced with a default RetentionSlice when missing.
            /// </summary>
            public RetentionSlice? D1 { get; set; }
            public RetentionSlice? D7 { get; set; }
            public RetentionSlice? D30 { get; set; }
        }

        private sealed class EnvelopeTopUsers
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Bound from users in the reply, the same key name as the user list envelope.
            /// </summary>
            public List<TopUser>? Users { get; set; }
        }

        private sealed class EnvelopeFeatureFlags
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Bound from features in the reply.
            /// </summary>
            public List<FeatureFlagInfo>? Features { get; set; }
        }

        private sealed class EnvelopeCrashes
        {
            public bool Success { get; set; }
            public int Total { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Bound from crashes in the reply.
            /// </summary>
            public List<CrashInfo>? Crashes { get; set; }
        }

        private sealed class EnvelopeCrashSingle
        {
            public bool Success { get; set; }
            /// <summary>
            /// A single crash, which must be present for GetCrashAsync to succeed.
            /// </summary>
            public CrashInfo? Crash { get; set; }
        }

        private sealed class EnvelopeCrashStats
        {
            public bool Success { get; set; }
            public int TotalCrashes { get; set; }
            public int UnresolvedCrashes { get; set; }
            public int ResolvedCrashes { get; set; }
            public int TotalOccurrences { get; set; }
            public Dictionary<string, int>? CrashesByVersion { get; set; }
            /// <summary>
            /// Both breakdowns are nullable and default to empty dictionaries in the result.
            /// </summary>
            public Dictionary<string, int>? CrashesByOs { get; set; }
        }

        private sealed class EnvelopeGames
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Bound from games in the reply.
            /// </summary>
            public List<AdminGameInfo>? Games { get; set; }
        }

        private sealed class EnvelopeGameSingle
        {
            public bool Success { get; set; }
            /// <summary>
            /// Shared by get, create and update, which all return one game.
            /// </summary>
            public AdminGameInfo? Game { get; set; }
        }

        private sealed class EnvelopeUploadUrl
        {
            public bool Success { get; set; }
            /// <summary>
            /// Icon uploads are expected to fill this field and cover uploads the next one.
            /// </summary>
            public string? IconUrl { get; set; }
            public string? CoverUrl { get; set; }
            /// <summary>
            /// Computed rather than bound. It takes IconUrl when present and otherwise CoverUrl,
            /// and is null when both are absent, which the upload calls treat as invalid.
            /// </summary>
            public string? Url => IconUrl ?? CoverUrl;
        }

        private sealed class EnvelopeStatusReport
        {
            public bool Success { get; set; }
            /// <summary>
            /// The status report sits under data.
            /// </summary>
            public StatusReportDto? Data { get; set; }
        }

        private sealed class EnvelopeIncidents
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Bound from incidents in the reply.
            /// </summary>
            public List<IncidentInfo>? Incidents { get; set; }
        }

        private sealed class EnvelopeIncidentSingle
        {
            public bool Success { get; set; }
            /// <summary>
            /// The created incident, which must be present for CreateIncidentAsync to succeed.
            /// </summary>
            public IncidentInfo? Incident { get; set; }
        }

        private sealed class EnvelopePerformanceCurrent
        {
            public bool Success { get; set; }
            /// <summary>
            /// The current snapshot, which must be present for success.
            /// </summary>
            public PerformanceSnapshotDto? Data { get; set; }
        }

        private sealed class EnvelopePerformanceHistory
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// A list under the same data key that the current-snapshot envelope uses for a single
            /// object.
            /// </summary>
            public List<PerformanceSnapshotDto>? Data { get; set; }
        }

        private sealed class EnvelopeTickets
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Bound from tickets in the reply.
            /// </summary>
            public List<SupportTicketInfo>? Tickets { get; set; }
        }

        private sealed class EnvelopeTicketStats
        {
            public bool Success { get; set; }
            /// <summary>
            /// Nested stats object, which is required for success.
            /// </summary>
            public SupportTicketStats? Stats { get; set; }
        }

        private sealed class EnvelopeTicketDetail
        {
            public bool Success { get; set; }
            public SupportTicketInfo? Ticket { get; set; }
            /// <summary>
            /// Optional thread, which defaults to an empty list.
            /// </summary>
            public List<SupportTicketMessageInfo>? Messages { get; set; }
        }

        private sealed class EnvelopeTicketReply
        {
            public bool Success { get; set; }
            /// <summary>
            /// The created reply message, which is required for success.
            /// </summary>
            public SupportTicketMessageInfo? Message { get; set; }
        }

        private sealed class EnvelopeAlertRules
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Bound from rules in the reply.
            /// </summary>
            public List<AlertRuleDto>? Rules { get; set; }
        }

        private sealed class EnvelopeAlertHistory
        {
            public bool Success { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Bound from alerts in the reply.
            /// </summary>
            public List<AlertHistoryDto>? Alerts { get; set; }
        }

        private sealed class EnvelopeTestAlert
        {
            public bool Success { get; set; }
            /// <summary>
            /// Defaults to false when absent, and that becomes the success value of
            /// SendTestTelegramAsync.
            /// </summary>
            public bool TelegramSent { get; set; }
        }

        private sealed class EnvelopeTestAlertRule
        {
            public bool Success { get; set; }
            /// <summary>
            /// A long, and 0 when absent.
            /// </summary>
            public long AlertId { get; set; }
        }
    }
}
