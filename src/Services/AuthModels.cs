/*
 * Declares the JSON bodies of the account, friend, room-invitation and private-message calls, and
 * the result objects handed to the windows. Response types mirror the server's fields, with lists
 * and role left nullable where the JSON may omit them. Each result class has private setters and
 * two factories: Succeeded fills the payload and sets IsSuccess, Failed sets only Error, so a
 * failed result holds empty strings, zeros and empty lists, and IsSuccess must be checked first.
 */
using System;
using System.Collections.Generic;

namespace GalmeLin.APP.Services;

// Wire DTOs of AuthClient (web JSON: camelCase names, matched ignoring case).

public sealed class LoginRequest
{
    /// <summary>
    /// Defaults are empty strings rather than null, so an unset field is posted as "" and never as
    /// JSON null.
    /// </summary>
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public sealed class RegisterRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public sealed class LogoutRequest
{
    /// <summary>
    /// The session token to end travels in the JSON body; "" is posted when none was set.
    /// </summary>
    public string Token { get; set; } = string.Empty;
}

public sealed class ChangePasswordRequest
{
    /// <summary>
    /// Carries the old password beside the new one; the type itself checks neither value.
    /// </summary>
    public string OldPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public sealed class LoginResponse
{
    /// <summary>
    /// The bearer token for later calls; BackendCall trims it, sends it as the Authorization
    /// header, and leaves the header out when it is blank.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    /// <summary>
    /// UserId is the internal account number; every request body here that names another user uses
    /// PublicUserId instead.
    /// </summary>
    public long UserId { get; set; }
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Role and Permissions stay null when the JSON omits them; AuthResult.Succeeded keeps a null
    /// Role but turns null Permissions into an empty list.
    /// </summary>
    public string? Role { get; set; }
    public List<string>? Permissions { get; set; }
}

public sealed class RegisterResponse
{
    /// <summary>
    /// A flag in the body beside the HTTP status; a caller has to check both, as
    /// BackendCall.GetAsync does with its success test.
    /// </summary>
    public bool Success { get; set; }
    public long UserId { get; set; }
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
}

public sealed class CurrentUserResponse
{
    public long Id { get; set; }
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// A missing createdAt leaves default(DateTime), DateTime.MinValue, rather than failing the
    /// read.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Same optional role and permissions as LoginResponse; ProfileResult.Succeeded applies the
    /// same null-to-empty rule to Permissions.
    /// </summary>
    public string? Role { get; set; }
    public List<string>? Permissions { get; set; }
}

public sealed class ChangePasswordResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Optional text; ChangePasswordResult.Succeeded takes a non-null string, so a caller has to
    /// supply one when this is null.
    /// </summary>
    public string? Message { get; set; }
}

public sealed class RoomClientErrorResponse
{
    /// <summary>
    /// The only field of this error body; it is null when the body carries no error text.
    /// </summary>
    public string? Error { get; set; }
}

public sealed class FriendRequestRequest
{
    /// <summary>
    /// Names the other user by public id; zero, the default, is posted if it was never set.
    /// </summary>
    public long PublicUserId { get; set; }
}

public sealed class RoomInvitationRequest
{
    public long PublicUserId { get; set; }
    /// <summary>
    /// Both the user's public id and the room id are sent; RoomId defaults to an empty string, not
    /// null.
    /// </summary>
    public string RoomId { get; set; } = string.Empty;
}

public sealed class RoomInvitationActionRequest
{
    /// <summary>
    /// Only the invitation's number is sent; no user or room id goes with it.
    /// </summary>
    public long InvitationId { get; set; }
}

public sealed class SendPrivateMessageRequest
{
    /// <summary>
    /// The recipient is named by public id; the body names no sender.
    /// </summary>
    public long RecipientPublicUserId { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class PublicUserResponse
{
    /// <summary>
    /// A user as others see them: public id, name, join time and active flag, with no internal id.
    /// </summary>
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsActive { get; set; }
}

public sealed class FriendRequestResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Status and Message are kept as the server's strings; no enum is used for them.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class FriendRequestActionResponse
{
    public bool Success { get; set; }
    public string Status { get; set; } = string.Empty;
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class RoomInvitationResponse
{
    public bool Success { get; set; }
    public string Status { get; set; } = string.Empty;
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Echoes the room id beside the user the invitation names.
    /// </summary>
    public string RoomId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class RoomInvitationActionResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Identifies the invitation acted on; the Sender fields name who sent it and RoomId the room
    /// it is for.
    /// </summary>
    public long InvitationId { get; set; }
    public string Status { get; set; } = string.Empty;
    public long SenderPublicUserId { get; set; }
    public string SenderUsername { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class FriendsResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Null when the JSON has no friends array; the list results expect a non-null list, so a
    /// caller substitutes an empty one, as ActivityFeedClient does with its entries.
    /// </summary>
    public List<FriendListItemClient>? Friends { get; set; }
}

public sealed class PendingRequestsResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Null when absent, like Friends above.
    /// </summary>
    public List<PendingFriendRequestClient>? Requests { get; set; }
}

public sealed class RoomInvitationsResponse
{
    public bool Success { get; set; }
    public List<RoomInvitationClient>? Invitations { get; set; }
}

public sealed class PrivateMessageResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// MessageId and CreatedAt are the server's own values for the message just sent.
    /// </summary>
    public long MessageId { get; set; }
    public long SenderPublicUserId { get; set; }
    public string SenderUsername { get; set; } = string.Empty;
    public long RecipientPublicUserId { get; set; }
    public string RecipientUsername { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsRead { get; set; }
}

public sealed class PrivateMessagesResponse
{
    public bool Success { get; set; }
    public List<PrivateMessageClient>? Messages { get; set; }
}

public sealed class FriendListItemClient
{
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// The account's active flag exactly as sent; no online or in-game state is kept here.
    /// </summary>
    public bool IsActive { get; set; }
}

public sealed class PendingFriendRequestClient
{
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public sealed class RoomInvitationClient
{
    /// <summary>
    /// The invitation's own number, the value RoomInvitationActionRequest.InvitationId carries.
    /// </summary>
    public long Id { get; set; }
    public long SenderPublicUserId { get; set; }
    public string SenderUsername { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public sealed class PrivateMessageClient
{
    public long Id { get; set; }
    public long SenderPublicUserId { get; set; }
    public string SenderUsername { get; set; } = string.Empty;
    public long RecipientPublicUserId { get; set; }
    public string RecipientUsername { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Whether the recipient has read it, as the server reports; nothing here changes it.
    /// </summary>
    public bool IsRead { get; set; }
}

// Results handed to the windows: IsSuccess, Error, a payload; Succeeded(...) / Failed(error).

public sealed class AuthResult
{
    /// <summary>
    /// Every setter is private, so a result is built only through Succeeded or Failed; check
    /// IsSuccess first, because a failed result still returns empty strings and zeros instead of
    /// throwing.
    /// </summary>
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public string Token { get; private set; } = string.Empty;
    public long UserId { get; private set; }
    public long PublicUserId { get; private set; }
    public string Username { get; private set; } = string.Empty;
    public string? Role { get; private set; }
    public List<string> Permissions { get; private set; } = [];

    /// <summary>
    /// Null permissions become an empty list, so a login answer without permissions gives
    /// Permissions.Count 0 and never a null reference.
    /// </summary>
    public static AuthResult Succeeded(string token, long userId, long publicUserId, string username, string? role, List<string>? permissions)
        => new() { IsSuccess = true, Token = token, UserId = userId, PublicUserId = publicUserId, Username = username, Role = role, Permissions = permissions ?? [] };

    /// <summary>
    /// Only Error is set: Token stays "", both ids 0, Role null and Permissions empty.
    /// </summary>
    public static AuthResult Failed(string error) => new() { Error = error };
}

public sealed class RegisterResult
{
    /// <summary>
    /// Registration yields ids and a name but no token, so a RegisterResult alone does not give a
    /// session.
    /// </summary>
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public long UserId { get; private set; }
    public long PublicUserId { get; private set; }
    public string Username { get; private set; } = string.Empty;

    public static RegisterResult Succeeded(long userId, long publicUserId, string username)
        => new() { IsSuccess = true, UserId = userId, PublicUserId = publicUserId, Username = username };

    public static RegisterResult Failed(string error) => new() { Error = error };
}

public sealed class ProfileResult
{
    /// <summary>
    /// After Failed, CreatedAt is default(DateTime) and IsActive false, which look like a real
    /// inactive account unless IsSuccess is checked.
    /// </summary>
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public long UserId { get; private set; }
    public long PublicUserId { get; private set; }
    public string Username { get; private set; } = string.Empty;
    public DateTime CreatedAt { get; private set; }
    public bool IsActive { get; private set; }
    public string? Role { get; private set; }
    public List<string> Permissions { get; private set; } = [];

    /// <summary>
    /// Same null-to-empty rule for Permissions as AuthResult.Succeeded.
    /// </summary>
    public static ProfileResult Succeeded(long userId, long publicUserId, string username, DateTime createdAt, bool isActive, string? role, List<string>? permissions)
        => new() { IsSuccess = true, UserId = userId, PublicUserId = publicUserId, Username = username, CreatedAt = createdAt, IsActive = isActive, Role = role, Permissions = permissions ?? [] };

    public static ProfileResult Failed(string error) => new() { Error = error };
}

public sealed class ChangePasswordResult
{
    /// <summary>
    /// Success text and failure text sit in separate fields: Message is filled only by Succeeded,
    /// Error only by Failed.
    /// </summary>
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public string Message { get; private set; } = string.Empty;

    public static ChangePasswordResult Succeeded(string message) => new() { IsSuccess = true, Message = message };

    public static ChangePasswordResult Failed(string error) => new() { Error = error };
}

public sealed class PublicUserSearchResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// Failed leaves PublicUserId 0, the same value an unset request body posts, so test IsSuccess
    /// before using it.
    /// </summary>
    public long PublicUserId { get; private set; }
    public string Username { get; private set; } = string.Empty;
    public DateTime CreatedAt { get; private set; }
    public bool IsActive { get; private set; }

    public static PublicUserSearchResult Succeeded(long publicUserId, string username, DateTime createdAt, bool isActive)
        => new() { IsSuccess = true, PublicUserId = publicUserId, Username = username, CreatedAt = createdAt, IsActive = isActive };

    public static PublicUserSearchResult Failed(string error) => new() { Error = error };
}

public sealed class FriendRequestClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// Failed leaves Status, Username and Message empty and PublicUserId 0.
    /// </summary>
    public string Status { get; private set; } = string.Empty;
    public long PublicUserId { get; private set; }
    public string Username { get; private set; } = string.Empty;
    public string Message { get; private set; } = string.Empty;

    public static FriendRequestClientResult Succeeded(string status, long publicUserId, string username, string message)
        => new() { IsSuccess = true, Status = status, PublicUserId = publicUserId, Username = username, Message = message };

    public static FriendRequestClientResult Failed(string error) => new() { Error = error };
}

public sealed class FriendRequestActionClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public string Status { get; private set; } = string.Empty;
    public long PublicUserId { get; private set; }
    public string Username { get; private set; } = string.Empty;
    public string Message { get; private set; } = string.Empty;

    public static FriendRequestActionClientResult Succeeded(string status, long publicUserId, string username, string message)
        => new() { IsSuccess = true, Status = status, PublicUserId = publicUserId, Username = username, Message = message };

    public static FriendRequestActionClientResult Failed(string error) => new() { Error = error };
}

public sealed class FriendsListClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// Never null after Failed, which keeps this empty list; Succeeded stores the list it is given
    /// as is, so it must be passed a non-null list.
    /// </summary>
    public List<FriendListItemClient> Friends { get; private set; } = [];

    public static FriendsListClientResult Succeeded(List<FriendListItemClient> friends) => new() { IsSuccess = true, Friends = friends };

    public static FriendsListClientResult Failed(string error) => new() { Error = error };
}

public sealed class PendingFriendRequestsClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// Same rule as Friends: empty after Failed, and Succeeded keeps whatever list it receives.
    /// </summary>
    public List<PendingFriendRequestClient> Requests { get; private set; } = [];

    public static PendingFriendRequestsClientResult Succeeded(List<PendingFriendRequestClient> requests) => new() { IsSuccess = true, Requests = requests };

    public static PendingFriendRequestsClientResult Failed(string error) => new() { Error = error };
}

public sealed class RoomInvitationClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public string Status { get; private set; } = string.Empty;
    public long PublicUserId { get; private set; }
    public string Username { get; private set; } = string.Empty;
    public string RoomId { get; private set; } = string.Empty;
    public string Message { get; private set; } = string.Empty;

    public static RoomInvitationClientResult Succeeded(string status, long publicUserId, string username, string roomId, string message)
        => new() { IsSuccess = true, Status = status, PublicUserId = publicUserId, Username = username, RoomId = roomId, Message = message };

    public static RoomInvitationClientResult Failed(string error) => new() { Error = error };
}

public sealed class RoomInvitationsClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// Succeeded stores the given list without copying it, so later changes to that list show here.
    /// </summary>
    public List<RoomInvitationClient> Invitations { get; private set; } = [];

