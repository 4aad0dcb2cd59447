/*
 * One sample of server resource use, with formatted text and a color for each measure. The raw
 * values are stored as given. Each Display property formats one of them, and each Color property
 * picks one of three hex colors from fixed bands.
 */
namespace GalmeLin.APP.Models;

public sealed class PerformanceSnapshotDto
{
    public DateTime Timestamp { get; set; }
    public double CpuPercent { get; set; }
    public long RamUsedMb { get; set; }
    public long RamTotalMb { get; set; }
    public double RamPercent { get; set; }
    public double DiskUsedPercent { get; set; }
    public long ProcessMemoryMb { get; set; }
    public long DbSizeBytes { get; set; }
    public int ActiveSessions { get; set; }
    public int ActiveRooms { get; set; }

    public string TimestampLocal => Timestamp.ToLocalTime().ToString("HH:mm:ss");
    public string CpuDisplay => $"{CpuPercent:0.0}%";
    public string RamDisplay => $"{RamUsedMb} / {RamTotalMb} MB ({RamPercent:0.0}%)";
    public string DiskDisplay => $"{DiskUsedPercent:0.0}%";
    public string ProcessMemoryDisplay => $"{ProcessMemoryMb} MB";
    /// <summary>
    /// This uses the same MB/KB split at 1,048,576 bytes as the backup size, but with one decimal
    /// in both units.
    /// </summary>
    public string DbSizeDisplay =>
        DbSizeBytes >= 1_048_576
            ? $"{DbSizeBytes / 1024.0 / 1024.0:0.0} MB"
            : $"{DbSizeBytes / 1024.0:0.0} KB";

    /// <summary>
    /// The bands are half-open: CPU below 50 gets the first color, 50 up to but not including 80
    /// the second, and 80 or more the third. RAM and disk follow the same scheme with limits of
    /// 70/85 and 80/90.
    /// </summary>
    public string CpuColor => CpuPercent switch
    {
        < 50 => "#10B981",
        < 80 => "#F59E0B",
        _ => "#EF4444"
    };
    public string RamColor => RamPercent switch
    {
        < 70 => "#10B981",
        < 85 => "#F59E0B",
        _ => "#EF4444"
    };
    public string DiskColor => DiskUsedPercent switch
    {
        < 80 => "#10B981",
        < 90 => "#F59E0B",
        _ => "#EF4444"
    };
    /// <summary>
    /// These bands are in megabytes: below 500, below 1000, and everything else.
    /// </summary>
    public string ProcessMemoryColor => ProcessMemoryMb switch
    {
        < 500 => "#10B981",
        < 1000 => "#F59E0B",
        _ => "#EF4444"
    };
}
