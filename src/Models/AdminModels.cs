/*
 * Plain settable data holders for an admin view: user lists, password resets, audit entries, user
 * and room totals, usage analytics, feature flags and crash reports. List responses pair a Total
 * and a Count with the list itself, and analytics results wrap lists of daily, monthly or hourly
 * counts with summary figures; none of these values are computed or cross-checked here. CrashInfo
 * alone adds read-only display properties, derived on each read from its LastSeenAt, ExceptionType
 * and ExceptionMessage fields.
 */
using System;
using System.Collections.Generic;

namespace GalmeLin.APP.Models
{
    /// <summary>
    /// Role starts as "Player" when not set; MutedUntil is kept as a string rather than a DateTime,
    /// so any reader must parse it itself.
    /// </summary>
    public sealed class AdminUserInfo
    {
        public long Id { get; set; }
        public long PublicUserId { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Role { get; set; } = "Player";
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? PasswordChangedAt { get; set; }
        public int WarnCount { get; set; }
        public bool IsMuted { get; set; }
        public string? MutedUntil { get; set; }
        public int KickCount { get; set; }
    }

    /// <summary>
    /// Total, Count and Users are set independently; nothing here keeps Count equal to Users.Count.
    /// </summary>
    public sealed class AdminUserListResponse
    {
        public int Total { get; set; }
        public int Count { get; set; }
        public List<AdminUserInfo> Users { get; set; } = new();
    }

    public sealed class PasswordResetInfo
    {
        public long PublicUserId { get; set; }
        public string Username { get; set; } = string.Empty;
        public string TemporaryPassword { get; set; } = string.Empty;
    }

