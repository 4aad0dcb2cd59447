/*
 * Runs RoomClient against a fake server that answers with one fixed room. The constructor installs
 * an App holding the auth token, and the client reads that token when it sends requests. The tests
 * check the request bodies, the server's error text being passed through, local limits on chat
 * length, and a retry after a server error.
 */
using System.Windows;
using GalmeLin.APP.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class RoomClientTests
{
    /// <summary>
    /// One room object answers every room route, so created, joined and fetched rooms all parse the
    /// same two players.
    /// </summary>
    private static readonly object Room = new
    {
        id = "r1", name = "Shahname", gameId = "g1", gameName = "Mafia", playerCount = 2, maxPlayers = 4,
        players = new[] { new { name = "rostam", isHost = true, ready = true, status = "Online" }, new { name = "sohrab", isHost = false, ready = false, status = "Online" } }
    };

    /// <summary>
    /// Routes by method and path; creating a room succeeds only with the bearer token, and joining
    /// only with the right password in the body.
    /// </summary>
    private static (int, object?) Backend(FakeBackend.Request r) => (r.Method, r.PathAndQuery) switch
    {
        ("GET", "/rooms") => (200, new[] { Room }),
        ("GET", "/rooms/r1") => (200, Room),
        ("POST", "/rooms") when r.Authorization == "Bearer tok-1" => (200, Room),
        ("POST", "/rooms/join") when r.Body.Contains("\"password\":\"pw\"") => (200, Room),
        ("POST", "/rooms/join") => (403, new { error = "رمز اتاق اشتباه است." }),
        ("POST", "/rooms/ready") => (200, Room),
        ("POST", "/rooms/chat") => (200, new { playerName = "sohrab", message = "salam", sentAt = DateTime.UtcNow }),
        ("POST", "/rooms/leave") => (200, new { }),
        _ => (404, new { error = "not found" })
    };

    /// <summary>
    /// Setting Application.Current lets RoomClient find the token, which the room-creation route
    /// requires.
    /// </summary>
    public RoomClientTests() => Application.Current = new App { AuthToken = "tok-1" };

    [Fact]
    public async Task Create_join_ready_chat_and_leave()
    {
        using var backend = new FakeBackend(Backend);
        var client = new RoomClient();

        var created = await client.CreateRoomAsync(" Shahname ", "g1", "Mafia", "rostam", 4, null);
        Assert.True(created.Success, created.Message);
        Assert.True(created.Room!.Players.Find(p => p.Name == "rostam")!.IsHost);
        // The room name was padded with spaces and is sent trimmed.
        Assert.Contains("\"name\":\"Shahname\"", backend.Calls.Last().Body);

        var wrong = await client.JoinRoomAsync("r1", "sohrab", "nope");
        // On a 403 the server's error text becomes the result's message.
        Assert.Equal((false, "رمز اتاق اشتباه است."), (wrong.Success, wrong.Message));
        Assert.True((await client.JoinRoomAsync("r1", "sohrab", "pw")).Success);

        Assert.True((await client.SetReadyAsync("r1", "sohrab", true)).Success);
        Assert.Contains("\"ready\":true", backend.Calls.Last().Body);

        Assert.Equal("salam", (await client.SendChatMessageAsync("r1", "sohrab", " salam ")).ChatMessage!.Message);
        // 301 characters is one over the limit, so the message is refused.
        var tooLong = await client.SendChatMessageAsync("r1", "sohrab", new string('a', 301));
        Assert.Equal("پیام نمی‌تواند بیشتر از 300 کاراکتر باشد.", tooLong.Message);

        Assert.True((await client.LeaveRoomAsync("r1", "sohrab")).Success);
        // Only one chat POST is listed, so the message that was too long was refused locally and
        // never sent.
        Assert.Equal(
            new[] { "/rooms", "/rooms/join", "/rooms/join", "/rooms/ready", "/rooms/chat", "/rooms/leave" },
            backend.Calls.Where(c => c.Method == "POST").Select(c => c.PathAndQuery));
    }

    [Fact]
    public async Task A_server_error_is_retried_and_the_client_keeps_working()
    {
        int roomCalls = 0;
        // The counter is increased with Interlocked because the fake server may handle requests on
        // other threads; only the first room fetch gets a 500.
        using var backend = new FakeBackend(r =>
            r.PathAndQuery == "/rooms/r1" && Interlocked.Increment(ref roomCalls) == 1 ? (500, "busy") : Backend(r));
        var client = new RoomClient();

        var first = await client.GetRoomAsync("r1");
        Assert.True(first.Success, first.Message);
        var second = await client.GetRoomAsync("r1");
        Assert.True(second.Success, second.Message);
        // Three calls: the failed one and its retry for the first fetch, then one for the second,
        // so a single failure does not break later calls.
        Assert.Equal(3, roomCalls);
    }
}
