/*
 * Classifies logs and edit sources. A log is primary when locked or slugged main. Edits from the
 * named online confirmation services, from restore or from undo are not mirrored to it.
 */
using SentinelLogBook.Core.Logs;

namespace SentinelLogBook.Core.Logs;

/// <summary>
/// Rules for which log is the primary one and which edits are mirrored to it.
/// </summary>
public static class LogSyncPolicy
{
    public static bool IsPrimary(LogEntry entry) =>
        entry.Locked || entry.Slug.Equals("main", StringComparison.OrdinalIgnoreCase);

    public static bool IsOnlinePullSource(string? source)
    {
        var normalized = (source ?? "").Trim().ToLowerInvariant();
        return normalized is "lotw" or "qrz" or "eqsl" or "clublog" or "hrdlog";
    }

    /// <summary>
    /// A null or any unlisted source mirrors.
    /// </summary>
    public static bool MirrorsToPrimary(string? source) =>
        !IsOnlinePullSource(source) &&
        !string.Equals(source, "restore", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(source, "undo", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank paths never match; otherwise full paths are compared ignoring case.
    /// </summary>
    public static bool SameSqlite(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }
}
