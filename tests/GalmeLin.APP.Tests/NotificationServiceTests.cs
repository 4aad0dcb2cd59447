/*
 * Covers NotificationService, which keeps local notifications in a JSON file under the app data
 * folder. Each new service instance reads that file again, so the tests use fresh instances to
 * prove that adds and read marks were saved to disk.
 */
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class NotificationServiceTests
{
    private readonly string FilePath = Path.Combine(FakeBackend.DataHome, "GalmeLin", "Data", "notifications.json");

    [Fact]
    public async Task Added_notifications_list_newest_first_and_are_marked_read()
    {
        var service = new NotificationService();
        // The file is shared by every test, so it is emptied first to make the counts below exact.
        await service.ClearAllAsync();
        var first = await service.AddAsync(NotificationType.FriendRequest, " درخواست دوستی ", "rostam", relatedId: "friend-request:1");
        // The pause gives the two notifications different timestamps, so newest-first order is
        // fixed.
        await Task.Delay(20);
        var second = await service.AddAsync(NotificationType.RoomEvent, "اتاق", "sohrab آمد", relatedRoomId: "r1");

        var all = await new NotificationService().GetAllAsync();
        Assert.Equal(new[] { second.Id, first.Id }, all.Select(n => n.Id));
        // The title was padded with spaces and comes back trimmed.
        Assert.Equal(("درخواست دوستی", NotificationType.FriendRequest), (all[1].Title, all[1].Type));
        // The enum type is stored as its number.
        Assert.Contains("\"Type\": 6", File.ReadAllText(FilePath));

        Assert.True(await service.MarkAsReadAsync(first.Id));
        // An unknown id returns false instead of throwing.
        Assert.False(await service.MarkAsReadAsync(Guid.NewGuid()));
        Assert.Equal(1, await service.GetUnreadCountAsync());
        // MarkAllAsReadAsync returns how many it changed: only the second notification was still
        // unread.
        Assert.Equal(1, await service.MarkAllAsReadAsync());
        Assert.Equal(0, await new NotificationService().GetUnreadCountAsync());
    }

    [Fact]
    public async Task A_corrupt_file_reads_as_empty_and_the_next_add_replaces_it()
    {
        var service = new NotificationService();
        // The file is corrupted after construction, so reading it must not depend on what the
        // constructor saw.
        File.WriteAllText(FilePath, "{ not json");

        Assert.Empty(await service.GetAllAsync());
        await service.AddAsync(NotificationType.System, "سیستم", "پیام");
        Assert.Equal("سیستم", Assert.Single(await service.GetAllAsync()).Title);
    }
}
