/*
 * Covers the static SubscriptionManager and SupportTicketClient against fake servers. A refresh
 * takes the server's tier, replaces Current and raises SubscriptionChanged, while a refused redeem
 * key passes the server's error through and raises no event. The ticket client keeps its token and
 * must recover when the server goes away and comes back.
 */
using GalmeLin.APP.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class SubscriptionAndSupportTests
{
    [Fact]
    public async Task Refresh_takes_the_server_answer_and_a_refused_key_changes_nothing()
    {
        using var backend = new FakeBackend(r => (r.Method, r.PathAndQuery) switch
        {
            ("GET", "/users/subscription") => (200, new { success = true, tier = "Premium", status = "Active", daysRemaining = 12, features = new[] { Features.VoiceHd } }),
            ("POST", "/users/subscription/redeem") => (400, new { success = false, error = "کد نامعتبر است." }),
            _ => (404, null)
        });
        // SubscriptionManager is static; the handler is removed in the finally block so a later
        // test does not see events from this one.
        SubscriptionManager.Initialize(() => "tok-1", null);
        SubscriptionInfoDto? changed = null;
        Action<SubscriptionInfoDto> onChanged = info => changed = info;
        SubscriptionManager.SubscriptionChanged += onChanged;
        try
        {
            Assert.False(SubscriptionManager.Current.IsPremium);
            await SubscriptionManager.RefreshAsync(true);
            Assert.True(SubscriptionManager.Current.IsPremium);
            // The event passes the same object that becomes Current.
            Assert.Same(SubscriptionManager.Current, changed);
            Assert.Equal(("فعال", 12), (SubscriptionManager.StatusDisplayName, changed!.DaysRemaining));

            changed = null;
            var redeemed = await SubscriptionManager.RedeemAsync("CBZ-PREM-AAAA-BBBB");
            Assert.Equal((false, "کد نامعتبر است."), (redeemed.Success, redeemed.Error));
            // A refused key raises no change event.
            Assert.Null(changed);
            Assert.Contains("\"keyCode\":\"CBZ-PREM-AAAA-BBBB\"", backend.Calls.Last().Body);
            Assert.Equal("Bearer tok-1", backend.Calls.Last().Authorization);
        }
        finally
        {
            SubscriptionManager.SubscriptionChanged -= onChanged;
        }
    }

    [Fact]
    public async Task Support_ticket_create_list_reply_and_recovery_after_a_lost_server()
    {
        var ticket = new { id = 3, title = "VPN", status = "Open", category = "Bug", priority = "High" };
        Func<FakeBackend.Request, (int, object?)> respond = r => (r.Method, r.PathAndQuery) switch
        {
            ("GET", "/") => (200, "GalmeLin"),
            ("POST", "/users/tickets") => (200, new { success = true, ticket }),
            ("GET", "/users/tickets") => (200, new { success = true, tickets = new[] { ticket }, count = 1 }),
            ("POST", "/users/tickets/3/messages") => (200, new { success = true, message = new { id = 9, ticketId = 3, body = "still broken" } }),
            _ => (404, new { error = "not found" })
        };
        // This backend is not in a using block because the test stops it halfway to simulate
        // losing the server.
        var backend = new FakeBackend(respond);
        var client = new SupportTicketClient("tok-1");

        // The ticket is built from the answer, and the priority is sent in the body.
        Assert.Equal(3, (await client.CreateTicketAsync("VPN", "Bug", "High", "no connection")).Data!.Id);
        Assert.Contains("\"priority\":\"High\"", backend.Calls[0].Body);
        Assert.Equal("VPN", Assert.Single((await client.GetMyTicketsAsync()).Data!).Title);
        Assert.Equal("still broken", (await client.SendMessageAsync(3, "still broken")).Data!.Body);
        Assert.Equal("Bearer tok-1", backend.Calls.Last().Authorization);

        backend.Dispose();
        // With the server stopped, the call returns the client's connection-failed message instead
        // of throwing.
        Assert.Equal("ارتباط برقرار نشد.", (await client.GetMyTicketsAsync()).Error);
        // The new FakeBackend must answer at the address the client already uses; the next call
        // then succeeds, so the client is not stuck after a failure.
        using var restarted = new FakeBackend(respond);
        Assert.True((await client.GetMyTicketsAsync()).IsSuccess);
    }
}
