/*
 * Keeps the app's notifications in a local list that can be added to, listed newest first,
 * counted, marked read, removed and cleared. Each public method takes the semaphore, reads the
 * list with LoadInternalAsync and works on that copy in memory. Where something changed, it calls
 * SaveInternalAsync before releasing the semaphore. Failures are logged and turned into an empty
 * list, 0 or false; only AddAsync rethrows. Friend-request notifications get a composed RelatedId,
 * which stops a second unread copy of the same request from being added.
 */
using GalmeLin.APP.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeLin.APP.Services;

/// <summary>
/// All notifications live in one JSON file under LocalApplicationData\GalmeLin\Data. Every operation
/// loads the whole list, changes it and rewrites it. The semaphore orders only the callers of this
/// instance; other instances or processes using the file are not coordinated.
/// </summary>
public sealed class NotificationService
{
    /// <summary>
    /// The same options are used to read and to write. Case-insensitive matching lets files with
    /// differently cased property names still load, and indented output keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _filePath;
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    public NotificationService()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeLin",
            "Data");

        // The directory is created here once. SaveInternalAsync creates it again in case it was
        // removed while the app was running.
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "notifications.json");
    }

    /// <summary>
    /// Text fields are trimmed, and null becomes "". A relatedPublicUserId of zero or below is
    /// stored as 0.
    /// </summary>
    public async Task<NotificationItem> AddAsync(
        NotificationType type,
        string title,
        string message,
        string? relatedId = null,
        long relatedPublicUserId = 0,
        string? relatedRoomId = null)
    {
        var notification = new NotificationItem
        {
            Id = Guid.NewGuid(),
            Type = type,
            Title = CleanText(title),
            Message = CleanText(message),
            CreatedAtUtc = DateTime.UtcNow,
            IsRead = false,
            RelatedId = CleanText(relatedId),
            RelatedPublicUserId = relatedPublicUserId > 0 ? relatedPublicUserId : 0,
            RelatedRoomId = CleanText(relatedRoomId)
        };

        // The semaphore wait takes no cancellation token, so a caller waits for as long as the
        // current holder runs.
        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            // Inserting at index 0 keeps the file roughly newest-first. The getters still sort by
            // CreatedAtUtc, so they do not depend on this order.
            notifications.Insert(0, notification);
            await SaveInternalAsync(notifications);

            AppLogger.Info($"Notification added. Type={type}, Id={notification.Id}", "NOTIFICATIONS");
            return notification;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not add notification.", "NOTIFICATIONS", ex);
            // Unlike the other public methods, AddAsync rethrows after logging, so the caller sees
            // the failure.
            throw;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<bool> AddFriendRequestNotificationIfMissingAsync(
        long publicUserId,
        string username,
        DateTime createdAtUtc)
    {
        if (publicUserId <= 0)
            return false;

        var safeUsername = CleanText(username);
        // The id ties the notification to one request. For example, user 42 with a request time of
        // 1000 ticks gives "friend-request:42:1000".
        var relatedId = $"friend-request:{publicUserId}:{createdAtUtc.Ticks}";

        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            // Duplicates are checked only among unread FriendRequest items, compared without
            // regard to case. Once the earlier copy is read, the same request can be added again.
            var alreadyExists = notifications.Any(n =>
                n.Type == NotificationType.FriendRequest &&
                string.Equals(n.RelatedId, relatedId, StringComparison.OrdinalIgnoreCase) &&
                !n.IsRead);

            if (alreadyExists)
                return false;

            var notification = new NotificationItem
            {
                Id = Guid.NewGuid(),
                Type = NotificationType.FriendRequest,
                Title = "درخواست دوستی جدید",
                Message = string.IsNullOrWhiteSpace(safeUsername)
                    ? "یک کاربر برای شما درخواست دوستی ارسال کرده است."
                    : $"کاربر {safeUsername} برای شما درخواست دوستی ارسال کرده است.",
                CreatedAtUtc = DateTime.UtcNow,
                IsRead = false,
                RelatedId = relatedId,
                RelatedPublicUserId = publicUserId
            };

            notifications.Insert(0, notification);
            await SaveInternalAsync(notifications);

            AppLogger.Info($"Friend request notification added. PublicUserId={publicUserId}, Id={notification.Id}", "NOTIFICATIONS");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Could not add friend request notification. PublicUserId={publicUserId}", "NOTIFICATIONS", ex);
            // Errors here are swallowed and reported as false, the same result as for an existing
            // duplicate or an id of 0 or below.
            return false;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<List<NotificationItem>> GetAllAsync()
    {
        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            return SortNotifications(notifications);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not read notifications.", "NOTIFICATIONS", ex);
            // An I/O or other failure gives an empty list, which callers cannot tell apart from
            // having no notifications.
            return new List<NotificationItem>();
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<List<NotificationItem>> GetUnreadAsync()
    {
        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            return SortNotifications(notifications.Where(notification => !notification.IsRead).ToList());
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not read unread notifications.", "NOTIFICATIONS", ex);
            return new List<NotificationItem>();
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<int> GetUnreadCountAsync()
    {
        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            // Counting works on the loaded list without sorting it.
            return notifications.Count(notification => !notification.IsRead);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not count unread notifications.", "NOTIFICATIONS", ex);
            return 0;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<bool> MarkAsReadAsync(Guid notificationId)
    {
        if (notificationId == Guid.Empty)
            return false;

        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            var notification = notifications.FirstOrDefault(item => item.Id == notificationId);
            if (notification == null)
                return false;

            // An item that is already read reports success without rewriting the file.
            if (notification.IsRead)
                return true;

            notification.IsRead = true;
            await SaveInternalAsync(notifications);

            AppLogger.Info($"Notification marked as read. Id={notificationId}", "NOTIFICATIONS");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Could not mark notification as read. Id={notificationId}", "NOTIFICATIONS", ex);
            return false;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<int> MarkAllAsReadAsync()
    {
        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            // The result is the number of items that were unread. For example, with 5 items of
            // which 2 are unread, all 5 end up read and 2 is returned.
            var changedCount = notifications.Count(notification => !notification.IsRead);

            if (changedCount == 0)
                return 0;

            foreach (var notification in notifications)
                notification.IsRead = true;

            await SaveInternalAsync(notifications);

            AppLogger.Info($"Notifications marked as read. Count={changedCount}", "NOTIFICATIONS");
            return changedCount;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not mark all notifications as read.", "NOTIFICATIONS", ex);
            return 0;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<bool> RemoveAsync(Guid notificationId)
    {
        if (notificationId == Guid.Empty)
            return false;

        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            // RemoveAll drops every item with this id, so duplicated ids are removed together.
            var removedCount = notifications.RemoveAll(notification => notification.Id == notificationId);

            if (removedCount == 0)
                return false;

            await SaveInternalAsync(notifications);

            AppLogger.Info($"Notification removed. Id={notificationId}", "NOTIFICATIONS");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Could not remove notification. Id={notificationId}", "NOTIFICATIONS", ex);
            return false;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<int> ClearAllAsync()
    {
        await _syncLock.WaitAsync();
        try
        {
            var notifications = await LoadInternalAsync();
            var count = notifications.Count;

            if (count == 0)
                return 0;

            // The file is rewritten as an empty JSON array instead of being deleted. The count
            // returned is how many items existed before the clear.
            await SaveInternalAsync(new List<NotificationItem>());

            AppLogger.Info($"All notifications cleared. Count={count}", "NOTIFICATIONS");
            return count;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not clear notifications.", "NOTIFICATIONS", ex);
            return 0;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task<List<NotificationItem>> LoadInternalAsync()
    {
        // A missing file simply means no notifications yet.
        if (!File.Exists(_filePath))
            return new List<NotificationItem>();

        try
        {
            var json = await File.ReadAllTextAsync(_filePath);
            if (string.IsNullOrWhiteSpace(json))
                return new List<NotificationItem>();

            var notifications = JsonSerializer.Deserialize<List<NotificationItem>>(json, JsonOptions);
            return notifications ?? new List<NotificationItem>();
        }
        catch (JsonException ex)
        {
            AppLogger.Error("Notification file contains invalid JSON.", "NOTIFICATIONS", ex);
            return new List<NotificationItem>();
        }
    }

    private async Task SaveInternalAsync(List<NotificationItem> notifications)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var json = JsonSerializer.Serialize(notifications, JsonOptions);
        var tempPath = _filePath + ".tmp";

        // The full JSON is written to a temporary file first and then moved over the real one. A
        // failure while writing therefore leaves the previous file intact.
        await File.WriteAllTextAsync(tempPath, json);
        File.Move(tempPath, _filePath, overwrite: true);
    }

    private static List<NotificationItem> SortNotifications(List<NotificationItem> notifications)
    {
        // OrderByDescending is stable, so items with the same CreatedAtUtc keep their order from
        // the file.
        return notifications
            .OrderByDescending(notification => notification.CreatedAtUtc)
            .ToList();
    }

    private static string CleanText(string? value) => value?.Trim() ?? string.Empty;
}
