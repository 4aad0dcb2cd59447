/*
 * Client for the authentication and social HTTP API. Each public method checks its arguments
 * locally, makes sure a server has been chosen, sends one JSON request (with a Bearer token in the
 * header where the endpoint needs one) and turns the status code and body into a result object, so
 * callers get a failed result rather than an exception. Server choice is lazy and shared by all
 * methods: EnsureServerSelectedAsync probes candidates in a fixed order under _serverLock and
 * stores the first one that answers as _httpClient's BaseAddress. A timeout or transport error in
 * any method calls ResetServerSelectionAsync, which drops that choice so the next call probes
 * again. ReadErrorAsync turns non-2xx bodies into messages, after 401 and sometimes 404 have been
 * mapped to fixed texts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalmeLin.APP;

namespace GalmeLin.APP.Services
{
    /// <summary>
    /// One instance owns the selected server and the HttpClient used for it, so every call made
    /// through the same instance shares that selection. Every public method catches exceptions and
    /// reports failure through its return value.
    /// </summary>
    public sealed class AuthClient
    {
        /// <summary>
        /// Candidate base addresses, each ending in a slash so that relative paths such as
        /// auth/login are appended rather than replacing a path segment. EnsureServerSelectedAsync
        /// tries the override first, then local, configured, LAN and public, in that order.
        /// </summary>
        private const string LocalServerUrl = "http://127.0.0.1:5050/";
        private const string LanServerUrl = "http://10.0.0.3:5050/";
        private const string PublicServerUrl = "http://203.0.113.10:5050/";

        /// <summary>
        /// Not readonly because ResetServerSelectionAsync replaces it. An HttpClient rejects
        /// changes to BaseAddress or Timeout once it has sent a request, so moving to another
        /// server needs a new instance.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Set to true only after a probe succeeded and BaseAddress was assigned. It is checked
        /// together with BaseAddress before any request is sent.
        /// </summary>
        private bool _serverSelected;
        /// <summary>
        /// A count of one makes this an async mutex, so selection and reset never run at the same
        /// time. Without it, a probe could assign BaseAddress to a client that a reset is in the
        /// middle of replacing.
        /// </summary>
        private readonly SemaphoreSlim _serverLock = new SemaphoreSlim(1, 1);

        public AuthClient()
        {
            // No BaseAddress yet; EnsureServerSelectedAsync assigns it on first use. The 10-second
            // timeout bounds each API call, and when it expires it surfaces as
            // TaskCanceledException, which every method catches.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        public async Task<AuthResult> LoginAsync(
            string username,
            string password)
        {
            // Blank input fails immediately, so no server probe or request happens until both
            // fields contain non-whitespace text.
            if (string.IsNullOrWhiteSpace(username))
            {
                return AuthResult.Failed(
                    "نام کاربری را وارد کنید.");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                return AuthResult.Failed(
                    "رمز عبور را وارد کنید.");
            }

            try
            {
                // Selection can throw HttpRequestException when no candidate answers; that
                // exception reaches the HttpRequestException catch below like any other transport
                // error.
                await EnsureServerSelectedAsync();

                // Only the username is trimmed. The password is sent exactly as typed, so leading
                // or trailing spaces stay part of it, although a password made only of whitespace
                // was already rejected.
                LoginRequest request = new LoginRequest
                {
                    Username = username.Trim(),
                    Password = password
                };

                // The path is relative and resolves against BaseAddress, for example
                // LocalServerUrl followed by auth/login. The using block disposes the response and
                // its content once they are mapped.
                using (HttpResponseMessage response =
                           await _httpClient.PostAsJsonAsync(
                               "auth/login",
                               request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // A 401 gets a fixed credentials message instead of the server's body.
                        // Every other error status goes through ReadErrorAsync, which uses the
                        // server's Error text when one is present.
                        if (response.StatusCode ==
                            HttpStatusCode.Unauthorized)
                        {
                            return AuthResult.Failed(
                                "نام کاربری یا رمز عبور اشتباه است.");
                        }

                        string errorMessage =
                            await ReadErrorAsync(response);

                        return AuthResult.Failed(
                            errorMessage);
                    }

                    // ReadFromJsonAsync uses the web serializer defaults, so JSON property names
                    // match LoginResponse case-insensitively. A body that is the JSON literal null
                    // yields null here.
                    LoginResponse? result =
                        await response.Content
                            .ReadFromJsonAsync<LoginResponse>();

                    // A 2xx response without a token counts as a failure, so a successful
                    // AuthResult always carries a non-blank token.
                    if (result == null ||
                        string.IsNullOrWhiteSpace(result.Token))
                    {
                        return AuthResult.Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                    }

                    return AuthResult.Succeeded(
                        result.Token,
                        result.UserId,
                        result.PublicUserId,
                        result.Username,
                        result.Role,
                        result.Permissions);
                }
            }
            catch (TaskCanceledException)
            {
                // Both the 10-second client timeout and any other cancellation arrive as
                // TaskCanceledException. Clearing the selection makes the next call probe the
                // candidates again, in case the chosen server has gone away.
                await ResetServerSelectionAsync();

                return AuthResult.Failed(
                    "ارتباط با سرور زمان‌بر شد.");
            }
            catch (HttpRequestException)
            {
                // Covers refused or dropped connections, and also the exception
                // EnsureServerSelectedAsync throws when no server answers. Both cases reset the
                // selection so the next call starts a fresh probe.
                await ResetServerSelectionAsync();

                return AuthResult.Failed(
                    "ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                // Anything else, such as a JsonException from a malformed 2xx body, is logged
                // under AUTH. The server choice is kept because the server did answer.
                AppLogger.Error(
                    "Authentication request failed.",
                    "AUTH",
                    ex);

                return AuthResult.Failed(
                    "خطایی در ورود رخ داد.");
            }
        }

        /// <summary>
        /// Follows the same flow as LoginAsync against auth/register, but without a special 401
        /// branch, so the text for every error status comes from ReadErrorAsync.
        /// </summary>
        public async Task<RegisterResult> RegisterAsync(
            string username,
            string password)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return RegisterResult.Failed(
                    "نام کاربری را وارد کنید.");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                return RegisterResult.Failed(
                    "رمز عبور را وارد کنید.");
            }

            try
            {
                await EnsureServerSelectedAsync();

                RegisterRequest request = new RegisterRequest
                {
                    Username = username.Trim(),
                    Password = password
                };

                using (HttpResponseMessage response =
                           await _httpClient.PostAsJsonAsync(
                               "auth/register",
                               request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage =
                            await ReadErrorAsync(response);

                        return RegisterResult.Failed(
                            errorMessage);
                    }

                    RegisterResponse? result =
                        await response.Content
                            .ReadFromJsonAsync<RegisterResponse>();

                    // Success is judged by the body's Success flag instead of a token. A 2xx whose
                    // flag is false is treated as an invalid response.
                    if (result == null || !result.Success)
                    {
                        return RegisterResult.Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                    }

                    return RegisterResult.Succeeded(
                        result.UserId,
                        result.PublicUserId,
                        result.Username);
                }
            }
            catch (TaskCanceledException)
            {
                await ResetServerSelectionAsync();

                return RegisterResult.Failed(
                    "ارتباط با سرور زمان‌بر شد.");
            }
            catch (HttpRequestException)
            {
                await ResetServerSelectionAsync();

                return RegisterResult.Failed(
                    "ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Registration request failed.",
                    "AUTH",
                    ex);

                return RegisterResult.Failed(
                    "خطایی در ثبت‌نام رخ داد.");
            }
        }

        
        /// <summary>
        /// Loads the profile of the user that the token belongs to. Blank tokens fail locally with
        /// no request.
        /// </summary>
        public async Task<ProfileResult> GetCurrentUserAsync(
            string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return ProfileResult.Failed(
                    "نشست کاربر معتبر نیست.");
            }

            try
            {
                await EnsureServerSelectedAsync();

                using (HttpRequestMessage request = new HttpRequestMessage(
                           HttpMethod.Get,
                           "auth/me"))
                {
                    // The header is set on this request message, not on _httpClient's default
                    // headers, so one caller's token never travels with another call on the shared
                    // client.
                    request.Headers.Authorization =
                        new
                            System.Net.Http.Headers.
                            AuthenticationHeaderValue(
                                "Bearer",
                                token);

                    using (HttpResponseMessage response =
                           await _httpClient.SendAsync(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // Here a 401 means the server no longer accepts the token, which is a
                            // different case from wrong credentials in LoginAsync.
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                return ProfileResult.Failed(
                                    "نشست کاربر منقضی یا نامعتبر است.");
                            }

                            string errorMessage = await ReadErrorAsync(response);

                            return ProfileResult.Failed(
                                errorMessage);
                        }

                        CurrentUserResponse? result =
                            await response.Content
                                .ReadFromJsonAsync<CurrentUserResponse>();

                        // No profile field is validated; any non-null body becomes a successful
                        // result.
                        if (result == null)
                        {
                            return ProfileResult.Failed(
                                "پاسخ نامعتبر از سرور دریافت شد.");
                        }

                        return ProfileResult.Succeeded(
                            result.Id,
                            result.PublicUserId,
                            result.Username,
                            result.CreatedAt,
                            result.IsActive,
                            result.Role,
                            result.Permissions);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                await ResetServerSelectionAsync();

                return ProfileResult.Failed(
                    "ارتباط با سرور زمان‌بر شد.");
            }
            catch (HttpRequestException)
            {
                await ResetServerSelectionAsync();

                return ProfileResult.Failed(
                    "ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Profile request failed.", "AUTH", ex);
                return ProfileResult.Failed("خطایی در دریافت پروفایل رخ داد.");
            }
        }

        /// <summary>
        /// Checks run in the order token, old password, new password, so only the first problem
        /// found is reported. The token goes in the header and both passwords go in the body.
        /// </summary>
        public async Task<ChangePasswordResult> ChangePasswordAsync(string token, string oldPassword, string newPassword)
        {
            if (string.IsNullOrWhiteSpace(token)) return ChangePasswordResult.Failed("نشست کاربر معتبر نیست.");
            if (string.IsNullOrWhiteSpace(oldPassword)) return ChangePasswordResult.Failed("پسورد فعلی را وارد کنید.");
            // Length counts UTF-16 characters before any trimming. For example, "abc12" (5) fails,
            // while " abc1 " (6 including the spaces) passes.
            if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6) return ChangePasswordResult.Failed("پسورد جدید باید حداقل ۶ کاراکتر باشد.");

            try
            {
                await EnsureServerSelectedAsync();

                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "users/me/password"))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // JsonContent.Create serializes the request object when the content is sent,
                    // so the request must not be changed after this line.
                    request.Content = JsonContent.Create(new ChangePasswordRequest { OldPassword = oldPassword, NewPassword = newPassword });

                    using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                                return ChangePasswordResult.Failed("نشست کاربر منقضی یا نامعتبر است.");

                            string errorMessage = await ReadErrorAsync(response);
                            return ChangePasswordResult.Failed(errorMessage);
                        }

                        ChangePasswordResponse? result = await response.Content.ReadFromJsonAsync<ChangePasswordResponse>();
                        if (result == null || !result.Success)
                            return ChangePasswordResult.Failed("پاسخ نامعتبر از سرور دریافت شد.");

                        // When the server's Message is blank, a fixed success text is used, so the
                        // result always holds something to show.
                        return ChangePasswordResult.Succeeded(string.IsNullOrWhiteSpace(result.Message) ? "پسورد با موفقیت تغییر کرد." : result.Message);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                await ResetServerSelectionAsync();
                return ChangePasswordResult.Failed("زمان درخواست به پایان رسید.");
            }
            catch (HttpRequestException)
            {
                await ResetServerSelectionAsync();
                return ChangePasswordResult.Failed("ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("ChangePassword failed.", "AUTH", ex);
                return ChangePasswordResult.Failed("خطای غیرمنتظره رخ داد.");
            }
        }

        /// <summary>
        /// The only lookup in this class that sends no Authorization header, so it needs no
        /// session. Ids of zero or below, such as 0 or -5, are rejected before any network call.
        /// </summary>
        public async Task<PublicUserSearchResult> SearchUserAsync(long publicUserId)
        {
            if (publicUserId <= 0)
            {
                return PublicUserSearchResult.Failed("شناسه عمومی کاربر معتبر نیست.");
            }

            try
            {
                await EnsureServerSelectedAsync();

                // The id becomes part of the path; for example, 42 gives users/search/42.
                using (HttpResponseMessage response =
                    await _httpClient.GetAsync(
                        $"users/search/{publicUserId}"))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // A 404 gets a fixed not-found message. Other statuses, 401 included, go
                        // through ReadErrorAsync.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            return PublicUserSearchResult.Failed(
                                "کاربری با این شناسه عمومی پیدا نشد.");
                        }

                        string errorMessage =
                            await ReadErrorAsync(response);

                        return PublicUserSearchResult.Failed(
                            errorMessage);
                    }

                    PublicUserResponse? result =
                        await response.Content
                            .ReadFromJsonAsync<PublicUserResponse>();

                    if (result == null)
                    {
                        return PublicUserSearchResult.Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                    }

                    return PublicUserSearchResult.Succeeded(
                        result.PublicUserId,
                        result.Username,
                        result.CreatedAt,
                        result.IsActive);
                }
            }
            catch (TaskCanceledException)
            {
                await ResetServerSelectionAsync();

                return PublicUserSearchResult.Failed(
                    "جستجوی کاربر زمان‌بر شد.");
            }
            catch (HttpRequestException)
            {
                await ResetServerSelectionAsync();

                return PublicUserSearchResult.Failed(
                    "ارتباط با سرور برقرار نشد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Public user search failed.",
                    "AUTH",
                    ex);

                return PublicUserSearchResult.Failed(
                    "خطایی رخ داد.");
            }
        }

        /// <summary>
        /// Posts the target's public id to users/friends/request with the caller's token. The
        /// server's Status and Message are passed back unchanged for the caller to interpret.
        /// </summary>
        public async Task<FriendRequestClientResult>
        SendFriendRequestAsync(
            string token,
            long publicUserId)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return FriendRequestClientResult.Failed(
            "نشست کاربر معتبر نیست.");
    }

    if (publicUserId <= 0)
    {
        return FriendRequestClientResult.Failed(
            "شناسه عمومی کاربر معتبر نیست.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Post,
                   "users/friends/request"))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            request.Content = System.Net.Http.Json
                .JsonContent.Create(
                    new FriendRequestRequest
                    {
                        PublicUserId =
                            publicUserId
                    });

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return FriendRequestClientResult.Failed(
                            "نشست کاربر منقضی یا نامعتبر است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return FriendRequestClientResult.Failed(
                        errorMessage);
                }

                FriendRequestResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            FriendRequestResponse>();

                if (result == null ||
                    !result.Success)
                {
                    return FriendRequestClientResult.Failed(
                        "پاسخ نامعتبر از سرور دریافت شد.");
                }

                return FriendRequestClientResult
                    .Succeeded(
                        result.Status,
                        result.PublicUserId,
                        result.Username,
                        result.Message);
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return FriendRequestClientResult.Failed(
            "ارسال درخواست دوستی زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return FriendRequestClientResult.Failed(
            "ارتباط با سرور برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            "Friend request failed.",
            "SOCIAL",
            ex);

        return FriendRequestClientResult.Failed(
            "خطایی رخ داد.");
    }
}

public async Task<RoomInvitationClientResult>
SendRoomInvitationAsync(
    string token,
    long publicUserId,
    string roomId)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return RoomInvitationClientResult.Failed(
            "نشست کاربر معتبر نیست.");
    }

    if (publicUserId <= 0)
    {
        return RoomInvitationClientResult.Failed(
            "شناسه عمومی کاربر مقصد نامعتبر است.");
    }

    // Null becomes empty before the blank check, and the trimmed value is what gets sent, so "
    // room1 " goes out as "room1".
    roomId = roomId?.Trim() ?? string.Empty;

    if (string.IsNullOrWhiteSpace(roomId))
    {
        return RoomInvitationClientResult.Failed(
            "شناسه اتاق معتبر نیست.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Post,
                   "users/rooms/invite"))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            request.Content = System.Net.Http.Json
                .JsonContent.Create(
                    new RoomInvitationRequest
                    {
                        PublicUserId =
                            publicUserId,

                        RoomId = roomId
                    });

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return RoomInvitationClientResult.Failed(
                            "نشست کاربر منقضی یا نامعتبر است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return RoomInvitationClientResult.Failed(
                        errorMessage);
                }

                RoomInvitationResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            RoomInvitationResponse>();

                // Unlike the other social calls, a 2xx with Success false reports the server's own
                // Message. The generic text is used only when the body or its Message is null.
                if (result == null ||
                    !result.Success)
                {
                    return RoomInvitationClientResult.Failed(
                        result?.Message ??
                        "ارسال دعوت‌نامه ناموفق بود.");
                }

                return RoomInvitationClientResult
                    .Succeeded(
                        result.Status,
                        result.PublicUserId,
                        result.Username,
                        result.RoomId,
                        result.Message);
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return RoomInvitationClientResult.Failed(
            "زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return RoomInvitationClientResult.Failed(
            "ارتباط برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            "Room invitation failed.",
            "SOCIAL",
            ex);

        return RoomInvitationClientResult.Failed(
            "خطایی رخ داد.");
    }
}

public async Task<FriendsListClientResult>
GetFriendsAsync(
    string token)
{
    // The operation name only feeds the timeout message and the log line in GetFriendsListAsync.
    return await GetFriendsListAsync(
        token,
        "دریافت فهرست دوستان");
}


public async Task<PendingFriendRequestsClientResult>
GetPendingFriendRequestsAsync(
    string token)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return PendingFriendRequestsClientResult.Failed(
            "نشست کاربر معتبر نیست.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Get,
                   "users/friends/requests"))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return
                            PendingFriendRequestsClientResult.Failed(
                                "نشست منقضی شده است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return
                        PendingFriendRequestsClientResult.Failed(
                            errorMessage);
                }

                PendingRequestsResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            PendingRequestsResponse>();

                if (result == null ||
                    !result.Success)
                {
                    return
                        PendingFriendRequestsClientResult.Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                }

                // A missing Requests list is replaced by an empty list, so a successful result
                // never holds a null collection.
                return
                    PendingFriendRequestsClientResult.Succeeded(
                        result.Requests ??
                        new System.Collections.Generic.List<
                            PendingFriendRequestClient>());
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return
            PendingFriendRequestsClientResult.Failed(
                "زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return
            PendingFriendRequestsClientResult.Failed(
                "ارتباط برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            "Pending friend requests failed.",
            "SOCIAL",
            ex);

        return
            PendingFriendRequestsClientResult.Failed(
                "خطایی رخ داد.");
    }
}

public async Task<FriendRequestActionClientResult>
AcceptFriendRequestAsync(
    string token,
    long publicUserId)
{
    // Accept and reject share UpdateFriendRequestAsync and differ only in endpoint and operation
    // name. Both identify the other user by public id.
    return await UpdateFriendRequestAsync(
        token,
        publicUserId,
        "users/friends/request/accept",
        "پذیرش درخواست دوستی");
}

public async Task<FriendRequestActionClientResult>
RejectFriendRequestAsync(
    string token,
    long publicUserId)
{
    return await UpdateFriendRequestAsync(
        token,
        publicUserId,
        "users/friends/request/reject",
        "رد درخواست دوستی");
}


/// <summary>
/// Same shape as GetPendingFriendRequestsAsync, against users/rooms/invites. A null Invitations
/// list is replaced by an empty one.
/// </summary>
public async Task<RoomInvitationsClientResult>
GetRoomInvitationsAsync(
    string token)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return RoomInvitationsClientResult.Failed(
            "نشست کاربر معتبر نیست.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Get,
                   "users/rooms/invites"))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return
                            RoomInvitationsClientResult.Failed(
                                "نشست منقضی شده است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return
                        RoomInvitationsClientResult.Failed(
                            errorMessage);
                }

                RoomInvitationsResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            RoomInvitationsResponse>();

                if (result == null ||
                    !result.Success)
                {
                    return
                        RoomInvitationsClientResult.Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                }

                return
                    RoomInvitationsClientResult.Succeeded(
                        result.Invitations ??
                        new System.Collections.Generic.List<
                            RoomInvitationClient>());
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return
            RoomInvitationsClientResult.Failed(
                "زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return
            RoomInvitationsClientResult.Failed(
                "ارتباط برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            "Room invitations failed.",
            "SOCIAL",
            ex);

        return
            RoomInvitationsClientResult.Failed(
                "خطایی رخ داد.");
    }
}

public async Task<RoomInvitationActionClientResult>
AcceptRoomInvitationAsync(
    string token,
    long invitationId)
{
    // Room invitations are answered by invitation id, not by user id as friend requests are.
    return await UpdateRoomInvitationAsync(
        token,
        invitationId,
        "users/rooms/invite/accept",
        "پذیرش دعوت‌نامه");
}

public async Task<RoomInvitationActionClientResult>
RejectRoomInvitationAsync(
    string token,
    long invitationId)
{
    return await UpdateRoomInvitationAsync(
        token,
        invitationId,
        "users/rooms/invite/reject",
        "رد دعوت‌نامه");
}


public async Task<PrivateMessageClientResult>
SendPrivateMessageAsync(
    string token,
    long recipientPublicUserId,
    string message)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return PrivateMessageClientResult.Failed(
            "نشست کاربر معتبر نیست.");
    }

    if (recipientPublicUserId <= 0)
    {
        return PrivateMessageClientResult.Failed(
            "شناسه عمومی کاربر مقصد نامعتبر است.");
    }

    // Trimming happens before both checks, and the trimmed text is what gets sent.
    string cleanMessage =
        message?.Trim() ?? string.Empty;

    if (string.IsNullOrWhiteSpace(cleanMessage))
    {
        return PrivateMessageClientResult.Failed(
            "پیام خالی است.");
    }

    // The limit counts UTF-16 characters after trimming. For example, 300 letters padded with
    // spaces pass and 301 letters fail; a character outside the Basic Multilingual Plane counts as
    // two.
    if (cleanMessage.Length > 300)
    {
        return PrivateMessageClientResult.Failed(
            "پیام نمی‌تواند بیشتر از 300 کاراکتر باشد.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Post,
                   "users/messages"))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            request.Content = System.Net.Http.Json
                .JsonContent.Create(
                    new SendPrivateMessageRequest
                    {
                        RecipientPublicUserId =
                            recipientPublicUserId,

                        Message =
                            cleanMessage
                    });

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return PrivateMessageClientResult
                            .Failed(
                                "نشست منقضی شده است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return PrivateMessageClientResult
                        .Failed(errorMessage);
                }

                PrivateMessageResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            PrivateMessageResponse>();

                if (result == null ||
                    !result.Success)
                {
                    return PrivateMessageClientResult
                        .Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                }

                return PrivateMessageClientResult
                    .Succeeded(
                        result.MessageId,
                        result.SenderPublicUserId,
                        result.SenderUsername,
                        result.RecipientPublicUserId,
                        result.RecipientUsername,
                        result.Message,
                        result.CreatedAt,
                        result.IsRead);
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return PrivateMessageClientResult.Failed(
            "زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return PrivateMessageClientResult.Failed(
            "ارتباط برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            "Send private message failed.",
            "SOCIAL",
            ex);

        return PrivateMessageClientResult.Failed(
            "خطایی رخ داد.");
    }
}

/// <summary>
/// Fetches the conversation with one other user, whose id is placed in the path; the server
/// identifies the caller's side from the token.
/// </summary>
public async Task<PrivateMessagesClientResult>
GetPrivateMessagesAsync(
    string token,
    long publicUserId)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return PrivateMessagesClientResult
            .Failed(
                "نشست کاربر معتبر نیست.");
    }

    if (publicUserId <= 0)
    {
        return PrivateMessagesClientResult
            .Failed(
                "شناسه عمومی کاربر نامعتبر است.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Get,
                   $"users/messages/{publicUserId}"))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return
                            PrivateMessagesClientResult
                                .Failed(
                                    "نشست منقضی شده است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return
                        PrivateMessagesClientResult
                            .Failed(errorMessage);
                }

                PrivateMessagesResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            PrivateMessagesResponse>();

                if (result == null ||
                    !result.Success)
                {
                    return
                        PrivateMessagesClientResult
                            .Failed(
                                "پاسخ نامعتبر از سرور دریافت شد.");
                }

                return
                    PrivateMessagesClientResult
                        .Succeeded(
                            result.Messages ??
                            new System.Collections.Generic.List<
                                PrivateMessageClient>());
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return PrivateMessagesClientResult.Failed(
            "زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return PrivateMessagesClientResult.Failed(
            "ارتباط برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            "Get private messages failed.",
            "SOCIAL",
            ex);

        return PrivateMessagesClientResult.Failed(
            "خطایی رخ داد.");
    }
}

/// <summary>
/// operationName is put in front of the timeout message and used as the log text. The
/// connection-failure message does not include it.
/// </summary>
private async Task<FriendsListClientResult>
GetFriendsListAsync(
    string token,
    string operationName)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return FriendsListClientResult.Failed(
            "نشست کاربر معتبر نیست.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Get,
                   "users/friends"))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return
                            FriendsListClientResult.Failed(
                                "نشست منقضی شده است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return
                        FriendsListClientResult.Failed(
                            errorMessage);
                }

                FriendsResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            FriendsResponse>();

                if (result == null ||
                    !result.Success)
                {
                    return
                        FriendsListClientResult.Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                }

                return
                    FriendsListClientResult.Succeeded(
                        result.Friends ??
                        new System.Collections.Generic.List<
                            FriendListItemClient>());
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return
            FriendsListClientResult.Failed(
                $"{operationName} زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return
            FriendsListClientResult.Failed(
                "ارتباط برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            $"{operationName} failed.",
            "SOCIAL",
            ex);

        return
            FriendsListClientResult.Failed(
                "خطایی رخ داد.");
    }
}

/// <summary>
/// endpoint is a relative path such as users/friends/request/accept. The body reuses
/// FriendRequestRequest, the same shape SendFriendRequestAsync posts.
/// </summary>
private async Task<FriendRequestActionClientResult>
UpdateFriendRequestAsync(
    string token,
    long publicUserId,
    string endpoint,
    string operationName)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return FriendRequestActionClientResult.Failed(
            "نشست کاربر معتبر نیست.");
    }

    if (publicUserId <= 0)
    {
        return FriendRequestActionClientResult.Failed(
            "شناسه عمومی کاربر معتبر نیست.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Post,
                   endpoint))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            request.Content = System.Net.Http.Json
                .JsonContent.Create(
                    new FriendRequestRequest
                    {
                        PublicUserId =
                            publicUserId
                    });

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return
                            FriendRequestActionClientResult.Failed(
                                "نشست منقضی شده است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return
                        FriendRequestActionClientResult.Failed(
                            errorMessage);
                }

                FriendRequestActionResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            FriendRequestActionResponse>();

                if (result == null ||
                    !result.Success)
                {
                    return
                        FriendRequestActionClientResult.Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                }

                return
                    FriendRequestActionClientResult.Succeeded(
                        result.Status,
                        result.PublicUserId,
                        result.Username,
                        result.Message);
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return
            FriendRequestActionClientResult.Failed(
                $"{operationName} زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return
            FriendRequestActionClientResult.Failed(
                "ارتباط برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            $"{operationName} failed.",
            "SOCIAL",
            ex);

        return
            FriendRequestActionClientResult.Failed(
                "خطایی رخ داد.");
    }
}

/// <summary>
/// Ids of zero or below are rejected locally. On success the result carries the invitation, sender
/// and room fields exactly as the server returned them.
/// </summary>
private async Task<RoomInvitationActionClientResult>
UpdateRoomInvitationAsync(
    string token,
    long invitationId,
    string endpoint,
    string operationName)
{
    if (string.IsNullOrWhiteSpace(token))
    {
        return RoomInvitationActionClientResult.Failed(
            "نشست کاربر معتبر نیست.");
    }

    if (invitationId <= 0)
    {
        return RoomInvitationActionClientResult.Failed(
            "شناسه دعوت‌نامه نامعتبر است.");
    }

    try
    {
        await EnsureServerSelectedAsync();

        using (HttpRequestMessage request = new HttpRequestMessage(
                   HttpMethod.Post,
                   endpoint))
        {
            request.Headers.Authorization =
                new
                    System.Net.Http.Headers.
                    AuthenticationHeaderValue(
                        "Bearer",
                        token);

            request.Content = System.Net.Http.Json
                .JsonContent.Create(
                    new RoomInvitationActionRequest
                    {
                        InvitationId =
                            invitationId
                    });

            using (HttpResponseMessage response =
                   await _httpClient.SendAsync(
                       request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        return
                            RoomInvitationActionClientResult.Failed(
                                "نشست منقضی شده است.");
                    }

                    string errorMessage =
                        await ReadErrorAsync(
                            response);

                    return
                        RoomInvitationActionClientResult.Failed(
                            errorMessage);
                }

                RoomInvitationActionResponse?
                    result =
                    await response.Content
                        .ReadFromJsonAsync<
                            RoomInvitationActionResponse>();

                if (result == null ||
                    !result.Success)
                {
                    return
                        RoomInvitationActionClientResult.Failed(
                            "پاسخ نامعتبر از سرور دریافت شد.");
                }

                return
                    RoomInvitationActionClientResult.Succeeded(
                        result.InvitationId,
                        result.Status,
                        result.SenderPublicUserId,
                        result.SenderUsername,
                        result.RoomId,
                        result.Message);
            }
        }
    }
    catch (TaskCanceledException)
    {
        await ResetServerSelectionAsync();

        return
            RoomInvitationActionClientResult.Failed(
                $"{operationName} زمان‌بر شد.");
    }
    catch (HttpRequestException)
    {
        await ResetServerSelectionAsync();

        return
            RoomInvitationActionClientResult.Failed(
                "ارتباط برقرار نشد.");
    }
    catch (Exception ex)
    {
        AppLogger.Error(
            $"{operationName} failed.",
            "SOCIAL",
            ex);

        return
            RoomInvitationActionClientResult.Failed(
                "خطایی رخ داد.");
    }
}



        /// <summary>
        /// Always discards the current choice first, so every candidate is probed again even when a
        /// server is already selected. In the worst case four candidates each use up their full
        /// 2-second probe, about 8 seconds in total.
        /// </summary>
        public async Task<bool>
        CheckServerAvailabilityAsync()
        {
            try
            {
                await ResetServerSelectionAsync();
                await EnsureServerSelectedAsync();

                // Selection either returns with both fields set or throws, so this normally reads
                // true; the fields are checked again here rather than assumed.
                return _serverSelected &&
                       _httpClient.BaseAddress != null;
            }
            catch (HttpRequestException)
            {
                // This is the no-server case thrown by EnsureServerSelectedAsync. It is expected,
                // so it is not logged.
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Auth server health check failed.",
                    "AUTH",
                    ex);

                return false;
            }
        }

        /// <summary>
        /// Sends the token in the JSON body rather than in an Authorization header. Every failure
        /// returns false without resetting the server choice, and callers receive no error text
        /// beyond what is logged.
        /// </summary>
        public async Task<bool> LogoutAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            try
            {
                await EnsureServerSelectedAsync();

                using (HttpResponseMessage response =
                           await _httpClient.PostAsJsonAsync(
                               "auth/logout",
                               new LogoutRequest { Token = token }))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is read inside the interpolation, so the warning carries
                        // either the server's Error text or the generic fallback.
                        AppLogger.Warning(
                            $"Logout failed: {await ReadErrorAsync(response)}",
                            "AUTH");

                        return false;
                    }

                    AppLogger.Info(
                        "Logout completed successfully.",
                        "AUTH");

                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Logout failed.",
                    "AUTH",
                    ex);

                return false;
            }
        }


        /// <summary>
        /// Uses double-checked locking. The first test skips the lock on the common path once a
        /// server is chosen. The second test, inside the lock, keeps callers that waited behind a
        /// successful selection from probing again.
        /// </summary>
        private async Task EnsureServerSelectedAsync()
        {
            if (_serverSelected && _httpClient.BaseAddress != null)
            {
                return;
            }

            // WaitAsync waits without blocking a thread, so concurrent first calls queue here and
            // only one of them probes at a time.
            await _serverLock.WaitAsync();

            try
            {
                if (_serverSelected && _httpClient.BaseAddress != null)
                {
                    return;
                }

                // When ServerEndpointProvider.Override yields a value, it is the only candidate.
                // If its probe fails, the method throws and the built-in addresses are never
                // tried.
                if (ServerEndpointProvider.Override is { } overrideUrl) { if (!await IsServerAvailableAsync(overrideUrl)) throw new HttpRequestException("The GalmeLin server at GALMELIN_SERVER_URL is not available."); _httpClient.BaseAddress = new Uri(overrideUrl); _serverSelected = true; return; }

                // Local comes first, so a server on this machine wins over any configured address.
                if (await IsServerAvailableAsync(LocalServerUrl))
                {
                    _httpClient.BaseAddress = new Uri(LocalServerUrl);
                    _serverSelected = true;
                    AppLogger.Info("Auth server: local", "AUTH");
                    return;
                }

                // The file is read from disk on every selection attempt rather than cached, so
                // edits to it take effect after the next reset.
                string configuredServerUrl = LoadConfiguredServerUrl();

                // The configured URL is skipped when it equals LocalServerUrl, which was just
                // probed, or PublicServerUrl, which is probed last anyway. The comparison works
                // because LoadConfiguredServerUrl returns Uri.ToString(), which adds the trailing
                // slash to a value with no path, so it can match a constant.
                if (!string.IsNullOrWhiteSpace(configuredServerUrl) &&
                    !configuredServerUrl.Equals(
                        LocalServerUrl,
                        StringComparison.OrdinalIgnoreCase) &&
                    !configuredServerUrl.Equals(
                        PublicServerUrl,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // If the configured server fails its probe, selection falls through to the LAN
                    // and public candidates.
                    if (await IsServerAvailableAsync(configuredServerUrl))
                    {
                        _httpClient.BaseAddress = new Uri(configuredServerUrl);
                        _serverSelected = true;
                        AppLogger.Info("Auth server: configured", "AUTH");
                        return;
                    }
                }

                if (await IsServerAvailableAsync(LanServerUrl))
                {
                    _httpClient.BaseAddress = new Uri(LanServerUrl);
                    _serverSelected = true;
                    AppLogger.Info("Auth server: lan", "AUTH");
                    return;
                }

                if (await IsServerAvailableAsync(PublicServerUrl))
                {
                    _httpClient.BaseAddress = new Uri(PublicServerUrl);
                    _serverSelected = true;
                    AppLogger.Info("Auth server: public", "AUTH");
                    return;
                }

                // Reached only when every probe failed. State is cleared so the next call starts
                // over, and the calling method catches the exception as a connection failure.
                _serverSelected = false;
                _httpClient.BaseAddress = null;
                throw new HttpRequestException(
                    "No GalmeLin authentication server is available.");
            }
            finally
            {
                // Released in finally, so a throw from a probe or from the no-server case cannot
                // leave the semaphore held and block every later call.
                _serverLock.Release();
            }
        }

        /// <summary>
        /// Returns an absolute http or https URL, normalized by Uri, taken from the RoomServerUrl
        /// property of Data/server.json under the application's base directory. Any problem returns
        /// an empty string, so callers only need a blank check.
        /// </summary>
        internal static string LoadConfiguredServerUrl()
        {
            try
            {
                string serverConfigPath = Path.Combine(
                    AppContext.BaseDirectory,
                    "Data",
                    "server.json");

                if (!File.Exists(serverConfigPath))
                {
                    return string.Empty;
                }

                string json = File.ReadAllText(serverConfigPath);

                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement root = document.RootElement;

                    // TryGetProperty is case-sensitive, so the property must be spelled exactly
                    // RoomServerUrl. If the root is not a JSON object it throws
                    // InvalidOperationException, which the outer catch turns into an empty result.
                    if (!root.TryGetProperty(
                            "RoomServerUrl",
                            out JsonElement serverUrlElement))
                    {
                        return string.Empty;
                    }

                    // GetString returns null for a JSON null and throws for numbers or other
                    // kinds; both cases end as an empty result.
                    string? value = serverUrlElement.GetString();

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return string.Empty;
                    }

                    value = value.Trim();

                    if (!Uri.TryCreate(
                            value,
                            UriKind.Absolute,
                            out Uri? serverUri))
                    {
                        return string.Empty;
                    }

                    // Only http and https pass; for example, an ftp: or file: URI parses as
                    // absolute but is rejected here.
                    if (!serverUri.Scheme.Equals(
                            Uri.UriSchemeHttp,
                            StringComparison.OrdinalIgnoreCase) &&
                        !serverUri.Scheme.Equals(
                            Uri.UriSchemeHttps,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return string.Empty;
                    }

                    return serverUri.ToString();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "LoadConfiguredServerUrl failed.",
                    "AUTH",
                    ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces the client instead of clearing BaseAddress, because a client that has already
        /// sent a request rejects property changes. Taking the lock keeps this from racing a
        /// selection that is in progress.
        /// </summary>
        private async Task ResetServerSelectionAsync()
        {
            await _serverLock.WaitAsync();

            try
            {
                _serverSelected = false;
                _httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };
            }
            finally
            {
                _serverLock.Release();
            }
        }

        /// <summary>
        /// Probes with a short-lived client and a 2-second timeout, separate from the 10-second API
        /// client, so a dead candidate costs at most about 2 seconds. Any 2xx response to a GET on
        /// the base URL counts as available; a 404, a timeout or any exception counts as down.
        /// </summary>
        internal static async Task<bool> IsServerAvailableAsync(
            string serverUrl)
        {
            try
            {
                using (HttpClient client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(2)
                })
                {
                    using (HttpResponseMessage response =
                        await client.GetAsync(serverUrl))
                    {
                        return response.IsSuccessStatusCode;
                    }
                }
            }
            catch
            {
                // The bare catch turns every failure, including a URL that GetAsync cannot use,
                // into false, so selection moves on to the next candidate.
                return false;
            }
        }

        /// <summary>
        /// Called only after a non-2xx status. It expects a JSON object with an Error property. An
        /// empty body, HTML or other non-JSON makes the read throw; that is swallowed, and the
        /// generic fallback is returned.
        /// </summary>
        private static async Task<string> ReadErrorAsync(
            HttpResponseMessage response)
        {
            try
            {
                RoomClientErrorResponse? error =
                    await response.Content
                        .ReadFromJsonAsync<RoomClientErrorResponse>();

                // A blank Error value also falls through to the fallback, so the returned message
                // is never empty.
                if (!string.IsNullOrWhiteSpace(error?.Error))
                {
                    return error.Error;
                }
            }
            catch
            {
            }

            return "عملیات احراز هویت ناموفق بود.";
        }
    }
}