    public sealed class AdminAuditLogInfo
    {
        public long Id { get; set; }
        public long ActorUserId { get; set; }
        public string ActorUsername { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string? TargetType { get; set; }
        public string? TargetId { get; set; }
        public string? Details { get; set; }
        public string? IpAddress { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class AdminStats
    {
        public int TotalUsers { get; set; }
        public int ActiveUsers { get; set; }
        public int BannedUsers { get; set; }
        /// <summary>
        /// Keyed by role text; starts empty rather than null.
        /// </summary>
        public Dictionary<string, int> UsersByRole { get; set; } = new();
        public int TotalRooms { get; set; }
        public int PlayersInRooms { get; set; }
    }

    public sealed class DailyCount
    {
        /// <summary>
        /// Dates and months in these count rows are free-form strings with no format enforced here.
        /// </summary>
        public string Date { get; set; } = "";
        public int Count { get; set; }
    }

    public sealed class MonthlyCount
    {
        public string Month { get; set; } = "";
        public int Count { get; set; }
    }

    public sealed class HourlyCount
    {
        public int Hour { get; set; }
        public int Count { get; set; }
    }

    public sealed class RetentionSlice
    {
        public int CohortSize { get; set; }
        public int ReturnedCount { get; set; }
        /// <summary>
        /// Rate is stored, not derived, so it matches ReturnedCount / CohortSize only if whoever
        /// fills it computes it that way, and a zero cohort is left for that producer to handle.
        /// </summary>
        public double Rate { get; set; }
    }

    public sealed class RetentionData
    {
        /// <summary>
        /// All three slices are created up front, so each is non-null unless replaced with null.
        /// </summary>
        public RetentionSlice D1 { get; set; } = new();
        public RetentionSlice D7 { get; set; } = new();
        public RetentionSlice D30 { get; set; } = new();
    }

    public sealed class TopUser
    {
        public long PublicUserId { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Role { get; set; } = "Player";
        public int SessionCount { get; set; }
    }

    public sealed class RegistrationsResult
    {
        public int Total { get; set; }
        public int Days { get; set; }
        public List<DailyCount> Data { get; set; } = new();
    }

    public sealed class DauResult
    {
        public int Days { get; set; }
        public int Peak { get; set; }
        public double Avg { get; set; }
        public List<DailyCount> Data { get; set; } = new();
    }

    public sealed class MauResult
    {
        public int Months { get; set; }
        public List<MonthlyCount> Data { get; set; } = new();
    }

    public sealed class PeakHoursResult
    {
        public int Days { get; set; }
        public int PeakHour { get; set; }
        public int PeakCount { get; set; }
        public List<HourlyCount> Data { get; set; } = new();
    }

    public sealed class FeatureFlagInfo
    {
        public string Name { get; set; } = string.Empty;
        public bool IsEnabled { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// UpdatedAt is a string, unlike the DateTime timestamps on the other models.
        /// </summary>
        public string? UpdatedAt { get; set; }
        public long? UpdatedBy { get; set; }
    }

    public sealed class FeatureFlagListResponse
    {
        public int Count { get; set; }
        public List<FeatureFlagInfo> Features { get; set; } = new();
    }

    public sealed class CrashInfo
    {
        public long Id { get; set; }
        public long? UserId { get; set; }
        public long? PublicUserId { get; set; }
        public string? Version { get; set; }
        public string? OsVersion { get; set; }
        public string? OsDescription { get; set; }
        public string? MachineName { get; set; }
        public string? ProcessArchitecture { get; set; }
        public string? ExceptionType { get; set; }
        public string? ExceptionMessage { get; set; }
        public string? StackTrace { get; set; }
        public string? SourceFile { get; set; }
        public int? SourceLine { get; set; }
        public string? AdditionalInfo { get; set; }
        public string? IpAddress { get; set; }
        public DateTime CreatedAt { get; set; }

        public DateTime LastSeenAt { get; set; }

        /// <summary>
        /// Defaults to an empty string, never null, unlike the other text fields on this class.
        /// </summary>
        public string ReportHash { get; set; } = string.Empty;
        public int OccurrenceCount { get; set; }
        public bool IsResolved { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public long? ResolvedBy { get; set; }
        public string? ResolvedNote { get; set; }
        public string? ResolvedInVersion { get; set; }

        /// <summary>
        /// UI Helpers
        /// </summary>
        public string LastSeenRelative
        {
            // Subtracts LastSeenAt, converted to UTC (an unspecified-kind value is treated as
            // local), from the current UTC time and picks the first matching bucket: under a
            // minute, whole minutes under an hour, whole hours under a day, whole days under 30
            // days. For example, 90 minutes ago gives TotalMinutes 90, failing the minute test,
            // and TotalHours 1.5, so the hour branch prints 1. A future LastSeenAt gives a
            // negative difference and lands in the first branch. Past 30 days it prints the stored
            // LastSeenAt, not the converted value, as yyyy-MM-dd.
            get
            {
                var diff = DateTime.UtcNow - LastSeenAt.ToUniversalTime();
                if (diff.TotalMinutes < 1) return "همین حالا";
                if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} دقیقه پیش";
                if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} ساعت پیش";
                if (diff.TotalDays < 30) return $"{(int)diff.TotalDays} روز پیش";
                return LastSeenAt.ToString("yyyy-MM-dd");
            }
        }

        public string ExceptionTypeShort
        {
            get
            {
                // Keeps the text after the last dot: "System.IO.IOException" becomes
                // "IOException", a name without dots is returned whole, and a null type shows as
                // "?".
                var t = ExceptionType ?? "?";
                var lastDot = t.LastIndexOf('.');
                return lastDot < 0 ? t : t.Substring(lastDot + 1);
            }
        }

        public string ExceptionMessageShort
        {
            get
            {
                // Messages longer than 60 characters are cut to their first 57 plus "...", giving
                // exactly 60; a 60-character message is returned unchanged and null becomes empty.
                var m = ExceptionMessage ?? "";
                return m.Length > 60 ? m.Substring(0, 57) + "..." : m;
            }
        }
    }

    public sealed class CrashStats
    {
        public int TotalCrashes { get; set; }
        public int UnresolvedCrashes { get; set; }
        public int ResolvedCrashes { get; set; }
        public int TotalOccurrences { get; set; }
        /// <summary>
        /// Both breakdowns start empty and are keyed by the version or OS text as supplied.
        /// </summary>
        public Dictionary<string, int> CrashesByVersion { get; set; } = new();
        public Dictionary<string, int> CrashesByOs { get; set; } = new();
    }

    public sealed class CrashListResponse
    {
        public int Total { get; set; }
        public int Count { get; set; }
        public List<CrashInfo> Crashes { get; set; } = new();
    }
}
