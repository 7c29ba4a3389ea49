using SentinelLogBook.Core.Sync;

namespace SentinelLogBook.Host.Services;

/// <summary>The last sync pass the process ran, for the status page's "last sync" line.</summary>
public static class SyncActivity
{
    private static readonly object Gate = new();
    private static (DateTimeOffset At, SyncReport Report)? _last;

    public static void Record(SyncReport report)
    {
        lock (Gate) _last = (DateTimeOffset.UtcNow, report);
    }

    /// <summary>When the last pass ran and what it did; null before any pass.</summary>
    public static object? Snapshot()
    {
        lock (Gate)
        {
            if (_last is not { } last) return null;
            return new
            {
                at = last.At,
                pass = last.Report.Pass,
                ok = last.Report.Ok,
                created = last.Report.Created,
                updated = last.Report.Updated,
                uploaded = last.Report.Uploaded,
                channels = last.Report.Channels.Select(c => new { c.Channel, c.Ok, c.Skipped, c.Reason }).ToArray(),
            };
        }
    }
}
