/*
 * Runs the social clients against fake servers: friends list, friend requests, private messages,
 * presence and server notifications. OutgoingFriendRequestStateService keeps sent requests in
 * local storage, and fresh instances show that it was saved. Each client takes the token as an
 * argument and sends it as a bearer header.
 */
using GalmeLin.APP.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class SocialTests
{
    [Fact]
    public async Task Friends_list_request_accept_and_private_message()
    {
        using var backend = new FakeBackend(r => (r.Method, r.PathAndQuery) switch
        {
            ("GET", "/") => (200, "GalmeLin"),
            ("GET", "/users/friends") => (200, new { success = true, friends = new[] { new { publicUserId = 8008, username = "sohrab", isActive = true } } }),
            ("POST", "/users/friends/request") => (200, new { success = true, status = "Pending", publicUserId = 9009, username = "tahmineh", message = "" }),
            ("POST", "/users/friends/request/accept") => (200, new { success = true, status = "Accepted", publicUserId = 8008, username = "sohrab", message = "پذیرفته شد" }),
            ("POST", "/users/messages") => (200, new
            {
                success = true, messageId = 5, senderPublicUserId = 7007, senderUsername = "rostam", recipientPublicUserId = 8008,
                recipientUsername = "sohrab", message = "salam", createdAt = DateTime.UtcNow, isRead = false
            }),
            _ => (404, new { error = "not found" })
        });
        var client = new AuthClient();

        Assert.Equal("sohrab", Assert.Single((await client.GetFriendsAsync("tok-1")).Friends).Username);

        var sent = await client.SendFriendRequestAsync("tok-1", 9009);
        // The public user id comes back as a long.
        Assert.Equal(("Pending", 9009L), (sent.Status, sent.PublicUserId));
        var outgoing = new OutgoingFriendRequestStateService();
        await outgoing.UpsertAsync(sent.PublicUserId, sent.Username, DateTime.UtcNow.AddMinutes(-1));
        // Upserting the same user id twice keeps one entry, updated in place.
        await outgoing.UpsertAsync(sent.PublicUserId, sent.Username, DateTime.UtcNow);
        // A new instance reads the saved entry, so the upsert was written to disk.
        Assert.Equal("tahmineh", Assert.Single(await new OutgoingFriendRequestStateService().GetAllAsync()).Username);
        await outgoing.RemoveAsync(9009);
        Assert.Empty(await outgoing.GetAllAsync());

        Assert.Equal("پذیرفته شد", (await client.AcceptFriendRequestAsync("tok-1", 8008)).Message);
        // Accepting a request sends the other user's public id in the body.
        Assert.Contains("\"publicUserId\":8008", backend.Calls.Last().Body);

        // The text is padded with spaces and is sent trimmed.
        var message = await client.SendPrivateMessageAsync("tok-1", 8008, " salam ");
        Assert.Equal((5L, "salam"), (message.MessageId, message.Message));
        Assert.Contains("\"message\":\"salam\"", backend.Calls.Last().Body);

        int calls = backend.Requests.Count;
        // A message of 301 characters breaks the 300-character limit.
        var tooLong = await client.SendPrivateMessageAsync("tok-1", 8008, new string('a', 301));
        Assert.Equal("پیام نمی‌تواند بیشتر از 300 کاراکتر باشد.", tooLong.Error);
        // The request count did not change, so an oversized message is refused before anything is
        // sent.
        Assert.Equal(calls, backend.Requests.Count);
    }

    [Fact]
    public async Task Presence_heartbeat_and_only_new_server_notifications()
    {
        using var backend = new FakeBackend(r => (r.Method, r.PathAndQuery) switch
        {
            ("POST", "/users/presence/heartbeat") => (200, new { success = true }),
            ("GET", "/users/friends/presence") => (200, new { success = true, friends = new[] { new { publicUserId = 8008, isOnline = true, isInGame = true, currentGame = "Mafia" } } }),
            ("GET", "/users/notifications?afterId=0") => (200, new { success = true, notifications = new[] { new { id = 4, type = "FriendOnline", title = "t", message = "m" } } }),
            ("GET", "/users/notifications?afterId=4") => (200, new { success = true, notifications = Array.Empty<object>() }),
            _ => (404, null)
        });

        using (var heartbeat = new PresenceHeartbeatService(new PresenceClient(), "tok-1"))
        {
            heartbeat.Start();
            Assert.Equal("Mafia", Assert.Single((await new PresenceClient().GetFriendsPresenceAsync("tok-1")).Friends).CurrentGame);
            // The heartbeat runs in the background, so the test polls for up to 100 times 20 ms
            // before checking that it was sent.
            for (int i = 0; i < 100 && !backend.Calls.Any(c => c.PathAndQuery == "/users/presence/heartbeat"); i++)
            {
                await Task.Delay(20);
            }
        }
        // The heartbeat carries the token given to the service's constructor.
        Assert.Equal("Bearer tok-1", backend.Calls.First(c => c.PathAndQuery == "/users/presence/heartbeat").Authorization);

        var notifications = new ServerNotificationClient();
        // The first poll asks for everything after id 0. The second asks after id 4, the highest
        // id received, and gets nothing, so the client remembers the last id it saw.
        Assert.Equal("FriendOnline", Assert.Single(await notifications.GetNewAsync("tok-1", 7007)).Type);
        Assert.Empty(await notifications.GetNewAsync("tok-1", 7007));
    }
}
