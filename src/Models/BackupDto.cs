/*
 * Backup records and the response shapes for listing, creating, restore-testing and cleaning up
 * backups. BackupDto holds one backup and derives its size text, local time, and Persian labels
 * and colors for its type and status. The response classes wrap it with a Success flag and, in
 * some cases, an error or message text. BackupListResponse carries its own Count beside the list.
 */
namespace GalmeLin.APP.Models;

public sealed class BackupDto
{
    public long Id { get; set; }
    public string Filename { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Type { get; set; } = "";
    public string Location { get; set; } = "";
    public string Status { get; set; } = "Success";
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Sizes of at least 1,048,576 bytes (1024 × 1024) show in MB with two decimals, and smaller
    /// ones show in KB with one. For example, 3,145,728 bytes gives "3.00 MB", 512,000 gives "500.0
    /// KB" and zero gives "0.0 KB".
    /// </summary>
    public string SizeDisplay => SizeBytes >= 1_048_576
        ? $"{SizeBytes / 1024.0 / 1024.0:0.00} MB"
        : $"{SizeBytes / 1024.0:0.0} KB";

    public string CreatedAtLocal => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// An unknown type or status shows as its raw text and gets the fallback color in the matching
    /// color switch.
    /// </summary>
    public string TypeFa => Type switch
    {
        "Manual" => "دستی",
        "Daily" => "روزانه",
        "Weekly" => "هفتگی",
        "Monthly" => "ماهانه",
        _ => Type,
    };

    public string StatusFa => Status switch
    {
        "Success" => "موفق",
        "Failed" => "ناموفق",
        _ => Status,
    };

    public string StatusColor => Status switch
    {
        "Success" => "#10B981",
        "Failed" => "#EF4444",
        _ => "#6B7280",
    };

    public string TypeColor => Type switch
    {
        "Manual" => "#8B5CF6",
        "Daily" => "#3B82F6",
        "Weekly" => "#10B981",
        "Monthly" => "#F59E0B",
        _ => "#6B7280",
    };
}

public sealed class BackupListResponse
{
    public bool Success { get; set; }
    public List<BackupDto> Backups { get; set; } = new();
    public int Count { get; set; }
}

public sealed class BackupCreateResponse
{
    public bool Success { get; set; }
    public BackupDto? Data { get; set; }
    public string? Error { get; set; }
}

public sealed class BackupRestoreTestResponse
{
    public bool Success { get; set; }
    public bool RestoreOk { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
}

public sealed class BackupCleanupResponse
{
    public bool Success { get; set; }
    public int Deleted { get; set; }
    public int Daily { get; set; }
    public int Weekly { get; set; }
    public int Monthly { get; set; }
}
