/*
 * Log entries, one page of them, and counts per level for the last day. LogEntryDto turns its
 * level into a three-letter badge and a color and shortens long messages. LogPageDto carries the
 * items together with the total, limit and offset of the page. LogStatsDto adds up error and
 * warning figures from its ByLevel dictionary.
 */
namespace GalmeLin.APP.Models;

public sealed class LogEntryDto
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = "";
    public string Category { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Exception { get; set; }
    public long? UserId { get; set; }
    public string? IpAddress { get; set; }
    public string? Metadata { get; set; }

    public string TimestampLocal => Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    public string LevelBadge => Level switch
    {
        "Trace" => "TRC",
        "Debug" => "DBG",
        "Info" => "INF",
        "Warn" => "WRN",
        "Error" => "ERR",
        "Fatal" => "FTL",
        _ => Level
    };
    public string LevelColor => Level switch
    {
        "Trace" => "#64748B",
        "Debug" => "#94A3B8",
        "Info" => "#3B82F6",
        "Warn" => "#F59E0B",
        "Error" => "#EF4444",
        "Fatal" => "#DC2626",
        _ => "#6B7280"
    };
    /// <summary>
    /// A message over 100 characters keeps its first 97 characters plus three dots, so the result
    /// is exactly 100 characters. A message of exactly 100 characters is left whole.
    /// </summary>
    public string MessageShort => Message.Length > 100 ? Message[..97] + "..." : Message;
}

public sealed class LogPageDto
{
    public List<LogEntryDto> Items { get; set; } = new();
    public int Total { get; set; }
    public int Limit { get; set; }
    public int Offset { get; set; }
}

public sealed class LogStatsDto
{
    public Dictionary<string, int> ByLevel { get; set; } = new();
    public int TotalLast24h { get; set; }
    /// <summary>
    /// A missing level counts as zero. The keys are looked up with the dictionary's comparer, which
    /// is case-sensitive for the default instance created here.
    /// </summary>
    public int ErrorsLast24h => (ByLevel.TryGetValue("Error", out var e) ? e : 0)
                              + (ByLevel.TryGetValue("Fatal", out var f) ? f : 0);
    public int WarnsLast24h => ByLevel.TryGetValue("Warn", out var w) ? w : 0;
    public string? LastLogTime { get; set; }
}