    public static RoomInvitationsClientResult Succeeded(List<RoomInvitationClient> invitations) => new() { IsSuccess = true, Invitations = invitations };

    public static RoomInvitationsClientResult Failed(string error) => new() { Error = error };
}

public sealed class RoomInvitationActionClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// InvitationId and SenderPublicUserId are 0 after Failed.
    /// </summary>
    public long InvitationId { get; private set; }
    public string Status { get; private set; } = string.Empty;
    public long SenderPublicUserId { get; private set; }
    public string SenderUsername { get; private set; } = string.Empty;
    public string RoomId { get; private set; } = string.Empty;
    public string Message { get; private set; } = string.Empty;

    public static RoomInvitationActionClientResult Succeeded(long invitationId, string status, long senderPublicUserId, string senderUsername, string roomId, string message)
        => new() { IsSuccess = true, InvitationId = invitationId, Status = status, SenderPublicUserId = senderPublicUserId, SenderUsername = senderUsername, RoomId = roomId, Message = message };

    public static RoomInvitationActionClientResult Failed(string error) => new() { Error = error };
}

public sealed class PrivateMessageClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// MessageId is 0 and CreatedAt is default(DateTime) after Failed.
    /// </summary>
    public long MessageId { get; private set; }
    public long SenderPublicUserId { get; private set; }
    public string SenderUsername { get; private set; } = string.Empty;
    public long RecipientPublicUserId { get; private set; }
    public string RecipientUsername { get; private set; } = string.Empty;
    public string Message { get; private set; } = string.Empty;
    public DateTime CreatedAt { get; private set; }
    public bool IsRead { get; private set; }

    public static PrivateMessageClientResult Succeeded(long messageId, long senderPublicUserId, string senderUsername, long recipientPublicUserId, string recipientUsername, string message, DateTime createdAt, bool isRead)
        => new() { IsSuccess = true, MessageId = messageId, SenderPublicUserId = senderPublicUserId, SenderUsername = senderUsername, RecipientPublicUserId = recipientPublicUserId, RecipientUsername = recipientUsername, Message = message, CreatedAt = createdAt, IsRead = isRead };

    public static PrivateMessageClientResult Failed(string error) => new() { Error = error };
}

public sealed class PrivateMessagesClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public List<PrivateMessageClient> Messages { get; private set; } = [];

    public static PrivateMessagesClientResult Succeeded(List<PrivateMessageClient> messages) => new() { IsSuccess = true, Messages = messages };

    /// <summary>
    /// Failed leaves Messages as the empty list from its initializer, so iterating a failed result
    /// shows nothing instead of throwing.
    /// </summary>
    public static PrivateMessagesClientResult Failed(string error) => new() { Error = error };
}
