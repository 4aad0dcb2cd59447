/*
 * Keeps a small JSON list of sent friend requests on disk, at most one entry per PublicUserId.
 * Every read and write goes through one process-wide semaphore, so a read never sees a change that
 * is only partly applied. A write loads the whole list, applies the change, writes the result to a
 * temporary file and then moves that file over the real one. A missing or malformed file reads as
 * an empty list, and the next write replaces it.
 */
using System.IO;
using System.Text.Json;
using GalmeLin.APP.Helpers;

namespace GalmeLin.APP.Services;

public sealed class OutgoingFriendRequestState
{
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// The friend requests this user has sent, kept in outgoing-friend-requests.json under the local
/// data folder (one entry per PublicUserId) until FriendsWindow sees them accepted.
/// </summary>
public sealed class OutgoingFriendRequestStateService
{
    /// <summary>
    /// This gate is static, so every instance of the service shares it. With a count of 1, only one
    /// load or update can run at a time.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);

    private static string FilePath => Path.Combine(PathHelper.DataDirectory, "outgoing-friend-requests.json");

    public async Task<List<OutgoingFriendRequestState>> GetAllAsync()
    {
        await Lock.WaitAsync();
        try
        {
            return await LoadAsync();
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>
    /// Removing the old entry first means a repeated send replaces it instead of adding a
    /// duplicate. The new entry also moves to the end of the list.
    /// </summary>
    public Task UpsertAsync(long publicUserId, string username, DateTime createdAtUtc) => UpdateAsync(states =>
    {
        states.RemoveAll(state => state.PublicUserId == publicUserId);
        states.Add(new OutgoingFriendRequestState { PublicUserId = publicUserId, Username = username, CreatedAtUtc = createdAtUtc });
    });

    public Task RemoveAsync(long publicUserId) => UpdateAsync(states => states.RemoveAll(state => state.PublicUserId == publicUserId));

    private static async Task UpdateAsync(Action<List<OutgoingFriendRequestState>> change)
    {
        await Lock.WaitAsync();
        try
        {
            var states = await LoadAsync();
            change(states);
            PathHelper.EnsureDataDirectory();
            // The list is written to a .tmp file and then moved over the target. A failure during
            // the write leaves the previous file whole instead of holding truncated JSON.
            await File.WriteAllTextAsync(FilePath + ".tmp", JsonSerializer.Serialize(states));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        finally
        {
            Lock.Release();
        }
    }

    private static async Task<List<OutgoingFriendRequestState>> LoadAsync()
    {
        if (!File.Exists(FilePath))
        {
            return [];
        }

        try
        {
            // A file that holds the JSON literal null deserializes to null, and that also becomes
            // an empty list.
            return JsonSerializer.Deserialize<List<OutgoingFriendRequestState>>(await File.ReadAllTextAsync(FilePath)) ?? [];
        }
        catch (JsonException ex)
        {
            AppLogger.Error("Outgoing friend request file contains invalid JSON.", "SOCIAL", ex);
            return [];
        }
    }
}
